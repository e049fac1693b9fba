// Stand-in for AutoCAD's Polyline2d (heavy 2D polyline): straight pieces through its vertices at one elevation.
// Enumerating it gives the ids of its vertices.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Polyline2d : Curve, IEnumerable
    {
        private readonly List<Vertex2d> _vertices = new List<Vertex2d>();
        public double Elevation { get; set; }

        public ObjectId AppendVertex(Vertex2d vertex)
        {
            _vertices.Add(vertex);
            return Database == null ? ObjectId.Null : Database.AddObject(vertex, ObjectId);
        }

        /// <summary>The vertex position in world coordinates (at the polyline's elevation).</summary>
        public Point3d VertexPosition(Vertex2d vertex) => new Point3d(vertex.Position.X, vertex.Position.Y, Elevation);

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
            for (int i = 0; i < pts.Count; i++) s.Add(new KeyValuePair<double, Point3d>(i, VertexPosition(pts[i])));
            if (Closed && pts.Count > 1) s.Add(new KeyValuePair<double, Point3d>(pts.Count, VertexPosition(pts[0])));
            return s;
        }
    }
}
