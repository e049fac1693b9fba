/*
 * Windows Forms dialog that builds a network adjustment project from the checked survey sets. It
 * lets the user edit the project's points and observations, pre-checks the network, runs the
 * adjustment, then exports the result as reports or draws it. The form holds one current project
 * and one current result. A transfer rebuilds the project and clears the result, while a
 * successful adjustment or a restored snapshot sets both and enables the result buttons. Each
 * check or adjustment first commits pending grid edits and copies the mode, scenario and triangle
 * thresholds into the project. After a successful adjustment a snapshot with a source fingerprint
 * is stored; on first display it is reloaded without recomputing, and a warning appears if the
 * fingerprint rebuilt from the current sets differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.RasatModulu.AgDengeleme.Civil3D;
using _valmeTia.RasatModulu.AgDengeleme.Core;
using _valmeTia.RasatModulu.AgDengeleme.Integration;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.Services;
using _valmeTia.RasatModulu.Storage;

namespace _valmeTia.RasatModulu.AgDengeleme.UI
{
    /// <summary>
    /// Single window that owns the whole adjustment workflow. Its services are created once in the
    /// constructor and reused for every transfer, check, adjustment and export, while _project and
    /// _result hold the state that all button handlers share.
    /// </summary>
    public sealed class AgDengelemeFormu : Form
    {
        /// <summary>
        /// Source of the survey sets and control points. A null argument is replaced by a fresh
        /// empty database. This form writes it back to storage only when adjusted points are saved
        /// as control points.
        /// </summary>
        private readonly RasatDatabase _database;
        /// <summary>
        /// Id of the set checked first in the set list; when no active set has this id, LoadSets
        /// checks the first listed set instead.
        /// </summary>
        private readonly int _initialSetId;
        /// <summary>
        /// Builds a project from the database for a list of set ids and transfer settings; it is
        /// used both for the real transfer and for rebuilding a project only to fingerprint the
        /// source data.
        /// </summary>
        private readonly RasatAgDengelemeAdapter _adapter;
        private readonly AgDogrulamaServisi _validator;
        private readonly AgDengelemeMotoru _engine;
        private readonly AgYaklasikKoordinatServisi _approximateCoordinateService;
        private readonly AgDengelemeRaporu _reportBuilder;
        private readonly AgMatematikselModelExcelRaporu _mathematicalModelReportBuilder;
        /// <summary>
        /// Current project, null until a transfer or a restored snapshot. The point and observation
        /// grids are bound to its own lists, so editing a grid cell changes this project directly.
        /// </summary>
        private AgDengelemeProjesi _project;
        /// <summary>
        /// Result of the last adjustment or restored snapshot; TransferFromRasat sets it to null.
        /// Report, model, point, table and drawing actions all return early unless it is non-null
        /// and successful.
        /// </summary>
        private AgDengelemeSonucu _result;
        private CheckedListBox clbSets;
        private ComboBox cmbMode;
        private ComboBox cmbCalculationScenario;
        private NumericUpDown nudDirectionSigmaCc;
        private NumericUpDown nudDistanceConstantMm;
        private NumericUpDown nudDistancePpm;
        private CheckBox chkOnlySuitable;
        private Button btnControlPoints;
        private Button btnTransfer;
        private Button btnApproximate;
        private Button btnValidate;
        private Button btnAdjust;
        private Button btnLastCalculation;
        private Button btnSaveReport;
        private Button btnMathematicalModel;
        private Button btnAddAdjustedPoints;
        private Button btnAdjustedCoordinateTable;
        private Button btnDraw;
        private Label lblStatus;
        private DataGridView dgvPoints;
        private DataGridView dgvObservations;
        private DataGridView dgvValidation;
        private TabControl tabValidationDetails;
        private TabPage tabGeneralValidation;
        private TabPage tabTriangleValidation;
        private DataGridView dgvTriangleClosures;
        private Label lblTriangleSummary;
        private NumericUpDown nudTriangleAngularReviewSigma;
        private NumericUpDown nudTriangleAngularToleranceSigma;
        private NumericUpDown nudTriangleDistanceReviewSigma;
        private NumericUpDown nudTriangleDistanceToleranceSigma;
        private DataGridView dgvPointResults;
        private DataGridView dgvObservationResults;
        private DataGridView dgvPreCorrections;
        private TextBox txtSummary;
        private TabControl tabMain;
        private TabPage tabData;
        private TabPage tabControl;
        private TabPage tabResults;
        /// <summary>
        /// Binding list over the project's point list. A BindingList built from an existing list
        /// wraps that list rather than copying it, so rows edited in the grid are the project's own
        /// point objects.
        /// </summary>
        private BindingList<AgNoktasi> _pointBinding;
        private BindingList<AgOlcusu> _observationBinding;
        private ToolTip _toolTip;
        /// <summary>
        /// Guards the automatic restore in the Shown handler so that the saved last calculation is
        /// loaded at most once per form.
        /// </summary>
        private bool _lastCalculationRestoreAttempted;
        /// <summary>
        /// Transfer settings the current project was actually built with. The snapshot stores these
        /// instead of the live controls, because the controls may have been changed after the
        /// transfer without rebuilding the project.
        /// </summary>
        private RasatAgAktarimAyarlari _projectTransferSettings;

        public AgDengelemeFormu(RasatDatabase database, int initialSetId)
        {
            // A null database becomes an empty one, so every later access to Sets or ControlPoints
            // can assume a database object exists.
            _database = database ?? new RasatDatabase();
            _initialSetId = initialSetId;
            _adapter = new RasatAgDengelemeAdapter();
            _validator = new AgDogrulamaServisi();
            _engine = new AgDengelemeMotoru();
            _approximateCoordinateService = new AgYaklasikKoordinatServisi();
            _reportBuilder = new AgDengelemeRaporu();
            _mathematicalModelReportBuilder = new AgMatematikselModelExcelRaporu();

            Text = "Ağ Dengeleme - zennorel.NET";
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1100, 700);
            Font = new Font("Segoe UI", 9F);

            // Order matters: LoadSets fills clbSets, which only exists after BuildInterface has
            // run BuildDataTab.
            BuildInterface();
            LoadSets();
        }

        /// <summary>
        /// Builds the option row, the two-row action bar and the three main tabs, then wires every
        /// button. Each button calls one workflow method; nothing runs until the form is shown,
        /// when the last calculation is restored silently.
        /// </summary>
        private void BuildInterface()
        {
            var topPanel = new Panel();
            topPanel.Dock = DockStyle.Top;
            topPanel.Height = 150;
            topPanel.Padding = new Padding(8);

            var optionPanel = new FlowLayoutPanel();
            optionPanel.Dock = DockStyle.Top;
            optionPanel.Height = 42;
            optionPanel.WrapContents = false;
            optionPanel.AutoScroll = true;

            optionPanel.Controls.Add(CreateLabel("Çözüm amacı:"));
            cmbMode = new ComboBox();
            cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMode.Width = 220;
            // Each combo item carries its enum value and shows its text. Index 0, smart
            // adjustment, is the default and also the value SelectedMode falls back to when
            // nothing is selected.
            cmbMode.Items.Add(new ModeItem("Akıllı Dengeleme", AgDengelemeModu.Akilli));
            cmbMode.Items.Add(new ModeItem("Serbest Ağ - Tüm İz Minimum", AgDengelemeModu.SerbestTumIzMinimum));
            cmbMode.Items.Add(new ModeItem("Serbest Ağ - Kısmi İz Minimum", AgDengelemeModu.SerbestKismiIzMinimum));
            cmbMode.Items.Add(new ModeItem("Zorlamalı Ağ", AgDengelemeModu.Zorlamali));
            cmbMode.SelectedIndex = 0;
            optionPanel.Controls.Add(cmbMode);

            optionPanel.Controls.Add(CreateLabel("Hesap senaryosu:"));
            cmbCalculationScenario = new ComboBox();
            cmbCalculationScenario.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCalculationScenario.Width = 235;
            // The first scenario uses the measurements unchanged. Any other scenario makes
            // AdjustNetwork ask for confirmation before the engine runs.
            cmbCalculationScenario.Items.Add(new ScenarioItem("Mevcut ölçülerle hesap", AgHesapSenaryosu.MevcutOlculerle));
            cmbCalculationScenario.Items.Add(new ScenarioItem("Bozuk açıları düzelterek", AgHesapSenaryosu.AcilariDuzelterek));
            cmbCalculationScenario.Items.Add(new ScenarioItem("Bozuk kenarları düzelterek", AgHesapSenaryosu.KenarlariDuzelterek));
            cmbCalculationScenario.Items.Add(new ScenarioItem("Hibrit ön düzeltmeli", AgHesapSenaryosu.HibritOnDuzeltmeli));
            cmbCalculationScenario.SelectedIndex = 0;
            optionPanel.Controls.Add(cmbCalculationScenario);

            optionPanel.Controls.Add(CreateLabel("Doğrultu σ (cc):"));
            // Direction sigma in cc, default 3, range 0.1 to 1000 with one decimal. The transfer
            // divides it by 10000 to get grad, so 3 cc is sent as 0.0003 grad.
            nudDirectionSigmaCc = CreateNumeric(3M, 0.1M, 1000M, 1);
            optionPanel.Controls.Add(nudDirectionSigmaCc);

            optionPanel.Controls.Add(CreateLabel("Mesafe sabit (mm):"));
            // Constant part of the distance standard deviation in millimetres, default 1, two
            // decimals, never below 0.01.
            nudDistanceConstantMm = CreateNumeric(1M, 0.01M, 1000M, 2);
            optionPanel.Controls.Add(nudDistanceConstantMm);

            optionPanel.Controls.Add(CreateLabel("Mesafe ppm:"));
            // Distance-proportional part in ppm, default 1.5. Its minimum is 0, so a constant-only
            // distance accuracy can be entered.
            nudDistancePpm = CreateNumeric(1.5M, 0M, 1000M, 2);
            optionPanel.Controls.Add(nudDistancePpm);

            // Passed to the transfer as the flag that restricts it to summaries marked as
            // suitable; it is also stored in and restored from the snapshot.
            chkOnlySuitable = new CheckBox();
            chkOnlySuitable.Text = "Yalnız Uygun özetler";
            chkOnlySuitable.AutoSize = true;
            chkOnlySuitable.Margin = new Padding(12, 10, 3, 3);
            optionPanel.Controls.Add(chkOnlySuitable);

            // İşlem çubuğunu İKİ SATIRA böler. Yüksekliği butonlara göre verip AutoScroll özelliğini
            // kapattık; butonlar satır sonunda alt satıra kayar.
            var actionPanel = new FlowLayoutPanel();
            // Docked to the bottom of the top panel and allowed to wrap. A height of 88 fits two
            // rows of 34-pixel buttons with 4-pixel margins on each side: (34 + 8) × 2 = 84.
            actionPanel.Dock = DockStyle.Bottom;
            actionPanel.Height = 88;
            actionPanel.WrapContents = true;
            actionPanel.AutoScroll = false;
            actionPanel.FlowDirection = FlowDirection.LeftToRight;
            btnControlPoints = CreateButton("Sabit-Yaklaşık Noktalar", 190);
            btnTransfer = CreateButton("Rasattan Ağı Oluştur", 175);
            btnApproximate = CreateButton("Yaklaşık Koord. Tamamla", 185);
            btnValidate = CreateButton("Ağı Kontrol Et", 140);
            btnAdjust = CreateButton("Dengele", 100);
            btnLastCalculation = CreateButton("Son Hesap", 115);
            btnSaveReport = CreateButton("Raporu Kaydet", 140);
            btnMathematicalModel = CreateButton("Matematiksel Model", 175);
            btnAddAdjustedPoints = CreateButton("Dengeli Noktaları Ekle", 190);
            btnAdjustedCoordinateTable = CreateButton("Dengeli Koord. Tablosu", 190);
            btnDraw = CreateButton("Çizime Aktar", 130);
            // Result-dependent actions start disabled. A successful adjustment or restored
            // snapshot enables them, and every new transfer disables them again.
            btnSaveReport.Enabled = false;
            btnMathematicalModel.Enabled = false;
            btnAddAdjustedPoints.Enabled = false;
            btnAdjustedCoordinateTable.Enabled = false;
            btnDraw.Enabled = false;
            actionPanel.Controls.Add(btnControlPoints);
            actionPanel.Controls.Add(btnTransfer);
            actionPanel.Controls.Add(btnApproximate);
            actionPanel.Controls.Add(btnValidate);
            actionPanel.Controls.Add(btnAdjust);
            actionPanel.Controls.Add(btnLastCalculation);
            actionPanel.Controls.Add(btnSaveReport);
            actionPanel.Controls.Add(btnMathematicalModel);
            actionPanel.Controls.Add(btnAddAdjustedPoints);
            actionPanel.Controls.Add(btnAdjustedCoordinateTable);
            actionPanel.Controls.Add(btnDraw);

            lblStatus = new Label();
            lblStatus.AutoSize = true;
            lblStatus.Margin = new Padding(18, 10, 3, 3);
            lblStatus.Text = "Rasat Setlerini seçip ağı oluşturun.";
            // The status label sits in the same flow as the buttons, so it wraps onto the second
            // row with them instead of needing its own panel.
            actionPanel.Controls.Add(lblStatus);

            _toolTip = new ToolTip();
            _toolTip.AutoPopDelay = 12000;
            _toolTip.InitialDelay = 450;
            _toolTip.ReshowDelay = 150;
            // Explains that the button reloads the stored calculation without running the
            // adjustment again.
            _toolTip.SetToolTip(btnLastCalculation,
                "Bu DWG'de kaydedilmiş son başarılı ağ dengeleme hesabını yeniden hesap yapmadan yükler.");

            topPanel.Controls.Add(actionPanel);
            topPanel.Controls.Add(optionPanel);

            tabMain = new TabControl();
            tabMain.Dock = DockStyle.Fill;
            tabData = new TabPage("1. Veri ve Noktalar");
            tabControl = new TabPage("2. Ön Kontrol");
            tabResults = new TabPage("3. Sonuçlar");

            BuildDataTab();
            BuildControlTab();
            BuildResultsTab();

            tabMain.TabPages.Add(tabData);
            tabMain.TabPages.Add(tabControl);
            tabMain.TabPages.Add(tabResults);

            // The fill-docked tab control is added before the top panel. Docking lays out
            // later-added controls first, so the top panel takes its 150 pixels and the tabs fill
            // the rest.
            Controls.Add(tabMain);
            Controls.Add(topPanel);

            // Handlers pass true where the user asked directly: the approximate-coordinate step
            // then shows its messages, validation switches to the check tab, and the
            // last-calculation load reports a missing snapshot.
            btnControlPoints.Click += delegate { OpenControlPointTable(); };
            btnTransfer.Click += delegate { TransferFromRasat(); };
            btnApproximate.Click += delegate { CompleteApproximateCoordinates(true); };
            btnValidate.Click += delegate { ValidateNetwork(true); };
            btnAdjust.Click += delegate { AdjustNetwork(); };
            btnLastCalculation.Click += delegate { LoadLastCalculation(true); };
            btnSaveReport.Click += delegate { SaveReport(); };
            btnMathematicalModel.Click += delegate { SaveMathematicalModel(); };
            btnAddAdjustedPoints.Click += delegate { AddAdjustedPointsToDrawing(); };
            btnAdjustedCoordinateTable.Click += delegate { DrawAdjustedCoordinateTable(); };
            btnDraw.Click += delegate { DrawResult(); };
            // Restore on first display passes false, so opening the form in a drawing without a
            // stored calculation shows no message.
            Shown += delegate
            {
                if (_lastCalculationRestoreAttempted) return;
                _lastCalculationRestoreAttempted = true;
                LoadLastCalculation(false);
            };
        }

        private void BuildDataTab()
        {
            // FixedPanel keeps the set list at its own width when the form is resized; only the
            // grid side grows.
            var split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.FixedPanel = FixedPanel.Panel1;
            split.SplitterDistance = 260;

            var setBox = new GroupBox();
            setBox.Text = "Kullanılacak Rasat Setleri";
            setBox.Dock = DockStyle.Fill;
            setBox.Padding = new Padding(8);
            clbSets = new CheckedListBox();
            clbSets.Dock = DockStyle.Fill;
            // A single click toggles a set's check mark, so selecting sets needs no double click.
            clbSets.CheckOnClick = true;
            clbSets.ContextMenuStrip = CreateSetSelectionContextMenu();
            setBox.Controls.Add(clbSets);
            split.Panel1.Controls.Add(setBox);

            var bottomSplit = new SplitContainer();
            bottomSplit.Dock = DockStyle.Fill;
            bottomSplit.Orientation = Orientation.Horizontal;
            // Points occupy the upper part and observations the lower part of the right-hand side.
            bottomSplit.SplitterDistance = 280;

            var pointsBox = new GroupBox();
            pointsBox.Text = "Noktalar - durum ve yaklaşık koordinatlar düzenlenebilir";
            pointsBox.Dock = DockStyle.Fill;
            pointsBox.Padding = new Padding(6);
            // This grid and the observation grid keep CreateGrid's editable defaults; their cells
            // write into the project through the binding lists.
            dgvPoints = CreateGrid();
            ConfigurePointGrid(dgvPoints);
            pointsBox.Controls.Add(dgvPoints);

            var observationsBox = new GroupBox();
            observationsBox.Text = "Ölçüler - kullanılmayacak satırın Aktif işaretini kaldırın";
            observationsBox.Dock = DockStyle.Fill;
            observationsBox.Padding = new Padding(6);
            dgvObservations = CreateGrid();
            ConfigureObservationGrid(dgvObservations);
            observationsBox.Controls.Add(dgvObservations);

            bottomSplit.Panel1.Controls.Add(pointsBox);
            bottomSplit.Panel2.Controls.Add(observationsBox);
            split.Panel2.Controls.Add(bottomSplit);
            tabData.Controls.Add(split);
        }

        /// <summary>
        /// Rasattan aktarılacak setlerin seçimini tek tek değiştirmek zorunda kalmadan yönetmek için
        /// sağ tık menüsü hazırlar.
        /// </summary>
        private ContextMenuStrip CreateSetSelectionContextMenu()
        {
            // Builds a right-click menu for the set list with select all, clear all and invert
            // entries. Each entry is enabled only when it would change the current selection.
            var menu = new ContextMenuStrip();
            var selectAll = new ToolStripMenuItem("Tümünü Seç");
            selectAll.Click += delegate { SetAllRasatSetsChecked(true); };
            var clearAll = new ToolStripMenuItem("Tüm Seçimleri Kaldır");
            clearAll.Click += delegate { SetAllRasatSetsChecked(false); };
            var invert = new ToolStripMenuItem("Seçimi Tersine Çevir");
            invert.Click += delegate { InvertRasatSetChecks(); };
            menu.Items.Add(selectAll);
            menu.Items.Add(clearAll);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(invert);
            // Enablement is computed each time the menu opens. For example, with 3 sets all
            // checked, select all is disabled, while clear all and invert stay enabled.
            menu.Opening += delegate
            {
                bool hasItems = clbSets != null && clbSets.Items.Count > 0;
                selectAll.Enabled = hasItems && clbSets.CheckedItems.Count < clbSets.Items.Count;
                clearAll.Enabled = hasItems && clbSets.CheckedItems.Count > 0;
                invert.Enabled = hasItems;
            };
            return menu;
        }

        /// <summary>
        /// Checks or unchecks every set in the list and reports the outcome in the status line.
        /// </summary>
        private void SetAllRasatSetsChecked(bool isChecked)
        {
            if (clbSets == null) return;
            // Updates are batched between BeginUpdate and EndUpdate, and the finally block ensures
            // redrawing resumes even if setting a check throws.
            clbSets.BeginUpdate();
            try
            {
                for (int i = 0; i < clbSets.Items.Count; i++) clbSets.SetItemChecked(i, isChecked);
            }
            finally { clbSets.EndUpdate(); }
            lblStatus.Text = isChecked
                ? clbSets.Items.Count.ToString() + " Rasat Setinin tamamı seçildi."
                : "Rasat Seti seçimleri kaldırıldı.";
        }

        /// <summary>
        /// Flips each set's check mark. For example, with A checked and B, C unchecked, the result
        /// is B and C checked and the status reads 2.
        /// </summary>
        private void InvertRasatSetChecks()
        {
            if (clbSets == null) return;
            clbSets.BeginUpdate();
            try
            {
                for (int i = 0; i < clbSets.Items.Count; i++)
                    clbSets.SetItemChecked(i, !clbSets.GetItemChecked(i));
            }
            finally { clbSets.EndUpdate(); }
            lblStatus.Text = clbSets.CheckedItems.Count.ToString() + " Rasat Seti seçili.";
        }

        private void BuildControlTab()
        {
            // Check results are shown in two sub-tabs: general messages and one row per triangle
            // closure.
            tabValidationDetails = new TabControl();
            tabValidationDetails.Dock = DockStyle.Fill;

            tabGeneralValidation = new TabPage("Genel Kontroller");
            tabTriangleValidation = new TabPage("Üçgen Kapanmaları");

            dgvValidation = CreateGrid();
            dgvValidation.ReadOnly = true;
            dgvValidation.AllowUserToAddRows = false;
            dgvValidation.AllowUserToDeleteRows = false;
            dgvValidation.AutoGenerateColumns = false;
            // Columns are bound by property name to the validator's message objects, so renaming
            // those properties would leave these columns empty.
            dgvValidation.Columns.Add(new DataGridViewTextBoxColumn { Name = "Seviye", HeaderText = "Seviye", DataPropertyName = "Seviye", Width = 90 });
            dgvValidation.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kod", HeaderText = "Kod", DataPropertyName = "Kod", Width = 190 });
            dgvValidation.Columns.Add(new DataGridViewTextBoxColumn { Name = "Mesaj", HeaderText = "Açıklama", DataPropertyName = "Mesaj", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            dgvValidation.Columns.Add(new DataGridViewTextBoxColumn { Name = "IlgiliNokta", HeaderText = "Nokta", DataPropertyName = "IlgiliNokta", Width = 130 });
            tabGeneralValidation.Controls.Add(dgvValidation);

            var triangleFilterPanel = new Panel();
            triangleFilterPanel.Dock = DockStyle.Top;
            triangleFilterPanel.Height = 76;
            triangleFilterPanel.Padding = new Padding(8,4,8,4);
            var filterFlow = new FlowLayoutPanel();
            filterFlow.Dock = DockStyle.Top;
            filterFlow.Height = 36;
            filterFlow.WrapContents = false;
            filterFlow.AutoScroll = true;
            filterFlow.Controls.Add(CreateLabel("Açısal inceleme (σ):"));
            // Varsayılan kapanma kontrol sınırı inceleme 2.0σ, kırmızı uyarı 3.0σ'dir.
            nudTriangleAngularReviewSigma = CreateNumeric(2.0M,0.1M,20M,1);
            filterFlow.Controls.Add(nudTriangleAngularReviewSigma);
            filterFlow.Controls.Add(CreateLabel("Açısal tolerans dışı (σ):"));
            // The tolerance threshold must stay above the review threshold. TryCommitProject
            // rejects equal or lower values, so review 2.0 with tolerance 2.0 blocks every check.
            nudTriangleAngularToleranceSigma = CreateNumeric(3.0M,0.1M,20M,1);
            filterFlow.Controls.Add(nudTriangleAngularToleranceSigma);
            filterFlow.Controls.Add(CreateLabel("Mesafe inceleme (σ):"));
            nudTriangleDistanceReviewSigma = CreateNumeric(2.0M,0.1M,20M,1);
            filterFlow.Controls.Add(nudTriangleDistanceReviewSigma);
            filterFlow.Controls.Add(CreateLabel("Mesafe tolerans dışı (σ):"));
            nudTriangleDistanceToleranceSigma = CreateNumeric(3.0M,0.1M,20M,1);
            filterFlow.Controls.Add(nudTriangleDistanceToleranceSigma);
            // Placeholder text that ValidateNetwork replaces with counts and the thresholds in
            // use.
            lblTriangleSummary = new Label();
            lblTriangleSummary.Dock = DockStyle.Bottom;
            lblTriangleSummary.Height = 28;
            lblTriangleSummary.TextAlign = ContentAlignment.MiddleLeft;
            lblTriangleSummary.Text = "Her satır ayrı bir üçgeni gösterir. Kontrol henüz yapılmadı.";
            triangleFilterPanel.Controls.Add(lblTriangleSummary);
            triangleFilterPanel.Controls.Add(filterFlow);

            dgvTriangleClosures = CreateGrid();
            dgvTriangleClosures.ReadOnly = true;
            dgvTriangleClosures.AllowUserToAddRows = false;
            dgvTriangleClosures.AllowUserToDeleteRows = false;
            dgvTriangleClosures.AutoGenerateColumns = false;
            // The formatting handler colours only the status cell of each triangle row.
            dgvTriangleClosures.CellFormatting += dgvTriangleClosures_CellFormatting;
            // Header texts use a line break; the wrap setting in CreateGrid and its fixed header
            // height show them on two lines.
            AddTriangleColumn("Ucgen", "Üçgen", "Ucgen", 190, null);
            AddTriangleColumn("AciA_Gon", "A Açısı\n(g)", "AciA_Gon", 85, "0.0000");
            AddTriangleColumn("AciB_Gon", "B Açısı\n(g)", "AciB_Gon", 85, "0.0000");
            AddTriangleColumn("AciC_Gon", "C Açısı\n(g)", "AciC_Gon", 85, "0.0000");
            AddTriangleColumn("AciToplami_Gon", "Açı Toplamı\n(g)", "AciToplami_Gon", 100, "0.0000");
            AddTriangleColumn("AcisalKapanma_Cc", "Açısal\nKapanma (cc)", "AcisalKapanma_Cc", 105, "0.0");
            AddTriangleColumn("AcisalSinir_Cc", "Açısal\nTolerans (cc)", "AcisalSinir_Cc", 90, "0.0");
            AddTriangleColumn("AcisalStandartDeger", "Açısal\n|f|/σ", "AcisalStandartDeger", 80, "0.00");
            AddTriangleColumn("MesafeKapanma_Mm", "Mesafe\nKapanma (mm)", "MesafeKapanma_Mm", 115, "0.00");
            AddTriangleColumn("MesafeSinir_Mm", "Mesafe\nTolerans (mm)", "MesafeSinir_Mm", 95, "0.00");
            AddTriangleColumn("MesafeStandartDeger", "Mesafe\n|f|/σ", "MesafeStandartDeger", 80, "0.00");
            AddTriangleColumn("UcgenEsitsizligi", "Üçgen\nEşitsizliği", "UcgenEsitsizligi", 95, null);
            AddTriangleColumn("Durum", "Durum", "Durum", 130, null);
            // The description column takes whatever width is left after the fixed columns.
            var triangleMessageColumn = new DataGridViewTextBoxColumn { Name = "Aciklama", HeaderText = "Açıklama", DataPropertyName = "Aciklama", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill };
            dgvTriangleClosures.Columns.Add(triangleMessageColumn);
            tabTriangleValidation.Controls.Add(dgvTriangleClosures);
            // The grid is added before the threshold panel, so the panel docks to the top first
            // and the grid fills what remains.
            tabTriangleValidation.Controls.Add(triangleFilterPanel);

            tabValidationDetails.TabPages.Add(tabGeneralValidation);
            tabValidationDetails.TabPages.Add(tabTriangleValidation);
            tabControl.Controls.Add(tabValidationDetails);
        }

        /// <summary>
        /// Adds a bound text column to the triangle grid. A numeric format is applied only when one
        /// is given, so text columns pass null.
        /// </summary>
        private void AddTriangleColumn(string name, string header, string property, int width, string format)
        {
            var column = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, DataPropertyName = property, Width = width };
            if (!string.IsNullOrWhiteSpace(format)) column.DefaultCellStyle.Format = format;
            dgvTriangleClosures.Columns.Add(column);
        }

        private void BuildResultsTab()
        {
            // Summary text on top and three result grids below, one per result list.
            var split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.SplitterDistance = 150;

            txtSummary = new TextBox();
            txtSummary.Dock = DockStyle.Fill;
            txtSummary.Multiline = true;
            txtSummary.ReadOnly = true;
            txtSummary.ScrollBars = ScrollBars.Vertical;
            txtSummary.Font = new Font("Consolas", 9F);
            split.Panel1.Controls.Add(txtSummary);

            var resultTabs = new TabControl();
            resultTabs.Dock = DockStyle.Fill;
            var pointTab = new TabPage("Dengeli Koordinatlar");
            var observationTab = new TabPage("Ölçü Artıkları");
            var preCorrectionTab = new TabPage("Ön Düzeltmeler");

            dgvPointResults = CreateGrid();
            dgvPointResults.ReadOnly = true;
            dgvPointResults.AllowUserToAddRows = false;
            dgvPointResults.AllowUserToDeleteRows = false;
            // Columns are generated from the result type's public properties when the grid is
            // bound. ShowResult then renames, resizes and formats them by property name.
            dgvPointResults.AutoGenerateColumns = true;

            dgvObservationResults = CreateGrid();
            dgvObservationResults.ReadOnly = true;
            dgvObservationResults.AllowUserToAddRows = false;
            dgvObservationResults.AllowUserToDeleteRows = false;
            dgvObservationResults.AutoGenerateColumns = true;

            dgvPreCorrections = CreateGrid();
            dgvPreCorrections.ReadOnly = true;
            dgvPreCorrections.AllowUserToAddRows = false;
            dgvPreCorrections.AllowUserToDeleteRows = false;
            dgvPreCorrections.AutoGenerateColumns = true;

            // Lets the user exclude the selected observation from the results grid; this triggers
            // a full re-adjustment.
            var observationMenu = new ContextMenuStrip();
            var disableSelected = new ToolStripMenuItem("Seçili ölçüyü kullanım dışı bırak ve yeniden dengele");
            observationMenu.Items.Add(disableSelected);
            dgvObservationResults.ContextMenuStrip = observationMenu;
            disableSelected.Click += delegate { DisableSelectedObservation(); };

            pointTab.Controls.Add(dgvPointResults);
            observationTab.Controls.Add(dgvObservationResults);
            preCorrectionTab.Controls.Add(dgvPreCorrections);
            resultTabs.TabPages.Add(pointTab);
            resultTabs.TabPages.Add(observationTab);
            resultTabs.TabPages.Add(preCorrectionTab);
            split.Panel2.Controls.Add(resultTabs);
            tabResults.Controls.Add(split);
        }

        /// <summary>
        /// Sets up the editable point grid. Each DataPropertyName must match a property of the
        /// point type for the binding to read and write it.
        /// </summary>
        private void ConfigurePointGrid(DataGridView grid)
        {
            grid.AutoGenerateColumns = false;
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Aktif", HeaderText = "Aktif", DataPropertyName = "Aktif", Width = 55 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ad", HeaderText = "Nokta", DataPropertyName = "Ad", Width = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "X", HeaderText = "X /\nNorthing", DataPropertyName = "X", Width = 130, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.0000" } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Y", HeaderText = "Y /\nEasting", DataPropertyName = "Y", Width = 130, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.0000" } });
            var status = new DataGridViewComboBoxColumn();
            status.Name = "Durum";
            status.HeaderText = "Nokta\nDurumu";
            status.DataPropertyName = "Durum";
            // The status column lists the enum's values, so the cell value has the enum type of
            // the bound Durum property.
            status.DataSource = Enum.GetValues(typeof(AgNoktaDurumu));
            status.Width = 135;
            grid.Columns.Add(status);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SigmaXMetre", HeaderText = "σX\n(m)", DataPropertyName = "SigmaXMetre", Width = 90, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.0000" } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SigmaYMetre", HeaderText = "σY\n(m)", DataPropertyName = "SigmaYMetre", Width = 90, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.0000" } });
            // Marks points used for the partial datum in the partial minimum-trace mode.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "DatumNoktasi", HeaderText = "Kısmi\nDatum", DataPropertyName = "DatumNoktasi", Width = 90 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kaynak", HeaderText = "Kaynak", DataPropertyName = "Kaynak", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        }

        /// <summary>
        /// Sets up the editable observation grid. Clearing Aktif on a row keeps that observation
        /// out of checks and adjustment, as the group box caption tells the user.
        /// </summary>
        private void ConfigureObservationGrid(DataGridView grid)
        {
            grid.AutoGenerateColumns = false;
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Aktif", HeaderText = "Aktif", DataPropertyName = "Aktif", Width = 55 });
            var type = new DataGridViewComboBoxColumn();
            type.Name = "Tur";
            type.HeaderText = "Tür";
            type.DataPropertyName = "Tur";
            type.DataSource = Enum.GetValues(typeof(AgOlcuTuru));
            type.Width = 105;
            grid.Columns.Add(type);
            AddTextColumn(grid, "Durulan", "Durulan", "Durulan", 105);
            AddTextColumn(grid, "Bakilan", "Bakılan", "Bakilan", 105);
            AddTextColumn(grid, "GeriBakilan", "Geri\nBakılan", "GeriBakilan", 105);
            AddTextColumn(grid, "IleriBakilan", "İleri\nBakılan", "IleriBakilan", 105);
            // Values are shown with six decimals; the unit depends on the observation type.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Deger", HeaderText = "Ölçü\nDeğeri", DataPropertyName = "Deger", Width = 110, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.000000" } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "StandartSapma", HeaderText = "Standart\nSapma", DataPropertyName = "StandartSapma", Width = 110, DefaultCellStyle = new DataGridViewCellStyle { Format = "0.000000" } });
            AddTextColumn(grid, "Kaynak", "Kaynak", "Kaynak", 160);
            AddTextColumn(grid, "Not", "Not", "Not", 220);
        }

        /// <summary>
        /// Refills the set list from the database and picks the initial selection.
        /// </summary>
        private void LoadSets()
        {
            clbSets.Items.Clear();
            // A null set collection counts as empty. Null and inactive sets are skipped, and the
            // rest are sorted by display name, ignoring case under the current culture.
            var sets = (_database.Sets ?? new List<RasatSet>())
                .Where(x => x != null && x.IsActive)
                .OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            for (int i = 0; i < sets.Count; i++)
            {
                var item = new RasatSetItem(sets[i]);
                int index = clbSets.Items.Add(item);
                // Only the set whose id matches the constructor argument starts checked.
                bool isInitial = sets[i].Id == _initialSetId;
                clbSets.SetItemChecked(index, isInitial);
            }
            // Falls back to the first listed set when no set matched the initial id, so a transfer
            // can run without any clicking.
            if (clbSets.CheckedItems.Count == 0 && clbSets.Items.Count > 0) clbSets.SetItemChecked(0, true);
        }

        /// <summary>
        /// Opens the control-point editor. After a save, it either leaves the current network alone
        /// or rebuilds it from the sets at the user's choice.
        /// </summary>
        private void OpenControlPointTable()
        {
            // The editor returns true only when the user saved; otherwise nothing here changes.
            bool saved = RasatControlPointEditorForm.Goster(this, _database);
            if (!saved) return;

            if (_project == null)
            {
                lblStatus.Text = "Sabit-yaklaşık koordinatlar kaydedildi. Rasattan Ağı Oluştur ile ağa aktarabilirsiniz.";
            }
            else
            {
                DialogResult refreshResult = MessageBox.Show(
                    "Sabit-yaklaşık koordinatlar kaydedildi." + Environment.NewLine + Environment.NewLine +
                    "Değişiklikler mevcut ağ tablosuna uygulansın mı?" + Environment.NewLine +
                    "Evet seçilirse ağ Rasat verilerinden yeniden oluşturulur; ağ tablosunda elle yaptığınız geçici değişiklikler sıfırlanır.",
                    "Sabit-Yaklaşık Koordinatlar",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                // Yes rebuilds the project through the full transfer. Any unsaved grid edits to
                // points or observations are lost, as the question warns.
                if (refreshResult == DialogResult.Yes) TransferFromRasat();
                else lblStatus.Text = "Koordinat tablosu kaydedildi. Mevcut ağ henüz yenilenmedi.";
            }
        }

        /// <summary>
        /// Builds a new project from the checked sets and the accuracy controls, binds it to the
        /// data grids and discards any previous result. It then runs a silent pre-check.
        /// </summary>
        private void TransferFromRasat()
        {
            try
            {
                // The cast relies on every list item being a RasatSetItem, which is the only type
                // LoadSets adds.
                var selectedSetIds = clbSets.CheckedItems.Cast<RasatSetItem>().Select(x => x.Set.Id).ToList();
                if (selectedSetIds.Count == 0)
                {
                    MessageBox.Show("En az bir Rasat Seti seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var setting = new RasatAgAktarimAyarlari();
                // The control holds cc, the settings take grad; 1 grad is 10000 cc, so 3 cc
                // becomes 0.0003 grad.
                setting.DogrultuStandartSapmaGrad = Convert.ToDouble(nudDirectionSigmaCc.Value) / 10000.0;
                setting.MesafeSabitHataMm = Convert.ToDouble(nudDistanceConstantMm.Value);
                setting.MesafePpm = Convert.ToDouble(nudDistancePpm.Value);
                setting.YalnizUygunOzetleriKullan = chkOnlySuitable.Checked;
                // Any exception from building the project ends up in the catch below and leaves
                // the previous project and bindings unchanged.
                _project = _adapter.ProjeOlustur(_database, selectedSetIds, setting);
                // Remembered for the snapshot, so a later save records the settings this project
                // was built from rather than edited control values.
                _projectTransferSettings = setting;
                _project.Mod = SelectedMode();

                // New binding lists wrap the new project's lists, so the grids now edit this
                // project's objects.
                _pointBinding = new BindingList<AgNoktasi>(_project.Noktalar);
                _observationBinding = new BindingList<AgOlcusu>(_project.Olculer);
                dgvPoints.DataSource = _pointBinding;
                dgvObservations.DataSource = _observationBinding;
                // The previous result belongs to the old project. It is dropped, and every
                // result-dependent button and grid is cleared.
                _result = null;
                lblStatus.ForeColor = SystemColors.ControlText;
                btnSaveReport.Enabled = false;
                btnMathematicalModel.Enabled = false;
                btnAddAdjustedPoints.Enabled = false;
                btnAdjustedCoordinateTable.Enabled = false;
                btnDraw.Enabled = false;
                txtSummary.Clear();
                dgvPointResults.DataSource = null;
                dgvObservationResults.DataSource = null;
                dgvPreCorrections.DataSource = null;
                // Ağı oluştur işlemi veriyi aktarır ve ardından ön kontrolü sekme değiştirmeden
                // çalıştırır; sonuçlar Ön Kontrol sekmesindeki tablolara yazılır.
                lblStatus.Text = _project.Noktalar.Count.ToString() + " nokta, " + _project.Olculer.Count.ToString() + " ölçü aktarıldı.";
                ValidateNetwork(false);
                // Keeps the freshly bound data grids in view; the silent validation above does not
                // change tabs.
                tabMain.SelectedTab = tabData;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Rasat verisi ağa aktarılamadı." + Environment.NewLine + Environment.NewLine + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Fills in missing approximate coordinates through the service, refreshes the point grid
        /// and re-runs the pre-check. Messages are shown only when the user pressed the button.
        /// </summary>
        private void CompleteApproximateCoordinates(bool showMessage)
        {
            // Pending grid edits must reach the project first, so coordinates and statuses typed
            // by the user are seen by the service.
            if (!TryCommitProject()) return;
            try
            {
                // The service writes coordinates into the project's point objects without raising
                // change notifications.
                AgYaklasikKoordinatSonucu result = _approximateCoordinateService.Tamamla(_project);
                dgvPoints.Refresh();
                // Refreshing the grid and its currency manager makes the grid re-read the values
                // the service wrote into the bound objects.
                CurrencyManager manager = BindingContext[dgvPoints.DataSource] as CurrencyManager;
                if (manager != null) manager.Refresh();
                lblStatus.Text = result.HesaplananNoktaSayisi.ToString() + " yaklaşık koordinat üretildi; " +
                    result.CozulemeyenNoktalar.Count.ToString() + " nokta çözülemedi.";
                // New coordinates can change the checks, so validation runs again without
                // switching tabs.
                ValidateNetwork(false);
                if (showMessage)
                {
                    // The icon is a warning whenever at least one point could not be solved,
                    // otherwise information.
                    MessageBox.Show(string.Join(Environment.NewLine, result.Mesajlar.ToArray()),
                        "Yaklaşık Koordinatlar",
                        MessageBoxButtons.OK,
                        result.CozulemeyenNoktalar.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Yaklaşık koordinatlar üretilemedi." + Environment.NewLine + Environment.NewLine + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Commits grid edits, runs the validator and fills both check grids and the summary label.
        /// It returns true only when the check produced no blocking error.
        /// </summary>
        private bool ValidateNetwork(bool selectTab)
        {
            // A failed commit counts as a failed validation, so AdjustNetwork also stops when
            // thresholds are invalid or no project exists.
            if (!TryCommitProject()) return false;
            AgDogrulamaSonucu result = _validator.KontrolEt(_project);
            dgvValidation.DataSource = new BindingList<AgDogrulamaMesaji>(result.Mesajlar);
            // A null triangle list is shown as an empty grid, giving a count of 0.
            var triangleRows = result.UcgenKapanmalari ?? new List<AgUcgenKapanmaSonucu>();
            dgvTriangleClosures.DataSource = new BindingList<AgUcgenKapanmaSonucu>(triangleRows);
            int errors = result.Mesajlar.Count(x => x.Seviye == AgMesajSeviyesi.Hata);
            int warnings = result.Mesajlar.Count(x => x.Seviye == AgMesajSeviyesi.Uyari);
            // Triangle counts compare the status text case-insensitively with these exact strings,
            // which must match what the validator writes.
            int unsuitableTriangles = triangleRows.Count(x => string.Equals(x.Durum, "Uygun Değil", StringComparison.OrdinalIgnoreCase));
            int suspiciousTriangles = triangleRows.Count(x => string.Equals(x.Durum, "Şüpheli", StringComparison.OrdinalIgnoreCase));
            // Example: 12 triangles, 1 not suitable, 2 suspicious, default thresholds gives
            // "Toplam: 12 | Uygun Değil: 1 | Şüpheli: 2 | Açısal: 2.0σ / 3.0σ | Mesafe: 2.0σ /
            // 3.0σ".
            lblTriangleSummary.Text = "Her satır ayrı bir üçgendir. Toplam: " + triangleRows.Count.ToString() +
                "   |   Uygun Değil: " + unsuitableTriangles.ToString() + "   |   Şüpheli: " + suspiciousTriangles.ToString() +
                "   |   Açısal: " + nudTriangleAngularReviewSigma.Value.ToString("0.0") + "σ / " + nudTriangleAngularToleranceSigma.Value.ToString("0.0") + "σ" +
                "   |   Mesafe: " + nudTriangleDistanceReviewSigma.Value.ToString("0.0") + "σ / " + nudTriangleDistanceToleranceSigma.Value.ToString("0.0") + "σ";
            ApplyTriangleRowStyles();
            lblStatus.Text = errors.ToString() + " hata, " + warnings.ToString() + " uyarı, " + triangleRows.Count.ToString() + " üçgen kontrolü.";
            if (selectTab)
            {
                tabMain.SelectedTab = tabControl;
                if (tabValidationDetails != null)
                {
                    // Opens the triangle sub-tab when there is at least one triangle, otherwise
                    // the general message list.
                    tabValidationDetails.SelectedTab = triangleRows.Count > 0
                        ? tabTriangleValidation
                        : tabGeneralValidation;
                }
            }
            // Only the validator's error flag blocks; warnings and unsuitable triangles still
            // allow an adjustment.
            return !result.HataVar;
        }

        /// <summary>
        /// Invalidating the status column forces its cells to repaint, which runs the
        /// CellFormatting handler again with the new rows.
        /// </summary>
        private void ApplyTriangleRowStyles()
        {
            if (dgvTriangleClosures == null || !dgvTriangleClosures.Columns.Contains("Durum")) return;
            // Yalnız Durum hücresini hücre seviyesinde boyuyoruz.
            dgvTriangleClosures.InvalidateColumn(dgvTriangleClosures.Columns["Durum"].Index);
        }

        /// <summary>
        /// Colours the status cell of each triangle row according to its status text; all other
        /// cells keep the grid defaults.
        /// </summary>
        private void dgvTriangleClosures_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (dgvTriangleClosures == null || e.RowIndex < 0 || e.ColumnIndex < 0 || !dgvTriangleClosures.Columns.Contains("Durum")) return;
            if (e.ColumnIndex != dgvTriangleClosures.Columns["Durum"].Index) return;
            var row = dgvTriangleClosures.Rows[e.RowIndex].DataBoundItem as AgUcgenKapanmaSonucu;
            if (row == null) return;
            // The style is first reset to the grid defaults. A row whose status is not one of the
            // three handled texts then shows plainly, with centred text.
            DataGridViewCellStyle style = e.CellStyle;
            style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            style.Font = dgvTriangleClosures.Font;
            style.BackColor = dgvTriangleClosures.DefaultCellStyle.BackColor;
            style.ForeColor = dgvTriangleClosures.DefaultCellStyle.ForeColor;
            style.SelectionBackColor = dgvTriangleClosures.DefaultCellStyle.SelectionBackColor;
            style.SelectionForeColor = dgvTriangleClosures.DefaultCellStyle.SelectionForeColor;

            // Not-suitable triangles get a tinted background with bold dark-red text, including
            // while selected.
            if (string.Equals(row.Durum, "Uygun Değil", StringComparison.OrdinalIgnoreCase))
            {
                style.BackColor = Color.FromArgb(255, 218, 218);
                style.ForeColor = Color.DarkRed;
                style.SelectionBackColor = Color.FromArgb(245, 170, 170);
                style.SelectionForeColor = Color.DarkRed;
                style.Font = new Font(dgvTriangleClosures.Font, FontStyle.Bold);
            }
            else if (string.Equals(row.Durum, "Şüpheli", StringComparison.OrdinalIgnoreCase))
            {
                style.BackColor = Color.FromArgb(255, 224, 130);
                style.ForeColor = Color.FromArgb(130, 75, 0);
                style.SelectionBackColor = Color.FromArgb(242, 190, 82);
                style.SelectionForeColor = Color.FromArgb(95, 50, 0);
                style.Font = new Font(dgvTriangleClosures.Font, FontStyle.Bold);
            }
            else if (string.Equals(row.Durum, "Kısmi Kontrol", StringComparison.OrdinalIgnoreCase))
            {
                style.ForeColor = SystemColors.GrayText;
                style.SelectionForeColor = SystemColors.GrayText;
            }
            // Tells the grid the cell has been handled, so the grid applies no further formatting
            // of its own to the displayed value.
            e.FormattingApplied = true;
        }

        /// <summary>
        /// Validates, confirms a non-default scenario, runs the engine, then shows and caches the
        /// result. Each stage can stop the run, and a failed engine run reports the engine's error
        /// message.
        /// </summary>
        private void AdjustNetwork()
        {
            // Validation also commits pending grid edits and thresholds, so the engine always sees
            // what the grids show.
            if (!ValidateNetwork(false))
            {
                tabMain.SelectedTab = tabControl;
                MessageBox.Show("Ağda dengelemeyi engelleyen hatalar var. Ön Kontrol sekmesini inceleyin.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _project.Mod = SelectedMode();
            _project.HesapSenaryosu = SelectedCalculationScenario();
            // Scenarios other than the unchanged measurements apply pre-corrections, so the user
            // must confirm. Any answer other than Yes stops before the engine runs.
            if (_project.HesapSenaryosu != AgHesapSenaryosu.MevcutOlculerle)
            {
                DialogResult scenarioConfirmation = MessageBox.Show(
                    "Seçilen hesap senaryosu: " + _project.HesapSenaryosu.ToString() + Environment.NewLine + Environment.NewLine +
                    "Ön düzeltmeler yalnız proje kopyasında uygulanır; " +
                    "Rasat veritabanındaki ham açı, doğrultu ve mesafe değerleri değiştirilmez." + Environment.NewLine + Environment.NewLine +
                    "Hem açı hem kenar tolerans dışı olan üçgenlere otomatik müdahale edilmeyecektir." + Environment.NewLine + Environment.NewLine +
                    "Hesap başlatılsın mı?",
                    "Alternatif Hesap Senaryosu",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (scenarioConfirmation != DialogResult.Yes) return;
            }
            // The returned result replaces _result even when it failed; the failure branch reports
            // the engine's error message.
            _result = _engine.Dengele(_project);
            if (!_result.Basarili)
            {
                lblStatus.Text = "Dengeleme başarısız.";
                MessageBox.Show("Ağ dengelenemedi." + Environment.NewLine + Environment.NewLine + _result.HataMesaji,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            ShowResult();
            tabMain.SelectedTab = tabResults;
            btnSaveReport.Enabled = true;
            btnMathematicalModel.Enabled = true;
            btnAddAdjustedPoints.Enabled = true;
            btnAdjustedCoordinateTable.Enabled = true;
            btnDraw.Enabled = true;
            // Caching failures never undo the successful adjustment; they only change the suffix
            // of the status text.
            bool cacheSaved = TrySaveLastCalculation();
            // Only active observations flagged as suspicious are counted, the same rule the
            // summary text uses.
            int suspicious = _result.Olculer.Count(x => x.Aktif && x.Supheli);
            // Son hesap sonucu kaydedilemezse başarılı hesap yok sayılmaz ve
            // kullanıcı bu bilgiyi durum satırından açıkça görür.
            lblStatus.ForeColor = SystemColors.ControlText;
            lblStatus.Text = suspicious == 0 ? "Dengeleme tamamlandı. Şüpheli ölçü yok." : "Dengeleme tamamlandı. " + suspicious.ToString() + " şüpheli ölçü var.";
            lblStatus.Text += cacheSaved
                ? "  |  Son hesap DWG'ye kaydedildi."
                : "  |  Uyarı: Son hesap DWG'ye kaydedilemedi.";
        }

        /// <summary>
        /// Fills the summary text and the three result grids from _result, then adjusts columns and
        /// row styles.
        /// </summary>
        private void ShowResult()
        {
            txtSummary.Text = BuildSummaryText();
            dgvPointResults.DataSource = new BindingList<AgNoktaSonucu>(_result.Noktalar);
            dgvObservationResults.DataSource = new BindingList<AgOlcuSonucu>(_result.Olculer);
            // A null pre-correction list is bound as an empty one, so the grid and its headers
            // still exist.
            dgvPreCorrections.DataSource = new BindingList<AgOnDuzeltmeKaydi>(_result.OnDuzeltmeler ?? new List<AgOnDuzeltmeKaydi>());
            ConfigurePointResultHeaders();
            ConfigureObservationResultHeaders();
            ConfigurePreCorrectionHeaders();
            // The ellipse direction and the raw residual are hidden; the displayed residual column
            // is shown instead.
            if (dgvPointResults.Columns.Contains("ElipsYonRadyan")) dgvPointResults.Columns["ElipsYonRadyan"].Visible = false;
            if (dgvObservationResults.Columns.Contains("Artik")) dgvObservationResults.Columns["Artik"].Visible = false;
            // Row styles are applied once per binding. Inactive observations are greyed, and bold
            // marks only active suspicious ones, so grey takes precedence.
            foreach (DataGridViewRow row in dgvObservationResults.Rows)
            {
                AgOlcuSonucu item = row.DataBoundItem as AgOlcuSonucu;
                if (item == null) continue;
                if (!item.Aktif) row.DefaultCellStyle.ForeColor = SystemColors.GrayText;
                else if (item.Supheli) row.DefaultCellStyle.Font = new Font(dgvObservationResults.Font, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Builds the fixed-width summary shown in the results tab; it returns an empty string when
        /// there is no result.
        /// </summary>
        private string BuildSummaryText()
        {
            if (_result == null) return "";
            int suspicious = _result.Olculer.Count(x => x.Aktif && x.Supheli);
            int lowRedundancy = _result.Olculer.Count(x => x.Aktif && x.DusukRedundanz);
            // Directions and horizontal angles count as angle pre-corrections and horizontal
            // distances as distance ones. Corrections of any other type appear in neither count.
            int angleCorrections = (_result.OnDuzeltmeler ?? new List<AgOnDuzeltmeKaydi>()).Count(x => x.OlcuTuru == AgOlcuTuru.Dogrultu || x.OlcuTuru == AgOlcuTuru.YatayAci);
            int distanceCorrections = (_result.OnDuzeltmeler ?? new List<AgOnDuzeltmeKaydi>()).Count(x => x.OlcuTuru == AgOlcuTuru.YatayMesafe);
            string summary = "Hesap senaryosu : " + _result.HesapSenaryosu.ToString() + Environment.NewLine +
                "Uygulanan çözüm : " + _result.UygulananMod.ToString() + Environment.NewLine +
                "Ön düzeltme     : " + angleCorrections.ToString() + " açı/doğrultu, " + distanceCorrections.ToString() + " mesafe" + Environment.NewLine +
                "Düzeltilen üçgen: " + _result.AcisiDuzeltilenUcgenSayisi.ToString() + " açı, " + _result.KenariDuzeltilenUcgenSayisi.ToString() + " kenar" + Environment.NewLine +
                "Çift uyuşmazlık : " + _result.CiftUyusmazlikNedeniyleAtlananUcgenSayisi.ToString() + " üçgen — otomatik müdahale edilmedi" + Environment.NewLine +
                "Global test     : " + (_result.GlobalTest.Gecti ? "GEÇTİ" : "KALDI") + Environment.NewLine +
                "Serbestlik d.   : " + _result.SerbestlikDerecesi.ToString() + Environment.NewLine +
                "Birim ağr. s0   : " + _result.BirimAgirlikliStandartSapma.ToString("0.000000") + Environment.NewLine +
                "İterasyon       : " + _result.IterasyonSayisi.ToString() + Environment.NewLine +
                "Şüpheli ölçü    : " + suspicious.ToString() + Environment.NewLine +
                "Düşük redundanz : " + lowRedundancy.ToString();
            // The free-network pre-check lines are added only when that pre-check exists and
            // succeeded.
            if (_result.SerbestOnKontrolSonucu != null && _result.SerbestOnKontrolSonucu.Basarili)
            {
                summary += Environment.NewLine + Environment.NewLine +
                    "Serbest ön kontrol s0     : " + _result.SerbestOnKontrolSonucu.BirimAgirlikliStandartSapma.ToString("0.000000") + Environment.NewLine +
                    "Serbest ön kontrol global : " + (_result.SerbestOnKontrolSonucu.GlobalTest.Gecti ? "GEÇTİ" : "KALDI");
            }
            return summary;
        }

        /// <summary>
        /// Writes the text report for the current successful result to a file the user picks;
        /// cancelling the dialog does nothing.
        /// </summary>
        private void SaveReport()
        {
            if (_project == null || _result == null || !_result.Basarili) return;
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "Metin raporu (*.txt)|*.txt";
                dialog.DefaultExt = "txt";
                dialog.AddExtension = true;
                // The project name is made file-name safe, so "Ağ/1" becomes "Ağ/1" with the slash
                // replaced: "Ağ_1_Ag_Dengeleme.txt".
                dialog.FileName = SafeFileName(_project.Ad) + "_Ag_Dengeleme.txt";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    _reportBuilder.DosyayaYaz(dialog.FileName, _project, _result);
                    MessageBox.Show("Rapor kaydedildi." + Environment.NewLine + dialog.FileName, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Rapor kaydedilemedi." + Environment.NewLine + Environment.NewLine + ex.Message,
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Exports the mathematical model and matrices as an XML workbook, then offers to open it.
        /// </summary>
        private void SaveMathematicalModel()
        {
            if (_project == null || _result == null || !_result.Basarili) return;
            // A result without named unknowns has no model to export, so the user is asked to
            // adjust again.
            if (_result.MatematikselModel == null || _result.MatematikselModel.BilinmeyenAdlari == null || _result.MatematikselModel.BilinmeyenAdlari.Count == 0)
            {
                MessageBox.Show("Matematiksel model verileri bulunamadı. Ağı güncel hesap motoruyla yeniden dengeleyin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "Excel 2003 XML çalışma kitabı (*.xml)|*.xml";
                dialog.DefaultExt = "xml";
                dialog.AddExtension = true;
                dialog.FileName = SafeFileName(_project.Ad) + "_Matematiksel_Model.xml";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    _mathematicalModelReportBuilder.DosyayaYaz(dialog.FileName, _project, _result);
                    DialogResult open = MessageBox.Show(
                        "Matematiksel model ve matrisler Excel uyumlu olarak kaydedildi." + Environment.NewLine +
                        Environment.NewLine + dialog.FileName + Environment.NewLine + Environment.NewLine +
                        "Dosya şimdi açılsın mı?",
                        Text,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);
                    if (open == DialogResult.Yes)
                    {
                        // Opens the file with its associated application. A failure to open is
                        // ignored because the file has already been saved.
                        try { System.Diagnostics.Process.Start(dialog.FileName); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Matematiksel model dışarı aktarılamadı." + Environment.NewLine + Environment.NewLine + ex.Message,
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Sends the adjusted coordinates as point inputs to the drawing service, reports the
        /// service's counts, then offers to store the points as control points.
        /// </summary>
        private void AddAdjustedPointsToDrawing()
        {
            if (_project == null || _result == null || !_result.Basarili) return;
            try
            {
                // Project points indexed by trimmed name, ignoring case; when names repeat, the
                // first point wins. It supplies elevations here and again when saving as control
                // points.
                Dictionary<string, AgNoktasi> sourceByName = (_project.Noktalar ?? new List<AgNoktasi>())
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Ad))
                    .GroupBy(x => x.Ad.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
                var points = new List<RasatCogoPointInput>();
                foreach (AgNoktaSonucu point in _result.Noktalar)
                {
                    if (point == null || string.IsNullOrWhiteSpace(point.Ad)) continue;
                    AgNoktasi sourcePoint;
                    // The adjustment is planar, so the elevation comes from the project point with
                    // the same name, or 0.0 when none is found.
                    double elevation = sourceByName.TryGetValue(point.Ad.Trim(), out sourcePoint) ? sourcePoint.Z : 0.0;
                    points.Add(new RasatCogoPointInput
                    {
                        Name = point.Ad.Trim(),
                        RawDescription = point.Ad.Trim() + " (adjusted)",
                        X = point.DengeliX,
                        Y = point.DengeliY,
                        Z = elevation,
                        LabelKind = RasatCogoLabelKind.Adjusted
                    });
                }
                // Existing drawing points are updated with new coordinates, and a coordinate
                // difference within 0.001 m counts as the same position.
                var options = new RasatCogoPointAddOptions { UpdateExistingCoordinates = true, CoordinateToleranceMetre = 0.001 };
                RasatCogoPointAddResult report = new RasatCogoPointService().AddOrUpdate(points, options);
                var lines = new List<string>();
                lines.Add("Yeni ve tekil olarak eklenen: " + report.AddedCount.ToString());
                lines.Add("Mevcut olup yeni hesaba göre güncellenen: " + report.UpdatedCount.ToString());
                lines.Add("Aynı koordinatta bulunduğu için yeniden eklenmeyen: " + report.ExistingCount.ToString());
                lines.Add("Ekleme listesindeki mükerrer kayıt: " + report.DuplicateInputCount.ToString());
                lines.Add("Çizimde önceden var olan ilave mükerrer COGO: " + report.ExistingDuplicateEntityCount.ToString());
                lines.Add("Koordinat/açıklama çakışması: " + report.ConflictCount.ToString());
                lines.Add("Geçersiz kayıt: " + report.InvalidCount.ToString());
                lines.Add("");
                lines.Add("Yeni nokta yalnız Raw Description çizimde yoksa eklenir.");
                lines.Add("Raw Description biçimi: NoktaAdı (adjusted)");
                lines.Add("Etiket bağlantısı: COGO Top Center → Yazı Bottom Center");
                lines.Add("Adjusted etiket yüksekliği: 1.00");
                lines.Add("Etiket stili: 1E1_Nokta_Adı_Adjusted");
                lines.Add("Etiket layer'ı: 1E1_AG_NOKTA_ADI");
                // Each list of names is shown deduplicated ignoring case and cut to its first 20
                // entries, so the message box stays readable.
                if (report.DuplicateInputDescriptions.Count > 0)
                {
                    lines.Add("");
                    lines.Add("Ekleme listesindeki mükerrer açıklamalar:");
                    lines.Add(string.Join(", ", report.DuplicateInputDescriptions.Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToArray()));
                }
                if (report.ExistingDuplicateDescriptions.Count > 0)
                {
                    lines.Add("");
                    lines.Add("Çizimde birden fazla COGO olarak bulunan açıklamalar:");
                    lines.Add(string.Join(", ", report.ExistingDuplicateDescriptions.Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToArray()));
                }
                if (report.ConflictDescriptions.Count > 0)
                {
                    lines.Add("");
                    lines.Add("Çakışan açıklamalar:");
                    lines.Add(string.Join(", ", report.ConflictDescriptions.Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToArray()));
                }

                // The icon turns to a warning when any conflict, duplicate or invalid record was
                // reported.
                MessageBox.Show(
                    string.Join(Environment.NewLine, lines.ToArray()),
                    "Dengeli Noktaları Çizime Ekle",
                    MessageBoxButtons.OK,
                    report.ConflictCount > 0 || report.DuplicateInputCount > 0 || report.ExistingDuplicateEntityCount > 0 || report.InvalidCount > 0
                        ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

                // Çizime eklenen dengelenmiş noktaların koordinatları istendiğinde
                // doğrudan Rasat / Sabit-Yaklaşık Noktalar tablosuna da aynı isim ve koordinatlarla
                // aktarılır.
                AskToSaveAdjustedPointsAsControls(sourceByName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Dengeli noktalar çizime eklenemedi." + Environment.NewLine + Environment.NewLine + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks whether adjusted coordinates should become control points. Only a Yes answer saves,
        /// and a save failure is reported without affecting the drawing step.
        /// </summary>
        private void AskToSaveAdjustedPointsAsControls(IDictionary<string, AgNoktasi> sourceByName)
        {
            // Nothing is asked unless a successful result with at least one point exists.
            if (_result == null || !_result.Basarili || _result.Noktalar == null || _result.Noktalar.Count == 0) return;
            DialogResult answer = MessageBox.Show(
                "Üretilen dengelenmiş koordinatlar Rasat bölümündeki Sabit-Yaklaşık Noktalar tablosuna SABİT NOKTA olarak eklensin/güncellensin mi?" + Environment.NewLine + Environment.NewLine +
                "• Aynı isimli mevcut Sabit veya Yaklaşık kayıtların koordinatları dengelenmiş değerlerle güncellenecek." + Environment.NewLine +
                "• Nokta türü Sabit Nokta yapılacak." + Environment.NewLine +
                "• Bu işlem mevcut dengeleme sonucunu değiştirmez; Rasattan Ağı Oluştur işlemi tekrarlandığında yeni sabit koordinatlar kullanılacaktır.",
                "Dengelenmiş Noktaları Sabit Noktalara Aktar",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            try
            {
                SaveAdjustedPointsAsControls(sourceByName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Dengelenmiş noktalar sabit nokta listesine kaydedilemedi." + Environment.NewLine + Environment.NewLine + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Inserts or updates one control point per named result point, marks each as an active
        /// control point and saves the database. It then reports the added, updated, unchanged and
        /// duplicate counts.
        /// </summary>
        private void SaveAdjustedPointsAsControls(IDictionary<string, AgNoktasi> sourceByName)
        {
            // A missing list is created first, so the loop below can add new entries.
            if (_database.ControlPoints == null) _database.ControlPoints = new List<RasatControlPoint>();
            List<RasatControlPoint> controls = _database.ControlPoints;
            // Existing entries indexed by trimmed name, ignoring case; when names repeat, only the
            // first entry of each group is matched and updated.
            var byName = controls
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
            // New ids continue after the highest existing id. With ids 3 and 7 the next is 8; for
            // an empty list DefaultIfEmpty yields null, counted as 0, so the first id is 1.
            int next = controls.DefaultIfEmpty().Max(x => x == null ? 0 : x.Id) + 1;
            int added = 0;
            int updated = 0;
            int unchanged = 0;
            // Counts name groups that already repeat. With "A", "a " and "B", the trimmed,
            // case-insensitive group A has two members, giving 1.
            int duplicateBefore = controls.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Count(x => x.Count() > 1);
            // One timestamp is used for all entries created or updated in this run.
            DateTime now = DateTime.Now;

            foreach (AgNoktaSonucu resultPoint in (_result.Noktalar ?? new List<AgNoktaSonucu>()))
            {
                if (resultPoint == null || string.IsNullOrWhiteSpace(resultPoint.Ad)) continue;
                string name = resultPoint.Ad.Trim();
                AgNoktasi sourcePoint;
                double elevation = sourceByName != null && sourceByName.TryGetValue(name, out sourcePoint) ? sourcePoint.Z : 0.0;
                RasatControlPoint target;
                bool existed = byName.TryGetValue(name, out target);
                if (!existed)
                {
                    target = new RasatControlPoint();
                    target.Id = next++;
                    target.Name = name;
                    target.CreatedAt = now;
                    controls.Add(target);
                    // Registering the new entry means a name repeated in the result updates this
                    // entry instead of creating a second one.
                    byName[name] = target;
                    added++;
                }
                else
                {
                    // An entry counts as unchanged only when X, Y and Z agree within 1e-9 and it
                    // is already an active control point; any other difference counts as updated.
                    bool unchangedValues = Math.Abs(target.X - resultPoint.DengeliX) <= 1e-9 &&
                        Math.Abs(target.Y - resultPoint.DengeliY) <= 1e-9 &&
                        Math.Abs(target.Z - elevation) <= 1e-9 &&
                        target.PointKind == RasatCoordinatePointKind.Control &&
                        target.IsActive;
                    if (unchangedValues) unchanged++; else updated++;
                }
                // Values are written for both new and existing entries; the counts above only
                // decide which total is shown.
                target.Name = name;
                target.X = resultPoint.DengeliX;
                target.Y = resultPoint.DengeliY;
                target.Z = elevation;
                target.PointKind = RasatCoordinatePointKind.Control;
                target.IsActive = true;
                // A creation time is filled only when it is missing, so existing entries keep
                // their original value.
                if (target.CreatedAt == DateTime.MinValue) target.CreatedAt = now;
                target.UpdatedAt = now;
            }

            // The whole database is saved through a repository built from the current storage
            // settings.
            IRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
            repository.Save(_database);
            MessageBox.Show(
                "Dengelenmiş koordinatlar Sabit-Yaklaşık Noktalar tablosuna kaydedildi." + Environment.NewLine + Environment.NewLine +
                "Yeni Sabit Nokta: " + added.ToString() + Environment.NewLine +
                "Güncellenen: " + updated.ToString() + Environment.NewLine +
                "Zaten aynı olan: " + unchanged.ToString() + Environment.NewLine +
                "Listede önceden mükerrer isim grubu: " + duplicateBefore.ToString() + Environment.NewLine + Environment.NewLine +
                "Mevcut ağ sonucu değiştirilmedi. Bu koordinatları sabit olarak kullanmak için Rasattan Ağı Oluştur işlemini yeniden çalıştırın.",
                "Dengelenmiş Noktaları Sabit Noktalara Aktar",
                MessageBoxButtons.OK,
                duplicateBefore > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Draws the table of adjusted coordinates, telling the user to adjust first when no
        /// successful result exists.
        /// </summary>
        private void DrawAdjustedCoordinateTable()
        {
            if (_project == null || _result == null || !_result.Basarili)
            {
                MessageBox.Show("Önce ağı başarıyla dengeleyin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                AgDengeliKoordinatTabloServisi tableService = new AgDengeliKoordinatTabloServisi();
                // The status line changes only when the table service reports success.
                bool success = tableService.Ciz(_project, _result);
                if (success)
                {
                    lblStatus.Text = _result.Noktalar.Count.ToString() + " noktalı dengelenmiş koordinat tablosu çizime eklendi.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Dengelenmiş koordinat tablosu çizime eklenemedi." + Environment.NewLine + Environment.NewLine + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for drawing options and sends the successful result to the drawing service.
        /// </summary>
        private void DrawResult()
        {
            if (_result == null || !_result.Basarili) return;
            try
            {
                // A null options object means the options dialog was cancelled, so nothing is
                // drawn.
                AgDengelemeCizimSecenekleri options = AgDengelemeCizimSecenekleriFormu.Goster(this);
                if (options == null) return;
                var service = new AgDengelemeCizimServisi();
                service.Ciz(_result, options);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Dengeleme sonucu çizime aktarılamadı." + Environment.NewLine + Environment.NewLine + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deactivates the project observation behind the selected result row and immediately
        /// adjusts again.
        /// </summary>
        private void DisableSelectedObservation()
        {
            if (_project == null || dgvObservationResults.CurrentRow == null) return;
            AgOlcuSonucu selected = dgvObservationResults.CurrentRow.DataBoundItem as AgOlcuSonucu;
            if (selected == null || string.IsNullOrWhiteSpace(selected.Id)) return;
            // Result rows are matched to project observations by id, ignoring case.
            AgOlcusu original = _project.Olculer.FirstOrDefault(x => x != null && string.Equals(x.Id, selected.Id, StringComparison.OrdinalIgnoreCase));
            // A result row with no matching project observation cannot be switched off here, as
            // the message explains.
            if (original == null)
            {
                MessageBox.Show("Bu satır ağırlıklı koordinat gözlemidir; ölçü tablosundan kapatılamaz.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The flag is set on the project's own object, which is also bound to the observation
            // grid.
            original.Aktif = false;
            dgvObservations.Refresh();
            tabMain.SelectedTab = tabData;
            // The re-adjustment validates again, so removing this observation can also make the
            // network fail validation.
            AdjustNetwork();
        }

        private void ConfigurePointResultHeaders()
        {
            SetGridColumn(dgvPointResults, "Ad", "Nokta", 110, null);
            SetGridColumn(dgvPointResults, "IlkX", "İlk X\nNorthing", 125, "0.0000");
            SetGridColumn(dgvPointResults, "IlkY", "İlk Y\nEasting", 125, "0.0000");
            SetGridColumn(dgvPointResults, "DengeliX", "Dengeli X\nNorthing", 130, "0.0000");
            SetGridColumn(dgvPointResults, "DengeliY", "Dengeli Y\nEasting", 130, "0.0000");
            SetGridColumn(dgvPointResults, "DuzeltmeX", "dX\n(m)", 90, "0.000000");
            SetGridColumn(dgvPointResults, "DuzeltmeY", "dY\n(m)", 90, "0.000000");
            SetGridColumn(dgvPointResults, "SigmaX", "σX\n(m)", 90, "0.000000");
            SetGridColumn(dgvPointResults, "SigmaY", "σY\n(m)", 90, "0.000000");
            // Covariance uses scientific notation because its square-metre values are far smaller
            // than the coordinate corrections.
            SetGridColumn(dgvPointResults, "KovaryansXY", "Cov(X,Y)\n(m²)", 105, "0.000000E+00");
            SetGridColumn(dgvPointResults, "ElipsBuyukYariEksen", "Elips a\n(m)", 90, "0.000000");
            SetGridColumn(dgvPointResults, "ElipsKucukYariEksen", "Elips b\n(m)", 90, "0.000000");
            SetGridColumn(dgvPointResults, "Durum", "Nokta\nDurumu", 105, null);
        }

        private void ConfigureObservationResultHeaders()
        {
            SetGridColumn(dgvObservationResults, "Tur", "Ölçü\nTürü", 95, null);
            SetGridColumn(dgvObservationResults, "Durulan", "Durulan\nNokta", 105, null);
            SetGridColumn(dgvObservationResults, "Bakilan", "Bakılan\nNokta", 105, null);
            SetGridColumn(dgvObservationResults, "GeriBakilan", "Geri\nBakılan", 105, null);
            SetGridColumn(dgvObservationResults, "IleriBakilan", "İleri\nBakılan", 105, null);
            SetGridColumn(dgvObservationResults, "OlculenDeger", "Ölçülen\nDeğer", 110, "0.000000");
            SetGridColumn(dgvObservationResults, "HesaplananDeger", "Hesaplanan\nDeğer", 115, "0.000000");
            SetGridColumn(dgvObservationResults, "DengeliDeger", "Dengeli\nDeğer", 110, "0.000000");
            SetGridColumn(dgvObservationResults, "ArtikGosterimDegeri", "Artık\nDeğeri", 100, "0.000000");
            SetGridColumn(dgvObservationResults, "StandartlastirilmisArtik", "Std.\nArtık", 85, "0.000");
            SetGridColumn(dgvObservationResults, "Redundanz", "Kısmi\nRedundanz", 95, "0.000");
            SetGridColumn(dgvObservationResults, "MinimumBelirlenebilirHata", "Min. Belir.\nHata", 105, "0.000000");
            SetGridColumn(dgvObservationResults, "DusukRedundanz", "Düşük\nRedundanz", 90, null);
        }

        /// <summary>
        /// Adjusts one column by name. A missing column is skipped without error, so a renamed
        /// result property simply keeps its default header and width.
        /// </summary>
        private static void SetGridColumn(DataGridView grid, string columnName, string headerText, int width, string format)
        {
            if (grid == null || !grid.Columns.Contains(columnName)) return;
            DataGridViewColumn column = grid.Columns[columnName];
            column.HeaderText = headerText;
            column.Width = width;
            if (!string.IsNullOrWhiteSpace(format)) column.DefaultCellStyle.Format = format;
        }

        /// <summary>
        /// Renames the pre-correction columns and hides the observation id column.
        /// </summary>
        private void ConfigurePreCorrectionHeaders()
        {
            SetGridColumn(dgvPreCorrections, "Ucgenler", "İlgili\nÜçgenler", 210, null);
            SetGridColumn(dgvPreCorrections, "OlcuTuru", "Ölçü\nTürü", 105, null);
            SetGridColumn(dgvPreCorrections, "Durulan", "Durulan", 100, null);
            SetGridColumn(dgvPreCorrections, "Bakilan", "Bakılan", 100, null);
            SetGridColumn(dgvPreCorrections, "GeriBakilan", "Geri\nBakılan", 100, null);
            SetGridColumn(dgvPreCorrections, "IleriBakilan", "İleri\nBakılan", 100, null);
            SetGridColumn(dgvPreCorrections, "HamDeger", "Ham\nDeğer", 115, "0.000000");
            SetGridColumn(dgvPreCorrections, "SenaryoDegeri", "Senaryo\nDeğeri", 115, "0.000000");
            SetGridColumn(dgvPreCorrections, "Duzeltme", "Ön\nDüzeltme", 105, "0.000000");
            SetGridColumn(dgvPreCorrections, "StandartSapma", "Standart\nSapma", 100, "0.000000");
            SetGridColumn(dgvPreCorrections, "DuzeltmeSigma", "|d|/σ", 80, "0.00");
            SetGridColumn(dgvPreCorrections, "Birim", "Birim", 70, null);
            SetGridColumn(dgvPreCorrections, "Gerekce", "Gerekçe", 360, null);
            if (dgvPreCorrections.Columns.Contains("OlcuId")) dgvPreCorrections.Columns["OlcuId"].Visible = false;
        }

        /// <summary>
        /// Pushes pending grid edits, the mode, the scenario and the triangle thresholds into the
        /// project. It returns false with a message when there is no project, a threshold pair is
        /// inconsistent or a value cannot be committed.
        /// </summary>
        private bool TryCommitProject()
        {
            if (_project == null)
            {
                MessageBox.Show("Önce Rasattan Ağı Oluştur butonuna basın.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            try
            {
                // Ending the cell edit writes a value still being typed into the bound object;
                // without it, the last edited cell would be ignored.
                dgvPoints.EndEdit();
                dgvObservations.EndEdit();
                // Ending the current edit on each currency manager commits the row-level edit of
                // the bound item as well.
                CurrencyManager pointManager = BindingContext[dgvPoints.DataSource] as CurrencyManager;
                CurrencyManager observationManager = BindingContext[dgvObservations.DataSource] as CurrencyManager;
                if (pointManager != null) pointManager.EndCurrentEdit();
                if (observationManager != null) observationManager.EndCurrentEdit();
                _project.Mod = SelectedMode();
                _project.HesapSenaryosu = SelectedCalculationScenario();
                // Settings are created on demand, so a project built without them can still
                // receive the thresholds.
                if (_project.Ayarlar == null) _project.Ayarlar = new AgDengelemeAyarlari();
                double angularReview = Convert.ToDouble(nudTriangleAngularReviewSigma.Value);
                double angularTolerance = Convert.ToDouble(nudTriangleAngularToleranceSigma.Value);
                double distanceReview = Convert.ToDouble(nudTriangleDistanceReviewSigma.Value);
                double distanceTolerance = Convert.ToDouble(nudTriangleDistanceToleranceSigma.Value);
                // Thresholds must rise strictly from review to tolerance. For example, review 2.5
                // with tolerance 2.5 fails, while 2.0 with 3.0 passes.
                if (angularTolerance <= angularReview)
                {
                    MessageBox.Show("Açısal tolerans dışı eşiği, açısal inceleme eşiğinden büyük olmalıdır.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    tabMain.SelectedTab = tabControl;
                    tabValidationDetails.SelectedTab = tabTriangleValidation;
                    nudTriangleAngularToleranceSigma.Focus();
                    return false;
                }
                if (distanceTolerance <= distanceReview)
                {
                    MessageBox.Show("Mesafe tolerans dışı eşiği, mesafe inceleme eşiğinden büyük olmalıdır.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    tabMain.SelectedTab = tabControl;
                    tabValidationDetails.SelectedTab = tabTriangleValidation;
                    nudTriangleDistanceToleranceSigma.Focus();
                    return false;
                }
                // Reached only when both pairs are valid; the validator and engine read these
                // values from the project settings.
                _project.Ayarlar.UcgenAcisalIncelemeSigma = angularReview;
                _project.Ayarlar.UcgenAcisalToleransSigma = angularTolerance;
                _project.Ayarlar.UcgenMesafeIncelemeSigma = distanceReview;
                _project.Ayarlar.UcgenMesafeToleransSigma = distanceTolerance;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Tablodaki bir değer okunamadı." + Environment.NewLine + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Stores the current successful project and result, with the controls and a source
        /// fingerprint, as the last calculation. It returns false instead of throwing on any
        /// failure.
        /// </summary>
        private bool TrySaveLastCalculation()
        {
            if (_project == null || _result == null || !_result.Basarili) return false;
            try
            {
                // The set ids come from the project's observations when available, so the snapshot
                // records the sets that were actually transferred.
                List<int> selectedIds = GetProjectSourceSetIds();
                // Transfer settings recorded when the project was built take priority over the
                // live controls.
                RasatAgAktarimAyarlari transferSettings = _projectTransferSettings ?? GetCurrentTransferSettings();
                var snapshot = new AgDengelemeSonHesapSnapshot();
                snapshot.SchemaVersion = 1;
                snapshot.SavedAt = DateTime.Now;
                snapshot.SelectedSetIds = selectedIds;
                // Grad back to cc: 0.0003 × 10000 = 3, the value the direction control originally
                // held.
                snapshot.DirectionSigmaCc = transferSettings.DogrultuStandartSapmaGrad * 10000.0;
                snapshot.DistanceConstantMm = transferSettings.MesafeSabitHataMm;
                snapshot.DistancePpm = transferSettings.MesafePpm;
                snapshot.OnlySuitable = transferSettings.YalnizUygunOzetleriKullan;
                snapshot.Mode = SelectedMode();
                snapshot.CalculationScenario = SelectedCalculationScenario();
                snapshot.TriangleAngularReviewSigma = Convert.ToDouble(nudTriangleAngularReviewSigma.Value);
                snapshot.TriangleAngularToleranceSigma = Convert.ToDouble(nudTriangleAngularToleranceSigma.Value);
                snapshot.TriangleDistanceReviewSigma = Convert.ToDouble(nudTriangleDistanceReviewSigma.Value);
                snapshot.TriangleDistanceToleranceSigma = Convert.ToDouble(nudTriangleDistanceToleranceSigma.Value);
                // The snapshot receives the object that Kopyala returns, not the live project
                // reference.
                snapshot.Project = _project.Kopyala();
                snapshot.Result = AgDengelemeSonucuSnapshot.FromResult(_result, true);
                // Rebuilds a project from the current database with the same sets and settings and
                // stores its hash, so a later load can detect source changes.
                snapshot.SourceFingerprint = ComputeCurrentSourceFingerprint(selectedIds, transferSettings);
                AgDengelemeSonHesapStore.Save(snapshot);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Restores the stored last calculation into the controls, grids and result tabs without
        /// running the adjustment. Messages appear only when the user asked, not during the
        /// automatic load.
        /// </summary>
        private void LoadLastCalculation(bool showMessageWhenMissing)
        {
            AgDengelemeSonHesapSnapshot snapshot = null;
            // A load that throws is treated the same as a missing snapshot.
            try { snapshot = AgDengelemeSonHesapStore.Load(); }
            catch { snapshot = null; }

            if (snapshot == null || snapshot.Project == null || snapshot.Result == null)
            {
                if (showMessageWhenMissing)
                {
                    MessageBox.Show("Bu DWG içinde kaydedilmiş başarılı bir ağ dengeleme hesabı bulunamadı.",
                        "Son Hesap", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            // A snapshot that converts to no result or to a failed result is rejected, and the
            // current form state is left untouched.
            AgDengelemeSonucu result = snapshot.Result.ToResult();
            if (result == null || !result.Basarili)
            {
                if (showMessageWhenMissing)
                {
                    MessageBox.Show("Kaydedilmiş son hesap okunabildi ancak geçerli bir başarılı dengeleme sonucu içermiyor.",
                        "Son Hesap", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            try
            {
                // Controls are set first so the later validation and any following transfer use
                // the stored values.
                RestoreCheckedSets(snapshot.SelectedSetIds);
                SelectMode(snapshot.Mode);
                SelectCalculationScenario(snapshot.CalculationScenario);
                SetNumericValueSafe(nudDirectionSigmaCc, snapshot.DirectionSigmaCc);
                SetNumericValueSafe(nudDistanceConstantMm, snapshot.DistanceConstantMm);
                SetNumericValueSafe(nudDistancePpm, snapshot.DistancePpm);
                chkOnlySuitable.Checked = snapshot.OnlySuitable;
                SetNumericValueSafe(nudTriangleAngularReviewSigma, snapshot.TriangleAngularReviewSigma);
                SetNumericValueSafe(nudTriangleAngularToleranceSigma, snapshot.TriangleAngularToleranceSigma);
                SetNumericValueSafe(nudTriangleDistanceReviewSigma, snapshot.TriangleDistanceReviewSigma);
                SetNumericValueSafe(nudTriangleDistanceToleranceSigma, snapshot.TriangleDistanceToleranceSigma);

                // Son hesap geri yüklenirken yeniden dengeleme çalıştırılmaz. Kaydedilmiş proje ve
                // sonuç aynen gösterilir, böylece önceki ağırlıklar ve hesap sonucu değişmez.
                _project = snapshot.Project;
                // The stored settings become the project's transfer settings, so saving again
                // records the same values.
                _projectTransferSettings = SnapshotTransferSettings(snapshot);
                _result = result;
                _pointBinding = new BindingList<AgNoktasi>(_project.Noktalar ?? new List<AgNoktasi>());
                _observationBinding = new BindingList<AgOlcusu>(_project.Olculer ?? new List<AgOlcusu>());
                dgvPoints.DataSource = _pointBinding;
                dgvObservations.DataSource = _observationBinding;
                // Validation refills the check tabs for the restored project without switching
                // tabs.
                ValidateNetwork(false);
                ShowResult();
                btnSaveReport.Enabled = true;
                // The model button is enabled only if the restored result carries named unknowns,
                // since older snapshots may lack them.
                btnMathematicalModel.Enabled = HasMathematicalModel(_result);
                btnAddAdjustedPoints.Enabled = true;
                btnAdjustedCoordinateTable.Enabled = true;
                btnDraw.Enabled = true;
                tabMain.SelectedTab = tabResults;

                // The source is fingerprinted again with the snapshot's own sets and settings, not
                // the live controls.
                RasatAgAktarimAyarlari snapshotSettings = SnapshotTransferSettings(snapshot);
                string currentFingerprint = ComputeCurrentSourceFingerprint(snapshot.SelectedSetIds, snapshotSettings);
                bool sourceUnavailable = string.Equals(currentFingerprint, "SOURCE_UNAVAILABLE", StringComparison.Ordinal);
                // Changed when the source cannot be rebuilt, or when a stored fingerprint exists
                // and differs. A blank stored fingerprint with an available source counts as
                // unchanged.
                bool sourceChanged = sourceUnavailable ||
                    (!String.IsNullOrWhiteSpace(snapshot.SourceFingerprint) &&
                     !string.Equals(snapshot.SourceFingerprint, currentFingerprint, StringComparison.Ordinal));
                lblStatus.ForeColor = sourceChanged ? Color.DarkOrange : Color.DarkGreen;
                lblStatus.Text = "Son başarılı hesap yüklendi: " + snapshot.SavedAt.ToString("dd.MM.yyyy HH:mm:ss");
                if (sourceChanged)
                    lblStatus.Text += "  |  UYARI: Kaynak Rasat verisi son hesaptan sonra değişmiş olabilir.";
                else
                    lblStatus.Text += "  |  Yeniden dengeleme yapılmadı.";
            }
            catch (Exception ex)
            {
                if (showMessageWhenMissing)
                {
                    MessageBox.Show("Son hesap geri yüklenemedi." + Environment.NewLine + Environment.NewLine + ex.Message,
                        "Son Hesap", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Distinct positive source set ids of the project's observations, in ascending order.
        /// Observations from sets 5, 2 and 5 give [2, 5]. An empty result falls back to the checked
        /// sets.
        /// </summary>
        private List<int> GetProjectSourceSetIds()
        {
            var ids = _project != null && _project.Olculer != null
                ? _project.Olculer.Where(x => x != null && x.KaynakSetId > 0)
                    .Select(x => x.KaynakSetId)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList()
                : new List<int>();
            return ids.Count > 0 ? ids : GetCheckedSetIds();
        }

        /// <summary>
        /// Ids of the checked sets, deduplicated and in ascending order.
        /// </summary>
        private List<int> GetCheckedSetIds()
        {
            return clbSets.CheckedItems
                .Cast<RasatSetItem>()
                .Where(x => x != null && x.Set != null)
                .Select(x => x.Set.Id)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }

        /// <summary>
        /// Checks exactly the sets whose ids are in the given list and unchecks every other one. A
        /// null list unchecks all, and ids no longer listed are ignored.
        /// </summary>
        private void RestoreCheckedSets(IEnumerable<int> selectedSetIds)
        {
            var selected = new HashSet<int>(selectedSetIds ?? Enumerable.Empty<int>());
            for (int i = 0; i < clbSets.Items.Count; i++)
            {
                RasatSetItem item = clbSets.Items[i] as RasatSetItem;
                bool isChecked = item != null && item.Set != null && selected.Contains(item.Set.Id);
                clbSets.SetItemChecked(i, isChecked);
            }
        }

        /// <summary>
        /// Builds transfer settings from the live controls, converting the direction sigma from cc
        /// to grad.
        /// </summary>
        private RasatAgAktarimAyarlari GetCurrentTransferSettings()
        {
            var setting = new RasatAgAktarimAyarlari();
            setting.DogrultuStandartSapmaGrad = Convert.ToDouble(nudDirectionSigmaCc.Value) / 10000.0;
            setting.MesafeSabitHataMm = Convert.ToDouble(nudDistanceConstantMm.Value);
            setting.MesafePpm = Convert.ToDouble(nudDistancePpm.Value);
            setting.YalnizUygunOzetleriKullan = chkOnlySuitable.Checked;
            return setting;
        }

        /// <summary>
        /// Builds transfer settings from the stored values, converting cc back to grad. A null
        /// snapshot gives default settings.
        /// </summary>
        private static RasatAgAktarimAyarlari SnapshotTransferSettings(AgDengelemeSonHesapSnapshot snapshot)
        {
            var setting = new RasatAgAktarimAyarlari();
            if (snapshot == null) return setting;
            setting.DogrultuStandartSapmaGrad = snapshot.DirectionSigmaCc / 10000.0;
            setting.MesafeSabitHataMm = snapshot.DistanceConstantMm;
            setting.MesafePpm = snapshot.DistancePpm;
            setting.YalnizUygunOzetleriKullan = snapshot.OnlySuitable;
            return setting;
        }

        /// <summary>
        /// Rebuilds a project from the current database and hashes it. Any failure returns the
        /// sentinel string, which LoadLastCalculation treats as changed source data.
        /// </summary>
        private string ComputeCurrentSourceFingerprint(IList<int> selectedSetIds, RasatAgAktarimAyarlari settings)
        {
            try
            {
                AgDengelemeProjesi currentProject = _adapter.ProjeOlustur(
                    _database,
                    selectedSetIds ?? new List<int>(),
                    settings ?? new RasatAgAktarimAyarlari());
                return AgDengelemeSnapshotHash.ProjectHash(currentProject);
            }
            catch { return "SOURCE_UNAVAILABLE"; }
        }

        /// <summary>
        /// True only when the result has a model with at least one named unknown, the same test
        /// SaveMathematicalModel applies.
        /// </summary>
        private static bool HasMathematicalModel(AgDengelemeSonucu result)
        {
            return result != null && result.MatematikselModel != null &&
                result.MatematikselModel.BilinmeyenAdlari != null && result.MatematikselModel.BilinmeyenAdlari.Count > 0;
        }

        /// <summary>
        /// Selects the combo item carrying the given mode; when none matches, the current selection
        /// is kept.
        /// </summary>
        private void SelectMode(AgDengelemeModu mode)
        {
            for (int i = 0; i < cmbMode.Items.Count; i++)
            {
                ModeItem item = cmbMode.Items[i] as ModeItem;
                if (item != null && item.Mode == mode) { cmbMode.SelectedIndex = i; return; }
            }
        }

        /// <summary>
        /// Selects the combo item carrying the given scenario; when none matches, the current
        /// selection is kept.
        /// </summary>
        private void SelectCalculationScenario(AgHesapSenaryosu scenario)
        {
            for (int i = 0; i < cmbCalculationScenario.Items.Count; i++)
            {
                ScenarioItem item = cmbCalculationScenario.Items[i] as ScenarioItem;
                if (item != null && item.Scenario == scenario) { cmbCalculationScenario.SelectedIndex = i; return; }
            }
        }

        /// <summary>
        /// Sets a numeric control from a stored double. NaN, infinity and values that cannot
        /// convert to decimal are skipped, and out-of-range values are clamped, so 25 into a
        /// control with maximum 20 sets 20.
        /// </summary>
        private static void SetNumericValueSafe(NumericUpDown control, double value)
        {
            if (control == null || Double.IsNaN(value) || Double.IsInfinity(value)) return;
            decimal decimalValue;
            try { decimalValue = Convert.ToDecimal(value); }
            catch { return; }
            if (decimalValue < control.Minimum) decimalValue = control.Minimum;
            else if (decimalValue > control.Maximum) decimalValue = control.Maximum;
            control.Value = decimalValue;
        }

        /// <summary>
        /// With no selection the unchanged-measurement scenario is returned, matching the combo's
        /// default item.
        /// </summary>
        private AgHesapSenaryosu SelectedCalculationScenario()
        {
            ScenarioItem item = cmbCalculationScenario.SelectedItem as ScenarioItem;
            return item == null ? AgHesapSenaryosu.MevcutOlculerle : item.Scenario;
        }

        /// <summary>
        /// With no selection the smart mode is returned, matching the combo's default item.
        /// </summary>
        private AgDengelemeModu SelectedMode()
        {
            ModeItem item = cmbMode.SelectedItem as ModeItem;
            return item == null ? AgDengelemeModu.Akilli : item.Mode;
        }

        private static Label CreateLabel(string text)
        {
            var label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Margin = new Padding(8, 10, 3, 3);
            return label;
        }

        /// <summary>
        /// Creates a numeric control. Minimum and Maximum are set before Value because assigning a
        /// Value outside the range throws; the start value is clamped first for the same reason.
        /// </summary>
        private static NumericUpDown CreateNumeric(decimal value, decimal minimum, decimal maximum, int decimals)
        {
            var numeric = new NumericUpDown();
            numeric.Minimum = minimum;
            numeric.Maximum = maximum;
            if (value < minimum) value = minimum;
            else if (value > maximum) value = maximum;
            numeric.Value = value;
            numeric.DecimalPlaces = decimals;
            numeric.Width = 80;
            numeric.Margin = new Padding(3, 6, 3, 3);
            return numeric;
        }

        private static Button CreateButton(string text, int width)
        {
            var button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 34;
            button.Margin = new Padding(4);
            return button;
        }

        /// <summary>
        /// Common grid defaults. Editing, adding and deleting rows are allowed here, so each
        /// read-only grid must switch these off itself.
        /// </summary>
        private static DataGridView CreateGrid()
        {
            var grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = true;
            grid.AllowUserToDeleteRows = true;
            grid.AllowUserToOrderColumns = true;
            grid.MultiSelect = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RowHeadersWidth = 45;
            // A fixed 58-pixel header with wrapping leaves room for the two-line header texts used
            // throughout the form.
            grid.ColumnHeadersHeight = 58;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            return grid;
        }

        private static void AddTextColumn(DataGridView grid, string name, string header, string property, int width)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, DataPropertyName = property, Width = width });
        }

        /// <summary>
        /// Replaces every character the file system rejects with an underscore. A blank name
        /// becomes "Ag", so the suggested file name is never empty.
        /// </summary>
        private static string SafeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Ag";
            string result = value;
            foreach (char invalid in Path.GetInvalidFileNameChars()) result = result.Replace(invalid, '_');
            return result;
        }

        /// <summary>
        /// List item for a survey set; its ToString supplies the text the checked list shows, an
        /// empty string for a null set.
        /// </summary>
        private sealed class RasatSetItem
        {
            public RasatSet Set { get; private set; }
            public RasatSetItem(RasatSet set) { Set = set; }
            public override string ToString() { return Set == null ? "" : Set.DisplayName; }
        }

        /// <summary>
        /// Combo item pairing a display text with a calculation scenario;
        /// SelectedCalculationScenario reads the scenario back from the selected item.
        /// </summary>
        private sealed class ScenarioItem
        {
            public string Text { get; private set; }
            public AgHesapSenaryosu Scenario { get; private set; }
            public ScenarioItem(string text, AgHesapSenaryosu scenario)
            {
                Text = text;
                Scenario = scenario;
            }
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Combo item pairing a display text with an adjustment mode; SelectedMode and SelectMode
        /// read and match the mode.
        /// </summary>
        private sealed class ModeItem
        {
            public string Text { get; private set; }
            public AgDengelemeModu Mode { get; private set; }
            public ModeItem(string text, AgDengelemeModu mode)
            {
                Text = text;
                Mode = mode;
            }
            public override string ToString() { return Text; }
        }
    }
}
