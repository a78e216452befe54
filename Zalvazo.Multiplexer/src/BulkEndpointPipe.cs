/*
 * Sends and receives framed byte payloads over a TCP connection to port 1234 on a given IPv4
 * address. Write wraps each outgoing buffer in a BulkPacket and sends its serialized form. That
 * form is a little-endian size, a little-endian sequence number, a pad flag byte and then the
 * payload, with one extra byte added when the total would be a multiple of 64. Read takes one
 * receive into the inherited m_buffer and strips a leading 65 byte. It raises
 * Event_ReceiveFromBulkPipe only for replies longer than 10 bytes, and counts empty receives
 * toward Stop. BulkPacket also parses the same layout back, defines equality by comparing
 * serialized bytes, and caches a hash when the packet is built.
 */
using System;
using System.Linq;
using Zalvazo.Devices;
using System.Net;
using System.Net.Sockets;

namespace Zalvazo.Multiplexer
{
	/// <summary>
	/// A connection to a bulk device.
	/// </summary>
        class BulkEndpointSocket : EndPoint
        {



	/// <summary>
	/// Write replaces this whenever it is not connected, because a closed or failed socket cannot
	/// connect again; Read and Dispose act on whichever instance is current.
	/// </summary>
	private Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
	/// <summary>
	/// Built once in the constructor; every reconnect in Write targets this same address and port.
	/// </summary>
	private IPEndPoint remotePort;
        
	    public BulkEndpointSocket (string ipAddress)
	    {
	      // IPAddress.Parse throws on a string that is not an address, so a bad argument fails
	      // here, before echoThread is started.
	      IPAddress addr = IPAddress.Parse (ipAddress);
	      remotePort = new IPEndPoint (addr, 1234);
              // No connection exists yet; the first Write makes it.
              echoThread.Start();
	    }

        /// <summary>
        /// Only Read increments this, once per receive attempt that passes the connection check,
        /// numbering those attempts from 1.
        /// </summary>
        private int bulkWriteSeq = 0;
	/// <summary>
	/// Connects lazily on first use, on a new socket after a dropped connection. Returns the
	/// number of bytes sent, which includes the 5-byte header and any pad byte, or 0 if
	/// connecting or sending fails.
	/// </summary>
	protected override int Write (byte[] data)
	{
	  int numberOfBytesWritten = 0;
	  // Connected reflects the last socket operation, so a send that failed on a dropped link
	  // leaves it false and the next Write reconnects here.
	  if (!socket.Connected) {
              try
              {
                  // A socket that was connected once cannot connect again.
                  socket.Close();
                  socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                  socket.Connect(remotePort);
              }
              catch (SocketException SocketError)
              {
                  // A failed connect leaves the socket unconnected, so the send block is skipped
                  // and Write returns 0.
                  PR("SendMessageOn: Write failed: Error: " + SocketError.Message);
              }
	    
	  }
	  if (socket.Connected) {
	      PR("SendMessageOn: Write " + data.Length + " byte" + (data.Length == 1 ? "" : "s")) ;
	      // The packet takes its sequence number from BulkPacket's shared static counter, so each
	      // Write uses up the next number.
	      BulkPacket p = new BulkPacket (0, data);
	      // Serialize() pads at a 64-byte boundary: a 59-byte payload gives 2+2+1+59 = 64 bytes,
	      // so one pad byte is appended, the size field becomes 60, the flag byte is 1, and 65
	      // bytes are sent.
	      byte[] lump = p.Serialize ();
              try
              {
                  // A SocketException here leaves numberOfBytesWritten at 0.
                  numberOfBytesWritten = socket.Send(lump);
              }
              catch (SocketException SocketError)
              {
                  PR("SendMessageOn: Write failed: Error: " + SocketError.Message);
              }
	  }
	  return numberOfBytesWritten;
	}

