// STAND-IN for the device side of the multiplexer: plugs in a bulk device (an entry in the device
// folder of the Zalvazo.Devices stand-in) whose data goes over a loopback socket to this console.
// It prints each packet the device receives as "from -> to: text" and sends each typed line
// "<toAppId> <text>" as a packet from the device's app id. End of input unplugs the device.
//
//   mono DeviceConsole.exe <linkName> <deviceAppId> [vid] [pid]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Zalvazo.Devices;
using Zalvazo.Multiplexer;

namespace DeviceConsole
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: DeviceConsole <linkName> <deviceAppId> [vid] [pid]");
                return 2;
            }
            string linkName = args[0];
            ushort deviceAppId = ushort.Parse(args[1]);

            // A device left plugged in by a console that was killed is unplugged first.
            string entryPath = DeviceEntry.PathOf(MultiplexerBulk.InterfaceGuid, linkName);
            if (File.Exists(entryPath))
            {
                File.Delete(entryPath);
                Thread.Sleep(1000);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var entry = new Dictionary<string, string>();
            entry["vid"] = args.Length > 2 ? args[2] : "0x1234";
            entry["pid"] = args.Length > 3 ? args[3] : "0x0001";
            entry["port"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            DeviceEntry.Write(MultiplexerBulk.InterfaceGuid, linkName, entry);
            Console.WriteLine("plugged in " + linkName + " as app " + deviceAppId);

            Socket link = null;
            new Thread(() =>
            {
                while (true)
                {
                    Socket socket = listener.AcceptSocket();
                    link = socket;
                    Receive(socket);
                }
            }) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                ushort toAppId;
                if (space < 0 || !ushort.TryParse(line.Substring(0, space), out toAppId))
                {
                    Console.WriteLine("type: <toAppId> <text>");
                    continue;
                }
                byte[] packet = new MultiPacket(deviceAppId, toAppId, Encoding.UTF8.GetBytes(line.Substring(space + 1))).Serialize();
                if (link == null)
                {
                    Console.WriteLine("not connected to the multiplexer yet");
                    continue;
                }
                link.Send(packet);
            }

            File.Delete(entryPath);
            Console.WriteLine("unplugged " + linkName);
            return 0;
        }

        static void Receive(Socket socket)
        {
            MultiPacketReader reader = new MultiPacketReader();
            byte[] buffer = new byte[65536];
            int size;
            try
            {
                while ((size = socket.Receive(buffer)) > 0)
                {
                    foreach (MultiPacket packet in reader.Add(buffer, size))
                    {
                        Console.WriteLine(packet.SourceAppId + " -> " + packet.DestinationAppId + ": " + packet);
                    }
                }
            }
            catch (SocketException)
            {
            }
        }
    }
}
