/*
 * A type constructible only from inside itself, given a multiplexer client by reference.
 */
using Zalvazo.Multiplexer;

namespace AllaRen
{
    public class DeviceTerminal
    {
        private DeviceTerminal(ref MultiplexerClient client)
        {
        }
    }
}
