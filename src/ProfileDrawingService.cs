/*
 * Creates a Civil 3D profile view for an alignment and declares a small holder for a named
 * elevation-by-chainage line. The service captures the active documents once when constructed, and
 * each draw call then runs in its own transaction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using CivSurface = Autodesk.Civil.DatabaseServices.Surface;
using System;


namespace _valmeTia
{
    public class ProfileDrawingService
    {
        private CivilDocument CivDoc;
        private Document AcadDoc;
        private Editor Ed;

        /// <summary>
        /// The documents are read only here, so later calls keep working on whichever drawing was
        /// active when the service was built.
        /// </summary>
        public ProfileDrawingService()
        {
            CivDoc = CivilApplication.ActiveDocument;
            AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Ed = AcadDoc.Editor;
        }

        public ObjectId DrawProfileViewForAlignment(
            ObjectId alignmentId,
            Point3d insertionPoint,
            string profileViewName,
            ObjectId bandSetStyleId,
            ObjectId profileViewStyleId)
        {
            Database db = AcadDoc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Alignment al = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                // An id naming another object type makes the cast null. Leaving before Commit lets
                // disposal abort the transaction.
                if (al == null) return ObjectId.Null;

                // Create profile view
                ObjectId pvId = ProfileView.Create(alignmentId, insertionPoint, profileViewName, bandSetStyleId, profileViewStyleId);

                tr.Commit();

                return pvId;
            }
        }
    }

    // Minimal type for profile samples
    public class ProfileSurface
    {
        public string Name;
        public short ColorIndex = 2;
        /// <summary>
        /// This stays null until a caller assigns it. It takes a chainage along the alignment and
        /// returns the elevation there.
        /// </summary>
        public Func<double, double> GetZAtChainage; // chainage → Z
        public bool IsGround = false;
    }
}
