/*
 * Lets the user choose physical monitoring targets from a catalog, narrow them by group and search
 * text, and plot their deformation samples for a date range, with statistics dialogs, CSV, Excel,
 * PDF and PNG exports, and chart style management. Workspace reads run on Task.Run and land in
 * fields such as catalog, groups and plottedSamples. Each async command captures the database
 * path, and usually a version counter, before awaiting, so a result that arrives after a project
 * switch or a newer request is dropped. Checked targets live in selectedIds apart from the grid,
 * which RefreshTargetRows rebuilds from the catalog, and highlighted rows decide which series the
 * chart emphasises. A shared busy flag keeps the long-running commands from overlapping, and the
 * nested preview form pages a virtual-mode table of zero coordinates, readings and differences.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Analysis;
using _valmeTia.MonitoringModulu.Application;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Reporting;

namespace _valmeTia.MonitoringModulu.UI
{
    /// <summary>
    /// ProjectChanged discards all per-project state (selections, samples, alarm data, chart
    /// contents), and RefreshAsync then loads groups, catalog and the session date range for
    /// whatever database path the workspace currently holds.
    /// </summary>
    internal sealed class MonitoringTargetDashboard : UserControl
    {
        private readonly MonitoringWorkspace workspace;
        private readonly ComboBox groupFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 254 };
        private readonly ComboBox timeScale = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        private readonly TextBox search = new TextBox { Width = 165 };
        private readonly CheckBox history = new CheckBox { Text = "Geçmiş hedef sürümleri", AutoSize = true };
        /// <summary>
        /// The start defaults to midnight 30 days before today and the end to the next midnight;
        /// the end is exclusive, so readings taken at any time today still fall inside the default
        /// range.
        /// </summary>
        private readonly DateTimePicker from = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Width = 160, Value = DateTime.Today.AddDays(-30) };
        private readonly DateTimePicker until = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Width = 160, Value = DateTime.Today.AddDays(1) };
        private readonly DataGridView targets = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Color.White,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            AutoGenerateColumns = false
        };
        private readonly MonitoringTargetChart chart = new MonitoringTargetChart();
        /// <summary>
        /// Loaded once at construction and then replaced as a whole by presets, imported styles or
        /// the settings dialog; every replacement is pushed to the main chart with
        /// ConfigureAppearance and copied into any chart built later.
        /// </summary>
        private TargetChartVisualSettings visualSettings = TargetChartVisualSettings.Load();
        /// <summary>
        /// Unit and layout for the zero/reading table; the preview form writes changes back through
        /// callbacks, so the next preview and the toolbar Excel export start from the user's last
        /// choice.
        /// </summary>
        private TargetDifferenceUnit tableDifferenceUnit = TargetDifferenceUnit.Millimetre;
        private TargetTableLayout tableLayout = TargetTableLayout.CoordinatesAndDifferences;
        /// <summary>
        /// Shared by reference with every preview form, which edits it in place, so table options
        /// persist for the lifetime of this control.
        /// </summary>
        private readonly TargetTableViewOptions tableOptions = new TargetTableViewOptions();
        private readonly Label status = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            AutoEllipsis = true,
            Padding = new Padding(10, 8, 4, 0),
            BackColor = Color.FromArgb(238, 243, 248)
        };
        /// <summary>
        /// Checked targets keyed by TargetId, ignoring case. The set outlives filtering and grid
        /// rebuilds because each rebuild derives the checkbox column from it, so it can hold
        /// targets that are not currently listed.
        /// </summary>
        private readonly HashSet<string> selectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Targets whose rows are highlighted (not checked); RefreshTargetRows uses it to restore
        /// the highlight after it clears and refills the rows.
        /// </summary>
        private readonly HashSet<string> focusedTargetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Incremented on every focus lookup and on project change, so a series-id lookup that
        /// finishes late sees a different value and leaves the chart alone.
        /// </summary>
        private int focusRequestVersion;
        /// <summary>
        /// binding suppresses grid and combo handlers while rows or group items are filled in code;
        /// busy marks a running long command; hasRenderedOnce allows a group change to replot by
        /// itself only after the user has plotted once.
        /// </summary>
        private bool binding, busy, hasRenderedOnce;
        /// <summary>
        /// Series ids and target names of the highlighted targets; they are reapplied after each
        /// plot and copied into the fullscreen chart and the component panels.
        /// </summary>
        private string[] focusedSeriesIds = new string[0], focusedTargetNames = new string[0];
        private IReadOnlyList<MonitoringTargetCatalogItem> catalog = new MonitoringTargetCatalogItem[0];
        private IReadOnlyList<MonitoringTargetGroup> groups = new MonitoringTargetGroup[0];
        /// <summary>
        /// Shared by RefreshAsync, PlotAsync and both zero/reading table commands; each increments
        /// it, so whichever started last is the one whose result is applied.
        /// </summary>
        private int requestVersion;
        /// <summary>
        /// Database path of the last catalog load; a load for a different path counts as a new
        /// project and clears the checked targets. ProjectChanged sets it to null to force that
        /// case.
        /// </summary>
        private string projectKey;
        /// <summary>
        /// Samples of the last successful plot. The PDF export and the fullscreen view refuse to
        /// run while it is empty and build their charts from it rather than from the current
        /// selection.
        /// </summary>
        private IReadOnlyList<ReportSample> plottedSamples = new ReportSample[0];
        /// <summary>
        /// Alarm profiles keyed by region id and region display names, captured together with
        /// plottedSamples so the PDF and fullscreen charts show the same limits as the plotted
        /// chart.
        /// </summary>
        private IReadOnlyDictionary<string, RegionAlarmProfile> alarmProfiles = new Dictionary<string, RegionAlarmProfile>();
        private IReadOnlyDictionary<string, string> alarmNames = new Dictionary<string, string>();
        /// <summary>
        /// Empty until a logo is chosen; the value is passed to the PDF exporter unchanged.
        /// </summary>
        private string reportLogoPath = string.Empty;
        /// <summary>
        /// Checked exactly when the zero mode is BaselineDates. synchronizingDateToggle stops
        /// code-driven changes from running its handler, and previousUndatedZeroMode is the mode
        /// restored when the user unchecks it.
        /// </summary>
        private CheckBox datedBaselineToggle;
        private bool synchronizingDateToggle;
        private TargetZeroMode previousUndatedZeroMode = TargetZeroMode.PerTarget;

        internal MonitoringTargetDashboard(MonitoringWorkspace source)
        {
            // A null workspace is rejected at once because every command reads its database path
            // and time zone.
            workspace = source ?? throw new ArgumentNullException("source");
            Dock = DockStyle.Fill; Font = new Font("Segoe UI", 9F); BackColor = Color.White;
            // Appearance is applied before any data exists so the first SetData already renders
            // with the saved style.
            chart.ConfigureAppearance(visualSettings);
            // Column 0 is the checkbox column; the click, header, value-changed and formatting
            // logic all test ColumnIndex == 0 and read Cells[0], so it has to stay first.
            targets.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "✓", Width = 44, SortMode = DataGridViewColumnSortMode.NotSortable });
            targets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Target", HeaderText = "Hedef", Width = 140, ReadOnly = true });
            targets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Region", HeaderText = "Bölge", Width = 100, ReadOnly = true });
            targets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Stations", HeaderText = "Ölçen istasyonlar", Width = 220, ReadOnly = true });
            targets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Group", HeaderText = "Gruplar", Width = 145, ReadOnly = true });
            targets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "Açıklama", Width = 160, ReadOnly = true });
            targets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Version", HeaderText = "Sürüm", Width = 55, ReadOnly = true });
            targets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Active", HeaderText = "Aktif seri", Width = 75, ReadOnly = true });
            // Commits the checkbox edit on the click itself; without it CellValueChanged would
            // fire only when the cell loses focus and selectedIds would lag behind what the user
            // sees.
            targets.CellContentClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && e.ColumnIndex == 0) targets.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Row highlight (not the checkbox) drives chart focus; the handler is async void
            // through the delegate, so exceptions surface only inside
            // FocusSelectedTargetRowsAsync, which catches them.
            targets.SelectionChanged += async delegate { await FocusSelectedTargetRowsAsync(); };
            targets.ColumnHeaderMouseClick += delegate(object s, DataGridViewCellMouseEventArgs e)
            {
                if (e.ColumnIndex != 0) return;
                // Clicking the checkbox header unchecks all listed rows when every one is already
                // checked and checks them all otherwise. Example: 3 listed rows, 2 checked, gives
                // all = false and ToggleVisible(true). An empty list makes All return true, so
                // ToggleVisible(false) runs over no rows.
                bool all = targets.Rows.Cast<DataGridViewRow>().Where(delegate(DataGridViewRow row) { return row.Tag is MonitoringTargetCatalogItem; }).All(delegate(DataGridViewRow row) { return selectedIds.Contains(((MonitoringTargetCatalogItem)row.Tag).TargetId); });
                ToggleVisible(!all);
            };
            targets.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Ctrl+A checks every listed row instead of the grid's own select-all;
                // SuppressKeyPress keeps the grid from also handling the key.
                if (e.Control && e.KeyCode == Keys.A) { ToggleVisible(true); e.SuppressKeyPress = true; e.Handled = true; }
                else if (e.KeyCode == Keys.Space && targets.SelectedRows.Count > 0)
                {
                    // Space treats the highlighted rows as one unit: if any of them is unchecked,
                    // all are checked; only when every one is already checked are they all
                    // unchecked.
                    bool selectAll = targets.SelectedRows.Cast<DataGridViewRow>().Any(delegate(DataGridViewRow row) { return row.Tag is MonitoringTargetCatalogItem && !selectedIds.Contains(((MonitoringTargetCatalogItem)row.Tag).TargetId); });
                    foreach (DataGridViewRow row in targets.SelectedRows)
                    {
                        MonitoringTargetCatalogItem item = row.Tag as MonitoringTargetCatalogItem;
                        if (item == null) continue;
                        if (selectAll) selectedIds.Add(item.TargetId); else selectedIds.Remove(item.TargetId);
                    }
                    // The rows are rebuilt so the checkbox cells reflect the new contents of
                    // selectedIds.
                    RefreshTargetRows(); e.SuppressKeyPress = true; e.Handled = true;
                }
            };
            targets.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Ignored while RefreshTargetRows is filling rows, since those values come from
                // selectedIds already; only the checkbox column counts.
                if (binding || e.RowIndex < 0 || e.ColumnIndex != 0) return;
                MonitoringTargetCatalogItem item = targets.Rows[e.RowIndex].Tag as MonitoringTargetCatalogItem;
                if (item == null) return;
                // Convert.ToBoolean turns a null cell value into false, so an empty cell counts as
                // unchecked.
                if (Convert.ToBoolean(targets.Rows[e.RowIndex].Cells[0].Value)) selectedIds.Add(item.TargetId); else selectedIds.Remove(item.TargetId);
                // A checkbox change only updates the counts; the chart changes when the user plots
                // again.
                UpdateStatus();
            };
            // The binding test skips the index changes RefreshAsync causes while refilling the
            // combo. Otherwise the list is rebuilt, and the chart is redrawn only if nothing else
            // is running and the user has plotted before.
            groupFilter.SelectedIndexChanged += async delegate { if (binding) return; RefreshTargetRows(); if (!busy && hasRenderedOnce) await PlotAsync(); };
            // Filters on every keystroke; checked targets stay in selectedIds even when the filter
            // hides them.
            search.TextChanged += delegate { RefreshTargetRows(); };
            // SelectedIndex is cast straight to TargetChartMode here and in every chart call, so
            // this item order has to match the enum's numeric values; index 0 must be TimeX, which
            // ProjectChanged also assumes.
            mode.Items.AddRange(new object[] { "X değişimi / Zaman", "Y değişimi / Zaman", "Z değişimi / Zaman", "3B toplam / Zaman", "XYZ bileşenleri / Zaman", "XY yatay iz", "XZ düzlem izi", "YZ düzlem izi", "XYZ izometrik izdüşüm", "Zaman / X değişimi", "Zaman / Y değişimi", "Zaman / Z değişimi", "X koordinatı / X0 sıfır hatları", "Y koordinatı / Y0 sıfır hatları", "Z koordinatı / Z0 sıfır hatları" }); mode.SelectedIndex = 0;
            timeScale.Items.AddRange(new object[] { "Gün", "Hafta", "Ay", "Yıl" }); timeScale.SelectedIndex = 0;
            // Mode and time-scale changes only re-render the samples the chart already holds; no
            // data is reloaded.
            mode.SelectedIndexChanged += delegate { chart.SetMode((TargetChartMode)mode.SelectedIndex, Convert.ToString(timeScale.SelectedItem)); };
            timeScale.SelectedIndexChanged += delegate { chart.SetMode((TargetChartMode)mode.SelectedIndex, Convert.ToString(timeScale.SelectedItem)); };
            FlowLayoutPanel selection = ToolBar();
            selection.Controls.Add(Label("Hedef grubu")); selection.Controls.Add(groupFilter);
            AddButton(selection, "+ Grup", async delegate { await CreateGroupAsync(); });
            AddButton(selection, "Gruba ekle", async delegate { await AssignGroupAsync(true); });
            AddButton(selection, "Gruptan çıkar", async delegate { await AssignGroupAsync(false); });
            AddButton(selection, "Grubu sil", async delegate { await DeleteGroupAsync(); });
            AddButton(selection, "Yenile", async delegate { await RefreshAsync(); });
            AddButton(selection, "Logo seç…", ChooseLogoAsync);
            AddButton(selection, "PDF rapor", ExportPdfAsync);
            FlowLayoutPanel searchBar = ToolBar();
            searchBar.Controls.Add(Label("Hedef ara"));
            searchBar.Controls.Add(search);
            // Adds every catalog target, including those hidden by the group filter or search,
            // unlike the visible-only commands beside it.
            AddButton(searchBar, "Tümünü seç", delegate { foreach (MonitoringTargetCatalogItem item in catalog) selectedIds.Add(item.TargetId); RefreshTargetRows(); return Task.CompletedTask; });
            AddButton(searchBar, "Görünenleri seç", delegate { ToggleVisible(true); return Task.CompletedTask; });
            // HashSet.Add returns false when the id is already present, and that case removes it,
            // so each listed row flips its state; rows hidden by the filter are left alone.
            AddButton(searchBar, "Ters seçim", delegate { foreach (DataGridViewRow row in targets.Rows) { MonitoringTargetCatalogItem item = row.Tag as MonitoringTargetCatalogItem; if (item == null) continue; if (!selectedIds.Add(item.TargetId)) selectedIds.Remove(item.TargetId); } RefreshTargetRows(); return Task.CompletedTask; });
            AddButton(searchBar, "Seçimleri temizle", delegate { selectedIds.Clear(); RefreshTargetRows(); return Task.CompletedTask; });
            // The history flag changes which target versions the catalog returns, so the whole
            // catalog is reloaded.
            searchBar.Controls.Add(history); history.CheckedChanged += async delegate { await RefreshAsync(); };
            AddButton(searchBar, "Tabloyu görüntüle", ShowZeroReadingTableAsync);
                AddButton(searchBar, "Sıfır / okuma tablosu (Excel)", ExportZeroReadingTableAsync);
            FlowLayoutPanel range = ToolBar();
            Button fullscreenButton = new Button { Text = "⛶", Font = new Font("Segoe UI Symbol", 15F, FontStyle.Bold), Width = 37, Height = 29, FlatStyle = FlatStyle.System, AccessibleName = "Grafiği tam ekran aç" };
            fullscreenButton.Click += async delegate(object sender, EventArgs args) { await OpenFullscreenAsync(); };
            new ToolTip().SetToolTip(fullscreenButton, "Grafiği tam ekran aç / ESC ile kapat"); range.Controls.Add(fullscreenButton);
            AddButton(range, "Grafik ayarları ⚙", ConfigureGraphAsync);
            AddButton(range, "Alarm limitleri", delegate { ShowAlarmLimits(chart, FindForm()); return Task.CompletedTask; });
            range.Controls.Add(Label("Başlangıç")); range.Controls.Add(from); range.Controls.Add(Label("Bitiş (hariç)")); range.Controls.Add(until);
            AddButton(range, "Tüm oturum tarihlerini kapsa", FitAllSessionDatesAsync);
            range.Controls.Add(Label("Grafik")); range.Controls.Add(mode); range.Controls.Add(Label("Zaman ölçeği")); range.Controls.Add(timeScale);
            // Taller than the other toolbars so the 44-pixel draw button fits.
            range.Height = 56;
            Button drawButton = new Button
            {
                Text = "HEDEFLERİ ÇİZ",
                AutoSize = false,
                Width = 224,
                Height = 44,
                Margin = new Padding(8, 2, 8, 2),
                Padding = new Padding(9, 0, 12, 0),
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                BackColor = Color.FromArgb(27, 73, 163),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
                AccessibleName = "Seçilen hedefleri grafikte çiz"
            };
            drawButton.FlatAppearance.BorderColor = Color.FromArgb(19, 54, 136);
            drawButton.FlatAppearance.BorderSize = 1;
            drawButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(43, 93, 198);
            drawButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(20, 58, 142);
            // The generated bitmap is disposed when the button is disposed.
            Bitmap drawIcon = CreateVividChartIcon(); drawButton.Image = drawIcon; drawButton.Disposed += delegate { drawIcon.Dispose(); };
            drawButton.ImageAlign = ContentAlignment.MiddleLeft;
            drawButton.TextAlign = ContentAlignment.MiddleCenter;
            drawButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            new ToolTip().SetToolTip(drawButton, "İşaretli hedefleri seçili tarihlerde ve grafik görünümünde çiz");
            drawButton.Click += async delegate { await PlotAsync(); }; range.Controls.Add(drawButton);
            AddButton(range, "Grafiği PNG kaydet", SavePngAsync);
            FlowLayoutPanel analysis = ToolBar();
            AddButton(analysis, "İstatistikler", ShowTargetStatisticsAsync);
            AddButton(analysis, "Üç satırlı CSV", delegate { return ExportLegacyCsvAsync(false); });
            AddButton(analysis, "Ayrıntılı CSV", delegate { return ExportLegacyCsvAsync(true); });
            AddButton(analysis, "Sıfır kaynakları", ShowBaselineSourcesAsync);
            AddButton(analysis, "Sıfır geçmişi", ShowBaselineHistoryAsync);
            AddButton(analysis, "X / Y / Z / 3B panelleri", ShowComponentPanelsAsync);
            datedBaselineToggle = new CheckBox{Text="Sıfır tarihlerini göster",AutoSize=true,Padding=new Padding(8,7,0,0)};
            // When the saved settings already use BaselineDates there is no undated mode to return
            // to, so unchecking the toggle falls back to PerTarget.
            previousUndatedZeroMode=visualSettings.ZeroMode==TargetZeroMode.BaselineDates?TargetZeroMode.PerTarget:visualSettings.ZeroMode;
            datedBaselineToggle.Checked=visualSettings.ZeroMode==TargetZeroMode.BaselineDates;
            datedBaselineToggle.CheckedChanged+=delegate
            {
                // Set by SynchronizeDateToggle while it updates the checkbox from new settings;
                // running here then would overwrite previousUndatedZeroMode and save again.
                if(synchronizingDateToggle)return;
                if(datedBaselineToggle.Checked)
                {
                    // The undated mode is remembered only when it is not BaselineDates, so
                    // checking and unchecking repeatedly returns to the user's real earlier
                    // choice.
                    if(visualSettings.ZeroMode!=TargetZeroMode.BaselineDates)previousUndatedZeroMode=visualSettings.ZeroMode;
                    visualSettings.ZeroMode=TargetZeroMode.BaselineDates;
                }
                else visualSettings.ZeroMode=previousUndatedZeroMode;
                chart.ConfigureAppearance(visualSettings);
                // The chart is already updated at this point; a failed save only loses the setting
                // for later sessions and is reported in the status bar.
                try{visualSettings.Save();}catch(Exception ex){status.Text="Grafik görünümü kaydedilemedi: "+ex.Message;}
            };
            analysis.Controls.Add(datedBaselineToggle);
            FlowLayoutPanel chartToolbar = ToolBar();
            AddChartNavigationControls(chartToolbar, chart);
            chartToolbar.Controls.Add(Label("Hazır stil"));
            ComboBox styles = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 146, Height = 28 };
            styles.Items.AddRange(new object[] { "Hazır stil seç…", "1 · Klasik", "2 · Minimal", "3 · Teknik", "4 · Canlı sunum", "5 · Kontrast" });
            styles.SelectedIndex = 0;
            styles.SelectedIndexChanged += delegate(object sender, EventArgs args)
            {
                // Index 0 is the placeholder entry, so presets are numbered from SelectedIndex −
                // 1; choosing the fourth item (index 3) loads Preset(2).
                if (styles.SelectedIndex < 1) return;
                try
                {
                    visualSettings = TargetChartVisualSettings.Preset(styles.SelectedIndex - 1);
                    // The toggle is synchronised before saving so it matches the preset's zero
                    // mode even if the save then throws and ShowError reports it.
                    chart.ConfigureAppearance(visualSettings);SynchronizeDateToggle();
                    visualSettings.Save();
                    status.Text = "Hazır grafik stili uygulandı ve sonraki açılışlar için kaydedildi.";
                }
                catch (Exception ex) { ShowError(ex); }
            };
            chartToolbar.Controls.Add(styles);
            AddButton(chartToolbar, "Stili dışa aktar", ExportChartStyleAsync);
            AddButton(chartToolbar, "Stili içe aktar", ImportChartStyleAsync);
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Size = new Size(1100, 700), SplitterDistance = 385, Panel1MinSize = 260, Panel2MinSize = 350 };
            split.Panel1.Controls.Add(targets); split.Panel2.Controls.Add(chart);
            FlowLayoutPanel chartActions = ToolBar();
            chartActions.Dock = DockStyle.Bottom;
            chartActions.Height = 34;
            AddButton(chartActions, "⛶  Zoom Extents", delegate { chart.ZoomExtents(); return Task.CompletedTask; });
            chartActions.Controls.Add(Label("Grafikte çift tık: Zoom Extents"));
            split.Panel2.Controls.Add(chartActions);
            // 214 pixels hold four 38-pixel toolbars and the 56-pixel range bar (4 × 38 + 56 =
            // 208) plus a little slack.
            Panel header = new Panel { Dock = DockStyle.Top, Height = 214 };
            chartToolbar.Dock = DockStyle.Top;
            analysis.Dock = DockStyle.Top;
            range.Dock = DockStyle.Top;
            searchBar.Dock = DockStyle.Top;
            selection.Dock = DockStyle.Top;

            // Controls docked to the same edge are laid out in reverse z-order, so the last one
            // added (selection) ends up at the very top and chartToolbar at the bottom of the
            // header.
            header.Controls.Add(chartToolbar);
            header.Controls.Add(analysis);
            header.Controls.Add(range);
            header.Controls.Add(searchBar);
            header.Controls.Add(selection);
            // The fill split is added first so the status bar and header, added after it, take
            // their edges before it fills the remainder.
            Controls.Add(split); Controls.Add(status); Controls.Add(header);
            status.Text = "Proje açıldıktan sonra hedef grupları ve okumalar yüklenebilir.";
        }

        internal void ProjectChanged()
        {
            // focusRequestVersion is incremented so a focus lookup still running for the old
            // project discards its result; projectKey becomes null so the next RefreshAsync clears
            // selections as a new project.
            projectKey = null;focusRequestVersion++;selectedIds.Clear();focusedTargetIds.Clear();focusedSeriesIds=new string[0];focusedTargetNames=new string[0];chart.SetFocusedSeriesIds(null,null);catalog = new MonitoringTargetCatalogItem[0];groups = new MonitoringTargetGroup[0];
            plottedSamples = new ReportSample[0];hasRenderedOnce=false;alarmProfiles=new Dictionary<string,RegionAlarmProfile>();alarmNames=new Dictionary<string,string>();
            // Setting mode back to index 0 raises its change handler and calls SetMode before
            // SetData below clears the chart.
            targets.Rows.Clear();groupFilter.Items.Clear();from.Value = DateTime.Today.AddDays(-30);until.Value = DateTime.Today.AddDays(1);mode.SelectedIndex=0;
            // Null samples with UTC clear the chart until data from the new project is plotted.
            chart.SetData(null,TargetChartMode.TimeX,"Gün",TimeZoneInfo.Utc);
        }

        /// <summary>
        /// Turns a session time span into picker values in the project zone. If the first session
        /// is on day D at 14:30 and the last on day E at 09:00, from becomes D 00:00 and the
        /// exclusive until becomes E+1 00:00, so the last day is included.
        /// </summary>
        private void ApplyMatrixDateExtent(Tuple<DateTimeOffset, DateTimeOffset> extent)
        {
            if (extent == null) return;
            TimeZoneInfo zone = workspace.ProjectTimeZone;
            DateTime first = TimeZoneInfo.ConvertTime(extent.Item1, zone).Date;
            DateTime last = TimeZoneInfo.ConvertTime(extent.Item2, zone).Date;
            // Guards AddDays against running past DateTime.MaxValue when the last date is the
            // final representable day.
            DateTime until = last < DateTime.MaxValue.Date ? last.AddDays(1) : DateTime.MaxValue.Date;
            // Keeps the range non-empty when the conversion gives an end on or before the start.
            if (until <= first) until = first.AddDays(1);
            // this.until is needed because the local variable until hides the picker field.
            from.Value = first; this.until.Value = until;
        }

        private async Task FitAllSessionDatesAsync()
        {
            if (!HasProject()) return;
            // The path is captured before awaiting so a project opened meanwhile does not get the
            // old project's dates.
            string key = workspace.DatabasePath;
            try
            {
                Tuple<DateTimeOffset, DateTimeOffset> extent = await Task.Run(delegate { return workspace.MatrixSessionDateExtent(); });
                // Only disposal and a changed database path are checked; this command does not use
                // requestVersion.
                if (IsDisposed || !string.Equals(key, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase)) return;
                if (extent == null) { status.Text = "Grafik aralığı için kayıtlı ölçüm oturumu bulunamadı."; return; }
                ApplyMatrixDateExtent(extent);
                status.Text = "Grafik tarih aralığı, matristeki tüm kayıtlı oturumları kapsayacak şekilde ayarlandı.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        internal async Task RefreshAsync()
        {
            // Unlike the commands that call HasProject, a refresh with no project returns without
            // a message.
            if (string.IsNullOrWhiteSpace(workspace.DatabasePath)) return;
            // A refresh during another command is refused with a status text rather than queued.
            if (busy) { status.Text = "İşlem tamamlanınca yeniden yenileyin."; return; }
            // Incrementing requestVersion here also makes any plot still in flight drop its
            // result.
            string key = workspace.DatabasePath; bool includeHistory = history.Checked; int version = ++requestVersion;
            busy = true;
            try
            {
                // Groups, catalog and session extent are read in one background call so all three
                // come from the same moment.
                var result = await Task.Run(delegate { return new { Groups = workspace.TargetGroups(), Catalog = workspace.TargetCatalog(includeHistory), DateExtent = workspace.MatrixSessionDateExtent() }; });
                // A disposed control, a newer request or a different database path discards the
                // result; busy is still cleared by finally.
                if (IsDisposed || version != requestVersion || !string.Equals(key, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase)) return;
                bool newProject = !string.Equals(projectKey, key, StringComparison.OrdinalIgnoreCase);
                projectKey = key;
                // Reloading the same project keeps the user's checked targets; a different path
                // starts from none.
                if (newProject) selectedIds.Clear();
                // Every refresh resets the date pickers to span all recorded sessions, replacing
                // any range the user typed.
                groups = result.Groups; catalog = result.Catalog; ApplyMatrixDateExtent(result.DateExtent);
                // The chosen group id is read before the combo is cleared so it can be chosen
                // again by id below.
                string current = SelectedGroupId();
                // binding makes the combo handler and RefreshTargetRows return early while the
                // items are replaced, so neither a rebuild nor a plot runs half-way.
                binding = true;
                try
                {
                    groupFilter.Items.Clear(); groupFilter.Items.Add(new GroupOption(null, "Tüm hedefler"));
                    foreach (MonitoringTargetGroup g in groups) groupFilter.Items.Add(new GroupOption(g.Id, g.Name + " (" + g.TargetCount + ")"));
                    // Starts at the "all targets" entry; if the previous group no longer exists
                    // (for example after deletion) the filter stays there.
                    groupFilter.SelectedIndex = 0;
                    for (int i = 1; i < groupFilter.Items.Count; i++) { if (((GroupOption)groupFilter.Items[i]).Id == current) { groupFilter.SelectedIndex = i; break; } }
                }
                finally { binding = false; }
                // One rebuild after binding is released reflects the new catalog and restored
                // group.
                RefreshTargetRows();
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "Hedefler yüklenemedi", MessageBoxButtons.OK, MessageBoxIcon.Hand); }
            finally { busy = false; }
        }

        private void RefreshTargetRows()
        {
            // Returns during a rebuild already in progress or while the group combo is being
            // refilled, which also covers the value-changed events that Rows.Add raises.
            if (IsDisposed || binding) return;
            string group = SelectedGroupId(); string query = search.Text.Trim();
            binding = true;
            try
            {
                targets.Rows.Clear();
                foreach (MonitoringTargetCatalogItem item in catalog)
                {
                    // With a group chosen, only its members (ids compared ignoring case) are
                    // listed.
                    if (group != null && !item.GroupIds.Contains(group, StringComparer.OrdinalIgnoreCase)) continue;
                    // Matches the search text against name, description, region, stations and
                    // group names joined with spaces, using the current culture and ignoring case;
                    // typing "duvar" lists a target whose group name contains "Duvar".
                    if (query.Length > 0 && (item.Name + " " + item.Description + " " + item.RegionName + " " + item.Stations + " " + item.GroupNames).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                    // Values are given in column order; the checkbox value comes from selectedIds,
                    // not from earlier grid state.
                    int index = targets.Rows.Add(
                        selectedIds.Contains(item.TargetId), item.Name, item.RegionName, item.Stations, item.GroupNames,
                        item.Description, item.CurrentVersion, item.ActiveSeriesCount);
                    // Every handler reads the catalog item from Tag rather than parsing cell text.
                    targets.Rows[index].Tag = item;
                }
                // ClearSelection and the reselection below raise SelectionChanged, which returns
                // early under binding; highlighted rows that still exist are restored from
                // focusedTargetIds.
                targets.ClearSelection();
                foreach (DataGridViewRow row in targets.Rows)
                {
                    MonitoringTargetCatalogItem item = row.Tag as MonitoringTargetCatalogItem;
                    if (item!=null && focusedTargetIds.Contains(item.TargetId)) row.Selected=true;
                }
            }
            finally { binding = false; }
            // The focus lookup starts only after binding is released; its task is not awaited, so
            // the series lookup may finish after this method returns.
            UpdateStatus(); FocusSelectedTargetRowsAsync();
        }

        private async Task FocusSelectedTargetRowsAsync()
        {
            // Skipped during rebuilds; RefreshTargetRows calls this method again once the rows are
            // final.
            if (IsDisposed || binding) return;
            // Several highlighted rows for the same TargetId collapse to one, keeping the first.
            MonitoringTargetCatalogItem[] focused = targets.SelectedRows.Cast<DataGridViewRow>()
                .Select(delegate(DataGridViewRow row) { return row.Tag as MonitoringTargetCatalogItem; })
                .Where(delegate(MonitoringTargetCatalogItem item) { return item != null; })
                .GroupBy(delegate(MonitoringTargetCatalogItem item) { return item.TargetId; }, StringComparer.OrdinalIgnoreCase)
                .Select(delegate(IGrouping<string, MonitoringTargetCatalogItem> group) { return group.First(); })
                .ToArray();
            string[] targetIds = focused.Select(delegate(MonitoringTargetCatalogItem item) { return item.TargetId; }).ToArray();
            string[] names = focused.Select(delegate(MonitoringTargetCatalogItem item) { return item.Name; }).ToArray();
            // The version is taken before any await so only the latest call may touch the chart.
            int version=++focusRequestVersion;
            // focusedTargetIds is updated at once from the highlight, even if the series lookup
            // later fails, so a rebuild can restore the highlight.
            focusedTargetIds.Clear();foreach(string id in targetIds)focusedTargetIds.Add(id);focusedTargetNames=names;
            // No highlighted targets, or no open project, clears chart focus without a background
            // call.
            if(targetIds.Length==0 || !HasProject()){focusedSeriesIds=new string[0];chart.SetFocusedSeriesIds(null,null);return;}
            string key = workspace.DatabasePath; bool includeHistory = history.Checked;
            try
            {
                string[] seriesIds=await Task.Run(delegate{return workspace.SeriesIdsForTargets(targetIds,includeHistory).ToArray();});
                // A newer focus request, disposal or a project switch discards this lookup.
                if(IsDisposed || version!=focusRequestVersion || !string.Equals(key,workspace.DatabasePath,StringComparison.OrdinalIgnoreCase))return;
                focusedSeriesIds=seriesIds;chart.SetFocusedSeriesIds(seriesIds,names);
            }
            catch(Exception){if(!IsDisposed && version==focusRequestVersion){focusedSeriesIds=new string[0];chart.SetFocusedSeriesIds(null,null);}}
        }

        /// <summary>
        /// Affects only the rows currently listed, so targets hidden by the group or search filter
        /// keep their state.
        /// </summary>
        private void ToggleVisible(bool check)
        {
            foreach (DataGridViewRow row in targets.Rows)
            {
                MonitoringTargetCatalogItem item = row.Tag as MonitoringTargetCatalogItem; if (item == null) continue;
                if (check) selectedIds.Add(item.TargetId); else selectedIds.Remove(item.TargetId);
            }
            RefreshTargetRows();
        }

        private void UpdateStatus()
        {
            // The first count is the rows listed after filtering; the second is all checked
            // targets, which can include hidden ones.
            status.Text = targets.Rows.Count.ToString() + " hedef listeleniyor • " + selectedIds.Count.ToString() + " fiziksel hedef seçildi • İstasyonlara göre seri ayrımı korunur.";
        }

        /// <summary>
        /// Null means the "all targets" entry (whose Id is null) or no entry at all.
        /// </summary>
        private string SelectedGroupId() { GroupOption o = groupFilter.SelectedItem as GroupOption; return o == null ? null : o.Id; }

        private async Task CreateGroupAsync()
        {
            if (!HasProject()) return;
            string name = MonitoringDialogs.Ask(FindForm(), "Yeni deformasyon hedef grubu", "Grup adı (ör. S02 D-Duvarı)", "");
            // A blank or cancelled name creates nothing.
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                MonitoringTargetGroup created = await Task.Run(delegate { return workspace.AddTargetGroup(name); });
                // If another command is running, RefreshAsync only writes a status text, so the
                // new group may not be listed yet and the loop below finds no match.
                await RefreshAsync();
                // The search starts at index 1 to skip the "all targets" entry and selects the new
                // group by id, which raises the combo handler and rebuilds the list.
                if (created != null) { for (int i = 1; i < groupFilter.Items.Count; i++) { GroupOption option = groupFilter.Items[i] as GroupOption; if (option != null && option.Id == created.Id) { groupFilter.SelectedIndex = i; break; } } }
                status.Text = "Grup oluşturuldu. Hedefleri işaretleyip 'Gruba ekle' butonuna basın; grup filtresi yalnız kendi üyelerini çizer.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private async Task AssignGroupAsync(bool add)
        {
            if (!HasProject()) return;
            // A specific group must be chosen, since the "all targets" entry has no id to assign
            // to.
            string id = SelectedGroupId(); if (id == null) { MessageBox.Show(this, "Önce listeden bir grup seçin."); return; }
            if (selectedIds.Count == 0) { MessageBox.Show(this, "Önce hedefleri işaretleyin."); return; }
            // Copied before awaiting; it includes checked targets hidden by the search filter.
            string[] items = selectedIds.ToArray();
            // After the reload, PlotAsync redraws because it filters checked targets by membership
            // in the chosen group, which has just changed.
            try
            { await Task.Run(delegate { workspace.AssignTargetGroup(id, items, add); }); await RefreshAsync(); status.Text = items.Length.ToString() + " hedef için grup üyeliği güncellendi. Grup filtresi artık bu hedefleri kapsıyor."; if (selectedIds.Count > 0) await PlotAsync(); }
            catch (Exception ex) { ShowError(ex); }
        }

        private async Task DeleteGroupAsync()
        {
            if (!HasProject()) return;
            // Nothing happens for the "all targets" entry.
            string id = SelectedGroupId(); if (id == null) return;
            if (MessageBox.Show(this, "Hedefler ve okumalar silinmez; yalnız grup tanımı kaldırılır. Devam edilsin mi?", "Hedef grubunu sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // After the refresh the deleted group's id is gone, so RefreshAsync leaves the filter
            // on "all targets".
            try { await Task.Run(delegate { workspace.DeleteTargetGroup(id); }); await RefreshAsync(); }
            catch (Exception ex) { ShowError(ex); }
        }

        private async Task PlotAsync()
        {
            // A second plot while another command runs is ignored without a message.
            if (!HasProject()) return; if (busy) return;
            if (selectedIds.Count == 0) { MessageBox.Show(this, "Grafik için bir veya daha fazla hedef seçin."); return; }
            string groupId = SelectedGroupId();
            // Plots checked targets that exist in the catalog and, if a group is chosen, belong to
            // it; hidden search results are included. Example: 5 checked targets, 2 of them in the
            // chosen group, gives 2 ids.
            string[] ids = catalog.Where(delegate (MonitoringTargetCatalogItem item) { return selectedIds.Contains(item.TargetId) && (groupId == null || item.GroupIds.Contains(groupId, StringComparer.OrdinalIgnoreCase)); }).Select(delegate (MonitoringTargetCatalogItem item) { return item.TargetId; }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // When nothing qualifies, a chart from an earlier plot is cleared along with
            // plottedSamples, and the status explains whether no targets were checked or none
            // belong to the group.
            if (ids.Length == 0) { if(plottedSamples!=null && plottedSamples.Count>0){plottedSamples=new ReportSample[0];chart.SetData(null,(TargetChartMode)mode.SelectedIndex,Convert.ToString(timeScale.SelectedItem),workspace.ProjectTimeZone);}status.Text = groupId == null ? "Çizilecek hedef seçilmedi." : "Bu grupta işaretli hedef yok. 'Gruba ekle' ile hedefleri gruba atayın."; return; }
            bool includeHistory = history.Checked;
            // Picker values are wall-clock times in the project zone, turned into offsets by
            // ProjectTime.
            DateTimeOffset first = ProjectTime(from.Value);
            DateTimeOffset last = ProjectTime(until.Value);
            if (last <= first) { MessageBox.Show(this, "Bitiş tarihi başlangıçtan sonra olmalı."); return; }
            // The version and path taken here are compared after each of the two awaits below.
            int version = ++requestVersion; string key = workspace.DatabasePath;
            busy = true; status.Text = "Seçilen hedeflerin tüm cihaz istasyonlarındaki okumaları hesaplanıyor…";
            try
            {
                ReportSample[] samples = await Task.Run(delegate
                {
                    // Targets are first resolved to series ids (including history versions when
                    // asked); no series means an empty result instead of a report call.
                    string[] seriesIds = workspace.SeriesIdsForTargets(ids, includeHistory).ToArray();
                    if (seriesIds.Length == 0) return new ReportSample[0];
                    return workspace.Report(new ReportRequest { SeriesIds = seriesIds, From = first, Until = last, Components = Components.All, Include3D = true, Chart = ChartKind.TimeLines }).ToArray();
                });
                if (IsDisposed || version != requestVersion || !string.Equals(key, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase)) return;
                string[] regionIds=samples.Select(delegate(ReportSample sample){return sample.RegionId;}).Where(delegate(string id){return !string.IsNullOrWhiteSpace(id);}).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Region names and one alarm profile per region found in the samples are read in a
                // second background call, after the samples are known.
                var regions=await Task.Run(delegate{return new{Names=workspace.Regions().ToDictionary(delegate(NamedItem r){return r.Id;},delegate(NamedItem r){return r.Name;},StringComparer.OrdinalIgnoreCase),Profiles=regionIds.ToDictionary(delegate(string id){return id;},delegate(string id){return workspace.AlarmProfile(id);},StringComparer.OrdinalIgnoreCase)};});
                // Checked again because the second await gives another chance for a newer request
                // or project switch.
                if(IsDisposed || version!=requestVersion || !string.Equals(key,workspace.DatabasePath,StringComparison.OrdinalIgnoreCase))return;
                // Samples, profiles and names are committed together so the PDF and fullscreen
                // views see one consistent plot.
                alarmProfiles=regions.Profiles; alarmNames=regions.Names; plottedSamples = samples; hasRenderedOnce = true;
                // Focus is reapplied after SetData, so highlighted targets stay emphasised in the
                // new data.
                chart.SetData(samples, (TargetChartMode)mode.SelectedIndex, Convert.ToString(timeScale.SelectedItem), workspace.ProjectTimeZone); chart.SetFocusedSeriesIds(focusedSeriesIds,focusedTargetNames);
                chart.SetAlarmProfiles(alarmProfiles,alarmNames);
                // Only post-baseline samples with a computed difference count as observations;
                // baseline-source readings do not.
                int valid=samples.Count(delegate(ReportSample s){return s.Difference!=null && s.BaselineRelation==BaselineRelation.PostBaseline;});
                int monitoringSessions=samples.Where(delegate(ReportSample s){return s.Difference!=null && s.BaselineRelation==BaselineRelation.PostBaseline;}).Select(delegate(ReportSample s){return s.SessionId;}).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // Sessions that supplied readings for a zero are counted separately from
                // monitoring sessions.
                int baselineSourceSessions=samples.Where(delegate(ReportSample s){return s.BaselineRelation==BaselineRelation.BaselineSource;}).Select(delegate(ReportSample s){return s.SessionId;}).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // True when any series and baseline pair has at least two distinct observation
                // times. Example: series A under baseline B measured at t1 and t2 gives true; if
                // every pair has one time, the status warns that a curve needs a second date.
                bool hasTimeSeries=samples.Where(delegate(ReportSample s){return s.Difference!=null && s.BaselineRelation==BaselineRelation.PostBaseline;}).GroupBy(delegate(ReportSample s){return (s.SeriesId??string.Empty)+"|"+(s.BaselineId??string.Empty);}).Any(delegate(System.Linq.IGrouping<string,ReportSample> group){return group.Select(delegate(ReportSample s){return s.Time.UtcDateTime.Ticks;}).Distinct().Count()>1;});
                status.Text = ids.Length.ToString() + " hedef • " + samples.Select(delegate (ReportSample s) { return s.SeriesId; }).Distinct().Count().ToString() + " cihaz/hedef serisi • " + monitoringSessions.ToString() + " izleme oturumu • " + baselineSourceSessions.ToString() + " sıfır kaynağı oturumu • " + valid.ToString() + " geçerli hedef gözlemi. " + (!hasTimeSeries ? "Her seride yalnız bir izleme tarihi var; eğri için ikinci tarih gerekir." : "Farklı cihaz referansları birleştirilmez.");
            }
            catch (Exception ex) { ShowError(ex); }
            finally { busy = false; }
        }


        private async Task<ReportSample[]> LoadSelectedAnalysisAsync()
        {
            // Returns an empty array after HasProject has shown its message.
            if (!HasProject()) return new ReportSample[0];
            string groupId = SelectedGroupId();
            // Uses the same catalog and group filter as PlotAsync, so the analysis dialogs cover
            // what a plot would show.
            string[] ids = catalog.Where(delegate (MonitoringTargetCatalogItem item) { return selectedIds.Contains(item.TargetId) && (groupId == null || item.GroupIds.Contains(groupId, StringComparer.OrdinalIgnoreCase)); }).Select(delegate (MonitoringTargetCatalogItem item) { return item.TargetId; }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // These exceptions end up in the callers' ShowError.
            if (ids.Length == 0) throw new InvalidOperationException("İşlem için en az bir hedef seçin.");
            DateTimeOffset first = ProjectTime(from.Value), last = ProjectTime(until.Value);
            if (last <= first) throw new InvalidOperationException("Bitiş tarihi başlangıçtan sonra olmalı.");
            bool includeHistory = history.Checked; string expectedPath = workspace.DatabasePath;
            ReportSample[] result = await Task.Run(delegate
            {
                string[] seriesIds = workspace.SeriesIdsForTargets(ids, includeHistory).ToArray();
                if (seriesIds.Length == 0) return new ReportSample[0];
                return workspace.Report(new ReportRequest { SeriesIds = seriesIds, From = first, Until = last, Components = Components.All, Include3D = true, Chart = ChartKind.TimeLines }).ToArray();
            });
            // Only disposal or a project switch is checked; requestVersion is not used here.
            return IsDisposed || !string.Equals(expectedPath, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase) ? new ReportSample[0] : result;
        }
        private static DataGridView CreateAnalysisGrid(DataTable table)
        {
            // Columns are generated from the table, and copying to the clipboard always includes
            // the header texts.
            DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoGenerateColumns = true, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect, ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText, DataSource = table };
            grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(220, 232, 244); grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            return grid;
        }

        private void ShowAnalysisGrid(DataTable table, string caption, string help)
        {
            // Shown modally and maximized; Esc closes it through CancelButton.
            using (Form dialog = new Form { Text = "PELNEVIO Monitoring — " + caption, StartPosition = FormStartPosition.CenterParent, WindowState = FormWindowState.Maximized, MinimumSize = new Size(850, 480), Font = Font, KeyPreview=true })
            {
                Label note = new Label { Dock = DockStyle.Top, Height = 44, AutoEllipsis = true, Padding = new Padding(10, 10, 4, 2), Text = help, BackColor = Color.FromArgb(244, 248, 253) };
                DataGridView grid = CreateAnalysisGrid(table);
                Button close = new Button { Text = "Kapat (ESC)", Dock = DockStyle.Right, Width = 125, DialogResult = DialogResult.Cancel };
                // The grid is added first so the note and footer, added later, take their edges
                // before it fills the rest.
                Panel footer=new Panel{Dock=DockStyle.Bottom,Height=40};footer.Controls.Add(close);dialog.Controls.Add(grid);dialog.Controls.Add(note);dialog.Controls.Add(footer);dialog.CancelButton=close;
                dialog.ShowDialog(FindForm());
            }
        }

        private static double AxisValue(Coordinates value, string axis)
        {
            // Any axis name other than X, Y or Z gives the 3D length, which the statistics use for
            // "3B".
            if (axis == "X") return value.X; if (axis == "Y") return value.Y; if (axis == "Z") return value.Z; return value.Length3D;
        }

        private async Task ShowTargetStatisticsAsync()
        {
            // Uses the shared busy flag, so it neither runs alongside a plot or refresh nor lets
            // them start.
            if (busy) return;
            busy = true;
            try
            {
                ReportSample[] samples = await LoadSelectedAnalysisAsync();
                DataTable table = new DataTable("Hedef bazlı istatistikler");
                foreach (string column in new string[] { "Bölge", "Hedef", "İstasyon", "Sıfır dönemi", "Bileşen", "n", "Minimum (mm)", "Maksimum (mm)", "Ortalama (mm)", "Std. sapma (mm)", "Son değer (mm)", "Son okuma", "Alarm" }) table.Columns.Add(column);
                // Null samples, samples without a difference and baseline-source readings are left
                // out.
                ReportSample[] valid=samples.Where(delegate(ReportSample p){return p!=null && p.Difference!=null && p.BaselineRelation==BaselineRelation.PostBaseline;}).ToArray();
                if(valid.Length==0)throw new InvalidOperationException("Seçilen aralıkta sıfırı tanımlı geçerli deformasyon yok.");
                string[] regionIds=valid.Select(delegate(ReportSample p){return p.RegionId;}).Where(delegate(string id){return !string.IsNullOrWhiteSpace(id);}).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var regionDetails=await Task.Run(delegate{return new{Names=workspace.Regions().ToDictionary(delegate(NamedItem r){return r.Id;},delegate(NamedItem r){return r.Name;},StringComparer.OrdinalIgnoreCase),Profiles=regionIds.ToDictionary(delegate(string id){return id;},delegate(string id){return workspace.AlarmProfile(id);},StringComparer.OrdinalIgnoreCase)};});
                // One group per series, baseline and target version, so each reference period is
                // summarised on its own. Example: one series with two baselines gives two groups
                // and eight table rows.
                IEnumerable<IGrouping<string,ReportSample>> groups=valid.GroupBy(delegate(ReportSample p){return p.SeriesId+"|"+p.BaselineId+"|"+p.TargetVersion.ToString(CultureInfo.InvariantCulture);});
                // Groups are ordered by the name of their first sample, ignoring case in the
                // current culture.
                foreach (IGrouping<string, ReportSample> group in groups.OrderBy(delegate(IGrouping<string,ReportSample> g){return g.First().Name;}, StringComparer.CurrentCultureIgnoreCase))
                {
                    // The first sample supplies the labels; the latest by Time supplies the last
                    // value and last reading time.
                    ReportSample first = group.First(); ReportSample last = group.OrderByDescending(delegate(ReportSample p){return p.Time;}).First();
                    // An alarm verdict is given only when the region has a profile and that
                    // profile IsPersisted; otherwise the row shows that no limit is defined.
                    RegionAlarmProfile profile; bool hasAlarm=regionDetails.Profiles.TryGetValue(first.RegionId ?? "", out profile) && profile!=null && profile.IsPersisted;
                    // Samples with no region, or a region missing from the list, show a dash.
                    string region; if(!regionDetails.Names.TryGetValue(first.RegionId ?? "", out region)) region="—";
                    foreach (string axis in new string[] { "X", "Y", "Z", "3B" })
                    {
                        StatisticsResult stats = MonitoringMath.Statistics(group.Select(delegate(ReportSample p){ return AxisValue(p.Difference, axis); }));
                        string alarmStatus="Limit tanımsız"; if(hasAlarm)
                        {
                            // The axis reads ALARM if any sample in the group is assessed as Alarm
                            // on that axis; otherwise Normal.
                            bool alarm=group.Any(delegate(ReportSample p){AlarmAssessment a=MonitoringAlarmEvaluator.Assess(p,profile);return axis=="X"?a.XState==AlarmState.Alarm:axis=="Y"?a.YState==AlarmState.Alarm:axis=="Z"?a.ZState==AlarmState.Alarm:a.D3State==AlarmState.Alarm;});alarmStatus=alarm?"ALARM":"Normal";
                        }
                        // Undated baselines get a fixed label; dated ones are shown in the project
                        // zone.
                        string baselineLabel=first.BaselineEffectiveTime.HasValue?TimeZoneInfo.ConvertTime(first.BaselineEffectiveTime.Value,workspace.ProjectTimeZone).ToString("dd.MM.yyyy HH:mm",CultureInfo.CurrentCulture):"Tarihsiz referans";
                        // Minimum, maximum and mean use one decimal; the last value has an
                        // explicit sign, so 2.34 shows as +2.3 and zero as 0.0.
                        table.Rows.Add(region, first.Name + " v" + first.TargetVersion.ToString(), first.StationName, baselineLabel, axis, stats.Count.ToString(CultureInfo.CurrentCulture), stats.Minimum.ToString("0.0", CultureInfo.CurrentCulture), stats.Maximum.ToString("0.0", CultureInfo.CurrentCulture), stats.Mean.ToString("0.0", CultureInfo.CurrentCulture), stats.SampleDeviation.HasValue ? stats.SampleDeviation.Value.ToString("0.0", CultureInfo.CurrentCulture) : "—", AxisValue(last.Difference, axis).ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture), TimeZoneInfo.ConvertTime(last.Time, workspace.ProjectTimeZone).ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture), alarmStatus);
                    }
                }
                ShowAnalysisGrid(table, "İstatistikler", "Farklar mm cinsindedir. Her hedef/istasyon/sıfır dönemi ayrı hesaplanır. Standart sapma n=1 için hesaplanmaz; yalnız kayıtlı bölge alarm profilleri değerlendirilir.");
            }
            catch (Exception ex) { ShowError(ex); }
            finally { busy = false; }
        }

        private async Task ExportLegacyCsvAsync(bool detailed)
        {
            if (busy) return;
            // OverwritePrompt is off because an existing file is refused outright below; the user
            // has to pick a new name.
            using (SaveFileDialog dialog = new SaveFileDialog { Title = detailed ? "Ayrıntılı CSV kaydet" : "Üç satırlı CSV kaydet", Filter = "CSV (*.csv)|*.csv", DefaultExt = "csv", FileName = detailed ? "Monitoring_Ayrintili.csv" : "Monitoring_Uc_Satir.csv", OverwritePrompt = false })
            {
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                if (File.Exists(dialog.FileName)) { MessageBox.Show(this, "Mevcut dosyayı korumak için farklı bir dosya adı seçin.", "Dosya zaten var", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // busy is set only after the file choice, so cancelling the dialog never leaves it
                // set.
                busy = true;
                try
                {
                    ReportSample[] samples = await LoadSelectedAnalysisAsync();
                    if (samples.Length == 0) throw new InvalidOperationException("Seçilen aralıkta CSV verisi bulunamadı.");
                    TimeZoneInfo zone = workspace.ProjectTimeZone; int precision = MonitoringDisplayPrecision.CoordinateDecimals;
                    // The detailed table needs no zone; the three-row table formats times in the
                    // project zone.
                    DataTable table = await Task.Run(delegate { return detailed ? MonitoringReportBuilder.Details(samples, Components.All, precision) : MonitoringReportBuilder.ThreeRows(samples, Components.All, zone, precision); });
                    await Task.Run(delegate { MonitoringReportBuilder.WriteTable(table, dialog.FileName); });
                    status.Text = "CSV kaydedildi: " + dialog.FileName;
                }
                catch (Exception ex) { ShowError(ex); }
                finally { busy = false; }
            }
        }

        private async Task ShowBaselineSourcesAsync()
        {
            if (busy) return;
            busy = true;
            try
            {
                ReportSample[] samples = await LoadSelectedAnalysisAsync();
                DataTable table = new DataTable("Sıfır kaynakları");
                foreach (string column in new string[] { "Hedef", "İstasyon", "Kaynak okuma zamanı", "Okuma X (m)", "Okuma Y (m)", "Okuma Z (m)", "X0 (m)", "Y0 (m)", "Z0 (m)" }) table.Columns.Add(column);
                // Lists only baseline-source samples that have both a reading and a zero, ordered
                // by target name and then time.
                foreach (ReportSample source in samples.Where(delegate (ReportSample p) { return p != null && p.BaselineRelation == BaselineRelation.BaselineSource && p.Reading != null && p.Zero != null; }).OrderBy(delegate (ReportSample p) { return p.Name; }).ThenBy(delegate (ReportSample p) { return p.Time; }))
                {
                    string format = MonitoringDisplayPrecision.CoordinateFormat;
                    table.Rows.Add(source.Name + " v" + source.TargetVersion.ToString(), source.StationName, TimeZoneInfo.ConvertTime(source.Time, workspace.ProjectTimeZone).ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture), source.Reading.X.ToString(format, CultureInfo.CurrentCulture), source.Reading.Y.ToString(format, CultureInfo.CurrentCulture), source.Reading.Z.ToString(format, CultureInfo.CurrentCulture), source.Zero.X.ToString(format, CultureInfo.CurrentCulture), source.Zero.Y.ToString(format, CultureInfo.CurrentCulture), source.Zero.Z.ToString(format, CultureInfo.CurrentCulture));
                }
                // An empty result shows an information box instead of an empty grid.
                if (table.Rows.Count == 0) MessageBox.Show(this, "Bu tarih aralığında sıfır hesabına dahil edilmiş ham kaynak okuması yok. Daha eski kaynaklar için tarih aralığını genişletin veya Sıfır arşivini açın.", "Sıfır kaynakları", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else ShowAnalysisGrid(table, "Sıfır kaynak okumaları", "Yalnız sıfır ortalamasına gerçekten dahil edilmiş okumalar listelenir; bunlar deformasyon gözlemi değildir.");
            }
            catch (Exception ex) { ShowError(ex); }
            finally { busy = false; }
        }

        private async Task ShowBaselineHistoryAsync()
        {
            if (busy) return;
            busy = true;
            try
            {
                // Returning inside try still runs finally, so busy is cleared.
                if (!HasProject()) return;
                // Uses the checked targets directly, without the catalog or group filter that
                // LoadSelectedAnalysisAsync applies.
                string[] targetIds = selectedIds.ToArray();
                if (targetIds.Length == 0) throw new InvalidOperationException("Sıfır geçmişi için hedef seçin.");
                bool includeHistory = history.Checked;
                string expectedDatabase = workspace.DatabasePath;
                DataTable table = await Task.Run(delegate
                {
                    DataTable result = new DataTable("Hedef sıfır geçmişi");
                    foreach (string column in new[] { "Seri", "Sıfır geçerlilik tarihi", "X0 (m)", "Y0 (m)", "Z0 (m)", "Kaynak sayısı", "Kapsam", "Açıklama" }) result.Columns.Add(column);
                    string[] seriesIds = workspace.SeriesIdsForTargets(targetIds, includeHistory).ToArray();
                    foreach (string seriesId in seriesIds)
                    {
                        // Source columns are read by name, so a baselines table without one of
                        // them raises an exception that ShowError reports.
                        DataTable source = workspace.Baselines(seriesId);
                        // The series id is cut to its first 8 characters, or kept whole when
                        // shorter.
                        foreach (DataRow row in source.Rows)
                            result.Rows.Add(seriesId.Substring(0, Math.Min(8, seriesId.Length)), Convert.ToString(row["Tarih ve saat"]), Convert.ToDouble(row["X0"]).ToString(MonitoringDisplayPrecision.CoordinateFormat, CultureInfo.CurrentCulture), Convert.ToDouble(row["Y0"]).ToString(MonitoringDisplayPrecision.CoordinateFormat, CultureInfo.CurrentCulture), Convert.ToDouble(row["Z0"]).ToString(MonitoringDisplayPrecision.CoordinateFormat, CultureInfo.CurrentCulture), Convert.ToString(row["Kapsama"]), Convert.ToString(row["Durum"]), Convert.ToString(row["Açıklama"]));
                    }
                    return result;
                });
                // The table is discarded if the project changed while it was being built.
                if (IsDisposed || !string.Equals(expectedDatabase, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase)) return;
                ShowAnalysisGrid(table, "Sıfır geçmişi", "Her sıfır setinin koordinatları, geçerlilik tarihi ve kaç okumayla oluşturulduğu listelenir. Seri kimliği tabloda kısaltılarak gösterilir; hedefler otomatik birleştirilmez.");
            }
            catch (Exception ex) { ShowError(ex); }
            finally { busy = false; }
        }

        private async Task ShowComponentPanelsAsync()
        {
            if (busy) return;
            busy = true;
            try
            {
                ReportSample[] samples = await LoadSelectedAnalysisAsync();
                // At least one post-baseline observation with a difference is required before any
                // dialog opens.
                if (!samples.Any(delegate (ReportSample p) { return p.Difference != null && p.BaselineRelation == BaselineRelation.PostBaseline; })) throw new InvalidOperationException("Çizilecek geçerli deformasyon gözlemi yok.");
                string[] regionIds=samples.Select(delegate(ReportSample p){return p.RegionId;}).Where(delegate(string id){return !string.IsNullOrWhiteSpace(id);}).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                Dictionary<string,RegionAlarmProfile> profiles=await Task.Run(delegate{return regionIds.ToDictionary(delegate(string id){return id;},delegate(string id){return workspace.AlarmProfile(id);},StringComparer.OrdinalIgnoreCase);});
                Dictionary<string,string> regionNames=await Task.Run(delegate{return workspace.Regions().ToDictionary(delegate(NamedItem r){return r.Id;},delegate(NamedItem r){return r.Name;},StringComparer.OrdinalIgnoreCase);});
                using (Form dialog = new Form { Text = "PELNEVIO Monitoring — X / Y / Z / 3B bileşen panelleri", WindowState = FormWindowState.Maximized, MinimumSize = new Size(900, 650), StartPosition = FormStartPosition.CenterParent, Font = Font, KeyPreview=true })
                {
                    TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(5) };
                    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                    // The i % 2 column and i / 2 row placement puts X top-left, Y top-right, Z
                    // bottom-left and 3D bottom-right.
                    TargetChartMode[] modes = new[] { TargetChartMode.TimeX, TargetChartMode.TimeY, TargetChartMode.TimeZ, TargetChartMode.Time3D };
                    for (int i = 0; i < modes.Length; i++)
                    {
                        MonitoringTargetChart panel = new MonitoringTargetChart();
                        panel.SetData(samples, modes[i], Convert.ToString(timeScale.SelectedItem), workspace.ProjectTimeZone);
                        panel.ConfigureAppearance(visualSettings);
                        // Each panel copies the main chart's vertical exaggeration, pan mode,
                        // focus and the appearance settings.
                        panel.SetVerticalExaggeration(chart.VerticalExaggeration);
                        panel.SetPanMode(chart.PanMode);
                        panel.SetFocusedSeriesIds(focusedSeriesIds,focusedTargetNames);
                        panel.SetAlarmProfiles(profiles,regionNames);
                        layout.Controls.Add(panel, i % 2, i / 2);
                    }
                    Button close = new Button { Text = "Kapat (ESC)", Dock = DockStyle.Right, Width = 125, DialogResult = DialogResult.Cancel };
                    Panel footer=new Panel{Dock=DockStyle.Bottom,Height=42};
                    footer.Controls.Add(close);dialog.Controls.Add(layout);dialog.Controls.Add(footer);dialog.CancelButton=close;
                    dialog.ShowDialog(FindForm());
                }
            }
            catch (Exception ex) { ShowError(ex); }
            finally { busy = false; }
        }

        private Task ChooseLogoAsync()
        {
            // The using statement covers the whole if, so the dialog is disposed after the path is
            // taken.
            using (OpenFileDialog dialog=new OpenFileDialog{Title="Rapor anteti için logo seç",Filter="Resim dosyaları|*.png;*.jpg;*.jpeg;*.bmp",CheckFileExists=true})
            if(dialog.ShowDialog(FindForm())==DialogResult.OK)
            {
                reportLogoPath=dialog.FileName;
                status.Text="PDF rapor logosu: " + Path.GetFileName(reportLogoPath);
            }
            return Task.CompletedTask;
        }

        private Task ExportPdfAsync()
        {
            if(!HasProject())return Task.CompletedTask;
            // The report is built from the last plotted samples, so a plot is required first.
            if(plottedSamples==null || plottedSamples.Count==0)
            {
                MessageBox.Show(this,"Önce seçili hedefleri çizerek rapor verisini hazırlayın.","PDF rapor");return Task.CompletedTask;
            }
            using(SaveFileDialog dialog=new SaveFileDialog{Title="Monitoring PDF raporunu kaydet",Filter="PDF raporu (*.pdf)|*.pdf",DefaultExt="pdf",FileName="Monitoring_Hedef_Analiz_Raporu.pdf"})
            {
                if(dialog.ShowDialog(FindForm())!=DialogResult.OK)return Task.CompletedTask;
                try
                {
                    // The bitmap is at least 1100 × 650 pixels, or the on-screen chart's size when
                    // that is larger.
                    using(Bitmap image=new Bitmap(Math.Max(1100,chart.Width),Math.Max(650,chart.Height)))
                    {
                        // A separate off-screen chart is sized to the bitmap; Dock is cleared so
                        // the Size assignment takes effect. It uses the current mode, time scale
                        // and appearance with the plotted samples.
                        using(MonitoringTargetChart reportChart=new MonitoringTargetChart())
                        {
                            reportChart.Dock=DockStyle.None;reportChart.Size=image.Size;
                            reportChart.SetData(plottedSamples,(TargetChartMode)mode.SelectedIndex,Convert.ToString(timeScale.SelectedItem),workspace.ProjectTimeZone);
                            reportChart.ConfigureAppearance(visualSettings);
                            reportChart.SetAlarmProfiles(alarmProfiles,alarmNames);
                            reportChart.DrawToBitmap(image,new Rectangle(0,0,image.Width,image.Height));
                        }
                        // The project name is the last folder of ProjectRoot after trailing
                        // separators are trimmed, so a root ending in a folder named Site plus a
                        // slash gives Site; with no root "Monitoring" is used.
                        MonitoringEmbeddedPdfExporter.Export(dialog.FileName,plottedSamples,workspace.ProjectRoot==null?"Monitoring":Path.GetFileName(workspace.ProjectRoot.TrimEnd('\\','/')),workspace.ProjectTimeZone,image,reportLogoPath,alarmProfiles);
                    }
                    status.Text="PDF raporu kaydedildi: " + dialog.FileName;
                }
                catch(Exception ex){ShowError(ex);}
            }
            return Task.CompletedTask;
        }

        private Task SavePngAsync()
        {
            if (!HasProject()) return Task.CompletedTask;
            using (SaveFileDialog dialog = new SaveFileDialog { Title = "Deformasyon grafiğini kaydet", Filter = "PNG resim|*.png", DefaultExt = "png", FileName = "Monitoring_Hedef_Grafik.png" })
            {
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return Task.CompletedTask;
                // Draws the on-screen chart at no less than 600 × 300 pixels; this works even
                // before any plot.
                using (Bitmap bitmap = new Bitmap(Math.Max(600, chart.Width), Math.Max(300, chart.Height))) { chart.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png); }
                status.Text = "Grafik PNG kaydedildi: " + dialog.FileName;
            }
            return Task.CompletedTask;
        }


        private Task OpenFullscreenAsync()
        {
            if (!HasProject()) return Task.CompletedTask;
            // The fullscreen chart is built from plottedSamples, so a plot is required first.
            if (plottedSamples == null || plottedSamples.Count == 0)
            {
                MessageBox.Show(this, "Önce grafiği üretin; ardından tam ekran açabilirsiniz.", "Tam ekran grafik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Task.CompletedTask;
            }
            Form owner=FindForm();
            // Uses the owner form's font when there is one, otherwise this control's.
            Form full = new Form { Text = "PELNEVIO Monitoring — Hedef bazlı analiz / Tam ekran grafik", StartPosition = FormStartPosition.CenterParent, WindowState = FormWindowState.Maximized, MinimumSize = new Size(900, 600), Font=owner==null?Font:owner.Font, BackColor=Color.White };
            MonitoringTargetChart bigChart = new MonitoringTargetChart();
            bigChart.ConfigureFrom(plottedSamples, (TargetChartMode)mode.SelectedIndex, Convert.ToString(timeScale.SelectedItem), workspace.ProjectTimeZone);
            bigChart.ConfigureAppearance(visualSettings);
            bigChart.SetAlarmProfiles(alarmProfiles,alarmNames);
            // Navigation state and focus are copied from the main chart so the large view opens
            // with the same framing.
            bigChart.SetVerticalExaggeration(chart.VerticalExaggeration);
            bigChart.SetPanMode(chart.PanMode);
            bigChart.SetFocusedSeriesIds(focusedSeriesIds,focusedTargetNames);
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, AutoScroll = true, Padding = new Padding(8, 5, 8, 0), BackColor = Color.FromArgb(246, 248, 251) };
            Label info = new Label { AutoSize = true, Padding = new Padding(4, 8, 12, 0), Text = "Tam ekran • tekerlek: yatay zoom • orta tuş: pan" };
            Button alarms = new Button { Text = "Alarm limitleri", AutoSize = true, Height = 28 };
            // The alarm list is built from the fullscreen chart and parented to the fullscreen
            // form.
            alarms.Click += delegate { ShowAlarmLimits(bigChart, full); };
            Button save = new Button { Text = "PNG kaydet", AutoSize = true, Height = 28 };
            save.Click += delegate {
                using (SaveFileDialog dialog=new SaveFileDialog{Title="Tam ekran grafiği kaydet",Filter="PNG resim|*.png",DefaultExt="png",FileName="Monitoring_Hedef_Grafik_TamEkran.png"})
                {
                    if (dialog.ShowDialog(full)!=DialogResult.OK) return;
                    // The PNG is at least 800 × 450 pixels.
                    using (Bitmap b=new Bitmap(Math.Max(800,bigChart.Width),Math.Max(450,bigChart.Height))){bigChart.DrawToBitmap(b,new Rectangle(0,0,b.Width,b.Height));b.Save(dialog.FileName,System.Drawing.Imaging.ImageFormat.Png);}
                }
            };
            Button close = new Button { Text = "⛶  Tam ekrandan çık (ESC)", AutoSize = true, Height = 28 };
            close.Click += delegate { full.Close(); };
            // KeyPreview lets Esc close the form even when the chart holds keyboard focus.
            full.KeyPreview = true;
            full.KeyDown += delegate(object sender, KeyEventArgs args) { if (args.KeyCode == Keys.Escape) { full.Close(); args.Handled=true; } };
            bar.Controls.Add(info);AddChartNavigationControls(bar,bigChart);bar.Controls.Add(alarms);bar.Controls.Add(save);bar.Controls.Add(close);
            full.Controls.Add(bigChart); full.Controls.Add(bar);
            // The form is not in a using block, so it is disposed explicitly once the modal loop
            // ends.
            try { if (owner!=null) full.ShowDialog(owner); else full.ShowDialog(); }
            finally { full.Dispose(); }
            return Task.CompletedTask;
        }

        private static void ShowAlarmLimits(MonitoringTargetChart sourceChart,Form parent)
        {
            IReadOnlyList<string> descriptions=sourceChart.AlarmLimitDescriptions();
            using(Form dialog=new Form{Text="PELNEVIO Monitoring — Alarm sınırları",Width=620,Height=450,MinimumSize=new Size(450,290),StartPosition=FormStartPosition.CenterParent,Font=sourceChart.Font})
            {
                ListBox list=new ListBox{Dock=DockStyle.Fill,HorizontalScrollbar=true,IntegralHeight=false};
                // An empty description list shows a single explanatory line instead of an empty
                // box.
                if(descriptions.Count==0)list.Items.Add("Seçilen grafikte gösterilecek alarm sınırı yok.");else foreach(string text in descriptions)list.Items.Add(text);
                Label header=new Label{Dock=DockStyle.Top,Height=48,Padding=new Padding(12,8,12,5),Text="Bölge ve bileşen bazında alarm sınırları (mm). Grafikte sınır çizgisinin üzerine gelince ayrıntısı gösterilir; çakışmalarda ölçüm eğrisi önceliklidir."};
                Button close=new Button{Text="Kapat (ESC)",Dock=DockStyle.Right,Width=120,DialogResult=DialogResult.OK};
                Panel footer=new Panel{Dock=DockStyle.Bottom,Height=44};footer.Controls.Add(close);
                // The close button is both Accept and Cancel button, so Enter and Esc both close.
                dialog.AcceptButton=close;dialog.CancelButton=close;dialog.Controls.Add(list);dialog.Controls.Add(footer);dialog.Controls.Add(header);
                if(parent==null)dialog.ShowDialog();else dialog.ShowDialog(parent);
            }
        }
        private void SynchronizeDateToggle()
        {
            // Null only before the constructor creates the checkbox.
            if(datedBaselineToggle==null)return;
            // Remembers the undated mode from the newly applied settings so unchecking later
            // returns to it.
            if(visualSettings.ZeroMode!=TargetZeroMode.BaselineDates)previousUndatedZeroMode=visualSettings.ZeroMode;
            // The flag makes the CheckedChanged handler return, so setting Checked here neither
            // changes ZeroMode nor saves again.
            synchronizingDateToggle=true;
            try{datedBaselineToggle.Checked=visualSettings.ZeroMode==TargetZeroMode.BaselineDates;}
            finally{synchronizingDateToggle=false;}
        }

        private Task ExportChartStyleAsync()
        {
            using(SaveFileDialog dialog=new SaveFileDialog{Title="Grafik görünüm ayarlarını paylaş",Filter="PELNEVIO grafik stili (*.1e1style)|*.1e1style",DefaultExt="1e1style",FileName="PELNEVIO_Grafik_Stili.1e1style"})
            {
                if(dialog.ShowDialog(FindForm())==DialogResult.OK)
                {
                    // Exports the settings currently in use, including unsaved changes.
                    try{visualSettings.Export(dialog.FileName);status.Text="Grafik stili dışa aktarıldı.";}
                    catch(Exception ex){ShowError(ex);}
                }
            }
            return Task.CompletedTask;
        }
        private Task ImportChartStyleAsync()
        {
            using(OpenFileDialog dialog=new OpenFileDialog{Title="Grafik stili içe aktar",Filter="PELNEVIO grafik stili (*.1e1style)|*.1e1style",CheckFileExists=true})
            {
                if(dialog.ShowDialog(FindForm())==DialogResult.OK)
                {
                    try
                    {
                        TargetChartVisualSettings imported=TargetChartVisualSettings.Import(dialog.FileName);
                        // The imported style is applied and synchronised before it is saved; if
                        // Save throws, ShowError reports it but the style stays applied.
                        visualSettings=imported;chart.ConfigureAppearance(imported);SynchronizeDateToggle();imported.Save();
                        status.Text="Grafik stili yüklendi ve sonraki açılışlar için kaydedildi.";
                    }
                    catch(Exception ex){ShowError(ex);}
                }
            }
            return Task.CompletedTask;
        }

        private Task ConfigureGraphAsync()
        {
            // The dialog edits a copy, so cancelling (including after picking a colour) leaves the
            // active settings unchanged.
            TargetChartVisualSettings candidate=visualSettings.Copy();
            using(Form dialog=new Form{Text="PELNEVIO Monitoring — Grafik görünüm ayarları",Width=620,Height=600,MinimumSize=new Size(560,520),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.Sizable,Font=Font,BackColor=Color.White})
            {
                Panel scrollHost=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(0)};
                TableLayoutPanel table=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=8,Padding=new Padding(15,12,15,12)};
                // Seven setting rows of 43 pixels, plus an auto-sized row for the note.
                for(int i=0;i<7;i++)table.RowStyles.Add(new RowStyle(SizeType.Absolute,43));
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60));
                ComboBox style=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
                style.Items.AddRange(new object[]{"Çizgi","Çizgi + nokta","Yalnız ölçüm noktaları","Basamak grafiği (step)","Sütun","Alan dolgu","Değer etiketli noktalar"});
                // The selected index maps straight onto TargetGraphStyle, so the item order has to
                // follow the enum.
                style.SelectedIndex=(int)candidate.Style;
                ComboBox zeroMode=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
                zeroMode.Items.AddRange(new object[]{"Gizle","Ortak Δ=0 mm","Her ölçüm serisi sıfırı","Her hedefin sıfırı","Aktif çizginin sıfırı","Sıfır başlangıç tarihleri"});
                // Likewise, the zero-mode items have to stay in TargetZeroMode's numeric order.
                zeroMode.SelectedIndex=(int)candidate.ZeroMode;
                // Light colours (brightness above 0.58) get black text and dark ones white, so the
                // label stays readable on its own colour.
                Button color=new Button{Dock=DockStyle.Fill,Text="Sıfır çizgisi rengi seç",BackColor=candidate.ZeroColor,ForeColor=candidate.ZeroColor.GetBrightness()>0.58f?Color.Black:Color.White,FlatStyle=FlatStyle.Flat};
                color.Click+=delegate
                {
                    using(ColorDialog picker=new ColorDialog{Color=candidate.ZeroColor,FullOpen=true,AnyColor=true})
                    if(picker.ShowDialog(dialog)==DialogResult.OK){candidate.ZeroColor=picker.Color;color.BackColor=picker.Color;color.ForeColor=picker.Color.GetBrightness()>0.58f?Color.Black:Color.White;}
                };
                ComboBox dash=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
                dash.Items.AddRange(new object[]{"Düz çizgi","Kesikli","Noktalı","Çizgi-nokta"});
                System.Drawing.Drawing2D.DashStyle[] dashValues=new[]{System.Drawing.Drawing2D.DashStyle.Solid,System.Drawing.Drawing2D.DashStyle.Dash,System.Drawing.Drawing2D.DashStyle.Dot,System.Drawing.Drawing2D.DashStyle.DashDot};
                // A dash style missing from the list gives IndexOf −1, which Math.Max turns into
                // the first entry, the solid line.
                dash.SelectedIndex=Math.Max(0,Array.IndexOf(dashValues,candidate.ZeroDash));
                // Stored widths are clamped to 1–5 first, because NumericUpDown throws
                // ArgumentOutOfRangeException for a Value outside its range.
                NumericUpDown width=new NumericUpDown{Dock=DockStyle.Left,Minimum=1,Maximum=5,DecimalPlaces=1,Increment=.5M,Value=(decimal)Math.Max(1f,Math.Min(5f,candidate.ZeroWidth)),Width=130};
                NumericUpDown lineWidth=new NumericUpDown{Dock=DockStyle.Left,Minimum=1,Maximum=5,DecimalPlaces=1,Increment=.5M,Value=(decimal)Math.Max(1f,Math.Min(5f,candidate.LineWidth)),Width=130};
                FlowLayoutPanel flags=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true};
                CheckBox grid=new CheckBox{Text="Izgara",AutoSize=true,Checked=candidate.Grid};
                CheckBox legend=new CheckBox{Text="Seri listesi",AutoSize=true,Checked=candidate.Legend};
                CheckBox markers=new CheckBox{Text="Noktalar",AutoSize=true,Checked=candidate.PointMarkers};
                CheckBox alarms=new CheckBox{Text="Alarm sınırları",AutoSize=true,Checked=candidate.ShowAlarms};
                flags.Controls.Add(grid);flags.Controls.Add(legend);flags.Controls.Add(markers);flags.Controls.Add(alarms);
                AddSettingsRow(table,0,"Grafik stili",style);
                AddSettingsRow(table,1,"Sıfır okuma gösterimi",zeroMode);
                AddSettingsRow(table,2,"Sıfır çizgisinin rengi",color);
                AddSettingsRow(table,3,"Sıfır çizgisi tipi",dash);
                AddSettingsRow(table,4,"Sıfır kalınlığı (px)",width);
                AddSettingsRow(table,5,"Deformasyon çizgisi (px)",lineWidth);
                AddSettingsRow(table,6,"Diğer görünümler",flags);
                Label note=new Label{AutoSize=true,MaximumSize=new Size(520,0),ForeColor=Color.DarkSlateGray,Text="Deformasyon grafiklerinde tüm sıfırlar Δ=0 mm'dir; renkli işaret ve tarihlerle ayırt edilir. Farklı X0/Y0/Z0 hatlarını gerçek konumlarında görmek için 'X/Y/Z koordinatı / sıfır hatları' grafiklerini kullanın.",Padding=new Padding(3,6,3,0),Margin=new Padding(0,6,0,0)};
                table.Controls.Add(note,0,7);table.SetColumnSpan(note,2);
                scrollHost.Controls.Add(table);
                FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50,Padding=new Padding(12,8,12,8),BackColor=Color.White,FlowDirection=FlowDirection.RightToLeft};
                Button ok=new Button{Text="Uygula ve kaydet",Width=142,Height=30,DialogResult=DialogResult.OK};
                Button cancel=new Button{Text="Vazgeç",Width=90,Height=30,DialogResult=DialogResult.Cancel};
                buttons.Controls.Add(ok);buttons.Controls.Add(cancel);dialog.AcceptButton=ok;dialog.CancelButton=cancel;
                dialog.Controls.Add(scrollHost);dialog.Controls.Add(buttons);
                if(dialog.ShowDialog(FindForm())==DialogResult.OK)
                {
                    // Values are read from the controls only on OK; the dash style goes back
                    // through the same array used to fill the list.
                    candidate.Style=(TargetGraphStyle)style.SelectedIndex;candidate.ZeroMode=(TargetZeroMode)zeroMode.SelectedIndex;candidate.ZeroDash=dashValues[dash.SelectedIndex];
                    candidate.ZeroWidth=(float)width.Value;candidate.LineWidth=(float)lineWidth.Value;candidate.Grid=grid.Checked;
                    candidate.Legend=legend.Checked;candidate.PointMarkers=markers.Checked;candidate.ShowAlarms=alarms.Checked;
                    // The settings are applied and the toggle synchronised before saving, so a
                    // failed save still leaves the chart updated.
                    visualSettings=candidate;chart.ConfigureAppearance(candidate);SynchronizeDateToggle();
                    // Only I/O and access errors are turned into a status message; anything else
                    // reaches AddButton's message box.
                    try{candidate.Save();}catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException){status.Text="Grafik görünümü uygulandı; ayarlar diske kaydedilemedi: "+ex.Message;}
                }
            }
            return Task.CompletedTask;
        }

        private async Task ExportZeroReadingTableAsync()
        {
            // Returns silently while another command runs.
            if (!HasProject() || busy) return;
            if (selectedIds.Count == 0) { MessageBox.Show(this, "Önce bir veya daha fazla hedef seçin.", "Sıfır / okuma tablosu", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            DateTimeOffset first=ProjectTime(from.Value),last=ProjectTime(until.Value);
            if(last<=first){MessageBox.Show(this,"Bitiş tarihi başlangıçtan sonra olmalı.");return;}
            // Uses the checked targets directly, without the group filter.
            string[] ids=selectedIds.ToArray();bool includeHistory=history.Checked;
            // Shares requestVersion with plots and refreshes, so starting one of them meanwhile
            // discards this result.
            int version=++requestVersion;string key=workspace.DatabasePath;
            busy=true;status.Text="Sıfır ve oturum okumaları yükleniyor…";
            try
            {
                ReportSample[] samples=await Task.Run(delegate
                {
                    string[] seriesIds=workspace.SeriesIdsForTargets(ids,includeHistory).ToArray();
                    if(seriesIds.Length==0)return new ReportSample[0];
                    return workspace.Report(new ReportRequest{SeriesIds=seriesIds,From=first,Until=last,Components=Components.All,Include3D=true,Chart=ChartKind.TimeLines}).ToArray();
                });
                if(IsDisposed || version!=requestVersion || !string.Equals(key,workspace.DatabasePath,StringComparison.OrdinalIgnoreCase))return;
                // At least one sample with a raw reading is needed; differences alone are not
                // enough for this table.
                if(!samples.Any(delegate(ReportSample sample){return sample.Reading!=null;})){MessageBox.Show(this,"Seçilen hedefler ve tarihler için koordinat okuması bulunamadı.","Sıfır / okuma tablosu",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
                using(SaveFileDialog dialog=new SaveFileDialog{Title="Sıfır / okuma ve fark tablosunu Excel olarak kaydet",Filter="Excel çalışma kitabı (*.xlsx)|*.xlsx",DefaultExt="xlsx",AddExtension=true,FileName="Monitoring_Sifir_Okuma_Farklar.xlsx"})
                {
                    if(dialog.ShowDialog(FindForm())!=DialogResult.OK)return;
                    // Uses the unit, layout and options the preview form last stored.
                    TargetMonitoringExcelExporter.Write(dialog.FileName,samples,workspace.ProjectTimeZone,tableDifferenceUnit,tableLayout,tableOptions);
                    status.Text="Excel sıfır/okuma/fark tablosu oluşturuldu: "+dialog.FileName;
                }
            }
            catch(Exception ex){ShowError(ex);}
            finally{busy=false;}
        }

        private async Task ShowZeroReadingTableAsync()
        {
            if (!HasProject() || busy) return;
            if (selectedIds.Count == 0) { MessageBox.Show(this, "Tablo için en az bir hedef seçin.", "Sıfır / okuma tablosu", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            DateTimeOffset first = ProjectTime(from.Value), last = ProjectTime(until.Value);
            if (last <= first) { MessageBox.Show(this, "Bitiş tarihi başlangıçtan sonra olmalı."); return; }
            string[] ids = selectedIds.ToArray(); bool includeHistory = history.Checked;
            int version = ++requestVersion; string key = workspace.DatabasePath;
            busy = true; status.Text = "Hedeflerin sıfır, ölçüm ve fark değerleri hazırlanıyor…";
            try
            {
                // Samples are fetched and prepared into a snapshot in the background; null stands
                // for no series or no readings.
                TargetMonitoringExcelExporter.TableSnapshot snapshot = await Task.Run(delegate
                {
                    string[] seriesIds = workspace.SeriesIdsForTargets(ids, includeHistory).ToArray();
                    if (seriesIds.Length == 0) return null;
                    ReportSample[] samples = workspace.Report(new ReportRequest { SeriesIds = seriesIds, From = first, Until = last, Components = Components.All, Include3D = true, Chart = ChartKind.TimeLines }).ToArray();
                    return samples.Any(delegate(ReportSample sample){return sample.Reading!=null;}) ? TargetMonitoringExcelExporter.Prepare(samples,workspace.ProjectTimeZone) : null;
                });
                if (IsDisposed || version != requestVersion || !string.Equals(key, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase)) return;
                if (snapshot == null) { MessageBox.Show(this, "Seçilen tarihlerde görüntülenecek okuma bulunamadı.", "Sıfır / okuma tablosu", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // The callbacks store the viewer's unit and layout in this control, and
                // tableOptions is edited in place by the viewer.
                using (TargetTablePreviewForm viewer = new TargetTablePreviewForm(snapshot, tableDifferenceUnit, tableLayout, delegate(TargetDifferenceUnit unit) { tableDifferenceUnit = unit; }, delegate(TargetTableLayout layout) { tableLayout = layout; }, tableOptions))
                    viewer.ShowDialog(FindForm());
                status.Text = snapshot.Rows.Count.ToString() + " hedef/referans satırı ve " + snapshot.Sessions.Count.ToString() + " ölçüm oturumu tabloda görüntülendi.";
            }
            catch (Exception ex) { ShowError(ex); }
            finally { busy = false; }
        }

        private static void AddSettingsRow(TableLayoutPanel layout, int row, string text, Control control)
        {
            Label label = new Label { AutoSize = true, Text = text, Padding = new Padding(2, 9, 2, 0) };
            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        private DateTimeOffset ProjectTime(DateTime value)
        {
            // Marking the value Unspecified makes the zone methods treat it as wall-clock time in
            // the project zone rather than machine-local time.
            DateTime local = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            TimeZoneInfo zone = workspace.ProjectTimeZone;
            // A time inside a daylight-saving gap does not exist in the zone and is rejected.
            if (zone.IsInvalidTime(local)) throw new ArgumentException("Saat diliminde geçersiz zaman.");
            // For a repeated hour the larger offset is used, which picks the earlier instant: with
            // +02:00 and +01:00, 02:30 local becomes 00:30 UTC rather than 01:30.
            TimeSpan offset = zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local).Max() : zone.GetUtcOffset(local);
            return new DateTimeOffset(local, offset);
        }

        private bool HasProject()
        {
            // Shows a message when no project is open, so callers can simply return on false.
            if (!string.IsNullOrWhiteSpace(workspace.DatabasePath)) return true;
            MessageBox.Show(this, "Önce monitoring projesi açın.");
            return false;
        }

        private void ShowError(Exception e)
        {
            MessageBox.Show(this, e.Message, "Monitoring", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }


        /// <summary>
        /// Modal table of one row (or row pair) per target reference and three columns per session,
        /// with sessions paged and values supplied on demand; it can switch to a transposed layout
        /// where targets are columns.
        /// </summary>
        private sealed class TargetTablePreviewForm : Form
        {
            /// <summary>
            /// Sessions per page; 40 sessions give 3 pages holding 18, 18 and 4.
            /// </summary>
            private const int SessionsPerPage = 18;
            private readonly TargetMonitoringExcelExporter.TableSnapshot snapshot;
            private readonly Action<TargetDifferenceUnit> onUnitChanged;
            private readonly Action<TargetTableLayout> onLayoutChanged;
            private readonly TargetTableViewOptions options;
            /// <summary>
            /// Parallel to snapshot.Rows: entry i maps session keys to the sample of row i for that
            /// session.
            /// </summary>
            private readonly List<Dictionary<string,ReportSample>> pointMaps;
            /// <summary>
            /// VirtualMode means cells hold no values; GridCellValueNeeded supplies each one when
            /// it is painted.
            /// </summary>
            private readonly DataGridView grid=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,AllowUserToAddRows=false,AllowUserToDeleteRows=false,ReadOnly=true,VirtualMode=true,RowHeadersVisible=false,MultiSelect=true,SelectionMode=DataGridViewSelectionMode.CellSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing,ColumnHeadersHeight=65};
            private readonly ComboBox unitChoice=new ComboBox{Width=90,DropDownStyle=ComboBoxStyle.DropDownList},formatChoice=new ComboBox{Width=285,DropDownStyle=ComboBoxStyle.DropDownList};
            private readonly Label pageLabel=new Label{AutoSize=true,Padding=new Padding(7,7,7,0)},summary=new Label{Dock=DockStyle.Bottom,Height=30,Padding=new Padding(9,7,4,0),BackColor=Color.FromArgb(238,243,248)},titleDisplay=new Label{Dock=DockStyle.Top,Height=33,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",11F,FontStyle.Bold),ForeColor=Color.FromArgb(28,49,70),BackColor=Color.FromArgb(232,239,247)};
            /// <summary>
            /// Zero-based page of sessions shown.
            /// </summary>
            private int page;
            private TargetDifferenceUnit selectedUnit;
            private TargetTableLayout selectedLayout;

            internal TargetTablePreviewForm(TargetMonitoringExcelExporter.TableSnapshot source,TargetDifferenceUnit initialUnit,TargetTableLayout initialLayout,Action<TargetDifferenceUnit> changed,Action<TargetTableLayout> layoutChanged,TargetTableViewOptions viewOptions)
            {
                // A null options object is replaced by defaults, so later code never checks
                // options for null.
                options=viewOptions ?? new TargetTableViewOptions();
                snapshot=source ?? throw new ArgumentNullException("source");onUnitChanged=changed;onLayoutChanged=layoutChanged;selectedUnit=initialUnit;selectedLayout=initialLayout;Text="PELNEVIO Monitoring — Sıfır / okuma / deformasyon tablosu";
                WindowState=FormWindowState.Maximized;StartPosition=FormStartPosition.CenterParent;MinimumSize=new Size(820,500);Font=new Font("Segoe UI",9F);BackColor=Color.White;KeyPreview=true;
                KeyDown+=delegate(object sender,KeyEventArgs args){if(args.KeyCode==Keys.Escape){Close();args.Handled=true;}};
                pointMaps=snapshot.Rows.Select(delegate(TargetMonitoringExcelExporter.SeriesRow row)
                {
                    // Groups samples by session id plus revision; OrderByDescending is stable, so
                    // when several share a key the first in row.Points order is kept.
                    return row.Points.GroupBy(SampleSessionKey).ToDictionary(delegate(IGrouping<string,ReportSample> group){return group.Key;},delegate(IGrouping<string,ReportSample> group){return group.OrderByDescending(delegate(ReportSample sample){return sample.SessionRevision;}).First();},StringComparer.OrdinalIgnoreCase);
                }).ToList();
                FlowLayoutPanel top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=43,Padding=new Padding(8,6,8,3),WrapContents=false,AutoScroll=true,BackColor=Color.FromArgb(246,248,251)};
                top.Controls.Add(new Label{Text="Tablo formatı",AutoSize=true,Padding=new Padding(3,6,5,0)});
                // The selected index follows TargetTableLayout's numeric values.
                formatChoice.Items.AddRange(new object[]{"1 - Yalnız koordinatlar","2 - Koordinatlar + kırmızı farklar"});formatChoice.SelectedIndex=(int)selectedLayout;top.Controls.Add(formatChoice);
                top.Controls.Add(new Label{Text="Fark birimi",AutoSize=true,Padding=new Padding(3,6,5,0)});
                // The unit matters only for difference rows, so it is disabled in the
                // coordinates-only layout.
                unitChoice.Items.AddRange(new object[]{"mm","m"});unitChoice.SelectedIndex=selectedUnit==TargetDifferenceUnit.Metre?1:0;unitChoice.Enabled=selectedLayout==TargetTableLayout.CoordinatesAndDifferences;top.Controls.Add(unitChoice);
                Button previous=new Button{Text="◀ Önceki tarihler",AutoSize=true,Height=28},next=new Button{Text="Sonraki tarihler ▶",AutoSize=true,Height=28};
                previous.Click+=delegate{if(page>0){page--;RefreshColumns();}};
                // Moves on only if another page exists: with 36 sessions on page 1, (1 + 1) × 18 =
                // 36 is not below 36, so nothing happens.
                next.Click+=delegate{if((page+1)*SessionsPerPage<snapshot.Sessions.Count){page++;RefreshColumns();}};
                top.Controls.Add(previous);top.Controls.Add(next);top.Controls.Add(pageLabel);
                Button viewButton=new Button{Text="Tablo ayarları ⚙",AutoSize=true,Height=28};viewButton.Click+=delegate{ConfigureTableOptions();};top.Controls.Add(viewButton);
                Button export=new Button{Text="Excel (.xlsx) kaydet",AutoSize=true,Height=28};export.Click+=delegate{ExportExcel();};top.Controls.Add(export);
                Button close=new Button{Text="Kapat (ESC)",AutoSize=true,Height=28};close.Click+=delegate{Close();};top.Controls.Add(close);
                Label note=new Label{Dock=DockStyle.Top,Height=32,Padding=new Padding(10,7,2,0),Text="Format 1: yalnız X/Y/Z. Format 2: her hedef için üstte koordinat, altta kırmızı ΔX/ΔY/ΔZ (Okuma − Sıfır). Koordinatlar m, farklar seçilen birimdedir."};
                // The 32-pixel top padding pushes header text down, leaving room for the group
                // band painted above it.
                grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(194,220,248);grid.DefaultCellStyle.SelectionForeColor=Color.Black;grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(220,233,246);grid.ColumnHeadersDefaultCellStyle.WrapMode=DataGridViewTriState.False;grid.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;grid.ColumnHeadersDefaultCellStyle.Padding=new Padding(0,32,0,0);grid.ColumnHeadersHeight=67;grid.RowTemplate.Height=26;
                grid.CellValueNeeded+=new DataGridViewCellValueEventHandler(GridCellValueNeeded);
                // Difference rows are coloured red. In the normal layout they are every odd row
                // from column 4 on; in the transposed layout, after the three zero rows, every
                // second row from column 1 on.
                grid.CellFormatting+=delegate(object sender,DataGridViewCellFormattingEventArgs args){if(args.RowIndex<0||args.ColumnIndex<(options.TargetsAsColumns?1:4))return;Color color=((options.TargetsAsColumns?(selectedLayout==TargetTableLayout.CoordinatesAndDifferences && args.RowIndex>=3 && (args.RowIndex-3)%2==1):(selectedLayout==TargetTableLayout.CoordinatesAndDifferences && args.RowIndex%2==1))?Color.FromArgb(214,20,20):Color.FromArgb(22,37,54));args.CellStyle.ForeColor=color;args.CellStyle.SelectionForeColor=color;};
                grid.Paint+=new PaintEventHandler(DrawGroupedHeadersAndMergedCells);
                // Rows are striped per logical unit: a target's row pair in the normal layout, and
                // blocks of six grid rows in the transposed one.
                grid.RowPrePaint+=delegate(object sender,DataGridViewRowPrePaintEventArgs args){bool differences=selectedLayout==TargetTableLayout.CoordinatesAndDifferences;bool isDifference=options.TargetsAsColumns?(differences && args.RowIndex>=3 && (args.RowIndex-3)%2==1):(differences && args.RowIndex%2==1);int logical=options.TargetsAsColumns?args.RowIndex/6:(differences?args.RowIndex/2:args.RowIndex);args.InheritedRowStyle.ForeColor=isDifference?Color.FromArgb(198,32,32):Color.FromArgb(22,37,54);args.InheritedRowStyle.BackColor=logical%2==0?Color.White:Color.FromArgb(247,250,254);};
                // The new unit is reported to the dashboard before the grid is rebuilt.
                unitChoice.SelectedIndexChanged+=delegate{selectedUnit=unitChoice.SelectedIndex==1?TargetDifferenceUnit.Metre:TargetDifferenceUnit.Millimetre;if(onUnitChanged!=null)onUnitChanged(selectedUnit);RefreshColumns();};
                formatChoice.SelectedIndexChanged+=delegate{selectedLayout=(TargetTableLayout)formatChoice.SelectedIndex;unitChoice.Enabled=selectedLayout==TargetTableLayout.CoordinatesAndDifferences;if(onLayoutChanged!=null)onLayoutChanged(selectedLayout);RefreshColumns();};
                // The top bar is added last so it docks topmost, with the note and title below it
                // and the summary at the bottom.
                Controls.Add(grid);Controls.Add(summary);Controls.Add(titleDisplay);Controls.Add(note);Controls.Add(top);
                UpdateTitle();RefreshColumns();
            }
            /// <summary>
            /// Must build the same key as snapshot.Sessions[i].Key for the pointMaps lookups to
            /// hit.
            /// </summary>
            private static string SampleSessionKey(ReportSample sample){return (sample.SessionId??string.Empty)+"|"+sample.SessionRevision.ToString(CultureInfo.InvariantCulture);}
            private void RefreshColumns()
            {
                // Row count is zeroed before columns are removed so the grid does not request
                // values for columns being torn down.
                grid.SuspendLayout();
                try
                {
                    grid.RowCount=0;grid.Columns.Clear();
                    // The transposed branch returns early; finally still resumes layout.
                    if(options.TargetsAsColumns){RefreshTransposedColumns();UpdateTitle();grid.Invalidate();return;}
                    grid.ColumnHeadersHeight=67;grid.ColumnHeadersDefaultCellStyle.Padding=new Padding(0,32,0,0);
                    // The name and zero columns are frozen so they stay in view while session
                    // columns scroll.
                    AddColumn("Nokta","NOKTA ADI",Math.Max(180,options.ColumnWidth),true);
                    AddColumn("X0","X0",options.ColumnWidth,true);AddColumn("Y0","Y0",options.ColumnWidth,true);AddColumn("Z0","Z0",options.ColumnWidth,true);
                    // Sessions on the current page; on page 1 with 40 sessions this is 18 to 35.
                    int start=page*SessionsPerPage,end=Math.Min(snapshot.Sessions.Count,start+SessionsPerPage);
                    for(int s=start;s<end;s++)
                    {
                        // Three columns per session; session s, axis a is column 4 + (s − start) ×
                        // 3 + a, the mapping GridCellValueNeeded and the header painter use.
                        AddColumn("T"+s.ToString()+"X","X",options.ColumnWidth,false);
                        AddColumn("T"+s.ToString()+"Y","Y",options.ColumnWidth,false);
                        AddColumn("T"+s.ToString()+"Z","Z",options.ColumnWidth,false);
                    }
                    grid.Columns[0].HeaderCell.Style.Padding=new Padding(0);
                    // The differences layout needs two grid rows per target: the reading row and
                    // the red difference row.
                    grid.RowCount=snapshot.Rows.Count*(selectedLayout==TargetTableLayout.CoordinatesAndDifferences?2:1);
                    ApplyAlignment();
                    // Ceiling division with a floor of one page, so 0 sessions still show 1 / 1.
                    int pages=Math.Max(1,(snapshot.Sessions.Count+SessionsPerPage-1)/SessionsPerPage);
                    pageLabel.Text="Sayfa "+(page+1).ToString()+" / "+pages.ToString();
                    string mode=selectedLayout==TargetTableLayout.CoordinatesOnly?"Format 1: Koordinatlar":"Format 2: Koordinat + fark";
                    summary.Text=snapshot.Rows.Count.ToString()+" hedef/referans • "+snapshot.Sessions.Count.ToString()+" ölçüm dönemi • "+mode + (selectedLayout==TargetTableLayout.CoordinatesAndDifferences?" • kırmızı farklar ("+TargetMonitoringExcelExporter.DifferenceUnitLabel(selectedUnit)+")":"");
                }
                finally{grid.ResumeLayout();}
                UpdateTitle();grid.Invalidate();
            }
            private void UpdateTitle()
            {
                titleDisplay.Text=options.Title??string.Empty;
                titleDisplay.Visible=options.ShowTitle && !string.IsNullOrWhiteSpace(options.Title);
            }
            private void ApplyAlignment()
            {
                DataGridViewContentAlignment numeric=options.Alignment==TargetTableAlignment.Left?DataGridViewContentAlignment.MiddleLeft:(options.Alignment==TargetTableAlignment.Right?DataGridViewContentAlignment.MiddleRight:DataGridViewContentAlignment.MiddleCenter);
                // Only the target name column in the normal layout stays left-aligned; every other
                // column uses the chosen alignment.
                for(int column=0;column<grid.Columns.Count;column++)
                    grid.Columns[column].DefaultCellStyle.Alignment=column==0 && !options.TargetsAsColumns?DataGridViewContentAlignment.MiddleLeft:numeric;
            }
            private void RefreshTransposedColumns()
            {
                AddColumn("Oturum","TARİH / BİLEŞEN",Math.Max(210,options.ColumnWidth),true);
                // One column per target reference, headed with its display name.
                for(int resultColumn=0;resultColumn<snapshot.Rows.Count;resultColumn++)AddColumn("H"+resultColumn.ToString(),snapshot.Rows[resultColumn].DisplayName(options.ShowStation),options.ColumnWidth,false);
                int firstSession=page*SessionsPerPage;
                // Sessions on this page; with 40 sessions page 2 starts at 36 and shows 4.
                int visibleSessions=Math.Min(SessionsPerPage,Math.Max(0,snapshot.Sessions.Count-firstSession));
                int pairsPerSession=selectedLayout==TargetTableLayout.CoordinatesAndDifferences?2:1;
                // Three zero rows plus three rows per session, doubled for difference rows; 18
                // sessions with differences give 3 + 108 = 111 rows.
                grid.RowCount=3+(visibleSessions*3*pairsPerSession);
                grid.ColumnHeadersHeight=63;
                grid.ColumnHeadersDefaultCellStyle.Padding=new Padding(0);
                grid.Columns[0].HeaderCell.Style.Padding=new Padding(0);
                ApplyAlignment();
                int pages=Math.Max(1,(snapshot.Sessions.Count+SessionsPerPage-1)/SessionsPerPage);
                pageLabel.Text="Sayfa "+(page+1).ToString()+" / "+pages.ToString();
                summary.Text=snapshot.Rows.Count.ToString()+" hedef sütunu • "+snapshot.Sessions.Count.ToString()+" ölçüm dönemi • Okumalar satırlarda";
            }
            private void TransposedCellValueNeeded(DataGridViewCellValueEventArgs args)
            {
                int row=args.RowIndex;
                bool isDifferenceLine=false;
                int component;
                int session=-1;
                // The first three rows hold X0, Y0 and Z0 and belong to no session.
                if(row<3)
                {
                    component=row;
                }
                else
                {
                    int rawVisible=row-3;
                    bool paired=selectedLayout==TargetTableLayout.CoordinatesAndDifferences;
                    // With differences each session takes six rows, X, ΔX, Y, ΔY, Z, ΔZ. Example:
                    // row 12 gives rawVisible 9, session +1 (9 / 6), component (9 / 2) % 3 = 1,
                    // and an odd index, so ΔY of the second visible session.
                    component=paired?((rawVisible/2)%3):(rawVisible%3);
                    isDifferenceLine=paired && rawVisible%2==1;
                    session=page*SessionsPerPage+(paired?rawVisible/6:rawVisible/3);
                    // Rows past the last session stay empty.
                    if(session>=snapshot.Sessions.Count)return;
                }

                string[] axes=new string[] {"X","Y","Z"};
                if(args.ColumnIndex==0)
                {
                    // Column 0 holds the row label: zero axis, difference axis with unit, or
                    // session caption plus axis.
                    args.Value=row<3 ? (axes[component]+"0 (m)") : (isDifferenceLine ? ("Δ"+axes[component]+" ("+TargetMonitoringExcelExporter.DifferenceUnitLabel(selectedUnit)+")") : (snapshot.Sessions[session].Caption + " / " + axes[component]));
                    return;
                }
                int resultColumn=args.ColumnIndex-1;
                if(resultColumn>=snapshot.Rows.Count)return;
                if(row<3)
                {
                    Coordinates zero=snapshot.Rows[resultColumn].Zero;
                    if(zero!=null)args.Value=FormatCoordinate(CoordinateComponent(zero,component));
                    return;
                }
                ReportSample sample;
                // A target without a sample for this session leaves the cell blank.
                if(!pointMaps[resultColumn].TryGetValue(snapshot.Sessions[session].Key,out sample))return;
                Coordinates source=isDifferenceLine?sample.Difference:sample.Reading;
                if(source==null)return;
                double value=CoordinateComponent(source,component);
                args.Value=isDifferenceLine?FormatDifference(TargetMonitoringExcelExporter.DisplayDifference(value,selectedUnit)):FormatCoordinate(value);
            }

            private void ConfigureTableOptions()
            {
                // The copy only provides initial values; on OK the results are written into
                // options, which the dashboard shares.
                TargetTableViewOptions candidate=options.Copy();
                using(Form dialog=new Form{Text="PELNEVIO Monitoring — Tablo görünümü",Width=550,Height=565,MinimumSize=new Size(500,500),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=Color.White})
                {
                    TableLayoutPanel table=new TableLayoutPanel{Dock=DockStyle.Top,ColumnCount=2,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(14,12,14,12)};
                    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,44));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,56));
                    ComboBox alignment=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};alignment.Items.AddRange(new object[]{"Sola yasla","Ortala","Sağa yasla"});alignment.SelectedIndex=(int)candidate.Alignment;
                    ComboBox orientation=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};orientation.Items.AddRange(new object[]{"Hedefler satır / tarihler sütun","Hedefler sütun / okumalar satır"});orientation.SelectedIndex=candidate.TargetsAsColumns?1:0;
                    NumericUpDown coordinates=Spinner(candidate.CoordinateDecimals,0,8),mm=Spinner(candidate.MillimetreDecimals,0,6),metre=Spinner(candidate.MetreDecimals,0,8);
                    NumericUpDown width=Spinner(candidate.ColumnWidth,65,340);width.Increment=5;CheckBox station=new CheckBox{AutoSize=true,Text="İstasyon adı görünsün",Checked=candidate.ShowStation};
                    CheckBox showTitle=new CheckBox{AutoSize=true,Text="Başlığı göster",Checked=candidate.ShowTitle};
                    TextBox title=new TextBox{Dock=DockStyle.Fill,Text=candidate.Title,MaxLength=160};
                    AddTableOptionRow(table,"Sayısal hücre hizası",alignment);AddTableOptionRow(table,"Tablo yönü",orientation);
                    AddTableOptionRow(table,"Koordinat hane (m)",coordinates);AddTableOptionRow(table,"Fark hane (mm)",mm);AddTableOptionRow(table,"Fark hane (m)",metre);
                    AddTableOptionRow(table,"Ölçüm kolon genişliği (px)",width);AddTableOptionRow(table,"Hedef adı",station);AddTableOptionRow(table,"Başlık görünürlüğü",showTitle);AddTableOptionRow(table,"Başlık metni",title);
                    Label note=new Label{AutoSize=true,MaximumSize=new Size(490,0),ForeColor=Color.DimGray,Text="Sütun başlıkları aşağı kaydırırken sabit kalır. Excel dosyasında başlıklar dondurulur. Bu ayarlar hem önizlemeye hem Excel'e uygulanır."};
                    // The note goes in the row after the last one AddTableOptionRow created.
                    table.Controls.Add(note,0,table.RowCount);table.SetColumnSpan(note,2);
                    Panel content=new Panel{Dock=DockStyle.Fill,AutoScroll=true};content.Controls.Add(table);
                    Panel footer=new Panel{Dock=DockStyle.Bottom,Height=55};Button ok=new Button{Text="Uygula",Width=115,Height=30,Anchor=AnchorStyles.Top|AnchorStyles.Right,DialogResult=DialogResult.OK};Button cancel=new Button{Text="Vazgeç",Width=95,Height=30,Anchor=AnchorStyles.Top|AnchorStyles.Right,DialogResult=DialogResult.Cancel};
                    // The footer buttons are placed by hand on resize, keeping OK at the right
                    // edge with Cancel to its left.
                    footer.Controls.Add(ok);footer.Controls.Add(cancel);footer.Resize+=delegate{ok.Left=footer.ClientSize.Width-ok.Width-12;cancel.Left=ok.Left-cancel.Width-8;ok.Top=cancel.Top=10;};
                    dialog.Controls.Add(content);dialog.Controls.Add(footer);dialog.AcceptButton=ok;dialog.CancelButton=cancel;
                    if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                    options.Alignment=(TargetTableAlignment)alignment.SelectedIndex;
                    options.TargetsAsColumns=orientation.SelectedIndex==1;
                    // Options change in place, so later previews and toolbar Excel exports use
                    // them as well.
                    options.CoordinateDecimals=(int)coordinates.Value;options.MillimetreDecimals=(int)mm.Value;options.MetreDecimals=(int)metre.Value;options.ColumnWidth=(int)width.Value;options.ShowStation=station.Checked;options.ShowTitle=showTitle.Checked;options.Title=title.Text.Trim();UpdateTitle();RefreshColumns();
                }
            }
            /// <summary>
            /// The value is clamped into range before assignment because NumericUpDown throws for a
            /// value outside Minimum and Maximum.
            /// </summary>
            private static NumericUpDown Spinner(int val,int min,int max){return new NumericUpDown{Minimum=min,Maximum=max,Value=Math.Max(min,Math.Min(max,val)),Dock=DockStyle.Left,Width=120};}
            /// <summary>
            /// Each call grows RowCount by one and places the label and control in the new row.
            /// </summary>
            private static void AddTableOptionRow(TableLayoutPanel table,string label,Control control){int row=table.RowCount++;table.RowStyles.Add(new RowStyle(SizeType.Absolute,42));table.Controls.Add(new Label{Text=label,AutoSize=true,Padding=new Padding(3,9,0,0)},0,row);table.Controls.Add(control,1,row);}
            private void AddColumn(string name,string caption,int width,bool frozen)
            {
                DataGridViewTextBoxColumn column=new DataGridViewTextBoxColumn{Name=name,HeaderText=caption,Width=width,Frozen=frozen,ReadOnly=true,SortMode=DataGridViewColumnSortMode.NotSortable};
                grid.Columns.Add(column);
            }
            private void DrawGroupedHeadersAndMergedCells(object sender,PaintEventArgs args)
            {
                // Group bands and merged cells belong only to the normal layout and need at least
                // the name and three zero columns.
                if(options.TargetsAsColumns || grid.Columns.Count<4 || grid.IsDisposed)return;
                Graphics g=args.Graphics;
                Rectangle first=grid.GetCellDisplayRectangle(0,-1,true);
                // Skips drawing when the header is too short to hold a band.
                if(first.Height<30)return;
                // The band takes at most 31 pixels or half the header height.
                int top=first.Top,bandHeight=Math.Min(31,first.Height/2);
                DrawHeaderGroup(g,1,3,top,bandHeight,"SIFIR OKUMA (m)");
                int start=page*SessionsPerPage,end=Math.Min(snapshot.Sessions.Count,start+SessionsPerPage);
                // Session bands are clipped to the area right of the frozen zero columns so
                // scrolled bands do not paint over them.
                int frozenRight=grid.GetCellDisplayRectangle(3,-1,true).Right;
                GraphicsState state=g.Save();
                try
                {
                    g.SetClip(new Rectangle(frozenRight,top,Math.Max(0,grid.ClientSize.Width-frozenRight),bandHeight));
                    for(int session=start;session<end;session++)
                    {
                        // Matches the column mapping used when the columns were created.
                        int firstColumn=4+((session-start)*3);
                        DrawHeaderGroup(g,firstColumn,firstColumn+2,top,bandHeight,snapshot.Sessions[session].Caption);
                    }
                }
                finally{g.Restore(state);}
                // Cells are merged only when each target has a reading row and a difference row.
                if(selectedLayout!=TargetTableLayout.CoordinatesAndDifferences || grid.RowCount==0)return;
                int firstVisibleRow=grid.FirstDisplayedScrollingRowIndex;
                if(firstVisibleRow<0)return;
                // One extra row is included so a partly visible pair at the bottom is still drawn.
                int lastVisibleRow=Math.Min(grid.RowCount-1,firstVisibleRow+grid.DisplayedRowCount(false)+1);
                Rectangle gridArea=grid.DisplayRectangle;
                // Clipped to the area below the header so merged cells never paint over it.
                gridArea.Y=top+first.Height;gridArea.Height=Math.Max(0,grid.ClientSize.Height-gridArea.Top);
                GraphicsState savedState=g.Save();
                try
                {
                    g.SetClip(gridArea);
                    // Starts at an even row so each pair begins with its reading row.
                    for(int pair=(firstVisibleRow/2)*2;pair<=lastVisibleRow;pair+=2)
                    {
                        // Stops before a pair whose difference row does not exist.
                        if(pair+1>=grid.RowCount)break;
                        TargetMonitoringExcelExporter.SeriesRow series=snapshot.Rows[pair/2];
                        // Name and zero coordinates are drawn once across both rows of the pair;
                        // GridCellValueNeeded leaves these cells blank on difference rows so
                        // nothing shows through.
                        for(int column=0;column<=3;column++)
                        {
                            Rectangle point=grid.GetCellDisplayRectangle(column,pair,false);
                            Rectangle difference=grid.GetCellDisplayRectangle(column,pair+1,false);
                            if(point.IsEmpty || difference.IsEmpty)continue;
                            Rectangle merged=Rectangle.Union(point,difference);
                            using(Brush fill=new SolidBrush(column==0?Color.FromArgb(232,239,247):Color.FromArgb(243,248,252)))
                                g.FillRectangle(fill,merged);
                            using(Pen line=new Pen(Color.FromArgb(150,160,172)))
                                g.DrawRectangle(line,merged.X,merged.Y,merged.Width-1,merged.Height-1);
                            string text=column==0 ? series.DisplayName(options.ShowStation) : (series.Zero==null ? "—" : FormatCoordinate(CoordinateComponent(series.Zero,column-1)));
                            // The name is left-aligned; zero values follow the chosen alignment,
                            // and long text ends with an ellipsis.
                            TextFormatFlags flags=(column==0?TextFormatFlags.Left:(options.Alignment==TargetTableAlignment.Right?TextFormatFlags.Right:(options.Alignment==TargetTableAlignment.Left?TextFormatFlags.Left:TextFormatFlags.HorizontalCenter)))|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis;
                            Rectangle textRect=Rectangle.Inflate(merged,-4,-3);
                            TextRenderer.DrawText(g,text,grid.Font,textRect,Color.FromArgb(26,42,58),flags);
                        }
                    }
                }
                finally{g.Restore(savedState);}
            }
            private void DrawHeaderGroup(Graphics g,int startCol,int endCol,int top,int bandHeight,string caption)
            {
                Rectangle first=grid.GetCellDisplayRectangle(startCol,-1,true);
                Rectangle last=grid.GetCellDisplayRectangle(endCol,-1,true);
                // A column that is not on screen gives an empty rectangle, and the band is
                // skipped.
                if(first.IsEmpty || last.IsEmpty)return;
                Rectangle rect=new Rectangle(first.Left,top,Math.Max(1,last.Right-first.Left),bandHeight);
                if(rect.Right<=0 || rect.Left>=grid.ClientSize.Width)return;
                using(Brush fill=new SolidBrush(Color.FromArgb(220,233,246))) g.FillRectangle(fill,rect);
                using(Pen line=new Pen(Color.FromArgb(150,160,172))) g.DrawRectangle(line,rect.X,rect.Y,rect.Width-1,rect.Height-1);
                TextRenderer.DrawText(g,caption??string.Empty,grid.Font,rect,Color.FromArgb(22,37,54),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine);
            }
            private void GridCellValueNeeded(object sender,DataGridViewCellValueEventArgs args)
            {
                if(args.RowIndex<0)return;
                if(options.TargetsAsColumns)
                {
                    TransposedCellValueNeeded(args);
                    return;
                }
                bool differences=selectedLayout==TargetTableLayout.CoordinatesAndDifferences;
                // With differences, two grid rows share one target: rows 4 and 5 both belong to
                // target 2.
                int seriesIndex=differences?(args.RowIndex/2):args.RowIndex;
                if(seriesIndex>=snapshot.Rows.Count)return;
                TargetMonitoringExcelExporter.SeriesRow series=snapshot.Rows[seriesIndex];
                bool isDifferenceLine=differences && args.RowIndex%2==1;
                int col=args.ColumnIndex;
                if(col==0)
                {
                    args.Value=isDifferenceLine?string.Empty:series.DisplayName(options.ShowStation);
                    return;
                }
                if(col>=1 && col<=3)
                {
                    if(!isDifferenceLine && series.Zero!=null)args.Value=FormatCoordinate(CoordinateComponent(series.Zero,col-1));
                    return;
                }
                // Removes the name and zero columns; relative / 3 gives the session on this page
                // and relative % 3 the axis.
                int relative=col-4;
                int session=page*SessionsPerPage+(relative/3);
                if(session>=snapshot.Sessions.Count)return;
                ReportSample sample;
                if(!pointMaps[seriesIndex].TryGetValue(snapshot.Sessions[session].Key,out sample))return;
                int axis=relative%3;
                if(isDifferenceLine)
                {
                    if(sample.Difference!=null)args.Value=FormatDifference(TargetMonitoringExcelExporter.DisplayDifference(CoordinateComponent(sample.Difference,axis),selectedUnit));
                }
                else if(sample.Reading!=null)args.Value=FormatCoordinate(CoordinateComponent(sample.Reading,axis));
            }
            /// <summary>
            /// Index 0 and 1 give X and Y; any other index gives Z.
            /// </summary>
            private static double CoordinateComponent(Coordinates value,int index){return index==0?value.X:(index==1?value.Y:value.Z);}
            private string FormatCoordinate(double value){return value.ToString(options.CoordinateFormat,CultureInfo.CurrentCulture);}
            private string FormatDifference(double value){return value.ToString(options.DifferenceFormat(selectedUnit),CultureInfo.CurrentCulture);}
            private void ExportExcel()
            {
                using(SaveFileDialog dialog=new SaveFileDialog{Title="Tabloyu Excel'e kaydet",Filter="Excel çalışma kitabı (*.xlsx)|*.xlsx",DefaultExt="xlsx",AddExtension=true,FileName="Monitoring_Sifir_Okuma_Farklar.xlsx"})
                {
                    if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                    // Writes the snapshot with the current unit, layout and options; a failure is
                    // shown in a box and the form stays open.
                    try{TargetMonitoringExcelExporter.Write(dialog.FileName,snapshot,selectedUnit,selectedLayout,options);MessageBox.Show(this,"Excel dosyası kaydedildi.\n"+dialog.FileName,"PELNEVIO Monitoring",MessageBoxButtons.OK,MessageBoxIcon.Information);}
                    catch(Exception ex){MessageBox.Show(this,ex.Message,"Excel dışa aktarma hatası",MessageBoxButtons.OK,MessageBoxIcon.Error);}
                }
            }
        }

        private sealed class GroupOption
        {
            /// <summary>
            /// The display text comes from ToString, and the "all targets" entry carries a null Id.
            /// </summary>
            internal readonly string Id;private readonly string name;internal GroupOption(string id,string title){Id=id;name=title;}public override string ToString(){return name;}
        }

        private static Bitmap CreateVividChartIcon()
        {
            // 34 × 32 transparent bitmap; the caller owns it and must dispose it.
            Bitmap icon=new Bitmap(34,32);
            using(Graphics graphics=Graphics.FromImage(icon))
            using(Pen axis=new Pen(Color.FromArgb(242,248,255),1.7f))
            using(SolidBrush zone=new SolidBrush(Color.FromArgb(39,224,226)))
            using(SolidBrush second=new SolidBrush(Color.FromArgb(255,177,65)))
            using(SolidBrush third=new SolidBrush(Color.FromArgb(255,104,141)))
            using(Pen line=new Pen(Color.FromArgb(255,241,136),2.3f))
            using(SolidBrush point=new SolidBrush(Color.White))
            {
                graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                graphics.DrawLine(axis,4,3,4,27);graphics.DrawLine(axis,4,27,31,27);
                graphics.FillRectangle(zone,8,16,6,10);graphics.FillRectangle(second,17,12,6,14);graphics.FillRectangle(third,26,6,5,20);
                PointF[] measurements=new PointF[]{new PointF(10,15),new PointF(20,10),new PointF(29,4)};
                graphics.DrawLines(line,measurements);
                foreach(PointF item in measurements)graphics.FillEllipse(point,item.X-1.7f,item.Y-1.7f,3.4f,3.4f);
            }
            return icon;
        }
        /// <summary>
        /// No wrapping, so buttons that do not fit are reached by scrolling.
        /// </summary>
        private static FlowLayoutPanel ToolBar() { return new FlowLayoutPanel { Height = 38, WrapContents = false, AutoScroll = true, Padding = new Padding(6, 4, 6, 0), BackColor = Color.FromArgb(246, 248, 251) }; }
        private static void AddChartNavigationControls(FlowLayoutPanel bar,MonitoringTargetChart surface)
        {
            CheckBox pan=new CheckBox{Appearance=Appearance.Button,Text="Pan (sürükle)",Checked=surface.PanMode,AutoSize=true,Height=28,TextAlign=ContentAlignment.MiddleCenter};
            pan.CheckedChanged+=delegate{surface.SetPanMode(pan.Checked);};bar.Controls.Add(pan);
            Label factor=new Label{Text="Düşey ×"+surface.VerticalExaggeration.ToString("0.##",CultureInfo.CurrentCulture),AutoSize=true,Padding=new Padding(9,7,3,0)};
            // Each step divides or multiplies by 1.5 and the label reads the factor back from the
            // chart, so 1 becomes 1.5 and then 2.25, and any limit the chart applies shows in the
            // label.
            AddButton(bar,"Düşey −",delegate{surface.SetVerticalExaggeration(surface.VerticalExaggeration/1.5);factor.Text="Düşey ×"+surface.VerticalExaggeration.ToString("0.##",CultureInfo.CurrentCulture);return Task.CompletedTask;});
            bar.Controls.Add(factor);
            AddButton(bar,"Düşey +",delegate{surface.SetVerticalExaggeration(surface.VerticalExaggeration*1.5);factor.Text="Düşey ×"+surface.VerticalExaggeration.ToString("0.##",CultureInfo.CurrentCulture);return Task.CompletedTask;});
            AddButton(bar,"Zoom Extents",delegate{surface.ZoomExtents();return Task.CompletedTask;});
            // Reset sets the label to ×1 directly instead of reading the chart.
            AddButton(bar,"Görünümü sıfırla",delegate{surface.ResetNavigation();factor.Text="Düşey ×1";return Task.CompletedTask;});
            Label help=new Label{Text="Orta tuş: pan • Tekerlek: yakınlaştır • değerler değişmez",AutoSize=true,Padding=new Padding(10,7,0,0),ForeColor=Color.DimGray};bar.Controls.Add(help);
            ToolTip tip=new ToolTip();tip.SetToolTip(pan,"Sol fare tuşuyla grafiği yatay ve düşey sürükle. Orta tuş her zaman pan yapar.");tip.SetToolTip(factor,"Görsel Y ekseni çarpanı (0,5×–20×). Ölçüm, alarm ve mm değerleri değişmez.");
        }
        private static Label Label(string text) { return new Label { Text = text, AutoSize = true, Padding = new Padding(4, 7, 2, 0) }; }
        private static void AddButton(Control area, string title, Func<Task> action)
        {
            Button button = new Button { Text = title, AutoSize = true, Height = 28 };
            // An exception thrown by any toolbar action is shown in a message box owned by its
            // toolbar instead of escaping the async event handler.
            button.Click += async delegate(object s, EventArgs e) { try { await action(); } catch (Exception ex) { MessageBox.Show(area, ex.Message, "Monitoring"); } };
            area.Controls.Add(button);
        }
    }
}
