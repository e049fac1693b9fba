/*
 * Provides cached identifiers for the loaded plugin assembly: an uppercase hex SHA-256 of its file
 * on disk and its manifest module version ID. Each value is computed once under a shared lock and
 * then reused.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace _valmeTia.LicenseV2
{
    /// <summary>
    /// Identity of the running plugin DLL.
    /// The hash is computed from the assembly file that was loaded.
    /// </summary>
    internal static class SecureAssemblyIdentity
    {
        private static readonly object Sync = new object();
        private static string _sha256;
        private static string _mvid;

        internal static string GetSha256()
        {
            lock (Sync)
            {
                if (!string.IsNullOrWhiteSpace(_sha256)) return _sha256;
                string path = Assembly.GetExecutingAssembly().Location;
                // Throws when the assembly has no file location, as when it was loaded from bytes,
                // since there is then no file to hash.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new InvalidOperationException("zennorel.NET calisan DLL yolu okunamadi.");
                // The share flags let the file open even while other handles hold it for writing
                // or deletion. BitConverter gives "AB-01" for the bytes 0xAB,0x01, and removing
                // the dashes leaves "AB01".
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    _sha256 = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty);
                }
                return _sha256;
            }
        }

        internal static string GetMvid()
        {
            lock (Sync)
            {
                if (!string.IsNullOrWhiteSpace(_mvid)) return _mvid;
                // Format "D" yields the 32 hex digits grouped with hyphens.
                _mvid = Assembly.GetExecutingAssembly().ManifestModule.ModuleVersionId.ToString("D");
                return _mvid;
            }
        }
    }
}
