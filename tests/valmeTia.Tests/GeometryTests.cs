/*
 * Runs three geometry commands in the shared host session and checks what each leaves in the
 * drawing: text turned into closed outline polylines, a loft solid built from two picked sections,
 * and a named block. Each test feeds command answers through HostSession.Type and reads the handle
 * the host prints after "handle=" to find the object it drew. New entities are found by counting
 * model space first and skipping that many afterwards, so the checks see only what the command
 * added.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class GeometryTests
    {
        [Fact]
        public void TextBecomesClosedOutlinePolylinesAtItsPositionAndHeight()
        {
            string made = HostSession.Type("TEXT", "100,50", "10", "IL");
            // The 7 skipped characters are the length of "handle="; everything after them,
            // trimmed, is the text's handle.
            string handle = made.Substring(made.IndexOf("handle=") + 7).Trim();
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            int before = ms.Cast<ObjectId>().Count();

            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new _valmeTia.Txt2GeomUI());
            HostSession.Type("click btnPlaceGeom", handle, "close");

            // With the text placed at (100,50) at height 10, the outlines should span about Y 50
            // to 60 and start at X 100, which gives the 49–51 floor, the 8–12 height window and
            // the X ≥ 99 check.
            var outlines = ms.Cast<ObjectId>().Skip(before).Select(id => id.GetObject(OpenMode.ForRead)).OfType<Polyline>().ToList();
            Assert.True(outlines.Count >= 2, "one outline or more per letter");
            Assert.All(outlines, p => Assert.True(p.Closed));
            var min = outlines.Min(p => p.GeometricExtents.MinPoint.Y);
            var max = outlines.Max(p => p.GeometricExtents.MaxPoint.Y);
            Assert.InRange(min, 49.0, 51.0);
            Assert.InRange(max - min, 8.0, 12.0);
            Assert.True(outlines.Min(p => p.GeometricExtents.MinPoint.X) >= 99.0);
        }
    
        [Fact]
        public void LoftFromTheTableJoinsTheSectionsInRowOrder()
        {
            // LastIndexOf takes the final handle in the output, the one PLINE reported for the
            // shape it just closed.
            string Handle(string o) => o.Substring(o.LastIndexOf("handle=") + 7).Trim();
            string a = Handle(HostSession.Type("PLINE", "0,0,0", "2,0,0", "2,2,0", "0,2,0", "C"));
            string b = Handle(HostSession.Type("PLINE", "0,0,10", "2,0,10", "2,2,10", "0,2,10", "C"));
            var ms = (BlockTableRecord)Application.DocumentManager.MdiActiveDocument.Database.CurrentSpaceId.GetObject(OpenMode.ForRead);
            int before = ms.Cast<ObjectId>().Count();
            // The sections are 2 x 2 squares at Z 0 and Z 10, so the loft is a 2 x 2 x 10 prism
            // with volume 40.
            string output = HostSession.Type("PRODUCELOFTS", "click Kesitleri Seç", a + " " + b, "rows kesitTablosu", "click LOFT ÜRET", "close");
            Assert.Contains("2 kesitten loft üretildi", output);
            var solid = ms.Cast<ObjectId>().Skip(before).Select(id => id.GetObject(OpenMode.ForRead)).OfType<Solid3d>().Single();
            Assert.Equal(40.0, solid.MassProperties.Volume, 6);
        }

        [Fact]
        public void BlockCommandMakesTheNamedBlock()
        {
            Assert.DoesNotContain("failed", HostSession.Type("ekohito", "EKO_B1"));
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            Assert.True(((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead)).Has("EKO_B1"));
        }
    }
}
