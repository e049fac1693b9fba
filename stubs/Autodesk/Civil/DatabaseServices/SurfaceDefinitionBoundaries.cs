// Stand-in for Civil 3D's SurfaceDefinitionBoundaries: boundaries from closed objects or point lists.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceDefinitionBoundaries
    {
        private readonly Surface _surface;
        internal SurfaceDefinitionBoundaries(Surface surface) { _surface = surface; }

        /// <summary>
        /// All three overloads ignore midOrdinateDistance and useNonDestructiveBreakline; in Civil
        /// 3D the first sets how closely curved boundary segments are approximated, and the second
        /// makes the boundary cut triangles along its edges.
        /// </summary>
        public SurfaceOperationAddBoundary AddBoundaries(ObjectIdCollection boundaryEntities, double midOrdinateDistance, SurfaceBoundaryType boundaryType, bool useNonDestructiveBreakline)
        {
            var polys = new List<IList<Point2d>>();
            foreach (ObjectId id in boundaryEntities)
                polys.Add(Plan(((Autodesk.AutoCAD.DatabaseServices.Entity)id.GetObject(OpenMode.ForRead)).StandInPoints()));
            return _surface.Append(new SurfaceOperationAddBoundary(polys, boundaryType));
        }

        public SurfaceOperationAddBoundary AddBoundaries(Point2dCollection points, double midOrdinateDistance, SurfaceBoundaryType boundaryType, bool useNonDestructiveBreakline)
            => _surface.Append(new SurfaceOperationAddBoundary(new List<IList<Point2d>> { new List<Point2d>(points) }, boundaryType));

        public SurfaceOperationAddBoundary AddBoundaries(Point3dCollection points, double midOrdinateDistance, SurfaceBoundaryType boundaryType, bool useNonDestructiveBreakline)
            => _surface.Append(new SurfaceOperationAddBoundary(new List<IList<Point2d>> { Plan(points) }, boundaryType));

        private static IList<Point2d> Plan(IEnumerable<Point3d> pts)
        {
            var r = new List<Point2d>();
            foreach (var p in pts) r.Add(new Point2d(p.X, p.Y));
            return r;
        }
    }
}
