// Stand-in for AutoCAD's Curve. Subclasses describe themselves as a chain of straight pieces (arcs are divided
// finely); distance, parameter and closest-point queries work on that chain. Line and Polyline parameters match
// AutoCAD's (vertex index + fraction).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Lengths, parameters, points and derivatives come from straight pieces between samples, so on
    /// arcs and circles they approximate by chords, while AutoCAD computes them on the true curve.
    /// </summary>
    public abstract class Curve : Entity
    {
        /// <summary>Sample points along the curve with the parameter at each.</summary>
        protected abstract IList<KeyValuePair<double, Point3d>> Samples();
        internal IList<KeyValuePair<double, Point3d>> SamplePoints() => Samples();

        /// <summary>A database curve from a geometry-library curve: a line from a line segment, a spline from a NURBS curve (external curves give their native curve).</summary>
        public static Curve CreateFromGeCurve(Curve3d geCurve)
        {
            // Other geometry kinds give null here; AutoCAD also converts arcs, circles and other
            // curves.
            if (geCurve is ExternalCurve3d external) return CreateFromGeCurve(external.NativeCurve);
            if (geCurve is LineSegment3d segment) return new Line(segment.StartPoint, segment.EndPoint);
            if (geCurve is NurbCurve3d nurb) return new Spline(new Point3dCollection(nurb.FitPoints.ToArray()), 4, 0);
            return null;
        }

        public virtual bool Closed { get; set; }
        public virtual Point3d StartPoint { get => Samples()[0].Value; set { } }
        public virtual Point3d EndPoint { get { var s = Samples(); return s[s.Count - 1].Value; } set { } }
        public virtual double StartParam => Samples()[0].Key;
        public virtual double EndParam { get { var s = Samples(); return s[s.Count - 1].Key; } }
        public virtual double Area => 0;
        /// <summary>
        /// Always true in this stub, even for curves AutoCAD reports as non-planar.
        /// </summary>
        public bool IsPlanar => true;

        protected override IEnumerable<Point3d> ExtentPoints() { foreach (var s in Samples()) yield return s.Value; }

        public virtual double GetDistanceAtParameter(double param)
        {
            var s = Samples(); double d = 0;
            for (int i = 1; i < s.Count; i++)
            {
                double seg = s[i].Value.DistanceTo(s[i - 1].Value);
                if (param <= s[i].Key)
                {
                    double span = s[i].Key - s[i - 1].Key;
                    return d + (span <= 0 ? 0 : seg * (param - s[i - 1].Key) / span);
                }
                d += seg;
            }
            return d;
        }

        public virtual double GetParameterAtDistance(double dist)
        {
            var s = Samples(); double d = 0;
            if (dist < -1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            for (int i = 1; i < s.Count; i++)
            {
                double seg = s[i].Value.DistanceTo(s[i - 1].Value);
                if (dist <= d + seg + 1e-9)
                    return s[i - 1].Key + (seg <= 0 ? 0 : (s[i].Key - s[i - 1].Key) * Math.Min(1, (dist - d) / seg));
                d += seg;
            }
            throw new Runtime.Exception(ErrorStatus.InvalidInput);
        }

        public virtual Point3d GetPointAtParameter(double param)
        {
            var s = Samples();
            if (param < s[0].Key - 1e-9 || param > s[s.Count - 1].Key + 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            for (int i = 1; i < s.Count; i++)
                if (param <= s[i].Key + 1e-12)
                {
                    double span = s[i].Key - s[i - 1].Key;
                    double f = span <= 0 ? 0 : (param - s[i - 1].Key) / span;
                    return s[i - 1].Value + (s[i].Value - s[i - 1].Value) * f;
                }
            return s[s.Count - 1].Value;
        }

        public Point3d GetPointAtDist(double dist) => GetPointAtParameter(GetParameterAtDistance(dist));
        public double GetDistAtPoint(Point3d p) => GetDistanceAtParameter(GetParameterAtPoint(p));

        public virtual double GetParameterAtPoint(Point3d p)
        {
            double param;
            var c = Closest(p, out param);
            if (c.DistanceTo(p) > 1e-6) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: point is not on the curve");
            return param;
        }

        /// <summary>
        /// extend is ignored here; AutoCAD, given true, also searches the curve's extension past
        /// its ends.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d p, bool extend) => Closest(p, out _);
        /// <summary>The pieces between the given points, in order along the curve (lines and arcs: same kind).</summary>
        public virtual DBObjectCollection GetSplitCurves(Point3dCollection points)
        {
            // Curves other than Arc and Line throw NotApplicable here, though AutoCAD also splits
            // polylines, circles and splines.
            var ps = new List<double> { StartParam, EndParam };
            foreach (Point3d p in points) ps.Add(GetParameterAtPoint(GetClosestPointTo(p, false)));
            ps.Sort();
            var result = new DBObjectCollection();
            for (int i = 1; i < ps.Count; i++)
            {
                if (ps[i] - ps[i - 1] < 1e-9) continue;
                if (this is Arc arc) result.Add(new Arc(arc.Center, arc.Radius, ps[i - 1], ps[i]) { Layer = Layer });
                else if (this is Line) result.Add(new Line(GetPointAtParameter(ps[i - 1]), GetPointAtParameter(ps[i])) { Layer = Layer });
                else throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "eNotApplicable: GetSplitCurves");
            }
            return result;
        }
        /// <summary>
        /// direction and extend are ignored: the search is always in plan, unlike AutoCAD, which
        /// projects along the given direction.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d p, Vector3d direction, bool extend)
            => Closest(new Point3d(p.X, p.Y, 0), out _, true);

        private Point3d Closest(Point3d p, out double param, bool planView = false)
        {
            var s = Samples();
            Point3d best = s[0].Value; param = s[0].Key; double bestD = double.MaxValue;
            for (int i = 1; i < s.Count; i++)
            {
                var a = s[i - 1].Value; var b = s[i].Value;
                var ab = b - a; var ap = p - a;
                if (planView) { ab = new Vector3d(ab.X, ab.Y, 0); ap = new Vector3d(ap.X, ap.Y, 0); }
                double l2 = ab.LengthSqrd;
                double t = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ap.DotProduct(ab) / l2));
                var q = a + (b - a) * t;
                var diff = p - q; if (planView) diff = new Vector3d(diff.X, diff.Y, 0);
                double d = diff.Length;
                if (d < bestD) { bestD = d; best = q; param = s[i - 1].Key + (s[i].Key - s[i - 1].Key) * t; }
            }
            return best;
        }

        public virtual Vector3d GetFirstDerivative(double param)
        {
            var s = Samples();
            for (int i = 1; i < s.Count; i++)
                if (param <= s[i].Key + 1e-12 || i == s.Count - 1)
                {
                    double span = s[i].Key - s[i - 1].Key;
                    return span <= 0 ? new Vector3d(0, 0, 0) : (s[i].Value - s[i - 1].Value) / span;
                }
            return new Vector3d(0, 0, 0);
        }
        public Vector3d GetFirstDerivative(Point3d p) => GetFirstDerivative(GetParameterAtPoint(p));
    }
}
