/*
 * Reduces raw total-station readings to one averaged row per station, setup and target. Reduce
 * filters and orders the input rows, then BuildStationDateGroups splits them by normalized
 * station, date and setup number. ReduceStationGroup drops any row the sequence detector marks as
 * a manual first reading and takes the first target seen as the reference. Each target's
 * face-normalized mean direction becomes an angle from that reference, and its vertical angle and
 * distances are averaged beside it. Every group adds rows and warnings to one shared result, which
 * is sorted at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Services
{
    public class RasatReductionService
    {
        /// <summary>
        /// Uses the default options, so this behaves like the overload below when it is given null
        /// options.
        /// </summary>
        public RasatReductionResult Reduce(List<RasatRawObservationRow> rawRows)
        {
            return Reduce(rawRows, RasatReductionOptions.CreateDefault());
        }

        public RasatReductionResult Reduce(
            List<RasatRawObservationRow> rawRows,
            RasatReductionOptions options)
        {
            RasatReductionResult result = new RasatReductionResult();

            if (options == null)
                options = RasatReductionOptions.CreateDefault();

            // An empty or null input returns an empty result with one warning instead of throwing.
            if (rawRows == null || rawRows.Count == 0)
            {
                result.Warnings.Add("İndirgeme için ham ölçü satırı bulunamadı.");
                return result;
            }

            // Station rows and readings with no station, point or horizontal angle are dropped
            // here, so later steps can read HzAngleGon.Value on every row in their input.
            List<RasatRawObservationRow> rows = rawRows
                .Where(x => x != null
                         && !x.IsStationRow
                         && !string.IsNullOrWhiteSpace(x.StationId)
                         && !string.IsNullOrWhiteSpace(x.PointId)
                         && x.HzAngleGon.HasValue)
                .OrderBy(x => x.Date)
                .ThenBy(x => x.LineNumber)
                .ToList();

            if (rows.Count == 0)
            {
                result.Warnings.Add("İndirgeme için uygun ham ölçü satırı bulunamadı.");
                return result;
            }

            Dictionary<string, List<RasatRawObservationRow>> stationGroups =
                BuildStationDateGroups(rows, options);

            foreach (KeyValuePair<string, List<RasatRawObservationRow>> item in stationGroups)
            {
                ReduceStationGroup(item.Value, options, result);
            }

            // Groups come out in dictionary order, so this final sort gives the output a fixed
            // order: by date, then by the first raw line, then by station and target.
            result.Rows = result.Rows
                .OrderBy(x => x.Date)
                .ThenBy(x => x.FirstLineNumber)
                .ThenBy(x => x.DN)
                .ThenBy(x => x.BN)
                .ToList();

            return result;
        }

        /// <summary>
        /// Every group's key joins the normalized station, the date to the second and the setup
        /// number, so the same station set up twice on one day forms two groups. With
        /// CompareDateOnly, readings at 09:10 and 14:30 on one day share the time part 000000 and
        /// fall into one group.
        /// </summary>
        private Dictionary<string, List<RasatRawObservationRow>> BuildStationDateGroups(
            List<RasatRawObservationRow> rows,
            RasatReductionOptions options)
        {
            Dictionary<string, List<RasatRawObservationRow>> result =
                new Dictionary<string, List<RasatRawObservationRow>>();

            foreach (RasatRawObservationRow row in rows)
            {
                string normalizedStationId = NormalizePointName(row.StationId, options);

                DateTime date = options.CompareDateOnly
                    ? row.Date.Date
                    : row.Date;

                string key = normalizedStationId + "|" +
                             date.ToString("yyyyMMddHHmmss") + "|SETUP:" + row.SetupNo.ToString();

                if (!result.ContainsKey(key))
                    result[key] = new List<RasatRawObservationRow>();

                result[key].Add(row);
            }

            return result;
        }

        /// <summary>
        /// Builds one reduced row per target of a single station setup and adds them, with any
        /// warnings, to the shared result.
        /// </summary>
        private void ReduceStationGroup(
            List<RasatRawObservationRow> stationRows,
            RasatReductionOptions options,
            RasatReductionResult result)
        {
            if (stationRows == null || stationRows.Count == 0)
                return;

            // Re-sorted by line number because the sequence detector and the manual-row removal
            // below both work on positions in this list.
            stationRows = stationRows
                .OrderBy(x => x.LineNumber)
                .ToList();

            LeicaMeasurementSequenceDetector sequenceDetector =
                new LeicaMeasurementSequenceDetector();

            List<LeicaSequenceInputRow> sequenceRows =
                new List<LeicaSequenceInputRow>();

            for (int index = 0; index < stationRows.Count; index++)
            {
                RasatRawObservationRow row = stationRows[index];

                LeicaSequenceInputRow sequenceRow =
                    new LeicaSequenceInputRow();

                // RowKey is the row's position in stationRows, which lets ManualFirstRowKey be
                // used below directly as an index into that list.
                sequenceRow.RowKey = index;
                sequenceRow.SequenceNo = index;
                sequenceRow.Target = row.PointId;
                sequenceRow.AngleGon = row.HzAngleGon;

                sequenceRows.Add(sequenceRow);
            }

            LeicaSequenceDetectionResult sequenceDetection =
                sequenceDetector.Detect(sequenceRows);

            List<RasatRawObservationRow> filteredRows = stationRows;

            if (sequenceDetection.ManualFirstRowKey.HasValue)
            {
                int manualIndex = sequenceDetection.ManualFirstRowKey.Value;

                // Removes the flagged row by position. If the detector flags key 0, the first
                // reading is left out of every mean.
                filteredRows = stationRows
                    .Where((x, index) => index != manualIndex)
                    .ToList();
            }

            // Station id and date are taken from the first row. Every row in the group has the
            // same key, so any row would give the same values.
            string stationId = NormalizePointName(stationRows[0].StationId, options);

            DateTime date = options.CompareDateOnly
                ? stationRows[0].Date.Date
                : stationRows[0].Date;

            List<string> targetOrder = GetTargetOrder(filteredRows, options);

            if (targetOrder.Count == 0)
            {
                result.Warnings.Add("DN=" + stationId + ": Bakılan hedef bulunamadı.");
                return;
            }

            // The first target in reading order is the reference, so its own YA is always 0 and
            // all other targets are measured clockwise from it.
            string referenceTarget = targetOrder[0];
            List<RasatRawObservationRow> referenceRows = GetRowsForTarget(filteredRows, referenceTarget, options);

            if (referenceRows.Count == 0)
            {
                result.Warnings.Add("DN=" + stationId + ": Referans hedef satırı bulunamadı.");
                return;
            }

            double referenceMeanHz;
            if (!TryGetFaceNormalizedMeanHz(referenceRows, options, out referenceMeanHz))
            {
                result.Warnings.Add("DN=" + stationId + ", Referans=" + referenceTarget + ": Referans doğrultu hesaplanamadı.");
                return;
            }

            foreach (string targetId in targetOrder)
            {
                List<RasatRawObservationRow> targetRows = GetRowsForTarget(filteredRows, targetId, options);
                if (targetRows.Count == 0)
                    continue;

                double meanHz;
                if (!TryGetFaceNormalizedMeanHz(targetRows, options, out meanHz))
                {
                    result.Warnings.Add("DN=" + stationId + ", BN=" + targetId + ": Yatay doğrultu ortalaması hesaplanamadı.");
                    continue;
                }

                // Mod keeps the difference in the range 0 to FullCircleGon. With a 400 gon circle,
                // a target mean of 10 and a reference of 390 give -380, and Mod turns that into
                // 20.
                double yaToReference = Mod(meanHz - referenceMeanHz, options.FullCircleGon);

                // A value just below a full circle would round up to FullCircleGon. With
                // AnglePrecision 4, epsilon is 0.0001, so 399.99996 is set to 0 instead of
                // becoming 400.
                double epsilon = Math.Pow(10, -options.AnglePrecision);
                if (Math.Abs(yaToReference - options.FullCircleGon) < epsilon)
                {
                    yaToReference = 0;
                }

                // Missing data gives null here. In that case the matching output property is not
                // set and keeps its default.
                double? av = GetAverageVerticalAngle(targetRows, options);
                double? ym = GetAverageHorizontalDistance(targetRows, options);
                double? meanSlope = GetAverageNullable(targetRows.Where(x => x.SlopeDistance.HasValue).Select(x => x.SlopeDistance.Value).ToList());
                double? meanHeightDifference = GetAverageNullable(targetRows.Where(x => x.HeightDifference.HasValue).Select(x => x.HeightDifference.Value).ToList());
                double? meanPrismHeight = GetAverageNullable(targetRows.Where(x => x.PrismHeight.HasValue).Select(x => x.PrismHeight.Value).ToList());

                RasatReducedObservationRow output = new RasatReducedObservationRow();
                output.SetupNo = stationRows[0].SetupNo;
                output.SN = referenceTarget;
                output.DN = stationId;
                output.BN = targetId;
                output.Date = date;

                output.YA = Math.Round(yaToReference, options.AnglePrecision);

                if (av.HasValue)
                    output.VA = Math.Round(av.Value, options.VerticalAnglePrecision);

                if (ym.HasValue)
                    output.YM = Math.Round(ym.Value, options.DistancePrecision);

                if (meanSlope.HasValue)
                    output.OrtalamaEgikMesafe = Math.Round(meanSlope.Value, options.DistancePrecision);

                if (meanHeightDifference.HasValue)
                    output.OrtalamaKotFarki = Math.Round(meanHeightDifference.Value, options.DistancePrecision);

                if (meanPrismHeight.HasValue)
                    output.OrtalamaPrizmaYuksekligi = Math.Round(meanPrismHeight.Value, options.DistancePrecision);

                output.RawObservationCount = targetRows.Count;
                // Lines numbered 0 or less are ignored. If no line has a positive number,
                // DefaultIfEmpty makes the result 0 and Min does not throw.
                output.FirstLineNumber = targetRows
                    .Where(x => x.LineNumber > 0)
                    .Select(x => x.LineNumber)
                    .DefaultIfEmpty(0)
                    .Min();

                output.Source = GetSourceText(targetRows);
                output.Note = "Referans hedef: " + referenceTarget +
                              ", Ham ölçü: " + targetRows.Count.ToString() +
                              ", Düzen: " + sequenceDetection.Pattern.ToString();

                result.Rows.Add(output);

                // The row is still output. The warning only marks that no second reading was there
                // to average against.
                if (targetRows.Count < 2)
                {
                    result.Warnings.Add("DN=" + stationId + ", BN=" + targetId + ": Tek ölçü ile indirgeme yapıldı.");
                }
            }
        }

        /// <summary>
        /// Lists the normalized target names in the order they are first seen, with
        /// case-insensitive duplicates removed. "A1", "b2", "a1" gives ["A1", "b2"], so the casing
        /// of the first reading is the one kept.
        /// </summary>
        private List<string> GetTargetOrder(
            List<RasatRawObservationRow> stationRows,
            RasatReductionOptions options)
        {
            List<string> result = new List<string>();

            foreach (RasatRawObservationRow row in stationRows)
            {
                string targetId = NormalizePointName(row.PointId, options);

                if (string.IsNullOrWhiteSpace(targetId))
                    continue;

                bool exists = false;

                foreach (string item in result)
                {
                    if (string.Equals(item, targetId, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                    result.Add(targetId);
            }

            return result;
        }

        /// <summary>
        /// Uses the same normalization and case-insensitive match as GetTargetOrder, so every name
        /// from that list finds its own rows here.
        /// </summary>
        private List<RasatRawObservationRow> GetRowsForTarget(
            List<RasatRawObservationRow> stationRows,
            string targetId,
            RasatReductionOptions options)
        {
            List<RasatRawObservationRow> result = new List<RasatRawObservationRow>();

            foreach (RasatRawObservationRow row in stationRows)
            {
                string currentTargetId = NormalizePointName(row.PointId, options);

                if (string.Equals(currentTargetId, targetId, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(row);
                }
            }

            return result;
        }

        /// <summary>
        /// Averages horizontal readings after moving each one onto the face and turn of the first
        /// reading. This keeps face-left and face-right readings, or readings on both sides of
        /// zero, from averaging to a meaningless middle value.
        /// </summary>
        private bool TryGetFaceNormalizedMeanHz(
            List<RasatRawObservationRow> rows,
            RasatReductionOptions options,
            out double mean)
        {
            mean = 0;

            if (rows == null || rows.Count == 0)
                return false;

            List<double> rawAngles = rows
                .Where(x => x.HzAngleGon.HasValue)
                .Select(x => x.HzAngleGon.Value)
                .ToList();

            if (rawAngles.Count == 0)
                return false;

            // The first reading is the anchor. All later readings are shifted toward it, so the
            // mean lies near the first reading.
            double baseAngle = rawAngles[0];

            List<double> normalizedAngles = new List<double>();

            foreach (double angle in rawAngles)
            {
                normalizedAngles.Add(NormalizeHorizontalFaceToBase(angle, baseAngle, options));
            }

            mean = normalizedAngles.Average();
            // Averaging shifted candidates can go below zero or past a full circle, so the mean is
            // brought back into range here.
            mean = Mod(mean, options.FullCircleGon);

            return true;
        }

        /// <summary>
        /// Tries the angle shifted by a half circle, a full circle and both together, in either
        /// direction, and returns the one closest to baseAngle. With a 400/200 gon circle, base 10
        /// and angle 210.002 give candidate 10.002. Base 399.9 and angle 0.1 give 400.1.
        /// </summary>
        private double NormalizeHorizontalFaceToBase(
            double angle,
            double baseAngle,
            RasatReductionOptions options)
        {
            List<double> candidates = new List<double>();

            candidates.Add(angle);
            candidates.Add(angle - options.HalfCircleGon);
            candidates.Add(angle + options.HalfCircleGon);
            candidates.Add(angle - options.FullCircleGon);
            candidates.Add(angle + options.FullCircleGon);
            candidates.Add(angle - options.FullCircleGon - options.HalfCircleGon);
            candidates.Add(angle + options.FullCircleGon + options.HalfCircleGon);

            double best = candidates[0];
            double bestDiff = Math.Abs(candidates[0] - baseAngle);

            for (int index = 1; index < candidates.Count; index++)
            {
                double diff = Math.Abs(candidates[index] - baseAngle);

                // The strict less-than keeps the earlier candidate on a tie, so the unshifted
                // angle wins when two candidates are equally close.
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = candidates[index];
                }
            }

            return best;
        }

        private double? GetAverageVerticalAngle(
            List<RasatRawObservationRow> rows,
            RasatReductionOptions options)
        {
            if (rows == null || rows.Count == 0)
                return null;

            List<double> rawVAngles = rows
                .Where(x => x.VAngleGon.HasValue)
                .Select(x => x.VAngleGon.Value)
                .ToList();

            if (rawVAngles.Count == 0)
                return null;

            double baseVertical = rawVAngles[0];
            List<double> normalized = new List<double>();

            foreach (double vertical in rawVAngles)
            {
                normalized.Add(NormalizeVerticalFaceToBase(vertical, baseVertical, options));
            }

            return Mod(normalized.Average(), options.FullCircleGon);
        }

        /// <summary>
        /// The other face of a vertical reading is FullCircleGon minus the reading. With a 400 gon
        /// circle, base 98 and reading 302 give opposite value 98, and that is picked. Full-circle
        /// shifts of both values cover readings on either side of zero.
        /// </summary>
        private double NormalizeVerticalFaceToBase(
            double vertical,
            double baseVertical,
            RasatReductionOptions options)
        {
            double oppositeFaceValue = options.FullCircleGon - vertical;

            List<double> candidates = new List<double>();
            candidates.Add(vertical);
            candidates.Add(oppositeFaceValue);
            candidates.Add(vertical - options.FullCircleGon);
            candidates.Add(vertical + options.FullCircleGon);
            candidates.Add(oppositeFaceValue - options.FullCircleGon);
            candidates.Add(oppositeFaceValue + options.FullCircleGon);

            double best = candidates[0];
            double bestDiff = Math.Abs(candidates[0] - baseVertical);

            for (int index = 1; index < candidates.Count; index++)
            {
                double diff = Math.Abs(candidates[index] - baseVertical);

                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = candidates[index];
                }
            }

            return best;
        }

        /// <summary>
        /// For each row a given horizontal distance is used first, if the options allow it.
        /// Otherwise, if that option is on, the distance is computed from the slope distance and
        /// the vertical angle. A row with neither adds nothing.
        /// </summary>
        private double? GetAverageHorizontalDistance(
            List<RasatRawObservationRow> rows,
            RasatReductionOptions options)
        {
            if (rows == null || rows.Count == 0)
                return null;

            List<double> distances = new List<double>();

            foreach (RasatRawObservationRow row in rows)
            {
                if (options.UseInputHorizontalDistanceIfAvailable && row.HorizontalDistance.HasValue)
                {
                    distances.Add(row.HorizontalDistance.Value);
                    continue;
                }

                if (options.CalculateHorizontalDistanceFromSlopeAndVertical &&
                    row.SlopeDistance.HasValue &&
                    row.VAngleGon.HasValue)
                {
                    // Treats the vertical angle as gon and measured from the zenith. Slope 100 at
                    // 100 gon gives 100 × sin(π/2) = 100, and at 50 gon it gives 100 × sin(π/4) ≈
                    // 70.71.
                    distances.Add(
                        Math.Abs(
                            row.SlopeDistance.Value *
                            Math.Sin(row.VAngleGon.Value * Math.PI / 200.0)));
                }
            }

            if (distances.Count == 0)
                return null;

            return distances.Average();
        }

        private double? GetAverageNullable(List<double> values)
        {
            if (values == null || values.Count == 0)
                return null;

            return values.Average();
        }

        /// <summary>
        /// Trims the name and, if the option is on, cuts it at the last underscore. "P1_2" becomes
        /// "P1" and "A_B_C" becomes "A_B". "_X" stays the same, because an underscore at position 0
        /// is not cut.
        /// </summary>
        private string NormalizePointName(
            string pointName,
            RasatReductionOptions options)
        {
            if (pointName == null)
                return "";

            string result = pointName.Trim();

            if (options != null && options.StripPointSuffixAfterUnderscore)
            {
                int index = result.LastIndexOf("_");

                if (index > 0)
                    result = result.Substring(0, index);
            }

            return result;
        }

        /// <summary>
        /// Only the first row's source is used, even when the target's rows come from different
        /// sources.
        /// </summary>
        private string GetSourceText(List<RasatRawObservationRow> rows)
        {
            if (rows == null || rows.Count == 0)
                return "İndirgeme";

            string source = rows[0].Source;

            if (string.IsNullOrWhiteSpace(source))
                source = "İndirgeme";

            return source + " -> İndirgeme";
        }

        /// <summary>
        /// Unlike the % operator, gives a result in the range 0 to divisor for negative input. -10
        /// with divisor 400 gives (-10 + 400) % 400 = 390. The divisor must be non-zero.
        /// </summary>
        private double Mod(double value, double divisor)
        {
            return ((value % divisor) + divisor) % divisor;
        }
    }
}
