/*
 * Holds the user's download folder and main-window placement and persists them as JSON in
 * settings.json under Shell.DataDir(). Load reads the file with JavaScriptSerializer, which fills
 * the public properties, and then repairs an empty download folder or a too-small window size.
 * Save writes every public property back. Both methods log errors instead of throwing, so a
 * missing or unreadable file simply yields defaults.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ValbeRia
{
    /// <summary>用户设置（保存到数据目录），记录「文件下载路径」和窗口位置。</summary>
    internal class Settings
    {
        /// <summary>下载目录。</summary>
        public string DownloadDir { get; set; }

        /// <summary>窗口左上角 X。</summary>
        public int X { get; set; }
        /// <summary>窗口左上角 Y。</summary>
        public int Y { get; set; }
        /// <summary>窗口宽度。</summary>
        public int Width { get; set; }
        /// <summary>窗口高度。</summary>
        public int Height { get; set; }
        /// <summary>窗口是否最大化。</summary>
        public bool Maximized { get; set; }

        /// <summary>
        /// Recomputed on every use, but DataDir() caches its answer, so the path stays fixed for
        /// the process.
        /// </summary>
        static string FilePath
        {
            get { return Path.Combine(Shell.DataDir(), "settings.json"); }
        }

        /// <summary>用户下载目录（…\Users\<用户名>\Downloads），不存在则回退到桌面或数据目录。</summary>
        public static string DefaultDownloadDir()
        {
            // Each probe has its own try, so a failure looking up Downloads still lets the Desktop
            // check run. The last resort, DataDir(), never returns null.
            try
            {
                string home = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
                if (Directory.Exists(home)) return home;
            }
            catch { }
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (!string.IsNullOrEmpty(desktop) && Directory.Exists(desktop)) return desktop;
            }
            catch { }
            return Shell.DataDir();
        }

        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                string p = FilePath;
                if (File.Exists(p))
                {
                    var js = new JavaScriptSerializer();
                    var loaded = js.Deserialize<Settings>(File.ReadAllText(p, Encoding.UTF8));
                    // A JSON null leaves the fresh defaults in place; properties absent from the
                    // file keep their zero or null values.
                    if (loaded != null) s = loaded;
                }
            }
            catch (Exception ex) { Shell.Log("读取配置失败: " + ex.Message); }

            if (string.IsNullOrWhiteSpace(s.DownloadDir))
                s.DownloadDir = DefaultDownloadDir();

            // Example: a saved 1000x400 size fails the height check, so both dimensions become
            // 1280x820. X, Y and Maximized are kept as loaded.
            if (s.Width < 800 || s.Height < 500)
            { s.Width = 1280; s.Height = 820; }

            return s;
        }

        public void Save()
        {
            try
            {
                var js = new JavaScriptSerializer();
                // Any write error is only logged, so callers cannot tell whether the settings were
                // stored.
                File.WriteAllText(FilePath, js.Serialize(this), Encoding.UTF8);
            }
            catch (Exception ex) { Shell.Log("保存配置失败: " + ex.Message); }
        }
    }
}
