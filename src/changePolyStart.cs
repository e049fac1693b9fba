/*
 * Edits polylines in the drawing that was active when the instance was created. UpdatePoly moves
 * whichever endpoint of a polyline equals a given point. changeStart cuts the polyline held in pol
 * along a horizontal line through a point, adds the pieces to the current space and replaces pol
 * with a joined piece. pol must be set before changeStart is called.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using System.Windows.Forms;
using System.Windows.Controls;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices;
using System.Linq.Expressions;
using System.Windows;
using System.Data.OleDb;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;

namespace _valmeTia
{
    internal class changePolyStart
    {
        /// <summary>
        /// These four fields are read once at construction; a later switch of the active document
        /// is not followed.
        /// </summary>
        private CivilDocument CivDoc = CivilApplication.ActiveDocument;
        private Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        private Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        private Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        public Autodesk.AutoCAD.DatabaseServices.Polyline pol { get; set; }
        /// <summary>
        /// The end point is tested first, so if both endpoints equal pntOld, only the last vertex
        /// moves. The Z value of pntNew is dropped because vertices are set in 2D.
        /// </summary>
        public void UpdatePoly(ObjectId thisPolyID, Point3d pntOld, Point3d pntNew)// Kesitin başlangıcının değiştirir
        {
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = AcadDoc.TransactionManager.StartTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.Polyline thisPoly = tr.GetObject(thisPolyID, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Polyline;
                if (thisPoly != null)
                {
                    if(thisPoly.EndPoint == pntOld)
                    {
                        var p2 = new Autodesk.AutoCAD.Geometry.Point2d(pntNew.X, pntNew.Y);
                        thisPoly.SetPointAt(thisPoly.NumberOfVertices - 1, p2);
                    }
                    else if (thisPoly.StartPoint == pntOld)
                    {
                        var p2 = new Autodesk.AutoCAD.Geometry.Point2d(pntNew.X, pntNew.Y);
                        thisPoly.SetPointAt(0, p2);
                    }
                }
                // The commit runs even when the object is not a polyline or neither endpoint
                // matches; nothing changes in those cases.
                tr.Commit();
            }
        }

        public Autodesk.AutoCAD.DatabaseServices.Polyline changeStart (Point3d ptN)
        {
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.Polyline polOld = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                polOld = (Autodesk.AutoCAD.DatabaseServices.Polyline)tr.GetObject(pol.ObjectId, OpenMode.ForRead);
                Autodesk.AutoCAD.DatabaseServices.Polyline polFirst = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                // Opens the current space for write through the top transaction, which is the one
                // just started.
                Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)db.CurrentSpaceId
                    .GetObject(OpenMode.ForWrite);
                DBObjectCollection objs = new DBObjectCollection();
                Point3dCollection pnts = new Point3dCollection();
                // pol is opened in this transaction, and UpgradeOpen switches it
                // to write access so that Closed can be set.
                if (!polOld.IsWriteEnabled) polOld.UpgradeOpen();
                // The polyline is closed before intersecting, and this stays in the drawing after
                // the commit even when no split happens.
                polOld.Closed = true;
                IntPtr ptrIn = IntPtr.Zero; 
                IntPtr ptrOut = IntPtr.Zero;
                // A unit line along X through ptN; ExtendArgument extends it both ways, so it
                // finds the polyline's crossings however far they lie from ptN.
                Autodesk.AutoCAD.DatabaseServices.Line line = new Autodesk.AutoCAD.DatabaseServices.Line(new Point3d(ptN.X,ptN.Y,0), new Point3d(ptN.X+1, ptN.Y, 0));
                polOld.IntersectWith(line, Autodesk.AutoCAD.DatabaseServices.Intersect.ExtendArgument, pnts, ptrIn, ptrOut);
                Autodesk.AutoCAD.DatabaseServices.Polyline polBir = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                Autodesk.AutoCAD.DatabaseServices.Polyline polIki = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                Autodesk.AutoCAD.DatabaseServices.Polyline polUc = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                // The split runs only for exactly two crossings; otherwise pol is returned
                // unchanged and no entities are added.
                if (pnts.Count==2)
                {
                    // Each GetSplitCurves call returns a new set of curves, so every piece taken
                    // here is a separate object.
                    polBir = (Autodesk.AutoCAD.DatabaseServices.Polyline)polOld.GetSplitCurves(pnts)[0];
                    btr.AppendEntity(polBir);
                    tr.AddNewlyCreatedDBObject(polBir, true);
                    polIki = (Autodesk.AutoCAD.DatabaseServices.Polyline)polOld.GetSplitCurves(pnts)[1];
                    btr.AppendEntity(polIki);
                    tr.AddNewlyCreatedDBObject(polIki, true);
                    // Takes a fresh copy of the first piece and joins the second piece onto it.
                    // The current space then holds both pieces, the joined copy and the original
                    // polyline.
                    polUc = (Autodesk.AutoCAD.DatabaseServices.Polyline)polOld.GetSplitCurves(pnts)[0];
                    polUc.JoinEntity(polIki);
                    btr.AppendEntity(polUc);
                    tr.AddNewlyCreatedDBObject(polUc, true);
                    ed.WriteMessage("\n" + polUc.Length.ToString() + ", " + polUc.StartPoint.ToString()+"\n");
                    // pol now refers to the joined polyline, which is what the method returns.
                    pol = polUc;
                    polOld = pol;
                }
                
                
                tr.Commit();
                return pol;
            }

        }
    }
}
