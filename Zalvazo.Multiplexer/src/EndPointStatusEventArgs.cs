/*
 * Event data for an endpoint connect or disconnect: the state, the endpoint id and the device
 * type, which BulkEnumerator passes as 0 on removal.
 */
using System;

namespace Zalvazo.Multiplexer
{
    public class EndPointStatusEventArgs : EventArgs
    {
        public EndPointStatusEventArgs(State status, ushort id, uint type)
        {
            Status = status;
            Id = id;
            Type = type;
        }

        public enum State
        {
            Connected,
            Disconnected
        }

        public State Status { get; private set; }

        public ushort Id { get; private set; }

        public uint Type { get; private set; }
    }
}
