/*
 * Clips a Civil 3D TIN surface to the region drawn by a hatch, building the result from surface
 * copies that are merged into one new surface. Hatch loops are flattened into point rings, with
 * straight edges kept and bulges and circular arcs sampled at 24 segments, then cleaned of
 * repeated points. Each ring is classed as an outer loop or an island by whether its
 * vertex-average centre lies inside a larger loop. Each ring's winding is then set to suit its
 * boundary type, and the ring is added to a pasted copy of the source surface. Inside mode keeps
 * the outer areas minus islands, while Outside mode hides the outer areas and re-adds each island
 * as its own clipped copy. Run2 does this inline, while Run hands the work to CreateMaskSurface
 * inside the transaction it opens and commits.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    public class SurfaceMaskByHatch
    {
        /// <summary>
        /// Points closer than this are treated as the same point by RemoveDuplicates and by the
        /// closed-arc check in SampleCurve.
        /// </summary>
        const double TOL = 1e-6;

        /// <summary>
        /// Prompts for a surface, a hatch and a mode, then builds every surface in one transaction.
        /// Cancelling any prompt returns before the transaction starts. When the hatch yields no
        /// usable loop it returns without committing, so the transaction is rolled back when
        /// disposed.
        /// </summary>
        public static void Run2()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                // TIN seç
                var surfOpt = new PromptEntityOptions("\nTIN Surface seç:");
                surfOpt.SetRejectMessage("\nTIN Surface seçmelisiniz.");
                // With exactMatch true only TinSurface itself is accepted, not derived types; the
                // reject message is set first, as AddAllowedClass expects.
                surfOpt.AddAllowedClass(typeof(TinSurface), true);

                var surfRes = ed.GetEntity(surfOpt);
                if (surfRes.Status != PromptStatus.OK) return;

                // Hatch seç
                var hatchOpt = new PromptEntityOptions("\nHatch seç:");
                hatchOpt.SetRejectMessage("\nHatch seçmelisiniz.");
                hatchOpt.AddAllowedClass(typeof(Hatch), true);

                var hatchRes = ed.GetEntity(hatchOpt);
                if (hatchRes.Status != PromptStatus.OK) return;

                // Mode
                var kw = new PromptKeywordOptions("\nMask modu [Inside/Outside]");
                kw.Keywords.Add("Inside");
                kw.Keywords.Add("Outside");
                // Pressing Enter at the prompt gives Inside.
                kw.Keywords.Default = "Inside";

                var modeRes = ed.GetKeywords(kw);
                if (modeRes.Status != PromptStatus.OK) return;

                // Any result other than "Inside" runs the Outside branch.
                bool inside = (modeRes.StringResult == "Inside");

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The source is only read; CopySurface pastes from it, so it keeps its own
                    // triangles and boundaries.
                    var surf = tr.GetObject(surfRes.ObjectId, OpenMode.ForRead) as TinSurface;
                    var hatch = tr.GetObject(hatchRes.ObjectId, OpenMode.ForRead) as Hatch;

                    // The list can be shorter than the hatch's loop count, because rings with
                    // under three points or near-zero area are skipped.
                    var loops = ExtractLoops(hatch);

                    if (loops.Count == 0)
                    {
                        ed.WriteMessage("\nLoop bulunamadı.");
                        return;
                    }

                    // Outer / Island belirle
                    ClassifyLoops(loops);

                    var pieces = new List<TinSurface>();

                    // One copy gets every outer loop as an Outer boundary and every island as a
                    // Hide boundary, so a hatch with several separate outer loops keeps several
                    // separate regions.
                    if (inside)
                    {
                        // Sadece harita içi pencere
                        var surfIn =
                            CopySurface(tr, surf, surf.Name + "_MASK_IN");

                        foreach (var l in loops)
                        {
                            if (l.IsOuter)
                            {
                                // ForceCCW and ForceCW reorder l.Pts in place, so the collection
                                // passed on has the orientation just set.
                                ForceCCW(l.Pts);
                                AddBoundary(surfIn, l.Pts,
                                    SurfaceBoundaryType.Outer);
                            }
                            else
                            {
                                ForceCW(l.Pts);
                                AddBoundary(surfIn, l.Pts,
                                    SurfaceBoundaryType.Hide);
                            }
                        }

                        pieces.Add(surfIn);
                    }
                    else
                    {
                        // Ters mask (İZOHİPS KAPAMA)

                        // Outer maskesi
                        var outMask =
                            CopySurface(tr, surf, surf.Name + "_MASK_OUT");

                        // Only outer loops are applied here, each hiding its area on this copy, so
                        // the copy keeps the surface outside the hatch.
                        foreach (var l in loops)
                        {
                            if (l.IsOuter)
                            {
                                ForceCW(l.Pts);
                                AddBoundary(outMask, l.Pts,
                                    SurfaceBoundaryType.Hide);
                            }
                        }

                        pieces.Add(outMask);

                        // Adalar tekrar TIN olarak eklenecek
                        foreach (var l in loops)
                        {
                            // Each island gets its own copy clipped to the island ring and named
                            // with its hatch loop index, so the ground inside an island returns
                            // when the pieces are pasted together.
                            if (!l.IsOuter)
                            {
                                var island =
                                    CopySurface(tr, surf,
                                        surf.Name + "_MASK_ISLAND_" + l.Index);

                                ForceCCW(l.Pts);
                                AddBoundary(island, l.Pts,
                                    SurfaceBoundaryType.Outer);

                                pieces.Add(island);
                            }
                        }
                    }

                    // Final TIN
                    var finalId =
                        TinSurface.Create(
                            surf.Name + "_MASK_FINAL_" + DateTime.Now.Ticks,
                            ((Autodesk.Aec.DatabaseServices.Entity)surf).StyleId);

                    // The final surface starts empty with the source style and a tick-stamped
                    // name; pasting each piece merges their triangles, and Rebuild then recomputes
                    // the surface. The pieces stay in the drawing, since nothing erases them.
                    var finalSurf =
                        (TinSurface)tr.GetObject(finalId, OpenMode.ForWrite);


                    foreach (var p in pieces)
                        finalSurf.PasteSurface(p.ObjectId);

                    finalSurf.Rebuild();

                    // An exception before this point skips the commit, so none of the new surfaces
                    // are kept.
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
               // Errors are only reported, using the active document's editor fetched again here.
               Autodesk.AutoCAD.ApplicationServices.Core.
                Application.DocumentManager.MdiActiveDocument.
                Editor.WriteMessage("\nERROR: " + ex.Message);
            }
        }

        // ==========================================================

        class LoopData
        {
            /// <summary>
            /// Hatch loop index, not list position; skipped loops leave gaps, and island names use
            /// this number.
            /// </summary>
            public int Index;
            /// <summary>
            /// Closed ring without a repeated end point; its order is changed in place by ForceCCW
            /// and ForceCW.
            /// </summary>
            public Point2dCollection Pts;
            /// <summary>
            /// Unsigned area; ClassifyLoops compares it to decide which loop contains which.
            /// </summary>
            public double Area;
            /// <summary>
            /// Set by ClassifyLoops; false marks an island.
            /// </summary>
            public bool IsOuter;
            /// <summary>
            /// Average of the ring's points, not the area centroid; ClassifyLoops tests it against
            /// other rings.
            /// </summary>
            public Point2d Centroid;
        }


        // -------------------- HATCH LOOP EXTRACT --------------------

        static List<LoopData> ExtractLoops(Hatch hatch)
        {
            // Each hatch loop becomes a flattened, de-duplicated ring with its area and centre.
            var list = new List<LoopData>();

            for (int i = 0; i < hatch.NumberOfLoops; i++)
            {
                var loop = hatch.GetLoopAt(i);

                var ptsList = ExtractLoopPoints(loop);
                RemoveDuplicates(ptsList);

                // Fewer than three points cannot enclose area; a loop made only of unsampled curve
                // types gives no points and ends here.
                if (ptsList.Count < 3) continue;

                double area = Math.Abs(SignedArea(
                    new Point2dCollection(ptsList.ToArray())));

                // Drops rings whose points are practically collinear.
                if (area < 1e-8) continue;

                Point2dCollection generic = new Point2dCollection();
                foreach (var p in ptsList)
                    generic.Add(p);

                double a = Math.Abs(SignedArea(generic));

                list.Add(new LoopData
                {
                    Index = i,
                    Pts = generic,
                    Area = a,
                    Centroid = ComputeCentroid(generic)
                });
            }

            return list;
        }

        // -------------------- OUTER / ISLAND --------------------

        static void ClassifyLoops(List<LoopData> loops)
        {
            // Every loop starts as outer; a loop becomes an island once its centre lies inside any
            // other loop of larger area. Depth is not tracked, so for three nested squares of side
            // 10, 6 and 2 with a common centre, both the 6 and the 2 are islands.
            foreach (var l in loops)
                l.IsOuter = true;

            for (int i = 0; i < loops.Count; i++)
                for (int j = 0; j < loops.Count; j++)
                {
                    if (i == j) continue;

                    // Two loops of equal area never make each other an island, because the test is
                    // strictly greater.
                    if (PointInPolygon(loops[i].Centroid, loops[j].Pts))
                    {
                        // daha küçük loop j içindeyse ada
                        if (loops[j].Area > loops[i].Area)
                            loops[i].IsOuter = false;
                    }
                }
        }

        // -------------------- POINT LOOP EXTRACT --------------------

        static List<Point2d> ExtractLoopPoints(HatchLoop loop)
        {
            // Polyline loops are walked edge by edge from each vertex to the next; curve loops are
            // sampled edge by edge. Either way the list holds repeated joints that
            // RemoveDuplicates drops afterwards.
            var pts = new List<Point2d>();

            if (loop.IsPolyline)
            {
                var vertices = loop.Polyline;

                for (int i = 0; i < vertices.Count; i++)
                {
                    var v0 = GetVertex(vertices[i]);
                    // The modulo makes the last vertex join back to the first, closing the ring.
                    var v1 = GetVertex(vertices[(i + 1) % vertices.Count]);

                    double bulge = GetBulge(vertices[i]);

                    // A straight edge adds both ends, so each vertex appears twice in a row, and
                    // the wrap edge adds the first vertex again.
                    if (Math.Abs(bulge) < 1e-12)
                    {
                        pts.Add(v0);
                        pts.Add(v1); // next hep başlayacak
                    }
                    else
                    {
                        // A bulged edge adds 25 points from v0 through the arc to v1.
                        var seg = TessellateBulge(v0, v1, bulge);
                        foreach (var p in seg)
                            pts.Add(p);
                    }
                }

                return pts;
            }
            else if (loop.Curves != null)
            {
                // Only lines and circular arcs yield points; other curve types add nothing.
                foreach (Curve2d c in loop.Curves)
                {
                    var seg = SampleCurve(c);
                    foreach (var p in seg)
                        pts.Add(p);
                }

                return pts;
            }

            // A loop that is neither a polyline nor has curves gives no points and is dropped by
            // ExtractLoops.
            return pts;
        }

        // -------------------- VERTEX HELPERS --------------------

        static Point2d GetVertex(object v)
        {
            // Reads the Vertex property by reflection; a type without one makes GetProperty return
            // null and this call throw, which reaches the command's catch.
            return (Point2d)v.GetType()
                .GetProperty("Vertex")
                .GetValue(v);
        }

        static double GetBulge(object v)
        {
            var prop = v.GetType().GetProperty("Bulge");
            // An entry without a Bulge property is taken as a straight edge.
            if (prop == null) return 0.0;

            return Convert.ToDouble(prop.GetValue(v));
        }


        // -------------------- BULGE TESSELLATE --------------------

        static Point2dCollection TessellateBulge(
            Point2d p1,
            Point2d p2,
            double bulge)
        {
            Point2dCollection pts = new Point2dCollection();

            // theta is the signed included angle, positive sweeping counterclockwise. For bulge 1,
            // theta is pi, r is half the chord and h is 0, so the centre is the chord midpoint and
            // the arc is a semicircle.
            double theta = 4 * Math.Atan(bulge);
            double chord = p1.GetDistanceTo(p2);
            double r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));

            Vector2d midVec = p2 - p1;
            Point2d mid = new Point2d(
                (p1.X + p2.X) / 2,
                (p1.Y + p2.Y) / 2);

            // h is the distance from chord midpoint to centre; for |theta| over pi its cosine is
            // negative, putting the centre on the other side of the chord.
            double h = r * Math.Cos(Math.Abs(theta) / 2);

            Vector2d normal = midVec.GetNormal();
            // Left perpendicular of the chord direction, flipped below for a negative bulge, gives
            // the side on which the centre lies.
            Vector2d center = new Vector2d(-normal.Y, normal.X);

            if (bulge < 0) center = -center;

            Point2d c = mid + center * h;

            double startAngle = Math.Atan2(p1.Y - c.Y, p1.X - c.X);
            int segments = 24;

            // 25 points run from p1 by theta in 24 equal steps, so the last lands on p2 within
            // rounding; bulges near zero never get here, since the caller treats them as straight.
            for (int i = 0; i <= segments; i++)
            {
                double t = startAngle + theta * i / segments;

                pts.Add(new Point2d(
                    c.X + r * Math.Cos(t),
                    c.Y + r * Math.Sin(t)));
            }

            return pts;
        }

        // -------------------- GENERIC CURVE SAMPLE --------------------

        private static Point2dCollection SampleCurve(Curve2d c)
        {
            var pts = new Point2dCollection();

            // A line contributes only its two ends.
            if (c is LineSegment2d ls)
            {
                pts.Add(ls.StartPoint);
                pts.Add(ls.EndPoint);
            }
            else if (c is CircularArc2d ca)
            {
                double a0 = Math.Atan2(ca.StartPoint.Y - ca.Center.Y, ca.StartPoint.X - ca.Center.X);
                double a1 = Math.Atan2(ca.EndPoint.Y - ca.Center.Y, ca.EndPoint.X - ca.Center.X);
                double dir = ca.IsClockWise ? -1 : 1;

                // Sweeps from the start point to the end point in the arc's own direction; wrapping
                // adds 2*pi (takes it off for a clockwise arc) so that 350 to 10 degrees covers 20
                // degrees, not 340, and an arc whose ends meet is a full circle.
                if ((a1 - a0) * dir <= 0 || ca.StartPoint.GetDistanceTo(ca.EndPoint) < TOL) a1 += 2 * Math.PI * dir;

                // A counterclockwise arc from 0 to 90 degrees needs no wrap, and steps by pi/48
                // over 25 points.
                int segments = 24;
                for (int i = 0; i <= segments; i++)
                {
                    double t = a0 + (a1 - a0) * i / segments;
                    pts.Add(new Point2d(
                        ca.Center.X + ca.Radius * Math.Cos(t),
                        ca.Center.Y + ca.Radius * Math.Sin(t)));
                }
            }

            // Any other Curve2d type returns an empty collection.
            return pts;
        }

        // -------------------- REMOVE DUPLICATES --------------------

        static void RemoveDuplicates(List<Point2d> pts)
        {
            // Walking from the end, a point is removed when any earlier point lies within TOL,
            // wherever it sits in the list, so the first occurrence stays. A square polyline
            // emitted as A,B,B,C,C,D,D,A becomes A,B,C,D.
            for (int i = pts.Count - 1; i >= 0; i--)
            {
                for (int j = i - 1; j >= 0; j--)
                {
                    if (pts[i].GetDistanceTo(pts[j]) < TOL)
                    {
                        pts.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        // -------------------- CENTROID --------------------

        static Point2d ComputeCentroid(Point2dCollection pts)
        {
            // Divides by the count; ExtractLoops calls it only for rings of three or more points,
            // so the count is never zero here.
            double x = 0, y = 0;
            foreach (Point2d p in pts)
            {
                x += p.X; y += p.Y;
            }
            return new Point2d(x / pts.Count, y / pts.Count);
        }

        // -------------------- RAY CASTING --------------------

        static bool PointInPolygon(Point2d p, Point2dCollection poly)
        {
            // Even-odd ray casting: each edge crossing a rightward ray from p flips the result.
            // The first condition means the edge's two Y values differ, so the division never has
            // a zero denominator; j trails i, so the first edge checked is last-to-first.
            bool result = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) *
                          (p.Y - poly[i].Y) /
                          (poly[j].Y - poly[i].Y) + poly[i].X)
                    result = !result;
            }
            return result;
        }

        // -------------------- SURFACE HELPERS --------------------

        static TinSurface CopySurface(
            Transaction tr,
            TinSurface src,
            string name)
        {
            // Creates an empty surface with the source's style and pastes the source into it, so
            // the source itself is never edited; the time stamp keeps each run's copies apart.
            var id = TinSurface.Create(name + "_" + DateTime.Now.Ticks, ((Autodesk.Aec.DatabaseServices.Entity)src).StyleId);
            // Opened for write so boundaries can be added and the paste can land.
            var surf = (TinSurface)tr.GetObject(id, OpenMode.ForWrite);

            surf.PasteSurface(src.ObjectId);
            return surf;
        }

        static void AddBoundary(
            TinSurface s,
            Point2dCollection pts,
            SurfaceBoundaryType type)
        {
            // Mid-ordinate distance 0.001 and the final true flag are passed unchanged for
            // every boundary type; a boundary that fails stops the command, whose transaction
            // is then not committed.
            s.BoundariesDefinition.AddBoundaries(
                pts,
                0.001,
                type,
                true);
        }

        // -------------------- ORIENTATION --------------------

        static double SignedArea(Point2dCollection pts)
        {
            // Shoelace sum, positive for counterclockwise rings. The unit square
            // (0,0),(1,0),(1,1),(0,1) gives terms 0,1,1,0, so 1; the reverse order gives -1.
            double area = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p1 = pts[i];
                var p2 = pts[(i + 1) % pts.Count];

                area += (p1.X * p2.Y - p2.X * p1.Y);
            }
            return area / 2.0;
        }

        static void ForceCCW(Point2dCollection pts)
        {
            // Outer boundaries here are given counterclockwise points and Hide boundaries
            // clockwise ones, so orientation is set before each AddBoundary.
            if (SignedArea(pts) < 0)
                Reverse(pts);
        }

        static void ForceCW(Point2dCollection pts)
        {
            // A ring already clockwise, or of zero area, is left as it is.
            if (SignedArea(pts) > 0)
                Reverse(pts);
        }

        static void Reverse(Point2dCollection pts)
        {
            // Rewrites the same collection instead of returning a new one, so LoopData.Pts sees
            // the new order.
            List<Point2d> tmp = new List<Point2d>();
            for (int i = pts.Count - 1; i >= 0; i--)
                tmp.Add(pts[i]);

            pts.Clear();
            foreach (var p in tmp)
                pts.Add(p);
        }

        /// <summary>
        /// Same prompts as Run2, but the building is done by CreateMaskSurface and the transaction
        /// is committed even when no mask comes back.
        /// </summary>
        public static void Run()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                // 1) TIN seç
                var surfOpt = new PromptEntityOptions("\nTIN Surface seç:");
                surfOpt.SetRejectMessage("\nTIN Surface seçmelisiniz.");
                surfOpt.AddAllowedClass(typeof(TinSurface), exactMatch: true);

                var surfRes = ed.GetEntity(surfOpt);
                if (surfRes.Status != PromptStatus.OK) return;

                // 2) Hatch seç
                var hatchOpt = new PromptEntityOptions("\nHatch seç:");
                hatchOpt.SetRejectMessage("\nHatch seçmelisiniz.");
                hatchOpt.AddAllowedClass(typeof(Hatch), exactMatch: true);

                var hatchRes = ed.GetEntity(hatchOpt);
                if (hatchRes.Status != PromptStatus.OK) return;

                // 3) Mod (Inside / Outside)
                var kw = new PromptKeywordOptions("\nMask modu [Inside/Outside]");
                kw.Keywords.Add("Inside");
                kw.Keywords.Add("Outside");
                kw.Keywords.Default = "Inside";

                var kwRes = ed.GetKeywords(kw);
                if (kwRes.Status != PromptStatus.OK) return;

                bool inside = (kwRes.StringResult == "Inside");

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The as casts give null for another type, and CreateMaskSurface then returns
                    // ObjectId.Null.
                    var src = tr.GetObject(surfRes.ObjectId, OpenMode.ForRead) as TinSurface;
                    var hatch = tr.GetObject(hatchRes.ObjectId, OpenMode.ForRead) as Hatch;

                    // Mask TIN üret
                    ObjectId maskId = CreateMaskSurface(tr, src, hatch, inside);

                    // ObjectId.Null only comes back before any surface is created, so the commit
                    // below adds nothing in that case.
                    if (maskId == ObjectId.Null)
                    {
                        ed.WriteMessage("\nMask üretilemedi.");
                    }

                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                // Uses the editor taken before the try block.
                ed.WriteMessage("\nERROR: " + ex.Message);
            }
        }

        
        /// <summary>
        /// Builds the masked surface inside the caller's transaction and returns the final
        /// surface's id, or ObjectId.Null for null input or a hatch without usable loops. It
        /// follows the same steps as Run2: extract and classify loops, make pasted copies of the
        /// source with Outer or Hide boundaries set by mode, then paste every piece into a new
        /// tick-named surface and rebuild it. The caller must commit for any of the new surfaces to
        /// be kept.
        /// </summary>
        public static ObjectId CreateMaskSurface(
     Transaction tr,
     TinSurface src,
     Hatch hatch,
     bool inside)
        {
            if (src == null || hatch == null)
                return ObjectId.Null;

            // Ara geçici surface listesi
            var pieces = new List<TinSurface>();

            // ----------------
            // 1) Loop’ları al
            // ----------------
            var loops = ExtractLoops(hatch);

            if (loops.Count == 0)
                return ObjectId.Null;

            // ----------------
            // 2) Outer / Ada belirle
            // ----------------
            ClassifyLoops(loops);

            // ----------------
            // 3) MASK oluştur
            // ----------------
            if (inside)
            {
                // Sadece poligon içi kalsın -> outer'a Outer, adalara Hide
                var surfIn =
                    CopySurface(tr, src, src.Name + "_MASK_IN");

                // Outer loops clip the copy counterclockwise; islands are cut out of it clockwise.
                foreach (var l in loops)
                {
                    if (l.IsOuter)
                    {
                        ForceCCW(l.Pts);   //ccw
                        AddBoundary(surfIn, l.Pts,
                            SurfaceBoundaryType.Outer);
                    }
                    else
                    {
                        ForceCW(l.Pts);//cw dogru
                        AddBoundary(surfIn, l.Pts,
                        SurfaceBoundaryType.Hide);
                    }
                }

                pieces.Add(surfIn);
            }
            else
            {
                // Ters MASK (İZOHİPS KAPATMA)

                // OUTER maskesi
                var outMask =
                    CopySurface(tr, src, src.Name + "_MASK_OUT");

                // Hiding each outer loop keeps only the ground outside the hatch on this copy.
                foreach (var l in loops)
                {
                    if (l.IsOuter)
                    {
                        ForceCW(l.Pts);
                        AddBoundary(outMask, l.Pts,
                            SurfaceBoundaryType.Hide);
                    }
                }

                pieces.Add(outMask);

                // Ada (iç loop) maskeleri
                foreach (var l in loops)
                {
                    // Each island becomes a separate copy clipped to the island ring, restoring
                    // that ground in the merged result.
                    if (!l.IsOuter)
                    {
                        var island =
                            CopySurface(tr, src,
                                src.Name + "_MASK_ISLAND_" + l.Index);

                        ForceCCW(l.Pts);
                       
                        AddBoundary(island, l.Pts,
                           SurfaceBoundaryType.Outer);

                        pieces.Add(island);
                    }
                }
            }

            // ----------------
            // 4) FINAL TIN oluştur
            // ----------------
            string finalName =
                src.Name + "_MASK_FINAL_" +
                DateTime.Now.Ticks;

            var finalId =
                TinSurface.Create(
                    finalName,
                    ((Autodesk.Aec.DatabaseServices.Entity)src).StyleId);

            var finalSurf =
                (TinSurface)tr.GetObject(
                    finalId,
                    OpenMode.ForWrite);

            // Pieces are pasted in list order: the first copy, then islands in hatch loop order.
            foreach (var p in pieces)
                finalSurf.PasteSurface(p.ObjectId);

            finalSurf.Rebuild();

            return finalId;
        }


    }


}
