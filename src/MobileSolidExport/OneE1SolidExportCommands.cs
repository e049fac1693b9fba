/*
 * The 1E1SOLIDEXPORT command asks for a selection and a package path, then hands the ids to
 * OneE1SolidMeshExporter with default options. The default path sits next to the drawing, or in My
 * Documents for an unsaved drawing, with the .1e1solid extension. The counts, each warning or the
 * exception message are printed to the command line; no exception is thrown back out.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia.MobileSolidExport
{
    /// <summary>
    /// 1E1SOLIDEXPORT: the selected 3DSOLIDs become a "1E1SOLID" package for the mobile app (OneE1SolidMeshExporter).
    /// </summary>
    public sealed class OneE1SolidExportCommands
    {
        [CommandMethod("1E1SOLIDEXPORT")]
        public void Export()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            PromptSelectionResult sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n1E1SOLID paketine aktarılacak 3DSOLID nesnelerini seçin: " });
            if (sel.Status != PromptStatus.OK) return;
            // An unsaved drawing has no folder in its file name, hence the My Documents fallback.
            string folder = string.IsNullOrWhiteSpace(Path.GetDirectoryName(doc.Database.Filename)) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(doc.Database.Filename);
            string fallback = Path.Combine(folder, Path.GetFileNameWithoutExtension(doc.Database.Filename) + ".1e1solid");
            PromptResult pr = ed.GetString(new PromptStringOptions("\nPaket dosyası <" + fallback + ">: ") { AllowSpaces = true, DefaultValue = fallback, UseDefaultValue = true });
            if (pr.Status != PromptStatus.OK) return;
            // A blank answer uses the default path; the package name is the file name without its
            // extension.
            string path = string.IsNullOrWhiteSpace(pr.StringResult) ? fallback : pr.StringResult.Trim();
            try
            {
                OneE1SolidExportResult r = OneE1SolidMeshExporter.Export(doc, sel.Value.GetObjectIds(), path, Path.GetFileNameWithoutExtension(path), new OneE1SolidExportOptions());
                ed.WriteMessage("\n[1E1][SOLIDEXPORT] " + r.SolidCount + " solid | " + r.VertexCount + " köşe | " + r.TriangleCount + " üçgen | " + r.FaceGroupCount + " yüz grubu → " + r.Path);
                foreach (string w in r.Warnings) ed.WriteMessage("\n[1E1][SOLIDEXPORT] Uyarı: " + w);
            }
            catch (System.Exception ex) { ed.WriteMessage("\n[1E1][SOLIDEXPORT] HATA: " + ex.Message); }
        }
    }
}
