/*
 * Provides three pieces for the AutoCAD add-in: a window-owner wrapper around the AutoCAD main
 * window, a plain holder for remembered bulk profile-band settings, and a form that edits the text
 * contents and colours of a band style's label components. The form loads each component of the
 * given band info into one grid row and keeps a reference to that info object in the row's Tag.
 * Every edit, whether made in the grid, the large text box, the formula buttons or the colour
 * dialogs, is written straight back into those shared info objects as it happens, not only on
 * save. A single syncing flag stops the grid and text box event handlers from echoing each other's
 * updates back and forth.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// Modeless formların sahibi olarak AutoCAD ana penceresini verir.
    /// </summary>
    internal sealed class AutoCadModelessWindowOwner : IWin32Window
    {
        /// <summary>
        /// Reads the AutoCAD main window handle on each access; any exception while reading it is
        /// swallowed and IntPtr.Zero is returned instead.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                try
                {
                    return Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }
        }
    }

    /// <summary>
    /// Only public fields with no logic, so every value stays at its type default (zero, false or
    /// null) until a caller assigns it; HasValue is a separate flag that this class never sets by
    /// itself.
    /// </summary>
    internal sealed class ProfileBandBulkRememberedSettings
    {
        public bool HasValue;

        public double BandHeight;
        public double TextBoxWidth;
        public double OffsetFromBand;
        public double TitleTextHeight;
        public double CriticalTextHeight;

        public string FontFamilyName;

        /// <summary>
        /// Kept as a packed int rather than a Color, so it must be converted back by whoever reads
        /// it.
        /// </summary>
        public int CriticalColorArgb;
        public bool ApplyCriticalColor;

        public bool MajorStation;
        public bool MinorStation;
        public bool HorizontalGeometryPoint;
        public bool VerticalGeometryPoint;
        public bool StationEquation;
        public bool IncrementalDistance;
    }

    /// <summary>
    /// Modal editor for one band style's component contents; the caller reads the edited values
    /// from the same info objects it passed in, because the form mutates them in place.
    /// </summary>
    internal sealed class BandComponentContentsEditorForm : Form
    {
        /// <summary>
        /// May be null: the constructor, the formula list and the all-colour button each check for
        /// null, and a null band simply yields an empty grid and the profile-data formula list.
        /// </summary>
        private readonly ProfilEditoru.ProfileDataBandStyleInfo bandInfo;
        private readonly DataGridView grid;
        private readonly TextBox txtContent;
        private readonly ComboBox cmbFormula;
        private readonly TextBox txtFormulaPreview;
        private readonly Label lblSelectionInfo;
        /// <summary>
        /// True while code, not the user, is changing the grid or the text box; the
        /// SelectionChanged, CellValueChanged and TextChanged handlers return early while it is
        /// set.
        /// </summary>
        private bool syncing;

        public BandComponentContentsEditorForm(ProfilEditoru.ProfileDataBandStyleInfo bandInfo)
        {
            this.bandInfo = bandInfo;

            // A null band gives a title that ends with the separator and no name.
            Text = "Band Component İçerikleri - " + (bandInfo == null ? "" : bandInfo.Name);
            StartPosition = FormStartPosition.CenterParent;
            TopMost = true;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            MinimumSize = new System.Drawing.Size(1080, 680);
            ClientSize = new System.Drawing.Size(1280, 780);
            Font = System.Drawing.SystemFonts.MessageBoxFont;

            // TopMost, BringToFront and Activate are set again once the form is shown; any
            // exception they throw is ignored so showing the form cannot fail here.
            Shown += delegate(object sender, EventArgs e)
            {
                try
                {
                    TopMost = true;
                    BringToFront();
                    Activate();
                }
                catch
                {
                }
            };

            Label lblInfo = new Label();
            lblInfo.Text = "Civil 3D Text Component Editor > Contents değerleri. Ctrl / Shift ile birden fazla component seçebilirsiniz. Formül listesi seçili component içeriklerine toplu eklenebilir.";
            lblInfo.Location = new System.Drawing.Point(12, 10);
            lblInfo.Size = new System.Drawing.Size(1255, 25);
            lblInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            grid = new DataGridView();
            grid.Location = new System.Drawing.Point(12, 40);
            grid.Size = new System.Drawing.Size(1256, 345);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = true;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true;
            // Columns are declared by hand below and addressed everywhere by their Name strings
            // ("Content", "Color"), so renaming a column breaks those lookups.
            grid.AutoGenerateColumns = false;

            DataGridViewTextBoxColumn colGroup = new DataGridViewTextBoxColumn();
            colGroup.Name = "Group";
            colGroup.HeaderText = "Etiket / Grup";
            colGroup.Width = 220;
            colGroup.ReadOnly = true;

            DataGridViewTextBoxColumn colLabelStyle = new DataGridViewTextBoxColumn();
            colLabelStyle.Name = "LabelStyle";
            colLabelStyle.HeaderText = "Label Style";
            colLabelStyle.Width = 210;
            colLabelStyle.ReadOnly = true;

            DataGridViewTextBoxColumn colComponent = new DataGridViewTextBoxColumn();
            colComponent.Name = "Component";
            colComponent.HeaderText = "Component";
            colComponent.Width = 150;
            colComponent.ReadOnly = true;

            // The button cell in this column opens a ColorDialog through grid_CellContentClick;
            // its look is set per row by RenkHucresiniGuncelle.
            DataGridViewButtonColumn colColor = new DataGridViewButtonColumn();
            colColor.Name = "Color";
            colColor.HeaderText = "Renk";
            colColor.Text = "Seç...";
            colColor.UseColumnTextForButtonValue = true;
            colColor.Width = 85;

            DataGridViewTextBoxColumn colContent = new DataGridViewTextBoxColumn();
            colContent.Name = "Content";
            colContent.HeaderText = "Contents";
            // Fill makes Contents take all remaining width, and wrapping lets long field codes
            // show on several lines.
            colContent.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            colContent.DefaultCellStyle.WrapMode = DataGridViewTriState.True;

            grid.Columns.Add(colGroup);
            grid.Columns.Add(colLabelStyle);
            grid.Columns.Add(colComponent);
            grid.Columns.Add(colColor);
            grid.Columns.Add(colContent);

            if (bandInfo != null)
            {
                // Each row's Tag holds its info object; every handler gets back to the data
                // through Tag, and rows whose Tag is not an info object are skipped.
                foreach (ProfilEditoru.BandComponentContentInfo info in bandInfo.Components)
                {
                    int rowIndex = grid.Rows.Add(new object[] { info.GroupName, info.LabelStyleName, info.ComponentName, "Seç...", info.Contents });
                    grid.Rows[rowIndex].Tag = info;
                    RenkHucresiniGuncelle(grid.Rows[rowIndex], info);
                }
            }

            grid.SelectionChanged += grid_SelectionChanged;
            grid.CellContentClick += grid_CellContentClick;
            grid.CellValueChanged += grid_CellValueChanged;
            // Commits the pending edit as soon as the cell turns dirty, so CellValueChanged runs
            // and the info object updates without waiting for the user to leave the cell.
            grid.CurrentCellDirtyStateChanged += delegate(object sender, EventArgs e)
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };

            GroupBox formulaGroup = new GroupBox();
            formulaGroup.Text = "Civil 3D Component Formülleri / Property Fields";
            formulaGroup.Location = new System.Drawing.Point(12, 395);
            formulaGroup.Size = new System.Drawing.Size(1256, 112);
            formulaGroup.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Label lblFormula = new Label();
            lblFormula.Text = "Formül:";
            lblFormula.Location = new System.Drawing.Point(12, 27);
            lblFormula.Size = new System.Drawing.Size(55, 23);

            cmbFormula = new ComboBox();
            cmbFormula.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFormula.Location = new System.Drawing.Point(70, 24);
            cmbFormula.Size = new System.Drawing.Size(360, 25);
            cmbFormula.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // The offered formulas depend on the band type; see ComponentFormulleriniOlustur.
            foreach (ComponentFormulaItem item in ComponentFormulleriniOlustur())
            {
                cmbFormula.Items.Add(item);
            }
            cmbFormula.SelectedIndexChanged += cmbFormula_SelectedIndexChanged;

            txtFormulaPreview = new TextBox();
            txtFormulaPreview.Location = new System.Drawing.Point(440, 24);
            txtFormulaPreview.Size = new System.Drawing.Size(802, 25);
            txtFormulaPreview.ReadOnly = true;
            txtFormulaPreview.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 8.5f);
            txtFormulaPreview.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Button btnAddFormula = new Button();
            btnAddFormula.Text = "SEÇİLİLERE EKLE";
            btnAddFormula.Location = new System.Drawing.Point(70, 61);
            btnAddFormula.Size = new System.Drawing.Size(145, 34);
            btnAddFormula.Click += btnAddFormula_Click;

            Button btnClearSelected = new Button();
            btnClearSelected.Text = "SEÇİLİ İÇERİĞİ SİL";
            btnClearSelected.Location = new System.Drawing.Point(225, 61);
            btnClearSelected.Size = new System.Drawing.Size(155, 34);
            btnClearSelected.Click += btnClearSelected_Click;

            Button btnSelectAll = new Button();
            btnSelectAll.Text = "TÜM COMPONENTLERİ SEÇ";
            btnSelectAll.Location = new System.Drawing.Point(390, 61);
            btnSelectAll.Size = new System.Drawing.Size(180, 34);
            btnSelectAll.Click += btnSelectAll_Click;

            Button btnClearSelection = new Button();
            btnClearSelection.Text = "SEÇİMİ KALDIR";
            btnClearSelection.Location = new System.Drawing.Point(580, 61);
            btnClearSelection.Size = new System.Drawing.Size(125, 34);
            btnClearSelection.Click += btnClearSelection_Click;

            lblSelectionInfo = new Label();
            lblSelectionInfo.Text = "Seçili component: 0";
            lblSelectionInfo.Location = new System.Drawing.Point(720, 68);
            lblSelectionInfo.Size = new System.Drawing.Size(510, 22);
            lblSelectionInfo.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblSelectionInfo.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            formulaGroup.Controls.Add(lblFormula);
            formulaGroup.Controls.Add(cmbFormula);
            formulaGroup.Controls.Add(txtFormulaPreview);
            formulaGroup.Controls.Add(btnAddFormula);
            formulaGroup.Controls.Add(btnClearSelected);
            formulaGroup.Controls.Add(btnSelectAll);
            formulaGroup.Controls.Add(btnClearSelection);
            formulaGroup.Controls.Add(lblSelectionInfo);

            Label lblEdit = new Label();
            lblEdit.Text = "Aktif Component İçeriği (çoklu seçimde yalnız aktif satır doğrudan düzenlenir):";
            lblEdit.Location = new System.Drawing.Point(12, 516);
            lblEdit.Size = new System.Drawing.Size(650, 24);
            lblEdit.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            txtContent = new TextBox();
            txtContent.Location = new System.Drawing.Point(12, 543);
            txtContent.Size = new System.Drawing.Size(1256, 170);
            txtContent.Multiline = true;
            txtContent.ScrollBars = ScrollBars.Both;
            txtContent.AcceptsReturn = true;
            txtContent.AcceptsTab = true;
            txtContent.WordWrap = false;
            txtContent.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9.0f);
            txtContent.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Typing here writes into the current grid row and its info object on every change.
            txtContent.TextChanged += txtContent_TextChanged;

            Button btnAllColor = new Button();
            btnAllColor.Text = "TÜMÜNE RENK...";
            btnAllColor.Location = new System.Drawing.Point(870, 730);
            btnAllColor.Size = new System.Drawing.Size(125, 34);
            btnAllColor.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnAllColor.Click += btnAllColor_Click;

            Button btnSave = new Button();
            btnSave.Text = "KAYDET";
            btnSave.Location = new System.Drawing.Point(1008, 730);
            btnSave.Size = new System.Drawing.Size(120, 34);
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.Click += btnSave_Click;

            Button btnCancel = new Button();
            btnCancel.Text = "İPTAL";
            btnCancel.Location = new System.Drawing.Point(1140, 730);
            btnCancel.Size = new System.Drawing.Size(128, 34);
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // With CancelButton set below, Esc or this button closes the form with Cancel; edits
            // already pushed into the info objects stay in them.
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(lblInfo);
            Controls.Add(grid);
            Controls.Add(formulaGroup);
            Controls.Add(lblEdit);
            Controls.Add(txtContent);
            Controls.Add(btnAllColor);
            Controls.Add(btnSave);
            Controls.Add(btnCancel);
            CancelButton = btnCancel;

            // Selecting index 0 raises SelectedIndexChanged, which fills the preview box with the
            // first formula's code.
            if (cmbFormula.Items.Count > 0)
            {
                cmbFormula.SelectedIndex = 0;
            }

            // Starts with the first row selected and the Contents cell current, then explicitly
            // syncs the text box and the count label so both reflect row 0 when the form opens.
            if (grid.Rows.Count > 0)
            {
                grid.ClearSelection();
                grid.Rows[0].Selected = true;
                grid.CurrentCell = grid.Rows[0].Cells["Content"];
                GriddenTextBoxaAktar();
                SecimBilgisiniGuncelle();
            }
        }

        /// <summary>
        /// Builds the formula list for the band type: HorizontalGeometry gets 8 entries,
        /// VerticalGeometry gets 12, and every other type, or a null band, gets the 8 profile-data
        /// entries. Name is the display text; Code is inserted into the contents verbatim.
        /// </summary>
        private List<ComponentFormulaItem> ComponentFormulleriniOlustur()
        {
            List<ComponentFormulaItem> items = new List<ComponentFormulaItem>();

            Autodesk.Civil.BandType bandType = bandInfo == null ? Autodesk.Civil.BandType.ProfileData : bandInfo.BandType;

            if (bandType == Autodesk.Civil.BandType.HorizontalGeometry)
            {
                items.Add(new ComponentFormulaItem { Name = "Yatay Geometri | Length", Code = "<[Length(Uft|P2|RN|Sn|OF|AP)]>" });
                items.Add(new ComponentFormulaItem { Name = "Yatay Geometri | Tangent Direction", Code = "<[Tangent Direction(Udeg|FDMSdSp|MB|P6|RN|DSn|CU|AP|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Yatay Geometri | Start Station", Code = "<[Start Station(Uft|FS|P2|RN|AP|Sn|TP|B2|EN|W0|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Yatay Geometri | Start Easting", Code = "<[Start Easting(Uft|P4|RN|AP|Sn|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Yatay Geometri | Start Northing", Code = "<[Start Northing(Uft|P4|RN|AP|Sn|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Yatay Geometri | End Station", Code = "<[End Station(Uft|FS|P2|RN|AP|Sn|TP|B2|EN|W0|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Yatay Geometri | End Easting", Code = "<[End Easting(Uft|P4|RN|AP|Sn|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Yatay Geometri | End Northing", Code = "<[End Northing(Uft|P4|RN|AP|Sn|OF)]>" });
                return items;
            }

            if (bandType == Autodesk.Civil.BandType.VerticalGeometry)
            {
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | Tangent Horizontal Length", Code = "<[Tangent Horizontal Length(Uft|P2|RN|Sn|OF|AP)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | Tangent Slope Length", Code = "<[Tangent Slope Length(Uft|P2|RN|AP|Sn|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | Tangent Grade", Code = "<[Tangent Grade(FP|P2|RN|AP|Sn|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | Tangent Start Station", Code = "<[Tangent Start Station(Uft|FS|P2|RN|AP|Sn|TP|B2|EN|W0|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | Tangent Start Elevation", Code = "<[Tangent Start Elevation(Uft|P2|RN|AP|Sn|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | Tangent End Station", Code = "<[Tangent End Station(Uft|FS|P2|RN|AP|Sn|TP|B2|EN|W0|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | Tangent End Elevation", Code = "<[Tangent End Elevation(Uft|P2|RN|AP|Sn|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | Tangent Elevation Change", Code = "<[Tangent Elevation Change(Uft|P2|RN|AP|Sn|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | PVI Before Station", Code = "<[PVI Before Station(Uft|FS|P2|RN|AP|Sn|TP|B2|EN|W0|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | PVI Before Elevation", Code = "<[PVI Before Elevation(Uft|P2|RN|AP|Sn|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | PVI After Station", Code = "<[PVI After Station(Uft|FS|P2|RN|AP|Sn|TP|B2|EN|W0|OF)]>" });
                items.Add(new ComponentFormulaItem { Name = "Düşey Geometri | PVI After Elevation", Code = "<[PVI After Elevation(Uft|P2|RN|AP|Sn|OF)]>" });
                return items;
            }

            items.Add(new ComponentFormulaItem { Name = "Profil Verisi | Station Value / Kilometre", Code = "<[Station Value(Uft|FS|P2|RN|AP|Sn|TP|B2|EN|W0|OF)]>" });
            items.Add(new ComponentFormulaItem { Name = "Profil Verisi | Raw Station / Ham Kilometre", Code = "<[Raw Station(Uft|FS|P2|RN|AP|Sn|TP|B2|EN|W0|OF)]>" });
            items.Add(new ComponentFormulaItem { Name = "Profil Verisi | Profile 1 Name", Code = "<[Profile1 Name(CP)]>" });
            items.Add(new ComponentFormulaItem { Name = "Profil Verisi | Profile 2 Name", Code = "<[Profile2 Name(CP)]>" });
            items.Add(new ComponentFormulaItem { Name = "Profil Verisi | Profile 1 Elevation", Code = "<[Profile1 Elevation(Uft|P3|RN|AP|Sn|OF)]>" });
            items.Add(new ComponentFormulaItem { Name = "Profil Verisi | Profile 2 Elevation", Code = "<[Profile2 Elevation(Uft|P3|RN|AP|Sn|OF)]>" });
            items.Add(new ComponentFormulaItem { Name = "Profil Verisi | Profile 1 Elevation - Profile 2 Elevation", Code = "<[Profile1 Elevation Minus Profile2 Elevation(Uft|P3|RN|AP|Sn|OF)]>" });
            items.Add(new ComponentFormulaItem { Name = "Profil Verisi | Profile 2 Elevation - Profile 1 Elevation", Code = "<[Profile2 Elevation Minus Profile1 Elevation(Uft|P3|RN|AP|Sn|OF)]>" });
            return items;
        }

        /// <summary>
        /// Collects the rows that bulk actions work on. If nothing is selected it falls back to the
        /// current row, so after "clear selection" the actions still apply to one row. The list is
        /// sorted by Index so rows are processed top to bottom whatever order SelectedRows returns
        /// them in; for example, selecting row 5 and then row 2 gives [2, 5].
        /// </summary>
        private List<DataGridViewRow> SeciliComponentSatirlariniAl()
        {
            List<DataGridViewRow> selectedRows = new List<DataGridViewRow>();

            foreach (DataGridViewRow row in grid.SelectedRows)
            {
                if (row != null && !row.IsNewRow)
                {
                    selectedRows.Add(row);
                }
            }

            // Fallback to the current row when the selection is empty; AllowUserToAddRows is
            // false, so the new-row check only matters if that setting changes.
            if (selectedRows.Count == 0 && grid.CurrentRow != null && !grid.CurrentRow.IsNewRow)
            {
                selectedRows.Add(grid.CurrentRow);
            }

            selectedRows.Sort(delegate(DataGridViewRow left, DataGridViewRow right)
            {
                return left.Index.CompareTo(right.Index);
            });

            return selectedRows;
        }

        /// <summary>
        /// Shows the same count that SeciliComponentSatirlariniAl would act on: zero selected rows
        /// with a current row counts as 1. Returns quietly if the label does not exist yet.
        /// </summary>
        private void SecimBilgisiniGuncelle()
        {
            if (lblSelectionInfo == null) return;
            int count = grid.SelectedRows.Count;
            if (count == 0 && grid.CurrentRow != null)
            {
                count = 1;
            }
            lblSelectionInfo.Text = "Seçili component: " + count.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Mirrors the selected formula's code into the read-only preview box; a missing item or a
        /// null code shows empty text.
        /// </summary>
        private void cmbFormula_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComponentFormulaItem item = cmbFormula.SelectedItem as ComponentFormulaItem;
            txtFormulaPreview.Text = item == null ? "" : item.Code ?? "";
        }

        /// <summary>
        /// Adds the selected formula in one of two ways. If exactly one row is selected and it is
        /// the current row, the code is inserted at the text box caret. Otherwise it is appended to
        /// the end of every selected row's contents. syncing stays true throughout so the
        /// programmatic cell and text changes are not written back a second time.
        /// </summary>
        private void btnAddFormula_Click(object sender, EventArgs e)
        {
            ComponentFormulaItem item = cmbFormula.SelectedItem as ComponentFormulaItem;
            if (item == null || string.IsNullOrEmpty(item.Code)) return;

            List<DataGridViewRow> selectedRows = SeciliComponentSatirlariniAl();
            if (selectedRows.Count == 0)
            {
                MessageBox.Show(this, "Formül eklenecek en az bir component seçin.", "Component Formülü", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            syncing = true;
            try
            {
                // Caret insertion example: contents "AB", caret at 1, code "<x>" gives "A<x>B"
                // with the caret moved to 4, right after the inserted code.
                if (selectedRows.Count == 1 && object.ReferenceEquals(grid.CurrentRow, selectedRows[0]))
                {
                    string oldText = Convert.ToString(selectedRows[0].Cells["Content"].Value) ?? "";
                    // Clamps the caret into the range 0 to the current length so Insert cannot
                    // throw if the text box and the cell differ in length.
                    int selectionStart = Math.Max(0, Math.Min(txtContent.SelectionStart, oldText.Length));
                    string newText = oldText.Insert(selectionStart, item.Code);
                    ComponentIceriginiGuncelle(selectedRows[0], newText);
                    // Set while syncing is true, so txtContent_TextChanged ignores this assignment
                    // and does not write the same text back into the cell.
                    txtContent.Text = newText;
                    int newSelection = selectionStart + item.Code.Length;
                    txtContent.SelectionStart = Math.Min(newSelection, txtContent.TextLength);
                    txtContent.SelectionLength = 0;
                    txtContent.Focus();
                }
                else
                {
                    foreach (DataGridViewRow row in selectedRows)
                    {
                        string oldText = Convert.ToString(row.Cells["Content"].Value) ?? "";
                        ComponentIceriginiGuncelle(row, oldText + item.Code);
                    }
                    // In the multi-row case the text box is reloaded from the current row, which
                    // may or may not be one of the rows that were changed.
                    GriddenTextBoxaAktar();
                }
            }
            finally
            {
                syncing = false;
            }
        }

        /// <summary>
        /// Empties the contents of every row returned by SeciliComponentSatirlariniAl, but only
        /// after a Yes in the confirmation box; any other answer leaves everything unchanged.
        /// </summary>
        private void btnClearSelected_Click(object sender, EventArgs e)
        {
            List<DataGridViewRow> selectedRows = SeciliComponentSatirlariniAl();
            if (selectedRows.Count == 0) return;

            DialogResult answer = MessageBox.Show(this, selectedRows.Count.ToString(CultureInfo.InvariantCulture) + " seçili component'in Contents içeriği tamamen silinsin mi?", "Toplu İçerik Sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            syncing = true;
            try
            {
                foreach (DataGridViewRow row in selectedRows)
                {
                    ComponentIceriginiGuncelle(row, "");
                }
                GriddenTextBoxaAktar();
            }
            finally
            {
                syncing = false;
            }
        }

        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            // Selecting every row raises SelectionChanged, which reloads the text box; the label
            // refresh is then called again explicitly.
            grid.SelectAll();
            SecimBilgisiniGuncelle();
        }

        private void btnClearSelection_Click(object sender, EventArgs e)
        {
            // The current row survives ClearSelection, so the label shows 1 and bulk actions fall
            // back to that row.
            grid.ClearSelection();
            SecimBilgisiniGuncelle();
        }

        /// <summary>
        /// Writes the same text to the grid cell and to the row's info object so the two never
        /// diverge; null content is stored as an empty string.
        /// </summary>
        private void ComponentIceriginiGuncelle(DataGridViewRow row, string content)
        {
            if (row == null) return;
            string value = content ?? "";
            row.Cells["Content"].Value = value;
            ProfilEditoru.BandComponentContentInfo info = row.Tag as ProfilEditoru.BandComponentContentInfo;
            if (info != null)
            {
                info.Contents = value;
            }
        }

        /// <summary>
        /// Picks black or white text for a background using weighted RGB brightness and a threshold
        /// of 150. Yellow (255,255,0) gives 76.2 + 149.7 = 225.9, so black; pure blue (0,0,255)
        /// gives 29.1, so white.
        /// </summary>
        private static System.Drawing.Color KontrastRenk(System.Drawing.Color background)
        {
            double luminance = background.R * 0.299 + background.G * 0.587 + background.B * 0.114;
            return luminance >= 150 ? System.Drawing.Color.Black : System.Drawing.Color.White;
        }

        /// <summary>
        /// Paints the colour cell with the component colour, using white when the colour is empty,
        /// and sets the selection colours to the same value so row highlighting does not hide the
        /// swatch. The caption switches to the check mark once ColorChanged is true.
        /// </summary>
        private void RenkHucresiniGuncelle(DataGridViewRow row, ProfilEditoru.BandComponentContentInfo componentInfo)
        {
            if (row == null || componentInfo == null) return;
            DataGridViewCell cell = row.Cells["Color"];
            System.Drawing.Color cellColor = componentInfo.ComponentColor.IsEmpty ? System.Drawing.Color.White : componentInfo.ComponentColor;
            cell.Style.BackColor = cellColor;
            cell.Style.ForeColor = KontrastRenk(cellColor);
            cell.Style.SelectionBackColor = cellColor;
            cell.Style.SelectionForeColor = KontrastRenk(cellColor);
            cell.Value = componentInfo.ColorChanged ? "Renk ✓" : "Seç...";
        }

        /// <summary>
        /// Reacts only to clicks on the Color column in a real row (header clicks have index -1).
        /// The dialog opens on the current colour, or on white if none is set; cancelling leaves
        /// the info object untouched.
        /// </summary>
        private void grid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!string.Equals(grid.Columns[e.ColumnIndex].Name, "Color", StringComparison.Ordinal)) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            ProfilEditoru.BandComponentContentInfo info = row.Tag as ProfilEditoru.BandComponentContentInfo;
            if (info == null) return;

            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.AllowFullOpen = true;
                dialog.FullOpen = true;
                dialog.Color = info.ComponentColor.IsEmpty ? System.Drawing.Color.White : info.ComponentColor;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                info.ComponentColor = dialog.Color;
                info.ColorChanged = true;
                RenkHucresiniGuncelle(row, info);
            }
        }

        /// <summary>
        /// Applies one picked colour to every row whose Tag holds an info object and marks each one
        /// as changed. The dialog starts from the first component's colour, or white if it is
        /// empty.
        /// </summary>
        private void btnAllColor_Click(object sender, EventArgs e)
        {
            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.AllowFullOpen = true;
                dialog.FullOpen = true;
                if (bandInfo != null && bandInfo.Components.Count > 0)
                {
                    System.Drawing.Color initial = bandInfo.Components[0].ComponentColor;
                    dialog.Color = initial.IsEmpty ? System.Drawing.Color.White : initial;
                }
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                foreach (DataGridViewRow row in grid.Rows)
                {
                    ProfilEditoru.BandComponentContentInfo info = row.Tag as ProfilEditoru.BandComponentContentInfo;
                    if (info == null) continue;
                    info.ComponentColor = dialog.Color;
                    info.ColorChanged = true;
                    RenkHucresiniGuncelle(row, info);
                }
            }
        }

        /// <summary>
        /// Reloads the text box and the count label when the user changes rows; this is skipped
        /// while syncing so programmatic reselection does not overwrite text being pushed.
        /// </summary>
        private void grid_SelectionChanged(object sender, EventArgs e)
        {
            if (syncing) return;
            GriddenTextBoxaAktar();
            SecimBilgisiniGuncelle();
        }

        /// <summary>
        /// Copies the edited Contents cell into the row's info object for any column change in a
        /// data row. The text box is refreshed only when the changed row is the current one,
        /// because the text box always shows the current row.
        /// </summary>
        private void grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (syncing || e.RowIndex < 0) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            ProfilEditoru.BandComponentContentInfo info = row.Tag as ProfilEditoru.BandComponentContentInfo;
            if (info == null) return;
            info.Contents = Convert.ToString(row.Cells["Content"].Value) ?? "";
            if (object.ReferenceEquals(grid.CurrentRow, row))
            {
                GriddenTextBoxaAktar();
            }
        }

        /// <summary>
        /// Loads the current row's contents into the text box, or clears it when there is no
        /// current row. It sets syncing to false on exit rather than restoring the earlier value,
        /// so a caller must not expect syncing to remain true after calling this.
        /// </summary>
        private void GriddenTextBoxaAktar()
        {
            if (grid.CurrentRow == null)
            {
                syncing = true;
                txtContent.Text = "";
                syncing = false;
                return;
            }

            syncing = true;
            txtContent.Text = Convert.ToString(grid.CurrentRow.Cells["Content"].Value) ?? "";
            syncing = false;
        }

        /// <summary>
        /// Pushes typed text into the current row. syncing is raised around the write so the
        /// resulting CellValueChanged does not reload the text box and move the caret.
        /// </summary>
        private void txtContent_TextChanged(object sender, EventArgs e)
        {
            if (syncing || grid.CurrentRow == null) return;
            syncing = true;
            ComponentIceriginiGuncelle(grid.CurrentRow, txtContent.Text);
            syncing = false;
        }

        /// <summary>
        /// EndEdit first commits any cell still being edited, then every tagged row's contents are
        /// copied into its info object once more before closing with OK.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            grid.EndEdit();

            foreach (DataGridViewRow row in grid.Rows)
            {
                ProfilEditoru.BandComponentContentInfo info = row.Tag as ProfilEditoru.BandComponentContentInfo;
                if (info == null) continue;
                info.Contents = Convert.ToString(row.Cells["Content"].Value) ?? "";
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// One combo box entry; ToString supplies the display text, so the combo shows Name while
        /// Code is what gets inserted.
        /// </summary>
        private sealed class ComponentFormulaItem
        {
            public string Name;
            public string Code;

            public override string ToString()
            {
                return Name ?? "";
            }
        }
    }
}
