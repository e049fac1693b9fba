// Stand-in for Civil 3D's TinSurface: a triangulated surface edited through its operations (vertices, lines,
// breaklines, boundaries, drawing objects, pasted surfaces); its triangles come from its own rebuild.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurface : Surface
    {
        public TinSurface()
        {
            BreaklinesDefinition = new SurfaceDefinitionBreaklines(this);
            DrawingObjectsDefinition = new SurfaceDefinitionDrawingObjects(this);
        }

        public static ObjectId Create(Database database, string surfaceName) => AddNew(database, new TinSurface(), surfaceName, ObjectId.Null);
        public static ObjectId Create(string surfaceName, ObjectId styleId) => AddNew(HostApplicationServices.WorkingDatabase, new TinSurface(), surfaceName, styleId);

        public SurfaceDefinitionBreaklines BreaklinesDefinition { get; private set; }
        public SurfaceDefinitionDrawingObjects DrawingObjectsDefinition { get; private set; }

        internal override void AfterClone()
        {
            BreaklinesDefinition = new SurfaceDefinitionBreaklines(this);
            DrawingObjectsDefinition = new SurfaceDefinitionDrawingObjects(this);
        }

        public SurfaceOperationAddTinVertex AddVertex(Point3d location) => Append(new SurfaceOperationAddTinVertex(location));
        public SurfaceOperationAddTinMultipleVertices AddVertices(Point3dCollection locations) => Append(new SurfaceOperationAddTinMultipleVertices(locations));

        public SurfaceOperationDeleteTinVertices DeleteVertex(TinSurfaceVertex vertex) => DeleteVertices(new[] { vertex });
        public SurfaceOperationDeleteTinVertices DeleteVertices(IEnumerable<TinSurfaceVertex> vertices)
        {
            var pts = new List<Point3d>();
            foreach (var v in vertices) pts.Add(v.Location);
            return Append(new SurfaceOperationDeleteTinVertices(pts.ToArray()));
        }

        public SurfaceOperationTinLine AddLine(TinSurfaceVertex vertex1, TinSurfaceVertex vertex2)
            => Append(new SurfaceOperationTinLine(SurfaceOperationTinLine.Kind.Add, vertex1.Location, vertex2.Location));
        public SurfaceOperationTinLine DeleteLine(TinSurfaceEdge edge)
            => Append(new SurfaceOperationTinLine(SurfaceOperationTinLine.Kind.Delete, edge.Vertex1.Location, edge.Vertex2.Location));
        public void DeleteLines(IEnumerable<TinSurfaceEdge> edges) { foreach (var e in new List<TinSurfaceEdge>(edges)) DeleteLine(e); }
        public SurfaceOperationTinLine SwapEdge(TinSurfaceEdge edge)
            => Append(new SurfaceOperationTinLine(SurfaceOperationTinLine.Kind.Swap, edge.Vertex1.Location, edge.Vertex2.Location));

        public SurfaceOperationPasteSurface PasteSurface(ObjectId surfaceId) => Append(new SurfaceOperationPasteSurface(surfaceId));

        /// <summary>The visible triangles; with includeHidden also the hidden ones.</summary>
        public TinSurfaceTriangleCollection GetTriangles(bool includeHidden) => new TinSurfaceTriangleCollection(this, Model, includeHidden);
        public TinSurfaceTriangleCollection Triangles => GetTriangles(true);
        public TinSurfaceVertexCollection Vertices => new TinSurfaceVertexCollection(this, Model);

        public TinSurfaceVertex FindVertexAtXY(double x, double y)
        {
            var m = Model;
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < m.Points.Count; i++)
            {
                double d = (m.Points[i].X - x) * (m.Points[i].X - x) + (m.Points[i].Y - y) * (m.Points[i].Y - y);
                if (d < bd) { bd = d; best = i; }
            }
            if (best < 0) throw new PointNotOnEntityException("The surface has no vertices.");
            return new TinSurfaceVertex(this, m, best);
        }

        /// <summary>The slope (rise over run) of the triangle under the point.</summary>
        public double FindSlopeAtXY(double x, double y)
        {
            var t = FindTriangleAtXY(x, y);
            Vector3d n = (t.Vertex2.Location - t.Vertex1.Location).CrossProduct(t.Vertex3.Location - t.Vertex1.Location);
            if (System.Math.Abs(n.Z) < 1e-12) return double.PositiveInfinity;
            return System.Math.Sqrt(n.X * n.X + n.Y * n.Y) / System.Math.Abs(n.Z);
        }

        public TinSurfaceTriangle FindTriangleAtXY(double x, double y)
        {
            double z;
            int t = Model.Find(x, y, out z);
            if (t < 0) throw new PointNotOnEntityException("The point (" + x + "," + y + ") is not on the surface " + Name + ".");
            return new TinSurfaceTriangle(this, Model, t);
        }
    }
}
