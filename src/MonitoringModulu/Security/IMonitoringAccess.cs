/*
 * Defines a single void check, so a refusal cannot come back as a return value.
 */
namespace _valmeTia.MonitoringModulu.Security
{
    public interface IMonitoringAccess
    {
        void EnsureAllowed();
    }
}
