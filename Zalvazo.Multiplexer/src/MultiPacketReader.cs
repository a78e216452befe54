using System;
using System.Collections.Generic;
using System.IO;

namespace Zalvazo.Multiplexer
{
    /// <summary>
    /// Collects the bytes of a link without message bounds (a byte-mode pipe, a device) and hands
    /// out each whole MultiPacket; a read may carry several packets or part of one.
    /// </summary>
    public class MultiPacketReader
    {
        private byte[] m_pending = new byte[0];

        public List<MultiPacket> Add(byte[] data, int size)
        {
            byte[] buffer = new byte[m_pending.Length + size];
            Buffer.BlockCopy(m_pending, 0, buffer, 0, m_pending.Length);
            Buffer.BlockCopy(data, 0, buffer, m_pending.Length, size);

            List<MultiPacket> packets = new List<MultiPacket>();
            uint offset = 0;
            while (offset < buffer.Length)
            {
                MultiPacket packet = new MultiPacket();
                try
                {
                    offset = packet.Deserialize(buffer, buffer.Length, offset);
                }
                catch (InvalidDataException)
                {
                    // The rest is only part of a packet: keep it for the next read.
                    break;
                }
                if (!packet.IsDisconnect)
                {
                    packets.Add(packet);
                }
            }

            m_pending = new byte[buffer.Length - offset];
            Buffer.BlockCopy(buffer, (int)offset, m_pending, 0, m_pending.Length);
            return packets;
        }
    }
}
