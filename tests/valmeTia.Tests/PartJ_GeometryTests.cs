using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class PartJ_GeometryTests
    {
        [Fact]
        public void TextBecomesClosedOutlinePolylinesAtItsPositionAndHeight()
        {
            string made = HostSession.Type("TEXT", "100,50", "10", "IL");
            string handle = made.Substring(made.IndexOf("handle=") + 7).Trim();
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            int before = ms.Cast<ObjectId>().Count();

            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new _valmeTia.Txt2GeomUI());
            HostSession.Type("click btnPlaceGeom", handle, "close");

            var outlines = ms.Cast<ObjectId>().Skip(before).Select(id => id.GetObject(OpenMode.ForRead)).OfType<Polyline>().ToList();
            Assert.True(outlines.Count >= 2, "one outline or more per letter");
            Assert.All(outlines, p => Assert.True(p.Closed));
            var min = outlines.Min(p => p.GeometricExtents.MinPoint.Y);
            var max = outlines.Max(p => p.GeometricExtents.MaxPoint.Y);
            Assert.InRange(min, 49.0, 51.0);
            Assert.InRange(max - min, 8.0, 12.0);
            Assert.True(outlines.Min(p => p.GeometricExtents.MinPoint.X) >= 99.0);
        }
    }
}
