/*
 * Builds, in code, the whole-surface drainage analysis page of the form and returns it as one
 * panel. The page holds a settings grid of numeric fields, checkboxes and a ponding display-mode
 * combo, then a progress row, three result grids on tabs, and a bottom row of action buttons. Each
 * input, result grid and button is stored in a form field, so handlers declared elsewhere in the
 * partial class read the settings and fill the grids through those fields, which stay unset until
 * this builder runs. Small static factories give labels, numerics, checkboxes and buttons a shared
 * docking and margin style. CreateNodeGrid separately sets up a grid of node rows with area
 * columns and wires its edit and double-click events.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Stacks four rows in one column: settings, progress, result tabs and action buttons. The
        /// panel is returned without a parent, so the caller decides where it is hosted.
        /// </summary>
        private System.Windows.Forms.Control BuildFullSurfaceDrainagePage()
        {
            // Only the third row (result tabs) is percent-sized, so it takes all height left after
            // the fixed 294, 46 and 106 pixel rows; a shorter window shrinks only the grids.
            TableLayoutPanel page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(7) };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 294f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 106f));

            // Ten equal 10% columns let each control span whole columns. Row 0 holds headers, row
            // 1 inputs, rows 2 to 5 options, row 6 the automatic-defaults banner and row 7 the
            // help text.
            TableLayoutPanel settings = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 10, RowCount = 8, Padding = new Padding(0) };
            for (int index = 0; index < 10; index++) settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10f));

            settings.Controls.Add(CreateSettingsLabel("Analiz adı"), 0, 0);
            // GetControlFromPosition returns the name header just added at cell (0,0); spanning it
            // over two columns lines it up with the name textbox, which spans the same two columns
            // in row 1.
            settings.SetColumnSpan(settings.GetControlFromPosition(0, 0), 2);
            settings.Controls.Add(CreateSettingsLabel("Karelaj (m)"), 2, 0);
            settings.Controls.Add(CreateSettingsLabel("Azami dolgu (m)"), 3, 0);
            settings.Controls.Add(CreateSettingsLabel("Alt su yolu (ha)"), 4, 0);
            settings.Controls.Add(CreateSettingsLabel("Min. havza (ha)"), 5, 0);
            settings.Controls.Add(CreateSettingsLabel("Ana havza (ha)"), 6, 0);
            settings.Controls.Add(CreateSettingsLabel("Min. kol (m)"), 7, 0);
            // The dimmed note fills columns 8 and 9 across rows 0 and 1, so no input is added at
            // row 1, columns 8 to 9.
            Label fullSurfaceNote = CreateSettingsLabel("Bu mod tüm TIN yüzeyini işler; çıkış noktası seçmek gerekmez.");
            fullSurfaceNote.ForeColor = Color.DimGray;
            settings.SetColumnSpan(fullSurfaceNote, 2);
            settings.SetRowSpan(fullSurfaceNote, 2);
            settings.Controls.Add(fullSurfaceNote, 8, 0);

            // The default analysis name is "HAVZA_" plus the local time when the page is built, in
            // yyyyMMdd_HHmmss form. Each build therefore proposes a different name down to the
            // second.
            _txtTopoAnalysisName = new TextBox
            {
                Dock = DockStyle.Fill,
                Text = "HAVZA_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                Margin = new Padding(3, 2, 8, 7)
            };
            // The arguments are minimum, maximum, start value and decimal places. Grid size runs
            // from 1 to 5000 m and starts at 10; fill depth runs from 0 to 1000 m and starts at
            // 0.50 with two decimals.
            _numTopoGridSize = CreateTopographicNumeric(1M, 5000M, 10M, 1);
            _numTopoFillDepth = CreateTopographicNumeric(0M, 1000M, 0.50M, 2);
            // The three hectare thresholds have a floor of 0.001, so none can be zero. Their start
            // values rise from 1 to 5 to 25 ha, in the order of the column headers.
            _numTopoStreamThresholdHa = CreateTopographicNumeric(0.001M, 1000000M, 1M, 3);
            _numTopoBasinThresholdHa = CreateTopographicNumeric(0.001M, 1000000M, 5M, 3);
            _numTopoMainBasinThresholdHa = CreateTopographicNumeric(0.001M, 1000000M, 25M, 3);
            _numTopoMinimumStreamLength = CreateTopographicNumeric(0M, 1000000M, 20M, 1);
            // Boundary smoothing takes whole numbers from 0 to 3 and starts at 2. It is placed at
            // row 5 rather than row 1.
            _numTopoBoundarySmoothing = CreateTopographicNumeric(0M, 3M, 2M, 0);
            settings.Controls.Add(_txtTopoAnalysisName, 0, 1);
            settings.SetColumnSpan(_txtTopoAnalysisName, 2);
            settings.Controls.Add(_numTopoGridSize, 2, 1);
            settings.Controls.Add(_numTopoFillDepth, 3, 1);
            settings.Controls.Add(_numTopoStreamThresholdHa, 4, 1);
            settings.Controls.Add(_numTopoBasinThresholdHa, 5, 1);
            settings.Controls.Add(_numTopoMainBasinThresholdHa, 6, 1);
            settings.Controls.Add(_numTopoMinimumStreamLength, 7, 1);

            // Every option starts checked except sub-stream arrows.
            _chkTopoFillDepressions = CreateSettingsCheckBox("Çukurları doldur", true);
            _chkTopoDrawBasins = CreateSettingsCheckBox("Havzaları çiz", true);
            _chkTopoDrawStreams = CreateSettingsCheckBox("Akış ağını çiz", true);
            _chkTopoDrawFlowArrows = CreateSettingsCheckBox("Akış yönü okları", true);
            _chkTopoDrawSubStreamArrows = CreateSettingsCheckBox("Tali kollarda ok", false);
            _chkTopoSnapBasinRidges = CreateSettingsCheckBox("Sınırı sırtlara oturt", true);
            _chkTopoSmoothStreams = CreateSettingsCheckBox("Su yollarını yumuşat", true);
            _chkTopoDrawPonding = CreateSettingsCheckBox("Göllenmeleri çiz", true);
            _chkTopoHatchPonding = CreateSettingsCheckBox("Saydam göllenme dolgusu", true);
            _chkTopoDrawSpillPaths = CreateSettingsCheckBox("Taşma yollarını çiz", true);
            _chkTopoColorBasins = CreateSettingsCheckBox("Renkli tarama", true);
            _chkTopoKeepPrevious = CreateSettingsCheckBox("Önceki analizleri koru", true);
            // Minimum ponding depth and display depth both have a floor of 0.001 m, while minimum
            // area may be 0. Display depth starts at 0.10, twice the 0.05 minimum depth.
            _numTopoPondingMinimumDepth = CreateTopographicNumeric(0.001M, 1000M, 0.05M, 3);
            _numTopoPondingMinimumArea = CreateTopographicNumeric(0M, 1000000000M, 25M, 1);
            _numTopoPondingDisplayDepth = CreateTopographicNumeric(0.001M, 1000M, 0.10M, 3);
            // DropDownList style lets the user pick only from the two listed items and never type
            // free text. Index 0 means the entered depth and index 1 means up to the spill
            // elevation.
            _cmbTopoPondingDisplayMode = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(3, 2, 8, 7)
            };
            _cmbTopoPondingDisplayMode.Items.Add("Girilen su derinliğine göre");
            _cmbTopoPondingDisplayMode.Items.Add("Taşma kotuna kadar");
            // Index 0 is selected before the handler is attached, so the handler does not run for
            // this first selection. The depth field keeps its default enabled state, which matches
            // mode 0.
            _cmbTopoPondingDisplayMode.SelectedIndex = 0;
            _cmbTopoPondingDisplayMode.SelectedIndexChanged += delegate
            {
                // The water-depth field is enabled only in mode 0. In mode 1 the drawn level comes
                // from the spill elevation, so the entered depth has no role there.
                if (_numTopoPondingDisplayDepth != null)
                    _numTopoPondingDisplayDepth.Enabled = _cmbTopoPondingDisplayMode.SelectedIndex == 0;
            };

            // Row 2 holds five checkboxes of two columns each, which fill all ten columns.
            settings.Controls.Add(_chkTopoFillDepressions, 0, 2);
            settings.SetColumnSpan(_chkTopoFillDepressions, 2);
            settings.Controls.Add(_chkTopoDrawBasins, 2, 2);
            settings.SetColumnSpan(_chkTopoDrawBasins, 2);
            settings.Controls.Add(_chkTopoDrawStreams, 4, 2);
            settings.SetColumnSpan(_chkTopoDrawStreams, 2);
            settings.Controls.Add(_chkTopoColorBasins, 6, 2);
            settings.SetColumnSpan(_chkTopoColorBasins, 2);
            settings.Controls.Add(_chkTopoKeepPrevious, 8, 2);
            settings.SetColumnSpan(_chkTopoKeepPrevious, 2);

            // Row 3 mixes two-column checkboxes with single-column label and value pairs for the
            // ponding minimums. The spill-path checkbox takes the last two columns.
            settings.Controls.Add(_chkTopoDrawFlowArrows, 0, 3);
            settings.SetColumnSpan(_chkTopoDrawFlowArrows, 2);
            settings.Controls.Add(_chkTopoDrawPonding, 2, 3);
            settings.SetColumnSpan(_chkTopoDrawPonding, 2);
            settings.Controls.Add(CreateSettingsLabel("Min. derinlik (m)"), 4, 3);
            settings.Controls.Add(_numTopoPondingMinimumDepth, 5, 3);
            settings.Controls.Add(CreateSettingsLabel("Min. alan (m²)"), 6, 3);
            settings.Controls.Add(_numTopoPondingMinimumArea, 7, 3);
            settings.Controls.Add(_chkTopoDrawSpillPaths, 8, 3);
            settings.SetColumnSpan(_chkTopoDrawSpillPaths, 2);

            // In row 4 the combo spans columns 1 to 2, the depth label and field take columns 3
            // and 4, the hatch option takes columns 5 to 6, and the note takes columns 7 to 9.
            settings.Controls.Add(CreateSettingsLabel("Göllenme görünümü"), 0, 4);
            settings.Controls.Add(_cmbTopoPondingDisplayMode, 1, 4);
            settings.SetColumnSpan(_cmbTopoPondingDisplayMode, 2);
            settings.Controls.Add(CreateSettingsLabel("Su derinliği (m)"), 3, 4);
            settings.Controls.Add(_numTopoPondingDisplayDepth, 4, 4);
            settings.Controls.Add(_chkTopoHatchPonding, 5, 4);
            settings.SetColumnSpan(_chkTopoHatchPonding, 2);
            // The note states that the display depth is measured up from each depression's lowest
            // elevation.
            Label displayNote = CreateSettingsLabel("Derinlik, her göllenmenin en düşük kotundan ölçülür.");
            displayNote.ForeColor = Color.DimGray;
            settings.Controls.Add(displayNote, 7, 4);
            settings.SetColumnSpan(displayNote, 3);

            // Row 5 places the smoothing field in a single column next to its label, followed by
            // three two-column checkboxes and the refresh button in columns 8 to 9.
            settings.Controls.Add(CreateSettingsLabel("Sınır yumuşatma (0-3)"), 0, 5);
            settings.Controls.Add(_numTopoBoundarySmoothing, 1, 5);
            settings.Controls.Add(_chkTopoSnapBasinRidges, 2, 5);
            settings.SetColumnSpan(_chkTopoSnapBasinRidges, 2);
            settings.Controls.Add(_chkTopoSmoothStreams, 4, 5);
            settings.SetColumnSpan(_chkTopoSmoothStreams, 2);
            settings.Controls.Add(_chkTopoDrawSubStreamArrows, 6, 5);
            settings.SetColumnSpan(_chkTopoDrawSubStreamArrows, 2);

            // The button calls ApplyAutomaticTopographicDefaults with true.
            Button refreshDefaultsButton = CreateButton("Otomatik Ayarları Yenile", delegate { ApplyAutomaticTopographicDefaults(true); });
            settings.Controls.Add(refreshDefaultsButton, 8, 5);
            settings.SetColumnSpan(refreshDefaultsButton, 2);

            // The banner spans all ten columns of row 6. new Font(Font, Bold) copies the form's
            // current font at build time, so a later change to the form font does not restyle it.
            // The banner has a field, so its text can be replaced after defaults are applied.
            _lblTopoAutoDefaults = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(35, 70, 110),
                Font = new Font(Font, FontStyle.Bold),
                Text = "TIN yüzeyi seçildiğinde alan büyüklüğüne göre varsayılan analiz parametreleri otomatik ayarlanır.",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(5, 0, 0, 0)
            };
            settings.Controls.Add(_lblTopoAutoDefaults, 0, 6);
            settings.SetColumnSpan(_lblTopoAutoDefaults, 10);

            // The help text spans row 7. It says ponding is derived from the filled minus the real
            // surface elevation, and that the minimums filter noise while the display depth
            // affects only the drawn outline and hatch.
            Label helpLabel = CreateSettingsLabel("Göllenme, doldurulmuş kot ile gerçek yüzey kotu farkından hesaplanır. Minimum değerler gürültüyü eler; görünüm derinliği yalnızca çizilen su sınırı ve taramasını belirler. Sonuçlar topoğrafik potansiyeldir; yağış ve mevcut drenaj kapasitesi içermez.");
            helpLabel.ForeColor = Color.DimGray;
            settings.Controls.Add(helpLabel, 0, 7);
            settings.SetColumnSpan(helpLabel, 10);
            page.Controls.Add(settings, 0, 0);

            // The bar takes the remaining width and the status label a fixed 165 pixels. The bar's
            // range is 0 to 100, so values written to Value must stay in that range or ProgressBar
            // throws ArgumentOutOfRangeException.
            TableLayoutPanel progressPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            progressPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            progressPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165f));
            _topoFullProgress = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous, Margin = new Padding(3, 8, 3, 8) };
            _lblTopoFullProgress = new Label { Dock = DockStyle.Fill, Text = "Hazır", TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            progressPanel.Controls.Add(_topoFullProgress, 0, 0);
            progressPanel.Controls.Add(_lblTopoFullProgress, 1, 0);
            page.Controls.Add(progressPanel, 0, 1);

            // The basin grid lists, per basin, its reach and the next reach downstream. It shows
            // local and accumulated drainage area, with the accumulated area in both m² and ha,
            // plus perimeter, Strahler order, reach length, outlet coordinates and the elevation
            // range.
            _gridTopoBasins = CreateBaseGrid();
            _gridTopoBasins.Columns.Add(CreateTextColumn("BasinId", "Havza", 72, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("Hierarchy", "Sınıf", 92, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("ReachId", "Akış Kolu", 86, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("NextReach", "Sonraki Kol", 92, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("LocalArea", "Yerel Alan (m²)", 112, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("DrainArea", "Drenaj Alanı (m²)", 128, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("DrainHa", "Drenaj (ha)", 92, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("Perimeter", "Çevre (m)", 92, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("StreamOrder", "Strahler", 72, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("StreamLength", "Kol Boyu (m)", 98, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("OutletX", "Çıkış X", 96, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("OutletY", "Çıkış Y", 96, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("OutletZ", "Çıkış Z", 82, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("MinZ", "Min. Kot", 82, true));
            _gridTopoBasins.Columns.Add(CreateTextColumn("MaxZ", "Maks. Kot", 82, true));

            // The tabs are added in order: basins first, then ponding, then infrastructure routes,
            // so the basin grid is visible at first.
            TabControl resultTabs = new TabControl { Dock = DockStyle.Fill };
            TabPage basinsTab = new TabPage("Havzalar ve Akış Kolları");
            basinsTab.Controls.Add(_gridTopoBasins);
            resultTabs.TabPages.Add(basinsTab);

            // The ponding grid shows two sets of figures. Potential area and volume sit next to
            // the area and volume for the display level, with the display water elevation and the
            // lowest and spill points for each depression.
            _gridTopoPonding = CreateBaseGrid();
            _gridTopoPonding.Columns.Add(CreateTextColumn("DepressionId", "Göllenme", 82, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("BasinId", "Havza", 78, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("Area", "Potansiyel Alan (m²)", 125, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("Volume", "Potansiyel Hacim (m³)", 130, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("DisplayArea", "Gösterilen Alan (m²)", 125, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("DisplayVolume", "Gösterilen Hacim (m³)", 130, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("DisplayWaterElevation", "Gösterim Su Kotu", 115, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("MaximumDepth", "Maks. Derinlik (m)", 125, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("AverageDepth", "Ort. Derinlik (m)", 120, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("MinimumElevation", "En Düşük Kot", 105, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("SpillElevation", "Taşma Kotu", 105, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("LowX", "Düşük Nokta X", 112, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("LowY", "Düşük Nokta Y", 112, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("SpillX", "Taşma X", 100, true));
            _gridTopoPonding.Columns.Add(CreateTextColumn("SpillY", "Taşma Y", 100, true));
            TabPage pondingTab = new TabPage("Potansiyel Göllenme Alanları");
            pondingTab.Controls.Add(_gridTopoPonding);
            resultTabs.TabPages.Add(pondingTab);

            // The infrastructure grid starts with a checkbox column named Selected, headed "Çiz".
            // Its other columns give the suggestion, its kind, source and target, drainage area,
            // length, the two end elevations and a note.
            _gridTopoInfrastructure = CreateBaseGrid();
            _gridTopoInfrastructure.Columns.Add(CreateCheckColumn("Selected", "Çiz", 48));
            _gridTopoInfrastructure.Columns.Add(CreateTextColumn("SuggestionId", "Öneri", 76, true));
            _gridTopoInfrastructure.Columns.Add(CreateTextColumn("Kind", "Tür", 135, true));
            _gridTopoInfrastructure.Columns.Add(CreateTextColumn("Source", "Kaynak", 100, true));
            _gridTopoInfrastructure.Columns.Add(CreateTextColumn("Target", "Alıcı", 100, true));
            _gridTopoInfrastructure.Columns.Add(CreateTextColumn("DrainageArea", "Drenaj (m²)", 118, true));
            _gridTopoInfrastructure.Columns.Add(CreateTextColumn("Length", "Uzunluk (m)", 110, true));
            _gridTopoInfrastructure.Columns.Add(CreateTextColumn("StartElevation", "Başlangıç Kotu", 112, true));
            _gridTopoInfrastructure.Columns.Add(CreateTextColumn("EndElevation", "Hedef Kotu", 100, true));
            _gridTopoInfrastructure.Columns.Add(CreateTextColumn("Note", "Ön Tasarım Notu", 260, true));
            TabPage infrastructureTab = new TabPage("Altyapı Ön Güzergâhları");
            infrastructureTab.Controls.Add(_gridTopoInfrastructure);
            resultTabs.TabPages.Add(infrastructureTab);
            page.Controls.Add(resultTabs, 0, 2);

            // Column 0, holding the summary, takes the width left after four fixed button columns
            // of 190, 140, 155 and 205 pixels. The two rows split the 106-pixel bottom band
            // equally.
            TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 2, Padding = new Padding(0, 4, 0, 0) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205f));
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            _lblTopoFullSummary = new Label { Dock = DockStyle.Fill, Text = "Henüz tüm yüzey analizi yapılmadı.", TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Font = new Font(Font, FontStyle.Bold) };
            _btnTopoFullAnalyze = CreateButton("TÜM YÜZEYİ ANALİZ ET", BtnTopoFullAnalyze_Click);
            _btnTopoFullAnalyze.Font = new Font(Font, FontStyle.Bold);
            _btnTopoFullCancel = CreateButton("İptal", BtnTopoFullCancel_Click);
            _btnTopoFullExport = CreateButton("CSV'ye Aktar", BtnTopoFullExport_Click);
            _btnTopoTransferToNetwork = CreateButton("Şebekeye Alan Aktar", BtnTopoTransferToNetwork_Click);
            _btnTopoSuggestInfrastructure = CreateButton("ALTYAPI GÜZERGÂHI ÖNER", BtnTopoSuggestInfrastructure_Click);
            _btnTopoFullClear = CreateButton("Sonucu Temizle", BtnTopoFullClear_Click);
            Button topographicInfoButton = CreateButton("Bilgi", BtnTopoFullInfo_Click);
            // At start only Analyze, Info and Refresh-defaults accept clicks. Cancel, export,
            // transfer, suggest and clear stay disabled until code elsewhere enables them.
            _btnTopoFullCancel.Enabled = false;
            _btnTopoFullExport.Enabled = false;
            _btnTopoTransferToNetwork.Enabled = false;
            _btnTopoSuggestInfrastructure.Enabled = false;
            _btnTopoFullClear.Enabled = false;

            bottom.Controls.Add(_lblTopoFullSummary, 0, 0);
            bottom.Controls.Add(_btnTopoFullAnalyze, 1, 0);
            bottom.Controls.Add(_btnTopoFullCancel, 2, 0);
            bottom.Controls.Add(_btnTopoFullExport, 3, 0);
            bottom.Controls.Add(_btnTopoTransferToNetwork, 4, 0);
            // The summary label spans both rows of column 0, so it sits beside both rows of
            // buttons.
            bottom.SetRowSpan(_lblTopoFullSummary, 2);
            // The suggest button spans columns 1 to 2 of the second row, under Analyze and Cancel.
            bottom.Controls.Add(_btnTopoSuggestInfrastructure, 1, 1);
            bottom.SetColumnSpan(_btnTopoSuggestInfrastructure, 2);
            bottom.Controls.Add(_btnTopoFullClear, 3, 1);
            bottom.Controls.Add(topographicInfoButton, 4, 1);
            page.Controls.Add(bottom, 0, 3);
            return page;
        }
        /// <summary>
        /// Bottom-left alignment with a 1-pixel bottom padding keeps header text close to the
        /// control in the row below it.
        /// </summary>
        private static Label CreateSettingsLabel(string text)
        {
            return new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.BottomLeft, AutoEllipsis = true, Padding = new Padding(3, 0, 0, 1) };
        }
        /// <summary>
        /// The object initializer sets Minimum and Maximum before Value, so the start value is
        /// checked against the new range. A start value outside the range makes NumericUpDown throw
        /// ArgumentOutOfRangeException. ThousandsSeparator groups digits in large values such as
        /// the 1000000000 area maximum.
        /// </summary>
        private static NumericUpDown CreateTopographicNumeric(decimal minimum, decimal maximum, decimal value, int decimalPlaces)
        {
            return new NumericUpDown { Dock = DockStyle.Fill, Minimum = minimum, Maximum = maximum, Value = value, DecimalPlaces = decimalPlaces, ThousandsSeparator = true, Margin = new Padding(3, 2, 8, 7) };
        }
        /// <summary>
        /// The left margin of 8 indents each checkbox slightly from the column edge.
        /// </summary>
        private static CheckBox CreateSettingsCheckBox(string text, bool isChecked)
        {
            return new CheckBox { Dock = DockStyle.Fill, Text = text, Checked = isChecked, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(8, 4, 3, 3) };
        }
        /// <summary>
        /// The handler is attached before the button is returned, so each button created here has
        /// one Click subscription.
        /// </summary>
        private static Button CreateButton(string text, EventHandler handler)
        {
            Button button = new Button { Dock = DockStyle.Fill, Text = text, Margin = new Padding(3), UseVisualStyleBackColor = true };
            button.Click += handler;
            return button;
        }
        /// <summary>
        /// Unlike settings labels, value labels are centred vertically, bordered and padded on both
        /// sides, so they look like read-only fields.
        /// </summary>
        private static Label CreateValueLabel(string text)
        {
            return new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Padding = new Padding(6, 0, 4, 0), BorderStyle = BorderStyle.FixedSingle };
        }
        /// <summary>
        /// Builds a grid of drainage nodes with one row per node.
        /// </summary>
        private DataGridView CreateNodeGrid()
        {
            DataGridView grid = CreateBaseGrid();
            // EditOnEnter starts cell editing as soon as a cell gets focus.
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            // The hidden NodeHandle column is created directly instead of through
            // CreateTextColumn, and Visible is false, so it holds a per-row value without showing
            // it.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "NodeHandle", HeaderText = "Handle", Visible = false });
            grid.Columns.Add(CreateTextColumn("NodeName", "Baca", 110, true));
            grid.Columns.Add(CreateTextColumn("X", "X", 95, true));
            grid.Columns.Add(CreateTextColumn("Y", "Y", 95, true));
            grid.Columns.Add(CreateTextColumn("PolygonArea", "Polygon Alanı (m²)", 125, true));
            // AdditionalArea is the only column here whose final argument is false.
            grid.Columns.Add(CreateTextColumn("AdditionalArea", "Ek Alan (m²)", 110, false));
            grid.Columns.Add(CreateTextColumn("LocalArea", "Yerel Toplam (m²)", 130, true));
            grid.Columns.Add(CreateTextColumn("CumulativeArea", "Kümülatif Havza (m²)", 145, true));
            grid.Columns.Add(CreateTextColumn("CumulativeHa", "Kümülatif (ha)", 105, true));
            grid.Columns.Add(CreateTextColumn("Incoming", "Gelen Boru", 85, true));
            grid.Columns.Add(CreateTextColumn("Outgoing", "Çıkan Boru", 85, true));
            grid.Columns.Add(CreateTextColumn("State", "Durum", 120, true));
            // GridNodes_CellEndEdit runs when an edit ends and GridNodes_CellDoubleClick runs on a
            // double-click.
            grid.CellEndEdit += new DataGridViewCellEventHandler(GridNodes_CellEndEdit);
            grid.CellDoubleClick += new DataGridViewCellEventHandler(GridNodes_CellDoubleClick);
            return grid;
        }
    }
}
