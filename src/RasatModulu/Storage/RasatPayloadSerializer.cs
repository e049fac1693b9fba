/*
 * Converts a RasatDatabase to and from GZip-compressed UTF-8 XML bytes using one shared
 * XmlSerializer. It also repairs databases whose members came back null, stamps the save metadata,
 * hashes payloads to a lowercase hex SHA-256 string and builds the per-database SQLite cache path.
 * TouchMetaBeforeSave calls EnsureDatabaseIntegrity itself, so Meta exists before Revision is
 * raised.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Storage
{
    /// <summary>
    /// The stored form of a RasatDatabase: XmlSerializer text, GZip-compressed. Both the DWG
    /// Xrecord and the SQLite cache keep these bytes.
    /// </summary>
    public static class RasatPayloadSerializer
    {
        /// <summary>
        /// The serializer is created once for the type and shared by both directions.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RasatDatabase));

        /// <summary>Null lists become empty ones and a database without an identity gets a new GUID.</summary>
        public static void EnsureDatabaseIntegrity(RasatDatabase database)
        {
            if (database == null) return;
            if (database.Meta == null) database.Meta = new RasatDatabaseMeta();
            // Format "N" gives 32 hex digits with no hyphens. The GUID names the SQLite cache file
            // and is compared on Load to pair the drawing copy with its cache.
            if (string.IsNullOrWhiteSpace(database.Meta.DatabaseGuid)) database.Meta.DatabaseGuid = Guid.NewGuid().ToString("N");
            if (database.Meta.LastChecksum == null) database.Meta.LastChecksum = "";
            if (database.Sets == null) database.Sets = new System.Collections.Generic.List<RasatSet>();
            if (database.Periods == null) database.Periods = new System.Collections.Generic.List<RasatPeriod>();
            if (database.Measurements == null) database.Measurements = new System.Collections.Generic.List<RasatMeasurement>();
            if (database.Overrides == null) database.Overrides = new System.Collections.Generic.List<RasatOverride>();
            if (database.Summaries == null) database.Summaries = new System.Collections.Generic.List<RasatSummary>();
            if (database.ControlPoints == null) database.ControlPoints = new System.Collections.Generic.List<RasatControlPoint>();
            if (database.PoligonChains == null) database.PoligonChains = new System.Collections.Generic.List<RasatPoligonChainDefinition>();
            if (database.TrigNivelmanElevations == null) database.TrigNivelmanElevations = new System.Collections.Generic.List<RasatTrigNivelmanElevation>();
            if (database.ImportAudits == null) database.ImportAudits = new System.Collections.Generic.List<RasatImportAudit>();
            // Null entries in Sets are left in place; only existing sets with a null Points list
            // get an empty one.
            foreach (RasatSet set in database.Sets)
                if (set != null && set.Points == null) set.Points = new System.Collections.Generic.List<RasatPointDefinition>();
        }

        /// <summary>Each save raises the revision and stamps the time and the store that wrote it.</summary>
        public static void TouchMetaBeforeSave(RasatDatabase database, string savedBy)
        {
            if (database == null) return;
            EnsureDatabaseIntegrity(database);
            // Revision 4 becomes 5. HybridRasatRepository.Load prefers the cache only when the
            // cache's revision is strictly higher than the drawing's.
            database.Meta.Revision++;
            // The time is local, not UTC.
            database.Meta.LastSavedAt = DateTime.Now;
            database.Meta.LastSavedBy = savedBy ?? "";
        }

        public static byte[] SerializeToCompressedBytes(RasatDatabase database)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // leaveOpen true keeps output usable after the GZip stream is disposed. The inner
                // usings must close first so the gzip footer is written before ToArray reads the
                // bytes.
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress, true))
                using (StreamWriter writer = new StreamWriter(zip, new UTF8Encoding(false)))
                {
                    Serializer.Serialize(writer, database ?? new RasatDatabase());
                }
                return output.ToArray();
            }
        }

        public static RasatDatabase DeserializeFromCompressedBytes(byte[] data)
        {
            // Null or empty bytes give a fresh empty database rather than an error. Bytes that are
            // not valid gzip or XML still throw.
            if (data == null || data.Length == 0) return new RasatDatabase();
            using (MemoryStream input = new MemoryStream(data))
            using (GZipStream zip = new GZipStream(input, CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
            {
                return Serializer.Deserialize(reader) as RasatDatabase ?? new RasatDatabase();
            }
        }

        public static string ComputeSha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Null is hashed as an empty array, so the result is always 64 lowercase hex
                // characters.
                byte[] hash = sha.ComputeHash(data ?? new byte[0]);
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }

    public static class RasatStoragePathHelper
    {
        /// <summary>The SQLite cache of one Rasat database, in a RasatCache folder beside the plug-in's settings file.</summary>
        public static string GetSqliteCachePath(string databaseGuid)
        {
            // The folder is the directory of the plug-in's settings file and is not created here.
            // A blank GUID maps every database to a shared "default.sqlite"; GUID "abc" gives
            // <settings folder>\RasatCache\abc.sqlite.
            string folder = Path.Combine(Path.GetDirectoryName(SettingsPath.GetSettingsFilePath()), "RasatCache");
            string name = string.IsNullOrWhiteSpace(databaseGuid) ? "default" : databaseGuid.Trim();
            return Path.Combine(folder, name + ".sqlite");
        }
    }
}
