/*
 * Reads KTB alignments and KSP cross sections into models, validates them, exports them to LandXML
 * and builds TIN surfaces from them. Every test writes its input files into a fresh temp folder.
 * The exporter checks that the sections fall inside the alignment's range and that the geometry is
 * valid before it writes anything, so a refused export leaves no file. The surface tests use the
 * builder both directly and through the corridor menu, and the menu path also shows the failure
 * message for a bad KTB.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class KtbKspTests
    {
        // Two 100 m tangents along +X, $DUSEY-free.
        private const string Ktb = "$ELEMENTS\nLN 100 100 0 200 0\nLN 0 0 0 100 0\n$SON\n";
        // The same tangent running straight into a 100 m radius arc (no transition spiral).
        private const string KtbArc = "$ELEMENTS\nLN 0 0 0 100 0\nAR 100 100 -1 0 0 100 100 100 0 200 100\n$SON\n";

        /// <summary>
        /// Writes the text to a file in the folder and returns its path for the parser.
        /// </summary>
        private static string Write(string dir, string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "partG_ktb_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Reads both files and checks the parsed model, then the exported XML geometry and cross
        /// sections.
        /// </summary>
        [Fact]
        public void KtbAndKspExportToLandXmlWithLeadInLine()
        {
            string dir = NewDir();
            string ktbPath = Write(dir, "R1.ktb", Ktb);
            // The first section lies 0.4 m before the alignment start (inside the 0.5 m end tolerance).
            string kspPath = Write(dir, "R1.ksp",
                "1 x -0.4\n0 -5 10 SOL\n0 0 10.2 EKSEN\n0 5 10 SAG\n" +
                "1 x 50\n0 -5 11 SOL\n0 5 11 SAG\n" +
                "1 x 199.8\n0 -5 12 SOL\n0 0 12 !!\n0 5 12 SAG\n");

            KtbCivilModel ktb = KtbKspCivilParser.ReadKtb(ktbPath);
            KspCivilModel ksp = KtbKspCivilParser.ReadKsp(kspPath);
            Assert.Equal(2, ktb.Elements.Count);
            Assert.Equal(200.0, ktb.EndStation, 6);
            Assert.Equal(0.0, ktb.Elements[0].StartStation, 6);
            // Two collinear tangents raise no validation errors.
            Assert.Empty(KtbKspCivilParser.Validate(ktb).Issues.Where(i => i.IsError).Select(i => i.Message));
            Assert.Equal(new[] { -0.4, 50, 199.8 }, ksp.Sections.Select(s => s.Station));
            // The third section's second point has the code "!!" and comes back named "P2".
            Assert.Equal("P2", ksp.Sections[2].Points[1].Code);

            string outPath = Path.Combine(dir, "out.xml");
            KtbKspLeicaLandXmlExporter.Export(ktb, ksp, new KtbKspModuleXmlExportRequest { OutputPath = outPath });
            XDocument xml = XDocument.Load(outPath);
            XNamespace ns = xml.Root.Name.Namespace;
            var geom = xml.Descendants(ns + "CoordGeom").Single().Elements().ToList();
            // The two tangents are preceded by a lead-in line.
            Assert.Equal(new[] { "Line", "Line", "Line" }, geom.Select(e => e.Name.LocalName));
            // The lead-in line starts 0.4 m back along the first tangent.
            string start = geom[0].Element(ns + "Start").Value.Trim();
            var yx = start.Split(' ').Select(double.Parse).ToArray();
            // Start is written northing first: 0 on the +X axis, then -0.4.
            Assert.Equal(0.0, yx[0], 6);
            Assert.Equal(-0.4, yx[1], 6);
            // All three sections are exported, including the one before the alignment start.
            Assert.Equal(3, xml.Descendants(ns + "CrossSect").Count());
        }

        [Fact]
        public void KspBeyondTheEndToleranceIsRefusedAndUnsupportedElementsAreReported()
        {
            string dir = NewDir();
            KtbCivilModel ktb = KtbKspCivilParser.ReadKtb(Write(dir, "a.ktb", Ktb));
            // A section 2 m before the start lies beyond the 0.5 m tolerance.
            KspCivilModel far = KtbKspCivilParser.ReadKsp(Write(dir, "a.ksp", "1 x -2\n0 -5 10 A\n0 5 10 B\n"));
            Assert.False(KtbKspEngineeringTolerance.IsKspRangeCompatible(ktb, far));
            Assert.Throws<InvalidOperationException>(() => KtbKspLeicaLandXmlExporter.Export(ktb, far,
                new KtbKspModuleXmlExportRequest { OutputPath = Path.Combine(dir, "x.xml") }));
            // The refused export must leave no file behind.
            Assert.False(File.Exists(Path.Combine(dir, "x.xml")));

            // A tangent straight into an arc is a curvature jump: validation fails and no XML is written.
            KtbCivilModel arc = KtbKspCivilParser.ReadKtb(Write(dir, "c.ktb", KtbArc));
            // A 100 m tangent plus a quarter circle of radius 100 (π·100/2 = π·50).
            Assert.Equal(100 + Math.PI * 50, arc.EndStation, 6);
            Assert.False(KtbKspCivilParser.Validate(arc).IsValid);
            KspCivilModel near = KtbKspCivilParser.ReadKsp(Write(dir, "c.ksp", "1 x 10\n0 -5 10 A\n0 5 10 B\n"));
            Assert.Throws<InvalidOperationException>(() => KtbKspLeicaLandXmlExporter.Export(arc, near,
                new KtbKspModuleXmlExportRequest { OutputPath = Path.Combine(dir, "c.xml") }));
            Assert.False(File.Exists(Path.Combine(dir, "c.xml")));

            // An unknown element type is refused while reading.
            Assert.Throws<NotSupportedException>(() => KtbKspCivilParser.ReadKtb(Write(dir, "b.ktb", "$ELEMENTS\nXX 0 0 0\n$SON\n")));
            // A section with a single point is refused.
            Assert.Throws<InvalidOperationException>(() => KtbKspCivilParser.ReadKsp(Write(dir, "b.ksp", "1 x 10\n0 1 1 A\n")));
        }

        [Fact]
        public void KspSurfaceButtonBuildsTheTinAfterTheBoundaryPreview()
        {
            string dir = NewDir();
            // bad.ktb has an unknown element, so the second run through the menu fails.
            string ktb = Write(dir, "G150.ktb", "$ELEMENTS\nLN 0 0 0 150 0\n$SON\n"), bad = Write(dir, "bad.ktb", "$ELEMENTS\nXX 0 0 0\n$SON\n");
            // Three 3-point sections rising 1 m per 50 m, the axis 0.5 m above the edges.
            string ksp = Write(dir, "G150.ksp", string.Concat(new[] { 0, 75, 150 }.Select(k => "1 x " + k + "\n0 -5 " + (20 + k / 50.0) + " SOL\n0 0 " + (20.5 + k / 50.0) + " EKSEN\n0 5 " + (20 + k / 50.0) + " SAG\n")));
            // First run: pick the KTB, then the KSP, build the surface and close the result.
            // Second run: the bad KTB with the same KSP, whose error is confirmed with OK.
            string output = HostSession.Behind(new KoridorMenu(), "click btnLeica", "click KTB + KSP/KSE → Civil 3D Yüzey",
                "set ComboBox#1 " + ktb, "click Open", "set ComboBox#1 " + ksp, "click Open", "close", "OK",
                "click KTB + KSP/KSE → Civil 3D Yüzey", "set ComboBox#1 " + bad, "click Open", "set ComboBox#1 " + ksp, "click Open", "OK", "close", "close");
            // Three sections of three points give nine vertices.
            Assert.Contains("Yüzey: G150\nNokta: 9", output);
            Assert.Contains("KSP yüzeyi oluşturulamadı.", output);
            var surfaces = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetSurfaceIds().Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                .Select(id => id.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).OfType<Autodesk.Civil.DatabaseServices.TinSurface>();
            // Station 37.5 on the axis: halfway between 20.5 and 22.
            Assert.Equal(21.25, surfaces.Last(t => t.Name == "G150").FindElevationAtXY(37.5, 0), 6);
        }

        [Fact]
        public void KspSectionsBecomeATinWithBreaklinesAndOuterBoundary()
        {
            string dir = NewDir();
            // Five sections every 50 m from 0 to 200; the edges sit at 10 + k/100 and the axis is
            // 0.5 higher.
            string ksp = string.Concat(new[] { 0, 50, 100, 150, 200 }.Select(k =>
                "1 x " + k + "\n0 -5 " + (10 + k / 100.0) + " SOL\n0 0 " + (10.5 + k / 100.0) + " EKSEN\n0 5 " + (10 + k / 100.0) + " SAG\n"));
            KtbCivilModel ktb = KtbKspCivilParser.ReadKtb(Write(dir, "s.ktb", Ktb));
            KspCivilModel model = KtbKspCivilParser.ReadKsp(Write(dir, "s.ksp", ksp));
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var r = KspCivil3dSurfaceBuilder.Create(doc, Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument, ktb, model,
                new KspCivilSurfaceBuildOptions { Name = "KSP_TEST" });
            // 15 vertices (5 sections × 3 points), one breakline per section, three longitudinal
            // breaklines (one per point position) and one outer boundary.
            Assert.Equal(new[] { 15, 5, 3, 1 }, new[] { r.VertexCount, r.CrossSectionBreaklineCount, r.LongitudinalBreaklineCount, r.OuterBoundaryCount });
            // Every input point is checked back against the surface and matches within 1e-6.
            Assert.True(r.MaximumElevationDifference < 1e-6 && r.ValidationPointCount == 15);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var tin = (Autodesk.Civil.DatabaseServices.TinSurface)tr.GetObject(r.SurfaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                // Station 75 on the axis; offset 2.5 right (-Y of the +X tangent), halfway to SAG.
                Assert.Equal(11.25, tin.FindElevationAtXY(75, 0), 6);
                // At station 75 the edge is 10.75 and the axis 11.25, so 2.5 m out gives 11.0.
                Assert.Equal(11.0, tin.FindElevationAtXY(75, -2.5), 6);
            }
        }
    }
}
