/*
 * Shows a baseline preview as an editable grid and confirms it with OK only after validation. Each
 * row is one BaselinePreviewItem: nine fixed columns, then three delta columns (X, Y, Z) per
 * session. Buttons, the context menu and checkbox edits change the preview items in place. Most
 * actions then call BindGrid, which rebuilds every row and column from the changed items, so the
 * grid reflects the model and not earlier cell edits. Commit checks the included targets and sets
 * DialogResult.OK, after which the caller can read Reason and the changed preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    /// <summary>Previews the zero calculation of each target and lets the user exclude measurements per cell before confirming.</summary>
    internal sealed class MonitoringBaselineDialog : Form
    {
        /// <summary>
        /// Tag stored on every session column so handlers can tell which session and axis a cell
        /// belongs to; the fixed columns carry no tag, and the handlers use that to skip them.
        /// </summary>
        private sealed class MatrixPreviewColumn
        {
            internal string SessionId { get; set; }
            internal string Axis { get; set; }
            internal string BaseLabel { get; set; }
            internal string OriginalFileName { get; set; }
        }

        /// <summary>
        /// DataGridView keeps DoubleBuffered protected, so this subclass switches it on to reduce
        /// redraw flicker when there are many session columns.
        /// </summary>
        private sealed class BufferedGrid : DataGridView
        {
            internal BufferedGrid() { DoubleBuffered = true; }
        }

        private readonly BaselinePreview baseline;
        private readonly TimeZoneInfo displayTimeZone;
        private readonly TextBox description = new TextBox { Dock = DockStyle.Fill };
        private readonly Label summary = new Label { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 0), BackColor = System.Drawing.Color.FromArgb(232, 240, 246) };
        private readonly BufferedGrid grid = new BufferedGrid
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToOrderColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            BackgroundColor = System.Drawing.Color.White,
            RowHeadersVisible = false,
            MultiSelect = true,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,
            ColumnHeadersHeight = 58,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
        };
        /// <summary>
        /// Session ids toggled by clicking date headers, compared case-insensitively; it lasts
        /// across rebuilds and is cleared only after a session exclusion or a restore.
        /// </summary>
        private readonly HashSet<string> selectedSessionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True while BindGrid fills cells, so CellValueChanged events raised by that filling are
        /// not treated as user edits.
        /// </summary>
        private bool binding;

        internal MonitoringBaselineDialog(BaselinePreview preview, TimeZoneInfo projectTimeZone)
        {
            // A null time zone falls back to UTC, so every date label and the effective time are
            // then shown in UTC.
            baseline = preview ?? throw new ArgumentNullException("preview"); displayTimeZone = projectTimeZone ?? TimeZoneInfo.Utc;
            Text = "Toplu sıfır okuması önizlemesi"; Width = 1480; Height = 860; MinimumSize = new System.Drawing.Size(920, 560);
            StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.Dpi; Font = new System.Drawing.Font("Segoe UI", 9F);

            Button includeSelectedMeasurements = ActionButton("Seçili ölçümleri çıkar");
            Button excludeSelectedSessions = ActionButton("Seçili tarihleri tüm noktalardan çıkar");
            Button restore = ActionButton("Tümünü geri al");
            Button includeAll = ActionButton("Tüm hedefleri dahil et");
            Button excludeAll = ActionButton("Tüm hedefleri çıkar");
            Button approveSingles = ActionButton("Tek oturumları topluca onayla");
            Button revokeSingles = ActionButton("Tek oturum onaylarını kaldır");
            includeAll.Click += delegate { SetAllTargetsIncluded(true); };
            excludeAll.Click += delegate { SetAllTargetsIncluded(false); };
            approveSingles.Click += delegate { SetSingleApprovals(true); };
            revokeSingles.Click += delegate { SetSingleApprovals(false); };
            includeSelectedMeasurements.Click += delegate { ExcludeSelectedMeasurements(); };
            excludeSelectedSessions.Click += delegate { ExcludeSelectedSessions(); };
            restore.Click += delegate { RestoreAll(); };

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(6, 5, 6, 3), WrapContents = true, AutoScroll = true };
            actions.Controls.Add(includeSelectedMeasurements); actions.Controls.Add(excludeSelectedSessions); actions.Controls.Add(restore); actions.Controls.Add(includeAll);
            actions.Controls.Add(excludeAll); actions.Controls.Add(approveSingles); actions.Controls.Add(revokeSingles);
            actions.Controls.Add(new Label { Text = "Tarih başlığına tıklayarak üç eksenli kolon grubunu seçin. Bir X/Y/Z hücresini çıkarmak aynı hedefin o tarihteki 3B ölçümünü birlikte çıkarır.", AutoSize = true, Padding = new Padding(10, 7, 0, 0), ForeColor = System.Drawing.Color.DarkSlateBlue });

            Button no = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Width = 105, Height = 30 };
            Button yes = new Button { Text = "Sıfırı kaydet", Width = 125, Height = 30 };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            buttons.Controls.Add(no); buttons.Controls.Add(yes);

            TableLayoutPanel bottom = new TableLayoutPanel { ColumnCount = 2, RowCount = 2 };
            MonitoringUiSizing.ConfigurePersistentFooter(bottom);
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175F));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize)); bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bottom.Controls.Add(new Label { Text = "Açıklama (isteğe bağlı)", AutoSize = true, Padding = new Padding(0, 7, 0, 0) }, 0, 0);
            bottom.Controls.Add(description, 1, 0); bottom.Controls.Add(buttons, 1, 1);

            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(summary, 0, 0); root.Controls.Add(actions, 0, 1); root.Controls.Add(grid, 0, 2); root.Controls.Add(bottom, 0, 3);
            Controls.Add(root); CancelButton = no;
            yes.Click += Commit;
            // A checkbox change stays "dirty" until the cell loses focus; committing it at once
            // makes CellValueChanged, and so ChoiceChanged, fire on the click itself.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += ChoiceChanged;
            grid.ColumnHeaderMouseClick += HeaderClicked;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Seçili ölçümleri çıkar", null, delegate { ExcludeSelectedMeasurements(); });
            grid.ContextMenuStrip = menu;
            // Sizing runs on Shown, not in the constructor, because it needs the Owner, which is
            // only known once the dialog is displayed.
            Shown += delegate { MonitoringUiSizing.FitDataForm(this, Owner); };
            // The first bind happens only after all event handlers are attached; the binding flag
            // keeps ChoiceChanged quiet while the cells fill.
            BindGrid();
        }

        /// <summary>
        /// Trimmed free-text description; an empty string when nothing was typed.
        /// </summary>
        internal string Reason { get { return description.Text.Trim(); } }

        private void BindGrid()
        {
            // binding is set before the grid is cleared, and the finally block resets it even if
            // filling throws, so later user edits are not ignored for good.
            binding = true; grid.SuspendLayout();
            try
            {
                // Columns are cleared too, because the session set decides how many delta columns
                // there are and every rebuild starts from the current preview.
                grid.Rows.Clear(); grid.Columns.Clear(); AddFixedColumns();
                Dictionary<string, string> labels = SessionLabels();
                int sessionIndex = 0;
                // Columns follow the order of baseline.Sessions, while their labels come from
                // SessionLabels, which numbers duplicates in time order.
                foreach (BaselineSessionSource session in baseline.Sessions)
                {
                    foreach (string axis in new[] { "X", "Y", "Z" })
                    {
                        MatrixPreviewColumn tag = new MatrixPreviewColumn { SessionId = session.SessionId, Axis = axis, BaseLabel = labels[session.SessionId], OriginalFileName = session.OriginalFileName };
                        grid.Columns.Add(new DataGridViewTextBoxColumn
                        {
                            Name = "Session_" + sessionIndex + "_" + axis,
                            HeaderText = tag.BaseLabel + "\r\nΔ" + axis + " (mm)",
                            Tag = tag,
                            ReadOnly = true,
                            SortMode = DataGridViewColumnSortMode.NotSortable,
                            Width = 112,
                            MinimumWidth = 86,
                            ToolTipText = string.IsNullOrWhiteSpace(session.OriginalFileName) ? tag.BaseLabel : tag.BaseLabel + "\r\nDosya: " + session.OriginalFileName
                        });
                    }
                    sessionIndex++;
                }

                foreach (BaselinePreviewItem item in baseline.Items)
                {
                    // The row keeps its item in Tag so that ChoiceChanged and
                    // ExcludeSelectedMeasurements can reach the model object behind any cell.
                    int rowIndex = grid.Rows.Add(); DataGridViewRow row = grid.Rows[rowIndex]; row.Tag = item;
                    row.Cells["Include"].Value = item.Include; row.Cells["SingleApproved"].Value = item.SingleApproved;
                    row.Cells["TargetName"].Value = item.TargetName; row.Cells["TargetVersion"].Value = "H" + item.TargetVersion;
                    // Shown as available/selected session counts of the item, e.g. "2/3".
                    row.Cells["Coverage"].Value = item.AvailableSessionCount + "/" + item.SelectedSessionCount;
                    row.Cells["X0"].Value = Coordinate(item.Zero, 0); row.Cells["Y0"].Value = Coordinate(item.Zero, 1); row.Cells["Z0"].Value = Coordinate(item.Zero, 2);
                    // An item with Unavailable coverage cannot be ticked as included;
                    // SetAllTargetsIncluded and Commit enforce the same rule.
                    row.Cells["Warning"].Value = item.Warning; row.Cells["Include"].ReadOnly = item.Coverage == CoverageCode.Unavailable;
                    // Single approval is only editable for Single coverage; every other row gets a
                    // greyed, read-only checkbox.
                    row.Cells["SingleApproved"].ReadOnly = item.Coverage != CoverageCode.Single;
                    if (item.Coverage != CoverageCode.Single) row.Cells["SingleApproved"].Style.BackColor = System.Drawing.Color.FromArgb(242, 242, 242);

                    // Index 9 is the first session column, because AddFixedColumns adds exactly
                    // nine columns before them.
                    for (int column = 9; column < grid.Columns.Count; column++)
                    {
                        MatrixPreviewColumn tag = (MatrixPreviewColumn)grid.Columns[column].Tag;
                        // Matches the member for this column's session case-insensitively;
                        // SingleOrDefault throws if an item holds two members with the same
                        // session id, and yields null when the target was not read in that
                        // session.
                        BaselinePreviewMember member = item.Members.SingleOrDefault(value => string.Equals(value.SessionId, tag.SessionId, StringComparison.OrdinalIgnoreCase));
                        DataGridViewCell cell = row.Cells[column]; cell.Tag = member;
                        // A cell has three states: no reading (dash), a reading excluded from the
                        // mean ("Çıkarıldı"), or an included reading showing its delta from the
                        // candidate zero.
                        if (member == null)
                        {
                            cell.Value = "—"; cell.Style.BackColor = System.Drawing.Color.FromArgb(244, 244, 244);
                            cell.ToolTipText = "Bu hedef bu tarihte okunmamış.";
                        }
                        else if (!member.Included)
                        {
                            cell.Value = "Çıkarıldı"; cell.Style.BackColor = System.Drawing.Color.FromArgb(230, 230, 230);
                            cell.ToolTipText = "Bu tarihin X/Y/Z vektörü sıfır ortalamasından çıkarıldı.";
                        }
                        else
                        {
                            // The same difference vector feeds all three axis cells of this
                            // session; each column takes only its own component.
                            Coordinates difference = member.DifferenceFrom(item.Zero);
                            cell.Value = Component(difference, tag.Axis).ToString("0.000", CultureInfo.CurrentCulture);
                            cell.Style.BackColor = System.Drawing.Color.FromArgb(221, 235, 247);
                            cell.ToolTipText = "Sıfır adayı − oturum ortalaması\r\nX=" + MonitoringDisplayPrecision.FormatCoordinate(member.Position.X) + " m" +
                                "\r\nY=" + MonitoringDisplayPrecision.FormatCoordinate(member.Position.Y) + " m" +
                                "\r\nZ=" + MonitoringDisplayPrecision.FormatCoordinate(member.Position.Z) + " m";
                        }
                    }
                }
                // Header check marks and the summary are redrawn here because the columns were
                // just recreated and their inclusion counts may have changed.
                UpdateSessionHeaders(); UpdateSummary();
            }
            finally { grid.ResumeLayout(); binding = false; }
        }

        /// <summary>
        /// Only the first eight columns (indices 0–7, Include to Z0) are frozen, so the wide
        /// Warning column scrolls away with the session columns.
        /// </summary>
        private void AddFixedColumns()
        {
            grid.Columns.Add(CheckColumn("Include", "Dahil", 54));
            grid.Columns.Add(CheckColumn("SingleApproved", "Tek oturumu\r\nsıfır kabul et", 112));
            grid.Columns.Add(TextColumn("TargetName", "Nokta", 130, true));
            grid.Columns.Add(TextColumn("TargetVersion", "Kurulum", 68, true));
            grid.Columns.Add(TextColumn("Coverage", "Kapsama", 72, true));
            grid.Columns.Add(TextColumn("X0", "Aday sıfır\r\nX0 (m)", 108, true));
            grid.Columns.Add(TextColumn("Y0", "Aday sıfır\r\nY0 (m)", 108, true));
            grid.Columns.Add(TextColumn("Z0", "Aday sıfır\r\nZ0 (m)", 108, true));
            grid.Columns.Add(TextColumn("Warning", "Bilgi", 245, true));
            for (int i = 0; i <= 7; i++) grid.Columns[i].Frozen = true;
        }

        /// <summary>
        /// Copies a checkbox edit back onto the row's item and refreshes the counts without a full
        /// rebind, so the user's cell focus stays in place.
        /// </summary>
        private void ChoiceChanged(object sender, DataGridViewCellEventArgs args)
        {
            // Negative indices come from header events, so they are ignored; edits made while
            // binding are also skipped.
            if (binding || args.RowIndex < 0 || args.ColumnIndex < 0) return;
            BaselinePreviewItem item = grid.Rows[args.RowIndex].Tag as BaselinePreviewItem; if (item == null) return;
            string column = grid.Columns[args.ColumnIndex].Name;
            // Only the two checkbox columns write back to the item; changes in any other column
            // fall through and just refresh the summary.
            if (column == "Include") item.Include = Convert.ToBoolean(grid.Rows[args.RowIndex].Cells[column].Value);
            else if (column == "SingleApproved") item.SingleApproved = Convert.ToBoolean(grid.Rows[args.RowIndex].Cells[column].Value);
            UpdateSummary();
        }

        /// <summary>
        /// grid.EndEdit first pushes any pending cell edit through ChoiceChanged, then the loop
        /// overwrites every item, so no stale checkbox value survives the rebind.
        /// </summary>
        private void SetAllTargetsIncluded(bool include)
        {
            grid.EndEdit();
            // Unavailable items always end up excluded, even when include is true.
            foreach (BaselinePreviewItem item in baseline.Items) item.Include = include && item.Coverage != CoverageCode.Unavailable;
            BindGrid();
        }

        private void SetSingleApprovals(bool approved)
        {
            grid.EndEdit();
            foreach (BaselinePreviewItem item in baseline.Items)
                if (item.Coverage == CoverageCode.Single) item.SingleApproved = approved && item.Include;
            BindGrid();
        }

        /// <summary>
        /// Turns any mix of selected delta cells into (series, session) pairs and excludes those
        /// members from each target's zero mean.
        /// </summary>
        private void ExcludeSelectedMeasurements()
        {
            HashSet<string> exclusions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewCell cell in grid.SelectedCells)
            {
                MatrixPreviewColumn column = grid.Columns[cell.ColumnIndex].Tag as MatrixPreviewColumn;
                BaselinePreviewItem item = grid.Rows[cell.RowIndex].Tag as BaselinePreviewItem;
                if (column == null || item == null) continue;
                // The pair key joins series id and session id with the unit separator \x1F, so
                // selecting the X, Y and Z cells of one target on one date yields one key. This
                // assumes neither id contains \x1F.
                exclusions.Add(item.SeriesId + "\x1F" + column.SessionId);
            }
            // If the selection held only fixed columns, nothing is changed and the user is told to
            // select date cells.
            if (exclusions.Count == 0)
            {
                MessageBox.Show(this, "Çıkarılacak tarih hücrelerini seçin.", "Toplu sıfır", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            foreach (string value in exclusions)
            {
                string[] parts = value.Split('\x1F');
                // The item is looked up again by its series id, and the whole session member is
                // excluded, which drops all three axes together.
                baseline.Item(parts[0]).SetSessionIncluded(parts[1], false);
            }
            BindGrid();
        }

        /// <summary>
        /// Excludes every header-selected session from every target, then clears the header
        /// selection, since those columns would now show only "Çıkarıldı" or dashes.
        /// </summary>
        private void ExcludeSelectedSessions()
        {
            if (selectedSessionIds.Count == 0) { MessageBox.Show(this, "Önce bir veya daha fazla tarih başlığına tıklayın.", "Toplu sıfır", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            foreach (BaselinePreviewItem item in baseline.Items) foreach (string sessionId in selectedSessionIds) item.SetSessionIncluded(sessionId, false);
            selectedSessionIds.Clear(); BindGrid();
        }

        /// <summary>
        /// Calls RestoreMembers on every item and clears the header selection; Include and
        /// SingleApproved flags are not reset here.
        /// </summary>
        private void RestoreAll()
        { foreach (BaselinePreviewItem item in baseline.Items) item.RestoreMembers(); selectedSessionIds.Clear(); BindGrid(); }

        /// <summary>
        /// Clicking any of the three axis headers of one session toggles that whole session,
        /// because selection is stored by session id and not by column.
        /// </summary>
        private void HeaderClicked(object sender, DataGridViewCellMouseEventArgs args)
        {
            if (args.ColumnIndex < 0) return; MatrixPreviewColumn column = grid.Columns[args.ColumnIndex].Tag as MatrixPreviewColumn; if (column == null) return;
            // HashSet.Add returns false when the id is already present, so a second click removes
            // it: a toggle.
            if (!selectedSessionIds.Add(column.SessionId)) selectedSessionIds.Remove(column.SessionId);
            UpdateSessionHeaders();
        }

        private void UpdateSessionHeaders()
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                MatrixPreviewColumn tag = column.Tag as MatrixPreviewColumn; if (tag == null) continue;
                bool selected = selectedSessionIds.Contains(tag.SessionId);
                // The header text is rebuilt from BaseLabel instead of being patched, so the check
                // mark never stacks up over repeated clicks.
                column.HeaderText = (selected ? "✓ " : string.Empty) + tag.BaseLabel + "\r\nΔ" + tag.Axis + " (mm)";
                column.HeaderCell.Style.BackColor = selected ? System.Drawing.Color.FromArgb(180, 215, 240) : System.Drawing.SystemColors.Control;
            }
            // Header visual styles must be off, otherwise WinForms ignores the header BackColor
            // set above.
            grid.EnableHeadersVisualStyles = false; grid.Invalidate();
        }

        private void UpdateSummary()
        {
            // Counts only items whose Include is currently true; the coverage totals next to it
            // come straight from the preview and do not change with edits.
            int included = baseline.Items.Count(item => item.Include);
            // The effective time is shown in the project time zone with its offset, in the same
            // format as the session labels.
            summary.Text = "Yürürlük: " + TimeZoneInfo.ConvertTime(baseline.EffectiveTime, displayTimeZone).ToString("dd.MM.yyyy HH:mm:ss zzz") +
                " · Sıfıra dahil hedef: " + included + "/" + baseline.Items.Count + " · Seçili tarih grubu: " + selectedSessionIds.Count +
                "\r\nTam: " + baseline.CompleteCount + " · Kısmi: " + baseline.PartialCount + " · Tek oturum: " + baseline.SingleCount + " · Üretilemez: " + baseline.UnavailableCount +
                " — Mavi hücreler aday ortalamadan farktır; oturumlar eşit ağırlıklıdır.";
        }

        /// <summary>
        /// Checks run in order: at least one included target, none with Unavailable coverage, and
        /// every included single-session target approved. The first failure shows a warning and
        /// keeps the dialog open.
        /// </summary>
        private void Commit(object sender, EventArgs args)
        {
            // EndEdit makes sure a checkbox clicked just before "save" is already copied to its
            // item before the checks read it.
            grid.EndEdit(); BaselinePreviewItem[] included = baseline.Items.Where(item => item.Include).ToArray();
            if (included.Length == 0) { MessageBox.Show(this, "Sıfır üretilecek en az bir hedef seçin.", "Toplu sıfır", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (included.Any(item => item.Coverage == CoverageCode.Unavailable)) { MessageBox.Show(this, "0/n kapsamlı hedefler sıfıra dahil edilemez.", "Toplu sıfır", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (included.Any(item => item.Coverage == CoverageCode.Single && !item.SingleApproved))
            { MessageBox.Show(this, "Tek oturumlu hedefleri tek tek onaylayın veya üstteki 'Tek oturumları topluca onayla' düğmesini kullanın.", "Toplu sıfır", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // DialogResult is set by hand because the save button has no DialogResult of its own;
            // only this path returns OK.
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Builds a display label per session from its measured time, formatted to the second in
        /// the display zone. Sessions sort by time, then id. Ids whose labels collide get " #1", "
        /// #2"… in that order; e.g. two readings in the same second become "… #1" and "… #2".
        /// ToDictionary throws if two sessions share an id, ignoring case.
        /// </summary>
        private Dictionary<string, string> SessionLabels()
        {
            BaselineSessionSource[] sessions = baseline.Sessions.OrderBy(item => item.MeasuredTime).ThenBy(item => item.SessionId, StringComparer.OrdinalIgnoreCase).ToArray();
            Dictionary<string, string> baseLabels = sessions.ToDictionary(item => item.SessionId, item => TimeZoneInfo.ConvertTime(item.MeasuredTime, displayTimeZone).ToString("dd.MM.yyyy HH:mm:ss zzz"), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, BaselineSessionSource> group in sessions.GroupBy(item => baseLabels[item.SessionId], StringComparer.OrdinalIgnoreCase))
            {
                BaselineSessionSource[] duplicates = group.ToArray();
                for (int i = 0; i < duplicates.Length; i++) result[duplicates[i].SessionId] = group.Key + (duplicates.Length > 1 ? " #" + (i + 1) : string.Empty);
            }
            return result;
        }
        private static DataGridViewCheckBoxColumn CheckColumn(string name, string header, int width)
        { return new DataGridViewCheckBoxColumn { Name = name, HeaderText = header, Width = width, MinimumWidth = width, SortMode = DataGridViewColumnSortMode.NotSortable }; }
        /// <summary>
        /// MinimumWidth is capped at 60, so wide text columns can be shrunk below their starting
        /// width, but narrow ones cannot.
        /// </summary>
        private static DataGridViewTextBoxColumn TextColumn(string name, string header, int width, bool readOnly)
        { return new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, MinimumWidth = Math.Min(width, 60), ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable }; }
        private static Button ActionButton(string text) { return new Button { Text = text, AutoSize = true, Height = 30 }; }
        /// <summary>
        /// A null zero (a target with no computed candidate) shows as a dash; component 0 is X, 1
        /// is Y, and any other value is Z.
        /// </summary>
        private static string Coordinate(Coordinates value, int component)
        {
            if (value == null) return "—";
            double raw = component == 0 ? value.X : component == 1 ? value.Y : value.Z;
            return MonitoringDisplayPrecision.FormatCoordinate(raw);
        }
        /// <summary>
        /// Any axis other than "X" or "Y" is read as Z.
        /// </summary>
        private static double Component(Coordinates value, string axis) { return axis == "X" ? value.X : axis == "Y" ? value.Y : value.Z; }
    }
}
