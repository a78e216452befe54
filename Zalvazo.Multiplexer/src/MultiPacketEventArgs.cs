/*
 * Event data holding one MultiPacket message, set once in the constructor.
 */
using System;

namespace Zalvazo.Multiplexer
{
    public class MultiPacketEventArgs : EventArgs
    {
        public MultiPacketEventArgs(MultiPacket message)
        {
            Message = message;
        }

        public MultiPacket Message { get; private set; }
    }
}
