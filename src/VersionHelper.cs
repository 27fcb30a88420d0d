using System;

namespace FO3ZensaTecLauncher
{
    public static class VersionHelper
    {
        /// <summary>
        /// So sanh hai phien ban dang "1.10.0" tung phan theo so; phan thieu tinh la 0.
        /// Tra ve am neu a cu hon b, 0 neu bang nhau, duong neu a moi hon.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }
    }
}
