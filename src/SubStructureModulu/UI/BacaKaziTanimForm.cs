/*
 * Lets the user pick a manhole block type, read the closed polylines inside one placed instance of
 * that block from the drawing, and save the chosen polyline as that type's excavation bottom
 * boundary in the project. The combo box is filled from the manhole nodes of the network snapshot.
 * Changing its selection loads any saved definition into the numeric boxes and clears earlier read
 * results. The read button hides the form during the drawing pick, then fills the grid with the
 * polyline candidates. Save needs a selected type, a successful read and a selected grid row, in
 * that order. It updates or adds one definition per block name, matched case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using _valmeTia.SubStructureModulu.Civil3D;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.UI
{
    /// <summary>
    /// Bir baca bloğu tipi seçilir. Block BEDIT ile açılır, kapalı kazı taban çizgisi
    /// Polyline olarak çizilir, daha sonra bu pencereden o block adına bir defa tanımlanır.
    /// Aynı block adına sahip diğer bacalar otomatik olarak aynı kazı tabanını kullanır.
    /// </summary>
    public sealed class BacaKaziTanimForm : Form
    {
        /// <summary>
        /// Required owner of ManholeDefinitions; the save step adds to or edits this list in place.
        /// </summary>
        private readonly ExcavationProject _project;
        /// <summary>
        /// May be null, in which case the block type list stays empty.
        /// </summary>
        private readonly InfrastructureNetworkSnapshot _snapshot;
        /// <summary>
        /// Effective block name from the last successful read; null until a read succeeds and reset
        /// whenever the selected type changes, so save can tell whether the grid belongs to the
        /// current type.
        /// </summary>
        private string _readBlockName;

        private readonly ComboBox _cmbBlockType = new ComboBox();
        /// <summary>
        /// Two decimals, so NewNumber gives it a 0.05 step.
        /// </summary>
        private readonly NumericUpDown _numExtraClearance =
            NewNumber(0.00m, 0m, 100m, 2);
        /// <summary>
        /// Three decimals, so NewNumber gives it a 0.01 step; the 0.15 default matches the value
        /// restored when a type has no definition.
        /// </summary>
        private readonly NumericUpDown _numBelowBottom =
            NewNumber(0.15m, 0m, 100m, 3);
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _lblStatus = new Label();
        private readonly Button _btnRead = new Button();
        private readonly Button _btnSave = new Button();
        private readonly Button _btnCancel = new Button();
        /// <summary>
        /// Closed polyline candidates from the last read; grid rows map back to these through their
        /// 1-based Index column.
        /// </summary>
        private List<Manholes.Civil3D.ManholeBlockGeometryCandidate> _candidates = new List<Manholes.Civil3D.ManholeBlockGeometryCandidate>();

        public BacaKaziTanimForm(ExcavationProject project,
            InfrastructureNetworkSnapshot snapshot,
            string initialBlockName)
        {
            _project = project ?? throw new ArgumentNullException("project");
            _snapshot = snapshot;
            // The UI must exist first, because selecting an index in LoadBlockTypes raises
            // SelectedIndexChanged, which writes to the numeric boxes, status label and grid.
            BuildUi();
            LoadBlockTypes(initialBlockName);
        }

        private void BuildUi()
        {
            Text = "Baca Kazı Taban Sınırı Tanımı";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(780, 590);
            MinimumSize = new System.Drawing.Size(796, 629);

            Label info = new Label
            {
                Location = new System.Drawing.Point(18, 15),
                Size = new System.Drawing.Size(740, 60),
                Text = "Baca blockunu BEDIT ile açıp gerçek KAZI TABAN SINIRINI kapalı bir Polyline olarak çizin. Sonra aşağıdan o block tipine ait bir baca örneğini seçin ve hangi kapalı polyline'ın kazı tabanı olduğunu işaretleyin. Program artık en büyük polyline'ı otomatik seçmez."
            };
            Controls.Add(info);

            AddLabel("Baca block tipi", 90);
            _cmbBlockType.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbBlockType.Location = new System.Drawing.Point(230, 85);
            _cmbBlockType.Size = new System.Drawing.Size(330, 28);
            _cmbBlockType.SelectedIndexChanged += delegate
            {
                LoadExistingDefinition();
            };
            Controls.Add(_cmbBlockType);

            AddLabel("İlave çalışma payı (m)", 128);
            _numExtraClearance.Location = new System.Drawing.Point(230, 123);
            _numExtraClearance.Size = new System.Drawing.Size(130, 28);
            Controls.Add(_numExtraClearance);

            AddLabel("Baca iç tabanından kazı altı (m)", 166);
            _numBelowBottom.Location = new System.Drawing.Point(230, 161);
            _numBelowBottom.Size = new System.Drawing.Size(130, 28);
            Controls.Add(_numBelowBottom);

            _btnRead.Text = "ÇİZİMDEN BACA BLOCKU SEÇ / POLYLINELARI OKU";
            _btnRead.Location = new System.Drawing.Point(18, 205);
            _btnRead.Size = new System.Drawing.Size(420, 38);
            _btnRead.Click += btnRead_Click;
            Controls.Add(_btnRead);

            _lblStatus.Location = new System.Drawing.Point(450, 207);
            _lblStatus.Size = new System.Drawing.Size(310, 40);
            _lblStatus.Text = "Block okunmadı.";
            Controls.Add(_lblStatus);

            _grid.Location = new System.Drawing.Point(18, 255);
            _grid.Size = new System.Drawing.Size(742, 255);
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            // A read-only, single, full-row selection guarantees that save finds at most one row
            // in SelectedRows.
            _grid.ReadOnly = true;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // The column name "Index" is looked up by btnSave_Click, so renaming it breaks saving.
            _grid.Columns.Add("Index", "Polyline #");
            _grid.Columns.Add("Area", "Alan");
            _grid.Columns.Add("X", "X aralığı");
            _grid.Columns.Add("Y", "Y aralığı");
            Controls.Add(_grid);

            _btnSave.Text = "SEÇİLİ POLYLINE'I BACA KAZI TABANI OLARAK KAYDET";
            _btnSave.Location = new System.Drawing.Point(18, 525);
            _btnSave.Size = new System.Drawing.Size(470, 45);
            _btnSave.Click += btnSave_Click;
            Controls.Add(_btnSave);

            _btnCancel.Text = "İPTAL";
            _btnCancel.Location = new System.Drawing.Point(650, 525);
            _btnCancel.Size = new System.Drawing.Size(110, 45);
            _btnCancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(_btnCancel);
        }

        private void AddLabel(string text, int y)
        {
            Controls.Add(new Label
            {
                Text = text,
                AutoSize = true,
                Location = new System.Drawing.Point(18, y)
            });
        }

        /// <summary>
        /// Builds the sorted, case-insensitively distinct list of manhole block names. For example
        /// "MH1", "mh1" and "MH2" give two items, keeping the first spelling seen. It then selects
        /// the requested name or, if that name is absent, the first item.
        /// </summary>
        private void LoadBlockTypes(string initialBlockName)
        {
            string[] blocks = _snapshot == null ? new string[0] :
                _snapshot.Hats
                    .SelectMany(h => h.Nodes)
                    .Where(n => n.NodeType == InfrastructureNodeType.Manhole)
                    .Where(n => !string.IsNullOrWhiteSpace(n.ManholeBlockName))
                    .Select(n => n.ManholeBlockName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToArray();

            _cmbBlockType.Items.Clear();
            foreach (string b in blocks) _cmbBlockType.Items.Add(b);
            // With no items, nothing is selected, no definition is loaded and the status keeps its
            // initial text.
            if (_cmbBlockType.Items.Count == 0) return;

            int selected = 0;
            if (!string.IsNullOrWhiteSpace(initialBlockName))
            {
                for (int i = 0; i < _cmbBlockType.Items.Count; i++)
                {
                    if (string.Equals(Convert.ToString(_cmbBlockType.Items[i]), initialBlockName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        selected = i;
                        break;
                    }
                }
            }
            // This assignment raises SelectedIndexChanged, which runs LoadExistingDefinition for
            // the chosen type.
            _cmbBlockType.SelectedIndex = selected;
        }

        private void LoadExistingDefinition()
        {
            string blockName = SelectedBlockName;
            // Block names match case-insensitively, and a null name is treated as empty, the same
            // rule btnSave_Click uses to find the definition it updates.
            ManholeExcavationDefinition existing = _project.ManholeDefinitions.FirstOrDefault(
                x => string.Equals(x.ManholeBlockName ?? string.Empty, blockName ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                SetNumeric(_numExtraClearance, 0);
                SetNumeric(_numBelowBottom, 0.15);
                _lblStatus.Text = "Bu baca tipi için tanım yok.";
            }
            else
            {
                // A saved clearance is shown only when a user boundary exists; otherwise the box
                // falls back to 0.
                SetNumeric(_numExtraClearance, existing.HasUserBottomBoundary ? existing.WorkingClearance : 0);
                SetNumeric(_numBelowBottom, existing.BottomBelowInnerBottom);
                _lblStatus.Text = existing.HasUserBottomBoundary
                    ? "Kayıtlı kazı tabanı: " + existing.BottomBoundaryLocal.Count + " nokta"
                    : "Tanım var fakat taban sınırı eksik.";
            }

            // Dropping the previous read forces a new read for the newly selected type before
            // saving, so a boundary from another type cannot be saved under this name.
            _candidates.Clear();
            _grid.Rows.Clear();
            _readBlockName = null;
        }

        private string SelectedBlockName
        {
            // Convert.ToString returns an empty string for a null item, so this yields "" when
            // nothing is selected.
            get { return Convert.ToString(_cmbBlockType.SelectedItem) ?? string.Empty; }
        }

        private void btnRead_Click(object sender, EventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            string expectedBlockName = SelectedBlockName;
            if (string.IsNullOrWhiteSpace(expectedBlockName))
            {
                MessageBox.Show(this, "Önce baca block tipini seçin.", "Baca Kazısı",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The form is hidden so the user can pick in the drawing; the finally block shows
                // it again on every path, including the early returns below.
                Hide();
                PromptEntityOptions peo = new PromptEntityOptions("\n'" + expectedBlockName + "' tipine ait bir baca blocku seçin: ");
                peo.SetRejectMessage("\nBir block reference seçmelisiniz.");
                // The true argument requires an exact BlockReference class match, which excludes
                // types derived from it.
                peo.AddAllowedClass(typeof(BlockReference), true);
                PromptEntityResult result = doc.Editor.GetEntity(peo);
                // A cancelled pick returns before the grid rebuild, so any earlier candidates and
                // rows stay as they were.
                if (result.Status != PromptStatus.OK) return;

                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The effective name is compared with the chosen type, again ignoring case; a
                    // mismatch leaves the earlier read state in place.
                    string foundBlockName = Manholes.Civil3D.ManholeBlockGeometryReader.ReadEffectiveBlockName(tr, result.ObjectId);
                    if (!string.Equals(foundBlockName ?? string.Empty, expectedBlockName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("Seçilen block tipi '" + (foundBlockName ?? "?") +
                            "'. Beklenen baca tipi '" + expectedBlockName + "'.",
                            "Baca Kazısı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    _candidates = Manholes.Civil3D.ManholeBlockGeometryReader.ReadFromReference(tr, result.ObjectId);
                    _readBlockName = foundBlockName;
                    // Committed only after both reads succeed; an exception skips the commit, and
                    // the disposed transaction is rolled back.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Baca blocku okunamadı",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Show();
                BringToFront();
                Activate();
            }

            // Also reached after an exception, in which case _candidates still holds the previous
            // read.
            _grid.Rows.Clear();
            foreach (Manholes.Civil3D.ManholeBlockGeometryCandidate c in _candidates)
            {
                // Indexes are shown 1-based and values with up to three decimals in invariant
                // culture, e.g. area 2.34567 becomes "2.346".
                _grid.Rows.Add(
                    c.Index + 1,
                    c.Area.ToString("0.###", CultureInfo.InvariantCulture),
                    c.MinX.ToString("0.###", CultureInfo.InvariantCulture) + " .. " +
                    c.MaxX.ToString("0.###", CultureInfo.InvariantCulture),
                    c.MinY.ToString("0.###", CultureInfo.InvariantCulture) + " .. " +
                    c.MaxY.ToString("0.###", CultureInfo.InvariantCulture));
            }
            // Preselecting the first row lets the user save without clicking a row.
            if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
            _lblStatus.Text = _candidates.Count == 0
                ? "Block içinde kapalı Polyline bulunamadı. BEDIT ile kazı taban sınırını çizin."
                : _candidates.Count + " kapalı Polyline adayı okundu.";
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            string blockName = SelectedBlockName;
            if (string.IsNullOrWhiteSpace(blockName)) return;
            // All three are needed: a read for this type, at least one candidate, and a chosen
            // row.
            if (string.IsNullOrWhiteSpace(_readBlockName) || _candidates.Count == 0 ||
                _grid.SelectedRows.Count == 0)
            {
                MessageBox.Show(this,
                    "Önce çizimden bu baca tipine ait bir block seçip içindeki kapalı Polyline'ları okuyun, sonra kazı taban sınırı satırını seçin.",
                    "Baca Kazısı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Converts the shown 1-based number back to a candidate Index, e.g. row "3" matches
            // the candidate with Index 2.
            int displayed = Convert.ToInt32(_grid.SelectedRows[0].Cells["Index"].Value,
                CultureInfo.InvariantCulture);
            Manholes.Civil3D.ManholeBlockGeometryCandidate selected = _candidates.FirstOrDefault(x => x.Index == displayed - 1);
            // A boundary needs at least three points to enclose an area.
            if (selected == null || selected.LocalPoints.Count < 3)
            {
                MessageBox.Show(this, "Seçili Polyline geçerli değil.", "Baca Kazısı",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Find-or-create keeps at most one definition per block name added by this form; all
            // later instances of this type share it.
            ManholeExcavationDefinition def = _project.ManholeDefinitions.FirstOrDefault(
                x => string.Equals(x.ManholeBlockName ?? string.Empty, blockName,
                    StringComparison.OrdinalIgnoreCase));
            if (def == null)
            {
                def = new ManholeExcavationDefinition { ManholeBlockName = blockName };
                _project.ManholeDefinitions.Add(def);
            }

            def.FootprintSource = "USER_BLOCK_POLYLINE";
            def.SourcePolylineIndex = selected.Index;
            def.SourceBoundaryArea = selected.Area;
            // Points stay in block-local coordinates, with Z set to 0.
            def.BottomBoundaryLocal = selected.LocalPoints
                .Select(p => new InfraPoint3(p.X, p.Y, 0)).ToList();
            // Decimal box values are cast straight to double; their ranges are already 0 to 100.
            def.WorkingClearance = (double)_numExtraClearance.Value;
            def.BottomBelowInnerBottom = (double)_numBelowBottom.Value;

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Value is assigned before Minimum and Maximum in the initializer, which works because the
        /// values used here lie within the control's default 0–100 range.
        /// </summary>
        private static NumericUpDown NewNumber(decimal value, decimal min, decimal max, int decimals)
        {
            return new NumericUpDown
            {
                Value = value,
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = decimals >= 3 ? 0.01m : 0.05m
            };
        }

        /// <summary>
        /// Copies a double into the box, clamping it to the box's range. For example, 150 becomes
        /// 100 and -1 becomes 0. A value that decimal cannot hold, such as NaN, throws during
        /// conversion and leaves the box unchanged.
        /// </summary>
        private static void SetNumeric(NumericUpDown n, double value)
        {
            decimal d;
            try { d = Convert.ToDecimal(value); }
            catch { return; }
            if (d < n.Minimum) d = n.Minimum;
            if (d > n.Maximum) d = n.Maximum;
            n.Value = d;
        }
    }
}
