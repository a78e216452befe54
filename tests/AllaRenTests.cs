using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using AllaRen;
using McpServer;
using Xunit;
using Zalvazo.Multiplexer;

namespace Tests
{
    [Collection("Multiplexer")]
    public class AllaRenTests
    {
        private static BlockingCollection<byte[]> Completed(McpStream stream)
        {
            var completed = new BlockingCollection<byte[]>();
            stream.StreamComplete += (s, e) => completed.Add(((MemoryStream)((StreamCompleteEventArgs)e).DataStream).ToArray());
            Assert.True(MultiplexerFixture.WaitFor(() => stream.IsConnected));
            return completed;
        }

        private static byte[] Next(BlockingCollection<byte[]> completed)
        {
            byte[] data;
            Assert.True(completed.TryTake(out data, 10000), "no stream completed");
            return data;
        }

        [Fact]
        public void McpStreamSendsAStreamOfSeveralChunks()
        {
            McpStream sender = new McpStream(301, 302);
            var atReceiver = Completed(new McpStream(302, 301));
            Assert.True(MultiplexerFixture.WaitFor(() => sender.IsConnected));
            byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();

            sender.SendStream(new MemoryStream(data));

            Assert.Equal(data, Next(atReceiver));

            // The next id, 768, is 3 once byte-swapped: the flag of an error packet.
            object mcpSender = typeof(McpStream).GetField("m_Sender", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sender);
            typeof(McpBase).GetField("startTransactionId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(mcpSender, (ushort)757);
            sender.SendStream(new MemoryStream(data));
            Assert.Equal(data, Next(atReceiver));
        }

        [Fact]
        public void McpFilesGoToTheServerAndComeBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mcp-test-" + Guid.NewGuid().ToString("N"));
            var probed = new BlockingCollection<MultiPacket>();
            MultiplexerClient probe = MultiplexerFixture.Connect(307, probed);
            Mcp mcp = new Mcp(McpBase.MCP_CLIENT_APPID);
            Assert.True(MultiplexerFixture.WaitFor(() => mcp.IsConnected));
            // Before the server runs, its app id sees what a copy asks for: two NUL-terminated names.
            var atServer = new BlockingCollection<MultiPacket>();
            MultiplexerClient serverAppId = MultiplexerFixture.Connect(McpBase.MCP_SERVER_APPID, atServer);
            mcp.CopyFile("a", "b");
            MultiPacket copy;
            Assert.True(atServer.TryTake(out copy, 10000));
            Assert.Equal(McpPacket(2, Encoding.UTF8.GetBytes("a\0b\0")), copy.Data.ToArray());
            serverAppId.Close();
            // The server stand-in runs as its own program, as the README starts it.
            var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                "\"" + typeof(McpFileServer).Assembly.Location + "\" \"" + Path.Combine(folder, "server") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true };
            Process server = Process.Start(start);
            try
            {
                // A request for a missing file is answered with an error packet (id 3), asked
                // until the server has connected.
                Assert.True(MultiplexerFixture.WaitFor(() =>
                {
                    probe.Write(McpBase.MCP_SERVER_APPID, McpPacket(4, Encoding.UTF8.GetBytes("missing.bin")));
                    MultiPacket answer;
                    return probed.TryTake(out answer, 200) && BitConverter.ToUInt16(answer.Data.ToArray(), 0) == 3;
                }));
                string local = Path.Combine(folder, "local.bin");
                byte[] content = Enumerable.Range(0, 9000).Select(i => (byte)(i * 7)).ToArray();
                File.WriteAllBytes(local, content);

                mcp.SendFile(local, "sent.bin");
                string kept = Path.Combine(folder, "server", "sent.bin");
                Assert.True(MultiplexerFixture.WaitFor(() => File.Exists(kept) && new FileInfo(kept).Length == content.Length));

                mcp.CopyFile("sent.bin", "copy.bin");
                Assert.True(MultiplexerFixture.WaitFor(() => File.Exists(Path.Combine(folder, "server", "copy.bin"))));
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "server", "copy.bin")));

                // After the missing file, the server goes on serving.
                string back = Path.Combine(folder, "back.bin");
                mcp.GetFile("copy.bin", back);
                Assert.True(MultiplexerFixture.WaitFor(() => File.Exists(back) && new FileInfo(back).Length == content.Length));
                Assert.Equal(content, File.ReadAllBytes(back));

                // A later stream to the client leaves the fetched file alone.
                probe.Write(McpBase.MCP_CLIENT_APPID, NewTransfer(900, 5));
                probe.Write(McpBase.MCP_CLIENT_APPID, McpPacket(900, Encoding.UTF8.GetBytes("other")));
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(content, File.ReadAllBytes(back));
            }
            finally
            {
                if (!server.HasExited)
                {
                    server.Kill();
                }
                probe.Close();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RawRelaysBetweenASocketAndAStream()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            McpStream bridge = new McpStream(303, 304);
            var atOtherEnd = Completed(new McpStream(304, 303));
            Assert.True(MultiplexerFixture.WaitFor(() => bridge.IsConnected));
            Raw raw = new Raw();
            bool disconnected = false;
            raw.Disconnected += (s, e) => disconnected = true;
            raw.Open("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port, bridge);
            Socket server = listener.AcceptSocket();

            server.Send(Encoding.UTF8.GetBytes("from the socket"));
            Assert.Equal("from the socket", Encoding.UTF8.GetString(Next(atOtherEnd)));

            Assert.True(raw.send(Encoding.UTF8.GetBytes("to the socket")));
            byte[] buffer = new byte[100];
            server.ReceiveTimeout = 10000;
            Assert.Equal("to the socket", Encoding.UTF8.GetString(buffer, 0, server.Receive(buffer)));

            server.Close();
            Assert.True(MultiplexerFixture.WaitFor(() => disconnected));
            Assert.False(raw.send(Encoding.UTF8.GetBytes("after the close")));
            raw.close();
            listener.Stop();
        }

        private static byte[] McpPacket(ushort id, byte[] data)
        {
            return BitConverter.GetBytes(id).Concat(data).ToArray();
        }

        private static byte[] NewTransfer(ushort transactionId, int size)
        {
            byte[] description = BitConverter.GetBytes(transactionId)
                .Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(size))).ToArray();
            return McpPacket(0, description);
        }

        [Fact]
        public void McpReceiverDropsUnknownTransactionsAndKeepsTheFirstNew()
        {
            var atReceiver = Completed(new McpStream(305, 306));
            MultiplexerClient sender = MultiplexerFixture.Connect(306, new BlockingCollection<MultiPacket>());
            try
            {
                // Data for a transaction that was never announced is dropped.
                sender.Write(305, McpPacket(900, Encoding.UTF8.GetBytes("zz")));
                // A second NEW with a taken id is ignored: the first size, 2, stays.
                sender.Write(305, NewTransfer(900, 2));
                sender.Write(305, NewTransfer(900, 5));
                sender.Write(305, McpPacket(900, Encoding.UTF8.GetBytes("ab")));

                Assert.Equal("ab", Encoding.UTF8.GetString(Next(atReceiver)));
            }
            finally
            {
                sender.Close();
            }
        }
    }
}
