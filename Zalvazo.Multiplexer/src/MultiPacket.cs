using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.IO;


namespace Zalvazo.Multiplexer
{
	/// <summary>
	/// MultiPacket is a packet with format specific for MFD streamer i.e. MFD data, key data etc.
	/// </summary>
	public class MultiPacket : Packet
	{
		#region Constants

		public enum PacketVersion : ushort
		{
			Default = 0,
			v1 = 1,
			v2 = 2,
		}

		#endregion // Constants

		#region Fields

		/// <summary>
		/// Stores the maximum packet size.
		/// </summary>
		UInt32 m_maxPacketSize;

		/// <summary>
		/// Every packet starts with a version 1 header until Version is set or a header is read.
		/// </summary>
		IMultiplexerPacketHeader m_packetHeader = new MultiplexerPacketHeaderVersion1();
		Int32 m_headerSize = Marshal.SizeOf(new MultiplexerPacketHeaderVersion1());
		Type m_headerType = typeof(MultiplexerPacketHeaderVersion1);

		/// <summary>
		/// Used to store if we have received a disconnect
		/// </summary>
		Boolean m_receivedDisconnect;

		UInt16 m_endPointId;

		#endregion // Fields

		#region Constructors

		public MultiPacket()
		{
			Init();
		}

		public MultiPacket(UInt16 fromAppId, UInt16 toAppId, Byte[] data)
		{
			Init();

			// Version is set before the data and ids so that the header swap in the Version setter
			// keeps them.
			Version = PacketVersion.v1;
			LoadData(data);
			SourceAppId = fromAppId;
			DestinationAppId = toAppId;
		}

		#endregion // Constructors

		#region Properties

		/// <summary>
		/// Gets the MaximumPacketSize.
		/// </summary>
		/// <value>
		/// The MaximumPacketSize.
		/// </value>
		public UInt32 MaximumPacketSize
		{
			get { return m_maxPacketSize; }
		}

		/// <summary>
		/// Gets the header size
		/// </summary>
		public Int32 HeaderSize
		{
			get { return m_headerSize; }
		}

		/// <summary>
		/// Gets and sets the packet version
		/// </summary>
		public PacketVersion Version
		{
			get
			{
				return (PacketVersion)m_packetHeader.Version; 
			}
			set
			{
				// The old header is kept so its fields can be copied into the replacement header.
				var oldHeader = m_packetHeader;
				// An unknown value, including Default, keeps the current header type but still
				// writes the raw value into its Version field.
				switch (value)
				{
					case PacketVersion.v1:
						m_headerType = typeof(MultiplexerPacketHeaderVersion1);
						m_packetHeader = new MultiplexerPacketHeaderVersion1();
						break;
					case PacketVersion.v2:
						m_headerType = typeof(MultiplexerPacketHeaderVersion2);
						m_packetHeader = new MultiplexerPacketHeaderVersion2();
						break;
				}

				// The header size must follow the header type, because Serialize and the offsets
				// returned by deserialization depend on it.
				m_headerSize = Marshal.SizeOf(Activator.CreateInstance(m_headerType));
				m_packetHeader.Version = (UInt16)value;
				m_packetHeader.EndPointId = oldHeader.EndPointId;
				m_packetHeader.FromAppId = oldHeader.FromAppId;
				m_packetHeader.ToAppId = oldHeader.ToAppId;
				m_packetHeader.DataSize = oldHeader.DataSize;
			}
		}
        
		/// <summary>
		/// Gets and sets the source application ID
		/// </summary>
		public UInt16 SourceAppId
		{
			get
			{
				return m_packetHeader.FromAppId;
			}
			set
			{
				m_packetHeader.FromAppId = value;
			}
		}

		/// <summary>
		/// Gets and sets the destination application ID
		/// </summary>
		public UInt16 DestinationAppId
		{
			get
			{
				return m_packetHeader.ToAppId;
			}
			set
			{
				m_packetHeader.ToAppId = value;
			}
		}

		/// <summary>
		/// Gets or sets the CommsEndPointId
		/// </summary>
		public UInt16 CommsEndPointId
		{
			get
			{
				return m_endPointId;
			}
			set
			{
				m_endPointId = value;
			}
		}

		/// <summary>
		/// Gets the data
		/// </summary>
		public Collection<Byte> Data
		{
			get
			{
				return PacketData;
			}
		}

