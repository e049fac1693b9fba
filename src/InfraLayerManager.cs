/*
 * Creates missing layers and moves entities onto named layers within a caller's transaction.
 * EnsureLayer is the shared step. The setters call it before assigning, so the target name always
 * exists. Repeated calls return the existing layer without changing it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
namespace _valmeTia
{
    public static class InfraLayerManager
    {
        /// <summary>
        /// Tüm InfraLayers.All listesindeki layerları garanti eder (yoksa oluşturur).
        /// </summary>
        public static void EnsureAllLayers(Database db, Transaction tr)
        {
            foreach (var name in InfraLayers.All)
                EnsureLayer(db, tr, name);
        }

        /// <summary>
        /// Layer tablosunda layerName yoksa oluşturur.
        /// Varsa ObjectId döner.
        /// </summary>
        public static ObjectId EnsureLayer(Database db, Transaction tr, string layerName)
        {
            if (db == null || tr == null) return ObjectId.Null;
            if (string.IsNullOrWhiteSpace(layerName)) return ObjectId.Null;

            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

            // Existing layers are returned as they are, and their colour and plot settings are not
            // touched.
            if (lt.Has(layerName))
                return lt[layerName];

            // The table is upgraded for writing only when a new record is needed, so the common
            // path stays read-only.
            lt.UpgradeOpen();

            var rec = new LayerTableRecord
            {
                Name = layerName,
                IsPlottable = true
            };

            // Varsayılan renk: ACI 7
            try
            {
                // ACI 7 is the white/black colour index. If setting it fails, the record keeps its
                // default colour and layer creation continues.
                rec.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
            }
            catch { /* ignore */ }

            var id = lt.Add(rec);
            // After Add, the new record must be registered with the transaction so it is committed
            // or discarded with the other changes.
            tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }

        /// <summary>
        /// Handle string'ten entity bulur ve layer'ını atar; layer yoksa oluşturur.
        /// </summary>
        public static void SetEntityLayerByHandle(Database db, Transaction tr, string handleStr, string layerName)
        {
            if (db == null || tr == null) return;
            if (string.IsNullOrWhiteSpace(handleStr) || string.IsNullOrWhiteSpace(layerName)) return;

            ObjectId id;
            try { id = DbHandleUtils.FromHandleString(db, handleStr); }
            catch { return; }

            if (id.IsNull) return;

            // Creating the layer first ensures the name exists when Entity.Layer is set below.
            EnsureLayer(db, tr, layerName);

            // Objects that are not entities are left unchanged.
            var ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
            if (ent == null) return;

            ent.Layer = layerName;
        }

        /// <summary>
        /// Doğrudan ObjectId ile entity layer atar.
        /// </summary>
        public static void SetEntityLayer(Database db, Transaction tr, ObjectId id, string layerName)
        {
            if (db == null || tr == null) return;
            if (id.IsNull || string.IsNullOrWhiteSpace(layerName)) return;

            EnsureLayer(db, tr, layerName);

            var ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
            if (ent == null) return;

            ent.Layer = layerName;
        }
    }
}
