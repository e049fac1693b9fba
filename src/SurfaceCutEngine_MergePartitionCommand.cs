/*
 * Runs an interactive Civil 3D command that compares a reference TIN surface R with a target TIN
 * surface A and passes plan-view partition data to SurfaceCutEngine_MergePartition.BuildMergeMulti
 * in MAX or MIN mode. It builds a temporary volume surface (base A, top R) and pastes it into a
 * plain TIN. It keeps each triangle whose centroid samples on both A and R, and splits it at Z = 0
 * into positive and negative plan pieces. Boundary loops traced from the overlap triangles and
 * from each sign group are drawn as closed polylines; region loops whose centroid lies inside an
 * overlap loop are kept. All work runs in one transaction, and the lists of created ids drive
 * erasure of temporary and debug entities after the merge call or after an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// Stateless static class: every intermediate result lives in locals of Run and is passed
    /// explicitly to the helpers below.
    /// </summary>
    public static class SurfaceCutEngine_MergePartitionCommand
    {
        // =========================
        // AYARLAR
        // =========================
        private const double XY_EQ = 1e-6;
        /// <summary>
        /// A vertex whose |Z| is within 1e-12 passes both the all-positive and all-negative tests
        /// in SplitTriangleToPosNeg, so a triangle is cut only when its vertices lie beyond this
        /// tolerance on both sides.
        /// </summary>
        private const double Z0_TOL = 1e-12;
        /// <summary>
        /// Loops whose absolute shoelace area is below 1e-6 square drawing units are dropped, both
        /// inside BuildBoundaryLoops and again by the callers in Run.
        /// </summary>
        private const double MIN_LOOP_AREA = 1e-6;
        private const bool KEEP_DEBUG = false;

        // Layers
        private const string LAYER_OV_OUTERS = "1E1_MERGE_PART_V4_OV_OUTERS";
        /// <summary>
        /// EnsureLayer creates each of these layers at the start of Run if it is missing; overlap
        /// loops, region loops and A's outer border are each put on their own layer.
        /// </summary>
        private const string LAYER_REGIONS = "1E1_MERGE_PART_V4_REGIONS";
        private const string LAYER_A_OUTER = "1E1_MERGE_PART_V4_A_OUTER";

        // =========================
        // ENTRY
        // =========================
        public static void Run()
        {
            // All prompts run before the document is locked, so cancelling any of them leaves the
            // drawing untouched.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 1) Reference R seç
            ObjectId idRef = AskTinSurface(ed, "\nReferans (R) TinSurface seçin:");
            // An unselected surface ends the command before any layer or entity is created.
            if (idRef.IsNull) return;

            // 2) Target A seç
            ObjectId idTarget = AskTinSurface(ed, "\nİşlem/Target (A) TinSurface seçin:");
            if (idTarget.IsNull) return;

            // AskMode only ever returns "MAX" or "MIN", with MAX used on Enter or cancel.
            string mode = AskMode(ed); // "MAX" veya "MIN"

            // Everything added through tr stays uncommitted until Commit; leaving the using block
            // without it, as on the early return or the catch path, disposes the transaction
            // uncommitted.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Layers must exist before any polyline's Layer property is set to their names.
                EnsureLayer(tr, db, LAYER_OV_OUTERS);
                EnsureLayer(tr, db, LAYER_REGIONS);
                EnsureLayer(tr, db, LAYER_A_OUTER);

                // The as-casts give null for an object that is not a TinSurface, which the check
                // below turns into an error message.
                TinSurface sRef = tr.GetObject(idRef, OpenMode.ForRead) as TinSurface;
                TinSurface sA = tr.GetObject(idTarget, OpenMode.ForRead) as TinSurface;

                // This early return leaves the using blocks without Commit, so the layers just
                // ensured are not kept.
                if (sRef == null || sA == null)
                {
                    ed.WriteMessage("\nHATA: Surface okunamadı.");
                    return;
                }

                // Both ids start as Null so both cleanup paths can pass them to SafeErase
                // unconditionally; SafeErase skips Null ids.
                ObjectId tmpVolId = ObjectId.Null;
                ObjectId tmpVolSurfId = ObjectId.Null;

                // created entities (to erase later)
                List<ObjectId> overlapOuterIds = new List<ObjectId>();
                List<ObjectId> regionIds = new List<ObjectId>();
                List<ObjectId> filteredRegionIds = new List<ObjectId>();
                ObjectId aOuterId = ObjectId.Null;
                // Separates a border the user picked, which must survive, from borders that
                // ExtractBorder created, which are erased.
                bool aOuterProvided = false; // A outer'ı kullanıcı verdiyse silinmesin
                List<ObjectId> extractedBorderIds = new List<ObjectId>(); // ExtractBorder polyline'ları (silelim)

                // Every step that creates entities sits inside this try so the catch can erase
                // whatever was created before a failure.
                try
                {
                    // ------------------------------------------------------------
                    // ADIM 1: TinVolumeSurface oluştur (base = A, top = R)
                    // ------------------------------------------------------------
                    // API: TinVolumeSurface.Create(name, baseSurf, topSurf)
                    tmpVolId = TinVolumeSurface.Create("TMP_VOL_" + DateTime.Now.Ticks, idTarget, idRef);

                    TinVolumeSurface vol = tr.GetObject(tmpVolId, OpenMode.ForWrite) as TinVolumeSurface;
                    if (vol == null) throw new Exception("TinVolumeSurface oluşturulamadı.");

                    // neg den dolayı sorun- çözüm
                    vol.Rebuild();

                    // ------------------------------------------------------------
                    // ADIM 2: TMP_VOL_SURF = volume (diff) surface
                    // ------------------------------------------------------------
                    tmpVolSurfId = TinSurface.Create(db, "TMP_VOL_SURF_" + DateTime.Now.Ticks);

                    // A plain TinSurface is created so the volume surface can be pasted into it
                    // and its Triangles enumerated.
                    TinSurface tmpVolSurf = tr.GetObject(tmpVolSurfId, OpenMode.ForWrite) as TinSurface;
                    if (tmpVolSurf == null) throw new Exception("TMP_VOL_SURF oluşturulamadı.");

                    // After the paste and rebuild, each vertex Z is the volume surface's
                    // elevation: the difference between the two surfaces, whose sign shows which
                    // surface is higher.
                    tmpVolSurf.PasteSurface(tmpVolId);
                    tmpVolSurf.Rebuild();

                    // ------------------------------------------------------------
                    // ADIM 3: Overlap triangle'ları tara, neg/pozitif triangleleri topla
                    // ------------------------------------------------------------
                    List<Tri2> overlapTris = new List<Tri2>();

                    // These hold plan-view triangles (X and Y only) on the non-negative and
                    // non-positive side of the difference, including the pieces of triangles cut
                    // at Z = 0.
                    List<Tri2> posTris = new List<Tri2>();
                    List<Tri2> negTris = new List<Tri2>();

                    // The counters feed only the summary message; every triangle counts as either
                    // used or skipped.
                    int allTriCount = 0;
                    int usedTriCount = 0;
                    int skippedTriCount = 0;
                    int volPosTriCount = 0;
                    int volNegTriCount = 0;

                    // Iterates over every triangle of the pasted difference surface; its vertices
                    // carry the difference as Z.
                    foreach (TinSurfaceTriangle tri in tmpVolSurf.Triangles)
                    {
                        Point3d p1 = tri.Vertex1.Location;
                        Point3d p2 = tri.Vertex2.Location;
                        Point3d p3 = tri.Vertex3.Location;

                        allTriCount++;

                        // centroid sample: overlap tespiti
                        double cx = (p1.X + p2.X + p3.X) / 3.0;
                        // The centroid is used as the single test point for the whole triangle.
                        double cy = (p1.Y + p2.Y + p3.Y) / 3.0;

                        double zr, za;
                        // A triangle counts as overlap only if both A and R give a non-NaN
                        // elevation at its centroid; TrySample also reports false when the lookup
                        // throws.
                        if (!TrySample(sA, cx, cy, out za) || !TrySample(sRef, cx, cy, out zr))
                        {
                            skippedTriCount++;
                            continue; // overlap değil
                        }

                        // Each used triangle adds its plan outline to the overlap set and its
                        // split pieces to the pos/neg sets.
                        usedTriCount++;

                        // overlap region loops (plan)
                        overlapTris.Add(new Tri2(
                            new Point2d(p1.X, p1.Y),
                            new Point2d(p2.X, p2.Y),
                            new Point2d(p3.X, p3.Y)
                        ));

                        // tri'yi pos/neg olarak böl (z=0'a göre)
                        SplitTriangleToPosNeg(
                            p1, p2, p3,
                            posTris, negTris,
                            ref volPosTriCount, ref volNegTriCount
                        );
                    }

                    // Throwing here sends control to the catch, which erases the two temporary
                    // surfaces created so far.
                    if (overlapTris.Count == 0)
                        throw new Exception("Gerçek overlap triangle bulunamadı. (Centroid sample A&R başarısız)");

                    // ------------------------------------------------------------
                    // ADIM 3b: Overlap OUTER boundaries (tri edge closure)
                    // IMPORTANT: Must be built from overlap triangles, NOT from TMP_VOL_SURF boundary.
                    // ------------------------------------------------------------
                    var overlapLoops = BuildBoundaryLoops(overlapTris)
                        .Where(l => l != null && l.Count >= 3 && Math.Abs(PolygonArea(l)) >= MIN_LOOP_AREA)
                        .ToList();

                    // All overlap loops may have been removed by the area filter, so this check is
                    // repeated after filtering.
                    if (overlapLoops.Count == 0)
                        throw new Exception("Overlap outer loop üretilemedi (allTris boundary boş).");

                    // Each overlap loop becomes its own closed green polyline; its id goes to the
                    // merge call and to the cleanup list.
                    for (int i = 0; i < overlapLoops.Count; i++)
                    {
                        Polyline pl = PointsToPolyline(overlapLoops[i]);
                        pl.Layer = LAYER_OV_OUTERS;
                        pl.ColorIndex = 3; // green
                        overlapOuterIds.Add(AppendToModelSpace(tr, db, pl));
                    }

                    // Build overlap polylines list (for region filtering)
                    List<Polyline> overlapPolys = new List<Polyline>();
                    // The polylines are read back through their ids, and only closed ones serve as
                    // containers in the region filter; PointsToPolyline sets Closed on every loop
                    // it builds.
                    for (int i = 0; i < overlapOuterIds.Count; i++)
                    {
                        Polyline pl = tr.GetObject(overlapOuterIds[i], OpenMode.ForRead, false) as Polyline;
                        if (pl != null && pl.Closed) overlapPolys.Add(pl);
                    }

                    // ------------------------------------------------------------
                    // ADIM 4: pos/neg boundary loops -> region
                    // ------------------------------------------------------------

                    var posLoops = BuildBoundaryLoops(posTris);
                    // The two sign groups are traced separately, so a loop never mixes positive
                    // and negative triangles; they meet along the Z = 0 cut lines.
                    var negLoops = BuildBoundaryLoops(negTris);

                    // Positive and negative loops go into one list, so regions of both signs are
                    // drawn, filtered and passed to the merge together.
                    List<List<Point2d>> allLoops = new List<List<Point2d>>();
                    allLoops.AddRange(posLoops);
                    allLoops.AddRange(negLoops);


                    // Applies the same null, vertex-count and area test that BuildBoundaryLoops
                    // already applies, this time to the combined list.
                    allLoops = allLoops.Where(l =>
                        l != null && l.Count >= 3 && Math.Abs(PolygonArea(l)) >= MIN_LOOP_AREA
                    ).ToList();


                    // The check repeats after the filter because the filter may have emptied the
                    // list.
                    if (allLoops.Count == 0)
                        throw new Exception("Region loop üretilemedi (pos/neg boundary boş).");

                    // Regionları çiz - hepsi
                    for (int i = 0; i < allLoops.Count; i++)
                    {
                        // Every region is first drawn as a yellow closed polyline on the REGIONS
                        // layer; its centroid is then computed from that polyline.
                        Polyline pl = PointsToPolyline(allLoops[i]);
                        pl.Layer = LAYER_REGIONS;
                        pl.ColorIndex = 2; // yellow (tüm region'lar)
                        regionIds.Add(AppendToModelSpace(tr, db, pl));
                    }

                    // Centroid overlap içinde olanları seç
                    for (int i = 0; i < regionIds.Count; i++)
                    {
                        Point2d c;
                        if (!TryGetPolylineCentroid(tr, regionIds[i], out c))
                            continue;

                        if (IsInsideAnyPolyline(c, overlapPolys))
                            filteredRegionIds.Add(regionIds[i]);
                    }

                    // An empty filter result aborts the command, because the merge receives only
                    // regions inside the overlap.
                    if (filteredRegionIds.Count == 0)
                        throw new Exception("Overlap içinde region bulunamadı (region filter boş).");


                    // ------------------------------------------------------------
                    // ADIM 5: A OUTER BORDER
                    // ------------------------------------------------------------

                    aOuterId = ExtractLargestOuterBorderPolylineId_IfPossible(tr, sA, out extractedBorderIds);

                    // When automatic extraction gives no closed polyline, the user must pick one;
                    // cancelling that prompt aborts through the catch.
                    if (aOuterId.IsNull)
                    {
                        ed.WriteMessage("\n[MERGE_PART_V4] UYARI: A outer border otomatik çıkarılamadı. Lütfen A outer polyline seçin.");
                        aOuterId = AskClosedPolyline(ed, "\nA outer boundary polyline seçin:");
                        if (aOuterId.IsNull) throw new Exception("A outer boundary seçilmedi.");
                        // Marks the border as user-owned, so both cleanup paths leave it in the
                        // drawing.
                        aOuterProvided = true;
                    }


                    // The border, whether extracted or picked, is moved to the A_OUTER layer,
                    // closed, and flattened to elevation 0 with a Z-up normal. This puts it in the
                    // same plane as the loops drawn at elevation 0. A picked polyline keeps these
                    // edits after Commit.
                    Polyline aOuterPl = tr.GetObject(aOuterId, OpenMode.ForWrite, false) as Polyline;
                    if (aOuterPl != null)
                    {
                        aOuterPl.Layer = LAYER_A_OUTER;
                        aOuterPl.ColorIndex = 4; // cyan for A-outer
                        if (!aOuterPl.Closed) aOuterPl.Closed = true;
                        aOuterPl.Elevation = 0.0;
                        aOuterPl.Normal = Vector3d.ZAxis;
                    }

                    // ------------------------------------------------------------
                    // ADIM 6: CORE MERGE MULTI
                    // ------------------------------------------------------------
                    SurfaceCutEngine_MergePartition.MergeMode mergeMode =
                        (mode == "MIN") ? SurfaceCutEngine_MergePartition.MergeMode.Min
                                        : SurfaceCutEngine_MergePartition.MergeMode.Max;

                    // The name carries the mode and a tick count, so repeated runs create
                    // differently named results.
                    string resultName = "MERGE_PART_V4_" + mode + "_" + DateTime.Now.Ticks;

                    // Receives both surfaces, A's border, every overlap loop and only the filtered
                    // regions. These entities must still exist during this call, which is why
                    // cleanup runs only after it returns.
                    SurfaceCutEngine_MergePartition.BuildMergeMulti(
                        tr, db, ed,
                        sA, sRef,
                        aOuterId,
                        overlapOuterIds,
                        filteredRegionIds, // SADECE OVERLAP İÇİNDEKİ REGION'LAR
                        mergeMode,
                        resultName
                    );

                    // USED plus SKIP always equals ALL; POS and NEG count split pieces, so
                    // together they can exceed USED.
                    ed.WriteMessage(
                        "\n[MERGE_PART_V4] OK" +
                        "\nMode=" + mode +
                        "\nTri ALL=" + allTriCount +
                        " USED(overlap)=" + usedTriCount +
                        " SKIP=" + skippedTriCount +
                        "\nVolTri POS=" + volPosTriCount + " NEG=" + volNegTriCount +
                        "\nOverlapIslands=" + overlapOuterIds.Count +
                        "\nRegions(all)=" + regionIds.Count +
                        "\nRegions(inOverlap)=" + filteredRegionIds.Count +
                        "\nResult=" + resultName + "\n"
                    );

                    // ------------------------------------------------------------
                    // CLEANUP: geçici ve debug entity'leri sil
                    // ------------------------------------------------------------
                    bool cleanup = true;
                    // cleanup is set to true just above, so this block runs on every successful
                    // path.
                    if (cleanup)
                    {
                        // debug regionları sil
                        for (int i = 0; i < regionIds.Count; i++)
                            SafeErase(tr, regionIds[i]);

                        // overlap outer loop debug sil
                        for (int i = 0; i < overlapOuterIds.Count; i++)
                            SafeErase(tr, overlapOuterIds[i]);


                        // Eğer kullanıcı aOuter seçtiyse silme.
                        if (!aOuterProvided)
                        {
                            // ExtractLargestOuterBorderPolylineId_IfPossible dönüşünden gelen tüm polyline'lar silinir.
                            for (int i = 0; i < extractedBorderIds.Count; i++)
                                SafeErase(tr, extractedBorderIds[i]);
                        }

                        // tmp surface & volume sil
                        SafeErase(tr, tmpVolSurfId);
                        SafeErase(tr, tmpVolId);
                    }

                    // Commit keeps the merge result and the border edits, together with the
                    // erasures made just above.
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    // The catch reports the message, then erases the same groups as the success
                    // path, each inside its own try so one failure does not stop the rest.
                    ed.WriteMessage("\n[MERGE_PART_V4] ERROR: " + ex.Message);

                    // hata olsa bile cleanup
                    try
                    {
                        bool cleanup = true;
                        if (cleanup)
                        {
                            for (int i = 0; i < regionIds.Count; i++) SafeErase(tr, regionIds[i]);
                            for (int i = 0; i < overlapOuterIds.Count; i++) SafeErase(tr, overlapOuterIds[i]);

                            // A user-picked border is again left in place.
                            if (!aOuterProvided)
                            {
                                for (int i = 0; i < extractedBorderIds.Count; i++) SafeErase(tr, extractedBorderIds[i]);
                            }
                        }
                    }
                    catch { }

                    // The temporary surfaces are erased last and separately; either id may still
                    // be Null if the failure came before its creation.
                    try { SafeErase(tr, tmpVolSurfId); }
                    catch { }

                    try { SafeErase(tr, tmpVolId); }
                    catch { }
                }
            }
        }

        // =========================
        // SPLIT TRIANGLE -> POS/NEG (z=0 cut)
        // =========================
        private static void SplitTriangleToPosNeg(
            Point3d p1, Point3d p2, Point3d p3,
            List<Tri2> posTris,
            List<Tri2> negTris,
            ref int posCount,
            ref int negCount)
        {
            // all >= 0
            if (p1.Z >= -Z0_TOL && p2.Z >= -Z0_TOL && p3.Z >= -Z0_TOL)
            {
                // A triangle with all three vertices within Z0_TOL of zero passes this first test,
                // so a flat triangle goes only to posTris.
                posTris.Add(new Tri2(new Point2d(p1.X, p1.Y), new Point2d(p2.X, p2.Y), new Point2d(p3.X, p3.Y)));
                posCount++;
                return;
            }

            // all <= 0
            if (p1.Z <= Z0_TOL && p2.Z <= Z0_TOL && p3.Z <= Z0_TOL)
            {
                // Reached only when some vertex is below -Z0_TOL; every vertex at or below +Z0_TOL
                // puts the whole triangle on the negative side.
                negTris.Add(new Tri2(new Point2d(p1.X, p1.Y), new Point2d(p2.X, p2.Y), new Point2d(p3.X, p3.Y)));
                negCount++;
                return;
            }

            // split
            Point3d[] pts = new Point3d[] { p1, p2, p3 };
            // Reaching the split means at least one Z is above +Z0_TOL and at least one is below
            // -Z0_TOL.
            List<Point3d> pos = new List<Point3d>();
            List<Point3d> neg = new List<Point3d>();

            foreach (var p in pts)
            {
                // A vertex at exactly zero goes into both lists. This branch is reached only when
                // at least one Z is beyond the tolerance on each side, so with a zero vertex the
                // counts come out 2/2 and the triangle is cut through that vertex below.
                if (p.Z >= 0.0) pos.Add(p);
                if (p.Z <= 0.0) neg.Add(p);
            }
            
            // add safeguard
            if (pos.Count == 0 && neg.Count > 0)
            {
                negTris.Add(new Tri2(new Point2d(p1.X, p1.Y), new Point2d(p2.X, p2.Y), new Point2d(p3.X, p3.Y)));
                negCount++;
                return;
            }

            if (neg.Count == 0 && pos.Count > 0)
            {
                posTris.Add(new Tri2(new Point2d(p1.X, p1.Y), new Point2d(p2.X, p2.Y), new Point2d(p3.X, p3.Y)));
                posCount++;
                return;
            }

            // One vertex above, two below. Example: pA Z=2, nB Z=-1, nC Z=-3 gives pab two thirds
            // of the way from pA to nB and pac 0.4 of the way to nC. The small triangle at pA is
            // positive; the quadrilateral nB, nC, pac, pab is cut along nB-pac into two negative
            // triangles.
            if (pos.Count == 1 && neg.Count == 2)
            {
                Point3d pA = pos[0];
                Point3d nB = neg[0];
                Point3d nC = neg[1];

                Point3d pab = InterpolateZero(pA, nB);
                Point3d pac = InterpolateZero(pA, nC);

                posTris.Add(new Tri2(new Point2d(pA.X, pA.Y), new Point2d(pab.X, pab.Y), new Point2d(pac.X, pac.Y)));
                posCount++;

                negTris.Add(new Tri2(new Point2d(nB.X, nB.Y), new Point2d(nC.X, nC.Y), new Point2d(pac.X, pac.Y)));
                negCount++;
                negTris.Add(new Tri2(new Point2d(nB.X, nB.Y), new Point2d(pac.X, pac.Y), new Point2d(pab.X, pab.Y)));
                negCount++;
            }
            else if (pos.Count == 2 && neg.Count == 1)
            {
                // Mirror of the case above: the corner triangle at the single negative vertex is
                // negative, and the remaining quadrilateral gives two positive triangles.
                Point3d nA = neg[0];
                Point3d pB = pos[0];
                Point3d pC = pos[1];

                Point3d pab = InterpolateZero(nA, pB);
                Point3d pac = InterpolateZero(nA, pC);

                negTris.Add(new Tri2(new Point2d(nA.X, nA.Y), new Point2d(pab.X, pab.Y), new Point2d(pac.X, pac.Y)));
                negCount++;

                posTris.Add(new Tri2(new Point2d(pB.X, pB.Y), new Point2d(pC.X, pC.Y), new Point2d(pac.X, pac.Y)));
                posCount++;
                posTris.Add(new Tri2(new Point2d(pB.X, pB.Y), new Point2d(pac.X, pac.Y), new Point2d(pab.X, pab.Y)));
                posCount++;
            }
            else if (pos.Count == 2 && neg.Count == 2)
            {
                // Exactly one vertex is exactly zero here, since two near-zero vertices would have
                // met an all-one-side test. The cut runs from that vertex to pm on the opposite
                // edge. Example: z0 at (0,0), pP Z=1 at (2,0), nN Z=-1 at (0,2) gives pm = (1,1).
                Point3d z0 = (pos[0].Z == 0.0) ? pos[0] : pos[1];
                Point3d pP = (pos[0].Z == 0.0) ? pos[1] : pos[0];
                Point3d nN = (neg[0].Z == 0.0) ? neg[1] : neg[0];

                Point3d pm = InterpolateZero(pP, nN);

                posTris.Add(new Tri2(new Point2d(z0.X, z0.Y), new Point2d(pP.X, pP.Y), new Point2d(pm.X, pm.Y)));
                posCount++;
                negTris.Add(new Tri2(new Point2d(z0.X, z0.Y), new Point2d(pm.X, pm.Y), new Point2d(nN.X, nN.Y)));
                negCount++;
            }
        }

        private static Point3d InterpolateZero(Point3d a, Point3d b)
        {
            // The zero crossing lies at t = za / (za - zb) along a→b. Example: a at (0,0) with Z=3
            // and b at (4,0) with Z=-1 give t = 0.75, so the point is (3,0).
            double za = a.Z;
            double zb = b.Z;
            double denom = za - zb;

            // Endpoints with practically equal Z have no usable crossing, so a's plan position is
            // returned.
            if (Math.Abs(denom) < 1e-30)
                return new Point3d(a.X, a.Y, 0.0);
            double t = za / (za - zb);

            double x = a.X + t * (b.X - a.X);
            double y = a.Y + t * (b.Y - a.Y);
            // Quantize immediately so split points match neighbor triangles' vertices
            double step = XY_EQ;
            x = Math.Round(x / step) * step;
            y = Math.Round(y / step) * step;

            // Z is always 0 because only X and Y of the cut point are used afterwards.
            return new Point3d(x, y, 0.0);
        }

        // =========================
        // 4) BOUNDARY LOOP BUILD
        // =========================
        private struct QPt : IEquatable<QPt>
        {
            /// <summary>
            /// Integer grid coordinates in units of XY_EQ; nearly equal points get identical keys
            /// and compare exactly in dictionaries.
            /// </summary>
            public long X, Y;
            public QPt(long x, long y) { X = x; Y = y; }
            public bool Equals(QPt o) => X == o.X && Y == o.Y;
            public override bool Equals(object obj) => obj is QPt o && Equals(o);
            public override int GetHashCode()
            {
                unchecked
                {
                    int h = X.GetHashCode();
                    h = (h * 397) ^ Y.GetHashCode();
                    return h;
                }
            }
        }

        private struct EdgeKey : IEquatable<EdgeKey>
        {
            /// <summary>
            /// Undirected edge key: the constructor orders the endpoints by X, then by Y, so (p,q)
            /// and (q,p) give the same key and one count.
            /// </summary>
            public QPt A, B;
            public EdgeKey(QPt a, QPt b)
            {
                if (Compare(a, b) <= 0) { A = a; B = b; }
                else { A = b; B = a; }
            }
            private static int Compare(QPt p, QPt q)
            {
                int c = p.X.CompareTo(q.X);
                if (c != 0) return c;
                return p.Y.CompareTo(q.Y);
            }
            public bool Equals(EdgeKey o) => A.Equals(o.A) && B.Equals(o.B);
            public override bool Equals(object obj) => obj is EdgeKey o && Equals(o);
            public override int GetHashCode()
            {
                unchecked
                {
                    int h = A.GetHashCode();
                    h = (h * 397) ^ B.GetHashCode();
                    return h;
                }
            }
        }

        private struct DEdge : IEquatable<DEdge>
        {
            /// <summary>
            /// Directed edge, used in the walk's used set, which records both directions of every
            /// edge it follows.
            /// </summary>
            public QPt From, To;
            public DEdge(QPt f, QPt t) { From = f; To = t; }
            public bool Equals(DEdge o) => From.Equals(o.From) && To.Equals(o.To);
            public override bool Equals(object obj) => obj is DEdge o && Equals(o);
            public override int GetHashCode()
            {
                unchecked
                {
                    int h = From.GetHashCode();
                    h = (h * 397) ^ To.GetHashCode();
                    return h;
                }
            }
        }

        private struct Tri2
        {
            /// <summary>
            /// Plan-view triangle with no Z; vertex order does not matter because edges are counted
            /// undirected.
            /// </summary>
            public Point2d A, B, C;
            public Tri2(Point2d a, Point2d b, Point2d c) { A = a; B = b; C = c; }
        }

        private static QPt Quantize(Point2d p)
        {
            // Divides by 1e-6 and rounds. Example: (1.0000004, 2.0) becomes (1000000, 2000000);
            // points less than half a step apart on both axes share a key.
            long qx = (long)Math.Round(p.X / XY_EQ);
            long qy = (long)Math.Round(p.Y / XY_EQ);
            return new QPt(qx, qy);
        }

        /// <summary>
        /// Triangle edge counting -> boundary edges (count==1) -> cycle extraction.
        /// Returns list of loops; each loop is List<Point2d>.
        /// </summary>
        private static List<List<Point2d>> BuildBoundaryLoops(List<Tri2> tris)
        {
            // An edge shared by two triangles is interior; an edge used exactly once lies on the
            // outline of the triangle set. An edge used three or more times is treated as interior
            // too.
            var loops = new List<List<Point2d>>();
            if (tris == null || tris.Count == 0) return loops;

            // 1) Edge usage counting
            var edgeCount = new Dictionary<EdgeKey, int>();
            // Keeps the first original point seen for each grid key, so loops are returned in real
            // coordinates rather than snapped ones.
            var nodeRep = new Dictionary<QPt, Point2d>();

            foreach (var t in tris)
            {
                AddEdge(t.A, t.B, edgeCount, nodeRep);
                AddEdge(t.B, t.C, edgeCount, nodeRep);
                AddEdge(t.C, t.A, edgeCount, nodeRep);
            }

            // Example: two triangles forming a square give six edge uses; the shared diagonal
            // counts 2, and the four sides become boundary edges forming one 4-point loop.
            var boundaryEdges = edgeCount
                .Where(kv => kv.Value == 1)
                .Select(kv => kv.Key)
                .ToList();

            if (boundaryEdges.Count == 0)
                return loops;

            // 2) Build directed adjacency from boundary edges
            var adj = new Dictionary<QPt, List<QPt>>();
            // Each boundary edge is stored in both directions; a vertex where two outlines touch
            // ends up with four neighbours.
            foreach (var e in boundaryEdges)
            {
                AddDirected(e.A, e.B, adj);
                AddDirected(e.B, e.A, adj);
            }

            // 3) Extract cycles
            var used = new HashSet<DEdge>();

            // Trying every boundary edge from both ends ensures each closed outline is reached;
            // the used set skips edges already taken.
            foreach (var e in boundaryEdges)
            {
                StartCycleIfPossible(e.A, e.B, adj, used, nodeRep, loops);
                StartCycleIfPossible(e.B, e.A, adj, used, nodeRep, loops);
            }

            // 4) Clean loops
            loops = loops
                .Select(CleanConsecutiveDup2D)
                .Where(l => l != null && l.Count >= 3 && Math.Abs(PolygonArea(l)) >= MIN_LOOP_AREA)
                .ToList();

            return loops;
        }

        /// <summary>
        /// Records only the first point seen for a key; later points that snap to the same key are
        /// ignored.
        /// </summary>
        private static void AddNodeRep(Point2d p, Dictionary<QPt, Point2d> nodeRep)
        {
            QPt q = Quantize(p);
            if (!nodeRep.ContainsKey(q)) nodeRep[q] = p;
        }

        private static void AddEdge(Point2d p1, Point2d p2, Dictionary<EdgeKey, int> edgeCount, Dictionary<QPt, Point2d> nodeRep)
        {
            QPt q1 = Quantize(p1);
            QPt q2 = Quantize(p2);
            // An edge whose endpoints snap to one grid point, such as a sliver from the split, is
            // not counted at all.
            if (q1.Equals(q2)) return;

            EdgeKey ek = new EdgeKey(q1, q2); //öncelikle ikisini bir anahtar içinde topla


            if (!edgeCount.TryGetValue(ek, out int c)) c = 0; //sonra değerine bak
            edgeCount[ek] = c + 1;//kenarlara bakarak count değerini doldur

            // Both endpoints of every counted edge get a representative, so every boundary vertex
            // has one.
            AddNodeRep(p1, nodeRep);
            AddNodeRep(p2, nodeRep);
        }

        /// <summary>
        /// Appends v to u's neighbour list and creates the list on first use; duplicates are not
        /// removed.
        /// </summary>
        private static void AddDirected(QPt u, QPt v, Dictionary<QPt, List<QPt>> adj)
        {
            if (!adj.TryGetValue(u, out List<QPt> lst))
            {
                lst = new List<QPt>();
                adj[u] = lst;
            }
            lst.Add(v);
        }

        private static void StartCycleIfPossible(
            QPt start, QPt next0,
            Dictionary<QPt, List<QPt>> adj,
            HashSet<DEdge> used,
            Dictionary<QPt, Point2d> nodeRep,
            List<List<Point2d>> loops)
        {
            // Every boundary edge is tried in both directions. The used set holds both directions
            // of every walked edge, so each boundary edge goes into at most one cycle and a loop
            // is not extracted twice.
            if (used.Contains(new DEdge(start, next0))) return;

            // cyc holds grid keys; start is added first and again when the walk closes, so a
            // closed triangle gives four entries.
            List<QPt> cyc = new List<QPt>();
            QPt cur = start;
            QPt next = next0;

            cyc.Add(start);
            used.Add(new DEdge(start, next0));
            used.Add(new DEdge(next0, start));

            // Caps the walk at 200000 steps; a walk that hits the cap is open and gets discarded
            // below.
            int guard = 0;
            while (guard++ < 200000)
            {
                cyc.Add(next);
                if (next.Equals(start))
                {
                    // closed
                    break;
                }

                // A vertex with no neighbours ends the walk as an open chain.
                if (!adj.TryGetValue(next, out List<QPt> nexts) || nexts.Count == 0)
                {
                    // dead end
                    break;
                }

                QPt? chosen = null;
                for (int i = 0; i < nexts.Count; i++)
                {
                    QPt cand = nexts[i];
                    // The walk takes any unused edge except the one it just came along.
                    if (cand.Equals(cur)) continue; // backtrack
                    if (used.Contains(new DEdge(next, cand))) continue;
                    chosen = cand;
                    break;
                }

                // The second pass drops the rule against returning to cur and takes the first edge
                // not yet used.
                if (chosen == null)
                {
                    // accept backtrack if necessary
                    for (int i = 0; i < nexts.Count; i++)
                    {
                        QPt cand = nexts[i];
                        if (used.Contains(new DEdge(next, cand))) continue;
                        chosen = cand;
                        break;
                    }
                }

                // With no unused edge left the walk stops; unless it already closed, the check
                // below drops it.
                if (chosen == null) break;

                used.Add(new DEdge(next, chosen.Value));
                used.Add(new DEdge(chosen.Value, next));
                cur = next;
                next = chosen.Value;
            }

            // Only walks that came back to start with at least three distinct vertices become
            // loops; an open walk is dropped, but its edges stay marked as used.
            if (cyc.Count >= 4 && cyc[0].Equals(cyc[cyc.Count - 1]))
            {
                // The repeated closing point is removed because the polyline's Closed flag
                // supplies the last segment.
                cyc.RemoveAt(cyc.Count - 1);

                List<Point2d> pts = new List<Point2d>(cyc.Count);
                for (int i = 0; i < cyc.Count; i++)
                {
                    QPt q = cyc[i];
                    // Maps each grid key back to the first original coordinate recorded for it.
                    if (nodeRep.TryGetValue(q, out Point2d rep)) pts.Add(rep);
                    else pts.Add(new Point2d(q.X * XY_EQ, q.Y * XY_EQ));
                }

                if (pts.Count >= 3) loops.Add(pts);
            }
        }

        // =========================
        // 5) POLYGON UTILS
        // =========================
        private static List<Point2d> CleanConsecutiveDup2D(List<Point2d> pts)
        {
            // Null comes back unchanged. A point is dropped when it lies within XY_EQ on both axes
            // of the last point kept; the last and first points are not compared with each other.
            if (pts == null) return pts;
            var outp = new List<Point2d>(pts.Count);

            for (int i = 0; i < pts.Count; i++)
            {
                if (outp.Count == 0)
                {
                    outp.Add(pts[i]);
                    continue;
                }

                Point2d a = outp[outp.Count - 1];
                Point2d b = pts[i];

                if (Math.Abs(a.X - b.X) < XY_EQ && Math.Abs(a.Y - b.Y) < XY_EQ)
                    continue;

                outp.Add(b);
            }

            return outp;
        }

        /// <summary>
        /// Shoelace formula: the result is positive for counterclockwise order. Example:
        /// (0,0),(1,0),(1,1),(0,1) sums to 2, giving area 1.
        /// </summary>
        private static double PolygonArea(List<Point2d> pts)
        {
            if (pts == null || pts.Count < 3) return 0.0;

            double sum = 0.0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                Point2d p1 = pts[i];
                Point2d p2 = pts[(i + 1) % n];
                sum += (p1.X * p2.Y - p2.X * p1.Y);
            }
            return 0.5 * sum;
        }

        /// <summary>
        /// Builds a closed lightweight polyline at elevation 0 with straight segments (bulge 0);
        /// Closed adds the segment from the last vertex back to the first.
        /// </summary>
        private static Polyline PointsToPolyline(List<Point2d> pts)
        {
            Polyline pl = new Polyline();
            pl.SetDatabaseDefaults();
            pl.Elevation = 0.0;
            pl.Normal = Vector3d.ZAxis;

            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);

            pl.Closed = true;
            return pl;
        }

        /// <summary>
        /// Uses the polygon area-centroid formula on the vertices only, ignoring bulges. Example:
        /// square (0,0),(2,0),(2,2),(0,2) gives a = 4 after halving, with cx and cy sums of 24
        /// each, so the centroid is (1,1).
        /// </summary>
        private static bool TryGetPolylineCentroid(Transaction tr, ObjectId plId, out Point2d c)
        {
            c = new Point2d(0, 0);
            Polyline pl = tr.GetObject(plId, OpenMode.ForRead, false) as Polyline;
            if (pl == null || !pl.Closed || pl.NumberOfVertices < 3) return false;

            double a = 0.0, cx = 0.0, cy = 0.0;
            int n = pl.NumberOfVertices;

            for (int i = 0; i < n; i++)
            {
                Point2d p1 = pl.GetPoint2dAt(i);
                Point2d p2 = pl.GetPoint2dAt((i + 1) % n);

                double cross = (p1.X * p2.Y - p2.X * p1.Y);
                a += cross;
                cx += (p1.X + p2.X) * cross;
                cy += (p1.Y + p2.Y) * cross;
            }

            // A degenerate polygon returns false and leaves c at (0,0).
            if (Math.Abs(a) < 1e-30) return false;

            a *= 0.5;
            cx = cx / (6.0 * a);
            cy = cy / (6.0 * a);

            c = new Point2d(cx, cy);
            return true;
        }

        /// <summary>
        /// Returns false for an empty list; the first container that holds the point ends the
        /// search.
        /// </summary>
        private static bool IsInsideAnyPolyline(Point2d p, List<Polyline> polys)
        {
            for (int i = 0; i < polys.Count; i++)
            {
                if (PointInPolylineRayCast(p, polys[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Even-odd ray cast towards +X: each edge that crosses the horizontal line through p to
        /// the right of p flips the result. A point lying exactly on an edge may land on either
        /// side.
        /// </summary>
        private static bool PointInPolylineRayCast(Point2d p, Polyline pl)
        {
            if (pl == null || !pl.Closed) return false;

            bool inside = false;
            int n = pl.NumberOfVertices;

            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Point2d pi = pl.GetPoint2dAt(i);
                Point2d pj = pl.GetPoint2dAt(j);

                bool intersect = ((pi.Y > p.Y) != (pj.Y > p.Y)) &&
                                 (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / ((pj.Y - pi.Y) == 0 ? 1e-30 : (pj.Y - pi.Y)) + pi.X);

                if (intersect) inside = !inside;
            }

            return inside;
        }

        // =========================
        // EXTRACT A OUTER BORDER (Closed)
        // =========================
        private static ObjectId ExtractLargestOuterBorderPolylineId_IfPossible(Transaction tr, TinSurface surf, out List<ObjectId> createdIds)
        {
            // createdIds is set before any exit, so the caller always gets a list, which is empty
            // on early returns.
            createdIds = new List<ObjectId>();
            if (surf == null) return ObjectId.Null;

            try
            {
                // Find ExtractBorder(SurfaceExtractionSettingsType)
                System.Reflection.Assembly asm = typeof(TinSurface).Assembly;
                Type settingsType = asm.GetType("Autodesk.Civil.SurfaceExtractionSettingsType", false);
                if (settingsType == null || !settingsType.IsEnum) return ObjectId.Null;

                object settingPlan = Enum.Parse(settingsType, "Plan", true);

                MethodInfo mi = surf.GetType().GetMethod(
                    "ExtractBorder",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { settingsType },
                    null);

                if (mi == null) return ObjectId.Null;

                // ExtractBorder is called with the Plan setting, and the returned
                // ObjectIdCollection lists the entities it produced.
                object res = mi.Invoke(surf, new object[] { settingPlan });
                ObjectIdCollection ids = res as ObjectIdCollection;
                if (ids == null || ids.Count == 0) return ObjectId.Null;

                // Pick largest-area closed polyline
                ObjectId best = ObjectId.Null;
                double bestA = -1;

                for (int i = 0; i < ids.Count; i++)
                {
                    ObjectId id = ids[i];
                    // Every returned id is recorded, including ones not chosen, so Run can erase
                    // all of them.
                    createdIds.Add(id);

                    Polyline pl = tr.GetObject(id, OpenMode.ForRead, false) as Polyline;
                    if (pl == null || !pl.Closed) continue;

                    // The absolute area is used because vertex order can be clockwise; on equal
                    // areas the first polyline is kept.
                    double a = Math.Abs(PolylineArea(pl));
                    if (a > bestA)
                    {
                        bestA = a;
                        best = id;
                    }
                }

                return best;
            }
            catch
            {
                // Ids recorded before the exception remain in createdIds.
                return ObjectId.Null;
            }
        }

        private static double PolylineArea(Polyline pl)
        {
            // Same shoelace sum as PolygonArea, read from the polyline's vertices; bulges are
            // ignored.
            int n = pl.NumberOfVertices;
            if (n < 3) return 0.0;

            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                Point2d p1 = pl.GetPoint2dAt(i);
                Point2d p2 = pl.GetPoint2dAt((i + 1) % n);
                sum += (p1.X * p2.Y - p2.X * p1.Y);
            }
            return 0.5 * sum;
        }

        // =========================
        // SELECTION
        // =========================
        private static ObjectId AskTinSurface(Editor ed, string msg)
        {
            // The true argument requests an exact class match, so only objects of exactly the
            // TinSurface class are accepted; any status other than OK gives Null.
            PromptEntityOptions opt = new PromptEntityOptions(msg);
            opt.SetRejectMessage("\nSadece TinSurface seçebilirsiniz.");
            opt.AddAllowedClass(typeof(TinSurface), true);

            PromptEntityResult res = ed.GetEntity(opt);
            return (res.Status == PromptStatus.OK) ? res.ObjectId : ObjectId.Null;
        }

        private static string AskMode(Editor ed)
        {
            // AllowNone makes a bare Enter return status None, which the check below maps to MAX.
            PromptKeywordOptions opt = new PromptKeywordOptions(
                "\nMerge modu seçin [MAX/MIN] <MAX>: ");
            opt.Keywords.Add("MAX");
            opt.Keywords.Add("MIN");
            opt.AllowNone = true;

            PromptResult res = ed.GetKeywords(opt);
            if (res.Status != PromptStatus.OK) return "MAX";

            // The keyword result is compared case-insensitively; anything other than MIN becomes
            // MAX.
            return string.Equals(res.StringResult, "MIN", StringComparison.OrdinalIgnoreCase) ? "MIN" : "MAX";
        }

        private static ObjectId AskClosedPolyline(Editor ed, string msg)
        {
            // Closedness is not checked at selection; Run closes the picked polyline itself.
            PromptEntityOptions opt = new PromptEntityOptions(msg);
            opt.SetRejectMessage("\nSadece kapalı Polyline seçin.");
            opt.AddAllowedClass(typeof(Polyline), true);

            PromptEntityResult res = ed.GetEntity(opt);
            if (res.Status != PromptStatus.OK) return ObjectId.Null;

            return res.ObjectId;
        }

        // =========================
        // DRAW HELPERS
        // =========================
        private static void EnsureLayer(Transaction tr, Database db, string name)
        {
            // The table is opened for read and upgraded only when the layer must be added; the new
            // layer gets default properties.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(name)) return;

            lt.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord { Name = name };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }

        private static ObjectId AppendToModelSpace(Transaction tr, Database db, Autodesk.AutoCAD.DatabaseServices.Entity ent)
        {
            // Appends to model space; AddNewlyCreatedDBObject makes the new entity part of the
            // transaction, so it is kept or dropped with it.
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite);

            ObjectId id = ms.AppendEntity(ent);
            tr.AddNewlyCreatedDBObject(ent, true);
            return id;
        }

        private static void SafeErase(Transaction tr, ObjectId id)
        {
            // Null ids are ignored, and an object that is already erased is not erased again.
            if (id.IsNull) return;
            DBObject obj = tr.GetObject(id, OpenMode.ForWrite, false);
            if (obj != null && !obj.IsErased) obj.Erase();
        }

        // =========================
        // SAMPLE UTILS
        // =========================
        private static bool TrySample(TinSurface s, double x, double y, out double z)
        {
            // z starts as NaN; a NaN result or any exception from FindElevationAtXY, such as for a
            // point outside the surface, counts as no sample.
            z = double.NaN;
            try
            {
                z = s.FindElevationAtXY(x, y);
                return !double.IsNaN(z);
            }
            catch
            {
                return false;
            }
        }
    }
}
