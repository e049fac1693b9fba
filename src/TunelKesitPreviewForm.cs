/*
 * Shows the drawn tunnel cross-sections of the active AutoCAD drawing in a maximized two-pane
 * window: a section list with editor groups on the left and a zoomable canvas on the right, where
 * list index i always matches _sections[i]. Selecting a list entry drives the canvas, the header
 * info line and the text-height, spacing and grid editors, which are refilled from that section's
 * data. The text-height, grid-layout, geometry-analysis and header buttons pass editor values to
 * TunelKesitCizimKaydi, TunelKesitGeometriAnalizi or TunelAntetSettingsStore, then rebuild the
 * list from the drawing while keeping the selected index. Header settings live in one field that
 * the canvas draws with; a single modeless settings window previews into it live and either
 * commits to the DWG or restores its opening snapshot. PDF export runs asynchronously with a
 * progress strip and is cancelled by its button or by closing the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// Owns the preview list and the header settings shown on the canvas, and routes every drawing
    /// change through the active document before reloading its view from the drawing registry.
    /// </summary>
    internal sealed class TunelKesitPreviewForm : Form
    {
        /// <summary>
        /// Holds the caller's list itself when one is given, not a copy, so
        /// ReloadFromDrawingRegistry's Clear/AddRange also changes the list the caller passed in.
        /// </summary>
        private readonly List<SectionPreviewData> _sections;
        private readonly ListBox _sectionList;
        private readonly TunelKesitPreviewCanvas _canvas;
        private readonly Label _infoLabel;
        private readonly Label _counterLabel;
        private readonly NumericUpDown _differenceHeight;
        private readonly NumericUpDown _infoHeight;
        /// <summary>
        /// Unlike the other height editors, this is free text; ApplyTextHeights parses it and
        /// rejects anything that is not a positive number.
        /// </summary>
        private readonly TextBox _gridValueHeight;
        private readonly NumericUpDown _infoLineSpacing;
        private readonly NumericUpDown _layoutColumns;
        private readonly NumericUpDown _layoutRows;
        private readonly NumericUpDown _layoutGap;
        private readonly Label _zoomLabel;
        /// <summary>
        /// The settings the canvas currently draws with; it is replaced by clones rather than
        /// edited in place, so the settings window and callbacks never share an instance with it.
        /// </summary>
        private TunelAntetSettings _antetSettings;
        private readonly Action<TunelAntetSettings> _sectionColorsAppliedCallback;
        private readonly Action<double> _gridTextHeightAppliedCallback;
        /// <summary>
        /// The single open modeless settings window, or null; OpenAntetSettings reuses it instead
        /// of opening a second one.
        /// </summary>
        private TunelAntetAyarlariForm _antetForm;
        private Panel _pdfStatusPanel;
        private ProgressBar _pdfProgressBar;
        private Label _pdfProgressLabel;
        private Button _pdfCancelButton;
        private Button _pdfButton;
        /// <summary>
        /// Non-null exactly while a PDF export runs; ExportPdf uses it as the busy flag and clears
        /// it in its finally block.
        /// </summary>
        private CancellationTokenSource _pdfCancellation;

        /// <summary>
        /// Both callbacks are optional; when set, they are invoked after a successful apply with a
        /// cloned settings object or the new grid text height, and any exception they throw is
        /// swallowed.
        /// </summary>
        public TunelKesitPreviewForm(List<SectionPreviewData> sections, Action<TunelAntetSettings> sectionColorsAppliedCallback = null, Action<double> gridTextHeightAppliedCallback = null)
        {
            _sections = sections ?? new List<SectionPreviewData>();
            _sectionColorsAppliedCallback = sectionColorsAppliedCallback;
            _gridTextHeightAppliedCallback = gridTextHeightAppliedCallback;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            // With no active document the form starts from default settings; otherwise settings
            // come from the DWG and section colours are overlaid on top of them, the same two-step
            // load ApplyCurrentPreviewToDwg uses for its baseline.
            _antetSettings = doc != null ? TunelAntetSettingsStore.LoadFromDwg(doc.Database) : new TunelAntetSettings();
            if (doc != null)
                TunelAntetSettingsStore.OverlaySectionColorsFromTunnelDwg(doc.Database, _antetSettings);
            Text = "Tünel Kesit Önizleme";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1000, 650);
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.Dpi;

            // Panel1 is fixed, so resizing the window grows or shrinks only the canvas side; the
            // Shown handler sets the initial splitter position.
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.FixedPanel = FixedPanel.Panel1;

            Panel left = new Panel();
            left.Dock = DockStyle.Top;
            left.Height = 76;

            Label leftTitle = new Label();
            leftTitle.Text = "Çizilmiş Kesitler";
            leftTitle.Dock = DockStyle.Top;
            leftTitle.Height = 38;
            leftTitle.TextAlign = ContentAlignment.MiddleLeft;
            leftTitle.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
            leftTitle.Padding = new Padding(10, 0, 0, 0);

            _counterLabel = new Label();
            _counterLabel.Text = "0 / 0";
            _counterLabel.Dock = DockStyle.Bottom;
            _counterLabel.Height = 32;
            _counterLabel.TextAlign = ContentAlignment.MiddleLeft;
            _counterLabel.Padding = new Padding(10, 0, 0, 0);

            // WinForms docks the last-added control first, so adding the Bottom counter before the
            // Top title still puts the title above it within the 76-pixel header.
            left.Controls.Add(_counterLabel);
            left.Controls.Add(leftTitle);

            _sectionList = new ListBox();
            _sectionList.Dock = DockStyle.Fill;
            _sectionList.IntegralHeight = false;
            _sectionList.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10.0f, FontStyle.Regular);
            // Every selection change, whether by click, keys, buttons or a reload, goes through
            // this handler, which redraws the canvas and refills the editors.
            _sectionList.SelectedIndexChanged += delegate { ShowSelectedSection(); };

            GroupBox textHeightsGroup = new GroupBox();
            textHeightsGroup.Text = "Çizilmiş Kesit Yazı Boyları";
            textHeightsGroup.Dock = DockStyle.Top;
            textHeightsGroup.Height = 224;
            textHeightsGroup.Padding = new Padding(8);

            TableLayoutPanel textHeightLayout = new TableLayoutPanel();
            textHeightLayout.Dock = DockStyle.Fill;
            textHeightLayout.ColumnCount = 2;
            textHeightLayout.RowCount = 6;
            textHeightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58.0f));
            textHeightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42.0f));
            textHeightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30.0f));
            textHeightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30.0f));
            textHeightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30.0f));
            textHeightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30.0f));
            textHeightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42.0f));
            textHeightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));

            Label differenceLabel = new Label();
            differenceLabel.Text = "Fark yazıları yüksekliği:";
            differenceLabel.Dock = DockStyle.Fill;
            differenceLabel.TextAlign = ContentAlignment.MiddleLeft;
            // The difference and right-info heights share one editor factory: range 0.001 to 1000,
            // default 0.15.
            _differenceHeight = CreateHeightEditor();

            Label infoLabel = new Label();
            infoLabel.Text = "Sağ bilgi yazıları yüksekliği:";
            infoLabel.Dock = DockStyle.Fill;
            infoLabel.TextAlign = ContentAlignment.MiddleLeft;
            _infoHeight = CreateHeightEditor();

            Label gridValueLabel = new Label();
            gridValueLabel.Text = "Grid değer yazıları yüksekliği:";
            gridValueLabel.Dock = DockStyle.Fill;
            gridValueLabel.TextAlign = ContentAlignment.MiddleLeft;
            _gridValueHeight = new TextBox();
            _gridValueHeight.Text = "0.25";
            _gridValueHeight.Dock = DockStyle.Fill;
            _gridValueHeight.TextAlign = HorizontalAlignment.Right;

            Label specSpacingLabel = new Label();
            specSpacingLabel.Text = "Bilgi satır aralığı (× yazı boyu):";
            specSpacingLabel.Dock = DockStyle.Fill;
            specSpacingLabel.TextAlign = ContentAlignment.MiddleLeft;
            _infoLineSpacing = CreateSpacingEditor();

            Button applySelected = new Button();
            applySelected.Text = "Seçili Kesite Uygula";
            applySelected.Dock = DockStyle.Fill;
            applySelected.Margin = new Padding(0, 4, 3, 2);
            // false applies to the selected section only; the handler returns without action when
            // nothing is selected.
            applySelected.Click += delegate { ApplyTextHeights(false); };

            Button applyAll = new Button();
            applyAll.Text = "Tüm Kesitlere Uygula";
            applyAll.Dock = DockStyle.Fill;
            applyAll.Margin = new Padding(3, 4, 0, 2);
            applyAll.Click += delegate { ApplyTextHeights(true); };

            Label textNote = new Label();
            textNote.Text = "Mevcut DBText/MText objeleri handle kayıtlarından doğrudan güncellenir.";
            textNote.Dock = DockStyle.Fill;
            textNote.TextAlign = ContentAlignment.MiddleLeft;
            textNote.ForeColor = Color.DimGray;
            textHeightLayout.SetColumnSpan(textNote, 2);

            textHeightLayout.Controls.Add(differenceLabel, 0, 0);
            textHeightLayout.Controls.Add(_differenceHeight, 1, 0);
            textHeightLayout.Controls.Add(infoLabel, 0, 1);
            textHeightLayout.Controls.Add(_infoHeight, 1, 1);
            textHeightLayout.Controls.Add(gridValueLabel, 0, 2);
            textHeightLayout.Controls.Add(_gridValueHeight, 1, 2);
            textHeightLayout.Controls.Add(specSpacingLabel, 0, 3);
            textHeightLayout.Controls.Add(_infoLineSpacing, 1, 3);
            textHeightLayout.Controls.Add(applySelected, 0, 4);
            textHeightLayout.Controls.Add(applyAll, 1, 4);
            textHeightLayout.Controls.Add(textNote, 0, 5);
            textHeightsGroup.Controls.Add(textHeightLayout);

            GroupBox layoutGroup = new GroupBox();
            layoutGroup.Text = "Çizilmiş Kesit Yerleşimi";
            layoutGroup.Dock = DockStyle.Top;
            layoutGroup.Height = 178;
            layoutGroup.Padding = new Padding(8);

            TableLayoutPanel layoutTable = new TableLayoutPanel();
            layoutTable.Dock = DockStyle.Fill;
            layoutTable.ColumnCount = 2;
            layoutTable.RowCount = 5;
            layoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58.0f));
            layoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42.0f));
            layoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28.0f));
            layoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28.0f));
            layoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28.0f));
            layoutTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 42.0f));
            layoutTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));

            Label columnLabel = new Label();
            columnLabel.Text = "Sütun sayısı:";
            columnLabel.Dock = DockStyle.Fill;
            columnLabel.TextAlign = ContentAlignment.MiddleLeft;
            // Column count is limited to 1–100; a row count of 0 means the grid row count is left
            // to ApplyGridLayoutLatest, whose chosen values are written back afterwards.
            _layoutColumns = new NumericUpDown();
            _layoutColumns.Minimum = 1;
            _layoutColumns.Maximum = 100;
            _layoutColumns.Value = 4;
            _layoutColumns.Dock = DockStyle.Fill;
            _layoutColumns.TextAlign = HorizontalAlignment.Right;

            Label rowLabel = new Label();
            rowLabel.Text = "Satır sayısı (0=Otomatik):";
            rowLabel.Dock = DockStyle.Fill;
            rowLabel.TextAlign = ContentAlignment.MiddleLeft;
            _layoutRows = new NumericUpDown();
            _layoutRows.Minimum = 0;
            _layoutRows.Maximum = 100;
            _layoutRows.Value = 0;
            _layoutRows.Dock = DockStyle.Fill;
            _layoutRows.TextAlign = HorizontalAlignment.Right;

            Label gapLabel = new Label();
            gapLabel.Text = "Kesitler arası boşluk:";
            gapLabel.Dock = DockStyle.Fill;
            gapLabel.TextAlign = ContentAlignment.MiddleLeft;
            _layoutGap = new NumericUpDown();
            _layoutGap.DecimalPlaces = 2;
            _layoutGap.Minimum = 0;
            _layoutGap.Maximum = 10000;
            _layoutGap.Increment = 1;
            _layoutGap.Value = 10;
            _layoutGap.Dock = DockStyle.Fill;
            _layoutGap.TextAlign = HorizontalAlignment.Right;

            Button applyLayout = new Button();
            applyLayout.Text = "Çizim Gridini Değiştir";
            applyLayout.Dock = DockStyle.Fill;
            applyLayout.Margin = new Padding(0, 4, 0, 2);
            applyLayout.Click += delegate { ApplyGridLayout(); };
            layoutTable.SetColumnSpan(applyLayout, 2);

            Label layoutNote = new Label();
            layoutNote.Text = "Satır 0 ise otomatik hesaplanır. Kapasite yetersizse satır sayısı artırılır.";
            layoutNote.Dock = DockStyle.Fill;
            layoutNote.TextAlign = ContentAlignment.MiddleLeft;
            layoutNote.ForeColor = Color.DimGray;
            layoutTable.SetColumnSpan(layoutNote, 2);

            layoutTable.Controls.Add(columnLabel, 0, 0);
            layoutTable.Controls.Add(_layoutColumns, 1, 0);
            layoutTable.Controls.Add(rowLabel, 0, 1);
            layoutTable.Controls.Add(_layoutRows, 1, 1);
            layoutTable.Controls.Add(gapLabel, 0, 2);
            layoutTable.Controls.Add(_layoutGap, 1, 2);
            layoutTable.Controls.Add(applyLayout, 0, 3);
            layoutTable.Controls.Add(layoutNote, 0, 4);
            layoutGroup.Controls.Add(layoutTable);

            GroupBox analysisGroup = new GroupBox();
            analysisGroup.Text = "Geometrik Sapma / Output";
            analysisGroup.Dock = DockStyle.Top;
            analysisGroup.Height = 116;
            analysisGroup.Padding = new Padding(8);

            TableLayoutPanel analysisLayout = new TableLayoutPanel();
            analysisLayout.Dock = DockStyle.Fill;
            analysisLayout.ColumnCount = 2;
            analysisLayout.RowCount = 2;
            analysisLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            analysisLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            analysisLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            analysisLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));

            Button analyzeButton = new Button();
            analyzeButton.Text = "Geometrik Sapma Analizi";
            analyzeButton.Dock = DockStyle.Fill;
            analyzeButton.Margin = new Padding(0, 3, 3, 2);
            analyzeButton.Click += delegate { RunGeometryAnalysis(); };

            Button csvButton = new Button();
            csvButton.Text = "CSV Koordinat Dökümü";
            csvButton.Dock = DockStyle.Fill;
            csvButton.Margin = new Padding(3, 3, 0, 2);
            csvButton.Click += delegate { ExportGeometryCsv(); };

            Label analysisNote = new Label();
            analysisNote.Text = "TBM: çember fit merkezi, Çembere Uyum Hatası (KOKH) ve ovalleşme. NATM: kesit alan merkezi. Eksen = blok insertion point.";
            analysisNote.Dock = DockStyle.Fill;
            analysisNote.Padding = new Padding(2, 4, 2, 2);
            analysisNote.AutoEllipsis = true;
            analysisNote.TextAlign = ContentAlignment.MiddleLeft;
            analysisNote.ForeColor = Color.DimGray;
            analysisLayout.SetColumnSpan(analysisNote, 2);

            analysisLayout.Controls.Add(analyzeButton, 0, 0);
            analysisLayout.Controls.Add(csvButton, 1, 0);
            analysisLayout.Controls.Add(analysisNote, 0, 1);
            analysisGroup.Controls.Add(analysisLayout);

            TableLayoutPanel navLayout = new TableLayoutPanel();
            navLayout.Dock = DockStyle.Bottom;
            navLayout.Height = 86;
            navLayout.ColumnCount = 2;
            navLayout.RowCount = 2;
            navLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            navLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

            Button previousButton = new Button();
            previousButton.Text = "↑  Önceki";
            previousButton.Dock = DockStyle.Fill;
            previousButton.Margin = new Padding(6, 5, 3, 3);
            previousButton.Click += delegate { MoveSelection(-1); };

            Button nextButton = new Button();
            nextButton.Text = "↓  Sonraki";
            nextButton.Dock = DockStyle.Fill;
            nextButton.Margin = new Padding(3, 5, 6, 3);
            nextButton.Click += delegate { MoveSelection(1); };

            Label navHint = new Label();
            navHint.Text = "↑ / ↓: kesit değiştir   •   Home / End: ilk / son   •   Esc: kapat";
            navHint.Dock = DockStyle.Fill;
            navHint.TextAlign = ContentAlignment.MiddleCenter;
            navLayout.SetColumnSpan(navHint, 2);

            navLayout.Controls.Add(previousButton, 0, 0);
            navLayout.Controls.Add(nextButton, 1, 0);
            navLayout.Controls.Add(navHint, 0, 1);

            Panel bottomControls = new Panel();
            bottomControls.Dock = DockStyle.Bottom;
            bottomControls.Height = 620;
            // Docking runs in reverse add order, so the three Top groups stack as text heights,
            // layout, analysis from the top and the navigation sits at the bottom; 224 + 178 + 116
            // + 86 = 604 pixels fits in this 620-pixel panel.
            bottomControls.Controls.Add(navLayout);
            bottomControls.Controls.Add(analysisGroup);
            bottomControls.Controls.Add(layoutGroup);
            bottomControls.Controls.Add(textHeightsGroup);

            // The Fill list is added first so it docks last and takes only the space left between
            // the Top header and the Bottom controls.
            split.Panel1.Controls.Add(_sectionList);
            split.Panel1.Controls.Add(bottomControls);
            split.Panel1.Controls.Add(left);

            _infoLabel = new Label();
            _infoLabel.Dock = DockStyle.Top;
            _infoLabel.Height = 52;
            _infoLabel.Padding = new Padding(12, 0, 0, 0);
            _infoLabel.TextAlign = ContentAlignment.MiddleLeft;
            _infoLabel.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
            _infoLabel.BackColor = Color.FromArgb(43, 50, 57);
            _infoLabel.ForeColor = Color.White;

            FlowLayoutPanel zoomPanel = new FlowLayoutPanel();
            zoomPanel.Dock = DockStyle.Top;
            zoomPanel.Height = 44;
            zoomPanel.Padding = new Padding(8, 5, 8, 3);
            zoomPanel.FlowDirection = FlowDirection.LeftToRight;
            zoomPanel.WrapContents = false;
            zoomPanel.BackColor = Color.FromArgb(36, 43, 50);

            Button zoomOut = new Button() { Text = "−", Width = 42, Height = 30 };
            Button zoomIn = new Button() { Text = "+", Width = 42, Height = 30 };
            Button fit = new Button() { Text = "Sığdır", Width = 72, Height = 30 };
            _zoomLabel = new Label() { Text = "100%", Width = 62, Height = 30, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White };
            Button antetButton = new Button() { Text = "Antet Ayarları", Width = 120, Height = 30 };
            Button applyAntetToDwgButton = new Button() { Text = "DWG'ye Uygula", Width = 118, Height = 30 };
            _pdfButton = new Button() { Text = "Tek PDF Oluştur", Width = 130, Height = 30 };
            // The progress bar, label and cancel button are created hidden but are made visible
            // below and moved into _pdfStatusPanel, whose own Visible flag then shows or hides
            // them as a group.
            _pdfProgressBar = new ProgressBar() { Width = 180, Height = 22, Visible = false, Minimum = 0, Maximum = 100, Value = 0, Margin = new Padding(8, 4, 3, 3) };
            _pdfProgressLabel = new Label() { Text = string.Empty, Width = 120, Height = 30, Visible = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White };
            _pdfCancelButton = new Button() { Text = "İptal", Width = 64, Height = 30, Visible = false };

            // The cancel button gets the same dark flat styling even though it sits in the status
            // strip rather than the zoom toolbar.
            Button[] zoomButtons = new Button[] { zoomOut, zoomIn, fit, antetButton, applyAntetToDwgButton, _pdfButton, _pdfCancelButton };
            foreach (Button button in zoomButtons)
            {
                button.UseVisualStyleBackColor = false;
                button.FlatStyle = FlatStyle.Flat;
                button.BackColor = Color.FromArgb(58, 67, 76);
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderColor = Color.FromArgb(130, 145, 158);
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(72, 83, 94);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(45, 54, 63);
            }

            zoomOut.Click += delegate { _canvas.ZoomOut(); };
            zoomIn.Click += delegate { _canvas.ZoomIn(); };
            fit.Click += delegate { _canvas.ResetView(); };
            antetButton.Click += delegate { OpenAntetSettings(); };
            applyAntetToDwgButton.Click += delegate { ApplyCurrentPreviewToDwg(); };
            _pdfButton.Click += delegate { ExportPdf(); };
            // Cancels at most once and disables the button so repeated clicks do nothing;
            // ExportPdf re-enables it when the export ends.
            _pdfCancelButton.Click += delegate
            {
                if (_pdfCancellation != null && !_pdfCancellation.IsCancellationRequested)
                {
                    _pdfCancellation.Cancel();
                    _pdfProgressLabel.Text = "İptal ediliyor...";
                    _pdfCancelButton.Enabled = false;
                }
            };

            zoomPanel.Controls.Add(zoomOut);
            zoomPanel.Controls.Add(zoomIn);
            zoomPanel.Controls.Add(fit);
            zoomPanel.Controls.Add(_zoomLabel);
            zoomPanel.Controls.Add(antetButton);
            zoomPanel.Controls.Add(applyAntetToDwgButton);
            zoomPanel.Controls.Add(_pdfButton);

            _pdfStatusPanel = new Panel();
            _pdfStatusPanel.Dock = DockStyle.Bottom;
            _pdfStatusPanel.Height = 38;
            _pdfStatusPanel.Visible = false;
            _pdfStatusPanel.BackColor = Color.FromArgb(36, 43, 50);
            FlowLayoutPanel pdfStatusFlow = new FlowLayoutPanel();
            pdfStatusFlow.Dock = DockStyle.Fill;
            pdfStatusFlow.FlowDirection = FlowDirection.LeftToRight;
            pdfStatusFlow.WrapContents = false;
            pdfStatusFlow.Padding = new Padding(10, 5, 8, 3);
            _pdfProgressBar.Width = 180;
            _pdfProgressBar.Visible = true;
            _pdfProgressLabel.Width = 180;
            _pdfProgressLabel.Visible = true;
            _pdfCancelButton.Visible = true;
            pdfStatusFlow.Controls.Add(_pdfProgressBar);
            pdfStatusFlow.Controls.Add(_pdfProgressLabel);
            pdfStatusFlow.Controls.Add(_pdfCancelButton);
            _pdfStatusPanel.Controls.Add(pdfStatusFlow);

            // The canvas gets the same settings instance held in _antetSettings; later updates
            // swap in a new instance and invalidate the canvas.
            _canvas = new TunelKesitPreviewCanvas();
            _canvas.AntetSettings = _antetSettings;
            _canvas.ViewChanged += delegate { _zoomLabel.Text = _canvas.ZoomPercent + "%"; };

            // Canvas is added first so it fills what remains after the Bottom status strip and the
            // two Top bars; zoomPanel, added last, docks first and sits above the info label.
            split.Panel2.Controls.Add(_canvas);
            split.Panel2.Controls.Add(_pdfStatusPanel);
            split.Panel2.Controls.Add(_infoLabel);
            split.Panel2.Controls.Add(zoomPanel);

            Controls.Add(split);

            // Closing the form mid-export requests cancellation; ExportPdf then sees the form
            // disposed after its await and returns without showing anything.
            FormClosed += delegate
            {
                try
                {
                    if (_pdfCancellation != null && !_pdfCancellation.IsCancellationRequested)
                        _pdfCancellation.Cancel();
                }
                catch { }
            };

            // The list is filled in the same order as _sections, which ShowSelectedSection relies
            // on when it uses the list index to pick the data.
            foreach (SectionPreviewData data in _sections)
                _sectionList.Items.Add(data.DisplayName);

            // Runs after the maximized window is shown, so split.ClientSize reflects the real
            // width when the splitter position is computed.
            Shown += delegate
            {
                try
                {
                    // Example at width 1920 with a 4-pixel splitter: available 1916,
                    // wideRightWidth max(500, 671) = 671, rightWidth min(671, 638) = 638, maxLeft
                    // 1278, desired min(1220, 1278) = 1220. At width 1000 it gives rightWidth 332
                    // and desired 664, so the right pane keeps at least about a third of the
                    // width.
                    int width = split.ClientSize.Width;
                    int splitterWidth = Math.Max(1, split.SplitterWidth);
                    int available = Math.Max(1, width - splitterWidth);
                    int defaultLeftWidth = 1220;
                    int wideRightWidth = Math.Max(500, (int)Math.Round(available * 0.35));
                    int rightWidth = Math.Min(wideRightWidth, Math.Max(120, available / 3));
                    int maxLeft = Math.Max(80, available - rightWidth);
                    int desired = Math.Min(defaultLeftWidth, maxLeft);
                    desired = Math.Max(80, Math.Min(desired, Math.Max(80, available - 80)));
                    // Any exception from setting SplitterDistance is swallowed, so the control's
                    // default split stays in place.
                    if (desired > 0 && desired < width) split.SplitterDistance = desired;
                }
                catch { }

                // Selecting index 0 raises SelectedIndexChanged, which draws the first section and
                // fills the editors from it.
                if (_sectionList.Items.Count > 0)
                {
                    _sectionList.SelectedIndex = 0;
                    _sectionList.Focus();
                }
            };
        }

        /// <summary>
        /// ProcessCmdKey sees keys before the focused control, so these shortcuts act whichever
        /// control has focus, including the editors; zoom and Escape work even with an empty list.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            if (keyData == Keys.Add || keyData == Keys.Oemplus) { _canvas.ZoomIn(); return true; }
            if (keyData == Keys.Subtract || keyData == Keys.OemMinus) { _canvas.ZoomOut(); return true; }
            if (keyData == (Keys.Control | Keys.D0)) { _canvas.ResetView(); return true; }

            if (_sections.Count > 0)
            {
                if (keyData == Keys.Down) { MoveSelection(1); return true; }
                if (keyData == Keys.Up) { MoveSelection(-1); return true; }
                if (keyData == Keys.Home) { _sectionList.SelectedIndex = 0; return true; }
                if (keyData == Keys.End) { _sectionList.SelectedIndex = _sections.Count - 1; return true; }
                // Keys.Next and Keys.Prior are Page Down and Page Up and jump ten sections,
                // clamped at the ends by MoveSelection.
                if (keyData == Keys.Next) { MoveSelection(10); return true; }
                if (keyData == Keys.Prior) { MoveSelection(-10); return true; }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// A missing selection counts as index 0, so the first Down press with nothing selected
        /// lands on index 1. Example: 12 sections, current 5, delta 10 gives min(11, 15) = 11.
        /// </summary>
        private void MoveSelection(int delta)
        {
            if (_sections.Count == 0) return;
            int current = _sectionList.SelectedIndex;
            if (current < 0) current = 0;
            int next = Math.Max(0, Math.Min(_sections.Count - 1, current + delta));
            _sectionList.SelectedIndex = next;
            // Scrolls so up to three earlier entries stay visible above the new selection.
            _sectionList.TopIndex = Math.Max(0, next - 3);
        }

        private static NumericUpDown CreateHeightEditor()
        {
            NumericUpDown editor = new NumericUpDown();
            editor.DecimalPlaces = 3;
            editor.Minimum = 0.001M;
            editor.Maximum = 1000M;
            editor.Increment = 0.01M;
            editor.Value = 0.15M;
            editor.Dock = DockStyle.Fill;
            editor.TextAlign = HorizontalAlignment.Right;
            return editor;
        }
        /// <summary>
        /// Spacing is a multiple of the info text height, 1 to 12 with default 3, the same range
        /// and fallback that InferInfoLineSpacing returns.
        /// </summary>
        private static NumericUpDown CreateSpacingEditor()
        {
            NumericUpDown editor = new NumericUpDown();
            editor.DecimalPlaces = 2;
            editor.Minimum = 1.00M;
            editor.Maximum = 12.00M;
            editor.Increment = 0.10M;
            editor.Value = 3.00M;
            editor.Dock = DockStyle.Fill;
            editor.TextAlign = HorizontalAlignment.Right;
            return editor;
        }

        /// <summary>
        /// Stored heights are divided by the section's annotation scale, so the editors show
        /// unscaled values: a stored 0.3 at scale 2 appears as 0.15, and a scale of 0 or less
        /// counts as 1. A role with no positive heights gives a median of 0, which leaves that
        /// editor unchanged.
        /// </summary>
        private void SyncHeightEditors(SectionPreviewData data)
        {
            if (data == null) return;
            double scale = data.AnnotationScale > 0.0 ? data.AnnotationScale : 1.0;
            double differenceHeight = MedianHeight(data.DrawingTexts, "DifferenceText") / scale;
            double infoHeight = MedianHeight(data.DrawingTexts, "InfoTextRight") / scale;
            double gridValueHeight = MedianHeight(data.DrawingTexts, "GridValueText") / scale;
            if (differenceHeight > 0.0) _differenceHeight.Value = ClampDecimal(differenceHeight, _differenceHeight.Minimum, _differenceHeight.Maximum);
            if (infoHeight > 0.0) _infoHeight.Value = ClampDecimal(infoHeight, _infoHeight.Minimum, _infoHeight.Maximum);
            // Written with invariant culture and up to three decimals (for example 0.25), matching
            // the culture ApplyTextHeights parses with.
            if (gridValueHeight > 0.0) _gridValueHeight.Text = gridValueHeight.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            double spacing = InferInfoLineSpacing(data.DrawingTexts);
            if (spacing > 0.0) _infoLineSpacing.Value = ClampDecimal(spacing, _infoLineSpacing.Minimum, _infoLineSpacing.Maximum);
            // Unlike the heights, the layout editors are always overwritten; columns are raised to
            // at least 1 and rows and gap to at least 0 before clamping to the editor ranges.
            _layoutColumns.Value = ClampDecimal(Math.Max(1, data.LayoutColumns), _layoutColumns.Minimum, _layoutColumns.Maximum);
            _layoutRows.Value = ClampDecimal(Math.Max(0, data.LayoutRows), _layoutRows.Minimum, _layoutRows.Maximum);
            _layoutGap.Value = ClampDecimal(Math.Max(0.0, data.LayoutGap), _layoutGap.Minimum, _layoutGap.Maximum);
        }

        /// <summary>
        /// Keeps texts whose Role matches case-insensitively and whose Height is positive, sorts
        /// them and takes the median. Example: 0.2, 0.3, 0.5, 0.6 gives (0.3 + 0.5) / 2 = 0.4; no
        /// matching text returns 0.
        /// </summary>
        private static double MedianHeight(IEnumerable<SectionPreviewText> texts, string role)
        {
            List<double> values = texts.Where(delegate (SectionPreviewText x) { return x != null && string.Equals(x.Role, role, StringComparison.OrdinalIgnoreCase) && x.Height > 0.0; })
                .Select(delegate (SectionPreviewText x) { return x.Height; })
                .OrderBy(delegate (double x) { return x; })
                .ToList();
            if (values.Count == 0) return 0.0;
            int mid = values.Count / 2;
            return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) * 0.5;
        }

        /// <summary>
        /// Orders the right-side info texts from top to bottom by Y and expresses each vertical
        /// step between neighbours in units of the median text height, then takes the median step.
        /// </summary>
        private static double InferInfoLineSpacing(IEnumerable<SectionPreviewText> texts)
        {
            List<SectionPreviewText> info = texts.Where(delegate (SectionPreviewText x) { return x != null && string.Equals(x.Role, "InfoTextRight", StringComparison.OrdinalIgnoreCase); })
                .OrderByDescending(delegate (SectionPreviewText x) { return x.Y; })
                .ToList();
            // Fewer than two texts, a near-zero median height or no usable gaps all fall back to
            // 3, the editor's default.
            if (info.Count < 2) return 3.0;
            double height = MedianHeight(info, "InfoTextRight");
            if (height <= 1e-6) return 3.0;
            List<double> gaps = new List<double>();
            for (int i = 1; i < info.Count; i++)
            {
                double gap = info[i - 1].Y - info[i].Y;
                // Steps of a quarter text height or less are dropped as texts on the same line.
                // Example: height 0.2 and Y values 10, 9.4, 8.8 give gaps 0.6 and 0.6, each 3.0,
                // so the result is 3.
                if (gap > height * 0.25) gaps.Add(gap / height);
            }
            if (gaps.Count == 0) return 3.0;
            gaps.Sort();
            int mid = gaps.Count / 2;
            double value = gaps.Count % 2 == 1 ? gaps[mid] : (gaps[mid - 1] + gaps[mid]) * 0.5;
            // Clamped to 1–12 so the value always fits _infoLineSpacing's range.
            return Math.Max(1.0, Math.Min(12.0, value));
        }

        /// <summary>
        /// Values Convert.ToDecimal cannot represent (NaN, infinity or beyond decimal range) fall
        /// back to min, including very large positive ones; all others are clamped into [min, max].
        /// </summary>
        private static decimal ClampDecimal(double value, decimal min, decimal max)
        {
            decimal d;
            try { d = Convert.ToDecimal(value); }
            catch { d = min; }
            if (d < min) d = min;
            if (d > max) d = max;
            return d;
        }

        private void ApplyTextHeights(bool allSections)
        {
            int current = _sectionList.SelectedIndex;
            // In all-sections mode the selection may be -1; it is passed as a null index instead
            // and later clamped to 0 by ReloadFromDrawingRegistry.
            if (!allSections && (current < 0 || current >= _sections.Count)) return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            double differenceHeight = decimal.ToDouble(_differenceHeight.Value);
            double infoHeight = decimal.ToDouble(_infoHeight.Value);
            double gridValueHeight;
            // Commas are turned into dots before an invariant-culture parse, so "0,25" and "0.25"
            // both read as 0.25; a non-number or a value of 0 or less stops before the drawing is
            // touched.
            if (!double.TryParse((_gridValueHeight.Text ?? string.Empty).Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out gridValueHeight) || gridValueHeight <= 0.0)
            {
                MessageBox.Show("Grid değer yazısı yüksekliği sıfırdan büyük sayısal bir değer olmalıdır.",
                    "Kesit Yazı Boyları", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _gridValueHeight.Focus();
                return;
            }
            double infoLineSpacing = decimal.ToDouble(_infoLineSpacing.Value);
            // A null index tells UpdateTextLayout to process every section; its return value is
            // the count reported to the user.
            int? index = allSections ? (int?)null : current;
            int updated = 0;
            try
            {
                updated = TunelKesitCizimKaydi.UpdateTextLayout(doc, index, differenceHeight, infoHeight, gridValueHeight, infoLineSpacing, doc.Editor);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Yazı boyları güncellenemedi.\r\n\r\n" + ex.Message,
                    "Kesit Yazı Boyları", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The reload refills the editors from the updated drawing before the grid-height
            // callback runs and the count message is shown.
            ReloadFromDrawingRegistry(current);
            if (_gridTextHeightAppliedCallback != null)
            {
                try { _gridTextHeightAppliedCallback(gridValueHeight); }
                catch { }
            }
            MessageBox.Show(updated + " yazı güncellendi.", "Kesit Yazı Boyları",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void RunGeometryAnalysis()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // AnalyzeLatest takes no section index; the selection is only remembered so the reload
            // after a successful run can restore it.
            int current = Math.Max(0, _sectionList.SelectedIndex);
            TunelGeometriAnalizResult result;
            try
            {
                result = TunelKesitGeometriAnalizi.AnalyzeLatest(doc, doc.Editor);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Geometrik sapma analizi çalıştırılamadı.\r\n\r\n" + ex.Message,
                    "Geometrik Sapma Analizi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A null result and a result with Success false both end here, with a generic text
            // when the result carries no error.
            if (result == null || !result.Success)
            {
                MessageBox.Show(result != null ? (result.Error ?? "Analiz tamamlanamadı.") : "Analiz sonucu alınamadı.",
                    "Geometrik Sapma Analizi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ReloadFromDrawingRegistry(current);
            MessageBox.Show("Geometrik sapma analizi tamamlandı.\r\n\r\n" +
                            "TBM: " + result.TbmSections + "\r\n" +
                            "NATM: " + result.NatmSections + "\r\n" +
                            "Atlanan: " + result.SkippedSections + "\r\n\r\n" +
                            "Fit çemberi/merkez işaretleri ve rapor satırları çizime eklendi.",
                "Geometrik Sapma Analizi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ExportGeometryCsv()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            string error;
            bool ok = false;
            try
            {
                // The form is passed as the owner; the exporter reports failure through ok and
                // error, and a thrown exception is mapped into error.
                ok = TunelKesitGeometriAnalizi.ExportLatestCsv(this, doc, out error);
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
            }
            // A failure with a blank error shows nothing.
            if (!ok && !string.IsNullOrWhiteSpace(error))
            {
                MessageBox.Show(error, "CSV Koordinat Dökümü",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ApplyGridLayout()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            int current = Math.Max(0, _sectionList.SelectedIndex);
            // Rows may be 0 here; ApplyGridLayoutLatest returns the columns and rows it actually
            // used.
            int columns = Decimal.ToInt32(_layoutColumns.Value);
            int rows = Decimal.ToInt32(_layoutRows.Value);
            double gap = decimal.ToDouble(_layoutGap.Value);
            TunelKesitCizimKaydi.LayoutResult result;
            try
            {
                result = TunelKesitCizimKaydi.ApplyGridLayoutLatest(doc, columns, rows, gap, doc.Editor);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Çizim gridi değiştirilemedi.\r\n\r\n" + ex.Message,
                    "Kesit Yerleşimi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The reload re-syncs the layout editors from section data first; the result's columns
            // and rows are written afterwards so they override that sync. A result with no
            // sections leaves the editors as reloaded and shows no message.
            ReloadFromDrawingRegistry(current);
            if (result != null && result.SectionCount > 0)
            {
                _layoutColumns.Value = ClampDecimal(result.Columns, _layoutColumns.Minimum, _layoutColumns.Maximum);
                _layoutRows.Value = ClampDecimal(result.Rows, _layoutRows.Minimum, _layoutRows.Maximum);
                MessageBox.Show(result.SectionCount + " kesit " + result.Columns + " sütun x " + result.Rows + " satır olarak yeniden yerleştirildi.",
                    "Kesit Yerleşimi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Rebuilds the list from the drawing registry; a null or empty rebuild keeps the current
        /// list and selection unchanged.
        /// </summary>
        private void ReloadFromDrawingRegistry(int preferredIndex)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            List<SectionPreviewData> sections = TunelKesitCizimKaydi.BuildPreviewDataFromLatest(doc, doc.Editor);
            if (sections == null || sections.Count == 0) return;
            _sections.Clear();
            _sections.AddRange(sections);
            // BeginUpdate/EndUpdate suppress repainting while the items are replaced, and the
            // finally block ends the update even if adding fails.
            _sectionList.BeginUpdate();
            try
            {
                _sectionList.Items.Clear();
                foreach (SectionPreviewData data in _sections)
                    _sectionList.Items.Add(data.DisplayName);
            }
            finally { _sectionList.EndUpdate(); }
            // Clearing the items drops the selection, so setting the clamped index afterwards
            // raises SelectedIndexChanged and redraws with the new data. Example: preferred 7 with
            // 5 sections selects index 4.
            if (_sections.Count > 0)
                _sectionList.SelectedIndex = Math.Max(0, Math.Min(_sections.Count - 1, preferredIndex));
        }

        private void ApplyCurrentPreviewToDwg()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Database == null) return;
            try
            {
                // next is a copy of what the preview currently shows; previous is what the DWG
                // holds now, loaded the same way as in the constructor, and both are handed to the
                // apply calls.
                TunelAntetSettings next = _antetSettings != null ? _antetSettings.Clone() : new TunelAntetSettings();
                TunelAntetSettings previous = TunelAntetSettingsStore.LoadFromDwg(doc.Database);
                if (previous == null) previous = new TunelAntetSettings();
                TunelAntetSettingsStore.OverlaySectionColorsFromTunnelDwg(doc.Database, previous);
                int updated = 0;
                // The four writes happen under a single document lock, as AutoCAD requires when a
                // modeless form modifies the drawing.
                using (doc.LockDocument())
                {
                    updated = TunelKesitCizimKaydi.ApplyAntetToLatestWithinCurrentLock(doc, next, previous, doc.Editor);
                    TunelKesitCizimKaydi.ApplySectionColorsToLatestWithinCurrentLock(doc, next, previous, doc.Editor);
                    TunelAntetSettingsStore.SaveToDwg(doc.Database, next);
                    TunelAntetSettingsStore.SaveSectionColorsToTunnelDwg(doc.Database, next);
                }
                if (_sectionColorsAppliedCallback != null)
                {
                    // The callback gets its own clone, and _antetSettings gets another, so neither
                    // can change the other's object.
                    try { _sectionColorsAppliedCallback(next.Clone()); }
                    catch { }
                }
                _antetSettings = next.Clone();
                if (_canvas != null && !_canvas.IsDisposed)
                {
                    _canvas.AntetSettings = _antetSettings;
                    _canvas.Invalidate();
                }
                int index = Math.Max(0, _sectionList.SelectedIndex);
                ReloadFromDrawingRegistry(index);
                try { doc.Editor.WriteMessage("\nÖnizlemedeki antet/renk ayarları DWG'ye uygulandı: " + updated + " kesit güncellendi.\n"); }
                catch { }
            }
            catch (System.Exception ex)
            {
                // The full exception goes to the command line while the dialog shows only its
                // message.
                try { doc.Editor.WriteMessage("\nÖnizlemeyi DWG'ye uygulama hatası: " + ex.ToString() + "\n"); }
                catch { }
                MessageBox.Show("Önizlemedeki antet ayarları DWG'ye uygulanamadı.\r\n\r\n" + ex.Message, "Tünel Kesit Önizleme", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenAntetSettings()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // Reuse one modeless settings window and keep it synced with the preview.
            try
            {
                // An existing window is restored if minimized and brought forward rather than
                // opening a second one.
                if (_antetForm != null && !_antetForm.IsDisposed)
                {
                    if (_antetForm.WindowState == FormWindowState.Minimized)
                        _antetForm.WindowState = FormWindowState.Normal;
                    _antetForm.BringToFront();
                    _antetForm.Activate();
                    return;
                }

                doc.Editor.WriteMessage("\nTünel Antet Ayarları modeless olarak açılıyor...");

                // openedWith is a snapshot the settings window can't alter; it is the baseline for
                // both the OK apply and the restore on any other close.
                TunelAntetSettings openedWith = _antetSettings != null ? _antetSettings.Clone() : new TunelAntetSettings();
                TunelAntetAyarlariForm form = new TunelAntetAyarlariForm(openedWith);
                _antetForm = form;
                form.ShowInTaskbar = false;
                // Live preview: each change clones the window's CurrentSettings into
                // _antetSettings and repaints the canvas, without touching the drawing.
                form.PreviewSettingsChanged += delegate
                {
                    if (form.IsDisposed) return;
                    TunelAntetSettings preview = form.CurrentSettings ?? new TunelAntetSettings();
                    _antetSettings = preview.Clone();
                    if (!IsDisposed && _canvas != null && !_canvas.IsDisposed)
                    {
                        _canvas.AntetSettings = _antetSettings;
                        _canvas.Invalidate();
                    }
                };
                form.FormClosed += delegate(object sender, FormClosedEventArgs e)
                {
                    TunelAntetAyarlariForm closed = sender as TunelAntetAyarlariForm;
                    try
                    {
                        // Only an OK close writes to the drawing; every other close, including
                        // closing the window from its title bar, takes the else branch and
                        // restores the opening snapshot.
                        if (closed != null && closed.DialogResult == DialogResult.OK)
                        {
                            TunelAntetSettings next = closed.ResultSettings ?? new TunelAntetSettings();
                            // previous is the opening snapshot, not a fresh read from the DWG as
                            // in ApplyCurrentPreviewToDwg.
                            TunelAntetSettings previous = openedWith.Clone();
                            try
                            {
                                int updated = 0;
                                // The document is locked because this handler runs from a modeless
                                // window, outside any command.
                                using (doc.LockDocument())
                                {
                                    updated = TunelKesitCizimKaydi.ApplyAntetToLatestWithinCurrentLock(doc, next, previous, doc.Editor);
                                    TunelKesitCizimKaydi.ApplySectionColorsToLatestWithinCurrentLock(doc, next, previous, doc.Editor);
                                    TunelAntetSettingsStore.SaveToDwg(doc.Database, next);
                                    TunelAntetSettingsStore.SaveSectionColorsToTunnelDwg(doc.Database, next);
                                }
                                if (_sectionColorsAppliedCallback != null)
                                {
                                    try { _sectionColorsAppliedCallback(next.Clone()); }
                                    catch { }
                                }
                                _antetSettings = next.Clone();
                                if (!IsDisposed && _canvas != null && !_canvas.IsDisposed)
                                {
                                    _canvas.AntetSettings = _antetSettings;
                                    _canvas.Invalidate();
                                }
                                ReloadFromDrawingRegistry(Math.Max(0, _sectionList.SelectedIndex));
                                doc.Editor.WriteMessage("\nTünel Antet Ayarları DWG'ye kaydedildi; " + updated + " kesite uygulandı ve önizleme yenilendi.");
                            }
                            catch (System.Exception ex)
                            {
                                try { doc.Editor.WriteMessage("\nAntet uygulama hatası: " + ex.ToString() + "\n"); }
                                catch { }
                                MessageBox.Show("Antet ayarları DWG'ye kaydedilemedi.\r\n\r\n" + ex.Message, "Antet Ayarları", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        else
                        {
                            _antetSettings = openedWith.Clone();
                            if (!IsDisposed && _canvas != null && !_canvas.IsDisposed)
                            {
                                _canvas.AntetSettings = _antetSettings;
                                _canvas.Invalidate();
                            }
                            try { doc.Editor.WriteMessage("\nTünel Antet Ayarları kapatıldı; canlı önizleme geri alındı."); }
                            catch { }
                        }
                    }
                    finally
                    {
                        // _antetForm is cleared only if it still refers to this window, so a newer
                        // window opened afterwards keeps its reference.
                        if (ReferenceEquals(_antetForm, closed)) _antetForm = null;
                    }
                };
                // Showing with this form as owner keeps the settings window above the preview.
                form.Show(this);
                form.BringToFront();
                form.Activate();
            }
            catch (System.Exception ex)
            {
                // If opening fails, the reference is dropped so the next click creates a fresh
                // window.
                _antetForm = null;
                try { doc.Editor.WriteMessage("\nTünel Antet Ayarları açılamadı: " + ex.Message); }
                catch { }
                MessageBox.Show("Antet Ayarları formu açılamadı.\r\n\r\n" + ex.Message,
                    "Antet Ayarları", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// async void runs from the button click; the guards below return before any UI change when
        /// there is no document, no section, an export already running, or the file dialog is
        /// cancelled.
        /// </summary>
        private async void ExportPdf()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (_sections.Count == 0)
            {
                MessageBox.Show("PDF oluşturulacak kesit bulunamadı.", "Tünel Kesit PDF",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A non-null token source means an earlier export has not finished its finally block
            // yet.
            if (_pdfCancellation != null)
            {
                MessageBox.Show("PDF oluşturma işlemi zaten devam ediyor.", "Tünel Kesit PDF",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string baseName = "Tunel";
            // The PDF name is based on the drawing name without extension; if that throws, "Tunel"
            // is kept.
            try { baseName = Path.GetFileNameWithoutExtension(doc.Name); }
            catch { }
            string path;
            if (!TunelKesitPdfExporter.TryChooseOutputPath(this, baseName, out path)) return;

            _pdfCancellation = new CancellationTokenSource();
            _pdfButton.Enabled = false;
            _pdfStatusPanel.Visible = true;
            _pdfProgressBar.Minimum = 0;
            // The bar starts with one step per section and is resized to the exporter's own
            // TotalPages once progress arrives.
            _pdfProgressBar.Maximum = Math.Max(1, _sections.Count);
            _pdfProgressBar.Value = 0;
            _pdfProgressLabel.Text = "Hazırlanıyor...";
            _pdfCancelButton.Enabled = true;

            // Progress<T> is created on the UI thread, so this handler runs there and may touch
            // controls; reports arriving after the form is disposed are ignored.
            IProgress<TunelPdfExportProgress> progress = new Progress<TunelPdfExportProgress>(delegate(TunelPdfExportProgress p)
            {
                if (p == null || IsDisposed) return;
                int max = Math.Max(1, p.TotalPages);
                if (_pdfProgressBar.Maximum != max)
                    _pdfProgressBar.Maximum = max;
                // CompletedPages is clamped into the bar's range so an out-of-range report doesn't
                // throw from setting Value.
                _pdfProgressBar.Value = Math.Max(_pdfProgressBar.Minimum, Math.Min(_pdfProgressBar.Maximum, p.CompletedPages));

                string label;
                if (!string.IsNullOrWhiteSpace(p.Message))
                    label = p.Message;
                else
                    label = p.CompletedPages + " / " + p.TotalPages;
                _pdfProgressLabel.Text = label;
            });

            TunelPdfExportResult result;
            try
            {
                doc.Editor.WriteMessage("\nTünel PDF arka planda oluşturuluyor: " + _sections.Count + " sayfa...\n");
                // The export receives the list and the settings object by reference; the awaited
                // continuation resumes on the UI thread.
                result = await TunelKesitPdfExporter.ExportLandscapePdfAsync(
                    _sections, _antetSettings, path, progress, _pdfCancellation.Token);
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a failed, not-cancelled result so the reporting below
                // handles every outcome in one place.
                result = new TunelPdfExportResult { Success = false, Cancelled = false, OutputPath = path, Error = ex.Message };
            }
            finally
            {
                // The source is disposed and nulled before the UI resets, so the busy check allows
                // a new export; the cancel button is re-enabled because a cancel click had
                // disabled it.
                if (_pdfCancellation != null) _pdfCancellation.Dispose();
                _pdfCancellation = null;
                if (!IsDisposed && !Disposing)
                {
                    _pdfButton.Enabled = true;
                    _pdfCancelButton.Enabled = true;
                    _pdfStatusPanel.Visible = false;
                }
            }

            // If the form was closed during the export, cancellation was already requested by
            // FormClosed and nothing is reported.
            if (IsDisposed || Disposing)
                return;

            if (result != null && result.Success)
            {
                MessageBox.Show(_sections.Count + " kesit tek PDF dosyasında, her kesit ayrı A4 landscape sayfa olacak şekilde oluşturuldu.\r\n\r\n" + result.OutputPath,
                    "Tünel Kesit PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                try { doc.Editor.WriteMessage("\nTünel PDF tamamlandı: " + result.OutputPath + "\n"); }
                catch { }
            }
            else if (result != null && result.Cancelled)
            {
                try { doc.Editor.WriteMessage("\nTünel PDF oluşturma iptal edildi.\n"); }
                catch { }
            }
            else if (result != null && !string.IsNullOrWhiteSpace(result.Error))
            {
                MessageBox.Show("PDF oluşturulamadı.\r\n\r\n" + result.Error,
                    "Tünel Kesit PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowSelectedSection()
        {
            // An index outside the list, such as -1 while items are being replaced, is ignored.
            int index = _sectionList.SelectedIndex;
            if (index < 0 || index >= _sections.Count) return;
            SectionPreviewData data = _sections[index];
            // Settings are assigned before the data so the canvas draws the new section with the
            // current header settings.
            _canvas.AntetSettings = _antetSettings;
            _canvas.PreviewData = data;
            _counterLabel.Text = (index + 1) + " / " + _sections.Count;

            // Sections with drawing-object data show type, path and text counts and the grid; rows
            // of 0 display as 1. Others show design and measured areas formatted with the current
            // culture.
            if (data.HasDrawingObjectPreview)
            {
                _infoLabel.Text = data.DisplayName +
                    (string.IsNullOrWhiteSpace(data.TypeName) ? string.Empty : "    |    Tip: " + data.TypeName) +
                    "    |    Çizgi: " + data.DrawingPaths.Count +
                    "    |    Yazı: " + data.DrawingTexts.Count +
                    "    |    Grid: " + Math.Max(1, data.LayoutColumns) + "x" + Math.Max(1, data.LayoutRows);
            }
            else
            {
                _infoLabel.Text = data.DisplayName +
                    "    |    Tasarım Alanı: " + data.DesignArea.ToString("0.###") +
                    "    |    Ölçü Alanı: " + data.ActualArea.ToString("0.###");
            }

            // Runs last so the editors always reflect the section now on screen, including after
            // every reload.
            SyncHeightEditors(data);
        }
    }
}
