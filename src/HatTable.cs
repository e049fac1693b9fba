/*
 * Keeps an AutoCAD table in which each row after row 0 pairs a polyline handle (column 0) with a
 * ';'-joined list of "handle|vertexIndex" tokens (column 1), and adds, reads, edits and deletes
 * those rows. A static dictionary maps each column-0 handle to its row. It is tied to one
 * Database, one table ObjectId and one row count, and EnsureRowIndex rebuilds it by a full scan
 * whenever any of the three differs. Every lookup goes through FindRowByHatHandleString, which
 * checks the cached row against the cell text and the live object, and rescans once when the cell
 * no longer matches. InsertHatRecord extends the index in place, while DeleteHatRow drops it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Sütunlar: [0] HatPolyline Handle | [1] Baca BlockRef Handle;Order_VertexIndex

namespace _valmeTia
{
    public static class HatTable
    {
        #region Row index (Hat handle -> Hatlar satırı; lineer scan kaldırıldı)
        /// <summary>
        /// These three fields identify what the dictionary was built from, and the index counts as
        /// current only while all three still match.
        /// </summary>
        private static Database _indexedDatabase;
        private static ObjectId _indexedTableId = ObjectId.Null;
        private static int _indexedRowCount = -1;
        /// <summary>
        /// Keys compare case-insensitively, and each maps to a row index of at least 1.
        /// </summary>
        private static readonly Dictionary<string, int> _rowByHatHandle =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A row count of -1 never equals a real Rows.Count, so the next EnsureRowIndex call always
        /// rescans.
        /// </summary>
        private static void InvalidateRowIndex()
        {
            _indexedDatabase = null;
            _indexedTableId = ObjectId.Null;
            _indexedRowCount = -1;
            _rowByHatHandle.Clear();
        }

        /// <summary>Tablo/veri dışı değişiklikler sonrası (örn. dosya yeni yüklendi) indeksi sifırla.</summary>
        public static void InvalidateCaches() => InvalidateRowIndex();

        /// <summary>
        /// Only the row count is compared, so cell edits that keep the count are not caught here;
        /// FindRowByHatHandleString catches them by re-reading the cell.
        /// </summary>
        private static void EnsureRowIndex(Database db, Table table)
        {
            if (table == null) return;
            // Aynı Database + aynı tablo + aynı satır sayısı ise persiste ettiğimiz indeks
            // kesinlikle hâlâ geçerli — full scan yapmaya gerek yok.
            if (System.Object.ReferenceEquals(_indexedDatabase, db) &&
                _indexedTableId == table.ObjectId &&
                _indexedRowCount == table.Rows.Count)
                return;

            _rowByHatHandle.Clear();
            // Row 0 is skipped and blank cells are ignored. If a handle appears twice, the later
            // row overwrites the earlier one.
            for (int i = 1; i < table.Rows.Count; i++)
            {
                string h = table.Cells[i, 0].TextString;
                if (string.IsNullOrWhiteSpace(h)) continue;
                _rowByHatHandle[h] = i;
            }
            _indexedDatabase = db;
            _indexedTableId = table.ObjectId;
            _indexedRowCount = table.Rows.Count;
        }

        /// <summary>
        /// Wrapping both strings in ';' turns a substring search into a whole-token match: for
        /// combined "1A|2;3B|0" and token "A|2", the search for ";A|2;" in ";1A|2;3B|0;" fails.
        /// </summary>
        private static bool ContainsToken(string combined, string token)
        {
            if (string.IsNullOrWhiteSpace(combined) || string.IsNullOrWhiteSpace(token))
                return false;
            // Tokenları ';' ile boşluk sınırıyla listele — substring falsepositif olmasın.
            string haystack = ";" + combined + ";";
            string needle = ";" + token + ";";
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        #endregion

        #region Hat ekleme

        public static void InsertHatRecord(Database db, Transaction tr,
            RelationalTableManager mgr, HatRecord rec)
        {
            // The index is brought up to date before the append, so the check after it can decide
            // whether an incremental update is possible.
            Table table = mgr.GetHatlarTable(tr);

            EnsureRowIndex(db, table);
            int newRow = table.Rows.Count;
            table.SuppressRegenerateTable(true);
            // The new row is appended at the end with row 0's height, and its index equals the old
            // row count.
            table.InsertRows(newRow, table.Rows[0].Height, 1);
            table.Cells[newRow, 0].TextString = rec.ToHatPolylineHandleString();
            table.Cells[newRow, 1].TextString = rec.ToBacalarListString();

            // Satırı indeksle + persiste edilmiş satır sayısını güncelle.
            // İndeks hâlâ açıksa (aynı Database+tablo) satır counter'ı ekleme bitince gerçek
            // sayıya resetle; aksiyondan sonra başka değişiklik olmadığı için counter taze kalır.
            if (System.Object.ReferenceEquals(_indexedDatabase, db) &&
                _indexedTableId == table.ObjectId &&
                _indexedRowCount == newRow)        // newRow == önceki satır sayısı → bu yeni satır
            {
                // For example, a 5-row table indexed at count 5 gets newRow 5, so handle to 5 is
                // stored and the count becomes 6, which matches the table without a rescan.
                string h = rec.ToHatPolylineHandleString();
                if (!string.IsNullOrWhiteSpace(h)) _rowByHatHandle[h] = newRow;
                _indexedRowCount = table.Rows.Count; // = newRow + 1
            }
            else
            {
                // If the index belonged to another database or table, or its count was out of
                // step, it is dropped so the next lookup rescans.
                InvalidateRowIndex();
            }
        }
        #endregion

        #region Lookup helpers

        public static int FindRowByHatHandle(Database db, Transaction tr,
            RelationalTableManager mgr, ObjectId hatPolylineId)
        {
            // Converts the id to its handle string and reuses the string-based lookup.
            string hatHandleStr = DbHandleUtils.ToHandleString(hatPolylineId);
            return FindRowByHatHandleString(db, tr, mgr, hatHandleStr);
        }

        /// <summary>
        /// Hat handle string'i üzerinden Hatlar satırı bulur. Baca handle'larının yerine
        /// doğrudan Hat handle'ı ile sorgulamak, baca silindikten sonra tablo satırını bulmamızı sağlar.
        /// </summary>
        public static int FindRowByHatHandleString(Database db, Transaction tr,
            RelationalTableManager mgr, string hatHandleStr)
        {
            Table table = mgr.GetHatlarTable(tr, OpenMode.ForRead);
            // A missing table or blank handle yields -1, the same "not found" value the callers
            // test.
            if (table == null || string.IsNullOrWhiteSpace(hatHandleStr)) return -1;

            EnsureRowIndex(db, table);

            // A handle absent from a freshly checked index is reported missing without a second
            // scan.
            if (!_rowByHatHandle.TryGetValue(hatHandleStr, out int cached)) return -1;

            // Cache'lenmiş satır hâlâ geçerli mi? Handle ile doğrulanamıyorsa fallback'a git.
            if (cached > 0 && cached < table.Rows.Count &&
                string.Equals(table.Cells[cached, 0].TextString, hatHandleStr, StringComparison.OrdinalIgnoreCase))
            {
                // Satır doğru ama Hat artık silindiyse bu satırı indeksten çıkar.
                if (!DbHandleUtils.FromHandleString(db, hatHandleStr).IsNull) return cached;
                // The row still names the handle, but the object no longer resolves, so only the
                // dictionary entry is removed and the table row stays.
                _rowByHatHandle.Remove(hatHandleStr);
                return -1;
            }

            // Cache stale: tablo düzenlendi → indeksi sifırla, tekrar dene.
            InvalidateRowIndex();
            // Reached when the cached row is out of range or now holds another handle, for example
            // after rows shifted. One full rescan is done, and the object must still resolve.
            EnsureRowIndex(db, table);
            if (!_rowByHatHandle.TryGetValue(hatHandleStr, out cached)) return -1;
            return !DbHandleUtils.FromHandleString(db, hatHandleStr).IsNull ? cached : -1;
        }

        /// <summary>
        /// Hatlar tablosunda satıra düşen HatRecord — canlı olmayan baca kayıtları
        /// listeden çıkarılır.
        /// </summary>
        public static HatRecord GetHatRecordAtRow(Database db, Transaction tr,
            RelationalTableManager mgr, int rowIndex)
        {
            Table table = mgr.GetHatlarTable(tr, OpenMode.ForRead);
            // Row 0 and out-of-range indexes return null.
            if (rowIndex <= 0 || rowIndex >= table.Rows.Count) return null;

            string hatHandleStr = table.Cells[rowIndex, 0].TextString;
            string bacaListStr  = table.Cells[rowIndex, 1].TextString;

            // The whole record is rejected when its polyline is not live, and then each token is
            // kept only if its first item is live.
            HatRecord rec = HatRecord.FromTableRow(db, hatHandleStr, bacaListStr);
            if (rec == null || !DbHandleUtils.IsLiveObjectId(rec.HatPolylineId))
                return null;

            rec.Bacalar = rec.Bacalar.Where(x => DbHandleUtils.IsLiveObjectId(x.Item1)).ToList();
            return rec;
        }

        public static void UpdateBacalarForHat(Database db, Transaction tr,
            RelationalTableManager mgr, ObjectId hatPolylineId, HatRecord rec)
        {
            Table table = mgr.GetHatlarTable(tr);
            int row = FindRowByHatHandle(db, tr, mgr, hatPolylineId);
            if (row < 0) return;
            // Replaces column 1 with the complete serialized list from rec. Nothing is written if
            // the row is not found.
            table.Cells[row, 1].TextString = rec.ToBacalarListString();
        }

        public static void DeleteHatRow(Database db, Transaction tr,
            RelationalTableManager mgr, ObjectId hatPolylineId)
        {
            Table table = mgr.GetHatlarTable(tr);
            int row = FindRowByHatHandle(db, tr, mgr, hatPolylineId);
            if (row < 0) return;
            // Deleting shifts every later row up by one, so cached indexes past this row would be
            // wrong; the whole index is cleared.
            table.DeleteRows(row, 1);
            InvalidateRowIndex();
        }
        #endregion

        #region Baca ekleme / çıkarma (Hat güncelle)

        /// <summary>Baca rekordu ekle (Baca handle |vertexIndex token'i).</summary>
        public static void AddBacaToHat(Database db, Transaction tr,
            RelationalTableManager mgr, ObjectId hatPolylineId,
            ObjectId bacaBlockId, int vertexIndex)
        {
            int hatRow = FindRowByHatHandle(db, tr, mgr, hatPolylineId);
            // This test rejects both -1 (not found) and the header row 0.
            if (hatRow < 1) return; // başlık (0) değilse var

            var table = mgr.GetHatlarTable(tr);
            // With a handle such as "2F" and vertexIndex 3 the token is "2F|3".
            string token = string.Format("{0}|{1}",
                DbHandleUtils.ToHandleString(bacaBlockId), vertexIndex);
            string cur = table.Cells[hatRow, 1].TextString;

            // Tokenlar ';' ile ayrılmış; substring yerine exact-token (OrdinalIgnoreCase)
            // karşılaştırması yapılır.
            if (ContainsToken(cur, token)) return;
            // An exact duplicate is ignored; otherwise the token becomes the whole cell when it is
            // blank, or is appended after a ';'.
            table.Cells[hatRow, 1].TextString = string.IsNullOrWhiteSpace(cur) ? token : cur + ";" + token;
        }

        /// <summary>Baca'yı Hat çoklu listesinden çıkarıp kaydet.</summary>
        public static void RemoveBacaFromHat(Database db, Transaction tr,
            RelationalTableManager mgr, ObjectId hatId, ObjectId bacaId)
        {
            // Warnings go to the active document's editor, whichever database was passed in.
            Editor ed = AcadApp.DocumentManager.MdiActiveDocument.Editor;

            string hatHandleStr   = DbHandleUtils.ToHandleString(hatId);
            string bacaHandleStr  = DbHandleUtils.ToHandleString(bacaId);

            int hatRow = FindRowByHatHandle(db, tr, mgr, hatId);
            if (hatRow < 1)
            {
                ed.WriteMessage("\n[WARN] Hat bu tabloda bulunamadı → Baca ilişkisi temizlenemedi.");
                return;
            }

            Table table = mgr.GetHatlarTable(tr);
            if (table == null) return;
            // The cell at column 1 is read below, so the table must have at least two columns.
            if (table.Columns.Count < 2) { ed.WriteMessage("\n[ERR] Hatlar tablosu formatı beklenenden farklı."); return; }

            string baca = table.Cells[hatRow, 1].TextString;
            // Blank and duplicate entries are dropped here, so the rewritten cell also ends up
            // deduplicated.
            List<string> bacaHandlesOfHat = DbHandleUtils.Split(baca)
                .Where(h => !string.IsNullOrWhiteSpace(h)).Distinct().ToList();

            // Only the part before '|' is compared, so every entry for that handle is removed
            // whatever its vertex: from "2F|3", "2F|7" and "40|1", removing "2F" leaves only
            // "40|1".
            bacaHandlesOfHat.RemoveAll(h => string.Equals(h.Split('|')[0].Trim(), bacaHandleStr,
                StringComparison.OrdinalIgnoreCase));

            // The cell is rewritten even when nothing matched.
            table.Cells[hatRow, 1].TextString = DbHandleUtils.Join(bacaHandlesOfHat.ToArray());
        }

        public static void RemovePipeSegment(Database db, Transaction tr,
            RelationalTableManager mgr, ObjectId hatId, string segmentText)
        {
            Editor ed = AcadApp.DocumentManager.MdiActiveDocument.Editor;
            int hatRow = FindRowByHatHandle(db, tr, mgr, hatId);
            if (hatRow < 1)
            {
                ed.WriteMessage("\n[WARN] Hat kaydı bulunamadı → Segment silinemedi.");
                return;
            }

            Table table = mgr.GetHatlarTable(tr);
            if (table == null) return;
            string bacaListStr = table.Cells[hatRow, 1].TextString;
        }

        public static List<ObjectId> GetBacalarOfHat(Database db, Transaction tr,
            RelationalTableManager mgr, ObjectId hatId)
        {
            // An unmatched polyline yields an empty list, never null.
            List<ObjectId> ids = new List<ObjectId>();
            int hatRow = FindRowByHatHandle(db, tr, mgr, hatId);
            if (hatRow < 1) return ids;

            Table table = mgr.GetHatlarTable(tr);
            string baca = table.Cells[hatRow, 1].TextString;
            // Each split entry is resolved through FromHandleString, and entries that give a null
            // id are skipped.
            foreach (string h in DbHandleUtils.Split(baca))
            {
                ObjectId id = DbHandleUtils.FromHandleString(db, h);
                if (!id.IsNull) ids.Add(id);
            }


            return ids;
        }

        #endregion

    }
}
