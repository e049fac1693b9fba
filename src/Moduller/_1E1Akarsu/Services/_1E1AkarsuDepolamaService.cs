/*
 * Saves and loads the Akarsu project as XML text inside an Xrecord of a named-object-dictionary
 * entry. Saving first syncs the session's surface and axis into the project and stamps the schema
 * version. It then copies the current record into the single backup slot before overwriting it.
 * Loading reads either slot, rejects a newer schema, and replaces the project. It then clears all
 * session previews and resolves the stored handles back to ObjectIds. The text is split into
 * fixed-size pieces on write and joined again on read.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.Moduller._1E1Akarsu.Domain.Project;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    /// <summary>
    /// Keeps the Akarsu project in the DWG: the named-object dictionary "1E1_AKARSU" holds the project as XML
    /// (schema version 3) in "PROJECT"; saving first moves the previous save to "BACKUP_01". The section preview
    /// is not stored; it is cut again from the surface.
    /// </summary>
    internal static class _1E1AkarsuDepolamaService
    {
        private const string Sozluk = "1E1_AKARSU";
        private const string Anahtar = "PROJECT";
        private const string Yedek = "BACKUP_01";
        /// <summary>
        /// Maximum number of characters in each text item of the Xrecord. Yaz cuts the XML into
        /// pieces of this size.
        /// </summary>
        private const int Parca = 2000;

        public static void Kaydet(Database db, _1E1AkarsuCalismaDurumu d)
        {
            // The project is completed and filled with the current surface and axis handles first,
            // so the XML carries the session's choices.
            _1E1AkarsuProjeEslemeService.GarantiyeAl(d);
            _1E1AkarsuProjeEslemeService.CalismaDurumundanProjeye(d);
            // Oku refuses any project stamped above 3, so this stamp must move together with that
            // check.
            d.Proje.SchemaVersion = 3;
            string xml;
            using (var w = new StringWriter())
            {
                new XmlSerializer(typeof(_1E1AkarsuProjesi)).Serialize(w, d.Proje);
                xml = w.ToString();
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                DBDictionary dict;
                if (nod.Contains(Sozluk)) dict = (DBDictionary)tr.GetObject(nod.GetAt(Sozluk), OpenMode.ForWrite);
                else { dict = new DBDictionary(); nod.SetAt(Sozluk, dict); tr.AddNewlyCreatedDBObject(dict, true); }
                // There is only one backup level. Each save overwrites BACKUP_01 with what PROJECT
                // held, so the save before the last one is lost.
                if (dict.Contains(Anahtar))
                {
                    var eski = (Xrecord)tr.GetObject(dict.GetAt(Anahtar), OpenMode.ForRead);
                    Yaz(tr, dict, Yedek, Metin(eski));
                }
                Yaz(tr, dict, Anahtar, xml);
                tr.Commit();
            }
        }

        /// <summary>
        /// Both loaders return false when the dictionary, the key or the text is missing or blank,
        /// and leave the working state untouched in that case.
        /// </summary>
        public static bool Yukle(Database db, _1E1AkarsuCalismaDurumu d) => Oku(db, d, Anahtar);

        public static bool YedektenYukle(Database db, _1E1AkarsuCalismaDurumu d) => Oku(db, d, Yedek);

        private static bool Oku(Database db, _1E1AkarsuCalismaDurumu d, string anahtar)
        {
            string xml = null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains(Sozluk))
                {
                    var dict = (DBDictionary)tr.GetObject(nod.GetAt(Sozluk), OpenMode.ForRead);
                    if (dict.Contains(anahtar)) xml = Metin((Xrecord)tr.GetObject(dict.GetAt(anahtar), OpenMode.ForRead));
                }
                tr.Commit();
            }
            if (string.IsNullOrWhiteSpace(xml)) return false;
            _1E1AkarsuProjesi p;
            using (var r = new StringReader(xml)) p = (_1E1AkarsuProjesi)new XmlSerializer(typeof(_1E1AkarsuProjesi)).Deserialize(r);
            // Checked before d.Proje is replaced, so a rejected file leaves the current project in
            // place.
            if (p.SchemaVersion > 3) throw new InvalidOperationException("Akarsu projesi daha yeni bir sürümle kaydedilmiş (şema " + p.SchemaVersion + ").");
            d.Proje = p;
            // The cached and current previews belong to the previous project, so both are dropped.
            // The new sections have to be cut again.
            d.ReachKesitCache.Clear();
            d.OnizlemeyiGecersizKil();
            _1E1AkarsuProjeEslemeService.GarantiyeAl(d);
            // Handles are resolved against this drawing. A handle whose object is missing or
            // erased leaves the matching ObjectId Null.
            _1E1AkarsuProjeEslemeService.ProjedenCalismaDurumuna(db, d);
            return true;
        }

        private static void Yaz(Transaction tr, DBDictionary dict, string anahtar, string metin)
        {
            var rb = new ResultBuffer();
            // Splits the text into pieces of up to Parca characters. For example, 4500 characters
            // become items of 2000, 2000 and 500. Empty text produces no items.
            for (int i = 0; i < metin.Length; i += Parca) rb.Add(new TypedValue((int)DxfCode.Text, metin.Substring(i, Math.Min(Parca, metin.Length - i))));
            if (dict.Contains(anahtar))
            {
                var x = (Xrecord)tr.GetObject(dict.GetAt(anahtar), OpenMode.ForWrite);
                // The existing record's data is replaced as a whole, so no old items are left over
                // when the new text is shorter.
                x.Data = rb;
            }
            else
            {
                var x = new Xrecord { Data = rb };
                dict.SetAt(anahtar, x);
                tr.AddNewlyCreatedDBObject(x, true);
            }
        }

        private static string Metin(Xrecord x)
        {
            var sb = new StringBuilder();
            // Joins all items in order, which undoes the split done in Yaz. A record with no data
            // gives an empty string.
            if (x.Data != null) foreach (TypedValue tv in x.Data) sb.Append(Convert.ToString(tv.Value));
            return sb.ToString();
        }
    }
}
