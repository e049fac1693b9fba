/*
 * Runs inside Civil 3D as a dialog that collects a closed production boundary, terrain composition
 * and point-density settings. It then asks SanalAraziMotoru.Uret for a point set and writes those
 * points into a TIN surface clipped by an outer boundary. The boundary comes either from a picked
 * closed polyline or from points digitized in the drawing. It is kept as an ObjectId or a point
 * list plus a cached SanalAraziSinir in _boundarySnapshot, which is re-read just before each
 * generation. Each surface it writes carries XData recording the Guid and list index of its vertex
 * and boundary operations. On "update", TryReadSurfaceMetadata and RemoveTrackedSurfaceOperations
 * use that record to strip exactly those two operations before fresh ones are added. The
 * operations collection is reached through reflection, so a missing property or method turns into
 * a NotSupportedException or a -1 count rather than a compile-time dependency.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Label = System.Windows.Forms.Label;

namespace _valmeTia
{
    /// <summary>
    /// The form is tied to the document that was active when it was constructed. Every command
    /// handler calls IsOriginalDocumentActive before it prompts the editor or opens a transaction,
    /// so switching drawings while the form is open blocks the actions instead of writing into the
    /// wrong database.
    /// </summary>
    internal sealed class SanalAraziForm : Form
    {
        /// <summary>
        /// Registered application name for the XData written by WriteSurfaceMetadata and read by
        /// TryReadSurfaceMetadata. Surfaces are recognised as updatable only through XData under
        /// this exact name, so changing it makes every previously generated surface disappear from
        /// the update list.
        /// </summary>
        private const string SanalAraziRegApp = "1E1_SANAL_ARAZI_V2";

        /// <summary>
        /// Combo box entry for the terrain preset; the ComboBox displays ToString, so _name is what
        /// the user sees while Type drives CmbTerrain_SelectedIndexChanged and ReadSettings.
        /// </summary>
        private sealed class TerrainItem
        {
            public readonly SanalAraziTuru Type;
            private readonly string _name;

            public TerrainItem(SanalAraziTuru type, string name)
            {
                Type = type;
                _name = name;
            }

            public override string ToString()
            {
                return _name;
            }
        }

        /// <summary>
        /// Combo box entry for a surface style. Id can be ObjectId.Null for the fallback entry that
        /// LoadSurfaceStyles adds when styles can't be read; BuildOrUpdateSurface skips assigning
        /// StyleId in that case.
        /// </summary>
        private sealed class SurfaceStyleItem
        {
            public readonly ObjectId Id;
            private readonly string _name;

            public SurfaceStyleItem(ObjectId id, string name)
            {
                Id = id;
                _name = name;
            }

            public override string ToString()
            {
                return _name;
            }
        }

        /// <summary>
        /// Entry in the "model to update" list; LoadGeneratedSurfaces only creates these for TIN
        /// surfaces whose XData passes TryReadSurfaceMetadata, and Name is copied into the surface
        /// name box when the entry is selected.
        /// </summary>
        private sealed class GeneratedSurfaceItem
        {
            public readonly ObjectId Id;
            public readonly string Name;

            public GeneratedSurfaceItem(ObjectId id, string name)
            {
                Id = id;
                Name = name;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Parsed form of the surface XData. Guid.Empty and -1 mean "not recorded";
        /// RemoveTrackedSurfaceOperations prefers the Guid pair and falls back to the index pair,
        /// which must be non-negative and distinct.
        /// </summary>
        private sealed class SurfaceMetadata
        {
            public Guid PointOperationGuid;
            public Guid BoundaryOperationGuid;
            public int PointOperationIndex = -1;
            public int BoundaryOperationIndex = -1;
        }

        /// <summary>
        /// Captured once in the constructor and used for every lock, transaction and editor prompt
        /// afterwards.
        /// </summary>
        private readonly Document _document;

        private ComboBox _cmbTerrain;
        private ComboBox _cmbSurfaceStyle;
        private ComboBox _cmbGeneratedSurfaces;
        private TextBox _txtSurfaceName;
        private NumericUpDown _numBaseElevation;
        private NumericUpDown _numRelief;
        private NumericUpDown _numXSlope;
        private NumericUpDown _numYSlope;
        private NumericUpDown _numRoughness;
        private NumericUpDown _numFeatureCount;
        private NumericUpDown _numStreamDepth;
        private NumericUpDown _numStreamWidth;
        private NumericUpDown _numFlatPercent;
        private NumericUpDown _numHillPercent;
        private NumericUpDown _numPitPercent;
        private NumericUpDown _numValleyPercent;
        private NumericUpDown _numPlateauPercent;
        private NumericUpDown _numStreamPercent;
        private NumericUpDown _numSeed;
        private NumericUpDown _numSpacing;
        private NumericUpDown _numDensity;
        private NumericUpDown _numMaxPoints;
        private CheckBox _chkKeepDigitizedBoundary;
        private Label _lblBoundary;
        private Label _lblEstimate;
        private Label _lblStatus;
        private Label _lblCompositionTotal;
        private ProgressBar _progress;
        private Button _btnGenerate;
        private Button _btnUpdate;
        /// <summary>
        /// Set to the picked polyline, or to the polyline written for a digitized boundary when the
        /// keep box is checked; ObjectId.Null when the digitized boundary exists only in memory.
        /// </summary>
        private ObjectId _selectedBoundaryId = ObjectId.Null;
        private ObjectId _generatedSurfaceId = ObjectId.Null;
        /// <summary>
        /// Holds the digitized points only when no polyline was kept; BtnSelectBoundary_Click
        /// clears it, so RefreshBoundary never mixes a picked object with stale points.
        /// </summary>
        private List<Point2d> _digitizedBoundary;
        /// <summary>
        /// Latest boundary read; null until the first successful pick or draw, and that null is
        /// what blocks generation and the point estimate.
        /// </summary>
        private SanalAraziSinir _boundarySnapshot;
        /// <summary>
        /// True while SetComposition writes all six percentages, so the six ValueChanged events
        /// don't each trigger a full refresh.
        /// </summary>
        private bool _applyingPreset;

        /// <summary>
        /// BuildUi must run first because the loaders and refresh methods after it write into the
        /// controls it creates; the final three calls sync the stream controls, the total label and
        /// the estimate text with the default values.
        /// </summary>
        public SanalAraziForm()
        {
            _document = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is nothing to lock or prompt, so construction fails
            // instead of producing a form that can't act.
            if (_document == null) throw new InvalidOperationException("Aktif Civil 3D çizimi bulunamadı.");
            BuildUi();
            LoadSurfaceStyles();
            LoadGeneratedSurfaces();
            UpdateTerrainControlState();
            UpdateCompositionTotal();
            UpdateEstimate();
        }

        /// <summary>
        /// Builds a single-column root layout with seven rows: header, boundary group, the
        /// stretching settings area, estimate line, progress bar, status line and button bar. The
        /// settings area is the only percent row, so resizing the form grows only the two settings
        /// groups.
        /// </summary>
        private void BuildUi()
        {
            Text = "Sanal Arazi Üretici";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1040, 820);
            MinimumSize = new Size(940, 720);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 162);
            AutoScaleMode = AutoScaleMode.Dpi;

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(10);
            root.ColumnCount = 1;
            root.RowCount = 7;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 126F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            Controls.Add(root);

            Panel header = new Panel { Dock = DockStyle.Fill };
            header.Controls.Add(new Label
            {
                Text = "Gerçekçi Sanal TIN Arazi Modeli",
                Font = new Font(Font.FontFamily, 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 73, 105),
                AutoSize = true,
                Location = new Point(0, 1)
            });
            header.Controls.Add(new Label
            {
                Text = "Kapalı polyline seçin veya sınırı ekranda çizin; aynı seed aynı araziyi yeniden üretir.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Location = new Point(2, 33)
            });
            root.Controls.Add(header, 0, 0);

            root.Controls.Add(BuildBoundaryGroup(), 0, 1);

            // Two side-by-side groups at 58/42 percent: terrain character on the left, point
            // density and surface options on the right.
            TableLayoutPanel bottom = new TableLayoutPanel();
            bottom.Dock = DockStyle.Fill;
            bottom.ColumnCount = 2;
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            bottom.Controls.Add(BuildTerrainGroup(), 0, 0);
            bottom.Controls.Add(BuildPointAndSurfaceGroup(), 1, 0);
            root.Controls.Add(bottom, 0, 2);

            _lblEstimate = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(45, 75, 95),
                Padding = new Padding(4, 0, 0, 0)
            };
            root.Controls.Add(_lblEstimate, 0, 3);

            _progress = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
            root.Controls.Add(_progress, 0, 4);

            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Sınır seçimi bekleniyor.",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.DimGray,
                AutoEllipsis = true
            };
            root.Controls.Add(_lblStatus, 0, 5);

            // RightToLeft flow means the first control added sits at the right edge, so Close ends
            // up rightmost with Update and Generate to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 5, 0, 0)
            };
            Button btnClose = CreateButton("Kapat", delegate { Close(); }, 105);
            _btnGenerate = CreateButton("TIN Yüzeyi Oluştur", BtnGenerate_Click, 175);
            _btnUpdate = CreateButton("Modeli Güncelle", BtnUpdate_Click, 155);
            // Update stays disabled until a tracked surface is selected;
            // CmbGeneratedSurfaces_SelectedIndexChanged and SetBusy are what enable it later.
            _btnUpdate.Enabled = false;
            _btnGenerate.Font = new Font(Font, FontStyle.Bold);
            _btnGenerate.BackColor = Color.FromArgb(220, 239, 250);
            _btnUpdate.Font = new Font(Font, FontStyle.Bold);
            _btnUpdate.BackColor = Color.FromArgb(229, 244, 222);
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(_btnUpdate);
            buttons.Controls.Add(_btnGenerate);
            root.Controls.Add(buttons, 0, 6);
        }

        /// <summary>
        /// Four-column table: two action buttons, a hint label, and the keep-polyline check box on
        /// the first row; the boundary summary label spans all four columns on the second row.
        /// </summary>
        private Control BuildBoundaryGroup()
        {
            GroupBox group = new GroupBox { Text = "1. Üretim Sınırı", Dock = DockStyle.Fill, Padding = new Padding(10) };
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Button btnSelect = CreateButton("Kapalı Polyline Seç", BtnSelectBoundary_Click, 170);
            Button btnDraw = CreateButton("Sınırı Ekranda Çiz", BtnDrawBoundary_Click, 170);
            // Read by BtnDrawBoundary_Click. When checked, the digitized outline is written to the
            // drawing as a closed polyline and later re-read from there; when unchecked, only an
            // in-memory copy of the points is kept.
            _chkKeepDigitizedBoundary = new CheckBox
            {
                Text = "Çizilen sınır polyline'ını DWG'de bırak",
                Checked = true,
                AutoSize = true,
                Anchor = AnchorStyles.Left
            };
            table.Controls.Add(btnSelect, 0, 0);
            table.Controls.Add(btnDraw, 1, 0);
            table.Controls.Add(new Label
            {
                Text = "Enter: sınırı kapat   •   U: son noktayı geri al",
                ForeColor = Color.DimGray,
                AutoSize = true,
                Anchor = AnchorStyles.Left
            }, 2, 0);
            table.Controls.Add(_chkKeepDigitizedBoundary, 3, 0);

            // Starts in maroon with a "no boundary" text; UpdateBoundaryLabel switches it to green
            // with area, size and sample count once a boundary exists.
            _lblBoundary = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Henüz sınır seçilmedi.",
                ForeColor = Color.Maroon,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            table.Controls.Add(_lblBoundary, 0, 1);
            table.SetColumnSpan(_lblBoundary, 4);

            group.Controls.Add(table);
            return group;
        }

        /// <summary>
        /// Ten equal rows of label/control pairs for the terrain preset, base elevation, relief,
        /// slopes, roughness, stream size and the six composition percentages. A total line with
        /// the normalise button and a help line follow the pairs.
        /// </summary>
        private Control BuildTerrainGroup()
        {
            GroupBox group = new GroupBox { Text = "2. Arazi Karakteri ve Alan Bileşimi", Dock = DockStyle.Fill, Padding = new Padding(10) };
            TableLayoutPanel table = SettingsTable();
            table.RowCount = 10;
            for (int i = 0; i < table.RowCount; i++) table.RowStyles.Add(new RowStyle(SizeType.Percent, 10F));

            _cmbTerrain = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            // Item order matters: the SelectedIndex = 8 assignment below relies on Karma being the
            // ninth item.
            _cmbTerrain.Items.Add(new TerrainItem(SanalAraziTuru.Duzluk, "Düzlük"));
            _cmbTerrain.Items.Add(new TerrainItem(SanalAraziTuru.Ova, "Ova"));
            _cmbTerrain.Items.Add(new TerrainItem(SanalAraziTuru.Tepelik, "Tepelik arazi"));
            _cmbTerrain.Items.Add(new TerrainItem(SanalAraziTuru.Cukur, "Çukurlu arazi"));
            _cmbTerrain.Items.Add(new TerrainItem(SanalAraziTuru.Vadi, "Vadi"));
            _cmbTerrain.Items.Add(new TerrainItem(SanalAraziTuru.Dere, "Dere yatağı"));
            _cmbTerrain.Items.Add(new TerrainItem(SanalAraziTuru.Plato, "Plato"));
            _cmbTerrain.Items.Add(new TerrainItem(SanalAraziTuru.Daglik, "Dağlık arazi"));
            _cmbTerrain.Items.Add(new TerrainItem(SanalAraziTuru.Karma, "Karma gerçekçi arazi"));

            // Arguments are minimum, maximum, initial value, decimal places and increment; relief,
            // slopes, stream depth and width allow fractional values, while the percentages and
            // the shape count are whole numbers.
            _numBaseElevation = CreateNumeric(-1000000M, 1000000M, 100M, 2, 1M);
            _numRelief = CreateNumeric(0M, 10000M, 30M, 2, 1M);
            _numXSlope = CreateNumeric(-100M, 100M, 0M, 3, 0.10M);
            _numYSlope = CreateNumeric(-100M, 100M, 0M, 3, 0.10M);
            _numRoughness = CreateNumeric(0M, 100M, 35M, 0, 5M);
            _numFeatureCount = CreateNumeric(1M, 30M, 5M, 0, 1M);
            _numStreamDepth = CreateNumeric(0M, 1000M, 5M, 2, 0.50M);
            _numStreamWidth = CreateNumeric(0.10M, 10000M, 8M, 2, 0.50M);
            _numFlatPercent = CreateNumeric(0M, 100M, 25M, 0, 1M);
            _numHillPercent = CreateNumeric(0M, 100M, 25M, 0, 1M);
            _numPitPercent = CreateNumeric(0M, 100M, 15M, 0, 1M);
            _numValleyPercent = CreateNumeric(0M, 100M, 15M, 0, 1M);
            _numPlateauPercent = CreateNumeric(0M, 100M, 10M, 0, 1M);
            _numStreamPercent = CreateNumeric(0M, 100M, 10M, 0, 1M);
            NumericUpDown[] compositionControls = new NumericUpDown[]
            {
                _numFlatPercent, _numHillPercent, _numPitPercent,
                _numValleyPercent, _numPlateauPercent, _numStreamPercent
            };
            // All six composition controls share one handler, which keeps the total label, stream
            // control state and estimate in step with manual edits.
            for (int compositionIndex = 0; compositionIndex < compositionControls.Length; compositionIndex++)
                compositionControls[compositionIndex].ValueChanged += Composition_ValueChanged;

            AddSettingRow(table, 0, "Hızlı arazi şablonu", _cmbTerrain, "Ana şekil sayısı", _numFeatureCount);
            AddSettingRow(table, 1, "Taban kotu (m)", _numBaseElevation, "Rölyef / yükseklik (m)", _numRelief);
            AddSettingRow(table, 2, "X yönü eğim (%)", _numXSlope, "Y yönü eğim (%)", _numYSlope);
            AddSettingRow(table, 3, "Pürüzlülük (%)", _numRoughness, "Dere derinliği (m)", _numStreamDepth);
            AddSettingRow(table, 4, "Dere genişliği (m)", _numStreamWidth, "Düzlük (%)", _numFlatPercent);
            AddSettingRow(table, 5, "Tepelik (%)", _numHillPercent, "Çukurluluk (%)", _numPitPercent);
            AddSettingRow(table, 6, "Vadililik (%)", _numValleyPercent, "Plato (%)", _numPlateauPercent);
            // The empty label only fills the fourth cell of the last pair row so the grid stays
            // aligned.
            AddSettingRow(table, 7, "Dere alanı (%)", _numStreamPercent, "", new Label());

            FlowLayoutPanel totalLine = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
            _lblCompositionTotal = new Label
            {
                Text = "Toplam: %100",
                Width = 150,
                Height = 30,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font, FontStyle.Bold)
            };
            Button btnNormalize = CreateButton("100'e Dengele", BtnNormalizeComposition_Click, 125);
            btnNormalize.Height = 28;
            totalLine.Controls.Add(_lblCompositionTotal);
            totalLine.Controls.Add(btnNormalize);
            table.Controls.Add(totalLine, 0, 8);
            table.SetColumnSpan(totalLine, 4);

            Label terrainHelp = new Label
            {
                Text = "Yüzdeler 100 olmalıdır. 100 kontrollü temsil bölgesi seed'e bağlı dağıtılır; dere-vadi bölgeleri bağlantılı, plato bölgeleri kümeli üretilir.",
                ForeColor = Color.DimGray,
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Padding = new Padding(0, 2, 0, 0)
            };
            table.Controls.Add(terrainHelp, 0, 9);
            table.SetColumnSpan(terrainHelp, 4);

            // The handler is attached before the index is set so that choosing Karma here fires it
            // and loads the matching composition. At this moment _lblEstimate and the point-group
            // controls don't exist yet, which is why UpdateEstimate and UpdateTerrainControlState
            // null-check the controls they touch.
            _cmbTerrain.SelectedIndexChanged += CmbTerrain_SelectedIndexChanged;
            _cmbTerrain.SelectedIndex = 8;
            group.Controls.Add(table);
            return group;
        }

        /// <summary>
        /// Holds spacing, density, point limit and seed, plus the surface name, the style picker
        /// and the list of updatable surfaces. Each list has its own reload button, because styles
        /// and surfaces can change in the drawing while the form stays open.
        /// </summary>
        private Control BuildPointAndSurfaceGroup()
        {
            GroupBox group = new GroupBox { Text = "3. Nokta Yoğunluğu ve Civil 3D Yüzeyi", Dock = DockStyle.Fill, Padding = new Padding(10) };
            TableLayoutPanel table = SettingsTable();
            table.RowCount = 9;
            for (int i = 0; i < table.RowCount; i++) table.RowStyles.Add(new RowStyle(SizeType.Percent, 11.111F));

            _numSpacing = CreateNumeric(0.01M, 100000M, 5M, 2, 0.50M);
            // Density is a percentage from 1 to 100; UpdateEstimate turns it into a theoretical
            // spacing, so its lower bound of 1 also bounds how coarse that spacing can get.
            _numDensity = CreateNumeric(1M, 100M, 70M, 0, 5M);
            _numMaxPoints = CreateNumeric(50M, 500000M, 150000M, 0, 5000M);
            _numMaxPoints.ThousandsSeparator = true;
            // The seed range is the whole Int32 range, so decimal.ToInt32 in ReadSettings can't
            // overflow on any value the control accepts.
            _numSeed = CreateNumeric(int.MinValue, int.MaxValue, 12345M, 0, 1M);
            // Only these three point settings and the composition controls refresh the estimate
            // directly; other terrain values affect it only on the next refresh.
            _numSpacing.ValueChanged += delegate { UpdateEstimate(); };
            _numDensity.ValueChanged += delegate { UpdateEstimate(); };
            _numMaxPoints.ValueChanged += delegate { UpdateEstimate(); };

            Button btnSeed = CreateButton("Yeni seed", delegate
            {
                // Mixes the tick count with a fresh Guid's hash to get a new seed; unchecked lets
                // the result fall anywhere in Int32 without an overflow exception.
                int seed = unchecked(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
                decimal value = seed;
                // NumericUpDown throws when Value is set outside Minimum..Maximum, so the value is
                // clamped before assignment.
                if (value < _numSeed.Minimum) value = _numSeed.Minimum;
                if (value > _numSeed.Maximum) value = _numSeed.Maximum;
                _numSeed.Value = value;
                SetStatus("Yeni seed hazırlandı. Aynı seed aynı araziyi üretir.", false);
            }, 105);

            // Default name; GetUniqueSurfaceName falls back to the same text when the box is blank
            // and adds a suffix when the name is already taken.
            _txtSurfaceName = new TextBox { Text = "1E1_SANAL_ARAZI", Dock = DockStyle.Fill };
            _cmbSurfaceStyle = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            Button btnReloadStyles = CreateButton("Yenile", delegate { LoadSurfaceStyles(); }, 80);

            _cmbGeneratedSurfaces = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            _cmbGeneratedSurfaces.SelectedIndexChanged += CmbGeneratedSurfaces_SelectedIndexChanged;
            Button btnReloadSurfaces = CreateButton("Yenile", delegate { LoadGeneratedSurfaces(); }, 80);

            AddSettingRow(table, 0, "Referans aralık (m)", _numSpacing, "Yoğunluk (%)", _numDensity);
            AddSettingRow(table, 1, "Azami nokta", _numMaxPoints, "Seed", _numSeed);
            table.Controls.Add(btnSeed, 3, 2);
            table.Controls.Add(CreateSettingLabel("Yüzey adı"), 0, 3);
            table.Controls.Add(_txtSurfaceName, 1, 3);
            table.SetColumnSpan(_txtSurfaceName, 3);
            table.Controls.Add(CreateSettingLabel("Yüzey stili"), 0, 4);
            table.Controls.Add(_cmbSurfaceStyle, 1, 4);
            table.SetColumnSpan(_cmbSurfaceStyle, 2);
            table.Controls.Add(btnReloadStyles, 3, 4);
            table.Controls.Add(CreateSettingLabel("Güncellenecek model"), 0, 5);
            table.Controls.Add(_cmbGeneratedSurfaces, 1, 5);
            table.SetColumnSpan(_cmbGeneratedSurfaces, 2);
            table.Controls.Add(btnReloadSurfaces, 3, 5);
            Label pointHelp = new Label
            {
                Text = "Yoğunluk %100 iken referans aralık korunur. %25 yoğunluk yaklaşık iki kat aralık oluşturur. Noktalar düzenli ızgara gibi görünmemesi için kontrollü biçimde kaydırılır.",
                Dock = DockStyle.Fill,
                ForeColor = Color.DimGray,
                Padding = new Padding(0, 6, 0, 0),
                AutoEllipsis = true
            };
            table.Controls.Add(pointHelp, 0, 6);
            table.SetColumnSpan(pointHelp, 4);
            table.SetRowSpan(pointHelp, 3);

            group.Controls.Add(table);
            return group;
        }

        /// <summary>
        /// Four columns sized 28/22/28/22 percent, matching the label, control, label, control
        /// layout that AddSettingRow fills.
        /// </summary>
        private static TableLayoutPanel SettingsTable()
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            return table;
        }

        /// <summary>
        /// Places two label/control pairs on one row: label in column 0, control in 1, label in 2,
        /// control in 3.
        /// </summary>
        private static void AddSettingRow(TableLayoutPanel table, int row, string label1, Control control1, string label2, Control control2)
        {
            table.Controls.Add(CreateSettingLabel(label1), 0, row);
            table.Controls.Add(control1, 1, row);
            table.Controls.Add(CreateSettingLabel(label2), 2, row);
            table.Controls.Add(control2, 3, row);
        }

        private static Label CreateSettingLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(1)
            };
        }

        private static Button CreateButton(string text, EventHandler handler, int width)
        {
            Button button = new Button { Text = text, Width = width, Height = 32, Margin = new Padding(4), UseVisualStyleBackColor = true };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// The object initializer sets Minimum and Maximum before Value, and the value is clamped
        /// first. Without both, a start value outside the default 0–100 range, such as a base
        /// elevation bound of -1000000, would throw during construction.
        /// </summary>
        private static NumericUpDown CreateNumeric(decimal min, decimal max, decimal value, int decimals, decimal increment)
        {
            NumericUpDown numeric = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value)),
                DecimalPlaces = decimals,
                Increment = increment,
                Dock = DockStyle.Fill,
                TextAlign = HorizontalAlignment.Right,
                Margin = new Padding(2)
            };
            return numeric;
        }

        /// <summary>
        /// Hides the form so the user can pick in the drawing, then restores it in finally, even on
        /// cancel or error, unless it was already hidden or has been disposed. The document is
        /// locked because the prompt and the read run from a modeless form. ReadBoundary runs
        /// before any field is assigned, so a rejected or unreadable object leaves the previous
        /// boundary in place.
        /// </summary>
        private void BtnSelectBoundary_Click(object sender, EventArgs e)
        {
            if (!IsOriginalDocumentActive()) return;
            bool wasVisible = Visible;
            try
            {
                Hide();
                using (_document.LockDocument())
                {
                    Editor editor = _document.Editor;
                    PromptEntityOptions options = new PromptEntityOptions("\nSanal arazi üretim sınırı olan kapalı polyline'ı seçin: ");
                    options.SetRejectMessage("\nLütfen kapalı bir Polyline, Polyline2d veya Polyline3d seçin.");
                    // Passing true restricts picking to exactly these three classes; any other
                    // entity is refused with the reject message and the prompt repeats.
                    options.AddAllowedClass(typeof(Polyline), true);
                    options.AddAllowedClass(typeof(Polyline2d), true);
                    options.AddAllowedClass(typeof(Polyline3d), true);
                    PromptEntityResult result = editor.GetEntity(options);
                    // Cancel or Escape leaves all boundary state unchanged; finally still brings
                    // the form back.
                    if (result.Status != PromptStatus.OK) return;
                    SanalAraziSinir sinir = ReadBoundary(result.ObjectId);
                    _selectedBoundaryId = result.ObjectId;
                    // A picked object takes over from any earlier digitized outline, so
                    // RefreshBoundary will read the object.
                    _digitizedBoundary = null;
                    _boundarySnapshot = sinir;
                }
                UpdateBoundaryLabel("Seçilen polyline", _boundarySnapshot);
                SetStatus("Sınır seçildi. Arazi ve yoğunluk ayarlarını yapabilirsiniz.", false);
            }
            catch (Exception ex)
            {
                ShowError("Sınır seçilemedi", ex);
            }
            finally
            {
                if (wasVisible && !IsDisposed) { Show(); BringToFront(); Activate(); }
            }
        }

        /// <summary>
        /// Collects points in a prompt loop. U removes the last point, and Enter closes the outline
        /// once at least three points exist. Any other non-OK result, such as Escape, abandons the
        /// drawing without touching the existing boundary. Points are flattened to 2D, since only X
        /// and Y are used.
        /// </summary>
        private void BtnDrawBoundary_Click(object sender, EventArgs e)
        {
            if (!IsOriginalDocumentActive()) return;
            bool wasVisible = Visible;
            try
            {
                Hide();
                List<Point2d> points = new List<Point2d>();
                using (_document.LockDocument())
                {
                    Editor editor = _document.Editor;
                    while (true)
                    {
                        PromptPointOptions options = new PromptPointOptions(points.Count == 0
                            ? "\nSanal arazi sınırının ilk noktasını gösterin: "
                            : "\nSonraki sınır noktasını gösterin [Geri al] <Kapat>: ");
                        // The first prompt has no base point and no Undo keyword; from the second
                        // point on, a rubber-band line runs from the previous point.
                        if (points.Count > 0)
                        {
                            Point2d previous = points[points.Count - 1];
                            options.UseBasePoint = true;
                            options.BasePoint = new Point3d(previous.X, previous.Y, 0.0);
                            // Enter is accepted only from the third point on; before that an empty
                            // response isn't allowed, so a boundary can't close with fewer than
                            // three vertices.
                            options.AllowNone = points.Count >= 3;
                            options.Keywords.Add("Undo", "U", "Geri al");
                            options.AppendKeywordsToMessage = false;
                        }
                        PromptPointResult result = editor.GetPoint(options);
                        if (result.Status == PromptStatus.Keyword && string.Equals(result.StringResult, "Undo", StringComparison.OrdinalIgnoreCase))
                        {
                            // Undo on an empty list is a no-op and the loop simply prompts again.
                            if (points.Count > 0) points.RemoveAt(points.Count - 1);
                            continue;
                        }
                        if (result.Status == PromptStatus.None && points.Count >= 3) break;
                        if (result.Status != PromptStatus.OK) return;
                        Point3d value = result.Value;
                        Point2d point = new Point2d(value.X, value.Y);
                        // A point within 0.000001 of the previous one is dropped, so double clicks
                        // don't create zero-length edges.
                        if (points.Count == 0 || points[points.Count - 1].GetDistanceTo(point) > 0.000001) points.Add(point);
                    }

                    SanalAraziSinir boundary = new SanalAraziSinir(points);
                    ObjectId boundaryId = ObjectId.Null;
                    // Runs inside the lock taken above, and CreateBoundaryPolyline commits its own
                    // transaction, so a kept outline stays in the drawing even if a later
                    // generation fails.
                    if (_chkKeepDigitizedBoundary.Checked) boundaryId = CreateBoundaryPolyline(points);
                    _selectedBoundaryId = boundaryId;
                    // Exactly one source is kept. A kept polyline is re-read by RefreshBoundary,
                    // so later edits to it are picked up. Otherwise a copy of the points is stored
                    // and reused as digitized.
                    _digitizedBoundary = boundaryId.IsNull ? new List<Point2d>(points) : null;
                    _boundarySnapshot = boundary;
                }
                UpdateBoundaryLabel("Ekranda çizilen sınır", _boundarySnapshot);
                SetStatus("Sınır kapatıldı. TIN yüzeyi üretmeye hazır.", false);
            }
            catch (Exception ex)
            {
                ShowError("Sınır çizilemedi", ex);
            }
            finally
            {
                if (wasVisible && !IsDisposed) { Show(); BringToFront(); Activate(); }
            }
        }

        private void BtnGenerate_Click(object sender, EventArgs e)
        {
            BuildOrUpdateSurface(false);
        }

        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            BuildOrUpdateSurface(true);
        }

        /// <summary>
        /// Shared by Generate (false) and Update (true). Checks run in order: same document,
        /// boundary present, composition sums to 100. It then re-reads the boundary under a lock
        /// and runs the generator outside any transaction with a progress callback. Finally it
        /// writes everything in one transaction: layer, target surface, style, vertices, outer
        /// boundary, rebuild, XData, commit. Any exception before Commit abandons the transaction,
        /// so a failed update leaves the surface's earlier operations in place.
        /// </summary>
        private void BuildOrUpdateSurface(bool updateExisting)
        {
            if (!IsOriginalDocumentActive()) return;
            if (_boundarySnapshot == null)
            {
                MessageBox.Show("Önce kapalı bir polyline seçin veya sınırı ekranda çizin.", "Sanal Arazi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!ValidateComposition()) return;

            SetBusy(true);
            try
            {
                SanalAraziSinir boundary;
                // Re-reading here means edits to a picked polyline since it was selected are
                // honoured; RefreshBoundary throws if neither a readable object nor digitized
                // points remain.
                using (_document.LockDocument()) boundary = RefreshBoundary();
                SanalAraziAyarlar settings = ReadSettings();
                _progress.Value = 2;
                SetStatus("Gerçekçi arazi alanı hazırlanıyor...", false);
                // Lets the form repaint the progress bar and status text before the generator
                // starts its work on the UI thread.
                System.Windows.Forms.Application.DoEvents();
                SanalAraziSonuc generated = SanalAraziMotoru.Uret(boundary, settings, delegate(int percent, string message)
                {
                    // Percent values from the generator are clamped to the bar's 0–100 range,
                    // because ProgressBar.Value throws outside its bounds.
                    _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, percent));
                    _lblStatus.Text = message;
                    System.Windows.Forms.Application.DoEvents();
                });

                string surfaceName;
                ObjectId surfaceId;
                using (_document.LockDocument())
                using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
                {
                    // Creates the layer with the given ACI colour if it's missing; an existing
                    // layer is reused as is.
                    ObjectId layerId = EnsureLayer(tr, _document.Database, "1E1_SANAL_ARAZI", 92);
                    TinSurface surface;
                    if (updateExisting)
                    {
                        // Resolution order is the selected list entry, then the last generated id,
                        // then a name match; a null result is turned into the exception below.
                        surfaceId = ResolveUpdateSurfaceId(tr);
                        if (surfaceId.IsNull || !surfaceId.IsValid)
                            throw new InvalidOperationException("Güncellenecek Sanal Arazi yüzeyi seçilmedi. Önce bir model oluşturun veya listeden seçin.");
                        surface = tr.GetObject(surfaceId, OpenMode.ForWrite, false) as TinSurface;
                        if (surface == null) throw new InvalidOperationException("Güncellenecek obje bir TIN yüzeyi değildir.");
                        SurfaceMetadata metadata;
                        // Only a surface carrying a valid record can be updated, because without
                        // it there is no way to tell which operations belong to the generator.
                        if (!TryReadSurfaceMetadata(surface, out metadata))
                            throw new InvalidOperationException("Seçilen yüzey Sanal Arazi Üretici tarafından oluşturulmamış veya güncelleme bilgisi eksik.");
                        // Removes the previous vertex and boundary operations before new ones are
                        // appended. The indexes recorded further down then describe the operation
                        // list as it stands after this update.
                        RemoveTrackedSurfaceOperations(surface, metadata);
                        surfaceName = surface.Name;
                    }
                    else
                    {
                        // Unique naming applies only to new surfaces; an update keeps the existing
                        // surface name.
                        surfaceName = GetUniqueSurfaceName(tr, _txtSurfaceName.Text);
                        surfaceId = TinSurface.Create(_document.Database, surfaceName);
                        surface = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                    }
                    if (surface == null) throw new InvalidOperationException("Civil 3D TIN yüzeyi oluşturulamadı.");
                    surface.LayerId = layerId;
                    SurfaceStyleItem style = _cmbSurfaceStyle.SelectedItem as SurfaceStyleItem;
                    if (style != null && !style.Id.IsNull && style.Id.IsValid) surface.StyleId = style.Id;

                    // The operation count just before a call equals the index that the call's
                    // operation gets if it is appended at the end. -1 means the count couldn't be
                    // read.
                    int pointOperationBefore = GetSurfaceOperationCount(surface);
                    object pointOperationValue = surface.AddVertices(generated.Noktalar);

                    Point2dCollection boundaryPoints = new Point2dCollection();
                    for (int i = 0; i < boundary.Noktalar.Count; i++) boundaryPoints.Add(boundary.Noktalar[i]);
                    // Tolerance passed with the outer boundary is a tenth of the effective point
                    // spacing, with a floor of 0.01. For example, spacing 5 gives 0.5 and spacing
                    // 0.05 gives 0.01.
                    double externalTolerance = Math.Max(0.01, generated.EtkinNoktaAraligi * 0.1);
                    int boundaryOperationBefore = GetSurfaceOperationCount(surface);
                    object boundaryOperationValue = surface.BoundariesDefinition.AddBoundaries(
                        boundaryPoints, externalTolerance, SurfaceBoundaryType.Outer, true);
                    surface.Rebuild();

                    int operationCount = GetSurfaceOperationCount(surface);
                    // If the before counts are unusable (point count unknown, or boundary not
                    // after point) but the list has at least two entries, the two new operations
                    // are taken to be the last two. For example, a final count of 5 records point
                    // index 3 and boundary index 4.
                    if (operationCount >= 2 && (pointOperationBefore < 0 || !(boundaryOperationBefore > pointOperationBefore)))
                    {
                        pointOperationBefore = operationCount - 2;
                        boundaryOperationBefore = operationCount - 1;
                    }
                    Guid pointOperationGuid;
                    Guid boundaryOperationGuid;
                    // Failure leaves Guid.Empty, and WriteSurfaceMetadata then stores only the
                    // indexes, so updates use the index path.
                    TryGetSurfaceOperationGuid(pointOperationValue, out pointOperationGuid);
                    TryGetSurfaceOperationGuid(boundaryOperationValue, out boundaryOperationGuid);

                    WriteSurfaceMetadata(tr, surface, pointOperationGuid, boundaryOperationGuid,
                        pointOperationBefore, boundaryOperationBefore);
                    tr.Commit();
                }
                // Remembered so ResolveUpdateSurfaceId can find this surface even if the list
                // selection changes.
                _generatedSurfaceId = surfaceId;

                _progress.Value = 100;
                string message = string.Format(CultureInfo.CurrentCulture,
                    "{0} {1} • {2:N0} nokta • kot {3:N2}–{4:N2} m • etkin aralık {5:N2} m",
                    surfaceName,
                    updateExisting ? "güncellendi" : "oluşturuldu",
                    generated.Noktalar.Count,
                    generated.MinKot,
                    generated.MaxKot,
                    generated.EtkinNoktaAraligi);
                SetStatus(message, false);
                _document.Editor.WriteMessage("\nSanal Arazi: " + message);
                _txtSurfaceName.Text = surfaceName;
                // Reloads the list with the new or updated surface preselected. The resulting
                // SelectedIndexChanged sets _generatedSurfaceId and the name box, and
                // SetBusy(false) in finally then re-enables Update.
                LoadGeneratedSurfaces(surfaceId);
                MessageBox.Show(message,
                    updateExisting ? "Sanal Arazi Güncellendi" : "Sanal Arazi Tamamlandı",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // A failed run resets the bar so a partial percentage isn't left showing.
                _progress.Value = 0;
                ShowError("Sanal arazi üretilemedi", ex);
            }
            finally
            {
                SetBusy(false);
                UpdateEstimate();
            }
        }

        /// <summary>
        /// Snapshot of every control, passed to SanalAraziMotoru.Uret and TahminiNoktaSayisi.
        /// Decimals become doubles, and whole-number settings go through decimal.ToInt32, whose
        /// inputs the control bounds keep inside Int32. With no terrain selection, Karma is used.
        /// </summary>
        private SanalAraziAyarlar ReadSettings()
        {
            TerrainItem terrain = _cmbTerrain.SelectedItem as TerrainItem;
            return new SanalAraziAyarlar
            {
                AraziTuru = terrain == null ? SanalAraziTuru.Karma : terrain.Type,
                TabanKotu = (double)_numBaseElevation.Value,
                Rolyef = (double)_numRelief.Value,
                XEgimiYuzde = (double)_numXSlope.Value,
                YEgimiYuzde = (double)_numYSlope.Value,
                PuruzlulukYuzde = (double)_numRoughness.Value,
                AnaSekilSayisi = decimal.ToInt32(_numFeatureCount.Value),
                DereDerinligi = (double)_numStreamDepth.Value,
                DereGenisligi = (double)_numStreamWidth.Value,
                DuzlukYuzde = (double)_numFlatPercent.Value,
                TepelikYuzde = (double)_numHillPercent.Value,
                CukurlukYuzde = (double)_numPitPercent.Value,
                VadiYuzde = (double)_numValleyPercent.Value,
                PlatoYuzde = (double)_numPlateauPercent.Value,
                DereYuzde = (double)_numStreamPercent.Value,
                Seed = decimal.ToInt32(_numSeed.Value),
                ReferansNoktaAraligi = (double)_numSpacing.Value,
                NoktaYogunluguYuzde = (double)_numDensity.Value,
                AzamiNoktaSayisi = decimal.ToInt32(_numMaxPoints.Value)
            };
        }

        /// <summary>
        /// Each preset gives six percentages in the order flat, hill, pit, valley, plateau, stream,
        /// and every row sums to 100. For example, Duzluk gives 85+5+5+3+2+0. Picking a preset
        /// therefore always leaves a valid composition.
        /// </summary>
        private void CmbTerrain_SelectedIndexChanged(object sender, EventArgs e)
        {
            TerrainItem item = _cmbTerrain.SelectedItem as TerrainItem;
            if (item == null) return;
            switch (item.Type)
            {
                case SanalAraziTuru.Duzluk: SetComposition(85, 5, 5, 3, 2, 0); break;
                case SanalAraziTuru.Ova: SetComposition(65, 10, 15, 7, 3, 0); break;
                case SanalAraziTuru.Tepelik: SetComposition(10, 70, 8, 7, 5, 0); break;
                case SanalAraziTuru.Cukur: SetComposition(20, 10, 60, 8, 2, 0); break;
                case SanalAraziTuru.Vadi: SetComposition(15, 15, 10, 50, 5, 5); break;
                case SanalAraziTuru.Dere: SetComposition(25, 10, 10, 20, 5, 30); break;
                case SanalAraziTuru.Plato: SetComposition(20, 15, 5, 10, 45, 5); break;
                case SanalAraziTuru.Daglik: SetComposition(5, 75, 5, 10, 5, 0); break;
                default: SetComposition(25, 25, 15, 15, 10, 10); break;
            }
        }

        /// <summary>
        /// Raises _applyingPreset so the six ValueChanged events return early, then refreshes once.
        /// finally clears the flag even if a value lies outside the control's 0–100 range and the
        /// assignment throws.
        /// </summary>
        private void SetComposition(int flat, int hill, int pit, int valley, int plateau, int stream)
        {
            _applyingPreset = true;
            try
            {
                _numFlatPercent.Value = flat;
                _numHillPercent.Value = hill;
                _numPitPercent.Value = pit;
                _numValleyPercent.Value = valley;
                _numPlateauPercent.Value = plateau;
                _numStreamPercent.Value = stream;
            }
            finally
            {
                _applyingPreset = false;
            }
            UpdateCompositionTotal();
            UpdateTerrainControlState();
            UpdateEstimate();
        }

        private void Composition_ValueChanged(object sender, EventArgs e)
        {
            if (_applyingPreset) return;
            UpdateCompositionTotal();
            UpdateTerrainControlState();
            UpdateEstimate();
        }

        /// <summary>
        /// Scales the six percentages to whole numbers that sum exactly to 100 using a
        /// largest-remainder split. A total of zero can't be scaled, so it becomes 100 percent
        /// flat.
        /// </summary>
        private void BtnNormalizeComposition_Click(object sender, EventArgs e)
        {
            double[] values = GetCompositionValues();
            double total = 0.0;
            for (int i = 0; i < values.Length; i++) total += values[i];
            if (total <= 0.000000001)
            {
                SetComposition(100, 0, 0, 0, 0, 0);
                return;
            }

            int[] normalized = new int[values.Length];
            double[] remainders = new double[values.Length];
            int assigned = 0;
            for (int i = 0; i < values.Length; i++)
            {
                // Floors each scaled share and remembers the fraction lost. For example,
                // 30/30/30/0/0/0 has a total of 90, so each share is 33.33, the floors are 33
                // each, and the sum is 99.
                double exact = values[i] * 100.0 / total;
                normalized[i] = (int)Math.Floor(exact);
                remainders[i] = exact - normalized[i];
                assigned += normalized[i];
            }
            // Hands the missing units to the largest remainders one at a time. Marking a used
            // remainder -1 stops the same item winning twice, and the strict comparison breaks
            // ties toward the lower index. In the 30/30/30 case, flat gets the extra unit:
            // 34/33/33/0/0/0.
            while (assigned < 100)
            {
                int best = 0;
                for (int i = 1; i < remainders.Length; i++)
                {
                    if (remainders[i] > remainders[best]) best = i;
                }
                normalized[best]++;
                remainders[best] = -1.0;
                assigned++;
            }
            SetComposition(normalized[0], normalized[1], normalized[2], normalized[3], normalized[4], normalized[5]);
        }

        /// <summary>
        /// Order matches SetComposition's parameters and the help text: flat, hill, pit, valley,
        /// plateau, stream.
        /// </summary>
        private double[] GetCompositionValues()
        {
            return new double[]
            {
                (double)_numFlatPercent.Value,
                (double)_numHillPercent.Value,
                (double)_numPitPercent.Value,
                (double)_numValleyPercent.Value,
                (double)_numPlateauPercent.Value,
                (double)_numStreamPercent.Value
            };
        }

        private double GetCompositionTotal()
        {
            double[] values = GetCompositionValues();
            double total = 0.0;
            for (int i = 0; i < values.Length; i++) total += values[i];
            return total;
        }

        /// <summary>
        /// Uses the same 0.001 tolerance as ValidateComposition, so green on the label matches what
        /// generation will accept; the text shows the total rounded to a whole number.
        /// </summary>
        private void UpdateCompositionTotal()
        {
            if (_lblCompositionTotal == null) return;
            double total = GetCompositionTotal();
            bool valid = Math.Abs(total - 100.0) < 0.001;
            _lblCompositionTotal.Text = string.Format(CultureInfo.CurrentCulture, "Toplam: %{0:0}", total);
            _lblCompositionTotal.ForeColor = valid ? Color.DarkGreen : Color.Maroon;
        }

        /// <summary>
        /// Blocks generation when the sum is off and points the user at the normalise button
        /// instead of adjusting values silently.
        /// </summary>
        private bool ValidateComposition()
        {
            double total = GetCompositionTotal();
            if (Math.Abs(total - 100.0) < 0.001) return true;
            MessageBox.Show(
                string.Format(CultureInfo.CurrentCulture,
                    "Arazi bileşimi toplamı %100 olmalıdır. Şu an toplam %{0:0}.\n\n100'e Dengele düğmesini kullanabilirsiniz.", total),
                "Arazi Bileşimi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Prefers the database object, so a moved or reshaped polyline is picked up, and otherwise
        /// uses the stored digitized points. Both paths replace _boundarySnapshot so the estimate
        /// follows. If ReadBoundary can't open or accept the object, its exception propagates and
        /// the digitized fallback isn't tried.
        /// </summary>
        private SanalAraziSinir RefreshBoundary()
        {
            if (!_selectedBoundaryId.IsNull && _selectedBoundaryId.IsValid)
            {
                _boundarySnapshot = ReadBoundary(_selectedBoundaryId);
                return _boundarySnapshot;
            }
            if (_digitizedBoundary != null && _digitizedBoundary.Count >= 3)
            {
                _boundarySnapshot = new SanalAraziSinir(_digitizedBoundary);
                return _boundarySnapshot;
            }
            throw new InvalidOperationException("Sınır objesi silinmiş veya geçersiz hale gelmiş. Sınırı yeniden seçin.");
        }

        /// <summary>
        /// Resamples the curve into evenly spaced 2D points with a read-only open-close
        /// transaction. The step is the extents diagonal divided by 750, at least 0.02, and the
        /// count is clamped to 3..8000. For example, 300×400 extents give a 500 diagonal and a step
        /// of about 0.667, so a 1400 perimeter yields 2100 samples.
        /// </summary>
        private SanalAraziSinir ReadBoundary(ObjectId id)
        {
            if (id.IsNull || !id.IsValid) throw new InvalidOperationException("Seçilen sınır objesi geçersiz.");
            using (Transaction tr = _document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                Curve curve = tr.GetObject(id, OpenMode.ForRead, false) as Curve;
                if (curve == null || !IsSupportedClosedPolyline(curve))
                    throw new InvalidOperationException("Seçilen obje kapalı bir Polyline, Polyline2d veya Polyline3d olmalıdır.");
                double startDistance = curve.GetDistanceAtParameter(curve.StartParam);
                double endDistance = curve.GetDistanceAtParameter(curve.EndParam);
                // Perimeter is the arc length between the start and end parameters; a near-zero
                // value is rejected before it can divide into the sample count.
                double perimeter = Math.Abs(endDistance - startDistance);
                if (perimeter < 0.000001) throw new InvalidOperationException("Seçilen sınırın çevre uzunluğu sıfırdır.");

                Extents3d extents = curve.GeometricExtents;
                Point2d extentsMin = new Point2d(extents.MinPoint.X, extents.MinPoint.Y);
                double maxSize = extentsMin.GetDistanceTo(new Point2d(extents.MaxPoint.X, extents.MaxPoint.Y));
                double step = Math.Max(0.02, maxSize / 750.0);
                int sampleCount = Math.Max(3, Math.Min(8000, (int)Math.Ceiling(perimeter / step)));
                List<Point2d> points = new List<Point2d>(sampleCount);
                for (int i = 0; i < sampleCount; i++)
                {
                    // Distances run from 0 up to, but not including, the full perimeter, so the
                    // closing point, which equals the start, isn't sampled twice.
                    double distance = perimeter * i / sampleCount;
                    Point3d p = curve.GetPointAtDist(distance);
                    Point2d point = new Point2d(p.X, p.Y);
                    // Consecutive samples closer than 0.00000001 are dropped; Z is discarded, so a
                    // 3D polyline is used as its plan projection.
                    if (points.Count == 0 || points[points.Count - 1].GetDistanceTo(point) > 0.00000001) points.Add(point);
                }
                return new SanalAraziSinir(points);
            }
        }

        /// <summary>
        /// Only the three polyline classes count, and only when their Closed flag is set; a
        /// polyline whose last vertex merely touches the first but isn't flagged closed is
        /// rejected.
        /// </summary>
        private static bool IsSupportedClosedPolyline(Curve curve)
        {
            Polyline polyline = curve as Polyline;
            if (polyline != null) return polyline.Closed;
            Polyline2d polyline2d = curve as Polyline2d;
            if (polyline2d != null) return polyline2d.Closed;
            Polyline3d polyline3d = curve as Polyline3d;
            if (polyline3d != null) return polyline3d.Closed;
            return false;
        }

        /// <summary>
        /// Writes the digitized points to model space as a closed lightweight polyline with
        /// straight segments and zero widths on the boundary layer. The caller holds the document
        /// lock, and this method commits its own transaction.
        /// </summary>
        private ObjectId CreateBoundaryPolyline(IList<Point2d> points)
        {
            using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
            {
                ObjectId layerId = EnsureLayer(tr, _document.Database, "1E1_SANAL_ARAZI_SINIR", 30);
                BlockTable blockTable = tr.GetObject(_document.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                Polyline polyline = new Polyline(points.Count);
                polyline.SetDatabaseDefaults();
                polyline.LayerId = layerId;
                for (int i = 0; i < points.Count; i++) polyline.AddVertexAt(i, points[i], 0.0, 0.0, 0.0);
                polyline.Closed = true;
                ObjectId id = modelSpace.AppendEntity(polyline);
                tr.AddNewlyCreatedDBObject(polyline, true);
                tr.Commit();
                return id;
            }
        }

        /// <summary>
        /// Remembers the selected style's id, rebuilds the list from the drawing's surface styles,
        /// and reselects that id or else the first entry. If reading fails, a placeholder with a
        /// null id is added, so generation proceeds without setting StyleId.
        /// </summary>
        private void LoadSurfaceStyles()
        {
            ObjectId previous = ObjectId.Null;
            SurfaceStyleItem old = _cmbSurfaceStyle.SelectedItem as SurfaceStyleItem;
            if (old != null) previous = old.Id;
            _cmbSurfaceStyle.Items.Clear();
            try
            {
                CivilDocument civil = CivilApplication.ActiveDocument;
                using (Transaction tr = _document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in civil.Styles.SurfaceStyles)
                    {
                        SurfaceStyle style = tr.GetObject(id, OpenMode.ForRead, false) as SurfaceStyle;
                        if (style != null) _cmbSurfaceStyle.Items.Add(new SurfaceStyleItem(id, style.Name));
                    }
                }
                if (_cmbSurfaceStyle.Items.Count > 0)
                {
                    int selected = 0;
                    for (int i = 0; i < _cmbSurfaceStyle.Items.Count; i++)
                    {
                        SurfaceStyleItem candidate = _cmbSurfaceStyle.Items[i] as SurfaceStyleItem;
                        if (candidate != null && candidate.Id == previous) { selected = i; break; }
                    }
                    _cmbSurfaceStyle.SelectedIndex = selected;
                }
            }
            catch (Exception ex)
            {
                _cmbSurfaceStyle.Items.Add(new SurfaceStyleItem(ObjectId.Null, "Varsayılan Civil 3D stili"));
                _cmbSurfaceStyle.SelectedIndex = 0;
                SetStatus("Yüzey stilleri okunamadı: " + ex.Message, true);
            }
        }

        private void LoadGeneratedSurfaces()
        {
            LoadGeneratedSurfaces(_generatedSurfaceId);
        }

        /// <summary>
        /// Lists only TIN surfaces carrying valid generator XData. Setting SelectedIndex after the
        /// Clear fires SelectedIndexChanged, which sets _generatedSurfaceId and the Update button.
        /// With nothing to list, both are cleared here directly because no selection event fires.
        /// </summary>
        private void LoadGeneratedSurfaces(ObjectId preferredId)
        {
            if (_cmbGeneratedSurfaces == null) return;
            _cmbGeneratedSurfaces.Items.Clear();
            int selectedIndex = -1;
            try
            {
                CivilDocument civil = CivilApplication.ActiveDocument;
                using (Transaction tr = _document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in civil.GetSurfaceIds())
                    {
                        TinSurface surface = tr.GetObject(id, OpenMode.ForRead, false) as TinSurface;
                        if (surface == null) continue;
                        SurfaceMetadata metadata;
                        if (!TryReadSurfaceMetadata(surface, out metadata)) continue;
                        GeneratedSurfaceItem item = new GeneratedSurfaceItem(id, surface.Name);
                        int index = _cmbGeneratedSurfaces.Items.Add(item);
                        // The preferred surface is selected if present; otherwise the first listed
                        // surface is.
                        if (!preferredId.IsNull && id == preferredId) selectedIndex = index;
                    }
                }
                if (_cmbGeneratedSurfaces.Items.Count > 0)
                    _cmbGeneratedSurfaces.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
                else
                {
                    _generatedSurfaceId = ObjectId.Null;
                    if (_btnUpdate != null) _btnUpdate.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                if (_btnUpdate != null) _btnUpdate.Enabled = false;
                SetStatus("Sanal Arazi yüzey listesi okunamadı: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Keeps _generatedSurfaceId, the name box and the Update button in step with the list; a
        /// null selection disables Update.
        /// </summary>
        private void CmbGeneratedSurfaces_SelectedIndexChanged(object sender, EventArgs e)
        {
            GeneratedSurfaceItem item = _cmbGeneratedSurfaces.SelectedItem as GeneratedSurfaceItem;
            _generatedSurfaceId = item == null ? ObjectId.Null : item.Id;
            if (item != null) _txtSurfaceName.Text = item.Name;
            if (_btnUpdate != null) _btnUpdate.Enabled = item != null;
        }

        /// <summary>
        /// Looks first at the list selection, then at the remembered id, and finally at a surface
        /// whose name matches the name box case-insensitively. A name match counts only if the
        /// surface carries valid metadata, so an unrelated surface with the same name is never
        /// chosen for removal of operations.
        /// </summary>
        private ObjectId ResolveUpdateSurfaceId(Transaction tr)
        {
            GeneratedSurfaceItem selected = _cmbGeneratedSurfaces.SelectedItem as GeneratedSurfaceItem;
            if (selected != null && !selected.Id.IsNull && selected.Id.IsValid) return selected.Id;
            if (!_generatedSurfaceId.IsNull && _generatedSurfaceId.IsValid) return _generatedSurfaceId;

            string requestedName = _txtSurfaceName.Text.Trim();
            if (requestedName.Length == 0) return ObjectId.Null;
            CivilDocument civil = CivilApplication.ActiveDocument;
            foreach (ObjectId id in civil.GetSurfaceIds())
            {
                TinSurface surface = tr.GetObject(id, OpenMode.ForRead, false) as TinSurface;
                SurfaceMetadata metadata;
                if (surface != null && string.Equals(surface.Name, requestedName, StringComparison.OrdinalIgnoreCase) &&
                    TryReadSurfaceMetadata(surface, out metadata)) return id;
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Replaces this application's XData on the surface with the app name, a VERSION line, both
        /// operation indexes (possibly -1), and the two Guids when both are known.
        /// TryReadSurfaceMetadata parses these exact prefixes. The name is registered first because
        /// XData can only reference a registered application.
        /// </summary>
        private static void WriteSurfaceMetadata(Transaction tr, TinSurface surface, Guid pointOperationGuid,
            Guid boundaryOperationGuid, int pointOperationIndex, int boundaryOperationIndex)
        {
            EnsureRegApp(tr, surface.Database, SanalAraziRegApp);
            List<TypedValue> values = new List<TypedValue>();
            values.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, SanalAraziRegApp));
            values.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "VERSION=3"));
            values.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                "POINT_INDEX=" + pointOperationIndex.ToString(CultureInfo.InvariantCulture)));
            values.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                "BOUNDARY_INDEX=" + boundaryOperationIndex.ToString(CultureInfo.InvariantCulture)));
            if (pointOperationGuid != Guid.Empty && boundaryOperationGuid != Guid.Empty)
            {
                values.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                    "POINTS=" + pointOperationGuid.ToString("D")));
                values.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                    "BOUNDARY=" + boundaryOperationGuid.ToString("D")));
            }
            using (ResultBuffer xdata = new ResultBuffer(values.ToArray()))
            {
                surface.XData = xdata;
            }
        }

        /// <summary>
        /// Reads a public Guid property by reflection from whatever object AddVertices or
        /// AddBoundaries returned, accepting either a Guid or a string that parses as one. An empty
        /// Guid counts as failure.
        /// </summary>
        private static bool TryGetSurfaceOperationGuid(object operation, out Guid operationGuid)
        {
            operationGuid = Guid.Empty;
            if (operation == null) return false;
            PropertyInfo guidProperty = operation.GetType().GetProperty("Guid", BindingFlags.Public | BindingFlags.Instance);
            if (guidProperty == null) return false;
            object value = guidProperty.GetValue(operation, null);
            if (value is Guid)
            {
                operationGuid = (Guid)value;
                return operationGuid != Guid.Empty;
            }
            if (value != null && Guid.TryParse(value.ToString(), out operationGuid))
                return operationGuid != Guid.Empty;
            operationGuid = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Reaches the surface's Operations collection by reflection; a missing property or a null
        /// value becomes NotSupportedException with a message for the user.
        /// </summary>
        private static object GetSurfaceOperations(TinSurface surface)
        {
            if (surface == null) throw new ArgumentNullException("surface");
            PropertyInfo operationsProperty = surface.GetType().GetProperty("Operations", BindingFlags.Public | BindingFlags.Instance);
            object operations = operationsProperty == null ? null : operationsProperty.GetValue(surface, null);
            if (operations == null)
                throw new NotSupportedException("Bu Civil 3D sürümünde yüzey operasyonları koleksiyonu okunamadı.");
            return operations;
        }

        /// <summary>
        /// Returns the collection's Count, or -1 when anything along the way fails. Callers treat
        /// -1 as "unknown" and never as a real index.
        /// </summary>
        private static int GetSurfaceOperationCount(TinSurface surface)
        {
            try
            {
                object operations = GetSurfaceOperations(surface);
                PropertyInfo countProperty = operations.GetType().GetProperty("Count", BindingFlags.Public | BindingFlags.Instance);
                if (countProperty == null) return -1;
                object value = countProperty.GetValue(operations, null);
                return value == null ? -1 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// With a Remove(Guid) method and both Guids recorded, the boundary operation is removed
        /// before the points operation. Otherwise it removes by index, and only if both indexes are
        /// recorded, distinct and below the current count. For example, recorded indexes 3 and 4
        /// need a count of at least 5. Anything else throws so that an unrelated operation is never
        /// removed.
        /// </summary>
        private static void RemoveTrackedSurfaceOperations(TinSurface surface, SurfaceMetadata metadata)
        {
            if (metadata == null) throw new ArgumentNullException("metadata");
            object operations = GetSurfaceOperations(surface);

            MethodInfo removeById = operations.GetType().GetMethod("Remove", new Type[] { typeof(Guid) });
            if (removeById != null && metadata.PointOperationGuid != Guid.Empty && metadata.BoundaryOperationGuid != Guid.Empty)
            {
                InvokeSurfaceOperationRemoval(removeById, operations, new object[] { metadata.BoundaryOperationGuid });
                InvokeSurfaceOperationRemoval(removeById, operations, new object[] { metadata.PointOperationGuid });
                return;
            }

            if (!(metadata.PointOperationIndex >= 0 && metadata.BoundaryOperationIndex >= 0) ||
                metadata.PointOperationIndex == metadata.BoundaryOperationIndex)
                throw new InvalidOperationException("Bu Sanal Arazi yüzeyinde güncelleme işlem sıraları kayıtlı değil. Yüzeyi bu sürümle bir kez yeniden oluşturun.");

            MethodInfo removeAt = operations.GetType().GetMethod("RemoveAt", new Type[] { typeof(int) });
            if (removeAt == null)
                throw new NotSupportedException("Bu Civil 3D sürümünde yüzey operasyonu RemoveAt(index) API'si bulunamadı.");
            int count = GetSurfaceOperationCount(surface);
            int higher = Math.Max(metadata.PointOperationIndex, metadata.BoundaryOperationIndex);
            int lower = Math.Min(metadata.PointOperationIndex, metadata.BoundaryOperationIndex);
            if (count < 0 || higher >= count)
                throw new InvalidOperationException("Yüzey işlem listesi oluşturulduktan sonra değiştirilmiş. Yanlış bir işlemi silmemek için güncelleme durduruldu.");
            // RemoveAt(higher) cannot renumber any operation with a lower index.
            InvokeSurfaceOperationRemoval(removeAt, operations, new object[] { higher });
            InvokeSurfaceOperationRemoval(removeAt, operations, new object[] { lower });
        }

        /// <summary>
        /// Unwraps the reflection wrapper so the caller, and ShowError, report the Civil 3D
        /// exception's own message.
        /// </summary>
        private static void InvokeSurfaceOperationRemoval(MethodInfo method, object target, object[] arguments)
        {
            try
            {
                method.Invoke(target, arguments);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// Scans every string value in this application's XData for the prefixes written by
        /// WriteSurfaceMetadata. The Substring offsets 7, 9, 12 and 15 equal the prefix lengths,
        /// including the equals sign. A VERSION line plus either both Guids or two distinct
        /// non-negative indexes are required. metadata is always non-null, even when false is
        /// returned.
        /// </summary>
        private static bool TryReadSurfaceMetadata(TinSurface surface, out SurfaceMetadata metadata)
        {
            metadata = new SurfaceMetadata();
            if (surface == null) return false;
            bool hasRegisteredFormat = false;
            using (ResultBuffer xdata = surface.GetXDataForApplication(SanalAraziRegApp))
            {
                // No XData under this application name means the surface wasn't written by
                // WriteSurfaceMetadata, so it isn't treated as updatable.
                if (xdata == null) return false;
                foreach (TypedValue value in xdata.AsArray())
                {
                    string text = value.Value as string;
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // The version value isn't checked; any VERSION line marks the format as
                    // present.
                    if (text.StartsWith("VERSION=", StringComparison.OrdinalIgnoreCase)) { hasRegisteredFormat = true; continue; }
                    Guid parsedGuid;
                    int parsedIndex;
                    if (text.StartsWith("POINTS=", StringComparison.OrdinalIgnoreCase) &&
                        Guid.TryParse(text.Substring(7), out parsedGuid)) metadata.PointOperationGuid = parsedGuid;
                    else if (text.StartsWith("BOUNDARY=", StringComparison.OrdinalIgnoreCase) &&
                        Guid.TryParse(text.Substring(9), out parsedGuid)) metadata.BoundaryOperationGuid = parsedGuid;
                    else if (text.StartsWith("POINT_INDEX=", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(text.Substring(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIndex))
                    {
                        metadata.PointOperationIndex = parsedIndex;
                    }
                    else if (text.StartsWith("BOUNDARY_INDEX=", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(text.Substring(15), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIndex))
                    {
                        metadata.BoundaryOperationIndex = parsedIndex;
                    }
                }
            }
            bool hasGuidPair = metadata.PointOperationGuid != Guid.Empty && metadata.BoundaryOperationGuid != Guid.Empty;
            bool hasDistinctIndexPair = metadata.PointOperationIndex >= 0 && metadata.BoundaryOperationIndex >= 0 &&
                metadata.PointOperationIndex != metadata.BoundaryOperationIndex;
            return hasRegisteredFormat && (hasGuidPair || hasDistinctIndexPair);
        }

        /// <summary>
        /// Opens the table for read and upgrades to write only when the name has to be added.
        /// </summary>
        private static void EnsureRegApp(Transaction tr, Database db, string applicationName)
        {
            RegAppTable table = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            if (table.Has(applicationName)) return;
            table.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord { Name = applicationName };
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Collects the names of all surfaces in the drawing, not only TIN ones, into a
        /// case-insensitive set. A free base name is used as is. Otherwise an underscore plus a
        /// local yyyyMMdd_HHmmss stamp is appended, and if that is also taken, _2, _3 and so on
        /// follow.
        /// </summary>
        private string GetUniqueSurfaceName(Transaction tr, string requested)
        {
            string baseName = string.IsNullOrWhiteSpace(requested) ? "1E1_SANAL_ARAZI" : requested.Trim();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CivilDocument civil = CivilApplication.ActiveDocument;
            foreach (ObjectId id in civil.GetSurfaceIds())
            {
                Autodesk.Civil.DatabaseServices.Surface surface = tr.GetObject(id, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Surface;
                if (surface != null && !string.IsNullOrWhiteSpace(surface.Name)) names.Add(surface.Name);
            }
            if (!names.Contains(baseName)) return baseName;
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string candidate = baseName + "_" + stamp;
            int suffix = 2;
            while (names.Contains(candidate))
            {
                candidate = baseName + "_" + stamp + "_" + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }
            return candidate;
        }

        /// <summary>
        /// Returns an existing layer unchanged, whatever its colour; only a newly created layer
        /// gets the ACI colour passed in.
        /// </summary>
        private static ObjectId EnsureLayer(Transaction tr, Database db, string layerName, short colorIndex)
        {
            LayerTable table = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (table.Has(layerName)) return table[layerName];
            table.UpgradeOpen();
            LayerTableRecord record = new LayerTableRecord
            {
                Name = layerName,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
            };
            ObjectId id = table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return id;
        }

        /// <summary>
        /// Depth and width only matter when some area is assigned to streams, so they are greyed
        /// out at zero; ReadSettings still passes their values either way.
        /// </summary>
        private void UpdateTerrainControlState()
        {
            bool hasStream = _numStreamPercent != null && _numStreamPercent.Value > 0M;
            if (_numStreamDepth != null) _numStreamDepth.Enabled = hasStream;
            if (_numStreamWidth != null) _numStreamWidth.Enabled = hasStream;
        }

        /// <summary>
        /// Shows the source, area, width, height and sample count from the boundary's own
        /// properties, then refreshes the estimate, which depends on the boundary.
        /// </summary>
        private void UpdateBoundaryLabel(string source, SanalAraziSinir boundary)
        {
            if (boundary == null) return;
            _lblBoundary.ForeColor = Color.DarkGreen;
            _lblBoundary.Text = string.Format(CultureInfo.CurrentCulture,
                "{0} • Alan: {1:N2} m² • Boyut: {2:N2} × {3:N2} m • Sınır örneği: {4:N0} nokta",
                source, boundary.Alan, boundary.Genislik, boundary.Yukseklik, boundary.Noktalar.Count);
            UpdateEstimate();
        }

        /// <summary>
        /// Asks the generator for a point estimate and shows the theoretical spacing, which is the
        /// reference spacing divided by the square root of density/100, with the ratio floored at
        /// 0.01. For example, spacing 5 at 25 percent gives 5/0.5 = 10, and 1 percent gives 5/0.1 =
        /// 50. Any exception falls back to a fixed message.
        /// </summary>
        private void UpdateEstimate()
        {
            if (_lblEstimate == null) return;
            if (_boundarySnapshot == null)
            {
                _lblEstimate.Text = "Tahmini nokta sayısı için önce üretim sınırını seçin.";
                return;
            }
            try
            {
                SanalAraziAyarlar settings = ReadSettings();
                int estimated = SanalAraziMotoru.TahminiNoktaSayisi(_boundarySnapshot, settings);
                double ideal = settings.ReferansNoktaAraligi /
                    Math.Sqrt(Math.Max(settings.NoktaYogunluguYuzde / 100.0, 0.01));
                _lblEstimate.Text = string.Format(CultureInfo.CurrentCulture,
                    "Tahmin: yaklaşık {0:N0} TIN noktası • yoğunluğa göre teorik aralık {1:N2} m • azami sınır {2:N0}",
                    estimated, ideal, settings.AzamiNoktaSayisi);
            }
            catch
            {
                _lblEstimate.Text = "Nokta tahmini hesaplanamadı.";
            }
        }

        /// <summary>
        /// Compares the currently active document with the one captured in the constructor and
        /// warns instead of acting when they differ.
        /// </summary>
        private bool IsOriginalDocumentActive()
        {
            if (Application.DocumentManager.MdiActiveDocument == _document) return true;
            MessageBox.Show("Sanal Arazi penceresi başka bir çizim için açılmış. Pencereyi kapatıp aktif çizimde yeniden açın.",
                "Sanal Arazi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// While busy, both action buttons are disabled and the wait cursor is shown. Afterwards
        /// Update is re-enabled only if a tracked surface is selected, so a failed first generation
        /// doesn't enable it.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _btnGenerate.Enabled = !busy;
            if (_btnUpdate != null) _btnUpdate.Enabled = !busy && _cmbGeneratedSurfaces != null && _cmbGeneratedSurfaces.SelectedItem is GeneratedSurfaceItem;
            UseWaitCursor = busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private void SetStatus(string text, bool error)
        {
            _lblStatus.Text = text;
            _lblStatus.ForeColor = error ? Color.Maroon : Color.DimGray;
        }

        /// <summary>
        /// Puts the error into the status line in maroon and also shows it in a message box; a null
        /// exception falls back to the title text.
        /// </summary>
        private void ShowError(string title, Exception ex)
        {
            string detail = ex == null ? title : ex.Message;
            SetStatus(title + ": " + detail, true);
            MessageBox.Show(title + ":\n" + detail, "Sanal Arazi", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