      protected override void Read ()
      {
      int retvalue = 0;
	  // Read never connects; until a Write has connected, it returns here without receiving.
	  if (! socket.Connected)
	    {
	       PR ("Thread_Read: Failed to open device handle");
	       return ;
	    }
	  // A new array is made on each call, so the array handed to the event is not overwritten by
	  // later reads.
	  byte[] dataRead = new byte[16384];
	  PR ("BULK RECV " + ++bulkWriteSeq);
          try
          {
              // Bytes in m_buffer past the received count keep what earlier receives left there,
              // and both copies below take the whole buffer, not just retvalue bytes.
              retvalue = socket.Receive(m_buffer);
          }
          catch (SocketException SocketError)
          {
              PR("Error Connecting to Socket Exception: " + SocketError.ToString());
              return;
          }
        // A leading 65 is dropped: the rest of the buffer shifts left by one into dataRead and the
        // count drops by one, so a 20-byte reply starting with 65 is reported as 19 bytes.
        if (65 == m_buffer[0])
          {
              Array.Copy(m_buffer, 1, dataRead, 0, m_buffer.Length - 1);
              retvalue--;
          }
         else
          {
         	    Array.Copy(m_buffer, dataRead, m_buffer.Length);
          }
        PR("Thread_Read: bytesReceived: " + retvalue);
	      // Only replies longer than 10 bytes count as data; they clear the failure count and go
	      // to subscribers with the count and the copied buffer.
	      if (retvalue > 10)
	      {
                  m_errorCounter = 0;
		  Event_ReceiveFromBulkPipe (null, new AsyncEventArgs (retvalue, dataRead));
	      }
              else
              {
                  // Replies of 1 to 10 bytes are treated as acknowledgements and leave
                  // m_errorCounter unchanged.
                  PR("Echo Acknowledged.");
                  // A closed connection receives nothing: 0 bytes, or -1 once a stale leading 65
                  // was stripped.
                  if (retvalue <= 0)
                  {
                      m_errorCounter++;
                      PR("Thread_Read: NothingReceived");
                  }
              }
          // Stop runs only when the count is exactly 5, that is after five empty receives with no
          // data reply between them; further empty receives push it past 5 without calling Stop
          // again.
          if (m_errorCounter == 5) { Stop(); string Message = "Failed To read From socket:  " + m_errorCounter.ToString() + " times"; PR(Message);  }
	  retvalue = 0;
      }

      public override void Dispose ()
      {
          // Closes the socket that Write created last.
          socket.Close();
      }
        }





        /// <summary>
        /// Frames a payload behind a 5-byte header of size, sequence number and pad flag, and
        /// parses that layout back.
        /// </summary>
        internal class BulkPacket
        {
            /// <summary>
            /// Leaves every field at its default: count and size 0, data null, hash 0, and takes no
            /// number from the counter.
            /// </summary>
            public BulkPacket()
            {
               
            }

            /// <summary>
            /// Used when packet is deserialized off pipe.  Count is known and therefore we do not create one
            /// </summary>
            /// <param name="data"></param>
            /// <param name="dataLength"></param>
            public BulkPacket(byte[] data, int dataLength)
            {
                // If the header cannot be parsed, the false result is discarded and the packet
                // keeps zero fields and null data.
                Deserialize(data, dataLength);
            }

            /// <summary>
            /// Use when user creates a packet... users don't know about count, we do it for them.
            /// </summary>
            /// <param name="packetCount"></param>
            /// <param name="data"></param>
            public BulkPacket(ushort packetCount, byte[] data)
            {
                // count is static and shared by every packet built here; it starts at 1 and, being
                // a ushort, wraps from 65535 to 0.
                m_packetCount = count++;
                m_data = new System.Collections.ObjectModel.Collection<byte>(data);
                // The cast keeps only the low 16 bits, so a 65536-byte payload records size 0.
                m_size = (ushort)m_data.Count;
                // The hash is computed only here and in Deserialize; GetHashCode returns this
                // stored value.
                m_hashCode = GenerateHashCode();
            }

