/*
 * Keeps the whole RasatDatabase inside the active drawing as a single Xrecord under a fixed key in
 * the named objects dictionary. Load reads and deserializes it once per drawing and caches the
 * result; query methods filter the cached lists, and the mutating methods edit the cached object
 * and then call Save, which serializes and rewrites the entire record. On write, the serializer's
 * bytes are Base64-encoded and stored as a header text entry followed by text chunks. On read,
 * that text form is accepted, and so is a sequence of binary chunks. Every drawing access runs
 * inside a document lock and a transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Storage
{
    public class DwgInternalRasatRepository : IRasatRepository
    {
        /// <summary>
        /// Changing either string makes data already stored in drawings unreadable: RootKey is the
        /// dictionary key, and TextPayloadHeader is the marker that reading looks for.
        /// </summary>
        private const string RootKey = "A7F3B20D_1E1_RASAT_DB_V1";
        private const string TextPayloadHeader = "1E1_RASAT_DB_BASE64_V1";
        /// <summary>
        /// Number of Base64 characters per text entry. A 1000-character string, for example, is
        /// written as the header plus five entries: four of 240 and one of 40.
        /// </summary>
        private const int TextChunkSize = 240;

        /// <summary>
        /// The cache is valid only for the Database it came from, and Load compares the two by
        /// reference, so these fields must always be set together.
        /// </summary>
        private RasatDatabase _cache;
        private Database _cacheDb;

        /// <summary>
        /// The cache belongs to the drawing it was loaded from; when another drawing becomes
        /// active, that drawing's data is loaded and replaces the cache.
        /// </summary>
        public RasatDatabase Load()
        {
            // With no open document, activeDb is null. A cache stored while no document was open
            // therefore matches again until a drawing becomes active.
            Database activeDb = GetActiveDatabase();
            if (_cache != null && _cacheDb == activeDb)
                return _cache;

            _cache = LoadFromDwg();
            _cacheDb = activeDb;
            if (_cache == null)
                _cache = new RasatDatabase();

            RasatPayloadSerializer.EnsureDatabaseIntegrity(_cache);
            return _cache;
        }

        /// <summary>
        /// A null argument is saved as a new empty database and overwrites the stored record. The
        /// cache is updated before writing; with no active document the write is skipped silently,
        /// and only the cache changes.
        /// </summary>
        public void Save(RasatDatabase database)
        {
            if (database == null)
                database = new RasatDatabase();

            RasatPayloadSerializer.EnsureDatabaseIntegrity(database);
            RasatPayloadSerializer.TouchMetaBeforeSave(database, "DWG");

            _cache = database;
            _cacheDb = GetActiveDatabase();
            SaveToDwg(database);
        }

        /// <summary>
        /// Returns the cached list itself. Changes to it alter the cache but reach the drawing only
        /// when Save is called.
        /// </summary>
        public List<RasatSet> GetSets()
        {
            return Load().Sets;
        }

        public List<RasatPeriod> GetPeriods()
        {
            return Load().Periods;
        }

        public List<RasatMeasurement> GetMeasurements(int setId, int pointId)
        {
            // ToList builds a new list, but its elements are the cached objects, so editing them
            // changes the cache.
            return Load().Measurements.Where(x => x.SetId == setId && x.PointId == pointId).ToList();
        }

        public List<RasatMeasurement> GetMeasurementsBySet(int setId)
        {
            return Load().Measurements.Where(x => x.SetId == setId).ToList();
        }

        /// <summary>
        /// Returns the first override that matches all four keys, or null when none does.
        /// </summary>
        public RasatOverride GetOverride(int setId, int pointId, int periodId, RasatValueKind valueKind)
        {
            return Load().Overrides.FirstOrDefault(x =>
                x.SetId == setId &&
                x.PointId == pointId &&
                x.PeriodId == periodId &&
                x.ValueKind == valueKind);
        }

        /// <summary>
        /// A null argument does nothing. When a match exists, its fields are overwritten and the
        /// passed object is not stored; otherwise the passed instance itself is added. Either way
        /// the whole database is then saved.
        /// </summary>
        public void AddOrUpdateOverride(RasatOverride rasatOverride)
        {
            if (rasatOverride == null)
                return;

            RasatDatabase db = Load();

            RasatOverride old = GetOverride(
                rasatOverride.SetId,
                rasatOverride.PointId,
                rasatOverride.PeriodId,
                rasatOverride.ValueKind);

            if (old == null)
            {
                db.Overrides.Add(rasatOverride);
            }
            else
            {
                old.Ignore = rasatOverride.Ignore;
                old.ManualEdit = rasatOverride.ManualEdit;
                old.ManualValue = rasatOverride.ManualValue;
                old.Note = rasatOverride.Note;
                old.UpdatedAt = rasatOverride.UpdatedAt;
            }

            Save(db);
        }

        /// <summary>
        /// Removes only the first match, and saves only when one was found.
        /// </summary>
        public void RemoveOverride(int setId, int pointId, int periodId, RasatValueKind valueKind)
        {
            RasatDatabase db = Load();

            RasatOverride old = GetOverride(setId, pointId, periodId, valueKind);
            if (old == null)
                return;

            db.Overrides.Remove(old);
            Save(db);
        }

        private static Database GetActiveDatabase()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            return doc == null ? null : doc.Database;
        }

        /// <summary>
        /// A missing document, dictionary, key or Xrecord, or an empty payload, each give an empty
        /// database without committing the transaction. Deserialization errors reach the caller.
        /// </summary>
        private RasatDatabase LoadFromDwg()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return new RasatDatabase();

            Database db = doc.Database;

            // Any read or decode failure is passed on to the caller instead of giving an empty
            // database that a following Save would write over the stored record.
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null)
                        return new RasatDatabase();

                    if (!nod.Contains(RootKey))
                        return new RasatDatabase();

                    ObjectId id = nod.GetAt(RootKey);
                    Xrecord xrec = tr.GetObject(id, OpenMode.ForRead) as Xrecord;
                    if (xrec == null)
                        return new RasatDatabase();

                    byte[] bytes = ReadBytesFromXrecord(xrec);
                    if (bytes == null || bytes.Length == 0)
                        return new RasatDatabase();

                    RasatDatabase result = RasatPayloadSerializer.DeserializeFromCompressedBytes(bytes);
                    // Committed only after deserialization succeeds; on the early returns,
                    // disposing the transaction discards it.
                    tr.Commit();

                    if (result == null) result = new RasatDatabase();
                    RasatPayloadSerializer.EnsureDatabaseIntegrity(result);
                    return result;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Serializes before taking the lock. If the key exists but does not open as an Xrecord,
        /// the method returns and nothing is written.
        /// </summary>
        private void SaveToDwg(RasatDatabase database)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            Database db = doc.Database;
            byte[] bytes = RasatPayloadSerializer.SerializeToCompressedBytes(database);

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                if (nod == null)
                    return;

                Xrecord xrec = null;

                if (nod.Contains(RootKey))
                {
                    ObjectId id = nod.GetAt(RootKey);
                    xrec = tr.GetObject(id, OpenMode.ForWrite) as Xrecord;
                }
                else
                {
                    xrec = new Xrecord();
                    nod.SetAt(RootKey, xrec);
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }

                if (xrec == null)
                    return;

                // Assigning Data replaces every previous entry, including binary chunks left by
                // the other stored form.
                xrec.Data = CreateResultBufferFromBytes(bytes);

                tr.Commit();
            }
        }

        /// <summary>
        /// Writes the header first and then the chunks in order. Empty data produces only the
        /// header, which reading turns back into an empty array.
        /// </summary>
        private ResultBuffer CreateResultBufferFromBytes(byte[] data)
        {
            if (data == null) data = new byte[0];

            string b64 = Convert.ToBase64String(data);
            List<TypedValue> vals = new List<TypedValue>();

            vals.Add(new TypedValue((int)DxfCode.Text, TextPayloadHeader));

            for (int i = 0; i < b64.Length; i += TextChunkSize)
            {
                int len = Math.Min(TextChunkSize, b64.Length - i);
                string part = b64.Substring(i, len);
                vals.Add(new TypedValue((int)DxfCode.Text, part));
            }

            return new ResultBuffer(vals.ToArray());
        }

        /// <summary>
        /// Text entries that come before the header are skipped. Once the header has appeared, text
        /// mode takes priority and any binary chunks are ignored. Invalid Base64 throws
        /// FormatException to the caller, and the buffer is disposed in every case.
        /// </summary>
        private byte[] ReadBytesFromXrecord(Xrecord xrecord)
        {
            if (xrecord == null)
                return new byte[0];

            ResultBuffer buffer = xrecord.Data;
            if (buffer == null)
                return new byte[0];

            try
            {
                StringBuilder textSb = new StringBuilder();
                bool textModeActive = false;
                List<byte[]> binaryParts = new List<byte[]>();

                ResultBufferEnumerator en = buffer.GetEnumerator();
                while (en.MoveNext())
                {
                    TypedValue tv = en.Current;

                    if (tv.TypeCode == (int)DxfCode.Text)
                    {
                        string s = tv.Value == null ? "" : tv.Value.ToString();

                        // The header itself is not appended; another header entry later on just
                        // sets the flag again.
                        if (s == TextPayloadHeader)
                        {
                            textModeActive = true;
                            continue;
                        }

                        if (textModeActive)
                        {
                            textSb.Append(s);
                            continue;
                        }
                    }

                    if (tv.TypeCode == (int)DxfCode.BinaryChunk)
                    {
                        byte[] part = tv.Value as byte[];
                        if (part != null && part.Length > 0)
                            binaryParts.Add(part);
                        continue;
                    }
                }

                if (textModeActive)
                {
                    string b64 = textSb.ToString();
                    // A payload made only of whitespace is returned as an empty array rather than
                    // being decoded.
                    if (string.IsNullOrWhiteSpace(b64))
                        return new byte[0];

                    return Convert.FromBase64String(b64);
                }

                if (binaryParts.Count > 0)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        foreach (byte[] p in binaryParts)
                            ms.Write(p, 0, p.Length);

                        return ms.ToArray();
                    }
                }

                return new byte[0];
            }
            catch
            {
                throw;
            }
            finally
            {
                buffer.Dispose();
            }
        }
    }
}
