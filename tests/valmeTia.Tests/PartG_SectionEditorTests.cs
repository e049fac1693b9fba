using System.Linq;
using System.Windows.Forms;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class PartG_SectionEditorTests
    {
        [Fact]
        public void SectionEditorOpensOnlyWithTheSectionRightAndListsTheAlignmentsProfiles()
        {
            Assert.DoesNotContain("Unknown command", HostSession.Type("1E1_KESIT_EDITORU"));
            Assert.Empty(Application.OpenForms.OfType<KesitRolevesindenNoktaUret>());

            string a = HostSession.Type("ALIGNMENT", "KES-A", "0", "40000,40000", "40100,40000", "");
            a = System.Text.RegularExpressions.Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value;
            HostSession.Type("PROFILE", a, "KES-P", "0,50", "100,60", "");
            var form = new KesitRolevesindenNoktaUret();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                // Choosing an alignment selects the list's first one again (the form resets it to index 0), whose
                // profiles are then listed.
                HostSession.Type("select listBox3 0");
                var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                string[] expected;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var first = (Autodesk.Civil.DatabaseServices.Alignment)tr.GetObject(civil.GetAlignmentIds()[0], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    expected = first.GetProfileIds().Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                        .Select(id => ((Autodesk.Civil.DatabaseServices.Profile)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Name).ToArray();
                }
                var profiles = (ListBox)form.Controls.Find("listBox2", true)[0];
                Assert.Equal(expected, profiles.Items.Cast<object>().Select(x => x.ToString()));
                // The survey table starts with the KM column and the axis offset (0.00).
                var table = (DataGridView)form.Controls.Find("dataGridView1", true)[0];
                Assert.Equal("KM", table.Columns[0].HeaderText);
                Assert.Equal("0.00", table.Rows[0].Cells[1].Value?.ToString() ?? table.Columns[1].HeaderText);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void SectionEditorsFilterButtonMakesAGroupOfTheLinesAtTheInterval()
        {
            string a = HostSession.Type("ALIGNMENT", "FLT-A", "0", "50000,50000", "50100,50000", "");
            var aId = new Autodesk.AutoCAD.DatabaseServices.Handle(System.Convert.ToInt64(System.Text.RegularExpressions.Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value, 16));
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A user's sample line group: a line every 10 m from 0 to 100 (left, on the alignment, right, as Civil makes them).
                var g = Autodesk.Civil.DatabaseServices.SampleLineGroup.Create("FLT-SLG", db.GetObjectId(false, aId, 0));
                for (int st = 0; st <= 100; st += 10)
                    Autodesk.Civil.DatabaseServices.SampleLine.Create("SL" + st, g, new Autodesk.AutoCAD.Geometry.Point2dCollection { new Autodesk.AutoCAD.Geometry.Point2d(50000 + st, 49990), new Autodesk.AutoCAD.Geometry.Point2d(50000 + st, 50000), new Autodesk.AutoCAD.Geometry.Point2d(50000 + st, 50010) });
                tr.Commit();
            }
            var editor = new KesitRolevesindenNoktaUret();
            try
            {
                HostSession.Behind(editor, "click Enkesit Filtreleme");
                var filter = Application.OpenForms.OfType<EnkesitFiltreleme>().Single();
                int k = ((ListBox)filter.Controls.Find("listBox2", true)[0]).Items.IndexOf("FLT-A");
                string o = HostSession.Type("select listBox2 " + k, "select listBox3 0", "set textBox1 20", "set textBox2 0", "click button1", "close");
                Assert.Contains("FLT-A_Filtered_20m", o);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var al = (Autodesk.Civil.DatabaseServices.Alignment)tr.GetObject(db.GetObjectId(false, aId, 0), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    var made = al.GetSampleLineGroupIds().Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                        .Select(id => (Autodesk.Civil.DatabaseServices.SampleLineGroup)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Single(x => x.Name == "FLT-A_Filtered_20m");
                    var stations = made.GetSampleLineIds().Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                        .Select(id => System.Math.Round(((Autodesk.Civil.DatabaseServices.SampleLine)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Station, 3));
                    Assert.Equal(new[] { 0.0, 20, 40, 60, 80, 100 }, stations);
                    al.UpgradeOpen(); al.Erase(); tr.Commit(); // the other section-editor test takes the first alignment
                }
            }
            finally { editor.Dispose(); } // not Close: closing saves its table columns into the drawing
        }
    }
}
