/*
 * Turns a list of COGO points into alignment stations, in the same order as the input ids. Each
 * point's plan position is projected onto the alignment, and the distance along it is offset by
 * the starting station. Results go into KmList, which the caller must have assigned because it is
 * cleared, not created, on each call.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using System;
using Exception = System.Exception;

namespace _valmeTia
{
    // bu sınıf cogo pointsleri alınca üzerinde çalıştığımız alignmentsş kaç 
    // nokta olduğunda, hangi nokta numaraları olduğunu gösteriyor
    // hepsi listelerde tutuluyor
    class GetCogoStationsFromAlignment
    {
        /// <summary>
        /// These fields are read once when the object is built, so they stay bound to the document
        /// that was active then.
        /// </summary>
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc =
           Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed =
            Autodesk.AutoCAD.ApplicationServices.Core.Application
            .DocumentManager.MdiActiveDocument.Editor;
        Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        Transaction str;
        public List<ObjectId> pointIDsToSample { get; set; }
        public List<ObjectId> producedToSample { get; set; }
        public ObjectId alignmentID { get; set; }
        public List<double> KmList { get; set; }
        /// <summary>
        /// The parameters hide the properties of the same names; only the arguments are used. Any
        /// exception stops the loop and is written to the editor. KmList then holds the stations
        /// found so far.
        /// </summary>
        public List<double> GetCogoStations(List<ObjectId> pointIDsToSample, ObjectId alignmentID)
        {
            try
            {
                using (AcadDoc.LockDocument())
                {
                    using (str = db.TransactionManager.StartTransaction())
                    {
                        Alignment alg =
                        str.GetObject(alignmentID,
                            OpenMode.ForRead) as Alignment;
                        double tStationSOffsettt = 0.0;
                        double tOS = 0.0;
                        KmList.Clear();
                        for (int i = 0; i < pointIDsToSample.Count; i++)
                        {
                            CogoPoint cop = str.GetObject(pointIDsToSample[i], OpenMode.ForRead) as CogoPoint;
                            // Z is forced to 0 and extension is off, so a point past either end of
                            // the alignment maps to that end.
                            Point3d pogo = alg.GetClosestPointTo(new Point3d(cop.Location.X, cop.Location.Y, 0.0), false); // centerline alignmentte en yakın pınt
                            // With a starting station of 1000 and a distance of 250.5 along the
                            // alignment, the station is 1250.5.
                            double tStation = alg.StartingStation + alg.GetDistAtPoint(pogo);
                            KmList.Add(tStation);

                        }

                        str.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nHata: " + ex.Message + "\n");
            }
            return KmList;

        }


    }
}
