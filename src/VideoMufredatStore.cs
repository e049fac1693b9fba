using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Linq;

namespace _valmeTia
{
    /// <summary>
    /// The video curriculum file (categories, playlist links, S/P/F permissions) that the curriculum editor
    /// writes and the video palette plays from: %AppData%\zennorel.NET\Video\VideoMufredat.txt, a "Surum=" line,
    /// then one tab-separated line per category in display order: Aktif, Ad, PlaylistUrl, Aciklama, S, P, F (1/0).
    /// </summary>
    internal static class VideoMufredatStore
    {
        internal static string UserConfigPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "zennorel.NET", "Video", "VideoMufredat.txt");
            }
        }

        /// <summary>What the last playback load found, shown to users who see no category.</summary>
        internal static string LastPlaybackStatus { get; private set; } = string.Empty;

        /// <summary>A missing file gives an empty curriculum; a damaged one throws.</summary>
        internal static VideoMufredatConfig Load()
        {
            string path = UserConfigPath;
            if (!File.Exists(path)) return new VideoMufredatConfig();
            var config = new VideoMufredatConfig();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.StartsWith("Surum=", StringComparison.Ordinal)) { config.Surum = int.Parse(line.Substring(6)); continue; }
                if (line.Trim().Length == 0) continue;
                string[] f = line.Split('\t');
                if (f.Length < 7) throw new InvalidDataException("Müfredat satırı eksik: " + line);
                config.Kategoriler.Add(new VideoMufredatKategori
                {
                    Aktif = f[0] == "1", Ad = f[1], PlaylistUrl = f[2], Aciklama = f[3],
                    IzinStandart = f[4] == "1", IzinPremium = f[5] == "1", IzinFull = f[6] == "1"
                });
            }
            return config;
        }

        /// <summary>Writes a temporary file first, so a failed write leaves the old curriculum intact.</summary>
        internal static void Save(VideoMufredatConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            string path = UserConfigPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            Func<bool, string> b = x => x ? "1" : "0";
            Func<string, string> t = x => (x ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            var lines = new[] { "Surum=" + config.Surum }.Concat(config.Kategoriler.Where(k => k != null).Select(k =>
                string.Join("\t", b(k.Aktif), t(k.Ad), t(k.PlaylistUrl), t(k.Aciklama), b(k.IzinStandart), b(k.IzinPremium), b(k.IzinFull))));
            File.WriteAllLines(temp, lines, new UTF8Encoding(false));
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