            /// <summary>
            /// 2 + 2 + 1 = 5 bytes: size, sequence number, pad flag.
            /// </summary>
            public const int HeaderSize = sizeof(ushort) + sizeof(ushort) + sizeof(byte);
            private ushort m_packetCount;
            private ushort m_size;
            /// <summary>
            /// Written as the fifth header byte; the serializers set it to 1 when they pad, and
            /// DeserializeHeader loads it from received bytes.
            /// </summary>
            private byte m_avoidedByteBoundary;
            private System.Collections.ObjectModel.Collection<byte> m_data;
            private static ushort count = 1;
            private int m_hashCode;

            /// <summary>
            /// Returns the unique sequence number of this packet.
            /// </summary>
            public ushort PacketCount
            {
                get { return m_packetCount; }
            }

            /// <summary>
            /// Returns the number of meaningful bytes in the packet.
            /// </summary>
            public ushort Size
            {
                get { return m_size; }
            }
                    
            /// <summary>
            /// Gets the data in the packet.
            /// </summary>
            public System.Collections.ObjectModel.Collection<byte> Data
            {
                get { return m_data; }
            }

            public byte[] Serialize()
            {
                return Serialize(64);
            }

            /// <summary>
            /// An avoidByteBoundary of 0 or 1 turns padding off.
            /// </summary>
            public byte[] Serialize(int avoidByteBoundary)
            {

                byte[] packetByte = BitConverter.GetBytes(m_packetCount);
                byte[] sizeBytes = BitConverter.GetBytes(m_size);
                int length = sizeBytes.Length + packetByte.Length + 1 + (m_data == null ? 0 : m_data.Count);
                // Padding makes the total length no longer a multiple of the boundary; the size
                // field then counts the pad byte, which stays 0 because the array is freshly
                // allocated.
                if (avoidByteBoundary > 1 && length % avoidByteBoundary == 0)
                {
                    length++;
                    m_avoidedByteBoundary = 0x01;
                    sizeBytes = BitConverter.GetBytes((ushort)(m_size+1));
                    Console.WriteLine("BulkPacket:Serialize: Avoid byte boundary > " + avoidByteBoundary);
                }	 

                byte[] objPacket = new byte[length];
		
		// Hack for architecures with unhandled Endianess issue.
                MakeShortLittleEndian(packetByte);
                MakeShortLittleEndian(sizeBytes);

                int currentOffset = 0;
	
		
		// Size is written first and the sequence number second, the reverse of the order in which
		// they are converted above.
		System.Array.Copy(sizeBytes, 0, objPacket, currentOffset, sizeBytes.Length);
                currentOffset += sizeBytes.Length;

                System.Array.Copy(packetByte, 0, objPacket, currentOffset, packetByte.Length);
                currentOffset += packetByte.Length;

                objPacket[currentOffset++] = m_avoidedByteBoundary;

                // With null data, the result is the 5-byte header alone.
                if (m_data != null)
                {
                    System.Array.Copy(m_data.ToArray(), 0, objPacket, currentOffset, m_data.Count);
                }

                return objPacket;
            }

	    public byte [] SerializeToBrokenPacket(int error)
	    {
		// A boundary of 0 means no padding is ever added.
		return SerializeToBrokenPacket(0, error);
	    }

