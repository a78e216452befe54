/*
 * Keeps one BulkEndPoint per attached multiplexer bulk device and routes data between callers and
 * those endpoints. A DeviceList raises added and removed events; each added device gets a new
 * endpoint under the lowest free id, and each removed device's endpoints are stopped, disposed and
 * dropped. Received data from any endpoint is passed on through ReceiveData, and Write puts data
 * on one endpoint's write queue or on every endpoint whose device type passes a predicate. Start
 * and Stop switch device listening on and off, and a power suspend or resume calls them. The
 * endpoint dictionary is read and changed only under m_lockBulkDevices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvazo.Devices;
using Zalvazo.Pipes;
using Microsoft.Win32;

namespace Zalvazo.Multiplexer
{
    public class BulkEnumerator : IDisposable
    {
        /// <summary>
        /// A filter on an endpoint's device type (vid in the upper 16 bits, pid in the lower 16);
        /// Write skips an endpoint when it returns false.
        /// </summary>
        public delegate bool IsSupportedDeviceDelegate(uint deviceType);

        /// <summary>
        /// Only devices that expose the MultiplexerBulk interface class are tracked; its add and
        /// remove events, hooked in Init, fill and empty m_bulkDevices.
        /// </summary>
        private DeviceList m_bulkDeviceList = new DeviceList(MultiplexerBulk.InterfaceGuid);
        /// <summary>
        /// Keyed by ids from AutoGenerateId, which start at 1, so Write can use id 0 to mean every
        /// endpoint.
        /// </summary>
        private Dictionary<ushort,EndPoint> m_bulkDevices = new Dictionary<ushort,EndPoint>();

        // Only use this lock for the m_bulkDevices dictionary - everything else can have its own lock
        private object       m_lockBulkDevices = new object();      

        /// <summary>
        /// Makes repeated Start or Stop calls return at once; it is set only after listening and
        /// enumeration have begun.
        /// </summary>
        private bool         m_running = false;

        public BulkEnumerator()
        {
            Init();
        }

        #region Events
        public event EventHandler<DataEventArgs> ReceiveData;
        public event EventHandler<EndPointStatusEventArgs> EndPointAdded;
        public event EventHandler<EndPointStatusEventArgs> EndPointRemoved;
        #endregion


        // Releases the mpx devices
        public void Dispose()
        {
            // Stop disposes every endpoint before the static power event handler is detached.
            this.Stop();
            SystemEvents.PowerModeChanged -= Event_SystemEvents_PowerModeChanged;
        }

        public void Start()
        {
            if (m_running == true)
            {
                return;
            }

            m_bulkDeviceList.StartListen();
            m_bulkDeviceList.EnumerateExistingDevices();

            m_running = true;
        }

        public void Stop()
        {
            if (m_running == false)
            {
                return;
            }
            m_bulkDeviceList.StopListen();


            lock (m_lockBulkDevices)
            {
                // ToArray takes a copy because RemoveBulkEndpoint removes entries from the
                // dictionary; removing from a live Values view while it is being enumerated would
                // throw InvalidOperationException.
                foreach ( EndPoint endpoint in m_bulkDevices.Values.ToArray())
                {
                    // The cast holds because Event_OnBulkPipeAdded is the only place that adds
                    // entries, and it adds BulkEndPoint objects.
                    BulkEndPoint bulkEndpoint = (BulkEndPoint)endpoint;
                    RemoveBulkEndpoint(bulkEndpoint);
                }
                m_bulkDevices.Clear();
            }

            m_running = false;
        }


        /// <summary>
        /// Write data to the specified bulk end point.  
        /// </summary>
        public bool Write(IsSupportedDeviceDelegate isSupportedDevice, ushort endPointId, byte[] data)
        {
            bool result = false;

            // A null filter means every device type is accepted.
            if (isSupportedDevice == null)
            {
                isSupportedDevice = IsSupportedDeviceDefault;
            }

            lock (m_lockBulkDevices)
            {
                // Broadcast returns true even when no endpoint exists or the filter rejects all of
                // them.
                if (endPointId == 0)    // 0 = ALL devices 
                {
                    foreach(EndPoint endpoint in m_bulkDevices.Values.ToArray())
                    {
                        if ( isSupportedDevice(endpoint.DeviceType))
                        {
                            // Only queues the data; the endpoint's own write thread sends it
                            // later, so true means queued, not delivered.
                            endpoint.AddDataToWriteQueue(data);
                        }
                    }
                    result = true;
                }
                else if ( m_bulkDevices.ContainsKey(endPointId) == true)
                {
                    // When the filter rejects this endpoint, nothing is queued and result stays
                    // false.
                    if (isSupportedDevice(m_bulkDevices[endPointId].DeviceType))
                    {
                        m_bulkDevices[endPointId].AddDataToWriteQueue(data);
                        result = true;
                    }
                }
                else
                {
                    // An unknown id drops the packet and returns false.
                    PR("Write: Cannot find endpoint id: " + endPointId + " dropping packet: Size " + data.Length);
                }
            }

            return result;
        }

        public void WriteToAllEndpoints(byte[] data)
        {
            Write(null, 0, data);
        }

        public void WriteToAllEndpoints(IsSupportedDeviceDelegate isSupportedDevice, byte[] data)
        {
            Write(isSupportedDevice, 0, data);
        }


        /// <summary>
        /// Returns a copy, so the caller can walk it without holding the lock; every entry is
        /// marked Connected because only live endpoints are in the dictionary.
        /// </summary>
        public List<EndPointStatusEventArgs> GetEndpointList()
        {
            List<EndPointStatusEventArgs> list = new List<EndPointStatusEventArgs>();

            lock (m_lockBulkDevices)
            {
                foreach( EndPoint endpoint in m_bulkDevices.Values)
                {
                    list.Add(new EndPointStatusEventArgs(EndPointStatusEventArgs.State.Connected, endpoint.Id, endpoint.DeviceType));
                }
            }

            return list;
        }

        public void PauseAppId(ushort endPointId, ushort appId)
        {
            // GetEndPoint returns null for an unknown id, so this call then does nothing.
            EndPoint selectedEndpoint = GetEndPoint(endPointId);
            if (selectedEndpoint != null)
            {
                selectedEndpoint.PauseAppId(appId);
            }
        }

        public void ResumeAppId(ushort endPointId, ushort appId)
        {
            EndPoint selectedEndpoint = GetEndPoint(endPointId);
            if (selectedEndpoint != null)
            {
                selectedEndpoint.ResumeAppId(appId);
            }
        }

        /// <summary>
        /// Clears held packets from this sender app on every endpoint, whatever their destination.
        /// </summary>
        public void ClearPausedAppIdPackets(ushort appId)
        {
            lock (m_lockBulkDevices)
            {
                foreach (EndPoint endpoint in m_bulkDevices.Values.ToArray())
                {
                    endpoint.ClearPausedAppIdPackets(appId);
                }
            }
        }

        /// <summary>
        /// Returns null when no endpoint has this id.
        /// </summary>
        public EndPoint GetEndPoint(ushort id)
        {
            EndPoint theDevice = null;
            lock (m_lockBulkDevices)
            {
                if (m_bulkDevices.ContainsKey(id) == true)
                {
                    theDevice = m_bulkDevices[id];
                }
            }
            return theDevice;
        }

        private void Init()
        {
            m_bulkDeviceList.OnDeviceAdded += new EventHandler<DeviceChangeEventArgs>(Event_OnBulkPipeAdded);
            m_bulkDeviceList.OnDeviceRemoved += new EventHandler<DeviceChangeEventArgs>(Event_OnBulkPipeRemoved);
            // SystemEvents is static, so this subscription keeps the enumerator reachable until
            // Dispose removes it.
            SystemEvents.PowerModeChanged += Event_SystemEvents_PowerModeChanged;
        }

        // Devices are left open while the computer is running although sleeping so we need to restart.
        private void Event_SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Only Resume and Suspend are handled; other power modes are ignored.
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    PR("BulkEnumerator: Power state: Resume detected.");
                    // Start enumerates the devices again, so each device gets a fresh endpoint,
                    // and perhaps a different id, after wake-up.
                    Start();
                    break;

                case PowerModes.Suspend:
                    PR("BulkEnumerator: Power state: Suspend detected.");
                    // Stop disposes every endpoint; no device handle stays open across the
                    // suspend.
                    Stop();
                    break;
            }
        }

        /// <summary>
        /// Event generated when a new MPX bulk device is plugged in
        /// </summary>
        private void Event_OnBulkPipeAdded(object sender, DeviceChangeEventArgs e)
        {
            // The new endpoint already runs before it is added to the dictionary and before
            // listeners are told of it. Its id is taken and added under one lock, so two devices
            // added at once cannot get the same id.
            BulkEndPoint endpoint;
            lock (m_lockBulkDevices)
            {
                // The BulkEndPoint constructor opens the device and starts its threads.
                endpoint = new BulkEndPoint(AutoGenerateId(), e.Device.LinkName);
                // Subscribed before the endpoint is added to the dictionary.
                endpoint.ReceiveData += Event_BulkEndpoint_ReceiveData;

                m_bulkDevices.Add(endpoint.Id, endpoint);
            }

            // Raised after the lock is released, so handlers run without holding
            // m_lockBulkDevices.
            if (EndPointAdded != null)
            {
                EndPointAdded(endpoint, new EndPointStatusEventArgs(EndPointStatusEventArgs.State.Connected, endpoint.Id, endpoint.DeviceType));
            }
        }

        private void Event_BulkEndpoint_ReceiveData(object sender, DataEventArgs e)
        {
            if (ReceiveData != null)
            {
                // The sender stays the endpoint, so subscribers can tell which device the data
                // came from.
                ReceiveData(sender, e);
            }
        }

        private void Event_OnBulkPipeRemoved(object sender, DeviceChangeEventArgs e)
        {
            // Every endpoint whose link name matches is removed, ignoring case; with no match
            // nothing happens.
            lock (m_lockBulkDevices)
            {
                foreach ( EndPoint endpoint in m_bulkDevices.Values.ToArray())
                {
                    if (endpoint is BulkEndPoint)
                    {
                        BulkEndPoint bEndpoint = endpoint as BulkEndPoint;
                        if (string.Compare(bEndpoint.Device.LinkName, e.Device.LinkName, true) == 0)
                        {
                            RemoveBulkEndpoint(bEndpoint);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both callers already hold m_lockBulkDevices. The endpoint is stopped and unsubscribed
        /// before it is disposed, so no further data is forwarded from it.
        /// </summary>
        private void RemoveBulkEndpoint(BulkEndPoint endpoint)
        {
            endpoint.Stop();
            endpoint.ReceiveData -= Event_BulkEndpoint_ReceiveData;     // Remove event before we call dispose.

            endpoint.Dispose();

            //Remove the endpoint
            var removeEndpointQuery = from device in m_bulkDevices where device.Value == endpoint select device.Key;
            foreach (ushort id in removeEndpointQuery.ToArray())
            {
                if (EndPointRemoved != null)
                {
                    // Raised while the lock is held, with the disposed endpoint as sender and a
                    // device type of 0.
                    EndPointRemoved(m_bulkDevices[id], new EndPointStatusEventArgs(EndPointStatusEventArgs.State.Disconnected, id, 0));
                }
                m_bulkDevices.Remove(id);
                PR("RemoveBulkEndpoint: " + endpoint.Device.ToString());
            }
        }

        /// <summary>
        /// The filter used when Write gets null: every device type passes.
        /// </summary>
        private bool IsSupportedDeviceDefault(uint deviceType)
        {
            return true;
        }

        /// <summary>
        /// Returns the lowest id from 1 that is not in use; for example, with 1, 2 and 4 taken it
        /// returns 3. The loop stops before 65535, and Id stays 0 when every id from 1 to 65534 is
        /// taken.
        /// </summary>
        private ushort AutoGenerateId()
        {
            ushort Id = 0;

            // Callers may already hold this lock; Monitor locks can be re-entered on the same
            // thread.
            lock (m_lockBulkDevices)
            {
                for (ushort i = 1; i < ushort.MaxValue; i++)
                {
                    if (m_bulkDevices.ContainsKey(i) == false)
                    {
                        Id = i;
                        break;
                    }
                }
            }

            return Id;
        }

        private void PR(string msg)
        {
        }
    }
}
