/*
 * A Windows Forms editor for one culvert assembly model. It builds tabbed pages for the axis and
 * profiles, the barrel section, lean concrete and heels, the inlet and outlet wings and aprons,
 * and excavation grading. The constructor first rewrites legacy placement data, then loads the
 * section library, then copies the model into the controls through BindModel. On-screen picks go
 * through CulvertCadSelectionService and write placement or apron data straight into the model.
 * Apply copies every control back with ReadUiToModel, checks prerequisites and calls
 * CulvertAssemblyBuildService.BuildAndCommit; on success it raises ModelApplied. A dirty flag, set
 * by control handlers, drives the status line and the close prompt.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Persistence;
using _valmeTia.MenfezModulu.Services;
using _valmeTia.MenfezModulu.UI.Controls;
using _valmeTia.MenfezModulu.Geometry;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using OpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Handle = Autodesk.AutoCAD.DatabaseServices.Handle;
using Alignment = Autodesk.Civil.DatabaseServices.Alignment;
using Profile = Autodesk.Civil.DatabaseServices.Profile;
using TinSurface = Autodesk.Civil.DatabaseServices.TinSurface;

namespace _valmeTia.MenfezModulu.UI
{
    /// <summary>
    /// Edits a single CulvertAssemblyModel in place. Axis and apron picks change the model
    /// immediately, and ReadUiToModel writes every field before any validation, so a cancelled or
    /// failed Apply can still leave the caller's object changed.
    /// </summary>
    public sealed class MenfezEditorForm : CulvertFormBase
    {
        /// <summary>
        /// Raised only after BuildAndCommit returns without throwing, with the form as sender and
        /// EventArgs.Empty.
        /// </summary>
        public event EventHandler ModelApplied;

        /// <summary>
        /// Either the caller's instance or one from CreateNewModel. It is never reassigned, so
        /// every write in this form lands on the object the caller passed in.
        /// </summary>
        private readonly CulvertAssemblyModel _model;
        /// <summary>
        /// Created with this form as its owner. Every pick in the form (two points, axis polyline,
        /// apron polyline, alignment, TIN surface) goes through it.
        /// </summary>
        private readonly CulvertCadSelectionService _selection;
        private readonly TabControl _tabs = new TabControl();
        private readonly Label _status = new Label { AutoSize = true };
        private const bool ExcavationSurfaceCreationTemporarilyDisabled = true;

        private readonly TextBox _txtName = new TextBox();
        private readonly ComboBox _cmbAxisSource = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label _lblAxis = new Label { AutoSize = true };
        /// <summary>
        /// Range -1,000,000 to 10,000,000 m with 3 decimals. Once an alignment is read, SelectAxis
        /// and LoadAlignmentProfileChoices narrow Minimum and Maximum to that alignment's station
        /// range.
        /// </summary>
        private readonly NumericUpDown _numAlignmentStartStation = Num(0, -1000000, 10000000, 3, 0.10m);
        private readonly Label _lblAlignmentRange = new Label { AutoSize = true, Text = "-" };
        private readonly ComboBox _cmbInvertTarget = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _cmbBarrelTopTarget = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        private readonly ComboBox _cmbLeanTopTarget = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        private readonly ComboBox _cmbFoundationTopTarget = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        private readonly Label _lblProfileStatus = new Label { AutoSize = true, Text = "Civil Alignment seçilmedi." };
        /// <summary>
        /// UpdateProfileTargetUi rewrites this text whenever the invert target or the axis source
        /// changes.
        /// </summary>
        private readonly Label _lblManualInvertMode = new Label { AutoSize = true, Text = "Aktif — manuel giriş kotu + eğim kullanılıyor." };
        private readonly NumericUpDown _numStartElevation = Num(0, -10000, 10000, 3, 0.01m);
        /// <summary>
        /// The only length input, with a minimum of 0.10 m. ReadUiToModel stores it as RightLength
        /// with LeftLength fixed at 0, so the inlet is always at local 0+000.
        /// </summary>
        private readonly NumericUpDown _numTotalLength = Num(20, 0.10m, 20000, 2, 0.10m);
        private readonly Label _lblStationRange = new Label { AutoSize = true };
        private readonly Label _lblInletRaftElevationRef = new Label { AutoSize = true, Text = "Kanat alt kotu / gövde dış alt (otomatik)" };
        private readonly Label _lblOutletRaftElevationRef = new Label { AutoSize = true, Text = "Kanat alt kotu / gövde dış alt (otomatik)" };
        /// <summary>
        /// Longitudinal slope in percent, from -100 to 100 with 4 decimals. It is used only while
        /// the invert target is the manual entry.
        /// </summary>
        private readonly NumericUpDown _numSlope = Num(0, -100, 100, 4, 0.01m);
        /// <summary>
        /// LoadSectionTypes binds it to the repository's section list through DataSource, with Name
        /// as display text and Id as value.
        /// </summary>
        private readonly ComboBox _cmbSection = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Maximum segment length in metres. ApplyModel passes it straight to BuildAndCommit; this
        /// form does not store it in the model.
        /// </summary>
        private readonly NumericUpDown _numAno = Num(10, 0.10m, 1000, 2, 0.50m);
        private readonly CheckBox _chkLean = new CheckBox { Text = "Grobeton oluştur", AutoSize = true };
        private readonly NumericUpDown _numLeanThickness = Num(0.10m, 0, 10, 2, 0.01m);
        /// <summary>
        /// A single overhang value. ReadUiToModel writes it to both LeftOverhang and RightOverhang,
        /// and BindModel shows only LeftOverhang.
        /// </summary>
        private readonly NumericUpDown _numLeanOverhang = Num(0.15m, 0, 10, 2, 0.01m);

        private readonly CulvertWingEditorControl _inletLeft = new CulvertWingEditorControl("Giriş Sol Kanat");
        private readonly CulvertWingEditorControl _inletRight = new CulvertWingEditorControl("Giriş Sağ Kanat");
        private readonly CulvertWingEditorControl _outletLeft = new CulvertWingEditorControl("Çıkış Sol Kanat");
        private readonly CulvertWingEditorControl _outletRight = new CulvertWingEditorControl("Çıkış Sağ Kanat");
        private readonly CheckBox _chkInletApron = new CheckBox { Text = "Kanatlar arası apron/taban betonu oluştur", AutoSize = true };
        private readonly NumericUpDown _numInletApronThickness = Num(0.30m, 0.01m, 10, 2, 0.01m);
        private readonly NumericUpDown _numInletApronForwardExtension = Num(0.00m, 0, 100, 2, 0.05m);
        private readonly CheckBox _chkOutletApron = new CheckBox { Text = "Kanatlar arası apron/taban betonu oluştur", AutoSize = true };
        private readonly NumericUpDown _numOutletApronThickness = Num(0.30m, 0.01m, 10, 2, 0.01m);
        private readonly NumericUpDown _numOutletApronForwardExtension = Num(0.00m, 0, 100, 2, 0.05m);
        /// <summary>
        /// Apron footprint source for the inlet. MakeMouthTab fills its items, and the selected
        /// index is cast straight to CulvertApronFootprintSource.
        /// </summary>
        private readonly ComboBox _cmbInletApronSource = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _cmbOutletApronSource = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label _lblInletApronFootprint = new Label { AutoSize = true, Text = "Otomatik: kanatlardan" };
        private readonly Label _lblOutletApronFootprint = new Label { AutoSize = true, Text = "Otomatik: kanatlardan" };
        /// <summary>
        /// Apron slope mode for the inlet. Index 1 (manual) is the only one that enables the
        /// manual-slope box; the index is cast to CulvertApronSlopeMode.
        /// </summary>
        private readonly ComboBox _cmbInletApronSlope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _cmbOutletApronSlope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly NumericUpDown _numInletApronManualSlope = Num(0, -100, 100, 3, 0.01m);
        private readonly NumericUpDown _numOutletApronManualSlope = Num(0, -100, 100, 3, 0.01m);


        /// <summary>
        /// ConfigureHeelGrid sets up its five named columns. Each row's Tag holds the heel Guid,
        /// which ReadHeelsFromGrid uses to find the existing definition.
        /// </summary>
        private readonly DataGridView _gridHeels = new DataGridView();
        private readonly CheckBox _chkExcavation = new CheckBox { Text = "Kazı / dolgu grading oluştur", AutoSize = true };
        private readonly ComboBox _cmbExcavationSurface = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label _lblExcavationSurface = new Label { AutoSize = true, Text = "TIN Surface seçilmedi." };
        private readonly NumericUpDown _numWorking = Num(0.50m, 0, 20, 2, 0.05m);
        private readonly NumericUpDown _numCutSlope = Num(1.00m, 0.01m, 50, 2, 0.05m);
        private readonly NumericUpDown _numFillSlope = Num(1.00m, 0.01m, 50, 2, 0.05m);
        private readonly NumericUpDown _numMaxDaylight = Num(100.0m, 1, 5000, 1, 5.0m);
        /// <summary>
        /// UpdateExcavationUi and BindModel force this box to unchecked, and ReadUiToModel writes
        /// CreateGradingSurface = false whatever its state.
        /// </summary>
        private readonly CheckBox _chkCreateExcSurface = new CheckBox { Text = "Grading Surface oluştur (geçici kapalı)", AutoSize = true, Checked = false };
        private readonly CheckBox _chkExcHatching = new CheckBox { Text = "Kazı / dolgu şev taraması oluştur", AutoSize = true, Checked = true };
        private readonly CheckBox _chkHeelExcavation = new CheckBox { Text = "Topuklar için ikinci kademe grading oluştur", AutoSize = true, Checked = true };
        private readonly NumericUpDown _numHeelSlope = Num(1.00m, 0.01m, 50, 2, 0.05m);

        /// <summary>
        /// Set by control handlers and selection methods. A successful Apply or a confirmed close
        /// clears it. BindModel sets it to the legacy-upgrade flag, so a converted model opens as
        /// unsaved.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// True only while LoadSectionTypes rebinds the section combo. The generic combo handler
        /// reads it and skips dirty marking for _cmbSection during that time.
        /// </summary>
        private bool _loadingSectionTypes;
        /// <summary>
        /// Set only by SelectionChangeCommitted, which WinForms raises for user choices and not for
        /// programmatic ones. ReadUiToModel reads it to decide whether to replace the stored
        /// section snapshot.
        /// </summary>
        private bool _sectionSelectionChangedByUser;
        /// <summary>
        /// True when the model's stored section snapshot has a different GeometryFingerprint from
        /// the library entry with the same Id. It only adds a warning to the status line.
        /// </summary>
        private bool _sectionLibraryDiffers;
        /// <summary>
        /// Set by UpgradeLegacyElevationReference when it rewrote placement data. It keeps the form
        /// dirty and shows a note until the next successful Apply.
        /// </summary>
        private bool _legacyElevationWasUpgraded;

        /// <summary>
        /// Cached station range of the selected Alignment. SelectAxis and
        /// LoadAlignmentProfileChoices fill it; ValidateAlignmentLengthUi and ApplyModel read it to
        /// reject a start plus length beyond the end.
        /// </summary>
        private bool _hasAlignmentRange;
        private double _alignmentStartingStation;
        private double _alignmentEndingStation;

        public MenfezEditorForm(CulvertAssemblyModel model = null)
        {
            // A null argument means a new culvert. The title below also tests the argument, not
            // _model, to pick between "new" and "edit".
            _model = model ?? CreateNewModel();
            // Runs before any control exists, so BindModel already sees placement converted to the
            // inlet-at-0+000 layout.
            UpgradeLegacyElevationReference();
            _selection = new CulvertCadSelectionService(this);
            Text = model == null ? "Yeni Menfez" : "Menfez Edit - " + _model.Name;
            Size = new System.Drawing.Size(1180, 820);
            BuildUi();
            InitializeProfileTargetCombos();
            // These handlers are attached before BindModel runs, so BindModel's own assignments
            // fire them too. BindModel resets _dirty at its end for that reason.
            _chkExcavation.CheckedChanged += (s, e) => { _dirty = true; UpdateExcavationUi(); };
            _cmbExcavationSurface.SelectedIndexChanged += (s, e) => { _dirty = true; UpdateExcavationSurfaceLabel(); };
            _chkHeelExcavation.CheckedChanged += (s, e) => { _dirty = true; UpdateExcavationUi(); };
            // Does not set _dirty itself; the generic ValueChanged handler added by
            // AttachDirtyHandlers does that.
            _numTotalLength.ValueChanged += (s, e) => { UpdateLengthControls(); ValidateAlignmentLengthUi(); };
            _numAlignmentStartStation.ValueChanged += delegate { _dirty = true; ValidateAlignmentLengthUi(); };
            _cmbAxisSource.SelectedIndexChanged += (s, e) =>
            {
                UpdateAxisSourceUi();
                // Index 2 is the Civil 3D Alignment entry. Profiles are loaded here only if an
                // axis handle is already stored; otherwise the user must pick first.
                if (_cmbAxisSource.SelectedIndex == 2 && !string.IsNullOrWhiteSpace(_model.Placement.AxisHandle))
                    LoadAlignmentProfileChoices();
            };
            _cmbInvertTarget.SelectedIndexChanged += (s, e) => { _dirty = true; UpdateProfileTargetUi(); };
            _cmbBarrelTopTarget.SelectedIndexChanged += (s, e) => { _dirty = true; };
            _cmbLeanTopTarget.SelectedIndexChanged += (s, e) => { _dirty = true; };
            _cmbFoundationTopTarget.SelectedIndexChanged += (s, e) => { _dirty = true; };
            // SelectionChangeCommitted fires only on user interaction. Rebinding in
            // LoadSectionTypes therefore does not mark the snapshot for replacement or refresh the
            // wing heights.
            _cmbSection.SelectionChangeCommitted += (s, e) =>
            {
                _sectionSelectionChangedByUser = true;
                _sectionLibraryDiffers = false;
                _dirty = true;
                UpdateSectionKindConstraints();
                // Pushes the new section's height (from ResolveDefaultWingStartHeight) to all four
                // wing editors as their default start height.
                RefreshWingHeightDefaultsFromSection();
                UpdateStatus();
            };
            // Must run before BindModel. BindModel's wing default height and the section
            // constraints read the selected section item that this call sets up.
            LoadSectionTypes();
            BindModel();
        }

        /// <summary>
        /// The defaults follow the inlet-at-0+000 convention: LeftLength 0, RightLength 20 m, axis
        /// reference at the inlet, schema 6; lean concrete, aprons and excavation start at the values the
        /// editor's controls show.
        /// </summary>
        private static CulvertAssemblyModel CreateNewModel()
        {
            var model = new CulvertAssemblyModel();
            model.SchemaVersion = 6;
            model.Placement.ElevationReferenceMode = CulvertElevationReferenceMode.AxisReference;
            model.Placement.ReferenceElevation = 0.00;
            // BindModel later sums LeftLength.Value and RightLength.Value into the total-length
            // box, so these calculated values are what the new form shows.
            model.Placement.LeftLength.HasCalculatedValue = true;
            model.Placement.LeftLength.CalculatedValue = 0.00;
            model.Placement.RightLength.HasCalculatedValue = true;
            model.Placement.RightLength.CalculatedValue = 20.00;
            model.Placement.AxisStartOffset = 0.00;
            model.LeanConcrete.Thickness = 0.10;
            model.LeanConcrete.LeftOverhang = model.LeanConcrete.RightOverhang = 0.15;
            model.Inlet.ApronThickness = model.Outlet.ApronThickness = 0.30;
            model.Excavation = new CulvertExcavationDefinition { WorkingSpace = 0.50, MaxDaylightDistance = 100.0, HeelSlopeHorizontalPerVertical = 1.00 };
            return model;
        }

        private void BuildUi()
        {
            // Three rows: the tab control takes all remaining height, and the status label and
            // button bar size to their content.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);
            _tabs.Dock = DockStyle.Fill;
            _tabs.Padding = new Point(16, 5);
            // The tab order is relied on elsewhere. ApplyModel jumps to index 0 for axis errors
            // and index 1 for a missing section type.
            _tabs.TabPages.Add(MakePlacementTab());
            _tabs.TabPages.Add(MakeBarrelTab());
            _tabs.TabPages.Add(MakeFoundationTab());
            _tabs.TabPages.Add(MakeMouthTab("Giriş", _inletLeft, _inletRight, true));
            _tabs.TabPages.Add(MakeMouthTab("Çıkış", _outletLeft, _outletRight, false));
            _tabs.TabPages.Add(MakeExcavationTab());
            _tabs.TabPages.Add(MakeQuantityTab());
            _tabs.TabPages.Add(MakeReportTab());
            root.Controls.Add(_tabs, 0, 0);
            _status.Text = "Yerleşim ve gövde kesiti tamamlandığında Uygula ile 3D gövde oluşturulur.";
            _status.Padding = new Padding(6);
            root.Controls.Add(_status, 0, 1);
            // With right-to-left flow the first button added (Kapat) sits at the far right, and
            // the others follow leftwards in the order added.
            var bar = MakeButtonBar(FlowDirection.RightToLeft);
            var close = MakeButton("Kapat", 110);
            var apply = MakeButton("Uygula", 120) ;
            var preview = MakeButton("3D Önizle", 120);
            var diagnostic = MakeButton("Son Tanı Logu", 120);
            apply.Enabled = true;
            close.Click += (s, e) => CloseWithDirtyCheck();
            apply.Click += (s, e) => ApplyModel();
            // Only shows an information message; no preview geometry is created here.
            preview.Click += (s, e) => MessageBox.Show(this, "İlk entegrasyon paketinde kalıcı yazmadan önce doğrulama altyapısı hazırdır. 3D transient önizleme ikinci adımda bağlanacaktır.", "Menfez", MessageBoxButtons.OK, MessageBoxIcon.Information);
            diagnostic.Click += (s, e) => OpenLast3dDiagnosticLog();
            bar.Controls.Add(close); bar.Controls.Add(apply); bar.Controls.Add(preview); bar.Controls.Add(diagnostic);
            root.Controls.Add(bar, 0, 2);
            // Runs after every tab exists, so the recursive walk also reaches controls nested
            // inside the wing editors. Controls created after this call get no generic dirty
            // handler.
            AttachDirtyHandlers(this);
        }

        private TabPage MakePlacementTab()
        {
            var tab = new TabPage("1  Yerleşim / Profiller");
            var layout = CreatePageLayout();
            tab.Controls.Add(layout);

            var general = CreateGroup("Genel");
            var g0 = CreateFieldGrid();
            AddField(g0, "Menfez adı", _txtName);
            general.Controls.Add(g0);

            layout.Controls.Add(general);

            // ---- Menfez ekseni ----
            var axisGroup = CreateGroup("Menfez Ekseni");
            var g1 = CreateFieldGrid();
            // The item order 0 = two points, 1 = polyline, 2 = alignment matches the mapping in
            // BindModel. ReadUiToModel casts the index straight to CulvertAxisSource.
            _cmbAxisSource.Items.AddRange(new object[] { "2 Nokta", "Polyline", "Civil 3D Alignment" });
            _cmbAxisSource.SelectedIndex = 0;
            var btnAxis = MakeButton("Ekrandan Seç", 125);
            btnAxis.Click += (s, e) => SelectAxis();
            AddField(g1, "Kaynak", _cmbAxisSource, btnAxis);
            AddField(g1, "Seçim", _lblAxis);
            AddField(g1, "Alignment başlangıç km", _numAlignmentStartStation);
            AddField(g1, "Alignment aralığı", _lblAlignmentRange);
            axisGroup.Controls.Add(g1);
            layout.Controls.Add(axisGroup);

            // ---- Düşey hedefler ----
            var vertGroup = CreateGroup("Civil 3D Düşey Hedefler / Profiller");
            var g2 = CreateFieldGrid();
            var btnLoadProfiles = MakeButton("Profilleri Yenile", 130);
            btnLoadProfiles.Click += (s, e) => LoadAlignmentProfileChoices();
            AddField(g2, "Profil durumu", _lblProfileStatus, btnLoadProfiles);
            AddField(g2, "Akar / iç taban profili", _cmbInvertTarget);
            AddField(g2, "Gövde üst profili", _cmbBarrelTopTarget);
            AddField(g2, "Grobeton üst profili", _cmbLeanTopTarget);
            AddField(g2, "Temel üst profili", _cmbFoundationTopTarget);
            AddField(g2, "Manuel akar tanımı", _lblManualInvertMode);
            AddField(g2, "Manuel giriş akar kotu", _numStartElevation);
            AddField(g2, "Manuel boyuna eğim (%)", _numSlope);
            var info1 = MakeInfoLabel("Civil 3D Alignment seçildiğinde o güzergaha bağlı profiller bu listelerde görünür. Akar profili menfezin iç tabanını doğrudan hedefler. Gövde üst profili seçilirse gövde yüksekliği station boyunca değişken üretilir; alt plak ve akar referansı korunur, üst kot profile ulaşır. Grobeton üst profili seçilirse grobeton üst yüzü o profile fixlenir. Temel üst profili bu sürümde modele kaydedilir; fiziksel temel generatoru sonraki kontrollü adımda bağlanacaktır.");
            vertGroup.Controls.Add(MakeStack(g2, info1));
            layout.Controls.Add(vertGroup);

            // ---- Boy ----
            var lengthGroup = CreateGroup("Menfez Boyu / Kilometre");
            var g3 = CreateFieldGrid();
            AddField(g3, "Toplam menfez boyu (m)", _numTotalLength);
            AddField(g3, "Yerel kilometre", _lblStationRange);
            // The two-point help text matches SelectAxis and TryGetMouthPlanFrame: the first point
            // is the inlet, and only the direction of the second point is used.
            var info = MakeInfoLabel("2 Nokta kullanımında ilk tıklanan nokta Menfez Girişi ve Km 0+000'dır. İkinci tıklanan nokta yalnız Çıkış yönünü belirler; menfezin gerçek bitişi toplam boya göre otomatik hesaplanır. Bu nedenle yerleşim güzergah/kilometre mantığında 0+000'dan toplam menfez boyuna doğru ilerler.");
            lengthGroup.Controls.Add(MakeStack(g3, info));

            layout.Controls.Add(lengthGroup);
            return tab;
        }

        private TabPage MakeBarrelTab()
        {
            var tab = new TabPage("2  Gövde"); var layout = CreatePageLayout(); tab.Controls.Add(layout);
            var barrel = CreateGroup("Gövde Kesiti ve Anolar");
            // Opens the section type library. The section combo is reloaded through the callback
            // given in OpenTypes.
            var g3 = CreateFieldGrid(); var btn = MakeButton("Tipler", 90); btn.Click += (s,e) => OpenTypes();
            AddField(g3, "Menfez tipi", _cmbSection, btn); AddField(g3, "Maks. ano boyu (m)", _numAno); barrel.Controls.Add(g3); layout.Controls.Add(barrel); return tab;
        }

        private TabPage MakeFoundationTab()
        {
            var tab = new TabPage("3  Temel & Grobeton"); var layout = CreatePageLayout(); tab.Controls.Add(layout);
            var lean = CreateGroup("Grobeton"); var g1 = CreateFieldGrid();
            AddField(g1, "Durum", _chkLean); AddField(g1, "Kalınlık (m)", _numLeanThickness); AddField(g1, "Yan taşma (m)", _numLeanOverhang);
            var info = MakeInfoLabel("Grobeton 3D üretimi aktiftir ve gövde anoları/profili ile birlikte güncellenir. Düşey hedef mimarisinde grobeton üst kotu ayrı Civil Profile'a bağlanabilecek şekilde veri modeli hazırlanmıştır."); lean.Controls.Add(MakeStack(g1, info)); layout.Controls.Add(lean);

            var heels = CreateGroup("Gövde Altı Topuklar"); ConfigureHeelGrid();
            var bar = MakeButtonBar(FlowDirection.LeftToRight); var add = MakeButton("Topuk Ekle", 110); var del = MakeButton("Seçileni Sil", 110);
            add.Click += (s,e) => AddHeelRow(); del.Click += (s,e) => DeleteSelectedHeelRow(); bar.Controls.Add(add); bar.Controls.Add(del);
            var info2 = MakeInfoLabel("Her topuk menfez yerel kilometresinde Başlangıç-Bitiş aralığıyla tanımlanır. Bu sürümde topuk gövdenin tam dış genişliğini kullanır; üst kotu gövde dış alt kotuna bağlıdır ve verilen derinlik kadar aşağı iner. Topuk alt kotunu Civil Profile'a bağlamak için düşey hedef alanı veri modelinde hazırdır; profil resolver sonraki kontrollü adımda bağlanacaktır.");
            // The first row is fixed at 190 px so the heel grid keeps a visible height inside an
            // auto-sizing panel.
            var heelPanel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 3, Margin = new Padding(0) };
            heelPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); heelPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 190)); heelPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); heelPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _gridHeels.Dock = DockStyle.Fill; heelPanel.Controls.Add(_gridHeels, 0, 0); heelPanel.Controls.Add(bar, 0, 1); heelPanel.Controls.Add(info2, 0, 2);
            heels.Controls.Add(heelPanel); layout.Controls.Add(heels); return tab;
        }

        private TabPage MakeMouthTab(string title, CulvertWingEditorControl left, CulvertWingEditorControl right, bool inlet)
        {
            // The tab caption is chosen by comparing the title string. Any title other than
            // "Giriş" produces the outlet caption.
            var tab = new TabPage(title == "Giriş" ? "4  Giriş" : "5  Çıkış"); var layout = CreatePageLayout(); tab.Controls.Add(layout);
            layout.Controls.Add(left); layout.Controls.Add(right);

            var apron = CreateGroup("Apron / Kanatlar Arası Taban Betonu"); var grid = CreateFieldGrid();
            // One builder serves both mouths. The inlet flag selects which of the paired fields
            // are placed on this page, so both pages share one layout.
            var chk = inlet ? _chkInletApron : _chkOutletApron;
            var num = inlet ? _numInletApronThickness : _numOutletApronThickness;
            var forwardExtension = inlet ? _numInletApronForwardExtension : _numOutletApronForwardExtension;
            var raft = inlet ? _lblInletRaftElevationRef : _lblOutletRaftElevationRef;
            var source = inlet ? _cmbInletApronSource : _cmbOutletApronSource;
            var footprintLabel = inlet ? _lblInletApronFootprint : _lblOutletApronFootprint;
            var slopeMode = inlet ? _cmbInletApronSlope : _cmbOutletApronSlope;
            var manualSlope = inlet ? _numInletApronManualSlope : _numOutletApronManualSlope;
            // The item count guard keeps the items from being added twice. The item order is cast
            // to CulvertApronFootprintSource in ReadUiToModel and BindModel.
            if (source.Items.Count == 0) source.Items.AddRange(new object[] { "Kanatlardan otomatik", "Plan Polyline dış sınır" });
            // Order 0 = continue the mouth slope, 1 = manual, 2 = horizontal. Index 1 is the only
            // one that enables the manual slope box.
            if (slopeMode.Items.Count == 0) slopeMode.Items.AddRange(new object[] { "Menfez ağız eğimini devam ettir", "Manuel eğim", "Yatay (%0) — Varsayılan" });

            var btnFootprint = MakeButton("Dış Sınırı Seç", 125);
            btnFootprint.Click += (s, e) => SelectApronFootprint(inlet);
            // The lambdas capture this page's button and extension box. Picking a footprint is
            // enabled only for source 1, and the forward extension only for automatic source 0.
            source.SelectedIndexChanged += (s, e) => { btnFootprint.Enabled = source.SelectedIndex == 1; forwardExtension.Enabled = source.SelectedIndex == 0; _dirty = true; UpdateStatus(); };
            slopeMode.SelectedIndexChanged += (s, e) => { manualSlope.Enabled = slopeMode.SelectedIndex == 1; _dirty = true; UpdateStatus(); };

            AddField(grid, "Durum", chk);
            AddField(grid, "Dış sınır", source, btnFootprint);
            AddField(grid, "Kanat ucundan ileri (m)", forwardExtension);
            AddField(grid, "Seçim", footprintLabel);
            AddField(grid, "Üst kot başlangıcı", raft);
            AddField(grid, "Boyuna eğim", slopeMode);
            AddField(grid, "Manuel eğim (%)", manualSlope);
            AddField(grid, "Kalınlık (m)", num);
            var info = MakeInfoLabel("Apron üst yüzü ağızda kanatların alt kotuna, yani menfezin dış alt kotuna otomatik bağlanır. Varsayılan apron eğimi %0 yataydır; istenirse ağızdaki menfez eğimi dışarı doğru devam ettirilebilir veya manuel eğim verilebilir. Bu sürümde otomatik apron, kanatların altına girmez; yalnız iki kanadın gerçek İÇ plan/taban kenarları arasında kalan alanı kaplar. 'Kanat ucundan ileri' değeri 0 ise apron kanatlar arasında kökten uca kadar oluşur; değer verilirse aynı iki iç kenar doğrultusunda uçtan ileri taşırılır. Kanatlar apronun altına oturmaz; fiziksel kanat altı apron kalınlığı kadar aşağı uzatılarak apron ALT / grobeton ÜST kotuna kadar indirilir. Grobeton kanatlar ve apronun tamamının altında devam eder. 'Plan Polyline dış sınır' seçilirse kapalı polyline apron footprint'i olur ve kanatlardan bağımsız korunur.");
            apron.Controls.Add(MakeStack(grid, info)); layout.Controls.Add(apron);
            return tab;
        }

        private TabPage MakeExcavationTab()
        {
            var tab = new TabPage("6  Kazı / Dolgu");
            var layout = CreatePageLayout();
            tab.Controls.Add(layout);
            var group = CreateGroup("Ana Kazı / Dolgu Grading");
            var grid = CreateFieldGrid();
            AddField(grid, "Durum", _chkExcavation);

            var surfacePanel = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            _cmbExcavationSurface.Width = 420;
            surfacePanel.Controls.Add(_cmbExcavationSurface);
            var pick = MakeButton("Ekrandan Seç", 115);
            var refresh = MakeButton("Yenile", 80);
            pick.Click += (s,e) => SelectExcavationSurfaceFromCad();
            // Passes the current handle so the refresh keeps the same surface selected if it still
            // exists.
            refresh.Click += (s,e) => LoadExcavationSurfaces(SelectedExcavationSurfaceHandle());
            surfacePanel.Controls.Add(pick); surfacePanel.Controls.Add(refresh);
            AddField(grid, "Hedef arazi", surfacePanel);
            AddField(grid, "Seçim", _lblExcavationSurface);
            AddField(grid, "Çalışma payı (m)", _numWorking);
            AddField(grid, "Kazı şevi H/V", _numCutSlope);
            AddField(grid, "Dolgu şevi H/V", _numFillSlope);
            AddField(grid, "Maks. daylight (m)", _numMaxDaylight);
            AddField(grid, "Surface", _chkCreateExcSurface);
            AddField(grid, "Şev taraması", _chkExcHatching);
            group.Controls.Add(grid);
            group.Controls.Add(MakeInfoLabel("Önce grobetonun ALT dış sınırı kapalı FeatureLine olarak üretilir. Bunun dışına çalışma payı kadar ikinci kapalı FeatureLine oluşturulur. Ana grading bu çalışma sınırından seçilen arazi TIN Surface'ına yapılır. Kazı ve dolgu H/V eğimleri ayrı uygulanır. Keskin köşelerde mevcut 1E1 Köşeli Grading motorunun düzlem-kesişim / clip çözümü kullanılır; grading yüzleri birbirinin içine taşırılmaz."));
            layout.Controls.Add(group);

            var heelGroup = CreateGroup("Topuk Kazısı - İkinci Kademe");
            var heelGrid = CreateFieldGrid();
            AddField(heelGrid, "Durum", _chkHeelExcavation);
            AddField(heelGrid, "Topuk şevi H/V", _numHeelSlope);
            heelGroup.Controls.Add(heelGrid);
            heelGroup.Controls.Add(MakeInfoLabel("Her aktif topuk için topuk alt kotunda ayrı kapalı kazı FeatureLine'ı üretilir. Bu derin sınır, verilen H/V eğimiyle grobeton ALT kotundaki ikinci hedef FeatureLine'a grading edilir. Böylece topuk çukuru ana grobeton taban kazısından bağımsız ikinci bir grading kademesi olarak oluşur."));
            layout.Controls.Add(heelGroup);
            return tab;
        }

        private TabPage MakeQuantityTab()
        {
            var tab = new TabPage("7  Metraj");
            var layout = CreatePageLayout();
            tab.Controls.Add(layout);
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(880, 0),
                Text = "Beton, grobeton, kanat, temel, kazı ve geri dolgu metrajı component metadata'sından üretilecek. Gövde 3D core devreye alındıktan sonra miktar motoru aynı root GUID üzerinden bağlanacaktır."
            });
            return tab;
        }

        private TabPage MakeReportTab()
        {
            var tab = new TabPage("8  Rapor");
            var layout = CreatePageLayout();
            tab.Controls.Add(layout);
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(880, 0),
                Text = "Plan, boykesit, tip kesit, giriş/çıkış görünüşleri ve Office/PDF raporları aynı CulvertAssemblyModel üzerinden üretilecektir."
            });
            return tab;
        }

        /// <summary>
        /// Idempotent: once columns exist it returns at once. That lets AddHeelRow and
        /// LoadHeelsToGrid call it without adding columns twice.
        /// </summary>
        private void ConfigureHeelGrid()
        {
            if (_gridHeels.Columns.Count > 0)
                return;
            _gridHeels.AllowUserToAddRows = false;
            _gridHeels.AllowUserToDeleteRows = false;
            _gridHeels.MultiSelect = false;
            _gridHeels.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _gridHeels.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _gridHeels.RowHeadersVisible = false;
            _gridHeels.BackgroundColor = SystemColors.Window;
            // ReadHeelsFromGrid reads cells by these column Names, so renaming a column breaks the
            // read-back.
            _gridHeels.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "Aktif", FillWeight = 45 });
            _gridHeels.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Ad", FillWeight = 100 });
            _gridHeels.Columns.Add(new DataGridViewTextBoxColumn { Name = "Start", HeaderText = "Başlangıç (m)", FillWeight = 90 });
            _gridHeels.Columns.Add(new DataGridViewTextBoxColumn { Name = "End", HeaderText = "Bitiş (m)", FillWeight = 90 });
            _gridHeels.Columns.Add(new DataGridViewTextBoxColumn { Name = "Depth", HeaderText = "Derinlik (m)", FillWeight = 90 });
            _gridHeels.CellValueChanged += (s,e) => { _dirty = true; UpdateStatus(); };
            // Commits each edit at once, so a checkbox toggle raises CellValueChanged immediately
            // instead of waiting until the cell loses focus.
            _gridHeels.CurrentCellDirtyStateChanged += (s,e) => { if (_gridHeels.IsCurrentCellDirty) _gridHeels.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        }

        /// <summary>
        /// Adds a heel centred on the culvert, 1 m wide or the full length if shorter. With total
        /// 20, width = 1, start = 9.5 and end = 10.5. With total 0.5, width = 0.5, start = 0 and
        /// end = 0.5.
        /// </summary>
        private void AddHeelRow()
        {
            ConfigureHeelGrid();
            double total = (double)_numTotalLength.Value;
            double width = Math.Min(1.0, Math.Max(0.1, total));
            double start = Math.Max(0.0, (total - width) * 0.5);
            double end = Math.Min(total, start + width);
            // Values are written as "0.00" strings in the current culture; ParseGridDouble reads
            // them back. The default name numbers rows by the current count, so numbers can repeat
            // after a delete.
            int row = _gridHeels.Rows.Add(true, "Topuk " + (_gridHeels.Rows.Count + 1), start.ToString("0.00"), end.ToString("0.00"), "1.00");
            // A fresh Guid tag makes ReadHeelsFromGrid create a new CulvertHeelDefinition with
            // this Id, because no existing heel matches it.
            _gridHeels.Rows[row].Tag = Guid.NewGuid();
            _dirty = true; UpdateStatus();
        }

        private void DeleteSelectedHeelRow()
        {
            if (_gridHeels.SelectedRows.Count == 0) return;
            // MultiSelect is off, so at most one row is selected.
            _gridHeels.Rows.Remove(_gridHeels.SelectedRows[0]);
            _dirty = true; UpdateStatus();
        }

        private void LoadHeelsToGrid()
        {
            ConfigureHeelGrid();
            _gridHeels.Rows.Clear();
            // Replaces a null list so that ReadHeelsFromGrid and the build always get a list.
            if (_model.Heels == null) _model.Heels = new System.Collections.Generic.List<CulvertHeelDefinition>();
            foreach (var heel in _model.Heels)
            {
                if (heel == null) continue;
                int row = _gridHeels.Rows.Add(heel.Enabled, heel.Name ?? "Topuk", heel.StartStation.ToString("0.00"), heel.EndStation.ToString("0.00"), heel.Depth.ToString("0.00"));
                // The heel Id ties the row back to its definition, so properties not shown in the
                // grid survive a round trip.
                _gridHeels.Rows[row].Tag = heel.Id;
            }
        }

        /// <summary>
        /// Rebuilds the heel list from the rows. A row whose Tag matches an old Id reuses that
        /// object; other rows get new definitions. Heels whose rows were deleted drop out.
        /// ToDictionary throws if two stored heels share an Id.
        /// </summary>
        private void ReadHeelsFromGrid()
        {
            var old = (_model.Heels ?? new System.Collections.Generic.List<CulvertHeelDefinition>()).Where(x => x != null).ToDictionary(x => x.Id, x => x);
            var heels = new System.Collections.Generic.List<CulvertHeelDefinition>();
            foreach (DataGridViewRow row in _gridHeels.Rows)
            {
                if (row.IsNewRow) continue;
                Guid id = row.Tag is Guid ? (Guid)row.Tag : Guid.NewGuid();
                CulvertHeelDefinition existing;
                old.TryGetValue(id, out existing);
                var h = existing ?? new CulvertHeelDefinition { Id = id };
                // An empty checkbox cell counts as enabled.
                h.Enabled = row.Cells["Enabled"].Value == null || Convert.ToBoolean(row.Cells["Enabled"].Value);
                h.Name = Convert.ToString(row.Cells["Name"].Value);
                if (string.IsNullOrWhiteSpace(h.Name)) h.Name = "Topuk";
                // A cell that is not a number throws InvalidOperationException naming the field.
                // ApplyModel's catch shows it, and the excavation fields later in ReadUiToModel
                // are then not copied.
                h.StartStation = ParseGridDouble(row.Cells["Start"].Value, "Topuk başlangıç kilometresi");
                h.EndStation = ParseGridDouble(row.Cells["End"].Value, "Topuk bitiş kilometresi");
                h.Depth = ParseGridDouble(row.Cells["Depth"].Value, "Topuk derinliği");
                h.WidthMode = CulvertHeelWidthMode.FullBarrelWidth;
                if (h.BottomTarget == null) h.BottomTarget = new CulvertVerticalTargetBinding();
                // For a bottom target still derived, the offset is the depth made negative, so
                // Depth 1.2 or -1.2 both give Offset -1.2.
                if (h.BottomTarget.Source == CulvertVerticalTargetSource.Derived) h.BottomTarget.Offset = -Math.Abs(h.Depth);
                heels.Add(h);
            }
            _model.Heels = heels;
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture. Under a comma-decimal
        /// culture "1,50" parses at once and "1.50" fails (Float allows no thousands separator),
        /// then parses as 1.5 invariantly. A null or empty cell fails both and throws.
        /// </summary>
        private static double ParseGridDouble(object value, string label)
        {
            double d;
            string s = Convert.ToString(value);
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out d) &&
                !double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                throw new InvalidOperationException(label + " geçerli bir sayı olmalıdır.");
            return d;
        }



        private static string DescribeApronFootprint(CulvertMouthDefinition mouth)
        {
            if (mouth == null || mouth.ApronFootprintSource == CulvertApronFootprintSource.AutoFromWings)
                return "Otomatik: kanat dış sınırları";
            int n = mouth.ApronCustomFootprint != null && mouth.ApronCustomFootprint.Vertices != null
                ? mouth.ApronCustomFootprint.Vertices.Count : 0;
            // Fewer than three vertices counts as no footprint, since it cannot enclose an area.
            return n >= 3 ? "Plan Polyline: " + n.ToString() + " vertex ✓" : "Plan Polyline seçilmedi";
        }

        /// <summary>
        /// Stores a closed plan polyline as the apron outline in mouth-local coordinates. X is the
        /// distance along the outward direction and Y along mouthLeft, both from the mouth point.
        /// With origin (100,50), outward (1,0) and mouthLeft (0,1), the vertex (103,48) becomes
        /// X=3, Y=-2.
        /// </summary>
        private void SelectApronFootprint(bool inlet)
        {
            var id = _selection.SelectPolyline((inlet ? "Giriş" : "Çıkış") + " apron dış sınırı olacak KAPALI plan polyline'ı seçin:", true);
            if (id.IsNull) return;
            Autodesk.AutoCAD.Geometry.Point2d origin;
            Autodesk.AutoCAD.Geometry.Vector2d outward;
            Autodesk.AutoCAD.Geometry.Vector2d mouthLeft;
            // The frame comes from the axis currently chosen in the combo and the total-length
            // box. Without it there is no mouth point to measure from.
            if (!TryGetMouthPlanFrame(inlet, out origin, out outward, out mouthLeft))
            {
                MessageBox.Show(this, "Önce menfez eksenini ve toplam boyunu tanımlayın. Civil Alignment kullanıyorsanız önce Alignment'ı seçin.", "Menfez", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            var footprint = new CulvertFootprintDefinition { CoordinateMode = CulvertFootprintCoordinateMode.MouthLocal };
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                // The check runs before any model field changes, so a bad pick leaves the mouth
                // definition as it was.
                if (pl == null || !pl.Closed) throw new InvalidOperationException("Apron dış sınırı kapalı 2D Polyline olmalıdır.");
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPoint3dAt(i);
                    var world = new Autodesk.AutoCAD.Geometry.Vector2d(p.X - origin.X, p.Y - origin.Y);
                    // mouthLeft is outward rotated 90° anticlockwise, so the local frame is a
                    // rotation, not a mirror. Bulge signs therefore keep their meaning and are
                    // copied unchanged.
                    footprint.Vertices.Add(new CulvertPlanVertex { X = world.DotProduct(outward), Y = world.DotProduct(mouthLeft), Bulge = pl.GetBulgeAt(i) });
                }
            }
            var mouth = inlet ? _model.Inlet : _model.Outlet;
            mouth.ApronCustomFootprint = footprint;
            mouth.ApronFootprintSource = CulvertApronFootprintSource.CustomPlanPolyline;
            var combo = inlet ? _cmbInletApronSource : _cmbOutletApronSource;
            var label = inlet ? _lblInletApronFootprint : _lblOutletApronFootprint;
            // Setting index 1 fires the combo's handler, which enables the pick button, disables
            // the forward extension and marks the form dirty.
            combo.SelectedIndex = 1;
            label.Text = DescribeApronFootprint(mouth);
            _dirty = true; UpdateStatus();
        }

        /// <summary>
        /// Returns the plan point and the outward and left unit vectors at the inlet or outlet. On
        /// false the identity frame set first is returned. The branch is chosen by the combo index,
        /// not by the model's AxisSource.
        /// </summary>
        private bool TryGetMouthPlanFrame(bool inlet, out Autodesk.AutoCAD.Geometry.Point2d origin,
                                          out Autodesk.AutoCAD.Geometry.Vector2d outward,
                                          out Autodesk.AutoCAD.Geometry.Vector2d mouthLeft)
        {
            origin = new Autodesk.AutoCAD.Geometry.Point2d(0.0, 0.0);
            outward = new Autodesk.AutoCAD.Geometry.Vector2d(1.0, 0.0);
            mouthLeft = new Autodesk.AutoCAD.Geometry.Vector2d(0.0, 1.0);
            var total = (double)_numTotalLength.Value;
            if (_cmbAxisSource.SelectedIndex == 0)
            {
                var s = new Autodesk.AutoCAD.Geometry.Point2d(_model.Placement.AxisStartX, _model.Placement.AxisStartY);
                var e = new Autodesk.AutoCAD.Geometry.Point2d(_model.Placement.AxisEndX, _model.Placement.AxisEndY);
                var dir = e - s;
                if (dir.Length <= 1e-9) return false;
                dir = dir.GetNormal();
                // With start (0,0), end (3,4) and total 20, dir = (0.6,0.8). The inlet origin is
                // (0,0) with outward (-0.6,-0.8); the outlet origin is (12,16) with outward
                // (0.6,0.8) and mouthLeft (-0.8,0.6).
                origin = inlet ? s : s + dir * total;
                outward = inlet ? -dir : dir;
                mouthLeft = new Autodesk.AutoCAD.Geometry.Vector2d(-outward.Y, outward.X).GetNormal();
                return true;
            }
            // Axis sources other than two points or a polyline with a stored handle fall through
            // to the final return false.
            if (_cmbAxisSource.SelectedIndex == 1 && !string.IsNullOrWhiteSpace(_model.Placement.AxisHandle))
            {
                try
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    // Handles are stored as hexadecimal strings, so they are parsed base 16 and
                    // turned back into an ObjectId.
                    long raw = Convert.ToInt64(_model.Placement.AxisHandle, 16);
                    var id = doc.Database.GetObjectId(false, new Handle(raw), 0);
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                        if (pl == null) return false;
                        // The start offset is clamped into [0, length], and the outlet distance is
                        // capped at the polyline length. A culvert longer than the remaining
                        // polyline puts the outlet frame at the polyline end.
                        double start = Math.Max(0.0, Math.Min(pl.Length, _model.Placement.AxisStartOffset));
                        double distance = inlet ? start : Math.Min(pl.Length, start + total);
                        var p = pl.GetPointAtDist(distance);
                        // The first derivative at the point gives the tangent. Only its plan X and
                        // Y are kept as the axis direction.
                        var d = pl.GetFirstDerivative(p);
                        var dir = new Autodesk.AutoCAD.Geometry.Vector2d(d.X, d.Y);
                        if (dir.Length <= 1e-9) return false;
                        dir = dir.GetNormal();
                        origin = new Autodesk.AutoCAD.Geometry.Point2d(p.X, p.Y);
                        outward = inlet ? -dir : dir;
                        mouthLeft = new Autodesk.AutoCAD.Geometry.Vector2d(-outward.Y, outward.X).GetNormal();
                        return true;
                    }
                }
                catch { return false; }
            }
            return false;
        }

        private void InitializeProfileTargetCombos()
        {
            _cmbInvertTarget.DropDownWidth = 560;
            _cmbBarrelTopTarget.DropDownWidth = 560;
            _cmbLeanTopTarget.DropDownWidth = 560;
            _cmbFoundationTopTarget.DropDownWidth = 560;
            // Each combo starts with one derived entry at index 0. Profile entries are added only
            // after an alignment is read.
            ResetProfileCombo(_cmbInvertTarget, "Manuel: giriş kotu + eğim");
            ResetProfileCombo(_cmbBarrelTopTarget, "Tip kesitten türet");
            ResetProfileCombo(_cmbLeanTopTarget, "Gövde dış altından türet");
            ResetProfileCombo(_cmbFoundationTopTarget, "Grobeton üstünden türet");
            UpdateProfileTargetUi();
        }

        private static void ResetProfileCombo(ComboBox combo, string derivedText)
        {
            // The DataSource is cleared first because WinForms does not allow changing Items while
            // a list is bound.
            combo.DataSource = null;
            combo.Items.Clear();
            combo.Items.Add(new ProfileChoice { Name = derivedText, IsDerived = true });
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds the four profile lists from the stored alignment's profiles while keeping the
        /// user's choices. A non-derived current selection wins; otherwise the handle saved in
        /// VerticalTargets is used. Each list is then reselected by handle, falling back to the
        /// derived entry.
        /// </summary>
        private void LoadAlignmentProfileChoices()
        {
            var previousInvert = SelectedProfileChoice(_cmbInvertTarget);
            var previousBarrel = SelectedProfileChoice(_cmbBarrelTopTarget);
            var previousLean = SelectedProfileChoice(_cmbLeanTopTarget);
            var previousFoundation = SelectedProfileChoice(_cmbFoundationTopTarget);
            string selectedInvertHandle = previousInvert != null && !previousInvert.IsDerived ? previousInvert.Handle : _model.VerticalTargets != null && _model.VerticalTargets.Invert != null ? _model.VerticalTargets.Invert.ProfileHandle : null;
            string selectedBarrelHandle = previousBarrel != null && !previousBarrel.IsDerived ? previousBarrel.Handle : _model.VerticalTargets != null && _model.VerticalTargets.BarrelTop != null ? _model.VerticalTargets.BarrelTop.ProfileHandle : null;
            string selectedLeanHandle = previousLean != null && !previousLean.IsDerived ? previousLean.Handle : _model.VerticalTargets != null && _model.VerticalTargets.LeanConcreteTop != null ? _model.VerticalTargets.LeanConcreteTop.ProfileHandle : null;
            string selectedFoundationHandle = previousFoundation != null && !previousFoundation.IsDerived ? previousFoundation.Handle : _model.VerticalTargets != null && _model.VerticalTargets.FoundationTop != null ? _model.VerticalTargets.FoundationTop.ProfileHandle : null;
            ResetProfileCombo(_cmbInvertTarget, "Manuel: giriş kotu + eğim");
            ResetProfileCombo(_cmbBarrelTopTarget, "Tip kesitten türet");
            ResetProfileCombo(_cmbLeanTopTarget, "Gövde dış altından türet");
            ResetProfileCombo(_cmbFoundationTopTarget, "Grobeton üstünden türet");
            // Tests the model's AxisSource, which SelectAxis or BindModel set, not the combo
            // index. The combos stay reduced to their derived entries.
            if (_model.Placement.AxisSource != CulvertAxisSource.Alignment || string.IsNullOrWhiteSpace(_model.Placement.AxisHandle))
            {
                _hasAlignmentRange = false;
                _lblAlignmentRange.Text = "-";
                _lblProfileStatus.Text = "Profil seçimi için önce Kaynak = Civil 3D Alignment seçin ve güzergâhı Ekrandan Seç ile tanımlayın.";
                UpdateProfileTargetUi();
                return;
            }
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Returns straight away, leaving each combo with only its derived entry.
                if (doc == null) return;
                long raw = Convert.ToInt64(_model.Placement.AxisHandle, 16);
                var id = doc.Database.GetObjectId(false, new Handle(raw), 0);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var aln = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (aln == null) return;
                    _alignmentStartingStation = aln.StartingStation;
                    _alignmentEndingStation = aln.EndingStation;
                    _hasAlignmentRange = true;
                    // Changing Minimum and Maximum also pulls the spin box's current Value into
                    // the new range.
                    _numAlignmentStartStation.Minimum = ClampDecimal(_alignmentStartingStation, -1000000m, 10000000m);
                    _numAlignmentStartStation.Maximum = ClampDecimal(_alignmentEndingStation, -1000000m, 10000000m);
                    _lblAlignmentRange.Text = FormatCivilStation(_alignmentStartingStation) + "  →  " + FormatCivilStation(_alignmentEndingStation);
                    int loaded = 0;
                    // Adds the same entries in the same order to all four combos, each labelled
                    // with the profile name and its station range.
                    foreach (ObjectId profileId in aln.GetProfileIds())
                    {
                        var profile = tr.GetObject(profileId, OpenMode.ForRead) as Profile;
                        if (profile == null) continue;
                        var baseChoice = new ProfileChoice
                        {
                            Name = profile.Name + "   [" + FormatCivilStation(profile.StartingStation) + " → " + FormatCivilStation(profile.EndingStation) + "]",
                            Handle = profile.Handle.ToString(),
                            IsDerived = false
                        };
                        _cmbInvertTarget.Items.Add(baseChoice);
                        _cmbBarrelTopTarget.Items.Add(new ProfileChoice { Name = baseChoice.Name, Handle = baseChoice.Handle, IsDerived = false });
                        _cmbLeanTopTarget.Items.Add(new ProfileChoice { Name = baseChoice.Name, Handle = baseChoice.Handle, IsDerived = false });
                        _cmbFoundationTopTarget.Items.Add(new ProfileChoice { Name = baseChoice.Name, Handle = baseChoice.Handle, IsDerived = false });
                        loaded++;
                    }
                    _lblProfileStatus.Text = loaded > 0
                        ? aln.Name + ": " + loaded.ToString() + " bağlı profil bulundu. Hedef profilleri aşağıdaki listelerden seçin."
                        : aln.Name + ": bağlı Civil Profile bulunamadı.";
                }
                // Runs after the transaction has closed. A handle no longer among the profiles
                // falls back to index 0, the derived entry.
                SelectProfileChoiceByHandle(_cmbInvertTarget, selectedInvertHandle);
                SelectProfileChoiceByHandle(_cmbBarrelTopTarget, selectedBarrelHandle);
                SelectProfileChoiceByHandle(_cmbLeanTopTarget, selectedLeanHandle);
                SelectProfileChoiceByHandle(_cmbFoundationTopTarget, selectedFoundationHandle);
            }
            catch (Exception ex)
            {
                // Any failure reading the alignment or profiles is shown in both labels instead of
                // being thrown.
                _lblAlignmentRange.Text = "Profil listesi okunamadı: " + ex.Message;
                _lblProfileStatus.Text = "Profil listesi okunamadı: " + ex.Message;
            }
            // These refreshes run after both the success and the error paths.
            UpdateAxisSourceUi();
            UpdateProfileTargetUi();
            ValidateAlignmentLengthUi();
        }

        /// <summary>
        /// Converts a station to decimal within [min, max]. The decimal cast throws for values out
        /// of range or NaN, so huge negatives map to min and everything else (including NaN) to
        /// max. For example, 1e30 gives 10,000,000.
        /// </summary>
        private static decimal ClampDecimal(double value, decimal min, decimal max)
        {
            decimal d;
            try { d = (decimal)value; } catch { d = value < 0 ? min : max; }
            return Math.Max(min, Math.Min(max, d));
        }

        /// <summary>
        /// Handles are compared case-insensitively. A blank handle, or one not in the list, selects
        /// index 0, and an empty list selects -1.
        /// </summary>
        private static void SelectProfileChoiceByHandle(ComboBox combo, string handle)
        {
            if (string.IsNullOrWhiteSpace(handle))
            {
                combo.SelectedIndex = combo.Items.Count > 0 ? 0 : -1;
                return;
            }
            for (int i = 0; i < combo.Items.Count; i++)
            {
                var choice = combo.Items[i] as ProfileChoice;
                if (choice != null && string.Equals(choice.Handle, handle, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.SelectedIndex = combo.Items.Count > 0 ? 0 : -1;
        }

        private static ProfileChoice SelectedProfileChoice(ComboBox combo)
        {
            return combo.SelectedItem as ProfileChoice;
        }

        private void UpdateAxisSourceUi()
        {
            // Profile targets and the alignment start station apply only to index 2, the Civil 3D
            // Alignment axis.
            bool civilAlignment = _cmbAxisSource.SelectedIndex == 2;
            _numAlignmentStartStation.Enabled = civilAlignment;
            _lblAlignmentRange.Enabled = civilAlignment;
            _cmbInvertTarget.Enabled = civilAlignment;
            _cmbBarrelTopTarget.Enabled = civilAlignment;
            _cmbLeanTopTarget.Enabled = civilAlignment;
            _cmbFoundationTopTarget.Enabled = civilAlignment;
            if (!civilAlignment)
                _lblProfileStatus.Text = "Civil Profile hedefleri yalnız Civil 3D Alignment ekseni ile kullanılabilir.";
            else if (string.IsNullOrWhiteSpace(_model.Placement.AxisHandle))
                _lblProfileStatus.Text = "Civil Alignment'ı Ekrandan Seç ile seçin; bağlı profiller otomatik yüklenecek.";
            // Runs after the enables above, because it may disable the barrel-top combo again for
            // circular sections.
            UpdateSectionKindConstraints();
            UpdateProfileTargetUi();
        }

        private void UpdateProfileTargetUi()
        {
            var invert = SelectedProfileChoice(_cmbInvertTarget);
            // Manual invert inputs switch off only when the axis is an alignment and the invert
            // combo holds a real profile.
            bool use = _cmbAxisSource.SelectedIndex == 2 && invert != null && !invert.IsDerived;
            _numStartElevation.Enabled = !use;
            _numSlope.Enabled = !use;
            _lblManualInvertMode.Enabled = true;
            _lblManualInvertMode.Text = use
                ? "Pasif — akar / iç taban kotu seçilen Civil Profile'dan okunuyor."
                : "Aktif — manuel giriş kotu + boyuna eğim kullanılıyor.";
        }

        /// <summary>
        /// Shows the local and Civil station ranges, or a warning when start plus length passes the
        /// alignment end. With an end of 1500, start 1490 and length 20, the end is 1510 and the
        /// warning shows. A 1e-6 tolerance keeps an exact fit valid.
        /// </summary>
        private void ValidateAlignmentLengthUi()
        {
            if (_cmbAxisSource.SelectedIndex != 2 || !_hasAlignmentRange) return;
            double start = (double)_numAlignmentStartStation.Value;
            double end = start + (double)_numTotalLength.Value;
            if (end > _alignmentEndingStation + 0.000001)
                _lblStationRange.Text = "⚠ Alignment üzerinde " + FormatCivilStation(start) + " → " + FormatCivilStation(end) + " aralığı bitişi aşıyor";
            else
                _lblStationRange.Text = "Yerel 0+000.00 → " + FormatStation((double)_numTotalLength.Value) + "   |   Civil " + FormatCivilStation(start) + " → " + FormatCivilStation(end);
        }

        private static string FormatCivilStation(double station)
        {
            // The sign goes in front and the kilometre and metres come from the absolute value. So
            // 1234.5 gives "1+234.50" and -12.3 gives "-0+012.30".
            string sign = station < 0.0 ? "-" : string.Empty;
            double abs = Math.Abs(station);
            int km = (int)Math.Floor(abs / 1000.0);
            double m = abs - (km * 1000.0);
            return sign + km.ToString() + "+" + m.ToString("000.00");
        }

        private void SelectAxis()
        {
            if (_cmbAxisSource.SelectedIndex == 0)
            {
                // Null means the pick was cancelled. The second point sets only the direction; its
                // distance is shown just as a check value.
                var pts = _selection.SelectTwoPoints("Menfez GİRİŞ noktasını (Km 0+000) seçin:", "Menfezin ÇIKIŞ yönünde herhangi bir nokta seçin:");
                if (pts == null) return;
                _model.Placement.AxisSource = CulvertAxisSource.TwoPoints;
                _model.Placement.AxisStartX = pts.Item1.X; _model.Placement.AxisStartY = pts.Item1.Y; _model.Placement.AxisEndX = pts.Item2.X; _model.Placement.AxisEndY = pts.Item2.Y;
                // Two-point axes always start at the first point, so the offset is reset.
                _model.Placement.AxisStartOffset = 0;
                double chord = pts.Item1.DistanceTo(pts.Item2);
                _lblAxis.Text = "Giriş (0+000) + çıkış yönü seçildi / yön kontrolü " + chord.ToString("0.00") + " m";
            }
            else if (_cmbAxisSource.SelectedIndex == 1)
            {
                // The axis polyline's handle is stored, not its geometry, so later reads reopen
                // the entity by handle.
                var id = _selection.SelectPolyline("Menfez eksen polyline'ını seçin:", false);
                if (id.IsNull) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (pl == null) return;
                    _model.Placement.AxisSource = CulvertAxisSource.Polyline;
                    _model.Placement.AxisHandle = pl.Handle.ToString();
                    double length = pl.Length;
                    _model.Placement.AxisStartOffset = 0;
                    // The culvert length follows the whole polyline, clamped to the spin box
                    // range. A 35.2 m polyline gives 35.20, and a 0.05 m one gives the 0.10
                    // minimum.
                    _numTotalLength.Value = Clamp(_numTotalLength, (decimal)length);
                    UpdateLengthControls();
                    _lblAxis.Text = "Polyline " + pl.Handle.ToString() + " / başlangıç=Giriş 0+000, artan mesafe=Çıkış";
                }
            }
            else
            {
                var id = _selection.SelectAlignment("Menfez güzergâhı olacak Civil 3D Alignment'ı seçin:");
                if (id.IsNull) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var aln = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (aln == null) return;
                    _model.Placement.AxisSource = CulvertAxisSource.Alignment;
                    _model.Placement.AxisHandle = aln.Handle.ToString();
                    // The culvert start station defaults to the alignment's starting station. The
                    // spin box is set to match after its range is narrowed.
                    _model.Placement.AlignmentStartStation = aln.StartingStation;
                    _numAlignmentStartStation.Minimum = ClampDecimal(aln.StartingStation, -1000000m, 10000000m);
                    _numAlignmentStartStation.Maximum = ClampDecimal(aln.EndingStation, -1000000m, 10000000m);
                    _numAlignmentStartStation.Value = Clamp(_numAlignmentStartStation, (decimal)aln.StartingStation);
                    // The total length is reduced only if it exceeds the alignment length. The
                    // 0.10 floor matches the total-length box minimum.
                    double available = Math.Max(0.10, aln.EndingStation - aln.StartingStation);
                    if ((double)_numTotalLength.Value > available) _numTotalLength.Value = Clamp(_numTotalLength, (decimal)available);
                    _lblAxis.Text = "Alignment: " + aln.Name + " / " + aln.Handle.ToString();
                    _lblProfileStatus.Text = "Profil listesi yükleniyor...";
                    _alignmentStartingStation = aln.StartingStation;
                    _alignmentEndingStation = aln.EndingStation;
                    _hasAlignmentRange = true;
                }
                // Called after the transaction is disposed. It reopens the alignment to list its
                // profiles and reselect saved targets.
                LoadAlignmentProfileChoices();
            }
            _dirty = true; UpdateStatus();
        }

        private void OpenTypes()
        {
            var dlg = new MenfezTipleriForm();
            // LoadSectionTypes is the callback handed to ShowChild, so the section list can be
            // refreshed from the library that form edits.
            CulvertFormHostService.ShowChild(this, dlg, LoadSectionTypes);
        }

        /// <summary>
        /// Reads the section library in its own transaction and rebinds the section combo. It
        /// reselects the model's section by Id and flags a fingerprint difference against the
        /// stored snapshot. If the Id is missing from the library, the combo keeps whatever item
        /// binding selected.
        /// </summary>
        private void LoadSectionTypes()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            System.Collections.Generic.List<CulvertSectionDefinition> sections;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                sections = new CulvertRepository().GetSectionTypes(doc.Database, tr);
                tr.Commit();
            }
            var selected = _model.SectionTypeId;
            _loadingSectionTypes = true;
            try
            {
                _cmbSection.DataSource = null;
                _cmbSection.DisplayMember = "Name";
                _cmbSection.ValueMember = "Id";
                // Binding a list selects its first item, so without a match below the first
                // section type is shown.
                _cmbSection.DataSource = sections;
                _sectionLibraryDiffers = false;
                if (selected != System.Guid.Empty)
                {
                    var found = sections.FirstOrDefault(x => x.Id == selected);
                    if (found != null)
                    {
                        _cmbSection.SelectedItem = found;
                        if (_model.SectionSnapshot != null)
                        {
                            // Only compared when both the library entry and a stored snapshot
                            // exist; the comparison ignores case.
                            _sectionLibraryDiffers = !string.Equals(_model.SectionSnapshot.GeometryFingerprint, found.GeometryFingerprint, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                // The selection set above is programmatic, so any earlier user pick no longer
                // forces snapshot replacement.
                _sectionSelectionChangedByUser = false;
            }
            finally { _loadingSectionTypes = false; }
            UpdateSectionKindConstraints();
            UpdateStatus();
        }

        private void BindModel()
        {
            _txtName.Text = _model.Name;
            // Maps Polyline to 1 and Alignment to 2; every other source shows as two points.
            _cmbAxisSource.SelectedIndex = _model.Placement.AxisSource == CulvertAxisSource.Polyline ? 1 :
                (_model.Placement.AxisSource == CulvertAxisSource.Alignment ? 2 : 0);
            // Every Value assignment goes through Clamp, because NumericUpDown throws when Value
            // is outside Minimum..Maximum.
            _numAlignmentStartStation.Value = Clamp(_numAlignmentStartStation, (decimal)_model.Placement.AlignmentStartStation);
            _numStartElevation.Value = Clamp(_numStartElevation, (decimal)_model.Placement.ReferenceElevation);
            _numSlope.Value = Clamp(_numSlope, (decimal)_model.Placement.SlopePercent);
            // Negative lengths count as zero, and a zero total falls back to 20 m. A legacy left 5
            // and right 15 shows 20.
            double total = Math.Max(0.0, _model.Placement.LeftLength.Value) + Math.Max(0.0, _model.Placement.RightLength.Value);
            if (total <= 1e-9) total = 20.0;
            _numTotalLength.Value = Clamp(_numTotalLength, (decimal)total);
            _chkLean.Checked = _model.LeanConcrete.Enabled;
            _numLeanThickness.Value = Clamp(_numLeanThickness, (decimal)_model.LeanConcrete.Thickness);
            _numLeanOverhang.Value = Clamp(_numLeanOverhang, (decimal)_model.LeanConcrete.LeftOverhang);
            // Read once and passed to every wing editor as the default start height.
            double defaultWingStart = ResolveDefaultWingStartHeight();
            _inletLeft.Bind(_model.Inlet.LeftWing, defaultWingStart);
            _inletRight.Bind(_model.Inlet.RightWing, defaultWingStart);
            _outletLeft.Bind(_model.Outlet.LeftWing, defaultWingStart);
            _outletRight.Bind(_model.Outlet.RightWing, defaultWingStart);
            _chkInletApron.Checked = _model.Inlet.ApronEnabled;
            _numInletApronThickness.Value = Clamp(_numInletApronThickness, (decimal)_model.Inlet.ApronThickness);
            _numInletApronForwardExtension.Value = Clamp(_numInletApronForwardExtension, (decimal)Math.Max(0.0, _model.Inlet.ApronForwardExtension));
            // The enum value is used as the item index, so the enum and the item order in
            // MakeMouthTab must stay aligned.
            _cmbInletApronSource.SelectedIndex = (int)_model.Inlet.ApronFootprintSource;
            _cmbInletApronSlope.SelectedIndex = (int)_model.Inlet.ApronSlopeMode;
            _numInletApronManualSlope.Value = Clamp(_numInletApronManualSlope, (decimal)_model.Inlet.ApronManualSlopePercent);
            _lblInletApronFootprint.Text = DescribeApronFootprint(_model.Inlet);
            _numInletApronManualSlope.Enabled = _cmbInletApronSlope.SelectedIndex == 1;
            _numInletApronForwardExtension.Enabled = _cmbInletApronSource.SelectedIndex == 0;
            _chkOutletApron.Checked = _model.Outlet.ApronEnabled;
            _numOutletApronThickness.Value = Clamp(_numOutletApronThickness, (decimal)_model.Outlet.ApronThickness);
            _numOutletApronForwardExtension.Value = Clamp(_numOutletApronForwardExtension, (decimal)Math.Max(0.0, _model.Outlet.ApronForwardExtension));
            _cmbOutletApronSource.SelectedIndex = (int)_model.Outlet.ApronFootprintSource;
            _cmbOutletApronSlope.SelectedIndex = (int)_model.Outlet.ApronSlopeMode;
            _numOutletApronManualSlope.Value = Clamp(_numOutletApronManualSlope, (decimal)_model.Outlet.ApronManualSlopePercent);
            _lblOutletApronFootprint.Text = DescribeApronFootprint(_model.Outlet);
            _numOutletApronManualSlope.Enabled = _cmbOutletApronSlope.SelectedIndex == 1;
            _numOutletApronForwardExtension.Enabled = _cmbOutletApronSource.SelectedIndex == 0;
            LoadHeelsToGrid();
            if (_model.Excavation == null) _model.Excavation = new CulvertExcavationDefinition();
            _chkExcavation.Checked = _model.Excavation.Enabled;
            _numWorking.Value = Clamp(_numWorking, (decimal)_model.Excavation.WorkingSpace);
            // Cut and fill slopes of zero fall back to the single legacy slope, then to 1.00. Cut
            // 0 with legacy 1.5 shows 1.5.
            double legacySlope = _model.Excavation.SlopeHorizontalPerVertical > 1e-9 ? _model.Excavation.SlopeHorizontalPerVertical : 1.00;
            double cutSlope = _model.Excavation.CutSlopeHorizontalPerVertical > 1e-9 ? _model.Excavation.CutSlopeHorizontalPerVertical : legacySlope;
            double fillSlope = _model.Excavation.FillSlopeHorizontalPerVertical > 1e-9 ? _model.Excavation.FillSlopeHorizontalPerVertical : legacySlope;
            _numCutSlope.Value = Clamp(_numCutSlope, (decimal)cutSlope);
            _numFillSlope.Value = Clamp(_numFillSlope, (decimal)fillSlope);
            // Max daylight is shown as at least 1 m, which is also the box minimum.
            _numMaxDaylight.Value = Clamp(_numMaxDaylight, (decimal)Math.Max(1.0, _model.Excavation.MaxDaylightDistance));
            _chkCreateExcSurface.Checked = false;
            _chkExcHatching.Checked = _model.Excavation.CreateSlopeHatching;
            _chkHeelExcavation.Checked = _model.Excavation.HeelExcavationEnabled;
            _numHeelSlope.Value = Clamp(_numHeelSlope, (decimal)Math.Max(0.01, _model.Excavation.HeelSlopeHorizontalPerVertical));
            LoadExcavationSurfaces(_model.Excavation.SurfaceHandle);
            UpdateExcavationUi();
            if (_model.Placement.AxisSource == CulvertAxisSource.Polyline) _lblAxis.Text = "Polyline " + (_model.Placement.AxisHandle ?? "-") + " / başlangıç=Giriş 0+000";
            else if (_model.Placement.AxisSource == CulvertAxisSource.Alignment) _lblAxis.Text = "Civil Alignment " + (_model.Placement.AxisHandle ?? "-") + " / menfez başlangıcı " + FormatCivilStation(_model.Placement.AlignmentStartStation);
            else _lblAxis.Text = "2 Nokta / Giriş 0+000 + çıkış yönü";
            // LoadAlignmentProfileChoices calls UpdateAxisSourceUi itself, so only one of the two
            // runs.
            if (_model.Placement.AxisSource == CulvertAxisSource.Alignment) LoadAlignmentProfileChoices(); else UpdateAxisSourceUi();
            UpdateLengthControls();
            ValidateAlignmentLengthUi();
            UpdateSectionKindConstraints();
            // Cancels the dirty marks caused by the assignments above, except when the model was
            // converted on open.
            _dirty = _legacyElevationWasUpgraded;
            UpdateStatus();
        }

        private void ReadUiToModel()
        {
            // A blank name box keeps the previous name instead of clearing it.
            _model.Name = string.IsNullOrWhiteSpace(_txtName.Text) ? _model.Name : _txtName.Text.Trim();
            // The index is clamped to 0..2 before the cast, so an unselected combo (-1) stores the
            // first source.
            _model.Placement.AxisSource = (CulvertAxisSource)Math.Max(0, Math.Min(2, _cmbAxisSource.SelectedIndex));
            _model.Placement.ElevationReferenceMode = CulvertElevationReferenceMode.AxisReference;
            _model.Placement.ReferenceElevation = (double)_numStartElevation.Value;
            _model.Placement.SlopePercent = (double)_numSlope.Value;
            double totalLength = (double)_numTotalLength.Value;
            // Inlet-at-0 layout: nothing lies before the reference point, and the whole length
            // runs after it.
            _model.Placement.LeftLength.SetManual(0.0);
            _model.Placement.RightLength.SetManual(totalLength);
            // Keeps any polyline start offset from a legacy conversion but never lets it go
            // negative.
            _model.Placement.AxisStartOffset = Math.Max(0.0, _model.Placement.AxisStartOffset);
            if (_model.Placement.AxisSource == CulvertAxisSource.Alignment)
                _model.Placement.AlignmentStartStation = (double)_numAlignmentStartStation.Value;
            // StartElevation mirrors ReferenceElevation, since the reference point is now the
            // inlet.
            _model.Placement.StartElevation = _model.Placement.ReferenceElevation;

            if (_model.VerticalTargets == null) _model.VerticalTargets = new CulvertVerticalTargetSet();
            // The invert falls back to manual start elevation plus slope. The manual values below
            // are copied into the binding even when a profile is selected.
            ApplyProfileTargetFromCombo(_cmbInvertTarget, _model.VerticalTargets.Invert, CulvertVerticalTargetSource.StartElevationAndSlope, CulvertVerticalReference.None);
            _model.VerticalTargets.Invert.StartElevation = _model.Placement.ReferenceElevation;
            _model.VerticalTargets.Invert.SlopePercent = _model.Placement.SlopePercent;
            ApplyProfileTargetFromCombo(_cmbBarrelTopTarget, _model.VerticalTargets.BarrelTop, CulvertVerticalTargetSource.Derived, CulvertVerticalReference.Invert);
            ApplyProfileTargetFromCombo(_cmbLeanTopTarget, _model.VerticalTargets.LeanConcreteTop, CulvertVerticalTargetSource.Derived, CulvertVerticalReference.BarrelOuterBottom);
            ApplyProfileTargetFromCombo(_cmbFoundationTopTarget, _model.VerticalTargets.FoundationTop, CulvertVerticalTargetSource.Derived, CulvertVerticalReference.LeanConcreteTop);
            // Raised here and again to 6 further down, so after this method the schema is always
            // at least 6.
            _model.SchemaVersion = Math.Max(_model.SchemaVersion, 5);

            var section = _cmbSection.SelectedItem as CulvertSectionDefinition;
            // The stored snapshot is replaced only if none exists, the user picked a section, or
            // the model has no type Id. A library change alone never overwrites an existing
            // culvert's section.
            if (section != null && (_model.SectionSnapshot == null || _sectionSelectionChangedByUser || _model.SectionTypeId == System.Guid.Empty))
            {
                _model.SectionTypeId = section.Id;
                _model.SectionSnapshot = section;
                _sectionSelectionChangedByUser = false;
                _sectionLibraryDiffers = false;
            }
            _model.LeanConcrete.Enabled = _chkLean.Checked;
            _model.LeanConcrete.Thickness = (double)_numLeanThickness.Value;
            _model.LeanConcrete.LeftOverhang = (double)_numLeanOverhang.Value;
            _model.LeanConcrete.RightOverhang = (double)_numLeanOverhang.Value;
            // Each wing editor writes its own fields into the matching wing definition.
            _inletLeft.Apply(_model.Inlet.LeftWing); _inletRight.Apply(_model.Inlet.RightWing);
            _outletLeft.Apply(_model.Outlet.LeftWing); _outletRight.Apply(_model.Outlet.RightWing);
            _model.Inlet.ApronEnabled = _chkInletApron.Checked;
            _model.Inlet.ApronThickness = (double)_numInletApronThickness.Value;
            _model.Inlet.ApronForwardExtension = (double)_numInletApronForwardExtension.Value;
            // Math.Max turns an unselected combo (-1) into index 0 before the enum cast.
            _model.Inlet.ApronFootprintSource = (CulvertApronFootprintSource)Math.Max(0, _cmbInletApronSource.SelectedIndex);
            _model.Inlet.ApronSlopeMode = (CulvertApronSlopeMode)Math.Max(0, _cmbInletApronSlope.SelectedIndex);
            _model.Inlet.ApronManualSlopePercent = (double)_numInletApronManualSlope.Value;
            _model.Outlet.ApronEnabled = _chkOutletApron.Checked;
            _model.Outlet.ApronThickness = (double)_numOutletApronThickness.Value;
            _model.Outlet.ApronForwardExtension = (double)_numOutletApronForwardExtension.Value;
            _model.Outlet.ApronFootprintSource = (CulvertApronFootprintSource)Math.Max(0, _cmbOutletApronSource.SelectedIndex);
            _model.Outlet.ApronSlopeMode = (CulvertApronSlopeMode)Math.Max(0, _cmbOutletApronSlope.SelectedIndex);
            _model.Outlet.ApronManualSlopePercent = (double)_numOutletApronManualSlope.Value;
            // Can throw on an invalid heel cell, which stops the method before the excavation
            // fields below.
            ReadHeelsFromGrid();
            _model.SchemaVersion = Math.Max(_model.SchemaVersion, 6);
            if (_model.Excavation == null) _model.Excavation = new CulvertExcavationDefinition();
            _model.Excavation.Enabled = _chkExcavation.Checked;
            _model.Excavation.SurfaceHandle = SelectedExcavationSurfaceHandle();
            _model.Excavation.WorkingSpace = (double)_numWorking.Value;
            _model.Excavation.CutSlopeHorizontalPerVertical = (double)_numCutSlope.Value;
            _model.Excavation.FillSlopeHorizontalPerVertical = (double)_numFillSlope.Value;
            // The single legacy slope field mirrors the cut slope, so readers of the old field
            // still get a value.
            _model.Excavation.SlopeHorizontalPerVertical = _model.Excavation.CutSlopeHorizontalPerVertical;
            _model.Excavation.MaxDaylightDistance = (double)_numMaxDaylight.Value;
            // Written as false whatever the checkbox shows.
            _model.Excavation.CreateGradingSurface = false;
            _model.Excavation.CreateSlopeHatching = _chkExcHatching.Checked;
            _model.Excavation.HeelExcavationEnabled = _chkHeelExcavation.Checked;
            _model.Excavation.HeelSlopeHorizontalPerVertical = (double)_numHeelSlope.Value;
        }

        /// <summary>
        /// Lists every TIN surface behind a placeholder at index 0 whose handle is null, then
        /// reselects the preferred handle or falls back to the placeholder. Surfaces that fail to
        /// open, or are not TIN surfaces, are skipped.
        /// </summary>
        private void LoadExcavationSurfaces(string preferredHandle)
        {
            var previous = preferredHandle;
            _cmbExcavationSurface.BeginUpdate();
            try
            {
                _cmbExcavationSurface.Items.Clear();
                _cmbExcavationSurface.Items.Add(new SurfaceChoice { Name = "(TIN Surface seçin)", Handle = null });
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null && CivilApplication.ActiveDocument != null)
                {
                    // Surfaces are only read here, and an open-close transaction is used for that.
                    using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (ObjectId id in CivilApplication.ActiveDocument.GetSurfaceIds())
                        {
                            try
                            {
                                var tin = tr.GetObject(id, OpenMode.ForRead, false) as TinSurface;
                                if (tin == null) continue;
                                _cmbExcavationSurface.Items.Add(new SurfaceChoice { Name = tin.Name, Handle = tin.Handle.ToString() });
                            }
                            catch { }
                        }
                        tr.Commit();
                    }
                }
                int selected = 0;
                if (!string.IsNullOrWhiteSpace(previous))
                {
                    // Starts at 1 to skip the placeholder, and matches handles case-insensitively.
                    for (int i = 1; i < _cmbExcavationSurface.Items.Count; i++)
                    {
                        var c = _cmbExcavationSurface.Items[i] as SurfaceChoice;
                        if (c != null && string.Equals(c.Handle, previous, StringComparison.OrdinalIgnoreCase)) { selected = i; break; }
                    }
                }
                _cmbExcavationSurface.SelectedIndex = selected;
            }
            finally { _cmbExcavationSurface.EndUpdate(); UpdateExcavationSurfaceLabel(); }
        }

        private void SelectExcavationSurfaceFromCad()
        {
            // A null id means the pick was cancelled, and nothing changes.
            var id = _selection.SelectTinSurface("Menfez kazı/dolgu grading hedefi olacak TIN Surface'ı seçin");
            if (id.IsNull) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            string handle = null;
            string name = null;
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var tin = tr.GetObject(id, OpenMode.ForRead, false) as TinSurface;
                if (tin != null) { handle = tin.Handle.ToString(); name = tin.Name; }
                tr.Commit();
            }
            if (string.IsNullOrWhiteSpace(handle)) return;
            // Reloads the list with the picked handle preferred. The loop below selects it, or
            // appends it if the reload did not list it.
            LoadExcavationSurfaces(handle);
            bool found = false;
            for (int i = 0; i < _cmbExcavationSurface.Items.Count; i++)
            {
                var c = _cmbExcavationSurface.Items[i] as SurfaceChoice;
                if (c != null && string.Equals(c.Handle, handle, StringComparison.OrdinalIgnoreCase)) { _cmbExcavationSurface.SelectedIndex = i; found = true; break; }
            }
            if (!found)
            {
                // Falls back to the handle as display text when no name was read.
                _cmbExcavationSurface.Items.Add(new SurfaceChoice { Name = name ?? handle, Handle = handle });
                _cmbExcavationSurface.SelectedIndex = _cmbExcavationSurface.Items.Count - 1;
            }
            _dirty = true; UpdateExcavationSurfaceLabel();
        }

        private string SelectedExcavationSurfaceHandle()
        {
            var c = _cmbExcavationSurface.SelectedItem as SurfaceChoice;
            // The placeholder also returns null, so "no surface" and "placeholder selected" look
            // the same to ReadUiToModel and ApplyModel.
            return c == null ? null : c.Handle;
        }

        private void UpdateExcavationSurfaceLabel()
        {
            var c = _cmbExcavationSurface.SelectedItem as SurfaceChoice;
            _lblExcavationSurface.Text = c == null || string.IsNullOrWhiteSpace(c.Handle) ? "TIN Surface seçilmedi." : c.Name + " / " + c.Handle;
        }

        private void UpdateExcavationUi()
        {
            // Every excavation input follows the main checkbox. Heel slope also needs heel
            // excavation to be on.
            bool on = _chkExcavation.Checked;
            _cmbExcavationSurface.Enabled = on;
            _numWorking.Enabled = on;
            _numCutSlope.Enabled = on;
            _numFillSlope.Enabled = on;
            _numMaxDaylight.Enabled = on;
            // Keeps the surface checkbox disabled and unchecked in every state.
            const bool surfaceOptionTemporarilyDisabled = true;
            _chkCreateExcSurface.Checked = false;
            _chkCreateExcSurface.Enabled = on && !surfaceOptionTemporarilyDisabled;
            _chkExcHatching.Enabled = on;
            _chkHeelExcavation.Enabled = on;
            _numHeelSlope.Enabled = on && _chkHeelExcavation.Checked;
        }

        /// <summary>
        /// Writes one combo's choice into a vertical target binding. A real profile sets
        /// CivilProfile plus its handle and leaves DerivedFrom untouched. Anything else sets the
        /// given derived source and reference and clears the handle.
        /// </summary>
        private static void ApplyProfileTargetFromCombo(ComboBox combo, CulvertVerticalTargetBinding binding,
                                                        CulvertVerticalTargetSource derivedSource,
                                                        CulvertVerticalReference derivedReference)
        {
            if (binding == null) return;
            var choice = SelectedProfileChoice(combo);
            if (choice != null && !choice.IsDerived && !string.IsNullOrWhiteSpace(choice.Handle))
            {
                binding.Source = CulvertVerticalTargetSource.CivilProfile;
                binding.ProfileHandle = choice.Handle;
            }
            else
            {
                binding.Source = derivedSource;
                binding.DerivedFrom = derivedReference;
                binding.ProfileHandle = null;
            }
        }

        private void OpenLast3dDiagnosticLog()
        {
            // Gövde ve kazı tanı kayıtlarından, ikisi de varsa tarih/saatine göre en yeni olanı açılır.
            var barrelLogPath = CulvertBarrelGenerator.LastDiagnosticLogPath;
            // When the barrel generator has no recorded path, a fixed file name under the temp
            // folder is tried instead.
            if (string.IsNullOrWhiteSpace(barrelLogPath))
                barrelLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "PELNEVIO_MenfezLogs", "Menfez3D_Last.log");
            var excavationLogPath = CulvertAssemblyBuildService.LastExcavationDiagnosticLogPath;
            string path = null;
            bool barrelLogExists = !string.IsNullOrWhiteSpace(barrelLogPath) && System.IO.File.Exists(barrelLogPath);
            bool excavationLogExists = !string.IsNullOrWhiteSpace(excavationLogPath) && System.IO.File.Exists(excavationLogPath);
            if (barrelLogExists && excavationLogExists)
            {
                var t1 = System.IO.File.GetLastWriteTime(barrelLogPath);
                var t2 = System.IO.File.GetLastWriteTime(excavationLogPath);
                // On equal timestamps the excavation log is chosen.
                path = t2 >= t1 ? excavationLogPath : barrelLogPath;
            }
            else if (excavationLogExists) path = excavationLogPath;
            else if (barrelLogExists) path = barrelLogPath;

            if (string.IsNullOrWhiteSpace(path))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "Henüz menfez tanı logu oluşmadı. Önce Uygula ile bir üretim denemesi yapın.",
                    "Menfez - Tanı Logu", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The path is quoted so paths with spaces reach Notepad as one argument.
                System.Diagnostics.Process.Start("notepad.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "Log açılamadı. Dosya yolu:\r\n" + path + "\r\n\r\n" + ex.Message,
                    "Menfez - Tanı Logu", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reads every control into the model, then checks in order: section chosen, axis defined
        /// for its source, alignment range, and excavation prerequisites. Each failure warns and
        /// switches tab without building. Only when all pass is the model built and committed.
        /// </summary>
        private void ApplyModel()
        {
            try
            {
                // The model is already updated when validation starts, so a warning exit still
                // leaves the read values in it.
                ReadUiToModel();
                if (_model.SectionSnapshot == null)
                {
                    MessageBox.Show(this, "Önce Gövde sekmesinden menfez tipi seçin veya yeni tip oluşturun.", "Menfez", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _tabs.SelectedIndex = 1;
                    return;
                }
                if (_model.Placement.AxisSource == CulvertAxisSource.TwoPoints)
                {
                    var start = new Autodesk.AutoCAD.Geometry.Point2d(_model.Placement.AxisStartX, _model.Placement.AxisStartY);
                    var end = new Autodesk.AutoCAD.Geometry.Point2d(_model.Placement.AxisEndX, _model.Placement.AxisEndY);
                    // Two coincident points (within 1e-6) mean no two-point axis has been picked
                    // yet.
                    if (start.GetDistanceTo(end) <= 1e-6) { MessageBox.Show(this, "Menfez eksenini seçin.", "Menfez", MessageBoxButtons.OK, MessageBoxIcon.Warning); _tabs.SelectedIndex = 0; return; }
                }
                if (_model.Placement.AxisSource == CulvertAxisSource.Polyline && string.IsNullOrWhiteSpace(_model.Placement.AxisHandle))
                {
                    MessageBox.Show(this, "Menfez eksen polyline'ını seçin.", "Menfez", MessageBoxButtons.OK, MessageBoxIcon.Warning); _tabs.SelectedIndex = 0; return;
                }
                if (_model.Placement.AxisSource == CulvertAxisSource.Alignment)
                {
                    if (string.IsNullOrWhiteSpace(_model.Placement.AxisHandle))
                    {
                        MessageBox.Show(this, "Civil 3D Alignment seçin.", "Menfez", MessageBoxButtons.OK, MessageBoxIcon.Warning); _tabs.SelectedIndex = 0; return;
                    }
                    // Checked only when a range was read. It uses the stored start station, which
                    // ReadUiToModel took from the spin box. Start 1490 plus 20 m against an end of
                    // 1500 is rejected.
                    if (_hasAlignmentRange && _model.Placement.AlignmentStartStation + (double)_numTotalLength.Value > _alignmentEndingStation + 0.000001)
                    {
                        MessageBox.Show(this, "Menfez başlangıç km + toplam boy seçilen Alignment bitiş kilometresini aşıyor.", "Menfez", MessageBoxButtons.OK, MessageBoxIcon.Warning); _tabs.SelectedIndex = 0; return;
                    }
                }
                if (_model.Excavation != null && _model.Excavation.Enabled)
                {
                    // Grading is built from the lean concrete's bottom outline, so excavation
                    // requires lean concrete to be on.
                    if (_model.LeanConcrete == null || !_model.LeanConcrete.Enabled)
                    {
                        MessageBox.Show(this, "Kazı / dolgu grading grobetonun ALT dış sınırından üretildiği için önce 'Grobeton oluştur' seçeneğini etkinleştirin.", "Menfez - Kazı / Dolgu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // The excavation tab is found by caption text, not by index.
                        _tabs.SelectedTab = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(x => x.Text.Contains("Kazı"));
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(_model.Excavation.SurfaceHandle))
                    {
                        MessageBox.Show(this, "Kazı / dolgu grading için hedef arazi TIN Surface seçin.", "Menfez - Kazı / Dolgu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        _tabs.SelectedTab = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(x => x.Text.Contains("Kazı"));
                        return;
                    }
                }
                // Builds and writes the assembly; the maximum segment length goes alongside the
                // model.
                var summary = new CulvertAssemblyBuildService().BuildAndCommit(_model, (double)_numAno.Value);
                _dirty = false;
                _legacyElevationWasUpgraded = false;
                Text = "Menfez Edit - " + _model.Name;
                UpdateStatus();
                // Raised before the success message box, so listeners run while the dialog is not
                // yet shown.
                if (ModelApplied != null) ModelApplied(this, EventArgs.Empty);
                MessageBox.Show(this, "Menfez assembly oluşturuldu/güncellendi. " + summary.ToUserText() + " Model DWG içinde Root GUID ile kaydedildi.", "Menfez", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                // Catches failures from reading the grid, the build and the commit. The barrel log
                // path is added only if that file exists.
                var message = ex.Message;
                string diagPath = CulvertBarrelGenerator.LastDiagnosticLogPath;
                if (!string.IsNullOrWhiteSpace(diagPath) && System.IO.File.Exists(diagPath))
                {
                    message += "\r\n\r\n3D tanı logu:\r\n" + diagPath +
                               "\r\n\r\nFormdaki 'Son 3D Log' düğmesiyle açabilirsiniz.";
                }
                _status.Text = "✕ Uygulama başarısız: " + ex.Message;
                MessageBox.Show(this, message, "Menfez - Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prefers the combo's current item and falls back to the stored snapshot when nothing is
        /// bound or selected.
        /// </summary>
        private CulvertSectionDefinition ActiveSectionForUi()
        {
            var selected = _cmbSection.SelectedItem as CulvertSectionDefinition;
            return selected != null ? selected : _model.SectionSnapshot;
        }

        /// <summary>
        /// Returns the section's outer height: the largest vertex Z minus the smallest. Z from -0.3
        /// to 3.2 gives 3.5. With no section, no vertices, only null vertices or zero height, it
        /// returns 4.80.
        /// </summary>
        private double ResolveDefaultWingStartHeight()
        {
            var section = ActiveSectionForUi();
            if (section == null || section.OuterLoop == null || section.OuterLoop.Vertices == null || section.OuterLoop.Vertices.Count == 0)
                return 4.80;
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (var v in section.OuterLoop.Vertices)
            {
                if (v == null) continue;
                min = Math.Min(min, v.Z);
                max = Math.Max(max, v.Z);
            }
            if (max != double.MinValue && min != double.MaxValue)
            {
                double height = max - min;
                if (height > 1e-6) return height;
            }
            return 4.80;
        }

        private void RefreshWingHeightDefaultsFromSection()
        {
            double defaultHeight = ResolveDefaultWingStartHeight();
            _inletLeft.RefreshSectionDefaultStartHeight(defaultHeight);
            _inletRight.RefreshSectionDefaultStartHeight(defaultHeight);
            _outletLeft.RefreshSectionDefaultStartHeight(defaultHeight);
            _outletRight.RefreshSectionDefaultStartHeight(defaultHeight);
        }

        private void UpdateSectionKindConstraints()
        {
            var section = ActiveSectionForUi();
            // Every section kind other than CustomConcrete counts as circular here.
            bool circular = section != null && section.SectionKind != CulvertSectionKind.CustomConcrete;
            bool civilAlignment = _cmbAxisSource.SelectedIndex == 2;
            if (circular)
            {
                // A circular barrel's top must come from the section, so any chosen profile is
                // reset to the derived entry at index 0.
                if (_cmbBarrelTopTarget.Items.Count > 0 && _cmbBarrelTopTarget.SelectedIndex > 0)
                    _cmbBarrelTopTarget.SelectedIndex = 0;
                _cmbBarrelTopTarget.Enabled = false;
                Tips.SetToolTip(_cmbBarrelTopTarget, "Dairesel menfezlerde Gövde Üst kotu tip kesitten türetilir; daire formu korunur.");
            }
            else
            {
                // For custom concrete, a barrel-top profile is allowed only on an alignment axis.
                _cmbBarrelTopTarget.Enabled = civilAlignment;
                Tips.SetToolTip(_cmbBarrelTopTarget, string.Empty);
            }
        }

        private void UpdateStatus()
        {
            // A two-point axis counts as defined when the summed absolute X and Y differences
            // exceed 1e-8. Polyline and alignment axes need only a stored handle.
            string placement = (_model.Placement.AxisSource == CulvertAxisSource.Polyline && !string.IsNullOrWhiteSpace(_model.Placement.AxisHandle)) ||
                               (_model.Placement.AxisSource == CulvertAxisSource.Alignment && !string.IsNullOrWhiteSpace(_model.Placement.AxisHandle)) ||
                               (_model.Placement.AxisSource == CulvertAxisSource.TwoPoints &&
                                (Math.Abs(_model.Placement.AxisEndX - _model.Placement.AxisStartX) +
                                 Math.Abs(_model.Placement.AxisEndY - _model.Placement.AxisStartY)) > 1e-8)
                ? "✓ Eksen" : "○ Eksen";
            var extra = string.Empty;

            if (_model.Placement.AxisSource == CulvertAxisSource.Alignment)
            {
                var invert = SelectedProfileChoice(_cmbInvertTarget);
                var barrel = SelectedProfileChoice(_cmbBarrelTopTarget);
                var lean = SelectedProfileChoice(_cmbLeanTopTarget);
                // Profile ticks are listed only for alignment axes; the foundation target is never
                // shown here.
                if (invert != null && !invert.IsDerived) extra += "    ✓ Akar profili";
                if (barrel != null && !barrel.IsDerived) extra += "    ✓ Gövde üst profili";
                if (lean != null && !lean.IsDerived) extra += "    ✓ Grobeton üst profili";
            }

            var section = ActiveSectionForUi();
            string sectionStatus = section != null ? "✓ Kesit" : "○ Kesit";
            if (section != null && section.SectionKind == CulvertSectionKind.ConcreteJacketCircular)
                sectionStatus += " (Beton gömlek + dairesel)";
            else if (section != null && section.SectionKind == CulvertSectionKind.SteelCircularPipes)
                sectionStatus += " (Çelik dairesel)";
            string sectionDifference = _sectionLibraryDiffers ? "    ⚠ Tip kütüphanede güncellendi; mevcut menfez snapshot'ı korunuyor" : string.Empty;
            string upgraded = _legacyElevationWasUpgraded ? "    ℹ Eski menfez yerleşimi geometri korunarak Giriş=0+000 sistemine dönüştürüldü" : string.Empty;
            _status.Text = placement + "    " + sectionStatus + extra +
                (_dirty ? "    • Uygulanmamış değişiklik var" : "    ✓ Model durumu kaydedildi") + sectionDifference + upgraded;
        }

        private void CloseWithDirtyCheck()
        {
            if (!_dirty) { Close(); return; }
            var r = MessageBox.Show(this, "Uygulanmamış değişiklikler var. Değişiklikleri atıp kapatmak istiyor musunuz?", "Menfez", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Clears the flag before Close, so anything checking it during closing sees the form
            // as clean.
            if (r == DialogResult.Yes) { _dirty = false; Close(); }
        }

        /// <summary>
        /// Converts placement data from before schema 3, where lengths ran left and right of a
        /// reference point, to the inlet-at-0+000 layout. Two-point and polyline axes are
        /// rewritten; other sources only get the schema bump. For schema 3 and later, a non-axis
        /// elevation mode is switched to axis mode.
        /// </summary>
        private void UpgradeLegacyElevationReference()
        {
            if (_model == null || _model.Placement == null) return;
            if (_model.SchemaVersion < 3)
            {
                double oldLeft = Math.Max(0.0, _model.Placement.LeftLength.Value);
                double oldRight = Math.Max(0.0, _model.Placement.RightLength.Value);
                double newTotal = oldLeft + oldRight;
                if (newTotal <= 1e-9) newTotal = 20.0;

                if (_model.Placement.AxisSource == CulvertAxisSource.TwoPoints)
                {
                    var s = new Autodesk.AutoCAD.Geometry.Point2d(_model.Placement.AxisStartX, _model.Placement.AxisStartY);
                    var e = new Autodesk.AutoCAD.Geometry.Point2d(_model.Placement.AxisEndX, _model.Placement.AxisEndY);
                    var direction = e - s;
                    // A zero-length direction leaves the two-point placement as it was, although
                    // the schema is still set to 3.
                    if (direction.Length > 1e-9)
                    {
                        direction = direction.GetNormal();
                        // The new inlet lies oldLeft behind the old reference point, and the end
                        // point is moved to one unit past it along the same direction.
                        var inlet = s - direction * oldLeft;
                        double oldScopeInvert;
                        if (_model.Placement.ElevationReferenceMode == CulvertElevationReferenceMode.AxisReference)
                            oldScopeInvert = _model.Placement.ReferenceElevation;
                        else
                            oldScopeInvert = _model.Placement.StartElevation + oldLeft * (_model.Placement.SlopePercent / 100.0);
                        // With s = (10,0), e = (20,0), oldLeft 5, right 15, slope 2% and
                        // ReferenceElevation 100 in axis mode: the inlet becomes (5,0), the end
                        // (6,0), the invert 100 - 5 × 0.02 = 99.9, and the total 20.
                        double newInvert = oldScopeInvert - oldLeft * (_model.Placement.SlopePercent / 100.0);
                        _model.Placement.AxisStartX = inlet.X;
                        _model.Placement.AxisStartY = inlet.Y;
                        _model.Placement.AxisEndX = inlet.X + direction.X;
                        _model.Placement.AxisEndY = inlet.Y + direction.Y;
                        _model.Placement.ReferenceElevation = newInvert;
                        _model.Placement.StartElevation = newInvert;
                        _model.Placement.ElevationReferenceMode = CulvertElevationReferenceMode.AxisReference;
                        _model.Placement.LeftLength.SetManual(0.0);
                        _model.Placement.RightLength.SetManual(newTotal);
                        _model.Placement.AxisStartOffset = 0.0;
                        _legacyElevationWasUpgraded = true;
                    }
                }
                else if (_model.Placement.AxisSource == CulvertAxisSource.Polyline)
                {
                    // In the start-elevation mode the old scope invert is StartElevation + oldLeft
                    // × slope. Removing oldLeft × slope again leaves the new invert equal to
                    // StartElevation.
                    double oldScopeInvert = _model.Placement.ElevationReferenceMode == CulvertElevationReferenceMode.AxisReference
                        ? _model.Placement.ReferenceElevation
                        : _model.Placement.StartElevation + oldLeft * (_model.Placement.SlopePercent / 100.0);
                    // The start offset is half the polyline length minus the old left length, so
                    // the old reference point sits at the polyline midpoint.
                    double oldStation = GetLegacyPolylineStartOffset(oldLeft);
                    double newInvert = oldScopeInvert - oldLeft * (_model.Placement.SlopePercent / 100.0);
                    _model.Placement.AxisStartOffset = oldStation;
                    _model.Placement.ReferenceElevation = newInvert;
                    _model.Placement.StartElevation = newInvert;
                    _model.Placement.ElevationReferenceMode = CulvertElevationReferenceMode.AxisReference;
                    _model.Placement.LeftLength.SetManual(0.0);
                    _model.Placement.RightLength.SetManual(newTotal);
                    _legacyElevationWasUpgraded = true;
                }
                // Set even when the two-point direction was degenerate or the source was neither
                // two points nor polyline.
                _model.SchemaVersion = 3;
            }
            else if (_model.Placement.ElevationReferenceMode != CulvertElevationReferenceMode.AxisReference)
            {
                // In schema 3 or later, StartElevation becomes the axis reference elevation.
                _model.Placement.ReferenceElevation = _model.Placement.StartElevation;
                _model.Placement.ElevationReferenceMode = CulvertElevationReferenceMode.AxisReference;
                _legacyElevationWasUpgraded = true;
            }
        }

        private double GetLegacyPolylineStartOffset(double oldInletDistance)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_model.Placement.AxisHandle)) return 0.0;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return 0.0;
                long raw = Convert.ToInt64(_model.Placement.AxisHandle, 16);
                var id = doc.Database.GetObjectId(false, new Handle(raw), 0);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (pl == null) return 0.0;
                    // A 40 m polyline with an old left length of 5 gives 20 - 5 = 15. Results
                    // below zero become 0, and any failure, such as an unparsable handle or
                    // missing entity, returns 0.
                    return Math.Max(0.0, (pl.Length * 0.5) - Math.Max(0.0, oldInletDistance));
                }
            }
            catch { return 0.0; }
        }

        private void UpdateLengthControls()
        {
            double total = (double)_numTotalLength.Value;
            // Alignment axes with a known range show both local and Civil stations; everything
            // else shows the local range only.
            if (_cmbAxisSource.SelectedIndex == 2 && _hasAlignmentRange)
            {
                ValidateAlignmentLengthUi();
            }
            else
                _lblStationRange.Text = "0+000.00  →  " + FormatStation(total);
        }

        private static string FormatStation(double metres)
        {
            // Negative values show as 0+000.00. For example, 20 gives "0+020.00" and 1250.5 gives
            // "1+250.50".
            metres = Math.Max(0.0, metres);
            int km = (int)Math.Floor(metres / 1000.0);
            double m = metres - (km * 1000.0);
            return km.ToString() + "+" + m.ToString("000.00");
        }

        private static Label MakeInfoLabel(string text)
        {
            // With AutoSize on, the 900 px MaximumSize width makes long text wrap. UseMnemonic
            // false shows '&' literally.
            return new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                MaximumSize = new Size(900, 0),
                Padding = new Padding(4, 6, 4, 8),
                Margin = new Padding(0, 4, 0, 0),
                Text = text,
                UseMnemonic = false
            };
        }

        private static TableLayoutPanel MakeStack(Control first, Control second)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Both children are docked to the top so each fills the single column's width.
            first.Dock = DockStyle.Top;
            second.Dock = DockStyle.Top;
            panel.Controls.Add(first, 0, 0);
            panel.Controls.Add(second, 0, 1);
            return panel;
        }

        private void AttachDirtyHandlers(Control root)
        {
            // Walks the control tree recursively. Text boxes, spin boxes, checkboxes and combos in
            // every tab and user control mark the form dirty. The heel grid is not one of these
            // types and uses its own CellValueChanged handler.
            foreach (Control c in root.Controls)
            {
                var tb = c as TextBox; if (tb != null) tb.TextChanged += (s, e) => { _dirty = true; UpdateStatus(); };
                var num = c as NumericUpDown; if (num != null) num.ValueChanged += (s, e) => { _dirty = true; UpdateStatus(); };
                var chk = c as CheckBox; if (chk != null) chk.CheckedChanged += (s, e) => { _dirty = true; UpdateStatus(); };
                // Section combo changes are ignored while LoadSectionTypes rebinds the list, so
                // loading the library does not make the form dirty.
                var combo = c as ComboBox; if (combo != null) combo.SelectedIndexChanged += (s, e) => { if (combo == _cmbSection && _loadingSectionTypes) return; _dirty = true; UpdateStatus(); };
                if (c.HasChildren) AttachDirtyHandlers(c);
            }
        }


        /// <summary>
        /// A profile combo entry. IsDerived marks the index 0 entry that stands for "derive from
        /// another level"; Handle is null for that entry.
        /// </summary>
        private sealed class ProfileChoice
        {
            public string Name { get; set; }
            public string Handle { get; set; }
            public bool IsDerived { get; set; }
            /// <summary>
            /// ComboBox shows items through ToString, so a null name displays as empty text.
            /// </summary>
            public override string ToString() { return Name ?? string.Empty; }
        }

        /// <summary>
        /// A surface combo entry. A null Handle marks the "(TIN Surface seçin)" placeholder at
        /// index 0.
        /// </summary>
        private sealed class SurfaceChoice { public string Name { get; set; } public string Handle { get; set; } public override string ToString() { return Name ?? string.Empty; } }

        private static NumericUpDown Num(decimal value, decimal min, decimal max, int decimals, decimal increment)
        {
            // Value is assigned after Minimum and Maximum, because NumericUpDown throws when Value
            // falls outside its current range, which starts at 0..100.
            return new NumericUpDown
            {
                DecimalPlaces = decimals,
                Minimum = min,
                Maximum = max,
                Value = value,
                Increment = increment,
                ThousandsSeparator = true
            };
        }

        private static decimal Clamp(NumericUpDown box, decimal value)
        {
            // Keeps a value inside the box's own range before assignment. For example,
            // Clamp(_numSlope, 150) gives 100 and Clamp(_numTotalLength, 0) gives 0.10.
            return Math.Max(box.Minimum, Math.Min(box.Maximum, value));
        }
    }
}
