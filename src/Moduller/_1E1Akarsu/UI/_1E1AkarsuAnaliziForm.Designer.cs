using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using _valmeTia.Moduller._1E1Akarsu.Application;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Services;

namespace _valmeTia.Moduller._1E1Akarsu.UI
{
    public partial class _1E1AkarsuAnaliziForm
    {
        private System.ComponentModel.IContainer components = null;

        private TableLayoutPanel root, header, main, leftHost;
        private Label lblBaslik, lblAltBaslik, lblDurum, lblModelDurumu, lblOzet, lblHidrolikOzet;
        private TreeView treeProje;
        private FlowLayoutPanel leftButtons, geoButtons, senaryoButtons, sonucButtons;
        private Button btnKaydet, btnYukle, btnYedektenYukle, btnYuzeySec, btnEksenSec, btnAkisTers, btnOnizle, btnOlustur;
        private Button btnKesitEditoru, btnRiverStation, btnKesitYenidenKes, btnSenaryoVarsayilan, btnSenaryoEkle, btnSenaryoSil;
        private Button btnHidrolikHesapMakinesi, btnHidrolikAnaliz, btnTumSenaryolariHesapla, btnAnalizIptal, btnSonucTemizle, btnFloodMap, btnProfileView;
        private Button btnKarsilastir, btnCsv, btnModelDogrula, btnAgEditoru, btnYapiEditoru, btnBoundaryEditoru, btnKontrolMerkezi, btnSenaryoEditoru;
        private ProgressBar prgAnaliz;
        private Label lblAnalizIlerleme;
        private TabControl tabs;
        private TabPage tabProje, tabGeometri, tabKesitler, tabSenaryolar, tabHidrolik, tabYapilar, tabSonuclar, tabKontrol;
        private DataGridView gridKontrol;
        private TextBox txtProjeAdi;
        private ComboBox cmbYuzey, cmbEksen, cmbAktifReach, cmbHidrolikSenaryo, cmbAkisRejimi, cmbSinirKosulu;
        private NumericUpDown nudTemelAralik, nudMinAralik, nudSolGenislik, nudSagGenislik, nudOrnekAraligi;
        private NumericUpDown nudSolN, nudKanalN, nudSagN, nudSinirDegeri, nudEnerjiEgimi;
        private CheckBox chkAdaptif, chkCivilKesit;
        private GroupBox grpAkis, grpAyarlar, grpManning, grpAnaliz;
        private Label lblAkisYon;
        private DataGridView gridKesitler, gridSenaryolar, gridSonuclar, gridYapilar;

        /// <summary>
        /// Her analiz başlatılışında yeni bir kaynak üretilir.
        /// </summary>
        private System.Threading.CancellationTokenSource _analizCts;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            root = new TableLayoutPanel(); header = new TableLayoutPanel(); main = new TableLayoutPanel();
            leftHost = new TableLayoutPanel();
            lblBaslik = new Label(); lblAltBaslik = new Label(); lblDurum = new Label();
            lblModelDurumu = new Label(); lblOzet = new Label(); lblHidrolikOzet = new Label();
            treeProje = new TreeView(); leftButtons = new FlowLayoutPanel(); geoButtons = new FlowLayoutPanel(); senaryoButtons = new FlowLayoutPanel(); sonucButtons = new FlowLayoutPanel();
            btnKaydet = new Button(); btnYukle = new Button(); btnYuzeySec = new Button(); btnEksenSec = new Button(); btnAkisTers = new Button();
            btnOnizle = new Button(); btnOlustur = new Button(); btnKesitEditoru = new Button(); btnRiverStation = new Button(); btnKesitYenidenKes = new Button();
            btnSenaryoVarsayilan = new Button(); btnSenaryoEkle = new Button(); btnSenaryoSil = new Button();
            btnHidrolikHesapMakinesi = new Button(); btnHidrolikAnaliz = new Button(); btnTumSenaryolariHesapla = new Button(); btnSonucTemizle = new Button();
            btnFloodMap = new Button(); btnProfileView = new Button(); btnKarsilastir = new Button(); btnCsv = new Button();
            btnModelDogrula = new Button(); btnAgEditoru = new Button(); btnYapiEditoru = new Button(); btnBoundaryEditoru = new Button(); btnKontrolMerkezi = new Button(); btnSenaryoEditoru = new Button(); btnAnalizIptal = new Button(); btnYedektenYukle = new Button();
            prgAnaliz = new ProgressBar(); lblAnalizIlerleme = new Label();
            tabs = new TabControl();
            tabProje = new TabPage("Proje"); tabGeometri = new TabPage("Geometri"); tabKesitler = new TabPage("Kesitler");
            tabSenaryolar = new TabPage("Senaryolar"); tabHidrolik = new TabPage("Hidrolik"); tabYapilar = new TabPage("Yapılar"); tabSonuclar = new TabPage("Sonuçlar"); tabKontrol = new TabPage("Kontrol");
            gridKontrol = new DataGridView();
            txtProjeAdi = new TextBox();
            cmbYuzey = new ComboBox(); cmbEksen = new ComboBox(); cmbAktifReach = new ComboBox(); cmbHidrolikSenaryo = new ComboBox(); cmbAkisRejimi = new ComboBox(); cmbSinirKosulu = new ComboBox();
            nudTemelAralik = new NumericUpDown(); nudMinAralik = new NumericUpDown(); nudSolGenislik = new NumericUpDown(); nudSagGenislik = new NumericUpDown(); nudOrnekAraligi = new NumericUpDown();
            nudSolN = new NumericUpDown(); nudKanalN = new NumericUpDown(); nudSagN = new NumericUpDown(); nudSinirDegeri = new NumericUpDown(); nudEnerjiEgimi = new NumericUpDown();
            chkAdaptif = new CheckBox(); chkCivilKesit = new CheckBox();
            grpAkis = new GroupBox(); grpAyarlar = new GroupBox(); grpManning = new GroupBox(); grpAnaliz = new GroupBox(); lblAkisYon = new Label();
            gridKesitler = Grid(); gridSenaryolar = Grid(); gridSonuclar = Grid(); gridYapilar = Grid();

