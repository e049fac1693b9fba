/*
 * Gates monitoring behind a license check: EnsureAllowed asks the license manager about module 5
 * and throws UnauthorizedAccessException when it cannot open.
 */
using System;
using _valmeTia.MonitoringModulu;
using LicenseManager = _valmeTia.Class6;

namespace _valmeTia.MonitoringModulu.Security
{
    internal sealed class MonitoringAccess : IMonitoringAccess
    {
        private const int MonitoringLicenseModule = 5;

        /// <summary>
        /// Nothing is cached, so each call repeats the license check.
        /// </summary>
        public void EnsureAllowed()
        {
            if (!LicenseManager.CanOpen(MonitoringLicenseModule))
            {
                throw new UnauthorizedAccessException("Monitoring bu lisans paketinde kullanılamaz.");
            }
        }
    }
}
