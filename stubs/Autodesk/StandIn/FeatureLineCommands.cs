// Host command that makes a Civil 3D feature line from a drawn line or polyline, as a user would with Civil 3D's
// "Create Feature Lines from Objects".
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace StandIn
{
    public static class FeatureLineCommands
    {
        /// <summary>FEATURELINE: the curve (handle), then a name; prints the new feature line's handle.</summary>
        [CommandMethod("FEATURELINE")]
        public static void FeatureLineFromObject()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var opt = new PromptEntityOptions("Select a line or polyline:");
            opt.AddAllowedClass(typeof(Curve), false);
            var picked = doc.Editor.GetEntity(opt);
            if (picked.Status != PromptStatus.OK) return;
            var name = doc.Editor.GetString(new PromptStringOptions("Feature line name:") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var id = FeatureLine.Create(name.StringResult, picked.ObjectId);
                tr.Commit();
                Host.Print("\nFeatureLine handle=" + id.Handle);
            }
        }
    }
}
