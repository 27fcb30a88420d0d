/*
 * Picks one of three modes from the command line: a layout check, a scripted update test, or the
 * interactive launcher window. The two headless modes return distinct nonzero exit codes and write
 * VERIFY_ or TEST_ prefixed lines, so a calling script can tell which stage failed. The
 * interactive path needs administrator rights; without them it starts an elevated copy of itself
 * and exits, so the window only runs in the elevated process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace FO3ZensaTecLauncher
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Headless verification mode: runs before the administrator check,
            // so it works without an elevation prompt.
            if (args != null && args.Length >= 1 && string.Equals(args[0], "--verify-layout", StringComparison.OrdinalIgnoreCase))
            {
                return RunLayoutVerification();
            }

            // This mode needs at least three arguments (game directory, then server URL); with
            // fewer it falls through to the interactive path, and extra arguments are ignored.
            if (args != null && args.Length >= 3 && string.Equals(args[0], "--test-update", StringComparison.OrdinalIgnoreCase))
            {
                return RunHeadlessUpdateTest(args[1], args[2]);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Check Admin privileges
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);

            if (!isAdmin)
            {
                try
                {
                    // The elevated copy is started with no arguments, so it always opens the
                    // interactive window.
                    var psi = new ProcessStartInfo(Application.ExecutablePath);
                    psi.Verb = "runas";
                    psi.UseShellExecute = true;
                    // If the user declines the elevation prompt, Process.Start throws, which lands
                    // in the catch below and returns 1.
                    Process.Start(psi);
                    // The non-elevated process exits at once and does not wait for the elevated
                    // copy.
                    return 0;
                }
                catch
                {
                    MessageBox.Show("FO3 ZensaTec Launcher cần quyền Administrator để cấu hình Hosts, Firewall và chạy Server Offline.", "Yêu Cầu Quyền Quản Trị", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
            }

            Application.Run(new LauncherForm());
            return 0;
        }

        private static int RunHeadlessUpdateTest(string targetGameDir, string serverUrl)
        {
            try
            {
                Directory.CreateDirectory(targetGameDir);

                LauncherConfig config = LauncherConfig.Load(targetGameDir);
                // Trailing slashes are trimmed, so a URL ending in "/" or "//" loses them; the
                // config is saved before the fetch, so it keeps this URL even if the test fails.
                config.server_url = serverUrl.TrimEnd('/');
                config.Save(targetGameDir);

                LocalVersionInfo local = LocalVersionInfo.Load(targetGameDir);

                string msg;
                LauncherManifest manifest = UpdateService.FetchManifest(config.server_url, local.version, out msg);
                if (manifest == null || manifest.latest_release == null)
                {
                    Console.Error.WriteLine("TEST_FAIL fetch manifest: " + msg);
                    return 2;
                }

                // A remote version equal to the local one also counts as failure, so the test only
                // passes when a strictly newer release is applied.
                if (VersionHelper.CompareVersions(manifest.latest_release.version, local.version) <= 0)
                {
                    Console.Error.WriteLine("TEST_FAIL no newer release found. Local=" + local.version + " Remote=" + manifest.latest_release.version);
                    return 3;
                }

                // Progress goes to standard output as "[pct%] message"; the second callback
                // ignores its colour argument.
                UpdateApplyResult result = UpdateService.DownloadAndApplyUpdate(
                    manifest.latest_release,
                    config,
                    targetGameDir,
                    null,
                    null,
                    (pct, m) => Console.WriteLine("[" + pct + "%] " + m),
                    (m, col) => Console.WriteLine(m)
                );

                if (!result.Success)
                {
                    Console.Error.WriteLine("TEST_FAIL apply update: " + result.ErrorMessage);
                    return 4;
                }

                Console.WriteLine("TEST_OK version=" + result.NewVersion + " overwritten=" + result.OverwrittenCount + " preserved=" + result.PreservedCount);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("TEST_EXCEPTION " + ex.ToString());
                // Exit codes are 2 for no manifest, 3 for no newer release, 4 for a failed apply
                // and 5 for any exception.
                return 5;
            }
        }

        private static int RunLayoutVerification()
        {
            try
            {
                // Initialize WinForms for control creation/measurement (headless-ish).
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The form is created but never shown; the using block disposes it, and its check
                // result becomes the process exit code.
                using (LauncherForm f = new LauncherForm())
                {
                    return f.VerifyLayoutAndI18n();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("VERIFY_EXCEPTION " + ex.ToString());
                // Code 9 marks an exception during verification.
                return 9;
            }
        }
    }
}
