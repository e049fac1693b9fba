using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia
{
    public partial class ProfilEditoru
    {
        private GroupBox groupBox1;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private Label label7;
        private TextBox textBox1;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private ComboBox comboBox1;
        private ComboBox comboBox2;
        private ListBox listBox1;
        private ListBox listBox2;
        private DataGridView profilGridView1;
        private Button button1;
        private Button button2;
        private Button button3;
        private Button button4;
        private Button button5;
        private Button button6;
        private Button button7;
        private Button btnBandTopluAyar;
        private Button btnSectionBandTopluAyar;
        private Button btnProfileToPolyline;
        private Button btnGeometryToProfile;
        private Button btnProfileTableExport;
        private Button btnMergeSelectedProfiles;
        private Button btnDuvarAraclari;

        private void InitializeComponent()
        {
            groupBox1 = new GroupBox { Location = new Point(-4, -6), Size = new Size(764, 366) };
            label1 = new Label { Name = "label1", Location = new Point(12, 18), AutoSize = true };
            listBox1 = new ListBox { Name = "listBox1", Location = new Point(12, 40), Size = new Size(170, 300) };
            label6 = new Label { Name = "label6", Location = new Point(190, 18), AutoSize = true };
            listBox2 = new ListBox { Name = "listBox2", Location = new Point(190, 40), Size = new Size(170, 300), SelectionMode = SelectionMode.MultiExtended };
            label2 = new Label { Name = "label2", Location = new Point(370, 18), AutoSize = true };
            textBox1 = new TextBox { Name = "textBox1", Location = new Point(460, 15), Width = 120 };
            label3 = new Label { Name = "label3", Location = new Point(590, 18), AutoSize = true };
            radioButton1 = new RadioButton { Name = "radioButton1", Location = new Point(590, 38), AutoSize = true };
            radioButton2 = new RadioButton { Name = "radioButton2", Location = new Point(670, 38), AutoSize = true };
            label4 = new Label { Name = "label4", Location = new Point(370, 48), AutoSize = true };
            comboBox1 = new ComboBox { Name = "comboBox1", Location = new Point(460, 45), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            label5 = new Label { Name = "label5", Location = new Point(370, 76), AutoSize = true };
            comboBox2 = new ComboBox { Name = "comboBox2", Location = new Point(460, 73), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            profilGridView1 = new DataGridView { Name = "profilGridView1", Location = new Point(370, 104), Size = new Size(300, 236), AllowUserToAddRows = true };
            label7 = new Label { Name = "label7", Location = new Point(680, 104), Size = new Size(70, 236) };
            button2 = new Button { Name = "button2", Location = new Point(590, 60), Size = new Size(160, 26), Enabled = false };
            button4 = new Button { Name = "button4", Text = "PVI GÜNCELLE", Location = new Point(680, 104), Size = new Size(70, 26) };
            button5 = new Button { Name = "button5", Location = new Point(680, 134), Size = new Size(70, 26) };
            button6 = new Button { Name = "button6", Location = new Point(680, 164), Size = new Size(70, 26) };
            button1 = new Button { Name = "button1" };
            button3 = new Button { Name = "button3", Text = "Lokal Min/Max" };
            button7 = new Button { Name = "button7", Text = "Profil Çiz" };
            btnBandTopluAyar = new Button { Name = "btnBandTopluAyar", Text = "Profile View Band Toplu Ayar" };
            btnSectionBandTopluAyar = new Button { Name = "btnSectionBandTopluAyar", Text = "Section View Band Toplu Ayar" };
            btnProfileToPolyline = new Button { Name = "btnProfileToPolyline", Text = "Profil → Polyline" };
            btnGeometryToProfile = new Button { Name = "btnGeometryToProfile", Text = "Geometri → Profil" };
            btnProfileTableExport = new Button { Name = "btnProfileTableExport", Text = "Profil Tablosu Dışa Aktar" };
            btnMergeSelectedProfiles = new Button { Name = "btnMergeSelectedProfiles", Text = "Seçili Profilleri Birleştir" };
            btnDuvarAraclari = new Button { Name = "btnDuvarAraclari", Text = "Duvar Araçları" };

            groupBox1.Controls.AddRange(new Control[] { label1, listBox1, label6, listBox2, label2, textBox1, label3, radioButton1, radioButton2, label4, comboBox1, label5, comboBox2, profilGridView1, button2, button4, button5, button6, label7 });
            Controls.Add(groupBox1);

            listBox1.SelectedIndexChanged += listBox1_SelectedIndexChanged;
            listBox2.SelectedIndexChanged += listBox2_SelectedIndexChanged;
            listBox2.DoubleClick += listBox2_DoubleClick;
            radioButton1.CheckedChanged += radioButton_CheckedChanged;
            radioButton2.CheckedChanged += radioButton_CheckedChanged;
            button1.Click += button1_Click;
            button2.Click += button2_Click;
            button3.Click += button3_Click;
            button2.EnabledChanged += button2_EnabledChanged;
            button4.Click += button4_Click;
            button5.Click += button5_Click;
            button6.Click += button6_Click;
            button7.Click += button7_Click;
            btnBandTopluAyar.Click += btnBandTopluAyar_Click;
            btnSectionBandTopluAyar.Click += btnSectionBandTopluAyar_Click;
            btnProfileToPolyline.Click += btnProfileToPolyline_Click;
            btnGeometryToProfile.Click += btnGeometryToProfile_Click;
            btnProfileTableExport.Click += btnProfileTableExport_Click;
            btnMergeSelectedProfiles.Click += btnMergeSelectedProfiles_Click;
            btnDuvarAraclari.Click += btnDuvarAraclari_Click;

            ClientSize = new Size(760, 510);
            StartPosition = FormStartPosition.CenterScreen;
            Name = "ProfilEditoru";
            Load += ProfilEditoru_Load;
        }
    }
}
