/*
 * Holds the layer names that mark manhole component outlines. It creates the foundation and cover
 * layers in a drawing when they are absent, inside its own transaction that commits only on
 * success. Ensure never creates the legacy body layer.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.SubStructureModulu.Manholes.Civil3D
{
    /// <summary>
    /// Toplu baca blok bileşeni polyline'ları için özel layer isimleri.
    /// Bu layer'lar yalnız geometri rolü için kullanılır.
    /// </summary>
    public static class ManholeLayerNames
    {
        public const string LegacyBodyBoundary = "1E1_SECTIONS";
        public const string FoundationBoundary = "1E1_Manhole_BaseBoundary";
        public const string CoverBoundary = "1E1_Manhole_CoverBoundary";

        public static void Ensure(Database db)
        {
            if (db == null) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt == null) return;

                EnsureLayer(lt, tr, FoundationBoundary);
                EnsureLayer(lt, tr, CoverBoundary);
                tr.Commit();
            }
        }

        private static void EnsureLayer(LayerTable lt, Transaction tr, string name)
        {
            if (lt.Has(name)) return;

            // The table is upgraded to write only when a layer must actually be added.
            if (!lt.IsWriteEnabled) lt.UpgradeOpen();

            LayerTableRecord ltr = new LayerTableRecord { Name = name };
            lt.Add(ltr);
            // The new record is registered with the transaction so that it is committed with it.
            tr.AddNewlyCreatedDBObject(ltr, true);
        }
    }
}
