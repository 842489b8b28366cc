/*
 * Runs MainForm through Window.Run with command-line switches and plays the page through the
 * stub's Page members, checking how the host answers. Bridge calls go in as JSON messages via
 * Window.Call, and replies and pushed messages come back through PageTakeMessages. Each
 * constructor first points Shell's data folder at a temporary directory, so settings.json and the
 * log are written there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ValbeRia.Tests
{
    public class MainFormTests
    {
        public MainFormTests() { Temp.UseDataDir(); }

        [Fact]
        public void Start_NavigatesInjectsBridgeTakesShotAndSavesBounds()
        {
            string shot = Path.Combine(Temp.Dir(), "shot.png");
            // The data folder is shared by every test in the process, so settings.json is removed
            // to make sure the bounds read below were written by this run.
            File.Delete(Path.Combine(Shell.DataDir(), "settings.json"));

            // With no page action Window.Run never closes the window itself, so this run returns
            // only if MainForm closes after the --shot capture, within Run's 60-second wait.
            CoreWebView2 core = Window.Run(new[] { "--url=https://portal.test/home", "--shot=" + shot });

            Assert.Equal("https://portal.test/home", core.Source);
            string bridge;
            using (var st = typeof(MainForm).Assembly.GetManifestResourceStream("ValbeRia.bridge.js"))
            using (var sr = new StreamReader(st, Encoding.UTF8)) bridge = sr.ReadToEnd();
            Assert.Contains("window.ValbeRiaDesktop", bridge);
            // The embedded bridge.js must be the one and only script injected into documents.
            Assert.Equal(new[] { bridge }, core.PageScripts);
            Assert.EndsWith(" ValbeRiaDesktop/1.3.0", core.Settings.UserAgent);
            // A PNG file always begins with the byte 0x89 followed by the letters P, N and G.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));
            var saved = new JavaScriptSerializer().Deserialize<Settings>(
                File.ReadAllText(Path.Combine(Shell.DataDir(), "settings.json")));
            // The saved bounds are the 1280x820 default size, the same values Settings.Load falls
            // back to in SettingsTests.
            Assert.Equal(1280, saved.Width);
            Assert.Equal(820, saved.Height);
            Assert.Contains("已截图 " + shot, File.ReadAllText(Shell.LogFile()));
        }

        [Fact]
        public void PageCalls_AreAnsweredFromHomeOnly()
        {
            // This folder does not exist yet; the openDir call is what creates it.
            string dl = Path.Combine(Temp.Dir(), "新建");
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("abc"));
            Window.Run(new[] { "--url=https://portal.test/", "--dldir=" + dl, "--manifest=" + StaticServer.Unserved }, core =>
            {
                Assert.Equal(true, Window.Call(core, "openDir")["result"]);
                Assert.True(Directory.Exists(dl));

                // The colon in the name comes back as '_' (报告_1.txt), and a second save under the
                // same name gets " (2)" added before the extension instead of overwriting the
                // first file.
                Assert.Equal(true, Window.Call(core, "saveAndOpen", "报告:1.txt", "text/plain", b64)["result"]);
                Assert.Equal(true, Window.Call(core, "saveAndOpen", "报告:1.txt", "text/plain", b64)["result"]);
                Assert.Equal("abc", File.ReadAllText(Path.Combine(dl, "报告_1.txt")));
                Assert.Equal("abc", File.ReadAllText(Path.Combine(dl, "报告_1 (2).txt")));
                Assert.Equal(false, Window.Call(core, "saveAndOpen", "", "text/plain", b64)["result"]);

                Assert.Equal(true, Window.Call(core, "openDl")["result"]);
                Assert.Equal(false, Window.Call(core, "openDl")["result"]);
                Assert.Equal(true, Window.Call(core, "activate")["result"]);
                // An unknown method is answered with an "err" entry rather than "result".
                Assert.Contains("未知方法: nope", (string)Window.Call(core, "nope")["err"]);

                // After leaving the portal.test origin the host posts no reply at all, so Call
                // returns null.
                core.Navigate("https://other.test/");
                Assert.Null(Window.Call(core, "activate"));
            });
            // The --dldir folder is still in the saved settings after the window has closed.
            Assert.Equal(dl, Settings.Load().DownloadDir);
        }

        [Fact]
        public void PageDownloadsWindowsPermissionsAndFailures_AreHandled()
        {
            string dl = Temp.Dir();
            // The existing a_b_.txt takes the plain name, so the download of a<b>.txt, with '<'
            // and '>' both turned into '_', must land under a_b_ (2).txt.
            File.WriteAllText(Path.Combine(dl, "a_b_.txt"), "old");
            string source = Path.Combine(Temp.Dir(), "a<b>.txt");
            File.WriteAllText(source, "new");

            Window.Run(new[] { "--url=https://portal.test/", "--dldir=" + dl, "--manifest=" + StaticServer.Unserved }, core =>
            {
                core.PageStartDownload(new Uri(source).AbsoluteUri);
                Assert.Equal("new", File.ReadAllText(Path.Combine(dl, "a_b_ (2).txt")));

                // The host takes over the new-window request and shows the address in the same
                // view, so Source changes to it.
                Assert.True(core.PageOpenWindow("https://portal.test/report?id=1"));
                Assert.Equal("https://portal.test/report?id=1", core.Source);

                // Camera is granted only for the home origin; the undefined kind 3 and a frame
                // from another origin both stay at Default.
                Assert.Equal(CoreWebView2PermissionState.Allow, core.PageRequestPermission(core.Source, CoreWebView2PermissionKind.Camera));
                Assert.Equal(CoreWebView2PermissionState.Default, core.PageRequestPermission(core.Source, (CoreWebView2PermissionKind)3));
                Assert.Equal(CoreWebView2PermissionState.Default, core.PageRequestPermission("https://ads.test/frame", CoreWebView2PermissionKind.Camera));

                // The failure kind is logged as its number, here 1.
                core.PageProcessFailed((CoreWebView2ProcessFailedKind)1);
                Assert.Contains("渲染进程异常: 1", File.ReadAllText(Shell.LogFile()));
            });
        }

        [Fact]
        public void CheckUpdate_PushesTheResultToThePage()
        {
            using (var web = new StaticServer())
            {
                // The manifest version 1.3.0 equals the running version, so hasUpdate is false,
                // and the size of 2048 bytes is shown as "2.0 KB".
                string manifest = web.Put("app-version.json",
                    "{\"windows\":{\"version\":\"1.3.0\",\"url\":\"v.zip\",\"size\":2048,\"notes\":\"修复\"}}");
                var result = CheckUpdate(manifest);
                Assert.Equal(true, result["ok"]);
                Assert.Equal(false, result["hasUpdate"]);
                Assert.Equal("1.3.0", result["version"]);
                Assert.Equal("1.3.0", result["current"]);
                Assert.Equal("2.0 KB", result["size"]);

                // StaticServer answers 404 for a path it was never given, and that status has to
                // appear in the error text.
                result = CheckUpdate(web.Root + "missing.json");
                Assert.Equal(false, result["ok"]);
                Assert.Contains("404", (string)result["error"]);
            }
        }

        /// <summary>
        /// checkUpdate answers true at once and the outcome arrives later as an "update-result"
        /// message, so the host's messages are drained while PumpUntil keeps the UI thread
        /// processing until that message appears.
        /// </summary>
        private static Dictionary<string, object> CheckUpdate(string manifest)
        {
            Dictionary<string, object> pushed = null;
            Window.Run(new[] { "--url=https://portal.test/", "--manifest=" + manifest }, core =>
            {
                Assert.Equal(true, Window.Call(core, "checkUpdate")["result"]);
                Window.PumpUntil(() =>
                {
                    foreach (string m in core.PageTakeMessages())
                    {
                        var msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(m);
                        if ((string)msg["type"] == "update-result") pushed = (Dictionary<string, object>)msg["result"];
                    }
                    return pushed != null;
                });
            });
            return pushed;
        }
    }
}
