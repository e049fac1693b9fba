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
    }
}
