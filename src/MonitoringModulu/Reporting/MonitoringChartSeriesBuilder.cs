/*
 * Turns report samples into chart segments. Samples are grouped by series id and ordered by time,
 * then session revision, session id and aggregate id. Each series is then cut into unbroken runs
 * of points that share a baseline id and target version, and a sample that cannot be plotted ends
 * the current run. The metric overloads also assess every plotted sample against a validated alarm
 * profile, can insert a zero-valued baseline point, and emit baseline-source points as their own
 * segments after the monitoring ones. TimeRange and TimeLabel work on the finished segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Reporting
{
    internal static class MonitoringChartSeriesBuilder
    {
        /// <summary>
        /// Single-component variant: only X, Y or Z is accepted, and every point is left with
        /// AlarmState.NotEvaluated because no profile is involved.
        /// </summary>
        internal static IReadOnlyList<MonitoringChartSegment> Build(
            IReadOnlyList<ReportSample> samples,
            Components component)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            if (component != Components.X
                && component != Components.Y
                && component != Components.Z)
            {
                throw new ArgumentException("Grafik için tek bir X, Y veya Z bileşeni seçin.");
            }

            var segments = new List<MonitoringChartSegment>();
            // A null SeriesId lands in the same group as an empty one. GroupBy uses the default
            // case-sensitive comparer while ordering is case-insensitive, so "A" and "a" stay
            // separate series that sort next to each other.
            foreach (var series in samples
                .Where(sample => sample != null)
                .GroupBy(sample => sample.SeriesId ?? string.Empty)
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                List<MonitoringChartPoint> points = null;
                string baselineId = null;
                int targetVersion = 0;

                // The later keys only break ties between samples with equal times. Null session
                // and aggregate ids sort as empty strings.
                foreach (var sample in series
                    .OrderBy(item => item.Time)
                    .ThenBy(item => item.SessionRevision)
                    .ThenBy(item => item.SessionId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.AggregateId ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    // A sample without a difference cannot be plotted, so it closes the current
                    // run and forces a new segment for the next usable sample.
                    if (sample.Difference == null)
                    {
                        Flush(segments, series.Key, baselineId, targetVersion, points);
                        points = null;
                        continue;
                    }

                    // points == null covers both the first usable sample and the first one after a
                    // gap. For example, samples with baseline/version B1/1, B1/1, B1/2 give two
                    // segments, and b1/1 after B1/1 does not split.
                    bool splitProvenance = points == null
                        || !string.Equals(baselineId, sample.BaselineId, StringComparison.OrdinalIgnoreCase)
                        || targetVersion != sample.TargetVersion;
                    if (splitProvenance)
                    {
                        Flush(segments, series.Key, baselineId, targetVersion, points);
                        points = new List<MonitoringChartPoint>();
                        baselineId = sample.BaselineId;
                        targetVersion = sample.TargetVersion;
                    }

                    points.Add(new MonitoringChartPoint
                    {
                        Sample = sample,
                        Time = sample.Time,
                        Value = MonitoringReportBuilder.Component(sample.Difference, component),
                        Kind = MonitoringChartPointKind.Monitoring,
                        AlarmState = AlarmState.NotEvaluated
                    });
                }

                // Closes the last run of the series. Flush ignores a null or empty list, so a
                // series made only of null differences adds nothing.
                Flush(segments, series.Key, baselineId, targetVersion, points);
            }

            return segments;
        }

        /// <summary>
        /// Same as the full overload with includeDatedBaseline set to false.
        /// </summary>
        internal static IReadOnlyList<MonitoringChartSegment> Build(
            IReadOnlyList<ReportSample> samples,
            MonitoringChartMetric metric,
            bool includeBaselineSources,
            RegionAlarmProfile profile)
        {
            return Build(samples, metric, includeBaselineSources, false, profile);
        }

        internal static IReadOnlyList<MonitoringChartSegment> Build(
            IReadOnlyList<ReportSample> samples,
            MonitoringChartMetric metric,
            bool includeBaselineSources,
            bool includeDatedBaseline,
            RegionAlarmProfile profile)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            if (profile == null) throw new ArgumentNullException("profile");
            // The profile is validated once, before any sample is assessed.
            profile.Validate();

            var segments = new List<MonitoringChartSegment>();
            foreach (var series in samples
                .Where(sample => sample != null)
                .GroupBy(sample => sample.SeriesId ?? string.Empty)
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Baseline-source evidence is kept apart from monitoring
                // evidence, one segment per baseline and target version.
                List<MonitoringChartPoint> points = null;
                // Baseline-source points are gathered for the whole series and do not interrupt
                // monitoring runs. They are emitted after the monitoring segments.
                var baselineSourcePoints = new List<MonitoringChartPoint>();
                string baselineId = null;
                int targetVersion = 0;
                // Tracks which baseline/version pairs already got a dated point in this series. A
                // new set is made for each series.
                var datedBaselineVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var sample in series
                    .OrderBy(item => item.Time)
                    .ThenBy(item => item.SessionRevision)
                    .ThenBy(item => item.SessionId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.AggregateId ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    // Baseline-source samples never reach the monitoring path. When they are
                    // excluded or incomplete they are silently dropped rather than treated as a
                    // gap.
                    if (sample.BaselineRelation == BaselineRelation.BaselineSource)
                    {
                        if (includeBaselineSources
                            && sample.BaselineEffectiveTime.HasValue
                            && !string.IsNullOrWhiteSpace(sample.BaselineId)
                            && sample.Difference != null)
                        {
                            baselineSourcePoints.Add(new MonitoringChartPoint
                            {
                                Sample = sample,
                                Time = sample.Time,
                                Value = ValueForMetric(sample.Difference, metric),
                                Kind = MonitoringChartPointKind.BaselineSource,
                                AlarmState = AlarmState.NotEvaluated
                            });
                        }

                        continue;
                    }

                    // Only post-baseline samples with an effective time, a non-blank baseline id
                    // and a difference are plotted. Any other sample breaks the run.
                    bool uniquePostBaseline =
                        sample.BaselineEffectiveTime.HasValue
                        && !string.IsNullOrWhiteSpace(sample.BaselineId)
                        && sample.Difference != null
                        && sample.BaselineRelation == BaselineRelation.PostBaseline;

                    // The provenance is cleared here as well, although points == null alone
                    // already forces a split on the next plotted sample.
                    if (!uniquePostBaseline)
                    {
                        Flush(segments, series.Key, baselineId, targetVersion, points);
                        points = null;
                        baselineId = null;
                        targetVersion = 0;
                        continue;
                    }

                    bool splitProvenance = points == null
                        || !string.Equals(baselineId, sample.BaselineId, StringComparison.OrdinalIgnoreCase)
                        || targetVersion != sample.TargetVersion;
                    if (splitProvenance)
                    {
                        Flush(segments, series.Key, baselineId, targetVersion, points);
                        points = new List<MonitoringChartPoint>();
                        baselineId = sample.BaselineId;
                        targetVersion = sample.TargetVersion;
                    }

                    string baselineVersionKey = (sample.BaselineId ?? string.Empty)
                        + "\u001F" + sample.TargetVersion.ToString(CultureInfo.InvariantCulture);
                    // HashSet.Add returns false for a repeat pair. If a baseline/version run is
                    // broken by a gap and then resumes, only the first of its segments gets the
                    // dated point.
                    if (includeDatedBaseline && datedBaselineVersions.Add(baselineVersionKey))
                    {
                        // The dated baseline is added once per baseline and
                        // target version as a flat zero-difference reference.
                        points.Add(new MonitoringChartPoint
                        {
                            Sample = sample,
                            Time = sample.BaselineEffectiveTime.Value,
                            Value = 0.0,
                            Kind = MonitoringChartPointKind.Baseline,
                            AlarmState = AlarmState.Normal
                        });
                    }

                    // The full assessment is computed for every plotted sample, and only the state
                    // matching the chosen metric is kept on the point.
                    AlarmAssessment assessment = MonitoringAlarmEvaluator.Assess(sample, profile);
                    points.Add(new MonitoringChartPoint
                    {
                        Sample = sample,
                        Time = sample.Time,
                        Value = ValueForMetric(sample.Difference, metric),
                        Kind = MonitoringChartPointKind.Monitoring,
                        AlarmState = StateForMetric(assessment, metric)
                    });
                }

                // Closes the last monitoring run before the baseline-source segments are appended.
                Flush(segments, series.Key, baselineId, targetVersion, points);

                // Grouping is case-insensitive, so B1 and b1 sources with the same target version
                // share one segment.
                foreach (var source in baselineSourcePoints
                    .GroupBy(point =>
                        (point.Sample.BaselineId ?? string.Empty) + "\u001F"
                        + point.Sample.TargetVersion.ToString(CultureInfo.InvariantCulture),
                        StringComparer.OrdinalIgnoreCase))
                {
                    // The first point supplies the segment's baseline id and version, so that
                    // point's spelling of the id is the one the segment carries.
                    MonitoringChartPoint representative = source.First();
                    Flush(
                        segments,
                        series.Key,
                        representative.Sample.BaselineId,
                        representative.Sample.TargetVersion,
                        source.ToArray());
                }
            }

            return segments;
        }

        /// <summary>
        /// Segments or points that are null are skipped. Null is returned when no point is left, so
        /// callers must handle a missing range.
        /// </summary>
        internal static MonitoringChartTimeRange TimeRange(
            IEnumerable<MonitoringChartSegment> segments)
        {
            if (segments == null) throw new ArgumentNullException("segments");
            var points = segments
                .Where(segment => segment != null && segment.Points != null)
                .SelectMany(segment => segment.Points)
                .Where(point => point != null)
                .ToArray();
            if (points.Length == 0) return null;
            // DateTimeOffset compares by instant, so First and Last are correct even when points
            // carry different offsets.
            return new MonitoringChartTimeRange
            {
                First = points.Min(point => point.Time),
                Last = points.Max(point => point.Time)
            };
        }

        /// <summary>
        /// Converts the instant into the project zone before formatting. For example, 21:30 UTC in
        /// a zone three hours ahead is labelled 00:30 of the next day, as day.month.year and
        /// 24-hour time.
        /// </summary>
        internal static string TimeLabel(DateTimeOffset time,
            TimeZoneInfo projectTimeZone)
        {
            if (projectTimeZone == null)
                throw new ArgumentNullException("projectTimeZone");
            return TimeZoneInfo.ConvertTime(time, projectTimeZone)
                .ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds nothing for a null or empty run. Otherwise the points are copied into a new array
        /// sorted by time. Points with equal times are ordered by Kind's enum value, and the
        /// original order is kept within the same Kind.
        /// </summary>
        private static void Flush(
            ICollection<MonitoringChartSegment> destination,
            string seriesId,
            string baselineId,
            int targetVersion,
            IReadOnlyList<MonitoringChartPoint> points)
        {
            if (points == null || points.Count == 0) return;
            destination.Add(new MonitoringChartSegment
            {
                SeriesId = seriesId,
                BaselineId = baselineId,
                TargetVersion = targetVersion,
                Points = points.OrderBy(point => point.Time).ThenBy(point => point.Kind).ToArray()
            });
        }

        /// <summary>
        /// D3 plots the 3D length of the difference. Any other metric value throws instead of
        /// defaulting.
        /// </summary>
        private static double ValueForMetric(Coordinates difference, MonitoringChartMetric metric)
        {
            if (difference == null) throw new ArgumentNullException("difference");
            switch (metric)
            {
                case MonitoringChartMetric.X: return difference.X;
                case MonitoringChartMetric.Y: return difference.Y;
                case MonitoringChartMetric.Z: return difference.Z;
                case MonitoringChartMetric.D3: return difference.Length3D;
                default: throw new ArgumentOutOfRangeException("metric");
            }
        }

        /// <summary>
        /// Maps the chart metric to the matching state on the assessment, mirroring ValueForMetric
        /// so that a point's value and its alarm state come from the same component.
        /// </summary>
        private static AlarmState StateForMetric(
            AlarmAssessment assessment,
            MonitoringChartMetric metric)
        {
            switch (metric)
            {
                case MonitoringChartMetric.X: return assessment.XState;
                case MonitoringChartMetric.Y: return assessment.YState;
                case MonitoringChartMetric.Z: return assessment.ZState;
                case MonitoringChartMetric.D3: return assessment.D3State;
                default: throw new ArgumentOutOfRangeException("metric");
            }
        }
    }
}
