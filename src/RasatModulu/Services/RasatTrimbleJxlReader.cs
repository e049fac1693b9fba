/*
 * Reads a Trimble JobXML (JXL) file into round rows and station metadata. ReadFile loads the XML,
 * checks the JOBFile root and FieldBook, and builds lookup tables of stations, backsights, targets
 * and atmospheres keyed by record ID. It then fills station setups, grid coordinates, Face1/Face2
 * observation rows and target-height summaries from those tables. Round rows are built by walking
 * FieldBook elements in document order, because round start and end records decide which set each
 * observation belongs to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Services
{
    /// <summary>
    /// Holds no state between calls; every lookup table is built fresh inside ReadFile.
    /// </summary>
    public class RasatTrimbleJxlReader
    {
        /// <summary>
        /// Errors for a blank path, missing file, bad XML, wrong root or missing FieldBook are
        /// recorded and returned at once without throwing.
        /// </summary>
        public RasatTrimbleJxlReadResult ReadFile(string filePath)
        {
            RasatTrimbleJxlReadResult result = new RasatTrimbleJxlReadResult();
            result.ActualSourceFilePath = filePath ?? "";

            if (string.IsNullOrWhiteSpace(filePath))
            {
                result.Errors.Add("JXL dosya yolu boş.");
                return result;
            }

            if (!File.Exists(filePath))
            {
                result.Errors.Add("JXL dosyası bulunamadı: " + filePath);
                return result;
            }

            XDocument doc;
            try
            {
                // Whitespace is preserved on load, but every child and attribute read trims its
                // value, so padding does not reach parsed numbers or names.
                doc = XDocument.Load(filePath, LoadOptions.PreserveWhitespace);
            }
            catch (Exception ex)
            {
                result.Errors.Add("JXL XML okunamadı: " + ex.Message);
                return result;
            }

            XElement root = doc.Root;
            // The root name is compared case-insensitively and by local name only, so a namespaced
            // JOBFile root also passes.
            if (root == null || !NameEquals(root, "JOBFile"))
            {
                result.Errors.Add("Dosya Trimble JobXML JOBFile kökü içermiyor.");
                return result;
            }

            result.JobName = AttributeValue(root, "jobName");
            result.JobXmlVersion = AttributeValue(root, "version");
            result.Product = AttributeValue(root, "product");
            result.ProductVersion = AttributeValue(root, "productVersion");

            // Only direct children of the root are searched, and the first FieldBook is used.
            XElement fieldBook = root.Elements().FirstOrDefault(x => NameEquals(x, "FieldBook"));
            if (fieldBook == null)
            {
                result.Errors.Add("JXL içinde FieldBook bulunamadı.");
                return result;
            }

            ReadDate(root, result.CommonInfo);

            // These tables must be built before the passes below, which resolve StationID,
            // TargetID and AtmosphereID references through them.
            Dictionary<string, StationInfo> stations = ReadStations(fieldBook);
            Dictionary<string, BackBearingInfo> backBearings = ReadBackBearings(fieldBook);
            Dictionary<string, TargetInfo> targets = ReadTargets(fieldBook);
            Dictionary<string, AtmosphereInfo> atmospheres = ReadAtmospheres(fieldBook);

            // These passes write into CommonInfo; ReadRoundRows adds its warnings to
            // result.Warnings before they are copied across below.
            BuildStationSetupMetadata(filePath, stations, backBearings, atmospheres, result.CommonInfo);
            ReadCoordinateSnapshots(fieldBook, result.CommonInfo);
            ReadRoundRows(fieldBook, stations, targets, result);
            BuildTargetHeightMetadata(fieldBook, stations, targets, result.CommonInfo);

            // Warnings and errors are copied into CommonInfo only on this path, so an error that
            // returned early stays only in result.Errors.
            if (result.RoundRows.Count == 0) result.Warnings.Add("JXL içinde StartRound/EndRound arasında iki dürbünlü Circle ölçüsü bulunamadı.");
            if (result.CommonInfo != null)
            {
                if (result.CommonInfo.Warnings == null) result.CommonInfo.Warnings = new List<string>();
                if (result.CommonInfo.Errors == null) result.CommonInfo.Errors = new List<string>();
                foreach (string warning in result.Warnings) result.CommonInfo.Warnings.Add(warning);
                foreach (string error in result.Errors) result.CommonInfo.Errors.Add(error);
            }

            return result;
        }

        /// <summary>
        /// Setup numbers count StationRecords that have an ID, in document order, starting at 1; a
        /// repeated ID replaces the earlier entry with the newer, higher setup number.
        /// </summary>
        private Dictionary<string, StationInfo> ReadStations(XElement fieldBook)
        {
            Dictionary<string, StationInfo> output = new Dictionary<string, StationInfo>(StringComparer.OrdinalIgnoreCase);
            int setupNo = 0;

            foreach (XElement stationRecord in fieldBook.Elements().Where(x => NameEquals(x, "StationRecord")))
            {
                string id = AttributeValue(stationRecord, "ID");
                if (string.IsNullOrWhiteSpace(id)) continue;

                setupNo++;
                StationInfo item = new StationInfo();
                item.Id = id;
                item.SetupNo = setupNo;
                item.Name = ChildValue(stationRecord, "StationName");
                item.InstrumentHeight = ParseNullable(ChildValue(stationRecord, "TheodoliteHeight"));
                item.AtmosphereId = ChildValue(stationRecord, "AtmosphereID");
                output[id] = item;
            }

            return output;
        }

        /// <summary>
        /// Only the first BackBearingRecord for each station record ID is kept; later ones are
        /// skipped.
        /// </summary>
        private Dictionary<string, BackBearingInfo> ReadBackBearings(XElement fieldBook)
        {
            Dictionary<string, BackBearingInfo> output = new Dictionary<string, BackBearingInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (XElement item in fieldBook.Elements().Where(x => NameEquals(x, "BackBearingRecord")))
            {
                string stationRecordId = ChildValue(item, "StationRecordID");
                if (string.IsNullOrWhiteSpace(stationRecordId) || output.ContainsKey(stationRecordId)) continue;

                BackBearingInfo info = new BackBearingInfo();
                info.StationRecordId = stationRecordId;
                info.Station = ChildValue(item, "Station");
                info.BackSight = ChildValue(item, "BackSight");
                output.Add(stationRecordId, info);
            }

            return output;
        }

        /// <summary>
        /// A later TargetRecord with the same ID replaces the earlier one; unparseable numbers
        /// become null.
        /// </summary>
        private Dictionary<string, TargetInfo> ReadTargets(XElement fieldBook)
        {
            Dictionary<string, TargetInfo> output = new Dictionary<string, TargetInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (XElement item in fieldBook.Elements().Where(x => NameEquals(x, "TargetRecord")))
            {
                string id = AttributeValue(item, "ID");
                if (string.IsNullOrWhiteSpace(id)) continue;

                TargetInfo info = new TargetInfo();
                info.PrismConstant = ParseNullable(ChildValue(item, "PrismConstant"));
                info.Height = ParseNullable(ChildValue(item, "TargetHeight"));
                output[id] = info;
            }

            return output;
        }

        /// <summary>
        /// Same last-wins rule as targets; pressure and temperature stay null when absent or
        /// unparseable.
        /// </summary>
        private Dictionary<string, AtmosphereInfo> ReadAtmospheres(XElement fieldBook)
        {
            Dictionary<string, AtmosphereInfo> output = new Dictionary<string, AtmosphereInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (XElement item in fieldBook.Elements().Where(x => NameEquals(x, "AtmosphereRecord")))
            {
                string id = AttributeValue(item, "ID");
                if (string.IsNullOrWhiteSpace(id)) continue;

                AtmosphereInfo info = new AtmosphereInfo();
                info.Pressure = ParseNullable(ChildValue(item, "Pressure"));
                info.Temperature = ParseNullable(ChildValue(item, "Temperature"));
                output[id] = info;
            }

            return output;
        }

        /// <summary>
        /// Creates one setup entry per station, in setup-number order, combining its backsight and
        /// atmosphere by ID; missing links leave those fields empty or null.
        /// </summary>
        private void BuildStationSetupMetadata(
            string filePath,
            Dictionary<string, StationInfo> stations,
            Dictionary<string, BackBearingInfo> backBearings,
            Dictionary<string, AtmosphereInfo> atmospheres,
            RasatTrimbleHtmlReadResult info)
        {
            if (info == null) return;

            foreach (StationInfo station in stations.Values.OrderBy(x => x.SetupNo))
            {
                BackBearingInfo back = null;
                backBearings.TryGetValue(station.Id, out back);

                AtmosphereInfo atmosphere = null;
                if (!string.IsNullOrWhiteSpace(station.AtmosphereId)) atmospheres.TryGetValue(station.AtmosphereId, out atmosphere);

                RasatTrimbleStationSetup setup = new RasatTrimbleStationSetup();
                setup.OrderNo = station.SetupNo;
                setup.StationName = Safe(station.Name);
                setup.InstrumentHeight = station.InstrumentHeight;
                setup.BacksightPointName = back == null ? "" : Safe(back.BackSight);
                setup.Temperature = atmosphere == null ? null : atmosphere.Temperature;
                setup.Pressure = atmosphere == null ? null : atmosphere.Pressure;
                // Only the file name is stored, not the full path.
                setup.SourceFileName = Path.GetFileName(filePath);
                info.StationSetups.Add(setup);

                // Station names are collected once each, case-insensitively, in setup order.
                if (!string.IsNullOrWhiteSpace(setup.StationName) && !info.StationNames.Contains(setup.StationName, StringComparer.OrdinalIgnoreCase))
                {
                    info.StationNames.Add(setup.StationName);
                }
            }
        }

        /// <summary>
        /// Keeps grid coordinates of non-deleted points that are not angle observations, using only
        /// the first record per name; a point counts if any one of north, east or elevation parses.
        /// </summary>
        private void ReadCoordinateSnapshots(XElement fieldBook, RasatTrimbleHtmlReadResult info)
        {
            if (info == null) return;

            // Numbering continues after any coordinates already present instead of restarting at
            // 1.
            int orderNo = info.Coordinates.Count + 1;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (XElement point in fieldBook.Elements().Where(x => NameEquals(x, "PointRecord")))
            {
                if (IsDeletedPoint(point)) continue;
                // Records with a Circle are observations and are left to ReadRoundRows.
                if (point.Elements().Any(x => NameEquals(x, "Circle"))) continue;

                XElement grid = point.Elements().FirstOrDefault(x => NameEquals(x, "Grid"));
                if (grid == null) continue;

                string pointName = ChildValue(point, "Name");
                if (string.IsNullOrWhiteSpace(pointName)) continue;

                double? northing = ParseNullable(ChildValue(grid, "North"));
                double? easting = ParseNullable(ChildValue(grid, "East"));
                double? elevation = ParseNullable(ChildValue(grid, "Elevation"));
                if (!northing.HasValue && !easting.HasValue && !elevation.HasValue) continue;

                string key = pointName.Trim();
                // Names are trimmed and compared case-insensitively, so "P1" and "p1 " count as
                // one point and the first occurrence wins.
                if (seen.Contains(key)) continue;
                seen.Add(key);

                RasatTrimbleCoordinateSnapshot snapshot = new RasatTrimbleCoordinateSnapshot();
                snapshot.OrderNo = orderNo++;
                snapshot.PointName = pointName.Trim();
                snapshot.ReportedEasting = easting;
                snapshot.ReportedNorthing = northing;
                snapshot.Elevation = elevation;
                snapshot.SourceKind = "JXL PointRecord";
                snapshot.StationName = "";
                info.Coordinates.Add(snapshot);
            }
        }

        /// <summary>
        /// Walks FieldBook children in document order as a small state machine: StationRecord sets
        /// the current setup, StartRoundRecord opens a set number for it, and EndRoundRecord closes
        /// that set. Each non-deleted Circle observation inside an open set is merged into one row
        /// per setup, set, station and target, filling the Face1 or Face2 side.
        /// </summary>
        private void ReadRoundRows(
            XElement fieldBook,
            Dictionary<string, StationInfo> stations,
            Dictionary<string, TargetInfo> targets,
            RasatTrimbleJxlReadResult result)
        {
            // Per setup number: the added set offset, the last round number seen, and the
            // currently open set number; a setup with no entry in the last table has no open set.
            Dictionary<int, int> roundOffsets = new Dictionary<int, int>();
            Dictionary<int, int> lastRoundByStation = new Dictionary<int, int>();
            Dictionary<int, int> setByStation = new Dictionary<int, int>();
            Dictionary<string, RasatTrimbleJxlRoundRow> byKey = new Dictionary<string, RasatTrimbleJxlRoundRow>(StringComparer.OrdinalIgnoreCase);

            int currentSetupNo = 0;
            int orderNo = 0;
            int deletedEdmCount = 0;
            int duplicateFaceCount = 0;

            foreach (XElement element in fieldBook.Elements())
            {
                if (NameEquals(element, "StationRecord"))
                {
                    string stationId = AttributeValue(element, "ID");
                    StationInfo station;
                    // An unknown station ID leaves the current setup unchanged.
                    if (stations.TryGetValue(stationId, out station)) currentSetupNo = station.SetupNo;
                    continue;
                }

                if (NameEquals(element, "StartRoundRecord"))
                {
                    // A missing or unparseable Round is treated as round 1; a round starting
                    // before any known StationRecord is ignored.
                    int round = ParseInt(ChildValue(element, "Round"), 1);
                    if (currentSetupNo <= 0) continue;

                    int previousLast = 0;
                    lastRoundByStation.TryGetValue(currentSetupNo, out previousLast);

                    int offset = 0;
                    roundOffsets.TryGetValue(currentSetupNo, out offset);

                    // When Round restarts at 1 on the same station, the previous round
                    // count is carried over so set numbers stay continuous.
                    if (round == 1 && previousLast >= 1) offset += previousLast;
                    // Example: rounds 1, 2 then 1, 2 on one setup become sets 1, 2, 3, 4, because
                    // the restart adds the previous last round (2) to the offset; a third restart
                    // would begin at set 5.
                    roundOffsets[currentSetupNo] = offset;

                    lastRoundByStation[currentSetupNo] = round;
                    setByStation[currentSetupNo] = offset + round;
                    continue;
                }

                if (NameEquals(element, "EndRoundRecord"))
                {
                    // Readings after the round ends on this setup no longer belong to a set.
                    setByStation.Remove(currentSetupNo);
                    // Only the setup of the most recent StationRecord is closed, which need not be
                    // the setup referenced by the observations' StationID.
                    continue;
                }

                if (!NameEquals(element, "PointRecord")) continue;
                if (IsDeletedPoint(element))
                {
                    // Deleted observations are only counted for the warning below; their readings
                    // never reach a row.
                    if (element.Elements().Any(x => NameEquals(x, "Circle"))) deletedEdmCount++;
                    continue;
                }

                XElement circle = element.Elements().FirstOrDefault(x => NameEquals(x, "Circle"));
                if (circle == null) continue;

                // The set is looked up through the observation's own StationID, not the current
                // setup, so an observation whose station has no open round is skipped.
                string stationRecordId = ChildValue(element, "StationID");
                StationInfo currentStation;
                if (string.IsNullOrWhiteSpace(stationRecordId) || !stations.TryGetValue(stationRecordId, out currentStation)) continue;

                int setNo = 0;
                setByStation.TryGetValue(currentStation.SetupNo, out setNo);
                if (setNo <= 0) continue;

                string targetName = ChildValue(element, "Name");
                if (string.IsNullOrWhiteSpace(targetName)) continue;

                // Names are upper-cased in the key, so "T1" and "t1" in the same setup and set
                // share one row, while the row keeps the first spelling seen.
                string key = currentStation.SetupNo.ToString(CultureInfo.InvariantCulture) + "|" +
                             setNo.ToString(CultureInfo.InvariantCulture) + "|" +
                             Safe(currentStation.Name).Trim().ToUpperInvariant() + "|" +
                             targetName.Trim().ToUpperInvariant();

                RasatTrimbleJxlRoundRow row;
                // Rows get increasing OrderNo values in first-seen order, and both faces of a
                // target then land in the same row.
                if (!byKey.TryGetValue(key, out row))
                {
                    row = new RasatTrimbleJxlRoundRow();
                    row.OrderNo = ++orderNo;
                    row.SetupNo = currentStation.SetupNo;
                    row.SetNo = setNo;
                    row.Station = Safe(currentStation.Name).Trim();
                    row.Target = targetName.Trim();
                    byKey.Add(key, row);
                    result.RoundRows.Add(row);
                }

                double? horizontalGon = ParseNullable(ChildValue(circle, "HorizontalCircle"));
                double? verticalGon = ParseNullable(ChildValue(circle, "VerticalCircle"));
                double? distance = ParseNullable(ChildValue(circle, "EDMDistance"));
                string face = ChildValue(circle, "Face");

                // Multiplying by 10/9 maps a 360-unit circle onto 400 gon, e.g. 90 becomes 100,
                // and the horizontal value is then wrapped into 0 to 400; the vertical value gets
                // the same scale without wrapping.
                double? ha = horizontalGon.HasValue ? (double?)NormalizeGon(horizontalGon.Value * 10.0d / 9.0d) : null;
                double? vaCorrected = verticalGon.HasValue ? (double?)(verticalGon.Value * 10.0d / 9.0d) : null;

                double prism = 0.0d;
                string targetId = ChildValue(element, "TargetID");
                if (!string.IsNullOrWhiteSpace(targetId))
                {
                    TargetInfo target;
                    if (targets.TryGetValue(targetId, out target))
                    {
                        // A missing, unknown or valueless target leaves the prism constant at 0.
                        if (target.PrismConstant.HasValue) prism = target.PrismConstant.Value;
                    }
                }

                // The prism constant is added to the distance, e.g. 125.4321 with a constant of
                // -0.0175 gives 125.4146.
                double? finalEdm = distance.HasValue ? (double?)(distance.Value + prism) : null;

                // Any face text other than "Face2", including a blank one, is stored as Face1.
                bool isFace2 = string.Equals(face, "Face2", StringComparison.OrdinalIgnoreCase);

                if (isFace2)
                {
                    // A second reading for a face that already has a value is counted and then
                    // overwrites it, so the last active reading in document order is kept.
                    if (!string.IsNullOrWhiteSpace(row.HAFace2) || !string.IsNullOrWhiteSpace(row.VAFace2) || !string.IsNullOrWhiteSpace(row.DistanceFace2))
                    {
                        duplicateFaceCount++;
                    }

                    row.HAFace2 = Format(ha, 5);
                    row.VAFace2 = Format(vaCorrected, 5);
                    row.DistanceFace2 = Format(finalEdm, 4);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(row.HAFace1) || !string.IsNullOrWhiteSpace(row.VAFace1) || !string.IsNullOrWhiteSpace(row.DistanceFace1))
                    {
                        duplicateFaceCount++;
                    }

                    row.HAFace1 = Format(ha, 5);
                    row.VAFace1 = Format(vaCorrected, 5);
                    row.DistanceFace1 = Format(finalEdm, 4);
                }
            }

            result.RoundRows = result.RoundRows.OrderBy(x => x.OrderNo).ToList();

            // A row counts as incomplete if any of its six face values is blank.
            int incompleteCount = result.RoundRows.Count(x => string.IsNullOrWhiteSpace(x.HAFace1) ||
                                                              string.IsNullOrWhiteSpace(x.HAFace2) ||
                                                              string.IsNullOrWhiteSpace(x.VAFace1) ||
                                                              string.IsNullOrWhiteSpace(x.VAFace2) ||
                                                              string.IsNullOrWhiteSpace(x.DistanceFace1) ||
                                                              string.IsNullOrWhiteSpace(x.DistanceFace2));

            if (deletedEdmCount > 0) result.Warnings.Add("JXL içinde Deleted=true olan " + deletedEdmCount.ToString() + " Circle ölçüsü import dışında bırakıldı.");
            if (duplicateFaceCount > 0) result.Warnings.Add("JXL içinde aynı set/hedef/face için " + duplicateFaceCount.ToString() + " tekrar kayıt görüldü; son aktif okuma kullanıldı.");
            if (incompleteCount > 0) result.Warnings.Add("JXL içinde " + incompleteCount.ToString() + " set/hedef satırında Face1/Face2 veya mesafe bileşenlerinden biri eksik. Preview ekranında bu satırlar otomatik pasif gelir.");
        }

        /// <summary>
        /// Groups non-deleted observations by setup, station and target across all sets, and
        /// summarizes the target heights taken from each observation's target record.
        /// </summary>
        private void BuildTargetHeightMetadata(
            XElement fieldBook,
            Dictionary<string, StationInfo> stations,
            Dictionary<string, TargetInfo> targets,
            RasatTrimbleHtmlReadResult info)
        {
            if (info == null) return;

            Dictionary<string, HeightAccumulator> byKey = new Dictionary<string, HeightAccumulator>(StringComparer.OrdinalIgnoreCase);

            // Rounds are not consulted, so observations outside any StartRound/EndRound still
            // contribute heights.
            foreach (XElement point in fieldBook.Elements().Where(x => NameEquals(x, "PointRecord")))
            {
                if (IsDeletedPoint(point)) continue;
                if (!point.Elements().Any(x => NameEquals(x, "Circle"))) continue;

                string stationId = ChildValue(point, "StationID");
                StationInfo station;
                if (string.IsNullOrWhiteSpace(stationId) || !stations.TryGetValue(stationId, out station)) continue;

                string targetName = ChildValue(point, "Name");
                string targetId = ChildValue(point, "TargetID");
                TargetInfo target;
                if (string.IsNullOrWhiteSpace(targetName) || string.IsNullOrWhiteSpace(targetId) || !targets.TryGetValue(targetId, out target) || !target.Height.HasValue) continue;

                // No set number is in the key, so every set of one target on one setup shares a
                // summary; e.g. heights 1.5, 1.6 and 1.5 give average 1.5333, minimum 1.5, maximum
                // 1.6 and count 3.
                string key = station.SetupNo.ToString(CultureInfo.InvariantCulture) + "|" +
                             Safe(station.Name).Trim().ToUpperInvariant() + "|" +
                             targetName.Trim().ToUpperInvariant();

                HeightAccumulator item;
                if (!byKey.TryGetValue(key, out item))
                {
                    item = new HeightAccumulator();
                    item.SetupNo = station.SetupNo;
                    item.Station = Safe(station.Name).Trim();
                    item.Target = targetName.Trim();
                    byKey.Add(key, item);
                }

                item.Values.Add(target.Height.Value);
            }

            int order = 1;
            // Summaries are numbered from 1 after sorting by setup, station and target, not in
            // first-seen order.
            foreach (HeightAccumulator acc in byKey.Values.OrderBy(x => x.SetupNo).ThenBy(x => x.Station).ThenBy(x => x.Target))
            {
                if (acc.Values.Count == 0) continue;

                RasatTrimbleTargetHeight height = new RasatTrimbleTargetHeight();
                height.OrderNo = order++;
                height.SetupNo = acc.SetupNo;
                height.StationName = acc.Station;
                height.TargetName = acc.Target;
                height.AverageTargetHeight = acc.Values.Average();
                height.MinimumTargetHeight = acc.Values.Min();
                height.MaximumTargetHeight = acc.Values.Max();
                height.ObservationCount = acc.Values.Count;
                info.TargetHeights.Add(height);
            }
        }

        /// <summary>
        /// Only the date part of the root TimeStamp is kept; if neither parse succeeds, Date is
        /// left unchanged.
        /// </summary>
        private void ReadDate(XElement root, RasatTrimbleHtmlReadResult info)
        {
            if (info == null) return;

            string value = AttributeValue(root, "TimeStamp");
            DateTime parsedDateTime;
            // Invariant culture is tried first, then the current culture.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out parsedDateTime) ||
                DateTime.TryParse(value, out parsedDateTime))
            {
                info.Date = parsedDateTime.Date;
            }
        }

        /// <summary>
        /// Only text that bool.TryParse accepts as true marks a record deleted, so "true" and
        /// "True" count but "1" does not.
        /// </summary>
        private static bool IsDeletedPoint(XElement element)
        {
            string deleted = ChildValue(element, "Deleted");
            bool value;
            return bool.TryParse(deleted, out value) && value;
        }

        /// <summary>
        /// Wraps any value into 0 to 400, e.g. -10 becomes 390 because the C# remainder keeps the
        /// sign.
        /// </summary>
        private static double NormalizeGon(double value)
        {
            double result = value % 400.0d;
            if (result < 0.0d) result += 400.0d;
            // Results within 1e-10 of 0 or 400 are set to exactly 0 so the full circle is never
            // reported as 400.
            if (Math.Abs(result - 400.0d) < 1e-10 || Math.Abs(result) < 1e-10) result = 0.0d;
            return result;
        }

        private sealed class StationInfo
        {
            public string Id;
            public int SetupNo;
            public string Name;
            public double? InstrumentHeight;
            public string AtmosphereId;
        }

        private sealed class BackBearingInfo
        {
            public string StationRecordId;
            public string Station;
            public string BackSight;
        }

        private sealed class TargetInfo
        {
            public double? PrismConstant;
            public double? Height;
        }

        private sealed class AtmosphereInfo
        {
            public double? Pressure;
            public double? Temperature;
        }

        /// <summary>
        /// Collects every height observed for one setup, station and target before the summary is
        /// built.
        /// </summary>
        private sealed class HeightAccumulator
        {
            public int SetupNo;
            public string Station;
            public string Target;
            public List<double> Values = new List<double>();
        }

        /// <summary>
        /// Compares local names case-insensitively and ignores namespaces; a null element gives
        /// false.
        /// </summary>
        private static bool NameEquals(XElement element, string localName)
        {
            return element != null && string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed text of the first matching direct child, or an empty string when
        /// there is none.
        /// </summary>
        private static string ChildValue(XElement element, string localName)
        {
            if (element == null) return "";
            XElement child = element.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase));
            return child == null ? "" : Safe(child.Value).Trim();
        }

        private static string AttributeValue(XElement element, string localName)
        {
            if (element == null) return "";
            XAttribute attr = element.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase));
            return attr == null ? "" : Safe(attr.Value).Trim();
        }

        /// <summary>
        /// Invariant culture is tried before the current culture, so "1.25" always parses, and
        /// "1,25" can parse as 1.25 in a culture whose decimal separator is a comma.
        /// </summary>
        private static double? ParseNullable(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            double value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return value;
            return null;
        }

        private static int ParseInt(string text, int fallback)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Uses invariant culture with a fixed number of decimals, e.g. 100 with 5 decimals becomes
        /// "100.00000"; null becomes an empty string.
        /// </summary>
        private static string Format(double? value, int decimals)
        {
            if (!value.HasValue) return "";
            return value.Value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        private static string Safe(string text)
        {
            return text == null ? "" : text;
        }
    }
}
