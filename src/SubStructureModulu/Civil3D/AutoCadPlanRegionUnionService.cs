/*
 * Unites closed plan footprints into outline loops by way of AutoCAD regions. Each footprint
 * boundary becomes a closed polyline and then a Region. Each new region is united into the first
 * kept region that accepts the union, or else kept on its own, and the kept regions are then
 * re-united pairwise until no union succeeds. The final regions are exploded into edge segments,
 * which are chained end to end into point loops, and tiny or degenerate loops are dropped. Every
 * region still in the list is disposed at the end; an exception adds a warning and yields an empty
 * list.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Geometry;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    public sealed class AutoCadPlanRegionUnionService
    {
        public List<List<InfraPoint3>> Union(IList<FormationFootprint> footprints, double tolerance, List<string> warnings)
        {
            List<Region> regions = new List<Region>();
            double tol = Math.Max(1e-7, tolerance);
            try
            {
                if (footprints != null)
                foreach (FormationFootprint f in footprints)
                {
                    // The three-point check counts raw points; CreateRegion checks again after
                    // near-duplicates are removed and returns null if fewer than three remain.
                    if (f == null || f.Boundary == null || f.Boundary.Count < 3) continue;
                    Region candidate = CreateRegion(f.Boundary, tol);
                    if (candidate == null) continue;
                    bool merged = false;
                    // Each kept region is tried in order; an exception from a union is swallowed
                    // and the next region is tried.
                    for (int i = 0; i < regions.Count; i++)
                    {
                        try
                        {
                            regions[i].BooleanOperation(BooleanOperationType.BoolUnite, candidate);
                            candidate.Dispose();
                            candidate = null;
                            merged = true;
                            break;
                        }
                        catch { }
                    }
                    if (!merged && candidate != null) regions.Add(candidate);
                    // A region that just grew may now unite with other kept regions, so the list
                    // is re-merged at once.
                    if (merged) MergeRegionsUntilStable(regions);
                }
                MergeRegionsUntilStable(regions);
                List<List<InfraPoint3>> loops = new List<List<InfraPoint3>>();
                foreach (Region region in regions)
                foreach (List<InfraPoint3> loop in ExtractLoops(region, tol))
                {
                    List<InfraPoint3> clean = FormationGeometryService.RemoveNearDuplicates(loop, tol);
                    // Loops need three points and a signed area above tol squared in magnitude;
                    // with tol 0.001, loops of area 1e-6 or less are dropped.
                    if (clean.Count >= 3 && Math.Abs(FormationGeometryService.SignedArea(clean)) > tol * tol) loops.Add(clean);
                }
                return loops;
            }
            catch (Exception ex) { if (warnings != null) warnings.Add("Formation plan union işlemi tamamlanamadı: " + ex.Message); return new List<List<InfraPoint3>>(); }
            finally { foreach (Region region in regions) try { region?.Dispose(); } catch { } }
        }

        /// <summary>
        /// Builds a closed polyline from X and Y only, with zero bulge and width, and converts it
        /// to a region. Only the first created object is kept and any extras are disposed. The
        /// polyline is disposed on exit. Returns null for fewer than three distinct points or when
        /// no region is produced.
        /// </summary>
        private static Region CreateRegion(IList<InfraPoint3> pts, double tolerance)
        {
            List<InfraPoint3> clean = FormationGeometryService.RemoveNearDuplicates(pts, tolerance);
            if (clean.Count < 3) return null;
            using (Polyline pl = new Polyline())
            {
                for (int i = 0; i < clean.Count; i++) pl.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(clean[i].X, clean[i].Y), 0, 0, 0);
                pl.Closed = true;
                DBObjectCollection curves = new DBObjectCollection(); curves.Add(pl);
                DBObjectCollection result = Region.CreateFromCurves(curves);
                if (result == null || result.Count == 0) return null;
                Region r = result[0] as Region;
                for (int i = 1; i < result.Count; i++) { DBObject extra = result[i]; if (extra != null) extra.Dispose(); }
                return r;
            }
        }

        /// <summary>
        /// Scans pairs i &lt; j. The first union that succeeds absorbs region j into region i; j is
        /// then disposed and removed, and the scan restarts from the start. It stops after a full
        /// scan with no success, or after 100 passes.
        /// </summary>
        private static void MergeRegionsUntilStable(List<Region> regions)
        {
            if (regions == null || regions.Count < 2) return;
            bool combined = true; int guard = 0;
            while (combined && guard++ < 100)
            {
                combined = false;
                for (int i = 0; i < regions.Count && !combined; i++)
                    for (int j = i + 1; j < regions.Count; j++)
                    {
                        try { regions[i].BooleanOperation(BooleanOperationType.BoolUnite, regions[j]); regions[j].Dispose(); regions.RemoveAt(j); combined = true; break; }
                        catch { }
                    }
            }
        }

        /// <summary>
        /// Reduces each edge to its start and end points, so an arc edge becomes its chord.
        /// Segments are then chained greedily into loops. Every exploded object is disposed at the
        /// end, but the region passed in is not.
        /// </summary>
        private static List<List<InfraPoint3>> ExtractLoops(Region region, double tolerance)
        {
            DBObjectCollection exploded = new DBObjectCollection(); region.Explode(exploded);
            List<Segment> segments = new List<Segment>();
            try
            {
                // Count is read on each pass, so pieces appended to the collection by exploding a
                // sub-region are also visited.
                for (int k = 0; k < exploded.Count; k++)
                {
                    DBObject obj = exploded[k];
                    // Sub-regions of a composite region are exploded further into their edges.
                    Region sub = obj as Region; if (sub != null) { sub.Explode(exploded); continue; }
                    Curve c = obj as Curve; if (c == null) continue;
                    // A curve whose endpoints cannot be read is skipped. Z is set to 0 on both
                    // ends.
                    try { Autodesk.AutoCAD.Geometry.Point3d a = c.StartPoint, b = c.EndPoint; segments.Add(new Segment(new InfraPoint3(a.X,a.Y,0), new InfraPoint3(b.X,b.Y,0))); }
                    catch { }
                }
                List<List<InfraPoint3>> loops = new List<List<InfraPoint3>>();
                double tol = Math.Max(1e-7, tolerance);
                // Each loop starts from the first remaining segment. It then repeatedly takes the
                // remaining segment with the endpoint nearest the current end, in either
                // direction.
                while (segments.Count > 0)
                {
                    Segment first = segments[0]; segments.RemoveAt(0);
                    List<InfraPoint3> loop = new List<InfraPoint3> { first.A, first.B };
                    InfraPoint3 current = first.B; int guard = 0;
                    while (segments.Count > 0 && guard++ < 100000)
                    {
                        int best = -1; bool reverse = false; double bestDistance = double.MaxValue;
                        for (int i = 0; i < segments.Count; i++)
                        {
                            double da = current.Distance2DTo(segments[i].A); if (da < bestDistance) { bestDistance=da; best=i; reverse=false; }
                            double db = current.Distance2DTo(segments[i].B); if (db < bestDistance) { bestDistance=db; best=i; reverse=true; }
                        }
                        // The chain stops when the nearest gap exceeds 20 times tol; with tol
                        // 0.001, gaps above 0.02 end the loop.
                        if (best < 0 || bestDistance > tol * 20) break;
                        Segment next = segments[best]; segments.RemoveAt(best);
                        InfraPoint3 appended = reverse ? next.A : next.B;
                        current = appended;
                        // Reaching the loop's first point closes the loop, and that point is not
                        // appended a second time.
                        if (current.Distance2DTo(loop[0]) <= tol * 20) break;
                        loop.Add(current);
                    }
                    // Chains with fewer than three points are discarded, and their segments have
                    // already been removed.
                    if (loop.Count >= 3) loops.Add(loop);
                }
                return loops;
            }
            finally { foreach (DBObject obj in exploded) try { obj?.Dispose(); } catch { } }
        }
        private struct Segment { public InfraPoint3 A, B; public Segment(InfraPoint3 a, InfraPoint3 b) { A=a; B=b; } }
    }
}
