/*
 * Exports a picked TIN surface to LandXML by queuing a no-dialog export command, then reacts to
 * the document's CommandEnded events to carry on once each queued command finishes. After the
 * export, the surface is erased, the file goes through LandXmlCleaner and is re-imported with a
 * second queued command. After the import, the surface is found again by name, its breakline,
 * boundary and drawing-object operations are removed, and it is rebuilt. Static fields carry the
 * surface id, export path and name between these calls, so the steps must run in that order. A
 * separate command reports degenerate siteless feature lines, and a helper looks up a surface by
 * name.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;


namespace _valmeTia
{
    public class ExportCommands
    {
        // Paylaşılan Değişkenler
        static ObjectId _currentSurfaceId;
        static string _exportPath = "";
        static string _selectSurfaceName = "";

        // Son üretilen geçici (temiz) LandXML yolu.
        private static string _lastTempXmlPath = "";

        // --- BASİT EXPORT (AyarBak için) ---
        [CommandMethod("ExportXmlFinal", CommandFlags.Session)]
        public static void ExportXmlFinal()
        {
            // Any entity can be picked here; if it is not a TinSurface, the `as` cast in
            // OnLandXmlExportEnded gives null and nothing is erased.
            PromptEntityResult picked = Application.DocumentManager.MdiActiveDocument.Editor.GetEntity("\nYüzey seçin: ");
            if (picked.Status == PromptStatus.OK) ExportXmlFinal(picked.ObjectId, string.Empty);
        }

        /// <summary>
        /// Returns before any export happens, because SendStringToExecute only queues the command;
        /// the work goes on in OnLandXmlExportEnded.
        /// </summary>
        public static void ExportXmlFinal(ObjectId surfId, string _selectSurfaceName)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            // The id is kept in a static field because the erase happens later, in OnLandXmlExportEnded,
            // once the export command has finished; a second call before then overwrites it.
            _currentSurfaceId = surfId;

            try
            {
                // The export always goes to the fixed name All.xml, and a leftover copy is deleted
                // first so that the later File.Exists check shows whether this export wrote the
                // file.
                string wasteBoxFolder = GetWasteBoxFolder();
                _exportPath = Path.Combine(wasteBoxFolder, "All.xml");
                if (File.Exists(_exportPath))
                    File.Delete(_exportPath);

                // 1. Event Bağlama (Başlat)
                doc.CommandEnded += OnLandXmlExportEnded;

                // 2. Komutu gönder
                string command = "._AECCLANDXMLOUTNODIALOG 1.2 \"" + _exportPath + "\"\n";
                // The quotes keep a path with spaces as one argument, and the trailing newline
                // submits the command; the handler is attached before sending so the queued
                // command's end is not missed.
                doc.SendStringToExecute(command, true, false, false);
            }
            catch (System.Exception ex)
            {
                // Errors are only written to the command line; no surface has been touched at this
                // point.
                ed.WriteMessage("\nHATA: " + ex.Message);
            }
        }

        private static string GetWasteBoxFolder()
        {
            string roamingApp = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // Directory.CreateDirectory also creates any missing parent folders, so the whole path
            // exists after this call.
            string folder = Path.Combine(roamingApp, "Autodesk", "ApplicationPlugins", "PELNEVIO_WasteBox");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }

        // 1: Dışa aktarma bitince yüzeyi sil ve temiz XML'i içe al
        private static void OnLandXmlExportEnded(object sender, CommandEventArgs e)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // CommandEnded fires for every command in the document, so other commands are ignored
            // and the handler stays attached; Contains on the upper-cased name matches the export
            // command whether or not it ends in NODIALOG.
            if (!e.GlobalCommandName.ToUpper().Contains("AECCLANDXMLOUT")) return;

            // Detached before the file check, so even a failed export leaves no handler to fire on
            // a later command.
            doc.CommandEnded -= OnLandXmlExportEnded;

            if (!File.Exists(_exportPath))
            {
                // Stopping here leaves the surface in the drawing, because the erase below never
                // runs.
                ed.WriteMessage("\n[ERROR] Export: file not created.");
                return;
            }

            // The handler runs outside a command context, so the document must be locked before
            // its database is changed.
            using (doc.LockDocument())
            {
                // Yüzeyi sil
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        TinSurface surf = tr.GetObject(_currentSurfaceId, OpenMode.ForWrite) as TinSurface;
                        if (surf != null && !surf.IsErased)
                        {
                            // The name is captured before erasing because the re-imported surface
                            // is found again only by this name in OnLandXmlImportEnded.
                            _selectSurfaceName = surf.Name;
                            surf.Erase();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ed.WriteMessage("\n[ERROR] Delete: " + ex.Message);
                        // Returning inside the using block disposes the transaction without
                        // Commit, which undoes the erase, and no import is queued.
                        return;
                    }
                    tr.Commit();
                }
            }

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // If the cleaned file is missing, the raw export is used instead, so the
                    // import still has data to read.
                    string importReadyPath = LandXmlCleaner.CreateCleanTempXml(_exportPath, true);

                    // Temizleyici ASCII/UTF-8 dönüşümü yaparken bir şeyler ters giderse
                    // ham XML'i bıraksın; AecLandXmlInNoDialog yine de potansiyel olarak
                    // okuyabilir, kullanıcı en azından veriyi kaybetmez.
                    if (!System.IO.File.Exists(importReadyPath))
                    {
                        importReadyPath = _exportPath;
                    }

                    _lastTempXmlPath = importReadyPath;

                    if (!System.IO.File.Exists(importReadyPath))
                    {
                        return;
                    }

                    // Same pattern as the export: attach first, then queue, so the import's
                    // CommandEnded is caught by OnLandXmlImportEnded.
                    doc.CommandEnded += OnLandXmlImportEnded;

                    string cleanCmd = "._AeccLandXmlInNoDialog \"" + importReadyPath + "\"\n";
                    doc.SendStringToExecute(cleanCmd, true, false, false);

                    tr.Commit();
                }
            }
        }

        // 2: İçe alınan yüzeyden breakline, sınır ve çizim nesnesi işlemlerini temizliyoruz
        private static void OnLandXmlImportEnded(object sender, CommandEventArgs e)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // Filters on the import command's name the same way the export handler does, then
            // detaches itself.
            if (!e.GlobalCommandName.ToUpper().Contains("AECCLANDXMLIN")) return;

            doc.CommandEnded -= OnLandXmlImportEnded;

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        CivilDocument civilDoc = CivilApplication.ActiveDocument;

                        ObjectId targetSurfaceId = ObjectId.Null;
                        // The match is case-insensitive and the first one wins; the original
                        // surface was erased, so the match is expected to be the re-imported one.
                        // With no match, the method returns and the uncommitted transaction is
                        // discarded.
                        foreach (ObjectId id in civilDoc.GetSurfaceIds())
                        {
                            TinSurface surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                            if (surface != null && surface.Name.Equals(_selectSurfaceName, System.StringComparison.OrdinalIgnoreCase))
                            {
                                targetSurfaceId = id;
                                break;
                            }
                        }
                        if (targetSurfaceId == ObjectId.Null) return;

                        TinSurface targetSurface = tr.GetObject(targetSurfaceId, OpenMode.ForRead) as TinSurface;
                        if (targetSurface == null) return;

                        // Opened for read during the search and upgraded here, since removing
                        // operations needs write access.
                        targetSurface.UpgradeOpen();

                        // Walks backwards so RemoveAt never shifts an index not yet visited; with
                        // 3 operations, removing index 2 leaves indices 0 and 1 unchanged for the
                        // next steps.
                        for (int i = targetSurface.Operations.Count - 1; i >= 0; i--)
                        {
                            Autodesk.Civil.DatabaseServices.SurfaceOperation editOp = targetSurface.Operations[i];
                            // An exact type check, so a subclass of these operation types would be
                            // kept.
                            if (editOp.GetType() == typeof(SurfaceOperationAddBreakline) ||
                                editOp.GetType() == typeof(SurfaceOperationAddBoundary) ||
                                editOp.GetType() == typeof(SurfaceOperationAddDrawingObject))
                            {
                                targetSurface.Operations.RemoveAt(i);
                            }
                        }

                        // Rebuild recomputes the triangulation from the operations that remain.
                        targetSurface.Rebuild();
                        tr.Commit();
                    }
                    catch (System.Exception ex)
                    {
                        ed.WriteMessage("\n[ERROR] Clean: " + ex.Message);
                    }
                }
            }
        }

        //////////////////////Ghost feature lineleri bul////////////////////////////////
        [CommandMethod("FindGhostFeatureLines")]
        public static void FindGhostFeatureLines()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CivilDocument civilDoc = CivilApplication.ActiveDocument;

                // Site'a bağlı olmayan tüm FeatureLine ID'lerini al
                ObjectIdCollection ftlineIds = civilDoc.GetSitelessFeatureLineIds();
                int ghostCount = 0;
                foreach (ObjectId ftlineId in ftlineIds)
                {
                    try
                    {
                        FeatureLine ftline = tr.GetObject(ftlineId, OpenMode.ForRead) as FeatureLine;
                        if (ftline == null)
                        {
                            continue;
                        }

                        double length = ftline.Length2D;
                        int pointCount = ftline.PointsCount;

                        // "Ghost" (Hayalet) tanımı:
                        // Uzunluğu 0 olan veya tek noktadan oluşan FeatureLine'lar.
                        if (length < 0.0001 || pointCount < 2)
                        {
                            ghostCount++;
                            ed.WriteMessage("\nHayalet FeatureLine: " + ftline.Handle);
                        }
                    }
                    catch
                    {
                        // Hata olursa atla ve devam et
                    }
                }
                // A feature line that threw an exception is skipped silently and is not counted.
                ed.WriteMessage("\n" + ghostCount + " hayalet FeatureLine bulundu.");

                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the first surface whose name matches case-insensitively, opened read-only in the
        /// caller's transaction, so it is only usable while that transaction is open; returns null
        /// when nothing matches.
        /// </summary>
        public static TinSurface GetSurfaceByName(string surfaceName, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            CivilDocument civilDoc = CivilApplication.ActiveDocument;

            foreach (ObjectId id in civilDoc.GetSurfaceIds())
            {
                TinSurface surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                if (surface != null && surface.Name.Equals(surfaceName, StringComparison.OrdinalIgnoreCase))
                {
                    return surface;
                }
            }
            return null;
        }
    }
}
