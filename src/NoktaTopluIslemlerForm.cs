/*
 * Shows the drawing's COGO points in a paged, filterable grid and lets the user change them in
 * memory before writing them back in one step. Points are read into _tumNoktalar through
 * NoktaTopluIslemlerService. The group, drawing-selection and search filters build _filtrelenen,
 * and GridDoldur shows one page of it. Each grid row's Tag holds its point object, so cell edits
 * and the tab tools change the same objects. Bulk tools work on the scope from KapsamdakiNoktalar,
 * set fields, then refill the grid, and edits stay on these objects until Uygula_Click passes the
 * whole list to DegisiklikleriUygula and re-reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace _valmeTia
{
    /// <summary>
    /// Nokta grubundaki COGO noktalarını DataGridView'da filtreleme, düzenleme, yeniden numaralandırma,
    /// çift noktaları işaretleme, koordinat ofseti, dışa aktarma ve panodan içeri alma işlemlerini yapar.
    /// </summary>
    public sealed class NoktaTopluIslemlerForm : Form
    {
        /// <summary>
        /// Grid column names, used as keys for cell lookup in the edit handlers and formatting, not
        /// as header text. Only the last four columns are read-only.
        /// </summary>
        private const string COL_NO = "COL_POINT_NUMBER";
        private const string COL_NAME = "COL_POINT_NAME";
        private const string COL_X = "COL_EASTING";
        private const string COL_Y = "COL_NORTHING";
        private const string COL_Z = "COL_ELEVATION";
        private const string COL_RAW = "COL_RAW_DESCRIPTION";
        private const string COL_FULL = "COL_FULL_DESCRIPTION";
        private const string COL_LAT = "COL_LATITUDE";
        private const string COL_LON = "COL_LONGITUDE";
        private const string COL_STATE = "COL_STATE";

        private readonly Document _doc;
        private readonly CivilDocument _civilDoc;
        /// <summary>
        /// Turkish culture, used for point numbers and as the comma-decimal parse in TryDouble. The
        /// invariant culture below formats every coordinate that is copied or exported, so numbers
        /// always use a dot and never a comma.
        /// </summary>
        private readonly CultureInfo _tr = CultureInfo.GetCultureInfo("tr-TR");
        private readonly CultureInfo _sayiKulturu = CultureInfo.InvariantCulture;
        /// <summary>
        /// Master list of every point read from the drawing plus rows added by paste. Rows marked
        /// for deletion stay in it until changes are applied, so most counts and scopes filter on
        /// Silinecek.
        /// </summary>
        private readonly List<NoktaTopluIslemSatiri> _tumNoktalar = new List<NoktaTopluIslemSatiri>();

        private DataGridView _grid;
        /// <summary>
        /// Current filter result in ascending point-number order at the time of filtering. Paging,
        /// the all-filtered scope and "Mevcut tablo sırası" renumbering all read this list.
        /// </summary>
        private List<NoktaTopluIslemSatiri> _filtrelenen = new List<NoktaTopluIslemSatiri>();
        /// <summary>
        /// Point numbers of the chosen group. When the lookup fails it becomes empty, and then a
        /// specific group shows no rows.
        /// </summary>
        private HashSet<uint> _grupNumaralari = new HashSet<uint>();
        /// <summary>
        /// Object ids picked in the drawing. Null means the drawing-selection filter is off; a
        /// non-null set keeps only rows whose ObjectId is in it.
        /// </summary>
        private HashSet<ObjectId> _cizimSecimi;
        private ComboBox _cmbGrup;
        private TextBox _txtAra;
        private Label _lblSayfa;
        private Label _lblDurum;
        private ComboBox _cmbKapsam;
        private Button _btnOnceki;
        private Button _btnSonraki;
        private Button _btnTumunuGoster;
        private Button _btnUygula;
        private Button _btnIptalDegisiklik;
        private SplitContainer _splitAna;
        private ComboBox _cmbKolonA;
        private ComboBox _cmbKolonB;
        private ComboBox _cmbKolonIslem;
        private NumericUpDown _numBaslangic;
        private NumericUpDown _numArtis;
        private ComboBox _cmbSirala;
        private CheckBox _chkAzalan;
        private ComboBox _cmbHarfModu;
        private ComboBox _cmbHarfHedef;
        private TextBox _txtOnek;
        private TextBox _txtAyirac;
        private TextBox _txtSonek;
        private NumericUpDown _numHarfBaslangic;
        private NumericUpDown _numBasamak;
        private TextBox _txtDx;
        private TextBox _txtDy;
        private TextBox _txtDz;
        private TextBox _txtXyTolerans;
        private TextBox _txtZTolerans;
        private CheckBox _chkZTolerans;
        private int _sayfa;
        /// <summary>
        /// Page size for the grid. The page buttons and the status text all count with it.
        /// </summary>
        private int _sayfaBoyutu = 100;
        private bool _tumunuGoster;
        /// <summary>
        /// True while GridDoldur adds rows, so the validation and end-edit handlers ignore cell
        /// events raised by filling the grid.
        /// </summary>
        private bool _gridDolduruluyor;
        /// <summary>
        /// Set by the select-all button. While true, KapsamdakiNoktalar uses the whole filtered
        /// list and not just the selected rows, which only cover the visible page.
        /// </summary>
        private bool _tumFiltrelenenSecili;
        /// <summary>
        /// Set once the user agrees to discard changes on close, so a repeated FormClosing does not
        /// ask again.
        /// </summary>
        private bool _kapanisKontrolEdildi;

        public NoktaTopluIslemlerForm(Document doc, CivilDocument civilDoc)
        {
            // Both documents are needed later for every read and write through the service, so
            // null is rejected here and not at first use.
            if (doc == null) throw new ArgumentNullException("doc");
            if (civilDoc == null) throw new ArgumentNullException("civilDoc");
            _doc = doc;
            _civilDoc = civilDoc;
            ArayuzuKur();
            // Loading waits for Shown so the split container has its final width and the grid
            // exists before the first read.
            Shown += NoktaTopluIslemlerForm_Shown;
            FormClosing += NoktaTopluIslemlerForm_FormClosing;
        }

        /// <summary>
        /// Builds the top bar, the split with the grid on the left and the tool tabs on the right,
        /// and the bottom bar with status and apply buttons. Buttons in the top bar are placed left
        /// to right from the previous button's Right edge, so ButonMetniniSigdir must size a button
        /// before the next one is positioned.
        /// </summary>
        private void ArayuzuKur()
        {
            Text = "Nokta Listesi ve Toplu İşlemler";
            StartPosition = FormStartPosition.CenterScreen;
            Width = 1450;
            Height = 820;
            MinimumSize = new Size(1100, 650);
            KeyPreview = true;

            Panel ust = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(6) };
            Label lblGrup = YeniLabel("Nokta grubu:", 8, 14, 85);
            _cmbGrup = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(95, 9), Width = 190 };
            // Changing the group first reloads that group's point numbers and then refilters,
            // because FiltreleVeGoster reads _grupNumaralari.
            _cmbGrup.SelectedIndexChanged += (a, b) => { GrupFiltresiniYenile(); FiltreleVeGoster(); };
            Label lblAra = YeniLabel("Ara:", 298, 14, 35);
            _txtAra = new TextBox { Location = new Point(335, 9), Width = 190 };
            _txtAra.TextChanged += (a, b) => FiltreleVeGoster();
            Button yenile = YeniButton("Yenile", 535, 7, 78);
            yenile.Click += (a, b) => VerileriYenile(true);
            Button cizimSecimi = YeniButton("Çizim Seçimi", 0, 7, 120);
            ButonMetniniSigdir(cizimSecimi, 120);
            cizimSecimi.Left = yenile.Right + 5;
            cizimSecimi.Click += CizimSeciminiGetir_Click;
            Button cizimFiltresiKaldir = YeniButton("Seçim Filtresini Kaldır", 0, 7, 180);
            ButonMetniniSigdir(cizimFiltresiKaldir, 180);
            cizimFiltresiKaldir.Left = cizimSecimi.Right + 5;
            // Clearing the drawing filter only nulls the id set; the refilter then keeps every row
            // that the group and search filters allow.
            cizimFiltresiKaldir.Click += (a, b) => { _cizimSecimi = null; FiltreleVeGoster(); };
            _btnOnceki = YeniButton("◀", cizimFiltresiKaldir.Right + 10, 7, 42);
            _btnOnceki.Click += (a, b) => { if (_sayfa > 0) { _sayfa--; GridDoldur(); } };
            _btnSonraki = YeniButton("▶", _btnOnceki.Right + 4, 7, 42);
            // The last page index is ceil(count / size) - 1, floored at 0. For example, 250 rows
            // at 100 per page gives ceil(2.5) - 1 = 2, so Next stops on the third page.
            _btnSonraki.Click += (a, b) => { int son = Math.Max(0, (int)Math.Ceiling(_filtrelenen.Count / (double)_sayfaBoyutu) - 1); if (_sayfa < son) { _sayfa++; GridDoldur(); } };
            _btnTumunuGoster = YeniButton("Tümünü Yükle", _btnSonraki.Right + 6, 7, 130);
            ButonMetniniSigdir(_btnTumunuGoster, 130);
            // Toggles between one page and the whole filtered list, resets to the first page and
            // swaps the button text to show the opposite choice.
            _btnTumunuGoster.Click += (a, b) => { _tumunuGoster = !_tumunuGoster; _sayfa = 0; _btnTumunuGoster.Text = _tumunuGoster ? "İlk 100" : "Tümünü Yükle"; GridDoldur(); };
            _lblSayfa = YeniLabel(string.Empty, _btnTumunuGoster.Right + 10, 14, 230);
            _lblSayfa.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Stretches the page label to the panel's right edge, but keeps it at least 80 pixels
            // wide.
            ust.Resize += (a, b) => _lblSayfa.Width = Math.Max(80, ust.ClientSize.Width - _lblSayfa.Left - 8);
            ust.Controls.Add(lblGrup);
            ust.Controls.Add(_cmbGrup);
            ust.Controls.Add(lblAra);
            ust.Controls.Add(_txtAra);
            ust.Controls.Add(yenile);
            ust.Controls.Add(cizimSecimi);
            ust.Controls.Add(cizimFiltresiKaldir);
            ust.Controls.Add(_btnOnceki);
            ust.Controls.Add(_btnSonraki);
            ust.Controls.Add(_btnTumunuGoster);
            ust.Controls.Add(_lblSayfa);

            // Panel2 holds the tools and stays fixed while the form resizes, so extra width goes
            // to the grid. Both minimum sizes are 0 so SplitterDistance can be set freely in
            // AnaAyiriciyiGuvenliAyarla.
            _splitAna = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, Panel1MinSize = 0, Panel2MinSize = 0 };
            _grid = GridOlustur();
            _splitAna.Panel1.Controls.Add(_grid);

            Panel islemAlani = new Panel { Dock = DockStyle.Fill, Padding = new Padding(5) };
            Panel kapsamSatiri = new Panel { Dock = DockStyle.Top, Height = 72, Padding = new Padding(4) };
            Label lblKapsam = YeniLabel("İşlem kapsamı:", 5, 8, 105);
            _cmbKapsam = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(112, 4), Width = 205 };
            _cmbKapsam.Items.AddRange(new object[] { "Seçili satırlar", "Filtrelenen tüm noktalar" });
            _cmbKapsam.SelectedIndex = 0;
            // Choosing "Seçili satırlar" clears the select-all flag. Choosing the second item
            // needs no flag, because KapsamdakiNoktalar also checks SelectedIndex.
            _cmbKapsam.SelectedIndexChanged += (a, b) => { if (_cmbKapsam.SelectedIndex == 0) _tumFiltrelenenSecili = false; };
            Button tumunuSec = YeniButton("Filtrelenenlerin tümünü seç", 5, 36, 312);
            // SelectAll only highlights the rows on the current page. The flag and the scope
            // switch make the tools act on every filtered point, including rows on other pages.
            tumunuSec.Click += (a, b) => { _tumFiltrelenenSecili = true; _cmbKapsam.SelectedIndex = 1; _grid.SelectAll(); DurumYaz(_filtrelenen.Count + " filtrelenmiş noktanın tamamı işlem kapsamına alındı."); };
            kapsamSatiri.Controls.Add(lblKapsam);
            kapsamSatiri.Controls.Add(_cmbKapsam);
            kapsamSatiri.Controls.Add(tumunuSec);

            TabControl sekmeler = new TabControl { Dock = DockStyle.Fill, Multiline = false, SizeMode = TabSizeMode.Normal };
            sekmeler.TabPages.Add(KolonSekmesi());
            sekmeler.TabPages.Add(NumaralandirmaSekmesi());
            sekmeler.TabPages.Add(HarfliSekme());
            sekmeler.TabPages.Add(KoordinatSekmesi());
            sekmeler.TabPages.Add(CiftNoktaSekmesi());
            sekmeler.TabPages.Add(AktarimSekmesi());
            islemAlani.Controls.Add(sekmeler);
            // The fill-docked tabs are added before the top-docked scope row because WinForms
            // docks controls in reverse order of adding, so the tabs take only the space left
            // over.
            islemAlani.Controls.Add(kapsamSatiri);
            _splitAna.Panel2.Controls.Add(islemAlani);

            Panel alt = new Panel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8) };
            _lblDurum = new Label { AutoEllipsis = true, Location = new Point(9, 15), Width = 850, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _btnIptalDegisiklik = YeniButton("Değişiklikleri İptal Et", 1030, 8, 175);
            _btnIptalDegisiklik.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnIptalDegisiklik.Click += (a, b) => VerileriYenile(true);
            _btnUygula = YeniButton("DWG'ye Uygula", 1212, 8, 145);
            _btnUygula.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnUygula.Click += Uygula_Click;
            alt.Resize += (a, b) => { _btnUygula.Left = alt.ClientSize.Width - _btnUygula.Width - 8; _btnIptalDegisiklik.Left = _btnUygula.Left - _btnIptalDegisiklik.Width - 7; _lblDurum.Width = Math.Max(200, _btnIptalDegisiklik.Left - 18); };
            alt.Controls.Add(_lblDurum);
            alt.Controls.Add(_btnIptalDegisiklik);
            alt.Controls.Add(_btnUygula);

            // Same docking rule as the tool panel: the fill-docked split is added first so the top
            // and bottom bars claim their strips before it fills the rest.
            Controls.Add(_splitAna);
            Controls.Add(alt);
            Controls.Add(ust);
        }

        /// <summary>
        /// Creates the point grid with fixed columns and wires editing, formatting, keyboard and
        /// right-click handling. The context menu copies, selects in the drawing, or toggles the
        /// delete mark for the selected rows.
        /// </summary>
        private DataGridView GridOlustur()
        {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToOrderColumns = true;
            g.AllowUserToResizeRows = false;
            g.RowHeadersVisible = false;
            g.MultiSelect = true;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            g.Columns.Add(YeniKolon(COL_NO, "Nokta No", 80, false));
            g.Columns.Add(YeniKolon(COL_NAME, "Nokta Adı", 105, false));
            g.Columns.Add(YeniKolon(COL_X, "X", 105, false));
            g.Columns.Add(YeniKolon(COL_Y, "Y", 105, false));
            g.Columns.Add(YeniKolon(COL_Z, "Z", 90, false));
            g.Columns.Add(YeniKolon(COL_RAW, "Raw Description", 145, false));
            g.Columns.Add(YeniKolon(COL_FULL, "Full Description", 145, true));
            g.Columns.Add(YeniKolon(COL_LAT, "Enlem", 105, true));
            g.Columns.Add(YeniKolon(COL_LON, "Boylam", 105, true));
            g.Columns.Add(YeniKolon(COL_STATE, "Durum", 100, true));
            // Latitude and longitude show eight decimals and X, Y, Z show four, always with the
            // invariant dot, whatever the user's regional settings.
            string[] numerik = new[] { COL_X, COL_Y, COL_Z, COL_LAT, COL_LON };
            foreach (string col in numerik)
            {
                DataGridViewColumn c = g.Columns[col];
                if (c == null) continue;
                c.DefaultCellStyle.Format = col == COL_LAT || col == COL_LON ? "0.00000000" : "0.0000";
                c.DefaultCellStyle.FormatProvider = CultureInfo.InvariantCulture;
            }
            g.CellEndEdit += Grid_CellEndEdit;
            g.CellValidating += Grid_CellValidating;
            g.CellFormatting += Grid_CellFormatting;
            g.KeyDown += Grid_KeyDown;
            g.MouseDown += Grid_MouseDown;
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem mSecilenleriKopyala = new ToolStripMenuItem("Seçili satırları kopyala");
            mSecilenleriKopyala.Click += (a, b) => PanoyaKopyala(SeciliSatirlar(), true);
            ToolStripMenuItem mTumunuKopyala = new ToolStripMenuItem("Filtrelenen tüm noktaları kopyala");
            // Copying "all filtered" skips rows marked for deletion here; PanoyaKopyala skips them
            // again while writing.
            mTumunuKopyala.Click += (a, b) => PanoyaKopyala(_filtrelenen.Where(p => !p.Silinecek).ToList(), true);
            ToolStripMenuItem mCizimdeSec = new ToolStripMenuItem("Çizimde seç");
            mCizimdeSec.Click += (a, b) => CizimdeSec(SeciliSatirlar());
            ToolStripMenuItem mSil = new ToolStripMenuItem("Silinecek olarak işaretle");
            mSil.Click += (a, b) => SilinecekIsaretle(SeciliSatirlar(), true);
            ToolStripMenuItem mGeriAl = new ToolStripMenuItem("Silme işaretini kaldır");
            mGeriAl.Click += (a, b) => SilinecekIsaretle(SeciliSatirlar(), false);
            menu.Items.Add(mSecilenleriKopyala);
            menu.Items.Add(mTumunuKopyala);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(mCizimdeSec);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(mSil);
            menu.Items.Add(mGeriAl);
            g.ContextMenuStrip = menu;
            return g;
        }

        /// <summary>
        /// Builds the tab that swaps or copies values between two columns of the points in scope.
        /// The A/B item texts must match the names KolonDegeri and KolonDegeriYaz compare against.
        /// </summary>
        private TabPage KolonSekmesi()
        {
            TabPage sayfa = YeniSekme("Kolon");
            _cmbKolonA = YeniCombo(12, 36, 280);
            _cmbKolonB = YeniCombo(12, 92, 280);
            _cmbKolonIslem = YeniCombo(12, 148, 280);
            object[] kolonlar = new object[] { "X", "Y", "Z", "Nokta Adı", "Raw Description" };
            _cmbKolonA.Items.AddRange(kolonlar);
            _cmbKolonB.Items.AddRange(kolonlar);
            _cmbKolonA.SelectedIndex = 0;
            _cmbKolonB.SelectedIndex = 1;
            _cmbKolonIslem.Items.AddRange(new object[] { "A ↔ B değiştir", "A'yı B'ye kopyala", "B'yi A'ya kopyala" });
            _cmbKolonIslem.SelectedIndex = 0;
            Button uygula = YeniButton("Kolon İşlemini Uygula", 12, 202, 280);
            uygula.Click += KolonIslemi_Click;
            sayfa.Controls.Add(YeniLabel("Birinci kolon (A)", 12, 15, 200));
            sayfa.Controls.Add(_cmbKolonA);
            sayfa.Controls.Add(YeniLabel("İkinci kolon (B)", 12, 71, 200));
            sayfa.Controls.Add(_cmbKolonB);
            sayfa.Controls.Add(YeniLabel("İşlem", 12, 127, 200));
            sayfa.Controls.Add(_cmbKolonIslem);
            sayfa.Controls.Add(uygula);
            sayfa.Controls.Add(YeniAciklama("İşlem DWG'ye hemen yazılmaz. Sağ alttaki DWG'ye Uygula düğmesiyle kaydedilir.", 12, 250, 290, 80));
            return sayfa;
        }

        /// <summary>
        /// Builds the renumbering tab.
        /// </summary>
        private TabPage NumaralandirmaSekmesi()
        {
            TabPage sayfa = YeniSekme("Numara");
            // The start value can be at most 4294967294, one below UInt32.MaxValue, because
            // YenidenNumaralandir_Click rejects any generated number of 4294967295 or more.
            _numBaslangic = YeniNumeric(12, 36, 280, 1, 4294967294m, 1);
            _numArtis = YeniNumeric(12, 92, 280, 1, 1000000, 1);
            _cmbSirala = YeniCombo(12, 148, 280);
            _cmbSirala.Items.AddRange(new object[] { "Mevcut tablo sırası", "Nokta No", "X", "Y", "Z", "Nokta Adı", "Raw Description" });
            _cmbSirala.SelectedIndex = 0;
            _chkAzalan = new CheckBox { Text = "Azalan sırala", AutoSize = true, Location = new Point(12, 184) };
            Button uygula = YeniButton("Yeniden Numaralandır", 12, 216, 280);
            uygula.Click += YenidenNumaralandir_Click;
            sayfa.Controls.Add(YeniLabel("Başlangıç numarası", 12, 15, 200));
            sayfa.Controls.Add(_numBaslangic);
            sayfa.Controls.Add(YeniLabel("Artış", 12, 71, 200));
            sayfa.Controls.Add(_numArtis);
            sayfa.Controls.Add(YeniLabel("Sıralama", 12, 127, 200));
            sayfa.Controls.Add(_cmbSirala);
            sayfa.Controls.Add(_chkAzalan);
            sayfa.Controls.Add(uygula);
            return sayfa;
        }

        /// <summary>
        /// Builds the tab that writes generated text into Nokta Adı or Raw Description. The index
        /// of each item in the mode list picks the branch in HarfliDegerUret_Click.
        /// </summary>
        private TabPage HarfliSekme()
        {
            TabPage sayfa = YeniSekme("Harfli");
            _cmbHarfHedef = YeniCombo(12, 36, 280);
            _cmbHarfHedef.Items.AddRange(new object[] { "Nokta Adı", "Raw Description" });
            _cmbHarfHedef.SelectedIndex = 1;
            _cmbHarfModu = YeniCombo(12, 92, 280);
            _cmbHarfModu.Items.AddRange(new object[] { "Önek + sıra", "A, B, C ... AA", "Önek + mevcut Nokta No" });
            _cmbHarfModu.SelectedIndex = 0;
            _txtOnek = YeniTextBox("P", 12, 148, 85);
            _txtAyirac = YeniTextBox("-", 104, 148, 55);
            _txtSonek = YeniTextBox(string.Empty, 166, 148, 126);
            _numHarfBaslangic = YeniNumeric(12, 204, 135, 0, 100000000, 1);
            // Digit count for the zero-padded sequence, from 1 to 12 with a default of 3, so start
            // 1 gives "001".
            _numBasamak = YeniNumeric(157, 204, 135, 1, 12, 3);
            Button uret = YeniButton("Harfli Değerleri Üret", 12, 255, 280);
            uret.Click += HarfliDegerUret_Click;
            sayfa.Controls.Add(YeniLabel("Hedef kolon", 12, 15, 200));
            sayfa.Controls.Add(_cmbHarfHedef);
            sayfa.Controls.Add(YeniLabel("Üretim biçimi", 12, 71, 200));
            sayfa.Controls.Add(_cmbHarfModu);
            sayfa.Controls.Add(YeniLabel("Önek", 12, 127, 75));
            sayfa.Controls.Add(YeniLabel("Ayraç", 104, 127, 55));
            sayfa.Controls.Add(YeniLabel("Sonek", 166, 127, 80));
            sayfa.Controls.Add(_txtOnek);
            sayfa.Controls.Add(_txtAyirac);
            sayfa.Controls.Add(_txtSonek);
            sayfa.Controls.Add(YeniLabel("Başlangıç", 12, 183, 100));
            sayfa.Controls.Add(YeniLabel("Basamak", 157, 183, 100));
            sayfa.Controls.Add(_numHarfBaslangic);
            sayfa.Controls.Add(_numBasamak);
            sayfa.Controls.Add(uret);
            return sayfa;
        }

        /// <summary>
        /// Builds the tab that adds ΔX, ΔY and ΔZ to the points in scope. The text boxes are parsed
        /// with TryDouble, so both "-0,125" and "-0.125" are accepted.
        /// </summary>
        private TabPage KoordinatSekmesi()
        {
            TabPage sayfa = YeniSekme("Koordinat");
            _txtDx = YeniTextBox("0", 12, 36, 280);
            _txtDy = YeniTextBox("0", 12, 92, 280);
            _txtDz = YeniTextBox("0", 12, 148, 280);
            Button uygula = YeniButton("ΔX / ΔY / ΔZ Uygula", 12, 202, 280);
            uygula.Click += KoordinatOfset_Click;
            sayfa.Controls.Add(YeniLabel("ΔX", 12, 15, 120));
            sayfa.Controls.Add(_txtDx);
            sayfa.Controls.Add(YeniLabel("ΔY", 12, 71, 120));
            sayfa.Controls.Add(_txtDy);
            sayfa.Controls.Add(YeniLabel("ΔZ", 12, 127, 120));
            sayfa.Controls.Add(_txtDz);
            sayfa.Controls.Add(uygula);
            sayfa.Controls.Add(YeniAciklama("Negatif değer çıkarma yapar. Örnek: ΔZ = -0,125", 12, 250, 290, 60));
            return sayfa;
        }

        /// <summary>
        /// Builds the duplicate-point tab: the tolerances, the search button, the two keep-one
        /// buttons and the highlight reset.
        /// </summary>
        private TabPage CiftNoktaSekmesi()
        {
            TabPage sayfa = YeniSekme("Çift Nokta");
            _txtXyTolerans = YeniTextBox("0.010", 12, 36, 280);
            _chkZTolerans = new CheckBox { Text = "Z toleransını da kullan", AutoSize = true, Location = new Point(12, 78) };
            _txtZTolerans = YeniTextBox("0.020", 12, 112, 280);
            Button bul = YeniButton("Tüm Noktalarda Çiftleri Bul", 12, 166, 280);
            bul.Click += CiftNoktaBul_Click;
            Button ayikla = YeniButton("Her Çift Noktadan Küçük No Kalsın", 12, 207, 280);
            ayikla.Click += (a, b) => CiftNoktaAyikla(true);
            Button ayiklaBuyuk = YeniButton("Her Çift Noktadan Büyük No Kalsın", 12, 248, 280);
            ayiklaBuyuk.Click += (a, b) => CiftNoktaAyikla(false);
            Button isaretKaldir = YeniButton("Çift Nokta Vurgularını Kaldır", 12, 289, 280);
            // Clearing highlights only zeroes CiftGrupNo on every point; delete marks set by an
            // earlier cleanup stay in place.
            isaretKaldir.Click += (a, b) => { foreach (NoktaTopluIslemSatiri p in _tumNoktalar) p.CiftGrupNo = 0; GridDoldur(); DurumYaz("Çift nokta vurguları kaldırıldı. Noktalar silinmedi."); };
            sayfa.Controls.Add(YeniLabel("XY yatay toleransı", 12, 15, 200));
            sayfa.Controls.Add(_txtXyTolerans);
            sayfa.Controls.Add(_chkZTolerans);
            sayfa.Controls.Add(_txtZTolerans);
            sayfa.Controls.Add(bul);
            sayfa.Controls.Add(ayikla);
            sayfa.Controls.Add(ayiklaBuyuk);
            sayfa.Controls.Add(isaretKaldir);
            sayfa.Controls.Add(YeniAciklama("Arama, seçim gerektirmeden çizimdeki tüm noktalarda yapılır. Silme sırasında satır seçilmemişse tüm çift grupları; seçim varsa yalnızca seçilen satırlar işleme alınır. Gerçek silme DWG'ye Uygula ile yapılır.", 12, 335, 290, 120));
            return sayfa;
        }

        /// <summary>
        /// Builds the tab for clipboard paste, clipboard copy and file export. Every button except
        /// paste uses KapsamdakiNoktalar.
        /// </summary>
        private TabPage AktarimSekmesi()
        {
            TabPage sayfa = YeniSekme("Aktarım");
            Button panoYapistir = YeniButton("Excel / Notepad'den Yapıştır", 12, 20, 280);
            panoYapistir.Click += (a, b) => PanodanYapistir();
            Button panoKopya = YeniButton("Seçili Satırları Kopyala", 12, 61, 280);
            panoKopya.Click += (a, b) => PanoyaKopyala(KapsamdakiNoktalar(), true);
            Button xlsx = YeniButton("Excel XML (.xml) Dışa Aktar", 12, 102, 280);
            xlsx.Click += (a, b) => ExcelDisariAktar();
            Button txtT = YeniButton("TXT - Sekmeli", 12, 143, 136);
            txtT.Click += (a, b) => MetinDisariAktar('\t', "txt");
            Button txtB = YeniButton("TXT - Boşluk", 156, 143, 136);
            txtB.Click += (a, b) => MetinDisariAktar(' ', "txt");
            Button csv = YeniButton("CSV - Virgül", 12, 184, 136);
            csv.Click += (a, b) => MetinDisariAktar(',', "csv");
            Button csv2 = YeniButton("CSV - Noktalı Virgül", 156, 184, 136);
            csv2.Click += (a, b) => MetinDisariAktar(';', "csv");
            sayfa.Controls.Add(panoYapistir);
            sayfa.Controls.Add(panoKopya);
            sayfa.Controls.Add(xlsx);
            sayfa.Controls.Add(txtT);
            sayfa.Controls.Add(txtB);
            sayfa.Controls.Add(csv);
            sayfa.Controls.Add(csv2);
            sayfa.Controls.Add(YeniAciklama("Dışa aktarma, sağ üstte seçilen işlem kapsamını kullanır. Enlem ve boylam koordinat dönüşümü etkinse dolu gelir.", 12, 235, 290, 85));
            return sayfa;
        }
        private void NoktaTopluIslemlerForm_Shown(object sender, EventArgs e) { AnaAyiriciyiGuvenliAyarla(); VerileriYenile(false); }

        /// <summary>
        /// Sets the splitter so the right tool panel gets about 465 pixels. SplitterDistance is the
        /// left panel's width, clamped between min(450, half) and usable width minus min(410,
        /// half). For example, a 1400-pixel client with a 4-pixel splitter gives usable 1396 and
        /// target 935; the limits are 450 and 986, so the distance stays 935.
        /// </summary>
        private void AnaAyiriciyiGuvenliAyarla()
        {
            if (_splitAna == null || _splitAna.IsDisposed) return;
            int toplam = _splitAna.ClientSize.Width;
            int splitter = Math.Max(1, _splitAna.SplitterWidth);
            int kullanilabilir = toplam - splitter;
            if (kullanilabilir <= 0) return;
            int hedefSagGenislik = toplam - 465;
            int minSag = Math.Min(450, kullanilabilir / 2);
            int minSol = Math.Min(410, kullanilabilir / 2);
            int maxSag = kullanilabilir - minSol;
            // When the window is too narrow for both minimums, the split falls back to the middle.
            if (maxSag < minSag) hedefSagGenislik = kullanilabilir / 2;
            else hedefSagGenislik = Math.Max(minSag, Math.Min(maxSag, hedefSagGenislik));
            _splitAna.SplitterDistance = Math.Max(0, Math.Min(kullanilabilir, hedefSagGenislik));
        }

        /// <summary>
        /// Re-reads all points and group names from the drawing, then resets filters, paging and
        /// the select-all flag. When sor is true and there are pending changes, the user must
        /// confirm first; with sor false, as after applying, pending edits are dropped silently.
        /// Errors from the service are shown in a message box and leave the form open.
        /// </summary>
        private void VerileriYenile(bool sor)
        {
            if (sor && BekleyenDegisiklikVar())
            {
                DialogResult cevap = MessageBox.Show("Bekleyen değişiklikler iptal edilip noktalar DWG'den yeniden okunsun mu?", "Nokta listesi", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (cevap != DialogResult.Yes) return;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                _tumNoktalar.Clear();
                _tumNoktalar.AddRange(NoktaTopluIslemlerService.TumNoktalariOku(_doc, _civilDoc));
                // The previous group name is kept so the same group is chosen again after the list
                // is rebuilt. If it no longer exists, the first item is used.
                string seciliGrup = Convert.ToString(_cmbGrup.SelectedItem);
                _cmbGrup.BeginUpdate();
                _cmbGrup.Items.Clear();
                foreach (string grup in NoktaTopluIslemlerService.NoktaGruplariniOku(_doc, _civilDoc)) _cmbGrup.Items.Add(grup);
                _cmbGrup.EndUpdate();
                int indis = string.IsNullOrEmpty(seciliGrup) ? -1 : _cmbGrup.Items.IndexOf(seciliGrup);
                // Setting SelectedIndex may fire the group handler. The explicit refresh and
                // refilter below still run because the event does not fire when the index stays
                // the same.
                _cmbGrup.SelectedIndex = indis >= 0 ? indis : 0;
                _cizimSecimi = null;
                _sayfa = 0;
                _tumFiltrelenenSecili = false;
                GrupFiltresiniYenile();
                FiltreleVeGoster();
                DurumYaz(_tumNoktalar.Count + " COGO noktası okundu. Tabloda ilk 100 nokta gösteriliyor.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Nokta listesi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Loads the point numbers of the chosen group into _grupNumaralari. Any exception from the
        /// service gives an empty set, so a specific group then shows nothing while "Tüm Noktalar"
        /// is unaffected.
        /// </summary>
        private void GrupFiltresiniYenile()
        {
            try
            {
                string grupAdi = Convert.ToString(_cmbGrup.SelectedItem);
                _grupNumaralari = NoktaTopluIslemlerService.GrupNoktaNumaralariniOku(
                    _doc,
                    _civilDoc,
                    grupAdi);
            }
            catch
            {
                _grupNumaralari = new HashSet<uint>();
            }
        }
        /// <summary>
        /// Applies the group, drawing-selection and search filters to _tumNoktalar in that order,
        /// sorts by point number and shows the first page. Any refilter drops the select-all flag,
        /// so a wider scope set earlier does not carry over to a different row set.
        /// </summary>
        private void FiltreleVeGoster() {
            string ara = (_txtAra.Text ?? string.Empty).Trim();
            string grup = Convert.ToString(_cmbGrup.SelectedItem);
            // An empty name or "Tüm Noktalar" turns the group filter off. Otherwise a row matches
            // if either IlkNoktaNo or NoktaNo is in the group's number set.
            bool tumGruplar = string.IsNullOrEmpty(grup) || grup == "Tüm Noktalar";
            IEnumerable<NoktaTopluIslemSatiri> gorunen = _tumNoktalar;
            if (!tumGruplar) gorunen = gorunen.Where(p => _grupNumaralari.Contains(p.IlkNoktaNo) || _grupNumaralari.Contains(p.NoktaNo));
            if (_cizimSecimi != null) gorunen = gorunen.Where(p => !p.ObjectId.IsNull && _cizimSecimi.Contains(p.ObjectId));
            if (!string.IsNullOrEmpty(ara))
            {
                // Search is a case-insensitive substring match over the number, name, raw and full
                // description. Typing "12" matches point 112 as well as a name like "K12".
                gorunen = gorunen.Where(p => p.NoktaNo.ToString(_tr).IndexOf(ara, StringComparison.OrdinalIgnoreCase) >= 0
                    || (p.NoktaAdi ?? string.Empty).IndexOf(ara, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (p.RawDescription ?? string.Empty).IndexOf(ara, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (p.FullDescription ?? string.Empty).IndexOf(ara, StringComparison.CurrentCultureIgnoreCase) >= 0);
            }
            _filtrelenen = gorunen.OrderBy(p => p.NoktaNo).ToList();
            _sayfa = 0;
            _tumFiltrelenenSecili = false;
            GridDoldur();
        }

        /// <summary>
        /// Rebuilds the visible rows from _filtrelenen, one page or all, and stores each point
        /// object in its row's Tag. Every bulk tool calls this after changing points, so the grid
        /// always shows the objects' current values.
        /// </summary>
        private void GridDoldur()
        {
            if (_grid == null) return;
            _gridDolduruluyor = true;
            try
            {
                _grid.Rows.Clear();
                IEnumerable<NoktaTopluIslemSatiri> sayfa = _tumunuGoster ? (IEnumerable<NoktaTopluIslemSatiri>)_filtrelenen : _filtrelenen.Skip(_sayfa * _sayfaBoyutu).Take(_sayfaBoyutu);
                foreach (NoktaTopluIslemSatiri p in sayfa)
                {
                    int i = _grid.Rows.Add(p.NoktaNo, p.NoktaAdi, p.X, p.Y, p.Z, p.RawDescription, p.FullDescription, p.Enlem.HasValue ? (object)p.Enlem.Value : null, p.Boylam.HasValue ? (object)p.Boylam.Value : null, DurumMetni(p));
                    _grid.Rows[i].Tag = p;
                }
                // The range label is 1-based. Page index 1 with 250 rows shows "101-200 / 250",
                // and Next stays enabled because 200 < 250. An empty list shows "0-0 / 0".
                int bas = _filtrelenen.Count == 0 ? 0 : _tumunuGoster ? 1 : _sayfa * _sayfaBoyutu + 1;
                int bit = _tumunuGoster ? _filtrelenen.Count : Math.Min(_filtrelenen.Count, (_sayfa + 1) * _sayfaBoyutu);
                _lblSayfa.Text = string.Format("{0}-{1} / {2} gösteriliyor", bas, bit, _filtrelenen.Count);
                _btnOnceki.Enabled = !_tumunuGoster && _sayfa > 0;
                _btnSonraki.Enabled = !_tumunuGoster && bit < _filtrelenen.Count;
                // Rows are recreated, so the selection is lost. Only the select-all state is
                // restored; otherwise nothing stays selected.
                if (_tumFiltrelenenSecili) _grid.SelectAll(); else _grid.ClearSelection();
                DurumSayisiniGuncelle();
            }
            finally { _gridDolduruluyor = false; }
        }

        /// <summary>
        /// Picks one status word for a point. A delete mark outranks the duplicate group, which
        /// outranks new, which outranks changed.
        /// </summary>
        private string DurumMetni(NoktaTopluIslemSatiri p)
        {
            if (p.Silinecek) return "SİLİNECEK";
            if (p.CiftGrupNo > 0) return "ÇİFT #" + p.CiftGrupNo;
            if (p.YeniNokta) return "YENİ";
            if (p.Degisti) return "DEĞİŞTİ";
            return string.Empty;
        }

        /// <summary>
        /// Colors the whole row from the point's state, in the same order of precedence as
        /// DurumMetni, and sets the number format per column. It runs for each cell as it is
        /// painted, so the colors follow the current state without a refill.
        /// </summary>
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
            NoktaTopluIslemSatiri p = _grid.Rows[e.RowIndex].Tag as NoktaTopluIslemSatiri;
            if (p == null) return;
            DataGridViewRow r = _grid.Rows[e.RowIndex];
            if (p.Silinecek) { r.DefaultCellStyle.BackColor = Color.LightGray; r.DefaultCellStyle.ForeColor = Color.DarkRed; r.DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Strikeout); }
            else if (p.CiftGrupNo > 0) { r.DefaultCellStyle.BackColor = Color.MistyRose; r.DefaultCellStyle.ForeColor = Color.DarkRed; r.DefaultCellStyle.Font = _grid.Font; }
            else if (p.YeniNokta) { r.DefaultCellStyle.BackColor = Color.Honeydew; r.DefaultCellStyle.ForeColor = Color.Black; r.DefaultCellStyle.Font = _grid.Font; }
            else if (p.Degisti) { r.DefaultCellStyle.BackColor = Color.LemonChiffon; r.DefaultCellStyle.ForeColor = Color.Black; r.DefaultCellStyle.Font = _grid.Font; }
            else { r.DefaultCellStyle.BackColor = Color.White; r.DefaultCellStyle.ForeColor = Color.Black; r.DefaultCellStyle.Font = _grid.Font; }

            // The format is set again here because edited cells can hold strings. Only cells with
            // numeric values are affected by the format.
            if (_grid.Columns[e.ColumnIndex].Name == COL_X || _grid.Columns[e.ColumnIndex].Name == COL_Y || _grid.Columns[e.ColumnIndex].Name == COL_Z)
            {
                e.CellStyle.Format = "0.0000";
            }
            else if (_grid.Columns[e.ColumnIndex].Name == COL_LAT || _grid.Columns[e.ColumnIndex].Name == COL_LON)
            {
                e.CellStyle.Format = "0.00000000";
            }
        }

        /// <summary>
        /// Rejects a bad point number or coordinate before the edit is committed. e.Cancel keeps
        /// the cell in edit mode until a valid value is typed or the edit is cancelled.
        /// </summary>
        private void Grid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (_gridDolduruluyor || e.RowIndex < 0) return;
            string kolon = _grid.Columns[e.ColumnIndex].Name;
            string yeni = Convert.ToString(e.FormattedValue);
            if (kolon == COL_NO)
            {
                uint no;
                // The number must parse as an unsigned integer in Turkish culture and be non-zero.
                // For example "0", "-5" and "12a" are all refused.
                if (!uint.TryParse(yeni, NumberStyles.Integer, _tr, out no) || no == 0)
                {
                    e.Cancel = true;
                    MessageBox.Show("Nokta numarası 0'dan büyük bir tam sayı olmalıdır.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else if (kolon == COL_X || kolon == COL_Y || kolon == COL_Z)
            {
                double deger;
                if (!TryDouble(yeni, out deger))
                {
                    e.Cancel = true;
                    MessageBox.Show("Koordinat değeri sayısal olmalıdır.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Copies every editable cell of the row back into the row's point object, not only the
        /// edited cell, then updates the state text and counters. A conversion failure shows the
        /// message and refills the grid from the objects, so the typed value is discarded.
        /// </summary>
        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (_gridDolduruluyor || e.RowIndex < 0) return;
            DataGridViewRow r = _grid.Rows[e.RowIndex];
            NoktaTopluIslemSatiri p = r.Tag as NoktaTopluIslemSatiri;
            if (p == null) return;
            try
            {
                // After an edit the cell may hold a string instead of a number, so the value is
                // converted with the same Turkish culture used by validation.
                p.NoktaNo = Convert.ToUInt32(r.Cells[COL_NO].Value, _tr);
                p.NoktaAdi = Convert.ToString(r.Cells[COL_NAME].Value) ?? string.Empty;
                p.X = DoubleOku(r.Cells[COL_X].Value);
                p.Y = DoubleOku(r.Cells[COL_Y].Value);
                p.Z = DoubleOku(r.Cells[COL_Z].Value);
                p.RawDescription = Convert.ToString(r.Cells[COL_RAW].Value) ?? string.Empty;
                r.Cells[COL_STATE].Value = DurumMetni(p);
                r.DefaultCellStyle.BackColor = p.Degisti ? Color.LemonChiffon : Color.White;
                DurumSayisiniGuncelle();
                _grid.InvalidateRow(e.RowIndex);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Nokta düzenleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                GridDoldur();
            }
        }

        /// <summary>
        /// Ctrl+C copies the selected rows, Ctrl+V opens the paste mapping, Ctrl+A selects all
        /// visible rows, and Delete marks the selected rows for deletion. SuppressKeyPress stops
        /// the grid's own handling of these keys.
        /// </summary>
        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C) { PanoyaKopyala(SeciliSatirlar(), true); e.SuppressKeyPress = true; }
            else if (e.Control && e.KeyCode == Keys.V) { PanodanYapistir(); e.SuppressKeyPress = true; }
            else if (e.Control && e.KeyCode == Keys.A) { _grid.SelectAll(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Delete) { SilinecekIsaretle(SeciliSatirlar(), true); e.SuppressKeyPress = true; }
        }

        /// <summary>
        /// On a right-click over an unselected row, the selection becomes just that row, so the
        /// context menu acts on the row under the mouse. A right-click inside an existing selection
        /// keeps it.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            DataGridView.HitTestInfo info = _grid.HitTest(e.X, e.Y);
            if (info.RowIndex >= 0 && !_grid.Rows[info.RowIndex].Selected)
            {
                _grid.ClearSelection();
                _grid.Rows[info.RowIndex].Selected = true;
            }
        }

        private void KolonIslemi_Click(object sender, EventArgs e)
        {
            string a = Convert.ToString(_cmbKolonA.SelectedItem);
            string b = Convert.ToString(_cmbKolonB.SelectedItem);
            if (a == b)
            {
                MessageBox.Show("İki farklı kolon seçmelisiniz.", "Kolon işlemi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            List<NoktaTopluIslemSatiri> hedefler = KapsamdakiNoktalar();
            if (hedefler.Count == 0) return;
            bool aSayisal = a == "X" || a == "Y" || a == "Z";
            bool bSayisal = b == "X" || b == "Y" || b == "Z";
            if (aSayisal != bSayisal)
            {
                MessageBox.Show("Sayısal kolon ile metin kolonu arasında değişim yapılamaz.", "Kolon işlemi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            foreach (NoktaTopluIslemSatiri p in hedefler)
            {
                // Both values are read before either is written, so a swap does not overwrite A
                // before its old value is copied into B.
                object av = KolonDegeri(p, a);
                object bv = KolonDegeri(p, b);
                if (_cmbKolonIslem.SelectedIndex == 0) { KolonDegeriYaz(p, a, bv); KolonDegeriYaz(p, b, av); }
                else if (_cmbKolonIslem.SelectedIndex == 1) KolonDegeriYaz(p, b, av);
                else KolonDegeriYaz(p, a, bv);
            }
            GridDoldur();
            DurumYaz(hedefler.Count + " noktaya kolon işlemi uygulandı.");
        }

        /// <summary>
        /// Returns the point's value for a column item text. Any text other than X, Y, Z or Nokta
        /// Adı falls through to Raw Description.
        /// </summary>
        private object KolonDegeri(NoktaTopluIslemSatiri p, string kolon)
        {
            if (kolon == "X") return p.X;
            if (kolon == "Y") return p.Y;
            if (kolon == "Z") return p.Z;
            if (kolon == "Nokta Adı") return p.NoktaAdi;
            return p.RawDescription;
        }

        /// <summary>
        /// Writes a value back by column item text, with the same fall-through to Raw Description.
        /// A null text value is stored as an empty string.
        /// </summary>
        private void KolonDegeriYaz(NoktaTopluIslemSatiri p, string kolon, object deger)
        {
            if (kolon == "X") p.X = Convert.ToDouble(deger, CultureInfo.InvariantCulture);
            else if (kolon == "Y") p.Y = Convert.ToDouble(deger, CultureInfo.InvariantCulture);
            else if (kolon == "Z") p.Z = Convert.ToDouble(deger, CultureInfo.InvariantCulture);
            else if (kolon == "Nokta Adı") p.NoktaAdi = Convert.ToString(deger) ?? string.Empty;
            else p.RawDescription = Convert.ToString(deger) ?? string.Empty;
        }

        /// <summary>
        /// Gives the points in scope new consecutive numbers from the start value with the chosen
        /// step, in the chosen sort order. Only in-memory numbers change; the drawing is updated on
        /// apply.
        /// </summary>
        private void YenidenNumaralandir_Click(object sender, EventArgs e)
        {
            List<NoktaTopluIslemSatiri> hedefler = KapsamdakiNoktalar();
            if (hedefler.Count == 0) return;
            // For "Mevcut tablo sırası" the points keep the order they have in the filtered
            // table list.
            IEnumerable<NoktaTopluIslemSatiri> sirali = _filtrelenen.Where(new HashSet<NoktaTopluIslemSatiri>(hedefler).Contains);
            string siralama = Convert.ToString(_cmbSirala.SelectedItem);
            // Each key sort is stable, so points with equal values keep their order in the scope
            // list.
            if (siralama == "Nokta No") sirali = hedefler.OrderBy(p => p.NoktaNo);
            else if (siralama == "X") sirali = hedefler.OrderBy(p => p.X);
            else if (siralama == "Y") sirali = hedefler.OrderBy(p => p.Y);
            else if (siralama == "Z") sirali = hedefler.OrderBy(p => p.Z);
            else if (siralama == "Nokta Adı") sirali = hedefler.OrderBy(p => p.NoktaAdi, StringComparer.CurrentCultureIgnoreCase);
            else if (siralama == "Raw Description") sirali = hedefler.OrderBy(p => p.RawDescription, StringComparer.CurrentCultureIgnoreCase);
            // Reverse is applied after sorting. For "Mevcut tablo sırası" it reverses the table
            // order.
            if (_chkAzalan.Checked) sirali = sirali.Reverse();
            ulong sonraki = Convert.ToUInt64(_numBaslangic.Value);
            ulong artis = Convert.ToUInt64(_numArtis.Value);
            foreach (NoktaTopluIslemSatiri p in sirali)
            {
                // Numbers above UInt32 range stop the loop with a message. For example, start
                // 4294967290 with step 3 assigns 4294967290 and 4294967293, then stops at
                // 4294967296. Points numbered before the stop keep their new numbers.
                if (sonraki == 0 || sonraki >= 4294967295UL)
                {
                    MessageBox.Show("Üretilen nokta numarası UInt32 sınırını aştı.", "Yeniden numaralandırma", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                p.NoktaNo = (uint)sonraki;
                sonraki += artis;
            }
            GridDoldur();
            DurumYaz(hedefler.Count + " nokta yeniden numaralandırıldı. DWG'ye henüz yazılmadı.");
        }

        /// <summary>
        /// Writes generated text into the chosen column for each point in scope, using the point's
        /// position in the scope list as the counter offset.
        /// </summary>
        private void HarfliDegerUret_Click(object sender, EventArgs e)
        {
            List<NoktaTopluIslemSatiri> hedefler = KapsamdakiNoktalar();
            if (hedefler.Count == 0) return;
            string hedef = Convert.ToString(_cmbHarfHedef.SelectedItem);
            string onek = _txtOnek.Text ?? string.Empty;
            string ayirac = _txtAyirac.Text ?? string.Empty;
            string sonek = _txtSonek.Text ?? string.Empty;
            int basamak = Convert.ToInt32(_numBasamak.Value);
            long sure = Convert.ToInt64(_numHarfBaslangic.Value);
            for (int i = 0; i < hedefler.Count; i++)
            {
                NoktaTopluIslemSatiri p = hedefler[i];
                string deger;
                // Mode 1 gives letters only, with the suffix but no prefix or separator. Mode 2
                // gives prefix, separator, the current point number and the suffix. Mode 0 gives a
                // zero-padded counter: prefix "P", separator "-", start 7 and 3 digits give
                // "P-007", "P-008", and so on.
                if (_cmbHarfModu.SelectedIndex == 1) deger = HarfSirasi(sure + i) + sonek;
                else if (_cmbHarfModu.SelectedIndex == 2) deger = onek + ayirac + p.NoktaNo.ToString(_tr) + sonek;
                else deger = onek + ayirac + (sure + i).ToString("D" + basamak.ToString(), CultureInfo.InvariantCulture) + sonek;
                if (hedef == "Nokta Adı") p.NoktaAdi = deger; else p.RawDescription = deger;
            }
            GridDoldur();
            DurumYaz(hedefler.Count + " nokta için harfli değer üretildi.");
        }

        /// <summary>
        /// Turns a 1-based index into spreadsheet-style letters. Each loop step takes the remainder
        /// after subtracting one, so 1 → A, 26 → Z, 27 → AA. Tracing 28: 27 % 26 = 1 gives B, then
        /// 27 / 26 = 1; one more step gives A, so the result is "AB". Indexes below 1, such as a
        /// start of 0, are treated as 1.
        /// </summary>
        private string HarfSirasi(long index)
        {
            if (index < 1) index = 1;
            StringBuilder sb = new StringBuilder();
            long n = index;
            while (n > 0)
            {
                n--;
                sb.Insert(0, (char)('A' + (n % 26)));
                n /= 26;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds the three offsets to every point in scope. All three boxes are parsed first, so one
        /// bad value changes nothing.
        /// </summary>
        private void KoordinatOfset_Click(object sender, EventArgs e)
        {
            double dx, dy, dz;
            if (!TryDouble(_txtDx.Text, out dx) || !TryDouble(_txtDy.Text, out dy) || !TryDouble(_txtDz.Text, out dz))
            {
                MessageBox.Show("ΔX, ΔY ve ΔZ değerleri sayısal olmalıdır.", "Koordinat ofseti", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            List<NoktaTopluIslemSatiri> hedefler = KapsamdakiNoktalar();
            if (hedefler.Count == 0) return;
            foreach (NoktaTopluIslemSatiri p in hedefler)
            {
                p.X += dx; p.Y += dy; p.Z += dz;
                // Latitude and longitude are cleared after the shift and stay empty in the grid
                // and in exports until the points are read again.
                p.Enlem = null; p.Boylam = null;
            }
            GridDoldur();
            DurumYaz(hedefler.Count + " noktaya koordinat ofseti uygulandı.");
        }

        /// <summary>
        /// Finds groups of points that lie within the XY tolerance of each other, and also within
        /// the Z tolerance when that box is checked, across all points that are not marked for
        /// deletion. Each group of two or more gets a number in CiftGrupNo, from 1 upward.
        /// </summary>
        private void CiftNoktaBul_Click(object sender, EventArgs e)
        {
            double xyTolerans;
            if (!TryDouble(_txtXyTolerans.Text, out xyTolerans) || xyTolerans <= 0)
            {
                MessageBox.Show("XY toleransı 0'dan büyük olmalıdır.", "Çift nokta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            double zTolerans;
            if (!TryDouble(_txtZTolerans.Text, out zTolerans) || zTolerans < 0)
            {
                MessageBox.Show("Z toleransı 0 veya daha büyük olmalıdır.", "Çift nokta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Arama ızgarada gösterilmeyen noktaları da içerir. Seçili gruba, filtreye veya
            // sayfalamaya bağlı değildir.
            List<NoktaTopluIslemSatiri> aranacaklar = _tumNoktalar.Where(p => !p.Silinecek).ToList();
            if (aranacaklar.Count < 2)
            {
                MessageBox.Show("Çift nokta aranabilmesi için çizimde en az iki nokta bulunmalıdır.", "Çift nokta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Old group numbers are cleared on every point, including deleted ones, so stale
            // highlights from an earlier run do not remain.
            foreach (NoktaTopluIslemSatiri p in _tumNoktalar) p.CiftGrupNo = 0;

            // Union-find parent array over the indexes in aranacaklar. Pairs within tolerance are
            // joined, and each final root marks one duplicate group, so chains like A near B near
            // C form one group even if A and C are farther apart.
            int[] ebeveyn = new int[aranacaklar.Count];
            for (int i = 0; i < ebeveyn.Length; i++) ebeveyn[i] = i;

            // Grid cells are the size of the tolerance, so two points within tolerance are at most
            // one cell apart. Each point is compared only with earlier points in its own and the
            // eight neighboring cells. For example, with tolerance 0.01, X = 100.004 falls in
            // column floor(10000.4) = 10000.
            Dictionary<Tuple<long,long>,List<int>> izgara = new Dictionary<Tuple<long,long>,List<int>>();
            double xySinir = xyTolerans * xyTolerans;
            for (int i = 0; i < aranacaklar.Count; i++)
            {
                NoktaTopluIslemSatiri p = aranacaklar[i];
                long ax = (long)Math.Floor(p.X / xyTolerans);
                long ay = (long)Math.Floor(p.Y / xyTolerans);
                for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++)
                {
                    List<int> hucre;
                    if (!izgara.TryGetValue(Tuple.Create(ax + dx, ay + dy), out hucre)) continue;
                    foreach (int j in hucre)
                    {
                        NoktaTopluIslemSatiri q = aranacaklar[j];
                        double mdx = p.X - q.X, mdy = p.Y - q.Y;
                        // Squared distances are compared with the squared tolerance, which gives
                        // the same result without a square root.
                        if (mdx * mdx + mdy * mdy > xySinir) continue;
                        if (_chkZTolerans.Checked && Math.Abs(p.Z - q.Z) > zTolerans) continue;
                        Birles(ebeveyn, i, j);
                    }
                }
                Tuple<long,long> h = Tuple.Create(ax, ay);
                List<int> liste;
                if (!izgara.TryGetValue(h, out liste)) { liste = new List<int>(); izgara[h] = liste; }
                // The point is added to its cell only after the neighbor check, so it is never
                // compared with itself and each pair is checked once.
                liste.Add(i);
            }

            Dictionary<int, List<int>> parcalar = new Dictionary<int, List<int>>();
            for (int i = 0; i < aranacaklar.Count; i++)
            {
                int kok = Kok(ebeveyn, i);
                List<int> parca;
                if (!parcalar.TryGetValue(kok, out parca)) { parca = new List<int>(); parcalar[kok] = parca; }
                parca.Add(i);
            }
            int grupSayisi = 0;
            int noktaSayisi = 0;
            // Single-point sets are not duplicates. Group numbers follow the dictionary's
            // enumeration order, not coordinate or point-number order.
            foreach (List<int> parca in parcalar.Values.Where(g => g.Count > 1))
            {
                grupSayisi++;
                foreach (int indis in parca)
                {
                    aranacaklar[indis].CiftGrupNo = grupSayisi;
                    noktaSayisi++;
                }
            }
            GridDoldur();
            DurumYaz(aranacaklar.Count + " noktanın tamamı tarandı. " + grupSayisi + " çift nokta grubu, toplam " + noktaSayisi + " nokta bulundu.");
        }

        private void CiftNoktaAyikla_Click(object sender, EventArgs e)
        {
            CiftNoktaAyikla(true);
        }

        /// <summary>
        /// In each duplicate group, keeps the point with the smallest or largest number and marks
        /// the others for deletion. With rows selected, only selected rows count, and a group needs
        /// at least two selected members. With no selection, every point in _tumNoktalar is used.
        /// </summary>
        private void CiftNoktaAyikla(bool kucukNoKalsin)
        {
            List<NoktaTopluIslemSatiri> secili = SeciliSatirlar();
            bool seciliIslemde = secili.Count > 0;
            List<NoktaTopluIslemSatiri> islenecekler = seciliIslemde ? secili : _tumNoktalar.ToList();
            List<IGrouping<int, NoktaTopluIslemSatiri>> gruplar = islenecekler
                .Where(p => p.CiftGrupNo > 0)
                .GroupBy(p => p.CiftGrupNo)
                .Where(g => g.Count() > 1)
                .ToList();
            if (gruplar.Count == 0)
            {
                MessageBox.Show(seciliIslemde ? "Seçilen satırlar içinde birlikte işlenebilecek en az iki çift nokta bulunamadı." : "Önce tüm noktalarda çift nokta araması yapın.", "Çift nokta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int silinen = 0;
            foreach (IGrouping<int, NoktaTopluIslemSatiri> grup in gruplar)
            {
                // Delete marks in the group are cleared first, so running the opposite button
                // afterwards moves the mark to the other points and does not add to it.
                foreach (NoktaTopluIslemSatiri p in grup) p.Silinecek = false;
                // On equal numbers, the sort is stable, so the point that comes first in the
                // processed list is kept.
                NoktaTopluIslemSatiri kalacak = kucukNoKalsin ? grup.OrderBy(p => p.NoktaNo).First() : grup.OrderByDescending(p => p.NoktaNo).First();
                foreach (NoktaTopluIslemSatiri p in grup)
                {
                    if (ReferenceEquals(p, kalacak)) continue;
                    p.Silinecek = true; silinen++;
                }
            }
            GridDoldur();
            DurumYaz(silinen + " çift nokta silinecek olarak işaretlendi. " + (seciliIslemde ? "İşlem yalnızca seçilen satırlarda uygulandı. " : "İşlem bulunan tüm çift nokta gruplarında uygulandı. ") + "Her çift grupta " + (kucukNoKalsin ? "küçük" : "büyük") + " numaralı nokta kalacak.");
        }

        /// <summary>
        /// Finds the set root with path halving: each visited node is pointed at its grandparent,
        /// which keeps later lookups short.
        /// </summary>
        private static int Kok(int[] parent, int i)
        {
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        /// <summary>
        /// Joins two sets by hanging b's root under a's root. Points that already share a root are
        /// left as they are.
        /// </summary>
        private static void Birles(int[] parent, int a, int b)
        {
            int ka = Kok(parent, a), kb = Kok(parent, b); if (ka != kb) parent[kb] = ka;
        }

        /// <summary>
        /// Reads clipboard text, lets the user map its columns in YapistirmaEslemeForm, then adds
        /// or updates points line by line. Lines without numeric X and Y are skipped. When the
        /// mapping form is cancelled, nothing changes.
        /// </summary>
        private void PanodanYapistir()
        {
            string metin;
            try { metin = Clipboard.GetText(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Yapıştır", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            if (string.IsNullOrWhiteSpace(metin)) { MessageBox.Show("Panoda metin bulunamadı.", "Yapıştır", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            List<string[]> satirlar = MetniSatirlaraAyir(metin);
            if (satirlar.Count == 0) return;
            using (YapistirmaEslemeForm form = new YapistirmaEslemeForm(satirlar))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                int baslangic = form.Sonuc.IlkSatirBaslik ? 1 : 0;
                // Lines without a usable number get numbers counting up from one above the largest
                // existing point number, or from 1 when the list is empty.
                uint sonraki = _tumNoktalar.Count == 0 ? 1U : _tumNoktalar.Max(p => p.NoktaNo) + 1U;
                int eklenen = 0, guncellenen = 0;
                for (int satir = baslangic; satir < satirlar.Count; satir++)
                {
                    string[] dizi = satirlar[satir];
                    Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<int, string> esleme in form.Sonuc.Eslemeler)
                    {
                        // Eslemeler maps a column index to a field name. A short line gives empty
                        // text for a missing column, so a line with too few cells fails the X/Y
                        // check or leaves that field blank.
                        map[esleme.Value] = esleme.Key < dizi.Length ? dizi[esleme.Key].Trim() : string.Empty;
                    }
                    // Z defaults to 0 when no column is mapped to Z (an existing point then keeps
                    // its Z) or the cell is blank. A non-numeric Z skips the whole line.
                    double x, y, z = 0;
                    if (!(map.ContainsKey("X") && map.ContainsKey("Y") && TryDouble(map["X"], out x) && TryDouble(map["Y"], out y))) continue;
                    if (map.ContainsKey("Z") && !string.IsNullOrWhiteSpace(map["Z"]) && !TryDouble(map["Z"], out z)) continue;
                    uint no;
                    // A missing, non-numeric or zero number is replaced by the next free number,
                    // and the counter moves on for each such line.
                    if (!uint.TryParse(map.ContainsKey("Nokta No") ? map["Nokta No"] : string.Empty, NumberStyles.Integer, _tr, out no) || no == 0) no = sonraki++;
                    // With "update same number" on, the first point with the same number that is
                    // not marked for deletion is overwritten. Otherwise every line becomes a new
                    // point, even if the number already exists.
                    NoktaTopluIslemSatiri hedef = form.Sonuc.AyniNumarayiGuncelle ? _tumNoktalar.FirstOrDefault(p => !p.Silinecek && p.NoktaNo == no) : null;
                    if (hedef != null)
                    {
                        hedef.X = x; hedef.Y = y;
                        if (map.ContainsKey("Z")) hedef.Z = z;
                        if (map.ContainsKey("Nokta Adı")) hedef.NoktaAdi = map["Nokta Adı"];
                        if (map.ContainsKey("Raw Description")) hedef.RawDescription = map["Raw Description"];
                        hedef.Enlem = null;
                        hedef.Boylam = null;
                        guncellenen++;
                    }
                    else
                    {
                        NoktaTopluIslemSatiri yeni = new NoktaTopluIslemSatiri { YeniNokta = true, NoktaNo = no, X = x, Y = y, Z = z };
                        yeni.NoktaAdi = map.ContainsKey("Nokta Adı") ? map["Nokta Adı"] : string.Empty;
                        yeni.RawDescription = map.ContainsKey("Raw Description") ? map["Raw Description"] : string.Empty;
                        _tumNoktalar.Add(yeni);
                        eklenen++;
                    }
                }
                // Refiltering shows the new points only where the current group, drawing and
                // search filters allow them.
                FiltreleVeGoster();
                DurumYaz(eklenen + " yeni nokta eklendi, " + guncellenen + " mevcut nokta güncellendi.");
            }
        }

        /// <summary>
        /// Splits clipboard text into lines and cells, choosing the separator for each line: tab
        /// first, then semicolon, then comma if the line has at least three, otherwise runs of
        /// whitespace. For example, "1,100.5,200.2,10" splits on commas, while "100,5 200,3" splits
        /// on the space and leaves Turkish decimal commas for TryDouble. Blank lines are dropped.
        /// </summary>
        private List<string[]> MetniSatirlaraAyir(string metin)
        {
            string[] ham = System.Text.RegularExpressions.Regex.Split(metin.Trim(), "\r\n|\n|\r");
            List<string[]> sonuc = new List<string[]>();
            foreach (string h in ham)
            {
                if (string.IsNullOrWhiteSpace(h)) continue;
                string[] parcalar;
                if (h.IndexOf('\t') >= 0) parcalar = h.Split('\t');
                else if (h.IndexOf(';') >= 0) parcalar = h.Split(';');
                else if (h.Count(c => c == ',') >= 3) parcalar = h.Split(',');
                else parcalar = System.Text.RegularExpressions.Regex.Split(h.Trim(), "\\s+");
                sonuc.Add(parcalar);
            }
            return sonuc;
        }

        /// <summary>
        /// Puts points on the clipboard as tab-separated text with an optional header. Numbers are
        /// written with invariant four or eight decimals, so Excel and Notepad get a dot decimal.
        /// Rows marked for deletion are skipped.
        /// </summary>
        private void PanoyaKopyala(IList<NoktaTopluIslemSatiri> noktalar, bool baslik)
        {
            if (noktalar == null || noktalar.Count == 0) { MessageBox.Show("Kopyalanacak nokta seçilmedi.", "Kopyala", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            StringBuilder sb = new StringBuilder();
            if (baslik) sb.AppendLine("Nokta No\tNokta Adı\tX\tY\tZ\tRaw Description\tFull Description\tEnlem\tBoylam");
            foreach (NoktaTopluIslemSatiri p in noktalar.Where(x => !x.Silinecek))
                sb.Append(p.NoktaNo.ToString(_tr)).Append('\t').Append(p.NoktaAdi ?? string.Empty).Append('\t').Append(p.X.ToString("0.0000", _sayiKulturu)).Append('\t').Append(p.Y.ToString("0.0000", _sayiKulturu)).Append('\t').Append(p.Z.ToString("0.0000", _sayiKulturu)).Append('\t').Append(p.RawDescription ?? string.Empty).Append('\t').Append(p.FullDescription ?? string.Empty).Append('\t').Append(p.Enlem.HasValue ? p.Enlem.Value.ToString("0.00000000", _sayiKulturu) : string.Empty).Append('\t').Append(p.Boylam.HasValue ? p.Boylam.Value.ToString("0.00000000", _sayiKulturu) : string.Empty).AppendLine();
            Clipboard.SetText(sb.ToString()); DurumYaz(noktalar.Count + " nokta panoya kopyalandı.");
        }

        /// <summary>
        /// Exports the scope, minus deleted rows, through BasitXlsxYazici as a header list plus one
        /// object array per point. Numbers are passed as numbers, and a missing latitude or
        /// longitude becomes an empty string.
        /// </summary>
        private void ExcelDisariAktar()
        {
            List<NoktaTopluIslemSatiri> noktalar = KapsamdakiNoktalar().Where(p => !p.Silinecek).ToList();
            if (noktalar.Count == 0) return;
            SaveFileDialog kaydet = new SaveFileDialog();
            kaydet.Filter = "Excel XML çalışma kitabı (*.xml)|*.xml";
            kaydet.DefaultExt = "xml";
            kaydet.FileName = "Noktalar.xml";
            if (kaydet.ShowDialog(this) != DialogResult.OK) return;
            List<string> basliklar = new List<string> { "Nokta No", "Nokta Adı", "X", "Y", "Z", "Raw Description", "Full Description", "Enlem", "Boylam" };
            List<object[]> satirlar = new List<object[]>();
            foreach (NoktaTopluIslemSatiri p in noktalar)
            {
                satirlar.Add(new object[] { p.NoktaNo, p.NoktaAdi, p.X, p.Y, p.Z, p.RawDescription, p.FullDescription, p.Enlem.HasValue ? (object)p.Enlem.Value : string.Empty, p.Boylam.HasValue ? (object)p.Boylam.Value : string.Empty });
            }
            try { BasitXlsxYazici.Yaz(kaydet.FileName, basliklar, satirlar); DurumYaz(noktalar.Count + " nokta Excel dosyasına aktarıldı."); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Excel dışa aktarma", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Writes the scope, minus deleted rows, as delimited text in UTF-8 with a byte-order mark.
        /// Coordinates use the invariant culture, so they never contain a comma that would clash
        /// with a comma separator.
        /// </summary>
        private void MetinDisariAktar(char ayirac, string uzanti)
        {
            List<NoktaTopluIslemSatiri> noktalar = KapsamdakiNoktalar().Where(p => !p.Silinecek).ToList();
            if (noktalar.Count == 0) return;
            SaveFileDialog kaydet = new SaveFileDialog();
            kaydet.Filter = uzanti == "csv" ? "CSV dosyası (*.csv)|*.csv" : "Metin dosyası (*.txt)|*.txt";
            kaydet.DefaultExt = uzanti;
            kaydet.FileName = "Noktalar." + uzanti;
            if (kaydet.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                using (StreamWriter writer = new StreamWriter(kaydet.FileName, false, new UTF8Encoding(true)))
                {
                    writer.WriteLine(string.Join(ayirac.ToString(), new[] { "Nokta No", "Nokta Adı", "X", "Y", "Z", "Raw Description", "Full Description", "Enlem", "Boylam" }));
                    foreach (NoktaTopluIslemSatiri p in noktalar)
                    {
                        string[] alanlar = new[] { p.NoktaNo.ToString(_tr), MetinAlan(p.NoktaAdi, ayirac), p.X.ToString("0.0000", _sayiKulturu), p.Y.ToString("0.0000", _sayiKulturu), p.Z.ToString("0.0000", _sayiKulturu), MetinAlan(p.RawDescription, ayirac), MetinAlan(p.FullDescription, ayirac), p.Enlem.HasValue ? p.Enlem.Value.ToString("0.00000000", _sayiKulturu) : string.Empty, p.Boylam.HasValue ? p.Boylam.Value.ToString("0.00000000", _sayiKulturu) : string.Empty };
                        writer.WriteLine(string.Join(ayirac.ToString(), alanlar));
                    }
                }
                DurumYaz(noktalar.Count + " nokta dışa aktarıldı.");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Metin dışa aktarma", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Prepares a text field for delimited output. For tab files, and for fields that need no
        /// quoting, tabs and line breaks become spaces so one point stays on one line.
        /// </summary>
        private string MetinAlan(string deger, char ayirac)
        {
            string s = deger ?? string.Empty;
            // For comma, semicolon and space files, a field containing the separator, a quote or a
            // newline is wrapped in quotes with inner quotes doubled, for example ab"c → "ab""c".
            if ((ayirac == ',' || ayirac == ';' || ayirac == ' ') && (s.IndexOf(ayirac) >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0)) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Asks for confirmation with the pending counts, then hands the whole list to the service
        /// and re-reads the drawing without another prompt. If the service throws, the error is
        /// shown and the in-memory edits are kept.
        /// </summary>
        private void Uygula_Click(object sender, EventArgs e)
        {
            if (!BekleyenDegisiklikVar()) { MessageBox.Show("Uygulanacak değişiklik bulunamadı.", "Nokta listesi", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            int degisiklik = _tumNoktalar.Count(p => p.Degisti && !p.Silinecek);
            // Deletions count only points that came from the drawing. A pasted point marked for
            // deletion is not counted.
            int silinecek = _tumNoktalar.Count(p => p.Silinecek && !p.YeniNokta);
            DialogResult cevap = MessageBox.Show(string.Format("{0} değişiklik ve {1} silme işlemi DWG'ye uygulanacak. Devam edilsin mi?", degisiklik, silinecek), "Toplu nokta işlemleri", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (cevap != DialogResult.Yes) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                NoktaUygulamaSonucu sonuc = NoktaTopluIslemlerService.DegisiklikleriUygula(_doc, _civilDoc, _tumNoktalar);
                MessageBox.Show(sonuc.Mesaj, "Toplu nokta işlemleri", MessageBoxButtons.OK, MessageBoxIcon.Information);
                VerileriYenile(false);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Toplu nokta işlemleri", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Uses the drawing's current pickfirst selection as a filter. Only objects whose class
        /// name is AeccDbCogoPoint are kept, and an empty result leaves the current filter
        /// unchanged.
        /// </summary>
        private void CizimSeciminiGetir_Click(object sender, EventArgs e)
        {
            Autodesk.AutoCAD.EditorInput.PromptSelectionResult sonuc = _doc.Editor.SelectImplied();
            if (sonuc.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || sonuc.Value == null || sonuc.Value.Count == 0)
            {
                MessageBox.Show("Önce çizimde COGO noktalarını seçin.", "Çizim seçimi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            HashSet<ObjectId> secim = new HashSet<ObjectId>();
            foreach (Autodesk.AutoCAD.EditorInput.SelectedObject s in sonuc.Value)
            {
                if (s != null && s.ObjectId.ObjectClass != null && s.ObjectId.ObjectClass.Name == "AeccDbCogoPoint") secim.Add(s.ObjectId);
            }
            if (secim.Count == 0) { MessageBox.Show("Seçimde COGO noktası bulunamadı.", "Çizim seçimi", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            _cizimSecimi = secim;
            FiltreleVeGoster();
            DurumYaz(secim.Count + " çizim noktası filtrelendi.");
        }

        /// <summary>
        /// Makes the given points the drawing's pickfirst selection. Rows without an ObjectId, such
        /// as pasted points, and rows marked for deletion are left out, and duplicate ids are
        /// removed.
        /// </summary>
        private void CizimdeSec(IList<NoktaTopluIslemSatiri> noktalar)
        {
            ObjectId[] ids = noktalar.Where(p => !p.ObjectId.IsNull && !p.Silinecek).Select(p => p.ObjectId).Distinct().ToArray();

            if (ids.Length == 0)
                return;

            _doc.Editor.SetImpliedSelection(ids);

            DurumYaz(ids.Length.ToString() + " nokta çizimde seçildi.");
        }

        /// <summary>
        /// Sets or clears the delete mark only. Rows stay in every list, and the real deletion
        /// happens when changes are applied.
        /// </summary>
        private void SilinecekIsaretle(IList<NoktaTopluIslemSatiri> noktalar, bool silinecek)
        {
            foreach (NoktaTopluIslemSatiri p in noktalar) p.Silinecek = silinecek;
            GridDoldur();
            DurumYaz(noktalar.Count + " noktanın silme durumu değiştirildi.");
        }

        /// <summary>
        /// Returns the points the bulk tools act on: every filtered point when the second scope
        /// item or the select-all flag is active, otherwise the selected rows. Rows marked for
        /// deletion are always excluded. An empty result shows a message, so callers only need to
        /// return.
        /// </summary>
        private List<NoktaTopluIslemSatiri> KapsamdakiNoktalar()
        {
            List<NoktaTopluIslemSatiri> ret;
            if (_cmbKapsam.SelectedIndex == 1 || _tumFiltrelenenSecili)
                ret = _filtrelenen.Where(p => !p.Silinecek).ToList();
            else
                ret = SeciliSatirlar().Where(p => !p.Silinecek).ToList();
            if (ret.Count == 0) MessageBox.Show("İşlem yapılacak nokta seçilmedi.", "Nokta listesi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return ret;
        }

        private List<NoktaTopluIslemSatiri> SeciliSatirlar()
        {
            // Distinct guards against one point being counted twice if two selected rows reference
            // it.
            return _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as NoktaTopluIslemSatiri).Where(p => p != null).Distinct().ToList();
        }

        private bool BekleyenDegisiklikVar() { return _tumNoktalar.Any(p => p.Degisti); }
        /// <summary>
        /// Refreshes the bottom counters with the same counting rules as the apply confirmation,
        /// plus the number of points in duplicate groups.
        /// </summary>
        private void DurumSayisiniGuncelle()
        {
            int degisen = _tumNoktalar.Count(p => p.Degisti && !p.Silinecek);
            int silinen = _tumNoktalar.Count(p => p.Silinecek && !p.YeniNokta);
            int cift = _tumNoktalar.Count(p => p.CiftGrupNo > 0);
            _lblDurum.Text = string.Format("Bekleyen: {0} değişiklik, {1} silme. Çift işaretli: {2}.", degisen, silinen, cift);
        }
        private void DurumYaz(string metin) { _lblDurum.Text = metin; }

        /// <summary>
        /// Parses a number written with either decimal style. Text containing a comma is tried with
        /// Turkish rules first, so "-0,125" gives -0.125. Other text tries the invariant culture
        /// first, so "1.250" gives 1.25, not 1250. Turkish rules are the final fallback.
        /// </summary>
        private bool TryDouble(string metin, out double deger)
        {
            string s = (metin ?? string.Empty).Trim();
            NumberStyles stil = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent;
            if (s.IndexOf(',') >= 0 && double.TryParse(s, stil, _tr, out deger)) return true;
            if (double.TryParse(s, stil, CultureInfo.InvariantCulture, out deger)) return true;
            return double.TryParse(s, stil, _tr, out deger);
        }

        /// <summary>
        /// Reads a grid cell value as a double. Null gives 0 and a double passes through; any other
        /// text must parse or a FormatException is thrown for Grid_CellEndEdit to report.
        /// </summary>
        private double DoubleOku(object deger)
        {
            if (deger == null) return 0;
            if (deger is double) return (double)deger;
            double d;
            if (!TryDouble(Convert.ToString(deger), out d)) throw new FormatException("Sayısal değer okunamadı: " + Convert.ToString(deger));
            return d;
        }

        /// <summary>
        /// Asks before closing when changes are pending. Answering No cancels the close; Yes sets
        /// the flag so later FormClosing events pass without asking.
        /// </summary>
        private void NoktaTopluIslemlerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_kapanisKontrolEdildi || !BekleyenDegisiklikVar()) return;
            DialogResult cevap = MessageBox.Show("DWG'ye uygulanmamış değişiklikler var. Pencere kapatılsın ve değişiklikler iptal edilsin mi?", "Nokta listesi", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (cevap != DialogResult.Yes) e.Cancel = true; else _kapanisKontrolEdildi = true;
        }

        private static Label YeniLabel(string text, int x, int y, int width) { return new Label { Text = text, Location = new Point(x, y), Width = width, Height = 20 }; }

        private static Label YeniAciklama(string text, int x, int y, int width, int height)
        {
            Label l = YeniLabel(text, x, y, width);
            l.Height = height;
            l.ForeColor = Color.DimGray;
            return l;
        }

        /// <summary>
        /// Widens a button to fit its text on one line, with 30 pixels of margin, but never below
        /// the given minimum width.
        /// </summary>
        private static void ButonMetniniSigdir(Button btn, int minimumWidth)
        {
            if (btn == null) return;
            int metinGenisligi = TextRenderer.MeasureText(
                btn.Text ?? string.Empty,
                btn.Font,
                new Size(int.MaxValue, btn.Height),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            btn.Width = Math.Max(minimumWidth, metinGenisligi + 30);
        }

        private static Button YeniButton(string text, int x, int y, int width) { return new Button { Text = text, Location = new Point(x, y), Width = width, Height = 30 }; }

        private static ComboBox YeniCombo(int x, int y, int width) { ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x, y), Width = width }; return c; }

        private static TextBox YeniTextBox(string text, int x, int y, int width) { return new TextBox { Text = text, Location = new Point(x, y), Width = width }; }

        /// <summary>
        /// Minimum and Maximum are set before Value because NumericUpDown throws when Value falls
        /// outside the current range.
        /// </summary>
        private static NumericUpDown YeniNumeric(int x, int y, int width, decimal min, decimal max, decimal value)
        {
            NumericUpDown n = new NumericUpDown();
            n.Location = new Point(x, y);
            n.Width = width;
            n.Minimum = min;
            n.Maximum = max;
            n.Value = value;
            n.ThousandsSeparator = true;
            return n;
        }

        /// <summary>
        /// Columns are not sortable, so the grid always shows rows in _filtrelenen order, which the
        /// page ranges and table-order renumbering rely on.
        /// </summary>
        private static DataGridViewTextBoxColumn YeniKolon(string name, string header, int width, bool readOnly)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.Name = name;
            c.HeaderText = header;
            c.Width = width;
            c.ReadOnly = readOnly;
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            return c;
        }

        /// <summary>
        /// Tab pages scroll, so the fixed-position controls stay reachable when the tool panel is
        /// shorter than its content.
        /// </summary>
        private static TabPage YeniSekme(string text) { TabPage p = new TabPage(text); p.AutoScroll = true; return p; }
    }
}
