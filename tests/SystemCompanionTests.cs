using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SentinelSystemControl;
using Xunit;
using Zalvazo.Devices;
using Zalvazo.Multiplexer;

namespace Tests
{
    /// <summary>
    /// The "System" companion as Program runs it: app 100, CheckEvents in a loop.
    /// </summary>
    public class CompanionFixture
    {
        public CompanionFixture()
        {
            TorontoFolder = DeviceList.FolderOf(TorontoDevice.InterfaceGuid);
            Directory.CreateDirectory(TorontoFolder);
            System.IO.File.WriteAllText(Path.Combine(TorontoFolder, "kb1"), "profile=Default\nalias=" + Guid.Empty + "\nactive=0\n");
            SystemCompanion companion = new SystemCompanion("GalraZoMultiplexer", 100);
            Thread loop = new Thread(() => { while (true) companion.CheckEvents(); });
            loop.IsBackground = true;
            loop.Start();
            Replies = new BlockingCollection<MultiPacket>();
            Client = MultiplexerFixture.Connect(350, Replies);
        }

        public string TorontoFolder { get; private set; }

        public MultiplexerClient Client { get; private set; }

        public BlockingCollection<MultiPacket> Replies { get; private set; }
    }

    [Collection("Multiplexer")]
    public class SystemCompanionTests : IClassFixture<CompanionFixture>
    {
        private readonly CompanionFixture m_companion;

        public SystemCompanionTests(MultiplexerFixture multiplexer, CompanionFixture companion)
        {
            m_companion = companion;
            MultiPacket stale;
            while (companion.Replies.TryTake(out stale)) { }
        }

        private void Send(string command)
        {
            Assert.True(m_companion.Client.Write(100, Encoding.UTF8.GetBytes(command)));
        }

        /// <summary>
        /// The next message from the companion whose text starts with the path, as its JSON.
        /// </summary>
        private JObject Next(string path)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            MultiPacket packet;
            while (m_companion.Replies.TryTake(out packet, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                string text = packet.ToString();
                if (packet.SourceAppId == 100 && text.StartsWith(path + " "))
                {
                    return JObject.Parse(text.Substring(path.Length + 1));
                }
            }
            throw new Xunit.Sdk.XunitException("no " + path + " from the companion");
        }

        private JObject Ask(string path, string json)
        {
            Send(path + " " + json);
            return Next(path);
        }

        [Fact]
        public void CommandsAreMatchedWithoutCaseAndAnsweredInTheSameForm()
        {
            Send("system.information.nothing.get {}");
            Send("other.information.datetime.get {}");
            Send("system.information.datetime.get {broken");
            Send("SYSTEM.Information.DateTime.GetUTC {}");

            MultiPacket reply;
            Assert.True(m_companion.Replies.TryTake(out reply, 10000));
            Assert.Equal(100, reply.SourceAppId);
            Assert.Matches("^system\\.information\\.datetime\\.getutc \\{\"UTC\":\"[0-9]+\",\"TimeZone\":\"[-0-9]+:[0-9]+\"\\}$", reply.ToString());
        }

        [Fact]
        public void DateTimeGivesTheTimeAndTheZoneAndIsPushedToApp7()
        {
            var atApp7 = new BlockingCollection<MultiPacket>();
            MultiplexerClient app7 = MultiplexerFixture.Connect(7, atApp7);
            // A zone away from UTC, so that local and universal time differ.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                JObject get = Ask("system.information.datetime.get", "{}");
                DateTime now = DateTime.Now;
                Assert.StartsWith(now.Year + "." + now.Month + "." + now.Day + "-", (string)get["DateTime"]["CurrentDateTime"]);

                JObject utc = Ask("system.information.datetime.getutc", "{}");
                DateTime utcNow = DateTime.UtcNow;
                Assert.InRange(long.Parse((string)utc["UTC"]), utcNow.AddMinutes(-1).Ticks, utcNow.AddMinutes(1).Ticks);
                TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(now);
                Assert.Equal(offset.Hours.ToString("00") + ":" + Math.Abs(offset.Minutes).ToString("00"), (string)utc["TimeZone"]);

                MultiPacket pushed;
                Assert.True(atApp7.TryTake(out pushed, 20000), "app 7 got no time");
                Assert.StartsWith("system.information.datetime.get {\"DateTime\":", pushed.ToString());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
                app7.Close();
            }
        }

        [Fact]
        public void AudioSessionsAreSetReadRegisteredAndUpdated()
        {
            Send("system.audio.sessions.register {}");
            JObject list = Next("system.audio.sessions.notify");
            Assert.Equal(new[] { "1", "2", "3" }, list.Properties().Select(p => p.Name).ToArray());
            Assert.Equal("Master Volume", (string)list["1"]["Name"]);
            Next("system.audio.sessions.register");

            Send("system.audio.sessions.volume {\"id\":1,\"volume\":30}");
            JObject update = Next("system.audio.sessions.update");
            while (update["1"] == null) update = Next("system.audio.sessions.update");
            Assert.Equal(30, (int)update["1"]["Volume"]);
            Next("system.audio.sessions.volume");
            Assert.Equal(30, MCAudio.Audio.Instance.MasterVolume);
            Assert.Equal(30, (int)Ask("system.audio.sessions.volume", "{\"id\":1}")["volume"]);

            Ask("system.audio.sessions.mute", "{\"id\":2,\"mute\":true}");
            Assert.True(MCAudio.Audio.Instance.MicrophoneMute);
            Assert.True((bool)Ask("system.audio.sessions.mute", "{\"id\":2}")["mute"]);

            Ask("system.audio.sessions.volume", "{\"id\":3,\"volume\":40}");
            Assert.Equal(40, MCAudio.Audio.Instance.GetSessionList().Single().VolumePercent);
            // A session's volume is read relative to the master volume, 30.
            Assert.Equal(40f / 30f * 100f, (float)Ask("system.audio.sessions.volume", "{\"id\":3}")["volume"], 3);
            Ask("system.audio.sessions.mute", "{\"id\":3,\"mute\":true}");
            Assert.True((bool)Ask("system.audio.sessions.mute", "{\"id\":3}")["mute"]);
        }

