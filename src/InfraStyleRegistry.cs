/*
 * Stores the style sets held by InfraStyleManager in the drawing and reads them back.
 * SaveToDrawing rebuilds a dictionary under the named objects dictionary from scratch: one Xrecord
 * per style, keyed Style_0, Style_1 and so on in list order, plus a META Xrecord holding the
 * current index. BuildStyleRecord and TV flatten each style into text entries of the form
 * key=value, and ParseStyleRecord splits them back on the first '=' and matches the same key
 * strings. LoadFromDrawing restores list order from the numeric key suffix and passes the result
 * to InfraStyleManager.ReplaceAll.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace _valmeTia
{
    public static class InfraStyleRegistry
    {
        /// <summary>
        /// This is the root dictionary's key in the named objects dictionary; LoadFromDrawing finds
        /// no styles in a drawing that has nothing under this key.
        /// </summary>
        private const string ROOT_KEY = "1E1_INFRA_STYLES";
        private const string META_KEY = "META";

        public static void SaveToDrawing(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

                DBDictionary root;
                // The first save in a drawing creates the root dictionary, and that is the only
                // case in which the named objects dictionary is upgraded to write.
                if (!nod.Contains(ROOT_KEY))
                {
                    nod.UpgradeOpen();
                    root = new DBDictionary();
                    nod.SetAt(ROOT_KEY, root);
                    tr.AddNewlyCreatedDBObject(root, true);
                }
                else
                {
                    root = (DBDictionary)tr.GetObject(nod.GetAt(ROOT_KEY), OpenMode.ForWrite);
                }

                // temizle
                List<string> keysToRemove = new List<string>();
                // Keys are copied out first so that entries are not removed from the dictionary
                // while it is being enumerated.
                foreach (DBDictionaryEntry e in root) keysToRemove.Add(e.Key);
                foreach (string k in keysToRemove)
                {
                    ObjectId id = root.GetAt(k);
                    // Every old entry, META included, is both erased and removed, so a shorter
                    // style list leaves no stale Style_n records behind.
                    DBObject obj = tr.GetObject(id, OpenMode.ForWrite);
                    obj.Erase();
                    root.Remove(k);
                }

                // yaz
                var list = InfraStyleManager.Styles;
                for (int i = 0; i < list.Count; i++)
                {
                    var rb = BuildStyleRecord(list[i]);
                    var xrec = new Xrecord { Data = rb };
                    // LoadFromDrawing sorts on the index i in this key to restore the list order.
                    root.SetAt("Style_" + i, xrec);
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }

                // Group code 70 is a 16-bit integer code, and LoadFromDrawing reads the value back
                // as a short.
                var metaData = new ResultBuffer(
                    new TypedValue(70, InfraStyleManager.CurrentIndex)
                );
                var metaXrec = new Xrecord { Data = metaData };
                root.SetAt(META_KEY, metaXrec);
                tr.AddNewlyCreatedDBObject(metaXrec, true);

                tr.Commit();
            }
        }

        public static bool LoadFromDrawing(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // InfraStyleManager is left untouched on both false returns, here and when no
                // styles parse.
                if (!nod.Contains(ROOT_KEY)) return false;

                DBDictionary root = (DBDictionary)tr.GetObject(nod.GetAt(ROOT_KEY), OpenMode.ForRead);

                List<InfraStyleSet> loaded = new List<InfraStyleSet>();
                List<KeyValuePair<int, InfraStyleSet>> ordered = new List<KeyValuePair<int, InfraStyleSet>>();
                // This stays 0 when the dictionary has no META entry.
                int idx = 0;

                foreach (DBDictionaryEntry entry in root)
                {
                    if (entry.Key == META_KEY)
                    {
                        Xrecord meta = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForRead);
                        // Only the first value of the META record is read.
                        idx = (short)meta.Data.AsArray()[0].Value;
                        continue;
                    }

                    Xrecord xrec = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForRead);
                    var set = ParseStyleRecord(xrec.Data);
                    // Tagging each entry with its numeric suffix makes Style_2 sort before
                    // Style_10 whatever order the dictionary enumerates them in; keys without a
                    // Style_ number sort last.
                    if (set != null) ordered.Add(new KeyValuePair<int, InfraStyleSet>(StyleIndex(entry.Key), set));
                }

                loaded.AddRange(ordered.OrderBy(p => p.Key).Select(p => p.Value));

                // A root holding only META, or nothing at all, counts as nothing loaded.
                if (loaded.Count == 0) return false;

                InfraStyleManager.ReplaceAll(loaded, idx);
                tr.Commit();
                return true;
            }
        }

        private static int StyleIndex(string key)
        {
            int n;
            // Style_7 yields 7, while META or Style_x yields int.MaxValue.
            if (key.StartsWith("Style_") && int.TryParse(key.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return int.MaxValue;
        }

        private static double ParseDouble(string val)
        {
            double d;
            if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            // A value that parses under neither culture throws a FormatException, which propagates
            // out of LoadFromDrawing before anything is replaced.
            return double.Parse(val);
        }

        // -------- ResultBuffer encode/decode ----------
        private static ResultBuffer BuildStyleRecord(InfraStyleSet s)
        {
            // Every entry is written as DXF text code 1, the only type code ParseStyleRecord
            // accepts, so these key strings must match its switch cases exactly.
            var rb = new ResultBuffer();

            rb.Add(TV("Name", s.Name));

            rb.Add(TV("BacaAdi.Color", s.BacaAdi.ColorIndex));
            rb.Add(TV("BacaAdi.Height", s.BacaAdi.Height));
            rb.Add(TV("BacaAdi.Bold", s.BacaAdi.Bold));

            rb.Add(TV("BacaKapak.Color", s.BacaKapakKotu.ColorIndex));
            rb.Add(TV("BacaKapak.Height", s.BacaKapakKotu.Height));

            rb.Add(TV("BacaCember.Color", s.BacaCember.ColorIndex));
            // Line weights are stored as their numeric enum value and cast back to LineWeight on
            // load.
            rb.Add(TV("BacaCember.LineWeight", (short)(int)s.BacaCember.LineWeight));

            rb.Add(TV("BacaLine.Color", s.BacaLine.ColorIndex));
            rb.Add(TV("BacaLine.LineWeight", (short)(int)s.BacaLine.LineWeight));

            rb.Add(TV("PipeInvert.Color", s.PipeInvert.ColorIndex));
            rb.Add(TV("PipeInvert.Height", s.PipeInvert.Height));
            rb.Add(TV("PipeInvert.Bold", s.PipeInvert.Bold));

            rb.Add(TV("PipeDiameter.Color", s.PipeDiameter.ColorIndex));
            rb.Add(TV("PipeDiameter.Height", s.PipeDiameter.Height));

            rb.Add(TV("PipeL2D.Color", s.PipeLength2D.ColorIndex));
            rb.Add(TV("PipeL3D.Color", s.PipeLength3D.ColorIndex));
            rb.Add(TV("PipeSlope.Color", s.PipeSlope.ColorIndex));

            rb.Add(TV("PipeArrow.Color", s.PipeArrow.ColorIndex));
            rb.Add(TV("PipeArrow.LineWeight", (short)(int)s.PipeArrow.LineWeight));

            rb.Add(TV("PipeGeom.Color", s.PipeGeometry.ColorIndex));
            rb.Add(TV("PipeGeom.LineWeight", (short)(int)s.PipeGeometry.LineWeight));
            // A null linetype or layer is written as ByLayer or 1E1_PIPE, so these two entries
            // always carry text.
            rb.Add(TV("PipeGeom.LineType", s.PipeGeometry.LineType ?? "ByLayer"));
            rb.Add(TV("PipeGeom.Layer", s.PipeGeometry.LayerName ?? "1E1_PIPE"));

            return rb;
        }

        private static InfraStyleSet ParseStyleRecord(ResultBuffer rb)
        {
            // Absent keys leave the values a new InfraStyleSet starts with, and unknown keys are
            // ignored, so a record with extra or fewer entries still loads.
            var s = new InfraStyleSet();
            var arr = rb.AsArray();

            foreach (var tv in arr)
            {
                if (tv.TypeCode != (short)DxfCode.Text) continue;
                string line = tv.Value as string;
                if (string.IsNullOrEmpty(line)) continue;

                // Splitting on the first '=' lets a value contain '=' itself: Name=a=b gives the
                // key Name and the value a=b.
                int eq = line.IndexOf('=');
                if (eq < 0) continue;

                string key = line.Substring(0, eq);
                string val = line.Substring(eq + 1);

                switch (key)
                {
                    case "Name": s.Name = val; break;

                    // short.Parse uses the current culture and throws on malformed text, and the
                    // exception leaves LoadFromDrawing with its transaction uncommitted.
                    case "BacaAdi.Color": s.BacaAdi.ColorIndex = short.Parse(val); break;
                    // Heights are parsed with the invariant culture, matching how TV formats them;
                    // older values that do not parse that way fall back to the current culture.
                    case "BacaAdi.Height": s.BacaAdi.Height = ParseDouble(val); break;
                    // Only the exact text 1 reads as true, matching TV's encoding of bools as 1 or
                    // 0.
                    case "BacaAdi.Bold": s.BacaAdi.Bold = (val == "1"); break;

                    case "BacaKapak.Color": s.BacaKapakKotu.ColorIndex = short.Parse(val); break;
                    case "BacaKapak.Height": s.BacaKapakKotu.Height = ParseDouble(val); break;

                    case "BacaCember.Color": s.BacaCember.ColorIndex = short.Parse(val); break;
                    case "BacaCember.LineWeight": s.BacaCember.LineWeight = (LineWeight)short.Parse(val); break;

                    case "BacaLine.Color": s.BacaLine.ColorIndex = short.Parse(val); break;
                    case "BacaLine.LineWeight": s.BacaLine.LineWeight = (LineWeight)short.Parse(val); break;

                    case "PipeInvert.Color": s.PipeInvert.ColorIndex = short.Parse(val); break;
                    case "PipeInvert.Height": s.PipeInvert.Height = ParseDouble(val); break;
                    case "PipeInvert.Bold": s.PipeInvert.Bold = (val == "1"); break;

                    case "PipeDiameter.Color": s.PipeDiameter.ColorIndex = short.Parse(val); break;
                    case "PipeDiameter.Height": s.PipeDiameter.Height = ParseDouble(val); break;

                    case "PipeL2D.Color": s.PipeLength2D.ColorIndex = short.Parse(val); break;
                    case "PipeL3D.Color": s.PipeLength3D.ColorIndex = short.Parse(val); break;
                    case "PipeSlope.Color": s.PipeSlope.ColorIndex = short.Parse(val); break;

                    case "PipeArrow.Color": s.PipeArrow.ColorIndex = short.Parse(val); break;
                    case "PipeArrow.LineWeight": s.PipeArrow.LineWeight = (LineWeight)short.Parse(val); break;

                    case "PipeGeom.Color":
                        s.PipeGeometry.ColorIndex = Convert.ToInt16(val.ToString());
                        break;

                    case "PipeGeom.LineWeight":
                        s.PipeGeometry.LineWeight = (LineWeight)Convert.ToInt16(val.ToString());
                        break;

                    case "PipeGeom.LineType":
                        s.PipeGeometry.LineType = val?.ToString() ?? "ByLayer";
                        break;

                    case "PipeGeom.Layer":
                        s.PipeGeometry.LayerName = val?.ToString() ?? "1E1_PIPE";
                        break;
                }
            }


            return s;
        }

        /// <summary>
        /// Each value becomes key=value text. Doubles use the round-trip R format in the invariant
        /// culture, so 2.5 is written as 2.5 whatever the machine's culture, and bools become 1 or
        /// 0.
        /// </summary>
        private static TypedValue TV(string key, object value)
        {
            // AutoCAD TypedValue typed ctor exist; güvenli olsun diye Text olarak stringleyelim
            if (value is string) return new TypedValue(1, key + "=" + (string)value);
            if (value is short) return new TypedValue(1, key + "=" + value.ToString());
            if (value is double) return new TypedValue(1, key + "=" + ((double)value).ToString("R", CultureInfo.InvariantCulture));
            if (value is bool) return new TypedValue(1, key + "=" + ((bool)value ? "1" : "0"));
            return new TypedValue(1, key + "=" + value.ToString());
        }
    }
}
