/*
 * Adds a hand-traced hide boundary to a Civil 3D TIN surface by walking along the surface's own
 * outer boundary vertices. The command reads the outer boundary polylines returned by the topology
 * analysis into point loops. The user then drags a jig that snaps to the nearest loop vertex, and
 * each accepted vertex extends a committed path along the shorter way around the active loop. On
 * Kapat the path is closed, thinned, checked for area and written as a closed polyline. That
 * polyline is added to the surface as a hide boundary and passed on for point deletion, and the
 * analysed boundary objects are erased. The static loop list and active loop are shared by the
 * command and the jig, so SetActiveLoop must run before each FindPathOnActiveLoop call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;

using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace _valmeTia
{
    /// <summary>
    /// Holds per-command state in static fields, so only one run of the command can use them at a
    /// time; allLoops is cleared at the start of each run.
    /// </summary>
    public static class CloseKanalManual
    {
        /// <summary>
        /// Matching tolerance in drawing units, used by FindIndex, SafeAdd, Clean and the
        /// angle-sort closer; the cleanup steps use their own larger thresholds.
        /// </summary>
        private const double TOL = 0.001;

        /// <summary>
        /// One entry per outer boundary polyline, each a list of its vertices with Z forced to 0;
        /// filled in RunSmart and read by the nearest-vertex search and the jig.
        /// </summary>
        private static List<List<Point3d>> allLoops = new List<List<Point3d>>();
        /// <summary>
        /// The loop that path steps follow; chosen by SetActiveLoop as the loop owning the vertex
        /// closest to a given point.
        /// </summary>
        private static List<Autodesk.AutoCAD.Geometry.Point3d> activeLoop;

        /// <summary>
        /// Entry point: picks the TIN, collects boundary loops, runs the jig loop until Kapat or
        /// Cikis, then builds, applies and cleans up the result.
        /// </summary>
        [CommandMethod("TIN_KANAL_KAPAT")]
        public static void RunSmart()
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // ➕ Legacy boundary objelerini silmek için topla
            List<ObjectId> kanalBoundaryObjectIdsToDelete = new List<ObjectId>();

            // 1️⃣ TIN Seç
            PromptEntityOptions opt = new PromptEntityOptions("\nTIN Surface seç:");
            opt.SetRejectMessage("\nTIN seç!");
            opt.AddAllowedClass(typeof(TinSurface), true);

            PromptEntityResult tinRes = ed.GetEntity(opt);
            if (tinRes.Status != PromptStatus.OK) return;

            ObjectId tinId = tinRes.ObjectId;
            // Clearing here stops loops from a previous run or another surface from attracting the
            // snap.
            allLoops.Clear();
            // 2️⃣ Boundary topla
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TinSurface tin = tr.GetObject(tinId, OpenMode.ForRead) as TinSurface;

                // The analysis result supplies the OuterBoundaries and InnerBoundaries id lists
                // used below; only the outer ones become snap loops, but both are scheduled for
                // erasure at the end.
                var topo = TinTopologyEngine.Analyze(tin, tr, db, true);

                // outer + inner boundary objelerini temizlemek için sakla

                kanalBoundaryObjectIdsToDelete.AddRange(topo.OuterBoundaries);
                kanalBoundaryObjectIdsToDelete.AddRange(topo.InnerBoundaries);


                foreach (ObjectId idOuter in topo.OuterBoundaries)
                {
                    // Null ids in the outer list are skipped, and so are entities that are not
                    // lightweight polylines.
                    if (idOuter == ObjectId.Null) continue;

                    Polyline poly = tr.GetObject(idOuter, OpenMode.ForRead) as Polyline;
                    if (poly == null) continue;

                    List<Point3d> pts = new List<Point3d>();

                    for (int i = 0; i < poly.NumberOfVertices; i++)
                    {
                        Point2d p = poly.GetPoint2dAt(i);
                        // Elevation is dropped so vertices compare in plan; later distance checks
                        // against picked points still include the pick's Z.
                        pts.Add(new Point3d(p.X, p.Y, 0));
                    }

                    // A loop with two or fewer vertices cannot enclose area, so it is not offered
                    // for snapping.
                    if (pts.Count > 2)
                        allLoops.Add(pts);
                }

                tr.Commit();
            }


            if (allLoops.Count == 0)
            {
                ed.WriteMessage("\nBoundary bulunamadı!");
                return;
            }

            // 3️⃣ En yakın vertex → başlangıç

            PromptPointResult pr = ed.GetPoint("\nBaşlangıç noktası:");
            if (pr.Status != PromptStatus.OK) return;

            // The picked point is snapped to the closest vertex of any loop, so the path always
            // starts exactly on a stored vertex and FindIndex can find it.
            Autodesk.AutoCAD.Geometry.Point3d start = FindNearestVertexGlobal(pr.Value);
             
            // Makes the loop owning the start vertex active, so the first jig preview walks along
            // it.
            SetActiveLoop(start);

            var current = start;

            // The same list object is handed to every jig, so the jig always draws the path
            // committed so far.
            List<Point3d> committedPath = new List<Point3d> { start };

            ObjectId previewId = CreatePreview(db);
            // The empty preview from CreatePreview is immediately replaced by a one-vertex
            // polyline holding the start point.
            previewId = UpdatePreview(db, previewId, committedPath);



            while (true)
            {
                // A new jig per step starts drawing from the current end of the path.
                var jig = new SmartBoundaryJig(current, committedPath);
                var res = ed.Drag(jig);

                // Cancelling the drag erases the preview and ends the command without creating
                // anything.
                if (res.Status != PromptStatus.OK)
                {
                    ErasePreview(db, previewId);
                    return;
                }

                var target = jig.CurrentVertex;

                // 🔥 ACTIVE LOOP SABİTLE
                SetActiveLoop(target);

                // If current and target lie on the same loop, this returns the vertices along the
                // shorter way round; if current is not on the loop just activated, for example
                // after jumping to another loop, it returns only the two points, giving a straight
                // step.
                var segment = FindPathOnActiveLoop(current, target);

                // The first segment point equals current, which is already the last path point, so
                // it is skipped; SafeAdd also drops any point within TOL of the previous one.
                foreach (var pt in segment.Skip(1))
                    SafeAdd(committedPath, pt);

                // The new current is the segment's last point, which is the snapped target vertex.
                current = segment.Last();

                previewId = UpdatePreview(db, previewId, committedPath);

                // 🔥 Devam / Kapat seçeneği
                PromptKeywordOptions pko = new PromptKeywordOptions(
                    "\nDevam mı? [Kapat/Cikis] <Devam>");

                pko.Keywords.Add("Kapat");
                pko.Keywords.Add("Cikis");
                pko.AllowNone = true;

                // Any result other than the two keywords, Enter included, repeats the loop for
                // another step.
                var kr = ed.GetKeywords(pko);

                if (kr.StringResult == "Kapat")
                {
                    // Closing appends the start point directly, so the last leg is a straight line
                    // rather than a walk along the loop.
                    SafeAdd(committedPath, start);
                    previewId = UpdatePreview(db, previewId, committedPath);
                    break;
                }
                else if (kr.StringResult == "Cikis")
                {
                    // ❌ Yarım bırak → polygon oluşturma
                    ErasePreview(db, previewId);
                    return;
                }
                // Diğer tüm durumlarda (space / enter) devam edilir
            }

            // This check only reports a message; processing continues either way.
            if (HasSelfIntersection(committedPath))
                ed.WriteMessage("\n[SMART] Orijinal polygon self-intersect içeriyor.");


            // Clean removes consecutive points closer than TOL, then NormalizePolygon thins again
            // at 0.01 and 0.05 units.
            Clean(committedPath);
            NormalizePolygon(committedPath);



            // 🔥 Yakın noktaları temizle, polygonu kapat ve alanı kontrol et
            List<Point3d> cleanList;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                cleanList = ExtractValidLoop(committedPath);
                tr.Commit();
            }

  
            // ExtractValidLoop returns null for fewer than three points or an enclosed area under
            // 0.1, and the command stops there after erasing the preview.
            if (cleanList == null || cleanList.Count < 3)
            {
                ed.WriteMessage("\n[SMART] Polygon temizlenemedi.");
                ErasePreview(db, previewId);
                return;
            }

            // Compares the committed path's point count after thinning with the count after
            // ExtractValidLoop removed near points and possibly added a closing point.
            ed.WriteMessage($"\n[SMART] Orijinal nokta: {committedPath.Count}, Temiz: {cleanList.Count}");

            ObjectId newPoly = ObjectId.Null;

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    // 🔥 3D jig noktalarını yalnız XY olarak 2D polyline'a çevir
                    Polyline pl = BuildSafePolyline(cleanList);
                    if (pl == null)
                    {
                        ed.WriteMessage("\n[SMART] Polyline üretilemedi.");

                        return;
                    }

                    // 🔹 STİL UYGULA
                    pl.ColorIndex = 41;
                    // Styles the final polygon with its own color index and lineweight on the
                    // 1E1_HelperWaste layer.
                    pl.LineWeight = LineWeight.LineWeight030; // Kalın

                    pl.Layer = "1E1_HelperWaste";

                    // The id is kept so the same entity can be added as a surface boundary and
                    // passed to the point deletion step.
                    newPoly = ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    tr.Commit();
                }
            }




            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // A second locked transaction is used, so the new polyline is already
                        // committed to the database when the surface refers to it.
                        TinSurface tin =
                            tr.GetObject(tinId, OpenMode.ForWrite) as TinSurface;

                        ObjectIdCollection ids =
                            new ObjectIdCollection();

                        ids.Add(newPoly);

                        // ⚠️ DİKKAT:
                        // ExtractValidLoop polygonu kendi içinde kapatıyor.

                        // 🔥 SELF INTERSECT son kontrol (debug amaçlı)
                        if (HasSelfIntersection(cleanList))
                        {
                            ed.WriteMessage("\n[SMART] Temiz polygon hala self-intersect!");
                        }

                        // Adds the polygon as a Hide boundary, passing 0.01 as the mid-ordinate
                        // distance and true for the last flag; an exception here is only reported.
                        tin.BoundariesDefinition.AddBoundaries(
                            ids,
                            0.01,
                            SurfaceBoundaryType.Hide,
                            true);

                        // 🔥 YENİ EKLENEN BOUNDARY GÖRÜNÜR HALE GELSİN
                        tin.Rebuild();
                    }

                    catch (System.Exception ex)
                    {
                        // After an error the transaction is still committed, so the new polyline
                        // stays in the drawing even if the boundary was not added.
                        ed.WriteMessage("\n[Boundary ERROR] " + ex.Message);
                    }

                    tr.Commit();
                }
            }

            // ❌ Boundary yapıldı → preview silinmez
            // 🔥 Yeni polygon ile TriEditTool_DeletePoints çalıştır
            List<ObjectId> tinsToProcess = new List<ObjectId> { tinId };
            // Runs after the boundary commit, using the committed polygon entity and a list
            // holding only the picked surface.
            TriEditTool_DeletePoints.ExecuteWithPolygon(newPoly, tinsToProcess);

            // 3️⃣ TOPLANAN BOUNDARY OBJELERİNİ TEMİZLE
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Each id is handled on its own, so a failure on one boundary object does not
                    // stop erasure of the rest.
                    foreach (ObjectId boundaryId in kanalBoundaryObjectIdsToDelete)
                    {
                        try
                        {
                            // Opening with openErased false keeps already erased objects from
                            // being returned; any exception, such as for a null id, is swallowed.
                            Entity boundaryEntity = tr.GetObject(boundaryId, OpenMode.ForWrite, false) as Entity;
                            if (boundaryEntity != null && !boundaryEntity.IsErased)
                            {
                                boundaryEntity.Erase();
                            }
                        }
                        catch
                        {
                            // Bazı boundary objeleri silinmemiş olabilir; sessiz devam
                        }
                    }

                    tr.Commit();
                }
            }

            ed.WriteMessage("\n[SMART] Polygon oluşturuldu ve yüzeye uygulandı.");
        }



        // ===== POLYGON EXTRACT VE TEMİZLEME FONKSIYONLARI =====


        /// <summary>
        /// Ham noktaları temizle: yakın noktaları at, kapalı hale getir, çok küçük alanı reddet
        /// </summary>
        // ⚠️ Bu fonksiyon TIN'e BAĞIMLI DEĞİL → tr gerekmez

        private static List<Point3d> ExtractValidLoop(List<Point3d> pts)
        {
            // Needs at least three points; shorter input gives null, which the caller treats as
            // failure.
            if (pts == null || pts.Count < 3)
                return null;

            // Çok yakın noktaları temizle
            List<Point3d> cleaned = new List<Point3d>();
            // Compares each point with the last kept point, not the previous input point, so a run
            // of points each under 0.01 apart collapses to its first point.
            foreach (var p in pts)
            {
                if (cleaned.Count == 0 ||
                    cleaned.Last().DistanceTo(p) > 0.01)
                    cleaned.Add(p);
            }

            // Closes the ring by repeating the first point when the ends are more than 0.01 apart,
            // so the area sum below covers every edge.
            if (cleaned.First().DistanceTo(cleaned.Last()) > 0.01)
                cleaned.Add(cleaned.First());

            double area = 0;

            // Shoelace sum over consecutive pairs; for the closed square
            // (0,0),(10,0),(10,10),(0,10),(0,0) it sums to 200, giving an area of 100.
            for (int i = 0; i < cleaned.Count - 1; i++)
            {
                area += cleaned[i].X *
                        cleaned[i + 1].Y -
                        cleaned[i + 1].X *
                        cleaned[i].Y;
            }

            area = Math.Abs(area) / 2.0;

            // Rings under 0.1 square units are rejected whatever their orientation, because the
            // sign was removed above.
            if (area < 0.1)
                return null;

            return cleaned;
        }


        /// <summary>
        /// Tüm loop'lar içinde verilen noktaya en yakın vertex
        /// </summary>
        private static Point3d FindNearestVertexGlobal(Point3d p)
        {
            // With no loops the origin would be returned; RunSmart only calls this after checking
            // that loops exist.
            double min = double.MaxValue;
            Point3d best = Point3d.Origin;

            foreach (var loop in allLoops)
                foreach (var v in loop)
                {
                    double d = v.DistanceTo(p);
                    // Strict less-than keeps the first vertex found when two are equally close.
                    if (d < min)
                    {
                        min = d;
                        best = v;
                    }
                }

            return best;
        }










        /// <summary>
        /// Jig noktalarından güvenli 2D polyline üretir.
        /// </summary>
        private static Polyline BuildSafePolyline(List<Point3d> pts)
        {
            Polyline pl = new Polyline();
            int vi = 0;

            for (int i = 0; i < pts.Count; i++)
            {
                Point3d p = pts[i];

                // Skips a point within 0.01 of the immediately preceding input point, while vi
                // counts only the vertices actually added.
                if (i > 0 && pts[i].DistanceTo(pts[i - 1]) < 0.01)
                    continue;

                pl.AddVertexAt(vi++, new Point2d(p.X, p.Y), 0, 0, 0);
            }

            if (pl.NumberOfVertices < 3)
                return null;

            // Closing the polyline makes AutoCAD draw the segment from the last vertex back to the
            // first.
            pl.Closed = true;

            return pl;
        }


        /// <summary>
        /// Noktaları merkez etrafında açıya göre sıralayıp kapalı polygon üretir
        /// </summary>
        private static List<Point3d> CleanSelfIntersectingPolygon(List<Point3d> input)
        {
            // Points are projected to plan and exact duplicates removed before sorting.
            List<Point2d> pts2d = input
                .Select(p => new Point2d(p.X, p.Y))
                .Distinct()
                .ToList();

            if (pts2d.Count < 3)
                return null;

            double cx = pts2d.Average(p => p.X);
            double cy = pts2d.Average(p => p.Y);

            // Sorting by angle around the centroid orders points counterclockwise starting just
            // above minus pi, which gives a star-shaped ring and discards the original visiting
            // order.
            List<Point2d> sorted = pts2d
                .OrderBy(p => Math.Atan2(p.Y - cy, p.X - cx))
                .ToList();

            List<Point3d> result = sorted
                .Select(p => new Point3d(p.X, p.Y, 0))
                .ToList();

            // Appends the first point again so the returned ring is explicitly closed.
            if (result.First().DistanceTo(result.Last()) > TOL)
                result.Add(result.First());

            return result;
        }


        /// <summary>
        /// Noktaya en yakın vertex'i içeren loop'u aktif yap
        /// </summary>
        private static void SetActiveLoop(Point3d p)
        {
            double min = double.MaxValue;
            List<Point3d> best = null;

            foreach (var loop in allLoops)
                foreach (var v in loop)
                {
                    double d = v.DistanceTo(p);
                    // Ties keep the first loop found, so a vertex shared by two loops activates
                    // the earlier loop in allLoops.
                    if (d < min)
                    {
                        min = d;
                        best = loop;
                    }
                }

            activeLoop = best;
        }





        /// <summary>
        /// Polygonu düzenle - tekrarlı noktaları kaldır
        /// </summary>



        private static void NormalizePolygon(List<Point3d> pts)
        {
            // 🔥 1. CM SEVİYESİ DUPLICATE TEMİZLE
            for (int i = pts.Count - 2; i >= 0; i--)
            {
                // The loop runs from the end backward so that RemoveAt(i + 1) never shifts a point
                // that has not been checked yet; point i is kept and compared with the new next
                // point.
                if (pts[i].DistanceTo(pts[i + 1]) < 0.01)
                    pts.RemoveAt(i + 1);
            }

            // 🔥 2. 5 CM ALTI DUPLICATE TEMİZLE (JİG DEĞİŞİMLERİ İÇİN)
            for (int i = pts.Count - 2; i >= 0; i--)
            {
                // Because the kept point is compared again, points at x = 0, 0.03 and 0.06
                // collapse to the point at 0 in this pass.
                if (pts[i].DistanceTo(pts[i + 1]) < 0.05)
                    pts.RemoveAt(i + 1);
            }
        }






        /// <summary>
        /// Self-intersect mı kontrol
        /// </summary>
        private static bool HasSelfIntersection(List<Point3d> pts)
        {
            // Tests every segment i against each later segment j with j at least i + 2, so the
            // cost grows with the square of the point count.
            for (int i = 0; i < pts.Count - 1; i++)
            {
                for (int j = i + 2; j < pts.Count - 1; j++)
                {
                    if (Math.Abs(i - j) <= 1) continue;

                    if (SegmentsIntersect(pts[i], pts[i + 1], pts[j], pts[j + 1]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Z is ignored, so segments that cross only in plan view count as intersecting.
        /// </summary>
        private static bool SegmentsIntersect(Point3d p1, Point3d p2, Point3d p3, Point3d p4)
        {
            // Sadece 2D'de kontrol (X,Y)
            Point2d pp1 = new Point2d(p1.X, p1.Y);
            Point2d pp2 = new Point2d(p2.X, p2.Y);
            Point2d pp3 = new Point2d(p3.X, p3.Y);
            Point2d pp4 = new Point2d(p4.X, p4.Y);

            return Intersect2D(pp1, pp2, pp3, pp4);
        }


        private static bool Intersect2D(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            // Denominator is the 2D cross product of the two directions; a value near zero means
            // the segments are parallel or collinear, and they are reported as not intersecting.
            double denom = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
            if (Math.Abs(denom) < 1e-9) return false;

            // t is the position along a to b and u the position along c to d; for a(0,0), b(2,0),
            // c(1,-1), d(1,1) the denominator is 4 and t = u = 0.5, so they cross.
            double t = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / denom;
            double u = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / denom;

            // The bounds are inclusive, so segments that only touch at an endpoint also count.
            return (t >= 0 && t <= 1 && u >= 0 && u <= 1);
        }


        /// <summary>
        /// Returns the first vertex within TOL of p, or -1 if none is that close.
        /// </summary>
        private static int FindIndex(List<Point3d> loop, Point3d p)
        {
            for (int i = 0; i < loop.Count; i++)
                if (loop[i].DistanceTo(p) < TOL) return i;
            return -1;
        }

        /// <summary>
        /// ⚠️ DOĞRU PATH: Aktif boundary üzerinde start → target
        /// SHORT vs LONG yoluna göre AKTİF BOUNDARY'den seç
        /// </summary>
        private static List<Point3d> FindPathOnActiveLoop(Point3d start, Point3d end)
        {
            int sIdx = FindIndex(activeLoop, start);
            int eIdx = FindIndex(activeLoop, end);

            // When either end is not on the active loop, the fallback is a two-point straight
            // step.
            if (sIdx == -1 || eIdx == -1)
                return new List<Point3d> { start, end };

            int count = activeLoop.Count;

            // Steps needed going each way round the loop; with 10 vertices, sIdx 8 and eIdx 2,
            // forward is 4 and backward is 6, so the path is 8, 9, 0, 1, 2.
            int forward = (eIdx - sIdx + count) % count;
            int backward = (sIdx - eIdx + count) % count;

            var path = new List<Point3d>();
            path.Add(activeLoop[sIdx]);

            // Ties go forward; when start equals end both counts are 0 and the path is the single
            // start vertex.
            if (forward <= backward)
            {
                for (int i = 1; i <= forward; i++)
                    path.Add(activeLoop[(sIdx + i) % count]);
            }
            else
            {
                for (int i = 1; i <= backward; i++)
                    path.Add(activeLoop[(sIdx - i + count) % count]);
            }

            return path;
        }


        private static void SafeAdd(List<Point3d> path, Point3d p)
        {


            if (path.Count == 0)
            {
                path.Add(p);
                return;
            }

            // Points within TOL of the last path point are not added, so repeated snaps to the
            // same vertex add nothing.
            if (path.Last().DistanceTo(p) < TOL)
                return;

            path.Add(p);
        }

        private static void Clean(List<Point3d> pts)
        {
            // Same backward removal as NormalizePolygon, but only for gaps under TOL.
            for (int i = pts.Count - 2; i >= 0; i--)
                if (pts[i].DistanceTo(pts[i + 1]) < TOL)
                    pts.RemoveAt(i + 1);
        }

        private static ObjectId CreatePreview(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                // Created with no vertices; UpdatePreview replaces it right away, so callers must
                // keep the id it returns.
                Polyline pl = new Polyline();

                // ⚠️ LAYER kullanmıyoruz → Surface Boundary algısı bozulmasın

                // 🔥 Geçici preview → renk ile ayırt edilir (magenta)
                pl.ColorIndex = 6;               // Magenta - daha net
                pl.LineWeight = LineWeight.LineWeight030;
                // 🔥 Layer 0, AMA çizgi kalın & magenta → kolay görülebilir

                ObjectId id = ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();

                return id;
            }
        }


        /// <summary>
        /// Erases the previous preview and appends a new open polyline through all points; the
        /// caller has to store the returned id for the next update or erase.
        /// </summary>
        private static ObjectId UpdatePreview(Database db, ObjectId oldId, List<Point3d> pts)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                if (oldId != ObjectId.Null)
                {
                    try
                    {
                        // Failures while erasing the old preview are ignored so the new preview is
                        // still created.
                        Entity ent = tr.GetObject(oldId, OpenMode.ForWrite) as Entity;
                        if (ent != null && !ent.IsErased)
                            ent.Erase();
                    }
                    catch { }
                }

                Polyline pl = new Polyline();
                // Unlike the entity from CreatePreview, this preview goes on the 1E1_HelperWaste
                // layer.
                pl.ColorIndex = 3;
                pl.Layer = "1E1_HelperWaste";

                for (int i = 0; i < pts.Count; i++)
                    pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);

                ObjectId newId = ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();

                return newId;
            }
        }

        private static void ErasePreview(Database db, ObjectId id)
        {
            // A null id means there is nothing to erase.
            if (id == ObjectId.Null) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (ent != null && !ent.IsErased)
                        ent.Erase();
                }
                catch { }

                tr.Commit();
            }
        }

        /// <summary>
        /// Region ile boundary geometrisi üret (en büyük region)
        /// </summary>

        private static List<Point3d> RepairPolygonWithRegion(
            List<Point3d> pts,
            Transaction tr,
            Database db)
        {
            if (pts == null || pts.Count < 3)
                return null;

            // Polyline oluştur
            Polyline pl = new Polyline();
            for (int i = 0; i < pts.Count; i++)
            {
                pl.AddVertexAt(i,
                    new Point2d(pts[i].X, pts[i].Y),
                    0, 0, 0);
            }
            pl.Closed = true;

            DBObjectCollection curves =
                new DBObjectCollection();

            curves.Add(pl);

            // Region oluştur
            DBObjectCollection regions =
                Region.CreateFromCurves(curves);

            if (regions.Count == 0)
                return null;

            // En büyük region
            Region largest = null;
            double maxArea = 0;

            // Picks the region with the largest area; a region with zero area is never chosen.
            foreach (Region r in regions)
            {
                if (r.Area > maxArea)
                {
                    maxArea = r.Area;
                    largest = r;
                }
            }

            if (largest == null)
                return null;

            // Region'ı explode → boundary elde et
            DBObjectCollection exploded =
                new DBObjectCollection();

            largest.Explode(exploded);

            // Uses only the first curve found among the exploded pieces and returns its points.
            foreach (DBObject obj in exploded)
            {
                Curve crv = obj as Curve;
                if (crv != null)
                {
                    List<Point3d> result = new List<Point3d>();

                    double start = crv.StartParam;
                    double end = crv.EndParam;

                    // Fifty equal parameter steps give 51 points, including both ends of the
                    // curve.
                    int seg = 50;
                    for (int i = 0; i <= seg; i++)
                    {
                        double param =
                            start + (end - start) * i / seg;

                        result.Add(
                            crv.GetPointAtParameter(param));
                    }

                    return result;
                }
            }

            return null;
        }




        /// <summary>
        /// Drag jig for one step: it snaps the cursor to the nearest loop vertex and previews the
        /// committed path plus the candidate step from start.
        /// </summary>
        private class SmartBoundaryJig : DrawJig
        {
            private Point3d start;
            /// <summary>
            /// This is the caller's list, not a copy, so the jig sees points added before it was
            /// created.
            /// </summary>
            private List<Point3d> committed;

            public Point3d CurrentVertex;
            private Point3d rawPoint;

            public SmartBoundaryJig(Point3d s, List<Point3d> committedPath)
            {
                start = s;
                committed = committedPath;
                CurrentVertex = s;
                rawPoint = s;
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions opt = new JigPromptPointOptions("\nBoundary üzerinde ilerle:");
                // Ending the point prompt cancels the drag, which RunSmart treats as cancelling
                // the whole command.
                PromptPointResult res = prompts.AcquirePoint(opt);

                if (res.Status != PromptStatus.OK)
                    return SamplerStatus.Cancel;

                // The raw cursor is stored before the snap check, so WorldDraw can measure how far
                // it is from the snapped vertex.
                rawPoint = res.Value;

                var target = CloseKanalManual.FindNearestVertexGlobal(res.Value);

                // NoChange is returned while the cursor stays nearest the same vertex, so the
                // preview only updates when the snapped vertex changes.
                if (target == CurrentVertex)
                    return SamplerStatus.NoChange;

                CurrentVertex = target;
                return SamplerStatus.OK;



            }

            /// <summary>
            /// Draws with a fixed color index and lineweight; nothing drawn here is added to the
            /// drawing.
            /// </summary>
            protected override bool WorldDraw(WorldDraw draw)
            {
                // ⚠️ WorldDraw = sadece GORSEL önizleme, hiçbir etkisi yok TIN/Surface boundary'e

                var traits = draw.SubEntityTraits;
                traits.Color = 240;
                traits.LineWeight = LineWeight.LineWeight030;

                // 🔹 committed path
                for (int i = 0; i < committed.Count - 1; i++)
                    draw.Geometry.WorldLine(committed[i], committed[i + 1]);

                // 🔥 EĞER MOUSE VERTEX'E YAKINSA → PATH ÇİZ
                // Aksi halde düz çizgi çiz (pick point)
                double distToVertex = rawPoint.DistanceTo(CurrentVertex);

                // Within 5 drawing units of the snapped vertex the step is shown along the active
                // loop; farther away a straight line to the cursor is shown instead.
                if (distToVertex < 5.0) // Vertex'e yakın
                {
                    // ⚠️ CurrentVertex (mouse'a en yakın vertex) start'tan CurrentVertex'a REAL PATH GÖSTER
                    var segment = CloseKanalManual.FindPathOnActiveLoop(start, CurrentVertex);

                    for (int i = 0; i < segment.Count - 1; i++)
                        draw.Geometry.WorldLine(segment[i], segment[i + 1]);
                }
                else
                {
                    // Mouse vertex'ten uzak → sadece düz çizgi (serbest pick point)
                    draw.Geometry.WorldLine(start, rawPoint);
                }

                return true;
            }

            // ================= ESKİSİ =================
            protected bool WorldDrawWithDefaultTraits(WorldDraw draw)
            {
                // ⚠️ WorldDraw = sadece GORSEL önizleme, hiçbir etkisi yok TIN/Surface boundary'e

                // 🔹 committed path
                for (int i = 0; i < committed.Count - 1; i++)
                    draw.Geometry.WorldLine(committed[i], committed[i + 1]);

                // 🔥 EĞER MOUSE VERTEX'E YAKINSA → PATH ÇİZ
                // Aksi halde düz çizgi çiz (pick point)
                double distToVertex = rawPoint.DistanceTo(CurrentVertex);

                if (distToVertex < 5.0) // Vertex'e yakın
                {
                    // ⚠️ CurrentVertex (mouse'a en yakın vertex) start'tan CurrentVertex'a REAL PATH GÖSTER
                    var segment = CloseKanalManual.FindPathOnActiveLoop(start, CurrentVertex);

                    for (int i = 0; i < segment.Count - 1; i++)
                        draw.Geometry.WorldLine(segment[i], segment[i + 1]);
                }
                else
                {
                    // Mouse vertex'ten uzak → sadece düz çizgi (serbest pick point)
                    draw.Geometry.WorldLine(start, rawPoint);
                }

                return true;
            }
        }
    }
}
