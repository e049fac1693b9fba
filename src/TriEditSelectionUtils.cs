/*
 * Selection helpers for the editor of the active drawing that prompt the user and return
 * ObjectIds. A cancelled or failed prompt gives an empty list or ObjectId.Null. The TIN surface
 * prompt filters a multi-object selection by DXF type name. The others pick one entity of one
 * exact class. The closed-polyline variant also opens the pick in a read transaction to reject
 * open polylines. No method opens anything for write or keeps state between calls.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    internal static class TriEditSelectionUtils
    {
        public static List<ObjectId> PromptTinSurfaces(string message)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            List<ObjectId> ids = new List<ObjectId>();

            var pso = new PromptSelectionOptions();
            pso.MessageForAdding = "\n" + message;

            // The Start code matches the entity type name, so only objects typed AECC_TIN_SURFACE
            // can enter the selection set.
            var filter = new SelectionFilter(
                new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "AECC_TIN_SURFACE")
                });

            var psr = ed.GetSelection(pso, filter);
            // Cancel, empty input and errors all return an empty list, so callers test Count
            // rather than null.
            if (psr.Status != PromptStatus.OK)
                return ids;

            foreach (SelectedObject so in psr.Value)
                ids.Add(so.ObjectId);
            return ids;
        }

        public static ObjectId PromptClosedPolyline(string message)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + message);
            peo.SetRejectMessage("\nKapalı polyline seçin.");
            // True demands an exact class match, so only lightweight polylines are accepted.
            peo.AddAllowedClass(typeof(Polyline), true);

            var res = ed.GetEntity(peo);
            if (res.Status != PromptStatus.OK) return ObjectId.Null;

            // Closure cannot be checked by the class filter, so the pick is opened read-only here;
            // disposing without Commit changes nothing.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Polyline p = tr.GetObject(res.ObjectId, OpenMode.ForRead) as Polyline;
                // Closed is the polyline's flag, so a polyline whose last vertex merely coincides
                // with its first still fails.
                if (p == null || !p.Closed)
                {
                    ed.WriteMessage("\nPolyline kapalı değil.");
                    return ObjectId.Null;
                }
            }
            return res.ObjectId;
        }

        public static ObjectId PromptPolyline(string message)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + message);
            peo.SetRejectMessage("\nPolyline seçin.");
            peo.AddAllowedClass(typeof(Polyline), true);

            var res = ed.GetEntity(peo);
            if (res.Status != PromptStatus.OK) return ObjectId.Null;
            return res.ObjectId;
        }

        public static ObjectId Prompt3DPolyline(string message)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + message);
            peo.SetRejectMessage("\n3D Polyline seçin.");
            peo.AddAllowedClass(typeof(Polyline3d), true);

            var res = ed.GetEntity(peo);
            if (res.Status != PromptStatus.OK) return ObjectId.Null;
            return res.ObjectId;
        }

        public static ObjectId PromptHatch(string message)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + message);
            peo.SetRejectMessage("\nHatch seçin.");
            peo.AddAllowedClass(typeof(Hatch), true);

            var res = ed.GetEntity(peo);
            if (res.Status != PromptStatus.OK) return ObjectId.Null;
            return res.ObjectId;
        }
    }
}
