/*
 * Traces closed outlines of the areas where a volume surface built from two picked TIN surfaces
 * has negative height. Run pastes that volume into a temporary TIN and keeps the triangles with
 * negative mean height, flattened to 2D. SplitComponents groups them into edge-connected pieces,
 * and BuildBoundaryLoops turns each piece's once-used sides into point chains. Run draws each
 * chain as a closed polyline, then erases both temporary surfaces and commits. Grouping and
 * walking match points within XY_EQ, while edge counting and adjacency lookups need exact
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;



namespace _valmeTia
{ 
public class VolumeZeroEdge
{
    private struct Tri2
    {
        public Point2d A, B, C;
        public Tri2(Point2d a, Point2d b, Point2d c)
        {
            A = a;
            B = b;
            C = c;
        }
    }

    /// <summary>
    /// Ends are sorted by X then Y, so both triangles on a shared side build equal keys; with no
    /// Equals override, the dictionary uses the struct's default value equality.
    /// </summary>
    private struct EdgeKey
    {
        public Point2d A, B;
        public EdgeKey(Point2d a, Point2d b)
        {
            if (a.X < b.X || (a.X == b.X && a.Y < b.Y))
            {
                A = a; B = b;
            }
            else
            {
                A = b; B = a;
            }
        }
    }

    /// <summary>
    /// Same treats two points as one when they differ by less than 0.01 in both X and Y.
    /// </summary>
    private const double XY_EQ = 0.01;
    private const double MIN_LOOP_AREA = 0.001;

    public static void Run()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;

        ObjectId surf1Id = SelectSurface("\nReferans yüzey:");
        if (surf1Id == ObjectId.Null) return;

        ObjectId surf2Id = SelectSurface("\nİşlem yüzeyi:");
        if (surf2Id == ObjectId.Null) return;

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            TinSurface surface1 = (TinSurface)tr.GetObject(surf1Id, OpenMode.ForRead);
            TinSurface surface2 = (TinSurface)tr.GetObject(surf2Id, OpenMode.ForRead);

            var volumeId = TinVolumeSurface.Create(
                "TEMP_VOL_" + Guid.NewGuid().ToString(),
                surface1.ObjectId,
                surface2.ObjectId
            );

            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            // The temporary TIN takes the drawing's first surface style, so at least one surface
            // style must exist.
            ObjectId styleId = civilDoc.Styles.SurfaceStyles[0];

string tinName = "TEMP_SURF_" + Guid.NewGuid().ToString();

ObjectId tinSurfId =
    TinSurface.Create(tinName, styleId);

            TinSurface newTinSurface = (TinSurface)tr.GetObject(tinSurfId, OpenMode.ForWrite);
            newTinSurface.PasteSurface(volumeId);
            newTinSurface.Rebuild();

            ed.WriteMessage("\nVolume surface TIN'e paste edildi");

            // 🔹 V volume için boundary üret
            var volTris = new List<Tri2>();

            foreach (TinSurfaceTriangle tri in newTinSurface.Triangles)
            {
                Point3d p1 = tri.Vertex1.Location;
                Point3d p2 = tri.Vertex2.Location;
                Point3d p3 = tri.Vertex3.Location;

                double v = (p1.Z + p2.Z + p3.Z) / 3.0;
                // Only negative means are kept; e.g. Z values -0.2, 0.1, -0.5 average -0.2 and are
                // kept, while a mean of exactly 0 is dropped.
                if (v < 0)
                {
                    volTris.Add(new Tri2(
                        new Point2d(p1.X, p1.Y),
                        new Point2d(p2.X, p2.Y),
                        new Point2d(p3.X, p3.Y)));
                }
            }
            ed.WriteMessage($"\n[DEBUG] negTris count = {volTris.Count}");

            // Separate negative areas get separate adjacency graphs, so areas touching only at a
            // corner do not merge their outlines.
            var components = SplitComponents(volTris);
            ed.WriteMessage($"\n[DEBUG] components = {components.Count}");

            var boundarySegments = new List<List<Point2d>>();
            foreach (var comp in components)
            {
                boundarySegments.AddRange(BuildBoundaryLoops(comp));
            }

            // Tüm boundaries'i çiz
            ed.WriteMessage($"\n[DEBUG] loops = {boundarySegments.Count}");

            BlockTable btVol = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord btrVol = (BlockTableRecord)tr.GetObject(btVol[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            foreach (var loop in boundarySegments)
            {
                Polyline pl = new Polyline();
                for (int i = 0; i < loop.Count; i++)
                    pl.AddVertexAt(i, loop[i], 0, 0, 0);
                // A closed walk already ends with its start point again; Closed adds the segment
                // back to the first vertex.
                pl.Closed = true;
                btrVol.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }

            // The outlines are drawn, so the temporary surfaces go.
            newTinSurface.Erase();
            tr.GetObject(volumeId, OpenMode.ForWrite).Erase();
            
            tr.Commit();
        }
    }

    /// <summary>
    /// Depth-first flood fill over indices in which each popped triangle is compared with every
    /// unvisited one, so cost grows with the square of the count. A triangle can be pushed twice,
    /// hence the second visited check after popping.
    /// </summary>
    private static List<List<Tri2>> SplitComponents(List<Tri2> tris)
    {
        var comps = new List<List<Tri2>>();
        var visited = new bool[tris.Count];

        for (int s = 0; s < tris.Count; s++)
        {
            if (visited[s]) continue;

            var comp = new List<Tri2>();
            var stack = new Stack<int>();
            stack.Push(s);

            while (stack.Count > 0)
            {
                int idx = stack.Pop();
                if (visited[idx]) continue;

                visited[idx] = true;
                comp.Add(tris[idx]);

                for (int i = 0; i < tris.Count; i++)
                {
                    if (visited[i]) continue;
                    if (ShareEdge(tris[idx], tris[i]))
                        stack.Push(i);
                }
            }
            comps.Add(comp);
        }
        return comps;
    }

    /// <summary>
    /// Neighbours need at least two corners of a matched in b within XY_EQ; e.g. (0,0),(1,0),(0,1)
    /// and (1,0),(0,1),(1,1) match two corners and share a side.
    /// </summary>
    private static bool ShareEdge(Tri2 a, Tri2 b)
    {
        int match = 0;
        if ((Same(a.A, b.A) || Same(a.A, b.B) || Same(a.A, b.C))) match++;
        if ((Same(a.B, b.A) || Same(a.B, b.B) || Same(a.B, b.C))) match++;
        if ((Same(a.C, b.A) || Same(a.C, b.B) || Same(a.C, b.C))) match++;
        return match >= 2;
    }

    private static bool Same(Point2d a, Point2d b)
    {
        return Math.Abs(a.X - b.X) < XY_EQ && Math.Abs(a.Y - b.Y) < XY_EQ;
    }

    /// <summary>
    /// Sides used once in the piece form its outline; they are linked both ways in adj and walked
    /// into chains, and used keeps any outline from being emitted twice.
    /// </summary>
    private static List<List<Point2d>> BuildBoundaryLoops(List<Tri2> tris)
    {
        var edgeCount = new Dictionary<EdgeKey, int>();

        void CountEdge(Point2d a, Point2d b)
        {
            var key = new EdgeKey(a, b);
            if (!edgeCount.ContainsKey(key)) edgeCount[key] = 0;
            edgeCount[key]++;
        }

        foreach (var t in tris)
        {
            CountEdge(t.A, t.B);
            CountEdge(t.B, t.C);
            CountEdge(t.C, t.A);
        }

        // Sadece 1 kez geçen kenarlar → boundary
        List<EdgeKey> boundaryEdges =
            edgeCount.Where(x => x.Value == 1).Select(x => x.Key).ToList();

        // Graph oluştur
        var adj = new Dictionary<Point2d, List<Point2d>>();

        void AddAdj(Point2d a, Point2d b)
        {
            if (!adj.ContainsKey(a)) adj[a] = new List<Point2d>();
            adj[a].Add(b);
        }

        foreach (var e in boundaryEdges)
        {
            AddAdj(e.A, e.B);
            AddAdj(e.B, e.A);
        }

        var loops = new List<List<Point2d>>();
        // Holds the steps already taken, both ways, so an outline that was walked is not walked
        // again from any of its steps.
        var used = new HashSet<(Point2d, Point2d)>();

        // At each point this takes the first neighbour that is neither the previous point nor an
        // already used step. It stops when none is left or the walk returns within XY_EQ of start.
        // A square made of two triangles yields five points: start, the other three corners, and
        // start again.
        void Walk(Point2d start, Point2d next)
        {
            if (used.Contains((start, next))) return;
            used.Add((start, next));
            used.Add((next, start));

            var path = new List<Point2d>();
            Point2d prev = start;
            Point2d cur = next;

            path.Add(start);

            while (true)
            {
                path.Add(cur);

                if (!adj.ContainsKey(cur)) break;

                var nextCandidates = adj[cur];
                Point2d? nextNode = null;

                foreach (var p in nextCandidates)
                {
                    if (Same(p, prev)) continue;
                    if (used.Contains((cur, p))) continue;

                    nextNode = p;
                    break;
                }

                if (nextNode == null) break;

                used.Add((cur, nextNode.Value));
                used.Add((nextNode.Value, cur));

                prev = cur;
                cur = nextNode.Value;

                if (Same(cur, start)) break;
            }

            // Chains of fewer than three points enclose no area and are dropped.
            if (path.Count >= 3) loops.Add(path);
        }

        foreach (var e in boundaryEdges)
        {
            Walk(e.A, e.B);
            // The reverse walk returns at once when the forward walk has already marked this edge
            // in both directions.
            Walk(e.B, e.A);
        }

        return loops;
    }

    /// <summary>
    /// Reads the active document's editor itself and returns ObjectId.Null unless the prompt ends
    /// with OK.
    /// </summary>
    private static ObjectId SelectSurface(string msg)
    {
        var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                 .DocumentManager.MdiActiveDocument.Editor;

        Autodesk.AutoCAD.EditorInput.PromptEntityOptions peo =
            new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(msg);

        peo.SetRejectMessage("\nTinSurface seçmelisiniz.");
        peo.AddAllowedClass(typeof(TinSurface), true);

        Autodesk.AutoCAD.EditorInput.PromptEntityResult per =
            ed.GetEntity(peo);

        if (per.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            return ObjectId.Null;

        return per.ObjectId;
    }
}
}
