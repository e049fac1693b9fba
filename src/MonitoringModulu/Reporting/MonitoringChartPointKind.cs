/*
 * Declares one internal enum with three members; Baseline is the default.
 */
namespace _valmeTia.MonitoringModulu.Reporting
{
    internal enum MonitoringChartPointKind
    {
        Baseline,
        BaselineSource,
        Monitoring
    }
}
