/*
 * Holds the storage settings and the repository through which the Rasat forms read and write. Load
 * reads the drawing's copy once and swaps in the SQLite copy when it has the same database GUID
 * and a higher revision. It then repairs null members and keeps the result in memory. Later calls,
 * including every query method, return that same object. Save writes to the drawing first, then
 * replaces the in-memory copy and mirrors it to SQLite when enabled. The override methods edit the
 * loaded database and save it at once.
 */
using System.Collections.Generic;
using System.Linq;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Storage
{
    public class RasatStorageSettings
    {
        /// <summary>When set, each save is mirrored into the SQLite cache and a newer cache wins on load.</summary>
        public bool UseSqliteCache { get; set; }

        public RasatStorageSettings()
        {
            UseSqliteCache = true;
        }
    }

    public static class RasatStorageSettingsProvider
    {
        /// <summary>
        /// These are process-wide settings read by repositories created through Current. Assigning
        /// null restores the defaults instead of storing null.
        /// </summary>
        private static RasatStorageSettings _current = new RasatStorageSettings();

        public static RasatStorageSettings Current
        {
            get { return _current; }
            set { _current = value ?? new RasatStorageSettings(); }
        }
    }

    /// <summary>
    /// The drawing (DWG named objects dictionary) is the primary store; the SQLite cache keyed by
    /// the database GUID mirrors every save and is taken on load when it holds a later revision.
    /// </summary>
    public class HybridRasatRepository : IRasatRepository
    {
        private readonly RasatStorageSettings _settings;
        private readonly DwgInternalRasatRepository _dwg = new DwgInternalRasatRepository();
        /// <summary>
        /// This is set by the first Load or by any Save. Once it is set, Load reads neither store
        /// again for this instance.
        /// </summary>
        private RasatDatabase _cache;

        public HybridRasatRepository(RasatStorageSettings settings)
        {
            _settings = settings ?? new RasatStorageSettings();
        }

        public RasatDatabase Load()
        {
            if (_cache != null) return _cache;
            RasatDatabase database = _dwg.Load();
            if (_settings.UseSqliteCache)
            {
                RasatDatabase cached = SqliteRasatCacheRepository.CreateForDatabase(database).Load();
                // Both a matching GUID and a strictly higher revision are needed. A cache from
                // another database, or one at the same or a lower revision, is ignored.
                if (cached != null && cached.Meta.DatabaseGuid == database.Meta.DatabaseGuid && cached.Meta.Revision > database.Meta.Revision)
                    database = cached;
            }
            // The database is repaired after the choice between the two copies, so whichever copy
            // is kept has non-null lists and a GUID.
            RasatPayloadSerializer.EnsureDatabaseIntegrity(database);
            _cache = database;
            return _cache;
        }

        public void Save(RasatDatabase database)
        {
            // A null argument saves an empty database, which then becomes the cached one.
            if (database == null) database = new RasatDatabase();
            _dwg.Save(database);
            _cache = database;
            if (_settings.UseSqliteCache)
                SqliteRasatCacheRepository.CreateForDatabase(database).Save(database);
        }

        public List<RasatSet> GetSets() { return Load().Sets; }

        public List<RasatPeriod> GetPeriods() { return Load().Periods; }

        public List<RasatMeasurement> GetMeasurements(int setId, int pointId)
        {
            // Each call filters the cached list afresh and returns a new list. Adding to or
            // removing from the returned list does not change the database.
            return Load().Measurements.Where(x => x.SetId == setId && x.PointId == pointId).ToList();
        }

        public List<RasatMeasurement> GetMeasurementsBySet(int setId)
        {
            return Load().Measurements.Where(x => x.SetId == setId).ToList();
        }

        public RasatOverride GetOverride(int setId, int pointId, int periodId, RasatValueKind valueKind)
        {
            return Load().Overrides.FirstOrDefault(x => x.SetId == setId && x.PointId == pointId && x.PeriodId == periodId && x.ValueKind == valueKind);
        }

        public void AddOrUpdateOverride(RasatOverride rasatOverride)
        {
            if (rasatOverride == null) return;
            RasatDatabase db = Load();
            // The lookup uses the four-part key. The first matching override is replaced by the
            // new object rather than merged with it, and the database is saved at once.
            RasatOverride old = GetOverride(rasatOverride.SetId, rasatOverride.PointId, rasatOverride.PeriodId, rasatOverride.ValueKind);
            if (old != null) db.Overrides.Remove(old);
            db.Overrides.Add(rasatOverride);
            Save(db);
        }

        public void RemoveOverride(int setId, int pointId, int periodId, RasatValueKind valueKind)
        {
            RasatDatabase db = Load();
            RasatOverride old = GetOverride(setId, pointId, periodId, valueKind);
            // When no override matches, nothing is saved.
            if (old == null) return;
            db.Overrides.Remove(old);
            Save(db);
        }
    }
}