		/// <summary>
		/// Gets a Boolean value indicating whether a disconnect message was received within the packet
		/// </summary>
		public Boolean IsDisconnect
		{
			get
			{
				return m_receivedDisconnect;
			}
		}

		internal IMultiplexerPacketHeader Header
		{
			get
			{
				return m_packetHeader;
			}
		}

		#endregion // Properties

		#region Methods

		public void LoadData(byte[] data)
		{
			if(data == null)
			{
				// A null argument sets the size to zero and drops any earlier PacketData.
				data = new byte[] {};
				PacketData = null;
				m_packetHeader.DataSize = 0;
			}
			else
			{
				PacketData = new Collection<byte>(data);
				m_packetHeader.DataSize = (UInt32)PacketData.Count;
			}

			// The hash is recomputed because it depends on the payload length.
			HashCode = GenerateHashCode();
		}

		#endregion // Methods

		#region Serialization and Deserialization Logic

		public Byte[] Serialize(PacketVersion version)
		{
			// Setting Version changes the header layout for this packet from now on, not only for
			// this one call.
			Version = version;

			return Serialize();
		}

		/// <summary>
		/// Serializes this instance of MultiPacket
		/// </summary>
		/// <returns>Returns packet in a serialized form.</returns>
		public override byte[] Serialize()
		{
			Byte[] serializedData = null;

			// A fresh header receives the byte-swapped values so the stored header stays in host
			// order.
			IMultiplexerPacketHeader header = (IMultiplexerPacketHeader)Activator.CreateInstance(m_headerType);

			header.Version = HostToNetwork(m_packetHeader.Version);
			// The endpoint comes from CommsEndPointId, not from the stored header.
			header.EndPointId = HostToNetwork(m_endPointId);
			header.DataSize = HostToNetwork(m_packetHeader.DataSize);
			header.ToAppId = HostToNetwork(m_packetHeader.ToAppId);
			header.FromAppId = HostToNetwork(m_packetHeader.FromAppId);

			Byte[] headerData = new Byte[Marshal.SizeOf(m_headerType)];

			// Serialize header
			GCHandle pinnedHeader = GCHandle.Alloc(header, GCHandleType.Pinned);
			try
			{
				Marshal.Copy(pinnedHeader.AddrOfPinnedObject(), headerData, 0, headerData.Length);
			}
			finally
			{
				pinnedHeader.Free();
			}

			using(MemoryStream stream = new MemoryStream())
			{
				stream.Write(headerData, 0, headerData.Length);

				// DataSize is checked as well as PacketData, so a payload is written only when the
				// header announces one.
				if(PacketData != null && m_packetHeader.DataSize > 0)
				{
					Byte[] writeBuffer = PacketData.ToArray<Byte>();
					stream.Write(writeBuffer, 0, writeBuffer.Length);
				}

				serializedData = stream.ToArray();
			}
			return serializedData;
		}

		/// <summary>
		/// Deserialize the serialized packet to obtain data packet. If this packet is below the maximum packet size, then it is deserialized otherwise
		/// this packet is discarded
		/// </summary>
		/// <param name="serializedData">Serialized content of data packet.</param>
		/// <param name="dataSize">The length of the data byte buffer (ie used bytes - not necessarily the buffer length).</param>
		/// <param name="offset">Index in serializedData of the start of the packet header.</param>
		/// <returns>Index of the first unread byte in the serializedPacket.</returns>
		public override uint Deserialize(byte[] serializedData, Int32 dataSize, uint offset)
		{
			// Reset current state
			Reset();

			if (serializedData == null)
			{
				serializedData = new byte[] { };
			}

			if(dataSize == 0)
			{
				// Reset is already done above; an empty read is reported as a disconnect rather
				// than an error.
				Reset();

				// Disconnect
				m_receivedDisconnect = true;

				// The header length is returned as if a header were consumed, without adding the
				// offset.
				return (uint)HeaderSize;
			}

			// Reading the header replaces m_packetHeader and updates Version and HeaderSize to
			// match the type found.
			int index = (int)DeserializeHeader(serializedData, dataSize, offset);

			// As this packet has a larger packet size than the maximum then it is discarded
			if(m_packetHeader.DataSize > MaximumPacketSize)
			{
				// An oversized payload is treated as a disconnect, and only the header is skipped;
				// the announced payload bytes are not consumed.
				Reset();

				// Disconnect
				m_receivedDisconnect = true;

				return (uint)(offset + HeaderSize);
			}


			Byte[] data = new byte[m_packetHeader.DataSize];

			// A header announcing more bytes than remain in dataSize is rejected before any copy.
			// For example, dataSize 100, index 20 and DataSize 90 throw.
			if(m_packetHeader.DataSize > (dataSize - index))
			{
					PacketData = null;
					throw new InvalidDataException("The packet header length is not correct.");
			}

			Array.Copy(serializedData, index, data, 0, m_packetHeader.DataSize);

			PacketData = new Collection<byte>(data);
			// The hash follows the payload, as in LoadData, so equal packets hash alike.
			HashCode = GenerateHashCode();

			return (uint)(index + m_packetHeader.DataSize);
			
		}

