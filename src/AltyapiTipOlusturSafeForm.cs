/*
 * Implements an AutoCAD-hosted WinForms dialog with two tabs, one that creates a pipe type and one
 * that creates a manhole type from geometry picked in the drawing. Each pick button hides the form
 * and prompts through the active document's Editor. The picked ObjectIds, custom-solid lists,
 * reference points and measured heights are kept in fields, and status labels are updated to
 * match. The manhole tab can also read invert and cover levels from an existing manhole block,
 * draw experimental assembly previews and delete them, and report which part of the previewed
 * manhole each loaded invert falls in. The create buttons validate the stored fields, then call
 * CircleToPipeBlock and, for manholes, the experimental assembly repository. On success they set
 * CreatedBlockName and close the dialog with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// Callers read DialogResult and CreatedBlockName after the dialog closes. Neither create
    /// button closes the form on failure: the error is shown and the form stays open so the user
    /// can retry.
    /// </summary>
    internal sealed class AltyapiTipOlusturSafeForm : Form
    {
        /// <summary>
        /// These action buttons are assigned while BuildManholeTab runs, not at declaration, so
        /// every Update*Ui method checks them for null before setting Enabled.
        /// </summary>
        Button _btnSelectBodyBoundary;
        Button _btnSelectCoverBoundary;
        Button _btnSelectLowerSolid;
        Button _btnClearLowerSolid;
        Button _btnSelectCoverSolid;
        Button _btnClearCoverSolid;

        /// <summary>
        /// Holds the block name returned by CircleToPipeBlock. It stays null until a create call
        /// succeeds. CreateManhole sets it before saving the assembly definition, so it can hold a
        /// name even when that later save throws and the form stays open.
        /// </summary>
        public string CreatedBlockName { get; private set; }

        /// <summary>
        /// ObjectId.Null means nothing has been picked yet. CreatePipe refuses to run while this is
        /// null.
        /// </summary>
        ObjectId _pipeSourceId = ObjectId.Null;
        /// <summary>
        /// Lower-part boundary of the manhole. Both the assembly preview and CreateManhole require
        /// it before doing anything else.
        /// </summary>
        ObjectId _manholeSourceId = ObjectId.Null;
        /// <summary>
        /// The body boundary only matters when the "body same as lower" box is cleared. It is still
        /// passed on unchanged when the box is ticked, so the flag decides whether it is used.
        /// </summary>
        ObjectId _previewBodySourceId = ObjectId.Null;
        /// <summary>
        /// Like the body boundary, this is only required when the cover is enabled and not marked
        /// as the same section as the body.
        /// </summary>
        ObjectId _previewCoverSourceId = ObjectId.Null;
        /// <summary>
        /// Each successful solid selection replaces this list completely, and
        /// ClearCustomSolidTemplate empties it. CreateManhole passes a copy, so later picks do not
        /// alter a saved selection.
        /// </summary>
        readonly List<ObjectId> _lowerCustomSolidIds = new List<ObjectId>();
        readonly List<ObjectId> _coverCustomSolidIds = new List<ObjectId>();
        /// <summary>
        /// Only the plan X and Y of the picked centre are stored; Z is always set to 0. The
        /// vertical size travels separately in the measured height.
        /// </summary>
        Point3d _lowerCustomReferencePoint = Point3d.Origin;
        Point3d _coverCustomReferencePoint = Point3d.Origin;
        /// <summary>
        /// NaN means "no custom solid measured". ClearCustomSolidTemplate resets it to NaN but
        /// leaves the reference point as it was.
        /// </summary>
        double _lowerCustomMeasuredHeight = double.NaN;
        double _coverCustomMeasuredHeight = double.NaN;
        /// <summary>
        /// Written when levels are loaded from an existing manhole, together with its name and
        /// inverts.
        /// </summary>
        ObjectId _previewExistingManholeId = ObjectId.Null;
        /// <summary>
        /// Sorted ascending invert elevations of the pipes connected to the loaded manhole.
        /// BuildPreviewConnectionReport returns an empty string while this list is empty.
        /// </summary>
        readonly List<double> _previewConnectedInvertZs = new List<double>();
        /// <summary>
        /// Used as the heading of the level status text and the connection report. It falls back to
        /// a generic label when blank.
        /// </summary>
        string _previewExistingManholeName = string.Empty;

        readonly TabControl _tabs = new TabControl();
        readonly Label _pipeStatus = MakeStatusLabel();
        readonly Label _manholeStatus = MakeStatusLabel();
        readonly Label _previewBodyStatus = MakeStatusLabel();
        readonly Label _previewCoverStatus = MakeStatusLabel();
        readonly Label _previewLevelStatus = MakeStatusLabel();
        readonly Label _lowerCustomSolidStatus = MakeStatusLabel();
        readonly Label _coverCustomSolidStatus = MakeStatusLabel();
        /// <summary>
        /// Each standard/custom radio pair is placed in its own FlowLayoutPanel by
        /// MakeSolidModePanel. RadioButton exclusivity works per parent container, so the lower
        /// pair and the cover pair toggle independently.
        /// </summary>
        readonly RadioButton _lowerUseStandardSolid = new RadioButton { Text = "Standart üret", Checked = true, AutoSize = true };
        readonly RadioButton _lowerUseCustomSolid = new RadioButton { Text = "Özel solid kullan", Checked = false, AutoSize = true };
        readonly RadioButton _coverUseStandardSolid = new RadioButton { Text = "Standart üret", Checked = true, AutoSize = true };
        readonly RadioButton _coverUseCustomSolid = new RadioButton { Text = "Özel solid kullan", Checked = false, AutoSize = true };
        /// <summary>
        /// Whole millimetres from 1 to 100000. Picking pipe geometry overwrites this with the
        /// rounded approximate diameter.
        /// </summary>
        readonly NumericUpDown _pipeDiameter = MakeNumber(200, 1, 100000, 0);
        readonly TextBox _pipeMaterial = new TextBox { Text = "PVC" };
        readonly TextBox _pipeType = new TextBox { Text = "P" };
        readonly TextBox _manholeName = new TextBox();
        readonly CheckBox _previewBodySameAsLower = new CheckBox { Text = "Gövde = Alt Parça kesiti", Checked = true, AutoSize = true };
        readonly CheckBox _previewCoverEnabled = new CheckBox { Text = "Kapak / Üst Geçiş parçası var", Checked = false, AutoSize = true };
        readonly CheckBox _previewCoverSameAsBody = new CheckBox { Text = "Kapak = Gövde kesiti", Checked = true, AutoSize = true };
        /// <summary>
        /// Heights and elevations below are in metres with three decimals. Heights must be at least
        /// 0.001, offsets cannot be negative, and elevations may range from -100000 to 100000.
        /// </summary>
        readonly NumericUpDown _previewLowerHeight = MakeNumber(0.5m, 0.001m, 1000m, 3);
        readonly NumericUpDown _previewLowestInvert = MakeNumber(0m, -100000m, 100000m, 3);
        readonly NumericUpDown _previewInvertBottomOffset = MakeNumber(0.2m, 0m, 1000m, 3);
        readonly NumericUpDown _previewCoverTop = MakeNumber(3.0m, -100000m, 100000m, 3);
        readonly NumericUpDown _previewCoverHeight = MakeNumber(0.2m, 0.001m, 1000m, 3);

        /// <summary>
        /// Sets the window size, DPI scaling and scrolling, then builds every control. Nothing
        /// touches the drawing until a button is pressed.
        /// </summary>
        public AltyapiTipOlusturSafeForm()
        {
            Text = "Altyapı Tip Oluştur - Boru / Baca";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(1280, 840);
            MinimumSize = new System.Drawing.Size(1180, 760);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = true;
            BuildUi();
        }

        /// <summary>
        /// Builds a three-row root layout: a fixed 72 px info strip, the tab control filling the
        /// remaining height, and a fixed 56 px bar for the cancel button.
        /// </summary>
        void BuildUi()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 3 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));

            var info = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Text = "Önce BORU veya BACA sekmesini seçin. Geometri seçimleri bu pencerenin içindeki butonlardan yapılır.\r\nBu güvenli sürüm mevcut çalışan block ve solid üretim mantığını değiştirmez."
            };
            root.Controls.Add(info, 0, 0);

            _tabs.Dock = DockStyle.Fill;
            _tabs.TabPages.Add(BuildPipeTab());
            _tabs.TabPages.Add(BuildManholeTab());
            root.Controls.Add(_tabs, 0, 1);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0,8,0,0) };
            var cancel = new Button { Text = "İPTAL", Width = 120, Height = 38 };
            // Cancel only closes with DialogResult.Cancel. CreatedBlockName keeps whatever value
            // it had.
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);
        }

        /// <summary>
        /// Builds a six-row grid: the geometry pick, diameter, material, type, a note spanning all
        /// three columns, and the create button in the last, taller row.
        /// </summary>
        TabPage BuildPipeTab()
        {
            var tab = new TabPage("BORU TİPİ");
            var grid = CreateGrid(6);

            grid.Controls.Add(MakeCellLabel("Boru kesit geometrisi"), 0, 0);
            grid.Controls.Add(_pipeStatus, 1, 0);
            var select = MakeSelectButton("ÇEMBER / POLYLINE SEÇ");
            // The lambda passes the instance field by ref, so SelectGeometry writes the picked id
            // straight into _pipeSourceId. The true flag makes the pipe pick also update the
            // diameter box. All manhole picks pass false.
            select.Click += (s, e) => SelectGeometry(ref _pipeSourceId, _pipeStatus,
                "Boru tipi için Circle veya kapalı Polyline seçin", true);
            grid.Controls.Add(select, 2, 0);

            grid.Controls.Add(MakeCellLabel("Boru çapı (mm)"), 0, 1);
            _pipeDiameter.Dock = DockStyle.Left;
            grid.Controls.Add(_pipeDiameter, 1, 1);

            grid.Controls.Add(MakeCellLabel("Materyal"), 0, 2);
            _pipeMaterial.Dock = DockStyle.Fill;
            grid.Controls.Add(_pipeMaterial, 1, 2);

            grid.Controls.Add(MakeCellLabel("Tip / sınıf"), 0, 3);
            _pipeType.Dock = DockStyle.Fill;
            grid.Controls.Add(_pipeType, 1, 3);

            var note = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Text = "Boru blocku mevcut çalışan CircleToPipeBlock motoruyla oluşturulur."
            };
            grid.Controls.Add(note, 0, 4);
            grid.SetColumnSpan(note, 3);

            var create = new Button
            {
                Text = "BORU TİPİNİ OLUŞTUR",
                Width = 260,
                Height = 42,
                Anchor = AnchorStyles.Left
            };
            // CreatePipe validates the stored pick and text fields before calling the pipe engine.
            create.Click += CreatePipe;
            grid.Controls.Add(create, 1, 5);
            tab.Controls.Add(grid);
            return tab;
        }

        /// <summary>
        /// Builds a two-column card layout: 2D boundary cards on the left and 3D solid cards on the
        /// right, row by row for lower part, body and cover. Below them sit a full-width
        /// levels/preview card and a full-width action bar. All of it lives in an auto-sized panel
        /// inside a scrolling host, so tall content scrolls instead of being clipped.
        /// </summary>
        TabPage BuildManholeTab()
        {
            var tab = new TabPage("BACA TİPİ") { Padding = new Padding(4) };
            var scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = System.Drawing.SystemColors.Control };
            var mainPanel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 7, Padding = new Padding(12) };
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Every one of the seven rows is auto-sized, so each row's height follows the taller
            // of its two cards.
            for (int i = 0; i < 7; i++) mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var nameCard = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, Padding = new Padding(4, 2, 4, 10) };
            nameCard.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            nameCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            nameCard.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
            nameCard.Controls.Add(MakeCellLabel("Baca tipi adı"), 0, 0);
            _manholeName.Dock = DockStyle.Fill;
            nameCard.Controls.Add(_manholeName, 1, 0);
            nameCard.Controls.Add(new Label { Text = "2B sınırlar bağlantı hesabının otoritesidir; 3B custom solidler yalnız fiziksel modeli değiştirir.", Dock = DockStyle.Fill, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = System.Drawing.SystemColors.GrayText, Padding = new Padding(8, 0, 0, 0) }, 2, 0);
            mainPanel.Controls.Add(nameCard, 0, 0);
            mainPanel.SetColumnSpan(nameCard, 2);

            mainPanel.Controls.Add(MakeSectionHeader("2B SINIRLAR"), 0, 1);
            mainPanel.Controls.Add(MakeSectionHeader("3B SOLID MODELLERİ"), 1, 1);

            var lowerBoundary2B = MakeCardGrid(2);
            var selectLower = MakeSelectButton("ALT PARÇA SINIRINI SEÇ");
            // Stores the lower boundary in _manholeSourceId. The false flag keeps the pipe
            // diameter box untouched.
            selectLower.Click += (s, e) => SelectGeometry(ref _manholeSourceId, _manholeStatus,
                "Baca Alt Parça / Alt Hazne sınırı için Circle veya kapalı Polyline seçin", false);
            AddCardRow(lowerBoundary2B, 0, "Sınır", _manholeStatus, selectLower);
            // This standard height is later sent as LowerHeight to both the preview and the saved
            // assembly definition, whichever solid mode is chosen.
            _previewLowerHeight.Dock = DockStyle.Left; AddCardRow(lowerBoundary2B, 1, "Standart H (m)", _previewLowerHeight, null);
            mainPanel.Controls.Add(BuildManholeBoundaryCard("ALT PARÇA", lowerBoundary2B), 0, 2);

            var lowerSolid3D = MakeCardGrid(3);
            var lowerModeHost = MakeSolidModePanel(_lowerUseStandardSolid, _lowerUseCustomSolid);
            AddCardRow(lowerSolid3D, 0, "Model", lowerModeHost, null);
            _btnSelectLowerSolid = MakeSelectButton("SOLID(LER) SEÇ");
            // The bool argument selects which template, lower (true) or cover (false), the picked
            // solids are stored into.
            _btnSelectLowerSolid.Click += (s, e) => SelectCustomSolidTemplate(true);
            AddCardRow(lowerSolid3D, 1, "Seçim", _lowerCustomSolidStatus, _btnSelectLowerSolid);
            _btnClearLowerSolid = MakeSelectButton("SEÇİMİ TEMİZLE");
            _btnClearLowerSolid.Click += (s, e) => ClearCustomSolidTemplate(true);
            AddCardRow(lowerSolid3D, 2, "", new Label { Dock = DockStyle.Fill }, _btnClearLowerSolid);
            mainPanel.Controls.Add(BuildManholeSolidCard("ALT PARÇA", lowerSolid3D), 1, 2);

            var bodyBoundary2B = MakeCardGrid(2);
            _previewBodySameAsLower.Dock = DockStyle.Fill;
            AddCardRow(bodyBoundary2B, 0, "Kesit", _previewBodySameAsLower, null);
            _btnSelectBodyBoundary = MakeSelectButton("GÖVDE SINIRINI SEÇ");
            _btnSelectBodyBoundary.Click += (s, e) => SelectGeometry(ref _previewBodySourceId, _previewBodyStatus,
                "Baca Gövde sınırı için Circle veya kapalı Polyline seçin", false);
            AddCardRow(bodyBoundary2B, 1, "Ayrı sınır", _previewBodyStatus, _btnSelectBodyBoundary);
            mainPanel.Controls.Add(BuildManholeBoundaryCard("GÖVDE", bodyBoundary2B), 0, 3);

            var bodySolidNote = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Height = 88,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(10),
                Text = "Gövde, bağlı akar kotları ve kapak kotuna göre değişken yüksekliğe sahiptir.\r\nBu nedenle mevcut standart parametrik solid üretimi kullanılır."
            };
            mainPanel.Controls.Add(BuildManholeSolidCard("GÖVDE", bodySolidNote), 1, 3);

            var coverBoundary2B = MakeCardGrid(4);
            _previewCoverEnabled.Dock = DockStyle.Fill;
            AddCardRow(coverBoundary2B, 0, "Durum", _previewCoverEnabled, null);
            _previewCoverSameAsBody.Dock = DockStyle.Fill;
            AddCardRow(coverBoundary2B, 1, "Kesit", _previewCoverSameAsBody, null);
            _btnSelectCoverBoundary = MakeSelectButton("KAPAK SINIRINI SEÇ");
            _btnSelectCoverBoundary.Click += (s, e) => SelectGeometry(ref _previewCoverSourceId, _previewCoverStatus,
                "Baca Kapak / Üst Geçiş sınırı için Circle veya kapalı Polyline seçin", false);
            AddCardRow(coverBoundary2B, 2, "Ayrı sınır", _previewCoverStatus, _btnSelectCoverBoundary);
            _previewCoverHeight.Dock = DockStyle.Left; AddCardRow(coverBoundary2B, 3, "Standart H (m)", _previewCoverHeight, null);
            mainPanel.Controls.Add(BuildManholeBoundaryCard("KAPAK / ÜST GEÇİŞ", coverBoundary2B), 0, 4);

            var coverSolid3D = MakeCardGrid(3);
            var coverModeHost = MakeSolidModePanel(_coverUseStandardSolid, _coverUseCustomSolid);
            AddCardRow(coverSolid3D, 0, "Model", coverModeHost, null);
            _btnSelectCoverSolid = MakeSelectButton("SOLID(LER) SEÇ");
            _btnSelectCoverSolid.Click += (s, e) => SelectCustomSolidTemplate(false);
            AddCardRow(coverSolid3D, 1, "Seçim", _coverCustomSolidStatus, _btnSelectCoverSolid);
            _btnClearCoverSolid = MakeSelectButton("SEÇİMİ TEMİZLE");
            _btnClearCoverSolid.Click += (s, e) => ClearCustomSolidTemplate(false);
            AddCardRow(coverSolid3D, 2, "", new Label { Dock = DockStyle.Fill }, _btnClearCoverSolid);
            mainPanel.Controls.Add(BuildManholeSolidCard("KAPAK / ÜST GEÇİŞ", coverSolid3D), 1, 4);

            var previewCard = MakeCardGrid(4);
            _previewLowestInvert.Dock = DockStyle.Left;
            var loadLevels = MakeSelectButton("MEVCUT BACADAN KOTLARI AL");
            // Reads invert and cover levels from a picked manhole into the level fields below, and
            // fills the list used by the connection report.
            loadLevels.Click += LoadPreviewLevelsFromExistingManhole;
            AddCardRow(previewCard, 0, "En düşük bağlı akar Z", _previewLowestInvert, loadLevels);
            _previewInvertBottomOffset.Dock = DockStyle.Left; AddCardRow(previewCard, 1, "Akar → Alt Parça altı (m)", _previewInvertBottomOffset, _previewLevelStatus);
            _previewCoverTop.Dock = DockStyle.Left; AddCardRow(previewCard, 2, "Kapak / baca üst Z", _previewCoverTop, null);
            var previewActions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
            // The preview buttons are switched back to Dock None so they keep the fixed widths set
            // here inside the flow panel instead of stretching.
            var preview = MakeSelectButton("ASSEMBLY ÖNİZLE"); preview.Width = 220; preview.Dock = DockStyle.None; preview.Click += CreateAssemblyPreview;
            var deletePreview = MakeSelectButton("ÖNİZLEMELERİ SİL"); deletePreview.Width = 180; deletePreview.Dock = DockStyle.None; deletePreview.Click += DeleteAssemblyPreviews;
            previewActions.Controls.Add(preview); previewActions.Controls.Add(deletePreview);
            AddCardRow(previewCard, 3, "Önizleme", previewActions, null);
            var previewGroup = BuildManholeBoundaryCard("KOTLAR VE ASSEMBLY ÖNİZLEME", previewCard);
            mainPanel.Controls.Add(previewGroup, 0, 5);
            mainPanel.SetColumnSpan(previewGroup, 2);

            // Bottom action bar stays outside the two cards and under matching widths.
            var actionPanel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 8, 0, 8) };
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
            actionPanel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = System.Drawing.SystemColors.GrayText,
                Text = "Custom Alt Parça/Kapak sabit ölçüde saklanır; Z-scale yapılmaz. Sığmayan bacalarda standart solid korunur."
            }, 0, 0);
            var create = new Button
            {
                Text = "BACA TİPİNİ OLUŞTUR + ASSEMBLY TANIMINI KAYDET",
                Height = 46,
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font(Control.DefaultFont, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true,
            };
            create.Click += CreateManhole;
            actionPanel.Controls.Add(create, 1, 0);
            mainPanel.Controls.Add(actionPanel, 0, 6);
            mainPanel.SetColumnSpan(actionPanel, 2);

            // Handlers are attached only after every control exists. The three update calls then
            // set the initial enabled state once. Only the custom radios are wired, because
            // checking either radio in a pair unchecks the other, which raises CheckedChanged on
            // the custom one either way.
            _previewBodySameAsLower.CheckedChanged += (s, e) => UpdateBodyBoundaryUi();
            _previewCoverEnabled.CheckedChanged += (s, e) => UpdateCoverAssemblyUi();
            _previewCoverSameAsBody.CheckedChanged += (s, e) => UpdateCoverAssemblyUi();
            _lowerUseCustomSolid.CheckedChanged += (s, e) => UpdateLowerSolidUi();
            _coverUseCustomSolid.CheckedChanged += (s, e) => UpdateCoverAssemblyUi();
            UpdateBodyBoundaryUi();
            UpdateLowerSolidUi();
            UpdateCoverAssemblyUi();

            // Puts the manhole status labels into their unselected grey style. The pipe status
            // label keeps its plain look until something is picked.
            UpdateStatusAppearance(_manholeStatus, false);
            UpdateStatusAppearance(_previewBodyStatus, false);
            UpdateStatusAppearance(_previewCoverStatus, false);
            UpdateStatusAppearance(_lowerCustomSolidStatus, false);
            UpdateStatusAppearance(_coverCustomSolidStatus, false);

            scrollHost.Controls.Add(mainPanel);
            tab.Controls.Add(scrollHost);
            return tab;
        }

        /// <summary>
        /// Left-column card. It differs from BuildManholeSolidCard only in a larger right margin,
        /// which opens a gap toward the right-hand card. The bold GroupBox font is reset on row
        /// controls by AddCardRow.
        /// </summary>
        static GroupBox BuildManholeBoundaryCard(string title, Control content)
        {
            var card = new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Padding = new Padding(10),
                Margin = new Padding(5, 5, 10, 8),
                Font = new System.Drawing.Font(Control.DefaultFont, System.Drawing.FontStyle.Bold),
            };
            content.Dock = DockStyle.Top;
            card.Controls.Add(content);
            return card;
        }

        /// <summary>
        /// Right-column card, mirroring the margins of the boundary card so the two columns are
        /// spaced evenly.
        /// </summary>
        static GroupBox BuildManholeSolidCard(string title, Control content)
        {
            var card = new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Padding = new Padding(10),
                Margin = new Padding(10, 5, 5, 8),
                Font = new System.Drawing.Font(Control.DefaultFont, System.Drawing.FontStyle.Bold),
            };
            content.Dock = DockStyle.Top;
            card.Controls.Add(content);
            return card;
        }

        static Label MakeSectionHeader(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                Height = 34,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font(Control.DefaultFont, System.Drawing.FontStyle.Bold),
                Padding = new Padding(8,0,0,0),
                Margin = new Padding(5,2,5,4),
            };
        }

        /// <summary>
        /// Card body with a fixed 145 px label column, a stretching value column and a fixed 225 px
        /// action column. Every row is a fixed 50 px.
        /// </summary>
        static TableLayoutPanel MakeCardGrid(int rows)
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = rows,
                Padding = new Padding(2),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Fixed right column aligns every action button.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 225));
            for (int i = 0; i < rows; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            return grid;
        }

        /// <summary>
        /// Puts a label in column 0, the value in column 1 and the action in column 2. With no
        /// action, the value spans both right-hand columns. Each control's font is set back to the
        /// default because controls otherwise inherit the bold font of the GroupBox they sit in.
        /// </summary>
        static void AddCardRow(TableLayoutPanel grid, int row, string labelText, Control value, Control action)
        {
            grid.Controls.Add(MakeCellLabel(labelText), 0, row);
            if (value != null)
            {
                value.Font = Control.DefaultFont;
                value.Margin = new Padding(3, 6, 3, 6);
                grid.Controls.Add(value, 1, row);
                if (action == null) grid.SetColumnSpan(value, 2);
            }
            if (action != null)
            {
                action.Font = Control.DefaultFont;
                action.Margin = new Padding(3, 4, 3, 4);
                grid.Controls.Add(action, 2, row);
            }
        }

        /// <summary>
        /// Wraps one standard/custom pair in its own container so that pair's exclusivity stays
        /// separate from the other pair's.
        /// </summary>
        static FlowLayoutPanel MakeSolidModePanel(RadioButton standard, RadioButton custom)
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 4, 0, 0),
            };
            standard.Font = Control.DefaultFont;
            custom.Font = Control.DefaultFont;
            standard.Margin = new Padding(0, 4, 18, 0);
            custom.Margin = new Padding(0, 4, 0, 0);
            panel.Controls.Add(standard);
            panel.Controls.Add(custom);
            return panel;
        }

        /// <summary>
        /// With the body tied to the lower section, the separate body status and pick button are
        /// greyed out. Any previously picked body id is kept but not required.
        /// </summary>
        void UpdateBodyBoundaryUi()
        {
            bool sameAsLower = _previewBodySameAsLower.Checked;
            _previewBodyStatus.Enabled = !sameAsLower;
            if (_btnSelectBodyBoundary != null) _btnSelectBodyBoundary.Enabled = !sameAsLower;
        }

        /// <summary>
        /// The clear button is enabled only in custom mode with at least one stored solid. The
        /// standard height stays enabled because it is still sent on in custom mode.
        /// </summary>
        void UpdateLowerSolidUi()
        {
            bool useCustom = _lowerUseCustomSolid.Checked;
            _lowerCustomSolidStatus.Enabled = useCustom;
            if (_btnSelectLowerSolid != null) _btnSelectLowerSolid.Enabled = useCustom;
            if (_btnClearLowerSolid != null) _btnClearLowerSolid.Enabled = useCustom && _lowerCustomSolidIds.Count > 0;
            _previewLowerHeight.Enabled = true;
        }

        /// <summary>
        /// Worked case: cover enabled, "same as body" cleared, custom radio checked, no solids yet.
        /// The boundary pick is enabled, the solid pick is enabled and clear is disabled. With the
        /// cover disabled, every cover control except the enable box is greyed out.
        /// </summary>
        void UpdateCoverAssemblyUi()
        {
            bool enabled = _previewCoverEnabled.Checked;
            bool coverBoundaryNeeded = enabled && !_previewCoverSameAsBody.Checked;
            bool coverCustom = enabled && _coverUseCustomSolid.Checked;

            _previewCoverSameAsBody.Enabled = enabled;
            _previewCoverHeight.Enabled = enabled;
            _previewCoverStatus.Enabled = coverBoundaryNeeded;
            _coverUseStandardSolid.Enabled = enabled;
            _coverUseCustomSolid.Enabled = enabled;
            _coverCustomSolidStatus.Enabled = coverCustom;

            if (_btnSelectCoverBoundary != null) _btnSelectCoverBoundary.Enabled = coverBoundaryNeeded;
            if (_btnSelectCoverSolid != null) _btnSelectCoverSolid.Enabled = coverCustom;
            if (_btnClearCoverSolid != null) _btnClearCoverSolid.Enabled = coverCustom && _coverCustomSolidIds.Count > 0;
        }

        /// <summary>
        /// Re-applies the full status style each time. Only the text colour depends on the selected
        /// flag: normal text when selected, grey text otherwise.
        /// </summary>
        static void UpdateStatusAppearance(Label status, bool selected)
        {
            if (status == null) return;
            status.BorderStyle = BorderStyle.FixedSingle;
            status.Padding = new Padding(8, 0, 8, 0);
            status.BackColor = System.Drawing.SystemColors.Window;
            status.ForeColor = selected ? System.Drawing.SystemColors.ControlText : System.Drawing.SystemColors.GrayText;
            status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        }

        /// <summary>
        /// Hides the form and asks for one or more 3DSOLID entities, then a plan centre point. It
        /// opens each solid read-only to take the lowest and highest Z of their combined extents.
        /// Example: solids spanning Z 10.0–10.8 and 10.8–11.2 give H = 1.2. Cancelling either
        /// prompt returns early and keeps the previous template. The finally block brings the form
        /// back on every path.
        /// </summary>
        void SelectCustomSolidTemplate(bool lower)
        {
            var document = app.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            try
            {
                Hide();
                var options = new PromptSelectionOptions { MessageForAdding = lower ? "\nAlt Parça için bir veya daha fazla Solid3d seçin: " : "\nKapak için bir veya daha fazla Solid3d seçin: " };
                // The DXF start-code filter limits the selection set to 3DSOLID entities before
                // any object is opened.
                var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
                var selection = document.Editor.GetSelection(options, filter);
                if (selection.Status != PromptStatus.OK || selection.Value == null) return;

                var pointOptions = new PromptPointOptions(lower
                    ? "\nAlt Parça şablonunda PLANDA BACA MERKEZİNİ seçin (Z otomatik alınır): "
                    : "\nKapak şablonunda PLANDA BACA MERKEZİNİ seçin (Z otomatik alınır): ");
                var point = document.Editor.GetPoint(pointOptions);
                if (point.Status != PromptStatus.OK) return;

                var ids = new List<ObjectId>();
                // Seeded with opposite infinities so the first solid read always sets both bounds.
                double minZ = double.PositiveInfinity;
                double maxZ = double.NegativeInfinity;
                // The document is locked around the read transaction, the same
                // lock-then-transaction pattern this form uses whenever it opens a transaction
                // itself.
                using (document.LockDocument())
                using (var tr = document.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in selection.Value.GetObjectIds())
                    {
                        // Anything that does not open as a Solid3d is skipped and left out of the
                        // stored ids.
                        var solid = tr.GetObject(id, OpenMode.ForRead, false) as Solid3d;
                        if (solid == null) continue;
                        var extents = solid.GeometricExtents;
                        if (extents.MinPoint.Z < minZ) minZ = extents.MinPoint.Z;
                        if (extents.MaxPoint.Z > maxZ) maxZ = extents.MaxPoint.Z;
                        ids.Add(id);
                    }
                    tr.Commit();
                }
                double measuredHeight = maxZ - minZ;
                // If no solid was read, the bounds stay at +∞ and −∞, so the height is −∞ and this
                // check throws. A height of 1e-6 m or less is rejected too. The throw lands in the
                // catch below, before any field is changed, so the old template stays intact.
                if (ids.Count == 0 || double.IsNaN(measuredHeight) || double.IsInfinity(measuredHeight) || measuredHeight <= 1e-6)
                    throw new InvalidOperationException("Geçerli yükseklikte Solid3d seçilemedi.");

                if (lower)
                {
                    _lowerCustomSolidIds.Clear(); _lowerCustomSolidIds.AddRange(ids);
                    // Only the plan position of the picked centre is kept. The template's vertical
                    // extent is represented by the measured height.
                    _lowerCustomReferencePoint = new Point3d(point.Value.X, point.Value.Y, 0.0);
                    _lowerCustomMeasuredHeight = measuredHeight;
                    _lowerCustomSolidStatus.Text = "✓ " + ids.Count + " solid | H=" + measuredHeight.ToString("0.###") + " m";
                    UpdateStatusAppearance(_lowerCustomSolidStatus, true);
                    // Checking the custom radio raises CheckedChanged only if it was unchecked.
                    // The explicit update call that follows refreshes the buttons when it was
                    // already checked.
                    _lowerUseCustomSolid.Checked = true;
                    UpdateLowerSolidUi();
                }
                else
                {
                    _coverCustomSolidIds.Clear(); _coverCustomSolidIds.AddRange(ids);
                    _coverCustomReferencePoint = new Point3d(point.Value.X, point.Value.Y, 0.0);
                    _coverCustomMeasuredHeight = measuredHeight;
                    _coverCustomSolidStatus.Text = "✓ " + ids.Count + " solid | H=" + measuredHeight.ToString("0.###") + " m";
                    UpdateStatusAppearance(_coverCustomSolidStatus, true);
                    _coverUseCustomSolid.Checked = true;
                    UpdateCoverAssemblyUi();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Özel Baca Solidi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after early returns and errors alike, so the form is never left hidden.
                Show();
                BringToFront();
                Activate();
            }
        }

        /// <summary>
        /// Empties the chosen template, sets its height back to NaN, shows the unselected status
        /// and switches the pair back to the standard radio. The reference point is not reset; it
        /// is only passed on together with a non-empty id list.
        /// </summary>
        void ClearCustomSolidTemplate(bool lower)
        {
            if (lower)
            {
                _lowerCustomSolidIds.Clear();
                _lowerCustomMeasuredHeight = double.NaN;
                _lowerCustomSolidStatus.Text = "Seçilmedi";
                UpdateStatusAppearance(_lowerCustomSolidStatus, false);
                _lowerUseStandardSolid.Checked = true;
                UpdateLowerSolidUi();
            }
            else
            {
                _coverCustomSolidIds.Clear();
                _coverCustomMeasuredHeight = double.NaN;
                _coverCustomSolidStatus.Text = "Seçilmedi";
                UpdateStatusAppearance(_coverCustomSolidStatus, false);
                _coverUseStandardSolid.Checked = true;
                UpdateCoverAssemblyUi();
            }
        }

        /// <summary>
        /// Asks for one BlockReference, then loads the relational tables and looks the block up in
        /// the manhole table, throwing if it is not registered. It collects every connected pipe
        /// invert from PipeUtils while tracking the minimum, and reads the cover Z through
        /// ProfileBuilder. The form's fields and numeric boxes change only after both the minimum
        /// invert and the cover Z are valid.
        /// </summary>
        void LoadPreviewLevelsFromExistingManhole(object sender, EventArgs e)
        {
            var document = app.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            try
            {
                Hide();
                var options = new PromptEntityOptions("\nKotları alınacak mevcut bacayı seçin: ");
                options.SetRejectMessage("\nBaca BlockReference seçmelisiniz.");
                options.AddAllowedClass(typeof(BlockReference), true);
                var result = document.Editor.GetEntity(options);
                if (result.Status != PromptStatus.OK) return;

                double minInvert = double.NaN;
                double coverZ = double.NaN;
                string manholeName = string.Empty;
                var invertValues = new List<double>();
                using (document.LockDocument())
                using (var tr = document.Database.TransactionManager.StartTransaction())
                {
                    // The relational tables must be loaded into this manager before the record
                    // lookup and the invert map can use it.
                    var rtm = new RelationalTableManager();
                    rtm.LoadExistingTables(document.Database, tr);
                    var record = BacaTable.GetRecordByBacaId(document.Database, tr, rtm, result.ObjectId);
                    if (record == null)
                        throw new InvalidOperationException("Seçilen block altyapı baca tablosunda bulunamadı.");

                    var block = tr.GetObject(result.ObjectId, OpenMode.ForRead, false) as BlockReference;
                    if (block != null) manholeName = block.Name ?? string.Empty;

                    var invertMap = PipeUtils.GetPipeAkarKotuMapForBaca(result.ObjectId, tr, document.Database, rtm);
                    foreach (var item in invertMap)
                    {
                        invertValues.Add(item.Value);
                        // NaN is the "nothing yet" seed, so the first invert is always taken.
                        // After that, only a smaller value replaces it.
                        if (double.IsNaN(minInvert) || item.Value < minInvert) minInvert = item.Value;
                    }

                    // The return value is not checked here. Success is judged by the NaN test on
                    // coverZ after the transaction.
                    ProfileBuilder.TryReadCoverZFromKapakMText(document.Database, tr, record.KapakMtextHandle, out coverZ);
                    tr.Commit();
                }

                if (double.IsNaN(minInvert))
                    throw new InvalidOperationException("Seçilen bacada okunabilir bağlı boru akar kotu bulunamadı.");
                if (double.IsNaN(coverZ))
                    throw new InvalidOperationException("Seçilen bacanın kapak kotu okunamadı.");

                _previewExistingManholeId = result.ObjectId;
                _previewExistingManholeName = manholeName;
                _previewConnectedInvertZs.Clear();
                // Sorting orders the report ascending. For example, 2.40, 1.85 and 2.10 become
                // 1.85 / 2.10 / 2.40, and the lowest-invert box gets 1.85.
                invertValues.Sort();
                foreach (double value in invertValues) _previewConnectedInvertZs.Add(value);
                // Clamped writes: a level outside a box's range is pulled to that box's nearest
                // limit instead of throwing.
                SetNumericSafe(_previewLowestInvert, minInvert);
                SetNumericSafe(_previewCoverTop, coverZ);
                string invertList = string.Join(" / ", _previewConnectedInvertZs.ConvertAll(z => z.ToString("0.###")).ToArray());
                _previewLevelStatus.Text = (string.IsNullOrWhiteSpace(_previewExistingManholeName) ? "Baca" : _previewExistingManholeName)
                    + " | Akarlar=" + invertList + " | Kapak=" + coverZ.ToString("0.###");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Baca Kotlarını Oku", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Show();
                BringToFront();
                Activate();
            }
        }

        /// <summary>
        /// Checks the same requirements the enabled states imply. The lower boundary is always
        /// needed, the body boundary only when it is a separate section, and the cover boundary
        /// only when the cover is enabled and separate. It then asks for a plan point and sends
        /// every setting as doubles to the preview service. The resulting levels are shown, with
        /// the connection report appended when levels were loaded.
        /// </summary>
        void CreateAssemblyPreview(object sender, EventArgs e)
        {
            var document = app.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            if (_manholeSourceId.IsNull)
            {
                MessageBox.Show(this, "Önce Alt Parça sınırını seçin.", "Assembly Önizleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!_previewBodySameAsLower.Checked && _previewBodySourceId.IsNull)
            {
                MessageBox.Show(this, "Gövde ayrı kesitse Gövde sınırını seçin.", "Assembly Önizleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_previewCoverEnabled.Checked && !_previewCoverSameAsBody.Checked && _previewCoverSourceId.IsNull)
            {
                MessageBox.Show(this, "Kapak ayrı kesitse Kapak sınırını seçin.", "Assembly Önizleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                Hide();
                var pointOptions = new PromptPointOptions("\nBaca Assembly önizlemesinin plan konumunu seçin: ");
                var pointResult = document.Editor.GetPoint(pointOptions);
                if (pointResult.Status != PromptStatus.OK) return;
                // The preview uses the level boxes as they currently stand, whether typed in or
                // filled from an existing manhole.
                var preview = _valmeTia.SubStructureModulu.Experimental.ManholeAssemblyPreviewService.Create(
                    new _valmeTia.SubStructureModulu.Experimental.ManholeAssemblyPreviewService.Request
                    {
                        LowerSourceId = _manholeSourceId,
                        BodySourceId = _previewBodySourceId,
                        CoverSourceId = _previewCoverSourceId,
                        BodySameAsLower = _previewBodySameAsLower.Checked,
                        CoverEnabled = _previewCoverEnabled.Checked,
                        CoverSameAsBody = _previewCoverSameAsBody.Checked,
                        LowerHeight = Convert.ToDouble(_previewLowerHeight.Value),
                        CoverHeight = Convert.ToDouble(_previewCoverHeight.Value),
                        LowestInvertZ = Convert.ToDouble(_previewLowestInvert.Value),
                        InvertToBottomOffset = Convert.ToDouble(_previewInvertBottomOffset.Value),
                        CoverTopZ = Convert.ToDouble(_previewCoverTop.Value),
                        PreviewInsertionPoint = pointResult.Value,
                    });
                string connectionReport = BuildPreviewConnectionReport(preview);
                // The cover line appears only when the cover is enabled. The connection report is
                // an empty string unless levels were loaded from a manhole.
                MessageBox.Show(
                    "Önizleme üretildi." + "\n\n" +
                    "Alt Parça : " + preview.LowerBottomZ.ToString("0.###") + " → " + preview.LowerTopZ.ToString("0.###") + "\n" +
                    "Gövde     : " + preview.BodyBottomZ.ToString("0.###") + " → " + preview.BodyTopZ.ToString("0.###") + "  (H=" + preview.BodyHeight.ToString("0.###") + " m)\n" +
                    (_previewCoverEnabled.Checked ? "Kapak     : " + preview.CoverBottomZ.ToString("0.###") + " → " + preview.CoverTopZ.ToString("0.###") + "\n" : string.Empty) +
                    connectionReport + "\n" +
                    "Bu solidler yalnız DENEYSEL önizleme layerlarındadır.",
                    "Baca Assembly Önizleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Assembly Önizleme Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Show();
                BringToFront();
                Activate();
            }
        }

        /// <summary>
        /// Sorts each loaded invert into a zone of the previewed manhole, with a 0.005 m tolerance
        /// at each boundary, testing zones from the bottom up. Example with lower 0.0–0.5, body top
        /// 2.8, cover top 3.0 and the cover enabled: 0.503 counts as lower part, 1.2 as body/chute,
        /// 2.9 as cover zone and −0.1 as below the lower part. The cover-zone and out-of-range hits
        /// both add to the "Kontrol" count.
        /// </summary>
        string BuildPreviewConnectionReport(
            _valmeTia.SubStructureModulu.Experimental.ManholeAssemblyPreviewService.Result result)
        {
            // No report without a preview result or without loaded inverts.
            if (result == null || _previewConnectedInvertZs.Count == 0) return string.Empty;
            int lowerCount = 0, bodyCount = 0, outsideCount = 0;
            var report = new System.Text.StringBuilder();
            report.Append("\nBağlantı analizi");
            if (!string.IsNullOrWhiteSpace(_previewExistingManholeName)) report.Append(" (" + _previewExistingManholeName + ")");
            report.Append(":\n");
            for (int i = 0; i < _previewConnectedInvertZs.Count; i++)
            {
                double z = _previewConnectedInvertZs[i];
                string status;
                // The lower zone is tested first, so a Z inside the tolerance band around the
                // lower top is counted as lower part, not body.
                if (z >= result.LowerBottomZ - 0.005 && z <= result.LowerTopZ + 0.005)
                {
                    status = "ALT PARÇA";
                    lowerCount++;
                }
                else if (z > result.LowerTopZ + 0.005 && z <= result.BodyTopZ + 0.005)
                {
                    status = "GÖVDE / ŞUT GİRİŞİ";
                    bodyCount++;
                }
                else if (_previewCoverEnabled.Checked && z > result.BodyTopZ + 0.005 && z <= result.CoverTopZ + 0.005)
                {
                    status = "KAPAK / ÜST GEÇİŞ BÖLGESİ";
                    outsideCount++;
                }
                else
                {
                    // Anything left is either below the lower bottom band or above the highest
                    // enabled limit. With the cover disabled, a Z above the body top lands here.
                    status = z < result.LowerBottomZ - 0.005 ? "ALT PARÇA ALTINDA — KONTROL" : "BACA ÜST SINIRI DIŞINDA — KONTROL";
                    outsideCount++;
                }
                report.Append("  • " + z.ToString("0.###") + " → " + status + "\n");
            }
            report.Append("Özet: Alt Parça=" + lowerCount + " | Gövde/Şut=" + bodyCount + " | Kontrol=" + outsideCount + "\n");
            return report.ToString();
        }

        /// <summary>
        /// Asks the preview service to remove every preview object and shows how many it reports.
        /// This works without the assembly settings or any pick.
        /// </summary>
        void DeleteAssemblyPreviews(object sender, EventArgs e)
        {
            try
            {
                int deleted = _valmeTia.SubStructureModulu.Experimental.ManholeAssemblyPreviewService.DeleteAll();
                MessageBox.Show(this, deleted.ToString() + " önizleme objesi silindi.", "Assembly Önizleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Önizleme Silinemedi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Converts a level to the box's decimal type and clamps it to the box's range. For
        /// example, 123456 is set to 100000. NaN, infinity or values too large for decimal make
        /// Convert.ToDecimal throw, and the box is then left unchanged.
        /// </summary>
        static void SetNumericSafe(NumericUpDown control, double value)
        {
            decimal converted;
            try { converted = Convert.ToDecimal(value); }
            catch { return; }
            if (converted < control.Minimum) converted = control.Minimum;
            if (converted > control.Maximum) converted = control.Maximum;
            control.Value = converted;
        }

        /// <summary>
        /// Pipe-tab grid with columns of 180 px, stretch and 210 px. The last row is 62 px instead
        /// of 54 so the 42 px create button fits.
        /// </summary>
        static TableLayoutPanel CreateGrid(int rows)
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(14),
                ColumnCount = 3,
                RowCount = rows
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            for (int i = 0; i < rows; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, i == rows - 1 ? 62 : 54));
            return grid;
        }

        /// <summary>
        /// The ref target is written only after TryReadSourceInfo succeeds, so a cancelled or
        /// rejected pick keeps the previous id. The diameter uses Math.Round with its default
        /// to-even midpoint rule: 199.6 becomes 200 and 200.5 becomes 200. A value that rounds
        /// below 1 is clamped to the box minimum.
        /// </summary>
        void SelectGeometry(ref ObjectId target, Label status, string prompt, bool updateDiameter)
        {
            var document = app.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            try
            {
                Hide();
                // Only the exact Circle and Polyline classes pass the prompt, because derived
                // classes are excluded by the true flag. Any further requirement is decided by
                // TryReadSourceInfo, whose error text is shown as a warning.
                var options = new PromptEntityOptions("\n" + prompt + ": ");
                options.SetRejectMessage("\nCircle veya kapalı Polyline seçmelisiniz.");
                options.AddAllowedClass(typeof(Circle), true);
                options.AddAllowedClass(typeof(Polyline), true);
                var result = document.Editor.GetEntity(options);
                if (result.Status != PromptStatus.OK) return;
                CircleToPipeBlock.SourceGeometryInfo info;
                string error;
                if (!CircleToPipeBlock.TryReadSourceInfo(result.ObjectId, out info, out error))
                {
                    MessageBox.Show(error, "Tip Oluştur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                target = result.ObjectId;
                status.Text = "✓ " + info.EntityType + " | Layer: " + (info.LayerName ?? string.Empty)
                    + " | ~" + info.ApproximateDiameterMm.ToString("0.#") + " mm";
                UpdateStatusAppearance(status, true);
                if (updateDiameter && info.ApproximateDiameterMm > 0)
                {
                    decimal value = (decimal)Math.Round(info.ApproximateDiameterMm);
                    if (value < _pipeDiameter.Minimum) value = _pipeDiameter.Minimum;
                    if (value > _pipeDiameter.Maximum) value = _pipeDiameter.Maximum;
                    _pipeDiameter.Value = value;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Tip Oluştur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Show();
                BringToFront();
                Activate();
            }
        }

        /// <summary>
        /// Requires a picked section and non-blank material and type. It passes the diameter as an
        /// integer, which is exact because the box allows no decimals, and trims both text fields.
        /// On success the dialog closes.
        /// </summary>
        void CreatePipe(object sender, EventArgs e)
        {
            if (_pipeSourceId.IsNull)
            {
                MessageBox.Show(this, "Önce boru kesit geometrisini seçin.", "Boru Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_pipeMaterial.Text) || string.IsNullOrWhiteSpace(_pipeType.Text))
            {
                MessageBox.Show(this, "Materyal ve tip alanları boş olamaz.", "Boru Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                CreatedBlockName = CircleToPipeBlock.CreatePipeType(_pipeSourceId,
                    Convert.ToInt32(_pipeDiameter.Value), _pipeMaterial.Text.Trim(), _pipeType.Text.Trim());
                MessageBox.Show(this, "Boru tipi oluşturuldu:" + "\n" + CreatedBlockName, "Tip Oluştur",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Boru Tipi Oluşturulamadı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Requires the lower boundary and a name, plus at least one solid for each part switched
        /// to custom mode. It creates the manhole block first, then saves the assembly definition
        /// against the returned name. The assembly step needs an active document.
        /// </summary>
        void CreateManhole(object sender, EventArgs e)
        {
            if (_manholeSourceId.IsNull)
            {
                MessageBox.Show(this, "Önce baca ana kesit geometrisini seçin.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_manholeName.Text))
            {
                MessageBox.Show(this, "Baca tipi adını girin.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_lowerUseCustomSolid.Checked && _lowerCustomSolidIds.Count == 0)
            {
                MessageBox.Show(this, "Özel Alt Parça solidi seçeneği açık ancak Solid3d seçilmedi.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A cover custom selection only counts when the cover itself is enabled. Otherwise the
            // cover radios are ignored here.
            if (_previewCoverEnabled.Checked && _coverUseCustomSolid.Checked && _coverCustomSolidIds.Count == 0)
            {
                MessageBox.Show(this, "Özel Kapak solidi seçeneği açık ancak Solid3d seçilmedi.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                CreatedBlockName = CircleToPipeBlock.CreateManholeType(_manholeSourceId, _manholeName.Text.Trim());
                var document = app.DocumentManager.MdiActiveDocument;
                if (document == null)
                    throw new InvalidOperationException("Baca assembly tanımı kaydedilirken aktif çizim bulunamadı.");
                // A null selection tells the repository to use the standard generated solid for
                // that part.
                _valmeTia.SubStructureModulu.Experimental.ExperimentalSolidTemplateSelection lowerSelection = null;
                if (_lowerUseCustomSolid.Checked)
                {
                    lowerSelection = new _valmeTia.SubStructureModulu.Experimental
                        .ExperimentalSolidTemplateSelection
                    {
                        SourceSolidIds = new List<ObjectId>(_lowerCustomSolidIds),
                        ReferencePoint = _lowerCustomReferencePoint,
                        MeasuredHeight = _lowerCustomMeasuredHeight,
                    };
                }
                _valmeTia.SubStructureModulu.Experimental.ExperimentalSolidTemplateSelection coverSelection = null;
                if (_previewCoverEnabled.Checked && _coverUseCustomSolid.Checked)
                {
                    coverSelection = new _valmeTia.SubStructureModulu.Experimental
                        .ExperimentalSolidTemplateSelection
                    {
                        SourceSolidIds = new List<ObjectId>(_coverCustomSolidIds),
                        ReferencePoint = _coverCustomReferencePoint,
                        MeasuredHeight = _coverCustomMeasuredHeight,
                    };
                }
                // Only the section sources, flags, heights, invert-to-bottom offset and custom
                // templates are saved. The lowest-invert and cover-top elevations are used only by
                // the preview.
                _valmeTia.SubStructureModulu.Experimental.ExperimentalManholeAssemblyTypeRepository.CaptureAndSave(
                    document, CreatedBlockName, _manholeSourceId, _previewBodySourceId, _previewCoverSourceId,
                    _previewBodySameAsLower.Checked, _previewCoverEnabled.Checked, _previewCoverSameAsBody.Checked,
                    Convert.ToDouble(_previewLowerHeight.Value), Convert.ToDouble(_previewCoverHeight.Value),
                    Convert.ToDouble(_previewInvertBottomOffset.Value), lowerSelection, coverSelection);
                MessageBox.Show(this,
                    "Baca tipi ve assembly tanımı kaydedildi:" + "\n" + CreatedBlockName + "\n\n" +
                    "Bu tip hat/profil solid üretiminde Alt Parça + Gövde" +
                    (_previewCoverEnabled.Checked ? " + Kapak" : string.Empty) + " olarak oluşturulacaktır." +
                    (_lowerUseCustomSolid.Checked ? "\nAlt Parça: ÖZEL SOLID" : "\nAlt Parça: STANDART") +
                    (_previewCoverEnabled.Checked ? (_coverUseCustomSolid.Checked ? "\nKapak: ÖZEL SOLID" : "\nKapak: STANDART") : string.Empty),
                    "Tip Oluştur", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Baca Tipi Oluşturulamadı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shared button style. Docking to Fill makes the button's width follow its grid column,
        /// which is why the preview buttons undo the docking.
        /// </summary>
        static Button MakeSelectButton(string text)
        {
            return new Button
            {
                Text = text,
                Height = 40,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true,
            };
        }

        /// <summary>
        /// AutoEllipsis cuts long status text, such as an entity type with a long layer name, to
        /// the cell width instead of wrapping it.
        /// </summary>
        static Label MakeStatusLabel()
        {
            return new Label { Text = "Seçilmedi", AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true, Padding = new Padding(4,0,4,0) };
        }

        static Label MakeCellLabel(string text)
        {
            return new Label { Text = text, AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(4,0,4,0) };
        }

        /// <summary>
        /// Minimum and maximum are set before Value because NumericUpDown rejects a value outside
        /// its current range, and the default maximum is 100. Boxes with three or more decimals
        /// step by 0.01; the others step by 1.
        /// </summary>
        static NumericUpDown MakeNumber(decimal value, decimal min, decimal max, int decimals)
        {
            var number = new NumericUpDown();
            number.Minimum = min;
            number.Maximum = max;
            number.DecimalPlaces = decimals;
            number.Increment = decimals >= 3 ? 0.01m : 1m;
            number.Width = 125;
            number.Value = value;
            return number;
        }
    }
}
