using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>Outcome of TunelTipKesitOlusturucu.Run.</summary>
    internal sealed class TunelTipKesitCreateResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string BlockName { get; set; }
        public TunelTipKesitKind Kind { get; set; }
        public int SourceEntityCount { get; set; }
        public bool ReplacedSourceObjects { get; set; }
    }

    /// <summary>The kind (TBM/NATM) of each type-section block, kept in the drawing's named objects dictionary.</summary>
    internal static class TunelTipKesitMetaStore
    {
        /// <summary>
        /// Kinds already stored in drawings are found by this key; changing it makes them Unknown.
        /// </summary>
        private const string DictionaryKey = "PELNEVIO_TUNEL_TIPKESIT_TURU";

        public static TunelTipKesitKind GetKind(Database db, Transaction tr, string blockName)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // A missing dictionary, record or readable value all give Unknown, so reading never
            // creates anything.
            if (string.IsNullOrEmpty(blockName) || !nod.Contains(DictionaryKey)) return TunelTipKesitKind.Unknown;
            var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictionaryKey), OpenMode.ForRead);
            if (!dict.Contains(blockName)) return TunelTipKesitKind.Unknown;
            var record = (Xrecord)tr.GetObject(dict.GetAt(blockName), OpenMode.ForRead);
            TunelTipKesitKind kind;
            var data = record.Data == null ? null : record.Data.AsArray();
            // Only the first value is read, as an enum name. Renaming an enum member turns records
            // stored under the old name into Unknown.
            return data != null && data.Length > 0 && System.Enum.TryParse(data[0].Value as string, out kind) ? kind : TunelTipKesitKind.Unknown;
        }

        /// <summary>
        /// One record per block name; saving again overwrites the stored kind. The caller's
        /// transaction must be committed for the change to persist.
        /// </summary>
        public static void SaveKind(Database db, Transaction tr, string blockName, TunelTipKesitKind kind)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary dict;
            if (nod.Contains(DictionaryKey)) dict = (DBDictionary)tr.GetObject(nod.GetAt(DictionaryKey), OpenMode.ForWrite);
            else
            {
                dict = new DBDictionary();
                nod.SetAt(DictionaryKey, dict);
                // Objects added with SetAt are registered with the transaction right after, before
                // it is committed.
                tr.AddNewlyCreatedDBObject(dict, true);
            }
            Xrecord record;
            if (dict.Contains(blockName)) record = (Xrecord)tr.GetObject(dict.GetAt(blockName), OpenMode.ForWrite);
            else
            {
                record = new Xrecord();
                dict.SetAt(blockName, record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
            record.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, kind.ToString()));
        }
    }
}
