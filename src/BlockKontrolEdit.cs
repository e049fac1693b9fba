using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>Checks that a chosen type-section block reference holds the polyline outline that the tunnel check reads.</summary>
    internal class BlockKontrolEdit
    {
        public bool blockKontrol(ObjectId blockReferenceId)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (Transaction tr = blockReferenceId.Database.TransactionManager.StartTransaction())
            {
                // The final true also opens an erased reference. An object that is not a
                // BlockReference becomes null here, so ok stays false and the message is written.
                var reference = tr.GetObject(blockReferenceId, OpenMode.ForRead, true) as BlockReference;
                bool ok = false;
                if (reference != null)
                {
                    var definition = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
                    // Only entities directly inside the definition are checked, not those in
                    // nested blocks. Only the Polyline type matches, so 2D and 3D polylines do not
                    // count.
                    foreach (ObjectId id in definition) if (tr.GetObject(id, OpenMode.ForRead) is Polyline) { ok = true; break; }
                }
                // The message needs an active document; without one, the result is still returned.
                if (!ok && doc != null) doc.Editor.WriteMessage("\nSeçilen blok tipkesit polyline'ı içermiyor.");
                tr.Commit();
                return ok;
            }
        }
    }
}
