using System;

namespace _valmeTia.LicenseV2
{
    internal sealed class HardwareSnapshot
    {
        public string CivilVersion { get; set; }
    }

    internal static class HardwareSnapshotService
    {
        /// <summary>The running AutoCAD/Civil version (ACADVER), empty when the host does not tell it.</summary>
        internal static HardwareSnapshot Capture()
        {
            object v = null;
            try { v = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER"); } catch { }
            return new HardwareSnapshot { CivilVersion = Convert.ToString(v) ?? string.Empty };
        }
    }
}
