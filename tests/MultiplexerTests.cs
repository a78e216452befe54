using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using Zalvazo.Devices;
using Zalvazo.Multiplexer;

namespace Tests
{
    [Collection("Multiplexer")]
    public class MultiplexerServiceTests
    {
        private readonly MultiplexerFixture m_fixture;

        public MultiplexerServiceTests(MultiplexerFixture fixture)
        {
            m_fixture = fixture;
        }

        private static string NextText(BlockingCollection<MultiPacket> received)
        {
            MultiPacket packet;
            Assert.True(received.TryTake(out packet, 10000), "no packet arrived");
            return packet.ToString();
        }

        [Fact]
        public void TwoClientsExchangeMessagesThroughTheService()
        {
            var atFirst = new BlockingCollection<MultiPacket>();
            var atSecond = new BlockingCollection<MultiPacket>();
            MultiplexerClient first = MultiplexerFixture.Connect(201, atFirst);
            MultiplexerClient second = MultiplexerFixture.Connect(202, atSecond);
            try
            {
                Assert.True(first.Write(202, Encoding.UTF8.GetBytes("to second")));
                Assert.Equal("to second", NextText(atSecond));
                Assert.True(second.Write(201, Encoding.UTF8.GetBytes("to first")));
                Assert.Equal("to first", NextText(atFirst));
            }
            finally
            {
                first.Close();
                second.Close();
            }
        }

        [Fact]
        public void ASecondClientWithAConnectedAppIdIsRejected()
        {
            MultiplexerClient first = MultiplexerFixture.Connect(203, new BlockingCollection<MultiPacket>());
            try
            {
                MultiplexerClient second = new MultiplexerClient(203, "GalraZoMultiplexer");
                ManualResetEvent rejected = new ManualResetEvent(false);
                second.Rejected += (s, e) => rejected.Set();
                second.StartConnect();
                Assert.True(rejected.WaitOne(10000));
                Assert.False(second.IsConnected);
            }
            finally
            {
                first.Close();
            }
        }

        [Fact]
        public void DevicesGetPacketsForUnknownAppIdsAndTheirDataReachesTheNamedClient()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var entry = new Dictionary<string, string>();
            entry["vid"] = "0x1234";
            entry["pid"] = "0x0001";
            entry["port"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            DeviceEntry.Write(MultiplexerBulk.InterfaceGuid, "device-test", entry);
            Socket device = listener.AcceptSocket();

            var atClient = new BlockingCollection<MultiPacket>();
            MultiplexerClient client = MultiplexerFixture.Connect(204, atClient);
            try
            {
                Assert.True(client.Write(60, Encoding.UTF8.GetBytes("to the device")));
                device.ReceiveTimeout = 10000;
                byte[] buffer = new byte[4096];
                MultiPacket atDevice = new MultiPacketReader().Add(buffer, device.Receive(buffer)).Single();
                Assert.Equal(204, atDevice.SourceAppId);
                Assert.Equal(60, atDevice.DestinationAppId);
                Assert.Equal("to the device", atDevice.ToString());

                device.Send(new MultiPacket(60, 204, Encoding.UTF8.GetBytes("from the device")).Serialize());
                Assert.Equal("from the device", NextText(atClient));

                // Unplugging removes the endpoint.
                Assert.Single(m_fixture.Service.Devices.GetEndpointList());
                System.IO.File.Delete(DeviceEntry.PathOf(MultiplexerBulk.InterfaceGuid, "device-test"));
                Assert.True(MultiplexerFixture.WaitFor(() => m_fixture.Service.Devices.GetEndpointList().Count == 0));
            }
            finally
            {
                client.Close();
                device.Close();
                listener.Stop();
            }
        }
    }

