/*
 * Stores typed values in the drawing as XML text. Each key maps to one Xrecord inside a root
 * dictionary under the named objects dictionary. Write serializes the value with XmlSerializer and
 * splits the text into 240-character Text entries. Read joins those entries back together and
 * deserializes them. Both methods take a caller-owned transaction, so nothing is saved until the
 * caller commits it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    /// <summary>
    /// Keeps no state of its own: every call reaches the root dictionary through the transaction it
    /// is given.
    /// </summary>
    internal static class TbmJsonNodStore
    {
        internal const string RootName = "1E1_DB";
        /// <summary>
        /// Gives the length of each Text entry in the Xrecord; the last entry holds whatever is
        /// left over.
        /// </summary>
        private const int ChunkSize = 240;

        /// <summary>
        /// Returns defaultValue when there is no root dictionary, no key, no Xrecord data, only
        /// blank text, or when deserialization throws or gives another type, so callers never have
        /// to handle a failed read.
        /// </summary>
        internal static T Read<T>(Transaction tr, Database db, string key, T defaultValue)
        {
            DBDictionary root = TryGetRoot(tr, db, false);
            if (root == null || !root.Contains(key)) return defaultValue;
            Xrecord record = tr.GetObject(root.GetAt(key), OpenMode.ForRead) as Xrecord;
            if (record == null || record.Data == null) return defaultValue;
            // Entries with null values are skipped, and the rest are joined in stored order, which
            // rebuilds the text that Write split.
            string xml = string.Concat(record.Data.AsArray().Where(x => x.Value != null).Select(x => Convert.ToString(x.Value)));
            if (string.IsNullOrWhiteSpace(xml)) return defaultValue;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (StringReader reader = new StringReader(xml))
                {
                    object value = serializer.Deserialize(reader);
                    return value is T ? (T)value : defaultValue;
                }
            }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Throws if the root dictionary cannot be obtained. An existing record has its whole data
        /// replaced, so no old chunks survive a shorter write.
        /// </summary>
        internal static void Write<T>(Transaction tr, Database db, string key, T value)
        {
            DBDictionary root = TryGetRoot(tr, db, true);
            if (root == null) throw new InvalidOperationException("1E1_DB sözlüğü oluşturulamadı.");
            string xml;
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                xml = writer.ToString();
            }
            List<TypedValue> chunks = new List<TypedValue>();
            // Example: 500 characters of XML gives chunks of 240, 240 and 20, because Math.Min
            // trims the last slice to the remaining length.
            for (int i = 0; i < xml.Length; i += ChunkSize)
            {
                int size = Math.Min(ChunkSize, xml.Length - i);
                chunks.Add(new TypedValue((int)DxfCode.Text, xml.Substring(i, size)));
            }
            // A zero-length string would produce no chunks, so a single empty entry is stored
            // instead to keep the record's data non-empty.
            if (chunks.Count == 0) chunks.Add(new TypedValue((int)DxfCode.Text, string.Empty));

            Xrecord record;
            if (root.Contains(key))
            {
                record = tr.GetObject(root.GetAt(key), OpenMode.ForWrite) as Xrecord;
            }
            else
            {
                // The root may have come back open for read, so it is upgraded before a new entry
                // is added to it.
                if (!root.IsWriteEnabled) root.UpgradeOpen();
                record = new Xrecord();
                root.SetAt(key, record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
            if (record == null) throw new InvalidOperationException("TBM V2 XRecord oluşturulamadı: " + key);
            record.Data = new ResultBuffer(chunks.ToArray());
        }

        /// <summary>
        /// Returns null if tr or db is null. With create true, the named objects dictionary and the
        /// root are opened for write even when the root already exists, which Write relies on to
        /// add new keys.
        /// </summary>
        private static DBDictionary TryGetRoot(Transaction tr, Database db, bool create)
        {
            if (tr == null || db == null) return null;
            DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, create ? OpenMode.ForWrite : OpenMode.ForRead) as DBDictionary;
            if (named == null) return null;
            if (named.Contains(RootName)) return tr.GetObject(named.GetAt(RootName), create ? OpenMode.ForWrite : OpenMode.ForRead) as DBDictionary;
            if (!create) return null;
            DBDictionary root = new DBDictionary();
            named.SetAt(RootName, root);
            tr.AddNewlyCreatedDBObject(root, true);
            return root;
        }
    }
}
