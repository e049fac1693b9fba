// Host command that makes a 3D solid as a user would (EXTRUDE a closed polyline), so that jobs have solids to select.
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace StandIn
{
    public static class SolidCommands
    {
        /// <summary>EXTRUDE: a closed polyline (handle or point), then the height; prints the solid's handle.</summary>
        [CommandMethod("EXTRUDE")]
        public static void Extrude()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var pick = ed.GetEntity("Select closed polyline to extrude:");
            if (pick.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            var h = ed.GetDouble("Specify height of extrusion:");
            if (h.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            var solid = new Solid3d();
            solid.CreateExtrudedSolid((Entity)pick.ObjectId.GetObject(OpenMode.ForRead), new Vector3d(0, 0, h.Value), new SweepOptions());
            DrawCommands.Add(solid);
        }
    }
}
