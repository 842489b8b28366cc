/*
 * Shared test plumbing: a local HTTP server for manifests and packages, one STA thread on which
 * every MainForm runs, and a helper that moves Shell's data folder into a temporary directory.
 * Window.Run queues the form onto that thread and blocks the test thread until the window closes.
 * Page actions run from the Shown handler, so Call and PumpUntil execute on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// 主窗口、数据目录和日志是整个进程共用的：测试一个接一个跑。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValbeRia.Tests
{
    /// <summary>测试用的静态 HTTP 服务：127.0.0.1 的空闲端口上按路径回内容，其余 404。</summary>
    internal sealed class StaticServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        public StaticServer()
        {
            // The prefix ends in '/', as HttpListener requires, and this also lets Put simply
            // append relative paths to Root.
            Root = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            Task.Run(() => Serve());
        }

        public string Root { get; private set; }

        /// <summary>没有服务在听的地址。</summary>
        public static string Unserved { get { return "http://127.0.0.1:" + FreePort() + "/app-version.json"; } }

        public string Put(string path, byte[] body)
        {
            // Keys get a leading '/' to match Request.Url.AbsolutePath in Serve, so
            // Put("m/a.json") is served at /m/a.json; the lock is needed because Serve reads the
            // map from a thread-pool thread.
            lock (_files) _files["/" + path] = body;
            return Root + path;
        }

        public string Put(string path, string text) { return Put(path, Encoding.UTF8.GetBytes(text)); }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port, and the probe is stopped again so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which is what ends this
                // loop.
                try { ctx = _listener.GetContext(); }
                catch { return; }
                byte[] body;
                lock (_files) _files.TryGetValue(ctx.Request.Url.AbsolutePath, out body);
                // An unknown path gets a 404 with an empty body.
                ctx.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() { _listener.Close(); }
    }

    /// <summary>像 Program 那样建主窗口并跑消息循环；page 在窗口显示后于界面线程上扮演页面，然后关窗。</summary>
    internal static class Window
    {
        // Mono 的 WinForms 同步上下文只认第一条界面线程，所以所有窗口都在这一条线程上跑。
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var queue = new BlockingCollection<Action>();
            // The thread runs queued actions one at a time for as long as the process lives, and
            // being a background thread it does not keep the process alive.
            var thread = new Thread(() => { foreach (Action work in queue.GetConsumingEnumerable()) work(); });
            thread.IsBackground = true;
            // WinForms needs an STA thread for the form and its message loop.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        public static CoreWebView2 Run(string[] args, Action<CoreWebView2> page = null)
        {
            CoreWebView2 core = null;
            Exception error = null;
            var closed = new ManualResetEventSlim();
            // Any exception on the UI thread is stored in error and rethrown on the test thread
            // with its original stack.
            UiThread.Add(() =>
            {
                try
                {
                    var form = new MainForm(args);
                    form.Shown += (s, e) =>
                    {
                        // The WebView2 is taken to be the form's first control.
                        core = ((WebView2)form.Controls[0]).CoreWebView2;
                        if (page == null) return;
                        // A failing page action is recorded but the form is still closed, so
                        // Application.Run returns and Run does not hang.
                        try { page(core); }
                        catch (Exception ex) { error = ex; }
                        form.Close();
                    };
                    Application.Run(form);
                }
                catch (Exception ex) { error = ex; }
                // This is set after both success and failure, so the wait below always ends once
                // the window closes.
                closed.Set();
            });
            Assert.True(closed.Wait(60000), "主窗口没有关闭");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return core;
        }

        /// <summary>让界面线程处理消息，直到 done 成立（最多 20 秒）。</summary>
        public static void PumpUntil(Func<bool> done)
        {
            // done() is checked again after the loop, so a condition that becomes true at the
            // deadline still passes.
            var until = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "等待超时");
        }

        /// <summary>页面调一次桥接方法，返回宿主的回复（没有回复时为 null）。</summary>
        public static Dictionary<string, object> Call(CoreWebView2 core, string method, params object[] args)
        {
            var json = new JavaScriptSerializer();
            // The message is {"__rpc":7,"method":...,"args":[...]}. Because PagePostMessage raises
            // WebMessageReceived synchronously, any reply the host posts during that handler is
            // already queued. PageTakeMessages then empties the queue, and only the first message
            // is read.
            core.PagePostMessage(json.Serialize(new Dictionary<string, object>
            {
                { "__rpc", 7 }, { "method", method }, { "args", args }
            }));
            string[] replies = core.PageTakeMessages();
            return replies.Length == 0 ? null : json.Deserialize<Dictionary<string, object>>(replies[0]);
        }
    }

    internal static class Temp
    {
        /// <summary>Shell 的数据目录本在 exe 旁，而测试宿主的 exe 在 SDK 里：换成临时目录。</summary>
        public static void UseDataDir()
        {
            // The private static _dataDir is set only while it is still null, so the first test
            // class to run fixes one temporary data folder for the whole process.
            FieldInfo cached = typeof(Shell).GetField("_dataDir", BindingFlags.NonPublic | BindingFlags.Static);
            if (cached.GetValue(null) == null) cached.SetValue(null, Dir());
        }

        public static string Dir()
        {
            // A new GUID folder on every call gives each caller an empty directory of its own.
            string d = Path.Combine(Path.GetTempPath(), "valberia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
