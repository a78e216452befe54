using System;
using System.Threading;

namespace Zalvazo.Multiplexer
{
    /// <summary>
    /// Starts the multiplexer service under the name the other parts use.
    /// </summary>
    static class Program
    {
        public const string MultiplexerName = "GalraZoMultiplexer";

        static void Main(string[] args)
        {
            MultiplexerService service = new MultiplexerService(MultiplexerName);
            service.Start();
            Console.WriteLine(MultiplexerName + " running");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
