/*
 * Samples a Civil 3D alignment centreline into plan points keyed by distance from the culvert
 * start, then answers point and tangent queries by straight-line interpolation between those
 * samples. The constructor checks that the requested station range lies on the alignment, samples
 * it, and records every interior sample where the path turns by more than 15 degrees as a break
 * station. GetPoint and GetTangent both clamp the distance to [0, Length] and use the same binary
 * search over the sorted sample distances. GetBreakStations returns the recorded corners that lie
 * strictly inside a requested interval.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Civil = Autodesk.Civil.DatabaseServices;

namespace _valmeTia.MenfezModulu.Geometry
{
    // Civil 3D Alignment'ı doğrudan örnekler.
    public sealed class CivilAlignmentAxisGeometry : ICulvertAxisGeometry, ICulvertStationVaryingAxis, ICulvertAxisBreakProvider
    {
        public double Length { get; private set; }
        public double AlignmentStartStation { get; private set; }
        public CivilAlignmentAxisGeometry(Civil.Alignment alignment, double startStation, double length, double sampleStep = 0.25)
        {
            if (alignment == null) throw new ArgumentNullException("alignment");
            if (length <= 1e-9) throw new ArgumentException("Menfez Alignment boyu sıfırdan büyük olmalıdır.");
            // Stations use a small tolerance, so a start that exceeds an alignment end only by
            // rounding is still accepted.
            if (startStation < alignment.StartingStation - 1e-7 || startStation > alignment.EndingStation + 1e-7) throw new ArgumentOutOfRangeException("startStation", "Menfez başlangıç km'si Alignment sınırları dışında.");
            if (startStation + length > alignment.EndingStation + 1e-6) throw new ArgumentException("Toplam menfez boyu Alignment bitiş kilometresini aşıyor.");
            AlignmentStartStation = startStation;
            Length = length;
            // The sample spacing is clamped to [0.05, 2.0]; for example, 0.25 over a length of 10
            // gives count 40 and 41 samples.
            double step = Math.Max(0.05, Math.Min(2.0, sampleStep));
            int count = Math.Max(1, (int)Math.Ceiling(length / step));
            for (int i = 0; i <= count; i++)
            {
                // The last sample is forced to exactly the length because count comes from
                // Ceiling; for example, length 10.1 with step 0.25 gives count 41, and 41 × 0.25 =
                // 10.25 would overshoot.
                double relative = i == count ? length : Math.Min(length, i * step);
                double s = startStation + relative;
                double x = 0.0, y = 0.0;
                // An offset of 0 puts each sample on the centreline itself.
                alignment.PointLocation(s, 0.0, ref x, ref y);
                _distances.Add(relative);
                _points.Add(new Point2d(x, y));
            }

            // Only interior samples are tested, because the first and last samples lack a chord on
            // one side.
            for (int i = 1; i < _points.Count - 1; i++)
            {
                Vector2d prev = _points[i] - _points[i - 1];
                Vector2d next = _points[i + 1] - _points[i];
                if (prev.Length <= 1e-9 || next.Length <= 1e-9) continue;
                if (prev.GetNormal().DotProduct(next.GetNormal()) < 0.9659258262890683) // cos(15°)
                    _hardBreakStations.Add(_distances[i]);
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these lists already exist when
        /// the constructor fills them even though they are declared below it; _distances rises from
        /// 0 to Length and matches _points index for index.
        /// </summary>
        private readonly List<double> _distances = new List<double>();
        private readonly List<Point2d> _points = new List<Point2d>();
        private readonly List<double> _hardBreakStations = new List<double>();

        /// <summary>
        /// The bounds may be given in either order, and a corner within 1e-7 of either bound is
        /// excluded; results keep the ascending order in which the corners were recorded.
        /// </summary>
        public IEnumerable<double> GetBreakStations(double startStation, double endStation)
        {
            double minS = Math.Min(startStation, endStation);
            double maxS = Math.Max(startStation, endStation);
            foreach (double s in _hardBreakStations)
            {
                if (s > minS + 1e-7 && s < maxS - 1e-7)
                    yield return s;
            }
        }

        public Point2d GetPoint(double distanceFromStart)
        {
            double d = Clamp(distanceFromStart, 0.0, Length);
            int i = FindSegment(d);
            if (i >= _distances.Count - 1) return _points[_points.Count - 1];
            double d1 = _distances[i];
            double d2 = _distances[i + 1];
            if (d2 - d1 <= 1e-12) return _points[i];
            // Linear blend between the two surrounding samples; for example, d1 = 1.0, d2 = 1.25
            // and d = 1.1 give oran = 0.4.
            double oran = (d - d1) / (d2 - d1);
            return new Point2d(
                _points[i].X + (_points[i + 1].X - _points[i].X) * oran,
                _points[i].Y + (_points[i + 1].Y - _points[i].Y) * oran);
        }

        public Vector2d GetTangent(double distanceFromStart)
        {
            double d = Clamp(distanceFromStart, 0.0, Length);
            int i = FindSegment(d);
            // A central chord from sample i-1 to sample i+1 is used; with step 0.25 and d = 1.1, i
            // = 4, so the chord runs from sample 3 to sample 5.
            int i0 = Math.Max(0, i - 1);
            int i1 = Math.Min(_points.Count - 1, i + 1);
            if (i0 == i1 && i1 < _points.Count - 1) i1++;
            Vector2d direction = _points[i1] - _points[i0];
            // If the central chord has no length, the code falls back to the forward chord from i
            // to i+1, and if that is also degenerate it returns the X axis.
            if (direction.Length <= 1e-9)
            {
                i0 = Math.Max(0, i);
                i1 = Math.Min(_points.Count - 1, i0 + 1);
                direction = _points[i1] - _points[i0];
            }
            return direction.Length <= 1e-9 ? Vector2d.XAxis : direction.GetNormal();
        }

        /// <summary>
        /// Returns the largest index lo whose distance is ≤ d, kept within [0, Count-2] so that
        /// lo+1 is always a valid next sample.
        /// </summary>
        private int FindSegment(double d)
        {
            int lo = 0;
            int hi = _distances.Count - 1;
            while (lo + 1 < hi)
            {
                int mid = (lo + hi) / 2;
                if (_distances[mid] <= d) lo = mid; else hi = mid;
            }
            return lo;
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
