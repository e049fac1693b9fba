/*
 * Mutable data holders for monitoring charts, with no logic of their own: a segment groups a
 * read-only list of points under a series, a baseline and a target version, and each point keeps
 * the report sample it came from.
 */
using System;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Reporting
{
    internal sealed class MonitoringChartPoint
    {
        internal ReportSample Sample { get; set; }
        internal DateTimeOffset Time { get; set; }
        internal double Value { get; set; }
        internal MonitoringChartPointKind Kind { get; set; }
        internal AlarmState AlarmState { get; set; }
    }

    internal sealed class MonitoringChartSegment
    {
        internal string SeriesId { get; set; }
        internal string BaselineId { get; set; }
        internal int TargetVersion { get; set; }
        /// <summary>
        /// The list is read-only only through this interface; the setter can still replace the
        /// whole list.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<MonitoringChartPoint> Points { get; set; }
    }
}
