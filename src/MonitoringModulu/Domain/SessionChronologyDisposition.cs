namespace _valmeTia.MonitoringModulu.Domain
{
    /// <summary>
    /// Oturumun kronolojik durumunu gosterir.
    /// </summary>
    internal enum SessionChronologyDisposition
    {
        /// <summary>
        /// NormalMonitoring has value 0, so an unassigned disposition defaults to it.
        /// </summary>
        NormalMonitoring,
        BaselineCandidate,
        Historical
    }
}
