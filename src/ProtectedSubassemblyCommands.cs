/*
 * Registers AutoCAD commands that set up or inspect the protected subassembly runtime and the 1E1
 * tool palette. Each command calls a static helper (the runtime, palette manager, feature runtime
 * or client policy) and reports its text twice: as one line on the active drawing's command line
 * and as a message box. Success or failure from the helpers only changes the title and icon. Two
 * commands build paths under the user's local application data folder, falling back to the temp
 * folder when that folder is unavailable.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    public sealed class ProtectedSubassemblyCommands
    {
        /// <summary>
        /// Session flag runs the command in the application context rather than a single
        /// document's, so it works across open drawings and with none open.
        /// </summary>
        [CommandMethod("1E1_SECURE_SA_TEST", CommandFlags.Session)]
        public void TestProtectedSubassemblyRuntime()
        {
            string message;
            // The out message is filled on both outcomes; ok only selects the prefix, caption and
            // icon.
            bool ok = ProtectedSubassemblyRuntime.TryPrepareNow(out message);
            WriteCommandLine((ok ? "OK - " : "FAIL - ") + message);
            MessageBox.Show(message,
                ok ? "1E1 Korumalı Subassembly - Hazır" : "1E1 Korumalı Subassembly - Test Başarısız",
                MessageBoxButtons.OK,
                ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }


        [CommandMethod("1E1_PALETTE_REPAIR", CommandFlags.Session)]
        public void RepairOneE1Palette()
        {
            string root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            // Fallback keeps the path buildable when LocalApplicationData resolves to empty.
            if (string.IsNullOrWhiteSpace(root)) root = System.IO.Path.GetTempPath();

            // Only existence is checked here; this path must match where the protected PKT is
            // installed or the command always stops at the warning.
            string pktPath = System.IO.Path.Combine(root, "zennorel.NET", "ProtectedTools", "1E1_Genel_Istinat_Duvari_Protected.PKT");
            if (!System.IO.File.Exists(pktPath))
            {
                string missing = "Güvenli kabuk PKT bulunamadı. Önce 1E1_DOWNLOADS üzerinden hediyeyi kurun/güncelleyin.";
                WriteCommandLine(missing);
                MessageBox.Show(missing, "1E1 Palette", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The feature id is the same literal used in FeatureRuntimeInfo and
            // OpenProtectedToolFolder; changing one without the others splits palette, diagnostics
            // and folder.
            OneE1PaletteManager.InstallResult result = OneE1PaletteManager.InstallOrUpdateProtectedTool(pktPath, "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B", "1E1 Genel İstinat Duvarı (Korumalı)");
            string reload;
            // Reload runs whatever the install outcome; its return value is ignored and only its
            // text is shown.
            OneE1PaletteManager.TryReload(out reload);
            // A null result is reported as text rather than thrown, and both parts are shown
            // together.
            string message = (result == null ? "Palette sonucu alınamadı." : result.Message) + "\r\n\r\n" + reload;
            // Line breaks become " | " so the whole report stays on one command line.
            WriteCommandLine(message.Replace("\r\n", " | "));
            MessageBox.Show(message,
                result != null && result.Success ? "1E1 Palette - Hazır" : "1E1 Palette - Hata",
                MessageBoxButtons.OK,
                result != null && result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        [CommandMethod("1E1_PALETTE_RELOAD", CommandFlags.Session)]
        public void ReloadOneE1Palette()
        {
            string reload;
            OneE1PaletteManager.TryReload(out reload);
            WriteCommandLine(reload);
            MessageBox.Show(reload, "1E1 Palette", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        [CommandMethod("1E1_PALETTE_INFO", CommandFlags.Session)]
        public void OneE1PaletteInfo()
        {
            string details = OneE1PaletteManager.GetResolvedPaletteRootForDiagnostics();
            // Combines palette root, CoreWF diagnostic and log path into one report.
            string text = "1E1 Tool Palette Autoloader bilgisi:\r\n" + details + "\r\n\r\nCoreWF PKT:\r\n" + ProtectedSubassemblyRuntime.GetCoreWfDiagnostic() + "\r\n\r\nLog:\r\n" + ProtectedSubassemblyDiagnostics.LogPath;
            WriteCommandLine(text.Replace("\r\n", " | "));
            MessageBox.Show(text, "1E1 Palette Bilgisi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        [CommandMethod("1E1_COREWF_INFO", CommandFlags.Session)]
        public void CoreWfInfo()
        {
            string text = ProtectedSubassemblyRuntime.GetCoreWfDiagnostic();
            WriteCommandLine(text.Replace("\r\n", " | "));
            MessageBox.Show(text, "1E1 CoreWF PKT Runtime", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }



        [CommandMethod("1E1_FEATURE_RUNTIME_INFO", CommandFlags.Session)]
        public void FeatureRuntimeInfo()
        {
            string text = ProtectedFeatureRuntimeCore.GetDiagnosticSummary()
                + "\r\nReference Feature: E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B"
                + "\r\nPalette mode: V3.7B3B FIX2 generic multi-PKT / single 1E1 palette";
            WriteCommandLine(text.Replace("\r\n", " | "));
            MessageBox.Show(text, "1E1 Multi-Feature Runtime", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        [CommandMethod("1E1_SAC_TEMPLATE_INFO", CommandFlags.Session)]
        public void LegacySacTemplateInfo()
        {
            int civilYear = CommercialClientPolicy.CurrentCivilYear;
            // Years 2024 and later skip the proxy template check; 2024 gets its own text, later
            // years a generic one.
            if (civilYear >= 2024)
            {
                // Year is formatted with the invariant culture, so 2025 always appears as "Civil
                // 3D 2025".
                string currentInfo = civilYear == 2024
                    ? "Civil 3D 2024, RC1ZA ile 2025+ ortak güncel XAML/CoreWF katalog yolunu kullanıyor.\r\n\r\n"
                      + "2024 için DLL/ProxyDllTemplate.tpl gerekli değildir; current/legacy XAML kaynak paket Matterhorn/2024 uyumlu cihaz-bağlı runtime PKT olarak hazırlanır."
                    : "Civil 3D " + civilYear.ToString(System.Globalization.CultureInfo.InvariantCulture) + " güncel CoreWF paket yolunu kullanıyor.\r\n\r\n"
                      + "ProxyDllTemplate.tpl bu Civil sürümü için gerekli değildir.";
                WriteCommandLine(currentInfo.Replace("\r\n", " | "));
                MessageBox.Show(currentInfo, "1E1 SAC Runtime", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only years before 2024 reach this check.
            string info = ProtectedSubassemblyRuntime.GetProxyTemplateDiagnostic();
            string text = "Bu kontrol Civil 3D 2020-2023 legacy DLL'li SAC yolu içindir.\r\n\r\nProxyDllTemplate:\r\n" + info + "\r\n\r\nDosya bulunamazsa legacy PKT'ler palette görünebilir ancak çalıştırılamaz.";
            WriteCommandLine(text.Replace("\r\n", " | "));
            // Icon turns to a warning only when the diagnostic starts with "HATA:", compared
            // case-insensitively.
            MessageBox.Show(text, "1E1 Legacy SAC Runtime", MessageBoxButtons.OK, info.StartsWith("HATA:", StringComparison.OrdinalIgnoreCase) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        [CommandMethod("1E1_SECURE_SA_FOLDER", CommandFlags.Session)]
        public void OpenProtectedToolFolder()
        {
            string root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(root)) root = System.IO.Path.GetTempPath();
            string folder = System.IO.Path.Combine(root, "zennorel.NET", "ProtectedRuntime", "Packages", "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B");
            // Creating the folder first lets Explorer open it even before any package is
            // installed; it does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(folder);
            // A failure to start Explorer is ignored and shows no message.
            try { System.Diagnostics.Process.Start("explorer.exe", folder); } catch { }
        }


        /// <summary>
        /// Writes to the active drawing's command line only; it is tagged so output from these
        /// commands can be told apart.
        /// </summary>
        private static void WriteCommandLine(string text)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // With no active document nothing is written; null text becomes empty.
                if (doc != null && doc.Editor != null) doc.Editor.WriteMessage("\n[1E1][KORUMALI-SA] " + (text ?? string.Empty));
            }
            catch { }
        }
    }
}
