/*
 * Holds the first and last time points of a chart's range.
 */
using System;

namespace _valmeTia.MonitoringModulu.Reporting {
    internal sealed class MonitoringChartTimeRange {
        internal DateTimeOffset First { get; set; }
        internal DateTimeOffset Last { get; set; }
    }
}
