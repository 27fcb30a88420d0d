/*
 * Shows the installed game version and, when the update button is pressed, runs the whole update
 * on a background thread. That thread fetches the manifest from the configured server and compares
 * the release version with the local one. If the release is newer, it hands the download and apply
 * step to UpdateService, passing callbacks to stop game processes, report progress and log. Every
 * control change from that thread goes through BeginInvoke to run on the UI thread.
 * VerifyLayoutAndI18n is a separate console check that walks the controls and prints VERIFY_OK or
 * VERIFY_FAIL lines.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FO3ZensaTecLauncher
{
    /// <summary>
    /// Cua so chinh: hien phien ban, cap nhat thu muc game tu may chu update.
    /// </summary>
    public class LauncherForm : Form
    {
        /// <summary>
        /// Root folder that the update writes into; StopGameProcesses also uses it to pick which
        /// processes to kill.
        /// </summary>
        private readonly string gameDir;
        private readonly LauncherConfig config;
        /// <summary>
        /// Not readonly because RunUpdate reloads it after a successful update, and ShowVersion
        /// reads it.
        /// </summary>
        private LocalVersionInfo local;

        private readonly Label lblVersion;
        private readonly Label lblStatus;
        private readonly Button btnUpdate;
        private readonly ProgressBar progressBar;
        private readonly RichTextBox rtbLog;

        // Thu muc game la thu muc chua chinh Launcher
        public LauncherForm() : this(Application.StartupPath)
        {
        }

        /// <summary>
        /// Lets tests point the form at a temporary folder. Config and local version are loaded
        /// once here, and the config is not reloaded afterwards.
        /// </summary>
        internal LauncherForm(string gameDir)
        {
            this.gameDir = gameDir;
            config = LauncherConfig.Load(gameDir);
            local = LocalVersionInfo.Load(gameDir);

            Name = "LauncherForm";
            Text = "FO3 ZensaTec Launcher";
            ClientSize = new Size(640, 460);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            lblVersion = new Label { Name = "lblVersion", Location = new Point(12, 14), Size = new Size(470, 24) };
            btnUpdate = new Button { Name = "btnUpdate", Text = "Cập nhật", Location = new Point(508, 10), Size = new Size(120, 32) };
            lblStatus = new Label { Name = "lblStatus", Text = "Sẵn sàng.", Location = new Point(12, 50), Size = new Size(616, 24) };
            progressBar = new ProgressBar { Name = "progressBar", Location = new Point(12, 80), Size = new Size(616, 20) };
            rtbLog = new RichTextBox
            {
                Name = "rtbLog",
                Location = new Point(12, 110),
                Size = new Size(616, 338),
                ReadOnly = true,
                DetectUrls = false,
                BackColor = Color.FromArgb(24, 24, 24),
                ForeColor = Color.Gainsboro
            };
            ShowVersion();
            btnUpdate.Click += btnUpdate_Click;

            // The layout is stacked so that VerifyChildren finds no overlaps: lblStatus covers y
            // 50 to 74 and progressBar starts at 80. On the top row, lblVersion ends at x 482 and
            // btnUpdate starts at 508.
            Controls.AddRange(new Control[] { lblVersion, btnUpdate, lblStatus, progressBar, rtbLog });
        }

        private void ShowVersion()
        {
            lblVersion.Text = "Phiên bản hiện tại: " + local.version;
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            // The button stays disabled until Finish re-enables it, which blocks a second
            // concurrent update. The UI test waits on Enabled to know that the run has ended.
            btnUpdate.Enabled = false;
            // Chay nen: DownloadFileWithProgress cho su kien hoan tat, tren luong UI se bi treo
            Thread worker = new Thread(RunUpdate);
            // A background thread does not keep the process alive after the window closes.
            worker.IsBackground = true;
            worker.Start();
        }

        private void RunUpdate()
        {
            string msg;
            LauncherManifest manifest = UpdateService.FetchManifest(config.server_url, local.version, out msg);
            // A null manifest means the fetch failed, and msg holds the reason to show in orange.
            if (manifest == null)
            {
                Finish(msg, Color.Orange);
                return;
            }
            // A missing release counts as up to date. The comparison is numeric per part: server
            // 1.2.0 against local 1.10.0 compares 2 with 10, gives a negative result, and so
            // reports no update.
            if (manifest.latest_release == null || VersionHelper.CompareVersions(manifest.latest_release.version, local.version) <= 0)
            {
                Finish("Bạn đang dùng phiên bản mới nhất (v" + local.version + ").", Color.LightGreen);
                return;
            }

            // StopGameProcesses runs on this worker thread. The progress lambda marshals to the UI
            // thread itself, and pct must stay within the bar's default 0 to 100 range. Log is
            // passed as is because it marshals internally.
            UpdateApplyResult result = UpdateService.DownloadAndApplyUpdate(
                manifest.latest_release,
                config,
                gameDir,
                Application.ExecutablePath,
                StopGameProcesses,
                (pct, m) => BeginInvoke((MethodInvoker)delegate { progressBar.Value = pct; lblStatus.Text = m; }),
                Log);

            if (!result.Success)
            {
                Finish(result.ErrorMessage, Color.Orange);
                return;
            }

            // Re-read from the game folder so the label reflects what the update stored there, not
            // the manifest's text.
            local = LocalVersionInfo.Load(gameDir);
            // ShowVersion touches lblVersion, so it must run on the UI thread.
            BeginInvoke((MethodInvoker)ShowVersion);
            Finish("Đã cập nhật lên phiên bản " + result.NewVersion + ".", Color.LightGreen);
            if (result.NeedsSelfRestart)
            {
                Log("[*] Launcher sẽ khởi động lại để thay thế chính nó.", Color.Cyan);
                // Queued after Finish's BeginInvoke calls, so the log line and status are applied
                // before the exit runs.
                BeginInvoke((MethodInvoker)Application.Exit);
            }
        }

        /// <summary>
        /// The single end point of RunUpdate for every outcome: it logs the status and re-enables
        /// the button.
        /// </summary>
        private void Finish(string status, Color color)
        {
            Log(status, color);
            BeginInvoke((MethodInvoker)delegate
            {
                lblStatus.Text = status;
                btnUpdate.Enabled = true;
            });
        }

        /// <summary>
        /// Safe to call from any thread. Moving SelectionStart to the end makes SelectionColor
        /// apply to the appended line only.
        /// </summary>
        private void Log(string line, Color color)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                rtbLog.SelectionStart = rtbLog.TextLength;
                rtbLog.SelectionColor = color;
                rtbLog.AppendText(line + Environment.NewLine);
                rtbLog.ScrollToCaret();
            });
        }

        /// <summary>
        /// Dong game va server: moi tien trinh khac co file chay nam trong thu muc game.
        /// </summary>
        private void StopGameProcesses()
        {
            // The trailing separator keeps C:\Game from matching C:\Game2\x.exe, because the root
            // becomes C:\Game\ before the prefix test.
            string root = Path.GetFullPath(gameDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // The launcher itself sits in the game folder and must not kill itself.
            int ownId = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // MainModule can throw for processes the launcher cannot inspect; the catch
                    // below skips those.
                    if (p.Id == ownId || !p.MainModule.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        continue;
                    p.Kill();
                    // Waiting for exit lets the killed process release its files before they are
                    // overwritten.
                    p.WaitForExit();
                    Log("[*] Đã đóng tiến trình: " + p.ProcessName, Color.Gray);
                }
                catch
                {
                    // Tien trinh khong doc duoc thi bo qua
                }
            }
        }

        /// <summary>
        /// Kiem tra bo cuc va chu tieng Viet cua cua so: 0 neu dat, 1 neu co loi.
        /// </summary>
        public int VerifyLayoutAndI18n()
        {
            // The form's own title is checked for encoding and NFC but not measured, since it is
            // not drawn in the client area; children are measured.
            int faults = CheckText(this, false) + VerifyChildren(this);
            if (faults == 0)
            {
                Console.WriteLine("VERIFY_OK");
                return 0;
            }
            Console.Error.WriteLine("VERIFY_FAIL " + faults + " fault(s)");
            return 1;
        }

        // Cua so chua hien nen Control.Visible luon false: moi control deu tinh, form nay khong an control nao
        private static int VerifyChildren(Control parent)
        {
            int faults = 0;
            // Each pair is compared once because j starts after i: five controls give ten pair
            // checks. An overlap is charged to the earlier control.
            for (int i = 0; i < parent.Controls.Count; i++)
            {
                Control c = parent.Controls[i];
                // Bounds must fit inside the parent's client area: for example, rtbLog ends at 110
                // + 338 = 448, within the height of 460.
                if (!parent.ClientRectangle.Contains(c.Bounds))
                    faults += Fail(c, "nằm ngoài vùng của " + parent.Name);
                for (int j = i + 1; j < parent.Controls.Count; j++)
                {
                    if (c.Bounds.IntersectsWith(parent.Controls[j].Bounds))
                        faults += Fail(c, "chồng lên " + parent.Controls[j].Name);
                }
                faults += CheckText(c, true) + VerifyChildren(c);
            }
            return faults;
        }

        private static int CheckText(Control c, bool measure)
        {
            string text = c.Text ?? "";
            int faults = 0;
            // U+FFFD is the replacement character, so its presence shows text decoded with the
            // wrong encoding.
            if (text.IndexOf('\uFFFD') >= 0)
                faults += Fail(c, "chữ có ký tự lỗi U+FFFD");
            // Vietnamese letters with diacritics must be in composed form (NFC), not as a base
            // letter plus combining marks.
            if (!text.IsNormalized(NormalizationForm.FormC))
                faults += Fail(c, "chữ chưa ở dạng chuẩn NFC");
            // Empty text, such as the empty log box, is not measured.
            if (measure && text.Length > 0)
            {
                Size size = TextRenderer.MeasureText(text, c.Font);
                if (size.Width > c.ClientSize.Width || size.Height > c.ClientSize.Height)
                    faults += Fail(c, "chữ không vừa (" + size.Width + "x" + size.Height + ")");
            }
            return faults;
        }

        /// <summary>
        /// Prints the reason and returns 1 so that callers can sum fault counts.
        /// </summary>
        private static int Fail(Control c, string reason)
        {
            Console.Error.WriteLine("VERIFY_FAIL " + c.Name + ": " + reason);
            return 1;
        }
    }
}
