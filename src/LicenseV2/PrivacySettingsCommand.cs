/*
 * Registers an AutoCAD command that opens a modeless preferences window for switching optional
 * usage analytics on or off. When built, the window loads the stored state to set the checkbox. On
 * save it reloads the state and writes the new consent with the current version string. It also
 * clears collected usage telemetry when consent goes from on to off.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;
using Windows = System.Windows;

namespace _valmeTia.LicenseV2
{
    public sealed class PrivacySettingsCommand
    {
        /// <summary>
        /// The Session flag runs the command in the application context rather than that of a
        /// single document; any failure while opening the window is swallowed.
        /// </summary>
        [CommandMethod("1E1_GIZLILIK", CommandFlags.Session)]
        public void OpenPrivacySettings()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, new PrivacySettingsForm(), false);
            }
            catch { }
        }
    }

    internal sealed class PrivacySettingsForm : Form
    {
        private readonly CheckBox _analytics;
        private readonly Label _status;
        public PrivacySettingsForm()
        {
            LicenseV2State state = LicenseV2State.Load();
            Text = "zennorel.NET - Gizlilik ve Veri Tercihleri";
            Width = 610; Height = 360; StartPosition = FormStartPosition.CenterScreen; MinimizeBox = false; MaximizeBox = false;
            var info = new Label { Left = 18, Top = 18, Width = 555, Height = 82, Text = "Lisans ve güvenlik verileri (zorunlu): cihaz public key'i, donanım hash özetleri, eklenti/Civil sürümü ve lisans doğrulama zamanları. Özel anahtar ve DWG/proje içeriği gönderilmez." };
            _analytics = new CheckBox { Left = 18, Top = 112, Width = 555, Height = 50, Text = "İsteğe bağlı ürün kullanım analitiğine izin veriyorum (menü/özellik kullanım adetleri).", Checked = state.AnalyticsConsent };
            var detail = new Label { Left = 18, Top = 172, Width = 555, Height = 58, Text = "Bu tercihi kapattığınızda bundan sonraki kullanım analitiği gönderilmez. Lisans doğrulaması etkilenmez." };
            _status = new Label { Left = 18, Top = 238, Width = 350, Height = 30 };
            var save = new Button { Left = 395, Top = 238, Width = 178, Height = 34, Text = "Tercihi Kaydet" };
            save.Click += delegate
            {
                // Reloads from disk instead of reusing the constructor's copy, so fields changed
                // elsewhere since the window opened are written back as they now stand.
                LicenseV2State s = LicenseV2State.Load();
                bool old = s.AnalyticsConsent;
                s.AnalyticsConsent = _analytics.Checked;
                s.AnalyticsConsentVersion = "2026-09-15-P2";
                s.Save();
                // Only a change from on to off clears telemetry; saving with consent still on, or
                // still off, leaves it untouched.
                if (old && !_analytics.Checked) Telemetry.UsageTelemetry.Clear();
                _status.Text = "Tercih kaydedildi.";
            };
            Controls.Add(info); Controls.Add(_analytics); Controls.Add(detail); Controls.Add(_status); Controls.Add(save);
        }
    }
}
