using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>The palette buttons that start the network tools: type creation, manhole insert/delete, clash check, style apply.</summary>
    public partial class SubStructures
    {
        private void btnTipOlustur_Click(object sender, EventArgs e)
        {
            using (var form = new AltyapiTipOlusturSafeForm())
            {
                if (form.ShowDialog() != DialogResult.OK) return;
                using (AcadDoc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    PipeTypeBuilder.ScanAndRegisterPipeTypes(db, tr, RelationalTableManager.InitForCurrentDrawing(db, tr));
                    tr.Commit();
                }
                blokLister();
                LoadPipeTypesToGrid();
                ed.WriteMessage("\nOluşturulan tip: " + form.CreatedBlockName);
            }
        }

        /// <summary>Puts the manhole block chosen in the block list into the picked segment of a line.</summary>
        private void btnBacaEkle_Click(object sender, EventArgs e)
        {
            string block = GetSelectedBacaBlockName();
            if (string.IsNullOrWhiteSpace(block)) { MessageBox.Show("Önce blok listesinden bir baca bloğu seçin.", Text); return; }
            // The palette is hidden while the user picks in the drawing, and the finally restores
            // it on every return path.
            Hide();
            try
            {
                var peo = new PromptEntityOptions("\nBaca eklenecek hattı seçin: ");
                peo.SetRejectMessage("\nSadece hat (Polyline3d) seçin.");
                peo.AddAllowedClass(typeof(Polyline3d), true);
                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;
                PromptPointResult ppr = ed.GetPoint("\nBaca noktası: ");
                if (ppr.Status != PromptStatus.OK) return;
                using (AcadDoc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var hat = (Polyline3d)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                    // The pick is projected along Z onto the line, so its elevation does not
                    // matter. With extend false, the point stays on the line itself.
                    double param = hat.GetParameterAtPoint(hat.GetClosestPointTo(ppr.Value, Vector3d.ZAxis, false));
                    // Polyline3d enumerates its vertex ids, so the count is the number of
                    // vertices. A pick on the last vertex gives a whole param equal to count - 1,
                    // and the clamp keeps it on the last segment. Example: with 4 vertices, param
                    // 3.0 gives v1 = 2 and the segment 2–3.
                    int v1 = Math.Min((int)Math.Floor(param), hat.Cast<ObjectId>().Count() - 2);
                    Point3d at = hat.GetPointAtParameter(param);
                    ObjectId id = NetworkEditor.InsertManholeAtSegment(db, tr, RelationalTableManager.InitForCurrentDrawing(db, tr), per.ObjectId, v1, v1 + 1, block, at, CurrentPrefix);
                    // Returning here skips Commit, so disposing the transaction aborts the insert.
                    if (id.IsNull) return;
                    tr.Commit();
                    ed.WriteMessage("\nBaca eklendi: " + DbHandleUtils.ToHandleString(id));
                }
            }
            finally { RestoreFormState(); }
        }

        private void btnBacaSil_Click(object sender, EventArgs e)
        {
            Hide();
            try
            {
                var peo = new PromptEntityOptions("\nSilinecek bacayı seçin: ");
                peo.SetRejectMessage("\nBu bir baca bloğu değil.");
                peo.AddAllowedClass(typeof(BlockReference), false);
                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;
                using (AcadDoc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Any block reference passes the filter. A false result returns before Commit,
                    // so nothing is kept.
                    if (!NetworkEditor.DeleteManhole(db, tr, per.ObjectId)) return;
                    tr.Commit();
                    ed.WriteMessage("\nBaca silindi.");
                }
            }
            finally { RestoreFormState(); }
        }

        private void btnCakisma_Click(object sender, EventArgs e) => PipeClashAnalyzer.Run(db);

        private void btnStilUygula_Click(object sender, EventArgs e)
        {
            Hide();
            try { InfrastructureStyleApplier.ApplyStyleToSelectedHat(db); }
            finally { RestoreFormState(); }
        }
    }
}
