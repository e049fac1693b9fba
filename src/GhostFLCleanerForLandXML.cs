/*
 * Erases siteless feature lines that cannot be read or have no usable geometry, then reports how
 * many were checked and erased. Each id is opened for write in one transaction and tested in
 * order. A line is erased if it is not a FeatureLine, if reading Length2D or PointsCount throws,
 * or if its 2D length is under 0.0001 or it has fewer than two points. The first two cases and any
 * unexpected exception go through EraseSafe, which swallows failures. All erasures take effect
 * together at the single Commit.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    public static class GhostFLCleanerForLandXML
    {
        public static void CleanGhostFeatureLines()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core
                .Application.DocumentManager.MdiActiveDocument;

            Editor ed = doc.Editor;
            Database db = doc.Database;

            ed.WriteMessage("\n[GHOST CLEAN] Başladı...");

            // silinen counts erase attempts, including ones EraseSafe could not complete.
            int silinen = 0;
            int toplam = 0;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CivilDocument civDoc = CivilApplication.ActiveDocument;

                var ids = civDoc.GetSitelessFeatureLineIds();

                foreach (ObjectId id in ids)
                {
                    toplam++;

                    try
                    {
                        // openErased is false, so an already erased id throws and falls to the
                        // outer catch.
                        var obj = tr.GetObject(id, OpenMode.ForWrite, false);

                        // 1. NULL CHECK
                        FeatureLine fl = obj as FeatureLine;

                        if (fl == null)
                        {
                            ed.WriteMessage($"\n[GHOST] Null → silindi: {id}");
                            EraseSafe(id, tr);
                            silinen++;
                            continue;
                        }

                        // 2. CORRUPT CHECK
                        double len = 0;
                        int count = 0;

                        try
                        {
                            len = fl.Length2D;
                            count = fl.PointsCount;
                        }
                        catch
                        {
                            ed.WriteMessage($"\n[GHOST] Corrupt → silindi: {id}");
                            EraseSafe(id, tr);
                            silinen++;
                            continue;
                        }

                        // 3. INVALID GEOMETRY
                        if (len < 0.0001 || count < 2)
                        {
                            ed.WriteMessage($"\n[GHOST] Invalid → silindi: {id} Len={len} Pts={count}");
                            fl.Erase();
                            silinen++;
                        }
                    }
                    catch
                    {
                        // Anything else thrown while checking a line leads to an erase attempt
                        // rather than skipping it.
                        ed.WriteMessage($"\n[GHOST-CRITICAL] Force erase: {id}");
                        EraseSafe(id, tr);
                        silinen++;
                    }
                }

                tr.Commit();
            }

            ed.WriteMessage($"\n[GHOST CLEAN] Kontrol: {toplam}, Silinen: {silinen}");
        }

        /// <summary>
        /// Reopens the object in the caller's transaction and erases it unless it is already
        /// erased. Any exception is ignored, so the caller cannot tell whether the erase happened.
        /// </summary>
        private static void EraseSafe(ObjectId id, Transaction tr)
        {
            try
            {
                Autodesk.AutoCAD.DatabaseServices.DBObject obj = tr.GetObject(id, OpenMode.ForWrite, false);
                if (obj != null && !obj.IsErased)
                    obj.Erase();
            }
            catch
            {
                // tamamen kırık obje → ignore
            }
        }
    }
}
