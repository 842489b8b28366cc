// 替身（stand-in）：Microsoft.Web.WebView2.Core 的最小替代，只含 src/ 调用的成员。
// Edge WebView2 运行库只能在 Windows 上跑；这里没有浏览器内核，页面由 Page* 成员扮演。
// Windows 上的构建用真包 Microsoft.Web.WebView2。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Imitates the WebView2 core with no browser engine: Navigate only records the address and
    /// raises events, injected scripts and host-to-page messages are kept in lists, and the Page
    /// members raise page-side events on demand.
    /// </summary>
    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
    }

    public enum CoreWebView2PermissionKind
    {
        Microphone = 1,
        Camera = 2,
        ClipboardRead = 6,
    }

    public enum CoreWebView2PermissionState
    {
        Default = 0,
        Allow = 1,
    }

    public enum CoreWebView2CapturePreviewImageFormat
    {
        Png = 0,
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language,
            string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount)
        {
        }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores all its arguments and returns an environment at once, whereas the real call
        /// depends on an installed WebView2 runtime and fails when none is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
        public string ResultFilePath { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    /// <summary>浏览器核心的替身：记住当前地址、注入的脚本和发给页面的消息，由 Page* 成员扮演页面。</summary>
    public class CoreWebView2
    {
        private readonly Control _view;
        private readonly List<string> _scripts = new List<string>();
        private readonly List<string> _toPage = new List<string>();

        internal CoreWebView2(Control view) { _view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool IsDefaultDownloadDialogOpen { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>导航：先发 NavigationStarting，换地址重绘，返回后再在界面线程上发 NavigationCompleted。</summary>
        public void Navigate(string uri)
        {
            // NavigationStarting is raised synchronously and Source changes at once with nothing
            // loaded, whereas in the real control navigation runs asynchronously and its events
            // arrive later.
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { Uri = uri });
            Source = uri;
            _view.Invalidate();
            _view.BeginInvoke(new Action(() =>
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // Scripts are only stored for PageScripts and never run, unlike the real control,
            // which runs them in each new document.
            _scripts.Add(javaScript);
            return Task.FromResult("script-" + _scripts.Count);
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            // Answers "{}" for any method without running it, where the real call executes the
            // DevTools Protocol method.
            return Task.FromResult("{}");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            _toPage.Add(webMessageAsJson);
        }

        public void OpenDefaultDownloadDialog() { IsDefaultDownloadDialogOpen = true; }

        public void CloseDefaultDownloadDialog() { IsDefaultDownloadDialogOpen = false; }

        /// <summary>把控件画成 PNG 写进流。</summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            // Ignores imageFormat and draws the host control rather than rendered page content.
            using (var bmp = new Bitmap(Math.Max(1, _view.Width), Math.Max(1, _view.Height)))
            {
                _view.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                bmp.Save(imageStream, ImageFormat.Png);
            }
            return Task.FromResult(0);
        }

        // ---- 以下是替身自己的成员：扮演页面 ----

        /// <summary>注入到每个文档的脚本。</summary>
        public IList<string> PageScripts { get { return _scripts.AsReadOnly(); } }

        /// <summary>页面 postMessage：以当前地址为来源发 WebMessageReceived。</summary>
        public void PagePostMessage(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json });
        }

        /// <summary>取走宿主发给页面的消息。</summary>
        public string[] PageTakeMessages()
        {
            string[] all = _toPage.ToArray();
            _toPage.Clear();
            return all;
        }

        /// <summary>页面开始下载：发 DownloadStarting，没被取消就把 uri 取到处理器留下的路径。</summary>
        public void PageStartDownload(string uri)
        {
            string name = Path.GetFileName(new Uri(uri).LocalPath);
            var op = new CoreWebView2DownloadOperation { Uri = uri, ResultFilePath = Path.Combine(Path.GetTempPath(), name) };
            var e = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = op, ResultFilePath = op.ResultFilePath };
            DownloadStarting?.Invoke(this, e);
            if (e.Cancel) return;
            op.ResultFilePath = e.ResultFilePath;
            using (var wc = new WebClient()) wc.DownloadFile(uri, op.ResultFilePath);
        }

        /// <summary>页面打开新窗口：发 NewWindowRequested，返回是否被宿主接手。</summary>
        public bool PageOpenWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        /// <summary>浏览器进程出错：发 ProcessFailed。</summary>
        public void PageProcessFailed(CoreWebView2ProcessFailedKind kind)
        {
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
        }

        /// <summary>地址为 uri 的页面或框架申请权限：发 PermissionRequested，返回处理器给的状态。</summary>
        public CoreWebView2PermissionState PageRequestPermission(string uri, CoreWebView2PermissionKind kind)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs { Uri = uri, PermissionKind = kind };
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }
    }
}
