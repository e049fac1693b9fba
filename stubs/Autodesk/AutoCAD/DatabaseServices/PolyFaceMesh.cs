// Stand-in for AutoCAD's PolyFaceMesh: vertices and face records; enumerating it gives the ids of both, vertices
// first.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class PolyFaceMesh : Entity, IEnumerable
    {
        private readonly List<PolyFaceMeshVertex> _vertices = new List<PolyFaceMeshVertex>();
        private readonly List<FaceRecord> _faces = new List<FaceRecord>();

        public int NumVertices => _vertices.Count;
        public int NumFaces => _faces.Count;

        public ObjectId AppendVertex(PolyFaceMeshVertex vertex) { _vertices.Add(vertex); return Own(vertex); }
        public ObjectId AppendFaceRecord(FaceRecord face) { _faces.Add(face); return Own(face); }
        /// <summary>
        /// A mesh outside any database still takes the vertex or face here and gives ObjectId.Null,
        /// while AutoCAD needs the mesh in a database before anything is appended.
        /// </summary>
        private ObjectId Own(Entity e) => Database == null ? ObjectId.Null : Database.AddObject(e, ObjectId);

        /// <summary>The faces as corner points (three or four each), for the stand-in's own use.</summary>
        internal List<List<Point3d>> FacePoints()
        {
            var result = new List<List<Point3d>>();
            foreach (var f in _faces)
            {
                var corners = new List<Point3d>();
                for (short k = 0; k < 4; k++)
                {
                    int i = System.Math.Abs((int)f.GetVertexAt(k));
                    if (i > 0 && i <= _vertices.Count) corners.Add(_vertices[i - 1].Position);
                }
                result.Add(corners);
            }
            return result;
        }

        protected override IEnumerable<Point3d> ExtentPoints() { foreach (var v in _vertices) yield return v.Position; }

        public IEnumerator GetEnumerator()
        {
            foreach (var e in new List<Entity>(_vertices).Concat(_faces))
            {
                if (e.Database == null && Database != null) Database.AddObject(e, ObjectId);
                yield return e.ObjectId;
            }
        }
    }
}
