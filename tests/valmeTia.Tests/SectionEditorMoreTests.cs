using System.IO;
using System.Linq;
using System.Windows.Forms;
using _valmeTia;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class SectionEditorMoreTests
    {
        static Database Db => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
        static Autodesk.Civil.ApplicationServices.CivilDocument Civil => Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

        // A fresh drawing's state (no survey points, no saved table columns), a 100 m alignment along +X at (x0, x0)
        // (right offsets are -Y), a 10 % profile and a TIN z = 50 + 0.1 dx + 0.05 dy; the editor behind the gate,
        // the alignment chosen, offset columns 0, 3 (and 6) and the stations 0-100 every 50 m.
        static KesitRolevesindenNoktaUret Open(string name, int x0, bool six, params string[] points)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var d = (DBDictionary)tr.GetObject(Db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                if (d.Contains("1E1_KESIT_TABLO_COLUMNS")) d.Remove("1E1_KESIT_TABLO_COLUMNS");
                foreach (ObjectId id in Civil.CogoPoints.Cast<ObjectId>().ToList()) tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            string a = HostSession.Type("ALIGNMENT", name, "0", x0 + "," + x0, (x0 + 100) + "," + x0, "");
            a = System.Text.RegularExpressions.Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value;
            HostSession.Type("PROFILE", a, name + "P", "0,50", "100,60", "");
            HostSession.Type("TINSURFACE", name + "EG", (x0 - 10) + "," + (x0 - 20) + ",48", (x0 + 110) + "," + (x0 - 20) + ",60",
                (x0 + 110) + "," + (x0 + 20) + ",62", (x0 - 10) + "," + (x0 + 20) + ",50", "");
            if (points.Length > 0) HostSession.Type(new[] { "COGOPOINT" }.Concat(points).Concat(new[] { "" }).ToArray());
            var form = new KesitRolevesindenNoktaUret();
            var names = ((ListBox)form.Controls.Find("listBox3", true)[0]).Items;
            HostSession.Behind(form);
            HostSession.Type("select listBox3 " + names.Cast<object>().Select(x => x.ToString()).ToList().IndexOf(name),
                "set textBox3 3", "click button3", "set textBox8 100", "set textBox4 50");
            if (six) HostSession.Type("click button3");
            return form;
        }

        static string Row(Form form, int r) => string.Join(" ", Grid(form, "dataGridView1").Rows[r].Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value?.ToString()));
        static DataGridView Grid(Form form, string name) => (DataGridView)form.Controls.Find(name, true)[0];

        [Fact]
        public void FileImportFillsThePointTableFromAKmOffsetElevationFileAndTheDesignTableComparesIt()
        {
            // Survey points as a tab-separated file: number, km, offset, elevation (the four columns the import reads).
            string file = Path.Combine(Path.GetTempPath(), "sem-f.txt");
            File.WriteAllLines(file, new[] { "1\t0+049.800\t0\t54.95", "2\t0+050.000\t3\t55.2", "4\t0+060.000\tx\t56", "3\t0+100.000\t0\t60.5", "5\t0+075.000\t0\t57.5" });
            var form = Open("SEM-F", 92000, false);
            try
            {
                // The import builds the design table itself (stations 0-100 every 50 m) and matches the file's points to it.
                HostSession.Type("select listBox2 0", "cell dataGridView1 1 1 Boyuna & Enine Eğimle Ötele", "click BT_FileImport", "set textBox1 " + file, "click button2", "click button6");
                var points = Grid(form, "dataGridView2").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                    .Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value)));
                Assert.Equal(new[] { "1 0+049.800 0 54.95", "2 0+050.000 3 55.2", "4 0+060.000 x 56", "3 0+100.000 0 60.5", "5 0+075.000 0 57.5" }, points);
                // Point 4's offset does not parse; point 5 (km 75) has no station and is marked red on its own row.
                Assert.Equal(new[] { "0+075.000" }, Grid(form, "dataGridView2").Rows.Cast<DataGridViewRow>().Where(r => r.Cells[1].Style.BackColor == System.Drawing.Color.Red).Select(r => r.Cells[1].Value));
                // km 50: 54.95 carried 0.2 m along the 10 % grade, 55.2 as surveyed; km 100: 60.5 against the design 60.
                Assert.Equal(new[] { "54.970 55.200", "0.030 -0.140", "60.500 ", "-0.500 " }, new[] { 6, 7, 9, 10 }.Select(r => Row(form, r)));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void SurfaceModeCarriesPointsWithTheTinsSlopesAndInterpolationFillsTheEmptyColumn()
        {
            // Points at km 49.8 on the axis and at km 50.2, 5.8 m right; the TIN rises 0.1 a metre along and falls 0.05 a metre right.
            var form = Open("SEM-I", 91000, true, "91049.8,91000,54.95", "P1", "91050.2,90994.2,54.8", "P2");
            try
            {
                // Choosing the surface (not a profile) makes the design table the TIN's and button6 carry points with its slopes.
                string o = HostSession.Type("select listBox1 " + ((ListBox)form.Controls.Find("listBox1", true)[0]).Items.Cast<object>().Select(x => x.ToString()).ToList().IndexOf("SEM-IEG"),
                    "click button5", "cell dataGridView1 1 1 Boyuna & Enine Eğimle Ötele", "cell dataGridView1 1 3 Boyuna & Enine Eğimle Ötele", "click button2", "click button6");
                Assert.Contains("SURFACE MODE", o);
                // 54.95 + 0.2 x 0.1 = 54.97; 54.8 - 0.2 x 0.1 + 0.2 x -0.05 = 54.77; the 3 m column has no point.
                Assert.Equal(new[] { "55 54.85 54.7", "54.970  54.770", "0.030  -0.070" }, new[] { 5, 6, 7 }.Select(r => Row(form, r)));
                HostSession.Type("click button11");
                Assert.Equal(new[] { "54.970 54.870 54.770", "0.030 -0.020 -0.070" }, new[] { 6, 7 }.Select(r => Row(form, r)));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void DuplicateRowsAreDeletedWithTheirPointAndTheSimpleTableMakesPointsFromTypedElevations()
        {
            // D2 lies 1 cm from D1 (a duplicate within the 0.02 threshold).
            var form = Open("SEM-S", 93000, false, "93050,92997,55.2", "D1", "93050.01,92997,55.3", "D2", "93020,93000,52", "D3");
            try
            {
                HostSession.Type("select listBox2 0", "click button5", "set textBox12 0,005", "click button2");
                var g2 = Grid(form, "dataGridView2");
                // A threshold typed with a decimal comma (0,005) is 0.005, below D2's 1 cm: no duplicate.
                Assert.DoesNotContain(g2.Rows.Cast<DataGridViewRow>(), r => r.DefaultCellStyle.BackColor == System.Drawing.Color.Magenta);
                HostSession.Type("set textBox12 0.02", "click button2");
                Assert.Equal(new[] { "0+050.01" }, g2.Rows.Cast<DataGridViewRow>().Where(r => r.DefaultCellStyle.BackColor == System.Drawing.Color.Magenta).Select(r => r.Cells[1].Value));
                HostSession.Type("click button7", "click 1 - Grid + Plan");
                Assert.Equal(new[] { "0+020", "0+050" }, g2.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => r.Cells[1].Value));
                Assert.Equal(new[] { "D1", "D3" }, Points().Select(p => p.RawDescription));
                // The simple table: one row a station, the offsets as column headers; a typed elevation becomes a point.
                HostSession.Type("click button1", "cell dataGridView1 1 2 55.25", "click button15");
                var g1 = Grid(form, "dataGridView1");
                Assert.Equal(new[] { "KM", "0.00", "3" }, g1.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                Assert.Equal(new object[] { 0.0, 50.0, 100.0 }, g1.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                var made = Points().Skip(2).Select(p => p.RawDescription + " " + p.Location.Z).ToArray();
                Assert.Equal(6, made.Length);
                Assert.Contains("KM:50 OF:3 55.25", made);
                // An empty step box makes no station rows and raises nothing.
                HostSession.Type("set textBox4 ", "click button1");
                Assert.Empty(g1.Rows);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ChoosingTheOffsetRuleKeepsTheCrossSlopeSource()
        {
            // The superelevation as cross slope (none on this alignment: 0 %, not the typed 2 %), then the "only table offsets" rule.
            var form = Open("SEM-R", 94000, false);
            try
            {
                HostSession.Type("check radioButton1", "check radioButton4", "select listBox2 0", "click button5");
                Assert.True(((RadioButton)form.Controls.Find("radioButton1", true)[0]).Checked);
                Assert.Equal("50 50", Row(form, 2));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void SuperelevationTakesTheOutsideLaneSlopeFallingOutwardOnEachSide()
        {
            // A crowned road: both outside lanes fall 2 % outward (Civil's sign: rise per outward metre), inside lanes 5 %.
            var form = Open("SEM-D", 95000, false);
            try
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var al = Civil.GetAlignmentIds().Cast<ObjectId>().Select(id => (Alignment)tr.GetObject(id, OpenMode.ForWrite)).Single(x => x.Name == "SEM-D");
                    var cs = al.SuperelevationCriticalStations.Add(0);
                    cs.SetSlope(SuperelevationCrossSegmentType.LeftOutLane, -0.02); cs.SetSlope(SuperelevationCrossSegmentType.RightOutLane, -0.02);
                    cs.SetSlope(SuperelevationCrossSegmentType.LeftInLane, -0.05); cs.SetSlope(SuperelevationCrossSegmentType.RightInLane, -0.05);
                    tr.Commit();
                }
                HostSession.Type("set textBox3 -3", "click button3", "check radioButton1", "select listBox2 0", "click button5");
                var g = Grid(form, "dataGridView1");
                System.Func<double, object> at = o => g[Enumerable.Range(1, g.ColumnCount - 1).Single(c => System.Convert.ToDouble(g[c, 0].Value) == o), 2].Value;
                Assert.Equal(new object[] { 49.94, 50.0, 49.94 }, new[] { -3, 0, 3 }.Select(o => at(o)));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void TheEarlierTableBuilderTakesAStartKmEqualToTheEndKm()
        {
            // The earlier design-table builder (kept beside button5's), on the range 100-100 that holds no step.
            var form = Open("SEM-E", 96000, false);
            try
            {
                HostSession.Type("select listBox2 0", "set textBox7 100");
                typeof(KesitRolevesindenNoktaUret).GetMethod("button5_ClickESKISI", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { null, System.EventArgs.Empty });
                Assert.Equal(2, Grid(form, "dataGridView1").Rows.Count);
            }
            finally { form.Dispose(); }
        }

        static CogoPoint[] Points() => Civil.CogoPoints.Cast<ObjectId>().Select(id => (CogoPoint)id.GetObject(OpenMode.ForRead)).ToArray();
    }
}
