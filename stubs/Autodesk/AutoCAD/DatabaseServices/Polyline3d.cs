// Stand-in for AutoCAD's 3D polyline: a chain of PolylineVertex3d objects (each an object in the database).
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Polyline3d : Curve, IEnumerable<ObjectId>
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
        public ObjectId InsertVertexAt(ObjectId indexVertexId, PolylineVertex3d vertex)
        {
            int i = _vertices.FindIndex(v => v.ObjectId == indexVertexId);
            _vertices.Insert(i + 1, vertex);
            return Database == null ? ObjectId.Null : Database.AddObject(vertex, ObjectId);
        }
        private IEnumerable<PolylineVertex3d> Live()
        {
            foreach (var v in _vertices) if (!v.IsErased) yield return v;
        }
        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (var v in new List<PolylineVertex3d>(Live()))
                yield return Database == null ? ObjectId.Null : Database.AddObject(v, ObjectId);
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public double Length => GetDistanceAtParameter(EndParam);
        protected override IList<KeyValuePair<double, Point3d>> Samples()
        {
            var s = new List<KeyValuePair<double, Point3d>>();
            int i = 0;
            foreach (var v in Live()) s.Add(new KeyValuePair<double, Point3d>(i++, v.Position));
            if (Closed && s.Count > 0) s.Add(new KeyValuePair<double, Point3d>(i, s[0].Value));
            return s;
        }
        public override void TransformBy(Matrix3d m) { foreach (var v in _vertices) v.Position = m.Transform(v.Position); }
        public override object Clone()
        {
            var c = new Polyline3d { Closed = Closed, Color = Color };
            c.CopyLayerFrom(this);
            foreach (var v in Live()) c._vertices.Add(new PolylineVertex3d(v.Position));
            return c;
        }
    }

    public class PolylineVertex3d : DBObject
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
    }
}
