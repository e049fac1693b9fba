/*
 * Copies values from the current style set onto drawing entities that the Baca and Boru relational
 * tables point to. A RelationalTableManager for the current drawing supplies the tables. Each row
 * from 1 upward becomes a record whose fields are handle strings. Each handle is resolved to an
 * ObjectId, opened for write in the caller's transaction and cast to the expected entity type.
 * Style values come from InfraStyleManager.Current at call time. The record-level methods and
 * helpers never start or commit a transaction, while the two table-wide entry points open and
 * commit their own.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia
{

    public static class InfrastructureStyleApplier
    {
        // ================================
        // 🔹 Tam Çizim Uygulama (başlangıç)
        // ================================
        public static void ApplyAllFromTables(Database db)
        {
            // Everything below runs in one transaction and is written by the single commit at the
            // end. The record methods only modify objects opened in it.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RelationalTableManager mgr = RelationalTableManager.InitForCurrentDrawing();
                if (mgr == null)
                {
                    // Without a table manager there is nothing to style, so the empty transaction
                    // is committed and the method returns.
                    tr.Commit();
                    return;
                }

                // Baca stil uygulama
                Table baca = mgr.GetBacalarTable(tr);
                if (baca != null)
                {
                    // Rows start at 1, so row 0 is never read as a record. A row whose record
                    // comes back null is skipped.
                    for (int r = 1; r < baca.Rows.Count; r++)
                    {
                        var rec = BacaTable.GetRecord(db, tr, mgr, r);
                        if (rec != null) ApplyBacaFromRecord(db, tr, rec);
                    }
                }

                // Boru stil uygulama
                Table boru = mgr.GetBorularTable(tr);
                if (boru != null)
                {
                    // Boru rows are walked the same way, but no exception is caught here. An
                    // exception in any record leaves the using block before the commit, and
                    // disposing the uncommitted transaction discards every change made so far,
                    // including the Baca ones.
                    for (int r = 1; r < boru.Rows.Count; r++)
                    {
                        var rec = BoruTable.GetRecordAtRow(db, tr, mgr, r);
                        if (rec != null) ApplyBoruFromRecord(db, tr, rec); // tüm hatlar
                    }
                }

                tr.Commit();
            }
        }

        // ================================
        // 🔸 Baca para
        // ================================
        public static void ApplyBacaFromRecord(Database db, Transaction tr, BacaRecord rec)
        {
            // Each part is styled independently. A blank handle, a null id or an object of another
            // type makes only that part skip, and the remaining parts are still applied.
            var set = InfraStyleManager.Current;
            if (set == null || rec == null) return;

            ApplyLabel(db, tr, rec.BacaAdiMtextHandle, set.BacaAdi);
            ApplyLabel(db, tr, rec.KapakMtextHandle, set.BacaKapakKotu);
            // The summary label goes through its own method, which checks its handle before
            // styling it with the cover label style.
            ApplyBacaAkarKotSummaryFromRecord(db, tr, rec);
            ApplyCircle(db, tr, rec.CemberHandle, set.BacaCember);
            ApplyLine(db, tr, rec.CemberLineHandle, set.BacaLine);
        }

        // ================================
        // 🔸 Boru para
        // ================================
        public static void ApplyBoruFromRecord(Database db, Transaction tr, BoruRecord rec)
        {
            // Both invert labels share the PipeInvert style. Each of the eight parts is skipped on
            // its own if its handle does not resolve to an object of the expected type.
            var set = InfraStyleManager.Current;
            if (set == null || rec == null) return;

            ApplyLabel(db, tr, rec.StartHandle, set.PipeInvert);
            ApplyLabel(db, tr, rec.EndHandle, set.PipeInvert);
            ApplyLabel(db, tr, rec.DiameterMtextHandle, set.PipeDiameter);
            ApplyLabel(db, tr, rec.L2DMtextHandle, set.PipeLength2D);
            ApplyLabel(db, tr, rec.L3DMtextHandle, set.PipeLength3D);
            ApplyLabel(db, tr, rec.SlopeMtextHandle, set.PipeSlope);
            ApplyArrow(db, tr, rec.ArrowHandle, set.PipeArrow);
            ApplyPipeGeometry(db, tr, rec.PolyHandle, set.PipeGeometry);
        }

        // ================================
        // 🔹 Ortak yardımcılar
        // ================================
        internal static void ApplyLabel(Database db, Transaction tr, string handleStr, InfraLabelStyle s)
        {
            // The guard chain returns quietly on a blank handle, a null style, a null id, or an
            // object that is not MText. A handle pointing at some other entity type is therefore
            // left untouched.
            if (string.IsNullOrWhiteSpace(handleStr) || s == null) return;
            var id = DbHandleUtils.FromHandleString(db, handleStr);
            if (id.IsNull) return;
            var mt = tr.GetObject(id, OpenMode.ForWrite) as MText;
            if (mt == null) return;

            mt.ColorIndex = s.ColorIndex;
            mt.TextHeight = s.Height;
            // The text style id is obtained from TextStyleResolver for the font name and bold
            // flag, using the same transaction as the label.
            mt.TextStyleId = TextStyleResolver.GetOrCreate(db, tr, s.FontName, s.Bold);
        }
        private static void ApplyCircle(Database db, Transaction tr, string handleStr, InfraCircleStyle s)
        {
            if (string.IsNullOrWhiteSpace(handleStr) || s == null) return;
            var id = DbHandleUtils.FromHandleString(db, handleStr);
            if (id.IsNull) return;
            var c = tr.GetObject(id, OpenMode.ForWrite) as Circle;
            if (c == null) return;
            c.ColorIndex = s.ColorIndex;
            c.LineWeight = s.LineWeight;
            // A blank linetype leaves the circle's current linetype in place. Color and lineweight
            // are always overwritten.
            if (!string.IsNullOrWhiteSpace(s.LineType)) c.Linetype = s.LineType;
        }
        private static void ApplyLine(Database db, Transaction tr, string handleStr, InfraLineStyle s)
        {
            if (string.IsNullOrWhiteSpace(handleStr) || s == null) return;
            var id = DbHandleUtils.FromHandleString(db, handleStr);
            if (id.IsNull) return;
            var ln = tr.GetObject(id, OpenMode.ForWrite) as Line;
            if (ln == null) return;
            ln.ColorIndex = s.ColorIndex;
            ln.LineWeight = s.LineWeight;
            // As with circles, a blank linetype keeps the line's existing linetype.
            if (!string.IsNullOrWhiteSpace(s.LineType)) ln.Linetype = s.LineType;
        }
        private static void ApplyArrow(Database db, Transaction tr, string handleStr, InfraLineStyle s)
        {
            // The arrow is a block reference. ApplyEntity does the handle lookup and type check,
            // and the lambda then sets color, lineweight and linetype on the reference itself.
            ApplyEntity<BlockReference>(db, tr, handleStr, br =>
            {
                // Blok içindeki çizgiler ByBlock ise, blok nesnesi üzerinden renk verirsen etkili olur
                br.Color = Color.FromColorIndex(ColorMethod.ByAci, s.ColorIndex);
                br.LineWeight = s.LineWeight;
                br.Linetype = s.LineType; // genelde ByBlock bekleniyor
            });
        }
        private static void ApplyPipeGeometry(Database db, Transaction tr, string handleStr, InfraPipeGeometryStyle s)
        {
            if (string.IsNullOrWhiteSpace(handleStr) || s == null) return;

            var id = DbHandleUtils.FromHandleString(db, handleStr);
            if (id.IsNull) return;

            // Only Polyline3d pipes are styled; any other entity type stored under this handle is
            // skipped.
            var poly = tr.GetObject(id, OpenMode.ForWrite) as Polyline3d;
            if (poly == null) return;

            poly.ColorIndex = s.ColorIndex;
            poly.LineWeight = s.LineWeight;

            if (!string.IsNullOrWhiteSpace(s.LineType))
                poly.Linetype = s.LineType;
        }

        public static void ApplyBacaAkarKotSummaryFromRecord(Database db, Transaction tr, BacaRecord rec)
        {
            var set = InfraStyleManager.Current;
            if (set == null || rec == null) return;
            // A record without a summary label handle is left alone.
            if (string.IsNullOrWhiteSpace(rec.AkarKotSummaryMtextHandle)) return;

            // Şimdilik özet metnini, başkapak stili ile aynı görünsün diye:
            // Renk + font + yükseklik kapak stilinden geliyor.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // Passing the same style object means a later edit to BacaKapakKotu changes both the
            // cover label and this summary on the next apply.
            ApplyLabel(db, tr, rec.AkarKotSummaryMtextHandle, set.BacaKapakKotu);
        }

        /// <summary>
        /// Generic form of the helpers above. It resolves the handle, opens the object for write in
        /// the caller's transaction and runs the action only when the object is a T. Blank handles,
        /// a null action, null ids and other types all return silently.
        /// </summary>
        private static void ApplyEntity<T>(Database db, Transaction tr, string handleStr, Action<T> apply) where T : DBObject
        {
            if (string.IsNullOrWhiteSpace(handleStr) || apply == null) return;
            var id = DbHandleUtils.FromHandleString(db, handleStr);
            if (id.IsNull) return;
            var obj = tr.GetObject(id, OpenMode.ForWrite) as T;
            if (obj == null) return;
            apply(obj);
        }

        /// <summary>
        /// Asks whether to style everything or one Polyline3d, then walks both tables in one locked
        /// transaction. In single mode it styles the Baca rows whose handle cell lists that
        /// polyline and the Boru rows whose TopoHatHandle equals it.
        /// </summary>
        public static void ApplyStyleToSelectedHat(Database db)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // ENTER / ALL seçimi
            PromptStringOptions pso = new PromptStringOptions(
                "\nStil uygulanacak hat [ENTER=Seç / ALL=Tümü]: ");
            // With spaces disallowed, the space bar ends input the same way Enter does.
            pso.AllowSpaces = false;
            PromptResult pr = ed.GetString(pso);
            // Cancel or any other non-OK status exits before the document is locked or a
            // transaction is opened.
            if (pr.Status != PromptStatus.OK) return;

            // "ALL"  → tüm hatlara uygula
            bool applyAll = pr.StringResult.Equals("ALL", StringComparison.OrdinalIgnoreCase);

            // ENTER → tek hat seçimi
            ObjectId hatId = ObjectId.Null;
            // Any answer other than ALL in any letter case, including an empty one, leads to
            // picking one polyline. The pick's handle string is then compared against table rows,
            // and it stays null in ALL mode.
            string selectedHatHandle = null;

            if (!applyAll)
            {
                PromptEntityOptions peo = new PromptEntityOptions(
                    "\nStil uygulanacak hattı seçin:");
                peo.SetRejectMessage("\nPolyline3D seçmelisiniz.");
                // The true argument requests an exact class match, so only Polyline3d entities are
                // accepted and other picks show the reject message.
                peo.AddAllowedClass(typeof(Polyline3d), true);

                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;

                hatId = per.ObjectId;
                selectedHatHandle = DbHandleUtils.ToHandleString(hatId);
            }

            // The document is locked for the writes. The transaction is disposed before the lock
            // because the inner using closes first.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RelationalTableManager mgr = RelationalTableManager.InitForCurrentDrawing();
                if (mgr == null)
                {
                    tr.Commit();
                    return;
                }

                // =============================
                // 🔸 1) BACA TABLOSU
                // =============================
                Table baca = mgr.GetBacalarTable(tr);
                if (baca != null)
                {
                    for (int r = 1; r < baca.Rows.Count; r++)
                    {
                        var rec = BacaTable.GetRecord(db, tr, mgr, r);
                        if (rec == null) continue;

                        // ALL → tüm bacalar
                        if (applyAll)
                        {
                            ApplyBacaFromRecord(db, tr, rec);
                            continue;
                        }

                        // TEK HAT → Baca bu hattın bağlı mı?
                        string cell = baca.Cells[r, 1].TextString;
                        string[] hats = DbHandleUtils.Split(cell);

                        bool ok = hats.Any(h =>
                            string.Equals(h, selectedHatHandle, StringComparison.OrdinalIgnoreCase));

                        if (ok)
                            ApplyBacaFromRecord(db, tr, rec);
                    }
                }

                // =============================
                // 🔸 2) BORU TABLOSU
                // =============================
                Table boru = mgr.GetBorularTable(tr);
                if (boru != null)
                {
                    for (int r = 1; r < boru.Rows.Count; r++)
                    {
                        var rec = BoruTable.GetRecordAtRow(db, tr, mgr, r);
                        if (rec == null) continue;

                        // ALL → tüm borular, TEK HAT → borunun hat handle'ı ile eşleşirse uygula
                        if (applyAll || string.Equals(rec.TopoHatHandle, selectedHatHandle,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // An exception while styling one pipe is caught so the remaining pipes
                            // are still processed and the commit still happens. A pipe that failed
                            // midway keeps whatever parts were already styled.
                            try
                            {
                                ApplyBoruFromRecord(db, tr, rec);
                            }
                            catch (System.Exception ) { }
                        }
                    }
                }

                tr.Commit();
            }

            // Komut satirina bilgi yaz (message box yerine)
            var editor = doc.Editor;
            // The message depends only on the chosen mode and is written even when no row matched.
            if (applyAll)
                editor.WriteMessage("\n[STYLE] Tüm hatlar stillendirildi.");
            else
                editor.WriteMessage("\n[STYLE] Seçili hat stillendirildi.");
        }

        /// <summary>
        /// Assigns a layer and color from keywords in the upper-cased pipe type, checked in a fixed
        /// order: BETON, then PVC, then HDPE, otherwise the OTHER layer. A type like "pvc-beton"
        /// therefore gets INFRA_PIPE_BETON with color 8. A null entity or a blank type leaves the
        /// entity unchanged.
        /// </summary>
        public static void ApplyPipeStyle(Database db, Transaction tr, Entity ent, string pipeType)
        {
            if (ent == null || string.IsNullOrWhiteSpace(pipeType)) return;

            string t = pipeType.ToUpperInvariant();

            if (t.Contains("BETON"))
            {
                ent.Layer = "INFRA_PIPE_BETON";
                ent.ColorIndex = 8;     // gri
            }
            else if (t.Contains("PVC"))
            {
                ent.Layer = "INFRA_PIPE_PVC";
                ent.ColorIndex = 3;     // yeşil
            }
            else if (t.Contains("HDPE"))
            {
                ent.Layer = "INFRA_PIPE_HDPE";
                ent.ColorIndex = 5;     // mavi
            }
            else
            {
                ent.Layer = "INFRA_PIPE_OTHER";
                ent.ColorIndex = 7;     // beyaz/siyah
            }
        }



    }
}
