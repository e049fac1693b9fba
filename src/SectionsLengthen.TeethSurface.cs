/*
 * Helpers for a Windows Forms form that edit 3D point sequences and polylines in a Civil 3D
 * drawing. They interpolate points along an offset list, remove repeated or stacked vertices, push
 * vertically stacked vertices apart in plan, find crossings between segment chains, and build a
 * TIN surface from 3D polylines clipped to another surface's border. AdjustVerticalVertices chains
 * RemoveDuplicatePoints, RemoveMiddleVertexInTriple and CalculateGeneralDirection before it shifts
 * points with OffsetPoint. produceTeethSurface uses the form's members AcadDoc, the transaction
 * field str and listBox2, so those must be set up before it runs.
 */
using System.Windows.Forms;
using System;
using Autodesk.AutoCAD.DatabaseServices;
using System.Security.Permissions;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Data.SQLite;
using System.Data;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia
{
    public partial class SectionsLengthen : System.Windows.Forms.Form
    {
        /// <summary>
        /// Expects offsets in ascending order and points indexed in step with them. It linearly
        /// interpolates between the first pair whose offsets bracket targetOffset. For example,
        /// offsets [0,10], points (0,0,0) and (10,0,5), and target 4 give t=0.4 and the point
        /// (4,0,2). Targets outside the range return the first or last point. An empty list throws
        /// from First().
        /// </summary>
        private Point3d FindPointByOffset(List<double> offsets, List<Point3d> points, double targetOffset)
        {
            // Offset değerleri arasında en yakın iki noktayı bul
            for (int i = 0; i < offsets.Count - 1; i++)
            {
                // The first bracketing pair wins, so when the target exactly equals a shared
                // offset, the earlier segment is used and t=1 yields points[i+1].
                if (offsets[i] <= targetOffset && offsets[i + 1] >= targetOffset)
                {
                    // Eğer offset aralığı çok küçükse, doğrudan noktayı döndür
                    if (Math.Abs(offsets[i + 1] - offsets[i]) < tolerance)
                        return points[i];

                    // Ara değer interpolasyonu yap (lineer interpolasyon)
                    double t = (targetOffset - offsets[i]) / (offsets[i + 1] - offsets[i]);
                    Point3d p1 = points[i];
                    Point3d p2 = points[i + 1];

                    return new Point3d(
                        p1.X + t * (p2.X - p1.X),
                        p1.Y + t * (p2.Y - p1.Y),
                        p1.Z + t * (p2.Z - p1.Z)
                    );
                }
            }

            // Hedef offset bulunamazsa, ilk veya son noktayı döndür
            return targetOffset <= offsets.First() ? points.First() : points.Last();
        }
        /// <summary>
        /// Separates vertices that share XY but differ in Z by nudging one of them minDif along the
        /// overall plan direction. For example, prev (5,0,1), current (5,0,3) and direction (1,0,0)
        /// move prev to (4.997,0,1) and then add current. If prev were the higher one, current
        /// would instead be added at (5.003,0,3). Null input, or fewer than two points, is returned
        /// unchanged as the same instance.
        /// </summary>
        private Point3dCollection AdjustVerticalVertices(Point3dCollection originalPoints, double minDif = 0.003)
        {
            if (originalPoints == null || originalPoints.Count < 2)
                return originalPoints;

            // 1. Tekrar eden noktaları temizle
            Point3dCollection cleanPoints = RemoveDuplicatePoints(originalPoints, tolerance: 1E-9);

            // Drops the middle point of three stacked at the same XY with three distinct Z values,
            // so the pairwise shifting below only sees pairs.
            Point3dCollection cleanPoints2 = RemoveMiddleVertexInTriple(cleanPoints);

            // 2. Genel yön vektörü
            Vector3d generalDirection = CalculateGeneralDirection(cleanPoints2);

            Point3dCollection resultPoints = new Point3dCollection();
            resultPoints.Add(cleanPoints2[0]); // İlk noktayı ekle

            for (int i = 1; i < cleanPoints2.Count; i++)
            {
                // Compares against the last point already emitted, which may itself have been
                // shifted, not against the raw input neighbour.
                Point3d prev = resultPoints[resultPoints.Count - 1];
                Point3d current = cleanPoints2[i];

                // XY koordinatları aynı mı?
                if (IsSameXY(prev, current, 1E-9))
                {
                    // Z farkına bak
                    if (prev.Z < current.Z)
                    {
                        // prev noktasını -minDif kadar kaydır (genel yönde)
                        Point3d movedPrev = OffsetPoint(prev, generalDirection, -minDif);

                        // resultPoints içindeki son noktayı güncelle
                        resultPoints[resultPoints.Count - 1] = movedPrev;

                        resultPoints.Add(current); // current'ı ekle
                    }
                    else if (prev.Z > current.Z)
                    {
                        // current noktasını +minDif kadar kaydır (genel yönde)
                        Point3d movedCurrent = OffsetPoint(current, generalDirection, minDif);
                        resultPoints.Add(movedCurrent);
                    }
                    else
                    {
                        // Z'ler eşitse, current'ı ekle
                        resultPoints.Add(current);
                    }
                }
                else
                {
                    // XY farklıysa, direkt ekle
                    resultPoints.Add(current);
                }
            }

            return resultPoints;
        }

        /// <summary>
        /// Keeps the first and last points. An interior point is dropped only when it shares XY
        /// with both neighbours and its Z differs from both by more than 1e-9. For example,
        /// (0,0,1),(0,0,2),(0,0,3) loses (0,0,2). Neighbours come from the input, not the result,
        /// so in a run of four stacked points both interior points can go. Collections with fewer
        /// than three points return unchanged.
        /// </summary>
        private Point3dCollection RemoveMiddleVertexInTriple(Point3dCollection points)
        {
            if (points.Count < 3) return points;

            Point3dCollection resultPoints = new Point3dCollection();
            resultPoints.Add(points[0]); // İlk noktayı ekle

            for (int i = 1; i < points.Count - 1; i++)
            {
                Point3d prev = points[i - 1];
                Point3d current = points[i];
                Point3d next = points[i + 1];

                bool sameXY_prevcur = IsSameXY(prev, current, 1e-9);
                bool sameXY_curnext = IsSameXY(current, next, 1e-9);

                if (sameXY_prevcur && sameXY_curnext)
                {
                    bool zDiffersFromBoth =
                        Math.Abs(current.Z - prev.Z) > 1e-9 &&
                        Math.Abs(current.Z - next.Z) > 1e-9;

                    if (zDiffersFromBoth)
                    {
                        // Ortadaki noktayı alma, atla — yani skip et
                        continue; // bu noktayı listeye eklemeden devam et
                    }
                    else
                    {
                        // Z komşulardan biriyle eşitse bu noktayı ekle
                        resultPoints.Add(current);
                    }
                }
                else
                {
                    // XY farklıysa bu noktayı ekle
                    resultPoints.Add(current);
                }
            }

            resultPoints.Add(points[points.Count - 1]); // Son noktayı ekle
            return resultPoints;
        }
        // XY koordinatları aynı mı kontrolü
        private bool IsSameXY(Point3d p1, Point3d p2, double tolerance = 1e-9)
        {
            // Uses a strict comparison, so a difference exactly equal to tolerance counts as
            // different.
            return Math.Abs(p1.X - p2.X) < tolerance && Math.Abs(p1.Y - p2.Y) < tolerance;
        }

        // Tekrar eden (tolerans dahil) noktaları kaldır
        private Point3dCollection RemoveDuplicatePoints(Point3dCollection points, double tolerance = 1e-9)
        {
            // Checks each point against every point kept so far, O(n²), keeping the first
            // occurrence. Unlike the adjacent-only cleaners below, it also removes repeats that
            // are far apart in the sequence.
            Point3dCollection result = new Point3dCollection();
            for (int i = 0; i < points.Count; i++)
            {
                bool isDuplicate = false;
                for (int j = 0; j < result.Count; j++)
                {
                    if (IsSamePoint(points[i], result[j], tolerance))
                    {
                        isDuplicate = true;
                        break;
                    }
                }
                if (!isDuplicate)
                {
                    result.Add(points[i]);
                }
            }
            return result;
        }

        // 3D olarak iki noktanın aynı olup olmadığı (her koordinatta tolerans ile)
        private bool IsSamePoint(Point3d p1, Point3d p2, double tolerance = 1e-9)
        {
            // Equal only when all three coordinate differences are strictly below tolerance. A box
            // test, not a distance test.
            return Math.Abs(p1.X - p2.X) < tolerance &&
                   Math.Abs(p1.Y - p2.Y) < tolerance &&
                   Math.Abs(p1.Z - p2.Z) < tolerance;
        }


        // Verilen noktayı direction yönünde distance kadar kaydır
        private Point3d OffsetPoint(Point3d point, Vector3d direction, double distance)
        {
            // Only X and Y move; Z is kept and any Z in direction is ignored. For example, (5,0,3)
            // with direction (1,0,0) and distance 0.003 becomes (5.003,0,3).
            Vector3d offsetVector = direction * distance;
            return new Point3d(
                point.X + offsetVector.X,
                point.Y + offsetVector.Y,
                point.Z
            );
        }

        // Polyline'daki genel yönü hesapla (ilk ve son noktaya bakarak)
        private Vector3d CalculateGeneralDirection(Point3dCollection points)
        {
            // Gives a unit plan vector from the first to the last point. It falls back to +X when
            // there are fewer than two points or the ends coincide in plan, so callers always get
            // a usable direction.
            if (points == null || points.Count < 2) return new Vector3d(1, 0, 0);

            Point3d first = points[0];
            Point3d last = points[points.Count - 1];

            Vector3d direction = new Vector3d(last.X - first.X, last.Y - first.Y, 0);
            if (direction.Length > 1e-9)
            {
                direction = direction.GetNormal();
            }
            else
            {
                direction = new Vector3d(1, 0, 0); // default yön
            }

            return direction;
        }

        /// <summary>
        /// Looks up the surface named by listBox2's first item and extracts its plan border. It
        /// passes that border and the given 3D polylines to surF to produce a new surface. It then
        /// clips the new surface with the border as a data-clip boundary at mid-ordinate 0.1. An
        /// empty listBox2 throws before the document is locked.
        /// </summary>
        public void produceTeethSurface(ObjectIdCollection poly3dList)
        {
            SurfaceFromPolylines surF = new SurfaceFromPolylines();
            getSurfaceIdFromName surIdFromName = new getSurfaceIdFromName();
            // Locks the document so the form can write to the drawing database.
            using (AcadDoc.LockDocument())
            {
                // Assigns the class-level transaction field str, which other members of the form
                // may also use while this block is open.
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // If the name lookup or the as-casts yield null, the
                        // NullReferenceException below skips the remaining steps silently.
                        ObjectId surfaceObjectId = surIdFromName.GetSurfaceIdFromSurfaceName(listBox2.Items[0].ToString());

                        TinSurface TinSurfRef = str.GetObject(surfaceObjectId, OpenMode.ForWrite) as TinSurface;

                        // All border ids go to brLinesID, but only the first border polyline is
                        // used as boundaryId and in the produce call.
                        ObjectIdCollection boundaryId = TinSurfRef.ExtractBorder(SurfaceExtractionSettingsType.Plan);
                        surF.brLinesID = boundaryId;
                        surF.boundaryId = boundaryId[0];
                        surF.polyLine3dCol = poly3dList;
                        // Item1 of the returned tuple is treated as the id of a TIN surface.
                        var teethTin = surF.produce3dPolyline("Steps", false, poly3dList, boundaryId[0]);
                        ObjectId teethTinId = teethTin.Item1;
                        TinSurface teethTinRef = str.GetObject(teethTinId, OpenMode.ForWrite) as TinSurface;
                        teethTinRef.BoundariesDefinition.AddBoundaries(boundaryId, 0.1, SurfaceBoundaryType.DataClip, true);
                    }
                    catch (NullReferenceException)
                    {
                    }
                    // Commit sits after the try/catch, so work done before a null hit is still
                    // saved.
                    str.Commit();
                }
            }
        }

        /// <summary>
        /// Removes the points strictly between the matches for ptOrjin and ptEnd, keeping both
        /// matched points. It edits the input collection in place and returns that same instance.
        /// For example, with matches at indices 1 and 4 of six points, indices 3 and 2 are removed
        /// and 0,1,4,5 remain. If either point is unmatched, nothing changes.
        /// </summary>
        public Point3dCollection deleteBetweenOffets(Point3dCollection piecesTeethINPUT, Point3d ptOrjin, Point3d ptEnd)
        {
            int indexA = -1, indexB = -1;

            // Noktaların index'lerini bul
            for (int i = 0; i < piecesTeethINPUT.Count; i++)
            {
                Point3d point = piecesTeethINPUT[i];

                // A later match overwrites an earlier one, so each index ends up at the last
                // occurrence within 1e-4.
                if (point.IsEqualTo(ptOrjin, new Tolerance(1e-4, 1e-4)))
                {
                    indexA = i;
                }
                if (point.IsEqualTo(ptEnd, new Tolerance(1e-4, 1e-4)))
                {
                    indexB = i;
                }
            }

            // Eğer her iki nokta da listede bulunduysa, aradaki noktaları sil
            if (indexA != -1 && indexB != -1)
            {
                int start = Math.Min(indexA, indexB);
                int end = Math.Max(indexA, indexB);

                // Aradaki noktaları sil
                for (int j = end - 1; j > start; j--) // Ters sırayla siliyoruz, index kayması olmaması için
                {
                    piecesTeethINPUT.RemoveAt(j);
                }
            }

            return piecesTeethINPUT;
        }
        /// <summary>
        /// Builds a temporary Polyline3d from the points, projects both endpoints onto it and
        /// measures their distances along it. It then takes the lowest Z among vertices in that
        /// distance window, with both endpoints' Z included. If ptEnd projects before ptOrjin, the
        /// window is empty and the fallback below applies.
        /// </summary>
        public double GetMinimumZBetweenPoints(Point3dCollection EGpointCollection, Point3d ptOrjin, Point3d ptEnd)
        {
            double minZ = double.MaxValue;
            bool ptStFound = false; // İlk noktanın bulunup bulunmadığını kontrol eden flag
            bool ptEndFound = false; // Bitiş noktasının bulunup bulunmadığını kontrol eden flag

            // This polyline is never added to the database; it only serves projection and distance
            // queries.
            Polyline3d polyEG = new Polyline3d(Poly3dType.SimplePoly, EGpointCollection, false);
            Point3d closestPointOrjSt = polyEG.GetClosestPointTo(ptOrjin, false);
            Point3d closestPointOrjEnd = polyEG.GetClosestPointTo(ptEnd, false);

            var distStart = polyEG.GetDistAtPoint(closestPointOrjSt);
            var distEnd = polyEG.GetDistAtPoint(closestPointOrjEnd);

            foreach (Point3d val2 in EGpointCollection)
            {
                var distVal2 = polyEG.GetDistAtPoint(val2);
                if (distVal2 >= distStart && distVal2 <= distEnd)
                {
                    // The endpoints' own Z values are folded into every comparison, so the result
                    // never exceeds the lower endpoint whenever any vertex falls in the window.
                    minZ = Math.Min(ptEnd.Z,
                        Math.Min(ptOrjin.Z, Math.Min(minZ, val2.Z)));
                }
            }

            // minZ still near double.MaxValue means no vertex fell in the window, so the lower
            // endpoint Z is used instead.
            if (minZ > 10000000)
                minZ = Math.Min(ptEnd.Z, ptOrjin.Z);

            return minZ;
        }
        /// <summary>
        /// Expects an ascending list and returns the exact-match index or the index of the nearest
        /// lower entry. For example, with [0,5,10], 7 gives 1, -2 gives -1 and 12 gives 2. An empty
        /// list also gives -1. Matching uses exact double equality.
        /// </summary>
        private int GetOffsetIndex(List<double> ofsetList, double sensorOffset)
        {
            // `sensorOffset`'ın hangi aralıkta olduğunu bul
            for (int j = 0; j < ofsetList.Count; j++)
            {
                if (sensorOffset == ofsetList[j])
                {
                    return j; // Tam eşleşme
                }
                else if (sensorOffset < ofsetList[j])
                {
                    return j == 0 ? -1 : j - 1; // İlk alt sınırı döndür
                }
            }
            return ofsetList.Count - 1; // Son eleman
        }
        /// <summary>
        /// Bounds may be given in either order and are inclusive. vertexList must be indexed in
        /// step with offsetList. Ties keep the first point found, and null means no offset fell in
        /// the range.
        /// </summary>
        private Point3d? GetLowestZVertexInOffsetRange(List<double> offsetList, double previousOffset, double nextOffset, List<Point3d> vertexList)
        {
            // Alt ve üst sınırları belirle
            double lowerBound = Math.Min(previousOffset, nextOffset);
            double upperBound = Math.Max(previousOffset, nextOffset);

            Point3d? lowestZPoint = null;
            double lowestZ = double.MaxValue;

            // Tüm offsetleri kontrol et
            for (int i = 0; i < offsetList.Count; i++)
            {
                double currentOffset = offsetList[i];

                // Eğer mevcut offset bu aralığa dahilse
                if (currentOffset >= lowerBound && currentOffset <= upperBound)
                {
                    Point3d currentPoint = vertexList[i];

                    // En düşük Z'yi bul
                    if (currentPoint.Z < lowestZ)
                    {
                        lowestZ = currentPoint.Z;
                        lowestZPoint = currentPoint;
                    }
                }
            }

            return lowestZPoint;
        }
        /// <summary>
        /// Removes only consecutive exact duplicates with no tolerance. A point repeated later,
        /// after a different point, is kept.
        /// </summary>
        private List<Point3d> CleanTeeth(List<Point3d> points)
        {
            List<Point3d> result = new List<Point3d>();

            if (points.Count == 0)
                return result;

            result.Add(points[0]);

            for (int i = 1; i < points.Count; i++)
            {
                Point3d last = result[result.Count - 1];
                Point3d current = points[i];

                // XYZ olarak aynı olanları atla
                if (last.X == current.X && last.Y == current.Y && last.Z == current.Z)
                {
                    continue;
                }

                result.Add(current);
            }

            return result;
        }
        /// <summary>
        /// Treats a point as a duplicate if it is within tol on each axis of any of the last
        /// lookBack kept points. With lookBack 6, a repeat of a point that is seven or more kept
        /// points back survives. This avoids an O(n²) scan while catching short back-and-forth
        /// repeats.
        /// </summary>
        private List<Point3d> CleanTeethHybridList(List<Point3d> points, int lookBack = 6, double tol = 1e-6)
        {
            List<Point3d> result = new List<Point3d>();

            if (points.Count == 0)
                return result;

            result.Add(points[0]);

            for (int i = 1; i < points.Count; i++)
            {
                Point3d current = points[i];
                bool isDuplicate = false;

                int startIdx = Math.Max(0, result.Count - lookBack);

                for (int j = startIdx; j < result.Count; j++)
                {
                    Point3d prev = result[j];
                    if (Math.Abs(prev.X - current.X) < tol &&
                        Math.Abs(prev.Y - current.Y) < tol &&
                        Math.Abs(prev.Z - current.Z) < tol)
                    {
                        isDuplicate = true;
                        break;
                    }
                }

                if (!isDuplicate)
                    result.Add(current);
            }

            return result;
        }

        /// <summary>
        /// Same algorithm as CleanTeethHybridList, working on Point3dCollection instead of
        /// List&lt;Point3d&gt;.
        /// </summary>
        private Point3dCollection CleanTeethHybrid(Point3dCollection points, int lookBack = 6, double tol = 1e-6)
        {
            Point3dCollection result = new Point3dCollection();

            if (points.Count == 0)
                return result;

            result.Add(points[0]);

            for (int i = 1; i < points.Count; i++)
            {
                Point3d current = points[i];
                bool isDuplicate = false;

                int startIdx = Math.Max(0, result.Count - lookBack);

                for (int j = startIdx; j < result.Count; j++)
                {
                    Point3d prev = result[j];
                    if (Math.Abs(prev.X - current.X) < tol &&
                        Math.Abs(prev.Y - current.Y) < tol &&
                        Math.Abs(prev.Z - current.Z) < tol)
                    {
                        isDuplicate = true;
                        break;
                    }
                }

                if (!isDuplicate)
                    result.Add(current);
            }

            return result;
        }



        /// <summary>
        /// Reads vertex positions in polyline order. ObjectId.GetObject needs an active top
        /// transaction opened by the caller, and each vertex is disposed after its position is
        /// read.
        /// </summary>
        public static Point3dCollection GetPointsFromPolyline3d(Polyline3d poly)
        {
            Point3dCollection pts = new Point3dCollection();

            foreach (ObjectId id in poly)
            {
                using (PolylineVertex3d v = id.GetObject(OpenMode.ForRead) as PolylineVertex3d)
                {
                    pts.Add(v.Position);
                }
            }
            return pts;
        }
        /// <summary>
        /// Tests every segment of one chain against every segment of the other, O(n·m).
        /// LineSegment3d intersection is true 3D, so segments that cross only in plan but at
        /// different heights report nothing. A crossing exactly at a shared vertex can be reported
        /// by both adjacent segments, which gives repeated points.
        /// </summary>
        public static List<Point3d> GetIntersectionsFromPointCollections(Point3dCollection pts1, Point3dCollection pts2)
        {
            List<Point3d> result = new List<Point3d>();

            for (int i = 0; i < pts1.Count - 1; i++)
            {
                var seg1 = new LineSegment3d(pts1[i], pts1[i + 1]);

                for (int j = 0; j < pts2.Count - 1; j++)
                {
                    var seg2 = new LineSegment3d(pts2[j], pts2[j + 1]);

                    Point3d[] intersections = seg1.IntersectWith(seg2);
                    if (intersections != null && intersections.Length > 0)
                        result.AddRange(intersections);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs inside the caller's transaction, which must stay open and be committed by the
        /// caller for the moves to persist. Vertices within groupTol of each other in X and Y form
        /// a group around the first unprocessed vertex. The highest vertex stays put, and the i-th
        /// lower vertex moves moveTolerance·i along the start-to-end plan direction. For example, Z
        /// 3,2,1 with moveTolerance 0.01 and direction (1,0) shift the Z=2 and Z=1 vertices by 0.01
        /// and 0.02. An empty polyline throws from First().
        /// </summary>
        public void AdjustVerticalVerticesWithTolerance_NoTransaction(
    Polyline3d plC,
    double moveTolerance,
    double groupTol,
    Transaction tr)
        {
            List<ObjectId> vertexIds = plC.Cast<ObjectId>().ToList();

            PolylineVertex3d first = (PolylineVertex3d)tr.GetObject(vertexIds.First(), OpenMode.ForRead);
            PolylineVertex3d last = (PolylineVertex3d)tr.GetObject(vertexIds.Last(), OpenMode.ForRead);

            Point3d ptStart = first.Position;
            Point3d ptEnd = last.Position;

            Vector2d moveDirection = new Vector2d(ptEnd.X - ptStart.X, ptEnd.Y - ptStart.Y).GetNormal();

            // Every vertex is opened for write up front, because any of them may be moved later.
            List<PolylineVertex3d> allVertices = vertexIds
                .Select(id => (PolylineVertex3d)tr.GetObject(id, OpenMode.ForWrite))
                .ToList();

            // Keyed by the instances in allVertices, which are the same objects the groups are
            // drawn from. Each vertex is therefore grouped once and moved at most once.
            HashSet<PolylineVertex3d> processedVertices = new HashSet<PolylineVertex3d>();

            foreach (PolylineVertex3d vtx in allVertices)
            {
                if (processedVertices.Contains(vtx))
                    continue;

                // Groups are measured from one seed vertex and are not chained. A vertex within
                // groupTol of a member but not of the seed is left out.
                List<PolylineVertex3d> group = allVertices
                    .Where(v => Math.Abs(v.Position.X - vtx.Position.X) <= groupTol &&
                                Math.Abs(v.Position.Y - vtx.Position.Y) <= groupTol)
                    .ToList();

                foreach (var g in group)
                    processedVertices.Add(g);

                if (group.Count > 1)
                {
                    List<PolylineVertex3d> sorted = group.OrderByDescending(v => v.Position.Z).ToList();

                    for (int i = 1; i < sorted.Count; i++)
                    {
                        Point3d pos = sorted[i].Position;
                        Vector3d offset = new Vector3d(
                            moveDirection.X * moveTolerance * i,
                            moveDirection.Y * moveTolerance * i,
                            0);

                        sorted[i].Position = pos + offset;
                    }
                }
            }
        }


        /// <summary>
        /// Same grouping and shifting as the _NoTransaction variant, but it opens its own
        /// transaction on the working database. It reopens plC by ObjectId for write, so the
        /// passed-in object may come from another transaction.
        /// </summary>
        public void AdjustVerticalVerticesWithTolerance(Polyline3d plC, double moveTolerance, double groupTol)
        {
            Database db = HostApplicationServices.WorkingDatabase;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // PolylineVertex3d'leri teker teker güncelleyelim:
                plC = tr.GetObject(plC.ObjectId, OpenMode.ForWrite) as Polyline3d;

                var vertexIds = plC.Cast<ObjectId>().ToList();

                PolylineVertex3d first = (PolylineVertex3d)tr.GetObject(vertexIds.First(), OpenMode.ForRead);
                PolylineVertex3d last = (PolylineVertex3d)tr.GetObject(vertexIds.Last(), OpenMode.ForRead);

                Point3d ptStart = first.Position;
                Point3d ptEnd = last.Position;

                Vector2d moveDirection = new Vector2d(ptEnd.X - ptStart.X, ptEnd.Y - ptStart.Y).GetNormal();

                // Tüm vertexleri alalım:
                var allVertices = vertexIds
                    .Select(id => (PolylineVertex3d)tr.GetObject(id, OpenMode.ForWrite))
                    .ToList();

                HashSet<PolylineVertex3d> processedVertices = new HashSet<PolylineVertex3d>();

                foreach (PolylineVertex3d vtx in allVertices)
                {
                    if (processedVertices.Contains(vtx))
                        continue;

                    var group = allVertices.Where(v =>
                        Math.Abs(v.Position.X - vtx.Position.X) <= groupTol &&
                        Math.Abs(v.Position.Y - vtx.Position.Y) <= groupTol).ToList();

                    foreach (var g in group)
                        processedVertices.Add(g);

                    if (group.Count > 1)
                    {
                        var sorted = group.OrderByDescending(v => v.Position.Z).ToList();

                        for (int i = 1; i < sorted.Count; i++)
                        {
                            Point3d pos = sorted[i].Position;
                            Vector3d offset = new Vector3d(
                                moveDirection.X * moveTolerance * i,
                                moveDirection.Y * moveTolerance * i,
                                0);

                            sorted[i].Position = pos + offset;
                        }
                    }
                }
                // Without this commit, the vertex moves made in this transaction would be rolled
                // back on dispose.
                tr.Commit();

            }
        }


        private void createPL2D()
        {
        }
        /// <summary>
        /// Treats points as equal when all three coordinates round to the same value at six
        /// decimals. For example, 1.0000004 and 1.0000001 share a key, while points straddling a
        /// rounding boundary do not. The first point seen for each key is kept.
        /// </summary>
        private Point3dCollection RemoveDuplicates(Point3dCollection points, double tolerance = 1e-6)
        {
            Point3dCollection filtered = new Point3dCollection();
            HashSet<string> seen = new HashSet<string>();

            foreach (Point3d pt in points)
            {
                // X, Y ve Z koordinatlarını bir string olarak tutarak hızlı kontrol yap
                string key = $"{Math.Round(pt.X, 6)}_{Math.Round(pt.Y, 6)}_{Math.Round(pt.Z, 6)}";

                if (!seen.Contains(key))
                {
                    seen.Add(key);
                    filtered.Add(pt);
                }
            }

            return filtered;
        }



        /// <summary>
        /// Disposes the designer-created components container when disposing managed resources,
        /// then lets the base Form release its handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
