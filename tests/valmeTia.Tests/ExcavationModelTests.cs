/*
 * Drives the excavation engine directly, without the command line. Rectangular closed bottom
 * feature lines at set elevations go through Analyze, which groups touching bottoms and finds the
 * steps between them. BuildDaylightPreview then casts slopes out to a ground given as a height
 * function of x and y. A second test checks that Analyze refuses out-of-range settings and an
 * empty source list.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.KaziModelleyici.Core;
using _valmeTia.KaziModelleyici.Services;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class ExcavationModelTests
    {
        /// <summary>
        /// Builds a closed four-corner bottom at one elevation z, counter-clockwise from (x0,y0);
        /// the handle is also used as its source handle.
        /// </summary>
        private static ExcavationSourceFeatureLine Rect(double x0, double y0, double x1, double y1, double z, string handle)
        {
            return new ExcavationSourceFeatureLine
            {
                Handle = handle, SourceHandle = handle, Role = ExcavationInputRole.Bottom, Closed = true,
                Vertices = new List<Point3d> { new Point3d(x0, y0, z), new Point3d(x1, y0, z), new Point3d(x1, y1, z), new Point3d(x0, y1, z) }
            };
        }

        [Fact]
        public void AdjacentBottomsAtTwoLevelsGiveOneGroupAStepAndADaylightRingOnFlatGround()
        {
            var sources = new List<ExcavationSourceFeatureLine> { Rect(0, 0, 10, 10, -2, "A1"), Rect(10, 0, 20, 10, -3, "A2"), Rect(100, 100, 110, 110, -1, "B1") };
            var settings = new ExcavationSettings { WorkingSpace = 0.5, CutHorizontalPerVertical = 1.0, DaylightSampleInterval = 2.0 };
            var engine = new ExcavationModelEngine();

            var result = engine.Analyze(sources, settings);

            // A1 and A2 share the edge x = 10 and form one group; B1 lies 90 m away and forms its
            // own.
            Assert.Equal(2, result.InteractionGroups.Count);
            var g = result.Groups[0];
            Assert.Equal(2, g.BottomZones.Count);
            var step = Assert.Single(g.Transitions);
            Assert.Equal(ExcavationTransitionKind.Step, step.Kind);
            // The step between the two bottoms that share an edge is -2 - (-3) = 1.0.
            Assert.Equal(1.0, step.ElevationDifference, 6);
            Assert.Single(g.InternalSeams);
            Assert.True(g.InternalMeshTriangles.Count >= 2);

            // Ground at zero everywhere puts both bottoms in cut, so no fill sample is expected
            // and every ray ends at z = 0.
            engine.BuildDaylightPreview(result, settings, (x, y) => 0.0);
            var day = g.DaylightBoundaries[0];
            Assert.True(day.IsComplete);
            Assert.Equal(0, day.FillSamples);
            // The deeper (-3) bottom daylights 3 m out at 1:1, the shallower one 2 m.
            Assert.InRange(day.MaxReach, 2.99, 3.01);
            Assert.All(day.Rays, r => Assert.InRange(r.End.Z, -0.01, 0.01));

            // Two bottoms crossing: each is cut in two by the other, and every piece stays a zone (2 + 2 + the overlap).
            var cross = engine.Analyze(new List<ExcavationSourceFeatureLine> { Rect(0, 0, 30, 10, -2, "C1"), Rect(10, -5, 20, 15, -3, "C2") }, settings);
            Assert.Equal(5, cross.Groups[0].BottomZones.Count);
        }

        [Fact]
        public void SettingsOutsideTheirRangesAreRefused()
        {
            var engine = new ExcavationModelEngine();
            var sources = new List<ExcavationSourceFeatureLine> { Rect(0, 0, 10, 10, -2, "A1") };
            // Each call breaks one rule: a negative working space, a preferred step plan width of
            // 0.5, and no source at all.
            Assert.Throws<System.InvalidOperationException>(() => engine.Analyze(sources, new ExcavationSettings { WorkingSpace = -1 }));
            Assert.Throws<System.InvalidOperationException>(() => engine.Analyze(sources, new ExcavationSettings { PreferredStepPlanWidth = 0.5 }));
            Assert.Throws<System.InvalidOperationException>(() => engine.Analyze(new List<ExcavationSourceFeatureLine>(), new ExcavationSettings()));
        }
    }
}
