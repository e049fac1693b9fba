/*
 * A Windows Forms window for trigonometric levelling along a stored polygon chain. The user picks
 * an active set, one of its chains and fixed start and end points. Import turns the chain into
 * legs, with extra legs to off-chain control points, and fetches vertical session summaries. A
 * calculation service turns legs and summaries into grid rows. The user can then untick sessions
 * or override scale factors, and each change recalculates. Changing the set, chain, direction, end
 * points or end option clears the loaded state, so Import must run again before Save. Save writes
 * the start and leg elevations back into the database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.Storage;

namespace _valmeTia.RasatModulu.TrigNivelman
{
    /// <summary>
    /// Shared state drives the screen. _legs, _sessionSummaries and _allRows hold the last import
    /// and calculation. _gridRows is the filtered view of _allRows bound to the grid. _dataLoaded
    /// tells the buttons whether that state is current.
    /// </summary>
    public sealed class TrigonometrikNivelmanForm : Form
    {
        /// <summary>
        /// The in-memory database. Combo contents are read from it, and Save edits its
        /// TrigNivelmanElevations list in place before persisting it through SaveDatabase.
        /// </summary>
        private readonly RasatDatabase _database;
        /// <summary>
        /// May be null. In that case SaveDatabase builds a HybridRasatRepository each time it
        /// saves.
        /// </summary>
        private readonly IRasatRepository _repository;
        /// <summary>
        /// Used only by PopulateSets. When it is positive and matches an active set, that set is
        /// preselected; otherwise the first set by display name is chosen.
        /// </summary>
        private readonly int _initialSetId;
        private readonly RasatVerticalSessionSummaryService _summaryService;
        private readonly TrigNivelmanCalculationService _calculationService;
        private readonly TrigNivelmanScaleFactorService _scaleFactorService;
        /// <summary>
        /// Passed to both the session summary service and the calculation service. The settings
        /// dialog replaces it, and if data is loaded the form then re-imports.
        /// </summary>
        private TrigNivelmanToleranceSettings _settings;
        private List<RasatVerticalSessionSummary> _sessionSummaries;
        /// <summary>
        /// The legs used for calculation, numbered 1..n by BuildCalculationLegs. SetScaleFactors
        /// relies on this and treats leg number n as _legs[n - 1].
        /// </summary>
        private List<TrigNivelmanLegDefinition> _legs;
        /// <summary>
        /// Every row from the last calculation, session rows included. Session exclusions and
        /// savable elevations are always read from here, never from the filtered _gridRows.
        /// </summary>
        private List<TrigNivelmanGridRow> _allRows;
        private BindingList<TrigNivelmanGridRow> _gridRows;
        private bool _reverseChain;
        /// <summary>
        /// Set true only after a successful import. InvalidateCalculationData and PopulateChains
        /// clear it. While it is false, Hesapla runs a full import and UpdateChainPointLabels may
        /// write its summary to the status bar.
        /// </summary>
        private bool _dataLoaded;
        /// <summary>
        /// True while ApplyViewFilter rebinds the grid. dgv_CellValueChanged ignores events during
        /// that time, so rebinding does not start another recalculation.
        /// </summary>
        private bool _updatingGrid;
        /// <summary>
        /// User overrides keyed by TrigNivelmanScaleFactorService.MakeLegKey and compared ignoring
        /// case. The value 1 means "forced to one"; a missing key means no override. A user-started
        /// import clears them, while the silent re-import after a settings change keeps them.
        /// </summary>
        private readonly Dictionary<string, double> _scaleFactorOverrides;
        /// <summary>
        /// Shown only on right-click inside the ScaleFactor column; see dgv_CellMouseDown.
        /// </summary>
        private ContextMenuStrip _scaleFactorMenu;

        private ComboBox cmbSet;
        private ComboBox cmbChain;
        private ComboBox cmbStartPoint;
        private NumericUpDown nudStartElevation;
        private Label lblFirstChainPoint;
        private CheckBox chkKnownEnd;
        private Label lblLastChainPoint;
        private ComboBox cmbEndPoint;
        private NumericUpDown nudEndElevation;
        private ComboBox cmbViewFilter;
        private Button btnChainManager;
        private Button btnReverse;
        private Button btnImport;
        private Button btnCalculate;
        private Button btnSaveElevations;
        private Button btnSettings;
        private Button btnExport;
        private Button btnClose;
        private DataGridView dgv;
        private Label lblStatus;

        /// <summary>
        /// Opens with no preselected set, so the first active set is chosen, and saves through a
        /// HybridRasatRepository.
        /// </summary>
        public TrigonometrikNivelmanForm(RasatDatabase database)
            : this(database, 0, null)
        {
        }

        /// <summary>
        /// Preselects initialSetId if it is among the active sets, and saves through a
        /// HybridRasatRepository.
        /// </summary>
        public TrigonometrikNivelmanForm(RasatDatabase database, int initialSetId)
            : this(database, initialSetId, null)
        {
        }

        /// <summary>
        /// A null database is replaced by an empty RasatDatabase, so every list access must
        /// tolerate null collections, as the code below does.
        /// </summary>
        public TrigonometrikNivelmanForm(RasatDatabase database, int initialSetId, IRasatRepository repository)
        {
            _database = database ?? new RasatDatabase();
            _repository = repository;
            _initialSetId = initialSetId;
            _summaryService = new RasatVerticalSessionSummaryService();
            _calculationService = new TrigNivelmanCalculationService();
            _scaleFactorService = new TrigNivelmanScaleFactorService();
            _scaleFactorOverrides = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _settings = TrigNivelmanToleranceSettings.CreateDefault();

            _sessionSummaries = new List<RasatVerticalSessionSummary>();
            _legs = new List<TrigNivelmanLegDefinition>();
            _allRows = new List<TrigNivelmanGridRow>();
            _gridRows = new BindingList<TrigNivelmanGridRow>();

            // Must run before PopulateSets, which writes to cmbSet and lblStatus, both created
            // here.
            InitializeForm();
            // Selecting a set here starts the whole cascade: set change, then chain list, then
            // chain change, then endpoint lists, then elevation boxes and labels. By the time the
            // constructor returns, the top panel shows sensible defaults.
            PopulateSets();
        }

        private void InitializeForm()
        {
            Text = "Trigonometrik Nivelman Hesabı";
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1050, 600);

            // Three rows: the controls auto-size at the top, the grid takes all remaining height,
            // and the status bar auto-sizes at the bottom.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 3;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The top panel is built first. BuildGrid binds to _gridRows and its handlers reach
            // controls created by the top panel.
            TableLayoutPanel top = BuildTopPanel();
            dgv = BuildGrid();

            Panel status = new Panel();
            status.Dock = DockStyle.Fill;
            status.Height = 34;
            status.Padding = new Padding(8, 5, 8, 5);
            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.Text = "Rasat seti ve poligon zinciri seçildikten sonra Data Import düğmesine basın.";
            lblStatus.AutoEllipsis = true;
            status.Controls.Add(lblStatus);

            root.Controls.Add(top, 0, 0);
            root.Controls.Add(dgv, 0, 1);
            root.Controls.Add(status, 0, 2);
            Controls.Add(root);

            // Header layout is applied again once the form is visible. BeginInvoke queues it
            // behind work already waiting on the message loop, so it runs after the first layout
            // of the maximised window.
            Shown += delegate
            {
                if (dgv == null || dgv.IsDisposed) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    ForceTwoLineColumnHeaders(dgv);
                });
            };
        }

        /// <summary>
        /// Row 1 holds set, chain, chain manager, start point and elevation, first chain point and
        /// the reverse button. Row 2 holds end connection controls, the view filter and the action
        /// buttons. Both rows wrap when the window is narrow.
        /// </summary>
        private TableLayoutPanel BuildTopPanel()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.AutoSize = true;
            root.Padding = new Padding(8);
            root.RowCount = 2;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            FlowLayoutPanel row1 = new FlowLayoutPanel();
            row1.Dock = DockStyle.Fill;
            row1.AutoSize = true;
            row1.WrapContents = true;
            row1.Padding = new Padding(0, 0, 0, 4);

            cmbSet = CreateCombo(250);
            cmbChain = CreateCombo(280);
            cmbStartPoint = CreateCombo(210);
            nudStartElevation = CreateElevationBox();
            lblFirstChainPoint = CreatePointDisplayLabel(150);

            AddLabeledControl(row1, "Rasat Seti", cmbSet);
            AddLabeledControl(row1, "Poligon Zinciri", cmbChain);

            btnChainManager = CreateActionButton("Zincir Yönetimi", 115);
            btnChainManager.Click += btnChainManager_Click;
            row1.Controls.Add(btnChainManager);

            AddLabeledControl(row1, "Başlangıç Sabit Noktası", cmbStartPoint);
            // The embedded newline gives a two-line caption, which keeps the label narrow beside
            // the elevation box.
            AddLabeledControl(row1, "Başlangıç\nKotu", nudStartElevation);
            AddLabeledControl(row1, "İlk Zincir Noktası", lblFirstChainPoint);

            btnReverse = new Button();
            btnReverse.Text = "Zinciri Ters Çevir";
            btnReverse.AutoSize = true;
            btnReverse.Height = 27;
            btnReverse.Click += btnReverse_Click;
            row1.Controls.Add(btnReverse);

            FlowLayoutPanel row2 = new FlowLayoutPanel();
            row2.Dock = DockStyle.Fill;
            row2.AutoSize = true;
            row2.WrapContents = true;

            chkKnownEnd = new CheckBox();
            chkKnownEnd.Text = "Bitiş sabit kot bağlantısı";
            chkKnownEnd.AutoSize = true;
            chkKnownEnd.Margin = new Padding(3, 7, 8, 3);
            // Toggling the end connection changes whether BuildCalculationLegs appends an end leg
            // and whether the calculation closes on a known end elevation. Any loaded result is
            // therefore dropped.
            chkKnownEnd.CheckedChanged += delegate
            {
                UpdateEndControls();
                UpdateChainPointLabels();
                InvalidateCalculationData("Bitiş sabit kot bağlantısı değişti. Data Import işlemini yenileyin.");
            };
            lblLastChainPoint = CreatePointDisplayLabel(135);
            cmbEndPoint = CreateCombo(210);
            // Wired here, before the end combo has items. The set, chain and start handlers are
            // wired only at the end of this method, once every control they touch exists.
            cmbEndPoint.SelectedIndexChanged += cmbEndPoint_SelectedIndexChanged;
            nudEndElevation = CreateElevationBox();
            nudEndElevation.Width = 120;

            row2.Controls.Add(chkKnownEnd);
            AddLabeledControl(row2, "Son Zincir Noktası", lblLastChainPoint);
            AddLabeledControl(row2, "Bitiş Sabit Noktası", cmbEndPoint);
            AddLabeledControl(row2, "Bilinen Bitiş Kotu", nudEndElevation);

            // Index 0 hides session rows and index 1 shows every reading. The initial index is set
            // before the handler is attached, so no filtering runs while the grid does not exist
            // yet.
            cmbViewFilter = CreateCombo(145);
            cmbViewFilter.Items.Add("Sadece Zincir");
            cmbViewFilter.Items.Add("Tüm Okumalar");
            cmbViewFilter.SelectedIndex = 0;
            cmbViewFilter.SelectedIndexChanged += delegate
            {
                ApplyViewFilter();
            };
            AddLabeledControl(row2, "Görünüm", cmbViewFilter);

            btnImport = CreateActionButton("Data Import", 105);
            btnCalculate = CreateActionButton("Hesapla", 90);
            btnSaveElevations = CreateActionButton("Kotları Kaydet", 110);
            // Starts disabled. UpdateSaveElevationsButtonState enables it only when the current
            // rows contain at least one start or leg elevation.
            btnSaveElevations.Enabled = false;
            btnSettings = CreateActionButton("Ayarlar", 85);
            btnExport = CreateActionButton("CSV Export", 95);
            btnClose = CreateActionButton("Kapat", 80);

            btnImport.Click += btnImport_Click;
            btnCalculate.Click += btnCalculate_Click;
            btnSaveElevations.Click += btnSaveElevations_Click;
            btnSettings.Click += btnSettings_Click;
            btnExport.Click += btnExport_Click;
            btnClose.Click += delegate { Close(); };

            row2.Controls.Add(btnImport);
            row2.Controls.Add(btnCalculate);
            row2.Controls.Add(btnSaveElevations);
            row2.Controls.Add(btnSettings);
            row2.Controls.Add(btnExport);
            row2.Controls.Add(btnClose);

            root.Controls.Add(row1, 0, 0);
            root.Controls.Add(row2, 0, 1);

            // Attached last, so the first selection from PopulateSets runs through handlers that
            // can reach every control.
            cmbSet.SelectedIndexChanged += cmbSet_SelectedIndexChanged;
            cmbChain.SelectedIndexChanged += cmbChain_SelectedIndexChanged;
            cmbStartPoint.SelectedIndexChanged += cmbStartPoint_SelectedIndexChanged;
            // Sets the starting enabled state of the end point controls, which are off because the
            // checkbox starts unchecked.
            UpdateEndControls();

            return root;
        }

        /// <summary>
        /// Every column is created by hand. Each column's Name equals its bound property name, so
        /// code elsewhere can look up columns by property name, as in dgv.Columns["ScaleFactor"].
        /// </summary>
        private DataGridView BuildGrid()
        {
            DataGridView grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToOrderColumns = true;
            grid.MultiSelect = true;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoGenerateColumns = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Installed before any column is added, so the ColumnAdded hook reapplies the header
            // style as each column arrives.
            InstallTwoLineHeaderBehavior(grid);
            grid.BackgroundColor = SystemColors.Window;
            // The initial empty list. ApplyViewFilter later replaces both _gridRows and the
            // DataSource with a new list.
            grid.DataSource = _gridRows;

            AddTextColumn(grid, "SequenceNo", "No", 45, "0");
            AddTextColumn(grid, "LegNo", "Bağ", 45, "0");
            AddTextColumn(grid, "RowTypeText", "Satır Tipi", 105, null);
            // The only column created editable. dgv_CellFormatting makes it read-only on every row
            // except session rows.
            AddCheckColumn(grid, "IncludeInCalculation", "Kullan", 55);
            AddTextColumn(grid, "SessionDate", "Oturum", 115, "dd.MM.yyyy HH:mm");
            AddTextColumn(grid, "DN", "DN", 90, null);
            AddTextColumn(grid, "BN", "BN", 90, null);
            AddTextColumn(grid, "DirectionText", "Yön", 85, null);
            AddTextColumn(grid, "SourcePathName", "Kaynak Path", 145, null);
            AddTextColumn(grid, "SourceKind", "Kaynak", 95, null);
            AddTextColumn(grid, "CalculationMethod", "Hesap Yöntemi", 230, null);
            AddTextColumn(grid, "MeanVerticalAngleGon", "Düşey Açı Z\n(gon)", 110, "0.00000");
            AddTextColumn(grid, "VerticalAngleSpreadGon", "Z Farkı", 80, "0.00000");
            AddTextColumn(grid, "MeanHorizontalDistance", "YM\nFaktörsüz", 100, "0.0000");
            AddTextColumn(grid, "ScaleFactor", "Ölçek\nFaktörü", 105, "0.00000000");
            AddTextColumn(grid, "CalculationHorizontalDistance", "YM Hesap", 95, "0.0000");
            AddTextColumn(grid, "DistanceSpreadMeters", "YM Farkı", 80, "0.0000");
            AddTextColumn(grid, "InstrumentHeight", "Alet Yük.", 80, "0.0000");
            AddTextColumn(grid, "TargetHeight", "Hedef Yük.", 85, "0.0000");
            // A three-part format string covering positive, negative and zero. For example, 1.5
            // shows "+1.5000", -0.25 shows "-0.2500" and 0 shows "0.0000".
            AddTextColumn(grid, "DirectHeightDifference", "Doğrudan\nΔH", 95, "+0.0000;-0.0000;0.0000");
            AddTextColumn(grid, "RawDeltaHeight", "Oturum\nΔH", 90, "+0.0000;-0.0000;0.0000");
            AddTextColumn(grid, "ChainDirectionDeltaHeight", "Zincir ΔH", 90, "+0.0000;-0.0000;0.0000");
            AddTextColumn(grid, "AcceptedLegDeltaHeight", "Bağ Ort.\nΔH", 95, "+0.0000;-0.0000;0.0000");
            AddTextColumn(grid, "ReciprocalDifference", "Kontrol\nFarkı", 95, "+0.0000;-0.0000;0.0000");
            AddTextColumn(grid, "AllowedTolerance", "Tolerans", 85, "0.0000");
            AddTextColumn(grid, "StartElevation", "Başlangıç\nKotu", 100, "0.0000");
            AddTextColumn(grid, "CalculatedElevation", "Hesaplanan\nKot", 100, "0.0000");
            AddTextColumn(grid, "Correction", "Düzeltme", 85, "+0.0000;-0.0000;0.0000");
            AddTextColumn(grid, "AdjustedElevation", "Dengeli\nKot", 95, "0.0000");
            AddTextColumn(grid, "ActiveReadingCount", "Okuma", 60, "0");
            AddTextColumn(grid, "Status", "Durum", 150, null);
            AddTextColumn(grid, "Description", "Açıklama", 330, null);

            grid.CellFormatting += dgv_CellFormatting;
            // Commits a checkbox edit as soon as the cell becomes dirty. CellValueChanged then
            // fires on the click itself instead of waiting for the user to leave the cell.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellValueChanged += dgv_CellValueChanged;
            grid.CellMouseDown += dgv_CellMouseDown;
            InitializeScaleFactorContextMenu();
            // Data errors from binding or formatting are handled here with ThrowException off, so
            // the grid raises no exception for them.
            grid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e)
            {
                e.ThrowException = false;
            };

            ForceTwoLineColumnHeaders(grid);

            return grid;
        }

        /// <summary>
        /// Lists only active sets, sorted by display name. Each item is a SetChoice carrying the
        /// set id.
        /// </summary>
        private void PopulateSets()
        {
            cmbSet.BeginUpdate();
            cmbSet.Items.Clear();
            IEnumerable<RasatSet> sets = _database.Sets == null
                ? Enumerable.Empty<RasatSet>()
                : _database.Sets.Where(x => x != null && x.IsActive);
            foreach (RasatSet set in sets.OrderBy(x => x.DisplayName))
            {
                cmbSet.Items.Add(new SetChoice
                {
                    Id = set.Id,
                    Text = set.DisplayName
                });
            }
            cmbSet.EndUpdate();

            // With no active set nothing is selected, so the chain list and everything below it
            // stays empty.
            if (cmbSet.Items.Count == 0)
            {
                lblStatus.Text = "Aktif Rasat Seti bulunamadı.";
                return;
            }

            // Keeps index 0 unless _initialSetId is positive and found. An unknown id silently
            // falls back to the first set.
            int selected = 0;
            if (_initialSetId > 0)
            {
                for (int i = 0; i < cmbSet.Items.Count; i++)
                {
                    SetChoice choice = cmbSet.Items[i] as SetChoice;
                    if (choice != null && choice.Id == _initialSetId)
                    {
                        selected = i;
                        break;
                    }
                }
            }

            // The combo starts at -1 here, so this assignment raises cmbSet_SelectedIndexChanged
            // and fills the chain list.
            cmbSet.SelectedIndex = selected;
        }

        private void cmbSet_SelectedIndexChanged(object sender, EventArgs e)
        {
            PopulateChains();
        }

        /// <summary>
        /// Rebuilds the chain list for the selected set and tries to reselect preferredChainId.
        /// When no id is given, it tries the currently selected chain's id. If neither is in the
        /// new list, the first chain is chosen.
        /// </summary>
        private void PopulateChains(int preferredChainId)
        {
            int preferred = preferredChainId;
            if (preferred <= 0)
            {
                RasatPoligonChainDefinition currentChain = GetSelectedChain();
                if (currentChain != null) preferred = currentChain.Id;
            }

            // The old rows belong to the previous set or chain, so they are dropped before the
            // combo changes and the save button is disabled.
            _dataLoaded = false;
            _allRows.Clear();
            _gridRows.Clear();
            UpdateSaveElevationsButtonState();

            cmbChain.BeginUpdate();
            cmbChain.Items.Clear();

            int setId = GetSelectedSetId();
            // Chains of the selected set, with default chains first (true sorts ahead of false
            // when descending) and then by name.
            IEnumerable<RasatPoligonChainDefinition> chains = _database.PoligonChains == null
                ? Enumerable.Empty<RasatPoligonChainDefinition>()
                : _database.PoligonChains
                    .Where(x => x != null && x.SetId == setId)
                    .OrderByDescending(x => x.IsDefault)
                    .ThenBy(x => x.Name);

            int selectedIndex = -1;
            int index = 0;
            foreach (RasatPoligonChainDefinition chain in chains)
            {
                cmbChain.Items.Add(new ChainChoice { Chain = chain });
                if (chain.Id == preferred) selectedIndex = index;
                index++;
            }

            cmbChain.EndUpdate();

            if (cmbChain.Items.Count > 0)
            {
                if (selectedIndex < 0) selectedIndex = 0;
                // Raises cmbChain_SelectedIndexChanged, which resets the direction and rebuilds
                // both endpoint lists.
                cmbChain.SelectedIndex = selectedIndex;
                lblStatus.Text = "Zincir seçildi. Başlangıç sabit noktasını ve kotunu kontrol edin.";
            }
            else
            {
                // With no chain, the endpoint lists are still rebuilt: they hold control points
                // only, and both selections fall back to none.
                PopulateEndpointChoices(null);
                lblStatus.Text = "Seçili Rasat Seti için kayıtlı poligon zinciri bulunamadı. Zincir Yönetimi düğmesiyle yeni zincir oluşturabilirsiniz.";
            }
        }

        private void PopulateChains()
        {
            PopulateChains(0);
        }

        /// <summary>
        /// Opens the chain manager for the selected set, then reloads the chain list. It selects
        /// the chain the dialog returns, or the previous chain when the dialog returns none.
        /// </summary>
        private void btnChainManager_Click(object sender, EventArgs e)
        {
            int setId = GetSelectedSetId();
            if (setId <= 0)
            {
                MessageBox.Show(this, "Önce bir Rasat Seti seçin.", "Poligon Zinciri", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            RasatPoligonChainDefinition currentChain = GetSelectedChain();
            int preferred = currentChain == null ? 0 : currentChain.Id;
            using (RasatPoligonChainManagerDialog dialog = new RasatPoligonChainManagerDialog(_database, _repository, setId, preferred))
            {
                dialog.ShowDialog(this);
                int selectedId = dialog.SelectedChainId > 0 ? dialog.SelectedChainId : preferred;
                PopulateChains(selectedId);
            }

            // Runs after every close of the dialog, whatever its result, because chains may have
            // been edited.
            InvalidateCalculationData("Poligon zinciri listesi güncellendi. Data Import işlemini yenileyin.");
        }

        private void cmbChain_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A new chain always starts in stored order. This is reset before the endpoints are
            // rebuilt so the default start and end come from the forward direction.
            _reverseChain = false;
            PopulateEndpointChoices(GetSelectedChain());
            UpdateReverseButtonText();
            UpdateChainPointLabels();
        }

        /// <summary>
        /// Rebuilds both endpoint combos from the same list, giving each combo its own copies.
        /// Selections are kept by name where the name still exists; otherwise each combo falls back
        /// to its default.
        /// </summary>
        private void PopulateEndpointChoices(RasatPoligonChainDefinition chain)
        {
            string previousStart = GetSelectedEndpointName(cmbStartPoint);
            string previousEnd = GetSelectedEndpointName(cmbEndPoint);

            cmbStartPoint.BeginUpdate();
            cmbEndPoint.BeginUpdate();
            cmbStartPoint.Items.Clear();
            cmbEndPoint.Items.Clear();

            List<EndpointChoice> choices = BuildControlPointChoices(chain);
            foreach (EndpointChoice choice in choices)
            {
                cmbStartPoint.Items.Add(CloneEndpointChoice(choice));
                cmbEndPoint.Items.Add(CloneEndpointChoice(choice));
            }

            // Only the end combo gets a blank entry, at index 0. It means "no end point" and is
            // where SelectDefaultEndPoint falls back.
            cmbEndPoint.Items.Insert(0, new EndpointChoice());

            cmbStartPoint.EndUpdate();
            cmbEndPoint.EndUpdate();

            if (!SelectEndpointByName(cmbStartPoint, previousStart))
            {
                SelectDefaultStartPoint(chain);
            }

            if (!SelectEndpointByName(cmbEndPoint, previousEnd))
            {
                SelectDefaultEndPoint(chain);
            }

            // The elevation boxes change only when the selected choice has a stored elevation;
            // otherwise they keep whatever was typed before.
            UpdateStartElevationFromSelection();
            UpdateEndElevationFromSelection();
            UpdateChainPointLabels();
        }

        /// <summary>
        /// Active control points that are not Approximate come first, sorted by name. The first DN
        /// and last BN of the stored chain follow, skipped when the name already appears. For
        /// example, control points "K1" and "K2" plus chain ends "k1 " and "P9" give K1, K2, P9,
        /// because "k1 " matches K1 ignoring case and spaces.
        /// </summary>
        private List<EndpointChoice> BuildControlPointChoices(RasatPoligonChainDefinition chain)
        {
            List<EndpointChoice> choices = new List<EndpointChoice>();

            if (_database.ControlPoints != null)
            {
                foreach (RasatControlPoint point in _database.ControlPoints
                    .Where(x => x != null && x.IsActive && x.PointKind != RasatCoordinatePointKind.Approximate)
                    .OrderBy(x => x.Name))
                {
                    AddEndpointChoiceIfMissing(choices, new EndpointChoice
                    {
                        Name = point.Name == null ? "" : point.Name.Trim(),
                        StoredElevation = point.Z,
                        IsControlPoint = true
                    });
                }
            }

            // The stored forward order is used, so both chain ends are present whichever direction
            // is active and reversing needs no rebuild.
            List<TrigNivelmanLegDefinition> chainLegs = BuildLegs(chain, false);
            if (chainLegs.Count > 0)
            {
                AddEndpointChoiceIfMissing(choices, CreateEndpointChoice(chainLegs[0].DN));
                AddEndpointChoiceIfMissing(choices, CreateEndpointChoice(chainLegs[chainLegs.Count - 1].BN));
            }

            return choices;
        }

        /// <summary>
        /// A null source yields a blank choice rather than a null item.
        /// </summary>
        private static EndpointChoice CloneEndpointChoice(EndpointChoice source)
        {
            if (source == null) return new EndpointChoice();
            return new EndpointChoice
            {
                Name = source.Name,
                StoredElevation = source.StoredElevation,
                IsControlPoint = source.IsControlPoint
            };
        }

        /// <summary>
        /// Blank names are dropped. Names already present, compared with SamePoint, are not added
        /// twice; the first entry wins.
        /// </summary>
        private static void AddEndpointChoiceIfMissing(List<EndpointChoice> choices, EndpointChoice candidate)
        {
            if (choices == null || candidate == null || string.IsNullOrWhiteSpace(candidate.Name)) return;
            if (choices.Any(x => x != null && SamePoint(x.Name, candidate.Name))) return;
            choices.Add(candidate);
        }

        /// <summary>
        /// The lookup also matches Approximate points. A chain end found only as an Approximate
        /// point therefore shows its stored Z but is not marked as a control point.
        /// </summary>
        private EndpointChoice CreateEndpointChoice(string pointName)
        {
            RasatControlPoint control = FindControlPoint(pointName);
            return new EndpointChoice
            {
                Name = pointName == null ? "" : pointName.Trim(),
                StoredElevation = control == null ? (double?)null : control.Z,
                IsControlPoint = control != null && control.PointKind != RasatCoordinatePointKind.Approximate
            };
        }

        /// <summary>
        /// The preferred default is the control point named like the first DN in the current
        /// direction. Next comes the first control point in the list, which is alphabetically
        /// first. Last comes index 0. With no legs or no items, the combo is left unselected.
        /// </summary>
        private void SelectDefaultStartPoint(RasatPoligonChainDefinition chain)
        {
            List<TrigNivelmanLegDefinition> legs = BuildLegs(chain, _reverseChain);
            if (legs.Count == 0 || cmbStartPoint.Items.Count == 0)
            {
                cmbStartPoint.SelectedIndex = -1;
                return;
            }

            string targetName = legs[0].DN;

            for (int i = 0; i < cmbStartPoint.Items.Count; i++)
            {
                EndpointChoice choice = cmbStartPoint.Items[i] as EndpointChoice;
                if (choice != null && choice.IsControlPoint && SamePoint(choice.Name, targetName))
                {
                    cmbStartPoint.SelectedIndex = i;
                    return;
                }
            }

            for (int i = 0; i < cmbStartPoint.Items.Count; i++)
            {
                EndpointChoice choice = cmbStartPoint.Items[i] as EndpointChoice;
                if (choice != null && choice.IsControlPoint)
                {
                    cmbStartPoint.SelectedIndex = i;
                    return;
                }
            }

            cmbStartPoint.SelectedIndex = 0;
        }

        /// <summary>
        /// The default is the control point named like the last BN in the current direction. Unlike
        /// the start, there is no fallback to another control point: index 0 is the blank "no end
        /// point" entry.
        /// </summary>
        private void SelectDefaultEndPoint(RasatPoligonChainDefinition chain)
        {
            List<TrigNivelmanLegDefinition> legs = BuildLegs(chain, _reverseChain);
            if (legs.Count == 0 || cmbEndPoint.Items.Count == 0)
            {
                cmbEndPoint.SelectedIndex = -1;
                return;
            }

            string targetName = legs[legs.Count - 1].BN;

            for (int i = 0; i < cmbEndPoint.Items.Count; i++)
            {
                EndpointChoice choice = cmbEndPoint.Items[i] as EndpointChoice;
                if (choice != null && choice.IsControlPoint && SamePoint(choice.Name, targetName))
                {
                    cmbEndPoint.SelectedIndex = i;
                    return;
                }
            }

            cmbEndPoint.SelectedIndex = 0;
        }

        /// <summary>
        /// A new start point changes both the start elevation and possibly an extra start leg, so
        /// loaded results are dropped.
        /// </summary>
        private void cmbStartPoint_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateStartElevationFromSelection();
            UpdateChainPointLabels();
            InvalidateCalculationData("Başlangıç sabit noktası değişti. Data Import işlemini yenileyin.");
        }

        private void cmbEndPoint_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateEndElevationFromSelection();
            UpdateChainPointLabels();
            InvalidateCalculationData("Bitiş sabit noktası değişti. Data Import işlemini yenileyin.");
        }

        /// <summary>
        /// Copies the stored Z of the chosen point into the start box through SetNumericValue,
        /// which clamps to the box range. Points without a stored Z leave the box unchanged.
        /// </summary>
        private void UpdateStartElevationFromSelection()
        {
            EndpointChoice choice = cmbStartPoint.SelectedItem as EndpointChoice;
            if (choice != null && choice.StoredElevation.HasValue)
            {
                SetNumericValue(nudStartElevation, choice.StoredElevation.Value);
            }
        }

        private void UpdateEndElevationFromSelection()
        {
            EndpointChoice choice = cmbEndPoint.SelectedItem as EndpointChoice;
            if (choice != null && choice.StoredElevation.HasValue)
            {
                SetNumericValue(nudEndElevation, choice.StoredElevation.Value);
            }
        }



        /// <summary>
        /// Returns early when nothing has been loaded. Selection changes during start-up and before
        /// the first import therefore do not overwrite the status text. Scale factor overrides are
        /// not cleared here.
        /// </summary>
        private void InvalidateCalculationData(string message)
        {
            if (!_dataLoaded && (_allRows == null || _allRows.Count == 0))
                return;

            _dataLoaded = false;
            _legs.Clear();
            _sessionSummaries.Clear();
            _allRows.Clear();
            // Rebinds the grid to the now empty _allRows.
            ApplyViewFilter();
            UpdateSaveElevationsButtonState();

            if (lblStatus != null && !string.IsNullOrWhiteSpace(message))
                lblStatus.Text = message;
        }
        /// <summary>
        /// Does nothing for a chain without usable legs. Only the direction flag flips; the
        /// selected start and end points stay as they are, which is why the status asks the user to
        /// check them.
        /// </summary>
        private void btnReverse_Click(object sender, EventArgs e)
        {
            RasatPoligonChainDefinition chain = GetSelectedChain();
            List<TrigNivelmanLegDefinition> baseLegs = BuildLegs(chain, false);
            if (baseLegs.Count == 0) return;

            _reverseChain = !_reverseChain;
            UpdateReverseButtonText();
            UpdateChainPointLabels();
            InvalidateCalculationData("Zincir yönü değiştirildi. Sabit nokta bağlantılarını kontrol edip Data Import yapın.");
        }

        /// <summary>
        /// Returns "" when nothing is selected. That never matches in SelectEndpointByName, so the
        /// combo falls back to its default.
        /// </summary>
        private static string GetSelectedEndpointName(ComboBox comboBox)
        {
            EndpointChoice choice = comboBox == null ? null : comboBox.SelectedItem as EndpointChoice;
            return choice == null ? "" : choice.Name;
        }

        /// <summary>
        /// Selects the first item whose name matches under SamePoint. Blank names never match, so
        /// the blank end entry is never restored by name.
        /// </summary>
        private static bool SelectEndpointByName(ComboBox comboBox, string name)
        {
            if (comboBox == null || string.IsNullOrWhiteSpace(name)) return false;
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                EndpointChoice choice = comboBox.Items[i] as EndpointChoice;
                if (choice != null && SamePoint(choice.Name, name))
                {
                    comboBox.SelectedIndex = i;
                    return true;
                }
            }
            return false;
        }

        private void UpdateReverseButtonText()
        {
            btnReverse.Text = _reverseChain ? "Zincir Ters (Normale Çevir)" : "Zinciri Ters Çevir";
        }

        /// <summary>
        /// Shows the first DN and last BN in the current direction. The status summary names any
        /// extra leg needed, for example "Özel başlangıç bağı: K1 → P1" when start K1 differs from
        /// first point P1. It is written only when legs exist and no data is loaded, so the
        /// calculation summary set by Recalculate is not replaced.
        /// </summary>
        private void UpdateChainPointLabels()
        {
            List<TrigNivelmanLegDefinition> currentLegs = BuildLegs(GetSelectedChain(), _reverseChain);
            string firstPoint = currentLegs.Count == 0 ? "" : currentLegs[0].DN;
            string lastPoint = currentLegs.Count == 0 ? "" : currentLegs[currentLegs.Count - 1].BN;

            if (lblFirstChainPoint != null) lblFirstChainPoint.Text = firstPoint;
            if (lblLastChainPoint != null) lblLastChainPoint.Text = lastPoint;

            EndpointChoice startChoice = cmbStartPoint == null ? null : cmbStartPoint.SelectedItem as EndpointChoice;
            EndpointChoice endChoice = cmbEndPoint == null ? null : cmbEndPoint.SelectedItem as EndpointChoice;
            string startSummary = startChoice == null || string.IsNullOrWhiteSpace(startChoice.Name)
                ? "Başlangıç sabit noktası seçilmedi."
                : SamePoint(startChoice.Name, firstPoint)
                    ? "Başlangıç sabit noktası zincirin ilk noktasıdır."
                    : "Özel başlangıç bağı: " + startChoice.Name + " → " + firstPoint;
            string endSummary = "";
            if (chkKnownEnd != null && chkKnownEnd.Checked)
            {
                endSummary = endChoice == null || string.IsNullOrWhiteSpace(endChoice.Name)
                    ? " Bitiş sabit noktası seçilmedi."
                    : SamePoint(lastPoint, endChoice.Name)
                        ? " Bitiş sabit noktası zincirin son noktasıdır."
                        : " Özel bitiş bağı: " + lastPoint + " → " + endChoice.Name;
            }
            if (lblStatus != null && currentLegs.Count > 0 && !_dataLoaded)
            {
                lblStatus.Text = startSummary + endSummary;
            }
        }

        /// <summary>
        /// The last chain point label stays enabled in every case. The end point combo and its
        /// elevation apply only when the end connection is checked.
        /// </summary>
        private void UpdateEndControls()
        {
            bool enabled = chkKnownEnd != null && chkKnownEnd.Checked;
            if (lblLastChainPoint != null) lblLastChainPoint.Enabled = true;
            if (cmbEndPoint != null) cmbEndPoint.Enabled = enabled;
            if (nudEndElevation != null) nudEndElevation.Enabled = enabled;
        }

        private void btnImport_Click(object sender, EventArgs e)
        {
            ImportAndCalculate(true);
        }

        /// <summary>
        /// Runs in a fixed order. It validates the chain, start and, if checked, end point. It then
        /// builds the calculation legs, rejects a broken chain, and fetches session summaries for
        /// every set the legs draw from. Finally it sets scale factors and recalculates. When
        /// showMessages is false, as after a settings change, warnings go only to the status bar.
        /// </summary>
        private void ImportAndCalculate(bool showMessages)
        {
            RasatPoligonChainDefinition chain = GetSelectedChain();
            if (chain == null)
            {
                ShowWarning("Data Import için kayıtlı bir poligon zinciri seçin.", showMessages);
                return;
            }

            EndpointChoice startChoice = cmbStartPoint.SelectedItem as EndpointChoice;
            if (startChoice == null || string.IsNullOrWhiteSpace(startChoice.Name))
            {
                ShowWarning("Başlangıç için Sabit-Yaklaşık Koordinatlar listesinden bir sabit nokta seçin.", showMessages);
                return;
            }

            EndpointChoice endChoice = cmbEndPoint.SelectedItem as EndpointChoice;
            if (chkKnownEnd.Checked && (endChoice == null || string.IsNullOrWhiteSpace(endChoice.Name)))
            {
                ShowWarning("Bitiş sabit kot bağlantısı açık. Bitiş sabit noktasını seçin.", showMessages);
                return;
            }

            // The end name is passed even when the checkbox is off. BuildCalculationLegs ignores
            // it unless includeEndControlPoint is true.
            _legs = BuildCalculationLegs(chain, _reverseChain, startChoice.Name, chkKnownEnd.Checked, endChoice == null ? "" : endChoice.Name);
            string continuityError;
            if (!ValidateChainContinuity(_legs, out continuityError))
            {
                ShowWarning(continuityError, showMessages);
                return;
            }

            // The chain's own set plus each leg's source set. The HashSet keeps each id once even
            // when many legs share a set.
            HashSet<int> relevantSetIds = new HashSet<int>();
            relevantSetIds.Add(chain.SetId);
            foreach (TrigNivelmanLegDefinition leg in _legs)
            {
                if (leg.SourceSetId > 0) relevantSetIds.Add(leg.SourceSetId);
            }

            _sessionSummaries = _summaryService.BuildSessionSummaries(_database, relevantSetIds, _settings);
            // Only a user-started import drops the overrides. The silent re-import after a
            // settings change keeps them.
            if (showMessages)
                _scaleFactorOverrides.Clear();
            ApplyScaleFactorsToLegs();
            _dataLoaded = true;
            // An empty exclusion set means every session is used again. Sessions the user unticked
            // before this import are forgotten.
            Recalculate(new HashSet<string>(StringComparer.OrdinalIgnoreCase));

            if (_sessionSummaries.Count == 0 & showMessages)
            {
                MessageBox.Show(this,
                    "Seçili zincirin kaynak Path'lerinde Trimble, YDE veya YMK düşey audit verisi bulunamadı.",
                    "Trigonometrik Nivelman",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Without loaded data this performs a full import. Otherwise it recalculates with the
        /// sessions currently unticked in _allRows.
        /// </summary>
        private void btnCalculate_Click(object sender, EventArgs e)
        {
            if (!_dataLoaded)
            {
                ImportAndCalculate(true);
                return;
            }

            Recalculate(GetExcludedSessionKeys());
        }

        /// <summary>
        /// Returns without touching the grid when there are no legs. The start and end elevations
        /// come from the numeric boxes as doubles. The end elevation is passed even when the end
        /// connection is off, with the flag telling the service whether to use it.
        /// </summary>
        private void Recalculate(ISet<string> excludedKeys)
        {
            if (_legs == null || _legs.Count == 0) return;

            TrigNivelmanCalculationResult result = _calculationService.Calculate(
                _legs,
                _sessionSummaries,
                (double)nudStartElevation.Value,
                chkKnownEnd.Checked,
                (double)nudEndElevation.Value,
                _settings,
                excludedKeys);

            // Each row's source path shows the display name of its source set. Rows with no source
            // set, or an unknown one, keep whatever name the service gave them.
            Dictionary<int, string> setNames = BuildSetNameMap();
            foreach (TrigNivelmanGridRow row in result.Rows)
            {
                string sourcePath;
                if (row.SourceSetId > 0 && setNames.TryGetValue(row.SourceSetId, out sourcePath))
                {
                    row.SourcePathName = sourcePath;
                }
            }

            // _allRows is replaced, not merged. A null row list from the service becomes an empty
            // list, so the filter and save checks still work.
            _allRows = result.Rows == null ? new List<TrigNivelmanGridRow>() : result.Rows.ToList();
            ApplyViewFilter();
            UpdateSaveElevationsButtonState();

            lblStatus.Text = result.SummaryMessage;
            // _dataLoaded is true at this point, so this refreshes the point labels without
            // overwriting the summary message just written.
            UpdateChainPointLabels();
        }


        private void UpdateSaveElevationsButtonState()
        {
            if (btnSaveElevations == null) return;
            btnSaveElevations.Enabled = GetSavableElevationRows().Count > 0;
        }

        /// <summary>
        /// Savable rows are start point rows and leg summary rows that carry an adjusted or a
        /// calculated elevation. Session and end check rows are never saved.
        /// </summary>
        private List<TrigNivelmanGridRow> GetSavableElevationRows()
        {
            if (_allRows == null) return new List<TrigNivelmanGridRow>();

            return _allRows
                .Where(x => x != null && (x.RowType == TrigNivelmanRowType.BaslangicNoktasi || x.RowType == TrigNivelmanRowType.BagOzeti)
                    && (x.AdjustedElevation.HasValue || x.CalculatedElevation.HasValue))
                .ToList();
        }

        /// <summary>
        /// Converts the savable rows into one elevation per point name and replaces every stored
        /// elevation of this chain with them. It then persists the database, restoring the previous
        /// entries in memory if persisting throws.
        /// </summary>
        private void btnSaveElevations_Click(object sender, EventArgs e)
        {
            RasatPoligonChainDefinition chain = GetSelectedChain();
            if (chain == null)
            {
                MessageBox.Show(this, "Kotların bağlanacağı poligon zinciri seçili değil.", "Trigonometrik Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            List<TrigNivelmanGridRow> rows = GetSavableElevationRows();
            if (rows.Count == 0)
            {
                MessageBox.Show(this, "Kaydedilebilecek hesaplanmış kot bulunamadı. Önce Data Import ve Hesapla işlemini tamamlayın.", "Trigonometrik Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (_database.TrigNivelmanElevations == null)
            {
                _database.TrigNivelmanElevations = new List<RasatTrigNivelmanElevation>();
            }

            // New ids continue after the highest existing id. An empty list gives 1, and ids 3 and
            // 7 give 8. Ids are drawn even for entries later replaced in the dictionary, so saved
            // ids can have gaps.
            int nextId = _database.TrigNivelmanElevations
                .Where(x => x != null)
                .Select(x => x.Id)
                .DefaultIfEmpty(0)
                .Max() + 1;
            DateTime savedAt = DateTime.Now;
            string startControlName = GetSelectedEndpointName(cmbStartPoint);
            string endControlName = chkKnownEnd.Checked ? GetSelectedEndpointName(cmbEndPoint) : "";

            Dictionary<string, RasatTrigNivelmanElevation> unique = new Dictionary<string, RasatTrigNivelmanElevation>(StringComparer.OrdinalIgnoreCase);
            // Rows are processed in sequence order. A start row names its DN and a leg row its BN.
            // A later row for the same name replaces the earlier one, unless the earlier one came
            // from the start point. So if a closing leg ends back at the start point, the start
            // elevation is kept and the leg's value is dropped.
            foreach (TrigNivelmanGridRow row in rows.OrderBy(x => x.SequenceNo))
            {
                string pointName = row.RowType == TrigNivelmanRowType.BaslangicNoktasi ? row.DN : row.BN;
                pointName = pointName == null ? "" : pointName.Trim();
                if (string.IsNullOrWhiteSpace(pointName)) continue;

                // The adjusted elevation wins over the calculated one. The kind stored below
                // follows the same choice.
                double? value = row.AdjustedElevation.HasValue ? row.AdjustedElevation : row.CalculatedElevation;
                if (!value.HasValue) continue;

                RasatTrigNivelmanElevation existing;
                if (unique.TryGetValue(pointName, out existing) &&
                    existing.ElevationKind == RasatTrigNivelmanElevationKind.BaslangicSabit)
                {
                    continue;
                }

                unique[pointName] = new RasatTrigNivelmanElevation
                {
                    Id = nextId++,
                    SetId = chain.SetId,
                    PoligonChainId = chain.Id,
                    PoligonChainName = chain.Name == null ? "" : chain.Name,
                    PointName = pointName,
                    Elevation = value.Value,
                    CalculatedElevation = row.CalculatedElevation,
                    AdjustedElevation = row.AdjustedElevation,
                    ElevationKind = row.RowType == TrigNivelmanRowType.BaslangicNoktasi
                        ? RasatTrigNivelmanElevationKind.BaslangicSabit
                        : row.AdjustedElevation.HasValue
                            ? RasatTrigNivelmanElevationKind.Adjusted
                            : RasatTrigNivelmanElevationKind.Calculated,
                    ChainReversed = _reverseChain,
                    StartControlPointName = startControlName,
                    EndControlPointName = endControlName,
                    SavedAt = savedAt
                };
            }

            if (unique.Count == 0)
            {
                MessageBox.Show(this, "Kaydedilecek geçerli nokta kotu üretilemedi.", "Trigonometrik Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // A snapshot of this chain's current entries, used to restore the list if persisting
            // fails.
            List<RasatTrigNivelmanElevation> oldRows = _database.TrigNivelmanElevations
                .Where(x => x != null && x.PoligonChainId == chain.Id)
                .ToList();

            // Matching is by chain id only. All earlier entries of this chain are replaced by the
            // new set, which is sorted by point name.
            _database.TrigNivelmanElevations.RemoveAll(x => x != null && x.PoligonChainId == chain.Id);
            _database.TrigNivelmanElevations.AddRange(unique.Values.OrderBy(x => x.PointName));

            try
            {
                SaveDatabase();
            }
            catch (Exception ex)
            {
                // Undoes the in-memory replacement so the list again holds the chain's previous
                // entries before the error is shown.
                _database.TrigNivelmanElevations.RemoveAll(x => x != null && x.PoligonChainId == chain.Id);
                _database.TrigNivelmanElevations.AddRange(oldRows);
                MessageBox.Show(this, "Kotlar kaydedilemedi:" + Environment.NewLine + ex.Message, "Trigonometrik Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            int adjustedCount = unique.Values.Count(x => x.ElevationKind == RasatTrigNivelmanElevationKind.Adjusted);
            int calculatedCount = unique.Values.Count(x => x.ElevationKind == RasatTrigNivelmanElevationKind.Calculated);
            lblStatus.Text = unique.Count.ToString(CultureInfo.CurrentCulture) + " nokta kotu zincire kaydedildi. Poligon hesabına bu zincir gönderildiğinde eşleşen COGO noktalarının Z değeri kullanılacaktır.";
            MessageBox.Show(this,
                "Kotlar kaydedildi." + Environment.NewLine + Environment.NewLine +
                "Zincir: " + chain.Name + Environment.NewLine +
                "Toplam nokta: " + unique.Count.ToString(CultureInfo.CurrentCulture) + Environment.NewLine +
                "Dengeli kot: " + adjustedCount.ToString(CultureInfo.CurrentCulture) + Environment.NewLine +
                "Hesaplanan kot: " + calculatedCount.ToString(CultureInfo.CurrentCulture),
                "Trigonometrik Nivelman",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Uses the injected repository when there is one. Otherwise each save builds a
        /// HybridRasatRepository from the current storage settings.
        /// </summary>
        private void SaveDatabase()
        {
            if (_repository != null)
            {
                _repository.Save(_database);
            }
            else
            {
                IRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
                repository.Save(_database);
            }
        }



        /// <summary>
        /// Rebuilds the bound list from _allRows. Index 0 drops session rows; any other index shows
        /// all rows. The DataSource is cleared before the new list is set, and _updatingGrid stays
        /// true throughout, so value-changed events during rebinding are ignored.
        /// </summary>
        private void ApplyViewFilter()
        {
            if (dgv == null) return;

            IEnumerable<TrigNivelmanGridRow> rows = _allRows ?? Enumerable.Empty<TrigNivelmanGridRow>();
            bool showOnlyChain = cmbViewFilter != null && cmbViewFilter.SelectedIndex == 0;
            if (showOnlyChain)
            {
                rows = rows.Where(x => x != null && x.RowType != TrigNivelmanRowType.Oturum);
            }

            _updatingGrid = true;
            try
            {
                dgv.DataSource = null;
                _gridRows = new BindingList<TrigNivelmanGridRow>(rows.ToList());
                dgv.DataSource = _gridRows;
                UpdateGridColumnVisibility(showOnlyChain);
            }
            finally
            {
                _updatingGrid = false;
            }
        }

        /// <summary>
        /// In chain-only view, session-specific columns are hidden, including the Kullan checkbox
        /// and the direction text; they reappear in the all-readings view.
        /// </summary>
        private void UpdateGridColumnVisibility(bool showOnlyChain)
        {
            if (dgv == null) return;
            string[] sessionOnlyColumns = new string[]
            {
                "IncludeInCalculation", "SessionDate", "SourceKind", "CalculationMethod",
                "VerticalAngleSpreadGon", "DistanceSpreadMeters", "DirectHeightDifference",
                "RawDeltaHeight", "ChainDirectionDeltaHeight", "ActiveReadingCount"
            };
            foreach (string name in sessionOnlyColumns)
            {
                DataGridViewColumn col = dgv.Columns[name];
                if (col != null) col.Visible = !showOnlyChain;
            }

            DataGridViewColumn directionColumn = dgv.Columns["DirectionText"];
            if (directionColumn != null) directionColumn.Visible = !showOnlyChain;
        }

        /// <summary>
        /// Collects the keys of session rows whose Kullan box is unticked. Reading _allRows rather
        /// than the grid keeps exclusions in force while session rows are hidden by the view
        /// filter. Rows with a blank key cannot be excluded.
        /// </summary>
        private HashSet<string> GetExcludedSessionKeys()
        {
            HashSet<string> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_allRows == null) return excluded;

            foreach (TrigNivelmanGridRow row in _allRows)
            {
                if (row.RowType == TrigNivelmanRowType.Oturum &&
                    !row.IncludeInCalculation &&
                    !string.IsNullOrWhiteSpace(row.SessionKey))
                {
                    excluded.Add(row.SessionKey);
                }
            }

            return excluded;
        }

        /// <summary>
        /// Cancelling the dialog leaves the settings untouched. After OK with data loaded, a silent
        /// re-import follows because the session summaries depend on the settings. That keeps scale
        /// factor overrides but resets unticked sessions.
        /// </summary>
        private void btnSettings_Click(object sender, EventArgs e)
        {
            using (TrigNivelmanToleranceDialog dialog = new TrigNivelmanToleranceDialog(_settings))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _settings = dialog.Settings;
            }

            if (_dataLoaded)
                ImportAndCalculate(false);
        }

        /// <summary>
        /// Exports only the rows currently bound, so the chain-only view exports no session rows.
        /// Fields are separated by semicolons and text is quoted by Csv. Numbers use invariant
        /// culture with fixed formats and no plus sign. The file is written as UTF-8 with a byte
        /// order mark.
        /// </summary>
        private void btnExport_Click(object sender, EventArgs e)
        {
            if (_gridRows == null || _gridRows.Count == 0)
            {
                MessageBox.Show(this, "Export edilecek hesap tablosu bulunamadı.", "CSV Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = "Trigonometrik Nivelman CSV Export";
            dialog.Filter = "CSV (*.csv)|*.csv|Metin (*.txt)|*.txt";
            dialog.DefaultExt = "csv";
            dialog.AddExtension = true;
            // The default file name uses the current time in invariant culture, for example
            // "TrigonometrikNivelman_20240105_0930.csv" for 09:30 on 5 January.
            dialog.FileName = "TrigonometrikNivelman_" + DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".csv";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            List<string> lines = new List<string>();
            lines.Add(string.Join(";", new string[]
            {
                "No", "Bağ", "Satır Tipi", "Kullan", "Oturum", "DN", "BN", "Yön", "Kaynak Path", "Kaynak", "Hesap Yöntemi",
                "Düşey Açı Z gon", "Z Farkı", "YM Faktörsüz", "Ölçek Faktörü", "YM Hesap", "YM Farkı", "Alet Yüksekliği", "Hedef Yüksekliği",
                "Doğrudan dH", "Oturum dH", "Zincir dH", "Bağ Ort dH",
                "Kontrol Farkı", "Tolerans", "Başlangıç Kotu", "Hesaplanan Kot", "Düzeltme", "Dengeli Kot", "Okuma", "Durum", "Açıklama"
            }));

            foreach (TrigNivelmanGridRow row in _gridRows)
            {
                lines.Add(string.Join(";", new string[]
                {
                    row.SequenceNo.ToString(CultureInfo.InvariantCulture),
                    row.LegNo.ToString(CultureInfo.InvariantCulture),
                    Csv(row.RowTypeText),
                    row.IncludeInCalculation ? "1" : "0",
                    row.SessionDate.HasValue ? row.SessionDate.Value.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : "",
                    Csv(row.DN),
                    Csv(row.BN),
                    Csv(row.DirectionText),
                    Csv(row.SourcePathName),
                    Csv(row.SourceKind),
                    Csv(row.CalculationMethod),
                    F(row.MeanVerticalAngleGon, "0.00000"),
                    F(row.VerticalAngleSpreadGon, "0.00000"),
                    F(row.MeanHorizontalDistance, "0.0000"),
                    F(row.ScaleFactor, "0.00000000"),
                    F(row.CalculationHorizontalDistance, "0.0000"),
                    F(row.DistanceSpreadMeters, "0.0000"),
                    F(row.InstrumentHeight, "0.0000"),
                    F(row.TargetHeight, "0.0000"),
                    F(row.DirectHeightDifference, "0.0000"),
                    F(row.RawDeltaHeight, "0.0000"),
                    F(row.ChainDirectionDeltaHeight, "0.0000"),
                    F(row.AcceptedLegDeltaHeight, "0.0000"),
                    F(row.ReciprocalDifference, "0.0000"),
                    F(row.AllowedTolerance, "0.0000"),
                    F(row.StartElevation, "0.0000"),
                    F(row.CalculatedElevation, "0.0000"),
                    F(row.Correction, "0.0000"),
                    F(row.AdjustedElevation, "0.0000"),
                    row.ActiveReadingCount.ToString(CultureInfo.InvariantCulture),
                    Csv(row.Status),
                    Csv(row.Description)
                }));
            }

            File.WriteAllLines(dialog.FileName, lines.ToArray(), new UTF8Encoding(true));
            MessageBox.Show(this, "CSV export tamamlandı.", "CSV Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The "1 yap" items store an override of 1. The "orijinaline döndür" items remove the
        /// override, after which ApplyScaleFactorsToLegs applies the set policy first. A ForceUnity
        /// set therefore stays at 1 after a restore.
        /// </summary>
        private void InitializeScaleFactorContextMenu()
        {
            _scaleFactorMenu = new ContextMenuStrip();
            ToolStripMenuItem setSelectedOriginal = new ToolStripMenuItem("Seçili faktörü 1 yap");
            ToolStripMenuItem restoreSelectedOriginal = new ToolStripMenuItem("Seçili faktörü orijinaline döndür");
            ToolStripSeparator separator = new ToolStripSeparator();
            ToolStripMenuItem setAllOriginal = new ToolStripMenuItem("Tüm faktörleri 1 yap");
            ToolStripMenuItem restoreAllOriginal = new ToolStripMenuItem("Tüm faktörleri orijinaline döndür");

            setSelectedOriginal.Click += delegate { SetSelectedScaleFactors(false); };
            restoreSelectedOriginal.Click += delegate { SetSelectedScaleFactors(true); };
            setAllOriginal.Click += delegate { SetAllScaleFactors(false); };
            restoreAllOriginal.Click += delegate { SetAllScaleFactors(true); };

            _scaleFactorMenu.Items.Add(setSelectedOriginal);
            _scaleFactorMenu.Items.Add(restoreSelectedOriginal);
            _scaleFactorMenu.Items.Add(separator);
            _scaleFactorMenu.Items.Add(setAllOriginal);
            _scaleFactorMenu.Items.Add(restoreAllOriginal);
        }

        /// <summary>
        /// Acts only on a right-click over a data cell in the ScaleFactor column. Right-clicking a
        /// row that is already selected keeps a multi-row selection; otherwise that row alone is
        /// selected. The menu opens at the cursor position converted to grid coordinates.
        /// </summary>
        private void dgv_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0 || dgv == null)
                return;

            DataGridViewColumn column = dgv.Columns[e.ColumnIndex];
            if (column == null || column.Name != "ScaleFactor")
                return;

            if (!dgv.Rows[e.RowIndex].Selected)
            {
                dgv.ClearSelection();
                dgv.Rows[e.RowIndex].Selected = true;
            }

            dgv.CurrentCell = dgv.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (_scaleFactorMenu != null)
            {
                _scaleFactorMenu.Show(dgv, dgv.PointToClient(Cursor.Position));
            }
        }

        /// <summary>
        /// Order of precedence for each leg: a user override, then a ForceUnity set (1), then a
        /// ForceManual set whose factor is positive and finite, then the original factor. A missing
        /// or non-positive original becomes 1. For example, ForceManual with a manual factor of 0
        /// falls through to the original.
        /// </summary>
        private void ApplyScaleFactorsToLegs()
        {
            if (_legs == null || _legs.Count == 0) return;

            Dictionary<string, double> originalFactors = _scaleFactorService.BuildOriginalScaleFactors(_database, _legs, _sessionSummaries);

            foreach (TrigNivelmanLegDefinition leg in _legs)
            {
                if (leg == null) continue;
                string key = TrigNivelmanScaleFactorService.MakeLegKey(leg.SourceSetId, leg.DN, leg.BN);

                double original;
                if (!originalFactors.TryGetValue(key, out original) || original <= 0d)
                {
                    original = 1d;
                }

                leg.OriginalScaleFactor = original;

                double overrideFactor;
                if (_scaleFactorOverrides.TryGetValue(key, out overrideFactor))
                {
                    leg.ScaleFactor = overrideFactor;
                }
                else
                {
                    RasatSet set = _database.Sets == null
                        ? null
                        : _database.Sets.FirstOrDefault(x => x != null && x.Id == leg.SourceSetId);

                    if (set != null && set.YmScalePolicy == RasatYmScalePolicy.ForceUnity)
                    {
                        leg.ScaleFactor = 1d;
                    }
                    else if (set != null &&
                             set.YmScalePolicy == RasatYmScalePolicy.ForceManual &&
                             set.ManualYmScaleFactor > 0d &&
                             !double.IsNaN(set.ManualYmScaleFactor) &&
                             !double.IsInfinity(set.ManualYmScaleFactor))
                    {
                        leg.ScaleFactor = set.ManualYmScaleFactor;
                    }
                    else
                    {
                        leg.ScaleFactor = original;
                    }
                }
            }
        }

        /// <summary>
        /// Collects the distinct positive leg numbers of the selected grid rows. Rows with LegNo of
        /// zero or less are skipped. When nothing usable is selected, the current row is tried.
        /// </summary>
        private List<int> GetSelectedLegNumbers()
        {
            List<int> legNumbers = new List<int>();
            if (dgv == null) return legNumbers;

            IEnumerable<DataGridViewRow> selectedRows = dgv.SelectedRows.Cast<DataGridViewRow>();
            foreach (DataGridViewRow dataGridViewRow in selectedRows)
            {
                TrigNivelmanGridRow row = dataGridViewRow.DataBoundItem as TrigNivelmanGridRow;
                if (row != null && row.LegNo > 0 && !legNumbers.Contains(row.LegNo))
                {
                    legNumbers.Add(row.LegNo);
                }
            }

            if (legNumbers.Count == 0 && dgv.CurrentRow != null)
            {
                TrigNivelmanGridRow current = dgv.CurrentRow.DataBoundItem as TrigNivelmanGridRow;
                if (current != null && current.LegNo > 0) legNumbers.Add(current.LegNo);
            }

            return legNumbers;
        }

        private void SetSelectedScaleFactors(bool restoreOriginal)
        {
            List<int> legNumbers = GetSelectedLegNumbers();
            if (legNumbers.Count == 0) return;
            SetScaleFactors(legNumbers, restoreOriginal);
        }

        /// <summary>
        /// Leg numbers 1..Count cover every calculation leg, including the extra control point
        /// legs.
        /// </summary>
        private void SetAllScaleFactors(bool restoreOriginal)
        {
            if (_legs == null || _legs.Count == 0) return;
            SetScaleFactors(Enumerable.Range(1, _legs.Count).ToList(), restoreOriginal);
        }

        /// <summary>
        /// Keys that already have the requested state still count as changed, so a recalculation
        /// follows. Leg numbers outside 1..Count are ignored.
        /// </summary>
        private void SetScaleFactors(IEnumerable<int> legNumbers, bool restoreOriginal)
        {
            if (_legs == null) return;
            HashSet<string> changedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (int legNo in legNumbers.Distinct())
            {
                int zeroIndex = legNo - 1;
                if (zeroIndex < 0 || zeroIndex >= _legs.Count) continue;
                TrigNivelmanLegDefinition leg = _legs[zeroIndex];
                if (leg == null) continue;

                string key = TrigNivelmanScaleFactorService.MakeLegKey(leg.SourceSetId, leg.DN, leg.BN);
                changedKeys.Add(key);

                if (restoreOriginal)
                    _scaleFactorOverrides.Remove(key);
                else
                    _scaleFactorOverrides[key] = 1d;
            }

            if (changedKeys.Count == 0) return;

            // Exclusions are read before Recalculate replaces _allRows. The user's unticked
            // sessions then survive a scale factor change.
            HashSet<string> excluded = GetExcludedSessionKeys();
            ApplyScaleFactorsToLegs();
            Recalculate(excluded);
        }

        /// <summary>
        /// Reacts only to changes in the Kullan column of session rows. The recalculation is queued
        /// with BeginInvoke, so the grid finishes handling the edit before Recalculate replaces its
        /// DataSource.
        /// </summary>
        private void dgv_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_updatingGrid || e.RowIndex < 0 || e.ColumnIndex < 0) return;

            DataGridViewColumn column = dgv.Columns[e.ColumnIndex];
            if (column == null || column.DataPropertyName != "IncludeInCalculation") return;

            TrigNivelmanGridRow row = dgv.Rows[e.RowIndex].DataBoundItem as TrigNivelmanGridRow;
            if (row == null || row.RowType != TrigNivelmanRowType.Oturum) return;

            BeginInvoke((MethodInvoker)delegate
            {
                Recalculate(GetExcludedSessionKeys());
            });
        }

        /// <summary>
        /// Row colour follows row type first: start point rows, leg summary rows, and end check
        /// rows (red when the status contains "Aşıldı"). For other rows it follows keywords in the
        /// status: failures in red, one-way or check rows in yellow, and exactly "Uygun" in green.
        /// The scale cell and the checkbox's read-only state are set for every row.
        /// </summary>
        private void dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= dgv.Rows.Count) return;
            TrigNivelmanGridRow row = dgv.Rows[e.RowIndex].DataBoundItem as TrigNivelmanGridRow;
            if (row == null) return;

            DataGridViewRow gridRow = dgv.Rows[e.RowIndex];

            if (row.RowType == TrigNivelmanRowType.BaslangicNoktasi)
            {
                gridRow.DefaultCellStyle.BackColor = Color.Gainsboro;
                gridRow.DefaultCellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
            }
            else if (row.RowType == TrigNivelmanRowType.BagOzeti)
            {
                gridRow.DefaultCellStyle.BackColor = Color.LightCyan;
                gridRow.DefaultCellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
            }
            else if (row.RowType == TrigNivelmanRowType.BitisKontrolu)
            {
                gridRow.DefaultCellStyle.BackColor = row.Status.IndexOf("Aşıldı", StringComparison.OrdinalIgnoreCase) >= 0 ? Color.MistyRose : Color.Honeydew;
                gridRow.DefaultCellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
            }
            else if (row.Status.IndexOf("Aşıldı", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     row.Status.IndexOf("Hesaplanamadı", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     row.Status.IndexOf("Eksik", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                gridRow.DefaultCellStyle.BackColor = Color.MistyRose;
            }
            else if (row.Status.IndexOf("Tek Yönlü", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     row.Status.IndexOf("Kontrol", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                gridRow.DefaultCellStyle.BackColor = Color.LemonChiffon;
            }
            else if (row.Status == "Uygun")
            {
                gridRow.DefaultCellStyle.BackColor = Color.Honeydew;
            }


            DataGridViewColumn scaleColumn = dgv.Columns["ScaleFactor"];
            if (scaleColumn != null)
            {
                DataGridViewCell scaleCell = gridRow.Cells[scaleColumn.Index];
                // A gold cell marks a factor that differs from the original by more than 1e-12,
                // for example 1 against an original of 0.99985. The tooltip's source comes from
                // the set policy, and "Kullanıcı override" is shown when the set has neither
                // forced policy.
                if (row.ScaleFactor.HasValue && row.OriginalScaleFactor.HasValue &&
                    Math.Abs(row.ScaleFactor.Value - row.OriginalScaleFactor.Value) > 0.000000000001d)
                {
                    scaleCell.Style.BackColor = Color.Gold;
                    RasatSet set = _database.Sets == null ? null : _database.Sets.FirstOrDefault(x => x != null && x.Id == row.SourceSetId);
                    string source = set != null && set.YmScalePolicy == RasatYmScalePolicy.ForceUnity
                        ? "Path politikası: k=1"
                        : set != null && set.YmScalePolicy == RasatYmScalePolicy.ForceManual
                            ? "Path politikası: manuel k=" + set.ManualYmScaleFactor.ToString("0.00000000", CultureInfo.CurrentCulture)
                            : "Kullanıcı override";
                    scaleCell.ToolTipText = "Orijinal faktör: " + row.OriginalScaleFactor.Value.ToString("0.00000000", CultureInfo.CurrentCulture) +
                        Environment.NewLine + source;
                }
                else
                {
                    scaleCell.Style.BackColor = Color.Empty;
                    scaleCell.ToolTipText = "Sağ tıklayarak faktörü 1 yapabilir veya orijinaline döndürebilirsiniz.";
                }
            }

            DataGridViewColumn includeColumn = dgv.Columns["IncludeInCalculation"];
            if (includeColumn != null)
            {
                DataGridViewCell cell = gridRow.Cells[includeColumn.Index];
                // Only session rows can be ticked or unticked. On every other row type the
                // checkbox is read-only.
                cell.ReadOnly = row.RowType != TrigNivelmanRowType.Oturum;
            }
        }

        /// <summary>
        /// Adds a leg from the start control point to the first chain point when the two differ.
        /// When the end connection is on and the points differ, it adds a leg from the last chain
        /// point to the end control point. For example, chain P1→P2→P3 with start K1 and end K2
        /// gives K1→P1, P1→P2, P2→P3, P3→K2, numbered 1 to 4. Extra legs have PointId 0 and take
        /// the neighbouring leg's source set, or the chain's set.
        /// </summary>
        private List<TrigNivelmanLegDefinition> BuildCalculationLegs(RasatPoligonChainDefinition chain, bool reverse, string startControlPointName, bool includeEndControlPoint, string endControlPointName)
        {
            List<TrigNivelmanLegDefinition> baseLegs = BuildLegs(chain, reverse);
            List<TrigNivelmanLegDefinition> result = new List<TrigNivelmanLegDefinition>();
            if (baseLegs.Count == 0) return result;

            string firstSectionPoint = baseLegs[0].DN;
            string lastSectionPoint = baseLegs[baseLegs.Count - 1].BN;

            if (!string.IsNullOrWhiteSpace(startControlPointName) &&
                !SamePoint(startControlPointName, firstSectionPoint))
            {
                result.Add(new TrigNivelmanLegDefinition
                {
                    SourceSetId = baseLegs[0].SourceSetId > 0 ? baseLegs[0].SourceSetId : chain.SetId,
                    PointId = 0,
                    DN = startControlPointName.Trim(),
                    BN = firstSectionPoint
                });
            }

            result.AddRange(baseLegs);

            if (includeEndControlPoint &&
                !string.IsNullOrWhiteSpace(endControlPointName) &&
                !SamePoint(lastSectionPoint, endControlPointName))
            {
                TrigNivelmanLegDefinition last = baseLegs[baseLegs.Count - 1];
                result.Add(new TrigNivelmanLegDefinition
                {
                    SourceSetId = last.SourceSetId > 0 ? last.SourceSetId : chain.SetId,
                    PointId = 0,
                    DN = lastSectionPoint,
                    BN = endControlPointName.Trim()
                });
            }

            for (int i = 0; i < result.Count; i++) result[i].OrderNo = i + 1;
            return result;
        }

        /// <summary>
        /// Orders items by OrderNo, skips items missing DN or BN, and trims names. Forward legs
        /// keep the items' own OrderNo values. When reversed, the list is turned around, DN and BN
        /// are swapped, and the legs are renumbered from 1. For example, A→B and B→C become C→B (1)
        /// and B→A (2).
        /// </summary>
        private List<TrigNivelmanLegDefinition> BuildLegs(RasatPoligonChainDefinition chain, bool reverse)
        {
            List<TrigNivelmanLegDefinition> result = new List<TrigNivelmanLegDefinition>();
            if (chain == null || chain.Items == null) return result;

            List<RasatPoligonChainItem> items = chain.Items
                .Where(x => x != null)
                .OrderBy(x => x.OrderNo)
                .ToList();

            foreach (RasatPoligonChainItem item in items)
            {
                if (string.IsNullOrWhiteSpace(item.DN) || string.IsNullOrWhiteSpace(item.BN)) continue;
                result.Add(new TrigNivelmanLegDefinition
                {
                    OrderNo = item.OrderNo,
                    SourceSetId = GetChainItemSourceSetId(item, chain.SetId),
                    PointId = item.PointId,
                    DN = item.DN.Trim(),
                    BN = item.BN.Trim()
                });
            }

            if (!reverse) return result;

            result.Reverse();
            foreach (TrigNivelmanLegDefinition leg in result)
            {
                string oldDn = leg.DN;
                leg.DN = leg.BN;
                leg.BN = oldDn;
            }

            for (int i = 0; i < result.Count; i++) result[i].OrderNo = i + 1;
            return result;
        }

        /// <summary>
        /// Reads a property named SourceSetId through reflection and accepts any value whose
        /// invariant text parses as a positive integer. For example, 12 or "12" gives 12. A missing
        /// property, null, 0 or text that is not a number gives the chain's set.
        /// </summary>
        private static int GetChainItemSourceSetId(RasatPoligonChainItem item, int fallbackSetId)
        {
            if (item == null) return fallbackSetId;

            PropertyInfo property = item.GetType().GetProperty("SourceSetId");
            if (property == null) return fallbackSetId;

            object value = property.GetValue(item, null);
            int sourceSetId;
            if (value != null && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out sourceSetId) && sourceSetId > 0)
            {
                return sourceSetId;
            }

            return fallbackSetId;
        }

        /// <summary>
        /// Each leg must start where the previous one ended, compared with SamePoint. For example,
        /// A→B then B→C passes, while A→B then C→D fails with a message naming both legs. An empty
        /// list is also an error.
        /// </summary>
        private static bool ValidateChainContinuity(IList<TrigNivelmanLegDefinition> legs, out string error)
        {
            error = "";
            if (legs == null || legs.Count == 0)
            {
                error = "Seçili poligon zincirinde kullanılabilir DN-BN satırı yok.";
                return false;
            }

            for (int i = 1; i < legs.Count; i++)
            {
                if (!SamePoint(legs[i - 1].BN, legs[i].DN))
                {
                    error = "Poligon zinciri kesintili: " + legs[i - 1].DN + " → " + legs[i - 1].BN + " satırından sonra " + legs[i].DN + " → " + legs[i].BN + " geliyor.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps set id to display name for every set, active or not. If an id appears more than
        /// once, the first set wins.
        /// </summary>
        private Dictionary<int, string> BuildSetNameMap()
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            if (_database.Sets == null) return result;

            foreach (RasatSet set in _database.Sets.Where(x => x != null))
            {
                if (!result.ContainsKey(set.Id)) result.Add(set.Id, set.DisplayName);
            }
            return result;
        }

        private int GetSelectedSetId()
        {
            SetChoice choice = cmbSet.SelectedItem as SetChoice;
            return choice == null ? 0 : choice.Id;
        }

        private RasatPoligonChainDefinition GetSelectedChain()
        {
            ChainChoice choice = cmbChain.SelectedItem as ChainChoice;
            return choice == null ? null : choice.Chain;
        }

        /// <summary>
        /// Unlike the endpoint list, this search includes Approximate points. It returns the first
        /// active point whose name matches under SamePoint.
        /// </summary>
        private RasatControlPoint FindControlPoint(string name)
        {
            if (_database.ControlPoints == null) return null;
            return _database.ControlPoints.FirstOrDefault(x => x != null && x.IsActive && SamePoint(x.Name, name));
        }

        private static ComboBox CreateCombo(int width)
        {
            ComboBox combo = new ComboBox();
            combo.Width = width;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Margin = new Padding(3, 3, 8, 3);
            return combo;
        }

        private static Label CreatePointDisplayLabel(int width)
        {
            Label label = new Label();
            label.AutoSize = false;
            label.Width = width;
            label.Height = 24;
            label.BorderStyle = BorderStyle.FixedSingle;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Margin = new Padding(3, 3, 8, 3);
            return label;
        }

        /// <summary>
        /// Four decimals with a step of 0.001 and a range of ±1,000,000. SetNumericValue clamps
        /// stored elevations into this range.
        /// </summary>
        private static NumericUpDown CreateElevationBox()
        {
            NumericUpDown box = new NumericUpDown();
            box.Width = 120;
            box.DecimalPlaces = 4;
            box.Increment = new decimal(0.001);
            box.Minimum = new decimal(-1000000);
            box.Maximum = new decimal(1000000);
            box.ThousandsSeparator = true;
            box.Margin = new Padding(3, 3, 8, 3);
            return box;
        }

        private static Button CreateActionButton(string text, int width)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 27;
            button.Margin = new Padding(3, 3, 5, 3);
            return button;
        }

        /// <summary>
        /// Applies the header style now, then again when the grid's handle is created (queued),
        /// after each data binding completes, and whenever a column is added. The header setup thus
        /// holds through rebinding in ApplyViewFilter.
        /// </summary>
        private static void InstallTwoLineHeaderBehavior(DataGridView grid)
        {
            if (grid == null) return;

            ForceTwoLineColumnHeaders(grid);

            grid.HandleCreated += delegate(object sender, EventArgs e)
            {
                if (grid.IsDisposed) return;
                grid.BeginInvoke((MethodInvoker)delegate
                {
                    ForceTwoLineColumnHeaders(grid);
                });
            };

            grid.DataBindingComplete += delegate(object sender, DataGridViewBindingCompleteEventArgs e)
            {
                ForceTwoLineColumnHeaders(grid);
            };

            grid.ColumnAdded += delegate(object sender, DataGridViewColumnEventArgs e)
            {
                ForceTwoLineColumnHeaders(grid);
            };
        }

        /// <summary>
        /// Wraps and centres every header and fixes the header height at 54 pixels, enough for the
        /// two-line captions. The size mode is switched to EnableResizing so the height can be set,
        /// then to DisableResizing so it cannot be dragged.
        /// </summary>
        private static void ForceTwoLineColumnHeaders(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return;

            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (column == null) continue;
                column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
                column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            grid.ColumnHeadersHeight = 54;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        }

        private static void AddLabeledControl(FlowLayoutPanel panel, string text, Control control)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Margin = new Padding(3, 8, 3, 3);
            panel.Controls.Add(label);
            panel.Controls.Add(control);
        }

        /// <summary>
        /// Every text column is read-only and named after its bound property. A blank format leaves
        /// the default cell formatting.
        /// </summary>
        private static void AddTextColumn(DataGridView grid, string property, string header, int width, string format)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = property;
            column.DataPropertyName = property;
            column.HeaderText = header;
            column.Width = width;
            column.ReadOnly = true;
            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            if (!string.IsNullOrWhiteSpace(format)) column.DefaultCellStyle.Format = format;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Created editable. dgv_CellFormatting then locks it on rows that are not sessions.
        /// </summary>
        private static void AddCheckColumn(DataGridView grid, string property, string header, int width)
        {
            DataGridViewCheckBoxColumn column = new DataGridViewCheckBoxColumn();
            column.Name = property;
            column.DataPropertyName = property;
            column.HeaderText = header;
            column.Width = width;
            column.ReadOnly = false;
            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Point names match after trimming and ignoring case, with null treated as "". For
        /// example, " p1" equals "P1", and null equals "".
        /// </summary>
        private static bool SamePoint(string first, string second)
        {
            return string.Equals(first == null ? "" : first.Trim(), second == null ? "" : second.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Convert.ToDecimal throws on NaN, infinity or magnitudes beyond decimal; in those cases
        /// the box keeps its value. Other values are clamped, so 2,500,000 becomes 1,000,000.
        /// </summary>
        private static void SetNumericValue(NumericUpDown control, double value)
        {
            decimal dec;
            try { dec = Convert.ToDecimal(value); }
            catch { return; }
            if (dec < control.Minimum) dec = control.Minimum;
            if (dec > control.Maximum) dec = control.Maximum;
            control.Value = dec;
        }

        /// <summary>
        /// The status bar always shows the message. The dialog appears only for user-started
        /// actions.
        /// </summary>
        private void ShowWarning(string message, bool showDialog)
        {
            lblStatus.Text = message;
            if (showDialog)
            {
                MessageBox.Show(this, message, "Trigonometrik Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Every text field is quoted and inner quotes are doubled, so a semicolon inside a
        /// description does not split the column. For example, a"b becomes "a""b".
        /// </summary>
        private static string Csv(string value)
        {
            string text = value ?? "";
            text = text.Replace("\"", "\"\"");
            return "\"" + text + "\"";
        }

        /// <summary>
        /// Null becomes an empty field. Values are written in invariant culture, so 12.5 with
        /// "0.0000" gives "12.5000" whatever the user's regional settings.
        /// </summary>
        private static string F(double? value, string format)
        {
            return value.HasValue ? value.Value.ToString(format, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// The combo shows ToString, so the set's display name appears while Id identifies the set.
        /// </summary>
        private sealed class SetChoice
        {
            public int Id { get; set; }
            public string Text { get; set; }
            public SetChoice() { Text = ""; }
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Default chains get a star in front of their name. A chain with a blank name shows a
        /// generic caption.
        /// </summary>
        private sealed class ChainChoice
        {
            public RasatPoligonChainDefinition Chain { get; set; }
            public override string ToString()
            {
                if (Chain == null) return "";
                return (Chain.IsDefault ? "★ " : "") + (string.IsNullOrWhiteSpace(Chain.Name) ? "Poligon Zinciri" : Chain.Name);
            }
        }

        /// <summary>
        /// A blank Name is the "no selection" entry. A stored elevation is shown in brackets using
        /// the current culture. For example, K1 with 125.5 shows "K1  [125.5000]", or 125,5000
        /// where the culture uses a comma. A chain end that is not a control point and has no
        /// stored elevation is shown with "(zincir ucu)".
        /// </summary>
        private sealed class EndpointChoice
        {
            public string Name { get; set; }
            public double? StoredElevation { get; set; }
            public bool IsControlPoint { get; set; }

            public EndpointChoice() { Name = ""; }

            public override string ToString()
            {
                if (string.IsNullOrWhiteSpace(Name)) return "— Seçiniz —";
                if (StoredElevation.HasValue)
                {
                    return Name + "  [" + StoredElevation.Value.ToString("0.0000", CultureInfo.CurrentCulture) + "]";
                }
                return IsControlPoint ? Name : Name + "  (zincir ucu)";
            }
        }
    }
}
