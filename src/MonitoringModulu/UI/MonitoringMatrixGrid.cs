/*
 * A Windows Forms control that lays out monitoring results as a matrix, with one row per target
 * series and one X/Y/Z column triple per measurement session, above a read-only grid that lists
 * the raw observation rows of one aggregate in steps of 500. The control loads no data itself. The
 * host supplies data through BindPage and BindDetails, and the control raises PageRequested,
 * AggregateSelected, DetailPageRequested and the selection events, leaving the host to answer by
 * binding new data. Target and session selections live in case-insensitive sets that carry across
 * rebinding through MonitoringViewState. The binding flag silences change handlers while cells are
 * written in code. Each session cell keeps its MatrixCell in Tag, so switching between differences
 * and coordinates, or changing coordinate precision, re-renders from memory without a new page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    /// <summary>
    /// Column layout is positional and many methods depend on it. Index 0 is the selection
    /// checkbox, 1–3 are identity, 4–6 are the active zero, and from 7 on each session adds exactly
    /// three consecutive axis columns. That is why the literal 7 and the step of 3 appear
    /// throughout.
    /// </summary>
    internal sealed class MonitoringMatrixGrid : UserControl
    {
        /// <summary>
        /// Tooltip for a session cell that has no position; CellTooltip appends a period and, when
        /// known, the file line.
        /// </summary>
        private const string MissingTargetText = "Bu oturumda target ölçülmedi";
        private const string NoBaselineText = "Sıfır tanımlı değil";
        private const string PreBaselineText = "Sıfır öncesi";
        /// <summary>
        /// Both grids come from CreateGrid, so they share double buffering, hidden row headers and
        /// the disabled add, delete and reorder behaviour.
        /// </summary>
        private readonly BufferedGrid matrix = CreateGrid();
        private readonly BufferedGrid detail = CreateGrid();
        private readonly Label pageInfo = new Label { AutoSize = true, Padding = new Padding(8, 8, 8, 0) };
        private readonly Label sessionInfo = new Label
        {
            AutoSize = true,
            Padding = new Padding(8, 8, 8, 0),
            ForeColor = System.Drawing.Color.DarkSlateBlue
        };

        private readonly Label detailPageInfo = new Label { AutoSize = true, Padding = new Padding(8, 7, 8, 0) };
        private readonly Button previousDetail = new Button { Text = "‹ Ham satır", AutoSize = true, Height = 28, Enabled = false };
        private readonly Button nextDetail = new Button { Text = "Ham satır ›", AutoSize = true, Height = 28, Enabled = false };
        private readonly ComboBox valueMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 132 };
        private readonly ComboBox coordinatePrecision = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 82
        };
        /// <summary>
        /// Selected target series ids. Comparison ignores case, so ids restored from view state
        /// match whatever their casing. Selections on other pages are kept because BindPage
        /// replaces the set only from view state.
        /// </summary>
        private readonly HashSet<string> selectedSeriesIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Selected session ids. Header clicks toggle them and the header painters read them to
        /// shade and tick the session bands.
        /// </summary>
        private readonly HashSet<string> selectedSessionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sessions that feed an active baseline on the current page. BindPage rebuilds this set,
        /// and the columns of these sessions stay hidden unless baselineSourcesVisible is true.
        /// </summary>
        private readonly HashSet<string> baselineSourceSessionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept after binding so RenderValues, RenderCoordinatePrecision and CaptureState can work
        /// without a new page.
        /// </summary>
        private MatrixPage currentPage;
        /// <summary>
        /// Kept so a change of coordinate precision can rebind the same detail rows with the new
        /// formatting.
        /// </summary>
        private ObservationDetailPage currentDetailPage;
        /// <summary>
        /// Used only by SessionLabels, so a change takes effect on the next BindPage.
        /// </summary>
        private TimeZoneInfo displayTimeZone = TimeZoneInfo.Utc;
        /// <summary>
        /// Detail paging state taken from the last bound detail page. RequestDetailPage uses it to
        /// build the next request and to reject steps past the end.
        /// </summary>
        private string detailAggregateId;
        private int detailOffset;
        private bool detailHasMore;
        /// <summary>
        /// True while cells or combo boxes are set in code. SeriesSelectionChanged and the combo
        /// handlers check it to ignore those events, and every setter resets it in a finally block.
        /// </summary>
        private bool binding;
        private bool baselineSourcesVisible;

        internal MonitoringMatrixGrid()
        {
            Dock = DockStyle.Fill;
            DoubleBuffered = true;
            BackColor = System.Drawing.Color.White;
            matrix.SelectionMode = DataGridViewSelectionMode.CellSelect;
            matrix.MultiSelect = true;
            // The grid must stay editable so the checkbox column can be clicked; every other
            // column is marked read-only on its own.
            matrix.ReadOnly = false;
            matrix.RowTemplate.Height = 28;
            // The 76-pixel header holds a session band painted by PaintMatrixGroupHeaders above
            // the 30-pixel axis strip drawn by PaintMatrixAxisHeader. Group painting is skipped if
            // the height drops below 50.
            matrix.ColumnHeadersHeight = 76;
            matrix.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            detail.ReadOnly = true;
            detail.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            BuildDetailColumns();

            // Index 0 shows differences and index 1 shows coordinates. CellValue,
            // UpdateSelectionInfo and BindPage test the index, not the text, so the order of these
            // items matters.
            valueMode.Items.AddRange(new object[] { "Farklar (mm)", "Koordinatlar (m)" });
            valueMode.SelectedIndex = 0;
            coordinatePrecision.Items.AddRange(new object[] { "3 hane", "4 hane" });
            // Starts in step with the shared static precision setting; only 4 maps to the second
            // item.
            coordinatePrecision.SelectedIndex =
                MonitoringDisplayPrecision.CoordinateDecimals == 4 ? 1 : 0;
            var commands = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(5),
                WrapContents = false,
                AutoScroll = true
            };
            // Navigation buttons only raise PageRequested with a direction; the offsets are worked
            // out by the handler.
            commands.Controls.Add(Button("‹ Hedef", MatrixPageDirection.PreviousTargets));
            commands.Controls.Add(Button("Hedef ›", MatrixPageDirection.NextTargets));
            commands.Controls.Add(Button("‹ Tarih", MatrixPageDirection.PreviousSessions));
            commands.Controls.Add(Button("Tarih ›", MatrixPageDirection.NextSessions));
            var fit = new Button { Text = "Kolonları sığdır", AutoSize = true, Height = 28 };
            fit.Click += (sender, args) => FitVisibleColumns();
            commands.Controls.Add(fit);
            commands.Controls.Add(new Label { Text = "Görünüm", AutoSize = true, Padding = new Padding(7, 7, 0, 0) });
            commands.Controls.Add(valueMode);
            commands.Controls.Add(new Label { Text = "Koordinat", AutoSize = true, Padding = new Padding(7, 7, 0, 0) });
            commands.Controls.Add(coordinatePrecision);

            var info = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 36,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(5, 0, 5, 0),
                BackColor = System.Drawing.Color.FromArgb(248, 250, 252)
            };
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            info.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            pageInfo.AutoSize = false;
            pageInfo.AutoEllipsis = true;
            pageInfo.Dock = DockStyle.Fill;
            pageInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            pageInfo.Padding = new Padding(5, 0, 0, 0);
            sessionInfo.AutoSize = false;
            sessionInfo.AutoEllipsis = true;
            sessionInfo.Dock = DockStyle.Fill;
            sessionInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            sessionInfo.Padding = new Padding(5, 0, 0, 0);
            info.Controls.Add(pageInfo, 0, 0);
            info.Controls.Add(sessionInfo, 1, 0);
            // The matrix fills the upper panel and the detail grid the lower one, with minimum
            // sizes so neither can collapse completely.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Size = new System.Drawing.Size(900, 600),
                Panel1MinSize = 220,
                Panel2MinSize = 130,
                SplitterDistance = 410
            };
            var detailCommands = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(5), WrapContents = false };
            detailCommands.Controls.Add(previousDetail);
            detailCommands.Controls.Add(nextDetail);
            detailCommands.Controls.Add(detailPageInfo);
            split.Panel1.Controls.Add(matrix);
            split.Panel2.Controls.Add(detail);
            // detailCommands is added after the fill-docked detail grid, so it docks to the top
            // edge and the grid fills what remains.
            split.Panel2.Controls.Add(detailCommands);

            // Docking follows the order in the collection: the last-added top-docked control takes
            // the outermost edge. So commands sits at the very top, info below it, and split fills
            // the rest.
            Controls.Add(split);
            Controls.Add(info);
            Controls.Add(commands);

            matrix.ColumnHeaderMouseClick += HeaderClicked;
            matrix.CellPainting += PaintMatrixAxisHeader;
            matrix.Paint += PaintMatrixGroupHeaders;
            // Group bands span three columns and are drawn on the grid surface, not in a header
            // cell, so a scroll needs a full repaint to move them.
            matrix.Scroll += (sender, args) => matrix.Invalidate();
            matrix.CellClick += CellClicked;
            matrix.CurrentCellDirtyStateChanged += (sender, args) =>
            {
                // Commits checkbox edits at once, so CellValueChanged fires on the click instead
                // of when the cell later loses focus.
                if (matrix.IsCurrentCellDirty) matrix.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            matrix.CellValueChanged += SeriesSelectionChanged;
            valueMode.SelectedIndexChanged += (sender, args) =>
            {
                // Skipped during BindPage, which may switch to coordinates before the new columns
                // and cells exist.
                if (!binding) RenderValues();
            };
            coordinatePrecision.SelectedIndexChanged += (sender, args) =>
            {
                if (binding) return;
                // Writes the shared precision first so that SetZeroCell, CellValue and BindDetails
                // all format with the new digit count. Only then is the host notified.
                MonitoringDisplayPrecision.CoordinateDecimals =
                    coordinatePrecision.SelectedIndex == 1 ? 4 : 3;
                RenderCoordinatePrecision();
                var handler = CoordinatePrecisionChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            };
            // Detail pages move in steps of 500 rows. Going back clamps at zero, and
            // RequestDetailPage drops forward steps when the last page reported no more rows.
            previousDetail.Click += (sender, args) => RequestDetailPage(Math.Max(0, detailOffset - 500));
            nextDetail.Click += (sender, args) => RequestDetailPage(detailOffset + 500);
        }

        internal event EventHandler<MatrixPageRequestEventArgs> PageRequested;
        internal event EventHandler<MatrixCellEventArgs> AggregateSelected;
        internal event EventHandler<ObservationPageRequestEventArgs> DetailPageRequested;
        internal event EventHandler SessionSelectionChanged;
        internal event EventHandler TargetSelectionChanged;
        internal event EventHandler CoordinatePrecisionChanged;
        internal event EventHandler SessionContextMenuRequested;
        internal IReadOnlyList<string> SelectedSessionIds
        {
            // Returns a sorted copy, so callers get a stable order and cannot change the internal
            // set.
            get { return selectedSessionIds.OrderBy(value => value).ToArray(); }
        }

        internal IReadOnlyList<string> SelectedSeriesIds
        {
            get { return selectedSeriesIds.OrderBy(value => value).ToArray(); }
        }

        internal int BaselineSourceSessionCount
        {
            get { return baselineSourceSessionIds.Count; }
        }

        internal bool BaselineSourcesVisible
        {
            get { return baselineSourcesVisible; }
        }
        /// <summary>
        /// Lists every target on the bound page, including rows scrolled out of view. It is empty
        /// before the first BindPage.
        /// </summary>
        internal IReadOnlyList<string> VisibleSeriesIds
        {
            get
            {
                return currentPage == null
                    ? new string[0]
                    : currentPage.Targets.Select(target => target.SeriesId).ToArray();
            }
        }

        internal MatrixPage CurrentPage
        {
            get { return currentPage; }
        }

        internal void SetBaselineSourcesVisible(bool visible)
        {
            baselineSourcesVisible = visible;
            // Re-applies column visibility at once, first moving the current cell if its column is
            // about to be hidden.
            ApplyBaselineSourceVisibility();
        }

        internal void ResetBaselineSourceVisibility()
        {
            baselineSourcesVisible = false;
            ApplyBaselineSourceVisibility();
        }
        internal void SetDisplayTimeZone(TimeZoneInfo projectTimeZone)
        {
            // A null zone falls back to UTC. Existing headers keep their text until the next
            // BindPage rebuilds the labels.
            displayTimeZone = projectTimeZone ?? TimeZoneInfo.Utc;
        }
        internal void SelectVisibleTargets()
        {
            // Adds to the selection rather than replacing it, so targets chosen on other pages
            // stay selected.
            foreach (var seriesId in VisibleSeriesIds) selectedSeriesIds.Add(seriesId);
            RefreshTargetSelectionCells();
            RaiseTargetSelectionChanged();
        }
        internal void SetSelectedSeriesIds(IEnumerable<string> seriesIds)
        {
            // A null sequence clears the selection; see ReplaceSet.
            ReplaceSet(selectedSeriesIds, seriesIds);
            RefreshTargetSelectionCells();
            RaiseTargetSelectionChanged();
        }
        internal void ClearTargetSelection()
        {
            selectedSeriesIds.Clear();
            RefreshTargetSelectionCells();
            RaiseTargetSelectionChanged();
        }

        /// <summary>
        /// Rebuilds every matrix column and row from page, then restores selection, column
        /// visibility, current cell and scroll from state. A null state is treated as a fresh
        /// MonitoringViewState. A null page throws before anything changes.
        /// </summary>
        internal void BindPage(MatrixPage page, MonitoringViewState state)
        {
            if (page == null) throw new ArgumentNullException("page");
            var viewState = state ?? new MonitoringViewState();
            currentPage = page;
            // Set before valueMode is touched, so the combo handler does not re-render the old
            // grid halfway through the rebuild.
            binding = true;
            bool baselineAvailable = page.Targets.Any(target => target.ActiveZero != null);
            // If no target on the page has an active zero, no differences can be shown, so the
            // view is forced to coordinates. It is not switched back automatically when a later
            // page has zeros.
            if (!baselineAvailable) valueMode.SelectedIndex = 1;
            ReplaceSet(selectedSeriesIds, viewState.SelectedSeriesIds);
            ReplaceSet(selectedSessionIds, viewState.SelectedSessionIds);
            SuspendLayout();
            matrix.SuspendLayout();
            try
            {
                // Rows are cleared before columns, and the column set is rebuilt on every bind
                // because the sessions on the page can change.
                matrix.Rows.Clear();
                matrix.Columns.Clear();
                AddIdentityColumns();
                AddActiveZeroColumns();
                Dictionary<string, string> sessionLabels = SessionLabels(page.Sessions);
                int sessionIndex = 0;
                foreach (var session in page.Sessions)
                {
                    foreach (string axis in new[] { "X", "Y", "Z" })
                    {
                        // The column name uses the session's position on the page, not its id. Tag
                        // carries the session, the axis letter and the label shared by all three
                        // axis columns.
                        var column = new MatrixAxisColumn { Session = session, Axis = axis, BaseLabel = sessionLabels[session.SessionId] };
                        matrix.Columns.Add(new DataGridViewTextBoxColumn
                        {
                            Name = "Session_" + sessionIndex + "_" + axis,
                            HeaderText = axis,
                            Tag = column,
                            ReadOnly = true,
                            SortMode = DataGridViewColumnSortMode.NotSortable,
                            Width = 112,
                            MinimumWidth = 82,
                            ToolTipText = string.IsNullOrWhiteSpace(session.OriginalFileName)
                                ? column.BaseLabel
                                : column.BaseLabel + "\r\nDosya: " + session.OriginalFileName
                        });
                    }
                    sessionIndex++;
                }
                // ToDictionary throws on a duplicate key, so page.Cells may hold at most one cell
                // per series and session pair.
                var cells = page.Cells.ToDictionary(
                    cell => CellKey(cell.SeriesId, cell.SessionId), StringComparer.OrdinalIgnoreCase);
                baselineSourceSessionIds.Clear();
                // Only cells marked as active baseline members with a non-blank session id add
                // their session to the hide-able set.
                foreach (var cell in page.Cells.Where(cell => cell.IsActiveBaselineMember && !string.IsNullOrWhiteSpace(cell.SessionId)))
                {
                    baselineSourceSessionIds.Add(cell.SessionId);
                }
                foreach (var target in page.Targets)
                {
                    int targetRowIndex = matrix.Rows.Add();
                    DataGridViewRow row = matrix.Rows[targetRowIndex];
                    row.Tag = target;
                    // Restores the checkbox from the selection set just loaded from view state.
                    row.Cells["Selected"].Value = selectedSeriesIds.Contains(target.SeriesId);
                    row.Cells["Target"].Value = target.TargetName;
                    row.Cells["Version"].Value = "H" + target.TargetVersion;
                    row.Cells["State"].Value = target.IsActive ? "Aktif" : "Geçmiş";
                    SetZeroCell(row.Cells["ZeroX"], target.ActiveZero, "X");
                    SetZeroCell(row.Cells["ZeroY"], target.ActiveZero, "Y");
                    SetZeroCell(row.Cells["ZeroZ"], target.ActiveZero, "Z");
                    // Walks only the session axis columns. Each cell gets the matching MatrixCell,
                    // or null, in its Tag for later re-rendering.
                    for (int columnIndex = 7; columnIndex < matrix.Columns.Count; columnIndex++)
                    {
                        var axis = (MatrixAxisColumn)matrix.Columns[columnIndex].Tag;
                        MatrixCell cell;
                        // TryGetValue leaves cell null when the target was not measured in that
                        // session. BindSessionCell then shows a dash, the missing-target tooltip
                        // and the grey background.
                        cells.TryGetValue(CellKey(target.SeriesId, axis.Session.SessionId), out cell);
                        DataGridViewCell grid = row.Cells[columnIndex];
                        grid.Tag = cell;
                        BindSessionCell(grid, cell, axis);
                    }
                }
                // Visibility is applied only after all rows exist, so the current cell can move
                // off hidden columns. Restoring the position afterwards then lands on the final
                // visible layout.
                ApplyBaselineSourceVisibility();
                UpdateSessionHeaders();
                RestorePosition(viewState);
                // Ranges are shown one-based, with a plus when the server reports more. For
                // example, target offset 50, 25 targets and more remaining give "Hedef 51–75+".
                string pageSummary = string.Format(
                    CultureInfo.CurrentCulture,
                    "Hedef {0}–{1}{2} · Oturum {3}–{4}{5}",
                    page.TargetOffset + 1,
                    page.TargetOffset + page.Targets.Count,
                    page.HasMoreTargets ? "+" : string.Empty,
                    page.SessionOffset + 1,
                    page.SessionOffset + page.Sessions.Count,
                    page.HasMoreSessions ? "+" : string.Empty);
                // Priority of messages: no sessions and no targets, then targets but no sessions,
                // then no active zero (a warning prefixed to the summary), and otherwise the plain
                // summary.
                pageInfo.Text = page.Sessions.Count == 0
                    ? (page.Targets.Count == 0
                        ? "Henüz ölçüm yok. Ölçüm dosyası yükleyin; hedefler onay sonrası otomatik oluşturulur."
                        : page.Targets.Count.ToString(CultureInfo.CurrentCulture) + " hedef tanımlı · Henüz ölçüm oturumu yok. 'Ölçüm dosyası yükle' ile okumaları aktarın.")
                    : (!baselineAvailable
                        ? "Aktif sıfır yok — koordinatlar gösteriliyor. Deformasyon için tarih ve hedefleri seçip sıfır oluşturun. · " + pageSummary
                        : pageSummary);
                // The warning colour marks pages where the view was forced to coordinates.
                pageInfo.ForeColor = baselineAvailable
                    ? System.Drawing.SystemColors.ControlText
                    : System.Drawing.Color.DarkGoldenrod;
                // Runs after the valueMode change above, so the status line names the mode
                // actually shown.
                UpdateSelectionInfo();
            }
            finally
            {
                matrix.ResumeLayout();
                ResumeLayout();
                binding = false;
            }
        }

        /// <summary>
        /// Replaces the detail rows with page. A null page clears the rows and all paging state and
        /// disables both buttons, which also makes RequestDetailPage ignore later clicks.
        /// </summary>
        internal void BindDetails(ObservationDetailPage page)
        {
            currentDetailPage = page;
            binding = true;
            detail.SuspendLayout();
            try
            {
                detail.Rows.Clear();
                if (page == null)
                {
                    detailAggregateId = null;
                    detailOffset = 0;
                    detailHasMore = false;
                    previousDetail.Enabled = false;
                    nextDetail.Enabled = false;
                    detailPageInfo.Text = string.Empty;
                    return;
                }
                detailAggregateId = page.AggregateId;
                detailOffset = page.Offset;
                detailHasMore = page.HasMore;
                foreach (var row in page.Rows)
                {
                    // Values must stay in the order of BuildDetailColumns. A face of 0 is shown as
                    // a dash, residuals get three decimals, and each decision-history entry
                    // becomes time, actor, decision and reason, joined with " | ".
                    detail.Rows.Add(
                        row.SourceLineNumber,
                        row.OriginalName,
                        row.BaseName,
                        row.Face == 0 ? "—" : row.Face.ToString(CultureInfo.CurrentCulture),
                        row.RepeatNumber,
                        MonitoringDisplayPrecision.FormatCoordinate(row.Position.X),
                        MonitoringDisplayPrecision.FormatCoordinate(row.Position.Y),
                        MonitoringDisplayPrecision.FormatCoordinate(row.Position.Z),
                        row.Residual.X.ToString("0.000", CultureInfo.CurrentCulture),
                        row.Residual.Y.ToString("0.000", CultureInfo.CurrentCulture),
                        row.Residual.Z.ToString("0.000", CultureInfo.CurrentCulture),
                        row.QualityCode,
                        row.IsUsed ? "Kullan" : "Ignore",
                        string.Join(" | ", row.DecisionHistory.Select(item => item.DecidedTime.ToString(
                            "dd.MM.yyyy HH:mm") + " " + item.Actor + ": " + item.Decision.ToString() + " — " + item.Reason)));
                }
                // Back is enabled after the first page; forward only while the server reports more
                // rows.
                previousDetail.Enabled = detailOffset > 0;
                nextDetail.Enabled = detailHasMore;
                // One-based range label. For example, offset 500 with 500 rows and more remaining
                // gives "Ham satır 501–1000+".
                detailPageInfo.Text = "Ham satır " + (detailOffset + 1).ToString() + "–" +
                    (detailOffset + page.Rows.Count).ToString() + (detailHasMore ? "+" : string.Empty);
            }
            finally
            {
                detail.ResumeLayout();
                binding = false;
            }
        }

        internal MonitoringViewState CaptureState(MonitoringViewState basis)
        {
            // Starts from basis.Capture() when a basis is given, so fields this control does not
            // set are carried over from it.
            MonitoringViewState state = basis == null ? new MonitoringViewState() : basis.Capture();
            if (currentPage != null)
            {
                state.TargetOffset = currentPage.TargetOffset;
                state.SessionOffset = currentPage.SessionOffset;
            }
            state.SelectedSeriesIds = SelectedSeriesIds;
            state.SelectedSessionIds = SelectedSessionIds;
            // The grid reports -1 when nothing is scrolled into view, for example with no rows;
            // that is stored as 0.
            state.ScrollRow = matrix.FirstDisplayedScrollingRowIndex < 0 ? 0 : matrix.FirstDisplayedScrollingRowIndex;
            state.ScrollColumn = matrix.FirstDisplayedScrollingColumnIndex < 0 ? 0 : matrix.FirstDisplayedScrollingColumnIndex;
            var target = matrix.CurrentRow == null ? null : matrix.CurrentRow.Tag as MatrixTargetRow;
            // axis is null when the current cell is in a fixed column, so CurrentSessionId is then
            // saved as null.
            var axis = matrix.CurrentCell == null ? null : matrix.Columns[matrix.CurrentCell.ColumnIndex].Tag as MatrixAxisColumn;
            state.CurrentSeriesId = target == null ? null : target.SeriesId;
            state.CurrentSessionId = axis == null ? null : axis.Session.SessionId;
            return state;
        }

        private void AddIdentityColumns()
        {
            // The only editable column. Its header click selects or clears all visible targets
            // (see HeaderClicked).
            matrix.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Selected",
                HeaderText = "Seç",
                Width = 46,
                MinimumWidth = 42,
                Frozen = true,
                ReadOnly = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            // TextColumn already freezes these columns; together with the checkbox and the zero
            // columns, columns 0–6 stay in place while sessions scroll.
            matrix.Columns.Add(TextColumn("Target", "Nokta", 145, true));
            matrix.Columns.Add(TextColumn("Version", "Kurulum", 68, true));
            matrix.Columns.Add(TextColumn("State", "Durum", 72, true));
            for (int i = 1; i <= 3; i++) matrix.Columns[i].Frozen = true;
        }

        /// <summary>
        /// Columns 4–6 show the active zero coordinates, frozen and given the same background as
        /// baseline-source cells in CellColor.
        /// </summary>
        private void AddActiveZeroColumns()
        {
            matrix.Columns.Add(TextColumn("ZeroX", "Aktif sıfır\r\nX0 (m)", 105, true));
            matrix.Columns.Add(TextColumn("ZeroY", "Aktif sıfır\r\nY0 (m)", 105, true));
            matrix.Columns.Add(TextColumn("ZeroZ", "Aktif sıfır\r\nZ0 (m)", 105, true));
            for (int i = 4; i <= 6; i++)
            {
                matrix.Columns[i].Frozen = true;
                matrix.Columns[i].DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(221, 235, 247);
            }
        }

        private void BuildDetailColumns()
        {
            // names and widths are parallel arrays and must stay the same length. Their order must
            // also match the values passed to Rows.Add in BindDetails.
            string[] names = { "Satır", "Özgün ad", "Temel ad", "Durum", "Seri", "X (m)", "Y (m)", "Z (m)", "rX (mm)", "rY (mm)", "rZ (mm)", "Kalite", "Karar", "Karar geçmişi" };
            int[] widths = { 55, 110, 110, 55, 55, 90, 90, 90, 80, 80, 80, 85, 70, 320 };
            for (int i = 0; i < names.Length; i++)
            {
                detail.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "Detail" + i,
                    HeaderText = names[i],
                    Width = widths[i],
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
        }

        /// <summary>
        /// Creates a navigation button that only raises PageRequested with its fixed direction.
        /// </summary>
        private Button Button(string text, MatrixPageDirection direction)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 28 };
            button.Click += (sender, args) =>
            {
                var handler = PageRequested;
                if (handler != null) handler(this, new MatrixPageRequestEventArgs(direction));
            };
            return button;
        }

        /// <summary>
        /// Custom drawing for session column headers. It fills the whole header cell, draws a
        /// divider 30 pixels above the bottom and writes the axis letter in that bottom strip. It
        /// then marks the event handled so the default header is not drawn. The band above the
        /// divider is covered later by PaintMatrixGroupHeaders.
        /// </summary>
        private void PaintMatrixAxisHeader(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Row -1 is the header row. Columns before 7 keep the default header painting.
            if (e.RowIndex != -1 || e.ColumnIndex < 7) return;
            var axis = matrix.Columns[e.ColumnIndex].Tag as MatrixAxisColumn;
            if (axis == null) return;
            // Selected sessions get the darker fill, the same shade the group band uses, so the
            // two parts read as one header.
            bool selected = selectedSessionIds.Contains(axis.Session.SessionId);
            Rectangle bounds = e.CellBounds;
            using (Brush brush = new SolidBrush(selected
                ? System.Drawing.Color.FromArgb(185, 216, 241)
                : System.Drawing.Color.FromArgb(224, 236, 248)))
            {
                e.Graphics.FillRectangle(brush, bounds);
            }
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(151, 170, 192)))
            {
                e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                e.Graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 30, bounds.Right, bounds.Bottom - 30);
            }
            string text = axis.Axis;
            Rectangle textBounds = new Rectangle(bounds.Left + 2, bounds.Bottom - 29, bounds.Width - 4, 27);
            TextRenderer.DrawText(e.Graphics, text,
                matrix.ColumnHeadersDefaultCellStyle.Font ?? matrix.Font, textBounds,
                System.Drawing.Color.FromArgb(35, 48, 64),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        }

        /// <summary>
        /// Draws one labelled band per session across its three axis columns in the upper part of
        /// the header. It clips to the right of the frozen columns so that bands scrolled under
        /// them do not paint over the fixed headers.
        /// </summary>
        private void PaintMatrixGroupHeaders(object sender, PaintEventArgs e)
        {
            if (matrix.Columns.Count < 8 || matrix.ColumnHeadersHeight < 50) return;
            // Column 6 is the last frozen column; the right edge of its header rectangle is where
            // scrolling columns begin.
            Rectangle pinned = matrix.GetCellDisplayRectangle(6, -1, true);
            int pinnedRight = pinned.Right;
            var clipBounds = new Rectangle(
                pinnedRight,
                0,
                Math.Max(0, matrix.ClientSize.Width - pinnedRight),
                matrix.ColumnHeadersHeight - 30);
            if (clipBounds.Width <= 0) return;
            var graphicsState = e.Graphics.Save();
            e.Graphics.SetClip(clipBounds);
            try
            {
                // The step of 3 assumes every session contributes exactly three adjacent columns
                // starting at 7, as BindPage creates them.
                for (int i = 7; i + 2 < matrix.Columns.Count; i += 3)
                {
                    var firstColumn = matrix.Columns[i];
                    var axis = firstColumn.Tag as MatrixAxisColumn;
                    // Hidden baseline-source sessions are skipped. All three columns of a session
                    // share visibility, so testing the first one is enough.
                    if (axis == null || !firstColumn.Visible) continue;
                    Rectangle first = matrix.GetCellDisplayRectangle(i, -1, true);
                    Rectangle last = matrix.GetCellDisplayRectangle(i + 2, -1, true);
                    // A band partly scrolled under the frozen area is trimmed. For example, if the
                    // first axis column starts 40 pixels left of pinnedRight, the band starts at
                    // pinnedRight and keeps only its visible width.
                    int left = Math.Max(pinnedRight, first.Left);
                    int right = Math.Min(matrix.ClientSize.Width, last.Right);
                    if (right <= left) continue;
                    bool selected = selectedSessionIds.Contains(axis.Session.SessionId);
                    var bounds = new Rectangle(left, first.Top, right - left, matrix.ColumnHeadersHeight - 30);
                    using (Brush brush = new SolidBrush(selected
                        ? System.Drawing.Color.FromArgb(185, 216, 241)
                        : System.Drawing.Color.FromArgb(224, 236, 248)))
                    {
                        e.Graphics.FillRectangle(brush, bounds);
                    }
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(151, 170, 192)))
                    {
                        e.Graphics.DrawRectangle(pen, bounds.Left, bounds.Top, bounds.Width - 1, bounds.Height - 1);
                    }
                    // The two-line date and time label is joined into one line to fit the
                    // single-line band. EndEllipsis shortens it when the columns are narrow.
                    string text = (selected ? "✓ " : string.Empty) + axis.BaseLabel.Replace("\r\n", " ");
                    TextRenderer.DrawText(e.Graphics, text,
                        matrix.ColumnHeadersDefaultCellStyle.Font ?? matrix.Font,
                        new Rectangle(bounds.Left + 2, bounds.Top + 1, bounds.Width - 4, bounds.Height - 3),
                        System.Drawing.Color.FromArgb(35, 48, 64),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
                        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }
            finally
            {
                // Restores the clip region and any other graphics state, so the rest of the Paint
                // handlers draw unclipped.
                e.Graphics.Restore(graphicsState);
            }
        }

        /// <summary>
        /// A right click on a session header replaces the session selection with that session
        /// alone. It raises SessionSelectionChanged before SessionContextMenuRequested, so the menu
        /// handler already sees the new selection.
        /// </summary>
        private void HeaderClicked(object sender, DataGridViewCellMouseEventArgs args)
        {
            if (args.Button == MouseButtons.Right && args.ColumnIndex >= 7)
            {
                var axis = matrix.Columns[args.ColumnIndex].Tag as MatrixAxisColumn;
                if (axis == null) return;
                selectedSessionIds.Clear();
                selectedSessionIds.Add(axis.Session.SessionId);
                UpdateSessionHeaders();
                UpdateSelectionInfo();
                var changed = SessionSelectionChanged;
                if (changed != null) changed(this, EventArgs.Empty);
                var requested = SessionContextMenuRequested;
                if (requested != null) requested(this, EventArgs.Empty);
                return;
            }
            if (args.Button != MouseButtons.Left) return;
            if (args.ColumnIndex == 0)
            {
                // A left click on the checkbox header toggles all targets on the page. If every
                // one is already selected they are all removed; otherwise the missing ones are
                // added. For example, three visible with two selected leaves all three selected.
                var visibleIds = VisibleSeriesIds.ToArray();
                bool allSelected = visibleIds.Length > 0 && visibleIds.All(seriesId => selectedSeriesIds.Contains(seriesId));
                foreach (var seriesId in visibleIds)
                {
                    if (allSelected) selectedSeriesIds.Remove(seriesId); else selectedSeriesIds.Add(seriesId);
                }
                RefreshTargetSelectionCells();
                RaiseTargetSelectionChanged();
            }
            else if (args.ColumnIndex >= 7)
            {
                var axis = matrix.Columns[args.ColumnIndex].Tag as MatrixAxisColumn;
                if (axis == null) return;
                // HashSet.Add returns false when the id is already present, so the same click
                // removes it. This toggles one session at a time and keeps the others.
                if (!selectedSessionIds.Add(axis.Session.SessionId)) selectedSessionIds.Remove(axis.Session.SessionId);
                UpdateSessionHeaders();
                UpdateSelectionInfo();
                var handler = SessionSelectionChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raised for every data-row click. In a fixed column both the aggregate and the session
        /// are null, and in a session cell they come from the cell's MatrixCell and the column's
        /// session.
        /// </summary>
        private void CellClicked(object sender, DataGridViewCellEventArgs args)
        {
            if (args.RowIndex < 0) return;
            var target = matrix.Rows[args.RowIndex].Tag as MatrixTargetRow;
            if (target == null) return;
            var axis = args.ColumnIndex < 7 ? null : matrix.Columns[args.ColumnIndex].Tag as MatrixAxisColumn;
            var cell = args.ColumnIndex < 7 ? null : matrix.Rows[args.RowIndex].Cells[args.ColumnIndex].Tag as MatrixCell;
            // When the click has no aggregate the detail grid is cleared here. Otherwise loading
            // the rows is left to the AggregateSelected handler.
            if (cell == null || string.IsNullOrWhiteSpace(cell.AggregateId)) BindDetails(null);
            var handler = AggregateSelected;
            if (handler != null)
            {
                handler(this, new MatrixCellEventArgs
                {
                    AggregateId = cell == null ? null : cell.AggregateId,
                    SeriesId = target.SeriesId,
                    SessionId = axis == null ? null : axis.Session.SessionId
                });
            }
        }

        private void SeriesSelectionChanged(object sender, DataGridViewCellEventArgs args)
        {
            // Reacts only to the checkbox column and only to user edits; programmatic writes
            // happen with binding set.
            if (binding || args.RowIndex < 0 || args.ColumnIndex != 0) return;
            var target = matrix.Rows[args.RowIndex].Tag as MatrixTargetRow;
            if (target == null) return;
            // Convert.ToBoolean turns a null cell value into false, which removes the target from
            // the selection.
            bool selected = Convert.ToBoolean(matrix.Rows[args.RowIndex].Cells[0].Value);
            if (selected) selectedSeriesIds.Add(target.SeriesId); else selectedSeriesIds.Remove(target.SeriesId);
            RaiseTargetSelectionChanged();
        }

        /// <summary>
        /// Resets header text to the bare axis letter and sets the header background by selection.
        /// Header visual styles are turned off so the background setting is honoured, and the
        /// invalidate repaints both custom header painters.
        /// </summary>
        private void UpdateSessionHeaders()
        {
            foreach (DataGridViewColumn column in matrix.Columns)
            {
                var axis = column.Tag as MatrixAxisColumn;
                if (axis == null) continue;
                bool selected = selectedSessionIds.Contains(axis.Session.SessionId);
                column.HeaderText = axis.Axis;
                column.HeaderCell.Style.BackColor = selected
                    ? System.Drawing.Color.FromArgb(180, 215, 240) : System.Drawing.SystemColors.Control;
            }
            matrix.EnableHeadersVisualStyles = false;
            matrix.Invalidate();
        }

        private void UpdateSelectionInfo()
        {
            // A summary of the counts of both selection sets and the meaning of the current value
            // mode.
            sessionInfo.Text = selectedSeriesIds.Count.ToString() + " hedef · " +
                selectedSessionIds.Count.ToString() + " tarih grubu seçili · " +
                (valueMode.SelectedIndex == 1 ? "koordinatlar metre" : "fark = Okuma − Sıfır (mm)");
        }

        private void RaiseTargetSelectionChanged()
        {
            UpdateSelectionInfo();
            var handler = TargetSelectionChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void RefreshTargetSelectionCells()
        {
            // Sets binding so that writing the checkbox values does not loop back through
            // SeriesSelectionChanged.
            binding = true;
            try
            {
                foreach (DataGridViewRow row in matrix.Rows)
                {
                    var target = row.Tag as MatrixTargetRow;
                    if (target != null) row.Cells["Selected"].Value = selectedSeriesIds.Contains(target.SeriesId);
                }
            }
            finally
            {
                binding = false;
            }
        }

        /// <summary>
        /// Re-renders every session cell from the MatrixCell kept in its Tag. Only the value mode
        /// or precision changes; rows and columns stay as they are.
        /// </summary>
        private void RenderValues()
        {
            if (currentPage == null || matrix.Columns.Count < 7) return;
            matrix.SuspendLayout();
            try
            {
                foreach (DataGridViewRow row in matrix.Rows)
                {
                    for (int i = 7; i < matrix.Columns.Count; i++)
                    {
                        var cell = row.Cells[i].Tag as MatrixCell;
                        var axis = matrix.Columns[i].Tag as MatrixAxisColumn;
                        if (axis != null) BindSessionCell(row.Cells[i], cell, axis);
                    }
                }
                UpdateSelectionInfo();
            }
            finally
            {
                matrix.ResumeLayout();
            }
        }

        /// <summary>
        /// Reformats the zero columns and session cells and then rebinds the kept detail page. Each
        /// part runs only if it has been bound.
        /// </summary>
        private void RenderCoordinatePrecision()
        {
            if (currentPage != null && matrix.Columns.Count >= 7)
            {
                foreach (DataGridViewRow row in matrix.Rows)
                {
                    var target = row.Tag as MatrixTargetRow;
                    if (target == null) continue;
                    SetZeroCell(row.Cells["ZeroX"], target.ActiveZero, "X");
                    SetZeroCell(row.Cells["ZeroY"], target.ActiveZero, "Y");
                    SetZeroCell(row.Cells["ZeroZ"], target.ActiveZero, "Z");
                }
                RenderValues();
            }
            if (currentDetailPage != null) BindDetails(currentDetailPage);
        }

        /// <summary>
        /// The selection colour is a darker version of the status colour, so selected cells still
        /// show their status.
        /// </summary>
        private void BindSessionCell(DataGridViewCell gridCell, MatrixCell cell, MatrixAxisColumn axis)
        {
            gridCell.Value = CellValue(cell, axis.Axis);
            gridCell.ToolTipText = CellTooltip(cell, axis.Session);
            System.Drawing.Color baseColor = CellColor(cell);
            gridCell.Style.BackColor = baseColor;
            // Sets value, tooltip and colours together, so any of the re-render paths keeps all
            // three consistent.
            gridCell.Style.SelectionBackColor = System.Windows.Forms.ControlPaint.Dark(baseColor);
        }

        private string CellValue(MatrixCell cell, string axis)
        {
            // A missing cell or position always shows a dash, in either mode.
            if (cell == null || cell.Position == null) return "—";
            if (valueMode.SelectedIndex == 1)
            {
                return MonitoringDisplayPrecision.FormatCoordinate(Component(cell.Position, axis));
            }
            // A baseline resolution's difference is used first. The cell's own Difference is used
            // only when there is no resolution, and if both are missing the result is a dash.
            Coordinates difference = cell.Resolution == null
                ? cell.Difference
                : cell.Resolution.Difference;
            return difference == null
                ? "—"
                : Component(difference, axis).ToString("0.000",
                    CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Works out the current cell from state. It starts from the clamped scroll row and column,
        /// then prefers the row of the saved series and the first column of the saved session, and
        /// finally moves to the nearest visible column.
        /// </summary>
        private void RestorePosition(MonitoringViewState state)
        {
            if (matrix.Rows.Count == 0) return;
            // Clamped into the row range. For example, a saved row of 40 on a page with 25 rows
            // becomes 24.
            int rowIndex = Math.Min(Math.Max(0, state.ScrollRow), matrix.Rows.Count - 1);
            int preferredColumn = Math.Min(Math.Max(0, state.ScrollColumn), matrix.Columns.Count - 1);
            if (!string.IsNullOrWhiteSpace(state.CurrentSeriesId))
            {
                var row = matrix.Rows.Cast<DataGridViewRow>().FirstOrDefault(value =>
                {
                    var target = value.Tag as MatrixTargetRow;
                    return target != null && string.Equals(target.SeriesId, state.CurrentSeriesId, StringComparison.OrdinalIgnoreCase);
                });
                if (row != null) rowIndex = row.Index;
            }
            if (!string.IsNullOrWhiteSpace(state.CurrentSessionId))
            {
                // FirstOrDefault finds the session's X column, the first of its three.
                var column = matrix.Columns.Cast<DataGridViewColumn>().FirstOrDefault(value =>
                {
                    var axis = value.Tag as MatrixAxisColumn;
                    return axis != null && string.Equals(axis.Session.SessionId, state.CurrentSessionId, StringComparison.OrdinalIgnoreCase);
                });
                if (column != null) preferredColumn = column.Index;
            }
            int columnIndex = FindNearestVisibleColumn(preferredColumn);
            if (columnIndex < 0) return;
            matrix.CurrentCell = matrix.Rows[rowIndex].Cells[columnIndex];
            // Scrolling is set only once the grid is shown and has a handle. Frozen columns are
            // never made the first scrolled column; the current cell is set in either case.
            if (matrix.Visible && matrix.IsHandleCreated)
            {
                matrix.FirstDisplayedScrollingRowIndex = rowIndex;
                if (matrix.Columns[columnIndex].Visible && !matrix.Columns[columnIndex].Frozen)
                {
                    matrix.FirstDisplayedScrollingColumnIndex = columnIndex;
                }
            }
        }

        /// <summary>
        /// Shows or hides session columns by the baseline-source rule. The current cell is moved
        /// first, so it never stays in a column that is about to be hidden.
        /// </summary>
        private void ApplyBaselineSourceVisibility()
        {
            if (matrix.Columns.Count == 0) return;
            // With no current cell the position starts at row 0, column 0. That column is always
            // shown, so the current cell is then set to the top-left cell.
            int currentRow = matrix.CurrentCell == null ? 0 : matrix.CurrentCell.RowIndex;
            int currentColumn = matrix.CurrentCell == null ? 0 : matrix.CurrentCell.ColumnIndex;
            int replacementColumn = FindNearestVisibleColumn(currentColumn);
            if (matrix.Rows.Count > 0 && replacementColumn >= 0
                && (matrix.CurrentCell == null || replacementColumn != currentColumn))
            {
                currentRow = Math.Min(Math.Max(0, currentRow), matrix.Rows.Count - 1);
                matrix.CurrentCell = matrix.Rows[currentRow].Cells[replacementColumn];
            }
            matrix.SuspendLayout();
            try
            {
                foreach (DataGridViewColumn column in matrix.Columns)
                {
                    // Fixed columns, whose Tag is not a MatrixAxisColumn, are always visible; this
                    // must stay in step with ShouldShowColumn.
                    var axis = column.Tag as MatrixAxisColumn;
                    column.Visible = axis == null
                        || baselineSourcesVisible
                        || !baselineSourceSessionIds.Contains(axis.Session.SessionId);
                }
            }
            finally
            {
                matrix.ResumeLayout();
            }
        }

        /// <summary>
        /// Searches outward from the preferred index, trying the column to the right before the one
        /// to the left at each distance. For example, if columns 10–12 are hidden and 13 is shown,
        /// a preference of 11 finds nothing at distances 0 and 1 and returns 13 at distance 2. It
        /// returns -1 when no column qualifies.
        /// </summary>
        private int FindNearestVisibleColumn(int preferredColumnIndex)
        {
            if (matrix.Columns.Count == 0) return -1;
            // An out-of-range preference is clamped first, so a saved index larger than the new
            // column count still works.
            int preferred = Math.Min(Math.Max(0, preferredColumnIndex), matrix.Columns.Count - 1);
            for (int distance = 0; distance < matrix.Columns.Count; distance++)
            {
                int forwardIndex = preferred + distance;
                if (forwardIndex < matrix.Columns.Count
                    && ShouldShowColumn(matrix.Columns[forwardIndex].Tag as MatrixAxisColumn))
                {
                    return forwardIndex;
                }
                int backwardIndex = preferred - distance;
                if (backwardIndex >= 0 && backwardIndex != forwardIndex
                    && ShouldShowColumn(matrix.Columns[backwardIndex].Tag as MatrixAxisColumn))
                {
                    return backwardIndex;
                }
            }
            return -1;
        }

        /// <summary>
        /// The visibility rule used for planning; ApplyBaselineSourceVisibility applies the same
        /// test to the columns themselves.
        /// </summary>
        private bool ShouldShowColumn(MatrixAxisColumn axis)
        {
            return axis == null
                || baselineSourcesVisible
                || !baselineSourceSessionIds.Contains(axis.Session.SessionId);
        }

        private void RequestDetailPage(int offset)
        {
            // Ignored when no detail page is bound or the offset is negative.
            if (string.IsNullOrWhiteSpace(detailAggregateId) || offset < 0) return;
            // A forward step is dropped if the last page reported no more rows. Backward steps and
            // reloads of the same offset still go through.
            if (offset > detailOffset && !detailHasMore) return;
            var handler = DetailPageRequested;
            if (handler != null)
            {
                handler(this, new ObservationPageRequestEventArgs
                {
                    AggregateId = detailAggregateId,
                    Offset = offset
                });
            }
        }

        /// <summary>
        /// Sizes columns to the cells now on screen, then caps the widths: 180 pixels for fixed
        /// columns and 150 for session columns.
        /// </summary>
        private void FitVisibleColumns()
        {
            matrix.SuspendLayout();
            try
            {
                matrix.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
                foreach (DataGridViewColumn column in matrix.Columns) column.Width = Math.Min(column.Width, column.Index < 7 ? 180 : 150);
            }
            finally { matrix.ResumeLayout(); }
        }

        /// <summary>
        /// Builds a header label for each session: its measured time in the display time zone, on
        /// two lines. Sessions sharing the same label to the second get " #1", " #2" and so on, in
        /// order of time, then revision, then id.
        /// </summary>
        private Dictionary<string, string> SessionLabels(IReadOnlyList<MatrixSessionColumn> sessions)
        {
            var ordered = sessions.OrderBy(item => item.MeasuredTime)
                .ThenBy(item => item.Revision)
                .ThenBy(item => item.SessionId, StringComparer.OrdinalIgnoreCase).ToArray();
            // ToDictionary throws if two sessions share an id, ignoring case.
            var baseLabels = ordered.ToDictionary(
                item => item.SessionId,
                item => TimeZoneInfo.ConvertTime(item.MeasuredTime, displayTimeZone)
                    .ToString("dd.MM.yyyy\r\nHH:mm:ss"),
                StringComparer.OrdinalIgnoreCase);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Grouping runs over the ordered array, and GroupBy keeps that order within each
            // group, so the numbering follows revision and then id.
            foreach (var group in ordered.GroupBy(item => baseLabels[item.SessionId], StringComparer.OrdinalIgnoreCase))
            {
                var groupSessions = group.ToArray();
                for (int i = 0; i < groupSessions.Length; i++)
                    result[groupSessions[i].SessionId] = group.Key + (groupSessions.Length > 1 ? " #" + (i + 1) : string.Empty);
            }
            return result;
        }

        private static string SessionHeader(MatrixAxisColumn axis, bool selected)
        {
            return (selected ? "✓ " : string.Empty) + axis.BaseLabel + "\r\n" + axis.Axis;
        }

        /// <summary>
        /// The base text holds the coordinates, used/total counts, quality and file. One baseline
        /// line is then added, checked in this order: no resolution or no baseline, pre-baseline,
        /// baseline source with a difference, any other relation with a difference, and otherwise
        /// no applicable zero.
        /// </summary>
        private static string CellTooltip(MatrixCell cell, MatrixSessionColumn session)
        {
            string file = string.IsNullOrWhiteSpace(session.OriginalFileName) ? string.Empty : "\r\nDosya=" + session.OriginalFileName;
            // A missing cell or position gives only the missing-target text plus the file line.
            if (cell == null || cell.Position == null) return MissingTargetText + "." + file;
            string text = "X=" + MonitoringDisplayPrecision.FormatCoordinate(cell.Position.X) + " m\r\nY=" + MonitoringDisplayPrecision.FormatCoordinate(cell.Position.Y)
                + " m\r\nZ=" + MonitoringDisplayPrecision.FormatCoordinate(cell.Position.Z) + " m\r\nKullanılan/toplam=" + cell.UsedCount
                + "/" + cell.TotalCount + "\r\nKalite=" + cell.QualityCode + file;
            BaselineResolution resolution = cell.Resolution;
            if (resolution == null || resolution.Relation == BaselineRelation.NoBaseline)
            {
                text += "\r\nSıfır tanımlı değil.";
            }
            else if (resolution.Relation == BaselineRelation.PreBaseline)
            {
                // Pre-baseline cells name the active baseline set but show no differences.
                text += "\r\nSıfır öncesi; deformasyon hesaplanmadı.\r\nAktif sıfır=" + cell.ActiveBaselineSetId;
            }
            else if (resolution.Relation == BaselineRelation.BaselineSource && resolution.Difference != null)
            {
                text += "\r\nAktif sıfırın kaynak ölçümüdür." + DifferenceTooltip(resolution.Difference)
                    + "\r\nAktif sıfır=" + cell.ActiveBaselineSetId;
            }
            else if (resolution.Difference != null)
            {
                // An ordinary difference names the baseline set actually applied and its coverage,
                // not the active set.
                text += DifferenceTooltip(resolution.Difference)
                    + "\r\nSıfır=" + cell.BaselineSetId + " (" + cell.BaselineCoverage + ")";
            }
            else
            {
                text += "\r\nBu tarihte uygulanabilir sıfır yok.";
            }
            return text;
        }

        private static string DifferenceTooltip(Coordinates difference)
        {
            // Each component is formatted to three decimals with the current culture and labelled
            // in millimetres.
            return "\r\nΔX=" + difference.X.ToString("0.000", CultureInfo.CurrentCulture)
                + " mm\r\nΔY=" + difference.Y.ToString("0.000", CultureInfo.CurrentCulture)
                + " mm\r\nΔZ=" + difference.Z.ToString("0.000", CultureInfo.CurrentCulture) + " mm";
        }

        /// <summary>
        /// Chooses the background by priority. Missing data comes first, then a Warning or
        /// LegacyNoRaw quality code, which outranks every baseline state. Next are baseline source
        /// (same shade as the zero columns), no baseline, pre-baseline, single and partial
        /// coverage, and finally the default.
        /// </summary>
        private static System.Drawing.Color CellColor(MatrixCell cell)
        {
            if (cell == null || cell.Position == null) return System.Drawing.Color.FromArgb(244, 244, 244);
            if (string.Equals(cell.QualityCode, "Warning", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cell.QualityCode, "LegacyNoRaw", StringComparison.OrdinalIgnoreCase))
            {
                return System.Drawing.Color.FromArgb(255, 242, 204);
            }
            if (cell.Resolution != null && cell.Resolution.Relation == BaselineRelation.BaselineSource)
                return System.Drawing.Color.FromArgb(221, 235, 247);
            if (cell.Resolution == null || cell.Resolution.Relation == BaselineRelation.NoBaseline)
                return System.Drawing.Color.FromArgb(235, 230, 247);
            if (cell.Resolution.Relation == BaselineRelation.PreBaseline)
                return System.Drawing.Color.FromArgb(242, 242, 242);
            if (cell.BaselineCoverage.GetValueOrDefault() == CoverageCode.Single)
                return System.Drawing.Color.FromArgb(252, 229, 205);
            // Partial coverage uses the same shade as the quality warning above, so the two are
            // told apart only by the tooltip.
            if (cell.BaselineCoverage.GetValueOrDefault() == CoverageCode.Partial)
                return System.Drawing.Color.FromArgb(255, 242, 204);
            return System.Drawing.Color.FromArgb(226, 239, 218);
        }

        /// <summary>
        /// Fills one zero column and its tooltip. A target without an active zero shows a dash.
        /// </summary>
        private static void SetZeroCell(DataGridViewCell cell, Coordinates zero, string axis)
        {
            cell.Value = zero == null
                ? "—"
                : MonitoringDisplayPrecision.FormatCoordinate(Component(zero, axis));
            cell.ToolTipText = zero == null ? "Bu hedef için aktif sıfır bulunmuyor." : "Aktif sıfır koordinatı";
        }

        private static double Component(Coordinates value, string axis)
        {
            // Any axis text other than "X" or "Y" returns the Z component.
            if (axis == "X") return value.X;
            if (axis == "Y") return value.Y;
            return value.Z;
        }

        private static void ReplaceSet(HashSet<string> target, IEnumerable<string> values)
        {
            // A null sequence leaves the set empty. The comparer of target is kept, so duplicates
            // that differ only in case fold into one entry.
            target.Clear();
            foreach (var value in values ?? new string[0]) target.Add(value);
        }

        private static string CellKey(string seriesId, string sessionId)
        {
            // The separator character keeps pairs such as "ab"+"c" and "a"+"bc" apart. This holds
            // unless an id itself contains that character.
            return seriesId + "\u001F" + sessionId;
        }

        /// <summary>
        /// Every column made here is frozen, and its minimum width is capped at 60 pixels. Session
        /// columns are built separately and are not frozen.
        /// </summary>
        private static DataGridViewTextBoxColumn TextColumn(string name, string header, int width, bool readOnly)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                MinimumWidth = Math.Min(width, 60),
                Frozen = true,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
        }

        private static BufferedGrid CreateGrid()
        {
            return new BufferedGrid
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false,
                AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = System.Drawing.Color.White,
                BorderStyle = BorderStyle.Fixed3D,
                RowHeadersVisible = false,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText
            };
        }

        /// <summary>
        /// Stored in the Tag of each session column. It links the column to its session, its axis
        /// letter and the label shared across the triple.
        /// </summary>
        private sealed class MatrixAxisColumn
        {
            internal MatrixSessionColumn Session { get; set; }
            internal string Axis { get; set; }
            internal string BaseLabel { get; set; }
        }

        /// <summary>
        /// DoubleBuffered is protected on controls, so a subclass is needed to switch it on for the
        /// grids.
        /// </summary>
        private sealed class BufferedGrid : DataGridView
        {
            internal BufferedGrid()
            {
                DoubleBuffered = true;
            }
        }
    }
}
