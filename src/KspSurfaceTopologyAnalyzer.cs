/*
 * Builds a single plan-view boundary loop from a list of transformed sections and reports its
 * area, crossing edges and error state. Analyze gets the sections from
 * KtbGeometryEngine.TransformSections and links their smallest-offset points going forward with
 * their largest-offset points coming back. It then drops near-duplicate neighbouring points,
 * orients the loop with the shoelace sum and tests pairs of edges with Crosses. The result holds
 * the counts, warnings and that one loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

namespace _valmeTia
{
    internal sealed class KspSurfaceTopologyResult
    {
        public int PrimitiveTriangleCount;
        public int RawIntersectionCount;
        public int BoundaryIntersectionVertexCount;
        public int SelfIntersectionCount;
        public int UsedSectionCount;
        public string ErrorMessage;

        public readonly List<KspBoundaryLoop> Loops = new List<KspBoundaryLoop>();
        public readonly List<string> Warnings = new List<string>();
        internal List<KspPlanSection> PlanSections;

        public bool IsValid
        {
            get { return string.IsNullOrWhiteSpace(ErrorMessage) && SelfIntersectionCount == 0 && Loops.Any(x => !x.IsHole && Math.Abs(x.SignedArea) > 1e-6); }
        }

        public IEnumerable<KspBoundaryLoop> OuterLoops
        {
            // Sorted by absolute area, largest first.
            get { return Loops.Where(x => !x.IsHole).OrderByDescending(x => Math.Abs(x.SignedArea)); }
        }

        public IEnumerable<KspBoundaryLoop> HoleLoops
        {
            get { return Loops.Where(x => x.IsHole).OrderByDescending(x => Math.Abs(x.SignedArea)); }
        }
    }

    internal sealed class KspSurfaceTopologyOptions
    {
        public double CoordinateTolerance = 1e-5;
        public double ProbeDistance = 0.002;
        public double MinimumLoopArea = 0.01;
    }
    /// <summary>
    /// The plan outline of a KSP surface: the left ends of the placed sections in station order, then their
    /// right ends back, as one outer loop (counter-clockwise, positive area). Crossing edges are counted as
    /// self-intersections, which make the result invalid.
    /// </summary>
    internal static class KspSurfaceTopologyEngine
    {
        public static KspSurfaceTopologyResult Analyze(KtbCivilModel ktb, KspCivilModel ksp, HashSet<string> includedCodes, KspSurfaceTopologyOptions options)
        {
            KspSurfaceTopologyResult result = new KspSurfaceTopologyResult();
            result.PlanSections = KtbGeometryEngine.TransformSections(ktb, ksp, includedCodes);
            List<KspPlanSection> sections = result.PlanSections;
            result.UsedSectionCount = sections.Count;
            if (sections.Count < 2) { result.ErrorMessage = "Topoloji için en az iki KSP kesiti gerekir."; return result; }
            // Each strip between neighbouring sections with m and k points counts m+k-2 triangles.
            // For example, 3 and 4 points give 5.
            for (int i = 1; i < sections.Count; i++) result.PrimitiveTriangleCount += sections[i - 1].Points.Count + sections[i].Points.Count - 2;
            KspBoundaryLoop loop = new KspBoundaryLoop();
            foreach (KspPlanSection s in sections) loop.Points.Add(s.Points.OrderBy(x => x.Offset).First().PlanPoint);
            for (int i = sections.Count - 1; i >= 0; i--) loop.Points.Add(sections[i].Points.OrderBy(x => x.Offset).Last().PlanPoint);
            // A null options object falls back to the same defaults that KspSurfaceTopologyOptions
            // declares.
            double tol = options == null ? 1e-5 : options.CoordinateTolerance;
            // The loop runs backwards so RemoveAt never shifts a point not yet checked. Only
            // neighbouring points are compared, not the last point with the first.
            for (int i = loop.Points.Count - 1; i > 0; i--)
                if (loop.Points[i].DistanceTo(loop.Points[i - 1]) <= tol) loop.Points.RemoveAt(i);
            double area = 0;
            for (int i = 0; i < loop.Points.Count; i++)
            {
                KtbPoint2 a = loop.Points[i], b = loop.Points[(i + 1) % loop.Points.Count];
                // Shoelace sum, which is twice the signed area. The square (0,0),(1,0),(1,1),(0,1)
                // sums to 2, giving area 1, and a positive sum means counter-clockwise.
                area += a.X * b.Y - b.X * a.Y;
            }
            if (area < 0) loop.Points.Reverse();
            loop.SignedArea = Math.Abs(area) / 2.0;
            int n = loop.Points.Count;
            // j starts at i+2 to skip the edge that shares a vertex with edge i. The check on
            // (j+1)%n excludes the closing edge against edge 0, since those two share point 0.
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                    if ((j + 1) % n != i && Crosses(loop.Points[i], loop.Points[(i + 1) % n], loop.Points[j], loop.Points[(j + 1) % n]))
                        result.SelfIntersectionCount++;
            result.RawIntersectionCount = result.SelfIntersectionCount;
            if (result.SelfIntersectionCount > 0)
                result.ErrorMessage = "KSP dış sınırı kendini " + result.SelfIntersectionCount + " yerde kesiyor.";
            double minArea = options == null ? 0.01 : options.MinimumLoopArea;
            if (loop.SignedArea < minArea) result.Warnings.Add("KSP dış sınırının alanı çok küçük.");
            result.Loops.Add(loop);
            return result;
        }

        private static bool Crosses(KtbPoint2 a, KtbPoint2 b, KtbPoint2 c, KtbPoint2 d)
        {
            Func<KtbPoint2, KtbPoint2, KtbPoint2, double> side = (p, q, r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            // Both tests are strict, so touching endpoints or collinear overlaps are not counted
            // as crossings.
            return side(a, b, c) * side(a, b, d) < 0 && side(c, d, a) * side(c, d, b) < 0;
        }
    }
}
