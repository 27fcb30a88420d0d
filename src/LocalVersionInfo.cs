/*
 * Loads and saves local_version.json in the game folder, which records the installed version,
 * release title, update time and count of applied files. Load returns a default instance when the
 * file is absent and otherwise deserializes the JSON, and Save overwrites the file with this
 * object.
 */
using System.IO;
using System.Web.Script.Serialization;

namespace FO3ZensaTecLauncher
{
    /// <summary>
    /// Phien ban dang cai dat, luu trong local_version.json cua thu muc game.
    /// </summary>
    public class LocalVersionInfo
    {
        private const string FileName = "local_version.json";

        public string version { get; set; }
        public string release_title { get; set; }
        public string updated_at { get; set; }
        public int applied_files_count { get; set; }

        public LocalVersionInfo()
        {
            // Chua co file: phien ban goc 1.0.0
            version = "1.0.0";
        }

        public static LocalVersionInfo Load(string gameDir)
        {
            string path = Path.Combine(gameDir, FileName);
            // Without the file, the install counts as version 1.0.0 and the other fields stay
            // unset.
            if (!File.Exists(path))
                return new LocalVersionInfo();
            return new JavaScriptSerializer().Deserialize<LocalVersionInfo>(File.ReadAllText(path));
        }

        public void Save(string gameDir)
        {
            File.WriteAllText(Path.Combine(gameDir, FileName), new JavaScriptSerializer().Serialize(this));
        }
    }
}
