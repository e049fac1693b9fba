/*
 * Resolves a point group name to the ObjectIds of its COGO points. Every group whose name equals
 * the argument contributes its point numbers. Each number is looked up in the document's COGO
 * point collection, so an unknown name yields an empty collection. The group objects are opened
 * through the transaction started here.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using Exception = System.Exception;

namespace _valmeTia
{
    class GetPtGroupIds
    {
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc =
            Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed =
            Autodesk.AutoCAD.ApplicationServices.Core.Application
            .DocumentManager.MdiActiveDocument.Editor;
        Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        Transaction st;

        uint[] pointNumbers;
        public ObjectIdCollection selectGroupByName(string gName)
        {
            PointGroupCollection pgc = CivDoc.PointGroups;
            ObjectIdCollection point_ids = new ObjectIdCollection();
            using (AcadDoc.LockDocument())
                using (st = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    CogoPointCollection allPtIDs = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.CogoPoints;
                    foreach (ObjectId selectedPtGrp in pgc)
                    {
                        PointGroup selectedgId = selectedPtGrp.GetObject(OpenMode.ForRead) as PointGroup;

                        // The comparison is exact and case-sensitive.
                        if (selectedgId.Name == gName)
                        {
                            // pointNumbers is a field, so after a call it still holds the numbers
                            // of the last matching group.
                            pointNumbers = selectedgId.GetPointNumbers();
                            for (int j = 0; j < pointNumbers.Length; j++)
                            {
                                ObjectId pts = allPtIDs.GetPointByPointNumber(Convert.ToUInt32(pointNumbers[j]));
                                point_ids.Add(pts);
                            }
                        }


                    }
                    st.Commit();
                }
            return point_ids;
        }
    }
}
