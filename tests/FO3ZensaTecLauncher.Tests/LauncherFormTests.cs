/*
 * UI tests for LauncherForm. The first checks that the form built by the default constructor
 * passes its layout and text check. The second serves one release through the update server stub
 * from a temporary folder and saves a config pointing to it. It then clicks the button, pumps
 * messages until the run ends, and checks the label and the written file.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace FO3ZensaTecLauncher.Tests
{
    public class LauncherFormTests
    {
        [Fact]
        public void VerifyLayout_FormAsProgramBuildsIt_Passes()
        {
            using (LauncherForm f = new LauncherForm())
            {
                Assert.Equal(0, f.VerifyLayoutAndI18n());
            }
        }

        [Fact]
        public void UpdateButton_UpdatesFolder_AndShowsNewVersion()
        {
            string releases = TestFiles.NewDir(), game = TestFiles.NewDir(), url;
            TestFiles.Zip(Path.Combine(releases, "1.2.0.zip"), "data/a.txt", "new");
            using (TestFiles.Serve(releases, out url))
            {
                new LauncherConfig { server_url = url }.Save(game);
                using (LauncherForm f = new LauncherForm(game))
                {
                    // Showing creates the window handle, which BeginInvoke from the worker thread
                    // needs.
                    f.Show();
                    Button button = (Button)f.Controls["btnUpdate"];
                    button.PerformClick();
                    Stopwatch sw = Stopwatch.StartNew();
                    // DoEvents runs the queued BeginInvoke calls. Only Finish re-enables the
                    // button, and the 30-second cap turns a hung update into failed asserts
                    // instead of a blocked test.
                    while (!button.Enabled && sw.Elapsed.TotalSeconds < 30)
                        Application.DoEvents();

                    Assert.Equal("Phiên bản hiện tại: 1.2.0", f.Controls["lblVersion"].Text);
                    Assert.Equal("new", File.ReadAllText(Path.Combine(game, "data", "a.txt")));
                }
            }
        }
    }
}
