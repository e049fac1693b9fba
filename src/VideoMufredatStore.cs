using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace _valmeTia
{
    /// <summary>
    /// The video curriculum file (categories, playlist links, S/P/F permissions) that the curriculum editor
    /// writes and the video palette plays from: JSON in %AppData%\zennorel.NET\Video\VideoMufredat.json.
    /// </summary>
    internal static class VideoMufredatStore
    {
        internal static string UserConfigPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "zennorel.NET", "Video", "VideoMufredat.json");
            }
        }

        /// <summary>What the last playback load found, shown to users who see no category.</summary>
        internal static string LastPlaybackStatus { get; private set; } = string.Empty;

        /// <summary>A missing file gives an empty curriculum; a damaged one throws.</summary>
        internal static VideoMufredatConfig Load()
        {
            string path = UserConfigPath;
            if (!File.Exists(path)) return new VideoMufredatConfig();
            var config = new JavaScriptSerializer().Deserialize<VideoMufredatConfig>(File.ReadAllText(path, Encoding.UTF8));
            if (config == null) return new VideoMufredatConfig();
            if (config.Kategoriler == null) config.Kategoriler = new System.Collections.Generic.List<VideoMufredatKategori>();
            return config;
        }

        /// <summary>Writes a temporary file first, so a failed write leaves the old curriculum intact.</summary>
        internal static void Save(VideoMufredatConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            string path = UserConfigPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(config), new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        internal static Task<VideoMufredatConfig> LoadForPlaybackAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    VideoMufredatConfig config = Load();
                    LastPlaybackStatus = File.Exists(UserConfigPath)
                        ? "Müfredat yüklendi (" + config.Kategoriler.Count + " kategori)."
                        : "Müfredat dosyası bulunamadı: " + UserConfigPath;
                    return config;
                }
                catch (Exception ex)
                {
                    LastPlaybackStatus = "Müfredat okunamadı: " + ex.Message;
                    throw;
                }
            });
        }
    }
}
