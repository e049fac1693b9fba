using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// The grading engine's geometry, daylight and drawing helpers: source segments with their grading-side
    /// normals, slope rays searched against the TIN (cut rises at CutSlope, fill falls at FillSlope, V/H), the
    /// plane–plane solution at sharp corners, and the feature lines, layers and hatch/tie lines a step draws.
    /// </summary>
    internal static partial class KoseliGradingEngine
    {
        private const double DaylightStep = 0.5;

        private static double HorizontalDistance(Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static Point3d Interpolate(Point3d a, Point3d b, double t)
            => new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

        private static Point3d MidPoint(Point3d a, Point3d b) => Interpolate(a, b, 0.5);

        /// <summary>Adds the point unless the list already ends on (or starts with) the same plan point.</summary>
        private static void AddUnique(List<Point3d> list, Point3d p)
        {
            if (list.Count > 0 && HorizontalDistance(list[list.Count - 1], p) < 0.0001) return;
            if (list.Count > 1 && HorizontalDistance(list[0], p) < 0.0001) return;
            list.Add(p);
        }

        private static string FormatPoint(Point3d p)
            => string.Format(CultureInfo.InvariantCulture, "{0:0.###}, {1:0.###}, {2:0.###}", p.X, p.Y, p.Z);

        /// <summary>A Distance run with slope 0 grades flat.</summary>
        private static bool IsZeroSlopeDistance(KoseliGradingOptions options)
            => options != null && options.Criterion == GradingCriterion.Distance && Math.Abs(options.SingleSlope) <= 0.000000000001;

        /// <summary>+1 when the point lies left of the line's direction, -1 when right.</summary>
        private static double DetermineOpenSide(List<Point3d> vertices, Point3d sidePoint) => DetermineSelectedSide(vertices, false, sidePoint);

        /// <summary>The source's plan segments (closing one for a loop); the normal points to the grading side (side +1: left).</summary>
        private static List<GradeSegment> BuildSegments(List<Point3d> points, bool closed, double side)
        {
            var segments = new List<GradeSegment>();
            int count = closed ? points.Count : points.Count - 1;
            for (int i = 0; i < count; i++)
            {
                Point3d a = points[i], b = points[(i + 1) % points.Count];
                double len = HorizontalDistance(a, b);
                if (len < 0.00000001) continue;
                double dx = (b.X - a.X) / len, dy = (b.Y - a.Y) / len;
                segments.Add(new GradeSegment { Start = a, End = b, Length2D = len, Nx = -dy * side, Ny = dx * side });
            }
            return segments;
        }

        /// <summary>A break is meaningful when the plan direction turns by more than half a degree.</summary>
        private static bool IsMeaningfulBreak(GradeSegment a, GradeSegment b)
        {
            double ax = (a.End.X - a.Start.X) / a.Length2D, ay = (a.End.Y - a.Start.Y) / a.Length2D;
            double bx = (b.End.X - b.Start.X) / b.Length2D, by = (b.End.Y - b.Start.Y) / b.Length2D;
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, ax * bx + ay * by)));
            return angle > 0.5 * Math.PI / 180.0;
        }

        private static bool TryGround(TinSurface surface, double x, double y, out double z)
        {
            try { z = surface.FindElevationAtXY(x, y); return !double.IsNaN(z); }
            catch { z = double.NaN; return false; }
        }

        /// <summary>
        /// Follows a slope ray from the point along the plan direction (unit length = one unit of distance from
        /// each source line): rising at CutSlope where the ground is above the point, falling at FillSlope where
        /// it is below, until it meets the ground within MaxSearchDistance.
        /// </summary>
        private static bool TrySlopeRay(TinSurface surface, Point3d p, double dirX, double dirY, KoseliGradingOptions options, out Point3d hit)
        {
            hit = p;
            double ground0;
            if (!TryGround(surface, p.X, p.Y, out ground0)) return false;
            if (Math.Abs(ground0 - p.Z) < 0.000001) { hit = new Point3d(p.X, p.Y, ground0); return true; }
            double slope = ground0 > p.Z ? options.CutSlope : -options.FillSlope;
            double planLength = Math.Sqrt(dirX * dirX + dirY * dirY);
            double maxT = options.MaxSearchDistance / planLength;
            double step = DaylightStep / planLength;
            double prevT = 0, prevDiff = ground0 - p.Z;
            for (double t = step; t <= maxT + 1e-9; t += step)
            {
                double g;
                if (!TryGround(surface, p.X + dirX * t, p.Y + dirY * t, out g)) return false;
                double diff = g - (p.Z + slope * t);
                if (Math.Sign(diff) != Math.Sign(prevDiff) || Math.Abs(diff) < 0.000001)
                {
                    double lo = prevT, hi = t, dlo = prevDiff;
                    for (int k = 0; k < 60; k++)
                    {
                        double mid = (lo + hi) / 2, gm;
                        if (!TryGround(surface, p.X + dirX * mid, p.Y + dirY * mid, out gm)) break;
                        double dm = gm - (p.Z + slope * mid);
                        if (Math.Sign(dm) == Math.Sign(dlo)) { lo = mid; dlo = dm; } else hi = mid;
                    }
                    double tt = (lo + hi) / 2;
                    hit = new Point3d(p.X + dirX * tt, p.Y + dirY * tt, p.Z + slope * tt);
                    return true;
                }
                prevT = t; prevDiff = diff;
            }
            return false;
        }

        private static bool TryDaylightPoint(TinSurface surface, Point3d source, GradeSegment seg, KoseliGradingOptions options, out DayPoint day)
        {
            Point3d hit;
            bool ok = TrySlopeRay(surface, source, seg.Nx, seg.Ny, options, out hit);
            day = new DayPoint { Point = hit };
            return ok;
        }

        /// <summary>Daylight points along the segment every HatchSpacing (2 m when unset), both ends included.</summary>
        private static List<DayPoint> SampleSegment(TinSurface surface, GradeSegment seg, KoseliGradingOptions options)
        {
            var result = new List<DayPoint>();
            double step = options.MaxSourceStep > 0 ? options.MaxSourceStep : (options.HatchSpacing > 0 ? options.HatchSpacing : 2.0);
            var distances = new List<double> { 0.0 };
            for (double d = step; d < seg.Length2D - 0.00000001; d += step) distances.Add(d);
            distances.Add(seg.Length2D);
            foreach (double d in distances)
            {
                DayPoint day;
                if (TryDaylightPoint(surface, Interpolate(seg.Start, seg.End, d / seg.Length2D), seg, options, out day)) result.Add(day);
            }
            return result;
        }

        /// <summary>
        /// The sharp corner: the two segments' slope planes meet along a line from the corner whose plan direction
        /// v keeps one unit of distance from both source lines (n1·v = n2·v = 1); the daylight point is where that
        /// line meets the ground. Fails for (nearly) collinear segments.
        /// </summary>
        private static bool TrySolveSharpCorner(TinSurface surface, Point3d corner, GradeSegment previous, GradeSegment next, KoseliGradingOptions options, out Point3d sharp)
        {
            sharp = corner;
            double det = previous.Nx * next.Ny - previous.Ny * next.Nx;
            if (Math.Abs(det) < 0.0087) return false;
            double vx = (next.Ny - previous.Ny) / det, vy = (previous.Nx - next.Nx) / det;
            if (Math.Sqrt(vx * vx + vy * vy) > 50) return false;
            return TrySlopeRay(surface, corner, vx, vy, options, out sharp);
        }

        /// <summary>The fallback corner ray: the bisector of the two normals, one unit of distance a unit of run.</summary>
        private static bool TryAverageCornerRay(TinSurface surface, Point3d corner, GradeSegment previous, GradeSegment next, KoseliGradingOptions options, out DayPoint day)
        {
            double bx = previous.Nx + next.Nx, by = previous.Ny + next.Ny, len = Math.Sqrt(bx * bx + by * by);
            day = new DayPoint { Point = corner };
            if (len < 1e-9) return false;
            Point3d hit;
            bool ok = TrySlopeRay(surface, corner, bx / len, by / len, options, out hit);
            day = new DayPoint { Point = hit };
            return ok;
        }

        /// <summary>A feature line through the points (a 3D polyline turned into a feature line, then erased).</summary>
        private static ObjectId CreateFeatureLineFromPoints(Transaction tr, Database db, List<Point3d> points, bool closed, ObjectId layerId, ObjectId styleId, string name = null)
        {
            var btr = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var poly = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(points.ToArray()), closed);
            if (!layerId.IsNull) poly.LayerId = layerId;
            ObjectId polyId = btr.AppendEntity(poly);
            tr.AddNewlyCreatedDBObject(poly, true);
            string flName = string.IsNullOrWhiteSpace(name) ? GetNextGradingFeatureLineName(db) : name;
            ObjectId flId = FeatureLine.Create(flName, polyId);
            var fl = (FeatureLine)tr.GetObject(flId, OpenMode.ForWrite);
            if (!styleId.IsNull) fl.StyleId = styleId;
            poly.Erase();
            return flId;
        }

        /// <summary>Keeps the name the new feature line got, so a rerun of the step reuses it.</summary>
        private static void CaptureGeneratedFeatureLineName(Transaction tr, ObjectId featureLineId, KoseliGradingOptions options)
        {
            var fl = tr.GetObject(featureLineId, OpenMode.ForRead) as FeatureLine;
            if (fl != null && !string.IsNullOrWhiteSpace(fl.Name)) options.GeneratedFeatureLineName = fl.Name;
        }

        private static ObjectId EnsureLayer(Transaction tr, Database db, string name)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (table.Has(name)) return table[name];
            table.UpgradeOpen();
            var record = new LayerTableRecord { Name = name };
            ObjectId id = table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return id;
        }

        private static ObjectId EnsureGradingLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            ObjectId id = EnsureLayer(tr, db, name);
            var record = (LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            record.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
            return id;
        }

        private static ObjectId EnsureZeroSlopeGradingLayer(Transaction tr, Database db) => EnsureGradingLayer(tr, db, "1E1_GRADING_SIFIR_EGIM", 7);

        /// <summary>The layer of the tie lines and creases that become the grading surface's breaklines.</summary>
        private static ObjectId EnsureInternalBreaklineLayer(Transaction tr, Database db) => EnsureGradingLayer(tr, db, "1E1_GRADING_KIRIK", 8);

        /// <summary>The requested name, or that name with a time stamp (and a counter) when a surface has it.</summary>
        private static string GetUniqueSurfaceName(Transaction tr, string requested)
        {
            string baseName = string.IsNullOrWhiteSpace(requested) ? "1E1_GRADING_SURFACE" : requested.Trim();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetSurfaceIds())
            {
                var surface = tr.GetObject(id, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Surface;
                if (surface != null && !string.IsNullOrWhiteSpace(surface.Name)) names.Add(surface.Name);
            }
            if (!names.Contains(baseName)) return baseName;
            string candidate = baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            for (int suffix = 2; names.Contains(candidate); suffix++) candidate = baseName + "_" + suffix.ToString(CultureInfo.InvariantCulture);
            return candidate;
        }

        /// <summary>
        /// Slope hatch lines every HatchSpacing along each segment inside its corners, from the source to the
        /// daylight, long and short in turn, on the cut or fill layer by whether the slope rises or falls.
        /// </summary>
        private static List<ObjectId> CreateSlopeHatches(Transaction tr, Database db, TinSurface surface, List<GradeSegment> segments,
            List<CornerPair> cornerPairs, bool closed, KoseliGradingOptions options, ObjectId cutLayerId, ObjectId fillLayerId)
        {
            var ids = new List<ObjectId>();
            double step = options.HatchSpacing > 0 ? options.HatchSpacing : 2.0;
            int counter = 0;
            foreach (GradeSegment seg in segments)
            {
                for (double d = step; d < seg.Length2D - 0.00000001; d += step)
                {
                    Point3d source = Interpolate(seg.Start, seg.End, d / seg.Length2D);
                    DayPoint day;
                    if (!TryDaylightPoint(surface, source, seg, options, out day)) continue;
                    if (HorizontalDistance(source, day.Point) < 0.0001) continue;
                    Point3d end = counter % 2 == 0 ? day.Point : Interpolate(source, day.Point, 0.4);
                    ids.Add(Append3DLine(tr, db, source, end, day.Point.Z >= source.Z ? cutLayerId : fillLayerId));
                    counter++;
                }
            }
            return ids;
        }

        /// <summary>
        /// The surface criterion's tie lines (source to daylight at every sampled station) and the corner lines
        /// (source corner to its sharp daylight point) that carry the grading surface.
        /// </summary>
        private static void CreateSurfaceCriterionTieLines(Transaction tr, Database db, TinSurface surface, List<GradeSegment> segments,
            List<CornerPair> cornerPairs, bool closed, KoseliGradingOptions options, KoseliGradingResult result)
        {
            ObjectId layerId = EnsureInternalBreaklineLayer(tr, db);
            foreach (GradeSegment seg in segments)
            {
                List<DayPoint> samples = SampleSegment(surface, seg, options);
                for (int i = 1; i < samples.Count - 1; i++)
                {
                    Point3d source = Interpolate(seg.Start, seg.End, Math.Min(1, i * (options.MaxSourceStep > 0 ? options.MaxSourceStep : (options.HatchSpacing > 0 ? options.HatchSpacing : 2.0)) / seg.Length2D));
                    if (HorizontalDistance(source, samples[i].Point) < 0.0001) continue;
                    result.SurfaceTieLineIds.Add(Append3DLine(tr, db, source, samples[i].Point, layerId));
                }
            }
            foreach (CornerPair pair in cornerPairs)
            {
                if (HorizontalDistance(pair.Source, pair.Daylight) < 0.0001) continue;
                result.SurfaceEdgeLineIds.Add(Append3DLine(tr, db, pair.Source, pair.Daylight, layerId));
            }
        }
    }
}
