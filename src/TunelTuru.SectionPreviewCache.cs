/*
 * Builds, stores and reloads a per-section preview cache for the tunnel form, and hosts the
 * buttons that run related drawing tools. BuildSectionPreviewCache pairs the regions in slpA and
 * slpB with the stations in ortKMs by index, explodes each region into boundary curves and samples
 * them into 2D point paths held in _sectionPreviewCache. SaveSectionPreviewCache turns that list
 * into a tab-separated text format and writes it to a file named from a hash of db's file name,
 * then writes it base64-chunked into an Xrecord in db's named objects dictionary.
 * LoadSectionPreviewCacheFromStorage reads the Xrecord first and falls back to the file.
 * DeserializeSectionPreviewCache and TryLoadSectionPreviewFromDrawingRegistry replace the cache
 * only when they yield at least one section. The click handlers hide and restore this form around
 * the tools they start and call SaveTunnelDwgSettings before running them.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CADApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace _valmeTia
{
    public partial class TunelTuru : Form
    {
        /// <summary>
        /// Returns the text before the first line break or semicolon in the settings file. When the
        /// file does not exist it is created with a two-character default, but this call still
        /// returns an empty string; only a later call sees the default.
        /// </summary>
        private string getTunelDefinition()
        {
            string saveLocation = @"C:\ProgramData\Autodesk\ApplicationPlugins\1e1Data.txt";
            string data = "";
            if (File.Exists(saveLocation))
            {
                // Turning line breaks into ';' lets one Split cover both separators, so "A\r\nB"
                // and "A;B" both yield "A".
                data = File.ReadAllText(saveLocation).Replace(Environment.NewLine, ";");
                data = data.Split(';')[0];
                Console.WriteLine(data);
            }

            else
            {
                using (FileStream fs = File.Create(saveLocation))
                {
                    // GetBytes writes no byte-order mark even with the true flag, so the file
                    // holds only the two characters.
                    byte[] info = new System.Text.UTF8Encoding(true).GetBytes("TR");
                    fs.Write(info, 0, info.Length);
                }
            }
            return data;
        }

        /////// VERİ KAYIT-YÜKLE/////////////////////
        private void saveDGVcontents()
        {
            // Writes the contents of dataGridView2 through TunelDataLoader.writeSettings.
            TunelDataLoader tdLdr = new TunelDataLoader();
            tdLdr.writeSettings(dataGridView2);
        }

        /// <summary>
        /// saveLoad is raised before loading and fileStatus is set only after TunelListeDoldur
        /// returns. If TunelListeDoldur throws, saveLoad stays true and fileStatus is not set.
        /// tunelDef is assigned from filEC before the list is refilled, so the fill sees the new
        /// value.
        /// </summary>
        private void loadDGVcontents()
        {
            saveLoad = true;
            TunelDataLoader tdLdr = new TunelDataLoader();
            string ydlvrMdl = tdLdr.getTunelData();
            tunelDef = tdLdr.filEC;
            TunelListeDoldur(0, "D");
            fileStatus = true;
        }

        private void button20_Click(object sender, EventArgs e)
        {
            loadDGVcontents();
        }

        /// <summary>
        /// Empties the cache and closes any open preview window, ignoring errors from Close. The
        /// field is set to null in every case, so a disposed or failed window is never reused.
        /// </summary>
        private void ClearSectionPreviewCache()
        {
            _sectionPreviewCache.Clear();
            if (_sectionPreviewForm != null && !_sectionPreviewForm.IsDisposed)
            {
                try { _sectionPreviewForm.Close(); } catch { }
            }
            _sectionPreviewForm = null;
        }

        /// <summary>
        /// Formats a station as km+meter, with kmPrz decimals clamped to 0..6. For example,
        /// 12345.6789 with 3 decimals gives km 12 and meter 345.679, shown as "12+345.679".
        /// </summary>
        private string FormatPreviewStation(double station)
        {
            int kmPrz = Math.Max(0, Math.Min(6, this.kmPrz));
            double absS = Math.Abs(station);
            int km = (int)Math.Floor(absS / 1000.0);
            double meter = absS - km * 1000.0;
            // Rounding can push the meter part to 1000. For example, 1999.9996 with 3 decimals
            // gives km 1 and meter 1000.000, which the check below carries to "2+000.000".
            meter = Math.Round(meter, kmPrz);
            if (meter >= 1000.0)
            {
                km++;
                meter = 0.0;
            }

            // The "000" integer part pads meters to three digits, so 5.2 with 1 decimal becomes
            // "0+005.2". The sign is taken from the original value, so -250 with 0 decimals
            // becomes "-0+250".
            string meterFormat = kmPrz > 0 ? "000." + new string('0', kmPrz) : "000";
            return (station < 0.0 ? "-" : string.Empty) + km.ToString() + "+" +
                   meter.ToString(meterFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rebuilds the cache from scratch inside the caller's transaction. It clears first, so
        /// missing inputs leave the cache empty instead of stale.
        /// </summary>
        private void BuildSectionPreviewCache(Transaction trans)
        {
            _sectionPreviewCache.Clear();
            if (trans == null || slpA == null || slpB == null || ortKMs == null) return;

            // Only indexes present in all three lists are used. For example, 10 stations with 8
            // and 9 regions produce at most 8 sections.
            int count = Math.Min(ortKMs.Count, Math.Min(slpA.Count, slpB.Count));
            for (int i = 0; i < count; i++)
            {
                try
                {
                    // Ids that do not open as Region are skipped silently, without a message.
                    Region aRegion = trans.GetObject(slpA[i], OpenMode.ForRead) as Region;
                    Region bRegion = trans.GetObject(slpB[i], OpenMode.ForRead) as Region;
                    if (aRegion == null || bRegion == null) continue;

                    SectionPreviewData item = new SectionPreviewData();
                    item.Station = ortKMs[i];
                    // The 1-based index is padded to three digits, so index 0 at station 1250
                    // shows as "001   KM 1+250" (zero decimals).
                    item.DisplayName = (i + 1).ToString("000") + "   KM " + FormatPreviewStation(ortKMs[i]);
                    item.DesignArea = aRegion.Area;
                    item.ActualArea = bRegion.Area;
                    item.DesignPaths.AddRange(ExtractRegionPreviewPaths(aRegion));
                    item.ActualPaths.AddRange(ExtractRegionPreviewPaths(bRegion));
                    // Sections whose boundaries produced no usable path are dropped. After such a
                    // drop, the cache position no longer matches the index i.
                    if (item.DesignPaths.Count > 0 || item.ActualPaths.Count > 0)
                        _sectionPreviewCache.Add(item);
                }
                catch (Exception ex)
                {
                    // Errors are logged per section and the loop continues, so one bad region does
                    // not stop the rest. The inner try keeps a failing ed from ending the method.
                    try { ed.WriteMessage("\nKesit önizleme verisi oluşturulamadı, sıra " + (i + 1).ToString() + ": " + ex.Message + "\n"); } catch { }
                }
            }

            try { ed.WriteMessage("\nKesit önizleme: " + _sectionPreviewCache.Count.ToString() + " kesit hazır.\n"); } catch { }
        }

        /// <summary>
        /// Explodes the region into its boundary curves and samples each one into a point path.
        /// Curves that give fewer than two points are discarded.
        /// </summary>
        private List<List<SectionPreviewPoint>> ExtractRegionPreviewPaths(Region region)
        {
            var paths = new List<List<SectionPreviewPoint>>();
            if (region == null) return paths;

            DBObjectCollection boundary = new DBObjectCollection();
            try
            {
                // Explode fills the collection with new objects that are never added to db. The
                // finally block therefore disposes them even when sampling throws.
                region.Explode(boundary);
                foreach (DBObject obj in boundary)
                {
                    Curve curve = obj as Curve;
                    if (curve == null) continue;
                    List<SectionPreviewPoint> sampled = SamplePreviewCurve(curve);
                    if (sampled.Count >= 2)
                        paths.Add(sampled);
                }
            }
            finally
            {
                foreach (DBObject obj in boundary)
                {
                    try { obj.Dispose(); } catch { }
                }
            }
            return paths;
        }

        /// <summary>
        /// Samples a curve at evenly spaced parameter values, not at even arc length, and keeps
        /// only X and Y. A curve type not listed below gets one segment, so a line yields just its
        /// start and end.
        /// </summary>
        private List<SectionPreviewPoint> SamplePreviewCurve(Curve curve)
        {
            var points = new List<SectionPreviewPoint>();
            if (curve == null) return points;

            int sampleCount = 1;
            if (curve is Arc || curve is Circle) sampleCount = 40;
            else if (curve is Ellipse) sampleCount = 48;
            else if (curve is Spline) sampleCount = 56;
            else if (curve is Polyline) sampleCount = Math.Max(8, ((Polyline)curve).NumberOfVertices * 4);

            try
            {
                double start = curve.StartParam;
                double end = curve.EndParam;
                if (double.IsNaN(start) || double.IsNaN(end) || double.IsInfinity(start) || double.IsInfinity(end))
                    throw new InvalidOperationException("Curve paramet" + "releri geçersiz.");

                // The loop runs from 0 to sampleCount inclusive, so the end parameter is always
                // sampled. An arc with 40 segments gives 41 points, and a closed circle repeats
                // its start point at the end.
                for (int i = 0; i <= sampleCount; i++)
                {
                    double t = sampleCount == 0 ? 0.0 : (double)i / sampleCount;
                    double p = start + (end - start) * t;
                    Point3d pt = curve.GetPointAtParameter(p);
                    points.Add(new SectionPreviewPoint(pt.X, pt.Y));
                }
            }
            catch
            {
                // When parameter sampling fails, the curve falls back to a straight start–end
                // pair. If even that fails, an empty list is returned and the caller discards the
                // curve.
                try
                {
                    Point3d sp = curve.StartPoint;
                    Point3d ep = curve.EndPoint;
                    points.Clear();
                    points.Add(new SectionPreviewPoint(sp.X, sp.Y));
                    points.Add(new SectionPreviewPoint(ep.X, ep.Y));
                }
                catch { points.Clear(); }
            }

            return points;
        }

        /// <summary>
        /// Returns the side file for the current drawing, or null when db is null, the file name is
        /// blank or anything throws. Callers check for null or empty before touching the file.
        /// </summary>
        private string GetTunnelPreviewExternalPath()
        {
            try
            {
                string dwgPath = db == null ? string.Empty : db.Filename;
                if (string.IsNullOrWhiteSpace(dwgPath)) return null;

                // The path is trimmed and lower-cased before hashing, so paths that differ only in
                // letter case share one file. The hex digest is 64 uppercase characters, which
                // makes a file name free of path characters.
                byte[] dwgHashBytes = Encoding.UTF8.GetBytes(dwgPath.Trim().ToLowerInvariant());
                string dwgHash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    dwgHash = BitConverter.ToString(sha.ComputeHash(dwgHashBytes)).Replace("-", string.Empty);
                }

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string dir = Path.Combine(appData, "valmeTia", "TunnelPreviewCache");
                // CreateDirectory does nothing if the folder already exists, so this runs safely
                // on every call.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, dwgHash + ".preview");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a header line, then one block per section. Each block is an "S" line holding
        /// station, design area, actual area and the base64 name, separated by tabs. It is followed
        /// by "D" and "A" path lines such as "D\t0,0;1.5,2" and closed by a line holding "E".
        /// </summary>
        private string SerializeSectionPreviewCache()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PREVIEW_V1");

            foreach (SectionPreviewData item in _sectionPreviewCache)
            {
                // The display name is base64-encoded so tabs or line breaks in it cannot break the
                // line format.
                string name = Convert.ToBase64String(Encoding.UTF8.GetBytes(item.DisplayName ?? string.Empty));
                // The "R" format with invariant culture keeps the decimal point and lets
                // double.Parse restore the exact value.
                sb.Append("S\t")
                  .Append(item.Station.ToString("R", inv)).Append('\t')
                  .Append(item.DesignArea.ToString("R", inv)).Append('\t')
                  .Append(item.ActualArea.ToString("R", inv)).Append('\t')
                  .Append(name)
                  .AppendLine();

                Action<char, List<List<SectionPreviewPoint>>> appendPaths =
                    delegate(char type, List<List<SectionPreviewPoint>> paths)
                {
                    if (paths == null) return;
                    foreach (List<SectionPreviewPoint> p in paths)
                    {
                        // Paths with fewer than two points are not written, which matches the rule
                        // the reader applies.
                        if (p == null || p.Count < 2) continue;
                        sb.Append(type).Append('\t');
                        for (int i = 0; i < p.Count; i++)
                        {
                            if (i > 0) sb.Append(';');
                            sb.Append(p[i].X.ToString("R", inv)).Append(',')
                              .Append(p[i].Y.ToString("R", inv));
                        }
                        sb.AppendLine();
                    }
                };

                appendPaths('D', item.DesignPaths);
                appendPaths('A', item.ActualPaths);
                sb.AppendLine("E");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses the format from SerializeSectionPreviewCache. It replaces the cache only when at
        /// least one section with a path was read, so any failure leaves the current cache
        /// untouched.
        /// </summary>
        private bool DeserializeSectionPreviewCache(string serialized)
        {
            if (string.IsNullOrWhiteSpace(serialized)) return false;
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                var loaded = new List<SectionPreviewData>();
                SectionPreviewData cur = null;

                string[] lines = serialized.Replace("\r", string.Empty).Split('\n');
                foreach (string rawLine in lines)
                {
                    // Line breaks are normalized to '\n' first, so files written with CRLF read
                    // the same as LF.
                    if (string.IsNullOrWhiteSpace(rawLine) || rawLine == "PREVIEW_V1") continue;
                    if (rawLine == "E")
                    {
                        // "E" closes a section, and a section with no paths is dropped. An "S"
                        // line that arrives before the previous "E" replaces cur, so that
                        // unfinished section is lost.
                        if (cur != null && (cur.DesignPaths.Count > 0 || cur.ActualPaths.Count > 0))
                            loaded.Add(cur);
                        cur = null;
                        continue;
                    }

                    string[] parts = rawLine.Split('\t');
                    if (parts.Length == 0) continue;
                    // An "S" line with fewer than five fields is ignored. Its following path lines
                    // then belong to whatever section is still open, or are skipped if none is.
                    if (parts[0] == "S" && parts.Length >= 5)
                    {
                        cur = new SectionPreviewData();
                        // Header numbers use double.Parse, so a bad value throws and the whole
                        // load returns false. Bad point values below are skipped one at a time
                        // instead.
                        cur.Station = double.Parse(parts[1], inv);
                        cur.DesignArea = double.Parse(parts[2], inv);
                        cur.ActualArea = double.Parse(parts[3], inv);
                        cur.DisplayName = Encoding.UTF8.GetString(Convert.FromBase64String(parts[4]));
                        continue;
                    }

                    if (cur == null || (parts[0] != "D" && parts[0] != "A") || parts.Length < 2) continue;
                    var path = new List<SectionPreviewPoint>();
                    string[] pts = parts[1].Split(';');
                    foreach (string ptText in pts)
                    {
                        string[] coords = ptText.Split(',');
                        if (coords.Length != 2) continue;
                        double x, y;
                        if (double.TryParse(coords[0], NumberStyles.Float, inv, out x) &&
                            double.TryParse(coords[1], NumberStyles.Float, inv, out y))
                        {
                            path.Add(new SectionPreviewPoint(x, y));
                        }
                    }

                    if (path.Count >= 2)
                    {
                        if (parts[0] == "D") cur.DesignPaths.Add(path);
                        else cur.ActualPaths.Add(path);
                    }
                }

                // This handles text that ends without a final "E" line.
                if (cur != null && (cur.DesignPaths.Count > 0 || cur.ActualPaths.Count > 0))
                    loaded.Add(cur);

                if (loaded.Count == 0) return false;
                _sectionPreviewCache.Clear();
                _sectionPreviewCache.AddRange(loaded);
                return true;
            }
            catch (Exception ex)
            {
                try { ed.WriteMessage("\nKesit önizleme kayıt verisi okunamadı: " + ex.Message + "\n"); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Base64 of the whole serialized text is split into chunks of at most 200 characters,
        /// after a marker value. For example, 450 characters give chunks of 200, 200 and 50, which
        /// is four values counting the marker.
        /// </summary>
        private List<TypedValue> BuildSectionPreviewXrecordValues()
        {
            string serialized = SerializeSectionPreviewCache();
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(serialized));
            var values = new List<TypedValue>();
            // The reader skips this marker by value. Base64 has no '_' character, so no data chunk
            // can equal it.
            values.Add(new TypedValue((int)DxfCode.Text, "PREVIEW_V1"));
            for (int i = 0; i < base64.Length; i += 200)
            {
                int len = Math.Min(200, base64.Length - i);
                values.Add(new TypedValue((int)DxfCode.Text, base64.Substring(i, len)));
            }
            return values;
        }

        /// <summary>
        /// Reuses the Xrecord under TunnelPreviewCacheKey or creates it, then replaces its Data as
        /// a whole, so no chunks from an older, longer cache remain. Nothing is stored until
        /// Commit. An exception before Commit leaves db unchanged.
        /// </summary>
        private void WriteSectionPreviewXrecord(List<TypedValue> values)
        {
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                DBDictionary dict = (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                Xrecord xr;
                if (dict.Contains(TunnelPreviewCacheKey))
                {
                    xr = (Xrecord)trans.GetObject(dict.GetAt(TunnelPreviewCacheKey), OpenMode.ForWrite);
                }
                else
                {
                    xr = new Xrecord();
                    dict.SetAt(TunnelPreviewCacheKey, xr);
                    // A new Xrecord must be registered with the transaction after SetAt so that
                    // the commit includes it.
                    trans.AddNewlyCreatedDBObject(xr, true);
                }

                xr.Data = new ResultBuffer(values.ToArray());
                trans.Commit();
            }
        }

        /// <summary>
        /// Does nothing when the cache is empty, so an empty cache never overwrites stored data.
        /// Note that the text is serialized twice: once inside BuildSectionPreviewXrecordValues and
        /// again for the file.
        /// </summary>
        private void SaveSectionPreviewCache()
        {
            if (_sectionPreviewCache.Count == 0 || db == null || AcadDoc == null) return;

            List<TypedValue> values;
            try
            {
                values = BuildSectionPreviewXrecordValues();
            }
            catch
            {
                return;
            }

            try
            {
                // The side file is written first, and its errors are ignored, so the Xrecord is
                // still attempted.
                string path = GetTunnelPreviewExternalPath();
                if (!string.IsNullOrEmpty(path))
                    File.WriteAllText(path, SerializeSectionPreviewCache(), Encoding.UTF8);
            }
            catch { }

            try
            {
                // The first attempt runs without a document lock. Any failure is retried once
                // under LockDocument, and only a failure of the retry is reported.
                WriteSectionPreviewXrecord(values);
            }
            catch
            {
                try
                {
                    using (AcadDoc.LockDocument())
                    {
                        WriteSectionPreviewXrecord(values);
                    }
                }
                catch (Exception ex)
                {
                    try { ed.WriteMessage("\nKesit önizleme DWG kaydı yazılamadı: " + ex.Message + "\n"); } catch { }
                }
            }
        }

        /// <summary>
        /// Tries the Xrecord first, then the side file. Either source counts only if
        /// DeserializeSectionPreviewCache accepts it, so a corrupt Xrecord still falls through to
        /// the file.
        /// </summary>
        private bool LoadSectionPreviewCacheFromStorage()
        {
            string serialized = null;
            try
            {
                // The lock and transaction are used here only for reading. Errors are reported
                // through ed and the method then falls back to the file.
                using (AcadDoc.LockDocument())
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        DBDictionary dict = (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                        if (dict.Contains(TunnelPreviewCacheKey))
                        {
                            Xrecord xr = (Xrecord)trans.GetObject(dict.GetAt(TunnelPreviewCacheKey), OpenMode.ForRead);
                            if (xr.Data != null)
                            {
                                TypedValue[] arr = xr.Data.AsArray();
                                StringBuilder sb = new StringBuilder();
                                for (int i = 0; i < arr.Length; i++)
                                {
                                    // Chunks are joined in stored order, skipping non-text items
                                    // and the marker. The joined text must be valid base64, or the
                                    // decode throws and the file is tried.
                                    if (arr[i].TypeCode != (int)DxfCode.Text || arr[i].Value == null) continue;
                                    string part = arr[i].Value.ToString();
                                    if (part == "PREVIEW_V1") continue;
                                    sb.Append(part);
                                }
                                if (sb.Length > 0)
                                    serialized = Encoding.UTF8.GetString(Convert.FromBase64String(sb.ToString()));
                            }
                        }
                        trans.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                try { ed.WriteMessage("\nKesit önizleme DWG kaydı okunamadı: " + ex.Message + "\n"); } catch { }
            }

            if (!string.IsNullOrEmpty(serialized) && DeserializeSectionPreviewCache(serialized))
                return true;

            try
            {
                string path = GetTunnelPreviewExternalPath();
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    serialized = File.ReadAllText(path, Encoding.UTF8);
                    if (DeserializeSectionPreviewCache(serialized))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Removes both the side file and the Xrecord, each independently. Every error is
        /// swallowed, so a missing file or key is not an error.
        /// </summary>
        private void DeleteStoredSectionPreviewCache()
        {
            try
            {
                string path = GetTunnelPreviewExternalPath();
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch { }

            try
            {
                // This uses the same retry pattern as saving. The erase is attempted first without
                // a lock, then once inside LockDocument.
                Action deleteInTransaction = delegate()
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        DBDictionary dict = (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                        if (dict.Contains(TunnelPreviewCacheKey))
                        {
                            DBObject ent = trans.GetObject(dict.GetAt(TunnelPreviewCacheKey), OpenMode.ForWrite);
                            ent.Erase();
                        }
                        trans.Commit();
                    }
                };

                try
                {
                    deleteInTransaction();
                }
                catch
                {
                    using (AcadDoc.LockDocument())
                    {
                        deleteInTransaction();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the cache from the current slpA, slpB and ortKMs inside a locked transaction.
        /// It returns true only if at least one section was produced. If any list is empty, it
        /// returns early and the existing cache stays unchanged.
        /// </summary>
        private bool TryRebuildSectionPreviewCacheFromDwg()
        {
            try
            {
                if (slpA == null || slpB == null || ortKMs == null || slpA.Count == 0 || slpB.Count == 0 || ortKMs.Count == 0)
                    return false;

                using (AcadDoc.LockDocument())
                {
                    using (Transaction trans = AcadDoc.Database.TransactionManager.StartTransaction())
                    {
                        BuildSectionPreviewCache(trans);
                        trans.Commit();
                    }
                }

                return _sectionPreviewCache.Count > 0;
            }
            catch (Exception ex)
            {
                try { ed.WriteMessage("\nKesit önizleme cache yeniden oluşturma hatası: " + ex.Message + "\n"); } catch { }
                return false;
            }
        }


        private bool TryLoadSectionPreviewFromDrawingRegistry()
        {
            try
            {
                // The cache is replaced only when the call returns a non-empty list. A null, an
                // empty result or an exception keeps the current cache.
                List<SectionPreviewData> data = TunelKesitCizimKaydi.BuildPreviewDataFromLatest(AcadDoc, ed);
                if (data != null && data.Count > 0)
                {
                    _sectionPreviewCache.Clear();
                    _sectionPreviewCache.AddRange(data);
                    return true;
                }
            }
            catch (Exception ex)
            {
                try { ed.WriteMessage("\nKesit önizleme çizim kayıt defteri hatası: " + ex.Message + "\n"); } catch { }
            }
            return false;
        }

        /// <summary>
        /// Settings are saved before the form hides. A blank block name stops here and returns
        /// focus to the input box.
        /// </summary>
        private void button23_Click(object sender, EventArgs e)
        {
            SaveTunnelDwgSettings();
            string blockName = (textBox20.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(blockName))
            {
                MessageBox.Show("Önce oluşturulacak tipkesit bloğunun adını girin.", "Tipkesit Oluştur",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                textBox20.Focus();
                return;
            }

            // The form is hidden while the tool runs. The finally block shows it again only if it
            // was visible before and is not disposed.
            bool wasVisible = Visible;
            try
            {
                Hide();
                TunelTipKesitCreateResult result = TunelTipKesitOlusturucu.Run(AcadDoc, ed, blockName);
                if (!result.Success)
                {
                    // Errors containing either of the two listed substrings end the run without a
                    // message box. Other errors are shown to the user.
                    if (!string.IsNullOrWhiteSpace(result.Error) &&
                        result.Error.IndexOf("iptal", StringComparison.OrdinalIgnoreCase) < 0 &&
                        result.Error.IndexOf("değiştirilmedi", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        MessageBox.Show(result.Error, "Tipkesit Oluştur", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    return;
                }

                // After success, the new name goes into textBox9 and blckName before dgvStart
                // runs, and settings are saved again with it.
                textBox9.Text = result.BlockName;
                blckName = result.BlockName;
                dgvStart();
                SaveTunnelDwgSettings();
                MessageBox.Show("Tipkesit oluşturuldu.\r\n\r\nAd: " + result.BlockName +
                                "\r\nTür: " + result.Kind.ToString() +
                                "\r\nBlok orjini: seçilen tünel ekseni noktası" +
                                "\r\nPolyline başlangıcı: eksene göre sağ üst",
                    "Tipkesit Oluştur", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Tipkesit oluşturulamadı.\r\n\r\n" + ex.Message, "Tipkesit Oluştur",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                if (!IsDisposed && wasVisible)
                {
                    try
                    {
                        Show();
                        BringToFront();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The TBM form is created once and reused while it is open. Its FormClosed handler clears
        /// the field and brings this form back, so a later click creates a fresh form.
        /// </summary>
        private void btnTbmIlerleme_Click(object sender, EventArgs e)
        {
            SaveTunnelDwgSettings();
            try
            {
                Hide();
                if (_tbmIlerlemeForm == null || _tbmIlerlemeForm.IsDisposed)
                {
                    _tbmIlerlemeForm = new _valmeTia.TBMProgressModulu.TbmIlerlemeForm();
                    _tbmIlerlemeForm.FormClosed += (s, args) =>
                    {
                        _tbmIlerlemeForm = null;
                        RestoreTunelTuruAfterTbm();
                    };
                    CADApp.ShowModelessDialog(_tbmIlerlemeForm);
                }
                ActivateTbmIlerlemeAfterOpen();
            }
            catch (Exception ex)
            {
                // On failure this form is restored, because Hide has already run.
                RestoreTunelTuruAfterTbm();
                MessageBox.Show("TBM İlerleme modülü açılamadı.\r\n\r\n" + ex.Message, "TBM İlerleme",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Brings the TBM form to the front, un-minimizing and showing it if needed. When its
        /// handle exists, BeginInvoke defers this until queued window messages are processed. The
        /// checks are repeated inside the delegate because the form may close before it runs.
        /// </summary>
        private void ActivateTbmIlerlemeAfterOpen()
        {
            if (_tbmIlerlemeForm == null || _tbmIlerlemeForm.IsDisposed) return;
            Action activate = delegate()
            {
                if (_tbmIlerlemeForm == null || _tbmIlerlemeForm.IsDisposed) return;
                if (_tbmIlerlemeForm.WindowState == FormWindowState.Minimized)
                    _tbmIlerlemeForm.WindowState = FormWindowState.Normal;
                if (!_tbmIlerlemeForm.Visible) _tbmIlerlemeForm.Show();
                _tbmIlerlemeForm.BringToFront();
                _tbmIlerlemeForm.Activate();
            };

            try
            {
                if (_tbmIlerlemeForm.IsHandleCreated) _tbmIlerlemeForm.BeginInvoke(activate);
                else activate();
            }
            catch
            {
                try { activate(); } catch { }
            }
        }

        /// <summary>
        /// Shows and activates this form with the same deferred pattern. It does nothing while the
        /// form is disposed or disposing, both when called and when the delegate runs.
        /// </summary>
        private void RestoreTunelTuruAfterTbm()
        {
            if (IsDisposed || Disposing) return;
            Action restore = delegate()
            {
                if (IsDisposed || Disposing) return;
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                if (!Visible) Show();
                BringToFront();
                Activate();
            };

            try
            {
                if (IsHandleCreated) BeginInvoke(restore);
                else restore();
            }
            catch
            {
                try { restore(); } catch { }
            }
        }

        private void button24_Click(object sender, EventArgs e)
        {
            SaveTunnelDwgSettings();
            try
            {
                TunelGeometriAnalizResult result = TunelKesitGeometriAnalizi.AnalyzeLatest(AcadDoc, ed);
                if (result == null || !result.Success)
                {
                    string message = result != null
                        ? (result.Error ?? "Analiz tamamlanamadı.")
                        : "Analiz sonucu alınamadı.";
                    MessageBox.Show(message, "Geometrik Sapma Analizi", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // Any open preview window is closed so that the next opening uses the data
                // reloaded below. If that reload fails, the previous cache is kept.
                if (_sectionPreviewForm != null && !_sectionPreviewForm.IsDisposed)
                {
                    try { _sectionPreviewForm.Close(); } catch { }
                    _sectionPreviewForm = null;
                }

                TryLoadSectionPreviewFromDrawingRegistry();
                MessageBox.Show("Geometri analizi tamamlandı.\r\n\r\nTBM: " + result.TbmSections.ToString() +
                                "\r\nNATM: " + result.NatmSections.ToString() +
                                "\r\nAtlanan: " + result.SkippedSections.ToString() +
                                "\r\n\r\nKesit Önizleme'yi açtığınızda merkez/fit çemberi ve rapor değerleri görülecektir.",
                    "Geometrik Sapma Analizi", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Geometri analizi çalıştırılamadı.\r\n\r\n" + ex.Message, "Geometrik Sapma Analizi",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// _loadingTunnelDwgSettings is true while the seven button colors and setColors are
        /// applied, and the finally block clears it even if one of them throws. Settings are saved
        /// once afterwards, only when no exception occurred. FromArgb takes each value as packed
        /// ARGB, alpha included.
        /// </summary>
        private void ApplySectionColorsFromAntet(TunelAntetSettings settings)
        {
            if (settings == null) return;
            try
            {
                _loadingTunnelDwgSettings = true;
                button7.BackColor = Color.FromArgb(settings.FrameColorArgb);
                button8.BackColor = Color.FromArgb(settings.MainGridColorArgb);
                button9.BackColor = Color.FromArgb(settings.OtherGridColorArgb);
                button10.BackColor = Color.FromArgb(settings.InfoTextColorArgb);
                button11.BackColor = Color.FromArgb(settings.OutsideAreaColorArgb);
                button12.BackColor = Color.FromArgb(settings.InsideAreaColorArgb);
                button13.BackColor = Color.FromArgb(settings.DifferenceLineColorArgb);
                setColors();
            }
            finally
            {
                _loadingTunnelDwgSettings = false;
            }
            SaveTunnelDwgSettings();
        }

        /// <summary>
        /// Zero or negative heights are ignored. Up to three decimals are written with a '.'
        /// separator, so 2.5 becomes "2.5" and 0.12345 becomes "0.123". Settings are then saved
        /// once, outside the loading flag.
        /// </summary>
        private void ApplyGridTextHeightFromPreview(double logicalHeight)
        {
            if (logicalHeight <= 0.0) return;
            try
            {
                _loadingTunnelDwgSettings = true;
                textBox19.Text = logicalHeight.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            }
            finally
            {
                _loadingTunnelDwgSettings = false;
            }
            SaveTunnelDwgSettings();
        }
    }
}
