/*
 * Exercises the tunnel form end to end in the host session: opening it, the TBM progress window,
 * making type-section blocks from circles, importing and reloading the station table, slicing
 * table rows by station, and a full survey comparison run. Most tests open a TunelTuru as a
 * modeless dialog and drive its controls by name through HostSession.Type. They then read back
 * controls, private result lists by reflection, or records stored in the drawing. Each test that
 * opens the form closes it and the AnaForm it leaves behind in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>
    /// The shared "host" collection keeps xUnit from running these tests in parallel with the
    /// others that use the one drawing session.
    /// </summary>
    [Collection("host")]
    public class TunnelTests
    {
        [Fact]
        public void TunnelControlOpensOnlyWithTheTunnelRight()
        {
            // The host knows the command, yet in this session it opens no TunelTuru, which the
            // test's name ties to the tunnel right.
            string output = HostSession.Type("1E1_TUNEL_KONTROLU");
            Assert.DoesNotContain("Unknown command", output);
            Assert.Empty(Application.OpenForms.OfType<TunelTuru>());

            var form = new TunelTuru();
            // The form is shown with no owner and without keeping its size and position, as the
            // other tests also do.
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                // The form loaded its language texts (Dil list 13) and its defaults.
                Assert.Equal("Bloklari Listele", form.Controls.Find("button4", true)[0].Text);
                // The table has three columns: start station, end station and type-section name.
                Assert.Equal(3, ((DataGridView)form.Controls.Find("dataGridView2", true)[0]).Columns.Count);
            }
            finally { Close(form); }
        }

        [Fact]
        public void TbmProgressOpensFromTheTunnelForm()
        {
            var form = new TunelTuru();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                HostSession.Type("click btnTbmIlerleme");
                // Single fails unless exactly one TBM progress window opened.
                var tbm = Application.OpenForms.OfType<_valmeTia.TBMProgressModulu.TbmIlerlemeForm>().Single();
                tbm.Close();
            }
            finally { Close(form); }
        }

        [Fact]
        public void TypeSectionBlockIsCreatedFromACircleAndListedAsTbm()
        {
            string c = HostSession.Type("CIRCLE", "9000,9000", "3");
            string circle = System.Text.RegularExpressions.Regex.Match(c, @"handle=(\w+)").Groups[1].Value;
            var form = new TunelTuru();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                // The block name is typed in textBox20; button23 then takes the circle, a base
                // point at its centre, "" to end the selection and OK to confirm.
                string output = HostSession.Type("set textBox20 TBM_R3", "click button23", circle, "9000,9000", "", "OK");
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    Assert.True(bt.Has("TBM_R3"));
                    // A block made from a circle must be recorded with the TBM kind.
                    Assert.Equal(TunelTipKesitKind.TBM, TunelTipKesitMetaStore.GetKind(db, tr, "TBM_R3"));
                }
                // The block list (filtered by the name box) shows the new type section.
                HostSession.Type("set textBox9 TBM_R", "click button4");
                // The name in column 1 must be among the blocks that button4 lists under the
                // "TBM_R" filter.
                var grid = (DataGridView)form.Controls.Find("dataGridView1", true)[0];
                Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[1].Value == "TBM_R3");
            }
            finally { Close(form); }
        }

        [Fact]
        public void TunnelTableIsImportedFromATabSeparatedFile()
        {
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "partG_tunel_" + System.Guid.NewGuid().ToString("N") + ".txt");
            // The file holds two rows whose start, end and name are separated by tabs.
            System.IO.File.WriteAllText(file, "1000\t1100\tTBM_A\n1100\t1250\tNATM_B\n");
            var form = new TunelTuru();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                // BT_FileImport opens the import step, textBox1 takes the path and button2 imports
                // it.
                HostSession.Type("click BT_FileImport", "set textBox1 " + file, "click button2");
                var grid = (DataGridView)form.Controls.Find("dataGridView2", true)[0];
                // The grid's placeholder new row is skipped, and each row's cell values are joined
                // with "|".
                var rows = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(x => x.Value))).ToList();
                Assert.Equal(new[] { "1000|1100|TBM_A", "1100|1250|NATM_B" }, rows);
                // The saved table, one cell left empty, reloads with every value in its column.
                System.IO.File.WriteAllText(TunelDataPath.GetFilePath(), "1000\t\tTBM_A\r\n1100\t1250\tNATM_B\r\n");
                // button20 reloads the file just written; its CRLF line ends are read the same
                // way, and the empty middle cell stays empty, so NATM_B stays in the third column.
                HostSession.Type("click button20");
                Assert.Equal(new[] { "1000||TBM_A", "1100|1250|NATM_B" }, grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(x => x.Value))));
            }
            finally { Close(form); }
        }
    
        [Fact]
        public void SliceRowsMatchTheRangesWhenTheListsAreFilledAgain()
        {
            // A grid that is not on any form is enough here, since only its rows are read.
            var grid = new DataGridView();
            foreach (string c in new[] { "a", "b", "c" }) grid.Columns.Add(c, c);
            grid.Rows.Add("1000", "1100", "TBM_A");
            grid.Rows.Add("1100", "1250", "NATM_B");
            // Every list is set to a new empty list before the first call.
            var fill = new fillListForSlice { AllList = new List<double>(), tipList = new List<string>(), retList0 = new List<double>(), retList1 = new List<double>(),
                retList2 = new List<string>(), retList3 = new List<int>(), retList4 = new List<int>(), rowA = new List<int>(), rowB = new List<int>() };
            // The first call, for station 1050, leaves its results in the same object.
            fill.FillListForSlice(new List<double> { 1050 }, grid);
            // The second fill (station 1200, inside the second range) gives one row, the second, as the first fill did for 1050.
            var result = fill.FillListForSlice(new List<double> { 1200 }, grid);
            // Station 1200 lies in the second range only, and nothing from the 1050 call may carry
            // over; 2 is the second grid row in both cell lists.
            Assert.Equal(new[] { "NATM_B" }, result.betweenType);
            Assert.Equal(new[] { 2 }, result.gridCellA);
            Assert.Equal(new[] { 2 }, result.gridCellB);
        }

        /// <summary>Closing the tunnel form returns to the main menu (AnaForm); the test closes that too.</summary>
        private static void Close(Form form)
        {
            form.Close();
            foreach (var f in Application.OpenForms.OfType<AnaForm>().ToList()) f.Close();
        }

        private static List<double> Field(TunelTuru form, string name)
            => (List<double>)typeof(TunelTuru).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);

        [Fact]
        public void SurveyedRingsAreComparedWithTheTypeSectionDrawnRecordedAndAnalysed()
        {
            var inv = CultureInfo.InvariantCulture;
            // The alignment runs east from 20000,20000 and starts at station 1000.
            string a = HostSession.Type("ALIGNMENT", "TUN-A", "1000", "20000,20000", "20100,20000", "");
            a = System.Text.RegularExpressions.Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value;
            HostSession.Type("PROFILE", a, "TUN-P", "1000,100", "1100,100", "");
            // The radius 3 circle becomes the TBM type section.
            string circle = System.Text.RegularExpressions.Regex.Match(HostSession.Type("CIRCLE", "25000,25000", "3"), @"handle=(\w+)").Groups[1].Value;
            // Two surveyed rings (8 points, R = 3.05) on the tunnel axis (the profile) at 1010 and 1020.
            var lines = new List<string> { "COGOPOINT" };
            // The rings lie at stations 1010 and 1020.
            foreach (int st in new[] { 10, 20 })
                for (int k = 0; k < 8; k++)
                {
                    double th = (15 + k * 45) * Math.PI / 180;
                    // y goes round 20000 and z round 100, so each ring is centred on the tunnel
                    // axis; each point is 0.01 further along than the last.
                    lines.Add((20000 + st + 0.01 * k).ToString(inv) + "," + (20000 - 3.05 * Math.Cos(th)).ToString(inv) + "," + (100 + 3.05 * Math.Sin(th)).ToString(inv));
                    lines.Add("R" + k);
                }
            lines.Add("");
            string points = string.Join(" ", System.Text.RegularExpressions.Regex.Matches(HostSession.Type(lines.ToArray()), @"CogoPoint \d+ handle=(\w+)")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value));
            var form = new TunelTuru();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                // Makes the block TBM_S from the circle, with its centre as base point.
                HostSession.Type("set textBox20 TBM_S", "click button23", circle, "25000,25000", "", "OK");
                var lb1 = (ListBox)form.Controls.Find("listBox1", true)[0];
                int ai = lb1.Items.Cast<object>().ToList().FindIndex(x => x.ToString() == "TUN-A");
                // The drawing may hold another tunnel table from earlier runs: start from an empty one.
                ((DataGridView)form.Controls.Find("dataGridView2", true)[0]).Rows.Clear();
                // A Turkish user with the tolerance as the form writes a suggestion (1.5, not 15).
                var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // The tr-TR culture uses a comma as its decimal separator, so the run sees "1.5"
                // as a Turkish user would type it.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
                string output = HostSession.Type("select listBox1 " + ai, "click listBox1", "select listBox2 0", "click listBox2",
                    "cell dataGridView2 0 0 1000", "cell dataGridView2 0 1 1100", "cell dataGridView2 0 2 TBM_S",
                    "set textBox1 1.5", "click button1", points, "30000,30000", "", "");
                // The culture is restored right after the run, so the assertions format and parse
                // numbers as before.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                Assert.Contains("2 kesit, ", output);
                // (0 + 0.01 + … + 0.07) / 8 = 0.035, so the mean stations are 1010.035 and
                // 1020.035.
                Assert.Equal(new[] { 1010.035, 1020.035 }, Field(form, "ortKMs").Select(x => Math.Round(x, 3)));
                // Actual: the 8-point ring polygon; design: the 3 m circle; the in/out regions close the balance.
                double act = 8 / 2.0 * 3.05 * 3.05 * Math.Sin(Math.PI / 4);
                // 8/2 × 3.05² × sin 45° = 26.312 m², the area of a regular octagon whose vertices
                // lie at 3.05.
                Assert.All(Field(form, "actA"), x => Assert.Equal(act, x, 3));
                // 9π ≈ 28.274 m², the area of the 3 m circle, checked to one decimal.
                Assert.All(Field(form, "desA"), x => Assert.Equal(Math.PI * 9, x, 1));
                for (int i = 0; i < 2; i++)
                {
                    // The vertices at 3.05 lie outside the 3 m circle, while the edge midpoints at
                    // 3.05·cos 22.5° ≈ 2.818 lie inside it, so both regions have area.
                    Assert.True(Field(form, "outA")[i] > 0 && Field(form, "inA")[i] > 0);
                    // 26.312 − outside + inside must give 28.274 to 0.01 m².
                    Assert.Equal(Field(form, "desA")[i], Field(form, "actA")[i] - Field(form, "outA")[i] + Field(form, "inA")[i], 2);
                }
                // The design regions stay whole in the drawing after the balance.
                var slpA = (List<Autodesk.AutoCAD.DatabaseServices.ObjectId>)typeof(TunelTuru).GetField("slpA", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                // After the balance the design regions in slpA must still each have area 9π.
                Assert.All(slpA, id => Assert.Equal(Math.PI * 9, ((Autodesk.AutoCAD.DatabaseServices.Region)id.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Area, 1));

                // The section preview reads the two drawn sections back from the drawing's registry and lists them.
                form.Show();
                // button22 is clicked on the shown form.
                Assert.Contains("2 kesit canlı olarak okundu", HostSession.Type("click button22"));
                var preview = Application.OpenForms.OfType<TunelKesitPreviewForm>().Single();
                // The preview's section list is private and is read by reflection.
                var list = (ListBox)typeof(TunelKesitPreviewForm).GetField("_sectionList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(preview);
                Assert.Equal(2, list.Items.Count);
                preview.Close();

                // The geometry analysis fits the ring to each drawn survey outline.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Reads the latest recorded run from the drawing and fits a ring to each drawn
                // survey outline.
                var result = TunelKesitGeometriAnalizi.AnalyzeLatest(doc, doc.Editor);
                Assert.True(result.Success, result.Error);
                // Both sections count as TBM, because TBM_S was made from a circle.
                Assert.Equal(2, result.TbmSections);
                var run = TunelKesitCizimKaydi.LoadLatest(doc.Database);
                Assert.All(run.Sections, s =>
                {
                    // The fitted radius equals the surveyed 3.05; the centre offsets are 0 because
                    // the rings are centred on (y 20000, z 100); the project diameter is 6, twice
                    // the 3 m circle.
                    Assert.Equal(3.05, s.FitRadius, 6);
                    Assert.Equal(0.0, s.CenterOffsetX, 3);
                    Assert.Equal(0.0, s.CenterOffsetY, 3);
                    Assert.Equal(6.0, s.ProjectDiameter, 3);
                });
            }
            finally { Close(form); }
        }
    }
}
