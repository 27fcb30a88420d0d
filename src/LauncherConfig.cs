/*
 * Loads and saves launcher_config.json in the game folder, which holds the update server URL and
 * the list of files to keep. A missing file gives a new instance with an empty list, and Save
 * overwrites the file with this object as JSON.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace FO3ZensaTecLauncher
{
    /// <summary>
    /// Cau hinh launcher_config.json trong thu muc game: URL may chu update va cac file can bao toan.
    /// </summary>
    public class LauncherConfig
    {
        private const string FileName = "launcher_config.json";

        /// <summary>
        /// The serializer uses property names as JSON keys, so renaming one changes the file
        /// format.
        /// </summary>
        public string server_url { get; set; }
        public List<string> preserve_files { get; set; }

        public LauncherConfig()
        {
            preserve_files = new List<string>();
        }

        public static LauncherConfig Load(string gameDir)
        {
            string path = Path.Combine(gameDir, FileName);
            if (!File.Exists(path))
                return new LauncherConfig();
            return new JavaScriptSerializer().Deserialize<LauncherConfig>(File.ReadAllText(path));
        }

        public void Save(string gameDir)
        {
            File.WriteAllText(Path.Combine(gameDir, FileName), new JavaScriptSerializer().Serialize(this));
        }
    }
}
