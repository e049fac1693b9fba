/*
 * Windows form that builds volume surfaces in the active drawing and colours them by elevation
 * bands. On open it loads its text list, places its controls at fixed positions and lists the
 * drawing's surfaces, keeping volume surfaces apart from the rest. Double clicks pick a before and
 * an after surface; CreateAnalysisSurface makes a volume surface from them, and PickAnalysis makes
 * it current and fills the volume labels and the min/max boxes. FillBands turns min, max and the
 * chosen mode into grid rows through Bands. GridBands reads the grid back, edits included, for
 * ApplyBands and ExportTable, and WriteLines puts text at a picked point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// Surface analysis and volumes (ribbon "Yüzey Analizi &amp; Kübaj", Dil list L2): two surfaces picked by
    /// double click become a volume (analysis) surface; its cut, fill and net volumes are shown and can be
    /// written into the drawing; its difference range is split into colour bands applied as the surface's
    /// elevation analysis.
    /// </summary>
    public class YuzeyAnaliz : Form
    {
        [CommandMethod("1E1_YUZEY_ANALIZI")]
        public static void OpenYuzeyAnaliz()
        {
            // The form is built inside the lambda passed to Class6.OpenIfLicensed, so
            // construction, and with it the surface scan, happens only if that call runs it.
            Class6.OpenIfLicensed(0, () => new YuzeyAnaliz());
        }

        /// <summary>
        /// All labels and messages read this list by fixed index, up to 41, so a shorter list makes
        /// BuildControls throw.
        /// </summary>
        private List<string> F1;
        /// <summary>
        /// Null means not chosen: _before and _after are the picked input surfaces, and _analysis
        /// is the volume surface that volumes, printing and band applying act on.
        /// </summary>
        private ObjectId _before = ObjectId.Null, _after = ObjectId.Null, _analysis = ObjectId.Null;
        /// <summary>
        /// These lists run index for index with lstSurfaces and lstAnalysis; LoadSurfaces rebuilds
        /// each pair together so a selected index maps to the right id.
        /// </summary>
        private readonly List<ObjectId> _surfaceIds = new List<ObjectId>();
        private readonly List<ObjectId> _analysisIds = new List<ObjectId>();

        private ListBox lstSurfaces, lstAnalysis;
        private TextBox txtBefore, txtAfter, txtName, txtMin, txtMax, txtInterval;
        private Button btnSwap, btnCreate, btnBands, btnApply, btnTable, btnPrint, btnTop, btnBottom;
        private RadioButton rdZero, rdSingle, rdDirect, rdCount, rdInterval, rdRed, rdGreen, rdBlue;
        private NumericUpDown nudCount;
        private DataGridView grid;
        private Label lblCut, lblFill, lblNet, lblTitle, lblName, lblVolume;
        private Color _topColor = Color.FromArgb(0, 170, 0), _bottomColor = Color.FromArgb(200, 0, 0);

        public YuzeyAnaliz()
        {
            // Settings are read before the language list is loaded, and F1 must be set before
            // BuildControls uses it.
            Dil dil = new Dil();
            dil.getSettings();
            F1 = dil.loadLanguage()[1];
            BuildControls();
            LoadSurfaces();
        }

        /// <summary>
        /// Names, places and sizes a control in form pixels, adds it to the form and returns it
        /// typed, so the caller can keep the reference and hook events in one line.
        /// </summary>
        private T Add<T>(T c, string name, int x, int y, int w, int h) where T : Control
        {
            c.Name = name; c.Location = new System.Drawing.Point(x, y); c.Size = new Size(w, h);
            Controls.Add(c);
            return c;
        }

        /// <summary>Sharp-corner grading of a picked feature line (KoseliGradingForm), with this form as its parent.</summary>
        private void OpenGrading()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var opt = new PromptEntityOptions("\nGrading için kaynak FeatureLine seçin:");
            opt.SetRejectMessage("\nSeçilen obje bir FeatureLine olmalı.");
            // True asks for an exact class match.
            opt.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.FeatureLine), true);
            PromptEntityResult per = doc.Editor.GetEntity(opt);
            // A cancelled or rejected pick opens nothing.
            if (per.Status != PromptStatus.OK) return;
            new KoseliGradingForm(per.ObjectId, this).Show();
        }

        private void BuildControls()
        {
            Text = F1[0];
            Size = new Size(760, 620);
            StartPosition = FormStartPosition.CenterScreen;
            lblTitle = Add(new Label { Text = F1[1] }, "lblTitle", 10, 10, 360, 30);
            lstSurfaces = Add(new ListBox(), "lstSurfaces", 10, 40, 360, 120);
            lstSurfaces.DoubleClick += (s, e) => PickSurface();
            Add(new Label { Text = F1[4] }, "lblBefore", 10, 170, 150, 20);
            txtBefore = Add(new TextBox { ReadOnly = true }, "txtBefore", 160, 170, 210, 20);
            Add(new Label { Text = F1[5] }, "lblAfter", 10, 195, 150, 20);
            txtAfter = Add(new TextBox { ReadOnly = true }, "txtAfter", 160, 195, 210, 20);
            btnSwap = Add(new Button { Text = F1[6] }, "btnSwap", 10, 220, 360, 25);
            // Swapping changes which surface is passed first to TinVolumeSurface.Create.
            btnSwap.Click += (s, e) => { var t = _before; _before = _after; _after = t; ShowPicked(); };
            lblName = Add(new Label { Text = F1[2] }, "lblName", 10, 252, 150, 20);
            txtName = Add(new TextBox(), "txtName", 160, 250, 210, 20);
            btnCreate = Add(new Button { Text = F1[7] }, "btnCreate", 10, 275, 360, 30);
            btnCreate.Click += (s, e) => CreateAnalysisSurface();
            lstAnalysis = Add(new ListBox(), "lstAnalysis", 10, 315, 360, 100);
            lstAnalysis.DoubleClick += (s, e) => PickAnalysis();
            lblVolume = Add(new Label { Text = F1[27] }, "lblVolume", 10, 425, 360, 20);
            lblCut = Add(new Label(), "lblCut", 10, 445, 360, 20);
            lblFill = Add(new Label(), "lblFill", 10, 465, 360, 20);
            lblNet = Add(new Label(), "lblNet", 10, 485, 360, 20);
            btnPrint = Add(new Button { Text = F1[31] }, "btnPrint", 10, 510, 360, 30);
            btnPrint.Click += (s, e) => PrintVolumes();
            Add(new Button { Text = "Köşeli Grading" }, "btnGrading", 10, 545, 360, 30).Click += (s, e) => OpenGrading();

            Add(new Label { Text = F1[15] }, "lblBands", 385, 10, 350, 20);
            rdZero = Add(new RadioButton { Text = F1[8], Checked = true }, "rdZero", 385, 30, 350, 20);
            rdSingle = Add(new RadioButton { Text = F1[9] }, "rdSingle", 385, 50, 350, 20);
            rdDirect = Add(new RadioButton { Text = F1[10] }, "rdDirect", 385, 70, 350, 20);
            // On their own panel, these three tone buttons form a radio group separate from
            // rdZero, rdSingle and rdDirect, which sit directly on the form.
            var tones = new Panel();
            Add(tones, "pnlTones", 400, 92, 335, 22);
            rdRed = new RadioButton { Name = "rdRed", Text = F1[19], Checked = true, Location = new System.Drawing.Point(0, 0), Size = new Size(110, 20) };
            rdGreen = new RadioButton { Name = "rdGreen", Text = F1[20], Location = new System.Drawing.Point(112, 0), Size = new Size(110, 20) };
            rdBlue = new RadioButton { Name = "rdBlue", Text = F1[21], Location = new System.Drawing.Point(224, 0), Size = new Size(110, 20) };
            tones.Controls.AddRange(new Control[] { rdRed, rdGreen, rdBlue });
            Add(new Label { Text = F1[13] }, "lblMax", 385, 120, 90, 20);
            txtMax = Add(new TextBox(), "txtMax", 475, 118, 80, 20);
            btnTop = Add(new Button { Text = F1[12] + " (" + F1[26] + ")", BackColor = _topColor }, "btnTop", 560, 116, 175, 24);
            btnTop.Click += (s, e) => PickColor(btnTop, ref _topColor);
            Add(new Label { Text = F1[11] }, "lblMin", 385, 148, 90, 20);
            txtMin = Add(new TextBox(), "txtMin", 475, 146, 80, 20);
            btnBottom = Add(new Button { Text = F1[14] + " (" + F1[25] + ")", BackColor = _bottomColor }, "btnBottom", 560, 144, 175, 24);
            btnBottom.Click += (s, e) => PickColor(btnBottom, ref _bottomColor);
            var by = new Panel();
            // Count and interval likewise get their own group, independent of the colour-mode
            // buttons.
            Add(by, "pnlBy", 385, 175, 350, 50);
            rdCount = new RadioButton { Name = "rdCount", Text = F1[16], Checked = true, Location = new System.Drawing.Point(0, 0), Size = new Size(170, 20) };
            rdInterval = new RadioButton { Name = "rdInterval", Text = F1[17], Location = new System.Drawing.Point(0, 25), Size = new Size(170, 20) };
            // Bands divides by this count, so the minimum of 1 keeps it from dividing by zero.
            nudCount = new NumericUpDown { Name = "nudCount", Minimum = 1, Maximum = 256, Value = 6, Location = new System.Drawing.Point(175, 0), Size = new Size(70, 20) };
            by.Controls.AddRange(new Control[] { rdCount, rdInterval, nudCount });
            Add(new Label { Text = F1[18] }, "lblInterval", 560, 200, 110, 20);
            txtInterval = Add(new TextBox { Text = "1" }, "txtInterval", 670, 198, 65, 20);
            btnBands = Add(new Button { Text = F1[15] }, "btnBands", 385, 230, 350, 25);
            btnBands.Click += (s, e) => FillBands();
            // With the new-row placeholder off, GridBands meets only generated rows; a blank
            // placeholder row would fail parsing there.
            grid = Add(new DataGridView { AllowUserToAddRows = false, RowHeadersVisible = false }, "grid", 385, 260, 350, 220);
            grid.Columns.Add("colMin", F1[38]);
            grid.Columns.Add("colMax", F1[39]);
            grid.Columns.Add("colColor", F1[40]);
            grid.Columns.Add("colView", F1[41]);
            // Column 3 only shows the band colour as its back colour, so it is read-only and
            // validation skips it.
            grid.Columns[3].ReadOnly = true;
            grid.CellValidating += Grid_CellValidating;
            btnTable = Add(new Button { Text = F1[22] }, "btnTable", 385, 485, 170, 30);
            btnTable.Click += (s, e) => ExportTable();
            btnApply = Add(new Button { Text = F1[23] }, "btnApply", 560, 485, 175, 30);
            btnApply.Click += (s, e) => ApplyBands();
        }

        /// <summary>
        /// Read on every use, so it always refers to the document active at that moment.
        /// </summary>
        private static Document Doc => AcadApp.DocumentManager.MdiActiveDocument;

        /// <summary>Lists the TIN surfaces (any surface that is not a volume surface) and the volume surfaces.</summary>
        private void LoadSurfaces()
        {
            // The lists and the id lists are cleared together to keep their indices aligned.
            lstSurfaces.Items.Clear(); lstAnalysis.Items.Clear();
            _surfaceIds.Clear(); _analysisIds.Clear();
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in CivilApplication.ActiveDocument.GetSurfaceIds())
                {
                    Autodesk.Civil.DatabaseServices.Surface s = (Autodesk.Civil.DatabaseServices.Surface)tr.GetObject(id, OpenMode.ForRead);
                    // Volume surfaces go to the analysis list and every other surface type to the
                    // pick list.
                    if (s is TinVolumeSurface) { _analysisIds.Add(id); lstAnalysis.Items.Add(s.Name); }
                    else { _surfaceIds.Add(id); lstSurfaces.Items.Add(s.Name); }
                }
                tr.Commit();
            }
            // Proposes a name from F1[3] and the next number; for example, with two volume
            // surfaces present the suffix is 3.
            txtName.Text = F1[3] + (_analysisIds.Count + 1);
        }

        /// <summary>The first double click fills the "before" surface, the second the "after" one, then it starts over.</summary>
        private void PickSurface()
        {
            if (lstSurfaces.SelectedIndex < 0) return;
            ObjectId id = _surfaceIds[lstSurfaces.SelectedIndex];
            // Trace: nothing picked gives before=id; before set and after empty gives after=id;
            // both set starts over with before=id and after cleared. Picking the same surface
            // twice is allowed here; CreateAnalysisSurface rejects it.
            if (_before.IsNull || !_after.IsNull) { _before = id; _after = ObjectId.Null; }
            else _after = id;
            ShowPicked();
        }

        private void ShowPicked()
        {
            txtBefore.Text = NameOf(_before);
            txtAfter.Text = NameOf(_after);
        }

        private static string NameOf(ObjectId id)
        {
            // A null id gives empty text, so a cleared pick blanks its box.
            if (id.IsNull) return "";
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                string name = ((Autodesk.Civil.DatabaseServices.Surface)tr.GetObject(id, OpenMode.ForRead)).Name;
                tr.Commit();
                return name;
            }
        }

        private void CreateAnalysisSurface()
        {
            // Needs two distinct picks before anything is written.
            if (_before.IsNull || _after.IsNull || _before == _after)
            {
                MessageBox.Show(this, F1[1], F1[32], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ObjectId id;
            // The drawing is changed from a form event, so the document is locked for the write.
            using (Doc.LockDocument())
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                id = TinVolumeSurface.Create(txtName.Text.Trim(), _before, _after);
                tr.Commit();
            }
            // Reloading brings in the new id. If IndexOf gives -1, the selection is cleared and
            // PickAnalysis returns early.
            LoadSurfaces();
            lstAnalysis.SelectedIndex = _analysisIds.IndexOf(id);
            PickAnalysis();
        }

        /// <summary>Selects the analysis surface that volumes and colours refer to.</summary>
        private void PickAnalysis()
        {
            if (lstAnalysis.SelectedIndex < 0) return;
            _analysis = _analysisIds[lstAnalysis.SelectedIndex];
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                TinVolumeSurface v = (TinVolumeSurface)tr.GetObject(_analysis, OpenMode.ForRead);
                // Unadjusted volumes are the raw cut and fill, without any cut or fill factors.
                VolumeSurfaceProperties p = v.GetVolumeProperties();
                lblCut.Text = F1[28] + " " + Format(p.UnadjustedCutVolume);
                lblFill.Text = F1[29] + " " + Format(p.UnadjustedFillVolume);
                lblNet.Text = F1[30] + " " + Format(p.UnadjustedNetVolume);
                GeneralSurfaceProperties g = v.GetGeneralProperties();
                // The min and max of the volume surface become the default band range, so
                // FillBands can run straight after picking.
                txtMin.Text = Format(g.MinimumElevation);
                txtMax.Text = Format(g.MaximumElevation);
                tr.Commit();
            }
        }

        /// <summary>
        /// Always three decimals with a point, for example 12.3456 gives "12.346".
        /// </summary>
        private static string Format(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Accepts a comma or a point as the decimal mark, so "1,5" reads as 1.5.
        /// </summary>
        private static bool TryRead(string text, out double value)
            => double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Passing the colour by ref lets both colour buttons share this picker; a cancelled dialog
        /// leaves the colour and the button unchanged.
        /// </summary>
        private void PickColor(Button button, ref Color color)
        {
            using (ColorDialog dlg = new ColorDialog { Color = color })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                color = dlg.Color;
                button.BackColor = color;
            }
        }

        /// <summary>
        /// Splits min..max into bands (by count, or by a fixed interval) and colours them: through zero (the
        /// bottom colour fades to white at zero, then white to the top colour; at least 4 bands), one tone
        /// from light to dark, or straight from the bottom colour to the top colour.
        /// </summary>
        internal List<KeyValuePair<double[], Color>> Bands(double min, double max)
        {
            var edges = new List<double>();
            if (rdInterval.Checked)
            {
                double step;
                if (!TryRead(txtInterval.Text, out step) || step <= 0) throw new ArgumentException(F1[18]);
                // Edges start at the multiple of step at or below min and run while below max.
                // Example: min -2.3, max 4.1, step 1 gives -3 through 4.
                for (double x = Math.Floor(min / step) * step; x < max; x += step) edges.Add(x);
                // The closing edge is one step past the last, so in the example above it is 5: 9
                // edges, 8 bands, and the top band may reach past max.
                edges.Add(edges.Count == 0 ? max : edges[edges.Count - 1] + step);
            }
            else if (rdZero.Checked && min < 0 && max > 0)
            {
                // Gives the negative side a share of the n bands in proportion to its part of the
                // range, kept between 1 and n-1. Example: n 6, min -2, max 4 gives 2 bands below
                // zero.
                int n = (int)nudCount.Value, below = Math.Max(1, (int)Math.Round(n * -min / (max - min)));
                below = Math.Min(below, n - 1);
                // For the example this gives edges -2 and -1, and the next loop gives 0, 1, 2, 3,
                // 4, so zero is always an exact edge.
                for (int i = 0; i < below; i++) edges.Add(min - min * i / below);
                for (int i = 0; i <= n - below; i++) edges.Add(max * i / (n - below));
            }
            else
            {
                int n = (int)nudCount.Value;
                // n equal bands; zero mode also lands here when the range does not cross zero.
                for (int i = 0; i <= n; i++) edges.Add(min + (max - min) * i / n);
            }
            int count = edges.Count - 1;
            // The four-band minimum holds in zero mode whichever way the edges were made, interval
            // mode included.
            if (rdZero.Checked && count < 4) throw new InvalidOperationException(F1[33]);
            var bands = new List<KeyValuePair<double[], Color>>();
            for (int i = 0; i < count; i++)
            {
                double lo = edges[i], hi = edges[i + 1], mid = (lo + hi) / 2;
                Color c;
                if (rdZero.Checked)
                    c = mid < 0 ? Mix(Color.White, _bottomColor, min < 0 ? mid / min : 1) : Mix(Color.White, _topColor, max > 0 ? mid / max : 1);
                else if (rdSingle.Checked)
                {
                    Color tone = rdRed.Checked ? Color.Red : rdGreen.Checked ? Color.Green : Color.Blue;
                    // The tone share runs from light to full, lowest band first; with 4 bands it
                    // is 0.25, 0.5, 0.75, 1.
                    c = Mix(Color.White, tone, count == 1 ? 1 : (i + 1.0) / count);
                }
                else c = Mix(_bottomColor, _topColor, count == 1 ? 0 : (double)i / (count - 1));
                bands.Add(new KeyValuePair<double[], Color>(new[] { lo, hi }, c));
            }
            return bands;
        }

        private static Color Mix(Color a, Color b, double t)
        {
            // t is clamped so values past the ends, such as interval bands outside min..max, stay
            // valid; the result is opaque. Example: white to (200,0,0) at 0.5 gives (228,128,128).
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * t), (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
        }

        private void FillBands()
        {
            try
            {
                double min, max;
                // Needs numbers with min strictly below max; otherwise the message names both
                // fields.
                if (!TryRead(txtMin.Text, out min) || !TryRead(txtMax.Text, out max) || max <= min) throw new ArgumentException(F1[11] + " / " + F1[13]);
                // Rebuilding the grid discards any earlier edits to the rows.
                grid.Rows.Clear();
                foreach (var band in Bands(min, max))
                {
                    // The colour is stored as "R,G,B" text, the same form TryColor reads back in
                    // validation and in GridBands.
                    int r = grid.Rows.Add(Format(band.Key[0]), Format(band.Key[1]), band.Value.R + "," + band.Value.G + "," + band.Value.B, "");
                    grid.Rows[r].Cells[3].Style.BackColor = band.Value;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, F1[32], MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Grid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            string text = Convert.ToString(e.FormattedValue);
            double v;
            // Columns 0 and 1 must be numbers, column 2 an R,G,B triple, and column 3 always
            // passes. A failure cancels the edit, so the cell keeps focus.
            bool ok = e.ColumnIndex == 3 || (e.ColumnIndex == 2 ? TryColor(text, out _) : TryRead(text, out v));
            if (ok) return;
            e.Cancel = true;
            MessageBox.Show(this, F1[35], F1[32], MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static bool TryColor(string text, out Color color)
        {
            color = Color.Empty;
            string[] p = (text ?? "").Split(',');
            int r, g, b;
            // Exactly three integer parts are needed, each 0 to 255: "255,0,0" passes, while
            // "255,0" and "300,0,0" fail.
            if (p.Length != 3 || !int.TryParse(p[0], out r) || !int.TryParse(p[1], out g) || !int.TryParse(p[2], out b)) return false;
            if (r < 0 || r > 255 || g < 0 || g > 255 || b < 0 || b > 255) return false;
            color = Color.FromArgb(r, g, b);
            return true;
        }

        /// <summary>The bands as the grid holds them (edited values included).</summary>
        private List<SurfaceAnalysisElevationData> GridBands()
        {
            var data = new List<SurfaceAnalysisElevationData>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                double lo, hi; Color c;
                // One bad row throws for the whole grid, so callers act on all rows or none.
                if (!TryRead(Convert.ToString(row.Cells[0].Value), out lo) || !TryRead(Convert.ToString(row.Cells[1].Value), out hi) || !TryColor(Convert.ToString(row.Cells[2].Value), out c))
                    throw new FormatException(F1[35]);
                data.Add(new SurfaceAnalysisElevationData(lo, hi, AcColor.FromRgb(c.R, c.G, c.B)));
            }
            return data;
        }

        private void ApplyBands()
        {
            // Needs a current volume surface, set by PickAnalysis.
            if (_analysis.IsNull)
            {
                MessageBox.Show(this, F1[24], F1[32], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // The grid is read before the document is locked, so format errors are shown
                // before the drawing is touched.
                var data = GridBands();
                using (Doc.LockDocument())
                using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    TinVolumeSurface v = (TinVolumeSurface)tr.GetObject(_analysis, OpenMode.ForWrite);
                    // Replaces the surface's elevation analysis ranges with the grid's rows, in
                    // grid order.
                    v.Analysis.SetElevationData(data.ToArray());
                    tr.Commit();
                }
                Doc.Editor.WriteMessage("\n" + F1[23] + ": " + data.Count);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, F1[32], MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Writes text lines into model space from a picked point downwards.</summary>
        private void WriteLines(IList<string> lines)
        {
            // A cancelled point prompt writes nothing.
            PromptPointResult r = Doc.Editor.GetPoint("\n" + F1[36]);
            if (r.Status != PromptStatus.OK) return;
            using (Doc.LockDocument())
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                // Writes into the current space, which may be model space or a layout.
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(Doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                for (int i = 0; i < lines.Count; i++)
                {
                    // Each line is 1 unit high and 1.6 units below the previous one; the third
                    // line (i=2) sits 3.2 below the picked point.
                    DBText t = new DBText { TextString = lines[i], Height = 1.0, Position = new Point3d(r.Value.X, r.Value.Y - 1.6 * i, r.Value.Z) };
                    ms.AppendEntity(t);
                    tr.AddNewlyCreatedDBObject(t, true);
                }
                tr.Commit();
            }
        }

        private void PrintVolumes()
        {
            if (_analysis.IsNull)
            {
                MessageBox.Show(this, F1[24], F1[32], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The volume lines are the label texts from the last PickAnalysis, headed by the
            // surface's current name.
            WriteLines(new[] { F1[27] + " " + NameOf(_analysis), lblCut.Text, lblFill.Text, lblNet.Text });
        }

        private void ExportTable()
        {
            try
            {
                // A header row, then one row per band with the colour in its own text form.
                var lines = new List<string> { F1[38] + " | " + F1[39] + " | " + F1[40] };
                foreach (var d in GridBands())
                    lines.Add(Format(d.MinimumElevation) + " | " + Format(d.MaximumElevation) + " | " + d.Scheme);
                WriteLines(lines);
            }
            catch (System.Exception ex)
            {
                // Grid format errors and any failure while writing are shown here instead of
                // escaping the click handler.
                MessageBox.Show(this, ex.Message, F1[32], MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
