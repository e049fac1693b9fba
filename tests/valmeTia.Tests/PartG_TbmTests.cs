using System.Linq;
using System.Windows.Forms;
using _valmeTia.TBMProgressModulu;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class PartG_TbmTests
    {
        [Fact]
        public void ProgressStepsBecomeRingsAndOverlapsSnapToTheLastRing()
        {
            HostSession.Type("ALIGNMENT", "TBM-R1", "1000", "0,0", "500,0", "");
            var form = new TbmIlerlemeForm();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                var combo = (ComboBox)form.Controls.Find("cmbAlignment", true)[0];
                int index = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "TBM-R1");
                HostSession.Type("select cmbAlignment " + index, "set txtTbm TBMG", "set txtStartKm 1+000", "set txtEndKm 1015", "set txtRingLength 1.5", "click btnSave");
                var engine = new XRecordEngine();
                var rings = engine.GetRings("TBMG");
                Assert.Equal(10, rings.Count);
                Assert.Equal(1013.5, rings.Single(r => r.ringNo == 10).km, 6);

                // 1012-1018 overlaps rings 9 and 10: the dialog's "snap" moves the step to 1015-1021.
                string output = HostSession.Type("set txtStartKm 1012", "set txtEndKm 1018", "click btnSave", "click Son Ring KM'sine Düzelt");
                rings = engine.GetRings("TBMG");
                Assert.Equal(14, rings.Count);
                Assert.Equal(1015.0, rings.Single(r => r.ringNo == 11).km, 6);
                var steps = engine.GetProgressSteps().Where(s => s.Tbm == "TBMG").OrderBy(s => s.FirstRingNo).ToList();
                Assert.Equal(new[] { 1, 11 }, steps.Select(s => s.FirstRingNo));
                Assert.Equal(1021.0, steps[1].EndKm, 6);
                Assert.All(engine.GetRingRoutes("TBMG").Values, r => Assert.Equal("TBM-R1", r.AlignmentName));

                // Cancelling the dialog stores nothing.
                HostSession.Type("set txtStartKm 1000", "set txtEndKm 1003", "click btnSave", "click İptal");
                Assert.Equal(14, engine.GetRings("TBMG").Count);
            }
            finally { form.Close(); }
        }
    }
}
