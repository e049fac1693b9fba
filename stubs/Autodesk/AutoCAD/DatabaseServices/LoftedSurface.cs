// Stand-in for AutoCAD's LoftedSurface: the ruled surface between two profiles, each resampled to the same number
// of points by length, corresponding points joined by straight rulings. SliceByPlane cuts every ruling with the
// plane and joins the cut points into the section outline: one curved edge per face (the faces lie between the
// start profile's vertices), as the modeller gives a smooth intersection curve per face, not a chain of short lines.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LoftedSurface : Surface
    {
        private readonly List<Point3d> _a, _b;
        /// <summary>The rulings from the start profile's vertices: the faces' borders.</summary>
        private readonly HashSet<int> _faceBorders = new HashSet<int>();

        public LoftedSurface() : this(new List<Point3d>(), new List<Point3d>(), new List<Point3d>()) { }

        internal LoftedSurface(IList<Point3d> start, IList<Point3d> end, IList<Point3d> startCorners)
        {
            int n = Math.Max(64, Math.Max(start.Count, end.Count));
            _a = Resample(start, n); _b = Resample(end, n);
            foreach (var c in startCorners) _faceBorders.Add(Enumerable.Range(0, _a.Count).OrderBy(i => _a[i].DistanceTo(c)).First());
            if (_a.Count > 0 && _a[0].DistanceTo(_a[_a.Count - 1]) < 1e-9 && _faceBorders.Contains(0)) _faceBorders.Add(_a.Count - 1);
            for (int i = 0; i < _a.Count; i++)
            {
                if (i > 0) { StandInEdges.Add(new KeyValuePair<Point3d, Point3d>(_a[i - 1], _a[i])); StandInEdges.Add(new KeyValuePair<Point3d, Point3d>(_b[i - 1], _b[i])); }
                if (i < _b.Count) StandInEdges.Add(new KeyValuePair<Point3d, Point3d>(_a[i], _b[i]));
            }
        }

        public SurfaceSliceResults SliceByPlane(Plane plane)
        {
            var cut = new List<Point3d>();
            var edges = new List<List<Point3d>> { cut };
            for (int i = 0; i < _a.Count && i < _b.Count; i++)
            {
                double da = (_a[i] - plane.PointOnPlane).DotProduct(plane.Normal), db = (_b[i] - plane.PointOnPlane).DotProduct(plane.Normal);
                if (da * db > 0 || Math.Abs(da - db) < 1e-15) continue;
                Point3d p = _a[i] + (_b[i] - _a[i]) * (da / (da - db));
                cut.Add(p - plane.Normal * (p - plane.PointOnPlane).DotProduct(plane.Normal));
                // One edge per face: a face border ends the edge and starts the next one.
                if (_faceBorders.Contains(i) && cut.Count > 1) edges.Add(cut = new List<Point3d> { cut[cut.Count - 1] });
            }
            edges.RemoveAll(e => e.Count < 2);
            if (edges.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: the plane does not slice the surface");
            var negative = new Surface();
            var positive = new Surface();
            negative.StandInCurves.AddRange(edges);
            positive.StandInCurves.AddRange(edges.Select(e => new List<Point3d>(e)));
            return new SurfaceSliceResults(negative, positive);
        }

        private static List<Point3d> Resample(IList<Point3d> pts, int n)
        {
            var result = new List<Point3d>();
            if (pts.Count == 0) return result;
            var cumulative = new List<double> { 0 };
            for (int i = 1; i < pts.Count; i++) cumulative.Add(cumulative[i - 1] + pts[i].DistanceTo(pts[i - 1]));
            double total = cumulative[cumulative.Count - 1];
            for (int k = 0; k < n; k++)
            {
                double d = total * k / (n - 1);
                int j = Math.Max(1, cumulative.FindIndex(c => c >= d - 1e-12));
                if (j >= pts.Count) j = pts.Count - 1;
                if (pts.Count == 1) { result.Add(pts[0]); continue; }
                double seg = cumulative[j] - cumulative[j - 1], t = seg <= 0 ? 0 : (d - cumulative[j - 1]) / seg;
                result.Add(pts[j - 1] + (pts[j] - pts[j - 1]) * Math.Max(0, Math.Min(1, t)));
            }
            return result;
        }
    }
}
