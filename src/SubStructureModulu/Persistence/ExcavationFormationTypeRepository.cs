/*
 * Keeps an ExcavationFormationTypeStore inside the drawing database as XML text. Save serializes
 * the store, adds a marker prefix and splits the text into 240-character text values of one
 * Xrecord, which sits under a root dictionary in the named objects dictionary. Load walks the same
 * path, joins the values, checks the prefix and deserializes. Both directions pass through
 * Normalize, so a returned or written store has SchemaVersion 1 and non-null lists. Load returns a
 * fresh empty store when any level is missing or any step throws, so callers never get null.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Persistence
{
    /// <summary>
    /// Kazı Tipi tanımlarını DWG içindeki gizli Named Objects Dictionary altında saklar.
    /// </summary>
    public static class ExcavationFormationTypeRepository
    {
        /// <summary>
        /// The root key names a sub-dictionary of the named objects dictionary, and the model key
        /// names the Xrecord inside it; Load and Save must use the same pair.
        /// </summary>
        private const string RootKey = "1E1_INFRA_EXCAVATION_TYPES";
        private const string ModelKey = "MODEL";
        /// <summary>
        /// Load treats text without this exact leading marker as no data and returns an empty
        /// store.
        /// </summary>
        private const string PayloadPrefix = "XML1:";
        /// <summary>
        /// Maximum characters per stored text value; a 500-character payload becomes values of 240,
        /// 240 and 20.
        /// </summary>
        private const int TextChunkSize = 240;

        /// <summary>
        /// Built once and shared by Load and Save.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ExcavationFormationTypeStore));

        public static ExcavationFormationTypeStore Load(Database database)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            using (var tr = database.TransactionManager.StartTransaction())
            {
                // The transaction only reads, but it is committed so it closes normally before the
                // store is returned.
                var store = Load(database, tr);
                tr.Commit();
                return store;
            }
        }

        public static ExcavationFormationTypeStore Load(Database database, Transaction tr)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            if (tr == null) throw new ArgumentNullException(nameof(tr));
            try
            {
                // Each missing or mistyped level, from the named objects dictionary down to the
                // record data, yields an empty store instead of an error.
                var named = tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead, false) as DBDictionary;
                if (named == null || !named.Contains(RootKey)) return NewStore();

                var root = tr.GetObject(named.GetAt(RootKey), OpenMode.ForRead, false) as DBDictionary;
                if (root == null || !root.Contains(ModelKey)) return NewStore();

                var record = tr.GetObject(root.GetAt(ModelKey), OpenMode.ForRead, false) as Xrecord;
                if (record == null || record.Data == null) return NewStore();

                var sb = new StringBuilder();
                // Joins the values in stored order, which reverses the chunking in Save; null
                // values are skipped.
                foreach (TypedValue tv in record.Data)
                    if (tv.Value != null) sb.Append(tv.Value.ToString());
                var payload = sb.ToString();
                if (!payload.StartsWith(PayloadPrefix, StringComparison.Ordinal)) return NewStore();

                using (var reader = new StringReader(payload.Substring(PayloadPrefix.Length)))
                {
                    // A result that is not a store arrives at Normalize as null and becomes a new
                    // store.
                    return Normalize(Serializer.Deserialize(reader) as ExcavationFormationTypeStore);
                }
            }
            catch
            {
                // Any exception, including malformed XML, ends in an empty store, so a damaged
                // record reads the same as no record.
                return NewStore();
            }
        }

        public static void Save(Database database, ExcavationFormationTypeStore store)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            // The caller's store object is changed in place, so its SchemaVersion and null lists
            // are fixed before the XML is written.
            store = Normalize(store);
            string payload;
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, store);
                payload = PayloadPrefix + writer.ToString();
            }

            using (var tr = database.TransactionManager.StartTransaction())
            {
                var named = tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite, false) as DBDictionary;
                if (named == null) throw new InvalidOperationException("NamedObjectsDictionary açılamadı.");

                DBDictionary root;
                // On first save the root dictionary is created; a new object has to be registered
                // with the transaction after SetAt so it is committed.
                if (!named.Contains(RootKey))
                {
                    root = new DBDictionary();
                    named.SetAt(RootKey, root);
                    tr.AddNewlyCreatedDBObject(root, true);
                }
                else
                {
                    root = tr.GetObject(named.GetAt(RootKey), OpenMode.ForWrite, false) as DBDictionary;
                }
                if (root == null) throw new InvalidOperationException("Kazı tipi veri sözlüğü açılamadı.");

                Xrecord record;
                // The model Xrecord follows the same create-or-open rule as the root dictionary.
                if (!root.Contains(ModelKey))
                {
                    record = new Xrecord();
                    root.SetAt(ModelKey, record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                else
                {
                    record = tr.GetObject(root.GetAt(ModelKey), OpenMode.ForWrite, false) as Xrecord;
                }
                if (record == null) throw new InvalidOperationException("Kazı tipi model kaydı açılamadı.");

                var values = new System.Collections.Generic.List<TypedValue>();
                // Splits the payload into fixed-size text values; the last value holds the
                // remainder.
                for (int i = 0; i < payload.Length; i += TextChunkSize)
                {
                    int len = Math.Min(TextChunkSize, payload.Length - i);
                    values.Add(new TypedValue((int)DxfCode.Text, payload.Substring(i, len)));
                }
                // Replaces all earlier data, so leftover chunks from a longer previous payload do
                // not remain.
                record.Data = new ResultBuffer(values.ToArray());
                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the same instance it was given, after repairs, or a new store when given null.
        /// </summary>
        private static ExcavationFormationTypeStore Normalize(ExcavationFormationTypeStore store)
        {
            if (store == null) store = NewStore();
            store.SchemaVersion = 1;
            if (store.PipeTypes == null) store.PipeTypes = new System.Collections.Generic.List<PipeExcavationTypeDefinition>();
            if (store.ManholeTypes == null) store.ManholeTypes = new System.Collections.Generic.List<ManholeExcavationTypeDefinition>();
            return store;
        }

        private static ExcavationFormationTypeStore NewStore()
        {
            return new ExcavationFormationTypeStore { SchemaVersion = 1 };
        }
    }
}
