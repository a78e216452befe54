/*
 * Holds one client's app id, its packet header version, its pipe and the device types it accepts.
 * A device type packs the vid into the upper 16 bits and the pid into the lower 16. The accepted
 * list can be turned into big-endian bytes and rebuilt from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Zalvazo.Pipes;

namespace Zalvazo.Multiplexer
{
    /// <summary>
    /// Helper class to save client settings about its endpoint and how to handle what is passed on that endpoint
    /// </summary>
    class ClientDetails
    {
        #region Private Members
        private ushort              m_appId;
        private MultiPacket.PacketVersion   m_packetVersion;                    // Each client might communicate with MPX with different header packet version
        private FullDuplexNamedPipe m_pipe;
        /// <summary>
        /// An empty list means the client accepts every device type.
        /// </summary>
        private List<uint>          m_supportedDevices = new List<uint>();      // The interpreted client and it's supported device types
        #endregion

        #region Constructors
        /// <summary>
        /// The supported device list starts empty, so the new client accepts every device until
        /// types are added.
        /// </summary>
        public ClientDetails(ushort appId, MultiPacket.PacketVersion version, FullDuplexNamedPipe pipe)
        {
            m_appId         = appId;
            m_packetVersion = version;
            m_pipe          = pipe;
        }
        #endregion

        #region Properties
        public ushort AppId
        {
            get { return m_appId; }
        }

        public MultiPacket.PacketVersion Version
        {
            get { return m_packetVersion; }
        }

        public FullDuplexNamedPipe Pipe
        {
            get { return m_pipe; }
        }
        #endregion

        #region Public Member Functions
        /// <summary>
        /// For example, vid 0x1234 and pid 0x5678 give 0x12345678.
        /// </summary>
        public static uint BuildDeviceType(ushort vid, ushort pid)
        {
            return ((uint)vid << 16) + pid;
        }

        public bool IsSupportedDevice(uint deviceType)
        {
            // True when no types are registered, when the type is 0, or when it is listed.
            return (m_supportedDevices.Count == 0 || deviceType == 0 || m_supportedDevices.Contains(deviceType));
        }

        public void AddSupportedDevice(uint deviceType)
        {
            // Duplicates are skipped, so each type appears only once.
            if ( m_supportedDevices.Contains(deviceType))
            {
                return;
            }
            m_supportedDevices.Add(deviceType);
        }

        public void AddSupportedDevice(ushort vid, ushort pid)
        {
            AddSupportedDevice(BuildDeviceType(vid, pid));
        }

        /// <summary>
        /// Each type is written as 4 big-endian bytes in list order; for example, 0x12345678
        /// becomes 12 34 56 78. An empty list gives an empty array.
        /// </summary>
        public byte[] SerializeSupportedDevices()
        {
            uint[] dataInHostByteOrder = m_supportedDevices.ToArray();

            for (int i = 0; i < dataInHostByteOrder.Length; i++)
            {
                dataInHostByteOrder[i] = (uint)IPAddress.HostToNetworkOrder((int)dataInHostByteOrder[i]);
            }

            byte[] dataInNetworkByteOrder = new byte[dataInHostByteOrder.Length * 4];
            Buffer.BlockCopy(dataInHostByteOrder, 0, dataInNetworkByteOrder, 0, dataInNetworkByteOrder.Length);
            return dataInNetworkByteOrder;
        }

        public int DeserializeSupportedDevices(byte[] serialized)
        {
            // Trailing bytes that do not make a full 4-byte value are ignored; 10 bytes give 2
            // types.
            int items = serialized.Length / 4;
            uint[] deserializedDevice = new uint[items];
            Buffer.BlockCopy(serialized, 0, deserializedDevice, 0, items * 4);

            for (int i = 0; i < deserializedDevice.Length; i++)
            {
                deserializedDevice[i] = (uint)System.Net.IPAddress.NetworkToHostOrder((int)deserializedDevice[i]);
            }

            // Replaces the whole list and does not remove duplicates; returns how many types were
            // read.
            m_supportedDevices = new List<uint>(deserializedDevice);
            return m_supportedDevices.Count;
        }
        #endregion
    }
}
