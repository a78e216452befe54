using System;
using System.Runtime.InteropServices;

namespace Zalvazo.Multiplexer
{
    /// <summary>
    /// Version 1 header as marshalled: Version, 2 bytes of padding, DataSize, ToAppId, FromAppId
    /// (12 bytes). It carries no endpoint id, so EndPointId reads 0 and ignores writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MultiplexerPacketHeaderVersion1 : IMultiplexerPacketHeader
    {
        private UInt16 m_version;
        private UInt32 m_dataSize;
        private UInt16 m_toAppId;
        private UInt16 m_fromAppId;

        public UInt16 Version { get { return m_version; } set { m_version = value; } }
        public UInt16 EndPointId { get { return 0; } set { } }
        public UInt32 DataSize { get { return m_dataSize; } set { m_dataSize = value; } }
        public UInt16 ToAppId { get { return m_toAppId; } set { m_toAppId = value; } }
        public UInt16 FromAppId { get { return m_fromAppId; } set { m_fromAppId = value; } }
    }

    /// <summary>
    /// Version 2 header: the same layout as version 1 with EndPointId where version 1 pads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MultiplexerPacketHeaderVersion2 : IMultiplexerPacketHeader
    {
        private UInt16 m_version;
        private UInt16 m_endPointId;
        private UInt32 m_dataSize;
        private UInt16 m_toAppId;
        private UInt16 m_fromAppId;

        public UInt16 Version { get { return m_version; } set { m_version = value; } }
        public UInt16 EndPointId { get { return m_endPointId; } set { m_endPointId = value; } }
        public UInt32 DataSize { get { return m_dataSize; } set { m_dataSize = value; } }
        public UInt16 ToAppId { get { return m_toAppId; } set { m_toAppId = value; } }
        public UInt16 FromAppId { get { return m_fromAppId; } set { m_fromAppId = value; } }
    }
}
