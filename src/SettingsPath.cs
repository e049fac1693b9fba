/*
 * Resolves the settings file location: the fixed ProgramData file if it exists, otherwise
 * 1e1Settings.txt under the user's roaming Autodesk\ApplicationPlugins folder, which is created
 * when missing. Only the folder is created, so the returned file may not exist yet.
 */
using System;
using System.IO;

namespace _valmeTia
{
    public static class SettingsPath
    {
        public static string GetSettingsFilePath()
        {
            // İlk olarak ProgramData altındaki dosyayı kontrol et
            string codePath = @"C:\ProgramData\Autodesk\ApplicationPlugins\1e1Settings.txt";
            if (File.Exists(codePath))
                return codePath;

            // Bulunamazsa varsayılan Roaming yolunu kullan
            string maindir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string autodeskDir = Path.Combine(maindir, "Autodesk", "ApplicationPlugins");
            if (!Directory.Exists(autodeskDir))
                Directory.CreateDirectory(autodeskDir);
            return Path.Combine(autodeskDir, "1e1Settings.txt");
        }
    }
}
