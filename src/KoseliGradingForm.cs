/*
 * Runs a Windows Forms dialog inside AutoCAD Civil 3D that creates, updates and deletes grading
 * steps for feature lines and organises them into grading groups. The form keeps the current
 * source feature line, the active group id, an optional station range on the source, a side point
 * and a second feature line, and collects slopes, distances and output switches into a
 * KoseliGradingOptions object through TryBuildOptions. All drawing work goes through
 * KoseliGradingEngine: the form passes it options and ids, then reloads the group combo, the steps
 * grid and the total-surface controls from what the engine returns. Each command-line prompt hides
 * the form first and shows and activates it again in a finally block. Selecting a row in the steps
 * grid loads that step back into the controls, so the next Update works on that step.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Label = System.Windows.Forms.Label;

namespace _valmeTia
{
    /// <summary>
    /// Modeless-style editor for grading steps. The form owns no drawing objects itself; it keeps
    /// ids and UI state and hands them to KoseliGradingEngine, then refreshes its lists from the
    /// database after each change.
    /// </summary>
    internal sealed class KoseliGradingForm : Form
    {
        /// <summary>
        /// Starting client size applied in BuildUi; the window's MinimumSize is set separately
        /// there to 1020 x 820, so the user can shrink it slightly below this start size.
        /// </summary>
        private const int MinimumClientWidth = 1080;
        private const int MinimumClientHeight = 900;

        /// <summary>
        /// Default slopes are horizontal:vertical pairs, so 3 and 2 mean 3 horizontal to 2
        /// vertical, matching the hint label. TryBuildOptions turns a pair into a ratio as vertical
        /// / horizontal, so 3:2 becomes about 0.667.
        /// </summary>
        private const double DefaultCutH = 3.0d;
        private const double DefaultCutV = 2.0d;
        private const double DefaultFillH = 3.0d;
        private const double DefaultFillV = 2.0d;
        /// <summary>
        /// Default search distance for the terrain criterion; PopulateFromStep also falls back to
        /// it when a stored step has a zero or negative search distance.
        /// </summary>
        private const double DefaultMaxDistance = 500.0d;

        /// <summary>
        /// Current source feature line. It is not readonly because picking a new source, changing
        /// group, selecting a grid row or creating a step that returns a daylight line all replace
        /// it through SetCurrentSourceFeatureLine.
        /// </summary>
        private ObjectId _sourceFeatureLineId;

        /// <summary>
        /// Owning window that is re-shown and brought to the front when this form closes; it may be
        /// null, which KoseliGradingForm_FormClosed checks.
        /// </summary>
        private readonly YuzeyAnaliz _parent;
        private readonly Document _doc;
        private readonly CivilDocument _civilDoc;

        private ComboBox cmbGroup;
        private Button btnNewGroup;
        private Button btnAddObjectsToGroup;
        private Label lblGroupMemberCount;

        /// <summary>
        /// True while ReloadGroupCombo refills cmbGroup, so cmbGroup_SelectedIndexChanged ignores
        /// the index changes made by Clear and Add and does not reload steps or switch source in
        /// the middle of a refill.
        /// </summary>
        private bool _loadingGroups;

        /// <summary>
        /// Set while LoadSteps refills the grid so dgvSteps_SelectionChanged ignores the selection
        /// changes caused by adding rows.
        /// </summary>
        private bool _loadingSteps;

        private Label lblSourceValue;
        private Button btnSelectSourceFeatureLine;
        private Button btnSelectSourceRange;
        private Button btnClearSourceRange;
        private Label lblSourceRangeValue;

        private ComboBox cmbCriterion;

        private GroupBox grpSurfaceParams;
        private ComboBox cmbSurface;
        private TextBox txtCutH;
        private TextBox txtCutV;
        private TextBox txtFillH;
        private TextBox txtFillV;
        private TextBox txtMaxDistance;
        private Button btnSelectSurface;

        private GroupBox grpSimpleParams;
        private TextBox txtSingleH;
        private TextBox txtSingleV;
        private Label lblSimpleValue;
        private TextBox txtSimpleValue;
        private Label lblSimpleUnit;
        private Label lblVerticalDirection;
        private ComboBox cmbVerticalDirection;
        private Button btnSelectSide;
        private Label lblSideState;
        private GroupBox grpBetweenParams;
        private Button btnSelectTargetFeatureLine;
        private Label lblTargetFeatureLineValue;

        private GroupBox grpOutput;
        private CheckBox chkCornerLines;
        private CheckBox chkCreateSurface;
        private TextBox txtSurfaceName;
        private CheckBox chkSlopeHatching;
        private TextBox txtHatchSpacing;
        private CheckBox chkTotalSurface;
        private TextBox txtTotalSurfaceName;
        private Button btnRebuildTotalSurface;

        private DataGridView dgvSteps;
        private Label lblInfo;
        private Button btnCreate;
        private Button btnUpdate;
        private Button btnDelete;
        private Button btnClose;

        /// <summary>
        /// Id of the group shown in the grid. An empty string means no group: LoadSteps then shows
        /// every step, and btnCreate creates a group before running.
        /// </summary>
        private string _activeGroupId = string.Empty;
        /// <summary>
        /// Drawing point chosen to tell which side of the source line to grade. It is cleared
        /// whenever the source changes and is required by the distance and elevation criteria and
        /// by the terrain criterion on open lines.
        /// </summary>
        private Point3d? _sidePoint;
        /// <summary>
        /// Second feature line for the fill-between criterion; ObjectId.Null until the user picks
        /// one, and reset to Null when the source changes.
        /// </summary>
        private ObjectId _targetFeatureLineId = ObjectId.Null;
        /// <summary>
        /// Projected 3D points of the range clicks. They are only set by btnSelectSourceRange_Click
        /// and cleared by ResetSourceRange and PopulateFromStep; the stations below are what is
        /// passed on in the options.
        /// </summary>
        private Point3d? _sourceRangeStartPoint;
        private Point3d? _sourceRangeEndPoint;
        /// <summary>
        /// When false the whole source line is graded and the three station fields are ignored by
        /// the label; when true they describe the selected part.
        /// </summary>
        private bool _useSourceRange;
        /// <summary>
        /// Plan-length stations measured from the first vertex of the source path, plus the total
        /// plan length of that path. The total is kept so that closed lines can wrap from end back
        /// to start, as in GetSelectedRangeLength.
        /// </summary>
        private double _sourceRangeStart2D = 0.0d;
        private double _sourceRangeEnd2D = 0.0d;
        private double _sourceRangeTotal2D = 0.0d;
        /// <summary>
        /// Step loaded from the selected grid row, or null when no row is selected. When it is
        /// non-null, Update and Delete act on it and the automatic default surface name is not
        /// written over its stored name.
        /// </summary>
        private KoseliGradingAssociation _selectedStep;
        /// <summary>
        /// Source id the selected step had when its row was selected. btnUpdate_Click compares it
        /// with the options' source to decide whether the old association must be deleted, and
        /// btnDelete_Click uses it to find the association.
        /// </summary>
        private ObjectId _selectedStepOriginalSourceId = ObjectId.Null;
        /// <summary>
        /// Display name of the source line used to build the default surface name; LoadSourceInfo
        /// sets it to the line's name, a fixed placeholder when the name is blank, or back to this
        /// default when the line cannot be read.
        /// </summary>
        private string _sourceName = "FeatureLine";

        /// <summary>
        /// Captures the active document at construction time, so every later prompt and transaction
        /// in this form uses that document even if another drawing becomes active.
        /// </summary>
        public KoseliGradingForm(ObjectId sourceFeatureLineId, YuzeyAnaliz parent)
        {
            _sourceFeatureLineId = sourceFeatureLineId;
            _parent = parent;
            _doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            _civilDoc = CivilApplication.ActiveDocument;

            // BuildUi must run first, because every loader below writes into controls it creates.
            BuildUi();
            KoseliGradingEngine.EnsureGroupsForExistingSteps(_doc.Database);
            KoseliGradingEngine.EnsureDefaultGradingLayerColors(_doc);
            // Order matters: the group must be chosen before LoadSteps filters by _activeGroupId
            // and before LoadTotalSurfaceState builds a name from the group; LoadSourceInfo sets
            // _sourceName before UpdateCriterionUi uses it for the default surface name.
            LoadGroupsForSource();
            LoadSourceInfo();
            LoadSurfaces();
            LoadSteps();
            LoadTotalSurfaceState();
            UpdateCriterionUi();
        }

        /// <summary>
        /// Makes sure the initial source belongs to a group: an existing group containing it is
        /// reused, otherwise a new group is created for it, and the combo is filled with that group
        /// preselected.
        /// </summary>
        private void LoadGroupsForSource()
        {
            KoseliGradingGroupRecord existing = KoseliGradingEngine.FindGroupContainingObject(_doc.Database, _sourceFeatureLineId);

            // A null result from either engine call leads to an empty preferred id, and
            // ReloadGroupCombo then falls back to the first listed group.
            if (existing == null)
                existing = KoseliGradingEngine.CreateGradingGroup(_doc.Database, _sourceFeatureLineId);

            ReloadGroupCombo(existing == null ? string.Empty : existing.GroupId);
        }

        /// <summary>
        /// Refills the group combo from the database and selects the group whose id matches
        /// preferredGroupId, ignoring case. If no id matches, the first group is chosen; if the
        /// list is empty, _activeGroupId becomes empty. For example, groups [G1, G2] with preferred
        /// "g2" select index 1.
        /// </summary>
        private void ReloadGroupCombo(string preferredGroupId)
        {
            // Suppresses cmbGroup_SelectedIndexChanged during the refill, so _activeGroupId is set
            // here directly instead of by the handler, and steps are not reloaded once per added
            // item.
            _loadingGroups = true;
            try
            {
                cmbGroup.Items.Clear();
                List<KoseliGradingGroupRecord> groups = KoseliGradingEngine.LoadGradingGroups(_doc.Database);
                int selectedIndex = -1;

                for (int i = 0; i < groups.Count; i++)
                {
                    cmbGroup.Items.Add(groups[i]);
                    if (!string.IsNullOrWhiteSpace(preferredGroupId) &&
                        string.Equals(groups[i].GroupId, preferredGroupId, StringComparison.OrdinalIgnoreCase))
                        selectedIndex = i;
                }

                // Falls back to the first group so that a non-empty list always has a selection
                // and an active group.
                if (selectedIndex < 0 && cmbGroup.Items.Count > 0)
                    selectedIndex = 0;

                if (selectedIndex >= 0)
                {
                    cmbGroup.SelectedIndex = selectedIndex;
                    KoseliGradingGroupRecord selected = cmbGroup.SelectedItem as KoseliGradingGroupRecord;
                    _activeGroupId = selected == null ? string.Empty : selected.GroupId;
                }
                else
                {
                    _activeGroupId = string.Empty;
                }
            }
            finally
            {
                _loadingGroups = false;
            }

            // Runs after the flag is cleared and outside the try, so the member label reflects the
            // final _activeGroupId even when the list is empty.
            UpdateGroupMemberInfo();
        }

        /// <summary>
        /// Selects an already-listed group by id. Setting SelectedIndex here is done without the
        /// loading flag, so cmbGroup_SelectedIndexChanged runs fully and reloads steps and
        /// total-surface state for the new group.
        /// </summary>
        private void SelectGroupById(string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                return;

            for (int i = 0; i < cmbGroup.Items.Count; i++)
            {
                KoseliGradingGroupRecord group = cmbGroup.Items[i] as KoseliGradingGroupRecord;
                if (group != null && string.Equals(group.GroupId, groupId, StringComparison.OrdinalIgnoreCase))
                {
                    cmbGroup.SelectedIndex = i;
                    return;
                }
            }

            // The id was not in the combo, so the list is reloaded from the database with that id
            // preferred, which picks up groups created since the last refill.
            ReloadGroupCombo(groupId);
        }

        /// <summary>
        /// Name of the group selected in the combo, or empty when the combo does not exist yet or
        /// has no group record selected.
        /// </summary>
        private string ActiveGroupName
        {
            get
            {
                KoseliGradingGroupRecord group = cmbGroup == null ? null : cmbGroup.SelectedItem as KoseliGradingGroupRecord;
                return group == null ? string.Empty : group.Name;
            }
        }

        /// <summary>
        /// Default name for the group's total surface. Characters that the shown code treats as
        /// illegal are replaced with '_'. For example, group "A/B" gives
        /// "PELNEVIO_GRADING_TOPLAM_A_B".
        /// </summary>
        private string BuildDefaultTotalSurfaceName()
        {
            string groupName = ActiveGroupName;
            // Without a group name the bare prefix is returned, so every unnamed group shares the
            // same default total-surface name.
            if (string.IsNullOrWhiteSpace(groupName))
                return "PELNEVIO_GRADING_TOPLAM";

            string result = "PELNEVIO_GRADING_TOPLAM_" + groupName;
            char[] illegal = new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
            for (int i = 0; i < illegal.Length; i++)
                result = result.Replace(illegal[i], '_');
            return result;
        }

        /// <summary>
        /// Shows the member counts of the active group as returned by CountGroupMembers. The null
        /// check allows calls before BuildUi has created the label.
        /// </summary>
        private void UpdateGroupMemberInfo()
        {
            if (lblGroupMemberCount == null)
                return;

            KoseliGradingGroupRecord group = KoseliGradingEngine.GetGradingGroup(_doc.Database, _activeGroupId);
            if (group == null)
            {
                lblGroupMemberCount.Text = "Grup üyeleri: -";
                return;
            }

            int lineCount;
            int surfaceCount;
            int otherCount;
            KoseliGradingEngine.CountGroupMembers(_doc.Database, group, out lineCount, out surfaceCount, out otherCount);

            // For 4 lines, 2 surfaces and 0 other objects the label reads "Üyeler: 4 FL, 2 Yüzey";
            // the extra part is appended only when otherCount is above zero.
            lblGroupMemberCount.Text =
                "Üyeler: " + lineCount.ToString() + " FL, " +
                surfaceCount.ToString() + " Yüzey" +
                (otherCount > 0 ? ", " + otherCount.ToString() + " yardımcı obje" : string.Empty);
        }

        /// <summary>
        /// Handles a user change of group. The early return skips changes made inside
        /// ReloadGroupCombo, which sets _activeGroupId itself.
        /// </summary>
        private void cmbGroup_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loadingGroups)
                return;

            KoseliGradingGroupRecord group = cmbGroup.SelectedItem as KoseliGradingGroupRecord;
            _activeGroupId = group == null ? string.Empty : group.GroupId;
            UpdateGroupMemberInfo();

            // If the current source is not in the newly chosen group, the group's preferred source
            // line becomes the source with a full reset of range and selected step; when the
            // engine returns no valid id, the old source stays.
            if (group != null && !KoseliGradingEngine.IsObjectInGroup(_doc.Database, group.GroupId, _sourceFeatureLineId))
            {
                ObjectId preferred = KoseliGradingEngine.GetPreferredSourceFeatureLineForGroup(_doc.Database, group.GroupId);
                if (!preferred.IsNull && preferred.IsValid)
                    SetCurrentSourceFeatureLine(preferred, true);
            }

            // Null checks allow the handler to run before the grid or the output controls exist.
            if (dgvSteps != null)
                LoadSteps();
            if (chkTotalSurface != null)
                LoadTotalSurfaceState();
        }

        /// <summary>
        /// Starts a group from a picked feature line, or activates the group it already belongs to,
        /// then makes that line the source and reloads steps and total-surface state for the group.
        /// </summary>
        private void btnNewGroup_Click(object sender, EventArgs e)
        {
            // The form is hidden so the user can pick in the drawing; the finally block shows and
            // activates it again on success, on cancel and on exceptions.
            Hide();
            try
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nYeni Grading Grubu için başlangıç FeatureLine'ını seçin: ");
                peo.SetRejectMessage("\nLütfen bir FeatureLine seçin.");
                peo.AddAllowedClass(typeof(FeatureLine), true);

                PromptEntityResult per = _doc.Editor.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                    return;

                KoseliGradingGroupRecord existing = KoseliGradingEngine.FindGroupContainingObject(_doc.Database, per.ObjectId);
                // A line already in a group is never put into a second new group; the existing
                // group is reused and the message below tells the user which one.
                KoseliGradingGroupRecord group = existing ?? KoseliGradingEngine.CreateGradingGroup(_doc.Database, per.ObjectId);

                ReloadGroupCombo(group == null ? string.Empty : group.GroupId);
                SetCurrentSourceFeatureLine(per.ObjectId, true);
                LoadSteps();
                LoadTotalSurfaceState();

                if (existing != null)
                    MessageBox.Show("Seçilen FeatureLine zaten '" + existing.Name + "' grubunda. Bu grup aktif edildi.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Adds picked drawing objects to the active group; only feature lines, TIN surfaces and
        /// TIN volume surfaces are kept from the selection, and nothing happens without an active
        /// group.
        /// </summary>
        private void btnAddObjectsToGroup_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_activeGroupId))
            {
                MessageBox.Show("Önce aktif bir Grading Grubu seçin.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Hide();
            try
            {
                try
                {
                    PromptSelectionOptions pso = new PromptSelectionOptions();
                    pso.MessageForAdding = "\nAktif gruba eklenecek FeatureLine ve yüzeyleri seçin: ";
                    PromptSelectionResult psr = _doc.Editor.GetSelection(pso);
                    if (psr.Status != PromptStatus.OK)
                        return;

                    List<ObjectId> ids = new List<ObjectId>();
                    // The transaction only reads object types to filter the selection; it changes
                    // nothing, and Commit simply ends it.
                    using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (SelectedObject so in psr.Value)
                        {
                            if (so == null || so.ObjectId.IsNull || !so.ObjectId.IsValid)
                                continue;

                            // The last argument opens objects even if they are erased, so erased
                            // entries in the selection still reach the type test instead of
                            // throwing.
                            DBObject obj = tr.GetObject(so.ObjectId, OpenMode.ForRead, true);
                            if (obj is FeatureLine || obj is TinSurface || obj is TinVolumeSurface)
                                ids.Add(so.ObjectId);
                        }
                        tr.Commit();
                    }

                    if (ids.Count == 0)
                    {
                        MessageBox.Show("Seçimde gruba eklenebilecek FeatureLine veya yüzey bulunamadı.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // After adding members the engine is asked to re-check groups for existing
                    // steps, then the combo, member label and grid are refreshed so the new
                    // members and any steps tied to them show up.
                    KoseliGradingEngine.AddMembersToGroup(_doc.Database, _activeGroupId, ids);
                    KoseliGradingEngine.EnsureGroupsForExistingSteps(_doc.Database);
                    ReloadGroupCombo(_activeGroupId);
                    UpdateGroupMemberInfo();
                    LoadSteps();

                    MessageBox.Show(ids.Count.ToString() + " obje aktif Grading Grubu'na eklendi.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Objeler gruba eklenemedi:\n" + ex.Message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Creates every control with fixed pixel positions and wires the event handlers. The three
        /// criterion group boxes share one rectangle and UpdateCriterionUi shows only one of them
        /// at a time.
        /// </summary>
        private void BuildUi()
        {
            Text = "PELNEVIO Grading";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The client size comes from the constants, while the window's minimum size is a
            // separate fixed outer size.
            ClientSize = new Size(MinimumClientWidth, MinimumClientHeight);
            MinimumSize = new Size(1020, 820);
            Font = new Font("Microsoft Sans Serif", 8.5f);

            Label lblSource = new Label();
            lblSource.Text = "Kaynak FeatureLine:";
            lblSource.Location = new Point(12, 14);
            lblSource.Size = new Size(115, 20);
            this.Controls.Add(lblSource);

            lblSourceValue = new Label();
            lblSourceValue.BorderStyle = BorderStyle.Fixed3D;
            lblSourceValue.Location = new Point(132, 11);
            lblSourceValue.Size = new Size(552, 25);
            lblSourceValue.TextAlign = ContentAlignment.MiddleLeft;
            lblSourceValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.Controls.Add(lblSourceValue);

            btnSelectSourceRange = new Button();
            btnSelectSourceRange.Text = "Grading Baş / Son Seç";
            btnSelectSourceRange.Location = new Point(692, 10);
            btnSelectSourceRange.Size = new Size(184, 27);
            btnSelectSourceRange.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSelectSourceRange.Click += new EventHandler(btnSelectSourceRange_Click);
            this.Controls.Add(btnSelectSourceRange);

            btnSelectSourceFeatureLine = new Button();
            btnSelectSourceFeatureLine.Text = "Kaynak FeatureLine Seç";
            btnSelectSourceFeatureLine.Location = new Point(888, 10);
            btnSelectSourceFeatureLine.Size = new Size(180, 27);
            btnSelectSourceFeatureLine.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSelectSourceFeatureLine.Click += new EventHandler(btnSelectSourceFeatureLine_Click);
            this.Controls.Add(btnSelectSourceFeatureLine);

            Label lblCriterion = new Label();
            lblCriterion.Text = "Grading kriteri:";
            lblCriterion.Location = new Point(12, 48);
            lblCriterion.Size = new Size(115, 20);
            this.Controls.Add(lblCriterion);

            cmbCriterion = new ComboBox();
            cmbCriterion.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCriterion.Location = new Point(132, 45);
            cmbCriterion.Size = new Size(405, 23);
            cmbCriterion.Items.Add("1 - Araziye (Keskin Köşeli Daylight)");
            cmbCriterion.Items.Add("2 - Mesafeye (Eğim + Yatay Mesafe)");
            cmbCriterion.Items.Add("3 - Kota (Eğim + Hedef Kot)");
            cmbCriterion.Items.Add("4 - FeatureLine Arası Doldurma");
            // The initial index is set before the SelectedIndexChanged handler is attached, so
            // UpdateCriterionUi is not called before the criterion group boxes exist; the
            // constructor calls it explicitly at the end.
            cmbCriterion.SelectedIndex = 0;
            // Any criterion change re-toggles the parameter boxes and, when no step is selected,
            // rewrites the default surface name for the new criterion.
            cmbCriterion.SelectedIndexChanged += delegate { UpdateCriterionUi(); };
            this.Controls.Add(cmbCriterion);

            lblSourceRangeValue = new Label();
            lblSourceRangeValue.BorderStyle = BorderStyle.Fixed3D;
            lblSourceRangeValue.Location = new Point(550, 45);
            lblSourceRangeValue.Size = new Size(365, 24);
            lblSourceRangeValue.TextAlign = ContentAlignment.MiddleLeft;
            lblSourceRangeValue.Text = "Grading aralığı: FeatureLine tamamı";
            lblSourceRangeValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.Controls.Add(lblSourceRangeValue);

            btnClearSourceRange = new Button();
            btnClearSourceRange.Text = "Tamamını Kullan";
            btnClearSourceRange.Location = new Point(923, 43);
            btnClearSourceRange.Size = new Size(145, 27);
            btnClearSourceRange.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Starts disabled because no range is set; UpdateSourceRangeLabel enables it once a
            // range exists.
            btnClearSourceRange.Enabled = false;
            btnClearSourceRange.Click += new EventHandler(btnClearSourceRange_Click);
            this.Controls.Add(btnClearSourceRange);

            Label lblGroup = new Label();
            lblGroup.Text = "Aktif Grading Grubu:";
            lblGroup.Location = new Point(12, 82);
            lblGroup.Size = new Size(115, 20);
            this.Controls.Add(lblGroup);

            cmbGroup = new ComboBox();
            cmbGroup.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbGroup.Location = new Point(132, 79);
            cmbGroup.Size = new Size(260, 23);
            cmbGroup.SelectedIndexChanged += new EventHandler(cmbGroup_SelectedIndexChanged);
            this.Controls.Add(cmbGroup);

            btnNewGroup = new Button();
            btnNewGroup.Text = "Yeni Grup";
            btnNewGroup.Location = new Point(402, 77);
            btnNewGroup.Size = new Size(105, 27);
            btnNewGroup.Click += new EventHandler(btnNewGroup_Click);
            this.Controls.Add(btnNewGroup);

            btnAddObjectsToGroup = new Button();
            btnAddObjectsToGroup.Text = "Ekrandan FL / Yüzey Ekle";
            btnAddObjectsToGroup.Location = new Point(517, 77);
            btnAddObjectsToGroup.Size = new Size(190, 27);
            btnAddObjectsToGroup.Click += new EventHandler(btnAddObjectsToGroup_Click);
            this.Controls.Add(btnAddObjectsToGroup);

            lblGroupMemberCount = new Label();
            lblGroupMemberCount.BorderStyle = BorderStyle.Fixed3D;
            lblGroupMemberCount.Location = new Point(717, 79);
            lblGroupMemberCount.Size = new Size(351, 24);
            lblGroupMemberCount.TextAlign = ContentAlignment.MiddleLeft;
            lblGroupMemberCount.Text = "Grup üyeleri: -";
            this.Controls.Add(lblGroupMemberCount);

            // These helpers must run before the grid and info label so the control fields used by
            // later handlers all exist when the constructor's loaders run.
            BuildSurfaceGroup();
            BuildSimpleGroup();
            BuildBetweenGroup();
            BuildOutputGroup();
            BuildStepsGrid();

            lblInfo = new Label();
            lblInfo.Location = new Point(12, 812);
            lblInfo.Size = new Size(1056, 42);
            lblInfo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblInfo.ForeColor = Color.DimGray;
            lblInfo.Text = "Grading Baş / Son Seç ile kaynak FeatureLine'ın yalnız istenen bölümünde grading yapılabilir; tıklama FeatureLine dışında olsa da dik izdüşüm noktası kullanılır. Tablo aktif Grading Grubu'nun adımlarını gösterir.";
            this.Controls.Add(lblInfo);

            btnCreate = new Button();
            btnCreate.Text = "OLUŞTUR";
            btnCreate.Font = new Font("Microsoft Sans Serif", 8.5f, FontStyle.Bold);
            btnCreate.Location = new Point(640, 858);
            btnCreate.Size = new Size(100, 34);
            btnCreate.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCreate.Click += new EventHandler(btnCreate_Click);
            this.Controls.Add(btnCreate);

            btnUpdate = new Button();
            btnUpdate.Text = "GÜNCELLE";
            btnUpdate.Font = new Font("Microsoft Sans Serif", 8.5f, FontStyle.Bold);
            btnUpdate.Location = new Point(746, 858);
            btnUpdate.Size = new Size(100, 34);
            btnUpdate.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnUpdate.Enabled = false;
            btnUpdate.Click += new EventHandler(btnUpdate_Click);
            this.Controls.Add(btnUpdate);

            btnDelete = new Button();
            btnDelete.Text = "Seçileni Sil";
            btnDelete.Location = new Point(852, 858);
            btnDelete.Size = new Size(105, 34);
            btnDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnDelete.Enabled = false;
            btnDelete.Click += new EventHandler(btnDelete_Click);
            this.Controls.Add(btnDelete);

            btnClose = new Button();
            btnClose.Text = "Kapat";
            btnClose.Location = new Point(963, 858);
            btnClose.Size = new Size(117, 34);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += delegate { Close(); };
            this.Controls.Add(btnClose);

            // Closing the form, by the Close button or otherwise, brings the parent window back.
            FormClosed += new FormClosedEventHandler(KoseliGradingForm_FormClosed);
        }

        /// <summary>
        /// Builds the terrain criterion box: target TIN combo, cut and fill slope pairs, and the
        /// maximum search distance.
        /// </summary>
        private void BuildSurfaceGroup()
        {
            grpSurfaceParams = new GroupBox();
            grpSurfaceParams.Text = "Arazi Kriteri";
            grpSurfaceParams.Location = new Point(12, 112);
            grpSurfaceParams.Size = new Size(1056, 160);
            this.Controls.Add(grpSurfaceParams);

            Label lblSurface = new Label();
            lblSurface.Text = "Hedef TIN Yüzeyi:";
            lblSurface.Location = new Point(14, 26);
            lblSurface.Size = new Size(110, 20);
            grpSurfaceParams.Controls.Add(lblSurface);

            cmbSurface = new ComboBox();
            cmbSurface.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSurface.Location = new Point(130, 23);
            cmbSurface.Size = new Size(690, 23);
            grpSurfaceParams.Controls.Add(cmbSurface);

            btnSelectSurface = new Button();
            btnSelectSurface.Text = "Ekrandan Seç";
            btnSelectSurface.Location = new Point(828, 21);
            btnSelectSurface.Size = new Size(150, 27);
            btnSelectSurface.Click += new EventHandler(btnSelectSurface_Click);
            grpSurfaceParams.Controls.Add(btnSelectSurface);

            Label lblCut = new Label();
            lblCut.Text = "Yarma eğimi:";
            lblCut.Location = new Point(14, 61);
            lblCut.Size = new Size(92, 20);
            grpSurfaceParams.Controls.Add(lblCut);

            // Defaults are written with the current culture, so a culture with a comma decimal
            // separator shows values like 3,5 consistently; TryDouble reads them back with the
            // same culture first.
            txtCutH = CreateSlopeBox(DefaultCutH.ToString(CultureInfo.CurrentCulture), 130, 58);
            grpSurfaceParams.Controls.Add(txtCutH);
            grpSurfaceParams.Controls.Add(CreateColonLabel(178, 61));
            txtCutV = CreateSlopeBox(DefaultCutV.ToString(CultureInfo.CurrentCulture), 195, 58);
            grpSurfaceParams.Controls.Add(txtCutV);

            Label lblFill = new Label();
            lblFill.Text = "Dolgu eğimi:";
            lblFill.Location = new Point(278, 61);
            lblFill.Size = new Size(92, 20);
            grpSurfaceParams.Controls.Add(lblFill);

            txtFillH = CreateSlopeBox(DefaultFillH.ToString(CultureInfo.CurrentCulture), 374, 58);
            grpSurfaceParams.Controls.Add(txtFillH);
            grpSurfaceParams.Controls.Add(CreateColonLabel(422, 61));
            txtFillV = CreateSlopeBox(DefaultFillV.ToString(CultureInfo.CurrentCulture), 439, 58);
            grpSurfaceParams.Controls.Add(txtFillV);

            Label lblSlopeHint = new Label();
            lblSlopeHint.Text = "3:2 = 3 yatay / 2 düşey";
            lblSlopeHint.ForeColor = Color.DimGray;
            lblSlopeHint.Location = new Point(504, 60);
            lblSlopeHint.Size = new Size(190, 20);
            grpSurfaceParams.Controls.Add(lblSlopeHint);

            Label lblMax = new Label();
            lblMax.Text = "Maks. arama mesafesi:";
            lblMax.Location = new Point(14, 99);
            lblMax.Size = new Size(140, 20);
            grpSurfaceParams.Controls.Add(lblMax);

            txtMaxDistance = new TextBox();
            txtMaxDistance.Text = DefaultMaxDistance.ToString(CultureInfo.CurrentCulture);
            txtMaxDistance.Location = new Point(160, 96);
            txtMaxDistance.Size = new Size(78, 20);
            txtMaxDistance.TextAlign = HorizontalAlignment.Right;
            grpSurfaceParams.Controls.Add(txtMaxDistance);

            Label lblMeter = new Label();
            lblMeter.Text = "m";
            lblMeter.Location = new Point(244, 99);
            lblMeter.Size = new Size(20, 20);
            grpSurfaceParams.Controls.Add(lblMeter);

            Label lblSurfaceNote = new Label();
            lblSurfaceNote.Text = "Kapalı FeatureLine'da dış taraf otomatik; açık FeatureLine'da taraf çizimden seçilir. Yarma/dolgu TIN'e göre otomatik değişir.";
            lblSurfaceNote.ForeColor = Color.DimGray;
            lblSurfaceNote.Location = new Point(278, 96);
            lblSurfaceNote.Size = new Size(650, 34);
            grpSurfaceParams.Controls.Add(lblSurfaceNote);
        }

        /// <summary>
        /// Builds the shared box for the distance and elevation criteria; UpdateCriterionUi
        /// relabels the value field and hides the direction combo for elevation.
        /// </summary>
        private void BuildSimpleGroup()
        {
            grpSimpleParams = new GroupBox();
            grpSimpleParams.Text = "Mesafe / Kot Kriteri";
            grpSimpleParams.Location = new Point(12, 112);
            grpSimpleParams.Size = new Size(1056, 160);
            this.Controls.Add(grpSimpleParams);

            Label lblSingle = new Label();
            lblSingle.Text = "Şev eğimi (Y:D):";
            lblSingle.Location = new Point(14, 28);
            lblSingle.Size = new Size(112, 20);
            grpSimpleParams.Controls.Add(lblSingle);

            // The single slope starts from the fill defaults, so a new distance or elevation step
            // starts at 3:2.
            txtSingleH = CreateSlopeBox(DefaultFillH.ToString(CultureInfo.CurrentCulture), 130, 25);
            grpSimpleParams.Controls.Add(txtSingleH);
            grpSimpleParams.Controls.Add(CreateColonLabel(178, 28));
            txtSingleV = CreateSlopeBox(DefaultFillV.ToString(CultureInfo.CurrentCulture), 195, 25);
            grpSimpleParams.Controls.Add(txtSingleV);

            lblSimpleValue = new Label();
            lblSimpleValue.Text = "Yatay mesafe:";
            lblSimpleValue.Location = new Point(14, 63);
            lblSimpleValue.Size = new Size(112, 20);
            grpSimpleParams.Controls.Add(lblSimpleValue);

            txtSimpleValue = new TextBox();
            // This literal uses a dot; under a culture whose decimal separator is a comma,
            // TryDouble's first parse fails and its invariant fallback still reads 10.
            txtSimpleValue.Text = "10.00";
            txtSimpleValue.Location = new Point(130, 60);
            txtSimpleValue.Size = new Size(78, 20);
            txtSimpleValue.TextAlign = HorizontalAlignment.Right;
            grpSimpleParams.Controls.Add(txtSimpleValue);

            lblSimpleUnit = new Label();
            lblSimpleUnit.Text = "m";
            lblSimpleUnit.Location = new Point(214, 63);
            lblSimpleUnit.Size = new Size(25, 20);
            grpSimpleParams.Controls.Add(lblSimpleUnit);

            lblVerticalDirection = new Label();
            lblVerticalDirection.Text = "Düşey yön:";
            lblVerticalDirection.Location = new Point(278, 28);
            lblVerticalDirection.Size = new Size(75, 20);
            grpSimpleParams.Controls.Add(lblVerticalDirection);

            cmbVerticalDirection = new ComboBox();
            cmbVerticalDirection.DropDownStyle = ComboBoxStyle.DropDownList;
            // Item order maps to the stored sign: index 0 is downward (-1) and index 1 is upward
            // (+1), in TryBuildOptions and PopulateFromStep alike.
            cmbVerticalDirection.Items.Add("Aşağı (-)");
            cmbVerticalDirection.Items.Add("Yukarı (+)");
            cmbVerticalDirection.SelectedIndex = 0;
            cmbVerticalDirection.Location = new Point(356, 25);
            cmbVerticalDirection.Size = new Size(116, 21);
            grpSimpleParams.Controls.Add(cmbVerticalDirection);

            btnSelectSide = new Button();
            btnSelectSide.Text = "Grading Tarafını Ekrandan Seç";
            btnSelectSide.Location = new Point(278, 59);
            btnSelectSide.Size = new Size(194, 27);
            btnSelectSide.Click += new EventHandler(btnSelectSide_Click);
            grpSimpleParams.Controls.Add(btnSelectSide);

            lblSideState = new Label();
            lblSideState.Text = "Taraf seçilmedi";
            lblSideState.BorderStyle = BorderStyle.Fixed3D;
            lblSideState.Location = new Point(482, 61);
            lblSideState.Size = new Size(530, 23);
            lblSideState.TextAlign = ContentAlignment.MiddleLeft;
            grpSimpleParams.Controls.Add(lblSideState);

            Label lblNote = new Label();
            lblNote.Text = "Mesafe kriterinde yatay mesafe sabittir ve %0 eğim kullanılabilir (örn. 1:0). Kota kriterinde hedef Z sabittir ve eğim sıfırdan büyük olmalıdır.";
            lblNote.ForeColor = Color.DimGray;
            lblNote.Location = new Point(14, 101);
            lblNote.Size = new Size(920, 32);
            grpSimpleParams.Controls.Add(lblNote);
        }

        /// <summary>
        /// Builds the box for filling between the source and a second feature line; its only input
        /// is the second line picked from the drawing.
        /// </summary>
        private void BuildBetweenGroup()
        {
            grpBetweenParams = new GroupBox();
            grpBetweenParams.Text = "FeatureLine Arası Doldurma";
            grpBetweenParams.Location = new Point(12, 112);
            grpBetweenParams.Size = new Size(1056, 160);
            this.Controls.Add(grpBetweenParams);

            Label lblTarget = new Label();
            lblTarget.Text = "İkinci FeatureLine:";
            lblTarget.Location = new Point(14, 30);
            lblTarget.Size = new Size(112, 20);
            grpBetweenParams.Controls.Add(lblTarget);

            btnSelectTargetFeatureLine = new Button();
            btnSelectTargetFeatureLine.Text = "Ekrandan Seç";
            btnSelectTargetFeatureLine.Location = new Point(130, 25);
            btnSelectTargetFeatureLine.Size = new Size(110, 27);
            btnSelectTargetFeatureLine.Click += new EventHandler(btnSelectTargetFeatureLine_Click);
            grpBetweenParams.Controls.Add(btnSelectTargetFeatureLine);

            lblTargetFeatureLineValue = new Label();
            lblTargetFeatureLineValue.Text = "Seçilmedi";
            lblTargetFeatureLineValue.BorderStyle = BorderStyle.Fixed3D;
            lblTargetFeatureLineValue.Location = new Point(248, 27);
            lblTargetFeatureLineValue.Size = new Size(770, 23);
            lblTargetFeatureLineValue.TextAlign = ContentAlignment.MiddleLeft;
            grpBetweenParams.Controls.Add(lblTargetFeatureLineValue);

            Label lblBetweenNote = new Label();
            lblBetweenNote.Text = "İki 3B FeatureLine aynı yönde eşleştirilir; ters yöndeyse program uçları otomatik eşleştirir. Araya 3B bağlayıcı çizgiler yerleştirilip TIN Grading Surface oluşturulur. Açık hatlarda uçlar da kapatılır.";
            lblBetweenNote.ForeColor = Color.DimGray;
            lblBetweenNote.Location = new Point(14, 72);
            lblBetweenNote.Size = new Size(920, 55);
            grpBetweenParams.Controls.Add(lblBetweenNote);
        }

        /// <summary>
        /// Builds the output options: per-step surface and its name, slope hatching and spacing,
        /// helper corner lines, and the group's total surface.
        /// </summary>
        private void BuildOutputGroup()
        {
            grpOutput = new GroupBox();
            grpOutput.Text = "Çıktı";
            grpOutput.Location = new Point(12, 278);
            grpOutput.Size = new Size(1056, 150);
            grpOutput.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.Controls.Add(grpOutput);

            chkCreateSurface = new CheckBox();
            chkCreateSurface.Text = "Bu adım için Grading Surface oluştur";
            chkCreateSurface.Checked = true;
            chkCreateSurface.Location = new Point(14, 23);
            chkCreateSurface.Size = new Size(235, 22);
            // The name box is enabled only while a surface is to be created; this handler runs
            // after construction, once txtSurfaceName exists.
            chkCreateSurface.CheckedChanged += delegate { txtSurfaceName.Enabled = chkCreateSurface.Checked; };
            grpOutput.Controls.Add(chkCreateSurface);

            Label lblSurfaceName = new Label();
            lblSurfaceName.Text = "Surface adı:";
            lblSurfaceName.Location = new Point(258, 25);
            lblSurfaceName.Size = new Size(72, 20);
            grpOutput.Controls.Add(lblSurfaceName);

            txtSurfaceName = new TextBox();
            txtSurfaceName.Text = "PELNEVIO_GRADING_SURFACE";
            txtSurfaceName.Location = new Point(334, 22);
            txtSurfaceName.Size = new Size(290, 21);
            grpOutput.Controls.Add(txtSurfaceName);

            chkSlopeHatching = new CheckBox();
            chkSlopeHatching.Text = "3B şev taraması (eğimli: uzun-kısa %40, %0: tamamı uzun)";
            chkSlopeHatching.Checked = true;
            chkSlopeHatching.Location = new Point(14, 58);
            chkSlopeHatching.Size = new Size(390, 22);
            grpOutput.Controls.Add(chkSlopeHatching);

            Label lblHatchSpacing = new Label();
            lblHatchSpacing.Text = "Aralık:";
            lblHatchSpacing.Location = new Point(260, 60);
            lblHatchSpacing.Size = new Size(42, 20);
            grpOutput.Controls.Add(lblHatchSpacing);

            txtHatchSpacing = new TextBox();
            txtHatchSpacing.Text = "2.00";
            txtHatchSpacing.Location = new Point(306, 57);
            txtHatchSpacing.Size = new Size(60, 21);
            txtHatchSpacing.TextAlign = HorizontalAlignment.Right;
            grpOutput.Controls.Add(txtHatchSpacing);

            Label lblMeterSpacing = new Label();
            lblMeterSpacing.Text = "m";
            lblMeterSpacing.Location = new Point(372, 60);
            lblMeterSpacing.Size = new Size(20, 20);
            grpOutput.Controls.Add(lblMeterSpacing);

            chkCornerLines = new CheckBox();
            chkCornerLines.Text = "Köşe/grade-break yardımcı FeatureLine'larını üret";
            chkCornerLines.Checked = true;
            chkCornerLines.Location = new Point(416, 56);
            chkCornerLines.Size = new Size(340, 22);
            grpOutput.Controls.Add(chkCornerLines);

            chkTotalSurface = new CheckBox();
            chkTotalSurface.Text = "Toplam Grading Yüzeyi oluştur / güncel tut";
            chkTotalSurface.Checked = false;
            chkTotalSurface.Location = new Point(14, 99);
            chkTotalSurface.Size = new Size(260, 22);
            // The handler uses controls created further down in this method; it only runs on a
            // change of Checked, and construction never changes it from false, so those controls
            // exist by then.
            chkTotalSurface.CheckedChanged += delegate
            {
                txtTotalSurfaceName.Enabled = chkTotalSurface.Checked;
                btnRebuildTotalSurface.Enabled = chkTotalSurface.Checked;
            };
            grpOutput.Controls.Add(chkTotalSurface);

            Label lblTotalSurfaceName = new Label();
            lblTotalSurfaceName.Text = "Toplam yüzey adı:";
            lblTotalSurfaceName.Location = new Point(282, 101);
            lblTotalSurfaceName.Size = new Size(105, 20);
            grpOutput.Controls.Add(lblTotalSurfaceName);

            txtTotalSurfaceName = new TextBox();
            txtTotalSurfaceName.Text = "PELNEVIO_GRADING_TOPLAM";
            txtTotalSurfaceName.Location = new Point(391, 98);
            txtTotalSurfaceName.Size = new Size(260, 21);
            txtTotalSurfaceName.Enabled = false;
            grpOutput.Controls.Add(txtTotalSurfaceName);

            btnRebuildTotalSurface = new Button();
            btnRebuildTotalSurface.Text = "Toplamı Yenile";
            btnRebuildTotalSurface.Location = new Point(662, 95);
            btnRebuildTotalSurface.Size = new Size(126, 28);
            btnRebuildTotalSurface.Enabled = false;
            btnRebuildTotalSurface.Click += new EventHandler(btnRebuildTotalSurface_Click);
            grpOutput.Controls.Add(btnRebuildTotalSurface);
        }

        /// <summary>
        /// Builds the read-only, single-row-select steps grid. Rows are filled by LoadSteps and
        /// each row's Tag holds its KoseliGradingAssociation for dgvSteps_SelectionChanged and
        /// SelectStep.
        /// </summary>
        private void BuildStepsGrid()
        {
            Label lblSteps = new Label();
            lblSteps.Text = "Aktif Grading Grubu Adımları:";
            lblSteps.Location = new Point(12, 436);
            lblSteps.Size = new Size(300, 20);
            this.Controls.Add(lblSteps);

            dgvSteps = new DataGridView();
            dgvSteps.Location = new Point(12, 457);
            dgvSteps.Size = new Size(1056, 345);
            dgvSteps.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgvSteps.AllowUserToAddRows = false;
            dgvSteps.AllowUserToDeleteRows = false;
            dgvSteps.AllowUserToResizeRows = false;
            dgvSteps.MultiSelect = false;
            dgvSteps.ReadOnly = true;
            dgvSteps.RowHeadersVisible = false;
            dgvSteps.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Columns are defined by hand and rows are added as plain values, so the order of the
            // columns here must match the value order in LoadSteps' Rows.Add call.
            dgvSteps.AutoGenerateColumns = false;

            dgvSteps.Columns.Add(MakeColumn("No", "No", 38));
            dgvSteps.Columns.Add(MakeColumn("Kaynak", "Kaynak FeatureLine", 145));
            dgvSteps.Columns.Add(MakeColumn("Kriter", "Kriter", 95));
            dgvSteps.Columns.Add(MakeColumn("Hedef", "Hedef", 140));
            dgvSteps.Columns.Add(MakeColumn("Eğim", "Eğim", 110));
            dgvSteps.Columns.Add(MakeColumn("Değer", "Değer", 105));
            dgvSteps.Columns.Add(MakeColumn("Taraf", "Taraf", 62));
            dgvSteps.Columns.Add(MakeColumn("Surface", "Surface", 170));
            dgvSteps.Columns.Add(MakeColumn("Durum", "Durum", 70));

            dgvSteps.SelectionChanged += new EventHandler(dgvSteps_SelectionChanged);
            this.Controls.Add(dgvSteps);
        }

        /// <summary>
        /// Creates a text column with sorting disabled, so the row order in the grid always follows
        /// the order returned by LoadAllStepAssociations.
        /// </summary>
        private DataGridViewTextBoxColumn MakeColumn(string name, string header, int width)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
            col.Name = name;
            col.HeaderText = header;
            col.Width = width;
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
            return col;
        }

        /// <summary>
        /// Small right-aligned box used for each side of a horizontal:vertical slope pair.
        /// </summary>
        private TextBox CreateSlopeBox(string text, int x, int y)
        {
            TextBox box = new TextBox();
            box.Text = text;
            box.Location = new Point(x, y);
            box.Size = new Size(44, 20);
            box.TextAlign = HorizontalAlignment.Right;
            return box;
        }

        private Label CreateColonLabel(int x, int y)
        {
            Label label = new Label();
            label.Text = ":";
            label.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold);
            label.Location = new Point(x, y);
            label.Size = new Size(13, 20);
            label.TextAlign = ContentAlignment.MiddleCenter;
            return label;
        }

        /// <summary>
        /// Reads the source line's name and handle into the source label and _sourceName; any
        /// exception message is shown in the label instead of being raised.
        /// </summary>
        private void LoadSourceInfo()
        {
            try
            {
                using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    // The cast yields null if the id refers to something other than a feature
                    // line, which leads to the "could not read" text and the placeholder name.
                    FeatureLine fl = tr.GetObject(_sourceFeatureLineId, OpenMode.ForRead, true) as FeatureLine;
                    if (fl != null)
                    {
                        _sourceName = string.IsNullOrWhiteSpace(fl.Name) ? "Adsız_FeatureLine" : fl.Name;
                        lblSourceValue.Text = _sourceName + "  [" + fl.Handle.ToString() + "]";
                        // The default name is only written for a new step, so a loaded step keeps
                        // the surface name that PopulateFromStep set.
                        if (_selectedStep == null)
                            txtSurfaceName.Text = BuildDefaultSurfaceName(_sourceName, GetSelectedCriterion());
                    }
                    else
                    {
                        _sourceName = "FeatureLine";
                        lblSourceValue.Text = "Kaynak FeatureLine okunamadı";
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                lblSourceValue.Text = ex.Message;
            }
        }

        /// <summary>
        /// Switches the source line after confirming the id opens as a feature line. It always
        /// clears the side point and second line; with resetForNewStep it also drops the range and
        /// the selected step so the next action creates a new step.
        /// </summary>
        private void SetCurrentSourceFeatureLine(ObjectId id, bool resetForNewStep)
        {
            // Null or invalid ids and ids that are not feature lines return without touching any
            // state.
            if (id.IsNull || !id.IsValid)
                return;

            try
            {
                using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    // Opening inside a transaction is only a type check; returning from inside the
                    // using still disposes the transaction without committing.
                    FeatureLine selectedFl = tr.GetObject(id, OpenMode.ForRead, true) as FeatureLine;
                    if (selectedFl == null)
                        return;
                    tr.Commit();
                }

                // The side point and second line belong to the old source, so they are cleared;
                // PopulateFromStep restores them afterwards when a grid row is selected.
                _sourceFeatureLineId = id;
                _sidePoint = null;
                _targetFeatureLineId = ObjectId.Null;
                lblSideState.Text = "Taraf seçilmedi";
                lblTargetFeatureLineValue.Text = "Seçilmedi";

                // When false, as called from grid selection, the range and selected step stay,
                // because PopulateFromStep is about to fill them from the step.
                if (resetForNewStep)
                {
                    ResetSourceRange();
                    _selectedStep = null;
                    _selectedStepOriginalSourceId = ObjectId.Null;
                    btnUpdate.Enabled = false;
                    btnDelete.Enabled = false;
                    if (dgvSteps != null)
                        dgvSteps.ClearSelection();
                }

                LoadSourceInfo();

                // Repeats LoadSourceInfo's default-name step so the name reflects the current
                // criterion as well as the new source.
                if (_selectedStep == null)
                    txtSurfaceName.Text = BuildDefaultSurfaceName(_sourceName, GetSelectedCriterion());
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Kaynak FeatureLine değiştirilemedi:\n" + ex.Message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Picks a new source line and settles its group: the line's own group is activated if it
        /// has one, otherwise it joins the active group, and only with no active group is a new
        /// group created.
        /// </summary>
        private void btnSelectSourceFeatureLine_Click(object sender, EventArgs e)
        {
            Hide();
            try
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nYeni kaynak FeatureLine seçin: ");
                peo.SetRejectMessage("\nLütfen bir FeatureLine seçin.");
                peo.AddAllowedClass(typeof(FeatureLine), true);

                PromptEntityResult per = _doc.Editor.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                    return;

                KoseliGradingGroupRecord existingGroup = KoseliGradingEngine.FindGroupContainingObject(_doc.Database, per.ObjectId);
                if (existingGroup != null)
                    SelectGroupById(existingGroup.GroupId);
                else if (!string.IsNullOrWhiteSpace(_activeGroupId))
                {
                    KoseliGradingEngine.AddMembersToGroup(_doc.Database, _activeGroupId, new ObjectId[] { per.ObjectId });
                    ReloadGroupCombo(_activeGroupId);
                }
                else
                {
                    KoseliGradingGroupRecord newGroup = KoseliGradingEngine.CreateGradingGroup(_doc.Database, per.ObjectId);
                    ReloadGroupCombo(newGroup == null ? string.Empty : newGroup.GroupId);
                }

                SetCurrentSourceFeatureLine(per.ObjectId, true);
                LoadSteps();
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Returns to grading the whole line and refreshes the label and the clear button.
        /// </summary>
        private void ResetSourceRange()
        {
            _useSourceRange = false;
            _sourceRangeStart2D = 0.0d;
            _sourceRangeEnd2D = 0.0d;
            _sourceRangeTotal2D = 0.0d;
            _sourceRangeStartPoint = null;
            _sourceRangeEndPoint = null;
            UpdateSourceRangeLabel();
        }

        /// <summary>
        /// Shows either the whole-line text or the stored start and end stations with the selected
        /// length, and enables the clear button only while a range is active.
        /// </summary>
        private void UpdateSourceRangeLabel()
        {
            if (lblSourceRangeValue == null || btnClearSourceRange == null)
                return;

            if (!_useSourceRange)
            {
                lblSourceRangeValue.Text = "Grading aralığı: FeatureLine tamamı";
                btnClearSourceRange.Enabled = false;
                return;
            }

            // Closedness is read again from the database because the length of a closed range
            // depends on wrapping past the end.
            bool closed = KoseliGradingEngine.IsFeatureLineClosedSafe(_doc.Database, _sourceFeatureLineId);
            double length = GetSelectedRangeLength(_sourceRangeStart2D, _sourceRangeEnd2D, _sourceRangeTotal2D, closed);
            lblSourceRangeValue.Text = string.Format(CultureInfo.CurrentCulture,
                "Aralık: {0:0.###} → {1:0.###} m   (L={2:0.###} m)",
                _sourceRangeStart2D, _sourceRangeEnd2D, length);
            btnClearSourceRange.Enabled = true;
        }

        /// <summary>
        /// Length of a station range along a path of length total. On closed paths the range runs
        /// forward from start to end and may pass the path's start; on open paths it is the plain
        /// difference.
        /// </summary>
        private static double GetSelectedRangeLength(double start, double end, double total, bool closed)
        {
            // A zero-length path has no range, whatever the stations are.
            if (total <= 1e-9)
                return 0.0d;

            // Example with total 100, start 80, end 20: the remainders stay 80 and 20, end - start
            // is -60, and adding 100 gives 40. With start equal to end the difference is 0, so the
            // result is the full loop of 100.
            if (closed)
            {
                start %= total;
                end %= total;
                if (start < 0.0d) start += total;
                if (end < 0.0d) end += total;
                double result = end - start;
                if (result <= 1e-9) result += total;
                return result;
            }

            // Open path example: start 80, end 20 gives 60; the order of the clicks does not
            // affect the length.
            return Math.Abs(end - start);
        }

        private void btnClearSourceRange_Click(object sender, EventArgs e)
        {
            ResetSourceRange();
        }

        /// <summary>
        /// Lets the user click a start and an end near the source line; each click is projected
        /// onto the line in plan and stored as a station, and the result is kept only if the two
        /// positions differ.
        /// </summary>
        private void btnSelectSourceRange_Click(object sender, EventArgs e)
        {
            List<Point3d> path;
            bool closed;
            try
            {
                // The path is read once, before the form is hidden, so a read failure is reported
                // while the form is visible and both clicks and the live guide line project onto
                // the same vertex list.
                if (!KoseliGradingEngine.GetFeatureLineLinearPathSnapshot(_doc.Database, _sourceFeatureLineId, out path, out closed))
                {
                    MessageBox.Show("Kaynak FeatureLine geometrisi okunamadı.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("FeatureLine grading aralığı için okunamadı:\n" + ex.Message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cancelling either prompt returns through finally, leaving the previous range
            // untouched.
            Hide();
            try
            {
                Point3d startProjected;
                double startSt;
                double startTotal;
                if (!PromptProjectedFeatureLinePoint(path, closed, "\nGrading BAŞLANGIÇ konumunu gösterin ve tıklayın: ", out startProjected, out startSt, out startTotal))
                    return;

                Point3d endProjected;
                double endSt;
                double endTotal;
                if (!PromptProjectedFeatureLinePoint(path, closed, "\nGrading BİTİŞ konumunu gösterin ve tıklayın: ", out endProjected, out endSt, out endTotal))
                    return;

                // The total from the start click is used for both; it equals the end click's total
                // because both projections run over the same vertices.
                double length = GetSelectedRangeLength(startSt, endSt, startTotal, closed);
                // On an open line, clicks less than 0.0001 apart are rejected. On a closed line
                // coincident clicks give the full loop length, so they are accepted as a
                // whole-loop range unless the path itself is nearly zero long.
                if (length < 0.0001 || (!closed && Math.Abs(endSt - startSt) < 0.0001))
                {
                    MessageBox.Show("Grading başlangıç ve bitiş noktaları birbirinden farklı olmalıdır.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                _useSourceRange = true;
                _sourceRangeStart2D = startSt;
                _sourceRangeEnd2D = endSt;
                // Only the start click's total is stored; UpdateSourceRangeLabel and the options
                // reuse it for wrapping.
                _sourceRangeTotal2D = startTotal;
                _sourceRangeStartPoint = startProjected;
                _sourceRangeEndPoint = endProjected;
                UpdateSourceRangeLabel();

                _doc.Editor.WriteMessage(string.Format(CultureInfo.CurrentCulture,
                    "\nPELNEVIO Grading aralığı: başlangıç {0:0.###} m, bitiş {1:0.###} m, uzunluk {2:0.###} m.",
                    startSt, endSt, length));
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Asks for one point while a point monitor draws a red transient line from the cursor to
        /// its plan projection on the path, then returns the projection, its station and the path
        /// length. It returns false on cancel or when the path cannot be projected.
        /// </summary>
        private bool PromptProjectedFeatureLinePoint(List<Point3d> vertices, bool closed, string message, out Point3d projectedPoint, out double station2D, out double totalLength2D)
        {
            projectedPoint = Point3d.Origin;
            station2D = 0.0d;
            totalLength2D = 0.0d;

            Editor ed = _doc.Editor;
            Line guideLine = null;
            IntegerCollection viewports = new IntegerCollection();
            Point3d lastCursorPoint = Point3d.Origin;
            bool hasCursorPoint = false;

            // Runs on every cursor move. Exceptions inside are discarded so a drawing problem
            // never breaks the prompt, and the last raw cursor position is recorded for use after
            // the click.
            PointMonitorEventHandler monitor = delegate(object sender, PointMonitorEventArgs args)
            {
                try
                {
                    Point3d rawPoint = args.Context.RawPoint;
                    lastCursorPoint = rawPoint;
                    hasCursorPoint = true;

                    Point3d projected;
                    double st;
                    double total;
                    if (!TryProjectToLinearPath(vertices, closed, rawPoint, out projected, out st, out total))
                        return;

                    // The previous guide line is erased and disposed before a new one is added, so
                    // at most one transient exists at a time.
                    if (guideLine != null)
                    {
                        try { Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager.EraseTransient(guideLine, viewports); }
                        catch { }
                        guideLine.Dispose();
                        guideLine = null;
                    }

                    // Çizgi, görünür fare imleçten kot farkı olmayan bir noktadan izdüşüm
                    // noktasına kadardır; böylece kotlu FeatureLine üzerindeki dik temas noktası
                    // gerçek konuma taşınmaz, yalnız hat kendi izdüşüm noktasında sonlanır.
                    Point3d cursorPlanePoint = new Point3d(rawPoint.X, rawPoint.Y, projected.Z);
                    // No guide line is drawn when the cursor is practically on the projection,
                    // since a line of near-zero length would be degenerate.
                    if (cursorPlanePoint.DistanceTo(projected) > 1e-7)
                    {
                        guideLine = new Line(cursorPlanePoint, projected);
                        guideLine.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(255, 0, 0);
                        Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager.AddTransient(
                            guideLine,
                            Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm,
                            128,
                            viewports);
                    }
                }
                catch
                {
                }
            };

            // The monitor is attached only for the duration of the GetPoint call; the finally
            // block detaches it and removes any guide line still shown.
            ed.PointMonitor += monitor;
            try
            {
                PromptPointOptions ppo = new PromptPointOptions(message);
                ppo.AllowNone = false;
                PromptPointResult ppr = ed.GetPoint(ppo);
                if (ppr.Status != PromptStatus.OK)
                    return false;

                // The monitor's last raw cursor point is preferred over the returned value; the
                // returned value is only used when the monitor never fired.
                Point3d selectedRaw = hasCursorPoint ? lastCursorPoint : ppr.Value;
                return TryProjectToLinearPath(vertices, closed, selectedRaw, out projectedPoint, out station2D, out totalLength2D);
            }
            finally
            {
                ed.PointMonitor -= monitor;
                if (guideLine != null)
                {
                    try { Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager.EraseTransient(guideLine, viewports); }
                    catch { }
                    guideLine.Dispose();
                }
            }
        }

        /// <summary>
        /// Finds the point of the path nearest to the cursor in plan. Example with open vertices
        /// (0,0,0), (10,0,2), (10,10,2) and cursor (4,3): the first segment gives t = 0.4, point
        /// (4,0,0.8) at squared distance 9, the second gives (10,3,2) at 36, so the result is
        /// (4,0,0.8) at station 4 with total 20.
        /// </summary>
        private static bool TryProjectToLinearPath(List<Point3d> vertices, bool closed, Point3d cursor, out Point3d projectedPoint, out double station2D, out double totalLength2D)
        {
            projectedPoint = Point3d.Origin;
            station2D = 0.0d;
            totalLength2D = 0.0d;

            if (vertices == null || vertices.Count < 2)
                return false;

            double best2D = double.MaxValue;
            double bestSt = 0.0d;
            Point3d best = vertices[0];
            double accumulated = 0.0d;
            // A closed path gets one extra segment from the last vertex back to the first through
            // the modulo index below.
            int segmentCount = closed ? vertices.Count : vertices.Count - 1;

            for (int i = 0; i < segmentCount; i++)
            {
                Point3d a = vertices[i];
                Point3d b = vertices[(i + 1) % vertices.Count];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double segLen2 = dx * dx + dy * dy;
                // Segments shorter than about 1e-7 in plan are skipped; they add nothing to the
                // accumulated length and cannot become the best match.
                if (segLen2 < 1e-14)
                    continue;

                double segLen = Math.Sqrt(segLen2);
                // Parameter of the perpendicular foot on the infinite line; clamping to 0..1 keeps
                // the point on the segment, so a cursor beyond a segment's end projects onto that
                // end.
                double t = ((cursor.X - a.X) * dx + (cursor.Y - a.Y) * dy) / segLen2;
                if (t < 0.0d) t = 0.0d;
                if (t > 1.0d) t = 1.0d;

                double px = a.X + dx * t;
                double py = a.Y + dy * t;
                // Only X and Y decide the match; Z is interpolated along the segment so the
                // returned point lies on the 3D line.
                double pz = a.Z + (b.Z - a.Z) * t;
                double ddx = cursor.X - px;
                double ddy = cursor.Y - py;
                double candidate2D = ddx * ddx + ddy * ddy;
                if (candidate2D < best2D)
                {
                    best2D = candidate2D;
                    // The strict comparison keeps the earlier segment on ties, so a cursor exactly
                    // at a shared vertex gets the station of the segment that ends there.
                    bestSt = accumulated + segLen * t;
                    best = new Point3d(px, py, pz);
                }

                accumulated += segLen;
            }

            projectedPoint = best;
            station2D = bestSt;
            totalLength2D = accumulated;
            // False when every segment was skipped, leaving no usable length; the out values then
            // stay at the start vertex, station 0.
            return accumulated > 1e-9;
        }

        /// <summary>
        /// Resets the total-surface controls to unchecked with the group's default name, then turns
        /// them on with the stored name if the engine reports an existing total surface for the
        /// active group. An exception leaves whatever state was set before it.
        /// </summary>
        private void LoadTotalSurfaceState()
        {
            try
            {
                chkTotalSurface.Checked = false;
                txtTotalSurfaceName.Text = BuildDefaultTotalSurfaceName();
                txtTotalSurfaceName.Enabled = false;
                btnRebuildTotalSurface.Enabled = false;

                string surfaceName = KoseliGradingEngine.GetExistingGroupTotalSurfaceName(_doc.Database, _activeGroupId);
                if (!string.IsNullOrWhiteSpace(surfaceName))
                {
                    chkTotalSurface.Checked = true;
                    txtTotalSurfaceName.Text = surfaceName;
                    txtTotalSurfaceName.Enabled = true;
                    btnRebuildTotalSurface.Enabled = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Default per-step surface name: the fixed prefix, the trimmed source name or a fixed word
        /// when blank, and a criterion word, joined by underscores. Characters in the illegal list
        /// become '_', so source "A:B" with the distance criterion ends in "A_B_MESAFE".
        /// </summary>
        private string BuildDefaultSurfaceName(string featureLineName, GradingCriterion criterion)
        {
            string criterionText;
            switch (criterion)
            {
                case GradingCriterion.Surface: criterionText = "ARAZI"; break;
                case GradingCriterion.Distance: criterionText = "MESAFE"; break;
                case GradingCriterion.Elevation: criterionText = "KOT"; break;
                default: criterionText = "ARASI"; break;
            }

            string result = "PELNEVIO_GRADING_" + (string.IsNullOrWhiteSpace(featureLineName) ? "SURFACE" : featureLineName.Trim()) + "_" + criterionText;
            char[] illegal = new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
            for (int i = 0; i < illegal.Length; i++)
                result = result.Replace(illegal[i], '_');
            return result;
        }

        /// <summary>
        /// Lists only TIN surfaces from the document's surface ids and selects the first; other
        /// surface types are skipped by the cast.
        /// </summary>
        private void LoadSurfaces()
        {
            cmbSurface.Items.Clear();
            try
            {
                using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in _civilDoc.GetSurfaceIds())
                    {
                        TinSurface surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                        if (surface != null)
                            cmbSurface.Items.Add(new KoseliGradingSurfaceItem(id, surface.Name));
                    }
                    tr.Commit();
                }
                if (cmbSurface.Items.Count > 0)
                    cmbSurface.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Yüzey listesi okunamadı:\n" + ex.Message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Refills the grid with the active group's steps and ends with no step selected, so Update
        /// and Delete stay disabled until the user picks a row.
        /// </summary>
        private void LoadSteps()
        {
            _loadingSteps = true;
            try
            {
                // While rows are added the grid may select a row on its own; _loadingSteps makes
                // the selection handler ignore that.
                dgvSteps.Rows.Clear();
                List<KoseliGradingAssociation> steps = KoseliGradingEngine.LoadAllStepAssociations(_doc.Database);
                int displayIndex = 1;
                foreach (KoseliGradingAssociation item in steps)
                {
                    string itemGroupId = KoseliGradingEngine.GetEffectiveGroupId(_doc.Database, item);
                    // Steps whose effective group differs from the active group are skipped; with
                    // no active group nothing is skipped and every step in the drawing is shown.
                    if (!string.IsNullOrWhiteSpace(_activeGroupId) && !string.Equals(itemGroupId, _activeGroupId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string source = KoseliGradingEngine.GetObjectDisplayName(_doc.Database, item.Options.SourceFeatureLineId);
                    // The target column shows the second line for fill-between, the TIN surface
                    // for terrain grading, and otherwise the generated daylight line.
                    ObjectId targetId = item.Options.Criterion == GradingCriterion.BetweenFeatureLines ? item.Options.TargetFeatureLineId :
                                        item.Options.Criterion == GradingCriterion.Surface ? item.Options.TargetSurfaceId :
                                        item.Result.DaylightFeatureLineId;
                    string target = KoseliGradingEngine.GetObjectDisplayName(_doc.Database, targetId);
                    string slope = BuildSlopeText(item.Options);
                    string value = BuildValueText(item.Options);
                    string side = item.Options.OpenSidePoint.HasValue ? "Seçili" : "-";
                    string generated = string.IsNullOrWhiteSpace(item.Result.GradingSurfaceName) ? "-" : item.Result.GradingSurfaceName;
                    // "Aktif" when ResultObjectsExist reports the step's generated objects are
                    // present, otherwise "Eksik".
                    string state = KoseliGradingEngine.ResultObjectsExist(_doc.Database, item.Result) ? "Aktif" : "Eksik";
                    int row = dgvSteps.Rows.Add(displayIndex.ToString(), source, CriterionText(item.Options.Criterion), target, slope, value, side, generated, state);
                    // The association is stored in the row's Tag; selection and SelectStep read it
                    // back from there rather than from cell values.
                    dgvSteps.Rows[row].Tag = item;
                    displayIndex++;
                }
            }
            finally
            {
                _loadingSteps = false;
            }

            // Runs after the flag is cleared: any selection left from adding rows is removed, and
            // the ClearSelection call lets the handler see zero selected rows.
            _selectedStep = null;
            _selectedStepOriginalSourceId = ObjectId.Null;
            btnUpdate.Enabled = false;
            btnDelete.Enabled = false;
            if (dgvSteps.Rows.Count > 0)
                dgvSteps.ClearSelection();
        }

        /// <summary>
        /// Terrain steps show both pairs, e.g. cut 3:2 and fill 3:2 as "Y 3:2 / D 3:2";
        /// fill-between has no slope; the other criteria show their single pair.
        /// </summary>
        private string BuildSlopeText(KoseliGradingOptions o)
        {
            if (o.Criterion == GradingCriterion.Surface)
                return "Y " + FormatNumber(o.CutHorizontal) + ":" + FormatNumber(o.CutVertical) + " / D " + FormatNumber(o.FillHorizontal) + ":" + FormatNumber(o.FillVertical);
            if (o.Criterion == GradingCriterion.BetweenFeatureLines)
                return "-";
            return FormatNumber(o.SingleHorizontal) + ":" + FormatNumber(o.SingleVertical);
        }

        /// <summary>
        /// Value column text per criterion. A downward distance of 10 gives "10 m ↓"; an active
        /// range appends its stations, e.g. " | Aralık 5→25 m".
        /// </summary>
        private string BuildValueText(KoseliGradingOptions o)
        {
            string result;
            if (o.Criterion == GradingCriterion.Surface) result = "Arazi";
            else if (o.Criterion == GradingCriterion.Distance) result = FormatNumber(o.HorizontalDistance) + " m " + (o.VerticalDirectionSign < 0 ? "↓" : "↑");
            else if (o.Criterion == GradingCriterion.Elevation) result = "Z=" + FormatNumber(o.TargetElevation);
            else result = "Doldurma";

            if (o.UseSourceRange)
                result += " | Aralık " + FormatNumber(o.SourceRangeStart2D) + "→" + FormatNumber(o.SourceRangeEnd2D) + " m";

            return result;
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped and the current culture's separator, so
        /// 2.0 shows as "2" and 1.23456 as "1.235".
        /// </summary>
        private string FormatNumber(double d)
        {
            return d.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Unknown values fall to the terrain text, matching GetSelectedCriterion's default.
        /// </summary>
        private string CriterionText(GradingCriterion c)
        {
            switch (c)
            {
                case GradingCriterion.Distance: return "Mesafeye";
                case GradingCriterion.Elevation: return "Kota";
                case GradingCriterion.BetweenFeatureLines: return "FL Arası";
                default: return "Araziye";
            }
        }

        /// <summary>
        /// The index order must match the order items were added to cmbCriterion in BuildUi;
        /// PopulateFromStep maps back with the same order, and any index outside 1..3 means
        /// terrain.
        /// </summary>
        private GradingCriterion GetSelectedCriterion()
        {
            switch (cmbCriterion.SelectedIndex)
            {
                case 1: return GradingCriterion.Distance;
                case 2: return GradingCriterion.Elevation;
                case 3: return GradingCriterion.BetweenFeatureLines;
                default: return GradingCriterion.Surface;
            }
        }

        /// <summary>
        /// Shows the parameter box for the selected criterion and adjusts the shared
        /// distance/elevation box. Fill-between forces the surface and corner-line outputs on and
        /// locks them; other criteria unlock them but keep their current checked state.
        /// </summary>
        private void UpdateCriterionUi()
        {
            GradingCriterion c = GetSelectedCriterion();
            bool surface = c == GradingCriterion.Surface;
            bool simple = c == GradingCriterion.Distance || c == GradingCriterion.Elevation;
            bool between = c == GradingCriterion.BetweenFeatureLines;

            grpSurfaceParams.Visible = surface;
            grpSimpleParams.Visible = simple;
            grpBetweenParams.Visible = between;

            // The elevation criterion hides the vertical direction combo because it uses a target
            // Z instead of a signed distance.
            if (c == GradingCriterion.Distance)
            {
                grpSimpleParams.Text = "Mesafeye Grading";
                lblSimpleValue.Text = "Yatay mesafe:";
                lblSimpleUnit.Text = "m";
                lblVerticalDirection.Visible = true;
                cmbVerticalDirection.Visible = true;
            }
            else if (c == GradingCriterion.Elevation)
            {
                grpSimpleParams.Text = "Kota Grading";
                lblSimpleValue.Text = "Hedef kot (Z):";
                lblSimpleUnit.Text = "m";
                lblVerticalDirection.Visible = false;
                cmbVerticalDirection.Visible = false;
            }

            if (between)
            {
                chkCreateSurface.Checked = true;
                chkCreateSurface.Enabled = false;
                chkCornerLines.Checked = true;
                chkCornerLines.Enabled = false;
            }
            else
            {
                chkCreateSurface.Enabled = true;
                chkCornerLines.Enabled = true;
            }

            // Only a new step gets a criterion-based default name; PopulateFromStep calls this
            // method last, after setting the step's own name, and this check keeps that name.
            if (_selectedStep == null)
                txtSurfaceName.Text = BuildDefaultSurfaceName(_sourceName, c);
        }

        /// <summary>
        /// Selects the combo entry whose id equals the picked TIN surface; if that surface is not
        /// listed, the current selection stays.
        /// </summary>
        private void btnSelectSurface_Click(object sender, EventArgs e)
        {
            Hide();
            try
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nPELNEVIO Grading için hedef TIN yüzeyini seçin: ");
                peo.SetRejectMessage("\nLütfen bir TIN Surface seçin.");
                peo.AddAllowedClass(typeof(TinSurface), true);
                PromptEntityResult per = _doc.Editor.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                    return;
                for (int i = 0; i < cmbSurface.Items.Count; i++)
                {
                    KoseliGradingSurfaceItem item = cmbSurface.Items[i] as KoseliGradingSurfaceItem;
                    if (item != null && item.Id == per.ObjectId)
                    {
                        cmbSurface.SelectedIndex = i;
                        break;
                    }
                }
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Stores a picked point as the grading side and shows its X and Y with two decimals in
        /// invariant format.
        /// </summary>
        private void btnSelectSide_Click(object sender, EventArgs e)
        {
            Hide();
            try
            {
                PromptPointOptions ppo = new PromptPointOptions("\nGrading yapılacak tarafı FeatureLine'ın sağında/solunda bir nokta ile gösterin: ");
                PromptPointResult ppr = _doc.Editor.GetPoint(ppo);
                if (ppr.Status != PromptStatus.OK)
                    return;
                _sidePoint = ppr.Value;
                lblSideState.Text = string.Format(CultureInfo.InvariantCulture, "X={0:0.##}, Y={1:0.##}", ppr.Value.X, ppr.Value.Y);
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Stores a picked feature line as the second line for fill-between, refusing the current
        /// source itself.
        /// </summary>
        private void btnSelectTargetFeatureLine_Click(object sender, EventArgs e)
        {
            Hide();
            try
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nArası doldurulacak ikinci FeatureLine'ı seçin: ");
                peo.SetRejectMessage("\nLütfen bir FeatureLine seçin.");
                peo.AddAllowedClass(typeof(FeatureLine), true);
                PromptEntityResult per = _doc.Editor.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                    return;
                if (per.ObjectId == _sourceFeatureLineId)
                {
                    MessageBox.Show("Kaynak ve hedef FeatureLine aynı olamaz.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _targetFeatureLineId = per.ObjectId;
                lblTargetFeatureLineValue.Text = KoseliGradingEngine.GetObjectDisplayName(_doc.Database, _targetFeatureLineId);
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Rebuilds the active group's total surface under the typed name, or the default name when
        /// the box is blank. A null id from the engine is reported as no usable step rather than as
        /// an error.
        /// </summary>
        private void btnRebuildTotalSurface_Click(object sender, EventArgs e)
        {
            if (!chkTotalSurface.Checked)
                return;

            string name = string.IsNullOrWhiteSpace(txtTotalSurfaceName.Text) ? BuildDefaultTotalSurfaceName() : txtTotalSurfaceName.Text.Trim();
            Hide();
            try
            {
                try
                {
                    ObjectId surfaceId = KoseliGradingEngine.RebuildGroupTotalGradingSurface(_doc, _activeGroupId, name);
                    string surfaceName = surfaceId.IsNull ? string.Empty : KoseliGradingEngine.GetObjectDisplayName(_doc.Database, surfaceId);
                    string message = surfaceId.IsNull
                        ? "Toplam yüzey için kullanılabilir grading adımı bulunamadı."
                        : "Toplam Grading Yüzeyi güncellendi: " + surfaceName;
                    MessageBox.Show(message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Toplam Grading Yüzeyi oluşturulamadı:\n" + ex.Message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Creates a new step: validates inputs into options, ensures there is an active group,
        /// gives the step a new id, order and generated line name, runs the engine, records the
        /// result in the group and refreshes the form.
        /// </summary>
        private void btnCreate_Click(object sender, EventArgs e)
        {
            KoseliGradingOptions options;
            // TryBuildOptions may itself hide the form to prompt for a side point, and reports its
            // own validation messages.
            if (!TryBuildOptions(true, out options))
                return;

            if (string.IsNullOrWhiteSpace(_activeGroupId))
            {
                KoseliGradingGroupRecord group = KoseliGradingEngine.CreateGradingGroup(_doc.Database, _sourceFeatureLineId);
                _activeGroupId = group == null ? string.Empty : group.GroupId;
                ReloadGroupCombo(_activeGroupId);
            }

            // Format "N" gives 32 hex digits without hyphens; SelectStep and the engine compare
            // step ids ignoring case.
            options.StepId = Guid.NewGuid().ToString("N");
            options.StepOrder = KoseliGradingEngine.GetNextGlobalStepOrder(_doc.Database);
            options.GeneratedFeatureLineName = KoseliGradingEngine.GetNextGradingFeatureLineName(_doc.Database);
            options.CreateTotalGradingSurface = chkTotalSurface.Checked;
            options.GroupId = _activeGroupId;
            options.GroupName = ActiveGroupName;
            // The source joins the group before the run and outside the try below, so its
            // membership stands even when the run fails.
            KoseliGradingEngine.AddMembersToGroup(_doc.Database, _activeGroupId, new ObjectId[]{ _sourceFeatureLineId });

            Hide();
            try
            {
                try
                {
                    // Run produces the result; AddGradingResultToGroup then records it under the
                    // active group, and the total surface is rebuilt only after that, so it
                    // includes the new step.
                    KoseliGradingResult result = KoseliGradingEngine.Run(_doc, options);
                    KoseliGradingEngine.AddGradingResultToGroup(_doc.Database, _activeGroupId, options, result);
                    WriteResult(result);

                    if (chkTotalSurface.Checked)
                    {
                        string surfaceName = string.IsNullOrWhiteSpace(txtTotalSurfaceName.Text) ? BuildDefaultTotalSurfaceName() : txtTotalSurfaceName.Text.Trim();
                        KoseliGradingEngine.RebuildGroupTotalGradingSurface(_doc, _activeGroupId, surfaceName);
                    }

                    ReloadGroupCombo(_activeGroupId);
                    LoadSteps();
                    // A valid daylight line from the result becomes the new source with a reset,
                    // so the next step chains outward from the line just created.
                    if (!result.DaylightFeatureLineId.IsNull && result.DaylightFeatureLineId.IsValid)
                        SetCurrentSourceFeatureLine(result.DaylightFeatureLineId, true);
                    MessageBox.Show(result.Message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Grading oluşturulamadı:\n" + ex.Message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Regenerates the selected step with the current inputs while keeping its identity: step
        /// id, order when positive, generated line name and group, each falling back when the
        /// stored value is missing.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            if (_selectedStep == null)
            {
                MessageBox.Show("Tablodan güncellenecek grading adımını seçin.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            KoseliGradingOptions options;
            if (!TryBuildOptions(true, out options))
                return;
            options.StepId = _selectedStep.Options.StepId;
            options.StepOrder = _selectedStep.Options.StepOrder > 0 ? _selectedStep.Options.StepOrder : KoseliGradingEngine.GetNextGlobalStepOrder(_doc.Database);
            // The generated line name falls back first to the current name of the step's daylight
            // line, then to a fresh name from the engine.
            options.GeneratedFeatureLineName = !string.IsNullOrWhiteSpace(_selectedStep.Options.GeneratedFeatureLineName) ? _selectedStep.Options.GeneratedFeatureLineName : KoseliGradingEngine.GetFeatureLineName(_doc.Database, _selectedStep.Result.DaylightFeatureLineId);
            if (string.IsNullOrWhiteSpace(options.GeneratedFeatureLineName))
                options.GeneratedFeatureLineName = KoseliGradingEngine.GetNextGradingFeatureLineName(_doc.Database);
            options.CreateTotalGradingSurface = chkTotalSurface.Checked;
            // The group currently active in the combo wins over the one stored with the step.
            options.GroupId = !string.IsNullOrWhiteSpace(_activeGroupId) ? _activeGroupId : _selectedStep.Options.GroupId;
            options.GroupName = !string.IsNullOrWhiteSpace(ActiveGroupName) ? ActiveGroupName : _selectedStep.Options.GroupName;
            // The source recorded when the row was selected, or the stored source if that was not
            // captured; compared below with the options' source.
            ObjectId originalSourceId = _selectedStepOriginalSourceId.IsNull ? _selectedStep.Options.SourceFeatureLineId : _selectedStepOriginalSourceId;

            Hide();
            try
            {
                try
                {
                    KoseliGradingResult result = KoseliGradingEngine.Update(_doc, options, _selectedStep.Result);
                    KoseliGradingEngine.AddGradingResultToGroup(_doc.Database, options.GroupId, options, result);
                    // When the step now has another source, the association kept under the old
                    // source id is deleted so the step is not listed from both lines.
                    if (!originalSourceId.IsNull && originalSourceId.IsValid && originalSourceId != options.SourceFeatureLineId)
                        KoseliGradingEngine.DeleteStepAssociation(_doc.Database, originalSourceId, options.StepId);
                    WriteResult(result);
                    if (chkTotalSurface.Checked)
                    {
                        string surfaceName = string.IsNullOrWhiteSpace(txtTotalSurfaceName.Text) ? BuildDefaultTotalSurfaceName() : txtTotalSurfaceName.Text.Trim();
                        KoseliGradingEngine.RebuildGroupTotalGradingSurface(_doc, options.GroupId, surfaceName);
                    }
                    ReloadGroupCombo(options.GroupId);
                    // LoadSteps clears the selection, so the step id is kept here and SelectStep
                    // reselects the row, which loads it back into the controls.
                    string stepId = options.StepId;
                    LoadSteps();
                    SelectStep(stepId);
                    MessageBox.Show("Grading adımı seçili kaynak FeatureLine'ın güncel geometrisine göre yenilendi.\n\n" + result.Message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Grading güncellenemedi:\n" + ex.Message, "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // After a failure the grid is reloaded so its state column reflects whatever
                    // the failed update left in the drawing.
                    LoadSteps();
                }
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// After a yes answer, erases the step's generated objects, removes its association under
        /// its original source, prunes the group's members and refreshes; the total surface is
        /// rebuilt afterwards when enabled.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (_selectedStep == null)
                return;

            DialogResult result = MessageBox.Show("Seçili grading adımı ve programın bu adım için ürettiği objeler silinsin mi?", "PELNEVIO Grading", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
                return;

            string stepId = _selectedStep.Options.StepId;
            ObjectId sourceId = _selectedStepOriginalSourceId.IsNull ? _selectedStep.Options.SourceFeatureLineId : _selectedStepOriginalSourceId;
            KoseliGradingEngine.EraseGeneratedObjects(_doc, _selectedStep.Result);
            KoseliGradingEngine.DeleteStepAssociation(_doc.Database, sourceId, stepId);
            KoseliGradingEngine.PruneGroupMembers(_doc.Database, _activeGroupId);
            ReloadGroupCombo(_activeGroupId);
            LoadSteps();
            // Errors from rebuilding the total surface go to the command line instead of a dialog,
            // since the delete itself has already been done.
            if (chkTotalSurface.Checked)
            {
                try
                {
                    string name = string.IsNullOrWhiteSpace(txtTotalSurfaceName.Text) ? BuildDefaultTotalSurfaceName() : txtTotalSurfaceName.Text.Trim();
                    KoseliGradingEngine.RebuildGroupTotalGradingSurface(_doc, _activeGroupId, name);
                }
                catch (Exception ex)
                {
                    _doc.Editor.WriteMessage("\nToplam Grading Yüzeyi güncellenemedi: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Loads the selected row's step into the form and enables Update and Delete; with no row
        /// selected both are disabled and the step is forgotten.
        /// </summary>
        private void dgvSteps_SelectionChanged(object sender, EventArgs e)
        {
            if (_loadingSteps)
                return;
            if (dgvSteps.SelectedRows.Count == 0)
            {
                _selectedStep = null;
                _selectedStepOriginalSourceId = ObjectId.Null;
                btnUpdate.Enabled = false;
                btnDelete.Enabled = false;
                return;
            }

            _selectedStep = dgvSteps.SelectedRows[0].Tag as KoseliGradingAssociation;
            btnUpdate.Enabled = _selectedStep != null;
            btnDelete.Enabled = _selectedStep != null;
            if (_selectedStep != null)
            {
                // The original source is recorded before the source switch.
                // SetCurrentSourceFeatureLine runs with reset false so it keeps _selectedStep, and
                // it clears side point and target, which PopulateFromStep then restores from the
                // step; this order must not be swapped.
                _selectedStepOriginalSourceId = _selectedStep.Options.SourceFeatureLineId;
                SetCurrentSourceFeatureLine(_selectedStep.Options.SourceFeatureLineId, false);
                PopulateFromStep(_selectedStep);
            }
        }

        /// <summary>
        /// Selects the row whose step id matches, ignoring case; selecting it fires
        /// dgvSteps_SelectionChanged, which loads the step. An unknown id leaves the grid
        /// unselected.
        /// </summary>
        private void SelectStep(string stepId)
        {
            if (string.IsNullOrWhiteSpace(stepId))
                return;
            foreach (DataGridViewRow row in dgvSteps.Rows)
            {
                KoseliGradingAssociation item = row.Tag as KoseliGradingAssociation;
                if (item != null && string.Equals(item.Options.StepId, stepId, StringComparison.OrdinalIgnoreCase))
                {
                    row.Selected = true;
                    dgvSteps.CurrentCell = row.Cells[0];
                    return;
                }
            }
        }

        /// <summary>
        /// Copies a stored step's options into every control, replacing stored values that cannot
        /// be used with defaults, then refreshes the range label and the criterion boxes.
        /// </summary>
        private void PopulateFromStep(KoseliGradingAssociation step)
        {
            KoseliGradingOptions o = step.Options;
            cmbCriterion.SelectedIndex = o.Criterion == GradingCriterion.Distance ? 1 :
                                         o.Criterion == GradingCriterion.Elevation ? 2 :
                                         o.Criterion == GradingCriterion.BetweenFeatureLines ? 3 : 0;
            txtCutH.Text = FormatNumber(o.CutHorizontal);
            txtCutV.Text = FormatNumber(o.CutVertical);
            txtFillH.Text = FormatNumber(o.FillHorizontal);
            txtFillV.Text = FormatNumber(o.FillVertical);
            // A stored search distance of zero or less shows as 500, and a single horizontal of
            // zero or less shows as 3.
            txtMaxDistance.Text = FormatNumber(o.MaxSearchDistance <= 0 ? DefaultMaxDistance : o.MaxSearchDistance);
            txtSingleH.Text = FormatNumber(o.SingleHorizontal <= 0 ? DefaultFillH : o.SingleHorizontal);
            // Distance steps keep a vertical of 0 (a flat 1:0 slope) and only raise negatives to
            // 0; the other criteria show 2 for any vertical of zero or less.
            txtSingleV.Text = o.Criterion == GradingCriterion.Distance
                ? FormatNumber(o.SingleVertical < 0 ? 0.0d : o.SingleVertical)
                : FormatNumber(o.SingleVertical <= 0 ? DefaultFillV : o.SingleVertical);
            if (o.Criterion == GradingCriterion.Distance)
                txtSimpleValue.Text = FormatNumber(o.HorizontalDistance);
            else if (o.Criterion == GradingCriterion.Elevation)
                txtSimpleValue.Text = FormatNumber(o.TargetElevation);
            cmbVerticalDirection.SelectedIndex = o.VerticalDirectionSign < 0 ? 0 : 1;
            _sidePoint = o.OpenSidePoint;
            lblSideState.Text = _sidePoint.HasValue ? string.Format(CultureInfo.InvariantCulture, "X={0:0.##}, Y={1:0.##}", _sidePoint.Value.X, _sidePoint.Value.Y) : "Taraf seçilmedi";
            _targetFeatureLineId = o.TargetFeatureLineId;
            lblTargetFeatureLineValue.Text = _targetFeatureLineId.IsNull ? "Seçilmedi" : KoseliGradingEngine.GetObjectDisplayName(_doc.Database, _targetFeatureLineId);
            // The surface combo is cleared first, so a step whose TIN surface is no longer listed
            // shows no surface instead of the previous one.
            cmbSurface.SelectedIndex = -1;
            for (int i = 0; i < cmbSurface.Items.Count; i++)
            {
                KoseliGradingSurfaceItem item = cmbSurface.Items[i] as KoseliGradingSurfaceItem;
                if (item != null && item.Id == o.TargetSurfaceId)
                {
                    cmbSurface.SelectedIndex = i;
                    break;
                }
            }
            chkCornerLines.Checked = o.CreateCornerFeatureLines;
            chkCreateSurface.Checked = o.CreateGradingSurface || o.Criterion == GradingCriterion.BetweenFeatureLines;
            chkSlopeHatching.Checked = o.CreateSlopeHatching;
            txtHatchSpacing.Text = FormatNumber(o.HatchSpacing <= 0 ? 2.0d : o.HatchSpacing);
            // The name recorded in the result wins over the name requested in the options.
            txtSurfaceName.Text = !string.IsNullOrWhiteSpace(step.Result.GradingSurfaceName) ? step.Result.GradingSurfaceName : o.GradingSurfaceName;
            _useSourceRange = o.UseSourceRange;
            _sourceRangeStart2D = o.SourceRangeStart2D;
            _sourceRangeEnd2D = o.SourceRangeEnd2D;
            _sourceRangeTotal2D = o.SourceRangeTotal2D;
            // Only the stations are restored; the clicked points are not available from the step,
            // and the label and options need only the stations.
            _sourceRangeStartPoint = null;
            _sourceRangeEndPoint = null;
            UpdateSourceRangeLabel();
            UpdateCriterionUi();
        }

        /// <summary>
        /// Validates the inputs for the selected criterion and fills a new options object; on any
        /// invalid input a message is shown and false is returned with options left null. With
        /// allowSidePrompt a missing side point is asked for in the drawing.
        /// </summary>
        private bool TryBuildOptions(bool allowSidePrompt, out KoseliGradingOptions options)
        {
            options = null;
            GradingCriterion criterion = GetSelectedCriterion();
            KoseliGradingOptions o = new KoseliGradingOptions();
            o.Criterion = criterion;
            o.SourceFeatureLineId = _sourceFeatureLineId;
            o.GroupId = _activeGroupId;
            o.GroupName = ActiveGroupName;
            o.UseSourceRange = _useSourceRange;
            o.SourceRangeStart2D = _sourceRangeStart2D;
            o.SourceRangeEnd2D = _sourceRangeEnd2D;
            o.SourceRangeTotal2D = _sourceRangeTotal2D;

            // Hatch spacing is validated only when hatching is on; otherwise 2 is stored.
            double spacing = 2.0d;
            if (chkSlopeHatching.Checked && !TryPositiveDouble(txtHatchSpacing.Text, out spacing))
            {
                MessageBox.Show("Tarama aralığı sıfırdan büyük olmalıdır.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (criterion == GradingCriterion.Surface)
            {
                KoseliGradingSurfaceItem item = cmbSurface.SelectedItem as KoseliGradingSurfaceItem;
                if (item == null)
                {
                    MessageBox.Show("Hedef TIN yüzeyini seçin.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                double cutH, cutV, fillH, fillV, maxDistance;
                if (!TryPositiveDouble(txtCutH.Text, out cutH) || !TryPositiveDouble(txtCutV.Text, out cutV) ||
                    !TryPositiveDouble(txtFillH.Text, out fillH) || !TryPositiveDouble(txtFillV.Text, out fillV) ||
                    !TryPositiveDouble(txtMaxDistance.Text, out maxDistance))
                {
                    MessageBox.Show("Yarma/dolgu eğimleri ve maksimum arama mesafesi sıfırdan büyük olmalıdır.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                o.TargetSurfaceId = item.Id;
                o.CutHorizontal = cutH;
                o.CutVertical = cutV;
                o.FillHorizontal = fillH;
                o.FillVertical = fillV;
                // Slopes are stored as vertical over horizontal as well as the raw pairs, e.g. cut
                // 3:2 gives 2 / 3 ≈ 0.667.
                o.CutSlope = cutV / cutH;
                o.FillSlope = fillV / fillH;
                o.MaxSearchDistance = maxDistance;

                // Closed lines grade outward without a side point; open lines need one.
                bool closed = KoseliGradingEngine.IsFeatureLineClosed(_doc.Database, _sourceFeatureLineId);
                if (!closed)
                {
                    // The prompt hides the form; if the user cancels it, _sidePoint stays null and
                    // the message below ends the build.
                    if (_sidePoint == null && allowSidePrompt)
                        PromptSidePoint();
                    if (_sidePoint == null)
                    {
                        MessageBox.Show("Açık FeatureLine için grading tarafını seçin.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    o.OpenSidePoint = _sidePoint;
                }
            }
            else if (criterion == GradingCriterion.Distance || criterion == GradingCriterion.Elevation)
            {
                double singleH;
                double singleV;
                if (!TryPositiveDouble(txtSingleH.Text, out singleH))
                {
                    MessageBox.Show("Şev eğiminin yatay bileşeni sıfırdan büyük olmalıdır.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                if (criterion == GradingCriterion.Distance)
                {
                    double horizontalDistance;
                    // Distance grading accepts a vertical of 0, so 1:0 gives slope 0 for a flat
                    // grade over the fixed horizontal distance.
                    if (!TryNonNegativeDouble(txtSingleV.Text, out singleV))
                    {
                        MessageBox.Show("Mesafeye gradingde eğimin düşey bileşeni 0 veya pozitif olmalıdır. %0 için örneğin 1:0 girilebilir.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    if (!TryPositiveDouble(txtSimpleValue.Text, out horizontalDistance))
                    {
                        MessageBox.Show("Yatay grading mesafesi sıfırdan büyük olmalıdır.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    o.HorizontalDistance = horizontalDistance;
                    // Index 1 of the direction combo means upward (+1); anything else is stored as
                    // downward (-1).
                    o.VerticalDirectionSign = cmbVerticalDirection.SelectedIndex == 1 ? 1 : -1;
                }
                else
                {
                    double targetElevation;
                    if (!TryPositiveDouble(txtSingleV.Text, out singleV))
                    {
                        MessageBox.Show("Kota gradingi için şev eğimi sıfırdan büyük olmalıdır.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    // Any parseable elevation is accepted, including zero and negative values.
                    if (!TryDouble(txtSimpleValue.Text, out targetElevation))
                    {
                        MessageBox.Show("Geçerli bir hedef kot girin.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    o.TargetElevation = targetElevation;
                }

                o.SingleHorizontal = singleH;
                o.SingleVertical = singleV;
                // Elevation grading has a vertical above zero here, so the slope is positive;
                // example 3:2 gives 0.667.
                o.SingleSlope = singleV / singleH;
                if (_sidePoint == null && allowSidePrompt)
                    PromptSidePoint();
                if (_sidePoint == null)
                {
                    MessageBox.Show("Mesafe/Kot gradingi için grading tarafını ekrandan seçin.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                o.OpenSidePoint = _sidePoint;
            }
            else
            {
                // Fill-between only needs a valid second line; slopes, side point and surface are
                // not read.
                if (_targetFeatureLineId.IsNull || !_targetFeatureLineId.IsValid)
                {
                    MessageBox.Show("İkinci FeatureLine'ı seçin.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                o.TargetFeatureLineId = _targetFeatureLineId;
                o.CreateGradingSurface = true;
            }

            o.CreateCornerFeatureLines = chkCornerLines.Checked;
            // Fill-between always produces a surface regardless of the checkbox, matching the
            // locked checkbox set by UpdateCriterionUi.
            o.CreateGradingSurface = criterion == GradingCriterion.BetweenFeatureLines ? true : chkCreateSurface.Checked;
            o.CreateTotalGradingSurface = chkTotalSurface.Checked;
            o.GradingSurfaceName = txtSurfaceName.Text.Trim();
            o.CreateSlopeHatching = chkSlopeHatching.Checked;
            o.HatchSpacing = spacing;
            // Fixed layer names for cut, fill and fill-between output; the constructor's
            // EnsureDefaultGradingLayerColors call is made on the same document beforehand.
            o.CutGradingLayerName = "PELNEVIO_GRADING_KAZI";
            o.FillGradingLayerName = "PELNEVIO_GRADING_DOLGU";
            o.BetweenLayerName = "PELNEVIO_GRADING_ARASI";

            // A blank name is accepted only when no surface is to be created.
            if (o.CreateGradingSurface && string.IsNullOrWhiteSpace(o.GradingSurfaceName))
            {
                MessageBox.Show("Grading Surface için bir ad girin.", "PELNEVIO Grading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            options = o;
            return true;
        }

        /// <summary>
        /// Asks for a side point with the form hidden; a cancelled prompt leaves the previous
        /// _sidePoint unchanged.
        /// </summary>
        private void PromptSidePoint()
        {
            Hide();
            try
            {
                PromptPointOptions ppo = new PromptPointOptions("\nGrading yapılacak tarafı çizimde bir nokta ile gösterin: ");
                PromptPointResult ppr = _doc.Editor.GetPoint(ppo);
                if (ppr.Status == PromptStatus.OK)
                {
                    _sidePoint = ppr.Value;
                    lblSideState.Text = string.Format(CultureInfo.InvariantCulture, "X={0:0.##}, Y={1:0.##}", ppr.Value.X, ppr.Value.Y);
                }
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Writes the result message and each warning to the command line; a null result writes
        /// nothing.
        /// </summary>
        private void WriteResult(KoseliGradingResult result)
        {
            if (result == null)
                return;
            _doc.Editor.WriteMessage("\n" + result.Message + "\n");
            foreach (string warning in result.Warnings)
                _doc.Editor.WriteMessage("\nPELNEVIO Grading: " + warning);
        }

        /// <summary>
        /// Parses with TryDouble and accepts only values above zero; on failure the out value is
        /// set to 0.
        /// </summary>
        private bool TryPositiveDouble(string text, out double value)
        {
            if (TryDouble(text, out value) && value > 0.0d)
                return true;
            value = 0.0d;
            return false;
        }

        /// <summary>
        /// Same as TryPositiveDouble but zero is also accepted, as needed for a flat distance
        /// slope.
        /// </summary>
        private bool TryNonNegativeDouble(string text, out double value)
        {
            if (TryDouble(text, out value) && value >= 0.0d)
                return true;
            value = 0.0d;
            return false;
        }

        /// <summary>
        /// Parses with the current culture first, then again with commas turned into dots under the
        /// invariant culture. Under a comma-decimal culture "2.5" fails the first parse and "2.5"
        /// then reads as 2.5 invariantly; under a dot-decimal culture "2,5" becomes "2.5" the same
        /// way.
        /// </summary>
        private bool TryDouble(string text, out double value)
        {
            value = 0.0d;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return true;
            string normalized = (text ?? string.Empty).Replace(',', '.');
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Re-shows the parent window, sets it topmost and activates it, unless it is missing or
        /// already disposed.
        /// </summary>
        private void KoseliGradingForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_parent != null && !_parent.IsDisposed)
            {
                _parent.Show();
                _parent.TopMost = true;
                _parent.Activate();
            }
        }
    }
}
