// Stand-in for AutoCAD's Polyline3d: straight pieces through 3D vertices; parameter i is vertex i. Enumerating it
// gives the ids of its vertices (each a PolylineVertex3d in the database).
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// This stub ignores the Poly3dType argument, so every polyline is straight pieces, unlike
    /// AutoCAD, which fits a quadratic or cubic spline for those types; its Clone copies only the
    /// closed flag, color, layer and the vertices that are not erased.
    /// </summary>
    public class Polyline3d : Curve, IEnumerable
    {
        private readonly List<PolylineVertex3d> _vertices = new List<PolylineVertex3d>();

        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            foreach (Point3d p in vertices) _vertices.Add(new PolylineVertex3d(p));
            Closed = closed;
        }

        public ObjectId AppendVertex(PolylineVertex3d vertex)
        {
            _vertices.Add(vertex);
            return Database == null ? ObjectId.Null : Database.AddObject(vertex, ObjectId);
        }

        /// <summary>Inserts the vertex after the vertex whose id is given.</summary>
        public ObjectId InsertVertexAt(ObjectId indexVertexId, PolylineVertex3d vertex)
        {
            int i = _vertices.FindIndex(v => v.ObjectId == indexVertexId);
            _vertices.Insert(i + 1, vertex);
            return Database == null ? ObjectId.Null : Database.AddObject(vertex, ObjectId);
        }

        public double Length => GetDistanceAtParameter(EndParam);

        public IEnumerator GetEnumerator()
        {
            foreach (var v in _vertices.ToArray())
            {
                if (v.IsErased) continue;
                if (v.Database == null && Database != null) Database.AddObject(v, ObjectId);
                yield return v.ObjectId;
            }
        }

        protected override IList<KeyValuePair<double, Point3d>> Samples()
        {
            var pts = _vertices.FindAll(v => !v.IsErased);
            if (pts.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            var s = new List<KeyValuePair<double, Point3d>>();
            for (int i = 0; i < pts.Count; i++) s.Add(new KeyValuePair<double, Point3d>(i, pts[i].Position));
            if (Closed && pts.Count > 1) s.Add(new KeyValuePair<double, Point3d>(pts.Count, pts[0].Position));
            return s;
        }

        public override void TransformBy(Matrix3d m) { foreach (var v in _vertices) v.TransformBy(m); }

        public override object Clone()
        {
            var c = new Polyline3d { Closed = Closed, Color = Color };
            c.CopyLayerFrom(this);
            foreach (var v in _vertices) if (!v.IsErased) c._vertices.Add(new PolylineVertex3d(v.Position));
            return c;
        }
    }
}
