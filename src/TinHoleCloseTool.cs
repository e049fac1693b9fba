/*
 * Closes the holes of a TIN surface by covering each inner border outline with a Hide boundary.
 * FixAllHoles asks for a surface and a mode, then opens the surface for write inside a document
 * lock and one transaction. It hands the surface to FixSurfaceHoles, which extracts the plan
 * border outlines, flattens them into lightweight polylines and marks as holes those that lie
 * inside an odd number of other outlines. Holes are patched all at once or one per picked point,
 * then the extracted outlines are erased and the surface is rebuilt. CleanSurfaceFromConnections
 * later reopens the last picked surface through the shared surfaceIDs field.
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
    public static class TinHoleCloseTool
    {
        /// <summary>
        /// Remembers the last picked surface so that CleanSurfaceFromConnections can reopen it.
        /// It stays Null until FixAllHoles accepts a pick.
        /// </summary>
        static ObjectId surfaceIDs = ObjectId.Null;
        internal static bool cleaningSourceObjects = true;
        /// <summary>
        /// The surface pick must succeed before the mode prompt is shown, and the surface is opened
        /// only after both prompts have been answered, so cancelling either prompt leaves the
        /// drawing unchanged.
        /// </summary>
        public static void FixAllHoles()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            PromptEntityOptions peo =
                new PromptEntityOptions("\nTIN Surface seç:");

            peo.SetRejectMessage(
                "\nTIN Surface seçmelisiniz.");

            // Passing true as exactMatch admits TinSurface itself and not classes derived from it.
            peo.AddAllowedClass(
                typeof(TinSurface),
                true);

            PromptEntityResult per =
                ed.GetEntity(peo);

            if (per.Status != PromptStatus.OK)
                return;

            PromptKeywordOptions pko =
            new PromptKeywordOptions(
                "\nHole kapatma modu [Hepsi/Tikla] <Hepsi>:");

            pko.Keywords.Add("Hepsi");
            pko.Keywords.Add("Tikla");
            pko.Keywords.Default = "Hepsi";
            // Lets Enter accept the default. Esc cancels the command; any other result than an OK
            // "Tikla" keyword leads to all-holes mode.
            pko.AllowNone = true;

            PromptResult pkr = ed.GetKeywords(pko);

            // This is stored before the mode answer is checked, so a cancelled mode prompt still
            // leaves this surface as the one CleanSurfaceFromConnections reopens.
            surfaceIDs = per.ObjectId;

            if (pkr.Status != PromptStatus.OK &&
                pkr.Status != PromptStatus.None)
                return;

            bool clickMode = false;

            if (pkr.Status == PromptStatus.OK &&
                pkr.StringResult == "Tikla")
            {
                clickMode = true;
            }

            // The document lock allows the write when this runs outside a command context.
            // FixSurfaceHoles already rebuilds the surface, and it is rebuilt once more here
            // before the commit.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TinSurface surf =
                    tr.GetObject(per.ObjectId, OpenMode.ForWrite) as TinSurface;

                FixSurfaceHoles(tr, surf, ed, clickMode);

                surf.Rebuild();

                if (cleaningSourceObjects)
                {
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Reopens the surface remembered in surfaceIDs, passes it to
        /// TinSurfaceCleanEngine.CleanSurface, then rebuilds and commits. An earlier FixAllHoles
        /// pick must have set surfaceIDs in this session, and unlike FixAllHoles this method takes
        /// no document lock.
        /// </summary>
        public static void CleanSurfaceFromConnections()
        {
            Database db = HostApplicationServices.WorkingDatabase;

            using (Transaction tr =
                db.TransactionManager.StartTransaction())
            {
                TinSurface surf =
                    tr.GetObject(
                        surfaceIDs,
                        OpenMode.ForWrite) as TinSurface;

                TinSurfaceCleanEngine.CleanSurface(
                    tr,
                    db,
                    surf);

                surf.Rebuild();

                tr.Commit();
            }
        }
        /// <summary>
        /// Works inside the caller's transaction and commits nothing itself. The caller owns the
        /// commit, and the surface must already be open for write.
        /// </summary>
        public static void FixSurfaceHoles(Transaction tr, TinSurface surf, Editor ed, bool clickMode)
        {
            Database db = HostApplicationServices.WorkingDatabase;
            // This is called before any patch polyline is placed on the helper layer below.
            TinSurfaceCleanEngine.EnsureHelperWasteLayer(tr, db);

            BlockTable bt =
                    (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

            BlockTableRecord ms =
                (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite);
            // Plan extraction returns the surface's border outlines as database entities. Each one
            // is read and turned into a lightweight Polyline, with 3D and 2D polylines projected
            // onto XY through the converters.
            ObjectIdCollection bord =
                surf.ExtractBorder(
                    SurfaceExtractionSettingsType.Plan);
            List<Polyline> polys = new List<Polyline>();

            for (int i = 0; i < bord.Count; i++)
            {
                Entity ent =
                    tr.GetObject(bord[i], OpenMode.ForRead) as Entity;

                Polyline pl = null;

                if (ent is Polyline)
                    pl = ent as Polyline;

                else if (ent is Polyline3d)
                    pl = Convert3dToPolyline(
                        ent as Polyline3d,
                        tr);

                else if (ent is Polyline2d)
                    pl = Convert2dToPolyline(
                        ent as Polyline2d,
                        tr);

                // Entities of other kinds are skipped, so polys can hold fewer items than bord.
                if (pl == null)
                    continue;

                polys.Add(pl);
            }


            // Even-odd nesting decides which outlines are holes. The outer border lies in no other
            // outline (0, even), a hole inside it lies in one (odd, so it is a hole), and an
            // island inside that hole lies in two (even, not a hole).
            HashSet<int> innerHoles = new HashSet<int>();

            for (int i = 0; i < polys.Count; i++)
            {
                Polyline small = polys[i];

                // Only the first vertex is tested, so that single point stands for the whole
                // outline when it is compared against the others.
                Point2d pt =
                    small.GetPoint2dAt(0);

                int parent = 0;

                for (int j = 0; j < polys.Count; j++)
                {
                    if (i == j)
                        continue;

                    if (PointInsidePolyline(
                        polys[j],
                        new Point3d(pt.X, pt.Y, 0)))
                    {
                        parent++;
                    }
                }

                if (parent % 2 == 1)
                    innerHoles.Add(i);
            }

            if (clickMode)
            {
                ed.WriteMessage(
                    "\nBoşluk içine tıklayın.");

                ed.WriteMessage(
                    "\nENTER = bitir, ESC = iptal");

                // Tracks the holes already patched, so a second pick inside the same hole adds no
                // duplicate boundary.
                HashSet<int> patchedHoles = new HashSet<int>();

                while (true)
                {
                    PromptPointOptions ppo =
                        new PromptPointOptions(
                            "\nBoşluk seç:");

                    ppo.AllowNone = true;

                    PromptPointResult ppr =
                        ed.GetPoint(ppo);

                    // ENTER
                    if (ppr.Status ==
                        PromptStatus.None)
                    {
                        break;
                    }

                    // ESC
                    if (ppr.Status ==
                        PromptStatus.Cancel)
                    {
                        break;
                    }

                    Point3d pick = ppr.Value;

                    // Only the first unpatched hole containing the pick is patched, because of the
                    // break at the end. Each pick therefore closes at most one hole.
                    foreach (int idx in innerHoles)
                    {
                        if (patchedHoles.Contains(idx))
                            continue;

                        Polyline pl =
                        polys[idx];

                        if (!PointInsidePolyline(
                            pl,
                            pick))
                        {
                            continue;
                        }

                        patchedHoles.Add(idx);

                        // boşluk sınırını highlight et
                        Entity tri =
                        tr.GetObject(
                            bord[idx],
                            OpenMode.ForWrite)
                        as Entity;

                        if (tri != null)
                            tri.Highlight();

                        // kapatma boundary oluştur
                        Polyline patch =
                        pl.Clone() as Polyline;

                        if (patch == null)
                            continue;

                        // The clone is marked closed so the boundary added below is a closed
                        // outline, and the clone keeps the source polyline's vertices.
                        patch.Closed = true;

                        patch.Layer =
                            "PELNEVIO_HelperWaste";

                        ms.AppendEntity(patch);

                        tr.AddNewlyCreatedDBObject(
                            patch,
                            true);

                        ObjectIdCollection col =
                            new ObjectIdCollection();

                        col.Add(patch.ObjectId);

                        // A Hide boundary with a 0.01 mid-ordinate distance. Passing false means
                        // it is not added as a non-destructive breakline.
                        surf.BoundariesDefinition.AddBoundaries(
                            col,
                            0.01,
                            SurfaceBoundaryType.Hide,
                            false);

                        // Rebuilding after each pick makes each patch show on the surface before
                        // the next point is asked for.
                        surf.Rebuild();

                        break;
                    }
                }



                // Removes the extracted border entities once patching ends. Ids that are invalid
                // or erased are skipped, entities already on the helper layer are kept, and any
                // failure to open or erase one is swallowed so the loop goes on.
                foreach (ObjectId id in bord)
                {
                    try
                    {
                        if (!id.IsValid)
                            continue;

                        if (id.IsErased)
                            continue;

                        Entity e =
                        tr.GetObject(
                            id,
                            OpenMode.ForWrite,
                            false)
                        as Entity;

                        if (e == null)
                            continue;

                        // önemli satır
                        if (e.Layer ==
                            "PELNEVIO_HelperWaste")
                        {
                            continue;
                        }

                        e.Erase();
                    }
                    catch
                    {
                    }
                }
                surf.Rebuild();
            }
            else
            {

                // All patches are collected first and added in one AddBoundaries call, which is
                // made only when at least one inner hole was found.
                ObjectIdCollection patchBorders =
                        new ObjectIdCollection();

                foreach (int idx in innerHoles)
                {
                    Polyline pl =
                        polys[idx];

                    Polyline patch =
                        pl.Clone() as Polyline;

                    if (patch == null)
                        continue;

                    patch.Closed = true;

                    patch.Layer =
                        "PELNEVIO_HelperWaste";

                    ms.AppendEntity(patch);

                    tr.AddNewlyCreatedDBObject(
                        patch,
                        true);

                    patchBorders.Add(
                        patch.ObjectId);
                }

                if (patchBorders.Count > 0)
                {
                    surf.BoundariesDefinition.AddBoundaries(
                        patchBorders,
                        0.01,
                        SurfaceBoundaryType.Hide,
                        false);
                }


                surf.Rebuild();

                // This cleanup matches the click-mode cleanup: extracted outlines are erased
                // except those on the helper layer, and failures are ignored.
                foreach (ObjectId id in bord)
                {
                    try
                    {
                        if (!id.IsValid)
                            continue;

                        if (id.IsErased)
                            continue;

                        Entity e =
                        tr.GetObject(
                            id,
                            OpenMode.ForWrite,
                            false)
                        as Entity;

                        if (e == null)
                            continue;

                        // önemli satır
                        if (e.Layer ==
                            "PELNEVIO_HelperWaste")
                        {
                            continue;
                        }

                        e.Erase();
                    }
                    catch
                    {
                    }
                }
                surf.Rebuild();
            }
        }

        /// <summary>
        /// Even-odd ray casting: counts how many edges a ray from pt toward +X crosses, and an odd
        /// count means inside. Only vertices are used, so arc bulges are ignored. For the square
        /// (0,0),(10,0),(10,10),(0,10) and pt (5,5), only the edge at x=10 lies to the right, so
        /// count is 1 and the result is true.
        /// </summary>
        static bool PointInsidePolyline(
    Polyline pl,
    Point3d pt)
        {
            int count = 0;

            for (int i = 0;
                 i < pl.NumberOfVertices;
                 i++)
            {
                Point2d p1 =
                    pl.GetPoint2dAt(i);

                // The modulo joins the last vertex back to vertex 0, so the polygon is treated as
                // closed whatever its Closed flag says.
                Point2d p2 =
                    pl.GetPoint2dAt(
                        (i + 1) %
                        pl.NumberOfVertices);

                // The division is reached only when the edge straddles pt.Y, so p2.Y never equals
                // p1.Y there. The second test asks whether the edge meets the horizontal line
                // through pt to the right of pt.
                if (((p1.Y > pt.Y) !=
                     (p2.Y > pt.Y)) &&
                    (pt.X <
                     (p2.X - p1.X) *
                     (pt.Y - p1.Y) /
                     (p2.Y - p1.Y) +
                     p1.X))
                {
                    count++;
                }
            }

            return (count % 2) == 1;
        }
        /// <summary>
        /// Builds a new lightweight polyline from the 3D vertex positions, in order, and drops Z.
        /// The result is not added to the database, so it serves only as geometry for the
        /// containment tests.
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
                    tr.GetObject(
                        id,
                        OpenMode.ForRead) as PolylineVertex3d;

                pl.AddVertexAt(
                    i,
                    new Point2d(
                        v.Position.X,
                        v.Position.Y),
                    0, 0, 0);

                i++;
            }

            pl.Closed = true;

            return pl;
        }

        /// <summary>
        /// Does the same for a 2D polyline: each vertex's X and Y go in order into a new closed
        /// Polyline that is not added to the database.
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
                    tr.GetObject(
                        id,
                        OpenMode.ForRead) as Vertex2d;

                pl.AddVertexAt(
                    i,
                    new Point2d(
                        v.Position.X,
                        v.Position.Y),
                    0, 0, 0);

                i++;
            }

            pl.Closed = true;

            return pl;
        }
        }
}
