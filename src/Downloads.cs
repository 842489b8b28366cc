/*
 * Takes over WebView2 downloads so files land in the folder from Settings. Dir resolves that
 * folder on every read, and Attach hooks OnDownloadStarting. The handler picks a folder, with one
 * fallback, and builds a file name, then sets the result path and marks the event handled so
 * WebView2 uses it. OpenDialog opens or closes the built-in download list. Bridge uses the same
 * instance for its folder and list actions.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace ValbeRia
{
    internal class Downloads
    {
        private readonly Settings _settings;

        public Downloads(Settings settings) { _settings = settings; }

        /// <summary>
        /// Settings are read on each access, so a changed DownloadDir applies to the next download.
        /// A blank value means the default folder.
        /// </summary>
        public string Dir
        {
            get
            {
                string d = _settings.DownloadDir;
                if (string.IsNullOrWhiteSpace(d)) d = Settings.DefaultDownloadDir();
                return d;
            }
        }

        public void Attach(CoreWebView2 core)
        {
            try
            {
                core.DownloadStarting += OnDownloadStarting;
                Shell.Log("下载接管已就绪 -> " + Dir);
            }
            catch (Exception ex) { Shell.Log("订阅下载事件失败: " + ex.Message); }
        }

        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                CoreWebView2DownloadOperation op = e.DownloadOperation;
                string dir = Dir;

                // If the configured folder cannot be created, the default folder is tried, unless
                // it is the same path ignoring case. If that also fails, dir keeps the original
                // value and the download goes on.
                try { Directory.CreateDirectory(dir); }
                catch (Exception ex)
                {
                    Shell.Log("创建下载目录失败(" + dir + "): " + ex.Message);
                    string fb = Settings.DefaultDownloadDir();
                    if (!string.Equals(fb, dir, StringComparison.OrdinalIgnoreCase))
                    {
                        try { Directory.CreateDirectory(fb); dir = fb; Shell.Log("下载目录不可用，已退回: " + dir); }
                        catch (Exception ex2) { Shell.Log("兜底目录也不可用: " + ex2.Message); }
                    }
                }

                // The name is first taken from WebView2's suggested path with quotes and spaces
                // trimmed. If that is empty, it comes from the URL's last segment, unescaped:
                // "/files/a%20b.pdf" gives "a b.pdf".
                string name = Path.GetFileName((op.ResultFilePath ?? "").Trim('"', ' '));
                if (string.IsNullOrWhiteSpace(name))
                {
                    try
                    {
                        Uri u = new Uri(op.Uri);
                        name = Uri.UnescapeDataString(Path.GetFileName(u.AbsolutePath));
                    }
                    catch { }
                }
                // Last resort when neither source gave a name: a .bin name stamped with the
                // current time.
                if (string.IsNullOrWhiteSpace(name)) name = "下载文件_" + DateTime.Now.ToString("HHmmss") + ".bin";
                name = Shell.Sanitize(name);

                string path = Shell.UniquePath(dir, name);
                // Setting Handled with the new path makes WebView2 save there without its own Save
                // As prompt.
                e.ResultFilePath = path;
                e.Handled = true;
                Shell.Log("开始下载 -> " + path);
            }
            catch (Exception ex)
            {
                Shell.Log("处理下载开始失败: " + ex.Message);
                // On failure, the event is left unhandled so WebView2 falls back to its default
                // behaviour.
                try { e.Handled = false; } catch { }
            }
        }

        public bool OpenDialog(CoreWebView2 core)
        {
            if (core == null) return false;
            try
            {
                // Acts as a toggle: an open list is closed and false is returned.
                if (core.IsDefaultDownloadDialogOpen) { core.CloseDefaultDownloadDialog(); return false; }
                core.OpenDefaultDownloadDialog();
                return true;
            }
            catch (Exception ex)
            {
                Shell.Log("打开下载列表失败: " + ex.Message);
                return false;
            }
        }
    }
}
