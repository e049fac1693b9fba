/*
 * Cuts a Civil 3D TIN surface with section lines placed at regular stations along an alignment,
 * and builds coded section points plus links between consecutive sections. Build checks the
 * request and opens the alignment and surface in one transaction. It then makes a station grid and
 * one frame (origin and unit normal) per station, and walks the triangles, intersecting each
 * unique edge only with nearby frames and collecting hits in per-frame buckets. Each bucket is
 * merged, optionally given a centerline point, split into spans where the surface has gaps, and
 * coded outward from the center. Finally, consecutive sections are matched side by side by offset
 * to form longitudinal connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Bu motor: TIN yüzeyinin üçgen kenarlarını kesit düzlemleriyle kesiştirir, kesitleri
    /// ve kesitler-arası bağlantıları Leica LandXML verisi olarak üretir.
    /// </summary>
    internal static class TinKesitXmlEngine
    {
        /// <summary>
        /// General tolerance for comparing stations and offsets, and for sorting points into left
        /// and right sides.
        /// </summary>
        private const double EPS = 1e-9;
        /// <summary>
        /// Tolerance used when judging whether an edge is parallel to a section line and whether
        /// the edge parameter t lies in [0, 1].
        /// </summary>
        private const double IntersectionEps = 1e-8;

        /// <summary>
        /// Runs the whole pipeline and returns the filled dataset. The order matters: every frame's
        /// bucket must be complete before any section is reduced, and codes must be assigned before
        /// connections are built, because matching works on codes. Progress is reported through the
        /// optional callback, and null disables it. Invalid input throws InvalidOperationException
        /// before any drawing object is opened.
        /// </summary>
        public static TinKesitDataset Build(
            Document document,
            TinKesitXmlRequest request,
            Action<TinKesitProgressInfo> progress)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            if (request == null)
                throw new ArgumentNullException(nameof(request));

            if (request.AlignmentId.IsNull)
                throw new InvalidOperationException("Güzergah seçilmedi.");

            if (request.SurfaceId.IsNull)
                throw new InvalidOperationException("TIN Surface seçilmedi.");

            if (request.Interval <= 0.0)
                throw new InvalidOperationException("Kesit interval değeri 0'dan büyük olmalıdır.");

            if (request.MergeTolerance < 0.0)
                throw new InvalidOperationException("Birleştirme toleransı negatif olamaz.");

            if (request.LongitudinalMatchTolerance < 0.0)
                throw new InvalidOperationException("Boyuna eşleşme toleransı negatif olamaz.");

            var result = new TinKesitDataset();
            result.Interval = request.Interval;
            result.MergeTolerance = request.MergeTolerance;
            // Prefixes and the center code are reduced to letters, digits, '_', '-' and '.', with
            // defaults used when nothing usable is left. The left/right comparison below therefore
            // sees the cleaned values.
            result.LeftPrefix = NormalizeCodeToken(request.LeftPrefix, "L");
            result.RightPrefix = NormalizeCodeToken(request.RightPrefix, "R");
            result.CenterCode = NormalizeCodeToken(request.CenterCode, "CL");
            result.AddCenterPoint = request.AddCenterPoint;
            result.CrossSectionSurfaceName = string.IsNullOrWhiteSpace(request.CrossSectionSurfaceName)
                ? "Cst"
                : request.CrossSectionSurfaceName.Trim();
            result.WriteRoadRunnerConnections = request.WriteRoadRunnerConnections;
            result.LongitudinalMatchTolerance = request.LongitudinalMatchTolerance;

            // Left and right codes must differ even ignoring case, otherwise L001 on one side
            // could collide with L001 on the other in connection lookups, which compare
            // case-insensitively.
            if (string.Equals(result.LeftPrefix, result.RightPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Sol ve sağ nokta ön ekleri farklı olmalıdır.");

            Alignment alignment;
            TinSurface surface;
            double start;
            double end;
            List<double> stationGrid;
            List<SectionFrame> frames;
            List<List<IntersectionCandidate>> buckets;

            // The alignment and surface are opened through this transaction, so every use of them,
            // including all surface sampling in the later steps, has to stay inside this block.
            using (document.LockDocument())
            using (Transaction tr = document.Database.TransactionManager.StartTransaction())
            {
                alignment = tr.GetObject(request.AlignmentId, OpenMode.ForRead) as Alignment;
                surface = tr.GetObject(request.SurfaceId, OpenMode.ForRead) as TinSurface;

                if (alignment == null)
                    throw new InvalidOperationException("Seçilen obje Alignment değil.");

                if (surface == null)
                    throw new InvalidOperationException("Seçilen obje TIN Surface değil.");

                // The requested range may be given in either order and is clipped to the
                // alignment. Example: alignment 0–1000, request 1200 to 300 gives start 300, end
                // 1000. A request wholly outside the alignment makes end fall below start and is
                // rejected next.
                start = Math.Max(alignment.StartingStation, Math.Min(request.StartStation, request.EndStation));
                end = Math.Min(alignment.EndingStation, Math.Max(request.StartStation, request.EndStation));

                if (end < start - EPS)
                    throw new InvalidOperationException("KM Başlangıç / Bitiş aralığı güzergah sınırları dışında.");

                result.AlignmentName = alignment.Name;
                result.SurfaceName = surface.Name;
                result.StartStation = start;
                result.EndStation = end;

                stationGrid = BuildStationGrid(start, end, request.Interval);
                frames = BuildFrames(alignment, stationGrid);

                // One candidate list per frame, indexed in parallel with frames and stationGrid,
                // so an edge can drop hits into any frame by index.
                buckets = new List<List<IntersectionCandidate>>(frames.Count);
                for (int i = 0; i < frames.Count; i++)
                    buckets.Add(new List<IntersectionCandidate>());

                Report(progress, "TIN üçgen kenarları kesitlerle kesiştiriliyor...", 0, 1);

                ExtractTriangleEdgeIntersections(
                    surface,
                    alignment,
                    stationGrid,
                    frames,
                    buckets,
                    request,
                    result,
                    progress);

                Report(progress, "Kesit kırıkları düzenleniyor...", 0, Math.Max(1, frames.Count));

                // Each frame becomes one section even when its frame is invalid or has no hits, so
                // section indices stay aligned with frame indices. Such sections are counted as
                // empty.
                for (int k = 0; k < frames.Count; k++)
                {
                    TinKesitSectionData section = new TinKesitSectionData();
                    section.Index = k;
                    section.Station = frames[k].Station;

                    if (frames[k].IsValid)
                    {
                        List<TinKesitPointData> points = ReduceIntersections(
                            surface,
                            frames[k],
                            buckets[k],
                            request.MergeTolerance,
                            result);

                        if (request.AddCenterPoint)
                        {
                            AddCenterPoint(surface, frames[k], points, request.MergeTolerance, result);
                        }

                        // Points are put in offset order before span and code assignment, since
                        // both walk neighbours from left to right.
                        points = points.OrderBy(p => p.Offset).ToList();
                        AssignSpanIndices(surface, frames[k], points);
                        AssignLocalCodes(
                            section,
                            points,
                            result.LeftPrefix,
                            result.RightPrefix,
                            result.CenterCode,
                            request.MergeTolerance);
                    }

                    if (section.Points.Count > 0)
                    {
                        // With points sorted by offset, the first and last give the section
                        // extent. When a side has no points, LeftOffset can be positive or
                        // RightOffset negative. SpanCount is the highest span index plus one,
                        // since spans are numbered from zero.
                        section.LeftOffset = section.Points[0].Offset;
                        section.RightOffset = section.Points[section.Points.Count - 1].Offset;
                        section.SpanCount = section.Points.Max(p => p.SpanIndex) + 1;
                    }
                    else
                    {
                        section.SpanCount = 0;
                        result.EmptySectionCount++;
                    }

                    result.Sections.Add(section);
                    ReportOccasionally(progress, "Kesit kırıkları düzenleniyor...", k + 1, frames.Count);
                }

                // Kodlar atandıktan sonra ardışık kesitler arasındaki boyuna bağlantılar kurulur.
                // Çizgiler yalnızca boyuna eşleşen noktalar arasında oluşur.
                BuildLongitudinalConnections(result, request, progress);

                // Committing only ends the read-only transaction. No drawing object is changed
                // here.
                tr.Commit();
            }

            Report(progress, "Leica LandXML verisi hazır.", 1, 1);

            return result;
        }

        /// <summary>
        /// Walks every triangle of the surface and sends each of its three edges to
        /// ProcessUniqueEdge, which skips edges already seen. Each edge shared by two triangles is
        /// therefore intersected once, which avoids doubled hits in the buckets. Null or invalid
        /// triangles are skipped but still counted for progress.
        /// </summary>
        private static void ExtractTriangleEdgeIntersections(
            TinSurface surface,
            Alignment alignment,
            List<double> stationGrid,
            List<SectionFrame> frames,
            List<List<IntersectionCandidate>> buckets,
            TinKesitXmlRequest request,
            TinKesitDataset stats,
            Action<TinKesitProgressInfo> progress)
        {
            // Shared across all triangles so that the reverse direction of an edge, met in the
            // neighbouring triangle, is recognised as a duplicate.
            HashSet<EdgeKey> seenEdges = new HashSet<EdgeKey>();

            using (TinSurfaceTriangleCollection triangles = surface.Triangles)
            {
                stats.SurfaceTriangleCount = triangles.Count;

                int triangleIndex = 0;
                Report(progress, "TIN üçgen kenarları kesitlerle kesiştiriliyor...", 0, Math.Max(1, triangles.Count));

                foreach (TinSurfaceTriangle triangle in triangles)
                {
                    triangleIndex++;

                    if (triangle == null || !triangle.IsValid)
                    {
                        ReportOccasionally(progress, "TIN üçgen kenarları kesitlerle kesiştiriliyor...", triangleIndex, triangles.Count);
                        continue;
                    }

                    Point3d p1 = triangle.Vertex1.Location;
                    Point3d p2 = triangle.Vertex2.Location;
                    Point3d p3 = triangle.Vertex3.Location;

                    ProcessUniqueEdge(
                        p1,
                        p2,
                        seenEdges,
                        alignment,
                        stationGrid,
                        frames,
                        buckets,
                        request.Interval,
                        stats);

                    ProcessUniqueEdge(
                        p2,
                        p3,
                        seenEdges,
                        alignment,
                        stationGrid,
                        frames,
                        buckets,
                        request.Interval,
                        stats);

                    ProcessUniqueEdge(
                        p3,
                        p1,
                        seenEdges,
                        alignment,
                        stationGrid,
                        frames,
                        buckets,
                        request.Interval,
                        stats);

                    ReportOccasionally(progress, "TIN üçgen kenarları kesitlerle kesiştiriliyor...", triangleIndex, triangles.Count);
                }
            }
        }

        /// <summary>
        /// Intersects one edge with the frames near it instead of with every frame. The edge's
        /// station range comes from its two ends and its midpoint, and any of the three that fails
        /// to project onto the alignment is ignored. When none projects, the edge is dropped.
        /// </summary>
        private static void ProcessUniqueEdge(
            Point3d a,
            Point3d b,
            HashSet<EdgeKey> seenEdges,
            Alignment alignment,
            List<double> stationGrid,
            List<SectionFrame> frames,
            List<List<IntersectionCandidate>> buckets,
            double interval,
            TinKesitDataset stats)
        {
            EdgeKey key = MakeEdgeKey(a, b);
            // HashSet.Add returns false for a key already present, so a repeated edge stops here
            // before any projection work.
            if (!seenEdges.Add(key))
                return;

            stats.UniqueEdgeCount++;

            double sa;
            double oa;
            bool va = TryStationOffset(alignment, a.X, a.Y, out sa, out oa);

            double sb;
            double ob;
            bool vb = TryStationOffset(alignment, b.X, b.Y, out sb, out ob);

            // The midpoint is projected too, so that an edge whose ends lie past the alignment's
            // ends or do not project still gets a station range if its middle does.
            Point3d mid = new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
            double sm;
            double om;
            bool vm = TryStationOffset(alignment, mid.X, mid.Y, out sm, out om);

            if (!va && !vb && !vm)
                return;

            double minS = double.MaxValue;
            double maxS = double.MinValue;

            if (va)
            {
                minS = Math.Min(minS, sa);
                maxS = Math.Max(maxS, sa);
            }

            if (vb)
            {
                minS = Math.Min(minS, sb);
                maxS = Math.Max(maxS, sb);
            }

            if (vm)
            {
                minS = Math.Min(minS, sm);
                maxS = Math.Max(maxS, sm);
            }

            double length = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

            // The search window grows with the edge and the interval. Example: interval 10 and
            // edge length 8 give stationMargin min(5, 2) = 2 and span max(15, 2, 0.5) = 15, so
            // frames with stations from minS − 15 to maxS + 15 are tried.
            double stationMargin = Math.Min(5.0, Math.Max(0.0, length * 0.25));

            double span = Math.Max(Math.Max(interval * 1.5, stationMargin), 0.5);

            // LowerBound gives the first station at or above the low end and UpperBound the first
            // station above the high end, so [firstFrame, lastFrame) is a half-open range of frame
            // indices.
            int firstFrame = LowerBound(stationGrid, minS - span);
            int lastFrame = UpperBound(stationGrid, maxS + span);

            if (firstFrame < 0)
                firstFrame = 0;

            if (lastFrame > frames.Count)
                lastFrame = frames.Count;

            for (int iFrame = firstFrame; iFrame < lastFrame; iFrame++)
            {
                SectionFrame frame = frames[iFrame];
                if (!frame.IsValid)
                    continue;

                IntersectEdgeWithSection(a, b, frame, buckets[iFrame], stats);
            }
        }

        /// <summary>
        /// Solves the 2D meeting point of the edge with the infinite section line through the frame
        /// origin along the unit normal. Offset is the signed distance along the normal, and t is
        /// the position along the edge used to interpolate Z. The section line is not limited to
        /// any width, so any offset is accepted.
        /// </summary>
        private static void IntersectEdgeWithSection(
            Point3d a,
            Point3d b,
            SectionFrame frame,
            List<IntersectionCandidate> output,
            TinKesitDataset stats)
        {
            // Parametrik eşitlik:
            // P = A + t(B - A)
            // Sqk = S + n * O
            // n birim normal ve (P - S), n ile dik olmalı.
            // O = ((P - S) x B') / (n x B')
            // t = ((P - S) x n) / (n x B')
            //
            // Burada x 2B detA işleminin skaler çarpanıdır.
            double bdx = b.X - a.X;
            double bdy = b.Y - a.Y;
            double pax = a.X - frame.X;
            double pay = a.Y - frame.Y;

            // Worked example: frame at (0,0) with normal (1,0), edge from (2,−1) to (2,1). Then d
            // = (0,2), p = (2,−1), denominator = 2, offset = 4 / 2 = 2 and t = 1 / 2 = 0.5. The
            // hit is (2,0) with Z halfway between the ends.
            double denominator = Cross(frame.NX, frame.NY, bdx, bdy);

            if (Math.Abs(denominator) <= IntersectionEps)
            {
                // Kenar kesit düzlemiyle paralel. Nokta da kesit üzerinde ise uç noktaları al.
                double distanceA = Math.Abs(Cross(pax, pay, frame.NX, frame.NY));
                double distanceB = Math.Abs(Cross(b.X - frame.X, b.Y - frame.Y, frame.NX, frame.NY));

                if (distanceA <= 1.0e-6 && distanceB <= 1.0e-6)
                {
                    AddCandidateOnSection(a, frame, output, stats);
                    AddCandidateOnSection(b, frame, output, stats);
                }

                return;
            }

            double offset = Cross(pax, pay, bdx, bdy) / denominator;
            double t = Cross(pax, pay, frame.NX, frame.NY) / denominator;

            // Hits just outside the edge within IntersectionEps are kept and clamped to the
            // nearest end, so a section passing exactly through a vertex is not lost to rounding.
            if (t < -IntersectionEps || t > 1.0 + IntersectionEps)
                return;

            if (t < 0.0)
                t = 0.0;

            if (t > 1.0)
                t = 1.0;

            IntersectionCandidate c = new IntersectionCandidate();
            c.Offset = offset;
            // X and Y are rebuilt from the section line rather than from the edge, so the hit lies
            // exactly on the section.
            c.X = frame.X + frame.NX * offset;
            c.Y = frame.Y + frame.NY * offset;
            c.Z = a.Z + (b.Z - a.Z) * t;

            output.Add(c);
            stats.RawIntersectionCount++;
        }

        /// <summary>
        /// Adds a point of an edge lying along the section line. Its offset is the dot product with
        /// the unit normal, which is its projection onto the line, and its own Z is kept.
        /// </summary>
        private static void AddCandidateOnSection(
            Point3d point,
            SectionFrame frame,
            List<IntersectionCandidate> output,
            TinKesitDataset stats)
        {
            double dx = point.X - frame.X;
            double dy = point.Y - frame.Y;
            double offset = dx * frame.NX + dy * frame.NY;

            IntersectionCandidate c = new IntersectionCandidate();
            c.Offset = offset;
            c.X = frame.X + frame.NX * offset;
            c.Y = frame.Y + frame.NY * offset;
            c.Z = point.Z;

            output.Add(c);
            stats.RawIntersectionCount++;
        }

        /// <summary>
        /// Turns a bucket of raw hits into section points. Hits are sorted by offset and grouped
        /// while each neighbour is within tolerance of the previous one. Each group becomes one
        /// point at the group's mean offset, with Z resampled from the surface there, or the mean
        /// hit Z when sampling fails. An empty or null bucket gives an empty list.
        /// </summary>
        private static List<TinKesitPointData> ReduceIntersections(
            TinSurface surface,
            SectionFrame frame,
            List<IntersectionCandidate> candidates,
            double mergeTolerance,
            TinKesitDataset stats)
        {
            List<TinKesitPointData> result = new List<TinKesitPointData>();

            if (candidates == null || candidates.Count == 0)
                return result;

            // A floor of 1e-7 keeps grouping active even with a zero merge tolerance, so hits from
            // the same vertex reached through several edges still collapse.
            double tolerance = Math.Max(1.0e-7, mergeTolerance);

            List<IntersectionCandidate> sorted = candidates.OrderBy(p => p.Offset).ToList();

            int i = 0;
            while (i < sorted.Count)
            {
                int j = i;

                // Grouping chains, so a group can be wider than the tolerance. Example: offsets 0,
                // 0.008 and 0.016 with tolerance 0.01 form one group with mean offset 0.008.
                while (j + 1 < sorted.Count)
                {
                    if (Math.Abs(sorted[j + 1].Offset - sorted[j].Offset) <= tolerance)
                    {
                        j++;
                        continue;
                    }

                    break;
                }

                int groupCount = j - i + 1;
                double sumOffset = 0.0;
                double sumZ = 0.0;

                for (int m = i; m <= j; m++)
                {
                    sumOffset += sorted[m].Offset;
                    sumZ += sorted[m].Z;
                }

                double offset = sumOffset / groupCount;
                double x;
                double y;
                double z;

                if (!TrySampleSurface(surface, frame, offset, out x, out y, out z))
                {
                    x = frame.X + frame.NX * offset;
                    y = frame.Y + frame.NY * offset;
                    z = sumZ / groupCount;
                }

                TinKesitPointData p = new TinKesitPointData();
                p.Offset = offset;
                p.X = x;
                p.Y = y;
                p.Z = z;
                p.Source = TinKesitPointSource.TriangleEdgeIntersection;
                p.SourceIntersectionCount = groupCount;
                p.ConnectLongitudinal = false;

                result.Add(p);

                // Counts how many raw hits were folded away, so a group of 3 adds 2.
                if (groupCount > 1)
                    stats.DuplicateIntersectionReductionCount += groupCount - 1;

                i = j + 1;
            }

            return result;
        }

        /// <summary>
        /// Adds a zero-offset point on the alignment unless some point already lies within
        /// max(1e-6, merge tolerance) of zero. If the surface cannot be sampled at the alignment,
        /// no center point is added.
        /// </summary>
        private static void AddCenterPoint(
            TinSurface surface,
            SectionFrame frame,
            List<TinKesitPointData> points,
            double mergeTolerance,
            TinKesitDataset stats)
        {
            double tolerance = Math.Max(1.0e-6, mergeTolerance);

            TinKesitPointData nearestZero = points
                .OrderBy(p => Math.Abs(p.Offset))
                .FirstOrDefault(p => Math.Abs(p.Offset) <= tolerance);

            if (nearestZero != null)
                return;

            double x;
            double y;
            double z;

            // 0 offset noktası ayrıca eklenir. Z TIN yüzeyinden İNTERPOLE edilir;
            // merkez eksene göre simetri zorlaması yapılmaz.
            if (!TrySampleSurface(surface, frame, 0.0, out x, out y, out z))
                return;

            TinKesitPointData p = new TinKesitPointData();
            p.Offset = 0.0;
            p.X = x;
            p.Y = y;
            p.Z = z;
            p.Source = TinKesitPointSource.AlignmentCenter;
            p.SourceIntersectionCount = 0;
            p.ConnectLongitudinal = false;

            points.Add(p);
            stats.CenterPointCount++;
        }

        /// <summary>
        /// Numbers contiguous runs of points. The surface is sampled halfway between each pair of
        /// neighbours, and when that sample fails, the later point starts a new span. Example:
        /// offsets −6, −2, 3 with no surface at 0.5 give spans 0, 0, 1. The list is sorted in place
        /// first, so callers see it in offset order.
        /// </summary>
        private static void AssignSpanIndices(
            TinSurface surface,
            SectionFrame frame,
            List<TinKesitPointData> points)
        {
            if (points == null || points.Count == 0)
                return;

            points.Sort((a, b) => a.Offset.CompareTo(b.Offset));

            int span = 0;
            points[0].SpanIndex = 0;

            for (int i = 1; i < points.Count; i++)
            {
                double sampleOffset = (points[i - 1].Offset + points[i].Offset) * 0.5;
                double x;
                double y;
                double z;

                bool hasSurface = TrySampleSurface(surface, frame, sampleOffset, out x, out y, out z);

                // Araziden deliklerde TIN elevation ölçümü geçersiz olabilir.
                // Bu durumda çizgiyi yapay olarak düz kotta kaçırmak yerine
                // faklı span olarak işaretlemek hem kırıkları hem de yapay
                // yükseklikleri engeller.
                if (!hasSurface)
                    span++;

                points[i].SpanIndex = span;
            }
        }

        /// <summary>
        /// Codes points outward from the alignment. Left points (offset below −tolerance) get
        /// leftPrefix and right points get rightPrefix, each numbered by distance from the center
        /// starting at 1. Points within tolerance of zero get the center code. The coded points are
        /// then appended to the section in offset order along with their station and Uid.
        /// </summary>
        private static void AssignLocalCodes(
            TinKesitSectionData section,
            List<TinKesitPointData> points,
            string leftPrefix,
            string rightPrefix,
            string centerCode,
            double mergeTolerance)
        {
            if (points == null)
                return;

            double centerTolerance = Math.Max(1.0e-6, mergeTolerance);

            List<TinKesitPointData> leftPoints = points
                .Where(p => p.Offset < -centerTolerance)
                .OrderBy(p => Math.Abs(p.Offset))
                .ToList();

            List<TinKesitPointData> rightPoints = points
                .Where(p => p.Offset > centerTolerance)
                .OrderBy(p => Math.Abs(p.Offset))
                .ToList();

            List<TinKesitPointData> centerPoints = points
                .Where(p => Math.Abs(p.Offset) <= centerTolerance)
                .OrderBy(p => Math.Abs(p.Offset))
                .ToList();

            // Numbers use at least 3 digits and widen with the count, so 12 left points give
            // L001…L012 while 1234 give L0001…L1234.
            int leftDigits = Math.Max(3, leftPoints.Count.ToString().Length);
            int rightDigits = Math.Max(3, rightPoints.Count.ToString().Length);

            for (int i = 0; i < leftPoints.Count; i++)
                leftPoints[i].Code = leftPrefix + (i + 1).ToString(new string('0', leftDigits));

            for (int i = 0; i < rightPoints.Count; i++)
                rightPoints[i].Code = rightPrefix + (i + 1).ToString(new string('0', rightDigits));

            if (centerPoints.Count > 0)
            {
                centerPoints[0].Code = centerCode;

                // Extra center points after the nearest one get the center code plus "_02", "_03"
                // and so on, so codes within a section stay distinct.
                for (int i = 1; i < centerPoints.Count; i++)
                    centerPoints[i].Code = centerCode + "_" + (i + 1).ToString("00");
            }

            var sectionPoints = points.OrderBy(p => p.Offset).ToList();
            for (int i = 0; i < sectionPoints.Count; i++)
            {
                TinKesitPointData p = sectionPoints[i];

                // Any point left without a code by the three groups above gets P plus its 1-based
                // position in offset order.
                if (string.IsNullOrWhiteSpace(p.Code))
                    p.Code = "P" + (i + 1).ToString("000");

                p.Station = section.Station;
                // Uid joins the six-digit section index and the code, for example S000012_L003, so
                // it is distinct across sections even though codes repeat from section to section.
                p.Uid = "S" + section.Index.ToString("000000") + "_" + p.Code;
                p.ConnectLongitudinal = false;

                section.Points.Add(p);
            }
        }

        /// <summary>
        /// Links each section to the one before it that has at least two points. Connections are
        /// stored on the later section as pairs of previous code and current code, and the points
        /// named as current codes are flagged ConnectLongitudinal. A section with fewer than two
        /// points breaks the chain, so the next section gets no connections.
        /// </summary>
        private static void BuildLongitudinalConnections(
            TinKesitDataset data,
            TinKesitXmlRequest request,
            Action<TinKesitProgressInfo> progress)
        {
            data.LongitudinalConnectionCount = 0;

            TinKesitSectionData previous = null;

            for (int s = 0; s < data.Sections.Count; s++)
            {
                TinKesitSectionData current = data.Sections[s];
                current.Connections.Clear();

                foreach (TinKesitPointData point in current.Points)
                    point.ConnectLongitudinal = false;

                // With connection writing turned off, flags and connections are still cleared on
                // every section, but nothing is matched.
                if (!request.WriteRoadRunnerConnections || current.Points.Count < 2)
                {
                    previous = current.Points.Count >= 2 ? current : null;
                    ReportOccasionally(progress, "Ardışık kesit bağlantıları eşleştiriliyor...", s + 1, data.Sections.Count);
                    continue;
                }

                if (previous == null || previous.Points.Count < 2)
                {
                    previous = current;
                    ReportOccasionally(progress, "Ardışık kesit bağlantıları eşleştiriliyor...", s + 1, data.Sections.Count);
                    continue;
                }

                double tolerance = request.LongitudinalMatchTolerance;
                // A tolerance at or below EPS means automatic, and it is then worked out from the
                // spacing of this pair of sections.
                if (tolerance <= EPS)
                    tolerance = CalculateAutomaticMatchTolerance(previous, current, data.Interval);

                // Sol/sağ taraflara ek olarak CL -> CL bağlantısı da yazılır.
                AddCenterConnection(previous, current, data.CenterCode, current.Connections);
                // Left and right are matched separately, so a connection never crosses the
                // alignment.
                MatchSide(previous, current, true, tolerance, current.Connections);
                MatchSide(previous, current, false, tolerance, current.Connections);

                // Codes are unique within a section, so matching by code finds exactly the points
                // that received a connection.
                var connectedCodes = new HashSet<string>(
                    current.Connections.Select(c => c.CurrentCode),
                    StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < current.Points.Count; i++)
                {
                    if (connectedCodes.Contains(current.Points[i].Code))
                        current.Points[i].ConnectLongitudinal = true;
                }

                data.LongitudinalConnectionCount += current.Connections.Count;
                previous = current;

                ReportOccasionally(progress, "Ardışık kesit bağlantıları eşleştiriliyor...", s + 1, data.Sections.Count);
            }
        }

        /// <summary>
        /// Adds a center-to-center connection only when both sections have a point whose code
        /// equals the center code (ignoring case). Numbered extras such as CL_02 are not linked
        /// here.
        /// </summary>
        private static void AddCenterConnection(
            TinKesitSectionData previous,
            TinKesitSectionData current,
            string centerCode,
            List<TinKesitConnectionData> output)
        {
            TinKesitPointData previousCenter = previous.Points.FirstOrDefault(x =>
                string.Equals(x.Code, centerCode, StringComparison.OrdinalIgnoreCase));

            TinKesitPointData currentCenter = current.Points.FirstOrDefault(x =>
                string.Equals(x.Code, centerCode, StringComparison.OrdinalIgnoreCase));

            if (previousCenter != null && currentCenter != null)
                output.Add(new TinKesitConnectionData(previousCenter.Code, currentCenter.Code));
        }

        /// <summary>
        /// Collects one side of each section ordered by distance from the alignment, and links the
        /// pairs chosen by MatchOrderPreserving. Order is kept, so links on one side never cross
        /// each other. Every pair found is written, with no cap on the count.
        /// </summary>
        private static void MatchSide(
            TinKesitSectionData previous,
            TinKesitSectionData current,
            bool leftSide,
            double maxOffsetDelta,
            List<TinKesitConnectionData> output)
        {
            var previousSide = previous.Points
                .Where(p => leftSide ? p.Offset < -EPS : p.Offset > EPS)
                .OrderBy(p => Math.Abs(p.Offset))
                .ToList();

            var currentSide = current.Points
                .Where(p => leftSide ? p.Offset < -EPS : p.Offset > EPS)
                .OrderBy(p => Math.Abs(p.Offset))
                .ToList();

            if (previousSide.Count == 0 || currentSide.Count == 0)
                return;

            // Ardışık kesitlerde farklı span/üçgen aralıkları olabildiği için
            // bağlantı sayısını sınırlamıyoruz. Tüm uygun noktalar DP/greedy
            // eşleştirmeyle değerlendirilir.
            var pairs = MatchOrderPreserving(previousSide, currentSide, maxOffsetDelta);

            for (int i = 0; i < pairs.Count; i++)
            {
                TinKesitPointData a = previousSide[pairs[i].PreviousIndex];
                TinKesitPointData b = currentSide[pairs[i].CurrentIndex];
                output.Add(new TinKesitConnectionData(a.Code, b.Code));
            }
        }

        /// <summary>
        /// Sequence alignment by dynamic programming over the two radial orders. A match costs its
        /// normalized offset difference, and skipping a point on either side costs 0.55. Action 1
        /// means match, 2 means skip previous and 3 means skip current. Ties prefer a match, then
        /// skipping previous. Backtracking from (n, m) collects the matched pairs in reverse.
        /// </summary>
        private static List<MatchPair> MatchOrderPreserving(
            List<TinKesitPointData> previous,
            List<TinKesitPointData> current,
            double maxOffsetDelta)
        {
            List<MatchPair> result = new List<MatchPair>();

            int n = previous.Count;
            int m = current.Count;
            if (n == 0 || m == 0)
                return result;

            // Falls back to 0.5 when no usable tolerance is given, since the cost normalization
            // divides by it.
            if (maxOffsetDelta <= EPS)
                maxOffsetDelta = 0.5;

            long matrixCells = (long)n * (long)m;

            // Çok nadir çok büyük sahalarda ana bellek koruması. Tipik veri DP yapar.
            if (matrixCells > 1500000)
                return MatchOrderPreservingGreedy(previous, current, maxOffsetDelta);

            double[,] cost = new double[n + 1, m + 1];
            byte[,] action = new byte[n + 1, m + 1];

            cost[0, 0] = 0.0;
            for (int i = 1; i <= n; i++)
            {
                // The first column and row hold the cost of skipping every point so far. Their
                // actions let backtracking walk straight to (0, 0), where action is 0 and the loop
                // ends.
                cost[i, 0] = cost[i - 1, 0] + 0.55;
                action[i, 0] = 2; // previous atla
            }

            for (int j = 1; j <= m; j++)
            {
                cost[0, j] = cost[0, j - 1] + 0.55;
                action[0, j] = 3; // current yeni nokta
            }

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    double matchCost = GetNormalizedMatchCost(previous[i - 1], current[j - 1], maxOffsetDelta);
                    // Pairs beyond the tolerance get cost 1e100. Skips are always finite, so such
                    // a pair is never chosen as the best step.
                    double diag = matchCost < 1.0e99 ? cost[i - 1, j - 1] + matchCost : 1.0e100;
                    double skipPrev = cost[i - 1, j] + 0.55;
                    double skipCurrent = cost[i, j - 1] + 0.55;

                    double best = diag;
                    byte selected = 1;

                    if (skipPrev < best - EPS) { best = skipPrev; selected = 2; }
                    if (skipCurrent < best - EPS) { best = skipCurrent; selected = 3; }

                    cost[i, j] = best;
                    action[i, j] = selected;
                }
            }

            int pi = n;
            int pj = m;

            while (pi > 0 || pj > 0)
            {
                byte selected = action[pi, pj];

                if (pi > 0 && pj > 0 && selected == 1)
                {
                    double matchCost = GetNormalizedMatchCost(previous[pi - 1], current[pj - 1], maxOffsetDelta);
                    // Adds the pair only if it is still within tolerance, checked again at
                    // backtrack time.
                    if (matchCost < 1.0e99)
                        result.Add(new MatchPair(pi - 1, pj - 1));

                    pi--;
                    pj--;
                }
                else if (pi > 0 && (pj == 0 || selected == 2))
                {
                    pi--;
                }
                else if (pj > 0)
                {
                    pj--;
                }
                else
                {
                    break;
                }
            }

            result.Reverse();
            return result;
        }

        /// <summary>
        /// Linear approximation of the same matching. At each step it matches (i, j) when that pair
        /// is allowed and costs no more than either one-step skip alternative plus the 0.55 skip
        /// cost. Otherwise it advances whichever side has the cheaper look-ahead match. It stops
        /// when either list runs out.
        /// </summary>
        private static List<MatchPair> MatchOrderPreservingGreedy(
            List<TinKesitPointData> previous,
            List<TinKesitPointData> current,
            double maxOffsetDelta)
        {
            List<MatchPair> result = new List<MatchPair>();

            int i = 0;
            int j = 0;

            while (i < previous.Count && j < current.Count)
            {
                double match = GetNormalizedMatchCost(previous[i], current[j], maxOffsetDelta);
                double skipCurrent = j + 1 < current.Count
                    ? GetNormalizedMatchCost(previous[i], current[j + 1], maxOffsetDelta)
                    : 1.0e100;
                double skipPrevious = i + 1 < previous.Count
                    ? GetNormalizedMatchCost(previous[i + 1], current[j], maxOffsetDelta)
                    : 1.0e100;

                if (match < 1.0e99 && match <= skipCurrent + 0.55 && match <= skipPrevious + 0.55)
                {
                    result.Add(new MatchPair(i, j));
                    i++;
                    j++;
                }
                else if (skipCurrent < skipPrevious)
                {
                    j++;
                }
                else
                {
                    i++;
                }
            }

            return result;
        }

        /// <summary>
        /// Compares absolute offsets, so it works the same on either side. Example: maxOffsetDelta
        /// 2 with offsets 4.0 and 4.5 gives 0.25, or 0.40 if the spans differ. Beyond the tolerance
        /// it returns the 1e100 sentinel that callers test against 1e99. The 0.15 span penalty can
        /// make two skips (1.10) cheaper than a near-limit match across spans.
        /// </summary>
        private static double GetNormalizedMatchCost(
            TinKesitPointData previous,
            TinKesitPointData current,
            double maxOffsetDelta)
        {
            double absPrev = Math.Abs(previous.Offset);
            double absCur = Math.Abs(current.Offset);
            double delta = Math.Abs(absPrev - absCur);

            if (delta > maxOffsetDelta)
                return 1.0e100;

            double cost = delta / Math.Max(maxOffsetDelta, 1.0e-6);

            if (previous.SpanIndex != current.SpanIndex)
                cost += 0.15;

            return cost;
        }

        /// <summary>
        /// Derives the matching tolerance from the median gap between neighbouring points on each
        /// side of both sections. It takes 0.8 × median with a 0.25 floor, raises that to at least
        /// min(2, interval/2), and caps it at 10. Example: median 3 and interval 20 give max(2.4,
        /// 2) = 2.4. With no gaps, interval 10 gives max(0.25, 2) = 2.
        /// </summary>
        private static double CalculateAutomaticMatchTolerance(
            TinKesitSectionData previous,
            TinKesitSectionData current,
            double interval)
        {
            // Yarıçap boyunca komşu noktalar arasındaki median mesafesi dar şeridi temsil eder.
            // Eşiği median'a göre ayarlıyoruz; tavan 10 m'dir.
            var spacings = new List<double>();
            CollectRadialSpacings(previous.Points, true, spacings);
            CollectRadialSpacings(previous.Points, false, spacings);
            CollectRadialSpacings(current.Points, true, spacings);
            CollectRadialSpacings(current.Points, false, spacings);

            double median = 0.0;
            if (spacings.Count > 0)
            {
                spacings.Sort();
                int mid = spacings.Count / 2;
                median = spacings.Count % 2 == 0
                    ? (spacings[mid - 1] + spacings[mid]) * 0.5
                    : spacings[mid];
            }

            double tolerance = Math.Max(0.25, median * 0.8);
            tolerance = Math.Max(tolerance, Math.Min(2.0, Math.Max(0.0, interval) * 0.5));
            return Math.Min(10.0, tolerance);
        }

        /// <summary>
        /// Appends the gaps between consecutive absolute offsets on one side. Gaps of 1e-6 or less
        /// are dropped so coincident points do not pull the median to zero.
        /// </summary>
        private static void CollectRadialSpacings(List<TinKesitPointData> points, bool left, List<double> output)
        {
            List<double> offsets = points
                .Where(p => left ? p.Offset < -EPS : p.Offset > EPS)
                .Select(p => Math.Abs(p.Offset))
                .OrderBy(x => x)
                .ToList();

            for (int i = 1; i < offsets.Count; i++)
            {
                double spacing = offsets[i] - offsets[i - 1];
                if (spacing > 1.0e-6)
                    output.Add(spacing);
            }
        }

        /// <summary>
        /// Stations run from start in steps of interval, and end is always appended unless the last
        /// step already lands on it within EPS. Example: start 100, end 125, interval 10 give 100,
        /// 110, 120, 125. When start equals end, only start is returned. A count above 5,000,000
        /// throws.
        /// </summary>
        private static List<double> BuildStationGrid(double start, double end, double interval)
        {
            List<double> result = new List<double>();
            result.Add(start);

            if (Math.Abs(end - start) <= EPS)
                return result;

            double station = start + interval;
            int guard = 0;

            while (station < end - EPS)
            {
                result.Add(station);
                station += interval;
                guard++;

                if (guard > 5000000)
                    throw new InvalidOperationException("Kesit sayısı güvenlik limitini aştı. Interval değerini kontrol edin.");
            }

            if (Math.Abs(result[result.Count - 1] - end) > EPS)
                result.Add(end);

            return result;
        }

        /// <summary>
        /// Builds one frame per station. The origin is the alignment point at offset 0, and the
        /// normal is the unit vector towards the point at offset +1, so frame offsets follow the
        /// alignment's own offset sign. A station where PointLocation throws, or where the two
        /// points coincide, gives an invalid frame that later steps skip.
        /// </summary>
        private static List<SectionFrame> BuildFrames(Alignment alignment, List<double> stationGrid)
        {
            List<SectionFrame> result = new List<SectionFrame>(stationGrid.Count);

            for (int i = 0; i < stationGrid.Count; i++)
            {
                SectionFrame frame = new SectionFrame();
                frame.Index = i;
                frame.Station = stationGrid[i];

                try
                {
                    double x0 = 0.0, y0 = 0.0, x1 = 0.0, y1 = 0.0;

                    alignment.PointLocation(frame.Station, 0.0, ref x0, ref y0);
                    alignment.PointLocation(frame.Station, 1.0, ref x1, ref y1);

                    double dx = x1 - x0;
                    double dy = y1 - y0;
                    double len = Math.Sqrt(dx * dx + dy * dy);

                    if (len > EPS)
                    {
                        frame.X = x0;
                        frame.Y = y0;
                        frame.NX = dx / len;
                        frame.NY = dy / len;
                        frame.IsValid = true;
                    }
                }
                catch (Exception)
                {
                    frame.IsValid = false;
                }

                result.Add(frame);
            }

            return result;
        }

        /// <summary>
        /// Projects a plan point onto the alignment. Returns false when StationOffset throws or the
        /// station is not finite. The offset result is not checked.
        /// </summary>
        private static bool TryStationOffset(Alignment alignment, double x, double y, out double station, out double offset)
        {
            station = 0.0;
            offset = 0.0;

            try
            {
                alignment.StationOffset(x, y, ref station, ref offset);
                return !double.IsNaN(station) && !double.IsInfinity(station);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Samples surface elevation at a given offset on the frame's section line. X and Y are set
        /// even on failure, so callers can still place a point there. Returns false when the call
        /// throws or gives a non-finite elevation, as happens outside the surface or in its gaps.
        /// </summary>
        private static bool TrySampleSurface(
            TinSurface surface,
            SectionFrame frame,
            double offset,
            out double x,
            out double y,
            out double z)
        {
            x = frame.X + frame.NX * offset;
            y = frame.Y + frame.NY * offset;
            z = 0.0;

            try
            {
                z = surface.FindElevationAtXY(x, y);
                return !double.IsNaN(z) && !double.IsInfinity(z);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts the two point keys in ascending order, so an edge and its reverse give equal keys.
        /// </summary>
        private static EdgeKey MakeEdgeKey(Point3d a, Point3d b)
        {
            PointKey ka = MakePointKey(a);
            PointKey kb = MakePointKey(b);

            if (ka.CompareTo(kb) <= 0)
            {
                return new EdgeKey(){ A = ka, B = kb};
            }
            return new EdgeKey(){ A = kb, B = ka};
        }

        /// <summary>
        /// Rounds each coordinate to millionths of a drawing unit, so the same vertex reached from
        /// two triangles gives the same key despite tiny floating differences.
        /// </summary>
        private static PointKey MakePointKey(Point3d p)
        {
            return new PointKey()
            {
                X = (long)Math.Round(p.X * 1000000.0),
                Y = (long)Math.Round(p.Y * 1000000.0),
                Z = (long)Math.Round(p.Z * 1000000.0)
            };
        }

        /// <summary>
        /// Binary search for the first index whose value is not below target. It returns
        /// values.Count when all values are below target, and needs the list in ascending order.
        /// </summary>
        private static int LowerBound(List<double> values, double target)
        {
            int lo = 0;
            int hi = values.Count;

            while (lo < hi)
            {
                int mid = lo + ((hi - lo) / 2);
                if (values[mid] < target)
                    lo = mid + 1;
                else
                    hi = mid;
            }

            return lo;
        }

        /// <summary>
        /// Binary search for the first index whose value is above target. Used as the exclusive end
        /// of a range.
        /// </summary>
        private static int UpperBound(List<double> values, double target)
        {
            int lo = 0;
            int hi = values.Count;

            while (lo < hi)
            {
                int mid = lo + ((hi - lo) / 2);
                if (values[mid] <= target)
                    lo = mid + 1;
                else
                    hi = mid;
            }

            return lo;
        }

        /// <summary>
        /// 2D cross product (the determinant of the two vectors). Its sign tells which side one
        /// vector lies on, and for a unit vector its absolute value is a perpendicular distance.
        /// </summary>
        private static double Cross(double ax, double ay, double bx, double by)
        {
            return ax * by - ay * bx;
        }

        /// <summary>
        /// Keeps only letters, digits, '_', '-' and '.' from the trimmed value, so " R 1/" becomes
        /// "R1". If nothing remains, or the input is blank, the fallback is returned unchanged.
        /// </summary>
        private static string NormalizeCodeToken(string value, string fallback)
        {
            string src = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            char[] buffer = new char[src.Length];
            int length = 0;

            for (int i = 0; i < src.Length; i++)
            {
                char ch = src[i];
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.')
                    buffer[length++] = ch;
            }

            return length == 0 ? fallback : new string(buffer, 0, length);
        }

        /// <summary>
        /// Reports only the first item, every 250th item and the last item, so large loops do not
        /// call the callback for every element.
        /// </summary>
        private static void ReportOccasionally(Action<TinKesitProgressInfo> progress, string stage, int current, int total)
        {
            if (progress == null)
                return;

            if (current == total || current == 1 || (current % 250) == 0)
                Report(progress, stage, current, total);
        }

        private static void Report(Action<TinKesitProgressInfo> progress, string stage, int current, int total)
        {
            if (progress == null)
                return;

            TinKesitProgressInfo info = new TinKesitProgressInfo();
            info.Stage = stage;
            info.Current = current;
            info.Total = total;

            progress(info);
        }

        /// <summary>
        /// Section line at one station: origin X, Y on the alignment and unit normal NX, NY.
        /// Offsets along the section are measured from the origin along the normal.
        /// </summary>
        private sealed class SectionFrame
        {
            public int Index;
            public double Station;
            public double X;
            public double Y;
            public double NX;
            public double NY;
            public bool IsValid;
        }

        /// <summary>
        /// Raw hit of one edge with one section line, before merging. Offset is the signed distance
        /// along the frame normal.
        /// </summary>
        private sealed class IntersectionCandidate
        {
            public double Offset;
            public double X;
            public double Y;
            public double Z;
        }

        /// <summary>
        /// Vertex key in rounded micro-units. CompareTo orders by X, then Y, then Z, which
        /// MakeEdgeKey uses to fix the order of the two ends.
        /// </summary>
        private struct PointKey : IEquatable<PointKey>, IComparable<PointKey>
        {
            public long X;
            public long Y;
            public long Z;

            public int CompareTo(PointKey other)
            {
                int cx = X.CompareTo(other.X);
                if (cx != 0) return cx;

                int cy = Y.CompareTo(other.Y);
                if (cy != 0) return cy;

                return Z.CompareTo(other.Z);
            }

            public bool Equals(PointKey other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object obj)
            {
                return obj is PointKey && Equals((PointKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int h = X.GetHashCode();
                    h = (h * 397) ^ Y.GetHashCode();
                    h = (h * 397) ^ Z.GetHashCode();
                    return h;
                }
            }
        }

        /// <summary>
        /// Unordered edge identity. It relies on MakeEdgeKey having stored the smaller point key in
        /// A.
        /// </summary>
        private struct EdgeKey : IEquatable<EdgeKey>
        {
            public PointKey A;
            public PointKey B;

            public bool Equals(EdgeKey other)
            {
                return A.Equals(other.A) && B.Equals(other.B);
            }

            public override bool Equals(object obj)
            {
                return obj is EdgeKey && Equals((EdgeKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    return (A.GetHashCode() * 397) ^ B.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Indices into the side lists built by MatchSide, not into the section's own point list.
        /// </summary>
        private struct MatchPair
        {
            public int PreviousIndex;
            public int CurrentIndex;

            public MatchPair(int previousIndex, int currentIndex)
            {
                PreviousIndex = previousIndex;
                CurrentIndex = currentIndex;
            }
        }
    }
}
