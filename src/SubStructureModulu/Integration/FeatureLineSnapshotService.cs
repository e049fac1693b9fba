/*
 * Reads one Civil 3D feature line inside the caller's transaction into an
 * ExcavationSourceFeatureLine holding its handle, name and every point.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.SubStructureModulu.Integration
{
    /// <summary>A feature line's name, handle and vertices as an excavation source (a repeated closing vertex is dropped).</summary>
    internal sealed class FeatureLineSnapshotService
    {
        public ExcavationSourceFeatureLine Read(Transaction tr, ObjectId featureLineId)
        {
            var fl = (FeatureLine)tr.GetObject(featureLineId, OpenMode.ForRead);
            var pts = fl.GetPoints(FeatureLinePointType.AllPoints).Cast<Point3d>().ToList();
            // A last point within 1e-9 of the first is dropped so the ring does not repeat its
            // start. The result is marked closed either way.
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
            return new ExcavationSourceFeatureLine { ObjectId = featureLineId, Handle = fl.Handle.ToString(), Name = fl.Name, Vertices = pts, Closed = true };
        }
    }
}
