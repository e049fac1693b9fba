/*
 * Small dialog that takes a one-time migration code from the user and sends it with the device
 * public key hash through LicenseV2Client.LinkMigrationCode. It reports the outcome in a status
 * label and invokes the linked callback only on success.
 */
using System;
using System.Windows.Forms;

namespace _valmeTia.LicenseV2
{
    internal sealed class MigrationCodeForm : Form
    {
        public MigrationCodeForm(string publicKeyHash, Action linked)
        {
            Text = "zennorel.NET - Lisans Geçiş Kodu";
            Width = 520;
            Height = 245;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            var info = new Label { Left = 18, Top = 18, Width = 470, Height = 70, Text = "Eski cihaz kimliğiniz birden fazla kullanıcı kaydında bulundu. Doğru lisansa bağlanmak için zennorel.example desteğinden aldığınız tek kullanımlık geçiş kodunu girin." };
            var txt = new TextBox { Left = 18, Top = 96, Width = 300 };
            var status = new Label { Left = 18, Top = 135, Width = 470, Height = 30 };
            var btn = new Button { Left = 335, Top = 94, Width = 150, Height = 30, Text = "Kodu Doğrula" };
            btn.Click += delegate
            {
                string code = (txt.Text ?? string.Empty).Trim();
                // Inputs shorter than four characters after trimming are rejected locally, without
                // contacting the server.
                if (code.Length < 4) { status.Text = "Geçiş kodunu girin."; return; }
                btn.Enabled = false;
                // The call runs synchronously inside the click handler, so the form waits for it;
                // the button stays disabled only for that duration.
                var response = LicenseV2Client.LinkMigrationCode(publicKeyHash, code);
                btn.Enabled = true;
                // Success needs both a working transport and an "ok" field read as true; on
                // failure the server's message is shown when it is non-empty, otherwise the
                // transport error.
                if (response.TransportOk && response.IsTrue("ok"))
                {
                    status.Text = "Kod doğrulandı. Yönetici onayı bekleniyor.";
                    if (linked != null) linked();
                }
                else
                {
                    status.Text = "Kod doğrulanamadı: " + (response["message"].Length > 0 ? response["message"] : response.Error);
                }
            };
            Controls.Add(info); Controls.Add(txt); Controls.Add(status); Controls.Add(btn);
        }
    }
}
