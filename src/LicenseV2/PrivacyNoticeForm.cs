/*
 * Two-step privacy dialog: the first panel shows the data-processing notice and the second asks
 * for optional analytics consent. Both panels fill the same form, with one visible at a time.
 * Choosing either analytics button passes that choice to the supplied callback and then closes the
 * form. Closing any other way, including the not-now button, never calls it. While the dialog is
 * shown, other visible forms from this assembly are hidden, and they are shown again when it
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia.LicenseV2
{
    internal sealed class PrivacyNoticeForm : Form
    {
        /// <summary>
        /// Receives true for analytics consent and false for required data only; it may be null.
        /// </summary>
        private readonly Action<bool> _accepted;
        private readonly Panel _noticePanel;
        private readonly Panel _analyticsPanel;
        /// <summary>
        /// Guards the restore so that hidden forms are re-shown at most once.
        /// </summary>
        private bool _formsRestored;
        /// <summary>
        /// Holds the forms hidden by HideOtherPluginForms until RestoreHiddenPluginForms re-shows
        /// them and clears the list.
        /// </summary>
        private readonly List<Form> _temporarilyHiddenForms = new List<Form>();
        public PrivacyNoticeForm(Action<bool> accepted)
        {
            _accepted = accepted;
            Text = "zennorel.NET - Gizlilik ve V2 Lisans Geçişi";
            Width = 790;
            Height = 690;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = true;
            // TopMost keeps the dialog above other windows while the user decides.
            TopMost = true;
            _noticePanel = BuildNoticePanel();
            _analyticsPanel = BuildAnalyticsPanel();
            // Only the notice panel starts visible; the Next and Back buttons swap the Visible
            // flags of the two panels.
            _analyticsPanel.Visible = false;
            Controls.Add(_noticePanel);
            Controls.Add(_analyticsPanel);

            Shown += PrivacyNoticeForm_Shown;
            FormClosed += PrivacyNoticeForm_FormClosed;
        }

        /// <summary>
        /// Hides sibling forms first, then tries to raise and focus this one; activation failures
        /// are ignored so that they do not interrupt showing.
        /// </summary>
        private void PrivacyNoticeForm_Shown(object sender, EventArgs e)
        {
            HideOtherPluginForms();
            try
            {
                BringToFront();
                Activate();
                Focus();
            }
            catch { }
        }

        /// <summary>
        /// Runs whenever the form closes, including after the analytics buttons and the not-now
        /// button, since all of them end in Close.
        /// </summary>
        private void PrivacyNoticeForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            RestoreHiddenPluginForms();
        }

        private void HideOtherPluginForms()
        {
            try
            {
                // Copies OpenForms into a list before hiding anything, so the loop works on a
                // fixed snapshot rather than on the live collection.
                List<Form> openForms = new List<Form>();
                for (int i = 0; i < Application.OpenForms.Count; i++)
                {
                    Form f = Application.OpenForms[i];
                    if (f != null) openForms.Add(f);
                }

                foreach (Form f in openForms)
                {
                    // Skips this dialog, disposed forms and forms already hidden, so only forms
                    // this dialog actually hid are restored later.
                    if (f == null || f == this || f.IsDisposed || !f.Visible) continue;
                    // Limits hiding to forms whose type lives in the same assembly as this dialog;
                    // windows of the host application are left alone.
                    if (f.GetType().Assembly != typeof(PrivacyNoticeForm).Assembly) continue;
                    try
                    {
                        // The form is recorded before Hide, so it stays in the list even if Hide
                        // throws.
                        _temporarilyHiddenForms.Add(f);
                        f.Hide();
                    }
                    catch { }
                }
            }
            catch { }
        }

        private void RestoreHiddenPluginForms()
        {
            // Sets the flag before looping, so any second call, even one made during the loop,
            // returns immediately.
            if (_formsRestored) return;
            _formsRestored = true;

            foreach (Form f in _temporarilyHiddenForms)
            {
                try
                {
                    // Forms disposed while hidden are skipped, and one form failing to show does
                    // not stop the rest.
                    if (f == null || f.IsDisposed) continue;
                    f.Show();
                    f.BringToFront();
                    f.Activate();
                }
                catch { }
            }

            _temporarilyHiddenForms.Clear();
        }

        /// <summary>
        /// Builds step one: a read-only scrolling notice text, a Next button that switches to the
        /// analytics panel, and a Not now button that closes without calling the callback.
        /// </summary>
        private Panel BuildNoticePanel()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill };
            Label title = new Label
            {
                Left = 18,
                Top = 16,
                Width = 735,
                Height = 34,
                Font = new Font(Font.FontFamily, 12.0f, FontStyle.Bold),
                Text = "1 / 2  -  zennorel.NET Kişisel Verilerin İşlenmesine İlişkin Aydınlatma"
            };

            TextBox content = new TextBox
            {
                Left = 18,
                Top = 56,
                Width = 735,
                Height = 515,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                TabStop = false,
                Text =
"zennorel.NET KİŞİSEL VERİLERİN İŞLENMESİNE İLİŞKİN AYDINLATMA\r\n" +
"\r\n" +
"Veri sorumlusu: Deniz Kaya - zennorel.NET\r\n" +
"Marka / ürün: zennorel.NET\r\n" +
"İnternet sitesi: zennorel.example\r\n" +
"\r\n" +
"1. İşlenen zorunlu lisans ve güvenlik verileri\r\n" +
"zennorel.NET lisansının doğrulanması, cihaz değişikliklerinin yönetilmesi ve lisans güvenliğinin sağlanması amacıyla; cihazda oluşturulan kriptografik cihaz anahtarının yalnızca açık kısmı, donanım bileşenlerinden üretilen özet (hash) değerleri, aktivasyon ve oturum kimlikleri, lisans durumu ve hak bilgileri, zennorel.NET sürümü, Civil 3D sürümü, Windows sürüm bilgisi ile lisans doğrulama ve bağlantı zamanları işlenebilir. Kriptografik özel anahtar cihazdan gönderilmez.\r\n" +
"\r\n" +
"USB bellek ve harici HDD/SSD cihaz kimliğinin parçası yapılmaz.\r\n" +
"\r\n" +
"2. Toplanmayan proje ve içerik verileri\r\n" +
"Lisans ve güvenlik sistemi kapsamında DWG/proje içeriği, koordinatlar, nokta veya kot değerleri, proje ya da işveren adı, dosya adı veya dosya yolu, çizim geometrileri, clipboard/pano içeriği, ekran görüntüleri ve kullanıcı tarafından yazılan serbest metinler toplanmaz.\r\n" +
"\r\n" +
"3. İşleme amaçları\r\n" +
"Bu veriler; lisansın doğrulanması ve kullandırılması, yetkili cihazın tanınması, lisans haklarının güncel tutulması, yetkisiz veya kötüye kullanımın önlenmesi, teknik güvenliğin sağlanması, hata ve destek süreçlerinin yürütülmesi ve gerektiğinde hukuki yükümlülüklerin yerine getirilmesi amaçlarıyla işlenir.\r\n" +
"\r\n" +
"4. Toplama yöntemi ve hukuki sebep\r\n" +
"Veriler zennorel.NET eklentisi ve lisans sunucusu üzerinden elektronik ve otomatik yollarla elde edilir. Zorunlu lisans ve güvenlik verileri; lisans ilişkisinin kurulması veya ifası, veri sorumlusunun hukuki yükümlülükleri ve temel hak ve özgürlüklerinize zarar vermemek kaydıyla lisans güvenliğinin sağlanmasına yönelik meşru menfaat kapsamında işlenebilir.\r\n" +
"\r\n" +
"5. Aktarım\r\n" +
"Zorunlu veriler, hizmetin çalıştırılması için gerekli olduğu ölçüde sunucu/hosting ve teknik altyapı hizmeti sağlayıcılarıyla; kanunen zorunlu olması halinde yetkili kamu kurum ve kuruluşlarıyla paylaşılabilir. Veriler reklam amacıyla satılmaz.\r\n" +
"\r\n" +
"6. Saklama\r\n" +
"Veriler lisans, güvenlik, destek ve yasal yükümlülükler için gerekli süre boyunca saklanır; işleme amacı ve yasal saklama gereği sona erdiğinde uygun yöntemlerle silinir, yok edilir veya anonim hale getirilir.\r\n" +
"\r\n" +
"7. Haklarınız\r\n" +
"6698 sayılı Kişisel Verilerin Korunması Kanunu'nun 11. maddesi kapsamındaki haklarınızı kullanabilirsiniz. Başvuru ve iletişim için zennorel.example üzerinde yayımlanan güncel iletişim kanallarını kullanabilirsiniz.\r\n" +
"\r\n" +
"Bu aydınlatma, isteğe bağlı ürün kullanım analitiği için açık rıza anlamına gelmez. Ürün analitiği bir sonraki adımda ayrı olarak ve isteğe bağlı biçimde sorulur.\r\n" +
"\r\n" +
"Aydınlatma sürümü: 2026-09-15-P2"
            };

            Button next = new Button { Left = 452, Top = 592, Width = 145, Height = 38, Text = "Devam Et" };
            next.Click += delegate
            {
                // Panels are swapped rather than rebuilt, so going back with Back shows the same
                // notice instance.
                _noticePanel.Visible = false;
                _analyticsPanel.Visible = true;
                try { BringToFront(); Activate(); } catch { }
            };

            Button later = new Button { Left = 608, Top = 592, Width = 145, Height = 38, Text = "Şimdi Değil" };
            // Closing here bypasses Accept, so the callback is never invoked for this choice.
            later.Click += delegate { Close(); };

            panel.Controls.Add(title);
            panel.Controls.Add(content);
            panel.Controls.Add(next);
            panel.Controls.Add(later);
            return panel;
        }

        /// <summary>
        /// Builds step two: a Back button that returns to the notice and two buttons that both
        /// finish the dialog through Accept with opposite values.
        /// </summary>
        private Panel BuildAnalyticsPanel()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill };
            Label title = new Label
            {
                Left = 18,
                Top = 16,
                Width = 735,
                Height = 34,
                Font = new Font(Font.FontFamily, 12.0f, FontStyle.Bold),
                Text = "2 / 2  -  İsteğe Bağlı Ürün Kullanım Analitiği"
            };
            TextBox content = new TextBox
            {
                Left = 18,
                Top = 56,
                Width = 735,
                Height = 500,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                TabStop = false,
                Text =
"İSTEĞE BAĞLI ÜRÜN KULLANIM ANALİTİĞİ\r\n" +
"\r\n" +
"Bu bölüm zorunlu lisans doğrulamasından ayrıdır. Analitik verilerin gönderilmesi yalnızca sizin seçiminizle etkinleşir.\r\n" +
"\r\n" +
"Analitiğe izin verirseniz zennorel.NET'i geliştirmek, hangi araçların daha çok kullanıldığını anlamak ve geliştirme önceliklerini belirlemek amacıyla yalnızca önceden tanımlı özellik/menü kimlikleri ve bunların kullanım adetleri ile zennorel.NET ve Civil 3D sürüm bilgileri gönderilebilir. Bu teknik kullanım kayıtları mevcut lisans/aktivasyon kaydıyla ilişkilendirilebilir.\r\n" +
"\r\n" +
"Örnek: 1E1_MENFEZ_MODULU = 4 kullanım.\r\n" +
"\r\n" +
"Analitik kapsamında DWG/proje içeriği, koordinatlar, nokta veya kot değerleri, proje/işveren adı, dosya adı veya yolu, çizim geometrileri, clipboard/pano içeriği, ekran görüntüleri veya kullanıcı tarafından girilen serbest metinler gönderilmez.\r\n" +
"\r\n" +
"\"Analitiğe İzin Ver\" seçeneği isteğe bağlı ürün kullanım analitiğine izin verir. \"Yalnız Zorunlu Veriler\" seçeneği analitiği kapalı tutar; lisansınızı ve eklentiyi kullanmanız bu nedenle sınırlandırılmaz.\r\n" +
"\r\n" +
"Tercihinizi daha sonra 1E1_GIZLILIK komutundan değiştirebilirsiniz.\r\n" +
"\r\n" +
"Analitik izin sürümü: 2026-09-15-P2"
            };

            Button back = new Button { Left = 18, Top = 580, Width = 110, Height = 44, Text = "← Geri" };
            back.Click += delegate
            {
                _analyticsPanel.Visible = false;
                _noticePanel.Visible = true;
                try { BringToFront(); Activate(); } catch { }
            };

            Button yes = new Button { Left = 348, Top = 580, Width = 195, Height = 44, Text = "Analitiğe İzin Ver" };
            yes.Click += delegate { Accept(true); };

            Button no = new Button { Left = 556, Top = 580, Width = 197, Height = 44, Text = "Yalnız Zorunlu Veriler" };
            no.Click += delegate { Accept(false); };

            panel.Controls.Add(title);
            panel.Controls.Add(content);
            panel.Controls.Add(back);
            panel.Controls.Add(yes);
            panel.Controls.Add(no);
            return panel;
        }
        /// <summary>
        /// Invokes the callback before Close, so the choice is delivered before the hidden forms
        /// are restored; with a null callback the form just closes.
        /// </summary>
        private void Accept(bool analytics)
        {
            if (_accepted != null) _accepted(analytics);
            Close();
        }
    }
}
