/*
 * Keeps a per-user list of recently used monitoring project directories, plus a map from drawing
 * name to project directory, in a tab-separated text file under local application data. Load
 * builds a fresh instance from that file, and Remember updates both collections in memory and then
 * rewrites the whole file through Save. Every stored field is Base64 of UTF-8, so tabs or line
 * breaks inside a path cannot break the line format. The listed file errors are swallowed, so a
 * missing or unreadable store yields an empty history.
 */
namespace _valmeTia.MonitoringModulu.UI
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>Device-local recent project list.</summary>
    internal sealed class MonitoringProjectHistory
    {
        /// <summary>
        /// Caps the recent list only; the drawing map is not trimmed.
        /// </summary>
        private const int MaximumProjects = 40;
        private readonly List<string> recent = new List<string>();
        /// <summary>
        /// Drawing keys ignore case, so "A.dwg" and "a.dwg" share one entry and the later write
        /// wins.
        /// </summary>
        private readonly Dictionary<string, string> byDrawing =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static string StorePath =>
            Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "valmeTia",
                "MonitoringRecentProjects.v1.txt");

        internal static MonitoringProjectHistory Load()
        {
            var result = new MonitoringProjectHistory();
            // A caught exception stops reading but keeps what was parsed so far; a bad Base64
            // field on the fifth line keeps the first four lines' entries.
            try
            {
                if (!File.Exists(StorePath)) return result;
                foreach (string line in File.ReadAllLines(StorePath, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    // "P" lines carry one recent path and "D" lines map a drawing to a path; any
                    // other shape is skipped.
                    if (f.Length == 2 && f[0] == "P")
                    {
                        string path = Decode(f[1]);
                        // The first copy of a path is kept, which is the newest one because Save
                        // writes the list front first.
                        if (!string.IsNullOrEmpty(path) &&
                            !result.recent.Contains(path, StringComparer.OrdinalIgnoreCase)) result.recent.Add(path);
                    }
                    else if (f.Length == 3 && f[0] == "D")
                    {
                        string drawing = Decode(f[1]), path = Decode(f[2]);
                        if (!string.IsNullOrEmpty(drawing) && !string.IsNullOrEmpty(path)) result.byDrawing[drawing] = path;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
            return result;
        }

        private static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
        private static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        /// <summary>
        /// Load does not trim, so a file holding more than 40 paths is cut to 40 here.
        /// </summary>
        internal string[] Recent() => recent.Take(MaximumProjects).ToArray();
        internal string ForDrawing(string drawing) =>
            !string.IsNullOrWhiteSpace(drawing) && byDrawing.TryGetValue(drawing, out string path)
                ? path : null;

        /// <summary>Remember only a project that already has monitoring.db.</summary>
        internal void Remember(string projectDirectory, string drawing)
        {
            if (string.IsNullOrWhiteSpace(projectDirectory)) return;
            string normalized;
            try { normalized = Path.GetFullPath(projectDirectory); }
            catch (ArgumentException) { return; }
            catch (NotSupportedException) { return; }
            // A directory without monitoring.db is ignored entirely, including its drawing
            // mapping.
            if (!File.Exists(Path.Combine(normalized, "monitoring.db"))) return;
            // Moves the path to the front: remembering the third entry makes it first and shifts
            // the first two down, and any 41st entry is dropped.
            recent.RemoveAll(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, normalized);
            if (recent.Count > MaximumProjects) recent.RemoveRange(MaximumProjects, recent.Count - MaximumProjects);
            if (!string.IsNullOrWhiteSpace(drawing)) byDrawing[drawing] = normalized;
            Save();
        }

        private void Save()
        {
            string final = StorePath;
            // A unique temporary name keeps simultaneous saves from writing the same file.
            string temp = final + ".writing-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(final));
                var lines = new List<string>();
                foreach (string p in recent.Take(MaximumProjects)) lines.Add("P\t" + Encode(p));
                foreach (var item in byDrawing.Where(item =>
                    !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value)))
                    lines.Add("D\t" + Encode(item.Key) + "\t" + Encode(item.Value));
                File.WriteAllLines(temp, lines.ToArray(), Encoding.UTF8);
                // Replace swaps the new file in and keeps the previous one as .bak; Move handles
                // the first save.
                if (File.Exists(final)) File.Replace(temp, final, final + ".bak");
                else File.Move(temp, final);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally
            {
                // Removes the temporary file if the write or the swap failed partway.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