        [Fact]
        public void TorontoKeyboardsAreListedFoundSetAndReported()
        {
            JObject list = Ask("system.devices.toronto.getdevicelist", "{}");
            Assert.Equal("Default", (string)list["kb1"]["Profile"]);

            Ask("system.devices.toronto.setprofile", "{\"device\":\"kb1\",\"profile\":\"Work\"}");
            Assert.Equal("Work", new TorontoDevice("kb1").Profile);

            Ask("system.devices.toronto.register", "{}");
            string kb2 = Path.Combine(m_companion.TorontoFolder, "kb2");
            System.IO.File.WriteAllText(kb2, "profile=Games\nalias=DA3647E1-282E-443E-9C36-BDCF4F2D2424\nactive=0\n");
            JObject added = Next("system.devices.toronto.notify");
            Assert.Equal("added", (string)added["event"]);
            Assert.Equal("Games", (string)added["device"]["kb2"]["Profile"]);
            // A new keyboard of that alias with no active profile has its profiles cleared.
            Assert.Equal("145,0,187", DeviceEntry.Read(TorontoDevice.InterfaceGuid, "kb2")["vendor"]);

            Assert.Equal("kb2", (string)Ask("system.devices.toronto.getdevice", "{\"device\":\"kb2\"}")["device"]["kb2"]["LinkName"]);
            // A device that is no name finds nothing.
            Assert.Empty((JObject)Ask("system.devices.toronto.getdevice", "{\"device\":5}")["device"]);

            System.IO.File.Delete(kb2);
            JObject removed = Next("system.devices.toronto.notify");
            Assert.Equal("removed", (string)removed["event"]);
            Assert.NotNull(removed["device"]["kb2"]);
        }

        [Fact]
        public void ExecutableLaunchExpandsVariablesAndPassesArguments()
        {
            string marker = Path.Combine(Path.GetTempPath(), "launched-" + Guid.NewGuid().ToString("N"));
            // The first value is shorter than its variable's name.
            Environment.SetEnvironmentVariable("LAUNCH_MARKER_FOLDER", Path.GetDirectoryName(marker));
            Environment.SetEnvironmentVariable("LAUNCH_MARKER", Path.GetFileName(marker));
            Send("system.filesystem.executable.launch {\"name\":\"/usr/bin/touch\u263a%LAUNCH_MARKER_FOLDER%/%LAUNCH_MARKER%\"}");
            Assert.True(MultiplexerFixture.WaitFor(() => System.IO.File.Exists(marker)));
            System.IO.File.Delete(marker);
        }

        [Fact]
        public void FilesAreDownloadedPlainAndZippedAndTheirIconIsAPng()
        {
            string file = Path.Combine(Path.GetTempPath(), "download-" + Guid.NewGuid().ToString("N") + ".txt");
            System.IO.File.WriteAllText(file, "file content");
            string request = "{\"name\":\"" + file + "\"}";

            JObject plain = Ask("system.filesystem.file.download", request);
            Assert.Equal("file content", Encoding.UTF8.GetString((byte[])plain["filedata"]));

            JObject zipped = Ask("system.filesystem.file.downloadasgzip", request);
            using (var unzip = new GZipStream(new MemoryStream((byte[])zipped["filedata"]), CompressionMode.Decompress))
            using (var reader = new StreamReader(unzip))
            {
                Assert.Equal("file content", reader.ReadToEnd());
            }

            JObject icon = Ask("system.filesystem.file.associatedicon", request);
            Assert.Equal("image/png", (string)icon["mime"]);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, ((byte[])icon["data"]).Take(4).ToArray());
            System.IO.File.Delete(file);
        }

        [Fact]
        public void ImageSendsTheImgReplyWithAPngOfTheAskedSize()
        {
            string picture = Path.Combine(Path.GetTempPath(), "picture-" + Guid.NewGuid().ToString("N") + ".png");
            using (Bitmap bitmap = new Bitmap(64, 32))
            {
                bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
            }
            // A request without its size gets no reply and does not stop the next one.
            Send("system.filesystem.image.getpngofdimensions {\"name\":\"" + picture + "\"}");
            Send("system.filesystem.image.getpngofdimensions {\"name\":\"" + picture + "\",\"width\":32,\"height\":32}");

            MultiPacket packet;
            do
            {
                Assert.True(m_companion.Replies.TryTake(out packet, 10000), "no IMG reply");
            }
            while (!packet.ToString().StartsWith("IMG"));
            byte[] data = packet.Data.ToArray();
            string[] header = Encoding.UTF8.GetString(data, 0, 200).Split('\0');
            Assert.Equal(new[] { "IMG", picture, "32", "16" }, header.Take(4).ToArray());
            int pngStart = header.Take(4).Sum(part => Encoding.UTF8.GetByteCount(part) + 1);
            using (Bitmap png = new Bitmap(new MemoryStream(data, pngStart, data.Length - pngStart)))
            {
                Assert.Equal(new Size(32, 16), png.Size);
            }
            // The reply ends with the PNG's end chunk.
            Assert.Equal(new byte[] { 0xAE, 0x42, 0x60, 0x82 }, data.Skip(data.Length - 4).ToArray());
            System.IO.File.Delete(picture);
        }
    }
}
