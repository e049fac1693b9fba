/*
 * Collects settings in a dialog for turning a Civil 3D corridor baseline, or a KTB file plus a
 * KSP/KSE file, into LandXML; the same KTB/KSP pair can also be built into a Civil 3D TIN surface.
 * When the form is shown, ReloadCorridors fills the corridor list, and each selection change runs
 * ReloadBaselines and then ReloadBaselineDetails, which fill the station boxes, the link-code
 * checklist and the point-code grid. The main export button packs the controls into a
 * CorridorLeicaLandXmlExportRequest and runs CorridorLeicaLandXmlExporter inside a document lock
 * and transaction. The KTB/KSP buttons pick two files, show a modal preview and then hand off to
 * their own exporter or surface builder. Errors are caught and reported through the status label
 * and message boxes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// A sealed WinForms dialog whose controls are all created in BuildUi; the corridor id passed
    /// to the constructor only decides which list entry is preselected.
    /// </summary>
    public sealed class LeicaLandXmlExportForm : Form
    {
        /// <summary>
        /// The corridor to preselect once the list is filled; when no listed corridor has this id,
        /// ReloadCorridors falls back to the first one.
        /// </summary>
        private readonly ObjectId _initialCorridorId;

        /// <summary>
        /// Holds CorridorItem entries; changing the selection runs ReloadBaselines.
        /// </summary>
        private ComboBox _cmbCorridor;
        /// <summary>
        /// Holds BaselineItem entries; changing the selection runs ReloadBaselineDetails.
        /// </summary>
        private ComboBox _cmbBaseline;
        private TextBox _txtAlignment;
        private TextBox _txtProfile;
        /// <summary>
        /// Start and end stations are editable text, filled from the baseline and read back with
        /// TryParseDouble when exporting.
        /// </summary>
        private TextBox _txtStart;
        private TextBox _txtEnd;
        /// <summary>
        /// Becomes request.Interval for the regular spacing between sections.
        /// </summary>
        private NumericUpDown _numInterval;
        private TextBox _txtSurfaceName;
        /// <summary>
        /// Each checked entry becomes one string in request.LinkCodes; entries start unchecked
        /// until SelectTopLikeCodes runs.
        /// </summary>
        private CheckedListBox _clbLinkCodes;
        /// <summary>
        /// Has the columns CivilCode, LeicaCode and FeatureLineCount. Only LeicaCode can be edited,
        /// and the code looks up cells by these column names.
        /// </summary>
        private DataGridView _gridPointCodes;
        private CheckBox _chkCriticalStations;
        private CheckBox _chkExistingStations;
        /// <summary>
        /// Controls whether the point tab and the two options that depend on point codes are
        /// enabled, and gates those same flags in both export requests.
        /// </summary>
        private CheckBox _chkWritePointCodes;
        private CheckBox _chkUseFeatureLineVertexNames;
        private CheckBox _chkWriteGlobalCodelist;
        private CheckBox _chkRoadRunnerInterpolation;
        /// <summary>
        /// Shows the latest outcome; SetStatus switches its color between error and normal.
        /// </summary>
        private Label _lblStatus;
        private Button _btnExport;
        private Button _btnKtbKspExport;
        private Button _btnKtbKspSurface;

        /// <summary>
        /// Builds the controls at once but reads no drawing data; corridors are loaded in the Shown
        /// handler, so the "loading" status text exists before the drawing is read.
        /// </summary>
        public LeicaLandXmlExportForm(ObjectId initialCorridorId)
        {
            _initialCorridorId = initialCorridorId;
            BuildUi();
            Shown += LeicaLandXmlExportForm_Shown;
        }

        /// <summary>
        /// Lays out a two-column grid. Row 0 holds the intro text, rows 1–8 hold caption/field
        /// pairs, row 9 the options, row 10 the code tabs, row 11 the hint, row 12 the status and
        /// row 13 the buttons.
        /// </summary>
        private void BuildUi()
        {
            Text = "Cihaza Kesit XML - Leica / LandXML 1.0";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new System.Drawing.Size(900, 780);
            ClientSize = new System.Drawing.Size(980, 850);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ShowInTaskbar = false;

            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(12);
            root.ColumnCount = 2;
            // Must match the loop near the end of this method, which adds exactly one RowStyle per
            // row before row 10's style is replaced.
            root.RowCount = 15;
            // Column 0 is a fixed 195 px for captions, and column 1 takes all remaining width.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(root);

            var info = new Label();
            info.Text = "Civil 3D koridorunu veya KTB + KSP/KSE verisini Leica uyumlu LandXML 1.0 dosyasına aktarır.";
            info.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
            info.AutoSize = true;
            info.Margin = new Padding(3, 3, 3, 10);
            root.Controls.Add(info, 0, 0);
            root.SetColumnSpan(info, 2);

            _cmbCorridor = NewComboBox();
            _cmbBaseline = NewComboBox();
            _txtAlignment = NewReadOnlyTextBox();
            _txtProfile = NewReadOnlyTextBox();
            _txtStart = new TextBox { Dock = DockStyle.Fill };
            _txtEnd = new TextBox { Dock = DockStyle.Fill };
            // Minimum 0.001 keeps the interval above zero, and three decimals allow millimetre
            // spacing; the default is 10 m.
            _numInterval = new NumericUpDown
            {
                Dock = DockStyle.Left,
                Width = 120,
                DecimalPlaces = 3,
                Minimum = 0.001M,
                Maximum = 10000M,
                Value = 10.000M,
                Increment = 1.0M,
                TextAlign = HorizontalAlignment.Right
            };
            // The same default is used again in BtnExport_Click when the box is left blank.
            _txtSurfaceName = new TextBox { Dock = DockStyle.Fill, Text = "Cst" };

            AddRow(root, 1, "Koridor", _cmbCorridor);
            AddRow(root, 2, "Baseline", _cmbBaseline);
            AddRow(root, 3, "Güzergâh", _txtAlignment);
            AddRow(root, 4, "Profil", _txtProfile);
            AddRow(root, 5, "Başlangıç kilometresi", _txtStart);
            AddRow(root, 6, "Bitiş kilometresi", _txtEnd);
            AddRow(root, 7, "Düzenli kesit aralığı (m)", _numInterval);
            AddRow(root, 8, "Kesit yüzeyi adı", _txtSurfaceName);

            var optionsPanel = new FlowLayoutPanel();
            optionsPanel.Dock = DockStyle.Fill;
            optionsPanel.AutoSize = true;
            optionsPanel.FlowDirection = FlowDirection.TopDown;
            optionsPanel.WrapContents = false;

            // Critical stations and point codes start checked, while existing stations and the
            // separate codelist start unchecked.
            _chkCriticalStations = new CheckBox { AutoSize = true, Checked = true, Text = "Region, yatay ve düşey geometri kırılma kilometrelerini ekle" };
            _chkExistingStations = new CheckBox { AutoSize = true, Checked = false, Text = "Koridordaki tüm mevcut uygulama kilometrelerini de ekle" };
            _chkWritePointCodes = new CheckBox { AutoSize = true, Checked = true, Text = "Kesit vertex adlarını yaz (RR Vertex Name)" };
            _chkUseFeatureLineVertexNames = new CheckBox { AutoSize = true, Checked = true, Text = "Aynı nokta kodlu dalları Civil FeatureLine'a göre benzersiz adlandır" };
            _chkWriteGlobalCodelist = new CheckBox { AutoSize = true, Checked = false, Text = "Ayrı Leica Global Codelist XML dosyası da üret (HeXML 1.9)" };
            _chkRoadRunnerInterpolation = new CheckBox { AutoSize = true, Checked = true, Text = "Leica RR Vertex enterpolasyon bilgilerini yaz" };
            optionsPanel.Controls.Add(_chkCriticalStations);
            optionsPanel.Controls.Add(_chkExistingStations);
            optionsPanel.Controls.Add(_chkWritePointCodes);
            optionsPanel.Controls.Add(_chkUseFeatureLineVertexNames);
            // Added in display order, so both options that depend on point-code writing sit just
            // under that checkbox and ahead of the codelist option.
            optionsPanel.Controls.Add(_chkRoadRunnerInterpolation);
            optionsPanel.Controls.Add(_chkWriteGlobalCodelist);
            AddRow(root, 9, "Aktarım seçenekleri", optionsPanel);

            _clbLinkCodes = new CheckedListBox();
            _clbLinkCodes.Dock = DockStyle.Fill;
            _clbLinkCodes.CheckOnClick = true;
            _clbLinkCodes.IntegralHeight = false;
            _clbLinkCodes.HorizontalScrollbar = true;
            // Minimum height keeps the list usable when the window is at its smallest.
            _clbLinkCodes.MinimumSize = new System.Drawing.Size(0, 180);

            var linkCodePanel = new TableLayoutPanel();
            linkCodePanel.Dock = DockStyle.Fill;
            linkCodePanel.Margin = new Padding(3, 4, 3, 4);
            linkCodePanel.ColumnCount = 1;
            linkCodePanel.RowCount = 2;
            linkCodePanel.MinimumSize = new System.Drawing.Size(0, 225);
            linkCodePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            linkCodePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The first row stretches for the list, and the second row is a fixed 38 px strip for
            // the buttons.
            linkCodePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            linkCodePanel.Controls.Add(_clbLinkCodes, 0, 0);

            var linkCodeButtons = new FlowLayoutPanel();
            linkCodeButtons.Dock = DockStyle.Fill;
            linkCodeButtons.Margin = new Padding(0, 4, 0, 0);
            linkCodeButtons.WrapContents = false;
            linkCodeButtons.FlowDirection = FlowDirection.LeftToRight;
            // Reapplies the same keyword heuristic that runs automatically after each baseline
            // load.
            Button btnSelectTop = NewSmallButton("Top / Üst seç", delegate { SelectTopLikeCodes(); });
            Button btnSelectAll = NewSmallButton("Tümünü seç", delegate { SetAllLinkCodes(true); });
            Button btnClear = NewSmallButton("Temizle", delegate { SetAllLinkCodes(false); });
            linkCodeButtons.Controls.Add(btnSelectTop);
            linkCodeButtons.Controls.Add(btnSelectAll);
            linkCodeButtons.Controls.Add(btnClear);
            linkCodePanel.Controls.Add(linkCodeButtons, 0, 1);

            _gridPointCodes = new DataGridView();
            _gridPointCodes.Dock = DockStyle.Fill;
            _gridPointCodes.AllowUserToAddRows = false;
            _gridPointCodes.AllowUserToDeleteRows = false;
            _gridPointCodes.AllowUserToOrderColumns = false;
            _gridPointCodes.RowHeadersVisible = false;
            _gridPointCodes.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _gridPointCodes.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _gridPointCodes.MultiSelect = false;
            _gridPointCodes.BackgroundColor = System.Drawing.SystemColors.Window;
            // The Name values are the keys used by every Cells["..."] lookup in the grid handlers,
            // so renaming a column breaks those lookups.
            _gridPointCodes.Columns.Add(new DataGridViewTextBoxColumn { Name = "CivilCode", HeaderText = "Civil 3D Nokta Kodu", ReadOnly = true, FillWeight = 55f, SortMode = DataGridViewColumnSortMode.NotSortable });
            _gridPointCodes.Columns.Add(new DataGridViewTextBoxColumn { Name = "LeicaCode", HeaderText = "Leica Vertex Ön Eki / Adı", ReadOnly = false, FillWeight = 38f, SortMode = DataGridViewColumnSortMode.NotSortable });
            _gridPointCodes.Columns.Add(new DataGridViewTextBoxColumn { Name = "FeatureLineCount", HeaderText = "Boyuna Hat", ReadOnly = true, FillWeight = 17f, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Rewrites each edited vertex name into its normalized form as soon as editing ends.
            _gridPointCodes.CellEndEdit += GridPointCodes_CellEndEdit;

            var pointCodePanel = new TableLayoutPanel();
            pointCodePanel.Dock = DockStyle.Fill;
            pointCodePanel.Margin = new Padding(3, 4, 3, 4);
            pointCodePanel.ColumnCount = 1;
            pointCodePanel.RowCount = 2;
            pointCodePanel.MinimumSize = new System.Drawing.Size(0, 225);
            pointCodePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pointCodePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            pointCodePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            pointCodePanel.Controls.Add(_gridPointCodes, 0, 0);

            var pointCodeButtons = new FlowLayoutPanel();
            pointCodeButtons.Dock = DockStyle.Fill;
            pointCodeButtons.Margin = new Padding(0, 4, 0, 0);
            pointCodeButtons.WrapContents = false;
            pointCodeButtons.FlowDirection = FlowDirection.LeftToRight;
            // Regenerates every row's value from its Civil code and discards manual edits;
            // ClearPointCodeMappings blanks them instead.
            Button btnAutoLeicaCodes = NewSmallButton("Otomatik ASCII", delegate { FillAutomaticPointCodeMappings(); });
            Button btnClearLeicaCodes = NewSmallButton("Eşlemeleri boşalt", delegate { ClearPointCodeMappings(); });
            pointCodeButtons.Controls.Add(btnAutoLeicaCodes);
            pointCodeButtons.Controls.Add(btnClearLeicaCodes);
            pointCodePanel.Controls.Add(pointCodeButtons, 0, 1);

            var codeTabs = new TabControl();
            codeTabs.Dock = DockStyle.Fill;
            codeTabs.MinimumSize = new System.Drawing.Size(0, 255);
            var linkTab = new TabPage("Link Kodları");
            var pointTab = new TabPage("Vertex Adları / Leica");
            linkTab.Controls.Add(linkCodePanel);
            pointTab.Controls.Add(pointCodePanel);
            codeTabs.TabPages.Add(linkTab);
            codeTabs.TabPages.Add(pointTab);
            AddRow(root, 10, "Koridor kodları", codeTabs);

            // Point-code settings are only meaningful when point codes are written. If the
            // disabled point tab is the one showing, the view switches to the link tab so a greyed
            // page is not left on screen.
            _chkWritePointCodes.CheckedChanged += delegate
            {
                bool enabled = _chkWritePointCodes.Checked;
                pointTab.Enabled = enabled;
                _chkUseFeatureLineVertexNames.Enabled = enabled;
                _chkRoadRunnerInterpolation.Enabled = enabled;
                if (!enabled && codeTabs.SelectedTab == pointTab) codeTabs.SelectedTab = linkTab;
            };
            // CheckedChanged fires only on a change, so the initial enabled state is set here once
            // to match the default.
            pointTab.Enabled = _chkWritePointCodes.Checked;
            _chkUseFeatureLineVertexNames.Enabled = _chkWritePointCodes.Checked;
            _chkRoadRunnerInterpolation.Enabled = _chkWritePointCodes.Checked;

            var hint = new Label();
            hint.AutoSize = true;
            hint.ForeColor = System.Drawing.Color.DimGray;
            hint.MaximumSize = new System.Drawing.Size(650, 0);
            hint.Text = "Link Kodları sekmesi hangi Civil 3D linklerinin kesite gireceğini belirler. Seçili gerçek link kodları ve kendi segment geometrileri 1E1 Total için XML'e ayrıca yazılır; Leica/Captivate Cst yapısı korunur. RR Vertex Name, Captivate'taki Global Codelist değildir. Aynı Civil nokta kodu birden fazla boyuna feature line oluşturuyorsa FeatureLine seçeneği bunları KIRMIZI_L01, KIRMIZI_R01 gibi benzersiz ve kilometreler boyunca kararlı adlara ayırır. ‘Global Codelist XML’ seçeneği ayrıca *_CODELIST.xml üretir. Yol XML'ini Captivate'a alırken Import alignments açık, Import global codelist kapalı olmalıdır; global codelist gerekiyorsa *_CODELIST.xml dosyasını SD kartın \\CODE klasörüne koyup ayrıca içe aktarın.";
            hint.Margin = new Padding(3, 7, 3, 7);
            root.Controls.Add(hint, 0, 11);
            root.SetColumnSpan(hint, 2);

            _lblStatus = new Label();
            _lblStatus.AutoSize = true;
            _lblStatus.ForeColor = System.Drawing.Color.DarkSlateBlue;
            // A placeholder; ReloadCorridors replaces it when the form is shown.
            _lblStatus.Text = "Koridor bilgileri yükleniyor...";
            _lblStatus.Margin = new Padding(3, 6, 3, 6);
            root.Controls.Add(_lblStatus, 0, 12);
            root.SetColumnSpan(_lblStatus, 2);

            var buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Fill;
            buttonPanel.AutoSize = true;
            // Right-to-left flow puts the first button added (Close) at the far right and each
            // later button to its left.
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;

            var btnCancel = new Button { Text = "Kapat", AutoSize = true, Height = 32 };
            btnCancel.Click += delegate { Close(); };
            _btnExport = new Button
            {
                Text = "XML Üret",
                AutoSize = true,
                Height = 32,
                Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold)
            };
            _btnExport.Click += BtnExport_Click;
            _btnKtbKspExport = new Button
            {
                Text = "KTB + KSP/KSE → XML",
                AutoSize = true,
                Height = 32,
                Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold)
            };
            _btnKtbKspExport.Click += BtnKtbKspExport_Click;
            _btnKtbKspSurface = new Button { Text = "KTB + KSP/KSE → Civil 3D Yüzey", AutoSize = true, Height = 32 };
            _btnKtbKspSurface.Click += BtnKtbKspSurface_Click;

            buttonPanel.Controls.Add(btnCancel);
            buttonPanel.Controls.Add(_btnExport);
            buttonPanel.Controls.Add(_btnKtbKspExport);
            buttonPanel.Controls.Add(_btnKtbKspSurface);
            root.Controls.Add(buttonPanel, 0, 13);
            root.SetColumnSpan(buttonPanel, 2);

            // Every row is sized to its content, except row 10 (the code tabs), which takes all
            // extra height when the window grows.
            for (int i = 0; i < root.RowCount; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles[10] = new RowStyle(SizeType.Percent, 100f);

            // Wired last, so filling the controls above fires nothing. Later, setting a corridor
            // index cascades into ReloadBaselines, which sets a baseline index and so runs
            // ReloadBaselineDetails.
            _cmbCorridor.SelectedIndexChanged += delegate { ReloadBaselines(); };
            _cmbBaseline.SelectedIndexChanged += delegate { ReloadBaselineDetails(); };
        }

        /// <summary>
        /// DropDownList blocks typed text, so SelectedItem is either a list item or null, and the
        /// handlers rely on that with "as" casts.
        /// </summary>
        private static ComboBox NewComboBox()
        {
            return new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        }

        private static TextBox NewReadOnlyTextBox()
        {
            return new TextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = System.Drawing.SystemColors.ControlLight };
        }

        private static Button NewSmallButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 27 };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Puts the caption in column 0 and the control in column 1 of the given row. The caption's
        /// top margin of 7 roughly lines its text up with the control's top margin of 4.
        /// </summary>
        private static void AddRow(TableLayoutPanel panel, int row, string caption, Control control)
        {
            var label = new Label
            {
                Text = caption,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 7, 3, 4)
            };
            control.Margin = new Padding(3, 4, 3, 4);
            panel.Controls.Add(label, 0, row);
            panel.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Loads corridors first, then posts the activation through BeginInvoke so it runs after
        /// the Shown event has finished; the form is restored from minimized and brought to the
        /// front.
        /// </summary>
        private void LeicaLandXmlExportForm_Shown(object sender, EventArgs e)
        {
            ReloadCorridors();
            this.BeginInvoke(new MethodInvoker(delegate
            {
                // The posted delegate can run after the form has already been closed, so it
                // returns without touching a disposed window.
                if (IsDisposed) return;
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                BringToFront();
                Activate();
            }));
        }

        /// <summary>
        /// Clears every dependent list before reading, so entries from an earlier drawing never
        /// remain, even when the read below fails.
        /// </summary>
        private void ReloadCorridors()
        {
            _cmbCorridor.Items.Clear();
            _cmbBaseline.Items.Clear();
            _clbLinkCodes.Items.Clear();
            if (_gridPointCodes != null) _gridPointCodes.Rows.Clear();
            // Without an active drawing, only the status changes and all lists stay empty.
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                SetStatus("Aktif DWG bulunamadı.", true);
                return;
            }

            try
            {
                // Corridor ids come from the Civil document; each is opened read-only, and any
                // object that is not a Corridor is skipped by the "as" cast.
                Autodesk.Civil.ApplicationServices.CivilDocument civilDocument = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in civilDocument.CorridorCollection)
                    {
                        Autodesk.Civil.DatabaseServices.Corridor corridor = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                        if (corridor != null) _cmbCorridor.Items.Add(new CorridorItem(corridor.Name, id));
                    }
                    tr.Commit();
                }

                // Finds the constructor's corridor by ObjectId equality. For example, with three
                // corridors where the second matches, selectedIndex is 1; with no match it stays
                // -1 and index 0 is used below.
                int selectedIndex = -1;
                for (int i = 0; i < _cmbCorridor.Items.Count; i++)
                {
                    CorridorItem item = _cmbCorridor.Items[i] as CorridorItem;
                    if (item != null && item.Id == _initialCorridorId)
                    {
                        selectedIndex = i;
                        break;
                    }
                }
                if (_cmbCorridor.Items.Count > 0)
                {
                    // Setting the index fires ReloadBaselines. This happens after the lock and
                    // transaction above are disposed, so the baseline read opens its own lock and
                    // transaction.
                    _cmbCorridor.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
                    // Runs only after the cascade started by the previous line has returned, so
                    // the corridor count replaces whatever status the baseline loading set.
                    SetStatus(_cmbCorridor.Items.Count + " koridor bulundu.", false);
                }
                else
                {
                    SetStatus("Çizimde koridor bulunamadı.", true);
                }
            }
            catch (System.Exception ex)
            {
                SetStatus("Koridorlar okunamadı: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Rebuilds the baseline list for the selected corridor; when no corridor is selected, the
        /// list is left empty.
        /// </summary>
        private void ReloadBaselines()
        {
            _cmbBaseline.Items.Clear();
            CorridorItem corridorItem = _cmbCorridor.SelectedItem as CorridorItem;
            if (corridorItem == null) return;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Autodesk.Civil.DatabaseServices.Corridor corridor = tr.GetObject(corridorItem.Id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                    if (corridor == null) return;
                    for (int i = 0; i < corridor.Baselines.Count; i++)
                    {
                        Autodesk.Civil.DatabaseServices.Baseline baseline = corridor.Baselines[i];
                        string alignmentName = ReadEntityName(tr, baseline.AlignmentId, "Güzergâh yok");
                        string profileName = ReadEntityName(tr, baseline.ProfileId, "Profil yok");
                        // The label is one-based while BaselineItem.Index stays zero-based for
                        // indexing corridor.Baselines. For example, the third baseline shows as "3
                        // - alignment / profile" and stores Index 2.
                        string display = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " - " + alignmentName + " / " + profileName;
                        _cmbBaseline.Items.Add(new BaselineItem(i, display));
                    }
                    tr.Commit();
                }
                // Selecting the first baseline runs ReloadBaselineDetails; a corridor without
                // baselines only gets an error status.
                if (_cmbBaseline.Items.Count > 0) _cmbBaseline.SelectedIndex = 0;
                else SetStatus("Seçili koridorda baseline bulunamadı.", true);
            }
            catch (System.Exception ex)
            {
                SetStatus("Baseline listesi okunamadı: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Fills the read-only names, the editable station range, the link-code checklist and the
        /// point-code grid for one baseline, then applies the default link-code selection.
        /// </summary>
        private void ReloadBaselineDetails()
        {
            CorridorItem corridorItem = _cmbCorridor.SelectedItem as CorridorItem;
            BaselineItem baselineItem = _cmbBaseline.SelectedItem as BaselineItem;
            if (corridorItem == null || baselineItem == null) return;
            _clbLinkCodes.Items.Clear();
            _gridPointCodes.Rows.Clear();
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Autodesk.Civil.DatabaseServices.Corridor corridor = tr.GetObject(corridorItem.Id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                    // Rechecks the stored index against the current baseline count before
                    // indexing, and returns without loading when it is out of range.
                    if (corridor == null || baselineItem.Index >= corridor.Baselines.Count) return;
                    Autodesk.Civil.DatabaseServices.Baseline baseline = corridor.Baselines[baselineItem.Index];
                    _txtAlignment.Text = ReadEntityName(tr, baseline.AlignmentId, "-");
                    _txtProfile.Text = ReadEntityName(tr, baseline.ProfileId, "-");
                    // Formatted with the current culture and at most three decimals, so 1234.5
                    // shows as "1234.5" or "1234,5" depending on the culture. TryParseDouble reads
                    // the current culture first, so the text parses back to the same value.
                    _txtStart.Text = baseline.StartStation.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
                    _txtEnd.Text = baseline.EndStation.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);

                    // Codes are sorted case-insensitively and added unchecked; SelectTopLikeCodes
                    // checks them once the transaction has ended.
                    SortedSet<string> linkCodes = CollectLinkCodes(baseline);
                    foreach (string code in linkCodes) _clbLinkCodes.Items.Add(code, false);

                    // Point codes come from the whole corridor through GetPointCodes, while
                    // feature-line counts come only from this baseline's main feature lines, so a
                    // code missing there shows a count of 0.
                    var pointCodes = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
                    string[] pointCodeList = corridor.GetPointCodes();
                    if (pointCodeList != null)
                    {
                        foreach (string code in pointCodeList)
                        {
                            // Trimming before adding to a case-insensitive set merges entries such
                            // as "EP" and "ep " into a single row.
                            if (!string.IsNullOrWhiteSpace(code)) pointCodes.Add(code.Trim());
                        }
                    }
                    var featureLineCounts = CollectFeatureLineCounts(baseline);
                    LoadPointCodeMappings(pointCodes, featureLineCounts);
                    tr.Commit();
                }
                // Runs outside the transaction because it only touches the checklist.
                SelectTopLikeCodes();
                SetStatus(_clbLinkCodes.Items.Count + " link kodu, " + _gridPointCodes.Rows.Count + " nokta kodu bulundu.", false);
            }
            catch (System.Exception ex)
            {
                SetStatus("Baseline bilgileri okunamadı: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Walks regions, then applied assemblies, then calculated links, and gathers every
        /// non-blank corridor code from all stations into one sorted, case-insensitive set.
        /// </summary>
        private static SortedSet<string> CollectLinkCodes(Autodesk.Civil.DatabaseServices.Baseline baseline)
        {
            var result = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (Autodesk.Civil.DatabaseServices.BaselineRegion region in baseline.BaselineRegions)
            {
                foreach (Autodesk.Civil.DatabaseServices.AppliedAssembly assembly in region.AppliedAssemblies)
                {
                    foreach (Autodesk.Civil.DatabaseServices.CalculatedLink link in assembly.Links)
                    {
                        foreach (string code in link.CorridorCodes)
                        {
                            if (!string.IsNullOrWhiteSpace(code)) result.Add(code.Trim());
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Adds one grid row per code, in the order given. Each row's default name comes from
        /// MakeLeicaPointCodeForUi with a one-based counter, and its count comes from the
        /// dictionary, or 0 when the code or the dictionary is missing.
        /// </summary>
        private void LoadPointCodeMappings(IEnumerable<string> pointCodes, System.Collections.Generic.IDictionary<string, int> featureLineCounts)
        {
            _gridPointCodes.Rows.Clear();
            int index = 1;
            foreach (string civilCode in pointCodes)
            {
                string leicaCode = CorridorLeicaLandXmlExporter.MakeLeicaPointCodeForUi(civilCode, index++);
                int count = 0;
                if (featureLineCounts != null) featureLineCounts.TryGetValue(civilCode, out count);
                _gridPointCodes.Rows.Add(civilCode, leicaCode, count);
            }
        }

        /// <summary>
        /// Maps each feature-line code name to the number of feature lines in its collection. When
        /// two collections trim to the same code, the later one overwrites the earlier.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, int> CollectFeatureLineCounts(Autodesk.Civil.DatabaseServices.Baseline baseline)
        {
            var result = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Autodesk.Civil.DatabaseServices.BaselineFeatureLines baselineFeatureLines = baseline.MainBaselineFeatureLines;
                if (baselineFeatureLines == null) return result;
                foreach (Autodesk.Civil.DatabaseServices.FeatureLineCollection collection in baselineFeatureLines.FeatureLineCollectionMap)
                {
                    string code = collection.FeatureLineCodeInfo == null ? string.Empty : collection.FeatureLineCodeInfo.CodeName;
                    if (string.IsNullOrWhiteSpace(code)) continue;
                    result[code.Trim()] = collection.Count;
                }
            }
            catch
            {
                // FeatureLine occurrence counts are informative only; never block export because of an API access issue.
            }
            return result;
        }

        /// <summary>
        /// Row r gets counter r + 1, the same value LoadPointCodeMappings used for the same row, so
        /// this resets every row to its generated default.
        /// </summary>
        private void FillAutomaticPointCodeMappings()
        {
            for (int r = 0; r < _gridPointCodes.Rows.Count; r++)
            {
                DataGridViewRow row = _gridPointCodes.Rows[r];
                string civilCode = Convert.ToString(row.Cells["CivilCode"].Value, System.Globalization.CultureInfo.CurrentCulture);
                row.Cells["LeicaCode"].Value = CorridorLeicaLandXmlExporter.MakeLeicaPointCodeForUi(civilCode, r + 1);
            }
        }

        /// <summary>
        /// Blank rows are later skipped by ReadPointCodeMappings, so their codes get no entry in
        /// the exported map.
        /// </summary>
        private void ClearPointCodeMappings()
        {
            for (int r = 0; r < _gridPointCodes.Rows.Count; r++) _gridPointCodes.Rows[r].Cells["LeicaCode"].Value = string.Empty;
        }

        /// <summary>
        /// Handles only real rows in the LeicaCode column. A blank value is left blank so one row
        /// can be cleared; any other value is normalized with that row's one-based position.
        /// </summary>
        private void GridPointCodes_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != _gridPointCodes.Columns["LeicaCode"].Index) return;
            DataGridViewCell cell = _gridPointCodes.Rows[e.RowIndex].Cells[e.ColumnIndex];
            string value = Convert.ToString(cell.Value, System.Globalization.CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(value)) return;
            cell.Value = CorridorLeicaLandXmlExporter.MakeLeicaPointCodeForUi(value, e.RowIndex + 1);
        }

        /// <summary>
        /// Builds the Civil code to vertex name map for export. Each value is normalized again and
        /// written back to the grid, so the grid shows exactly what was exported; the keys are
        /// trimmed Civil codes compared without regard to case.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> ReadPointCodeMappings()
        {
            var result = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int r = 0; r < _gridPointCodes.Rows.Count; r++)
            {
                DataGridViewRow row = _gridPointCodes.Rows[r];
                string civilCode = Convert.ToString(row.Cells["CivilCode"].Value, System.Globalization.CultureInfo.CurrentCulture);
                string leicaCode = Convert.ToString(row.Cells["LeicaCode"].Value, System.Globalization.CultureInfo.CurrentCulture);
                if (string.IsNullOrWhiteSpace(civilCode) || string.IsNullOrWhiteSpace(leicaCode)) continue;
                // Emit only a pure structured Leica-safe value.
                leicaCode = CorridorLeicaLandXmlExporter.MakeLeicaPointCodeForUi(leicaCode, r + 1);
                row.Cells["LeicaCode"].Value = leicaCode;
                result[civilCode.Trim()] = leicaCode;
            }
            return result;
        }

        /// <summary>
        /// Checks only link codes that read as a top or finished surface. If none match, every code
        /// is checked, so the default selection is never empty when codes exist.
        /// </summary>
        private void SelectTopLikeCodes()
        {
            SetAllLinkCodes(false);
            bool selectedAny = false;
            for (int i = 0; i < _clbLinkCodes.Items.Count; i++)
            {
                string item = Convert.ToString(_clbLinkCodes.Items[i], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                // Diacritics are replaced before ToUpperInvariant because 'Ü' stays 'Ü' when
                // uppercased; replacing first is what lets "Üst Yüzey" become "UST YUZEY" and
                // match "UST".
                string normalized = RemoveTurkishDiacritics(item).ToUpperInvariant();
                // Matches "TOP" only as the whole code, but FINISH, SURFACE and UST anywhere
                // inside it. For example, "Datum", "Top" and "Finished_Grade" check the second and
                // third codes.
                bool matches = normalized == "TOP" || normalized.Contains("FINISH") || normalized.Contains("SURFACE") || normalized.Contains("UST");
                if (matches)
                {
                    _clbLinkCodes.SetItemChecked(i, true);
                    selectedAny = true;
                }
            }
            if (!selectedAny) SetAllLinkCodes(true);
        }

        private void SetAllLinkCodes(bool value)
        {
            for (int i = 0; i < _clbLinkCodes.Items.Count; i++) _clbLinkCodes.SetItemChecked(i, value);
        }

        /// <summary>
        /// Validates the selection, the stations and the link codes, asks for an output path,
        /// builds the request and passes it to Export. The method stops at the first failed check
        /// or a cancelled dialog.
        /// </summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {
            CorridorItem corridor = _cmbCorridor.SelectedItem as CorridorItem;
            BaselineItem baseline = _cmbBaseline.SelectedItem as BaselineItem;
            if (corridor == null || baseline == null)
            {
                MessageBox.Show("Önce koridor ve baseline seçin.", "zennorel.NET", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            double start;
            double end;
            // Both values must parse and the end must be strictly greater than the start, so "100"
            // to "100" is rejected.
            if (!TryParseDouble(_txtStart.Text, out start) || !TryParseDouble(_txtEnd.Text, out end) || end <= start)
            {
                MessageBox.Show("Başlangıç ve bitiş kilometrelerini kontrol edin.", "zennorel.NET", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Turns the checked items into strings and drops blank ones.
            List<string> linkCodes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Cast<object>(_clbLinkCodes.CheckedItems),
                    x => Convert.ToString(x, System.Globalization.CultureInfo.CurrentCulture)),
                x => !string.IsNullOrWhiteSpace(x)));
            // An empty selection is refused only when there were codes to choose from; a baseline
            // without link codes goes ahead with an empty list.
            if (_clbLinkCodes.Items.Count > 0 && linkCodes.Count == 0)
            {
                MessageBox.Show("En az bir link kodu seçin.", "zennorel.NET", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // The default name joins corridor and alignment names and passes them through the
            // exporter's file-name sanitizer; corridor "K1" with alignment "G1" gives
            // "K1_G1_LEICA.xml" if the sanitizer leaves those names unchanged.
            string defaultFileName = CorridorLeicaLandXmlExporter.MakeSafeFileName(corridor.Name + "_" + _txtAlignment.Text + "_LEICA");
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "LandXML / XML (*.xml)|*.xml";
                sfd.DefaultExt = "xml";
                sfd.AddExtension = true;
                sfd.OverwritePrompt = true;
                sfd.FileName = defaultFileName + ".xml";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;

                var request = new CorridorLeicaLandXmlExportRequest();
                request.CorridorId = corridor.Id;
                request.BaselineIndex = baseline.Index;
                request.StartStation = start;
                request.EndStation = end;
                request.Interval = (double)_numInterval.Value;
                // A blank box falls back to the same "Cst" default the text box starts with.
                request.SurfaceName = string.IsNullOrWhiteSpace(_txtSurfaceName.Text) ? "Cst" : _txtSurfaceName.Text.Trim();
                request.LinkCodes = linkCodes;
                request.WritePointCodes = _chkWritePointCodes.Checked;
                // Set unconditionally; Export then always adds the link-geometry note to its
                // message.
                request.WriteOneE1LinkLayerGeometry = true;
                // A disabled checkbox keeps its Checked value, so both dependent flags are
                // combined with WritePointCodes here instead of being read directly.
                request.UseFeatureLineVertexNames = request.WritePointCodes && _chkUseFeatureLineVertexNames.Checked;
                request.WriteGlobalCodelistFile = _chkWriteGlobalCodelist.Checked;
                request.CodelistName = corridor.Name + "_" + _txtAlignment.Text + "_Road";
                // Reading the map also normalizes the grid cells. When point codes are off, the
                // grid is left untouched and an empty map is sent.
                request.PointCodeMap = request.WritePointCodes ? ReadPointCodeMappings() : new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                request.IncludeCriticalStations = _chkCriticalStations.Checked;
                request.IncludeAllExistingStations = _chkExistingStations.Checked;
                request.WriteRoadRunnerInterpolation = request.WritePointCodes && _chkRoadRunnerInterpolation.Checked;
                request.OutputPath = sfd.FileName;

                Export(request);
            }
        }

        /// <summary>The KTB, then the KSP/KSE file; false when either dialog is cancelled.</summary>
        private bool PickKtbKsp(out string ktbPath, out string kspPath)
        {
            // Both paths stay null unless both dialogs are confirmed.
            ktbPath = kspPath = null;
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Güzergâh dosyası (*.KTB)|*.KTB|Tüm dosyalar (*.*)|*.*";
                ofd.Title = "Güzergâh dosyasını seçin (KTB)";
                ofd.Multiselect = false;
                if (ofd.ShowDialog(this) != DialogResult.OK) return false;
                ktbPath = ofd.FileName;
            }

            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Kesit dosyası (*.KSP;*.KSE)|*.KSP;*.KSE|Tüm dosyalar (*.*)|*.*";
                ofd.Title = "Kesit dosyasını seçin (KSP/KSE)";
                ofd.Multiselect = false;
                // The second dialog opens in the folder of the chosen KTB file.
                string initial = System.IO.Path.GetDirectoryName(ktbPath);
                if (!string.IsNullOrWhiteSpace(initial)) ofd.InitialDirectory = initial;
                if (ofd.ShowDialog(this) != DialogResult.OK) return false;
                kspPath = ofd.FileName;
            }
            return true;
        }

        /// <summary>
        /// KTB + KSP/KSE → Civil 3D TIN: the KSP surface's outline is previewed, then the surface is built (the
        /// progress window reporting) and its name, vertex count and warnings are reported.
        /// </summary>
        private void BtnKtbKspSurface_Click(object sender, EventArgs e)
        {
            string ktbPath, kspPath;
            if (!PickKtbKsp(out ktbPath, out kspPath)) return;
            try
            {
                KtbCivilModel ktb = KtbKspCivilParser.ReadKtb(ktbPath);
                KspCivilModel ksp = KtbKspCivilParser.ReadKsp(kspPath);
                // The topology is analyzed once, shown in the preview and then passed on as
                // PrecomputedTopology for the builder. The preview's dialog result is not checked,
                // so building continues however the preview is closed.
                KspSurfaceTopologyResult topology = KspSurfaceTopologyEngine.Analyze(ktb, ksp, null, new KspSurfaceTopologyOptions());
                using (var preview = new KspBoundaryOnizlemeForm(topology))
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(preview);
                KspCivilSurfaceBuildResult result;
                using (var progress = new KspCivilSectionProgressForm())
                {
                    // Shown owned by this form and disposed when the using block ends, so it
                    // closes whether Create returns or throws.
                    progress.Show(this);
                    result = KspCivil3dSurfaceBuilder.Create(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument,
                        Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument, ktb, ksp,
                        new KspCivilSurfaceBuildOptions { Name = System.IO.Path.GetFileNameWithoutExtension(kspPath), PrecomputedTopology = topology, Progress = progress.Report });
                }
                // Warnings are appended one per line only when present; the status label gets the
                // same text with line breaks flattened to spaces.
                string message = "Yüzey: " + result.SurfaceName + "\nNokta: " + result.VertexCount + (result.Warnings.Count == 0 ? "" : "\n\n" + string.Join("\n", result.Warnings));
                SetStatus(message.Replace("\n", " "), false);
                MessageBox.Show(message, "KTB + KSP/KSE → Civil 3D Yüzey", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                SetStatus("KSP yüzeyi oluşturulamadı: " + ex.Message, true);
                MessageBox.Show("KSP yüzeyi oluşturulamadı.\n\n" + ex.Message, "zennorel.NET", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Picks the two files, loads a preview with a wait cursor, shows it modally, and only
        /// after OK asks for an output path and runs ExportKtbKsp. Cancelling at any step writes
        /// nothing.
        /// </summary>
        private void BtnKtbKspExport_Click(object sender, EventArgs e)
        {
            string ktbPath, kspPath;
            if (!PickKtbKsp(out ktbPath, out kspPath)) return;

            // Both names come from the file names; for "A.KTB" and "B.KSP" the suggested output is
            // "A_B_LEICA.xml" if the sanitizer leaves the names unchanged.
            string alignmentName = System.IO.Path.GetFileNameWithoutExtension(ktbPath);
            string surfaceName = System.IO.Path.GetFileNameWithoutExtension(kspPath);
            string defaultFileName = KtbKspLeicaExporter.MakeSafeFileName(alignmentName + "_" + surfaceName + "_LEICA");
            var request = new KtbKspLeicaExportRequest
            {
                KtbPath = ktbPath,
                KspPath = kspPath,
                AlignmentName = alignmentName,
                SurfaceName = surfaceName,
                WritePointCodes = _chkWritePointCodes.Checked,
                WriteRoadRunnerInterpolation = _chkWritePointCodes.Checked && _chkRoadRunnerInterpolation.Checked
            };

            UseWaitCursor = true;
            Cursor = Cursors.WaitCursor;
            if (_btnKtbKspExport != null) _btnKtbKspExport.Enabled = false;
            SetStatus("KTB ve KSP/KSE okunuyor; kesit önizlemesi hazırlanıyor...", false);
            // Repaints at once so the status text and wait cursor appear before LoadPreview blocks
            // the UI thread.
            Refresh();

            KtbKspPreviewData preview;
            try
            {
                preview = KtbKspLeicaExporter.LoadPreview(request);
            }
            catch (System.Exception ex)
            {
                SetStatus("Kesit önizlemesi hazırlanamadı: " + ex.Message, true);
                MessageBox.Show(
                    "KTB + KSP/KSE verisi önizleme için okunamadı.\n\n" + ex.Message,
                    "zennorel.NET",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }
            finally
            {
                // Runs on success and after the catch's return alike, so the cursor and the button
                // are restored in both cases.
                Cursor = Cursors.Default;
                UseWaitCursor = false;
                if (_btnKtbKspExport != null) _btnKtbKspExport.Enabled = true;
            }

            using (var previewForm = new KtbKspKesitOnizlemeForm(preview, alignmentName, surfaceName))
            {
                // This form's TopMost is dropped while the preview is modal so it cannot cover the
                // preview, and is restored afterwards. The restore is skipped if the form has been
                // disposed, and errors during it are ignored.
                bool previousTopMost = TopMost;
                DialogResult previewResult = DialogResult.Cancel;
                TopMost = false;
                try
                {
                    previewForm.StartPosition = FormStartPosition.CenterScreen;
                    previewForm.ShowInTaskbar = false;
                    previewForm.TopMost = false;
                    previewResult = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(previewForm);
                }
                finally
                {
                    try
                    {
                        if (!IsDisposed)
                        {
                            TopMost = previousTopMost;
                            BringToFront();
                            Activate();
                        }
                    }
                    catch
                    {
                    }
                }

                // Any result other than OK ends the flow with a status note and no file.
                if (previewResult != DialogResult.OK)
                {
                    SetStatus("Kesitler incelendi; XML üretimi yapılmadı.", false);
                    return;
                }
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "LandXML / XML (*.xml)|*.xml";
                sfd.DefaultExt = "xml";
                sfd.AddExtension = true;
                sfd.OverwritePrompt = true;
                sfd.FileName = defaultFileName + ".xml";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                request.OutputPath = sfd.FileName;
                ExportKtbKsp(request);
            }
        }

        /// <summary>
        /// Both export buttons are disabled while the export runs, so a second export cannot start;
        /// the finally block re-enables them whatever the outcome.
        /// </summary>
        private void ExportKtbKsp(KtbKspLeicaExportRequest request)
        {
            UseWaitCursor = true;
            Cursor = Cursors.WaitCursor;
            _btnExport.Enabled = false;
            if (_btnKtbKspExport != null) _btnKtbKspExport.Enabled = false;
            SetStatus("KTB güzergâhı ve KSP/KSE kesitleri okunuyor; Leica XML hazırlanıyor...", false);
            Refresh();
            try
            {
                // Unlike Export, no document lock or transaction is opened here; the exporter
                // receives only the request.
                KtbKspLeicaExportResult result = KtbKspLeicaExporter.Export(request);
                string message = result.SectionCount + " kesit ve " + result.PointCount + " kırık noktası Leica LandXML dosyasına yazıldı." +
                    "\n\nKSP aralığı: " + result.StartStation.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) +
                    " - " + result.EndStation.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) +
                    "\nKTB yatay güzergâh sonu: " + result.AlignmentEndStation.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) +
                    "\nYatay kurp: " + result.HorizontalCurveCount +
                    "\nDüşey some/PVI: " + result.ProfilePviCount +
                    "\n\nXML: " + result.OutputPath +
                    "\n\nCaptivate / RoadRunner içe aktarımında Alignments ve Cross Sections seçeneklerini açın.";
                SetStatus(message.Replace("\n", " "), false);
                MessageBox.Show(message, "KTB + KSP/KSE → Leica LandXML", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                SetStatus("KTB/KSP XML üretilemedi: " + ex.Message, true);
                MessageBox.Show("KTB + KSP/KSE verisi XML'e çevrilemedi.\n\n" + ex.Message, "zennorel.NET", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnExport.Enabled = true;
                if (_btnKtbKspExport != null) _btnKtbKspExport.Enabled = true;
                Cursor = Cursors.Default;
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Runs the corridor export inside a locked document and one transaction, then builds a
        /// summary that grows with each optional outcome.
        /// </summary>
        private void Export(CorridorLeicaLandXmlExportRequest request)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Returns silently before the cursor or buttons are touched, so nothing needs
            // restoring.
            if (doc == null) return;
            UseWaitCursor = true;
            Cursor = Cursors.WaitCursor;
            _btnExport.Enabled = false;
            SetStatus("Koridor kesitleri okunuyor ve XML hazırlanıyor...", false);
            Refresh();
            try
            {
                CorridorLeicaLandXmlExportResult result;
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The transaction is committed only after the exporter returns; if it throws,
                    // the using blocks dispose the transaction without a commit.
                    result = CorridorLeicaLandXmlExporter.Export(tr, request);
                    tr.Commit();
                }
                string message = result.SectionCount + " kesit XML dosyasına yazıldı.";
                // Skipped stations also switch the final message box to a warning icon.
                if (result.SkippedStationCount > 0)
                {
                    message += "\n\n" + result.SkippedStationCount + " kilometrede uygulanmış koridor kesiti bulunamadığı için atlandı. Gerekirse bu kilometreleri Toplu Frekans Ayarları ile koridora ekleyin.";
                }
                // The tracked feature-line count is reported only when vertex naming by feature
                // line was requested.
                if (result.FeatureLineTrackCount > 0 && request.UseFeatureLineVertexNames)
                {
                    message += "\n\n" + result.FeatureLineTrackCount + " Civil corridor feature line Leica vertex adı için izlendi.";
                }
                // A non-blank codelist path is taken to mean that the separate codelist file was
                // written.
                if (!string.IsNullOrWhiteSpace(result.CodelistPath))
                {
                    message += "\n\nGlobal Codelist: " + result.CodelistCodeCount + " kod yazıldı." +
                               "\n" + result.CodelistPath +
                               "\n\nCaptivate'ta yol XML'ini alırken 'Import global codelist' seçimini kapatın. Codelist gerekiyorsa *_CODELIST.xml dosyasını SD kartın \\CODE klasörüne koyup ayrıca içe aktarın.";
                }
                if (request.WriteOneE1LinkLayerGeometry)
                {
                    message += "\n\n1E1 Total: Seçili Civil 3D link kodları gerçek link segmentleriyle XML'e eklendi.";
                }
                message += "\n\nYol XML: " + request.OutputPath;
                SetStatus(message.Replace("\n", " "), false);
                MessageBox.Show(message, "Cihaza Kesit XML", MessageBoxButtons.OK, result.SkippedStationCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                SetStatus("XML üretilemedi: " + ex.Message, true);
                MessageBox.Show("XML üretilemedi.\n\n" + ex.Message, "zennorel.NET", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnExport.Enabled = true;
                Cursor = Cursors.Default;
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Error messages show in a red tone and all others in the default blue.
        /// </summary>
        private void SetStatus(string text, bool error)
        {
            _lblStatus.Text = text;
            _lblStatus.ForeColor = error ? System.Drawing.Color.Firebrick : System.Drawing.Color.DarkSlateBlue;
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture. Under a comma-decimal
        /// culture, "1234,5" parses on the first try; "1234.5" fails there because Float does not
        /// allow thousands separators, then parses as 1234.5 with the invariant culture.
        /// </summary>
        private static bool TryParseDouble(string text, out double value)
        {
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)) return true;
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns the fallback for null or invalid ids, non-Civil entities and blank names; for
        /// example, a baseline without a profile lists as "Profil yok" and shows "-" in the profile
        /// box.
        /// </summary>
        private static string ReadEntityName(Transaction tr, ObjectId id, string fallback)
        {
            if (id.IsNull || !id.IsValid) return fallback;
            Autodesk.Civil.DatabaseServices.Entity entity = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Entity;
            return entity == null || string.IsNullOrWhiteSpace(entity.Name) ? fallback : entity.Name;
        }

        /// <summary>
        /// Maps six Turkish letter pairs to plain ASCII, with dotted 'İ' becoming 'I' and dotless
        /// 'ı' becoming 'i'; all other characters pass through, and null becomes an empty string.
        /// </summary>
        private static string RemoveTurkishDiacritics(string value)
        {
            return (value ?? string.Empty)
                .Replace('Ü', 'U').Replace('ü', 'u')
                .Replace('İ', 'I').Replace('ı', 'i')
                .Replace('Ş', 'S').Replace('ş', 's')
                .Replace('Ğ', 'G').Replace('ğ', 'g')
                .Replace('Ö', 'O').Replace('ö', 'o')
                .Replace('Ç', 'C').Replace('ç', 'c');
        }

        /// <summary>
        /// A corridor list entry; ToString supplies the text the combo box shows, and Id is the key
        /// used for preselection and later reads.
        /// </summary>
        private sealed class CorridorItem
        {
            public readonly string Name;
            public readonly ObjectId Id;

            public CorridorItem(string name, ObjectId id)
            {
                Name = name;
                Id = id;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// A baseline list entry; Index is the zero-based position in corridor.Baselines, and the
        /// display text is built by ReloadBaselines.
        /// </summary>
        private sealed class BaselineItem
        {
            public readonly int Index;
            private readonly string _display;

            public BaselineItem(int index, string display)
            {
                Index = index;
                _display = display;
            }

            public override string ToString()
            {
                return _display;
            }
        }
    }
}