		public unsafe uint DeserializeHeader(byte[] serializedData, Int32 dataSize, uint offset)
		{
			// Set default version as 1.
			EnsureHeaderFits(serializedData, dataSize, offset, typeof(MultiplexerPacketHeaderVersion1));
			// The version 1 layout is read first because the version field has to be decoded
			// before the real header size is known.
			fixed (byte* data = &serializedData[offset])
			{
				Version = PacketVersion.v1;
				m_packetHeader = (IMultiplexerPacketHeader)Marshal.PtrToStructure((IntPtr)data, m_headerType);
				m_packetHeader.Version = NetworkToHost(m_packetHeader.Version);
				m_packetHeader.DataSize = NetworkToHost(m_packetHeader.DataSize);
				m_packetHeader.ToAppId = NetworkToHost(m_packetHeader.ToAppId);
				m_packetHeader.FromAppId = NetworkToHost(m_packetHeader.FromAppId);
				m_endPointId = 0;
			}

			// A version 2 header is reread from the same offset with the larger layout, and that
			// layout was checked to fit first.
			if (m_packetHeader.Version == (UInt16)PacketVersion.v2)
			{
				EnsureHeaderFits(serializedData, dataSize, offset, typeof(MultiplexerPacketHeaderVersion2));
				fixed (byte* data = &serializedData[offset])
				{
					Version = PacketVersion.v2;
					m_packetHeader = (IMultiplexerPacketHeader)Marshal.PtrToStructure((IntPtr)data, m_headerType);
					m_packetHeader.Version = NetworkToHost(m_packetHeader.Version);
					m_packetHeader.EndPointId = NetworkToHost(m_packetHeader.EndPointId);
					m_packetHeader.DataSize = NetworkToHost(m_packetHeader.DataSize);
					m_packetHeader.ToAppId = NetworkToHost(m_packetHeader.ToAppId);
					m_packetHeader.FromAppId = NetworkToHost(m_packetHeader.FromAppId);
					m_endPointId = m_packetHeader.EndPointId;
				}
			}
			else
			{
				// Not version 2 so set it as version 1
				m_packetHeader.Version = (UInt16)PacketVersion.v1;
			}

			// HeaderSize here is the size of the header type that was just read.
			return (uint)(offset + HeaderSize);
		}

		#endregion // Serialization and Deserialization Logic

		#region Helper Methods
		protected override void PR(string msg)
		{

		}

		private void Init()
		{
			// The maximum payload is the pipe buffer size minus the header. With a header of 12
			// bytes, 716800 − 12 = 716788.
			m_maxPacketSize = (uint)(Pipes.Pipe.BufferSize - HeaderSize);
		}

		private static void EnsureHeaderFits(byte[] serializedData, Int32 dataSize, uint offset, Type headerType)
		{
			// The smaller of dataSize and the array length is used, so a dataSize larger than the
			// buffer cannot let the header read run past the end of the array.
			long available = Math.Min((long)dataSize, (long)serializedData.Length) - offset;
			if (available < Marshal.SizeOf(headerType))
			{
				throw new InvalidDataException("The packet header length is not correct.");
			}
		}

		private void Reset()
		{
			// The header object and Version are kept; only the fields and payload state are
			// cleared.
			m_packetHeader.FromAppId = 0;
			m_packetHeader.ToAppId = 0;
			m_packetHeader.DataSize = 0;
			m_packetHeader.EndPointId = 0;
			
			PacketData = null;
			m_receivedDisconnect = false;

			HashCode = GenerateHashCode();
		}

		#endregion
	}

	interface IMultiplexerPacketHeader
	{
		UInt16 Version{ get; set;}
		UInt16 EndPointId { get; set; }
		UInt32 DataSize { get; set;}
		UInt16 ToAppId { get; set;}
		UInt16 FromAppId { get; set;}
	}
}
