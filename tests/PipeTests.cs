using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using Zalvazo.Pipes;

namespace Tests
{
    public class PipeTests
    {
        private static string ReadText(BlockingCollection<byte[]> received)
        {
            byte[] data;
            Assert.True(received.TryTake(out data, 10000), "nothing arrived");
            return Encoding.UTF8.GetString(data);
        }

        private static void Connect(FullDuplexNamedPipe server, FullDuplexNamedPipe client)
        {
            Task<bool> serverConnect = Task.Run(() => server.Connect());
            Assert.True(client.Connect());
            Assert.True(serverConnect.Wait(10000) && serverConnect.Result);
            server.Read();
            client.Read();
        }

        [Fact]
        public void ServerAndClientExchangeMessagesBothWays()
        {
            string name = "PipeTest" + Guid.NewGuid().ToString("N");
            var atServer = new BlockingCollection<byte[]>();
            var atClient = new BlockingCollection<byte[]>();
            using (var server = new FullDuplexNamedPipe(name, (s, e) => atServer.Add(e.Data), true))
            using (var client = new FullDuplexNamedPipe(name, (s, e) => atClient.Add(e.Data), false))
            {
                Connect(server, client);
                Assert.True(client.Write(Encoding.UTF8.GetBytes("hello server")));
                Assert.Equal("hello server", ReadText(atServer));
                Assert.True(server.Write(Encoding.UTF8.GetBytes("hello client")));
                Assert.Equal("hello client", ReadText(atClient));
            }
        }

        [Fact]
        public void ClosingOneEndReachesTheOtherAsAnEmptyMessage()
        {
            string name = "PipeTest" + Guid.NewGuid().ToString("N");
            var atServer = new BlockingCollection<byte[]>();
            using (var server = new FullDuplexNamedPipe(name, (s, e) => atServer.Add(e.Data), true))
            {
                var client = new FullDuplexNamedPipe(name, (s, e) => { }, false);
                Connect(server, client);
                client.Close();
                Assert.Equal("", ReadText(atServer));
                Assert.False(server.IsConnected);
            }
        }
    }
}
