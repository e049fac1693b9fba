/*
 * Three xUnit tests drive the section editor form through the shared host session, typing commands
 * and control actions with HostSession.Type and then reading the form's lists and grids or the
 * drawing's Civil objects. The first checks that the command opens no editor without the section
 * right and that choosing an alignment lists its profiles. The second builds a sample line group,
 * opens the filter form from the editor and checks the filtered group's stations. The third runs
 * the survey workflow from design table to COGO points. All tests share one drawing in the "host"
 * collection, so objects one test leaves behind are seen by the others.
 */
using System.Linq;
using System.Windows.Forms;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class SectionEditorTests
    {
        [Fact]
        public void SectionEditorOpensOnlyWithTheSectionRightAndListsTheAlignmentsProfiles()
        {
            // The command must be known to the host, yet without the section right it opens no
            // form.
            Assert.DoesNotContain("Unknown command", HostSession.Type("1E1_KESIT_EDITORU"));
            Assert.Empty(Application.OpenForms.OfType<KesitRolevesindenNoktaUret>());

            string a = HostSession.Type("ALIGNMENT", "KES-A", "0", "40000,40000", "40100,40000", "");
            a = System.Text.RegularExpressions.Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value;
            HostSession.Type("PROFILE", a, "KES-P", "0,50", "100,60", "");
            // The form is built directly here, not through the command, so the gate is not
            // consulted.
            var form = new KesitRolevesindenNoktaUret();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                // Choosing the list's first alignment lists its profiles.
                HostSession.Type("select listBox3 0");
                var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                string[] expected;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The expected names come from whichever alignment is first in the drawing,
                    // which is why the filter test erases its own alignment.
                    var first = (Autodesk.Civil.DatabaseServices.Alignment)tr.GetObject(civil.GetAlignmentIds()[0], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    expected = first.GetProfileIds().Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                        .Select(id => ((Autodesk.Civil.DatabaseServices.Profile)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Name).ToArray();
                }
                var profiles = (ListBox)form.Controls.Find("listBox2", true)[0];
                Assert.Equal(expected, profiles.Items.Cast<object>().Select(x => x.ToString()));
                // The survey table starts with the KM column and the axis offset (0.00).
                var table = (DataGridView)form.Controls.Find("dataGridView1", true)[0];
                Assert.Equal("KM", table.Columns[0].HeaderText);
                // The axis offset may sit in the first row's cell; when that cell is null the
                // header of column 1 is compared instead.
                Assert.Equal("0.00", table.Rows[0].Cells[1].Value?.ToString() ?? table.Columns[1].HeaderText);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void SectionEditorsFilterButtonMakesAGroupOfTheLinesAtTheInterval()
        {
            string a = HostSession.Type("ALIGNMENT", "FLT-A", "0", "50000,50000", "50100,50000", "");
            // The handle printed by ALIGNMENT is hexadecimal, so it is parsed base 16 into a
            // Handle and later resolved to an ObjectId.
            var aId = new Autodesk.AutoCAD.DatabaseServices.Handle(System.Convert.ToInt64(System.Text.RegularExpressions.Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value, 16));
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A user's sample line group: a line every 10 m from 0 to 100 (left, on the alignment, right, as Civil makes them).
                var g = Autodesk.Civil.DatabaseServices.SampleLineGroup.Create("FLT-SLG", db.GetObjectId(false, aId, 0));
                // Eleven lines, stations 0, 10, ... 100, each crossing from 10 m left (+Y) through
                // the axis to 10 m right.
                for (int st = 0; st <= 100; st += 10)
                    Autodesk.Civil.DatabaseServices.SampleLine.Create("SL" + st, g, new Autodesk.AutoCAD.Geometry.Point2dCollection { new Autodesk.AutoCAD.Geometry.Point2d(50000 + st, 49990), new Autodesk.AutoCAD.Geometry.Point2d(50000 + st, 50000), new Autodesk.AutoCAD.Geometry.Point2d(50000 + st, 50010) });
                tr.Commit();
            }
            var editor = new KesitRolevesindenNoktaUret();
            try
            {
                // Behind opens the editor past the licence gate and clicks its button, which
                // leaves the filter form open.
                HostSession.Behind(editor, "click Enkesit Filtreleme");
                var filter = Application.OpenForms.OfType<EnkesitFiltreleme>().Single();
                int k = ((ListBox)filter.Controls.Find("listBox2", true)[0]).Items.IndexOf("FLT-A");
                // The interval 20 in textBox1 keeps every other line; "close" shuts the filter
                // form before the drawing is read.
                string o = HostSession.Type("select listBox2 " + k, "select listBox3 0", "set textBox1 20", "set textBox2 0", "click button1", "close");
                Assert.Contains("FLT-A_Filtered_20m", o);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var al = (Autodesk.Civil.DatabaseServices.Alignment)tr.GetObject(db.GetObjectId(false, aId, 0), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    var made = al.GetSampleLineGroupIds().Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                        .Select(id => (Autodesk.Civil.DatabaseServices.SampleLineGroup)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Single(x => x.Name == "FLT-A_Filtered_20m");
                    var stations = made.GetSampleLineIds().Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                        .Select(id => System.Math.Round(((Autodesk.Civil.DatabaseServices.SampleLine)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Station, 3));
                    // Rounding to 3 decimals absorbs floating error in Station; from lines every
                    // 10 m a 20 m interval leaves six: 0, 20, 40, 60, 80, 100.
                    Assert.Equal(new[] { 0.0, 20, 40, 60, 80, 100 }, stations);
                    al.UpgradeOpen(); al.Erase(); tr.Commit(); // the other section-editor test takes the first alignment
                }
            }
            finally { editor.Dispose(); } // not Close: closing saves its table columns into the drawing
        }

        [Fact]
        public void SectionEditorFillsTheSurveyTableComputesElevationsAndMakesCogoPoints()
        {
            // Behind the gate: a 100 m alignment (right offsets are -Y), a 10 % profile, two surveyed points, a TIN.
            string a = HostSession.Type("ALIGNMENT", "KES-B", "0", "73000,73000", "73100,73000", "");
            a = System.Text.RegularExpressions.Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value;
            HostSession.Type("PROFILE", a, "KES-BP", "0,50", "100,60", "");
            HostSession.Type("COGOPOINT", "73049.8,73000,54.95", "S1", "73050,72997,55.2", "S2", "");
            HostSession.Type("TINSURFACE", "KES-EG", "72990,72980,50", "73110,72980,50", "73110,73020,52", "72990,73020,52", "");
            var form = new KesitRolevesindenNoktaUret();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                var alignments = ((ListBox)form.Controls.Find("listBox3", true)[0]).Items.Cast<object>().Select(x => x.ToString()).ToList();
                var surfaces = ((ListBox)form.Controls.Find("listBox1", true)[0]).Items.Cast<object>().Select(x => x.ToString()).ToList();
                var g = (DataGridView)form.Controls.Find("dataGridView1", true)[0];
                // Skip(1) drops the KM column and Take(2) keeps the axis and 3 m columns.
                System.Func<int, string> row = r => string.Join(" ", g.Rows[r].Cells.Cast<DataGridViewCell>().Skip(1).Take(2).Select(c => c.Value?.ToString()));
                // An offset column at 3 m, stations 0-100 every 50 m; design = profile + offset x 2 %.
                HostSession.Type("select listBox3 " + alignments.IndexOf("KES-B"), "select listBox2 0", "set textBox3 3", "click button3",
                    "set textBox8 100", "set textBox4 50", "click button5", "cell dataGridView1 1 1 Boyuna & Enine Eğimle Ötele");
                // Rows 2, 5 and 8 hold the design at stations 0, 50 and 100: at 50 the profile
                // gives 55 and the 3 m column 55 + 3 × 0.02 = 55.06.
                Assert.Equal(new[] { "50 50.06", "55 55.06", "60 60.06" }, new[] { 2, 5, 8 }.Select(row));
                // Survey points fill the point table; the axis column carries them along the 10 % grade (54.95 at 49.8 -> 54.97).
                Assert.Contains("PROFILE MODE", HostSession.Type("click button2", "click button6"));
                // Row 6 is the surveyed value, row 7 design minus survey: 55 − 54.97 = 0.03 on the
                // axis and 55.06 − 55.2 = −0.14 at 3 m, where S2 lies at 72997, exactly 3 m right.
                Assert.Equal(new[] { "54.970 55.200", "0.030 -0.140" }, new[] { 6, 7 }.Select(row));
                // Existing ground from the TIN (51 on the axis, 50.85 at 3 m right), then one point per design cell.
                HostSession.Type("select listBox1 " + surfaces.IndexOf("KES-EG"), "click button14");
                // The TIN rises 2 m over 40 m of Y only, so the ground is 51 on the axis at every
                // station and 51 − 3 × 0.05 = 50.85 at 3 m right; row 10 at km 100 is 60 − 51 = 9
                // and 60.06 − 50.85 = 9.21.
                Assert.Equal(new[] { "51 50.85", "9 9.21" }, new[] { 9, 10 }.Select(row));
                var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
                // The count taken first lets Skip(before) pass over S1, S2 and any points earlier
                // tests made.
                int before = civil.CogoPoints.Count;
                // Six points: three stations times two offset columns.
                Assert.Contains("[COGO] 6 adet nokta", HostSession.Type("click button15"));
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var made = civil.CogoPoints.Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>().Skip(before)
                        .Select(id => (Autodesk.Civil.DatabaseServices.CogoPoint)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                        .Select(p => p.RawDescription + " " + p.Location.X + "," + p.Location.Y + "," + p.Location.Z).ToArray();
                    // Offset 3 lands at Y 72997 because right offsets are −Y; Z is the design
                    // 55.06, not the surveyed 55.2.
                    Assert.Contains("KM:50 OF:3 73050,72997,55.06", made);
                    Assert.Contains("KM:100 OF:0 73100,73000,60", made);
                    Assert.Equal(6, made.Length);
                }
            }
            finally { form.Close(); }
        }
    }
}
