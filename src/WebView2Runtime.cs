/*
 * Detects the WebView2 runtime and installs it when it is absent. IsInstalled first looks for a
 * version value under the runtime's client key in the machine and user registry hives. If none is
 * found, it looks for msedgewebview2.exe in a subfolder of the EdgeWebView folders under both
 * Program Files roots. DownloadAndInstall downloads the bootstrapper into the data folder's setup
 * directory, runs it silently and finishes by calling IsInstalled again, so success means the
 * runtime is detectable afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace ValbeRia
{
    /// <summary>
    /// 页面用的是 WebView2（Edge 内核），运行时是独立组件。
    /// Windows 11 一般自带，较早的 Windows 10 上可能没有，缺的时候下载安装。
    /// </summary>
    internal static class WebView2Runtime
    {
        // 常青版本引导程序，微软官方短链，约 2MB
        private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>
        /// The WOW6432Node and native forms of the same client key; both are opened through the
        /// 64-bit registry view.
        /// </summary>
        private static readonly string[] RegPaths = new string[]
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
        };

        public static bool IsInstalled()
        {
            // Two hives times two paths gives four lookups, and the first one with a usable pv
            // value returns true.
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (string path in RegPaths)
                {
                    try
                    {
                        using (RegistryKey k = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64)
                                                          .OpenSubKey(path))
                        {
                            if (k == null) continue;
                            string pv = k.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0") return true;
                        }
                    }
                    catch { }
                }

            // 注册表里没有时再看 EdgeWebView 的安装目录
            try
            {
                string[] roots = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                 @"Microsoft\EdgeWebView\Application"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                 @"Microsoft\EdgeWebView\Application"),
                };
                foreach (string root in roots)
                {
                    if (!Directory.Exists(root)) continue;
                    // Any subfolder holding msedgewebview2.exe is enough; its version is not
                    // checked.
                    foreach (string d in Directory.GetDirectories(root))
                        if (File.Exists(Path.Combine(d, "msedgewebview2.exe"))) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 下载常青引导程序到 数据目录\setup\ 并静默安装运行时，最多等 3 分钟。
        /// 成功返回 null，失败返回说明。
        /// </summary>
        public static string DownloadAndInstall(Action<string> progress)
        {
            string dir = Path.Combine(Shell.DataDir(), "setup");
            Directory.CreateDirectory(dir);
            // The name is fixed, so each run overwrites the previous download.
            string path = Path.Combine(dir, "MicrosoftEdgeWebview2Setup.exe");
            try
            {
                if (progress != null) progress("正在下载运行库（约 2 MB）…");
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "LorsaVia");
                    wc.DownloadFile(BootstrapperUrl, path);
                }
                // A file under 200 KB is treated as a failed download rather than run.
                if (!File.Exists(path) || new FileInfo(path).Length < 200 * 1024)
                    return "下载到的安装程序不完整，请检查网络后重试。";

                if (progress != null) progress("正在安装运行库，请稍候…");
                ProcessStartInfo psi = new ProcessStartInfo(path, "/silent /install");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process proc = Process.Start(psi))
                {
                    // 180000 ms is three minutes. On timeout the installer is left running and the
                    // message points to the file for a manual run.
                    if (proc != null && !proc.WaitForExit(180000))
                        return "安装超时。请手动运行：" + path;
                    if (proc != null && proc.ExitCode != 0)
                        return "安装程序返回错误码 " + proc.ExitCode
                               + "。可手动运行：" + path;
                }
                // null means the runtime is now detected; a clean exit code alone is not enough.
                return IsInstalled() ? null : "安装完成但未能检测到运行库，请重启电脑后重试。";
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
