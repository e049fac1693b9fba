/*
 * A Windows Forms window collects settings for turning a LAS point cloud into a gridded triangle
 * model, then writes that model as a DWG or as a LandXML surface. The constructor sets the window
 * properties, builds the nested layout and wires the handlers. Both start handlers follow one
 * path: BuildOptionsFromForm checks and packs the control values into LasGridOptions, and
 * LasHeaderReader reads the header. An output-existence check and a grid-size estimate can stop
 * the run before LasGridProcessor.Process builds the model that LasDwgWriter or LasLandXmlWriter
 * writes, all called synchronously from the click handler. Progress reaches the window through
 * UpdateProgress, which pumps the message loop so the Cancel button can respond mid-run. The
 * isRunning flag and the cancellationSource field are the state shared by the start, cancel and
 * closing handlers.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// LAS grid + DWG / LandXML triangle model form.
    /// </summary>
    public sealed class LasToTriangleForm : Form
    {
        private TextBox txtLasPath;
        private TextBox txtOutputPath;
        private TextBox txtLayer;
        private Button btnBrowseLas;
        private Button btnBrowseOutput;
        private Button btnReadHeader;
        private Button btnStart;
        private Button btnStartXml;
        private Button btnCancel;
        private Button btnClose;
        /// <summary>
        /// The Minimum and Maximum set for these numerics in BuildSettingsGroup are the only bounds
        /// on what BuildOptionsFromForm puts into LasGridOptions; for example, a grid size can
        /// never go below 0.01.
        /// </summary>
        private NumericUpDown nudGridX;
        private NumericUpDown nudGridY;
        private NumericUpDown nudMinimumPoints;
        private NumericUpDown nudMaximumEdge;
        private NumericUpDown nudMaximumDz;
        private NumericUpDown nudMaximumCells;
        private NumericUpDown nudMaximumTriangles;
        private NumericUpDown nudBatchSize;
        private ComboBox cmbClassification;
        private ComboBox cmbElevationMode;
        private CheckBox chkRoundOrigin;
        private CheckBox chkAllowSingleTriangle;
        private CheckBox chkOverwrite;
        private TextBox txtHeaderInfo;
        private ProgressBar progressBar;
        private Label lblStatus;

        /// <summary>
        /// This exists only during a run. It is created just before processing and is disposed and
        /// set to null in the start handlers' finally block, so Cancel_Click does nothing when it
        /// is null.
        /// </summary>
        private CancellationTokenSource cancellationSource;
        /// <summary>
        /// SetRunningState sets this flag. It blocks a second start and blocks closing. A second
        /// start can otherwise be reached, because UpdateProgress calls Application.DoEvents while
        /// a run is in progress.
        /// </summary>
        private bool isRunning;

        /// <summary>
        /// The order matters: WireEvents subscribes to buttons that BuildControls creates, so
        /// wiring first would dereference null fields.
        /// </summary>
        public LasToTriangleForm()
        {
            InitializeForm();
            BuildControls();
            WireEvents();
        }

        private void InitializeForm()
        {
            Text = "LAS → Karelajlı Üçgen DWG / LandXML";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(820, 680);
            Size = new Size(920, 760);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ShowIcon = false;
        }

        private void BuildControls()
        {
            // The root layout has five rows. Only row 1, the settings group, is percent-sized, so
            // it takes up any extra height when the window is resized while the other rows keep
            // their natural size.
            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(10);
            root.ColumnCount = 1;
            root.RowCount = 5;
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var fileGroup = BuildFileGroup();
            var settingsGroup = BuildSettingsGroup();
            var infoGroup = BuildInfoGroup();
            var progressPanel = BuildProgressPanel();
            var buttonsPanel = BuildButtonsPanel();

            root.Controls.Add(fileGroup, 0, 0);
            root.Controls.Add(settingsGroup, 0, 1);
            root.Controls.Add(infoGroup, 0, 2);
            root.Controls.Add(progressPanel, 0, 3);
            root.Controls.Add(buttonsPanel, 0, 4);

            Controls.Add(root);
        }

        private GroupBox BuildFileGroup()
        {
            var group = new GroupBox();
            group.Text = "Dosya";
            group.Dock = DockStyle.Top;
            group.AutoSize = true;
            group.Padding = new Padding(10);

            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Top;
            grid.AutoSize = true;
            grid.ColumnCount = 4;
            grid.RowCount = 2;
            // The columns are a fixed label column, a text box that stretches, and two fixed
            // button columns. The output row has no header button, so its browse button spans both
            // button columns.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));

            txtLasPath = new TextBox();
            txtLasPath.Dock = DockStyle.Fill;
            txtOutputPath = new TextBox();
            txtOutputPath.Dock = DockStyle.Fill;

            btnBrowseLas = new Button();
            btnBrowseLas.Text = "LAS Seç";
            btnBrowseLas.Dock = DockStyle.Fill;

            btnReadHeader = new Button();
            btnReadHeader.Text = "Bilgi Oku";
            btnReadHeader.Dock = DockStyle.Fill;

            btnBrowseOutput = new Button();
            btnBrowseOutput.Text = "DWG Seç";
            btnBrowseOutput.Dock = DockStyle.Fill;

            grid.Controls.Add(CreateLabel("LAS dosyası:"), 0, 0);
            grid.Controls.Add(txtLasPath, 1, 0);
            grid.Controls.Add(btnBrowseLas, 2, 0);
            grid.Controls.Add(btnReadHeader, 3, 0);
            grid.Controls.Add(CreateLabel("Çıktı DWG:"), 0, 1);
            grid.Controls.Add(txtOutputPath, 1, 1);
            grid.Controls.Add(btnBrowseOutput, 2, 1);
            grid.SetColumnSpan(btnBrowseOutput, 2);

            group.Controls.Add(grid);
            return group;
        }

        private GroupBox BuildSettingsGroup()
        {
            var group = new GroupBox();
            group.Text = "Karelaj ve Üçgen Ayarları";
            group.Dock = DockStyle.Fill;
            group.Padding = new Padding(10);

            var table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            // AutoScroll lets the settings table scroll when the window is shrunk toward its
            // minimum size.
            table.AutoScroll = true;
            table.ColumnCount = 4;
            table.RowCount = 8;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            nudGridX = CreateDecimalNumeric(1.0m, 0.01m, 100000m, 3);
            nudGridY = CreateDecimalNumeric(1.0m, 0.01m, 100000m, 3);
            nudMinimumPoints = CreateIntegerNumeric(1m, 1m, 1000000m);
            // Minimum 0 lets the user enter the 0 value that the hint label in row 5 describes for
            // edge length and elevation difference.
            nudMaximumEdge = CreateDecimalNumeric(0m, 0m, 1000000m, 3);
            nudMaximumDz = CreateDecimalNumeric(0m, 0m, 1000000m, 3);
            // The cell limit stays at or below 50,000,000, so decimal.ToInt32 in
            // BuildOptionsFromForm cannot overflow. The triangle limit is read with ToInt64.
            nudMaximumCells = CreateIntegerNumeric(5000000m, 1000m, 50000000m);
            nudMaximumTriangles = CreateIntegerNumeric(10000000m, 1000m, 1000000000m);
            nudBatchSize = CreateIntegerNumeric(25000m, 1000m, 200000m);

            // BuildOptionsFromForm treats index 0 as ground class only and any other index as all
            // classes, so the item order must stay as it is.
            cmbClassification = new ComboBox();
            cmbClassification.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbClassification.Items.Add("Sadece zemin - Class 2");
            cmbClassification.Items.Add("Tüm sınıflar");
            cmbClassification.SelectedIndex = 0;
            cmbClassification.Dock = DockStyle.Fill;

            // BuildOptionsFromForm casts the selected index straight to LasCellElevationMode, so
            // adding or reordering items changes which mode each entry maps to.
            cmbElevationMode = new ComboBox();
            cmbElevationMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbElevationMode.Items.Add("Hücre merkezine en yakın nokta");
            cmbElevationMode.Items.Add("En düşük kot");
            cmbElevationMode.Items.Add("Ortalama kot");
            cmbElevationMode.Items.Add("En yüksek kot");
            cmbElevationMode.SelectedIndex = 0;
            cmbElevationMode.Dock = DockStyle.Fill;

            chkRoundOrigin = new CheckBox();
            chkRoundOrigin.Text = "Başlangıcı tam karelaja yuvarla";
            chkRoundOrigin.Checked = true;
            chkRoundOrigin.AutoSize = true;

            chkAllowSingleTriangle = new CheckBox();
            chkAllowSingleTriangle.Text = "Üç düğümlü hücrede tek üçgen oluştur";
            chkAllowSingleTriangle.Checked = true;
            chkAllowSingleTriangle.AutoSize = true;

            chkOverwrite = new CheckBox();
            chkOverwrite.Text = "Mevcut çıktı dosyasının üzerine yaz (DWG/XML)";
            chkOverwrite.Checked = false;
            chkOverwrite.AutoSize = true;

            // This default matches the fallback layer name that BuildOptionsFromForm uses when
            // this box is blank.
            txtLayer = new TextBox();
            txtLayer.Text = "1E1_LAS_UCGEN_MODEL";
            txtLayer.Dock = DockStyle.Fill;

            // Each call fills one row as label, control, label, control across the four columns.
            AddSettingRow(table, 0, "Karelaj X (m):", nudGridX, "Karelaj Y (m):", nudGridY);
            AddSettingRow(table, 1, "Sınıf filtresi:", cmbClassification, "Hücre kotu:", cmbElevationMode);
            AddSettingRow(table, 2, "Minimum nokta / hücre:", nudMinimumPoints, "Maksimum üçgen kenarı (m):", nudMaximumEdge);
            AddSettingRow(table, 3, "Maksimum kot farkı (m):", nudMaximumDz, "Katman adı:", txtLayer);
            AddSettingRow(table, 4, "Maksimum grid hücresi:", nudMaximumCells, "Maksimum üçgen:", nudMaximumTriangles);
            AddSettingRow(table, 5, "DWG yazma batch adedi:", nudBatchSize, "0 değeri:", CreateHintLabel("Kenarda otomatik, kot farkında sınırsız"));

            // Rows 6 and 7 hold the check boxes in flow panels that span all four columns.
            var checksPanel = new FlowLayoutPanel();
            checksPanel.AutoSize = true;
            checksPanel.Dock = DockStyle.Fill;
            checksPanel.Controls.Add(chkRoundOrigin);
            checksPanel.Controls.Add(chkAllowSingleTriangle);
            table.Controls.Add(checksPanel, 0, 6);
            table.SetColumnSpan(checksPanel, 4);

            var overwritePanel = new FlowLayoutPanel();
            overwritePanel.AutoSize = true;
            overwritePanel.Dock = DockStyle.Fill;
            overwritePanel.Controls.Add(chkOverwrite);
            table.Controls.Add(overwritePanel, 0, 7);
            table.SetColumnSpan(overwritePanel, 4);

            group.Controls.Add(table);
            return group;
        }

        private GroupBox BuildInfoGroup()
        {
            var group = new GroupBox();
            group.Text = "LAS Bilgisi";
            group.Dock = DockStyle.Top;
            // The group has a fixed height, and the multiline box inside scrolls vertically when
            // the header text, plus the result counts added after a run, does not fit.
            group.Height = 112;
            group.Padding = new Padding(10);

            txtHeaderInfo = new TextBox();
            txtHeaderInfo.Dock = DockStyle.Fill;
            txtHeaderInfo.Multiline = true;
            txtHeaderInfo.ReadOnly = true;
            txtHeaderInfo.ScrollBars = ScrollBars.Vertical;
            txtHeaderInfo.BackColor = SystemColors.Window;
            txtHeaderInfo.Text = "LAS dosyası seçildiğinde başlık bilgileri burada gösterilir.";

            group.Controls.Add(txtHeaderInfo);
            return group;
        }

        private Control BuildProgressPanel()
        {
            var table = new TableLayoutPanel();
            table.Dock = DockStyle.Top;
            table.AutoSize = true;
            table.ColumnCount = 1;
            table.RowCount = 2;

            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Top;
            // The range is 0 to 100, and UpdateProgress clamps every value into it before
            // assigning.
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Height = 22;

            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Top;
            lblStatus.AutoSize = true;
            lblStatus.Text = "Hazır";
            lblStatus.Padding = new Padding(0, 4, 0, 4);

            table.Controls.Add(progressBar, 0, 0);
            table.Controls.Add(lblStatus, 0, 1);
            return table;
        }

        private Control BuildButtonsPanel()
        {
            // Because the flow runs right to left, the first control added (Close) sits at the far
            // right. From left to right the buttons read Start, StartXml, Cancel, Close.
            var panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Top;
            panel.AutoSize = true;
            panel.FlowDirection = FlowDirection.RightToLeft;
            panel.Padding = new Padding(0, 8, 0, 0);

            btnStart = new Button();
            btnStart.Text = "Üçgen DWG Oluştur";
            btnStart.Width = 160;
            btnStart.Height = 34;

            btnStartXml = new Button();
            btnStartXml.Text = "Yüzey XML Oluştur";
            btnStartXml.Width = 160;
            btnStartXml.Height = 34;

            btnCancel = new Button();
            btnCancel.Text = "İptal";
            btnCancel.Width = 90;
            btnCancel.Height = 34;
            // This stays disabled until SetRunningState(true) enables it for the duration of a
            // run.
            btnCancel.Enabled = false;

            btnClose = new Button();
            btnClose.Text = "Kapat";
            btnClose.Width = 90;
            btnClose.Height = 34;

            panel.Controls.Add(btnClose);
            panel.Controls.Add(btnCancel);
            panel.Controls.Add(btnStartXml);
            panel.Controls.Add(btnStart);
            return panel;
        }

        private void WireEvents()
        {
            btnBrowseLas.Click += BrowseLas_Click;
            btnBrowseOutput.Click += BrowseOutput_Click;
            btnReadHeader.Click += ReadHeader_Click;
            btnStart.Click += Start_Click;
            btnStartXml.Click += StartXml_Click;
            btnCancel.Click += Cancel_Click;
            btnClose.Click += Close_Click;
            // FormClosing also catches the title-bar close box and Alt+F4, not only btnClose.
            FormClosing += LasToTriangleForm_FormClosing;
        }

        /// <summary>
        /// The handler fills the output path with a default name only when that box is empty. For
        /// example, C:\data\site.las gives C:\data\site_KARELAJ_UCGEN.dwg. It then reads the header
        /// at once.
        /// </summary>
        private void BrowseLas_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "LAS nokta bulutu (*.las)|*.las|Tüm dosyalar (*.*)|*.*";
                dialog.Title = "LAS dosyasını seçin";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;

                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                txtLasPath.Text = dialog.FileName;

                if (string.IsNullOrWhiteSpace(txtOutputPath.Text))
                {
                    var directory = Path.GetDirectoryName(dialog.FileName);
                    var name = Path.GetFileNameWithoutExtension(dialog.FileName) + "_KARELAJ_UCGEN.dwg";
                    txtOutputPath.Text = Path.Combine(directory, name);
                }

                // Header read errors are caught and shown inside ReadAndDisplayHeader, so they
                // never leave this handler.
                ReadAndDisplayHeader();
            }
        }

        private void BrowseOutput_Click(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "AutoCAD çizimi (*.dwg)|*.dwg";
                dialog.Title = "Çıktı DWG dosyasını seçin";
                dialog.AddExtension = true;
                dialog.DefaultExt = "dwg";
                // The dialog does not ask about overwriting because the chkOverwrite box decides
                // that when the run starts.
                dialog.OverwritePrompt = false;

                // The dialog starts from the current output path, but it uses that path's folder
                // as the initial directory only when the folder exists.
                if (!string.IsNullOrWhiteSpace(txtOutputPath.Text))
                {
                    var directory = Path.GetDirectoryName(txtOutputPath.Text);
                    if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                        dialog.InitialDirectory = directory;
                    dialog.FileName = Path.GetFileName(txtOutputPath.Text);
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                    txtOutputPath.Text = dialog.FileName;
            }
        }

        private void ReadHeader_Click(object sender, EventArgs e)
        {
            ReadAndDisplayHeader();
        }

        /// <summary>
        /// The steps run in order: build options, read the header, check the output, estimate the
        /// size, process, write, then report. Any exception along the way ends in the catch blocks
        /// below.
        /// </summary>
        private void Start_Click(object sender, EventArgs e)
        {
            // This blocks a second run started through a click that Application.DoEvents delivers
            // during the current run.
            if (isRunning)
                return;

            try
            {
                var options = BuildOptionsFromForm(true);
                // The header is read before the checks because EstimateMaximumGridNodeCount needs
                // its X/Y bounds.
                var header = LasHeaderReader.Read(options.InputLasPath);

                if (File.Exists(options.OutputDwgPath) && !options.OverwriteOutput)
                {
                    MessageBox.Show(this,
                        "Çıktı DWG zaten mevcut. 'Üzerine yaz' seçeneğini etkinleştirin veya farklı dosya adı seçin.",
                        "LAS Üçgen Model",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // The estimate only triggers a warning: the user can answer Yes and go past
                // MaximumGridCellCount. Sparse data can produce fewer nodes than the bounding-box
                // estimate.
                var estimated = EstimateMaximumGridNodeCount(header, options);
                if (estimated > options.MaximumGridCellCount)
                {
                    var choice = MessageBox.Show(this,
                        "LAS sınırlarına göre teorik grid düğümü yaklaşık " +
                        estimated.ToString("N0") + " adettir. Ayarlı limit " +
                        options.MaximumGridCellCount.ToString("N0") + ".\r\n\r\n" +
                        "Veri seyrekse gerçek sayı daha düşük olabilir. İşleme devam edilsin mi?",
                        "Büyük Model Uyarısı",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (choice != DialogResult.Yes)
                        return;
                }

                // The running state is set before the token source is created. The early returns
                // above happen before this point, so when the finally block runs for them it finds
                // a null source and only resets the buttons.
                SetRunningState(true);
                cancellationSource = new CancellationTokenSource();
                var token = cancellationSource.Token;
                Action<LasProgressInfo> progress = UpdateProgress;

                var model = LasGridProcessor.Process(header, options, progress, token);
                // This check stops the write if cancellation was requested but Process returned
                // without throwing.
                token.ThrowIfCancellationRequested();
                var writeResult = LasDwgWriter.Write(model, progress, token);

                // The header box is replaced with the header summary plus the counts returned by
                // the writer.
                txtHeaderInfo.Text = BuildHeaderText(header) +
                    Environment.NewLine + "Kabul edilen LAS noktası: " +
                    writeResult.AcceptedPointCount.ToString("N0") +
                    Environment.NewLine + "Grid düğümü: " +
                    writeResult.GridNodeCount.ToString("N0") +
                    Environment.NewLine + "Yazılan üçgen: " +
                    writeResult.TriangleCount.ToString("N0");

                MessageBox.Show(this,
                    "Üçgen model DWG oluşturuldu.\r\n\r\n" +
                    "Grid düğümü: " + writeResult.GridNodeCount.ToString("N0") + "\r\n" +
                    "3DFACE üçgeni: " + writeResult.TriangleCount.ToString("N0") + "\r\n\r\n" +
                    writeResult.OutputPath,
                    "LAS Üçgen Model",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                // The OperationCanceledException catch must stay ahead of the general Exception
                // catch, because it derives from Exception and would otherwise never be reached. A
                // cancel only updates the status; it shows no dialog.
                UpdateProgress(new LasProgressInfo { Stage = "IPTAL", Message = "İşlem kullanıcı tarafından iptal edildi.", Percent = 0 });
            }
            catch (Exception ex)
            {
                // Any other failure, including the validation exceptions from
                // BuildOptionsFromForm, is shown both in the status line and in an error dialog.
                UpdateProgress(new LasProgressInfo { Stage = "HATA", Message = "Hata: " + ex.Message, Percent = 0 });
                MessageBox.Show(this, ex.Message, "LAS Üçgen Model Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block runs on success, cancel, error and the early returns. It
                // disposes the source so Cancel_Click sees null, then re-enables the buttons.
                if (cancellationSource != null)
                {
                    cancellationSource.Dispose();
                    cancellationSource = null;
                }
                SetRunningState(false);
            }
        }


        /// <summary>
        /// This follows the same flow as Start_Click, with two differences: the output box may be
        /// empty, and the XML path comes from the LAS path, not from txtOutputPath.
        /// </summary>
        private void StartXml_Click(object sender, EventArgs e)
        {
            if (isRunning)
                return;

            try
            {
                // With requireDwgOutput set to false, an empty output box is filled with the
                // default DWG name and written back to the text box, even though only XML is
                // produced.
                var options = BuildOptionsFromForm(requireDwgOutput: false);
                var header = LasHeaderReader.Read(options.InputLasPath);
                // The XML name passed to the writer is the file name without its folder or
                // extension.
                var xmlPath = BuildAutomaticXmlPath(options.InputLasPath);
                var xmlName = Path.GetFileNameWithoutExtension(xmlPath);

                // This uses the same overwrite checkbox as the DWG path, and the writer also
                // receives that flag.
                if (File.Exists(xmlPath) && !options.OverwriteOutput)
                {
                    MessageBox.Show(this,
                        "Çıktı XML zaten mevcut. 'Üzerine yaz' seçeneğini etkinleştirin veya mevcut XML'i yeniden adlandırın.\r\n\r\n" + xmlPath,
                        "LAS → LandXML Yüzey",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                var estimated = EstimateMaximumGridNodeCount(header, options);
                if (estimated > options.MaximumGridCellCount)
                {
                    var choice = MessageBox.Show(this,
                        "LAS sınırlarına göre teorik grid düğümü yaklaşık " +
                        estimated.ToString("N0") + " adettir. Ayarlı limit " +
                        options.MaximumGridCellCount.ToString("N0") + ".\r\n\r\n" +
                        "XML dosyası çok büyük olabilir. Veri seyrekse gerçek sayı daha düşük olabilir. İşleme devam edilsin mi?",
                        "Büyük LandXML Uyarısı",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (choice != DialogResult.Yes)
                        return;
                }

                SetRunningState(true);
                cancellationSource = new CancellationTokenSource();
                var token = cancellationSource.Token;
                Action<LasProgressInfo> progress = UpdateProgress;

                var model = LasGridProcessor.Process(header, options, progress, token);
                token.ThrowIfCancellationRequested();
                var writeResult = LasLandXmlWriter.Write(
                    model,
                    xmlPath,
                    xmlName,
                    options.OverwriteOutput,
                    progress,
                    token);

                txtHeaderInfo.Text = BuildHeaderText(header) +
                    Environment.NewLine + "Kabul edilen LAS noktası: " +
                    writeResult.AcceptedPointCount.ToString("N0") +
                    Environment.NewLine + "Grid düğümü: " +
                    writeResult.GridNodeCount.ToString("N0") +
                    Environment.NewLine + "LandXML TIN üçgeni: " +
                    writeResult.TriangleCount.ToString("N0") +
                    Environment.NewLine + "XML: " + writeResult.OutputPath;

                MessageBox.Show(this,
                    "LandXML TIN yüzeyi oluşturuldu.\r\n\r\n" +
                    "Grid düğümü: " + writeResult.GridNodeCount.ToString("N0") + "\r\n" +
                    "TIN üçgeni: " + writeResult.TriangleCount.ToString("N0") + "\r\n\r\n" +
                    "Civil 3D'de LANDXMLIN ile doğrudan yüzey olarak içeri alabilirsiniz.\r\n\r\n" +
                    writeResult.OutputPath,
                    "LAS → LandXML Yüzey",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                UpdateProgress(new LasProgressInfo { Stage = "IPTAL", Message = "XML işlemi kullanıcı tarafından iptal edildi.", Percent = 0 });
            }
            catch (Exception ex)
            {
                UpdateProgress(new LasProgressInfo { Stage = "HATA", Message = "XML hatası: " + ex.Message, Percent = 0 });
                MessageBox.Show(this, ex.Message, "LAS → LandXML Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (cancellationSource != null)
                {
                    cancellationSource.Dispose();
                    cancellationSource = null;
                }
                SetRunningState(false);
            }
        }

        /// <summary>
        /// The XML goes next to the LAS file; for example, D:\x\site.las gives
        /// D:\x\site_KARELAJ_YUZEY.xml. A path with no folder part returns only the file name,
        /// which resolves against the current directory.
        /// </summary>
        private static string BuildAutomaticXmlPath(string inputLasPath)
        {
            var directory = Path.GetDirectoryName(inputLasPath);
            var name = Path.GetFileNameWithoutExtension(inputLasPath) + "_KARELAJ_YUZEY.xml";
            return string.IsNullOrWhiteSpace(directory) ? name : Path.Combine(directory, name);
        }

        /// <summary>
        /// This only requests cancellation; the run stops when the processing or writing code
        /// checks the token. The click reaches this handler during a run only through
        /// Application.DoEvents in UpdateProgress. The button is disabled at once so the request is
        /// sent only once.
        /// </summary>
        private void Cancel_Click(object sender, EventArgs e)
        {
            if (cancellationSource != null)
            {
                btnCancel.Enabled = false;
                lblStatus.Text = "İptal isteği alındı; güvenli durma noktası bekleniyor...";
                cancellationSource.Cancel();
            }
        }

        /// <summary>
        /// The handler ignores the click while a run is active; the button is also disabled then.
        /// </summary>
        private void Close_Click(object sender, EventArgs e)
        {
            if (!isRunning)
                Close();
        }

        /// <summary>
        /// Setting e.Cancel keeps the window open while a run is active, whichever way closing was
        /// started.
        /// </summary>
        private void LasToTriangleForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isRunning)
            {
                e.Cancel = true;
                MessageBox.Show(this,
                    "İşlem devam ediyor. Önce İptal düğmesine basın.",
                    "LAS Üçgen Model",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Every exception is caught here: the message goes into the header box and into a dialog,
        /// and nothing is rethrown to the caller.
        /// </summary>
        private void ReadAndDisplayHeader()
        {
            try
            {
                var header = LasHeaderReader.Read(txtLasPath.Text.Trim());
                txtHeaderInfo.Text = BuildHeaderText(header);
                lblStatus.Text = "LAS başlığı okundu.";
            }
            catch (Exception ex)
            {
                txtHeaderInfo.Text = "LAS başlığı okunamadı: " + ex.Message;
                MessageBox.Show(this, ex.Message, "LAS Başlık Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Invalid input raises FileNotFoundException or ArgumentException, which the start
        /// handlers' general catch turns into an error dialog.
        /// </summary>
        private LasGridOptions BuildOptionsFromForm(bool requireDwgOutput)
        {
            var inputPath = txtLasPath.Text.Trim();
            var outputPath = txtOutputPath.Text.Trim();

            // The LAS path must be non-blank and point to an existing file. The trimmed text is
            // used, so surrounding spaces are ignored.
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
                throw new FileNotFoundException("Geçerli bir LAS dosyası seçin.", inputPath);

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                if (requireDwgOutput)
                    throw new ArgumentException("Çıktı DWG dosyasını seçin.");

                var directory = Path.GetDirectoryName(inputPath);
                var fileName = Path.GetFileNameWithoutExtension(inputPath) + "_KARELAJ_UCGEN.dwg";
                outputPath = string.IsNullOrWhiteSpace(directory)
                    ? fileName
                    : Path.Combine(directory, fileName);
            }

            // A .dwg extension is always forced. For example, "out" becomes "out.dwg" and
            // "out.xml" becomes "out.xml.dwg". The check ignores case, so "OUT.DWG" stays
            // unchanged.
            if (!string.Equals(Path.GetExtension(outputPath), ".dwg", StringComparison.OrdinalIgnoreCase))
                outputPath += ".dwg";

            var options = new LasGridOptions();
            options.InputLasPath = inputPath;
            options.OutputDwgPath = outputPath;
            options.LayerName = string.IsNullOrWhiteSpace(txtLayer.Text)
                ? "1E1_LAS_UCGEN_MODEL"
                : txtLayer.Text.Trim();
            options.GridSizeX = decimal.ToDouble(nudGridX.Value);
            options.GridSizeY = decimal.ToDouble(nudGridY.Value);
            options.RoundOriginToGrid = chkRoundOrigin.Checked;
            options.GroundClassOnly = cmbClassification.SelectedIndex == 0;
            // Math.Max maps a SelectedIndex of -1 (no selection) to 0, the first elevation mode.
            options.ElevationMode = (LasCellElevationMode)Math.Max(0, cmbElevationMode.SelectedIndex);
            options.MinimumPointsPerCell = decimal.ToInt32(nudMinimumPoints.Value);
            options.MaximumPlanarTriangleEdge = decimal.ToDouble(nudMaximumEdge.Value);
            options.MaximumElevationDifference = decimal.ToDouble(nudMaximumDz.Value);
            options.AllowSingleTriangleCells = chkAllowSingleTriangle.Checked;
            options.MaximumGridCellCount = decimal.ToInt32(nudMaximumCells.Value);
            options.MaximumTriangleCount = decimal.ToInt64(nudMaximumTriangles.Value);
            options.DwgWriteBatchSize = decimal.ToInt32(nudBatchSize.Value);
            options.OverwriteOutput = chkOverwrite.Checked;

            // Normalize displayed output.
            txtOutputPath.Text = outputPath;
            return options;
        }

        /// <summary>
        /// Stage percentages are mapped onto one overall bar: LAS_OKUMA fills 0–60 and GRID fills
        /// 60–70. Any other stage passes its percent through unchanged. For example, GRID at 50
        /// gives 60 + 5 = 65, and LAS_OKUMA at 100 gives 60.
        /// </summary>
        private void UpdateProgress(LasProgressInfo info)
        {
            if (info == null)
                return;

            var percent = info.Percent;
            if (string.Equals(info.Stage, "LAS_OKUMA", StringComparison.Ordinal))
                percent = (int)Math.Round(info.Percent * 0.6);
            else if (string.Equals(info.Stage, "GRID", StringComparison.Ordinal))
                percent = 60 + (int)Math.Round(info.Percent * 0.1);

            // Clamping is needed because assigning ProgressBar.Value outside Minimum..Maximum
            // throws ArgumentOutOfRangeException.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            progressBar.Value = percent;
            // The message is shown when present; a blank message falls back to the stage name.
            lblStatus.Text = string.IsNullOrWhiteSpace(info.Message) ? info.Stage : info.Message;
            // DoEvents processes pending window messages so the bar and label repaint and a Cancel
            // click can run its handler during the synchronous work. It also lets other clicks
            // through, which isRunning and the disabled buttons guard against.
            Application.DoEvents();
        }

        /// <summary>
        /// Only buttons are toggled, and Cancel is the only one enabled while running. Text boxes
        /// and numerics stay editable, but the options were already captured, so edits do not
        /// affect the current run.
        /// </summary>
        private void SetRunningState(bool running)
        {
            isRunning = running;
            btnStart.Enabled = !running;
            btnStartXml.Enabled = !running;
            btnCancel.Enabled = running;
            btnClose.Enabled = !running;
            btnBrowseLas.Enabled = !running;
            btnBrowseOutput.Enabled = !running;
            btnReadHeader.Enabled = !running;
        }

        /// <summary>
        /// Coordinates use the "0.###" format in the current culture, which keeps up to three
        /// decimals and drops trailing zeros; for example, 12.500 shows as 12.5 with the culture's
        /// decimal separator.
        /// </summary>
        private static string BuildHeaderText(LasHeader header)
        {
            return "LAS sürümü: " + header.VersionText +
                " | Point Format: " + header.PointDataRecordFormat +
                " | Kayıt uzunluğu: " + header.PointDataRecordLength + " byte" +
                Environment.NewLine +
                "Nokta sayısı: " + header.PointCount.ToString("N0") +
                " | Sıkıştırılmış: " + (header.IsCompressed ? "Evet" : "Hayır") +
                Environment.NewLine +
                "X: " + header.MinX.ToString("0.###", CultureInfo.CurrentCulture) +
                " → " + header.MaxX.ToString("0.###", CultureInfo.CurrentCulture) +
                " | Y: " + header.MinY.ToString("0.###", CultureInfo.CurrentCulture) +
                " → " + header.MaxY.ToString("0.###", CultureInfo.CurrentCulture) +
                " | Z: " + header.MinZ.ToString("0.###", CultureInfo.CurrentCulture) +
                " → " + header.MaxZ.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The estimate counts grid nodes, not cells, as ceiling(range / size) + 1 per axis. For
        /// example, an X range of 100 with size 1 gives 101 columns, and a Y range of 50.2 with
        /// size 1 gives 52 rows, so 5,252 nodes.
        /// </summary>
        private static long EstimateMaximumGridNodeCount(LasHeader header, LasGridOptions options)
        {
            var columns = Math.Ceiling((header.MaxX - header.MinX) / options.GridSizeX) + 1.0;
            var rows = Math.Ceiling((header.MaxY - header.MinY) / options.GridSizeY) + 1.0;
            var estimate = columns * rows;
            // The product is computed in double. Values at or above long.MaxValue are capped, and
            // a negative product is raised to 0 before the cast.
            if (estimate >= long.MaxValue)
                return long.MaxValue;
            return (long)Math.Max(0.0, estimate);
        }

        private static Label CreateLabel(string text)
        {
            var label = new Label();
            label.Text = text;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Dock = DockStyle.Fill;
            label.AutoSize = true;
            label.Padding = new Padding(0, 5, 0, 5);
            return label;
        }

        private static Label CreateHintLabel(string text)
        {
            var label = CreateLabel(text);
            label.ForeColor = SystemColors.GrayText;
            return label;
        }

        /// <summary>
        /// Minimum and Maximum are set before Value because NumericUpDown throws when Value falls
        /// outside the current range, whose default maximum is 100. Two or more decimal places give
        /// a 0.1 step, and every caller here passes 3.
        /// </summary>
        private static NumericUpDown CreateDecimalNumeric(decimal value, decimal minimum, decimal maximum, int decimalPlaces)
        {
            var numeric = new NumericUpDown();
            numeric.Minimum = minimum;
            numeric.Maximum = maximum;
            numeric.DecimalPlaces = decimalPlaces;
            numeric.Increment = decimalPlaces >= 2 ? 0.10m : 1m;
            numeric.Value = value;
            numeric.ThousandsSeparator = true;
            numeric.Dock = DockStyle.Fill;
            return numeric;
        }

        /// <summary>
        /// As in CreateDecimalNumeric, the bounds are set before Value so large defaults such as
        /// 5,000,000 do not throw against the default maximum.
        /// </summary>
        private static NumericUpDown CreateIntegerNumeric(decimal value, decimal minimum, decimal maximum)
        {
            var numeric = new NumericUpDown();
            numeric.Minimum = minimum;
            numeric.Maximum = maximum;
            numeric.DecimalPlaces = 0;
            numeric.Increment = 1m;
            numeric.Value = value;
            numeric.ThousandsSeparator = true;
            numeric.Dock = DockStyle.Fill;
            return numeric;
        }

        /// <summary>
        /// Labels go into columns 0 and 2, which are the fixed 190-pixel columns. Controls go into
        /// columns 1 and 3, which split the remaining width evenly.
        /// </summary>
        private static void AddSettingRow(TableLayoutPanel table, int row, string label1, Control control1, string label2, Control control2)
        {
            table.Controls.Add(CreateLabel(label1), 0, row);
            table.Controls.Add(control1, 1, row);
            table.Controls.Add(CreateLabel(label2), 2, row);
            table.Controls.Add(control2, 3, row);
        }
    }
}
