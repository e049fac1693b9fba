/*
 * Queries WMI for Win32_PhysicalMedia and returns each instance's SerialNumber in enumeration
 * order.
 */
using System.Collections.Generic;
using System.Management;



namespace _valmeTia
{
    class WP
    {
        public List<string> Cek()
        {
            List<string> list = new List<string>();
            ManagementObjectSearcher Disks = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
            ManagementObjectCollection MOC = Disks.Get();
            foreach (ManagementObject mObject in MOC)
            {
                // A null serial is stored as an empty string, so the list keeps one entry per
                // media object.
                if (mObject["SerialNumber"] == null)
                    list.Add("");
                else
                    list.Add(mObject["SerialNumber"].ToString());

            }
            return list;
        }

    }
}
