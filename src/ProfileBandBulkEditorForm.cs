/*
 * Shows the band styles of one view in a grid and lets the user change their shared settings,
 * either one row at a time or for every checked row at once. Each grid row's Tag holds its
 * ProfileDataBandStyleInfo, and the form edits that object in place as the user works. The numeric
 * boxes, font list and colour button in the lower groups are shared by all rows: selecting a row
 * loads that row's values into them. Leaving one of these controls, committing a font choice,
 * finishing a cell edit or picking a colour sends the current values for that row alone through
 * applyCallback. The bulk button gathers every checked row into one ProfileBandBulkOptions, stores
 * the settings through ProfileBandBulkSettingsStore and calls the same callback, and the transfer
 * button hands off to transferCallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using static _valmeTia.ProfilEditoru;

namespace _valmeTia
{
    /// <summary>
    /// Seçilen Profile View'deki Data Bands satırlarının ortak ayarlarını tek noktadan değiştirir.
    /// </summary>
    internal sealed class ProfileBandBulkEditorForm : Form
    {
        /// <summary>
        /// One row per entry of styleInfos, in the same order; cells are always found by column
        /// Name, so renaming a column breaks every lookup that uses that name.
        /// </summary>
        private readonly DataGridView bandGrid;
        private readonly Button btnCheckAllBands;
        private readonly Button btnClearAllBands;
        /// <summary>
        /// The five numeric boxes, the font list and the colour controls hold one set of values for
        /// whichever row is current, not a value per row; SeciliBandSatirininDegerleriniYukle
        /// refills them whenever the current row changes.
        /// </summary>
        private readonly NumericUpDown numBandHeight;
        private readonly NumericUpDown numTextBoxWidth;
        private readonly NumericUpDown numOffsetFromBand;
        private readonly NumericUpDown numTitleTextHeight;
        private readonly NumericUpDown numCriticalTextHeight;
        private readonly ComboBox cmbFontFamily;
        private readonly Button btnColor;
        /// <summary>
        /// When checked, the colour on btnColor goes out as CriticalTextColor with
        /// ApplyCriticalColor set; when unchecked, no common colour is sent. Row selection resets
        /// it to the row's RowColorIsUniform flag.
        /// </summary>
        private readonly CheckBox chkApplyColor;
        /// <summary>
        /// These six boxes map to fixed option fields (MajorStation through IncrementalDistance) in
        /// both modes; only their captions change when sectionViewMode is set.
        /// </summary>
        private readonly CheckBox chkMajor;
        private readonly CheckBox chkMinor;
        private readonly CheckBox chkHgp;
        private readonly CheckBox chkVgp;
        private readonly CheckBox chkStationEquation;
        private readonly CheckBox chkIncremental;
        /// <summary>
        /// Holds the same objects the caller passed in, so every edit the form makes to a row's
        /// info is visible to the caller's list as well; a null list becomes an empty one, which
        /// leaves the grid empty.
        /// </summary>
        private readonly List<ProfileDataBandStyleInfo> styleInfos;
        /// <summary>
        /// Takes the options for one or more styles and returns a status message; a message that
        /// starts with "HATA" (case-insensitive) is treated as a failure everywhere in this form,
        /// and any other non-empty message as success.
        /// </summary>
        private readonly Func<ProfileBandBulkOptions, string> applyCallback;
        /// <summary>
        /// Receives true to transfer to all other views and false to let the user pick one target;
        /// its returned text is shown in the status label.
        /// </summary>
        private readonly Func<bool, string> transferCallback;
        private readonly Label lblApplyStatus;
        /// <summary>
        /// Changes only captions, titles and prompt texts; the controls, options and callbacks are
        /// the same in both modes.
        /// </summary>
        private readonly bool sectionViewMode;
        /// <summary>
        /// Set for the duration of one auto-apply call so that any event raised while applyCallback
        /// runs cannot start a second, nested apply.
        /// </summary>
        private bool autoApplyInProgress;
        /// <summary>
        /// Raised while the form writes row values into the controls or the grid selection; both
        /// SelectionChanged and BandSatirinaOtomatikUygula return early while it is set, so loading
        /// a row never sends anything.
        /// </summary>
        private bool loadingSelectedBandValues;

        /// <summary>
        /// Assigned only by the bulk apply button, after validation passes, so it stays null if the
        /// form is closed without a bulk apply.
        /// </summary>
        public ProfileBandBulkOptions Options { get; private set; }

        /// <summary>
        /// Extracts the width factor from band component text by finding the first
        /// "\W&lt;number&gt;;" sequence, the MText width code, and returns 1.0 when there is none
        /// or it cannot be used.
        /// </summary>
        private static double ContentWidthFactorOku(string contents)
        {
            if (string.IsNullOrWhiteSpace(contents))
                return 1.0;

            try
            {
                // The number may carry a sign and use either '.' or ',' as the separator, and may
                // have no leading digit. IgnoreCase means a lowercase "\w" sequence is matched
                // too. Only the first match is examined, so an unusable first code returns 1.0
                // even if a later one would parse.
                Match match = Regex.Match(
                    contents,
                    @"\\W([-+]?(?:\d+(?:[\.,]\d*)?|[\.,]\d+));",
                    RegexOptions.IgnoreCase);

                if (match.Success && match.Groups.Count > 1)
                {
                    // Example: text "{\W0,75;Elev}" yields "0,75", which becomes "0.75" and parses
                    // to 0.75 under the invariant culture.
                    string rawValue = match.Groups[1].Value.Replace(',', '.');
                    double value;
                    // Zero or negative factors are rejected and fall through to 1.0, as does a
                    // value TryParse cannot read.
                    if (double.TryParse(
                            rawValue,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out value) && value > 0.0)
                    {
                        return value;
                    }
                }
            }
            catch { }

            return 1.0;
        }

        /// <summary>
        /// Public entry point for the profile view case; it always passes false for
        /// sectionViewMode.
        /// </summary>
        public ProfileBandBulkEditorForm(
            List<ProfileDataBandStyleInfo> bandStyles,
            List<string> fontFamilies,
            Func<ProfileBandBulkOptions, string> applyCallback,
            Func<bool, string> transferCallback)
            : this(bandStyles, fontFamilies, applyCallback, transferCallback, false)
        {
        }

        /// <summary>
        /// Builds every control in code, fills one grid row per band style, wires the events and
        /// finally loads the first row's values into the shared controls.
        /// </summary>
        internal ProfileBandBulkEditorForm(
            List<ProfileDataBandStyleInfo> bandStyles,
            List<string> fontFamilies,
            Func<ProfileBandBulkOptions, string> applyCallback,
            Func<bool, string> transferCallback,
            bool sectionViewMode)
        {
            this.sectionViewMode = sectionViewMode;
            styleInfos = bandStyles ?? new List<ProfileDataBandStyleInfo>();
            this.applyCallback = applyCallback;
            this.transferCallback = transferCallback;

            // The window title and several captions below switch on sectionViewMode; nothing else
            // in the form's behaviour does.
            Text = sectionViewMode
                ? "Section View / Enkesit Bandlarını Toplu Ayarla"
                : "Profile View Bandlarını Toplu Ayarla";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            MinimumSize = new Size(1050, 820);
            ShowInTaskbar = false;
            TopMost = false;
            ClientSize = new Size(1120, 780);
            Font = SystemFonts.MessageBoxFont;

            Label lblStyle = NewLabel("Uygulanacak band satırlarını seçin:", 16, 14, 610, 22);

            // Single-row, full-row selection keeps one well-defined CurrentRow, which the shared
            // controls and auto-apply depend on.
            bandGrid = new DataGridView();
            bandGrid.Location = new Point(18, 40);
            bandGrid.Size = new Size(1084, 175);
            bandGrid.AllowUserToAddRows = false;
            bandGrid.AllowUserToDeleteRows = false;
            bandGrid.AllowUserToResizeRows = true;
            bandGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            bandGrid.MultiSelect = false;
            bandGrid.RowHeadersVisible = false;
            bandGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            bandGrid.AutoGenerateColumns = false;
            bandGrid.BackgroundColor = SystemColors.Window;
            bandGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // The checkbox column marks rows for the bulk apply; it has no effect on auto-apply,
            // which always targets the current row.
            DataGridViewCheckBoxColumn applyCol = new DataGridViewCheckBoxColumn();
            applyCol.Name = "Apply";
            applyCol.HeaderText = "Uygula";
            applyCol.Width = 55;

            DataGridViewTextBoxColumn noCol = new DataGridViewTextBoxColumn();
            noCol.Name = "No";
            noCol.HeaderText = "No";
            noCol.Width = 45;
            noCol.ReadOnly = true;

            DataGridViewTextBoxColumn locationCol = new DataGridViewTextBoxColumn();
            locationCol.Name = "Location";
            locationCol.HeaderText = "Konum";
            locationCol.Width = 65;
            locationCol.ReadOnly = true;

            DataGridViewTextBoxColumn typeCol = new DataGridViewTextBoxColumn();
            typeCol.Name = "Type";
            typeCol.HeaderText = "Band Türü";
            typeCol.Width = 155;
            typeCol.ReadOnly = true;

            DataGridViewTextBoxColumn nameCol = new DataGridViewTextBoxColumn();
            nameCol.Name = "Style";
            nameCol.HeaderText = "Band Stili";
            nameCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            nameCol.ReadOnly = true;

            // Title text, title width and component width are the only editable text cells; edits
            // to them are handled in bandGrid_CellEndEdit.
            DataGridViewTextBoxColumn titleContentCol = new DataGridViewTextBoxColumn();
            titleContentCol.Name = "TitleContent";
            titleContentCol.HeaderText = "Başlık İçeriği";
            titleContentCol.Width = 260;
            titleContentCol.ReadOnly = false;
            titleContentCol.DefaultCellStyle.WrapMode = DataGridViewTriState.True;

            // Width cells hold text formatted "0.000", not numbers; they are parsed back through
            // WidthFactorDegeriniOku whenever they are read.
            DataGridViewTextBoxColumn titleWidthCol = new DataGridViewTextBoxColumn();
            titleWidthCol.Name = "TitleWidthFactor";
            titleWidthCol.HeaderText = "Başlık Width";
            titleWidthCol.Width = 95;
            titleWidthCol.ReadOnly = false;
            titleWidthCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            DataGridViewTextBoxColumn contentWidthCol = new DataGridViewTextBoxColumn();
            contentWidthCol.Name = "WidthFactor";
            contentWidthCol.HeaderText = "Comp. Width";
            contentWidthCol.Width = 92;
            contentWidthCol.ReadOnly = false;
            contentWidthCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            // Both button columns show fixed column text; clicks on them are routed through
            // bandGrid_CellContentClick by column Name.
            DataGridViewButtonColumn colorCol = new DataGridViewButtonColumn();
            colorCol.Name = "BandColor";
            colorCol.HeaderText = "Renk";
            colorCol.Text = "Seç...";
            colorCol.UseColumnTextForButtonValue = true;
            colorCol.Width = 88;

            DataGridViewButtonColumn contentCol = new DataGridViewButtonColumn();
            contentCol.Name = "Components";
            contentCol.HeaderText = "Component İçerikleri";
            contentCol.Text = "Düzenle...";
            contentCol.UseColumnTextForButtonValue = true;
            contentCol.Width = 125;

            bandGrid.Columns.Add(applyCol);
            bandGrid.Columns.Add(noCol);
            bandGrid.Columns.Add(locationCol);
            bandGrid.Columns.Add(typeCol);
            bandGrid.Columns.Add(nameCol);
            bandGrid.Columns.Add(titleContentCol);
            bandGrid.Columns.Add(titleWidthCol);
            bandGrid.Columns.Add(contentWidthCol);
            bandGrid.Columns.Add(colorCol);
            bandGrid.Columns.Add(contentCol);
            // These two handlers are attached before any rows are added and stay attached for the
            // form's lifetime.
            bandGrid.CellContentClick += bandGrid_CellContentClick;
            bandGrid.CellEndEdit += bandGrid_CellEndEdit;

            // Row numbers shown in the "No" column are 1-based positions in styleInfos.
            for (int i = 0; i < styleInfos.Count; i++)
            {
                ProfileDataBandStyleInfo info = styleInfos[i];
                // Band types without a caption here fall back to the enum's own name.
                string bandTypeText = info.BandType == Autodesk.Civil.BandType.ProfileData ? "Profil Verisi" :
                                      info.BandType == Autodesk.Civil.BandType.HorizontalGeometry ? "Yatay Geometri" :
                                      info.BandType == Autodesk.Civil.BandType.VerticalGeometry ? "Düşey Geometri" :
                                      info.BandType == Autodesk.Civil.BandType.SectionData ? "Enkesit Verisi" :
                                      info.BandType == Autodesk.Civil.BandType.SectionSegment ? "Enkesit Segmenti" :
                                      info.BandType.ToString();
                // The values must follow the column order added above; each row starts checked,
                // and both width factors are written with three decimals in the invariant culture,
                // e.g. 0.75 shows as "0.750".
                int row = bandGrid.Rows.Add(
                    true,
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    info.LocationText,
                    bandTypeText,
                    info.Name,
                    info.TitleTextContent ?? "",
                    info.TitleWidthFactor.ToString("0.000", CultureInfo.InvariantCulture),
                    info.RowWidthFactor.ToString("0.000", CultureInfo.InvariantCulture),
                    "Seç...",
                    "Düzenle...");
                // The Tag is the link back to the model object; every handler that reads a row
                // casts it back and returns when it is missing.
                bandGrid.Rows[row].Tag = info;
                // Paints the colour cell from the row's colour flags before the form is shown.
                BandGridRenkHucresiniGuncelle(bandGrid.Rows[row], info);
            }

            // Check All and Clear All sit to the right of the grid caption and are anchored to the
            // top right corner so they follow the window edge.
            btnCheckAllBands = new Button();
            btnCheckAllBands.Text = "Check All";
            btnCheckAllBands.Location = new Point(914, 7);
            btnCheckAllBands.Size = new Size(98, 28);
            btnCheckAllBands.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCheckAllBands.Click += btnCheckAllBands_Click;

            btnClearAllBands = new Button();
            btnClearAllBands.Text = "Clear All";
            btnClearAllBands.Location = new Point(1022, 7);
            btnClearAllBands.Size = new Size(98, 28);
            btnClearAllBands.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClearAllBands.Click += btnClearAllBands_Click;

            GroupBox bandGroup = new GroupBox();
            bandGroup.Text = "Band / Başlık Kutusu";
            bandGroup.Location = new Point(18, 235);
            bandGroup.Size = new Size(1084, 175);
            bandGroup.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Band height, box width and title height must be at least 0.01 mm, while the
            // horizontal offset may be negative; SetNumericValue clamps any loaded value into
            // these ranges.
            numBandHeight = NewNumeric(210, 30, 120, 0.01M, 100000.0M, 2);
            numTextBoxWidth = NewNumeric(210, 66, 120, 0.01M, 100000.0M, 2);
            numOffsetFromBand = NewNumeric(210, 102, 120, -100000.0M, 100000.0M, 2);
            numTitleTextHeight = NewNumeric(570, 30, 120, 0.01M, 10000.0M, 3);

            bandGroup.Controls.Add(NewLabel("Band yüksekliği (mm):", 18, 30, 182, 25));
            bandGroup.Controls.Add(numBandHeight);
            bandGroup.Controls.Add(NewLabel("Başlık kutusu genişliği (mm):", 18, 66, 182, 25));
            bandGroup.Controls.Add(numTextBoxWidth);
            bandGroup.Controls.Add(NewLabel("Banddan yatay offset (mm):", 18, 102, 182, 25));
            bandGroup.Controls.Add(numOffsetFromBand);
            bandGroup.Controls.Add(NewLabel("Band başlık yazı boyu (mm, 0.01-10000):", 345, 30, 220, 25));
            bandGroup.Controls.Add(numTitleTextHeight);
            // These fields are labelled in millimetres; any conversion to drawing units happens in
            // the code behind applyCallback, not in this form.
            Label bandInfo = NewLabel("Tüm girişler mm cinsindedir. Başlık yazı boyu dahil Civil çizim birimine otomatik dönüştürülür.", 370, 70, 330, 55);
            bandInfo.ForeColor = Color.DimGray;
            bandGroup.Controls.Add(bandInfo);

            GroupBox textGroup = new GroupBox();
            textGroup.Text = sectionViewMode ? "Enkesit Band Etiketleri - Ortak Ayarlar" : "Kritik Nokta Etiketleri - Ortak Ayarlar";
            textGroup.Location = new Point(18, 420);
            textGroup.Size = new Size(1084, 245);
            textGroup.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Text height for the critical point labels, shared by every label type ticked below.
            numCriticalTextHeight = NewNumeric(210, 31, 120, 0.01M, 10000.0M, 3);

            textGroup.Controls.Add(NewLabel("Yazı boyu (mm):", 18, 31, 182, 25));
            textGroup.Controls.Add(numCriticalTextHeight);

            // DropDownList stops free text, so the font sent is always one of the supplied names,
            // or empty when the list has no items.
            cmbFontFamily = new ComboBox();
            cmbFontFamily.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFontFamily.Location = new Point(505, 31);
            cmbFontFamily.Size = new Size(196, 26);
            // A null font list leaves the box empty, which makes FontComboSec do nothing and
            // FontFamilyName go out as an empty string.
            if (fontFamilies != null)
            {
                foreach (string fontName in fontFamilies)
                    cmbFontFamily.Items.Add(fontName);
            }
            textGroup.Controls.Add(NewLabel("Font:", 345, 31, 150, 25));
            textGroup.Controls.Add(cmbFontFamily);

            // Checked here, but IlkDegerleriYukle clears it and then the first row's
            // RowColorIsUniform decides its value.
            chkApplyColor = new CheckBox();
            chkApplyColor.Text = "Aynı rengi uygula";
            chkApplyColor.Checked = true;
            chkApplyColor.Location = new Point(18, 71);
            chkApplyColor.Size = new Size(180, 25);

            btnColor = new Button();
            btnColor.Text = "Renk Seç";
            btnColor.Location = new Point(210, 68);
            btnColor.Size = new Size(120, 30);
            btnColor.Click += btnColor_Click;

            textGroup.Controls.Add(chkApplyColor);
            textGroup.Controls.Add(btnColor);

            Label criticalLabel = NewLabel(sectionViewMode
                ? "Aynı yazı boyu + renk + font aşağıdaki seçili enkesit band etiketlerine uygulanır:"
                : "Aynı yazı boyu + renk + font aşağıdaki seçili kritik nokta türlerine uygulanır:", 18, 112, 660, 24);
            textGroup.Controls.Add(criticalLabel);

            // In section mode the same six boxes carry section-related captions, but they still
            // feed the same option fields.
            chkMajor = NewCheckBox(sectionViewMode ? "Major Increment" : "Major Station", 24, 143, 190);
            chkMinor = NewCheckBox(sectionViewMode ? "Minor Increment" : "Minor Station", 246, 143, 190);
            chkHgp = NewCheckBox(sectionViewMode ? "Centerline" : "Horizontal Geometry Point", 468, 143, 230);
            chkVgp = NewCheckBox(sectionViewMode ? "Grade Breaks" : "Vertical Geometry Point", 24, 178, 210);
            chkStationEquation = NewCheckBox(sectionViewMode ? "Sample Line Vertices" : "Station Equation", 246, 178, 190);
            chkIncremental = NewCheckBox("Incremental Distance", 468, 178, 210);

            textGroup.Controls.Add(chkMajor);
            textGroup.Controls.Add(chkMinor);
            textGroup.Controls.Add(chkHgp);
            textGroup.Controls.Add(chkVgp);
            textGroup.Controls.Add(chkStationEquation);
            textGroup.Controls.Add(chkIncremental);

            // Warns that style changes reach every other view that uses the same style.
            Label note = NewLabel(sectionViewMode
                ? "Not: Civil 3D band ve label stilleri DWG içinde ortaktır. Aynı stili kullanan diğer Section View / enkesit görünümleri de güncellenir."
                : "Not: Civil 3D band ve label stilleri DWG içinde ortaktır. Aynı stili kullanan diğer Profile View'ler de güncellenir.", 18, 665, 560, 38);
            note.ForeColor = Color.DarkRed;
            note.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Bulk apply for checked rows only; the status text below tells the user that
            // single-row changes are applied automatically.
            Button btnApply = new Button();
            btnApply.Text = "İŞARETLİLERE UYGULA";
            btnApply.Location = new Point(600, 684);
            btnApply.Size = new Size(235, 44);
            btnApply.TextAlign = ContentAlignment.MiddleCenter;
            btnApply.AutoSize = false;
            btnApply.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnApply.Click += btnApply_Click;

            // Transfer asks where to send the settings and then calls transferCallback.
            Button btnTransfer = new Button();
            btnTransfer.Text = sectionViewMode ? "BAŞKA ENKESİTE AKTAR" : "BAŞKA PROFILE AKTAR";
            btnTransfer.Location = new Point(845, 684);
            btnTransfer.Size = new Size(239, 44);
            btnTransfer.TextAlign = ContentAlignment.MiddleCenter;
            btnTransfer.AutoSize = false;
            btnTransfer.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnTransfer.Click += btnTransfer_Click;

            // The close button carries DialogResult.Cancel, so clicking it or pressing Escape
            // closes the form without any extra apply.
            Button btnCancel = new Button();
            btnCancel.Text = "KAPAT";
            btnCancel.Location = new Point(845, 736);
            btnCancel.Size = new Size(239, 34);
            btnCancel.TextAlign = ContentAlignment.MiddleCenter;
            btnCancel.AutoSize = false;
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;

            // The status label doubles as the result display for every apply and transfer: green
            // for success, dark red for messages starting with "HATA".
            lblApplyStatus = NewLabel("Seçili satırdaki değer kontrolden çıkınca otomatik uygulanır. İŞARETLİLERE UYGULA yalnız toplu işlem içindir.", 18, 710, 560, 56);
            lblApplyStatus.ForeColor = Color.DarkGreen;
            lblApplyStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Controls.Add(lblStyle);
            Controls.Add(bandGrid);
            Controls.Add(btnCheckAllBands);
            Controls.Add(btnClearAllBands);
            Controls.Add(bandGroup);
            Controls.Add(textGroup);
            Controls.Add(note);
            Controls.Add(lblApplyStatus);
            Controls.Add(btnApply);
            Controls.Add(btnTransfer);
            Controls.Add(btnCancel);
            CancelButton = btnCancel;

            // Attached only after all rows exist, so filling the grid does not trigger a row load;
            // IlkDegerleriYukle does the first load explicitly.
            bandGrid.SelectionChanged += bandGrid_SelectionChanged;
            // Numeric values are sent when focus leaves the box, not on every change, so spinning
            // the arrows does not call applyCallback each time.
            numBandHeight.Leave += AutoApplyControl_Leave;
            numTextBoxWidth.Leave += AutoApplyControl_Leave;
            numOffsetFromBand.Leave += AutoApplyControl_Leave;
            numTitleTextHeight.Leave += AutoApplyControl_Leave;
            numCriticalTextHeight.Leave += AutoApplyControl_Leave;
            // SelectionChangeCommitted fires only for a user choice, not when FontComboSec sets
            // SelectedIndex, so loading a row's font does not trigger an apply.
            cmbFontFamily.SelectionChangeCommitted += cmbFontFamily_SelectionChangeCommitted;

            // Must run after all controls exist, because it writes into the checkboxes, the grid
            // and the numeric boxes.
            IlkDegerleriYukle();
        }

        private static Label NewLabel(string text, int x, int y, int width, int height)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(x, y);
            label.Size = new Size(width, height);
            label.TextAlign = ContentAlignment.MiddleLeft;
            return label;
        }

        /// <summary>
        /// Increment follows the decimal count: 0 or fewer decimals step by 1, one decimal by 0.1,
        /// and two or more by 0.01.
        /// </summary>
        private static NumericUpDown NewNumeric(int x, int y, int width, decimal minimum, decimal maximum, int decimals)
        {
            NumericUpDown numeric = new NumericUpDown();
            numeric.Location = new Point(x, y);
            numeric.Size = new Size(width, 26);
            numeric.Minimum = minimum;
            numeric.Maximum = maximum;
            numeric.DecimalPlaces = decimals;
            numeric.Increment = decimals <= 0 ? 1.0M : (decimals >= 2 ? 0.01M : 0.1M);
            numeric.TextAlign = HorizontalAlignment.Right;
            return numeric;
        }

        /// <summary>
        /// Every checkbox made here starts checked.
        /// </summary>
        private static CheckBox NewCheckBox(string text, int x, int y, int width)
        {
            CheckBox check = new CheckBox();
            check.Text = text;
            check.Checked = true;
            check.Location = new Point(x, y);
            check.Size = new Size(width, 25);
            return check;
        }

        /// <summary>
        /// Resets all critical type boxes to checked, then selects the first row and loads its
        /// values, or just picks Arial when the grid is empty.
        /// </summary>
        private void IlkDegerleriYukle()
        {
            chkMajor.Checked = true;
            chkMinor.Checked = true;
            chkHgp.Checked = true;
            chkVgp.Checked = true;
            chkStationEquation.Checked = true;
            chkIncremental.Checked = true;
            // Cleared here so that, with rows present, only the first row's RowColorIsUniform
            // decides the box's state.
            chkApplyColor.Checked = false;

            if (bandGrid.Rows.Count == 0)
            {
                FontComboSec("Arial");
                return;
            }

            // ClearSelection and the CurrentCell assignment raise SelectionChanged; the flag makes
            // that handler return so the row is loaded only once, by the explicit call after the
            // finally block.
            loadingSelectedBandValues = true;
            try
            {
                bandGrid.ClearSelection();
                bandGrid.Rows[0].Selected = true;
                bandGrid.CurrentCell = bandGrid.Rows[0].Cells["Style"];
            }
            finally
            {
                loadingSelectedBandValues = false;
            }

            // Runs outside the flag because it sets the flag itself and clears it when done.
            SeciliBandSatirininDegerleriniYukle();
        }

        /// <summary>
        /// Reloads the shared controls whenever the user moves to another row, so they always show
        /// the current row's stored values.
        /// </summary>
        private void bandGrid_SelectionChanged(object sender, EventArgs e)
        {
            if (loadingSelectedBandValues)
                return;

            SeciliBandSatirininDegerleriniYukle();
        }

        /// <summary>
        /// Copies the current row's stored values into the shared controls and refreshes the row's
        /// width and colour cells; it returns without change when there is no current row or no
        /// info in its Tag.
        /// </summary>
        private void SeciliBandSatirininDegerleriniYukle()
        {
            if (bandGrid.CurrentRow == null)
                return;

            ProfileDataBandStyleInfo info = bandGrid.CurrentRow.Tag as ProfileDataBandStyleInfo;
            if (info == null)
                return;

            // The flag keeps this load from being mistaken for a user edit that should be applied.
            loadingSelectedBandValues = true;
            try
            {
                SetNumericValue(numBandHeight, info.BandHeight);
                SetNumericValue(numTextBoxWidth, info.TextBoxWidth);
                SetNumericValue(numOffsetFromBand, info.OffsetFromBand);
                SetNumericValue(numTitleTextHeight, info.TitleTextHeight);
                SetNumericValue(numCriticalTextHeight, info.CriticalTextHeight);

                // A blank font name falls back to Arial; FontComboSec applies further fallbacks.
                string fontName = string.IsNullOrWhiteSpace(info.FontFamilyName) ? "Arial" : info.FontFamilyName;
                FontComboSec(fontName);

                // An empty row colour means no per-row colour is known, so the critical text
                // colour is shown on the button instead.
                Color rowColor = info.RowComponentColor.IsEmpty ? info.CriticalTextColor : info.RowComponentColor;
                btnColor.BackColor = rowColor;
                btnColor.ForeColor = KontrastYaziRengi(rowColor);
                // Only a row whose components all share one colour starts with the common colour
                // box checked.
                chkApplyColor.Checked = info.RowColorIsUniform;
                // Rewrites the width cells from the model, so any text left in them that was never
                // committed is replaced by the stored factor.
                bandGrid.CurrentRow.Cells["TitleWidthFactor"].Value = info.TitleWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);
                bandGrid.CurrentRow.Cells["WidthFactor"].Value = info.RowWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);
                BandGridRenkHucresiniGuncelle(bandGrid.CurrentRow, info);
            }
            finally
            {
                loadingSelectedBandValues = false;
            }
        }

        /// <summary>
        /// Selects the best match for a font name: exact match first, then the first item starting
        /// with the name (FindString ignores case), then Arial, then the first item. An empty list
        /// leaves the selection unchanged.
        /// </summary>
        private void FontComboSec(string fontFamilyName)
        {
            if (cmbFontFamily.Items.Count == 0)
                return;

            string font = string.IsNullOrWhiteSpace(fontFamilyName) ? "Arial" : fontFamilyName.Trim();
            // Example: a stored name "Arial Narrow" selects that exact item if present; otherwise
            // a prefix search for "Arial Narrow" runs, and if that also fails Arial is chosen.
            int fontIndex = cmbFontFamily.FindStringExact(font);
            if (fontIndex < 0)
                fontIndex = cmbFontFamily.FindString(font);
            if (fontIndex < 0)
                fontIndex = cmbFontFamily.FindStringExact("Arial");

            cmbFontFamily.SelectedIndex = fontIndex >= 0 ? fontIndex : 0;
        }

        /// <summary>
        /// Puts a double into a NumericUpDown without throwing: a value that cannot be converted to
        /// decimal, such as NaN or infinity, becomes Minimum, and anything outside the range is
        /// clamped.
        /// </summary>
        private static void SetNumericValue(NumericUpDown control, double value)
        {
            decimal decimalValue;
            try
            {
                decimalValue = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                decimalValue = control.Minimum;
            }

            // Example: a stored band height of 0 shows as 0.01 in a box whose minimum is 0.01, and
            // that clamped value is what the next apply sends.
            if (decimalValue < control.Minimum)
                decimalValue = control.Minimum;
            if (decimalValue > control.Maximum)
                decimalValue = control.Maximum;

            control.Value = decimalValue;
        }

        /// <summary>
        /// Parses a width factor cell and reports whether it lies within 0.01 to 100 inclusive; the
        /// out value is only meaningful when the result is true.
        /// </summary>
        private bool WidthFactorDegeriniOku(object rawValue, out double value)
        {
            value = 1.0;
            // A null cell becomes an empty string, which fails to parse and returns false.
            string raw = Convert.ToString(rawValue) ?? "";
            raw = raw.Trim().Replace(',', '.');
            // Accepts a comma as separator: "0,8" becomes "0.8" and returns true with 0.8; "150"
            // parses but returns false because it exceeds 100.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return false;

            return value >= 0.010 && value <= 100.0;
        }

        /// <summary>
        /// Handles committed edits to the three editable text columns: it validates width factors,
        /// stores them in the row's info, marks them changed and applies the row at once.
        /// </summary>
        private void bandGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            string columnName = bandGrid.Columns[e.ColumnIndex].Name;
            DataGridViewRow row = bandGrid.Rows[e.RowIndex];
            ProfileDataBandStyleInfo info = row.Tag as ProfileDataBandStyleInfo;
            if (info == null)
                return;

            // An invalid title width shows a notice and restores the last stored factor, so the
            // cell never keeps an out-of-range value.
            if (string.Equals(columnName, "TitleWidthFactor", StringComparison.Ordinal))
            {
                double width;
                if (!WidthFactorDegeriniOku(row.Cells["TitleWidthFactor"].Value, out width))
                {
                    MessageBox.Show(
                        "Başlık Width Factor 0.01 ile 100.00 arasında olmalıdır." + Environment.NewLine +
                        "1.000 = normal genişlik, 0.750 = %25 daha dar.",
                        "Başlık Width Factor",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    row.Cells["TitleWidthFactor"].Value = info.TitleWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);
                    return;
                }

                // Marking the factor changed is what makes the options builders send it; nothing
                // in this form clears the flag again.
                info.TitleWidthFactor = width;
                info.TitleWidthFactorChanged = true;
                // Reformats the accepted text, e.g. "0,8" becomes "0.800".
                row.Cells["TitleWidthFactor"].Value = width.ToString("0.000", CultureInfo.InvariantCulture);
                BandSatirinaOtomatikUygula(row);
            }
            else if (string.Equals(columnName, "WidthFactor", StringComparison.Ordinal))
            {
                double width;
                if (!WidthFactorDegeriniOku(row.Cells["WidthFactor"].Value, out width))
                {
                    MessageBox.Show(
                        "Component Width Factor 0.01 ile 100.00 arasında olmalıdır." + Environment.NewLine +
                        "1.000 = normal genişlik, 0.750 = %25 daha dar.",
                        "Component Width Factor",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    row.Cells["WidthFactor"].Value = info.RowWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);
                    return;
                }

                info.RowWidthFactor = width;
                info.RowWidthFactorChanged = true;
                row.Cells["WidthFactor"].Value = width.ToString("0.000", CultureInfo.InvariantCulture);
                BandSatirinaOtomatikUygula(row);
            }
            else if (string.Equals(columnName, "TitleContent", StringComparison.Ordinal))
            {
                // A new title text is also copied into the component whose id matches
                // TitleTextComponentId, so the component editor shows the same text; only the
                // first match is updated.
                info.TitleTextContent = Convert.ToString(row.Cells["TitleContent"].Value) ?? "";
                foreach (BandComponentContentInfo component in info.Components)
                {
                    if (component.ComponentId == info.TitleTextComponentId)
                    {
                        component.Contents = info.TitleTextContent;
                        break;
                    }
                }
                BandSatirinaOtomatikUygula(row);
            }
        }

        /// <summary>
        /// Builds options for one row: the style id of that row plus the current values of all
        /// shared controls and that row's component contents, width factors and colours. It returns
        /// null for a missing row, a missing Tag or an invalid style id.
        /// </summary>
        private ProfileBandBulkOptions TekBandSatiriOptionsOlustur(DataGridViewRow row)
        {
            if (row == null)
                return null;

            ProfileDataBandStyleInfo info = row.Tag as ProfileDataBandStyleInfo;
            if (info == null || info.Id.IsNull || !info.Id.IsValid)
                return null;

            // SelectedBandStyleIds and the component dictionaries are filled by Add and by
            // indexing, so ProfileBandBulkOptions must create them itself.
            ProfileBandBulkOptions options = new ProfileBandBulkOptions();
            options.SelectedBandStyleIds.Add(info.Id);
            options.BandHeight = Convert.ToDouble(numBandHeight.Value);
            options.TextBoxWidth = Convert.ToDouble(numTextBoxWidth.Value);
            options.OffsetFromBand = Convert.ToDouble(numOffsetFromBand.Value);
            options.TitleTextHeight = Convert.ToDouble(numTitleTextHeight.Value);
            options.CriticalTextHeight = Convert.ToDouble(numCriticalTextHeight.Value);
            // A null SelectedItem, which happens when the font list is empty, goes out as an empty
            // name.
            options.FontFamilyName = Convert.ToString(cmbFontFamily.SelectedItem) ?? "";
            options.ApplyCriticalColor = chkApplyColor.Checked;
            options.CriticalTextColor = btnColor.BackColor;
            options.MajorStation = chkMajor.Checked;
            options.MinorStation = chkMinor.Checked;
            options.HorizontalGeometryPoint = chkHgp.Checked;
            options.VerticalGeometryPoint = chkVgp.Checked;
            options.StationEquation = chkStationEquation.Checked;
            options.IncrementalDistance = chkIncremental.Checked;

            // The title cell is the source of truth for the title text; it is written back to the
            // info and sent under the title component's id when that id is usable.
            string titleContent = Convert.ToString(row.Cells["TitleContent"].Value) ?? "";
            info.TitleTextContent = titleContent;
            if (!info.TitleTextComponentId.IsNull && info.TitleTextComponentId.IsValid)
                options.ComponentContents[info.TitleTextComponentId] = titleContent;

            // A width cell that differs from the stored factor by more than 1e-7 counts as a new
            // value; an invalid cell is ignored here rather than reported.
            double titleWidth;
            if (WidthFactorDegeriniOku(row.Cells["TitleWidthFactor"].Value, out titleWidth) &&
                Math.Abs(titleWidth - info.TitleWidthFactor) > 1e-7)
            {
                info.TitleWidthFactor = titleWidth;
                info.TitleWidthFactorChanged = true;
            }

            double contentWidth;
            if (WidthFactorDegeriniOku(row.Cells["WidthFactor"].Value, out contentWidth) &&
                Math.Abs(contentWidth - info.RowWidthFactor) > 1e-7)
            {
                info.RowWidthFactor = contentWidth;
                info.RowWidthFactorChanged = true;
            }

            // Components with a null or invalid id are skipped. Every other non-title component
            // sends its contents, and the row width factor only once it has been changed. The
            // title component sends the title factor only once that has been changed; its text was
            // already added above.
            foreach (BandComponentContentInfo component in info.Components)
            {
                if (component == null || component.ComponentId.IsNull || !component.ComponentId.IsValid)
                    continue;

                if (component.ComponentId != info.TitleTextComponentId)
                {
                    options.ComponentContents[component.ComponentId] = component.Contents ?? "";
                    if (info.RowWidthFactorChanged)
                        options.ComponentWidthFactors[component.ComponentId] = info.RowWidthFactor;
                }
                else if (info.TitleWidthFactorChanged)
                {
                    options.ComponentWidthFactors[component.ComponentId] = info.TitleWidthFactor;
                }

                // Colours go out only for components whose own colour was changed, so untouched
                // components keep their existing colour.
                if (component.ColorChanged)
                    options.ComponentColors[component.ComponentId] = component.ComponentColor;
            }

            return options;
        }

        /// <summary>
        /// Mirrors a successful single-row apply into the row's info, so that selecting the row
        /// again shows the applied values.
        /// </summary>
        private void TekSatirHafizadaGuncelle(DataGridViewRow row, ProfileBandBulkOptions options)
        {
            if (row == null || options == null)
                return;

            ProfileDataBandStyleInfo info = row.Tag as ProfileDataBandStyleInfo;
            if (info == null)
                return;

            info.BandHeight = options.BandHeight;
            info.TextBoxWidth = options.TextBoxWidth;
            info.OffsetFromBand = options.OffsetFromBand;
            info.TitleTextHeight = options.TitleTextHeight;
            info.CriticalTextHeight = options.CriticalTextHeight;
            // An empty font name leaves the stored font unchanged.
            if (!string.IsNullOrWhiteSpace(options.FontFamilyName))
                info.FontFamilyName = options.FontFamilyName;
            if (options.ApplyCriticalColor)
                info.CriticalTextColor = options.CriticalTextColor;
            // The common colour replaces the row colour only when the row has no colour of its
            // own, so a per-row pick survives a later common colour.
            if (options.ApplyCriticalColor && !info.RowColorChanged)
                info.RowComponentColor = options.CriticalTextColor;

            row.Cells["TitleWidthFactor"].Value = info.TitleWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);
            row.Cells["WidthFactor"].Value = info.RowWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);
            BandGridRenkHucresiniGuncelle(row, info);
        }

        /// <summary>
        /// Sends the given row's settings through applyCallback and reports the result. It does
        /// nothing while a row is loading, while another auto-apply is running, or when there is no
        /// callback or no usable options.
        /// </summary>
        private void BandSatirinaOtomatikUygula(DataGridViewRow row)
        {
            if (loadingSelectedBandValues || autoApplyInProgress || row == null || applyCallback == null)
                return;

            ProfileBandBulkOptions options = TekBandSatiriOptionsOlustur(row);
            if (options == null)
                return;

            autoApplyInProgress = true;
            try
            {
                string message = applyCallback(options) ?? "";
                // An empty message still counts as success for the model update, but leaves the
                // status label as it was.
                if (!message.StartsWith("HATA", StringComparison.CurrentCultureIgnoreCase))
                    TekSatirHafizadaGuncelle(row, options);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    lblApplyStatus.Text = message;
                    lblApplyStatus.ForeColor = message.StartsWith("HATA", StringComparison.CurrentCultureIgnoreCase)
                        ? Color.DarkRed
                        : Color.DarkGreen;
                }
            }
            catch (Exception ex)
            {
                // An exception from the callback is shown as a "HATA" message and leaves the row's
                // info unchanged.
                lblApplyStatus.Text = "HATA: " + ex.Message;
                lblApplyStatus.ForeColor = Color.DarkRed;
            }
            finally
            {
                // Cleared in finally so that a failed apply does not block every later one.
                autoApplyInProgress = false;
            }
        }

        /// <summary>
        /// Auto-apply always targets the current row, whatever the Apply checkboxes say.
        /// </summary>
        private void SeciliBandSatirinaOtomatikUygula()
        {
            if (bandGrid.CurrentRow == null)
                return;

            BandSatirinaOtomatikUygula(bandGrid.CurrentRow);
        }

        /// <summary>
        /// Shared Leave handler for all five numeric boxes.
        /// </summary>
        private void AutoApplyControl_Leave(object sender, EventArgs e)
        {
            SeciliBandSatirinaOtomatikUygula();
        }

        private void cmbFontFamily_SelectionChangeCommitted(object sender, EventArgs e)
        {
            SeciliBandSatirinaOtomatikUygula();
        }

        /// <summary>
        /// Picks black or white text for the colour cell from a weighted brightness with weights
        /// 0.299, 0.587 and 0.114; at 150 or more the text is black. Yellow (255,255,0) gives about
        /// 226, so black; pure red gives about 76, so white.
        /// </summary>
        private static Color BandGridKontrastRenk(Color background)
        {
            double luminance = (background.R * 0.299) + (background.G * 0.587) + (background.B * 0.114);
            return luminance >= 150.0 ? Color.Black : Color.White;
        }

        /// <summary>
        /// Paints the colour cell in one of three states: a neutral system colour when the row's
        /// components differ and no row colour was picked, and otherwise the row colour with
        /// contrasting text.
        /// </summary>
        private void BandGridRenkHucresiniGuncelle(DataGridViewRow row, ProfileDataBandStyleInfo info)
        {
            if (row == null || info == null)
                return;

            DataGridViewCell cell = row.Cells["BandColor"];
            // Example: two components in different colours and no row pick give RowColorIsUniform
            // false and RowColorChanged false, so the neutral state is shown.
            if (!info.RowColorChanged && !info.RowColorIsUniform)
            {
                cell.Value = "Karışık";
                cell.Style.BackColor = SystemColors.Control;
                cell.Style.ForeColor = SystemColors.ControlText;
                cell.Style.SelectionBackColor = SystemColors.Highlight;
                cell.Style.SelectionForeColor = SystemColors.HighlightText;
                return;
            }

            // Selection colours match the normal ones, so a selected row still shows its real
            // colour.
            Color rowColor = info.RowComponentColor;
            cell.Value = info.RowColorChanged ? "Renk ✓" : "Mevcut";
            cell.Style.BackColor = rowColor;
            cell.Style.ForeColor = BandGridKontrastRenk(rowColor);
            cell.Style.SelectionBackColor = rowColor;
            cell.Style.SelectionForeColor = BandGridKontrastRenk(rowColor);
        }

        /// <summary>
        /// Lets the user pick one colour for a whole row; on OK every non-null component takes that
        /// colour and is marked changed, and the row is applied at once. Cancel changes nothing.
        /// </summary>
        private void BandSatirinaTekRenkAta(DataGridViewRow row, ProfileDataBandStyleInfo info)
        {
            if (row == null || info == null)
                return;

            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.AllowFullOpen = true;
                dlg.FullOpen = true;
                // The dialog starts from the row's own colour once one was picked, and otherwise
                // from the critical text colour.
                dlg.Color = info.RowColorChanged ? info.RowComponentColor : info.CriticalTextColor;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                // Marking the row uniform and changed puts the colour cell into its coloured state
                // and keeps a later common colour from replacing this pick.
                info.RowComponentColor = dlg.Color;
                info.RowColorIsUniform = true;
                info.RowColorChanged = true;
                foreach (BandComponentContentInfo component in info.Components)
                {
                    if (component == null)
                        continue;
                    component.ComponentColor = dlg.Color;
                    component.ColorChanged = true;
                }

                BandGridRenkHucresiniGuncelle(row, info);
                BandSatirinaOtomatikUygula(row);
            }
        }

        /// <summary>
        /// Routes clicks on the two button columns. Clicks on other cells, including the Apply
        /// checkbox, reach this handler but leave it at the Components test.
        /// </summary>
        private void bandGrid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            string colName = bandGrid.Columns[e.ColumnIndex].Name;
            DataGridViewRow row = bandGrid.Rows[e.RowIndex];
            ProfileDataBandStyleInfo info = row.Tag as ProfileDataBandStyleInfo;
            if (info == null)
                return;

            if (string.Equals(colName, "BandColor", StringComparison.Ordinal))
            {
                BandSatirinaTekRenkAta(row, info);
                return;
            }

            // Opens the component editor for the row; afterwards the title text, both width
            // factors and the row colour state are rebuilt from the edited components.
            if (!string.Equals(colName, "Components", StringComparison.Ordinal))
                return;

            // İki yönlü eşleme: dış tablodaki başlık değişmişse önce data bands modeline aktar.
            string titleContent = Convert.ToString(row.Cells["TitleContent"].Value) ?? "";
            info.TitleTextContent = titleContent;
            if (!info.TitleTextComponentId.IsNull && info.TitleTextComponentId.IsValid)
            {
                foreach (BandComponentContentInfo component in info.Components)
                {
                    if (component.ComponentId == info.TitleTextComponentId)
                    {
                        component.Contents = titleContent;
                        break;
                    }
                }
            }

            // The editor receives the info object itself, so its changes to the components are
            // made in place; Cancel leaves the row's cells and flags as they were.
            using (BandComponentContentsEditorForm dlg = new BandComponentContentsEditorForm(info))
            {
                dlg.TopMost = true;
                dlg.BringToFront();
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
            }

            // Copies the title component's text back into the model and the title cell.
            foreach (BandComponentContentInfo component in info.Components)
            {
                if (component.ComponentId == info.TitleTextComponentId)
                {
                    info.TitleTextContent = component.Contents ?? "";
                    row.Cells["TitleContent"].Value = info.TitleTextContent;
                    break;
                }
            }

            // Both factors are reset to 1.0 and read again from the component text: the title
            // factor from the title component, the row factor from the first non-title component
            // only. Example: components "\W0.8;A" and "\W0.9;B", neither one the title, give a row
            // factor of 0.8 and a title factor of 1.0.
            info.TitleWidthFactor = 1.0;
            info.RowWidthFactor = 1.0;
            bool foundRowWidth = false;
            foreach (BandComponentContentInfo component in info.Components)
            {
                if (component == null)
                    continue;

                if (component.ComponentId == info.TitleTextComponentId)
                {
                    info.TitleWidthFactor = ContentWidthFactorOku(
                        component.Contents);
                }
                else if (!foundRowWidth)
                {
                    info.RowWidthFactor = ContentWidthFactorOku(
                        component.Contents);
                    foundRowWidth = true;
                }
            }
            row.Cells["TitleWidthFactor"].Value = info.TitleWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);
            row.Cells["WidthFactor"].Value = info.RowWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);

            // The first component's colour becomes the row colour. The row is uniform only if
            // every component has the same ARGB value.
            if (info.Components.Count > 0)
            {
                Color firstColor = info.Components[0].ComponentColor;
                bool uniform = true;
                bool anyColorChanged = false;
                foreach (BandComponentContentInfo component in info.Components)
                {
                    if (component.ColorChanged)
                        anyColorChanged = true;
                    if (component.ComponentColor.ToArgb() != firstColor.ToArgb())
                        uniform = false;
                }
                info.RowComponentColor = firstColor;
                info.RowColorIsUniform = uniform;
                // RowColorChanged is updated only when some component was given its own colour; it
                // then follows uniformity, so mixed colours fall back to the neutral cell state.
                if (anyColorChanged)
                    info.RowColorChanged = uniform;
            }
            BandGridRenkHucresiniGuncelle(row, info);
            BandSatirinaOtomatikUygula(row);
        }

        /// <summary>
        /// Check All and Clear All set the Apply cell in every row; EndEdit then ends any cell edit
        /// still open in the grid.
        /// </summary>
        private void btnCheckAllBands_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in bandGrid.Rows)
                row.Cells["Apply"].Value = true;
            bandGrid.EndEdit();
        }

        private void btnClearAllBands_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in bandGrid.Rows)
                row.Cells["Apply"].Value = false;
            bandGrid.EndEdit();
        }

        /// <summary>
        /// Picks the common colour. Choosing one also checks the apply-colour box, so the colour is
        /// sent, and then applies it to the current row.
        /// </summary>
        private void btnColor_Click(object sender, EventArgs e)
        {
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.AllowFullOpen = true;
                dlg.FullOpen = true;
                dlg.Color = btnColor.BackColor;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                btnColor.BackColor = dlg.Color;
                btnColor.ForeColor = KontrastYaziRengi(dlg.Color);
                chkApplyColor.Checked = true;
                SeciliBandSatirinaOtomatikUygula();
            }
        }

        /// <summary>
        /// Same brightness rule as BandGridKontrastRenk, used for the text on the common colour
        /// button.
        /// </summary>
        private static Color KontrastYaziRengi(Color background)
        {
            double luminance = (background.R * 0.299) + (background.G * 0.587) + (background.B * 0.114);
            return luminance >= 150.0 ? Color.Black : Color.White;
        }

        /// <summary>
        /// After a successful bulk apply, copies the applied values into the info of every checked
        /// row, following the same rules as TekSatirHafizadaGuncelle.
        /// </summary>
        private void UygulamaSonrasiSeciliSatirlariHafizadaGuncelle(ProfileBandBulkOptions options)
        {
            if (options == null)
                return;

            foreach (DataGridViewRow row in bandGrid.Rows)
            {
                bool applyCheck = false;
                // The Apply value is read through its text: true becomes "True" and parses, while
                // null or any other text counts as unchecked.
                object rawBool = row.Cells["Apply"].Value;
                if (rawBool != null)
                    bool.TryParse(Convert.ToString(rawBool), out applyCheck);
                if (!applyCheck)
                    continue;

                ProfileDataBandStyleInfo info = row.Tag as ProfileDataBandStyleInfo;
                if (info == null)
                    continue;

                info.BandHeight = options.BandHeight;
                info.TextBoxWidth = options.TextBoxWidth;
                info.OffsetFromBand = options.OffsetFromBand;
                info.TitleTextHeight = options.TitleTextHeight;
                info.CriticalTextHeight = options.CriticalTextHeight;
                if (!string.IsNullOrWhiteSpace(options.FontFamilyName))
                    info.FontFamilyName = options.FontFamilyName;
                if (options.ApplyCriticalColor)
                    info.CriticalTextColor = options.CriticalTextColor;
                if (options.ApplyCriticalColor && !info.RowColorChanged)
                    info.RowComponentColor = options.CriticalTextColor;
                // Width cells are rewritten only for factors the user changed.
                if (info.TitleWidthFactorChanged)
                    row.Cells["TitleWidthFactor"].Value = info.TitleWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);
                if (info.RowWidthFactorChanged)
                    row.Cells["WidthFactor"].Value = info.RowWidthFactor.ToString("0.000", CultureInfo.InvariantCulture);
                BandGridRenkHucresiniGuncelle(row, info);
            }
        }

        /// <summary>
        /// Asks whether to transfer to one picked view (Yes) or to all other views (No), then calls
        /// transferCallback with the answer as transferAll; Cancel stops the transfer.
        /// </summary>
        private void btnTransfer_Click(object sender, EventArgs e)
        {
            if (transferCallback == null)
                return;

            DialogResult result = MessageBox.Show(
                "Band özellikleri nereye aktarılsın?" + Environment.NewLine + Environment.NewLine +
                (sectionViewMode
                    ? "EVET  = Ekrandan bir hedef Section View / enkesit seç"
                    : "EVET  = Ekrandan bir hedef Profile View seç") + Environment.NewLine +
                (sectionViewMode
                    ? "HAYIR = DWG'deki tüm diğer Section View / enkesitlere aktar"
                    : "HAYIR = DWG'deki tüm diğer Profile View'lere aktar") + Environment.NewLine +
                "İPTAL = Vazgeç",
                sectionViewMode ? "Enkesit Band Özelliklerini Aktar" : "Profile Band Özelliklerini Aktar",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);

            if (result == DialogResult.Cancel)
                return;

            // Only the No answer means transfer to all views.
            bool transferAll = result == DialogResult.No;
            string message = "";
            // Seçim modunda form yalnız hedef seçimi sürerken gizlenir.
            if (!transferAll)
                this.Hide();
            try
            {
                // An exception becomes a "HATA" message, so the form is still shown again and the
                // error still reaches the status label.
                message = transferCallback(transferAll) ?? "";
            }
            catch (Exception ex)
            {
                message = "HATA: " + ex.Message;
            }
            finally
            {
                // Shows and activates the form again in finally, whether the callback succeeded or
                // not; errors while doing so are ignored.
                if (!transferAll)
                {
                    try
                    {
                        Show();
                        BringToFront();
                        Activate();
                    }
                    catch { }
                }
            }

            // An empty message leaves the status label as it was.
            if (!string.IsNullOrWhiteSpace(message))
            {
                lblApplyStatus.Text = message;
                lblApplyStatus.ForeColor = message.StartsWith("HATA", StringComparison.CurrentCultureIgnoreCase)
                    ? Color.DarkRed
                    : Color.DarkGreen;
            }
        }

        /// <summary>
        /// Bulk apply: gathers every checked row into one options object, asks for confirmation if
        /// no critical label type is ticked, saves the settings, calls applyCallback and, on
        /// success, updates the checked rows' info.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            // Commits a cell edit that is still open, so its value is read below; this also raises
            // CellEndEdit, which may auto-apply that row first.
            bandGrid.EndEdit();

            // Style ids are collected without duplicates. The component dictionaries are keyed by
            // component id, so if two checked rows share a component id, the later row's value
            // wins.
            List<ObjectId> styleIds = new List<ObjectId>();
            Dictionary<ObjectId, string> componentContents = new Dictionary<ObjectId, string>();
            Dictionary<ObjectId, Color> componentColors = new Dictionary<ObjectId, Color>();
            Dictionary<ObjectId, double> componentWidthFactors = new Dictionary<ObjectId, double>();

            foreach (DataGridViewRow row in bandGrid.Rows)
            {
                bool applyCheck = false;
                object rawBool = row.Cells["Apply"].Value;
                if (rawBool != null)
                    bool.TryParse(Convert.ToString(rawBool), out applyCheck);
                if (!applyCheck)
                    continue;

                ProfileDataBandStyleInfo info = row.Tag as ProfileDataBandStyleInfo;
                if (info != null)
                {
                    double titleWidth;
                    // Width cells are read again here, as in the single-row builder, so a factor
                    // typed but not yet stored still counts as changed.
                    if (WidthFactorDegeriniOku(row.Cells["TitleWidthFactor"].Value, out titleWidth) &&
                        Math.Abs(titleWidth - info.TitleWidthFactor) > 1e-7)
                    {
                        info.TitleWidthFactor = titleWidth;
                        info.TitleWidthFactorChanged = true;
                    }

                    double contentWidth;
                    if (WidthFactorDegeriniOku(row.Cells["WidthFactor"].Value, out contentWidth) &&
                        Math.Abs(contentWidth - info.RowWidthFactor) > 1e-7)
                    {
                        info.RowWidthFactor = contentWidth;
                        info.RowWidthFactorChanged = true;
                    }
                }
                // Rows with a null or invalid style id add nothing to the list; they can still add
                // component entries below.
                if (info != null && !info.Id.IsNull && info.Id.IsValid && !styleIds.Contains(info.Id))
                    styleIds.Add(info.Id);

                if (info != null)
                {
                    // DataGridView üzerindeki değişiklik henüz component modeline reflect
                    // edilmiş olmayabilir. Uygulama öncesi başlık/component içeriklerini eşitle.
                    string titleContent = Convert.ToString(row.Cells["TitleContent"].Value) ?? "";
                    info.TitleTextContent = titleContent;
                    // The title text is sent only under a usable title component id; every other
                    // component's text is sent as stored.
                    if (!info.TitleTextComponentId.IsNull && info.TitleTextComponentId.IsValid)
                        componentContents[info.TitleTextComponentId] = titleContent;

                    foreach (BandComponentContentInfo component in info.Components)
                    {
                        if (component == null || component.ComponentId.IsNull || !component.ComponentId.IsValid)
                            continue;

                        if (component.ComponentId != info.TitleTextComponentId)
                            componentContents[component.ComponentId] = component.Contents ?? "";
                        if (component.ColorChanged)
                            componentColors[component.ComponentId] = component.ComponentColor;
                    }

                    // The title factor goes only to the title component, and the row factor to
                    // every other usable component, each only once it has been changed.
                    if (info.TitleWidthFactorChanged &&
                        !info.TitleTextComponentId.IsNull &&
                        info.TitleTextComponentId.IsValid)
                    {
                        componentWidthFactors[info.TitleTextComponentId] = info.TitleWidthFactor;
                    }

                    if (info.RowWidthFactorChanged)
                    {
                        foreach (BandComponentContentInfo component in info.Components)
                        {
                            if (component == null || component.ComponentId.IsNull || !component.ComponentId.IsValid)
                                continue;
                            if (component.ComponentId == info.TitleTextComponentId)
                                continue;

                            componentWidthFactors[component.ComponentId] = info.RowWidthFactor;
                        }
                    }

                    foreach (BandComponentContentInfo component in info.Components)
                    {
                        if (component == null || !component.ColorChanged ||
                            component.ComponentId.IsNull || !component.ComponentId.IsValid)
                            continue;
                        componentColors[component.ComponentId] = component.ComponentColor;
                    }
                }
            }

            // At least one checked row with a usable style id is required; otherwise nothing is
            // saved or applied.
            if (styleIds.Count == 0)
            {
                MessageBox.Show(
                    "En az bir band satırını işaretleyin.",
                    "Profil Bandlarını Toplu Ayarla",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // With no critical type ticked the user is asked whether to go on anyway; any answer
            // other than Yes stops the apply.
            if (!chkMajor.Checked && !chkMinor.Checked && !chkHgp.Checked &&
                !chkVgp.Checked && !chkStationEquation.Checked && !chkIncremental.Checked)
            {
                DialogResult keepX = MessageBox.Show(
                    "Hiçbir kritik nokta türü seçili değil." + Environment.NewLine +
                    "Yalnız band yüksekliği / kutu genişliği / başlık ayarları uygulanacak." + Environment.NewLine + Environment.NewLine +
                    "Devam edilsin mi?",
                    "Profil Bandlarını Toplu Ayarla",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (keepX != DialogResult.Yes)
                    return;
            }

            // The shared-control values are read the same way as for a single row; the difference
            // is the list of styles and the merged component dictionaries.
            ProfileBandBulkOptions options = new ProfileBandBulkOptions();
            options.SelectedBandStyleIds = styleIds;
            options.BandHeight = Convert.ToDouble(numBandHeight.Value);
            options.TextBoxWidth = Convert.ToDouble(numTextBoxWidth.Value);
            options.OffsetFromBand = Convert.ToDouble(numOffsetFromBand.Value);
            options.TitleTextHeight = Convert.ToDouble(numTitleTextHeight.Value);
            options.CriticalTextHeight = Convert.ToDouble(numCriticalTextHeight.Value);
            options.FontFamilyName = Convert.ToString(cmbFontFamily.SelectedItem) ?? "";
            options.ApplyCriticalColor = chkApplyColor.Checked;
            options.CriticalTextColor = btnColor.BackColor;
            options.MajorStation = chkMajor.Checked;
            options.MinorStation = chkMinor.Checked;
            options.HorizontalGeometryPoint = chkHgp.Checked;
            options.VerticalGeometryPoint = chkVgp.Checked;
            options.StationEquation = chkStationEquation.Checked;
            options.IncrementalDistance = chkIncremental.Checked;
            options.ComponentContents = componentContents;
            options.ComponentColors = componentColors;
            options.ComponentWidthFactors = componentWidthFactors;

            // Records the shared settings, not the component data, and is saved before the
            // callback runs, so it is kept even when the apply fails.
            ProfileBandBulkRememberedSettings remembered = new ProfileBandBulkRememberedSettings();
            remembered.HasValue = true;
            remembered.BandHeight = options.BandHeight;
            remembered.TextBoxWidth = options.TextBoxWidth;
            remembered.OffsetFromBand = options.OffsetFromBand;
            remembered.TitleTextHeight = options.TitleTextHeight;
            remembered.CriticalTextHeight = options.CriticalTextHeight;
            remembered.FontFamilyName = options.FontFamilyName;
            remembered.CriticalColorArgb = options.CriticalTextColor.ToArgb();
            remembered.ApplyCriticalColor = options.ApplyCriticalColor;
            remembered.MajorStation = options.MajorStation;
            remembered.MinorStation = options.MinorStation;
            remembered.HorizontalGeometryPoint = options.HorizontalGeometryPoint;
            remembered.VerticalGeometryPoint = options.VerticalGeometryPoint;
            remembered.StationEquation = options.StationEquation;
            remembered.IncrementalDistance = options.IncrementalDistance;
            ProfileBandBulkSettingsStore.Save(remembered);

            // Set before the callback, so Options holds these values even if the apply reports an
            // error.
            Options = options;
            string message = "";
            if (applyCallback != null)
            {
                try { message = applyCallback(options) ?? ""; }
                catch (Exception ex) { message = "HATA: " + ex.Message; }
            }

            // Unlike auto-apply, an empty message is not treated as success here, so the rows'
            // info is updated only when a non-error message comes back.
            if (!string.IsNullOrWhiteSpace(message) &&
                !message.StartsWith("HATA", StringComparison.CurrentCultureIgnoreCase))
            {
                UygulamaSonrasiSeciliSatirlariHafizadaGuncelle(options);
            }

            if (!string.IsNullOrWhiteSpace(message))
            {
                lblApplyStatus.Text = message;
                lblApplyStatus.ForeColor = message.StartsWith("HATA", StringComparison.CurrentCultureIgnoreCase)
                    ? Color.DarkRed
                    : Color.DarkGreen;
            }
        }
    }
}
