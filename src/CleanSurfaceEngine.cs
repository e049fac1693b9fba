/*
 * Runs the same export, clean and import cycle as the clone command, but synchronously through
 * Editor.Command inside one call. The two temporary files are removed before returning. The
 * variable result is never reassigned, so callers always receive ObjectId.Null.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.IO;
using System.Threading;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    public static class CleanSurfaceEngine
    {
        public static ObjectId CreateCleanCopy(ObjectId sourceSurfaceId)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            ObjectId result = ObjectId.Null;

            string tempXml = Path.Combine(
                Path.GetTempPath(),
                $"surf_{Guid.NewGuid()}.xml"
            );

            ed.WriteMessage("\n[CLEAN SURFACE] Başladı...");

            // 1. EXPORT
            ed.Command("._AECCLANDXMLOUTNODIALOG", "1.2", tempXml);

            // kısa bekleme (AutoCAD işlesin)
            Thread.Sleep(500);

            // 2. CLEAN XML
            string cleanXml = LandXmlCleaner.CreateCleanTempXml(tempXml, true);

            // 3. IMPORT
            ed.Command("._AeccLandXmlInNoDialog", cleanXml);

            ed.WriteMessage("\n[CLEAN SURFACE] Import tetiklendi");

            // dosyaları temizle
            try
            {
                // These files are deleted after the export and import commands have run.
                if (File.Exists(tempXml)) File.Delete(tempXml);
                // Any failure while deleting either file is ignored.
                if (File.Exists(cleanXml)) File.Delete(cleanXml);
            }
            catch { }

            return result;
        }
    }
}
