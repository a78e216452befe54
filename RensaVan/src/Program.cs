using System;
using System.Text;
using System.Threading;
using System.Timers;
using AllaRen;
using System.IO;

namespace RensaVan
{
	class Program
	{
        /// <summary>
        /// Set by either the Connected or the Rejected handler and never reset, so it gates both
        /// modes only until the first answer.
        /// </summary>
        static ManualResetEvent StreamAnswered = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset, so each disconnect wakes the reconnect loop exactly once.
        /// </summary>
        static AutoResetEvent Reconnect = new AutoResetEvent(false);
        /// <summary>
        /// In milliseconds, so keep-alives go out once a minute.
        /// </summary>
        static double Interval = 60000;
        static System.Timers.Timer keepAlive = new System.Timers.Timer(Interval);
        static Raw rawSocket;
        static object socketLock = new Object();
        /// <summary>
        /// Cleared only by a rejection; the bridge loop checks it before each reopen.
        /// </summary>
        static bool run = true;
        static void Main(string[] args)
        {
            ProcessArgs(args.Length > 0 ? args[0] : "1");
        }

        private static void keepAliveElapsed(object sender, ElapsedEventArgs e)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            // The keep-alive is a bare CRLF, sent only while the timer runs, which is between
            // Connected and Disconnected.
            byte[] keepAlive = encoding.GetBytes("\r\n");
            // The timer fires on a thread-pool thread, so this lock keeps its send from
            // interleaving with SendDownTelnet's.
            lock (socketLock)
            {
                rawSocket.send(keepAlive);
            }
        }

        private static void ProcessArgs(string arg)
        {
            switch (arg)
            {
                case "1":
                    StartTeamSpeak();
                    break;
                case "2":
                    StartConsole();
                    break;
                default:
                    break;
            }
        }

        private static void StartConsole()
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string data;
            ushort AppID, DestinationAppID;

            // Repeats until both inputs parse as ushort (0 to 65535); a bad destination ID prompts
            // for both IDs again.
            while (true)
            {
                Console.WriteLine("Enter AppId :- ");
                data = Console.ReadLine();
                if (!ushort.TryParse(data, out AppID))
                    continue;

                Console.WriteLine("Enter Destination AppId :- ");
                data = Console.ReadLine();
                if (ushort.TryParse(data, out DestinationAppID))
                    break;
            }

