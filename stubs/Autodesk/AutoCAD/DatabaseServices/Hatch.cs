// Stand-in for AutoCAD's Hatch: a pattern name and its boundary loops. A loop appended from a polyline keeps its
// vertices and bulges (and the same boundary as lines and arcs); other closed curves give line pieces.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Hatch : Entity
    {
        private readonly List<HatchLoop> _loops = new List<HatchLoop>();

        public string PatternName { get; private set; } = "SOLID";
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public bool Associative { get; set; }
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public int NumberOfLoops => _loops.Count;

        public void SetHatchPattern(HatchPatternType type, string name) { PatternType = type; PatternName = name; }
        /// <summary>
        /// Does nothing in this stub; in AutoCAD this call computes the pattern lines for the
        /// boundary.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        public HatchLoop GetLoopAt(int index)
        {
            if (index < 0 || index >= _loops.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            return _loops[index];
        }

        public void AppendLoop(HatchLoop loop) => _loops.Add(loop);
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection ids)
        {
            foreach (ObjectId id in ids)
            {
                var e = id.GetObject(OpenMode.ForRead);
                var loop = new HatchLoop(loopType);
                var pl = e as Polyline;
                if (pl != null)
                {
                    loop.LoopType |= HatchLoopTypes.Polyline;
                    loop.Polyline = new BulgeVertexCollection();
                    for (int i = 0; i < pl.NumberOfVertices; i++) loop.Polyline.Add(new BulgeVertex(pl.GetPoint2dAt(i), pl.GetBulgeAt(i)));
                    for (int i = 0; i < pl.NumberOfVertices; i++) loop.Curves.Add(Piece(pl.GetPoint2dAt(i), pl.GetPoint2dAt((i + 1) % pl.NumberOfVertices), pl.GetBulgeAt(i)));
                }
                else
                {
                    var pts = ((Entity)e).StandInPoints();
                    for (int i = 0; i + 1 < pts.Count; i++) loop.Curves.Add(new LineSegment2d(new Point2d(pts[i].X, pts[i].Y), new Point2d(pts[i + 1].X, pts[i + 1].Y)));
                }
                _loops.Add(loop);
            }
        }

        private static Curve2d Piece(Point2d a, Point2d b, double bulge)
        {
            if (Math.Abs(bulge) < 1e-12) return new LineSegment2d(a, b);
            double th = 4 * Math.Atan(bulge), c = a.DistanceTo(b), r = c / (2 * Math.Sin(th / 2));
            var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var dir = (b - a).GetNormal();
            var center = mid + new Vector2d(-dir.Y, dir.X) * (r * Math.Cos(th / 2));
            return new CircularArc2d(center, Math.Abs(r), Math.Atan2(a.Y - center.Y, a.X - center.X), Math.Atan2(b.Y - center.Y, b.X - center.X), bulge < 0);
        }

        public double Area
        {
            get
            {
                double a = 0;
                foreach (var loop in _loops)
                {
                    double s = 0;
                    // Only each piece's endpoints count, so an arc piece adds just its chord;
                    // AutoCAD's Area includes the curved part of arcs.
                    foreach (var c in loop.Curves) s += c.StartPoint.X * c.EndPoint.Y - c.EndPoint.X * c.StartPoint.Y;
                    a += Math.Abs(s / 2) * ((loop.LoopType & (HatchLoopTypes.External | HatchLoopTypes.Outermost)) != 0 || _loops.Count == 1 ? 1 : -1);
                }
                return Math.Abs(a);
            }
        }

        protected override IEnumerable<Point3d> ExtentPoints()
        {
            // Arcs that bulge past their piece endpoints are not taken into these extents, unlike
            // AutoCAD's GeometricExtents.
            foreach (var loop in _loops) foreach (var c in loop.Curves) yield return new Point3d(c.StartPoint.X, c.StartPoint.Y, Elevation);
        }
    }
}
