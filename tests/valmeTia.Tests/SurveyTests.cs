/*
 * Exercises the survey module end to end inside the AutoCAD host. Readings are computed from the
 * known Truth and Levels coordinates, written as instrument files into fresh temp folders and
 * imported through the hub, so every expected direction, distance and height traces back to those
 * coordinates. Forms are shown modeless and driven by HostSession.Type scripts of clicks, field
 * entries and dialog answers, and their private state is read back by reflection. All tests share
 * the active drawing: its COGO points, its current-space entities and the database record the
 * repository reads and writes. The adjustment, levelling and traverse engines are also called
 * directly with hand-built inputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using _valmeTia;
using _valmeTia.RasatModulu.AgDengeleme.Core;
using _valmeTia.RasatModulu.AgDengeleme.UI;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.UI;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace valmeTia.Tests
{
    /// <summary>
    /// The xUnit collection makes these tests run one after another rather than in parallel, which
    /// they need because they share the host's drawing; that is why several tests erase COGO points
    /// first and the storage test saves a readable record again at its end.
    /// </summary>
    [Collection("host")]
    public class SurveyTests
    {

        // A 4-point network (X north, Y east); A and B are known, C and D are found by the adjustment.
        private static readonly Dictionary<string, double[]> Truth = new Dictionary<string, double[]>
        {
            { "A", new[] { 1000.0, 1000.0 } }, { "B", new[] { 1000.0, 1500.0 } },
            { "C", new[] { 1400.0, 1300.0 } }, { "D", new[] { 1350.0, 900.0 } }
        };

        /// <summary>
        /// Grid bearing in gon from one Truth point to another, clockwise from north: Atan2 takes
        /// the east difference first and the north difference second. A to B (0 north, +500 east)
        /// gives 100; A to C (+400 north, +300 east) gives about 40.9666.
        /// </summary>
        private static double Azimuth(string from, string to)
        {
            double a = Math.Atan2(Truth[to][1] - Truth[from][1], Truth[to][0] - Truth[from][0]) * 200.0 / Math.PI;
            // Atan2 scaled to gon lies in -200..200, so adding 400 to negatives keeps bearings in
            // 0..400: C to A comes out at about -159.03 and becomes 240.97.
            return a < 0 ? a + 400 : a;
        }

        /// <summary>A Leica YDE file: each station line (0 0 0 instrument height), then Hz, zenith, slope distance, prism height per target.</summary>
        internal static string WriteNetworkYde(string folder)
        {
            // Builds the file line by line; the values the first test asserts trace back to Truth
            // through the orientation and noise added below.
            var text = new StringBuilder();
            // k numbers the stations from 1 and drives both the circle orientation and the noise,
            // so each station's readings differ in a repeatable way.
            int k = 0;
            foreach (string station in new[] { "A", "B", "C", "D" })
            {
                text.AppendLine(station + " 0 0 0 1.550");
                // Pre-increment makes k 1 for A, so the orientations are 31.7, 63.4, 95.1 and
                // 126.8 gon; they shift each station's circle zero, and only reducing to the first
                // target gives back true angles.
                double orientation = 31.7 * (++k);
                // Each station sights the other three points in the order the Truth dictionary
                // enumerates them; the first target is the one directions are reduced to, which
                // the first test expects to be B for station A.
                foreach (string target in Truth.Keys.Where(x => x != station))
                {
                    // Repeatable noise of -0.0004 to +0.0004 gon; target[0] is the name's first
                    // char, used by its code. For A (k 1) sighting C: (7 + 67) % 5 = 4, so +0.0004
                    // gon; sighting B: (7 + 66) % 5 = 3, so +0.0002.
                    double noise = ((k * 7 + target[0]) % 5 - 2) * 0.0002;
                    // The circle reading is the true azimuth less the orientation plus noise; A to
                    // C is 40.9666 - 31.7 + 0.0004.
                    double hz = Azimuth(station, target) - orientation + noise;
                    // C#'s % keeps the sign of the left operand, so adding 400 before a second %
                    // folds negative readings into 0..400: -10 becomes 390.
                    hz = (hz % 400 + 400) % 400;
                    double dx = Truth[target][0] - Truth[station][0], dy = Truth[target][1] - Truth[station][1];
                    // Distance noise is five times the angle noise in metres, at most 2 mm; A to C
                    // is written as 500.0020 m, the value the hub later shows.
                    double distance = Math.Sqrt(dx * dx + dy * dy) + noise * 5;
                    // The zenith is fixed at 100 gon, a level sight, so the slope distance is also
                    // the horizontal one; the invariant culture keeps a decimal point whatever the
                    // machine's locale.
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00000} 100.00000 {2:0.0000} 1.600", target, hz, distance));
                }
            }
            Directory.CreateDirectory(folder);
            // The name carries the date the first test expects on every imported period; no date
            // appears inside the file itself.
            string path = Path.Combine(folder, "Ag 06.04.26.yde");
            File.WriteAllText(path, text.ToString());
            return path;
        }

        private static string NewFolder()
        {
            // A new, uniquely named folder under the temp path on each call, so tests do not share
            // files; it is not created here and nothing removes it.
            return Path.Combine(Path.GetTempPath(), "partC." + Guid.NewGuid().ToString("N"));
        }

        private static T Field<T>(object owner, string name)
        {
            // Reads a non-public instance field by reflection, such as a form's last result or row
            // list; the field must be declared on the runtime type itself, and a missing name
            // makes GetField return null.
            return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        private static IEnumerable<Autodesk.AutoCAD.DatabaseServices.Entity> ModelSpace()
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            // CurrentSpaceId is the space in use, so the entities listed are model space only
            // while it is current; tests read tables, lines and layers from here.
            var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            // Entities are opened lazily, one per step, so Last or Single opens every entity in
            // the space before returning.
            foreach (ObjectId id in ms) yield return (Autodesk.AutoCAD.DatabaseServices.Entity)id.GetObject(OpenMode.ForRead);
        }

        /// <summary>The network file imported through the hub, with A and B as control points.</summary>
        private static RasatDatabase NetworkDatabase()
        {
            var db = new RasatDatabase();
            // The hub gets no repository, so the import only fills db; the file is written fresh
            // by WriteNetworkYde.
            RasatImportResult import = new RasatYonetimForm(db, null).ImportFile(WriteNetworkYde(NewFolder()), "Test");
            // Stops here so the adjustment tests never run on a partial import.
            Assert.Empty(import.Errors);
            // A and B join with their Truth coordinates as Control points; C and D get no entry
            // and are left to the adjustment.
            db.ControlPoints.Add(new RasatControlPoint { Id = 1, Name = "A", X = 1000, Y = 1000, PointKind = RasatCoordinatePointKind.Control });
            db.ControlPoints.Add(new RasatControlPoint { Id = 2, Name = "B", X = 1000, Y = 1500, PointKind = RasatCoordinatePointKind.Control });
            return db;
        }

        [Fact]
        public void HubImportsAFileIntoSetsPeriodsMeasurementsAuditsAndSummaries()
        {
            var db = new RasatDatabase();
            var hub = new RasatYonetimForm(db, null);
            RasatImportResult import = hub.ImportFile(WriteNetworkYde(NewFolder()), "Test");
            Assert.Empty(import.Errors);
            // One set per station line, named after the station.
            Assert.Equal(new[] { "A", "B", "C", "D" }, db.Sets.Select(x => x.Name).OrderBy(x => x).ToArray());
            Assert.Equal(4, db.Periods.Count(x => x.Date == new DateTime(2026, 4, 6)));
            // Twelve readings: four stations with three targets each.
            Assert.Equal(12, db.Measurements.Count);
            Assert.Equal(4, db.ImportAudits.Count);
            Assert.All(db.ImportAudits, x => Assert.Equal(4, x.Rows.Count));
            // Directions are reduced to the set's first target; distances are horizontal.
            RasatSummary ac = db.Summaries.Single(x => x.DN == "A" && x.BN == "C");
            // Traced through WriteNetworkYde: A to C reads 40.9666 - 31.7 + 0.0004 and A to B
            // reads 100 - 31.7 + 0.0002, so the reduced direction is 340.9668, within three
            // decimals of the noise-free 340.9666.
            Assert.Equal((Azimuth("A", "C") - Azimuth("A", "B") + 400) % 400, ac.OrtalamaYA.Value, 3);
            // The horizontal A to C side is the true 500 m; the 2 mm noise lies inside two
            // decimals.
            Assert.Equal(500.0, ac.NihaiOrtalamaYM.Value, 2);
            // A single reading per target is marked for checking.
            Assert.Equal(RasatStatus.Kontrol, ac.Status);
            // The first target itself reduces to exactly 0.
            Assert.Single(db.Summaries, x => x.DN == "A" && x.BN == "B" && x.OrtalamaYA == 0);

            // A path in a folder that was never created: the import reports errors in its result
            // rather than throwing.
            Assert.NotEmpty(hub.ImportFile(Path.Combine(NewFolder(), "none.yde"), "Test").Errors);
        }

        [Fact]
        public void HubImportsThroughItsButtonIgnoresAReadingOpensTheAdjustmentAndSaves()
        {
            var db = new RasatDatabase();
            // With the SQLite cache off the repository works on the drawing alone, so the later
            // Load reads what Kaydet wrote.
            var repository = new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false });
            var hub = new RasatYonetimForm(db, repository);
            // Shown modeless so HostSession.Type can drive its controls while it stays open.
            StandIn.FormDriver.ShowModeless(hub);
            // Names the site, imports the file through the open dialog whose ComboBox#1 takes the
            // path, switches the view mode, picks grid row 1, ignores it and dumps the grid rows
            // into the output.
            string output = HostSession.Type("set txtSiteName Saha", "click Dosya İçe Aktar", "set ComboBox#1 " + WriteNetworkYde(NewFolder()), "click Open", "OK",
                "select cmbViewMode 1", "select dgvMeasurements 1", "click Yoksay / Geri Al", "rows dgvMeasurements");
            // The A to C row shows 340.9668 and 500.0020, the direction and distance traced in
            // WriteNetworkYde, in parentheses.
            Assert.Contains("| A | C | (340.9668) | (500.0020) |", output);
            Assert.Contains("Ag 06.04.26.yde: 4 set, 4 periyot, 12 yeni ölçü", output);
            // The site name typed before the import is carried onto the sets it creates.
            Assert.Equal("Saha", db.Sets[0].SiteName);
            // The import keeps each row's note in an override; the button sets Ignore on the chosen reading's YA and YM.
            RasatOverride ignored = db.Overrides.Single(x => x.ValueKind == RasatValueKind.YA && x.Ignore);
            Assert.Single(db.Overrides, x => x.ValueKind == RasatValueKind.YM && x.Ignore);
            // The summary of the ignored reading's set and point counts one ignored YA.
            Assert.Equal(1, db.Summaries.Single(x => x.SetId == ignored.SetId && x.PointId == ignored.PointId).IgnoreYA);

            // The adjustment button must open AgDengelemeFormu; Kaydet then writes the database to
            // the drawing.
            output = HostSession.Type("click Ağ Dengeleme", "close", "click Kaydet", "close");
            Assert.Contains("AgDengelemeFormu", output);
            // A new repository, not the hub's, loads four sets back, showing the save reached the
            // drawing.
            Assert.Equal(4, new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false }).Load().Sets.Count);
        }

        [Fact]
        public void ControlPointEditorAddsFixedPointsToTheDrawingAndSavesTheList()
        {
            RasatDatabase db = NetworkDatabase();
            // Erases every COGO point left in the shared drawing, so the add count below is
            // exactly the two control points.
            foreach (ObjectId id in CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().ToList()) id.GetObject(OpenMode.ForWrite).Erase();
            var form = new AgDengelemeFormu(db, db.Sets[0].Id);
            StandIn.FormDriver.ShowModeless(form);
            // Opens the fixed and approximate points page, adds the fixed points to the drawing,
            // confirms, saves and closes.
            string output = HostSession.Type("click Sabit-Yaklaşık Noktalar", "click Sabit Noktaları Çizime Ekle", "OK", "click Kaydet", "close");
            Assert.Contains("Çizime eklenen COGO noktası: 2", output);
            var points = CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().Select(id => (CogoPoint)id.GetObject(OpenMode.ForRead)).ToList();
            CogoPoint b = points.Single(p => p.RawDescription == "B");
            // X is north and Y east in the database, so B (X 1000, Y 1500) lands at drawing x
            // 1500, y 1000.
            Assert.Equal(new Point3d(1500, 1000, 0), b.Location);
            var styles = CivilApplication.ActiveDocument.Styles.LabelStyles.PointLabelStyles.LabelStyles;
            Assert.Equal(styles["1E1_Nokta_Adı"], b.LabelStyleId);
            // Reloaded from the drawing to show that Kaydet stored the control list.
            var stored = new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false }).Load();
            Assert.Equal(new[] { "A", "B" }, stored.ControlPoints.Select(x => x.Name).OrderBy(x => x).ToArray());

            // A second run finds both points in place and adds nothing.
            RasatCogoPointAddResultCheck(db);
        }

        /// <summary>
        /// Runs the COGO service directly against points already in the drawing: once with a
        /// repeated A, once with A moved 0.5 m, once with updating allowed; the last call moves
        /// point A in the shared drawing.
        /// </summary>
        private static void RasatCogoPointAddResultCheck(RasatDatabase db)
        {
            var inputs = db.ControlPoints.Select(x => new _valmeTia.RasatModulu.Services.RasatCogoPointInput { Name = x.Name, RawDescription = x.Name, X = x.X, Y = x.Y }).ToList();
            // A second A, 0.5 m from the first; it is counted once as a duplicate input and adds
            // no point.
            inputs.Add(new _valmeTia.RasatModulu.Services.RasatCogoPointInput { Name = "A", RawDescription = "A", X = 1000.5, Y = 1000 });
            var result = new _valmeTia.RasatModulu.Services.RasatCogoPointService().AddOrUpdate(inputs, new _valmeTia.RasatModulu.Services.RasatCogoPointAddOptions());
            Assert.Equal(0, result.AddedCount);
            Assert.Equal(2, result.ExistingCount);
            Assert.Equal(1, result.DuplicateInputCount);
            // Drops the duplicate and shifts the remaining A by 0.5 m in X, so it no longer
            // matches the point in the drawing.
            inputs.RemoveAt(2);
            inputs[0].X += 0.5;
            result = new _valmeTia.RasatModulu.Services.RasatCogoPointService().AddOrUpdate(inputs, new _valmeTia.RasatModulu.Services.RasatCogoPointAddOptions());
            // Without UpdateExistingCoordinates a moved point is reported as a conflict and left
            // as it is.
            Assert.Equal(1, result.ConflictCount);
            result = new _valmeTia.RasatModulu.Services.RasatCogoPointService().AddOrUpdate(inputs, new _valmeTia.RasatModulu.Services.RasatCogoPointAddOptions { UpdateExistingCoordinates = true });
            // With it, the same point is updated instead.
            Assert.Equal(1, result.UpdatedCount);
        }

        [Fact]
        public void ControlPointEditorKeepsTheInactivePointsItDoesNotShow()
        {
            RasatDatabase db = NetworkDatabase();
            // E is inactive; saving from the editor must still leave it in db.ControlPoints.
            db.ControlPoints.Add(new RasatControlPoint { Id = 3, Name = "E", X = 1200, Y = 1200, PointKind = RasatCoordinatePointKind.Control, IsActive = false });
            StandIn.FormDriver.ShowModeless(new AgDengelemeFormu(db, db.Sets[0].Id));
            HostSession.Type("click Sabit-Yaklaşık Noktalar", "click Kaydet", "close");
            Assert.Contains(db.ControlPoints, x => x.Name == "E" && !x.IsActive);
        }

        [Fact]
        public void BothFacesOfARoundAreReducedToOneDirectionPerTarget()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Set 08.04.26.yde");
            // One ABBA round: T1 and T2 in face I, then T2 and T1 in face II (Hz + 200, zenith 400 - z).
            File.WriteAllLines(path, new[] {
                "S 0 0 0 1.500",
                "T1 10.0000 99.0000 120.000 1.600",
                "T2 110.0010 101.0000 80.002 1.600",
                "T2 310.0006 299.0000 80.004 1.600",
                "T1 210.0002 301.0000 120.002 1.600" });
            var db = new RasatDatabase();
            // An empty site name is accepted.
            RasatImportResult import = new RasatYonetimForm(db, null).ImportFile(path, "");
            Assert.Empty(import.Errors);
            // Four readings of two targets in two faces collapse to two measurements, one per
            // target.
            Assert.Equal(2, db.Measurements.Count);
            RasatSummary t2 = db.Summaries.Single(x => x.BN == "T2");
            // Face II readings lose 200 gon: T1 averages (10.0000 + 10.0002) / 2 = 10.0001, T2
            // (110.0010 + 110.0006) / 2 = 110.0008, so T2 reduced to T1 is 100.0007.
            Assert.Equal(100.0007, t2.OrtalamaYA.Value, 4);
            // SN is T1, the round's first target.
            Assert.Equal("T1", t2.SN);
            Assert.Equal(80.003 * Math.Sin(101.0 * Math.PI / 200), t2.OrtalamaYM.Value, 3);
        }

        [Fact]
        public void TrimbleRoundsReportIsImportedWithItsStationSetup()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Rapor 09.04.26.htm");
            // A minimal report: station name and instrument height in a header table, then an
            // averaged table whose T3 row uses decimal commas.
            File.WriteAllText(path, "<html><body><p>Trimble ISO Rounds Report</p>" +
                "<p><font size=\"3\"><b>Instrument Station</b></font></p>" +
                "<table><tr><th>Station</th><td>S1</td></tr><tr><th>Instrument Height</th><td>1.550 m</td></tr></table>" +
                "<p><b>4. Averaged Data Sets</b></p><table>" +
                "<tr><th>Point Name</th><th>Code</th><th>HA</th><th>VA</th><th>SD</th></tr>" +
                "<tr><td>T1</td><td></td><td>0.0000</td><td>99.5000</td><td>150.000</td></tr>" +
                "<tr><td>T2</td><td></td><td>123.4567</td><td>100.5000</td><td>200.000</td></tr>" +
                "<tr><td>T3</td><td></td><td>200,5000</td><td>100,0000</td><td>100,000</td></tr>" +
                "</table></body></html>");
            var db = new RasatDatabase();
            RasatImportResult import = new RasatYonetimForm(db, null).ImportFile(path, "Saha");
            Assert.Empty(import.Errors);
            // The set takes the station name from the report, not from the file name.
            Assert.Equal("S1", db.Sets.Single().Name);
            Assert.Equal(new DateTime(2026, 4, 9), db.Periods.Single().Date);
            RasatSummary t2 = db.Summaries.Single(x => x.BN == "T2");
            Assert.Equal(123.4567, t2.OrtalamaYA.Value, 4);
            // 200 m slope at zenith 100.5 gon gives about 199.994 m horizontal.
            Assert.Equal(Math.Round(200.0 * Math.Sin(100.5 * Math.PI / 200), 3), t2.OrtalamaYM.Value, 3);
            // T3 is a level sight, so its horizontal distance equals the 100 m slope once the
            // commas are read as decimal points.
            Assert.Equal(100.0, db.Summaries.Single(x => x.BN == "T3").OrtalamaYM.Value, 3); // a decimal comma
            RasatImportAudit audit = db.ImportAudits.Single();
            Assert.Equal("Trimble HTML", audit.FormatName);
            // The "1.550 m" cell is read into the station setup without its unit.
            Assert.Equal(1.55, audit.TrimbleStationSetups.Single().InstrumentHeight.Value, 6);
            // The audit carries the zenith angles on to the trigonometric levelling.
            var sessions = new _valmeTia.RasatModulu.TrigNivelman.RasatVerticalSessionSummaryService().BuildSessionSummaries(db, new[] { audit.SetId }, null);
            // The vertical session service, given only this set's Id, takes T2's zenith from the
            // audit.
            Assert.Equal(100.5, sessions.Single(x => x.ToPoint == "T2").MeanZenithAngleGon.Value, 6);
        }

        [Fact]
        public void TrimbleJobXmlRoundIsReducedFromItsTwoFaces()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "is.jxl");
            // Circle readings are in degrees; face II is 180° round and the zenith 360° - z.
            Func<string, string, string, string, string> point = (name, hz, v, face) =>
                "<PointRecord ID=\"" + name + face + "\"><Name>" + name + "</Name><StationID>s1</StationID><Circle><HorizontalCircle>" + hz +
                "</HorizontalCircle><VerticalCircle>" + v + "</VerticalCircle><EDMDistance>150.0</EDMDistance><Face>" + face + "</Face></Circle></PointRecord>";
            // The job's TimeStamp attribute gives the period date; a station with its theodolite
            // height, one round in two faces, then the end record and a later shot.
            File.WriteAllText(path, "<?xml version=\"1.0\"?><JOBFile jobName=\"Is\" product=\"Trimble Access\" version=\"6.0\" TimeStamp=\"2026-04-10T09:00:00\"><FieldBook>" +
                "<StationRecord ID=\"s1\"><StationName>S1</StationName><TheodoliteHeight>1.55</TheodoliteHeight></StationRecord>" +
                "<StartRoundRecord ID=\"r1\"><Round>1</Round></StartRoundRecord>" +
                point("T1", "9.0", "89.55", "Face1") + point("T2", "99.0", "89.55", "Face1") +
                point("T2", "279.0", "270.45", "Face2") + point("T1", "189.0", "270.45", "Face2") +
                // A side shot after the round ends belongs to no set.
                "<EndRoundRecord ID=\"e1\"/>" + point("T2", "100.0", "89.55", "Face1") + "</FieldBook></JOBFile>");
            var db = new RasatDatabase();
            RasatImportResult import = new RasatYonetimForm(db, null).ImportFile(path, "Saha");
            Assert.Empty(import.Errors);
            Assert.Equal(new DateTime(2026, 4, 10), db.Periods.Single().Date);
            RasatSummary t2 = db.Summaries.Single(x => x.BN == "T2");
            // Degrees become gon by 400/360: T1 at 9° and 189° - 180° gives 10 gon, T2 at 99° and
            // 279° - 180° gives 110 gon, so T2 reduced to T1 is 100. Averaging in the later 100°
            // shot would break this.
            Assert.Equal(100.0, t2.OrtalamaYA.Value, 4);
            // 89.55° is 99.5 gon; the 150 m slope is reduced by its sine.
            Assert.Equal(150.0 * Math.Sin(99.5 * Math.PI / 200), t2.OrtalamaYM.Value, 3);
            RasatImportAuditRow row = db.ImportAudits.Single().Rows.Single(x => x.Target == "T2");
            Assert.Equal("Trimble JXL", db.ImportAudits.Single().FormatName);
            Assert.Equal(99.5, double.Parse(row.VAFace1, CultureInfo.InvariantCulture), 4);
            Assert.Equal(300.5, double.Parse(row.VAFace2, CultureInfo.InvariantCulture), 4);
        }

        [Fact]
        public void AdjustmentFormAdjustsTheImportedNetworkToTheTrueCoordinates()
        {
            RasatDatabase db = NetworkDatabase();
            var form = new AgDengelemeFormu(db, db.Sets[0].Id);
            StandIn.FormDriver.ShowModeless(form);
            // Selects all sets, builds the network from their readings, completes the approximate
            // coordinates with a confirmation and adjusts.
            string output = HostSession.Type("click Tümünü Seç", "click Rasattan Ağı Oluştur", "click Yaklaşık Koord. Tamamla", "OK", "click Dengele");
            Assert.Contains("C: A noktasından doğrultu ve mesafe ile hesaplandı.", output);
            // Reads the form's _result by reflection.
            var result = Field<AgDengelemeSonucu>(form, "_result");
            Assert.True(result.Basarili, result.HataMesaji);
            Assert.Equal(AgDengelemeModu.Zorlamali, result.UygulananMod);
            // 16 fits 24 observations (12 directions, 12 distances) less 8 unknowns: the
            // coordinates of C and D and one orientation per station.
            Assert.Equal(16, result.SerbestlikDerecesi);
            Assert.True(result.GlobalTest.Gecti);
            foreach (string name in new[] { "C", "D" })
            {
                AgNoktaSonucu p = result.Noktalar.Single(x => x.Ad == name);
                // Within 1 cm of Truth despite the written noise.
                Assert.InRange(p.DengeliX, Truth[name][0] - 0.01, Truth[name][0] + 0.01);
                Assert.InRange(p.DengeliY, Truth[name][1] - 0.01, Truth[name][1] + 0.01);
                // The error ellipse is nonzero but small: between 0.2 mm and 1 cm.
                Assert.InRange(p.ElipsBuyukYariEksen, 0.0002, 0.01);
            }
            // A is fixed, so its sigma is exactly zero.
            Assert.Equal(0.0, result.Noktalar.Single(x => x.Ad == "A").SigmaX);

            // The last result is kept in the drawing and comes back with "Son Hesap".
            HostSession.Type("close");
            // A new form on the same db and the same drawing.
            var again = new AgDengelemeFormu(db, db.Sets[0].Id);
            StandIn.FormDriver.ShowModeless(again);
            HostSession.Type("click Son Hesap");
            // The same X to nine decimals, so the stored result comes back unchanged.
            Assert.Equal(result.Noktalar.Single(x => x.Ad == "C").DengeliX, Field<AgDengelemeSonucu>(again, "_result").Noktalar.Single(x => x.Ad == "C").DengeliX, 9);
            HostSession.Type("close");
        }

        [Fact]
        public void AdjustmentOutputsReportCogoPointsTableAndDrawing()
        {
            RasatDatabase db = NetworkDatabase();
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            // Erases all COGO points, so the added count is exactly the four adjusted points.
            foreach (ObjectId id in CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().ToList()) id.GetObject(OpenMode.ForWrite).Erase();
            var form = new AgDengelemeFormu(db, db.Sets[0].Id);
            StandIn.FormDriver.ShowModeless(form);
            // Adjusts as before, then saves the text report and the model, adds the adjusted COGO
            // points, inserts the coordinate table at 50,50 and clears and redraws the network.
            string output = HostSession.Type("click Tümünü Seç", "click Rasattan Ağı Oluştur", "click Yaklaşık Koord. Tamamla", "OK", "click Dengele",
                "click Raporu Kaydet", "set ComboBox#1 " + Path.Combine(folder, "rapor.txt"), "click Save", "OK",
                "click Matematiksel Model", "set ComboBox#1 " + Path.Combine(folder, "model.xml"), "click Save", "No",
                "click Dengeli Noktaları Ekle", "OK", "Yes", "OK",
                "click Dengeli Koord. Tablosu", "50,50",
                "click Çizime Aktar", "click Temizle ve Çiz", "close");
            Assert.Contains("Global model testi geçti.", File.ReadAllText(Path.Combine(folder, "rapor.txt")));
            string model = File.ReadAllText(Path.Combine(folder, "model.xml"));
            // The model is SpreadsheetML with a dX(C) [m] heading.
            Assert.Contains("urn:schemas-microsoft-com:office:spreadsheet", model);
            Assert.Contains("dX(C) [m]", model);

            // All four network points are added as new, single points.
            Assert.Contains("Yeni ve tekil olarak eklenen: 4", output);
            var c = CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().Select(id => (CogoPoint)id.GetObject(OpenMode.ForRead)).Single(p => p.RawDescription == "C (adjusted)");
            // Easting is the database Y and Northing the X, so C (X 1400, Y 1300) comes out 1300
            // east, 1400 north.
            Assert.Equal(1300.0, c.Easting, 1);
            Assert.Equal(1400.0, c.Northing, 1);
            // The adjusted points were taken into the control list as fixed points.
            Assert.Equal(RasatCoordinatePointKind.Control, db.ControlPoints.Single(x => x.Name == "C").PointKind);

            // The last table in the current space is the one just inserted.
            Table table = ModelSpace().OfType<Table>().Last();
            Assert.Equal("C", table.Cells[4, 0].TextString);
            // The table sits at the picked point 50,50.
            Assert.Equal(new Point3d(50, 50, 0), table.Position);
            Assert.Contains("Ağ dengeleme çizimi tamamlandı. 4 nokta işlendi.", output);
            // The drawing step puts its entities on layers prefixed 1E1_AG_.
            Assert.Contains(ModelSpace(), e => e.Layer.StartsWith("1E1_AG_"));
        }

        [Fact]
        public void AdjustmentEngineSolvesAFreeNetworkAndRefusesAnInvalidOne()
        {
            RasatDatabase db = NetworkDatabase();
            // All four points become approximate, each 5 cm north of and 5 cm west of Truth, so
            // nothing is fixed.
            db.ControlPoints.Clear();
            foreach (var pair in Truth)
                db.ControlPoints.Add(new RasatControlPoint { Name = pair.Key, X = pair.Value[0] + 0.05, Y = pair.Value[1] - 0.05, PointKind = RasatCoordinatePointKind.Approximate });
            // Builds the engine's project straight from the database and every set, with default
            // transfer settings and no form.
            AgDengelemeProjesi project = new _valmeTia.RasatModulu.AgDengeleme.Integration.RasatAgDengelemeAdapter()
                .ProjeOlustur(db, db.Sets.Select(x => x.Id).ToList(), new _valmeTia.RasatModulu.AgDengeleme.Integration.RasatAgAktarimAyarlari());
            AgDengelemeSonucu free = new AgDengelemeMotoru().Dengele(project);
            Assert.True(free.Basarili, free.HataMesaji);
            Assert.Equal(AgDengelemeModu.SerbestTumIzMinimum, free.UygulananMod);
            // With distances fixing the scale, two shifts and one rotation are left undetermined:
            // a datum defect of 3.
            Assert.Equal(3, free.DatumDefekti);
            // A free network keeps its shape: the adjusted side A-C is the true one.
            AgNoktaSonucu a = free.Noktalar.Single(x => x.Ad == "A"), c = free.Noktalar.Single(x => x.Ad == "C");
            Assert.Equal(500.0, Math.Sqrt(Math.Pow(c.DengeliX - a.DengeliX, 2) + Math.Pow(c.DengeliY - a.DengeliY, 2)), 2);

            // A NaN approximate X for D makes the same project fail; the engine reports it by
            // message code and point rather than throwing.
            project.Noktalar.Single(x => x.Ad == "D").X = double.NaN;
            AgDengelemeSonucu refused = new AgDengelemeMotoru().Dengele(project);
            Assert.False(refused.Basarili);
            Assert.Contains(refused.Mesajlar, m => m.Kod == "YAKLASIK_KOORDINAT_YOK" && m.IlgiliNokta == "D");

            // A and B fixed, C found by three distances: one to spare when fixed, none when freed for the pre-scan.
            var small = new AgDengelemeProjesi();
            foreach (var p in new[] { Tuple.Create("A", AgNoktaDurumu.XYSabit), Tuple.Create("B", AgNoktaDurumu.XYSabit), Tuple.Create("C", AgNoktaDurumu.Serbest) })
                small.Noktalar.Add(new AgNoktasi { Ad = p.Item1, X = Truth[p.Item1][0] + (p.Item1 == "C" ? 0.05 : 0), Y = Truth[p.Item1][1], Durum = p.Item2 });
            // Exact distances from Truth with a 3 mm standard deviation: A-C 500, B-C about
            // 447.214, A-B 500.
            foreach (string[] d in new[] { new[] { "A", "C" }, new[] { "B", "C" }, new[] { "A", "B" } })
                small.Olculer.Add(new AgOlcusu { Id = d[0] + d[1], Tur = AgOlcuTuru.YatayMesafe, Durulan = d[0], Bakilan = d[1], StandartSapma = 0.003,
                    Deger = Math.Sqrt(Math.Pow(Truth[d[1]][0] - Truth[d[0]][0], 2) + Math.Pow(Truth[d[1]][1] - Truth[d[0]][1], 2)) });
            AgDengelemeSonucu constrained = new AgDengelemeMotoru().Dengele(small);
            Assert.True(constrained.Basarili, constrained.HataMesaji);
            // C, started 5 cm north, converges back to its true X within 1 mm.
            Assert.Equal(1400.0, constrained.Noktalar.Single(x => x.Ad == "C").DengeliX, 3);
        }

        [Fact]
        public void ChiSquareBoundsOfTheGlobalTestMatchTheTables()
        {
            // KiKareQuantile takes the probability first and the degrees of freedom second; each
            // value is checked to three decimals.
            Assert.Equal(18.307, _valmeTia.RasatModulu.AgDengeleme.Core.AgIstatistik.KiKareQuantile(0.95, 10), 3);
            Assert.Equal(6.908, _valmeTia.RasatModulu.AgDengeleme.Core.AgIstatistik.KiKareQuantile(0.025, 16), 3);
            Assert.Equal(3.841, _valmeTia.RasatModulu.AgDengeleme.Core.AgIstatistik.KiKareQuantile(0.95, 1), 3);
        }

        // Heights for the trigonometric levelling: A and B are benchmarks, P1 is found.
        private static readonly Dictionary<string, double[]> Levels = new Dictionary<string, double[]>
        {
            { "A", new[] { 4000.0, 500000.0, 100.000 } }, { "P1", new[] { 4100.0, 500000.0, 102.500 } }, { "B", new[] { 4200.0, 500050.0, 101.000 } }
        };

        /// <summary>Reciprocal zenith observations along A-P1-B (instrument 1.55 m, prism 1.60 m), no curvature.</summary>
        private static string WriteLevellingYde(string folder)
        {
            var text = new StringBuilder();
            // Three station lines: A sights P1, P1 sights A and B, B sights P1, so A-P1 and P1-B
            // are each observed from both ends.
            var legs = new[] { new[] { "A", "P1" }, new[] { "P1", "A", "B" }, new[] { "B", "P1" } };
            foreach (string[] leg in legs)
            {
                string station = leg[0];
                text.AppendLine(station + " 0 0 0 1.550");
                foreach (string target in leg.Skip(1))
                {
                    double dx = Levels[target][0] - Levels[station][0], dy = Levels[target][1] - Levels[station][1];
                    double horizontal = Math.Sqrt(dx * dx + dy * dy);
                    // Height of the prism above the instrument: target height less station height,
                    // less the 1.55 m instrument, plus the 1.60 m prism; A to P1 gives 2.5 + 0.05
                    // = 2.55 m.
                    double dh = Levels[target][2] - Levels[station][2] - 1.55 + 1.60;
                    // Zenith measured from the vertical: A to P1 is Atan2(100, 2.55), about 98.38
                    // gon.
                    double zenith = Math.Atan2(horizontal, dh) * 200.0 / Math.PI;
                    // Slope distance along the sight, about 100.0325 m for A to P1.
                    double slope = Math.Sqrt(horizontal * horizontal + dh * dh);
                    // 400 is added so the % below maps the bearing into 0..400; A to P1, due
                    // north, gives 0.
                    double hz = Math.Atan2(dy, dx) * 200.0 / Math.PI + 400.0;
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.000000} {2:0.0000000} {3:0.00000} 1.600", target, hz % 400.0, zenith, slope));
                }
            }
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Niv 07.04.26.yde");
            File.WriteAllText(path, text.ToString());
            return path;
        }

        /// <summary>The levelling observations imported through the hub, A and B as benchmarks, and the chain A-P1-B.</summary>
        internal static RasatDatabase LevellingDatabase()
        {
            var db = new RasatDatabase();
            new RasatYonetimForm(db, null).ImportFile(WriteLevellingYde(NewFolder()), "Niv");
            // A and B become benchmarks at 100 and 101 m.
            db.ControlPoints.Add(new RasatControlPoint { Id = 1, Name = "A", X = 4000, Y = 500000, Z = 100.0, PointKind = RasatCoordinatePointKind.Control });
            db.ControlPoints.Add(new RasatControlPoint { Id = 2, Name = "B", X = 4200, Y = 500050, Z = 101.0, PointKind = RasatCoordinatePointKind.Control });
            RasatSet a = db.Sets.Single(x => x.Name == "A"), p1 = db.Sets.Single(x => x.Name == "P1");
            // The default chain A-B is stored on set A; each item takes one leg's reading from its
            // own set, A to P1 from set A and P1 to B from set P1.
            var chain = new RasatPoligonChainDefinition { Id = 1, SetId = a.Id, PoligonAktarTipi = 1, Name = "A-B", IsDefault = true };
            chain.Items.Add(new RasatPoligonChainItem { OrderNo = 1, SourceSetId = a.Id, PointId = a.Points.Single(x => x.BN == "P1").Id, DN = "A", BN = "P1" });
            chain.Items.Add(new RasatPoligonChainItem { OrderNo = 2, SourceSetId = p1.Id, PointId = p1.Points.Single(x => x.BN == "B").Id, DN = "P1", BN = "B" });
            db.PoligonChains.Add(chain);

            return db;
        }

        [Fact]
        public void TrigonometricLevellingCarriesTheBenchmarkHeightAndDistributesTheMisclosure()
        {
            RasatDatabase db = LevellingDatabase();
            // B is set 10 mm above the height the readings carry, making the misclosure spread
            // below.
            db.ControlPoints.Single(x => x.Name == "B").Z = 101.010;
            RasatSet a = db.Sets.Single(x => x.Name == "A");
            var repository = new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false });
            var form = new _valmeTia.RasatModulu.TrigNivelman.TrigonometrikNivelmanForm(db, a.Id, repository);
            StandIn.FormDriver.ShowModeless(form);
            string csv = Path.Combine(NewFolder(), "trig.csv");
            Directory.CreateDirectory(Path.GetDirectoryName(csv));
            // Imports and saves with only the start fixed, ticks the end benchmark connection,
            // imports and saves again, then exports CSV.
            string output = HostSession.Type("click Data Import", "click Kotları Kaydet", "OK", "check Bitiş sabit kot bağlantısı", "click Data Import", "click Kotları Kaydet", "OK",
                "click CSV Export", "set ComboBox#1 " + csv, "click Save", "OK");
            Assert.Contains("P1", File.ReadAllText(csv));
            Assert.Contains("Hesaplanan kot: 2", output);
            RasatTrigNivelmanElevation p1 = db.TrigNivelmanElevations.Single(x => x.PointName == "P1");
            // CalculatedElevation is carried from A alone: 100 + 2.5.
            Assert.Equal(102.500, p1.CalculatedElevation.Value, 3);
            // The 10 mm misclosure at B goes to the legs in proportion to their lengths (100 m and 111.8 m).
            Assert.Equal(RasatTrigNivelmanElevationKind.Adjusted, p1.ElevationKind);
            // 102.500 + 0.010 × 100 / 211.803, about 102.50472.
            Assert.Equal(102.500 + 0.010 * 100.0 / 211.803, p1.AdjustedElevation.Value, 4);
            // Settings: the misclosure split equally between the two legs.
            HostSession.Type("click Ayarlar", "select ComboBox#0 1", "click Tamam", "click Kotları Kaydet", "OK", "close");
            // With the equal split each leg takes 5 mm, so P1 is 102.505.
            Assert.Equal(102.505, db.TrigNivelmanElevations.Single(x => x.PointName == "P1").AdjustedElevation.Value, 4);
            // Saved into the drawing: a new repository reads it back.
            var stored = new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false }).Load();
            Assert.Contains(stored.TrigNivelmanElevations, x => x.PointName == "P1");
        }

        [Fact]
        public void ChainManagerBuildsAChainFromTheLegsOfTwoPaths()
        {
            RasatDatabase db = LevellingDatabase();
            // Removes the chain LevellingDatabase made, so the one built here is the only chain.
            db.PoligonChains.Clear();
            var repository = new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false });
            var form = new _valmeTia.RasatModulu.TrigNivelman.TrigonometrikNivelmanForm(db, db.Sets.Single(x => x.Name == "A").Id, repository);
            StandIn.FormDriver.ShowModeless(form);
            // Starts a new chain, appends row 0, switches ComboBox#0 to index 2, appends row 1,
            // saves it as A-P1-B and makes it the chain in use.
            HostSession.Type("click Zincir Yönetimi", "click Yeni Zincir", "select DataGridView#0 0", "click Sona Ekle", "select ComboBox#0 2",
                "select DataGridView#0 1", "click Sona Ekle", "click Zinciri Kaydet", "set TextBox#0 A-P1-B", "click Tamam", "click Seçili Zinciri Kullan", "close");
            RasatPoligonChainDefinition chain = db.PoligonChains.Single();
            Assert.Equal("A-P1-B", chain.Name);
            Assert.True(chain.IsDefault);
            Assert.Equal(new[] { "A-P1", "P1-B" }, chain.Items.OrderBy(x => x.OrderNo).Select(x => x.DN + "-" + x.BN).ToArray());
            // The P1-B leg keeps set P1 as its source, so the two legs come from two paths.
            Assert.Equal(db.Sets.Single(x => x.Name == "P1").Id, chain.Items.Single(x => x.DN == "P1").SourceSetId);
        }

        private static string WriteGsi(string folder)
        {
            // Two runs by the point names in the lines: BM1 through TP1 to BM2, then BM2 through
            // TP2 back to BM1.
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "niv.gsi");
            File.WriteAllLines(path, new[] {
                "*410001+0000000000000001",
                "110001+0000000000000BM1 32...8+0000000002000000 331.08+0000000000150000",
                "110002+0000000000000TP1 32...8+0000000002000000 332.08+0000000000090000",
                "110003+0000000000000TP1 32...8+0000000002500000 331.08+0000000000140000",
                "110004+0000000000000BM2 32...8+0000000002500000 332.08+0000000000087700",
                "110005+0000000000000BM2 83..08+0000000010112300",
                "*410002+0000000000000002",
                "110006+0000000000000BM2 32...8+0000000002200000 331.08+0000000000080000",
                "110007+0000000000000TP2 32...8+0000000002200000 332.08+0000000000120000",
                "110008+0000000000000TP2 32...8+0000000002300000 331.08+0000000000095000",
                "110009+0000000000000BM1 32...8+0000000002300000 332.08+0000000000167500",
                "110010+0000000000000BM1 83..08+0000000010000000" });
            return path;
        }

        [Fact]
        public void GsiLevellingPairsForwardAndReturnDistributesTheClosureAndWritesExcelAndTable()
        {
            var db = new RasatDatabase();
            // The benchmark heights are saved to the drawing before the form opens; the form is
            // built with no database.
            db.ControlPoints.Add(new RasatControlPoint { Id = 1, Name = "BM1", Z = 100.0 });
            db.ControlPoints.Add(new RasatControlPoint { Id = 2, Name = "BM2", Z = 101.120 });
            new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false }).Save(db);
            string folder = NewFolder();
            string gsi = WriteGsi(folder);
            var form = new NivelmanGsiForm();
            StandIn.FormDriver.ShowModeless(form);
            // Loads the GSI file, distributes the closure, writes the Excel XML and draws the
            // table at 10,10.
            string output = HostSession.Type("click Input (.GSI)", "set ComboBox#1 " + gsi, "click Open", "click Kot Hatasını Dağıt", "click Hata Dağıt", "OK",
                "click Output (Excel)", "set ComboBox#1 " + Path.Combine(folder, "niv.xml"), "click Save", "OK", "click Civil 3D'ye Çiz", "10,10");
            // The asserted numbers fit a closure on the mean of both runs: (1.123 + 1.125) / 2 =
            // 1.124, and 100 + 1.124 - 101.120 = +0.004 m.
            Assert.Contains("Kapanma hatası: +0.0040 m", output);
            // The forward and return runs are paired into one row.
            NivelmanOutputRow row = Field<System.ComponentModel.BindingList<NivelmanOutputRow>>(form, "rows").Single();
            Assert.Equal("BM1", row.FirstPoint);
            Assert.Equal(1.123, row.ForwardDeltaHeight.Value, 6);
            Assert.Equal(-1.125, row.ReturnDeltaHeight.Value, 6);
            Assert.Equal(90.0, row.ForwardDistance.Value, 6);
            // The correction undoes the closure: -0.004 m, bringing the end to 101.120.
            Assert.Equal(-0.004, row.DistributedCorrection.Value, 6);
            Assert.Equal(101.120, row.BalancedEndElevation.Value, 6);
            Assert.Contains("<ss:Data ss:Type=\"Number\">101.12</ss:Data>", File.ReadAllText(Path.Combine(folder, "niv.xml")));
            Table table = ModelSpace().OfType<Table>().Last();
            // Row 2, column 7 of the drawn table holds the balanced end height to four decimals.
            Assert.Equal("101.1200", table.Cells[2, 7].TextString);
            Assert.Equal("NİVELMAN GİDİŞ - DÖNÜŞ ÖZETİ", table.Cells[0, 0].TextString);

            // Clearing the corrections empties the same row objects in place.
            HostSession.Type("click Kot Hatasını Dağıt", "click Düzeltmeleri Temizle", "close");
            Assert.Null(row.DistributedCorrection);
            Assert.Null(row.BalancedEndElevation);
        }

        [Fact]
        public void LevellingAdjustmentSplitsTheClosureEquallyOrByDistanceAndRejectsABrokenRoute()
        {
            var rows = new List<NivelmanOutputRow>
            {
                new NivelmanOutputRow { FirstPoint = "BM1", SecondPoint = "P", ForwardDeltaHeight = 1.0, ForwardDistance = 100 },
                new NivelmanOutputRow { FirstPoint = "P", SecondPoint = "BM2", ForwardDeltaHeight = 0.5, ForwardDistance = 300 }
            };
            // Forward from 100 gives 101.5, 4 mm under 101.504; +0.004 goes by distance, 100 of
            // 400 m to the first leg, so 0.001 and an end of 101.001.
            NivelmanAdjustmentResult byDistance = NivelmanAdjustmentService.Apply(rows, false, 100.0, 101.504, NivelmanAdjustmentDistributionMethod.DistanceProportional);
            Assert.True(byDistance.Success, byDistance.Message);
            Assert.Equal(0.001, rows[0].DistributedCorrection.Value, 9);
            Assert.Equal(101.001, rows[0].BalancedEndElevation.Value, 9);
            // Equal per leg: 0.004 / 2 = 0.002 on each.
            NivelmanAdjustmentService.Apply(rows, false, 100.0, 101.504, NivelmanAdjustmentDistributionMethod.EqualPerLeg);
            Assert.Equal(0.002, rows[0].DistributedCorrection.Value, 9);
            // Run backwards from BM2 to BM1 the same misclosure comes out with the opposite sign.
            NivelmanAdjustmentResult reversed = NivelmanAdjustmentService.Apply(rows, true, 101.504, 100.0, NivelmanAdjustmentDistributionMethod.DistanceProportional);
            // Backwards, 101.504 - 1.5 = 100.004, 4 mm above BM1, so the closure is +0.004.
            Assert.Equal(0.004, reversed.ClosureError, 9);

            // The second row now starts at Q, so the legs no longer join and Apply reports
            // failure.
            rows[1].FirstPoint = "Q";
            Assert.False(NivelmanAdjustmentService.Apply(rows, false, 100.0, 101.504, NivelmanAdjustmentDistributionMethod.EqualPerLeg).Success);
        }

        [Fact]
        public void TrigChainImportTurnsTheChainLegsIntoLevellingRows()
        {
            // Stores the levelling database with its default chain in the drawing; the form is
            // built with no database.
            new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false }).Save(LevellingDatabase());
            var form = new NivelmanGsiForm();
            StandIn.FormDriver.ShowModeless(form);
            // The dialog's defaults: the saved chain A-P1-B, clear the table and import.
            string output = HostSession.Type("click Trig. Zincir Al", "click Zinciri Aktar", "OK", "close");
            List<NivelmanOutputRow> rows = Field<System.ComponentModel.BindingList<NivelmanOutputRow>>(form, "rows").ToList();
            Assert.Equal(new[] { "A-P1", "P1-B" }, rows.Select(x => x.FirstPoint + "-" + x.SecondPoint).ToArray());
            // A to P1: 102.5 - 100 = 2.5 m over 100 m.
            Assert.Equal(2.5, rows[0].ForwardDeltaHeight.Value, 3);
            Assert.Equal(100.0, rows[0].ForwardDistance.Value, 2);
            // P1 to B: 101 - 102.5 = -1.5 m.
            Assert.Equal(-1.5, rows[1].ForwardDeltaHeight.Value, 3);
            // Each leg takes the readings of its own path only, so the sights back from P1 and B are not paired in.
            Assert.Null(rows[0].ReturnDeltaHeight);
            Assert.Contains("A → P1 bağı yalnız tek yönlü ölçüyle aktarıldı.", output);
        }

        [Fact]
        public void StorageKeepsTheDatabaseInTheDrawingAndPrefersANewerCache()
        {
            var settings = new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = true };
            var db = new RasatDatabase();
            db.Sets.Add(new RasatSet { Id = 7, Name = "Kayıt" });
            // With the cache on, a save writes the drawing record and a SQLite file whose path
            // comes from the database GUID.
            new _valmeTia.RasatModulu.Storage.HybridRasatRepository(settings).Save(db);
            string cache = _valmeTia.RasatModulu.Storage.RasatStoragePathHelper.GetSqliteCachePath(db.Meta.DatabaseGuid);
            Assert.True(File.Exists(cache));

            RasatDatabase loaded = new _valmeTia.RasatModulu.Storage.HybridRasatRepository(settings).Load();
            Assert.Equal("Kayıt", loaded.Sets.Single().Name);
            // The GUID survives the round trip, so the cache path stays the same.
            Assert.Equal(db.Meta.DatabaseGuid, loaded.Meta.DatabaseGuid);

            // A cache written later (e.g. the drawing was closed unsaved) wins over the drawing's copy.
            loaded.Sets.Single().Name = "Önbellek";
            // A higher revision marks the cache copy as the newer one.
            loaded.Meta.Revision += 5;
            // Writes the cache only, not the drawing.
            _valmeTia.RasatModulu.Storage.SqliteRasatCacheRepository.CreateForDatabase(loaded).Save(loaded);
            Assert.Equal("Önbellek", new _valmeTia.RasatModulu.Storage.HybridRasatRepository(settings).Load().Sets.Single().Name);
            // With the cache off, the drawing's older copy is read.
            Assert.Equal("Kayıt", new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false }).Load().Sets.Single().Name);

            // A drawing record that cannot be decoded is reported, not read as an empty database that a save would write over.
            var drawing = Application.DocumentManager.MdiActiveDocument.Database;
            // Overwrites the stored record in the named objects dictionary inside a committed
            // transaction.
            using (var tr = drawing.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(drawing.NamedObjectsDictionaryId, OpenMode.ForRead);
                ((Xrecord)tr.GetObject(nod.GetAt("A7F3B20D_1E1_RASAT_DB_V1"), OpenMode.ForWrite)).Data =
                    new ResultBuffer(new TypedValue((int)DxfCode.Text, "1E1_RASAT_DB_BASE64_V1"), new TypedValue((int)DxfCode.Text, "kesik*"));
                tr.Commit();
            }
            // Load throws FormatException on the damaged record.
            Assert.Throws<FormatException>(() => new _valmeTia.RasatModulu.Storage.HybridRasatRepository(settings).Load());
            // Saves db again, putting a readable record back in the drawing the other tests share.
            new _valmeTia.RasatModulu.Storage.HybridRasatRepository(settings).Save(db);
        }

        [Fact]
        public void SummariesLeaveOutIgnoredReadingsAndApplyTheScalePolicy()
        {
            RasatDatabase db = _valmeTia.RasatModulu.Helpers.RasatTestDataFactory.CreateSampleDatabase();
            // Computes the sample's summaries before any check.
            RasatYonetimForm.RecalculateSummaries(db);
            // The sample ignores the 8th YA of set 1, point 4 (a +0.020 outlier).
            RasatSummary ignored = db.Summaries.Single(x => x.SetId == 1 && x.PointId == db.Sets[0].Points.Single(p => p.OrderNo == 4).Id);
            Assert.Equal(1, ignored.IgnoreYA);
            // FarkYA stays under 0.02 because the outlier is left out.
            Assert.True(ignored.FarkYA < 0.02);
            // The YM outlier of set 2, point 6 counts until the hub ignores that reading.
            RasatPointDefinition point = db.Sets[1].Points.Single(p => p.OrderNo == 6);
            Func<RasatSummary> summary = () => db.Summaries.Single(x => x.SetId == 2 && x.PointId == point.Id);
            Assert.True(summary().FarkYM >= 0.03);
            // The reading with the largest YM is the one ignored.
            RasatMeasurement outlier = db.Measurements.Where(x => x.SetId == 2 && x.PointId == point.Id).OrderByDescending(x => x.YM).First();
            // ToggleIgnore takes the set Id, the point Id and the reading's period; the next check
            // sees the change without another recalculation.
            new RasatYonetimForm(db, null).ToggleIgnore(2, point.Id, outlier.PeriodId);
            Assert.True(summary().FarkYM < 0.03);
            Assert.Equal(1, summary().IgnoreYM);

            // ForceManual makes the set use ManualYmScaleFactor.
            db.Sets[1].YmScalePolicy = RasatYmScalePolicy.ForceManual;
            db.Sets[1].ManualYmScaleFactor = 0.9996;
            RasatYonetimForm.RecalculateSummaries(db);
            // The mean YM times 0.9996 gives NihaiOrtalamaYM, to six decimals.
            Assert.Equal(summary().OrtalamaYM.Value * 0.9996, summary().NihaiOrtalamaYM.Value, 6);
        }

        [Fact]
        public void TraverseFormClosesTheTraverseOnTheEndPoint()
        {
            var form = new DayaliPoligonForm();
            StandIn.FormDriver.ShowModeless(form);
            // Start bearing 50 g at (1000, 1000); legs of 100 m turning to 50, 100 and 150 g; the second
            // leg is measured 2 cm long, so the traverse misses the end point by 2 cm in Y (east).
            // The bearings come from the known points behind the start (A) and beyond the end (D).
            double r = 100 / Math.Sqrt(2);
            // r = 100/√2 ≈ 70.71068. The back point is r south and r west of the start, giving 50
            // g; the fore point is r south and r east of the end, giving 150 g. Each angle is
            // added less 200: 50 + 200 - 200 = 50, then 100, then 150.
            HostSession.Type("set txtBackY " + (1000 - r).ToString(CultureInfo.InvariantCulture), "set txtBackX " + (1000 - r).ToString(CultureInfo.InvariantCulture),
                "set txtStartY 1000", "set txtStartX 1000", "set txtEndY 1241.42136", "set txtEndX 1000",
                "set txtForeY " + (1241.42136 + r).ToString(CultureInfo.InvariantCulture), "set txtForeX " + (1000 - r).ToString(CultureInfo.InvariantCulture),
                "cell dgvPoints 0 Name B", "cell dgvPoints 0 Angle 200", "cell dgvPoints 0 Distance 100",
                "cell dgvPoints 1 Name P1", "cell dgvPoints 1 Angle 250", "cell dgvPoints 1 Distance 100.02",
                "cell dgvPoints 2 Name P2", "cell dgvPoints 2 Angle 250", "cell dgvPoints 2 Distance 100",
                "click btnCompute");
            TraverseEngine engine = form.Engine;
            Assert.Equal(3, engine.Points.Count);
            Assert.Equal(50.0, engine.StartBearing, 5);
            Assert.Equal(150.0, engine.EndBearing, 5);
            Assert.Equal(0.0, Math.Min(engine.AngleMisclosure, 400 - engine.AngleMisclosure), 5);
            Assert.Equal(new[] { 50.0, 100.0, 150.0 }, engine.Points.Select(p => Math.Round(p.CorrectedBearing, 5)).ToArray());
            TraversePoint last = engine.Points[2];
            // The engine's X holds the value typed as Y (east): 1000 + 70.71068 + 100 + 70.71068 =
            // 1241.42136.
            Assert.Equal(1241.42136, last.X, 5);
            Assert.Equal(1000.0, last.Y, 5);
            // P1 unadjusted is 1000 + 70.71068 + 100.02; the 2 cm closure is spread by distance,
            // 200.02 of 300.02 m, so it loses about 0.01333 m.
            Assert.Equal(1170.71068 - 0.02 / 300.02 * 200.02 + 0.02, engine.Points[1].X, 4);
            Assert.Contains("Fx = ", Field<System.Windows.Forms.TextBox>(form, "txtReport").Text);
            // Misclosure = sum of the deltas - (end - start): the 2 cm of the second leg, east; 0.02 / 300.02 is the top class.
            Assert.Equal(0.02, engine.Fx, 4);
            Assert.Equal(0.0, engine.Fy, 4);
            Assert.Contains("Mükemmel kapanış", string.Join("|", engine.Logs));
            Assert.All(engine.Points, p => Assert.DoesNotContain("Semt kopuk", p.ErrorMsg));
            // The end point (and the point beyond it) 1 m further east, the last angle corrected by -0.001 g: the bearings
            // end 0.001 g short (kept as 399.999), well within the angle limit, but the closure is 1 m.
            HostSession.Type("cell dgvPoints 2 AngleCorrection -0.001", "set txtEndY 1242.42136", "set txtForeY " + (1242.42136 + r).ToString(CultureInfo.InvariantCulture), "click btnCompute");
            // The misclosure is kept in 0..400, so 0.001 g short reads 399.999 rather than -0.001.
            Assert.Equal(399.999, engine.AngleMisclosure, 6);
            Assert.Contains("✅ Açı hatası uygun", engine.Logs);
            Assert.Contains("❌ Kötü kapanış", engine.Logs);
            HostSession.Type("close");
        }

        [Fact]
        public void TraverseBearingsOfExactly200Or600GradWrapToZero()
        {
            // 50+150=200 gives 0, 0+250 gives 50, 50+390 gives 240, and 240+360=600 gives 0 again.
            var engine = new TraverseEngine { StartBearing = 50 };
            // Each point adds its angle to the previous bearing; with no corrections set, Bearing
            // and CorrectedBearing come out the same.
            foreach (double angle in new[] { 150.0, 250, 390, 360 }) engine.Points.Add(new TraversePoint { Angle = angle, Distance = 100 });
            engine.ComputeBearings();
            // Rounding to nine decimals hides floating error near the wrap at 400.
            Assert.Equal(new[] { 0.0, 50, 240, 0 }, engine.Points.Select(p => Math.Round(p.Bearing, 9)).ToArray());
            Assert.Equal(new[] { 0.0, 50, 240, 0 }, engine.Points.Select(p => Math.Round(p.CorrectedBearing, 9)).ToArray());
        }

        [Fact]
        public void TraverseAngleCorrectionTurnsTheLegOnce()
        {
            // A 100 m leg at 100 g (DeltaX 100, DeltaY 0) corrected by 1 g: its adjusted deltas are the leg at 101 g.
            var p = new TraversePoint { Bearing = 100, Distance = 100, DeltaX = 100, DeltaY = 0, AngleCorrection = 1 };
            var engine = new TraverseEngine();
            engine.Points.Add(p);
            // Turns the leg from Bearing by AngleCorrection and recomputes its deltas from
            // Distance.
            engine.ApplyAngleCorrection();
            // AdjustedDX takes the sine and AdjustedDY the cosine, the same east and north order
            // as DeltaX 100 at 100 g.
            Assert.Equal(100 * Math.Sin(101 * Math.PI / 200), p.AdjustedDX, 9);
            Assert.Equal(100 * Math.Cos(101 * Math.PI / 200), p.AdjustedDY, 9);
        }

        [Fact]
        public void CalculationMenuOpensTheTraverseAndLevellingForms()
        {
            var menu = new Hesaplar();
            StandIn.FormDriver.ShowModeless(menu);
            Assert.Equal("Hesaplar", menu.Text);
            HostSession.Type("click Dayalı Poligon Hesabı");
            // Each button opens its form; "close" shuts it before the next button.
            Assert.Contains(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>(), f => f is DayaliPoligonForm);
            HostSession.Type("close");
            HostSession.Type("click Geometrik Nivelman Hesabı");
            Assert.Contains(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>(), f => f is NivelmanGsiForm);
            // The first close shuts the levelling form, the second the menu.
            HostSession.Type("close", "close");
        }

        [Fact]
        public void RasatCommandsExistAndStayBehindTheLicence()
        {
            // COMMANDS lists the registered commands.
            string commands = HostSession.Type("COMMANDS");
            foreach (string name in new[] { "1E1_RASAT", "1E1_HESAP_ARACLARI", "1E1_TRIGNIV", "1E1_NIVELMAN_GSI" }) Assert.Contains(name, commands);
            int open = System.Windows.Forms.Application.OpenForms.Count;
            // Both commands run, but the open form count must stay the same without the licence.
            HostSession.Type("1E1_RASAT", "1E1_HESAP_ARACLARI");
            Assert.Equal(open, System.Windows.Forms.Application.OpenForms.Count);
        }

        [Fact]
        public void AffineTransformRotatesScalesAndMovesThePickedLine()
        {
            string drawn = HostSession.Type("LINE", "0,0", "10,5", "");
            // The LINE output carries "handle=" and then the new line's handle; the text up to the
            // next line break is taken.
            string handle = drawn.Substring(drawn.IndexOf("handle=") + 7).Trim().Split('\n')[0].Trim();
            HostSession.Type("AffineTransform", handle);
            Line line = ModelSpace().OfType<Line>().Single(x => x.Handle.ToString() == handle);
            // Rotated 45°, halved, moved by (2,3), then shifted again by the move of its corner (0,0) → (2,3).
            Assert.True(line.StartPoint.IsEqualTo(new Point3d(4, 6, 0), new Tolerance(1e-9, 1e-9)));
            // End (10,5) turned 45° is ((10 - 5)/√2, (10 + 5)/√2), halved to (2.5/√2, 7.5/√2),
            // then moved by (2,3) twice.
            Assert.True(line.EndPoint.IsEqualTo(new Point3d(4 + 2.5 / Math.Sqrt(2), 6 + 7.5 / Math.Sqrt(2), 0), new Tolerance(1e-6, 1e-6)));
        }

    }
}
