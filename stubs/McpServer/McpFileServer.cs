// STAND-IN for the device-side MCP file server, the app that Mcp.SendFile, CopyFile and GetFile
// address (McpBase.MCP_SERVER_APPID). Files live under one folder: a file sent to it is kept under
// its given name, a COPY packet copies one file to another, and a REQUEST packet is answered by
// sending the named file back to the asking app, or an error packet when it has no such file.
//
//   mono McpServer.exe [folder]
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AllaRen;
using Zalvazo.Multiplexer;

namespace McpServer
{
    public class McpFileServer : McpBase
    {
        private readonly string m_folder;
        private MultiplexerClient m_client;
        private readonly McpSender m_sender;

        public McpFileServer(string folder)
        {
            m_folder = folder;
            Directory.CreateDirectory(folder);
            m_client = new MultiplexerClient(MCP_SERVER_APPID, "GalraZoMultiplexer");
            McpReceiver receiver = new McpReceiver(ref m_client);
            receiver.StreamComplete += Event_FileReceived;
            m_sender = new McpSender(ref m_client);
            m_client.MessageReceived += Event_MessageReceived;
            m_client.Disconnected += (s, e) => m_client.StartConnect();
        }

        public MultiplexerClient Client
        {
            get { return m_client; }
        }

        public void Start()
        {
            m_client.StartConnect();
        }

        private string PathOf(string name)
        {
            return Path.Combine(m_folder, name.TrimStart('/', '\\'));
        }

        private void Event_FileReceived(object sender, EventArgs e)
        {
            StreamCompleteEventArgs args = (StreamCompleteEventArgs)e;
            string path = PathOf(utf8.GetString(args.Description.name));
            File.WriteAllBytes(path, ((MemoryStream)args.DataStream).ToArray());
            Console.WriteLine("kept " + path);
        }

        private void Event_MessageReceived(object sender, MultiPacketEventArgs e)
        {
            byte[] raw = e.Message.Data == null ? new byte[0] : e.Message.Data.ToArray();
            if (e.Message.IsDisconnect || raw.Length < 2)
            {
                return;
            }
            MCPPacket packet = GetMcpPacket(raw);
            if (packet.id == MCP_FLAG_COPY)
            {
                // Two NUL-terminated names, source first.
                string[] names = utf8.GetString(packet.data).Split('\0');
                File.Copy(PathOf(names[0]), PathOf(names[1]), true);
                Console.WriteLine("copied " + names[0] + " to " + names[1]);
            }
            else if (packet.id == MCP_FLAG_REQUEST)
            {
                string name = utf8.GetString(packet.data);
                string path = PathOf(name);
                ushort asker = e.Message.SourceAppId;
                // Sent from another thread: the receive callback must not wait on its own link.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    if (!File.Exists(path))
                    {
                        // A missing file is answered with an error packet, which ends the asker's transfer.
                        m_client.Write(asker, GetBytes(new MCPPacket { id = MCP_FLAG_ERR, data = utf8.GetBytes(name) }));
                        Console.WriteLine("no file " + name + " for app " + asker);
                        return;
                    }
                    using (FileStream file = File.OpenRead(path))
                    {
                        m_sender.send(file, name, asker);
                    }
                    Console.WriteLine("sent " + name + " to app " + asker);
                });
            }
        }

        static void Main(string[] args)
        {
            McpFileServer server = new McpFileServer(args.Length > 0 ? args[0] : "mcp-files");
            server.Start();
            Console.WriteLine("MCP file server (app " + MCP_SERVER_APPID + ") serving " + server.m_folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