            SuspendLayout();
            // Root / header
            root.Dock = DockStyle.Fill; root.Padding = new Padding(14); root.ColumnCount = 1; root.RowCount = 3;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            header.Dock = DockStyle.Fill; header.ColumnCount = 1; header.RowCount = 2; header.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lblBaslik.Text = "Akarsu ve Taşkın Araçları"; lblBaslik.Font = new Font("Segoe UI", 18F, FontStyle.Bold); lblBaslik.Dock = DockStyle.Fill; lblBaslik.TextAlign = ContentAlignment.MiddleLeft;
            lblAltBaslik.Text = "V02.3 • Üretim mimarisi • Kesit / River Station / senaryo / boundary / kalite / progress-cancel"; lblAltBaslik.Dock = DockStyle.Fill; lblAltBaslik.TextAlign = ContentAlignment.MiddleLeft;
            header.Controls.Add(lblBaslik, 0, 0); header.Controls.Add(lblAltBaslik, 0, 1);

            // Main
            main.Dock = DockStyle.Fill; main.ColumnCount = 2; main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320)); main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            leftHost.Dock = DockStyle.Fill; leftHost.Padding = new Padding(0, 0, 12, 0); leftHost.RowCount = 4; leftHost.ColumnCount = 1;
            leftHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); leftHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); leftHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 122)); leftHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            treeProje.Dock = DockStyle.Fill; treeProje.HideSelection = false;
            lblModelDurumu.Text = "○ Model bekliyor"; lblModelDurumu.Dock = DockStyle.Fill; lblModelDurumu.TextAlign = ContentAlignment.MiddleLeft;
            leftButtons.Dock = DockStyle.Fill; leftButtons.WrapContents = true; leftButtons.FlowDirection = FlowDirection.LeftToRight; leftButtons.Padding = new Padding(0, 5, 0, 0); leftButtons.AutoScroll = true;
            Btn(btnKaydet, "DWG'ye Kaydet", 140, 34, btnKaydet_Click); Btn(btnYukle, "DWG'den Yükle", 140, 34, btnYukle_Click);
            Btn(btnYedektenYukle, "Yedekten Yükle", 140, 34, btnYedektenYukle_Click);
            leftButtons.Controls.Add(btnKaydet); leftButtons.Controls.Add(btnYukle); leftButtons.Controls.Add(btnYedektenYukle);
            var lblNot = new Label() { Text = "Hesap motoru DWG kilidi tutmaz. Civil 3D yazma işlemleri kısa transaction ile yapılır.", Dock = DockStyle.Fill, ForeColor = Color.DimGray, AutoEllipsis = true, Padding = new Padding(0, 4, 0, 0) };
            leftHost.Controls.Add(treeProje, 0, 0); leftHost.Controls.Add(lblModelDurumu, 0, 1); leftHost.Controls.Add(leftButtons, 0, 2); leftHost.Controls.Add(lblNot, 0, 3);

            tabs.Dock = DockStyle.Fill; tabs.Padding = new Point(12, 5); tabs.TabPages.AddRange(new[] { tabProje, tabGeometri, tabKesitler, tabSenaryolar, tabHidrolik, tabYapilar, tabSonuclar, tabKontrol });
            BuildProje(); BuildGeometri(); BuildKesitler(); BuildSenaryolar(); BuildHidrolik(); BuildYapilar(); BuildSonuclar(); BuildKontrol();
            main.Controls.Add(leftHost, 0, 0); main.Controls.Add(tabs, 1, 0);

            lblDurum.Text = "Hazır."; lblDurum.Dock = DockStyle.Fill; lblDurum.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(header, 0, 0); root.Controls.Add(main, 0, 1); root.Controls.Add(lblDurum, 0, 2);

            Controls.Add(root);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1500, 920);
            MinimumSize = new Size(1280, 800);
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = true; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "zennorel.NET - Akarsu ve Taşkın Araçları";
            ResumeLayout(false);
        }

        private void BuildProje()
        {
            var p = NewTable(5);
            p.RowStyles.Clear();
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.ColumnCount = 3; p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            Row(p, "Proje adı", txtProjeAdi, null, 0);
            Row(p, "Arazi yüzeyi", cmbYuzey, btnYuzeySec, 1);
            Btn(btnYuzeySec, "Ekrandan Seç", 130, 34, btnYuzeySec_Click);
            cmbYuzey.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbYuzey.SelectedIndexChanged += cmbYuzey_SelectedIndexChanged;
            cmbYuzey.DropDown += cmbYuzey_DropDown;
            Btn(btnModelDogrula, "Modeli Doğrula", 140, 36, btnModelDogrula_Click);
            var quality = new FlowLayoutPanel() { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
            quality.Controls.Add(btnModelDogrula);
            p.Controls.Add(new Label() { Text = "Kalite kontrol", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
            p.Controls.Add(quality, 1, 2); p.SetColumnSpan(quality, 2);
            p.Controls.Add(new Label() { Text = "Proje verisi DWG içinde tutulur. Hidrolik hesap çekirdeği AutoCAD ObjectId/DocumentLock bağımlılığı olmadan çalışır.", Dock = DockStyle.Fill, ForeColor = Color.DimGray }, 0, 3);
            p.SetColumnSpan(p.GetControlFromPosition(0, 3), 3);
            tabProje.Controls.Add(p);
        }

        private void BuildGeometri()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 5 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 145));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 315));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var reachBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 0, 0, 8) };
            reachBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            reachBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            reachBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            reachBar.Controls.Add(new Label { Text = "Aktif Reach", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            cmbAktifReach.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbAktifReach.Dock = DockStyle.Fill;
            cmbAktifReach.Margin = new Padding(4, 8, 8, 8);
            cmbAktifReach.SelectedIndexChanged += cmbAktifReach_SelectedIndexChanged;
            reachBar.Controls.Add(cmbAktifReach, 1, 0);
            Btn(btnAgEditoru, "Akarsu Ağı Editörü", 160, 36, btnAgEditoru_Click);
            btnAgEditoru.Dock = DockStyle.Fill;
            btnAgEditoru.Margin = new Padding(4, 5, 4, 5);
            reachBar.Controls.Add(btnAgEditoru, 2, 0);
            layout.Controls.Add(reachBar, 0, 0);

            grpAkis.Text = "Akış yönü";
            grpAkis.Dock = DockStyle.Fill;
            grpAkis.Padding = new Padding(14, 10, 14, 12);
            grpAkis.Margin = new Padding(8, 0, 0, 0);
            var akis = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(4) };
            akis.RowStyles.Add(new RowStyle(SizeType.Percent, 52));
            akis.RowStyles.Add(new RowStyle(SizeType.Percent, 48));
            lblAkisYon.Dock = DockStyle.Fill;
            lblAkisYon.TextAlign = ContentAlignment.MiddleLeft;
            lblAkisYon.Padding = new Padding(4, 0, 4, 0);
            Btn(btnAkisTers, "Akış yönünü ters çevir", 260, 38, btnAkisTers_Click);
            btnAkisTers.Dock = DockStyle.Fill;
            btnAkisTers.Margin = new Padding(4, 4, 4, 4);
            akis.Controls.Add(lblAkisYon, 0, 0);
            akis.Controls.Add(btnAkisTers, 0, 1);
            grpAkis.Controls.Add(akis);

            var topRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 0, 12) };
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));

            var surface = new GroupBox { Text = "Akarsu ekseni / güzergah", Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 12), Margin = new Padding(0, 0, 8, 0) };
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(4) };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var axisLabel = new Label { Text = "Akarsu ekseni", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            cmbEksen.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbEksen.Dock = DockStyle.Fill;
            cmbEksen.Margin = new Padding(4, 9, 8, 8);
            cmbEksen.SelectedIndexChanged += cmbEksen_SelectedIndexChanged;
            cmbEksen.DropDown += cmbEksen_DropDown;
            Btn(btnEksenSec, "Ekrandan Seç", 125, 36, btnEksenSec_Click);
            btnEksenSec.Dock = DockStyle.Fill;
            btnEksenSec.Margin = new Padding(4, 6, 4, 6);
            var axisHint = new Label { Text = "Aktif DWG'deki Alignment listesinden seçin veya çizim ekranından güzergahı gösterin.", Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            left.Controls.Add(axisLabel, 0, 0);
            left.Controls.Add(cmbEksen, 1, 0);
            left.Controls.Add(btnEksenSec, 2, 0);
            left.Controls.Add(axisHint, 0, 1);
            left.SetColumnSpan(axisHint, 3);
            surface.Controls.Add(left);

            topRow.Controls.Add(surface, 0, 0);
            topRow.Controls.Add(grpAkis, 1, 0);
            layout.Controls.Add(topRow, 0, 1);

            grpAyarlar.Text = "Enkesit üretim ayarları";
            grpAyarlar.Dock = DockStyle.Fill;
            grpAyarlar.Padding = new Padding(16, 12, 16, 14);
            grpAyarlar.Margin = new Padding(0, 0, 0, 12);
            var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(4) };
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var keseler = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(8, 8, 18, 8), Margin = new Padding(0, 0, 8, 0) };
            keseler.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62)); keseler.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            keseler.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f)); keseler.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f)); keseler.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34f));
            NumericRow(keseler, 0, "Temel kesit aralığı (m)", nudTemelAralik, 1, 1000, 20, 1);
            NumericRow(keseler, 1, "Minimum aralık (m)", nudMinAralik, 0.5m, 1000, 5, 1);
            NumericRow(keseler, 2, "Yüzey örnek aralığı (m)", nudOrnekAraligi, 0.1m, 100, 1, 1);
            var seritler = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(18, 8, 8, 8), Margin = new Padding(8, 0, 0, 0) };
            seritler.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62)); seritler.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            seritler.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            seritler.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            seritler.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            seritler.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            NumericRow(seritler, 0, "Sol genişlik (m)", nudSolGenislik, 1, 5000, 50, 1);
            NumericRow(seritler, 1, "Sağ genişlik (m)", nudSagGenislik, 1, 5000, 50, 1);
            chkAdaptif.Text = "Kurplarda adaptif kesit sıklaştır"; chkAdaptif.Checked = true; chkAdaptif.Dock = DockStyle.Fill; chkAdaptif.Padding = new Padding(4, 0, 0, 0); chkAdaptif.CheckedChanged += AyarDegisti;
            seritler.Controls.Add(chkAdaptif, 0, 2); seritler.SetColumnSpan(chkAdaptif, 2);
            chkCivilKesit.Text = "Seçili yüzeyi Civil 3D kesit kaynağı yap"; chkCivilKesit.Checked = true; chkCivilKesit.Dock = DockStyle.Fill; chkCivilKesit.Padding = new Padding(4, 0, 0, 0); chkCivilKesit.CheckedChanged += AyarDegisti;
            seritler.Controls.Add(chkCivilKesit, 0, 3); seritler.SetColumnSpan(chkCivilKesit, 2);
            inner.Controls.Add(keseler, 0, 0); inner.Controls.Add(seritler, 1, 0);
            grpAyarlar.Controls.Add(inner);
            layout.Controls.Add(grpAyarlar, 0, 2);

            geoButtons.Dock = DockStyle.Fill; geoButtons.FlowDirection = FlowDirection.LeftToRight; geoButtons.WrapContents = false; geoButtons.Padding = new Padding(4, 8, 0, 4);
            Btn(btnOnizle, "Önizleme / Analiz", 235, 44, btnOnizle_Click);
            Btn(btnOlustur, "Civil 3D Nesnelerini Oluştur", 300, 44, btnOlustur_Click);
            btnOnizle.Margin = new Padding(0, 0, 10, 0);
            btnOlustur.Margin = new Padding(0, 0, 10, 0);
            var lblGeoNot = new Label { Text = "İş akışı: ekseni seç → akış yönünü doğrula → ayarları kontrol et → Önizleme / Analiz → Civil 3D nesnelerini oluştur.", AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(10, 12, 0, 0) };
            geoButtons.Controls.Add(btnOnizle); geoButtons.Controls.Add(btnOlustur); geoButtons.Controls.Add(lblGeoNot);
            layout.Controls.Add(geoButtons, 0, 3);

            var panelFill = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 8, 8) };
            var gelecek = new Label { Text = "Geometri hazır olduğunda Reach, Junction ve ek geometri araçları bu alana eklenebilir.", Dock = DockStyle.Top, Height = 26, ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleLeft }; panelFill.Controls.Add(gelecek);
            layout.Controls.Add(panelFill, 0, 4);
            tabGeometri.Padding = new Padding(3);
            tabGeometri.Controls.Add(layout);
        }

        private void BuildKesitler()
        {
            var p = NewTable(2); p.RowStyles.Clear(); p.RowStyles.Add(new RowStyle(SizeType.Absolute, 64)); p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var buttons = new FlowLayoutPanel() { Dock = DockStyle.Fill, WrapContents = false }; lblOzet.AutoSize = true; lblOzet.Padding = new Padding(0, 10, 16, 0);
            Btn(btnKesitEditoru, "Gelişmiş Kesit Editörü", 170, 36, btnKesitEditoru_Click);
            Btn(btnRiverStation, "River Station / Renumber", 180, 36, btnRiverStation_Click);
            Btn(btnKesitYenidenKes, "Yüzeyden Yeniden Kes", 160, 36, btnKesitYenidenKes_Click);
            buttons.Controls.Add(lblOzet); buttons.Controls.Add(btnKesitEditoru); buttons.Controls.Add(btnRiverStation); buttons.Controls.Add(btnKesitYenidenKes);
            p.Controls.Add(buttons, 0, 0); p.Controls.Add(gridKesitler, 0, 1); tabKesitler.Controls.Add(p);
        }

        private void BuildSenaryolar()
        {
            var p = NewTable(2); p.RowStyles.Clear(); p.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            senaryoButtons.Dock = DockStyle.Fill; senaryoButtons.WrapContents = false;
            Btn(btnSenaryoEditoru, "Gelişmiş Senaryo Editörü", 185, 36, btnSenaryoEditoru_Click);
            Btn(btnSenaryoVarsayilan, "Q20 / Q50 / Q100", 150, 36, btnSenaryoVarsayilan_Click);
            Btn(btnSenaryoEkle, "+ Özel Senaryo", 125, 36, btnSenaryoEkle_Click);
            Btn(btnSenaryoSil, "Seçileni Sil", 110, 36, btnSenaryoSil_Click);
            senaryoButtons.Controls.Add(btnSenaryoEditoru); senaryoButtons.Controls.Add(btnSenaryoVarsayilan); senaryoButtons.Controls.Add(btnSenaryoEkle); senaryoButtons.Controls.Add(btnSenaryoSil);
            p.Controls.Add(senaryoButtons, 0, 0);
            gridSenaryolar.ReadOnly = false;
            gridSenaryolar.CellEndEdit += gridSenaryolar_CellEndEdit;
            gridSenaryolar.CurrentCellDirtyStateChanged += gridSenaryolar_CurrentCellDirtyStateChanged;
            p.Controls.Add(gridSenaryolar, 0, 1);
            tabSenaryolar.Controls.Add(p);
        }

        private void BuildHidrolik()
        {
            var p = NewTable(4); p.RowStyles.Clear();
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var top = NewTable(1); top.ColumnCount = 2; top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.Controls.Add(new Label { Text = "Hesap senaryosu", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            cmbHidrolikSenaryo.DropDownStyle = ComboBoxStyle.DropDownList; cmbHidrolikSenaryo.Dock = DockStyle.Fill; cmbHidrolikSenaryo.SelectedIndexChanged += cmbHidrolikSenaryo_SelectedIndexChanged;
            top.Controls.Add(cmbHidrolikSenaryo, 1, 0);
            p.Controls.Add(top, 0, 0);

            var input = NewTable(1); input.ColumnCount = 2; input.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); input.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grpManning.Text = "Manning n"; grpManning.Dock = DockStyle.Fill;
            var manRows = NewTable(3); manRows.ColumnCount = 2;
            NumericRow(manRows, 0, "Sol taşkın alanı n", nudSolN, 0.005m, 0.3m, 0.05m, 3);
            NumericRow(manRows, 1, "Ana kanal n", nudKanalN, 0.005m, 0.3m, 0.035m, 3);
            NumericRow(manRows, 2, "Sağ taşkın alanı n", nudSagN, 0.005m, 0.3m, 0.05m, 3);
            grpManning.Controls.Add(manRows);
            input.Controls.Add(grpManning, 0, 0);
            grpAnaliz.Text = "Analiz planı / sınır koşulu"; grpAnaliz.Dock = DockStyle.Fill;
            var analiz = NewTable(4); analiz.ColumnCount = 2; analiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52)); analiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            ComboRow(analiz, 0, "Akış rejimi", cmbAkisRejimi);
            ComboRow(analiz, 1, "Sınır koşulu", cmbSinirKosulu);
            NumericRow(analiz, 2, "Bilinen su kotu / değer", nudSinirDegeri, -10000, 10000, 0, 3);
            NumericRow(analiz, 3, "Enerji eğimi", nudEnerjiEgimi, 0.000001m, 1m, 0.001m, 6);
            grpAnaliz.Controls.Add(analiz);
            input.Controls.Add(grpAnaliz, 1, 0);
            p.Controls.Add(input, 0, 1);

            var buttons = new FlowLayoutPanel() { Dock = DockStyle.Fill, WrapContents = false };
            Btn(btnHidrolikHesapMakinesi, "Hidrolik Hesap Makinesi", 185, 36, btnHidrolikHesapMakinesi_Click);
            Btn(btnBoundaryEditoru, "Boundary / Q-H Editörü", 175, 36, btnBoundaryEditoru_Click);
            Btn(btnHidrolikAnaliz, "Seçili Senaryoyu Hesapla", 180, 36, btnHidrolikAnaliz_Click);
            Btn(btnTumSenaryolariHesapla, "Aktif Senaryoları Hesapla", 180, 36, btnTumSenaryolariHesapla_Click);
            Btn(btnAnalizIptal, "İptal", 85, 36, btnAnalizIptal_Click); btnAnalizIptal.Enabled = false;
            buttons.Controls.Add(btnHidrolikHesapMakinesi); buttons.Controls.Add(btnBoundaryEditoru); buttons.Controls.Add(btnHidrolikAnaliz); buttons.Controls.Add(btnTumSenaryolariHesapla); buttons.Controls.Add(btnAnalizIptal);
            p.Controls.Add(buttons, 0, 2);

            var progressArea = new TableLayoutPanel { Dock = DockStyle.Top, Height = 86, ColumnCount = 1, RowCount = 3, Padding = new Padding(4, 8, 4, 0) };
            lblHidrolikOzet.Dock = DockStyle.Fill;
            prgAnaliz.Dock = DockStyle.Top; prgAnaliz.Height = 20; prgAnaliz.Minimum = 0; prgAnaliz.Maximum = 100;
            lblAnalizIlerleme.Text = "Hazır"; lblAnalizIlerleme.Dock = DockStyle.Fill; lblAnalizIlerleme.ForeColor = Color.DimGray;
            progressArea.Controls.Add(lblHidrolikOzet, 0, 0);
            progressArea.Controls.Add(prgAnaliz, 0, 1);
            progressArea.Controls.Add(lblAnalizIlerleme, 0, 2);
            p.Controls.Add(progressArea, 0, 3);
            tabHidrolik.Controls.Add(p);
        }

        private void BuildYapilar()
        {
            var p = NewTable(2); p.RowStyles.Clear(); p.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var buttons = new FlowLayoutPanel() { Dock = DockStyle.Fill };
            Btn(btnYapiEditoru, "Yapıları Tanımla / Düzenle", 210, 36, btnYapiEditoru_Click);
            buttons.Controls.Add(btnYapiEditoru);
            buttons.Controls.Add(new Label { Text = "Köprü / menfez / savak tanımları proje içinde saklanır; doğrulanmış yapı solver'ı etkinleşene kadar sonuç hesabına katılmaz.", AutoSize = true, ForeColor = Color.DarkOrange, Padding = new Padding(12, 10, 0, 0) });
            p.Controls.Add(buttons, 0, 0); p.Controls.Add(gridYapilar, 0, 1); tabYapilar.Controls.Add(p);
        }

        private void BuildSonuclar()
        {
            var p = NewTable(3); p.RowStyles.Clear(); p.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); p.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var buttons = new FlowLayoutPanel() { Dock = DockStyle.Fill };
            Btn(btnSonucTemizle, "Sonuçları Temizle", 135, 32, btnSonucTemizle_Click); Btn(btnKarsilastir, "Q Senaryolarını Karşılaştır", 190, 32, btnKarsilastir_Click); Btn(btnCsv, "CSV Dışa Aktar", 125, 32, btnCsv_Click);
            buttons.Controls.Add(btnSonucTemizle); buttons.Controls.Add(btnKarsilastir); buttons.Controls.Add(btnCsv);
            var lower = new FlowLayoutPanel() { Dock = DockStyle.Fill }; Btn(btnProfileView, "Civil 3D WSE Profil Görünümü", 215, 32, btnProfileView_Click); Btn(btnFloodMap, "WSE + Taşkın + Derinlik Yüzeyi", 230, 32, btnFloodMap_Click);
            lower.Controls.Add(btnProfileView); lower.Controls.Add(btnFloodMap);
            p.Controls.Add(buttons, 0, 0); p.Controls.Add(lower, 0, 1); p.Controls.Add(gridSonuclar, 0, 2); tabSonuclar.Controls.Add(p);
        }

        private TableLayoutPanel NewTable(int rows)
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = rows, ColumnCount = 1 };
            for (int i = 0; i < rows; i++) t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows)); return t;
        }
        private DataGridView Grid() { return new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window, ReadOnly = true }; }
        private void Btn(Button b, string text, int w, int h, System.EventHandler e) { b.Text = text; b.Width = w; b.Height = h; b.Click += e; }
        private void Row(TableLayoutPanel t, string label, Control c, Control b, int row)
        {
            var l = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            c.Dock = DockStyle.Fill; t.Controls.Add(l, 0, row); t.Controls.Add(c, 1, row); if (b != null) { b.Dock = DockStyle.Fill; t.Controls.Add(b, 2, row); }
        }
        private void NumericRow(TableLayoutPanel t, int row, string label, NumericUpDown n, decimal min, decimal max, decimal val, int dec)
        {
            var l = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            n.Minimum = min; n.Maximum = max; n.Value = val; n.DecimalPlaces = dec; n.Increment = dec >= 3 ? 0.001m : (dec > 0 ? 0.5m : 1); n.Dock = DockStyle.Fill; n.ValueChanged += AyarDegisti;
            t.Controls.Add(l, 0, row); t.Controls.Add(n, 1, row);
        }
        private void ComboRow(TableLayoutPanel t, int row, string label, ComboBox c)
        {
            var l = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            c.DropDownStyle = ComboBoxStyle.DropDownList; c.Dock = DockStyle.Fill; c.SelectedIndexChanged += AyarDegisti; t.Controls.Add(l, 0, row); t.Controls.Add(c, 1, row);
        }

        private void BuildKontrol()
        {
            var p = NewTable(2); p.RowStyles.Clear(); p.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var h = new FlowLayoutPanel() { Dock = DockStyle.Fill };
            Btn(btnKontrolMerkezi, "Kontrol / Kalite Merkezi", 190, 36, btnKontrolMerkezi_Click);
            h.Controls.Add(btnKontrolMerkezi);
            h.Controls.Add(new Label() { AutoSize = true, Padding = new Padding(12, 10, 0, 0), Text = "Dirty State, solver uyarıları, ara kesit önerileri ve taşkın kalite durumu." });
            gridKontrol.Dock = DockStyle.Fill; gridKontrol.ReadOnly = true; gridKontrol.AllowUserToAddRows = false; gridKontrol.AllowUserToDeleteRows = false; gridKontrol.RowHeadersVisible = false; gridKontrol.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; gridKontrol.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            p.Controls.Add(h, 0, 0); p.Controls.Add(gridKontrol, 0, 1); tabKontrol.Controls.Add(p);
        }

        private void btnSenaryoEditoru_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            var f = new FlowScenarioEditor._1E1AkarsuDebiSenaryoEditoruForm(d);
            f.FormClosed += (s, a) => Yenile(); Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }
        private void btnBoundaryEditoru_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            var f = new BoundaryEditor._1E1AkarsuSinirKosuluEditoruForm(d);
            f.FormClosed += (s, a) => Yenile(); Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }
        private void btnRiverStation_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            var f = new _1E1AkarsuRiverStationForm(d);
            f.FormClosed += (s, a) => Yenile(); Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }
        private void btnKontrolMerkezi_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            var f = new Quality._1E1AkarsuKontrolForm(d);
            f.FormClosed += (s, a) => Yenile(); Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }

        private void btnAnalizIptal_Click(object sender, EventArgs e)
        {
            if (_analizCts != null && !_analizCts.IsCancellationRequested)
            {
                _analizCts.Cancel();
                DurumYaz("Hidrolik analiz iptal ediliyor...");
            }
        }

        private void btnYedektenYukle_Click(object sender, EventArgs e)
        {
            KomutKuyrukla("1E1_AKARSU_YEDEKTEN_YUKLE");
        }

        private async Task SeciliAnalizAsync()
        {
            HidrolikAyarlariDurumaAktar();
            var d = Durum(); var s = SeciliSenaryo(d); if (d == null || s == null) return;
            if (d.OnizlemeKesitleri == null || d.OnizlemeKesitleri.Count(x => x.Gecerli) < 2)
            {
                MessageBox.Show("1D steady analiz için en az iki geçerli kesit gerekir.", "1E1 Akarsu"); return;
            }
            _analizCts = new System.Threading.CancellationTokenSource();
            AnalizUI(true);
            try
            {
                var snapshot = _1E1AkarsuSnapshotBuilder.Olustur(d, s.Id);
                var progress = new Progress<_1E1AkarsuAnalizIlerlemesi>(x =>
                {
                    prgAnaliz.Value = Math.Max(0, Math.Min(100, x.Yuzde));
                    lblAnalizIlerleme.Text = x.SenaryoAdi + " • " + x.TamamlananKesit + "/" + x.ToplamKesit + " • " + x.Asama;
                    DurumYaz(lblAnalizIlerleme.Text);
                });
                var result = await _1E1AkarsuAnalizKoordinatoru.HesaplaAsync(snapshot, d.Proje.KaliteAyarlari, progress, _analizCts.Token);
                d.Proje.SonucSetleri.RemoveAll(x => x.ReachId == result.ReachId && x.SenaryoId == result.SenaryoId);
                d.Proje.SonucSetleri.Add(result);
                _1E1AkarsuBagimlilikYoneticisi.AnalizTamamlandi(d.Proje, result.ReachId, result.SenaryoId);
                DurumYaz(result.Basarili ? result.Mesaj + " | " + result.UyariSayisi + " kalite uyarısı" : "Analiz başarısız: " + result.Mesaj);
                Yenile(); tabs.SelectedTab = tabSonuclar;
            }
            catch (System.OperationCanceledException)
            {
                DurumYaz("Hidrolik analiz kullanıcı tarafından iptal edildi.");
            }
            catch (Exception ex)
            {
                DurumYaz("Hidrolik analiz hatası: " + ex.Message);
                MessageBox.Show(ex.Message, "1E1 Akarsu - Hidrolik Analiz", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                AnalizUI(false);
                if (_analizCts != null) { _analizCts.Dispose(); _analizCts = null; }
            }
        }

        private async Task TumAnalizAsync()
        {
            HidrolikAyarlariDurumaAktar();
            var d = Durum(); if (d == null) return;
            if (d.OnizlemeKesitleri == null || d.OnizlemeKesitleri.Count(x => x.Gecerli) < 2)
            {
                MessageBox.Show("Aktif Reach için önce en az iki geçerli kesit üretin.", "1E1 Akarsu"); return;
            }
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            var scenarios = d.Proje.DebiSenaryolari.Where(x => x.Aktif && x.ReachDebisi(reach.Id) > 0).ToList();
            if (scenarios.Count == 0) { MessageBox.Show("Debisi girilmiş aktif senaryo yok."); return; }
            _analizCts = new System.Threading.CancellationTokenSource();
            AnalizUI(true);
            int ok = 0;
            try
            {
                for (int si = 0; si < scenarios.Count; si++)
                {
                    _analizCts.Token.ThrowIfCancellationRequested();
                    var s = scenarios[si];
                    var snapshot = _1E1AkarsuSnapshotBuilder.Olustur(d, s.Id);
                    var progress = new Progress<_1E1AkarsuAnalizIlerlemesi>(x =>
                    {
                        int global = (int)Math.Round(100.0 * (si + x.Yuzde / 100.0) / scenarios.Count);
                        prgAnaliz.Value = Math.Max(0, Math.Min(100, global));
                        lblAnalizIlerleme.Text = (si + 1) + "/" + scenarios.Count + " • " + x.SenaryoAdi + " • " + x.TamamlananKesit + "/" + x.ToplamKesit;
                        DurumYaz(lblAnalizIlerleme.Text);
                    });
                    var result = await _1E1AkarsuAnalizKoordinatoru.HesaplaAsync(snapshot, d.Proje.KaliteAyarlari, progress, _analizCts.Token);
                    d.Proje.SonucSetleri.RemoveAll(x => x.ReachId == result.ReachId && x.SenaryoId == result.SenaryoId);
                    d.Proje.SonucSetleri.Add(result);
                    if (result.Basarili)
                    {
                        ok++;
                        _1E1AkarsuBagimlilikYoneticisi.AnalizTamamlandi(d.Proje, result.ReachId, result.SenaryoId);
                    }
                }
                DurumYaz(scenarios.Count + " senaryo tamamlandı | " + ok + " başarılı."); Yenile(); tabs.SelectedTab = tabSonuclar;
            }
            catch (System.OperationCanceledException)
            {
                DurumYaz("Toplu hidrolik analiz kullanıcı tarafından iptal edildi.");
            }
            catch (Exception ex)
            {
                DurumYaz("Toplu analiz hatası: " + ex.Message);
                MessageBox.Show(ex.Message, "1E1 Akarsu - Toplu Analiz", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                AnalizUI(false);
                if (_analizCts != null) { _analizCts.Dispose(); _analizCts = null; }
            }
        }

        private void AnalizUI(bool running)
        {
            btnHidrolikAnaliz.Enabled = !running;
            btnTumSenaryolariHesapla.Enabled = !running;
            btnAnalizIptal.Enabled = running;
            if (!running)
            {
                prgAnaliz.Value = 0;
                lblAnalizIlerleme.Text = "Hazır";
            }
        }

        private void KontrolGridYenile(_1E1AkarsuCalismaDurumu d)
        {
            if (d == null || d.Proje == null || gridKontrol.IsDisposed) return;
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            var rows = new System.Collections.Generic.List<KontrolSatiri>();
            foreach (var k in d.Proje.BagimlilikDurumu.Kayitlar.Where(x => x.ReachId == null || x.ReachId == reach.Id).OrderBy(x => x.Bilesen))
            {
                rows.Add(new KontrolSatiri { Kaynak = "Dependency", Seviye = k.Durum.ToString(), Kod = k.Bilesen.ToString(), Mesaj = k.Neden });
            }
            foreach (var s in d.Proje.SonucSetleri.Where(x => x.ReachId == reach.Id))
            {
                foreach (var q in s.KaliteMesajlari)
                    rows.Add(new KontrolSatiri { Kaynak = s.SenaryoAdi, Seviye = q.Seviye.ToString(), Kod = q.Kod, Km = q.Km?.ToString("0.000") ?? "", Mesaj = q.Mesaj });
            }
            gridKontrol.DataSource = rows;
        }

        private sealed class KontrolSatiri
        {
            public string Kaynak { get; set; }
            public string Seviye { get; set; }
            public string Kod { get; set; }
            public string Km { get; set; }
            public string Mesaj { get; set; }
        }
    }
}
