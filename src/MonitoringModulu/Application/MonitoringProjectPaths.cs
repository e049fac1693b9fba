/*
 * Builds and checks the folder layout of a monitoring project: a root named with the
 * _1E1Monitoring suffix, holding the database file and three subfolders. Every instance goes
 * through the private constructor, which stores the full root path. The other paths are derived
 * from that root. Creating a project, converting an old database, and rebuilding an emptied
 * project folder all end in a folder with the subfolders in place. Create and
 * RestoreEmptyProjectFolder also bring the database up to the current schema. Separate helpers
 * list and delete half-created folders, and only folders matching the pattern may be deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using _valmeTia.MonitoringModulu.Storage;

namespace _valmeTia.MonitoringModulu.Application
{
    /// <summary>
    /// Folder layout of a monitoring project: &lt;name&gt;_1E1Monitoring holding monitoring.db,
    /// RawData, Reports and Backups.
    /// </summary>
    internal sealed class MonitoringProjectPaths
    {
        internal const string FolderSuffix = "_1E1Monitoring";
        internal const string DatabaseFileName = "monitoring.db";

        /// <summary>
        /// The path is made absolute here, so every derived path and every later comparison uses
        /// the full form.
        /// </summary>
        private MonitoringProjectPaths(string root)
        {
            RootDirectory = Path.GetFullPath(root);
        }

        internal string RootDirectory { get; }
        internal string DatabasePath => Path.Combine(RootDirectory, DatabaseFileName);
        internal string RawDataDirectory => Path.Combine(RootDirectory, "RawData");
        internal string ReportsDirectory => Path.Combine(RootDirectory, "Reports");
        internal string BackupsDirectory => Path.Combine(RootDirectory, "Backups");

        /// <summary>
        /// Creates a new project folder with an empty schema-5 database.
        /// </summary>
        internal static MonitoringProjectPaths Create(string parentDirectory, string name)
        {
            // Layout throws when the folder already exists, so Create never writes into an
            // existing project.
            MonitoringProjectPaths paths = Layout(parentDirectory, name);
            using (var db = new MonitoringDatabase(paths.DatabasePath, false))
                MonitoringMigrations.EnsureCurrent(db, null);
            return paths;
        }

        internal static MonitoringProjectPaths Open(string directoryOrDatabasePath)
        {
            if (string.IsNullOrWhiteSpace(directoryOrDatabasePath)) throw new ArgumentException("Proje klasörü seçin.");
            // Accepts either the database file or its folder. When the argument is an existing
            // file, its directory is used, and monitoring.db must still exist there.
            string root = File.Exists(directoryOrDatabasePath) ? Path.GetDirectoryName(Path.GetFullPath(directoryOrDatabasePath)) : directoryOrDatabasePath;
            var paths = new MonitoringProjectPaths(root);
            if (!File.Exists(paths.DatabasePath))
                throw new FileNotFoundException("Seçilen klasörde monitoring.db bulunamadı.", paths.DatabasePath);
            // Recreates any missing subfolder of an opened project.
            paths.EnsureFolders();
            return paths;
        }

        /// <summary>
        /// Copies an old *.monitoring.sqlite into a new project folder; the source stays unchanged.
        /// The copy is migrated when the project is opened.
        /// </summary>
        internal static MonitoringProjectPaths ConvertLegacy(string legacyDatabasePath, string destinationParent)
        {
            if (!File.Exists(legacyDatabasePath)) throw new FileNotFoundException("Eski proje dosyası bulunamadı.", legacyDatabasePath);
            string name = Path.GetFileName(legacyDatabasePath);
            // The longer extension is tried first. For example, "Site.monitoring.sqlite" gives
            // "Site" and not "Site.monitoring".
            foreach (string extension in new[] { ".monitoring.sqlite", ".sqlite" })
                if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) { name = name.Substring(0, name.Length - extension.Length); break; }
            MonitoringProjectPaths paths = Layout(destinationParent, name);
            // The copy goes into the freshly laid-out folder as monitoring.db. The old file is
            // only read.
            File.Copy(legacyDatabasePath, paths.DatabasePath);
            return paths;
        }

        /// <summary>
        /// Builds a new empty database and its Project row in a project folder that lost its
        /// monitoring.db. The project takes the folder's name.
        /// </summary>
        internal static MonitoringProjectPaths RestoreEmptyProjectFolder(string directory, string axisX, string axisY, string timeZoneId)
        {
            // Only a folder that passes the empty-folder check is rebuilt. Anything else throws
            // before any folder or file is created.
            string root = FindRecoverableEmptyProjectFolder(directory);
            if (root == null) throw new InvalidOperationException("Klasör boş bir monitoring proje klasörü değil.");
            var paths = new MonitoringProjectPaths(root);
            paths.EnsureFolders();
            string folder = Path.GetFileName(paths.RootDirectory);
            // The suffix is removed from the end of the folder name. For example,
            // "Dam_1E1Monitoring" gives the project name "Dam".
            string name = folder.Substring(0, folder.Length - FolderSuffix.Length);
            using (var db = new MonitoringDatabase(paths.DatabasePath, false))
            {
                MonitoringMigrations.EnsureCurrent(db, null);
                // The schema is brought up to date before the row is inserted. The insert then
                // runs inside Atomic with the values in this order: new id, name, time zone, X
                // axis, Y axis, and a literal 1.
                db.Atomic(() => db.Execute("INSERT INTO Project VALUES(@p0,@p1,@p2,@p3,@p4,1)",
                    Guid.NewGuid().ToString("D"), name, timeZoneId, axisX, axisY));
            }
            return paths;
        }

        /// <summary>
        /// Returns the selected *_1E1Monitoring folder when it has no monitoring.db and holds no
        /// measurement or backup file; otherwise null.
        /// </summary>
        internal static string FindRecoverableEmptyProjectFolder(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return null;
            // Trailing separators are trimmed so that GetFileName returns the folder's own name.
            // For example, "Dam_1E1Monitoring\" gives "Dam_1E1Monitoring".
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Path.GetFileName(root).EndsWith(FolderSuffix, StringComparison.OrdinalIgnoreCase)) return null;
            if (File.Exists(Path.Combine(root, DatabaseFileName))) return null;
            // Any file at any depth disqualifies the folder. Empty subfolders are allowed.
            if (Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Any()) return null;
            return root;
        }

        /// <summary>
        /// Folders left by an interrupted create: &lt;name&gt;_1E1Monitoring.creating-&lt;guid&gt;.
        /// </summary>
        internal static IReadOnlyList<string> FindRecoveryArtifacts(string parentDirectory)
        {
            if (string.IsNullOrWhiteSpace(parentDirectory) || !Directory.Exists(parentDirectory)) return new string[0];
            // Sorted case-insensitively so the list order is stable. A missing or blank parent
            // gives an empty list instead of throwing.
            return Directory.GetDirectories(parentDirectory, "*" + FolderSuffix + ".creating-*")
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        internal static void RemoveRecoveryArtifact(string parentDirectory, string artifactPath)
        {
            string full = Path.GetFullPath(artifactPath);
            // The recursive delete is allowed only when the path, compared in full and
            // case-insensitively, is one of the listed half-created folders under this parent.
            if (!FindRecoveryArtifacts(parentDirectory).Any(path => string.Equals(Path.GetFullPath(path), full, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Yalnız yarım kalmış proje klasörleri silinebilir.");
            Directory.Delete(full, true);
        }

        private static MonitoringProjectPaths Layout(string parentDirectory, string name)
        {
            if (string.IsNullOrWhiteSpace(parentDirectory) || !Directory.Exists(parentDirectory))
                throw new DirectoryNotFoundException("Ana klasör bulunamadı.");
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Proje adı gerekli.");
            // Characters not allowed in file names, plus ':', '\' and '/', are replaced with '_'.
            // For example, "A/B:1" becomes "A_B_1".
            string clean = new string(name.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' || c == '\\' || c == '/' ? '_' : c).ToArray());
            var paths = new MonitoringProjectPaths(Path.Combine(parentDirectory, clean + FolderSuffix));
            if (Directory.Exists(paths.RootDirectory))
                throw new IOException("Bu adla bir monitoring proje klasörü zaten var: " + paths.RootDirectory);
            paths.EnsureFolders();
            return paths;
        }

        private void EnsureFolders()
        {
            // CreateDirectory does nothing for a folder that already exists, so this is safe to
            // call on a complete project.
            Directory.CreateDirectory(RootDirectory);
            Directory.CreateDirectory(RawDataDirectory);
            Directory.CreateDirectory(ReportsDirectory);
            Directory.CreateDirectory(BackupsDirectory);
        }
    }
}
