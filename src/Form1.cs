/*
 * A borderless progress window runs an updater on a background thread that starts when the form
 * loads. The updater reads a version, an update URL and an on/off flag from a local XML config,
 * then fetches an XML manifest from that URL. When the manifest version differs, it stops the main
 * program, downloads each listed file under the working directory, records the new version and
 * relaunches the program. Every UI step is queued with BeginInvoke, and the worker then spin-waits
 * on the result, so it moves on only after the UI thread has applied that step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Update {
    public partial class Form1 : Form {
        /// <summary>
        /// Process name without extension; it is compared case-insensitively with running process
        /// names and started as this name plus ".exe".
        /// </summary>
        public static string mainProcess = "SeoKing";
        /// <summary>
        /// A relative path, so both loading and saving resolve against the current working
        /// directory.
        /// </summary>
        private static string configFile = "upgrade.config";

        public Form1() {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e) {
            Thread threadUpdate = new Thread(update);
            // As a background thread it does not keep the process alive once Application.Exit has
            // been requested.
            threadUpdate.IsBackground = true;
            threadUpdate.Start();
        }

        private void progress(int val) {
            // Adds to the current value and clamps at Maximum, which the designer leaves at its
            // default of 100; for example, 93 plus 22 gives 100, not 115.
            progressBar1.Value = Math.Min(progressBar1.Value + val, progressBar1.Maximum);
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke and fills the bar before closing. It then
        /// relaunches the main program, which startMainProcess skips if a process with that name is
        /// already running.
        /// </summary>
        private void endUpgrade() {
            try {
                progressBar1.Value = progressBar1.Maximum;
                lbProcess.Text = progressBar1.Value.ToString() + "%";
                this.Close();
                Application.Exit();
                //开启新的进程
                startMainProcess();
            }
            catch (Exception e) {
            }
        }

        /// <summary>
        /// Same ending as endUpgrade without the relaunch; used for the disabled, up-to-date and
        /// error paths.
        /// </summary>
        private void cancelUpgrade() {
            try {
                progressBar1.Value = progressBar1.Maximum;
                lbProcess.Text = progressBar1.Value.ToString() + "%";
                this.Close();
                Application.Exit();
            }
            catch (Exception e) {
            }
        }

        private void update() {
            try {
                //自动更新
                string version = null;
                string url = null;
                string upgrade = "";
                //获取本地升级定义的信息
                XmlDocument xmldoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                xmldoc.XmlResolver = null;
                xmldoc.Load(configFile);
                XmlNode versionNode = null;
                XmlNode node = null;
                if(xmldoc != null) {
                    versionNode = xmldoc.SelectSingleNode("config/version");
                    if(versionNode != null)
                        version = versionNode.InnerText;
                    node = xmldoc.SelectSingleNode("config/upgradeurl");
                    if(node != null)
                        url = node.InnerText;
                    node = xmldoc.SelectSingleNode("config/upgrade");
                    if(node != null)
                        upgrade = node.InnerText;
                }
                // Only the exact text "0" disables the update; a missing node leaves the value as
                // "" and the update proceeds.
                if("0".Equals(upgrade)) {
                    // The UI change is marshalled to the form's thread; the loop yields until it
                    // has run, so the worker returns only after the form has closed.
                    IAsyncResult cancelResult = this.BeginInvoke(new NoParameters(cancelUpgrade));
                    while(!cancelResult.IsCompleted)
                        Thread.Sleep(0);
                    return;
                }
                // The first 5% marks that the config was read.
                IAsyncResult startResult = this.BeginInvoke(new oneIntParmenters(progress), 5);
                while(!startResult.IsCompleted)
                    Thread.Sleep(0);
                //获取最新的版本信息
                string newVersion = getNewVersion(url);
                // Null means no URL and "" means the fetch failed; either case skips straight to
                // endUpgrade.
                if(!string.IsNullOrEmpty(newVersion)) {
                    XmlDocument newVersionXml = new XmlDocument();
                    newVersionXml.XmlResolver = null;
                    newVersionXml.LoadXml(newVersion);
                    string newVer = null;
                    if(newVersionXml != null) {
                        node = newVersionXml.SelectSingleNode("upgrade/version");
                        if(node != null)
                            newVer = node.InnerText;
                        // Plain string equality, so "1.0" and "1.00" count as different versions
                        // and trigger a download.
                        if(!string.IsNullOrEmpty(newVer) && newVer.Equals(version)) {
                            IAsyncResult sameResult = this.BeginInvoke(new NoParameters(cancelUpgrade));
                            while(!sameResult.IsCompleted)
                                Thread.Sleep(0);
                            return;
                        }
                        // The main program is killed before any download, so its files are not
                        // held open while they are overwritten.
                        IAsyncResult killResult = this.BeginInvoke(new NoParameters(killMainProcess));
                        while(!killResult.IsCompleted)
                            Thread.Sleep(0);
                        XmlNodeList nodes = newVersionXml.SelectNodes("upgrade/files/file");
                        bool allSaved = true;
                        if(nodes != null && nodes.Count > 0) {
                            XmlNode file_url = null;
                            XmlNode folder = null;
                            XmlNode file_name = null;
                            string downFile = "";
                            string folderPath = "";
                            string fileName = "";
                            //每个文件进度
                            int per = 90 / nodes.Count;
                            if(per == 0)
                                per = 1;
                            foreach(XmlNode n in nodes) {
                                file_url = n.SelectSingleNode("fileurl");
                                file_name = n.SelectSingleNode("filename");
                                folder = n.SelectSingleNode("folder");
                                // An entry missing any of the three child elements is skipped
                                // without counting as a failure and without advancing the bar.
                                if(file_url == null || folder == null || file_name == null) {
                                    continue;
                                }
                                downFile = file_url.InnerText;
                                fileName = file_name.InnerText;
                                folderPath = folder.InnerText;
                                // An empty folder means the working directory itself, but an entry
                                // with an empty URL or file name is skipped.
                                if(string.IsNullOrEmpty(downFile) || string.IsNullOrEmpty(fileName)) {
                                    continue;
                                }
                                //下载文件
                                if(!saveFile(downFile, fileName, folderPath))
                                    allSaved = false;
                                //一次进度
                                IAsyncResult fileResult = this.BeginInvoke(new oneIntParmenters(progress), per);
                                while(!fileResult.IsCompleted)
                                    Thread.Sleep(0);
                                Thread.Sleep(200);
                            }
                        }
                        //有文件下载失败时保留旧版本号，下次运行重新下载
                        if(versionNode != null && allSaved) {
                            versionNode.InnerText = newVer;
                        }
                        // Written even when allSaved is false; in that case the stored version is
                        // unchanged.
                        xmldoc.Save(configFile);
                    }
                }
                IAsyncResult endResult = this.BeginInvoke(new NoParameters(endUpgrade));
                while(!endResult.IsCompleted)
                    Thread.Sleep(0);
                Thread.Sleep(200);
            }
            catch(Exception e) {
                // Once the form has closed it can no longer run invoked calls, so the thread just
                // ends.
                if(IsDisposed)
                    return;
                IAsyncResult errorResult = this.BeginInvoke(new NoParameters(cancelUpgrade));
                while(!errorResult.IsCompleted)
                    Thread.Sleep(0);
            }
        }

        //下载文件，保存到本地，下载或写入失败时返回 false
        private bool saveFile(string file, string fileName, string folder) {
            try {
                // Full path of the working directory; every target must resolve inside it.
                string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
                string path = "";
                if(string.IsNullOrEmpty(folder))
                    path = fileName;
                else {
                    // A folder outside the base is skipped, but the method returns true, so the
                    // entry does not clear allSaved.
                    if(!isUnderBase(baseDir, folder))
                        return true;
                    // Joined with a backslash, which assumes Windows paths.
                    path = folder + "\\" + fileName;
                }
                // Also skips a path that resolves to the base directory itself, such as a file
                // name of "." with no folder.
                if(!isUnderBase(baseDir, path) || string.Equals(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar), baseDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    return true;
                WebRequest wReq = WebRequest.Create(file);
                using(HttpWebResponse wResp = (HttpWebResponse)wReq.GetResponse()) {
                    if(!string.IsNullOrEmpty(folder)) {
                        if(!Directory.Exists(folder)) {
                            // The folder is created only after the request has succeeded, so a
                            // failed download leaves no new directory.
                            Directory.CreateDirectory(folder);
                        }
                    }
                    using(System.IO.Stream s = wResp.GetResponseStream()) {
                        // File.Create truncates any existing file of that name.
                        using(FileStream fs = File.Create(path)) {
                            byte[] buffer = new byte[1024 * 100];
                            // Starting at 1 makes the loop run at least once; it stops when Read
                            // returns 0 at the end of the stream.
                            int read = 1;
                            while(read > 0) {
                                read = s.Read(buffer, 0, 1024 * 10);
                                fs.Write(buffer, 0, read);
                            }
                        }
                    }
                }
            }
            catch(Exception e) {
                // A request, directory or write failure is reported as false, which keeps the old
                // version number in the config.
                return false;
            }
            return true;
        }

        //判断路径是否位于程序目录之内
        private static bool isUnderBase(string baseDir, string target) {
            // Trailing separators are trimmed on both sides before comparing. With base C:\app,
            // "data\x.dll" gives C:\app\data\x.dll and passes, "..\x.dll" gives C:\x.dll and
            // fails, and C:\app2\x fails because the prefix must include the separator.
            string full = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
            string root = baseDir.TrimEnd(Path.DirectorySeparatorChar);
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        //获取最新的版本信息
        private string getNewVersion(string url) {
            // Returns null when no URL is configured and "" when the request or read fails.
            if(string.IsNullOrEmpty(url))
                return null;
            string text = "";
            try {
                WebRequest objWebRequest = WebRequest.Create(url);
                objWebRequest.Method = "get";
                objWebRequest.ContentType = "application/x-www-form-urlencoded";
                HttpWebResponse objWebResponse = (HttpWebResponse)objWebRequest.GetResponse();
                Encoding enc = Encoding.GetEncoding("UTF-8");
                using(StreamReader sr = new StreamReader(objWebResponse.GetResponseStream(), enc)) {
                    if(sr != null)
                        try {
                            text = sr.ReadToEnd();
                        }
                        catch(Exception e) {
                            // A read failure queues cancelUpgrade and leaves text as "", so the
                            // caller skips the version branch.
                            IAsyncResult readResult = this.BeginInvoke(new NoParameters(cancelUpgrade));
                            while(!readResult.IsCompleted)
                                Thread.Sleep(0);
                        }
                        finally {
                            sr.Close();
                        }
                }
            }
            catch(Exception e) {
                IAsyncResult errorResult = this.BeginInvoke(new NoParameters(cancelUpgrade));
                while(!errorResult.IsCompleted)
                    Thread.Sleep(0);
            }
            return text;
        }

        //结束进程
        private void killMainProcess() {
            try {
                Process[] proList = Process.GetProcesses();
                foreach(Process p in proList) {
                    // Only the first process with a matching name is killed, and the UI thread
                    // blocks until it exits.
                    if(mainProcess.ToLower().Equals(p.ProcessName.ToLower())) {
                        p.Kill();
                        p.WaitForExit();
                        break;
                    }
                }
            }
            catch(Exception e) {
            }
        }
        //启动进程
        private void startMainProcess() {
            try {
                bool isRun = false;
                Process[] proList = Process.GetProcesses();
                foreach(Process p in proList) {
                    if(mainProcess.ToLower().Equals(p.ProcessName.ToLower())) {
                        isRun = true;
                        break;
                    }
                }
                // Process.Start with a bare file name, so it resolves relative to the current
                // directory or the search path.
                if(!isRun) {
                    Process.Start(mainProcess + ".exe");
                }
            }
            catch(Exception e) {
            }
        }

        /// <summary>
        /// Delegate types handed to BeginInvoke so calls from the worker thread run on the UI
        /// thread.
        /// </summary>
        public delegate void NoParameters();
        public delegate void oneIntParmenters(int val);
    }
}
