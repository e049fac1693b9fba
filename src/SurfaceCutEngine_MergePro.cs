/*
 * Asks the user for a reference surface R, a working surface A and a MAX/MIN mode, then builds one
 * merged TIN surface from pieces of the two. Loops are traced from the edges that only one of A's
 * triangles uses. For each loop, the elevation difference A minus R is sampled at its centroid,
 * and the mode picks which surface supplies that area. A clipped copy of the chosen surface is
 * made per loop, all copies are pasted into a final surface, and everything runs in one
 * transaction committed at the end.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using Autodesk.Civil;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia
{
    public class SurfaceCutEngine_MergePro
    {
        public static void Run()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                // SelectSurface throws when the prompt is not answered with a pick, so a cancel
                // lands in the catch below and ends the command.
                ObjectId R = SelectSurface("\nReferans (R) TinSurface seçin:", ed);
                ObjectId A = SelectSurface("\nİşlem (A) TinSurface seçin:", ed);

                // Picking the same entity twice is rejected before any transaction opens or any
                // surface is created.
                if (R == A)
                {
                    ed.WriteMessage("\nİki farklı yüzey seçmelisiniz.");
                    return;
                }

                bool buildFromMax = AskMode(ed);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Both casts are to TinSurface, the only class SelectSurface lets the user
                    // pick.
                    TinSurface surfA = tr.GetObject(A, OpenMode.ForRead) as TinSurface;
                    TinSurface surfR = tr.GetObject(R, OpenMode.ForRead) as TinSurface;

                    List<Loop> loops = ExtractLoopsFromTriangles(surfA, surfR);

                    var ids = new List<ObjectId>();

                    foreach (var loop in loops)
                    {
                        // Positive means A lies above R at the centroid; 0 is returned when either
                        // surface has no elevation there.
                        double vol = SampleVolume(loop.Centroid, surfA, surfR);

                        TinSurface src;

                        // Example: in MAX mode a loop with vol 2.5 takes A and one with vol -1
                        // takes R; vol 0 goes to R in MAX mode and to A in MIN mode.
                        if (buildFromMax)
                            src = vol > 0 ? surfA : surfR;
                        else
                            src = vol > 0 ? surfR : surfA;

                        var surf = CreateSurfacePiece(tr, src, loop);
                        ids.Add(surf);
                    }

                    // The tick count makes the name unique per run; the final surface uses A's
                    // style.
                    ObjectId finalId = TinSurface.Create("MERGE_PRO_FINAL_" + DateTime.Now.Ticks, surfA.StyleId);
                    TinSurface finalSurf = tr.GetObject(finalId, OpenMode.ForWrite) as TinSurface;

                    foreach (var id in ids)
                        finalSurf.PasteSurface(id);

                    // Rebuild after all pastes so the final triangulation reflects every piece.
                    finalSurf.Rebuild();

                    ed.WriteMessage("\nFINAL surface oluşturuldu.");
                    // Commit comes last; if anything above throws, the using block disposes the
                    // transaction without committing it.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Only entities of exactly the TinSurface type can be picked, others get the reject
        /// message, and any non-OK prompt status becomes an exception.
        /// </summary>
        static ObjectId SelectSurface(string msg, Editor ed)
        {
            var opts = new PromptEntityOptions(msg);
            opts.SetRejectMessage("\nTIN Surface seçmelisiniz.");
            opts.AddAllowedClass(typeof(TinSurface), true);

            var res = ed.GetEntity(opts);

            if (res.Status != PromptStatus.OK)
                throw new System.Exception("Surface seçilmedi");

            return res.ObjectId;
        }

        /// <summary>
        /// MAX is the default keyword, and the method returns true only when the result string is
        /// exactly "MAX", so any other result is treated as MIN.
        /// </summary>
        static bool AskMode(Editor ed)
        {
            var opts = new PromptKeywordOptions("\nHangi mod? [MAX/MIN]");
            opts.Keywords.Add("MAX");
            opts.Keywords.Add("MIN");
            opts.Keywords.Default = "MAX";

            var res = ed.GetKeywords(opts);
            return res.StringResult == "MAX";
        }

        /// <summary>
        /// Example: zA 105.2 and zR 103.0 give 2.2; a point outside either surface throws
        /// PointNotOnEntityException, which is turned into 0.
        /// </summary>
        static double SampleVolume(Point2d p, TinSurface A, TinSurface R)
        {
            try
            {
                double zA = A.FindElevationAtXY(p.X, p.Y);
                double zR = R.FindElevationAtXY(p.X, p.Y);
                return zA - zR;
            }
            catch (PointNotOnEntityException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Every triangle adds its three edges to a counter keyed in plan. An edge shared by two
        /// triangles reaches 2, while an edge used once lies on an outer or hole boundary. Example:
        /// two triangles sharing one side give five edges, and only the four with count 1 are kept.
        /// </summary>
        static List<Loop> ExtractLoopsFromTriangles(TinSurface A, TinSurface R)
        {
            var edges = new Dictionary<EdgeKey, int>();

            foreach (TinSurfaceTriangle t in A.Triangles)
            {
                Point3d v1 = t.Vertex1.Location;
                Point3d v2 = t.Vertex2.Location;
                Point3d v3 = t.Vertex3.Location;

                AddEdge(edges, v1, v2);
                AddEdge(edges, v2, v3);
                AddEdge(edges, v3, v1);
            }

            var boundary = new List<EdgeKey>();

            foreach (var kv in edges)
                if (kv.Value == 1)
                    boundary.Add(kv.Key);

            return BuildLoops(boundary);
        }

        static void AddEdge(Dictionary<EdgeKey, int> edges, Point3d a, Point3d b)
        {
            // Z is dropped, so edges are matched by their XY position only.
            var key = new EdgeKey(new Point2d(a.X, a.Y), new Point2d(b.X, b.Y));

            if (!edges.ContainsKey(key))
                edges[key] = 0;

            edges[key]++;
        }

        /// <summary>
        /// Each pass starts from the first remaining edge and walks along edges that share the
        /// current endpoint, removing every edge it uses from the caller's list. A walk closes when
        /// it returns to the start point, and the point list then ends with that start point again.
        /// If no edge continues, the walk stops and the open chain is still kept as a loop.
        /// </summary>
        static List<Loop> BuildLoops(List<EdgeKey> edges)
        {
            var loops = new List<Loop>();

            while (edges.Count > 0)
            {
                Loop loop = new Loop();

                EdgeKey first = edges[0];
                edges.RemoveAt(0);

                loop.Pts.Add(first.A);
                loop.Pts.Add(first.B);

                Point2d current = first.B;
                bool closed = false;

                while (!closed)
                {
                    bool found = false;

                    for (int i = 0; i < edges.Count; i++)
                    {
                        var ek = edges[i];

                        // Endpoints are stored in sorted order, not walk order, so a match on A
                        // moves to B and a match on B moves to A.
                        if (ek.A.IsEqualTo(current))
                        {
                            current = edges[i].B;
                            loop.Pts.Add(current);
                            edges.RemoveAt(i);
                            found = true;
                            break;
                        }

                        if (ek.B.IsEqualTo(current))
                        {
                            current = ek.A;
                            loop.Pts.Add(current);
                            edges.RemoveAt(i);
                            found = true;
                            break;
                        }
                    }

                    if (current.IsEqualTo(first.A))
                        closed = true;
                    else if (!found)
                        break;
                }

                loop.Area = PolygonArea(loop.Pts);
                loop.Centroid = ComputeCentroid(loop.Pts);

                loops.Add(loop);
            }

            return loops;
        }

        /// <summary>
        /// Shoelace formula, where the modulo wraps the last point back to the first and a
        /// counterclockwise loop comes out positive. Example: (0,0),(1,0),(1,1),(0,1) gives terms
        /// 0+1+1+0=2, so the area is 1; a repeated closing point adds a zero term.
        /// </summary>
        static double PolygonArea(List<Point2d> pts)
        {
            double a = 0;

            for (int i = 0; i < pts.Count; i++)
            {
                var p1 = pts[i];
                var p2 = pts[(i + 1) % pts.Count];

                a += p1.X * p2.Y - p2.X * p1.Y;
            }

            return a * 0.5;
        }

        /// <summary>
        /// Arithmetic mean of the listed points, so a repeated closing point counts twice.
        /// </summary>
        static Point2d ComputeCentroid(List<Point2d> pts)
        {
            double x = 0, y = 0;

            foreach (var p in pts)
            {
                x += p.X;
                y += p.Y;
            }

            return new Point2d(x / pts.Count, y / pts.Count);
        }

        /// <summary>
        /// Makes a new surface named after the source, with the source's style, clips it to the
        /// loop's outline with a 0.001 value passed to AddBoundaries, and fills it from the whole
        /// source.
        /// </summary>
        static ObjectId CreateSurfacePiece(Transaction tr, TinSurface src, Loop loop)
        {
            ObjectId id = TinSurface.Create(src.Name + "_PART_" + DateTime.Now.Ticks, src.StyleId);

            TinSurface dst = tr.GetObject(id, OpenMode.ForWrite) as TinSurface;

            Point2dCollection pts = new Point2dCollection();

            foreach (var p in loop.Pts)
                pts.Add(p);

            dst.BoundariesDefinition.AddBoundaries(
                pts,
                0.001,
                SurfaceBoundaryType.DataClip,
                true
            );
            // A data clip limits only the data added after it, so the whole source is pasted
            // after the clip.
            dst.PasteSurface(src.ObjectId);

            // Rebuild so the pasted data is triangulated within the clip.
            dst.Rebuild();

            return id;
        }

        /// <summary>
        /// Endpoints are ordered by X, then by Y, so both directions of an edge give the same key.
        /// Example: (5,2)-(3,7) stores A=(3,7), B=(5,2).
        /// </summary>
        private struct EdgeKey
        {
            public Point2d A;
            public Point2d B;

            public EdgeKey(Point2d p1, Point2d p2)
            {
                if (p1.X < p2.X || (p1.X == p2.X && p1.Y <= p2.Y))
                {
                    A = p1; B = p2;
                }
                else
                {
                    A = p2; B = p1;
                }
            }

            public override int GetHashCode()
            {
                return A.GetHashCode() ^ B.GetHashCode();
            }

            /// <summary>
            /// Equality uses Point2d.IsEqualTo with its default tolerance rather than exact
            /// coordinates.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is EdgeKey)) return false;

                var o = (EdgeKey)obj;

                return A.IsEqualTo(o.A) && B.IsEqualTo(o.B);
            }
        }

        /// <summary>
        /// Holds a loop's points in walk order, its signed area and its vertex-average centroid.
        /// </summary>
        private class Loop
        {
            public List<Point2d> Pts = new List<Point2d>();
            public double Area;
            public Point2d Centroid;
        }
    }
}
