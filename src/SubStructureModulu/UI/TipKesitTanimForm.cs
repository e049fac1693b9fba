/*
 * Dialog that builds a trench cross-section definition for one pipe type from the polylines in a
 * block the user picks in the drawing. The constructor lists the snapshot's pipe types. The block
 * button hides the dialog, reads the picked block through SectionBlockReader into _blockData and
 * fills one grid row per polyline. Save turns each row's chosen role into an element, creates or
 * reuses project materials for material rows, and requires exactly one excavation-bottom polyline
 * that crosses X=0. It then replaces any section already stored for that pipe type and closes with
 * OK. The project passed in is changed directly and not copied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using _valmeTia.SubStructureModulu.Civil3D;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.UI
{
    /// <summary>
    /// SubStructure boru kazısında kanonik tipkesit tanımı oluşturur.
    ///
    /// Referans olarak Boru Akarı veya Boru Ekseni seçilebilir.
    /// Block içindeki polyline satırları kullanıcı tarafından "Kazı Tabanı", "Kazı Zarfı",
    /// "Malzeme", "Boşluk" veya "Referans" olarak işaretlenir.
    /// Program tabanı tahmin etmez; tek bir Kazı Tabanı polyline'ı yoksa veya bu polyline
    /// block origininin her iki yanına uzanmıyorsa kaydı reddeder.
    /// </summary>
    public class TipKesitTanimForm : Form
    {
        /// <summary>
        /// Save writes materials and sections straight into this project; the snapshot may be null,
        /// which leaves the pipe type list empty.
        /// </summary>
        private readonly ExcavationProject _project;
        private readonly InfrastructureNetworkSnapshot _snapshot;
        /// <summary>
        /// Stays null until a block has been read; Save refuses to run while it is null.
        /// </summary>
        private SectionBlockData _blockData;

        private ComboBox cmbPipeType;
        private ComboBox cmbReference;
        private TextBox txtName;
        private Label lblBlock;
        private Label lblInstruction;
        private Button btnSelectBlock;
        private DataGridView grid;
        private Button btnSave;
        private Button btnCancel;
        private System.ComponentModel.IContainer components = null;

        public TipKesitTanimForm(ExcavationProject project, InfrastructureNetworkSnapshot snapshot)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _snapshot = snapshot;
            InitializeComponent();
            // Null pipe types become an empty string, case variants are merged and the result is
            // sorted; PVC, pvc and null give two entries, empty and PVC.
            var pipeTypes = (_snapshot == null
                ? Enumerable.Empty<string>()
                : _snapshot.Pipes.Select(x => x.PipeType ?? string.Empty))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToArray();
            cmbPipeType.Items.AddRange(pipeTypes.Cast<object>().ToArray());
            // With at least one type the first is preselected, so Save's missing-type warning
            // appears only when the snapshot had no pipes.
            if (cmbPipeType.Items.Count > 0) cmbPipeType.SelectedIndex = 0;
        }

        private void btnSelectBlock_Click(object sender, EventArgs e)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The dialog is hidden while the user picks in the drawing; the finally block shows it
            // again on cancel, error or success.
            Hide();
            try
            {
                var options = new PromptEntityOptions("\nPolyline içeren kazı tipkesiti blockunu seçin: ");
                options.SetRejectMessage("\nLütfen bir block seçin.");
                // The true argument also accepts classes derived from BlockReference.
                options.AddAllowedClass(typeof(BlockReference), true);
                var result = doc.Editor.GetEntity(options);
                if (result.Status != PromptStatus.OK) return;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    _blockData = SectionBlockReader.Read(doc.Database, tr, result.ObjectId);
                    tr.Commit();
                }
                lblBlock.Text = "Block: " + _blockData.BlockName;
                // The default name is applied only when the name box is blank, so text the user
                // typed is kept when another block is picked.
                if (string.IsNullOrWhiteSpace(txtName.Text)) txtName.Text = "KAZI_" + _blockData.BlockName;
                FillGrid();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Tipkesit okunamadı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Show();
                BringToFront();
                Activate();
            }
        }

        /// <summary>
        /// Rows start with role Referans and no material name; the Index cell stores the polyline's
        /// own index, which Save uses to find it again.
        /// </summary>
        private void FillGrid()
        {
            grid.Rows.Clear();
            if (_blockData == null) return;
            foreach (var poly in _blockData.Polylines)
            {
                grid.Rows.Add(
                    poly.Index,
                    poly.Closed ? "Evet" : "Hayır",
                    string.Format(CultureInfo.InvariantCulture, "X[{0:0.###},{1:0.###}] Z[{2:0.###},{3:0.###}]", poly.MinX, poly.MaxX, poly.MinY, poly.MaxY),
                    "Referans",
                    string.Empty);
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            if (_blockData == null)
            {
                MessageBox.Show(this, "Önce tipkesit blockunu seçin.", "Tipkesit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (cmbPipeType.SelectedItem == null)
            {
                MessageBox.Show(this, "Boru tipini seçin.", "Tipkesit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var pipeType = cmbPipeType.SelectedItem.ToString();
            var section = new TrenchSectionDefinition
            {
                Name = string.IsNullOrWhiteSpace(txtName.Text) ? "KAZI_" + pipeType : txtName.Text.Trim(),
                SourceBlockName = _blockData.BlockName,
                PipeType = pipeType,
                ReferenceMode = cmbReference.SelectedIndex == 1 ? TrenchSectionReferenceMode.PipeAxis : TrenchSectionReferenceMode.PipeInvert
            };

            for (int i = 0; i < grid.Rows.Count; i++)
            {
                // Rows are matched to polylines by the stored index rather than by row position;
                // the grid was filled from the same block data.
                int index = Convert.ToInt32(grid.Rows[i].Cells["Index"].Value, CultureInfo.InvariantCulture);
                var poly = _blockData.Polylines.First(x => x.Index == index);
                // A role cell that was never set becomes ReferenceOnly through ParseRole's default
                // case.
                string roleText = Convert.ToString(grid.Rows[i].Cells["Role"].Value) ?? "Referans";
                string materialName = (Convert.ToString(grid.Rows[i].Cells["Material"].Value) ?? string.Empty).Trim();
                var role = ParseRole(roleText);
                Guid? materialId = null;
                if (role == TrenchSectionElementRole.Material)
                {
                    // A material row with no name gets one from its index; index 2 gives Malzeme
                    // 3.
                    if (string.IsNullOrWhiteSpace(materialName)) materialName = "Malzeme " + (index + 1);
                    // Materials are matched by name ignoring case; a new one gets a code from the
                    // list size, so with four materials it is MAT-05.
                    var existingMaterial = _project.Materials.FirstOrDefault(x => string.Equals(x.Name, materialName, StringComparison.OrdinalIgnoreCase));
                    if (existingMaterial == null)
                    {
                        existingMaterial = new MaterialDefinition { Name = materialName, Code = "MAT-" + (_project.Materials.Count + 1).ToString("00") };
                        _project.Materials.Add(existingMaterial);
                    }
                    materialId = existingMaterial.Id;
                    // Material rows appear twice: as a layer carrying area and outline, and as an
                    // ordinary element below.
                    section.MaterialLayers.Add(new SectionMaterialLayer { MaterialId = existingMaterial.Id, Name = materialName, AreaM2 = poly.Area, LocalPolygon = poly.LocalPoints.ToList() });
                }
                section.Elements.Add(new TrenchSectionElement { Name = roleText + " " + (index + 1), Role = role, MaterialId = materialId, Closed = poly.Closed, LocalPoints = poly.LocalPoints.ToList() });
            }

            // Exactly one row must be marked as bottom; zero or several rows both stop the save.
            var bottomElements = section.Elements.Where(x => x.Role == TrenchSectionElementRole.ExcavationBottom).ToArray();
            if (bottomElements.Length != 1)
            {
                MessageBox.Show(this,
                    "Block içinde kazı tabanını temsil eden TEK bir polyline seçip 'Kazı Tabanı' olarak işaretleyin. " +
                    "Program tabanı otomatik tahmin etmez.",
                    "Tipkesit",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            var bottomElement = bottomElements[0];
            double xMin = bottomElement.LocalPoints.Min(x => x.X);
            double xMax = bottomElement.LocalPoints.Max(x => x.X);
            // The bottom must reach both sides of the block origin, with a 0.000001 tolerance; X
            // from -0.6 to 0.6 passes, while X from 0 to 1.2 fails.
            if (xMin >= -0.000001 || xMax <= 0.000001)
            {
                MessageBox.Show(this,
                    "Kazı Tabanı polyline'ı block origininin (X=0) hem soluna hem sağına uzanmalıdır. " +
                    "Block originini Boru Akarı veya Boru Ekseni referansına yerleştirin.",
                    "Tipkesit",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Only one section is kept per pipe type, compared ignoring case, so saving again
            // replaces the earlier definition.
            _project.TrenchSections.RemoveAll(x => string.Equals(x.PipeType ?? string.Empty, pipeType, StringComparison.OrdinalIgnoreCase));
            _project.TrenchSections.Add(section);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Only these exact labels from the role column are recognised; any other text, including
        /// empty, becomes ReferenceOnly.
        /// </summary>
        private static TrenchSectionElementRole ParseRole(string text)
        {
            switch (text)
            {
                case "Kazı Tabanı": return TrenchSectionElementRole.ExcavationBottom;
                case "Kazı Zarfı": return TrenchSectionElementRole.ExcavationEnvelope;
                case "Malzeme": return TrenchSectionElementRole.Material;
                case "Boşluk": return TrenchSectionElementRole.ConstructionVoid;
                default: return TrenchSectionElementRole.ReferenceOnly;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout in code; Save reads cells by the column names Index, Role and
        /// Material, so renaming those columns breaks it.
        /// </summary>
        private void InitializeComponent()
        {
            cmbPipeType = new ComboBox();
            cmbReference = new ComboBox();
            txtName = new TextBox();
            lblBlock = new Label();
            lblInstruction = new Label();
            btnSelectBlock = new Button();
            grid = new DataGridView();
            btnSave = new Button();
            btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            SuspendLayout();
            AddLabel("Boru tipi", 18, 18); cmbPipeType.Location = new System.Drawing.Point(150, 14); cmbPipeType.Size = new System.Drawing.Size(250, 28); cmbPipeType.DropDownStyle = ComboBoxStyle.DropDownList;
            AddLabel("Referans", 430, 18); cmbReference.Location = new System.Drawing.Point(520, 14); cmbReference.Size = new System.Drawing.Size(200, 28); cmbReference.DropDownStyle = ComboBoxStyle.DropDownList; cmbReference.Items.AddRange(new object[] { "Boru Akarı", "Boru Ekseni" }); cmbReference.SelectedIndex = 0;
            AddLabel("Tanım adı", 18, 58); txtName.Location = new System.Drawing.Point(150, 54); txtName.Size = new System.Drawing.Size(250, 26);
            btnSelectBlock.Text = "TIPKESİT BLOCK SEÇ"; btnSelectBlock.Location = new System.Drawing.Point(430, 50); btnSelectBlock.Size = new System.Drawing.Size(180, 36); btnSelectBlock.Click += btnSelectBlock_Click;
            lblBlock.Location = new System.Drawing.Point(620, 58); lblBlock.AutoSize = true; lblBlock.Text = "Block: -";
            lblInstruction.Location = new System.Drawing.Point(15, 98); lblInstruction.Size = new System.Drawing.Size(850, 44);
            lblInstruction.Text = "ÖNEMLİ: Block içinde gerçek kazı taban sınırını bir Polyline ile siz çizin. Program tabanı otomatik tahmin etmez. İlgili satırı 'Kazı Tabanı' olarak işaretleyin; block originini Boru Akarı veya Boru Ekseni kabul eder.";
            grid.Location = new System.Drawing.Point(15, 145); grid.Size = new System.Drawing.Size(850, 390);
            grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Index", HeaderText = "No", ReadOnly = true, FillWeight = 30 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Closed", HeaderText = "Kapalı", ReadOnly = true, FillWeight = 45 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Bounds", HeaderText = "X / Z Sınırı", ReadOnly = true, FillWeight = 120 });
            var role = new DataGridViewComboBoxColumn { Name = "Role", HeaderText = "Görev", FillWeight = 110 }; role.Items.AddRange("Kazı Tabanı", "Kazı Zarfı", "Malzeme", "Boşluk", "Referans"); grid.Columns.Add(role);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Material", HeaderText = "Malzeme Adı", FillWeight = 110 });
            btnSave.Text = "TANIMI KAYDET"; btnSave.Location = new System.Drawing.Point(570, 550); btnSave.Size = new System.Drawing.Size(145, 42); btnSave.Click += btnSave_Click;
            btnCancel.Text = "İPTAL"; btnCancel.Location = new System.Drawing.Point(725, 550); btnCancel.Size = new System.Drawing.Size(140, 42); btnCancel.Click += btnCancel_Click;
            ClientSize = new System.Drawing.Size(880, 610);
            Controls.Add(cmbPipeType); Controls.Add(cmbReference); Controls.Add(txtName); Controls.Add(btnSelectBlock); Controls.Add(lblBlock); Controls.Add(lblInstruction); Controls.Add(grid); Controls.Add(btnSave); Controls.Add(btnCancel);
            Text = "Boru Kazı Tipkesiti Tanımı"; MinimizeBox = false; MaximizeBox = false;
            ((System.ComponentModel.ISupportInitialize)grid).EndInit(); ResumeLayout(false); PerformLayout();
        }
        /// <summary>
        /// Adds an unnamed caption label straight to the form's controls at the given position.
        /// </summary>
        private void AddLabel(string text, int x, int y)
        {
            var l = new Label { Text = text, AutoSize = true, Location = new System.Drawing.Point(x, y) };
            Controls.Add(l);
        }
    }
}
