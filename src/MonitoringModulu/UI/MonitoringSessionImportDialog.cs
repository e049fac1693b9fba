/*
 * Shows a modal WinForms dialog that loads one raw measurement file for one station, either
 * delimited text or an .xlsx workbook. The user confirms the measurement time in the project time
 * zone, previews the parsed rows with quality results, reviews the target and face mappings, and
 * on acceptance the dialog builds a MeasurementSessionCommit that the caller reads from Command.
 * Format and time edits schedule a full reparse, while tolerance, reason and row-use edits
 * schedule a quality-only recalculation. Both kinds of work run through a 350 ms timer and the
 * busy guard in RunLocalAsync, which fill parsed, then aggregation, then chronologyAssessment in
 * that order. AcceptanceBlockers collects every unmet condition, and it drives the accept button,
 * the hint text and a final recheck inside Accept. The binding flag keeps event handlers quiet
 * while the code itself writes control values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using _valmeTia.MonitoringModulu.Application;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    /// <summary>
    /// After ShowDialog returns DialogResult.OK, the owner reads the prepared commit from Command.
    /// Cancel, or closing the form without accepting, leaves Command null.
    /// </summary>
    internal sealed class MonitoringSessionImportDialog : Form
    {
        private readonly MonitoringWorkspace workspace;
        private readonly string stationId;
        /// <summary>
        /// Holds the file bytes read by the last successful PreviewAsync. A copy goes to the
        /// chronology check, and the array itself is stored in the commit. It is null until a
        /// preview succeeds and is cleared whenever the preview is invalidated or a new file is
        /// loaded.
        /// </summary>
        private byte[] rawBytes;
        private ImportFileMetadata metadata;
        /// <summary>
        /// Holds the result of MonitoringDateDetector.Detect. Several methods change it in place:
        /// SelectTime and MeasuredTimeChanged change its source, and BuildSelectedProjectTime
        /// writes SelectedTime back each time it runs.
        /// </summary>
        private MeasurementTimeDetection timeDetection;
        /// <summary>
        /// Holds the parse result. The mapping review dialog edits its rows in place (names,
        /// series, face, repeat index) before quality is recalculated.
        /// </summary>
        private MeasurementImportPreview parsed;
        /// <summary>
        /// Holds the quality and aggregation result. Null means quality has not been computed for
        /// the current parse, and acceptance stays blocked while it is null.
        /// </summary>
        private SessionAggregationPreview aggregation;
        private SessionChronologyAssessment chronologyAssessment;
        /// <summary>
        /// Stays null until LoadDefaultsAsync finishes. While it is null, BuildToleranceProfile
        /// throws and RestartAutomaticPreview will not start the timer, so no automatic preview can
        /// run before the defaults arrive.
        /// </summary>
        private ObservationToleranceProfile tolerances;
        /// <summary>
        /// Set while the code itself assigns picker values, combo items or the grid data source.
        /// Handlers that check it then skip scheduling previews and skip treating the change as a
        /// user-chosen time.
        /// </summary>
        private bool binding;
        /// <summary>
        /// True only while a RunLocalAsync action is in progress. It makes further RunLocalAsync
        /// calls return at once, cancels form closing, and defers the timer.
        /// </summary>
        private bool busy;
        private bool isExcel;
        /// <summary>
        /// Set only when the mapping review dialog returns OK. It is cleared by loading a file, by
        /// every full preview and by changing the Excel period, so each new parse must be reviewed
        /// again.
        /// </summary>
        private bool reviewApproved;
        private MonitoringExcelSelection excelSelection;
        /// <summary>
        /// Set by ScheduleFullPreview and consumed by RunAutomaticPreviewAsync. A full preview also
        /// recomputes quality, so scheduling one clears qualityPreviewPending.
        /// </summary>
        private bool fullPreviewPending;
        /// <summary>
        /// Set by ScheduleQualityPreview and only acted on when no full preview is pending.
        /// Acceptance is blocked while either flag is set.
        /// </summary>
        private bool qualityPreviewPending;
        private readonly TextBox filePath = new TextBox { Width = 440, ReadOnly = true };
        private readonly ComboBox delimiter = ChoiceBox(145);
        private readonly ComboBox decimalCulture = ChoiceBox(145);
        private readonly ComboBox excelDate = ChoiceBox(230);
        private readonly CheckBox allowReady = new CheckBox { Text = "Ham yüz yoksa hazır ortalamayı kullan", AutoSize = true };
        private readonly CheckBox confirmExcelTime = new CheckBox { Text = "Excel ölçüm tarih/saatini kontrol ettim", AutoSize = true };
        private readonly CheckBox confirmExcelDifference = new CheckBox { Text = "Hazır ortalama uyuşmazlıklarını inceledim", AutoSize = true };
        private readonly Button reviewButton = new Button { Text = "Hedef / yüz eşleştirmesini onayla", AutoSize = true, Height = 30 };
        private readonly Button averagesButton = new Button { Text = "Hedef ortalamaları", AutoSize = true, Height = 30 };
        /// <summary>
        /// Column numbers shown to the user are 1-based, and BuildOptions subtracts one from each.
        /// The description box at 0 therefore becomes column -1.
        /// </summary>
        private readonly NumericUpDown nameCol = ColumnNumber(1);
        private readonly NumericUpDown xCol = ColumnNumber(2);
        private readonly NumericUpDown yCol = ColumnNumber(3);
        private readonly NumericUpDown zCol = ColumnNumber(4);
        private readonly NumericUpDown descriptionCol = ColumnNumber(5);
        private readonly ComboBox faceSeparator = ChoiceBox(155);
        private readonly ComboBox conflict = ChoiceBox(145);
        private readonly ComboBox chronologyDisposition = ChoiceBox(165);
        private readonly CheckBox hasHeader = new CheckBox { Text = "Başlık satırı", AutoSize = true };
        private readonly CheckBox swapXY = new CheckBox { Text = "X/Y sütunlarını değiştir", AutoSize = true };
        private readonly CheckBox windows1254 = new CheckBox { Text = "Windows-1254", AutoSize = true };
        private readonly DateTimePicker measuredDate = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy", Width = 125 };
        private readonly DateTimePicker measuredTime = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm:ss", ShowUpDown = true, Width = 95 };
        private readonly Label projectTimeZone = new Label { AutoSize = true, Padding = new Padding(6, 7, 0, 0) };
        private readonly TextBox timeReason = new TextBox { Width = 250 };
        private readonly TextBox chronologyReason = new TextBox { Width = 250 };
        private readonly Label chronologyStatus = new Label { AutoSize = false, AutoEllipsis = true, Width = 420, Height = 30, Text = "Dosya seçildiğinde kronoloji kontrol edilir.", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 2, 0, 0) };
        private readonly TextBox decisionReason = new TextBox { Width = 250, Text = "Kalite önizlemesinde kullanıcı tarafından dışlandı" };
        private readonly Label fileCandidate = CandidateLabel();
        private readonly Label nameCandidate = CandidateLabel();
        private readonly Label timeWarning = new Label { AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, Height = 34, Text = "Dosya seçildiğinde tarih adayları karşılaştırılır.", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 7, 8, 0), BackColor = Color.FromArgb(242, 242, 242) };
        private readonly Label warning = new Label { AutoSize = false, Height = 34, Dock = DockStyle.Top, Padding = new Padding(8, 7, 8, 0), BackColor = Color.FromArgb(255, 248, 220) };
        private readonly Label status = new Label { AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0) };
        private readonly TabControl settingsTabs = new TabControl { Dock = DockStyle.Fill };
        private readonly Button browse = new Button { Text = "Dosya seç", AutoSize = true, Height = 30 };
        private readonly DataGridView preview = CreatePreviewGrid();
        private readonly NumericUpDown horizontal = ToleranceBox(5M);
        private readonly NumericUpDown vertical = ToleranceBox(5M);
        private readonly NumericUpDown spatial = ToleranceBox(7M);
        private readonly NumericUpDown facePair = ToleranceBox(5M);
        /// <summary>
        /// Minimum observation count per target. LoadDefaultsAsync overwrites it with the station's
        /// default profile.
        /// </summary>
        private readonly NumericUpDown minimum = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 1, Width = 58 };
        private readonly Button acceptButton = new Button { Text = "Oturumu kabul et", AutoSize = true, Height = 30, Enabled = false };
        private readonly Label acceptanceHint = new Label { AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, Height = 39, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 3, 8, 3), ForeColor = Color.DarkRed, BackColor = Color.FromArgb(255, 248, 220), Text = "Önce ham dosyayı seçin." };
        private readonly ToolTip acceptanceToolTip = new ToolTip();
        /// <summary>
        /// Works as a debounce. Every Schedule call stops and restarts the timer, so a burst of
        /// edits within 350 ms ends in a single preview run when it ticks.
        /// </summary>
        private readonly Timer automaticPreviewTimer = new Timer { Interval = 350 };
        /// <summary>
        /// Remembers the selected time together with the chronology result seen for it. Accept uses
        /// it to recover the original time when the conflict choice is "change time", and it is
        /// reset when a new file or date candidate replaces the base time.
        /// </summary>
        private readonly SessionConflictTimeState conflictTimeState = new SessionConflictTimeState();
        /// <summary>
        /// The grid's data source. When quality is recalculated, the Use values of the current rows
        /// are carried over by source line number.
        /// </summary>
        private BindingList<PreviewRow> rows = new BindingList<PreviewRow>();
        private IReadOnlyList<MonitoringExcelEpoch> excelEpochs = new MonitoringExcelEpoch[0];
        /// <summary>
        /// stationId must be non-blank. fileNumber and fileTotal only change the caption, and
        /// initialFilePath is loaded once the form is shown, after the tolerance defaults.
        /// </summary>
        internal MonitoringSessionImportDialog(MonitoringWorkspace workspace, string stationId, string initialFilePath = null, int fileNumber = 1, int fileTotal = 1)
        {
            this.workspace = workspace ?? throw new ArgumentNullException("workspace");
            if (string.IsNullOrWhiteSpace(stationId)) throw new ArgumentException("İstasyon seçin.");
            this.stationId = stationId;
            // For example, fileNumber 2 and fileTotal 3 append " (2/3)" to the caption. A single
            // file adds nothing.
            Text = "Ölçüm oturumu içe aktar — ham veri ve kalite önizlemesi" + (fileTotal > 1 ? " (" + fileNumber + "/" + fileTotal + ")" : "");
            Width = 1240; Height = 720; MinimumSize = new Size(880, 560);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            // The order of items in these combo boxes is significant. BuildOptions,
            // SelectedConflictResolution and SelectedChronologyDisposition translate the selection
            // by index, so inserting or reordering an item changes what gets parsed or committed.
            delimiter.Items.AddRange(new object[] { "Sekme (TAB)", "Virgül (,)", "Noktalı virgül (;)", "Bir veya daha fazla boşluk" }); delimiter.SelectedIndex = 0;
            decimalCulture.Items.AddRange(new object[] { "Ondalık nokta (.)", "Ondalık virgül (,)" }); decimalCulture.SelectedIndex = 0;
            faceSeparator.Items.AddRange(new object[] { "Otomatik", ".", "_", "-", "Durum ayracı yok" }); faceSeparator.SelectedIndex = 0;
            conflict.Items.AddRange(new object[] { "Normal", "Ayrı oturum", "Revizyon", "Saati düzelt" }); conflict.SelectedIndex = 0;
            chronologyDisposition.Items.AddRange(new object[] { "Normal monitoring", "Sıfır adayı", "Tarihsel kayıt" }); chronologyDisposition.SelectedIndex = 0;
            // Starts the pickers at the current instant in the project zone. BindMeasuredTime sets
            // binding, so this initial value is not treated as a user-entered time.
            BindMeasuredTime(System.TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, workspace.ProjectTimeZone));
            FlowLayoutPanel fileRow = CompactRow();
            fileRow.Controls.AddRange(new Control[] { Label("Ham veri"), filePath, browse });
            FlowLayoutPanel formatRow = CompactRow();
            formatRow.Controls.AddRange(new Control[] { Label("Ayraç"), delimiter, Label("Ondalık"), decimalCulture, hasHeader, swapXY, windows1254 });
            FlowLayoutPanel excelRow = CompactRow();
            excelRow.Controls.AddRange(new Control[] { Label("Excel DATAS / tarih"), excelDate, allowReady, confirmExcelTime, confirmExcelDifference });
            // The Excel-only controls stay disabled until LoadFileAsync detects an .xlsx file.
            excelDate.Enabled = false; allowReady.Enabled = false; confirmExcelTime.Enabled = false; confirmExcelDifference.Enabled = false;
            FlowLayoutPanel mapRow = CompactRow();
            mapRow.Controls.AddRange(new Control[] { Label("Kolon eşlemesi (1'den başlayan)"), Label("Nokta adı"), nameCol, Label("X"), xCol, Label("Y"), yCol, Label("Z"), zCol, Label("Açıklama (0=yok)"), descriptionCol });
            FlowLayoutPanel faceRow = CompactRow();
            faceRow.Controls.AddRange(new Control[] { Label("Durum ayracı"), faceSeparator, Label("Tarih"), measuredDate, Label("Saat"), measuredTime, projectTimeZone });
            FlowLayoutPanel conflictRow = CompactRow();
            conflictRow.Controls.AddRange(new Control[] { Label("Çakışma"), conflict, Label("Zaman/çakışma gerekçesi"), timeReason });
            FlowLayoutPanel chronologyRow = CompactRow();
            chronologyRow.Controls.AddRange(new Control[] { Label("Kayıt türü"), chronologyDisposition, Label("Açıklama"), chronologyReason, chronologyStatus });
            FlowLayoutPanel candidateRow = CompactRow();
            Button useFileDate = new Button { Text = "Dosya tarihini kullan", AutoSize = true, Height = 30 };
            Button useNameDate = new Button { Text = "Dosya adı tarihini kullan", AutoSize = true, Height = 30 };
            candidateRow.Controls.AddRange(new Control[] { fileCandidate, useFileDate, nameCandidate, useNameDate });
            FlowLayoutPanel qualityRow = CompactRow();
            qualityRow.Controls.AddRange(new Control[] { Label("Yatay r (mm)"), horizontal, Label("Düşey r (mm)"), vertical, Label("3B r (mm)"), spatial, Label("1/2 durum (mm)"), facePair, Label("Min. gözlem"), minimum });
            FlowLayoutPanel decisionRow = CompactRow();
            decisionRow.Controls.AddRange(new Control[] { Label("Dışlanan satır gerekçesi"), decisionReason, reviewButton, averagesButton });
            TabPage fileTab = SettingsTab(fileRow, excelRow, formatRow, mapRow);
            fileTab.Text = "Dosya ve format";
            TabPage measurementTab = SettingsTab(faceRow, candidateRow, timeWarning, conflictRow, chronologyRow);
            measurementTab.Text = "Ölçüm bilgisi";
            TabPage qualityTab = SettingsTab(qualityRow, decisionRow);
            qualityTab.Text = "Kalite kontrolü";
            // The first tab holds file and format settings, the second holds time and chronology
            // settings, and the third holds tolerances and row decisions.
            settingsTabs.Height = 255; settingsTabs.TabPages.Add(fileTab); settingsTabs.TabPages.Add(measurementTab); settingsTabs.TabPages.Add(qualityTab);
            warning.Dock = DockStyle.Fill; warning.Margin = new Padding(6, 2, 6, 2); preview.MinimumSize = new Size(0, 150); preview.Margin = new Padding(6, 2, 6, 2);
            Button cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, AutoSize = true, Height = 30 };
            TableLayoutPanel action = new TableLayoutPanel { ColumnCount = 3, RowCount = 2 };
            // The footer table has two rows. The acceptance hint spans all three columns on the
            // first row; the status label takes the stretching column of the second row, with the
            // accept and cancel buttons auto-sized beside it.
            MonitoringUiSizing.ConfigurePersistentFooter(action);
            action.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); action.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); action.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            action.RowStyles.Add(new RowStyle(SizeType.Absolute, 39)); action.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            action.Controls.Add(acceptanceHint, 0, 0); action.SetColumnSpan(acceptanceHint, 3); action.Controls.Add(status, 0, 1); action.Controls.Add(acceptButton, 1, 1); action.Controls.Add(cancel, 2, 1);
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(0), Margin = new Padding(0) };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The four content rows are the settings tabs at a fixed 260, the warning strip at 40,
            // the preview grid filling the remaining height, and the footer sized to its content.
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 260)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); content.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.Controls.Add(settingsTabs, 0, 0); content.Controls.Add(warning, 0, 1); content.Controls.Add(preview, 0, 2); content.Controls.Add(action, 0, 3);
            // Because AcceptButton is set, Enter triggers the accept button, but only while it is
            // enabled. Accept still rechecks the blockers on its own.
            Controls.Add(content); AcceptButton = acceptButton; CancelButton = cancel;
            // RunEventAsync turns any exception from the file chooser or loader into a status
            // message and a message box, so none escapes the async event handler.
            browse.Click += async (sender, args) => await RunEventAsync(ChooseFileAsync);
            // If no file has been detected yet, a null candidate is passed and SelectTime returns
            // without changing anything.
            useFileDate.Click += (sender, args) => SelectTime(timeDetection == null ? (DateTimeOffset?)null : timeDetection.FileMetadataCandidate, SelectedTimeSource.FileMetadata);
            useNameDate.Click += (sender, args) => SelectTime(timeDetection == null ? (DateTimeOffset?)null : timeDetection.FilenameCandidate, SelectedTimeSource.FileName);
            measuredDate.ValueChanged += (sender, args) => MeasuredTimeChanged();
            measuredTime.ValueChanged += (sender, args) => MeasuredTimeChanged();
            // This one handler is shared by every format and column control, because any change to
            // how the file is read requires a full reparse.
            EventHandler fullPreviewChanged = (sender, args) => ScheduleFullPreview();
            delimiter.SelectedIndexChanged += fullPreviewChanged;
            decimalCulture.SelectedIndexChanged += fullPreviewChanged;
            faceSeparator.SelectedIndexChanged += fullPreviewChanged;
            excelDate.SelectedIndexChanged += (sender, args) => ExcelPeriodChanged();
            allowReady.CheckedChanged += fullPreviewChanged;
            // The Excel confirmation boxes only take part in the acceptance checks, so toggling
            // them recomputes the blockers and nothing else.
            confirmExcelTime.CheckedChanged += (sender, args) => UpdateAcceptanceState();
            confirmExcelDifference.CheckedChanged += (sender, args) => UpdateAcceptanceState();
            reviewButton.Click += async (sender, args) => await RunEventAsync(ReviewMappingsAsync);
            averagesButton.Click += (sender, args) => ShowAverages();
            hasHeader.CheckedChanged += fullPreviewChanged;
            swapXY.CheckedChanged += fullPreviewChanged;
            windows1254.CheckedChanged += fullPreviewChanged;
            nameCol.ValueChanged += fullPreviewChanged;
            xCol.ValueChanged += fullPreviewChanged;
            yCol.ValueChanged += fullPreviewChanged;
            zCol.ValueChanged += fullPreviewChanged;
            descriptionCol.ValueChanged += fullPreviewChanged;
            // Tolerance changes and the exclusion reason only affect quality, so the existing
            // parse is kept. The reason is included because BuildDecisions embeds it in every
            // Ignore decision and throws when rows are excluded without one.
            horizontal.ValueChanged += (sender, args) => ScheduleQualityPreview();
            vertical.ValueChanged += (sender, args) => ScheduleQualityPreview();
            spatial.ValueChanged += (sender, args) => ScheduleQualityPreview();
            facePair.ValueChanged += (sender, args) => ScheduleQualityPreview();
            minimum.ValueChanged += (sender, args) => ScheduleQualityPreview();
            decisionReason.TextChanged += (sender, args) => ScheduleQualityPreview();
            // Conflict and chronology choices are checked against the existing chronology result,
            // so they do not rerun any assessment.
            conflict.SelectedIndexChanged += (sender, args) => UpdateAcceptanceState();
            timeReason.TextChanged += (sender, args) => UpdateAcceptanceState();
            chronologyDisposition.SelectedIndexChanged += (sender, args) => UpdateAcceptanceState();
            chronologyReason.TextChanged += (sender, args) => UpdateAcceptanceState();
            // Commits a checkbox edit as soon as the cell becomes dirty, so CellValueChanged fires
            // when the box is clicked rather than only when the cell loses focus.
            preview.CurrentCellDirtyStateChanged += (sender, args) => { if (preview.IsCurrentCellDirty) preview.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Only user edits of the Use column trigger a quality recalculation. Updates made
            // while binding, and header cells with a negative index, are ignored.
            preview.CellValueChanged += (sender, args) => { if (!binding && args.RowIndex >= 0 && args.ColumnIndex >= 0 && preview.Columns[args.ColumnIndex].Name == "Use") ScheduleQualityPreview(); };
            automaticPreviewTimer.Tick += async (sender, args) => await RunAutomaticPreviewAsync();
            acceptButton.Click += (sender, args) => { try { Accept(); } catch (Exception exception) { ShowDialogError(exception); } };
            // Closing is refused while an action runs, so background work does not finish against
            // a closed form.
            FormClosing += (sender, args) => { if (busy) { args.Cancel = true; status.Text = "Önizleme tamamlanınca pencereyi kapatabilirsiniz."; } };
            // The timer and tooltip are not in the Controls collection, so they are disposed here
            // explicitly.
            FormClosed += (sender, args) => { automaticPreviewTimer.Dispose(); acceptanceToolTip.Dispose(); };
            // Defaults are awaited before the initial file is loaded, because the timer only
            // starts once tolerances is set. The preview scheduled during LoadFileAsync is then
            // started by RunLocalAsync's finally block after busy clears.
            Shown += async (sender, args) => { MonitoringUiSizing.FitDataForm(this, Owner); await LoadDefaultsAsync(); if (!string.IsNullOrWhiteSpace(initialFilePath)) await LoadFileAsync(initialFilePath); };
        }
        /// <summary>
        /// Stays null until Accept passes every check.
        /// </summary>
        internal MeasurementSessionCommit Command { get; private set; }
        private async Task LoadDefaultsAsync()
        {
            // The profile is fetched off the UI thread. DecimalValue clamps each value into the
            // 0–10000 range of the boxes, so an out-of-range default does not throw when assigned.
            // Setting the values raises ValueChanged, but ScheduleQualityPreview does nothing
            // because nothing has been parsed yet.
            await RunLocalAsync(async () => { var profile=await Task.Run(()=>workspace.DefaultObservationTolerances(stationId)); tolerances=profile; horizontal.Value=DecimalValue(profile.HorizontalResidualMillimeters); vertical.Value=DecimalValue(profile.VerticalResidualMillimeters); spatial.Value=DecimalValue(profile.SpatialResidualMillimeters); facePair.Value=DecimalValue(profile.FacePairDifferenceMillimeters); minimum.Value=profile.MinimumObservationCount; }, "Varsayılan kalite toleransları yüklendi.");
        }
        private async Task ChooseFileAsync()
        {
            using (var dialog = new OpenFileDialog { Filter = "Ölçüm dosyaları|*.txt;*.tsv;*.csv;*.dat;*.xlsx|Tüm dosyalar|*.*" })
            {
                // If the file dialog is cancelled, the current file and preview stay as they are.
                if (dialog.ShowDialog(this) == DialogResult.OK) await LoadFileAsync(dialog.FileName);
            }
        }
        private async Task LoadFileAsync(string selectedFile)
        {
            // All derived state is cleared before the file is touched, so if the load fails no
            // preview, approval or chronology result from the previous file can be accepted.
            filePath.Text = selectedFile; reviewApproved = false; parsed = null; aggregation = null; rawBytes = null; timeDetection = null; metadata = null; excelSelection = null; chronologyAssessment = null;
            RenderTimeDetectionStatus(); UpdateAcceptanceState();
            await RunLocalAsync(async () =>
            {
                var info = new FileInfo(filePath.Text); if (!info.Exists) throw new FileNotFoundException("Ham veri dosyası bulunamadı.", info.FullName);
                // Only the .xlsx extension, compared case-insensitively, selects the workbook
                // path; every other extension is read as text.
                isExcel = info.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase);
                if (!isExcel)
                {
                    string extension = info.Extension.ToLowerInvariant();
                    // Changing the delimiter here raises its event and schedules a preview.
                    // Because busy is already true, the timer is not started until RunLocalAsync
                    // finishes.
                    if (extension == ".csv") delimiter.SelectedIndex = 1; else if (extension == ".tsv") delimiter.SelectedIndex = 0;
                    // Header detection only runs for .csv and .tsv. The first line is split on the
                    // delimiter, and the header box is checked when the second, third and fourth
                    // cells are X, Y and Z, trimmed and case-insensitive: "Name,X,Y,Z" checks it.
                    // This step never clears the box.
                    using (var firstLineReader = new StreamReader(info.FullName)) { string firstLine = firstLineReader.ReadLine() ?? ""; char split = extension == ".csv" ? ',' : extension == ".tsv" ? '\t' : '\0'; if (split != '\0') { var cells = firstLine.Split(split); if (cells.Length >= 4 && cells[1].Trim().Equals("X", StringComparison.OrdinalIgnoreCase) && cells[2].Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) && cells[3].Trim().Equals("Z", StringComparison.OrdinalIgnoreCase)) hasHeader.Checked = true; } }
                }
                // The limit is 16 MiB for workbooks and 8 MiB for text. The length check happens
                // before the preview reads the whole file into memory.
                long limit = isExcel ? 16L * 1024 * 1024 : 8L * 1024 * 1024;
                if (info.Length > limit) throw new IOException("Dosya boyutu sınırı aşıyor.");
                // The last-write time is marked as UTC and converted to the project zone, and that
                // converted value becomes the file-metadata date candidate.
                var fileTimestampUtc = new DateTimeOffset(DateTime.SpecifyKind(info.LastWriteTimeUtc, DateTimeKind.Utc));
                var projectFileTimestamp = TimeZoneInfo.ConvertTime(fileTimestampUtc, workspace.ProjectTimeZone);
                var nextMetadata = new ImportFileMetadata(info.Name, projectFileTimestamp);
                var detected = await Task.Run(() => MonitoringDateDetector.Detect(nextMetadata, workspace.ProjectTimeZone));
                // Fields are assigned only after detection has succeeded. The conflict time state
                // is reset because the base time has changed, and the detected time is shown
                // without being marked as a user edit.
                metadata = nextMetadata; conflictTimeState.Reset(); timeDetection = detected; BindMeasuredTime(detected.SelectedTime);
                fileCandidate.Text = "Dosya: " + detected.FileMetadataCandidate.ToString("dd.MM.yyyy HH:mm:ss");
                nameCandidate.Text = detected.FilenameCandidate.HasValue ? "Ad: " + detected.FilenameCandidate.Value.ToString("dd.MM.yyyy HH:mm:ss") : "Ad: tarih bulunamadı";
                RenderTimeDetectionStatus();
                // Excel periods are read off the UI thread, while text files get an empty period
                // list.
                IReadOnlyList<MonitoringExcelEpoch> periods = isExcel ? await Task.Run(() => MonitoringExcelImport.Load(info.FullName)) : Array.Empty<MonitoringExcelEpoch>();
                excelEpochs = periods;
                // The combo is refilled under binding, so selecting the first period does not
                // raise ExcelPeriodChanged here. The confirmation boxes are cleared so that
                // confirmations given for a previous file do not carry over.
                binding = true; try { excelDate.Items.Clear(); foreach (var period in excelEpochs) excelDate.Items.Add(period); excelDate.Enabled = isExcel; allowReady.Enabled = isExcel; confirmExcelTime.Enabled = isExcel; confirmExcelDifference.Enabled = isExcel; allowReady.Checked = false; confirmExcelTime.Checked=false; confirmExcelDifference.Checked=false; if (excelDate.Items.Count > 0) excelDate.SelectedIndex = 0; } finally { binding = false; }
                // A workbook without any period fails the load. Because binding suppressed the
                // selection event, the first period's date is applied explicitly here.
                if (isExcel) { if (excelDate.Items.Count == 0) throw new FormatException("DATAS sayfasında geçerli ölçüm dönemi bulunamadı."); ExcelPeriodChanged(); }
                ScheduleFullPreview();
            }, "Tarih adayları bulundu; ham veri otomatik incelenecek.");
        }
        /// <summary>
        /// Performs a full parse and then recomputes quality and chronology. It normally runs from
        /// the timer, but it can also be reached through RunAutomaticPreviewAsync.
        /// </summary>
        private async Task PreviewAsync()
        {
            if (string.IsNullOrWhiteSpace(filePath.Text)) throw new InvalidOperationException("Önce ham veri dosyasını seçin.");
            await RunLocalAsync(async () =>
            {
                // The time is built first, so an invalid local time during a daylight-saving gap
                // fails before the file is read.
                var selectedTime = BuildSelectedProjectTime();
                // excelSelection is cleared so that Excel notes and discrepancy counts from an
                // earlier run do not outlive a failed run.
                var options = BuildOptions(); var bytes = await Task.Run(() => File.ReadAllBytes(filePath.Text)); excelSelection = null;
                MeasurementImportPreview importPreview;
                if (isExcel)
                {
                    var epoch = excelDate.SelectedItem as MonitoringExcelEpoch; bool prepared = allowReady.Checked;
                    if (epoch == null) throw new InvalidOperationException("Excel ölçüm dönemini seçin.");
                    // The face-pair tolerance is passed in millimetres. The prepared flag lets
                    // ready-made averages stand in when a day has no raw face readings.
                    excelSelection = await Task.Run(() => MonitoringExcelImport.Select(epoch, prepared, (double)facePair.Value));
                    // If no usable face rows are selected for the day, the run stops and asks the
                    // user to allow prepared averages.
                    if (excelSelection.Preview.Rows.Count == 0) throw new InvalidOperationException("Bu günde geçerli yüz koordinatı yok. Gerekirse hazır ortalamaları onaylayın.");
                    importPreview = await Task.Run(() => workspace.BindImportTargets(stationId, excelSelection.Preview, selectedTime));
                }
                else
                {
                    // Text is decoded, optionally as Windows-1254, and then parsed by the
                    // workspace using the selected options, the file metadata and the selected
                    // time.
                    var text = await Task.Run(() => MonitoringTextImport.Decode(bytes, windows1254.Checked)); importPreview = await Task.Run(() => workspace.PreviewMeasurementSession(stationId, text, options, metadata, selectedTime));
                }
                // The parse produces new row objects, so any earlier mapping approval no longer
                // applies to them.
                reviewApproved = false;
                // The row limit is checked before any result is stored, so a file with more than
                // 50,000 rows leaves parsed null and acceptance blocked.
                if (importPreview.Rows.Count > 50000) throw new InvalidOperationException("Tek oturumda en fazla 50.000 ham satır önizlenebilir.");
                // rows is emptied before quality is computed, so Use choices keyed by line numbers
                // of the previous parse are not applied to the new file.
                rawBytes = bytes; parsed = importPreview; rows = new BindingList<PreviewRow>(); await CalculateQualityAsync();
            }, "Ham satırlar ayrıştırıldı ve kalite sonuçları hesaplandı.");
        }
        private async Task RecalculateAsync()
        {
            // Quality-only recalculation needs an existing parse.
            if (parsed == null) throw new InvalidOperationException("Önce dosya önizlemesini hesaplayın.");
            await RunLocalAsync(RecalculateQualityAsync, "Kalite sonuçları yeni tolerans ve kararlarla hesaplandı.");
        }
        /// <summary>
        /// Shared by the full preview and the quality-only recalculation, and always run inside
        /// RunLocalAsync. The status text it writes is kept, because RunLocalAsync only writes its
        /// success text when the status still shows the in-progress message.
        /// </summary>
        private async Task CalculateQualityAsync()
        {
            // BuildDecisions throws when rows are unchecked but the reason is blank, and the error
            // is reported through RunLocalAsync.
            var profile = BuildToleranceProfile(); var decisions = BuildDecisions();
            var result = await Task.Run(() => workspace.PreviewMeasurementQuality(parsed, profile, decisions));
            tolerances = profile; aggregation = result;
            var choices = rows.ToDictionary(row => row.SourceLineNumber, row => row.Use);
            var next = new BindingList<PreviewRow>(result.Rows.OrderBy(row => row.Observation.SourceLineNumber).Select(row => PreviewRow.From(row, choices)).ToList());
            rows = next;
            binding = true; try { preview.DataSource = rows; ConfigurePreviewColumns(); } finally { binding = false; }
            // The button stays disabled until the chronology step below calls
            // UpdateAcceptanceState.
            acceptButton.Enabled = false;
            status.ForeColor = result.HasBlockingIssues ? Color.DarkRed : Color.DarkGreen;
            status.Text = result.Rows.Count + " ham satır · " + result.Aggregates.Count + " hedef ortalaması · " + result.UsedCount + " kullanılan · " + result.WarningCount + " uyarı";
            // Blocking issues take priority in the warning strip, then Excel selection notes, then
            // the face detection message.
            if (result.HasBlockingIssues) warning.Text = "Engelleyici eşleme/kalite sorunu var; oturum kabul edilemez.";
            else if (excelSelection != null) warning.Text = excelSelection.Notes;
            else if (parsed.FaceDetection != null && !string.IsNullOrWhiteSpace(parsed.FaceDetection.Message)) warning.Text = parsed.FaceDetection.Message;
            // Chronology is checked last, because it needs the rawBytes stored just before by
            // PreviewAsync.
            await AssessChronologyAsync();
        }
        private async Task AssessChronologyAsync()
        {
            // Without file bytes there is nothing to compare, so the assessment is cleared and
            // acceptance stays blocked.
            if (rawBytes == null || rawBytes.Length == 0) { chronologyAssessment = null; UpdateAcceptanceState(); return; }
            // ToArray copies the bytes, so the background task works on its own array.
            var selectedTime = BuildSelectedProjectTime(); var bytes = rawBytes.ToArray();
            var result = await Task.Run(() => workspace.AssessSessionChronology(stationId, selectedTime, bytes));
            // The selected time is recorded together with its result, so that a later "change
            // time" can check the new time and recover the original one.
            conflictTimeState.Observe(selectedTime, result); chronologyAssessment = result; RenderChronologyAssessment(); UpdateAcceptanceState();
        }
        private void RenderChronologyAssessment()
        {
            if (chronologyAssessment == null) { chronologyStatus.ForeColor=SystemColors.ControlText; chronologyStatus.Text="Dosya seçildiğinde kronoloji kontrol edilir."; return; }
            var issues = chronologyAssessment.Issues;
            if (issues == SessionChronologyIssue.None) { chronologyStatus.ForeColor=Color.DarkGreen; chronologyStatus.Text="Kronoloji uygun — normal monitoring olarak kaydedilebilir."; return; }
            // Duplicate content is shown in red because no choice can unblock it; the other issues
            // are shown in amber because a disposition or conflict choice can resolve them.
            chronologyStatus.ForeColor = issues.HasFlag(SessionChronologyIssue.DuplicateContent) ? Color.DarkRed : Color.DarkGoldenrod;
            var labels=new List<string>();
            if (issues.HasFlag(SessionChronologyIssue.DuplicateContent)) labels.Add("Aynı ham veri daha önce kaydedilmiş; tekrar kabul edilemez.");
            if (issues.HasFlag(SessionChronologyIssue.SameTimestamp)) labels.Add("Aynı saatte başka oturum var; önce tarihi/saati kontrol edin. Yanlışsa önerilen seçenek: Saati düzelt.");
            if (issues.HasFlag(SessionChronologyIssue.BeforeActiveBaseline)) labels.Add("Ölçüm aktif sıfırdan önce; kayıt türünü seçin.");
            if (issues.HasFlag(SessionChronologyIssue.AtActiveBaseline)) labels.Add("Ölçüm aktif sıfırla aynı anda; kayıt türünü seçin.");
            // The active baseline time is shown converted to the project zone, in the same format
            // as the date candidates.
            if (chronologyAssessment.ActiveBaselineEffectiveTime.HasValue) { var project=TimeZoneInfo.ConvertTime(chronologyAssessment.ActiveBaselineEffectiveTime.Value, workspace.ProjectTimeZone); labels.Add("Aktif sıfır: " + project.ToString("dd.MM.yyyy HH:mm:ss")); }
            chronologyStatus.Text=string.Join(" ", labels);
        }
        private IReadOnlyList<ObservationDecisionDraft> BuildDecisions()
        {
            // With no rows there are no decisions, and the reason is not required.
            if (rows.Count == 0) return Array.Empty<ObservationDecisionDraft>();
            // Only rows the user unchecked become decisions, and all of them share one trimmed
            // reason.
            var ignored=rows.Where(row=>!row.Use).ToArray(); string reason=decisionReason.Text.Trim();
            if (ignored.Length > 0 && reason.Length == 0) throw new ArgumentException("Ignore edilen satırlar için gerekçe yazın.");
            var now = DateTimeOffset.UtcNow;
            // Every Ignore draft gets the current Windows user name and the same UTC timestamp.
            return ignored.Select(row => new ObservationDecisionDraft { SourceLineNumber=row.SourceLineNumber, Decision=ObservationDecisionKind.Ignore, Actor=Environment.UserName, DecidedUtc=now, Reason=reason }).ToArray();
        }
        private ObservationToleranceProfile BuildToleranceProfile()
        {
            if (tolerances == null) throw new InvalidOperationException("Kalite toleransları henüz yüklenmedi.");
            // Keeps the profile and project ids from the loaded defaults, but takes the station
            // from this dialog and the values from the boxes.
            return new ObservationToleranceProfile{ProfileId=tolerances.ProfileId,ProjectId=tolerances.ProjectId,StationId=stationId,HorizontalResidualMillimeters=(double)horizontal.Value,VerticalResidualMillimeters=(double)vertical.Value,SpatialResidualMillimeters=(double)spatial.Value,FacePairDifferenceMillimeters=(double)facePair.Value,MinimumObservationCount=(int)minimum.Value};
        }
        /// <summary>
        /// The range is 0–101. Zero is meaningful only for the description column, where it becomes
        /// -1 in BuildOptions.
        /// </summary>
        private static NumericUpDown ColumnNumber(int value) { return new NumericUpDown { Minimum=0, Maximum=101, Value=value, Width=50 }; }
        private TextImportOptions BuildOptions()
        {
            var options = TextImportOptions.Default;
            // The indices follow the delimiter item order: 0 is Tab, 1 is Comma, 2 is Semicolon,
            // and anything else is Whitespace.
            options.Delimiter = delimiter.SelectedIndex == 0 ? MonitoringDelimiter.Tab : delimiter.SelectedIndex==1 ? MonitoringDelimiter.Comma : delimiter.SelectedIndex==2 ? MonitoringDelimiter.Semicolon : MonitoringDelimiter.Whitespace;
            // Index 1 selects the tr-TR culture, which reads a comma as the decimal separator, so
            // "12,345" parses as 12.345.
            options.Culture = decimalCulture.SelectedIndex == 0 ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("tr-TR");
            // Converts the 1-based user numbers to 0-based indices: X column 2 becomes 1, and
            // description 0 becomes -1.
            options.HasHeader=hasHeader.Checked; options.SwapXY=swapXY.Checked; options.NameColumn=(int)nameCol.Value-1; options.XColumn=(int)xCol.Value-1; options.YColumn=(int)yCol.Value-1; options.ZColumn=(int)zCol.Value-1; options.DescriptionColumn=(int)descriptionCol.Value-1;
            // Index 0 is automatic detection and index 4 disables face detection. Indices 1–3
            // select a manual separator of dot, underscore or hyphen.
            if(faceSeparator.SelectedIndex==0)options.FaceMode=FaceDetectionMode.Automatic; else if(faceSeparator.SelectedIndex==4)options.FaceMode=FaceDetectionMode.None; else { options.FaceMode=FaceDetectionMode.Manual; options.ManualFaceSeparator=faceSeparator.SelectedIndex==1 ? FaceSeparator.Dot : faceSeparator.SelectedIndex==2 ? FaceSeparator.Underscore : FaceSeparator.Hyphen; }
            return options;
        }
        private void Accept()
        {
            // The blockers are rechecked here because the state can change between enabling the
            // button and clicking it.
            if (!CanAccept()) throw new InvalidOperationException("Kalite, çakışma ve kronoloji uyarılarını çözmeden oturum kabul edilemez.");
            var selectedTime=BuildSelectedProjectTime(); var resolution=SelectedConflictResolution(); var disposition=SelectedChronologyDisposition();
            string changedReason=timeReason.Text.Trim(); string chronoReason=chronologyReason.Text.Trim();
            // With "change time", the commit's MeasuredTime is the original time remembered by
            // conflictTimeState, and the picker value becomes ChangedMeasuredTime. If 10:00
            // clashed and the user set 10:05, MeasuredTime is 10:00 and ChangedMeasuredTime is
            // 10:05.
            DateTimeOffset committedTime=resolution==SessionConflictResolution.ChangeTime?conflictTimeState.RequireOriginal(selectedTime):selectedTime;
            // A reason is required whenever the time came from the user or any conflict resolution
            // was chosen. The same text is stored as both the time-correction reason and the
            // conflict reason.
            if((timeDetection!=null && timeDetection.SelectedSource==SelectedTimeSource.User) || resolution!=SessionConflictResolution.None) if(changedReason.Length==0) throw new ArgumentException("Zaman veya çakışma değişikliği için gerekçe yazın.");
            Command = new MeasurementSessionCommit
            {
                StationId = stationId,
                MeasuredTime = resolution==SessionConflictResolution.ChangeTime ? committedTime : selectedTime,
                ChangedMeasuredTime = resolution==SessionConflictResolution.ChangeTime ? selectedTime : (DateTimeOffset?)null,
                FileTimeCandidate = timeDetection==null ? (DateTimeOffset?)null : timeDetection.FileMetadataCandidate,
                FileNameCandidate = timeDetection==null ? (DateTimeOffset?)null : timeDetection.FilenameCandidate,
                SelectedTimeSource = timeDetection==null ? SelectedTimeSource.User : timeDetection.SelectedSource,
                TimeCorrectionReason = changedReason,
                SourceKind = isExcel ? "ExcelDATAS" : "ManualFile",
                RawBytes = rawBytes,
                OriginalFileName = metadata == null ? Path.GetFileName(filePath.Text) : metadata.FileName,
                Aggregation = aggregation,
                Actor = Environment.UserName, ConflictResolution=resolution, ConflictResolutionReason=changedReason, ChronologyDisposition=disposition, ChronologyReason=chronoReason
            };
            // Setting DialogResult before Close makes ShowDialog return OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }
        private void SelectTime(DateTimeOffset? candidate, SelectedTimeSource source)
        {
            // A missing candidate, such as a filename without a date, leaves the current selection
            // unchanged.
            if (!candidate.HasValue || timeDetection == null) return;
            // The original time remembered for a conflict no longer applies once a different base
            // time is chosen.
            conflictTimeState.Reset();
            if (source == SelectedTimeSource.FileMetadata) MonitoringDateDetector.SelectFileMetadata(timeDetection);
            else if (source == SelectedTimeSource.FileName) MonitoringDateDetector.SelectFilename(timeDetection);
            else throw new ArgumentOutOfRangeException("source");
            BindMeasuredTime(timeDetection.SelectedTime);
            // The selected time feeds the parse and the chronology check, so a full preview is
            // scheduled.
            RenderTimeDetectionStatus(); ScheduleFullPreview();
        }
        private void MeasuredTimeChanged()
        {
            // The zone label is refreshed even for programmatic changes, because the offset
            // depends on the date and time shown.
            UpdateProjectTimeZoneLabel();
            if (binding) return;
            // Editing the time by hand clears the Excel time confirmation, marks the source as
            // user-chosen, which requires a reason, and marks the source as confirmed.
            if (isExcel) confirmExcelTime.Checked = false;
            if (timeDetection != null)
            {
                timeDetection.SelectedSource = SelectedTimeSource.User;
                timeDetection.SourceSelectionConfirmed = true;
                RenderTimeDetectionStatus();
            }
            ScheduleFullPreview();
        }
        private void ExcelPeriodChanged()
        {
            if (binding || !isExcel) return;
            var epoch = excelDate.SelectedItem as MonitoringExcelEpoch; if (epoch == null) return;
            // The period's date is read as a project-local wall-clock time, and the zone offset
            // valid at that moment becomes the DateTimeOffset's offset.
            var localDate = DateTime.SpecifyKind(epoch.Date, DateTimeKind.Unspecified);
            BindMeasuredTime(new DateTimeOffset(localDate, workspace.ProjectTimeZone.GetUtcOffset(localDate)));
            // An Excel period counts as a user-chosen time, so the reason box is prefilled below
            // to satisfy the reason requirement.
            if (timeDetection != null) { timeDetection.SelectedSource=SelectedTimeSource.User; timeDetection.SourceSelectionConfirmed=true; }
            timeReason.Text="Excel DATAS: " + epoch.Date.ToString("dd.MM.yyyy") + " (ölçüm saati kullanıcı kontrolünde)";
            // Confirmations and mapping approval are cleared, because a different period produces
            // different rows.
            confirmExcelTime.Checked=false; confirmExcelDifference.Checked=false; reviewApproved = false; ScheduleFullPreview();
        }
        private async Task ReviewMappingsAsync()
        {
            // Does nothing before a parse exists or while another action runs.
            if (parsed == null || busy) return;
            // The catalog starts from the targets that are active for this station at the selected
            // time.
            var catalog = workspace.ActiveImportTargets(stationId, BuildSelectedProjectTime()).OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Name proposals come from each row's base name, its original name, and its original
            // name without a trailing ".1" or ".2". For example, "P5.1" proposes "P5.1" and "P5",
            // while "P5.3" proposes only itself.
            var proposedNames = parsed.Rows.SelectMany(row => new[] { row.BaseName, row.OriginalName, row.OriginalName != null && row.OriginalName.Length > 2 && row.OriginalName[row.OriginalName.Length - 2]=='.' && (row.OriginalName.EndsWith(".1",StringComparison.Ordinal)||row.OriginalName.EndsWith(".2",StringComparison.Ordinal)) ? row.OriginalName.Substring(0, row.OriginalName.Length-2) : null }).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase);
            var knownNames = new HashSet<string>(catalog.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var name in proposedNames)
                if (knownNames.Add(name)) catalog.Add(new NamedItem { Id = MonitoringProvisionalTarget.ForKey(MonitoringTextImport.Key(name)), Name = name });
            catalog = catalog.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // With no known or proposed target, the dialog is not shown.
            if (catalog.Count == 0) return;
            using (var dialog = new Form { Text = "Monitoring — Hedef / yüz eşleştirme kontrolü", Width = 1150, Height = 680, MinimumSize = new Size(800, 480), StartPosition = FormStartPosition.CenterParent, Font = Font })
            {
                var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None };
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Original", HeaderText = "Dosyadaki ad", Width = 165, ReadOnly = true });
                var targets = new DataGridViewComboBoxColumn { Name = "Target", HeaderText = "Fiziksel hedef", Width = 170, FlatStyle = FlatStyle.Flat };
                targets.Items.Add("— Eşleşmedi —");
                foreach (var target in catalog) targets.Items.Add(target.Name);
                grid.Columns.Add(targets);
                var faces = new DataGridViewComboBoxColumn { Name = "Face", HeaderText = "Durum", Width = 75 };
                faces.Items.AddRange(new object[] { "0", "1", "2" });
                grid.Columns.Add(faces);
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Repeat", HeaderText = "Tekrar", Width = 70, ReadOnly = true });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "X", HeaderText = "X (m)", Width = 115, ReadOnly = true });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Y", HeaderText = "Y (m)", Width = 115, ReadOnly = true });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Z", HeaderText = "Z (m)", Width = 115, ReadOnly = true });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Source", HeaderText = "Kaynak / set", Width = 285, ReadOnly = true });
                var byId = catalog.ToDictionary(t => t.Id, t => t.Name, StringComparer.OrdinalIgnoreCase);
                foreach (var item in parsed.Rows.OrderBy(r => r.SourceLineNumber))
                {
                    // Rows whose series id is missing or not in the catalog start on the unmatched
                    // entry.
                    string targetName; if (item.SeriesId == null || !byId.TryGetValue(item.SeriesId, out targetName)) targetName = "— Eşleşmedi —";
                    int index=grid.Rows.Add(item.OriginalName, targetName, item.Face.ToString(CultureInfo.InvariantCulture), item.RepeatIndex, item.Position.X.ToString("F4"), item.Position.Y.ToString("F4"), item.Position.Z.ToString("F4"), item.Description);
                    // Rows with a prepared-average mismatch are coloured red, low-confidence or
                    // unmatched rows yellow, and rows bound to a provisional target green.
                    grid.Rows[index].Tag = item; if (item.Description != null && item.Description.Contains("HAZIR ORTALAMA FARKI")) grid.Rows[index].DefaultCellStyle.BackColor = Color.FromArgb(255, 224, 224); else if (item.FaceConfidence == DetectionConfidence.Low || item.SeriesId == null) grid.Rows[index].DefaultCellStyle.BackColor = Color.FromArgb(255, 247, 221); else if (MonitoringProvisionalTarget.Matches(item.SeriesId, item.Key)) grid.Rows[index].DefaultCellStyle.BackColor = Color.FromArgb(230, 247, 233);
                }
                var note = new Label { Dock = DockStyle.Top, Height = 55, Padding = new Padding(10, 8, 10, 0), Text = "Mevcut hedefi veya dosyadan önerilen YENİ hedefi seçin. Yeni hedefler yalnız oturum onaylanınca oluşturulur. M2.1 ve M2.2 ayrı tutulur; nokta isimlerini kontrol edin. Durum: 0=tek XYZ, 1=birinci yüz, 2=ikinci yüz. Çoklu setleri kontrol edin." };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft };
                var save = new Button { Text = "Eşleştirmeleri onayla", AutoSize = true, Height = 30 };
                var cancel = new Button { Text = "Vazgeç", AutoSize = true, Height = 30 };
                cancel.Click += (sender, args) => dialog.DialogResult = DialogResult.Cancel;
                save.Click += (sender, args) => {
                    try {
                        grid.EndEdit();
                        // Only names that occur once in the catalog can be resolved; a name shared
                        // by two targets is missing from this map and is rejected like an
                        // unmatched row.
                        var byName = catalog.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single(), StringComparer.OrdinalIgnoreCase);
                        var changes = new List<Tuple<MeasurementImportRow, NamedItem, int>>();
                        // Every row is validated before any is changed, so one invalid row leaves
                        // the parse untouched and the dialog stays open after the warning.
                        foreach (DataGridViewRow row in grid.Rows) {
                            string targetName = Convert.ToString(row.Cells["Target"].Value); NamedItem selected;
                            if (!byName.TryGetValue(targetName ?? "", out selected)) throw new InvalidOperationException("Eşleşmeyen hedef: " + row.Cells["Original"].Value?.ToString());
                            int face; if (!int.TryParse(Convert.ToString(row.Cells["Face"].Value), out face) || face < 0 || face > 2) throw new InvalidOperationException("Durum 0, 1 veya 2 olmalı.");
                            changes.Add(Tuple.Create((MeasurementImportRow)row.Tag, selected, face));
                        }
                        // Applying a mapping rewrites the name, key, series and face of the row,
                        // and marks its face confidence as High.
                        foreach (var change in changes) { change.Item1.BaseName = change.Item2.Name; change.Item1.Key = MonitoringTextImport.Key(change.Item2.Name); change.Item1.SeriesId = change.Item2.Id; change.Item1.Face = change.Item3; change.Item1.FaceConfidence = DetectionConfidence.High; }
                        // Repeat indices are renumbered per series and face in source-line order.
                        // Three face-1 rows of one series become 1, 2 and 3, and its face-2 rows
                        // start again at 1.
                        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); foreach (var row in parsed.Rows.OrderBy(r => r.SourceLineNumber)) { string key=row.SeriesId + "|" + row.Face; int next; counts.TryGetValue(key, out next); counts[key]=++next; row.RepeatIndex=next; }
                        dialog.DialogResult = DialogResult.OK;
                    } catch (Exception exception) { MessageBox.Show(dialog, exception.Message, "Eşleştirme kontrolü", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                buttons.Controls.Add(save); buttons.Controls.Add(cancel); dialog.Controls.Add(grid); dialog.Controls.Add(note); dialog.Controls.Add(buttons);
                // Approval is set before recalculating, because quality results depend on the
                // edited rows and the recalculation does not clear the approval.
                if (dialog.ShowDialog(this) == DialogResult.OK) { reviewApproved = true; await RunEventAsync(RecalculateAsync); }
            }
        }
        private void ShowAverages()
        {
            // Averages exist only after a quality run.
            if (aggregation == null) return;
            using (var dialog = new Form { Text = "Monitoring — Hedef oturum ortalamaları", Width = 1100, Height = 560, StartPosition = FormStartPosition.CenterParent, Font = Font })
            {
                var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                string[] columns = { "Hedef/seri", "1. durum", "2. durum", "Diğer", "Ortalama X (m)", "Ortalama Y (m)", "Ortalama Z (m)", "Yüzler farkı (mm)", "Kalite" }; foreach (string c in columns) grid.Columns.Add(c, c);
                // Only used rows that have a series are grouped, and a series without an aggregate
                // entry is skipped. The "other" count is everything that is neither face 1 nor
                // face 2, such as face 0.
                var groups=aggregation.Rows.Where(r=>r.IsUsed && r.Observation.SeriesId!=null).GroupBy(r=>r.Observation.SeriesId); foreach(var group in groups) { SessionAggregateDraft average; if(!aggregation.Aggregates.TryGetValue(group.Key,out average))continue; int first=group.Count(r=>r.Observation.Face==1); int second=group.Count(r=>r.Observation.Face==2); grid.Rows.Add(group.First().Observation.BaseName,first,second,group.Count()-first-second,average.Position.X.ToString("F4"),average.Position.Y.ToString("F4"),average.Position.Z.ToString("F4"),average.FacePairDifferenceMillimeters.HasValue ? average.FacePairDifferenceMillimeters.Value.ToString("F1") : "—",average.Quality); }
                var note = new Label { Dock = DockStyle.Top, Height = 45, Padding = new Padding(10, 7, 5, 0), Text = "Ortalama, oturumda kullanılan ham okumaların XYZ ortalamasıdır. Eşit sayıda birinci/ikinci yüz kullanıldığında setler eşit ağırlıklıdır. Farklı günler ayrı tutulur." };
                dialog.Controls.Add(grid); dialog.Controls.Add(note); dialog.ShowDialog(this);
            }
        }
        private void RenderTimeDetectionStatus()
        {
            // Shown grey before any file, amber while the detector still requires the user to pick
            // a source, and green once a source is settled.
            if (timeDetection == null) { timeWarning.Text="Dosya seçildiğinde tarih adayları karşılaştırılır."; timeWarning.BackColor=Color.FromArgb(242,242,242); return; }
            if (MonitoringDateDetector.RequiresSourceConfirmation(timeDetection)) { timeWarning.Text=timeDetection.Warning; timeWarning.BackColor=Color.FromArgb(255,235,156); return; }
            string source = timeDetection.SelectedSource==SelectedTimeSource.FileMetadata ? "dosya tarihi" : timeDetection.SelectedSource==SelectedTimeSource.FileName ? "dosya adı tarihi" : "kullanıcı tarihi"; timeWarning.Text="Tarih kaynağı seçildi: " + source + "."; timeWarning.BackColor=Color.FromArgb(226,239,218);
        }
        /// <summary>
        /// Sets both pickers under binding, so neither ValueChanged handler reschedules a preview
        /// or marks the time as user-chosen.
        /// </summary>
        private void BindMeasuredTime(DateTimeOffset value)
        {
            var local = TimeZoneInfo.ConvertTime(value, workspace.ProjectTimeZone);
            binding = true;
            // The time picker only displays the time, so today's date is used as a carrier for the
            // time of day.
            try { measuredDate.Value = local.Date; measuredTime.Value = DateTime.Today.Add(local.TimeOfDay); UpdateProjectTimeZoneLabel(); }
            finally { binding = false; }
        }
        private DateTimeOffset BuildSelectedProjectTime()
        {
            // Builds the wall-clock time from both pickers, without any offset, for the zone
            // checks below.
            var localDateTime = DateTime.SpecifyKind(measuredDate.Value.Date.Add(measuredTime.Value.TimeOfDay), DateTimeKind.Unspecified);
            var projectZone = workspace.ProjectTimeZone;
            // A time that falls in a daylight-saving gap does not exist in the project zone and is
            // rejected.
            if (projectZone.IsInvalidTime(localDateTime))
                throw new ArgumentException("Seçilen tarih ve saat proje saat diliminde bulunmuyor. Yaz saati geçişini kontrol edin.");
            // For a repeated hour, the larger offset selects the first occurrence. If 02:30 exists
            // at +02 and then at +01, +02 gives 00:30 UTC.
            var offset = projectZone.IsAmbiguousTime(localDateTime)
                ? projectZone.GetAmbiguousTimeOffsets(localDateTime).Max()
                : projectZone.GetUtcOffset(localDateTime);
            var selectedTime = new DateTimeOffset(localDateTime, offset);
            // Writes the time back into the detection as a side effect, so every caller, including
            // the acceptance check, keeps it current.
            if (timeDetection != null) timeDetection.SelectedTime=selectedTime;
            return selectedTime;
        }
        private void UpdateProjectTimeZoneLabel()
        {
            // Uses the same gap and repeated-hour rules as BuildSelectedProjectTime, but shows a
            // text instead of throwing, so the label can be refreshed on every edit.
            var localDateTime = DateTime.SpecifyKind(measuredDate.Value.Date.Add(measuredTime.Value.TimeOfDay), DateTimeKind.Unspecified);
            var projectZone = workspace.ProjectTimeZone;
            string offsetText = projectZone.IsInvalidTime(localDateTime)
                ? "geçersiz yerel saat"
                : FormatUtcOffset(projectZone.IsAmbiguousTime(localDateTime)
                    ? projectZone.GetAmbiguousTimeOffsets(localDateTime).Max()
                    : projectZone.GetUtcOffset(localDateTime));
            projectTimeZone.Text = "Proje saat dilimi: " + projectZone.Id + " (" + offsetText + ")";
        }
        private static string FormatUtcOffset(TimeSpan offset)
        {
            // Duration gives the absolute value, so the sign is formatted separately. -03:30
            // becomes "UTC-03:30" and +03:00 becomes "UTC+03:00".
            string sign = offset < TimeSpan.Zero ? "-" : "+";
            var absolute = offset.Duration();
            return "UTC" + sign + absolute.Hours.ToString("00", CultureInfo.InvariantCulture) + ":" + absolute.Minutes.ToString("00", CultureInfo.InvariantCulture);
        }
        private void ConfigurePreviewColumns()
        {
            if (preview.Columns.Count == 0) return;
            // Sorting is disabled and every column except Use is read-only, so the only edit a
            // user can make is the row-use choice.
            foreach (DataGridViewColumn c in preview.Columns) { c.SortMode=DataGridViewColumnSortMode.NotSortable; c.ReadOnly=c.Name!="Use"; c.Width = c.Name=="Issues" ? 210 : 90; }
            SetWidth("Use",52); SetWidth("SourceLineNumber",55); SetWidth("OriginalName",110); SetWidth("BaseName",110); SetWidth("SeriesId",120); SetWidth("Issues",230);
            SetHeader("Use","Kullan"); SetHeader("SourceLineNumber","Satır"); SetHeader("OriginalName","Özgün ad"); SetHeader("BaseName","Temel ad"); SetHeader("Face","Durum"); SetHeader("Repeat","Tekrar"); SetHeader("SeriesId","Hedef serisi"); SetHeader("X","X (m)"); SetHeader("Y","Y (m)"); SetHeader("Z","Z (m)"); SetHeader("ResidualX","rX (mm)"); SetHeader("ResidualY","rY (mm)"); SetHeader("ResidualZ","rZ (mm)"); SetHeader("Quality","Kalite"); SetHeader("Issues","Uyarılar"); SetHeader("Note","Açıklama");
            SetFormat("X", MonitoringDisplayPrecision.CoordinateFormat); SetFormat("Y", MonitoringDisplayPrecision.CoordinateFormat); SetFormat("Z", MonitoringDisplayPrecision.CoordinateFormat); SetFormat("ResidualX","0.000"); SetFormat("ResidualY","0.000"); SetFormat("ResidualZ","0.000");
        }
        /// <summary>
        /// These helpers silently skip a column name that is not present.
        /// </summary>
        private void SetWidth(string name,int width){ if(preview.Columns.Contains(name))preview.Columns[name].Width=width; }
        private void SetHeader(string name,string header){ if(preview.Columns.Contains(name))preview.Columns[name].HeaderText=header; }
        private void SetFormat(string name,string format){ if(!preview.Columns.Contains(name))return; preview.Columns[name].DefaultCellStyle.Format=format; preview.Columns[name].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight; }
        private void InvalidatePreview()
        {
            // Clears every result derived from the file, so a stale parse, aggregation or
            // chronology can never satisfy the blockers after a format change.
            if (binding) return; parsed=null; aggregation=null; chronologyAssessment=null; rawBytes=null; rows=new BindingList<PreviewRow>(); preview.DataSource=rows; acceptButton.Enabled=false;
            UpdateAcceptanceState(); chronologyStatus.ForeColor=SystemColors.ControlText; chronologyStatus.Text="Dosya seçildiğinde kronoloji kontrol edilir.";
        }
        private void InvalidateQuality()
        {
            // Keeps the parse but drops the quality result, so the acceptance checks wait for the
            // recalculation.
            if (binding || parsed == null) return; aggregation = null; acceptButton.Enabled = false; UpdateAcceptanceState();
        }
        private void ScheduleFullPreview()
        {
            // A full preview also covers quality, so any pending quality-only run is dropped.
            if (binding) return; InvalidatePreview(); fullPreviewPending=true; qualityPreviewPending=false;
            status.ForeColor=SystemColors.ControlText; status.Text="Dosya ve format değişikliği otomatik incelenecek…";
            RestartAutomaticPreview();
        }
        private void ScheduleQualityPreview()
        {
            // Before any parse exists there is no quality to recompute, so tolerance edits only
            // change the box values.
            if (binding || parsed == null) return; InvalidateQuality(); qualityPreviewPending=true;
            status.ForeColor=SystemColors.ControlText; status.Text="Kalite ayarları otomatik güncellenecek…";
            RestartAutomaticPreview();
        }
        private void RestartAutomaticPreview()
        {
            automaticPreviewTimer.Stop();
            // The timer runs only while the form is alive, idle, has tolerances and a file path,
            // and has pending work. RunLocalAsync's finally block calls this again to pick up
            // edits made during a run.
            if (!IsDisposed && !busy && tolerances!=null && !string.IsNullOrWhiteSpace(filePath.Text) && (fullPreviewPending || qualityPreviewPending)) automaticPreviewTimer.Start();
        }
        private SessionConflictResolution SelectedConflictResolution()
        {
            // The mapping must follow the item order in the constructor. Index 2 maps to
            // Revision.
            return conflict.SelectedIndex==1 ? SessionConflictResolution.Separate : conflict.SelectedIndex==2 ? SessionConflictResolution.Revision : conflict.SelectedIndex==3 ? SessionConflictResolution.ChangeTime : SessionConflictResolution.None;
        }
        private SessionChronologyDisposition SelectedChronologyDisposition()
        {
            // The indices follow the disposition item order: 1 is a baseline candidate, 2 is
            // historical, and anything else is normal monitoring.
            return chronologyDisposition.SelectedIndex==1 ? SessionChronologyDisposition.BaselineCandidate : chronologyDisposition.SelectedIndex==2 ? SessionChronologyDisposition.Historical : SessionChronologyDisposition.NormalMonitoring;
        }
        private bool HasUnpairedFaces()
        {
            // Without a quality result there is nothing to count, so this reports no unpaired
            // faces.
            if (aggregation == null) return false;
            // For each series, the used face-1 and face-2 counts must be equal. Two face-1 rows
            // with one face-2 row is unpaired, and face-0 rows and rows without a series are not
            // counted.
            return aggregation.Rows.Where(r => r.IsUsed && !string.IsNullOrWhiteSpace(r.Observation.SeriesId)).GroupBy(r => r.Observation.SeriesId).Any(g => g.Count(r => r.Observation.Face == 1) != g.Count(r => r.Observation.Face == 2));
        }
        private List<string> AcceptanceBlockers()
        {
            var blockers = new List<string>();
            // Pending or running previews block acceptance, because the results shown may be about
            // to change.
            if (busy || fullPreviewPending || qualityPreviewPending) blockers.Add("Dosya/kalite önizlemesinin tamamlanmasını bekleyin");
            if (parsed == null || aggregation == null) blockers.Add("Dosya ve format > geçerli ölçüm dosyasını yükleyin");
            else {
                // Mapping approval, face pairing and blocking quality issues are checked only once
                // both a parse and quality results exist.
                if (!reviewApproved) blockers.Add("Kalite kontrolü > Hedef / yüz eşleştirmesini onayla");
                if (HasUnpairedFaces()) blockers.Add("Kalite kontrolü > eksik 1./2. durum eşlerini düzeltin");
                if (aggregation.HasBlockingIssues) blockers.Add("Kalite kontrolü > engelleyici okuma uyarılarını çözün");
            }
            if (isExcel && !confirmExcelTime.Checked) blockers.Add("Excel ölçüm tarih/saatini kontrol ettim kutusunu işaretleyin");
            if (excelSelection != null && excelSelection.DiscrepancyCount > 0 && !confirmExcelDifference.Checked) blockers.Add("Excel hazır ortalama uyuşmazlıklarını onaylayın");
            // The detector decides whether the date source still needs confirmation; a null
            // detection is passed straight to it.
            if (MonitoringDateDetector.RequiresSourceConfirmation(timeDetection)) blockers.Add("Ölçüm bilgisi > Dosya adı tarihini veya dosya tarihini seçin");
            if (chronologyAssessment == null) blockers.Add("Ölçüm bilgisi > tarih/kronoloji kontrolünün tamamlanmasını sağlayın");
            else {
                var issues = chronologyAssessment.Issues;
                // Duplicate content blocks acceptance no matter which conflict or disposition is
                // chosen.
                if (issues.HasFlag(SessionChronologyIssue.DuplicateContent)) blockers.Add("Bu ham dosya zaten kaydedilmiş, ikinci kez kabul edilemez");
                if (issues.HasFlag(SessionChronologyIssue.SameTimestamp) && SelectedConflictResolution()==SessionConflictResolution.None) blockers.Add("Ölçüm bilgisi > aynı tarih/saat çakışmasını çözün");
                var resolution=SelectedConflictResolution(); if(resolution!=SessionConflictResolution.None && timeReason.Text.Trim().Length==0) blockers.Add("Ölçüm bilgisi > tarih/çakışma gerekçesini girin");
                // BuildSelectedProjectTime throws ArgumentException for a time inside a gap, and
                // that exception is turned into a blocker here instead of propagating.
                if(resolution==SessionConflictResolution.ChangeTime) { try { if(!conflictTimeState.CanChangeTo(BuildSelectedProjectTime())) blockers.Add("Ölçüm bilgisi > geçerli bir düzeltilmiş saat seçin"); } catch(ArgumentException) { blockers.Add("Ölçüm bilgisi > geçerli bir tarih/saat seçin"); } }
                // A measurement before or at the active baseline cannot be saved as normal
                // monitoring, and any other disposition needs its own reason below.
                var disposition=SelectedChronologyDisposition(); if((issues.HasFlag(SessionChronologyIssue.BeforeActiveBaseline) || issues.HasFlag(SessionChronologyIssue.AtActiveBaseline)) && disposition==SessionChronologyDisposition.NormalMonitoring) blockers.Add("Ölçüm bilgisi > sıfırdan önceki ölçümün kayıt türünü seçin");
                if(disposition!=SessionChronologyDisposition.NormalMonitoring && chronologyReason.Text.Trim().Length==0) blockers.Add("Ölçüm bilgisi > sıfır adayı/tarihsel kayıt gerekçesini yazın");
            }
            // Applies even when no chronology result exists yet, so a manual time always needs a
            // reason.
            if (timeDetection != null && timeDetection.SelectedSource==SelectedTimeSource.User && timeReason.Text.Trim().Length==0) blockers.Add("Ölçüm bilgisi > elle seçilen tarih/saat gerekçesini yazın");
            return blockers;
        }
        private bool CanAccept() { return AcceptanceBlockers().Count == 0; }
        private void UpdateAcceptanceState()
        {
            if (IsDisposed || Disposing) return;
            var blockers = AcceptanceBlockers();
            // The button is enabled exactly when the blocker list is empty.
            acceptButton.Enabled = blockers.Count == 0;
            bool ready = blockers.Count == 0;
            acceptanceHint.ForeColor = ready ? Color.DarkGreen : Color.DarkRed;
            acceptanceHint.BackColor = ready ? Color.FromArgb(226, 239, 218) : Color.FromArgb(255, 248, 220);
            // The hint shows at most three blockers. With five, it lists the first three and asks
            // the user to hover, where the tooltip lists all five.
            acceptanceHint.Text = ready
                ? "Kontroller tamamlandı. Oturumu kabul edebilirsiniz."
                : "Kabul için eksikler (" + blockers.Count + "): " + string.Join("  |  ", blockers.Take(3)) + (blockers.Count > 3 ? "  |  Diğerleri için üzerine gelin." : "");
            string toolTip = ready ? acceptanceHint.Text : "Oturum kabulü için gerekli işlemler:\r\n- " + string.Join("\r\n- ", blockers);
            acceptanceToolTip.SetToolTip(acceptanceHint, toolTip);
            acceptanceToolTip.SetToolTip(acceptButton, toolTip);
        }
        private async Task RunAutomaticPreviewAsync()
        {
            // Stopping the timer makes each tick a single run. If an action is still running, the
            // timer is restarted so the pending work is tried again later.
            automaticPreviewTimer.Stop();
            if (busy) { RestartAutomaticPreview(); return; }
            // The flags are cleared before the run, so edits made during the run set them again
            // and are picked up when RunLocalAsync restarts the timer.
            if (fullPreviewPending) { fullPreviewPending=false; qualityPreviewPending=false; await PreviewAsync(); }
            else if (qualityPreviewPending) { qualityPreviewPending=false; await RecalculateAsync(); }
        }
        private async Task RunEventAsync(Func<Task> action)
        {
            // Used by button handlers, so an exception surfaces as a status message and a message
            // box instead of escaping the async event handler.
            try { await action(); } catch (Exception exception) { ShowDialogError(exception); }
        }
        private void ShowDialogError(Exception exception)
        {
            // After the form is disposed, errors are dropped silently, because neither the labels
            // nor the message box owner can be used.
            if (IsDisposed) return;
            status.ForeColor = Color.DarkRed; status.Text = exception.Message;
            MessageBox.Show(this, exception.Message, "Ölçüm import kontrolü", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        private async Task RunLocalAsync(Func<Task> action, string success)
        {
            // A second call while busy returns at once without running its action, so a caller
            // cannot rely on the action having run.
            if (busy) return;
            busy = true; browse.Enabled = false; acceptButton.Enabled=false; UseWaitCursor=true; status.ForeColor=SystemColors.ControlText; status.Text="İşlem sürüyor…";
            // The success text replaces the status only if it still shows the in-progress message.
            // The counts written by CalculateQualityAsync therefore remain visible instead of the
            // generic success text.
            try { await action(); if (!IsDisposed && status.Text == "İşlem sürüyor…") { status.ForeColor = Color.DarkGreen; status.Text = success; } }
            catch (Exception exception) { if(!IsDisposed){ status.ForeColor=Color.DarkRed; status.Text=exception.Message; warning.Text="İçe aktarma önizlemesi oluşturulamadı: " + exception.Message; warning.BackColor=Color.FromArgb(255,199,206); } }
            finally { if(!IsDisposed){ busy=false; UseWaitCursor=false; browse.Enabled=true; UpdateAcceptanceState(); RestartAutomaticPreview(); } }
        }
        private static ComboBox ChoiceBox(int width) { return new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Width=width }; }
        /// <summary>
        /// The range is 0–10000 millimetres in steps of 0.25, shown with two decimal places.
        /// </summary>
        private static NumericUpDown ToleranceBox(decimal value) { return new NumericUpDown { DecimalPlaces=2, Increment=0.25M, Minimum=0, Maximum=10000, Value=value, Width=70 }; }
        /// <summary>
        /// Clamps into the tolerance box range before conversion to decimal, so 12000 becomes 10000
        /// and -1 becomes 0.
        /// </summary>
        private static decimal DecimalValue(double value) { return Math.Min(10000M, Math.Max(0M, Convert.ToDecimal(value))); }
        private static Label Label(string text) { return new Label { Text = text, AutoSize = true, Padding = new Padding(6, 7, 0, 0) }; }
        private static Label CandidateLabel() { return new Label { Text = "Tarih adayı bekleniyor", AutoSize=true, MinimumSize=new Size(235,0), Padding=new Padding(6,7,0,0)}; }
        /// <summary>
        /// A fixed-height row that scrolls horizontally instead of wrapping when its controls are
        /// wider than the tab.
        /// </summary>
        private static FlowLayoutPanel CompactRow() { return new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, AutoScroll = true, Height = 42, Padding = new Padding(3, 5, 3, 2), Margin = new Padding(0), FlowDirection = FlowDirection.LeftToRight, WrapContents = false }; }
        private static TabPage SettingsTab(params Control[] rows)
        {
            var page=new TabPage{Padding=new Padding(6),UseVisualStyleBackColor=true}; var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=rows.Length,Padding=new Padding(0),Margin=new Padding(0)}; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Each row gets an equal percentage of the tab height, so four rows get 25% each.
            for(int i=0;i<rows.Length;i++){layout.RowStyles.Add(new RowStyle(SizeType.Percent,100f/rows.Length));layout.Controls.Add(rows[i],0,i);}
            page.Controls.Add(layout);return page;
        }
        /// <summary>
        /// AutoGenerateColumns builds the grid's columns from the PreviewRow properties, and
        /// ConfigurePreviewColumns relies on those property names.
        /// </summary>
        private static DataGridView CreatePreviewGrid() { return new BufferedGrid { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = false, AutoGenerateColumns = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, BackgroundColor = Color.White, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true }; }
        /// <summary>
        /// The property names double as grid column names, and ConfigurePreviewColumns and the
        /// CellValueChanged handler look columns up by them, so renaming a property changes its
        /// column.
        /// </summary>
        private sealed class PreviewRow
        {
            public bool Use { get; set; }
            public int SourceLineNumber { get; set; }
            public string OriginalName { get; set; }
            public string BaseName { get; set; }
            public int Face { get; set; }
            public int Repeat { get; set; }
            public string SeriesId { get; set; }
            public double X { get; set; } public double Y { get; set; } public double Z { get; set; }
            public double? ResidualX { get; set; } public double? ResidualY { get; set; } public double? ResidualZ { get; set; }
            public string Quality { get; set; } public string Issues { get; set; } public string Note { get; set; }
            internal static PreviewRow From(ObservationQualityRow source, IDictionary<int, bool> choices)
            {
                // A Use choice the user already made for this source line takes priority over the
                // row's computed IsUsed.
                bool selected; if (!choices.TryGetValue(source.Observation.SourceLineNumber, out selected)) selected = source.IsUsed;
                // A missing series id is shown as the unmatched text, and residuals are null when
                // no residual exists.
                return new PreviewRow { Use = selected, SourceLineNumber = source.Observation.SourceLineNumber, OriginalName = source.Observation.OriginalName, BaseName = source.Observation.BaseName, Face = source.Observation.Face, Repeat = source.Observation.RepeatIndex, SeriesId = source.Observation.SeriesId ?? "Eşleşmedi", X = source.Observation.Position.X, Y = source.Observation.Position.Y, Z = source.Observation.Position.Z, ResidualX = source.Residual == null ? (double?)null : source.Residual.X, ResidualY = source.Residual == null ? (double?)null : source.Residual.Y, ResidualZ = source.Residual == null ? (double?)null : source.Residual.Z, Quality = DisplayQuality(source.Quality), Issues = DisplayIssues(source.Issues), Note = source.Observation.Description };
            }
            /// <summary>
            /// Any quality state other than Good or Warning is shown with the blocking label.
            /// </summary>
            private static string DisplayQuality(QualityState quality) { return quality == QualityState.Good ? "Uygun" : (quality == QualityState.Warning ? "Uyarı" : "Engelleyici"); }
            private static string DisplayIssues(ObservationQualityIssue issues)
            {
                // Every set flag is listed in a fixed order, joined with commas.
                if(issues==ObservationQualityIssue.None)return "Yok";
                var values=new List<string>();
                AddIssue(values,issues,ObservationQualityIssue.UnmatchedTarget,"Hedef eşleşmedi");
                AddIssue(values,issues,ObservationQualityIssue.InvalidCoordinate,"Geçersiz koordinat");
                AddIssue(values,issues,ObservationQualityIssue.NoUsedObservation,"Kullanılan gözlem yok");
                AddIssue(values,issues,ObservationQualityIssue.MinimumObservationCount,"Minimum gözlem sayısı");
                AddIssue(values,issues,ObservationQualityIssue.MissingFacePair,"1./2. durum çifti eksik");
                AddIssue(values,issues,ObservationQualityIssue.FacePairTolerance,"1./2. durum toleransı");
                AddIssue(values,issues,ObservationQualityIssue.HorizontalTolerance,"Yatay tolerans");
                AddIssue(values,issues,ObservationQualityIssue.VerticalTolerance,"Düşey tolerans");
                AddIssue(values,issues,ObservationQualityIssue.SpatialTolerance,"3B tolerans");
                return string.Join(", ",values);
            }
            private static void AddIssue(ICollection<string> values,ObservationQualityIssue actual,ObservationQualityIssue expected,string text){if(actual.HasFlag(expected))values.Add(text);}
        }
        /// <summary>
        /// DoubleBuffered is protected on DataGridView, so a subclass is needed to switch it on for
        /// the preview grid.
        /// </summary>
        private sealed class BufferedGrid:DataGridView{internal BufferedGrid(){DoubleBuffered=true;}}
        /// <summary>
        /// Gives RunLocalAsync a Func&lt;Task&gt; for the quality-only path, reusing the same
        /// calculation as the full preview.
        /// </summary>
        private Task RecalculateQualityAsync(){return CalculateQualityAsync();}
    }
}
