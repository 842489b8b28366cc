/*
 * Tests Updater directly and through Program's entry point with the --check-update, --apply-update
 * and --update-now switches, serving manifests and packages from StaticServer. Start calls the
 * assembly's entry point by reflection and returns its exit code, so these runs share the log and
 * data folder with every other test in the process.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ValbeRia.Tests
{
    public class UpdaterTests
    {
        public UpdaterTests() { Temp.UseDataDir(); }

        /// <summary>像命令行那样进 Program 的入口。</summary>
        private static int Start(params string[] args)
        {
            // The cast to int assumes the entry point returns an exit code.
            return (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void CheckUpdateSwitch_LogsTheManifestVersion()
        {
            using (var web = new StaticServer())
            {
                string manifest = web.Put("app-version.json",
                    "{\"windows\":{\"version\":\"1.4.0\",\"url\":\"v.zip\",\"size\":10,\"md5\":\"abc\"},\"android\":{\"version\":\"2.0\"}}");
                Assert.Equal(0, Start("--check-update", "--manifest=" + manifest));
                string log = File.ReadAllText(Shell.LogFile());
                // The log is shared by all runs, so only the text from this run's manifest address
                // onward is checked.
                log = log.Substring(log.LastIndexOf("清单地址 " + manifest, StringComparison.Ordinal));
                Assert.Contains("清单版本 1.4.0", log);
                Assert.Contains("需要更新: 是", log);
            }
        }

        [Fact]
        public void Check_RejectsManifestWithoutWindowsPartOrVersion()
        {
            using (var web = new StaticServer())
            {
                string err;
                // A manifest with no windows part gives a format error, and a windows part without
                // a version gives the missing-version error.
                Assert.Null(Updater.Check(web.Put("a.json", "{\"android\":{\"version\":\"2.0\"}}"), out err));
                Assert.Equal("版本清单格式不正确", err);
                Assert.Null(Updater.Check(web.Put("b.json", "{\"windows\":{\"url\":\"v.zip\"}}"), out err));
                Assert.Equal("清单里没有版本号", err);
            }
        }

        [Fact]
        public void Download_ResolvesRelativeUrlAndChecksSizeAndMd5()
        {
            using (var web = new StaticServer())
            using (var md5 = MD5.Create())
            {
                byte[] pkg = Encoding.UTF8.GetBytes("package");
                web.Put("files/v1.4.0.zip", pkg);
                // The manifest is never fetched here; its address only serves as the base, so
                // ../files/v1.4.0.zip resolves to Root + files/v1.4.0.zip, where the package was
                // put.
                string manifest = web.Root + "m/app-version.json";
                var rel = new Updater.WinRelease
                {
                    version = "1.4.0", url = "../files/v1.4.0.zip", size = pkg.Length,
                    md5 = BitConverter.ToString(md5.ComputeHash(pkg)).Replace("-", "")
                };
                string err;
                string zip = Updater.Download(rel, manifest, null, out err);
                Assert.Null(err);
                Assert.Equal(pkg, File.ReadAllBytes(zip));

                // When the size is one byte off, Download returns null with a size error, and the
                // file at the earlier download path no longer exists.
                rel.size = pkg.Length + 1;
                Assert.Null(Updater.Download(rel, manifest, null, out err));
                Assert.Contains("大小不符", err);
                Assert.False(File.Exists(zip));

                rel.size = pkg.Length;
                // A well-formed but wrong MD5 gives the fixed checksum message, and again no file
                // is left behind.
                rel.md5 = "0123456789abcdef0123456789abcdef";
                Assert.Null(Updater.Download(rel, manifest, null, out err));
                Assert.Equal("文件校验失败，可能下载不完整，请重试。", err);
                Assert.False(File.Exists(zip));
            }
        }

        [Fact]
        public void CompareVersion_ComparesNumbersPartByPart()
        {
            // Parts compare as numbers (9 < 10), a missing part counts as 0 (1.4 equals 1.4.0),
            // and the non-numeric x compares equal to 0.
            Assert.Equal(-1, Updater.CompareVersion("1.4.9", "1.4.10"));
            Assert.Equal(0, Updater.CompareVersion("1.4", "1.4.0"));
            Assert.Equal(0, Updater.CompareVersion("1.x.2", "1.0.2"));
            Assert.Equal(1, Updater.CompareVersion("2.0", "1.9.9"));
        }

        [Fact]
        public void ApplyUpdateSwitch_UnpacksTheTopFolderIntoTargetOnly()
        {
            string root = Temp.Dir();
            string target = Path.Combine(root, "app");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "readme.txt"), "old");
            string zip = Path.Combine(root, "valberia-desktop.zip");
            using (ZipArchive za = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // The top folder valberia-desktop/ is stripped on extraction, and the entry
                // containing .. must not be written outside the target.
                foreach (string name in new[] { "valberia-desktop/readme.txt", "valberia-desktop/docs/guide.txt", "valberia-desktop/../escaped.txt" })
                    using (var w = new StreamWriter(za.CreateEntry(name).Open())) w.Write(name);
            }

            Assert.Equal(0, Start("--apply-update=" + zip, "--target=" + target));

            Assert.Equal("valberia-desktop/readme.txt", File.ReadAllText(Path.Combine(target, "readme.txt")));
            Assert.Equal("valberia-desktop/docs/guide.txt", File.ReadAllText(Path.Combine(target, "docs", "guide.txt")));
            Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
            // The package file itself is deleted after a successful apply.
            Assert.False(File.Exists(zip));
        }

        [Fact]
        public void UpdateNowSwitch_AnswersZeroWhenCurrentAndOneWhenCheckFails()
        {
            using (var web = new StaticServer())
            {
                string manifest = web.Put("app-version.json", "{\"windows\":{\"version\":\"1.3.0\",\"url\":\"v.zip\"}}");
                // A manifest at the running version exits with 0, and a 404 manifest exits with 1.
                Assert.Equal(0, Start("--update-now", "--manifest=" + manifest));
                Assert.Equal(1, Start("--update-now", "--manifest=" + web.Root + "missing.json"));
            }
        }
    }
}
