using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class ChannelTraceTests
    {
        /// <summary>
        /// TIN_KANAL_KAPAT: the trace follows the TIN's outer loop from (0,0) through (10,0) to (10,10) and closes
        /// back; the TIN points inside that triangle go (only (8,2): the trace's corners lie on its outline and stay),
        /// and the traced polygon stays on 1E1_HelperWaste.
        /// </summary>
        [Fact]
        public void TracingAlongTheTinBorderDeletesThePointsInsideTheClosedTrace()
        {
            HostSession.Type("LAYER", "1E1_HelperWaste");
            string made = HostSession.Type("TINSURFACE", "Kanal", "2000,0,10", "2010,0,10", "2010,10,11", "2000,10,11", "2003,6,9", "2002,8,10", "2008,2,10", "");
            string tin = Regex.Match(made, @"TinSurface handle=(\w+)").Groups[1].Value;

            // Escape during a drag abandons the trace: no polygon, no point deleted.
            string cancelled = HostSession.Type("TIN_KANAL_KAPAT", tin, "2000.1,0.1", "2010,0.2", "", "2010,9.8", "", "*cancel*");
            Assert.DoesNotContain("Polygon oluşturuldu", cancelled);

            string run = HostSession.Type("TIN_KANAL_KAPAT", tin, "2000.1,0.1", "2010,0.2", "", "2010,9.8", "Kapat");

            Assert.Contains("Polygon oluşturuldu ve yüzeye uygulandı.", run);
            Assert.Contains("silinen nokta 1", run);
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var surface = (TinSurface)tr.GetObject(db.GetObjectId(false, new Handle(System.Convert.ToInt64(tin, 16)), 0), OpenMode.ForRead);
                var left = surface.Vertices.Cast<TinSurfaceVertex>().Select(v => v.Location).ToList();
                Assert.DoesNotContain(left, p => p.X == 2008 && p.Y == 2);
                Assert.Contains(left, p => p.X == 2002 && p.Y == 8);
                Assert.Contains(left, p => p.X == 2003 && p.Y == 6);
                Assert.Contains(left, p => p.X == 2000 && p.Y == 0);
            }
        }
    }
}
