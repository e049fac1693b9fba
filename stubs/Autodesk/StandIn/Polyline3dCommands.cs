// Host command 3DPOLY: draws a 3D polyline from typed x,y,z points (an empty line ends it), as a user would draw a
// pipe-network line in AutoCAD. Prints the new object's handle.
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace StandIn
{
    public static class Polyline3dCommands
    {
        [CommandMethod("3DPOLY")]
        public static void Poly3d()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var pts = new Point3dCollection();
            while (true)
            {
                var r = ed.GetPoint(new PromptPointOptions("Specify next point:") { AllowNone = true });
                if (r.Status != PromptStatus.OK) break;
                pts.Add(r.Value);
            }
            if (pts.Count > 1) DrawCommands.Add(new Polyline3d(Poly3dType.SimplePoly, pts, false));
        }
    }
}
