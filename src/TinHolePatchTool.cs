/*
 * Fills the holes of a TIN surface with breaklines instead of hiding them. The TIN_PATCH_HOLES
 * command, also reached through Run, extracts the surface's border outlines in 3D and takes the
 * one with the largest absolute plan area as the outer edge. Every other outline is treated as a
 * hole. Triangulate ear-clips each hole's vertices, with SignedArea, IsConvex and AnyPointInside
 * fixing the winding and testing candidate ears, and each diagonal is added to the surface as a
 * two-point standard breakline. The surface is rebuilt once, after all holes, inside a single
 * locked transaction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace _valmeTia
{
    public static class TinHolePatchTool
    {
        public static void Run()
        {
            PatchHoles();
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("TIN_PATCH_HOLES")]
        public static void PatchHoles()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            ed.WriteMessage("\n[TinHolePatch] START");

            PromptEntityOptions peo =
                new PromptEntityOptions("\nTIN Surface seç:");

            peo.SetRejectMessage("\nTIN Surface seçmelisiniz.");
            peo.AddAllowedClass(typeof(TinSurface), true);

            PromptEntityResult per = ed.GetEntity(peo);

            if (per.Status != PromptStatus.OK)
                return;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TinSurface surf =
                    tr.GetObject(per.ObjectId, OpenMode.ForWrite) as TinSurface;

                // Border outlines are extracted as 3D polylines, so the patch diagonals keep the
                // surface elevations; the largest one is taken as the outer edge and all others as
                // holes.
                ObjectIdCollection borders =
                    surf.ExtractBorder(SurfaceExtractionSettingsType.Model);

                ed.WriteMessage("\n[TinHolePatch] Border count = " + borders.Count);

                // ------------------------------------------------
                // FIND OUTER BOUNDARY
                // ------------------------------------------------

                double biggestArea = 0;
                // This stays -1 when no border has an area above zero, and then no index is
                // skipped as the outer edge, so every border is treated as a hole.
                int outerIndex = -1;

                List<double> areas = new List<double>();

                for (int i = 0; i < borders.Count; i++)
                {
                    Entity ent =
                        tr.GetObject(borders[i], OpenMode.ForRead) as Entity;

                    double area = 0;

                    // Areas are measured on temporary flattened copies, so only the plan extent
                    // counts toward choosing the outer edge.
                    if (ent is Polyline pl)
                        area = Math.Abs(pl.Area);

                    else if (ent is Polyline3d pl3)
                        area = Math.Abs(Convert3dToPolyline(pl3, tr).Area);

                    else if (ent is Polyline2d pl2)
                        area = Math.Abs(Convert2dToPolyline(pl2, tr).Area);

                    areas.Add(area);

                    // The strict comparison keeps the first of two borders with equal area.
                    if (area > biggestArea)
                    {
                        biggestArea = area;
                        outerIndex = i;
                    }
                }

                ed.WriteMessage("\n[TinHolePatch] Outer boundary = " + outerIndex);

                // ------------------------------------------------
                // PATCH INNER HOLES
                // ------------------------------------------------

                int diagonalCount = 0;

                for (int i = 0; i < borders.Count; i++)
                {
                    if (i == outerIndex)
                        continue;

                    Entity holeEnt =
                        tr.GetObject(borders[i], OpenMode.ForRead) as Entity;

                    List<Point3d> holePts =
                        Get3dPointList(holeEnt, tr);

                    // Outlines with fewer than four points are skipped. A three-point outline is
                    // already one triangle and would yield no diagonal.
                    if (holePts.Count < 4)
                        continue;

                    // triangulate polygon into triangles
                    var tris = Triangulate(holePts);

                    foreach (var t in tris)
                    {
                        Point3dCollection breaks = new Point3dCollection();

                        // The breakline joins the two ends of one ear-clipping diagonal, at the Z
                        // values taken from the border.
                        breaks.Add(t.Item1);
                        breaks.Add(t.Item2);

                        // Add as hard breakline (forces triangle)
                        surf.BreaklinesDefinition.AddStandardBreaklines(
                                                    breaks,
                                                    0.1,
                                                    0,
                                                    0,
                                                    0
                                                );

                        // This counts breaklines added across all holes and is reported once after
                        // the rebuild.
                        diagonalCount++;
                    }
                }

                surf.Rebuild();

                ed.WriteMessage("\n[TinHolePatch] Diagonals added = " + diagonalCount);

                tr.Commit();
            }

            ed.WriteMessage("\n[TinHolePatch] DONE");
        }

        // ------------------------------------------------
        // Ear clipping triangulation
        // ------------------------------------------------

        static List<Tuple<Point3d, Point3d>> Triangulate(List<Point3d> poly)
        {
            // Returns diagonals rather than triangles: each clipped ear contributes the segment
            // joining its two neighbours. An outline of n points gives n-3 diagonals when clipping
            // completes, so a square gives 1.
            List<Tuple<Point3d, Point3d>> tris = new List<Tuple<Point3d, Point3d>>();

            // Works on a copy, so the caller's point list is not reordered or shortened.
            List<Point3d> pts = new List<Point3d>(poly);

            // Counter-clockwise outlines are reversed so that convex corners turn clockwise.
            if (SignedArea(pts) > 0)
                pts.Reverse();

            while (pts.Count > 3)
            {
                bool earFound = false;

                for (int i = 0; i < pts.Count; i++)
                {
                    Point3d prev = pts[(i - 1 + pts.Count) % pts.Count];
                    Point3d cur = pts[i];
                    Point3d next = pts[(i + 1) % pts.Count];

                    // The first vertex whose corner turns clockwise and whose triangle holds no
                    // other vertex is clipped. Its neighbours prev and next become the diagonal.
                    if (IsConvex(prev, cur, next) && !AnyPointInside(pts, i, prev, cur, next))
                    {
                        tris.Add(new Tuple<Point3d, Point3d>(prev, next));
                        pts.RemoveAt(i);

                        earFound = true;
                        break;
                    }
                }

                // If no vertex qualifies as an ear, clipping stops, and the part still left in pts
                // adds no further diagonals.
                if (!earFound)
                    break;
            }

            return tris;
        }

        /// <summary>
        /// Returns true when the corner a-b-c turns clockwise, the z part of (b-a)×(c-a) being
        /// negative. For a=(0,0), b=(1,0), c=(1,-1), cross = 1·(-1) - 0·1 = -1, so the corner is
        /// convex. Collinear corners give 0 and are never clipped.
        /// </summary>
        static bool IsConvex(Point3d a, Point3d b, Point3d c)
        {
            double cross =
                (b.X - a.X) * (c.Y - a.Y) -
                (b.Y - a.Y) * (c.X - a.X);

            return cross < 0;
        }

        /// <summary>
        /// Shoelace formula over the XY coordinates, positive for counter-clockwise order. For
        /// (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and 0, so the area is 2/2 = 1.
        /// </summary>
        private static double SignedArea(List<Point3d> pts)
        {
            double sum = 0;
            for (int k = 0; k < pts.Count; k++)
            {
                Point3d p = pts[k];
                Point3d q = pts[(k + 1) % pts.Count];
                sum += p.X * q.Y - q.X * p.Y;
            }
            return sum / 2.0;
        }

        /// <summary>
        /// Checks whether any vertex other than the ear and its two neighbours lies in triangle
        /// a-b-c. Vertices that coincide with a corner are also ignored.
        /// </summary>
        private static bool AnyPointInside(List<Point3d> pts, int ear, Point3d a, Point3d b, Point3d c)
        {
            int n = pts.Count;
            for (int k = 0; k < n; k++)
            {
                if (k == ear || k == (ear - 1 + n) % n || k == (ear + 1) % n)
                    continue;
                Point3d p = pts[k];
                if (p.IsEqualTo(a) || p.IsEqualTo(b) || p.IsEqualTo(c))
                    continue;
                double d1 = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
                double d2 = (c.X - b.X) * (p.Y - b.Y) - (c.Y - b.Y) * (p.X - b.X);
                double d3 = (a.X - c.X) * (p.Y - c.Y) - (a.Y - c.Y) * (p.X - c.X);
                // With the clockwise winding Triangulate sets, all three edge products are at most
                // zero for a point inside the triangle or on one of its edges. A point on an edge
                // therefore also blocks the ear.
                if (d1 <= 0 && d2 <= 0 && d3 <= 0)
                    return true;
            }
            return false;
        }

        // ------------------------------------------------
        // Helpers
        // ------------------------------------------------

        static List<Point3d> Get3dPointList(Entity ent, Transaction tr)
        {
            // Keeps Z for each vertex. A lightweight polyline gives every point its single
            // Elevation, and any other entity type returns an empty list, which the caller skips.
            List<Point3d> pts = new List<Point3d>();

            if (ent is Polyline3d pl3)
            {
                foreach (ObjectId id in pl3)
                {
                    PolylineVertex3d v =
                        tr.GetObject(id, OpenMode.ForRead) as PolylineVertex3d;

                    pts.Add(v.Position);
                }
            }
            else if (ent is Polyline pl)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point2d p = pl.GetPoint2dAt(i);

                    pts.Add(
                        new Point3d(
                            p.X,
                            p.Y,
                            pl.Elevation));
                }
            }
            else if (ent is Polyline2d pl2)
            {
                foreach (ObjectId id in pl2)
                {
                    Vertex2d v =
                        tr.GetObject(id, OpenMode.ForRead) as Vertex2d;

                    pts.Add(v.Position);
                }
            }

            return pts;
        }

        /// <summary>
        /// Used only to measure plan area: Z is dropped, and the polyline is closed so Area covers
        /// the whole outline. The result is never added to the database.
        /// </summary>
        static Polyline Convert3dToPolyline(
            Polyline3d pl3,
            Transaction tr)
        {
            Polyline pl = new Polyline();

            int i = 0;

            foreach (ObjectId id in pl3)
            {
                PolylineVertex3d v =
                    tr.GetObject(id, OpenMode.ForRead) as PolylineVertex3d;

                pl.AddVertexAt(
                    i,
                    new Point2d(v.Position.X, v.Position.Y),
                    0, 0, 0);

                i++;
            }

            pl.Closed = true;

            return pl;
        }

        /// <summary>
        /// This is the 2D counterpart: it flattens the polyline's vertices into a new closed
        /// Polyline that is used for its area only.
        /// </summary>
        static Polyline Convert2dToPolyline(
            Polyline2d pl2,
            Transaction tr)
        {
            Polyline pl = new Polyline();

            int i = 0;

            foreach (ObjectId id in pl2)
            {
                Vertex2d v =
                    tr.GetObject(id, OpenMode.ForRead) as Vertex2d;

                pl.AddVertexAt(
                    i,
                    new Point2d(v.Position.X, v.Position.Y),
                    0, 0, 0);

                i++;
            }

            pl.Closed = true;

            return pl;
        }
    }
}
