using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BatteryCareUpdater;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A program folder with the updater, a user folder, and an update server folder; the updater
    /// runs as its own process while the main program's stand-in runs.
    /// </summary>
    public sealed class UpdaterRun : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        private HttpListener m_server;

        public UpdaterRun()
        {
            Directory.CreateDirectory(Program);
            Directory.CreateDirectory(Served);
            string built = Path.GetDirectoryName(typeof(UpdaterInterface).Assembly.Location)
                .Replace(Path.DirectorySeparatorChar + "tests" + Path.DirectorySeparatorChar, Path.DirectorySeparatorChar + "BatteryCareUpdater" + Path.DirectorySeparatorChar);
            foreach (string file in Directory.GetFiles(built))
            {
                System.IO.File.Copy(file, Path.Combine(Program, Path.GetFileName(file)));
            }
            StandIn = Path.Combine(Path.GetDirectoryName(typeof(UpdaterInterface).Assembly.Location), "BatteryCare.exe");
            System.IO.File.Copy(StandIn, Path.Combine(Program, "BatteryCare.exe"), true);
            System.IO.File.WriteAllText(Path.Combine(Program, "Changelog.txt"), "old changelog");
        }

        public string Program { get { return Path.Combine(m_root, "program"); } }

        public string Served { get { return Path.Combine(m_root, "server"); } }

        public string UserFolder { get { return Path.Combine(m_root, "config", "BatteryCare"); } }

        public string StandIn { get; private set; }

        public string Log { get { return ReadText(Path.Combine(UserFolder, "log.txt")); } }

        public string Started { get { return ReadText(Path.Combine(m_root, "started.log")); } }

        private static string ReadText(string path)
        {
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
        }

        /// <summary>
        /// update.zip and SetupBatteryCare.zip, and sizes.txt giving their sizes (the zip's plus
        /// zipSizeError).
        /// </summary>
        public void Publish(int zipSizeError)
        {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(Served, "update.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(StandIn, "BatteryCare.exe");
                zip.CreateEntryFromFile(StandIn, "BatteryCareAux.exe");
                System.IO.File.WriteAllText(Path.Combine(m_root, "new.txt"), "new changelog");
                zip.CreateEntryFromFile(Path.Combine(m_root, "new.txt"), "Changelog.txt");
                zip.CreateEntryFromFile(Path.Combine(m_root, "new.txt"), "BatteryCareUpdater.exe");
                zip.CreateEntryFromFile(Path.Combine(m_root, "new.txt"), "Ionic.Zip.dll");
            }
            using (ZipArchive zip = ZipFile.Open(Path.Combine(Served, "SetupBatteryCare.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(StandIn, "SetupBatteryCare.exe");
            }
            System.IO.File.WriteAllText(Path.Combine(Served, "sizes.txt"), "0#0#"
                + (new FileInfo(Path.Combine(Served, "update.zip")).Length + zipSizeError) + "#"
                + new FileInfo(Path.Combine(Served, "SetupBatteryCare.zip")).Length);
        }

        /// <summary>
        /// Serves the server folder on loopback, or nothing when serve is false, and points the
        /// updater's settings there.
        /// </summary>
        public void PointAtServer(bool serve)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string address = "http://127.0.0.1:" + port + "/";
            string config = Path.Combine(Program, "BatteryCareUpdater.exe.config");
            System.IO.File.WriteAllText(config, System.IO.File.ReadAllText(config)
                .Replace("https://files.updates.example/", address)
                .Replace("https://mirror.updates.example/files/", address + "mirror/"));
            if (!serve)
            {
                return;
            }
            m_server = new HttpListener();
            m_server.Prefixes.Add(address);
            m_server.Start();
            new Thread(() =>
            {
                while (m_server.IsListening)
                {
                    HttpListenerContext context;
                    try { context = m_server.GetContext(); } catch (Exception) { return; }
                    string file = Path.Combine(Served, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (System.IO.File.Exists(file))
                    {
                        byte[] content = System.IO.File.ReadAllBytes(file);
                        context.Response.ContentLength64 = content.Length;
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private Process Start(string executable, string arguments)
        {
            var start = new ProcessStartInfo(executable, arguments) { UseShellExecute = false, WorkingDirectory = m_root };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(m_root, "config");
            start.EnvironmentVariables["BATTERYCARE_STUB_LOG"] = Path.Combine(m_root, "started.log");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        /// <summary>
        /// Starts the main program's stand-in under the process name BatteryCare (a copy of the
        /// runtime of that name), then the updater with these arguments, and waits for its end.
        /// </summary>
        public void RunUpdater(string arguments)
        {
            string runtime = Process.GetCurrentProcess().MainModule.FileName;
            string named = Path.Combine(m_root, "BatteryCare");
            System.IO.File.Copy(runtime, named);
            Start(named, "\"" + Path.Combine(Program, "BatteryCare.exe") + "\"");
            Assert.True(MultiplexerFixture.WaitFor(() => Directory.Exists(UserFolder)));
            Process updater = Start(runtime, "\"" + Path.Combine(Program, "BatteryCareUpdater.exe") + "\" " + arguments);
            Assert.True(updater.WaitForExit(90000), "the updater did not end");
        }

        public void Dispose()
        {
            if (m_server != null)
            {
                m_server.Close();
            }
            foreach (string process in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try
                {
                    if (System.IO.File.ReadAllText(Path.Combine(process, "cmdline")).Contains(m_root))
                    {
                        Process running = Process.GetProcessById(int.Parse(Path.GetFileName(process)));
                        running.Kill();
                        running.WaitForExit(5000);
                    }
                }
                catch (Exception)
                {
                }
            }
            Directory.Delete(m_root, true);
        }
    }

    public class UpdaterTests
    {
        private static int Count(string text, string line)
        {
            return text.Split('\n').Count(l => l.StartsWith(line));
        }

        [Fact]
        public void AnUpdateIsDownloadedCheckedExtractedCopiedAndStarted()
        {
            using (UpdaterRun run = new UpdaterRun())
            {
                run.Publish(0);
                run.PointAtServer(true);
                byte[] updater = System.IO.File.ReadAllBytes(Path.Combine(run.Program, "BatteryCareUpdater.exe"));

                run.RunUpdater("en-GB");

                Assert.Contains("BatteryCare successfuly updated", run.Log);
                Assert.Equal("new changelog", System.IO.File.ReadAllText(Path.Combine(run.Program, "Changelog.txt")));
                Assert.Equal(updater, System.IO.File.ReadAllBytes(Path.Combine(run.Program, "BatteryCareUpdater.exe")));
                Assert.False(System.IO.File.Exists(Path.Combine(run.Program, "Ionic.Zip.dll")));
                Assert.Equal(2, Count(run.Started, "BatteryCare.exe"));
                Assert.Equal(1, Count(run.Started, "BatteryCareAux.exe " + run.Program));
                Assert.Contains("Updater shutdown", run.Log);
            }
        }

        [Fact]
        public void AMajorUpdateDownloadsAndStartsTheInstaller()
        {
            using (UpdaterRun run = new UpdaterRun())
            {
                run.Publish(0);
                run.PointAtServer(true);

                run.RunUpdater("en-GB major");

                Assert.Contains("BatteryCare Installer launched", run.Log);
                Assert.Equal(1, Count(run.Started, "SetupBatteryCare.exe"));
                Assert.Equal(0, Count(run.Started, "BatteryCareAux.exe"));
                Assert.Equal("old changelog", System.IO.File.ReadAllText(Path.Combine(run.Program, "Changelog.txt")));
            }
        }

        [Theory]
        [InlineData(true, true, 1, "File size differ")]
        [InlineData(false, true, 0, "Abort Update Method")]
        [InlineData(true, false, 0, "Abort Update Method")]
        public void AFailedUpdateIsLoggedAndTheMainProgramRestarts(bool serve, bool zipServed, int zipSizeError, string logged)
        {
            using (UpdaterRun run = new UpdaterRun())
            {
                run.Publish(zipSizeError);
                if (!zipServed)
                {
                    System.IO.File.Delete(Path.Combine(run.Served, "update.zip"));
                }
                run.PointAtServer(serve);

                run.RunUpdater("pt-PT");

                Assert.Contains(logged, run.Log);
                Assert.Contains("Abort Update Method", run.Log);
                // A download that failed is no size mismatch.
                Assert.Equal(zipSizeError != 0, run.Log.Contains("File size differ"));
                Assert.Equal("old changelog", System.IO.File.ReadAllText(Path.Combine(run.Program, "Changelog.txt")));
                Assert.Equal(2, Count(run.Started, "BatteryCare.exe"));
            }
        }

        [Fact]
        public void CopyAllLeavesOutTheUpdaterIonicAndAuxFiles()
        {
            string source = Path.Combine(Path.GetTempPath(), "copy-" + Guid.NewGuid().ToString("N"));
            string target = source + "-target";
            Directory.CreateDirectory(Path.Combine(source, "lang"));
            foreach (string name in new[] { "BatteryCare.exe", "BatteryCareUpdater.exe", "Ionic.Zip.dll", "BatteryCareAux.exe", "lang/pt.txt" })
            {
                System.IO.File.WriteAllText(Path.Combine(source, name), name);
            }

            UpdaterInterface.CopyAll(new DirectoryInfo(source), new DirectoryInfo(target));

            Assert.Equal(new[] { "BatteryCare.exe" }, Directory.GetFiles(target).Select(Path.GetFileName).ToArray());
            Assert.True(System.IO.File.Exists(Path.Combine(target, "lang", "pt.txt")));
            Directory.Delete(source, true);
            Directory.Delete(target, true);
        }
    }

    [Collection("Windows")]
    public class UpdaterCloseTests
    {
        [Fact]
        public void TheWindowOpensAtTheBottomRightInItsLanguageAndItsCloseLabelAbortsTheUpdate()
        {
            // A server that takes the request for the sizes and never answers.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
            Type settings = typeof(UpdaterInterface).Assembly.GetType("BatteryCareUpdater.Properties.Settings");
            var instance = (System.Configuration.ApplicationSettingsBase)settings.GetProperty("Default").GetValue(null);
            instance["UpdateServer"] = address;
            instance["MirrorServer"] = address;

            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    UpdaterInterface updater = new UpdaterInterface("de-DE", false);
                    updater.Show();
                    Application.DoEvents();
                    Socket asked = silent.AcceptSocket();
                    Rectangle area = Screen.PrimaryScreen.WorkingArea;
                    Assert.Equal(new Point(area.Width - updater.Width - 5, area.Height - updater.Height), updater.Location);
                    Label message = (Label)typeof(UpdaterInterface).GetField("labelMensagem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(updater);
                    Assert.Equal("Server wird kontaktiert...", message.Text);
                    Label close = (Label)typeof(UpdaterInterface).GetField("labelClose", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(updater);
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(close, new object[] { EventArgs.Empty });
                    Assert.True(updater.IsDisposed);
                    // The requests under way end (the main server's, then the mirror's that its
                    // failure starts); the aborted thread then stops before the failure path,
                    // which would first wait 5 seconds.
                    asked.Close();
                    silent.AcceptSocket().Close();
                    Thread download = (Thread)typeof(UpdaterInterface).GetField("transfereT", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(updater);
                    Assert.True(download.Join(3000), "the update goes on");
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(60000));
            silent.Stop();
            if (error != null)
            {
                throw new Exception("on the UI thread", error);
            }
        }
    }
}
