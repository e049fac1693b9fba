/*
 * Builds plan-view boundary polygons for excavation and working blocks: rectangles along a pipe
 * run, circle approximations, outward polygon offsets and bounding rectangles rotated to a given
 * angle. The public builders return new lists of InfraPoint3 and share private helpers for
 * cleaning, intersection and orientation. CleanPolygon runs first in both polygon paths, so the
 * later steps see distinct, non-collinear vertices without a repeated closing point. The class
 * holds no state apart from the shared Tolerance constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Geometry
{
    /// <summary>
    /// Kazı/çalışma bloklarının sınır geometrisi: boru kazı tabanı ve çalışma
    /// dikdörtgenleri, daire tesselasyonu, polygon ofseti ve döndürülmüş
    /// sınır dikdörtgenleri.
    /// </summary>
    public static class ExcavationFormationGeometryService
    {
        /// <summary>
        /// Serves as a length threshold (distances, edge lengths, clearances) and as a threshold
        /// for areas and unnormalized cross products.
        /// </summary>
        public const double Tolerance = 1e-6;

        public static List<InfraPoint3> BuildPipeBottom(
            InfraPoint3 startInvert, InfraPoint3 endInvert,
            PipeExcavationTypeDefinition def)
        {
            if (def == null) throw new ArgumentNullException(nameof(def));
            def.Validate();

            // Puts the bottom at the underside of the lean concrete below the invert; for example,
            // invert Z 100.0 with 0.10 to the lean concrete top and 0.10 lean thickness gives
            // 99.80. Each end gets its own Z, so the rectangle slopes with the pipe.
            double startZ = startInvert.Z - def.InvertToLeanConcreteTop - def.LeanConcreteThickness;
            double endZ = endInvert.Z - def.InvertToLeanConcreteTop - def.LeanConcreteThickness;

            return BuildPipeRectangle(startInvert, endInvert, startZ, endZ,
                def.BottomWidth * 0.5, longitudinalExtension: 0.0);
        }

        public static List<InfraPoint3> BuildPipeWorking(
            InfraPoint3 startInvert, InfraPoint3 endInvert,
            PipeExcavationTypeDefinition def)
        {
            if (def == null) throw new ArgumentNullException(nameof(def));
            def.Validate();
            // A clearance at or below Tolerance returns an empty list rather than a rectangle that
            // would match the bottom one.
            if (def.WorkingClearance <= Tolerance)
                return new List<InfraPoint3>();

            double startZ = startInvert.Z - def.InvertToLeanConcreteTop - def.LeanConcreteThickness;
            double endZ = endInvert.Z - def.InvertToLeanConcreteTop - def.LeanConcreteThickness;

            // The working area adds the clearance to each side and also extends it by the
            // clearance past both pipe ends.
            return BuildPipeRectangle(startInvert, endInvert, startZ, endZ,
                def.BottomWidth * 0.5 + def.WorkingClearance,
                longitudinalExtension: def.WorkingClearance);
        }

        private static List<InfraPoint3> BuildPipeRectangle(
            InfraPoint3 start, InfraPoint3 end,
            double startZ, double endZ,
            double halfWidth, double longitudinalExtension)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A zero plan length would make the division below produce NaN, so the method throws
            // first.
            if (length <= Tolerance)
                throw new InvalidOperationException("Boru plan uzunluğu sıfıra çok yakın; kazı tabanı üretilemedi.");

            double ex = dx / length;
            double ey = dy / length;
            // (nx, ny) is the unit direction rotated 90° anticlockwise, which is the left-hand
            // side when looking from start to end.
            double nx = -ey;
            double ny = ex;

            double wx = start.X - ex * longitudinalExtension;
            double wy = start.Y - ey * longitudinalExtension;
            double vx = end.X + ex * longitudinalExtension;
            double vy = end.Y + ey * longitudinalExtension;

            // Corners run start-left, start-right, end-right, end-left, which is anticlockwise.
            // Example: start (0,0), end (10,0), halfWidth 1, extension 0.5 gives (-0.5,1),
            // (-0.5,-1), (10.5,-1), (10.5,1).
            return new List<InfraPoint3>
            {
                new InfraPoint3(wx + nx * halfWidth, wy + ny * halfWidth, startZ),
                new InfraPoint3(wx - nx * halfWidth, wy - ny * halfWidth, startZ),
                new InfraPoint3(vx - nx * halfWidth, vy - ny * halfWidth, endZ),
                new InfraPoint3(vx + nx * halfWidth, vy + ny * halfWidth, endZ)
            };
        }

        public static List<InfraPoint3> TessellateCircle(
            double centerX, double centerY, double radius, double z,
            int segmentCount = 32)
        {
            if (radius <= Tolerance) throw new InvalidOperationException("Daire yarıçapı geçersiz.");
            if (segmentCount < 8)    throw new InvalidOperationException("Daire segment sayısı en az 8 olmalıdır.");

            var points = new List<InfraPoint3>(segmentCount);
            // Vertices start on the +X axis and advance anticlockwise by 2π/segmentCount (11.25°
            // for 32). The first point is not repeated at the end.
            for (int i = 0; i < segmentCount; i++)
            {
                double a = (Math.PI * 2.0) * i / segmentCount;
                points.Add(new InfraPoint3(
                    centerX + radius * Math.Cos(a),
                    centerY + radius * Math.Sin(a),
                    z));
            }
            return points;
        }

        /// <summary>
        /// Kapalı bir 2D polygon'u çalışma payı kadar dışarı doğru offsetler.
        /// Negatif clearance geçersizdir (kural: sadece dışarı).
        /// </summary>
        public static List<InfraPoint3> OffsetClosedPolygon(
            IList<InfraPoint3> source, double clearance)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (clearance < 0.0) throw new InvalidOperationException("Çalışma payı negatif olamaz.");

            List<InfraPoint3> clean = CleanPolygon(source);
            if (clean.Count < 3) throw new InvalidOperationException("Kapalı polygon için en az 3 benzersiz nokta gerekir.");

            // With no real clearance, the method returns a copy of the cleaned polygon, so the
            // caller still gets deduplicated, non-collinear vertices.
            if (clearance <= Tolerance)
                return new List<InfraPoint3>(clean);

            // The sign of the shoelace area gives the winding, which decides which side of each
            // edge is outside.
            double area = SignedArea(clean);
            if (Math.Abs(area) <= Tolerance) throw new InvalidOperationException("Polygon alanı sıfıra çok yakın.");

            bool ccw = area > 0.0;
            int n = clean.Count;
            var lines = new OffsetLine[n];
            for (int i = 0; i < n; i++)
            {
                InfraPoint3 p1 = clean[i];
                InfraPoint3 p2 = clean[(i + 1) % n];
                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= Tolerance) throw new InvalidOperationException("Polygon içinde sıfır uzunluklu kenar var.");

                dx /= len;
                dy /= len;
                // Normal, poligonun yönünden bağımsız olarak dışarı doğru çıkmalı.
                // Signed area pozitifse poligon CCW'dir ve dış normal sağ normal (dy, -dx)'tir.
                double nx = ccw ? dy : -dy;
                double ny = ccw ? -dx : dx;

                // Each offset line passes through the edge start moved outward by the clearance
                // and keeps the unit edge direction.
                lines[i] = new OffsetLine(
                    p1.X + nx * clearance, p1.Y + ny * clearance,
                    dx, dy);
            }

            var offset = new List<InfraPoint3>(n);
            for (int i = 0; i < n; i++)
            {
                // Offset vertex i is where the offset lines of the edge ending at i and the edge
                // starting at i meet. A mitre corner can therefore lie farther than the clearance
                // from the original vertex.
                var prev = lines[(i - 1 + n) % n];
                var cur = lines[i];
                if (!TryIntersect(prev, cur, out double ix, out double iy))
                    throw new InvalidOperationException("Polygon ofsetinde paralel/bozuk komşu kenarlar oluştu.");
                // The Z value is kept from the matching cleaned vertex, so the offset stays at the
                // same elevations.
                offset.Add(new InfraPoint3(ix, iy, clean[i].Z));
            }

            if (HasSelfIntersection(offset))
                throw new InvalidOperationException("Çalışma payı ofseti kendi kendini kesiyor.");

            double offsetArea = SignedArea(offset);
            // An outward offset must enclose more area than the source. Comparing absolute areas
            // makes the check work for either winding.
            if (Math.Abs(offsetArea) <= Math.Abs(area) + Tolerance)
                throw new InvalidOperationException("Ofset polygon dışarı doğru genişlemedi.");

            return offset;
        }

        public static List<InfraPoint3> BuildRotationAlignedBoundingRectangle(
            IList<InfraPoint3> footprint, double centerX, double centerY,
            double rotationRadians, double z, double clearance)
        {
            if (footprint == null) throw new ArgumentNullException(nameof(footprint));
            if (clearance < 0.0) throw new InvalidOperationException("Çalışma payı negatif olamaz.");

            List<InfraPoint3> clean = CleanPolygon(footprint);
            if (clean.Count < 3)
                throw new InvalidOperationException("Baca kazı dikdörtgeni için en az 3 benzersiz footprint noktası gerekir.");

            // Footprint points are moved into a local u/v frame, turned by -rotationRadians about
            // the centre, so the box edges line up with the rotation.
            double cos = Math.Cos(rotationRadians);
            double sin = Math.Sin(rotationRadians);
            double minU = double.PositiveInfinity, maxU = double.NegativeInfinity;
            double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;

            for (int i = 0; i < clean.Count; i++)
            {
                double gx = clean[i].X - centerX;
                double gy = clean[i].Y - centerY;
                double u = cos * gx + sin * gy;
                double v = -sin * gx + cos * gy;
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }

            // The clearance widens the local box on all four sides.
            minU -= clearance;
            maxU += clearance;
            minV -= clearance;
            maxV += clearance;

            if (maxU - minU <= Tolerance || maxV - minV <= Tolerance)
                throw new InvalidOperationException("Baca kazı dikdörtgeni dejenere oldu.");

            // The local corners run anticlockwise. The rotation back keeps that order, so the
            // output is anticlockwise as well.
            var localRect = new double[,]
            {
                { minU, minV }, { maxU, minV }, { maxU, maxV }, { minU, maxV }
            };

            var output = new List<InfraPoint3>(4);
            for (int i = 0; i < 4; i++)
            {
                double u = localRect[i, 0];
                double v = localRect[i, 1];
                // This is the inverse rotation, back by +rotationRadians. Example: rotation 0,
                // centre (0,0), footprint spanning (1,1)-(3,2) and clearance 0.5 give (0.5,0.5),
                // (3.5,0.5), (3.5,2.5), (0.5,2.5).
                double gx = cos * u - sin * v;
                double gy = sin * u + cos * v;
                double worldX = centerX + gx;
                double worldY = centerY + gy;
                output.Add(new InfraPoint3(worldX, worldY, z));
            }
            return output;
        }

        /// <summary>
        /// Shoelace formula: positive for anticlockwise winding with Y up. The unit square (0,0),
        /// (1,0), (1,1), (0,1) sums to 2 and gives 1. Null input or fewer than 3 points gives 0.
        /// </summary>
        public static double SignedArea(IList<InfraPoint3> pts)
        {
            if (pts == null || pts.Count < 3) return 0.0;
            double area = 0.0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                InfraPoint3 a = pts[i];
                InfraPoint3 b = pts[(i + 1) % n];
                area += (a.X * b.Y) - (b.X * a.Y);
            }
            return 0.5 * area;
        }

        private static List<InfraPoint3> CleanPolygon(IList<InfraPoint3> source)
        {
            var clean = new List<InfraPoint3>();
            for (int i = 0; i < source.Count; i++)
            {
                InfraPoint3 p = source[i];
                // Only consecutive near-duplicates are dropped. A point that repeats a
                // non-adjacent earlier vertex is kept.
                if (clean.Count == 0 || Distance2D(clean[clean.Count - 1], p) > Tolerance)
                    clean.Add(p);
            }

            // Drops an explicit closing point, because every caller treats the list as implicitly
            // closed.
            if (clean.Count > 1 && Distance2D(clean[0], clean[clean.Count - 1]) <= Tolerance)
                clean.RemoveAt(clean.Count - 1);

            bool removed = true;
            // Removes one collinear vertex per pass and restarts the scan, since each removal
            // changes its neighbours. The count never drops below 3. The cross product is not
            // normalized, so long edges need a smaller bend angle to count as collinear. A spike
            // that doubles back along the same line also gives a zero cross and is removed.
            while (removed && clean.Count > 3)
            {
                removed = false;
                for (int i = 0; i < clean.Count; i++)
                {
                    InfraPoint3 p0 = clean[(i - 1 + clean.Count) % clean.Count];
                    InfraPoint3 p1 = clean[i];
                    InfraPoint3 p2 = clean[(i + 1) % clean.Count];
                    double cross = ((p1.X - p0.X) * (p2.Y - p1.Y)) - ((p1.Y - p0.Y) * (p2.X - p1.X));
                    if (Math.Abs(cross) <= Tolerance)
                    {
                        clean.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }
            }
            return clean;
        }

        /// <summary>
        /// Uses X and Y only and ignores Z.
        /// </summary>
        private static double Distance2D(InfraPoint3 a, InfraPoint3 b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// An infinite line given by a point (X, Y) and a unit direction (Dx, Dy).
        /// </summary>
        private struct OffsetLine
        {
            public double X, Y, Dx, Dy;
            public OffsetLine(double x, double y, double dx, double dy)
            {
                X = x; Y = y; Dx = dx; Dy = dy;
            }
        }

        /// <summary>
        /// Solves a.P + t·a.D = b.P + s·b.D by crossing both sides with b.D, which gives t = ((b.P
        /// − a.P) × b.D) / (a.D × b.D). Near-parallel directions return false.
        /// </summary>
        private static bool TryIntersect(OffsetLine a, OffsetLine b, out double x, out double y)
        {
            double cross = Cross(a.Dx, a.Dy, b.Dx, b.Dy);
            if (Math.Abs(cross) <= Tolerance)
            {
                x = y = 0.0;
                return false;
            }
            double qpx = b.X - a.X;
            double qpy = b.Y - a.Y;
            double t = Cross(qpx, qpy, b.Dx, b.Dy) / cross;
            x = a.X + t * a.Dx;
            y = a.Y + t * a.Dy;
            return true;
        }

        private static double Cross(double ax, double ay, double bx, double by)
        {
            return (ax * by) - (ay * bx);
        }

        /// <summary>
        /// Compares every pair of non-adjacent edges. The pair made of the first and last edges
        /// shares vertex 0, so it is skipped.
        /// </summary>
        private static bool HasSelfIntersection(IList<InfraPoint3> pts)
        {
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                InfraPoint3 a1 = pts[i];
                InfraPoint3 a2 = pts[(i + 1) % n];
                for (int j = i + 1; j < n; j++)
                {
                    if (j == i || j == i + 1) continue;
                    if (i == 0 && j == n - 1) continue;
                    InfraPoint3 b1 = pts[j];
                    InfraPoint3 b2 = pts[(j + 1) % n];
                    if (SegmentsIntersect(a1, a2, b1, b2)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports only proper crossings, where each segment's endpoints lie strictly on opposite
        /// sides of the other segment. Touching at an endpoint or overlapping along a line does not
        /// count.
        /// </summary>
        private static bool SegmentsIntersect(InfraPoint3 a, InfraPoint3 b, InfraPoint3 c, InfraPoint3 d)
        {
            double o1 = Orient(a, b, c);
            double o2 = Orient(a, b, d);
            double o3 = Orient(c, d, a);
            double o4 = Orient(c, d, b);
            return ((o1 > Tolerance && o2 < -Tolerance) || (o1 < -Tolerance && o2 > Tolerance))
                && ((o3 > Tolerance && o4 < -Tolerance) || (o3 < -Tolerance && o4 > Tolerance));
        }

        /// <summary>
        /// Twice the signed area of triangle a-b-c: positive when c lies left of a→b, and near zero
        /// when the points are collinear.
        /// </summary>
        private static double Orient(InfraPoint3 a, InfraPoint3 b, InfraPoint3 c)
        {
            return ((b.X - a.X) * (c.Y - a.Y)) - ((b.Y - a.Y) * (c.X - a.X));
        }
    }
}
