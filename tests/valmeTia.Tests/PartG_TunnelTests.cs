using System.Linq;
using System.Windows.Forms;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class PartG_TunnelTests
    {
        [Fact]
        public void TunnelControlOpensOnlyWithTheTunnelRight()
        {
            string output = HostSession.Type("1E1_TUNEL_KONTROLU");
            Assert.DoesNotContain("Unknown command", output);
            Assert.Empty(Application.OpenForms.OfType<TunelTuru>());

            var form = new TunelTuru();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                // The form loaded its language texts (Dil list 13) and its defaults.
                Assert.Equal("Bloklari Listele", form.Controls.Find("button4", true)[0].Text);
                Assert.Equal(3, ((DataGridView)form.Controls.Find("dataGridView2", true)[0]).Columns.Count);
            }
            finally { form.Close(); }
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
                string output = HostSession.Type("set textBox20 TBM_R3", "click button23", circle, "9000,9000", "", "OK");
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    Assert.True(bt.Has("TBM_R3"));
                    Assert.Equal(TunelTipKesitKind.TBM, TunelTipKesitMetaStore.GetKind(db, tr, "TBM_R3"));
                }
                // The block list (filtered by the name box) shows the new type section.
                HostSession.Type("set textBox9 TBM_R", "click button4");
                var grid = (DataGridView)form.Controls.Find("dataGridView1", true)[0];
                Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[1].Value == "TBM_R3");
            }
            finally { form.Close(); }
        }

        [Fact]
        public void TunnelTableIsImportedFromATabSeparatedFile()
        {
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "partG_tunel_" + System.Guid.NewGuid().ToString("N") + ".txt");
            System.IO.File.WriteAllText(file, "1000\t1100\tTBM_A\n1100\t1250\tNATM_B\n");
            var form = new TunelTuru();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                HostSession.Type("click BT_FileImport", "set textBox1 " + file, "click button2");
                var grid = (DataGridView)form.Controls.Find("dataGridView2", true)[0];
                var rows = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(x => x.Value))).ToList();
                Assert.Equal(new[] { "1000|1100|TBM_A", "1100|1250|NATM_B" }, rows);
            }
            finally { form.Close(); }
        }
    }
}
