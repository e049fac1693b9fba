/*
 * Builds Civil 3D TIN surfaces from 3D polyline breaklines and provides helpers that prune surface
 * vertices. yuzeyDraw and produce3dPolyline each create a surface through CreateTinSurface, which
 * first calls emptyStyler for a fresh surface style. Each then adds breaklines and a data-clip
 * boundary and rebuilds. yuzeyDraw derives its boundary from the breakline end points and can also
 * create COGO points gathered into a point group named like the surface. Fields carry state
 * between steps: str is the open transaction that AddBoundaryPolyline writes into, and brBound
 * collects the polyline it creates. The static cleaner classes delete TIN vertices by different
 * tests, and SurfaceInfo pairs a surface id with a display name.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil;
using System;
using Autodesk.Civil.DatabaseServices;
using System.Linq;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using System.Collections.Generic;
using AppServices = Autodesk.AutoCAD.ApplicationServices.Core;
using System.Windows;
using System.Windows.Interop;
using WinForms = System.Windows.Forms.Form;
using Color = System.Drawing.Color;

namespace _valmeTia
{
    /// <summary>
    /// Each instance captures the active Civil document, AutoCAD document, editor and working
    /// database when constructed, so it acts on the drawing that was active then; brLinesID and
    /// lockSurface must be set before yuzeyDraw runs.
    /// </summary>
    class SurfaceFromPolylines
    {
        /// <summary>
        /// End points of each breakline, in brLinesID order; with ptsB they form the two long sides
        /// of the boundary.
        /// </summary>
        private Point3dCollection ptsA = new Point3dCollection();
        /// <summary>
        /// Start points in the same order; they are read back to front when the boundary is
        /// assembled.
        /// </summary>
        private Point3dCollection ptsB = new Point3dCollection();
        /// <summary>
        /// Boundary vertex list; AddBoundaryPolyline empties it after use.
        /// </summary>
        private Point3dCollection BoundaryColl = new Point3dCollection();
        private Point3dCollection ptsF = new Point3dCollection();
        private Point3dCollection ptsAll = new Point3dCollection();
        private Point3dCollection BoundA = new Point3dCollection();
        private Point3dCollection BoundB = new Point3dCollection();
        private Point3dCollection Bound = new Point3dCollection();
        /// <summary>
        /// Ids of polylines made by AddBoundaryPolyline; yuzeyDraw clears it first, so during a run
        /// it holds only that run's boundary.
        /// </summary>
        public ObjectIdCollection brBound = new ObjectIdCollection();
        public Point3dCollection dots { get; set; }
        /// <summary>
        /// Transaction opened by yuzeyDraw; AddBoundaryPolyline registers its new polyline with it,
        /// so that helper works only while yuzeyDraw's transaction is open.
        /// </summary>
        public Transaction str;
        /// <summary>
        /// Set by emptyStyler to the style it just added and read by CreateTinSurface right after.
        /// </summary>
        public ObjectId styleIdEmpty { get; set; }
        /// <summary>
        /// Set only when TinSurface.Create succeeds; after a failure CreateTinSurface returns
        /// whatever value it held before, ObjectId.Null on a fresh instance.
        /// </summary>
        public ObjectId emptySurfaceId { get; set; }
        /// <summary>
        /// Breakline input for yuzeyDraw; each id is cast to Polyline3d, and at least one is needed
        /// because ptsA[0] closes the boundary.
        /// </summary>
        public ObjectIdCollection brLinesID { get; set; }
        /// <summary>
        /// When true, yuzeyDraw locks the surface before committing.
        /// </summary>
        public bool lockSurface { get; set; }

        public ObjectIdCollection polyLine3dCol { get; set; }
        public ObjectId boundaryId { get; set; }

        private Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        private Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = AppServices.Application.DocumentManager.MdiActiveDocument;
        private Editor ed = AppServices.Application.DocumentManager.MdiActiveDocument.Editor;
        /// <summary>
        /// Only its CurrentSpaceId is used, to pick the block table record that new polylines are
        /// appended to.
        /// </summary>
        private Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        public ObjectId boundaryPL = ObjectId.Null;

        /// <summary>
        /// Carries the current-space record opened in yuzeyDraw's transaction to
        /// AddBoundaryPolyline by reference.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct CurrentSpace
        {
            public BlockTableRecord btr;
        }

        /// <summary>
        /// Creates a surface and a point group with the same name, adds brLinesID as breaklines,
        /// optionally makes a COGO point at every breakline vertex, then builds a boundary from the
        /// breakline ends and clips the surface to it. All of this runs in one transaction
        /// committed at the end; around the main work only NullReferenceException is caught, so any
        /// other exception leaves the using block without Commit.
        /// </summary>
        public void yuzeyDraw(string proEk,bool CogoProduce)
        {
            using (this.AcadDoc.LockDocument())
            using (str = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                //Surface ekleme çalışması başlangıcı
                //****************************************
                // Create the Surface
                string userInput = proEk + "_" + DateTime.Now.ToString("HH:mm:ss.ffff");
                // The name joins proEk and the time of day, e.g. proEk "P1" at 14:05:09.1234 gives
                // "P1_14:05:09.1234"; the point group below reuses this string.
                var surfResult = CreateTinSurface(userInput);
                yaz(surfResult.Item2.Name);

                ObjectId surfaceId = surfResult.Item1;
                TinSurface surface = surfaceId.GetObject(OpenMode.ForWrite) as TinSurface;
                surface = surfaceId.GetObject(OpenMode.ForWrite) as TinSurface;


                CurrentSpace currentSpace;

                // Current space is opened for write so the boundary polyline can be appended to
                // it.
                currentSpace.btr = (BlockTableRecord)str.GetObject(
                                        db.CurrentSpaceId,
                                        OpenMode.ForWrite);

                // These collections are fields, so they are cleared to keep points from an earlier
                // call on this instance out of this boundary.
                brBound.Clear();

                BoundaryColl.Clear();

                ptsA.Clear();
                ptsB.Clear();

                //**********************************
                //Surface ekleme çalışması sonu
                Autodesk.AutoCAD.DatabaseServices.ObjectId oid = CivDoc.PointGroups.Add(userInput);
                PointGroupCollection PGGroup = CivDoc.PointGroups;
                PointGroup PG23 = (PointGroup)str.GetObject(oid, OpenMode.ForWrite);
                CogoPointCollection Cpoints = CivilApplication.ActiveDocument.CogoPoints;
                Point3dCollection Pts = new Point3dCollection();
                PointGroupQuery PGA = PG23.GetQuery();
                // strQuery is the running text that becomes the group's IncludeNumbers list; it
                // starts from the new group's own query string.
                String strQuery = PG23.GetQuery().QueryString;
                try
                {




                    surface.BreaklinesDefinition.AddStandardBreaklines(brLinesID, 10, 5, 5, 0);



                    List<Point3d> p2StNum = new List<Point3d>();
                    List<ObjectId> p2StId = new List<ObjectId>();
                    List<uint> p2StNumUint = new List<uint>();
                    // Per breakline: optionally create COGO points, then record its end and start
                    // points for the boundary.
                    for (int i = 0; i < brLinesID.Count; i++)
                    {

                        Polyline3d pol3dTemp = (Polyline3d)str.GetObject(brLinesID[i], OpenMode.ForWrite);
                        int u = 0;
                        foreach (ObjectId vertexId in pol3dTemp)
                        {
                            PolylineVertex3d vertex = str.GetObject(vertexId, OpenMode.ForRead) as PolylineVertex3d;
                            u++;
                        }
                        // One COGO point per vertex at its 3D position; p2StNumUint is declared
                        // outside the breakline loop, so it holds the numbers from every breakline
                        // handled so far.
                        if (CogoProduce)
                        {
                            foreach (ObjectId tt in pol3dTemp)
                            {
                                PolylineVertex3d vertex = str.GetObject(tt, OpenMode.ForRead) as PolylineVertex3d;

                                ObjectId cogoOI = Cpoints.Add(vertex.Position, false);
                                CogoPoint cogoPt = (CogoPoint)str.GetObject(cogoOI, OpenMode.ForRead);
                                p2StNumUint.Add(cogoPt.PointNumber);
                            }

                            // A non-empty query is split on parentheses, " OR " and "PointNumber="
                            // and rejoined with commas before tok is appended, so a string such as
                            // "(PointNumber=12) OR (PointNumber=13)" becomes "12,13", then
                            // "12,13,14" for tok 14; an already comma-separated "12,13" passes
                            // through unchanged.
                            foreach (uint tok in p2StNumUint)
                            {
                                if (strQuery == "")
                                {
                                    strQuery = strQuery + tok;
                                }
                                else
                                {


                                    string[] se = { "(", ")", " OR ", "PointNumber=" };
                                    string[] subs = strQuery.Split(se, StringSplitOptions.RemoveEmptyEntries);
                                    string ok = string.Join(",", subs);
                                    strQuery = ok + "," + tok;
                                }


                                // The query is replaced and the group updated after each number,
                                // so the group's membership follows the list as it grows.
                                StandardPointGroupQuery a4b = new StandardPointGroupQuery();

                                a4b.IncludeNumbers = strQuery;


                                PG23.SetQuery(a4b);

                                PG23.Update();


                            }
                        }


                        // EndPoint and StartPoint are the polyline's last and first vertices;
                        // their order here fixes the boundary's vertex order.
                        ptsA.Add(pol3dTemp.EndPoint);
                        ptsB.Add(pol3dTemp.StartPoint);
                    }
                    // Boundary order is all end points forward, then all start points backward,
                    // then the first end point again. With three breaklines this gives
                    // E0,E1,E2,S2,S1,S0,E0: a ring that runs across the ends and returns along the
                    // starts. That ring only encloses the surface when the breaklines lie side by
                    // side in list order.
                    for (int i = 0; i < brLinesID.Count; i++)
                    {
                        BoundaryColl.Add(ptsA[i]);

                    }
                    for (int i = ptsB.Count - 1; i >= 0; i--)
                    {

                        BoundaryColl.Add(ptsB[i]);

                    }
                    BoundaryColl.Add(ptsA[0]);


                    // Creates the boundary polyline inside str and adds its id to brBound;
                    // BoundaryColl comes back empty.
                    AddBoundaryPolyline(BoundaryColl, ref currentSpace);

                    try
                    {
                        // brBound holds only the polyline that AddBoundaryPolyline just created. If fewer than two
                        // points were collected, brBound is empty, AddBoundaries receives no
                        // boundary, and the indexing of brBound[0] below throws outside this inner
                        // catch.
                        surface.BoundariesDefinition.AddBoundaries(brBound, 100, SurfaceBoundaryType.DataClip, true);

                        surface.Rebuild();
                    }
                    catch (System.Exception ex)
                    {
                        ed.WriteMessage("\nHata: " + ex.Message + "\n");
                    }
                    Polyline3d p3dtemp = str.GetObject(brBound[0], OpenMode.ForWrite) as Polyline3d;
                }
                catch (System.NullReferenceException ea)
                {
                    ed.WriteMessage("Hata:  {0}", ea.Message);
                }


                // Commit the transaction
                if (lockSurface) surface.Lock = true;

                // Commit also keeps the point group, COGO points and boundary polyline added in
                // this transaction.
                str.Commit();
            }
        }

        /// <summary>
        /// Creates an empty TIN surface named nam with a newly added style and returns its id and
        /// object. emptyStyler runs first in its own transaction, so styleIdEmpty is set before
        /// TinSurface.Create reads it. A failure in Create is written to the editor and the
        /// transaction is still committed; the tuple then holds the earlier emptySurfaceId and a
        /// null surface.
        /// </summary>
        public (ObjectId, TinSurface) CreateTinSurface(string nam)
        {
            TinSurface surf = null;
            using (this.AcadDoc.LockDocument())
            using (Transaction ts = AcadDoc.Database.TransactionManager.StartTransaction())
            {

                string userInput = nam;
                ObjectId surfaceId = ObjectId.Null;
                emptyStyler();

                try
                {
                    ObjectId Oid = TinSurface.Create(userInput,styleIdEmpty);
                    surf = Oid.GetObject(OpenMode.ForWrite) as TinSurface;

                    emptySurfaceId = Oid;
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("Surface create failed: {0}", ex.Message);
                }

                // Commit the transaction
                ts.Commit();
            }
            return (emptySurfaceId, surf);

        }

        /// <summary>
        /// Adds a new surface style on every call and stores its id in styleIdEmpty. The first is
        /// named "EmptyStyle"; once that exists the current style count becomes a suffix, e.g. with
        /// 7 styles present it adds "EmptyStyle7". The style is opened for write but no property is
        /// set, so it keeps the settings a new style gets.
        /// </summary>
        public void emptyStyler()
        {
            using (this.AcadDoc.LockDocument())
            using (Transaction ts = AcadDoc.Database.TransactionManager.StartTransaction())
            {

                if (!CivDoc.Styles.SurfaceStyles.Contains("EmptyStyle"))
                {
                    ObjectId styleIdEmptyy = CivDoc.Styles.SurfaceStyles.Add("EmptyStyle");
                    styleIdEmpty = styleIdEmptyy;
                    SurfaceStyle surfaceStyleEmpty = styleIdEmptyy.GetObject(OpenMode.ForWrite) as SurfaceStyle;
                }
                else
                {
                    int qq = CivDoc.Styles.SurfaceStyles.Count;
                    ObjectId styleIdEmptyy2 = CivDoc.Styles.SurfaceStyles.Add("EmptyStyle" + qq.ToString());
                    styleIdEmpty = styleIdEmptyy2;
                    SurfaceStyle surfaceStyleEmpty = styleIdEmptyy2.GetObject(OpenMode.ForWrite) as SurfaceStyle;
                }


                ts.Commit();

            }
        }

        /// <summary>
        /// Same flow as yuzeyDraw but with caller-supplied breaklines and an existing boundary
        /// entity. It creates the surface and a like-named point group, adds polyLine3dCol as
        /// breaklines, adds boundaryId as a data-clip boundary with a mid-ordinate distance of 0.1,
        /// and rebuilds. The parameters hide the properties of the same names.
        /// </summary>
        public (ObjectId, TinSurface) produce3dPolyline(string proEk,bool CogoProduce, ObjectIdCollection polyLine3dCol, ObjectId boundaryId)
        {
            TinSurface surface;

            using (this.AcadDoc.LockDocument())
            using (Transaction ts = AcadDoc.Database.TransactionManager.StartTransaction())
            {

                //Surface ekleme çalışması başlangıcı
                //****************************************
                // Create the Surface
                string userInput = proEk + "_" + DateTime.Now.ToString("HH:mm:ss.ffff");
                var surfResult = CreateTinSurface(userInput);
                yaz(surfResult.Item2.Name);

                ObjectId surfaceId = surfResult.Item1;
                surface = ts.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;


                BlockTableRecord btr = (BlockTableRecord)ts.GetObject(
                                   db.CurrentSpaceId,
                                   OpenMode.ForWrite);


                //**********************************
                //Surface ekleme çalışması sonu
                Autodesk.AutoCAD.DatabaseServices.ObjectId oid = CivDoc.PointGroups.Add(userInput);
                PointGroupCollection PGGroup = CivDoc.PointGroups;
                PointGroup PG23 = (PointGroup)ts.GetObject(oid, OpenMode.ForWrite);
                CogoPointCollection Cpoints = CivilApplication.ActiveDocument.CogoPoints;
                Point3dCollection Pts = new Point3dCollection();
                PointGroupQuery PGA = PG23.GetQuery();
                String strQuery = PG23.GetQuery().QueryString;
                try
                {

                    surface.BreaklinesDefinition.AddStandardBreaklines(polyLine3dCol, 10, 5, 5, 0);



                    List<Point3d> p2StNum = new List<Point3d>();
                    List<ObjectId> p2StId = new List<ObjectId>();
                    List<uint> p2StNumUint = new List<uint>();

                    // Wraps the single boundary id in the collection type AddBoundaries takes.
                    ObjectIdCollection snr = new ObjectIdCollection();
                    snr.Add(boundaryId);
                    try
                    {
                        if (snr != null && snr.Count > 0)
                        {
                            // Boundary errors are caught here, so the breaklines already added are
                            // still committed.
                            surface.BoundariesDefinition.AddBoundaries(snr, 0.1, Autodesk.Civil.SurfaceBoundaryType.DataClip, true);
                            surface.Rebuild();
                            ed.WriteMessage("\nBoundary başarıyla eklendi.");
                        }
                        else
                        {
                            ed.WriteMessage("\nHATA: snr boş!");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ed.WriteMessage("\nBoundary ekleme hatası: " + ex.Message);
                    }
                }
                catch (System.NullReferenceException ea)
                {
                    ed.WriteMessage("Hata:  {0}", ea.Message);
                }

                ts.Commit();


            }
            return (surface.Id, surface);
        }

        /// <summary>
        /// Writes txt on a line of its own in the command line.
        /// </summary>
        void yaz(string txt)
        {
            ed.WriteMessage("\n"+txt+"\n");
        }

        /// <summary>
        /// Builds a 3D polyline through dots in the current space of a, with colour index 21, and
        /// records its id in brBound. Fewer than two points create nothing. The polyline is not
        /// flagged closed, so the ring depends on the caller repeating the first point at the end.
        /// dots is cleared in both cases.
        /// </summary>
        void AddBoundaryPolyline(Point3dCollection dots, ref CurrentSpace a)
        {

            if (dots.Count > 1)
            {
                Polyline3d p1 = new Polyline3d(Poly3dType.SimplePoly, dots, false);
                p1.ColorIndex = 21;
                a.btr.AppendEntity(p1);
                str.AddNewlyCreatedDBObject(p1, true);
                brBound.Add(p1.Id);
            }
            dots.Clear();
        }
    }


    /// <summary>
    /// Removes TIN vertices in two passes: those no visible triangle uses, then those whose XY
    /// falls inside a 2D polyline. It rebuilds once at the end and reports the counts.
    /// </summary>
    public static class SurfaceHiddenVertexCleaner
    {
        const double TOL = 0.001;   // boundary tolerance (metre)

        /// <summary>
        /// Hem kullanılmayan vertexleri siler hem de hide bölgesindeki vertexleri temizler.
        /// </summary>
        public static void CleanHiddenVertices(
            TinSurface surf,
            Polyline hideBoundary,
            Editor ed)
        {
            if (surf == null) return;

            ed.WriteMessage("\n[Clean] --- Hidden Vertex Cleaning START ---");

            int before = surf.Vertices.Count;

            // 1) Unused vertex temizleme  
            int removedUnused = DeleteUnusedVertices(surf, ed);

            // 2) Hide içinde yer alan vertexleri silme  
            int removedInside = 0;
            // A ring needs at least three vertices; without one only the unused pass runs.
            if (hideBoundary != null && hideBoundary.NumberOfVertices >= 3)
            {
                removedInside = DeleteVerticesInsideBoundary(surf, hideBoundary, ed);
            }
            else
            {
                ed.WriteMessage("\n[Clean] Hide boundary yok → bu adım atlandı.");
            }

            // Surface'i yeniden üret
            surf.Rebuild();

            // Counted after the rebuild, so the difference from before includes both passes and
            // any change the rebuild makes.
            int after = surf.Vertices.Count;

            ed.WriteMessage($"\n[Clean] Before: {before}");
            ed.WriteMessage($"\n[Clean] After : {after}");
            ed.WriteMessage($"\n[Clean] Removed Unused : {removedUnused}");
            ed.WriteMessage($"\n[Clean] Removed Inside : {removedInside}");
            ed.WriteMessage("\n[Clean] --- DONE ✔ ---");
        }

        // --------------------------------------------------------------------
        // 1) Unused vertex cleaning
        // --------------------------------------------------------------------
        static int DeleteUnusedVertices(TinSurface surf, Editor ed)
        {
            HashSet<TinSurfaceVertex> usedVerts = new HashSet<TinSurfaceVertex>();

            // GetTriangles(false) leaves hidden triangles out, so a vertex touched only by hidden
            // triangles counts as unused and is deleted.
            foreach (TinSurfaceTriangle tri in surf.GetTriangles(false))
            {
                usedVerts.Add(tri.Vertex1);
                usedVerts.Add(tri.Vertex2);
                usedVerts.Add(tri.Vertex3);
            }

            // Unused olanları topla
            List<TinSurfaceVertex> unusedList = new List<TinSurfaceVertex>();

            // Vertices are gathered first and deleted in one call after the enumeration ends, so
            // Vertices does not change while it is walked.
            foreach (TinSurfaceVertex v in surf.Vertices)
            {
                if (!usedVerts.Contains(v))
                {
                    unusedList.Add(v);
                }
            }

            ed.WriteMessage($"\n[Clean] Unused vertex: {unusedList.Count}");

            if (unusedList.Count > 0)
                surf.DeleteVertices(unusedList);

            return unusedList.Count;
        }

        // --------------------------------------------------------------------
        // 2) Vertices inside polygon boundary
        // --------------------------------------------------------------------
        static int DeleteVerticesInsideBoundary(
            TinSurface surf,
            Polyline boundary,
            Editor ed)
        {
            List<TinSurfaceVertex> insideList = new List<TinSurfaceVertex>();

            // Only X and Y are tested; elevation plays no part.
            foreach (TinSurfaceVertex v in surf.Vertices)
            {
                Autodesk.AutoCAD.Geometry.Point3d p = v.Location;
                Autodesk.AutoCAD.Geometry.Point2d pt2 = new Autodesk.AutoCAD.Geometry.Point2d(p.X, p.Y);

                if (IsPointInsidePolygon(pt2, boundary))
                {
                    insideList.Add(v);
                }
            }

            ed.WriteMessage($"\n[Clean] Hide içinde vertex: {insideList.Count}");

            if (insideList.Count > 0)
                surf.DeleteVertices(insideList);

            return insideList.Count;
        }

        // --------------------------------------------------------------------
        // POINT IN POLYGON (ray casting)
        // --------------------------------------------------------------------
        static bool IsPointInsidePolygon(
            Autodesk.AutoCAD.Geometry.Point2d pt,
            Polyline poly)
        {
            int numVerts = poly.NumberOfVertices;
            bool inside = false;

            // Ray casting: each edge from vertex j to vertex i that straddles the horizontal line
            // through pt and crosses it to the right of pt toggles inside. With the square
            // (0,0),(1,0),(1,1),(0,1) and pt (0.5,0.5), only the edges at x=1 and x=0 straddle
            // y=0.5. Only x=1 lies right of 0.5, so one toggle gives inside. j starts at the last
            // vertex, so the closing edge is tested whatever the Closed flag.
            for (int i = 0, j = numVerts - 1; i < numVerts; j = i++)
            {
                var pi = poly.GetPoint2dAt(i);
                var pj = poly.GetPoint2dAt(j);

                // The straddle test makes pi.Y and pj.Y differ, so the division never has a zero
                // divisor; arc segments count as straight chords because only vertex points are
                // read.
                if (((pi.Y > pt.Y) != (pj.Y > pt.Y)) &&
                    (pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / (pj.Y - pi.Y) + pi.X))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

    }

    //TriangleUsage yöntemiyle kullanılmayan vertexleri silme
    public static class SurfaceTriangleCleaner
    {
        const double TOL = 0.0001;

        /// <summary>
        /// Deletes vertices whose XY key matches no corner of a visible triangle. Because keys are
        /// rounded coordinates rather than vertex objects, points whose X and Y round to the same
        /// four decimals count as one, whatever their Z.
        /// </summary>
        public static void CleanByTriangleUsage(TinSurface surf, Editor ed)
        {
            if (surf == null) return;

            ed.WriteMessage("\n[TriClean] --- START ---");

            int before = surf.Vertices.Count;

            // 1) Tüm kullanılan vertex'leri hash'le (XY bazlı)
            HashSet<string> usedPoints = new HashSet<string>();

            foreach (TinSurfaceTriangle tri in surf.GetTriangles(false))
            {
                AddPoint(usedPoints, tri.Vertex1.Location);
                AddPoint(usedPoints, tri.Vertex2.Location);
                AddPoint(usedPoints, tri.Vertex3.Location);
            }

            // 2) Hash'te olmayan vertexleri topla "todelete"
            List<TinSurfaceVertex> toDelete = new List<TinSurfaceVertex>();

            foreach (TinSurfaceVertex v in surf.Vertices)
            {
                string key = MakeKey(v.Location);

                if (!usedPoints.Contains(key))
                {
                    toDelete.Add(v);
                }
            }

            ed.WriteMessage($"\n[TriClean] Silinecek vertex: {toDelete.Count}");

            // Rebuild runs only when something was deleted.
            if (toDelete.Count > 0)
            {
                surf.DeleteVertices(toDelete);
                surf.Rebuild();
            }

            int after = surf.Vertices.Count;
            ed.WriteMessage($"\n[TriClean] Before: {before}");
            ed.WriteMessage($"\n[TriClean] After : {after}");
            ed.WriteMessage("\n[TriClean] --- DONE ✔ ---");
        }

        // --------------------------------------------------------------------

        static string MakeKey(Point3d p)
        {
            // E.g. (100.123456, 200.5, 12) gives "100.1235_200.5", with Z dropped. The number text
            // follows the current culture, which stays consistent because every key is built here.
            return $"{Math.Round(p.X, 4)}_{Math.Round(p.Y, 4)}";
        }

        static void AddPoint(HashSet<string> set, Point3d p)
        {
            set.Add(MakeKey(p));
        }
    }






    //Sadece Üçgen içi vertexleri kurtaran yöntem
    public static class SurfaceFindXYCleaner
    {
        const double TOL = 0.001;

        /// <summary>
        /// Deletes each vertex at whose XY FindElevationAtXY throws or returns NaN or infinity,
        /// then rebuilds if any were removed.
        /// </summary>
        public static void CleanByFindXY(TinSurface surf, Editor ed)
        {
            if (surf == null) return;

            ed.WriteMessage("\n[CleanXY] --- START ---");

            int before = surf.Vertices.Count;

            List<TinSurfaceVertex> toDelete = new List<TinSurfaceVertex>();

            // Tüm vertexleri test et
            foreach (TinSurfaceVertex v in surf.Vertices)
            {
                Point3d p = v.Location;

                bool inside = IsPointOnSurface(surf, p.X, p.Y);

                if (!inside)
                    toDelete.Add(v);
            }

            ed.WriteMessage($"\n[CleanXY] Silinecek vertex: {toDelete.Count}");

            if (toDelete.Count > 0)
            {
                surf.DeleteVertices(toDelete);
                surf.Rebuild();
            }

            int after = surf.Vertices.Count;
            ed.WriteMessage($"\n[CleanXY] Before: {before}");
            ed.WriteMessage($"\n[CleanXY] After : {after}");
            ed.WriteMessage("\n[CleanXY] --- DONE ✔ ---");
        }

        // --------------------------------------------------------

        static bool IsPointOnSurface(TinSurface surf, double x, double y)
        {
            // Any exception from the lookup is read as the point lying off the surface.
            try
            {
                double z = surf.FindElevationAtXY(x, y);

                // Eğer üçgen dışı ise NaN gelir veya exception atabilir
                if (double.IsNaN(z) || double.IsInfinity(z))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }
    }



    /// <summary>
    /// Pairs a surface id with its name; ToString returns Name so list and combo boxes that call
    /// ToString show the name.
    /// </summary>
    public class SurfaceInfo
    {
        public ObjectId SurfaceId { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name; // ListBox/ComboBox'ta sadece ismi gösterir
        }
    }

}