    public class MultiPacketTests
    {
        [Theory]
        [InlineData(MultiPacket.PacketVersion.v1, (ushort)0)]
        [InlineData(MultiPacket.PacketVersion.v2, (ushort)7)]
        public void TwoPacketsInOneBufferRoundTrip(MultiPacket.PacketVersion version, ushort expectedEndPoint)
        {
            MultiPacket first = new MultiPacket(1, 2, new byte[] { 10, 11, 12 });
            first.CommsEndPointId = 7;
            MultiPacket second = new MultiPacket(3, 4, Encoding.UTF8.GetBytes("second"));
            byte[] buffer = first.Serialize(version).Concat(second.Serialize(version)).ToArray();
            Assert.Equal(12 + 3, first.Serialize(version).Length);

            MultiPacket read = new MultiPacket();
            uint next = read.Deserialize(buffer, buffer.Length, 0);
            Assert.Equal(version, read.Version);
            Assert.Equal(1, read.SourceAppId);
            Assert.Equal(2, read.DestinationAppId);
            Assert.Equal(expectedEndPoint, read.CommsEndPointId);
            Assert.Equal(new byte[] { 10, 11, 12 }, read.Data.ToArray());

            Assert.Equal((uint)buffer.Length, read.Deserialize(buffer, buffer.Length, next));
            Assert.Equal(3, read.SourceAppId);
            Assert.Equal(4, read.DestinationAppId);
            Assert.Equal("second", read.ToString());
        }

        [Fact]
        public void PacketsReadFromEqualBytesAreEqualKeys()
        {
            byte[] serialized = new MultiPacket(1, 2, new byte[] { 10, 11, 12 }).Serialize();
            MultiPacket first = new MultiPacket();
            first.Deserialize(serialized);
            MultiPacket second = new MultiPacket();
            second.Deserialize(serialized);

            Assert.Equal(first, second);
            Assert.Contains(second, new HashSet<MultiPacket> { first });
        }
    }

    public class EndPointTests
    {
        private class RecordingEndPoint : Zalvazo.Multiplexer.EndPoint
        {
            public readonly BlockingCollection<byte[]> Written = new BlockingCollection<byte[]>();

            /// <summary>
            /// The most bytes the device takes in one write.
            /// </summary>
            private readonly int m_takes;

            public RecordingEndPoint(int takes = int.MaxValue) : base(1)
            {
                m_takes = takes;
                Start();
            }

            protected override int Write(byte[] data)
            {
                int taken = Math.Min(m_takes, data.Length);
                Written.Add(data.Take(taken).ToArray());
                return taken;
            }

            protected override int Read()
            {
                return 0;
            }
        }

        [Fact]
        public void PacketsForAPausedAppIdWaitUntilItResumes()
        {
            RecordingEndPoint endpoint = new RecordingEndPoint();
            byte[] forPaused = new MultiPacket(1, 5, new byte[] { 1 }).Serialize();
            byte[] forOther = new MultiPacket(1, 6, new byte[] { 2 }).Serialize();
            endpoint.PauseAppId(5);
            endpoint.AddDataToWriteQueue(forPaused);
            endpoint.AddDataToWriteQueue(forOther);

            byte[] written;
            Assert.True(endpoint.Written.TryTake(out written, 5000));
            Assert.Equal(forOther, written);
            Assert.False(endpoint.Written.TryTake(out written, 300));

            endpoint.ResumeAppId(5);
            Assert.True(endpoint.Written.TryTake(out written, 5000));
            Assert.Equal(forPaused, written);
            endpoint.Stop();
        }

        [Fact]
        public void ADeviceThatTakesPartOfAWriteGetsTheRestAfterIt()
        {
            RecordingEndPoint endpoint = new RecordingEndPoint(5);
            byte[] packet = new MultiPacket(1, 6, Encoding.UTF8.GetBytes("twenty-three characters")).Serialize();
            endpoint.AddDataToWriteQueue(packet);

            var written = new List<byte>();
            byte[] part;
            while (written.Count < packet.Length && endpoint.Written.TryTake(out part, 5000))
            {
                written.AddRange(part);
            }
            Assert.Equal(packet, written);
            Assert.False(endpoint.Written.TryTake(out part, 300));
            endpoint.Stop();
        }

        [Fact]
        public void APacketOverTheBulkLimitGoesOutAloneAndThoseAfterItFollow()
        {
            RecordingEndPoint endpoint = new RecordingEndPoint();
            byte[] large = new MultiPacket(1, 6, new byte[716740]).Serialize();
            byte[] small = new MultiPacket(1, 6, new byte[] { 1 }).Serialize();
            endpoint.AddDataToWriteQueue(large);
            endpoint.AddDataToWriteQueue(small);

            byte[] written;
            Assert.True(endpoint.Written.TryTake(out written, 5000));
            Assert.Equal(large, written);
            Assert.True(endpoint.Written.TryTake(out written, 5000));
            Assert.Equal(small, written);
            endpoint.Stop();
        }
    }
}