            McpStream stream = new McpStream(AppID, DestinationAppID);
            stream.StreamComplete += new EventHandler(DataReceive);
            stream.Connected += new EventHandler(Event_McpStream_Connect);
            stream.Rejected += new EventHandler(Event_McpStream_Reject);
            Console.WriteLine("Enter your commands");
            while (true)
            {
                // StreamAnswered is a ManualResetEvent that is never reset, so after the first
                // Connected or Rejected this wait no longer blocks.
                StreamAnswered.WaitOne();
                data = Console.ReadLine();

                // Each line is sent as its UTF-8 bytes, with no line terminator.
                MemoryStream dataStream = new MemoryStream(encoding.GetBytes(data));
                dataStream.Position = 0;

                stream.SendStream(dataStream);
                dataStream.Close();
            }
        }

        /// <summary>
        /// Copies the whole completed stream from position 0 and prints it as UTF-8 text; EventArgs
        /// of any other type are ignored.
        /// </summary>
        private static void DataReceive(object sender, EventArgs args)
        {
            if (args is StreamCompleteEventArgs)
            {
                StreamCompleteEventArgs consoleArgs = args as StreamCompleteEventArgs;
                byte[] bytes = new byte[consoleArgs.DataStream.Length];
                consoleArgs.DataStream.Position = 0;
                consoleArgs.DataStream.Read(bytes, 0, (int)consoleArgs.DataStream.Length);

                UTF8Encoding encode = new UTF8Encoding();
                Console.WriteLine(encode.GetString(bytes));
            }
        }

        private static void Event_McpStream_Reject(object sender, EventArgs e)
        {
            Console.WriteLine("McpStream Rejected");
            run = false;
            StreamAnswered.Set();
        }

        private static void Event_McpStream_Connect(object sender, EventArgs e)
        {
            Console.WriteLine("McpStream Connected");
            StreamAnswered.Set();
        }

        static void StartTeamSpeak()
        {
            McpStream mcpStream = new McpStream(10, 5);
            mcpStream.Connected += new EventHandler(Event_McpStream_Connect);
            mcpStream.Rejected += new EventHandler(Event_McpStream_Reject);
            // Receive the telnet data from the stream
            mcpStream.StreamComplete += new EventHandler(SendDownTelnet);
            keepAlive.Elapsed += new ElapsedEventHandler(keepAliveElapsed);
            // Blocks until the stream is connected or rejected; after a rejection run is already
            // false, so the loop is skipped and the socket is never opened.
            StreamAnswered.WaitOne();
            rawSocket = new Raw();
            rawSocket.Connected += new EventHandler(Event_Socket_Connected);
            rawSocket.Disconnected += new EventHandler(Event_Socket_Disconnected);

            while (run)
            {
                rawSocket.Open("127.0.0.1", 25639, mcpStream);
                
                Reconnect.WaitOne();
                // Waits 2 seconds after each disconnect before the next Open, so reconnect
                // attempts are spaced out.
                Thread.Sleep(2000);
            }

            // A new delegate for the same static method compares equal, so these lines do detach
            // the handlers added above.
            rawSocket.Connected -= new EventHandler(Event_Socket_Connected);
            rawSocket.Disconnected -= new EventHandler(Event_Socket_Disconnected);
        }
        
        static void Event_Socket_Connected(object sender, EventArgs e)
        {
            Console.WriteLine("Connected to Teamspeak");
            SendDataToConnectedStream(sender as Raw, " rensavan_teamspeak=connected ");
            // The connection is announced before keep-alives start.
            keepAlive.Start();
        }

        static void Event_Socket_Disconnected(object sender, EventArgs e)
        {
            Console.WriteLine("Disconnected from Teamspeak");
            // The timer stops first; then the disconnect is reported and the reconnect loop is
            // woken.
            keepAlive.Stop();
            SendDataToConnectedStream(sender as Raw, " rensavan_teamspeak=disconnected ");
            Reconnect.Set();
        }

        /// <summary>
        /// Writes the UTF-8 text into a fresh MemoryStream, rewinds it to 0, and sends it; a null
        /// socket (sender not a Raw) sends nothing.
        /// </summary>
        private static void SendDataToConnectedStream(Raw socket, string data)
        {
            if (socket == null)
                return;

            if (socket != null)
            {
                UTF8Encoding encode = new UTF8Encoding();
                using (MemoryStream dataStream = new MemoryStream())
                {
                    byte[] toData = encode.GetBytes(data);
                    dataStream.Write(toData, 0, toData.Length);
                    dataStream.Seek(0, SeekOrigin.Begin);
                    socket.connectedStream.SendStream(dataStream);
                }
            }
        }

        private static void SendDownTelnet(object sender, EventArgs args)
        {
            UTF8Encoding encode = new UTF8Encoding();

            if (args is StreamCompleteEventArgs)
            {
                StreamCompleteEventArgs streamArgs = args as StreamCompleteEventArgs;
                byte[] bytes = new byte[streamArgs.DataStream.Length];
                streamArgs.DataStream.Position = 0;
                streamArgs.DataStream.Read(bytes, 0, (int)streamArgs.DataStream.Length);

                string data = encode.GetString(bytes);
                // Decodes and then re-encodes with CRLF added, so "help" goes out as 6 bytes, the
                // four letters plus CR and LF.
                byte[] toData = encode.GetBytes(data + "\r\n");
                try
                {
                    lock (socketLock)
                    {
                        rawSocket.send(toData);
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
