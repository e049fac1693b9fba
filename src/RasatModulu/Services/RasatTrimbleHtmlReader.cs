/*
 * Reads an instrument report saved as HTML and fills a RasatTrimbleHtmlReadResult with reduced
 * observation rows, station setups, coordinate snapshots and target heights. ReadFile loads the
 * text and picks a date: the report's Date cell first, then the file name, then today. It then
 * cuts the HTML into one block per Instrument Station heading and passes each block to
 * ReadStationBlock. Blocks are parsed with regular expressions rather than a DOM: titled sections
 * are found by their bold paragraph headings, tables become rows of cleaned cell text, and numbers
 * go through a lenient invariant and tr-TR parse. The result object is the only shared state, and
 * the counts of its lists supply every OrderNo, SetupNo and FirstLineNumber, so blocks must be
 * read in document order.
 */
using _valmeTia.RasatModulu.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace _valmeTia.RasatModulu.Services
{
    /// <summary>
    /// Holds no fields. Everything a read produces is written into the result object that is passed
    /// from method to method.
    /// </summary>
    public class RasatTrimbleHtmlReader
    {
        /// <summary>
        /// Always returns a result object. A blank path, a missing file, empty text or a report
        /// with no station heading adds an Error and returns early. Softer problems become Warnings
        /// and parsing continues.
        /// </summary>
        public RasatTrimbleHtmlReadResult ReadFile(string filePath)
        {
            RasatTrimbleHtmlReadResult result = new RasatTrimbleHtmlReadResult();

            if (string.IsNullOrWhiteSpace(filePath))
            {
                result.Errors.Add("Dosya yolu boş.");
                return result;
            }

            if (!File.Exists(filePath))
            {
                result.Errors.Add("Dosya bulunamadı: " + filePath);
                return result;
            }

            string html = ReadHtmlText(filePath);

            if (string.IsNullOrWhiteSpace(html))
            {
                result.Errors.Add("HTML içeriği okunamadı.");
                return result;
            }

            DateTime parsedDate;

            // The date is set before the station check, so even a result that returns with the "no
            // Instrument Station" error already carries a date.
            if (TryParseDateFromHtml(html, out parsedDate))
                result.Date = parsedDate;
            else if (TryParseDateFromFileName(filePath, out parsedDate))
                result.Date = parsedDate;
            else
            {
                // This is the last fallback. The warning shows the substituted day in dd.MM.yyyy
                // format so the user can see that it was guessed.
                result.Date = DateTime.Today;
                result.Warnings.Add("Tarih HTML veya dosya adından okunamadı. Bugünün tarihi kullanıldı: " + result.Date.ToString("dd.MM.yyyy"));
            }

            List<string> stationBlocks = SplitInstrumentStationBlocks(html);

            if (stationBlocks.Count == 0)
            {
                result.Errors.Add("HTML içinde Instrument Station bölümü bulunamadı.");
                return result;
            }

            // Only the bare file name, without its directory, is stored on each station setup.
            string sourceFileName = Path.GetFileName(filePath);

            foreach (string stationBlock in stationBlocks)
            {
                ReadStationBlock(stationBlock, sourceFileName, result);
            }

            // This warning is about measurement rows only. Setups, coordinates and target heights
            // may still have been read for the same file.
            if (result.Rows.Count == 0)
            {
                result.Warnings.Add("Trimble Averaged Data Sets bölümünden ölçü satırı okunamadı.");
            }

            return result;
        }

        /// <summary>
        /// Reads one station block. The order of the steps matters. setupNo is taken from
        /// StationSetups.Count before ReadStationSetup appends to it, so it equals the OrderNo that
        /// setup receives; for the second valid block both are 2. A block with no Station name
        /// returns before anything is added, so it uses up no setup number.
        /// </summary>
        private void ReadStationBlock(string stationBlock, string sourceFileName, RasatTrimbleHtmlReadResult result)
        {
            string station = GetStationName(stationBlock);

            if (string.IsNullOrWhiteSpace(station))
            {
                result.Warnings.Add("Bir Instrument Station bloğunda Station adı okunamadı.");
                return;
            }

            // StationNames is de-duplicated case-insensitively. A station set up twice therefore
            // appears once here but twice in StationSetups.
            AddStationName(result, station);

            int setupNo = result.StationSetups.Count + 1;

            // The backsight table must be read first, because its first point name becomes the
            // setup's BacksightPointName and the SN of every row below. It is "" when no backsight
            // row was read.
            string backsightPointName = ReadBacksightCoordinates(stationBlock, station, result);

            ReadStationSetup(stationBlock, station, backsightPointName, sourceFileName, result);

            ReadTargetHeights(stationBlock, station, setupNo, result);

            ReadStationResultCoordinate(stationBlock, station, result);

            string averagedTableHtml = GetAveragedDataSetsTable(stationBlock);

            if (string.IsNullOrWhiteSpace(averagedTableHtml))
            {
                result.Warnings.Add("DN=" + station + ": Averaged Data Sets tablosu bulunamadı.");
                return;
            }

            List<List<string>> rows = ExtractTableRows(averagedTableHtml);

            // Acts as a small state machine. Rows are ignored until the Point Name/HA/VA/SD header
            // appears. Data is then read until a blank row or a Point Name header that is not an
            // HA/VA/SD header.
            bool insideHaVaSdBlock = false;

            foreach (List<string> cells in rows)
            {
                // This check runs before the header and blank-row checks. A blank row with fewer
                // than five cells is skipped and does not end the block; only a blank row of five
                // or more cells stops the loop.
                if (cells == null || cells.Count < 5)
                    continue;

                // This test runs before the block test. A second HA/VA/SD header therefore keeps
                // the loop reading instead of ending it.
                if (IsAveragedHaVaSdHeader(cells))
                {
                    insideHaVaSdBlock = true;
                    continue;
                }

                if (!insideHaVaSdBlock)
                    continue;

                if (IsBlankTableRow(cells))
                    break;

                if (IsAnyPointNameHeader(cells))
                    break;

                string pointName = CleanCellText(cells[0]);

                if (string.IsNullOrWhiteSpace(pointName))
                    continue;

                if (IsHeaderOrSummaryRow(pointName))
                    continue;

                // Column 1 is never read. HA, VA and SD are taken by fixed position 2, 3 and 4,
                // which is where IsAveragedHaVaSdHeader required those headings to be.
                string yaText = CleanCellText(cells[2]);
                string vaText = CleanCellText(cells[3]);
                string sdText = CleanCellText(cells[4]);

                double ya;
                double va;
                double sd;

                // A row whose HA, VA or SD cannot be parsed is dropped without a warning.
                if (!TryParseDouble(yaText, out ya) || !TryParseDouble(vaText, out va) || !TryParseDouble(sdText, out sd))
                    continue;

                // Both angles must lie in the inclusive 0 to 400 gon range of a full circle.
                if (!IsReasonableGonValue(ya) || !IsReasonableGonValue(va))
                    continue;

                if (sd <= 0)
                    continue;

                RasatReducedObservationRow row = new RasatReducedObservationRow();

                // SN is the block's first backsight point, DN the instrument station and BN the
                // observed point named in the first cell.
                row.SetupNo = setupNo;
                row.SN = backsightPointName;
                row.DN = station;
                row.BN = pointName;
                row.Date = result.Date;

                // Angles are kept to 4 decimals and distances to 3. YM is computed from the
                // unrounded SD and VA, not from the rounded values.
                row.YA = Math.Round(ya, 4);
                row.VA = Math.Round(va, 4);
                row.OrtalamaEgikMesafe = Math.Round(sd, 3);
                // For example, SD 100 and VA 100 gon give sin(π/2) = 1, so YM is 100.000. VA 90
                // gon gives sin(0.45π) ≈ 0.98769, so YM is 98.769.
                row.YM = Math.Round(CalculateHorizontalDistanceFromSlopeAndVertical(sd, va), 3);

                // Each averaged row counts as one observation. FirstLineNumber is the row's
                // 1-based position among all rows read so far across every station, not a line in
                // the file.
                row.RawObservationCount = 1;
                row.FirstLineNumber = result.Rows.Count + 1;
                row.Source = "Trimble HTML Averaged Data Sets HA/VA/SD";
                row.Note = "Trimble cihaz raporundan Averaged Data Sets içindeki HA/VA/SD bölümü okundu.";

                result.Rows.Add(row);
            }
        }

        /// <summary>
        /// Builds one setup per valid station block. OrderNo is the list count plus one, taken
        /// before the add. A label that is missing or has no number leaves that property at its
        /// default.
        /// </summary>
        private void ReadStationSetup(string stationBlock, string stationName, string backsightPointName, string sourceFileName, RasatTrimbleHtmlReadResult result)
        {
            if (result == null)
                return;

            RasatTrimbleStationSetup setup = new RasatTrimbleStationSetup();

            setup.OrderNo = result.StationSetups.Count + 1;
            setup.StationName = stationName == null ? "" : stationName.Trim();
            setup.BacksightPointName = backsightPointName == null ? "" : backsightPointName.Trim();
            setup.SourceFileName = sourceFileName == null ? "" : sourceFileName;

            string valueText;
            double value;

            // TryGetLabelValue returns the first th/td pair in the block with this exact label.
            // TryParseFirstDouble then takes the leading number, so a cell such as "1.500 m"
            // yields 1.5.
            if (TryGetLabelValue(stationBlock, "Instrument Height", out valueText) && TryParseFirstDouble(valueText, out value))
            {
                setup.InstrumentHeight = value;
            }

            if (TryGetLabelValue(stationBlock, "Temperature", out valueText) && TryParseFirstDouble(valueText, out value))
            {
                setup.Temperature = value;
            }

            if (TryGetLabelValue(stationBlock, "Pressure", out valueText) && TryParseFirstDouble(valueText, out value))
            {
                setup.Pressure = value;
            }

            result.StationSetups.Add(setup);
        }

        /// <summary>
        /// Finds the first table under a "Backsight Points" heading. It turns each data row that
        /// has a point name and at least one parseable Easting, Northing or Elevation into a
        /// "Backsight" snapshot. Returns the trimmed name of the first snapshot added, or "" when
        /// there is no table, no header row or no usable row.
        /// </summary>
        private string ReadBacksightCoordinates(string stationBlock, string stationName, RasatTrimbleHtmlReadResult result)
        {
            if (result == null)
                return "";

            string tableHtml = GetFirstTableAfterTitle(stationBlock, "Backsight Points");

            if (string.IsNullOrWhiteSpace(tableHtml))
                return "";

            List<List<string>> rows = ExtractTableRows(tableHtml);

            int headerRowIndex = -1;
            int pointNameColumn = -1;
            int eastingColumn = -1;
            int northingColumn = -1;
            int elevationColumn = -1;

            for (int i = 0; i < rows.Count; i++)
            {
                List<string> cells = rows[i];

                // The column indexes are reassigned on every row. The break below leaves them
                // holding the header row's positions. A header needs Point Name, Easting and
                // Northing; Elevation is optional.
                pointNameColumn = FindHeaderColumn(cells, "POINTNAME");
                eastingColumn = FindHeaderColumn(cells, "EASTING");
                northingColumn = FindHeaderColumn(cells, "NORTHING");
                elevationColumn = FindHeaderColumn(cells, "ELEVATION");

                if (pointNameColumn >= 0 && eastingColumn >= 0 && northingColumn >= 0)
                {
                    headerRowIndex = i;
                    break;
                }
            }

            if (headerRowIndex < 0)
                return "";

            string firstBacksightPointName = "";

            for (int i = headerRowIndex + 1; i < rows.Count; i++)
            {
                List<string> cells = rows[i];

                string pointName = GetTableCell(cells, pointNameColumn);

                if (string.IsNullOrWhiteSpace(pointName))
                    continue;

                double easting = 0;
                double northing = 0;
                double elevation = 0;

                bool hasEasting = TryParseDouble(GetTableCell(cells, eastingColumn), out easting);
                bool hasNorthing = TryParseDouble(GetTableCell(cells, northingColumn), out northing);
                // When there is no Elevation column, the short-circuit skips the parse and
                // hasElevation stays false.
                bool hasElevation = elevationColumn >= 0 && TryParseDouble(GetTableCell(cells, elevationColumn), out elevation);

                if (!hasEasting && !hasNorthing && !hasElevation)
                    continue;

                RasatTrimbleCoordinateSnapshot snapshot = new RasatTrimbleCoordinateSnapshot();

                snapshot.OrderNo = result.Coordinates.Count + 1;
                snapshot.PointName = pointName.Trim();
                snapshot.StationName = stationName == null ? "" : stationName.Trim();
                snapshot.SourceKind = "Backsight";

                // Only the values that parsed are assigned. A snapshot can therefore carry, for
                // example, an easting without a northing.
                if (hasEasting)
                {
                    snapshot.ReportedEasting = easting;
                }

                if (hasNorthing)
                {
                    snapshot.ReportedNorthing = northing;
                }

                if (hasElevation)
                {
                    snapshot.Elevation = elevation;
                }

                result.Coordinates.Add(snapshot);

                if (string.IsNullOrWhiteSpace(firstBacksightPointName))
                {
                    firstBacksightPointName = pointName.Trim();
                }
            }

            return firstBacksightPointName;
        }

        /// <summary>
        /// Collects target heights per target name from two tables and writes one summary entry per
        /// target. The Measurements table supplies every value it has. The Averaged Data Sets table
        /// only fills in targets that the first table left out. For values 1.5 and 1.6 the entry
        /// gets average 1.55, minimum 1.5, maximum 1.6 and count 2.
        /// </summary>
        private void ReadTargetHeights(string stationBlock, string stationName, int setupNo, RasatTrimbleHtmlReadResult result)
        {
            if (result == null)
                return;

            // The case-insensitive keys make "p1" and "P1" count as one target.
            Dictionary<string, List<double>> valuesByTarget = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);

            string measurementsTableHtml = GetFirstTableAfterTitle(stationBlock, "Measurements");
            ReadTargetHeightValuesFromMeasurementsTable(measurementsTableHtml, stationName, valuesByTarget);

            string averagedTableHtml = GetAveragedDataSetsTable(stationBlock);
            ReadMissingTargetHeightValuesFromAveragedTable(averagedTableHtml, stationName, valuesByTarget);

            foreach (KeyValuePair<string, List<double>> pair in valuesByTarget)
            {
                if (pair.Value == null || pair.Value.Count == 0)
                    continue;

                RasatTrimbleTargetHeight targetHeight = new RasatTrimbleTargetHeight();

                targetHeight.OrderNo = result.TargetHeights.Count + 1;
                // A setup number of zero or less is stored as 1.
                targetHeight.SetupNo = setupNo <= 0 ? 1 : setupNo;
                targetHeight.StationName = stationName == null ? "" : stationName.Trim();
                targetHeight.TargetName = pair.Key == null ? "" : pair.Key.Trim();

                targetHeight.AverageTargetHeight = pair.Value.Average();
                targetHeight.MinimumTargetHeight = pair.Value.Min();
                targetHeight.MaximumTargetHeight = pair.Value.Max();
                targetHeight.ObservationCount = pair.Value.Count;

                result.TargetHeights.Add(targetHeight);
            }
        }

        /// <summary>
        /// Finds the first header row that has both a Point Name column and a target-height column,
        /// then reads every row after it to the end of the table. There is no stop on blank rows
        /// here. Rows for the instrument station itself and rows with an unparseable height are
        /// skipped.
        /// </summary>
        private void ReadTargetHeightValuesFromMeasurementsTable(
            string tableHtml,
            string stationName,
            Dictionary<string, List<double>> valuesByTarget)
        {
            if (string.IsNullOrWhiteSpace(tableHtml) || valuesByTarget == null)
                return;

            List<List<string>> rows = ExtractTableRows(tableHtml);

            int headerRowIndex = -1;
            int pointNameColumn = -1;
            int targetHeightColumn = -1;

            for (int i = 0; i < rows.Count; i++)
            {
                List<string> cells = rows[i];

                pointNameColumn = FindHeaderColumn(cells, "POINTNAME");
                targetHeightColumn = FindTargetHeightColumn(cells);

                if (pointNameColumn >= 0 && targetHeightColumn >= 0)
                {
                    headerRowIndex = i;
                    break;
                }
            }

            if (headerRowIndex < 0)
                return;

            for (int i = headerRowIndex + 1; i < rows.Count; i++)
            {
                List<string> cells = rows[i];

                string pointName = GetTableCell(cells, pointNameColumn);

                if (string.IsNullOrWhiteSpace(pointName))
                    continue;

                // The station's own row is skipped. This comparison ignores case and surrounding
                // spaces.
                if (string.Equals(pointName.Trim(), stationName == null ? "" : stationName.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                double thValue;

                if (!TryParseDouble(GetTableCell(cells, targetHeightColumn), out thValue))
                    continue;

                AddTargetHeightValue(valuesByTarget, pointName, thValue);
            }
        }

        /// <summary>
        /// Reads the averaged table only for targets that are still missing. Reading stops at a
        /// blank row or at the next Point Name header, so only the first header's section is used.
        /// Once a target has been added, its later rows hit the ContainsKey check. As a result this
        /// table contributes at most one height per target: with TH 1.5 and 1.7 on two rows, only
        /// 1.5 is kept.
        /// </summary>
        private void ReadMissingTargetHeightValuesFromAveragedTable(
            string tableHtml,
            string stationName,
            Dictionary<string, List<double>> valuesByTarget)
        {
            if (string.IsNullOrWhiteSpace(tableHtml) || valuesByTarget == null)
                return;

            List<List<string>> rows = ExtractTableRows(tableHtml);

            int headerRowIndex = -1;
            int pointNameColumn = -1;
            int targetHeightColumn = -1;

            for (int i = 0; i < rows.Count; i++)
            {
                List<string> cells = rows[i];

                pointNameColumn = FindHeaderColumn(cells, "POINTNAME");
                targetHeightColumn = FindTargetHeightColumn(cells);

                if (pointNameColumn >= 0 && targetHeightColumn >= 0)
                {
                    headerRowIndex = i;
                    break;
                }
            }

            if (headerRowIndex < 0)
                return;

            for (int i = headerRowIndex + 1; i < rows.Count; i++)
            {
                List<string> cells = rows[i];

                if (IsBlankTableRow(cells))
                    break;

                if (IsAnyPointNameHeader(cells))
                    break;

                string pointName = GetTableCell(cells, pointNameColumn);

                if (string.IsNullOrWhiteSpace(pointName))
                    continue;

                if (string.Equals(pointName.Trim(), stationName == null ? "" : stationName.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                // These are the fixed HA, VA and SD positions, whatever the header says. A row
                // needs a number in at least one of them to count as a measured target.
                bool hasHaVa =
                    HasNumericCell(cells, 2) ||
                    HasNumericCell(cells, 3) ||
                    HasNumericCell(cells, 4);

                if (!hasHaVa)
                    continue;

                if (valuesByTarget.ContainsKey(pointName))
                    continue;

                double thValue;

                if (!TryParseDouble(GetTableCell(cells, targetHeightColumn), out thValue))
                    continue;

                AddTargetHeightValue(valuesByTarget, pointName, thValue);
            }
        }

        /// <summary>
        /// An index outside the row gives "", which never parses, so this returns false.
        /// </summary>
        private bool HasNumericCell(List<string> cells, int index)
        {
            double valueOut;
            return TryParseDouble(GetTableCell(cells, index), out valueOut);
        }
        /// <summary>
        /// Keys on the trimmed name and creates the list on the first value. Repeated names append
        /// to the same list. A blank name is ignored.
        /// </summary>
        private void AddTargetHeightValue(
            Dictionary<string, List<double>> valuesByTarget,
            string targetName,
            double targetHeight)
        {
            if (valuesByTarget == null)
                return;

            if (string.IsNullOrWhiteSpace(targetName))
                return;

            string normalizedTargetName = targetName.Trim();

            if (!valuesByTarget.ContainsKey(normalizedTargetName))
            {
                valuesByTarget[normalizedTargetName] = new List<double>();
            }

            valuesByTarget[normalizedTargetName].Add(targetHeight);
        }

        /// <summary>
        /// Treats the "Result" table as label/value pairs: the normalised first cell is the label
        /// and the second cell must be numeric. If a label repeats, its last value wins. A
        /// "StationResult" snapshot named after the station is added only when at least one
        /// coordinate was found; the others stay null.
        /// </summary>
        private void ReadStationResultCoordinate(string stationBlock, string stationName, RasatTrimbleHtmlReadResult result)
        {
            if (result == null)
                return;

            string tableHtml = GetFirstTableAfterTitle(stationBlock, "Result");

            if (string.IsNullOrWhiteSpace(tableHtml))
                return;

            List<List<string>> rows = ExtractTableRows(tableHtml);

            double? easting = null;
            double? northing = null;
            double? elevation = null;

            foreach (List<string> cells in rows)
            {
                if (cells == null || cells.Count < 2)
                    continue;

                string header = NormalizeHeaderText(cells[0]);
                double value;

                if (!TryParseDouble(cells[1], out value))
                    continue;

                if (header == "EASTING")
                {
                    easting = value;
                }
                else if (header == "NORTHING")
                {
                    northing = value;
                }
                else if (header == "ELEVATION")
                {
                    elevation = value;
                }
            }

            if (!easting.HasValue && !northing.HasValue && !elevation.HasValue)
                return;

            RasatTrimbleCoordinateSnapshot snapshot = new RasatTrimbleCoordinateSnapshot();

            snapshot.OrderNo = result.Coordinates.Count + 1;
            snapshot.PointName = stationName == null ? "" : stationName.Trim();
            snapshot.StationName = stationName == null ? "" : stationName.Trim();
            snapshot.SourceKind = "StationResult";
            snapshot.ReportedEasting = easting;
            snapshot.ReportedNorthing = northing;
            snapshot.Elevation = elevation;

            result.Coordinates.Add(snapshot);
        }

        /// <summary>
        /// The heading must be a bold paragraph whose text is exactly the title. Spacing and case
        /// may vary, so "Result" will not match "Results". Returns the complete markup of the first
        /// table after the first such heading, or "" when there is none.
        /// </summary>
        private string GetFirstTableAfterTitle(string stationBlock, string title)
        {
            if (string.IsNullOrWhiteSpace(stationBlock) || string.IsNullOrWhiteSpace(title))
                return "";

            Match titleMatch = Regex.Match(
                stationBlock,
                @"<p>\s*<b>\s*" + Regex.Escape(title) + @"\s*</b>\s*</p>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!titleMatch.Success)
                return "";

            int startIndex = titleMatch.Index + titleMatch.Length;

            if (startIndex >= stationBlock.Length)
                return "";

            string restHtml = stationBlock.Substring(startIndex);

            // The lazy match ends at the first closing table tag after the heading.
            Match tableMatch = Regex.Match(
                restHtml,
                @"<table[^>]*>.*?</table>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!tableMatch.Success)
                return "";

            return tableMatch.Value;
        }

        /// <summary>
        /// Finds the first th cell holding exactly the label that is followed directly, apart from
        /// whitespace, by a td. Returns false when there is no match or the cleaned value is empty.
        /// </summary>
        private bool TryGetLabelValue(string html, string label, out string value)
        {
            value = "";

            if (string.IsNullOrWhiteSpace(html) || string.IsNullOrWhiteSpace(label))
                return false;

            Match match = Regex.Match(
                html,
                @"<th[^>]*>\s*" + Regex.Escape(label) + @"\s*</th>\s*<td[^>]*>(?<value>.*?)</td>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!match.Success)
                return false;

            value = CleanCellText(match.Groups["value"].Value);
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Takes the first signed number, with either "." or "," as decimal mark, and ignores
        /// surrounding text such as units. For example, "1,500 m" gives "1,500", which
        /// TryParseDouble reads as 1.5 through tr-TR.
        /// </summary>
        private bool TryParseFirstDouble(string text, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            Match match = Regex.Match(text, @"[-+]?(?:\d+(?:[.,]\d*)?|[.,]\d+)");

            if (!match.Success)
                return false;

            return TryParseDouble(match.Value, out value);
        }

        /// <summary>
        /// Compares headers after normalising them, so "Point Name" and "point_name" both match
        /// "POINTNAME". Returns the first matching index, or -1.
        /// </summary>
        private int FindHeaderColumn(List<string> cells, string normalizedHeader)
        {
            if (cells == null || string.IsNullOrWhiteSpace(normalizedHeader))
                return -1;

            for (int i = 0; i < cells.Count; i++)
            {
                string currentHeader = NormalizeHeaderText(cells[i]);

                if (string.Equals(currentHeader, normalizedHeader, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// After normalisation, "TH", "TH [m]" (which becomes "TH[M]"), "IH/TH", "IH TH", "IH/TH
        /// [m]" and "Target Height" are all accepted. The first such column wins.
        /// </summary>
        private int FindTargetHeightColumn(List<string> cells)
        {
            if (cells == null)
                return -1;

            for (int i = 0; i < cells.Count; i++)
            {
                string header = NormalizeHeaderText(cells[i]);

                if (
                    header == "TH" ||
                    header.StartsWith("TH[", StringComparison.OrdinalIgnoreCase) ||
                    header == "IH/TH" ||
                    header == "IHTH" ||
                    header.StartsWith("IH/TH[", StringComparison.OrdinalIgnoreCase) ||
                    header == "TARGETHEIGHT")
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Out-of-range or negative indexes give "". Callers therefore treat a short row the same
        /// as an empty cell.
        /// </summary>
        private string GetTableCell(List<string> cells, int index)
        {
            if (cells == null || index < 0 || index >= cells.Count)
                return "";

            return CleanCellText(cells[index]);
        }

        /// <summary>
        /// Each block runs from its heading up to the next heading, or to the end of the document
        /// for the last one. Text before the first heading belongs to no block, which is why the
        /// Date lookup in ReadFile searches the whole document instead.
        /// </summary>
        private List<string> SplitInstrumentStationBlocks(string html)
        {
            List<string> result = new List<string>();

            MatchCollection stationHeaders = Regex.Matches(
                html,
                @"<p>\s*<font[^>]*>\s*<b>\s*Instrument Station\s*</b>\s*</font>\s*</p>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (stationHeaders.Count == 0)
                return result;

            for (int i = 0; i < stationHeaders.Count; i++)
            {
                int startIndex = stationHeaders[i].Index;
                int endIndex =
                    i == stationHeaders.Count - 1
                    ? html.Length
                    : stationHeaders[i + 1].Index;

                if (endIndex > startIndex)
                {
                    result.Add(html.Substring(startIndex, endIndex - startIndex));
                }
            }

            return result;
        }

        /// <summary>
        /// Only a th whose whole text is "Station" matches. The bold "Instrument Station" heading
        /// is not in a th, so it is never taken for the name. Returns "" when nothing matches.
        /// </summary>
        private string GetStationName(string stationBlock)
        {
            Match match = Regex.Match(
                stationBlock,
                @"<th[^>]*>\s*Station\s*</th>\s*<td[^>]*>(?<station>.*?)</td>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!match.Success)
                return "";

            return CleanCellText(match.Groups["station"].Value);
        }

        /// <summary>
        /// Prefers the bold "4. Averaged Data Sets" heading. Otherwise it uses the first plain
        /// occurrence of the phrase anywhere in the block. Returns the first whole table after that
        /// point, or "".
        /// </summary>
        private string GetAveragedDataSetsTable(string stationBlock)
        {
            Match titleMatch = Regex.Match(
                stationBlock,
                @"<p>\s*<b>\s*4\.\s*Averaged Data Sets\s*</b>\s*</p>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!titleMatch.Success)
            {
                titleMatch = Regex.Match(
                    stationBlock,
                    @"Averaged Data Sets",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            if (!titleMatch.Success)
                return "";

            // The search starts at the title's start rather than its end. The title text holds no
            // table tag, so the first table found is still the one after the title.
            string restHtml = stationBlock.Substring(titleMatch.Index);

            Match tableMatch = Regex.Match(
                restHtml,
                @"<table[^>]*>(?<table>.*?)</table>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!tableMatch.Success)
                return "";

            return tableMatch.Value;
        }

        /// <summary>
        /// Turns each tr into a list of its td and th texts in order, cleaned of tags and entities.
        /// Rows without cells are dropped. Spans are not expanded, so column positions are counted
        /// cell by cell.
        /// </summary>
        private List<List<string>> ExtractTableRows(string tableHtml)
        {
            List<List<string>> rows = new List<List<string>>();

            MatchCollection rowMatches = Regex.Matches(
                tableHtml,
                @"<tr[^>]*>(?<row>.*?)</tr>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match rowMatch in rowMatches)
            {
                string rowHtml = rowMatch.Groups["row"].Value;

                MatchCollection cellMatches = Regex.Matches(
                    rowHtml,
                    @"<(td|th)[^>]*>(?<cell>.*?)</(td|th)>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);

                List<string> cells = new List<string>();

                foreach (Match cellMatch in cellMatches)
                {
                    cells.Add(CleanCellText(cellMatch.Groups["cell"].Value));
                }

                if (cells.Count > 0)
                    rows.Add(cells);
            }

            return rows;
        }

        /// <summary>
        /// Compares the raw upper-cased text, not the normalised form, so "POINT NAME" needs its
        /// space. Blank names also count as header rows.
        /// </summary>
        private bool IsHeaderOrSummaryRow(string pointName)
        {
            if (string.IsNullOrWhiteSpace(pointName))
                return true;

            string normalized = pointName.Trim().ToUpperInvariant();

            if (normalized == "POINT NAME")
                return true;

            if (normalized == "SUM")
                return true;

            if (normalized == "STATION")
                return true;

            return false;
        }

        /// <summary>
        /// Expects Point Name in column 0 and HA, VA and SD in columns 2 to 4. Column 1 may hold
        /// anything.
        /// </summary>
        private bool IsAveragedHaVaSdHeader(List<string> cells)
        {
            if (cells == null || cells.Count < 5)
                return false;

            string c1 = NormalizeHeaderText(cells[0]);
            string c3 = NormalizeHeaderText(cells[2]);
            string c4 = NormalizeHeaderText(cells[3]);
            string c5 = NormalizeHeaderText(cells[4]);

            return
                c1 == "POINTNAME" &&
                c3 == "HA" &&
                c4 == "VA" &&
                c5 == "SD";
        }

        private bool IsAnyPointNameHeader(List<string> cells)
        {
            if (cells == null || cells.Count < 1)
                return false;

            string c1 = NormalizeHeaderText(cells[0]);

            return c1 == "POINTNAME";
        }

        /// <summary>
        /// A row is blank when every cell is empty after cleaning. A null or empty list also counts
        /// as blank.
        /// </summary>
        private bool IsBlankTableRow(List<string> cells)
        {
            if (cells == null || cells.Count == 0)
                return true;

            foreach (string cell in cells)
            {
                if (!string.IsNullOrWhiteSpace(CleanCellText(cell)))
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsReasonableGonValue(double value)
        {
            return value >= 0 && value <= 400;
        }

        /// <summary>
        /// Upper-cases the text and removes spaces, dots, underscores and hyphens. Slashes and
        /// brackets are kept, so "IH/TH [m]" becomes "IH/TH[M]" and "Point Name" becomes
        /// "POINTNAME".
        /// </summary>
        private string NormalizeHeaderText(string text)
        {
            if (text == null)
                return "";

            string result = CleanCellText(text).Trim().ToUpperInvariant();

            result = result.Replace(" ", "");
            result = result.Replace(".", "");
            result = result.Replace("_", "");
            result = result.Replace("-", "");

            return result;
        }

        private string CleanCellText(string htmlText)
        {
            if (htmlText == null)
                return "";

            // Tags are stripped before entities are decoded. Encoded markup such as "&lt;b&gt;"
            // therefore ends up as literal "<b>" text instead of being removed. Non-breaking
            // spaces become ordinary spaces so that Trim removes them.
            string result = Regex.Replace(htmlText, @"<.*?>", "", RegexOptions.Singleline);

            result = WebUtility.HtmlDecode(result);

            if (result == null)
                return "";

            result = result.Replace('\u00A0', ' ');

            return result.Trim();
        }

        /// <summary>
        /// Treats VA as a zenith angle in gon, where 100 gon is horizontal. Math.Abs keeps the
        /// result positive past 200 gon; for example, VA 300 gon gives sin(1.5π) = -1, and the
        /// distance still equals SD.
        /// </summary>
        private double CalculateHorizontalDistanceFromSlopeAndVertical(double slopeDistance, double verticalAngleGon)
        {
            return Math.Abs(slopeDistance * Math.Sin(verticalAngleGon * Math.PI / 200.0));
        }

        /// <summary>
        /// Uses the first th "Date" cell found anywhere in the document.
        /// </summary>
        private bool TryParseDateFromHtml(string html, out DateTime date)
        {
            date = DateTime.MinValue;

            Match dateMatch = Regex.Match(
                html,
                @"<th[^>]*>\s*Date\s*</th>\s*<td[^>]*>(?<date>.*?)</td>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!dateMatch.Success)
                return false;

            string text = CleanCellText(dateMatch.Groups["date"].Value);

            return TryParseDate(text, out date);
        }

        /// <summary>
        /// Looks for day, month and year groups of 1–2, 1–2 and 2–4 digits joined by dots anywhere
        /// in the name. It rejoins them with dots so TryParseDate can read them day-first.
        /// </summary>
        private bool TryParseDateFromFileName(string filePath, out DateTime date)
        {
            date = DateTime.MinValue;

            string fileName = Path.GetFileNameWithoutExtension(filePath);

            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            Match match = Regex.Match(fileName, @"(?<d>\d{1,2})\.(?<m>\d{1,2})\.(?<y>\d{2,4})");

            if (!match.Success)
                return false;

            string dateText =
                match.Groups["d"].Value + "." +
                match.Groups["m"].Value + "." +
                match.Groups["y"].Value;

            return TryParseDate(dateText, out date);
        }

        private bool TryParseDate(string text, out DateTime date)
        {
            date = DateTime.MinValue;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();

            // The exact formats are tried first, with the day always before the month, including
            // in the slash forms.
            string[] formats =
            {
                "dd.MM.yyyy",
                "dd.MM.yy",
                "d.M.yyyy",
                "d.M.yy",
                "yyyy-MM-dd",
                "dd/MM/yyyy",
                "dd/MM/yy",
                "d/M/yyyy",
                "d/M/yy"
            };

            CultureInfo tr = new CultureInfo("tr-TR");

            if (DateTime.TryParseExact(text, formats, tr, DateTimeStyles.None, out date))
                return true;

            // The free-form fallback also uses tr-TR and so reads day before month.
            if (DateTime.TryParse(text, tr, DateTimeStyles.None, out date))
                return true;

            return false;
        }

        /// <summary>
        /// Tries three passes and stops at the first that succeeds. When none succeeds, it returns
        /// false and value is left at 0.
        /// </summary>
        private bool TryParseDouble(string text, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();

            CultureInfo invariant = CultureInfo.InvariantCulture;
            CultureInfo tr = new CultureInfo("tr-TR");

            // The invariant culture is tried first, so "1.5" reads as 1.5. Because
            // NumberStyles.Float allows no thousands separators, a comma value such as "1,5" is
            // not accepted here and falls through to the tr-TR pass, which reads it as 1.5.
            if (double.TryParse(text, NumberStyles.Float, invariant, out value))
                return true;

            // Under tr-TR with NumberStyles.Any, "." is the group separator and "," the decimal
            // mark, so "1.234,5" reads as 1234.5.
            if (double.TryParse(text, NumberStyles.Any, tr, out value))
                return true;

            // The last pass swaps commas for dots and retries with the invariant culture.
            string normalized = text.Replace(",", ".");

            if (double.TryParse(normalized, NumberStyles.Any, invariant, out value))
                return true;

            return false;
        }

        /// <summary>
        /// Reads the file as UTF-8. The second attempt, with Encoding.Default, runs only when the
        /// first throws. When both throw, "" is returned, and ReadFile reports that as unreadable
        /// HTML.
        /// </summary>
        private string ReadHtmlText(string filePath)
        {
            try
            {
                return File.ReadAllText(filePath, Encoding.UTF8);
            }
            catch
            {
                try
                {
                    return File.ReadAllText(filePath, Encoding.Default);
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// A linear, case-insensitive scan keeps the first spelling of a station name and skips
        /// later duplicates.
        /// </summary>
        private void AddStationName(RasatTrimbleHtmlReadResult result, string stationName)
        {
            if (result == null || result.StationNames == null || string.IsNullOrWhiteSpace(stationName))
                return;

            foreach (string existing in result.StationNames)
            {
                if (string.Equals(existing, stationName, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            result.StationNames.Add(stationName);
        }
    }
}
