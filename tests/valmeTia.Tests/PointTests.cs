/*
 * Runs scripted commands in the shared drawing and checks the COGO points they leave behind. Each
 * test first erases every COGO point, then creates its own points or polylines. It runs a command
 * with a sequence of dialog actions and asserts on the returned text and on the points read back.
 * Points() returns them ordered by point number, so assertions by index are stable. Tests in the
 * "host" collection do not run in parallel with each other, which matters because they all edit
 * the same drawing.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class PointTests
    {
        private static CogoPoint[] Points()
        {
            var civil = CivilApplication.ActiveDocument;
            return civil.CogoPoints.Cast<ObjectId>().Select(id => (CogoPoint)id.GetObject(OpenMode.ForRead)).OrderBy(p => p.PointNumber).ToArray();
        }

        private static void ClearPoints()
        {
            // The ids are copied into a list before erasing, so the loop does not walk the
            // collection it is changing.
            foreach (ObjectId id in CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().ToList()) id.GetObject(OpenMode.ForWrite).Erase();
        }

        [Fact]
        public void PointEditorShiftsElevationsOfAllFilteredPointsOnApply()
        {
            ClearPoints();
            // Creates two points at elevations 10 and 11.5, described TREE and POLE, and then
            // gives an empty answer.
            HostSession.Type("COGOPOINT", "100,200,10", "TREE", "105,210,11.5", "POLE", "");
            // Selects both filtered points and sets 0.5 in TextBox#5 as the shift to apply.
            string output = HostSession.Type("1E1_NOKTA_LISTESI", "click Filtrelenenlerin tümünü seç", "set TextBox#5 0.5",
                "click ΔX / ΔY / ΔZ Uygula", "click DWG'ye Uygula", "Yes", "OK", "close");
            Assert.Contains("2 nokta değiştirildi", output);
            // Each elevation rises by 0.5: 10 becomes 10.5 and 11.5 becomes 12.0.
            Assert.Equal(new[] { 10.5, 12.0 }, Points().Select(p => p.Elevation).ToArray());
        }

        [Fact]
        public void CornerPointsOfAClosedFoundationWithOuterOffsetBecomeCodedCogoPoints()
        {
            ClearPoints();
            string pl = HostSession.Type("PLINE", "0,0", "10,0", "10,5", "0,5", "C");
            // 7 is the length of "handle=", so the rest of the output is the polyline's handle.
            string handle = pl.Substring(pl.IndexOf("handle=") + 7).Trim();
            // A closed 10 x 5 rectangle with a 0.5 outer offset gives 4 corners plus 4 offset
            // corners, so 8 points.
            string output = HostSession.Type("CORNERPOINT", "click Kenar Objelerini Seç", handle, "set TextBox#6 0.5",
                "check Ofset köşelerini üret", "click ANALİZ / ÖNİZLE", "click COGO NOKTALARI ÜRET", "OK", "close");
            Assert.Contains("8 adet COGO noktası üretildi", output);
            var points = Points();
            // The lowest-numbered point carries the first code.
            Assert.Equal("TK001", points[0].RawDescription);
            // (10.5, 5.5) is corner (10, 5) moved 0.5 outward on each axis, and (0, 5) is an
            // unshifted corner.
            Assert.Contains(points, p => p.Location.IsEqualTo(new Point3d(10.5, 5.5, 0)));
            Assert.Contains(points, p => p.Location.IsEqualTo(new Point3d(0, 5, 0)));
            var group = CivilApplication.ActiveDocument.PointGroups["TEMEL_KOSE_COGO"];
            Assert.Equal(8, ((PointGroup)group.GetObject(OpenMode.ForRead)).GetPointNumbers().Length);
        }

        [Fact]
        public void AZeroLengthLineAtACornerLeavesTheOutlineClosed()
        {
            ClearPoints();
            // The outline is closed by repeating the start vertex instead of "C", and the line
            // that follows starts and ends at corner (110, 5).
            string pl = HostSession.Type("PLINE", "100,0", "110,0", "110,5", "100,5", "100,0", "");
            string line = HostSession.Type("LINE", "110,5", "110,5");
            string handles = pl.Substring(pl.IndexOf("handle=") + 7).Trim() + " " + line.Substring(line.IndexOf("handle=") + 7).Trim();
            string output = HostSession.Type("CORNERPOINT", "click Kenar Objelerini Seç", handles, "click ANALİZ / ÖNİZLE", "click COGO NOKTALARI ÜRET", "OK", "close");
            // Only the rectangle's 4 corners come out, so the zero-length line adds no point.
            Assert.Contains("4 adet COGO noktası üretildi", output);
        }
    
        [Fact]
        public void DuplicatePointsWithinToleranceKeepTheSmallerNumber()
        {
            ClearPoints();
            // The third point is 0.005 from the first (a 3-4-5 triangle with legs 0.004 and
            // 0.003), and the second lies far from both.
            HostSession.Type("COGOPOINT", "0,0,1", "A", "50,50,2", "B", "0.004,0.003,1", "A2", "");
            string output = HostSession.Type("1E1_NOKTA_LISTESI", "click Tüm Noktalarda Çiftleri Bul", "click Her Çift Noktadan Küçük No Kalsın",
                "Yes", "OK", "click DWG'ye Uygula", "Yes", "OK", "close");
            Assert.Contains("1 nokta silindi", output);
            // Points 1 and 3 form a duplicate pair, so number 3 is deleted and 1 and 2 remain.
            Assert.Equal(new uint[] { 1, 2 }, Points().Select(p => p.PointNumber).ToArray());
        }
    }
}
