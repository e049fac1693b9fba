/*
 * Keeps the whole observation database as one compressed blob in a single-row SQLite table and
 * serves every read and write from an in-memory copy. Load fills the copy from the file once and
 * later calls return that same object. Save replaces the copy and rewrites the row inside a
 * transaction, and the override methods change the copy and then save the whole database again.
 * Any read problem yields a new empty database instead of an exception.
 */
using _valmeTia.RasatModulu.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace _valmeTia.RasatModulu.Storage
{
    public class SqliteRasatCacheRepository : IRasatRepository
    {
        private readonly string _sqlitePath;
        /// <summary>
        /// In-memory copy shared by every method after the first Load or Save; lists returned from
        /// it are the live collections, so changes to them affect what is saved next.
        /// </summary>
        private RasatDatabase _cache;

        public string SqlitePath
        {
            get { return _sqlitePath; }
        }

        public SqliteRasatCacheRepository(string sqlitePath)
        {
            _sqlitePath = sqlitePath ?? "";
        }

        /// <summary>
        /// Integrity is ensured before DatabaseGuid is read, since the SQLite file path is derived
        /// from that Guid.
        /// </summary>
        public static SqliteRasatCacheRepository CreateForDatabase(RasatDatabase database)
        {
            if (database == null)
                database = new RasatDatabase();

            RasatPayloadSerializer.EnsureDatabaseIntegrity(database);

            string path = RasatStoragePathHelper.GetSqliteCachePath(database.Meta.DatabaseGuid);
            return new SqliteRasatCacheRepository(path);
        }

        /// <summary>
        /// The file is read only on the first call; later calls ignore any changes made to the file
        /// by others.
        /// </summary>
        public RasatDatabase Load()
        {
            if (_cache != null)
                return _cache;

            _cache = LoadFromSqlite();

            if (_cache == null)
                _cache = new RasatDatabase();

            // Integrity is ensured on every freshly loaded copy, including the empty database
            // produced by a failed read.
            RasatPayloadSerializer.EnsureDatabaseIntegrity(_cache);
            return _cache;
        }

        public void Save(RasatDatabase database)
        {
            if (database == null)
                database = new RasatDatabase();

            RasatPayloadSerializer.EnsureDatabaseIntegrity(database);
            // The cache is updated before writing, so a failed write throws while the in-memory
            // copy already holds the new data; a blank path updates the cache only.
            _cache = database;
            SaveToSqlite(database);
        }

        public List<RasatSet> GetSets()
        {
            return Load().Sets;
        }

        public List<RasatPeriod> GetPeriods()
        {
            return Load().Periods;
        }

        /// <summary>
        /// Filters the cached measurements and returns a new list, so adding to it does not change
        /// the database.
        /// </summary>
        public List<RasatMeasurement> GetMeasurements(int setId, int pointId)
        {
            RasatDatabase db = Load();

            return db.Measurements
                .Where(x => x.SetId == setId && x.PointId == pointId)
                .ToList();
        }

        public List<RasatMeasurement> GetMeasurementsBySet(int setId)
        {
            RasatDatabase db = Load();

            return db.Measurements
                .Where(x => x.SetId == setId)
                .ToList();
        }

        /// <summary>
        /// An override is identified by set, point, period and value kind together; the first match
        /// is returned.
        /// </summary>
        public RasatOverride GetOverride(int setId, int pointId, int periodId, RasatValueKind valueKind)
        {
            RasatDatabase db = Load();

            return db.Overrides.FirstOrDefault(x =>
                x.SetId == setId &&
                x.PointId == pointId &&
                x.PeriodId == periodId &&
                x.ValueKind == valueKind);
        }

        /// <summary>
        /// A matching override has its fields updated in place, so the stored object keeps its
        /// identity and only the listed fields change; otherwise the given object itself is added.
        /// The whole database is saved either way.
        /// </summary>
        public void AddOrUpdateOverride(RasatOverride rasatOverride)
        {
            if (rasatOverride == null)
                return;

            RasatDatabase db = Load();

            RasatOverride existing = GetOverride(
                rasatOverride.SetId,
                rasatOverride.PointId,
                rasatOverride.PeriodId,
                rasatOverride.ValueKind);

            if (existing == null)
            {
                db.Overrides.Add(rasatOverride);
            }
            else
            {
                existing.Ignore = rasatOverride.Ignore;
                existing.ManualEdit = rasatOverride.ManualEdit;
                existing.ManualValue = rasatOverride.ManualValue;
                existing.Note = rasatOverride.Note;
                existing.UpdatedAt = rasatOverride.UpdatedAt;
            }

            Save(db);
        }

        public void RemoveOverride(int setId, int pointId, int periodId, RasatValueKind valueKind)
        {
            RasatDatabase db = Load();

            RasatOverride existing = GetOverride(setId, pointId, periodId, valueKind);
            if (existing == null)
                return;

            db.Overrides.Remove(existing);
            Save(db);
        }

        /// <summary>
        /// Any failure to open or query the file gives false rather than an exception.
        /// </summary>
        public bool ExistsAndHasPayload()
        {
            if (string.IsNullOrWhiteSpace(_sqlitePath))
                return false;

            if (!System.IO.File.Exists(_sqlitePath))
                return false;

            try
            {
                using (SQLiteConnection conn = CreateConnection())
                {
                    conn.Open();
                    // Creating the table here means an existing file without the table simply
                    // reports no payload.
                    EnsureTable(conn);

                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM RasatPayload WHERE Id = 1;";
                        object scalar = cmd.ExecuteScalar();

                        int count = Convert.ToInt32(scalar);
                        return count > 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A blank path, a missing file, no row, an empty payload or any exception all give a new
        /// empty database.
        /// </summary>
        private RasatDatabase LoadFromSqlite()
        {
            if (string.IsNullOrWhiteSpace(_sqlitePath))
                return new RasatDatabase();

            if (!System.IO.File.Exists(_sqlitePath))
                return new RasatDatabase();

            try
            {
                using (SQLiteConnection conn = CreateConnection())
                {
                    conn.Open();
                    EnsureTable(conn);

                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Payload, Checksum FROM RasatPayload WHERE Id = 1 LIMIT 1;";

                        using (SQLiteDataReader rd = cmd.ExecuteReader())
                        {
                            if (!rd.Read())
                                return new RasatDatabase();

                            byte[] payload = rd["Payload"] as byte[];
                            string checksum = "";

                            if (rd["Checksum"] != null && rd["Checksum"] != DBNull.Value)
                                checksum = Convert.ToString(rd["Checksum"]);

                            if (payload == null || payload.Length == 0)
                                return new RasatDatabase();

                            RasatDatabase db = RasatPayloadSerializer.DeserializeFromCompressedBytes(payload);
                            RasatPayloadSerializer.EnsureDatabaseIntegrity(db);
                            // The checksum stored beside the payload is copied into the metadata
                            // of the loaded database.
                            db.Meta.LastChecksum = checksum;

                            return db;
                        }
                    }
                }
            }
            catch
            {
                return new RasatDatabase();
            }
        }

        /// <summary>
        /// Serializes, hashes and writes in that order; the SHA-256 checksum is computed over the
        /// compressed bytes that are stored.
        /// </summary>
        private void SaveToSqlite(RasatDatabase database)
        {
            if (string.IsNullOrWhiteSpace(_sqlitePath))
                return;

            RasatPayloadSerializer.EnsureDatabaseIntegrity(database);
            EnsureSqliteDirectory();

            // The whole database is written on every save, even when a single override changed.
            byte[] payload = RasatPayloadSerializer.SerializeToCompressedBytes(database);
            string checksum = RasatPayloadSerializer.ComputeSha256(payload);
            database.Meta.LastChecksum = checksum;

            using (SQLiteConnection conn = CreateConnection())
            {
                conn.Open();
                EnsureTable(conn);

                // The replace runs inside a transaction so the row is either fully replaced or
                // left as it was.
                using (SQLiteTransaction tr = conn.BeginTransaction())
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tr;
                        // INSERT OR REPLACE on the fixed Id 1 keeps the table at one row,
                        // overwriting the previous payload.
                        cmd.CommandText = @"INSERT OR REPLACE INTO RasatPayload
                            (
                                Id,
                                DatabaseGuid,
                                SchemaVersion,
                                Revision,
                                LastSavedAt,
                                Payload,
                                Checksum,
                                UpdatedAt
                            )
                            VALUES
                            (
                                1,
                                @DatabaseGuid,
                                @SchemaVersion,
                                @Revision,
                                @LastSavedAt,
                                @Payload,
                                @Checksum,
                                @UpdatedAt
                            );";

                        cmd.Parameters.Add("@DatabaseGuid", DbType.String).Value = database.Meta.DatabaseGuid;
                        cmd.Parameters.Add("@SchemaVersion", DbType.Int32).Value = database.Meta.SchemaVersion;
                        cmd.Parameters.Add("@Revision", DbType.Int64).Value = database.Meta.Revision;
                        // The round-trip "o" format keeps the timestamp's full precision and kind
                        // as text.
                        cmd.Parameters.Add("@LastSavedAt", DbType.String).Value = database.Meta.LastSavedAt.ToString("o");
                        cmd.Parameters.Add("@Payload", DbType.Binary).Value = payload;
                        cmd.Parameters.Add("@Checksum", DbType.String).Value = checksum;
                        // UpdatedAt records local machine time of this write, separate from the
                        // database's own LastSavedAt.
                        cmd.Parameters.Add("@UpdatedAt", DbType.String).Value = DateTime.Now.ToString("o");

                        cmd.ExecuteNonQuery();
                    }

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Each operation opens its own short-lived connection to the configured file.
        /// </summary>
        private SQLiteConnection CreateConnection()
        {
            SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
            sb.DataSource = _sqlitePath;
            sb.Version = 3;

            return new SQLiteConnection(sb.ToString());
        }

        /// <summary>
        /// A path with no directory part is used as given, with no folder created.
        /// </summary>
        private void EnsureSqliteDirectory()
        {
            string folder = System.IO.Path.GetDirectoryName(_sqlitePath);
            if (string.IsNullOrWhiteSpace(folder))
                return;

            if (!System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Idempotent, so every connection can run it before touching the table.
        /// </summary>
        private void EnsureTable(SQLiteConnection conn)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS RasatPayload
                    (
                        Id INTEGER PRIMARY KEY,
                        DatabaseGuid TEXT,
                        SchemaVersion INTEGER,
                        Revision INTEGER,
                        LastSavedAt TEXT,
                        Payload BLOB NOT NULL,
                        Checksum TEXT,
                        UpdatedAt TEXT
                    );";

                cmd.ExecuteNonQuery();
            }
        }
    }
}
