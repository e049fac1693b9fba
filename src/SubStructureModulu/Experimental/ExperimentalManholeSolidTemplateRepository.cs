/*
 * Stores a user's selection of Solid3d entities as a new block definition template, and finds or
 * erases such templates by key. Capture takes the combined Z range of the selection, adds a block
 * named from a fixed prefix, a new GUID and the component tag, and fills it with clones moved so
 * the reference point sits at local XY origin and the lowest Z at local zero. TryGetTemplateBtr
 * accepts a template only if its block holds a Solid3d, which is what the replacement service
 * relies on. DeleteIfUnreferenced erases a template block unless a type in the given assembly
 * store still names it. Every method works inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.SubStructureModulu.Experimental
{
    /// <summary>
    /// Selection input for a template; HasSelection is true only for a non-null, non-empty id list.
    /// </summary>
    public sealed class ExperimentalSolidTemplateSelection
    {
        public double MeasuredHeight { get; set; }

        public Point3d ReferencePoint { get; set; } = Point3d.Origin;

        public List<ObjectId> SourceSolidIds { get; set; } = new List<ObjectId>();

        public bool HasSelection => SourceSolidIds != null && SourceSolidIds.Count > 0;
    }

    /// <summary>
    /// What Capture returns: the block name to pass as the template key, the Z span of the
    /// selection and the number of stored solids.
    /// </summary>
    public sealed class ExperimentalSolidTemplateInfo
    {
        public string TemplateKey { get; set; }
        public double TemplateHeight { get; set; }
        public int SolidCount { get; set; }
    }

    /// <summary>
    /// Kullanıcının seçtiği Solid3d geometrisinden gerçek AutoCAD BlockTableRecord şablonu üretir.
    /// </summary>
    public static class ExperimentalManholeSolidTemplateRepository
    {
        private const string TemplatePrefix = "_1E1_MH_SOLIDTPL_";
        /// <summary>
        /// A selection whose Z span is at or below this value is rejected as having no height.
        /// </summary>
        private const double HeightTolerance = 0.000001;

        /// <summary>
        /// Throws on any failure; a failure after the block is added leaves it in the transaction,
        /// so the caller must abort to discard it.
        /// </summary>
        public static ExperimentalSolidTemplateInfo Capture(
            Database db,
            Transaction tr,
            IEnumerable<ObjectId> sourceSolidIds,
            Point3d ReferencePoint,
            string componentTag)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (tr == null) throw new ArgumentNullException(nameof(tr));

            // Null ids are dropped and duplicates merged, so the same solid is never copied twice.
            var ids = sourceSolidIds == null
                ? new List<ObjectId>()
                : sourceSolidIds.Where(x => !x.IsNull).Distinct().ToList();
            if (ids.Count == 0)
                throw new InvalidOperationException("Özel solid şablonu için en az bir Solid3d seçilmelidir.");

            double minZ = double.PositiveInfinity;
            double maxZ = double.NegativeInfinity;
            var sources = new List<Solid3d>();

            foreach (var id in ids)
            {
                var s = tr.GetObject(id, OpenMode.ForRead, false) as Solid3d;
                if (s == null)
                    throw new InvalidOperationException("Özel solid seçiminde Solid3d olmayan bir nesne bulundu.");

                Extents3d ext;
                try
                {
                    // Reading extents can throw for some solids; the error is rethrown with a
                    // clearer message.
                    ext = s.GeometricExtents;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Seçilen Solid3d geometrisinin sınırları okunamadı: " + ex.Message);
                }

                if (ext.MinPoint.Z < minZ) minZ = ext.MinPoint.Z;
                if (ext.MaxPoint.Z > maxZ) maxZ = ext.MaxPoint.Z;
                sources.Add(s);
            }

            // Span over the whole selection: solids spanning Z 10–12 and 11–15 give minZ 10, maxZ
            // 15 and height 5.
            double height = maxZ - minZ;
            if (double.IsNaN(height) || double.IsInfinity(height) || height <= HeightTolerance)
                throw new InvalidOperationException("Seçilen özel solid şablonunun yüksekliği geçersizdir.");

            string tag = string.IsNullOrWhiteSpace(componentTag) ? "PART" : componentTag.Trim().ToUpperInvariant();
            // The GUID keeps every capture's key unique even for repeated tags; a tag " cover "
            // becomes "COVER", and a blank tag becomes "PART".
            string key = TemplatePrefix + Guid.NewGuid().ToString("N").ToUpperInvariant() + "_" + tag;

            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            if (bt == null)
                throw new InvalidOperationException("BlockTable açılamadı.");
            // The table must be open for write before a new record can be added.
            bt.UpgradeOpen();

            var btr = new BlockTableRecord
            {
                Name = key,
                Origin = Point3d.Origin
            };
            bt.Add(btr);
            // The record is put in the table and transaction before the clones are appended to it.
            tr.AddNewlyCreatedDBObject(btr, true);

            // Şablon içindeki geometri bu noktaya göre XY ortalanır, alt tabanı bloğun local Z=0 kabul edilir.
            var normalize = Matrix3d.Displacement(new Vector3d(-ReferencePoint.X, -ReferencePoint.Y, -minZ));

            int copied = 0;
            foreach (var s in sources)
            {
                var clone = s.Clone() as Solid3d;
                if (clone == null)
                    throw new InvalidOperationException("Solid3d şablon kopyası oluşturulamadı.");

                try
                {
                    // With reference point (100,50) and minZ 10, a point (101,50,12) moves to
                    // (1,0,2).
                    clone.TransformBy(normalize);
                    btr.AppendEntity(clone);
                    tr.AddNewlyCreatedDBObject(clone, true);
                    copied++;
                }
                catch
                {
                    // An unappended clone is disposed, then the error propagates to the caller.
                    try { clone.Dispose(); } catch { }
                    throw;
                }
            }

            if (copied == 0)
                throw new InvalidOperationException("Özel solid şablonuna kaydedilebilir Solid3d eklenemedi.");

            return new ExperimentalSolidTemplateInfo
            {
                TemplateKey = key,
                TemplateHeight = height,
                SolidCount = copied
            };
        }

        /// <summary>
        /// False for missing arguments, an unknown key or a block with no Solid3d; btrId stays null
        /// unless it returns true.
        /// </summary>
        public static bool TryGetTemplateBtr(Database db, Transaction tr, string templateKey, out ObjectId btrId)
        {
            btrId = ObjectId.Null;
            if (db == null || tr == null || string.IsNullOrWhiteSpace(templateKey))
                return false;

            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            if (bt == null || !bt.Has(templateKey))
                return false;

            var id = bt[templateKey];
            var btr = tr.GetObject(id, OpenMode.ForRead, false) as BlockTableRecord;
            if (btr == null)
                return false;

            bool hasSolid = false;
            // Stops at the first Solid3d found; other entity types do not count.
            foreach (ObjectId oid in btr)
            {
                if (tr.GetObject(oid, OpenMode.ForRead, false) is Solid3d)
                {
                    hasSolid = true;
                    break;
                }
            }

            if (!hasSolid)
                return false;

            btrId = id;
            return true;
        }

        /// <summary>
        /// Sadece metadata store başka bir alt tipte de kullanmıyorsa şablon BTR'ını temizler.
        /// </summary>
        public static void DeleteIfUnreferenced(Database db, Transaction tr, string templateKey, ExperimentalManholeAssemblyStore currentStore)
        {
            if (db == null || tr == null || string.IsNullOrWhiteSpace(templateKey))
                return;

            // A match on either the lower or the cover template key of any type keeps the block;
            // keys compare without regard to case, and a null store skips this check entirely.
            if (currentStore != null && currentStore.Types != null)
            {
                foreach (var t in currentStore.Types)
                {
                    if (t == null) continue;
                    if (string.Equals(t.LowerSolidTemplateKey, templateKey, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(t.CoverSolidTemplateKey, templateKey, StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }

            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            if (bt == null || !bt.Has(templateKey))
                return;

            var btr = tr.GetObject(bt[templateKey], OpenMode.ForWrite, false) as BlockTableRecord;
            if (btr == null)
                return;

            // Errors from Erase are ignored, so the method never reports whether the block was
            // removed.
            try { btr.Erase(true); } catch { }
        }
    }
}
