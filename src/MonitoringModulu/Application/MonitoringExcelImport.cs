/*
 * Reads an .xlsx workbook directly as a zip archive, locates the sheet named DATAS through
 * workbook.xml and its relationship file, and turns its cells into per-row maps of column letter
 * to text. Load walks those rows in order, opening a new block at each header row and filing the
 * blocks under one epoch per date. Select then flattens one chosen epoch into measurement import
 * rows for face 1, face 2 or the ready average, and counts incomplete pairs and averages that
 * disagree. Select works only on epochs that Load returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Xml.Linq;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Application
{
    internal static class MonitoringExcelImport
    {
        private static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        internal static IReadOnlyList<MonitoringExcelEpoch> Load(string path)
        {
            // The file size is checked before the archive is opened, so anything over 16 MB is
            // rejected without being read.
            if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new IOException("Excel dosyası 16 MB sınırını aşıyor.");
            using (var zip = ZipFile.OpenRead(path))
            {
                string part = DatasSheetPart(zip);
                var shared = ReadShared(zip);
                var rows = ReadCells(zip, part, shared);
                var epochs = new List<MonitoringExcelEpoch>(); var byDate = new Dictionary<DateTime, MonitoringExcelEpoch>();
                MonitoringExcelBlock current = null;
                // Rows are sorted by sheet row number, so each header is seen before its data
                // rows; at most 50000 rows are processed.
                int max = Math.Min(50000, rows.Count);
                foreach (var pair in rows.OrderBy(k => k.Key).Take(max))
                {
                    var values = pair.Value;
                    string header = Value(values, "D");
                    // A header row has "Point Name" in both E and O; column D holds the set label,
                    // and its first six characters give the date.
                    if (Value(values, "E").Equals("Point Name", StringComparison.OrdinalIgnoreCase) && Value(values, "O").Equals("Point Name", StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, a label of "240315A" gives "240315", which parses as 15
                        // March 2024.
                        string datePart = header.Length >= 6 ? header.Substring(0, 6) : header;
                        // When the date is unreadable, current is cleared, so data rows are
                        // skipped until the next valid header.
                        if (!DateTime.TryParseExact(datePart, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) { current = null; continue; }
                        // Several headers with the same date share one epoch, and epochs keep the
                        // order in which their dates first appeared.
                        if (!byDate.TryGetValue(date, out var epoch)) { epoch = new MonitoringExcelEpoch { Date = date }; byDate.Add(date, epoch); epochs.Add(epoch); }
                        current = new MonitoringExcelBlock { HeaderRow = pair.Key, SetLabel = header }; epoch.Blocks.Add(current);
                        continue;
                    }
                    if (current == null) continue;
                    // The name comes from O and falls back to E when O is blank.
                    string name = Value(values, "O"); if (string.IsNullOrWhiteSpace(name)) name = Value(values, "E");
                    if (string.IsNullOrWhiteSpace(name) || name.Equals("Point Name", StringComparison.OrdinalIgnoreCase)) continue;
                    // Columns F–H hold the first face, J–L the second face and P–R the ready
                    // average.
                    var a = Coordinate(values, "F", "G", "H"); var b = Coordinate(values, "J", "K", "L"); var r = Coordinate(values, "P", "Q", "R");
                    if (a == null && b == null && r == null) continue;
                    current.Rows.Add(new MonitoringExcelRow { RowNumber = pair.Key, Name = name.Trim(), First = a, Second = b, Ready = r });
                }
                // The display text looks like "15.03.2024 — 2 set"; the dots are literal
                // characters in the format string.
                foreach (var epoch in epochs) epoch.Display = epoch.Date.ToString("dd.MM.yyyy") + " — " + epoch.Blocks.Count + " set";
                // Epochs whose blocks produced no rows are left out of the result.
                return epochs.Where(e => e.Blocks.Any(b => b.Rows.Count > 0)).ToList();
            }
        }

        internal static MonitoringExcelSelection Select(MonitoringExcelEpoch epoch, bool allowReady, double maxReadyDifferenceMm)
        {
            if (epoch == null) throw new ArgumentNullException(nameof(epoch));
            var rows = new List<MeasurementImportRow>(); int ready = 0, discrepancy = 0, incomplete = 0;
            // Counts entries per key and face so that Add can number repeated readings of the same
            // point.
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var block in epoch.Blocks)
            foreach (var item in block.Rows)
            {
                if (item.First != null && item.Second != null)
                {
                    // Add appends, so after these two calls the face 1 and face 2 rows are the
                    // last two entries in rows.
                    Add(rows, item, item.First, 1, block, seen); Add(rows, item, item.Second, 2, block, seen);
                    if (item.Ready != null)
                    {
                        // Each axis difference is scaled by 1000 to match the millimetre
                        // threshold. Example: faces at X 10.000 and 10.004 give a mean of 10.002;
                        // a ready X of 10.005 gives dx = 3.0.
                        double dx = (item.Ready.X - (item.First.X + item.Second.X) / 2d) * 1000d;
                        double dy = (item.Ready.Y - (item.First.Y + item.Second.Y) / 2d) * 1000d;
                        double dz = (item.Ready.Z - (item.First.Z + item.Second.Z) / 2d) * 1000d;
                        // When the distance is over the threshold, the note is added to both face
                        // rows and the ready value itself is not imported.
                        if (Math.Sqrt(dx*dx+dy*dy+dz*dz) > maxReadyDifferenceMm) { discrepancy++; string note = "; HAZIR ORTALAMA FARKI: X " + dx.ToString("+0.0;-0.0;0.0") + " mm, Y " + dy.ToString("+0.0;-0.0;0.0") + " mm, Z " + dz.ToString("+0.0;-0.0;0.0") + " mm"; rows[rows.Count - 1].Description += note; rows[rows.Count - 2].Description += note; }
                    }
                }
                else if (item.First != null || item.Second != null)
                {
                    // With only one face present, the pair counts as incomplete; if allowReady is
                    // set and a ready value exists, that value replaces the single face as face 0.
                    incomplete++; if (allowReady && item.Ready != null) { Add(rows, item, item.Ready, 0, block, seen); ready++; } else { if (item.First != null) Add(rows, item, item.First, 1, block, seen); if (item.Second != null) Add(rows, item, item.Second, 2, block, seen); }
                }
                else if (allowReady && item.Ready != null) { Add(rows, item, item.Ready, 0, block, seen); ready++; }
            }
            string notes = rows.Count + " ham okuma, " + ready + " hazır ortalama, " + incomplete + " eksik yüz çifti, " + discrepancy + " uyuşmayan hazır ortalama. Yalnız seçili günün setleri işlendi.";
            // Confidence drops to Medium as soon as any discrepancy is found or any ready average
            // is used.
            var detection = new FaceDetectionResult(rows, discrepancy > 0 || ready > 0 ? DetectionConfidence.Medium : DetectionConfidence.High, FaceSeparator.None, true, notes);
            return new MonitoringExcelSelection { Preview = new MeasurementImportPreview(rows, detection, null), ReadyCount = ready, DiscrepancyCount = discrepancy, IncompleteFaceCount = incomplete, Notes = notes };
        }

        private static void Add(List<MeasurementImportRow> rows, MonitoringExcelRow item, Coordinates position, int face, MonitoringExcelBlock block, Dictionary<string, int> repeat)
        {
            // Face is part of the counter key, so face 1 and face 2 of the same point are numbered
            // separately.
            string key = MonitoringTextImport.Key(item.Name); string exact = key + "|" + face;
            // A missing entry reads as 0, so the first occurrence gets RepeatIndex 1.
            repeat.TryGetValue(exact, out int next); repeat[exact] = ++next;
            // Row × 4 + face keeps the numbers distinct: sheet row 12 gives 48 for the ready
            // value, 49 for face 1 and 50 for face 2.
            rows.Add(new MeasurementImportRow { SourceLineNumber = item.RowNumber * 4 + face, OriginalName = item.Name, BaseName = item.Name, Key = key, Face = face, RepeatIndex = next, Position = position, DetectedSeparator = FaceSeparator.None, FaceConfidence = DetectionConfidence.High, Description = "DATAS satır " + item.RowNumber + "; set " + block.SetLabel + (face == 0 ? "; hazır ortalama (kullanıcı onaylı)" : "; durum " + face) });
        }
        private static Coordinates Coordinate(Dictionary<string, string> values, string x, string y, string z)
        {
            // All three cells must parse as invariant-culture numbers; otherwise the point counts
            // as absent.
            if (!double.TryParse(Value(values, x), NumberStyles.Float, CultureInfo.InvariantCulture, out double a) || !double.TryParse(Value(values, y), NumberStyles.Float, CultureInfo.InvariantCulture, out double b) || !double.TryParse(Value(values, z), NumberStyles.Float, CultureInfo.InvariantCulture, out double c)) return null;
            // A triple that is all zero within 1e-7, such as 0, 0, 0, is treated as an empty cell
            // and returns null.
            return IsFinite(a) && IsFinite(b) && IsFinite(c) && (Math.Abs(a) >= .0000001 || Math.Abs(b) >= .0000001 || Math.Abs(c) >= .0000001) ? new Coordinates(a, b, c) : null;
        }
        private static bool IsFinite(double x) => !double.IsInfinity(x) && !double.IsNaN(x);
        /// <summary>
        /// A missing cell reads as an empty string, so the comparisons made by callers never
        /// receive null.
        /// </summary>
        private static string Value(Dictionary<string,string> row, string column) => row.TryGetValue(column, out string value) ? value : string.Empty;
        private static string DatasSheetPart(ZipArchive zip)
        {
            var workbook = OpenXml(zip, "xl/workbook.xml");
            // The sheet name is matched without regard to case.
            var sheet = workbook.Descendants(Ns + "sheet").FirstOrDefault(s => string.Equals((string)s.Attribute("name"), "DATAS", StringComparison.OrdinalIgnoreCase));
            if (sheet == null) throw new FormatException("Excel'de DATAS sayfası bulunamadı.");
            string id = (string)sheet.Attribute(RelNs + "id");
            var rels = OpenXml(zip, "xl/_rels/workbook.xml.rels");
            var rel = rels.Descendants().FirstOrDefault(e => (string)e.Attribute("Id") == id);
            if (rel == null) throw new FormatException("DATAS sayfa bağlantısı bulunamadı.");
            string target = (string)rel.Attribute("Target"); if (string.IsNullOrWhiteSpace(target)) throw new FormatException("Sayfa yolu boş.");
            // A relative target is resolved under xl/ with backslashes turned into slashes; a
            // leading slash means the path starts at the archive root.
            string full = target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "xl/" + target.Replace('\\', '/');
            var parts = new List<string>();
            // Removes "." segments and resolves "..". A ".." at the root is dropped, so
            // "../xl/worksheets/s.xml" becomes "xl/worksheets/s.xml".
            foreach (var x in full.Split('/')) { if (x == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); } else if (x != "." && x.Length > 0) parts.Add(x); }
            return string.Join("/", parts);
        }
        private static List<string> ReadShared(ZipArchive zip)
        {
            var part = zip.GetEntry("xl/sharedStrings.xml");
            // A workbook without shared strings gives an empty list, so any shared-string cells
            // keep their raw index text.
            if (part == null) return new List<string>();
            var xml = OpenXml(zip, "xl/sharedStrings.xml");
            // All t elements of an entry are joined so that rich-text runs come back as a single
            // string.
            return xml.Descendants(Ns + "si").Select(el => string.Concat(el.Descendants(Ns + "t").Select(t => t.Value))).ToList();
        }
        private static Dictionary<int, Dictionary<string, string>> ReadCells(ZipArchive zip, string part, IReadOnlyList<string> shared)
        {
            var xml = OpenXml(zip, part);
            var result = new Dictionary<int, Dictionary<string, string>>();
            foreach (var row in xml.Descendants(Ns + "sheetData").SelectMany(sheet => sheet.Elements(Ns + "row")))
            {
                // Rows without a numeric r attribute are skipped.
                if (!int.TryParse((string)row.Attribute("r"), out int rowNumber)) continue;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var cell in row.Elements(Ns + "c"))
                {
                    // The column is the leading letters of the reference, so "AB12" gives "AB"; a
                    // cell without r is stored under "".
                    string reference = (string)cell.Attribute("r") ?? ""; string column = new string(reference.TakeWhile(char.IsLetter).ToArray());
                    string value = (string)cell.Element(Ns + "v") ?? ""; string type = (string)cell.Attribute("t") ?? "";
                    // An index outside the list leaves the raw number text in place.
                    if (type == "s") { if (int.TryParse(value, out int i) && i >= 0 && i < shared.Count) value = shared[i]; }
                    else if (type == "inlineStr") value = string.Concat(cell.Descendants(Ns + "t").Select(a => a.Value));
                    values[column] = value;
                }
                // A repeated row number replaces the earlier map.
                result[rowNumber] = values;
            }
            return result;
        }
        private static XDocument OpenXml(ZipArchive zip, string name)
        {
            var entry = zip.GetEntry(name); if (entry == null) throw new FormatException("Excel dosyasında bulunamadı: " + name);
            // The uncompressed size of each entry is checked before XML parsing starts.
            if (entry.Length > 32 * 1024 * 1024) throw new IOException("Excel sayfası çok büyük.");
            using (var input = entry.Open()) return XDocument.Load(input);
        }
    }
}
