/*
 * Covers the coordinate-system manager, KMZ import, terrain points along a road, the
 * transformation editor and the geodetic math beneath them. The form tests show a form modelessly
 * and then drive it through HostSession.Type script lines such as "set", "select", "click", "cell"
 * and "close", reading back what the host printed. Assign30 gives the drawing a meridian-30 zone,
 * and Kml places its features at easting/northing values inverted through Tm30, so drawing
 * coordinates can be checked exactly against Tm30. The last three tests call the strategy
 * selector, cross validation, quality analyzer and projection pipeline without any form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Gis.Map;
using _valmeTia;
using _valmeTia.DonusumModulu.CoordinateSystems;
using _valmeTia.DonusumModulu.Core;
using _valmeTia.DonusumModulu.Datum;
using _valmeTia.DonusumModulu.Quality;
using _valmeTia.DonusumModulu.Strategy;
using _valmeTia.DonusumModulu.UI;
using _valmeTia.KmzImportModulu.Quick;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace valmeTia.Tests
{
    /// <summary>
    /// The coordinate-system manager (1E1CS, licence slot 0, closed with the refusing licence stand-in, so
    /// the form it guards is driven directly), KMZ import, and the transformation editor the manager opens.
    /// </summary>
    [Collection("host")]
    public class KoordinatTests
    {
        /// <summary>
        /// The expected drawing coordinates in the KMZ tests are computed with this definition, so
        /// it has to describe the same zone that Assign30 gives the drawing.
        /// </summary>
        private static readonly CoordinateSystemDefinition Tm30 = new CoordinateSystemDefinition { Ellipsoid = GeodeticCatalog.WGS84, Projection = ProjectionKind.TM3, CentralMeridianDegrees = 30, FalseEasting = 500000, ScaleFactor = 1 };

        /// <summary>
        /// The "R" format with the invariant culture writes a number that parses back to the same
        /// double and always uses '.', whatever the host culture is.
        /// </summary>
        private static string I(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Clicking create both builds the zone and assigns it to the drawing, as the first test
        /// shows for meridian 33, so every test that calls this works in a meridian-30 drawing.
        /// </summary>
        private static void Assign30()
        {
            var form = new FrmCoordinateSystem1E1();
            Application.ShowModelessDialog(form);
            HostSession.Type("set numMeridian 30", "click btnCreate", "close");
        }

        /// <summary>
        /// Inverts Tm30 and returns longitude first, the order KML coordinates use.
        /// </summary>
        private static (double lon, double lat) LonLat(double e, double n)
        {
            double lat, lon, h;
            TransverseMercator.Inverse(new CoordinatePoint(e, n), Tm30, out lat, out lon, out h);
            return (lon, lat);
        }

        /// <summary>
        /// Entities come back in model-space order; callers take Last or Skip(before) to reach the
        /// ones the step under test added.
        /// </summary>
        private static T[] InModelSpace<T>() where T : DBObject
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).GetObject(OpenMode.ForRead);
            return ms.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>().ToArray();
        }

        /// <summary>
        /// Writes a ground overlay, a Point placemark whose icon scale is 0 and label scale is 2,
        /// and a road LineString that runs 100 m east from (500010, 4320010) to (500110, 4320010)
        /// in Tm30.
        /// </summary>
        private static string Kml(bool kmz = false)
        {
            var a = LonLat(500010, 4320010);
            var b = LonLat(500110, 4320010);
            string path = Path.Combine(Path.GetTempPath(), "partF_" + Guid.NewGuid().ToString("N") + ".kml");
            File.WriteAllText(path, "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>" +
                "<GroundOverlay><name>PAFTA-1</name><LatLonBox><north>39.002</north><south>39.0</south><east>30.002</east><west>30.0</west></LatLonBox></GroundOverlay>" +
                "<Placemark><name>Köprü</name><Style><IconStyle><scale>0</scale></IconStyle><LabelStyle><scale>2</scale></LabelStyle></Style><Point><coordinates>30.0005,39.0005,0</coordinates></Point></Placemark>" +
                "<Placemark><name>Yol</name><LineString><coordinates>" + I(a.lon) + "," + I(a.lat) + ",0 " + I(b.lon) + "," + I(b.lat) + ",0</coordinates></LineString></Placemark>" +
                "</Document></kml>");
            if (!kmz) return path;
            string zip = Path.ChangeExtension(path, ".kmz");
            // Zips the KML as the single entry doc.kml to make a KMZ.
            using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create)) System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(z, path, "doc.kml");
            return zip;
        }

        [Fact]
        public void ManagerBuildsA1E1ZoneAddsItToTheLibraryAndAssignsItToTheDrawing()
        {
            // The command is refused by the licence check, so no manager form opens; the form is
            // then built and shown directly.
            HostSession.Type("1E1CS");
            Assert.Empty(System.Windows.Forms.Application.OpenForms.OfType<FrmCoordinateSystem1E1>());
            var form = new FrmCoordinateSystem1E1();
            Application.ShowModelessDialog(form);
            // Province index 6 produces the meridian-33 zone 1E1_TM33 with the province in its
            // description, and create assigns it to the drawing at once.
            HostSession.Type("select cmbProvince 6", "click btnCreate");
            Assert.Equal("1E1_TM33", HostMapApplicationServices.Application.ActiveProject.Projection);
            var entry = Autodesk.Map.IM.CoordinateSystem.Factory.CoordinateSystemFactory.Find("1E1_TM33");
            // The library entry's WKT must carry the chosen central meridian.
            Assert.Contains("PARAMETER[\"central_meridian\",33]", entry.WKT);
            Assert.Equal("Ankara TM3 DOM 33", entry.Description);
            // A meridian set past the province's: the description follows the meridian, without the province.
            HostSession.Type("set numMeridian 42", "click btnCreate");
            Assert.Equal("TM3 DOM 42", Autodesk.Map.IM.CoordinateSystem.Factory.CoordinateSystemFactory.Find("1E1_TM42").Description);
            // The first library entry is LL84, and assigning it replaces the drawing's projection.
            HostSession.Type("select lstLibrary 0", "click btnAssign");
            Assert.Equal("LL84", HostMapApplicationServices.Application.ActiveProject.Projection);
            // Each button opens its form, which the host reports as a "[form]" line. The extra
            // "close" in the next line shuts the editor first and then the manager.
            Assert.Contains("[form] KmzQuickImportForm", HostSession.Type("click btnKmz", "close"));
            Assert.Contains("[form] DonusumEditoruForm", HostSession.Type("click btnTransform", "close", "close"));
        }

        [Fact]
        public void KmzImportWritesLabelsAsTextInTheDrawingSystemAndHandsVectorsToMapImport()
        {
            Assign30();
            string kml = Kml(kmz: true);
            Application.ShowModelessDialog(new KmzQuickImportForm());
            // Imports the zipped file from the first text box.
            string output = HostSession.Type("set TextBox#0 " + kml, "click İÇE AKTAR");
            // Two TEXT entities: the ground overlay's name and the icon-less point's label. The
            // vector features are passed on to the map KML import.
            Assert.Contains("TEXT oluşturuldu: 2 | GroundOverlay=1 | İkonsuz Point etiketi=1", output);
            Assert.Contains("[Map] MAPIMPORT OGCKML", output);
            var label = InModelSpace<DBText>().Last(t => t.TextString == "Köprü");
            // KML gives longitude before latitude, while Forward takes latitude (39.0005) first.
            var expected = TransverseMercator.Forward(39.0005, 30.0005, 0, Tm30);
            Assert.Equal(expected.Easting, label.Position.X, 6);
            Assert.Equal(expected.Northing, label.Position.Y, 6);
            // The label scale of 2 comes out as a text height of 3.0.
            Assert.Equal(3.0, label.Height, 9);
        }

        [Fact]
        public void TerrainPointsAlongARoadTakeTheirHeightFromTheSurface()
        {
            Assign30();
            string kml = Kml();
            // Builds the TIN surface KMZ_ARAZI from four corners (x 0 or 200, y 0 or 50), each
            // with z = 50 + 0.01x, a plane rising 1 m per 100 m east. The empty line ends point
            // input.
            var pts = new List<string> { "TINSURFACE", "KMZ_ARAZI" };
            foreach (double x in new[] { 0.0, 200 }) foreach (double y in new[] { 0.0, 50 }) pts.Add(I(500000 + x) + "," + I(4320000 + y) + "," + I(50 + 0.01 * x));
            pts.Add("");
            string o = HostSession.Type(pts.ToArray());
            var surfaceId = InModelSpace<Autodesk.Civil.DatabaseServices.TinSurface>().Last().ObjectId;
            // Queues a terrain job that samples the road every 25 m and takes elevations from the
            // surface. The terrain command picks it up and runs it.
            KmzTerrainPending.Set(new KmzTerrainJob { SourcePath = kml, DocumentName = Application.DocumentManager.MdiActiveDocument.Name, ShapeIndex = 0, AtVertices = false, RoadInterval = 25, ElevationMode = KmzTerrainElevationMode.CivilSurface, SurfaceId = surfaceId });
            int before = InModelSpace<DBPoint>().Length;
            string output = HostSession.Type("1E1_KMZ_TERRAIN_EXEC");
            Assert.Contains("Yol: 5 kotlu nokta oluşturuldu.", output);
            var made = InModelSpace<DBPoint>().Skip(before).ToArray();
            // The 100 m road from x 10 to 110 sampled every 25 m gives five points, both ends
            // included: 10, 35, 60, 85, 110.
            Assert.Equal(new[] { 10.0, 35, 60, 85, 110 }, made.Select(p => Math.Round(p.Position.X - 500000, 6)).ToArray());
            // Each z lies on the plane; for example x 35 gives 50.35.
            Assert.All(made, p => Assert.Equal(50 + 0.01 * (p.Position.X - 500000), p.Position.Z, 6));
        }

        [Fact]
        public void TerrainFormIsGatedAndTheAnglePickFillsItsRotation()
        {
            Assign30();
            var form = new KmzTerrainForm(Kml());
            Application.ShowModelessDialog(form);
            // The angle command writes its result into the form set here.
            KmzTerrainForm.AngleTarget = form;
            // The two picks (0,0) and (10,10) make a 45° angle.
            HostSession.Type("1E1_KMZ_GRID_ANGLE", "0,0", "10,10");
            // Pumps messages so that the picked value reaches the form's text box before it is
            // read.
            System.Windows.Forms.Application.DoEvents();
            Assert.Equal("45.00", form.Controls.OfType<GroupBox>().SelectMany(g => g.Controls.OfType<TextBox>()).Single().Text);
            // Generating points is refused by the licence check, so no job is queued and Take
            // returns null.
            string output = HostSession.Type("click KOTLU NOKTALARI ÜRET", "OK");
            Assert.Contains("Hesap Araçları lisansı gerekiyor", output);
            Assert.Null(KmzTerrainPending.Take());
            HostSession.Type("close");
        }

        /// <summary>
        /// Row i gets source easting/northing in columns SE and SN and target easting/northing in
        /// TE and TN.
        /// </summary>
        private static void Pairs(params double[][] rows)
        {
            for (int i = 0; i < rows.Length; i++)
                HostSession.Type("cell DataGridView#0 " + i + " SE " + I(rows[i][0]), "cell DataGridView#0 " + i + " SN " + I(rows[i][1]),
                    "cell DataGridView#0 " + i + " TE " + I(rows[i][2]), "cell DataGridView#0 " + i + " TN " + I(rows[i][3]));
        }

        [Fact]
        public void TransformationEditorRecommendsAMethodAndMovesTheSelectedPoint()
        {
            Application.ShowModelessDialog(new DonusumEditoruForm());
            // A quarter turn and a shift: E' = 1000 − N, N' = 2000 + E.
            Pairs(new[] { 0.0, 0, 1000, 2000 }, new[] { 100.0, 0, 1000, 2100 }, new[] { 100.0, 100, 900, 2100 }, new[] { 0.0, 100, 900, 2000 });
            string p = HostSession.Type("POINT", "10,20");
            string handle = AkarsuTests.Handle(p, "DBPoint");
            Assert.Contains("ÖNERİLEN: Helmert / Benzerlik 2B", HostSession.Type("click Otomatik Öner", "controls"));
            // After the click, the editor takes the point's handle as its selection.
            Assert.Contains("Dönüştürülen: 1", HostSession.Type("click Dönüştür", handle, "controls"));
            // The map transformation receives all four point pairs.
            Assert.Contains("[Map] ADERSHEET: 4 point pairs", HostSession.Type("click ADERSHEET Çalıştır"));
            var moved = InModelSpace<DBPoint>().Single(x => x.ObjectId.Handle.ToString() == handle);
            Assert.Equal(980, moved.Position.X, 6);
            Assert.Equal(2010, moved.Position.Y, 6);
            HostSession.Type("close");
        }

        [Fact]
        public void TransformationEditorTakesARecommendedCubicPolynomialAsItsMethod()
        {
            Application.ShowModelessDialog(new DonusumEditoruForm());
            var cubic = new List<double[]>();
            for (int e = 0; e < 400; e += 100)
                for (int n = 0; n < 400; n += 100) cubic.Add(new[] { e, n, 1000 + e + 1e-6 * e * e * n, 2000 + n + 1e-6 * n * n * e });
            Pairs(cubic.ToArray());
            string shown = HostSession.Type("click Otomatik Öner", "controls");
            Assert.Contains("ÖNERİLEN: 3. Derece Polinom", shown);
            // The recommendation is also selected as the method in the editor's first combo box.
            Assert.Contains("ComboBox#0 : ComboBox \"3. Derece Polinom\"", shown);
            HostSession.Type("close");
        }

        private static ControlPointPair Pair(double e, double n, double te, double tn) => new ControlPointPair { Name = e + "/" + n, Source = new CoordinatePoint(e, n), Target = new CoordinatePoint(te, tn) };

        [Fact]
        public void AffineDataIsRankedAboveSimilarityAndNoisyPairsFailTheRegulationCheck()
        {
            var pairs = new List<ControlPointPair>();
            foreach (var (e, n) in new[] { (0.0, 0.0), (100, 0), (100, 100), (0, 100), (50, 50), (30, 80), (70, 20), (90, 60) })
                pairs.Add(Pair(e, n, 10 + 1.001 * e + 0.002 * n, 20 - 0.001 * e + 0.998 * n));
            var ranked = new TransformStrategySelector().Evaluate(pairs).ToList();
            // The top-ranked method fits exactly, so its cross-validation RMS is practically zero.
            Assert.True(ranked[0].Success && ranked[0].CrossValidationRms < 1e-6);
            Assert.True(ranked.Single(c => c.Method == TransformMethod.Similarity2D).Score > 0.01);
            var result = CrossValidationEngine.Estimate(TransformMethod.Affine2D, pairs);
            // Shifts the 50/50 target 0.5 east while the other seven stay exact.
            pairs[4] = Pair(50, 50, 10 + 1.001 * 50 + 0.002 * 50 + 0.5, 20 - 0.001 * 50 + 0.998 * 50);
            result = CrossValidationEngine.Estimate(TransformMethod.Affine2D, pairs);
            var q = TransformQualityAnalyzer.Analyze(pairs, result);
            Assert.Equal("50/50", q.MaxResidualPoint);
            // The outlier becomes the largest residual and fails the maximum-residual check.
            Assert.False(BohhbuyTransformationValidator.Check(q).Single(c => c.Name == "Maksimum artık").Passed);
            // Eight pairs are refused for the cubic polynomial.
            Assert.Throws<InvalidOperationException>(() => CrossValidationEngine.Estimate(TransformMethod.Polynomial3, pairs));
        }

        [Fact]
        public void ProjectionPipelineRoundTripsAndAppliesTheDatumShift()
        {
            var tm = GeodeticCatalog.Create(DatumKind.TUREF, ProjectionKind.TM3, 30);
            var geo = GeodeticCatalog.Create(DatumKind.TUREF, ProjectionKind.Geographic, 30);
            // Geographic points carry longitude as Easting and latitude as Northing.
            var fwd = new ProjectionPipelineEngine().Create(geo, tm, null).Transform(new CoordinatePoint(30.5, 39.5));
            var back = new ProjectionPipelineEngine().Create(tm, geo, null).Transform(fwd);
            Assert.Equal(30.5, back.Easting, 8);
            Assert.Equal(39.5, back.Northing, 8);
            // TM3 to the same TM3 with only a 100 Z translation, so any change comes from the
            // datum shift alone.
            var shifted = new ProjectionPipelineEngine().Create(tm, tm, new Helmert7Parameters { Tz = 100 }).Transform(fwd);
            var c0 = GeocentricConverter.ToCartesian(39.5, 30.5, 0, tm.Ellipsoid);
            double lat, lon, h;
            TransverseMercator.Inverse(shifted, tm, out lat, out lon, out h);
            // Converting both positions to geocentric coordinates shows the shift acting on Z
            // alone: Z grows by 100 and X stays the same.
            var c1 = GeocentricConverter.ToCartesian(lat, lon, h, tm.Ellipsoid);
            Assert.Equal(100, c1.Z - c0.Z, 3);
            Assert.Equal(0, c1.X - c0.X, 3);
        }
    }
}
