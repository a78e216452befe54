using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Net;

namespace Zalvazo.Multiplexer
{
	/// <summary>
	/// Packet abstract class. Provides interface for serializing packet.
	/// </summary>
	public abstract class Packet
	{
		#region Interface

		/// <summary>
		/// Realiases the != operator to compare serialized streams. This is more efficient but less flexible than the .NET implementation
		/// </summary>
		/// <param name="p1">Left operand</param>
		/// <param name="p2">Right operand</param>
		/// <returns>Returns true when left operand sequence of bytes differs from the right operand sequence of bytes, otherwise returns false.</returns>
		public static bool operator !=(Packet p1, Packet p2)
		{
			return !(p1 == p2);
		}

		/// <summary>
		/// Realiases the == operator to compare serialized streams. This is more efficient but less flexible than the .NET implementation
		/// </summary>
		/// <param name="p1">Left operand</param>
		/// <param name="p2">Right operand</param>
		/// <returns>Returns true when left operand sequence of bytes equals the right operand sequence of bytes, otherwise returns false.</returns>
		public static bool operator == (Packet p1, Packet p2)
		{
			// The object casts force reference comparison; without them each null test would call
			// this operator again and recurse until the stack overflows.
			if ((object)p1 == null && (object)p2 !=null)
			{
				return false;
			}
			if ((object)p2 == null && (object)p1 != null)
			{
				return false;
			}
			if ((object)p1 == null && (object)p2 == null)
			{
				return true;
			}

			// Equality is decided by serialized bytes, so two packets with the same header fields
			// and payload compare equal whatever their runtime type.
			byte[] p1Buff = p1.Serialize();
			byte[] p2Buff = p2.Serialize();

			// Cheap length check before the element-by-element comparison.
			if (p1Buff.Length != p2Buff.Length)
			{
				return false;
			}

			return p1Buff.SequenceEqual(p2Buff);
		}

		public static byte[] HostToNetworkByteArray(uint value)
		{
			// The value is reinterpreted as signed only to reach IPAddress.HostToNetworkOrder; the
			// bit pattern is kept, so 0x01020304 becomes the bytes 01 02 03 04 on any host.
			uint v = (uint)IPAddress.HostToNetworkOrder((int)value);
			return BitConverter.GetBytes(v);
		}

		public static byte[] HostToNetworkByteArray(ushort value)
		{
			ushort v = (ushort)IPAddress.HostToNetworkOrder((short)value);
			return BitConverter.GetBytes(v);
		}

		public static ushort NetworkToHostUShort(byte[] data, int index)
		{
			// BitConverter reads in host order, so the swap below turns the big-endian bytes 00 05
			// into 5 on a little-endian host.
			ushort value = BitConverter.ToUInt16(data, index);

			value = (ushort)IPAddress.NetworkToHostOrder((short)value);

			return value;
		}

		public static uint HostToNetwork(uint value)
		{
			return (uint)IPAddress.HostToNetworkOrder((int)value);
		}

		#endregion // Interface

		#region Properties

		/// <summary>
		/// Gets the packet data as a byte collection
		/// </summary>
		protected Collection<byte> PacketData { get; set; }

		/// <summary>
		/// Gets the packet deserialized hash code
		/// </summary>
		protected Int32 HashCode { get; set; }

		#endregion // Properties

		#region Methods

		/// <summary>
		/// Serializes this instance of Packet
		/// </summary>
		/// <returns>Returns packet in a serialized form.</returns>
		public abstract byte[] Serialize();


		/// <summary>
		/// Deserialize the serialized packet to obtain data packet.
		/// </summary>
		/// <param name="serializedData">Serialized content of data packet.</param>
		/// <param name="dataLength">The length of the data segment.</param>
		/// <param name="index">The index to start seriailizing the data segment at</param>
		/// <returns>Index of the first unread byte in the serializedPacket.</returns>
		public abstract uint Deserialize(byte[] serializedData, Int32 dataLength, uint index);

		/// <summary>
		/// Deserializes the serialized packet to obtain a data packet
		/// </summary>
		/// <param name="serializedData">Serialized packet</param>
		public void Deserialize(byte[] serializedData)
		{
			// Reads the whole array starting at index zero.
			Deserialize(serializedData, serializedData.Length, 0);
		}

		public virtual void Deserialize(byte[] serializedData, int dataLength)
		{
			Deserialize(serializedData, dataLength, 0);
		}

		/// <summary>
		/// Converts to a string
		/// </summary>
		/// <returns>Returns the string.</returns>
		public override string ToString()
		{
			// Decodes the payload as UTF-8 text, which is only meaningful when the payload holds
			// text; a packet with no data gives null.
			return (PacketData != null ? Encoding.UTF8.GetString(PacketData.ToArray<byte>()) : null);
		}

		/// <summary>
		/// Implements the Equals method to compare serialized streams.
		/// </summary>
		/// <param name="o">The object to compare this object to.</param>
		/// <returns>Returns true if this object is equal to the passed in packet object o, otherwise returns false</returns>
		public override bool Equals(object o)
		{
			try
			{
				// A non-Packet argument makes the cast throw and is reported as not equal; null
				// reaches the operator and is equal only to a null packet.
				return this == (Packet)o;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Generates the hashcode
		/// </summary>
		/// <returns>Returns packet hash code.</returns>
		public override int GetHashCode()
		{
			// Returns the value cached in HashCode, so it stays fixed until a derived class
			// recomputes it after the data changes.
			return HashCode;
		}

		#endregion // Methods

		#region Helper Methods

		protected static UInt16 HostToNetwork(UInt16 value)
		{
			return (UInt16)IPAddress.HostToNetworkOrder((Int16)value);
		}

		
		protected static UInt16 NetworkToHost(UInt16 value)
		{
			return (UInt16)IPAddress.NetworkToHostOrder((Int16)value);
		}

		protected static UInt32 NetworkToHost(UInt32 value)
		{
			return (UInt32)IPAddress.NetworkToHostOrder((int)value);
		}

		/// <summary>
		/// Generates the hashcode. Override this method in derived class in case of
		/// generating hash code differently (faster).
		/// </summary>
		/// <returns>Returns packet hash code.</returns>
		protected virtual int GenerateHashCode()
		{
			if (PacketData == null)
			{
				return base.GetHashCode();
			}

			// Only the payload length feeds the hash, so packets of equal length collide; this
			// still fits equality, since equal bytes mean equal length.
			return PacketData.Count;
		}

		protected virtual void PR(string msg)
		{

		}

		#endregion
	}
}
