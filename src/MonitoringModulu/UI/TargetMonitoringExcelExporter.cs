using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    /// <summary>
    /// The zero / reading / difference table of the dashboard: one row per target and zero,
    /// three columns (X, Y, Z) per measurement session. Written as an Office Open XML workbook.
    /// </summary>
    internal static class TargetMonitoringExcelExporter
    {
        internal sealed class TableSnapshot
        {
            internal IReadOnlyList<SeriesRow> Rows { get; set; }
            internal IReadOnlyList<SessionColumn> Sessions { get; set; }
        }

        internal sealed class SeriesRow
        {
            internal IEnumerable<ReportSample> Points { get; set; }
            internal Coordinates Zero { get; set; }
            internal string Name { get; set; }
            internal string StationName { get; set; }

            internal string DisplayName(bool showStation)
            {
                return showStation && !string.IsNullOrWhiteSpace(StationName) ? Name + " / " + StationName : Name;
            }
        }

        internal sealed class SessionColumn
        {
            internal string Key { get; set; }
            internal string Caption { get; set; }
        }

        internal static string DifferenceUnitLabel(TargetDifferenceUnit unit) => unit == TargetDifferenceUnit.Metre ? "m" : "mm";

        internal static double DisplayDifference(double millimetres, TargetDifferenceUnit unit)
            => unit == TargetDifferenceUnit.Metre ? millimetres / 1000.0 : millimetres;

        private static string Key(ReportSample sample)
            => (sample.SessionId ?? string.Empty) + "|" + sample.SessionRevision.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Samples with a reading are grouped by series and zero; sessions are ordered by time.
        /// </summary>
        internal static TableSnapshot Prepare(IReadOnlyList<ReportSample> samples, TimeZoneInfo zone)
        {
            ReportSample[] readings = (samples ?? new ReportSample[0]).Where(sample => sample != null && sample.Reading != null).ToArray();
            var rows = readings
                .GroupBy(sample => sample.SeriesId + "\u001F" + (sample.BaselineId ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderBy(sample => sample.Time).ToArray())
                .OrderBy(points => points[0].Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(points => points[0].TargetVersion)
                .ThenBy(points => points[0].StationName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(points => points[0].BaselineEffectiveTime ?? DateTimeOffset.MinValue)
                .ToArray();
            var names = rows.GroupBy(points => points[0].SeriesId, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
            return new TableSnapshot
            {
                Rows = rows.Select(points => new SeriesRow
                {
                    Points = points,
                    Zero = points[0].Zero,
                    StationName = points[0].StationName,
                    Name = points[0].Name + (points[0].TargetVersion > 1 ? " v" + points[0].TargetVersion.ToString(CultureInfo.InvariantCulture) : string.Empty)
                        + (names[points[0].SeriesId] > 1 ? (points[0].BaselineEffectiveTime.HasValue
                            ? " (sıfır " + TimeZoneInfo.ConvertTime(points[0].BaselineEffectiveTime.Value, zone).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + ")"
                            : " (sıfır yok)") : string.Empty)
                }).ToArray(),
                Sessions = readings
                    .GroupBy(Key, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(sample => sample.Time).ThenBy(sample => sample.SessionRevision)
                    .Select(sample => new SessionColumn
                    {
                        Key = Key(sample),
                        Caption = TimeZoneInfo.ConvertTime(sample.Time, zone).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
                            + (sample.SessionRevision > 1 ? " r" + sample.SessionRevision.ToString(CultureInfo.InvariantCulture) : string.Empty)
                    }).ToArray()
            };
        }

        internal static void Write(string path, IReadOnlyList<ReportSample> samples, TimeZoneInfo zone, TargetDifferenceUnit unit, TargetTableLayout layout, TargetTableViewOptions options)
        {
            Write(path, Prepare(samples, zone), unit, layout, options);
        }

        // A cell is null (blank), a string, or a number with its style index (2 coordinate, 3 difference).
        private sealed class Cell
        {
            internal object Value;
            internal int Style;
        }

        internal static void Write(string path, TableSnapshot snapshot, TargetDifferenceUnit unit, TargetTableLayout layout, TargetTableViewOptions options)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            options = options ?? new TargetTableViewOptions();
            bool differences = layout == TargetTableLayout.CoordinatesAndDifferences;
            string[] axes = { "X", "Y", "Z" };
            var table = new List<Cell[]>();
            int width = 4 + snapshot.Sessions.Count * 3;
            Cell[] captions = new Cell[width], header = new Cell[width];
            header[0] = Text("NOKTA ADI", 1);
            for (int a = 0; a < 3; a++) header[1 + a] = Text(axes[a] + "0", 1);
            for (int s = 0; s < snapshot.Sessions.Count; s++)
            {
                captions[4 + s * 3] = Text(snapshot.Sessions[s].Caption, 1);
                for (int a = 0; a < 3; a++) header[4 + s * 3 + a] = Text(axes[a], 1);
            }
            table.Add(captions);
            table.Add(header);
            foreach (SeriesRow row in snapshot.Rows)
            {
                var bySession = new Dictionary<string, ReportSample>(StringComparer.OrdinalIgnoreCase);
                foreach (ReportSample sample in row.Points) bySession[Key(sample)] = sample;
                Cell[] readings = new Cell[width], deltas = new Cell[width];
                readings[0] = Text(row.DisplayName(options.ShowStation), 0);
                deltas[0] = Text("Δ (" + DifferenceUnitLabel(unit) + ")", 0);
                if (row.Zero != null)
                    for (int a = 0; a < 3; a++) readings[1 + a] = Number(Component(row.Zero, a), 2);
                for (int s = 0; s < snapshot.Sessions.Count; s++)
                {
                    if (!bySession.TryGetValue(snapshot.Sessions[s].Key, out ReportSample sample)) continue;
                    for (int a = 0; a < 3; a++)
                    {
                        if (sample.Reading != null) readings[4 + s * 3 + a] = Number(Component(sample.Reading, a), 2);
                        if (sample.Difference != null) deltas[4 + s * 3 + a] = Number(DisplayDifference(Component(sample.Difference, a), unit), 3);
                    }
                }
                table.Add(readings);
                if (differences) table.Add(deltas);
            }
            if (options.TargetsAsColumns)
                table = Enumerable.Range(0, width).Select(column => table.Select(line => line[column]).ToArray()).ToList();
            if (options.ShowTitle)
            {
                Cell[] title = new Cell[table[0].Length];
                title[0] = Text(options.Title, 1);
                table.Insert(0, title);
            }

            var sheet = new StringBuilder();
            int frozenRows = options.ShowTitle ? 1 : 0;
            frozenRows += options.TargetsAsColumns ? 1 : 2;
            int frozenColumns = options.TargetsAsColumns ? 2 : 1;
            sheet.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetViews><sheetView workbookViewId=\"0\"><pane xSplit=\"")
                .Append(frozenColumns).Append("\" ySplit=\"").Append(frozenRows).Append("\" topLeftCell=\"").Append(Column(frozenColumns)).Append(frozenRows + 1)
                .Append("\" activePane=\"bottomRight\" state=\"frozen\"/></sheetView></sheetViews><cols><col min=\"1\" max=\"1\" width=\"28\" customWidth=\"1\"/><col min=\"2\" max=\"")
                .Append(Math.Max(2, table[0].Length)).Append("\" width=\"").Append((options.ColumnWidth / 7.0).ToString("0.##", CultureInfo.InvariantCulture)).Append("\" customWidth=\"1\"/></cols><sheetData>");
            for (int r = 0; r < table.Count; r++)
            {
                sheet.Append("<row r=\"").Append(r + 1).Append("\">");
                for (int c = 0; c < table[r].Length; c++)
                {
                    Cell cell = table[r][c];
                    if (cell == null || cell.Value == null) continue;
                    string reference = Column(c) + (r + 1).ToString(CultureInfo.InvariantCulture);
                    if (cell.Value is double number)
                        sheet.Append("<c r=\"").Append(reference).Append("\" s=\"").Append(cell.Style).Append("\"><v>").Append(number.ToString("R", CultureInfo.InvariantCulture)).Append("</v></c>");
                    else
                        sheet.Append("<c r=\"").Append(reference).Append("\" s=\"").Append(cell.Style).Append("\" t=\"inlineStr\"><is><t>").Append(SecurityElement.Escape((string)cell.Value)).Append("</t></is></c>");
                }
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");

            string align = options.ExcelAlignment;
            string styles = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                + "<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"" + SecurityElement.Escape(options.CoordinateFormat) + "\"/><numFmt numFmtId=\"165\" formatCode=\"" + SecurityElement.Escape(options.DifferenceFormat(unit)) + "\"/></numFmts>"
                + "<fonts count=\"3\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font><font><sz val=\"11\"/><color rgb=\"FFC00000\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"4\">"
                + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyAlignment=\"1\"><alignment horizontal=\"center\"/></xf>"
                + "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyAlignment=\"1\"><alignment horizontal=\"" + align + "\"/></xf>"
                + "<xf numFmtId=\"165\" fontId=\"2\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\" applyAlignment=\"1\"><alignment horizontal=\"" + align + "\"/></xf>"
                + "</cellXfs></styleSheet>";

            string temporary = path + ".tmp";
            if (File.Exists(temporary)) File.Delete(temporary);
            using (ZipArchive zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                Part(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/><Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>");
                Part(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Part(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sıfır ve okumalar\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Part(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                Part(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
                Part(zip, "xl/styles.xml", styles);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
        }

        private static Cell Text(string value, int style) => new Cell { Value = value ?? string.Empty, Style = style };
        private static Cell Number(double value, int style) => new Cell { Value = value, Style = style };
        private static double Component(Coordinates value, int index) => index == 0 ? value.X : index == 1 ? value.Y : value.Z;

        private static string Column(int index)
        {
            string name = string.Empty;
            for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }

        private static void Part(ZipArchive zip, string name, string content)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                writer.Write(content);
        }
    }
}
