// Part of the Civil 3D TIN surface stand-in (not a Civil type): the triangle network of a surface. A plain
// Delaunay triangulation (Bowyer-Watson) of the points, each triangle visible, hidden or removed; elevations,
// contours, borders and volumes are computed from the triangles.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    internal sealed class TinModel
    {
        internal const byte Visible = 0, Hidden = 1, Removed = 2;
        internal readonly List<Point3d> Points = new List<Point3d>();
        internal readonly List<int[]> Triangles = new List<int[]>();
        internal readonly List<byte> States = new List<byte>();

        internal TinModel Copy()
        {
            var m = new TinModel();
            m.Points.AddRange(Points);
            foreach (var t in Triangles) m.Triangles.Add((int[])t.Clone());
            m.States.AddRange(States);
            return m;
        }

        /// <summary>Delaunay triangulation of the points (points at the same XY are merged, the last one wins).</summary>
        internal static TinModel Triangulate(IList<Point3d> input)
        {
            var m = new TinModel();
            var index = new Dictionary<(long, long), int>();
            foreach (var p in input)
            {
                var key = XyKey(p.X, p.Y);
                int i;
                if (index.TryGetValue(key, out i)) m.Points[i] = p;
                else { index[key] = m.Points.Count; m.Points.Add(p); }
            }
            int n = m.Points.Count;
            if (n < 3) return m;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in m.Points) { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
            double d = Math.Max(maxX - minX, maxY - minY) * 20 + 1, cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            var xs = new double[n + 3]; var ys = new double[n + 3];
            for (int i = 0; i < n; i++) { xs[i] = m.Points[i].X - cx; ys[i] = m.Points[i].Y - cy; }
            xs[n] = -d; ys[n] = -d; xs[n + 1] = d; ys[n + 1] = -d; xs[n + 2] = 0; ys[n + 2] = d;
            var tris = new List<int[]> { new[] { n, n + 1, n + 2 } };
            var circ = new List<double[]> { Circum(xs, ys, n, n + 1, n + 2) };
            var order = new List<int>();
            for (int i = 0; i < n; i++) order.Add(i);
            order.Sort((a, b) => xs[a] != xs[b] ? xs[a].CompareTo(xs[b]) : ys[a].CompareTo(ys[b]));
            foreach (int pi in order)
            {
                var edges = new Dictionary<long, int[]>();
                for (int t = tris.Count - 1; t >= 0; t--)
                {
                    var c = circ[t];
                    double dx = xs[pi] - c[0], dy = ys[pi] - c[1];
                    if (dx * dx + dy * dy > c[2] * (1 + 1e-12)) continue;
                    var tri = tris[t];
                    for (int k = 0; k < 3; k++)
                    {
                        int a = tri[k], b = tri[(k + 1) % 3];
                        long key = EdgeKey(a, b);
                        if (edges.ContainsKey(key)) edges.Remove(key); else edges[key] = new[] { a, b };
                    }
                    tris[t] = tris[tris.Count - 1]; tris.RemoveAt(tris.Count - 1);
                    circ[t] = circ[circ.Count - 1]; circ.RemoveAt(circ.Count - 1);
                }
                foreach (var e in edges.Values)
                {
                    tris.Add(new[] { e[0], e[1], pi });
                    circ.Add(Circum(xs, ys, e[0], e[1], pi));
                }
            }
            foreach (var t in tris)
            {
                if (t[0] >= n || t[1] >= n || t[2] >= n) continue;
                double area = (xs[t[1]] - xs[t[0]]) * (ys[t[2]] - ys[t[0]]) - (xs[t[2]] - xs[t[0]]) * (ys[t[1]] - ys[t[0]]);
                if (Math.Abs(area) < 1e-12) continue;
                m.Triangles.Add(area > 0 ? t : new[] { t[0], t[2], t[1] });
                m.States.Add(Visible);
            }
            return m;
        }

        private static double[] Circum(double[] xs, double[] ys, int a, int b, int c)
        {
            double ax = xs[a], ay = ys[a], bx = xs[b], by = ys[b], cx = xs[c], cy = ys[c];
            double dd = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(dd) < 1e-300) return new[] { 0.0, 0.0, double.MaxValue };
            double a2 = ax * ax + ay * ay, b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
            double ux = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / dd;
            double uy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / dd;
            return new[] { ux, uy, (ax - ux) * (ax - ux) + (ay - uy) * (ay - uy) };
        }

        internal static long EdgeKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        internal static (long, long) XyKey(double x, double y) => ((long)Math.Round(x * 1e6), (long)Math.Round(y * 1e6));

        /// <summary>Whether triangle t is kept (visible, or hidden when hidden ones are asked for).</summary>
        internal bool Keeps(int t, bool includeHidden) => States[t] == Visible || (includeHidden && States[t] == Hidden);

        internal Point3d Centroid(int t)
        {
            var a = Points[Triangles[t][0]]; var b = Points[Triangles[t][1]]; var c = Points[Triangles[t][2]];
            return new Point3d((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
        }

        /// <summary>The visible triangle under (x,y) and the elevation there, or -1.</summary>
        internal int Find(double x, double y, out double z)
        {
            z = double.NaN;
            for (int t = 0; t < Triangles.Count; t++)
            {
                if (States[t] != Visible) continue;
                var a = Points[Triangles[t][0]]; var b = Points[Triangles[t][1]]; var c = Points[Triangles[t][2]];
                double det = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
                if (det == 0) continue;
                double l1 = ((b.X - x) * (c.Y - y) - (c.X - x) * (b.Y - y)) / det;
                double l2 = ((c.X - x) * (a.Y - y) - (a.X - x) * (c.Y - y)) / det;
                double l3 = 1 - l1 - l2;
                const double eps = -1e-9;
                if (l1 < eps || l2 < eps || l3 < eps) continue;
                z = l1 * a.Z + l2 * b.Z + l3 * c.Z;
                return t;
            }
            return -1;
        }

        /// <summary>Sets the state of the triangles whose centroid is inside (or outside) the polygon.</summary>
        internal void Mark(IList<Point2d> polygon, bool inside, byte state, Func<byte, bool> applies)
        {
            for (int t = 0; t < Triangles.Count; t++)
            {
                if (!applies(States[t])) continue;
                var c = Centroid(t);
                if (Inside(polygon, c.X, c.Y) == inside) States[t] = state;
            }
        }

        internal static bool Inside(IList<Point2d> poly, double x, double y)
        {
            bool r = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > y) != (poly[j].Y > y) && x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) r = !r;
            return r;
        }

        internal int IndexOf(Point3d p, double tol)
        {
            for (int i = 0; i < Points.Count; i++)
                if (Math.Abs(Points[i].X - p.X) <= tol && Math.Abs(Points[i].Y - p.Y) <= tol) return i;
            return -1;
        }

        /// <summary>The triangles (kept ones) that hold edge a-b.</summary>
        internal List<int> TrianglesOfEdge(int a, int b, bool includeHidden)
        {
            var r = new List<int>();
            for (int t = 0; t < Triangles.Count; t++)
            {
                if (!Keeps(t, includeHidden)) continue;
                var tri = Triangles[t];
                if (Array.IndexOf(tri, a) >= 0 && Array.IndexOf(tri, b) >= 0) r.Add(t);
            }
            return r;
        }

        /// <summary>Turns the edge between two triangles that share it into the other diagonal of their quadrilateral.</summary>
        internal bool Swap(int a, int b)
        {
            var ts = new List<int>();
            for (int t = 0; t < Triangles.Count; t++) if (Array.IndexOf(Triangles[t], a) >= 0 && Array.IndexOf(Triangles[t], b) >= 0) ts.Add(t);
            if (ts.Count != 2) return false;
            int c = Other(Triangles[ts[0]], a, b), d = Other(Triangles[ts[1]], a, b);
            // The new diagonal c-d must cross a-b inside the quadrilateral (convex).
            if (Orient(c, d, a) * Orient(c, d, b) >= 0 || Orient(a, b, c) * Orient(a, b, d) >= 0) return false;
            Triangles[ts[0]] = Ccw(new[] { c, d, a }); Triangles[ts[1]] = Ccw(new[] { d, c, b });
            return true;
        }

        /// <summary>Adds line a-b: the edge that it crosses is swapped, when it crosses one.</summary>
        internal bool AddLine(int a, int b)
        {
            foreach (var t in Triangles) if (Array.IndexOf(t, a) >= 0 && Array.IndexOf(t, b) >= 0) return true;
            for (int t = 0; t < Triangles.Count; t++)
            {
                var tri = Triangles[t];
                if (Array.IndexOf(tri, a) < 0) continue;
                var others = new List<int>(tri); others.Remove(a);
                var ts = new List<int>();
                for (int u = 0; u < Triangles.Count; u++) if (Array.IndexOf(Triangles[u], others[0]) >= 0 && Array.IndexOf(Triangles[u], others[1]) >= 0) ts.Add(u);
                if (ts.Count == 2 && Other(Triangles[ts[0] == t ? ts[1] : ts[0]], others[0], others[1]) == b) return Swap(others[0], others[1]);
            }
            return false;
        }

        private static int Other(int[] tri, int a, int b) { foreach (var v in tri) if (v != a && v != b) return v; return -1; }
        private double Orient(int a, int b, int c)
        {
            var p = Points[a]; var q = Points[b]; var r = Points[c];
            return Math.Sign((q.X - p.X) * (r.Y - p.Y) - (r.X - p.X) * (q.Y - p.Y));
        }
        private int[] Ccw(int[] t) => Orient(t[0], t[1], t[2]) > 0 ? t : new[] { t[0], t[2], t[1] };

        /// <summary>Contour lines at elevation z, as chains of points.</summary>
        internal List<List<Point3d>> Contours(double z)
        {
            var segs = new List<Point3d[]>();
            for (int t = 0; t < Triangles.Count; t++)
            {
                if (States[t] != Visible) continue;
                var cut = new List<Point3d>();
                for (int k = 0; k < 3; k++)
                {
                    var p = Points[Triangles[t][k]]; var q = Points[Triangles[t][(k + 1) % 3]];
                    if ((p.Z < z) != (q.Z < z))
                    {
                        double f = (z - p.Z) / (q.Z - p.Z);
                        cut.Add(new Point3d(p.X + (q.X - p.X) * f, p.Y + (q.Y - p.Y) * f, z));
                    }
                }
                if (cut.Count == 2 && cut[0].DistanceTo(cut[1]) > 1e-12) segs.Add(cut.ToArray());
            }
            return Chain(segs);
        }

        /// <summary>The edges that have a visible triangle on one side only (the border and the edges of holes), chained.</summary>
        internal List<List<Point3d>> Border()
        {
            var count = new Dictionary<long, int[]>();
            for (int t = 0; t < Triangles.Count; t++)
            {
                if (States[t] != Visible) continue;
                var tri = Triangles[t];
                for (int k = 0; k < 3; k++)
                {
                    long key = EdgeKey(tri[k], tri[(k + 1) % 3]);
                    if (count.ContainsKey(key)) count.Remove(key); else count[key] = new[] { tri[k], tri[(k + 1) % 3] };
                }
            }
            var segs = new List<Point3d[]>();
            foreach (var e in count.Values) segs.Add(new[] { Points[e[0]], Points[e[1]] });
            return Chain(segs);
        }

        private static List<List<Point3d>> Chain(List<Point3d[]> segs)
        {
            var chains = new List<List<Point3d>>();
            var used = new bool[segs.Count];
            var byEnd = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < segs.Count; i++)
                foreach (var p in segs[i])
                {
                    var k = XyKey(p.X, p.Y);
                    if (!byEnd.ContainsKey(k)) byEnd[k] = new List<int>();
                    byEnd[k].Add(i);
                }
            for (int i = 0; i < segs.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var chain = new List<Point3d> { segs[i][0], segs[i][1] };
                for (int dir = 0; dir < 2; dir++)
                {
                    while (true)
                    {
                        var end = chain[chain.Count - 1];
                        int next = -1;
                        foreach (int j in byEnd[XyKey(end.X, end.Y)]) if (!used[j]) { next = j; break; }
                        if (next < 0) break;
                        used[next] = true;
                        var s = segs[next];
                        chain.Add(XyKey(s[0].X, s[0].Y) == XyKey(end.X, end.Y) ? s[1] : s[0]);
                    }
                    chain.Reverse();
                }
                chains.Add(chain);
            }
            return chains;
        }

        /// <summary>Volume above (fill) and below (cut) zero of the visible triangles, each split at z = 0.</summary>
        internal void Volumes(out double above, out double below, out double area)
        {
            above = below = area = 0;
            for (int t = 0; t < Triangles.Count; t++)
            {
                if (States[t] != Visible) continue;
                var p = new[] { Points[Triangles[t][0]], Points[Triangles[t][1]], Points[Triangles[t][2]] };
                double a = Math.Abs(Area2(p[0], p[1], p[2])) / 2;
                area += a;
                double pos = PositivePart(p), neg = PositivePart(new[] { Neg(p[0]), Neg(p[1]), Neg(p[2]) });
                above += pos; below += neg;
            }
        }

        private static Point3d Neg(Point3d p) => new Point3d(p.X, p.Y, -p.Z);
        private static double Area2(Point3d a, Point3d b, Point3d c) => (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);

        /// <summary>Volume between z = 0 and the positive part of a linear triangle.</summary>
        private static double PositivePart(Point3d[] p)
        {
            var above = new List<Point3d>(); var poly = new List<Point3d>();
            for (int k = 0; k < 3; k++)
            {
                var a = p[k]; var b = p[(k + 1) % 3];
                if (a.Z >= 0) poly.Add(a);
                if ((a.Z > 0 && b.Z < 0) || (a.Z < 0 && b.Z > 0))
                {
                    double f = a.Z / (a.Z - b.Z);
                    poly.Add(new Point3d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, 0));
                }
            }
            double v = 0;
            for (int k = 1; k + 1 < poly.Count; k++)
                v += Math.Abs(Area2(poly[0], poly[k], poly[k + 1])) / 2 * (poly[0].Z + poly[k].Z + poly[k + 1].Z) / 3;
            return v;
        }
    }
}
