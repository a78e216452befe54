using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Xunit;
using Zalvazo.Multiplexer;

namespace Tests
{
    /// <summary>
    /// One multiplexer service, under the name the parts use, for every test that needs it; its
    /// bulk devices live in a fresh folder.
    /// </summary>
    public class MultiplexerFixture : IDisposable
    {
        public MultiplexerFixture()
        {
            DeviceFolder = Path.Combine(Path.GetTempPath(), "zalvazo-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ZALVAZO_DEVICE_FOLDER", DeviceFolder);
            Service = new MultiplexerService("GalraZoMultiplexer");
            Service.Start();
        }

        public string DeviceFolder { get; private set; }

        public MultiplexerService Service { get; private set; }

        public void Dispose()
        {
            Service.Dispose();
            Directory.Delete(DeviceFolder, true);
        }

        /// <summary>
        /// A client that has connected; its packets are collected in Received.
        /// </summary>
        public static MultiplexerClient Connect(ushort appId, BlockingCollection<MultiPacket> received)
        {
            MultiplexerClient client = new MultiplexerClient(appId, "GalraZoMultiplexer");
            ManualResetEvent connected = new ManualResetEvent(false);
            client.Connected += (s, e) => connected.Set();
            client.MessageReceived += (s, e) => received.Add(e.Message);
            client.StartConnect();
            Assert.True(connected.WaitOne(10000), "client " + appId + " did not connect");
            return client;
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }

    [CollectionDefinition("Multiplexer")]
    public class MultiplexerCollection : ICollectionFixture<MultiplexerFixture>
    {
    }
}
