// Stand-in for AutoCAD's lightweight Polyline: 2D vertices with bulges at one elevation. Parameter i is vertex i.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Polyline : Curve
    {
        private readonly List<Point2d> _pts = new List<Point2d>();
        private readonly List<double> _bulges = new List<double>();
        private readonly List<double> _startWidths = new List<double>();
        private readonly List<double> _endWidths = new List<double>();

        /// <summary>Set once the polyline is moved out of plan: its vertices stay in their own plane (the OCS).</summary>
        private Matrix3d? _ocs;

        public Polyline() { }
        public Polyline(int vertices) { }

        public int NumberOfVertices => _pts.Count;
        public double Elevation { get; set; }
        /// <summary>
        /// Setting Normal here does not move the vertices: GetPoint3dAt maps through the transform
        /// kept by TransformBy only. In AutoCAD the normal defines the plane the 2D vertices lie
        /// in, so changing it moves the polyline in world space.
        /// </summary>
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double ConstantWidth { get; set; }
        public bool HasBulges => _bulges.Exists(b => b != 0);
        public bool Plinegen { get; set; }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            _pts.Insert(index, pt); _bulges.Insert(index, bulge); _startWidths.Insert(index, startWidth); _endWidths.Insert(index, endWidth);
        }
        public void RemoveVertexAt(int index) { _pts.RemoveAt(index); _bulges.RemoveAt(index); _startWidths.RemoveAt(index); _endWidths.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) { Check(index); return _pts[index]; }
        public Point3d GetPoint3dAt(int index) { Check(index); return ToWorld(new Point3d(_pts[index].X, _pts[index].Y, Elevation)); }
        private Point3d ToWorld(Point3d p) => _ocs.HasValue ? _ocs.Value.Transform(p) : p;
        public void SetPointAt(int index, Point2d pt) { Check(index); _pts[index] = pt; }
        public double GetBulgeAt(int index) { Check(index); return _bulges[index]; }
        public void SetBulgeAt(int index, double bulge) { Check(index); _bulges[index] = bulge; }
        public CircularArc2d GetArcSegment2dAt(int index)
        {
            Check(index);
            Point2d a = _pts[index], b = _pts[(index + 1) % _pts.Count];
            double bulge = _bulges[index], sweep = 4 * Math.Atan(bulge), chord = a.DistanceTo(b);
            double r = chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
            var dir = (b - a) / chord;
            var center = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2) + new Vector2d(-dir.Y, dir.X) * (r * Math.Cos(sweep / 2) * Math.Sign(bulge));
            double start = Math.Atan2(a.Y - center.Y, a.X - center.X);
            return new CircularArc2d(center, r, start, start + sweep, bulge < 0);
        }
        /// <summary>
        /// The width getters and setters skip the index check that the point and bulge accessors
        /// make, so a bad index gives the list's own out-of-range error here, not AutoCAD's
        /// eInvalidIndex.
        /// </summary>
        public double GetStartWidthAt(int index) => _startWidths[index];
        public double GetEndWidthAt(int index) => _endWidths[index];
        public void SetStartWidthAt(int index, double w) => _startWidths[index] = w;
        public void SetEndWidthAt(int index, double w) => _endWidths[index] = w;
        private void Check(int index) { if (index < 0 || index >= _pts.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex); }

        public double Length => GetDistanceAtParameter(EndParam);
        public override Point3d StartPoint { get => GetPoint3dAt(0); set => SetPointAt(0, new Point2d(value.X, value.Y)); }
        public override Point3d EndPoint
        {
            get => Closed ? GetPoint3dAt(0) : GetPoint3dAt(_pts.Count - 1);
            set => SetPointAt(Closed ? 0 : _pts.Count - 1, new Point2d(value.X, value.Y));
        }

        public override double Area
        {
            get
            {
                // Shoelace over the vertices plus the bulge segments' circular parts.
                double a = 0, arcs = 0; int n = _pts.Count;
                for (int i = 0; i < n; i++)
                {
                    var p = _pts[i]; var q = _pts[(i + 1) % n];
                    a += p.X * q.Y - q.X * p.Y;
                    if (i < n - 1 || Closed)
                    {
                        double b = _bulges[i];
                        if (b != 0)
                        {
                            double c = p.DistanceTo(q), th = 4 * Math.Atan(b), r = c / (2 * Math.Sin(th / 2));
                            arcs += Math.Sign(b) * (r * r / 2) * (Math.Abs(th) - Math.Sin(Math.Abs(th)));
                        }
                    }
                }
                return Math.Abs(a / 2 + arcs);
            }
        }

        protected override IList<KeyValuePair<double, Point3d>> Samples()
        {
            var s = new List<KeyValuePair<double, Point3d>>();
            int n = _pts.Count;
            if (n == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            int segs = Closed ? n : n - 1;
            s.Add(new KeyValuePair<double, Point3d>(0, GetPoint3dAt(0)));
            for (int i = 0; i < segs; i++)
            {
                var a = _pts[i]; var b = _pts[(i + 1) % n]; double bulge = _bulges[i];
                if (bulge == 0 || a.DistanceTo(b) == 0)
                {
                    s.Add(new KeyValuePair<double, Point3d>(i + 1, ToWorld(new Point3d(b.X, b.Y, Elevation))));
                    continue;
                }
                double th = 4 * Math.Atan(bulge);
                double c = a.DistanceTo(b);
                double r = c / (2 * Math.Sin(th / 2));
                var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                var dir = (b - a).GetNormal();
                var left = new Vector2d(-dir.Y, dir.X);
                double h = r * Math.Cos(th / 2);
                var center = mid + left * h;
                double a0 = Math.Atan2(a.Y - center.Y, a.X - center.X);
                double rad = Math.Abs(r);
                int k = Math.Max(8, (int)(Math.Abs(th) * 64));
                for (int j = 1; j <= k; j++)
                {
                    double ang = a0 + th * j / k;
                    s.Add(new KeyValuePair<double, Point3d>(i + (double)j / k, ToWorld(new Point3d(center.X + rad * Math.Cos(ang), center.Y + rad * Math.Sin(ang), Elevation))));
                }
            }
            return s;
        }

        public override void TransformBy(Matrix3d m)
        {
            var n = m.Transform(Vector3d.ZAxis);
            if (_ocs.HasValue || Math.Abs(n.X) > 1e-12 || Math.Abs(n.Y) > 1e-12 || n.Z <= 0)
            {
                _ocs = m * (_ocs ?? Matrix3d.Identity);
                Normal = _ocs.Value.Transform(Vector3d.ZAxis).GetNormal();
                return;
            }
            double z = Elevation;
            for (int i = 0; i < _pts.Count; i++)
            {
                var p = m.Transform(new Point3d(_pts[i].X, _pts[i].Y, Elevation));
                _pts[i] = new Point2d(p.X, p.Y);
                if (i == 0) z = p.Z;
            }
            Elevation = z;
        }

        /// <summary>
        /// Offsets a polyline of straight segments: positive distances go to the right of the direction of travel
        /// (outward for a counterclockwise loop); corners are mitred.
        /// </summary>
        public DBObjectCollection GetOffsetCurves(double offsetDistance)
        {
            // Any arc segment makes this throw here, while AutoCAD also offsets polylines with
            // bulges and keeps their arcs.
            if (HasBulges) throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "arc segments are not offset by the stand-in");
            int n = _pts.Count, segs = Closed ? n : n - 1;
            var lines = new List<Point2d[]>();
            for (int i = 0; i < segs; i++)
            {
                var a = _pts[i]; var b = _pts[(i + 1) % n];
                var d = (b - a).GetNormal();
                var off = new Vector2d(d.Y, -d.X) * offsetDistance;
                lines.Add(new[] { a + off, b + off });
            }
            var result = new Polyline { Elevation = Elevation, Closed = Closed };
            for (int i = 0; i < n; i++)
            {
                Point2d p;
                if (!Closed && i == 0) p = lines[0][0];
                else if (!Closed && i == n - 1) p = lines[segs - 1][1];
                else p = Miter(lines[(i - 1 + segs) % segs], lines[i % segs]);
                result.AddVertexAt(i, p, 0, 0, 0);
            }
            return new DBObjectCollection { result };
        }

        private static Point2d Miter(Point2d[] l1, Point2d[] l2)
        {
            var d1 = l1[1] - l1[0]; var d2 = l2[1] - l2[0];
            double den = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(den) < 1e-12) return l1[1];
            double t = ((l2[0].X - l1[0].X) * d2.Y - (l2[0].Y - l1[0].Y) * d2.X) / den;
            return l1[0] + d1 * t;
        }

        /// <summary>
        /// The pieces between the given points on the polyline, in order; a closed polyline's last piece runs
        /// through its start back to the first point. Arc segments keep their curvature.
        /// </summary>
        public override DBObjectCollection GetSplitCurves(Point3dCollection points)
        {
            var parameters = new List<double>();
            foreach (var p in points) parameters.Add(GetParameterAtPoint(GetClosestPointTo(p, false)));
            parameters.Sort();
            var result = new DBObjectCollection();
            if (parameters.Count == 0) { result.Add((Polyline)Clone()); return result; }
            double end = EndParam;
            var bounds = new List<double>(parameters);
            if (!Closed) { bounds.Insert(0, 0); bounds.Add(end); }
            int count = Closed ? bounds.Count : bounds.Count - 1;
            for (int i = 0; i < count; i++)
            {
                double a = bounds[i], b = Closed && i == bounds.Count - 1 ? bounds[0] + end : bounds[i + 1];
                if (b - a < 1e-9) continue;
                result.Add(Piece(a, b));
            }
            return result;
        }

        /// <summary>The polyline between two parameters (b may pass the end of a closed polyline).</summary>
        private Polyline Piece(double a, double b)
        {
            int n = _pts.Count;
            double end = EndParam;
            var piece = new Polyline { Elevation = Elevation, Normal = Normal, Color = Color };
            piece.CopyLayerFrom(this);
            double t = a;
            while (t < b - 1e-9)
            {
                int seg = (int)Math.Floor(t % end + 1e-9) % (Closed ? n : n - 1);
                double segEnd = Math.Min(b, t - (t % end) + seg + 1);
                double f0 = t % end - seg, f1 = segEnd - (t - (t % end)) - seg;
                double bulge = _bulges[seg];
                double sub = bulge == 0 ? 0 : Math.Tan(4 * Math.Atan(bulge) * (f1 - f0) / 4);
                var p = GetPointAtParameter(t % end);
                piece.AddVertexAt(piece.NumberOfVertices, new Point2d(p.X, p.Y), sub, 0, 0);
                t = segEnd;
            }
            var last = GetPointAtParameter(b > end + 1e-9 ? b - end : Math.Min(b, end));
            piece.AddVertexAt(piece.NumberOfVertices, new Point2d(last.X, last.Y), 0, 0, 0);
            return piece;
        }

        /// <summary>Reverses the vertex order; each segment's bulge changes sign and moves with it.</summary>
        public void ReverseCurve()
        {
            int n = _pts.Count;
            var pts = new List<Point2d>(_pts); var bulges = new List<double>(_bulges);
            var sw = new List<double>(_startWidths); var ew = new List<double>(_endWidths);
            pts.Reverse();
            for (int i = 0; i < n; i++)
            {
                int seg = Closed ? (2 * n - 2 - i) % n : n - 2 - i;
                _pts[i] = pts[i];
                _bulges[i] = seg >= 0 ? -bulges[seg] : 0;
                _startWidths[i] = seg >= 0 ? ew[seg] : 0; _endWidths[i] = seg >= 0 ? sw[seg] : 0;
            }
        }

        /// <summary>
        /// Joins a polyline or line that touches either end: at this end it is appended, at the start it is put in
        /// front (reversed where needed).
        /// </summary>
        public void JoinEntity(Entity secondaryEntity)
        {
            var verts = new List<Point2d>(); var bulges = new List<double>();
            // Only a line or a polyline of two or more vertices can be joined here. AutoCAD's
            // JoinEntity also takes arcs.
            if (secondaryEntity is Polyline other && other.NumberOfVertices >= 2)
                for (int i = 0; i < other.NumberOfVertices; i++) { verts.Add(other.GetPoint2dAt(i)); bulges.Add(other.GetBulgeAt(i)); }
            else if (secondaryEntity is Line line)
            {
                verts.Add(new Point2d(line.StartPoint.X, line.StartPoint.Y)); verts.Add(new Point2d(line.EndPoint.X, line.EndPoint.Y));
                bulges.Add(0); bulges.Add(0);
            }
            else throw new Runtime.Exception(ErrorStatus.InvalidInput);
            var endPt = GetPoint2dAt(_pts.Count - 1); var startPt = GetPoint2dAt(0);
            bool atEnd = verts[0].DistanceTo(endPt) <= 1e-6 || verts[verts.Count - 1].DistanceTo(endPt) <= 1e-6;
            if (!atEnd && verts[0].DistanceTo(startPt) > 1e-6 && verts[verts.Count - 1].DistanceTo(startPt) > 1e-6)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: not connected");
            // Oriented to run away from the joint (at the end) or into it (at the start).
            if (atEnd ? verts[0].DistanceTo(endPt) > 1e-6 : verts[verts.Count - 1].DistanceTo(startPt) > 1e-6)
            {
                verts.Reverse();
                var rb = new List<double>();
                for (int i = bulges.Count - 2; i >= 0; i--) rb.Add(-bulges[i]);
                rb.Add(0);
                bulges = rb;
            }
            if (atEnd)
            {
                _bulges[_pts.Count - 1] = bulges[0];
                for (int i = 1; i < verts.Count; i++) AddVertexAt(_pts.Count, verts[i], bulges[i], 0, 0);
            }
            else
                for (int i = verts.Count - 2; i >= 0; i--) AddVertexAt(0, verts[i], bulges[i], 0, 0);
        }

        public override object Clone()
        {
            var c = new Polyline { Elevation = Elevation, Closed = Closed, Normal = Normal, ConstantWidth = ConstantWidth, Color = Color, _ocs = _ocs };
            c.CopyLayerFrom(this);
            for (int i = 0; i < _pts.Count; i++) c.AddVertexAt(i, _pts[i], _bulges[i], _startWidths[i], _endWidths[i]);
            return c;
        }
    }
}
