namespace _valmeTia
{
    partial class SubStructures
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.DataGridView dataGridView2;
        private System.Windows.Forms.DataGridView dataGridView3;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.ListBox listBox2;
        private System.Windows.Forms.RadioButton radioButton1, radioButton2, radioButton3, radioButton4;
        private System.Windows.Forms.RadioButton radioButton5, radioButton6, radioButton9;
        private System.Windows.Forms.RadioButton radioButton7, radioButton8;
        private System.Windows.Forms.RadioButton radioButton11, radioButton12;
        private System.Windows.Forms.TextBox textBox1, textBox2, textBox3, textBox4, textBox5, textBox9, textBox13, textBox16, textBox17;
        private System.Windows.Forms.CheckBox checkBox6;
        private System.Windows.Forms.DomainUpDown domainUpDown1;
        private System.Windows.Forms.Button button5, button8, button9, button10, button16, button17, button18, button19, button21, btnMenfezModulu, btnTipOlustur, btnBacaEkle, btnBacaSil, btnCakisma, btnStilUygula, btnBacaKazi, btnBacaTipi, btnTipKesit, btnKaziUret, btnHacim, btnKaziFaz1, btnProfilCiz;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            var root = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true, FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false };

            this.dataGridView1 = Grid("dataGridView1");
            this.dataGridView2 = Grid("dataGridView2");
            this.dataGridView3 = new DoubleBufferedDataGridView { Name = "dataGridView3", Width = 420, Height = 160 };
            this.listBox1 = new System.Windows.Forms.ListBox { Name = "listBox1", Width = 200, Height = 60 };
            this.listBox2 = new System.Windows.Forms.ListBox { Name = "listBox2", Width = 200, Height = 40 };
            this.textBox1 = TextBoxOf("textBox1", "Başlangıç No", "1");
            this.textBox2 = TextBoxOf("textBox2", "Boru Tipi Filtresi", "");
            this.textBox3 = TextBoxOf("textBox3", "Boru Bilgisi Yazı Boyu", "1.5");
            this.textBox4 = TextBoxOf("textBox4", "Menhol Yazı Boyu", "1.5");
            this.textBox5 = TextBoxOf("textBox5", "Çizgi Boyu", "7.00");
            this.textBox9 = TextBoxOf("textBox9", "Blok Filtresi", "");
            this.textBox13 = TextBoxOf("textBox13", "Çember Yarıçapı", "1.5");
            this.textBox16 = TextBoxOf("textBox16", "Akar Kotu Ötelemesi", "");
            this.textBox17 = TextBoxOf("textBox17", "Ok Ötelemesi", "");
            this.radioButton1 = Radio("radioButton1", "Boru üstü");
            this.radioButton2 = Radio("radioButton2", "Boru akarı");
            this.radioButton3 = Radio("radioButton3", "Boru altı");
            this.radioButton4 = Radio("radioButton4", "Boru ekseni");
            this.radioButton5 = Radio("radioButton5", "Eğim %");
            this.radioButton6 = Radio("radioButton6", "Eğim 1:n");
            this.radioButton9 = Radio("radioButton9", "Eğim 1/n");
            this.radioButton7 = Radio("radioButton7", "Standart");
            this.radioButton8 = Radio("radioButton8", "İller Bankası");
            this.radioButton11 = Radio("radioButton11", "Boy: duvardan duvara");
            this.radioButton12 = Radio("radioButton12", "Boy: merkezden merkeze");
            this.checkBox6 = new System.Windows.Forms.CheckBox { Name = "checkBox6", Text = "3D Solidleri Göster", AutoSize = true };
            this.domainUpDown1 = new System.Windows.Forms.DomainUpDown { Name = "domainUpDown1", Width = 60 };
            this.button5 = Button("button5", "Filtrele");
            this.button8 = Button("button8", "Altyapı Tablosu");
            this.button9 = Button("button9", "Havza Analizi");
            this.button10 = Button("button10", "Baca Düzenle");
            this.button16 = Button("button16", "Solidleri Sil");
            this.button17 = Button("button17", "Profil Güncelle");
            this.btnProfilCiz = Button("btnProfilCiz", "PROFİL ÇİZDİR");
            this.button18 = Button("button18", "Baca Döndür");
            this.button19 = Button("button19", "Bilgi Seti Çevir");
            this.button21 = Button("button21", "Seçili Hat Solidlerini Güncelle");
            this.btnMenfezModulu = Button("btnMenfezModulu", "Menfez Modülü");
            this.btnTipOlustur = Button("btnTipOlustur", "Tip Oluştur");
            this.btnBacaEkle = Button("btnBacaEkle", "Baca Ekle");
            this.btnBacaSil = Button("btnBacaSil", "Baca Sil");
            this.btnCakisma = Button("btnCakisma", "Boru Çakışma Kontrolü");
            this.btnStilUygula = Button("btnStilUygula", "Stili Hatta Uygula");
            this.btnBacaKazi = Button("btnBacaKazi", "Baca Kazı Tanımı");
            this.btnBacaTipi = Button("btnBacaTipi", "Baca Tipi Tanımı");
            this.btnTipKesit = Button("btnTipKesit", "Tip Kesit Tanımı");
            this.btnKaziUret = Button("btnKaziUret", "Kazı Yüzeyi Üret");
            this.btnHacim = Button("btnHacim", "Hacim Hesapla");
            this.btnKaziFaz1 = Button("btnKaziFaz1", "Kazı Tabanları (Faz 1)");

            this.radioButton1.CheckedChanged += radioButton1_CheckedChanged;
            this.radioButton2.CheckedChanged += radioButton2_CheckedChanged;
            this.radioButton3.CheckedChanged += radioButton3_CheckedChanged;
            this.radioButton4.CheckedChanged += radioButton4_CheckedChanged;
            this.radioButton5.CheckedChanged += radioButton5_CheckedChanged;
            this.radioButton6.CheckedChanged += radioButton6_CheckedChanged;
            this.radioButton9.CheckedChanged += radioButton9_CheckedChanged;
            this.radioButton7.CheckedChanged += radioButton7_CheckedChanged;
            this.radioButton8.CheckedChanged += radioButton8_CheckedChanged;
            this.textBox2.TextChanged += textBox2_TextChanged;
            this.textBox16.TextChanged += textBox16_TextChanged;
            this.textBox17.TextChanged += textBox17_TextChanged;
            this.domainUpDown1.SelectedItemChanged += domainUpDown1_SelectedItemChanged;
            this.checkBox6.CheckedChanged += checkBox6_CheckedChanged;
            this.dataGridView1.SelectionChanged += dataGridView1_SelectionChanged;
            this.dataGridView2.CellClick += dataGridView2_CellClick;
            this.dataGridView3.CellClick += dataGridView3_CellClick;
            this.listBox1.SelectedIndexChanged += listBox1_SelectedIndexChanged;
            this.button5.Click += button5_Click;
            this.button8.Click += button8_Click;
            this.button9.Click += button9_Click;
            this.button10.Click += button10_Click;
            this.button16.Click += button16_Click;
            this.button17.Click += button17_Click;
            this.btnProfilCiz.Click += btnProfilCiz_Click;
            this.button18.Click += button18_Click;
            this.button19.Click += button19_Click;
            this.btnTipOlustur.Click += btnTipOlustur_Click;
            this.btnBacaEkle.Click += btnBacaEkle_Click;
            this.btnBacaSil.Click += btnBacaSil_Click;
            this.btnCakisma.Click += btnCakisma_Click;
            this.btnStilUygula.Click += btnStilUygula_Click;
            this.btnBacaKazi.Click += btnBacaKazi_Click;
            this.btnBacaTipi.Click += btnBacaTipi_Click;
            this.btnTipKesit.Click += btnTipKesit_Click;
            this.btnKaziUret.Click += btnKaziUret_Click;
            this.btnHacim.Click += btnHacim_Click;
            this.btnKaziFaz1.Click += btnKaziFaz1_Click;
            this.btnMenfezModulu.Click += (s, e) => MenfezModulu.Integration.MenfezModuleLauncher.OpenManager(this);

            root.Controls.Add(Row(Label("Bloklar"), this.textBox9));
            root.Controls.Add(this.dataGridView1);
            root.Controls.Add(Row(Label("Boru Tipleri"), this.textBox2, this.button5));
            root.Controls.Add(this.dataGridView2);
            root.Controls.Add(Row(Label("Yüzeyler"), this.listBox1, this.listBox2));
            root.Controls.Add(Group("Ölçüm Tipi", this.radioButton1, this.radioButton2, this.radioButton3, this.radioButton4));
            root.Controls.Add(Group("Eğim Gösterimi", this.radioButton5, this.radioButton6, this.radioButton9));
            root.Controls.Add(Group("Çizim Tipi", this.radioButton7, this.radioButton8));
            root.Controls.Add(Group("Boru Boyu", this.radioButton11, this.radioButton12));
            root.Controls.Add(Row(this.textBox1, this.textBox3, this.textBox4, this.textBox5, this.textBox13));
            root.Controls.Add(Row(this.textBox16, this.textBox17, Label("Kot hanesi"), this.domainUpDown1));
            root.Controls.Add(this.dataGridView3);
            root.Controls.Add(Row(this.button8, this.button9, this.button10, this.button18, this.button19));
            root.Controls.Add(Row(this.btnTipOlustur, this.btnBacaEkle, this.btnBacaSil, this.btnCakisma, this.btnStilUygula));
            root.Controls.Add(Row(this.btnBacaKazi, this.btnBacaTipi, this.btnTipKesit, this.btnKaziUret, this.btnHacim, this.btnKaziFaz1));
            root.Controls.Add(Row(this.button16, this.btnProfilCiz, this.button17, this.button21, this.checkBox6, this.btnMenfezModulu));

            this.Controls.Add(root);
            this.Name = "SubStructures";
            this.Text = "Altyapı Araçları";
            this.ClientSize = new System.Drawing.Size(460, 900);
            this.Load += SubStructures_Load;
        }

        private static System.Windows.Forms.DataGridView Grid(string name)
            => new System.Windows.Forms.DataGridView { Name = name, Width = 420, Height = 140, AllowUserToAddRows = false };
        private static System.Windows.Forms.TextBox TextBoxOf(string name, string tip, string text)
            => new System.Windows.Forms.TextBox { Name = name, Width = 70, Text = text, AccessibleName = tip };
        private static System.Windows.Forms.RadioButton Radio(string name, string text)
            => new System.Windows.Forms.RadioButton { Name = name, Text = text, AutoSize = true };
        private static System.Windows.Forms.Button Button(string name, string text)
            => new System.Windows.Forms.Button { Name = name, Text = text, AutoSize = true };
        private static System.Windows.Forms.Label Label(string text)
            => new System.Windows.Forms.Label { Text = text, AutoSize = true };
        private static System.Windows.Forms.Control Row(params System.Windows.Forms.Control[] controls)
        {
            var row = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.AddRange(controls);
            return row;
        }
        private static System.Windows.Forms.Control Group(string text, params System.Windows.Forms.Control[] controls)
        {
            var box = new System.Windows.Forms.GroupBox { Text = text, AutoSize = true };
            var row = (System.Windows.Forms.FlowLayoutPanel)Row(controls);
            row.Dock = System.Windows.Forms.DockStyle.Fill;
            box.Controls.Add(row);
            return box;
        }
    }
}
