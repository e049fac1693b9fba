// Host commands that place Civil 3D COGO points, as a user would with Civil 3D's point creation tools.
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace StandIn
{
    public static class CivilPointCommands
    {
        /// <summary>COGOPOINT: a location and a description per point, until an empty line.</summary>
        [CommandMethod("COGOPOINT")]
        public static void CogoPoint()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            while (true)
            {
                var o = new PromptPointOptions("Specify a location (Enter to end):") { AllowNone = true };
                var p = doc.Editor.GetPoint(o);
                if (p.Status != PromptStatus.OK) return;
                var d = doc.Editor.GetString(new PromptStringOptions("Enter a point description:") { AllowSpaces = true });
                if (d.Status != PromptStatus.OK) return;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var id = CivilApplication.ActiveDocument.CogoPoints.Add(p.Value, d.StringResult, true);
                    var point = (Autodesk.Civil.DatabaseServices.CogoPoint)tr.GetObject(id, OpenMode.ForRead);
                    tr.Commit();
                    Host.Print("\nCogoPoint " + point.PointNumber + " handle=" + id.Handle);
                }
            }
        }
    }
}
