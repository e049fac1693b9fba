// Stand-in for Civil 3D's Corridor. Civil's corridor modeller is not rebuilt: a corridor keeps its baselines,
// regions and their targets, and Rebuild places each region's assembly links at the region's stations; its
// corridor surfaces are TIN surfaces of all the applied points.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class Corridor : Entity
    {
        public BaselineCollection Baselines { get; } = new BaselineCollection();
        public CorridorSurfaceCollection CorridorSurfaces { get; } = new CorridorSurfaceCollection();

        public void Rebuild()
        {
            foreach (Baseline baseline in Baselines)
            {
                foreach (BaselineRegion region in baseline.BaselineRegions) region.Rebuild();
                baseline.NeedsProcessing = false;
            }
            foreach (CorridorSurface surface in CorridorSurfaces)
            {
                if (!(surface.SurfaceId.GetObject(OpenMode.ForWrite) is TinSurface tin)) continue;
                while (tin.Operations.Count > 0) tin.Operations.RemoveAt(tin.Operations.Count - 1);
                tin.AddVertices(new Point3dCollection(PlanPoints().ToArray()));
            }
        }

        /// <summary>The applied assemblies' points in plan, at the baseline profile's elevation plus their own.</summary>
        private IEnumerable<Point3d> PlanPoints()
        {
            foreach (Baseline baseline in Baselines)
            {
                var alignment = (Alignment)baseline.AlignmentId.GetObject(OpenMode.ForRead);
                var profile = (Profile)baseline.ProfileId.GetObject(OpenMode.ForRead);
                foreach (BaselineRegion region in baseline.BaselineRegions)
                    foreach (AppliedAssembly applied in region.AppliedAssemblies)
                        foreach (CalculatedPoint point in applied.Points)
                        {
                            var soe = point.StationOffsetElevationToBaseline;
                            double x = 0, y = 0;
                            alignment.PointLocation(soe.X, soe.Y, ref x, ref y);
                            yield return new Point3d(x, y, profile.ElevationAt(soe.X) + soe.Z);
                        }
            }
        }

        /// <summary>The point codes of all applied assemblies, sorted.</summary>
        public string[] GetPointCodes() => Baselines.SelectMany(b => b.BaselineRegions).SelectMany(r => r.AppliedAssemblies)
            .SelectMany(a => a.Points).SelectMany(p => p.CorridorCodes).Distinct().OrderBy(c => c).ToArray();
    }
}