	    /// <summary>
	    /// Produces a packet whose size field does not match its payload, with the flag byte left
	    /// 0; it reads m_data.Count without a null check, so the packet needs data.
	    /// </summary>
	    public byte[] SerializeToBrokenPacket(int avoidByteBoundary, int error)
            {
                Random r = new Random(DateTime.Now.Millisecond);
		ushort brokenpacketSize = m_size;
		// The sum wraps as a ushort: with m_size 10 and error 3 the field says 13; with error 0 or
		// 65536 the sum equals m_size, and the next line moves it to 11.
		brokenpacketSize += (ushort)error;

		if (brokenpacketSize == m_size)
		  brokenpacketSize++;
                byte[] packetByte = BitConverter.GetBytes(m_packetCount);
                byte[] sizeBytes = BitConverter.GetBytes(brokenpacketSize);
                int length = sizeBytes.Length + packetByte.Length + 1 + m_data.Count;
		byte [] objPacket = new byte [length];

		// Hack for architecures with unhandled Endianess issue.
                MakeShortLittleEndian(packetByte);
                MakeShortLittleEndian(sizeBytes);



                // The size was already converted, so when padding applies it is rebuilt, swapped
                // again, and the buffer is reallocated one byte longer.
                if (avoidByteBoundary > 1 && length % avoidByteBoundary == 0)
                {
                    length++;
                    m_avoidedByteBoundary = 0x01;
                    sizeBytes = BitConverter.GetBytes((ushort)(brokenpacketSize+1));
                    MakeShortLittleEndian(sizeBytes);
                    objPacket = new byte [length];
                }  
                int currentOffset = 0;


                System.Array.Copy(sizeBytes, 0, objPacket, currentOffset, sizeBytes.Length);
                currentOffset += sizeBytes.Length;

                System.Array.Copy(packetByte, 0, objPacket, currentOffset, packetByte.Length);
                currentOffset += packetByte.Length;

		//Use AvoidedByteBoundiary to show packet that is broken.
                currentOffset++; 

                // The payload starts after the skipped flag byte, which stays 0 even when padding
                // has set m_avoidedByteBoundary.
                System.Array.Copy(m_data.ToArray(), 0, objPacket, currentOffset, m_data.Count);

	      return objPacket;
		
            }
            /// <summary>
            /// Create a BulkPacket out of the serialized data.
            /// </summary>
            /// <param name="serializedData">The serialized data.</param>
            /// <returns>True if it created a packet, else false.</returns>
            public bool DeserializeHeader(byte[] serializedData)
            {
                // Fewer than 5 bytes cannot hold the header, and no field has been changed at this
                // point.
                if (serializedData.Length < HeaderSize)
                {
                    return false;
                }

                int currentOffset = 0;
		
		// GetBytes serves only to get a two-byte buffer; its contents are overwritten at once.
		byte [] sizeBytes = BitConverter.GetBytes(m_size);
                System.Array.Copy(serializedData, currentOffset, sizeBytes, 0, sizeBytes.Length);
                // The first two bytes are the size field, which includes any pad byte Serialize
                // added.
                m_size = BitConverter.ToUInt16(sizeBytes, 0);
                currentOffset += sizeBytes.Length;

                byte[] packetCountBytes = BitConverter.GetBytes(m_packetCount);
                System.Array.Copy(serializedData, currentOffset, packetCountBytes, 0, packetCountBytes.Length);
                m_packetCount = BitConverter.ToUInt16(packetCountBytes, 0);
                currentOffset += packetCountBytes.Length;
                        
                // Offset 4 holds the pad flag.
                m_avoidedByteBoundary = serializedData[currentOffset];

                return true;
            }

            /// <summary>
            /// An empty array yields an empty packet with null data. dataLength counts the header
            /// too, so the payload is the dataLength - 5 bytes after it.
            /// </summary>
            public bool Deserialize(byte[] serializedData, int dataLength)
            {
                // Checked before the header, so an empty buffer is not rejected by the length test
                // in DeserializeHeader.
                if (serializedData.Length == 0)
                {
                    m_packetCount = 0;
                    m_size = 0;
                    m_data = null;
                    m_hashCode = GenerateHashCode();
                    return true;
                }
                
                if (!DeserializeHeader(serializedData))
                    return false;

                int currentOffset = HeaderSize;
                // With dataLength 0 or less, m_data keeps its previous value. For dataLength 12,
                // the 7 bytes at offsets 5 to 11 become the payload, any pad byte included. A
                // dataLength of 1 to 4 gives a negative array size, which throws.
                if (dataLength > 0)
                {
                    byte[] reportData = new byte[dataLength - HeaderSize];
                    Array.Copy(serializedData, currentOffset, reportData, 0, dataLength - HeaderSize);
                    m_data = new System.Collections.ObjectModel.Collection<byte>(reportData);
                }

                m_hashCode = GenerateHashCode();
                return true;
            }
            
