/*
 * Settings pass through XmlSerializer, UTF-8 and Base64 and are cut into 2000-character text
 * values; loading reverses those steps and falls back to defaults. The colour helpers read the
 * tunnel form's key=Base64(value) record, change only the seven colour keys and write every entry
 * back in first-seen order. The logo helpers turn LogoBytes into a hash-named cache file or a
 * standalone Bitmap, and both return null when there are no bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Keeps the section sheets' title block (antet) settings in the drawing: the settings as XML in an Xrecord of
    /// the named objects dictionary ("PELNEVIO_TUNEL_ANTET_SETTINGS_V1"); the section colours also in the tunnel
    /// form's own DWG settings record (button7Color ... button13Color), so both windows show the same colours.
    /// </summary>
    internal static class TunelAntetSettingsStore
    {
        private const string SettingsKey = "PELNEVIO_TUNEL_ANTET_SETTINGS_V1";
        /// <summary>
        /// Example: a 4500-character Base64 string is stored as three text values of 2000, 2000 and
        /// 500 characters.
        /// </summary>
        private const int Chunk = 2000;

        public static TunelAntetSettings LoadFromDwg(Database db)
        {
            if (db == null) return new TunelAntetSettings();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // A missing record gives default settings, and so does any decoding or
                // deserialization failure below.
                if (!nod.Contains(SettingsKey)) return new TunelAntetSettings();
                var record = (Xrecord)tr.GetObject(nod.GetAt(SettingsKey), OpenMode.ForRead);
                // Values that are not strings become null, which string.Concat treats as empty;
                // the chunks are joined in stored order.
                string xml = string.Concat((record.Data == null ? new TypedValue[0] : record.Data.AsArray()).Select(v => v.Value as string));
                try
                {
                    using (var reader = new StringReader(Encoding.UTF8.GetString(Convert.FromBase64String(xml))))
                        return (TunelAntetSettings)new XmlSerializer(typeof(TunelAntetSettings)).Deserialize(reader);
                }
                catch { return new TunelAntetSettings(); }
            }
        }

        public static void SaveToDwg(Database db, TunelAntetSettings settings)
        {
            var writer = new StringWriter();
            // A null settings object is written as the defaults.
            new XmlSerializer(typeof(TunelAntetSettings)).Serialize(writer, settings ?? new TunelAntetSettings());
            string text = Convert.ToBase64String(Encoding.UTF8.GetBytes(writer.ToString()));
            var values = new List<TypedValue>();
            for (int i = 0; i < text.Length; i += Chunk) values.Add(new TypedValue((int)DxfCode.Text, text.Substring(i, Math.Min(Chunk, text.Length - i))));
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                Xrecord record;
                if (nod.Contains(SettingsKey)) record = (Xrecord)tr.GetObject(nod.GetAt(SettingsKey), OpenMode.ForWrite);
                else
                {
                    record = new Xrecord();
                    nod.SetAt(SettingsKey, record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                // Data is replaced as a whole, so a shorter save leaves no chunks of an older,
                // longer one behind.
                record.Data = new ResultBuffer(values.ToArray());
                tr.Commit();
            }
        }

        /// <summary>
        /// Index i here, in Colors and in SetColor must name the same colour: index 3 is
        /// button13Color, DifferenceLineColorArgb and case 3, even though the key numbers are out
        /// of sequence.
        /// </summary>
        private static readonly string[] ColorKeys = { "button7Color", "button8Color", "button9Color", "button13Color", "button10Color", "button11Color", "button12Color" };

        private static int[] Colors(TunelAntetSettings s) => new[] { s.FrameColorArgb, s.MainGridColorArgb, s.OtherGridColorArgb, s.DifferenceLineColorArgb, s.InfoTextColorArgb, s.OutsideAreaColorArgb, s.InsideAreaColorArgb };

        private static void SetColor(TunelAntetSettings s, int index, int argb)
        {
            // Indexes outside 0 to 6 are ignored.
            switch (index)
            {
                case 0: s.FrameColorArgb = argb; break;
                case 1: s.MainGridColorArgb = argb; break;
                case 2: s.OtherGridColorArgb = argb; break;
                case 3: s.DifferenceLineColorArgb = argb; break;
                case 4: s.InfoTextColorArgb = argb; break;
                case 5: s.OutsideAreaColorArgb = argb; break;
                case 6: s.InsideAreaColorArgb = argb; break;
            }
        }

        /// <summary>Takes the section colours stored by the tunnel form (its colour buttons) into the settings.</summary>
        public static void OverlaySectionColorsFromTunnelDwg(Database db, TunelAntetSettings settings)
        {
            if (db == null || settings == null) return;
            Dictionary<string, string> stored = ReadTunnelSettings(db, out _);
            // A missing or non-numeric value leaves that colour as it was. Values are whole ARGB
            // ints, so an opaque colour is negative: opaque red 0xFFFF0000 is stored as -65536 and
            // parses back to the same bits.
            for (int i = 0; i < ColorKeys.Length; i++)
                if (stored.TryGetValue(ColorKeys[i], out string v) && int.TryParse(v, out int argb)) SetColor(settings, i, argb);
        }

        /// <summary>Writes the settings' section colours back into the tunnel form's DWG settings record.</summary>
        public static void SaveSectionColorsToTunnelDwg(Database db, TunelAntetSettings settings)
        {
            if (db == null || settings == null) return;
            // The whole record is read first, so entries stored under other keys survive the
            // rewrite.
            Dictionary<string, string> stored = ReadTunnelSettings(db, out List<string> order);
            int[] colors = Colors(settings);
            for (int i = 0; i < ColorKeys.Length; i++)
            {
                // Keys already present keep their place; missing colour keys are appended at the
                // end.
                if (!stored.ContainsKey(ColorKeys[i])) order.Add(ColorKeys[i]);
                stored[ColorKeys[i]] = colors[i].ToString();
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                Xrecord record;
                if (nod.Contains(TunelTuru.TunnelDwgSettingsKey)) record = (Xrecord)tr.GetObject(nod.GetAt(TunelTuru.TunnelDwgSettingsKey), OpenMode.ForWrite);
                else
                {
                    record = new Xrecord();
                    nod.SetAt(TunelTuru.TunnelDwgSettingsKey, record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                record.Data = new ResultBuffer(order.Select(k => new TypedValue((int)DxfCode.Text, k + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(stored[k])))).ToArray());
                tr.Commit();
            }
        }

        /// <summary>The tunnel form's "key=Base64(value)" entries.</summary>
        private static Dictionary<string, string> ReadTunnelSettings(Database db, out List<string> order)
        {
            var result = new Dictionary<string, string>();
            order = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(TunelTuru.TunnelDwgSettingsKey)) return result;
                var record = (Xrecord)tr.GetObject(nod.GetAt(TunelTuru.TunnelDwgSettingsKey), OpenMode.ForRead);
                foreach (TypedValue v in record.Data == null ? new TypedValue[0] : record.Data.AsArray())
                {
                    string entry = v.Value as string;
                    // The split is at the first '=', so Base64 padding stays in the value:
                    // "k=QQ==" gives key "k" and value "QQ==". An entry without '=' or with an
                    // empty key is skipped.
                    int eq = entry == null ? -1 : entry.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = entry.Substring(0, eq);
                    // A value that is not valid Base64 is kept as an empty string; a repeated key
                    // keeps its first position in order but takes the later value.
                    try { result[key] = Encoding.UTF8.GetString(Convert.FromBase64String(entry.Substring(eq + 1))); }
                    catch { result[key] = ""; }
                    if (!order.Contains(key)) order.Add(key);
                }
            }
            return result;
        }

        /// <summary>Writes the logo bytes to %APPDATA%\valmeTia\TunnelLogoCache\&lt;hash&gt;.png (for the raster image) and returns the path, or null without a logo.</summary>
        public static string EnsureLogoCacheFile(TunelAntetSettings settings)
        {
            if (settings == null || settings.LogoBytes == null || settings.LogoBytes.Length == 0) return null;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "valmeTia", "TunnelLogoCache");
            Directory.CreateDirectory(folder);
            string hash;
            // The SHA-256 of the bytes, as 64 hex characters, names the file, so the same logo
            // maps to one file, which is written only when it does not exist yet.
            using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(settings.LogoBytes)).Replace("-", "");
            string ext = Path.GetExtension(settings.LogoFileName ?? "");
            // The extension comes from LogoFileName, with .png used only when that name has none.
            string path = Path.Combine(folder, hash + (string.IsNullOrEmpty(ext) ? ".png" : ext));
            if (!File.Exists(path)) File.WriteAllBytes(path, settings.LogoBytes);
            return path;
        }

        public static Image CreateLogoImage(TunelAntetSettings settings)
        {
            if (settings == null || settings.LogoBytes == null || settings.LogoBytes.Length == 0) return null;
            // The Bitmap copy is needed because an image from Image.FromStream depends on its
            // stream staying open; copying lets both the stream and the first image be disposed.
            // Bytes that are not an image make FromStream throw, and the exception is not caught
            // here.
            using (var stream = new MemoryStream(settings.LogoBytes))
            using (var image = Image.FromStream(stream))
                return new Bitmap(image);
        }
    }
}
