/*
 * Registers an AutoCAD command that builds a SurfaceSplitterService with fixed options and runs
 * its interactive split. When the split reports false, a message goes to the command line. Without
 * an active document it returns silently.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
namespace _valmeTia
{
    public class CutSurfCommands
    {
        [CommandMethod("PELNEVIO_SPLITSURF")]
        public void SplitSurfacesByOverlap()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var ed = doc.Editor;

            // Temporary entities are removed afterwards and only the largest border is used for
            // the split.
            var options = new SurfaceSplitOptions
            {
                CleanupTemporaryEntities = true,
                UseLargestBorderOnly = true,
                DebugDraw = false // test için TRUE
            };

            var service = new SurfaceSplitterService(options, null);

            bool result = service.SplitAndHideByZeroContoursSafeInteractive();

            if (!result)
                ed.WriteMessage("\n[PELNEVIO] Split işlemi başarısız veya kesişim bulunamadı.");
        }
    }
}
