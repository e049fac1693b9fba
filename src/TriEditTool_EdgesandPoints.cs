/*
 * Two commands change how selected TIN surfaces display. One turns triangle edges on or off, and
 * the other turns surface points on or off, either through TriEditStyleUtils on the current style
 * or by giving each surface a cloned point style. Each entry method follows the same path: prompt
 * for surfaces, return quietly on an empty selection, lock the document, and open each surface for
 * write in one transaction. It then skips objects that are not TinSurface, commits once and
 * reports to the command line.
 */
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace _valmeTia
{
    internal static class TriEditTool_EdgeDisplay
    {
        /// <summary>
        /// Maps mode to a boolean, so only EdgeDisplayMode.On shows edges and any other value hides
        /// them.
        /// </summary>
        public static void Execute(EdgeDisplayMode mode)
        {
            ApplicationServices.Document doc = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            List<ObjectId> surfaceIds = TriEditSelectionUtils.PromptTinSurfaces("Üçgen kenar görünümü değişecek TIN surface seçin:");
            if (surfaceIds.Count == 0)
                return;

            // Locking the document allows writing to it from outside a normal command. All
            // surfaces share one transaction, so if any call throws before Commit, the transaction
            // is disposed uncommitted and no surface keeps its change.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId sid in surfaceIds)
                {
                    TinSurface surface = tr.GetObject(sid, OpenMode.ForWrite) as TinSurface;
                    if (surface == null)
                        continue;
                    TriEditStyleUtils.SetTriangleEdgesVisible(tr, surface, mode == EdgeDisplayMode.On);
                }

                tr.Commit();
            }

            // Printed whenever the selection was non-empty, even if every selected object was
            // skipped as not a TinSurface.
            ed.WriteMessage("\nTriEdit: Üçgen kenar görünümü güncellendi.");
        }
    }

    internal static class TriEditTool_PointDisplay
    {
        public static void Execute(PointDisplayMode mode)
        {
            var doc = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            List<ObjectId> surfaceIds = TriEditSelectionUtils.PromptTinSurfaces("Nokta görünümü değişecek TIN surface seçin:");
            if (surfaceIds.Count == 0)
                return;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId sid in surfaceIds)
                {
                    TinSurface surface = tr.GetObject(sid, OpenMode.ForWrite) as TinSurface;
                    if (surface == null)
                        continue;
                    TriEditStyleUtils.SetSurfacePointsVisible(tr, surface, mode == PointDisplayMode.On);
                }

                tr.Commit();
            }

            ed.WriteMessage("\nTriEdit: Nokta görünümü güncellendi.");
        }

        /// <summary>
        /// Instead of editing the surface's current style, this variant calls CreatePointStyleClone
        /// once per surface and assigns the returned style id. This method does not write to the
        /// surface's previous style object itself.
        /// </summary>
        public static void ExecuteWithNewStyle(PointDisplayMode mode)
        {
            var doc = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            List<ObjectId> surfaceIds = TriEditSelectionUtils.PromptTinSurfaces("Nokta görünümü değişecek TIN surface seçin");
            if (surfaceIds.Count == 0)
                return;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId sid in surfaceIds)
                {
                    TinSurface surface = tr.GetObject(sid, OpenMode.ForWrite) as TinSurface;
                    if (surface == null)
                        continue;

                    // Yeni style clone oluştur ve yüzeye ata
                    ObjectId newStyleId = TriEditStyleUtils.CreatePointStyleClone(tr, db, surface, mode);
                    surface.StyleId = newStyleId;
                }

                tr.Commit();
            }

            ed.WriteMessage("\nTriEdit: Nokta görünümü güncellendi.");
        }
    }
}
