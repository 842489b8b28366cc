/*
 * Chooses how the process runs from its command line, then starts the main window with at most one
 * copy running. The three update switches are checked first, in a fixed order that ignores where
 * they sit among the arguments. Each returns its own exit code without touching the
 * single-instance mutex. A normal launch holds a named mutex for the life of the window, and a
 * second launch instead brings the first copy's window forward and exits. Startup failures are
 * logged through Shell.Log and shown in a message box.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ValbeRia
{
    /// <summary>
    /// 应用入口：单实例守护 + 总异常捕获 + 更新模式分发。
    ///  - 更新模式：shell.exe --apply-update=<目录>
    ///  - 自检模式：shell.exe --check-update[ --manifest=<清单URL>]
    ///  - 静默更新：shell.exe --update-now
    ///  - 普通启动
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Named mutex shared by every copy of the shell; a second launch finds it already created
        /// and backs off.
        /// </summary>
        const string MutexName = "ValbeRia.Shell.SingleInstance.v2";

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [STAThread]
        static int Main(string[] args)
        {
            // ---- 自更新：独立应用模式（发生在普通启动之前）----
            if (args != null)
            {
                // --apply-update= wins over the other switches even when it appears after them in
                // args.
                foreach (var a in args)
                    if (a != null && a.StartsWith("--apply-update=", StringComparison.OrdinalIgnoreCase))
                        return Updater.RunApplyMode(args);

                foreach (var a in args)
                    if (a != null && a.StartsWith("--check-update", StringComparison.OrdinalIgnoreCase))
                    {
                        // The manifest location comes from a --manifest= value when one is given,
                        // otherwise from the built-in default.
                        Updater.DebugCheck(Shell.Arg(args, "manifest") ?? "https://updates.example/download/app-version.json");
                        return 0;
                    }

                foreach (var a in args)
                    if (a != null && a.StartsWith("--update-now", StringComparison.OrdinalIgnoreCase))
                        return Updater.RunSilentUpdate(args);
            }

            bool createdNew;
            // Passing true asks to own the mutex at once; createdNew comes back false when another
            // process created it first.
            using (var mutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    // 已运行：把现有窗口提到前台后退出
                    var hwnd = FindWindow(null, "工程自动化管理");
                    // If no window with that exact title is found, the second copy still exits
                    // with 0. Show command 9 is the Win32 SW_RESTORE command, which restores a
                    // minimized window.
                    if (hwnd != IntPtr.Zero)
                    { ShowWindow(hwnd, 9); SetForegroundWindow(hwnd); }
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // With ThreadException handled, an exception on the UI thread is logged and the
                // message loop keeps running instead of ending the app.
                Application.ThreadException += (s, e) => Shell.Log("UI 线程异常: " + (e.Exception?.ToString()));
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Shell.Log("未捕获异常: " + e.ExceptionObject?.ToString());

                try
                {
                    RunMainForm(args);
                    return 0;
                }
                catch (Exception ex)
                {
                    Shell.Log("启动失败: " + ex);
                    MessageBox.Show("程序启动失败。\n\n" + ex.Message, "工程自动化管理", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                finally
                {
                    // Keeps the mutex reachable until the form's message loop has ended, so later
                    // launches stay blocked for the whole session.
                    GC.KeepAlive(mutex);
                }
            }
        }

        /// <summary>
        /// 主窗口单独放在这里：Mono 编译 Main 时会加载 MainForm 的字段类型（WebView2），
        /// 旁边没有 WebView2 程序集的更新器副本就会在 Main 第一行之前失败。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RunMainForm(string[] args)
        {
            // Application.Run blocks until the main form closes. An exception from the MainForm
            // constructor propagates to Main's catch and gives exit code 1.
            Application.Run(new MainForm(args));
        }
    }
}
