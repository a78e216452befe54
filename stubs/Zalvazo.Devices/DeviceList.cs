// STAND-IN for the USB device access library (Zalvazo.Devices); these machines have no such device.
// A device of an interface is a file in <folder>/<interface guid>/, where <folder> is the
// environment variable ZALVAZO_DEVICE_FOLDER (default: <temp>/zalvazo-devices). Creating the file
// plugs the device in, deleting it unplugs it; the file holds the device's settings as key=value
// lines. The file name is the device's link name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zalvazo.Devices
{
    public class Device
    {
        public Device(string linkName)
        {
            LinkName = linkName;
        }

        public string LinkName { get; private set; }

        public override string ToString()
        {
            return LinkName;
        }
    }

    public class DeviceChangeEventArgs : EventArgs
    {
        public DeviceChangeEventArgs(Device device)
        {
            Device = device;
        }

        public Device Device { get; private set; }
    }

    /// <summary>
    /// The devices of one interface; a poll of the folder reports devices plugged in or out.
    /// </summary>
    public class DeviceList
    {
        private const int PollMilliseconds = 200;
        private readonly string m_folder;
        private readonly Dictionary<string, Device> m_devices = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        private readonly object m_lock = new object();
        private Timer m_timer;

        public DeviceList(Guid interfaceGuid)
        {
            m_folder = FolderOf(interfaceGuid);
            Directory.CreateDirectory(m_folder);
        }

        public event EventHandler<DeviceChangeEventArgs> OnDeviceAdded;
        public event EventHandler<DeviceChangeEventArgs> OnDeviceRemoved;

        public IEnumerable<Device> Devices
        {
            get { lock (m_lock) { return m_devices.Values.ToList(); } }
        }

        public static string FolderOf(Guid interfaceGuid)
        {
            string root = Environment.GetEnvironmentVariable("ZALVAZO_DEVICE_FOLDER");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "zalvazo-devices");
            }
            return Path.Combine(root, interfaceGuid.ToString());
        }

        /// <summary>
        /// Reports every device present as added, whether or not it was reported before.
        /// </summary>
        public void EnumerateExistingDevices()
        {
            lock (m_lock)
            {
                m_devices.Clear();
            }
            Scan(null);
        }

        public void StartListen()
        {
            lock (m_lock)
            {
                if (m_timer == null)
                {
                    m_timer = new Timer(Scan, null, PollMilliseconds, PollMilliseconds);
                }
            }
        }

        public void StopListen()
        {
            lock (m_lock)
            {
                if (m_timer != null)
                {
                    m_timer.Dispose();
                    m_timer = null;
                }
            }
        }

        private void Scan(object state)
        {
            var added = new List<Device>();
            var removed = new List<Device>();
            lock (m_lock)
            {
                var present = Directory.GetFiles(m_folder).Select(Path.GetFileName).ToList();
                foreach (string name in present.Where(n => !m_devices.ContainsKey(n)))
                {
                    var device = new Device(name);
                    m_devices.Add(name, device);
                    added.Add(device);
                }
                foreach (string name in m_devices.Keys.Where(n => !present.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    removed.Add(m_devices[name]);
                    m_devices.Remove(name);
                }
            }
            foreach (Device device in removed)
            {
                if (OnDeviceRemoved != null) OnDeviceRemoved(this, new DeviceChangeEventArgs(device));
            }
            foreach (Device device in added)
            {
                if (OnDeviceAdded != null) OnDeviceAdded(this, new DeviceChangeEventArgs(device));
            }
        }
    }

    /// <summary>
    /// The key=value settings kept in a device's file.
    /// </summary>
    public static class DeviceEntry
    {
        public static string PathOf(Guid interfaceGuid, string linkName)
        {
            return Path.Combine(DeviceList.FolderOf(interfaceGuid), linkName);
        }

        public static Dictionary<string, string> Read(Guid interfaceGuid, string linkName)
        {
            var values = new Dictionary<string, string>();
            string path = PathOf(interfaceGuid, linkName);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int equals = line.IndexOf('=');
                    if (equals > 0)
                    {
                        values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            return values;
        }

        public static void Write(Guid interfaceGuid, string linkName, Dictionary<string, string> values)
        {
            string path = PathOf(interfaceGuid, linkName);
            File.WriteAllLines(path, values.Select(kv => kv.Key + "=" + kv.Value).ToArray());
        }

        public static ushort ReadNumber(Dictionary<string, string> values, string key)
        {
            string text;
            if (!values.TryGetValue(key, out text)) return 0;
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToUInt16(text.Substring(2), 16)
                : ushort.Parse(text);
        }
    }
}
