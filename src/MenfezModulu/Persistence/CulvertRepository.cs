/*
 * Stores culvert assemblies and section types as XML in Xrecords, one per record, inside two child
 * dictionaries of the drawing's named objects dictionary. Each record is keyed by its Guid in the
 * 32-digit "N" format. Every method works inside the caller's transaction and opens objects only
 * through it. Writes split the XML into text entries and reads join them back in order, so
 * WriteXrecord and ReadString round-trip a record. Missing dictionaries give empty lists or null
 * on reads and are created only by the two save methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.MenfezModulu.Core;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.MenfezModulu.Persistence
{
    /// <summary>
    /// NOD altındaki Dictionary/XRecord üzerinden menfez ve kesit tipi kütüphanesini saklar.
    /// Xrecord veri ResultBuffer sınırı nedeniyle 240 karakterlik parçalarla yazılır.
    /// </summary>
    public sealed class CulvertRepository
    {
        private const string RootDictionaryName = "1E1_CULVERT_ROOT";
        private const string TypeDictionaryName = "1E1_CULVERT_TYPES";
        /// <summary>
        /// A 500-character XML string is stored as three text entries of 240, 240 and 20
        /// characters.
        /// </summary>
        private const int ChunkSize = 240;

        /// <summary>
        /// Skips records that are not Xrecords, hold blank text or fail to deserialize, and returns
        /// the rest sorted by Name.
        /// </summary>
        public List<CulvertAssemblyModel> GetAll(AcDb.Database db, AcDb.Transaction tr)
        {
            var result = new List<CulvertAssemblyModel>();
            var root = TryGetChildDictionary(db, tr, RootDictionaryName, create: false);
            if (root == null) return result;

            foreach (AcDb.DBDictionaryEntry entry in root)
            {
                try
                {
                    var xr = tr.GetObject(entry.Value, AcDb.OpenMode.ForRead) as AcDb.Xrecord;
                    if (xr == null) continue;
                    string xml = ReadString(xr);
                    if (string.IsNullOrWhiteSpace(xml)) continue;
                    result.Add(CulvertXmlSerializer.Deserialize<CulvertAssemblyModel>(xml));
                }
                catch { /* Bozuk tek kayıt tüm listeyi devirmesin. */ }
            }

            return result.OrderBy(x => x.Name).ToList();
        }

        public CulvertAssemblyModel Get(AcDb.Database db, AcDb.Transaction tr, Guid id)
        {
            var root = TryGetChildDictionary(db, tr, RootDictionaryName, create: false);
            // Unlike GetAll, a record that fails to deserialize throws here instead of being
            // skipped.
            if (root == null || !root.Contains(id.ToString("N"))) return null;
            var xr = tr.GetObject(root.GetAt(id.ToString("N")), AcDb.OpenMode.ForRead) as AcDb.Xrecord;
            return xr == null ? null : CulvertXmlSerializer.Deserialize<CulvertAssemblyModel>(ReadString(xr));
        }

        public void Save(AcDb.Database db, AcDb.Transaction tr, CulvertAssemblyModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            var root = TryGetChildDictionary(db, tr, RootDictionaryName, create: true);
            WriteXrecord(root, tr, model.Id.ToString("N"), CulvertXmlSerializer.Serialize(model));
        }

        /// <summary>
        /// Removes the key from the dictionary, then erases the Xrecord it pointed to; the
        /// dictionary is upgraded to write only after the key is known to exist.
        /// </summary>
        public void Delete(AcDb.Database db, AcDb.Transaction tr, Guid id)
        {
            var root = TryGetChildDictionary(db, tr, RootDictionaryName, create: false);
            if (root == null) return;
            string key = id.ToString("N");
            if (!root.Contains(key)) return;
            root.UpgradeOpen();
            // The object id must be read before Remove, because the key no longer resolves
            // afterwards.
            var objId = root.GetAt(key);
            root.Remove(key);
            var obj = tr.GetObject(objId, AcDb.OpenMode.ForWrite, false);
            if (obj != null) obj.Erase();
        }

        /// <summary>
        /// Like GetAll but without the blank-text check, so an empty record fails deserialization
        /// and is skipped by the catch.
        /// </summary>
        public List<CulvertSectionDefinition> GetSectionTypes(AcDb.Database db, AcDb.Transaction tr)
        {
            var result = new List<CulvertSectionDefinition>();
            var root = TryGetChildDictionary(db, tr, TypeDictionaryName, create: false);
            if (root == null) return result;

            foreach (AcDb.DBDictionaryEntry entry in root)
            {
                try
                {
                    var xr = tr.GetObject(entry.Value, AcDb.OpenMode.ForRead) as AcDb.Xrecord;
                    if (xr != null) result.Add(CulvertXmlSerializer.Deserialize<CulvertSectionDefinition>(ReadString(xr)));
                }
                catch { }
            }

            return result.OrderBy(x => x.Name).ToList();
        }

        public CulvertSectionDefinition GetSectionType(AcDb.Database db, AcDb.Transaction tr, Guid id)
        {
            var root = TryGetChildDictionary(db, tr, TypeDictionaryName, create: false);
            if (root == null || !root.Contains(id.ToString("N"))) return null;
            var xr = tr.GetObject(root.GetAt(id.ToString("N")), AcDb.OpenMode.ForRead) as AcDb.Xrecord;
            return xr == null ? null : CulvertXmlSerializer.Deserialize<CulvertSectionDefinition>(ReadString(xr));
        }

        public void SaveSectionType(AcDb.Database db, AcDb.Transaction tr, CulvertSectionDefinition type)
        {
            var root = TryGetChildDictionary(db, tr, TypeDictionaryName, create: true);
            WriteXrecord(root, tr, type.Id.ToString("N"), CulvertXmlSerializer.Serialize(type));
        }

        /// <summary>
        /// Counts assemblies whose SectionTypeId matches, which deserializes every stored assembly;
        /// Guid.Empty returns 0 without reading anything.
        /// </summary>
        public int GetSectionTypeUsageCount(AcDb.Database db, AcDb.Transaction tr, Guid typeId)
        {
            if (typeId == Guid.Empty) return 0;
            return GetAll(db, tr).Count(x => x.SectionTypeId == typeId);
        }

        public void DeleteSectionType(AcDb.Database db, AcDb.Transaction tr, Guid id)
        {
            var root = TryGetChildDictionary(db, tr, TypeDictionaryName, create: false);
            if (root == null) return;
            string key = id.ToString("N");
            if (!root.Contains(key)) return;
            root.UpgradeOpen();
            var objId = root.GetAt(key);
            root.Remove(key);
            var obj = tr.GetObject(objId, AcDb.OpenMode.ForWrite, false);
            if (obj != null) obj.Erase();
        }

        private static AcDb.DBDictionary TryGetChildDictionary(AcDb.Database db, AcDb.Transaction tr, string name, bool create)
        {
            // The named objects dictionary is opened for write only when the child may have to be
            // created, so read paths do not need write access.
            var nod = (AcDb.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, create ? AcDb.OpenMode.ForWrite : AcDb.OpenMode.ForRead);
            // An existing child is returned opened for read; WriteXrecord upgrades it itself
            // before adding a new key.
            if (nod.Contains(name))
                return (AcDb.DBDictionary)tr.GetObject(nod.GetAt(name), AcDb.OpenMode.ForRead);
            if (!create) return null;

            var dict = new AcDb.DBDictionary();
            nod.SetAt(name, dict);
            tr.AddNewlyCreatedDBObject(dict, true);
            return dict;
        }

        private static void WriteXrecord(AcDb.DBDictionary dict, AcDb.Transaction tr, string key, string value)
        {
            AcDb.Xrecord xr;
            // Overwriting an existing key only needs the Xrecord opened for write; the dictionary
            // stays as it was opened.
            if (dict.Contains(key))
            {
                xr = (AcDb.Xrecord)tr.GetObject(dict.GetAt(key), AcDb.OpenMode.ForWrite);
            }
            else
            {
                if (!dict.IsWriteEnabled) dict.UpgradeOpen();
                xr = new AcDb.Xrecord();
                dict.SetAt(key, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }

            var buffers = new List<AcDb.TypedValue>();
            // Chunks are taken in order and the last holds the remainder, so concatenating them in
            // ReadString restores the exact string.
            for (int i = 0; i < value.Length; i += ChunkSize)
            {
                int len = Math.Min(ChunkSize, value.Length - i);
                buffers.Add(new AcDb.TypedValue((int)AcDb.DxfCode.Text, value.Substring(i, len)));
            }
            // Replaces all previous data, so a shorter value leaves no stale chunks from an
            // earlier, longer one.
            xr.Data = new AcDb.ResultBuffer(buffers.ToArray());
        }

        private static string ReadString(AcDb.Xrecord xr)
        {
            if (xr == null || xr.Data == null) return string.Empty;
            // Only text entries are joined, in stored order; other type codes are ignored.
            return string.Concat(xr.Data.AsArray()
                .Where(v => v.TypeCode == (int)AcDb.DxfCode.Text)
                .Select(v => Convert.ToString(v.Value)));
        }
    }

    /// <summary>
    /// Converts models to and from XML with XmlSerializer, creating a new serializer on every call.
    /// </summary>
    internal static class CulvertXmlSerializer
    {
        public static string Serialize<T>(T value)
        {
            var ser = new System.Xml.Serialization.XmlSerializer(typeof(T));
            using (var sw = new Utf8StringWriter())
            {
                ser.Serialize(sw, value);
                return sw.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            var ser = new System.Xml.Serialization.XmlSerializer(typeof(T));
            using (var sr = new System.IO.StringReader(xml))
                return (T)ser.Deserialize(sr);
        }

        /// <summary>
        /// StringWriter reports UTF-16 by default; overriding Encoding makes the XML declaration
        /// written by Serialize name UTF-8 instead.
        /// </summary>
        private sealed class Utf8StringWriter : System.IO.StringWriter
        {
            public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        }
    }
}
