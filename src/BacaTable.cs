/*
 * Reads the manhole table. It finds a manhole's row from its handle through a cached handle-to-row
 * index, builds a BacaRecord from a row's cells, and scans every row's name MText to find the
 * highest numbered name for a prefix or whether a name is taken. The index is static, shared by
 * all callers, and rebuilt when the database, table or row count changes, or when a cached row no
 * longer holds the requested handle. InvalidateCaches forces the next lookup to rebuild.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

// Sütunlar: [0] Baca BlockRef | [1] bağlı hatlar | [2] baca adı MText | [3] kapak MText | [4] akar kot MText'leri
//           [5] çember | [6] çember çizgisi | [7] akar kot özeti MText | son sütun: taban kot farkı ("değer;kaynak")

namespace _valmeTia
{
    /// <summary>BACALAR tablosu okuma işlemleri (BoruTable / HatTable ile aynı düzen).</summary>
    public static class BacaTable
    {
        /// <summary>
        /// The index is valid only for this database, this table object and this row count.
        /// </summary>
        private static Database _indexedDatabase;
        private static ObjectId _indexedTableId = ObjectId.Null;
        private static int _indexedRowCount = -1;
        private static readonly Dictionary<string, int> _rowByBacaHandle = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static void InvalidateCaches()
        {
            _indexedDatabase = null;
            _indexedTableId = ObjectId.Null;
            _indexedRowCount = -1;
            _rowByBacaHandle.Clear();
        }

        private static void EnsureIndex(Database db, Table table)
        {
            // A row count change forces a rebuild, but a cell edit that keeps the count does not,
            // which is why lookups recheck the cell.
            if (ReferenceEquals(_indexedDatabase, db) && _indexedTableId == table.ObjectId && _indexedRowCount == table.Rows.Count)
                return;
            _rowByBacaHandle.Clear();
            // Row 0 is never indexed. Handles are trimmed, and with the case-insensitive
            // dictionary a handle found on two rows maps to the later row.
            for (int row = 1; row < table.Rows.Count; row++)
            {
                string h = table.Cells[row, 0].TextString;
                if (!string.IsNullOrWhiteSpace(h)) _rowByBacaHandle[h.Trim()] = row;
            }
            _indexedDatabase = db;
            _indexedTableId = table.ObjectId;
            _indexedRowCount = table.Rows.Count;
        }

        /// <summary>Satır indeksi; bulunamazsa -1.</summary>
        public static int FindRowByBacaHandleString(Database db, Transaction tr, RelationalTableManager mgr, string bacaHandle)
        {
            Table table = mgr?.GetBacalarTable(tr, OpenMode.ForRead);
            // A missing table or a null or blank handle returns -1 without touching the cache.
            if (table == null || string.IsNullOrWhiteSpace(bacaHandle)) return -1;
            bacaHandle = bacaHandle.Trim();
            EnsureIndex(db, table);
            // A cached row is trusted only while its cell still holds the handle; otherwise one rescan runs.
            if (_rowByBacaHandle.TryGetValue(bacaHandle, out int row) && row < table.Rows.Count &&
                string.Equals(table.Cells[row, 0].TextString?.Trim(), bacaHandle, StringComparison.OrdinalIgnoreCase))
                return row;
            // A stale or missing entry drops the whole index and rebuilds it once; a handle still
            // absent after that gives -1.
            InvalidateCaches();
            EnsureIndex(db, table);
            return _rowByBacaHandle.TryGetValue(bacaHandle, out row) ? row : -1;
        }

        public static BacaRecord GetRecord(Database db, Transaction tr, RelationalTableManager mgr, int row)
        {
            Table table = mgr?.GetBacalarTable(tr, OpenMode.ForRead);
            // Rows outside 1 to the last row give null.
            if (table == null || row <= 0 || row >= table.Rows.Count) return null;
            // Columns past the table's last one read as empty strings, so a narrower table still
            // yields a record.
            string Cell(int c) => c < table.Columns.Count ? table.Cells[row, c].TextString ?? "" : "";
            // Only columns 0 to 7 are passed to FromTableRow.
            return BacaRecord.FromTableRow(db, Cell(0), Cell(1), Cell(2), Cell(3), Cell(4), Cell(5), Cell(6), Cell(7));
        }

        public static BacaRecord GetBacaRecordAtRow(Database db, Transaction tr, RelationalTableManager mgr, int row)
            => GetRecord(db, tr, mgr, row);

        public static BacaRecord GetRecordByBacaId(Database db, Transaction tr, RelationalTableManager mgr, ObjectId bacaId)
        {
            int row = FindRowByBacaHandleString(db, tr, mgr, DbHandleUtils.ToHandleString(bacaId));
            // A handle with no row gives null instead of an exception.
            return row < 0 ? null : GetRecord(db, tr, mgr, row);
        }

        /// <summary>The highest number N among manhole names "prefix"+N in the whole drawing (0 if none).</summary>
        public static int GetMaxIndexGlobal(Database db, Transaction tr, RelationalTableManager mgr, string prefix)
            => MaxIndex(db, tr, mgr, prefix, ObjectId.Null);

        /// <summary>The highest number N among manhole names "prefix"+N on the given line (0 if none).</summary>
        public static int GetMaxIndexOnHat(Database db, Transaction tr, RelationalTableManager mgr, string prefix, ObjectId hatId)
            => MaxIndex(db, tr, mgr, prefix, hatId.IsNull ? ObjectId.Null : hatId);

        public static bool IsManholeNameUsed(Database db, Transaction tr, RelationalTableManager mgr, string name, bool global, ObjectId hatId)
        {
            // Walks every row's name. With global false, a match counts only when that manhole is
            // linked to hatId.
            foreach (var (manholeName, hats) in Names(db, tr, mgr))
            {
                // Names are compared trimmed and case-insensitively, so "b5 " matches "B5".
                if (!string.Equals(manholeName, name?.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                if (global || OnHat(hats, hatId)) return true;
            }
            return false;
        }

        private static int MaxIndex(Database db, Transaction tr, RelationalTableManager mgr, string prefix, ObjectId hatId)
        {
            int max = 0;
            prefix = (prefix ?? "").Trim();
            foreach (var (manholeName, hats) in Names(db, tr, mgr))
            {
                // A null hatId means every line; otherwise rows not linked to it are passed over.
                if (!hatId.IsNull && !OnHat(hats, hatId)) continue;
                if (!manholeName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                // The rest of the name after the prefix must parse as an integer: with prefix "B",
                // the names "B12", "b3" and "BX" give 12. The bare prefix leaves nothing to parse
                // and is ignored.
                if (int.TryParse(manholeName.Substring(prefix.Length), out int n) && n > max) max = n;
            }
            return max;
        }

        private static bool OnHat(string hats, ObjectId hatId)
        {
            string h = DbHandleUtils.ToHandleString(hatId);
            // Without a handle string, nothing can match.
            if (string.IsNullOrEmpty(h)) return false;
            // Each entry of the linked-lines cell is compared by the text before its first '|'.
            foreach (string part in DbHandleUtils.Split(hats))
                if (string.Equals(part.Split('|')[0].Trim(), h, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Each manhole's name (the text of its name MText) with its linked line handles.</summary>
        private static IEnumerable<(string Name, string Hats)> Names(Database db, Transaction tr, RelationalTableManager mgr)
        {
            // Rows are yielded lazily, so the transaction must stay open while the caller
            // enumerates.
            Table table = mgr?.GetBacalarTable(tr, OpenMode.ForRead);
            if (table == null) yield break;
            for (int row = 1; row < table.Rows.Count; row++)
            {
                // Rows whose name handle does not resolve, or points at an erased object or at
                // something other than MText, are skipped.
                if (!DbHandleUtils.TryGetObjectIdFromHandleString(db, table.Cells[row, 2].TextString, out ObjectId id) || id.IsErased) continue;
                if (!(tr.GetObject(id, OpenMode.ForRead) is MText mt)) continue;
                yield return (mt.Text.Trim(), table.Cells[row, 1].TextString);
            }
        }
    }
}
