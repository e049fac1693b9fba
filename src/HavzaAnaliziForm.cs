/*
 * A Windows Forms dialog hosted in AutoCAD for catchment analysis in two modes: one based on a
 * pipe network and one based on topography. This part of the partial class holds the state for
 * both modes, for saved hydrology analyses and for intersection results, and builds the
 * network-mode page. The constructor takes the active drawing first and then builds all controls.
 * After that it either shows an error state or loads surfaces and saved analyses from the drawing.
 * Two static helpers relate the terrain extent, the grid cell size and the number of cells, so a
 * raster grid can be kept within a cell budget.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using AcApp      = Autodesk.AutoCAD.ApplicationServices.Application;
// Core namespace'i açıkça almak için alias kullanıyoruz (MenuItem/Insert çakışmalarını önler)
using AcCore     = Autodesk.AutoCAD.ApplicationServices.Core;


namespace _valmeTia
{
    /// <summary>
    /// Havza alanları + Topografik Havza Analizi.
    /// </summary>
    internal sealed partial class HavzaAnaliziForm : Form
    {
        
        /// <summary>
        /// Captured once in the constructor and never reassigned, so the form stays bound to the
        /// drawing that was active when it opened. It is null when no drawing was open, and the
        /// constructor then disables the action buttons.
        /// </summary>
        private readonly Document _document;
        private bool _gridUpdating = false;
        /// <summary>
        /// The null-forgiving initialisers only silence nullable warnings. The network-mode
        /// controls are assigned in BuildInterface, which runs inside the constructor, so nothing
        /// may read them before construction finishes.
        /// </summary>
        private Button _btnOutlet = null!;
        private Button _btnBoundaries = null!;
        private Button _btnAnalyze = null!;
        private Button _btnHighlight = null!;
        private Button _btnExport = null!;
        private Button _btnClear = null!;
        private Label _lblOutlet = null!;
        private Label _lblBoundaries = null!;
        private Label _lblSummary = null!;
        private Label _lblStatus = null!;
        private NumericUpDown _numElevationTolerance = null!;
        private DataGridView _gridNodes = null!;
        private DataGridView _gridCatchments = null!;
        private TabControl _analysisModeTabs = null!;

        /// <summary>
        /// ObjectId.Null marks that no outlet manhole has been picked yet.
        /// </summary>
        private ObjectId _outletId = ObjectId.Null;
        private readonly List<ObjectId> _boundaryIds = new List<ObjectId>();
        /// <summary>
        /// Keys are compared ordinally and ignoring case, so two keys that differ only in letter
        /// case refer to the same node. The same comparer is used for the choices dictionary and
        /// the selected-handle set.
        /// </summary>
        private readonly Dictionary<string, NetworkNode> _nodes = new Dictionary<string, NetworkNode>(StringComparer.OrdinalIgnoreCase);
        private readonly List<NetworkEdge> _selectedEdges = new List<NetworkEdge>();
        private readonly List<CatchmentInfo> _catchments = new List<CatchmentInfo>();
        private readonly Dictionary<string, BacaChoice> _choices = new Dictionary<string, BacaChoice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unlike the neighbouring collections, this set is not readonly, so it can be replaced by
        /// a new instance instead of being cleared. Any replacement needs a case-insensitive
        /// comparer to keep lookups consistent with the node dictionary.
        /// </summary>
        private HashSet<string> _selectedNodeHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _hasCycle = false;
        private int _skippedPipeCount = 0;
        private bool _waitingForTopographicCommand = false;
        private Point3d? _topoOutletPoint = null;
        private Label _lblTopoOutlet = null!;
        private Label _lblTopoStatus = null!;
        private Button _btnTopoPickOutlet = null!;
        private Button _btnTopoWaterdrop = null!;
        private Button _btnTopoCatchment = null!;
        private Button _btnTopoRefresh = null!;
        private DataGridView _gridTopoInfo = null!;
        private NumericUpDown _numTopoGridSize = null!;
        private NumericUpDown _numTopoFillDepth = null!;
        private NumericUpDown _numTopoStreamThresholdHa = null!;
        private NumericUpDown _numTopoBasinThresholdHa = null!;
        private NumericUpDown _numTopoMainBasinThresholdHa = null!;
        private NumericUpDown _numTopoMinimumStreamLength = null!;
        private NumericUpDown _numTopoBoundarySmoothing = null!;
        private NumericUpDown _numTopoPondingMinimumDepth = null!;
        private NumericUpDown _numTopoPondingMinimumArea = null!;
        private NumericUpDown _numTopoPondingDisplayDepth = null!;
        private ComboBox _cmbTopoPondingDisplayMode = null!;
        private ComboBox _cmbTopoSurface = null!;
        private TextBox _txtTopoAnalysisName = null!;
        private CheckBox _chkTopoFillDepressions = null!;
        private CheckBox _chkTopoDrawBasins = null!;
        private CheckBox _chkTopoDrawStreams = null!;
        private CheckBox _chkTopoDrawFlowArrows = null!;
        private CheckBox _chkTopoDrawSubStreamArrows = null!;
        private CheckBox _chkTopoSnapBasinRidges = null!;
        private CheckBox _chkTopoSmoothStreams = null!;
        private CheckBox _chkTopoDrawPonding = null!;
        private CheckBox _chkTopoHatchPonding = null!;
        private CheckBox _chkTopoDrawSpillPaths = null!;
        private CheckBox _chkTopoColorBasins = null!;
        private CheckBox _chkTopoKeepPrevious = null!;
        private ProgressBar _topoFullProgress = null!;
        private Label _lblTopoFullProgress = null!;
        private Label _lblTopoFullSummary = null!;
        private Label _lblTopoAutoDefaults = null!;
        private DataGridView _gridTopoBasins = null!;
        private DataGridView _gridTopoPonding = null!;
        private DataGridView _gridTopoInfrastructure = null!;
        private Button _btnTopoFullAnalyze = null!;
        private Button _btnTopoFullCancel = null!;
        private Button _btnTopoFullExport = null!;
        private Button _btnTopoTransferToNetwork = null!;
        private Button _btnTopoSuggestInfrastructure = null!;
        private Button _btnTopoFullClear = null!;
        private bool _cancelTopographicFullAnalysis = false;
        private bool _loadingTopographicSurfaces = false;
        private bool _applyingTopographicAutoDefaults = false;
        private GridHydrologyModel? _topographicGridResult;
        private string _lastTopographicAutoDefaultsMessage = string.Empty;
        private readonly List<ObjectId> _topoWaterdropIds = new List<ObjectId>();
        private readonly List<ObjectId> _topoBasinBoundaryIds = new List<ObjectId>();
        private readonly List<ObjectId> _topoBasinHatchIds = new List<ObjectId>();
        private readonly List<ObjectId> _topoStreamObjectIds = new List<ObjectId>();
        private readonly List<ObjectId> _topoDecorationObjectIds = new List<ObjectId>();
        private readonly List<ObjectId> _topoInfrastructureObjectIds = new List<ObjectId>();
        /// <summary>
        /// Maps each drawn object back to the basin it came from, so a selection in the drawing can
        /// be resolved to its analysis data.
        /// </summary>
        private readonly Dictionary<ObjectId, GridHydrologyBasin> _topoTransferBasins = new Dictionary<ObjectId, GridHydrologyBasin>();
        /// <summary>
        /// Same idea for stream reaches: each drawn object id points to the reach it was generated
        /// from.
        /// </summary>
        private readonly Dictionary<ObjectId, GridHydrologyReach> _topoReachesByObject = new Dictionary<ObjectId, GridHydrologyReach>();
        private TabControl _topoMethodTabs = null!;
        private TreeView _treeHydrologyManager = null!;
        private bool _updatingHydrologyTree = false;
        private HydrologyAnalysisRecord? _activeHydrologyAnalysis;
        private readonly List<HydrologyAnalysisRecord> _hydrologyAnalyses = new List<HydrologyAnalysisRecord>();
        private Label _lblIntersectionObjects = null!;
        private DataGridView _gridIntersections = null!;
        private Button _btnPickIntersectionObjects = null!;
        private Button _btnAnalyzeIntersections = null!;
        private Button _btnExportIntersections = null!;
        private Button _btnClearIntersections = null!;
        private CheckBox _chkIntersectMainStreams = null!;
        private CheckBox _chkIntersectNormalStreams = null!;
        private CheckBox _chkIntersectSubStreams = null!;
        private readonly List<ObjectId> _intersectionSourceIds = new List<ObjectId>();
        private readonly List<ObjectId> _intersectionMarkerIds = new List<ObjectId>();
        private readonly List<HydrologyIntersectionResult> _intersectionResults = new List<HydrologyIntersectionResult>();

        public HavzaAnaliziForm()
        {
            // MdiActiveDocument is null when no drawing is open. It is read before BuildInterface,
            // but the interface is built in either case, so every control exists even on the error
            // path.
            _document = AcCore.Application.DocumentManager.MdiActiveDocument;
            BuildInterface();

            if (_document == null)
            {
                // Passing true presumably marks the status as an error. With no document, surfaces
                // and saved analyses are not loaded at all.
                SetStatus("Aktif çizim bulunamadı.", true);
                SetActionButtonsEnabled(false);
            }
            else
            {
                LoadTopographicSurfaces();
                LoadHydrologyAnalysesFromDrawing();
            }
        }

        /// <summary>
        /// Index 1 of the mode tabs is the "Topoğrafik Havza" page, because BuildInterface adds it
        /// second. Each switch is guarded, so a tab control that is missing or has fewer than two
        /// pages is left unchanged.
        /// </summary>
        public void OpenTopographicAnalysis()
        {
            if (_analysisModeTabs != null && _analysisModeTabs.TabPages.Count > 1)
                _analysisModeTabs.SelectedIndex = 1;

            if (_topoMethodTabs != null && _topoMethodTabs.TabPages.Count > 1)
                _topoMethodTabs.SelectedIndex = 1;
        }

        /// <summary>
        /// Returns the number of grid cells, columns times rows, needed to cover a width by height
        /// extent. Each axis is rounded up and is at least 1. Example: 1000 x 500 with a grid size
        /// of 2 gives 500 x 250 = 125,000 cells. A zero or negative grid size returns 0 instead of
        /// dividing by it.
        /// </summary>
        private static long CalculateRequestedGridCellCount(double width, double height, double gridSize)
        {
            if (gridSize <= 0.0) return 0L;

            // Math.Max keeps a zero or negative extent at one column, and likewise at one row on
            // the next line.
            long cols = Math.Max(1L, (long)Math.Ceiling(width / gridSize));
            long rows = Math.Max(1L, (long)Math.Ceiling(height / gridSize));
            return cols * rows;
        }

        /// <summary>
        /// Picks a square cell size so that the extent divided by the cell area comes close to the
        /// budget. Example: 3000 x 2000 with a budget of 1,800,000 gives sqrt(6,000,000 /
        /// 1,800,000) ≈ 1.826. That rounds up to 1.9, which needs ceil(3000/1.9) x ceil(2000/1.9) =
        /// 1579 x 1053 = 1,662,687 cells.
        /// </summary>
        private static double ComputeGridSizeForCellBudget(double width, double height, long maximumCellCount, double minimumGridSize)
        {
            // A zero or negative budget returns minimumGridSize as given, without the 1.0 floor or
            // the rounding applied further down.
            if (maximumCellCount <= 0L) return minimumGridSize;

            // The area is clamped to at least 1, so a degenerate extent still yields a finite
            // size. NaN inputs pass through Math.Max and are caught by the check below.
            double area = Math.Max(1.0, width * height);
            double recommended = Math.Sqrt(area / maximumCellCount);
            if (double.IsNaN(recommended) || double.IsInfinity(recommended) || recommended <= 0.0)
            {
                recommended = minimumGridSize;
            }

            // The caller's minimum wins over the budget-based size, so a large minimum can give
            // fewer cells than the budget allows.
            double adjusted = Math.Max(minimumGridSize, recommended);

            // A floor of 1 drawing unit applies even when minimumGridSize is smaller.
            if (adjusted < 1.0) adjusted = 1.0;
            // Rounds up to the next tenth and never down, so the rounding can only reduce the cell
            // count. Example: 1.826 becomes 1.9.
            return Math.Ceiling(adjusted * 10.0) / 10.0;
        }

        private void BuildInterface()
        {
            Text = "Havza Analizleri - Şebeke ve Topoğrafya";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(980, 620);
            Size = new Size(1220, 760);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            // The mode tabs fill the whole form. The network page is added first and the
            // topographic page second, and OpenTopographicAnalysis relies on that order.
            _analysisModeTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Padding = new Point(18, 5)
            };
            TabPage networkMode = new TabPage("Şebeke Havzası");
            TabPage topographicMode = new TabPage("Topoğrafik Havza");
            _analysisModeTabs.TabPages.Add(networkMode);
            _analysisModeTabs.TabPages.Add(topographicMode);
            Controls.Add(_analysisModeTabs);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(8)
            };
            // Network page rows, top to bottom: a 92-pixel toolbar, a 34-pixel status line, the
            // result grids filling the remaining height, and a 58-pixel button bar.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            networkMode.Controls.Add(root);

            topographicMode.Controls.Add(BuildTopographicPage());
            // Selecting index 1 makes the form open on the topographic page by default, even
            // though the network page is listed first.
            _analysisModeTabs.SelectedIndex = 1;

            TableLayoutPanel toolbar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 2,
                Padding = new Padding(0)
            };
            // The toolbar alternates fixed-width buttons with labels that share the leftover width
            // 50/50. The last two fixed columns hold the tolerance box and the analyse button.
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));

            _btnOutlet = CreateButton("Çıkış Bacasını Seç", BtnOutlet_Click);
            _btnBoundaries = CreateButton("Havza Sınırlarını Seç", BtnBoundaries_Click);
            _btnAnalyze = CreateButton("ANALİZ ET", BtnAnalyze_Click);
            _btnAnalyze.Font = new Font(Font, FontStyle.Bold);
            _lblOutlet = CreateValueLabel("Seçilmedi");
            _lblBoundaries = CreateValueLabel("0 kapalı polyline");

            FlowLayoutPanel tolerancePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 7, 0, 0)
            };
            tolerancePanel.Controls.Add(new Label { AutoSize = true, Text = "Kot toleransı:", Margin = new Padding(0, 5, 5, 0) });
            // The elevation tolerance ranges from 0 to 1 in steps of 0.001 and starts at 0.001. It
            // has three decimals to match that step.
            _numElevationTolerance = new NumericUpDown
            {
                DecimalPlaces = 3,
                Increment = 0.001m,
                Minimum = 0.0m,
                Maximum = 1.0m,
                Value = 0.001m,
                Width = 72
            };
            tolerancePanel.Controls.Add(_numElevationTolerance);
            toolbar.Controls.Add(_btnOutlet, 0, 0);
            toolbar.Controls.Add(_lblOutlet, 1, 0);
            toolbar.Controls.Add(_btnBoundaries, 2, 0);
            toolbar.Controls.Add(_lblBoundaries, 3, 0);
            toolbar.Controls.Add(tolerancePanel, 4, 0);
            toolbar.Controls.Add(_btnAnalyze, 5, 0);

            Label lblHelp = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                ForeColor = System.Drawing.Color.DimGray,
                Text = "Akış yönü: yüksek akar kotundan düşük akar kotuna; kot okunamazsa kayıtlı hat yönü kullanılır. Alanlar, çizim birimi metre kabul edilerek m² hesaplanır.",
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The help text spans all six columns of the second toolbar row, and AutoEllipsis
            // truncates it when the window is narrow.
            toolbar.SetColumnSpan(lblHelp, 6);
            toolbar.Controls.Add(lblHelp, 0, 1);

            root.Controls.Add(toolbar, 0, 0);

            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = System.Drawing.Color.FromArgb(245, 248, 252),
                ForeColor = System.Drawing.Color.FromArgb(35, 70, 110),
                Text = "Önce çıkış bacasını seçin.",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                AutoEllipsis = true
            };
            root.Controls.Add(_lblStatus, 0, 1);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            TabPage nodeTab = new TabPage("Baca Sonuçları");
            TabPage catchmentTab = new TabPage("Havza Sınırları");
            _gridNodes = CreateNodeGrid();
            _gridCatchments = CreateCatchmentGrid();
            nodeTab.Controls.Add(_gridNodes);
            catchmentTab.Controls.Add(_gridCatchments);
            tabs.TabPages.Add(nodeTab);
            tabs.TabPages.Add(catchmentTab);

            // The result tabs go into the percent-sized row, so they absorb any resizing of the
            // window.
            root.Controls.Add(tabs, 0, 2);

            TableLayoutPanel bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                Padding = new Padding(0, 7, 0, 0)
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));

            _lblSummary = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Henüz analiz yapılmadı.",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font, FontStyle.Bold),
                AutoEllipsis = true
            };

            _btnHighlight = CreateButton("Çizimde Vurgula", BtnHighlight_Click);
            _btnExport = CreateButton("CSV'ye Aktar", BtnExport_Click);
            _btnClear = CreateButton("Temizle", BtnClear_Click);
            // The Close button gets an inline delegate and is not kept in a field, because nothing
            // else needs to reach it.
            Button btnClose = CreateButton("Kapat", delegate { Close(); });

            bottom.Controls.Add(_lblSummary, 0, 0);
            bottom.Controls.Add(_btnHighlight, 1, 0);
            bottom.Controls.Add(_btnExport, 2, 0);
            bottom.Controls.Add(_btnClear, 3, 0);
            bottom.Controls.Add(btnClose, 4, 0);

            root.Controls.Add(bottom, 0, 3);
            // Highlight and Export start disabled here, and this code never enables them, so they
            // stay greyed out until other form code turns them on.
            _btnHighlight.Enabled = false;
            _btnExport.Enabled = false;
        }

        /// <summary>
        /// Converts square metres to hectares, assuming drawing units are metres as the help text
        /// states. Example: 25,000 m² / 10,000 = 2.5 ha.
        /// </summary>
        private const double SquareMetresPerHectare = 10000.0;
        /// <summary>
        /// The name of the block definition used for filled flow-direction arrows in the drawing.
        /// </summary>
        private const string FlowDirectionArrowBlockName = "PELNEVIO_AKIS_YON_OKU_DOLGULU";

        /// <summary>
        /// The limits are cell counts on the same scale that CalculateRequestedGridCellCount
        /// returns. The target is 700,000 cells below the hard maximum.
        /// </summary>
        private const long TopographicMaximumCells = 2500000;
        private const long TopographicTargetCells = 1800000;
        /// <summary>
        /// A cap on how many drawing features the topographic analysis is allowed to produce.
        /// </summary>
        private const int TopographicMaximumDrawingFeatures = 50000;
    }
}
