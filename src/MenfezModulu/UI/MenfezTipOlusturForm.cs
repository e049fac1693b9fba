/*
 * Hosts a dialog that defines a culvert section type, either from closed AutoCAD polylines picked
 * in the drawing or from circular parameters, and saves it into the active drawing's database. In
 * polyline mode, SelectLoops clones the picked polylines and runs a topology analysis.
 * TryRefreshDefinition then turns that analysis plus an invert point and an axis X into a
 * definition, using computed defaults when none were picked. In the two circular modes,
 * RefreshParametricDefinition rebuilds the definition from the numeric boxes on every value
 * change. Each path writes the shared _definition field and the preview, and SaveType checks the
 * name against stored types before committing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Geometry;
using _valmeTia.MenfezModulu.Persistence;
using _valmeTia.MenfezModulu.Services;
using _valmeTia.MenfezModulu.UI.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia.MenfezModulu.UI
{
    /// <summary>
    /// A form for creating or editing one section type; it raises TypeSaved after a successful
    /// commit so that listeners can reload their type lists.
    /// </summary>
    public sealed class MenfezTipOlusturForm : CulvertFormBase
    {
        /// <summary>
        /// Made in the constructor with this form passed in, and used for every polyline and point
        /// pick.
        /// </summary>
        private readonly CulvertCadSelectionService _selection;
        /// <summary>
        /// Guid.Empty until a type is loaded or first saved; once set, every rebuilt definition is
        /// given this Id so that later saves keep the same identity.
        /// </summary>
        private Guid _typeId;
        private readonly bool _editMode;
        /// <summary>
        /// Result of the last polyline analysis; null until polylines have been picked, and always
        /// null for a type loaded for editing until polylines are picked again.
        /// </summary>
        private CulvertSectionAnalysisResult _analysis;
        /// <summary>
        /// Null means the suggested invert from GetSuggestedInvertWorld is used; only X and Y of
        /// the picked point are read.
        /// </summary>
        private Point3d? _invert;
        /// <summary>
        /// Null means the horizontal centre of the outer polyline is used; only X of the picked
        /// point is read.
        /// </summary>
        private Point3d? _axisPoint;
        /// <summary>
        /// The definition currently previewed and later saved; every build path replaces this field
        /// instead of changing the old instance.
        /// </summary>
        private CulvertSectionDefinition _definition;
        /// <summary>
        /// True only after the user picks the point on screen; drives the status text and the
        /// save-time prompt about default references.
        /// </summary>
        private bool _invertExplicit;
        private bool _axisExplicit;

        public event EventHandler TypeSaved;

        public MenfezTipOlusturForm() : this(null) {}

        /// <summary>
        /// Field initializers run before the constructor body whatever their position in the class,
        /// so these controls already exist when BuildUi runs.
        /// </summary>
        private readonly TextBox _txtName = new TextBox();
        private readonly ComboBox _cmbSectionKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Arguments are value, minimum, maximum, decimal places and increment; for example the
        /// diameter box starts at 1.5 m and ranges from 0.20 to 20 m in 0.05 m steps.
        /// </summary>
        private readonly NumericUpDown _numCircularCount = Num(1, 1, 20, 0, 1);
        private readonly NumericUpDown _numCircularDiameter = Num(1.5M, 0.20M, 20, 3, 0.05M);
        private readonly NumericUpDown _numCircularSpacing = Num(0.30M, 0, 10, 3, 0.05M);
        private readonly NumericUpDown _numJacketSide = Num(0.30M, 0.05M, 10, 3, 0.05M);
        private readonly NumericUpDown _numJacketTop = Num(0.30M, 0.05M, 10, 3, 0.05M);
        private readonly NumericUpDown _numJacketBottom = Num(0.30M, 0.05M, 10, 3, 0.05M);
        private readonly NumericUpDown _numSteelThickness = Num(0.020M, 0.001M, 1, 3, 0.001M);
        private readonly GroupBox _grpCircular = CreateGroup("Dairesel Kesit Parametreleri");
        private readonly Label _lblAnalysis = new Label { AutoSize = true };
        private readonly CulvertSectionPreviewControl _preview = new CulvertSectionPreviewControl();
        private readonly Button _btnSelect = MakeButton("Kesit Polyline'larını Seç", 180);
        private readonly Button _btnInvert = MakeButton("Akar Referansını Seç", 170);
        private readonly Button _btnAxis = MakeButton("Menfez Eksenini Seç", 170);
        private readonly Button _btnDefaults = MakeButton("Varsayılan Referansları Kullan", 210);
        /// <summary>
        /// In-memory copies of the picked polylines, owned by this form: they are replaced on each
        /// new pick and disposed with the form.
        /// </summary>
        private readonly List<Polyline> _clones = new List<Polyline>();

        /// <summary>
        /// A null existingType opens the form in create mode; otherwise the form edits a deep copy
        /// of that type and keeps its Id.
        /// </summary>
        public MenfezTipOlusturForm(CulvertSectionDefinition existingType)
        {
            _editMode = existingType != null;
            _typeId = existingType == null ? Guid.Empty : existingType.Id;

            Text = _editMode ? "Menfez Tipi Düzenle" : "Menfez Tipi Oluştur";
            Size = new Size(1080, 780);
            _selection = new CulvertCadSelectionService(this);
            _cmbSectionKind.Items.Add("Serbest beton kesit (Polyline)");
            _cmbSectionKind.Items.Add("Beton gömlek + dairesel göz(ler)");
            _cmbSectionKind.Items.Add("Çelik dairesel boru(lar)");
            // Set before BuildUi attaches the SelectedIndexChanged handler, so this does not
            // trigger a UI refresh.
            _cmbSectionKind.SelectedIndex = 0;

            BuildUi();
            if (_editMode) LoadExistingType(existingType);
            else SetReferenceButtonsEnabled(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The clones were never added to a database, so the form disposes them itself.
                foreach (var clone in _clones) clone.Dispose();
                _clones.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a two-column grid: the definition fields, circular parameters, pick buttons and
        /// status label on the left, the preview on the right, and Close/Save across the bottom
        /// row.
        /// </summary>
        private void BuildUi()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(12) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var left = CreatePageLayout();
            var definitionGroup = CreateGroup("Kesit Tanımı");
            var definitionGrid = CreateFieldGrid(175);
            AddField(definitionGrid, "Tip adı", _txtName);
            AddField(definitionGrid, "Kesit türü", _cmbSectionKind);
            var circularGrid = CreateFieldGrid(190);
            AddField(circularGrid, "Göz / boru adedi", _numCircularCount);
            AddField(circularGrid, "İç çap (m)", _numCircularDiameter);
            AddField(circularGrid, "Net aralık (m)", _numCircularSpacing);
            AddField(circularGrid, "Beton yan kalınlığı (m)", _numJacketSide);
            AddField(circularGrid, "Beton üst kalınlığı (m)", _numJacketTop);
            AddField(circularGrid, "Beton alt kalınlığı (m)", _numJacketBottom);
            AddField(circularGrid, "Çelik et kalınlığı (m)", _numSteelThickness);
            _grpCircular.Controls.Add(circularGrid);
            // Every circular box rebuilds the parametric definition on each change;
            // RefreshParametricDefinition itself returns early in polyline mode.
            _btnSelect.Click += (s, e) => SelectLoops();
            _btnInvert.Click += (s, e) => SelectInvert();
            _btnAxis.Click += (s, e) => SelectAxis();
            _btnDefaults.Click += (s, e) => UseDefaultReferences();
            _cmbSectionKind.SelectedIndexChanged += (s, e) => UpdateSectionKindUi();
            _numCircularCount.ValueChanged += (s, e) => RefreshParametricDefinition();
            _numCircularDiameter.ValueChanged += (s, e) => RefreshParametricDefinition();
            _numCircularSpacing.ValueChanged += (s, e) => RefreshParametricDefinition();
            _numJacketSide.ValueChanged += (s, e) => RefreshParametricDefinition();
            _numJacketTop.ValueChanged += (s, e) => RefreshParametricDefinition();
            _numJacketBottom.ValueChanged += (s, e) => RefreshParametricDefinition();
            _numSteelThickness.ValueChanged += (s, e) => RefreshParametricDefinition();
            var selection = MakeButtonBar(FlowDirection.LeftToRight);
            selection.Controls.AddRange(new Control[] { _btnSelect, _btnInvert, _btnAxis, _btnDefaults });
            _lblAnalysis.MaximumSize = new Size(430, 0);
            _lblAnalysis.Text = "Önce dış gövde ve bütün iç göz polyline'larını birlikte seçin.";
            definitionGroup.Controls.Add(definitionGrid);
            left.Controls.Add(definitionGroup);
            left.Controls.Add(_grpCircular);
            left.Controls.Add(selection);
            left.Controls.Add(_lblAnalysis);
            root.Controls.Add(left, 0, 0);

            var previewGroup = CreateGroup("Normalize Edilmiş Kesit Önizlemesi");
            previewGroup.Dock = DockStyle.Fill;
            previewGroup.AutoSize = false;
            previewGroup.Controls.Add(_preview);
            root.Controls.Add(previewGroup, 1, 0);

            // Right-to-left flow, so Close is added first and ends up at the far right with Save
            // to its left.
            var bottom = MakeButtonBar(FlowDirection.RightToLeft);
            var btnCancel = MakeButton("Kapat", 110);
            var btnSave = MakeButton(_editMode ? "Güncelle" : "Kaydet", 120);
            btnCancel.Click += (s, e) => Close();
            btnSave.Click += (s, e) => SaveType();
            bottom.Controls.Add(btnCancel);
            bottom.Controls.Add(btnSave);
            root.SetColumnSpan(bottom, 2);
            root.Controls.Add(bottom, 0, 1);

            // Sets the initial group visibility, button state and status text for the selected
            // kind.
            UpdateSectionKindUi();
        }

        /// <summary>
        /// Assigning SelectedIndex here raises UpdateSectionKindUi before the parameters are bound.
        /// For circular kinds, that call and each bound value then rebuild the definition, and the
        /// final state reflects the loaded parameters.
        /// </summary>
        private void LoadExistingType(CulvertSectionDefinition existingType)
        {
            // Works on a deep copy, so changes made in the form never touch the instance the
            // caller passed in.
            _definition = CloneDefinition(existingType);
            _txtName.Text = _definition.Name ?? string.Empty;
            // Clamps the stored kind to the three combo items; the index is cast straight to the
            // enum, so the item order must match the enum values.
            _cmbSectionKind.SelectedIndex = Math.Max(0, Math.Min(2, (int)_definition.SectionKind));
            BindCircularParameters(_definition);
            _preview.Section = _definition;
            _preview.Invalidate();
            _btnSelect.Text = "Kesit Polyline'larını Yeniden Seç";
            UpdateSectionKindUi();
            // A loaded polyline type has no analysis, so its stored loops and references are kept
            // as they are. The reference buttons stay off until polylines are picked again.
            if (_definition.SectionKind == CulvertSectionKind.CustomConcrete)
            {
                SetReferenceButtonsEnabled(false);
                _lblAnalysis.Text =
                    "✓ Kayıtlı tip düzenleme için yüklendi\r\n" +
                    "Göz sayısı: " + _definition.CellCount + "\r\n" +
                    "✓ Mevcut akar referansı ve menfez ekseni korunuyor.\r\n" +
                    "Geometri veya referansları değiştirmek isterseniz kesit polyline'larını yeniden seçin.";
            }
            else
            {
                RefreshParametricDefinition();
            }
        }

        /// <summary>
        /// Picks closed polylines and copies them so they outlive the read transaction. All earlier
        /// reference choices and the old definition are then dropped, because they belong to the
        /// previous geometry, and the copies are analyzed.
        /// </summary>
        private void SelectLoops()
        {
            if (CurrentSectionKind != CulvertSectionKind.CustomConcrete) return;
            var ids = _selection.SelectClosedPolylines(
                "Menfez dış gövde ve iç göz kapalı polyline'larını seçin:");
            // Cancelling or picking nothing keeps the current clones, analysis and definition
            // unchanged.
            if (ids.Count == 0) return;

            foreach (var c in _clones) c.Dispose();
            _clones.Clear();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // A read-only transaction that is never committed; disposing it ends the read, which
            // is why the polylines are cloned.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    // Objects that are not Polyline are skipped silently; the analysis only sees
                    // what was cloned.
                    if (pl != null) _clones.Add((Polyline)pl.Clone());
                }
            }

            _invert = null;
            _axisPoint = null;
            _invertExplicit = false;
            _axisExplicit = false;
            _definition = null;
            _analysis = new CulvertSectionTopologyAnalyzer(null).Analyze(_clones);
            if (!_analysis.IsValid)
            {
                _preview.Section = null;
                _preview.Invalidate();
                SetReferenceButtonsEnabled(false);
                // Each validation issue becomes its own "✕" line in the status label, and the
                // preview is cleared so that no invalid geometry is shown.
                _lblAnalysis.Text = string.Join(Environment.NewLine, _analysis.Validation.Issues.Select(x => "✕ " + x.Message));
                return;
            }

            SetReferenceButtonsEnabled(true);
            // Builds a definition at once with the default references, so Save works without any
            // further picks.
            TryRefreshDefinition();
        }

        private void SelectInvert()
        {
            var point = _selection.SelectPoint("Kesitte akar kotunu temsil eden referans noktasını seçin:");
            // A cancelled pick leaves the earlier invert and its explicit flag unchanged.
            if (!point.HasValue) return;
            _invert = point;
            _invertExplicit = true;
            TryRefreshDefinition();
        }

        private void SelectAxis()
        {
            var point = _selection.SelectPoint("Kesitte menfez ekseninin geçtiği noktayı seçin:");
            if (!point.HasValue) return;
            _axisPoint = point;
            _axisExplicit = true;
            TryRefreshDefinition();
        }

        /// <summary>
        /// Kullanıcı buradan el sürmeden polyline seçip Kaydet'e basabilsin diye:
        /// referanslar otomatik (iç gözlerin en düşük kotu / dış gövdenin yatay merkezi).
        /// Kullanıcı isterse bu seçimlerden sonra tekrar Akar Referansını/Eksen seçebilir.
        /// </summary>
        private void UseDefaultReferences()
        {
            // Clearing the points and flags makes TryRefreshDefinition fall back to the computed
            // suggestions again.
            if (_analysis == null || !_analysis.IsValid) return;
            _invert = null;
            _axisPoint = null;
            _invertExplicit = false;
            _axisExplicit = false;
            TryRefreshDefinition();
        }

        /// <summary>
        /// Rebuilds the polyline-based definition from the current analysis, invert and axis, with
        /// the name taken from the text box. Circular kinds are sent to the parametric builder
        /// instead.
        /// </summary>
        private void TryRefreshDefinition()
        {
            if (CurrentSectionKind != CulvertSectionKind.CustomConcrete)
            {
                RefreshParametricDefinition();
                return;
            }
            // Without a usable analysis, for example a type loaded for editing, the existing
            // definition is only redrawn and not rebuilt.
            if (_analysis == null || !_analysis.IsValid || _analysis.OuterPolyline == null)
            {
                if (_definition != null)
                {
                    _preview.Section = _definition;
                    _preview.Invalidate();
                }
                return;
            }

            Point2d invert = _invert.HasValue
                ? new Point2d(_invert.Value.X, _invert.Value.Y)
                : GetSuggestedInvertWorld();
            double axisWorldX = _axisPoint.HasValue
                ? _axisPoint.Value.X
                : GetSuggestedAxisWorldX();
            var factory = new CulvertSectionDefinitionFactory();
            CulvertSectionDefinition definition = factory.Create(
                _txtName.Text, _analysis, invert, axisWorldX);
            // Keeps the edited or already saved type's identity instead of whatever Id the factory
            // assigns.
            if (_typeId != Guid.Empty) definition.Id = _typeId;
            _definition = definition;
            _preview.Section = _definition;
            _preview.Invalidate();
            UpdateAnalysisLabel();
        }

        /// <summary>
        /// Midpoint of the outer polyline's X extents; for example extents from X=10 to X=16 give
        /// 13.
        /// </summary>
        private double GetSuggestedAxisWorldX()
        {
            Extents3d ext = _analysis.OuterPolyline.GeometricExtents;
            return (ext.MinPoint.X + ext.MaxPoint.X) * 0.5;
        }

        /// <summary>
        /// X is the suggested axis and Y is the lowest bottom among the void polylines, or the
        /// outer polyline's bottom when there are no voids. For example, voids whose bottoms are at
        /// 2.40 and 2.35 give Y=2.35.
        /// </summary>
        private Point2d GetSuggestedInvertWorld()
        {
            Extents3d ext = _analysis.OuterPolyline.GeometricExtents;
            double axisX = GetSuggestedAxisWorldX();
            double minY = _analysis.VoidPolylines.Count > 0
                ? _analysis.VoidPolylines.Min(pl => pl.GeometricExtents.MinPoint.Y)
                : ext.MinPoint.Y;
            return new Point2d(axisX, minY);
        }

        private void UpdateAnalysisLabel()
        {
            // Nothing is reported until a definition exists.
            if (_definition == null) return;
            string invertStatus = _invertExplicit
                ? "✓ Akar referansı: ekrandan seçildi"
                : "✓ Akar referansı: VARSAYILAN (iç gözlerin en düşük kotu)";
            string axisStatus = _axisExplicit
                ? "✓ Menfez ekseni: ekrandan seçildi"
                : "✓ Menfez ekseni: VARSAYILAN (dış gövde yatay merkezi)";
            _lblAnalysis.Text =
                "✓ Geometri uygun\r\n" +
                "Göz sayısı: " + _definition.CellCount + "\r\n" +
                invertStatus + "\r\n" +
                axisStatus + "\r\n" +
                "Kaydet/Güncelle'ye doğrudan basabilirsiniz. İsterseniz referansları ekrandan değiştirebilirsiniz.";
        }

        private void SetReferenceButtonsEnabled(bool enabled)
        {
            _btnInvert.Enabled = enabled;
            _btnAxis.Enabled = enabled;
            _btnDefaults.Enabled = enabled;
        }

        /// <summary>
        /// Kaydetmeden önce, hiç referans seçilmemişse (otomatik varsayılanlar kullanılacaksa)
        /// kullanıcıya sor. Kullanıcı Hayır derse false döner ve kaydetme iptal edilir.
        /// </summary>
        private bool ConfirmDefaultReferencesIfNeeded()
        {
            // No valid analysis means no defaults are in play, for example an edited type whose
            // polylines were not picked again, so saving goes ahead without asking.
            if (_analysis == null || !_analysis.IsValid) return true;
            if (_invertExplicit && _axisExplicit) return true;

            var missing = new List<string>();
            if (!_invertExplicit) missing.Add("• Akar referansı: iç gözlerin en düşük kotu");
            if (!_axisExplicit) missing.Add("• Menfez ekseni: dış gövdenin yatay merkezi");

            // Lists only the references still on defaults; for example with only the axis picked,
            // just the invert line appears.
            string message =
                "Aşağıdaki varsayılan referanslar kullanılacak:\r\n\r\n" +
                string.Join("\r\n", missing) + "\r\n\r\n" +
                "İsterseniz Hayır deyip referansları ekrandan seçebilirsiniz.\r\n" +
                "Devam edilsin mi?";

            DialogResult r = MessageBox.Show(this, message,
                "Menfez Tipi - Varsayılan Referanslar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            return r == DialogResult.Yes;
        }

        /// <summary>
        /// Rebuilds the definition and checks that it exists and has a name. For polyline types
        /// with a default reference it asks for confirmation, then writes inside a document lock
        /// and transaction. Each failed check shows a message and returns before anything is
        /// written.
        /// </summary>
        private void SaveType()
        {
            if (CurrentSectionKind == CulvertSectionKind.CustomConcrete)
            {
                // Hiç referans seçilmediyse otomatik varsayılanla geometrinin hazır olduğunu garanti et.
                if (_analysis != null && _analysis.IsValid) TryRefreshDefinition();
            }
            else
            {
                RefreshParametricDefinition();
            }
            if (_definition == null)
            {
                MessageBox.Show(this, "Önce geçerli bir kesit geometrisi seçilmelidir.",
                    "Menfez Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_txtName.Text))
            {
                MessageBox.Show(this, "Tip adı boş olamaz.",
                    "Menfez Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The prompt comes after the cheaper checks, so the user is not asked about references
            // when the save would fail anyway.
            if (CurrentSectionKind == CulvertSectionKind.CustomConcrete && !ConfirmDefaultReferencesIfNeeded()) return;

            _definition.Name = _txtName.Text.Trim();
            // In create mode _typeId is still empty here, so the definition keeps the Id it was
            // built with.
            if (_typeId != Guid.Empty) _definition.Id = _typeId;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document the method returns with no message.
            if (doc == null) return;
            // The lock is needed to write to the database from a form; the lock and the
            // transaction are released in reverse order when the block ends.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var repository = new CulvertRepository();
                System.Collections.Generic.List<CulvertSectionDefinition> types =
                    repository.GetSectionTypes(doc.Database, tr);
                // Case-insensitive name match that skips the type's own Id, so renaming a type to
                // a different casing of its own name is allowed.
                bool sameNameExists = types.Any(x =>
                    x.Id != _definition.Id &&
                    string.Equals(x.Name, _definition.Name, StringComparison.OrdinalIgnoreCase));
                if (sameNameExists)
                {
                    MessageBox.Show(this,
                        "Aynı ada sahip başka bir menfez tipi zaten var. Farklı bir tip adı girin.",
                        "Menfez Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returning inside the using block disposes the transaction without Commit, so
                    // nothing is written.
                    return;
                }
                repository.SaveSectionType(doc.Database, tr, _definition);
                tr.Commit();
            }

            // Storing the Id means later saves from this form reuse it instead of creating a new
            // identity.
            _typeId = _definition.Id;
            if (TypeSaved != null) TypeSaved(this, EventArgs.Empty);
            if (_editMode)
            {
                MessageBox.Show(this,
                    "Menfez tipi güncellendi.\r\n\r\n" +
                    "Mevcut menfezler kendi kayıtlı kesit snapshot'larını korur; " +
                    "bu değişiklik onlara otomatik uygulanmaz.",
                    "Menfez Tipi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(this, "Menfez tipi kaydedildi.",
                    "Menfez Tipi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Copies the definition field by field, including new element, loop and vertex objects, so
        /// that the copy shares no mutable child objects with the source; null collections are
        /// skipped.
        /// </summary>
        private static CulvertSectionDefinition CloneDefinition(CulvertSectionDefinition source)
        {
            if (source == null) return null;
            var result = new CulvertSectionDefinition
            {
                Id = source.Id, Name = source.Name, SectionKind = source.SectionKind,
                CircularParameters = CloneCircularParameters(source.CircularParameters),
                AxisL = source.AxisL, InvertL = source.InvertL, InvertZ = source.InvertZ,
                Source = source.Source, StandardId = source.StandardId,
                GeometryFingerprint = source.GeometryFingerprint,
                OuterLoop = CloneLoop(source.OuterLoop)
            };
            if (source.CircularElements != null)
            {
                foreach (CulvertCircularElementDefinition c in source.CircularElements)
                {
                    result.CircularElements.Add(new CulvertCircularElementDefinition
                    {
                        Id = c.Id, CenterL = c.CenterL, CenterZ = c.CenterZ,
                        InnerDiameter = c.InnerDiameter, WallThickness = c.WallThickness
                    });
                }
            }
            if (source.VoidLoops != null)
            {
                foreach (CulvertSectionLoop loop in source.VoidLoops)
                    result.VoidLoops.Add(CloneLoop(loop));
            }
            return result;
        }

        private CulvertSectionKind CurrentSectionKind
        {
            // SelectedIndex is clamped to 0–2, so no selection (-1) is read as index 0.
            get { return (CulvertSectionKind)Math.Max(0, Math.Min(2, _cmbSectionKind.SelectedIndex)); }
        }

        /// <summary>
        /// Shows the circular group and turns its boxes on according to the kind: jacket boxes for
        /// the concrete jacket kind only, steel thickness for steel pipes only. It then refreshes
        /// the definition for that kind.
        /// </summary>
        private void UpdateSectionKindUi()
        {
            bool custom = CurrentSectionKind == CulvertSectionKind.CustomConcrete;
            bool jacket = CurrentSectionKind == CulvertSectionKind.ConcreteJacketCircular;
            bool steel = CurrentSectionKind == CulvertSectionKind.SteelCircularPipes;
            _grpCircular.Visible = !custom;
            _btnSelect.Enabled = custom;
            if (!custom) SetReferenceButtonsEnabled(false);
            else if (_analysis != null && _analysis.IsValid) SetReferenceButtonsEnabled(true);
            _numJacketSide.Enabled = jacket;
            _numJacketTop.Enabled = jacket;
            _numJacketBottom.Enabled = jacket;
            _numSteelThickness.Enabled = steel;
            if (custom)
            {
                if (_analysis == null || !_analysis.IsValid)
                {
                    _lblAnalysis.Text = "Önce dış gövde ve bütün iç göz polyline'larını birlikte seçin.";
                    // Drops a circular definition left over from a parametric mode, so that it
                    // cannot be saved as a polyline type; a loaded polyline definition is kept.
                    if (_definition != null && _definition.SectionKind != CulvertSectionKind.CustomConcrete)
                    {
                        _definition = null;
                        _preview.Section = null;
                        _preview.Invalidate();
                    }
                }
                else TryRefreshDefinition();
            }
            else
            {
                RefreshParametricDefinition();
            }
        }

        /// <summary>
        /// Loads stored parameters into the boxes, clamped to each box's range. A definition
        /// without circular parameters leaves the boxes as they are.
        /// </summary>
        private void BindCircularParameters(CulvertSectionDefinition definition)
        {
            CulvertCircularSectionParameters p = definition == null ? null : definition.CircularParameters;
            if (p == null) return;
            _numCircularCount.Value = Clamp(_numCircularCount, p.Count);
            _numCircularDiameter.Value = Clamp(_numCircularDiameter, p.InnerDiameter);
            _numCircularSpacing.Value = Clamp(_numCircularSpacing, p.ClearSpacing);
            _numJacketSide.Value = Clamp(_numJacketSide, p.JacketSideThickness);
            _numJacketTop.Value = Clamp(_numJacketTop, p.JacketTopThickness);
            _numJacketBottom.Value = Clamp(_numJacketBottom, p.JacketBottomThickness);
            _numSteelThickness.Value = Clamp(_numSteelThickness, p.SteelWallThickness);
        }

        /// <summary>
        /// Builds a row of equal circles centred on L=0 with their inner bottoms at Z=0, so the
        /// axis and invert are both fixed at 0. The outer loop is a rectangle around them.
        /// </summary>
        private void RefreshParametricDefinition()
        {
            CulvertSectionKind kind = CurrentSectionKind;
            if (kind == CulvertSectionKind.CustomConcrete) return;

            int count = Math.Max(1, (int)_numCircularCount.Value);
            double diameter = (double)_numCircularDiameter.Value;
            double spacing = (double)_numCircularSpacing.Value;
            double side = (double)_numJacketSide.Value;
            double top = (double)_numJacketTop.Value;
            double bottom = (double)_numJacketBottom.Value;
            double steel = (double)_numSteelThickness.Value;
            // Only steel pipes add a wall around each circle; for the jacket kind the circles are
            // bare voids inside the concrete rectangle.
            double shellThickness = kind == CulvertSectionKind.SteelCircularPipes ? steel : 0.0;
            double radius = diameter * 0.5;
            double outerRadius = radius + shellThickness;
            // Jacket example: diameter 1.5 and clear spacing 0.3 give centres 1.8 apart. For steel
            // with a 0.02 wall, centres are 1.5 + 0.04 + 0.3 = 1.84 apart.
            double centerSpacing = (kind == CulvertSectionKind.SteelCircularPipes
                ? diameter + 2.0 * shellThickness : diameter) + spacing;
            // Centres the row on L=0: with 3 cells 1.8 apart, firstX = -0.5 × 1.8 × 2 = -1.8,
            // giving centres at -1.8, 0 and 1.8.
            double firstX = -0.5 * centerSpacing * (count - 1);
            // Circle centres sit one radius above Z=0, so the inner bottom of each circle is the
            // invert at Z=0.
            double centerZ = diameter * 0.5;

            var definition = new CulvertSectionDefinition
            {
                Id = _typeId == Guid.Empty ? (_definition == null ? Guid.NewGuid() : _definition.Id) : _typeId,
                Name = string.IsNullOrWhiteSpace(_txtName.Text) ? "Yeni Menfez Tipi" : _txtName.Text.Trim(),
                SectionKind = kind,
                Source = CulvertSectionSource.Parametric,
                StandardId = kind == CulvertSectionKind.ConcreteJacketCircular ? "PARAM_CONCRETE_CIRCULAR_JACKET" : "PARAM_STEEL_CIRCULAR",
                AxisL = 0.0,
                InvertL = 0.0,
                InvertZ = 0.0,
                CircularParameters = new CulvertCircularSectionParameters
                {
                    Count = count, InnerDiameter = diameter, ClearSpacing = spacing,
                    JacketSideThickness = side, JacketTopThickness = top,
                    JacketBottomThickness = bottom, SteelWallThickness = steel
                }
            };

            for (int i = 0; i < count; i++)
            {
                double centerL = firstX + i * centerSpacing;
                var element = new CulvertCircularElementDefinition
                {
                    CenterL = centerL, CenterZ = centerZ, InnerDiameter = diameter,
                    WallThickness = shellThickness
                };
                definition.CircularElements.Add(element);
                definition.VoidLoops.Add(CreateCircleLoop(centerL, centerZ, radius, CulvertLoopRole.Void));
            }

            if (kind == CulvertSectionKind.ConcreteJacketCircular)
            {
                // Jacket example with 3 cells: L spans -2.55 to 2.55, and side, bottom and top
                // thicknesses of 0.3 give a rectangle from (-2.85, -0.3) to (2.85, 1.8).
                double minL = firstX - radius;
                double maxL = firstX + (count - 1) * centerSpacing + radius;
                definition.OuterLoop = CreateRectangleLoop(minL - side, -bottom, maxL + side, diameter + top, CulvertLoopRole.Outer);
            }
            else
            {
                // Steel example with 2 pipes, diameter 1.5, wall 0.02 and spacing 0.3: centres at
                // ±0.92, outer radius 0.77, so the rectangle spans L ±1.69 and Z from -0.02 to
                // 1.52.
                double minL = firstX - outerRadius;
                double maxL = firstX + (count - 1) * centerSpacing + outerRadius;
                definition.OuterLoop = CreateRectangleLoop(minL, -steel, maxL, diameter + steel, CulvertLoopRole.Outer);
            }
            // Computed only after the elements and all loops are in place, so the fingerprint
            // reflects the finished geometry.
            definition.GeometryFingerprint = CulvertSectionDefinitionFactory.ComputeFingerprint(definition);
            _definition = definition;
            _preview.Section = _definition;
            _preview.Invalidate();
            _lblAnalysis.Text = kind == CulvertSectionKind.ConcreteJacketCircular
                ? "✓ Parametrik beton gömlek + " + count + " dairesel göz hazır.\r\n" +
                  "İç çap: Ø" + diameter.ToString("0.###") + " m, net göz aralığı: " + spacing.ToString("0.###") + " m.\r\n" +
                  "Akar referansı dairesel gözlerin iç tabanıdır; menfez ekseni toplam kesitin merkezidir."
                : "✓ Parametrik " + count + " adet çelik dairesel boru hazır.\r\n" +
                  "İç çap: Ø" + diameter.ToString("0.###") + " m, et: " + steel.ToString("0.###") +
                  " m, net boru aralığı: " + spacing.ToString("0.###") + " m.\r\n" +
                  "Her boru bağımsız annular Solid3d olarak aynı güzergâh boyunca süpürülecek.";
        }

        /// <summary>
        /// Approximates no shape: four quarter arcs with bulge tan(π/8) form an exact circle, since
        /// a polyline bulge is the tangent of a quarter of the arc's included angle (90° here). The
        /// vertices run counter-clockwise from the rightmost point.
        /// </summary>
        private static CulvertSectionLoop CreateCircleLoop(
            double centerL, double centerZ, double radius, CulvertLoopRole role)
        {
            double bulge = Math.Tan(Math.PI / 8.0);
            // The area is stored as a positive πr², matching the counter-clockwise vertex order; r
            // = 0.75 gives about 1.767.
            var loop = new CulvertSectionLoop { Role = role, SignedArea = Math.PI * radius * radius };
            loop.Vertices.Add(new CulvertSectionVertex { L = centerL + radius, Z = centerZ, Bulge = bulge });
            loop.Vertices.Add(new CulvertSectionVertex { L = centerL, Z = centerZ + radius, Bulge = bulge });
            loop.Vertices.Add(new CulvertSectionVertex { L = centerL - radius, Z = centerZ, Bulge = bulge });
            loop.Vertices.Add(new CulvertSectionVertex { L = centerL, Z = centerZ - radius, Bulge = bulge });
            return loop;
        }

        private static CulvertSectionLoop CreateRectangleLoop(
            double minL, double minZ, double maxL, double maxZ, CulvertLoopRole role)
        {
            // Vertices run counter-clockwise from the lower-left corner; reversed bounds would
            // give a negative product, so the area is floored at zero.
            var loop = new CulvertSectionLoop { Role = role, SignedArea = Math.Max(0.0, (maxL - minL) * (maxZ - minZ)) };
            loop.Vertices.Add(new CulvertSectionVertex { L = minL, Z = minZ });
            loop.Vertices.Add(new CulvertSectionVertex { L = maxL, Z = minZ });
            loop.Vertices.Add(new CulvertSectionVertex { L = maxL, Z = maxZ });
            loop.Vertices.Add(new CulvertSectionVertex { L = minL, Z = maxZ });
            return loop;
        }

        private static CulvertCircularSectionParameters CloneCircularParameters(CulvertCircularSectionParameters source)
        {
            if (source == null) return null;
            return new CulvertCircularSectionParameters
            {
                Count = source.Count, InnerDiameter = source.InnerDiameter,
                ClearSpacing = source.ClearSpacing, JacketSideThickness = source.JacketSideThickness,
                JacketTopThickness = source.JacketTopThickness,
                JacketBottomThickness = source.JacketBottomThickness,
                SteelWallThickness = source.SteelWallThickness
            };
        }

        private static NumericUpDown Num(decimal value, decimal min, decimal max, int decimals, decimal increment)
        {
            return new NumericUpDown { Value = value, Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = increment, ThousandsSeparator = true };
        }

        /// <summary>
        /// A double that cannot become a decimal, such as 1e30 or NaN, makes the cast throw;
        /// negative values then fall back to Minimum and all others to Maximum. The result is
        /// clamped to the box range, so for example 0.1 in the diameter box becomes 0.20.
        /// </summary>
        private static decimal Clamp(NumericUpDown box, double value)
        {
            decimal converted;
            try { converted = (decimal)value; }
            catch { converted = value < 0.0 ? box.Minimum : box.Maximum; }
            return Math.Max(box.Minimum, Math.Min(box.Maximum, converted));
        }

        /// <summary>
        /// Copies role, area and every vertex into new objects; a null source returns null and null
        /// vertex lists are skipped.
        /// </summary>
        private static CulvertSectionLoop CloneLoop(CulvertSectionLoop source)
        {
            if (source == null) return null;
            var loop = new CulvertSectionLoop { Role = source.Role, SignedArea = source.SignedArea };
            if (source.Vertices != null)
            {
                foreach (CulvertSectionVertex v in source.Vertices)
                {
                    loop.Vertices.Add(new CulvertSectionVertex
                    {
                        L = v.L,
                        Z = v.Z,
                        Bulge = v.Bulge
                    });
                }
            }
            return loop;
        }
    }
}
