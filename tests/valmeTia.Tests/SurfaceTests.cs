/*
 * Drives TIN surface jobs through the host session and checks their results in the drawing, in
 * written files and in console output. Each test builds its input with host commands such as
 * TINSURFACE, PLINE and HATCH, pulling the new object's handle out of the echoed output with Tin
 * or Handle. It then opens a form directly, types button clicks and prompt answers through
 * HostSession.Type, and reads the objects back with Get and ModelSpace. Most inputs are planes or
 * regular grids, so each expected elevation, area and volume follows from a short formula. The
 * main forms are closed in finally blocks so that a failed assertion does not leave one open for
 * later tests in the shared "host" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>
    /// TIN surfaces. The surface (0) and TriEdit (9) licence slots stay closed with the refusing
    /// licence stand-in, so the jobs are run on the forms and tools the gates guard.
    /// </summary>
    [Collection("host")]
    public class SurfaceTests
    {
        /// <summary>
        /// Gives each caller a new, empty folder under the system temp path; the GUID in "N" format
        /// keeps folders of different tests and runs apart.
        /// </summary>
        private static string TempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), "partH_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A LAS 1.2 file, point format 0 (20-byte records), scale 0.01.</summary>
        private static string WriteLas(string dir, IList<double[]> points, Func<int, byte> classOf)
        {
            // The point file is always named site.las, so output names derived from it (such as
            // site_KARELAJ_YUZEY.xml) are fixed for the test.
            string path = Path.Combine(dir, "site.las");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The LAS 1.2 public header is 227 bytes; fields left at zero (GUID, offsets,
                // return counts, VLR count) are read as zero.
                var h = new byte[227];
                System.Text.Encoding.ASCII.GetBytes("LASF").CopyTo(h, 0);
                // Version 1.2 is stored as major 1 at byte 24 and minor 2 at byte 25.
                h[24] = 1; h[25] = 2;
                // Header size at 94 and offset to point data at 96 are both 227, since no variable
                // length records follow the header.
                BitConverter.GetBytes((ushort)227).CopyTo(h, 94);
                BitConverter.GetBytes(227u).CopyTo(h, 96);
                h[104] = 0;
                // Byte 104 holds point format 0; its record length of 20 bytes is written at 105
                // and the record count at 107.
                BitConverter.GetBytes((ushort)20).CopyTo(h, 105);
                BitConverter.GetBytes((uint)points.Count).CopyTo(h, 107);
                // The X, Y and Z scale factors sit at 131, 139 and 147; the offsets after them
                // stay zero, so a stored integer times 0.01 is the coordinate.
                for (int i = 0; i < 3; i++) BitConverter.GetBytes(0.01).CopyTo(h, 131 + 8 * i);
                double[] max = new double[3], min = new double[3];
                // Bounds come from the unscaled input coordinates; callers must pass at least one
                // point, since Max and Min throw on an empty list.
                for (int k = 0; k < 3; k++) { max[k] = points.Max(p => p[k]); min[k] = points.Min(p => p[k]); }
                // Per axis the header stores max then min, each pair 16 bytes after the previous
                // one: X at 179/187, Y at 195/203, Z at 211/219.
                for (int k = 0; k < 3; k++) { BitConverter.GetBytes(max[k]).CopyTo(h, 179 + 16 * k); BitConverter.GetBytes(min[k]).CopyTo(h, 187 + 16 * k); }
                w.Write(h);
                for (int i = 0; i < points.Count; i++)
                {
                    // Each coordinate is stored as a 32-bit integer in hundredths, e.g. x 1010.5
                    // becomes 101050 and z 102 becomes 10200.
                    foreach (var v in points[i]) w.Write((int)Math.Round(v / 0.01));
                    // The remaining 8 bytes of the record: intensity, return byte, classification
                    // from classOf, scan angle, user data and point source ID; only the
                    // classification is varied.
                    w.Write((ushort)0); w.Write((byte)0); w.Write(classOf(i)); w.Write((byte)0); w.Write((byte)0); w.Write((ushort)0);
                }
            }
            return path;
        }

        /// <summary>
        /// Reaches a control through the form's non-public instance field of that name and hands it
        /// to the setter, so the test can fill inputs without going through the UI.
        /// </summary>
        private static void SetField(object o, string name, Action<object> set) => set(o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o));

        /// <summary>
        /// Writes a small LAS cloud, runs the LAS-to-TIN form on it, and checks the LandXML grid
        /// surface and the triangle drawing it produces.
        /// </summary>
        [Fact]
        public void LasGroundPointsBecomeAGridTinInLandXml()
        {
            // Worked node: i = 1, j = 2 gives two points at x 1009.5 and 1010.5, y 2020, z 103;
            // both share the node's elevation, so any averaging per cell keeps it.
            string dir = TempDir();
            // 3 x 3 nodes at 10 m, 2 ground points per node (z = x/10 + y/10); one non-ground spike.
            var pts = new List<double[]>();
            for (int i = 0; i <= 2; i++) for (int j = 0; j <= 2; j++)
                { pts.Add(new[] { 1000 + i * 10.0 + 0.5, 2000 + j * 10.0, 100 + i + j }); pts.Add(new[] { 1000 + i * 10.0 - 0.5, 2000 + j * 10.0, 100 + i + j }); }
            // The spike sits exactly on the centre node (1010, 2010) at 500 m, far above its
            // ground elevation of 102.
            pts.Add(new[] { 1010.0, 2010.0, 500.0 });
            // Only the last point, the spike, gets class 5; the other 18 get class 2, the ground
            // class of the LAS standard.
            string las = WriteLas(dir, pts, i => (byte)(i == pts.Count - 1 ? 5 : 2));

            // With the licence slot closed, typing the command must not open the form; the test
            // then builds the form itself.
            HostSession.Type("1E1_LAS_UCGEN");
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is LasToTriangleForm);

            var form = new LasToTriangleForm();
            StandIn.FormDriver.ShowModeless(form);
            try
            {
                // Grid cells of 10 by 10 match the node spacing, and a minimum of 1 point per cell
                // lets each cell count, since each node has two points.
                SetField(form, "txtLasPath", c => ((TextBox)c).Text = las);
                SetField(form, "nudGridX", c => ((NumericUpDown)c).Value = 10);
                SetField(form, "nudGridY", c => ((NumericUpDown)c).Value = 10);
                SetField(form, "nudMinimumPoints", c => ((NumericUpDown)c).Value = 1);
                // The commands are sent in order: read the file info, build the surface XML, then
                // answer the message with OK.
                string output = HostSession.Type("click Bilgi Oku", "click Yüzey XML Oluştur", "OK");
                Assert.Contains("LandXML TIN", output);

                // The XML is expected beside the LAS file, named from its base name plus the
                // _KARELAJ_YUZEY suffix.
                var xml = XDocument.Load(Path.Combine(dir, "site_KARELAJ_YUZEY.xml"));
                XNamespace ns = "http://www.landxml.org/schema/LandXML-1.2";
                var p = xml.Descendants(ns + "P").ToList();
                // A 3 by 3 node grid has 2 by 2 cells, each split into two triangles: 9 points and
                // 8 faces.
                Assert.Equal(9, p.Count);
                Assert.Equal(8, xml.Descendants(ns + "F").Count());
                // Nodes keep the ground elevation (the class-5 spike is left out); LandXML writes N E Z.
                Assert.All(p, e =>
                {
                    // Each P holds northing, easting, elevation, so v[0] is y and v[1] is x; e.g.
                    // "2010 1020 103" checks 100 + 2 + 1 = 103, which the 500 m spike would break.
                    var v = e.Value.Split(' ').Select(double.Parse).ToArray();
                    Assert.Equal(100 + (v[1] - 1000) / 10 + (v[0] - 2000) / 10, v[2], 6);
                });

                // The triangle output path is set through the private field, as the earlier inputs
                // were.
                SetField(form, "txtOutputPath", c => ((TextBox)c).Text = Path.Combine(dir, "grid.dwg"));
                output = HostSession.Type("click Üçgen DWG Oluştur", "OK");
                // The written file is read as text; one line per triangle is expected on the model
                // layer, 8 again, matching the LandXML faces.
                Assert.Equal(8, File.ReadAllLines(Path.Combine(dir, "grid.dwg")).Count(l => l.Contains(" Face layer=1E1_LAS_UCGEN_MODEL")));
            }
            finally { form.Close(); }
        }

        /// <summary>Makes a TIN with the host command and returns its handle.</summary>
        internal static string Tin(string name, params string[] points)
        {
            // The TINSURFACE prompt takes the name, then one "x,y,z" string per vertex, and the
            // empty string ends the vertex input.
            var lines = new List<string> { "TINSURFACE", name };
            lines.AddRange(points);
            lines.Add("");
            string output = HostSession.Type(lines.ToArray());
            // The captured handle is the hex text echoed after "TinSurface handle="; the trailing
            // space after the name keeps "TE_KES" from matching a longer name such as "TE_KES2".
            // An empty string comes back when nothing matches.
            return System.Text.RegularExpressions.Regex.Match(output, @"TinSurface handle=(\w+) name=" + name + " ").Groups[1].Value;
        }

        /// <summary>
        /// Parses the hex handle text into a database handle, turns it into an object id and opens
        /// it for read; the "as" cast yields null when the object is of another type.
        /// </summary>
        private static T Get<T>(string handle) where T : class
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            return db.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(Convert.ToInt64(handle, 16)), 0).GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as T;
        }

        /// <summary>
        /// Lists every entity of the current space that is of type T, opened for read; callers take
        /// a snapshot before a command and use Except to find what the command added.
        /// </summary>
        private static List<T> ModelSpace<T>() where T : class
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)db.CurrentSpaceId.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            return ms.Select(id => id.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as T).Where(x => x != null).ToList();
        }

        /// <summary>
        /// Builds a volume surface between two four-point TINs in the analysis form, then checks
        /// the cut and fill figures, the elevation bands and the printed text.
        /// </summary>
        [Fact]
        public void SurfaceAnalysisBuildsTheVolumeSurfaceItsVolumesAndBands()
        {
            // With the gate closed the command opens no analysis form, so the test constructs
            // YuzeyAnaliz itself below.
            HostSession.Type("1E1_YUZEY_ANALIZI");
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is YuzeyAnaliz);

            // The before surface is flat at 100 over a 10 by 10 square; the after surface rises
            // from 99 at x = 0 to 101 at x = 10.
            Tin("YA_ONCE", "0,0,100", "10,0,100", "10,10,100", "0,10,100");
            Tin("YA_SONRA", "0,0,99", "10,0,101", "10,10,101", "0,10,99");
            var form = new YuzeyAnaliz();
            StandIn.FormDriver.ShowModeless(form);
            try
            {
                var list = (ListBox)form.Controls["lstSurfaces"];
                // Selecting a list entry and double-clicking it fills the next of the before and
                // after fields, so the order of the two picks sets which is which.
                string output = HostSession.Type("select lstSurfaces " + list.Items.IndexOf("YA_ONCE"), "dblclick lstSurfaces",
                    "select lstSurfaces " + list.Items.IndexOf("YA_SONRA"), "dblclick lstSurfaces", "set txtName YA_KUBAJ", "click btnCreate");
                Assert.Equal("YA_ONCE", form.Controls["txtBefore"].Text);
                // After minus before runs from -1 to +1 across x: 25 m3 cut on the left half, 25 m3 fill on the right.
                Assert.Equal("Kazı Hacmi: 25.000", form.Controls["lblCut"].Text);
                // Worked: the difference is -1 + 0.2x, zero at x = 5; each half is 5 by 10 = 50 m2
                // with a mean depth of 0.5, giving 25 m3 each and a net of 0.
                Assert.Equal("Dolgu Hacmi: 25.000", form.Controls["lblFill"].Text);
                Assert.Equal("Net: 0.000", form.Controls["lblNet"].Text);

                // Bands must be created and applied before the volume surface's elevation analysis
                // can be read back.
                HostSession.Type("click btnBands", "click btnApply");
                var volume = ModelSpace<Autodesk.Civil.DatabaseServices.TinVolumeSurface>().Single(v => v.Name == "YA_KUBAJ");
                var bands = volume.Analysis.GetElevationData();
                // Six bands over -1..+1 are each 1/3 wide: band 2 ends at -1 + 3/3 = 0 and band 5
                // at +1.
                Assert.Equal(6, bands.Length);
                Assert.Equal(-1, bands[0].MinimumElevation, 6);
                Assert.Equal(0, bands[2].MaximumElevation, 6);
                Assert.Equal(1, bands[5].MaximumElevation, 6);

                // Printing is placed at 50,50; the cut line of text is expected below that point.
                HostSession.Type("click btnPrint", "50,50");
                Assert.Contains(ModelSpace<Autodesk.AutoCAD.DatabaseServices.DBText>(), t => t.TextString == "Kazı Hacmi: 25.000" && t.Position.Y < 50);
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// A 3 by 3 grid at 10 m spacing on the plane z = 100 + x/10 + y/10, e.g. (20,10) at 103;
        /// its 8 triangles are reused by several tests.
        /// </summary>
        private static readonly string[] Grid3 = { "0,0,100", "10,0,101", "20,0,102", "0,10,101", "10,10,102", "20,10,103", "0,20,102", "10,20,103", "20,20,104" };

        /// <summary>
        /// Returns the hex handle echoed after "&lt;type&gt; handle=", or an empty string when the
        /// output has no such line.
        /// </summary>
        private static string Handle(string output, string type) => System.Text.RegularExpressions.Regex.Match(output, type + @" handle=(\w+)").Groups[1].Value;

        /// <summary>
        /// Checks that the gated command opens no TriEditForm, then opens one directly; callers own
        /// the form and must close it.
        /// </summary>
        private static TriEditForm TriEdit()
        {
            HostSession.Type("1E1_TRIEDIT");
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is TriEditForm);
            var form = new TriEditForm();
            StandIn.FormDriver.ShowModeless(form);
            return form;
        }

        /// <summary>
        /// Deletes the TIN points that lie inside a closed polyline through the TriEdit form.
        /// </summary>
        [Fact]
        public void TriEditDeletesThePointsInsideAPolygon()
        {
            string tin = Tin("TE_SIL", Grid3);
            // The closed square from 5,5 to 15,15 contains only the centre vertex (10,10) of
            // Grid3, so 9 vertices become 8.
            string pline = Handle(HostSession.Type("PLINE", "5,5", "15,5", "15,15", "5,15", "C"), "Polyline");
            var form = TriEdit();
            try
            {
                string output = HostSession.Type("click btnDeletePoints", tin, pline);
                Assert.Contains("TE_SIL: silinen nokta 1", output);
                var surface = Get<Autodesk.Civil.DatabaseServices.TinSurface>(tin);
                Assert.Equal(8, surface.Vertices.Count);
                Assert.DoesNotContain(surface.Vertices, v => v.Location.X == 10 && v.Location.Y == 10);
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Checks that isolating a surface, both into a copy and in place, collapses its edit
        /// history to one operation without changing its triangles.
        /// </summary>
        [Fact]
        public void TriEditIsolatesInPlaceAndAsACopyKeepingTheTriangles()
        {
            string tin = Tin("TE_IZO", Grid3);
            var surface = Get<Autodesk.Civil.DatabaseServices.TinSurface>(tin);
            // Adding a vertex gives the surface a second operation besides its creation, which is
            // what isolation later reduces to one.
            surface.AddVertex(new Autodesk.AutoCAD.Geometry.Point3d(12, 7, 101.5));
            int triangles = surface.GetTriangles(false).Count;
            var form = TriEdit();
            try
            {
                string output = HostSession.Type("click btnIsolateCopy", tin);
                Assert.Contains("İzole kopya oluşturuldu: TE_IZO_IZOLE", output);
                var copy = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Single(t => t.Name == "TE_IZO_IZOLE");
                Assert.True(copy.HasSnapshot);
                Assert.Equal(1, copy.Operations.Count);
                Assert.Equal(triangles, copy.GetTriangles(false).Count);
                // Making the copy leaves the source surface untouched: it still has both
                // operations.
                Assert.Equal(2, surface.Operations.Count);

                output = HostSession.Type("click btnIsolate", tin);
                Assert.Contains("İzolasyon başarılı", output);
                Assert.Equal(1, surface.Operations.Count);
                Assert.Equal(triangles, surface.GetTriangles(false).Count);
                // The added vertex (12, 7, 101.5) lies off Grid3's plane, so reading 101.5 back
                // proves the vertex survived the isolation.
                Assert.Equal(101.5, surface.FindElevationAtXY(12, 7), 9);
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Turns surface points and triangle edges off through the style, then switches to a cloned
        /// style for this surface.
        /// </summary>
        [Fact]
        public void TriEditHidesSurfacePointsAndEdgesThroughTheStyle()
        {
            string tin = Tin("TE_STIL", Grid3);
            var form = TriEdit();
            try
            {
                HostSession.Type("click btnPointsOff", tin, "click btnEdgesOff", tin);
                var surface = Get<Autodesk.Civil.DatabaseServices.TinSurface>(tin);
                var style = (Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle)surface.StyleId.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                // Points are checked in the plan display and triangles in the model display, one
                // for each button used.
                Assert.False(style.GetDisplayStylePlan(Autodesk.Civil.DatabaseServices.Styles.SurfaceDisplayStyleType.Points).Visible);
                Assert.False(style.GetDisplayStyleModel(Autodesk.Civil.DatabaseServices.Styles.SurfaceDisplayStyleType.Triangles).Visible);

                // The style-clone variant gives this surface its own "<style>_1E1_NO" style.
                HostSession.Type("click btnPointsStyle", tin);
                style = (Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle)surface.StyleId.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                Assert.EndsWith("_1E1_NO", style.Name);
                HostSession.Type("click btnPointsOn", tin);
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Runs the hidden-point cleanup on a plain square and checks that it reports nothing and
        /// changes nothing.
        /// </summary>
        [Fact]
        public void TriEditGhostCleanupLeavesACleanTinAsItWas()
        {
            // Four corners make exactly two triangles, so any vertex left behind by the cleanup
            // would change both counts below.
            string tin = Tin("TE_GHOST", "0,0,100", "10,0,100", "10,10,100", "0,10,100");
            var form = TriEdit();
            try
            {
                Assert.Contains("Temizlenen gizli nokta: 0.", HostSession.Type("click btnGhost", tin));
                // The probe's test vertex is gone with its aborted transaction: still the square's two triangles.
                var surface = Get<Autodesk.Civil.DatabaseServices.TinSurface>(tin);
                Assert.Equal(2, surface.GetTriangles(false).Count);
                Assert.Equal(4, surface.Vertices.Count);
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Adds vertices where a polyline crosses TIN edges, first on a straight line, then on an
        /// open L.
        /// </summary>
        [Fact]
        public void TriEditCutLineAddsVerticesWhereThePolylineCrossesEdges()
        {
            string tin = Tin("TE_KES", Grid3);
            // An open L of two segments: y = 5 to (15,5), then x = 15 up past the grid (no closing segment back).
            string pline = Handle(HostSession.Type("PLINE", "-1,5", "15,5", "15,21", ""), "Polyline");
            // A straight line along y = 5: its extents box holds no triangle corner.
            string flat = Tin("TE_KES2", Grid3), line = Handle(HostSession.Type("PLINE", "-1,5", "21,5", ""), "Polyline");
            var surface = Get<Autodesk.Civil.DatabaseServices.TinSurface>(tin);
            var form = TriEdit();
            try
            {
                // Worked: along y = 5 the line crosses x = 0, 10 and 20 and the two cell diagonals
                // at x = 5 and 15, giving 5 points on the second surface.
                Assert.Contains("Kesim çizgisi: 5 nokta eklendi", HostSession.Type("click btnCutLine", flat, line));
                string output = HostSession.Type("click btnCutLine", tin, pline);
                // Grid lines x = 0, 10, y = 10, 20 and the cell diagonals (which cross at the cell centres), each once;
                // (15,5) ends one segment and starts the other.
                Assert.Contains("Kesim çizgisi: 7 nokta eklendi", output);
                // Grid3's own vertices have both coordinates on multiples of 10; every vertex off
                // that lattice was added by the cut.
                var added = surface.Vertices.Where(v => v.Location.X % 10 != 0 || v.Location.Y % 10 != 0).ToList();
                // The expected keys are in ordinal string order, which puts "15,5" after "15,20"
                // and "5,5" last.
                Assert.Equal(new[] { "0,5", "10,5", "15,10", "15,15", "15,20", "15,5", "5,5" }, added.Select(v => v.Location.X + "," + v.Location.Y).OrderBy(k => k));
                // Each added vertex lies on Grid3's plane, e.g. (15,5) at 100 + 1.5 + 0.5 = 102,
                // so the new points follow the surface, not the polyline.
                Assert.All(added, v => Assert.Equal(100 + v.Location.X / 10 + v.Location.Y / 10, v.Location.Z, 6));
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Hides the parts of a target TIN where a reference TIN lies above it, for a closed rise,
        /// a rise at the edge and a U-shaped rise.
        /// </summary>
        [Fact]
        public void CutSurfaceByReferenceHidesWhereTheReferenceIsAbove()
        {
            string target = Tin("CS_ZEMIN", "0,0,100", "20,0,100", "20,20,100", "0,20,100", "10,10,100", "5,5,100", "15,5,100", "5,15,100", "15,15,100");
            // The reference is 98 at the corners and edge midpoints, 100 at the four quarter
            // points and 102 at the centre, so it rises above the flat target only around (10,10).
            string reference = Tin("CS_REF", "0,0,98", "20,0,98", "20,20,98", "0,20,98", "10,10,102", "5,5,100", "15,5,100", "5,15,100", "15,15,100", "10,0,98", "0,10,98", "20,10,98", "10,20,98");
            HostSession.Type("CUTSURFREF", reference, target, "ABOVE");
            // The result is a new surface named from the target plus the chosen side.
            var cut = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Single(t => t.Name == "CS_ZEMIN_ABOVE");
            Assert.Equal(100, cut.FindElevationAtXY(1, 1), 9);
            // A hidden area has no triangles, so reading an elevation there throws
            // PointNotOnEntityException.
            Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => cut.FindElevationAtXY(10, 10));

            // A rise at the edge: its zero contour ends on the edge, open. The zone is hidden all the same and no contour is left.
            string edge = Tin("CS_KENAR", "0,0,100", "20,0,100", "20,20,100", "0,20,100", "19,10,100");
            // The only high vertex, (20,10) at 102, is on the reference's right edge; the target's
            // vertex at (19,10) lets the hidden zone follow the rise closely.
            string edgeRef = Tin("CS_REF_KENAR", "0,0,98", "10,0,98", "20,0,98", "0,10,98", "10,10,98", "20,10,102", "0,20,98", "10,20,98", "20,20,98");
            var before = ModelSpace<Autodesk.AutoCAD.DatabaseServices.Polyline>();
            HostSession.Type("CUTSURFREF", edgeRef, edge, "ABOVE");
            // The snapshot taken before the command shows that no new polyline stays in the
            // drawing.
            Assert.Empty(ModelSpace<Autodesk.AutoCAD.DatabaseServices.Polyline>().Except(before));
            cut = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Single(t => t.Name == "CS_KENAR_ABOVE");
            Assert.Equal(100, cut.FindElevationAtXY(5, 10), 9);
            Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => cut.FindElevationAtXY(19.8, 10));

            // A U-shaped rise: the middle of its loop's extents lies in the U's gap, below the target. The U is hidden, the gap kept.
            var flat = new List<string>(); var u = new List<string>();
            for (int i = 0; i <= 60; i += 10) for (int j = 0; j <= 60; j += 10)
            {
                flat.Add(i + "," + j + ",100");
                // Reference vertices are 102 on the columns x = 10 and x = 50 and on the row y =
                // 10 within the 10..50 box, and 98 elsewhere, so the U opens towards larger y.
                u.Add(i + "," + j + "," + ((i == 10 || i == 50 || j == 10) && i >= 10 && i <= 50 && j >= 10 && j <= 50 ? 102 : 98));
            }
            HostSession.Type("CUTSURFREF", Tin("CS_REF_U", u.ToArray()), Tin("CS_U", flat.ToArray()), "ABOVE");
            cut = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Single(t => t.Name == "CS_U_ABOVE");
            Assert.Equal(100, cut.FindElevationAtXY(30, 30), 9);
            // In the cell 10..20 by 30..40 the reference is 102 at x = 10 and 98 at x = 20, so
            // each of its triangles gives 101.2 at x = 12, above the target's 100.
            Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => cut.FindElevationAtXY(12, 33));
        }

        /// <summary>
        /// Draws the outer edges of the cut and fill regions between two surfaces and checks that
        /// each colour stays on its own side.
        /// </summary>
        [Fact]
        public void VolumeCutFillBoundaryDrawsTheOuterEdgesOfEachSide()
        {
            string a = Tin("VC_A", "0,0,100", "20,0,100", "20,20,100", "0,20,100");
            // B runs from 99 at x = 0 through 100 at x = 10 to 101 at x = 20, so B minus A is -1 +
            // 0.1x and changes sign at x = 10.
            string b = Tin("VC_B", "0,0,99", "20,0,101", "20,20,101", "0,20,99", "10,0,100", "10,20,100");
            var before = ModelSpace<Autodesk.AutoCAD.DatabaseServices.Polyline>();
            string output = HostSession.Type("VOLCUT_BOUNDARY", a, b);
            Assert.Contains("PosEdges: ", output);
            var drawn = ModelSpace<Autodesk.AutoCAD.DatabaseServices.Polyline>().Except(before).ToList();
            // B rises above A on the right half (fill, red) and lies below it on the left half (cut, blue).
            var red = drawn.Where(p => p.ColorIndex == 1).ToList();
            var blue = drawn.Where(p => p.ColorIndex == 5).ToList();
            Assert.NotEmpty(red);
            Assert.NotEmpty(blue);
            // Only the first two vertices of each polyline are checked, with a tolerance of 1e-6
            // about x = 10.
            Assert.All(red, p => Assert.True(p.GetPoint2dAt(0).X >= 10 - 1e-6 && p.GetPoint2dAt(1).X >= 10 - 1e-6));
            Assert.All(blue, p => Assert.True(p.GetPoint2dAt(0).X <= 10 + 1e-6 && p.GetPoint2dAt(1).X <= 10 + 1e-6));
            // The temporary volume surface and its TIN copy do not stay in the drawing.
            Assert.DoesNotContain(Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetSurfaceIds().Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>(),
                id => ((Autodesk.Civil.DatabaseServices.Surface)id.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Name.StartsWith("TMP_VOL_"));
        }

        /// <summary>
        /// Deletes one edge inside a TIN and checks that the hole-patching command closes it with
        /// one diagonal.
        /// </summary>
        [Fact]
        public void PatchHolesClosesAHoleLeftByADeletedLine()
        {
            // A 5 x 5 grid: the centre at 102, the ring around it at 101, the border at 100.
            var pts = new List<string>();
            for (int i = 0; i <= 4; i++) for (int j = 0; j <= 4; j++)
                pts.Add(i * 10 + "," + j * 10 + "," + (i == 2 && j == 2 ? 102 : i > 0 && i < 4 && j > 0 && j < 4 ? 101 : 100));
            string tin = Tin("PH_DELIK", pts.ToArray());
            var surface = Get<Autodesk.Civil.DatabaseServices.TinSurface>(tin);
            // Only an edge between the centre (102) and a ring vertex (101) has an elevation sum
            // of 203.
            var inner = surface.GetTriangles(false).SelectMany(t => new[] { t.Edge1, t.Edge2, t.Edge3 })
                .First(e => e.Vertex1.Location.Z + e.Vertex2.Location.Z == 203);
            var mid = new Autodesk.AutoCAD.Geometry.Point2d((inner.Vertex1.Location.X + inner.Vertex2.Location.X) / 2, (inner.Vertex1.Location.Y + inner.Vertex2.Location.Y) / 2);
            // Removing the shared edge removes both triangles on it, so its midpoint is on no
            // triangle and the lookup throws.
            surface.DeleteLine(inner);
            Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => surface.FindElevationAtXY(mid.X, mid.Y));
            string output = HostSession.Type("TIN_PATCH_HOLES", tin);
            Assert.Contains("Border count = 2", output);
            // Both triangles on the deleted edge had their third corner in the ring at 101, so the
            // other diagonal joins two 101 vertices.
            Assert.Contains("Diagonals added = 1", output);
            // Either diagonal closes the quad: the centre then lies at 101 or 101.5.
            Assert.InRange(surface.FindElevationAtXY(mid.X, mid.Y), 101 - 1e-9, 101.5 + 1e-9);
        }

        /// <summary>
        /// Deletes the diagonals of three adjacent cells and checks that patching triangulates the
        /// L-shaped hole.
        /// </summary>
        [Fact]
        public void PatchHolesClosesAConcaveHole()
        {
            // Three cells of a grid lose their diagonals: an L-shaped hole of eight border vertices.
            var pts = new List<string>();
            for (int i = 0; i <= 4; i++) for (int j = 0; j <= 4; j++) pts.Add(500 + i * 10 + "," + j * 10 + ",100");
            string tin = Tin("PH_L", pts.ToArray());
            var surface = Get<Autodesk.Civil.DatabaseServices.TinSurface>(tin);
            var cells = new[] { new Autodesk.AutoCAD.Geometry.Point2d(515, 15), new Autodesk.AutoCAD.Geometry.Point2d(525, 15), new Autodesk.AutoCAD.Geometry.Point2d(515, 25) };
            // The triangles are fetched again for each cell because each deletion changes the
            // surface; a cell diagonal is the only edge whose midpoint is the cell centre.
            foreach (var c in cells)
                surface.DeleteLine(surface.GetTriangles(false).SelectMany(t => new[] { t.Edge1, t.Edge2, t.Edge3 }).First(e =>
                    new Autodesk.AutoCAD.Geometry.Point2d((e.Vertex1.Location.X + e.Vertex2.Location.X) / 2, (e.Vertex1.Location.Y + e.Vertex2.Location.Y) / 2).IsEqualTo(c)));
            // Worked: the L's border runs (510,10), (520,10), (530,10), (530,20), (520,20),
            // (520,30), (510,30), (510,20); a simple polygon of n vertices needs n - 3 diagonals,
            // 8 - 3 = 5.
            Assert.Contains("Diagonals added = 5", HostSession.Type("TIN_PATCH_HOLES", tin));
            // The diagonals stay inside the hole and cover every cell of it.
            Assert.All(cells, c => Assert.Equal(100, surface.FindElevationAtXY(c.X, c.Y), 9));
        }

        /// <summary>
        /// Writes LandXML cross sections of a TIN along an alignment at a fixed station interval
        /// and checks their stations and profiles.
        /// </summary>
        [Fact]
        public void SectionXmlCutsTheTinAcrossTheAlignmentAtEachInterval()
        {
            // The plane z = 100 + x/10 from x 0..100, y -20..20, and an alignment along y = 0.
            Tin("KX_ZEMIN", "0,-20,100", "50,-20,105", "100,-20,110", "0,20,100", "50,20,105", "100,20,110");
            HostSession.Type("ALIGNMENT", "KX_EKSEN", "0", "0,0", "100,0", "");
            string file = Path.Combine(TempDir(), "kesit.xml");
            // The section XML form is reached from the TriEdit hub, so the hub is opened first and
            // closed in the finally block.
            var hub = TriEdit();
            try
            {
                HostSession.Type("click btnSectionXml");
                var form = Application.OpenForms.OfType<TinKesitXmlForm>().Single();
                var alignments = (ComboBox)form.Controls["cmbAlignment"];
                var surfaces = (ComboBox)form.Controls["cmbSurface"];
                // The combo boxes are picked by the index of each name, then the interval, output
                // path and write button are set.
                string output = HostSession.Type("select cmbAlignment " + alignments.Items.IndexOf("KX_EKSEN"), "select cmbSurface " + surfaces.Items.IndexOf("KX_ZEMIN"),
                    "set txtInterval 50", "set txtOutput " + file, "click btnWrite");
                // Stations 0 to 100 at an interval of 50 give 3 sections.
                Assert.Contains("3 kesit", output);
                // The section form is closed here, before the XML is read; the hub stays open
                // until the finally block.
                form.Close();

                var xml = XDocument.Load(file);
                // This writer uses the LandXML 1.0 namespace, unlike the 1.2 namespace checked in
                // the LAS test.
                XNamespace ns = "http://www.landxml.org/schema/LandXML-1.0";
                var sections = xml.Descendants(ns + "CrossSect").ToList();
                Assert.Equal(new[] { "0.000", "50.000", "100.000" }, sections.Select(x => (string)x.Attribute("sta")));
                // Each section runs from offset -20 to +20 at the plane's elevation for its station.
                for (int i = 0; i < 3; i++)
                {
                    // PntList2D alternates offset and elevation, read with the invariant culture
                    // so the decimal point parses on any machine.
                    var v = sections[i].Descendants(ns + "PntList2D").Single().Value.Split(' ').Select(t => double.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    Assert.Equal(-20, v.Where((x, k) => k % 2 == 0).Min(), 6);
                    Assert.Equal(20, v.Where((x, k) => k % 2 == 0).Max(), 6);
                    // Worked: the plane gives 100, 105 and 110 at stations 0, 50 and 100, i.e. 100
                    // + i * 5.
                    Assert.All(v.Where((x, k) => k % 2 == 1), z => Assert.Equal(100 + i * 5, z, 6));
                }
                // The centreline must be named among the written features.
                Assert.Contains(xml.Descendants(ns + "Feature"), f => (string)f.Attribute("code") == "RR Vertex Name" && f.Value.Contains("CL"));
            }
            finally { hub.Close(); }
        }

        /// <summary>
        /// Builds a virtual terrain TIN inside a closed polyline through the form reached from the
        /// hub.
        /// </summary>
        [Fact]
        public void VirtualTerrainFillsTheBoundaryWithASeededTin()
        {
            // The boundary is the 100 by 60 rectangle from (1000,1000) to (1100,1060).
            string pline = Handle(HostSession.Type("PLINE", "1000,1000", "1100,1000", "1100,1060", "1000,1060", "C"), "Polyline");
            var hub = TriEdit();
            try
            {
                HostSession.Type("click btnVirtualTerrain");
                var form = Application.OpenForms.OfType<SanalAraziForm>().Single();
                string output = HostSession.Type("click Kapalı Polyline Seç", pline, "click TIN Yüzeyi Oluştur", "OK");
                form.Close();
                Assert.Contains("oluşturuldu", output);
                // Last picks the most recent surface whose name starts with the prefix, in case
                // earlier runs left others.
                var tin = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Last(t => t.Name.StartsWith("1E1_SANAL_ARAZI"));
                Assert.Equal("1E1_SANAL_ARAZI", tin.Layer);
                var extents = tin.GeometricExtents;
                // The TIN's extents must reach the boundary's sides, so the generated points cover
                // it up to its edges.
                Assert.Equal(1000, extents.MinPoint.X, 6);
                Assert.Equal(1100, extents.MaxPoint.X, 6);
                Assert.Equal(1060, extents.MaxPoint.Y, 6);
            }
            finally { hub.Close(); }
        }

        /// <summary>
        /// Calls the terrain engine directly and checks that it is repeatable for a seed, keeps to
        /// the point limit and rejects a degenerate boundary.
        /// </summary>
        [Fact]
        public void VirtualTerrainIsTheSameForTheSameSeedAndStaysUnderThePointLimit()
        {
            var boundary = new SanalAraziSinir(new[] { new Autodesk.AutoCAD.Geometry.Point2d(0, 0), new Autodesk.AutoCAD.Geometry.Point2d(200, 0), new Autodesk.AutoCAD.Geometry.Point2d(0, 100) });
            // The boundary triangle has legs 200 and 100, so its area is 200 * 100 / 2 = 10000.
            Assert.Equal(10000, boundary.Alan, 9);
            var settings = new SanalAraziAyarlar
            {
                TabanKotu = 500, Rolyef = 20, XEgimiYuzde = 2, PuruzlulukYuzde = 30, AnaSekilSayisi = 10, DereDerinligi = 2, DereGenisligi = 5,
                DuzlukYuzde = 20, TepelikYuzde = 30, CukurlukYuzde = 20, VadiYuzde = 10, PlatoYuzde = 10, DereYuzde = 10,
                Seed = 7, ReferansNoktaAraligi = 2, NoktaYogunluguYuzde = 100, AzamiNoktaSayisi = 500
            };
            var a = SanalAraziMotoru.Uret(boundary, settings, null);
            var b = SanalAraziMotoru.Uret(boundary, settings, null);
            // Two runs with the same boundary, settings and seed must yield the same points in the
            // same order.
            Assert.Equal(a.Noktalar.Cast<Autodesk.AutoCAD.Geometry.Point3d>(), b.Noktalar.Cast<Autodesk.AutoCAD.Geometry.Point3d>());
            // 2 m spacing would give 2500 points: the limit widens the spacing to sqrt(10000 / 500).
            Assert.Equal(Math.Sqrt(20), a.EtkinNoktaAraligi, 9);
            // Around 500 points are expected, with room for points added or dropped at the
            // boundary.
            Assert.InRange(a.Noktalar.Count, 400, 560);
            Assert.InRange(SanalAraziMotoru.TahminiNoktaSayisi(boundary, settings), 480, 520);
            settings.Seed = 8;
            // A different seed must change the terrain; the highest elevation is used as the
            // check.
            Assert.NotEqual(a.MaxKot, SanalAraziMotoru.Uret(boundary, settings, null).MaxKot);
            // A boundary of two points encloses no area and must be refused.
            Assert.Throws<ArgumentException>(() => new SanalAraziSinir(new[] { new Autodesk.AutoCAD.Geometry.Point2d(0, 0), new Autodesk.AutoCAD.Geometry.Point2d(1, 1) }));
        }

        /// <summary>
        /// A 5 by 5 grid with x from x0 to x0 + 40 and y from 0 to 40, elevation z0 + slope * (x -
        /// x0); e.g. Plane(20, 103, -0.05) ends at 101 on x = 60.
        /// </summary>
        private static string[] Plane(double x0, double z0, double slope)
        {
            var pts = new List<string>();
            for (int i = 0; i <= 4; i++) for (int j = 0; j <= 4; j++) pts.Add((x0 + i * 10) + "," + j * 10 + "," + (z0 + slope * i * 10));
            return pts.ToArray();
        }

        /// <summary>
        /// Splits two overlapping TINs and checks that the lower one is hidden where they overlap.
        /// </summary>
        [Fact]
        public void SplitSurfacesHidesTheLowerSurfaceInTheOverlap()
        {
            // A rises from 100 over x 0..40, B falls from 103 over x 20..60: in the overlap B is above A.
            string a = Tin("SP_A", Plane(0, 100, 0.05));
            string b = Tin("SP_B", Plane(20, 103, -0.05));
            string output = HostSession.Type("PELNEVIO_SPLITSURF", a, b);
            // No part of the overlap may be left unresolved.
            Assert.Contains("Çözülemeyen    : 0", output);
            Assert.Contains("S1 Hide/Show   : 2/0", output);
            var clipped = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Single(t => t.Name.StartsWith("SP_A_V2_2_KIRP"));
            // Worked: at x = 10, outside the overlap, A is 100 + 0.05 * 10 = 100.5.
            Assert.Equal(100.5, clipped.FindElevationAtXY(10, 20), 6);
            // At x = 30 A is 101.5 and B is 102.5, so A is hidden there.
            Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => clipped.FindElevationAtXY(30, 20));
        }

        /// <summary>
        /// Merges two planes keeping the higher one, then clips a surface's triangles by a hatch,
        /// inside and outside.
        /// </summary>
        [Fact]
        public void TriEditMergeKeepsTheHigherSurfaceAndClipsByHatch()
        {
            string a = Tin("MG_A", Plane(0, 100, 0.1));
            // A is 100 + 0.1x and B is 104 - 0.1x over the same square; they cross at x = 20, both
            // at 102.
            string b = Tin("MG_B", Plane(0, 104, -0.1));
            string pline = Handle(HostSession.Type("PLINE", "12,12", "28,12", "28,28", "12,28", "C"), "Polyline");
            string hatch = Handle(HostSession.Type("HATCH", pline), "Hatch");
            var form = TriEdit();
            try
            {
                // The answers are the two surface handles and the mode.
                string output = HostSession.Type("click btnMerge", a, b, "MAX");
                Assert.Contains("[MERGE_PART_V4] OK", output);
                // A's outer border is found by itself (no polyline is asked for) and the result covers A.
                Assert.DoesNotContain("A outer polyline", output);
                var merged = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Last(t => t.Name.StartsWith("MERGE_PART_V4_MAX"));
                Assert.Equal(102, merged.FindElevationAtXY(20, 20), 6);

                output = HostSession.Type("click btnClipHatch", hatch, a, "Inside");
                // The clipped triangles are drawn as faces on their own layer.
                var faces = ModelSpace<Autodesk.AutoCAD.DatabaseServices.Face>().Where(f => f.Layer == "1E1_TRI_CLIP").ToList();
                Assert.NotEmpty(faces);
                Assert.All(faces, f => Assert.All(Enumerable.Range(0, 4), k =>
                {
                    var p = f.GetVertexAt((short)k);
                    Assert.InRange(p.X, 12 - 1e-6, 28 + 1e-6);
                    // Each face vertex lies within the hatch's x range and on A's plane, e.g. x =
                    // 12 at z = 101.2.
                    Assert.Equal(100 + p.X / 10, p.Z, 6);
                }));

                // Outside an L-shaped hatch lying wholly within one triangle: the triangle less the L, 450 - 60.
                string one = Tin("MG_BIR", "100,0,100", "130,0,103", "100,30,103");
                // The L is the 10 by 7 rectangle 105..115 by 3..10 less the 5 by 2 notch 110..115
                // by 6..8: 70 - 10 = 60.
                string hole = Handle(HostSession.Type("HATCH", Handle(HostSession.Type("PLINE", "115,10", "105,10", "105,3", "115,3", "115,6", "110,6", "110,8", "115,8", "C"), "Polyline")), "Hatch");
                HostSession.Type("click btnClipHatch", hole, one, "Outside");
                // Faces from the earlier Inside run are removed by Except, leaving only this run's
                // triangles.
                var kept = ModelSpace<Autodesk.AutoCAD.DatabaseServices.Face>().Where(f => f.Layer == "1E1_TRI_CLIP").Except(faces).Select(f => new[] { f.GetVertexAt(0), f.GetVertexAt(1), f.GetVertexAt(2) });
                // Each face's area is half the absolute cross product of two edge vectors from its
                // first vertex; the sum must be 450 - 60.
                Assert.Equal(390, kept.Sum(v => Math.Abs((v[1].X - v[0].X) * (v[2].Y - v[0].Y) - (v[1].Y - v[0].Y) * (v[2].X - v[0].X)) / 2), 6);
            }
            finally { form.Close(); }
        }

        /// <summary>The volume of a surface above a flat base (a volume surface's fill; it has no cut here).</summary>
        private static double FillOver(Autodesk.AutoCAD.DatabaseServices.ObjectId flat, Autodesk.Civil.DatabaseServices.TinSurface s)
        {
            // Each call creates a new volume surface named "V_" plus the surface name, with the
            // flat surface as base and the given surface as comparison.
            var v = ((Autodesk.Civil.DatabaseServices.TinVolumeSurface)Autodesk.Civil.DatabaseServices.TinVolumeSurface.Create("V_" + s.Name, flat, s.ObjectId)
                .GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).GetVolumeProperties();
            // The compared surfaces here never fall below the base, so any cut volume means a
            // wrong result.
            Assert.Equal(0, v.UnadjustedCutVolume, 6);
            return v.UnadjustedFillVolume;
        }

        /// <summary>
        /// Merges with MAX and MIN against a surface trimmed by an outer boundary and checks the
        /// volumes of each envelope.
        /// </summary>
        [Fact]
        public void TriEditMergeMaxMinGivesTheEnvelopeWithinA()
        {
            // R = 104 - 0.1x over 0..40 square; A = 100 + 0.1x over the L left when an outer boundary cuts off x, y > 20 (area 1200).
            string r = Tin("ME_R", Plane(0, 104, -0.1));
            string a = Tin("ME_A", Plane(0, 100, 0.1));
            // The outer boundary, with a mid-ordinate distance of 0.1, cuts the quadrant x, y > 20
            // from A, leaving an L of 1600 - 400 = 1200 m2.
            Get<Autodesk.Civil.DatabaseServices.TinSurface>(a).BoundariesDefinition.AddBoundaries(new Autodesk.AutoCAD.Geometry.Point2dCollection(new[] {
                new Autodesk.AutoCAD.Geometry.Point2d(-1, -1), new Autodesk.AutoCAD.Geometry.Point2d(41, -1), new Autodesk.AutoCAD.Geometry.Point2d(41, 20),
                new Autodesk.AutoCAD.Geometry.Point2d(20, 20), new Autodesk.AutoCAD.Geometry.Point2d(20, 41), new Autodesk.AutoCAD.Geometry.Point2d(-1, 41) }), 0.1, Autodesk.Civil.SurfaceBoundaryType.Outer, true);
            // The flat surface at 100 is the base for the volumes measured by FillOver.
            var flat = Get<Autodesk.Civil.DatabaseServices.TinSurface>(Tin("ME_100", "0,0,100", "40,0,100", "40,40,100", "0,40,100")).ObjectId;
            var form = TriEdit();
            try
            {
                // The envelope is 104 - 0.1x left of x = 20 and 100 + 0.1x right of it (MAX), the other plane for MIN:
                // mean 103 and 101 over each strip, so 3 x 1200 and 1 x 1200 above 100, nothing over the cut-off quadrant.
                foreach (var mode in new[] { "MAX", "MIN" })
                {
                    Assert.Contains("[MERGE_PART_V4] OK", HostSession.Type("click btnMerge", r, a, mode));
                    var merged = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Last(t => t.Name.StartsWith("MERGE_PART_V4_" + mode));
                    // The merged result must have no triangles in the quadrant cut from A.
                    Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => merged.FindElevationAtXY(30, 30));
                    Assert.Equal(mode == "MAX" ? 3600 : 1200, FillOver(flat, merged), 6);
                }
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Masks a sloped TIN by hatches: inside a square, outside with an island, inside a
        /// circle's hatch and inside an arc-bounded hatch.
        /// </summary>
        [Fact]
        public void TriEditMaskByHatchKeepsTheSquareInsideAndTheIslandOutside()
        {
            var pts = new List<string>();
            // The grid lies on z = 100 + (x + y)/10, e.g. (20,20) at 104.
            for (int i = 0; i <= 4; i++) for (int j = 0; j <= 4; j++) pts.Add(i * 10 + "," + j * 10 + "," + (100 + i + j));
            string tin = Tin("MK_ZEMIN", pts.ToArray());
            var flat = Get<Autodesk.Civil.DatabaseServices.TinSurface>(Tin("MK_100", "0,0,100", "40,0,100", "40,40,100", "0,40,100")).ObjectId;
            string pline = Handle(HostSession.Type("PLINE", "10,10", "30,10", "30,30", "10,30", "C"), "Polyline");
            string hatch = Handle(HostSession.Type("HATCH", pline), "Hatch");
            var form = TriEdit();
            try
            {
                // The answers are the surface, the hatch and the side to keep.
                HostSession.Type("click btnMaskHatch", tin, hatch, "Inside");
                var mask = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Last(t => t.Name.StartsWith("MK_ZEMIN_MASK_FINAL_"));
                Assert.Equal(104, mask.FindElevationAtXY(20, 20), 6);
                Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => mask.FindElevationAtXY(5, 5));
                // z - 100 = (x + y) / 10 has the mean 4 over the 20 x 20 square.
                Assert.Equal(1600, FillOver(flat, mask), 6);

                // An island, the cell 20..30: Outside gives it back as its own piece.
                string island = Handle(HostSession.Type("PLINE", "20,20", "30,20", "30,30", "20,30", "C"), "Polyline");
                // Adding the island polyline as a second loop makes the hatch a square with a hole
                // in the cell 20..30.
                Get<Autodesk.AutoCAD.DatabaseServices.Hatch>(hatch).AppendLoop(Autodesk.AutoCAD.DatabaseServices.HatchLoopTypes.Default,
                    new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection(new[] { Get<Autodesk.AutoCAD.DatabaseServices.Polyline>(island).ObjectId }));
                HostSession.Type("click btnMaskHatch", tin, hatch, "Outside");
                var piece = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Single(t => t.Name.StartsWith("MK_ZEMIN_MASK_ISLAND_1_"));
                // The island piece covers only 20..30, so (15,15) is on no triangle.
                Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => piece.FindElevationAtXY(15, 15));
                // Mean 5 over the 10 x 10 island.
                Assert.Equal(500, FillOver(flat, piece), 6);

                // A circle's hatch loop is lines and arcs, not a polyline: Inside keeps the disc (a second Inside run makes its own copies).
                string disc = Handle(HostSession.Type("HATCH", Handle(HostSession.Type("CIRCLE", "20,20", "5"), "Circle")), "Hatch");
                // The count of earlier final surfaces lets the test check that this run adds
                // exactly one.
                int finals = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Count(t => t.Name.StartsWith("MK_ZEMIN_MASK_FINAL_"));
                Assert.DoesNotContain("Mask üretilemedi", HostSession.Type("click btnMaskHatch", tin, disc, "Inside"));
                mask = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Last(t => t.Name.StartsWith("MK_ZEMIN_MASK_FINAL_"));
                Assert.Equal(finals + 1, ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Count(t => t.Name.StartsWith("MK_ZEMIN_MASK_FINAL_")));
                Assert.Equal(104, mask.FindElevationAtXY(20, 20), 6);
                // (12,12) is about 11.3 from (20,20), outside the disc of radius 5.
                Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => mask.FindElevationAtXY(12, 12));
                // Run2, the same job, twice on the same surface: each run makes its own final surface.
                finals = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Count(t => t.Name.StartsWith("MK_ZEMIN_MASK_FINAL"));
                for (int run = 0; run < 2; run++)
                {
                    // Run2 reads its prompts from the host's input reader, so the reader is
                    // refilled before each call with the surface, the hatch and the side.
                    StandIn.Host.In = new StringReader(tin + "\n" + disc + "\nInside\n");
                    SurfaceMaskByHatch.Run2();
                }
                Assert.Equal(finals + 2, ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Count(t => t.Name.StartsWith("MK_ZEMIN_MASK_FINAL")));

                // A clockwise arc from 10,10 over 20,20 to 30,10, closed by its chord: Inside keeps the half disc above the chord.
                var half = new Autodesk.AutoCAD.DatabaseServices.HatchLoop(Autodesk.AutoCAD.DatabaseServices.HatchLoopTypes.Default);
                // The arc is centred on (20,10) with radius 10, from angle pi to 0, clockwise,
                // passing through (20,20).
                half.Curves.Add(new Autodesk.AutoCAD.Geometry.CircularArc2d(new Autodesk.AutoCAD.Geometry.Point2d(20, 10), 10, Math.PI, 0, true));
                half.Curves.Add(new Autodesk.AutoCAD.Geometry.LineSegment2d(new Autodesk.AutoCAD.Geometry.Point2d(30, 10), new Autodesk.AutoCAD.Geometry.Point2d(10, 10)));
                var arcHatch = new Autodesk.AutoCAD.DatabaseServices.Hatch();
                arcHatch.AppendLoop(half);
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                ((Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)db.CurrentSpaceId.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite)).AppendEntity(arcHatch);
                HostSession.Type("click btnMaskHatch", tin, arcHatch.Handle.ToString(), "Inside");
                mask = ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Last(t => t.Name.StartsWith("MK_ZEMIN_MASK_FINAL_"));
                // Worked: (20,15) lies above the chord, at 100 + (20 + 15)/10 = 103.5.
                Assert.Equal(103.5, mask.FindElevationAtXY(20, 15), 6);
                Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => mask.FindElevationAtXY(20, 5));
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Rebuilds a surface from its own triangle edges used as breaklines.
        /// </summary>
        [Fact]
        public void TriEditBakesEveryEdgeAsABreaklineOfANewSurface()
        {
            string a = Tin("BK_A", Grid3);
            var form = TriEdit();
            try
            {
                string output = HostSession.Type("click btnBake", a);
                // Worked: Grid3 has 12 grid edges (6 horizontal, 6 vertical) and 4 cell diagonals,
                // 16 in all, and each of its 4 cells gives 2 triangles.
                Assert.Contains("Triangle count: 8", output);
                Assert.Contains("Unique edges: 16", output);
                // The new surface must have the same 8 triangles as the source.
                Assert.Contains(ModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>(), t => t.Name.StartsWith("BK_A_BAKE") && t.GetTriangles(false).Count == 8);
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Draws the plan outline of a box extruded from a 20 by 10 rectangle and checks that it is
        /// one closed polyline.
        /// </summary>
        [Fact]
        public void SolidPlanBoundaryDrawsTheOutlineOfAnExtrudedSolid()
        {
            string pline = Handle(HostSession.Type("PLINE", "500,500", "520,500", "520,510", "500,510", "C"), "Polyline");
            // The rectangle is extruded by a height of 4; its plan projection is the rectangle
            // again.
            string solid = Handle(HostSession.Type("EXTRUDE", pline, "4"), "Solid3d");
            var before = ModelSpace<Autodesk.AutoCAD.DatabaseServices.Curve>();
            HostSession.Type("SOLIDPLANBOUNDARY", solid);
            // One closed outline, not a polyline for each edge.
            var outline = Assert.IsType<Autodesk.AutoCAD.DatabaseServices.Polyline>(Assert.Single(ModelSpace<Autodesk.AutoCAD.DatabaseServices.Curve>().Except(before)));
            // Worked: 20 by 10 gives an area of 200.
            Assert.Equal(200, outline.Area, 6);
            // The plan outline is the 20 x 10 rectangle (the top and bottom loops and the side edges fall onto it).
            var pts = Enumerable.Range(0, outline.NumberOfVertices).Select(outline.GetPoint3dAt).ToList();
            Assert.Equal(500, pts.Min(p => p.X), 6);
            Assert.Equal(520, pts.Max(p => p.X), 6);
            Assert.Equal(510, pts.Max(p => p.Y), 6);
            // Each outline vertex must lie on one of the rectangle's four sides.
            Assert.All(pts, p => Assert.True(Math.Abs(p.X - 500) < 1e-6 || Math.Abs(p.X - 520) < 1e-6 || Math.Abs(p.Y - 500) < 1e-6 || Math.Abs(p.Y - 510) < 1e-6));
        }

        /// <summary>
        /// Fixes a hole left by a deleted inner edge with a hide boundary, then deletes a vertex
        /// that no triangle uses.
        /// </summary>
        [Fact]
        public void TriEditFixesHolesAndCleansUnusedVertices()
        {
            var pts = new List<string>();
            // The grid lies on z = 100 + (x - 1000)/10; y does not change the elevation.
            for (int i = 0; i <= 4; i++) for (int j = 0; j <= 4; j++) pts.Add((1000 + i * 10) + "," + j * 10 + "," + (100 + i));
            string tin = Tin("FX_DELIK", pts.ToArray());
            var surface = Get<Autodesk.Civil.DatabaseServices.TinSurface>(tin);
            var inner = surface.GetTriangles(false).SelectMany(t => new[] { t.Edge1, t.Edge2, t.Edge3 })
                .First(e => new[] { e.Vertex1.Location, e.Vertex2.Location }.All(p => p.X > 1005 && p.X < 1035 && p.Y > 5 && p.Y < 35) && (e.Vertex1.Location.X == 1020 && e.Vertex1.Location.Y == 20 || e.Vertex2.Location.X == 1020 && e.Vertex2.Location.Y == 20));
            var mid = new Autodesk.AutoCAD.Geometry.Point2d((inner.Vertex1.Location.X + inner.Vertex2.Location.X) / 2, (inner.Vertex1.Location.Y + inner.Vertex2.Location.Y) / 2);
            surface.DeleteLine(inner);
            var form = TriEdit();
            try
            {
                // Esc at the mode prompt cancels: no boundary is added.
                HostSession.Type("click btnFixHoles", tin, "*cancel*");
                Assert.DoesNotContain(surface.Operations, o => o is Autodesk.Civil.DatabaseServices.SurfaceOperationAddBoundary);
                // The inner border is made a hide boundary (drawn on the helper layer), so the hole stays clean on rebuilds.
                HostSession.Type("click btnFixHoles", tin, "Hepsi");
                Assert.Contains(surface.Operations, o => o is Autodesk.Civil.DatabaseServices.SurfaceOperationAddBoundary bd && bd.BoundaryType == Autodesk.Civil.SurfaceBoundaryType.Hide);
                Assert.Contains(ModelSpace<Autodesk.AutoCAD.DatabaseServices.Polyline>(), p => p.Layer == "PELNEVIO_HelperWaste");
                Assert.Throws<Autodesk.Civil.PointNotOnEntityException>(() => surface.FindElevationAtXY(mid.X, mid.Y));
                // Worked: (1005,5) is far from the hole and lies at 100 + 0.5 = 100.5.
                Assert.Equal(100.5, surface.FindElevationAtXY(1005, 5), 6);

                // An outer boundary leaves the corner (20,20) in no triangle: the cleaner deletes it.
                string clean = Tin("FX_TEMIZ", Grid3);
                var c = Get<Autodesk.Civil.DatabaseServices.TinSurface>(clean);
                // The outer boundary keeps the L that leaves out the cell 10..20 by 10..20, so its
                // corner (20,20) is in no triangle.
                c.BoundariesDefinition.AddBoundaries(new Autodesk.AutoCAD.Geometry.Point2dCollection(new[] {
                    new Autodesk.AutoCAD.Geometry.Point2d(-1, -1), new Autodesk.AutoCAD.Geometry.Point2d(21, -1), new Autodesk.AutoCAD.Geometry.Point2d(21, 10),
                    new Autodesk.AutoCAD.Geometry.Point2d(10, 10), new Autodesk.AutoCAD.Geometry.Point2d(10, 21), new Autodesk.AutoCAD.Geometry.Point2d(-1, 21) }), 0.1, Autodesk.Civil.SurfaceBoundaryType.Outer, true);
                // The empty answer ends the command's prompt after the surface is picked.
                HostSession.Type("click btnCleanUnused", clean, "");
                // Only the one unused vertex goes: 9 - 1 = 8.
                Assert.Equal(8, c.Vertices.Count);
                Assert.DoesNotContain(c.Vertices, v => v.Location.X == 20 && v.Location.Y == 20);
            }
            finally { form.Close(); }
        }

        /// <summary>
        /// Draws the loops where a comparison surface lies below a base surface and checks that one
        /// loop results.
        /// </summary>
        [Fact]
        public void TriEditZeroEdgeDrawsTheLoopsWhereTheComparisonIsBelow()
        {
            string a = Tin("ZE_A", Plane(-20, 100, 0));
            // A is flat at 100 over x -20..20; B is 99 + 0.05(x + 20), which is 100 at x = 0, so B
            // is below A only for x < 0.
            string b = Tin("ZE_B", Plane(-20, 99, 0.05));
            var before = ModelSpace<Autodesk.AutoCAD.DatabaseServices.Polyline>();
            var form = TriEdit();
            try
            {
                string output = HostSession.Type("click btnZeroEdge", a, b);
                Assert.Contains("components = 1", output);
                Assert.Contains("loops = 1", output);
                // B is below A where x < 0: one loop round the 20 x 40 strip, through its corner at the origin.
                var loop = ModelSpace<Autodesk.AutoCAD.DatabaseServices.Polyline>().Except(before).Single();
                // Worked: the strip from x -20 to 0 and y 0 to 40 has an area of 20 * 40 = 800.
                Assert.Equal(800, loop.Area, 6);
                Assert.Equal(new Autodesk.AutoCAD.Geometry.Point3d(0, 40, 0), loop.GeometricExtents.MaxPoint);
                Assert.Equal(new Autodesk.AutoCAD.Geometry.Point3d(-20, 0, 0), loop.GeometricExtents.MinPoint);
                // The volume surface and its TIN copy were only the means: neither stays in the drawing.
                Assert.DoesNotContain(ModelSpace<Autodesk.Civil.DatabaseServices.Surface>(), s => s.Name.StartsWith("TEMP_"));
            }
            finally { form.Close(); }
        }
    }
}
