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
    }
}
