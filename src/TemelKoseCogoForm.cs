/*
 * Builds a Civil 3D dialog that turns selected LINE and lightweight polyline edges into corner
 * COGO points. Each analysis run reads the selected edges into plain snapshots, gets closed areas
 * from TemelKoseGeometriMotoru or directly from closed polylines, and builds the shared `_adaylar`
 * candidate list of main corners and optional offset corners. Preview COGO numbers are planned
 * against the drawing's existing point numbers. Point creation, outside DBText labels and file
 * export all read `_adaylar` and `_analiz`, so an analysis must run before any of them. Each of
 * those buttons re-runs the analysis first when needed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using Label = System.Windows.Forms.Label;

namespace _valmeTia
{
    /// <summary>
    /// Every drawing access locks `_doc` and opens its own short transaction. Candidate and report
    /// state persists in fields between button clicks, so each action sees the result of the latest
    /// analysis.
    /// </summary>
    internal sealed class TemelKoseCogoForm : Form
    {
        /// <summary>
        /// The drawing document supplies the lock, the database for transactions, and the editor
        /// for selection and regen.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Supplies the Civil 3D collections used here: CogoPoints, PointGroups and
        /// PointUDPClassifications.
        /// </summary>
        private readonly CivilDocument _civilDoc;
        /// <summary>
        /// Holds the selected edge ids, with duplicates removed at selection time. Both the
        /// selection counter and the snapshot reader walk this list.
        /// </summary>
        private readonly List<ObjectId> _kenarIds = new List<ObjectId>();
        /// <summary>
        /// Holds the DBText ids from the last label run. The next label run erases these texts
        /// before drawing new ones. A non-empty list also makes point creation redraw the labels
        /// afterwards.
        /// </summary>
        private readonly List<ObjectId> _olusturulanTextIds = new List<ObjectId>();
        /// <summary>
        /// Rebuilt on every analysis. Its order sets the order of COGO number assignment and of
        /// point creation, and the UDP step relies on that same order.
        /// </summary>
        private readonly List<TemelKoseNoktaAdayi> _adaylar = new List<TemelKoseNoktaAdayi>();
        /// <summary>
        /// Stays null until the first analysis and is reset to null by the clear button. The label
        /// generator looks up each candidate's loop in it by TemelNo.
        /// </summary>
        private TemelKoseAnalizSonucu _analiz;

        private TextBox _txtTolerans, _txtSinifDegeri, _txtNoktaOneki, _txtGrupAdi;
        private NumericUpDown _numBasamak, _numIlkCogoNo;
        private Label _lblNoktaNoDurum;
        private CheckBox _chkUdp;
        private TextBox _txtUdpSinifi, _txtUdpOzniteligi;
        private TextBox _txtOfset;
        private RadioButton _rbDis, _rbIc;
        private CheckBox _chkAna, _chkOfset, _chkTekilKose;
        private Label _lblSecim, _lblOzet;
        private DataGridView _gridNoktalar, _gridRapor;
        private ComboBox _cmbExportTip, _cmbAyirici;
        private CheckBox _chkBaslik;
        private TextBox _txtTextDisMesafe, _txtTextYukseklik;
        private CheckBox _chkOfsetText;

        /// <summary>
        /// Both documents are required up front, because nearly every later action depends on them.
        /// </summary>
        public TemelKoseCogoForm(Document doc, CivilDocument civilDoc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _civilDoc = civilDoc ?? throw new ArgumentNullException(nameof(civilDoc));

            Text = "Köşe COGO Noktaları Üret";
            StartPosition = FormStartPosition.CenterScreen;
            // The form size is clamped to the working area of the screen under the cursor. For
            // example, a 1920-wide area gives 1870, which is capped to 1540. A 1366-wide area
            // gives 1316. A 768-high area gives 698, which is raised to the 760 floor.
            Rectangle workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            Width = Math.Min(1540, Math.Max(1180, workArea.Width - 50));
            Height = Math.Min(900, Math.Max(760, workArea.Height - 70));
            // The minimum size is also capped by the work area, so a small screen cannot get a
            // minimum larger than the space it has.
            MinimumSize = new Size(Math.Min(1180, workArea.Width - 30), Math.Min(720, workArea.Height - 50));
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.Sizable;
            KeyPreview = true;

            ArayuzuKur();
            // The first-number check waits until the form is visible and shows no message box. It
            // only fills the status label.
            Shown += delegate { IlkCogoNoKontrolEt(false); };
        }

        /// <summary>
        /// Lays the form out in three rows: a fixed 272 px settings strip, a tab area that takes
        /// the remaining height, and a fixed 126 px action bar.
        /// </summary>
        private void ArayuzuKur()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.Padding = new Padding(4);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 272));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 126));

            FlowLayoutPanel settings = new FlowLayoutPanel();
            settings.Dock = DockStyle.Fill;
            settings.FlowDirection = FlowDirection.LeftToRight;
            // Wrapping is off and scrolling is on, so the four setting groups stay on one row and
            // scroll sideways on narrow windows instead of stacking.
            settings.WrapContents = false;
            settings.AutoScroll = true;
            settings.Padding = new Padding(8, 6, 8, 6);

            GroupBox gridGroup = YeniGrup("Kenar Seçimi ve Kapanma", 320, 248);
            Button btnSec = YeniButton("Kenar Objelerini Seç", 16, 30, 286, 42);
            btnSec.Click += btnKenarSec_Click;
            gridGroup.Controls.Add(btnSec);
            gridGroup.Controls.Add(YeniLabel("Köşe kapanma toleransı (m):", 16, 82, 240));
            // The tolerance is kept as text and parsed by SayiOku at analysis time. Either decimal
            // separator is accepted.
            _txtTolerans = YeniTextBox("0.05", 16, 110, 118);
            gridGroup.Controls.Add(_txtTolerans);
            Button btnAnaliz = YeniButton("ANALİZ / ÖNİZLE", 148, 106, 154, 36);
            btnAnaliz.Click += delegate { AnalizVeOnizle(true); };
            gridGroup.Controls.Add(btnAnaliz);
            _lblSecim = YeniLabel("LINE: 0 | Kapalı PL: 0 | Açık PL: 0", 16, 151, 286);
            _lblSecim.Height = 38;
            _lblSecim.AutoEllipsis = false;
            _lblOzet = YeniLabel("Kapalı alan: 0 | Nokta adayı: 0 | Sorun: 0", 16, 190, 286);
            _lblOzet.Height = 45;
            _lblOzet.AutoEllipsis = false;
            gridGroup.Controls.Add(_lblSecim);
            gridGroup.Controls.Add(_lblOzet);

            GroupBox cogoGroup = YeniGrup("COGO / Raw Description", 395, 248);
            cogoGroup.Controls.Add(YeniLabel("Sınıf / öznitelik değeri:", 16, 28, 220));
            _txtSinifDegeri = YeniTextBox("TEMEL_KOSE", 16, 56, 360);
            cogoGroup.Controls.Add(_txtSinifDegeri);
            cogoGroup.Controls.Add(YeniLabel("Raw kod ön eki:", 16, 91, 118));
            _txtNoktaOneki = YeniTextBox("TK", 138, 88, 78);
            cogoGroup.Controls.Add(_txtNoktaOneki);
            cogoGroup.Controls.Add(YeniLabel("Basamak:", 229, 91, 72));
            _numBasamak = new NumericUpDown();
            _numBasamak.Location = new Point(304, 88);
            _numBasamak.Width = 72;
            // The digit count is the zero-padding width of the raw code. For example, 3 turns
            // number 1 into TK001.
            _numBasamak.Minimum = 1;
            _numBasamak.Maximum = 9;
            _numBasamak.Value = 3;
            cogoGroup.Controls.Add(_numBasamak);
            cogoGroup.Controls.Add(YeniLabel("İlk COGO No:", 16, 127, 102));
            _numIlkCogoNo = new NumericUpDown();
            _numIlkCogoNo.Location = new Point(121, 124);
            _numIlkCogoNo.Width = 124;
            _numIlkCogoNo.Minimum = 1;
            // The box's maximum stays below uint.MaxValue. Planned numbers written back to the box
            // are clamped with Math.Min so they never exceed it.
            _numIlkCogoNo.Maximum = 999999999;
            _numIlkCogoNo.Value = 1;
            // Leaving the box checks the number again. This time a message box reports a number
            // that is already used.
            _numIlkCogoNo.Leave += delegate { IlkCogoNoKontrolEt(true); };
            cogoGroup.Controls.Add(_numIlkCogoNo);
            _lblNoktaNoDurum = YeniLabel("İlk uygun COGO no kontrol edilecek.", 255, 121, 121);
            _lblNoktaNoDurum.Height = 52;
            cogoGroup.Controls.Add(_lblNoktaNoDurum);
            cogoGroup.Controls.Add(YeniLabel("Nokta grubu:", 16, 190, 100));
            _txtGrupAdi = YeniTextBox("TEMEL_KOSE_COGO", 121, 187, 255);
            cogoGroup.Controls.Add(_txtGrupAdi);

            GroupBox udpGroup = YeniGrup("String Öznitelik (UDP)", 350, 248);
            _chkUdp = new CheckBox();
            _chkUdp.Text = "String UDP oluştur / yaz";
            _chkUdp.Checked = true;
            _chkUdp.AutoSize = true;
            _chkUdp.Location = new Point(16, 29);
            udpGroup.Controls.Add(_chkUdp);
            udpGroup.Controls.Add(YeniLabel("UDP sınıfı:", 16, 64, 120));
            _txtUdpSinifi = YeniTextBox("TEMEL_NOKTA", 142, 61, 188);
            udpGroup.Controls.Add(_txtUdpSinifi);
            udpGroup.Controls.Add(YeniLabel("String öznitelik:", 16, 101, 122));
            _txtUdpOzniteligi = YeniTextBox("NoktaSinifi", 142, 98, 188);
            udpGroup.Controls.Add(_txtUdpOzniteligi);
            Label udpInfo = YeniLabel("Raw Description = ön ek + COGO no (örn. TK001)\r\nÖznitelik değeri = sınıf kutusundaki metin.\r\nPointName bilerek boş bırakılır.", 16, 137, 314);
            udpInfo.Height = 92;
            udpInfo.TextAlign = ContentAlignment.TopLeft;
            udpGroup.Controls.Add(udpInfo);

            GroupBox offsetGroup = YeniGrup("Toplu Ofset Köşeleri", 315, 248);
            offsetGroup.Controls.Add(YeniLabel("Ofset miktarı (m):", 16, 30, 142));
            // With an offset of 0, no offset corners are produced at all, because analysis
            // requires an offset above 1e-9.
            _txtOfset = YeniTextBox("0", 164, 27, 125);
            offsetGroup.Controls.Add(_txtOfset);
            _rbDis = new RadioButton(); _rbDis.Text = "Dışa"; _rbDis.Checked = true; _rbDis.AutoSize = true; _rbDis.Location = new Point(16, 66);
            offsetGroup.Controls.Add(_rbDis);
            _rbIc = new RadioButton(); _rbIc.Text = "İçe"; _rbIc.AutoSize = true; _rbIc.Location = new Point(92, 66);
            offsetGroup.Controls.Add(_rbIc);
            _chkAna = new CheckBox(); _chkAna.Text = "Ana köşeleri üret"; _chkAna.Checked = true; _chkAna.AutoSize = true; _chkAna.Location = new Point(16, 99);
            offsetGroup.Controls.Add(_chkAna);
            _chkOfset = new CheckBox(); _chkOfset.Text = "Ofset köşelerini üret"; _chkOfset.Checked = true; _chkOfset.AutoSize = true; _chkOfset.Location = new Point(16, 131);
            offsetGroup.Controls.Add(_chkOfset);
            // When checked, corners are deduplicated by coordinate key across all areas, including
            // offset corners.
            _chkTekilKose = new CheckBox(); _chkTekilKose.Text = "Aynı köşede tek COGO üret"; _chkTekilKose.Checked = true; _chkTekilKose.AutoSize = true; _chkTekilKose.Location = new Point(16, 163);
            offsetGroup.Controls.Add(_chkTekilKose);
            Label lblInfo = YeniLabel("Kapalı PL doğrudan alan; LINE + açık PL hibrit ağ olarak analiz edilir.", 16, 194, 278);
            lblInfo.Height = 42; lblInfo.TextAlign = ContentAlignment.TopLeft;
            offsetGroup.Controls.Add(lblInfo);

            settings.Controls.Add(gridGroup); settings.Controls.Add(cogoGroup); settings.Controls.Add(udpGroup); settings.Controls.Add(offsetGroup);

            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            TabPage tabNoktalar = new TabPage("Nokta Önizleme");
            _gridNoktalar = new DataGridView();
            _gridNoktalar.Dock = DockStyle.Fill;
            _gridNoktalar.AllowUserToAddRows = false;
            _gridNoktalar.AllowUserToDeleteRows = false;
            _gridNoktalar.ReadOnly = true;
            _gridNoktalar.RowHeadersVisible = false;
            _gridNoktalar.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            _gridNoktalar.Columns.Add("TIP", "Tip");
            _gridNoktalar.Columns.Add("ALAN", "Alan");
            _gridNoktalar.Columns.Add("KAYNAK", "Kaynak");
            _gridNoktalar.Columns.Add("COGO", "COGO No");
            _gridNoktalar.Columns.Add("RAW", "Raw Description");
            _gridNoktalar.Columns.Add("X", "X");
            _gridNoktalar.Columns.Add("Y", "Y");
            _gridNoktalar.Columns.Add("Z", "Z");
            _gridNoktalar.Columns.Add("UDP", "Sınıf / Öznitelik");
            _gridNoktalar.Columns.Add("DURUM", "Durum");
            tabNoktalar.Controls.Add(_gridNoktalar);

            TabPage tabRapor = new TabPage("Kapanma Raporu");
            _gridRapor = new DataGridView();
            _gridRapor.Dock = DockStyle.Fill;
            _gridRapor.AllowUserToAddRows = false;
            _gridRapor.AllowUserToDeleteRows = false;
            _gridRapor.ReadOnly = true;
            _gridRapor.RowHeadersVisible = false;
            _gridRapor.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _gridRapor.Columns.Add("BILESEN", "Alan / Bileşen");
            _gridRapor.Columns.Add("DURUM", "Durum");
            _gridRapor.Columns.Add("KENAR", "Kenar / Handle");
            _gridRapor.Columns.Add("DETAY", "Detay");
            _gridRapor.Columns.Add("MESAFE", "Mesafe (m)");
            tabRapor.Controls.Add(_gridRapor);
            tabs.TabPages.Add(tabNoktalar);
            tabs.TabPages.Add(tabRapor);

            Panel buttons2 = new Panel();
            buttons2.Dock = DockStyle.Fill;
            buttons2.Padding = new Padding(8);
            buttons2.AutoScroll = true;
            Button btnUret = YeniButton("COGO NOKTALARI ÜRET", 8, 8, 190, 42);
            btnUret.Click += btnCogoUret_Click;
            buttons2.Controls.Add(btnUret);
            Button btnText = YeniButton("DIŞ ETİKET TEXTLERİNİ ÜRET", 208, 8, 230, 42);
            btnText.Click += btnDisTextUret_Click;
            buttons2.Controls.Add(btnText);
            buttons2.Controls.Add(YeniLabel("Text dışa:", 452, 16, 78));
            _txtTextDisMesafe = YeniTextBox("0.30", 532, 12, 72);
            buttons2.Controls.Add(_txtTextDisMesafe);
            buttons2.Controls.Add(YeniLabel("Yükseklik:", 618, 16, 82));
            _txtTextYukseklik = YeniTextBox("0.20", 702, 12, 72);
            buttons2.Controls.Add(_txtTextYukseklik);
            _chkOfsetText = new CheckBox();
            _chkOfsetText.Text = "Ofset noktalarını da etiketle";
            _chkOfsetText.AutoSize = true;
            _chkOfsetText.Location = new Point(790, 17);
            buttons2.Controls.Add(_chkOfsetText);

            Label eL = YeniLabel("Export:", 8, 67, 55); buttons2.Controls.Add(eL);
            // All three export types write the same separated columns. The choice only changes the
            // file extension and filter.
            _cmbExportTip = new ComboBox(); _cmbExportTip.DropDownStyle = ComboBoxStyle.DropDownList; _cmbExportTip.Items.AddRange(new object[] { "TXT", "NCN", "GSI" }); _cmbExportTip.SelectedIndex = 0; _cmbExportTip.Location = new Point(67, 63); _cmbExportTip.Width = 82; buttons2.Controls.Add(_cmbExportTip);
            _cmbAyirici = new ComboBox(); _cmbAyirici.DropDownStyle = ComboBoxStyle.DropDownList; _cmbAyirici.Items.AddRange(new object[] { "Boşluk", "Virgül", "TAB" }); _cmbAyirici.SelectedIndex = 2; _cmbAyirici.Location = new Point(158, 63); _cmbAyirici.Width = 105; buttons2.Controls.Add(_cmbAyirici);
            _chkBaslik = new CheckBox(); _chkBaslik.Text = "Başlık yaz"; _chkBaslik.AutoSize = true; _chkBaslik.Location = new Point(275, 67); buttons2.Controls.Add(_chkBaslik);
            Button btnExport = YeniButton("EXPORT", 370, 59, 112, 38);
            btnExport.Click += btnExport_Click;
            buttons2.Controls.Add(btnExport);
            Button btnTemizle = YeniButton("SEÇİMİ TEMİZLE", 493, 59, 150, 38);
            // Clearing resets the selection, candidates, analysis and grids. It keeps
            // `_olusturulanTextIds`, so the next label run still erases texts drawn earlier.
            btnTemizle.Click += delegate { _kenarIds.Clear(); _adaylar.Clear(); _analiz = null; _gridNoktalar.Rows.Clear(); _gridRapor.Rows.Clear(); _lblSecim.Text = "LINE: 0 | Kapalı PL: 0 | Açık PL: 0"; _lblOzet.Text = "Kapalı alan: 0 | Nokta adayı: 0 | Sorun: 0"; };
            buttons2.Controls.Add(btnTemizle);
            Label not = YeniLabel("GSI burada seçilen ayraçla metin kolonlarıdır; Leica GSI8/GSI16 değildir.", 660, 65, 540);
            not.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            not.Height = 40;
            buttons2.Controls.Add(not);

            root.Controls.Add(settings, 0, 0);
            root.Controls.Add(tabs, 0, 1);
            root.Controls.Add(buttons2, 0, 2);
            Controls.Add(root);
        }

        /// <summary>
        /// These factory helpers place controls at absolute pixel positions inside their group.
        /// Callers raise the label height where the text needs several lines.
        /// </summary>
        private static GroupBox YeniGrup(string text, int width, int height)
        {
            GroupBox g = new GroupBox(); g.Text = text; g.Width = width; g.Height = height; g.Margin = new Padding(6, 4, 6, 4); return g;
        }
        private static Label YeniLabel(string text, int x, int y, int width)
        {
            Label l = new Label(); l.Text = text; l.Location = new Point(x, y); l.Width = width; l.Height = 26; l.AutoEllipsis = false; l.TextAlign = ContentAlignment.MiddleLeft; return l;
        }
        private static TextBox YeniTextBox(string text, int x, int y, int width)
        {
            TextBox t = new TextBox(); t.Text = text; t.Location = new Point(x, y); t.Width = width; t.Height = 27; return t;
        }
        private static Button YeniButton(string text, int x, int y, int width, int height)
        {
            Button b = new Button(); b.Text = text; b.Location = new Point(x, y); b.Size = new Size(width, height); b.UseVisualStyleBackColor = true; b.TextAlign = ContentAlignment.MiddleCenter; b.AutoEllipsis = false; return b;
        }

        /// <summary>
        /// Hides the form so the user can pick in the drawing. `formGizlendi` makes sure the
        /// finally block only re-shows a form that was actually hidden, even if the selection
        /// throws.
        /// </summary>
        private void btnKenarSec_Click(object sender, EventArgs e)
        {
            bool formGizlendi = false;
            try
            {
                Hide(); formGizlendi = true;
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                // DXF code 0 filters by entity type name. Only LINE and lightweight polylines can
                // be picked, so other polyline types are never selected.
                SelectionFilter filter = new SelectionFilter(new[] { new TypedValue(0, "LINE,LWPOLYLINE") });
                PromptSelectionOptions opts = new PromptSelectionOptions();
                opts.MessageForAdding = "\nKöşe noktaları üretilecek kenar objelerini (LINE / POLYLINE) seçin ve Enter'a basın: ";
                opts.MessageForRemoval = "\nSeçimden çıkarılacak kenar objelerini seçin: ";
                PromptSelectionResult sonuc = _doc.Editor.GetSelection(opts, filter);
                // A cancelled prompt returns before the list is cleared, so the previous selection
                // survives. The finally block still runs.
                if (sonuc.Status != PromptStatus.OK) return;
                _kenarIds.Clear();
                foreach (SelectedObject so in sonuc.Value)
                {
                    if (so == null || so.ObjectId.IsNull || !so.ObjectId.IsValid) continue;
                    // List.Contains is a linear scan. It keeps each id only once, even when the
                    // selection set repeats it.
                    if (!_kenarIds.Contains(so.ObjectId)) _kenarIds.Add(so.ObjectId);
                }
                SecimSayilariniGuncelle();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Kenar Seçimi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (formGizlendi && !IsDisposed) { Show(); Activate(); BringToFront(); }
            }
            // Runs a silent analysis after a selection that is not cancelled. AnalizVeOnizle still
            // shows input validation errors, because it always reports them.
            if (_kenarIds.Count > 0) AnalizVeOnizle(false);
        }

        /// <summary>
        /// Counts the selected types for the selection label. It opens each id read-only in one
        /// transaction.
        /// </summary>
        private void SecimSayilariniGuncelle()
        {
            int line = 0, closedPl = 0, openPl = 0;
            using (_doc.LockDocument())
            using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in _kenarIds)
                {
                    if (id.IsNull || !id.IsValid) continue;
                    DBObject obj = null;
                    // Ids that fail to open are swallowed. `obj` stays null and is not counted
                    // under any heading.
                    try { obj = tr.GetObject(id, OpenMode.ForRead, false); } catch { }
                    // "Closed" here means the polyline's Closed flag. Open polylines whose ends
                    // touch are still counted as open.
                    if (obj is Line) line++;
                    else if (obj is Polyline pl && pl.Closed) closedPl++;
                    else if (obj is Polyline) openPl++;
                }
                tr.Commit();
            }
            _lblSecim.Text = "LINE: " + line.ToString(CultureInfo.InvariantCulture) + " | Kapalı PL: " + closedPl.ToString(CultureInfo.InvariantCulture) + " | Açık PL: " + openPl.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Validates the inputs in a fixed order and returns the first failure message. A tolerance
        /// of 0 and an offset of 0 are both accepted. Text fields are only checked for being
        /// non-blank; callers trim them later.
        /// </summary>
        private bool AyarlariOku(out double tolerans, out double ofset, out string hata)
        {
            tolerans = 0; ofset = 0; hata = string.Empty;
            if (!SayiOku(_txtTolerans.Text, out tolerans) || tolerans < 0) { hata = "Köşe kapanma toleransı 0 veya daha büyük sayısal bir değer olmalıdır."; return false; }
            if (!SayiOku(_txtOfset.Text, out ofset) || ofset < 0) { hata = "Ofset miktarı 0 veya daha büyük sayısal bir değer olmalıdır."; return false; }
            if (string.IsNullOrWhiteSpace(_txtNoktaOneki.Text)) { hata = "Raw Description ön eki boş bırakılamaz."; return false; }
            if (string.IsNullOrWhiteSpace(_txtSinifDegeri.Text)) { hata = "Sınıf / öznitelik değeri boş bırakılamaz."; return false; }
            if (string.IsNullOrWhiteSpace(_txtGrupAdi.Text)) { hata = "Nokta grubu adı boş bırakılamaz."; return false; }
            if (_chkUdp.Checked && (string.IsNullOrWhiteSpace(_txtUdpSinifi.Text) || string.IsNullOrWhiteSpace(_txtUdpOzniteligi.Text))) { hata = "UDP etkinse UDP sınıfı ve string öznitelik adı boş bırakılamaz."; return false; }
            return true;
        }

        /// <summary>
        /// Runs the full pipeline: snapshot reading, network analysis, merging closed polylines in
        /// as extra areas, building candidates, planning numbers, filling the grids and updating
        /// the summary. It returns true only when at least one candidate exists.
        /// </summary>
        private bool AnalizVeOnizle(bool mesajGoster)
        {
            if (_kenarIds.Count == 0)
            {
                // The empty-selection message appears only for explicit button clicks. Silent
                // calls just return false.
                if (mesajGoster) MessageBox.Show("Önce çizimden LINE / POLYLINE kenar objelerini seçin.", "Köşe COGO Analizi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            double tolerans, ofset; string hata;
            if (!AyarlariOku(out tolerans, out ofset, out hata))
            {
                MessageBox.Show(hata, "Köşe COGO Analizi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            try
            {
                TemelKenarOkumaSonucu okuma = KenarSnapshotlariniOku(tolerans);
                // Only network edges go to AnalizEt: lines and the segments of open polylines.
                // Closed polylines skip the network and are added as finished loops below.
                _analiz = TemelKoseGeometriMotoru.AnalizEt(okuma.AgKenarlar, tolerans);
                // Reading-stage report rows, such as invalid polylines and info notes, are
                // appended after the analysis rows.
                foreach (TemelKapanmaRaporu rapor in okuma.Rapor) _analiz.Rapor.Add(rapor);

                // Closed-polyline areas are numbered after the network loops. For example, with 2
                // network loops the first closed polyline gets No 3 and the next gets No 4.
                int sira = _analiz.KapaliCevrimler.Count;
                foreach (TemelKapaliCevrim loop in okuma.KapaliPolylineler)
                {
                    loop.No = ++sira;
                    _analiz.KapaliCevrimler.Add(loop);
                }

                _adaylar.Clear();
                string value = (_txtSinifDegeri.Text ?? string.Empty).Trim();
                // One key set is shared by every loop and by both main and offset corners. A
                // corner shared by two adjacent areas keeps only its first occurrence, in loop
                // order.
                HashSet<string> ortakKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (TemelKapaliCevrim loop in _analiz.KapaliCevrimler)
                {
                    if (_chkAna.Checked)
                    {
                        foreach (Point3d p in loop.Koseler)
                        {
                            // With the single-corner option off, every corner of every loop is
                            // added, including shared ones.
                            if (_chkTekilKose.Checked && !KoordinatAnahtariEkle(ortakKeys, p, tolerans)) continue;
                            _adaylar.Add(new TemelKoseNoktaAdayi { Tip = "Ana", TemelNo = loop.No, Kaynak = loop.KaynakTuru, Konum = p, OznitelikDegeri = value, Durum = "Hazır" });
                        }
                    }
                    // Offset corners are built per loop using the chosen side. The tiny threshold
                    // treats an offset of 0 as none.
                    if (_chkOfset.Checked && ofset > 1e-9)
                    {
                        List<Point3d> offsetKoseler;
                        string offsetHata;
                        bool dis = _rbDis.Checked;
                        // A failed offset does not stop the analysis. It adds a report row
                        // carrying the offset distance in Mesafe.
                        if (TryLoopOffset(loop, ofset, dis, out offsetKoseler, out offsetHata))
                        {
                            foreach (Point3d p in offsetKoseler)
                            {
                                if (_chkTekilKose.Checked && !KoordinatAnahtariEkle(ortakKeys, p, tolerans)) continue;
                                _adaylar.Add(new TemelKoseNoktaAdayi { Tip = dis ? "Ofset Dış" : "Ofset İç", TemelNo = loop.No, Kaynak = loop.KaynakTuru, Konum = p, OznitelikDegeri = value, Durum = "Hazır" });
                            }
                        }
                        else
                            _analiz.Rapor.Add(new TemelKapanmaRaporu { Bilesen = "Alan " + loop.No.ToString(CultureInfo.InvariantCulture), Durum = "Ofset üretilemedi", Kenarlar = string.Join(",", loop.LineHandlelari.ToArray()), Detay = offsetHata, Mesafe = ofset });
                    }
                }

                // Planned numbers and raw codes are assigned here, so the preview grid shows TK
                // codes before anything is created.
                PlanlananCogoNumaralariniAta();
                GridleriDoldur();
                // The problem count excludes rows whose Durum is "Toleransla kapandı" or "Bilgi".
                // Rows such as "Geçersiz polyline" or "Ofset üretilemedi" are counted.
                int hatali = _analiz.Rapor.Count(r => !string.Equals(r.Durum, "Toleransla kapandı", StringComparison.OrdinalIgnoreCase) && !string.Equals(r.Durum, "Bilgi", StringComparison.OrdinalIgnoreCase));
                _lblOzet.Text = "Kapalı alan: " + _analiz.KapaliCevrimler.Count.ToString(CultureInfo.InvariantCulture) + " | Nokta adayı: " + _adaylar.Count.ToString(CultureInfo.InvariantCulture) + " | Sorun: " + hatali.ToString(CultureInfo.InvariantCulture);
                if (mesajGoster && _analiz.KapaliCevrimler.Count == 0)
                    MessageBox.Show("Verilen toleransla kapalı alan bulunamadı. Kapanma Raporu sekmesini inceleyin.", "Köşe COGO Analizi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return _adaylar.Count > 0;
            }
            catch (Exception ex)
            {
                // Shows the full exception text, including the stack trace, and reports failure to
                // the caller.
                MessageBox.Show("Analiz sırasında hata oluştu." + Environment.NewLine + Environment.NewLine + ex.ToString(), "Köşe COGO Analizi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Copies edge geometry into plain snapshots inside one read transaction, so the later
        /// analysis works without open database objects. Lines become one extendable edge each.
        /// Closed polylines with at least 3 vertices become ready loops after validation. All other
        /// polylines are split into vertex-to-vertex edges.
        /// </summary>
        private TemelKenarOkumaSonucu KenarSnapshotlariniOku(double tolerans)
        {
            TemelKenarOkumaSonucu sonuc = new TemelKenarOkumaSonucu();
            int lineSira = 0, plineSira = 0;
            using (_doc.LockDocument())
            using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in _kenarIds)
                {
                    if (id.IsNull || !id.IsValid) continue;
                    DBObject obj = null;
                    // An id that cannot be opened leaves `obj` null and is skipped without a
                    // report row.
                    try { obj = tr.GetObject(id, OpenMode.ForRead, false); } catch { }
                    if (obj is Line ln)
                    {
                        lineSira++;
                        sonuc.AgKenarlar.Add(new TemelLineSnapshot { Id = id, Handle = ln.Handle.ToString(), Start = ln.StartPoint, End = ln.EndPoint, CanExtend = true, KaynakTuru = "LINE" });
                        continue;
                    }
                    Polyline pl = obj as Polyline;
                    if (pl == null) continue;
                    plineSira++;
                    // Polylines with fewer than 2 vertices get an "invalid" report row and
                    // contribute no edges.
                    if (pl.NumberOfVertices < 2)
                    { sonuc.Rapor.Add(new TemelKapanmaRaporu { Bilesen = "Polyline " + plineSira.ToString(), Durum = "Geçersiz polyline", Kenarlar = pl.Handle.ToString(), Detay = "Polyline en az iki vertex içermelidir." }); continue; }
                    // A closed polyline with exactly 2 vertices falls through to the open-polyline
                    // path. There only the segment from vertex 0 to vertex 1 is added.
                    if (pl.Closed && pl.NumberOfVertices >= 3)
                    {
                        List<Point3d> koseler = new List<Point3d>();
                        // Only vertex positions are copied into the loop. Segment bulges play no
                        // part in the corner list.
                        for (int i = 0; i < pl.NumberOfVertices; i++) koseler.Add(pl.GetPoint3dAt(i));
                        string hata;
                        if (!TemelKoseGeometriMotoru.KapaliPoligonDogrula(koseler, out hata))
                        { sonuc.Rapor.Add(new TemelKapanmaRaporu { Bilesen = "Kapalı Polyline " + plineSira.ToString(), Durum = "Geçersiz kapalı polyline", Kenarlar = pl.Handle.ToString(), Detay = hata }); continue; }
                        TemelKapaliCevrim loop = new TemelKapaliCevrim();
                        loop.Koseler.AddRange(koseler);
                        loop.LineHandlelari.Add(pl.Handle.ToString());
                        loop.KaynakTuru = "Kapalı Polyline";
                        // The source id is stored so the offset step can try the polyline's own
                        // offset curves.
                        loop.KaynakPolylineId = id;
                        sonuc.KapaliPolylineler.Add(loop);
                        continue;
                    }
                    bool yay = false;
                    for (int i = 0; i < pl.NumberOfVertices - 1; i++)
                    {
                        // A failed bulge read counts as a straight segment.
                        double bulge = 0; try { bulge = pl.GetBulgeAt(i); } catch { bulge = 0; }
                        if (Math.Abs(bulge) > 1e-9) yay = true;
                        // Segment handles carry a 1-based suffix, so the segment from vertex 0 to
                        // vertex 1 of handle 2A0 is "2A0/P1". Arc segments get CanExtend false,
                        // matching the info message below.
                        sonuc.AgKenarlar.Add(new TemelLineSnapshot { Id = id, Handle = pl.Handle.ToString() + "/P" + (i + 1).ToString(CultureInfo.InvariantCulture), Start = pl.GetPoint3dAt(i), End = pl.GetPoint3dAt(i + 1), CanExtend = Math.Abs(bulge) <= 1e-9, KaynakTuru = "Açık Polyline" });
                    }
                    if (yay) sonuc.Rapor.Add(new TemelKapanmaRaporu { Bilesen = "Açık Polyline " + plineSira.ToString(), Durum = "Bilgi", Kenarlar = pl.Handle.ToString(), Detay = "Açık polyline yay segmenti içeriyor. Hibrit ağda vertex bağlantıları kullanılır; yay segmentleri teorik doğru gibi uzatılmaz." });
                    Point3d ilk = pl.GetPoint3dAt(0), son = pl.GetPoint3dAt(pl.NumberOfVertices - 1);
                    // This is a plan distance that ignores Z. For example, ends at (0,0) and
                    // (0.03,0.04) are 0.05 apart, so with a 0.05 tolerance an info row with Mesafe
                    // 0.05 is added.
                    double d = Math.Sqrt((ilk.X - son.X) * (ilk.X - son.X) + (ilk.Y - son.Y) * (ilk.Y - son.Y));
                    if (d <= tolerans && pl.NumberOfVertices >= 3)
                        sonuc.Rapor.Add(new TemelKapanmaRaporu { Bilesen = "Açık Polyline " + plineSira.ToString(), Durum = "Bilgi", Kenarlar = pl.Handle.ToString(), Detay = "Polyline kapalı işaretli değil ancak iki ucu kapanma toleransı içinde; LINE ağıyla birlikte kapatılmaya çalışılacak.", Mesafe = d });
                }
                tr.Commit();
            }
            // Throws when nothing usable was read. AnalizVeOnizle catches the exception and shows
            // its message.
            if (sonuc.AgKenarlar.Count == 0 && sonuc.KapaliPolylineler.Count == 0) throw new InvalidOperationException("Seçimde analiz edilebilecek LINE veya POLYLINE bulunamadı.");
            return sonuc;
        }

        /// <summary>
        /// Tries the native offset first for loops that came from a closed polyline. Any native
        /// failure falls through to the geometric offset of the corner list, and that attempt's
        /// error replaces the native one. Network loops have no source id and go straight to the
        /// geometric path.
        /// </summary>
        private bool TryLoopOffset(TemelKapaliCevrim loop, double distance, bool outside, out List<Point3d> result, out string error)
        {
            result = new List<Point3d>(); error = string.Empty;
            if (loop != null && !loop.KaynakPolylineId.IsNull && loop.KaynakPolylineId.IsValid)
            {
                if (TryNativePolylineOffset(loop, distance, outside, out result, out error)) return true;
            }
            return TemelKoseGeometriMotoru.OfsetPoligonUret(loop.Koseler, distance, outside, out result, out error);
        }

        /// <summary>
        /// GetOffsetCurves picks its side from the polyline's orientation, so both signs are tried
        /// and the side is chosen by area. Outside takes the largest curve bigger than the source.
        /// Inside takes the largest curve smaller than the source but above zero. For a 10×10
        /// square with offset 1, the candidates are 144 and 64: outside picks 144 and inside picks
        /// 64.
        /// </summary>
        private bool TryNativePolylineOffset(TemelKapaliCevrim loop, double distance, bool outside, out List<Point3d> result, out string error)
        {
            result = new List<Point3d>(); error = string.Empty;
            try
            {
                using (_doc.LockDocument())
                using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    Polyline source = tr.GetObject(loop.KaynakPolylineId, OpenMode.ForRead, false) as Polyline;
                    // A source that is missing or no longer closed returns false without an error,
                    // so TryLoopOffset falls back to the geometric offset.
                    if (source == null || !source.Closed) return false;
                    double sourceArea = Math.Abs(source.Area);
                    List<PolylineOffsetCandidate> candidates = new List<PolylineOffsetCandidate>();
                    OffsetCandidateTopla(source, distance, candidates);
                    OffsetCandidateTopla(source, -distance, candidates);
                    PolylineOffsetCandidate secilen = null;
                    if (outside)
                        secilen = candidates.Where(c => c.Area > sourceArea + 1e-9).OrderByDescending(c => c.Area).FirstOrDefault();
                    else
                        secilen = candidates.Where(c => c.Area < sourceArea - 1e-9 && c.Area > 1e-9).OrderByDescending(c => c.Area).FirstOrDefault();
                    if (secilen == null)
                    {
                        error = outside ? "Kapalı polyline için dış ofset üretilemedi." : "Kapalı polyline için iç ofset üretilemedi; ofset miktarı fazla olabilir.";
                        return false;
                    }
                    // Only the vertices of the single chosen piece are used, even when an offset
                    // splits into several closed pieces.
                    result.AddRange(secilen.Points);
                    tr.Commit();
                    // Fewer than 3 vertices counts as failure, even though a curve was selected.
                    return result.Count >= 3;
                }
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Collects the closed offset results of at least 3 vertices for one signed distance. Their
        /// area and vertices are copied into plain candidates before the finally block disposes
        /// every returned curve. Open results and non-polyline curves are skipped.
        /// </summary>
        private static void OffsetCandidateTopla(Polyline source, double signedDistance, List<PolylineOffsetCandidate> candidates)
        {
            DBObjectCollection curves = null;
            try
            {
                curves = source.GetOffsetCurves(signedDistance);
                if (curves == null) return;
                foreach (DBObject item in curves)
                {
                    Polyline pl = item as Polyline;
                    if (pl == null || !pl.Closed || pl.NumberOfVertices < 3) continue;
                    PolylineOffsetCandidate c = new PolylineOffsetCandidate();
                    // The absolute value is compared with the absolute source area, so orientation
                    // does not affect the choice.
                    c.Area = Math.Abs(pl.Area);
                    for (int i = 0; i < pl.NumberOfVertices; i++) c.Points.Add(pl.GetPoint3dAt(i));
                    candidates.Add(c);
                }
            }
            finally
            {
                if (curves != null)
                    foreach (DBObject item in curves) if (item != null) item.Dispose();
            }
        }

        /// <summary>
        /// Keeps a copied area and vertex list, so candidates stay usable after the offset curves
        /// are disposed.
        /// </summary>
        private sealed class PolylineOffsetCandidate
        {
            public double Area;
            public List<Point3d> Points = new List<Point3d>();
        }

        /// <summary>
        /// Snaps the point to a grid of 5% of the tolerance, with a floor of 1e-6. It returns false
        /// when the cell key already exists. For example, with tolerance 0.05 the grid is 0.0025
        /// and X = 10.0012 gives 4000.48, which rounds to 4000. Z is part of the key, so the same
        /// XY at different elevations stays distinct.
        /// </summary>
        private static bool KoordinatAnahtariEkle(HashSet<string> keys, Point3d p, double tolerans)
        {
            double grid = Math.Max(1e-6, tolerans > 0 ? tolerans * 0.05 : 1e-6);
            long x = (long)Math.Round(p.X / grid), y = (long)Math.Round(p.Y / grid), z = (long)Math.Round(p.Z / grid);
            return keys.Add(x.ToString(CultureInfo.InvariantCulture) + ":" + y.ToString(CultureInfo.InvariantCulture) + ":" + z.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The "D" format pads with zeros but never truncates. For example, TK with 7 and 3 digits
        /// gives TK007, and 1234 with 3 digits gives TK1234.
        /// </summary>
        private static string KodOlustur(string prefix, uint sira, int basamak)
        {
            string rakam = sira.ToString("D" + basamak.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            return prefix + rakam;
        }

        /// <summary>
        /// Raw Description, çıkarılan COGO numarasıyla aynı değeri alır.
        /// Örn. numara 1 iken TK001; numara 125 iken TK125.
        /// </summary>
        private void KodlariCogoNumarasinaGoreGuncelle()
        {
            // The prefix is trimmed once. Candidates without a number keep their previous Kod and
            // Aciklama.
            string prefix = (_txtNoktaOneki.Text ?? string.Empty).Trim();
            int basamak = Convert.ToInt32(_numBasamak.Value);
            foreach (TemelKoseNoktaAdayi aday in _adaylar)
            {
                if (!aday.CogoNo.HasValue) continue;
                aday.Kod = KodOlustur(prefix, aday.CogoNo.Value, basamak);
                // Aciklama is the value the grid, the COGO raw description, the labels and the
                // export all read.
                aday.Aciklama = aday.Kod;
            }
        }

        /// <summary>
        /// Rebuilds both grids from scratch on every call. Coordinates show 4 fixed decimals.
        /// Mesafe uses "0.####", so 0.0500 is shown as 0.05.
        /// </summary>
        private void GridleriDoldur()
        {
            _gridNoktalar.Rows.Clear();
            foreach (TemelKoseNoktaAdayi p in _adaylar)
                _gridNoktalar.Rows.Add(p.Tip, p.TemelNo, p.Kaynak, p.CogoNo.HasValue ? p.CogoNo.Value.ToString(CultureInfo.InvariantCulture) : string.Empty, p.Aciklama, p.Konum.X.ToString("0.0000", CultureInfo.InvariantCulture), p.Konum.Y.ToString("0.0000", CultureInfo.InvariantCulture), p.Konum.Z.ToString("0.0000", CultureInfo.InvariantCulture), p.OznitelikDegeri, p.Durum);
            _gridRapor.Rows.Clear();
            if (_analiz != null)
                foreach (TemelKapanmaRaporu r in _analiz.Rapor)
                    _gridRapor.Rows.Add(r.Bilesen, r.Durum, r.Kenarlar, r.Detay, r.Mesafe.HasValue ? r.Mesafe.Value.ToString("0.####", CultureInfo.InvariantCulture) : string.Empty);
        }

        private void btnCogoUret_Click(object sender, EventArgs e)
        {
            // Re-runs the analysis silently, so creation reflects the current drawing and
            // settings. Earlier planned numbers are discarded along with the old candidates.
            if (!AnalizVeOnizle(false) || _adaylar.Count == 0) return;
            try
            {
                CogoNoktalariUret();
                GridleriDoldur();
                // The regen refreshes the display so the new points and the group membership show
                // up.
                _doc.Editor.Regen();
                MessageBox.Show(_adaylar.Count.ToString(CultureInfo.InvariantCulture) + " adet COGO noktası üretildi. PointName boş bırakıldı; TK... kodu Raw Description'a yazıldı.", "Köşe COGO Noktaları", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // When the transaction was not committed, its changes are aborted on dispose.
                // Candidates marked "Üretildi" go back to "Hazır", and the grid is redrawn.
                foreach (TemelKoseNoktaAdayi p in _adaylar) if (string.Equals(p.Durum, "Üretildi", StringComparison.OrdinalIgnoreCase)) p.Durum = "Hazır";
                GridleriDoldur();
                MessageBox.Show("COGO noktaları üretilemedi. İşlem geri alındı." + Environment.NewLine + Environment.NewLine + ex.Message, "Köşe COGO Noktaları", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates the points in a single transaction, so a failure part-way leaves no new points.
        /// The steps are: bump the first-number box, prepare the UDP, re-plan the numbers, find or
        /// create the group, create and renumber each point, rewrite the group query, write the UDP
        /// values, and commit.
        /// </summary>
        private void CogoNoktalariUret()
        {
            // This is captured before anything changes, so labels are redrawn only when a previous
            // label run exists.
            bool textGuncellenecek = _olusturulanTextIds.Count > 0;
            string grupAdi = (_txtGrupAdi.Text ?? string.Empty).Trim();
            string udpSinifi = (_txtUdpSinifi.Text ?? string.Empty).Trim();
            string udpName = (_txtUdpOzniteligi.Text ?? string.Empty).Trim();
            // Moves the first-number box to a free value first, so the plan below starts from a
            // number that is not used.
            IlkCogoNoKontrolEt(false);

            using (_doc.LockDocument())
            {
                UDPString udp = null;
                // The UDP is looked up or created inside the document lock, before the point
                // transaction starts.
                if (_chkUdp.Checked)
                    udp = StringUdpHazirla(udpSinifi, udpName);

                using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    // Numbers are re-planned against the numbers read in this same transaction,
                    // with the same rule as the preview. The plan can still differ from the
                    // preview if points changed in the meantime.
                    HashSet<uint> kullanilan = MevcutCogoNumaralariniOku(tr);
                    uint ilk = Convert.ToUInt32(_numIlkCogoNo.Value);
                    uint sira = MusaitNoktaNoBul(ilk, kullanilan);

                    foreach (TemelKoseNoktaAdayi aday in _adaylar)
                    {
                        sira = MusaitNoktaNoBul(sira, kullanilan);
                        aday.CogoNo = sira;
                        kullanilan.Add(sira);
                        // Reaching uint.MaxValue throws after that number is assigned, which
                        // aborts the whole transaction.
                        if (sira == uint.MaxValue) throw new InvalidOperationException("COGO nokta numarası sınırına ulaşıldı.");
                        sira++;
                    }

                    KodlariCogoNumarasinaGoreGuncelle();

                    PointGroup pointGroup = NoktaGrubunuBulVeyaOlustur(tr, grupAdi);
                    HashSet<uint> grupNumaralari = new HashSet<uint>();
                    try
                    {
                        // Existing group numbers are kept so the rewritten query still includes
                        // the group's earlier points. If reading them fails, the set starts empty.
                        uint[] mevcut = pointGroup.GetPointNumbers();
                        if (mevcut != null)
                            foreach (uint n in mevcut) grupNumaralari.Add(n);
                    }
                    catch { }

                    List<CogoPoint> olusanlar = new List<CogoPoint>();
                    foreach (TemelKoseNoktaAdayi aday in _adaylar)
                    {
                        if (!aday.CogoNo.HasValue) throw new InvalidOperationException("Planlanan COGO numarası bulunamadı.");
                        // The point is added with the raw code as its description. The number
                        // Civil 3D gives it is replaced below when it differs from the plan.
                        ObjectId pointId = _civilDoc.CogoPoints.Add(aday.Konum, aday.Aciklama ?? string.Empty, true);
                        CogoPoint cp = tr.GetObject(pointId, OpenMode.ForWrite, false) as CogoPoint;
                        if (cp == null) throw new InvalidOperationException("Yeni COGO noktası açılamadı.");

                        // PointName'e TK022 yazma. PointName boş kalır, TK022 Raw Description'a yazılır.
                        cp.PointName = string.Empty;
                        cp.RawDescription = aday.Aciklama ?? string.Empty;

                        // Mevcut numara plan ile aynıysa özellik üzerinde değişiklik yapılmaz.
                        uint istenen = aday.CogoNo.Value;
                        if (cp.PointNumber != istenen)
                        {
                            cp.PointNumber = istenen;
                        }
                        // Reads the number back after assignment, so the candidate records the
                        // number the point really has.
                        aday.CogoNo = cp.PointNumber;
                        // The group's number set and the created list grow together, one entry per
                        // candidate.
                        grupNumaralari.Add(cp.PointNumber);
                        olusanlar.Add(cp);
                    }

                    // The new query replaces the group's previous query entirely. For example,
                    // existing 1–5 plus new 6, 7 and 9 become "1-7,9".
                    StandardPointGroupQuery query = new StandardPointGroupQuery();
                    // Civil3D sorgusu aralıklı metin alır; seyrek numaralarda tüm değerler Include havuzunda kalmalıdır.
                    query.IncludeNumbers = NoktaNumaralariniAralikMetnineCevir(grupNumaralari);
                    pointGroup.SetQuery(query);
                    // When UDPs are on, the group is set to the classification named in the UDP
                    // box. Update then refreshes the group's membership.
                    if (_chkUdp.Checked) pointGroup.UseCustomClassification(udpSinifi);
                    pointGroup.Update();

                    if (_chkUdp.Checked && udp != null)
                    {
                        // Created points and candidates are paired by index. This holds because
                        // the creation loop adds exactly one point per candidate, in order, or
                        // throws.
                        for (int i = 0; i < olusanlar.Count; i++)
                        {
                            olusanlar[i].SetUDPValue(udp, _adaylar[i].OznitelikDegeri ?? string.Empty);
                        }
                    }

                    tr.Commit();
                }
            }

            // Status changes only after the commit succeeds.
            foreach (TemelKoseNoktaAdayi aday in _adaylar) aday.Durum = "Üretildi";
            if (textGuncellenecek)
            {
                double gap, height;
                // With invalid gap or height text, the label redraw is skipped silently.
                if (SayiOku(_txtTextDisMesafe.Text, out gap) && gap >= 0 && SayiOku(_txtTextYukseklik.Text, out height) && height > 0)
                {
                    DisRawDescriptionTextleriniUret(gap, height, _chkOfsetText.Checked);
                }
            }
        }

        /// <summary>
        /// Önizlemede gösterilecek planlanan COGO numaralarını atar.
        /// </summary>
        private void PlanlananCogoNumaralariniAta()
        {
            // Reads the existing numbers in its own transaction and walks candidates in order,
            // skipping used numbers. For example, with used {1,2,3,5} and start 1: the box becomes
            // 4, and three candidates get 4, 6 and 7.
            if (_adaylar.Count == 0) return;
            HashSet<uint> kullanilan = MevcutCogoNumaralariniOku();
            uint start = Convert.ToUInt32(_numIlkCogoNo.Value);
            uint sira = MusaitNoktaNoBul(start, kullanilan);
            if (sira != start)
            {
                // The uint converts to decimal for Math.Min, which keeps the value within the
                // box's maximum.
                _numIlkCogoNo.Value = Math.Min(sira, _numIlkCogoNo.Maximum);
                _lblNoktaNoDurum.Text = start.ToString(CultureInfo.InvariantCulture) + " kullanımda; ilk uygun no " + sira.ToString(CultureInfo.InvariantCulture) + ".";
            }
            foreach (TemelKoseNoktaAdayi aday in _adaylar)
            {
                sira = MusaitNoktaNoBul(sira, kullanilan);
                aday.CogoNo = sira;
                kullanilan.Add(sira);
                // At uint.MaxValue the loop stops, and the remaining candidates get no planned
                // number.
                if (sira == uint.MaxValue) break;
                sira++;
            }
            KodlariCogoNumarasinaGoreGuncelle();
        }

        /// <summary>
        /// Runs on Shown, on leaving the number box, and before point creation. A used number is
        /// replaced by the next free one. Failures go to the status label instead of being thrown.
        /// </summary>
        private void IlkCogoNoKontrolEt(bool mesajGoster)
        {
            try
            {
                uint secilen = Convert.ToUInt32(_numIlkCogoNo.Value);
                HashSet<uint> kullanilan = MevcutCogoNumaralariniOku();
                uint uygun = MusaitNoktaNoBul(secilen, kullanilan);
                if (uygun != secilen)
                {
                    _numIlkCogoNo.Value = Math.Min(uygun, _numIlkCogoNo.Maximum);
                    _lblNoktaNoDurum.Text = secilen.ToString(CultureInfo.InvariantCulture) + " kullanımda. İlk uygun COGO no: " + uygun.ToString(CultureInfo.InvariantCulture);
                    if (mesajGoster)
                        MessageBox.Show(secilen.ToString(CultureInfo.InvariantCulture) + " numaralı COGO noktası zaten kullanılıyor." + Environment.NewLine + "İlk uygun numara " + uygun.ToString(CultureInfo.InvariantCulture) + " olarak kutuya yazıldı.", "COGO Nokta Numarası", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    _lblNoktaNoDurum.Text = uygun.ToString(CultureInfo.InvariantCulture) + " kullanılabilir.";
                }
            }
            catch (Exception ex)
            {
                _lblNoktaNoDurum.Text = "Nokta no kontrolü yapılamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Wraps the transaction overload for callers that are not already inside a transaction.
        /// </summary>
        private HashSet<uint> MevcutCogoNumaralariniOku()
        {
            using (_doc.LockDocument())
            using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
            {
                HashSet<uint> sonuc = MevcutCogoNumaralariniOku(tr);
                tr.Commit();
                return sonuc;
            }
        }

        /// <summary>
        /// A point that fails to open is skipped, and a failure while enumerating the collection
        /// returns the partial set. Numbers missed this way are not treated as used.
        /// </summary>
        private HashSet<uint> MevcutCogoNumaralariniOku(Transaction tr)
        {
            HashSet<uint> sonuc = new HashSet<uint>();
            try
            {
                foreach (ObjectId id in _civilDoc.CogoPoints)
                {
                    if (id.IsNull) continue;
                    try
                    {
                        CogoPoint cp = tr.GetObject(id, OpenMode.ForRead, false) as CogoPoint;
                        if (cp != null) sonuc.Add(cp.PointNumber);
                    }
                    catch { }
                }
            }
            catch { }
            return sonuc;
        }

        /// <summary>
        /// Scans upward from the start number, with 0 treated as 1. For example, used {4,5,6} and
        /// start 4 gives 7. It throws only when every number up to uint.MaxValue is taken.
        /// </summary>
        private static uint MusaitNoktaNoBul(uint baslangic, HashSet<uint> kullanilan)
        {
            uint n = baslangic == 0 ? 1U : baslangic;
            while (kullanilan != null && kullanilan.Contains(n))
            {
                if (n == uint.MaxValue) throw new InvalidOperationException("Uygun COGO nokta numarası bulunamadı.");
                n++;
            }
            return n;
        }

        private void btnDisTextUret_Click(object sender, EventArgs e)
        {
            // Analysis runs only when there are no candidates. Otherwise the existing candidates
            // and their current codes are labelled as they are.
            if (_adaylar.Count == 0 && !AnalizVeOnizle(false)) return;
            if (_adaylar.Count == 0 || _analiz == null) return;
            double gap, height;
            // The gap may be 0, but the height must be positive.
            if (!SayiOku(_txtTextDisMesafe.Text, out gap) || gap < 0 || !SayiOku(_txtTextYukseklik.Text, out height) || height <= 0)
            {
                MessageBox.Show("Text dışa mesafesi 0 veya büyük, text yüksekliği ise 0'dan büyük olmalıdır.", "Dış Etiketler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                int adet = DisRawDescriptionTextleriniUret(gap, height, _chkOfsetText.Checked);
                _doc.Editor.Regen();
                MessageBox.Show(adet.ToString(CultureInfo.InvariantCulture) + " adet dış Raw Description texti üretildi.", "Dış Etiketler", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Dış Etiketler", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Erases the previous label run's texts, then places one model-space text per candidate.
        /// Offset candidates are labelled only when `includeOffset` is true. Texts that fail to
        /// open or erase are ignored, and the id list is reset either way. It returns the number of
        /// texts created.
        /// </summary>
        private int DisRawDescriptionTextleriniUret(double gap, double height, bool includeOffset)
        {
            int count = 0;
            using (_doc.LockDocument())
            using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId oldId in _olusturulanTextIds.ToArray())
                {
                    if (oldId.IsNull || !oldId.IsValid) continue;
                    try
                    {
                        DBObject old = tr.GetObject(oldId, OpenMode.ForWrite, false);
                        if (old != null && !old.IsErased) old.Erase();
                    }
                    catch
                    {
                    }
                }
                _olusturulanTextIds.Clear();

                BlockTable bt = tr.GetObject(_doc.Database.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false) as BlockTableRecord;
                foreach (TemelKoseNoktaAdayi aday in _adaylar)
                {
                    // Offset candidates have Tip "Ofset Dış" or "Ofset İç", so the prefix test
                    // matches both.
                    if (aday.Tip.StartsWith("Ofset", StringComparison.OrdinalIgnoreCase) && !includeOffset) continue;
                    TemelKapaliCevrim loop = _analiz.KapaliCevrimler.FirstOrDefault(x => x.No == aday.TemelNo);
                    // A candidate whose loop is missing, or has fewer than 3 corners, gets no
                    // label.
                    if (loop == null || loop.Koseler.Count < 3) continue;
                    Point3d p = DisTextKonumu(loop.Koseler, aday.Konum, aday.Aciklama, gap, height);
                    DBText text = new DBText();
                    text.SetDatabaseDefaults(_doc.Database);
                    text.TextString = aday.Aciklama ?? string.Empty;
                    text.Height = height;
                    text.Position = p;
                    text.Justify = AttachmentPoint.MiddleCenter;
                    // With MiddleCenter justification, the text is placed by AlignmentPoint, so
                    // both it and Position are set to the same point.
                    text.AlignmentPoint = p;
                    ObjectId id = ms.AppendEntity(text);
                    tr.AddNewlyCreatedDBObject(text, true);
                    _olusturulanTextIds.Add(id);
                    count++;
                }
                tr.Commit();
            }
            return count;
        }

        /// <summary>
        /// Pushes the label out along the line from the vertex average to the corner. This is the
        /// average of the corner coordinates, not the area centroid. For example, height 0.2, text
        /// "TK001" and gap 0.3 give 0.34 + 0.3 + 0.1 = 0.74.
        /// </summary>
        private static Point3d DisTextKonumu(List<Point3d> polygon, Point3d corner, string text, double gap, double height)
        {
            double cx = polygon.Average(p => p.X), cy = polygon.Average(p => p.Y);
            double dx = corner.X - cx, dy = corner.Y - cy;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A corner that sits on the average point has no direction, so the diagonal (1,1)/√2
            // is used instead.
            if (len <= 1e-9) { dx = 1; dy = 1; len = Math.Sqrt(2); }
            dx /= len; dy /= len;
            double approxHalfText = height * 0.34 * Math.Max(1, (text ?? string.Empty).Length);
            double offset = Math.Max(0, gap) + approxHalfText + height * 0.5;
            Point3d result = new Point3d(corner.X + dx * offset, corner.Y + dy * offset, corner.Z);
            int guard = 0;
            // On concave shapes the first spot can fall inside the polygon. The distance then
            // grows by 1.5× up to 12 times, so 0.74 can reach about 96. After that the last spot
            // is used as it is.
            while (NoktaPoligonIcinde(polygon, result) && guard < 12)
            {
                offset *= 1.5;
                result = new Point3d(corner.X + dx * offset, corner.Y + dy * offset, corner.Z);
                guard++;
            }
            return result;
        }

        /// <summary>
        /// Uses even-odd ray casting in XY and ignores Z. A point exactly on an edge can be counted
        /// either way.
        /// </summary>
        private static bool NoktaPoligonIcinde(List<Point3d> polygon, Point3d p)
        {
            bool inside = false;
            int n = polygon.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = polygon[i].X, yi = polygon[i].Y, xj = polygon[j].X, yj = polygon[j].Y;
                // The tiny term added to the denominator keeps the division finite when the two
                // edge Y values are equal.
                bool intersect = yi > p.Y != yj > p.Y && p.X < (xj - xi) * (p.Y - yi) / ((yj - yi) + 1e-12) + xi;
                if (intersect) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Civil3D nokta sorgusu aralıklı metin kabul ettiği için numaraları sıralayıp
        /// ardışık olanları "1-5,8,10-12" biçiminde gruplar.
        /// </summary>
        private static string NoktaNumaralariniAralikMetnineCevir(IEnumerable<uint> numaralar)
        {
            if (numaralar == null) return string.Empty;
            // Duplicates are dropped and the numbers sorted. For example, {3,1,2,8,10,11,12}
            // becomes "1-3,8,10-12", and an empty input becomes an empty string.
            uint[] siralilar = numaralar.Distinct().OrderBy(n => n).ToArray();
            if (siralilar.Length == 0) return string.Empty;

            List<string> parcalar = new List<string>();
            uint baslangic = siralilar[0];
            uint son = siralilar[0];
            for (int i = 1; i < siralilar.Length; i++)
            {
                uint n = siralilar[i];
                // The MaxValue check stops son + 1 from wrapping to 0 and merging unrelated
                // numbers.
                bool ayniBlok = son != uint.MaxValue && n == son + 1U;
                if (ayniBlok)
                {
                    son = n;
                    continue;
                }

                parcalar.Add(NoktaNumarasiAraligiYaz(baslangic, son));
                baslangic = n;
                son = n;
            }
            parcalar.Add(NoktaNumarasiAraligiYaz(baslangic, son));
            return string.Join(",", parcalar.ToArray());
        }

        /// <summary>
        /// A one-number range is written alone, so (8,8) gives "8" and (10,12) gives "10-12".
        /// </summary>
        private static string NoktaNumarasiAraligiYaz(uint baslangic, uint bitis)
        {
            string s = baslangic.ToString(CultureInfo.InvariantCulture);
            return baslangic == bitis ? s : s + "-" + bitis.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reuses or creates the classification, then looks for UDPs whose names match
        /// case-insensitively in the current culture. The first string-typed match is returned. A
        /// name that matches only non-string UDPs throws instead of creating a second UDP with the
        /// same name.
        /// </summary>
        private UDPString StringUdpHazirla(string classificationName, string udpName)
        {
            UDPClassificationCollection classes = _civilDoc.PointUDPClassifications;
            UDPClassification udpClass = classes.Contains(classificationName) ? classes[classificationName] : classes.Add(classificationName);
            List<UDP> adaylar = new List<UDP>();
            foreach (UDP u in udpClass.UDPs)
                if (u != null && string.Equals(u.Name, udpName, StringComparison.CurrentCultureIgnoreCase)) adaylar.Add(u);
            if (adaylar.Count > 0)
            {
                foreach (UDP u in adaylar)
                {
                    UDPString us = u as UDPString;
                    if (us != null) return us;
                }
                throw new InvalidOperationException("'" + udpName + "' adlı UDP zaten var ancak String türünde değil. Farklı bir string öznitelik adı girin.");
            }
            AttributeTypeInfoString info = new AttributeTypeInfoString(udpName);
            info.Description = "zennorel.NET köşe COGO nokta sınıfı";
            return udpClass.CreateUDP(info);
        }

        private PointGroup NoktaGrubunuBulVeyaOlustur(Transaction tr, string grupAdi)
        {
            // Each group is opened for write while searching, so a match comes back ready for
            // SetQuery. Groups that fail to open are skipped. Names match case-insensitively.
            foreach (ObjectId gid in _civilDoc.PointGroups)
            {
                PointGroup g = null;
                try { g = tr.GetObject(gid, OpenMode.ForWrite, false) as PointGroup; } catch { }
                if (g != null && string.Equals(g.Name, grupAdi, StringComparison.CurrentCultureIgnoreCase)) return g;
            }
            // A new group is added only when no name matched.
            ObjectId newId = _civilDoc.PointGroups.Add(grupAdi);
            PointGroup yeni = tr.GetObject(newId, OpenMode.ForWrite, false) as PointGroup;
            if (yeni == null) throw new InvalidOperationException("Nokta grubu oluşturulamadı: " + grupAdi);
            return yeni;
        }

        private void btnExport_Click(object sender, EventArgs e)
        {
            // Analysis runs only when there are no candidates. The export writes the planned
            // numbers and codes even if no points were created yet.
            if (_adaylar.Count == 0 && !AnalizVeOnizle(false)) return;
            string tip = _cmbExportTip.SelectedItem == null ? "TXT" : _cmbExportTip.SelectedItem.ToString();
            string uzanti = "." + tip.ToLowerInvariant();
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = tip + " (*" + uzanti + ")|*" + uzanti + "|Tüm Dosyalar (*.*)|*.*";
            sfd.DefaultExt = tip.ToLowerInvariant();
            sfd.AddExtension = true;
            sfd.FileName = "Kose_COGO_Noktalari" + uzanti;
            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            // TAB is the default separator, including when nothing is selected.
            string ayirici = "\t";
            string secim = _cmbAyirici.SelectedItem == null ? "TAB" : _cmbAyirici.SelectedItem.ToString();
            if (string.Equals(secim, "Boşluk", StringComparison.OrdinalIgnoreCase)) ayirici = " ";
            else if (string.Equals(secim, "Virgül", StringComparison.OrdinalIgnoreCase)) ayirici = ",";

            List<string> satirlar = new List<string>();
            if (_chkBaslik.Checked)
            {
                satirlar.Add(string.Join(ayirici, new[] { "COGO_No", "RawDescription", "X", "Y", "Z", "Sinif" }));
            }
            foreach (TemelKoseNoktaAdayi p in _adaylar)
            {
                // The column order matches the optional header. Coordinates keep up to 4 decimals
                // and drop trailing zeros, so 12.3400 is written as 12.34.
                string[] degerler = new[] { p.CogoNo.HasValue ? p.CogoNo.Value.ToString(CultureInfo.InvariantCulture) : string.Empty, p.Aciklama ?? string.Empty, p.Konum.X.ToString("0.####", CultureInfo.InvariantCulture), p.Konum.Y.ToString("0.####", CultureInfo.InvariantCulture), p.Konum.Z.ToString("0.####", CultureInfo.InvariantCulture), p.OznitelikDegeri ?? string.Empty };
                for (int i = 0; i < degerler.Length; i++) degerler[i] = ExportAlaniniKoru(degerler[i], ayirici);
                satirlar.Add(string.Join(ayirici, degerler));
            }
            // Writes UTF-8 without a byte-order mark. A write failure shows its message and skips
            // the success message.
            try { File.WriteAllLines(sfd.FileName, satirlar.ToArray(), new UTF8Encoding(false)); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Köşe COGO Export", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            MessageBox.Show(_adaylar.Count.ToString(CultureInfo.InvariantCulture) + " nokta dışarı aktarıldı." + Environment.NewLine + sfd.FileName, "Köşe COGO Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Quotes a field that contains a quote, CR, LF or the separator, and doubles any inner
        /// quotes. For example, A"B with a comma separator becomes "A""B". With the space
        /// separator, tabs also force quoting.
        /// </summary>
        private static string ExportAlaniniKoru(string value, string separator)
        {
            string s = value ?? string.Empty;
            bool gerekli = s.IndexOf('"') >= 0 || s.IndexOf('\r') >= 0 || s.IndexOf('\n') >= 0;
            if (separator == " ") gerekli = gerekli || s.IndexOf(' ') >= 0 || s.IndexOf('\t') >= 0;
            else gerekli = gerekli || s.Contains(separator);
            if (!gerekli) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Tries the current culture first, then swaps commas for dots and tries the invariant
        /// culture. For example, under Turkish culture "0.05" fails the first parse, because the
        /// dot is a group separator there and group separators are not allowed. The second parse
        /// then reads 0.05.
        /// </summary>
        private static bool SayiOku(string text, out double value)
        {
            string s = (text ?? string.Empty).Trim();
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return true;
            s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
