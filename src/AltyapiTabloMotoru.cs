/*
 * Writes saved manhole (baca) edit-session values back into the drawing. ApplyEditSession opens
 * one transaction, makes sure the infrastructure layers exist, and runs ApplyBacaRow for each baca
 * row. ApplyBacaRow rewrites the name and cover MText, then updates the invert MText and 3D
 * polyline Z of every pipe that meets that manhole's vertex. Each pipe step scans the whole pipe
 * table once per baca row. NormalizeLayers is a separate display path that reassigns layers inside
 * the caller's transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Linq;

namespace _valmeTia
{
    public static class AltyapiTabloMotoru
    {
        /// <summary>
        /// Görüntüleme standardını (Display): tabloları tara → tüm ilişkili objeleri doğru layer'a ata.
        /// </summary>
        public static void NormalizeLayers(Database db, Transaction tr, RelationalTableManager mgr)
        {
            // This runs in the caller's transaction and does not commit, so the caller must commit
            // for the layer changes to persist.
            InfraLayerManager.EnsureAllLayers(db, tr);
            InfraLayerApplier.ApplyAllFromTables(db, tr, mgr);
        }

        /// <summary>
        /// Edit Session kaydedilince: state'i tablolara uygula.
        /// </summary>
        public static void ApplyEditSession(Database db, RelationalTableManager mgr, EditSession.InfraEditSession session)
        {
            if (db == null || mgr == null || session == null) return;

            // All edits share this transaction. If any step throws before Commit, disposing the
            // transaction discards every change made so far.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                InfraLayerManager.EnsureAllLayers(db, tr);

                // Burada sadece bacaların kapak/akar/baca adı/boru kotlarını DB'ye yazıyoruz.

                // Bacalar
                foreach (var row in session.Bacalar)
                {
                    ApplyBacaRow(db, tr, mgr, row);
                }

                tr.Commit();
            }
        }

        private static void ApplyBacaRow(Database db, Transaction tr, RelationalTableManager mgr, EditSession.BacaEditRow row)
        {
            // Rows with no linked manhole are skipped, and so are rows whose record is not found
            // in the table.
            if (row == null || row.BacaId.IsNull) return;

            var rec = BacaTable.GetRecordByBacaId(db, tr, mgr, row.BacaId);
            if (rec == null) return;

            // Baca adı
            if (!rec.BacaAdiMtextId.IsNull && row.BacaAdi != null)
            {
                // A null BacaAdi leaves the existing name untouched, while an empty string clears
                // it.
                var mt = tr.GetObject(rec.BacaAdiMtextId, OpenMode.ForWrite) as MText;
                if (mt != null) mt.Contents = row.BacaAdi;
            }

            // Kapak/Taban
            if (!rec.KapakMtextId.IsNull && row.KapakKotu.HasValue)
            {
                var mt = tr.GetObject(rec.KapakMtextId, OpenMode.ForWrite) as MText;
                if (mt != null)
                {
                    // The cover text is "top/bottom" when TabanKotu is set, and top only
                    // otherwise. For example, 102.5 and 98.1234 give "102.5/98.123". TabanKotu is
                    // never written alone, because this block runs only when KapakKotu has a
                    // value.
                    var topStr = row.KapakKotu.Value.ToString("0.###");
                    var botStr = row.TabanKotu.HasValue ? row.TabanKotu.Value.ToString("0.###") : "";
                    mt.Contents = string.IsNullOrWhiteSpace(botStr) ? topStr : $"{topStr}/{botStr}";
                }
            }

            // Borular: Giriş/Çıkış invert MTEXT'leri bacanın düğüm noktasında
            ApplyPipeInvertsForBaca(db, tr, mgr, row);

            // Borular: Z geometrisini de güncelle
            ApplyPipeGeometryZForBaca(db, tr, mgr, row);
        }
        /// <summary>
        /// A pipe ending at row.VertexIndex gets GirisAkar on its end-invert MText. A pipe starting
        /// there gets CikisAkar on its start-invert MText. A pipe matching both conditions gets
        /// both values.
        /// </summary>
        private static void ApplyPipeInvertsForBaca(Database db, Transaction tr, RelationalTableManager mgr, EditSession.BacaEditRow row)
        {
            var boruTable = mgr.GetBorularTable(tr);
            if (boruTable == null) return;

            int rows = boruTable.Rows.Count;
            // Table row 0 is skipped, and records are read from row 1 onward.
            for (int r = 1; r < rows; r++)
            {
                var br = BoruTable.GetRecordAtRow(db, tr, mgr, r);
                if (br == null) continue;

                // Giriş Akar (borunun END invert’i)
                if (row.GirisAkar.HasValue && br.TopoEndVertex == row.VertexIndex)
                {
                    WriteInvertMText(db, tr, br.EndHandle, row.GirisAkar.Value);
                }

                // Çıkış Akar (borunun START invert’i)
                if (row.CikisAkar.HasValue && br.TopoStartVertex == row.VertexIndex)
                {
                    WriteInvertMText(db, tr, br.StartHandle, row.CikisAkar.Value);
                }
            }
        }
        /// <summary>
        /// Sets the Z of the matching pipe end to the new invert and keeps X and Y. For example, a
        /// last vertex at (10, 20, 5) with GirisAkar 3.2 becomes (10, 20, 3.2).
        /// </summary>
        private static void ApplyPipeGeometryZForBaca(Database db, Transaction tr, RelationalTableManager mgr, EditSession.BacaEditRow row)
        {
            var boruTable = mgr.GetBorularTable(tr);
            if (boruTable == null) return;

            int rows = boruTable.Rows.Count;
            for (int r = 1; r < rows; r++)
            {
                var br = BoruTable.GetRecordAtRow(db, tr, mgr, r);
                if (br == null) continue;

                ObjectId polyId;
                // A handle that fails to resolve skips only this pipe and does not abort the save.
                try { polyId = DbHandleUtils.FromHandleString(db, br.PolyHandle); }
                catch { continue; }

                var p3d = tr.GetObject(polyId, OpenMode.ForWrite) as Polyline3d;
                if (p3d == null) continue;

                // Polyline3d vertex'lerini oku
                var verts = p3d.Cast<ObjectId>()
                               .Select(id => tr.GetObject(id, OpenMode.ForWrite) as PolylineVertex3d)
                               .Where(v => v != null)
                               .ToList();

                if (verts.Count < 2) continue;

                if (row.GirisAkar.HasValue && br.TopoEndVertex == row.VertexIndex)
                {
                    // The last vertex is the pipe's end, so it takes the inlet invert of the
                    // manhole it reaches.
                    var v = verts.Last();
                    v.Position = new Point3d(v.Position.X, v.Position.Y, row.GirisAkar.Value);
                }

                if (row.CikisAkar.HasValue && br.TopoStartVertex == row.VertexIndex)
                {
                    var v = verts.First();
                    v.Position = new Point3d(v.Position.X, v.Position.Y, row.CikisAkar.Value);
                }
            }
        }

        /// <summary>
        /// Writes only the number, with up to three decimals and trailing zeros dropped, so
        /// 97.45678 gives "97.457" and 98.0 gives "98". Blank, unresolvable or non-MText handles
        /// are ignored.
        /// </summary>
        private static void WriteInvertMText(Database db, Transaction tr, string handleStr, double z)
        {
            if (string.IsNullOrWhiteSpace(handleStr)) return;

            ObjectId id;
            try { id = DbHandleUtils.FromHandleString(db, handleStr); }
            catch { return; }
            if (id.IsNull) return;

            var mt = tr.GetObject(id, OpenMode.ForWrite) as MText;
            // invert MText: sadece sayı
            if (mt != null) mt.Contents = z.ToString("0.###");
        }
    }
}
