/*
 * Copies a Civil 3D TIN surface's triangle edges into a new TIN surface as breaklines. Run prompts
 * for a surface and collects each triangle edge once in a set keyed by the Edge struct, whose
 * endpoint ordering makes an edge equal to its reverse. Each unique edge becomes a two-vertex 3D
 * polyline in model space. All of these polylines are added as standard breaklines to a new
 * surface named after the source plus "_BAKE", which is then rebuilt. Everything runs inside one
 * document lock and one transaction, which is committed at the end.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;

namespace _valmeTia
{
    public class TinTopologyBake
    {
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            PromptEntityOptions peo = new PromptEntityOptions("\nTIN Surface seç:");
            peo.SetRejectMessage("\nTIN Surface seçmelisiniz.");
            peo.AddAllowedClass(typeof(TinSurface), true);

            PromptEntityResult per = ed.GetEntity(peo);
            // Cancel or any other non-OK status ends the command before the document is locked or
            // a transaction is started.
            if (per.Status != PromptStatus.OK)
                return;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TinSurface tin = tr.GetObject(per.ObjectId, OpenMode.ForRead) as TinSurface;
                if (tin == null) return;

                ed.WriteMessage($"\nTriangle count: {tin.Triangles.Count}");

                // Yeni surface
                ObjectId newTinId = TinSurface.Create(db, tin.Name + "_BAKE");
                // The new surface starts empty, so the breaklines added below are its only data in
                // this method.
                TinSurface newTin = tr.GetObject(newTinId, OpenMode.ForWrite) as TinSurface;

                // Edge dedupe
                HashSet<Edge> edges = new HashSet<Edge>();

                // Each triangle yields three edges, and an edge shared by two triangles is added
                // twice but stored once. The unique count is therefore usually well below three
                // times the triangle count.
                foreach (TinSurfaceTriangle tri in tin.Triangles)
                {
                    Point3d p1 = tri.Vertex1.Location;
                    Point3d p2 = tri.Vertex2.Location;
                    Point3d p3 = tri.Vertex3.Location;

                    edges.Add(new Edge(p1, p2));
                    edges.Add(new Edge(p2, p3));
                    edges.Add(new Edge(p3, p1));
                }

                ed.WriteMessage($"\nUnique edges: {edges.Count}");

                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                // Breakline objectIds
                ObjectIdCollection breaklineIds = new ObjectIdCollection();

                int count = 0;

                foreach (Edge e in edges)
                {
                    // The polyline joins model space and the transaction before its vertices are
                    // appended, and each vertex is then registered with the transaction as newly
                    // created.
                    Polyline3d pl = new Polyline3d();
                    btr.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);

                    PolylineVertex3d vA = new PolylineVertex3d(e.A);
                    pl.AppendVertex(vA);
                    tr.AddNewlyCreatedDBObject(vA, true);
                    PolylineVertex3d vB = new PolylineVertex3d(e.B);
                    pl.AppendVertex(vB);
                    tr.AddNewlyCreatedDBObject(vB, true);

                    breaklineIds.Add(pl.ObjectId);
                    count++;

                    // Progress is printed each time the count reaches a multiple of 10000.
                    if (count % 10000 == 0)
                        ed.WriteMessage($"\nEdges processed: {count}");
                }

                // Breakline'ları ekle
                newTin.BreaklinesDefinition.AddStandardBreaklines(
                    breaklineIds,
                    1.0,
                    1.0,
                    0.0,
                    0.0
                );

                // Regenerates the new surface from the breaklines just added, before the commit.
                newTin.Rebuild();
                
                ed.WriteMessage("\nBake tamamlandı.");

                tr.Commit();
            }
        }

        /// <summary>
        /// Value key for an undirected edge: endpoints are ordered by X, then Y. Both new
        /// Edge((5,1,0),(2,3,0)) and new Edge((2,3,0),(5,1,0)) store A=(2,3,0), B=(5,1,0). When X
        /// and Y both tie, the second argument becomes A.
        /// </summary>
        private struct Edge
        {
            public Point3d A;
            public Point3d B;

            public Edge(Point3d a, Point3d b)
            {
                if (a.X < b.X || (a.X == b.X && a.Y < b.Y))
                {
                    A = a;
                    B = b;
                }
                else
                {
                    A = b;
                    B = a;
                }
            }

            /// <summary>
            /// XOR is symmetric, so the hash does not depend on which endpoint ended up as A.
            /// </summary>
            public override int GetHashCode()
            {
                return A.GetHashCode() ^ B.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (!(obj is Edge)) return false;
                Edge o = (Edge)obj;
                // Point3d.IsEqualTo compares with the default geometric tolerance, not exact
                // equality.
                return A.IsEqualTo(o.A) && B.IsEqualTo(o.B);
            }
        }
    }
}
