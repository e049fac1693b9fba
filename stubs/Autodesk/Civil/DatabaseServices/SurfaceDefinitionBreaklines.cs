// Stand-in for Civil 3D's SurfaceDefinitionBreaklines: standard breaklines from curves (their vertices with Z).
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceDefinitionBreaklines
    {
        private readonly TinSurface _surface;
        internal SurfaceDefinitionBreaklines(TinSurface surface) { _surface = surface; }

        /// <summary>
        /// All entities' vertices go into one breakline here, and the weeding and distance
        /// arguments are ignored; in Civil 3D each entity becomes its own breakline.
        /// </summary>
        public SurfaceOperationAddBreakline AddStandardBreaklines(ObjectIdCollection entities, double midOrdinateDistance, double maximumDistance, double weedingDistance, double weedingAngle)
        {
            var pts = new List<Point3d>();
            foreach (ObjectId id in entities) pts.AddRange(((Autodesk.AutoCAD.DatabaseServices.Entity)id.GetObject(OpenMode.ForRead)).StandInPoints());
            return _surface.Append(new SurfaceOperationAddBreakline(pts));
        }

        /// <summary>One breakline through the points.</summary>
        public SurfaceOperationAddBreakline AddStandardBreaklines(Point3dCollection points, double midOrdinateDistance, double maximumDistance, double weedingDistance, double weedingAngle)
            => _surface.Append(new SurfaceOperationAddBreakline(new List<Point3d>(points)));
    }
}
