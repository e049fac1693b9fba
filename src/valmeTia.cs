/*
 * Lists text style names and finds or adds a text style per font and weight. The TIN_TOP command
 * picks a TinSurface, opens a transaction and hands the surface, transaction and database to
 * Analyze. Analyze reduces the surface's triangles to edges used by only one triangle, chains
 * those edges into point loops, and classifies each loop by whether any triangle centroid falls
 * inside it. Each loop becomes a closed Polyline, which is appended to model space when drawing is
 * enabled, and its id is sorted into the outer or inner list. Everything created runs inside the
 * caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Path = System.IO.Path;

namespace _valmeTia
{
    // ──────────────────────────────────────────────────────────────────────────
    //  TextStyleResolver
    //  Seçilen font adından AutoCAD TextStyle yaratır / mevcut olanı döndürür.
    // ──────────────────────────────────────────────────────────────────────────
    internal static class TextStyleResolver
    {
        /// <summary>
        /// Tüm text style isimlerini döndürür — UI dropdown için.
        /// </summary>
        public static List<string> GetAllTextStyleNames(Database db)
        {
            var result = new List<string>();
            // Runs its own read-only transaction, and names come back in the order the
            // TextStyleTable enumerates them.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                foreach (ObjectId id in tst)
                {
                    var rec = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    result.Add(rec.Name);
                }
                tr.Commit();
            }
            return result;
        }
        /// <summary>
        /// Needs an open transaction from the caller. Any exception, including a failed upgrade or
        /// add, falls back to the database's current text style id, so the caller gets a style id
        /// rather than an error.
        /// </summary>
        public static ObjectId GetOrCreate(Database db, Transaction tr,
                                           string fontName, bool bold)
        {
            // Captured first so the blank-font return and the catch block share the same fallback.
            var currentId = db.Textstyle;
            try
            {
                if (string.IsNullOrWhiteSpace(fontName)) return currentId;

                var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

                // Stil adı: "1E1_Arial_N" veya "1E1_Arial_Narrow_B"
                string safe     = Sanitize(fontName);
                // Example: "Arial Narrow" with bold true sanitizes to "Arial_Narrow" and yields
                // "1E1_Arial_Narrow_B". Fonts differing only in replaced characters map to one
                // shared style name.
                string styleName = $"1E1_{safe}_{(bold ? "B" : "N")}";

                if (tst.Has(styleName))
                    return tst[styleName];

                // Yeni TextStyle oluştur
                tst.UpgradeOpen();
                // The typeface is the unsanitized font name, italic is off, and character set and
                // pitch are 0.
                var rec = new TextStyleTableRecord
                {
                    Name = styleName,
                    Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(
                               fontName, bold, false, 0, 0)
                };
                var id = tst.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                return id;
            }
            catch { return currentId; }
        }

        /// <summary>
        /// Replaces invalid file name characters, spaces, semicolons and colons with underscores,
        /// then keeps at most 40 characters. Generated style names therefore stay at or below 46
        /// characters.
        /// </summary>
        private static string Sanitize(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            s = s.Replace(" ", "_").Replace(";", "_").Replace(":", "_");
            return s.Length > 40 ? s.Substring(0, 40) : s;
        }
    }
    public class TinTopologyResult
    {
        public List<ObjectId> OuterBoundaries =
            new List<ObjectId>();

        public List<ObjectId> InnerBoundaries =
            new List<ObjectId>();
    }

    public static class TinTopologyEngine
    {
        /// <summary>
        /// Distance in drawing units within which two boundary points count as the same while
        /// chains are walked.
        /// </summary>
        private const double TOL = 0.001;

        public static TinTopologyResult Analyze(
            TinSurface surf,
            Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Database db,
            bool drawPolylines = true)
        {
            var result = new TinTopologyResult();

            // Tüm triangle çıkar
            var triangles = surf.GetTriangles(false).ToList();

            var loops = BuildBoundaryLoops(triangles);

            // Polyline çiz
            BlockTableRecord space = null;

            // Model space is opened for write only when drawing, since appending entities requires
            // it.
            if (drawPolylines)
            {
                var bt =
                    (BlockTable)tr.GetObject(
                        db.BlockTableId,
                        OpenMode.ForRead);

                space =
                    (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace],
                        OpenMode.ForWrite);
            }
            foreach (var loop in loops)
            {
                // A loop around a void encloses no centroids and is counted as inner; a loop
                // enclosing any centroid is counted as outer.
                bool isOuter =
                    LoopContainsTriangle(loop, triangles);

                var poly =
                    new Polyline();

                // Vertices go in walk order with zero bulge and widths. The start point is not
                // repeated at the end because Closed joins the last vertex back to it.
                for (int i = 0; i < loop.Count; i++)
                {
                    poly.AddVertexAt(
                        i,
                        loop[i],
                        0,
                        0,
                        0);
                }

                poly.Closed = true;

                if (drawPolylines)
                {
                    if (isOuter)
                        poly.ColorIndex = 2; // sarı
                    else
                        poly.ColorIndex = 6; // magenta

                    space.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);
                }

                if (isOuter) result.OuterBoundaries.Add(poly.ObjectId);
                else result.InnerBoundaries.Add(poly.ObjectId);
            }

            return result;
        }

        /// <summary>
        /// Stops at the first centroid found inside the loop. Example: triangle (0,0),(3,0),(0,3)
        /// has centroid (1,1).
        /// </summary>
        private static bool LoopContainsTriangle(List<Point2d> loop, List<TinSurfaceTriangle> tris)
        {
            // triangle merkezi loop içindeyse outer
            foreach (var tri in tris)
            {
                var p1 = tri.Vertex1.Location;
                var p2 = tri.Vertex2.Location;
                var p3 = tri.Vertex3.Location;

                Point2d cp = new Point2d(
                    (p1.X + p2.X + p3.X) / 3.0,
                    (p1.Y + p2.Y + p3.Y) / 3.0
                );

                if (PointInside(loop, cp))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Even-odd ray casting: for each edge that straddles the point's Y, it computes where the
        /// edge crosses that horizontal line and toggles when the point lies left of it. Horizontal
        /// edges never straddle, so the divisor is never zero. Example: square
        /// (0,0),(2,0),(2,2),(0,2) with point (1,1) crosses once at X=2, giving true.
        /// </summary>
        private static bool PointInside(List<Point2d> poly, Point2d p)
        {
            bool inside = false;

            int j = poly.Count - 1;

            for (int i = 0; i < poly.Count; i++)
            {
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    (p.X < (poly[j].X - poly[i].X) *
                    (p.Y - poly[i].Y) /
                    (poly[j].Y - poly[i].Y) + poly[i].X))
                {
                    inside = !inside;
                }

                j = i;
            }

            return inside;
        }
        /// <summary>
        /// Scales coordinates by 1000 and truncates toward zero, so (12.3456, -0.0019) becomes
        /// (12345, -1). Equality compares both longs.
        /// </summary>
        private struct QPt : IEquatable<QPt>
        {
            public long X;
            public long Y;

            public QPt(Point2d p)
            {
                X = (long)(p.X * 1000);
                Y = (long)(p.Y * 1000);
            }

            public bool Equals(QPt other)
            {
                return X == other.X && Y == other.Y;
            }

            public override int GetHashCode()
            {
                return (int)(X ^ (Y << 1));
            }
        }
        

        /// <summary>
        /// An edge used by exactly one triangle lies on a boundary. Edges are counted by
        /// coordinates rounded to six decimals, but chained through keys built from thousandths.
        /// </summary>
        private static List<List<Point2d>> BuildBoundaryLoops(List<TinSurfaceTriangle> tris)
        {
            // edge -> count
            var edgeCount = new Dictionary<string, int>();

            // edge -> raw points
            var edgePoints =
                new Dictionary<string, Tuple<Point2d, Point2d>>();

            // --- build boundary edges
            foreach (var tri in tris)
            {
                Point3d p1 = tri.Vertex1.Location;
                Point3d p2 = tri.Vertex2.Location;
                Point3d p3 = tri.Vertex3.Location;

                AddEdge(edgeCount, edgePoints, p1, p2);
                AddEdge(edgeCount, edgePoints, p2, p3);
                AddEdge(edgeCount, edgePoints, p3, p1);
            }

            // only boundary edges
            var boundaryEdges = edgeCount
                .Where(x => x.Value == 1)
                .Select(x => edgePoints[x.Key])
                .ToList();

            // --- build adjacency map
            var endpointMap =
                new Dictionary<long, List<int>>();

            // Each key packs truncated X*1000 into the high 32 bits and XORs in Y*1000. For
            // example, (1.5, 2.25) gives (1500 << 32) ^ 2250. Each edge index is listed under both
            // of its endpoints.
            for (int i = 0; i < boundaryEdges.Count; i++)
            {
                var e = boundaryEdges[i];

                long k1 =
                    ((long)(e.Item1.X * 1000) << 32) ^
                    (long)(e.Item1.Y * 1000);

                long k2 =
                    ((long)(e.Item2.X * 1000) << 32) ^
                    (long)(e.Item2.Y * 1000);

                if (!endpointMap.ContainsKey(k1))
                    endpointMap[k1] = new List<int>();

                if (!endpointMap.ContainsKey(k2))
                    endpointMap[k2] = new List<int>();

                endpointMap[k1].Add(i);
                endpointMap[k2].Add(i);
            }

            // --- connect chains
            var loops = new List<List<Point2d>>();
            // Marks edges already placed in a loop, so each boundary edge ends up in at most one
            // loop.
            bool[] used = new bool[boundaryEdges.Count];

            for (int start = 0; start < boundaryEdges.Count; start++)
            {
                if (used[start])
                    continue;

                var edge = boundaryEdges[start];

                var loop = new List<Point2d>();

                var firstPt = edge.Item1;
                var currentPt = edge.Item2;

                loop.Add(firstPt);
                loop.Add(currentPt);
                used[start] = true;

                while (true)
                {
                    long cKey =
                        ((long)(currentPt.X * 1000) << 32) ^
                        (long)(currentPt.Y * 1000);

                    bool found = false;

                    // Takes the first unused edge touching the current point, whose far end
                    // becomes the new current point. Returning to the start closes the loop
                    // without adding the start point again.
                    foreach (int idx in endpointMap[cKey])
                    {
                        if (used[idx])
                            continue;

                        var e = boundaryEdges[idx];

                        if (Distance(e.Item1, currentPt) < TOL)
                        {
                            currentPt = e.Item2;
                            used[idx] = true;
                            found = true;
                        }
                        else if (Distance(e.Item2, currentPt) < TOL)
                        {
                            currentPt = e.Item1;
                            used[idx] = true;
                            found = true;
                        }

                        if (found)
                        {
                            if (Distance(currentPt, firstPt) < TOL)
                                break;

                            loop.Add(currentPt);
                            break;
                        }
                    }

                    // With no unused neighbour, the chain ends with the points collected so far.
                    if (!found)
                        break;

                    if (Distance(currentPt, firstPt) < TOL)
                        break;
                }

                // A lone edge gives only two points and is dropped.
                if (loop.Count > 2)
                    loops.Add(loop);
            }

            return loops;
        }

        /// <summary>
        /// Looks the edge up in both directions, so a second triangle sharing the edge raises the
        /// existing count. Example: a=(1,2), b=(3,4) gives "1|2|3|4" and "3|4|1|2", and the
        /// neighbour adding b to a finds the first key as its reversed form. Only the first
        /// direction's points are stored, and Z is ignored.
        /// </summary>
        private static void AddEdge(
            Dictionary<string, int> count,
            Dictionary<string, Tuple<Point2d, Point2d>> pts,
            Point3d a,
            Point3d b)
        {
            string k1 =
                $"{Math.Round(a.X, 6)}|{Math.Round(a.Y, 6)}|" +
                $"{Math.Round(b.X, 6)}|{Math.Round(b.Y, 6)}";

            string k2 =
                $"{Math.Round(b.X, 6)}|{Math.Round(b.Y, 6)}|" +
                $"{Math.Round(a.X, 6)}|{Math.Round(a.Y, 6)}";

            if (count.ContainsKey(k1))
                count[k1]++;
            else if (count.ContainsKey(k2))
                count[k2]++;
            else
            {
                count[k1] = 1;
                pts[k1] =
                    Tuple.Create(
                        new Point2d(a.X, a.Y),
                        new Point2d(b.X, b.Y));
            }
        }

        private static double Distance(Point2d a, Point2d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }

    public class TinTopologyCommand
    {
        [CommandMethod("TIN_TOP")]
        public static void Run()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            var opts = new PromptEntityOptions("\nTIN Surface seç:");
            opts.SetRejectMessage("\nTIN Surface seçmelisiniz.");
            // Passing true allows exactly TinSurface and not derived classes.
            opts.AddAllowedClass(typeof(TinSurface), true);

            var res = ed.GetEntity(opts);

            if (res.Status != PromptStatus.OK)
                return;

            // The document lock is needed because the command writes polylines to model space.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var surf =
                    tr.GetObject(
                        res.ObjectId,
                        OpenMode.ForRead)
                    as TinSurface;

                TinTopologyResult result =
                    TinTopologyEngine.Analyze(
                        surf,
                        tr,
                        db,
                        true);

                ed.WriteMessage(
                    $"\nOuter: {result.OuterBoundaries.Count}");

                ed.WriteMessage(
                    $"\nInner: {result.InnerBoundaries.Count}");

                // Committing is what keeps the new polylines in the drawing.
                tr.Commit();
            }
        }
    }
}
