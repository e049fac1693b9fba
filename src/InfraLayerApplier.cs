/*
 * Walks the manhole and pipe tables row by row, resolves each stored handle to its entity and
 * moves that entity onto the fixed layer for its role. Target layers are created on demand. Blank
 * or unresolvable handles are skipped, so a partly linked record still gets its other parts
 * placed.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    public static class InfraLayerApplier
    {
        /// <summary>
        /// Başlık satırlarına göre tüm objelerin layer'larını yeniden uygular.
        /// Bu metod: tabloları okur -> ilgili ObjectId'leri bulur -> Layer atar.
        /// </summary>
        public static void ApplyAllFromTables(Database db, Transaction tr, RelationalTableManager mgr)
        {
            // This needs the caller's open transaction and does not commit.
            if (db == null || tr == null) return;
            if (mgr == null) return;

            InfraLayerManager.EnsureAllLayers(db, tr);

            // === BACALAR ===
            var bacaTable = mgr.GetBacalarTable(tr);
            if (bacaTable != null)
            {
                // Row 0 is skipped. Each later row is read as one manhole record, and rows that
                // yield no record are passed over.
                for (int r = 1; r < bacaTable.Rows.Count; r++)
                {
                    var rec = BacaTable.GetBacaRecordAtRow(db, tr, mgr, r);
                    if (rec == null) continue;

                    // Mevcut mimari BacaRecord içinde handle string üzerinden ilerliyor.
                    // Bu yüzden handle -> entity layer ataması.
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, rec.BacaBlockHandle, "PELNEVIO_Manhole_Block");
                    // Each annotation role has its own fixed layer name, and an entity is moved
                    // even if it already sits on another layer.
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, rec.BacaAdiMtextHandle, "PELNEVIO_InfoSet_Name");
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, rec.KapakMtextHandle, "PELNEVIO_TopElevation");
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, rec.CemberHandle, "PELNEVIO_InfoSet_Circle");
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, rec.CemberLineHandle, "PELNEVIO_InfoSet_Line");
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, rec.AkarKotSummaryMtextHandle, "PELNEVIO_Infoset_Summary");

                    // Akar MText handle list
                    var parts = DbHandleUtils.Split(rec.AkarMtextHandleList);
                    // The invert texts are stored as one combined handle string.
                    // DbHandleUtils.Split yields the parts, and a null result means no invert is
                    // placed.
                    if (parts != null)
                    {
                        foreach (var h in parts)
                            InfraLayerManager.SetEntityLayerByHandle(db, tr, h, "PELNEVIO_InfoSet_Inverts");
                    }
                }
            }

            // === BORULAR ===
            var boruTable = mgr.GetBorularTable(tr);
            if (boruTable != null)
            {
                // Like the manhole loop, this starts at row 1. Each pipe record carries the
                // polyline handle and its annotation handles.
                for (int r = 1; r < boruTable.Rows.Count; r++)
                {
                    var br = BoruTable.GetRecordAtRow(db, tr, mgr, r);
                    if (br == null) continue;

                    InfraLayerManager.SetEntityLayerByHandle(db, tr, br.PolyHandle, "PELNEVIO_Pipe_Polyline");
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, br.DiameterMtextHandle, "PELNEVIO_PipeInfoset_Dimensions");
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, br.L2DMtextHandle, "PELNEVIO_PipeInfoset_Length2D");
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, br.L3DMtextHandle, "PELNEVIO_PipeInfoset_Length3D");
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, br.SlopeMtextHandle, "PELNEVIO_PipeInfoset_Slopes");

                    // Start/End invert mtext
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, br.StartHandle, "PELNEVIO_InfoSet_Inverts");
                    // Start and end invert texts share the inverts layer with the manhole invert
                    // list, so all inverts are shown or hidden together.
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, br.EndHandle, "PELNEVIO_InfoSet_Inverts");

                    // Ok
                    InfraLayerManager.SetEntityLayerByHandle(db, tr, br.ArrowHandle, "PELNEVIO_PipeInfoset_Slopes");
                }
            }
        }
    }
}
