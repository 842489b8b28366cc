/*
 * Main window hosting the web app in a WebView2. The constructor reads the url, manifest, shot,
 * devtools and dldir arguments, loads Settings, restores the saved bounds and defers all WebView
 * work to BootAsync on Load. BootAsync configures the core, wires Bridge and Downloads, navigates
 * to the home page and starts a delayed update check; if startup fails, it can install the runtime
 * and relaunch. Update checks and installs run off the UI thread and return through BeginInvoke or
 * a DoEvents wait loop. Shot mode takes one screenshot, then closes and skips update checks.
 * OnFormClosing writes the window bounds back to Settings.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValbeRia
{
    public class MainForm : Form
    {
        /// <summary>
        /// Kept so RestartSelf can relaunch with the same arguments.
        /// </summary>
        private readonly string[] _args;
        private readonly string _home;
        private readonly string _manifestUrl;
        private readonly string _shotPath;
        private readonly bool _devtools;
        private readonly Settings _st;
        private WebView2 _web;
        private CoreWebView2 _core;
        private Downloads _downloads;
        /// <summary>
        /// Ensures only the first completed navigation triggers the screenshot.
        /// </summary>
        private bool _shotDone;
        /// <summary>
        /// Blocks overlapping manual checks; set on the UI thread and cleared inside the
        /// BeginInvoke callback.
        /// </summary>
        private bool _manualChecking;
        private Bridge _bridge;

        public MainForm(string[] args)
        {
            _args = args ?? new string[0];
            _home = Shell.Arg(args, "url") ?? "https://portal.example";
            _manifestUrl = Shell.Arg(args, "manifest") ?? "https://portal.example/download/app-version.json";
            _shotPath = Shell.Arg(args, "shot");
            _devtools = Shell.HasArg(args, "devtools");

            _st = Settings.Load();
            string dir = Shell.Arg(args, "dldir");
            // A dldir argument is saved to settings, so it also applies to later runs started
            // without it.
            if (!string.IsNullOrWhiteSpace(dir)) { _st.DownloadDir = dir; _st.Save(); }

            Text = "工程自动化管理";
            Icon = Shell.LoadIcon();
            MinimumSize = new Size(960, 600);
            // This size applies whenever ApplySavedBounds returns early.
            Width = _st.Width; Height = _st.Height;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(24, 24, 27);
            ApplySavedBounds();

            _downloads = new Downloads(_st);

            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);
            // BootAsync catches its own exceptions, so nothing escapes this async lambda.
            Load += async (s, e) => await BootAsync();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); }

        /// <summary>
        /// Saved bounds are used only if the size is at least 800x500, X and Y are not both 0, and
        /// the rectangle touches some screen's working area. Example: a window saved at X=-2000 on
        /// a monitor that is no longer attached touches no area, so the window opens centred at the
        /// saved size.
        /// </summary>
        private void ApplySavedBounds()
        {
            try
            {
                if (_st.Width < 800 || _st.Height < 500) return;
                Rectangle r = new Rectangle(_st.X, _st.Y, _st.Width, _st.Height);
                if (_st.X == 0 && _st.Y == 0) return;
                if (!Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r))) return;
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
                if (_st.Maximized) WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        private async Task BootAsync()
        {
            try
            {
                Shell.Log("启动 home=" + _home + " data=" + Shell.DataDir());
                Updater.CleanupStaleUpdaters();

                _web.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Shell.WebViewDir()
                };

                CoreWebView2Environment env = null;
                // With devtools, an environment with a remote debugging port is created over the
                // same user data folder. Otherwise env stays null and the control builds its own
                // from CreationProperties.
                if (_devtools)
                {
                    var options = new CoreWebView2EnvironmentOptions(
                        "--remote-debugging-port=9223",
                        null, null, false);
                    env = await CoreWebView2Environment.CreateAsync(null, Shell.WebViewDir(), options);
                }

                await _web.EnsureCoreWebView2Async(env);
                _core = _web.CoreWebView2;

                // Runs before the bridge is attached and before navigation, so bridge.js is
                // registered before the first document is created.
                await ConfigureAsync();

                // Bridge gets the home URL so it can reject messages from other sites; activate
                // and checkupdate map to the two callbacks.
                _bridge = new Bridge(_core, _downloads, BringToFrontWindow, ManualUpdateCheck, _home);
                _bridge.Attach();
                _downloads.Attach(_core);

                _core.NavigationCompleted += OnNavigationCompleted;
                _core.NavigationStarting += (o, e2) => Shell.Log("导航开始 " + e2.Uri);
                _core.Navigate(_home);

                StartUpdateCheck();
            }
            catch (Exception ex)
            {
                Shell.Log("WebView2 初始化失败: " + ex);
                // Shot mode closes without dialogs or runtime installation.
                if (!string.IsNullOrEmpty(_shotPath)) { Close(); return; }

                // Only when the runtime is missing: a successful install starts a new process, and
                // this one closes either way.
                if (!WebView2Runtime.IsInstalled())
                {
                    if (InstallRuntime())
                    {
                        RestartSelf();
                    }
                    Close();
                    return;
                }

                string detail = ex.Message;
                if (ex.InnerException != null) detail += "\n\n" + ex.InnerException.Message;
                MessageBox.Show("无法启动网页运行库（WebView2）。\n\n" + detail +
                    "\n\n这通常是因为这台电脑缺少 Microsoft Edge WebView2 运行库。",
                    "工程自动化管理", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// The dialog thread stays on a DoEvents loop until the worker ends. This keeps BusyForm
        /// painting and lets its queued SetStatus calls run. A null error means the install
        /// succeeded.
        /// </summary>
        private bool InstallRuntime()
        {
            var ask = MessageBox.Show(
                "这台电脑还缺少「Microsoft Edge WebView2 运行库」。\n\n" +
                "它是微软官方的组件，约 2 MB，装一次以后不用再装。\n\n" +
                "现在自动下载安装吗？",
                "首次运行需要安装组件", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (ask != DialogResult.OK) return false;

            string error = null;
            var busy = new BusyForm("正在安装运行库");
            busy.Show();
            var t = new System.Threading.Thread(() =>
            {
                // SetStatus is called from this worker thread, which is why BusyForm marshals its
                // updates.
                try { error = WebView2Runtime.DownloadAndInstall(busy.SetStatus); }
                catch (Exception ex) { error = ex.Message; }
            });
            t.IsBackground = true;
            t.Start();
            while (t.IsAlive) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            busy.Close();

            if (error != null)
            {
                MessageBox.Show("运行库安装失败：\n\n" + error + "\n\n可以手动下载安装后重试：\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        private void RestartSelf()
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath);
                foreach (string a in _args)
                    psi.Arguments += (psi.Arguments.Length > 0 ? " " : "") + "\"" + a + new string('\\', a.Length - a.TrimEnd('\\').Length) + "\"";
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex) { Shell.Log("重启失败: " + ex.Message); }
        }

        /// <summary>
        /// Skipped in shot mode. It waits 6 seconds on the thread pool, then prompts only for a
        /// newer version. The handle check comes first because BeginInvoke needs a window handle.
        /// </summary>
        private void StartUpdateCheck()
        {
            if (!string.IsNullOrEmpty(_shotPath)) return;
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(6000);
                    string err;
                    Updater.WinRelease rel = Updater.Check(_manifestUrl, out err);
                    if (rel == null) { Shell.Log("检查更新失败: " + err); return; }
                    if (!Updater.IsNewer(rel.version, Updater.CurrentVersion()))
                    {
                        Shell.Log("已是最新版本 " + Updater.CurrentVersion());
                        return;
                    }
                    Shell.Log("发现新版本 " + rel.version + "（当前 " + Updater.CurrentVersion() + "）");
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new Action(() => PromptUpdate(rel)));
                }
                catch (Exception ex) { Shell.Log("检查更新异常: " + ex.Message); }
            });
        }

        /// <summary>
        /// Reached through Bridge's "checkupdate". Unlike the startup check, the result is always
        /// pushed to the page, success or failure, before any prompt.
        /// </summary>
        private void ManualUpdateCheck()
        {
            if (_manualChecking) return;
            _manualChecking = true;
            Task.Run(() =>
            {
                string err = null;
                Updater.WinRelease rel = null;
                try { rel = Updater.Check(_manifestUrl, out err); }
                catch (Exception ex) { err = ex.Message; }

                if (IsDisposed || !IsHandleCreated) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        _manualChecking = false;

                        if (rel == null)
                        {
                            Shell.Log("手动检查更新失败: " + err);
                            // An empty error text is replaced with a generic network message, so
                            // the page always has text to show.
                            if (_bridge != null)
                                _bridge.PushUpdateResult(new System.Collections.Generic.Dictionary<string, object>
                                {
                                    { "ok", false },
                                    { "error", string.IsNullOrEmpty(err) ? "网络不可用或服务器未响应" : err }
                                });
                            return;
                        }

                        // Computed once so the page result and the prompt decision agree.
                        bool hasUpdate = Updater.IsNewer(rel.version, Updater.CurrentVersion());

                        if (_bridge != null)
                            _bridge.PushUpdateResult(new System.Collections.Generic.Dictionary<string, object>
                            {
                                { "ok", true },
                                { "hasUpdate", hasUpdate },
                                { "version", rel.version },
                                { "current", Updater.CurrentVersion() },
                                { "size", Updater.HumanSize(rel.size) },
                                { "notes", rel.notes ?? "" }
                            });

                        if (hasUpdate)
                        {
                            PromptUpdate(rel);
                        }
                        else
                        {
                            Shell.Log("手动检查：已是最新 " + Updater.CurrentVersion());
                        }
                    }));
                }
                catch (Exception ex) { Shell.Log("手动检查更新回调失败: " + ex.Message); }
            });
        }

        /// <summary>
        /// A forced release gets an OK-only dialog, so it cannot be declined. Otherwise Cancel
        /// returns before anything downloads. The download runs on a worker thread while this
        /// thread pumps messages, the same way InstallRuntime waits.
        /// </summary>
        private void PromptUpdate(Updater.WinRelease rel)
        {
            if (IsDisposed) return;
            string msg = "发现新版本 " + rel.version + "（当前 " + Updater.CurrentVersion() + "）";
            if (!string.IsNullOrWhiteSpace(rel.notes)) msg += "\n\n" + rel.notes;
            msg += "\n\n更新包 " + Updater.HumanSize(rel.size) + "，装完会自动重新打开，已录入的数据不受影响。";
            if (rel.force) msg += "\n\n这个版本不更新将无法继续使用，点「确定」立即更新。";
            else msg += "\n\n现在更新吗？";

            if (rel.force)
                MessageBox.Show(this, msg, "必须更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (MessageBox.Show(this, msg, "软件更新",
                     MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                return;

            string zip = null, err = null;
            var busy = new BusyForm("正在更新客户端");
            busy.Show();
            var t = new System.Threading.Thread(() =>
            {
                // Percent is always shown; received and total sizes are added only when the total
                // is known, that is, above 0.
                zip = Updater.Download(rel, _manifestUrl, (pct, got, total) =>
                    busy.SetStatus("正在下载更新 " + pct + "%" + (total > 0 ? "（" + Updater.HumanSize(got) + " / " + Updater.HumanSize(total) + "）" : "")), out err);
            });
            t.IsBackground = true;
            t.Start();
            while (t.IsAlive) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            busy.Close();

            if (zip == null)
            {
                MessageBox.Show(this, "更新下载失败：\n\n" + err, "更新失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // On success the window closes so the updater can replace the files.
            if (Updater.ApplyAndRestart(zip, out err))
            {
                Shell.Log("交给更新器，主进程退出");
                Close();
            }
            else
            {
                MessageBox.Show(this, "准备更新失败：\n\n" + err, "更新失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private async Task ConfigureAsync()
        {
            CoreWebView2Settings s = _core.Settings;
            try
            {
                // The desktop token is appended only when absent, so the UserAgent never carries
                // it twice.
                string ua = s.UserAgent ?? "";
                if (ua.IndexOf("ValbeRiaDesktop", StringComparison.OrdinalIgnoreCase) < 0)
                    s.UserAgent = ua + " ValbeRiaDesktop/1.3.0";
            }
            catch (Exception ex) { Shell.Log("设置 UA 失败: " + ex.Message); }

            try
            {
                // Context menus and DevTools follow the devtools flag; the other browser features
                // are off for every run.
                s.AreDefaultContextMenusEnabled = _devtools;
                s.AreDevToolsEnabled = _devtools;
                s.IsStatusBarEnabled = false;
                s.IsSwipeNavigationEnabled = false;
                s.IsGeneralAutofillEnabled = false;
                s.IsPasswordAutosaveEnabled = false;
                s.IsPinchZoomEnabled = false;
            }
            catch { }

            try
            {
                // Network.enable is sent before setCacheDisabled. A failure is logged and does not
                // stop startup.
                await _core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                await _core.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}");
                Shell.Log("已禁用 WebView2 HTTP 缓存（保证网页改动能立刻生效）");
            }
            catch (Exception ex) { Shell.Log("禁用缓存失败（不影响使用）: " + ex.Message); }

            _core.NewWindowRequested += OnNewWindow;
            _core.PermissionRequested += OnPermission;
            _core.ProcessFailed += (o, e) =>
            {
                Shell.Log("渲染进程异常: " + e.ProcessFailedKind);
                try
                {
                    // Only an exit of the browser process shows a dialog; other failure kinds are
                    // just logged.
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                        MessageBox.Show("浏览器进程已退出，程序需要重启。", "工程自动化管理");
                }
                catch { }
            };

            // ReadResource throws if bridge.js is not embedded, which fails BootAsync and shows
            // its error path.
            string bridgeJs = ReadResource("bridge.js");
            await _core.AddScriptToExecuteOnDocumentCreatedAsync(bridgeJs);
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends in "." plus the given name, ignoring
        /// case; "ValbeRia.bridge.js" matches "bridge.js". The error lists every resource name to
        /// help diagnose a mismatch.
        /// </summary>
        private static string ReadResource(string name)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string full = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            if (full == null) throw new InvalidOperationException("缺少内嵌资源 " + name +
                "（现有: " + string.Join(", ", asm.GetManifestResourceNames()) + "）");
            using (Stream st = asm.GetManifestResourceStream(full))
            {
                if (st == null) throw new InvalidOperationException("无法读取内嵌资源 " + full);
                using (StreamReader sr = new StreamReader(st, Encoding.UTF8)) return sr.ReadToEnd();
            }
        }

        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            try
            {
                // Handled is set first, so no popup window opens even if the rest throws.
                // Non-http(s) URIs are dropped.
                e.Handled = true;
                string uri = e.Uri ?? "";
                if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    bool same = false;
                    try
                    {
                        Uri u = new Uri(uri), home = new Uri(_home);
                        // Only hosts are compared. If either URI fails to parse, same stays false
                        // and the link goes to the default browser.
                        same = string.Equals(u.Host, home.Host, StringComparison.OrdinalIgnoreCase);
                    }
                    catch { }
                    if (same) _core.Navigate(uri);
                    else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
                }
            }
            catch (Exception ex) { Shell.Log("处理新窗口失败: " + ex.Message); }
        }

        /// <summary>
        /// Microphone, camera and clipboard read are allowed only for the home scheme, host and
        /// port. Everything else gets Default, which leaves the choice to WebView2. An unparseable
        /// URI throws, and the state is left unchanged.
        /// </summary>
        private void OnPermission(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            try
            {
                var kind = e.PermissionKind;
                bool fromHome = Uri.Compare(new Uri(e.Uri), new Uri(_home), UriComponents.SchemeAndServer,
                    UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
                if (fromHome && (kind == CoreWebView2PermissionKind.Microphone ||
                    kind == CoreWebView2PermissionKind.Camera ||
                    kind == CoreWebView2PermissionKind.ClipboardRead))
                    e.State = CoreWebView2PermissionState.Allow;
                else
                    e.State = CoreWebView2PermissionState.Default;
            }
            catch { }
        }

        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Acts only in shot mode and only once; later navigations return here.
            if (string.IsNullOrEmpty(_shotPath) || _shotDone) return;
            _shotDone = true;
            try
            {
                // Gives the page 3 seconds to render before the PNG capture.
                await Task.Delay(3000);
                using (var fs = File.Create(_shotPath))
                    await _core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                Shell.Log("已截图 " + _shotPath);
            }
            catch (Exception ex) { Shell.Log("截图失败: " + ex.Message); }
            // Closes whether or not the capture worked, so shot mode always ends.
            Close();
        }

        /// <summary>
        /// Called through Bridge's "activate". A minimised window is restored first, because
        /// Activate alone would not show it.
        /// </summary>
        private void BringToFrontWindow()
        {
            try
            {
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                Show();
                Activate();
                BringToFront();
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                // When the window is maximised or minimised, RestoreBounds supplies the
                // normal-state rectangle, so the restored size is what gets saved. The 800x500
                // minimum matches ApplySavedBounds.
                Rectangle b = (WindowState == FormWindowState.Normal) ? Bounds : RestoreBounds;
                if (b.Width >= 800 && b.Height >= 500)
                {
                    _st.X = b.X; _st.Y = b.Y; _st.Width = b.Width; _st.Height = b.Height;
                    _st.Maximized = WindowState == FormWindowState.Maximized;
                    _st.Save();
                }
            }
            catch { }
            base.OnFormClosing(e);
        }
    }
}
