/*
 * Returns the path of the tunnel data file, preferring an existing machine-wide copy over the
 * per-user location.
 */
using System;
using System.IO;

namespace _valmeTia
{
    public static class TunelDataPath
    {
        /// <summary>
        /// For the per-user path only the directory is created; the file itself may still be
        /// missing.
        /// </summary>
        public static string GetFilePath()
        {
            string systemPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "ApplicationPlugins", "1e1TunelData.txt");

            if (File.Exists(systemPath))
                return systemPath;

            string userDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "ApplicationPlugins");

            if (!Directory.Exists(userDir))
                Directory.CreateDirectory(userDir);

            return Path.Combine(userDir, "1e1TunelData.txt");
        }
    }
}
