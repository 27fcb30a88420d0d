namespace FO3ZensaTecLauncher
{
    /// <summary>
    /// Phan hoi cua may chu cho /api/launcher/manifest.
    /// </summary>
    public class LauncherManifest
    {
        public bool ok { get; set; }
        public ReleaseInfo latest_release { get; set; }
    }

    /// <summary>
    /// Thong tin ban phat hanh: phien ban, tieu de, duong dan ZIP va ma SHA-256.
    /// </summary>
    public class ReleaseInfo
    {
        public string version { get; set; }
        public string title { get; set; }
        public string download_url { get; set; }
        public string sha256 { get; set; }
    }

    /// <summary>
    /// Ket qua ap dung ban cap nhat.
    /// </summary>
    public class UpdateApplyResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string NewVersion { get; set; }
        public int OverwrittenCount { get; set; }
        public int PreservedCount { get; set; }
        public bool NeedsSelfRestart { get; set; }
    }
}
