/*
 * Draws one 3D polyline per point list into the active drawing's current space, inside a document
 * lock and one transaction, and returns the ids of the new entities.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>Draws one 3D polyline through each list of points (e.g. a section's break points) in the current space.</summary>
    internal class draw3Dpoly
    {
        public List<List<Point3d>> listOfListsOfPoint3d { get; set; }
        public List<ObjectId> listPoly3dID { get; set; } = new List<ObjectId>();

        public List<ObjectId> draw3dPolyFrom_ListOfListPoint3d(List<List<Point3d>> pointLists)
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            if (listPoly3dID == null) listPoly3dID = new List<ObjectId>();
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // The argument wins; when it is null the listOfListsOfPoint3d property is used,
                // and when both are null nothing is drawn but the transaction still commits.
                foreach (List<Point3d> points in pointLists ?? listOfListsOfPoint3d ?? new List<List<Point3d>>())
                {
                    var poly = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(points.ToArray()), false);
                    listPoly3dID.Add(space.AppendEntity(poly));
                    tr.AddNewlyCreatedDBObject(poly, true);
                }
                tr.Commit();
            }
            // The returned list is the property itself, so it also holds ids from earlier calls on
            // the same instance.
            return listPoly3dID;
        }
    }
}
