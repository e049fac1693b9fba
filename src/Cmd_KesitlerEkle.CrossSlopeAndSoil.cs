/*
 * Creates a Civil 3D sample line group along an alignment and adds one cross-section sample line
 * for each input location, given either as 3D points or as COGO point objects. Both methods run
 * the same steps. They lock the document, open a transaction and may prompt for a TIN surface.
 * They then prompt for a total width, create a group named from the clock time and, for each
 * location, project it onto the alignment and build a two-point line centred on it. After the
 * lines exist, each TIN surface section source of the group is marked as sampled and the
 * transaction is committed. The methods share the transaction through one field and return the new
 * group's ObjectId, or ObjectId.Null on cancel or error.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Documents;
using System.Windows.Threading;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Colors;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil;
using Autodesk.AutoCAD.ApplicationServices.Core;

using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using acAp = Autodesk.AutoCAD.ApplicationServices;



namespace _valmeTia
{
    internal class SampleLineAtPoint
    {

        /// <summary>
        /// Holds the transaction of whichever creation method is running; it is assigned in each
        /// method's using statement and disposed at its end.
        /// </summary>
        Transaction str;


        public List<ObjectId> sourceTinSurfaceID { get; set; }
        public List<ObjectId> pointIDsToSample { get; set; }
        public List<ObjectId> producedToSample { get; set; }
        public ObjectId alignmentID { get; set; }


        /// <summary>
        /// Samples plain 3D points, using only their X and Y. A cancelled prompt or any exception
        /// gives ObjectId.Null, and in both cases nothing is committed.
        /// </summary>
        public ObjectId CreateSampleLineAt3dPoints(ObjectId alignmentID, bool selectPoints, List<Point3d> point3DsToSample, List<ObjectId> sourceTinSurfaceID)
        {
            CivilDocument civilDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            Document doc = AcApplication.DocumentManager.MdiActiveDocument;
            Editor ed = AcApplication.DocumentManager.MdiActiveDocument.Editor;
            Database db = HostApplicationServices.WorkingDatabase;

            ObjectId createdSampleLineGroupId;
            createdSampleLineGroupId = ObjectId.Null;

            try
            {
                // start a transaction
                using (doc.LockDocument())
                {
                    // Disposing the transaction at the end of this using without Commit, as on an
                    // early return or an exception, discards every object created inside it.
                    using (str = doc.Database.TransactionManager.StartTransaction())
                    {
                        Alignment alignment = str.GetObject(alignmentID, OpenMode.ForRead) as Alignment;

                        // The surface prompt appears only when the caller passes a non-null empty
                        // list; a null list or a non-empty list skips it.
                        if (sourceTinSurfaceID != null)
                        {
                            if (sourceTinSurfaceID.Count == 0)
                            {
                                PromptEntityOptions peo = new PromptEntityOptions("\nLütfen bir yüzey (Surface) seçiniz:");
                                peo.SetRejectMessage("\nSadece Surface seçebilirsiniz.");
                                peo.AddAllowedClass(typeof(TinSurface), false);
                                PromptEntityResult per = ed.GetEntity(peo);

                                // Cancelling here returns before any object has been created.
                                if (per.Status != PromptStatus.OK)
                                    return ObjectId.Null;

                                TinSurface tin = str.GetObject(per.ObjectId, OpenMode.ForRead) as TinSurface;

                            }
                        }

                        // Zero and negative values are rejected, so every sample line has a
                        // positive length; pressing Enter accepts 50.
                        PromptDoubleOptions widthOptions = new PromptDoubleOptions("\nSampleLine için toplam genişliği giriniz:");
                        widthOptions.AllowNegative = false;
                        widthOptions.AllowZero = false;
                        widthOptions.DefaultValue = 50;

                        PromptDoubleResult userInputWidth = ed.GetDouble(widthOptions);

                        if (userInputWidth.Status != PromptStatus.OK)
                            return ObjectId.Null;

                        double widthValue = userInputWidth.Value;

                        // The width is split evenly about the alignment, so 50 gives offsets of
                        // +25 and -25 from the centreline.
                        double widthLeft = widthValue / 2;
                        double widthRight = widthValue / 2;

                        DateTime now = DateTime.Now;
                        string timeOnlyFormatted = now.ToString("HH:mm:ss.fff").Split(':')[2]; // "12.345"

                        // With the third field kept, the group name becomes, for example,
                        // NewGroup12.345.
                        createdSampleLineGroupId = SampleLineGroup.Create("NewGroup" + timeOnlyFormatted, alignment.ObjectId);

                        SampleLineGroup sampleLineGroup = str.GetObject(createdSampleLineGroupId, OpenMode.ForWrite) as SampleLineGroup;
                        // Takes the first sample line style in the drawing's style collection.
                        ObjectId styleId = civilDoc.Styles.SampleLineStyles[0];

                        Point2dCollection PointCollection = new Point2dCollection();

                        double rightStation = 0;
                        double rightOffset = 0;

                        for (int i = 0; i < point3DsToSample.Count; i++)
                        {
                            // Setting Z to 0 finds the nearest point in plan. With false, the
                            // search stays on the alignment instead of its extension, so a point
                            // beyond either end maps to that end.
                            Point3d closestPointOnAlignment = alignment.GetClosestPointTo(new Point3d(point3DsToSample[i].X, point3DsToSample[i].Y, 0), false);
                            // GetDistAtPoint returns the length from the alignment's start, and
                            // adding StartingStation turns it into a station. For example, a start
                            // of 1000 and a distance of 120 give station 1120.
                            double station = alignment.StartingStation + alignment.GetDistAtPoint(closestPointOnAlignment);

                            // PointLocation writes the plan easting into rightOffset and the
                            // northing into rightStation, so the Point2d below is the (X, Y)
                            // position at that station and offset.
                            alignment.PointLocation(station, widthLeft, ref rightOffset, ref rightStation);
                            Point2d point2dFirst = new Point2d(rightOffset, rightStation);

                            alignment.PointLocation(station, -1 * widthRight, ref rightOffset, ref rightStation);
                            Point2d point2dSecond = new Point2d(rightOffset, rightStation);

                            // Each line gets exactly two points, because the collection is cleared
                            // after each SampleLine.Create.
                            PointCollection.Add(point2dFirst);
                            PointCollection.Add(point2dSecond);

                            // The names SL0, SL1 and so on follow the input order and cannot
                            // clash, because the group was just created.
                            ObjectId sampleLineId = SampleLine.Create("SL" + i.ToString(), createdSampleLineGroupId, PointCollection);

                            SampleLine sampleLine = str.GetObject(sampleLineId, OpenMode.ForWrite) as SampleLine;

                            sampleLine.StyleId = styleId;
                            PointCollection.Clear();
                        }

                        // Determine if each source is checked for sampling.  Print the result.
                        Autodesk.Civil.DatabaseServices.SectionSourceCollection sources = sampleLineGroup.GetSectionSources();

                        // Holds the ID of the last TIN surface source met in the loop below.
                        ObjectId tinSurfaceID = ObjectId.Null;

                        foreach (Autodesk.Civil.DatabaseServices.SectionSource source in sources)
                        {
                            // The status is printed before any change, so a TIN source shows its
                            // state from before it was marked.
                            ed.WriteMessage("Section source is sampled: {0} update mode: {1} type: {2}\n", source.IsSampled, source.UpdateMode, source.SourceType);

                            // Add TIN surface to SectionSources as sampled source
                            if (source.SourceType == SectionSourceType.TinSurface)
                            {
                                tinSurfaceID = source.SourceId;

                                // The surface is opened only so that its name can be printed.
                                Autodesk.Civil.DatabaseServices.TinSurface tinSurface = str.GetObject(source.SourceId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.TinSurface;
                                ed.WriteMessage("Adding TIN surface {0} to Section Sources for SampleLineGroup\n", tinSurface.Name);
                                source.IsSampled = true;
                            }

                        }

                        // Committing makes the group, its lines and the source settings permanent;
                        // an empty point list still commits an empty group.
                        str.Commit();
                    }// transaction disposed

                    ed.WriteMessage("\nSampleLine başarıyla oluşturuldu!");

                }//lock doc disposed


            }
            catch (System.Exception ex)
            {
                // After an exception the transaction has been disposed without a commit, so the
                // Null result tells the caller that nothing was added.
                createdSampleLineGroupId = ObjectId.Null;
                ed.WriteMessage("\nHata: " + ex.Message);
            }

            return createdSampleLineGroupId;

        }


        /// <summary>
        /// Follows the same flow as CreateSampleLineAt3dPoints, but each location is read from a
        /// COGO point's Location and each line gets the style named Standard.
        /// </summary>
        public ObjectId CreateSampleLineAtCOGOPoint (ObjectId alignmentID, bool selectPoints, List<ObjectId> point3DsToSample, List<ObjectId> sourceTinSurfaceID)
        {


            CivilDocument civilDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            Document doc = AcApplication.DocumentManager.MdiActiveDocument;
            Editor ed = AcApplication.DocumentManager.MdiActiveDocument.Editor;
            Database db = HostApplicationServices.WorkingDatabase;


            ObjectId createdSampleLineGroupId;
            createdSampleLineGroupId = ObjectId.Null;



            try
            {
                // start a transaction
                using (doc.LockDocument())
                {
                    using (str = doc.Database.TransactionManager.StartTransaction())
                    {
                        Alignment alignment = str.GetObject(alignmentID, OpenMode.ForRead) as Alignment;

                        if (sourceTinSurfaceID != null)
                        {
                            if (sourceTinSurfaceID.Count == 0)
                            {
                                PromptEntityOptions peo = new PromptEntityOptions("\nLütfen bir yüzey (Surface) seçiniz:");
                                peo.SetRejectMessage("\nSadece Surface seçebilirsiniz.");
                                peo.AddAllowedClass(typeof(TinSurface), false);
                                PromptEntityResult per = ed.GetEntity(peo);
                                
                                if(per.Status != PromptStatus.OK)
                                    return ObjectId.Null;

                                TinSurface tin = str.GetObject(per.ObjectId, OpenMode.ForRead) as TinSurface;

                            }
                        }

                        PromptDoubleOptions widthOptions = new PromptDoubleOptions("\nSampleLine için toplam genişliği giriniz:");
                        widthOptions.AllowNegative = false;
                        widthOptions.AllowZero = false;
                        widthOptions.DefaultValue = 50;

                        PromptDoubleResult userInputWidth = ed.GetDouble(widthOptions);
                        
                        if(userInputWidth.Status != PromptStatus.OK)
                            return ObjectId.Null;

                        double widthValue = userInputWidth.Value;

                        double widthLeft = widthValue / 2;
                        double widthRight = widthValue / 2;

                        DateTime now = DateTime.Now;
                        // The full time of day is kept, e.g. "NewGroup-18-52-12.345".
                        string timeOnlyFormatted = now.ToString("HH-mm-ss.fff"); // "18-52-12.345"

                        // Because the full time of day is part of the name, groups created in
                        // different minutes get different names.
                        createdSampleLineGroupId = SampleLineGroup.Create("NewGroup-" + timeOnlyFormatted, alignment.ObjectId);

                        
                        SampleLineGroup sampleLineGroup = str.GetObject(createdSampleLineGroupId, OpenMode.ForWrite) as SampleLineGroup;



                        Point2dCollection PointCollection = new Point2dCollection();

                        double rightStation = 0;
                        double rightOffset = 0;

                        for (int i = 0; i < point3DsToSample.Count; i++)
                        {
                            // An ID that is not a COGO point gives null here; the next line then
                            // throws, and the catch turns that into a Null result.
                            CogoPoint cogoPoint = str.GetObject(point3DsToSample[i], OpenMode.ForWrite) as CogoPoint;

                            Point3d closestPointOnAlignment = alignment.GetClosestPointTo(new Point3d(cogoPoint.Location.X, cogoPoint.Location.Y, 0), false);
                            // StartingStation is not added here, so the value passed to
                            // PointLocation is the distance from the alignment's start; it equals
                            // the station only when the alignment starts at 0.
                            double station = alignment.GetDistAtPoint(closestPointOnAlignment);

                            // As in the other method, the plan X goes into rightOffset and the
                            // plan Y into rightStation, first at +half width and then at -half
                            // width.
                            alignment.PointLocation(station, widthLeft, ref rightOffset, ref rightStation);
                            Point2d point2dFirst = new Point2d(rightOffset, rightStation);


                            alignment.PointLocation(station, -1 * widthRight, ref rightOffset, ref rightStation);
                            Point2d point2dSecond = new Point2d(rightOffset, rightStation);

                            PointCollection.Add(point2dFirst);
                            PointCollection.Add(point2dSecond);

                            // The collection holds exactly the two points of this location when
                            // the line is created.
                            ObjectId sampleLineId = SampleLine.Create("SL" + i.ToString(), createdSampleLineGroupId, PointCollection);

                            SampleLine sampleLine = str.GetObject(sampleLineId, OpenMode.ForWrite) as SampleLine;

                            // Here the style is set by name rather than by index in the style
                            // collection.
                            sampleLine.StyleName = "Standard";
                            PointCollection.Clear();
                        }
                        // This progress marker is written once every sample line exists, before
                        // the section sources are changed.
                        ed.WriteMessage("\nstage 4 \n");

                        Autodesk.Civil.DatabaseServices.SectionSourceCollection sources = sampleLineGroup.GetSectionSources();

                        ObjectId tinSurfaceID = ObjectId.Null;

                        // Each source is printed, and any TIN surface source is switched to
                        // sampled so that sections are cut from it.
                        foreach (Autodesk.Civil.DatabaseServices.SectionSource source in sources)
                        {
                            ed.WriteMessage("Section source is sampled: {0} update mode: {1} type: {2}\n", source.IsSampled, source.UpdateMode, source.SourceType);

                            // Add TIN surface to SectionSources as sampled source
                            if (source.SourceType == SectionSourceType.TinSurface)
                            {
                                tinSurfaceID = source.SourceId;

                                Autodesk.Civil.DatabaseServices.TinSurface tinSurface = str.GetObject(source.SourceId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.TinSurface;
                                ed.WriteMessage("Adding TIN surface {0} to Section Sources for SampleLineGroup\n", tinSurface.Name);   
                                source.IsSampled = true;
                            }

                        }

                        // Commits the group, its lines and the sampled flags together; an empty
                        // point list still leaves an empty group.
                        str.Commit();
                    }// transaction disposed

                    ed.WriteMessage("\nSampleLine başarıyla oluşturuldu!");


                    ed.WriteMessage("\n------------------------------------------------------------\n");

                }//lock doc disposed

            }
            catch (System.Exception ex)
            {
                // The transaction was disposed without a commit, so returning Null matches the
                // database, which holds no new group.
                createdSampleLineGroupId = ObjectId.Null;
                ed.WriteMessage("\nHata: " + ex.Message);
            }

            return createdSampleLineGroupId;
        }


    }

}
