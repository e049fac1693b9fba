/*
 * Builds a modeless WinForms editor inside AutoCAD that defines a TBM as a named instance tied to
 * a machine definition, which is an ordered chain of block components. On load it lists the active
 * drawing's blocks through TbmBlockCatalogService and the stored instances and definitions through
 * TbmModuleRepository. Picking a stored instance fills the header fields and the chain grid, and
 * block rows can be appended to the chain or set as a row's profile block. A debounced timer
 * redraws a line-work preview of the selected block from its geometry. Save validates the grid,
 * writes the definition and instance and adopts legacy plan blocks in one locked transaction, then
 * reloads the list and can ask TbmMachinePlacementCoordinator to update the current position; the
 * _loaded* fields carry the identity of the edited records from load to save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;

namespace _valmeTia.TBMProgressModulu
{
    /// <summary>
    /// TBM machine definition modeless creation/editing form.
    /// </summary>
    public sealed class TbmMakineTanimForm : Form
    {
        /// <summary>
        /// Name passed in by the caller; OnLoad selects the matching stored instance or, when none
        /// matches, places it in the TBM name box for a new definition.
        /// </summary>
        private readonly string _initialTbmName;
        private ComboBox cmbExisting;
        private TextBox txtTbmName;
        private TextBox txtDefinitionName;
        private TextBox txtDescription;
        private TextBox txtCutterOffset;
        private CheckBox chkUsePlanForProfile;
        private TextBox txtFilter;
        private DataGridView grdBlocks;
        private PictureBox picBlockPreview;
        private Label lblBlockPreview;
        /// <summary>
        /// One-shot debounce timer: each size change restarts it, and only after 180 ms pass
        /// without another restart does the Tick handler stop it and render the preview once.
        /// </summary>
        private System.Windows.Forms.Timer _previewResizeTimer;
        /// <summary>
        /// Set while a preview bitmap is being rendered so that a nested call to
        /// UpdateSelectedBlockPreview returns at once instead of starting a second render.
        /// </summary>
        private bool _previewRenderBusy;
        private DataGridView grdChain;
        private Button btnAddPlan;
        private Button btnAssignProfile;
        private Button btnRemove;
        private Button btnUp;
        private Button btnDown;
        private Button btnNew;
        private Button btnLegacySuggest;
        private Button btnSave;
        private Button btnSaveUpdate;
        private Button btnClose;
        private Label lblStatus;
        /// <summary>
        /// Sorted by name and filled by ReloadExistingTbms; the combo box items are built from this
        /// list in the same order, and LoadSelectedExisting looks the selected name up here.
        /// </summary>
        private List<TbmMachineInstance> _instances = new List<TbmMachineInstance>();
        private List<TbmMachineDefinition> _definitions = new List<TbmMachineDefinition>();
        /// <summary>
        /// Null while a new TBM is being composed, in which case Save creates fresh ids. When set,
        /// Save overwrites these records, and the duplicate-name check skips the loaded instance so
        /// it can be renamed.
        /// </summary>
        private Guid? _loadedInstanceId;
        private Guid? _loadedDefinitionId;
        /// <summary>
        /// Kept from the loaded records so Save writes back the original creation times instead of
        /// the current time.
        /// </summary>
        private DateTime _loadedDefinitionCreatedAt;
        private DateTime _loadedInstanceCreatedAt;

        public TbmMakineTanimForm(string initialTbmName = null)
        {
            _initialTbmName = initialTbmName;
            _previewResizeTimer = new System.Windows.Forms.Timer { Interval = 180 };
            _previewResizeTimer.Tick += (s, e) =>
            {
                _previewResizeTimer.Stop();
                UpdateSelectedBlockPreview();
            };
            BuildUi();
            Load += OnLoad;
            // ResizeEnd fires once after the user stops dragging the form border, so a last render
            // is scheduled at the final size.
            ResizeEnd += (s, e) => SchedulePreviewRefresh();
            // Closing stops and frees the timer and disposes the preview bitmap; the field is set
            // to null so SchedulePreviewRefresh ignores any size events that still arrive.
            FormClosed += (s, e) =>
            {
                try
                {
                    if (_previewResizeTimer != null)
                    {
                        _previewResizeTimer.Stop();
                        _previewResizeTimer.Dispose();
                        _previewResizeTimer = null;
                    }
                }
                catch { }
                ClearBlockPreview(string.Empty);
            };
        }

        /// <summary>
        /// Read on every use rather than cached, because the form is modeless and the active
        /// drawing can change while it is open; it is null when no document is open, and each
        /// caller checks for that.
        /// </summary>
        private Database CurrentDatabase
        {
            get
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return doc?.Database;
            }
        }

        private void BuildUi()
        {
            Text = "TBM Blok Zinciri Tanımlama";
            Width = 1720;
            Height = 930;
            MinimumSize = new Size(1320, 720);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;
            // Three rows: a fixed 150-pixel header for the name fields, the splitter that takes
            // all remaining height, and a 54-pixel strip for the status label and buttons.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            Controls.Add(root);

            var top = new GroupBox { Text = "TBM / Makine Tanımı", Dock = DockStyle.Fill };
            root.Controls.Add(top, 0, 0);

            // DropDownList style lets the user only pick stored instance names, and each pick
            // loads that instance through LoadSelectedExisting.
            cmbExisting = new ComboBox { Left = 16, Top = 30, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbExisting.SelectedIndexChanged += (s, e) => LoadSelectedExisting();
            btnNew = new Button { Left = 274, Top = 28, Width = 90, Height = 29, Text = "Yeni" };
            btnNew.Click += (s, e) => BeginNew();
            btnLegacySuggest = new Button { Left = 372, Top = 28, Width = 180, Height = 29, Text = "Eski Bloklardan Öner" };
            btnLegacySuggest.Click += (s, e) => LoadLegacySuggestion();

            var lblTbm = new Label { Left = 16, Top = 70, Width = 75, Text = "TBM Adı:" };
            txtTbmName = new TextBox { Left = 92, Top = 67, Width = 272 };
            var lblDef = new Label { Left = 382, Top = 70, Width = 105, Text = "Makine Tanımı:" };
            txtDefinitionName = new TextBox { Left = 490, Top = 67, Width = 260 };
            var lblCut = new Label { Left = 770, Top = 70, Width = 110, Text = "Cutter Mesafesi:" };
            // Default cutter offset text; BeginNew resets to the same text, and Save parses it
            // with TryParseDouble.
            txtCutterOffset = new TextBox { Left = 885, Top = 67, Width = 95, Text = "9.20", TextAlign = HorizontalAlignment.Right };
            chkUsePlanForProfile = new CheckBox { Left = 1005, Top = 68, Width = 360, Text = "Plan bloklarını profil görünümünde de kullan", Checked = true };
            var lblDesc = new Label { Left = 16, Top = 108, Width = 75, Text = "Açıklama:" };
            txtDescription = new TextBox { Left = 92, Top = 105, Width = 1273, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

            top.Controls.AddRange(new Control[] { cmbExisting, btnNew, btnLegacySuggest, lblTbm, txtTbmName, lblDef, txtDefinitionName, lblCut, txtCutterOffset, chkUsePlanForProfile, lblDesc, txtDescription });

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 6 };
            root.Controls.Add(split, 0, 1);
            // The splitter position is set only once the form is shown, when the container has its
            // real width; later size changes only pull the splitter back inside the panel bounds.
            Shown += (s, e) => ApplySafeSplitterLayout(split);
            split.SizeChanged += (s, e) => EnsureSplitterInsideBounds(split);

            // Sol panel: blok önizleme ve blok listesi.
            var left = new GroupBox { Text = "DWG Blokları / Önizleme", Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(left);

            var leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(5)
            };
            leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56f));
            leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44f));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            left.Controls.Add(leftLayout);

            var previewPanel = new GroupBox
            {
                Text = "Blok Önizleme",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            lblBlockPreview = new Label
            {
                Dock = DockStyle.Top,
                Height = 42,
                Text = "Bir blok seçiniz.",
                AutoEllipsis = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            // Zoom keeps the bitmap's aspect ratio inside the box; the bitmap itself is rendered
            // at about twice the box size.
            picBlockPreview = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            // Size changes arrive in bursts during layout and resizing, so they only restart the
            // debounce timer instead of rendering directly.
            picBlockPreview.SizeChanged += (s, e) => SchedulePreviewRefresh();
            // WinForms docks children starting from the last one added, so the label added after
            // the picture box claims the top edge first and the Fill picture box takes what
            // remains.
            previewPanel.Controls.Add(picBlockPreview);
            previewPanel.Controls.Add(lblBlockPreview);
            leftLayout.Controls.Add(previewPanel, 0, 0);

            var blockPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(5, 0, 0, 0)
            };
            leftLayout.Controls.Add(blockPanel, 1, 0);

            txtFilter = new TextBox { Dock = DockStyle.Top, Height = 28 };
            // Every keystroke reloads the block list with the filter text, which also clears and
            // redraws the preview.
            txtFilter.TextChanged += (s, e) => ReloadBlockList();
            grdBlocks = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false
                ,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // Each row's Tag holds the TbmBlockInfo it was built from; the cells only show the
            // name and the X and Y sizes with up to three decimals.
            grdBlocks.Columns.Add("BLOCK", "Blok Adı");
            grdBlocks.Columns.Add("LX", "X Boyu");
            grdBlocks.Columns.Add("WY", "Y Boyu");
            grdBlocks.Columns["LX"].FillWeight = 32;
            grdBlocks.Columns["WY"].FillWeight = 32;
            // Double-clicking does the same as the add button: the current block is appended as a
            // new chain row.
            grdBlocks.CellDoubleClick += (s, e) => AddSelectedBlockToChain();
            grdBlocks.SelectionChanged += (s, e) => UpdateSelectedBlockPreview();

            var blockButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 78,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(4)
            };
            btnAddPlan = new Button { Text = "Zincire Ekle →", Width = 145, Height = 30 };
            btnAssignProfile = new Button { Text = "Profil Bloğu Ata →", Width = 165, Height = 30 };
            btnAddPlan.Click += (s, e) => AddSelectedBlockToChain();
            btnAssignProfile.Click += (s, e) => AssignSelectedBlockAsProfile();
            blockButtons.Controls.Add(btnAddPlan);
            blockButtons.Controls.Add(btnAssignProfile);
            // Added in this order so the filter box (Top) and the button strip (Bottom) are docked
            // first and the grid fills the space between them.
            blockPanel.Controls.Add(grdBlocks);
            blockPanel.Controls.Add(blockButtons);
            blockPanel.Controls.Add(txtFilter);

            var chainGroup = new GroupBox { Text = "TBM Katar Zinciri", Dock = DockStyle.Fill };
            split.Panel2.Controls.Add(chainGroup);

            grdChain = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None
            };
            // The ORDER column shows a 1-based position kept up to date by RenumberRows; Save
            // takes each component's order from the row index, not from this cell.
            grdChain.Columns.Add(new DataGridViewTextBoxColumn { Name = "ORDER", HeaderText = "#", Width = 42, ReadOnly = true });
            // Each role cell stores a TbmComponentRole member name as a string, chosen from the
            // full list of enum names added below.
            var roleColumn = new DataGridViewComboBoxColumn
            {
                Name = "ROLE",
                HeaderText = "Bölüm",
                Width = 92,
                ValueType = typeof(string),
                FlatStyle = FlatStyle.Flat
            };
            roleColumn.Items.AddRange(Enum.GetNames(typeof(TbmComponentRole)));
            grdChain.Columns.Add(roleColumn);
            grdChain.DataError += GrdChain_DataError;
            grdChain.Columns.Add(new DataGridViewTextBoxColumn { Name = "DISPLAY", HeaderText = "Açıklama", Width = 125 });
            // Plan and profile block names cannot be typed; they change only through the add and
            // assign buttons.
            grdChain.Columns.Add(new DataGridViewTextBoxColumn { Name = "PLAN", HeaderText = "Plan Bloğu", Width = 150, ReadOnly = true });
            grdChain.Columns.Add(new DataGridViewTextBoxColumn { Name = "PROFILE", HeaderText = "Profil Bloğu", Width = 150, ReadOnly = true });
            // Length, gap and offset are free-text cells parsed by TryParseDouble on save, where a
            // value that does not parse stops the save with its row number.
            grdChain.Columns.Add(new DataGridViewTextBoxColumn { Name = "LENGTH", HeaderText = "Uzunluk", Width = 78 });
            grdChain.Columns.Add(new DataGridViewCheckBoxColumn { Name = "AUTO", HeaderText = "Auto", Width = 54 });
            grdChain.Columns.Add(new DataGridViewTextBoxColumn { Name = "GAP", HeaderText = "Boşluk", Width = 68 });
            grdChain.Columns.Add(new DataGridViewTextBoxColumn { Name = "OFFSET", HeaderText = "Zincir Ofs.", Width = 78 });
            grdChain.Columns.Add(new DataGridViewCheckBoxColumn { Name = "SHOW_PLAN", HeaderText = "Plan", Width = 54 });
            grdChain.Columns.Add(new DataGridViewCheckBoxColumn { Name = "SHOW_PROFILE", HeaderText = "Profil", Width = 54 });
            grdChain.Columns.Add(new DataGridViewCheckBoxColumn { Name = "USE_PLAN_PROFILE", HeaderText = "Plan→Profil", Width = 82 });
            var chainButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(4) };
            btnRemove = new Button { Text = "Sil", Width = 80 };
            btnUp = new Button { Text = "Yukarı", Width = 80 };
            btnDown = new Button { Text = "Aşağı", Width = 80 };
            btnRemove.Click += (s, e) => RemoveSelectedComponent();
            btnUp.Click += (s, e) => MoveSelectedComponent(-1);
            btnDown.Click += (s, e) => MoveSelectedComponent(1);
            chainButtons.Controls.AddRange(new Control[] { btnRemove, btnUp, btnDown });
            chainGroup.Controls.Add(grdChain);
            chainGroup.Controls.Add(chainButtons);

            // The status label takes the remaining width, and the three buttons get fixed columns
            // of 120, 235 and 100 pixels.
            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            root.Controls.Add(bottom, 0, 2);

            lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            btnSave = new Button { Text = "Kaydet", Dock = DockStyle.Fill };
            btnSaveUpdate = new Button { Text = "Kaydet ve Konumu Güncelle", Dock = DockStyle.Fill };
            btnClose = new Button { Text = "Kapat", Dock = DockStyle.Fill };
            // Both save buttons run the same validation and storage; the second one also requests
            // a position update after the commit.
            btnSave.Click += (s, e) => Save(false);
            btnSaveUpdate.Click += (s, e) => Save(true);
            btnClose.Click += (s, e) => Close();
            bottom.Controls.Add(lblStatus, 0, 0);
            bottom.Controls.Add(btnSave, 1, 0);
            bottom.Controls.Add(btnSaveUpdate, 2, 0);
            bottom.Controls.Add(btnClose, 3, 0);
        }

        /// <summary>
        /// Chooses the initial splitter distance from the container width. With SplitterWidth 6, a
        /// width of 1500 takes the wide branch: 1500 − 620 − 6 = 874, which lies inside 780..960,
        /// so the left panel gets 874 pixels and the minimums 780/620 are applied. A width of 1200
        /// takes the narrow branch: round(1200 × 0.53) = 636, limited to 1..1193, and no minimums
        /// are set.
        /// </summary>
        private static void ApplySafeSplitterLayout(SplitContainer split)
        {
            if (split == null || split.IsDisposed) return;
            int usable = split.ClientSize.Width;
            // Too narrow to hold the bar and two panels, for example before layout has happened,
            // so the current layout is left as it is.
            if (usable <= split.SplitterWidth + 2) return;

            // MinSize değerleri, SplitterDistance ayarlanmadan önce sıfırlanır.
            split.Panel1MinSize = 0;
            split.Panel2MinSize = 0;

            // Assigning a SplitterDistance outside the range the panel minimums allow throws,
            // hence the zero minimums during the assignment and the upper limit that leaves at
            // least one pixel for the right panel.
            int usableWithoutBar = Math.Max(1, usable - split.SplitterWidth - 1);
            int idealLeft;
            if (usable >= 1400 + split.SplitterWidth)
            {
                idealLeft = Math.Max(780, Math.Min(960, usable - 620 - split.SplitterWidth));
            }
            else
            {
                idealLeft = (int)Math.Round(usable * 0.53);
                idealLeft = Math.Max(1, Math.Min(idealLeft, usableWithoutBar));
            }

            split.SplitterDistance = idealLeft;

            // In the wide branch the chosen distance always lies between 780 and 960 and leaves at
            // least 620 pixels on the right, so these minimums already hold when they are set.
            if (usable >= 1400 + split.SplitterWidth)
            {
                split.Panel1MinSize = 780;
                split.Panel2MinSize = 620;
            }
        }

        /// <summary>
        /// Keeps the splitter inside the range left by the panel minimums after a resize. For width
        /// 1500, SplitterWidth 6 and minimums 780/620 the range is 780..874, so a distance of 900
        /// becomes 874. At width 1300 the range would be 780..674, which is empty, so the minimums
        /// are dropped and the range becomes 1..1293.
        /// </summary>
        private static void EnsureSplitterInsideBounds(SplitContainer split)
        {
            // Before the handle exists, size events come from layout during construction; the
            // Shown handler sets the real position later.
            if (split == null || split.IsDisposed || !split.IsHandleCreated) return;
            int usable = split.ClientSize.Width;
            if (usable <= split.SplitterWidth + 2) return;

            int min1 = Math.Max(1, split.Panel1MinSize);
            int max1 = usable - split.SplitterWidth - Math.Max(1, split.Panel2MinSize);
            if (max1 <= min1)
            {
                split.Panel1MinSize = 0;
                split.Panel2MinSize = 0;
                max1 = usable - split.SplitterWidth - 1;
                min1 = 1;
            }

            int current = split.SplitterDistance;
            int clamped = Math.Max(min1, Math.Min(current, max1));
            // Written only when clamping changes the value, so a resize that already fits leaves
            // the splitter where the user put it.
            if (clamped != current) split.SplitterDistance = clamped;
        }

        /// <summary>
        /// Fills the block list first, then the stored instances. When an initial name was given,
        /// FindStringExact, which ignores case, selects the matching instance, and that selection
        /// loads it through SelectedIndexChanged; otherwise the name goes into the TBM name box for
        /// a new definition.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            ReloadBlockList();
            ReloadExistingTbms();
            if (!string.IsNullOrWhiteSpace(_initialTbmName))
            {
                int index = cmbExisting.FindStringExact(_initialTbmName);
                if (index >= 0) cmbExisting.SelectedIndex = index;
                else txtTbmName.Text = _initialTbmName;
            }
        }

        /// <summary>
        /// Fills the form with a definition proposed by TbmLegacyMigrationService from the active
        /// drawing. BeginNew runs first, so no loaded ids remain and Save stores the result as a
        /// new record. The TBM name stays empty, which Save rejects until the user types one.
        /// </summary>
        private void LoadLegacySuggestion()
        {
            var db = CurrentDatabase;
            if (db == null) return;
            try
            {
                // The suggestion is built before BeginNew, so an exception thrown here reaches the
                // warning with the form still unchanged.
                var def = TbmLegacyMigrationService.CreateSuggestedDefinition(db, "Legacy TBM Tanımı");
                BeginNew();
                txtDefinitionName.Text = def.Name;
                txtDescription.Text = def.Description;
                chkUsePlanForProfile.Checked = true;
                grdChain.Rows.Clear();
                // Rows are added in the suggestion's Order and then renumbered, so whatever those
                // Order values are, the grid shows 1, 2, 3 and so on.
                foreach (var c in def.Components.OrderBy(x => x.Order)) AddComponentRow(c);
                RenumberRows();
                lblStatus.Text = "Eski bloklardan öneri zinciri oluşturuldu. TBM adını girip kontrol ederek kaydedin.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reads a fresh snapshot and rebuilds the combo box from the instance names, sorted by
        /// name. The previously selected name is selected again if it still exists; because
        /// rebuilding the items drops the selection, this reselection fires SelectedIndexChanged
        /// and reloads that instance into the form.
        /// </summary>
        private void ReloadExistingTbms()
        {
            var db = CurrentDatabase;
            if (db == null) return;
            var snap = TbmModuleRepository.Load(db);
            _instances = snap.Instances.OrderBy(x => x.Name).ToList();
            _definitions = snap.Definitions.ToList();
            var current = cmbExisting.SelectedItem as string;
            cmbExisting.Items.Clear();
            foreach (var item in _instances) cmbExisting.Items.Add(item.Name);
            if (!string.IsNullOrWhiteSpace(current))
            {
                int index = cmbExisting.FindStringExact(current);
                if (index >= 0) cmbExisting.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Loads the selected instance and its definition into the form. The instance is found by
        /// name ignoring case and the definition by the instance's DefinitionId; if either is
        /// missing the method returns and the form keeps its current contents and loaded ids.
        /// </summary>
        private void LoadSelectedExisting()
        {
            string name = cmbExisting.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) return;
            var instance = _instances.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (instance == null) return;
            var def = _definitions.FirstOrDefault(x => x.Id == instance.DefinitionId);
            if (def == null) return;

            // From here on the next Save overwrites these records instead of creating new ones.
            _loadedInstanceId = instance.Id;
            _loadedDefinitionId = def.Id;

            _loadedDefinitionCreatedAt = def.CreatedAt;
            _loadedInstanceCreatedAt = instance.CreatedAt;
            txtTbmName.Text = instance.Name;
            txtDefinitionName.Text = def.Name;
            // The instance's description takes precedence; the definition's is used only when the
            // instance has a blank one.
            txtDescription.Text = string.IsNullOrWhiteSpace(instance.Description) ? def.Description : instance.Description;
            // Format "0.###" drops trailing zeros and rounds to three decimals, so a stored 9.2
            // shows as "9.2" and 9.12345 as "9.123", with the current culture's decimal separator.
            txtCutterOffset.Text = instance.CutterOffset.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            chkUsePlanForProfile.Checked = def.UsePlanBlocksForProfile;
            grdChain.Rows.Clear();
            // Sorted by Order so the grid shows the stored sequence; each row's Tag keeps the
            // loaded component, which supplies its id and the offsets that have no grid column.
            foreach (var c in def.Components.OrderBy(x => x.Order)) AddComponentRow(c);
            RenumberRows();
            lblStatus.Text = "Tanım yüklendi. Revizyon: " + def.Revision;
        }

        /// <summary>
        /// Resets the form to an unsaved new TBM. Clearing the combo selection first fires
        /// SelectedIndexChanged with no item, which LoadSelectedExisting ignores; dropping the
        /// loaded ids then makes Save create new records.
        /// </summary>
        private void BeginNew()
        {
            cmbExisting.SelectedIndex = -1;
            _loadedInstanceId = null;
            _loadedDefinitionId = null;
            _loadedDefinitionCreatedAt = default(DateTime);
            _loadedInstanceCreatedAt = default(DateTime);
            txtTbmName.Clear();
            txtDefinitionName.Clear();
            txtDescription.Clear();
            txtCutterOffset.Text = "9.20";
            chkUsePlanForProfile.Checked = true;
            grdChain.Rows.Clear();
            lblStatus.Text = "Yeni TBM tanımı.";
        }

        /// <summary>
        /// Lists the blocks that TbmBlockCatalogService.GetBlocks returns for the active drawing
        /// and the filter text, then selects the first row so its preview is drawn. With no open
        /// drawing it returns before touching the grid or the preview.
        /// </summary>
        private void ReloadBlockList()
        {
            var db = CurrentDatabase;
            if (db == null) return;
            // Cleared before the grid is rebuilt so the old picture does not stay next to a list
            // that may no longer contain its block.
            ClearBlockPreview("Bir blok seçiniz.");

            var blocks = TbmBlockCatalogService.GetBlocks(db, txtFilter?.Text);
            grdBlocks.Rows.Clear();
            foreach (var b in blocks)
            {
                int row = grdBlocks.Rows.Add(b.Name,
                    b.LengthX.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture),
                    b.WidthY.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture));
                grdBlocks.Rows[row].Tag = b;
            }
            // CurrentCell is set as well as Selected because the preview and the add and assign
            // actions read CurrentRow, not the selected rows.
            if (grdBlocks.Rows.Count > 0)
            {
                grdBlocks.ClearSelection();
                grdBlocks.Rows[0].Selected = true;
                grdBlocks.CurrentCell = grdBlocks.Rows[0].Cells[0];
                UpdateSelectedBlockPreview();
            }
            lblStatus.Text = blocks.Count + " blok listelendi.";
        }

        /// <summary>
        /// Restarts the debounce timer: Stop before Start resets the 180 ms countdown, so a burst
        /// of size changes yields one render after the last one. Ignored once the timer is disposed
        /// or before the window handle exists.
        /// </summary>
        private void SchedulePreviewRefresh()
        {
            if (_previewResizeTimer == null || this.IsDisposed || !this.IsHandleCreated) return;
            try
            {
                _previewResizeTimer.Stop();
                _previewResizeTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Renders the preview for the block grid's current row and shows the block's X and Y sizes
        /// in the caption. A missing or unnamed row clears the preview with a prompt; a missing
        /// drawing or a failed render leaves an empty picture and explains it in the caption
        /// instead of raising an exception.
        /// </summary>
        private void UpdateSelectedBlockPreview()
        {
            if (_previewRenderBusy || picBlockPreview == null || lblBlockPreview == null) return;
            var info = grdBlocks?.CurrentRow?.Tag as TbmBlockInfo;
            if (info == null || string.IsNullOrWhiteSpace(info.Name))
            {
                ClearBlockPreview("Bir blok seçiniz.");
                return;
            }

            var db = CurrentDatabase;
            if (db == null)
            {
                ClearBlockPreview(info.Name + " | Aktif çizim yok");
                return;
            }

            _previewRenderBusy = true;
            Bitmap bmp = null;
            try
            {
                // A picture box of 40 pixels or less, as before layout, counts as 520. The bitmap
                // is drawn at twice the box size, limited to 720..2400 by 520..1800: a 300×200 box
                // gives 720×520, and a 1000×700 box gives 2000×1400.
                int w = picBlockPreview.ClientSize.Width > 40 ? picBlockPreview.ClientSize.Width : 520;
                int h = picBlockPreview.ClientSize.Height > 40 ? picBlockPreview.ClientSize.Height : 520;
                // Render her zaman pozitif ve sınırlı bir boyutla hazırlanır; önizleme hatası form istisnasına dönüşmez.
                bmp = CreateBlockPreview(db, info.Name, Math.Max(720, Math.Min(2400, w * 2)), Math.Max(520, Math.Min(1800, h * 2)));
            }
            catch
            {
                bmp = null;
            }
            finally
            {
                _previewRenderBusy = false;
            }

            // The new image is assigned before the old one is disposed, so the picture box never
            // holds a disposed bitmap when it repaints.
            var previous = picBlockPreview.Image;
            picBlockPreview.Image = bmp;
            if (previous != null) previous.Dispose();
            lblBlockPreview.Text = bmp == null
                ? info.Name + " | Önizleme üretilemedi"
                : info.Name + "   (X: " + info.LengthX.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)
                + " / Y: " + info.WidthY.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + ")";
        }

        /// <summary>
        /// Detaches and disposes the current preview bitmap and sets the caption, with null text
        /// shown as empty. The null checks let it run during construction and after closing.
        /// </summary>
        private void ClearBlockPreview(string text)
        {
            if (picBlockPreview != null)
            {
                var image = picBlockPreview.Image;
                picBlockPreview.Image = null;
                if (image != null) image.Dispose();
            }
            if (lblBlockPreview != null) lblBlockPreview.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Draws the block's line work into a white bitmap scaled to fit. The name is resolved
        /// through TbmBlockCatalogService.ResolveBlockName inside a read transaction,
        /// CollectPreviewPaths gathers the geometry in the block's own coordinates, and the
        /// combined extents are fitted with a 10-pixel margin on each side. AutoCAD's preview icon
        /// is returned only when no paths are collected; null means no drawing, no block or no
        /// usable geometry.
        /// </summary>
        private static Bitmap CreateBlockPreview(Database db, string blockName, int width, int height)
        {
            if (db == null || string.IsNullOrWhiteSpace(blockName)) return null;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt == null) return null;

                string resolved = TbmBlockCatalogService.ResolveBlockName(tr, bt, blockName);
                if (string.IsNullOrWhiteSpace(resolved)) return null;
                var btr = tr.GetObject(bt[resolved], OpenMode.ForRead) as BlockTableRecord;
                if (btr == null) return null;

                // AutoCAD's own block preview is used only when no line work can be collected.
                Bitmap autocadPreview = null;
                try
                {
                    var icon = btr.PreviewIcon;
                    if (icon != null) autocadPreview = new Bitmap(icon);
                }
                catch { }

                var paths = new List<List<Point2d>>();
                CollectPreviewPaths(tr, btr, new List<Matrix3d>(), paths, new HashSet<ObjectId>(), 0);
                if (paths.Count == 0)
                {
                    return autocadPreview;
                }

                double minX = paths.SelectMany(x => x).Min(x => x.X);
                double maxX = paths.SelectMany(x => x).Max(x => x.X);
                double minY = paths.SelectMany(x => x).Min(x => x.Y);
                double maxY = paths.SelectMany(x => x).Max(x => x.Y);
                // A zero extent, such as a single vertical line where minX equals maxX, is raised
                // to a tiny span so the scale factors below stay finite; Math.Min then uses the
                // other axis' factor.
                double spanX = Math.Max(0.000000001, maxX - minX);
                double spanY = Math.Max(0.000000001, maxY - minY);

                // Floor of 80×60 pixels; the caller in this form always asks for at least 720×520.
                var bmp = new Bitmap(Math.Max(80, width), Math.Max(60, height));
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // The scale fits the larger relative extent into the bitmap minus 20 pixels.
                    // For a 720×520 bitmap and extents of 100×50, kx = 700/100 = 7 and ky = 500/50
                    // = 10, so the scale is 7; the drawing then uses 700×350 pixels, centred at
                    // left 10 and top 85.
                    double kx = (bmp.Width - 20.0) / spanX;
                    double ky = (bmp.Height - 20.0) / spanY;
                    double scale = Math.Min(kx, ky);
                    if (scale <= 0 || double.IsInfinity(scale) || double.IsNaN(scale)) scale = 1;
                    double usedWidth = spanX * scale;
                    double usedHeight = spanY * scale;
                    double left = (bmp.Width - usedWidth) * 0.5;
                    double top = (bmp.Height - usedHeight) * 0.5;

                    // Line width grows with the bitmap width and stays within 1.6..3.0: 720/900 =
                    // 0.8 becomes 1.6, while 2400/900 ≈ 2.67 is used as is.
                    float thickness = Math.Max(1.6f, Math.Min(3.0f, bmp.Width / 900f));
                    using (var pen = new Pen(Color.DimGray, thickness))
                    {
                        foreach (var path in paths)
                        {
                            // Y is flipped because drawing coordinates grow upward and bitmap rows
                            // grow downward: a point at minY maps to top + usedHeight, the lower
                            // edge of the drawn area (435 in the example above).
                            var pts = path
                                .Select(point => new PointF(
                                    (float)(left + (point.X - minX) * scale),
                                    (float)(top + usedHeight - (point.Y - minY) * scale)))
                                .ToArray();
                            if (pts.Length >= 2) g.DrawLines(pen, pts);
                        }
                    }
                }
                // Once line work has been drawn the icon copy is not returned, so it is released
                // here.
                if (autocadPreview != null) autocadPreview.Dispose();
                return bmp;
            }
        }

        /// <summary>
        /// Walks a block definition and appends point lists in the coordinates of the outermost
        /// block. Curves are sampled, nested references recurse with their own transform added, and
        /// any other entity contributes the rectangle of its extents. The transforms list runs from
        /// innermost to outermost, so every point is carried up through each enclosing block in
        /// turn.
        /// </summary>
        private static void CollectPreviewPaths(
            Transaction tr,
            BlockTableRecord btr,
            IList<Matrix3d> transforms,
            List<List<Point2d>> paths,
            HashSet<ObjectId> recursionStack,
            int depth)
        {
            // Nesting deeper than eight levels is not followed.
            if (tr == null || btr == null || paths == null || depth > 8) return;
            // recursionStack holds the blocks on the current nesting path: a block that references
            // itself directly or through others is skipped when it is reached again, while the
            // removal in finally lets the same block be drawn again under a different branch.
            if (!recursionStack.Add(btr.ObjectId)) return;

            try
            {
                foreach (ObjectId id in btr)
                {
                    Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity == null) continue;

                    if (entity is BlockReference br)
                    {
                        var child = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                        if (child != null)
                        {
                            // A new list per child keeps sibling references from sharing or
                            // altering the parent's list; the child's BlockTransform comes first
                            // because child points must be placed in the parent block before the
                            // parent's own transforms apply.
                            var nextTransforms = new List<Matrix3d>();
                            nextTransforms.Add(br.BlockTransform);
                            nextTransforms.AddRange(transforms);
                            CollectPreviewPaths(tr, child, nextTransforms, paths, recursionStack, depth + 1);
                        }
                        continue;
                    }

                    if (entity is Curve curve)
                    {
                        var localPath = SampleCurveForPreview(curve);
                        var path = TransformPreviewPoints(localPath, transforms);
                        if (path.Count >= 2) paths.Add(path);
                        continue;
                    }

                    // Extents are taken in the entity's own block and then transformed like curve
                    // points; entities that throw when asked for their extents are skipped.
                    try
                    {
                        var ext = entity.GeometricExtents;
                        var localBox = new List<Point2d>
                        {
                            new Point2d(ext.MinPoint.X, ext.MinPoint.Y),
                            new Point2d(ext.MaxPoint.X, ext.MinPoint.Y),
                            new Point2d(ext.MaxPoint.X, ext.MaxPoint.Y),
                            new Point2d(ext.MinPoint.X, ext.MaxPoint.Y),
                            new Point2d(ext.MinPoint.X, ext.MinPoint.Y)
                        };
                        localBox = TransformPreviewPoints(localBox, transforms);
                        if (localBox.Count >= 2) paths.Add(localBox);
                    }
                    catch { }
                }
            }
            finally
            {
                recursionStack.Remove(btr.ObjectId);
            }
        }

        /// <summary>
        /// Applies each matrix in list order to every point, treating the points as lying at Z = 0
        /// and dropping Z afterwards. A null transforms list leaves the points unchanged, and a
        /// null points list gives an empty result.
        /// </summary>
        private static List<Point2d> TransformPreviewPoints(IList<Point2d> points, IList<Matrix3d> transforms)
        {
            var result = new List<Point2d>();
            if (points == null) return result;
            foreach (var p in points)
            {
                var pt = new Point3d(p.X, p.Y, 0.0);
                if (transforms != null)
                {
                    foreach (var m in transforms) pt = pt.TransformBy(m);
                }
                result.Add(new Point2d(pt.X, pt.Y));
            }
            return result;
        }

        /// <summary>
        /// Approximates a curve by points at evenly spaced parameters from StartParam to EndParam.
        /// Lines use one segment, so just their two ends; polylines use 16 segments per vertex
        /// limited to 32..256 (5 vertices give 80, 1 vertex gives 32, 20 vertices give 256); other
        /// curves use 48. A consecutive point within 1e-9 of the previous one is dropped, and a
        /// failure returns the points collected so far.
        /// </summary>
        private static List<Point2d> SampleCurveForPreview(Curve curve)
        {
            var result = new List<Point2d>();
            if (curve == null) return result;
            try
            {
                double start = curve.StartParam;
                double end = curve.EndParam;
                if (double.IsNaN(start) || double.IsNaN(end) || double.IsInfinity(start) || double.IsInfinity(end)) return result;
                int segments = 48;
                if (curve is Polyline pl) segments = Math.Max(32, Math.Min(256, Math.Max(1, pl.NumberOfVertices) * 16));
                else if (curve is Line) segments = 1;
                for (int i = 0; i <= segments; i++)
                {
                    // Math.Max keeps the divisor at least 1; with the counts above, segments is
                    // never below 1 anyway.
                    double p = start + (end - start) * i / Math.Max(1, segments);
                    var point3 = curve.GetPointAtParameter(p);
                    var point2 = new Point2d(point3.X, point3.Y);
                    if (result.Count == 0 || result[result.Count - 1].GetDistanceTo(point2) > 0.000000001) result.Add(point2);
                }
                bool closed = false;
                try { closed = curve is Polyline polyline && polyline.Closed; } catch { }
                // A closed polyline gets its first point appended when the last sample does not
                // already coincide with it, so the drawn outline closes; at least three points are
                // required.
                if (closed && result.Count >= 3 && result[result.Count - 1].GetDistanceTo(result[0]) > 0.000000001) result.Add(result[0]);
            }
            catch { }
            return result;
        }

        private void GrdChain_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // DataGridViewComboBoxCell throws when its stored value is an empty string
            // or an unknown enum name. Only the invalid Role cell is repaired; the error is suppressed.
            try
            {
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grdChain != null && e.ColumnIndex < grdChain.Columns.Count &&
                    string.Equals(grdChain.Columns[e.ColumnIndex].Name, "ROLE", StringComparison.OrdinalIgnoreCase))
                {
                    var cell = grdChain.Rows[e.RowIndex].Cells[e.ColumnIndex];
                    string raw = Convert.ToString(cell.Value);
                    TbmComponentRole parsed;
                    // Enum.TryParse also accepts numeric text such as "99", so IsDefined rejects
                    // numbers without a matching member; an empty or unknown value becomes Other.
                    if (!Enum.TryParse(raw, true, out parsed) || !Enum.IsDefined(typeof(TbmComponentRole), parsed))
                        parsed = TbmComponentRole.Other;

                    string safe = parsed.ToString();
                    if (!string.Equals(Convert.ToString(cell.Value), safe, StringComparison.Ordinal))
                        cell.Value = safe;

                    if (lblStatus != null) lblStatus.Text = "Geçersiz TBM bölüm değeri düzeltildi: " + safe;
                }
            }
            catch { }
            // These two settings apply to data errors in every column, not just ROLE, so no grid
            // data error is raised as an exception.
            e.ThrowException = false;
            e.Cancel = false;
        }

        /// <summary>
        /// Appends the current block row as a new component at the end of the chain. The order and
        /// the role guess both use the current row count, so the first component added to an empty
        /// chain defaults to Cutter; the length comes from the block's X size, and the plan block
        /// is also used for the profile.
        /// </summary>
        private void AddSelectedBlockToChain()
        {
            var info = grdBlocks.CurrentRow == null ? null : grdBlocks.CurrentRow.Tag as TbmBlockInfo;
            if (info == null) return;
            var component = new TbmComponentDefinition
            {
                Order = grdChain.Rows.Count,
                Role = GuessRole(info.Name, grdChain.Rows.Count),
                DisplayName = info.Name,
                PlanBlockName = info.Name,
                ProfileBlockName = string.Empty,
                Length = info.LengthX,
                AutoLength = true,
                ShowInPlan = true,
                ShowInProfile = true,
                UsePlanBlockForProfile = true
            };
            AddComponentRow(component);
            RenumberRows();
        }

        /// <summary>
        /// Sets the current block as the profile block of the current chain row and clears that
        /// row's Plan→Profile flag, so the row names a separate profile block. Nothing happens
        /// unless both grids have a current row.
        /// </summary>
        private void AssignSelectedBlockAsProfile()
        {
            var info = grdBlocks.CurrentRow == null ? null : grdBlocks.CurrentRow.Tag as TbmBlockInfo;
            if (info == null || grdChain.CurrentRow == null) return;
            grdChain.CurrentRow.Cells["PROFILE"].Value = info.Name;
            grdChain.CurrentRow.Cells["USE_PLAN_PROFILE"].Value = false;
        }

        /// <summary>
        /// Adds one grid row showing a component and keeps the component object in the row's Tag,
        /// where ReadComponentsFromGrid later finds its id and the offsets and rotation corrections
        /// that have no column. Numbers are shown with up to three decimals.
        /// </summary>
        private void AddComponentRow(TbmComponentDefinition component)
        {
            int row = grdChain.Rows.Add();
            grdChain.Rows[row].Tag = component;
            // Shows Order + 1; the callers renumber afterwards so the column matches the row
            // position.
            grdChain.Rows[row].Cells["ORDER"].Value = component.Order + 1;
            grdChain.Rows[row].Cells["ROLE"].Value = component.Role.ToString();
            grdChain.Rows[row].Cells["DISPLAY"].Value = component.DisplayName;
            grdChain.Rows[row].Cells["PLAN"].Value = component.PlanBlockName;
            grdChain.Rows[row].Cells["PROFILE"].Value = component.ProfileBlockName;
            grdChain.Rows[row].Cells["LENGTH"].Value = component.Length.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            grdChain.Rows[row].Cells["AUTO"].Value = component.AutoLength;
            grdChain.Rows[row].Cells["GAP"].Value = component.GapAfter.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            grdChain.Rows[row].Cells["OFFSET"].Value = component.ChainOffset.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            grdChain.Rows[row].Cells["SHOW_PLAN"].Value = component.ShowInPlan;
            grdChain.Rows[row].Cells["SHOW_PROFILE"].Value = component.ShowInProfile;
            grdChain.Rows[row].Cells["USE_PLAN_PROFILE"].Value = component.UsePlanBlockForProfile;
        }

        /// <summary>
        /// Picks a role from words in the block name, ignoring case, tested in this order: cutter
        /// or kesici, then bridge, then gantry, so a name containing both gantry and bridge becomes
        /// Bridge. With no match, the first chain position becomes Cutter and every later one
        /// Machine.
        /// </summary>
        private static TbmComponentRole GuessRole(string blockName, int index)
        {
            string name = blockName ?? string.Empty;
            if (name.IndexOf("cutter", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("kesici", StringComparison.OrdinalIgnoreCase) >= 0) return TbmComponentRole.Cutter;
            if (name.IndexOf("bridge", StringComparison.OrdinalIgnoreCase) >= 0) return TbmComponentRole.Bridge;
            if (name.IndexOf("gantry", StringComparison.OrdinalIgnoreCase) >= 0) return TbmComponentRole.Gantry;
            return index == 0 ? TbmComponentRole.Cutter : TbmComponentRole.Machine;
        }

        /// <summary>
        /// Removes the current chain row; Save derives Order from row positions, so only the
        /// displayed numbers need refreshing.
        /// </summary>
        private void RemoveSelectedComponent()
        {
            if (grdChain.CurrentRow == null) return;
            grdChain.Rows.Remove(grdChain.CurrentRow);
            RenumberRows();
        }

        /// <summary>
        /// Moves the current chain row one step up (delta −1) or down (+1) by removing and
        /// reinserting the same row object, which keeps its Tag. A move past either end is ignored,
        /// and the current cell follows the row so repeated clicks keep moving it.
        /// </summary>
        private void MoveSelectedComponent(int delta)
        {
            if (grdChain.CurrentRow == null) return;
            int index = grdChain.CurrentRow.Index;
            int target = index + delta;
            if (target < 0 || target >= grdChain.Rows.Count) return;
            var row = grdChain.Rows[index];
            grdChain.Rows.RemoveAt(index);
            grdChain.Rows.Insert(target, row);
            grdChain.CurrentCell = grdChain.Rows[target].Cells["DISPLAY"];
            RenumberRows();
        }

        /// <summary>
        /// Writes 1-based numbers matching the row positions; ReadComponentsFromGrid uses the
        /// 0-based index itself.
        /// </summary>
        private void RenumberRows()
        {
            for (int i = 0; i < grdChain.Rows.Count; i++) grdChain.Rows[i].Cells["ORDER"].Value = i + 1;
        }

        /// <summary>
        /// Validates the form, stores the definition and instance, and optionally updates the
        /// machine position. The checks run in order: an open drawing, non-blank TBM and definition
        /// names, a parsable cutter offset, parsable numbers in every row, exactly one Cutter, and
        /// that Cutter in the first row; the first failure shows a warning and stops. A TBM name
        /// already used by another instance, compared ignoring case, is refused.
        /// </summary>
        private void Save(bool updateCurrentPosition)
        {
            var db = CurrentDatabase;
            if (db == null)
            {
                MessageBox.Show("Aktif çizim bulunamadı.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string tbmName = (txtTbmName.Text ?? string.Empty).Trim();
            string definitionName = (txtDefinitionName.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(tbmName) || string.IsNullOrWhiteSpace(definitionName))
            {
                MessageBox.Show("TBM adı ve makine tanımı adı zorunludur.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!TryParseDouble(txtCutterOffset.Text, out double cutterOffset))
            {
                MessageBox.Show("Cutter mesafesini kontrol edin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            List<TbmComponentDefinition> components;
            try { components = ReadComponentsFromGrid(); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // With rows Cutter, Machine, Cutter the count is 2 and the save stops; with Machine,
            // Cutter the count is 1, but the next check stops it because the first row is not the
            // Cutter.
            if (components.Count == 0 || components.Count(x => x.Role == TbmComponentRole.Cutter) != 1)
            {
                MessageBox.Show("Zincirde tam olarak bir adet Cutter bulunmalıdır.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (components.OrderBy(x => x.Order).First().Role != TbmComponentRole.Cutter)
            {
                MessageBox.Show("Cutter zincirin ilk satırı olmalıdır.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A fresh snapshot from the drawing, rather than the lists cached at load, is used for
            // the duplicate-name check and the previous revision.
            var snap = TbmModuleRepository.Load(db);

            var existingByName = snap.Instances.FirstOrDefault(x => string.Equals(x.Name, tbmName, StringComparison.OrdinalIgnoreCase));
            if (existingByName != null && (!_loadedInstanceId.HasValue || existingByName.Id != _loadedInstanceId.Value))
            {
                MessageBox.Show("Bu TBM adı zaten kayıtlı: " + tbmName, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The revision continues from the stored definition, so a stored 3 becomes 4; a new
            // definition, or a loaded id no longer found in the snapshot, starts at 1.
            var oldDef = _loadedDefinitionId.HasValue ? snap.Definitions.FirstOrDefault(x => x.Id == _loadedDefinitionId.Value) : null;
            // Reusing the loaded ids makes the repository overwrite the same records; CreatedAt
            // keeps the value read at load time while ModifiedAt is set to now. The same
            // description text is written to both the definition and the instance.
            var definition = new TbmMachineDefinition
            {
                Id = _loadedDefinitionId ?? Guid.NewGuid(),
                Name = definitionName,
                Description = txtDescription.Text?.Trim() ?? string.Empty,
                Revision = oldDef == null ? 1 : Math.Max(1, oldDef.Revision + 1),
                UsePlanBlocksForProfile = chkUsePlanForProfile.Checked,
                Components = components,
                CreatedAt = _loadedDefinitionId == null ? DateTime.Now : _loadedDefinitionCreatedAt,
                ModifiedAt = DateTime.Now
            };
            var instance = new TbmMachineInstance
            {
                Id = _loadedInstanceId ?? Guid.NewGuid(),
                Name = tbmName,
                DefinitionId = definition.Id,
                Description = txtDescription.Text?.Trim() ?? string.Empty,
                CutterOffset = cutterOffset,
                Enabled = true,
                CreatedAt = _loadedInstanceId == null ? DateTime.Now : _loadedInstanceCreatedAt,
                ModifiedAt = DateTime.Now
            };
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (doc == null) return;

            // Model_Space içindeki mevcut legacy plan blokları kaydedilen TBM tanımına bağlanır.
            int adopted = 0;
            db = doc.Database;
            // The form is modeless, so the document is locked before writing to it from outside a
            // command. Definition, instance and legacy adoption share one transaction: if any of
            // them throws before Commit, disposing the transaction discards all three writes.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                TbmModuleRepository.SaveDefinition(tr, db, definition);
                TbmModuleRepository.SaveInstance(tr, db, instance);
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Model space is opened for write so AdoptLegacyPlanBlocks can change the blocks
                // it takes over; the count it returns is shown in the status text.
                var ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                if (ms != null) adopted = TbmLegacyMigrationService.AdoptLegacyPlanBlocks(tr, db, ms, instance, definition, null);
                tr.Commit();
            }

            // Keeping the saved ids means a second Save updates these records instead of creating
            // another TBM, which the duplicate-name check would refuse anyway.
            _loadedDefinitionId = definition.Id;
            _loadedInstanceId = instance.Id;
            _loadedDefinitionCreatedAt = definition.CreatedAt;
            _loadedInstanceCreatedAt = instance.CreatedAt;
            lblStatus.Text = "Kaydedildi. Revizyon: " + definition.Revision + (adopted > 0 ? " | Mevcut legacy blok sahiplenildi: " + adopted : string.Empty);
            // Reloading the list and reselecting the saved name reload the stored records into the
            // grid through SelectedIndexChanged, so the rows then carry the stored components in
            // their Tags.
            ReloadExistingTbms();
            int selectedIndex = cmbExisting.FindStringExact(instance.Name);
            if (selectedIndex >= 0) cmbExisting.SelectedIndex = selectedIndex;

            // Runs only after the commit and addresses the TBM by name; a failure here is reported
            // on its own, and the saved records stay in the drawing.
            if (updateCurrentPosition)
            {
                try
                {
                    var result = TbmMachinePlacementCoordinator.UpdateCurrentPosition(instance.Name);
                    MessageBox.Show("TBM tanımı kaydedildi ve mevcut konum güncellendi.\n\n" + string.Join(Environment.NewLine, result.Messages), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Tanım kaydedildi; ancak mevcut konum güncellenemedi.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Builds components from the grid rows in display order, with Order set to the row index.
        /// The first row whose length, gap or offset text does not parse throws
        /// InvalidOperationException naming the 1-based row, which Save shows as a warning. Unknown
        /// roles become Other, empty check cells count as true, and the id, offsets and rotation
        /// corrections come from the row's Tag, or are a new id and zeros when the Tag holds no
        /// component.
        /// </summary>
        private List<TbmComponentDefinition> ReadComponentsFromGrid()
        {
            var result = new List<TbmComponentDefinition>();
            for (int i = 0; i < grdChain.Rows.Count; i++)
            {
                var row = grdChain.Rows[i];
                var old = row.Tag as TbmComponentDefinition;
                if (!Enum.TryParse(Convert.ToString(row.Cells["ROLE"].Value), true, out TbmComponentRole role) || !Enum.IsDefined(typeof(TbmComponentRole), role)) role = TbmComponentRole.Other;
                if (!TryParseDouble(Convert.ToString(row.Cells["LENGTH"].Value), out double length)) throw new InvalidOperationException((i + 1) + ". satır uzunluk değeri geçersiz.");
                if (!TryParseDouble(Convert.ToString(row.Cells["GAP"].Value), out double gap)) throw new InvalidOperationException((i + 1) + ". satır boşluk değeri geçersiz.");
                if (!TryParseDouble(Convert.ToString(row.Cells["OFFSET"].Value), out double chainOffset)) throw new InvalidOperationException((i + 1) + ". satır zincir ofseti geçersiz.");
                result.Add(new TbmComponentDefinition
                {
                    Id = old?.Id ?? Guid.NewGuid(),
                    Order = i,
                    Role = role,
                    DisplayName = Convert.ToString(row.Cells["DISPLAY"].Value) ?? string.Empty,
                    PlanBlockName = Convert.ToString(row.Cells["PLAN"].Value) ?? string.Empty,
                    ProfileBlockName = Convert.ToString(row.Cells["PROFILE"].Value) ?? string.Empty,
                    Length = length,
                    AutoLength = GetBool(row.Cells["AUTO"].Value, true),
                    GapAfter = gap,
                    ChainOffset = chainOffset,
                    ShowInPlan = GetBool(row.Cells["SHOW_PLAN"].Value, true),
                    ShowInProfile = GetBool(row.Cells["SHOW_PROFILE"].Value, true),
                    UsePlanBlockForProfile = GetBool(row.Cells["USE_PLAN_PROFILE"].Value, true),
                    PlanLateralOffset = old?.PlanLateralOffset ?? 0.0,
                    ProfileVerticalOffset = old?.ProfileVerticalOffset ?? 0.0,
                    PlanRotationCorrection = old?.PlanRotationCorrection ?? 0.0,
                    ProfileRotationCorrection = old?.ProfileRotationCorrection ?? 0.0
                });
            }
            return result;
        }

        /// <summary>
        /// An unset check cell has a null value and yields the given default; any other value goes
        /// through Convert.ToBoolean.
        /// </summary>
        private static bool GetBool(object value, bool defaultValue)
        {
            if (value == null) return defaultValue;
            return Convert.ToBoolean(value);
        }

        /// <summary>
        /// Tries the current culture first, then replaces commas with dots and parses with the
        /// invariant culture. Float style allows no group separators, so under a culture whose
        /// decimal separator is a comma, "9.20" fails the first parse and succeeds as 9.2 in the
        /// second; under the invariant culture, "9,20" likewise ends as 9.2. Null or empty text
        /// fails both parses.
        /// </summary>
        private static bool TryParseDouble(string text, out double value)
        {
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)) return true;
            string alt = (text ?? string.Empty).Replace(',', '.');
            return double.TryParse(alt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
}
