/*
 * Provides a Civil 3D dialog for turning one road line or area polygon from a KMZ/KML file into
 * elevation sample points, plus a static geometry helper that computes the plan positions of those
 * points. The form reads shapes through KmzTerrainParser.Read into `shapes` and the geometry
 * combo, and UpdateMode switches controls between road mode, polygon-grid mode and
 * polygon-boundary-as-road mode. Run validates the inputs, snapshots every setting into a
 * KmzTerrainJob handed to KmzTerrainPending.Set, and then sends a command string to the active
 * document and closes. Picking a grid angle hides the form, stores it in the static AngleTarget
 * and sends a separate command; ReceiveAngle re-shows it. KmzTerrainGeometry samples a polyline at
 * its vertices or at a fixed spacing, or lays a rotated grid inside an outer ring minus its holes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia.KmzImportModulu.Quick
{
    internal sealed class KmzTerrainForm : Form
    {
        /// <summary>
        /// Set to true only in Run, just before the exec command is sent and the form closes, so a
        /// holder of the form can tell a submitted close from a cancel.
        /// </summary>
        internal bool Submitted { get; private set; }
        /// <summary>
        /// Static and shared by every instance, so only one form at a time can wait for a picked
        /// angle; the FormClosed handler clears it only if it still points at the closing form.
        /// </summary>
        internal static KmzTerrainForm AngleTarget;

        readonly TextBox txtFile, txtRotation, txtHgt;
        readonly ComboBox cmbGeometry, cmbSurface, cmbHeight;
        readonly NumericUpDown numRoad, numGridX, numGridY;
        readonly RadioButton rbVertices, rbInterval;
        readonly CheckBox cbRoadCogo, cbPolygonBoundaryAsRoad;
        readonly Label info;
        readonly Button btnRun, btnSelectHgt, btnRefreshSurfaces, btnPickAngle;
        /// <summary>
        /// Kept in the same order as the geometry combo items, because Run passes the combo's
        /// SelectedIndex as ShapeIndex rather than the shape itself.
        /// </summary>
        List<KmzTerrainShape> shapes = new List<KmzTerrainShape>();

        internal KmzTerrainForm(string path)
        {
            Text = "1E1 KMZ / KML - Kotlu Yol ve Alan Noktaları";
            ClientSize = new Size(750, 516); Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            Label title = new Label { Text = "KMZ Yol / Alan → Kotlu Nokta Üretimi", Font = new Font("Segoe UI", 13f, FontStyle.Bold), Location = new Point(18, 14), AutoSize = true };
            Controls.Add(title);
            Controls.Add(new Label { Text = "KMZ/KML:", Location = new Point(18, 57), AutoSize = true });
            txtFile = new TextBox { Location = new Point(91, 53), Width = 535, ReadOnly = true }; Controls.Add(txtFile);
            var pick = new Button { Text = "Seç...", Location = new Point(638, 50), Size = new Size(92, 30) };
            pick.Click += delegate { using (var o = new OpenFileDialog { Filter = "KMZ / KML|*.kmz;*.kml;*.zip" }) if (o.ShowDialog(this) == DialogResult.OK) LoadShapes(o.FileName); };
            Controls.Add(pick);
            Controls.Add(new Label { Text = "Yol / Alan:", Location = new Point(18, 98), AutoSize = true });
            cmbGeometry = new ComboBox { Location = new Point(104, 94), Width = 626, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbGeometry.SelectedIndexChanged += delegate { UpdateMode(); };
            Controls.Add(cmbGeometry);
            GroupBox road = new GroupBox { Text = "Yol: kırık noktaları veya eşit mesafe", Location = new Point(18, 130), Size = new Size(712, 83) };
            Controls.Add(road);
            rbVertices = new RadioButton { Text = "Kırık noktaları", Location = new Point(16, 33), AutoSize = true, Checked = true }; road.Controls.Add(rbVertices);
            rbInterval = new RadioButton { Text = "Interval (m):", Location = new Point(158, 33), AutoSize = true }; road.Controls.Add(rbInterval);
            // Numeric takes x, y, default, minimum and maximum; the 0.01 minimum keeps the road
            // interval positive, so Road's interval check is not reached from the dialog.
            numRoad = Numeric(275, 30, 25M, .01M, 100000); road.Controls.Add(numRoad);
            cbRoadCogo = new CheckBox { Text = "COGO (kapalıysa 3D DBPoint)", Location = new Point(405, 32), Width = 270, Checked = true }; road.Controls.Add(cbRoadCogo);
            GroupBox poly = new GroupBox { Text = "Alan: poligon içi grid (sınır ve iç delikler korunur)", Location = new Point(18, 223), Size = new Size(712, 112) };
            Controls.Add(poly);
            poly.Controls.Add(new Label { Text = "ΔX (m):", Location = new Point(16, 32), AutoSize = true });
            numGridX = Numeric(82, 29, 25M, .01M, 100000); poly.Controls.Add(numGridX);
            poly.Controls.Add(new Label { Text = "ΔY (m):", Location = new Point(214, 32), AutoSize = true });
            numGridY = Numeric(283, 29, 25M, .01M, 100000); poly.Controls.Add(numGridY);
            poly.Controls.Add(new Label { Text = "Dönüklük (°):", Location = new Point(415, 32), AutoSize = true });
            txtRotation = new TextBox { Location = new Point(515, 28), Width = 83, Text = "0.00" }; poly.Controls.Add(txtRotation);
            btnPickAngle = new Button { Text = "2 nokta ile açı seç", Location = new Point(16, 68), Size = new Size(194, 30) };
            btnPickAngle.Click += delegate
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The form is hidden, not closed, so its field values survive while the picking
                // command runs; ReceiveAngle shows it again.
                AngleTarget = this; Hide();
                doc.SendStringToExecute("1E1_KMZ_GRID_ANGLE ", true, false, true);
            };
            poly.Controls.Add(btnPickAngle);
            cbPolygonBoundaryAsRoad = new CheckBox { Text = "Alanın sınır hattı boyunca üret", Location = new Point(225, 75), Width = 340, Height = 27, Checked = false };
            cbPolygonBoundaryAsRoad.CheckedChanged += delegate { UpdateMode(); };
            poly.Controls.Add(cbPolygonBoundaryAsRoad);
            Controls.Add(new Label { Text = "Kot kaynağı:", Location = new Point(18, 356), AutoSize = true });
            cmbHeight = new ComboBox { Location = new Point(108, 350), Width = 252, DropDownStyle = ComboBoxStyle.DropDownList };
            // Item order is a contract: 0 is a Civil surface, 1 is KML absolute Z, 2 is a local
            // HGT file, 3 is online SRTM (the default). UpdateMode and Run both test these raw
            // indices.
            cmbHeight.Items.Add("Civil 3D mevcut yüzey"); cmbHeight.Items.Add("KML mutlak Z (yalnız Yol)"); cmbHeight.Items.Add("SRTM .HGT (yerel DEM)"); cmbHeight.Items.Add("Online SRTM30m (yaklaşık kot)"); cmbHeight.SelectedIndex = 3;
            cmbHeight.SelectedIndexChanged += delegate { UpdateMode(); };
            Controls.Add(cmbHeight);
            cmbSurface = new ComboBox { Location = new Point(373, 350), Width = 357, DropDownStyle = ComboBoxStyle.DropDownList }; Controls.Add(cmbSurface);
            // Placed exactly over cmbSurface; UpdateMode shows one or the other depending on the
            // height source index.
            txtHgt = new TextBox { Location = new Point(373, 350), Width = 357, ReadOnly = true, Visible = false }; Controls.Add(txtHgt);
            btnSelectHgt = new Button { Text = "HGT dosyası seç...", Location = new Point(373, 386), Size = new Size(158, 29) };
            btnSelectHgt.Click += delegate { using (var o = new OpenFileDialog { Filter = "SRTM HGT|*.hgt", Title = "SRTM HGT dosyası seç" }) if (o.ShowDialog(this) == DialogResult.OK) txtHgt.Text = o.FileName; };
            Controls.Add(btnSelectHgt);
            btnRefreshSurfaces = new Button { Text = "Yüzey listesini yenile", Location = new Point(540, 386), Size = new Size(190, 29) };
            btnRefreshSurfaces.Click += delegate { RefreshSurfaces(); }; Controls.Add(btnRefreshSurfaces);
            info = new Label { Location = new Point(18, 427), Size = new Size(512, 74), ForeColor = Color.DimGray, Text = "Arazi kotları, KMZ içindeki sıfırlardan türetilmez.\nÇizimin koordinat sistemi ve metre birimi tanımlı olmalıdır." }; Controls.Add(info);
            btnRun = new Button { Text = "KOTLU NOKTALARI ÜRET", Location = new Point(533, 441), Size = new Size(197, 51), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            btnRun.Click += Run; Controls.Add(btnRun);
            // Surfaces are listed once the form is on screen, and again whenever the refresh
            // button is pressed.
            Shown += delegate { RefreshSurfaces(); };
            FormClosed += delegate { if (AngleTarget == this) AngleTarget = null; };
            // LoadShapes ends by calling UpdateMode, so both branches leave the controls in a
            // consistent enabled/visible state.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) LoadShapes(path);
            else UpdateMode();
        }

        static NumericUpDown Numeric(int x, int y, decimal value, decimal min, decimal max)
        {
            return new NumericUpDown { Location = new Point(x, y), Width = 106, DecimalPlaces = 2, Minimum = min, Maximum = max, Increment = 1M, Value = value };
        }
        /// <summary>
        /// On any read error the shape list and combo are emptied, so the following UpdateMode sees
        /// no selection and disables the run button.
        /// </summary>
        void LoadShapes(string path)
        {
            try
            {
                shapes = KmzTerrainParser.Read(path); txtFile.Text = path;
                cmbGeometry.Items.Clear(); foreach (KmzTerrainShape shape in shapes) cmbGeometry.Items.Add(shape);
                // Setting the index raises SelectedIndexChanged, which already runs UpdateMode
                // once before the explicit call below; a file with no shapes leaves nothing
                // selected.
                if (shapes.Count > 0) cmbGeometry.SelectedIndex = 0;
                info.Text = "Geometri: " + shapes.FindAll(s => !s.IsPolygon).Count + " yol, " + shapes.FindAll(s => s.IsPolygon).Count + " alan. KMZ Z=0 yüzey kotu kabul edilmez.";
            }
            catch (Exception exception) { shapes.Clear(); cmbGeometry.Items.Clear(); info.Text = "Dosya okunamadı: " + exception.Message; MessageBox.Show(this, info.Text, "KMZ", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            UpdateMode();
        }
        /// <summary>
        /// Derives control states from the selected shape. A line enables the road controls only; a
        /// polygon enables the grid controls only; a polygon with the boundary box checked is
        /// sampled like a road, so the road controls come back and the grid controls go off.
        /// </summary>
        void UpdateMode()
        {
            KmzTerrainShape shape = cmbGeometry.SelectedItem as KmzTerrainShape; bool poly = shape != null && shape.IsPolygon;
            cbPolygonBoundaryAsRoad.Enabled = poly;
            bool boundary = poly && cbPolygonBoundaryAsRoad.Checked;
            rbVertices.Enabled = rbInterval.Enabled = numRoad.Enabled = cbRoadCogo.Enabled = !poly || boundary;
            numGridX.Enabled = numGridY.Enabled = txtRotation.Enabled = btnPickAngle.Enabled = poly && !boundary;
            // KML Z is not allowed for polygons. Changing the index fires SelectedIndexChanged,
            // which re-enters this method and finishes the update, so returning here avoids doing
            // the rest twice.
            if (poly && cmbHeight.SelectedIndex == 1) { cmbHeight.SelectedIndex = 3; return; }
            cmbHeight.Enabled = true;
            // Only a warning is shown here; Run repeats the same test and refuses to queue the
            // job. Rings[0] holds the road's vertices.
            if (cmbHeight.SelectedIndex == 1 && (shape == null || !shape.IsAbsoluteAltitude || shape.Rings[0].Exists(p => !p.HasAltitude)))
                info.Text = "KML mutlak Z için Yol geometrisinde altitudeMode=absolute ve tüm vertekslerde Z gerekir.";
            cmbSurface.Visible = cmbHeight.SelectedIndex == 0;
            btnRefreshSurfaces.Visible = cmbHeight.SelectedIndex == 0;
            txtHgt.Visible = cmbHeight.SelectedIndex == 2;
            btnSelectHgt.Visible = cmbHeight.SelectedIndex == 2;
            btnRun.Enabled = shape != null;
            // In online mode this replaces any earlier info text, including the KML Z warning.
            if (cmbHeight.SelectedIndex == 3)
                info.Text = "Geometri: " + shapes.FindAll(s => !s.IsPolygon).Count + " yol, " + shapes.FindAll(s => s.IsPolygon).Count + " alan. Kot: çevrimiçi SRTM ~30 m DEM. Ölçme hassasiyetinde değildir.";
        }
        /// <summary>
        /// The list is cleared first, so with no active document or on an error it stays empty and
        /// Run rejects the Civil surface source.
        /// </summary>
        void RefreshSurfaces()
        {
            cmbSurface.Items.Clear();
            try
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument; if (doc == null) return;
                // Objects are opened read-only in a short transaction only to read their names;
                // ids that do not cast to a Civil surface are skipped.
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) { foreach (ObjectId id in CivilApplication.ActiveDocument.GetSurfaceIds()) { Autodesk.Civil.DatabaseServices.Surface surface = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface; if (surface != null) cmbSurface.Items.Add(new SurfaceChoice { Id = id, Name = surface.Name }); } tr.Commit(); }
                if (cmbSurface.Items.Count > 0) cmbSurface.SelectedIndex = 0;
            }
            catch (Exception exception) { info.Text = "Yüzeyler listelenemedi: " + exception.Message; }
        }
        /// <summary>
        /// A null angle leaves the rotation text unchanged but still brings the form back. With a
        /// window handle, the work is queued through BeginInvoke onto the form's UI thread, and
        /// IsDisposed is checked again because the form may be disposed before the queued delegate
        /// runs.
        /// </summary>
        internal void ReceiveAngle(double? angle)
        {
            if (IsDisposed) return;
            Action apply = delegate
            {
                if (IsDisposed) { return; }
                // Formatted with the invariant culture and two decimals so Run's invariant parse
                // accepts it; for example 37.5 becomes "37.50".
                if (angle.HasValue) txtRotation.Text = angle.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                Show(); BringToFront(); Activate();
            };
            if (IsHandleCreated) BeginInvoke((Delegate)apply); else apply();
        }
        /// <summary>
        /// Checks run in a fixed order: licence, then document, shape and source file, coordinate
        /// system, rotation, then the rules for the chosen height source. The first failure shows a
        /// message or returns silently, and no job is queued.
        /// </summary>
        void Run(object sender, EventArgs e)
        {
            if (!KmzQuickLicensePolicy.CanUse)
            {
                MessageBox.Show("KMZ / KML özelliği için Hesap Araçları lisansı gerekiyor.");
                return;
            }
            Document doc = AcadApp.DocumentManager.MdiActiveDocument; KmzTerrainShape shape = cmbGeometry.SelectedItem as KmzTerrainShape;
            if (doc == null || shape == null || !File.Exists(txtFile.Text)) return;
            if (string.IsNullOrWhiteSpace(KmzQuickCadImporter.GetActiveCoordinateSystemCode())) { MessageBox.Show("Önce çizime koordinat sistemi tanımlayın."); return; }
            double rotation;
            // The rotation is parsed even in road mode, so unreadable text blocks every run. A
            // comma is swapped for a dot, so "37,5" parses as 37.5; NaN and infinity are rejected
            // as well.
            if (!double.TryParse(txtRotation.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rotation) || double.IsInfinity(rotation) || double.IsNaN(rotation))
            {
                MessageBox.Show("Dönüklük açısı sayı olmalı (örn. 0.00 veya 37.50).");
                return;
            }
            SurfaceChoice chosenSurface = cmbSurface.SelectedItem as SurfaceChoice;
            if (cmbHeight.SelectedIndex == 0 && chosenSurface == null)
            {
                MessageBox.Show("Kot almak için Civil 3D yüzeyi seçin. Mevcut yüzey yoksa DEM'den önce yüzey oluşturun.");
                return;
            }
            if (cmbHeight.SelectedIndex == 2 && !File.Exists(txtHgt.Text))
            {
                MessageBox.Show("Kot kaynağı için SRTM .HGT dosyası seçin. Diğer karolar aynı klasörde olmalı.");
                return;
            }
            // Enforces here what UpdateMode only warns about: KML Z needs a road marked absolute
            // whose every vertex has an altitude.
            if (cmbHeight.SelectedIndex == 1 && (shape.IsPolygon || !shape.IsAbsoluteAltitude || shape.Rings[0].Exists(p => !p.HasAltitude)))
            {
                MessageBox.Show("Bu geometri geçerli mutlak KML Z değerleri içermiyor.");
                return;
            }
            // The job copies every control value at this moment. An index outside 1 to 3 maps to
            // CivilSurface, and SurfaceId is ObjectId.Null when no surface is chosen.
            KmzTerrainPending.Set(new KmzTerrainJob
            {
                SourcePath = txtFile.Text, DocumentName = doc.Name, ShapeIndex = cmbGeometry.SelectedIndex,
                AtVertices = rbVertices.Checked, RoadInterval = (double)numRoad.Value,
                GridX = (double)numGridX.Value, GridY = (double)numGridY.Value, GridRotationDegrees = rotation,
                RoadAsCogo = cbRoadCogo.Checked, PolygonBoundaryAsRoad = shape.IsPolygon && cbPolygonBoundaryAsRoad.Checked,
                ElevationMode = cmbHeight.SelectedIndex == 1 ? KmzTerrainElevationMode.KmlAbsolute : cmbHeight.SelectedIndex == 2 ? KmzTerrainElevationMode.SrtmHgt : cmbHeight.SelectedIndex == 3 ? KmzTerrainElevationMode.OnlineSrtm30m : KmzTerrainElevationMode.CivilSurface,
                SurfaceId = chosenSurface == null ? ObjectId.Null : chosenSurface.Id, HgtPath = txtHgt.Text
            });
            // Submitted is set before Close so it is already true when the close events run; the
            // trailing space in the command string ends the command input.
            Submitted = true; doc.SendStringToExecute("1E1_KMZ_TERRAIN_EXEC ", true, false, true); Close();
        }
        /// <summary>
        /// ToString supplies the text the combo box shows for each surface.
        /// </summary>
        private sealed class SurfaceChoice { public ObjectId Id; public string Name; public override string ToString() { return Name; } }
    }

    /// <summary>
    /// Coordinates are drawing X/Y; distances are measured in plan only.
    /// </summary>
    internal static class KmzTerrainGeometry
    {
        /// <summary>
        /// Returns an empty list for fewer than two vertices. Consecutive vertices closer than 1e-7
        /// in plan are merged first, so every remaining segment has a nonzero length and the
        /// division by segment length below cannot divide by zero.
        /// </summary>
        internal static List<Autodesk.AutoCAD.Geometry.Point3d> Road(List<Autodesk.AutoCAD.Geometry.Point3d> vertices, bool atVertices, double interval, int max)
        {
            var result = new List<Autodesk.AutoCAD.Geometry.Point3d>(); if (vertices.Count < 2) return result;
            var clean = new List<Autodesk.AutoCAD.Geometry.Point3d>();
            foreach (var p in vertices) if (clean.Count == 0 || Distance(clean[clean.Count - 1], p) > 1e-7) clean.Add(p);
            if (clean.Count == 0) return result;
            // Vertex mode returns the cleaned vertices unchanged, with Z kept, and throws only if
            // there are more than max of them.
            if (atVertices) { result.AddRange(clean); if (result.Count > max) throw TooMany(max); return result; }
            if (interval <= 0) throw new System.ArgumentOutOfRangeException("interval");
            double length = 0; var segment = new List<double>();
            for (int i = 1; i < clean.Count; i++) { double d = Distance(clean[i - 1], clean[i]); segment.Add(d); length += d; }
            // If every vertex coincides, only the first one is returned; this also keeps the empty
            // segment list from being indexed.
            if (length <= 1e-7) { result.Add(clean[0]); return result; }
            // A cheap upper bound checked before any point is built. For a 25 m line at 10 m
            // spacing it is ceil(2.5) + 2 = 5, compared against max.
            if (Math.Ceiling(length / interval) + 2 > max) throw TooMany(max);
            // Walks distances 0, interval, 2·interval… below the total length and then appends the
            // last vertex. Segments of 10 and 15 with interval 10 give distances 0, 10 and 20: 0
            // is vertex 0, 10 lands at t = 1 on segment 0 (vertex 1), and 20 is 10 into segment 1
            // (t = 2/3), then vertex 2 is added, giving 4 points.
            for (int step = 0; step * interval < length - 1e-7; step++)
            {
                double rest = step * interval; int seg = 0;
                // The 1e-8 slack keeps a distance that falls exactly on a vertex on the earlier
                // segment. The loop never passes the last segment, so rounding leftovers stay on
                // it.
                while (seg < segment.Count - 1 && rest > segment[seg] + 1e-8) { rest -= segment[seg]; seg++; }
                // Clamping keeps rounding from moving the point past either end of the segment.
                double t = Math.Max(0, Math.Min(1, rest / segment[seg]));
                result.Add(Lerp(clean[seg], clean[seg + 1], t));
            }
            result.Add(clean[clean.Count - 1]);
            return result;
        }
        /// <summary>
        /// The grid is anchored at the first outer vertex and turned by the given degrees, so the
        /// grid lines pass through that vertex. Rings after the first are treated as holes, and the
        /// returned points have Z = 0.
        /// </summary>
        internal static List<Autodesk.AutoCAD.Geometry.Point3d> Grid(List<List<Autodesk.AutoCAD.Geometry.Point3d>> rings, double dx, double dy, double degrees, int max)
        {
            if (rings == null || rings.Count == 0 || rings[0].Count < 3) throw new System.InvalidOperationException("Geçerli dış poligon sınırı yok.");
            if (dx <= 0 || dy <= 0 || double.IsNaN(degrees) || double.IsInfinity(degrees)) throw new System.ArgumentException("ΔX, ΔY ve açı değerlerini kontrol edin.");
            double radians = degrees * Math.PI / 180;
            double c = Math.Cos(radians), s = Math.Sin(radians);
            Autodesk.AutoCAD.Geometry.Point3d origin = rings[0][0];
            var localRings = new List<List<Autodesk.AutoCAD.Geometry.Point2d>>();
            double minx = double.MaxValue, maxx = double.MinValue;
            double miny = double.MaxValue, maxy = double.MinValue;
            foreach (var ring in rings)
            {
                var local = new List<Autodesk.AutoCAD.Geometry.Point2d>();
                foreach (var p in ring)
                {
                    double X = p.X - origin.X, Y = p.Y - origin.Y;
                    double lx = X * c + Y * s, ly = -X * s + Y * c;
                    var pt = new Autodesk.AutoCAD.Geometry.Point2d(lx, ly);
                    local.Add(pt);
                    if (lx < minx) minx = lx; if (lx > maxx) maxx = lx;
                    if (ly < miny) miny = ly; if (ly > maxy) maxy = ly;
                }
                localRings.Add(local);
            }
            // Index range of grid lines inside the bounds, with 1e-9 slack for rounding. For minx
            // = −12, maxx = 23 and dx = 5, the indices run from −2 to 4, so local X = −10 … 20.
            long firstX = (long)Math.Ceiling(minx / dx - 1e-9), lastX = (long)Math.Floor(maxx / dx + 1e-9);
            long firstY = (long)Math.Ceiling(miny / dy - 1e-9), lastY = (long)Math.Floor(maxy / dy + 1e-9);
            // Computed in double so the product of two long spans cannot overflow before it is
            // compared with the one-million cap.
            double candidate = (double)(lastX - firstX + 1) * (lastY - firstY + 1);
            if (candidate > 1000000) throw new System.InvalidOperationException("Grid aşırı yoğun (1 milyondan fazla aday). ΔX/ΔY değerlerini büyütün.");
            var result = new List<Autodesk.AutoCAD.Geometry.Point3d>();
            for (long iy = firstY; iy <= lastY; iy++)
            for (long ix = firstX; ix <= lastX; ix++)
            {
                var p = new Autodesk.AutoCAD.Geometry.Point2d(ix * dx, iy * dy);
                // A node on the outer edge counts as inside and is kept; a node on a hole edge
                // also counts as inside that hole and is dropped.
                if (!IsInside(p, localRings[0])) continue;
                bool inHole = false; for (int h = 1; h < localRings.Count; h++) if (IsInside(p, localRings[h])) { inHole = true; break; }
                if (inHole) continue;
                result.Add(new Autodesk.AutoCAD.Geometry.Point3d(origin.X + p.X * c - p.Y * s, origin.Y + p.X * s + p.Y * c, 0));
                // The limit is checked after each accepted node, so an error is thrown as soon as
                // more than max points are found.
                if (result.Count > max) throw TooMany(max);
            }
            return result;
        }
        /// <summary>
        /// Even-odd ray cast toward +X, except that a point within 1e-7 of an edge returns true
        /// immediately. The division on the crossing test only runs when the edge ends lie on
        /// opposite sides of p.Y, so b.Y − a.Y is never zero there.
        /// </summary>
        static bool IsInside(Autodesk.AutoCAD.Geometry.Point2d p, List<Autodesk.AutoCAD.Geometry.Point2d> poly)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = poly[j]; var b = poly[i];
                double cross = (p.X - a.X) * (b.Y - a.Y) - (p.Y - a.Y) * (b.X - a.X);
                if (Math.Abs(cross) < 1e-7 && p.X >= Math.Min(a.X, b.X) - 1e-7 && p.X <= Math.Max(a.X, b.X) + 1e-7 && p.Y >= Math.Min(a.Y, b.Y) - 1e-7 && p.Y <= Math.Max(a.Y, b.Y) + 1e-7) return true;
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// Plan distance only; Z differences are ignored in both cleaning and spacing.
        /// </summary>
        static double Distance(Autodesk.AutoCAD.Geometry.Point3d a, Autodesk.AutoCAD.Geometry.Point3d b) { return Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2)); }
        /// <summary>
        /// Interpolates Z along with X and Y, so interval points between vertices take their height
        /// from the source vertices.
        /// </summary>
        static Autodesk.AutoCAD.Geometry.Point3d Lerp(Autodesk.AutoCAD.Geometry.Point3d a, Autodesk.AutoCAD.Geometry.Point3d b, double t)
        { return new Autodesk.AutoCAD.Geometry.Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t); }
        /// <summary>
        /// Returns rather than throws the exception, so callers write `throw TooMany(max)`.
        /// </summary>
        static Exception TooMany(int max) { return new System.InvalidOperationException("Nokta sayısı " + max + " sınırını aşıyor. Aralığı artırın ya da veriyi parçalara ayırın."); }
    }
}
