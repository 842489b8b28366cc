/*
 * Relays requests from page script in a WebView2 to host actions and posts the answers back as
 * JSON. Attach hooks OnMessage to WebMessageReceived. OnMessage drops messages whose source does
 * not match the home URL, reads an envelope with an `__rpc` id, `method` and `args`, and hands the
 * method to Dispatch. Reply then posts either `result` or `err` under the same id.
 * PushUpdateResult is the one message not tied to a request. One JavaScriptSerializer and one
 * CoreWebView2 serve every path.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace ValbeRia
{
    internal class Bridge
    {
        /// <summary>
        /// Source of incoming messages and target of every reply; set once in the constructor and
        /// never replaced.
        /// </summary>
        private readonly CoreWebView2 _core;
        private readonly Downloads _downloads;
        /// <summary>
        /// Either callback may be null; Dispatch checks before calling and still returns true.
        /// </summary>
        private readonly Action _activate;
        private readonly Action _checkUpdate;
        /// <summary>
        /// Origin reference for IsFromHome; null or empty turns the origin check off.
        /// </summary>
        private readonly string _home;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// Chains with a null home, so bridges built this way accept messages from any source.
        /// </summary>
        public Bridge(CoreWebView2 core, Downloads downloads, Action activate, Action checkUpdate = null)
            : this(core, downloads, activate, checkUpdate, null)
        {
        }

        public Bridge(CoreWebView2 core, Downloads downloads, Action activate, Action checkUpdate, string home)
        {
            _core = core;
            _downloads = downloads;
            _activate = activate;
            _checkUpdate = checkUpdate;
            _home = home;
        }

        private bool IsFromHome(string source)
        {
            if (string.IsNullOrEmpty(_home)) return true;
            Uri src, home;
            if (!Uri.TryCreate(source ?? "", UriKind.Absolute, out src)) return false;
            if (!Uri.TryCreate(_home, UriKind.Absolute, out home)) return false;
            return string.Equals(src.Scheme, home.Scheme, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(src.Host, home.Host, StringComparison.OrdinalIgnoreCase);
        }

        public void Attach()
        {
            _core.WebMessageReceived += OnMessage;
        }

        /// <summary>
        /// The envelope carries `type` and no `__rpc`, so the page can tell it apart from RPC
        /// replies. Failures are only logged.
        /// </summary>
        public void PushUpdateResult(object result)
        {
            try
            {
                if (_core == null) return;
                var env = new Dictionary<string, object>
                {
                    { "type", "update-result" },
                    { "result", result }
                };
                _core.PostWebMessageAsJson(_json.Serialize(env));
            }
            catch (Exception ex) { Shell.Log("推送更新结果失败: " + ex.Message); }
        }

        /// <summary>
        /// Any failure before the RPC id is known is dropped or logged; after that, the page always
        /// gets a reply for its id.
        /// </summary>
        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw;
            try
            {
                // The origin is checked before the body is read, so foreign messages are never
                // parsed.
                if (!IsFromHome(e.Source))
                {
                    Shell.Log("忽略来自其他站点的网页消息: " + e.Source);
                    return;
                }
                raw = e.WebMessageAsJson;
            }
            catch { return; }

            // -1 means "no id parsed yet"; the catch below uses it to choose between an error
            // reply and a log line.
            int rpcId = -1;
            try
            {
                var env = _json.Deserialize<Dictionary<string, object>>(raw);
                // Messages without `__rpc` are ignored and get no reply.
                if (env == null || !env.ContainsKey("__rpc")) return;
                // A non-numeric id throws here while rpcId is still -1, so the error is logged,
                // not replied.
                rpcId = Convert.ToInt32(env["__rpc"]);
                var method = env.ContainsKey("method") ? Convert.ToString(env["method"]) : "";
                // Anything other than a JSON array for `args` becomes null, which Dispatch treats
                // as missing arguments.
                var list = env.ContainsKey("args") ? env["args"] as System.Collections.IList : null;
                var args = list == null ? null : new System.Collections.ArrayList(list).ToArray();

                // Exceptions from Dispatch, including an unknown method, reach the catch and are
                // returned as `err`.
                object result = Dispatch(method, args);
                Reply(rpcId, result, null);
            }
            catch (Exception ex)
            {
                if (rpcId >= 0) Reply(rpcId, null, ex.Message);
                else Shell.Log("桥接消息异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Method names match without regard to case, so "SaveAndOpen" and "saveandopen" hit the
        /// same branch. The returned value becomes the reply's `result`.
        /// </summary>
        private object Dispatch(string method, object[] args)
        {
            switch ((method ?? "").ToLowerInvariant())
            {
                case "activate":
                    if (_activate != null) _activate();
                    return true;

                case "saveandopen":
                    try
                    {
                        // The call needs args[0] as the file name and args[2] as base64 content.
                        // Fewer than three args, a blank name or empty content return false
                        // without an exception.
                        if (args == null || args.Length < 3) return false;
                        string name = Convert.ToString(args[0]);
                        string b64 = Convert.ToString(args[2]);
                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(b64)) return false;

                        string dir = _downloads.Dir;
                        // A failure here is ignored; the write below then throws and the branch
                        // returns false.
                        try { System.IO.Directory.CreateDirectory(dir); } catch { }
                        string path = Shell.UniquePath(dir, Shell.Sanitize(name));
                        // Invalid base64 throws FormatException, which the catch turns into false.
                        byte[] bytes = Convert.FromBase64String(b64);
                        System.IO.File.WriteAllBytes(path, bytes);
                        Shell.Log("网页文件已保存 -> " + path + " (" + bytes.Length + " 字节)");

                        // A failed open still returns true, because the file is already on disk.
                        if (!Shell.OpenFileSmart(path))
                            Shell.Log("自动打开失败（已保存，用户可手动打开）: " + path);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Shell.Log("保存并打开失败: " + ex.Message);
                        return false;
                    }

                case "opendir":
                    try
                    {
                        string dir = _downloads.Dir;
                        // Unlike saveandopen, a failure to create the folder ends in the catch and
                        // returns false.
                        System.IO.Directory.CreateDirectory(dir);
                        // The path is quoted so a folder with spaces reaches Explorer as one
                        // argument.
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Shell.Log("打开下载目录失败: " + ex.Message);
                        return false;
                    }

                case "checkupdate":
                    if (_checkUpdate != null) _checkUpdate();
                    return true;

                case "opendl":
                    // OpenDialog toggles the list, so false means either "just closed" or
                    // "failed".
                    bool opened = _downloads != null && _core != null && _downloads.OpenDialog(_core);
                    Shell.Log("网页下载按钮 -> " + (opened ? "已打开下载列表" : "已收起/失败"));
                    return opened;

                default:
                    // Caught in OnMessage and sent back to the page as the `err` text.
                    throw new InvalidOperationException("未知方法: " + method);
            }
        }

        /// <summary>
        /// Exactly one of `err` or `result` is set; a non-null error wins. Post failures are logged
        /// and not rethrown.
        /// </summary>
        private void Reply(int rpcId, object result, string error)
        {
            var env = new Dictionary<string, object>();
            env["__rpc"] = rpcId;
            if (error != null) env["err"] = error;
            else env["result"] = result;
            try { _core.PostWebMessageAsJson(_json.Serialize(env)); }
            catch (Exception ex) { Shell.Log("回复网页失败: " + ex.Message); }
        }
    }
}
