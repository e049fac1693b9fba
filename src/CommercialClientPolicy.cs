/*
 * Works out the host Civil 3D year from the application version string. Reaches the host's tool
 * palette manager by reflection, with no compile-time reference. Keeps a file cache for each
 * item's plain downloads on disk. Palette work can run at once or be queued to the next Idle
 * event; when a queued integration reloads the catalogues, it then queues a close-and-reopen of
 * the palette window. Two static flags stop each queue from registering a second Idle handler, and
 * the last integration message is kept for the diagnostic text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace _valmeTia
{
    /// <summary>
    /// What the download center and the protected tools need to know about the running Civil 3D: its product
    /// year, the 1E1 palette's place in the host's tool palettes, and the local cache of plain downloads.
    /// </summary>
    internal static class CommercialClientPolicy
    {
        /// <summary>
        /// Set while an integration Idle handler is registered; that handler clears it when it
        /// runs.
        /// </summary>
        private static bool _integrationQueued;
        private static bool _refreshQueued;
        /// <summary>
        /// The last message from TryEnsureCivilMetricPaletteIntegrationNow, shown by the
        /// diagnostic; it stays empty until the first attempt.
        /// </summary>
        private static string _lastIntegrationMessage = string.Empty;

        /// <summary>The Civil 3D year from the host version (R24.0 = 2021 ... R24.3 = 2024, R25.0 = 2025); 0 when unknown.</summary>
        internal static int CurrentCivilYear
        {
            get
            {
                try
                {
                    string[] parts = (Autodesk.AutoCAD.ApplicationServices.Application.Version ?? string.Empty).Split('.');
                    int major, minor;
                    // Only the leading digits of the minor part are used, so anything after them
                    // is ignored. A missing or unparsable part gives 0.
                    if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out major) ||
                        !int.TryParse(new string(parts[1].TakeWhile(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out minor))
                        return 0;
                    if (major == 23) return 2019 + minor;
                    if (major == 24) return 2021 + minor;
                    // From major 25 on, each major covers four product years: 25.0 gives 2025,
                    // 25.1 gives 2026 and 26.0 gives 2029.
                    if (major >= 25) return 2025 + (major - 25) * 4 + minor;
                    return 0;
                }
                catch { return 0; }
            }
        }

        /// <summary>Only inside a known Civil 3D that has the managed tool palette API loaded.</summary>
        internal static bool ShouldEnsureCivilMetricPaletteIntegration()
        {
            return CurrentCivilYear > 0 && FindToolPaletteManager() != null;
        }

        /// <summary>Reloads the host's palette catalogues so the 1E1 palette joins the open profile.</summary>
        internal static bool TryEnsureCivilMetricPaletteIntegrationNow(out bool changed, out string message)
        {
            changed = false;
            try
            {
                object manager = FindToolPaletteManager();
                if (manager == null)
                {
                    message = "AcTcMgd yüklü değil; palette grubu bu oturumda güncellenemedi.";
                }
                else
                {
                    // LoadCatalogs is found and called by reflection. A missing method or a
                    // failing call lands in the catch, where the inner exception of the invocation
                    // wrapper carries the real message.
                    manager.GetType().GetMethod("LoadCatalogs", Type.EmptyTypes).Invoke(manager, null);
                    changed = true;
                    message = "1E1 paleti araç paleti kataloğuna yüklendi.";
                }
            }
            catch (Exception ex)
            {
                message = "Palette grubu güncellenemedi: " + (ex.InnerException ?? ex).Message;
            }
            // Stored on both the success and the failure path, so the diagnostic shows the latest
            // outcome.
            _lastIntegrationMessage = message;
            return changed;
        }

        /// <summary>Tries again once AutoCAD is idle (after the current command).</summary>
        internal static void QueueCivilMetricPaletteIntegration()
        {
            // A call made while a handler is still pending does nothing, so repeated calls cost a
            // single attempt.
            if (_integrationQueued) return;
            _integrationQueued = true;
            EventHandler handler = null;
            handler = (s, e) =>
            {
                // The handler unhooks itself first, so it runs for one Idle event only. It also
                // clears the flag, so a later call can queue again.
                Autodesk.AutoCAD.ApplicationServices.Application.Idle -= handler;
                _integrationQueued = false;
                bool changed;
                string message;
                // Both conditions are checked again at idle time. The window refresh is queued
                // only when the catalogues were actually reloaded.
                if (ShouldEnsureCivilMetricPaletteIntegration() && TryEnsureCivilMetricPaletteIntegrationNow(out changed, out message) && changed)
                    QueueToolPaletteWindowRefresh();
            };
            Autodesk.AutoCAD.ApplicationServices.Application.Idle += handler;
        }

        /// <summary>Closes and reopens the tool palette window once AutoCAD is idle, so it shows the new catalogue.</summary>
        internal static void QueueToolPaletteWindowRefresh()
        {
            if (_refreshQueued) return;
            _refreshQueued = true;
            EventHandler handler = null;
            handler = (s, e) =>
            {
                Autodesk.AutoCAD.ApplicationServices.Application.Idle -= handler;
                _refreshQueued = false;
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // The trailing space ends the second command as Enter would. With no open
                // document, nothing is sent.
                if (doc != null) doc.SendStringToExecute("_TOOLPALETTESCLOSE _TOOLPALETTES ", true, false, false);
            };
            Autodesk.AutoCAD.ApplicationServices.Application.Idle += handler;
        }

        /// <summary>
        /// Three lines: the Civil year or bilinmiyor, whether the palette API is present, and the
        /// last integration message or a dash.
        /// </summary>
        internal static string GetCivilMetricPaletteIntegrationDiagnostic()
        {
            return "Civil yılı: " + (CurrentCivilYear > 0 ? CurrentCivilYear.ToString(CultureInfo.InvariantCulture) : "bilinmiyor") + Environment.NewLine +
                "Palette API (AcTcMgd): " + (FindToolPaletteManager() != null ? "VAR" : "YOK") + Environment.NewLine +
                "Son palette grubu sonucu: " + (_lastIntegrationMessage.Length == 0 ? "-" : _lastIntegrationMessage);
        }

        private static object FindToolPaletteManager()
        {
            try
            {
                // Only assemblies already loaded into the domain are searched, so this never loads
                // AcTcMgd itself; any failure along the chain gives null.
                Assembly acTc = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "AcTcMgd", StringComparison.OrdinalIgnoreCase));
                Type type = acTc == null ? null : acTc.GetType("Autodesk.AutoCAD.Windows.ToolPalette.ToolPaletteManager", false, false);
                PropertyInfo p = type == null ? null : type.GetProperty("Manager", BindingFlags.Public | BindingFlags.Static);
                return p == null ? null : p.GetValue(null, null);
            }
            catch { return null; }
        }

        // Plain downloads are kept once per item under %LocalAppData%\zennorel.NET\DownloadCache\<item>, with the
        // file name and content revision they were downloaded for.
        private static string GetCacheFolder(string itemId)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) local = Path.GetTempPath();
            string safe = (itemId ?? string.Empty).Trim();
            // Characters that are not allowed in file names become underscores, so the item id can
            // serve as a single folder name.
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return Path.Combine(local, "zennorel.NET", "DownloadCache", safe);
        }

        /// <summary>True when a copy of this item's file exists for the same file name and (non-blank) revision.</summary>
        internal static bool TryGetNormalDownloadCache(string itemId, string fileName, string contentRevision, out string path)
        {
            path = null;
            // A blank item id, file name or revision never finds a cached copy.
            if (string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(contentRevision)) return false;
            string folder = GetCacheFolder(itemId);
            string entry = Path.Combine(folder, "entry.txt");
            try
            {
                if (!File.Exists(entry)) return false;
                string[] lines = File.ReadAllLines(entry);
                // entry.txt holds the file name on its first line and the revision on its second.
                // Both compare case-insensitively, and the revision is trimmed on both sides.
                if (lines.Length < 2 || !string.Equals(lines[0], fileName, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(lines[1].Trim(), contentRevision.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
                // Only the name part of the stored line is used, so the file is looked up inside
                // the item's own folder.
                string cached = Path.Combine(folder, Path.GetFileName(lines[0]));
                if (!File.Exists(cached)) return false;
                path = cached;
                return true;
            }
            catch { return false; }
        }

        internal static void StoreNormalDownloadCache(string itemId, string fileName, string contentRevision, string downloadedPath)
        {
            if (string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(contentRevision)) return;
            try
            {
                // The whole old folder is removed first, so no file left from an earlier name
                // stays behind.
                InvalidateNormalDownloadCache(itemId);
                string folder = GetCacheFolder(itemId);
                Directory.CreateDirectory(folder);
                File.Copy(downloadedPath, Path.Combine(folder, Path.GetFileName(fileName)), true);
                // The entry is written after the copy. If the copy fails, no entry points at a
                // missing or partial file, and the lookup reports no cache.
                File.WriteAllLines(Path.Combine(folder, "entry.txt"), new[] { fileName, contentRevision.Trim() });
            }
            catch { }
        }

        internal static void InvalidateNormalDownloadCache(string itemId)
        {
            // Blank ids are ignored; a folder that cannot be deleted is left as it is, without an
            // error.
            if (string.IsNullOrWhiteSpace(itemId)) return;
            try
            {
                string folder = GetCacheFolder(itemId);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch { }
        }
    }
}
