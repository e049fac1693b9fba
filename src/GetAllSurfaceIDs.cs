/*
 * Collects the ObjectIds of every surface in the active Civil 3D document. It does this while
 * holding a document lock and a transaction that reads nothing and is committed, then hands back
 * the accumulated list.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
namespace _valmeTia
{
    class GetAllSurfaceIDs
    {
        /// <summary>
        /// These fields are captured once, from whichever document is active when the instance is
        /// created.
        /// </summary>
        CivilDocument CivDoc = CivilApplication.ActiveDocument;
        Document AcadDoc = ApplicationServices.DocumentManager.MdiActiveDocument;
        Editor ed = ApplicationServices.DocumentManager.MdiActiveDocument.Editor;
        private Database db = HostApplicationServices.WorkingDatabase;
        Transaction str;

        public List<ObjectId> surfaceObjectIds { get; set; } = new List<ObjectId>();
        /// <summary>
        /// The ids are appended to the same list on each call, so calling this twice on one
        /// instance returns each surface twice.
        /// </summary>
        public List<ObjectId> getAllSurfaceIDs()
        {
            using (AcadDoc.LockDocument())
            {
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId surface in CivDoc.GetSurfaceIds())
                    {
                        surfaceObjectIds.Add(surface);
                    }


                    str.Commit();
                }
            }

            return surfaceObjectIds;
        }



    }
}
