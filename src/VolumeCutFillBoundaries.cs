/*
 * Draws plan-view outlines of the positive and negative height zones between two picked TIN
 * surfaces. Run builds a temporary volume surface from the two picks and pastes it into a
 * temporary TIN to read its triangles. It sorts each triangle by the sign of its mean height, and
 * counts edges per sign with AddEdge through the direction-free Edge key. Edges seen once are
 * drawn by DrawEdges, then both temporary surfaces are erased before the single transaction
 * commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;


using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;


namespace _valmeTia
{
    public class VolumeCutFillBoundaries
    {
        [CommandMethod("VOLCUT_BOUNDARY")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // A Null id means the prompt was cancelled or failed, so the command ends before any
            // lock or transaction is opened.
            ObjectId obj1 = AskSurface(ed, "\nA surface seç:");
            if (obj1 == ObjectId.Null) return;

            ObjectId obj2 = AskSurface(ed, "\nR surface seç:");
            if (obj2 == ObjectId.Null) return;

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TinSurface a = (TinSurface)tr.GetObject(obj1, OpenMode.ForRead);
                    TinSurface r = (TinSurface)tr.GetObject(obj2, OpenMode.ForRead);

                    // temporary Volume Surface
                    ObjectId volId =
                        TinVolumeSurface.Create(
                            "TMP_VOL_" + DateTime.Now.Ticks,
                            a.ObjectId,
                            r.ObjectId);

                    TinVolumeSurface vs = (TinVolumeSurface)tr.GetObject(volId, OpenMode.ForWrite);
                    vs.Rebuild();

                    // yeni TIN oluştur → üçgenleri al
                    ObjectId tinId = TinSurface.Create(db, "TMP_VOL_TIN_" + DateTime.Now.Ticks);
                    TinSurface tin = (TinSurface)tr.GetObject(tinId, OpenMode.ForWrite);
                    // Pasting copies the volume surface's triangulation into an ordinary TIN,
                    // whose Triangles the loop below reads; vertex Z is the height difference.
                    tin.PasteSurface(volId);

                    
                    // Each dictionary counts how many triangles of that sign use each edge; an
                    // edge used by two same-sign triangles is inside that zone.
                    Dictionary<Edge, int> Pos = new Dictionary<Edge, int>();
                    Dictionary<Edge, int> Neg = new Dictionary<Edge, int>();

                    foreach (TinSurfaceTriangle tri in tin.Triangles)
                    {
                        var v1 = tri.Vertex1.Location;
                        var v2 = tri.Vertex2.Location;
                        var v3 = tri.Vertex3.Location;

                        // A mean of exactly 0 counts as Pos; e.g. Z values 0.3, -0.1, -0.5 average
                        // -0.1, so the triangle goes to Neg.
                        double dz = (v1.Z + v2.Z + v3.Z) / 3.0;

                        Edge e1 = new Edge(new Point2d(v1.X, v1.Y), new Point2d(v2.X, v2.Y));
                        Edge e2 = new Edge(new Point2d(v2.X, v2.Y), new Point2d(v3.X, v3.Y));
                        Edge e3 = new Edge(new Point2d(v3.X, v3.Y), new Point2d(v1.X, v1.Y));

                        var dict = dz >= 0 ? Pos : Neg;

                        AddEdge(dict, e1);
                        AddEdge(dict, e2);
                        AddEdge(dict, e3);
                    }

                    // 🔥 boundary edges
                    var posEdges = Pos.Where(e => e.Value == 1).Select(e => e.Key).ToList();
                    // An edge counted once borders its zone: it either touches a triangle of the
                    // other sign, putting it in both lists, or lies on the surface's rim.
                    var negEdges = Neg.Where(e => e.Value == 1).Select(e => e.Key).ToList();

                    DrawEdges(tr, db, posEdges, 1);  // Red fill
                    DrawEdges(tr, db, negEdges, 5);  // Blue cut

                    ed.WriteMessage($"\nPosEdges: {posEdges.Count}   NegEdges: {negEdges.Count}");

                    // Erasing both temporary surfaces before Commit leaves only the drawn lines in
                    // the drawing.
                    tin.Erase();
                    vs.Erase();

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Ends are stored sorted by X then Y, so two triangles sharing a side build equal keys;
        /// e.g. (5,2)-(3,7) stores A=(3,7), B=(5,2). Points must match exactly.
        /// </summary>
        private struct Edge : IEquatable<Edge>
        {
            public Point2d A;
            public Point2d B;

            public Edge(Point2d a, Point2d b)
            {
                // her kenar aynı yönlü olsun diye sıralı tutuyoruz
                if (a.X < b.X || (a.X == b.X && a.Y < b.Y))
                {
                    A = a; B = b;
                }
                else
                {
                    A = b; B = a;
                }
            }

            public bool Equals(Edge other) =>
                A.Equals(other.A) && B.Equals(other.B);

            public override int GetHashCode() =>
                A.GetHashCode() ^ B.GetHashCode();
        }
        private static void AddEdge(Dictionary<Edge, int> dict, Edge e)
        {
            if (!dict.ContainsKey(e))
                dict[e] = 0;

            dict[e]++;
        }

        /// <summary>
        /// Each edge becomes its own two-vertex polyline in model space with the given colour
        /// index; edges are not joined into chains.
        /// </summary>
        private static void DrawEdges(Transaction tr, Database db, List<Edge> edges, short color)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord btr =
                (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            foreach (var edge in edges)
            {
                Polyline pl = new Polyline();
                pl.AddVertexAt(0, edge.A, 0, 0, 0);
                pl.AddVertexAt(1, edge.B, 0, 0, 0);
                pl.ColorIndex = color;

                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
        }

        /// <summary>
        /// Only TinSurface and its subclasses are accepted; any status other than OK returns
        /// ObjectId.Null.
        /// </summary>
        private static ObjectId AskSurface(Editor ed, string msg)
        {
            PromptEntityOptions peo = new PromptEntityOptions(msg);
            peo.SetRejectMessage("\nTinSurface seç.");
            peo.AddAllowedClass(typeof(TinSurface), true);

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
                return ObjectId.Null;

            return per.ObjectId;
        }
    }
}
