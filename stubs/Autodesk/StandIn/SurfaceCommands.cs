// Host commands that make Civil 3D surfaces, as a user would in Civil 3D, so that jobs have surfaces to select.
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace StandIn
{
    public static class SurfaceCommands
    {
        /// <summary>TINSURFACE: a name, then x,y,z points until an empty line; prints the handle and the triangle count.</summary>
        [CommandMethod("TINSURFACE")]
        public static void TinSurfaceFromPoints()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var name = doc.Editor.GetString(new PromptStringOptions("Surface name:") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            var pts = new Point3dCollection();
            while (true)
            {
                var o = new PromptPointOptions("Point x,y,z (Enter to finish):") { AllowNone = true };
                var r = doc.Editor.GetPoint(o);
                if (r.Status != PromptStatus.OK) break;
                pts.Add(r.Value);
            }
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var id = TinSurface.Create(doc.Database, name.StringResult);
                var tin = (TinSurface)tr.GetObject(id, OpenMode.ForWrite);
                if (pts.Count > 0) tin.AddVertices(pts);
                tr.Commit();
                Host.Print("\nTinSurface handle=" + id.Handle + " name=" + tin.Name + " triangles=" + tin.GetTriangles(false).Count);
            }
        }
    }
}
