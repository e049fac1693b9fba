/*
 * Converts station and offset pairs along a Civil 3D alignment into plan points with Z set to 0.
 * Four methods differ only in how the alignment is found: by object, by id, by name, or by id with
 * the offset fixed at zero. Each locks the document, opens a transaction stored in str, calls
 * PointLocation once per index and commits. KmListesi and OfsetListesi are paired by index, so the
 * offset list must be at least as long as the station list. An empty station list returns an empty
 * collection.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.Civil.ApplicationServices;

using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    class CoordinatesFromAlignmentKmOffset
    {
        private CivilDocument CivDoc = CivilApplication.ActiveDocument;
        private Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        private Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        private Database db = HostApplicationServices.WorkingDatabase;
        /// <summary>
        /// Shared field that each method overwrites with its own transaction.
        /// </summary>
        private Transaction str;
        /// <summary>
        /// Only the alignment's ObjectId is used; it is reopened for read inside this method's own
        /// transaction.
        /// </summary>
        public Point3dCollection GetCoordinatesFromAlignmentKmOffset(Alignment alignment,List<double> KmListesi, List<double> OfsetListesi) { 
            Point3dCollection pt3dColl = new Point3dCollection();
            using (AcadDoc.LockDocument())
            {
                str = AcadDoc.Database.TransactionManager.StartTransaction();
                using (str)
                {
                    if (KmListesi.Count > 0)
                    {
                        Alignment align = str.GetObject(alignment.ObjectId, OpenMode.ForRead) as Alignment;
                        // Reused across iterations; PointLocation overwrites both on every call.
                        double northing = 0; double easting = 0;
                        try
                        {
                            for (int i = 0; i < KmListesi.Count; i++)
                            {
                                // Example: KmListesi [0, 50] with OfsetListesi [0, 5] gives the
                                // point at station 0 on the alignment and the point 5 units off
                                // it, measured perpendicular at station 50.
                                align.PointLocation(KmListesi[i], OfsetListesi[i], ref easting, ref northing);
                                pt3dColl.Add(new Point3d(easting, northing, 0));
                            }
                        }
                        catch (System.InvalidOperationException ex)
                        {

                            ed.WriteMessage("\n" + ex + "\n");
                        }
                    }
                    str.Commit();
                }
            }
            return pt3dColl;
        }
        public Point3dCollection GetCoordinatesFromAlignmentIDKmOffset(ObjectId alignmentID, List<double> KmListesi, List<double> OfsetListesi)
        {
            Point3dCollection pt3dColl = new Point3dCollection();
            using (AcadDoc.LockDocument())
            {
                str = AcadDoc.Database.TransactionManager.StartTransaction();
                using (str)
                {
                    if (KmListesi.Count > 0)
                    {
                        Alignment align = str.GetObject(alignmentID, OpenMode.ForRead) as Alignment;
                        double northing = 0; double easting = 0;
                        try
                        {
                            for (int i = 0; i < KmListesi.Count; i++)
                            {
                                align.PointLocation(KmListesi[i], OfsetListesi[i], ref easting, ref northing);
                                pt3dColl.Add(new Point3d(easting, northing, 0));
                            }
                        }
                        catch (System.InvalidOperationException ex)
                        {

                            ed.WriteMessage("\n" + ex + "\n");
                        }
                    }
                    str.Commit();
                }
            }
            return pt3dColl;
        }
        /// <summary>
        /// Every alignment is scanned without stopping, so with duplicate names the last match
        /// wins. An unknown name returns an empty collection with no message, and names are
        /// compared case-sensitively.
        /// </summary>
        public Point3dCollection GetCoordinatesFromAlignmentNameKmOffset(string alignmentName, List<double> KmListesi, List<double> OfsetListesi)
        {
            Point3dCollection pt3dColl = new Point3dCollection();
            using (AcadDoc.LockDocument())
            {
                str = AcadDoc.Database.TransactionManager.StartTransaction();
                using (str)
                {
                    ObjectId alignmentId = ObjectId.Null;
                    if (KmListesi.Count > 0)
                    {
                        if (CivDoc.GetAlignmentIds().Count > 0)
                        {
                            foreach (ObjectId item in CivDoc.GetAlignmentIds())
                            {
                                Alignment mObj = str.GetObject(item, OpenMode.ForRead) as Alignment;
                                if (mObj.Name == alignmentName)
                                {
                                    alignmentId = item;
                                }
                            }
                        }
                        if (alignmentId != ObjectId.Null)
                        {
                            Alignment align = str.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                            double northing = 0; double easting = 0;
                            pt3dColl.Clear();
                            try
                            {
                                for (int i = 0; i < KmListesi.Count; i++)
                                {
                                    align.PointLocation(KmListesi[i], OfsetListesi[i], ref easting, ref northing);
                                    pt3dColl.Add(new Point3d(easting, northing, 0));
                                }
                            }
                            catch (System.InvalidOperationException ex)
                            {

                                ed.WriteMessage("\n" + ex + "\n");
                            }

                        }
                    }

                    str.Commit();
                }

            }
            return pt3dColl;
        }
        /// <summary>
        /// With the offset fixed at 0, every point lies on the alignment itself. The same points
        /// are returned twice, as a Point3dCollection and as a List, and both hold the same count
        /// even when the loop stops early.
        /// </summary>
        public (Point3dCollection, List<Point3d>) GetCoordinatesFromAlignmentIDKmOnAlignment(ObjectId alignmentID, List<double> KmListesi)
        {
            Point3dCollection pt3dColl = new Point3dCollection();
            List<Point3d> pt3dList = new List<Point3d>();
            using (AcadDoc.LockDocument())
            {
                str = AcadDoc.Database.TransactionManager.StartTransaction();
                using (str)
                {
                    if (KmListesi.Count > 0)
                    {
                        Alignment align = str.GetObject(alignmentID, OpenMode.ForRead) as Alignment;
                        double northing = 0; double easting = 0;
                        try
                        {
                            for (int i = 0; i < KmListesi.Count; i++)
                            {
                                align.PointLocation(KmListesi[i], 0, ref easting, ref northing);
                                pt3dColl.Add(new Point3d(easting, northing, 0));
                                pt3dList.Add(new Point3d(easting, northing, 0));
                            }
                        }
                        catch (System.InvalidOperationException ex)
                        {

                            ed.WriteMessage("\n" + ex + "\n");
                        }
                    }
                    str.Commit();
                }
            }
            return (pt3dColl, pt3dList);
        }

    }
}
