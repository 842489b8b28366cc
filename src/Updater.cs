/*
 * Checks a version manifest, downloads the Windows package, and hands it to a separate copy of the
 * running executable, which overwrites the install folder. Check parses the manifest's windows
 * section. Download fetches the zip into the data folder's update directory and verifies it by
 * size and md5. ApplyAndRestart copies the exe into update\bin and starts that copy with
 * --apply-update and --target. In that mode RunApplyMode waits until the single-instance mutex
 * disappears, unpacks over the target, starts the main exe, deletes the zip and removes earlier
 * updater copies. RunSilentUpdate chains these steps without any UI.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValbeRia
{
    /// <summary>
    /// 应用内更新。
    ///
    ///   检查：读版本清单（与手机端共用一份）。
    ///   下载：取 zip，校验体积 + md5。
    ///   应用：把当前正在跑的 exe 复制到数据目录，以 --apply-update 模式
    ///         拉起副本；更新器等旧进程退出后把 zip 解出去覆盖原目录，
    ///         再启动新版，并清掉以前留下的更新器副本。
    /// </summary>
    internal static class Updater
    {
        /// <summary>
        /// Default manifest address, used by RunSilentUpdate when no manifest argument is given.
        /// </summary>
        internal const string ManifestUrl =
            "https://downloads.example/download/app-version.json";

        /// <summary>
        /// WaitForPreviousExit treats the old process as gone once a mutex with this name can no
        /// longer be opened, so it has to be the same name the running program holds.
        /// </summary>
        private const string MutexName = "ValbeRia.Shell.SingleInstance.v2";

        // ---------------------------------------------------------------
        // 检查
        // ---------------------------------------------------------------

        public static string CurrentVersion()
        {
            // Any failure reading the assembly version yields 0.0.0, so IsNewer then treats every
            // manifest version above 0.0.0 as an update.
            try
            {
                // AssemblyVersion 形如 1.4.7.0，取前三位并用点连接。
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
            catch { return "0.0.0"; }
        }

        /// <summary>拉清单并取出 windows 段。error 为 null 表示成功。</summary>
        public static WinRelease Check(string manifestUrl, out string error)
        {
            // Success means a non-null return with error still null; every failure path returns
            // null and sets a message.
            error = null;
            try
            {
                // OR-ing adds TLS 1.2 while keeping the protocols already enabled; the setting
                // applies to the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                Manifest m;
                using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    wc.Headers.Add("User-Agent", "LorsaVia/" + CurrentVersion());
                    // no-store：服务器的 Cache-Control 会要求缓存，不绕开的话
                    // 发完更新之后客户端还会拿到旧清单。
                    wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                        System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    string json = wc.DownloadString(manifestUrl);
                    // Only the windows section is used; android is typed as a plain object so any
                    // shape there still deserializes.
                    m = new JavaScriptSerializer().Deserialize<Manifest>(json);
                }
                // A missing windows section and an empty version get separate messages, so the log
                // shows which part was wrong.
                if (m == null || m.windows == null) {
                    error = "版本清单格式不正确";
                    return null;
                }
                if (string.IsNullOrEmpty(m.windows.version)) {
                    error = "清单里没有版本号";
                    return null;
                }
                return m.windows;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        // ---------------------------------------------------------------
        // 下载
        // ---------------------------------------------------------------

        /// <summary>
        /// 下载安装包到 数据目录\update\，并校验 size / md5。
        /// progress 按 0-100 回调。失败时清掉不完整的文件。
        /// </summary>
        public static string Download(WinRelease r, string manifestUrl,
                                      Action<int, long, long> progress, out string error)
        {
            // dest stays null until the target path is built, so the catch block only tries to
            // delete once a path exists.
            error = null;
            string dest = null;
            try
            {
                // Absolute http or https links are used as they are; anything else is resolved
                // against the manifest address.
                string url = ResolveUrl(manifestUrl, r.url);
                if (string.IsNullOrEmpty(url)) {
                    error = "清单里没有下载地址";
                    return null;
                }
                // 包被 CDN 缓存着时上传新包之后仍会拿到旧文件，带一个时间戳
                // 让每次下载都走全新的请求。
                url += (url.IndexOf('?') < 0 ? "?t=" : "&t=")
                    + DateTime.Now.Ticks.ToString();
                string dir = Path.Combine(Shell.DataDir(), "update");
                Directory.CreateDirectory(dir);
                // The name is fixed, so a leftover download from an earlier run is deleted first.
                dest = Path.Combine(dir, "valberia-desktop.zip");
                if (File.Exists(dest)) File.Delete(dest);

                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "LorsaVia/" + CurrentVersion());
                    wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                        System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    // The callback gets the percentage, the bytes received and the total bytes; a
                    // null progress is allowed and simply skipped.
                    wc.DownloadProgressChanged += (s, e) =>
                    {
                        if (progress != null) progress(e.ProgressPercentage,
                                                       e.BytesReceived,
                                                       e.TotalBytesToReceive);
                    };
                    // Blocking on the task makes Download synchronous; network errors surface as
                    // exceptions and are caught below.
                    wc.DownloadFileTaskAsync(url, dest).GetAwaiter().GetResult();
                }

                FileInfo fi = new FileInfo(dest);
                // A manifest size of 0 or less skips this check. Example: manifest 5242880, file
                // 5000000, so the sizes differ, the file is deleted and null is returned.
                if (r.size > 0 && fi.Length != r.size)
                {
                    error = "下载的文件大小不符（应为 " + r.size
                          + " 字节，实际 " + fi.Length + "）";
                    try { File.Delete(dest); } catch { }
                    return null;
                }
                // Md5Of returns lowercase hex, so the comparison ignores case to accept uppercase
                // hashes in the manifest; an empty md5 skips this check.
                if (!string.IsNullOrEmpty(r.md5)
                    && !string.Equals(Md5Of(dest), r.md5, StringComparison.OrdinalIgnoreCase))
                {
                    error = "文件校验失败，可能下载不完整，请重试。";
                    try { File.Delete(dest); } catch { }
                    return null;
                }
                return dest;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // The cleanup is wrapped on its own so a locked file cannot replace the original
                // error message.
                try { if (dest != null && File.Exists(dest)) File.Delete(dest); }
                catch { }
                return null;
            }
        }

        // ---------------------------------------------------------------
        // 应用更新
        // ---------------------------------------------------------------

        /// <summary>启动一个独立进程，不显示窗口。</summary>
        private static void StartDetached(string exe, string arguments, string workDir)
        {
            // No window is created and the returned process is neither kept nor awaited, so the
            // caller continues at once.
            ProcessStartInfo psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (!string.IsNullOrEmpty(arguments)) psi.Arguments = arguments;
            if (!string.IsNullOrEmpty(workDir)) psi.WorkingDirectory = workDir;
            Process.Start(psi);
        }

        /// <summary>
        /// 复制自身到 数据目录\update\bin\，并以更新器模式拉起副本。
        /// </summary>
        public static bool ApplyAndRestart(string zipPath, out string error)
        {
            error = null;
            try
            {
                // The updater runs from a copy outside the install folder so the program files can
                // be overwritten, because Windows keeps a running executable locked.
                string self = Application.ExecutablePath;
                string appDir = Path.GetDirectoryName(self);
                string binDir = Path.Combine(Shell.DataDir(), "update", "bin");
                Directory.CreateDirectory(binDir);
                // Ticks make each copy's name unique, so a locked leftover never blocks a new
                // copy. The _updater_ prefix is what FindMainExe skips and the cleanup methods
                // match.
                string copy = Path.Combine(binDir,
                    "_updater_" + DateTime.Now.Ticks.ToString() + ".exe");
                File.Copy(self, copy, true);

                // Both paths are quoted because they may contain spaces, giving
                // --apply-update="...zip" --target="...folder".
                StartDetached(copy,
                    "--apply-update=" + Quote(zipPath) + " --target=" + Quote(appDir),
                    null);
                Shell.Log("已拉起更新器 " + copy);
                // True only means the updater process started; the files are replaced later in
                // RunApplyMode.
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>更新器入口：等旧进程退出 → 解包 → 启动新版 → 清理。</summary>
        public static int RunApplyMode(string[] args)
        {
            string zip = Shell.Arg(args, "apply-update");
            string target = Shell.Arg(args, "target");
            // Exit code 2 means there is no usable package; a missing or invalid target falls back
            // to the updater's own folder.
            if (string.IsNullOrEmpty(zip) || !File.Exists(zip)) return 2;
            if (string.IsNullOrEmpty(target) || !Directory.Exists(target))
                target = Path.GetDirectoryName(Application.ExecutablePath);

            Shell.Log("更新器启动 zip=" + zip + " target=" + target);

            // 等主程序退出——用它的互斥锁，不要用进程名
            WaitForPreviousExit();

            string error = null;
            try
            {
                // Extraction errors are caught so that the restart and the zip removal below still
                // happen.
                ExtractPackage(zip, target);
                Shell.Log("更新包已展开");
            }
            catch (Exception ex) {
                error = ex.Message;
                Shell.Log("展开更新包失败: " + ex);
            }

            // This runs whether or not extraction succeeded, so after a failure the executable
            // already in target is started again.
            string exe = FindMainExe(target);
            if (exe != null)
            {
                Shell.Log("准备启动新版 " + exe);
                try {
                    // 工作目录一定要设成程序所在目录，
                    // 不设的话新版会继承更新器的工作目录。
                    StartDetached(exe, null, target);
                    Shell.Log("已启动新版");
                } catch (Exception ex) { Shell.Log("启动新版失败: " + ex.Message); }
            }
            else Shell.Log("没找到主程序 exe，target=" + target);

            // The zip is deleted in every outcome, so a bad package is not reused from disk.
            try { File.Delete(zip); Shell.Log("已清理更新包"); } catch (Exception ex) { Shell.Log("清理更新包失败: " + ex.Message); }

            // The warning appears only after the restart attempt; a failure to show it is ignored.
            if (error != null)
            {
                try {
                    MessageBox.Show("更新没有完成：" + error + "\n\n程序文件保持原样，可以继续使用。请稍后再试，或联系管理员重新安装。",
                        "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } catch { }
            }

            // Once a package was found the exit code is 0, even when extraction failed.
            CleanupOldUpdaters();
            return 0;
        }

        /// <summary>
        /// 等旧进程退出。看的是它的互斥锁，最多等约 20 秒；
        /// 锁消失之后再等几百毫秒，让文件句柄完全释放。
        /// </summary>
        private static void WaitForPreviousExit()
        {
            // 80 polls 250 ms apart give the roughly 20 second ceiling; after that the updater
            // goes ahead anyway.
            for (int i = 0; i < 80; i++)
            {
                Mutex m = null;
                bool held = false;
                try
                {
                    // false means no mutex with that name exists any more, and an exception is
                    // treated the same way. The finally disposes any opened handle so this process
                    // does not keep the mutex alive itself.
                    held = Mutex.TryOpenExisting(MutexName, out m);
                }
                catch { held = false; }
                finally { if (m != null) { try { m.Dispose(); } catch { } } }
                if (!held) break;
                Thread.Sleep(250);
            }
            // 锁都放开了还要让出一点时间给文件句柄
            Thread.Sleep(600);
        }

        /// <summary>
        /// 解包。zip 的第一层是 valberia-desktop/，统一剥掉；不在这一层下的条目跳过。
        /// 逐条覆盖，落到目标目录之外的条目（例如带 `..`）一律跳过。
        /// </summary>
        private static void ExtractPackage(string zip, string target)
        {
            // The trailing separator makes the prefix test compare whole folder names, so C:\app\
            // does not match C:\app2\x.
            string normTarget = Path.GetFullPath(target);
            if (!normTarget.EndsWith(Path.DirectorySeparatorChar.ToString()))
                normTarget = normTarget + Path.DirectorySeparatorChar;

            using (ZipArchive za = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry entry in za.Entries)
                {
                    // Directory entries have an empty Name; folders are created below as files
                    // need them.
                    if (string.IsNullOrEmpty(entry.Name)) continue;   // 目录条目

                    string rel = entry.FullName.Replace('\\', '/');
                    int slash = rel.IndexOf('/');
                    // Entries at the archive's top level, outside any folder, are skipped.
                    if (slash < 0) continue;
                    // 剥掉第一层目录
                    rel = rel.Substring(slash + 1);
                    // The first folder is removed whatever it is called:
                    // valberia-desktop/res/a.png becomes res/a.png and lands at target\res\a.png.
                    if (rel.Length == 0) continue;

                    string dest = Path.GetFullPath(
                        Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // GetFullPath collapses .. segments, so an entry like x/../../a.dll resolves
                    // above target, fails this prefix test and is skipped.
                    if (!dest.StartsWith(normTarget, StringComparison.OrdinalIgnoreCase)) continue;

                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // true overwrites an existing file at that path.
                    entry.ExtractToFile(dest, true);
                }
            }
        }

        // 先找固定的主程序文件名，找不到再扫目录
        private static string FindMainExe(string dir)
        {
            try
            {
                // The fixed main executable name is tried first.
                string direct = Path.Combine(dir, "工程自动化管理.exe");
                if (File.Exists(direct)) return direct;

                // Otherwise the first .exe in the listing whose lowercase name does not start with
                // _updater is used. The method returns null when there is none or the folder can't
                // be read.
                foreach (string f in Directory.GetFiles(dir, "*.exe"))
                {
                    string name = Path.GetFileName(f).ToLowerInvariant();
                    if (name.StartsWith("_updater")) continue;
                    return f;
                }
            }
            catch { }
            return null;
        }

        /// <summary>清掉以前留下的更新器副本。更新器自己删不掉自己。</summary>
        private static void CleanupOldUpdaters()
        {
            try
            {
                // In updater mode this is the copy in update\bin, so the scan covers earlier
                // copies there and skips the running one.
                string self = Application.ExecutablePath;
                string dir = Path.GetDirectoryName(self);
                foreach (string f in Directory.GetFiles(dir, "_updater_*.exe"))
                {
                    if (string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Delete(f); } catch { }   // 还在用就下次再说
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // 工具
        // ---------------------------------------------------------------

        // 相对地址按清单地址解析
        private static string ResolveUrl(string manifestUrl, string rel)
        {
            // Blank input yields null, which Download reports as a missing download address.
            if (string.IsNullOrWhiteSpace(rel)) return null;
            if (rel.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || rel.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return rel;
            // Relative references follow Uri rules: a bare file name resolves to the manifest's
            // folder, a leading slash to the host root. An invalid manifest address yields null.
            try { return new Uri(new Uri(manifestUrl), rel).ToString(); }
            catch { return null; }
        }

        /// <summary>参数里的路径用引号包住——路径里带空格的时候必须有。</summary>
        private static string Quote(string s)
        {
            // Embedded double quotes become single quotes so they cannot end the argument early;
            // null becomes an empty quoted string.
            return "\"" + (s ?? "").Replace("\"", "'") + "\"";
        }

        /// <summary>计算文件 md5，返回小写十六进制。</summary>
        public static string Md5Of(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // MD5 yields 16 bytes, so the result is always 32 hex characters.
                byte[] hash = md5.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string HumanSize(long bytes)
        {
            // Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", 3145728 gives "3.0 MB".
            if (bytes < 1024) return bytes.ToString() + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        // ---------------------------------------------------------------
        // 静默入口：不开界面
        // ---------------------------------------------------------------

        /// <summary>静默检查并更新。exit 码：0 已交给更新器或已是最新版本，1 失败。</summary>
        public static int RunSilentUpdate(string[] args)
        {
            // A manifest argument overrides the built-in address.
            string manifest = Shell.Arg(args, "manifest") ?? ManifestUrl;
            Shell.Log("=== 静默更新开始，当前 " + CurrentVersion() + " ===");

            string error;
            WinRelease info = Check(manifest, out error);
            if (info == null) {
                Shell.Log("检查失败: " + error);
                return 1;
            }
            // An equal or older manifest version counts as up to date and exits with 0.
            if (!IsNewer(info.version, CurrentVersion())) {
                Shell.Log("已是最新版本 " + CurrentVersion());
                return 0;
            }
            Shell.Log("准备更新到 " + info.version + "（" + HumanSize(info.size) + "）");

            // The progress callback is empty because nothing is displayed in silent mode.
            string zip = Download(info, manifest, (pct, got, total) => {}, out error);
            if (zip == null) {
                Shell.Log("下载失败: " + error);
                return 1;
            }
            Shell.Log("下载并校验通过");

            if (!ApplyAndRestart(zip, out error)) {
                Shell.Log("应用失败: " + error);
                return 1;
            }
            // 走到这里说明更新器已经起来了，主进程要退
            Shell.Log("已交给更新器，主进程退出");
            // Exit code 0 covers both "already up to date" and "handed off"; only the log tells
            // them apart.
            return 0;
        }

        /// <summary>比较两个 x.y.z 形式的版本号，逐段按数字比较：1.4.9 &lt; 1.4.10。
        /// 不是数字的段按 0 算。</summary>
        /// <returns>-1 a&lt;b  0 相等  1 a&gt;b</returns>
        public static int CompareVersion(string a, string b)
        {
            // null is treated as "0".
            string[] pa = (a ?? "0").Split('.');
            string[] pb = (b ?? "0").Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? ParsePart(pa[i]) : 0;
                int y = i < pb.Length ? ParsePart(pb[i]) : 0;
                // The first differing segment decides. Example: "1.4.9" against "1.4.10" compares
                // 9 with 10 and returns -1. Missing segments count as 0, so "1.4" equals "1.4.0".
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static int ParsePart(string s)
        {
            int v;
            // Whitespace is trimmed; a segment like "beta" or one out of int range becomes 0.
            return int.TryParse((s ?? "").Trim(), out v) ? v : 0;
        }

        public static bool IsNewer(string remote, string local)
        {
            // Strictly greater, so the same version never triggers an update.
            return CompareVersion(remote, local) > 0;
        }

        /// <summary>命令行自检：检查更新并把结果打进日志，不开界面。</summary>
        public static void DebugCheck(string manifestUrl)
        {
            // Only logs the result; it never downloads or applies anything.
            Shell.Log("=== 更新自检 ===");
            Shell.Log("当前版本 " + CurrentVersion());
            Shell.Log("清单地址 " + manifestUrl);
            string error;
            WinRelease info = Check(manifestUrl, out error);
            if (info == null) { Shell.Log("检查失败: " + error); return; }
            Shell.Log("清单版本 " + info.version
                      + " · 体积 " + HumanSize(info.size)
                      + " · md5 " + info.md5);
            Shell.Log("下载地址 " + info.url);
            Shell.Log("需要更新: " + (IsNewer(info.version, CurrentVersion()) ? "是" : "否，已是最新"));
        }

        /// <summary>清掉数据目录里留下的更新器副本。</summary>
        public static void CleanupStaleUpdaters()
        {
            try
            {
                // Unlike CleanupOldUpdaters, this deletes every copy in update\bin with no
                // exception for the running file; locked files simply remain.
                string binDir = Path.Combine(Shell.DataDir(), "update", "bin");
                if (!Directory.Exists(binDir)) return;
                foreach (string f in Directory.GetFiles(binDir, "_updater_*.exe"))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Property names are the manifest's JSON keys. size in bytes and md5 in hex feed
        /// Download's checks, and a zero size or empty md5 turns that check off.
        /// </summary>
        internal class WinRelease
        {
            public string version { get; set; }
            public string url { get; set; }
            public long size { get; set; }
            public string md5 { get; set; }
            public string notes { get; set; }
            public bool force { get; set; }
        }

        /// <summary>
        /// Top-level shape of the manifest, with one section per platform.
        /// </summary>
        internal class Manifest
        {
            public WinRelease windows { get; set; }
            public object android { get; set; }
        }
    }
}
