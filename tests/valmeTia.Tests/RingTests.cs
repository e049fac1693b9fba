/*
 * Exercises the ring-interior commands on a scene that Scene builds: an eastward alignment
 * starting at station 1000, a flat profile at elevation 100, and 36 COGO points whose handles are
 * passed to each command. Each test builds its scene at its own easting (1000, 3000 or 5000), so
 * objects left in the shared drawing by other tests can be told apart by X and by alignment name.
 * Answer sequences are built from Params and the point handles. Results are checked both in the
 * text that HostSession.Type returns and in the drawing database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace valmeTia.Tests
{
    /// <summary>Ring-interior tools: a straight tunnel alignment, a flat profile and COGO points on a 3 m ring.</summary>
    [Collection("host")]
    public class RingTests
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Three sections (10, 20, 30 m along) of 12 points on a circle R=3 centred at offset 0.2, Z=100.5; the
        /// middle section's top point was read without the 0.5 m rod.</summary>
        private static (string alignment, string points) Scene(double x0)
        {
            // The alignment is named "RING-" plus x0, starts at station 1000 and runs 100 m east
            // along y = 500, so station 1000 + d lies at x0 + d.
            string a = HostSession.Type("ALIGNMENT", "RING-" + x0.ToString(Inv), "1000", x0.ToString(Inv) + ",500", (x0 + 100).ToString(Inv) + ",500", "");
            string alignment = Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value;
            // The profile stays at elevation 100 from station 1000 to 1100.
            HostSession.Type("PROFILE", alignment, "PT", "1000,100", "1100,100", "");
            var lines = new List<string> { "COGOPOINT" };
            foreach (int st in new[] { 10, 20, 30 })
                for (int k = 0; k < 12; k++)
                {
                    // The angles run 15°, 45°, … 345° in 30° steps, so k = 2 is 75°, a top point
                    // of the ring.
                    double th = (15 + k * 30) * Math.PI / 180, off = 0.2 + 3 * Math.Cos(th), z = 100.5 + 3 * Math.Sin(th);
                    if (st == 20 && k == 2) z += 0.5;
                    // Each point in a section moves 0.004 further east, so the mean easting is x0
                    // + st + 0.022 (0.004 × 5.5). Northing is 500 minus the offset, because a
                    // right offset lies south of an eastward alignment.
                    lines.Add((x0 + st + 0.004 * k).ToString(Inv) + "," + (500 - off).ToString(Inv) + "," + z.ToString(Inv));
                    lines.Add("R" + k);
                }
            lines.Add("");
            string p = HostSession.Type(lines.ToArray());
            // The point handles are read from the command output and joined with spaces, which is
            // the form in which each command takes them.
            return (alignment, string.Join(" ", Regex.Matches(p, @"CogoPoint \d+ handle=(\w+)").Cast<Match>().Select(m => m.Groups[1].Value)));
        }

        /// <summary>
        /// The first answer, 3, matches the ring radius in Scene. Five empty answers follow, then
        /// the cut value, which is empty unless a test passes one.
        /// </summary>
        private static string[] Params(string cut = "") => new[] { "3", "", "", "", "", "", cut };

        [Fact]
        public void RingPanelStartsTheAnalysisWhichReportsFitsJalonAndProjectKm()
        {
            var s = Scene(1000);
            var input = new List<string> { "E1_RINGICI_PANEL", "click 1  |  Ring İçi Alım / Jalon Analizi", s.alignment, "124+999.401" };
            input.AddRange(Params());
            input.AddRange(new[] { s.points, "0.5", "0.1" });
            string output = HostSession.Type(input.ToArray());
            // 3 sections of 12 points give 36.
            Assert.Contains("36 nokta; 3 kesit", output);
            // Section 1 and 3 lie exactly on the ring; chainages are shown from the project start (+123999.401).
            Assert.Matches(@"KS-0001 KM 125\+009,423 n=12 merkez ofset=0,200 Z=100,500 RMS=0,0 mm", output);
            Assert.Matches(@"KS-0003 KM 125\+029,423 n=12 merkez ofset=0,200 Z=100,500 RMS=0,0 mm", output);
            // The single rod candidate is the raised point of section 2, and the suggested dZ of
            // -0.500 undoes the 0.5 added in Scene.
            Assert.Matches(@"KS-0002 .* jalon aday=1 belirsiz=0", output);
            Assert.Contains("onerilen dZ=-0,500 m", output);

            // A chainage that does not parse cancels before anything is asked.
            output = HostSession.Type("E1_RINGICIANALIZ", s.alignment, "124+1000");
            Assert.Contains("Hatali KM", output);
            Assert.DoesNotContain("Ring ic yaricapi", output);

            // A negative alignment start shown as the prompt's default and typed back keeps the chainage.
            string a = Regex.Match(HostSession.Type("ALIGNMENT", "RING-NEG", "-200", "9000,500", "9100,500", ""), @"Alignment handle=(\w+)").Groups[1].Value;
            HostSession.Type("PROFILE", a, "PT", "-200,100", "-100,100", "");
            // The command is cancelled right after the project start prompt, only to capture the
            // default shown in angle brackets.
            string shown = Regex.Match(HostSession.Type("E1_RINGICIANALIZ", a, "*cancel*"), "Proje baslangic KM <([^>]+)>").Groups[1].Value;
            Assert.Contains("KM gosterim farki: 0.000 m", HostSession.Type("E1_RINGICIANALIZ", a, shown, "*cancel*"));
        }

        [Fact]
        public void BestFitCirclesAreDrawnInTheSectionPlaneAtTheMeanKm()
        {
            var s = Scene(3000);
            // The empty answer after the alignment accepts the prompt's default.
            var input = new List<string> { "E1_RINGICI_CEMBER", s.alignment, "" };
            input.AddRange(Params());
            input.Add(s.points);
            string output = HostSession.Type(input.ToArray());
            Assert.Contains("3 en uygun cember ortalama KM'lerde cizildi", output);
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                var circles = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Circle>()
                    .Where(c => c.Layer == "_RI_EKK_CEMBER" && c.Center.X > 3000 && c.Center.X < 3100).OrderBy(c => c.Center.X).ToList();
                Assert.Equal(3, circles.Count);
                // Section 1: mean station 1010.022, offset 0.2 to the right of an eastward alignment (y = 500 - 0.2).
                Assert.Equal(3010.022, circles[0].Center.X, 3);
                Assert.Equal(499.8, circles[0].Center.Y, 3);
                Assert.Equal(100.5, circles[0].Center.Z, 3);
                // Section 1 lies exactly on the ring, so the fitted radius is exactly 3.
                Assert.Equal(3.0, circles[0].Radius, 6);
                // The section plane is perpendicular to an eastward alignment, so its normal lies
                // along X. The sign is not checked.
                Assert.Equal(1.0, Math.Abs(circles[0].Normal.X), 6);
            }
        }

        [Fact]
        public void SmartSectionsStageTheJalonAndPublishSurfacesGroupsAndSampleLines()
        {
            var s = Scene(5000);
            var input = new List<string> { "E1_RINGICI_KESIT", s.alignment };
            input.AddRange(Params());
            input.AddRange(new[] { s.points,
                "click TÜM KESİTLERE UYGULA (ELE + EKK)",
                "click 1 - Jalon Kotunu Düzelt / EKK", "Yes",
                "click DWG'YE UYGULA", "Yes" });
            string output = HostSession.Type(input.ToArray());
                        // TIN: 2 counts the upper and lower surfaces.
                        Assert.Contains("Kesim hatti: 3 | Sample Line: 3 | TIN: 2", output);
            var civil = CivilApplication.ActiveDocument;
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The rod error was removed from the source COGO point.
                var corrected = civil.CogoPoints.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<CogoPoint>()
                    .Single(p => Math.Abs(p.Easting - 5020.008) < 1e-6);
                // Its elevation is back to the true ring value at 75°.
                Assert.Equal(100.5 + 3 * Math.Sin(75 * Math.PI / 180), corrected.Elevation, 6);
                var upper = civil.GetSurfaceIds().Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<TinSurface>()
                    .Single(t => t.Name == "RINGICI_UST_RING-5000");
                // Above the ring centre of section 1 the upper surface runs on the chord of its two top points (75° and 105°).
                Assert.Equal(100.5 + 3 * Math.Sin(75 * Math.PI / 180), upper.FindElevationAtXY(5010.022, 499.8), 3);
                Assert.True(civil.PointGroups.Contains("Tünel üst noktalar"));
                // The handle text is hexadecimal and is turned into a Handle to look up the
                // alignment.
                var al = (Alignment)tr.GetObject(db.GetObjectId(false, new Handle(Convert.ToInt64(s.alignment, 16)), 0), OpenMode.ForRead);
                var group = (SampleLineGroup)tr.GetObject(al.GetSampleLineGroupIds()[0], OpenMode.ForRead);
                Assert.Equal(3, group.GetSampleLineIds().Count);
                // Only the two TIN surfaces count as sampled sources.
                Assert.Equal(2, group.GetSectionSources().Count(x => x.IsSampled));
                // The drawing is shared with other tests: the point groups made here go again.
                foreach (string name in new[] { "Tünel üst noktalar", "Tünel alt noktalar" })
                    civil.PointGroups.Remove(civil.PointGroups[name]);
                // Committing keeps the group removals, because disposing a transaction without
                // committing aborts it.
                tr.Commit();
            }

            // A cut line above the ring misses every circle: nothing can be published.
            input = new List<string> { "E1_RINGICI_KESIT", s.alignment };
            // With the ring radius at 3, a cut at 5 lies above every circle.
            input.AddRange(Params("5"));
            input.AddRange(new[] { s.points, "click DWG'YE UYGULA", "OK", "Yes" });
            output = HostSession.Type(input.ToArray());
            Assert.Contains("3 kesitte Kesim Hattı, çemberi kesmediği", output);
            Assert.Contains("Islem geri alindi / hata: Kesim hatti cemberi kesen kesit yok.", output);
        }
    }
}
