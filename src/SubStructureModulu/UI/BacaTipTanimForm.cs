/*
 * Defines a manhole type for one block: the user picks the block name, reads a placed reference of
 * it from the drawing, assigns the body, foundation and cover roles to its polylines, and sets the
 * heights and excavation margins. Choosing a name in the combo runs LoadExisting. It loads the
 * project's stored definition for that name, or a new one, into the controls and clears any
 * polylines read earlier. ReadBlock fills the candidate list and guesses the roles, and the grid
 * buttons override those guesses. SaveDefinition validates, writes the roles and values into the
 * definition inside a locked document transaction, and adds the definition to the project if it is
 * new. Saving does nothing until a block name has been selected, because _editing is set only in
 * LoadExisting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ApplicationCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using _valmeTia.SubStructureModulu.Manholes.Application;

namespace _valmeTia.SubStructureModulu.UI
{
    /// <summary>
    /// Arazi/diğer baca tipleri için gövde + isteğe bağlı temel + kare kapak + grobeton
    /// tanımlaması. Polyline sayısı parça tarifi yapmaz.
    /// </summary>
    public sealed class BacaTipTanimForm : Form
    {
        private readonly ExcavationProject _project;
        private readonly InfrastructureNetworkSnapshot _snapshot;
        /// <summary>
        /// ReadBlock replaces this list as a whole. The three role fields below hold references to
        /// its items and are compared with ReferenceEquals, so they only mean something against the
        /// current list.
        /// </summary>
        private List<ManholeBlockGeometryCandidate> _candidates = new List<ManholeBlockGeometryCandidate>();
        private ManholeBlockGeometryCandidate _bodyCandidate;
        private ManholeBlockGeometryCandidate _foundationCandidate;
        private ManholeBlockGeometryCandidate _coverCandidate;
        /// <summary>
        /// This is either the project's own instance, which is edited in place, or a new instance
        /// that joins the project only on a successful save.
        /// </summary>
        private ManholeTypeDefinition _editing;
        private string _readBlockName;

        private readonly ComboBox _cmbBlock = new ComboBox();
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _status = new Label();
        private readonly CheckBox _foundationEnabled = new CheckBox();
        private readonly ComboBox _foundationSource = new ComboBox();
        private readonly NumericUpDown _foundationHeight = Number(0.0M, 0.0M, 100.0M, 3);
        private readonly CheckBox _coverEnabled = new CheckBox();
        private readonly ComboBox _coverSource = new ComboBox();
        private readonly NumericUpDown _coverHeight = Number(0.0M, 0.0M, 100.0M, 3);
        private readonly CheckBox _leanEnabled = new CheckBox();
        private readonly NumericUpDown _leanHeight = Number(0.0M, 0.0M, 100.0M, 3);
        private readonly NumericUpDown _leanOverhang = Number(0.0M, 0.0M, 100.0M, 3);
        /// <summary>
        /// Every numeric field accepts 0 to 100 with three decimals. Only the working clearance
        /// starts at a non-zero value, 0.30.
        /// </summary>
        private readonly NumericUpDown _workingClearance = Number(0.30M, 0.0M, 100.0M, 3);
        private readonly NumericUpDown _bottomExtra = Number(0.0M, 0.0M, 100.0M, 3);

        /// <summary>
        /// The project is required, but the snapshot may be null. LoadBlockNames sets
        /// SelectedIndex, which fires the combo handler wired in BuildUi, so BuildUi must run first
        /// or the first definition would never load.
        /// </summary>
        public BacaTipTanimForm(ExcavationProject project, InfrastructureNetworkSnapshot snapshot, string initialBlockName)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _snapshot = snapshot;
            BuildUi();
            LoadBlockNames(initialBlockName);
        }

        private void BuildUi()
        {
            Text = "Baca Tipi - Gövde / Temel / Kapak / Grobeton";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 720);
            MinimumSize = new Size(996, 759);
            AutoScroll = true;
            Controls.Add(new Label { Location = new Point(16, 12), Size = new Size(945, 48), Text = "Polyline sayısı parça sayısını belirlemez. Gövde zorunludur. Temel veya kapak gövde ile aynı ise yeni polyline çizmek gerekmez. Farklı ise block içindeki kapalı polyline seçilir; program rolü layer + 1E1 etiketiyle saklar." });
            AddLabel("Baca block tipi", 73, 16);
            _cmbBlock.DropDownStyle = ComboBoxStyle.DropDownList; _cmbBlock.Location = new Point(160, 68); _cmbBlock.Size = new Size(360, 28);
            // Changing the block discards the candidates read and the role assignments, so
            // polylines from one block cannot be saved under another.
            _cmbBlock.SelectedIndexChanged += (a, b) => LoadExisting();
            Controls.Add(_cmbBlock);
            var read = new Button { Text = "ÇİZİMDEN BACA BLOCKU SEÇ / POLYLINELARI OKU", Location = new Point(540, 65), Size = new Size(420, 34) };
            read.Click += ReadBlock; Controls.Add(read);
            _status.Location = new Point(16, 108); _status.Size = new Size(944, 36); Controls.Add(_status);
            _grid.Location = new Point(16, 150); _grid.Size = new Size(944, 235); _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.ReadOnly = true; _grid.MultiSelect = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns.Add("Index", "#"); _grid.Columns.Add("Role", "Algılanan Rol"); _grid.Columns.Add("Layer", "Layer"); _grid.Columns.Add("Area", "Alan"); _grid.Columns.Add("Assigned", "Atama"); Controls.Add(_grid);
            var setBody = new Button { Text = "SEÇİLİ = GÖVDE", Location = new Point(16, 394), Size = new Size(190, 32) };
            var setFoundation = new Button { Text = "SEÇİLİ = TEMEL", Location = new Point(216, 394), Size = new Size(190, 32) };
            var setCover = new Button { Text = "SEÇİLİ = KAPAK", Location = new Point(416, 394), Size = new Size(190, 32) };
            setBody.Click += (a, b) => { _bodyCandidate = SelectedCandidate(); UpdateGridAssignments(); };
            // Assigning a foundation also enables it and switches its source to index 1, the only
            // mode under which save applies the candidate. If no row is selected, the candidate
            // becomes null but the source still switches.
            setFoundation.Click += (a, b) => { _foundationCandidate = SelectedCandidate(); _foundationEnabled.Checked = true; _foundationSource.SelectedIndex = 1; UpdateGridAssignments(); };
            setCover.Click += (a, b) => { _coverCandidate = SelectedCandidate(); _coverEnabled.Checked = true; _coverSource.SelectedIndex = 1; UpdateGridAssignments(); };
            Controls.Add(setBody); Controls.Add(setFoundation); Controls.Add(setCover);

            int y = 448;
            _foundationEnabled.Text = "Temel var"; _foundationEnabled.Location = new Point(16, y); _foundationEnabled.Size = new Size(120, 24); Controls.Add(_foundationEnabled);
            AddLabel("Geometri", y + 3, 145); SetupSourceCombo(_foundationSource, 220, y - 3); AddLabel("Yükseklik (m)", y + 3, 500); _foundationHeight.Location = new Point(600, y - 3); Controls.Add(_foundationHeight);
            y += 38; _coverEnabled.Text = "Kapak var"; _coverEnabled.Location = new Point(16, y); _coverEnabled.Size = new Size(120, 24); Controls.Add(_coverEnabled);
            AddLabel("Geometri", y + 3, 145); SetupSourceCombo(_coverSource, 220, y - 3); AddLabel("Yükseklik (m)", y + 3, 500); _coverHeight.Location = new Point(600, y - 3); Controls.Add(_coverHeight);
            y += 44; _leanEnabled.Text = "Grobeton var"; _leanEnabled.Location = new Point(16, y); _leanEnabled.Size = new Size(130, 24); Controls.Add(_leanEnabled);
            AddLabel("Yükseklik (m)", y + 3, 155); _leanHeight.Location = new Point(255, y - 3); Controls.Add(_leanHeight);
            AddLabel("Temelden taşma (m)", y + 3, 430); _leanOverhang.Location = new Point(570, y - 3); Controls.Add(_leanOverhang);
            y += 44;
            AddLabel("Kazı çalışma payı (m)", y + 3, 16); _workingClearance.Location = new Point(190, y - 3); Controls.Add(_workingClearance);
            AddLabel("Yapı altı ek kazı (m)", y + 3, 400); _bottomExtra.Location = new Point(570, y - 3); Controls.Add(_bottomExtra);
            y += 55;
            var save = new Button { Text = "BACA TİP TANIMINI KAYDET", Location = new Point(16, y), Size = new Size(300, 44) };
            save.Click += SaveDefinition; Controls.Add(save);
            var cancel = new Button { Text = "İPTAL", Location = new Point(850, y), Size = new Size(110, 44) }; cancel.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(cancel);
        }

        /// <summary>
        /// Item order is fixed: index 0 means SameAsBody and index 1 means ExplicitPolyline.
        /// LoadExisting and SaveDefinition both map by these indexes, so reordering the items would
        /// swap the meaning.
        /// </summary>
        private void SetupSourceCombo(ComboBox c, int x, int y)
        {
            c.DropDownStyle = ComboBoxStyle.DropDownList; c.Items.Add("Gövde ile aynı"); c.Items.Add("Seçili Polyline"); c.Location = new Point(x, y); c.Size = new Size(235, 28); c.SelectedIndex = 0; Controls.Add(c);
        }
        /// <summary>
        /// The parameters come as y and then x, the reverse of Point's order.
        /// </summary>
        private void AddLabel(string text, int y, int x) { Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(x, y) }); }

        /// <summary>
        /// Merges the block names of the network's manhole nodes with the names of the stored
        /// types, drops blanks, removes case-insensitive duplicates and sorts the rest. For
        /// example, "MH-A" from the network and "mh-a" from the types give one entry, the
        /// network's, because Distinct keeps the first one it meets. If no names remain, nothing is
        /// selected and _editing stays null.
        /// </summary>
        private void LoadBlockNames(string initial)
        {
            var fromNetwork = _snapshot == null ? new string[0] :
                _snapshot.Hats.SelectMany(h => h.Nodes).Where(n => n.NodeType == InfrastructureNodeType.Manhole && !string.IsNullOrWhiteSpace(n.ManholeBlockName)).Select(n => n.ManholeBlockName).ToArray();
            var fromTypes = _project.ManholeTypes != null ? _project.ManholeTypes.Select(x => x.BlockName) : new string[0];
            var names = fromNetwork.Concat(fromTypes).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
            _cmbBlock.Items.Clear(); foreach (var n in names) _cmbBlock.Items.Add(n);
            if (_cmbBlock.Items.Count == 0) return;
            int index = 0;
            // Selects the entry matching the requested name case-insensitively; without a match or
            // a name, the first entry is selected.
            if (!string.IsNullOrWhiteSpace(initial))
                for (int i = 0; i < _cmbBlock.Items.Count; i++) if (string.Equals(Convert.ToString(_cmbBlock.Items[i]), initial, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
            _cmbBlock.SelectedIndex = index;
        }
        private string SelectedBlockName { get { return Convert.ToString(_cmbBlock.SelectedItem) ?? string.Empty; } }
        private void LoadExisting()
        {
            // A stored definition whose BlockName is null is compared as an empty string.
            _editing = _project.ManholeTypes.FirstOrDefault(x => string.Equals(x.BlockName ?? string.Empty, SelectedBlockName, StringComparison.OrdinalIgnoreCase));
            // The new definition is flagged NeedsReview; only a successful save clears the flag.
            if (_editing == null) _editing = new ManholeTypeDefinition { BlockName = SelectedBlockName, NeedsReview = true };
            // Normalize runs before the Foundation, Cover, LeanConcrete and Excavation parts are
            // read.
            _editing.Normalize();
            // Set clamps each stored value into the control's 0–100 range.
            _foundationEnabled.Checked = _editing.Foundation.Enabled; _foundationSource.SelectedIndex = _editing.Foundation.GeometrySource == ManholeGeometrySource.ExplicitPolyline ? 1 : 0; Set(_foundationHeight, _editing.Foundation.Height);
            _coverEnabled.Checked = _editing.Cover.Enabled; _coverSource.SelectedIndex = _editing.Cover.GeometrySource == ManholeGeometrySource.ExplicitPolyline ? 1 : 0; Set(_coverHeight, _editing.Cover.Height);
            _leanEnabled.Checked = _editing.LeanConcrete.Enabled; Set(_leanHeight, _editing.LeanConcrete.Height); Set(_leanOverhang, _editing.LeanConcrete.Overhang);
            Set(_workingClearance, _editing.Excavation.WorkingClearance); Set(_bottomExtra, _editing.Excavation.BottomExtraDepth);
            _candidates.Clear(); _grid.Rows.Clear(); _readBlockName = null; _bodyCandidate = null; _foundationCandidate = null; _coverCandidate = null;
            // The status depends only on the stored definition, since the candidates were just
            // cleared.
            _status.Text = _editing.HasBodyGeometry ? "Kayıtlı gövde tanımı mevcut. Blocku okuyarak bileşen rollerini kontrol edebilirsiniz." : "Gövde tanımı gerekli.";
        }

        private void ReadBlock(object sender, EventArgs e)
        {
            // The form is hidden while the user picks in the drawing. The finally block shows it
            // again even on a cancelled pick or a name mismatch, and those early returns also skip
            // the grid refresh at the end.
            var doc = ApplicationCore.DocumentManager.MdiActiveDocument; if (doc == null || string.IsNullOrWhiteSpace(SelectedBlockName)) return;
            try
            {
                Hide();
                // With exact matching set to true, only BlockReference entities can be picked.
                var opts = new PromptEntityOptions("\n'" + SelectedBlockName + "' tipine ait bir baca blocku seçin: "); opts.SetRejectMessage("\nBir block reference seçmelisiniz."); opts.AddAllowedClass(typeof(BlockReference), true);
                var r = doc.Editor.GetEntity(opts); if (r.Status != PromptStatus.OK) return;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var name = ManholeBlockGeometryReader.ReadEffectiveBlockName(tr, r.ObjectId);
                    // A reference of another block is refused with a warning, and the candidates
                    // and roles from any earlier read stay as they were.
                    if (!string.Equals(name ?? string.Empty, SelectedBlockName, StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("Seçilen block tipi '" + (name ?? "?") + "'. Beklenen '" + SelectedBlockName + "'.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    _candidates = ManholeBlockGeometryReader.ReadFromReference(tr, r.ObjectId); _readBlockName = name;
                    // The resolver's guesses fill the three roles. Any of them may come back null,
                    // and the user can override them in the grid.
                    _bodyCandidate = ManholeGeometryResolver.ResolveCandidate(_candidates, ManholeComponentRole.Body);
                    _foundationCandidate = ManholeGeometryResolver.ResolveCandidate(_candidates, ManholeComponentRole.Foundation);
                    _coverCandidate = ManholeGeometryResolver.ResolveCandidate(_candidates, ManholeComponentRole.Cover);
                    tr.Commit();
                }
            }
            finally { Show(); BringToFront(); Activate(); }
            // This runs only after a successful read. Candidates are listed in the grid, and their
            // count or absence is reported.
            UpdateGridAssignments(); _status.Text = _candidates.Count == 0 ? "Block içinde kapalı Polyline bulunamadı." : _candidates.Count + " kapalı Polyline okundu. Rol/layer bilgilerini kontrol edin.";
        }

        /// <summary>
        /// Rebuilds the whole grid from _candidates. A row's assignment is found by reference in
        /// the order body, foundation, cover, so a polyline held by two roles shows only the first.
        /// The "#" column is one-based, so Index 0 shows as 1. The area is written invariantly with
        /// up to three decimals, for example 12.34567 as "12.346". After each rebuild the first row
        /// is selected again.
        /// </summary>
        private void UpdateGridAssignments()
        {
            _grid.Rows.Clear();
            foreach (var c in _candidates)
            {
                string assigned = ReferenceEquals(c, _bodyCandidate) ? "GÖVDE" : ReferenceEquals(c, _foundationCandidate) ? "TEMEL" : ReferenceEquals(c, _coverCandidate) ? "KAPAK" : string.Empty;
                _grid.Rows.Add(c.Index + 1, c.DetectedRole.HasValue ? c.DetectedRole.Value.ToString() : "-", c.LayerName ?? string.Empty, c.Area.ToString("0.###", CultureInfo.InvariantCulture), assigned);
            }
            if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
        }

        /// <summary>
        /// Maps the selected row back to its candidate by the "#" value minus one, not by row
        /// position. For example, "#" 3 finds the candidate whose Index is 2. With no selection it
        /// returns null.
        /// </summary>
        private ManholeBlockGeometryCandidate SelectedCandidate()
        {
            if (_grid.SelectedRows.Count == 0) return null;
            int i = Convert.ToInt32(_grid.SelectedRows[0].Cells["Index"].Value, CultureInfo.InvariantCulture) - 1;
            return _candidates.FirstOrDefault(x => x.Index == i);
        }

        /// <summary>
        /// Checks run in order, and the first failure warns and returns before _editing is touched.
        /// A body must be newly assigned or already stored. Enabled parts need a height above zero,
        /// and lean concrete also needs the foundation enabled. An explicit source needs a new
        /// candidate or stored explicit geometry. One polyline may not take two roles.
        /// </summary>
        private void SaveDefinition(object sender, EventArgs e)
        {
            if (_editing == null) return;
            if (_bodyCandidate == null && !_editing.HasBodyGeometry) { MessageBox.Show(this, "Önce blocku okuyup Gövde polylinesini seçin.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_foundationEnabled.Checked && _foundationHeight.Value <= 0) { MessageBox.Show(this, "Temel aktifse temel yüksekliği 0'dan büyük olmalıdır.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_coverEnabled.Checked && _coverHeight.Value <= 0) { MessageBox.Show(this, "Kapak aktifse kapak yüksekliği 0'dan büyük olmalıdır.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_leanEnabled.Checked && (!_foundationEnabled.Checked || _leanHeight.Value <= 0)) { MessageBox.Show(this, "Grobeton için temel aktif ve grobeton yüksekliği 0'dan büyük olmalıdır.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_foundationEnabled.Checked && _foundationSource.SelectedIndex == 1 && _foundationCandidate == null && !_editing.Foundation.HasExplicitGeometry) { MessageBox.Show(this, "Temel için 'Seçili Polyline' seçildi. Gridde temel polylinesini atayın.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_coverEnabled.Checked && _coverSource.SelectedIndex == 1 && _coverCandidate == null && !_editing.Cover.HasExplicitGeometry) { MessageBox.Show(this, "Kapak için 'Seçili Polyline' seçildi. Gridde kapak polylinesini atayın.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The identity checks compare only the current assignments. Stored geometry from an
            // earlier save is not compared here.
            if (_foundationEnabled.Checked && _foundationSource.SelectedIndex == 1 && _bodyCandidate != null && ReferenceEquals(_foundationCandidate, _bodyCandidate)) { MessageBox.Show(this, "Temel gövde ile aynı sınırı kullanacaksa 'Gövde ile aynı' seçin. Aynı Polyline iki farklı role etiketlenemez.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_coverEnabled.Checked && _coverSource.SelectedIndex == 1 && _bodyCandidate != null && ReferenceEquals(_coverCandidate, _bodyCandidate)) { MessageBox.Show(this, "Kapak gövde ile aynı sınırı kullanacaksa 'Gövde ile aynı' seçin. Aynı Polyline iki farklı role etiketlenemez.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_foundationEnabled.Checked && _coverEnabled.Checked && _foundationSource.SelectedIndex == 1 && _coverSource.SelectedIndex == 1 && _foundationCandidate != null && ReferenceEquals(_foundationCandidate, _coverCandidate)) { MessageBox.Show(this, "Temel ve kapak aynı footprint'i kullanıyorsa ayrı roller için aynı Polyline'ı seçmeyin; uygun bileşende 'Gövde ile aynı' kullanın.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var doc = ApplicationCore.DocumentManager.MdiActiveDocument; if (doc == null) return;
            // Writing to the drawing database from a form event needs a document lock in AutoCAD.
            // The manhole layers are ensured before the role assignments are written in the
            // transaction.
            using (doc.LockDocument())
            {
                ManholeLayerNames.Ensure(doc.Database);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The body is applied only when a new candidate was assigned; otherwise the
                    // stored body geometry stays.
                    if (_bodyCandidate != null) ManholeGeometryResolver.ApplyCandidate(tr, _editing, _bodyCandidate, ManholeComponentRole.Body, true);
                    _editing.Foundation.Enabled = _foundationEnabled.Checked; _editing.Foundation.Height = (double)_foundationHeight.Value; _editing.Foundation.GeometrySource = _foundationSource.SelectedIndex == 1 ? ManholeGeometrySource.ExplicitPolyline : ManholeGeometrySource.SameAsBody;
                    // The foundation candidate is applied only if the part is enabled and
                    // explicit. Otherwise only the flag and height change, and any stored explicit
                    // geometry is left as it was.
                    if (_editing.Foundation.Enabled && _editing.Foundation.GeometrySource == ManholeGeometrySource.ExplicitPolyline && _foundationCandidate != null) ManholeGeometryResolver.ApplyCandidate(tr, _editing, _foundationCandidate, ManholeComponentRole.Foundation, true);
                    _editing.Cover.Enabled = _coverEnabled.Checked; _editing.Cover.Height = (double)_coverHeight.Value; _editing.Cover.GeometrySource = _coverSource.SelectedIndex == 1 ? ManholeGeometrySource.ExplicitPolyline : ManholeGeometrySource.SameAsBody;
                    // The cover follows the same rule as the foundation.
                    if (_editing.Cover.Enabled && _editing.Cover.GeometrySource == ManholeGeometrySource.ExplicitPolyline && _coverCandidate != null) ManholeGeometryResolver.ApplyCandidate(tr, _editing, _coverCandidate, ManholeComponentRole.Cover, true);
                    _editing.LeanConcrete.Enabled = _leanEnabled.Checked; _editing.LeanConcrete.Height = (double)_leanHeight.Value; _editing.LeanConcrete.Overhang = (double)_leanOverhang.Value;
                    _editing.Excavation.WorkingClearance = (double)_workingClearance.Value; _editing.Excavation.BottomExtraDepth = (double)_bottomExtra.Value;
                    // Clearing NeedsReview and normalizing take place before the commit.
                    _editing.NeedsReview = false; _editing.Normalize(); tr.Commit();
                }
            }
            // New definitions are added by Id. Existing ones were already changed in place in the
            // project's list.
            if (!_project.ManholeTypes.Any(x => x.Id == _editing.Id)) _project.ManholeTypes.Add(_editing);
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// In the initializer, Value is assigned before Minimum and Maximum, so it must fit the
        /// default 0–100 range. The increment is 0.01 with three or more decimals and 0.05
        /// otherwise.
        /// </summary>
        private static NumericUpDown Number(decimal value, decimal min, decimal max, int decimals)
        {
            return new NumericUpDown { Value = value, Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals >= 3 ? 0.01M : 0.05M, Size = new Size(110, 26) };
        }
        /// <summary>
        /// A double that cannot become a decimal, such as NaN, infinity or a huge value, makes the
        /// conversion throw, and the control keeps its current value. Other values are clamped: 150
        /// becomes 100 and -2 becomes 0.
        /// </summary>
        private static void Set(NumericUpDown n, double value)
        {
            decimal d;
            try { d = Convert.ToDecimal(value); } catch { return; }
            if (d < n.Minimum) d = n.Minimum; if (d > n.Maximum) d = n.Maximum; n.Value = d;
        }
    }
}
