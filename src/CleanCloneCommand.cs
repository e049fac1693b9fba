/*
 * Lets the user pick a TIN surface, then exports the drawing to a temporary LandXML file, cleans
 * it, imports the cleaned file and renames the surface that appears. The work is chained through
 * CommandEnded handlers. Start queues the export. OnExportEnd builds the cleaned file and queues
 * the import. OnImportEnd finds the new surface, names it and deletes both files. The static
 * fields carry the source id, file paths and the pre-import surface set between these steps.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System;
using System.IO;
using System.Linq;

namespace _valmeTia
{
    public class CleanCloneCommand
    {
        /// <summary>
        /// Run only collects the selection; everything after it happens in CleanCloneEngine, after
        /// Run has returned.
        /// </summary>
        [CommandMethod("A1_CLEANCLONE")]
        public void Run()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // Surface seç
            PromptEntityOptions opts = new PromptEntityOptions("\nTemizlenecek surface seç:");
            opts.SetRejectMessage("\nSadece TIN Surface!");
            // Passing false lets classes derived from TinSurface through as well.
            opts.AddAllowedClass(typeof(TinSurface), false);

            PromptEntityResult res = ed.GetEntity(opts);
            // A cancelled or failed pick ends here without starting the engine.
            if (res.Status != PromptStatus.OK) return;

            var id = res.ObjectId;

            CleanCloneEngine.Start(id);
        }
    }

    public static class CleanCloneEngine
    {
        private static ObjectId _sourceId;
        private static string _tempXml;
        private static string _cleanXml;
        /// <summary>
        /// Ids of the surfaces that exist before import; OnImportEnd subtracts this set from the
        /// later one to spot the imported surface.
        /// </summary>
        private static System.Collections.Generic.HashSet<ObjectId> _beforeSurfaces;

        public static void Start(ObjectId sourceSurfaceId)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            _sourceId = sourceSurfaceId;

            // The GUID gives each run its own file name in the temp folder.
            _tempXml = Path.Combine(Path.GetTempPath(), $"pelnevio_{Guid.NewGuid()}.xml");

            ed.WriteMessage("\n[PELNEVIO] Clean Clone başlıyor...");

            var civilDoc = CivilApplication.ActiveDocument;

            // Import öncesi surface listesi
            var before = civilDoc.GetSurfaceIds().Cast<ObjectId>().ToHashSet();
            _beforeSurfaces = before;

            // Attached before queuing, because the export only runs after Start returns and
            // signals its end through CommandEnded.
            doc.CommandEnded += OnExportEnd;

            // The command is queued as typed input, with the version argument and the quoted path,
            // and the trailing newline submits it.
            doc.SendStringToExecute(
                $"._AECCLANDXMLOUTNODIALOG 1.2 \"{_tempXml}\"\n",
                true, false, false);
        }

        private static void OnExportEnd(object sender, CommandEventArgs e)
        {
            // CommandEnded fires for every command, so other commands are ignored and the handler
            // stays attached until the export ends.
            if (!e.GlobalCommandName.ToUpper().Contains("AECCLANDXMLOUT"))
                return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // Detached at once so later commands do not re-enter this step.
            doc.CommandEnded -= OnExportEnd;

            ed.WriteMessage("\n[PELNEVIO] Export tamam ✔");

            // 🔥 CLEAN XML üret
            _cleanXml = LandXmlCleaner.CreateCleanTempXml(_tempXml, true);

            // If no cleaned file exists, the chain stops here; the export file is not deleted on
            // this path.
            if (!File.Exists(_cleanXml))
            {
                ed.WriteMessage("\n[ERROR] Clean XML yok!");
                return;
            }

            // Clean XML ile import
            doc.CommandEnded += OnImportEnd;

            doc.SendStringToExecute(
                $"._AeccLandXmlInNoDialog \"{_cleanXml}\"\n",
                true, false, false);
        }

        private static void OnImportEnd(object sender, CommandEventArgs e)
        {
            if (!e.GlobalCommandName.ToUpper().Contains("AECCLANDXMLIN"))
                return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            doc.CommandEnded -= OnImportEnd;

            ed.WriteMessage("\n[PELNEVIO] Import tamam ✔");

            var civilDoc = CivilApplication.ActiveDocument;

            // Yeni surface bul
            var after = civilDoc.GetSurfaceIds().Cast<ObjectId>().ToHashSet();

            // Except keeps surfaces present now but not before; if several appeared, one is taken,
            // and if none did, the default is ObjectId.Null.
            var newId = after.Except(_beforeSurfaces).FirstOrDefault();

            if (newId == ObjectId.Null)
            {
                ed.WriteMessage("\n[ERROR] Yeni surface bulunamadı!");
                return;
            }

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var newSurf = tr.GetObject(newId, OpenMode.ForWrite) as TinSurface;
                var oldSurf = tr.GetObject(_sourceId, OpenMode.ForRead) as TinSurface;

                // If either id does not open as a TinSurface, naming is skipped but the
                // transaction still commits.
                if (newSurf != null && oldSurf != null)
                {
                    // 🔥 REBUILD YOK → direkt temiz sonuç

                    string baseName = oldSurf.Name + "_CLEAN";
                    string name = baseName;
                    // The new surface is excluded so that its own imported name does not count as
                    // taken.
                    var usedNames = after.Where(s => s != newId)
                        .Select(s => tr.GetObject(s, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface)
                        .Where(s => s != null).Select(s => s.Name).ToHashSet();
                    int n = 1;
                    // With source "EG" and "EG_CLEAN" and "EG_CLEAN_1" already used, the loop
                    // settles on "EG_CLEAN_2".
                    while (usedNames.Contains(name))
                        name = baseName + "_" + n++;

                    newSurf.Name = name;

                    ed.WriteMessage($"\n[PELNEVIO] Yeni surface oluşturuldu: {newSurf.Name}");
                }

                tr.Commit();
            }

            // 🔥 ghost cleanup
            GhostFLCleanerForLandXML.CleanGhostFeatureLines();

            // temizlik
            TryDelete(_tempXml);
            TryDelete(_cleanXml);

            ed.WriteMessage("\n[PELNEVIO] Clean Clone tamam ✔");
        }

        /// <summary>
        /// Any exception from the check or the delete is swallowed, so cleanup never stops the
        /// command.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }
    }
}
