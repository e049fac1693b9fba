/*
 * Builds the section editor form's controls at fixed pixel positions and attaches the form's event
 * handlers to them. It also defines the AutoCAD command that opens the form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia
{
    // The section-survey form's view (its designer half was not in the repository): the plainest layout of the
    // controls that the form's code uses, wired to its handlers.
    public partial class KesitRolevesindenNoktaUret
    {
        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private ListBox listBox3;
        private ListBox listBox2;
        private ListBox listBox1;
        private Button button8;
        private Label label2;
        private TextBox textBox7;
        private Label label3;
        private TextBox textBox8;
        private Label label4;
        private TextBox textBox9;
        private Label label5;
        private TextBox textBox10;
        private Label label6;
        private TextBox textBox1;
        private Label label7;
        private TextBox textBox3;
        private Button button3;
        private Label label8;
        private TextBox textBox5;
        private TextBox textBox6;
        private TextBox textBox4;
        private TextBox textBox2;
        private TextBox textBox11;
        private Label label9;
        private TextBox textBox12;
        private ComboBox comboBox2;
        private CheckBox checkBox1;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private RadioButton radioButton3;
        private RadioButton radioButton4;
        private RadioButton radioButton5;
        private DataGridView dataGridView1;
        private DataGridView dataGridView2;
        private Button button2;
        private Button button5;
        private Button button6;
        private Button button11;
        private Button button1;
        private Button button7;
        private Button button14;
        private Button button15;
        private Button button16;
        private Button BT_FileImport;
        private Button button4;
        private Button button9;
        private Button button10;

        /// <summary>
        /// Handlers are attached only after every control exists. button4 and button9 open a new
        /// non-modal window on each click, and button9 passes that window this form's traveller7
        /// value.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            label1 = new Label { Name = "label1", Location = new Point(10, 8), Size = new Size(200, 20), Text = "Güzergah / Profil / Yüzey" };
            Controls.Add(label1);
            listBox3 = new ListBox { Name = "listBox3", Location = new Point(10, 30), Size = new Size(200, 110) };
            Controls.Add(listBox3);
            listBox2 = new ListBox { Name = "listBox2", Location = new Point(220, 30), Size = new Size(200, 110) };
            Controls.Add(listBox2);
            listBox1 = new ListBox { Name = "listBox1", Location = new Point(430, 30), Size = new Size(200, 110) };
            Controls.Add(listBox1);
            button8 = new Button { Name = "button8", Location = new Point(640, 30), Size = new Size(150, 26), Text = "Profilleri Yenile" };
            Controls.Add(button8);
            label2 = new Label { Name = "label2", Location = new Point(10, 148), Size = new Size(90, 20), Text = "KM Baş" };
            Controls.Add(label2);
            textBox7 = new TextBox { Name = "textBox7", Location = new Point(100, 146), Size = new Size(110, 24), Text = "0" };
            Controls.Add(textBox7);
            label3 = new Label { Name = "label3", Location = new Point(220, 148), Size = new Size(90, 20), Text = "KM Son" };
            Controls.Add(label3);
            textBox8 = new TextBox { Name = "textBox8", Location = new Point(310, 146), Size = new Size(110, 24), Text = "0" };
            Controls.Add(textBox8);
            label4 = new Label { Name = "label4", Location = new Point(10, 178), Size = new Size(140, 20), Text = "KM toleransı" };
            Controls.Add(label4);
            textBox9 = new TextBox { Name = "textBox9", Location = new Point(150, 176), Size = new Size(70, 24), Text = "0.5" };
            Controls.Add(textBox9);
            label5 = new Label { Name = "label5", Location = new Point(230, 178), Size = new Size(140, 20), Text = "Ofset toleransı" };
            Controls.Add(label5);
            textBox10 = new TextBox { Name = "textBox10", Location = new Point(370, 176), Size = new Size(70, 24), Text = "0.5" };
            Controls.Add(textBox10);
            label6 = new Label { Name = "label6", Location = new Point(450, 178), Size = new Size(120, 20), Text = "Kot toleransı" };
            Controls.Add(label6);
            textBox1 = new TextBox { Name = "textBox1", Location = new Point(570, 176), Size = new Size(70, 24), Text = "0.1" };
            Controls.Add(textBox1);
            label7 = new Label { Name = "label7", Location = new Point(10, 208), Size = new Size(140, 20), Text = "Ofset adımı" };
            Controls.Add(label7);
            textBox3 = new TextBox { Name = "textBox3", Location = new Point(150, 206), Size = new Size(70, 24), Text = "1" };
            Controls.Add(textBox3);
            button3 = new Button { Name = "button3", Location = new Point(230, 204), Size = new Size(160, 26), Text = "Ofset Sütunları Ekle" };
            Controls.Add(button3);
            label8 = new Label { Name = "label8", Location = new Point(400, 208), Size = new Size(120, 20), Text = "Eğim %" };
            Controls.Add(label8);
            textBox5 = new TextBox { Name = "textBox5", Location = new Point(520, 206), Size = new Size(60, 24), Text = "2" };
            Controls.Add(textBox5);
            textBox6 = new TextBox { Name = "textBox6", Location = new Point(590, 206), Size = new Size(60, 24), Text = "2" };
            Controls.Add(textBox6);
            textBox4 = new TextBox { Name = "textBox4", Location = new Point(660, 206), Size = new Size(60, 24), Text = "0" };
            Controls.Add(textBox4);
            textBox2 = new TextBox { Name = "textBox2", Location = new Point(730, 206), Size = new Size(60, 24), Text = "0" };
            Controls.Add(textBox2);
            textBox11 = new TextBox { Name = "textBox11", Location = new Point(800, 206), Size = new Size(60, 24), Text = "0" };
            Controls.Add(textBox11);
            label9 = new Label { Name = "label9", Location = new Point(10, 238), Size = new Size(200, 20), Text = "Tekrar KM farkı eşiği" };
            Controls.Add(label9);
            textBox12 = new TextBox { Name = "textBox12", Location = new Point(210, 236), Size = new Size(70, 24), Text = "0.02" };
            Controls.Add(textBox12);
            comboBox2 = new ComboBox { Name = "comboBox2", Location = new Point(290, 236), Size = new Size(250, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(comboBox2);
            checkBox1 = new CheckBox { Name = "checkBox1", Location = new Point(550, 236), Size = new Size(200, 24), Text = "Deveri uygula" };
            Controls.Add(checkBox1);
            radioButton1 = new RadioButton { Name = "radioButton1", Location = new Point(10, 266), Size = new Size(150, 22), Text = "Dever (C3D)" };
            Controls.Add(radioButton1);
            radioButton2 = new RadioButton { Name = "radioButton2", Location = new Point(160, 266), Size = new Size(150, 22), Text = "Sabit eğim %" };
            Controls.Add(radioButton2);
            // The offset rule (radioButton3-5) is a choice of its own, apart from the cross-slope source (radioButton1-2).
            var panel1 = new Panel { Name = "panel1", Location = new Point(330, 266), Size = new Size(390, 22) };
            Controls.Add(panel1);
            radioButton3 = new RadioButton { Name = "radioButton3", Location = new Point(0, 0), Size = new Size(120, 22), Text = "Tamsayı ofset" };
            panel1.Controls.Add(radioButton3);
            radioButton4 = new RadioButton { Name = "radioButton4", Location = new Point(120, 0), Size = new Size(120, 22), Text = "Sadece tablo ofseti" };
            panel1.Controls.Add(radioButton4);
            radioButton5 = new RadioButton { Name = "radioButton5", Location = new Point(240, 0), Size = new Size(150, 22), Text = "En yakın ofset" };
            panel1.Controls.Add(radioButton5);
            dataGridView1 = new DataGridView { Name = "dataGridView1", Location = new Point(10, 296), Size = new Size(620, 300) };
            Controls.Add(dataGridView1);
            dataGridView2 = new DataGridView { Name = "dataGridView2", Location = new Point(640, 296), Size = new Size(320, 300) };
            Controls.Add(dataGridView2);
            button2 = new Button { Name = "button2", Location = new Point(10, 606), Size = new Size(180, 28), Text = "Tabloyu Doldur" };
            Controls.Add(button2);
            button5 = new Button { Name = "button5", Location = new Point(200, 606), Size = new Size(180, 28), Text = "Tabloyu Temizle" };
            Controls.Add(button5);
            button6 = new Button { Name = "button6", Location = new Point(390, 606), Size = new Size(180, 28), Text = "Tasarım Kotlarını Hesapla" };
            Controls.Add(button6);
            button11 = new Button { Name = "button11", Location = new Point(580, 606), Size = new Size(180, 28), Text = "Enterpolasyon" };
            Controls.Add(button11);
            button1 = new Button { Name = "button1", Location = new Point(770, 606), Size = new Size(180, 28), Text = "Basit Tablo" };
            Controls.Add(button1);
            button7 = new Button { Name = "button7", Location = new Point(10, 638), Size = new Size(180, 28), Text = "Seçili Satırları Sil" };
            Controls.Add(button7);
            button14 = new Button { Name = "button14", Location = new Point(200, 638), Size = new Size(180, 28), Text = "Mevcut Zemin Noktaları" };
            Controls.Add(button14);
            button15 = new Button { Name = "button15", Location = new Point(390, 638), Size = new Size(180, 28), Text = "COGO Nokta Üret" };
            Controls.Add(button15);
            button16 = new Button { Name = "button16", Location = new Point(580, 638), Size = new Size(180, 28), Text = "Yüzeyleri Yenile" };
            Controls.Add(button16);
            BT_FileImport = new Button { Name = "BT_FileImport", Location = new Point(770, 638), Size = new Size(180, 28), Text = "Dosyadan Yükle" };
            Controls.Add(BT_FileImport);
            button4 = new Button { Name = "button4", Location = new Point(10, 670), Size = new Size(180, 28), Text = "Enkesit Filtreleme" };
            button4.Click += (s, e) => new EnkesitFiltreleme().Show();
            Controls.Add(button4);
            button9 = new Button { Name = "button9", Location = new Point(200, 670), Size = new Size(180, 28), Text = "Kesit İşlemleri" };
            button9.Click += (s, e) => new SectionsLengthen { traveller7 = traveller7 }.Show();
            Controls.Add(button9);
            button10 = new Button { Name = "button10", Location = new Point(390, 670), Size = new Size(180, 28), Text = "button10" };
            Controls.Add(button10);
            button1.Click += button1_Click;
            button2.Click += button2_Click;
            button3.Click += button3_Click;
            button5.Click += button5_Click;
            button6.Click += button6_Click;
            button6.EnabledChanged += button6_EnabledChanged;
            button7.Click += button7_Click;
            button8.Click += button8_Click;
            button11.Click += button11_Click;
            button14.Click += button14_Click;
            button15.Click += button15_Click;
            button16.Click += button16_Click;
            BT_FileImport.Click += BT_FileImport_Click;
            checkBox1.CheckedChanged += checkBox1_CheckedChanged;
            dataGridView1.CellEndEdit += dataGridView1_CellEndEdit;
            dataGridView2.CellEndEdit += dataGridView2_CellEndEdit;
            listBox1.SelectedIndexChanged += listBox1_SelectedIndexChanged;
            listBox2.SelectedIndexChanged += listBox2_SelectedIndexChanged;
            listBox3.SelectedIndexChanged += listBox3_SelectedIndexChanged;
            radioButton1.CheckedChanged += radioButton1_CheckedChanged;
            radioButton2.CheckedChanged += radioButton2_CheckedChanged;
            textBox1.Leave += textBox1_Leave;
            textBox9.Leave += textBox9_Leave;
            textBox10.Leave += textBox10_Leave;
            Load += KesitRolevesindenNoktaUret_Load;
            FormClosing += KesitRolevesindenNoktaUret_FormClosing;
            FormClosed += KesitRolevesindenNoktaUret_FormClosed;
            ClientSize = new Size(970, 710);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Kesit Editörü";
        }
    }

    public class KesitEditoruCommands
    {
        /// <summary>The ribbon's and main menu's "Kesit Editörü" (licence right 6, section).</summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("1E1_KESIT_EDITORU")]
        public void OpenSectionEditor()
        {
            // Passes a lambda rather than a built form, so whether and when the form is
            // constructed is left to OpenIfLicensed. Each run of the command asks for a fresh
            // form.
            Class6.OpenIfLicensed(6, () => new KesitRolevesindenNoktaUret());
        }
    }
}
