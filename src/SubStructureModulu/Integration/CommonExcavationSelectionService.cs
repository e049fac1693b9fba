/*
 * Prompts the user in the AutoCAD editor to define a common excavation region, either as a start
 * and end point or as the vertices of a closed polyline, and writes the result into a
 * CommonExcavationRegion. Both paths clear the region's pipe and hat handle lists whenever new
 * geometry is stored. Both return false on null arguments or a cancelled prompt.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Integration
{
    public static class CommonExcavationSelectionService
    {
        public static bool SelectStartEnd(Document doc, CommonExcavationRegion region)
        {
            if (doc == null || region == null) return false;
            var p1 = doc.Editor.GetPoint("\nOrtak kazı başlangıç noktasını seçin: ");
            if (p1.Status != PromptStatus.OK) return false;
            // The first point is set as base point so the editor draws a rubber-band line from the
            // start while the end is picked.
            var o = new PromptPointOptions("\nOrtak kazı bitiş noktasını seçin: ") { BasePoint = p1.Value, UseBasePoint = true };
            var p2 = doc.Editor.GetPoint(o);
            if (p2.Status != PromptStatus.OK) return false;
            // The region is changed only after both prompts succeed, so cancelling at the end
            // point leaves it untouched.
            region.StartPoint = ToValue(p1.Value);
            region.EndPoint = ToValue(p2.Value);
            region.PipeHandles.Clear();
            region.HatHandles.Clear();
            return true;
        }

        public static bool SelectBoundaryPolyline(Document doc, CommonExcavationRegion region)
        {
            if (doc == null || region == null) return false;
            var options = new PromptEntityOptions("\nOrtak kazı bölgesi için kapalı polyline seçin: ");
            // AutoCAD requires the reject message to be set before AddAllowedClass, so these two
            // calls must stay in this order.
            options.SetRejectMessage("\nKapalı Polyline seçin.");
            options.AddAllowedClass(typeof(Polyline), true);
            var res = doc.Editor.GetEntity(options);
            if (res.Status != PromptStatus.OK) return false;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var pl = tr.GetObject(res.ObjectId, OpenMode.ForRead) as Polyline;
                // An open or too-small polyline throws instead of returning false, so callers must
                // catch it; the region has not been cleared yet at this point.
                if (pl == null || !pl.Closed || pl.NumberOfVertices < 3) throw new InvalidOperationException("Seçilen polyline kapalı değil.");
                region.Boundary.Clear();
                region.PipeHandles.Clear();
                region.HatHandles.Clear();
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    // Only vertex positions are stored, so arc bulges between vertices are not
                    // kept in the boundary.
                    var p = pl.GetPoint3dAt(i);
                    region.Boundary.Add(ToValue(p));
                }
                tr.Commit();
            }
            return true;
        }

        private static InfraPoint3 ToValue(Autodesk.AutoCAD.Geometry.Point3d p) => new InfraPoint3(p.X, p.Y, p.Z);
    }
}
