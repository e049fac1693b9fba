// Stand-in for AutoCAD's RasterImage: a placed image; its orientation spans the image rectangle (no renderer).
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// EnableReactors does nothing in this stub, whereas in AutoCAD it turns on the reactors
    /// linking images to their definitions.
    /// </summary>
    public class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }
        public CoordinateSystem3d Orientation { get; set; } = new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public bool ShowImage { get; set; } = true;

        public static void EnableReactors(bool enable) { }
        public void AssociateRasterDef(RasterImageDef definition) => ImageDefId = definition.ObjectId;

        protected override IEnumerable<Point3d> ExtentPoints()
        {
            var o = Orientation;
            yield return o.Origin;
            yield return o.Origin + o.Xaxis + o.Yaxis;
        }

        public override void TransformBy(Matrix3d m)
        {
            var o = Orientation;
            Orientation = new CoordinateSystem3d(o.Origin.TransformBy(m), o.Xaxis.TransformBy(m), o.Yaxis.TransformBy(m));
        }
    }
}
