using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Update.Tests {
    //每个测试在自己的临时目录中运行升级程序，升级服务器由 HttpListener 代替
    public class UpdaterTests : IDisposable {
        private readonly string oldDir = Directory.GetCurrentDirectory();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener server = new HttpListener();
        private readonly List<string> requested = new List<string>();
        private readonly string url;

        public UpdaterTests() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server.Prefixes.Add(url);
            server.Start();
            new Thread(serve) { IsBackground = true }.Start();
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
        }

        public void Dispose() {
            server.Close();
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(dir, true);
        }

        private void serve() {
            try {
                while(true) {
                    HttpListenerContext context = server.GetContext();
                    lock(requested)
                        requested.Add(context.Request.Url.AbsolutePath);
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch(Exception) {
            }
        }

        private string runUpdater(string version, string upgrade) {
            string config = "<config><version>" + version + "</version><upgradeurl>" + url + "upgrade.xml</upgradeurl><upgrade>" + upgrade + "</upgrade></config>";
            File.WriteAllText("upgrade.config", config);
            Form1 form = new Form1();
            Application.Run(form);
            Assert.True(form.IsDisposed);
            return config;
        }

        [Fact]
        public void UpgradeSwitchedOffClosesWithoutAskingTheServer() {
            string config = runUpdater("1.0", "0");
            Assert.Empty(requested);
            Assert.Equal(config, File.ReadAllText("upgrade.config"));
        }
    }
}
