/*
 * Clips two Civil 3D TIN surfaces against each other where they overlap in plan, hiding one
 * surface or the other in each part of the overlap. The plan outlines of both surfaces are
 * intersected to get overlap islands. A temporary volume surface is built from the pair and pasted
 * into a temporary TIN, whose contours at near-zero elevation mark where the two surfaces cross.
 * Open crossing lines split the islands into sub-regions, and closed crossing loops are nested
 * inside them. Each sub-region gets a surface to hide, and Hide/Show boundaries are then added to
 * fresh copies of both surfaces. All database work runs in one transaction: in-memory polylines
 * are disposed in a finally block, and temporary database entities are erased before the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    internal static class SurfaceInterferenceClipEngine
    {
        /// <summary>
        /// Contour elevation used to find the crossing lines, and also the distance below which
        /// consecutive boundary vertices count as duplicates. GetZeroContours also tries this value
        /// plus and minus 1e-6.
        /// </summary>
        private const double ZERO_ELEV = 1e-5;
        /// <summary>
        /// Dead band for SampleSign. A height difference of 5e-7 gives sign 0, while 2e-6 gives +1.
        /// </summary>
        private const double ZERO_EPS = 1e-6;
        /// <summary>
        /// Plan tolerance passed to the region splitter. It is also the minimum gap between two
        /// average border distances, and the gap at which ToBoundaryPoints appends a closing point.
        /// </summary>
        private const double XY_TOL = 1e-4;
        /// <summary>
        /// Polygons with an area at or below this are treated as degenerate and dropped or
        /// disposed.
        /// </summary>
        private const double MIN_AREA = 1e-7;
        /// <summary>
        /// Mid-ordinate distance passed to every AddBoundaries call on the output surfaces.
        /// </summary>
        private const double MID_ORD = 0.01;

        /// <summary>
        /// Prompts for two TIN surfaces and hands them to Run. It returns false if there is no
        /// active document, if either prompt is cancelled, or if the same surface is picked twice.
        /// </summary>
        public static bool RunInteractive(bool produceBorders)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            Editor ed = doc.Editor;

            ObjectId id1 = AskTinSurface(ed, "\nV2 - 1. TinSurface seçin: ");
            if (id1.IsNull) return false;
            ObjectId id2 = AskTinSurface(ed, "\nV2 - 2. TinSurface seçin: ");
            if (id2.IsNull || id2 == id1) return false;

            return Run(id1, id2, produceBorders);
        }

        /// <summary>
        /// Runs the whole clip inside one transaction and returns true only after the commit. It
        /// returns false when there is no document or no plan overlap. Any exception is reported
        /// together with the current step label and also gives false. In that case the transaction
        /// is disposed without a commit, so its database changes are rolled back.
        /// </summary>
        public static bool Run(ObjectId surface1Id, ObjectId surface2Id, bool produceBorders)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // Every in-memory polyline produced along the way is collected here so the finally
            // block can dispose it, whatever the outcome.
            var boundaryClones = new List<Polyline>();
            // Database entities created by border and contour extraction. They are erased just
            // before the commit.
            var tempEntityIds = new List<ObjectId>();
            ObjectId tempVolumeId = ObjectId.Null;
            ObjectId tempTinId = ObjectId.Null;
            ObjectId output1Id = ObjectId.Null;
            ObjectId output2Id = ObjectId.Null;
            // Updated before each stage so the catch block can name the stage that failed.
            string step = "başlangıç";

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The as casts give null for any object that is not a TIN surface, which the
                    // next check turns into an exception.
                    TinSurface s1 = tr.GetObject(surface1Id, OpenMode.ForRead) as TinSurface;
                    TinSurface s2 = tr.GetObject(surface2Id, OpenMode.ForRead) as TinSurface;
                    if (s1 == null || s2 == null)
                        throw new InvalidOperationException("TinSurface okunamadı.");

                    step = "yüzey dış sınırlarını çıkarma";
                    // Each call appends the extracted border entity ids to tempEntityIds and
                    // returns a new polyline that is not in the database.
                    Polyline border1 = ExtractLargestOuterBorder2D(tr, s1, tempEntityIds);
                    Polyline border2 = ExtractLargestOuterBorder2D(tr, s2, tempEntityIds);
                    if (border1 == null || border2 == null)
                        throw new InvalidOperationException("Yüzey dış sınırı çıkarılamadı.");
                    boundaryClones.Add(border1);
                    boundaryClones.Add(border2);

                    step = "plan overlap poligonlarını üretme";
                    // Can yield several islands if the outlines meet in more than one place.
                    var overlaps = GetOverlapPolygons(border1, border2);
                    if (overlaps.Count == 0)
                    {
                        ed.WriteMessage("\n[V2] Yüzeylerin planda ortak alanı bulunamadı.");
                        // Commits and returns early without creating output surfaces.
                        tr.Commit();
                        return false;
                    }
                    boundaryClones.AddRange(overlaps);

                    step = "Volume Surface / 0-kontur üretme";
                    ObjectIdCollection contourIds = null;
                    bool usedReverseOrder = false;
                    string firstError;
                    // The first attempt uses s1 as the base and s2 as the comparison surface. If
                    // it fails, that attempt erases its own objects and the order is swapped.
                    // Later classification samples s1 minus s2 directly, so the order used here
                    // does not change the signs.
                    if (!TryBuildVolumeAndZeroContours(tr, db, s1, s2,
                        out tempVolumeId, out tempTinId, out contourIds, out firstError))
                    {
                        ed.WriteMessage("\n[V2] Volume ilk sıra başarısız; ters sıra deneniyor..." +
                            (string.IsNullOrWhiteSpace(firstError) ? "" : " [" + firstError + "]"));

                        string reverseError;
                        if (!TryBuildVolumeAndZeroContours(tr, db, s2, s1,
                            out tempVolumeId, out tempTinId, out contourIds, out reverseError))
                        {
                            string combinedError =
                                "Volume/0-kontur zinciri iki yüzey sırasında da kurulamadı.";
                            if (!string.IsNullOrWhiteSpace(firstError))
                                combinedError += " İlk: " + firstError + ".";
                            if (!string.IsNullOrWhiteSpace(reverseError))
                                combinedError += " Ters: " + reverseError + ".";
                            throw new InvalidOperationException(combinedError);
                        }
                        usedReverseOrder = true;
                        ed.WriteMessage("\n[V2] Ters yüzey sırası ile Volume Surface başarıyla oluşturuldu.");
                    }

                    // A null or empty contour set is treated as fatal, because without crossing
                    // lines there is nothing to split or classify.
                    if (contourIds == null || contourIds.Count == 0)
                        throw new InvalidOperationException("Volume oluşturuldu fakat sıfır kesişim konturu bulunamadı.");

                    step = "0-konturları 2D geometriye dönüştürme";
                    var openZero = new List<Polyline>();
                    var closedZero = new List<Polyline>();
                    // Contour ids join the temp list so the database contours are erased at
                    // cleanup. Only their 2D clones are used from here on.
                    foreach (ObjectId cid in contourIds)
                    {
                        tempEntityIds.Add(cid);
                        Polyline p = ConvertContourTo2D(tr, cid);
                        if (p == null || p.NumberOfVertices < 2) continue;

                        // A contour counts as closed if it is flagged closed or its end points lie
                        // within 0.001. For example, a ring starting at (0,0) and ending at
                        // (0.0005,0) is closed, and setting the flag makes later area and
                        // containment tests treat it as a loop.
                        bool geomClosed = IsGeometricallyClosed(p, 0.001);
                        if (p.Closed || geomClosed)
                        {
                            p.Closed = true;
                            closedZero.Add(p);
                        }
                        else
                        {
                            p.Closed = false;
                            openZero.Add(p);
                        }
                        boundaryClones.Add(p);
                    }

                    step = "overlap bölgelerini kesişim hatlarıyla bölme";
                    // Only open crossing lines cut the overlaps, and closed ones are handled later
                    // as nested loops. The splitter receives clones, so the polylines kept in
                    // overlaps and openZero are not the ones handed to it.
                    var regions = SurfaceRegionBuilder.SplitAllOverlapsByZeroContours(
                        ClonePolys(overlaps), ClonePolys(openZero), XY_TOL);
                    // All regions are queued for disposal before filtering, so the ones dropped by
                    // the filter are disposed as well.
                    boundaryClones.AddRange(regions);
                    regions = regions.Where(p =>
                        p != null && p.NumberOfVertices >= 3 && SafeArea(p) > MIN_AREA).ToList();

                    if (regions.Count == 0)
                        throw new InvalidOperationException("Overlap alt bölgeleri üretilemedi.");

                    step = "alt bölgeleri sınıflandırma";
                    // First pass. Each region gets the sign of s1 minus s2 at an interior point,
                    // plus border votes. It is resolved directly when one border gets strictly
                    // more votes than the other. Ties, including 0 to 0, leave HideSurface at 0.
                    var regionInfos = new List<RegionInfo>();
                    foreach (Polyline r in regions)
                    {
                        RegionInfo info = new RegionInfo();
                        info.Poly = r;
                        info.TestPoint = FindInteriorPoint(r);
                        info.Sign = SampleSign(s1, s2, info.TestPoint);

                        // Votes count region vertices and edge midpoints lying within 0.002 of
                        // exactly one surface outline. For example, 6 votes for border 1 against 2
                        // for border 2 hides surface 1 in that region.
                        CountBorderVotes(r, border1, border2, 0.002,
                            out info.BorderVotes1, out info.BorderVotes2);
                        if (info.BorderVotes1 > info.BorderVotes2 && info.BorderVotes1 > 0)
                        {
                            info.HideSurface = 1;
                            info.ResolvedByBorder = true;
                        }
                        else if (info.BorderVotes2 > info.BorderVotes1 && info.BorderVotes2 > 0)
                        {
                            info.HideSurface = 2;
                            info.ResolvedByBorder = true;
                        }
                        regionInfos.Add(info);
                    }

                    // Second pass. Border-resolved regions with a nonzero sign build a map from
                    // sign to hidden surface. If two such regions share a sign but chose different
                    // surfaces, for example +1 mapped to 1 in one region and to 2 in another, that
                    // sign is marked ambiguous.
                    var signToHide = new Dictionary<int, int>();
                    var ambiguousSigns = new HashSet<int>();
                    foreach (RegionInfo info in regionInfos
                             .Where(x => x.ResolvedByBorder && x.Sign != 0))
                    {
                        int h;
                        if (!signToHide.TryGetValue(info.Sign, out h))
                            signToHide[info.Sign] = info.HideSurface;
                        else if (h != info.HideSurface)
                            ambiguousSigns.Add(info.Sign);
                    }
                    // Ambiguous signs are removed only after the whole loop, so a later agreeing
                    // region cannot put them back.
                    foreach (int s in ambiguousSigns) signToHide.Remove(s);

                    // Unresolved regions first inherit the choice for their sign. Otherwise the
                    // average vertex distance to each outline decides: with d1 = 3.2 and d2 = 7.5,
                    // surface 1 is hidden. Equal, near-equal or non-finite distances leave the
                    // region at 0.
                    foreach (RegionInfo info in regionInfos
                             .Where(x => x.HideSurface == 0))
                    {
                        int inh;
                        if (info.Sign != 0 && signToHide.TryGetValue(info.Sign, out inh))
                        {
                            info.HideSurface = inh;
                            continue;
                        }

                        double d1 = AverageDistanceToBorder(info.Poly, border1);
                        double d2 = AverageDistanceToBorder(info.Poly, border2);
                        if (!double.IsNaN(d1) && !double.IsInfinity(d1) &&
                            !double.IsNaN(d2) && !double.IsInfinity(d2) &&
                            Math.Abs(d1 - d2) > XY_TOL)
                        {
                            info.HideSurface = d1 < d2 ? 1 : 2;
                        }
                    }

                    // Each closed loop goes to the smallest region that contains its interior
                    // point, which is the innermost one when regions nest. A loop that lies in no
                    // region is attached nowhere, but it stays in closedZero for the debug output.
                    foreach (Polyline cp in closedZero)
                    {
                        ClosedLoopInfo loop = new ClosedLoopInfo
                        {
                            Poly = cp,
                            TestPoint = FindInteriorPoint(cp),
                            Area = SafeArea(cp),
                            Depth = 0
                        };
                        RegionInfo owner = regionInfos
                            .Where(r => PointInPolygonSafe(r.Poly, loop.TestPoint))
                            .OrderBy(r => SafeArea(r.Poly))
                            .FirstOrDefault();
                        if (owner != null) owner.ClosedLoops.Add(loop);
                    }

                    // A loop's depth is the number of larger loops in the same region that contain
                    // its test point. For example, A (area 100) containing B (area 20) containing
                    // C (area 5) gives depths 0, 1 and 2. Loops that are larger only by MIN_AREA
                    // or less do not count, so duplicate loops do not nest each other. The sort
                    // puts outer loops first.
                    foreach (RegionInfo region in regionInfos)
                    {
                        foreach (ClosedLoopInfo loop in region.ClosedLoops)
                        {
                            int depth = 0;
                            foreach (ClosedLoopInfo other in region.ClosedLoops)
                            {
                                if (ReferenceEquals(loop, other)) continue;
                                if (other.Area <= loop.Area + MIN_AREA) continue;
                                if (PointInPolygonSafe(other.Poly, loop.TestPoint))
                                    depth++;
                            }
                            loop.Depth = depth;
                        }
                        region.ClosedLoops.Sort((a, b) =>
                            a.Depth.CompareTo(b.Depth));
                    }

                    // Regions still at 0 get no boundaries, so both surfaces stay visible there.
                    int unresolved = regionInfos.Count(x => x.HideSurface == 0);
                    if (unresolved > 0)
                    {
                        ed.WriteMessage("\n[V2] UYARI: " + unresolved +
                            " alt bölge güvenli sınıflandırılamadı; bu bölgelerde kırpma uygulanmayacak.");
                    }

                    step = "çıktı yüzeylerini kopyalama";
                    // Copies are made through a new TIN plus PasteSurface, named after the source
                    // with a time-stamp suffix. Only these copies are opened for write.
                    output1Id = CreateSurfaceCopy(tr, db,
                        ((DBObject)s1).ObjectId, UniqueName(s1.Name + "_V2_2_KIRP"));
                    output2Id = CreateSurfaceCopy(tr, db,
                        ((DBObject)s2).ObjectId, UniqueName(s2.Name + "_V2_2_KIRP"));

                    TinSurface out1 = tr.GetObject(output1Id,
                        OpenMode.ForWrite) as TinSurface;
                    TinSurface out2 = tr.GetObject(output2Id,
                        OpenMode.ForWrite) as TinSurface;
                    if (out1 == null || out2 == null)
                        throw new InvalidOperationException("V2 çıktı yüzeyleri oluşturulamadı.");

                    step = "Hide/Show boundary uygulama";
                    // Tallies for the final summary. Every TryApplyBoundary result passes through
                    // UpdateBoundaryCounters.
                    int showS1 = 0;
                    int showS2 = 0;
                    int hideS1 = 0;
                    int hideS2 = 0;
                    int skippedNoTin = 0;
                    int destructiveFallback = 0;
                    int errors = 0;
                    int cloneRegionCounter = 0;
                    var createdEntitiesToCleanup = new List<ObjectId>();

                    // The counter is incremented before the skip checks, so labels keep a region's
                    // position in regionInfos even when earlier regions are skipped.
                    foreach (RegionInfo region in regionInfos)
                    {
                        cloneRegionCounter++;
                        if (region.HideSurface == 0) continue;
                        if (region.Poly == null || region.Poly.NumberOfVertices < 3) continue;

                        string regionLabel = "Region#" + cloneRegionCounter +
                            " BASE";

                        // The original surface is passed along with its copy so that TIN coverage
                        // is tested on the unclipped source.
                        if (region.HideSurface == 1)
                        {
                            BoundaryApplyResult ab = TryApplyBoundary(
                                tr, db, ed, out1, s1, region.Poly,
                                SurfaceBoundaryType.Hide, regionLabel + " -> S1 Hide",
                                createdEntitiesToCleanup);
                            UpdateBoundaryCounters(ab, ref hideS1, ref skippedNoTin, ref destructiveFallback, ref errors);
                        }
                        else
                        {
                            BoundaryApplyResult ab = TryApplyBoundary(
                                tr, db, ed, out2, s2, region.Poly,
                                SurfaceBoundaryType.Hide, regionLabel + " -> S2 Hide",
                                createdEntitiesToCleanup);
                            UpdateBoundaryCounters(ab, ref hideS2, ref skippedNoTin, ref destructiveFallback, ref errors);
                        }

                        int loopCounter = 0;
                        foreach (ClosedLoopInfo loop in region.ClosedLoops)
                        {
                            loopCounter++;
                            if (loop.Poly == null || loop.Poly.NumberOfVertices < 3)
                                continue;

                            // An even-depth loop swaps the hidden surface relative to its region,
                            // and an odd-depth loop restores the region's choice. For a region
                            // hiding surface 1, depth 0 hides 2, depth 1 hides 1 and depth 2 hides
                            // 2. Each loop also adds a Show boundary on the other surface so that
                            // it reappears inside the loop.
                            int loopHideSurface = (loop.Depth % 2 == 0)
                                ? (region.HideSurface == 1 ? 2 : 1)
                                : region.HideSurface;
                            string loopLabel = "Region#" + cloneRegionCounter + " LOOP#" + loopCounter +
                                " depth=" + loop.Depth;

                            if (loopHideSurface == 1)
                            {
                                BoundaryApplyResult ab40 = TryApplyBoundary(
                                    tr, db, ed, out1, s1, loop.Poly,
                                    SurfaceBoundaryType.Hide,
                                    loopLabel + " -> S1 Hide",
                                    createdEntitiesToCleanup);
                                UpdateBoundaryCounters(ab40, ref hideS1, ref skippedNoTin, ref destructiveFallback, ref errors);
                                BoundaryApplyResult ab50 = TryApplyBoundary(
                                    tr, db, ed, out2, s2, loop.Poly,
                                    SurfaceBoundaryType.Show,
                                    loopLabel + " -> S2 Show",
                                    createdEntitiesToCleanup);
                                UpdateBoundaryCounters(ab50, ref showS2, ref skippedNoTin, ref destructiveFallback, ref errors);
                            }
                            else
                            {
                                BoundaryApplyResult ab40 = TryApplyBoundary(
                                    tr, db, ed, out2, s2, loop.Poly,
                                    SurfaceBoundaryType.Hide,
                                    loopLabel + " -> S2 Hide",
                                    createdEntitiesToCleanup);
                                UpdateBoundaryCounters(ab40, ref hideS2, ref skippedNoTin, ref destructiveFallback, ref errors);
                                BoundaryApplyResult ab50 = TryApplyBoundary(
                                    tr, db, ed, out1, s1, loop.Poly,
                                    SurfaceBoundaryType.Show,
                                    loopLabel + " -> S1 Show",
                                    createdEntitiesToCleanup);
                                UpdateBoundaryCounters(ab50, ref showS1, ref skippedNoTin, ref destructiveFallback, ref errors);
                            }
                        }
                    }

                    // The temporary ring polylines used as boundary sources are erased only after
                    // both copies have been rebuilt.
                    step = "çıktı yüzeylerini rebuild etme";
                    out1.Rebuild();
                    out2.Rebuild();
                    CleanupDbObjects(tr, createdEntitiesToCleanup);

                    step = "debug sınırlarını üretme";
                    // Regions use color 140 when surface 1 is hidden, 210 when surface 2 is
                    // hidden, and 8 when unresolved.
                    if (produceBorders)
                    {
                        EnsureLayer(tr, db, "1E1_V2_OVERLAP");
                        EnsureLayer(tr, db, "1E1_V2_ZERO_OPEN");
                        EnsureLayer(tr, db, "1E1_V2_ZERO_CLOSED");
                        EnsureLayer(tr, db, "1E1_V2_REGION");

                        foreach (Polyline p in overlaps) AppendDebugClone(tr, db, p, "1E1_V2_OVERLAP", 30);
                        foreach (Polyline p in openZero) AppendDebugClone(tr, db, p, "1E1_V2_ZERO_OPEN", 3);
                        foreach (Polyline p in closedZero) AppendDebugClone(tr, db, p, "1E1_V2_ZERO_CLOSED", 2);
                        foreach (RegionInfo info in regionInfos)
                            AppendDebugClone(tr, db, info.Poly, "1E1_V2_REGION",
                                info.HideSurface == 1 ? (short)140 :
                                info.HideSurface == 2 ? (short)210 : (short)8);
                    }

                    // Border and contour entities go first, then the temporary TIN pasted from the
                    // volume surface, then the volume surface itself.
                    step = "geçici objeleri temizleme";
                    CleanupDbObjects(tr, tempEntityIds);
                    SafeErase(tr, tempTinId);
                    SafeErase(tr, tempVolumeId);

                    tr.Commit();

                    ed.WriteMessage(
                        "\n[V2] TAMAMLANDI" +
                        "\n  Overlap adası : " + overlaps.Count +
                        "\n  Açık 0-kontur : " + openZero.Count +
                        "\n  Kapalı 0-kontur: " + closedZero.Count +
                        "\n  Volume sırası   : " + (usedReverseOrder ? "TERS (S2/S1)" : "NORMAL (S1/S2)") +
                        "\n  Alt bölge      : " + regionInfos.Count +
                        "\n  Çözülemeyen    : " + unresolved +
                        "\n  S1 Hide/Show   : " + hideS1 + "/" + showS1 +
                        "\n  S2 Hide/Show   : " + hideS2 + "/" + showS2 +
                        "\n  Boundary TIN-yok atlandı: " + skippedNoTin +
                        "\n  Destructive fallback : " + destructiveFallback +
                        "\n  Boundary hata         : " + errors +
                        "\n  Durum          : " + (errors == 0 ? "BAŞARILI" : "KISMİ - debug sınırlarını kontrol edin") +
                        "\n  Çıktılar       : " + s1.Name + "_V2_2_KIRP..., " + s2.Name + "_V2_2_KIRP..." +
                        "\n  Orijinal yüzeylere dokunulmadı.\n");
                    return true;
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n[V2] HATA [" + step + "]: " +
                    ex.GetType().Name + " - " + ex.Message + "\n");
                return false;
            }
            finally
            {
                // Disposal errors are swallowed so that one bad polyline does not stop the others
                // from being freed.
                foreach (Polyline p in boundaryClones)
                {
                    try { if (p != null) p.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns the picked id, or ObjectId.Null for any status other than OK. The allowed-class
        /// filter is set with exact matching.
        /// </summary>
        private static ObjectId AskTinSurface(Editor ed, string msg)
        {
            PromptEntityOptions opts = new PromptEntityOptions(msg);
            opts.SetRejectMessage("\nSadece TinSurface seçebilirsiniz.");
            opts.AddAllowedClass(typeof(TinSurface), true);
            PromptEntityResult res = ed.GetEntity(opts);
            return res.Status == PromptStatus.OK ? res.ObjectId : ObjectId.Null;
        }

        /// <summary>
        /// Creates a volume surface from the two surfaces, rebuilds it, pastes it into a new plain
        /// TIN and extracts near-zero contours from that TIN. On any exception it erases whatever
        /// it created, resets all outputs to null and returns false along with the exception type
        /// and message.
        /// </summary>
        private static bool TryBuildVolumeAndZeroContours(Transaction tr, Database db,
        TinSurface baseSurface, TinSurface comparisonSurface,
        out ObjectId volumeId, out ObjectId tempTinId,
        out ObjectIdCollection contourIds, out string error)
        {
            volumeId = ObjectId.Null;
            tempTinId = ObjectId.Null;
            contourIds = null;
            error = null;

            try
            {
                // A millisecond time stamp keeps the temporary surface names distinct between
                // runs.
                string stamp = DateTime.Now.ToString("HHmmssfff");
                volumeId = TinVolumeSurface.Create("1E1_V2_VOL_" + stamp,
                    ((DBObject)baseSurface).ObjectId,
                    ((DBObject)comparisonSurface).ObjectId);

                TinVolumeSurface vol = tr.GetObject(volumeId,
                    OpenMode.ForWrite) as TinVolumeSurface;
                if (vol == null) throw new InvalidOperationException("TinVolumeSurface açılamadı");

                vol.Rebuild();
                tempTinId = TinSurface.Create(db, "1E1_V2_TMP_" + stamp);
                TinSurface tmpTin = tr.GetObject(tempTinId,
                    OpenMode.ForWrite) as TinSurface;
                if (tmpTin == null) throw new InvalidOperationException("Geçici TinSurface açılamadı");

                tmpTin.PasteSurface(volumeId);
                tmpTin.Rebuild();

                contourIds = GetZeroContours(tmpTin);
                if (contourIds == null || contourIds.Count == 0)
                    throw new InvalidOperationException("0-kontur bulunamadı");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                if (contourIds != null)
                {
                    foreach (ObjectId id in contourIds)
                        SafeErase(tr, id);
                }
                SafeErase(tr, tempTinId);
                SafeErase(tr, volumeId);
                volumeId = ObjectId.Null;
                tempTinId = ObjectId.Null;
                contourIds = null;
                return false;
            }
        }

        /// <summary>
        /// Tries ZERO_ELEV first, then 1.1e-5, then 0.9e-5, and returns the first non-empty result.
        /// Exceptions count as no result, so the value returned can be null or empty.
        /// </summary>
        private static ObjectIdCollection GetZeroContours(TinSurface tmpTin)
        {
            ObjectIdCollection ids = null;

            try
            {
                ids = tmpTin.ExtractContoursAt(ZERO_ELEV);
            }
            catch
            {
                ids = null;
            }

            if (ids != null && ids.Count > 0)
                return ids;

            try
            {
                ids = tmpTin.ExtractContoursAt(ZERO_ELEV + 1e-6);
            }
            catch
            {
                ids = null;
            }

            if (ids != null && ids.Count > 0)
                return ids;

            try
            {
                ids = tmpTin.ExtractContoursAt(ZERO_ELEV - 1e-6);
            }
            catch
            {
                ids = null;
            }

            return ids;
        }

        /// <summary>
        /// Extracts the plan borders, flattens each one into a closed 2D polyline and keeps the
        /// largest by area. Every extracted id is recorded for erasure, including those of
        /// discarded borders, and losing polylines are disposed. It returns null when no border has
        /// at least 3 vertices.
        /// </summary>
        private static Polyline ExtractLargestOuterBorder2D(Transaction tr,
            TinSurface surf, List<ObjectId> extracted)
        {
            ObjectIdCollection idsBorder =
                surf.ExtractBorder(SurfaceExtractionSettingsType.Plan);
            if (idsBorder == null || idsBorder.Count == 0)
                return null;

            Polyline best = null;
            // Starting at MinValue guarantees the first usable border becomes the current best.
            double bestArea = double.MinValue;

            foreach (ObjectId id in idsBorder)
            {
                extracted.Add(id);
                DBObject obj = tr.GetObject(id, OpenMode.ForRead, false);
                Polyline p = null;

                Polyline3d p3 = obj as Polyline3d;
                if (p3 != null)
                {
                    p = Polyline3dTo2d(tr, p3);
                }
                else
                {
                    Polyline p2 = obj as Polyline;
                    if (p2 != null) p = p2.Clone() as Polyline;
                }

                if (p == null || p.NumberOfVertices < 3)
                {
                    if (p != null) p.Dispose();
                    continue;
                }

                p.Closed = true;
                double area = SafeArea(p);
                if (area > bestArea)
                {
                    if (best != null) best.Dispose();
                    bestArea = area;
                    best = p;
                }
                else
                {
                    p.Dispose();
                }
            }

            return best;
        }

        /// <summary>
        /// Returns a clone or a flattened copy. Any other entity type gives null, and the caller
        /// skips it.
        /// </summary>
        private static Polyline ConvertContourTo2D(Transaction tr, ObjectId id)
        {
            DBObject obj = tr.GetObject(id, OpenMode.ForRead, false);

            Polyline p2 = obj as Polyline;
            if (p2 != null)
                return p2.Clone() as Polyline;

            Polyline3d p3 = obj as Polyline3d;
            if (p3 != null)
                return Polyline3dTo2d(tr, p3);

            return null;
        }

        /// <summary>
        /// Builds a new polyline from each vertex's X and Y, dropping Z, with zero bulge and width.
        /// The closed flag is copied from the source.
        /// </summary>
        private static Polyline Polyline3dTo2d(Transaction tr, Polyline3d p3)
        {
            Polyline result = new Polyline();
            int idx = 0;

            foreach (ObjectId vid in p3)
            {
                PolylineVertex3d v =
                    tr.GetObject(vid, OpenMode.ForRead) as PolylineVertex3d;
                if (v == null) continue;

                result.AddVertexAt(
                    idx++,
                    new Point2d(v.Position.X, v.Position.Y),
                    0.0,
                    0.0,
                    0.0);
            }

            result.Closed = p3.Closed;
            return result;
        }

        /// <summary>
        /// Turns each outline into a region, intersects the two regions and explodes the result.
        /// Closed polylines from the explosion are kept directly. If none come out, every exploded
        /// curve is sampled into segments, which are then chained back into loops. Inputs are
        /// cloned, so the caller's outlines are left unchanged.
        /// </summary>
        private static List<Polyline> GetOverlapPolygons(Polyline a, Polyline b)
        {
            var result = new List<Polyline>();

            DBObjectCollection colA = new DBObjectCollection();
            DBObjectCollection colB = new DBObjectCollection();
            colA.Add((DBObject)(a.Clone() as Polyline));
            colB.Add((DBObject)(b.Clone() as Polyline));

            DBObjectCollection regsA = null;
            DBObjectCollection regsB = null;
            Region rA = null;
            Region rB = null;

            try
            {
                regsA = Region.CreateFromCurves(colA);
                regsB = Region.CreateFromCurves(colB);
                if (regsA.Count == 0 || regsB.Count == 0) return result;

                rA = regsA[0] as Region;
                rB = regsB[0] as Region;
                if (rA == null || rB == null) return result;

                rA.BooleanOperation(BooleanOperationType.BoolIntersect, rB);
                // A near-zero intersection area is treated as no overlap.
                if (rA.Area < MIN_AREA) return result;

                DBObjectCollection explosion = new DBObjectCollection();
                rA.Explode(explosion);

                foreach (DBObject o in explosion)
                {
                    Polyline p = o as Polyline;
                    if (p == null || p.NumberOfVertices < 3) continue;

                    Polyline clone = p.Clone() as Polyline;
                    clone.Closed = true;
                    if (SafeArea(clone) > MIN_AREA)
                        result.Add(clone);
                    else
                        clone.Dispose();
                }

                // This fallback runs whenever the explosion yields no usable polyline. Segment
                // ends must meet within 1e-3 to be chained.
                if (result.Count == 0)
                {
                    var segments = new List<Tuple<Point2d, Point2d>>();

                    foreach (DBObject o in explosion)
                    {
                        Curve c = o as Curve;
                        if (c == null) continue;

                        var pts = SampleCurve2D(c);
                        for (int i = 0; i + 1 < pts.Count; i++)
                            segments.Add(Tuple.Create(pts[i], pts[i + 1]));
                    }

                    result.AddRange(ChainSegmentsToLoops(segments, 1e-3));
                }

                // The result list holds clones, so the exploded pieces can be disposed here.
                foreach (DBObject o in explosion) o.Dispose();
                return result;
            }
            finally
            {
                foreach (DBObject o in colA) { try { o.Dispose(); } catch { } }
                foreach (DBObject o in colB) { try { o.Dispose(); } catch { } }
                if (rA != null) { try { rA.Dispose(); } catch { } }
                if (rB != null) { try { rB.Dispose(); } catch { } }
            }
        }

        /// <summary>
        /// For a polyline it returns the vertices, repeating the first one if the polyline is
        /// closed, so bulge arcs become chords. A line gives 2 points, and any other curve gives 25
        /// points evenly spaced by parameter. If sampling throws, the points gathered so far are
        /// returned.
        /// </summary>
        private static List<Point2d> SampleCurve2D(Curve c)
        {
            var pts = new List<Point2d>();

            try
            {
                Polyline pl = c as Polyline;
                if (pl != null)
                {
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                        pts.Add(pl.GetPoint2dAt(i));
                    if (pl.Closed && pts.Count > 0)
                        pts.Add(pts[0]);
                    return pts;
                }

                double start = c.StartParam;
                double end = c.EndParam;
                int steps = c is Line ? 1 : 24;
                for (int i = 0; i <= steps; i++)
                {
                    double t = start + (end - start) * i / steps;
                    Point3d pt = c.GetPointAtParameter(t);
                    pts.Add(new Point2d(pt.X, pt.Y));
                }
            }
            catch { }

            return pts;
        }


        /// <summary>
        /// Greedily chains segments starting from the first remaining one, extending only from the
        /// current end point and flipping segments as needed. A chain is kept only if it has at
        /// least 4 points and its ends meet within tol. For example, the four edges of a unit
        /// square give 5 points with a repeated corner, which becomes 4 vertices with the closed
        /// flag set. Open chains are discarded.
        /// </summary>
        private static List<Polyline> ChainSegmentsToLoops(
            List<Tuple<Point2d, Point2d>> segs, double tol)
        {
            var loops = new List<Polyline>();
            var remaining = new List<Tuple<Point2d, Point2d>>(segs);

            while (remaining.Count > 0)
            {
                var loop = new List<Point2d>();
                var first = remaining[0];
                remaining.RemoveAt(0);
                loop.Add(first.Item1);
                loop.Add(first.Item2);

                bool changed = true;
                while (changed && remaining.Count > 0)
                {
                    changed = false;
                    Point2d last = loop[loop.Count - 1];

                    for (int i = 0; i < remaining.Count; i++)
                    {
                        var seg = remaining[i];

                        if (last.GetDistanceTo(seg.Item1) <= tol)
                        {
                            loop.Add(seg.Item2);
                            remaining.RemoveAt(i);
                            changed = true;
                            break;
                        }

                        if (last.GetDistanceTo(seg.Item2) <= tol)
                        {
                            loop.Add(seg.Item1);
                            remaining.RemoveAt(i);
                            changed = true;
                            break;
                        }
                    }
                }

                if (loop.Count >= 4 &&
                    loop[0].GetDistanceTo(loop[loop.Count - 1]) <= tol)
                {
                    Polyline p = new Polyline();
                    for (int i = 0; i < loop.Count - 1; i++)
                        p.AddVertexAt(i, loop[i], 0, 0, 0);

                    p.Closed = true;
                    if (SafeArea(p) > MIN_AREA)
                        loops.Add(p);
                    else
                        p.Dispose();
                }
            }

            return loops;
        }


        /// <summary>
        /// Null entries and clones that are not polylines are skipped.
        /// </summary>
        private static List<Polyline> ClonePolys(IEnumerable<Polyline> polys)
        {
            var result = new List<Polyline>();
            foreach (Polyline p in polys)
            {
                if (p == null) continue;
                Polyline clone = p.Clone() as Polyline;
                if (clone != null) result.Add(clone);
            }
            return result;
        }


        /// <summary>
        /// Needs at least 3 vertices, so a two-point contour is never treated as closed here.
        /// </summary>
        private static bool IsGeometricallyClosed(Polyline p, double tol)
        {
            if (p == null || p.NumberOfVertices < 3) return false;
            return p.GetPoint2dAt(0).GetDistanceTo(
                p.GetPoint2dAt(p.NumberOfVertices - 1)) <= tol;
        }

        /// <summary>
        /// Takes the absolute value so that ring orientation does not matter. The fallback result
        /// is made absolute too.
        /// </summary>
        private static double SafeArea(Polyline p)
        {
            try { return Math.Abs(p.Area); }
            catch { return Math.Abs(GeometryEngine.SignedArea2D(p)); }
        }

        /// <summary>
        /// Uses the centroid if it lies inside. Otherwise it scans a 9 by 9 grid at tenths of the
        /// extents, row by row from the bottom, and returns the first point inside; for extents 0
        /// to 10 the grid lines are at 1 through 9. As a last resort it returns the bounding-box
        /// center even if that point is outside.
        /// </summary>
        private static Point2d FindInteriorPoint(Polyline p)
        {
            Point2d c = GeometryEngine.Centroid2D(p);
            if (PointInPolygonSafe(p, c)) return c;

            Extents3d ext = p.GeometricExtents;
            for (int yi = 1; yi <= 9; yi++)
            {
                double y = ext.MinPoint.Y +
                    (ext.MaxPoint.Y - ext.MinPoint.Y) * yi / 10.0;
                for (int xi = 1; xi <= 9; xi++)
                {
                    double x = ext.MinPoint.X +
                        (ext.MaxPoint.X - ext.MinPoint.X) * xi / 10.0;
                    Point2d q = new Point2d(x, y);
                    if (PointInPolygonSafe(p, q)) return q;
                }
            }

            return new Point2d(
                (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5);
        }

        /// <summary>
        /// Any exception counts as outside.
        /// </summary>
        private static bool PointInPolygonSafe(Polyline p, Point2d q)
        {
            try { return GeometryEngine.IsPointInPolygon(p, q); }
            catch { return false; }
        }

        /// <summary>
        /// Returns +1 when s1 is higher than s2 by more than ZERO_EPS and -1 when it is lower. It
        /// returns 0 inside the dead band or when either elevation lookup throws.
        /// </summary>
        private static int SampleSign(TinSurface s1, TinSurface s2, Point2d p)
        {
            try
            {
                double z1 = s1.FindElevationAtXY(p.X, p.Y);
                double z2 = s2.FindElevationAtXY(p.X, p.Y);
                double diff = z1 - z2;

                if (diff > ZERO_EPS) return 1;
                if (diff < -ZERO_EPS) return -1;
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Both the vertex and the edge midpoint are tested for every edge, including the closing
        /// edge thanks to the modulo index.
        /// </summary>
        private static void CountBorderVotes(Polyline region,
            Polyline b1, Polyline b2, double tol, out int vote1, out int vote2)
        {
            vote1 = 0;
            vote2 = 0;
            if (region == null) return;

            int n = region.NumberOfVertices;
            for (int i = 0; i < n; i++)
            {
                Point2d a = region.GetPoint2dAt(i);
                Point2d b = region.GetPoint2dAt((i + 1) % n);

                VoteBorderPoint(a, b1, b2, tol, ref vote1, ref vote2);
                Point2d mid = new Point2d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
                VoteBorderPoint(mid, b1, b2, tol, ref vote1, ref vote2);
            }
        }

        /// <summary>
        /// A point votes only when it is near exactly one outline. Points near both outlines or
        /// near neither add nothing.
        /// </summary>
        private static void VoteBorderPoint(Point2d q,
            Polyline b1, Polyline b2, double tol, ref int vote1, ref int vote2)
        {
            double d1 = DistanceToPolyline(b1, q);
            double d2 = DistanceToPolyline(b2, q);

            if (d1 <= tol && d2 > tol) vote1++;
            else if (d2 <= tol && d1 > tol) vote2++;
        }

        /// <summary>
        /// Mean distance from the polygon's vertices to the outline, ignoring non-finite values. It
        /// returns positive infinity if nothing could be measured.
        /// </summary>
        private static double AverageDistanceToBorder(Polyline p, Polyline border)
        {
            if (p == null || border == null || p.NumberOfVertices == 0)
                return double.PositiveInfinity;

            double sum = 0.0;
            int count = 0;
            for (int i = 0; i < p.NumberOfVertices; i++)
            {
                double d = DistanceToPolyline(border, p.GetPoint2dAt(i));
                if (double.IsNaN(d) || double.IsInfinity(d)) continue;
                sum += d;
                count++;
            }

            return count == 0 ? double.PositiveInfinity : sum / count;
        }

        /// <summary>
        /// Measures the distance at Z 0 without extending the polyline. A failure returns infinity,
        /// so the point casts no vote and is left out of averages.
        /// </summary>
        private static double DistanceToPolyline(Polyline p, Point2d q)
        {
            try
            {
                Point3d closest = p.GetClosestPointTo(
                    new Point3d(q.X, q.Y, 0.0), false);
                return closest.DistanceTo(new Point3d(q.X, q.Y, 0.0));
            }
            catch
            {
                return double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Converts the vertices to Z 0 points and appends the first point again when the ends are
        /// more than XY_TOL apart.
        /// </summary>
        private static Point3dCollection ToBoundaryPoints(Polyline p)
        {
            Point3dCollection pts = new Point3dCollection();
            if (p == null) return pts;

            for (int i = 0; i < p.NumberOfVertices; i++)
            {
                Point2d q = p.GetPoint2dAt(i);
                pts.Add(new Point3d(q.X, q.Y, 0.0));
            }

            if (pts.Count > 0)
            {
                Point3d first = pts[0];
                Point3d last = pts[pts.Count - 1];
                if (first.DistanceTo(last) > XY_TOL)
                    pts.Add(first);
            }

            return pts;
        }

        /// <summary>
        /// A destructive fallback counts both as applied and in its own counter. Skipped and failed
        /// results never count as applied.
        /// </summary>
        private static void UpdateBoundaryCounters(BoundaryApplyResult result,
            ref int appliedCount, ref int skippedNoTin, ref int destructiveFallback, ref int errors)
        {
            if (result == BoundaryApplyResult.Applied)
                appliedCount++;
            else if (result == BoundaryApplyResult.AppliedDestructiveFallback)
            {
                appliedCount++;
                destructiveFallback++;
            }
            else if (result == BoundaryApplyResult.SkippedNoSourceTin)
                skippedNoTin++;
            else if (result == BoundaryApplyResult.Failed)
                errors++;
        }

        /// <summary>
        /// First checks that the original surface has TIN inside poly, and skips the boundary if
        /// not. It then escalates: add a temporary ring entity by ObjectId; on failure, rebuild the
        /// output and retry once; then add a repaired point ring non-destructively; finally add it
        /// with the last flag false, which is reported as a destructive fallback. It returns Failed
        /// on null input, fewer than 3 vertices, or when every attempt fails.
        /// </summary>
        private static BoundaryApplyResult TryApplyBoundary(
            Transaction tr,
            Database db,
            Editor ed,
            TinSurface outputSurface,
            TinSurface originalSourceSurface,
            Polyline poly,
            SurfaceBoundaryType type,
            string label,
            List<ObjectId> tempEntityIds)
        {
            if (outputSurface == null || originalSourceSurface == null || poly == null)
                return BoundaryApplyResult.Failed;
            if (poly.NumberOfVertices < 3)
                return BoundaryApplyResult.Failed;

            if (!BoundaryHasSourceTin(originalSourceSurface, poly))
            {
                ed.WriteMessage("\n[V2.2] ATLANDI [TIN yok] " + label);
                return BoundaryApplyResult.SkippedNoSourceTin;
            }

            ObjectId ringId = ObjectId.Null;

            try
            {
                ringId = AppendTemporaryBoundaryPolyline(tr, db, poly);
                // The ring id is recorded so Run can erase it after the output surfaces are
                // rebuilt.
                if (!ringId.IsNull)
                    tempEntityIds.Add(ringId);

                if (!ringId.IsNull)
                {
                    ObjectIdCollection boundaryIds = new ObjectIdCollection();
                    boundaryIds.Add(ringId);

                    try
                    {
                        outputSurface.BoundariesDefinition.AddBoundaries(
                            boundaryIds, MID_ORD, type, true);
                        return BoundaryApplyResult.Applied;
                    }
                    catch (Exception)
                    {
                        try { outputSurface.Rebuild(); } catch { }
                        try
                        {
                            outputSurface.BoundariesDefinition.AddBoundaries(
                                boundaryIds, MID_ORD, type, true);
                            return BoundaryApplyResult.Applied;
                        }
                        catch (Exception retryException)
                        {
                            ed.WriteMessage("\n[V2.2] ObjectId retry: " + label + " -> " +
                                retryException.GetType().Name + ": " +
                                retryException.Message);
                        }
                    }
                }

                // The point ring is built from poly itself, with consecutive points closer than
                // ZERO_ELEV merged.
                Point3dCollection pts = RepairRing(ToBoundaryPoints(poly), ZERO_ELEV);
                // 4 points is the smallest closed ring: a triangle plus its closing point.
                if (pts != null && pts.Count >= 4)
                {
                    try
                    {
                        outputSurface.BoundariesDefinition.AddBoundaries(
                            pts, MID_ORD, type, true);
                        return BoundaryApplyResult.Applied;
                    }
                    catch (Exception e)
                    {
                        ed.WriteMessage("\n[V2.2] Repaired retry: " + label + " -> " +
                            e.GetType().Name + ": " + e.Message);
                    }

                    try
                    {
                        outputSurface.BoundariesDefinition.AddBoundaries(
                            pts, MID_ORD, type, false);
                        ed.WriteMessage("\n[V2.2] DESTRUCTIVE FALLBACK: " + label);
                        return BoundaryApplyResult.AppliedDestructiveFallback;
                    }
                    catch (Exception e)
                    {
                        ed.WriteMessage("\n[V2.2] BAŞARISIZ: " + label + " -> " +
                            e.GetType().Name + ": " + e.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n[V2.2] Boundary hazırlama hatası: " + label +
                    " -> " + ex.GetType().Name + ": " + ex.Message);
            }

            return BoundaryApplyResult.Failed;
        }

        /// <summary>
        /// Probes the original surface in this order: the interior point, the bounding-box center
        /// if it lies inside, each vertex and the quarter points of each edge, then a 5 by 5 grid
        /// at sixths of the extents. It returns true at the first finite elevation; for extents 0
        /// to 12, the grid lines are 2, 4, 6, 8 and 10.
        /// </summary>
        private static bool BoundaryHasSourceTin(TinSurface source, Polyline poly)
        {
            if (source == null || poly == null || poly.NumberOfVertices < 3)
                return false;

            if (TrySampleSurface(source, FindInteriorPoint(poly)))
                return true;

            try
            {
                Extents3d ext = poly.GeometricExtents;
                Point2d centroid = new Point2d(
                    (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5);
                if (PointInPolygonSafe(poly, centroid) &&
                    TrySampleSurface(source, centroid))
                    return true;
            }
            catch { }

            int n = poly.NumberOfVertices;
            for (int i = 0; i < n; i++)
            {
                Point2d a = poly.GetPoint2dAt(i);
                Point2d b = poly.GetPoint2dAt((i + 1) % n);

                if (TrySampleSurface(source, a)) return true;

                double[] t = { 0.25, 0.50, 0.75 };
                for (int ti = 0; ti < t.Length; ti++)
                {
                    Point2d x = new Point2d(
                        a.X + (b.X - a.X) * t[ti],
                        a.Y + (b.Y - a.Y) * t[ti]);
                    if (TrySampleSurface(source, x)) return true;
                }
            }

            try
            {
                Extents3d ext = poly.GeometricExtents;
                for (int yi = 1; yi <= 5; yi++)
                {
                    double y = ext.MinPoint.Y +
                        (ext.MaxPoint.Y - ext.MinPoint.Y) * yi / 6.0;
                    for (int xi = 1; xi <= 5; xi++)
                    {
                        double x = ext.MinPoint.X +
                            (ext.MaxPoint.X - ext.MinPoint.X) * xi / 6.0;
                        Point2d q = new Point2d(x, y);
                        if (PointInPolygonSafe(poly, q) &&
                            TrySampleSurface(source, q))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True only when the lookup neither throws nor returns NaN or infinity.
        /// </summary>
        private static bool TrySampleSurface(TinSurface s, Point2d p)
        {
            try
            {
                double z = s.FindElevationAtXY(p.X, p.Y);
                return !double.IsNaN(z) && !double.IsInfinity(z);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the vertices, skipping any that lie within ZERO_ELEV of the previous kept vertex,
        /// with bulges dropped. The ring is closed, set to elevation 0 with a Z-axis normal, and
        /// appended to the current space. It returns ObjectId.Null if fewer than 3 vertices survive
        /// or the space cannot be opened.
        /// </summary>
        private static ObjectId AppendTemporaryBoundaryPolyline(Transaction tr, Database db,
            Polyline source)
        {
            if (source == null || source.NumberOfVertices < 3)
                return ObjectId.Null;

            Polyline ring = new Polyline();
            int idx = 0;
            Point2d? last = null;
            for (int i = 0; i < source.NumberOfVertices; i++)
            {
                Point2d p = source.GetPoint2dAt(i);
                if (last.HasValue && last.Value.GetDistanceTo(p) <= ZERO_ELEV)
                    continue;
                ring.AddVertexAt(idx++, p, 0, 0, 0);
                last = p;
            }

            if (ring.NumberOfVertices < 3)
            {
                ring.Dispose();
                return ObjectId.Null;
            }

            if (ring.NumberOfVertices >= 2)
            {
                Point2d first = ring.GetPoint2dAt(0);
                Point2d end = ring.GetPoint2dAt(ring.NumberOfVertices - 1);
                // A trailing copy of the first vertex is removed because the closed flag already
                // draws that segment. The count is checked again because a 3-vertex ring can drop
                // to 2 here.
                if (first.GetDistanceTo(end) <= ZERO_ELEV)
                {
                    ring.RemoveVertexAt(ring.NumberOfVertices - 1);
                }
            }

            if (ring.NumberOfVertices < 3)
            {
                ring.Dispose();
                return ObjectId.Null;
            }

            ring.Closed = true;
            ring.Elevation = 0.0;
            ring.Normal = Vector3d.ZAxis;

            BlockTableRecord space = tr.GetObject(db.CurrentSpaceId,
                OpenMode.ForWrite) as BlockTableRecord;
            if (space == null)
            {
                ring.Dispose();
                return ObjectId.Null;
            }

            ObjectId id = space.AppendEntity(ring);
            tr.AddNewlyCreatedDBObject(ring, true);
            return id;
        }

        /// <summary>
        /// Drops points within tol of the last kept point, flattens them to Z 0 and removes a
        /// trailing near-duplicate of the first point. It then appends the first point exactly. For
        /// example, (0,0), (0,0.000001), (5,0), (5,5), (0,0) becomes (0,0), (5,0), (5,5), (0,0).
        /// </summary>
        private static Point3dCollection RepairRing(Point3dCollection src, double tol)
        {
            Point3dCollection result = new Point3dCollection();
            if (src == null || src.Count == 0) return result;

            Point3d? last = null;
            foreach (Point3d p in src)
            {
                if (last.HasValue && last.Value.DistanceTo(p) <= tol)
                    continue;

                result.Add(new Point3d(p.X, p.Y, 0.0));
                last = p;
            }

            if (result.Count >= 2 &&
                result[0].DistanceTo(result[result.Count - 1]) <= tol)
                result.RemoveAt(result.Count - 1);

            if (result.Count > 0)
                result.Add(result[0]);

            return result;
        }

        /// <summary>
        /// Creates an empty TIN, pastes the source into it and rebuilds it. It throws if the new
        /// object does not open as a TIN surface.
        /// </summary>
        private static ObjectId CreateSurfaceCopy(Transaction tr, Database db,
            ObjectId srcId, string name)
        {
            ObjectId newId = TinSurface.Create(db, name);
            TinSurface s = tr.GetObject(newId,
                OpenMode.ForWrite) as TinSurface;
            if (s == null)
                throw new InvalidOperationException("Yüzey kopyası oluşturulamadı.");
            s.PasteSurface(srcId);
            s.Rebuild();
            return newId;
        }

        /// <summary>
        /// The suffix has millisecond resolution, so names differ only between calls made in
        /// different milliseconds.
        /// </summary>
        private static string UniqueName(string prefix)
        {
            return prefix + "_" + DateTime.Now.ToString("HHmmssfff");
        }

        /// <summary>
        /// The clone becomes the database entity, so the in-memory original can still be disposed
        /// in Run's finally block.
        /// </summary>
        private static void AppendDebugClone(Transaction tr, Database db,
            Polyline p, string layer, short color)
        {
            if (p == null) return;
            Polyline clone = p.Clone() as Polyline;
            if (clone == null) return;

            clone.Layer = layer;
            clone.ColorIndex = color;

            BlockTableRecord space = tr.GetObject(db.CurrentSpaceId,
                OpenMode.ForWrite) as BlockTableRecord;
            space.AppendEntity(clone);
            tr.AddNewlyCreatedDBObject(clone, true);
        }

        /// <summary>
        /// Creates the layer with default properties only if it is missing. The table is upgraded
        /// to write only in that case.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string name)
        {
            LayerTable lt = tr.GetObject(db.LayerTableId,
                OpenMode.ForRead) as LayerTable;
            if (lt == null || lt.Has(name)) return;

            lt.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        private static void CleanupDbObjects(Transaction tr,
        IEnumerable<ObjectId> ids)
        {
            foreach (ObjectId id in ids)
                SafeErase(tr, id);
        }

        /// <summary>
        /// Ignores null, invalid or already erased ids. Because opening with openErased false fails
        /// on erased objects, every error is swallowed.
        /// </summary>
        private static void SafeErase(Transaction tr, ObjectId id)
        {
            if (id.IsNull || !id.IsValid) return;
            try
            {
                DBObject o = tr.GetObject(id, OpenMode.ForWrite, false);
                if (o != null && !o.IsErased) o.Erase();
            }
            catch { }
        }

        /// <summary>
        /// Working state for one overlap sub-region during classification and boundary application.
        /// </summary>
        private sealed class RegionInfo
        {
            public Polyline Poly;
            public Point2d TestPoint;
            /// <summary>
            /// Sign of s1 minus s2 at TestPoint: -1, 0 or +1.
            /// </summary>
            public int Sign;
            /// <summary>
            /// 0 means unresolved, and 1 or 2 names the surface to hide across the region.
            /// </summary>
            public int HideSurface;
            public int BorderVotes1;
            public int BorderVotes2;
            /// <summary>
            /// Set only by the border-vote pass, and only those regions seed the sign map.
            /// </summary>
            public bool ResolvedByBorder;
            /// <summary>
            /// Closed crossing loops owned by this region, sorted by ascending depth before
            /// boundaries are applied.
            /// </summary>
            public readonly List<ClosedLoopInfo> ClosedLoops =
                new List<ClosedLoopInfo>();
        }

        /// <summary>
        /// A closed crossing loop with its area and its nesting depth among the loops of the same
        /// region.
        /// </summary>
        private sealed class ClosedLoopInfo
        {
            public Polyline Poly;
            public Point2d TestPoint;
            public double Area;
            public int Depth;
        }

        /// <summary>
        /// Outcome of one boundary attempt, which UpdateBoundaryCounters maps onto the summary
        /// counters.
        /// </summary>
        private enum BoundaryApplyResult
        {
            Applied,
            AppliedDestructiveFallback,
            SkippedNoSourceTin,
            Failed
        }
    }
}
