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

            // This stays ObjectId.Null and is returned unchanged.
            ObjectId result = ObjectId.Null;

            string tempXml = Path.Combine(
                Path.GetTempPath(),
                $"surf_{Guid.NewGuid()}.xml"
            );

            ed.WriteMessage("\n[CLEAN SURFACE] Başladı...");

            // 1. EXPORT
            doc.SendStringToExecute(
                $"._AECCLANDXMLOUTNODIALOG 1.2 {tempXml}\n",
                true, false, false);

            // kısa bekleme (AutoCAD işlesin)
            Thread.Sleep(500);

            // 2. CLEAN XML
            string cleanXml = LandXmlCleaner.CreateCleanTempXml(tempXml, true);

            // 3. IMPORT
            doc.SendStringToExecute(
                $"._AeccLandXmlInNoDialog {cleanXml}\n",
                true, false, false);

            ed.WriteMessage("\n[CLEAN SURFACE] Import tetiklendi");

            // 🔥 NOT: Civil import async çalışır
            // Buradan sonra transaction açmayacağız
            // Bu işlem complex olduğu için sadece "start" yapıyoruz

            // dosyaları temizle
            try
            {
                // These files are deleted right after the import is queued, while the queued
                // commands may still need them.
                if (File.Exists(tempXml)) File.Delete(tempXml);
                if (File.Exists(cleanXml)) File.Delete(cleanXml);
            }
            catch { }

            // This always returns ObjectId.Null, so callers cannot get the new surface from it.
            return result;
        }
    }
}
