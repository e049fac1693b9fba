/*
 * Checks the tunnel form's survey measurements against geometry worked out by hand, inside the
 * shared host drawing session. Each test builds its own alignment, profile or TIN surface and COGO
 * points through HostSession.Type. It pulls handles out of the echoed output with regexes and
 * feeds them back as selection answers to the form's buttons. Results are read from the form's
 * private lists by reflection, or from the new COGO points and sample lines in the drawing. The
 * surface tests erase the drawing's other surfaces first and unerase them in finally, and each
 * test that opens the tunnel form closes it and any AnaForm left open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using _valmeTia;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>
    /// The shared "host" collection keeps xUnit from running these tests in parallel with the
    /// others that use the one drawing session.
    /// </summary>
    [Collection("host")]
    public class TunnelDistanceTests
    {
        /// <summary>
        /// Reads one of the form's private List&lt;double&gt; fields by name, where a run keeps its
        /// per-ring results, so the tests can check them without public access.
        /// </summary>
        private static List<double> Field(TunelTuru form, string name)
            => (List<double>)typeof(TunelTuru).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Returns the first "handle=" token in the host output, or an empty string when there is
        /// none, because an unmatched group's Value is empty.
        /// </summary>
        private static string Handle(string output) => Regex.Match(output, @"handle=(\w+)").Groups[1].Value;

        [Fact]
        public void ARingBetweenTwoTypeSectionsIsComparedWithTheLoftBetweenThem()
        {
            // The invariant culture writes coordinates with '.' decimals whatever the thread
            // culture is, so the host parses them the same way every time.
            var inv = CultureInfo.InvariantCulture;
            // The alignment runs east from 60000,60000 and starts at station 1000, so a point's x
            // minus 60000 is its station offset, e.g. x 60020 is station 1020.
            string a = Regex.Match(HostSession.Type("ALIGNMENT", "TL-A", "1000", "60000,60000", "60100,60000", ""), @"Alignment handle=(\w+)").Groups[1].Value;
            // A flat profile at elevation 100 puts the tunnel axis at z 100 along the whole
            // alignment, which is the height the rings are centred on.
            HostSession.Type("PROFILE", a, "TL-P", "1000,100", "1100,100", "");
            // The radius 3 and radius 4 circles become the two type sections; they sit well away
            // from the alignment and the rings.
            string c3 = Handle(HostSession.Type("CIRCLE", "65000,65000", "3")), c4 = Handle(HostSession.Type("CIRCLE", "65100,65000", "4"));
            // Surveyed rings (8 points) at 1005 (R 3.05), 1020 (R 3.55, in the gap 1010-1030) and 1050 (R 4.05).
            var lines = new List<string> { "COGOPOINT" };
            // Each tuple is (station offset, ring radius).
            foreach (var ring in new[] { (5, 3.05), (20, 3.55), (50, 4.05) })
                for (int k = 0; k < 8; k++)
                {
                    // The angles are 15°, 60° … 330°, eight points 45° apart with none on an axis;
                    // y and z go round the axis at (y 60000, z 100), so each ring is a regular
                    // octagon in its section plane.
                    double th = (15 + k * 45) * Math.PI / 180;
                    lines.Add((60000 + ring.Item1) + "," + (60000 - ring.Item2 * Math.Cos(th)).ToString(inv) + "," + (100 + ring.Item2 * Math.Sin(th)).ToString(inv));
                    lines.Add("L" + k);
                }
            // The trailing empty string ends the point entry; the created points' handles are then
            // joined with spaces into one selection answer.
            string points = string.Join(" ", Regex.Matches(HostSession.Type(lines.Concat(new[] { "" }).ToArray()), @"CogoPoint \d+ handle=(\w+)").Cast<Match>().Select(m => m.Groups[1].Value));
            var form = new TunelTuru();
            try
            {
                // Makes TL_R3 and TL_R4 from the two circles with each circle's centre as base
                // point: the empty entry ends the object selection and OK closes the confirmation.
                HostSession.Behind(form, "set textBox20 TL_R3", "click button23", c3, "65000,65000", "", "OK", "set textBox20 TL_R4", "click button23", c4, "65100,65000", "", "OK");
                var lb1 = (System.Windows.Forms.ListBox)form.Controls.Find("listBox1", true)[0];
                ((System.Windows.Forms.DataGridView)form.Controls.Find("dataGridView2", true)[0]).Rows.Clear();
                // The table gets rows 1000–1010 TL_R3 and 1030–1100 TL_R4, so 1010–1030 has no
                // type section; button1 then takes the ring points and an insertion point for the
                // drawn sheets.
                HostSession.Type("select listBox1 " + lb1.Items.Cast<object>().ToList().FindIndex(x => x.ToString() == "TL-A"), "click listBox1", "select listBox2 0", "click listBox2",
                    "cell dataGridView2 0 0 1000", "cell dataGridView2 0 1 1010", "cell dataGridView2 0 2 TL_R3",
                    "cell dataGridView2 1 0 1030", "cell dataGridView2 1 1 1100", "cell dataGridView2 1 2 TL_R4",
                    "click button1", points, "70000,70000", "", "");
                // The ring at 1020 lies halfway between the sections: the loft's cut there is the 3.5 m circle.
                Assert.Equal(new[] { 7.0, 7.0 }, new[] { Field(form, "loftWidth").Single(), Field(form, "loftHeight").Single() }.Select(x => Math.Round(x, 3)));
                // desA divided by π gives the radius squared: 3², 3.5² and 4² for the rings at
                // 1005, 1020 and 1050, so only the ring in the gap is given the interpolated
                // radius.
                Assert.Equal(new[] { 9.0, 12.25, 16.0 }, Field(form, "desA").Select(x => Math.Round(x / Math.PI, 2)));
                // Actual: the 8-point ring polygon; the in/out regions close the balance against the loft.
                Assert.Equal(2 * 3.55 * 3.55 * Math.Sqrt(2), Field(form, "actA")[1], 3);
                // The balance design = actual − outside + inside must hold to 0.01 m² for the ring
                // in the gap too.
                Assert.Equal(Field(form, "desA")[1], Field(form, "actA")[1] - Field(form, "outA")[1] + Field(form, "inA")[1], 2);
            }
            finally
            {
                // Closing the tunnel form brings back AnaForm, which is closed as well so that the
                // next test finds no stray windows.
                form.Close();
                foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<AnaForm>().ToList()) f.Close();
            }
        }

        [Fact]
        public void CogoPointsAreMeasuredPerpendicularToTheSurfaceSectionAtTheirStation()
        {
            // The job samples the drawing's first surface: the other tests' surfaces are put aside meanwhile.
            var others = CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>().ToList();
            // Erase(true) only marks each surface erased, so it can be brought back in finally.
            others.ForEach(id => id.GetObject(OpenMode.ForWrite).Erase(true));
            var form = new TunelTuru();
            try
            {
                // This alignment runs east from 40000,40000 at station 2000, so x 40010 is station
                // 2010.
                string a = Regex.Match(HostSession.Type("ALIGNMENT", "TD-A", "2000", "40000,40000", "40100,40000", ""), @"Alignment handle=(\w+)").Groups[1].Value;
                // A plane rising 1:2 to the left of the alignment (z = 100 + 0.5 dy), as a TIN in 5 m strips.
                var tin = new List<string> { "TINSURFACE", "TD-S" };
                // Two columns at x 39990 and 40110 and eleven rows from y −25 to 25 make the TIN
                // cover both ends of the alignment; z = 100 + 0.5·dy, e.g. dy 4 gives 102.
                for (int y = -25; y <= 25; y += 5)
                    foreach (int x in new[] { 39990, 40110 }) tin.Add(x + "," + (40000 + y) + "," + (100 + 0.5 * y).ToString(CultureInfo.InvariantCulture));
                HostSession.Type(tin.Concat(new[] { "" }).ToArray());
                // Keeps the COGO points that already exist, so only the test's points and the
                // job's are read later.
                var before = CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().ToList();
                // Two rings' points (stations 2010.0/2010.2 and 2030): 2 m above, 2 m below and 1 m above the plane.
                string pts = HostSession.Type("COGOPOINT", "40010,40004,104", "P1", "40010.2,39996,96", "P2", "40030,40010,106", "P3", "");
                // These are the handles of P1, P2 and P3, in the order they were created.
                var handles = Regex.Matches(pts, @"handle=(\w+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                // After the one-second wait, textBox1 is set to 2, and the point selection, the
                // alignment handle and "50" answer the job's prompts in that order.
                HostSession.Behind(form, "wait 1000", "set textBox1 2", "click button21", string.Join(" ", handles), a, "50");
                // New points come in creation order, the test's three first; e.g. P1 at (dy 4, z
                // 104) is 2 above the plane, and its foot is (4, 104) − 1.6·(−0.5, 1) = (4.8,
                // 102.4), at x 2010.1, the mean of P1's and P2's stations.
                var points = CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().Where(id => !before.Contains(id))
                    .Select(id => (CogoPoint)id.GetObject(OpenMode.ForRead)).ToList();
                // Each ring point gets its signed distance to its ring's section (perpendicular to the plane: dz / sqrt(1.25)).
                Assert.Equal(new[] { "1.789", "-1.789", "0.894" }, points.Take(3).Select(p => p.RawDescription));
                // New points: each ring point moved onto its section line, then its foot on the surface with the distance.
                Assert.Equal(new[] { "40010.1,40004,104,", "40010.1,39996,96,", "40030,40010,106,", "40010.1,40004.8,102.4,1.789", "40010.1,39995.2,97.6,-1.789", "40030,40010.4,105.2,0.894" },
                    points.Skip(3).Select(p => string.Join(",", new[] { p.Location.X, p.Location.Y, p.Location.Z }.Select(v => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture))) + "," + p.RawDescription));
            }
            finally
            {
                form.Close();
                foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<AnaForm>().ToList()) f.Close();
                // Unerases the surfaces; opening with openErased true is needed, because an erased
                // object can't be opened otherwise.
                others.ForEach(id => id.GetObject(OpenMode.ForWrite, true).Erase(false));
            }
        }

        [Fact]
        public void ZoomExtentsLeavesThePictureBoxItsSize()
        {
            // A 400×300 form holds a 380×260 picture box, so the box has room and a size to keep.
            using (var f = new System.Windows.Forms.Form { ClientSize = new System.Drawing.Size(400, 300) })
            {
                var box = new System.Windows.Forms.PictureBox { Size = new System.Drawing.Size(380, 260) };
                f.Controls.Add(box);
                // Showing the form creates the control handles and layout that the zoom button and
                // its clicks work on.
                f.Show();
                // Only the constructor is called; the test relies on it adding its zoom button as
                // the box's first child control.
                new PictureBoxZoomExtents(box, new[] { new System.Drawing.PointF(10, 20), new System.Drawing.PointF(200, 150) });
                var zoom = (System.Windows.Forms.Button)box.Controls[0];
                zoom.PerformClick();
                // The second click checks that repeated zooming still leaves the box at 380×260.
                zoom.PerformClick();
                Assert.Equal(new System.Drawing.Size(380, 260), box.Size);
            }
        }

        [Fact]
        public void PointsAtOneStationGiveOneSectionAndNothingPickedStopsTheJob()
        {
            var others = CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>().ToList();
            // As in the previous test, the other surfaces are marked erased so the job samples
            // this test's TIN.
            others.ForEach(id => id.GetObject(OpenMode.ForWrite).Erase(true));
            var form = new TunelTuru();
            try
            {
                string a = Regex.Match(HostSession.Type("ALIGNMENT", "TO-A", "3000", "30000,30000", "30100,30000", ""), @"Alignment handle=(\w+)").Groups[1].Value;
                // The four corners lie at z 87.5 on y −25 and 112.5 on y +25, a rise of 25 over 50
                // m, which is the same plane z = 100 + 0.5·dy as in the previous test.
                HostSession.Type("TINSURFACE", "TO-S", "29990,29975,87.5", "30110,29975,87.5", "30110,30025,112.5", "29990,30025,112.5", "");
                // Nothing picked: the job stops after its message and the form comes back.
                string output = HostSession.Behind(form, "click button21", "*cancel*");
                // The empty selection must produce the job's own message and no out-of-range
                // exception text.
                Assert.Contains("Hiçbir COGO noktası seçilmedi.", output);
                Assert.DoesNotContain("Index was out of range", output);
                // After the aborted job the form must be shown again and ready for the next run.
                Assert.True(form.Visible);
                var before = CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().ToList();
                // Both points lie within 0.2 of station 3010, on either side of the plane.
                string pts = HostSession.Type("COGOPOINT", "30010,30004,104", "P1", "30010.2,29996,96", "P2", "");
                // The job names its point group to the second: a second after the other test's run.
                HostSession.Type("wait 1000", "click button21", string.Join(" ", Regex.Matches(pts, @"handle=(\w+)").Cast<Match>().Select(m => m.Groups[1].Value)), a, "50");
                Assert.True(form.Visible);
                // Single throws unless exactly one alignment has this name, so a leftover TO-A
                // from another run would fail here.
                var alignment = (Alignment)CivilApplication.ActiveDocument.GetAlignmentIds().Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).Single(x => ((Alignment)x).Name == "TO-A");
                var group = (SampleLineGroup)alignment.GetSampleLineGroupIds().Cast<ObjectId>().Single().GetObject(OpenMode.ForRead);
                // Points at stations 3010.0 and 3010.2 must share one sample line.
                Assert.Equal(1, group.GetSampleLineIds().Count);
                // One section at 3010.1 on the plane z = 100 + 0.5 dy: 2 m above and below it, perpendicular 2 / sqrt(1.25).
                Assert.Equal(new[] { "1.789", "-1.789" }, CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().Where(id => !before.Contains(id))
                    .Take(2).Select(id => ((CogoPoint)id.GetObject(OpenMode.ForRead)).RawDescription));
            }
            finally
            {
                form.Close();
                foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<AnaForm>().ToList()) f.Close();
                others.ForEach(id => id.GetObject(OpenMode.ForWrite, true).Erase(false));
            }
        }
    }
}
