// Stand-in for AutoCAD's LoftProfile: a cross-section entity of a loft, kept as its points along the curve.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LoftProfile
    {
        public LoftProfile(Entity entity)
        {
            Entity = entity;
            var curve = entity as Curve;
            Points = curve != null ? curve.SamplePoints().Select(s => s.Value).ToList() : entity.StandInPoints();
        }

        public Entity Entity { get; }
        internal List<Point3d> Points { get; }
    }
}
