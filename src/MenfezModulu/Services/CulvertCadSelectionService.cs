/*
 * Prompts the user in the active AutoCAD editor for closed lightweight polylines, a single
 * polyline, an alignment, a TIN surface, one point or two points. Each public method passes its
 * prompt to RunCadSelection, which hides the owner form first and restores it afterwards, even
 * when the prompt throws. A cancelled prompt and an exception both give the same empty result (an
 * empty list, ObjectId.Null or null), so callers cannot tell them apart.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia.MenfezModulu.Services
{
    public sealed class CulvertCadSelectionService
    {
        /// <summary>
        /// The form hidden while the user works in the drawing and restored afterwards. It may be
        /// null, because HideForCad and Restore both check for null.
        /// </summary>
        private readonly Form _owner;

        public CulvertCadSelectionService(Form owner)
        {
            _owner = owner;
        }

        public List<ObjectId> SelectClosedPolylines(string message)
        {
            return RunCadSelection(() =>
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Editor ed = doc.Editor;
                PromptSelectionOptions pso = new PromptSelectionOptions { MessageForAdding = "\n" + message };
                // The filter limits the pick to lightweight polylines by DXF name. Whether each
                // one is closed is checked afterwards in the transaction.
                SelectionFilter filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") });
                PromptSelectionResult result = ed.GetSelection(pso, filter);

                // On a cancelled or empty selection, the method returns an empty list, not null.
                if (result.Status != PromptStatus.OK)
                    return new List<ObjectId>();

                List<ObjectId> ids = new List<ObjectId>();
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject so in result.Value)
                    {
                        Polyline pl = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Polyline;
                        // Open polylines are dropped silently, so a non-empty pick can still give
                        // an empty list.
                        if (pl != null && pl.Closed)
                            ids.Add(so.ObjectId);
                    }
                    // The transaction only reads, and it is committed to end it normally.
                    tr.Commit();
                }
                return ids;
            }, new List<ObjectId>());
        }

        public ObjectId SelectPolyline(string message, bool mustBeClosed)
        {
            return RunCadSelection(() =>
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Editor ed = doc.Editor;
                PromptEntityOptions peo = new PromptEntityOptions("\n" + message);
                peo.SetRejectMessage("\n2D Polyline seçmelisiniz.");
                // With exact matching, only the Polyline class itself is accepted, not classes
                // derived from it.
                peo.AddAllowedClass(typeof(Polyline), true);
                PromptEntityResult per = ed.GetEntity(peo);

                if (per.Status != PromptStatus.OK)
                    return ObjectId.Null;

                if (mustBeClosed)
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        Polyline pl = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                        // Returning here disposes the transaction without a commit. Nothing was
                        // changed, so nothing is lost.
                        if (pl == null || !pl.Closed)
                        {
                            ed.WriteMessage("\nSeçilen polyline kapalı değil.");
                            return ObjectId.Null;
                        }
                    }
                }

                return per.ObjectId;
            }, ObjectId.Null);
        }

        public ObjectId SelectAlignment(string message)
        {
            return RunCadSelection(() =>
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Editor ed = doc.Editor;
                PromptEntityOptions peo = new PromptEntityOptions("\n" + message);
                peo.SetRejectMessage("\nCivil 3D Alignment seçmelisiniz.");
                // Exact matching accepts only the Alignment class itself, not classes derived from
                // it.
                peo.AddAllowedClass(typeof(Alignment), true);
                PromptEntityResult per = ed.GetEntity(peo);
                return per.Status != PromptStatus.OK ? ObjectId.Null : per.ObjectId;
            }, ObjectId.Null);
        }

        public ObjectId SelectTinSurface(string message)
        {
            return RunCadSelection(() =>
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Editor ed = doc.Editor;
                PromptEntityOptions peo = new PromptEntityOptions("\n" + message);
                peo.SetRejectMessage("\nCivil 3D TIN Surface seçmelisiniz.");
                // As with the alignment, exact matching rejects classes derived from TinSurface.
                peo.AddAllowedClass(typeof(TinSurface), true);
                PromptEntityResult per = ed.GetEntity(peo);
                return per.Status != PromptStatus.OK ? ObjectId.Null : per.ObjectId;
            }, ObjectId.Null);
        }

        public Point3d? SelectPoint(string message)
        {
            return RunCadSelection(() =>
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                PromptPointResult pt = doc.Editor.GetPoint("\n" + message);
                // The result is nullable, so a cancelled pick is null rather than a default origin
                // point.
                return pt.Status != PromptStatus.OK ? (Point3d?)null : pt.Value;
            }, (Point3d?)null);
        }

        public Tuple<Point3d, Point3d> SelectTwoPoints(string firstMessage, string secondMessage)
        {
            return RunCadSelection<Tuple<Point3d, Point3d>>(() =>
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Editor ed = doc.Editor;
                PromptPointResult p1 = ed.GetPoint("\n" + firstMessage);
                if (p1.Status != PromptStatus.OK)
                    return null;

                PromptPointOptions p2o = new PromptPointOptions("\n" + secondMessage);
                // With the first point as base point, the editor draws a rubber-band line from it
                // while the second point is picked.
                p2o.BasePoint = p1.Value;
                p2o.UseBasePoint = true;
                PromptPointResult p2 = ed.GetPoint(p2o);
                // Cancelling either prompt gives null, so a non-null tuple always holds both
                // points in pick order.
                return p2.Status != PromptStatus.OK ? null : Tuple.Create(p1.Value, p2.Value);
            }, null);
        }

        /// <summary>
        /// Hides the owner, runs the prompt, and restores the owner in finally, so the form comes
        /// back on success, cancel or exception.
        /// </summary>
        private T RunCadSelection<T>(Func<T> action, T fallback)
        {
            try
            {
                CulvertFormHostService.HideForCad(_owner);
                return action();
            }
            catch
            {
                return fallback;
            }
            finally
            {
                CulvertFormHostService.Restore(_owner);
            }
        }
    }
}
