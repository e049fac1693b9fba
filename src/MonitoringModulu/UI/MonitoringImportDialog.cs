/*
 * Modal dialog for importing a delimited text file of points, either as point definitions or, with
 * measurements set, as one measured epoch. Every setting change goes through
 * ScheduleAutomaticPreview, which drops the current result and restarts a 300 ms timer. The timer
 * tick runs RefreshPreviewAsync, which reads and parses the file off the UI thread and shows the
 * rows in a grid. A version counter discards stale parses, and a busy and pending pair keeps one
 * parse in flight at a time, running another afterwards if needed. After DialogResult.OK the
 * caller reads Rows, RawText and, for measurements, MeasuredAt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Application;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    internal sealed class MonitoringImportDialog : Form
    {
        /// <summary>
        /// Chooses the titles and texts, adds the timestamp field, and makes a successful preview
        /// also parse MeasuredAt.
        /// </summary>
        private readonly bool measurements;
        /// <summary>
        /// Raised on every settings change; a parse compares the value it captured with the current
        /// one and drops its result when they differ.
        /// </summary>
        private int previewVersion;
        /// <summary>
        /// True while RefreshPreviewAsync runs; a tick arriving meanwhile only sets previewPending,
        /// and the finally block restarts the timer for it.
        /// </summary>
        private bool previewBusy;
        private bool previewPending;
        private readonly TextBox file = new TextBox { Width = 490, ReadOnly = true };
        private readonly ComboBox separator = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 155 };
        private readonly ComboBox culture = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 155 };
        /// <summary>
        /// The pickers are 1-based for the user and converted to 0-based indexes, so 0 becomes -1,
        /// which the description picker's label presents as no column.
        /// </summary>
        private readonly NumericUpDown nameCol = ColumnNumber(1), xCol = ColumnNumber(2), yCol = ColumnNumber(3), zCol = ColumnNumber(4), descriptionCol = ColumnNumber(5);
        private readonly CheckBox header = new CheckBox { Text = "Başlık satırı", AutoSize = true };
        private readonly CheckBox swap = new CheckBox { Text = "2. ve 3. sütunu değiştir", AutoSize = true };
        private readonly CheckBox legacy = new CheckBox { Text = "Windows-1254", AutoSize = true };
        /// <summary>
        /// Prefilled with the current local time and offset in the exact pattern that ParseExact
        /// later requires.
        /// </summary>
        private readonly TextBox timestamp = new TextBox { Width = 230, Text = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") };
        private readonly DataGridView preview = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, BackgroundColor = Color.White };
        private readonly Button browse = new Button { Text = "TXT seç", AutoSize = true };
        private readonly Button accept = new Button { AutoSize = true, Enabled = false };
        private readonly Label status = new Label { AutoSize = true, Padding = new Padding(8, 7, 8, 0) };
        private readonly Timer automaticPreviewTimer = new Timer { Interval = 300 };
        /// <summary>
        /// Null until a preview succeeds, and reset to null on every settings change, so it is only
        /// meaningful after OK.
        /// </summary>
        internal List<PointInput> Rows { get; private set; }
        internal string RawText { get; private set; }
        /// <summary>
        /// Set only in measurements mode and only by a preview that fully succeeded.
        /// </summary>
        internal DateTimeOffset MeasuredAt { get; private set; }

        internal MonitoringImportDialog(bool measurements)
        {
            this.measurements = measurements;
            Text = measurements ? "Kabul edilmiş koordinatları içe aktar" : "Nokta tanımlarını içe aktar";
            Width = 960; Height = 620; MinimumSize = new Size(760, 460);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            // The index order here is relied on by the index-to-character mapping in
            // RefreshPreviewAsync.
            separator.Items.AddRange(new object[] { "Sekme (TAB)", "Virgül (,)", "Noktalı virgül (;)", "Bir veya daha fazla boşluk" }); separator.SelectedIndex = 0;
            culture.Items.AddRange(new object[] { "Ondalık nokta (.)", "Ondalık virgül (,)" }); culture.SelectedIndex = 0;
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(8), AutoScroll = true };
            Label separatorLabel = new Label { Text = "Ayraç:", AutoSize = true, Padding = new Padding(6, 7, 0, 0) };
            Label decimalLabel = new Label { Text = "Ondalık:", AutoSize = true, Padding = new Padding(6, 7, 0, 0) };
            top.Controls.AddRange(new Control[] { file, browse, separatorLabel, separator, decimalLabel, culture, header, swap, legacy });
            top.Controls.AddRange(new Control[] { new Label { Text = "Kolon: Ad", AutoSize = true }, nameCol, new Label { Text = "X", AutoSize = true }, xCol, new Label { Text = "Y", AutoSize = true }, yCol, new Label { Text = "Z", AutoSize = true }, zCol, new Label { Text = "Açıklama (0=yok)", AutoSize = true }, descriptionCol });
            if (measurements) { top.Controls.Add(new Label { Text = "Gerçek ölçüm zamanı (+ofset):", AutoSize = true }); top.Controls.Add(timestamp); }
            accept.Text = measurements ? "Ölçümleri içe aktar" : "Noktaları içe aktar"; status.Text = "TXT seçildiğinde tablo otomatik doldurulur.";
            TableLayoutPanel bottom = new TableLayoutPanel { ColumnCount = 2, RowCount = 2 };
            MonitoringUiSizing.ConfigurePersistentFooter(bottom);
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize)); bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bottom.Controls.Add(status, 0, 0); bottom.SetColumnSpan(status, 2); bottom.Controls.Add(new Label { Text = measurements ? "Seçilen dosya tek ölçüm dönemidir. Koordinatların saha kontrolü yapılmış olmalıdır." : "Sütunlar: ad, X, Y, Z, açıklama. Tanım dosyası sıfır oluşturmaz.", AutoSize = true, Padding = new Padding(8, 7, 0, 0) }, 0, 1); bottom.Controls.Add(accept, 1, 1);
            // The Fill grid is added first so that top and bottom claim their edges before it
            // takes the remaining space.
            Controls.Add(preview); Controls.Add(top); Controls.Add(bottom);
            browse.Click += (object s, EventArgs e) => { using (OpenFileDialog open = new OpenFileDialog { Filter = "Nokta dosyası|*.txt;*.tsv;*.csv|Tümü|*.*" }) if (open.ShowDialog(this) == DialogResult.OK) { file.Text = open.FileName; ScheduleAutomaticPreview(); } };
            EventHandler refresh = (object s, EventArgs e) => ScheduleAutomaticPreview();
            separator.SelectedIndexChanged += refresh; culture.SelectedIndexChanged += refresh; header.CheckedChanged += refresh; swap.CheckedChanged += refresh; legacy.CheckedChanged += refresh; nameCol.ValueChanged += refresh; xCol.ValueChanged += refresh; yCol.ValueChanged += refresh; zCol.ValueChanged += refresh; descriptionCol.ValueChanged += refresh; timestamp.TextChanged += refresh;
            // The timer stops itself on each tick, so it acts as a one-shot delay that
            // ScheduleAutomaticPreview and the finally block re-arm.
            automaticPreviewTimer.Tick += async (object s, EventArgs e) => { automaticPreviewTimer.Stop(); await RefreshPreviewAsync(); };
            // Accept is enabled only right after a successful preview and disabled by any later
            // change, so Rows is set whenever OK is returned.
            accept.Click += (object s, EventArgs e) => { DialogResult = DialogResult.OK; Close(); };
            FormClosed += (object s, FormClosedEventArgs e) => automaticPreviewTimer.Dispose();
            // Sizing is deferred to Shown because Owner is only known once ShowDialog has run.
            Shown += (object s, EventArgs e) => MonitoringUiSizing.FitDataForm(this, Owner);
        }

        private static NumericUpDown ColumnNumber(int value)
        { return new NumericUpDown { Minimum = 0, Maximum = 101, Value = value, Width = 48 }; }

        /// <summary>
        /// Invalidates the visible result at once, then waits for the settings to settle: changes
        /// less than 300 ms apart keep restarting the timer, so only the last one triggers a parse.
        /// With no file chosen nothing is scheduled.
        /// </summary>
        private void ScheduleAutomaticPreview()
        {
            previewVersion++;
            Rows = null;
            accept.Enabled = false;
            automaticPreviewTimer.Stop();
            if (string.IsNullOrWhiteSpace(file.Text)) return;
            status.ForeColor = SystemColors.ControlText;
            status.Text = "Ayarlar okunuyor; tablo otomatik yenilenecek…";
            automaticPreviewTimer.Start();
        }

        /// <summary>
        /// Single-flight preview. It captures the version, reads every control value on the UI
        /// thread, and parses in Task.Run. It applies the result only if no change happened during
        /// the await. Any failure, including a file that is missing or too large, a size limit, or
        /// a bad timestamp, ends in the catch and is shown in the status label.
        /// </summary>
        private async Task RefreshPreviewAsync()
        {
            // A parse is already running; record the request and let its finally block start
            // another round.
            if (previewBusy)
            {
                previewPending = true;
                return;
            }
            // Captured before the await so a change made while parsing can be detected afterwards.
            int requestedVersion = previewVersion;
            previewBusy = true;
            browse.Enabled = false;
            accept.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // Controls may only be read on the UI thread, so every setting is copied into
                // locals before the background work starts.
                string selectedFile = file.Text;
                FileInfo info = new FileInfo(selectedFile);
                if (!info.Exists) throw new FileNotFoundException("Seçilen TXT dosyası bulunamadı.", selectedFile);
                // The limit is 8 × 1024 × 1024 = 8,388,608 bytes, checked before reading the file
                // into memory.
                if (info.Length > 8L * 1024L * 1024L) throw new IOException("Bu istasyon importu için dosya 8 MB sınırını aşıyor.");

                // Index 3, "one or more spaces", maps to ' ', which later selects
                // MonitoringDelimiter.Whitespace.
                char selectedSeparator = separator.SelectedIndex == 0 ? '\t' : separator.SelectedIndex == 1 ? ',' : separator.SelectedIndex == 2 ? ';' : ' ';
                // A comma cannot both split fields and mark decimals, so this pairing is rejected
                // before parsing.
                if (selectedSeparator == ',' && culture.SelectedIndex == 1)
                    throw new InvalidOperationException("Virgül ayırıcı ile ondalık virgül birlikte kullanılamaz. Ondalık nokta seçin.");
                // Index 1 uses tr-TR because that culture writes decimals with a comma.
                CultureInfo selectedCulture = culture.SelectedIndex == 0 ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("tr-TR");
                bool useLegacy = legacy.Checked;
                bool hasHeader = header.Checked;
                bool swapCoordinates = swap.Checked;
                // For example, a name picker of 1 gives index 0 and a description picker of 0
                // gives -1.
                int mapName = (int)nameCol.Value - 1;
                int mapX = (int)xCol.Value - 1;
                int mapY = (int)yCol.Value - 1;
                int mapZ = (int)zCol.Value - 1;
                int mapDescription = (int)descriptionCol.Value - 1;

                PointPreviewResult result = await Task.Run(() =>
                {
                    string decoded = MonitoringTextImport.Decode(File.ReadAllBytes(selectedFile), useLegacy);
                    TextImportOptions options = TextImportOptions.Default;
                    options.Delimiter = selectedSeparator == '\t' ? MonitoringDelimiter.Tab : selectedSeparator == ',' ? MonitoringDelimiter.Comma : selectedSeparator == ';' ? MonitoringDelimiter.Semicolon : MonitoringDelimiter.Whitespace;
                    options.Culture = selectedCulture;
                    options.HasHeader = hasHeader;
                    options.SwapXY = swapCoordinates;
                    options.NameColumn = mapName;
                    options.XColumn = mapX;
                    options.YColumn = mapY;
                    options.ZColumn = mapZ;
                    options.DescriptionColumn = mapDescription;
                    List<PointInput> rows = MonitoringTextImport.ParseWithMapping(decoded, options);
                    return new PointPreviewResult(decoded, rows);
                });
                // A stale result is dropped without any message; the finally block sees the
                // version change and schedules a fresh run.
                if (requestedVersion != previewVersion || IsDisposed) return;
                // Rows over 500 go to the error path, so none of them are kept.
                if (result.Rows.Count > 500) throw new InvalidOperationException("Tek istasyon için en fazla 500 hedef.");
                if (measurements)
                {
                    // A timestamp not in that exact pattern throws FormatException before Rows is
                    // assigned, so the import stays blocked until it is corrected.
                    MeasuredAt = DateTimeOffset.ParseExact(timestamp.Text.Trim(), "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
                }
                RawText = result.RawText;
                Rows = result.Rows;
                // The anonymous property names become the grid column names that ConfigureColumns
                // looks up.
                preview.DataSource = result.Rows.ConvertAll(point => new { Nokta = point.Name, X = point.Position.X, Y = point.Position.Y, Z = point.Position.Z, Açıklama = point.Description });
                ConfigureColumns();
                accept.Enabled = true;
                status.ForeColor = Color.DarkGreen;
                status.Text = result.Rows.Count.ToString() + " nokta okundu. Ayar değişirse tablo otomatik yenilenir.";
            }
            catch (Exception ex)
            {
                // Errors from a superseded run are ignored so they do not hide a newer preview's
                // status.
                if (requestedVersion == previewVersion && !IsDisposed)
                {
                    Rows = null;
                    RawText = null;
                    preview.DataSource = null;
                    accept.Enabled = false;
                    status.ForeColor = Color.Firebrick;
                    status.Text = "Dosya okunamadı: " + ex.Message;
                }
            }
            finally
            {
                // After disposal the controls must not be touched. Otherwise the form is unlocked
                // and the timer restarted if a request came in or the settings changed during this
                // run.
                if (!IsDisposed)
                {
                    previewBusy = false;
                    browse.Enabled = true;
                    UseWaitCursor = false;
                    if (previewPending || requestedVersion != previewVersion)
                    {
                        previewPending = false;
                        automaticPreviewTimer.Stop();
                        automaticPreviewTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Sets fixed widths by the anonymous property names; the Contains checks skip any column
        /// that is absent.
        /// </summary>
        private void ConfigureColumns()
        {
            if (preview.Columns.Contains("Nokta")) preview.Columns["Nokta"].Width = 160;
            foreach (string columnName in new[] { "X", "Y", "Z" })
                if (preview.Columns.Contains(columnName)) preview.Columns[columnName].Width = 120;
            if (preview.Columns.Contains("Açıklama")) preview.Columns["Açıklama"].Width = 300;
        }

        /// <summary>
        /// Carries the decoded text and parsed rows back from the background task in one object.
        /// </summary>
        private sealed class PointPreviewResult
        {
            internal PointPreviewResult(string rawText, List<PointInput> rows)
            {
                RawText = rawText;
                Rows = rows;
            }
            internal string RawText { get; private set; }
            internal List<PointInput> Rows { get; private set; }
        }
    }
}
