/*
 * Checks that a selection of polylines forms one outer body with non-overlapping voids inside it.
 * Problems are recorded as error issues on the result rather than thrown. Open and near-zero-area
 * loops are dropped, and the largest remaining loop by absolute area becomes the outer boundary.
 * Each other loop must neither cross that boundary nor lie outside it. The accepted voids are then
 * checked pairwise for overlap, sorted by extents midpoint X, and required to number at least one.
 * Inside tests cast a ray in +X and count distinct crossings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using _valmeTia.MenfezModulu.Core;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.MenfezModulu.Geometry
{
    public sealed class CulvertSectionAnalysisResult
    {
        public Polyline OuterPolyline { get; set; }
        public List<Polyline> VoidPolylines { get; } = new List<Polyline>();
        public CulvertValidationResult Validation { get; } = new CulvertValidationResult();
        /// <summary>
        /// Errors alone decide validity; non-error issues do not. A missing outer polyline also
        /// makes the result invalid.
        /// </summary>
        public bool IsValid { get { return OuterPolyline != null && !Validation.HasErrors; } }
    }

    public sealed class CulvertSectionTopologyAnalyzer
    {
        private readonly CulvertGeometryTolerance _tolerance;

        public CulvertSectionTopologyAnalyzer(CulvertGeometryTolerance tolerance = null)
        {
            _tolerance = tolerance ?? new CulvertGeometryTolerance();
        }

        public CulvertSectionAnalysisResult Analyze(IReadOnlyList<Polyline> polylines)
        {
            CulvertSectionAnalysisResult result = new CulvertSectionAnalysisResult();
            if (polylines == null || polylines.Count == 0)
            {
                AddError(result, "NO_SECTION", "En az bir kapalı polyline seçilmelidir.");
                return result;
            }

            List<Polyline> closedAreaLoops = new List<Polyline>();
            foreach (Polyline pl in polylines)
            {
                // Null entries are skipped without an issue. An input of only nulls therefore
                // returns with no errors, yet IsValid is still false.
                if (pl == null) continue;
                if (!pl.Closed)
                {
                    AddError(result, "OPEN_LOOP", "Seçilen polyline'lardan biri kapalı değil.");
                    continue;
                }
                if (Math.Abs(pl.Area) <= _tolerance.Area)
                {
                    AddError(result, "ZERO_AREA", "Seçilen polyline'lardan birinin alanı sıfıra çok yakın.");
                    continue;
                }
                closedAreaLoops.Add(pl);
            }
            if (closedAreaLoops.Count == 0) return result;

            // If two loops tie on area, OrderByDescending is stable and the one listed first
            // becomes the outer boundary.
            Polyline outer = closedAreaLoops.OrderByDescending(pl => Math.Abs(pl.Area)).First();
            result.OuterPolyline = outer;
            foreach (Polyline candidate in closedAreaLoops)
            {
                if (ReferenceEquals(candidate, outer)) continue;

                if (BoundariesIntersect(outer, candidate))
                {
                    AddError(result, "VOID_INTERSECTS_OUTER", "İç boşluklardan biri dış gövde sınırıyla kesişiyor.");
                    continue;
                }

                // A probe point is tested rather than a vertex, because a vertex could lie on a
                // shared edge.
                Point2d probe = GetInteriorProbe(candidate);
                if (!PointInside(outer, probe))
                {
                    AddError(result, "MULTIPLE_ROOTS", "Seçimde ana gövde dışında bağımsız kapalı geometri bulundu. Tek bir dış gövde sınırı ve onun içindeki gözleri seçin.");
                    continue;
                }

                result.VoidPolylines.Add(candidate);
            }
            // The pairwise overlap test runs only when every candidate passed, so each earlier
            // error shows on its own.
            if (result.Validation.HasErrors) return result;

            for (int i = 0; i < result.VoidPolylines.Count; i++)
            {
                for (int j = i + 1; j < result.VoidPolylines.Count; j++)
                {
                    if (LoopsOverlap(result.VoidPolylines[i], result.VoidPolylines[j]))
                        AddError(result, "VOID_OVERLAP", "İki menfez gözü birbiriyle kesişiyor veya üst üste biniyor.");
                }
            }

            // Sorts by extents midpoint X so the voids run left to right before the factory
            // reorders them by L.
            result.VoidPolylines.Sort((a, b) => GetCentroidX(a).CompareTo(GetCentroidX(b)));

            if (result.VoidPolylines.Count == 0)
                AddError(result, "NO_VOID", "Gövde içinde en az bir menfez gözü bulunmalıdır.");

            return result;
        }

        private static void AddError(CulvertSectionAnalysisResult result, string code, string message)
        {
            result.Validation.Issues.Add(new CulvertValidationIssue
            {
                Severity = CulvertValidationSeverity.Error,
                Code = code,
                Message = message
            });
        }

        /// <summary>
        /// Uses the bounding-box centre when it is inside, which covers convex loops. Otherwise it
        /// tries points at t=0.1 to 0.9 from vertex 0 toward that centre; for an L shape whose
        /// centre falls in the notch, one of these usually lands in the arm. If none is inside, it
        /// returns vertex 0, which lies on the boundary.
        /// </summary>
        private static Point2d GetInteriorProbe(Polyline pl)
        {
            Extents3d e = pl.GeometricExtents;
            Point2d center = new Point2d((e.MinPoint.X + e.MaxPoint.X) * 0.5, (e.MinPoint.Y + e.MaxPoint.Y) * 0.5);
            if (PointInside(pl, center)) return center;
            Point2d vertex = pl.GetPoint2dAt(0);
            for (int i = 1; i <= 9; i++)
            {
                double t = i / 10.0;
                Point2d candidate = new Point2d(
                    vertex.X * (1.0 - t) + center.X * t,
                    vertex.Y * (1.0 - t) + center.Y * t);
                if (PointInside(pl, candidate)) return candidate;
            }
            return vertex;
        }

        /// <summary>
        /// Counts boundary hits on a +X ray from the point, and an odd count means inside. Hits
        /// closer than 1e-8 in X are merged, so a ray passing through a vertex shared by two
        /// segments counts once.
        /// </summary>
        private static bool PointInside(Polyline pl, Point2d point)
        {
            using (Ray ray = new Ray())
            {
                ray.BasePoint = new Point3d(point.X, point.Y, 0.0);
                ray.UnitDir = Vector3d.XAxis;
                Point3dCollection raw = new Point3dCollection();
                pl.IntersectWith(ray, Intersect.OnBothOperands, raw, IntPtr.Zero, IntPtr.Zero);

                int count = 0;
                double lastX = double.NaN;
                foreach (Point3d p in raw.Cast<Point3d>().OrderBy(p => p.X))
                {
                    // Hits up to 1e-9 to the left are still counted, so a point lying on the
                    // boundary itself registers that crossing.
                    if (p.X < point.X - 1e-9) continue;
                    if (double.IsNaN(lastX) || Math.Abs(p.X - lastX) > 1e-8)
                    {
                        count++;
                        lastX = p.X;
                    }
                }
                return count % 2 == 1;
            }
        }

        private static bool BoundariesIntersect(Polyline a, Polyline b)
        {
            Point3dCollection raw = new Point3dCollection();
            a.IntersectWith(b, Intersect.OnBothOperands, raw, IntPtr.Zero, IntPtr.Zero);
            return raw.Count > 0;
        }

        /// <summary>
        /// Two loops overlap when their boundaries cross or when either one holds the other's probe
        /// point, which catches full containment without any crossing.
        /// </summary>
        private static bool LoopsOverlap(Polyline a, Polyline b)
        {
            if (BoundariesIntersect(a, b)) return true;
            return PointInside(a, GetInteriorProbe(b)) || PointInside(b, GetInteriorProbe(a));
        }

        private static double GetCentroidX(Polyline pl)
        {
            Extents3d e = pl.GeometricExtents;
            return (e.MinPoint.X + e.MaxPoint.X) * 0.5;
        }
    }
}
