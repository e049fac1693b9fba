/*
 * Keeps the ids of four header-only AutoCAD tables that serve as the network's data tables. It
 * creates them on demand and finds them again through handle strings stored in Xrecords of a named
 * dictionary. EnsureRegistryAndTables builds any table whose registry entry does not lead to a
 * live Table, then LoadExistingTables refills the in-memory id map from the registry. A static
 * cache keeps one manager per Database and hands it back while all four ids are still live;
 * otherwise a fresh manager rebuilds what is missing. Callers then open the tables through the
 * Get...Table accessors inside their own transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// The relational store of the infrastructure network: four AutoCAD tables (TBACALAR, TBORULAR,
    /// THATLAR, TBORU_TÜRLERİ) on the hidden layer 1E1_DATA_TABLES, row 0 being the header. A
    /// dictionary in the NOD maps each table name to the handle of its table.
    /// </summary>
    public class RelationalTableManager
    {
        internal const string RegistryKey = "1E1_RELATIONAL_TABLES";
        internal const string TablesLayer = "1E1_DATA_TABLES";
        public const string Bacalar = "TBACALAR";
        public const string Borular = "TBORULAR";
        public const string Hatlar = "THATLAR";
        public const string PipeTypes = "TBORU_TÜRLERİ";

        /// <summary>
        /// Column headers per table. The keys also serve as registry entry names and as the set of
        /// tables the manager expects, so a new entry here makes EnsureRegistryAndTables create one
        /// more table and makes AllLive require it.
        /// </summary>
        private static readonly Dictionary<string, string[]> Headers = new Dictionary<string, string[]>
        {
            { Bacalar, new[] { "Baca", "Hatlar", "BacaAdi", "Kapak", "AkarKotlari", "Cember", "CemberLine", "AkarOzet", "TabanKotFark" } },
            { Borular, new[] { "Boru", "Tutamaklar", "Topoloji", "BoruTipi" } },
            { Hatlar, new[] { "Hat", "Bacalar" } },
            { PipeTypes, new[] { "SiraNo", "BlokAdi", "Cap", "Malzeme", "Sinif" } },
        };

        /// <summary>
        /// One manager per Database object. Only InvalidateCache removes an entry; a manager whose
        /// tables are no longer live is overwritten by InitForCurrentDrawing.
        /// </summary>
        private static readonly Dictionary<Database, RelationalTableManager> Cache = new Dictionary<Database, RelationalTableManager>();
        /// <summary>
        /// Maps each table name to its ObjectId and is filled only by LoadExistingTables. A name
        /// absent here makes GetTable return null.
        /// </summary>
        private readonly Dictionary<string, ObjectId> _tables = new Dictionary<string, ObjectId>();

        /// <summary>Creates the registry and every missing table (an erased table is made again).</summary>
        public void EnsureRegistryAndTables(Database db, Transaction tr)
        {
            // Opened for write, and created in the NOD when absent, because new Xrecords are added
            // to it below.
            DBDictionary registry = GetRegistry(db, tr, true);
            InfraLayerManager.EnsureLayer(db, tr, TablesLayer);
            var ms = (BlockTableRecord)tr.GetObject(ModelSpaceId(db, tr), OpenMode.ForWrite);
            double x = 0;
            foreach (var pair in Headers)
            {
                // Advanced before the skip so each header entry keeps its own slot: the first sits
                // at x = -1100, the second at -1200, and a re-created table lands at the x of its
                // place in the loop.
                x += 100;
                // A live entry is left untouched. Only a missing key, an unresolvable handle, or
                // an erased or non-table object leads to a new table.
                if (!TryReadEntry(db, tr, registry, pair.Key).IsNull) continue;
                var table = new Table();
                table.Position = new Point3d(-1000 - x, 0, 0);
                // One row with one column per header, so row 0 holds the header texts and data
                // rows go below it.
                table.SetSize(1, pair.Value.Length);
                for (int c = 0; c < pair.Value.Length; c++) table.Cells[0, c].TextString = pair.Value[c];
                ms.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
                table.Layer = TablesLayer;
                // The registry stores the handle as text rather than the ObjectId; TryReadEntry
                // turns it back into an id.
                var xr = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, DbHandleUtils.ToHandleString(table.ObjectId))) };
                // A stale entry for this name is erased before SetAt puts the new Xrecord under
                // the same key.
                if (registry.Contains(pair.Key)) ((DBObject)tr.GetObject(registry.GetAt(pair.Key), OpenMode.ForWrite)).Erase();
                registry.SetAt(pair.Key, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            // Refills _tables so the new ids are visible to AllLive and the accessors.
            LoadExistingTables(db, tr);
        }

        /// <summary>Reads the table ids from the registry; a missing or erased table stays unset.</summary>
        public void LoadExistingTables(Database db, Transaction tr)
        {
            // Cleared first so ids from an earlier load do not outlive a table that has since
            // gone.
            _tables.Clear();
            DBDictionary registry = GetRegistry(db, tr, false);
            if (registry == null) return;
            foreach (string name in Headers.Keys)
            {
                ObjectId id = TryReadEntry(db, tr, registry, name);
                if (!id.IsNull) _tables[name] = id;
            }
        }

        public static RelationalTableManager InitForCurrentDrawing()
        {
            // Needs an active document. The transaction is committed so that tables made by the
            // inner call persist.
            Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var mgr = InitForCurrentDrawing(db, tr);
                tr.Commit();
                return mgr;
            }
        }

        /// <summary>The cached manager of this drawing; its tables are made when missing.</summary>
        public static RelationalTableManager InitForCurrentDrawing(Database db, Transaction tr)
        {
            // A cached manager is reused only while every table id is set and unerased. Otherwise
            // a new manager re-creates what is missing and replaces the cache entry.
            if (Cache.TryGetValue(db, out RelationalTableManager mgr) && mgr.AllLive())
                return mgr;
            mgr = new RelationalTableManager();
            mgr.EnsureRegistryAndTables(db, tr);
            Cache[db] = mgr;
            return mgr;
        }

        public static void InvalidateCache(Database db)
        {
            if (db != null) Cache.Remove(db);
        }

        private bool AllLive()
        {
            foreach (string name in Headers.Keys)
                if (!_tables.TryGetValue(name, out ObjectId id) || id.IsNull || id.IsErased) return false;
            return true;
        }

        public Table GetBacalarTable(Transaction tr, OpenMode mode = OpenMode.ForWrite) => GetTable(tr, Bacalar, mode);
        public Table GetBorularTable(Transaction tr, OpenMode mode = OpenMode.ForWrite) => GetTable(tr, Borular, mode);
        public Table GetHatlarTable(Transaction tr, OpenMode mode = OpenMode.ForWrite) => GetTable(tr, Hatlar, mode);
        public Table GetPipeTypesTable(Transaction tr, OpenMode mode = OpenMode.ForWrite) => GetTable(tr, PipeTypes, mode);

        private Table GetTable(Transaction tr, string name, OpenMode mode)
        {
            // Returns null for a missing or erased table. The as-cast also gives null if the id
            // leads to another kind of object, and the default mode opens the table for write.
            if (!_tables.TryGetValue(name, out ObjectId id) || id.IsNull || id.IsErased) return null;
            return tr.GetObject(id, mode) as Table;
        }

        private static ObjectId ModelSpaceId(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return bt[BlockTableRecord.ModelSpace];
        }

        private static DBDictionary GetRegistry(Database db, Transaction tr, bool create)
        {
            // The NOD is opened for read and upgraded only when the registry key has to be added.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(RegistryKey))
                return (DBDictionary)tr.GetObject(nod.GetAt(RegistryKey), create ? OpenMode.ForWrite : OpenMode.ForRead);
            if (!create) return null;
            nod.UpgradeOpen();
            var dict = new DBDictionary();
            nod.SetAt(RegistryKey, dict);
            tr.AddNewlyCreatedDBObject(dict, true);
            return dict;
        }

        private static ObjectId TryReadEntry(Database db, Transaction tr, DBDictionary registry, string name)
        {
            if (registry == null || !registry.Contains(name)) return ObjectId.Null;
            var xr = tr.GetObject(registry.GetAt(name), OpenMode.ForRead) as Xrecord;
            if (xr?.Data == null) return ObjectId.Null;
            // Each value of the Xrecord is tried in turn, and the first that resolves to an
            // unerased Table wins. The erased check runs before GetObject so an erased object is
            // not opened.
            foreach (TypedValue tv in xr.Data)
            {
                ObjectId id = DbHandleUtils.FromHandleString(db, Convert.ToString(tv.Value));
                if (!id.IsNull && !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Table) return id;
            }
            return ObjectId.Null;
        }
    }
}
