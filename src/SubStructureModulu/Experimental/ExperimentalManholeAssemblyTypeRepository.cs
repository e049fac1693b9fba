/*
 * Stores manhole assembly types as XML inside the drawing and captures new types from selected
 * plan geometry. Each type keeps a lower, body and optional cover boundary (a circle or a closed
 * polyline) relative to one reference point, along with heights and optional custom solid template
 * keys. The whole store is serialized as one prefixed string, split into chunks in a single
 * Xrecord under a named dictionary, and read back and normalized by Load. CaptureAndSave runs
 * capture, validation, replacement of same-named types, the write and old-template cleanup inside
 * one transaction, so a thrown error commits none of those changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.SubStructureModulu.Experimental
{
    /// <summary>
    /// Plain 2D offset point; the public parameterless constructor is what XmlSerializer needs to
    /// rebuild it.
    /// </summary>
    public sealed class ExperimentalPoint2
    {
        public double X { get; set; }
        public double Y { get; set; }

        public ExperimentalPoint2()
        {
        }

        public ExperimentalPoint2(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Only the fields matching Kind carry meaning: the circle centre and radius for Circle, and
    /// Points for Polyline.
    /// </summary>
    public sealed class ExperimentalBoundaryDefinition
    {
        public ExperimentalBoundaryKind Kind { get; set; }
        public List<ExperimentalPoint2> Points { get; set; } = new List<ExperimentalPoint2>();
        public double CircleCenterX { get; set; }
        public double CircleCenterY { get; set; }
        public double CircleRadius { get; set; }

        [XmlIgnore]
        public bool IsValid
        {
            get
            {
                // A circle is valid only with a radius above 1e-9, a polyline only with at least
                // three points, and any other Kind value is invalid; XmlIgnore keeps this computed
                // flag out of the XML.
                if (Kind == ExperimentalBoundaryKind.Circle)
                    return CircleRadius > 0.000000001;
                return Kind == ExperimentalBoundaryKind.Polyline && Points != null && Points.Count >= 3;
            }
        }
    }

    public sealed class ExperimentalManholeAssemblyType
    {
        public string BlockName { get; set; }
        /// <summary>
        /// FindByBlockName uses this timestamp to choose the newest entry when several share a
        /// block name.
        /// </summary>
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        public bool BodySameAsLower { get; set; }
        public bool CoverEnabled { get; set; }
        public bool CoverSameAsBody { get; set; }
        public double LowerHeight { get; set; }
        public double CoverHeight { get; set; }
        public double InvertToBottomOffset { get; set; }
        public ExperimentalBoundaryDefinition LowerBoundary { get; set; } = new ExperimentalBoundaryDefinition();
        public ExperimentalBoundaryDefinition BodyBoundary { get; set; } = new ExperimentalBoundaryDefinition();
        public ExperimentalBoundaryDefinition CoverBoundary { get; set; } = new ExperimentalBoundaryDefinition();
        public ExperimentalSolidRepresentationMode LowerSolidMode { get; set; } = ExperimentalSolidRepresentationMode.StandardBoundaryExtrude;
        public string LowerSolidTemplateKey { get; set; } = string.Empty;
        public double LowerSolidTemplateHeight { get; set; }
        public ExperimentalSolidRepresentationMode CoverSolidMode { get; set; } = ExperimentalSolidRepresentationMode.StandardBoundaryExtrude;
        public string CoverSolidTemplateKey { get; set; } = string.Empty;
        public double CoverSolidTemplateHeight { get; set; }

        /// <summary>
        /// A type is valid only with a non-blank block name, a lower height above 1e-9 and a
        /// non-negative invert offset. It also needs a valid lower boundary, a valid body boundary
        /// unless BodySameAsLower is set, and, when the cover is enabled, a cover height above 1e-9
        /// and a valid cover boundary unless CoverSameAsBody is set. For example, CoverEnabled with
        /// CoverHeight 0 fails even if every boundary is fine.
        /// </summary>
        [XmlIgnore]
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(BlockName))
                    return false;
                if (LowerHeight <= 0.000000001 || InvertToBottomOffset < 0.0)
                    return false;
                if (LowerBoundary == null || !LowerBoundary.IsValid)
                    return false;
                if (!BodySameAsLower && (BodyBoundary == null || !BodyBoundary.IsValid))
                    return false;
                if (CoverEnabled)
                {
                    if (CoverHeight <= 0.000000001)
                        return false;
                    if (!CoverSameAsBody && (CoverBoundary == null || !CoverBoundary.IsValid))
                        return false;
                }
                return true;
            }
        }
    }

    public sealed class ExperimentalManholeAssemblyStore
    {
        /// <summary>
        /// Normalize and NewStore both set this to 3, so any stored value is overwritten on load
        /// and on save.
        /// </summary>
        public int SchemaVersion { get; set; } = 3;
        public List<ExperimentalManholeAssemblyType> Types { get; set; } = new List<ExperimentalManholeAssemblyType>();
    }

    public static class ExperimentalManholeAssemblyTypeRepository
    {
        /// <summary>
        /// The store lives at NamedObjectsDictionary → RootKey dictionary → ModelKey Xrecord; Load
        /// and Write both walk this same path.
        /// </summary>
        private const string RootKey = "1E1_MANHOLE_ASSEMBLY_EXPERIMENTAL";
        private const string ModelKey = "TYPE_MODEL_V1";
        /// <summary>
        /// Write puts this marker in front of the XML and Load rejects any payload that does not
        /// start with it.
        /// </summary>
        private const string Prefix = "XML1:";
        private const int ChunkSize = 240;
        /// <summary>
        /// One static serializer is reused for every read and write of the store type.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ExperimentalManholeAssemblyStore));

        /// <summary>
        /// Load never throws. It returns an empty store when an argument is null, a dictionary
        /// entry or the record is missing, the prefix is absent, or any exception occurs, including
        /// an XML parse failure.
        /// </summary>
        public static ExperimentalManholeAssemblyStore Load(Database db, Transaction tr)
        {
            if (db == null || tr == null)
                return NewStore();

            try
            {
                DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (named == null || !named.Contains(RootKey))
                    return NewStore();

                DBDictionary root = tr.GetObject(named.GetAt(RootKey), OpenMode.ForRead) as DBDictionary;
                if (root == null || !root.Contains(ModelKey))
                    return NewStore();

                Xrecord record = tr.GetObject(root.GetAt(ModelKey), OpenMode.ForRead) as Xrecord;
                if (record == null || record.Data == null)
                    return NewStore();

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The chunks are appended in record order, which undoes the split made by Write;
                // null values are skipped.
                foreach (TypedValue tv in record.Data)
                {
                    if (tv.Value != null)
                        sb.Append(tv.Value.ToString());
                }

                string payload = sb.ToString();
                if (!payload.StartsWith(Prefix, StringComparison.Ordinal))
                    return NewStore();

                using (StringReader sr = new StringReader(payload.Substring(Prefix.Length)))
                {
                    ExperimentalManholeAssemblyStore store = Serializer.Deserialize(sr) as ExperimentalManholeAssemblyStore;
                    return Normalize(store);
                }
            }
            catch
            {
                return NewStore();
            }
        }

        /// <summary>
        /// Block names match case-insensitively, and the entry with the latest UpdatedUtc wins.
        /// Because the comparison is strict, a tie keeps the earlier entry in the list. A blank
        /// name returns null, and each call reloads the whole store.
        /// </summary>
        public static ExperimentalManholeAssemblyType FindByBlockName(Database db, Transaction tr, string blockName)
        {
            if (string.IsNullOrWhiteSpace(blockName))
                return null;

            ExperimentalManholeAssemblyStore store = Load(db, tr);
            ExperimentalManholeAssemblyType best = null;

            foreach (ExperimentalManholeAssemblyType type in store.Types)
            {
                if (type == null || !string.Equals(type.BlockName ?? string.Empty, blockName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (best == null || type.UpdatedUtc > best.UpdatedUtc)
                    best = type;
            }

            return best;
        }

        public static ExperimentalManholeAssemblyType CaptureAndSave(
            Document doc,
            string blockName,
            ObjectId lowerSourceId,
            ObjectId bodySourceId,
            ObjectId coverSourceId,
            bool bodySameAsLower,
            bool coverEnabled,
            bool coverSameAsBody,
            double lowerHeight,
            double coverHeight,
            double invertToBottomOffset)
        {
            // Passing no template selections keeps both solid modes at their
            // StandardBoundaryExtrude defaults.
            return CaptureAndSave(doc, blockName, lowerSourceId, bodySourceId, coverSourceId, bodySameAsLower, coverEnabled, coverSameAsBody, lowerHeight, coverHeight, invertToBottomOffset, null, null);
        }

        public static ExperimentalManholeAssemblyType CaptureAndSave(
            Document doc,
            string blockName,
            ObjectId lowerSourceId,
            ObjectId bodySourceId,
            ObjectId coverSourceId,
            bool bodySameAsLower,
            bool coverEnabled,
            bool coverSameAsBody,
            double lowerHeight,
            double coverHeight,
            double invertToBottomOffset,
            ExperimentalSolidTemplateSelection lowerTemplate,
            ExperimentalSolidTemplateSelection coverTemplate)
        {
            if (doc == null)
                throw new ArgumentNullException("doc");
            if (string.IsNullOrWhiteSpace(blockName))
                throw new ArgumentException("Baca block adı boş olamaz.", "blockName");
            if (lowerSourceId.IsNull)
                throw new InvalidOperationException("Alt Parça geometrisi seçilmedi.");

            ExperimentalManholeAssemblyType type;
            // Reading the sources, capturing templates, writing the store and deleting old
            // templates all share this lock and one transaction. Nothing is committed unless every
            // step before Commit succeeds.
            using (doc.LockDocument())
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Entity lower = tr.GetObject(lowerSourceId, OpenMode.ForRead) as Entity;
                    if (lower == null)
                        throw new InvalidOperationException("Alt Parça geometrisi açılamadı.");

                    // Every boundary is stored as an offset from the lower part's plan centre. For
                    // example, a lower circle centred at (10,5) is stored at (0,0), and a body
                    // polyline vertex at (10.8,5) is stored as (0.8,0).
                    Point3d referencePoint = GetPlanCenter(lower);
                    type = new ExperimentalManholeAssemblyType();
                    type.BlockName = blockName;
                    type.UpdatedUtc = DateTime.UtcNow;
                    type.BodySameAsLower = bodySameAsLower;
                    type.CoverEnabled = coverEnabled;
                    type.CoverSameAsBody = coverSameAsBody;
                    type.LowerHeight = lowerHeight;
                    type.CoverHeight = coverHeight;
                    type.InvertToBottomOffset = invertToBottomOffset;
                    type.LowerBoundary = CaptureBoundary(lower, referencePoint, "Alt Parça");

                    // When the body is separate, its entity must be chosen. A failed open or a
                    // wrong entity type makes CaptureBoundary throw, naming the role.
                    if (!bodySameAsLower)
                    {
                        if (bodySourceId.IsNull)
                            throw new InvalidOperationException("Ayrı Gövde geometrisi seçilmedi.");
                        Entity body = tr.GetObject(bodySourceId, OpenMode.ForRead) as Entity;
                        type.BodyBoundary = CaptureBoundary(body, referencePoint, "Gövde");
                    }

                    if (coverEnabled && !coverSameAsBody)
                    {
                        if (coverSourceId.IsNull)
                            throw new InvalidOperationException("Ayrı Kapak geometrisi seçilmedi.");
                        Entity cover = tr.GetObject(coverSourceId, OpenMode.ForRead) as Entity;
                        type.CoverBoundary = CaptureBoundary(cover, referencePoint, "Kapak");
                    }

                    ExperimentalSolidTemplateInfo lowerTemplateInfo = null;
                    ExperimentalSolidTemplateInfo coverTemplateInfo = null;

                    // When a selection is present, the template key and height returned by the
                    // template capture switch this part to CustomSolidTemplate. The cover template
                    // is captured only while the cover is enabled.
                    if (lowerTemplate != null && lowerTemplate.HasSelection)
                    {
                        lowerTemplateInfo = ExperimentalManholeSolidTemplateRepository.Capture(
                            doc.Database,
                            tr,
                            lowerTemplate.SourceSolidIds,
                            lowerTemplate.ReferencePoint,
                            "LOWER");
                        type.LowerSolidMode = ExperimentalSolidRepresentationMode.CustomSolidTemplate;
                        type.LowerSolidTemplateKey = lowerTemplateInfo.TemplateKey;
                        type.LowerSolidTemplateHeight = lowerTemplateInfo.TemplateHeight;
                    }

                    if (coverEnabled && coverTemplate != null && coverTemplate.HasSelection)
                    {
                        coverTemplateInfo = ExperimentalManholeSolidTemplateRepository.Capture(
                            doc.Database,
                            tr,
                            coverTemplate.SourceSolidIds,
                            coverTemplate.ReferencePoint,
                            "COVER");
                        type.CoverSolidMode = ExperimentalSolidRepresentationMode.CustomSolidTemplate;
                        type.CoverSolidTemplateKey = coverTemplateInfo.TemplateKey;
                        type.CoverSolidTemplateHeight = coverTemplateInfo.TemplateHeight;
                    }

                    // Validation runs after capture, so arguments such as a zero lower height
                    // reject the whole save before the store is touched.
                    if (!type.IsValid)
                        throw new InvalidOperationException("Assembly tanımı eksik veya geçersiz.");

                    ExperimentalManholeAssemblyStore store = Load(doc.Database, tr);
                    List<string> replacedTemplateKeys = new List<string>();
                    // The loop walks backwards so that RemoveAt does not shift entries that have
                    // not been visited yet. It removes every same-named type and collects its
                    // non-blank template keys.
                    for (int i = store.Types.Count - 1; i >= 0; i--)
                    {
                        ExperimentalManholeAssemblyType old = store.Types[i];
                        if (old != null && string.Equals(old.BlockName ?? string.Empty, blockName, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(old.LowerSolidTemplateKey))
                                replacedTemplateKeys.Add(old.LowerSolidTemplateKey);
                            if (!string.IsNullOrWhiteSpace(old.CoverSolidTemplateKey))
                                replacedTemplateKeys.Add(old.CoverSolidTemplateKey);
                            store.Types.RemoveAt(i);
                        }
                    }

                    // After the removals, the store holds only this new entry for the block name.
                    store.Types.Add(type);
                    Write(doc.Database, tr, store);
                    // The visuals refresh receives the new type only after the store has been
                    // written.
                    ExperimentalManholeSolidVisualProjectionService.RefreshTypePlanVisuals(doc.Database, tr, type);

                    // Old keys that the new type reuses are skipped. The others go to
                    // DeleteIfUnreferenced together with the updated store, which no longer
                    // contains the replaced types.
                    foreach (string oldKey in replacedTemplateKeys)
                    {
                        if (string.Equals(oldKey, type.LowerSolidTemplateKey, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(oldKey, type.CoverSolidTemplateKey, StringComparison.OrdinalIgnoreCase))
                            continue;
                        ExperimentalManholeSolidTemplateRepository.DeleteIfUnreferenced(doc.Database, tr, oldKey, store);
                    }

                    tr.Commit();
                }
            }

            return type;
        }

        /// <summary>
        /// A Circle keeps its centre offset and radius. A closed Polyline with at least three
        /// vertices keeps the XY offset of each vertex and drops Z. Anything else, including null,
        /// throws a message prefixed with the role.
        /// </summary>
        private static ExperimentalBoundaryDefinition CaptureBoundary(Entity ent, Point3d origin, string role)
        {
            if (ent == null)
                throw new InvalidOperationException(role + " geometrisi açılamadı.");

            Circle circle = ent as Circle;
            if (circle != null)
            {
                return new ExperimentalBoundaryDefinition
                {
                    Kind = ExperimentalBoundaryKind.Circle,
                    CircleCenterX = circle.Center.X - origin.X,
                    CircleCenterY = circle.Center.Y - origin.Y,
                    CircleRadius = circle.Radius
                };
            }

            Polyline pl = ent as Polyline;
            if (pl == null || !pl.Closed || pl.NumberOfVertices < 3)
                throw new InvalidOperationException(role + " için Circle veya kapalı Polyline seçilmelidir.");

            ExperimentalBoundaryDefinition def = new ExperimentalBoundaryDefinition();
            def.Kind = ExperimentalBoundaryKind.Polyline;
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                Point3d p = pl.GetPoint3dAt(i);
                def.Points.Add(new ExperimentalPoint2(p.X - origin.X, p.Y - origin.Y));
            }
            return def;
        }

        /// <summary>
        /// A circle uses its own centre. Any other entity uses the midpoint of its geometric
        /// extents; for example, extents (0,0,0)–(4,2,1) give (2,1,0.5).
        /// </summary>
        private static Point3d GetPlanCenter(Entity ent)
        {
            Circle circle = ent as Circle;
            if (circle != null)
                return circle.Center;

            Extents3d ext = ent.GeometricExtents;
            return new Point3d((ext.MinPoint.X + ext.MaxPoint.X) * 0.5, (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5, (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
        }

        /// <summary>
        /// Write normalizes and serializes the store and creates the root dictionary and the record
        /// if they are absent. It then replaces the record's data completely with the new chunks.
        /// </summary>
        private static void Write(Database db, Transaction tr, ExperimentalManholeAssemblyStore store)
        {
            store = Normalize(store);
            string payload;
            using (StringWriter sw = new StringWriter())
            {
                Serializer.Serialize(sw, store);
                payload = Prefix + sw.ToString();
            }

            DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
            if (named == null)
                throw new InvalidOperationException("NamedObjectsDictionary açılamadı.");

            DBDictionary root;
            if (!named.Contains(RootKey))
            {
                root = new DBDictionary();
                named.SetAt(RootKey, root);
                tr.AddNewlyCreatedDBObject(root, true);
            }
            else
            {
                root = tr.GetObject(named.GetAt(RootKey), OpenMode.ForWrite) as DBDictionary;
            }

            if (root == null)
                throw new InvalidOperationException("Assembly veri sözlüğü açılamadı.");

            Xrecord record;
            if (!root.Contains(ModelKey))
            {
                record = new Xrecord();
                root.SetAt(ModelKey, record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
            else
            {
                record = tr.GetObject(root.GetAt(ModelKey), OpenMode.ForWrite) as Xrecord;
            }

            if (record == null)
                throw new InvalidOperationException("Assembly model kaydı açılamadı.");

            List<TypedValue> values = new List<TypedValue>();
            // The payload is split into text values of at most ChunkSize characters. For example,
            // a 500-character payload becomes chunks of 240, 240 and 20.
            for (int i = 0; i < payload.Length; i += ChunkSize)
            {
                int len = Math.Min(ChunkSize, payload.Length - i);
                // Group code 1 stores each chunk as a plain text value, and Load concatenates
                // these values back together.
                values.Add(new TypedValue(1, payload.Substring(i, len)));
            }
            record.Data = new ResultBuffer(values.ToArray());
        }

        /// <summary>
        /// A null store or list is replaced and null template keys become empty strings. A solid
        /// mode that is undefined, or custom without a key, is reset to StandardBoundaryExtrude
        /// with an empty key. Null entries stay in the list.
        /// </summary>
        private static ExperimentalManholeAssemblyStore Normalize(ExperimentalManholeAssemblyStore store)
        {
            if (store == null)
                store = NewStore();
            if (store.Types == null)
                store.Types = new List<ExperimentalManholeAssemblyType>();

            foreach (ExperimentalManholeAssemblyType type in store.Types)
            {
                if (type == null)
                    continue;

                type.LowerSolidTemplateKey = type.LowerSolidTemplateKey ?? string.Empty;
                type.CoverSolidTemplateKey = type.CoverSolidTemplateKey ?? string.Empty;

                if (!Enum.IsDefined(typeof(ExperimentalSolidRepresentationMode), type.LowerSolidMode) ||
                    (type.LowerSolidMode == ExperimentalSolidRepresentationMode.CustomSolidTemplate &&
                     string.IsNullOrWhiteSpace(type.LowerSolidTemplateKey)))
                {
                    type.LowerSolidMode = ExperimentalSolidRepresentationMode.StandardBoundaryExtrude;
                    type.LowerSolidTemplateKey = string.Empty;
                }

                if (!Enum.IsDefined(typeof(ExperimentalSolidRepresentationMode), type.CoverSolidMode) ||
                    (type.CoverSolidMode == ExperimentalSolidRepresentationMode.CustomSolidTemplate &&
                     string.IsNullOrWhiteSpace(type.CoverSolidTemplateKey)))
                {
                    type.CoverSolidMode = ExperimentalSolidRepresentationMode.StandardBoundaryExtrude;
                    type.CoverSolidTemplateKey = string.Empty;
                }
            }

            store.SchemaVersion = 3;
            return store;
        }

        private static ExperimentalManholeAssemblyStore NewStore()
        {
            return new ExperimentalManholeAssemblyStore { SchemaVersion = 3 };
        }
    }
}
