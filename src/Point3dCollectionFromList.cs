/*
 * Copies a list of Point3d values into a Point3dCollection that the instance keeps and reuses.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;

namespace _valmeTia
{

    // — builds Point3dCollection from List<Point3d>
    internal class Point3dCollectionFromList
    {
        public Autodesk.AutoCAD.DatabaseServices.Transaction str;

        public List<Point3d> point3dList { get; set; }
        public Point3dCollection point3dCollection { get; set; }
        public Point3dCollection Point3dCollectionFromListOfPoint3d(List<Point3d> point3dList)
        {
            // The same collection object is cleared, refilled and returned on every call. The
            // property must therefore be set before the first call, and a collection returned
            // earlier changes with the next call.
            point3dCollection.Clear();

            for (int i = 0; i < point3dList.Count; i++)
            {
                point3dCollection.Add(new Point3d(point3dList[i].X,
                                          point3dList[i].Y,
                                          point3dList[i].Z));
            }

            return point3dCollection;
        }

        /// <summary>
        /// These fields are read once, when the instance is created, from whichever document is
        /// active at that moment.
        /// </summary>
        CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        Database db = HostApplicationServices.WorkingDatabase;
    }    
}
