/*
 * Finds the alignment station of each given 3D point through Alignment.StationOffset and echoes
 * station and offset to the command line. Points the call rejects are reported and skipped. KmList
 * can therefore end up shorter than the input, and its indexes then no longer match the point
 * indexes. KmList must be assigned by the caller; it is cleared at the start of each run.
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
    class GetPoint3dStations
    {
        /// <summary>
        /// Read when the object is built, so these stay tied to the document that was active then.
        /// </summary>
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc =
           Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed =
            Autodesk.AutoCAD.ApplicationServices.Core.Application
            .DocumentManager.MdiActiveDocument.Editor;
        Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        Transaction str;
        public List<Point3d> point3D { get; set; }
        public ObjectId alignmentID { get; set; }
        public List<double> KmList { get; set; }
        /// <summary>
        /// The arguments hide the properties with the same names. An exception outside the
        /// per-point loop, such as one from a null KmList, is written to the editor and the current
        /// KmList is returned.
        /// </summary>
        public List<double> getPoint3dStations(List<Point3d> point3D, ObjectId alignmentID)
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
                        KmList.Clear();
                        int toplam = point3D.Count;
                        int basarili = 0;
                        int basarisiz = 0;

                        for (int i = 0; i < point3D.Count; i++)
                        {
                            try
                            {
                                double tStationSOffset = 0.0;
                                double tOS = 0.0;

                                // Only X and Y are passed; the call fills station and offset
                                // through the ref arguments.
                                alg.StationOffset(
                                    point3D[i].X,
                                    point3D[i].Y,
                                    ref tStationSOffset,
                                    ref tOS
                                );

                                KmList.Add(tStationSOffset);
                                basarili++;

                                // A station of 1250.5 with offset 3.2 prints as "KM: 1250.500 |
                                // Offset: 3.20".
                                ed.WriteMessage($"\n✔ KM: {tStationSOffset:F3} | Offset: {tOS:F2}");
                            }
                            catch (Exception ex)
                            {
                                basarisiz++;
                                ed.WriteMessage($"\n❌ FAIL: {point3D[i].X},{point3D[i].Y} | {ex.Message}");
                            }
                        }

                        str.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nHata: " + ex.Message);
            }
            return KmList;

        }


    }
}
