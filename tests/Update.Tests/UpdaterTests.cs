/*
 * Runs the updater form against a local HttpListener and checks what it downloads, writes and
 * restarts. Each test gets a fresh temporary working folder and a server on a free loopback port.
 * A test first writes upgrade.config and fills the served map, then runs Form1 on the test thread
 * until it closes. It then checks the requested paths, the saved files and the config. A copied
 * helper executable appends its process id to main-program.log, so a test can tell whether the
 * updater stopped it and started a new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Update.Tests {
    //每个测试在自己的临时目录中运行升级程序，升级服务器由 HttpListener 代替
    public class UpdaterTests : IDisposable {
        /// <summary>
        /// Kept so Dispose can leave the temporary folder before deleting it.
        /// </summary>
        private readonly string oldDir = Directory.GetCurrentDirectory();
        private readonly string testDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so every test instance gets its own
        /// folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The program folder sits one level below root, so a folder entry of "../outside" would
        /// resolve to root/outside, which the download test checks.
        /// </summary>
        private readonly string dir;
        private readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Maps a request path such as "/a.txt" to its body. Tests fill it before starting the
        /// updater, and any path not in it gets a 404.
        /// </summary>
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        /// <summary>
        /// Records every request path in arrival order. It is appended from the server thread under
        /// a lock.
        /// </summary>
        private readonly List<string> requested = new List<string>();
        private readonly string url;

        public UpdaterTests() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server.Prefixes.Add(url);
            server.Start();
            // A background thread does not keep the test process alive after the run.
            new Thread(serve) { IsBackground = true }.Start();
            dir = Path.Combine(root, "program");
            Directory.CreateDirectory(dir);
            // The updater and the helper use relative paths such as upgrade.config and
            // main-program.log, so everything happens inside dir.
            Directory.SetCurrentDirectory(dir);
        }

        public void Dispose() {
            foreach(Process p in Process.GetProcessesByName(Form1.mainProcess))
                p.Kill();
            // Closing the listener makes GetContext throw, and the catch in serve ends the loop.
            server.Close();
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(root, true);
        }

        private void serve() {
            try {
                while(true) {
                    HttpListenerContext context = server.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    lock(requested)
                        requested.Add(path);
                    if(served.ContainsKey(path))
                        context.Response.Close(served[path], false);
                    else {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                }
            }
            catch(Exception) {
            }
        }

        private void serveVersion(string version, string files) {
            // Values are concatenated without escaping, so callers pass XML-safe text.
            served["/upgrade.xml"] = Encoding.UTF8.GetBytes("<upgrade><version>" + version + "</version><files>" + files + "</files></upgrade>");
        }

        private string fileEntry(string name, string fileNameNode, string folderNode) {
            // Whole filename and folder nodes are passed in, so a test can leave one empty or omit
            // it entirely, as the c.txt entry does.
            return "<file><fileurl>" + url + name + "</fileurl>" + fileNameNode + folderNode + "</file>";
        }

        private static string configValue(string name) {
            XmlDocument config = new XmlDocument();
            config.Load("upgrade.config");
            // Throws if the node is missing, which fails the test.
            return config.SelectSingleNode("config/" + name).InnerText;
        }

        //启动主程序的替身，等它写下自己的进程号
        private Process startMainProgram() {
            File.Copy(Path.Combine(testDir, Form1.mainProcess + ".exe"), Form1.mainProcess + ".exe");
            Process mainProgram = Process.Start(Form1.mainProcess + ".exe");
            // The first log line means the helper is running and has written its id.
            waitForLog(1);
            return mainProgram;
        }

        private static string[] waitForLog(int lines) {
            // Polls at most 50 times at 100 ms, about five seconds, then returns whatever the log
            // holds. It throws if the log never appeared.
            for(int i = 0; i < 50 && !(File.Exists("main-program.log") && File.ReadAllLines("main-program.log").Length >= lines); i++)
                Thread.Sleep(100);
            return File.ReadAllLines("main-program.log");
        }

        private string writeConfig(string version, string upgrade) {
            string config = "<config><version>" + version + "</version><upgradeurl>" + url + "upgrade.xml</upgradeurl><upgrade>" + upgrade + "</upgrade></config>";
            File.WriteAllText("upgrade.config", config);
            return config;
        }

        private string runUpdater(string version, string upgrade) {
            string config = writeConfig(version, upgrade);
            Form1 form = new Form1();
            // Blocks until the form closes, so the assertions that follow see the finished run.
            Application.Run(form);
            Assert.True(form.IsDisposed);
            return config;
        }

        [Fact]
        public void UpgradeSwitchedOffClosesWithoutAskingTheServer() {
            Process mainProgram = startMainProgram();
            string config = runUpdater("1.0", "0");
            Assert.False(mainProgram.HasExited);
            // With upgrade set to "0", not even upgrade.xml may be fetched, and the config stays
            // byte-identical.
            Assert.Empty(requested);
            Assert.Equal(config, File.ReadAllText("upgrade.config"));
        }

        [Fact]
        public void NewerVersionDownloadsEachValidFileInsideTheProgramFolderAndRecordsTheVersion() {
            served["/a.txt"] = Encoding.UTF8.GetBytes("first file");
            served["/b.dat"] = new byte[] { 0, 1, 2, 255 };
            served["/c.txt"] = served["/d.txt"] = served["/e.txt"] = Encoding.UTF8.GetBytes("must not be saved");
            serveVersion("1.1",
                fileEntry("a.txt", "<filename>a.txt</filename>", "<folder></folder>")
                + fileEntry("b.dat", "<filename>b.dat</filename>", "<folder>sub</folder>")
                + fileEntry("c.txt", "<filename>c.txt</filename>", "")
                + fileEntry("d.txt", "<filename></filename>", "<folder></folder>")
                + fileEntry("e.txt", "<filename>e.txt</filename>", "<folder>../outside</folder>"));
            Process mainProgram = startMainProgram();
            runUpdater("1.0", "1");
            Assert.True(mainProgram.HasExited);
            string[] started = waitForLog(2);
            Assert.Equal(2, started.Length);
            // The second log line is the id of a helper started after the old one exited, and that
            // process must still be running.
            Assert.False(Process.GetProcessById(int.Parse(started[1])).HasExited);
            Assert.Equal(new[] { "/upgrade.xml", "/a.txt", "/b.dat" }, requested);
            Assert.Equal(served["/a.txt"], File.ReadAllBytes("a.txt"));
            Assert.Equal(served["/b.dat"], File.ReadAllBytes(Path.Combine("sub", "b.dat")));
            Assert.False(File.Exists("c.txt"));
            Assert.False(Directory.Exists(Path.Combine(root, "outside")));
            Assert.Equal("1.1", configValue("version"));
            Assert.Equal(url + "upgrade.xml", configValue("upgradeurl"));
            Assert.Equal("1", configValue("upgrade"));
        }

        [Fact]
        public void FailedDownloadKeepsTheOldVersionSoTheNextRunTriesAgain() {
            served["/a.txt"] = Encoding.UTF8.GetBytes("first file");
            serveVersion("1.1",
                fileEntry("missing.txt", "<filename>missing.txt</filename>", "<folder></folder>")
                + fileEntry("a.txt", "<filename>a.txt</filename>", "<folder></folder>"));
            runUpdater("1.0", "1");
            // A 404 for missing.txt does not stop a.txt from downloading, but the version stays
            // 1.0.
            Assert.Equal(new[] { "/upgrade.xml", "/missing.txt", "/a.txt" }, requested);
            Assert.Equal(served["/a.txt"], File.ReadAllBytes("a.txt"));
            Assert.Equal("1.0", configValue("version"));
        }

        [Fact]
        public void SameVersionDownloadsNothingAndLeavesTheConfig() {
            served["/a.txt"] = Encoding.UTF8.GetBytes("first file");
            serveVersion("1.0", fileEntry("a.txt", "<filename>a.txt</filename>", "<folder></folder>"));
            Process mainProgram = startMainProgram();
            string config = runUpdater("1.0", "1");
            Assert.False(mainProgram.HasExited);
            Assert.Single(waitForLog(1));
            Assert.Equal(new[] { "/upgrade.xml" }, requested);
            Assert.False(File.Exists("a.txt"));
            Assert.Equal(config, File.ReadAllText("upgrade.config"));
        }

        [Fact]
        public void UnreachableServerClosesAndExitsWithCodeZero() {
            // A stopped listener refuses connections, so the update check cannot reach the server.
            server.Stop();
            string config = writeConfig("1.0", "1");
            //测试进程不因线程中未处理的异常退出，所以像用户一样另起进程运行程序
            Process updater = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(testDir, "Update.exe") + "\"") { UseShellExecute = false, WorkingDirectory = dir });
            Assert.True(updater.WaitForExit(60000));
            Assert.Equal(0, updater.ExitCode);
            // Nothing but the config may be left in the program folder.
            Assert.Equal(new[] { Path.Combine(dir, "upgrade.config") }, Directory.GetFileSystemEntries(dir));
            Assert.Equal(config, File.ReadAllText("upgrade.config"));
        }
    }
}
