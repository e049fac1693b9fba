/*
 * Stores one pipe per row of a drawing table and finds those rows again by pipe handle, by invert
 * handle or by topology. Row 0 is skipped; each data row holds the pipe handle in column 0,
 * combined data in column 1 whose first two split parts are the start and end invert handles and
 * whose third part is a diameter text handle, topology text in column 2 and the pipe type in an
 * optional column 3. Three static dictionaries cache these keys to row indexes and are shared by
 * every call in the process. A cache is reused only while the database, the table ObjectId and the
 * row count are unchanged. Each lookup checks its cached row against the cell text and, on a
 * mismatch, rebuilds every index once and looks again.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    /// <summary>
    /// BORULAR tablosu okuma ve yazma işlemleri
    /// </summary>
    public static class BoruTable
    {
        /// <summary>
        /// Together with the next two fields, this identifies the table state the dictionaries were
        /// built from; a row count of -1 means no index exists, so EnsureIndexes always rebuilds.
        /// </summary>
        private static Database _indexedDatabase;
        private static ObjectId _indexedTableId = ObjectId.Null;
        private static int _indexedRowCount = -1;
        /// <summary>
        /// Keys are compared case-insensitively, so "1A3" and "1a3" reach the same row.
        /// </summary>
        private static readonly Dictionary<string, int> _rowByPipeHandle = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each invert handle maps to its row and to the slot it was read from: slot 0 of column 1
        /// gives IsStart true, slot 1 gives false.
        /// </summary>
        private static readonly Dictionary<string, InvertRowInfo> _rowByInvertHandle = new Dictionary<string, InvertRowInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are in the form built by CreateTopologyKey, so cell text and caller arguments
        /// normalize to the same string.
        /// </summary>
        private static readonly Dictionary<string, int> _rowByTopology = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private sealed class InvertRowInfo
        {
            public int Row { get; set; }
            public bool IsStart { get; set; }
        }

        /// <summary>
        /// Returns the cache to the empty state; the next EnsureIndexes rebuilds from scratch
        /// because -1 never equals a real row count.
        /// </summary>
        private static void InvalidateIndexes()
        {
            _indexedDatabase = null;
            _indexedTableId = ObjectId.Null;
            _indexedRowCount = -1;
            _rowByPipeHandle.Clear();
            _rowByInvertHandle.Clear();
            _rowByTopology.Clear();
        }

        /// <summary>Tablo indekslerini zorla yeniden kurar. Toplu import öncesi çağrılır.</summary>
        public static void InvalidateCaches()
        {
            InvalidateIndexes();
        }

        /// <summary>
        /// Skips the rebuild when the same Database instance, table and row count were indexed last
        /// time. Edits to cell text that keep the row count the same are not seen here; the lookups
        /// catch them by comparing cell text and rescanning.
        /// </summary>
        private static void EnsureIndexes(Database db, Table table)
        {
            if (table == null) return;
            if (ReferenceEquals(_indexedDatabase, db) &&
                _indexedTableId == table.ObjectId &&
                _indexedRowCount == table.Rows.Count)
                return;

            _rowByPipeHandle.Clear();
            _rowByInvertHandle.Clear();
            _rowByTopology.Clear();

            // Data rows start at 1. If two rows share a key, the later row overwrites the earlier
            // one, so the last row wins.
            for (int row = 1; row < table.Rows.Count; row++)
                RegisterRowIndexes(table, row);

            _indexedDatabase = db;
            _indexedTableId = table.ObjectId;
            _indexedRowCount = table.Rows.Count;
        }

        /// <summary>
        /// Adds the keys of one row to the indexes. Out-of-range rows and blank keys are ignored.
        /// </summary>
        private static void RegisterRowIndexes(Table table, int row)
        {
            if (table == null || row <= 0 || row >= table.Rows.Count) return;

            string pipeHandle = table.Cells[row, 0].TextString ?? "";
            if (!string.IsNullOrWhiteSpace(pipeHandle))
                _rowByPipeHandle[pipeHandle] = row;

            string inverts = table.Cells[row, 1].TextString ?? "";
            string[] invParts = DbHandleUtils.Split(inverts);
            // Invert handles are indexed only when column 1 splits into at least two parts.
            if (invParts.Length >= 2)
            {
                if (!string.IsNullOrWhiteSpace(invParts[0]))
                {
                    _rowByInvertHandle[invParts[0]] = new InvertRowInfo
                    {
                        Row = row,
                        IsStart = true
                    };
                }
                if (!string.IsNullOrWhiteSpace(invParts[1]))
                {
                    _rowByInvertHandle[invParts[1]] = new InvertRowInfo
                    {
                        Row = row,
                        IsStart = false
                    };
                }
            }

            // Topology is indexed only when a third column exists; malformed text normalizes to ""
            // and is skipped.
            if (table.Columns.Count >= 3)
            {
                string topology = table.Cells[row, 2].TextString ?? "";
                string key = NormalizeTopologyKey(topology);
                if (!string.IsNullOrWhiteSpace(key))
                    _rowByTopology[key] = row;
            }
        }

        /// <summary>
        /// Reads the current cell text, so it must run before the cells are overwritten. An entry
        /// is removed only if it still points at this row, which keeps a duplicate key that now
        /// belongs to another row.
        /// </summary>
        private static void RemoveRowIndexes(Table table, int row)
        {
            if (table == null || row <= 0 || row >= table.Rows.Count) return;

            string pipeHandle = table.Cells[row, 0].TextString ?? "";
            if (!string.IsNullOrWhiteSpace(pipeHandle) &&
                _rowByPipeHandle.TryGetValue(pipeHandle, out int pipeRow) &&
                pipeRow == row)
            {
                _rowByPipeHandle.Remove(pipeHandle);
            }

            string[] invParts = DbHandleUtils.Split(table.Cells[row, 1].TextString ?? "");
            for (int i = 0; i < Math.Min(2, invParts.Length); i++)
            {
                string key = invParts[i];
                if (!string.IsNullOrWhiteSpace(key) &&
                    _rowByInvertHandle.TryGetValue(key, out InvertRowInfo info) &&
                    info.Row == row)
                {
                    _rowByInvertHandle.Remove(key);
                }
            }

            if (table.Columns.Count >= 3)
            {
                string topologyKey = NormalizeTopologyKey(table.Cells[row, 2].TextString ?? "");
                if (!string.IsNullOrWhiteSpace(topologyKey) &&
                    _rowByTopology.TryGetValue(topologyKey, out int topologyRow) &&
                    topologyRow == row)
                {
                    _rowByTopology.Remove(topologyKey);
                }
            }
        }

        /// <summary>
        /// Needs exactly three parts: a non-blank handle and two integers. For example, the parts
        /// "ab", "2" and "5" become "AB|2|5". Any other input returns "".
        /// </summary>
        private static string NormalizeTopologyKey(string topology)
        {
            if (string.IsNullOrWhiteSpace(topology)) return "";
            string[] parts = DbHandleUtils.Split(topology);
            if (parts.Length != 3) return "";
            if (string.IsNullOrWhiteSpace(parts[0])) return "";
            if (!int.TryParse(parts[1], out int start) || !int.TryParse(parts[2], out int end)) return "";
            return CreateTopologyKey(parts[0], start, end);
        }

        /// <summary>
        /// Trims and upper-cases the handle. For example, " ab " with 2 and 5 gives "AB|2|5".
        /// </summary>
        private static string CreateTopologyKey(string hatHandle, int startVertex, int endVertex)
        {
            if (string.IsNullOrWhiteSpace(hatHandle)) return "";
            return hatHandle.Trim().ToUpperInvariant() + "|" + startVertex + "|" + endVertex;
        }

        /// <summary>
        /// Stops table regeneration while several cells change; the finally block turns it back on
        /// even if the action throws.
        /// </summary>
        private static void SuppressTableRegeneration(Table table, Action action)
        {
            if (table == null || action == null) return;
            table.SuppressRegenerateTable(true);
            try
            {
                action();
            }
            finally
            {
                table.SuppressRegenerateTable(false);
            }
        }

        /// <summary>
        /// BORULAR tablosuna yeni bir kayıt ekler
        /// </summary>
        /// <param name="db">Veritabanı</param>
        /// <param name="tr">Transaction</param>
        /// <param name="mgr">Relational table manager</param>
        /// <param name="rec">Eklenecek kayıt</param>
        public static void InsertRecord(Database db, Transaction tr, RelationalTableManager mgr, BoruRecord rec)
        {
            Table table = mgr.GetBorularTable(tr);
            // Brings the index up to date for the pre-insert row count, which the check after the
            // insert depends on.
            EnsureIndexes(db, table);

            // Appends after the last row, so the current row count is the new row's index.
            int row = table.Rows.Count;

            SuppressTableRegeneration(table, () =>
            {
                // The new row copies the height of row 0.
                table.InsertRows(row, table.Rows[0].Height, 1);
                table.Cells[row, 0].TextString = rec.PolyHandle;
                table.Cells[row, 1].TextString = rec.ToCombinedDataString();
                table.Cells[row, 2].TextString = rec.ToTopologyDataString();
                if (table.Columns.Count >= 4)
                    table.Cells[row, 3].TextString = rec.PipeType ?? "";
            });

            // If the index described the table just before this insert, only the new row is added;
            // otherwise the whole index is dropped and rebuilt on the next lookup.
            if (ReferenceEquals(_indexedDatabase, db) &&
                _indexedTableId == table.ObjectId &&
                _indexedRowCount == row)
            {
                RegisterRowIndexes(table, row);
                _indexedRowCount = table.Rows.Count;
            }
            else
            {
                InvalidateIndexes();
            }
        }

        /// <summary>
        /// BORULAR tablosunda belirli bir boru handle'ına karşılık gelen satırı bulur
        /// </summary>
        /// <param name="db">Veritabanı</param>
        /// <param name="tr">Transaction</param>
        /// <param name="mgr">Relational table manager</param>
        /// <param name="boruId">Boru ObjectId</param>
        /// <returns>Satır indeksi (bulunamazsa -1)</returns>
        public static int FindRowByBoruHandle(Database db, Transaction tr, RelationalTableManager mgr, ObjectId boruId)
        {
            Table table = mgr.GetBorularTable(tr, OpenMode.ForRead);
            string handleStr = DbHandleUtils.ToHandleString(boruId);
            if (table == null || string.IsNullOrWhiteSpace(handleStr)) return -1;

            EnsureIndexes(db, table);
            // A handle missing from a current index means no row holds it.
            if (!_rowByPipeHandle.TryGetValue(handleStr, out int row)) return -1;

            // Confirms the cached row still holds this handle. A handle that no longer resolves in
            // the database loses its entry and returns -1, even though its row stays in the table.
            if (row > 0 && row < table.Rows.Count &&
                string.Equals(table.Cells[row, 0].TextString ?? "", handleStr, StringComparison.OrdinalIgnoreCase))
            {
                if (DbHandleUtils.FromHandleString(db, handleStr).IsNull)
                {
                    _rowByPipeHandle.Remove(handleStr);
                    return -1;
                }
                return row;
            }

            // The cached row is out of date, for example because rows shifted. The index is
            // rebuilt once and the lookup runs again.
            InvalidateIndexes();
            EnsureIndexes(db, table);
            if (!_rowByPipeHandle.TryGetValue(handleStr, out row)) return -1;
            return DbHandleUtils.FromHandleString(db, handleStr).IsNull ? -1 : row;
        }

        /// <summary>
        /// Belirli bir satırdan BoruRecord okur
        /// </summary>
        /// <param name="tr">Transaction</param>
        /// <param name="mgr">Relational table manager</param>
        /// <param name="rowIndex">Satır indeksi</param>
        /// <returns>Boru kaydı veya null</returns>
        public static BoruRecord GetRecordAtRow(Database db, Transaction tr, RelationalTableManager mgr, int rowIndex)
        {
            Table table = mgr.GetBorularTable(tr, OpenMode.ForRead);
            // Returns null for row 0, for out-of-range rows, for a handle that does not resolve,
            // and when opening the object throws.
            if (table == null || rowIndex <= 0) return null;
            if (rowIndex >= table.Rows.Count) return null;

            BoruRecord rec = new BoruRecord();
            rec.PolyHandle = table.Cells[rowIndex, 0].TextString ?? "";
            ObjectId id = DbHandleUtils.FromHandleString(db, rec.PolyHandle);
            if (id.IsNull) return null;

            try
            {
                // BlockName is set only when the entity is a block reference; other entity types
                // keep the record's default.
                if (tr.GetObject(id, OpenMode.ForRead, false) is Entity entity &&
                    entity is BlockReference blockReference)
                {
                    rec.BlockName = blockReference.Name;
                }
            }
            catch
            {
                return null;
            }

            string inv = table.Cells[rowIndex, 1].TextString ?? "";
            // Column 1 is parsed by the record itself.
            rec.ParseCombinedData(inv);

            if (table.Columns.Count >= 3)
            {
                string topo = table.Cells[rowIndex, 2].TextString ?? "";
                rec.TopologyData = topo;
                // TopologyData always keeps the raw text. A vertex part that is not an integer
                // leaves that field at its default.
                string[] parts = DbHandleUtils.Split(topo);
                if (parts.Length == 3)
                {
                    rec.TopoHatHandle = parts[0];
                    if (int.TryParse(parts[1], out int s)) rec.TopoStartVertex = s;
                    if (int.TryParse(parts[2], out int e)) rec.TopoEndVertex = e;
                }
            }

            if (table.Columns.Count >= 4)
            {
                rec.PipeType = table.Cells[rowIndex, 3].TextString ?? "";
            }

            return rec;
        }

        /// <summary>
        /// Mevcut bir kaydı günceller
        /// </summary>
        /// <param name="db">Veritabanı</param>
        /// <param name="tr">Transaction</param>
        /// <param name="mgr">Relational table manager</param>
        /// <param name="rec">Güncellenecek kayıt</param>
        public static void UpdateBoruRecord(Database db, Transaction tr, RelationalTableManager mgr, BoruRecord rec)
        {
            Table table = mgr.GetBorularTable(tr);
            // The row is found through the record's own PolyHandle; when no row matches, nothing
            // is written and no row is added.
            int row = FindRowByBoruHandle(db, tr, mgr, DbHandleUtils.FromHandleString(db, rec.PolyHandle));
            if (row < 0) return;

            // Old keys are removed while the cells still hold the old text, and new keys are
            // registered after the writes. The row count does not change, so the index stays
            // valid.
            EnsureIndexes(db, table);
            RemoveRowIndexes(table, row);

            table.Cells[row, 0].TextString = rec.PolyHandle;
            table.Cells[row, 1].TextString = rec.ToCombinedDataString();

            if (table.Columns.Count >= 3)
            {
                string topo = rec.ToTopologyDataString();
                // Blank topology leaves the existing cell as it is, while column 3 is always
                // overwritten.
                if (!string.IsNullOrWhiteSpace(topo))
                    table.Cells[row, 2].TextString = topo;
            }

            if (table.Columns.Count >= 4)
                table.Cells[row, 3].TextString = rec.PipeType ?? "";

            RegisterRowIndexes(table, row);
        }

        /// <summary>
        /// Belirli bir satırı BORULAR tablosundan siler.
        /// </summary>
        public static void DeleteBoruRow(Database db, Transaction tr, RelationalTableManager mgr, ObjectId boruPolylineId)
        {
            Table table = mgr.GetBorularTable(tr);
            int row = FindRowByBoruHandle(db, tr, mgr, boruPolylineId);
            if (row < 0) return;

            // Deleting a row shifts every later row up by one, so all cached indexes past it would
            // be off; the whole index is dropped.
            table.DeleteRows(row, 1);
            InvalidateIndexes();
        }

        /// <summary>
        /// Kor/akar tutamak handle'ı üzerinden bağlı boru çap metin nesnesinin
        /// handle'ını tablodan çeker.
        /// </summary>
        public static string GetDiameterMtextHandleByAkarHandle(RelationalTableManager mgr, Database db, Transaction tr, string akarHandle)
        {
            // Finds the row through the invert index, whether the handle is the start or the end
            // invert. Returns the third part of column 1, or "" when there is no match or fewer
            // than three parts.
            if (!TryFindRowByInvertHandle(db, tr, mgr, akarHandle, out int row, out bool isStart))
            {
                return "";
            }

            Table table = mgr.GetBorularTable(tr, OpenMode.ForRead);
            string inv = table.Cells[row, 1].TextString ?? "";
            string[] invParts = DbHandleUtils.Split(inv);
            if (invParts.Length >= 3) return invParts[2];
            return "";
        }

        /// <summary>
        /// Backward-compatible alias for InsertRecord.
        /// </summary>
        public static void InsertBoruRecord(Database db, Transaction tr, RelationalTableManager mgr, BoruRecord rec)
        {
            InsertRecord(db, tr, mgr, rec);
        }

        /// <summary>
        /// Verilen invert handle'a sahip kaydı bulur ve BoruRecord döndürür.
        /// </summary>
        public static BoruRecord GetRecordByAnyInvertHandle(Database db, Transaction tr, RelationalTableManager mgr, string invertHandle)
        {
            if (!TryFindRowByInvertHandle(db, tr, mgr, invertHandle, out int row, out bool _))
            {
                return null;
            }

            return GetRecordAtRow(db, tr, mgr, row);
        }

        /// <summary>
        /// Checks that the cached row still holds the handle in its expected slot and that the
        /// row's pipe handle still resolves; otherwise it rescans once.
        /// </summary>
        public static bool TryFindRowByInvertHandle(Database db, Transaction tr, RelationalTableManager mgr, string invertHandle, out int row, out bool isStart)
        {
            row = -1;
            isStart = false;
            Table table = mgr.GetBorularTable(tr, OpenMode.ForRead);
            if (table == null || string.IsNullOrWhiteSpace(invertHandle)) return false;

            EnsureIndexes(db, table);
            if (!_rowByInvertHandle.TryGetValue(invertHandle, out InvertRowInfo info))
            {
                return false;
            }

            if (info.Row > 0 && info.Row < table.Rows.Count)
            {
                string[] parts = DbHandleUtils.Split(table.Cells[info.Row, 1].TextString ?? "");
                // Slot 0 holds the start invert and slot 1 the end invert, matching how
                // RegisterRowIndexes stored IsStart.
                int expectedSlot = info.IsStart ? 0 : 1;
                if (parts.Length > expectedSlot &&
                    string.Equals(parts[expectedSlot], invertHandle, StringComparison.OrdinalIgnoreCase))
                {
                    string pipeHandle = table.Cells[info.Row, 0].TextString ?? "";
                    if (DbHandleUtils.FromHandleString(db, pipeHandle).IsNull)
                    {
                        _rowByInvertHandle.Remove(invertHandle);
                        return false;
                    }
                    row = info.Row;
                    isStart = info.IsStart;
                    return true;
                }
            }

            // Bayat indekse karşı tek seferlik tam yeniden tarama.
            InvalidateIndexes();
            EnsureIndexes(db, table);
            if (!_rowByInvertHandle.TryGetValue(invertHandle, out info))
            {
                return false;
            }
            // After a rebuild, every indexed row lies between 1 and Rows.Count - 1, so no range
            // check is needed here.
            string pipeHandleAfterRescan = table.Cells[info.Row, 0].TextString ?? "";
            if (DbHandleUtils.FromHandleString(db, pipeHandleAfterRescan).IsNull)
            {
                _rowByInvertHandle.Remove(invertHandle);
                return false;
            }
            row = info.Row;
            isStart = info.IsStart;
            return true;
        }

        /// <summary>
        /// Verilen topoloji tanımlayıcılarıyla (hat handle, başlangıç tepe noktası, bitiş tepe noktası) 
        /// eşleşen tablo satırını bulur.
        /// </summary>
        public static int FindRowByTopology(Database db, Transaction tr, RelationalTableManager mgr, ObjectId hatId, int startVertex, int endVertex)
        {
            // Converts the line's ObjectId to a handle string and uses the handle-based lookup.
            return FindRowByTopologyHandle(db, tr, mgr, DbHandleUtils.ToHandleString(hatId), startVertex, endVertex);
        }

        /// <summary>
        /// A hit needs the stored topology to normalize to the same key. Both the row's pipe handle
        /// and the given line handle must still resolve in the database.
        /// </summary>
        public static int FindRowByTopologyHandle(Database db, Transaction tr, RelationalTableManager mgr, string hatHandle, int startVertex, int endVertex)
        {
            Table table = mgr.GetBorularTable(tr, OpenMode.ForRead);
            if (table == null) return -1;
            EnsureIndexes(db, table);

            string targetKey = CreateTopologyKey(hatHandle, startVertex, endVertex);
            if (string.IsNullOrWhiteSpace(targetKey)) return -1;

            if (!_rowByTopology.TryGetValue(targetKey, out int row)) return -1;

            if (row > 0 && row < table.Rows.Count &&
                string.Equals(NormalizeTopologyKey(table.Cells[row, 2].TextString ?? ""), targetKey, StringComparison.OrdinalIgnoreCase))
            {
                string pipeHandle = table.Cells[row, 0].TextString ?? "";
                if (DbHandleUtils.FromHandleString(db, pipeHandle).IsNull ||
                    DbHandleUtils.FromHandleString(db, hatHandle).IsNull)
                {
                    _rowByTopology.Remove(targetKey);
                    return -1;
                }
                return row;
            }

            // On a mismatch the index is rebuilt once, then the key and both handles are checked
            // again.
            InvalidateIndexes();
            EnsureIndexes(db, table);
            if (!_rowByTopology.TryGetValue(targetKey, out row)) return -1;
            string finalPipeHandle = table.Cells[row, 0].TextString ?? "";
            return DbHandleUtils.FromHandleString(db, finalPipeHandle).IsNull ||
                   DbHandleUtils.FromHandleString(db, hatHandle).IsNull ? -1 : row;
        }
    }
}
