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
            // The curve's vertices (whole parameters): the loft makes one face per segment between them.
            Corners = curve != null ? curve.SamplePoints().Where(s => s.Key == System.Math.Round(s.Key)).Select(s => s.Value).ToList() : new List<Point3d>();
        }

        public Entity Entity { get; }
        internal List<Point3d> Points { get; }
        internal List<Point3d> Corners { get; }
    }
}
