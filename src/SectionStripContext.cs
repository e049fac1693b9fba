/*
 * Works out, along a cross-section's offset axis, where a strip applies between the A point list
 * and an optional R point list, then turns that into a lowered polyline and, separately, a TIN
 * surface. Analyze cleans both lists and gathers critical offsets from all vertices and A–R
 * crossings. It tests the midpoint of each gap under the chosen StripMode, then merges the passing
 * gaps into StripRegion spans and clips them. BuildStripPolyline takes A and those regions and
 * emits A's profile with each kept region sunk by trash behind a STEP_OFFSET-wide ramp at both
 * ends. Only CreateStripSurface writes to the drawing, inside the caller's transaction.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace _valmeTia
{
    // ========================================================================
    // Dönüş tipi — strip polyline noktası (Offset, Z, Tag)
    // ========================================================================
    internal sealed class StripPolylineResult
    {
        /// <summary>
        /// Filled in ascending offset order, with at most one point per offset within EPS.
        /// </summary>
        public List<StripPolylinePoint> Points { get; } = new List<StripPolylinePoint>();
    }

    // ========================================================================
    // Engine — strip hesabı; CreateStripSurface dışında DWG'ye dokunulmaz
    // ========================================================================
    internal static class SectionStripEngine
    {
        /// <summary>
        /// Shared tolerance for offset and Z comparisons; two values count as equal when they
        /// differ by strictly less than this.
        /// </summary>
        public const double EPS = 1e-8;
        /// <summary>
        /// Horizontal width of each ramp between the A level and the sunk level at a region's ends,
        /// so the polyline never has two Z values at one offset.
        /// </summary>
        public const double STEP_OFFSET = 0.001;

        // ====================================================================
        // STRIP ANALİZ — KRİTİK OFFSET + ORTA NOKTA + A-CLIPPING
        // ====================================================================
        public static SectionAnalysisResult Analyze(
            List<Section2DPoint> aPts, List<Section2DPoint> rPts, StripMode mode)
        {
            // An empty result (no samples, no regions) is returned when A has fewer than two
            // points or fewer than two critical offsets survive.
            var result = new SectionAnalysisResult();
            if (aPts == null || aPts.Count < 2)
                return result;

            // Temizlik: duplicate offset'leri kaldır
            var cleanA = RemoveDuplicateOffsets(aPts);
            // A null R becomes an empty list, so WholeA still works and the other modes simply
            // find no strip.
            var cleanR = RemoveDuplicateOffsets(rPts ?? new List<Section2DPoint>());

            // Debug için kaydet
            result.CleanA.AddRange(cleanA.Select(x => x.Clone()));
            result.CleanR.AddRange(cleanR.Select(x => x.Clone()));

            if (cleanR.Count > 0)
            {
                // R start and end are taken from list order, so they are the extreme offsets only
                // if R arrives sorted by offset.
                result.RStartOffset = cleanR.First().Offset;
                result.REndOffset = cleanR.Last().Offset;
            }

            // --- KRİTİK OFFSET LİSTESİ (duplicate önleme) ---
            var critical = BuildCriticalOffsets(cleanA, cleanR, mode);
            if (critical.Count < 2)
                return result;

            // --- ÖRNEKLEME ---
            foreach (var off in critical)
                result.Samples.Add(EvaluateAtOffset(cleanA, cleanR, off, mode));

            // --- İKİ KRİTİK OFFSET ARASINDA YARIM NOKTA İLE HESAP ---
            // Segment içi noktalar: critical offsets arasındaki orta nokta
            for (int i = 0; i < critical.Count - 1; i++)
            {
                var left = critical[i];
                var right = critical[i + 1];
                // Offsets are sorted and EPS-distinct, so this only skips gaps that rounding left
                // near zero.
                if (right - left <= EPS) continue;

                // A single midpoint stands for the whole gap, because A–R crossings are already
                // critical offsets and the strip test cannot change sign between them. Example: A
                // 0..10 and R 2..8 in WhereRExists give gaps [0,2], [2,8] and [8,10]; only
                // midpoint 5 has R, so the region is [2,8].
                var mid = 0.5 * (left + right);
                var sampleMid = EvaluateAtOffset(cleanA, cleanR, mid, mode);

                if (sampleMid.Strip)
                {
                    result.Regions.Add(new StripRegion
                    {
                        StartOffset = left,
                        EndOffset = right,
                        Reason = sampleMid.Reason
                    });
                }
            }

            // Neighbouring gaps that both passed become one span; the reason kept is that of the
            // first gap.
            MergeAdjacentRegions(result.Regions);

            // --- A GEÇERLİ ARALIĞINA CLIPPING ---
            ClipRegionsToDomain(result.Regions, cleanA, cleanR, mode);

            return result;
        }

        // ====================================================================
        // STRIP POLYLINE BUİLD
        //
        // Her bölge [sx, ex] için:
        //   (sx, ZA), (sx+d, ZA-trash), (ex-d, ZA-trash), (ex, ZA)
        //
        // Burada d = STEP_OFFSET (0.001 m); ignoreWidth'ten dar bölgeler atlanır
        // ====================================================================
        public static StripPolylineResult BuildStripPolyline(
            List<Section2DPoint> aPts, List<StripRegion> regions,
            double trash, double ignoreWidth, double mergeTolerance)
        {
            var result = new StripPolylineResult();

            // Only A is needed here; R influenced the result solely through the regions passed in.
            var cleanA = RemoveDuplicateOffsets(aPts ?? new List<Section2DPoint>());
            if (cleanA.Count < 2) return result;

            var localRegions = new List<StripRegion>(regions ?? Enumerable.Empty<StripRegion>());
            // Touching regions are joined first, then those separated by at most mergeTolerance,
            // before the width filter. Small pieces can therefore survive by joining a neighbour.
            MergeAdjacentRegions(localRegions);
            MergeCloseRegions(localRegions, mergeTolerance);

            // Width is measured after merging. Example: ignoreWidth 0.5 drops a lone [3.0,3.4] but
            // keeps [3.0,3.4] once merged with [3.6,5.0] into [3.0,5.0].
            localRegions = localRegions
                .Where(r => (r.EndOffset - r.StartOffset) >= ignoreWidth)
                .ToList();

            // With no regions left, or with a near-zero depth, the output is just A's cleaned
            // vertices tagged "A".
            if (localRegions.Count == 0 || Math.Abs(trash) < EPS)
            {
                foreach (var p in cleanA)
                    AddUniquePoint(result.Points, p.Offset, p.Z, "A");
                return result;
            }

            var raw = new List<StripPolylinePoint>();

            // Each A segment is walked separately. Its two ends, plus any region boundaries and
            // ramp offsets strictly inside it, become polyline offsets, so the lowered line
            // follows A's grade between breaks.
            for (int i = 0; i < cleanA.Count - 1; i++)
            {
                var p1 = cleanA[i];
                var p2 = cleanA[i + 1];

                var offs = new List<double>();
                offs.Add(p1.Offset);
                offs.Add(p2.Offset);

                foreach (var r in localRegions)
                {
                    if (r.StartOffset > p1.Offset + EPS && r.StartOffset < p2.Offset - EPS) offs.Add(r.StartOffset);
                    if (r.EndOffset > p1.Offset + EPS && r.EndOffset < p2.Offset - EPS) offs.Add(r.EndOffset);

                    double sStep = r.StartOffset + STEP_OFFSET;
                    // The ramp-foot offset is added only while it lies before the region's end. A
                    // region narrower than STEP_OFFSET therefore gets no down step.
                    if (sStep > p1.Offset + EPS && sStep < p2.Offset - EPS && sStep < r.EndOffset - EPS)
                        offs.Add(sStep);

                    double eStep = r.EndOffset - STEP_OFFSET;
                    if (eStep > p1.Offset + EPS && eStep < p2.Offset - EPS && eStep > r.StartOffset + EPS)
                        offs.Add(eStep);
                }

                // Sorted so AddUniquePoint, which compares only with the previous point, can drop
                // the shared vertex repeated by consecutive segments.
                offs = offs.Distinct(new DoubleEpsComparer(EPS)).OrderBy(x => x).ToList();

                foreach (var off in offs)
                {
                    // Every offset here lies within A's range, so this is expected to succeed.
                    double yA = InterpolateOrThrow(cleanA, off);

                    bool isRegionStart = localRegions.Any(r => NearlyEqual(r.StartOffset, off));
                    bool isRegionEnd = localRegions.Any(r => NearlyEqual(r.EndOffset, off));
                    bool isStepDown = localRegions.Any(r =>
                        (r.StartOffset + STEP_OFFSET) < (r.EndOffset - EPS) &&
                        NearlyEqual(r.StartOffset + STEP_OFFSET, off));
                    bool isStepUpPre = localRegions.Any(r =>
                        (r.EndOffset - STEP_OFFSET) > (r.StartOffset + EPS) &&
                        NearlyEqual(r.EndOffset - STEP_OFFSET, off));

                    // Branch order sets priority when one offset matches several roles, e.g. a
                    // region's start coinciding with another's end. Example: region [2,8], trash
                    // 0.5 and a flat A at 100 give (2,100), (2.001,99.5), (7.999,99.5), (8,100).
                    if (isRegionStart)
                    {
                        AddUniquePoint(raw, off, yA, "REGION_START_A");
                    }
                    else if (isStepDown)
                    {
                        AddUniquePoint(raw, off, yA - trash, "STEP_DOWN");
                    }
                    else if (isStepUpPre)
                    {
                        AddUniquePoint(raw, off, yA - trash, "STEP_UP_PRE");
                    }
                    else if (isRegionEnd)
                    {
                        AddUniquePoint(raw, off, yA, "REGION_END_A");
                    }
                    else
                    {
                        bool inside = IsInAnyRegion(off, localRegions, inclusive: false);
                        if (inside)
                        {
                            // Points strictly between a region start and its ramp foot are
                            // dropped, so the slope from (start, ZA) to the foot stays a straight
                            // line.
                            bool endsInsideAStep = localRegions.Any(r =>
                                off > r.StartOffset && off < (r.StartOffset + STEP_OFFSET));
                            if (!endsInsideAStep)
                                AddUniquePoint(raw, off, yA - trash, "STRIP_A");
                        }
                        else
                        {
                            AddUniquePoint(raw, off, yA, "A");
                        }
                    }
                }
            }

            // The final A vertex is handled again, mostly to cover regions ending exactly at A's
            // end. When the loop already emitted an identical point, AddUniquePoint skips it.
            var last = cleanA[cleanA.Count - 1];
            bool lastIsRegionEnd = localRegions.Any(r => NearlyEqual(r.EndOffset, last.Offset));
            bool lastInside = IsInAnyRegion(last.Offset, localRegions, inclusive: false);

            if (lastIsRegionEnd) AddUniquePoint(raw, last.Offset, last.Z, "REGION_END_A");
            else if (lastInside) AddUniquePoint(raw, last.Offset, last.Z - trash, "STRIP_A");
            else AddUniquePoint(raw, last.Offset, last.Z, "A");

            // Ties in offset are ordered by tag rank so the ramp shape reads start, step down,
            // strip, step up, end.
            raw = raw.OrderBy(p => p.Offset)
                     .ThenBy(p => p.Tag == "REGION_START_A" ? 0 : p.Tag == "STEP_DOWN" ? 1 : p.Tag == "STRIP_A" ? 2 :
                                 p.Tag == "STEP_UP_PRE" ? 3 : p.Tag == "REGION_END_A" ? 4 : 5)
                     .ToList();

            result.Points.Clear();
            // Of points sharing an offset within EPS, the one sorted last, i.e. with the higher
            // tag rank, is kept.
            result.Points.AddRange(RemoveDuplicatePolylineOffsets(raw));
            return result;
        }

        // ====================================================================
        // YAKIN BÖLGELERİ BİRLEŞTİR (tolerance tabanlı)
        // ====================================================================
        private static void MergeCloseRegions(List<StripRegion> regions, double tol)
        {
            if (regions.Count < 2) return;
            // Sorting by start lets a single forward pass join chains of close regions.
            regions.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));

            for (int i = 0; i < regions.Count - 1; i++)
            {
                var cur = regions[i];
                var nxt = regions[i + 1];
                double gap = nxt.StartOffset - cur.EndOffset;
                // Example: [2,5] and [5.3,8] with tol 0.5 have gap 0.3 and become [2,8]. A
                // negative tol still joins overlapping regions.
                if (gap <= tol)
                {
                    cur.EndOffset = Math.Max(cur.EndOffset, nxt.EndOffset);
                    regions.RemoveAt(i + 1);
                    // Stays on the same index so the widened region is compared with the next one
                    // as well.
                    i--;
                }
            }
        }

        // ====================================================================
        // DUPLICATE OFFSET TEMIZLEME — aynı EPS içindeki noktaları birleştir
        //
        // Geriye kalan son nokta alınır (Z değeri öncekini ezer).
        // Bu fonksiyon Analyze() ve BuildStripPolyline() başında çağrılır.
        // ====================================================================
        public static List<Section2DPoint> RemoveDuplicateOffsets(List<Section2DPoint> pts)
        {
            // Returns clones, so later edits never reach the caller's points; null or empty input
            // gives an empty list.
            var clean = new List<Section2DPoint>();
            if (pts == null || pts.Count == 0)
                return clean;

            foreach (var p in pts)
            {
                var cloned = p.Clone();
                if (clean.Count == 0)
                {
                    clean.Add(cloned);
                    continue;
                }

                var last = clean[clean.Count - 1];
                // Only the last kept point is compared, so equal offsets merge only when adjacent
                // in input order; the later point wins. Example: offsets 5.0 then 5.0000000001
                // keep just the second.
                if (NearlyEqual(last.Offset, cloned.Offset))
                {
                    // Aynı offset → son nokta ile öncekini değiştir
                    clean[clean.Count - 1] = cloned;
                }
                else
                {
                    clean.Add(cloned);
                }
            }
            return clean;
        }

        // ====================================================================
        // Strip noktalarından DWG'de TIN yüzey oluşturma
        // ====================================================================
        public static ObjectId CreateStripSurface(
            Transaction tr, CivilDocument civDoc,
            Database db, string surfaceName, Point3dCollection verts)
        {
            // A TIN needs at least three vertices. Below that, ObjectId.Null is returned and
            // nothing is created. The vertices are the strip points placed where their sections lie.
            if (verts == null || verts.Count < 3)
                return ObjectId.Null;

            // The first surface style in the drawing's collection is used; a drawing with no
            // surface styles makes this index fail.
            ObjectId surfStyleId = civDoc.Styles.SurfaceStyles[0];
            ObjectId tinId = TinSurface.Create(surfaceName, surfStyleId);
            // Opened for write within the caller's transaction; the vertices become part of the
            // drawing only when the caller commits.
            TinSurface tin = (TinSurface)tr.GetObject(tinId, OpenMode.ForWrite);

            // Civil 3D triangulates the added points into the surface.
            tin.AddVertices(verts);

            return tinId;
        }

        // ====================================================================
        // YARDIMCI METODLAR
        // ====================================================================

        /// <summary>
        /// KRİTİK OFFSET OLUŞTURMA.
        /// A kritik noktaları + R sınırları + kesişimler.
        /// </summary>
        private static List<double> BuildCriticalOffsets(
            List<Section2DPoint> aPts, List<Section2DPoint> rPts, StripMode mode)
        {
            var val = new List<double>();

            // Every vertex of both lists is a breakpoint, since either profile may change slope
            // there.
            foreach (var p in aPts) val.Add(p.Offset);
            foreach (var p in rPts) val.Add(p.Offset);

            // WholeA dışındaki modlarda R'nin sınırlarını da ekle
            if (mode != StripMode.WholeA)
            {
                // R's ends were already added above, and Distinct removes the copies.
                if (rPts.Count > 0)
                {
                    val.Add(rPts.First().Offset);
                    val.Add(rPts.Last().Offset);
                }
            }

            // A-R kesişimlerini ekle
            if (rPts.Count > 1)
            {
                // Every A segment is checked against every R segment, O(|A|·|R|); a crossing is
                // where the A-below and A-above tests flip.
                for (int i = 0; i < aPts.Count - 1; i++)
                {
                    var a1 = aPts[i];
                    var a2 = aPts[i + 1];
                    for (int j = 0; j < rPts.Count - 1; j++)
                    {
                        var r1 = rPts[j];
                        var r2 = rPts[j + 1];
                        if (TryFindOffsetIntersection(a1, a2, r1, r2, out double xInt))
                            val.Add(xInt);
                    }
                }
            }

            // DUPLICATE TEMIZLEME — sıralanmış + uniq
            return val.OrderBy(x => x)
                      .Distinct(new DoubleEpsComparer(EPS))
                      .ToList();
        }

        private static StripSample EvaluateAtOffset(
            List<Section2DPoint> aPts, List<Section2DPoint> rPts,
            double offset, StripMode mode)
        {
            bool hasA = TryInterpolate(aPts, offset, out double zA);
            bool hasR = TryInterpolate(rPts, offset, out double zR);

            bool strip = false;
            string reason = "none";

            // Outside A nothing is stripped in any mode, so WholeA covers exactly A's own offset
            // range.
            if (!hasA)
            {
                // A'nın kendi sınırları DIŞINDA hiçbir zaman strip olmaz
                strip = false;
                reason = "A yok";
            }
            else
            {
                switch (mode)
                {
                    case StripMode.WholeA:
                        strip = true;
                        reason = "radio1: A domain";
                        break;
                    case StripMode.WhereABelowR:
                        // An EPS margin keeps points where A and R meet from counting. Example: zA
                        // 99.9999 and zR 100 differ by 1e-4 > EPS, so A is below and the sample
                        // strips.
                        strip = hasR && (zA < zR - EPS);
                        reason = hasR ? "radio2: ZA<ZR" : "radio2: R yok";
                        break;
                    case StripMode.WhereAAboveR:
                        strip = hasR && (zA > zR + EPS);
                        reason = hasR ? "radio3: ZA>ZR" : "radio3: R yok";
                        break;
                    case StripMode.WhereRExists:
                        strip = hasR;
                        reason = hasR ? "radio4: R mevcut" : "radio4: R yok";
                        break;
                }
            }

            return new StripSample
            {
                Offset = offset,
                HasA = hasA,
                ZA = hasA ? zA : (double?)null,
                HasR = hasR,
                ZR = hasR ? zR : (double?)null,
                Strip = strip,
                Reason = reason
            };
        }

        /// <summary>
        /// Returns false for fewer than two points, so a single-point R counts as absent. Offsets
        /// are assumed to ascend.
        /// </summary>
        public static bool TryInterpolate(List<Section2DPoint> pts, double offset, out double z)
        {
            z = 0.0;
            if (pts == null || pts.Count < 2)
                return false;

            // 1. Tam eşleşme
            for (int i = 0; i < pts.Count; i++)
            {
                if (NearlyEqual(pts[i].Offset, offset))
                {
                    z = pts[i].Z;
                    return true;
                }
            }

            // 2. İnterpolasyon — EPS toleransı ile aralık kontrolü
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var p1 = pts[i];
                var p2 = pts[i + 1];

                // The first segment whose range, widened by EPS, holds the offset is used. Offsets
                // slightly past either end therefore still interpolate, extrapolating by at most
                // EPS.
                if (offset >= p1.Offset - EPS && offset <= p2.Offset + EPS)
                {
                    double d = p2.Offset - p1.Offset;
                    if (Math.Abs(d) < EPS)
                    {
                        z = p2.Z;
                        return true;
                    }

                    double t = (offset - p1.Offset) / d;
                    z = p1.Z + t * (p2.Z - p1.Z);
                    return true;
                }
            }

            // Aralık dışı → false
            return false;
        }

        private static bool TryFindOffsetIntersection(
            Section2DPoint a1, Section2DPoint a2,
            Section2DPoint r1, Section2DPoint r2,
            out double xInt)
        {
            xInt = 0.0;

            // Only the overlap of the two segments' offset ranges is searched; ranges that merely
            // touch yield no crossing.
            double left = Math.Max(a1.Offset, r1.Offset);
            double right = Math.Min(a2.Offset, r2.Offset);
            if (right < left + EPS)
                return false;

            if (!TryInterpolateSegment(a1, a2, left, out double gA1)) return false;
            if (!TryInterpolateSegment(r1, r2, left, out double gR1)) return false;
            if (!TryInterpolateSegment(a1, a2, right, out double gA2)) return false;
            if (!TryInterpolateSegment(r1, r2, right, out double gR2)) return false;

            double d1 = gA1 - gR1;
            double d2 = gA2 - gR2;

            if (Math.Abs(d1) < EPS) { xInt = left; return true; }
            if (Math.Abs(d2) < EPS) { xInt = right; return true; }
            // Same-signed differences at both ends mean A stays on one side of R across the
            // overlap.
            if ((d1 > 0 && d2 > 0) || (d1 < 0 && d2 < 0)) return false;

            // Linear root of the difference. Example: A (0,0)-(10,10) and R (0,5)-(10,5) give d1
            // -5 and d2 5, so t is 0.5 and the crossing is at offset 5.
            double t = d1 / (d1 - d2);
            xInt = left + t * (right - left);
            return true;
        }

        /// <summary>
        /// Always succeeds with no range check; callers pass x values inside the segment's range. A
        /// zero-length segment returns its second Z.
        /// </summary>
        private static bool TryInterpolateSegment(Section2DPoint p1, Section2DPoint p2, double x, out double z)
        {
            z = 0.0;
            double d = p2.Offset - p1.Offset;
            if (Math.Abs(d) < EPS)
            {
                z = p2.Z;
                return true;
            }

            double t = (x - p1.Offset) / d;
            z = p1.Z + t * (p2.Z - p1.Z);
            return true;
        }

        private static void ClipRegionsToDomain(
            List<StripRegion> regions, List<Section2DPoint> aPts,
            List<Section2DPoint> rPts, StripMode mode)
        {
            // For A, list order gives the clip range. In the other modes, regions outside R's
            // range are also cut, and all regions are dropped when R has fewer than two points.
            if (regions == null || regions.Count == 0 || aPts == null || aPts.Count < 2) return;

            double minA = aPts.First().Offset;
            double maxA = aPts.Last().Offset;
            double? minR = (rPts != null && rPts.Count > 1) ? rPts.First().Offset : (double?)null;
            double? maxR = (rPts != null && rPts.Count > 1) ? rPts.Last().Offset : (double?)null;

            var clipped = new List<StripRegion>();
            foreach (var r in regions)
            {
                double s = r.StartOffset;
                double e = r.EndOffset;
                s = Math.Max(s, minA);
                e = Math.Min(e, maxA);

                if (mode != StripMode.WholeA)
                {
                    if (!minR.HasValue || !maxR.HasValue) continue;
                    s = Math.Max(s, minR.Value);
                    e = Math.Min(e, maxR.Value);
                }

                // Spans clipped to EPS width or less vanish, with no zero-width regions left
                // behind.
                if ((e - s) > EPS)
                    clipped.Add(new StripRegion { StartOffset = s, EndOffset = e, Reason = r.Reason });
            }

            regions.Clear();
            regions.AddRange(clipped);
            // Clipping can make neighbours meet, so they are merged again.
            MergeAdjacentRegions(regions);
        }

        private static void MergeAdjacentRegions(List<StripRegion> regions)
        {
            if (regions == null || regions.Count < 2) return;

            regions.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
            for (int i = 0; i < regions.Count - 1; i++)
            {
                var cur = regions[i];
                var nxt = regions[i + 1];
                // Regions overlapping or touching within EPS join into one, widening the earlier
                // region to the farther end.
                if (nxt.StartOffset <= cur.EndOffset + EPS)
                {
                    cur.EndOffset = Math.Max(cur.EndOffset, nxt.EndOffset);
                    regions.RemoveAt(i + 1);
                    i--;
                }
            }
        }

        private static double FindInnerOffset(
            List<Section2DPoint> aPts, double boundaryOffset,
            double delta, List<StripRegion> regions, bool inclusive)
        {
            // The candidate is clamped into A's offset range. If it falls outside every region,
            // the midpoint of a region bounded at boundaryOffset is used instead, and failing that
            // the clamped candidate.
            double candidate = boundaryOffset + delta;
            double minA = aPts.First().Offset;
            double maxA = aPts.Last().Offset;
            candidate = Math.Max(minA, Math.Min(maxA, candidate));

            if (IsInAnyRegion(candidate, regions, inclusive)) return candidate;

            foreach (var r in regions)
            {
                if (NearlyEqual(r.StartOffset, boundaryOffset) || NearlyEqual(r.EndOffset, boundaryOffset))
                    return 0.5 * (r.StartOffset + r.EndOffset);
            }

            return candidate;
        }

        private static bool IsInAnyRegion(double offset, List<StripRegion> regions, bool inclusive)
        {
            if (regions == null) return false;
            foreach (var r in regions)
            {
                if (inclusive)
                {
                    // The inclusive test widens each region by EPS; the exclusive one narrows it
                    // by EPS, so its boundaries count as outside.
                    if (offset >= r.StartOffset - EPS && offset <= r.EndOffset + EPS) return true;
                }
                else
                {
                    if (offset > r.StartOffset + EPS && offset < r.EndOffset - EPS) return true;
                }
            }
            return false;
        }

        private static double InterpolateOrThrow(List<Section2DPoint> pts, double offset)
        {
            if (!TryInterpolate(pts, offset, out double z))
                throw new InvalidOperationException($"Offset interpolate edilemedi: {offset:F6}");
            return z;
        }

        private static void AddUniquePoint(List<StripPolylinePoint> pts, double offset, double z, string tag)
        {
            if (pts.Count == 0) { pts.Add(new StripPolylinePoint(offset, z, tag)); return; }

            var last = pts[pts.Count - 1];
            // A point is skipped only when it repeats the previous one in both offset and Z; the
            // same offset with another Z is kept for the later offset cleanup.
            if (NearlyEqual(last.Offset, offset) && Math.Abs(last.Z - z) < EPS) return;

            pts.Add(new StripPolylinePoint(offset, z, tag));
        }

        private static List<StripPolylinePoint> RemoveDuplicatePolylineOffsets(List<StripPolylinePoint> pts)
        {
            var clean = new List<StripPolylinePoint>();
            if (pts == null || pts.Count == 0) return clean;

            // OrderBy is stable, so points sharing an offset keep their incoming order and the
            // last one replaces the earlier ones.
            foreach (var p in pts.OrderBy(x => x.Offset))
            {
                if (clean.Count == 0) { clean.Add(p); continue; }
                var last = clean[clean.Count - 1];
                if (NearlyEqual(last.Offset, p.Offset)) clean[clean.Count - 1] = p;
                else clean.Add(p);
            }
            return clean;
        }

        // ====================================================================
        // DOUBLE EPS COMPARER — distinct sorunu icin
        // ====================================================================
        private sealed class DoubleEpsComparer : IEqualityComparer<double>
        {
            private readonly double _eps;
            public DoubleEpsComparer(double eps) => _eps = eps;
            /// <summary>
            /// Equality is not transitive: 0, 0.6e-8 and 1.2e-8 chain as equal pairwise, but the
            /// first and last differ.
            /// </summary>
            public bool Equals(double x, double y) => Math.Abs(x - y) < _eps;
            /// <summary>
            /// Values are hashed by rounding to the nearest EPS step, so most near-equal values
            /// land in the same bucket that Distinct checks.
            /// </summary>
            public int GetHashCode(double obj) => Math.Round(obj / _eps).GetHashCode();
        }

        /// <summary>
        /// Strict comparison; a difference of exactly EPS counts as different.
        /// </summary>
        public static bool NearlyEqual(double a, double b) => Math.Abs(a - b) < EPS;
    }
}
