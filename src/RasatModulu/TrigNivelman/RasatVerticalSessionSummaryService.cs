/*
 * Turns import audit rows into one vertical observation summary per session, with means, spreads,
 * an observation type and validation messages. BuildSessionSummaries asks BuildRawObservations for
 * flat RawVerticalObservation records. BuildRawObservations picks one of three row parsers for
 * each audit from its type text. The records are grouped by a key made of audit, period, setup
 * number, normalized DN and BN, and SourceKind. Each group is averaged, typed, checked against
 * TrigNivelmanToleranceSettings and returned in a sorted list. Every helper is stateless, so the
 * only state is the loop-local setup tracking inside the row parsers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using _valmeTia.RasatModulu.Models;
namespace _valmeTia.RasatModulu.TrigNivelman
{
    public sealed class RasatVerticalSessionSummaryService
    {
        /// <summary>
        /// A null database or null ImportAudits gives an empty list, and null settings fall back to
        /// CreateDefault. Set ids of zero or below are dropped, and an empty id set means every
        /// audit is used.
        /// </summary>
        public List<RasatVerticalSessionSummary> BuildSessionSummaries(RasatDatabase database, IEnumerable<int> sourceSetIds, TrigNivelmanToleranceSettings settings)
        {
            var result = new List<RasatVerticalSessionSummary>();
            if (database == null || database.ImportAudits == null) return result;
            if (settings == null) settings = TrigNivelmanToleranceSettings.CreateDefault();
            var setIds = sourceSetIds == null ? new HashSet<int>() : new HashSet<int>(sourceSetIds.Where(x => x > 0));
            var raw = BuildRawObservations(database, setIds);
            // Rows with a blank DN or BN never form a session. Point names in the key are trimmed
            // and upper-cased, so "p1 " and "P1" land in the same group.
            var groups = raw.Where(x => !string.IsNullOrWhiteSpace(x.DN) && !string.IsNullOrWhiteSpace(x.BN)).GroupBy(x => MakeSessionKey(x));
            foreach (var group in groups)
            {
                // Header fields such as date, setup and source come from the reading with the
                // lowest OrderNo in the group.
                var first = group.OrderBy(x => x.OrderNo).First();
                // Angles are normalized again here. This leaves values already in the 0–200 range
                // unchanged, so it is harmless for the parsers that normalized them earlier.
                var angles = group.Where(x => x.ZenithGon.HasValue).Select(x => NormalizeZenithGon(x.ZenithGon.Value)).ToList();
                var horizontal = group.Where(x => x.HorizontalDistance.HasValue).Select(x => x.HorizontalDistance.Value).ToList();
                var slope = group.Where(x => x.SlopeDistance.HasValue).Select(x => x.SlopeDistance.Value).ToList();
                var inst = group.Where(x => x.InstrumentHeight.HasValue).Select(x => x.InstrumentHeight.Value).ToList();
                var target = group.Where(x => x.TargetHeight.HasValue).Select(x => x.TargetHeight.Value).ToList();
                var dh = group.Where(x => x.DirectHeightDifference.HasValue).Select(x => x.DirectHeightDifference.Value).ToList();
                var summary = new RasatVerticalSessionSummary();
                summary.AuditId = first.AuditId;
                summary.SetId = first.SetId;
                summary.PeriodId = first.PeriodId;
                summary.SetupNo = first.SetupNo;
                summary.Date = first.Date;
                summary.FromPoint = first.DN;
                summary.ToPoint = first.BN;
                summary.SourceKind = first.SourceKind;
                summary.SourceFile = first.SourceFile;
                summary.ActiveReadingCount = group.Count();
                summary.ActiveAngleCount = angles.Count;
                // Horizontal distances are preferred, and slope distances count only when no
                // horizontal value exists in the group. The spread below follows the same rule.
                summary.ActiveDistanceCount = horizontal.Count > 0 ? horizontal.Count : slope.Count;
                summary.ActiveHeightDifferenceCount = dh.Count;
                summary.MeanZenithAngleGon = AverageNullable(angles);
                summary.MeanHorizontalDistance = AverageNullable(horizontal);
                summary.MeanSlopeDistance = AverageNullable(slope);
                summary.MeanInstrumentHeight = AverageNullable(inst);
                summary.MeanTargetHeight = AverageNullable(target);
                summary.MeanDirectHeightDifference = AverageNullable(dh);
                summary.VerticalAngleSpreadGon = SpreadNullable(angles);
                summary.DistanceSpreadMeters = SpreadNullable(horizontal.Count > 0 ? horizontal : slope);
                summary.InstrumentHeightSpreadMeters = SpreadNullable(inst);
                summary.TargetHeightSpreadMeters = SpreadNullable(target);
                // A direct height difference takes precedence over angles. A group holding both
                // three height differences and three angles is typed DirectHeightDifference and
                // validated that way.
                if (dh.Count > 0)
                {
                    summary.ObservationType = VerticalObservationType.DirectHeightDifference;
                }
				else if (angles.Count > 0)
                {
                    summary.ObservationType = VerticalObservationType.ZenithAngle;
                }
                else
                {
                    summary.ObservationType = VerticalObservationType.Unknown;
                }
                // ValidateSummary writes IsValid and ValidationMessage onto the summary in place
                // before it is added.
                ValidateSummary(summary, settings);
                result.Add(summary);
            }
            // Output order is date, period, setup number, then the from and to point names.
            return result.OrderBy(x => x.Date).ThenBy(x => x.PeriodId).ThenBy(x => x.SetupNo).ThenBy(x => x.FromPoint).ThenBy(x => x.ToPoint).ToList();
        }

        /// <summary>
        /// Null audits are skipped, and audits are walked by PeriodId then Id so the readings come
        /// out in a stable order. A missing period gives DateTime.MinValue as the date. The checks
        /// run in order, YDE, then YMK, then the station/target parser, so type text containing
        /// both markers goes to YDE. An audit matching none of them adds nothing.
        /// </summary>
        private List<RawVerticalObservation> BuildRawObservations(RasatDatabase database, HashSet<int> setIds)
        {
            var result = new List<RawVerticalObservation>();
            IEnumerable<RasatImportAudit> audits = database.ImportAudits.Where(x => x != null);
            if (setIds != null && setIds.Count > 0) audits = audits.Where(x => setIds.Contains(x.SetId));
            foreach (var audit in audits.OrderBy(x => x.PeriodId).ThenBy(x => x.Id))
            {
                var period = database.Periods == null ? null : database.Periods.FirstOrDefault(x => x.Id == audit.PeriodId);
                var date = period == null ? DateTime.MinValue : period.Date;
                if (IsLeicaYde(audit))
                {
                    AppendLeicaYde(audit, date, result);
                }
                else if (IsLeicaYmk(audit))
                {
                    AppendLeicaYmk(audit, date, result);
                }
                else if (IsTrimble(audit) || HasTrimbleLikeRows(audit))
                {
                    AppendTrimble(audit, date, result);
                }
            }
			return result;
		}

        /// <summary>
        /// Station setups are looked up by normalized station name, and target heights by
        /// station|target pair; when a key repeats, the first entry wins. Each usable row becomes
        /// one reading, and its horizontal distance comes from slope × sin(zenith). A row without a
        /// matching setup or target gets null heights, which later produces ZenithAngle validation
        /// errors.
        /// </summary>
        private void AppendTrimble(RasatImportAudit audit, DateTime date, List<RawVerticalObservation> result)
        {
            if (audit.Rows == null) return;
            var setups = new Dictionary<string, RasatTrimbleStationSetup>(StringComparer.OrdinalIgnoreCase);
            if (audit.TrimbleStationSetups != null)
            {
                foreach (var item in audit.TrimbleStationSetups)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.StationName)) continue;
                    string key = NormalizePointName(item.StationName);
                    if (!setups.ContainsKey(key)) setups.Add(key, item);
                }
            }
            var targets = new Dictionary<string, RasatTrimbleTargetHeight>(StringComparer.OrdinalIgnoreCase);
            if (audit.TrimbleTargetHeights != null)
            {
                foreach (var item in audit.TrimbleTargetHeights)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.StationName) || string.IsNullOrWhiteSpace(item.TargetName)) continue;
                    string key = MakePairKey(item.StationName, item.TargetName);
                    if (!targets.ContainsKey(key)) targets.Add(key, item);
                }
            }
            foreach (var row in audit.Rows.OrderBy(x => x.OrderNo))
            {
                // Deleted rows, rows not marked for use and rows lacking station or target are
                // skipped.
                if (row == null || row.IsDeleted || !row.UseRow) continue;
                string dn = Safe(row.Station);
                string bn = Safe(row.Target);
                if (string.IsNullOrWhiteSpace(dn) || string.IsNullOrWhiteSpace(bn)) continue;
                var zenith = GetTrimbleZenithGon(row);
                var slope = GetTrimbleSlopeDistance(row);
                var horiz = GetHorizontalDistance(slope, zenith);
                RasatTrimbleStationSetup setup = null;
                setups.TryGetValue(NormalizePointName(dn), out setup);
                RasatTrimbleTargetHeight target = null;
                targets.TryGetValue(MakePairKey(dn, bn), out target);
				RawVerticalObservation item = new RawVerticalObservation();
                item.AuditId = audit.Id;
                item.SetId = audit.SetId;
                item.PeriodId = audit.PeriodId;
                // A SetupNo of zero or less is treated as setup 1.
                item.SetupNo = row.SetupNo > 0 ? row.SetupNo : 1;
                item.OrderNo = row.OrderNo;
                item.Date = date;
                item.DN = dn;
                item.BN = bn;
                item.SourceKind = "Trimble";
                item.SourceFile = Safe(audit.FileName);
                item.ZenithGon = zenith;
                item.SlopeDistance = slope;
                item.HorizontalDistance = horiz;
				item.InstrumentHeight = setup == null ? (double?)null : setup.InstrumentHeight;
				item.TargetHeight = target == null ? (double?)null : target.AverageTargetHeight;
                result.Add(item);
            }
        }

        /// <summary>
        /// Rows are read as a sequence. A row whose P2, P3 and P4 are all near zero starts a new
        /// setup: its P1 becomes the station and its P5 the instrument height. Each later row is a
        /// reading from that station to point P1, with P3 as the zenith angle, P4 as the slope
        /// distance and P5 as the target height. A P column counts only when its Use flag is set;
        /// otherwise it is null, and a null in P2–P4 stops a row from being a setup row.
        /// </summary>
        private void AppendLeicaYde(RasatImportAudit audit, DateTime date, List<RawVerticalObservation> result)
        {
            if (audit.Rows == null) return;
            string currentSetup = "";
            double? instrumentHeight = null;
            int setupNo = 0;
            foreach (var row in audit.Rows.OrderBy(x => x.OrderNo))
            {
                if (row == null || row.IsDeleted || !row.UseRow) continue;
                string pointName = Safe(row.LeicaP1);
                if (string.IsNullOrWhiteSpace(pointName)) continue;
                double? p2 = row.UseLeicaP2 ? ParseFirst(row.LeicaP2) : (double?)null;
                double? p3 = row.UseLeicaP3 ? ParseFirst(row.LeicaP3) : (double?)null;
                double? p4 = row.UseLeicaP4 ? ParseFirst(row.LeicaP4) : (double?)null;
                double? p5 = row.UseLeicaP5 ? ParseFirst(row.LeicaP5) : (double?)null;
                if (IsSetupRow(p2, p3, p4))
                {
                    currentSetup = pointName;
                    instrumentHeight = p5;
                    setupNo++;
                    continue;
                }
				// Readings that come before any setup row have no station and are dropped.
				if (string.IsNullOrWhiteSpace(currentSetup)) continue;
				if (p3.HasValue) p3 = NormalizeZenithGon(p3.Value);
				RawVerticalObservation item = new RawVerticalObservation();
				item.AuditId = audit.Id;
				item.SetId = audit.SetId;
				item.PeriodId = audit.PeriodId;
				item.SetupNo = setupNo > 0 ? setupNo : 1;
				item.OrderNo = row.OrderNo;
				item.Date = date;
				item.DN = currentSetup;
				item.BN = pointName;
				item.SourceKind = "LeicaYDE";
				item.SourceFile = Safe(audit.FileName);
				item.ZenithGon = p3;
				item.SlopeDistance = p4;
				// The horizontal distance is derived from slope and zenith. With slope 100 and
				// zenith 90 gon, the angle is 90·π/200 ≈ 1.4137 rad and sin ≈ 0.98769, giving
				// about 98.769.
				item.HorizontalDistance = GetHorizontalDistance(p4, p3);
				item.InstrumentHeight = instrumentHeight;
				item.TargetHeight = p5;
				result.Add(item);
			}
		}

        /// <summary>
        /// Setups are detected the same way as in the YDE parser, but here P3 is read as the
        /// horizontal distance and P4 as the direct height difference. No zenith or slope is set,
        /// so these sessions type as DirectHeightDifference whenever P4 is present.
        /// </summary>
        private void AppendLeicaYmk(RasatImportAudit audit, DateTime date, List<RawVerticalObservation> result)
        {
            if (audit.Rows == null) return;
            string currentSetup = "";
            double? instrumentHeight = null;
            int setupNo = 0;
            foreach (var row in audit.Rows.OrderBy(x => x.OrderNo))
            {
                if (row == null || row.IsDeleted || !row.UseRow) continue;
                string pointName = Safe(row.LeicaP1);
                if (string.IsNullOrWhiteSpace(pointName)) continue;
                double? p2 = row.UseLeicaP2 ? ParseFirst(row.LeicaP2) : (double?)null;
                double? p3 = row.UseLeicaP3 ? ParseFirst(row.LeicaP3) : (double?)null;
                double? p4 = row.UseLeicaP4 ? ParseFirst(row.LeicaP4) : (double?)null;
                double? p5 = row.UseLeicaP5 ? ParseFirst(row.LeicaP5) : (double?)null;
                if (IsSetupRow(p2, p3, p4))
                {
                    currentSetup = pointName;
                    instrumentHeight = p5;
                    setupNo++;
                    continue;
                }
				if (string.IsNullOrWhiteSpace(currentSetup)) continue;
				RawVerticalObservation item = new RawVerticalObservation();
				item.AuditId = audit.Id;
				item.SetId = audit.SetId;
				item.PeriodId = audit.PeriodId;
				item.SetupNo = setupNo > 0 ? setupNo : 1;
				item.OrderNo = row.OrderNo;
				item.Date = date;
				item.DN = currentSetup;
				item.BN = pointName;
				item.SourceKind = "LeicaYMK";
				item.SourceFile = Safe(audit.FileName);
				item.HorizontalDistance = p3;
				item.InstrumentHeight = instrumentHeight;
				item.TargetHeight = p5;
				item.DirectHeightDifference = p4;
				result.Add(item);
			}
		}

        /// <summary>
        /// Errors clear IsValid, while warnings only add text. A session with too few readings, a
        /// missing required mean or an Unknown type is an error. For the ZenithAngle type, all of
        /// angle, horizontal distance, instrument height and target height must be present. The
        /// message lists errors first, then warnings, joined by spaces, and is empty when there are
        /// none.
        /// </summary>
        private static void ValidateSummary(RasatVerticalSessionSummary summary, TrigNivelmanToleranceSettings settings)
        {
            List<string> errors = new List<string>();
            List<string> warnings = new List<string>();
            if (summary.ActiveReadingCount < settings.MinimumActiveReadingCount)
            {
                errors.Add("Aktif okuma sayısı yetersiz.");
            }
            if (summary.ObservationType == VerticalObservationType.DirectHeightDifference)
            {
                if (!summary.MeanDirectHeightDifference.HasValue) errors.Add("Ortalama kot farkı yok.");
            }
            else if (summary.ObservationType == VerticalObservationType.ZenithAngle)
            {
                if (!summary.MeanZenithAngleGon.HasValue) errors.Add("Ortalama düşey açı yok.");
                if (!summary.MeanHorizontalDistance.HasValue) errors.Add("Ortalama yatay mesafe yok.");
                if (!summary.MeanInstrumentHeight.HasValue) errors.Add("Alet yüksekliği yok.");
                if (!summary.MeanTargetHeight.HasValue) errors.Add("Hedef/prizma yüksekliği yok.");
            }
            else
            {
                errors.Add("Düşey gözlem türü belirlenemedi.");
            }
            // Spreads are null for fewer than two values, so a single-reading session never
            // triggers these warnings.
            if (summary.VerticalAngleSpreadGon.HasValue && summary.VerticalAngleSpreadGon.Value > settings.MaxVerticalAngleSpreadGon)
            {
                warnings.Add("Düşey açı yayılımı toleransı aşıyor.");
            }
            if (summary.DistanceSpreadMeters.HasValue && summary.DistanceSpreadMeters.Value > settings.MaxDistanceSpreadMeters)
            {
                warnings.Add("Mesafe yayılımı toleransı aşıyor.");
            }
			// Height variation uses a fixed 0.001 m limit instead of a settings value. Heights of
			// 1.500 and 1.502 give a spread of 0.002, which is enough for the warning.
			if (summary.InstrumentHeightSpreadMeters.HasValue && summary.InstrumentHeightSpreadMeters.Value > 0.001)
			{
				warnings.Add("Alet yüksekliği oturum içinde değişiyor.");
			}
			if (summary.TargetHeightSpreadMeters.HasValue && summary.TargetHeightSpreadMeters.Value > 0.001)
			{
				warnings.Add("Hedef yüksekliği oturum içinde değişiyor.");
			}
            summary.IsValid = errors.Count == 0;
            List<string> all = new List<string>();
            all.AddRange(errors);
            all.AddRange(warnings);
            summary.ValidationMessage = string.Join(" ", all.ToArray());
        }
        /// <summary>
        /// Integers are formatted with the invariant culture so keys do not depend on the current
        /// culture. SourceKind is used as stored, without normalizing.
        /// </summary>
        private static string MakeSessionKey(RawVerticalObservation item)
        {
            return item.AuditId.ToString(CultureInfo.InvariantCulture) + "|" + item.PeriodId.ToString(CultureInfo.InvariantCulture) + "|" + item.SetupNo.ToString(CultureInfo.InvariantCulture) + "|" + NormalizePointName(item.DN) + "|" + NormalizePointName(item.BN) + "|" + item.SourceKind;
        }
        /// <summary>
        /// Any row with a station, a target and at least one vertical-angle column routes the audit
        /// to AppendTrimble, even when its type text names no format.
        /// </summary>
        private static bool HasTrimbleLikeRows(RasatImportAudit audit)
        {
            return audit != null && audit.Rows != null && audit.Rows.Any(x => x != null && !string.IsNullOrWhiteSpace(x.Station) && !string.IsNullOrWhiteSpace(x.Target) && (!string.IsNullOrWhiteSpace(x.VAMean) || !string.IsNullOrWhiteSpace(x.VAAllSets) || !string.IsNullOrWhiteSpace(x.VAFace1) || !string.IsNullOrWhiteSpace(x.VAFace2)));
        }
        private static bool IsTrimble(RasatImportAudit audit)
        {
			string text = AuditTypeText(audit);
			return text.Contains("TRIMBLE") || text.Contains("HTML");
		}
        private static bool IsLeicaYde(RasatImportAudit audit)
        {
            string text = AuditTypeText(audit);
            return text.Contains("YDE");
        }
        private static bool IsLeicaYmk(RasatImportAudit audit)
        {
            string text = AuditTypeText(audit);
            return text.Contains("YMK");
        }
        /// <summary>
        /// Preview kind, format name and file name are joined and upper-cased, so a marker
        /// appearing only in the file name is enough to choose a parser. A null audit yields empty
        /// text, which matches nothing.
        /// </summary>
        private static string AuditTypeText(RasatImportAudit audit)
        {
            if (audit == null) return "";
            return (Safe(audit.PreviewKind) + " " + Safe(audit.FormatName) + " " + Safe(audit.FileName)).ToUpperInvariant();
        }
        /// <summary>
        /// The sources are tried in priority order: the mean column, then all sets, then the two
        /// faces that are flagged for use. Every number found is normalized before averaging. For
        /// example, faces "98.5" and "301.5" both become 98.5, so the mean is 98.5.
        /// </summary>
        private static double? GetTrimbleZenithGon(RasatImportAuditRow row)
        {
            List<double> values = new List<double>();
            AddNormalizedZenithValues(values, row.VAMean);
            if (values.Count == 0) AddNormalizedZenithValues(values, row.VAAllSets);
            if (values.Count == 0)
            {
                if (row.UseVAFace1) AddNormalizedZenithValues(values, row.VAFace1);
                if (row.UseVAFace2) AddNormalizedZenithValues(values, row.VAFace2);
            }
            return AverageNullable(values);
        }
        /// <summary>
        /// Non-positive distances are discarded before averaging, and if none remain the result is
        /// null.
        /// </summary>
        private static double? GetTrimbleSlopeDistance(RasatImportAuditRow row)
        {
            List<double> values = ParseNumbers(row.DistanceMean);
            if (values.Count == 0)
            {
                if (row.UseDistanceFace1) values.AddRange(ParseNumbers(row.DistanceFace1));
                if (row.UseDistanceFace2) values.AddRange(ParseNumbers(row.DistanceFace2));
            }
            return AverageNullable(values.Where(x => x > 0).ToList());
        }
        private static void AddNormalizedZenithValues(List<double> target, string text)
        {
            foreach (double value in ParseNumbers(text)) target.Add(NormalizeZenithGon(value));
        }
        /// <summary>
        /// The value is first wrapped into [0, 400) and then folded above 200 to 400 − value, which
        /// gives a result in [0, 200]. For example, −10 becomes 390 and then 10, and 250 becomes
        /// 150.
        /// </summary>
        private static double NormalizeZenithGon(double value)
        {
            while (value < 0) value += 400.0;
            while (value >= 400.0) value -= 400.0;
            if (value > 200.0) value = 400.0 - value;
            return value;
        }
        /// <summary>
        /// The result is null when either input is missing or the slope is zero or below. The
        /// absolute value keeps the result non-negative.
        /// </summary>
        private static double? GetHorizontalDistance(double? slopeDistance, double? zenithGon)
        {
            if (!slopeDistance.HasValue || !zenithGon.HasValue) return null;
            if (slopeDistance.Value <= 0) return null;
            double ang = zenithGon.Value * Math.PI / 200.0;
            return Math.Abs(slopeDistance.Value * Math.Sin(ang));
        }
        /// <summary>
        /// All three values must be present and within 1e-7 of zero.
        /// </summary>
        private static bool IsSetupRow(double? value1, double? value2, double? value3)
        {
            if (!value1.HasValue || !value2.HasValue || !value3.HasValue) return false;
			return Math.Abs(value1.Value) < 0.0000001 && Math.Abs(value2.Value) < 0.0000001 && Math.Abs(value3.Value) < 0.0000001;
		}
		private static string MakePairKey(string dn, string bn)
		{
			return NormalizePointName(dn) + "|" + NormalizePointName(bn);
		}
		private static string NormalizePointName(string value)
		{
			return Safe(value).ToUpperInvariant();
		}
		private static string Safe(string value)
		{
			return value == null ? "" : value.Trim();
		}
		private static double? ParseFirst(string text)
		{
			List<double> values = ParseNumbers(text);
			return values.Count == 0 ? (double?)null : values[0];
		}
		/// <summary>
		/// Every signed integer or decimal in the text is returned, with either '.' or ',' as the
		/// separator. For example, "12,5 13.0" yields 12.5 and 13.0. Exponents are not matched.
		/// </summary>
		private static List<double> ParseNumbers(string text)
		{
			List<double> result = new List<double>();
			if (string.IsNullOrWhiteSpace(text)) return result;
			MatchCollection matches = Regex.Matches(text, @"[-+]?\d+(?:[\.,]\d+)?");
			foreach (Match match in matches)
			{
				double value;
				if (TryParseFlexible(match.Value, out value)) result.Add(value);
			}
			return result;
		}
		/// <summary>
		/// Invariant parsing fails on a token like "12,5", so the second attempt swaps the comma
		/// for a dot and returns 12.5.
		/// </summary>
		private static bool TryParseFlexible(string text, out double value)
		{
			value = 0.0;
			if (string.IsNullOrWhiteSpace(text)) return false;
			string clean = text.Trim().Replace(" ", "");
			if (double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
			clean = clean.Replace(',', '.');
			return double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}
		private static double? AverageNullable(List<double> values)
		{
			if (values == null || values.Count == 0) return (double?)null;
			return values.Average();
		}
		/// <summary>
		/// The spread is the range, max minus min. With readings 99.98, 100.00 and 100.03 the
		/// spread is 0.05.
		/// </summary>
		private static double? SpreadNullable(List<double> values)
		{
			if (values == null || values.Count < 2) return (double?)null;
			return values.Max() - values.Min();
		}
		/// <summary>
		/// Holds one flattened reading. Each parser fills only the fields its format supplies and
		/// leaves the rest null. The constructor sets the strings to empty and the date to
		/// MinValue, so grouping and blank checks never meet null.
		/// </summary>
		private sealed class RawVerticalObservation
		{
			public int AuditId;
			public int SetId;
			public int PeriodId;
			public int SetupNo;
			public int OrderNo;
			public DateTime Date;
			public string DN;
			public string BN;
			public string SourceKind;
			public string SourceFile;
			public double? ZenithGon;
			public double? SlopeDistance;
			public double? HorizontalDistance;
			public double? InstrumentHeight;
			public double? TargetHeight;
			public double? DirectHeightDifference;
			public RawVerticalObservation()
			{
				DN = "";
				BN = "";
				SourceKind = "";
				SourceFile = "";
				Date = DateTime.MinValue;
			}
		}
	}
}
