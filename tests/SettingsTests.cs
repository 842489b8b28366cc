/*
 * Checks that Settings.Load replaces a blank download folder and an undersized window with
 * defaults while keeping the other values, and that a file holding JSON null gives all defaults.
 */
using System.IO;
using Xunit;

namespace ValbeRia.Tests
{
    public class SettingsTests
    {
        public SettingsTests() { Temp.UseDataDir(); }

        [Fact]
        public void Load_ResetsSmallSizeAndBlankFolder_AndKeepsDefaultsForNull()
        {
            string file = Path.Combine(Shell.DataDir(), "settings.json");
            // With Width 1000 and Height 300, both come back as 1280x820, while X and Maximized
            // keep their stored values.
            File.WriteAllText(file, "{\"DownloadDir\":\" \",\"X\":40,\"Y\":50,\"Width\":1000,\"Height\":300,\"Maximized\":true}");
            Settings s = Settings.Load();
            Assert.Equal(Settings.DefaultDownloadDir(), s.DownloadDir);
            Assert.Equal(1280, s.Width);
            Assert.Equal(820, s.Height);
            Assert.Equal(40, s.X);
            Assert.True(s.Maximized);

            File.WriteAllText(file, "null");
            s = Settings.Load();
            Assert.Equal(Settings.DefaultDownloadDir(), s.DownloadDir);
            Assert.Equal(1280, s.Width);
            Assert.False(s.Maximized);
        }
    }
}
