/*
 * Collects host helpers used across the program: locating writable data and WebView2 folders,
 * appending to a size-capped log, parsing --name=value switches, building collision-free download
 * names, and opening a downloaded file. DataDir and WebViewDir probe candidate folders through
 * FirstWritable and cache the first folder that accepts a test file. Log writes under DataDir, so
 * the first log call also settles the data folder. OpenFileSmart tries progressively weaker ways
 * to open a file, with help from FindOfficeExe, which searches App Paths, uninstall entries and
 * common install folders. Most helpers swallow their own exceptions and report failure as null or
 * false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ValbeRia
{
    /// <summary>
    /// 宿主层基础工具：数据目录、日志、文件操作。
    /// </summary>
    internal static class Shell
    {
        /// <summary>
        /// Set on the first DataDir() call and never refreshed, so a folder that later stops being
        /// writable is still returned.
        /// </summary>
        static string _dataDir;
        /// <summary>
        /// Cache for WebViewDir(); stays null until a writable folder is found, because that method
        /// throws rather than caching a failure.
        /// </summary>
        static string _wvDir;

        /// <summary>
        /// 数据目录（settings.json、日志等）。
        /// 依次尝试：① exe 旁的 data 目录；② 用户本地 %LocalAppData%\ValbeRia；③ 系统临时目录。
        /// 不预设 C 盘——应用放在哪个盘就用哪个盘，完全跟随当前 exe。
        /// </summary>
        public static string DataDir()
        {
            if (_dataDir != null) return _dataDir;

            string baseDir = ExeDir();
            var cands = new List<string>();
            // Candidate order here is exe folder, then LocalAppData, then temp; WebViewDir uses a
            // different order.
            if (baseDir != null) cands.Add(Path.Combine(baseDir, "data"));

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData)) cands.Add(Path.Combine(localAppData, "ValbeRia"));

            cands.Add(Path.Combine(Path.GetTempPath(), "ValbeRia"));

            // If no candidate passes the write test, the exe folder or "." is used unchecked, so
            // DataDir() always returns a non-null path.
            _dataDir = FirstWritable(cands) ?? baseDir ?? ".";
            return _dataDir;
        }

        /// <summary>WebView2 用户数据目录。</summary>
        public static string WebViewDir()
        {
            if (_wvDir != null) return _wvDir;

            // An explicit WEBVIEW2_USER_DATA_FOLDER is used only if it passes the write test;
            // otherwise the normal candidates are tried.
            string env = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
            if (!string.IsNullOrEmpty(env))
            {
                _wvDir = FirstWritable(new[] { env });
                if (_wvDir != null) return _wvDir;
            }

            var cands = new List<string>();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // For WebView2 data, LocalAppData is tried before the exe folder.
            if (!string.IsNullOrEmpty(localAppData)) cands.Add(Path.Combine(localAppData, "ValbeRia", "WebView2"));
            string baseDir = ExeDir();
            if (baseDir != null) cands.Add(Path.Combine(baseDir, "data", "WebView2"));
            cands.Add(Path.Combine(Path.GetTempPath(), "ValbeRia", "WebView2"));

            _wvDir = FirstWritable(cands);
            // Unlike DataDir, there is no unchecked fallback here: a missing writable folder is an
            // error for the caller.
            if (_wvDir == null)
                throw new IOException("找不到可写的缓存目录，请检查文件夹权限。");
            return _wvDir;
        }

        static string ExeDir()
        {
            try
            {
                string p = Application.ExecutablePath;
                // Returns null rather than throwing, so callers can simply skip the exe-based
                // candidate.
                return string.IsNullOrEmpty(p) ? null : Path.GetDirectoryName(p);
            }
            catch { return null; }
        }

        /// <summary>从候选目录里挑出第一个可创建并可写的目录（推荐 / 备用路径，丝毫不写死 C 盘）。</summary>
        static string FirstWritable(IEnumerable<string> cands)
        {
            foreach (string c in cands)
            {
                // Blank entries are skipped, for example an empty environment value.
                if (string.IsNullOrWhiteSpace(c)) continue;
                try
                {
                    // GetFullPath resolves a relative candidate against the current directory, so
                    // the cached result is always absolute.
                    string abs = Path.GetFullPath(c);
                    Directory.CreateDirectory(abs);
                    string probe = Path.Combine(abs, ".write-test");
                    // Creating the folder proves little on its own; writing and deleting a probe
                    // file confirms that files can actually be created there. Any failure moves on
                    // to the next candidate.
                    File.WriteAllText(probe, "1"); File.Delete(probe);
                    return abs;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Serializes writers from the UI thread and background threads so appended lines do not
        /// interleave.
        /// </summary>
        static readonly object _logLock = new object();

        public static string LogFile() { return Path.Combine(DataDir(), "shell.log"); }

        public static void Log(string msg)
        {
            try
            {
                lock (_logLock)
                {
                    string f = LogFile();
                    // Once the log passes 512 * 1024 = 524288 bytes it is deleted outright and
                    // restarted, with no backup kept.
                    if (File.Exists(f) && new FileInfo(f).Length > 512 * 1024) File.Delete(f);
                    // Each line is a local timestamp, two spaces, then the message. All errors are
                    // swallowed, so logging never throws into a caller or an exception handler.
                    File.AppendAllText(f,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>从命令行读取指定开关的值，如 --web=http://...</summary>
        public static string Arg(string[] args, string name)
        {
            if (args == null) return null;
            // Example: Arg(args, "manifest") with "--MANIFEST=x" returns "x". The first match
            // wins, and a bare "--manifest" without "=" does not match.
            string prefix = "--" + name + "=";
            foreach (var a in args)
                if (a != null && a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return a.Substring(prefix.Length);
            return null;
        }

        public static bool HasArg(string[] args, string name)
        {
            if (args == null) return false;
            // Only an exact, case-insensitive match counts, so "--name=value" is not seen as the
            // flag "--name".
            string flag = "--" + name;
            foreach (var a in args)
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>使用 exe 内嵌的应用图标。</summary>
        public static Icon LoadIcon()
        {
            // Returns null on failure, so callers must cope with having no icon.
            try
            {
                // 直接读 exe 内嵌图标（最稳，免去纳入 csc 的 manifest 资源）
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { return null; }
        }

        // ============================================================
        // 通用小工具
        // ============================================================

        /// <summary>返回下载目录里不冲突的完整路径（name 重名时自动加 " (2)" 之类的序号）。</summary>
        public static string UniquePath(string dir, string name)
        {
            // Only existing files are checked against the sanitized name.
            string safe = Sanitize(name);
            string full = Path.Combine(dir, safe);
            if (!File.Exists(full)) return full;

            // Only the last extension is split off. Example: "report.tar.gz" yields base
            // "report.tar", so the first alternative is "report.tar (2).gz".
            string ext = Path.GetExtension(safe);
            string baseName = safe.Substring(0, safe.Length - ext.Length);
            // Tries suffixes (2) through (998) in order and returns the first name not already in
            // use.
            for (int i = 2; i < 999; i++)
            {
                string cand = Path.Combine(dir, baseName + " (" + i + ")" + ext);
                if (!File.Exists(cand)) return cand;
            }
            // 真到极端则再加时间戳，确保绝不覆盖
            return Path.Combine(dir, DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + safe);
        }

        public static string Sanitize(string name)
        {
            // A null or blank name becomes "download_" plus the current tick count.
            if (string.IsNullOrWhiteSpace(name)) return "download_" + DateTime.Now.Ticks;
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Characters below 32 and the characters Windows forbids in file names are each
                // replaced by '_'.
                if (c < 32 || c == '\\' || c == '/' || c == ':' || c == '*' ||
                    c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                    sb.Append('_');
                else
                    sb.Append(c);
            }
            // Example: " a:b. " becomes " a_b. ", then "a_b." after Trim, then "a_b" after
            // dropping trailing dots. A name of only dots ends up empty and falls back to the
            // generated name.
            string s = sb.ToString().Trim().TrimEnd('.');
            return s.Length == 0 ? ("download_" + DateTime.Now.Ticks) : s;
        }

        /// <summary>
        /// 智能打开应用内下载的文件。按顺序：
        ///   1. 系统默认关联
        ///   2. 自动探测本机 WPS /
        ///      Microsoft Office
        ///      <see cref="FindOfficeExe"/> 探测逻辑说明见该方法注释
        ///   3. rundll32 OpenAs_RunDLL 弹「打开方式」
        ///   4. explorer /select（最终兜底，至少在资源管理器定位到文件）
        /// </summary>
        public static bool OpenFileSmart(string path)
        {
            // Returns false without trying anything when the path is blank or the file is missing.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            // Lower-casing the extension lets FindOfficeExe compare it with plain equality.
            string ext = Path.GetExtension(path).ToLowerInvariant();

            // ① 先试系统关联
            try
            {
                // UseShellExecute is what makes the file's own association apply; Process.Start
                // throws when no program is registered, which leads to the next step. Each step
                // returns true as soon as a process starts and does not wait for it.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                Log("已用系统关联程序打开 " + Path.GetFileName(path));
                return true;
            }
            catch (Exception exSys)
            {
                Log("系统关联打开失败: " + exSys.Message);
            }

            // ② 探测 WPS / Office（可变路径见 <see cref="FindOfficeExe"/>）
            string officeExe = FindOfficeExe(ext);
            if (!string.IsNullOrEmpty(officeExe))
            {
                try
                {
                    // The path is quoted so spaces survive as one argument, and the program is
                    // started directly rather than through the shell.
                    Process.Start(new ProcessStartInfo(officeExe, "\"" + path + "\"") { UseShellExecute = false });
                    Log("已用 " + Path.GetFileName(officeExe) + " 打开 " + Path.GetFileName(path));
                    return true;
                }
                catch (Exception exOffice)
                {
                    Log("用 " + officeExe + " 打开失败: " + exOffice.Message);
                }
            }

            // ③ 弹「打开方式」
            try
            {
                // Asks Windows to show its "Open with" dialog for the file, with no console window
                // of its own.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "rundll32.exe",
                    Arguments = "shell32.dll,OpenAs_RunDLL \"" + path + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                Log("系统无关联，已弹出「打开方式」");
                return true;
            }
            catch (Exception exOpenAs)
            {
                Log("弹打开方式失败: " + exOpenAs.Message);
            }

            // ④ 兜底：定位到文件
            try
            {
                // The quoted path after /select, makes Explorer open the containing folder with
                // the file highlighted.
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
                Log("已定位到文件所在文件夹");
                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// 自动探测本机 Office 兼容程序：
        ///   ① HKCU + HKLM 的 <c>App Paths</c> 注册表（先 WPS 各组件，再 Microsoft Office 的 WINWORD / EXCEL / POWERPNT）；
        ///   ② 卸载表里 <c>DisplayName</c> 含 &quot;WPS&quot; 的项 ⇒ <c>InstallLocation/office6</c>（含其子目录）；
        ///   ③ C–F 盘常见安装目录下 <c>WPS Office</c> 根目录（含其子目录）找 <c>office6</c> 中的程序。
        /// </summary>
        private static string FindOfficeExe(string ext)
        {
            bool isWord = ext == ".doc" || ext == ".docx" || ext == ".rtf";
            bool isExcel = ext == ".xls" || ext == ".xlsx" || ext == ".csv";
            bool isPdf = ext == ".pdf";
            bool isPpt = ext == ".ppt" || ext == ".pptx";

            // Any other extension returns null at once, so OpenFileSmart goes straight to the
            // "Open with" dialog.
            if (!isWord && !isExcel && !isPdf && !isPpt) return null;

            // 1) App Paths 注册表
            var names = new List<string>();
            // WPS program names are queued before the Microsoft Office ones, so WPS wins when both
            // are registered. PDF has no Office entry in the list.
            if (isWord) names.Add("wps.exe");
            if (isExcel) names.Add("et.exe");
            if (isPdf) names.Add("wpspdf.exe");
            if (isPpt) names.Add("wpp.exe");
            // 兜底 Office
            if (isWord) names.Add("WINWORD.EXE");
            if (isExcel) names.Add("EXCEL.EXE");
            if (isPpt) names.Add("POWERPNT.EXE");

            foreach (string exe in names)
            {
                // ReadAppPath already checks that the file exists; the second check is repeated
                // here.
                string ap = ReadAppPath(exe);
                if (!string.IsNullOrEmpty(ap) && SafeExists(ap)) return ap;
            }

            // 2) 卸载表里把 WPS 装在哪
            foreach (string installDir in ReadWpsInstallLocations())
            {
                var roots = new List<string>();
                // Each install folder is searched at installDir\office6 and at office6 inside each
                // of its immediate subfolders.
                roots.Add(Path.Combine(installDir, "office6"));
                try
                {
                    foreach (string d in Directory.GetDirectories(installDir))
                    {
                        string office6 = Path.Combine(d, "office6");
                        if (Directory.Exists(office6)) roots.Add(office6);
                    }
                }
                catch { }
                foreach (string r in roots)
                {
                    // Steps 2 and 3 look only for WPS programs, chosen by the same extension flags
                    // as above.
                    string cand = Path.Combine(r, isWord ? "wps.exe" : isExcel ? "et.exe" : isPdf ? "wpspdf.exe" : "wpp.exe");
                    if (SafeExists(cand)) return cand;
                }
            }

            // 3) 常见盘符兜底
            var drives = new List<string>();
            // Only drives C through F are searched.
            foreach (string letter in new[] { "C", "D", "E", "F" })
                drives.Add(letter + ":\\");
            // 4 drives × 5 folders × 2 product folders gives 40 install roots. Each root adds its
            // direct office6 path, plus one path per subfolder it actually has. The full list is
            // built before any file is checked.
            var fallbacks = new List<string>();
            foreach (string drive in drives)
            {
                foreach (string pf in new[] { drive + "Program Files",
                                              drive + "Program Files (x86)",
                                              drive + "软件安装",
                                              drive + "Programs",
                                              drive + "Apps" })
                {
                    foreach (string prod in new[] { "WPS Office", @"Kingsoft\WPS Office" })
                    {
                        string installRoot = Path.Combine(pf, prod);
                        fallbacks.Add(Path.Combine(installRoot, "office6",
                            isWord ? "wps.exe" : isExcel ? "et.exe" : isPdf ? "wpspdf.exe" : "wpp.exe"));
                        try
                        {
                            // A root that does not exist throws here, and the empty catch just
                            // skips its subfolders.
                            foreach (string sub in Directory.GetDirectories(installRoot))
                            {
                                fallbacks.Add(Path.Combine(sub, "office6",
                                    isWord ? "wps.exe" : isExcel ? "et.exe" : isPdf ? "wpspdf.exe" : "wpp.exe"));
                            }
                        }
                        catch { }
                    }
                }
            }
            // The first existing path in build order wins: drive C before D, and Program Files
            // before the other folders.
            foreach (string fb in fallbacks)
                if (SafeExists(fb)) return fb;

            return null;
        }

        /// <summary>读 <c>App Paths</c> 注册表。先 HKCU 再 HKLM，各自含 32 位镜像。</summary>
        private static string ReadAppPath(string exeName)
        {
            // Lookup order is HKCU native, HKCU WOW6432Node, HKLM native, then HKLM WOW6432Node.
            foreach (string hive in new[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" })
            {
                foreach (string mirror in new[] { "", @"WOW6432Node\" })
                {
                    string key = hive + @"\SOFTWARE\" + mirror +
                                 @"Microsoft\Windows\CurrentVersion\App Paths\" + exeName;
                    try
                    {
                        // The empty value name reads the key's default value, where App Paths
                        // stores the program path. GetValue returns null when the key does not
                        // exist.
                        string v = Microsoft.Win32.Registry.GetValue(key, "", null) as string;
                        if (!string.IsNullOrEmpty(v))
                        {
                            // Surrounding quotes are stripped before the existence check, and only
                            // a path to an existing file is returned.
                            v = v.Trim().Trim('"');
                            if (SafeExists(v)) return v;
                        }
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// 扫描 Uninstall 表，把「DisplayName 含 WPS」的项的安装目录全部返回。
        /// 64 位 / 32 位 + 机器 / 当前用户，都扫一遍，能把任意位置安装都翻出来。
        /// </summary>
        private static List<string> ReadWpsInstallLocations()
        {
            var paths = new List<string>();
            // Scan order is HKLM 64-bit, HKLM 32-bit, HKCU 64-bit, then HKCU 32-bit, and results
            // keep that order.
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
            {
                foreach (var view in new[]
                {
                    Microsoft.Win32.RegistryView.Registry64,
                    Microsoft.Win32.RegistryView.Registry32,
                })
                {
                    try
                    {
                        using (var b = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                        using (var un = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            // This continue moves on to the next registry view.
                            if (un == null) continue;
                            foreach (var sub in un.GetSubKeyNames())
                            {
                                try
                                {
                                    using (var item = un.OpenSubKey(sub))
                                    {
                                        if (item == null) continue;
                                        string name = item.GetValue("DisplayName") as string;
                                        if (string.IsNullOrEmpty(name)) continue;
                                        // Keeps only entries whose DisplayName contains "WPS" in
                                        // any letter case.
                                        if (name.IndexOf("WPS", StringComparison.OrdinalIgnoreCase) < 0) continue;

                                        string loc = item.GetValue("InstallLocation") as string;
                                        if (string.IsNullOrEmpty(loc))
                                        {
                                            string us = item.GetValue("UninstallString") as string;
                                            if (!string.IsNullOrEmpty(us))
                                            {
                                                us = us.Trim().Trim('"');
                                                int idx = us.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                                                if (idx > 0) loc = Path.GetDirectoryName(us.Substring(0, idx + 4));
                                            }
                                        }
                                        if (string.IsNullOrEmpty(loc)) continue;

                                        loc = loc.Trim().Trim('"');
                                        // Duplicates are removed with exact, case-sensitive string
                                        // comparison, so paths that differ only in case are both
                                        // kept.
                                        if (!paths.Contains(loc)) paths.Add(loc);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            return paths;
        }

        /// <summary>文件可访问（不抛异常）。</summary>
        private static bool SafeExists(string path)
        {
            // Returns false for an empty path and for any error, never throwing.
            try { return !string.IsNullOrEmpty(path) && File.Exists(path); }
            catch { return false; }
        }
    }
}
