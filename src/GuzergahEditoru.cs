/*
 * A Windows Forms dialog that lists the drawing's Civil 3D alignments, shows the selected one as a
 * PI table, and writes an edited table onto that alignment or into a new one. The constructor
 * loads the language strings, builds the controls, fills id lists parallel to the style and label
 * set combo boxes, then calls Listele. Both write paths go through TablodanOku and GeometriKur
 * inside a locked document and one transaction, with Ozellikler last. Afterwards SomeleriOku or
 * Listele runs again, so the list and table match the drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// The route editor (ribbon "Güzergah Editörü", Dil L3): the drawing's alignments (with a name filter), a new
    /// alignment from a polyline, and the selected alignment's PI table (Some, X, Y, Kurp R). "Değişikliği UYGULA"
    /// rebuilds the alignment from the table as tangents and circular curves; "YENİ GÜZERGAH OLUŞTUR" makes a new
    /// one from it.
    /// </summary>
    public class GuzergahEditoru : Form
    {
        /// <summary>
        /// The third list returned by loadLanguage. Every caption, label and message on the form is
        /// read from it by index, so it must be loaded before any control text is set.
        /// </summary>
        private readonly List<string> F1;
        /// <summary>
        /// Parallel to _liste.Items: entry i is the alignment shown at list index i. When nothing
        /// matches the filter, a placeholder item is added with no id. That is why every use of
        /// SelectedIndex is checked against _alignmentIds.Count.
        /// </summary>
        private readonly List<ObjectId> _alignmentIds = new List<ObjectId>();
        /// <summary>
        /// Parallel to the _stil items, as _labelSetIds is to the _etiket items. Each pair is
        /// filled in the same loop in the constructor, so a combo SelectedIndex is also the index
        /// of its id.
        /// </summary>
        private readonly List<ObjectId> _styleIds = new List<ObjectId>();
        private readonly List<ObjectId> _labelSetIds = new List<ObjectId>();
        private readonly ListBox _liste = new ListBox { Name = "lstGuzergahlar", Location = new Point(10, 60), Size = new Size(200, 330) };
        private readonly TextBox _filtre = new TextBox { Name = "txtFiltre", Location = new Point(10, 32), Width = 110 };
        private readonly TextBox _ad = new TextBox { Name = "txtAd", Location = new Point(340, 10), Width = 150 };
        /// <summary>
        /// Starts at "0". Ozellikler writes DesignSpeed only when this text parses as a number.
        /// </summary>
        private readonly TextBox _hiz = new TextBox { Name = "txtHiz", Location = new Point(640, 10), Width = 60, Text = "0" };
        private readonly RadioButton _normal = new RadioButton { Name = "rbNormal", Location = new Point(340, 38), Width = 120, Checked = true };
        private readonly RadioButton _demiryolu = new RadioButton { Name = "rbDemiryolu", Location = new Point(470, 38), Width = 140 };
        private readonly ComboBox _stil = new ComboBox { Name = "cmbStil", Location = new Point(340, 66), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _etiket = new ComboBox { Name = "cmbEtiket", Location = new Point(640, 66), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly DataGridView _someler = new DataGridView { Name = "someTablosu", Location = new Point(220, 100), Size = new Size(570, 290) };

        /// <summary>
        /// Lists and combos must be filled before Listele runs at the end. Otherwise the style
        /// indices would have no matching ids.
        /// </summary>
        public GuzergahEditoru()
        {
            Dil dil = new Dil();
            dil.getSettings();
            F1 = dil.loadLanguage()[2];
            Text = F1[0];
            ClientSize = new Size(800, 440);
            StartPosition = FormStartPosition.CenterScreen;

            Controls.Add(new Label { Text = F1[1], Location = new Point(10, 10), AutoSize = true });
            var filtreButon = new Button { Name = "btnFiltre", Text = F1[3], Location = new Point(125, 30), Width = 85 };
            filtreButon.Click += (s, e) => Listele();
            _liste.SelectedIndexChanged += (s, e) => SomeleriOku();
            Controls.AddRange(new Control[] { _filtre, filtreButon, _liste });

            Controls.Add(new Label { Text = F1[5], Location = new Point(220, 13), AutoSize = true });
            // Default name for a new alignment: language string 6 followed by "1". AdBelirle makes
            // it unique when it is used.
            _ad.Text = F1[6] + "1";
            Controls.Add(new Label { Text = F1[43], Location = new Point(560, 13), AutoSize = true });
            Controls.Add(new Label { Text = F1[7], Location = new Point(220, 40), AutoSize = true });
            _normal.Text = F1[8];
            _demiryolu.Text = F1[9];
            Controls.Add(new Label { Text = F1[10], Location = new Point(220, 69), AutoSize = true });
            Controls.Add(new Label { Text = F1[11], Location = new Point(500, 69), AutoSize = true });
            Controls.AddRange(new Control[] { _ad, _hiz, _normal, _demiryolu, _stil, _etiket });

            // Column order matters: column 0 holds the running number, and TablodanOku reads cells
            // 1, 2 and 3 as X, Y and R.
            _someler.Columns.Add("Some", F1[29]);
            _someler.Columns.Add("X", F1[30]);
            _someler.Columns.Add("Y", F1[31]);
            _someler.Columns.Add("R", F1[32]);
            Controls.Add(_someler);

            AddButton("btnPolyline", F1[2], new Point(10, 400), PolylindenGuzergah);
            AddButton("btnUygula", F1[12], new Point(220, 400), DegisikligiUygula);
            AddButton("btnYeni", F1[13], new Point(500, 400), YeniGuzergah);

            var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            foreach (ObjectId id in civil.Styles.AlignmentStyles) { _styleIds.Add(id); _stil.Items.Add(((Autodesk.Civil.DatabaseServices.Styles.StyleBase)id.GetObject(OpenMode.ForRead)).Name); }
            foreach (ObjectId id in civil.Styles.LabelSetStyles.AlignmentLabelSetStyles) { _labelSetIds.Add(id); _etiket.Items.Add(((Autodesk.Civil.DatabaseServices.Styles.StyleBase)id.GetObject(OpenMode.ForRead)).Name); }
            if (_stil.Items.Count > 0) _stil.SelectedIndex = 0;
            if (_etiket.Items.Count > 0) _etiket.SelectedIndex = 0;
            Listele();
        }

        /// <summary>
        /// Wraps a parameterless action in a Click handler. All three bottom buttons share the 270
        /// × 30 size.
        /// </summary>
        private void AddButton(string name, string text, Point location, Action action)
        {
            var button = new Button { Name = name, Text = text, Location = location, Size = new Size(270, 30) };
            button.Click += (s, e) => action();
            Controls.Add(button);
        }

        /// <summary>The alignments whose names hold the filter text, in GetAlignmentIds order.</summary>
        private void Listele()
        {
            // Both lists are cleared together so they stay parallel.
            _liste.Items.Clear();
            _alignmentIds.Clear();
            foreach (ObjectId id in Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetAlignmentIds())
            {
                string name = ((Alignment)id.GetObject(OpenMode.ForRead)).Name ?? "";
                // An empty filter lists everything. Otherwise the match is a case-insensitive
                // substring in the current culture, so "ana" matches "Ana Yol".
                if (_filtre.Text.Length > 0 && name.IndexOf(_filtre.Text, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                _alignmentIds.Add(id);
                _liste.Items.Add(name);
            }
            // Placeholder text when no alignment matches. It has no id in _alignmentIds.
            if (_liste.Items.Count == 0) _liste.Items.Add(F1[45]);
        }

        /// <summary>The PIs of the selected alignment: its ends, the tangent intersections of its curves (with R) and its tangent joints.</summary>
        private void SomeleriOku()
        {
            // Rows are cleared first, so a placeholder selection or an alignment with no entities
            // leaves an empty table.
            _someler.Rows.Clear();
            if (_liste.SelectedIndex < 0 || _liste.SelectedIndex >= _alignmentIds.Count) return;
            var alignment = (Alignment)_alignmentIds[_liste.SelectedIndex].GetObject(OpenMode.ForRead);
            var entities = new List<AlignmentEntity>();
            foreach (AlignmentEntity e in alignment.Entities) entities.Add(e);
            if (entities.Count == 0) return;
            // Each PI is {X, Y, R}, where R 0 means no curve. The first PI is the start of the
            // first entity.
            var pis = new List<double[]> { new[] { entities[0].StartPoint.X, entities[0].StartPoint.Y, 0 } };
            for (int i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                // An arc adds its tangent intersection with its radius. Any other entity adds its
                // end point only when a line follows it. So line–line adds the joint, while
                // line–arc adds nothing, because the arc's own PI covers that corner.
                if (e is AlignmentArc arc)
                {
                    Point2d pi = TegetKesisimi(arc.StartPoint, Teget(arc, true), arc.EndPoint, Teget(arc, false));
                    pis.Add(new[] { pi.X, pi.Y, arc.Radius });
                }
                else if (i + 1 < entities.Count && entities[i + 1] is AlignmentLine)
                    pis.Add(new[] { e.EndPoint.X, e.EndPoint.Y, 0 });
            }
            // The last PI is the end point of the last entity. It is added even when the loop
            // already added nothing for that entity.
            var last = entities[entities.Count - 1].EndPoint;
            pis.Add(new[] { last.X, last.Y, 0 });
            for (int i = 0; i < pis.Count; i++)
                _someler.Rows.Add((i + 1).ToString(), Sayi(pis[i][0]), Sayi(pis[i][1]), pis[i][2] > 0 ? Sayi(pis[i][2]) : "");
        }

        /// <summary>
        /// Rounds to 4 decimals and always uses "." as the decimal mark, matching the
        /// invariant-culture parse in TablodanOku. Example: 1234.567891 becomes "1234.5679".
        /// </summary>
        private static string Sayi(double v) => Math.Round(v, 4).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Unit tangent in the direction of travel. The radial unit vector is rotated −90° for a
        /// clockwise arc and +90° otherwise. Example: centre (0,0), point (1,0) counter-clockwise
        /// gives (0,1); clockwise gives (0,−1).
        /// </summary>
        private static Vector2d Teget(AlignmentArc arc, bool start)
        {
            var radial = ((start ? arc.StartPoint : arc.EndPoint) - arc.CenterPoint).GetNormal();
            return arc.Clockwise ? new Vector2d(radial.Y, -radial.X) : new Vector2d(-radial.Y, radial.X);
        }

        /// <summary>
        /// Solves a + da·t = b + db·s with 2D cross products; den is cross(da, db). Example: a
        /// (1,0), da (0,1), b (0,1), db (−1,0) give den 1, t 1 and PI (1,1). Parallel tangents,
        /// such as a half circle, fall back to the midpoint of a and b.
        /// </summary>
        private static Point2d TegetKesisimi(Point2d a, Vector2d da, Point2d b, Vector2d db)
        {
            double den = da.X * db.Y - da.Y * db.X;
            if (Math.Abs(den) < 1e-12) return new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            double t = ((b.X - a.X) * db.Y - (b.Y - a.Y) * db.X) / den;
            return a + da * t;
        }

        /// <summary>Reads the PI table; a row needs X and Y, R is optional (empty or 0: no curve).</summary>
        private List<double[]> TablodanOku()
        {
            var pis = new List<double[]>();
            foreach (DataGridViewRow row in _someler.Rows)
            {
                // Skips the grid's empty row for adding new entries.
                if (row.IsNewRow) continue;
                string x = Convert.ToString(row.Cells[1].Value)?.Trim() ?? "", y = Convert.ToString(row.Cells[2].Value)?.Trim() ?? "", r = Convert.ToString(row.Cells[3].Value)?.Trim() ?? "";
                // A row with both X and Y blank is ignored. A row with only one of them fails the
                // parse, and that rejects the whole table.
                if (x.Length == 0 && y.Length == 0) continue;
                double vx, vy, vr = 0;
                // Any unparsable value or a negative R makes the whole read return null. Callers
                // then show language message 38.
                if (!double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out vx) || !double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out vy) ||
                    (r.Length > 0 && !double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out vr)) || vr < 0)
                    return null;
                pis.Add(new[] { vx, vy, vr });
            }
            // Fewer than two PIs cannot form a leg, so null is returned.
            return pis.Count >= 2 ? pis : null;
        }

        /// <summary>
        /// The alignment's new geometry from the PIs: a circular curve of radius R tangent to both legs at each PI
        /// with R, lines between. False when a curve's tangents do not fit on their legs.
        /// </summary>
        private static bool GeometriKur(AlignmentEntityCollection entities, List<double[]> pis)
        {
            var parcalar = new List<Action>();
            Point2d onceki = new Point2d(pis[0][0], pis[0][1]);
            // onceki is where the next piece starts, either the previous PI or the previous
            // curve's end point. oncekiTeget is the tangent length the previous curve already took
            // from the start of the current leg.
            double oncekiTeget = 0;
            for (int i = 1; i < pis.Count; i++)
            {
                Point2d pi = new Point2d(pis[i][0], pis[i][1]);
                // The last PI never gets a curve, and the first is never read as a curve because
                // the loop starts at 1. So R on the two end rows has no effect.
                double r = i < pis.Count - 1 ? pis[i][2] : 0;
                Point2d bacakBas = new Point2d(pis[i - 1][0], pis[i - 1][1]);
                if (r <= 0)
                {
                    Point2d a = onceki;
                    // A straight leg must be at least as long as the tangent the previous curve
                    // took from it.
                    if (bacakBas.DistanceTo(pi) < oncekiTeget) return false;
                    // Copied to a local declared inside the loop, so each lambda keeps that
                    // iteration's point. A lambda capturing onceki itself would see its last value
                    // when the actions run later.
                    parcalar.Add(() => entities.AddFixedLine(new Point3d(a.X, a.Y, 0), new Point3d(pi.X, pi.Y, 0)));
                    onceki = pi; oncekiTeget = 0;
                    continue;
                }
                Point2d sonraki = new Point2d(pis[i + 1][0], pis[i + 1][1]);
                Vector2d gir = (pi - bacakBas).GetNormal(), cik = (sonraki - pi).GetNormal();
                // delta is the deflection between the incoming and outgoing legs, and the tangent
                // length is t = R·tan(Δ/2). Example: R 100 and Δ 90° give t 100. The incoming leg
                // must hold t plus the previous tangent, and the outgoing leg must hold t, with a
                // 1e-9 tolerance.
                double delta = gir.GetAngleTo(cik);
                double t = r * Math.Tan(delta / 2);
                if (t + oncekiTeget > bacakBas.DistanceTo(pi) + 1e-9 || t > pi.DistanceTo(sonraki) + 1e-9) return false;
                // The curve starts t before the PI on the incoming leg and ends t after it on the
                // outgoing leg.
                Point2d tc = pi - gir * t, ct = pi + cik * t;
                // A positive cross product means a left turn, so the centre lies R along the left
                // normal of the incoming direction; otherwise it lies along the right normal.
                bool sola = gir.X * cik.Y - gir.Y * cik.X > 0;
                Point2d merkez = tc + (sola ? new Vector2d(-gir.Y, gir.X) : new Vector2d(gir.Y, -gir.X)) * r;
                // The arc's midpoint is the point at distance R from the centre towards the PI.
                // Start, midpoint and end then fix the arc for AddFixedCurve.
                Point2d orta = merkez + (pi - merkez).GetNormal() * r;
                Point2d a0 = onceki;
                parcalar.Add(() => entities.AddFixedLine(new Point3d(a0.X, a0.Y, 0), new Point3d(tc.X, tc.Y, 0)));
                parcalar.Add(() => entities.AddFixedCurve(new Point3d(tc.X, tc.Y, 0), new Point3d(orta.X, orta.Y, 0), new Point3d(ct.X, ct.Y, 0)));
                onceki = ct; oncekiTeget = t;
            }
            // Existing entities are removed only here, after every check has passed, then the
            // stored steps are replayed in order.
            entities.Clear();
            foreach (var p in parcalar) p();
            return true;
        }

        private void DegisikligiUygula()
        {
            // Also stops when the placeholder item is selected.
            if (_liste.SelectedIndex < 0 || _liste.SelectedIndex >= _alignmentIds.Count) return;
            var pis = TablodanOku();
            if (pis == null) { MessageBox.Show(F1[38]); return; }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var alignment = (Alignment)tr.GetObject(_alignmentIds[_liste.SelectedIndex], OpenMode.ForWrite);
                // Returning without Commit disposes the transaction and discards the
                // open-for-write state. GeometriKur has not touched the entities when it returns
                // false.
                if (!GeometriKur(alignment.Entities, pis)) { MessageBox.Show(F1[38]); return; }
                Ozellikler(alignment);
                tr.Commit();
            }
            // Re-reads the table from the rebuilt geometry, so the rows show what the alignment
            // now holds, rounded by Sayi.
            SomeleriOku();
        }

        private void Ozellikler(Alignment alignment)
        {
            double hiz;
            // Invariant culture, so the speed must be typed with "." as the decimal mark. Text
            // that does not parse leaves the existing DesignSpeed.
            if (double.TryParse(_hiz.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out hiz)) alignment.DesignSpeed = hiz;
            alignment.AlignmentType = _demiryolu.Checked ? AlignmentType.Rail : AlignmentType.Centerline;
            // Style and label set change only when a combo item is selected.
            if (_stil.SelectedIndex >= 0) alignment.StyleId = _styleIds[_stil.SelectedIndex];
            if (_etiket.SelectedIndex >= 0) alignment.LabelSetId = _labelSetIds[_etiket.SelectedIndex];
        }

        /// <summary>A new alignment from the PI table, under the typed name (with "_Kopya" when that name is taken).</summary>
        private void YeniGuzergah()
        {
            var pis = TablodanOku();
            if (pis == null) { MessageBox.Show(F1[38]); return; }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            string ad = AdBelirle(_ad.Text.Trim());
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Alignment.Create needs a polyline, so a two-vertex one is built from the first
                // two PIs. Because EraseExistingEntities is true it is erased, and GeometriKur
                // then replaces the entities with the full table.
                var pl = new Polyline();
                pl.AddVertexAt(0, new Point2d(pis[0][0], pis[0][1]), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(pis[1][0], pis[1][1]), 0, 0, 0);
                var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                ObjectId id = Alignment.Create(Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument, new PolylineOptions { PlineId = pl.ObjectId, EraseExistingEntities = true }, ad, ObjectId.Null, doc.Database.Clayer,
                    _stil.SelectedIndex >= 0 ? _styleIds[_stil.SelectedIndex] : ObjectId.Null, _etiket.SelectedIndex >= 0 ? _labelSetIds[_etiket.SelectedIndex] : ObjectId.Null);
                var alignment = (Alignment)tr.GetObject(id, OpenMode.ForWrite);
                // On failure nothing is committed, so neither the polyline nor the new alignment
                // is kept.
                if (!GeometriKur(alignment.Entities, pis)) { MessageBox.Show(F1[38]); return; }
                Ozellikler(alignment);
                tr.Commit();
            }
            doc.Editor.WriteMessage("\n" + ad + " " + F1[40]);
            Listele();
        }

        /// <summary>
        /// Names are compared case-insensitively, and the suffix in language string 39 is appended
        /// until the name is free. If the base name and the name with one suffix both exist, the
        /// result carries the suffix twice.
        /// </summary>
        private string AdBelirle(string ad)
        {
            var mevcut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetAlignmentIds()) mevcut.Add(((Alignment)id.GetObject(OpenMode.ForRead)).Name);
            while (mevcut.Contains(ad)) ad += F1[39];
            return ad;
        }

        /// <summary>"Polyline Objesinden Güzergah": the picked polyline becomes an alignment (its arcs stay curves).</summary>
        private void PolylindenGuzergah()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var opt = new PromptEntityOptions("\n" + F1[41]);
            opt.SetRejectMessage("\n" + F1[42]);
            // Only exact Polyline objects can be picked, because of the exact-match flag.
            opt.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult sec = doc.Editor.GetEntity(opt);
            if (sec.Status != PromptStatus.OK) return;
            string ad = AdBelirle(_ad.Text.Trim());
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // EraseExistingEntities is false, so the picked polyline stays in the drawing.
                ObjectId id = Alignment.Create(Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument, new PolylineOptions { PlineId = sec.ObjectId, EraseExistingEntities = false }, ad, ObjectId.Null, doc.Database.Clayer,
                    _stil.SelectedIndex >= 0 ? _styleIds[_stil.SelectedIndex] : ObjectId.Null, _etiket.SelectedIndex >= 0 ? _labelSetIds[_etiket.SelectedIndex] : ObjectId.Null);
                // Speed and alignment type can only be set after creation. Ozellikler also
                // reapplies the style and label set already passed to Create.
                Ozellikler((Alignment)tr.GetObject(id, OpenMode.ForWrite));
                tr.Commit();
            }
            doc.Editor.WriteMessage("\n" + ad + " " + F1[40]);
            Listele();
        }
    }

    public class GuzergahEditoruKomut
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("1E1_GUZERGAH_EDITORU")]
        public void GuzergahEditoruAc()
        {
            // Opens a new editor through Class6.OpenIfLicensed, passing 1 and a factory for the
            // form.
            Class6.OpenIfLicensed(1, () => new GuzergahEditoru());
        }
    }
}
