// Stand-in for AutoCAD's Surface (the ACIS surface entity). The surface modeller is not rebuilt: a surface keeps the
// edges it was made of (for a loft between two profiles, the profiles and the rulings between them; for a slice, the
// cut outline as one curved edge), which is what its Brep gives back. CreateBlendSurface makes the ruled (lofted) surface between two profiles.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Surface : Entity
    {
        internal readonly List<KeyValuePair<Point3d, Point3d>> StandInEdges = new List<KeyValuePair<Point3d, Point3d>>();
        /// <summary>Curved edges (a slice's outline), each kept as the points it runs through.</summary>
        internal readonly List<List<Point3d>> StandInCurves = new List<List<Point3d>>();

        protected override IEnumerable<Point3d> ExtentPoints() => StandInEdges.SelectMany(e => new[] { e.Key, e.Value }).Concat(StandInCurves.SelectMany(c => c));

        public static ObjectId CreateBlendSurface(LoftProfile startProfile, LoftProfile endProfile, BlendOptions blendOptions, bool associative)
        {
            var surface = new LoftedSurface(startProfile.Points, endProfile.Points, startProfile.Corners);
            var db = HostApplicationServices.WorkingDatabase;
            var space = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForWrite);
            return space.AppendEntity(surface);
        }

        /// <summary>The lofted surface through the first and last cross sections (guides and path are not modelled).</summary>
        public static ObjectId CreateLoftedSurface(LoftProfile[] crossSections, LoftProfile[] guides, LoftProfile path, LoftOptions options, bool associative)
            => CreateBlendSurface(crossSections[0], crossSections[crossSections.Length - 1], new BlendOptions(), associative);

        public override void TransformBy(Matrix3d m)
        {
            for (int i = 0; i < StandInEdges.Count; i++)
                StandInEdges[i] = new KeyValuePair<Point3d, Point3d>(StandInEdges[i].Key.TransformBy(m), StandInEdges[i].Value.TransformBy(m));
            foreach (var c in StandInCurves) for (int i = 0; i < c.Count; i++) c[i] = c[i].TransformBy(m);
        }
    }
}
