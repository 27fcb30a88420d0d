/*
 * Tests the update logic and version comparison. Some tests call UpdateService directly, and
 * others run the program's entry point with --test-update against the update server stub. In those
 * runs, exit code 0 means updated, 2 means the server could not be reached and 3 means nothing
 * newer. Parallel runs are disabled for the whole assembly because RunProgram swaps the
 * process-wide Console writers.
 */
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FO3ZensaTecLauncher.Tests
{
    public class UpdateServiceTests
    {
        /// <summary>
        /// Invokes the assembly's entry point, which must return int, with both Console streams
        /// sent to one writer. The streams are restored in finally even if the entry point throws.
        /// </summary>
        private static int RunProgram(TextWriter output, params string[] args)
        {
            TextWriter oldOut = System.Console.Out, oldErr = System.Console.Error;
            System.Console.SetOut(output);
            System.Console.SetError(output);
            try
            {
                return (int)typeof(LauncherForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                System.Console.SetOut(oldOut);
                System.Console.SetError(oldErr);
            }
        }

        [Fact]
        public void TestUpdate_AppliesNewestRelease_ThenFindsNoNewer()
        {
            // The game path points to a folder that does not exist yet.
            string releases = TestFiles.NewDir(), game = Path.Combine(TestFiles.NewDir(), "game"), url;
            TestFiles.Zip(Path.Combine(releases, "1.1.0.zip"), "data/a.txt", "old");
            // Both ZIPs hold data/a.txt, and the stub's manifest names 1.2.0 as the newest, so the
            // expected text is "new".
            TestFiles.Zip(Path.Combine(releases, "1.2.0.zip"), "data/a.txt", "new");
            using (TestFiles.Serve(releases, out url))
            {
                StringWriter output = new StringWriter();
                Assert.Equal(0, RunProgram(output, "--test-update", game, url));
                Assert.Contains("TEST_OK version=1.2.0 overwritten=1 preserved=0", output.ToString());
                Assert.Equal("new", File.ReadAllText(Path.Combine(game, "data", "a.txt")));
                Assert.Equal("1.2.0", LocalVersionInfo.Load(game).version);
                // After the run, _launcher_temp must exist and be empty.
                Assert.Empty(Directory.GetFiles(Path.Combine(game, "_launcher_temp")));

                // A second run on the same folder finds the installed 1.2.0 equal to the newest
                // release and exits with 3.
                Assert.Equal(3, RunProgram(new StringWriter(), "--test-update", game, url));
            }
        }

        [Fact]
        public void FetchErrors_NoUrlConfigured_AndNothingListening()
        {
            string msg;
            // An empty URL fails before any network call.
            Assert.Null(UpdateService.FetchManifest("", "1.0.0", out msg));
            Assert.Equal("Chưa cấu hình URL máy chủ cập nhật.", msg);

            // FreeUrl gives a port where nothing listens, so the fetch fails and the run exits
            // with 2.
            Assert.Equal(2, RunProgram(new StringWriter(), "--test-update", TestFiles.NewDir(), TestFiles.FreeUrl()));
        }

        [Fact]
        public void CompareVersions_ByNumberPerPart_MissingPartIsZero()
        {
            // Parts compare as numbers: 10 is greater than 9, even though "10" sorts before "9" as
            // text.
            Assert.True(VersionHelper.CompareVersions("1.10.0", "1.9.0") > 0);
            Assert.True(VersionHelper.CompareVersions("1.2.0", "1.2.1") < 0);
            // The missing third part of "1.2" counts as 0.
            Assert.Equal(0, VersionHelper.CompareVersions("1.2", "1.2.0"));
        }

        [Fact]
        public void ApplyZipPackage_StripsWrapper_KeepsPreserved_SkipsEscapingEntry()
        {
            // The game folder is nested two levels below root. After the Patch wrapper is
            // stripped, ../../evil.txt would land at root/evil.txt, which the last assert checks
            // is absent.
            string root = TestFiles.NewDir(), game = Path.Combine(root, "a", "game");
            Directory.CreateDirectory(Path.Combine(game, "cfg"));
            File.WriteAllText(Path.Combine(game, "cfg", "user.ini"), "mine");
            string zip = TestFiles.Zip(Path.Combine(root, "p.zip"),
                "Patch/readme.txt", "r", "Patch/cfg/user.ini", "theirs", "Patch/../../evil.txt", "x");
            LauncherConfig config = new LauncherConfig();
            // The preserved path uses a backslash, while the ZIP entry uses a forward slash.
            config.preserve_files.Add("cfg\\user.ini");

            UpdateApplyResult res = UpdateService.ApplyZipPackage(zip, "1.2.0", null, config, game, null, null, null, null);

            Assert.True(res.Success);
            // readme.txt is the one overwrite and user.ini the one preserved file; the escaping
            // entry counts as neither.
            Assert.Equal(1, res.OverwrittenCount);
            Assert.Equal(1, res.PreservedCount);
            Assert.Equal("r", File.ReadAllText(Path.Combine(game, "readme.txt")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(game, "cfg", "user.ini")));
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        }

        [Fact]
        public void ApplyZipPackage_KeepsKnownRootFolder()
        {
            string game = TestFiles.NewDir();
            // A single top-level folder named data is kept as a real folder, unlike the Patch
            // wrapper above.
            string zip = TestFiles.Zip(Path.Combine(TestFiles.NewDir(), "p.zip"), "data/x.txt", "x");

            UpdateService.ApplyZipPackage(zip, "1.2.0", null, new LauncherConfig(), game, null, null, null, null);

            Assert.True(File.Exists(Path.Combine(game, "data", "x.txt")));
        }

        [Fact]
        public void DownloadAndApplyUpdate_ShaMismatch_WritesNothing()
        {
            string releases = TestFiles.NewDir(), game = TestFiles.NewDir(), url;
            TestFiles.Zip(Path.Combine(releases, "1.2.0.zip"), "data/a.txt", "new");
            using (TestFiles.Serve(releases, out url))
            {
                LauncherConfig config = new LauncherConfig { server_url = url };
                // "00" cannot equal any 64-digit SHA-256 hex string, so the hash check must fail.
                // The download path is relative to server_url.
                ReleaseInfo release = new ReleaseInfo { version = "1.2.0", download_url = "/files/1.2.0.zip", sha256 = "00" };

                UpdateApplyResult res = UpdateService.DownloadAndApplyUpdate(release, config, game, null, null, null, null);

                Assert.False(res.Success);
                Assert.StartsWith("Mã SHA-256 không khớp!", res.ErrorMessage);
                Assert.False(File.Exists(Path.Combine(game, "data", "a.txt")));
                // A failed hash must also leave the local version file unwritten.
                Assert.False(File.Exists(Path.Combine(game, "local_version.json")));
                Assert.Empty(Directory.GetFiles(Path.Combine(game, "_launcher_temp")));
            }
        }

        [Fact]
        public void ApplyZipPackage_OwnExe_IsStagedForSelfRestart()
        {
            string game = TestFiles.NewDir(), exe = Path.Combine(game, "FO3ZensaTecLauncher.exe");
            File.WriteAllText(exe, "old");
            string zip = TestFiles.Zip(Path.Combine(TestFiles.NewDir(), "p.zip"), "FO3ZensaTecLauncher.exe", "new");

            // Passing exe as the running executable makes the ZIP entry with the same name count
            // as the launcher itself.
            UpdateApplyResult res = UpdateService.ApplyZipPackage(zip, "1.2.0", null, new LauncherConfig(), game, exe, null, null, null);

            Assert.True(res.NeedsSelfRestart);
            // The running exe stays untouched; the new copy is written beside it with a .new
            // suffix. A batch script in _launcher_temp then moves that copy over the old exe.
            Assert.Equal("old", File.ReadAllText(exe));
            Assert.Equal("new", File.ReadAllText(exe + ".new"));
            Assert.Contains("move /y \"" + exe + ".new\" \"" + exe + "\"",
                File.ReadAllText(Path.Combine(game, "_launcher_temp", "self_update.bat")));
        }
    }
}
