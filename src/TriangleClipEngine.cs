/*
 * Clips each triangle of a Civil 3D TIN surface against the filled area of a hatch, keeping either
 * the part inside or the part outside, and draws the kept pieces as 3D faces in model space. The
 * hatch is first flattened into polygon loops and boundary segments. Each surface triangle is then
 * cut in plan: triangle edges and hatch edges are split where they cross, the wanted pieces form a
 * planar graph, and closed faces are traced by walking angle-sorted edges. Each face is
 * ear-clipped into triangles, which get their heights back from the source triangle's plane.
 * Inside and outside are decided by even-odd parity over the hatch loops, and graph vertices are
 * matched by a key rounded to a 1e-6 grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
namespace _valmeTia
{
    public static class TriangleClipEngine
    {
        /// <summary>
        /// Distance and sign tolerance shared by all tests in this class: points closer than this
        /// are treated as one, and cross products within it count as zero.
        /// </summary>
        private const double Eps = 1e-8;
        /// <summary>
        /// Interactive entry point. It asks for a hatch, a TIN surface and the keyword Inside or
        /// Outside (Inside is the default), runs the clip, and appends one face per kept triangle.
        /// Cancelling any prompt returns before a transaction is opened.
        /// </summary>
        public static void DemoCommand()
        {
            Document doc = Core .Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            try
            {
                PromptEntityOptions hatchPeo = new PromptEntityOptions("\nHatch seç:");
                hatchPeo.SetRejectMessage("\nNesne Hatch olmalı.");
                hatchPeo.AddAllowedClass(typeof(Hatch), true);
                PromptEntityResult hatchRes = ed.GetEntity(hatchPeo);
                if (hatchRes.Status != PromptStatus.OK) return;
                PromptEntityOptions tinPeo = new PromptEntityOptions("\nTIN Surface seç:");
                tinPeo.SetRejectMessage("\nNesne TinSurface olmalı.");
                tinPeo.AddAllowedClass(typeof(TinSurface), true);
                PromptEntityResult tinRes = ed.GetEntity(tinPeo);
                if (tinRes.Status != PromptStatus.OK) return;
                PromptKeywordOptions pko = new PromptKeywordOptions("\nİçi mi dışı mı alınsın? [Inside/Outside] ");
                pko.Keywords.Add("Inside");
                pko.Keywords.Add("Outside");
                pko.Keywords.Default = "Inside";
                PromptResult keyRes = ed.GetKeywords(pko);
                if (keyRes.Status != PromptStatus.OK) return;
                // The keyword compare ignores case, and any result other than Inside means
                // Outside.
                bool keepInside = string.Equals(keyRes.StringResult, "Inside", StringComparison.OrdinalIgnoreCase);
                // Both source objects are opened read-only. The only writes are the new layer and
                // the new faces in model space, and they are kept only if Commit is reached.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Hatch hatch = (Hatch)tr.GetObject(hatchRes.ObjectId, OpenMode.ForRead);
                    TinSurface surface = (TinSurface)tr.GetObject(tinRes.ObjectId, OpenMode.ForRead);
                    ClipResult res = ClipTinSurfaceByHatch(tr, db, surface, hatch, keepInside);
                    EnsureLayer(tr, db, "1E1_TRI_CLIP", 3);
                    ObjectId msId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(msId, OpenMode.ForWrite);
                    foreach (ClippedFace cf in res.Faces)
                    {
                        // A Face has four corners, so the third point is repeated to make a
                        // triangle. The four flags make every edge visible.
                        Face f = new Face(cf.A, cf.B, cf.C, cf.C, true, true, true, true);
                        f.Layer = "1E1_TRI_CLIP";
                        ms.AppendEntity(f);
                        tr.AddNewlyCreatedDBObject(f, true);
                    }
                    ed.WriteMessage($"\n[TRI_CLIP] SourceTriangles={res.SourceTriangleCount}  OutputFaces={res.KeptFaceCount}");
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // An exception reaches here before Commit, so the transaction is disposed without
                // committing and nothing created in it is kept.
                ed.WriteMessage("\n[TRI_CLIP][ERR] " + ex.Message);
            }
        }
        /// <summary>
        /// Runs ClipSingleTriangle on every surface triangle independently and collects all output
        /// faces. SourceTriangleCount counts every triangle read, including those skipped.
        /// </summary>
        public static ClipResult ClipTinSurfaceByHatch(Transaction tr, Database db, TinSurface surface, Hatch hatch, bool keepInside)
        {
            ClipResult result = new ClipResult();
            HatchMask mask = HatchMask.BuildFromHatch(hatch);
            foreach (TinSurfaceTriangle tri in surface.Triangles)
            {
                result.SourceTriangleCount++;
                Point3d a3 = tri.Vertex1.Location;
                Point3d b3 = tri.Vertex2.Location;
                Point3d c3 = tri.Vertex3.Location;
                // Triangles whose plan area is below 1e-12, such as vertical or collapsed ones,
                // are skipped because they have no area to clip in XY.
                if (TriangleArea2D(a3, b3, c3) < 1e-12)
                    continue;
                List<ClippedFace> faces = ClipSingleTriangle(mask, a3, b3, c3, keepInside);
                if (faces.Count == 0)
                    continue;
                result.Faces.AddRange(faces);
            }
            return result;
        }
        /// <summary>
        /// Builds the wanted part of one triangle in plan and returns it as 3D triangles on the
        /// triangle's plane. Heights are dropped for all 2D work and restored by
        /// LiftToTrianglePlane at the end. The result is empty when nothing of the triangle lies on
        /// the wanted side.
        /// </summary>
        private static List<ClippedFace> ClipSingleTriangle(HatchMask mask, Point3d a3, Point3d b3, Point3d c3, bool keepInside)
        {
            List<ClippedFace> result = new List<ClippedFace>();
            Pt2 a = new Pt2(a3.X, a3.Y);
            Pt2 b = new Pt2(b3.X, b3.Y);
            Pt2 c = new Pt2(c3.X, c3.Y);
            List<Seg2> tri = new List<Seg2>
            {
                new Seg2(a,b),
                new Seg2(b,c),
                new Seg2(c,a)
            };
            // Collects every segment that may bound a wanted region: triangle-edge pieces on the
            // wanted side, hatch-boundary pieces inside the triangle, and bridges to loops that
            // lie wholly inside.
            List<Seg2> keptSegments = new List<Seg2>();
            foreach (Seg2 es in tri)
            {
                // Cut points along this triangle edge start with its two ends. Crossings with the
                // hatch boundary are added, and near-coincident points are merged by AddUnique.
                List<Pt2> cuts = new List<Pt2> { es.A, es.B };
                foreach (Seg2 hs in mask.AllSegments)
                {
                    if (!BBoxOverlap(es.MinX, es.MinY, es.MaxX, es.MaxY, hs.MinX, hs.MinY, hs.MaxX, hs.MaxY)) continue;
                    Pt2 ip;
                    if (TrySegmentIntersection(es.A, es.B, hs.A, hs.B, out ip, includeEnds: true))
                        AddUnique(cuts, ip);
                }
                // After sorting by position along the edge, consecutive cut points bound
                // sub-pieces that lie wholly inside or wholly outside the hatch. Testing each
                // midpoint therefore classifies the whole piece.
                SortAlongSegment(es.A, es.B, cuts);
                for (int i = 0; i < cuts.Count - 1; i++)
                {
                    Pt2 p1 = cuts[i];
                    Pt2 p2 = cuts[i + 1];
                    if (p1.DistanceTo(p2) < Eps) continue;
                    Pt2 mid = Mid(p1, p2);
                    bool inHatch = mask.IsFilled(mid);
                    bool wanted = keepInside ? inHatch : !inHatch;
                    if (wanted)
                        keptSegments.Add(new Seg2(p1, p2));
                }
            }
            // Hatch edges inside the triangle are kept whatever the side, since they separate
            // inside from outside. The side test comes later, on whole faces.
            foreach (Seg2 hs in mask.AllSegments)
            {
                if (!BBoxOverlapTriangle(hs, a, b, c)) continue;
                List<Seg2> inside = ClipSegmentToTriangle(hs.A, hs.B, a, b, c);
                foreach (Seg2 s in inside)
                {
                    if (s.A.DistanceTo(s.B) < Eps) continue;
                    keptSegments.Add(s);
                }
            }
            // A hatch loop lying wholly inside the triangle is joined to corner a, so the face
            // around it is walked as one region with the loop as its hole.
            foreach (List<Pt2> loop in mask.Loops)
                if (loop.All(p => PointInTriangle(p, a, b, c)))
                    keptSegments.Add(new Seg2(loop[0], a));
            // Splitting makes every crossing a shared endpoint, which Polygonize needs to trace
            // faces. Each empty stage means there is nothing to output.
            if (keptSegments.Count == 0) return result;
            List<Seg2> splitSegs = SplitAllSegments(keptSegments);
            if (splitSegs.Count == 0) return result;
            List<List<Pt2>> polys = Polygonize(splitSegs);
            if (polys.Count == 0) return result;
            foreach (List<Pt2> poly in polys)
            {
                // Faces with fewer than three points or near-zero signed area cannot be
                // triangulated and are dropped.
                if (poly.Count < 3) continue;
                double area = PolygonArea(poly);
                if (Math.Abs(area) < 1e-12)
                    continue;
                // The test point is the centroid of one triangle of the face, which lies inside
                // the face even when the face is concave.
                List<Pt2[]> tris = TriangulatePolygon(poly);
                if (tris.Count == 0)
                    continue;
                Pt2 cpt = new Pt2((tris[0][0].X + tris[0][1].X + tris[0][2].X) / 3.0,
                                  (tris[0][0].Y + tris[0][1].Y + tris[0][2].Y) / 3.0);
                // Faces traced outside the triangle, which the bridge segment can produce, are
                // rejected by testing the representative point against the triangle.
                bool insideTri = PointInTriangle(cpt, a, b, c);
                if (!insideTri)
                    continue;
                // The face is kept or dropped as a whole, based on the hatch parity at its
                // representative point.
                bool faceInHatch = mask.IsFilled(cpt);
                bool polyWanted = keepInside ? faceInHatch : !faceInHatch;
                if (!polyWanted)
                    continue;
                foreach (Pt2[] t in tris)
                {
                    // Each triangle corner gets its height by barycentric interpolation on the
                    // source triangle. For a corner at a source vertex this gives back that
                    // vertex's own Z.
                    Point3d p1 = LiftToTrianglePlane(t[0], a3, b3, c3);
                    Point3d p2 = LiftToTrianglePlane(t[1], a3, b3, c3);
                    Point3d p3 = LiftToTrianglePlane(t[2], a3, b3, c3);
                    if (TriangleArea2D(p1, p2, p3) < 1e-12)
                        continue;
                    result.Add(new ClippedFace(p1, p2, p3));
                }
            }
            return result;
        }
        /// <summary>
        /// Traces the closed faces of the planar segment graph. Each segment becomes two directed
        /// edges, outgoing edges at each vertex are sorted by angle, and WalkFace follows them so
        /// each bounded face comes back counter-clockwise with positive area. Results are
        /// normalised and deduplicated by key.
        /// </summary>
        private static List<List<Pt2>> Polygonize(List<Seg2> segs)
        {
            List<DirectedEdge> edges = new List<DirectedEdge>();
            Dictionary<string, List<int>> outgoing = new Dictionary<string, List<int>>();
            List<List<Pt2>> polys = new List<List<Pt2>>();
            foreach (Seg2 s in segs)
            {
                if (s.A.DistanceTo(s.B) < Eps) continue;
                AddEdge(s.A, s.B);
                AddEdge(s.B, s.A);
            }
            // Ascending Atan2 angle puts each vertex's outgoing edges in counter-clockwise order,
            // starting just above -π. WalkFace depends on this order to choose the next turn.
            foreach (var kv in outgoing)
                kv.Value.Sort((i, j) => edges[i].Angle.CompareTo(edges[j].Angle));
            int edgeCount = edges.Count;
            // The Used flags set by WalkFace are shared here, so every directed edge starts at
            // most one walk and edges used by earlier walks are not traced again.
            for (int i = 0; i < edgeCount; i++)
            {
                if (edges[i].Used)
                    continue;
                List<Pt2> face = WalkFace(i, edges, outgoing);
                if (face == null || face.Count < 3) continue;
                double area = PolygonArea(face);
                // Drops zero-area walks, such as a dangling segment traced out and back, and the
                // clockwise walk around the outside of each piece of the graph.
                if (area < 1e-12) continue;
                polys.Add(NormalizePolygon(face));
            }
            // A region that comes back from more than one walk is kept once. The normalised key,
            // counter-clockwise and starting at the lowest-left vertex, removes these duplicates.
            List<List<Pt2>> unique = new List<List<Pt2>>();
            HashSet<string> keys = new HashSet<string>();
            foreach (List<Pt2> p in polys)
            {
                string key = PolygonKey(p);
                if (keys.Add(key))
                    unique.Add(p);
            }
            return unique;
            // Records one directed edge and indexes it under its start vertex key. Points within
            // the 1e-6 rounding of Key share a vertex, so nearly equal endpoints join the graph.
            void AddEdge(Pt2 from, Pt2 to)
            {
                DirectedEdge e = new DirectedEdge
                {
                    From = from,
                    To = to,
                    FromKey = Key(from),
                    ToKey = Key(to),
                    Angle = Math.Atan2(to.Y - from.Y, to.X - from.X),
                    Used = false
                };
                int idx = edges.Count;
                edges.Add(e);
                if (!outgoing.TryGetValue(e.FromKey, out List<int> list))
                {
                    list = new List<int>();
                    outgoing[e.FromKey] = list;
                }
                list.Add(idx);
            }
        }
        /// <summary>
        /// Traces one face starting with the given edge and marks each edge it uses. At each vertex
        /// it takes the outgoing edge just before the reverse edge in the sorted list, which keeps
        /// the face on the left of each edge. Returns null when a vertex has no outgoing edges.
        /// </summary>
        private static List<Pt2> WalkFace(
            int startEdgeIdx,
            List<DirectedEdge> edges,
            Dictionary<string, List<int>> outgoing)
        {
            List<Pt2> pts = new List<Pt2>();
            int cur = startEdgeIdx;
            int safety = 0;
            // The walk stops when it comes back to the start edge, when it meets an edge already
            // used, or after 10000 steps.
            while (safety++ < 10000)
            {
                if (edges[cur].Used)
                    break;
                edges[cur].Used = true;
                pts.Add(edges[cur].From);
                string atKey = edges[cur].ToKey;
                if (!outgoing.TryGetValue(atKey, out List<int> outList) || outList.Count == 0)
                    return null;
                // The reverse direction is normalised to [0, 2π) while edge angles are in (-π, π].
                // AngleAlmostEqual compares the difference modulo 2π, so an arriving edge at π/2
                // matches its twin at -π/2 through the back angle 3π/2.
                double backAngle = NormalizeAngle(edges[cur].Angle + Math.PI);
                int foundIdx = -1;
                for (int i = 0; i < outList.Count; i++)
                {
                    if (AngleAlmostEqual(edges[outList[i]].Angle, backAngle))
                    {
                        foundIdx = i;
                        break;
                    }
                }
                int nextListIdx;
                // Taking the index before the reverse edge, with wraparound, picks the neighbour
                // clockwise from it. When the reverse edge is first in the list, the last
                // (largest-angle) edge is taken.
                if (foundIdx >= 0)
                    nextListIdx = (foundIdx - 1 + outList.Count) % outList.Count;
                else
                {
                    // Used only when no outgoing edge matches the back direction within tolerance.
                    // It picks the edge reached by the smallest counterclockwise turn from the
                    // back direction.
                    double best = double.MaxValue;
                    nextListIdx = 0;
                    for (int i = 0; i < outList.Count; i++)
                    {
                        double delta = PositiveAngleDelta(backAngle, edges[outList[i]].Angle);
                        if (delta < best)
                        {
                            best = delta;
                            nextListIdx = i;
                        }
                    }
                }
                int nextIdx = outList[nextListIdx];
                if (nextIdx == startEdgeIdx)
                    break;
                cur = nextIdx;
            }
            // Consecutive duplicates and a last point equal to the first are removed, so the face
            // is returned as an open ring.
            if (pts.Count >= 3)
            {
                DedupSequential(ref pts);
                if (pts.Count >= 3 && pts[0].DistanceTo(pts[pts.Count - 1]) < Eps)
                    pts.RemoveAt(pts.Count - 1);
            }
            return pts;
        }
        /// <summary>
        /// Cuts every segment at every crossing with every other segment, using O(n²) pair tests,
        /// so that segments in the result meet only at endpoints. Pieces shorter than Eps are
        /// dropped.
        /// </summary>
        private static List<Seg2> SplitAllSegments(List<Seg2> rawSegs)
        {
            List<Seg2> result = new List<Seg2>();
            for (int i = 0; i < rawSegs.Count; i++)
            {
                Seg2 si = rawSegs[i];
                List<Pt2> cuts = new List<Pt2> { si.A, si.B };
                // Crossings with segments that are parallel or collinear within the 1e-14
                // determinant limit are not found, so overlapping collinear segments add no cut
                // points here.
                for (int j = 0; j < rawSegs.Count; j++)
                {
                    if (i == j) continue;
                    Seg2 sj = rawSegs[j];
                    if (!BBoxOverlap(si.MinX, si.MinY, si.MaxX, si.MaxY, sj.MinX, sj.MinY, sj.MaxX, sj.MaxY)) continue;
                    Pt2 ip;
                    if (TrySegmentIntersection(si.A, si.B, sj.A, sj.B, out ip, includeEnds: true))
                        AddUnique(cuts, ip);
                }
                SortAlongSegment(si.A, si.B, cuts);
                for (int k = 0; k < cuts.Count - 1; k++)
                {
                    Pt2 p1 = cuts[k];
                    Pt2 p2 = cuts[k + 1];
                    if (p1.DistanceTo(p2) < Eps) continue;
                    result.Add(new Seg2(p1, p2));
                }
            }
            // Exact duplicates are removed by a direction-sensitive key built from the rounded
            // start and end points. The first occurrence is kept.
            Dictionary<string, Seg2> uniq = new Dictionary<string, Seg2>();
            foreach (Seg2 s in result)
            {
                string key = Key(s.A) + "->" + Key(s.B);
                if (!uniq.ContainsKey(key))
                    uniq[key] = s;
            }
            return uniq.Values.ToList();
        }
        /// <summary>
        /// Returns the parts of segment p0-p1 inside triangle abc, boundary included. Candidate
        /// points are the endpoints inside the triangle plus crossings with the three edges. Each
        /// consecutive pair is kept when its midpoint is inside.
        /// </summary>
        private static List<Seg2> ClipSegmentToTriangle(Pt2 p0, Pt2 p1, Pt2 a, Pt2 b, Pt2 c)
        {
            List<Pt2> pts = new List<Pt2>();
            bool p0In = PointInTriangle(p0, a, b, c);
            bool p1In = PointInTriangle(p1, a, b, c);
            if (p0In) pts.Add(p0);
            if (p1In) AddUnique(pts, p1);
            TryEdgeHit(p0, p1, a, b, pts);
            TryEdgeHit(p0, p1, b, c, pts);
            TryEdgeHit(p0, p1, c, a, pts);
            // Fewer than two candidate points means the segment at most touches the triangle, so
            // there is nothing to keep.
            if (pts.Count < 2) return new List<Seg2>();
            SortAlongSegment(p0, p1, pts);
            List<Seg2> result = new List<Seg2>();
            for (int i = 0; i < pts.Count - 1; i++)
            {
                Pt2 q0 = pts[i];
                Pt2 q1 = pts[i + 1];
                Pt2 mid = Mid(q0, q1);
                if (PointInTriangle(mid, a, b, c))
                    result.Add(new Seg2(q0, q1));
            }
            return result;
        }
        /// <summary>
        /// Adds the crossing of p0-p1 with edge a-b to pts when there is one, merged with near
        /// points.
        /// </summary>
        private static void TryEdgeHit(Pt2 p0, Pt2 p1, Pt2 a, Pt2 b, List<Pt2> pts)
        {
            Pt2 ip;
            if (TrySegmentIntersection(p0, p1, a, b, out ip, includeEnds: true))
                AddUnique(pts, ip);
        }
        /// <summary>
        /// Ear-clipping triangulation. The polygon is made counter-clockwise first, then at each
        /// pass the first convex corner whose ear holds no other vertex is cut off. An ear is
        /// convex when its Cross is above Eps.
        /// </summary>
        private static List<Pt2[]> TriangulatePolygon(List<Pt2> poly)
        {
            List<Pt2[]> result = new List<Pt2[]>();
            if (poly == null || poly.Count < 3) return result;
            List<Pt2> pts = new List<Pt2>(poly);
            if (PolygonArea(pts) < 0)
                pts.Reverse();
            List<int> remaining = new List<int>();
            for (int i = 0; i < pts.Count; i++)
                remaining.Add(i);
            int safety = 0;
            // Every pass removes one vertex, and the pass loop also has a 10000-step limit.
            while (remaining.Count > 3 && safety++ < 10000)
            {
                bool earFound = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    int prev = remaining[(i - 1 + remaining.Count) % remaining.Count];
                    int curr = remaining[i];
                    int next = remaining[(i + 1) % remaining.Count];
                    Pt2 pa = pts[prev];
                    Pt2 pb = pts[curr];
                    Pt2 pc = pts[next];
                    // A non-positive turn means a reflex or straight corner, which cannot be an
                    // ear of a counter-clockwise polygon.
                    if (Cross(pa, pb, pc) <= Eps) continue;
                    bool blocked = false;
                    for (int k = 0; k < remaining.Count; k++)
                    {
                        int other = remaining[k];
                        if (other == prev || other == curr || other == next) continue;
                        // A vertex inside the ear, or on its diagonal pc-pa, blocks it.
                        if (PointInTriangleStrict(pts[other], pa, pb, pc) ||
                            Math.Abs(Cross(pc, pa, pts[other])) <= Eps && Dot(pts[other], pc, pa) < -Eps)
                        {
                            blocked = true;
                            break;
                        }
                    }
                    if (blocked) continue;
                    result.Add(new[] { pa, pb, pc });
                    remaining.RemoveAt(i);
                    earFound = true;
                    break;
                }
                // When no ear is found the loop ends, and only the triangles cut so far are
                // returned.
                if (!earFound)
                    break;
            }
            // The last triangle is added only when exactly three vertices are left.
            if (remaining.Count == 3)
                result.Add(new[] { pts[remaining[0]], pts[remaining[1]], pts[remaining[2]] });
            return result;
        }
        /// <summary>
        /// Gives p the height of the plane through a, b and c using barycentric weights from XY.
        /// Example: a=(0,0,0), b=(1,0,0), c=(0,1,3) and p=(0,0.5) give denom 1, w1=0.5, w2=0,
        /// w3=0.5 and z=1.5.
        /// </summary>
        private static Point3d LiftToTrianglePlane(Pt2 p, Point3d a, Point3d b, Point3d c)
        {
            // Twice the signed plan area of abc. Near zero the weights are undefined, so p takes
            // a's height.
            double denom = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            if (Math.Abs(denom) < 1e-20)
                return new Point3d(p.X, p.Y, a.Z);
            double w1 = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / denom;
            double w2 = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / denom;
            double w3 = 1.0 - w1 - w2;
            double z = w1 * a.Z + w2 * b.Z + w3 * c.Z;
            return new Point3d(p.X, p.Y, z);
        }
        /// <summary>
        /// Plan area of the triangle with Z ignored. It is used on lifted 3D points too, where it
        /// still measures only the XY footprint.
        /// </summary>
        private static double TriangleArea2D(Point3d a, Point3d b, Point3d c)
        {
            return Math.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) * 0.5;
        }
        /// <summary>
        /// Cross product of ab and ac. It is positive when c lies to the left of a→b, that is when
        /// a, b, c turn counter-clockwise.
        /// </summary>
        private static double Cross(Pt2 a, Pt2 b, Pt2 c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }
        /// <summary>
        /// Dot product of the vectors from a to b and from a to c. It is negative when b and c lie
        /// on opposite sides of a, which the ear test uses to find a vertex between pc and pa.
        /// </summary>
        private static double Dot(Pt2 a, Pt2 b, Pt2 c)
        {
            return (b.X - a.X) * (c.X - a.X) + (b.Y - a.Y) * (c.Y - a.Y);
        }
        private static Pt2 Mid(Pt2 a, Pt2 b) => new Pt2((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
        private static Pt2 Perturb(Pt2 p, double d) => new Pt2(p.X + d, p.Y + d * 0.371);
        /// <summary>
        /// True when p is inside or within Eps of the boundary of triangle abc, whichever way abc
        /// winds. It fails only when the three edge tests give clearly mixed signs.
        /// </summary>
        private static bool PointInTriangle(Pt2 p, Pt2 a, Pt2 b, Pt2 c)
        {
            double d1 = Cross(a, b, p);
            double d2 = Cross(b, c, p);
            double d3 = Cross(c, a, p);
            bool hasNeg = d1 < -Eps || d2 < -Eps || d3 < -Eps;
            bool hasPos = d1 > Eps || d2 > Eps || d3 > Eps;
            return !(hasNeg && hasPos);
        }
        /// <summary>
        /// True only when p is strictly inside by more than Eps on all three edges, for either
        /// winding. Points on an edge or a corner return false.
        /// </summary>
        private static bool PointInTriangleStrict(Pt2 p, Pt2 a, Pt2 b, Pt2 c)
        {
            double d1 = Cross(a, b, p);
            double d2 = Cross(b, c, p);
            double d3 = Cross(c, a, p);
            if (d1 > Eps && d2 > Eps && d3 > Eps) return true;
            if (d1 < -Eps && d2 < -Eps && d3 < -Eps) return true;
            return false;
        }
        /// <summary>
        /// Even-odd ray cast toward +X. A crossing counts when an edge straddles the horizontal
        /// line through p and meets that line to the right of p.
        /// </summary>
        private static bool PointInPolygon(Pt2 p, List<Pt2> poly)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Pt2 pi = poly[i];
                Pt2 pj = poly[j];
                bool intersect =
                    ((pi.Y > p.Y) != (pj.Y > p.Y)) &&
                    (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y + 1e-30) + pi.X);
                if (intersect) inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// Intersects p1-p2 with q1-q2 using parametric positions t along p and u along q. Example:
        /// (0,0)-(2,0) against (1,-1)-(1,1) gives den=4, t=0.5, u=0.5 and ip=(1,0).
        /// </summary>
        private static bool TrySegmentIntersection(
            Pt2 p1, Pt2 p2,
            Pt2 q1, Pt2 q2,
            out Pt2 ip,
            bool includeEnds)
        {
            ip = new Pt2();
            double x1 = p1.X, y1 = p1.Y;
            double x2 = p2.X, y2 = p2.Y;
            double x3 = q1.X, y3 = q1.Y;
            double x4 = q2.X, y4 = q2.Y;
            // Parallel or collinear segments return false, even when they overlap.
            double den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(den) < 1e-14)
                return false;
            double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / den;
            double u = ((x1 - x3) * (y1 - y2) - (y1 - y3) * (x1 - x2)) / den;
            // With includeEnds the accepted range widens to [-Eps, 1+Eps], so touching endpoints
            // count as hits. Without it the range narrows to (Eps, 1-Eps).
            double a = includeEnds ? -Eps : Eps;
            double b = includeEnds ? 1.0 + Eps : 1.0 - Eps;
            if (t < a || t > b || u < a || u > b)
                return false;
            ip = new Pt2(x1 + t * (x2 - x1), y1 + t * (y2 - y1));
            return true;
        }
        /// <summary>
        /// Axis-aligned box overlap test with Eps slack. It is used to skip exact intersection
        /// tests on pairs that cannot meet.
        /// </summary>
        private static bool BBoxOverlap(
            double ax0, double ay0, double ax1, double ay1,
            double bx0, double by0, double bx1, double by1)
        {
            if (ax1 < bx0 - Eps) return false;
            if (bx1 < ax0 - Eps) return false;
            if (ay1 < by0 - Eps) return false;
            if (by1 < ay0 - Eps) return false;
            return true;
        }
        /// <summary>
        /// Compares the segment's box with the triangle's box. This is only a quick reject before
        /// ClipSegmentToTriangle.
        /// </summary>
        private static bool BBoxOverlapTriangle(Seg2 s, Pt2 a, Pt2 b, Pt2 c)
        {
            double minx = Math.Min(a.X, Math.Min(b.X, c.X));
            double miny = Math.Min(a.Y, Math.Min(b.Y, c.Y));
            double maxx = Math.Max(a.X, Math.Max(b.X, c.X));
            double maxy = Math.Max(a.Y, Math.Max(b.Y, c.Y));
            return BBoxOverlap(s.MinX, s.MinY, s.MaxX, s.MaxY, minx, miny, maxx, maxy);
        }
        /// <summary>
        /// Appends p unless a point within Eps is already present. The check is a linear scan.
        /// </summary>
        private static void AddUnique(List<Pt2> pts, Pt2 p)
        {
            for (int i = 0; i < pts.Count; i++)
                if (pts[i].DistanceTo(p) < Eps) return;
            pts.Add(p);
        }
        /// <summary>
        /// Removes each point within Eps of the one before it. It walks backward so that removals
        /// do not shift the indices still to be checked. The first and last points are not
        /// compared.
        /// </summary>
        private static void DedupSequential(ref List<Pt2> pts)
        {
            if (pts.Count < 2) return;
            for (int i = pts.Count - 1; i > 0; i--)
            {
                if (pts[i].DistanceTo(pts[i - 1]) < Eps)
                    pts.RemoveAt(i);
            }
        }
        /// <summary>
        /// Sorts pts by their projection parameter along a→b: 0 at a, 1 at b, and outside that
        /// range for points beyond the ends. Then it merges adjacent near-duplicates.
        /// </summary>
        private static void SortAlongSegment(Pt2 a, Pt2 b, List<Pt2> pts)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // A zero-length a→b has no direction, so the list is left unsorted and unmerged.
            if (len2 < 1e-20) return;
            pts.Sort((p, q) =>
            {
                double tp = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
                double tq = ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / len2;
                return tp.CompareTo(tq);
            });
            DedupSequential(ref pts);
        }
        /// <summary>
        /// Shoelace signed area. It is positive for counter-clockwise vertex order and negative for
        /// clockwise order. The polygon is closed implicitly from the last point to the first.
        /// </summary>
        private static double PolygonArea(List<Pt2> poly)
        {
            double s = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                Pt2 p = poly[i];
                Pt2 q = poly[(i + 1) % poly.Count];
                s += p.X * q.Y - q.X * p.Y;
            }
            return 0.5 * s;
        }
        private static Pt2 PolygonCentroid(List<Pt2> poly)
        {
            double A = PolygonArea(poly);
            if (Math.Abs(A) < 1e-20)
            {
                double cx0 = 0, cy0 = 0;
                foreach (Pt2 p in poly) { cx0 += p.X; cy0 += p.Y; }
                return new Pt2(cx0 / poly.Count, cy0 / poly.Count);
            }
            double cx = 0, cy = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                Pt2 p = poly[i];
                Pt2 q = poly[(i + 1) % poly.Count];
                double cross = p.X * q.Y - q.X * p.Y;
                cx += (p.X + q.X) * cross;
                cy += (p.Y + q.Y) * cross;
            }
            double factor = 1.0 / (6.0 * A);
            return new Pt2(cx * factor, cy * factor);
        }
        /// <summary>
        /// Returns a copy turned counter-clockwise and rotated to start at the lowest-X vertex,
        /// with ties broken by lower Y. Any traversal of one ring then gives the same sequence.
        /// Null or empty input is returned as is.
        /// </summary>
        private static List<Pt2> NormalizePolygon(List<Pt2> poly)
        {
            if (poly == null || poly.Count == 0) return poly;
            List<Pt2> result = new List<Pt2>(poly);
            if (PolygonArea(result) < 0)
                result.Reverse();
            int idx = 0;
            for (int i = 1; i < result.Count; i++)
            {
                if (result[i].X < result[idx].X - Eps ||
                    (Math.Abs(result[i].X - result[idx].X) < Eps && result[i].Y < result[idx].Y))
                {
                    idx = i;
                }
            }
            List<Pt2> rotated = new List<Pt2>();
            for (int i = 0; i < result.Count; i++)
                rotated.Add(result[(idx + i) % result.Count]);
            return rotated;
        }
        /// <summary>
        /// Text identity of a polygon built from its normalised vertices. Two walks of the same
        /// ring from different start points give one key.
        /// </summary>
        private static string PolygonKey(List<Pt2> poly)
        {
            List<Pt2> n = NormalizePolygon(poly);
            return string.Join("|", n.Select(z => Key(z)));
        }
        /// <summary>
        /// Rounds to a 1e-6 grid, so (1.0000004, 2) becomes "1000000,2000000". Points closer than
        /// about half a grid step usually share a key, but points on either side of a rounding
        /// boundary do not.
        /// </summary>
        private static string Key(Pt2 p)
        {
            long xi = (long)Math.Round(p.X * 1e6);
            long yi = (long)Math.Round(p.Y * 1e6);
            return xi + "," + yi;
        }
        /// <summary>
        /// Shifts an angle by whole turns into [0, 2π).
        /// </summary>
        private static double NormalizeAngle(double a)
        {
            while (a < 0) a += Math.PI * 2.0;
            while (a >= Math.PI * 2.0) a -= Math.PI * 2.0;
            return a;
        }
        /// <summary>
        /// Checks the difference in both directions, because a tiny negative difference normalises
        /// to just under 2π and fails the first test but passes the second.
        /// </summary>
        private static bool AngleAlmostEqual(double a, double b)
        {
            return Math.Abs(NormalizeAngle(a - b)) < 1e-7 ||
                   Math.Abs(NormalizeAngle(b - a)) < 1e-7;
        }
        /// <summary>
        /// Counterclockwise sweep from one angle to another, in [0, 2π). A delta of 0 means the
        /// same direction.
        /// </summary>
        private static double PositiveAngleDelta(double from, double to)
        {
            double d = NormalizeAngle(to) - NormalizeAngle(from);
            if (d < 0) d += Math.PI * 2.0;
            return d;
        }
        /// <summary>
        /// Creates the named layer with the given colour index if it is not already there. An
        /// existing layer is left unchanged, including its colour.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string layerName, short colorIndex)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(layerName))
                return;
            // The layer table is opened for write only when a new record is actually added.
            lt.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord
            {
                Name = layerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
            };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }
        /// <summary>
        /// One output triangle in world coordinates, with corners already lifted to the source
        /// triangle's plane.
        /// </summary>
        public sealed class ClippedFace
        {
            public Point3d A, B, C;
            public ClippedFace() { }
            public ClippedFace(Point3d a, Point3d b, Point3d c)
            {
                A = a; B = b; C = c;
            }
        }
        /// <summary>
        /// Result of a clip run. SourceTriangleCount includes skipped triangles, and KeptFaceCount
        /// is the number of output faces.
        /// </summary>
        public sealed class ClipResult
        {
            public int SourceTriangleCount;
            public readonly List<ClippedFace> Faces = new List<ClippedFace>();
            public int KeptFaceCount => Faces.Count;
        }
        /// <summary>
        /// Plan point used for all 2D work. It is a value type, so copies in lists and segments are
        /// independent.
        /// </summary>
        private struct Pt2
        {
            public double X, Y;
            public Pt2(double x, double y) { X = x; Y = y; }
            public double DistanceTo(Pt2 o)
            {
                double dx = X - o.X;
                double dy = Y - o.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }
        /// <summary>
        /// Plan segment whose bounding box properties feed the overlap quick rejects.
        /// </summary>
        private struct Seg2
        {
            public Pt2 A, B;
            public Seg2(Pt2 a, Pt2 b) { A = a; B = b; }
            public double MinX => Math.Min(A.X, B.X);
            public double MinY => Math.Min(A.Y, B.Y);
            public double MaxX => Math.Max(A.X, B.X);
            public double MaxY => Math.Max(A.Y, B.Y);
        }
        /// <summary>
        /// Hatch outline flattened into sampled loops. Loops drives the parity fill test and the
        /// inner-loop bridges, and AllSegments holds every loop edge, including each closing edge,
        /// for splitting.
        /// </summary>
        private sealed class HatchMask
        {
            public readonly List<List<Pt2>> Loops = new List<List<Pt2>>();
            public readonly List<Seg2> AllSegments = new List<Seg2>();
            /// <summary>
            /// A point is filled when it lies inside an odd number of loops. A point inside an
            /// outer loop and one nested loop gives a count of 2, so it falls in a hole and is not
            /// filled.
            /// </summary>
            public bool IsFilled(Pt2 p)
            {
                int cnt = 0;
                for (int i = 0; i < Loops.Count; i++)
                {
                    if (PointInPolygon(p, Loops[i]))
                        cnt++;
                }
                return (cnt % 2) == 1;
            }
            /// <summary>
            /// Samples every hatch loop into a polygon and records its edges. Loops with fewer than
            /// three distinct points are dropped. Loop orientation is not stored, because IsFilled
            /// uses only parity.
            /// </summary>
            public static HatchMask BuildFromHatch(Hatch hatch)
            {
                HatchMask mask = new HatchMask();
                int count = hatch.NumberOfLoops;
                for (int i = 0; i < count; i++)
                {
                    HatchLoop loop = hatch.GetLoopAt(i);
                    List<Pt2> poly = SampleLoop(loop);
                    if (poly.Count < 3) continue;
                    // A repeated closing point is removed so each loop is an open ring and its
                    // closing edge is added only once below.
                    if (poly[0].DistanceTo(poly[poly.Count - 1]) < Eps)
                        poly.RemoveAt(poly.Count - 1);
                    if (poly.Count < 3) continue;
                    mask.Loops.Add(poly);
                    for (int a = 0; a < poly.Count; a++)
                    {
                        Pt2 p1 = poly[a];
                        Pt2 p2 = poly[(a + 1) % poly.Count];
                        if (p1.DistanceTo(p2) < Eps) continue;
                        mask.AllSegments.Add(new Seg2(p1, p2));
                    }
                }
                return mask;
            }
            /// <summary>
            /// Polyline loops are sampled with their bulges. Other loops are sampled curve by curve
            /// and joined in order, skipping the shared point where a curve begins at the previous
            /// curve's end.
            /// </summary>
            private static List<Pt2> SampleLoop(HatchLoop loop)
            {
                if (loop.IsPolyline)
                    return SamplePolyline(loop.Polyline);
                List<Pt2> pts = new List<Pt2>();
                foreach (Curve2d c in loop.Curves)
                {
                    List<Pt2> one = SampleCurve2d(c);
                    if (one.Count == 0) continue;
                    if (pts.Count == 0)
                    {
                        pts.AddRange(one);
                        continue;
                    }
                    if (pts[pts.Count - 1].DistanceTo(one[0]) < Eps)
                        pts.AddRange(one.Skip(1));
                    else
                        pts.AddRange(one);
                }
                return pts;
            }
            /// <summary>
            /// Each vertex is emitted, followed by interior points of any arc segment. The arc's
            /// end point arrives as the next vertex, and the last vertex wraps to the first, so the
            /// closing segment and its bulge are sampled too.
            /// </summary>
            private static List<Pt2> SamplePolyline(BulgeVertexCollection bvc)
            {
                List<Pt2> pts = new List<Pt2>();
                for (int i = 0; i < bvc.Count; i++)
                {
                    Point2d p0 = bvc[i].Vertex;
                    Point2d p1 = bvc[(i + 1) % bvc.Count].Vertex;
                    double d = p0.GetDistanceTo(p1);
                    pts.Add(new Pt2(p0.X, p0.Y));
                    double bulge = bvc[i].Bulge;
                    if (d < Eps || Math.Abs(bulge) < 1e-12) continue;
                    // The bulge is the tangent of a quarter of the signed included angle. A bulge
                    // of 1 gives θ=π, a semicircle.
                    double theta = 4.0 * Math.Atan(bulge);
                    // h is the signed distance from the chord midpoint to the arc centre along the
                    // chord's left normal. For a semicircle tan(π/2) is huge, so h is near zero
                    // and the centre lies at the chord midpoint.
                    double h = 0.5 * d / Math.Tan(theta / 2.0);
                    double cx = (p0.X + p1.X) * 0.5 - (p1.Y - p0.Y) / d * h;
                    double cy = (p0.Y + p1.Y) * 0.5 + (p1.X - p0.X) / d * h;
                    double r = Math.Sqrt((p0.X - cx) * (p0.X - cx) + (p0.Y - cy) * (p0.Y - cy));
                    double a0 = Math.Atan2(p0.Y - cy, p0.X - cx);
                    // About one division per 10 degrees of sweep, with at least 8. Only the
                    // interior points k=1..divs-1 are added here.
                    int divs = Math.Max(8, (int)(Math.Abs(theta) / (Math.PI / 18.0)));
                    for (int k = 1; k < divs; k++)
                    {
                        double u = a0 + theta * k / divs;
                        pts.Add(new Pt2(cx + r * Math.Cos(u), cy + r * Math.Sin(u)));
                    }
                }
                DedupSequential(ref pts);
                return pts;
            }
            /// <summary>
            /// Samples one boundary curve, start and end points included. Line segments give their
            /// two ends, circular arcs are divided into 10-degree steps with at least 8 divisions,
            /// and any other curve type takes the fallback below.
            /// </summary>
            private static List<Pt2> SampleCurve2d(Curve2d c)
            {
                List<Pt2> pts = new List<Pt2>();
                LineSegment2d lseg = c as LineSegment2d;
                if (lseg != null)
                {
                    pts.Add(new Pt2(lseg.StartPoint.X, lseg.StartPoint.Y));
                    pts.Add(new Pt2(lseg.EndPoint.X, lseg.EndPoint.Y));
                    return pts;
                }
                CircularArc2d arc = c as CircularArc2d;
                if (arc != null)
                {
                    double a0 = arc.StartAngle;
                    double a1 = arc.EndAngle;
                    // The angles are ordered to match the arc's direction: for clockwise arcs a0
                    // is raised by 2π when below a1 so the sweep is negative, and for
                    // counter-clockwise arcs a1 is raised so the sweep is positive.
                    if (arc.IsClockWise)
                    {
                        if (a0 < a1) a0 += Math.PI * 2.0;
                    }
                    else
                    {
                        if (a1 < a0) a1 += Math.PI * 2.0;
                    }
                    double da = a1 - a0;
                    int divs = Math.Max(8, (int)(Math.Abs(da) / (Math.PI / 18.0)));
                    for (int i = 0; i <= divs; i++)
                    {
                        double u = a0 + da * i / divs;
                        double x = arc.Center.X + arc.Radius * Math.Cos(u);
                        double y = arc.Center.Y + arc.Radius * Math.Sin(u);
                        pts.Add(new Pt2(x, y));
                    }
                    return pts;
                }
                try
                {
                    const int divs = 24;
                    Interval iv = c.GetInterval();
                    for (int i = 0; i <= divs; i++)
                    {
                        // Fallback for other curve types. The curve's own parameter interval is
                        // split into 24 equal steps. Any exception returns the points gathered so
                        // far.
                        double p = iv.LowerBound + (iv.UpperBound - iv.LowerBound) * i / divs;
                        Point2d pt = c.EvaluatePoint(p);
                        pts.Add(new Pt2(pt.X, pt.Y));
                    }
                    DedupSequential(ref pts);
                    return pts;
                }
                catch
                {
                    return pts;
                }
            }
        }
        /// <summary>
        /// Half of a segment in the face graph. The rounded keys link it to vertices, the angle
        /// orders it around its start vertex, and Used marks it once a walk has taken it.
        /// </summary>
        private sealed class DirectedEdge
        {
            public string FromKey, ToKey;
            public Pt2 From, To;
            public double Angle;
            public bool Used;
        }
    }
}
