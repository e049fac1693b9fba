/*
 * Runs the sharp-corner grading end to end through the typed command line and the surface analysis
 * form, then calls its engine directly to check what it refuses. The first test grades a pad out
 * to a flat ground TIN and measures both the daylight line and the new grading surface. The second
 * feeds it invalid slopes and an open line with no chosen side.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class GradingTests
    {
        [Fact]
        public void SharpCornerGradingOfAPadDaylightsOnTheGroundAtTheFillSlope()
        {
            StandIn.Host.OpenDrawing();
            // A 10 x 5 pad at 102 on flat ground at 100; fill 3H:2V (2 typed with a decimal comma) reaches the ground 3 m out.
            string s = HostSession.Type("TINSURFACE", "EG-GRD", "-100,-100,100", "200,-100,100", "200,200,100", "-100,200,100", "50,50,100", "",
                "PLINE", "0,0,102", "10,0,102", "10,5,102", "0,5,102", "C");
            // 16 is the length of "Polyline handle=", so the rest of the output is the new
            // polyline's handle.
            string pl = s.Substring(s.IndexOf("Polyline handle=") + 16).Trim();
            string f = HostSession.Type("FEATURELINE", pl, "PAD");
            string fl = f.Substring(f.IndexOf("handle=") + 7).Trim();
            // The surfaces that exist before grading are noted, so that the grading TIN can later
            // be found among the new ones.
            var surfaces = new System.Collections.Generic.HashSet<ObjectId>(CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>());

            // The ribbon's command opens the surface analysis only behind the licence gate: the form itself is opened here.
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new _valmeTia.YuzeyAnaliz());
            string output = HostSession.Type("click Köşeli Grading", fl, "select ComboBox#2 0", "set TextBox#3 2,0", "click OLUŞTUR", "OK", "close", "close");
            Assert.Contains("Araziye keskin köşeli grading oluşturuldu", output);

            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            // Takes the last feature line in the space with more than two points as the daylight
            // line that the grading left.
            var daylight = ms.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<FeatureLine>()
                .Where(x => x.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints).Count > 2).Last();
            var points = daylight.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints).Cast<Point3d>().ToList();
            // Each pad corner moves 3 m out on both axes: (0,0)..(10,5) becomes (-3,-3)..(13,8),
            // all at ground level 100.
            foreach (var corner in new[] { new Point3d(-3, -3, 100), new Point3d(13, -3, 100), new Point3d(13, 8, 100), new Point3d(-3, 8, 100) })
                Assert.Contains(points, p => p.DistanceTo(corner) < 0.01);

            var grading = CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>().Where(id => !surfaces.Contains(id))
                .Select(id => (TinSurface)id.GetObject(OpenMode.ForRead)).First(t => t.Name == "PELNEVIO_GRADING_PAD_ARAZI");
            // At x = -1.5, halfway down the 3 m fill slope from the pad edge, the height is 102 -
            // 1.5 × 2/3 = 101.
            Assert.Equal(101.0, grading.FindElevationAtXY(-1.5, 2.5), 3);
        }
    
        [Fact]
        public void GradingRefusesFlatSlopesAndAnOpenLineWithoutItsSide()
        {
            // An open two-vertex line from (0,0) to (10,0) at 102, so grading from it needs a side
            // to be chosen.
            string s = HostSession.Type("TINSURFACE", "EG-RULE", "-100,-100,100", "200,-100,100", "200,200,100", "", "PLINE", "0,0,102", "10,0,102", "");
            string pl = s.Substring(s.IndexOf("Polyline handle=") + 16).Trim();
            string f = HostSession.Type("FEATURELINE", pl, "OPEN");
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            ObjectId flId, surfaceId;
            db.TryGetObjectId(new Handle(long.Parse(f.Substring(f.IndexOf("handle=") + 7).Trim(), System.Globalization.NumberStyles.HexNumber)), out flId);
            surfaceId = CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>().First(id => ((TinSurface)id.GetObject(OpenMode.ForRead)).Name == "EG-RULE");
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var options = new _valmeTia.KoseliGradingOptions { SourceFeatureLineId = flId, TargetSurfaceId = surfaceId, CutSlope = 0, FillSlope = 0.5 };
            // Slopes are checked first: although no side is chosen either, a zero cut slope still
            // gives the argument error.
            var flat = Assert.Throws<System.ArgumentException>(() => _valmeTia.KoseliGradingEngine.Run(doc, options));
            Assert.Contains("eğimleri sıfırdan büyük", flat.Message);
            options.CutSlope = 1;
            var side = Assert.Throws<System.InvalidOperationException>(() => _valmeTia.KoseliGradingEngine.Run(doc, options));
            Assert.Contains("şev tarafı seçilmedi", side.Message);
        }
    }
}
