/*
 * Builds per-point summary statistics for two measured value kinds, YA and YM, across every set in
 * a RasatDatabase. CalculateAllSummaries walks each active point of each set, gathers that point's
 * measurements and overrides, and hands them to CalculateSummary. CalculateSummary applies the
 * overrides to each measurement, collects the values it keeps, and fills in average, min, max and
 * spread. It also counts ignored readings, finds the first and last reading dates from the
 * periods, and assigns a status. Overrides match on set, point, period and value kind: a manual
 * value replaces the raw reading, and an ignore flag excludes the reading but still counts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Services
{
    public class RasatAverageCalculator
    {
        public List<RasatSummary> CalculateAllSummaries(RasatDatabase database)
        {
            // Uses a newly constructed options object, so the status thresholds come from its
            // defaults.
            return CalculateAllSummaries(database, new RasatAverageCalculatorOptions());
        }

        public List<RasatSummary> CalculateAllSummaries(
            RasatDatabase database,
            RasatAverageCalculatorOptions options)
        {
            var summaries = new List<RasatSummary>();

            // A null database yields an empty list and leaves nothing on the database changed.
            if (database == null)
                return summaries;

            if (options == null)
                options = new RasatAverageCalculatorOptions();

            foreach (var set in database.Sets)
            {
                foreach (var point in set.Points)
                {
                    // Inactive points get no summary row at all, not even one marked EksikVeri.
                    if (!point.IsActive)
                        continue;

                    // Scans the whole measurement list once per point, so the cost grows with
                    // points times measurements.
                    var measurements = database.Measurements
                        .Where(x => x.SetId == set.Id && x.PointId == point.Id)
                        .ToList();

                    var overrides = database.Overrides
                        .Where(x => x.SetId == set.Id && x.PointId == point.Id)
                        .ToList();

                    // Periods are passed unfiltered; FillReadingDates picks out only those that
                    // the point's readings refer to.
                    var summary = CalculateSummary(
                        set,
                        point,
                        database.Periods,
                        measurements,
                        overrides,
                        options);

                    summaries.Add(summary);
                }
            }

            // Replaces the stored summaries as a whole, with an empty list when there are no
            // active points.
            database.Summaries = summaries;

            return summaries;
        }

        public RasatSummary CalculateSummary(
            RasatSet set,
            RasatPointDefinition point,
            List<RasatPeriod> periods,
            List<RasatMeasurement> measurements,
            List<RasatOverride> overrides,
            RasatAverageCalculatorOptions options)
        {
            var summary = new RasatSummary();

            // Returns a summary with default fields and no ids when set or point is missing.
            if (set == null || point == null)
                return summary;

            if (periods == null)
                periods = new List<RasatPeriod>();

            if (measurements == null)
                measurements = new List<RasatMeasurement>();

            if (overrides == null)
                overrides = new List<RasatOverride>();

            if (options == null)
                options = new RasatAverageCalculatorOptions();

            summary.SetId = set.Id;
            summary.PointId = point.Id;
            summary.SN = point.SN;
            summary.DN = point.DN;
            summary.BN = point.BN;

            var yaValues = new List<double>();
            var ymValues = new List<double>();

            int ignoreYA = 0;
            int ignoreYM = 0;

            // Distinct period ids that had at least one non-null effective value, ignored readings
            // included.
            var readingPeriodIds = new List<int>();

            foreach (var measurement in measurements)
            {
                // Ignored readings still count as readings for the first and last dates.
                bool hasAnyReading = false;

                // The effective value is the manual override value when one applies, otherwise the
                // raw reading, which may be null.
                var effectiveYA = GetEffectiveValue(
                    measurement,
                    overrides,
                    RasatValueKind.YA,
                    measurement.YA);

                var effectiveYM = GetEffectiveValue(
                    measurement,
                    overrides,
                    RasatValueKind.YM,
                    measurement.YM);

                // Ignoring does not depend on ManualEdit, so one override can both replace a value
                // and exclude it.
                bool isIgnoredYA = IsIgnored(
                    measurement,
                    overrides,
                    RasatValueKind.YA);

                bool isIgnoredYM = IsIgnored(
                    measurement,
                    overrides,
                    RasatValueKind.YM);

                // A null effective value is neither kept nor counted as ignored.
                if (effectiveYA.HasValue)
                {
                    hasAnyReading = true;

                    if (isIgnoredYA)
                    {
                        ignoreYA++;
                    }
                    else
                    {
                        yaValues.Add(effectiveYA.Value);
                    }
                }

                if (effectiveYM.HasValue)
                {
                    hasAnyReading = true;

                    if (isIgnoredYM)
                    {
                        ignoreYM++;
                    }
                    else
                    {
                        ymValues.Add(effectiveYM.Value);
                    }
                }

                if (hasAnyReading)
                {
                    // The Contains check keeps the ids distinct when several measurements share a
                    // period.
                    if (!readingPeriodIds.Contains(measurement.PeriodId))
                        readingPeriodIds.Add(measurement.PeriodId);
                }
            }

            FillYAStats(summary, yaValues);
            FillYMStats(summary, ymValues);

            // Counts cover kept values only. For example, YA readings 1.0 (ignored), 1.5 and null
            // give CountYA 1 and IgnoreYA 1.
            summary.CountYA = yaValues.Count;
            summary.CountYM = ymValues.Count;

            summary.IgnoreYA = ignoreYA;
            summary.IgnoreYM = ignoreYM;

            FillReadingDates(summary, periods, readingPeriodIds);

            summary.Status = DetermineStatus(summary, options);

            return summary;
        }

        /// <summary>
        /// Returns false when no override matches, so readings are kept by default.
        /// </summary>
        private bool IsIgnored(
            RasatMeasurement measurement,
            List<RasatOverride> overrides,
            RasatValueKind valueKind)
        {
            var overrideRow = FindOverride(
                measurement,
                overrides,
                valueKind);

            if (overrideRow == null)
                return false;

            return overrideRow.Ignore;
        }

        /// <summary>
        /// The manual value is used only when ManualEdit is true and ManualValue is set. With
        /// ManualEdit true but ManualValue null, the raw value is returned.
        /// </summary>
        private double? GetEffectiveValue(
            RasatMeasurement measurement,
            List<RasatOverride> overrides,
            RasatValueKind valueKind,
            double? rawValue)
        {
            var overrideRow = FindOverride(
                measurement,
                overrides,
                valueKind);

            if (overrideRow != null &&
                overrideRow.ManualEdit &&
                overrideRow.ManualValue.HasValue)
            {
                return overrideRow.ManualValue.Value;
            }

            return rawValue;
        }

        /// <summary>
        /// If several overrides share the same set, point, period and kind, the first one in list
        /// order wins.
        /// </summary>
        private RasatOverride FindOverride(
            RasatMeasurement measurement,
            List<RasatOverride> overrides,
            RasatValueKind valueKind)
        {
            if (measurement == null || overrides == null)
                return null;

            return overrides.FirstOrDefault(
                x =>
                    x.SetId == measurement.SetId &&
                    x.PointId == measurement.PointId &&
                    x.PeriodId == measurement.PeriodId &&
                    x.ValueKind == valueKind);
        }

        /// <summary>
        /// With no kept values, the YA statistics keep their default values. For values 2.0, 3.5
        /// and 2.5, this gives an average of about 2.667, a min of 2.0, a max of 3.5 and a FarkYA
        /// of 1.5.
        /// </summary>
        private void FillYAStats(
            RasatSummary summary,
            List<double> values)
        {
            if (values == null || values.Count == 0)
                return;

            summary.OrtalamaYA = values.Average();
            summary.MinYA = values.Min();
            summary.MaxYA = values.Max();

            // FarkYA is the spread between max and min, and DetermineStatus compares it with
            // MaxFarkYA.
            summary.FarkYA =
                summary.MaxYA.HasValue &&
                summary.MinYA.HasValue
                    ? summary.MaxYA.Value - summary.MinYA.Value
                    : (double?)null;
        }

        /// <summary>
        /// Mirrors FillYAStats for YM values; DetermineStatus compares FarkYM with MaxFarkYM.
        /// </summary>
        private void FillYMStats(
            RasatSummary summary,
            List<double> values)
        {
            if (values == null || values.Count == 0)
                return;

            summary.OrtalamaYM = values.Average();
            summary.MinYM = values.Min();
            summary.MaxYM = values.Max();

            summary.FarkYM =
                summary.MaxYM.HasValue &&
                summary.MinYM.HasValue
                    ? summary.MaxYM.Value - summary.MinYM.Value
                    : (double?)null;
        }

        private void FillReadingDates(
            RasatSummary summary,
            List<RasatPeriod> periods,
            List<int> readingPeriodIds)
        {
            if (periods == null || readingPeriodIds == null)
                return;

            // Sorting the matched period dates ascending lets the first and last entries give the
            // reading range.
            var dates =
                periods
                    .Where(x => readingPeriodIds.Contains(x.Id))
                    .Select(x => x.Date)
                    .OrderBy(x => x)
                    .ToList();

            // If no period id matches, both reading dates keep their default values.
            if (dates.Count == 0)
                return;

            summary.FirstReadingDate = dates.First();
            summary.LastReadingDate = dates.Last();
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: EksikVeri, Kontrol, Supheli,
        /// IgnoreVar, then Uygun.
        /// </summary>
        private RasatStatus DetermineStatus(
            RasatSummary summary,
            RasatAverageCalculatorOptions options)
        {
            if (summary == null)
                return RasatStatus.EksikVeri;

            bool noYA = summary.CountYA == 0;
            bool noYM = summary.CountYM == 0;

            // A point whose readings were all ignored also lands here, because the ignore counts
            // are not checked yet.
            if (noYA && noYM)
                return RasatStatus.EksikVeri;

            // A kind with zero kept values skips this minimum check. With MinActiveCount 3 and
            // CountYA 2, the result is Kontrol even if the spread exceeds its limit.
            if (summary.CountYA > 0 &&
                summary.CountYA < options.MinActiveCount)
            {
                return RasatStatus.Kontrol;
            }

            if (summary.CountYM > 0 &&
                summary.CountYM < options.MinActiveCount)
            {
                return RasatStatus.Kontrol;
            }

            // The comparison is strict, so a spread exactly equal to MaxFarkYA is accepted.
            if (summary.FarkYA.HasValue &&
                summary.FarkYA.Value > options.MaxFarkYA)
            {
                return RasatStatus.Supheli;
            }

            if (summary.FarkYM.HasValue &&
                summary.FarkYM.Value > options.MaxFarkYM)
            {
                return RasatStatus.Supheli;
            }

            // Reached only when the counts and spreads pass, so ignored readings are the
            // lowest-priority warning.
            if (summary.IgnoreYA > 0 ||
                summary.IgnoreYM > 0)
            {
                return RasatStatus.IgnoreVar;
            }

            return RasatStatus.Uygun;
        }
    }
}
