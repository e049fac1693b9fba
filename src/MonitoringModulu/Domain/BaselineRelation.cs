namespace _valmeTia.MonitoringModulu.Domain
{
    /// <summary>
    /// Slot pozisyonunun bu oturumun baseline vaatine karsi konumu.
    /// </summary>
    internal enum BaselineRelation
    {
        /// <summary>
        /// Missing has value 0, so an unassigned relation reads as Missing.
        /// </summary>
        Missing,
        NoBaseline,
        PreBaseline,
        BaselineSource,
        PostBaseline
    }
}
