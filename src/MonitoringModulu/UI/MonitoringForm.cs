/*
 * Hosts the deformation-monitoring window inside AutoCAD. It drives a project workspace through a
 * fixed sequence: license check, then opening or creating a project, then loading regions, then
 * stations, then the session matrix for the selected station. The form is the view for
 * MonitoringFormController, which calls back into the public Show*, Replace*, Add* and SetBusy
 * methods, while other work calls the workspace directly on Task.Run. Because the UI can change
 * while work is in flight, each async path captures its inputs and a version counter first, and
 * applies a result only if the counter, project path and selection are unchanged. A project is
 * only usable while the history links its folder to the active AutoCAD drawing, and
 * ApplyProjectAvailability enables or disables the toolbars to match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Application;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Reporting;
using _valmeTia.MonitoringModulu.Security;
using _valmeTia.MonitoringModulu.Storage;

namespace _valmeTia.MonitoringModulu.UI
{
    /// <summary>
    /// Implements IMonitoringFormView so the controller can push regions, stations, matrix pages,
    /// import and baseline results back into the form. The binding flag is raised whenever lists or
    /// selections are changed from code, so the SelectedIndexChanged handlers don't start a second
    /// load while the form repopulates itself.
    /// </summary>
    sealed class MonitoringForm : Form, IMonitoringFormView
    {
        /// <summary>
        /// Item type for the recent-projects list box. ToString returns Display, so the list shows
        /// a status prefix plus the folder name, while Directory keeps the full path used for
        /// opening and for the hover tooltip.
        /// </summary>
        private sealed class RecentProjectShortcut
        {
            internal string Directory;
            internal string Display;
            public override string ToString()
            {
                return Display;
            }
        }

        /// <summary>
        /// Pairs a built report table with the precisionVersion and decimal count it was built
        /// with, so callers can tell whether the table still matches the current coordinate
        /// precision.
        /// </summary>
        private sealed class FormattedReportTable
        {
            internal int Version { get; set; }
            internal int CoordinateDecimals { get; set; }
            internal DataTable Table { get; set; }
        }
        /// <summary>
        /// The same workspace instance is shared by the form, the target dashboard and the
        /// controller's backend, so all three see the same open project.
        /// </summary>
        private readonly MonitoringWorkspace workspace;
        private readonly MonitoringFormController controller;
        /// <summary>
        /// The whole working area starts disabled; RunShellAsync sets Enabled to the authorized
        /// flag when it finishes, so it only opens after a successful license check.
        /// </summary>
        private readonly Panel content = new Panel { Dock = DockStyle.Fill, Enabled = false };
        /// <summary>
        /// Status line shared by every operation; RunShellAsync and RunLocalAsync compare its text
        /// with their "in progress" text to decide whether to overwrite it with a success message.
        /// </summary>
        private readonly Label status = new Label
        {
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            Padding = new Padding(8),
            BackColor = Color.FromArgb(232, 240, 246),
            Text = "Monitoring lisans hakkı doğrulanıyor…"
        };
        private readonly Label projectInfo = new Label { AutoSize = true, Text = "Proje açılmadı", Padding = new Padding(8), ForeColor = Color.DarkSlateBlue };
        /// <summary>
        /// Binding lists used as DataSource for the region and station list boxes; Replace refills
        /// them with change events switched off and raises one reset at the end.
        /// </summary>
        private readonly BindingList<NamedItem> regionItems = new BindingList<NamedItem>();
        private readonly BindingList<NamedItem> stationItems = new BindingList<NamedItem>();
        private readonly ListBox regions = CatalogList();
        private readonly ListBox stations = CatalogList();
        private readonly ListBox recentProjects = CatalogList();
        /// <summary>
        /// Loaded once at construction; maps drawing paths to project folders and supplies the
        /// recent-project list that RefreshRecentProjects shows.
        /// </summary>
        private readonly MonitoringProjectHistory projectHistory = MonitoringProjectHistory.Load();
        private readonly ToolTip recentProjectsToolTip = new ToolTip();
        /// <summary>
        /// Drawing path last handled by ActivateDrawingProjectAsync; a non-forced activation of the
        /// same drawing returns early by comparing against this value.
        /// </summary>
        private string observedDrawingKey;
        /// <summary>
        /// Set to the active AutoCAD document only when a project is opened while that document has
        /// no drawing key, so IsProjectLinkedToCurrentDrawing can match it by reference instead of
        /// by path.
        /// </summary>
        private Autodesk.AutoCAD.ApplicationServices.Document transientProjectDrawing;
        /// <summary>
        /// Set while ActivateDrawingProjectAsync opens a linked project, so a further activation
        /// event arriving in that window returns immediately.
        /// </summary>
        private bool restoringDrawingProject;
        private readonly MonitoringTargetDashboard targetDashboard;
        private readonly TextBox search = new TextBox { Width = 190 };
        private readonly CheckBox history = new CheckBox { Text = "Eski hedefleri göster", AutoSize = true };
        private readonly MonitoringMatrixGrid matrix = new MonitoringMatrixGrid();
        private readonly DataGridView baselines = Grid();
        private readonly ComboBox baselineHistoryTarget = Combo(340);
        private readonly Label baselineHistoryNote = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(920, 0),
            Padding = new Padding(8, 7, 8, 4),
            ForeColor = Color.DarkSlateBlue,
            Text = "Bu arşiv değiştirilemez; hedefin ilk ve sonraki yeniden sıfırlama dönemlerini gösterir."
        };
        private readonly DataGridView report = Grid();
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly Label targetSummary = new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            Padding = new Padding(9, 8, 9, 4),
            AutoEllipsis = true,
            Text = "Seçili hedefler (0): Yok",
            BackColor = Color.FromArgb(243, 247, 251),
            ForeColor = Color.DarkSlateBlue
        };
        private readonly ToolTip targetSummaryToolTip = new ToolTip();
        private readonly Button archiveButton;
        private readonly Button baselineSourceButton;
        private readonly ToolTip baselineSourceToolTip = new ToolTip();
        private readonly Button backupButton;
        /// <summary>
        /// The default report window runs from 30 days before today to the start of tomorrow; the
        /// picker label marks the end date as exclusive.
        /// </summary>
        private readonly DateTimePicker from = DatePicker(DateTime.Today.AddDays(-30));
        private readonly DateTimePicker until = DatePicker(DateTime.Today.AddDays(1));
        private readonly CheckBox x = Axis("X");
        private readonly CheckBox y = Axis("Y");
        private readonly CheckBox z = Axis("Z");
        private readonly CheckBox d3 = Axis("3D");
        private readonly CheckBox showBaselineSources = new CheckBox { Text = "Ham sıfır kaynaklarını göster", Checked = false, AutoSize = true };
        private readonly ComboBox zeroTimeMode = Combo(185);
        private readonly ToolTip zeroTimeModeToolTip = new ToolTip();
        private readonly ComboBox graph = Combo(180);
        private readonly MonitoringChart chart = new MonitoringChart();
        private readonly TextBox statistics = new TextBox
        {
            Dock = DockStyle.Bottom,
            Height = 95,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical
        };
        private readonly TableLayoutPanel catalogActions = CatalogPanel();
        private readonly FlowLayoutPanel matrixActions = Bar(116);
        private readonly FlowLayoutPanel reportActions = Bar(112);
        private readonly FlowLayoutPanel shellToolbar = Bar(48);
        private readonly TableLayoutPanel alarmEditor = new TableLayoutPanel();
        private readonly Label alarmRegionName = new Label { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        private readonly Label alarmProfileBadge = new Label { AutoSize = true, Padding = new Padding(8, 4, 8, 4) };
        private readonly NumericUpDown alarmXMinimum = AlarmNumber();
        private readonly NumericUpDown alarmXMaximum = AlarmNumber();
        private readonly NumericUpDown alarmYMinimum = AlarmNumber();
        private readonly NumericUpDown alarmYMaximum = AlarmNumber();
        private readonly NumericUpDown alarmZMinimum = AlarmNumber();
        private readonly NumericUpDown alarmZMaximum = AlarmNumber();
        private readonly NumericUpDown alarmD3Minimum = AlarmNumber();
        private readonly NumericUpDown alarmD3Maximum = AlarmNumber();
        private readonly Button alarmMinimumColor = AlarmColorButton("Minimum çizgi rengi");
        private readonly Button alarmMaximumColor = AlarmColorButton("Maksimum çizgi rengi");
        private readonly NumericUpDown alarmLineWidth = LineWidthNumber();
        private readonly Button zeroLineColor = AlarmColorButton("Sıfır çizgisi rengi");
        private readonly NumericUpDown zeroLineWidth = LineWidthNumber();
        private readonly ComboBox zeroLineOrder = Combo(220);
        /// <summary>
        /// Counts outstanding busy signals per area. SetBusy increments on true and decrements on
        /// false, and the area only leaves the dictionary when its count falls back to zero.
        /// </summary>
        private readonly Dictionary<MonitoringBusyArea, int> busyAreas = new Dictionary<MonitoringBusyArea, int>();
        /// <summary>
        /// Current region, station, paging offsets, search text and selections. It is replaced with
        /// a new instance on project open and rebuilt from the matrix by CaptureMatrixState before
        /// paging or reloading.
        /// </summary>
        private MonitoringViewState viewState = new MonitoringViewState();
        /// <summary>
        /// lastReport through lastReportSnapshotVersion hold the last prepared report;
        /// InvalidateReportSnapshot clears them, and a lastReportSnapshotVersion of zero means no
        /// usable snapshot exists.
        /// </summary>
        private List<ReportSample> lastReport;
        private DataTable lastTable;
        private Components lastComponents;
        private RegionAlarmProfile lastAlarmProfile;
        private string lastRegionId;
        private int lastReportSnapshotVersion;
        /// <summary>
        /// Series of the last clicked matrix cell; ReplaceTargetAsync acts on it and
        /// RefreshBaselineHistoryTargetsAsync falls back to it as the preferred target.
        /// </summary>
        private string currentSeriesId;
        /// <summary>
        /// True while lists or selections are changed from code; the region and station handlers,
        /// search and history handlers check it and do nothing while it is set.
        /// </summary>
        private bool binding;
        private bool authorized;
        private bool shellBusy;
        /// <summary>
        /// True while a multi-file import loop runs; ShowImportResult then skips its per-file
        /// matrix reload and first-baseline prompt.
        /// </summary>
        private bool multiFileImportActive;
        /// <summary>
        /// Incremented by ShowImportResult; the import loop compares it before and after each file
        /// to learn whether the controller reported success.
        /// </summary>
        private int multiFileImportSuccessCount;
        /// <summary>
        /// Set by FormClosing; CanApplyResults turns false from then on, so every pending
        /// continuation stops before touching controls.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Each counter is incremented when its kind of request starts or is invalidated; a request
        /// captures the new value and drops its result if the counter has moved by the time the
        /// result arrives.
        /// </summary>
        private int precisionVersion;
        private int targetSummaryVersion;
        private int targetSelectionVersion;
        private int baselineHistoryRequestVersion;
        private int alarmProfileVersion;
        private int reportSnapshotVersion;
        /// <summary>
        /// Suppresses the baseline-history combo's SelectedIndexChanged handler while the combo is
        /// filled or selected from code, so that change does not trigger a history load.
        /// </summary>
        private bool baselineHistoryBinding;

        internal MonitoringForm(IMonitoringAccess access)
        {
            // The workspace is built first because the dashboard and the controller's backend both
            // take it.
            workspace = new MonitoringWorkspace(access);
            targetDashboard = new MonitoringTargetDashboard(workspace);
            controller = new MonitoringFormController(new WorkspaceBackend(workspace), this);
            // Fixed starting size with a minimum and DPI scaling; the toolbar buttons below are
            // created before the panels that host them.
            Text = "PELNEVIO Monitoring — Deformasyon takibi";
            Width = 1600;
            Height = 960;
            MinimumSize = new Size(1040, 680);
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;

            AddButton(shellToolbar, "Yeni proje", NewProjectAsync);
            AddButton(shellToolbar, "Proje klasörü aç", OpenProjectAsync);
            AddButton(shellToolbar, "Eski projeyi dönüştür", ConvertLegacyProjectAsync);
            // Backup and archive buttons are kept in fields because ApplyProjectAvailability
            // enables them only when a linked project is open.
            backupButton = AddButton(shellToolbar, "Yedekle", BackupAsync);
            archiveButton = AddButton(shellToolbar, "Sıfır arşivle", ArchiveAsync);
            // Created by hand rather than through AddButton because its click is synchronous and
            // only toggles matrix columns; it stays disabled until UpdateBaselineSourceButton
            // finds baseline source sessions.
            baselineSourceButton = new Button
            {
                Text = "Sıfır kaynakları",
                AutoSize = false,
                Width = 125,
                Height = 30,
                FlatStyle = FlatStyle.System,
                Enabled = false
            };
            // Toggles the raw baseline source columns in the matrix, then refreshes the button
            // tooltip and status to describe the new state.
            baselineSourceButton.Click += delegate
            {
                matrix.SetBaselineSourcesVisible(!matrix.BaselineSourcesVisible);
                UpdateBaselineSourceButton();
                status.Text = matrix.BaselineSourcesVisible
                    ? "Aktif sıfırı oluşturan ham tarih grupları gösteriliyor."
                    : "Aktif sıfır tek X0/Y0/Z0 kolonunda; kaynak tarihler gizli.";
            };
            // The alarm editor stays disabled until ApplyAlarmProfile fills it from a loaded,
            // imported or default profile.
            alarmEditor.Enabled = false;
            alarmMinimumColor.Click += delegate { ChooseAlarmColor(alarmMinimumColor); };
            alarmMaximumColor.Click += delegate { ChooseAlarmColor(alarmMaximumColor); };
            zeroLineColor.Click += delegate { ChooseAlarmColor(zeroLineColor); };
            // Item order matters: index 0 maps to BelowMeasurements and index 1 to
            // AboveMeasurements in both ReadAlarmProfile and ApplyAlarmProfile.
            zeroLineOrder.Items.AddRange(new object[] { "Ölçümlerin altında", "Ölçümlerin üstünde" });
            zeroLineOrder.SelectedIndex = 0;
            shellToolbar.Controls.Add(projectInfo);
            Panel catalog = new Panel { Dock = DockStyle.Left, Width = 360, Padding = new Padding(8), BackColor = Color.FromArgb(246, 248, 251) };
            // Rows 0 to 5 here match the six row styles set up in CatalogPanel: label, list,
            // button, label, list, button.
            catalogActions.Controls.Add(Label("BÖLGE"), 0, 0);
            catalogActions.Controls.Add(regions, 0, 1);
            Button addRegionButton = AddButton(catalogActions, "+ Bölge", AddRegionAsync);
            catalogActions.SetCellPosition(addRegionButton, new TableLayoutPanelCellPosition(0, 2));
            addRegionButton.Dock = DockStyle.Fill;
            addRegionButton.AutoSize = false;
            catalogActions.Controls.Add(
                Label("CİHAZ İSTASYONU (İSTEĞE BAĞLI)"), 0, 3);
            catalogActions.Controls.Add(stations, 0, 4);
            Button addStationButton = AddButton(catalogActions, "+ Cihaz istasyonu", AddStationAsync);
            catalogActions.SetCellPosition(addStationButton, new TableLayoutPanelCellPosition(0, 5));
            addStationButton.Dock = DockStyle.Fill;
            addStationButton.AutoSize = false;
            // WinForms docks controls in reverse order of addition, so the recent-projects panel
            // added last takes the top edge first, the catalog actions dock below it, and the help
            // panel fills what remains.
            catalog.Controls.Add(BuildHelpPanel());
            catalog.Controls.Add(catalogActions);
            catalog.Controls.Add(BuildRecentProjectsPanel());

            Panel right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            right.Controls.Add(tabs);

            Splitter splitter = new Splitter
            {
                Dock = DockStyle.Left,
                Width = 6,
                MinSize = 300,
                MinExtra = 600,
                BackColor = Color.FromArgb(218, 224, 232)
            };
            // Same reverse-order docking: the toolbar added last docks at the top first, then the
            // catalog on the left, the splitter beside it, and the tab area fills the rest.
            content.Controls.Add(right);
            content.Controls.Add(splitter);
            content.Controls.Add(catalog);
            content.Controls.Add(shellToolbar);
            Controls.Add(content);
            // Footer with the status line and the re-verify button; it sits outside content, so it
            // stays usable while content is disabled before authorization or during a shell
            // operation.
            TableLayoutPanel bottom = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.FromArgb(232, 240, 246)
            };
            MonitoringUiSizing.ConfigurePersistentFooter(bottom);
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Button verifyButton = new Button
            {
                Text = "Yetkiyi yeniden kontrol et",
                AutoSize = true,
                MinimumSize = new Size(215, 30),
                Anchor = AnchorStyles.Right
            };
            // Lets the user retry the license check; VerifyLicenseAsync returns at once if a shell
            // operation is already running.
            verifyButton.Click += async delegate { await VerifyLicenseAsync(); };
            bottom.Controls.Add(status, 0, 0);
            bottom.Controls.Add(verifyButton, 1, 0);
            Controls.Add(bottom);

            // DisplayMember and ValueMember refer to NamedItem properties; SelectedId reads the Id
            // straight from the selected item.
            regions.DataSource = regionItems;
            regions.DisplayMember = "Name";
            regions.ValueMember = "Id";
            stations.DataSource = stationItems;
            stations.DisplayMember = "Name";
            stations.ValueMember = "Id";
            // Tabs are built before WireEvents so the handlers attach to controls that already
            // exist, and the session-matrix tab at index 1 is shown first.
            BuildTabs();
            if (tabs.TabPages.Count > 1) tabs.SelectedIndex = 1;
            WireEvents();
            RefreshRecentProjects();
            // No project is open yet, so this disables every project-bound toolbar and tab until
            // one is opened and linked.
            ApplyProjectAvailability();
        }

        /// <summary>
        /// Checked after every await; false once closing has started or the form is being or has
        /// been disposed.
        /// </summary>
        public bool CanApplyResults { get { return !closing && !IsDisposed && !Disposing; } }
        /// <summary>
        /// A project counts as open when the workspace has a database path.
        /// </summary>
        private bool HasOpenProject { get { return !string.IsNullOrWhiteSpace(workspace.DatabasePath); } }
        /// <summary>
        /// A project is only usable when the history links the active drawing to the open project's
        /// root folder. For a drawing without a key (no rooted existing file), the only match is
        /// the exact document object remembered in transientProjectDrawing.
        /// </summary>
        private bool IsProjectLinkedToCurrentDrawing
        {
            get
            {
                if (!HasOpenProject) return false;
                string currentDrawing = CurrentDrawingKey();
                if (string.IsNullOrEmpty(currentDrawing))
                    return transientProjectDrawing != null &&
                        ReferenceEquals(transientProjectDrawing, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                string linkedProject = projectHistory.ForDrawing(currentDrawing);
                return !string.IsNullOrEmpty(linkedProject) && SamePath(linkedProject, workspace.ProjectRoot);
            }
        }

        /// <summary>
        /// Compares two paths after resolving them to full paths and trimming trailing separators,
        /// ignoring case. For example "C:\Data\Proj\" and "c:\data\proj" are equal. Blank input or
        /// a path that Path.GetFullPath rejects gives false rather than an exception.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try
            {
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd('\\', '/'),
                    Path.GetFullPath(b).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
        }

        /// <summary>
        /// Returns the full path of the active AutoCAD drawing, or null when there is no document,
        /// its name is blank, not rooted or not an existing file, or one of the caught exceptions
        /// occurs. Callers treat null as a drawing with no key.
        /// </summary>
        private static string CurrentDrawingKey()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document == null || string.IsNullOrWhiteSpace(document.Name)) return null;
                string path = document.Name;
                if (!Path.IsPathRooted(path) || !File.Exists(path)) return null;
                return Path.GetFullPath(path);
            }
            catch (ArgumentException) { return null; }
            catch (IOException) { return null; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        }

        /// <summary>
        /// Reference-counts busy signals per area. For example two Matrix loads starting give a
        /// count of 2, the first finishing leaves 1 and the area still busy, and the second removes
        /// it. Toolbars are re-evaluated on every call, but the status text only changes when an
        /// area becomes busy.
        /// </summary>
        public void SetBusy(MonitoringBusyArea area, bool isBusy)
        {
            int existing;
            busyAreas.TryGetValue(area, out existing);
            if (isBusy) busyAreas[area] = existing + 1;
            else if (existing > 1) busyAreas[area] = existing - 1;
            else busyAreas.Remove(area);
            ApplyProjectAvailability();
            UseWaitCursor = busyAreas.Count > 0 || shellBusy;
            if (isBusy) status.Text = BusyText(area);
        }

        /// <summary>
        /// Keeps the previously selected region if it is still in the new list, otherwise Select
        /// picks the first item; the binding flag keeps this from starting a station load.
        /// </summary>
        public void ReplaceRegions(IReadOnlyList<NamedItem> items)
        {
            string selected = viewState.RegionId;
            binding = true;
            try { Replace(regionItems, items); Select(regions, selected); }
            finally { binding = false; }
        }

        /// <summary>
        /// Same as ReplaceRegions for stations, restoring viewState.StationId when it is still
        /// present.
        /// </summary>
        public void ReplaceStations(IReadOnlyList<NamedItem> items)
        {
            string selected = viewState.StationId;
            binding = true;
            try { Replace(stationItems, items); Select(stations, selected); }
            finally { binding = false; }
        }

        /// <summary>
        /// Selects the newly added region under the binding flag, so the selection handler does not
        /// run, then schedules the station and matrix load itself.
        /// </summary>
        public void AddRegion(NamedItem item)
        {
            binding = true;
            try
            {
                regionItems.Add(item);
                regions.SelectedItem = item;
                viewState = viewState.RestoreAfterDelta(item.Id);
                ResetScopeSelection();
            }
            finally { binding = false; }
            // BeginInvoke posts the load to the message queue, so it starts after this controller
            // callback has returned rather than inside it.
            BeginInvoke(new Action(async delegate { await LoadStationsAndMatrixAsync(); }));
            status.Text = "Bölge eklendi; mevcut görünüm durumu korunarak yeni bölge seçildi.";
        }

        /// <summary>
        /// Selects the new station without triggering the station handler, then posts a matrix-only
        /// reload, because the region and its station list are already current.
        /// </summary>
        public void AddStation(NamedItem item)
        {
            binding = true;
            try
            {
                stationItems.Add(item);
                stations.SelectedItem = item;
                viewState = viewState.RestoreAfterStationDelta(item.Id);
                ResetScopeSelection();
            }
            finally { binding = false; }
            BeginInvoke(new Action(async delegate { await RequestMatrixAsync(false); }));
            status.Text = "İstasyon eklendi; yalnız yeni istasyon matrisi yüklenecek.";
        }

        /// <summary>
        /// Copies the offsets from the page actually returned into viewState, so later paging and
        /// reloads start from what is on screen.
        /// </summary>
        public async void ShowMatrix(MatrixPage page)
        {
            viewState.TargetOffset = page.TargetOffset;
            viewState.SessionOffset = page.SessionOffset;
            matrix.BindPage(page, viewState);
            UpdateBaselineSourceButton();
            status.Text = page.Targets.Count + " hedef ve " + page.Sessions.Count + " ölçüm oturumu gösteriliyor.";
            await RefreshTargetSummaryAsync();
        }

        public void ShowObservationDetails(ObservationDetailPage page)
        {
            matrix.BindDetails(page);
            status.Text = page.Rows.Count + " ham gözlem gösteriliyor; residual tam oturum ortalamasındandır.";
        }

        /// <summary>
        /// For a single file this reloads the matrix and, when the import touched any series and
        /// the project has no baseline yet, offers to preview the session as the first zero. During
        /// a multi-file import it only bumps the success counter, which the import loop uses to
        /// detect that this file succeeded.
        /// </summary>
        public async void ShowImportResult(MeasurementSessionResult result)
        {
            if (!CanApplyResults) return;
            // Computed before anything else so the decision reflects whether this call belongs to
            // a multi-file import.
            bool offerFirstZero = !multiFileImportActive;
            multiFileImportSuccessCount++;
            status.Text = result.RawCount + " ham satır, " + result.UsedCount + " kullanılan gözlem ve " + result.AffectedSeriesIds.Count + " hedef ortalaması kabul edildi.";
            InvalidateReportSnapshot();
            if (!multiFileImportActive) await RequestMatrixAsync(false);
            if (offerFirstZero && result.AffectedSeriesIds.Count > 0 && !workspace.HasAnyBaseline()
                && MessageBox.Show(
                    this,
                    "İlk onaylanan oturum kaydedildi. Bu tarihteki hedef ortalamalarını SIFIR REFERANSI olarak atamak ister misiniz? Önce sıfır önizlemesi açılacaktır.",
                    "İlk okuma / sıfır referansı",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The preview uses only the just-imported session and the series it affected,
                // under the currently selected station.
                await controller.PreviewBaselineAsync(new BaselineSelection
                {
                    StationId = SelectedId(stations),
                    SessionIds = new[] { result.SessionId },
                    SeriesIds = result.AffectedSeriesIds
                });
            }
        }

        /// <summary>
        /// Commits only if the dialog returns OK, passing the reason typed in the dialog and the
        /// Windows user name as the actor.
        /// </summary>
        public async void ShowBaselinePreview(BaselinePreview preview)
        {
            if (!CanApplyResults) return;
            using (MonitoringBaselineDialog dialog = new MonitoringBaselineDialog(preview, workspace.ProjectTimeZone))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await controller.CommitBaselineAsync(preview, dialog.Reason, Environment.UserName);
            }
        }

        /// <summary>
        /// After a new zero set is committed, the report snapshot is dropped, the source columns
        /// are hidden again, and the matrix, the history target list and, if a target remains
        /// selected, its history are reloaded in that order.
        /// </summary>
        public async void ShowBaselineResult(BaselineCommitResult result)
        {
            if (!CanApplyResults) return;
            status.Text = result.TargetCount + " hedef için yeni sıfır seti kaydedildi. " + result.ArchiveMessage;
            InvalidateReportSnapshot();
            matrix.ResetBaselineSourceVisibility();
            UpdateBaselineSourceButton();
            await RequestMatrixAsync(false);
            await RefreshBaselineHistoryTargetsAsync();
            if (baselineHistoryTarget.SelectedItem != null) await LoadBaselineHistoryAsync();
        }

        /// <summary>
        /// Results arriving after closing has started are ignored instead of showing a message box
        /// on a closing form.
        /// </summary>
        public void ShowError(Exception exception)
        {
            if (!CanApplyResults) return;
            status.Text = exception.Message;
            MessageBox.Show(this, exception.Message, "PELNEVIO Monitoring", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// The tab order is relied on elsewhere: index 1 is the session matrix, 2 the baseline
        /// archive and 3 the reports page, which are used as literal indexes, while the connection
        /// and graphics tabs are found by their titles.
        /// </summary>
        private void BuildTabs()
        {
            TabPage start = new TabPage("Başlangıç");
            start.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                                Font = new Font("Segoe UI", 11F),
                Text = "PELNEVIO MONITORING\r\n\r\n" +
                    "1. Önce üst menüden Yeni proje oluşturun veya Proje klasörü açın.\r\n" +
                    "2. Oturum Matrisinde Ölçüm dosyalarını yükle düğmesine basın (çoklu dosya seçilebilir).\r\n" +
                    "3. İlk yüklemede bölge ve varsayılan kurulum otomatik önerilir; dosyadaki hedefler onayla tanımlanır.\r\n" +
                    "4. Oturum matrisinde tarih-saat kolonlarını başlıktan seçin.\r\n" +
                    "5. İstediğiniz tarih kolonlarını birlikte seçip oturum ortalamalarından sıfır üretin.\r\n" +
                    "6. Hücreye tıklayarak tüm durum/seri ham okumalarını ve residual değerlerini inceleyin.\r\n\r\n" +
                    "Hesap: ΔX = (Xₙ − X₀) × 1000, ΔY = (Yₙ − Y₀) × 1000, ΔZ = (Zₙ − Z₀) × 1000.\r\n" +
                    "Koordinatlar metre, deformasyonlar milimetredir."
            });
            tabs.TabPages.Add(start);

            TabPage matrixPage = new TabPage("Oturum matrisi");
            matrixActions.WrapContents = true;
            matrixActions.Controls.Add(Label("Hedef ara"));
            matrixActions.Controls.Add(search);
            matrixActions.Controls.Add(history);
            AddButton(matrixActions, "Hedefleri seç…", SelectTargetsAsync);
            // Refresh captures the matrix scroll and selection state before reloading, so the
            // reload restores the same view.
            AddButton(matrixActions, "Yenile", delegate { return ReloadMatrixAsync(false); });
            AddButton(matrixActions, "Nokta tanımlarını yükle", ImportPointsAsync);
            AddButton(matrixActions, "Ölçüm dosyalarını yükle (çoklu seçim)", ImportSessionAsync);
            AddButton(matrixActions, "Seçili tarihlerin ortalamasını sıfır yap", PreviewBaselineAsync);
            matrixActions.Controls.Add(baselineSourceButton);
            AddButton(matrixActions, "Hedef yenilendi", ReplaceTargetAsync);
            // One context menu serves both the drop-down button and the matrix's own session
            // context request, so both paths run the same two handlers.
            Button sessionActions = new Button { Text = "Oturum işlemleri ▼", AutoSize = true, Height = 30 };
            ContextMenuStrip sessionMenu = new ContextMenuStrip();
            sessionMenu.Items.Add("Seçili oturumun tarihini değiştir", null, async (sender, args) => await CorrectSelectedSessionTimeAsync());
            sessionMenu.Items.Add("Seçili oturumu matristen kaldır", null, async (sender, args) => await DeleteSelectedSessionAsync());
            sessionActions.Click += delegate { sessionMenu.Show(sessionActions, new Point(0, sessionActions.Height)); };
            matrix.SessionContextMenuRequested += delegate { sessionMenu.Show(Cursor.Position); };
            matrixActions.Controls.Add(sessionActions);
            matrixPage.Controls.Add(matrix);
            matrixPage.Controls.Add(matrixActions);
            tabs.TabPages.Add(matrixPage);

            TabPage baselinePage = new TabPage("Sıfır arşivi");
            FlowLayoutPanel baselineBar = Bar(78);
            baselineBar.WrapContents = true;
            baselineBar.Controls.Add(Label("Hedef"));
            baselineHistoryTarget.DisplayMember = "Name";
            baselineHistoryTarget.ValueMember = "Id";
            baselineBar.Controls.Add(baselineHistoryTarget);
            AddButton(baselineBar, "Geçmişi yenile", LoadBaselineHistoryAsync);
            baselineBar.Controls.Add(baselineHistoryNote);
            baselinePage.Controls.Add(baselines);
            baselinePage.Controls.Add(baselineBar);
            tabs.TabPages.Add(baselinePage);

            TabPage reportPage = new TabPage("Eski raporlar / CSV");
            reportActions.WrapContents = true;
            // Report inputs; every one of these controls invalidates the prepared report when it
            // changes (see WireEvents).
            reportActions.Controls.AddRange(new Control[]
            {
                Label("Başlangıç"), from, Label("Bitiş (hariç)"), until, x, y, z, d3, showBaselineSources
            });
            reportActions.Controls.Add(Label("Sıfır zamanı"));
            // Index 1 means the dated mode; PrepareReportAsync passes SelectedIndex == 1 to the
            // chart as the dated-baseline flag.
            zeroTimeMode.Items.AddRange(new object[] { "Zamansız (önerilen)", "Tarihli (gerçek zaman)" });
            zeroTimeMode.SelectedIndex = 0;
            zeroTimeMode.DropDownStyle = ComboBoxStyle.DropDownList;
            reportActions.Controls.Add(zeroTimeMode);
            zeroTimeModeToolTip.SetToolTip(zeroTimeMode,
                "Zamansız: yatay eksen ilk monitoring okumasından başlar. Tarihli: aktif sıfır tarihi Δ=0 noktası olarak grafiğe eklenir.");
            // Index 1 selects column charts; any other index gives component panels.
            graph.Items.AddRange(new object[] { "Bileşen panelleri", "Sütun grafiği" });
            graph.SelectedIndex = 0;
            reportActions.Controls.Add(graph);
            AddButton(reportActions, "Hedefleri seç…", SelectTargetsAsync);
            AddButton(reportActions, "Raporu hazırla", PrepareReportAsync);
            AddButton(reportActions, "Üç satırlı CSV", async delegate { await SaveReportAsync(false); });
            AddButton(reportActions, "Ayrıntılı CSV", async delegate { await SaveReportAsync(true); });
            // Synchronous action wrapped in a completed task to fit AddButton's Func<Task>
            // signature.
            AddButton(reportActions, "Tablo kolonlarını sığdır", delegate
            {
                report.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
                return System.Threading.Tasks.Task.CompletedTask;
            });
            // Size is assigned before the minimum sizes and SplitterDistance in the initializer,
            // so those values fit inside the container when they are set; docking resizes it
            // afterwards.
            SplitContainer reportSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Size = new Size(900, 600),
                Panel1MinSize = 180,
                Panel2MinSize = 120,
                SplitterDistance = 300
            };
            reportSplit.Panel1.Controls.Add(chart);
            reportSplit.Panel2.Controls.Add(report);
            reportPage.Controls.Add(reportSplit);
            // Reverse-order docking again: the report toolbar takes the top first, then the target
            // summary below it, statistics at the bottom, and the split fills the remainder.
            reportPage.Controls.Add(statistics);
            reportPage.Controls.Add(targetSummary);
            reportPage.Controls.Add(reportActions);
            tabs.TabPages.Add(reportPage);

            AddRoadmapTab("Takvim", "Bölgesel gün/hafta/ay kuralları ve saha iş üretimi için servis sınırı ayrıldı. Bu pakette zamanlanmış veya robotik ölçüm yürütülmez.");
            tabs.TabPages.Add(BuildAlarmTab());
            // The connection tab is disabled and any attempt to select it is cancelled;
            // ApplyProjectAvailability also keeps it disabled by its title prefix.
            TabPage connection = new TabPage("Bağlantı (yakında)") { Enabled = false };
            tabs.TabPages.Add(connection);
            tabs.Selecting += delegate (object sender, TabControlCancelEventArgs args) { if (args.TabPage == connection) args.Cancel = true; };
            TabPage graphicTables = new TabPage("Grafik ve tablolar");
            graphicTables.Controls.Add(targetDashboard);
            tabs.TabPages.Add(graphicTables);
        }

        /// <summary>
        /// Attaches all control, matrix, AutoCAD and lifecycle handlers. Selection handlers check
        /// binding and authorized first, so changes made from code or before the license check do
        /// nothing.
        /// </summary>
        private void WireEvents()
        {
            // A region change invalidates pending target requests and the report, then reloads the
            // alarm profile, stations and matrix.
            regions.SelectedIndexChanged += async delegate
            {
                if (!binding && authorized)
                {
                    InvalidateTargetRequests();
                    InvalidateReportSnapshot();
                    await LoadStationsAndMatrixAsync();
                }
            };
            // A station change keeps the region but returns to the first target and session page
            // and clears all selections before loading.
            stations.SelectedIndexChanged += async delegate
            {
                if (!binding && authorized)
                {
                    InvalidateTargetRequests();
                    InvalidateReportSnapshot();
                    viewState.StationId = SelectedId(stations);
                    viewState.TargetOffset = 0;
                    viewState.SessionOffset = 0;
                    ResetScopeSelection();
                    await RequestMatrixAsync(false);
                }
            };
            // Typing searches with a 200 ms debounce through the controller, restarting from the
            // first target page with the captured scroll state.
            search.TextChanged += async delegate
            {
                if (!binding && authorized && SelectedId(stations) != null)
                {
                    InvalidateTargetRequests();
                    CaptureMatrixState();
                    viewState.SearchText = search.Text;
                    viewState.TargetOffset = 0;
                    await RequestMatrixAsync(true);
                }
            };
            history.CheckedChanged += async delegate
            {
                if (!binding && authorized && SelectedId(stations) != null)
                {
                    InvalidateTargetRequests();
                    CaptureMatrixState();
                    viewState.IncludeHistory = history.Checked;
                    viewState.TargetOffset = 0;
                    await RequestMatrixAsync(false);
                }
            };
            // Paging requests from the matrix go through ChangeMatrixPageAsync, which adjusts the
            // offsets by one page.
            matrix.PageRequested += async delegate(object sender, MatrixPageRequestEventArgs args)
            {
                await ChangeMatrixPageAsync(args.Direction);
            };
            // A cell click records the current series and session and syncs the baseline-history
            // combo to that series even when the cell has no aggregate; details load only when an
            // aggregate id exists, 500 observations at a time.
            matrix.AggregateSelected += async delegate(object sender, MatrixCellEventArgs args)
            {
                currentSeriesId = args.SeriesId;
                viewState.CurrentSeriesId = args.SeriesId;
                viewState.CurrentSessionId = args.SessionId;
                SelectBaselineHistoryTarget(args.SeriesId);
                if (string.IsNullOrWhiteSpace(args.AggregateId)) return;
                await controller.LoadObservationDetailsAsync(args.AggregateId, 0, 500);
            };
            matrix.DetailPageRequested += async delegate(object sender, ObservationPageRequestEventArgs args)
            {
                await controller.LoadObservationDetailsAsync(args.AggregateId, args.Offset, 500);
            };
            // Target checkboxes in the matrix drive the report selection, so any change drops the
            // prepared report and refreshes the summary strip.
            matrix.TargetSelectionChanged += async delegate
            {
                viewState.SelectedSeriesIds = matrix.SelectedSeriesIds;
                InvalidateReportSnapshot();
                await RefreshTargetSummaryAsync();
            };
            // Loads history only for a selection the user made; code-driven selections set
            // baselineHistoryBinding and are skipped here.
            baselineHistoryTarget.SelectedIndexChanged += async delegate
            {
                if (!baselineHistoryBinding && authorized && HasOpenProject && baselineHistoryTarget.SelectedItem != null)
                {
                    await LoadBaselineHistoryAsync();
                }
            };
            // Any change to a report parameter drops the prepared snapshot, so CSV export cannot
            // write a report that no longer matches the visible controls.
            from.ValueChanged += delegate { InvalidateReportSnapshot(); };
            until.ValueChanged += delegate { InvalidateReportSnapshot(); };
            x.CheckedChanged += delegate { InvalidateReportSnapshot(); };
            y.CheckedChanged += delegate { InvalidateReportSnapshot(); };
            z.CheckedChanged += delegate { InvalidateReportSnapshot(); };
            d3.CheckedChanged += delegate { InvalidateReportSnapshot(); };
            showBaselineSources.CheckedChanged += delegate { InvalidateReportSnapshot(); };
            zeroTimeMode.SelectedIndexChanged += delegate { InvalidateReportSnapshot(); };
            graph.SelectedIndexChanged += delegate { InvalidateReportSnapshot(); };
            // The graphics dashboard is refreshed whenever its tab is shown; the baseline archive
            // tab at index 2 reloads its target list and the selected target's history.
            tabs.SelectedIndexChanged += async delegate
            {
                if (tabs.SelectedTab != null && tabs.SelectedTab.Text == "Grafik ve tablolar" && authorized && HasOpenProject)
                    await targetDashboard.RefreshAsync();
                if (tabs.SelectedIndex == 2 && authorized && HasOpenProject)
                {
                    await RefreshBaselineHistoryTargetsAsync();
                    if (baselineHistoryTarget.SelectedItem != null) await LoadBaselineHistoryAsync();
                }
            };
            // Precision changes rebuild the report table and reformat baseline columns; errors are
            // caught here because nothing else awaits this handler.
            matrix.CoordinatePrecisionChanged += async delegate
            {
                try
                {
                    await ApplyCoordinatePrecisionAsync();
                }
                catch (Exception exception) { ShowError(exception); }
            };
            // The form follows AutoCAD drawing switches; the handler is removed in FormClosing so
            // events stop reaching a closed form.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnAutoCadDocumentActivated;
            // The license check runs once the form is first shown rather than in the constructor.
            Shown += async delegate { await VerifyLicenseAsync(); };
            // closing is set first so continuations resuming during shutdown see CanApplyResults
            // as false; then the controller and tooltips are disposed.
            FormClosing += delegate
            {
                closing = true;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnAutoCadDocumentActivated;
                controller.Dispose();
                targetSummaryToolTip.Dispose();
                baselineSourceToolTip.Dispose();
                recentProjectsToolTip.Dispose();
            };
        }

        /// <summary>
        /// Clears authorized before checking, runs Authorize on a worker thread, and sets
        /// authorized only if it returns. On success it forces activation of the project linked to
        /// the current drawing; on failure RunShellAsync shows the error and content stays
        /// disabled.
        /// </summary>
        private async System.Threading.Tasks.Task VerifyLicenseAsync()
        {
            if (shellBusy) return;
            authorized = false;
            bool verified = await RunShellAsync(async delegate
            {
                await Task.Run(delegate { workspace.Authorize(); });
                authorized = true;
            }, "Lisans doğrulandı. Proje açın veya yeni proje oluşturun.");
            if (verified && authorized) await ActivateDrawingProjectAsync(true);
        }

        /// <summary>
        /// Collects name, axis mapping, time zone and parent folder in turn; cancelling any dialog
        /// returns without changes. An invalid mapping throws, and the AddButton wrapper shows the
        /// error.
        /// </summary>
        private async System.Threading.Tasks.Task NewProjectAsync()
        {
            string name = MonitoringDialogs.Ask(this, "Yeni monitoring projesi", "Proje adı", "");
            if (name == null) return;
            string map = MonitoringDialogs.Ask(this, "Koordinat eşlemesi", "X=Easting, Y=Northing için EN; X=Northing, Y=Easting için NE yazın.", "EN");
            if (map == null) return;
            // Input is trimmed and upper-cased, so " en " is accepted as EN. EN stores Easting for
            // X and Northing for Y; NE swaps them.
            map = map.Trim().ToUpperInvariant();
            if (map != "EN" && map != "NE") throw new ArgumentException("EN veya NE seçin.");
            string timeZoneId = MonitoringDialogs.SelectTimeZone(this, TimeZoneInfo.Local.Id);
            if (timeZoneId == null) return;
            string parentPath;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Monitoring proje klasörünün oluşturulacağı ana klasörü seçin." })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                parentPath = dialog.SelectedPath;
            }
            // Leftover folders from earlier interrupted operations in the chosen parent are
            // offered for cleanup before the new project is created there.
            await OfferRecoveryCleanupAsync(parentPath);
            bool created = await RunShellAsync(
                delegate
                {
                    return Task.Run(delegate
                    {
                        workspace.Create(
                            parentPath,
                            name,
                            map == "EN" ? "Easting" : "Northing",
                            map == "EN" ? "Northing" : "Easting",
                            timeZoneId);
                    });
                },
                "Proje oluşturuldu.");
            // Only a successful creation moves on to the shared project initialization.
            if (created) await AfterProjectAsync();
        }

        /// <summary>
        /// Offers cleanup in the parent of the chosen folder (or the folder itself when it has no
        /// parent, such as a drive root), then checks whether the folder is an empty project that
        /// can be rebuilt before opening it normally.
        /// </summary>
        private async System.Threading.Tasks.Task OpenProjectAsync()
        {
            string selectedPath;
            using (FolderBrowserDialog folder = new FolderBrowserDialog { Description = "monitoring.db içeren *_1E1Monitoring proje klasörünü seçin." })
            {
                if (folder.ShowDialog(this) != DialogResult.OK) return;
                selectedPath = folder.SelectedPath;
            }
            DirectoryInfo parent = Directory.GetParent(selectedPath);
            await OfferRecoveryCleanupAsync(parent == null ? selectedPath : parent.FullName);
            string emptyProject;
            try
            {
                // The recovery check runs on a worker thread; its errors are shown here and end
                // the operation, because this part is not inside RunShellAsync.
                emptyProject = await Task.Run(delegate
                {
                    return workspace.FindRecoverableEmptyProjectFolder(selectedPath);
                });
            }
            catch (Exception exception)
            {
                ShowError(exception);
                return;
            }
            if (emptyProject != null)
            {
                // Defaults to No (Button2), since recreating the database cannot bring back
                // earlier measurements.
                DialogResult answer = MessageBox.Show(this,
                    "Seçilen yerde boş bir Monitoring proje klasörü bulundu:\r\n" + emptyProject +
                    "\r\n\r\nBu klasörde monitoring.db bulunmuyor. Ölçüm veya yedek varsa İPTAL edin ve dosyaları arayın." +
                    "\r\n\r\nKlasör gerçekten hiç kullanılmadıysa yeni, BOŞ bir veritabanı oluşturulsun mu?" +
                    "\r\nEski ölçümler bu işlemle geri getirilemez.",
                    "Boş Monitoring projesini kurtar",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes) return;
                // Same mapping and time-zone questions as a new project, but an invalid mapping is
                // shown directly and ends the method instead of throwing.
                string map = MonitoringDialogs.Ask(this, "Koordinat eşlemesi", "X=Easting, Y=Northing için EN; X=Northing, Y=Easting için NE yazın.", "EN");
                if (map == null) return;
                map = map.Trim().ToUpperInvariant();
                if (map != "EN" && map != "NE")
                {
                    ShowError(new ArgumentException("EN veya NE seçin."));
                    return;
                }
                string timeZoneId = MonitoringDialogs.SelectTimeZone(this, TimeZoneInfo.Local.Id);
                if (timeZoneId == null) return;
                bool restored = await RunShellAsync(
                    delegate
                    {
                        return Task.Run(delegate
                        {
                            workspace.RestoreEmptyProjectFolder(
                                emptyProject,
                                map == "EN" ? "Easting" : "Northing",
                                map == "EN" ? "Northing" : "Easting",
                                timeZoneId);
                        });
                    },
                    "Boş proje veritabanı yeniden oluşturuldu.");
                if (restored) await AfterProjectAsync();
                return;
            }
            // Normal path: open the selected folder as a project and initialize the form for it.
            bool opened = await RunShellAsync(delegate { return Task.Run(delegate { workspace.Open(selectedPath); }); }, "Proje açıldı.");
            if (opened) await AfterProjectAsync();
        }

        /// <summary>
        /// The file and destination dialogs stay in scope until the worker finishes, so their
        /// FileName and SelectedPath are still valid inside the worker lambda.
        /// </summary>
        private async System.Threading.Tasks.Task ConvertLegacyProjectAsync()
        {
            using (OpenFileDialog file = new OpenFileDialog { Filter = "Eski Monitoring projesi|*.monitoring.sqlite;*.sqlite" })
            {
                if (file.ShowDialog(this) != DialogResult.OK) return;
                if (MessageBox.Show(this, "Kaynak değişmeden bırakılacak ve yeni proje kopyası oluşturulacak. Devam edilsin mi?", "Kopyalı dönüşüm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                using (FolderBrowserDialog destination = new FolderBrowserDialog { Description = "Dönüştürülen proje için ana klasörü seçin." })
                {
                    if (destination.ShowDialog(this) != DialogResult.OK) return;
                    await OfferRecoveryCleanupAsync(destination.SelectedPath);
                    bool converted = await RunShellAsync(delegate
                    {
                        return Task.Run(delegate { workspace.ConvertLegacy(file.FileName, destination.SelectedPath); });
                    }, "Legacy proje kopyalanıp dönüştürüldü.");
                    if (converted) await AfterProjectAsync();
                }
            }
        }

        /// <summary>
        /// Lists recovery artifacts under the folder on a worker thread, shows their file names and
        /// removes them all only if the user agrees; an empty list returns without asking.
        /// </summary>
        private async System.Threading.Tasks.Task OfferRecoveryCleanupAsync(string parentDirectory)
        {
            IReadOnlyList<string> artifacts = await Task.Run(delegate { return workspace.RecoveryArtifacts(parentDirectory); });
            if (artifacts.Count == 0) return;
            string names = string.Join(Environment.NewLine, artifacts.Select(Path.GetFileName));
            if (MessageBox.Show(this,
                "Önceki yarım işlem klasörleri bulundu:\r\n\r\n" + names + "\r\n\r\nBunlar temizlensin mi?",
                "Monitoring kurtarma",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            await Task.Run(delegate
            {
                foreach (string artifact in artifacts)
                {
                    workspace.RemoveRecoveryArtifact(parentDirectory, artifact);
                }
            });
        }

        /// <summary>
        /// Shared initialization after any project is created, opened, restored or converted. It
        /// resets the matrix, report, baseline and view state, records the link between project and
        /// drawing, and only then loads regions, stations and the matrix. It returns early if no
        /// database path is set.
        /// </summary>
        private async System.Threading.Tasks.Task AfterProjectAsync()
        {
            if (workspace.DatabasePath == null) return;
            // Invalidating controller queries first prevents results from the previous project
            // from being applied to the new one.
            controller.InvalidateQueries();
            viewState = new MonitoringViewState();
            targetDashboard.ProjectChanged();
            currentSeriesId = null;
            InvalidateReportSnapshot();
            baselines.DataSource = null;
            matrix.SetDisplayTimeZone(workspace.ProjectTimeZone);
            matrix.ResetBaselineSourceVisibility();
            matrix.BindPage(EmptyPage(), viewState);
            UpdateBaselineSourceButton();
            await RefreshTargetSummaryAsync();
            // Remembered only when the active drawing has no path key, so
            // IsProjectLinkedToCurrentDrawing can still recognise that document by reference.
            transientProjectDrawing = CurrentDrawingKey() == null
                ? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                : null;
            // Records the project root against the current drawing key (null when there is none)
            // and moves it to the recent list.
            projectHistory.Remember(workspace.ProjectRoot, CurrentDrawingKey());
            observedDrawingKey = CurrentDrawingKey();
            RefreshRecentProjects();
            projectInfo.Text = Path.GetFileName(workspace.ProjectRoot) + " | " + workspace.AxisDescription + " | " + workspace.ProjectTimeZone.Id;
            ApplyProjectAvailability();
            await controller.LoadRegionsAsync();
            await LoadStationsAndMatrixAsync();
        }

        /// <summary>
        /// Reads the selected region, clears scope selections and loads its alarm profile. With no
        /// region, stations and matrix are emptied; otherwise stations are loaded and, if one ends
        /// up selected, the matrix from its first page.
        /// </summary>
        private async System.Threading.Tasks.Task LoadStationsAndMatrixAsync()
        {
            string regionId = SelectedId(regions);
            viewState.RegionId = regionId;
            viewState.StationId = null;
            ResetScopeSelection();
            await LoadAlarmProfileAsync();
            if (regionId == null)
            {
                ReplaceStations(new NamedItem[0]);
                matrix.BindPage(EmptyPage(), viewState);
                UpdateBaselineSourceButton();
                return;
            }
            // The controller calls ReplaceStations, which restores or picks the first station, so
            // SelectedId reads the result right after this await.
            await controller.LoadStationsAsync(regionId);
            string stationId = SelectedId(stations);
            viewState.StationId = stationId;
            viewState.TargetOffset = 0;
            viewState.SessionOffset = 0;
            if (stationId == null)
            {
                matrix.BindPage(EmptyPage(), viewState);
                UpdateBaselineSourceButton();
                return;
            }
            await RequestMatrixAsync(false);
        }

        /// <summary>
        /// Captures scroll and selection before loading, so the reloaded page can be restored to
        /// the same view.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadMatrixAsync(bool debounce)
        {
            CaptureMatrixState();
            await RequestMatrixAsync(debounce);
        }

        /// <summary>
        /// Builds a query for the selected station from the current offsets, search text and
        /// history flag. Pages are 200 targets by 60 sessions, the same steps ChangeMatrixPageAsync
        /// uses. Debounced calls wait 200 ms so quick typing sends one query. With no station,
        /// nothing is requested.
        /// </summary>
        private System.Threading.Tasks.Task RequestMatrixAsync(bool debounce)
        {
            string stationId = SelectedId(stations);
            if (stationId == null) return System.Threading.Tasks.Task.CompletedTask;
            viewState.StationId = stationId;
            viewState.SearchText = search.Text;
            viewState.IncludeHistory = history.Checked;
            MatrixQuery query = new MatrixQuery
            {
                StationId = stationId,
                TargetOffset = viewState.TargetOffset,
                TargetLimit = 200,
                SessionOffset = viewState.SessionOffset,
                SessionLimit = 60,
                IncludeHistory = viewState.IncludeHistory,
                SearchText = viewState.SearchText
            };
            return debounce ? controller.DebounceMatrixAsync(query, 200) : controller.LoadMatrixAsync(query);
        }

        /// <summary>
        /// Moves one page in the requested direction. For example at TargetOffset 400 "previous
        /// targets" gives 200, and at 100 it clamps to 0. "Next" only moves when the page reports
        /// more data; otherwise the method returns without reloading. Scroll is reset to the
        /// top-left for the new page.
        /// </summary>
        private async System.Threading.Tasks.Task ChangeMatrixPageAsync(MatrixPageDirection direction)
        {
            CaptureMatrixState();
            MatrixPage page = matrix.CurrentPage;
            if (page == null) return;
            if (direction == MatrixPageDirection.PreviousTargets) viewState.TargetOffset = Math.Max(0, page.TargetOffset - 200);
            else if (direction == MatrixPageDirection.NextTargets && page.HasMoreTargets) viewState.TargetOffset = page.TargetOffset + 200;
            else if (direction == MatrixPageDirection.PreviousSessions) viewState.SessionOffset = Math.Max(0, page.SessionOffset - 60);
            else if (direction == MatrixPageDirection.NextSessions && page.HasMoreSessions) viewState.SessionOffset = page.SessionOffset + 60;
            else return;
            viewState.ScrollRow = 0;
            viewState.ScrollColumn = 0;
            await RequestMatrixAsync(false);
        }

        /// <summary>
        /// Takes scroll and selection state from the matrix, then overwrites the scope fields with
        /// the live control values, so viewState matches what is on screen.
        /// </summary>
        private void CaptureMatrixState()
        {
            viewState = matrix.CaptureState(viewState);
            viewState.RegionId = SelectedId(regions);
            viewState.StationId = SelectedId(stations);
            viewState.SearchText = search.Text;
            viewState.IncludeHistory = history.Checked;
            currentSeriesId = viewState.CurrentSeriesId;
        }

        /// <summary>
        /// Clears every series and session selection in the view state and the matrix, and empties
        /// the baseline-history combo and grid under baselineHistoryBinding so clearing it does not
        /// start a history load.
        /// </summary>
        private void ResetScopeSelection()
        {
            InvalidateTargetRequests();
            viewState.SelectedSeriesIds = new string[0];
            viewState.SelectedSessionIds = new string[0];
            viewState.CurrentSeriesId = null;
            viewState.CurrentSessionId = null;
            currentSeriesId = null;
            matrix.ClearTargetSelection();
            baselineHistoryBinding = true;
            try
            {
                baselineHistoryTarget.Items.Clear();
                baselineHistoryTarget.SelectedIndex = -1;
                baselines.DataSource = null;
            }
            finally { baselineHistoryBinding = false; }
        }

        /// <summary>
        /// Bumping both counters makes any in-flight target selection or baseline-history request
        /// discard its result.
        /// </summary>
        private void InvalidateTargetRequests()
        {
            targetSelectionVersion++;
            baselineHistoryRequestVersion++;
        }

        private async System.Threading.Tasks.Task AddRegionAsync()
        {
            string name = MonitoringDialogs.Ask(this, "Bölge ekle", "Bölge adı", "");
            if (name != null) await controller.AddRegionAsync(name);
        }

        /// <summary>
        /// Station creation needs a selected region; the exception reaches the AddButton wrapper
        /// and is shown as an error.
        /// </summary>
        private async System.Threading.Tasks.Task AddStationAsync()
        {
            string regionId = SelectedId(regions);
            if (regionId == null) throw new InvalidOperationException("Bölge seçin.");
            string name = MonitoringDialogs.Ask(this, "İstasyon ekle", "İstasyon adı", "");
            if (name != null) await controller.AddStationAsync(regionId, name);
        }

        /// <summary>
        /// Throws through RequiredStation if no station is selected. Point definitions are imported
        /// on a worker thread under the matrix toolbar, and the matrix reloads afterwards in either
        /// case, since RunLocalAsync catches and shows any import error.
        /// </summary>
        private async System.Threading.Tasks.Task ImportPointsAsync()
        {
            string stationId = RequiredStation();
            using (MonitoringImportDialog dialog = new MonitoringImportDialog(false))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await RunLocalAsync(matrixActions,
                    delegate { return Task.Run(delegate { workspace.ImportPoints(stationId, dialog.Rows); }); },
                    dialog.Rows.Count + " nokta tanımı işlendi; tanımlar sıfır sayılmadı.");
            }
            await RequestMatrixAsync(false);
        }

        /// <summary>
        /// Resolves the station (creating a default one if needed), lets the user pick files, drops
        /// those already imported or duplicated within the selection, and then shows one import
        /// dialog per new file in name order. A cancel or a failed import stops the loop.
        /// </summary>
        private async System.Threading.Tasks.Task ImportSessionAsync()
        {
            string stationId = EnsureMeasurementImportScope();
            if (stationId == null) return;
            string[] files;
            using (OpenFileDialog selection = new OpenFileDialog
            {
                Title = "Ölçüm dosyalarını seçin (birden çok dosya seçilebilir)",
                Filter = "Ölçüm dosyaları|*.txt;*.tsv;*.csv;*.dat;*.xlsx|Tüm dosyalar|*.*",
                Multiselect = true,
                CheckFileExists = true
            })
            {
                if (selection.ShowDialog(this) != DialogResult.OK) return;
                // Sorting by file name, case-insensitively, fixes the order in which the import
                // dialogs appear.
                files = selection.FileNames
                    .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            if (files.Length == 0) return;

            List<string> newFiles = new List<string>();
            List<string> skippedFiles = new List<string>();
            // Content hashes catch duplicates both against the station's earlier imports and
            // within this selection. For example if a.txt and b.txt have the same content and
            // neither was imported, a.txt is kept and b.txt is skipped as a duplicate within the
            // selection.
            HashSet<string> hashesInSelection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                string hash = MonitoringWorkspace.ComputeRawFileHash(file);
                string existing = workspace.FindImportedMeasurementByHash(stationId, hash);
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    skippedFiles.Add(Path.GetFileName(file) + " (önceden kayıtlı)");
                }
                else if (!hashesInSelection.Add(hash))
                {
                    skippedFiles.Add(Path.GetFileName(file) + " (seçimde aynı içerik)");
                }
                else
                {
                    newFiles.Add(file);
                }
            }
            if (skippedFiles.Count > 0)
            {
                // The message lists at most 20 skipped names and ends with an ellipsis when there
                // are more.
                string message =
                    skippedFiles.Count + " dosya tekrar kayıt oluşturmaması için atlanacak:\r\n\r\n- " +
                    string.Join("\r\n- ", skippedFiles.Take(20)) +
                    (skippedFiles.Count > 20 ? "\r\n..." : "") +
                    "\r\n\r\n" + newFiles.Count + " yeni dosya ayrı oturumlar olarak incelenecek.";
                if (newFiles.Count == 0)
                {
                    MessageBox.Show(this, message, "Çoklu import — yeni dosya yok", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (MessageBox.Show(this, message + "\r\n\r\nYalnızca yeni dosyalarla devam edilsin mi?", "Çoklu import — tekrar kontrolü",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }

            int accepted = 0;
            bool cancelled = false;
            // Based on the full selection, not on the new files, so picking two files where one is
            // skipped still runs in multi-file mode with the summary at the end.
            multiFileImportActive = files.Length > 1;
            multiFileImportSuccessCount = 0;
            try
            {
                for (int index = 0; index < newFiles.Count; index++)
                {
                    using (MonitoringSessionImportDialog dialog = new MonitoringSessionImportDialog(
                        workspace, stationId, newFiles[index], index + 1, newFiles.Count))
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                            cancelled = true;
                            break;
                        }
                        // The controller reports success through ShowImportResult, which bumps the
                        // counter; if the counter is unchanged after the await, the import failed
                        // or was rejected, and the loop stops.
                        int before = multiFileImportSuccessCount;
                        await controller.ImportSessionAsync(dialog.Command);
                        if (multiFileImportSuccessCount == before)
                        {
                            cancelled = true;
                            break;
                        }
                        accepted++;
                    }
                }
            }
            finally
            {
                // Reset in finally so a later single-file import behaves normally even if the loop
                // threw.
                multiFileImportActive = false;
            }

            // In multi-file mode the matrix is reloaded once at the end rather than per file,
            // followed by a summary of selected, skipped, saved and unprocessed files.
            if (files.Length > 1)
            {
                if (accepted > 0) await RequestMatrixAsync(false);
                MessageBox.Show(this,
                    "Seçilen: " + files.Length +
                    "\r\nZaten kayıtlı / yinelenen: " + skippedFiles.Count +
                    "\r\nYeni kaydedilen oturum: " + accepted +
                    "\r\nİşlenmeyen yeni dosya: " + (newFiles.Count - accepted) +
                    (cancelled ? "\r\nİşlem kullanıcı tarafından durduruldu veya bir hata oluştu." : "") +
                    "\r\n\r\nSıfır için matriste istediğiniz tarih başlıklarını seçin; ardından 'Seçili tarihlerin ortalamasını sıfır yap' işlemini kullanın.",
                    "Çoklu ölçüm aktarımı özeti", MessageBoxButtons.OK,
                    cancelled ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }



        /// <summary>
        /// Requires an open project and a selected region. If no station is chosen, it finds or
        /// creates the default station in the region, reloads the station list under the binding
        /// flag, selects it and returns its id; null means the user was told to create a region
        /// first.
        /// </summary>
        private string EnsureMeasurementImportScope()
        {
            if (string.IsNullOrWhiteSpace(workspace.DatabasePath)) throw new InvalidOperationException("Önce Monitoring projesi açın.");
            string regionId = SelectedId(regions);
            if (string.IsNullOrWhiteSpace(regionId))
            {
                MessageBox.Show(this,
                    "Önce + Bölge ile bir bölge oluşturup seçin. Cihaz istasyonu seçmek zorunda değilsiniz.",
                    "Ölçüm dosyası — bölge seçimi",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return null;
            }

            string selectedStation = SelectedId(stations);
            if (!string.IsNullOrWhiteSpace(selectedStation)) return selectedStation;

            const string defaultStationName = "Kurulum belirtilmedi";
            // The default station is matched by name ignoring case, so repeated imports without a
            // station reuse the same one instead of creating new ones.
            NamedItem stationItem = workspace.Stations(regionId)
                .FirstOrDefault(item => string.Equals(item.Name, defaultStationName, StringComparison.OrdinalIgnoreCase));
            if (stationItem == null) stationItem = workspace.AddStation(regionId, defaultStationName);
            binding = true;
            try
            {
                stationItems.Clear();
                foreach (NamedItem item in workspace.Stations(regionId)) stationItems.Add(item);
                stations.SelectedItem = stationItems.First(item => item.Id == stationItem.Id);
                viewState.StationId = stationItem.Id;
                ResetScopeSelection();
            }
            finally { binding = false; }
            status.Text = "Cihaz istasyonu seçilmedi: kayıtlar '" + defaultStationName + "' teknik grubuna bağlanacak.";
            return stationItem.Id;
        }

        /// <summary>
        /// Requires exactly one selected session that is also a column on the current matrix page,
        /// then asks the workspace for that session's maintenance details.
        /// </summary>
        private SessionMaintenanceInfo SelectedSessionForMaintenance()
        {
            string[] ids = matrix.SelectedSessionIds.ToArray();
            if (ids.Length != 1) throw new InvalidOperationException("Önce Oturum Matrisindeki tarih başlığından tam olarak BİR oturum seçin. Tarih sütunları X/Y/Z birlikte işlem görür.");
            string stationId = RequiredStation();
            MatrixPage page = matrix.CurrentPage;
            if (page == null || !page.Sessions.Any(s => string.Equals(s.SessionId, ids[0], StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Seçilen oturum bu sayfada değil. Sayfaya gidip tarih başlığını yeniden seçin.");
            return workspace.InspectMeasurementSession(stationId, ids[0]);
        }

        /// <summary>
        /// Modification is allowed when the workspace says so. Time correction is also allowed for
        /// a session that serves as a baseline source, provided it has no legacy readings.
        /// Otherwise the user is shown why the session is protected.
        /// </summary>
        private bool ValidateSessionMaintenance(SessionMaintenanceInfo item, bool allowSingleSourceBaselineTime = false)
        {
            if (item.CanModify || (allowSingleSourceBaselineTime && item.IsBaselineSource && item.LegacyReadingCount == 0)) return true;
            MessageBox.Show(this,
                item.IsBaselineSource
                    ? "Bu oturum sıfır referansının kaynağı olarak kullanılıyor (" + item.BaselineLinkCount + " bağlantı). Sıfır arşivini bozmamak için oturumun tarihini değiştirmek veya silmek engellendi. Sıfır referansını ayrıca ve denetlenebilir biçimde yeniden düzenlemek gerekir."
                    : "Bu oturum eski okuma arşivindeki değiştirilemez kayıtlara bağlı. Tarih değiştirme/silme uygulanmadı.",
                "Korumalı oturum", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Shows the stored time in the project zone, lets the user pick a new wall-clock time,
        /// converts it back with ProjectTime and, after confirmation, has the workspace apply the
        /// change; the workspace returns the path of the backup it made.
        /// </summary>
        private async System.Threading.Tasks.Task CorrectSelectedSessionTimeAsync()
        {
            try
            {
                SessionMaintenanceInfo item = SelectedSessionForMaintenance();
                if (!ValidateSessionMaintenance(item, true)) return;
                // The stored instant is converted to the project time zone for display and as the
                // picker's starting value.
                DateTime oldLocal = TimeZoneInfo.ConvertTime(item.MeasuredTime, workspace.ProjectTimeZone).DateTime;
                using (Form dialog = new Form { Text = "Oturum tarihini düzelt", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(520, 206) })
                {
                    Label description = new Label { Location = new Point(15, 12), Size = new Size(488, 60), Text = "Dosya: " + item.FileName + "\r\nMevcut: " + oldLocal.ToString("dd.MM.yyyy HH:mm:ss") + " (" + workspace.ProjectTimeZone.Id + ")" };
                    Label prompt = new Label { Location = new Point(15, 82), AutoSize = true, Text = "Yeni ölçüm tarihi ve saati:" };
                    DateTimePicker picker = new DateTimePicker { Location = new Point(218, 76), Width = 235, Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm:ss", Value = oldLocal };
                    Label note = new Label { Location = new Point(15, 116), Size = new Size(490, 42), ForeColor = Color.DarkRed, Text = item.IsBaselineSource ? "Tek kaynaklı sıfırın tarihi arşiv değiştirilmeden kayıtlı düzeltme ile güncellenir. Çok oturumlu sıfırların tarihi bu işlemle değiştirilemez." : "Sıfır referansı ve ölçüm verileri korunur. Tarih değişince sıfıra göre kronoloji ve grafik sonuçları yeniden hesaplanır." };
                    Button ok = new Button { Text = "Tarihi güncelle", DialogResult = DialogResult.OK, Location = new Point(270, 164), Size = new Size(132, 30) };
                    Button cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Location = new Point(411, 164), Size = new Size(92, 30) };
                    dialog.Controls.AddRange(new Control[] { description, prompt, picker, note, ok, cancel });
                    dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    DateTimeOffset replacement = ProjectTime(picker.Value);
                    // Compared in UTC, so the same instant is recognised as unchanged whatever
                    // offset each side carries.
                    if (replacement.ToUniversalTime() == item.MeasuredTime.ToUniversalTime()) { MessageBox.Show(this, "Tarih değişmedi.", "Oturum", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    if (MessageBox.Show(this,
                        "Bu oturumun tarihini değiştiriyorsunuz:\r\n\r\n" + oldLocal.ToString("dd.MM.yyyy HH:mm:ss") + "  →  " + picker.Value.ToString("dd.MM.yyyy HH:mm:ss") +
                        "\r\n\r\nBu işlem bütün X/Y/Z değerlerinin zamanını değiştirir. " +
                        (item.IsBaselineSource ? "Kaynak sıfırın etkinlik zamanı da denetimli düzeltme kaydıyla değişir; orijinal sıfır arşivi aynen korunur. " : "") +
                        "Veritabanı yedeği otomatik oluşturulur. Devam edilsin mi?",
                        "Tarih değişikliğini onayla", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // Runs under the matrix toolbar; after the change the session selection and
                    // report are cleared and the matrix reloaded, and the status keeps the backup
                    // path because RunLocalAsync only overwrites its own "in progress" text.
                    await RunLocalAsync(matrixActions, async delegate
                    {
                        string backup = await Task.Run(delegate { return workspace.CorrectMeasurementSessionTime(item, replacement); });
                        viewState.SelectedSessionIds = new string[0];
                        InvalidateReportSnapshot();
                        await RequestMatrixAsync(false);
                        status.Text = "Oturum tarihi güncellendi. DB yedeği: " + backup;
                    }, "Oturum tarihi güncellendi.");
                }
            }
            catch (Exception exception) { ShowError(exception); }
        }

        /// <summary>
        /// Same selection and protection checks as time correction but without the single-source
        /// allowance; after confirmation the workspace removes the session and returns a backup
        /// path.
        /// </summary>
        private async System.Threading.Tasks.Task DeleteSelectedSessionAsync()
        {
            try
            {
                SessionMaintenanceInfo item = SelectedSessionForMaintenance();
                if (!ValidateSessionMaintenance(item)) return;
                DateTime local = TimeZoneInfo.ConvertTime(item.MeasuredTime, workspace.ProjectTimeZone).DateTime;
                DialogResult answer = MessageBox.Show(this,
                    "Seçili oturum matristen ve analizlerden kaldırılacak:\r\n\r\nTarih: " + local.ToString("dd.MM.yyyy HH:mm:ss") +
                    "\r\nDosya: " + item.FileName + "\r\nHedef ortalaması: " + item.TargetCount + "\r\nHam okuma: " + item.RawCount +
                    "\r\n\r\nX/Y/Z sütunları ve grafik sonuçları görünümden çıkarılır. Ham gözlemler, ortalamalar ve dosya arşivi değiştirilemez olarak korunur. Aynı dosya otomatik tekrar aktarılamaz. İşlemden önce veritabanı yedeklenir.\r\n\r\nDevam edilsin mi?",
                    "Oturumu kaldır — denetim kaydı korunur", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes) return;
                await RunLocalAsync(matrixActions, async delegate
                {
                    string backup = await Task.Run(delegate { return workspace.DeleteMeasurementSession(item); });
                    viewState.SelectedSessionIds = new string[0];
                    InvalidateReportSnapshot();
                    await RequestMatrixAsync(false);
                    status.Text = "Oturum kaldırıldı (ham veri korundu). DB yedeği: " + backup;
                }, "Oturum matristen kaldırıldı.");
            }
            catch (Exception exception) { ShowError(exception); }
        }

        /// <summary>
        /// Uses the selected session columns as the zero source. Series come from the explicit
        /// target selection if any, otherwise from every target visible on the current page; either
        /// list being empty throws.
        /// </summary>
        private async System.Threading.Tasks.Task PreviewBaselineAsync()
        {
            CaptureMatrixState();
            string[] sessions = matrix.SelectedSessionIds.ToArray();
            if (sessions.Length == 0) throw new InvalidOperationException("Sıfır için bir veya daha fazla tarih kolonu seçin.");
            string[] explicitlySelected = matrix.SelectedSeriesIds.ToArray();
            string[] series = explicitlySelected.Length > 0 ? explicitlySelected : matrix.VisibleSeriesIds.ToArray();
            if (series.Length == 0) throw new InvalidOperationException("Sıfır için hedef bulunamadı.");
            await controller.PreviewBaselineAsync(new BaselineSelection { StationId = RequiredStation(), SessionIds = sessions, SeriesIds = series });
        }

        /// <summary>
        /// Captures project, station, search text and history flag, loads all matching series and
        /// their names on worker threads, and shows the selection dialog. The captured context is
        /// checked both before the dialog opens and after it closes, and any change discards the
        /// result.
        /// </summary>
        private async System.Threading.Tasks.Task SelectTargetsAsync()
        {
            string stationId = RequiredStation();
            string projectPath = workspace.DatabasePath;
            string searchText = search.Text;
            bool includeHistory = history.Checked;
            int version = ++targetSelectionVersion;
            MatrixQuery query = new MatrixQuery
            {
                StationId = stationId,
                TargetOffset = 0,
                TargetLimit = 200,
                SessionOffset = 0,
                SessionLimit = 60,
                IncludeHistory = includeHistory,
                SearchText = searchText
            };
            // When the reports tab (index 3) is active, the reports toolbar is the one locked
            // during selection; otherwise the matrix toolbar is.
            Control selectionScope = tabs.SelectedIndex == 3 ? (Control)reportActions : matrixActions;
            await RunLocalAsync(selectionScope,
                async delegate
                {
                    IReadOnlyList<string> ids = await Task.Run(delegate { return workspace.GetMatchingSeriesIds(query); });
                    IReadOnlyList<NamedItem> names = await Task.Run(delegate { return workspace.SeriesNames(ids); });
                    if (!CanApplyTargetResult(version, projectPath, stationId, searchText, includeHistory)) return;
                    IReadOnlyList<string> selected = MonitoringDialogs.SelectTargets(this, names, matrix.SelectedSeriesIds);
                    if (selected == null || !CanApplyTargetResult(version, projectPath, stationId, searchText, includeHistory)) return;
                    matrix.SetSelectedSeriesIds(selected);
                    viewState.SelectedSeriesIds = matrix.SelectedSeriesIds;
                    InvalidateReportSnapshot();
                    await RefreshTargetSummaryAsync();
                    status.Text = selected.Count + " hedef seçildi; görünmeyen sayfalardaki seçimler de korunur.";
                },
                "Hedef seçimi güncellendi.");
        }

        /// <summary>
        /// A target-selection result applies only if the form is alive, no newer request was made,
        /// and project path, station (both ignoring case), search text (exact) and history flag are
        /// unchanged.
        /// </summary>
        private bool CanApplyTargetResult(int version, string projectPath, string stationId, string searchText, bool includeHistory)
        {
            return CanApplyResults
                && version == targetSelectionVersion
                && string.Equals(projectPath, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(stationId, SelectedId(stations), StringComparison.OrdinalIgnoreCase)
                && string.Equals(searchText, search.Text, StringComparison.Ordinal)
                && includeHistory == history.Checked;
        }

        /// <summary>
        /// Acts on the series from the last clicked cell; the reason is required, and the workspace
        /// closes the old series at the current time. The report and current series are then
        /// cleared and the matrix reloaded.
        /// </summary>
        private async System.Threading.Tasks.Task ReplaceTargetAsync()
        {
            CaptureMatrixState();
            string seriesId = currentSeriesId;
            if (string.IsNullOrWhiteSpace(seriesId)) throw new InvalidOperationException("Yenilenen hedef satırını veya hücresini seçin.");
            string reason = MonitoringDialogs.Ask(this, "Fiziksel hedef yenilendi", "Bu hedefe bağlı istasyon serileri kapanacak; geçmiş korunacak.\r\nYenileme gerekçesi:", "");
            if (reason == null) return;
            await RunLocalAsync(matrixActions,
                delegate { return Task.Run(delegate { workspace.ReplaceTarget(seriesId, DateTimeOffset.Now, reason); }); },
                "Yeni hedef kurulumu açıldı; bu kurulum için yeni sıfır gerekir.");
            InvalidateReportSnapshot();
            currentSeriesId = null;
            viewState.CurrentSeriesId = null;
            await RequestMatrixAsync(false);
        }

        /// <summary>
        /// Loads the selected target's baseline history on a worker thread with the grid disabled.
        /// The result is dropped if the form is closing, a newer request started, or the project or
        /// selected target changed; otherwise the grid is bound and the X0/Y0/Z0 columns get the
        /// current coordinate format.
        /// </summary>
        private async System.Threading.Tasks.Task LoadBaselineHistoryAsync()
        {
            NamedItem selected = baselineHistoryTarget.SelectedItem as NamedItem;
            string seriesId = selected == null ? null : selected.Id;
            if (string.IsNullOrWhiteSpace(seriesId))
            {
                baselines.DataSource = null;
                status.Text = "Sıfır geçmişi için hedef seçin.";
                return;
            }
            string projectPath = workspace.DatabasePath;
            int version = ++baselineHistoryRequestVersion;
            baselines.Enabled = false;
            status.Text = "Sıfır geçmişi yükleniyor…";
            try
            {
                DataTable data = await Task.Run(delegate { return workspace.Baselines(seriesId); });
                if (!CanApplyResults || version != baselineHistoryRequestVersion ||
                    !string.Equals(projectPath, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(seriesId, SelectedBaselineHistorySeriesId(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                baselines.DataSource = data;
                ApplyBaselineCoordinateFormat();
                status.Text = data.Rows.Count == 0
                    ? "Bu hedef için henüz sıfır geçmişi yok."
                    : data.Rows.Count + " değiştirilemez sıfır geçmişi kaydı gösteriliyor.";
            }
            catch (Exception exception)
            {
                // Errors from superseded requests are ignored, so only the latest request can show
                // a message.
                if (version == baselineHistoryRequestVersion && CanApplyResults) ShowError(exception);
            }
            finally
            {
                if (CanApplyResults) baselines.Enabled = true;
            }
        }
        /// <summary>
        /// Rebuilds the history target list from all series matching the current station, search
        /// and history filter. It keeps the current selection, or else the current matrix series,
        /// or else picks the first item. Selection happens under baselineHistoryBinding, so callers
        /// must load the history themselves.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshBaselineHistoryTargetsAsync()
        {
            string stationId = SelectedId(stations);
            string projectPath = workspace.DatabasePath;
            if (string.IsNullOrWhiteSpace(stationId) || string.IsNullOrWhiteSpace(projectPath)) { return; }
            string searchText = search.Text;
            bool includeHistory = history.Checked;
            string preferred = SelectedBaselineHistorySeriesId() ?? currentSeriesId;
            int version = ++baselineHistoryRequestVersion;
            MatrixQuery query = new MatrixQuery
            {
                StationId = stationId,
                TargetOffset = 0,
                TargetLimit = 200,
                SessionOffset = 0,
                SessionLimit = 60,
                IncludeHistory = includeHistory,
                SearchText = searchText
            };
            IReadOnlyList<NamedItem> names;
            try
            {
                IReadOnlyList<string> ids = await Task.Run(delegate { return workspace.GetMatchingSeriesIds(query); });
                names = await Task.Run(delegate { return workspace.SeriesNames(ids); });
            }
            catch (Exception exception)
            {
                if (version == baselineHistoryRequestVersion && CanApplyResults) ShowError(exception);
                return;
            }
            // Applied only if the request is still the latest and project, station, search text
            // and history flag are unchanged.
            if (!CanApplyResults || version != baselineHistoryRequestVersion ||
                !string.Equals(projectPath, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(stationId, SelectedId(stations), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(searchText, search.Text, StringComparison.Ordinal) ||
                includeHistory != history.Checked)
            {
                return;
            }
            baselineHistoryBinding = true;
            try
            {
                baselineHistoryTarget.Items.Clear();
                foreach (NamedItem name in names) baselineHistoryTarget.Items.Add(name);
                NamedItem match = names.FirstOrDefault(item => string.Equals(item.Id, preferred, StringComparison.OrdinalIgnoreCase));
                baselineHistoryTarget.SelectedItem = match ?? (baselineHistoryTarget.Items.Count > 0 ? baselineHistoryTarget.Items[0] : null);
                if (baselineHistoryTarget.SelectedItem == null) baselines.DataSource = null;
            }
            finally { baselineHistoryBinding = false; }
        }

        private string SelectedBaselineHistorySeriesId()
        {
            NamedItem selected = baselineHistoryTarget.SelectedItem as NamedItem;
            return selected == null ? null : selected.Id;
        }

        /// <summary>
        /// Follows a matrix cell click by selecting the same series in the history combo without
        /// loading its history; ids not in the list, or an item already selected, leave it
        /// untouched.
        /// </summary>
        private void SelectBaselineHistoryTarget(string seriesId)
        {
            if (string.IsNullOrWhiteSpace(seriesId)) return;
            NamedItem match = baselineHistoryTarget.Items.Cast<NamedItem>()
                .FirstOrDefault(item => string.Equals(item.Id, seriesId, StringComparison.OrdinalIgnoreCase));
            if (match == null || ReferenceEquals(match, baselineHistoryTarget.SelectedItem)) return;
            baselineHistoryBinding = true;
            try { baselineHistoryTarget.SelectedItem = match; }
            finally { baselineHistoryBinding = false; }
        }

        /// <summary>
        /// Bumping the version makes any running PrepareReportAsync discard its result, and
        /// resetting lastReportSnapshotVersion to zero tells SaveReportAsync and
        /// ApplyCoordinatePrecisionAsync that no valid snapshot exists; the table, statistics and
        /// chart are cleared with it.
        /// </summary>
        private void InvalidateReportSnapshot()
        {
            reportSnapshotVersion++;
            lastReport = null;
            lastTable = null;
            lastAlarmProfile = null;
            lastRegionId = null;
            lastReportSnapshotVersion = 0;
            report.DataSource = null;
            statistics.Clear();
            chart.ClearData();
        }

        /// <summary>
        /// Reads every report input from the controls before the first await, loads the region's
        /// alarm profile and the samples on worker threads, builds the table and statistics, draws
        /// the chart, and only then stores the snapshot used by CSV export. The result is dropped
        /// if anything invalidated the report in the meantime.
        /// </summary>
        private async System.Threading.Tasks.Task PrepareReportAsync()
        {
            CaptureMatrixState();
            string[] series = matrix.SelectedSeriesIds.ToArray();
            if (series.Length == 0) throw new InvalidOperationException("Rapor için matrisin Seç kolonundan hedefleri işaretleyin.");
            string regionId = SelectedId(regions);
            if (regionId == null) throw new InvalidOperationException("Rapor için bölge seçin.");
            // Components is a bit set; for example X and Z checked with Y unchecked gives X|Z, and
            // an axis that is unchecked contributes 0. The 3D option travels separately as
            // Include3D.
            Components axes = (x.Checked ? Components.X : 0) | (y.Checked ? Components.Y : 0) | (z.Checked ? Components.Z : 0);
            bool include3DSnapshot = d3.Checked;
            bool includeBaselineSourcesSnapshot = showBaselineSources.Checked;
            bool includeDatedBaselineSnapshot = zeroTimeMode.SelectedIndex == 1;
            bool bars = graph.SelectedIndex == 1;
            TimeZoneInfo zone = workspace.ProjectTimeZone;
            // Any InvalidateReportSnapshot call after this point bumps the counter and makes this
            // run discard its result.
            int version = ++reportSnapshotVersion;
            ReportRequest request = new ReportRequest
            {
                SeriesIds = series,
                From = ProjectTime(from.Value),
                Until = ProjectTime(until.Value),
                Components = axes,
                Include3D = include3DSnapshot,
                Chart = bars ? ChartKind.Columns : ChartKind.ComponentPanels
            };
            await RunLocalAsync(reportActions,
                async delegate
                {
                    RegionAlarmProfile profile = await Task.Run(delegate { return workspace.AlarmProfile(regionId); });
                    profile = profile.Snapshot();
                    List<ReportSample> data = await Task.Run(delegate { return workspace.Report(request); });
                    // A single report must come from one region, because one region's alarm
                    // profile is used for every sample; a null sample or one from another region
                    // aborts the run with an error.
                    if (data.Any(sample => sample == null || !string.Equals(sample.RegionId, regionId, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidOperationException("Tek grafikte yalnız aynı bölgeye ait hedefler kullanılabilir.");
                    }
                    FormattedReportTable formatted = null;
                    // A mixed-mapping error from the table build only leaves the table empty with
                    // its message in the status, and the chart and statistics are still produced.
                    // RunLocalAsync then keeps that message because the status no longer shows its
                    // "in progress" text.
                    try
                    {
                        formatted = await BuildStableReportTableAsync(data, axes, zone, profile);
                    }
                    catch (InvalidOperationException mixedMapping)
                    {
                        status.Text = mixedMapping.Message;
                    }
                    string statistics = await Task.Run(delegate { return BuildStatistics(data, axes, profile); });
                    // Checked before drawing and again after, since the chart update is itself
                    // awaited and the report could be invalidated in between.
                    if (!CanApplyResults || version != reportSnapshotVersion ||
                        !string.Equals(regionId, SelectedId(regions), StringComparison.OrdinalIgnoreCase)) return;
                    await chart.SetDataAsync(data, axes, include3DSnapshot, bars,
                        includeBaselineSourcesSnapshot, includeDatedBaselineSnapshot, zone, profile);
                    if (!CanApplyResults || version != reportSnapshotVersion) return;
                    lastReport = data;
                    lastComponents = axes;
                    // The stored profile is another Snapshot(), so the saved report does not share
                    // the object handed to the chart.
                    lastAlarmProfile = profile.Snapshot();
                    lastRegionId = regionId;
                    lastReportSnapshotVersion = version;
                    lastTable = formatted == null ? null : formatted.Table;
                    report.DataSource = lastTable;
                    this.statistics.Text = statistics;
                },
                "Rapor verisi hazırlandı; eksik dönemlerin üzerinden çizgi üretilmedi.");
            // Runs after RunLocalAsync returns, whether the action succeeded or its error was
            // already shown, and brings the reports tab to the front.
            tabs.SelectedIndex = 3;
        }

        private static string BuildStatistics(IReadOnlyList<ReportSample> data, Components axes, RegionAlarmProfile profile)
        {
            return MonitoringReportBuilder.BuildStatistics(data, axes, profile);
        }

        /// <summary>
        /// Bumps precisionVersion first, so a table build already in progress loops and rebuilds
        /// with the new decimals. With no report, only the status is updated; with an inconsistent
        /// snapshot, the report is invalidated and must be prepared again.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyCoordinatePrecisionAsync()
        {
            ApplyBaselineCoordinateFormat();
            precisionVersion++;
            List<ReportSample> data = lastReport;
            if (data == null)
            {
                status.Text = "Koordinatlar " + MonitoringDisplayPrecision.CoordinateDecimals +
                    " ondalık hane ile gösterilecek.";
                return;
            }
            Components components = lastComponents;
            TimeZoneInfo zone = workspace.ProjectTimeZone;
            RegionAlarmProfile profile = lastAlarmProfile == null ? null : lastAlarmProfile.Snapshot();
            int reportVersion = lastReportSnapshotVersion;
            string regionId = lastRegionId;
            if (profile == null || reportVersion == 0 ||
                !string.Equals(profile.RegionId, regionId, StringComparison.OrdinalIgnoreCase))
            {
                InvalidateReportSnapshot();
                status.Text = "Rapor snapshotı geçersiz; raporu yeniden hazırlayın.";
                return;
            }
            FormattedReportTable formatted = await BuildStableReportTableAsync(data, components, zone, profile);
            // Dropped if precision changed again while building or a different report was prepared
            // meanwhile.
            if (!CanApplyResults || formatted == null || formatted.Version != precisionVersion ||
                reportVersion != lastReportSnapshotVersion)
            {
                return;
            }
            lastTable = formatted.Table;
            // Clearing DataSource before setting it forces the grid to rebuild its columns for the
            // new table.
            report.DataSource = null;
            report.DataSource = formatted.Table;
            status.Text = "Matris, sıfır değerleri ve mevcut rapor " + formatted.CoordinateDecimals +
                " ondalık hane ile yenilendi.";
        }

        /// <summary>
        /// Builds the three-row table on a worker thread and returns it only if precision did not
        /// change during the build. For example, if a build at 3 decimals finishes after the user
        /// switched to 4, precisionVersion no longer matches and the loop rebuilds at 4. Returns
        /// null once the form is closing.
        /// </summary>
        private async System.Threading.Tasks.Task<FormattedReportTable> BuildStableReportTableAsync(
            IList<ReportSample> data, Components components, TimeZoneInfo zone, RegionAlarmProfile profile)
        {
            RegionAlarmProfile alarmSnapshot = profile.Snapshot();
            while (CanApplyResults)
            {
                int version = precisionVersion;
                int coordinateDecimals = MonitoringDisplayPrecision.CoordinateDecimals;
                DataTable table = await Task.Run(delegate
                {
                    return MonitoringReportBuilder.ThreeRows(
                        data, components, zone, coordinateDecimals, alarmSnapshot);
                });
                if (!CanApplyResults) return null;
                if (version == precisionVersion)
                {
                    return new FormattedReportTable { Version = version, CoordinateDecimals = coordinateDecimals, Table = table };
                }
            }
            return null;
        }

        /// <summary>
        /// Applies the current coordinate format to whichever of X0, Y0 and Z0 exist in the history
        /// grid and repaints it; columns missing from the current table are skipped.
        /// </summary>
        private void ApplyBaselineCoordinateFormat()
        {
            foreach (string name in new[] { "X0", "Y0", "Z0" })
            {
                if (baselines.Columns.Contains(name))
                {
                    baselines.Columns[name].DefaultCellStyle.Format = MonitoringDisplayPrecision.CoordinateFormat;
                }
            }
            baselines.Invalidate();
        }

        /// <summary>
        /// Requires a prepared report whose snapshot version is still current and whose profile
        /// belongs to the stored region. The sample list is copied, the license is checked again on
        /// the worker thread, and the detailed or three-row table is written to the chosen file.
        /// </summary>
        private async System.Threading.Tasks.Task SaveReportAsync(bool details)
        {
            if (lastReport == null || lastAlarmProfile == null) throw new InvalidOperationException("Önce raporu hazırlayın.");
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV raporu|*.csv", InitialDirectory = workspace.ReportsDirectory, FileName = "Monitoring_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                List<ReportSample> data = new List<ReportSample>(lastReport);
                Components components = lastComponents;
                TimeZoneInfo zone = workspace.ProjectTimeZone;
                RegionAlarmProfile profile = lastAlarmProfile.Snapshot();
                string regionId = lastRegionId;
                int snapshotVersion = lastReportSnapshotVersion;
                // Checked after the save dialog closes, so a report invalidated while the dialog
                // was open is refused instead of being written.
                if (snapshotVersion == 0 || snapshotVersion != reportSnapshotVersion ||
                    !string.Equals(profile.RegionId, regionId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Rapor snapshotı güncel değil; raporu yeniden hazırlayın.");
                }
                int coordinateDecimals = MonitoringDisplayPrecision.CoordinateDecimals;
                await RunLocalAsync(reportActions,
                    delegate
                    {
                        return Task.Run(delegate
                        {
                            workspace.Authorize();
                            MonitoringReportBuilder.WriteTable(details
                                ? MonitoringReportBuilder.Details(data, components, coordinateDecimals, profile)
                                : MonitoringReportBuilder.ThreeRows(
                                    data, components, zone, coordinateDecimals, profile),
                                dialog.FileName);
                        });
                    },
                    "CSV raporu kaydedildi.");
            }
        }

        /// <summary>
        /// Writes the backup on a worker thread under the shell toolbar, which stays locked until
        /// it finishes.
        /// </summary>
        private async System.Threading.Tasks.Task BackupAsync()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Monitoring yedeği|*.db", InitialDirectory = workspace.BackupsDirectory, FileName = "Monitoring_Backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    await RunLocalAsync(shellToolbar,
                        delegate { return Task.Run(delegate { workspace.Backup(dialog.FileName); }); },
                        "Tutarlı yedek oluşturuldu.");
                }
        }

        /// <summary>
        /// Writes pending baseline archives on a worker thread; the toolbar is locked while it
        /// runs.
        /// </summary>
        private System.Threading.Tasks.Task ArchiveAsync()
        {
            return RunLocalAsync(shellToolbar,
                delegate { return Task.Run(delegate { workspace.ExportBaselineArchives(); }); },
                "Bekleyen sıfır arşivleri yazıldı.");
        }

        /// <summary>
        /// Runs project-level operations one at a time: it returns false at once if another is
        /// running, otherwise disables the whole working area, awaits the action and shows its
        /// error if it throws. The success text replaces the status only if the action didn't set
        /// its own message. The result is true only if no exception was thrown.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RunShellAsync(Func<System.Threading.Tasks.Task> action, string success)
        {
            if (shellBusy) return false;
            shellBusy = true;
            content.Enabled = false;
            UseWaitCursor = true;
            status.Text = "İşlem sürüyor…";
            bool succeeded = false;
            try
            {
                await action();
                if (CanApplyResults && status.Text == "İşlem sürüyor…") status.Text = success;
                succeeded = true;
            }
            catch (Exception exception) { ShowError(exception); }
            finally
            {
                // The working area is re-enabled only when authorized, so a failed license check
                // keeps it disabled; the wait cursor stays on while any busy area is still
                // counted.
                shellBusy = false;
                UseWaitCursor = busyAreas.Count > 0;
                content.Enabled = authorized;
                ApplyProjectAvailability();
            }
            return succeeded;
        }

        /// <summary>
        /// A project counts as open only when it is also linked to the active drawing. Each toolbar
        /// is further disabled while its related busy areas are active; for example the matrix
        /// toolbar is off during matrix, import or baseline work. The loop starts at index 1, so
        /// the start tab stays usable, and the connection tab is never enabled.
        /// </summary>
        private void ApplyProjectAvailability()
        {
            bool projectOpen = HasOpenProject && IsProjectLinkedToCurrentDrawing;
            catalogActions.Enabled = projectOpen && !busyAreas.ContainsKey(MonitoringBusyArea.Catalog);
            matrixActions.Enabled = projectOpen && !busyAreas.ContainsKey(MonitoringBusyArea.Matrix) &&
                !busyAreas.ContainsKey(MonitoringBusyArea.Import) && !busyAreas.ContainsKey(MonitoringBusyArea.Baseline);
            reportActions.Enabled = projectOpen && !busyAreas.ContainsKey(MonitoringBusyArea.Matrix);
            baselineHistoryTarget.Enabled = projectOpen && !busyAreas.ContainsKey(MonitoringBusyArea.Matrix);
            baselines.Enabled = projectOpen;
            backupButton.Enabled = projectOpen;
            archiveButton.Enabled = projectOpen;
            for (int index = 1; index < tabs.TabPages.Count; index++)
                tabs.TabPages[index].Enabled = projectOpen && !tabs.TabPages[index].Text.StartsWith("Bağlantı", StringComparison.Ordinal);
            // If no tab ends up selected and there is more than one tab, the matrix tab is
            // selected.
            if (tabs.SelectedIndex < 0 && tabs.TabPages.Count > 1) tabs.SelectedIndex = 1;
        }
        /// <summary>
        /// The button is enabled only when the active zero draws on at least one source session;
        /// each session adds three X/Y/Z columns, so 2 sessions are described as 6 columns.
        /// </summary>
        private void UpdateBaselineSourceButton()
        {
            int sessions = matrix.BaselineSourceSessionCount;
            baselineSourceButton.Text = "Sıfır kaynakları";
            baselineSourceButton.Enabled = sessions > 0;
            string action = matrix.BaselineSourcesVisible ? "Kapatmak için tıklayın." : "Açmak için tıklayın.";
            baselineSourceToolTip.SetToolTip(baselineSourceButton,
                "Aktif sıfırı oluşturan " + sessions + " tarih grubu; açıldığında " +
                sessions * 3 + " adet X/Y/Z kolonu gösterilir. " + action);
        }

        /// <summary>
        /// Shows up to four selected target names and a count for the rest, loading names on a
        /// worker thread. For example 7 selected ids with 7 names shows four names and "+3"; with
        /// only 2 names returned it shows those two and "+5". The result is dropped if the
        /// selection changed meanwhile.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshTargetSummaryAsync()
        {
            string[] selectedIds = matrix.SelectedSeriesIds.ToArray();
            int version = ++targetSummaryVersion;
            if (selectedIds.Length == 0)
            {
                targetSummary.Text = "Seçili hedefler (0): Yok";
                targetSummaryToolTip.SetToolTip(targetSummary, "Rapor için hedef seçilmedi.");
                return;
            }
            targetSummary.Text = "Seçili hedefler (" + selectedIds.Length + "): adlar yükleniyor…";
            IReadOnlyList<NamedItem> names;
            try { names = await Task.Run(delegate { return workspace.SeriesNames(selectedIds); }); }
            catch (Exception exception)
            {
                if (version == targetSummaryVersion && CanApplyResults)
                {
                    targetSummary.Text = "Seçili hedefler (" + selectedIds.Length + "): adlar alınamadı";
                    targetSummaryToolTip.SetToolTip(targetSummary, exception.Message);
                }
                return;
            }
            if (!CanApplyResults || version != targetSummaryVersion ||
                !selectedIds.SequenceEqual(matrix.SelectedSeriesIds, StringComparer.OrdinalIgnoreCase)) return;
            string[] displayNames = names.Select(item => item.Name).ToArray();
            string visibleNames = string.Join(", ", displayNames.Take(4));
            int hiddenCount = Math.Max(0, selectedIds.Length - Math.Min(displayNames.Length, 4));
            targetSummary.Text = "Seçili hedefler (" + selectedIds.Length + "): " +
                visibleNames +
                (hiddenCount > 0 ? " +" + hiddenCount + " hedef" : string.Empty);
            targetSummaryToolTip.SetToolTip(targetSummary,
                displayNames.Length == 0 ? "Seçili hedef adları bulunamadı." : string.Join(Environment.NewLine, displayNames));
        }

        /// <summary>
        /// Loads the selected region's alarm profile on a worker thread with the editor disabled,
        /// and applies it only if no newer load or save started and the same region is still
        /// selected.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAlarmProfileAsync()
        {
            string regionId = SelectedId(regions);
            NamedItem region = regions.SelectedItem as NamedItem;
            int version = ++alarmProfileVersion;
            if (regionId == null)
            {
                alarmEditor.Enabled = false;
                alarmRegionName.Text = "Bölge seçilmedi";
                alarmProfileBadge.Text = "Profil yüklenmedi";
                return;
            }
            alarmEditor.Enabled = false;
            alarmRegionName.Text = region == null ? regionId : region.Name;
            alarmProfileBadge.Text = "Yükleniyor…";
            RegionAlarmProfile profile;
            try { profile = await Task.Run(delegate { return workspace.AlarmProfile(regionId); }); }
            catch (Exception exception)
            {
                if (version == alarmProfileVersion && CanApplyResults) ShowError(exception);
                return;
            }
            if (!CanApplyResults || version != alarmProfileVersion ||
                !string.Equals(regionId, SelectedId(regions), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            ApplyAlarmProfile(profile, region == null ? regionId : region.Name);
        }

        /// <summary>
        /// Validates the form values (throwing on invalid input before anything is saved), then
        /// saves them on a worker thread with the user and project path. The editor is re-enabled
        /// and the result applied only if the region and project are unchanged; the report is
        /// invalidated because it uses the alarm profile.
        /// </summary>
        private async System.Threading.Tasks.Task SaveAlarmProfileAsync()
        {
            string regionId = SelectedId(regions);
            if (regionId == null) throw new InvalidOperationException("Alarm ayarı için bölge seçin.");
            string projectPath = workspace.DatabasePath;
            if (string.IsNullOrWhiteSpace(projectPath)) throw new InvalidOperationException("Alarm ayarı için proje açın.");
            RegionAlarmProfile profile = ReadAlarmProfile(regionId);
            profile.Validate();
            int version = ++alarmProfileVersion;
            alarmEditor.Enabled = false;
            RegionAlarmProfile saved;
            try
            {
                saved = await Task.Run(delegate { return workspace.SaveAlarmProfile(profile, Environment.UserName, projectPath); });
            }
            finally
            {
                if (CanApplyResults && version == alarmProfileVersion &&
                    string.Equals(regionId, SelectedId(regions), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(projectPath, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase))
                {
                    alarmEditor.Enabled = true;
                }
            }
            if (!CanApplyResults || version != alarmProfileVersion ||
                !string.Equals(regionId, SelectedId(regions), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(projectPath, workspace.DatabasePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            NamedItem region = regions.SelectedItem as NamedItem;
            ApplyAlarmProfile(saved, region == null ? regionId : region.Name);
            InvalidateReportSnapshot();
            status.Text = "Bölgesel alarm profili kaydedildi.";
        }

        /// <summary>
        /// Writes the current form values, not the stored profile, as key=value lines after a
        /// header line. Doubles use the round-trip "R" format and colors are written as signed ARGB
        /// integers, all in invariant culture so decimal separators don't depend on the machine;
        /// the layer order is written by name.
        /// </summary>
        private Task ExportAlarmProfileAsync()
        {
            string regionId = SelectedId(regions);
            if (string.IsNullOrEmpty(regionId))
            {
                MessageBox.Show(this, "Önce bölge seçin.", "Alarm profili");
                return Task.CompletedTask;
            }
            RegionAlarmProfile profile = ReadAlarmProfile(regionId);
            try { profile.Validate(); }
            catch (Exception exception) { ShowError(exception); return Task.CompletedTask; }

            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Alarm profilini başka projeye aktar",
                Filter = "PELNEVIO alarm profili (*.1e1alarm)|*.1e1alarm",
                DefaultExt = "1e1alarm",
                FileName = "PELNEVIO_Alarm_Profili.1e1alarm"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
                try
                {
                    string[] lines =
                    {
                        "1E1MonitoringAlarmProfile=1",
                        "XMin=" + profile.XMin.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "XMax=" + profile.XMax.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "YMin=" + profile.YMin.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "YMax=" + profile.YMax.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "ZMin=" + profile.ZMin.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "ZMax=" + profile.ZMax.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "D3Min=" + profile.D3Min.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "D3Max=" + profile.D3Max.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "MinimumColorArgb=" + profile.MinimumColorArgb.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "MaximumColorArgb=" + profile.MaximumColorArgb.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "AlarmLineWidth=" + profile.AlarmLineWidth.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "ZeroLineColorArgb=" + profile.ZeroLineColorArgb.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "ZeroLineWidth=" + profile.ZeroLineWidth.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        "ZeroLineOrder=" + profile.ZeroLineOrder
                    };
                    File.WriteAllLines(dialog.FileName, lines, System.Text.Encoding.UTF8);
                    status.Text = "Alarm profili dışa aktarıldı: " + dialog.FileName;
                }
                catch (Exception exception) { ShowError(exception); }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Accepts a file only if some line is exactly the header after trimming. Each line is
        /// split at its first '=', keys ignore case, and a later duplicate overwrites an earlier
        /// one. A missing or unparsable field aborts the import, and the layer order is parsed by
        /// enum name. The result only fills the form; Save must be pressed to store it.
        /// </summary>
        private Task ImportAlarmProfileAsync()
        {
            string regionId = SelectedId(regions);
            if (string.IsNullOrEmpty(regionId))
            {
                MessageBox.Show(this, "Önce bölge seçin.", "Alarm profili");
                return Task.CompletedTask;
            }
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Paylaşılan alarm profilini yükle",
                Filter = "PELNEVIO alarm profili (*.1e1alarm)|*.1e1alarm",
                CheckFileExists = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
                try
                {
                    string[] lines = File.ReadAllLines(dialog.FileName, System.Text.Encoding.UTF8);
                    if (!lines.Any(line => line.Trim() == "1E1MonitoringAlarmProfile=1"))
                        throw new InvalidDataException("Geçerli bir PELNEVIO alarm profili değil.");
                    Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string line in lines)
                    {
                        int separator = line.IndexOf('=');
                        if (separator <= 0) continue;
                        values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                    RegionAlarmProfile imported = RegionAlarmProfile.CreateDefault(regionId);
                    imported.XMin = ReadAlarmDouble(values, "XMin");
                    imported.XMax = ReadAlarmDouble(values, "XMax");
                    imported.YMin = ReadAlarmDouble(values, "YMin");
                    imported.YMax = ReadAlarmDouble(values, "YMax");
                    imported.ZMin = ReadAlarmDouble(values, "ZMin");
                    imported.ZMax = ReadAlarmDouble(values, "ZMax");
                    imported.D3Min = ReadAlarmDouble(values, "D3Min");
                    imported.D3Max = ReadAlarmDouble(values, "D3Max");
                    imported.MinimumColorArgb = ReadAlarmInt(values, "MinimumColorArgb");
                    imported.MaximumColorArgb = ReadAlarmInt(values, "MaximumColorArgb");
                    imported.AlarmLineWidth = ReadAlarmDouble(values, "AlarmLineWidth");
                    imported.ZeroLineColorArgb = ReadAlarmInt(values, "ZeroLineColorArgb");
                    imported.ZeroLineWidth = ReadAlarmDouble(values, "ZeroLineWidth");
                    string order;
                    if (!values.TryGetValue("ZeroLineOrder", out order)) throw new InvalidDataException("ZeroLineOrder eksik.");
                    imported.ZeroLineOrder = (ChartLayerOrder)Enum.Parse(typeof(ChartLayerOrder), order);
                    imported.Validate();
                    NamedItem region = regions.SelectedItem as NamedItem;
                    ApplyAlarmProfile(imported, region == null ? regionId : region.Name);
                    status.Text = "Alarm profili forma alındı. Kalıcı olması için Kaydet'e basın.";
                }
                catch (Exception exception) { ShowError(exception); }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fails with InvalidDataException when the key is missing or its value is not an
        /// invariant-culture floating-point number.
        /// </summary>
        private static double ReadAlarmDouble(Dictionary<string, string> values, string key)
        {
            string text;
            double result;
            if (!values.TryGetValue(key, out text) || !double.TryParse(text,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
                throw new InvalidDataException("Alarm profili alanı geçersiz: " + key);
            return result;
        }

        /// <summary>
        /// Same as ReadAlarmDouble for integer fields such as the ARGB colors, which may be
        /// negative.
        /// </summary>
        private static int ReadAlarmInt(Dictionary<string, string> values, string key)
        {
            string text;
            int result;
            if (!values.TryGetValue(key, out text) || !int.TryParse(text,
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result))
                throw new InvalidDataException("Alarm profili alanı geçersiz: " + key);
            return result;
        }

        /// <summary>
        /// Fills the editor with the default profile for the selected region without saving it.
        /// </summary>
        private Task ResetAlarmProfileAsync()
        {
            string regionId = SelectedId(regions);
            if (regionId == null) throw new InvalidOperationException("Alarm ayarı için bölge seçin.");
            NamedItem region = regions.SelectedItem as NamedItem;
            ApplyAlarmProfile(RegionAlarmProfile.CreateDefault(regionId), region == null ? regionId : region.Name);
            status.Text = "Varsayılan değerler forma getirildi; kalıcı olması için Kaydet'e basın.";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a profile from the editor: numeric controls are converted from decimal to double,
        /// and colors are taken from the color buttons' BackColor.
        /// </summary>
        private RegionAlarmProfile ReadAlarmProfile(string regionId)
        {
            return new RegionAlarmProfile
            {
                RegionId = regionId,
                XMin = (double)alarmXMinimum.Value,
                XMax = (double)alarmXMaximum.Value,
                YMin = (double)alarmYMinimum.Value,
                YMax = (double)alarmYMaximum.Value,
                ZMin = (double)alarmZMinimum.Value,
                ZMax = (double)alarmZMaximum.Value,
                D3Min = (double)alarmD3Minimum.Value,
                D3Max = (double)alarmD3Maximum.Value,
                MinimumColorArgb = alarmMinimumColor.BackColor.ToArgb(),
                MaximumColorArgb = alarmMaximumColor.BackColor.ToArgb(),
                AlarmLineWidth = (double)alarmLineWidth.Value,
                ZeroLineColorArgb = zeroLineColor.BackColor.ToArgb(),
                ZeroLineWidth = (double)zeroLineWidth.Value,
                ZeroLineOrder = zeroLineOrder.SelectedIndex == 1 ? ChartLayerOrder.AboveMeasurements : ChartLayerOrder.BelowMeasurements
            };
        }

        /// <summary>
        /// Writes a profile into the editor, clamping each number to its control's range, then
        /// updates the badge to show whether the profile is stored for the region or only a
        /// default, and enables the editor.
        /// </summary>
        private void ApplyAlarmProfile(RegionAlarmProfile profile, string regionName)
        {
            SetAlarmNumber(alarmXMinimum, profile.XMin);
            SetAlarmNumber(alarmXMaximum, profile.XMax);
            SetAlarmNumber(alarmYMinimum, profile.YMin);
            SetAlarmNumber(alarmYMaximum, profile.YMax);
            SetAlarmNumber(alarmZMinimum, profile.ZMin);
            SetAlarmNumber(alarmZMaximum, profile.ZMax);
            SetAlarmNumber(alarmD3Minimum, profile.D3Min);
            SetAlarmNumber(alarmD3Maximum, profile.D3Max);
            SetAlarmColor(alarmMinimumColor, profile.MinimumColorArgb);
            SetAlarmColor(alarmMaximumColor, profile.MaximumColorArgb);
            SetAlarmNumber(alarmLineWidth, profile.AlarmLineWidth);
            SetAlarmColor(zeroLineColor, profile.ZeroLineColorArgb);
            SetAlarmNumber(zeroLineWidth, profile.ZeroLineWidth);
            zeroLineOrder.SelectedIndex = profile.ZeroLineOrder == ChartLayerOrder.AboveMeasurements ? 1 : 0;
            alarmRegionName.Text = regionName;
            alarmProfileBadge.Text = profile.IsPersisted ? "Bölge profili" : "Varsayılan — henüz onaylanmadı";
            alarmProfileBadge.BackColor = profile.IsPersisted
                ? Color.FromArgb(226, 239, 218)
                : Color.FromArgb(255, 242, 204);
            alarmEditor.Enabled = true;
        }

        /// <summary>
        /// Opens the color dialog at the button's current color and applies the choice through
        /// SetAlarmColor, so the text contrast is updated too.
        /// </summary>
        private void ChooseAlarmColor(Button button)
        {
            using (ColorDialog dialog = new ColorDialog { Color = button.BackColor, FullOpen = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) SetAlarmColor(button, dialog.Color.ToArgb());
            }
        }

        /// <summary>
        /// Uses white text on colors with brightness below 0.45 and black otherwise, so the label
        /// stays readable; the text is reset to the button's fixed caption.
        /// </summary>
        private void SetAlarmColor(Button button, int argb)
        {
            Color color = AlarmColor(argb);
            button.BackColor = color;
            button.ForeColor = color.GetBrightness() < 0.45F ? Color.White : Color.Black;
            if (button == alarmMinimumColor) button.Text = "Minimum çizgi rengi";
            else if (button == alarmMaximumColor) button.Text = "Maksimum çizgi rengi";
            else button.Text = "Sıfır çizgisi rengi";
        }

        private Color AlarmColor(int argb)
        {
            try { return Color.FromArgb(argb); }
            catch (ArgumentException)
            {
                status.Text = "Geçersiz alarm rengi varsayılan kırmızıya çevrildi.";
                return Color.Red;
            }
        }

        /// <summary>
        /// Clamps in double before converting, so out-of-range values never reach the decimal
        /// conversion. For example 2,000,000 on an alarm field becomes 1,000,000, and a line width
        /// of 0.5 becomes 1.
        /// </summary>
        private static void SetAlarmNumber(NumericUpDown control, double value)
        {
            double minimum = decimal.ToDouble(control.Minimum);
            double maximum = decimal.ToDouble(control.Maximum);
            if (value <= minimum) control.Value = control.Minimum;
            else if (value >= maximum) control.Value = control.Maximum;
            else control.Value = (decimal)value;
        }

        /// <summary>
        /// Runs a toolbar-scoped action. A disabled scope means an action is already running or the
        /// area is unavailable, so the call returns silently. The scope is locked during the
        /// action, errors are shown, and the success text replaces the status only if the action
        /// didn't set its own message.
        /// </summary>
        private async System.Threading.Tasks.Task RunLocalAsync(Control scope, Func<System.Threading.Tasks.Task> action, string success)
        {
            if (!scope.Enabled) return;
            scope.Enabled = false;
            status.Text = "İşlem sürüyor…";
            try
            {
                await action();
                if (CanApplyResults && status.Text == "İşlem sürüyor…") status.Text = success;
            }
            catch (Exception exception) { ShowError(exception); }
            finally { if (CanApplyResults) scope.Enabled = true; }
        }

        /// <summary>
        /// Treats a picker value as wall-clock time in the project zone, whatever its Kind. A time
        /// that falls in a daylight-saving gap throws. For an ambiguous time the larger offset is
        /// chosen, which is the earlier UTC instant; for example 01:30 occurring at both +03:00 and
        /// +02:00 resolves to +03:00.
        /// </summary>
        private DateTimeOffset ProjectTime(DateTime time)
        {
            DateTime unspecified = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
            TimeZoneInfo zone = workspace.ProjectTimeZone;
            if (zone.IsInvalidTime(unspecified)) throw new ArgumentException("Proje saat diliminde bu saat bulunmuyor.");
            TimeSpan offset = zone.IsAmbiguousTime(unspecified)
                ? zone.GetAmbiguousTimeOffsets(unspecified).Max()
                : zone.GetUtcOffset(unspecified);
            return new DateTimeOffset(unspecified, offset);
        }

        /// <summary>
        /// Throws when no station is selected; callers rely on the AddButton wrapper or their own
        /// catch to show the message.
        /// </summary>
        private string RequiredStation()
        {
            string stationId = SelectedId(stations);
            if (stationId == null) throw new InvalidOperationException("İstasyon seçin.");
            return stationId;
        }

        /// <summary>
        /// Adds a tab that only holds a filled text label.
        /// </summary>
        private void AddRoadmapTab(string title, string text)
        {
            TabPage page = new TabPage(title);
            page.Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(24), Text = text });
            tabs.TabPages.Add(page);
        }

        /// <summary>
        /// Lays out the alarm editor as a three-column table: label, minimum, maximum for each
        /// component row, then colors, widths, layer order, a note and the action buttons in rows 0
        /// to 13.
        /// </summary>
        private TabPage BuildAlarmTab()
        {
            TabPage page = new TabPage("Alarmlar") { AutoScroll = true, Padding = new Padding(14) };
            alarmEditor.Dock = DockStyle.Top;
            alarmEditor.AutoSize = true;
            alarmEditor.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            alarmEditor.ColumnCount = 3;
            alarmEditor.RowCount = 14;
            alarmEditor.Padding = new Padding(12);
            alarmEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            alarmEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
            alarmEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
            alarmEditor.Controls.Add(Label("Seçili bölge"), 0, 0);
            alarmEditor.Controls.Add(alarmRegionName, 1, 0);
            alarmEditor.SetColumnSpan(alarmRegionName, 2);
            alarmEditor.Controls.Add(Label("Profil durumu"), 0, 1);
            alarmEditor.Controls.Add(alarmProfileBadge, 1, 1);
            alarmEditor.SetColumnSpan(alarmProfileBadge, 2);
            alarmEditor.Controls.Add(Label("Bileşen"), 0, 2);
            alarmEditor.Controls.Add(Label("Minimum (mm)"), 1, 2);
            alarmEditor.Controls.Add(Label("Maksimum (mm)"), 2, 2);
            AddAlarmRow(3, "X", alarmXMinimum, alarmXMaximum);
            AddAlarmRow(4, "Y", alarmYMinimum, alarmYMaximum);
            AddAlarmRow(5, "Z", alarmZMinimum, alarmZMaximum);
            // The 3D minimum is limited to zero or more, unlike the other components' range of
            // ±1,000,000.
            alarmD3Minimum.Minimum = 0M;
            AddAlarmRow(6, "3D", alarmD3Minimum, alarmD3Maximum);
            alarmEditor.Controls.Add(Label("Çizgi renkleri"), 0, 7);
            alarmEditor.Controls.Add(alarmMinimumColor, 1, 7);
            alarmEditor.Controls.Add(alarmMaximumColor, 2, 7);
            alarmEditor.Controls.Add(Label("Alarm çizgisi kalınlığı (px)"), 0, 8);
            alarmEditor.Controls.Add(alarmLineWidth, 1, 8);
            alarmEditor.SetColumnSpan(alarmLineWidth, 2);
            alarmEditor.Controls.Add(Label("Sıfır çizgisi rengi"), 0, 9);
            alarmEditor.Controls.Add(zeroLineColor, 1, 9);
            alarmEditor.SetColumnSpan(zeroLineColor, 2);
            alarmEditor.Controls.Add(Label("Sıfır çizgisi kalınlığı (px)"), 0, 10);
            alarmEditor.Controls.Add(zeroLineWidth, 1, 10);
            alarmEditor.SetColumnSpan(zeroLineWidth, 2);
            alarmEditor.Controls.Add(Label("Sıfır çizgisi sırası"), 0, 11);
            alarmEditor.Controls.Add(zeroLineOrder, 1, 11);
            alarmEditor.SetColumnSpan(zeroLineOrder, 2);
            Label note = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(900, 0),
                Padding = new Padding(4, 12, 4, 12),
                ForeColor = Color.DarkRed,
                Text = "Başlangıç değerleri mühendislik kriteri değildir; geoteknik rapora göre doğrulayın."
            };
            alarmEditor.Controls.Add(note, 0, 12);
            alarmEditor.SetColumnSpan(note, 3);
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
            AddButton(actions, "Varsayılanlara dön", ResetAlarmProfileAsync);
            AddButton(actions, "Kaydet", SaveAlarmProfileAsync);
            AddButton(actions, "Profili dışa aktar", ExportAlarmProfileAsync);
            AddButton(actions, "Profili içe aktar", ImportAlarmProfileAsync);
            alarmEditor.Controls.Add(actions, 0, 13);
            alarmEditor.SetColumnSpan(actions, 3);
            page.Controls.Add(alarmEditor);
            return page;
        }

        private void AddAlarmRow(int row, string component, NumericUpDown minimum, NumericUpDown maximum)
        {
            alarmEditor.Controls.Add(Label(component), 0, row);
            alarmEditor.Controls.Add(minimum, 1, row);
            alarmEditor.Controls.Add(maximum, 2, row);
        }

        /// <summary>
        /// Builds the recent-projects box with an open button. Clicking an item, pressing Enter or
        /// using the button all open the selected project, and hovering shows the item's full
        /// folder path.
        /// </summary>
        private Control BuildRecentProjectsPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 192,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(4)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            panel.Controls.Add(Label("SON AÇILAN PROJELER (tıklayarak aç)"), 0, 0);
            recentProjects.IntegralHeight = false;
            panel.Controls.Add(recentProjects, 0, 1);
            Button openSelected = new Button
            {
                Text = "Seçili projeyi aç",
                Dock = DockStyle.Fill,
                Height = 29,
                FlatStyle = FlatStyle.System
            };
            openSelected.Click += async delegate { await OpenSelectedRecentProjectAsync(); };
            panel.Controls.Add(openSelected, 0, 2);
            recentProjects.MouseClick += async delegate(object sender, MouseEventArgs args)
            {
                // Only clicks that land on an item open a project; clicks on empty space below the
                // items are ignored.
                if (recentProjects.IndexFromPoint(args.Location) >= 0) await OpenSelectedRecentProjectAsync();
            };
            recentProjects.KeyDown += async delegate(object sender, KeyEventArgs args)
            {
                // Enter is marked handled and its key press suppressed, so the list box doesn't
                // also process it.
                if (args.KeyCode != Keys.Return) return;
                args.Handled = true;
                args.SuppressKeyPress = true;
                await OpenSelectedRecentProjectAsync();
            };
            recentProjects.MouseMove += delegate(object sender, MouseEventArgs args)
            {
                int index = recentProjects.IndexFromPoint(args.Location);
                RecentProjectShortcut item = index < 0 ? null : recentProjects.Items[index] as RecentProjectShortcut;
                recentProjectsToolTip.SetToolTip(recentProjects, item == null ? "" : item.Directory);
            };
            return panel;
        }

        /// <summary>
        /// Lists remembered projects with a prefix: the one linked to the active drawing, else the
        /// open one, and a missing-database marker that overrides both. The selection is cleared
        /// afterwards, so a project only opens after an explicit click.
        /// </summary>
        private void RefreshRecentProjects()
        {
            string currentDrawing = CurrentDrawingKey();
            string preferred = projectHistory.ForDrawing(currentDrawing);
            recentProjects.BeginUpdate();
            try
            {
                recentProjects.Items.Clear();
                foreach (string directory in projectHistory.Recent())
                {
                    string folder = Path.GetFileName(directory.TrimEnd('\\', '/'));
                    string prefix = SamePath(preferred, directory)
                        ? "[DWG] "
                        : SamePath(workspace.ProjectRoot, directory) ? "[Açık] " : "";
                    if (!File.Exists(Path.Combine(directory, "monitoring.db"))) prefix = "[Bulunamadı] ";
                    recentProjects.Items.Add(new RecentProjectShortcut { Directory = directory, Display = prefix + folder });
                }
                recentProjects.SelectedIndex = -1;
            }
            finally { recentProjects.EndUpdate(); }
        }

        /// <summary>
        /// Ignored before authorization or while any shell or area operation is running.
        /// </summary>
        private async System.Threading.Tasks.Task OpenSelectedRecentProjectAsync()
        {
            RecentProjectShortcut selected = recentProjects.SelectedItem as RecentProjectShortcut;
            if (selected == null || !authorized || shellBusy || busyAreas.Count > 0) return;
            await OpenKnownProjectAsync(selected.Directory, false);
        }

        /// <summary>
        /// Opens a remembered project folder. A missing database only updates the status when
        /// automatic, or also shows a warning when chosen by the user. If the folder is already the
        /// open project, it is just linked to the current drawing instead of being reopened.
        /// </summary>
        private async System.Threading.Tasks.Task OpenKnownProjectAsync(string directory, bool automatic)
        {
            if (string.IsNullOrWhiteSpace(directory) || shellBusy || busyAreas.Count > 0) return;
            if (!File.Exists(Path.Combine(directory, "monitoring.db")))
            {
                if (!automatic)
                    MessageBox.Show(this,
                        "Projenin monitoring.db dosyası bulunamadı.\r\n" + directory +
                        "\r\nMevcut proje kaydını silmeyin; önce dosyayı veya yedeği bulun.",
                        "Proje bulunamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                status.Text = "Bağlı Monitoring proje dosyası bulunamadı: " + directory;
                return;
            }
            if (SamePath(directory, workspace.ProjectRoot))
            {
                transientProjectDrawing = CurrentDrawingKey() == null
                    ? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                    : null;
                projectHistory.Remember(directory, CurrentDrawingKey());
                RefreshRecentProjects();
                ApplyProjectAvailability();
                return;
            }
            bool opened = await RunShellAsync(
                delegate { return Task.Run(delegate { workspace.Open(directory); }); },
                automatic ? "DWG'ye bağlı Monitoring projesi açıldı." : "Seçilen Monitoring projesi açıldı.");
            if (opened) await AfterProjectAsync();
        }

        /// <summary>
        /// Follows drawing switches: unless forced, nothing happens if the drawing is the one
        /// already handled. With no linked project the current one stays open but
        /// ApplyProjectAvailability disables it; a linked project other than the open one is opened
        /// automatically under the restoringDrawingProject guard.
        /// </summary>
        private async System.Threading.Tasks.Task ActivateDrawingProjectAsync(bool force)
        {
            if (!authorized || closing || restoringDrawingProject || shellBusy) return;
            string drawing = CurrentDrawingKey();
            if (!force && string.Equals(drawing, observedDrawingKey, StringComparison.OrdinalIgnoreCase)) return;
            observedDrawingKey = drawing;
            RefreshRecentProjects();
            string linked = projectHistory.ForDrawing(drawing);
            if (string.IsNullOrEmpty(linked))
            {
                ApplyProjectAvailability();
                if (!string.IsNullOrEmpty(drawing))
                    status.Text = "Bu DWG'ye bağlı proje yok. Soldaki projeler listesinden seçin.";
                return;
            }
            if (SamePath(linked, workspace.ProjectRoot))
            {
                ApplyProjectAvailability();
                return;
            }
            restoringDrawingProject = true;
            try
            {
                await OpenKnownProjectAsync(linked, true);
            }
            finally
            {
                restoringDrawingProject = false;
                ApplyProjectAvailability();
            }
        }

        /// <summary>
        /// AutoCAD raises this event outside the form's message flow, so the work is posted with
        /// BeginInvoke. An InvalidOperationException from BeginInvoke, such as when the window
        /// handle is gone, is ignored.
        /// </summary>
        private void OnAutoCadDocumentActivated(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs args)
        {
            if (closing || IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(async delegate
                {
                    try { await ActivateDrawingProjectAsync(false); }
                    catch (Exception exception) { ShowError(exception); }
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Static help text docked at the top of the catalog column; it fills the space left below
        /// the recent projects and catalog panels.
        /// </summary>
        private Panel BuildHelpPanel()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
            panel.Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = 180,
                AutoEllipsis = true,
                Text = "Matris kullanımı\r\n\r\n" +
                    "• Bir X/Y/Z başlığına tıklamak o tarihin üç eksenini birlikte seçer.\r\n" +
                    "• Seç başlığı görünür sayfayı topluca açar/kapatır; filtredeki tüm hedefler üst araçtan seçilebilir.\r\n" +
                    "• Hücreye tıklayınca ham durum/seri okumaları altta açılır.\r\n" +
                    "• Mavi: aktif sıfır kaynağı, mor: sıfır bekliyor, sarı: uyarı, yeşil: monitoring farkı."
            });
            return panel;
        }

        /// <summary>
        /// Page with no targets, sessions or cells and no further pages, bound whenever there is
        /// nothing to show.
        /// </summary>
        private static MatrixPage EmptyPage()
        {
            return new MatrixPage(new MatrixTargetRow[0], new MatrixSessionColumn[0], new MatrixCell[0], 0, 0, false, false);
        }

        /// <summary>
        /// Change events are switched off during the refill and one ResetBindings is raised at the
        /// end; the finally block restores them even if enumerating the values throws.
        /// </summary>
        private static void Replace(BindingList<NamedItem> target, IEnumerable<NamedItem> values)
        {
            target.RaiseListChangedEvents = false;
            try { target.Clear(); foreach (NamedItem value in values) target.Add(value); }
            finally { target.RaiseListChangedEvents = true; target.ResetBindings(); }
        }

        /// <summary>
        /// Selects the item whose id matches ignoring case, else the first item, else nothing,
        /// under the binding flag so no load is triggered.
        /// </summary>
        private void Select(ListBox box, string id)
        {
            binding = true;
            try
            {
                NamedItem selected = box.Items.Cast<NamedItem>().FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
                box.SelectedItem = selected ?? (box.Items.Count > 0 ? box.Items[0] : null);
            }
            finally { binding = false; }
        }

        private static string SelectedId(ListBox box)
        {
            NamedItem item = box.SelectedItem as NamedItem;
            return item == null ? null : item.Id;
        }

        /// <summary>
        /// Every toolbar action goes through this wrapper, so exceptions thrown for validation,
        /// such as a missing station or region, are shown with ShowError instead of escaping the
        /// async click handler.
        /// </summary>
        private Button AddButton(Control parent, string text, Func<System.Threading.Tasks.Task> action)
        {
            Button button = new Button { Text = text, AutoSize = true, Height = 30, FlatStyle = FlatStyle.System };
            button.Click += async delegate
            {
                try { await action(); }
                catch (Exception exception) { ShowError(exception); }
            };
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Alarm limits use three decimals, 0.1 steps and a ±1,000,000 range.
        /// </summary>
        private static NumericUpDown AlarmNumber()
        {
            return new NumericUpDown
            {
                DecimalPlaces = 3,
                Increment = 0.100M,
                Minimum = -1000000M,
                Maximum = 1000000M,
                Width = 150,
                ThousandsSeparator = true,
                TextAlign = HorizontalAlignment.Right
            };
        }

        /// <summary>
        /// Line widths run from 1 to 10 in steps of 0.5.
        /// </summary>
        private static NumericUpDown LineWidthNumber()
        {
            return new NumericUpDown
            {
                DecimalPlaces = 1,
                Increment = 0.5M,
                Minimum = 1M,
                Maximum = 10M,
                Width = 150,
                TextAlign = HorizontalAlignment.Right
            };
        }

        /// <summary>
        /// Flat style with UseVisualStyleBackColor off, so the BackColor, which holds the chosen
        /// color, is actually painted.
        /// </summary>
        private static Button AlarmColorButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(180, 30),
                BackColor = Color.Red,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false
            };
        }

        private static ComboBox Combo(int width)
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width };
        }

        private static ListBox CatalogList()
        {
            return new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.One, HorizontalScrollbar = true, IntegralHeight = false };
        }

        /// <summary>
        /// Six rows: 30 px label, 42% region list, 38 px button, 42 px label, 58% station list, 38
        /// px button.
        /// </summary>
        private static TableLayoutPanel CatalogPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Top, Height = 420, ColumnCount = 1, RowCount = 6, Padding = new Padding(4) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            return panel;
        }

        private static CheckBox Axis(string text)
        {
            return new CheckBox { Text = text, Checked = true, AutoSize = true };
        }

        /// <summary>
        /// All grids are double-buffered, read-only, full-row-select grids with manual column
        /// sizing.
        /// </summary>
        private static DataGridView Grid()
        {
            return new BufferedGrid
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Color.White,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true
            };
        }

        private static DateTimePicker DatePicker(DateTime value)
        {
            return new DateTimePicker { Value = value, Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Width = 170 };
        }

        /// <summary>
        /// DoubleBuffered is protected on DataGridView, so a subclass is needed to switch it on.
        /// </summary>
        private sealed class BufferedGrid : DataGridView
        {
            internal BufferedGrid() { DoubleBuffered = true; }
        }

        private static FlowLayoutPanel Bar(int height)
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = height,
                Padding = new Padding(5),
                AutoScroll = true,
                WrapContents = false
            };
        }

        private static Label Label(string text)
        {
            return new Label { Text = text, AutoSize = true, Padding = new Padding(3, 8, 0, 0) };
        }

        /// <summary>
        /// Any area not matched above, including the baseline area, gets the baseline-operation
        /// message.
        /// </summary>
        private static string BusyText(MonitoringBusyArea area)
        {
            if (area == MonitoringBusyArea.Catalog) return "Bölge/istasyon işlemi sürüyor…";
            if (area == MonitoringBusyArea.Matrix) return "Görünür matris penceresi yükleniyor…";
            if (area == MonitoringBusyArea.Detail) return "Ham gözlem detayı yükleniyor…";
            if (area == MonitoringBusyArea.Import) return "Ölçüm oturumu atomik olarak kaydediliyor…";
            return "Toplu sıfır işlemi sürüyor…";
        }

        /// <summary>
        /// Adapter handed to the controller; each backend call forwards to the matching method on
        /// the same workspace the form uses.
        /// </summary>
        private sealed class WorkspaceBackend : IMonitoringFormBackend
        {
            private readonly MonitoringWorkspace workspace;
            internal WorkspaceBackend(MonitoringWorkspace workspace) { this.workspace = workspace; }
            public IReadOnlyList<NamedItem> GetRegions() { return workspace.Regions(); }
            public IReadOnlyList<NamedItem> GetStations(string regionId) { return workspace.Stations(regionId); }
            public NamedItem AddRegion(string name) { return workspace.AddRegion(name); }
            public NamedItem AddStation(string regionId, string name) { return workspace.AddStation(regionId, name); }
            public MatrixPage GetMatrix(MatrixQuery query) { return workspace.GetMatrix(query); }
            public ObservationDetailPage GetObservationDetails(string aggregateId, int offset, int limit) { return workspace.GetObservationDetails(aggregateId, offset, limit); }
            public MeasurementSessionResult ImportSession(MeasurementSessionCommit command) { return workspace.ImportMeasurementSession(command); }
            public BaselinePreview PreviewBaseline(BaselineSelection selection) { return workspace.PreviewBaseline(selection); }
            public BaselineCommitResult CommitBaseline(BaselinePreview preview, string reason, string actor) { return workspace.CommitBaseline(preview, reason, actor); }
        }
    }
}
