using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace FO3ZensaTecLauncher
{
    /// <summary>
    /// UpdateService - dich vu dong goi (tich hop truc tiep vao Launcher) de tu dong:
    ///   1) Lay manifest phien ban tu may chu update.
    ///   2) Tai file ZIP patch ve thu muc tam.
    ///   3) Kiem tra toan ven SHA-256 neu co.
    ///   4) Giai nen, bao toan file duoc bao ve (preserve_files), ghi de file game.
    ///   5) Cho phep launcher tu ghi de chinh no (Self-Update) qua script bat.
    ///   6) Cap nhat local_version.json va xoa file ZIP tam sau khi hoan tat.
    /// </summary>
    public static class UpdateService
    {
        // ============================================================
        // MANIFEST KNOWN FOLDERS - phan biet wrapper folder a ZIP bundle
        // ============================================================
        private static readonly HashSet<string> KnownRootFolders =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Server_CN", "data", "_cache", "TCLS", "audiodata",
                "components", "plugins", "instance0", "TQM",
                "WebBrowser", "WeGameLauncher", "screenshot"
            };

        // ============================================================
        // KHOI TAO - thiet lap giao thuc TLS / SSL cho Windows
        // ============================================================
        static UpdateService()
        {
            // Setting protocols this runtime does not support throws. The first fallback is TLS
            // 1.2 alone, and if that also fails the default settings stay in place.
            try
            {
                // Bat giao thuc bao mat TLS 1.2 / 1.1 / 1.0
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls |
                    System.Net.SecurityProtocolType.Tls11 |
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                }
                catch { }
            }
        }

        /// <summary>
        /// Goi API /api/launcher/manifest de lay thong tin phien ban moi nhat.
        /// </summary>
        public static LauncherManifest FetchManifest(string serverUrl, string currentVersion, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(serverUrl))
            {
                error = "Chưa cấu hình URL máy chủ cập nhật.";
                return null;
            }

            // Trailing slashes are removed so joining "/api/..." never produces "//".
            string baseUrl = serverUrl.Trim().TrimEnd('/');
            // When no version is known, "1.0.0" is sent.
            string url = baseUrl + "/api/launcher/manifest?current_version=" + Uri.EscapeDataString(currentVersion ?? "1.0.0");

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.UserAgent = "FO3-ZensaTec-Launcher/1.0";

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                {
                    string json = sr.ReadToEnd();
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    // The serializer's default length limit is raised so a large manifest still
                    // deserializes.
                    ser.MaxJsonLength = 16777216; // 16MB
                    LauncherManifest manifest = ser.Deserialize<LauncherManifest>(json);

                    // A manifest that parses but has ok set to false is treated the same as an
                    // unreadable one.
                    if (manifest == null || !manifest.ok)
                    {
                        error = "Phản hồi manifest từ máy chủ không hợp lệ.";
                        return null;
                    }

                    return manifest;
                }
            }
            catch (Exception ex)
            {
                // Every failure returns null with a message. Callers check error rather than
                // catching.
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Phan giai duong dan tai file tuong doi thanh duong dan Web URL day du.
        /// </summary>
        public static string ResolveDownloadUrl(string serverUrl, string downloadUrl)
        {
            if (string.IsNullOrEmpty(downloadUrl))
                return "";

            string dUrl = downloadUrl.Trim();
            if (dUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                dUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return dUrl;
            }

            string baseUrl = (serverUrl ?? "").Trim().TrimEnd('/');
            if (!dUrl.StartsWith("/"))
            {
                dUrl = "/" + dUrl;
            }
            return baseUrl + dUrl;
        }

        /// <summary>
        /// Tai va ap dung ban cap nhat ZIP: tai tam -> kiem tra SHA-256 -> giai nen -> bao toan -> ghi de -> save version -> Self-Restart.
        /// </summary>
        public static UpdateApplyResult DownloadAndApplyUpdate(
            ReleaseInfo release,
            LauncherConfig config,
            string gameDir,
            string currentExePath,
            Action stopProcessesCallback,
            Action<int, string> progressCallback,
            Action<string, Color> logCallback)
        {
            UpdateApplyResult res = new UpdateApplyResult();
            if (release == null || string.IsNullOrEmpty(release.download_url))
            {
                res.ErrorMessage = "Bản cập nhật không có đường dẫn tải file (.zip).";
                return res;
            }

            // Xac dinh thu muc tam va ten file ZIP tam
            string tempDir = Path.Combine(gameDir, "_launcher_temp");
            Directory.CreateDirectory(tempDir);
            // Slashes are replaced so the version cannot add subfolders to the temp file name. A
            // null version becomes "patch".
            string safeVer = (release.version ?? "patch").Replace("/", "_").Replace("\\", "_");
            string tempZip = Path.Combine(tempDir, "update_" + safeVer + ".zip");

            try
            {
                string fullDownloadUrl = ResolveDownloadUrl(config.server_url, release.download_url);
                if (logCallback != null)
                    logCallback("[*] Đang tải bản cập nhật v" + release.version + " từ: " + fullDownloadUrl, Color.LightSkyBlue);

                if (progressCallback != null)
                    progressCallback(0, "Đang kết nối tải bản cập nhật...");

                // Thuc hien tai file ve o dia
                DownloadFileWithProgress(fullDownloadUrl, tempZip, progressCallback);

                // An empty or missing file stops the update before any hashing or extraction.
                if (!File.Exists(tempZip) || new FileInfo(tempZip).Length == 0)
                {
                    res.ErrorMessage = "File tải về bị rỗng hoặc không tồn tại.";
                    return res;
                }

                // Kiem tra toan ven SHA-256
                if (!string.IsNullOrEmpty(release.sha256))
                {
                    if (progressCallback != null)
                        progressCallback(85, "Đang kiểm tra toàn vẹn SHA-256...");

                    string fileHash = ComputeSha256(tempZip);
                    // ComputeSha256 returns lowercase hex, so the comparison ignores case and
                    // surrounding spaces in the manifest value.
                    if (!string.Equals(fileHash, release.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        res.ErrorMessage = string.Format(
                            "Mã SHA-256 không khớp! Kỳ vọng: {0}, Thực tế: {1}",
                            release.sha256, fileHash);
                        return res;
                    }
                    if (logCallback != null)
                        logCallback("[OK] Kiểm tra SHA-256 hợp lệ: " + fileHash.Substring(0, 16) + "...", Color.LightGreen);
                }

                // Giai nen, bao toan file duoc preserve, ghi de file
                return ApplyZipPackage(tempZip, release.version, release.title, config, gameDir, currentExePath, stopProcessesCallback, progressCallback, logCallback);
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.ErrorMessage = ex.Message;
                return res;
            }
            finally
            {
                // Xoa file ZIP tam sau khi hoan thanh
                try
                {
                    // The ZIP is removed on success, on failure and after a hash mismatch. A
                    // failed delete is ignored so it cannot replace the real result.
                    if (File.Exists(tempZip)) File.Delete(tempZip);
                }
                catch { }
            }
        }

        /// <summary>
        /// Giai nen file ZIP va thuc hien ghi de hoac bao toan file cau hinh.
        /// </summary>
        public static UpdateApplyResult ApplyZipPackage(
            string zipPath,
            string targetVersion,
            string targetTitle,
            LauncherConfig config,
            string gameDir,
            string currentExePath,
            Action stopProcessesCallback,
            Action<int, string> progressCallback,
            Action<string, Color> logCallback)
        {
            UpdateApplyResult res = new UpdateApplyResult();
            // NewVersion is filled even when the update fails later.
            res.NewVersion = targetVersion;
            if (!File.Exists(zipPath))
            {
                res.ErrorMessage = "Không tìm thấy file ZIP: " + zipPath;
                return res;
            }

            // Dong tat ca tien trinh game va server truoc khi ghi de
            if (stopProcessesCallback != null)
            {
                if (progressCallback != null) progressCallback(88, "Đang đóng game và tắt Server để ghi đè file...");
                // Processes are stopped before the archive is opened and files are written, so the
                // game and server do not hold the targets open.
                stopProcessesCallback();
            }

            // The trailing separator keeps the prefix test strict. Without it, a game directory of
            // "C:\Game" would also accept "C:\Game2\x.dll", because "C:\Game2" starts with
            // "C:\Game".
            string gameDirFull = Path.GetFullPath(gameDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            HashSet<string> preserveSet = BuildPreserveSet(config);

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                string wrapperPrefix = DetectWrapperPrefix(archive);
                if (!string.IsNullOrEmpty(wrapperPrefix) && logCallback != null)
                {
                    logCallback("[*] Phát hiện thư mục bọc '" + wrapperPrefix + "', tự động bỏ lớp bọc khi giải nén.", Color.Gray);
                }

                int totalEntries = archive.Entries.Count;
                int currentEntry = 0;

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    currentEntry++;
                    string entryName = entry.FullName.Replace('\\', '/');

                    // Tinh toan duong dan tuong doi sau khi bo wrapper
                    if (string.IsNullOrEmpty(entryName) || entryName.EndsWith("/"))
                        continue;

                    if (!string.IsNullOrEmpty(wrapperPrefix) && entryName.StartsWith(wrapperPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        entryName = entryName.Substring(wrapperPrefix.Length);
                    }

                    // A leading slash would make Path.Combine treat the entry as rooted and ignore
                    // gameDir.
                    entryName = entryName.TrimStart('/');
                    if (string.IsNullOrEmpty(entryName))
                        continue;

                    string winRelative = entryName.Replace('/', Path.DirectorySeparatorChar);
                    // GetFullPath resolves ".." segments first, so the prefix check below compares
                    // the real destination.
                    string destPath = Path.GetFullPath(Path.Combine(gameDir, winRelative));

                    // Bao ve chong Path Traversal
                    if (!destPath.StartsWith(gameDirFull, StringComparison.OrdinalIgnoreCase))
                    {
                        if (logCallback != null)
                            logCallback("[BO QUA] Đường dẫn không an toàn: " + entryName, Color.Orange);
                        continue;
                    }

                    // BAO TOAN FILE: preserve_files
                    bool isPreserved = preserveSet.Contains(entryName);
                    // A preserved entry is skipped only when the file already exists. On a fresh
                    // install it is extracted like any other file, so defaults still arrive.
                    if (isPreserved && File.Exists(destPath))
                    {
                        res.PreservedCount++;
                        if (logCallback != null)
                            logCallback("[GIU LAI] Bảo toàn dữ liệu: " + entryName, Color.Gold);
                        continue;
                    }

                    // Tao thu muc chua file neu chua ton tai
                    string parentDir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(parentDir))
                    {
                        Directory.CreateDirectory(parentDir);
                    }

                    // Xu ly ghi de Launcher ban than (Self-Update)
                    if (!string.IsNullOrEmpty(currentExePath) &&
                        string.Equals(destPath, Path.GetFullPath(currentExePath), StringComparison.OrdinalIgnoreCase))
                    {
                        // The running launcher exe cannot be overwritten in place, so it is
                        // extracted beside itself as ".new". The ".new" suffix must match the one
                        // ScheduleSelfRestart moves over the exe after the process exits.
                        string stagedNew = destPath + ".new";
                        ExtractEntryToFile(entry, stagedNew);
                        res.NeedsSelfRestart = true;
                        res.OverwrittenCount++;
                        if (logCallback != null)
                            logCallback("[SELF-UPDATE] Đã chuẩn bị file Launcher mới: " + entryName, Color.Cyan);
                    }
                    else
                    {
                        // Giai nen file binh thuong
                        ExtractEntryToFile(entry, destPath);
                        res.OverwrittenCount++;
                    }

                    if (progressCallback != null && totalEntries > 0)
                    {
                        // Extraction progress runs from 88 to 99, and 100 is sent only after
                        // everything finishes. Example: entry 50 of 100 gives 88 + 5 = 93.
                        int pct = 88 + (int)(((double)currentEntry / totalEntries) * 11.0);
                        progressCallback(Math.Min(99, pct), string.Format("Đang giải nén ({0}/{1}): {2}", currentEntry, totalEntries, entryName));
                    }
                }
            }

            // Cap nhat thong tin local_version.json bang LocalVersionInfo instance
            if (!string.IsNullOrEmpty(targetVersion))
            {
                LocalVersionInfo info = new LocalVersionInfo
                {
                    version = targetVersion,
                    release_title = targetTitle ?? ("FO3 ZensaTec v" + targetVersion),
                    updated_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    applied_files_count = res.OverwrittenCount
                };
                info.Save(gameDir);
            }

            // Len lich thay the va khoi dong lai Launcher
            if (res.NeedsSelfRestart && !string.IsNullOrEmpty(currentExePath))
            {
                // This runs after the version file is saved. The replacement happens only once
                // this process exits, because the script waits for it.
                ScheduleSelfRestart(gameDir, currentExePath);
            }

            res.Success = true;
            if (progressCallback != null) progressCallback(100, "Cập nhật hoàn tất!");
            return res;
        }

        /// <summary>
        /// Tai tep tin trong nen bang WebClient voi thanh tien trinh.
        /// </summary>
        private static void DownloadFileWithProgress(string url, string destPath, Action<int, string> progressCallback)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "FO3-ZensaTec-Launcher/1.0");
                Exception asyncErr = null;
                var done = new System.Threading.ManualResetEvent(false);
                var sw = System.Diagnostics.Stopwatch.StartNew();

                wc.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                {
                    if (progressCallback != null)
                    {
                        double mbReceived = e.BytesReceived / 1048576.0;
                        // The 0.2 s floor keeps the first events from dividing by near-zero time
                        // and showing a huge speed.
                        double elapsedSec = Math.Max(0.2, sw.Elapsed.TotalSeconds);
                        double speedMB = mbReceived / elapsedSec;

                        // Download progress is scaled into 0-84, leaving 85 for the hash check and
                        // 88-100 for extraction. Example: 50% downloaded reports 42. With an
                        // unknown length it holds at a fixed 40.
                        int pct = (e.TotalBytesToReceive > 0) ? (int)(e.ProgressPercentage * 0.84) : 40;
                        string statusMsg;
                        if (e.TotalBytesToReceive > 0)
                        {
                            statusMsg = string.Format(
                                "Đang tải: {0}% ({1:0.00} / {2:0.00} MB • {3:0.0} MB/s)",
                                e.ProgressPercentage,
                                mbReceived,
                                e.TotalBytesToReceive / 1048576.0,
                                speedMB);
                        }
                        else
                        {
                            statusMsg = string.Format("Đang tải: {0:0.00} MB ({1:0.0} MB/s)", mbReceived, speedMB);
                        }
                        progressCallback(pct, statusMsg);
                    }
                };

                wc.DownloadFileCompleted += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
                {
                    if (e.Error != null) asyncErr = e.Error;
                    else if (e.Cancelled) asyncErr = new Exception("Quá trình tải đã bị hủy.");
                    done.Set();
                };

                wc.DownloadFileAsync(new Uri(url), destPath);
                // Blocks until the completed handler signals. Any error from the asynchronous
                // download is rethrown here, so the caller sees it as a normal exception.
                done.WaitOne();

                if (asyncErr != null)
                    throw asyncErr;
            }
        }

        /// <summary>
        /// Giai nen file ZIP entry an toan ra disk file da ghi de.
        /// </summary>
        private static void ExtractEntryToFile(ZipArchiveEntry entry, string destPath)
        {
            if (File.Exists(destPath))
            {
                try
                {
                    // A read-only attribute would make FileMode.Create fail, so it is cleared
                    // first. If clearing fails, the open below may still throw.
                    File.SetAttributes(destPath, FileAttributes.Normal);
                }
                catch { }
            }

            using (Stream zipStream = entry.Open())
            using (FileStream outFs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                zipStream.CopyTo(outFs);
            }
        }

        /// <summary>
        /// Chuyen LauncherConfig preserve_files thanh HashSet de bao toan du lieu game.
        /// </summary>
        private static HashSet<string> BuildPreserveSet(LauncherConfig config)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (config != null && config.preserve_files != null)
            {
                foreach (string p in config.preserve_files)
                {
                    if (string.IsNullOrEmpty(p)) continue;
                    // Entries are normalized to the same form as archive entry names, so
                    // "\data\cfg.ini" matches "data/cfg.ini".
                    set.Add(p.Replace('\\', '/').TrimStart('/'));
                }
            }
            return set;
        }

        /// <summary>
        /// Phát hiện lớp bọc thư mục wrapper duy nhất trong bản ZIP patch.
        /// </summary>
        private static string DetectWrapperPrefix(ZipArchive archive)
        {
            string commonRoot = null;
            bool hasLooseFilesAtRoot = false;

            foreach (ZipArchiveEntry e in archive.Entries)
            {
                string name = e.FullName.Replace('\\', '/').TrimStart('/');
                if (string.IsNullOrEmpty(name)) continue;

                int slashIdx = name.IndexOf('/');
                // A single file at the root means the archive is laid out against the game
                // directory itself, so there is nothing to strip.
                if (slashIdx < 0)
                {
                    hasLooseFilesAtRoot = true;
                    break;
                }

                string firstSegment = name.Substring(0, slashIdx);
                if (commonRoot == null)
                {
                    commonRoot = firstSegment;
                }
                else if (!string.Equals(commonRoot, firstSegment, StringComparison.OrdinalIgnoreCase))
                {
                    return null; // Co nhieu thu muc cap 1 khac nhau -> khong bundle wrapper
                }
            }

            if (hasLooseFilesAtRoot || string.IsNullOrEmpty(commonRoot)) return null;

            // Neu thu muc cap 1 trung voi thu muc tro choi chinh thi khong phai wrapper
            if (KnownRootFolders.Contains(commonRoot)) return null;

            return commonRoot + "/";
        }

        /// <summary>
        /// Tinh toan ma SHA-256 hash cho file tren o dia.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] hashBytes = sha256.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Tao va chay script .bat doi Launcher thoat roi thay the file exe bang file .new, tu dong khoi dong lai.
        /// </summary>
        private static void ScheduleSelfRestart(string gameDir, string currentExePath)
        {
            string tempDir = Path.Combine(gameDir, "_launcher_temp");
            Directory.CreateDirectory(tempDir);
            string batPath = Path.Combine(tempDir, "self_update.bat");
            string newExePath = currentExePath + ".new";
            // The PID is captured now because the script polls for this exact process to exit.
            int currentPid = Process.GetCurrentProcess().Id;

            // The script waits about a second per ping, then loops until the launcher's PID is no
            // longer in tasklist. Only then does it move the ".new" file over the exe, start it,
            // and delete the script itself.
            string batScript =
                "@echo off\r\n"
                + "ping 127.0.0.1 -n 2 >nul\r\n"
                + ":waitloop\r\n"
                + "tasklist /FI \"PID eq " + currentPid + "\" 2>nul | find \"" + currentPid + "\" >nul\r\n"
                + "if %errorlevel%==0 (\r\n"
                + "  ping 127.0.0.1 -n 2 >nul\r\n"
                + "  goto waitloop\r\n"
                + ")\r\n"
                + "move /y \"" + newExePath + "\" \"" + currentExePath + "\" >nul 2>&1\r\n"
                + "start \"\" \"" + currentExePath + "\"\r\n"
                + "del \"%~f0\" >nul 2>&1\r\n";

            // cmd doc file .bat theo bang ma OEM, khong phai ANSI
            File.WriteAllText(batPath, batScript, Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + batPath + "\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = gameDir
            };
            Process.Start(psi);
        }
    }
}
