/*
 * Keeps one working-state object per drawing database for the life of the process. Getir derives a
 * string key for the database and returns the state stored under that key, creating and storing a
 * new one on the first request. The dictionary is shared static state guarded by one lock. Keys
 * compare case-insensitively, so paths that differ only in letter case share a state.
 */
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.Moduller._1E1Akarsu.Models;
using System;
using System.Collections.Generic;

namespace _valmeTia.Moduller._1E1Akarsu.Runtime
{
    internal static class _1E1AkarsuOturum
    {
        private static readonly object Kilit = new object();
        private static readonly Dictionary<string, _1E1AkarsuCalismaDurumu> Durumlar =
            new Dictionary<string, _1E1AkarsuCalismaDurumu>(StringComparer.OrdinalIgnoreCase);

        public static _1E1AkarsuCalismaDurumu Getir(Database database)
        {
            if (database == null) throw new ArgumentNullException("database");

            string anahtar = AnahtarOlustur(database);

            lock (Kilit)
            {
                _1E1AkarsuCalismaDurumu durum;
                // The lookup and the insert happen under the same lock, so concurrent callers
                // asking for one key get the same instance.
                if (!Durumlar.TryGetValue(anahtar, out durum))
                {
                    durum = new _1E1AkarsuCalismaDurumu();
                    Durumlar.Add(anahtar, durum);
                }

                return durum;
            }
        }

        /// <summary>
        /// Tries the fingerprint with the file name, then the file name, then the object hash. The prefixes keep the
        /// three key kinds from colliding. A hash key is tied to this object instance only.
        /// </summary>
        private static string AnahtarOlustur(Database database)
        {
            // Any exception thrown while reading a property is swallowed, so the next key source
            // is tried instead.
            try
            {
                string fingerprint = database.FingerprintGuid;
                if (!string.IsNullOrWhiteSpace(fingerprint))
                    return "FG:" + fingerprint.Trim() + "|" + (database.Filename ?? string.Empty).Trim();
            }
            catch
            {
            }

            try
            {
                string path = database.Filename;
                if (!string.IsNullOrWhiteSpace(path))
                    return "FN:" + path.Trim();
            }
            catch
            {
            }

            return "DB:" + database.GetHashCode().ToString();
        }
    }
}
