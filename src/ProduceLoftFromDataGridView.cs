using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace _valmeTia
{
    /// <summary>
    /// Loft from a table (PRODUCELOFTS): the closed cross-section curves picked into the table, in its row order,
    /// become one lofted solid.
    /// </summary>
    public class ProduceLoftFromDataGridView : Form
    {
        /// <summary>
        /// With no placeholder row, Rows.Count + 1 in KesitleriSec is the next sequence number and
        /// every row holds a picked section.
        /// </summary>
        private readonly DataGridView _tablo = new DataGridView { Name = "kesitTablosu", Location = new Point(10, 10), Size = new Size(360, 220), AllowUserToAddRows = false };

        public ProduceLoftFromDataGridView()
        {
            Text = "Tablodan Loft Üret";
            ClientSize = new Size(380, 280);
            StartPosition = FormStartPosition.CenterScreen;
            _tablo.Columns.Add("Sira", "Sıra");
            _tablo.Columns.Add("Handle", "Kesit (Handle)");
            _tablo.Columns.Add("Tur", "Tür");
            Controls.Add(_tablo);
            var ekle = new Button { Name = "btnKesitEkle", Text = "Kesitleri Seç", Location = new Point(10, 240), Size = new Size(175, 30) };
            ekle.Click += (s, e) => KesitleriSec();
            var loft = new Button { Name = "btnLoft", Text = "LOFT ÜRET", Location = new Point(195, 240), Size = new Size(175, 30) };
            loft.Click += (s, e) => LoftUret();
            Controls.Add(ekle);
            Controls.Add(loft);
        }

        private static Document Doc => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        /// <summary>Adds the picked closed curves to the table, in the order they were picked.</summary>
        private void KesitleriSec()
        {
            PromptSelectionResult r = Doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nLoft kesitlerini sırayla seçin:" });
            if (r.Status != PromptStatus.OK) return;
            foreach (ObjectId id in r.Value.GetObjectIds())
            {
                var curve = id.GetObject(OpenMode.ForRead) as Curve;
                // Open curves and non-curves are skipped without a message. Picking the same curve
                // again adds a second row.
                if (curve == null || !curve.Closed) continue;
                _tablo.Rows.Add((_tablo.Rows.Count + 1).ToString(CultureInfo.InvariantCulture), id.Handle.ToString(), curve.GetType().Name);
            }
        }

        /// <summary>One lofted solid through the table's sections, top to bottom.</summary>
        private void LoftUret()
        {
            Database db = Doc.Database;
            var kesitler = new List<Entity>();
            foreach (DataGridViewRow row in _tablo.Rows)
            {
                ObjectId id;
                long h;
                // The handle text is parsed as hex. Rows that don't parse or don't resolve in this
                // drawing are dropped silently, so the loft can use fewer sections than the table
                // shows.
                if (long.TryParse(Convert.ToString(row.Cells[1].Value), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out h) && db.TryGetObjectId(new Handle(h), out id))
                    kesitler.Add((Entity)id.GetObject(OpenMode.ForRead));
            }
            // The count is taken after unresolved rows are dropped, so two rows of which one no
            // longer resolves still stop here.
            if (kesitler.Count < 2) { MessageBox.Show("Loft için en az iki kapalı kesit gerekir."); return; }
            using (Doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var solid = new Solid3d();
                // No guide curves and no path are passed, and LoftOptions keeps its defaults, so
                // the shape comes from the sections and their order only.
                solid.CreateLoftedSolid(kesitler.ToArray(), new Entity[0], null, new LoftOptions());
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                ms.AppendEntity(solid);
                tr.AddNewlyCreatedDBObject(solid, true);
                tr.Commit();
            }
            Doc.Editor.WriteMessage("\n" + kesitler.Count + " kesitten loft üretildi.");
        }
    }
}
