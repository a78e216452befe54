using System;
using System.Collections.Generic;
using System.Linq;
using Zalvazo.Devices;

namespace SentinelSystemControl.Device
{
    /// <summary>
    /// Exposes attached keyboards matching TorontoDevice.InterfaceGuid, their profiles, and arrival
    /// and removal notifications.
    /// </summary>
    public class Toronto : CompanionLib.ApiSubjectObject
    {
        const string DEVICE_KEY = "device", DEVICE_EVENT_KEY = "event", PROFILE_KEY = "profile";
        const string DEVICE_REMOVED_EVENT = "removed", DEVICE_ADDED_EVENT = "added";

        DeviceList m_List = new DeviceList(TorontoDevice.InterfaceGuid);
        /// <summary>
        /// Identity and LinkName build a LinkName-keyed lookup; ToDictionary throws if two devices
        /// share a LinkName.
        /// </summary>
        static Func<Zalvazo.Devices.Device, Zalvazo.Devices.Device> Identity = v => v;
        static Func<Zalvazo.Devices.Device, string> LinkName = v => v.LinkName;

        public Toronto(CompanionLib.CompanionClass companion, string ownerName)
            : base(companion.Client, "Toronto", ownerName)
        {
            // Existing devices are listed before the handlers are attached and listening starts,
            // so devices present at startup raise no "added" event.
            m_List.EnumerateExistingDevices();
            m_List.OnDeviceAdded += NotifyDeviceAdded;
            m_List.OnDeviceRemoved += NotifyDeviceRemoved;
            m_List.StartListen();

            TryToAddMethod("GetDeviceList", new CompanionLib.ApiObject.Method(GetDeviceList));
            TryToAddMethod("SetProfile", new CompanionLib.ApiObject.Method(SetProfile));
            TryToAddMethod("GetDevice", new CompanionLib.ApiObject.Method(GetDevice));
        }

        private void Profile(ref CompanionLib.DataDictionary data)
        {
        }

        /// <summary>
        /// Adds one entry per device, keyed by LinkName. A duplicate LinkName makes Add throw, and
        /// an empty list adds nothing.
        /// </summary>
        private void GetDeviceList(ref CompanionLib.DataDictionary data)
        {
            var torontoDevices = m_List.Devices.ToList();

            while (torontoDevices.Count > 0)
            {
                var torontoDevice = new TorontoDevice(torontoDevices.ElementAt(0).LinkName);
                data.Add(torontoDevice.LinkName, torontoDevice);
                torontoDevices.Remove(torontoDevices.ElementAt(0));
            }
        }

        /// <summary>
        /// Always replaces the whole request with a single "device" entry: an empty dictionary when
        /// the key is missing, is not a string, or matches no device.
        /// </summary>
        private void GetDevice(ref CompanionLib.DataDictionary data)
        {
            CompanionLib.DataDictionary outData = new CompanionLib.DataDictionary();
            object search;
            if (data.TryGetValue(DEVICE_KEY, out search))
            {
                Zalvazo.Devices.Device device;
                if (search is string && m_List.Devices.ToDictionary(LinkName, Identity).TryGetValue((string)search, out device))
                {
                    outData.Add(device.LinkName, device);
                }
            }

            data.Clear();
            data.Add(DEVICE_KEY, outData);
        }

        /// <summary>
        /// Needs both "device" and "profile". Failures to set the profile are swallowed, and the
        /// two keys are removed even when no device matched.
        /// </summary>
        private void SetProfile(ref CompanionLib.DataDictionary data)
        {
            CompanionLib.DataDictionary outData = new CompanionLib.DataDictionary();
            object search, profile;
            if ((data.TryGetValue(DEVICE_KEY, out search)) && (data.TryGetValue(PROFILE_KEY, out profile)))
            {
                Zalvazo.Devices.Device device;
                if (search is string && m_List.Devices.ToDictionary(LinkName, Identity).TryGetValue((string)search, out device))
                {
                    var t = new TorontoDevice(device.LinkName);
                    try
                    {
                        t.Profile = profile as string;
                    }
                    catch (Exception)
                    {
                    }
                }
                data.Remove(DEVICE_KEY);
                data.Remove(PROFILE_KEY);
            }
        }

        /// <summary>
        /// Sends {"event":"removed","device":{LinkName: device}} to observers.
        /// </summary>
        private void NotifyDeviceRemoved(object sender, DeviceChangeEventArgs e)
        {
            CompanionLib.DataDictionary outData = new CompanionLib.DataDictionary();
            CompanionLib.DataDictionary inData = new CompanionLib.DataDictionary();

            outData.Add(DEVICE_EVENT_KEY, DEVICE_REMOVED_EVENT);
            inData.Add(e.Device.LinkName, e.Device);
            outData.Add(DEVICE_KEY, inData);
            NotifyObservers("notify", ref outData);
        }
        /// <summary>
        /// The profile clearing runs before observers are told of the new device.
        /// </summary>
        private void NotifyDeviceAdded(object sender, DeviceChangeEventArgs e)
        {
            CompanionLib.DataDictionary outData = new CompanionLib.DataDictionary();
            CompanionLib.DataDictionary inData = new CompanionLib.DataDictionary();

            var t = new TorontoDevice(e.Device.LinkName);
            outData.Add(DEVICE_EVENT_KEY, DEVICE_ADDED_EVENT);
            inData.Add(t.LinkName, t);
            outData.Add(DEVICE_KEY, inData);
            ClearStrike7Profiles(t);
            NotifyObservers("notify", ref outData);
        }

        /// <summary>
        /// Applies only to devices whose Alias equals this fixed Guid, and only when no profile is
        /// active; every other device is left untouched.
        /// </summary>
        private void ClearStrike7Profiles(TorontoDevice device)
        {
            if (device == null)
                return;

            if (device.Alias != new Guid("DA3647E1-282E-443E-9C36-BDCF4F2D2424"))
                return;

            if (!device.IsProfileActive)
            {
                device.VendorCommandOut(0x91, 0, 0xbb);
            }
        }
    }
}
