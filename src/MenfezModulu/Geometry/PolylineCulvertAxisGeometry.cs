/*
 * Uses an AutoCAD Polyline, or a sub-range of it starting at an offset, as the culvert plan axis,
 * with distances measured from the start of that sub-range. Points come straight from the polyline
 * by distance, and tangents come from its first derivative. At recorded vertex corners, GetTangent
 * instead returns the bisector of the incoming and outgoing chord directions. Corners are found
 * once in the constructor, where any interior vertex that turns by more than a very small angle is
 * kept; they feed both GetTangent and GetBreakStations.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia.MenfezModulu.Geometry
{
    public sealed class PolylineCulvertAxisGeometry : ICulvertAxisGeometry, ICulvertStationVaryingAxis, ICulvertAxisBreakProvider
    {
        private readonly Polyline _polyline;
        private readonly double _startOffset;
        public double Length { get; private set; }

        /// <summary>
        /// Covers the whole polyline; a null argument passes length 0 here, and the main
        /// constructor then throws ArgumentNullException.
        /// </summary>
        public PolylineCulvertAxisGeometry(Polyline polyline)
            : this(polyline, 0.0, polyline == null ? 0.0 : polyline.Length)
        {
        }

        private readonly System.Collections.Generic.List<double> _hardBreakStations = new System.Collections.Generic.List<double>();

        public PolylineCulvertAxisGeometry(Polyline polyline, double startOffset, double length)
        {
            _polyline = polyline ?? throw new ArgumentNullException("polyline");
            // The offset is clamped onto the polyline and the length to what remains after it; for
            // example, a 50-unit polyline with offset 45 and length 10 gives Length 5.
            _startOffset = Math.Max(0.0, Math.Min(_polyline.Length, startOffset));
            Length = Math.Max(0.0, Math.Min(length, _polyline.Length - _startOffset));
            if (Length <= 1e-9) throw new ArgumentException("Menfez polyline ekseni sıfır uzunlukta olamaz.");
            CollectHardBreakStations();
        }

        public Point2d GetPoint(double distanceFromStart)
        {
            double d = _startOffset + Math.Max(0.0, Math.Min(Length, distanceFromStart));
            Point3d p = _polyline.GetPointAtDist(d);
            return new Point2d(p.X, p.Y);
        }

        public Vector2d GetTangent(double distanceFromStart)
        {
            double relative = Math.Max(0.0, Math.Min(Length, distanceFromStart));

            double breakRelative;
            if (TryGetNearbyHardBreak(relative, out breakRelative))
            {
                // Half-width of the chords taken around a corner: Length × 1e-4, bounded to
                // [0.0001, 0.02]; for example, Length 50 gives 0.005.
                double cornerEpsilon = Math.Max(0.0001, Math.Min(0.02, Length * 0.0001));
                double a = Math.Max(0.0, breakRelative - cornerEpsilon);
                double b = Math.Min(Length, breakRelative + cornerEpsilon);
                Vector2d backward = GetChordDirection(a, breakRelative);
                Vector2d forward = GetChordDirection(breakRelative, b);
                if (backward.Length > 1e-9 && forward.Length > 1e-9)
                {
                    backward = backward.GetNormal();
                    forward = forward.GetNormal();
                    // The sum of the two unit directions bisects the corner; a full reversal sums
                    // to zero, and the outgoing direction is returned in that case.
                    Vector2d bis = backward + forward;
                    if (bis.Length > 1e-9) return bis.GetNormal();
                    return forward;
                }
            }

            double d = _startOffset + relative;
            Point3d start = _polyline.GetPointAtDist(d);
            // The derivative's magnitude depends on the segment, so only its direction is used,
            // and a zero result falls back to the X axis.
            Vector3d tangent = _polyline.GetFirstDerivative(start);
            Vector2d v = new Vector2d(tangent.X, tangent.Y);
            return v.Length <= 1e-9 ? Vector2d.XAxis : v.GetNormal();
        }

        public System.Collections.Generic.IEnumerable<double> GetBreakStations(double startStation, double endStation)
        {
            double minS = Math.Min(startStation, endStation);
            double maxS = Math.Max(startStation, endStation);
            foreach (double s in _hardBreakStations)
            {
                if (s > minS + 1e-7 && s < maxS - 1e-7)
                    yield return s;
            }
        }

        private void CollectHardBreakStations()
        {
            // With fewer than three vertices there is no interior vertex that could form a corner.
            if (_polyline.NumberOfVertices < 3) return;
            double axisEnd = _startOffset + Length;
            for (int i = 1; i < _polyline.NumberOfVertices; i++)
            {
                double d;
                // Vertex parameters that the polyline rejects are skipped.
                try { d = _polyline.GetDistanceAtParameter(i); }
                catch { continue; }
                // Only vertices strictly inside the axis sub-range count, so corners at or outside
                // its ends are ignored.
                if (d <= _startOffset + 1e-7 || d >= axisEnd - 1e-7) continue;

                double eps = Math.Max(0.0001, Math.Min(0.02, Length * 0.0001));
                Point3d before = _polyline.GetPointAtDist(Math.Max(_startOffset, d - eps));
                Point3d corner = _polyline.GetPointAtDist(d);
                Point3d after = _polyline.GetPointAtDist(Math.Min(axisEnd, d + eps));
                Vector2d v1 = new Vector2d(corner.X - before.X, corner.Y - before.Y);
                Vector2d v2 = new Vector2d(after.X - corner.X, after.Y - corner.Y);
                if (v1.Length <= 1e-9 || v2.Length <= 1e-9) continue;
                // The value is the dot product of the two unit chords; it falls below the
                // threshold only when the direction changes at the vertex.
                double cross = v1.GetNormal().DotProduct(v2.GetNormal());
                if (cross < 0.9998476951563913)
                {
                    // Stored relative to the axis start, in ascending order because distance grows
                    // with the vertex index.
                    _hardBreakStations.Add(d - _startOffset);
                }
            }
        }

        private bool TryGetNearbyHardBreak(double station, out double hardBreak)
        {
            foreach (double b in _hardBreakStations)
            {
                // A station counts as being on a corner only within 1e-5 of it; elsewhere the
                // derivative tangent is used.
                if (Math.Abs(b - station) <= 0.000010)
                {
                    hardBreak = b;
                    return true;
                }
            }
            hardBreak = 0.0;
            return false;
        }

        private Vector2d GetChordDirection(double localStart, double localEnd)
        {
            // An empty or reversed interval gives a zero vector, which makes GetTangent skip the
            // bisector.
            if (localEnd - localStart <= 1e-10) return new Vector2d(0.0, 0.0);
            Point2d p1 = GetPoint(localStart);
            Point2d p2 = GetPoint(localEnd);
            return p2 - p1;
        }
    }
}
