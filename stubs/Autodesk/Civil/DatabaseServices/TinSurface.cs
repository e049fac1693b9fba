// Stand-in for Civil 3D's TinSurface: a triangulated surface edited through its operations (vertices, lines,
// breaklines, boundaries, drawing objects, pasted surfaces); its triangles come from its own rebuild.
using System;
using System.Collections.Generic;
using System.Linq;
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

        public static ObjectId Create(Database database, string surfaceName) => AddNew(database, new TinSurface(), Untaken(database, surfaceName), ObjectId.Null);
        public static ObjectId Create(string surfaceName, ObjectId styleId) => AddNew(HostApplicationServices.WorkingDatabase, new TinSurface(), Untaken(HostApplicationServices.WorkingDatabase, surfaceName), styleId);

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

        /// <summary>
        /// The points of a curve on the surface with their elevations: the curve's ends and vertices and every
        /// crossing with a visible triangle edge, in order along the curve.
        /// </summary>
        public Point3dCollection SampleElevations(ObjectId curveId)
        {
            var curve = (Curve)curveId.GetObject(OpenMode.ForRead);
            var chain = new List<Point3d>();
            int pieces = curve is Polyline pl ? Math.Max(1, (int)Math.Round(curve.EndParam - curve.StartParam)) : 1;
            // Each curved piece is cut into 16 chords here, so edge crossings are found on the
            // chords, whereas Civil 3D samples along the true curve.
            int perPiece = curve is Line || (curve is Polyline p0 && !p0.HasBulges) ? 1 : 16;
            for (int i = 0; i <= pieces * perPiece; i++) chain.Add(curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * i / (pieces * perPiece)));
            var edges = new HashSet<TinSurfaceEdge>();
            foreach (TinSurfaceTriangle t in GetTriangles(false)) { edges.Add(t.Edge1); edges.Add(t.Edge2); edges.Add(t.Edge3); }
            var found = new List<KeyValuePair<double, Point2d>>();
            double run = 0;
            for (int i = 0; i < chain.Count; i++)
            {
                var a = new Point2d(chain[i].X, chain[i].Y);
                if (i % perPiece == 0) found.Add(new KeyValuePair<double, Point2d>(run, a));
                if (i == chain.Count - 1) break;
                var b = new Point2d(chain[i + 1].X, chain[i + 1].Y);
                Vector2d d = b - a;
                foreach (var e in edges)
                {
                    var c = new Point2d(e.Vertex1.Location.X, e.Vertex1.Location.Y);
                    Vector2d f = new Point2d(e.Vertex2.Location.X, e.Vertex2.Location.Y) - c;
                    double den = d.X * f.Y - d.Y * f.X;
                    if (Math.Abs(den) < 1e-12) continue;
                    double u = ((c.X - a.X) * f.Y - (c.Y - a.Y) * f.X) / den, v = ((c.X - a.X) * d.Y - (c.Y - a.Y) * d.X) / den;
                    if (u > 1e-9 && u < 1 - 1e-9 && v >= 0 && v <= 1) found.Add(new KeyValuePair<double, Point2d>(run + u * d.Length, a + d * u));
                }
                run += d.Length;
            }
            var result = new Point3dCollection();
            foreach (var k in found.OrderBy(x => x.Key))
            {
                double z;
                if (Model.Find(k.Value.X, k.Value.Y, out z) < 0) continue;
                var q = new Point3d(k.Value.X, k.Value.Y, z);
                if (result.Count == 0 || result[result.Count - 1].DistanceTo(q) > 1e-9) result.Add(q);
            }
            return result;
        }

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
