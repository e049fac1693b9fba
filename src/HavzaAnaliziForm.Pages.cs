/*
 * Builds the WinForms controls for the topographic analysis area of the form. BuildTopographicPage
 * creates the outer page: a header, a surface and outlet toolbar, a tab control and a status bar.
 * The tab control holds four tabs: the point-basin layout built here, plus the pages returned by
 * BuildFullSurfaceDrainagePage, BuildIntersectionAnalysisPage and BuildHydrologyManagerPage. Each
 * builder returns a Dock-filled TableLayoutPanel. Along the way it stores its interactive controls
 * in the form's fields, so button and change handlers can reach them later. The fields are only
 * set once the builder has run.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm
    {
        /// <summary>
        /// The root layout has four rows: a 66 px header, a 92 px toolbar, the tab control filling
        /// the remaining height, and a 42 px status bar. The point-basin controls are not placed in
        /// root directly; they are nested inside the first tab.
        /// </summary>
        private Control BuildTopographicPage()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

            var header = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font(Font.FontFamily, 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(25, 65, 105),
                Text = "Bağımsız topoğrafik havza, drenaj ağı ve su yolu analizi",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            root.Controls.Add(header, 0, 0);

            // The toolbar's first row holds, left to right: caption, surface combo, refresh
            // button, outlet-pick button and outlet label. The second row is a help label that
            // spans all five columns. The two percent columns split any leftover width 55/45
            // between the combo and the outlet label.
            var toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 2, Padding = new Padding(0) };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

            toolbar.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "TIN yüzeyi:",
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 8, 0)
            }, 0, 0);

            _cmbTopoSurface = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 10, 3, 10) };
            // A picked outlet point belongs to the surface it was picked on, so any surface change
            // discards it and resets the label before refreshing the info grid.
            _cmbTopoSurface.SelectedIndexChanged += (s, e) =>
            {
                _topoOutletPoint = null;
                // The null check is needed because _lblTopoOutlet is only assigned further down in
                // this method.
                if (_lblTopoOutlet != null) _lblTopoOutlet.Text = "Seçilmedi";
                RefreshTopographicInfo();
                // Passes true only when the change does not come from loading surfaces and the
                // form is visible. Programmatic repopulation of the combo therefore calls the
                // defaults routine with false.
                ApplyAutomaticTopographicDefaults(!_loadingTopographicSurfaces && Visible);
            };
            toolbar.Controls.Add(_cmbTopoSurface, 1, 0);

            _btnTopoRefresh = CreateButton("Yenile", BtnTopoRefresh_Click);
            toolbar.Controls.Add(_btnTopoRefresh, 2, 0);

            _btnTopoPickOutlet = CreateButton("Noktasal Çıkış Seç", BtnTopoPickOutlet_Click);
            toolbar.Controls.Add(_btnTopoPickOutlet, 3, 0);

            _lblTopoOutlet = CreateValueLabel("Seçilmedi");
            toolbar.Controls.Add(_lblTopoOutlet, 4, 0);

            var help = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                ForeColor = Color.DimGray,
                Text = "Tüm Yüzey Drenajı için yalnızca TIN yüzeyini seçin. Noktasal Havza için ayrıca çıkış noktası belirleyin.",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            toolbar.SetColumnSpan(help, 5);
            toolbar.Controls.Add(help, 0, 1);

            root.Controls.Add(toolbar, 0, 1);

            // The two outer 50% columns take equal shares of the spare width, which centres the
            // 245 px and 310 px button columns between them.
            var actionBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Padding = new Padding(0, 5, 0, 5) };
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 245));
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            _btnTopoWaterdrop = CreateButton("Su Akış Yolunu Çiz", BtnTopoWaterdrop_Click);
            _btnTopoCatchment = CreateButton("TOPOĞRAFİK HAVZAYI OLUŞTUR", BtnTopoCatchment_Click);
            // The new font is built from the form's Font, so only the weight differs from the
            // other buttons.
            _btnTopoCatchment.Font = new Font(Font, FontStyle.Bold);

            actionBar.Controls.Add(_btnTopoWaterdrop, 1, 0);
            actionBar.Controls.Add(_btnTopoCatchment, 2, 0);

            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 500,
                FixedPanel = FixedPanel.Panel1
            };
            // The flag makes the resize handler apply the splitter position once, and then leave
            // any position the user drags to alone.
            var splitterDistanceApplied = false;
            split.SizeChanged += (s, e) =>
            {
                // A 500 px left panel only fits once the container is wider than 500 plus the
                // splitter width plus Panel2MinSize. With WinForms defaults of 4 and 25, this
                // means a width above 529. Until then the handler does nothing and waits for a
                // later resize.
                if (splitterDistanceApplied || split.Width <= 500 + split.SplitterWidth + split.Panel2MinSize) return;
                split.SplitterDistance = 500;
                splitterDistanceApplied = true;
            };

            _gridTopoInfo = CreateBaseGrid();
            // CellSelect lets a single value cell be selected, rather than a whole property row.
            _gridTopoInfo.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _gridTopoInfo.Columns.Add(CreateTextColumn("Property", "Bilgi", 205, true));
            _gridTopoInfo.Columns.Add(CreateTextColumn("Value", "Değer", 270, true));
            // Panel1 is the fixed panel, so the info grid keeps its width when the form is resized
            // and the instructions panel absorbs the change.
            split.Panel1.Controls.Add(_gridTopoInfo);

            var instructions = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SystemColors.Window,
                DetectUrls = false,
                Text =
                    "KULLANIM\n\n" +
                    "1. TIN yüzeyini seçin.\n" +
                    "2. Çıkış noktasını yüzey üzerindeki akış hattında seçin.\n" +
                    "3. Önce Su Akış Yolunu Çiz ile akışın doğru noktaya ulaştığını kontrol edin.\n" +
                    "4. Topoğrafik Havzayı Oluştur düğmesine basın.\n" +
                    "5. Civil 3D penceresinde aynı yüzeyi, havza grubunu, stili, akış katsayısını ve konsantrasyon süresi yöntemini belirleyin.\n\n" +
                    "SONUÇ\n\n" +
                    "Civil 3D; çıkış noktasına ulaşan doğal toplama alanının sınırını, alanını ve isteğe bağlı akış yolunu oluşturur. Yüzeyde çukur, düz üçgen veya hatalı üçgenleme varsa önce yüzeyi düzeltmek gerekebilir."
            };
            split.Panel2.Controls.Add(instructions);

            var topographicLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0)
            };
            topographicLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            topographicLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            topographicLayout.Controls.Add(actionBar, 0, 0);
            topographicLayout.Controls.Add(split, 0, 1);

            // Only the first tab uses the layout built above. The other three tabs take whatever
            // control their builder returns, so those builders also run here and assign their own
            // fields.
            _topoMethodTabs = new TabControl { Dock = DockStyle.Fill };
            var pointBasinTab = new TabPage("Noktasal Havza");
            var fullSurfaceTab = new TabPage("Tüm Yüzey Drenajı");
            var intersectionTab = new TabPage("Yol / Obje Kesişimleri");
            var hydrologyTab = new TabPage("Analiz Yöneticisi");
            pointBasinTab.Controls.Add(topographicLayout);
            fullSurfaceTab.Controls.Add(BuildFullSurfaceDrainagePage());
            intersectionTab.Controls.Add(BuildIntersectionAnalysisPage());
            hydrologyTab.Controls.Add(BuildHydrologyManagerPage());
            _topoMethodTabs.TabPages.Add(pointBasinTab);
            _topoMethodTabs.TabPages.Add(fullSurfaceTab);
            _topoMethodTabs.TabPages.Add(intersectionTab);
            _topoMethodTabs.TabPages.Add(hydrologyTab);
            // Index 1 is the second tab added, "Tüm Yüzey Drenajı", so the page opens on
            // full-surface drainage rather than the point-basin tab.
            _topoMethodTabs.SelectedIndex = 1;
            root.Controls.Add(_topoMethodTabs, 0, 2);

            // The status label is kept in a field so later steps can replace this initial prompt.
            // AutoEllipsis trims long messages to the single line.
            _lblTopoStatus = new Label
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(245, 248, 252),
                ForeColor = Color.FromArgb(35, 70, 110),
                Text = "Önce TIN yüzeyini ve çıkış noktasını seçin.",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                AutoEllipsis = true
            };
            root.Controls.Add(_lblTopoStatus, 0, 3);

            return root;
        }

        /// <summary>
        /// The layout has three rows: an 82 px command bar, the results grid filling the middle,
        /// and a 43 px help line. The command bar has six columns, and only the object-count label
        /// stretches; the others keep fixed widths.
        /// </summary>
        private Control BuildIntersectionAnalysisPage()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(7) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));

            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 315));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));

            _btnPickIntersectionObjects = CreateButton("Yol / Objeleri Seç", BtnPickIntersectionObjects_Click);
            _lblIntersectionObjects = CreateValueLabel("Seçilmedi");
            _btnAnalyzeIntersections = CreateButton("KESİŞİMLERİ BUL", BtnAnalyzeIntersections_Click);
            _btnAnalyzeIntersections.Font = new Font(Font, FontStyle.Bold);
            _btnExportIntersections = CreateButton("CSV'ye Aktar", BtnExportIntersections_Click);
            _btnClearIntersections = CreateButton("Temizle", BtnClearIntersections_Click);

            // WrapContents is false, so the caption and the three checkboxes stay on one line
            // inside their fixed 315 px column.
            var flowOptions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(4, 14, 0, 0)
            };
            // All three checkboxes start checked, so every stream class named in the labels is
            // included until the user clears one.
            _chkIntersectMainStreams = new CheckBox { AutoSize = true, Checked = true, Text = "Ana", Margin = new Padding(3, 3, 9, 3) };
            _chkIntersectNormalStreams = new CheckBox { AutoSize = true, Checked = true, Text = "Normal", Margin = new Padding(3, 3, 9, 3) };
            _chkIntersectSubStreams = new CheckBox { AutoSize = true, Checked = true, Text = "Alt" };
            flowOptions.Controls.Add(new Label { AutoSize = true, Text = "Su yolu:", ForeColor = Color.DimGray, Margin = new Padding(3, 4, 5, 3) });
            flowOptions.Controls.Add(_chkIntersectMainStreams);
            flowOptions.Controls.Add(_chkIntersectNormalStreams);
            flowOptions.Controls.Add(_chkIntersectSubStreams);

            // The analyze and export buttons start disabled, so they cannot be pressed until some
            // other step sets Enabled again. Clear and object picking are available from the
            // start.
            _btnAnalyzeIntersections.Enabled = false;
            _btnExportIntersections.Enabled = false;

            top.Controls.Add(_btnPickIntersectionObjects, 0, 0);
            top.Controls.Add(_lblIntersectionObjects, 1, 0);
            top.Controls.Add(flowOptions, 2, 0);
            top.Controls.Add(_btnAnalyzeIntersections, 3, 0);
            top.Controls.Add(_btnExportIntersections, 4, 0);
            top.Controls.Add(_btnClearIntersections, 5, 0);
            root.Controls.Add(top, 0, 0);

            // The grid gets eleven columns. The first argument of each CreateTextColumn call is
            // the column name, which code can use to find cells. The second is the header the user
            // sees.
            _gridIntersections = CreateBaseGrid();
            _gridIntersections.Columns.Add(CreateTextColumn("Source", "Seçilen Obje", 105, true));
            _gridIntersections.Columns.Add(CreateTextColumn("Distance", "Obje Mesafesi", 112, true));
            _gridIntersections.Columns.Add(CreateTextColumn("Level", "Su Yolu Sınıfı", 112, true));
            _gridIntersections.Columns.Add(CreateTextColumn("Reach", "Akış Kolu", 82, true));
            _gridIntersections.Columns.Add(CreateTextColumn("Basin", "Havza", 82, true));
            _gridIntersections.Columns.Add(CreateTextColumn("X", "X", 102, true));
            _gridIntersections.Columns.Add(CreateTextColumn("Y", "Y", 102, true));
            _gridIntersections.Columns.Add(CreateTextColumn("Z", "Z", 82, true));
            _gridIntersections.Columns.Add(CreateTextColumn("DrainArea", "Drenaj (m²)", 112, true));
            _gridIntersections.Columns.Add(CreateTextColumn("DrainHa", "Drenaj (ha)", 92, true));
            _gridIntersections.Columns.Add(CreateTextColumn("Strahler", "Strahler", 72, true));
            // Double-clicking a result row is routed to GridIntersections_CellDoubleClick.
            _gridIntersections.CellDoubleClick += GridIntersections_CellDoubleClick;
            root.Controls.Add(_gridIntersections, 0, 1);

            var help = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Aktif analizde çizilmiş su yollarıyla kesişen yol, demiryolu, kanal veya diğer Curve objelerini bulur. Sonuçlar menfez konumu ve memba drenaj alanı ön incelemesinde kullanılabilir.",
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0),
                AutoEllipsis = true
            };
            root.Controls.Add(help, 0, 2);
            return root;
        }

        /// <summary>
        /// The page has two rows: the tree fills the height, and a 60 px strip at the bottom holds
        /// the help text and five buttons.
        /// </summary>
        private Control BuildHydrologyManagerPage()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(7) };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));

            // CheckBoxes adds a tick box to each node, which AfterCheck reacts to. HideSelection
            // false keeps the selected node highlighted while focus moves to the buttons below.
            _treeHydrologyManager = new TreeView
            {
                Dock = DockStyle.Fill,
                CheckBoxes = true,
                HideSelection = false,
                FullRowSelect = true,
                ShowNodeToolTips = true
            };
            _treeHydrologyManager.AfterCheck += TreeHydrologyManager_AfterCheck;
            _treeHydrologyManager.AfterSelect += TreeHydrologyManager_AfterSelect;
            // Besides ticking nodes, selecting a node and double-clicking a node are handled
            // separately.
            _treeHydrologyManager.NodeMouseDoubleClick += TreeHydrologyManager_NodeMouseDoubleClick;
            root.Controls.Add(_treeHydrologyManager, 0, 0);

            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, Padding = new Padding(0, 4, 0, 0) };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The loop runs for i = 1 to 5 and adds five fixed 145 px columns after the single
            // percent column. That gives six columns: column 0 for the label and columns 1 to 5
            // for the buttons added below.
            for (int i = 1; i < 6; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            // The help label sits in the stretching column 0, so it is the only part that shrinks
            // on narrow forms. AutoEllipsis cuts its text rather than wrapping it.
            actions.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "İşaret kutuları DWG görünürlüğünü yönetir; çift tıklama seçili sonuca yaklaşır.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray, AutoEllipsis = true }, 0, 0);
            // These five buttons are created inline and not kept in fields, so nothing else in
            // this file can reach them after construction.
            actions.Controls.Add(CreateButton("Yenile", BtnHydrologyManagerRefresh_Click), 1, 0);
            actions.Controls.Add(CreateButton("Seçilene Yaklaş", BtnHydrologyManagerZoom_Click), 2, 0);
            actions.Controls.Add(CreateButton("Görünürlük", BtnHydrologyManagerVisibility_Click), 3, 0);
            actions.Controls.Add(CreateButton("CSV Raporu", BtnHydrologyManagerReport_Click), 4, 0);
            actions.Controls.Add(CreateButton("Analizi Sil", BtnHydrologyManagerDelete_Click), 5, 0);
            root.Controls.Add(actions, 0, 1);
            return root;
        }
    }
}