            public static bool operator !=(BulkPacket p1, BulkPacket p2)
            {
                return !(p1 == p2);
            }
 
            public static bool operator ==(BulkPacket p1, BulkPacket p2)
            {
                // Casting to object makes these null tests compare references instead of calling
                // this operator again.
                object o1 = p1;
                object o2 = p2;
                if ((o1 == null) && (o2 != null))
                {
                    return false;
                }
                
                if ((o2 == null) && (o1 != null))
                {
                    return false;
                }
                
                if ((o1 == null) && (o2 == null))
                {
                    return true;
                }

                // Equality is byte equality of the serialized form, so sequence number, size, pad
                // flag and payload must all match; equal payloads with different counts are
                // unequal.
                byte[] data1 = p1.Serialize();
                byte[] data2 = p2.Serialize();
                
                if (data1.Length != data2.Length)
                    return false;

                return data1.SequenceEqual<byte>(data2);
            }
        
            public override bool Equals(object o)
            {
                try
                {
                    // A non-BulkPacket makes the cast throw, which is caught and returns false; a
                    // null o compares as this == null, which is also false.
                    return this == (BulkPacket)o;
                }
                catch
                {
                }
                
                return false;
            }
            
            public override int GetHashCode()
            {
                return m_hashCode;
            }

            /// <summary>
            /// Swaps the two bytes of a 16-bit value in place on big-endian hosts and does nothing
            /// on little-endian ones; the array needs at least two bytes.
            /// </summary>
            private void MakeShortLittleEndian(byte [] data)
            {
            	if (!BitConverter.IsLittleEndian)
		{
			byte byte_MSB = data [0];
			data [0] = data [1];
			data [1] = byte_MSB;
		}
	    }

            private int GenerateHashCode()
            {
                if (m_data == null)
                {
                    // A packet without data hashes from its header fields alone.
                    return m_size + m_packetCount;
                }

                int size = m_data.Count;
                // Starts with the count in the high half and the payload length in the low half.
                // Example: count 1 with data {2, 3} starts at 0x00010002; byte 0 adds 2, giving
                // 0x00010004; index 1 passes all three tests, ORing 3 into bits 24, 16 and 8 for
                // 0x03030304, then adds 3, giving 0x03030307.
                int hashCode = (m_packetCount << 16) | (ushort)size;
                int index = 0;
                int state = 0;
                while (index < size)
                {
                    // Index n ORs its byte into bits 24-31 when n is odd, bits 16-23 when n % 3 is
                    // 1, and bits 8-15 when n % 4 is 1; every byte is also added, and the int
                    // addition wraps silently.
                    if ((state % 2) == 1)
                    {
                        hashCode = hashCode | (int)m_data[index] << 24;
                    }

                    if ((state % 3) == 1)
                    {
                        hashCode = hashCode | (int)m_data[index] << 16;
                    }

                    if ((state % 4) == 1)
                    {
                        hashCode = hashCode | (int)m_data[index] << 8;
                    }

                    hashCode = hashCode + m_data[index];
                    index++;
                    state++;
                }
                
                return hashCode;
            }
        }

        public interface BulkEndPointObserver
        {

            /// <summary>
            /// Implementers receive a Zalvazo.Pipes.DataEventArgs, not the AsyncEventArgs that Read
            /// raises.
            /// </summary>
            void ReceiveData(Zalvazo.Pipes.DataEventArgs args);

        }

}
