/*
 * A window that holds a table of levelling legs, each with a from-point, a to-point, forward and
 * return height differences, and forward and return distances. The user can fill it from a .GSI
 * file, from clipboard text, from a stored trigonometric levelling chain, or by hand. All commands
 * work on one BindingList bound to the grid: loading and chain import replace that list, while
 * typing, pasting, inserting and deleting change it in place. Corrections and balanced elevations
 * are computed through NivelmanAdjustmentService against control points read from the rasat
 * database, and any change to the measured input clears them. Each command first commits pending
 * grid edits; the table can then be saved as a spreadsheet XML file or passed to
 * NivelmanCivilTableDrawer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.Storage;

namespace _valmeTia
{
    public sealed class NivelmanGsiForm : Form
    {
        private readonly Button btnInput;
        private readonly Button btnOutput;
        private readonly Button btnAddRow;
        private readonly Button btnDeleteSelected;
        private readonly Button btnPasteClipboard;
        private readonly Button btnImportTrigChain;
        private readonly Button btnDrawCivil;
        private readonly Button btnAdjustElevations;
        private readonly Button btnClose;
        private readonly DataGridView dgv;
        private readonly Label lblStatus;
        private readonly ToolStripMenuItem menuInsertAbove;
        private readonly ToolStripMenuItem menuInsertBelow;
        private readonly ToolStripMenuItem menuPasteClipboard;
        private readonly ToolStripMenuItem menuDeleteSelected;
        private readonly ToolStripMenuItem menuClearCorrections;
        /// <summary>
        /// The list bound to the grid. GSI loading and chain import swap in a new instance and
        /// rebind it, so handlers read this field each time rather than keeping a reference.
        /// </summary>
        private BindingList<NivelmanOutputRow> rows;
        /// <summary>
        /// Set while the code itself writes into rows, so Dgv_CellValueChanged ignores those writes
        /// and does not clear adjustments or post a rebind. Every place that sets it resets it in a
        /// finally block.
        /// </summary>
        private bool _suppressInputChangeHandling;
        /// <summary>
        /// Path of the last GSI file read. It is used only to propose the output file name, and
        /// chain import clears it so the generic name is offered again.
        /// </summary>
        private string loadedFilePath;

        public NivelmanGsiForm()
        {
            Text = "Nivelman Hamdata - Gidiş / Dönüş";
            StartPosition = FormStartPosition.CenterScreen;
            Width = 1300;
            Height = 720;
            MinimumSize = new Size(1000, 500);
            rows = new BindingList<NivelmanOutputRow>();

            FlowLayoutPanel panelTop = new FlowLayoutPanel();
            panelTop.Dock = DockStyle.Top;
            panelTop.Height = 52;
            panelTop.Padding = new Padding(8);
            panelTop.WrapContents = false;

            btnInput = CreateButton("Input (.GSI)", 110);
            btnOutput = CreateButton("Output (Excel)", 120);
            btnAddRow = CreateButton("Satır Ekle", 95);
            btnDeleteSelected = CreateButton("Satır Sil", 95);
            btnPasteClipboard = CreateButton("Excel Paste", 115);
            btnImportTrigChain = CreateButton("Trig. Zincir Al", 125);
            btnAdjustElevations = CreateButton("Kot Hatasını Dağıt", 145);
            btnDrawCivil = CreateButton("Civil 3D'ye Çiz", 135);
            btnClose = CreateButton("Kapat", 80);

            panelTop.Controls.Add(btnInput);
            panelTop.Controls.Add(btnOutput);
            panelTop.Controls.Add(btnAddRow);
            panelTop.Controls.Add(btnDeleteSelected);
            panelTop.Controls.Add(btnPasteClipboard);
            panelTop.Controls.Add(btnImportTrigChain);
            panelTop.Controls.Add(btnAdjustElevations);
            panelTop.Controls.Add(btnDrawCivil);
            panelTop.Controls.Add(btnClose);

            dgv = new DataGridView();
            dgv.Dock = DockStyle.Fill;
            dgv.AutoGenerateColumns = false;
            // AllowUserToAddRows keeps a new-row placeholder at index rows.Count, which is why
            // index checks throughout this class exclude that index.
            dgv.AllowUserToAddRows = true;
            dgv.AllowUserToDeleteRows = true;
            dgv.AllowUserToResizeRows = false;
            dgv.MultiSelect = true;
            dgv.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
            dgv.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            dgv.RowHeadersVisible = true;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Copying includes header text, so a block copied from this grid can carry the first
            // two header names, which LooksLikeHeaderRow drops again on paste.
            dgv.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
            // Column order is used by index elsewhere. Columns 0–1 are point names, 2–5 are the
            // measured height differences and distances that paste, parsing and change handling
            // accept, and 6–7 hold adjustment results.
            AddTextColumn("İlk Nokta", "FirstPoint", 18);
            AddTextColumn("İkinci Nokta", "SecondPoint", 18);
            AddNumericColumn("dH (gidiş)", "ForwardDeltaHeight", 16);
            AddNumericColumn("S (gidiş)", "ForwardDistance", 16);
            AddNumericColumn("dH (dönüş)", "ReturnDeltaHeight", 14);
            AddNumericColumn("S (dönüş)", "ReturnDistance", 14);
            AddNumericColumn("Dağıtılan Hata (m)", "DistributedCorrection", 15);
            AddNumericColumn("Dengeli Kot (m)", "BalancedEndElevation", 15);

            // Result columns are read-only so they change only through the adjustment and clearing
            // code, and the tint sets them apart from measured input.
            dgv.Columns["DistributedCorrection"].ReadOnly = true;
            dgv.Columns["DistributedCorrection"].DefaultCellStyle.BackColor = Color.Honeydew;
            dgv.Columns["BalancedEndElevation"].ReadOnly = true;
            dgv.Columns["BalancedEndElevation"].DefaultCellStyle.BackColor = Color.LightCyan;

            ContextMenuStrip gridMenu = new ContextMenuStrip();
            menuInsertAbove = new ToolStripMenuItem("Üstüne boş satır ekle");
            menuInsertBelow = new ToolStripMenuItem("Altına boş satır ekle");
            menuPasteClipboard = new ToolStripMenuItem("Excel'den buraya yapıştır");
            menuDeleteSelected = new ToolStripMenuItem("Seçili satırları sil");
            menuClearCorrections = new ToolStripMenuItem("Seçili satırlardaki dağıtımı temizle");
            gridMenu.Items.Add(menuInsertAbove);
            gridMenu.Items.Add(menuInsertBelow);
            gridMenu.Items.Add(menuPasteClipboard);
            gridMenu.Items.Add(new ToolStripSeparator());
            gridMenu.Items.Add(menuDeleteSelected);
            gridMenu.Items.Add(new ToolStripSeparator());
            gridMenu.Items.Add(menuClearCorrections);
            dgv.ContextMenuStrip = gridMenu;

            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Bottom;
            lblStatus.Height = 30;
            lblStatus.Padding = new Padding(8, 6, 8, 0);
            lblStatus.Text = "GSI, Excel veya kayıtlı trigonometrik nivelman zincirini içe aktarın.";

            // The fill-docked grid is added before the status label and the button bar, so those
            // two dock first and the grid takes the space that remains.
            Controls.Add(dgv);
            Controls.Add(lblStatus);
            Controls.Add(panelTop);

            // AutoGenerateColumns is off, so only the eight defined columns bind, each to a row
            // property through its DataPropertyName.
            dgv.DataSource = rows;
            btnInput.Click += BtnInput_Click;
            btnOutput.Click += BtnOutput_Click;
            btnAddRow.Click += BtnAddRow_Click;
            btnDeleteSelected.Click += BtnDeleteSelected_Click;
            btnPasteClipboard.Click += BtnPasteClipboard_Click;
            btnImportTrigChain.Click += BtnImportTrigChain_Click;
            btnAdjustElevations.Click += BtnAdjustElevations_Click;
            btnDrawCivil.Click += BtnDrawCivil_Click;
            btnClose.Click += delegate { Close(); };
            menuInsertAbove.Click += delegate { InsertBlankRow(false); };
            menuInsertBelow.Click += delegate { InsertBlankRow(true); };
            menuPasteClipboard.Click += BtnPasteClipboard_Click;
            menuDeleteSelected.Click += BtnDeleteSelected_Click;
            menuClearCorrections.Click += MenuClearCorrections_Click;
            dgv.KeyDown += Dgv_KeyDown;
            dgv.CellMouseDown += Dgv_CellMouseDown;
            dgv.CellParsing += Dgv_CellParsing;
            dgv.CellValueChanged += Dgv_CellValueChanged;
            dgv.DataError += Dgv_DataError;
        }

        private static Button CreateButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 31,
                Margin = new Padding(3)
            };
        }

        /// <summary>
        /// The property name doubles as the column name, which the dgv.Columns["..."] lookups rely
        /// on. Sorting is off so the grid order stays the list order that routes and paste indexes
        /// depend on.
        /// </summary>
        private void AddTextColumn(string headerText, string propertyName, float fillWeight)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.HeaderText = headerText;
            column.DataPropertyName = propertyName;
            column.Name = propertyName;
            column.FillWeight = fillWeight;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            dgv.Columns.Add(column);
        }

        private void AddNumericColumn(string headerText, string propertyName, float fillWeight)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.HeaderText = headerText;
            column.DataPropertyName = propertyName;
            column.Name = propertyName;
            column.FillWeight = fillWeight;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Numbers show with four decimals, and a null value shows as an empty cell rather than
            // zero.
            column.DefaultCellStyle.Format = "F4";
            column.DefaultCellStyle.NullValue = string.Empty;
            column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgv.Columns.Add(column);
        }

        private void BtnAddRow_Click(object sender, EventArgs e)
        {
            InsertBlankRow(true);
        }

        private void BtnPasteClipboard_Click(object sender, EventArgs e)
        {
            PasteClipboardData();
        }

        /// <summary>
        /// The insert position comes from the selection first, then the current cell, then the end
        /// of the list. With rows 2 and 5 selected, inserting below gives index 6 and inserting
        /// above gives index 2.
        /// </summary>
        private void InsertBlankRow(bool insertAfterCurrent)
        {
            // A pending edit is committed first so the typed value lands on the right object
            // before indexes shift.
            CommitGridEdits();
            int insertIndex = rows == null ? 0 : rows.Count;
            List<int> selected = GetSelectedRowIndexes();
            if (selected.Count > 0)
            {
                insertIndex = insertAfterCurrent ? selected.Max() + 1 : selected.Min();
            }
            else if (dgv.CurrentCell != null && dgv.CurrentCell.RowIndex >= 0 && dgv.CurrentCell.RowIndex < rows.Count)
            {
                insertIndex = dgv.CurrentCell.RowIndex + (insertAfterCurrent ? 1 : 0);
            }

            // Keeps the index within 0..rows.Count, where Count means append.
            insertIndex = Math.Max(0, Math.Min(insertIndex, rows.Count));
            // A new leg changes the route, so existing corrections are cleared before the row goes
            // in.
            InvalidateAllAdjustmentsSilently();
            NivelmanOutputRow row = new NivelmanOutputRow();
            rows.Insert(insertIndex, row);
            SelectAndEditRow(insertIndex);
            lblStatus.Text = (insertIndex + 1).ToString(CultureInfo.InvariantCulture) + ". sıraya boş satır eklendi. Hücrelere elle yazabilir veya Excel'den yapıştırabilirsiniz.";
        }

        /// <summary>
        /// Makes the row current and opens its first cell for typing; BeginEdit(true) selects the
        /// cell's existing text. An out-of-range index does nothing.
        /// </summary>
        private void SelectAndEditRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= dgv.Rows.Count) return;
            dgv.ClearSelection();
            dgv.CurrentCell = dgv.Rows[rowIndex].Cells[0];
            dgv.Rows[rowIndex].Selected = true;
            dgv.BeginEdit(true);
        }

        /// <summary>
        /// Writes a tab- or semicolon-separated block into the grid from the current cell onward,
        /// overwriting existing rows and appending new ones as needed; only columns 0–5 are
        /// written. Unreadable numeric cells are skipped and reported, and at most 12 are listed in
        /// the message box.
        /// </summary>
        private void PasteClipboardData()
        {
            CommitGridEdits();
            if (!Clipboard.ContainsText())
            {
                MessageBox.Show(this, "Clipboard'da yapıştırılabilecek metin bulunmuyor.", "Excel Paste", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string text = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(text)) return;
            List<string[]> clipboardRows = ParseClipboardRows(text);
            if (clipboardRows.Count == 0)
            {
                MessageBox.Show(this, "Clipboard'da geçerli satır bulunamadı.", "Excel Paste", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Without a current cell, the paste appends after the last row starting at column 0.
            int targetRow = rows.Count;
            int anchorColumn = 0;
            if (dgv.CurrentCell != null)
            {
                // A current cell on the new-row placeholder gives rows.Count, so pasting there
                // appends. A current cell in a result column (6 or 7) anchors at column 0 instead.
                targetRow = Math.Min(dgv.CurrentCell.RowIndex, rows.Count);
                anchorColumn = dgv.CurrentCell.ColumnIndex >= 0 && dgv.CurrentCell.ColumnIndex <= 5 ? dgv.CurrentCell.ColumnIndex : 0;
            }

            if (LooksLikeHeaderRow(clipboardRows[0])) clipboardRows.RemoveAt(0);
            if (clipboardRows.Count == 0) return;

            InvalidateAllAdjustmentsSilently();
            // Suppression covers grid change events raised while rows are added or filled;
            // corrections were already cleared just above.
            _suppressInputChangeHandling = true;
            int changedCells = 0;
            List<string> warnings = new List<string>();
            try
            {
                for (int r = 0; r < clipboardRows.Count; r++)
                {
                    int rowIndex = targetRow + r;
                    while (rowIndex >= rows.Count) rows.Add(new NivelmanOutputRow());
                    NivelmanOutputRow targetObject = rows[rowIndex];
                    string[] cells = clipboardRows[r];
                    for (int c = 0; c < cells.Length; c++)
                    {
                        // Example: with the anchor at column 4, a three-cell row writes columns 4
                        // and 5 and drops the third cell.
                        int columnIndex = anchorColumn + c;
                        if (columnIndex >= 6) break;
                        string parseError;
                        // Each successful write is counted. A failed parse with a message becomes
                        // a warning that names the clipboard row and grid column, both counted
                        // from 1.
                        if (TryAssignClipboardValue(targetObject, columnIndex, cells[c], out parseError)) changedCells++;
                        else if (!string.IsNullOrWhiteSpace(parseError)) warnings.Add("Satır " + (r + 1).ToString(CultureInfo.InvariantCulture) + ", kolon " + (columnIndex + 1).ToString(CultureInfo.InvariantCulture) + ": " + parseError);
                    }
                }
            }
            finally { _suppressInputChangeHandling = false; }

            // Row objects were changed directly, so ResetBindings makes the grid re-read every
            // row.
            rows.ResetBindings();
            dgv.Refresh();
            // Selects the pasted block and returns the current cell to the anchor; for example, a
            // target of 3 with 4 clipboard rows selects rows 3–6.
            int lastRow = Math.Min(rows.Count - 1, targetRow + clipboardRows.Count - 1);
            if (lastRow >= 0 && lastRow < dgv.Rows.Count)
            {
                dgv.ClearSelection();
                for (int i = targetRow; i <= lastRow && i < dgv.Rows.Count; i++) dgv.Rows[i].Selected = true;
                dgv.CurrentCell = dgv.Rows[targetRow].Cells[Math.Min(anchorColumn, 5)];
            }

            lblStatus.Text = clipboardRows.Count.ToString(CultureInfo.InvariantCulture) + " satır / " + changedCells.ToString(CultureInfo.InvariantCulture) + " hücre Excel'den yapıştırıldı." + (warnings.Count > 0 ? " " + warnings.Count.ToString(CultureInfo.InvariantCulture) + " hücre okunamadı." : string.Empty);
            if (warnings.Count > 0)
            {
                MessageBox.Show(this, string.Join(Environment.NewLine, warnings.Take(12).ToArray()) + (warnings.Count > 12 ? Environment.NewLine + "..." : string.Empty), "Excel Paste uyarıları", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Carriage returns are dropped and the text is split on newlines. The blank last line left
        /// by a trailing newline is skipped, so "A\tB\r\nC\tD\r\n" yields two rows. A line with no
        /// tab but with ';' is split on semicolons instead, and blank lines elsewhere stay as one
        /// empty cell.
        /// </summary>
        private static List<string[]> ParseClipboardRows(string text)
        {
            List<string[]> result = new List<string[]>();
            string[] lines = text.Replace("\r", string.Empty).Split(new char[] { '\n' }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                if (i == lines.Length - 1 && string.IsNullOrWhiteSpace(lines[i])) continue;
                string[] cells = lines[i].Split(new char[] { '\t' });
                if (cells.Length == 1 && lines[i].IndexOf(';') >= 0) cells = lines[i].Split(new char[] { ';' });
                result.Add(cells);
            }
            return result;
        }

        /// <summary>
        /// A row counts as a header only when its first two cells contain the grid's first two
        /// header names after normalising. A row with fewer than two cells is never a header.
        /// </summary>
        private static bool LooksLikeHeaderRow(string[] cells)
        {
            if (cells == null || cells.Length < 2) return false;
            string a = NormalizeHeader(cells[0]);
            string b = NormalizeHeader(cells[1]);
            return a.Contains("ilk nokta") && b.Contains("ikinci nokta");
        }

        private static string NormalizeHeader(string value)
        {
            // 'İ' and 'ı' are mapped to plain forms before invariant lowercasing, so "İlk Nokta",
            // "ILK NOKTA" and "ilk nokta" all become "ilk nokta".
            return (value ?? string.Empty).Trim().Replace('İ', 'I').Replace('ı', 'i').ToLowerInvariant();
        }

        /// <summary>
        /// Columns 0 and 1 take trimmed text and never fail. Columns 2–5 parse through
        /// TryParseNullableDouble, where empty text stores null. Any other column returns false
        /// with an empty error, so it is neither counted nor reported.
        /// </summary>
        private static bool TryAssignClipboardValue(NivelmanOutputRow row, int columnIndex, string text, out string error)
        {
            error = string.Empty;
            if (row == null) { error = "Hedef satır oluşturulamadı."; return false; }
            if (columnIndex == 0) { row.FirstPoint = (text ?? string.Empty).Trim(); return true; }
            if (columnIndex == 1) { row.SecondPoint = (text ?? string.Empty).Trim(); return true; }

            double? value;
            if (!TryParseNullableDouble(text, out value)) { error = "Sayısal değer okunamadı: " + text; return false; }
            switch (columnIndex)
            {
                case 2: row.ForwardDeltaHeight = value; return true;
                case 3: row.ForwardDistance = value; return true;
                case 4: row.ReturnDeltaHeight = value; return true;
                case 5: row.ReturnDistance = value; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Empty or whitespace text succeeds with null, which clears the value. Otherwise the
        /// current culture is tried, then the invariant one. NumberStyles.Float allows no thousands
        /// separator, so under a '.' culture "12,5" fails both attempts and is retried below as
        /// "12.5", giving 12.5.
        /// </summary>
        private static bool TryParseNullableDouble(string text, out double? value)
        {
            value = null;
            string clean = (text ?? string.Empty).Trim();
            if (clean.Length == 0) return true;

            double parsed;
            if (double.TryParse(clean, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed) ||
                double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                value = parsed;
                return true;
            }

            // The alternate spelling swaps the separator: commas become dots when the text has no
            // dot, otherwise dots become commas. Both cultures are tried again before the method
            // gives up.
            string alt = clean.IndexOf(',') >= 0 && clean.IndexOf('.') < 0 ? clean.Replace(',', '.') : clean.Replace('.', ',');
            if (double.TryParse(alt, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed) ||
                double.TryParse(alt, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                value = parsed;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only numeric columns 2–5 are handled. ParsingApplied makes the grid store the nullable
        /// result directly, so blank text becomes null. Text that does not parse is left to the
        /// grid's own conversion, and a failure there reaches Dgv_DataError.
        /// </summary>
        private void Dgv_CellParsing(object sender, DataGridViewCellParsingEventArgs e)
        {
            if (e.ColumnIndex < 2 || e.ColumnIndex > 5) return;
            double? parsed;
            if (!TryParseNullableDouble(Convert.ToString(e.Value), out parsed)) return;
            e.Value = parsed;
            e.ParsingApplied = true;
        }

        /// <summary>
        /// Any user change to an input column clears all corrections. The rebind is posted with
        /// BeginInvoke so it runs after the grid finishes committing the current cell rather than
        /// during it.
        /// </summary>
        private void Dgv_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_suppressInputChangeHandling || e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex > 5) return;
            if (InvalidateAllAdjustmentsSilently())
            {
                BeginInvoke(new MethodInvoker(rows.ResetBindings));
                lblStatus.Text = "Nivelman verisi değişti. Önceki kot hata dağıtımı temizlendi; yeniden hesaplayın.";
            }
        }

        /// <summary>
        /// Stops the grid from throwing on an unconvertible value and reports it in the status line
        /// instead.
        /// </summary>
        private void Dgv_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
            lblStatus.Text = "Hücre değeri okunamadı. Sayısal alanlarda geçerli bir sayı girin.";
        }

        /// <summary>
        /// Returns true only when some row held a correction or balanced value, in which case
        /// ClearCorrections was called on the whole list. It shows nothing itself, leaving status
        /// text and rebinding to the caller.
        /// </summary>
        private bool InvalidateAllAdjustmentsSilently()
        {
            if (rows == null) return false;
            bool hasCorrection = rows.Any(x => x != null && (x.DistributedCorrection.HasValue || x.BalancedDeltaHeight.HasValue || x.BalancedEndElevation.HasValue));
            if (hasCorrection) NivelmanAdjustmentService.ClearCorrections(rows);
            return hasCorrection;
        }

        /// <summary>
        /// Combines fully selected rows with the rows of selected cells, sorted ascending with
        /// duplicates collapsed, and leaves out the new-row placeholder. Because a single selected
        /// cell counts, commands built on this act on the current cell's row even without a
        /// row-header selection.
        /// </summary>
        private List<int> GetSelectedRowIndexes()
        {
            HashSet<int> set = new HashSet<int>();
            foreach (DataGridViewRow row in dgv.SelectedRows)
            {
                if (!row.IsNewRow && row.Index >= 0 && row.Index < rows.Count)
                {
                    set.Add(row.Index);
                }
            }

            foreach (DataGridViewCell cell in dgv.SelectedCells)
            {
                if (cell.RowIndex >= 0 && cell.RowIndex < rows.Count)
                {
                    set.Add(cell.RowIndex);
                }
            }

            List<int> indexes = set.OrderBy(x => x).ToList();
            return indexes;
        }

        /// <summary>
        /// NivelmanGidiDonusBuilder.Build turns the chosen file into output rows plus setup,
        /// segment and warning lists, and the grid is rebound to a new list of those rows,
        /// replacing everything. An exception from Build shows as an error and leaves the table and
        /// loadedFilePath as they were.
        /// </summary>
        private void BtnInput_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Leica nivelman GSI dosyasını seçin";
                dlg.Filter = "Leica GSI dosyası (*.gsi)|*.gsi|Metin dosyası (*.txt)|*.txt|Tüm dosyalar (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    NivelmanBuildResult result = NivelmanGidiDonusBuilder.Build(dlg.FileName);
                    loadedFilePath = dlg.FileName;
                    _suppressInputChangeHandling = true;
                    try
                    {
                        rows = new BindingList<NivelmanOutputRow>(result.Rows.ToList());
                        dgv.DataSource = rows;
                    }
                    finally { _suppressInputChangeHandling = false; }
                    lblStatus.Text = Path.GetFileName(dlg.FileName) + " | " + result.Setups.Count.ToString(CultureInfo.InvariantCulture) + " kurulum | " + result.Segments.Count.ToString(CultureInfo.InvariantCulture) + " sabit nokta aralığı | " + result.Rows.Count.ToString(CultureInfo.InvariantCulture) + " çıktı satırı" + BuildDirectionStatusText(result.Rows) + (result.Warnings.Count > 0 ? " | " + result.Warnings.Count.ToString(CultureInfo.InvariantCulture) + " uyarı" : string.Empty);
                    if (result.Warnings.Count > 0)
                    {
                        MessageBox.Show(this, string.Join(Environment.NewLine, result.Warnings.Take(12).ToArray()) + (result.Warnings.Count > 12 ? Environment.NewLine + "..." : string.Empty), "GSI okuma uyarıları", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "GSI okuma hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }


        /// <summary>
        /// Counts forward legs (forward dH plus both point names) and return legs (return dH). If
        /// there are no return legs and the first forward leg starts where the last one ends, the
        /// text marks a closed one-way loop; for example, A→B, B→C, C→A gives "kapalı tek yön (A →
        /// A)".
        /// </summary>
        private static string BuildDirectionStatusText(IList<NivelmanOutputRow> outputRows)
        {
            if (outputRows == null || outputRows.Count == 0) return string.Empty;
            List<NivelmanOutputRow> forwardRows = outputRows.Where(r =>
                r != null && r.ForwardDeltaHeight.HasValue && !string.IsNullOrWhiteSpace(r.FirstPoint) && !string.IsNullOrWhiteSpace(r.SecondPoint)).ToList();
            int forwardCount = forwardRows.Count;
            int returnCount = outputRows.Count(r => r != null && r.ReturnDeltaHeight.HasValue);
            string status = " | " + forwardCount.ToString(CultureInfo.InvariantCulture) + " gidiş | " + returnCount.ToString(CultureInfo.InvariantCulture) + " dönüş";

            if (returnCount == 0 && forwardRows.Count > 0)
            {
                NivelmanOutputRow first = forwardRows[0];
                NivelmanOutputRow last = forwardRows[forwardRows.Count - 1];
                bool closedMonoFace = string.Equals((first.FirstPoint ?? string.Empty).Trim(), (last.SecondPoint ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
                if (closedMonoFace)
                {
                    status += " | kapalı tek yön (" + first.FirstPoint.Trim() + " → " + last.SecondPoint.Trim() + "); dönüş ölçüsü bulunamadı";
                }
                else
                {
                    status += " | dönüş ölçüsü bulunamadı";
                }
            }

            return status;
        }

        /// <summary>
        /// Writes a snapshot of the current rows. The default name follows the loaded GSI file, so
        /// "Hat1.gsi" proposes "Hat1_Gidis_Donus.xml".
        /// </summary>
        private void BtnOutput_Click(object sender, EventArgs e)
        {
            CommitGridEdits();
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show(this, "Excel'e aktarılacak satır bulunmuyor.", "Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Nivelman Excel çıktısını kaydet";
                dlg.Filter = "Excel XML Çalışma Kitabı (*.xml)|*.xml";
                dlg.DefaultExt = "xml";
                dlg.AddExtension = true;
                dlg.FileName = CreateDefaultOutputFileName();
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    SimpleNivelmanExcelWriter.Write(dlg.FileName, rows.ToList());
                    lblStatus.Text = rows.Count.ToString(CultureInfo.InvariantCulture) + " satır Excel'e aktarıldı: " + Path.GetFileName(dlg.FileName);
                    MessageBox.Show(this, "Excel dosyası oluşturuldu.", "Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Excel oluşturma hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }


        /// <summary>
        /// Reads the rasat database, lets the user pick a chain and options, and converts it
        /// through NivelmanTrigImportService. The rows then either replace the table or go in after
        /// the selection. A failed load, a cancelled dialog or an unsuccessful import leaves the
        /// table untouched.
        /// </summary>
        private void BtnImportTrigChain_Click(object sender, EventArgs e)
        {
            CommitGridEdits();
            RasatDatabase database;
            string errorMessage;
            if (!TryLoadRasatDatabase(out database, out errorMessage))
            {
                MessageBox.Show(this, errorMessage, "Rasat veritabanı okunamadı", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using (NivelmanTrigImportDialog dialog = new NivelmanTrigImportDialog(database))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                NivelmanTrigImportResult result = NivelmanTrigImportService.Import(database, dialog.Options);
                if (!result.Success)
                {
                    MessageBox.Show(this, result.Message, "Trigonometrik nivelman aktarımı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Runs on the existing rows before the imported ones are merged, since the route
                // changes.
                InvalidateAllAdjustmentsSilently();
                int insertIndex = dialog.Options.ReplaceExistingRows ? 0 : GetTrigImportInsertIndex();
                _suppressInputChangeHandling = true;
                try
                {
                    // The new list is built and rebound, as the GSI load does; the chain keeps its order.
                    List<NivelmanOutputRow> list = dialog.Options.ReplaceExistingRows ? new List<NivelmanOutputRow>() : rows.ToList();
                    list.InsertRange(insertIndex, result.Rows);
                    rows = new BindingList<NivelmanOutputRow>(list);
                    dgv.DataSource = rows;
                }
                finally { _suppressInputChangeHandling = false; }

                // The reset and refresh make the grid re-read the merged list before the imported
                // block is selected.
                rows.ResetBindings();
                dgv.Refresh();
                SelectImportedRows(insertIndex, result.Rows.Count);
                // The table no longer comes from one GSI file, so the output falls back to the
                // generic file name.
                loadedFilePath = string.Empty;
                lblStatus.Text = result.ChainName + " | " + result.LegCount.ToString(CultureInfo.InvariantCulture) + " trigonometrik nivelman bağı aktarıldı" + (result.Warnings.Count > 0 ? " | " + result.Warnings.Count.ToString(CultureInfo.InvariantCulture) + " uyarı" : string.Empty) + ". Kot Hatasını Dağıt düğmesiyle dengeleme yapabilirsiniz.";

                string message = result.Message;
                if (result.Warnings.Count > 0)
                {
                    message += Environment.NewLine + Environment.NewLine + "Uyarılar:" + Environment.NewLine + string.Join(Environment.NewLine, result.Warnings.Take(12).ToArray());
                    if (result.Warnings.Count > 12) message += Environment.NewLine + "...";
                }
                MessageBox.Show(this, message, "Trigonometrik nivelman zinciri aktarıldı", MessageBoxButtons.OK, result.Warnings.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// With rows 1 and 3 selected the result is 4; with no selection, a current cell on row 2
        /// gives 3; otherwise the result is the end of the list.
        /// </summary>
        private int GetTrigImportInsertIndex()
        {
            List<int> selected = GetSelectedRowIndexes();
            if (selected.Count > 0) return Math.Min(selected.Max() + 1, rows.Count);
            if (dgv.CurrentCell != null && dgv.CurrentCell.RowIndex >= 0 && dgv.CurrentCell.RowIndex < rows.Count) return dgv.CurrentCell.RowIndex + 1;
            return rows.Count;
        }

        /// <summary>
        /// Selects the imported block and moves the current cell to its first row. Indexes outside
        /// the grid and the new-row placeholder are skipped, so a count of zero only clears the
        /// selection.
        /// </summary>
        private void SelectImportedRows(int startIndex, int count)
        {
            dgv.ClearSelection();
            if (count <= 0) return;
            int first = -1;
            for (int i = 0; i < count; i++)
            {
                int index = startIndex + i;
                if (index < 0 || index >= dgv.Rows.Count) continue;
                if (dgv.Rows[index].IsNewRow) continue;
                dgv.Rows[index].Selected = true;
                if (first < 0) first = index;
            }
            if (first >= 0) dgv.CurrentCell = dgv.Rows[first].Cells[0];
        }

        /// <summary>
        /// Needs at least one row and at least one stored control point. The dialog gets a snapshot
        /// of all rows, the selected rows in grid order and the points; it returns the route rows,
        /// direction, start and end points, and distribution method.
        /// </summary>
        private void BtnAdjustElevations_Click(object sender, EventArgs e)
        {
            CommitGridEdits();
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show(this, "Dengelenecek nivelman satırı bulunmuyor.", "Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<NivelmanKnownPoint> knownPoints;
            string loadError;
            if (!TryLoadKnownControlPoints(out knownPoints, out loadError))
            {
                MessageBox.Show(this, loadError, "Sabit noktalar okunamadı", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (knownPoints.Count == 0)
            {
                MessageBox.Show(this,
                    "Aktif ve kotu kayıtlı sabit nokta bulunamadı." + Environment.NewLine + Environment.NewLine +
                    "Önce Rasat Yönetimi > Sabit-Yaklaşık Koordinatlar bölümünden başlangıç ve bitiş sabit noktalarını kaydedin.",
                    "Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<NivelmanOutputRow> gridOrderedSelectedRows = GetSelectedRowsInGridOrder();
            using (NivelmanAdjustmentDialog dialog = new NivelmanAdjustmentDialog(rows.ToList(), gridOrderedSelectedRows, knownPoints))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                IList<NivelmanOutputRow> routeRows = dialog.RouteRows;

                // The dialog can instead request clearing the route's corrections, which skips the
                // calculation entirely.
                if (dialog.ClearCorrectionsRequested)
                {
                    NivelmanAdjustmentService.ClearCorrections(routeRows);
                    rows.ResetBindings();
                    dgv.Refresh();
                    lblStatus.Text = routeRows.Count.ToString(CultureInfo.InvariantCulture) + " satırdaki kot hata dağıtımı temizlendi.";
                    return;
                }

                NivelmanAdjustmentResult result = NivelmanAdjustmentService.Apply(
                    routeRows,
                    dialog.ReverseRoute,
                    dialog.StartPoint.Elevation,
                    dialog.EndPoint.Elevation,
                    dialog.DistributionMethod);
                if (!result.Success)
                {
                    MessageBox.Show(this, result.Message, "Nivelman hata dağıtımı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The row objects handed to the service are shared with the grid list, so a reset
                // makes the grid show what they now hold.
                rows.ResetBindings();
                dgv.Refresh();
                // The closure error always shows a sign and four decimals in the current culture:
                // 0.0123 gives "+0.0123", or "+0,0123" with a comma decimal, and zero shows as
                // "0.0000".
                lblStatus.Text = result.StartPoint + " → " + result.EndPoint + " | Kapanma hatası: " + result.ClosureError.ToString("+0.0000;-0.0000;0.0000", CultureInfo.CurrentCulture) + " m | " + result.LegCount.ToString() + " bağa dağıtıldı.";
                MessageBox.Show(this, result.Message, "Nivelman dengelendi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// A null load yields an empty database. Any exception becomes the error text and a false
        /// result, with database left null.
        /// </summary>
        private bool TryLoadRasatDatabase(out RasatDatabase database, out string errorMessage)
        {
            database = null;
            errorMessage = string.Empty;
            try
            {
                HybridRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
                database = repository.Load() ?? new RasatDatabase();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Keeps active, named points that are not approximate, one per trimmed name ignoring case;
        /// of two "BM1" entries, the one with the later UpdatedAt, then CreatedAt, wins. The result
        /// is sorted by name and carries Z as the elevation. A database with no control-point list
        /// gives an empty list and true.
        /// </summary>
        private bool TryLoadKnownControlPoints(out List<NivelmanKnownPoint> knownPoints, out string errorMessage)
        {
            knownPoints = new List<NivelmanKnownPoint>();
            errorMessage = string.Empty;
            RasatDatabase database;
            if (!TryLoadRasatDatabase(out database, out errorMessage)) return false;
            if (database.ControlPoints == null) return true;

            knownPoints = database.ControlPoints
                .Where(x => x != null && x.IsActive && x.PointKind != RasatCoordinatePointKind.Approximate && !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => x.UpdatedAt).ThenByDescending(x => x.CreatedAt).First())
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => new NivelmanKnownPoint { Name = x.Name.Trim(), Elevation = x.Z })
                .ToList();
            return true;
        }

        /// <summary>
        /// Maps the sorted selected indexes to row objects, so the list follows grid order and
        /// holds each row once.
        /// </summary>
        private List<NivelmanOutputRow> GetSelectedRowsInGridOrder()
        {
            return GetSelectedRowIndexes()
                .Where(x => x >= 0 && x < rows.Count)
                .Select(x => rows[x])
                .Where(x => x != null)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Clears corrections only on the selected rows and leaves the rest in place, unlike input
        /// edits, which clear every row.
        /// </summary>
        private void MenuClearCorrections_Click(object sender, EventArgs e)
        {
            CommitGridEdits();
            List<NivelmanOutputRow> selectedRows = GetSelectedRowsInGridOrder();
            if (selectedRows.Count == 0) return;
            NivelmanAdjustmentService.ClearCorrections(selectedRows);
            rows.ResetBindings();
            dgv.Refresh();
            lblStatus.Text = selectedRows.Count.ToString(CultureInfo.InvariantCulture) + " seçili satırdaki dağıtım temizlendi.";
        }

        /// <summary>
        /// The form hides while NivelmanCivilTableDrawer.Draw runs and reappears in the finally
        /// block unless it was disposed meanwhile. The error box has no owner because the form is
        /// hidden, and it appears only when Draw returns false with a message.
        /// </summary>
        private void BtnDrawCivil_Click(object sender, EventArgs e)
        {
            CommitGridEdits();
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show(this, "Çizime aktarılacak satır bulunmuyor.", "Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string errorMessage = null;
            try
            {
                this.Hide();
                if (!NivelmanCivilTableDrawer.Draw(rows.ToList(), out errorMessage) && !string.IsNullOrWhiteSpace(errorMessage))
                {
                    MessageBox.Show(errorMessage, "Civil 3D tablo oluşturma hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                if (!this.IsDisposed)
                {
                    this.Show();
                    this.Activate();
                }
            }
        }

        private void BtnDeleteSelected_Click(object sender, EventArgs e)
        {
            DeleteSelectedRows();
        }

        /// <summary>
        /// Ctrl+V is taken from the grid's own handling and routed through PasteClipboardData.
        /// Delete removes whole rows, after confirmation, whenever any row or cell is selected.
        /// </summary>
        private void Dgv_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.V)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                PasteClipboardData();
                return;
            }
            if (e.KeyCode == Keys.Delete && GetSelectedRowIndexes().Count > 0)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                DeleteSelectedRows();
            }
        }

        /// <summary>
        /// Right-clicking an unselected row makes it the only selection, while right-clicking
        /// inside an existing selection keeps it, so the context menu acts on what was clicked.
        /// </summary>
        private void Dgv_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            if (!dgv.Rows[e.RowIndex].Selected)
            {
                dgv.ClearSelection();
                dgv.Rows[e.RowIndex].Selected = true;
            }
            if (e.ColumnIndex >= 0) dgv.CurrentCell = dgv.Rows[e.RowIndex].Cells[e.ColumnIndex];
        }

        /// <summary>
        /// Rows are removed by object reference rather than by index, so earlier removals do not
        /// shift later targets. The confirmation defaults to No.
        /// </summary>
        private void DeleteSelectedRows()
        {
            CommitGridEdits();
            List<NivelmanOutputRow> selectedRows = GetSelectedRowsInGridOrder();
            if (selectedRows.Count == 0) return;
            DialogResult result = MessageBox.Show(this, selectedRows.Count.ToString(CultureInfo.InvariantCulture) + " satır silinecek. Devam edilsin mi?", "Satır silme", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (result != DialogResult.Yes) return;

            InvalidateAllAdjustmentsSilently();
            for (int i = 0; i < selectedRows.Count; i++)
            {
                rows.Remove(selectedRows[i]);
            }
            lblStatus.Text = selectedRows.Count.ToString(CultureInfo.InvariantCulture) + " satır silindi. Kalan satır: " + rows.Count.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// EndEdit moves the editor's text into the cell, and EndCurrentEdit pushes it into the
        /// bound row object. Commands call this first so they read the value the user just typed.
        /// </summary>
        private void CommitGridEdits()
        {
            dgv.EndEdit();
            CurrencyManager manager = BindingContext[dgv.DataSource] as CurrencyManager;
            if (manager != null) manager.EndCurrentEdit();
        }

        private string CreateDefaultOutputFileName()
        {
            if (string.IsNullOrWhiteSpace(loadedFilePath)) return "Nivelman_Gidis_Donus.xml";
            return Path.GetFileNameWithoutExtension(loadedFilePath) + "_Gidis_Donus.xml";
        }
    }
}
