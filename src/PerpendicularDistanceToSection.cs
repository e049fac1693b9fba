/*
 * Measures how far points lie from 3D polylines in the active AutoCAD / Civil 3D drawing, and
 * draws point sets in a WinForms picture box. The main method pairs each group of CogoPoint IDs
 * with the polyline at the same index. It moves each point either across to the alignment station
 * of the polyline's start or onto the polyline's plan chord, then takes a signed 3D distance to
 * the nearest polyline point. It writes the rounded value into the point's raw description and
 * sweeps a solid between the two points. The simpler methods return unsigned point-to-polyline
 * distances, and each method works inside its own document lock and transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace _valmeTia
{

    /// <summary>
    /// Holds the document, editor and database of whichever drawing was active when the instance
    /// was built, plus lists that the main method appends projected points to.
    /// </summary>
    internal class PerpendicularDistanceToSection
    {

        
        /// <summary>
        /// These field initializers run at construction, so every method works on the drawing that
        /// was active at that moment, even if the user has since switched documents.
        /// </summary>
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = CivilApplication.ActiveDocument;

        Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

        Database db = HostApplicationServices.WorkingDatabase;

        /// <summary>
        /// Shared transaction slot, overwritten by each method that starts one in a using block.
        /// After such a method returns, the slot still points at the disposed transaction.
        /// </summary>
        public Transaction str;

        public List<ObjectId> listPoly3dID { get; set; }
        public Point3dCollection point3dCollection { get; set; }
        public List<List<ObjectId>> ListOfListOfCogoID { get; set; }
        public List<List<Point3d>> ListOfListOfPoint3d { get; set; }
        public List<double> distanceListToSection { get; set; }
        /// <summary>
        /// The main method appends to this and to ProjectedEndPoint, so both must already hold
        /// lists before the call. They keep growing across calls unless the caller clears them.
        /// </summary>
        public List<Point3d> ProjectedStartPoint { get; set; }
        public List<Point3d> ProjectedEndPoint { get; set; }
        public List<double> ProjectedDistancesForEachPoint { get; set; }






        /// <summary>
        /// Returns per-group raw signed distances, the accumulated start and end point lists, and
        /// one flat list of rounded distances across all groups. Group i is measured against
        /// listPoly3dID[i]. projectToAlignment takes precedence over projectToSampleLine, and with
        /// both off every distance is 0.
        /// </summary>
        public (List<List<double>>, List<Point3d>, List<Point3d>,List<double>) perDistanceListListObjectIDtoSurfaceSection(List<List<ObjectId>> ListOfListOfCogoID, List<ObjectId> listPoly3dID,ObjectId alignmentID, bool projectToAlignment, bool projectToSampleLine,double solidRadious, int kotFarkPresicion)
        {
            // One sweep helper serves every point; its ProjectedStartPoint and ProjectedEndPoint
            // are replaced with one-element lists before each call.
            SweepBetweenPoint3Ds sweepBetweenPoint3Ds = new SweepBetweenPoint3Ds();
            AboveBelowOfPolyline3D aboveBelowOfPolyline3D= new AboveBelowOfPolyline3D();

            // distanceListList keeps unrounded values grouped like the input, while the local
            // distanceListToSection collects the rounded values of all groups in one flat
            // sequence.
            List<List<double>> distanceListList = new List<List<double>>();
            List<double> distanceListToSection = new List<double>();

            // The lock is needed because CogoPoints are opened for write and their descriptions
            // changed inside the transaction.
            using (AcadDoc.LockDocument())
            {
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {

                    try
                    {
                        Alignment alignmentFull = null;

                        // The as cast yields null for an ID that is not an alignment. This
                        // surfaces as a NullReferenceException only when a projection mode calls
                        // StationOffset on it.
                        alignmentFull = str.GetObject(alignmentID, OpenMode.ForRead) as Alignment;


                        // verilen CoGoPointlerin baðlý oldukalrý Polyline3D'ye olan sürfase uzaklýklarýný yaþic

                        for (int i = 0; i < ListOfListOfCogoID.Count; i++)
                        {
                            List<double> distances = new List<double>();
                            double furkv=0;

                            for (int j = 0; j < ListOfListOfCogoID[i].Count; j++)
                            {
                                // The check sits inside the inner loop, so a group with no
                                // matching polyline raises only if that group contains at least
                                // one point.
                                if (i >= listPoly3dID.Count)
                                    throw new ArgumentException("Mismatch between ListsOfPoint3d and Polyline3d IDs list.");

                                // The same polyline is reopened for every point of the group;
                                // within one transaction this returns the same object.
                                var polyline3dPerObj = str.GetObject(listPoly3dID[i], OpenMode.ForRead) as Polyline3d;
                                if (polyline3dPerObj == null)
                                    throw new InvalidOperationException("Object is not a Polyline3d.");

                                // Opened for write because RawDescription is set below. An ID that
                                // is not a CogoPoint gives null and fails on the Location read.
                                var cogPointPerObj = str.GetObject(ListOfListOfCogoID[i][j], OpenMode.ForWrite) as CogoPoint;


                                Point3d cogoTop = cogPointPerObj.Location;
                                Point3d point = new Point3d();

                                if (projectToAlignment) 
                                { 
                                    double staInit=double.NaN, offInit = double.NaN;
                                    double staUp = 0, offUp=0, staEnd = 0, offEnd=0;
                                    // The station of the polyline's start point fixes where the
                                    // point is carried to along the alignment; its offset here is
                                    // not used.
                                    alignmentFull.StationOffset(polyline3dPerObj.StartPoint.X, polyline3dPerObj.StartPoint.Y, ref staUp, ref offUp);
                                    double det = staUp;

                                    alignmentFull.StationOffset(cogPointPerObj.Location.X, cogPointPerObj.Location.Y, ref staInit, ref offInit);
                                    // PointLocation turns the station det and the point's own
                                    // offset into plan X and Y, despite the sta/off names of the
                                    // receiving variables. For example, a point at offset -3.5
                                    // with the polyline starting at station 120 lands 3.5 to the
                                    // left of the alignment at station 120, keeping its own Z.
                                    alignmentFull.PointLocation(det, offInit, ref staEnd, ref offEnd);
                                    point = new Point3d(staEnd, offEnd, cogPointPerObj.Location.Z);
                                    ProjectedStartPoint.Add(point);

                                    // With extend false, the nearest point is taken on the
                                    // polyline itself, never on its prolongation.
                                    Point3d pointFurthestSurface = polyline3dPerObj.GetClosestPointTo(point,false);
                                    ProjectedEndPoint.Add(pointFurthestSurface);

                                    int sayi = 0;
                                    // The sign records whether the point is above or below the
                                    // polyline. For example, Z 10 against a polyline point at Z 12
                                    // with a 2.5 separation gives sayi -1 and furkv -2.5; equal Z
                                    // counts as positive.
                                    if (point.Z >= pointFurthestSurface.Z) { sayi = 1; }
                                    else if (point.Z < pointFurthestSurface.Z) { sayi = -1; }
                                    furkv = pointFurthestSurface.DistanceTo(point) * sayi;

                                    List<Point3d> point3dLis1 = new List<Point3d>();
                                    List<Point3d> point3dLis2 = new List<Point3d>();

                                    point3dLis1.Add(point);
                                    point3dLis2.Add(pointFurthestSurface);

                                    sweepBetweenPoint3Ds.ProjectedStartPoint=point3dLis1;
                                    sweepBetweenPoint3Ds.ProjectedEndPoint=point3dLis2;
                                    // Builds a swept solid of radius solidRadious along the
                                    // segment from the projected point to its nearest polyline
                                    // point.
                                    sweepBetweenPoint3Ds.GenerateSolidObjects(point3dLis1, point3dLis2, solidRadious);

                                }
                                else if (!projectToAlignment && projectToSampleLine)
                                {

                                    double staInit1 = double.NaN, offInit = double.NaN;
                                    double staUp = 0, offUp = 0, staEnd1 = 0, offEnd = 0;
                                    alignmentFull.StationOffset(polyline3dPerObj.StartPoint.X, polyline3dPerObj.StartPoint.Y, ref staUp, ref offUp);
                                    double det = staUp;


                                    Point3d point1 = new Point3d();

                                    // Line3d is unbounded, so the projection is the perpendicular
                                    // foot in plan onto the line through the polyline's flattened
                                    // ends. It can fall beyond either end.
                                    var line3d = new Line3d(
        new Point3d(polyline3dPerObj.StartPoint.X, polyline3dPerObj.StartPoint.Y, 0),
        new Point3d(polyline3dPerObj.EndPoint.X, polyline3dPerObj.EndPoint.Y, 0)
    );
                                    point = line3d.GetClosestPointTo(new Point3d(cogPointPerObj.Location.X, cogPointPerObj.Location.Y, 0)).Point;


                                    // The plan foot is lifted to the CogoPoint's elevation, so the
                                    // sign below still compares the point's own height with the
                                    // polyline.
                                    Point3d point2D = new Point3d(point.X, point.Y, cogPointPerObj.Elevation);
                                    ProjectedStartPoint.Add(point2D);

                                    Point3d pointFurthestSurface = polyline3dPerObj.GetClosestPointTo(point2D, false);
                                    ProjectedEndPoint.Add(pointFurthestSurface);

                                    int sayi = 0;
                                    if (point2D.Z >= pointFurthestSurface.Z) { sayi = 1; }
                                    else if (point2D.Z < pointFurthestSurface.Z) { sayi = -1; }
                                    furkv = pointFurthestSurface.DistanceTo(point2D) * sayi;

                                    List<Point3d> point3dLis1= new List<Point3d>();
                                    List<Point3d> point3dLis2= new List<Point3d>();

                                    point3dLis1.Add(point2D);
                                    point3dLis2.Add(pointFurthestSurface);

                                    bool isClosed = true;

                                    sweepBetweenPoint3Ds.ProjectedStartPoint = point3dLis1;
                                    sweepBetweenPoint3Ds.ProjectedEndPoint = point3dLis2;

                                    // In this mode the solid radius is fixed and the solidRadious
                                    // argument is not used.
                                    sweepBetweenPoint3Ds.GenerateSolidObjects(point3dLis1,point3dLis2,0.00002);
                                }

                                else
                                {
                                    // Placeholder points keep both projected lists the same length
                                    // as the distances when neither projection is chosen.
                                    ProjectedStartPoint.Add(new Point3d(0, 0, 0));
                                    ProjectedEndPoint.Add(new Point3d(0, 0, 0));
                                    furkv = 0;
                                }



                                distances.Add(furkv);
                                // Math.Round defaults to round-half-to-even, and ToString uses the
                                // current culture's decimal separator. For example, -2.4567 with
                                // precision 2 becomes "-2.46".
                                cogPointPerObj.RawDescription = Math.Round(furkv, kotFarkPresicion).ToString();
                                distanceListToSection.Add(Math.Round(furkv, kotFarkPresicion));

                            }

                            distanceListList.Add(distances);


                        }
                    }



                    catch (NullReferenceException)
                    {
                        throw;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        throw;
                    }

                    // Commit runs only when every point was measured without an exception.
                    str.Commit();


                }
            }
            // Return the list of distances
            return (distanceListList, ProjectedStartPoint, ProjectedEndPoint, distanceListToSection);
        }

        /// <summary>
        /// Registers the SetCrossingTolerance command; it opens a transaction and disposes it
        /// without any work or commit, so the drawing is left unchanged.
        /// </summary>
        [CommandMethod("SetCrossingTolerance")]
        public void SetCrossingTolerance()
        {
            using (Transaction transaction = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {

            }
        }



        /// <summary>
        /// Measures point i to polyline i as an unsigned 3D distance. Polylines beyond the number
        /// of points are ignored, and fewer polylines than points raises ArgumentException.
        /// </summary>
        public List<double> perDistancePT3DCOLLECToSurface(Point3dCollection point3dCollection, List<ObjectId> listPoly3dID)

        {
            List<double>distances = new List<double>();  // Distance list for each Polyline !!!

            using (AcadDoc.LockDocument())
            {
                using (var tr = AcadDoc.Database.TransactionManager.StartTransaction())
                {

                    for (int i = 0; i < point3dCollection.Count; i++)
                    {
                        if (i >= listPoly3dID.Count)
                            throw new ArgumentException("Mismatch between Point3dCollection and Polyline3d IDs list.");

                        var polyline3dPerObj = tr.GetObject(listPoly3dID[i], OpenMode.ForRead) as Polyline3d;
                        if (polyline3dPerObj == null)
                            throw new InvalidOperationException("Object is not a Polyline3d.");

                        Point3d pointArr = point3dCollection[i];

                        // With extend false the nearest point is on the polyline itself; no sign
                        // is applied, so points above and below give the same value.
                        Point3d pointFurthestSurface = polyline3dPerObj.GetClosestPointTo(pointArr, false);



                        double furkv = pointFurthestSurface.DistanceTo(pointArr);

                        distances.Add(furkv);
                    }

                    // Nothing was modified, so committing only closes the read transaction
                    // normally.
                    tr.Commit();
                }
            }
            // Return the list of distances
            return distances;
        }

        /// <summary>
        /// Same pairing and unsigned distance as the Point3dCollection method, taking a List of
        /// points instead.
        /// </summary>
        public List<double> perDistancePT3dLISToSurface(List<Point3d> ListsOfPoint3d, List<ObjectId> listPoly3dID)

        {
            List<double> distances = new List<double>();  // Distance list for each Polyline !!!

            using (AcadDoc.LockDocument())
            {
                using (var tr = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    for (int i = 0; i < ListsOfPoint3d.Count; i++)
                    {
                        if (i >= listPoly3dID.Count)
                            throw new ArgumentException("Mismatch between ListsOfPoint3d and Polyline3d IDs list.");

                        var polyline3dPerObj = tr.GetObject(listPoly3dID[i], OpenMode.ForRead) as Polyline3d;
                        if (polyline3dPerObj == null)
                            throw new InvalidOperationException("Object is not a Polyline3d.");

                        Point3d pointArr = ListsOfPoint3d[i];
                        Point3d pointFurthestSurface = polyline3dPerObj.GetClosestPointTo(pointArr, false);
                        double furkv = pointFurthestSurface.DistanceTo(pointArr);

                        distances.Add(furkv);


                    }

                    tr.Commit();
                }
            }
            // Return the list of distances
            return distances;
        }

        /// <summary>
        /// Every point in group i is measured against polyline i, producing one inner distance list
        /// per group. An empty group yields an empty inner list without checking for a polyline.
        /// This method stores its transaction in the shared str field.
        /// </summary>
        public List<List<double>> perDistancePT3dLISTLISToSurface(List<List<Point3d>> ListOfListOfPoint3d, List<ObjectId> listPoly3dID)
        {
            List<List<double>> distanceListList = new List<List<double>>();

            using (AcadDoc.LockDocument())
            {
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    for (int i = 0; i < ListOfListOfPoint3d.Count; i++)
                    {
                        List<double> distances = new List<double>();

                        for (int j = 0; j < ListOfListOfPoint3d[i].Count; j++)
                        {
                            // The check runs inside the inner loop, so it fires only for a
                            // non-empty group without a matching polyline.
                            if (i >= listPoly3dID.Count)
                                throw new ArgumentException("Mismatch between ListsOfPoint3d and Polyline3d IDs list.");

                            var polyline3dPerObj = str.GetObject(listPoly3dID[i], OpenMode.ForRead) as Polyline3d;
                            if (polyline3dPerObj == null)
                                throw new InvalidOperationException("Object is not a Polyline3d.");

                            Point3d pointArr = ListOfListOfPoint3d[i][j];
                            Point3d pointFurthestSurface = polyline3dPerObj.GetClosestPointTo(pointArr, false);
                            double furkv = pointFurthestSurface.DistanceTo(pointArr);


                            distances.Add(furkv);
                        }

                        distanceListList.Add(distances);
                    }

                    str.Commit();
                }
            }
            // Return the list of distances
            return distanceListList;
        }


        /// <summary>
        /// Flat variant: point i against polyline i, unsigned, using the shared str field for its
        /// transaction.
        /// </summary>
        public List<double> perDistancePT3dLISTLISToSurfaceXXX(List<Point3d> ListOfPoint3d, List<ObjectId> listPoly3dID)
        {
            List<double> distanceList = new List<double>();

            using (AcadDoc.LockDocument())
            {
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    for (int i = 0; i < ListOfPoint3d.Count; i++)
                    {
                            if (i >= listPoly3dID.Count)
                                throw new ArgumentException("Mismatch between ListsOfPoint3d and Polyline3d IDs list.");

                            var polyline3dPerObj = str.GetObject(listPoly3dID[i], OpenMode.ForRead) as Polyline3d;
                            if (polyline3dPerObj == null)
                                throw new InvalidOperationException("Object is not a Polyline3d.");

                            Point3d pointArr = ListOfPoint3d[i];
                            Point3d pointFurthestSurface = polyline3dPerObj.GetClosestPointTo(pointArr, false);
                            double furkv = pointFurthestSurface.DistanceTo(pointArr);


                            distanceList.Add(furkv);
                    }

                    str.Commit();
                }
            }
            // Return the list of distances
            return distanceList;
        }

        /// <summary>
        /// Writes the text to the command line on a line of its own, with a newline before and
        /// after.
        /// </summary>
        private void yaz(string txt)
        {
            ed.WriteMessage("\n" + txt + "\n");
        }



    }

    /// <summary>
    /// Draws the given points as a polyline on a picture box and offers a button that fits the
    /// drawing to the control.
    /// </summary>
    internal class PictureBoxZoomExtents
    {


        /// <summary>
        /// Captured at construction like the fields of the class above; the drawing code below does
        /// not read them.
        /// </summary>
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = CivilApplication.ActiveDocument;

        Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

        Database db = HostApplicationServices.WorkingDatabase;

        public System.Drawing.PointF[] pointFs { get; set; }
        private System.Windows.Forms.PictureBox pictureBox;
        private System.Windows.Forms.Button zoomExtentsButton;

        /// <summary>
        /// Keeps the picture box and points, adds a bottom-docked Zoom Extents button onto the
        /// picture box, and draws the points right away at their raw coordinates.
        /// </summary>
        public PictureBoxZoomExtents(System.Windows.Forms.PictureBox pictureBox,System.Drawing.PointF[] pointFs)
        {

            this.pictureBox = pictureBox;
            this.pointFs = pointFs;


            // Docking to the bottom keeps the button along the lower edge of the picture box as it
            // resizes.
            this.zoomExtentsButton = new System.Windows.Forms.Button()
            {
                Text = "Zoom Extents",
                Dock = System.Windows.Forms.DockStyle.Bottom
            };

            // The button gets its click handler here and is placed on the picture box.
            this.zoomExtentsButton.Click += new EventHandler(ZoomExtentsButton_Click);
            this.pictureBox.Controls.Add(this.zoomExtentsButton);

            // The first drawing uses unscaled coordinates, so points outside the client area stay
            // hidden until zoom is pressed.
            DrawSampleContent(pointFs);

        }

        /// <summary>
        /// Routes a button click to ZoomExtents.
        /// </summary>
        private void ZoomExtentsButton_Click(object sender, EventArgs e)
        {
            ZoomExtents();
        }

        /// <summary>
        /// Redraws pointFs so that their bounding box fits the client area, keeping X and Y at the
        /// same scale.
        /// </summary>
        private void ZoomExtents()
        {
            // Get the extents of the content
            System.Drawing.PointF[] extents = GetContentExtents();

            if (extents.Length > 0)
            {
                // Calculate the scaling factor
                float scaleX = pictureBox.ClientSize.Width / (extents[1].X - extents[0].X);
                float scaleY = pictureBox.ClientSize.Height / (extents[1].Y - extents[0].Y);
                // The smaller factor makes both directions fit. For example, a 400 by 300 client
                // area with extents from (0,0) to (200,50) gives scaleX 2 and scaleY 6, so scale
                // is 2.
                float scale = Math.Min(scaleX, scaleY);

                // Scale the content: it is drawn again from the extents' corner, the control keeps its size.
                using (System.Drawing.Graphics graphics = pictureBox.CreateGraphics())
                {
                    graphics.Clear(System.Drawing.Color.White);
                    // Both transforms prepend, so each point is first shifted by minus the lower
                    // corner and then scaled. The box's minimum corner therefore lands at the
                    // control's top-left.
                    graphics.ScaleTransform(scale, scale);
                    graphics.TranslateTransform(-extents[0].X, -extents[0].Y);
                    graphics.DrawLines(System.Drawing.Pens.Blue, pointFs);
                }


            }
        }

        /// <summary>
        /// The corners of the drawn points: their smallest and their largest X and Y.
        /// </summary>
        private System.Drawing.PointF[] GetContentExtents()
        {
            // Min and Max throw InvalidOperationException on an empty sequence, so pointFs needs
            // at least one point. The result holds the lower corner first and the upper corner
            // second.
            System.Drawing.PointF[] pointF1 = new System.Drawing.PointF[]
            {
            new System.Drawing.PointF(pointFs.Min(p => p.X), pointFs.Min(p => p.Y)),
            new System.Drawing.PointF(pointFs.Max(p => p.X), pointFs.Max(p => p.Y))
            };



            return pointF1;
        }

        /// <summary>
        /// Clears the control to white and draws the points as connected blue segments, with no
        /// scaling or shift.
        /// </summary>
        private void DrawSampleContent(System.Drawing.PointF[] polyline1Points)
        {
            using (System.Drawing.Graphics graphics = pictureBox.CreateGraphics())
            {
                graphics.Clear(System.Drawing.Color.White);

                // Draw content on the PictureBox
                graphics.DrawLines(System.Drawing.Pens.Blue, polyline1Points);
            }
        }
    }

}
