/*
 * Shows a dialog where the user picks, for each role context, at most one horizontal target and
 * one elevation target from that role's candidate rows. The picks are kept in cloned working
 * mappings in a case-insensitive dictionary keyed by role key. The role combo drives a
 * save-then-reload cycle: the grid's checked rows are written into the mapping of the role being
 * left, then the grid is rebuilt from the next role's candidates. The _loading flag makes the
 * change handlers ignore cell and combo changes made by code. Save checks the roles with
 * candidates and closes with OK, and callers then read SelectedMappings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// The form only edits its own copies of the saved mappings, and callers get the results back
    /// through SelectedMappings.
    /// </summary>
    internal sealed class KavsakTargetMappingForm : Form
    {
        /// <summary>
        /// Never null after the constructor. It may hold null entries or blank role keys, and every
        /// loop here skips those.
        /// </summary>
        private readonly List<KavsakTargetRoleContext> _contexts;
        /// <summary>
        /// Holds cloned copies, so edits never reach the SavedMapping objects passed in by the
        /// caller. Role keys that differ only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, KavsakTargetMapping> _workingMappings;

        private ComboBox comboRole;
        private Label labelAssemblyValue;
        private Label labelInfo;
        private DataGridView gridTargets;
        private Button buttonAuto;
        private Button buttonCopyAll;
        private Button buttonSave;
        private Button buttonCancel;
        /// <summary>
        /// Set to true while code fills the combo or writes cells, so
        /// comboRole_SelectedIndexChanged and gridTargets_CellValueChanged ignore those changes.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Holds the role whose candidates the grid shows. It stays null until the first load, and
        /// SaveCurrentRoleSelection writes only to this role.
        /// </summary>
        private string _loadedRoleKey;

        public IList<KavsakTargetMapping> SelectedMappings
        {
            get
            {
                // Flushes the shown role's checks first, without warnings, so the result includes
                // edits the user has not yet confirmed and may hold null targets.
                SaveCurrentRoleSelection(false);
                return _workingMappings.Values.ToList();
            }
        }

        public KavsakTargetMappingForm(List<KavsakTargetRoleContext> contexts)
        {
            _contexts = contexts ?? new List<KavsakTargetRoleContext>();
            _workingMappings = new Dictionary<string, KavsakTargetMapping>(StringComparer.OrdinalIgnoreCase);
            foreach (KavsakTargetRoleContext context in _contexts)
            {
                // Such contexts get no working mapping and, in PopulateRoles, no combo item.
                if (context == null || string.IsNullOrWhiteSpace(context.RoleKey))
                    continue;

                // Cloning keeps any targets restored from the saved mapping while leaving the
                // caller's instance untouched.
                KavsakTargetMapping mapping = CloneMapping(context.SavedMapping);
                if (mapping == null)
                {
                    mapping = new KavsakTargetMapping
                    {
                        RoleKey = context.RoleKey,
                        AssemblyName = context.AssemblyName,
                        AssemblyHandle = context.AssemblyHandle
                    };
                }
                else
                {
                    // The role and assembly fields always come from the context and override what
                    // the saved mapping held, while its targets are kept.
                    mapping.RoleKey = context.RoleKey;
                    mapping.AssemblyName = context.AssemblyName;
                    mapping.AssemblyHandle = context.AssemblyHandle;
                }

                // The indexer assigns, so a later context with the same key (ignoring case)
                // replaces the earlier mapping.
                _workingMappings[context.RoleKey] = mapping;
            }

            // Must run in this order, because PopulateRoles fills comboRole, which BuildUi
            // creates.
            BuildUi();
            PopulateRoles();
        }

        /// <summary>
        /// Lays out the controls at fixed pixel positions. Only the grid stretches when the form is
        /// resized, and the buttons stay anchored to the bottom corners.
        /// </summary>
        private void BuildUi()
        {
            Text = "Tipkesit Hedef Eşleştirme";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 520);
            Size = new Size(980, 610);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            TopMost = false;

            Label labelRole = new Label
            {
                Text = "Tipkesit rolü:",
                Location = new Point(12, 16),
                AutoSize = true
            };

            comboRole = new ComboBox
            {
                Location = new Point(110, 12),
                Size = new Size(260, 24),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The handler is wired before PopulateRoles sets SelectedIndex, which is why
            // PopulateRoles runs under _loading.
            comboRole.SelectedIndexChanged += comboRole_SelectedIndexChanged;

            Label labelAssembly = new Label
            {
                Text = "Assembly:",
                Location = new Point(390, 16),
                AutoSize = true
            };

            labelAssemblyValue = new Label
            {
                Text = "-",
                Location = new Point(455, 16),
                Size = new Size(500, 20),
                AutoEllipsis = true
            };

            labelInfo = new Label
            {
                Location = new Point(12, 44),
                Size = new Size(940, 48),
                Text = "Offset hedeflerinden yol yatay hedefini, Elevation hedeflerinden kot hedefini seçin. Tek uygun hedef varsa otomatik seçilir; birden fazla varsa kullanıcı seçimi korunur."
            };

            gridTargets = new DataGridView
            {
                Location = new Point(12, 96),
                Size = new Size(940, 400),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window
            };

            // Column Names act as the string keys in every Cells[...] lookup below, so renaming
            // one means changing those literals too.
            gridTargets.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Subassembly",
                HeaderText = "Subassembly",
                FillWeight = 110,
                ReadOnly = true
            });

            gridTargets.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "DisplayName",
                HeaderText = "Hedef Adı",
                FillWeight = 120,
                ReadOnly = true
            });

            gridTargets.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "LogicalName",
                HeaderText = "Logical Name",
                FillWeight = 120,
                ReadOnly = true
            });

            gridTargets.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TargetType",
                HeaderText = "Tür",
                FillWeight = 65,
                ReadOnly = true
            });

            // This checkbox column is editable. LoadSelectedRole makes single cells read-only when
            // a candidate cannot serve that side.
            gridTargets.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Horizontal",
                HeaderText = "Yatay Yol Hedefi",
                FillWeight = 70
            });

            gridTargets.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Elevation",
                HeaderText = "Kot Hedefi",
                FillWeight = 60
            });

            gridTargets.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Status",
                HeaderText = "Durum",
                FillWeight = 120,
                ReadOnly = true
            });

            gridTargets.CellContentClick += gridTargets_CellContentClick;
            gridTargets.CellValueChanged += gridTargets_CellValueChanged;
            // Without the immediate commit in this handler, a checkbox click would raise
            // CellValueChanged only after the cell loses focus, and the one-per-column rule would
            // lag.
            gridTargets.CurrentCellDirtyStateChanged += gridTargets_CurrentCellDirtyStateChanged;

            buttonAuto = new Button
            {
                Text = "Tek Adayları Otomatik Seç",
                Size = new Size(190, 30),
                Location = new Point(12, 510),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            buttonAuto.Click += buttonAuto_Click;

            buttonCopyAll = new Button
            {
                Text = "Bu Seçimi Tümüne Uygula",
                Size = new Size(230, 30),
                Location = new Point(210, 510),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            buttonCopyAll.Click += buttonCopyAll_Click;

            buttonSave = new Button
            {
                Text = "Kaydet ve Kullan",
                Size = new Size(150, 30),
                Location = new Point(642, 510),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            buttonSave.Click += buttonSave_Click;

            // Cancel closes the form through DialogResult alone, skipping SaveCurrentRoleSelection
            // and all checks.
            buttonCancel = new Button
            {
                Text = "İptal",
                Size = new Size(150, 30),
                Location = new Point(802, 510),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel
            };

            Controls.Add(labelRole);
            Controls.Add(comboRole);
            Controls.Add(labelAssembly);
            Controls.Add(labelAssemblyValue);
            Controls.Add(labelInfo);
            Controls.Add(gridTargets);
            Controls.Add(buttonAuto);
            Controls.Add(buttonCopyAll);
            Controls.Add(buttonSave);
            Controls.Add(buttonCancel);

            // Pressing Enter runs the same validation as clicking the save button.
            AcceptButton = buttonSave;
            CancelButton = buttonCancel;
        }

        /// <summary>
        /// Fills the combo under _loading so that setting SelectedIndex to 0 does not run the
        /// save/load handler, then loads the first role explicitly. With no usable contexts,
        /// LoadSelectedRole returns at once, leaving the grid empty and _loadedRoleKey null.
        /// </summary>
        private void PopulateRoles()
        {
            _loading = true;
            try
            {
                comboRole.Items.Clear();
                foreach (KavsakTargetRoleContext context in _contexts)
                {
                    if (context == null || string.IsNullOrWhiteSpace(context.RoleKey))
                        continue;

                    comboRole.Items.Add(new RoleComboItem(context.RoleKey, context.RoleDisplayName));
                }

                if (comboRole.Items.Count > 0)
                    comboRole.SelectedIndex = 0;
            }
            finally
            {
                _loading = false;
            }

            LoadSelectedRole();
        }

        private void comboRole_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loading)
                return;

            // The save must come first: the grid still shows the old role, and _loadedRoleKey
            // still names it. Warnings are off, so leaving a role half-chosen is allowed.
            SaveCurrentRoleSelection(false);
            LoadSelectedRole();
        }

        /// <summary>
        /// Rebuilds the grid for the combo's selected role and sets _loadedRoleKey before any rows
        /// are written.
        /// </summary>
        private void LoadSelectedRole()
        {
            RoleComboItem selected = comboRole.SelectedItem as RoleComboItem;
            if (selected == null)
                return;

            KavsakTargetRoleContext context = _contexts.FirstOrDefault(item => item != null && string.Equals(item.RoleKey, selected.RoleKey, StringComparison.OrdinalIgnoreCase));
            if (context == null)
                return;

            _loadedRoleKey = context.RoleKey;
            labelAssemblyValue.Text = string.IsNullOrWhiteSpace(context.AssemblyName)
                ? "(seçilmedi)"
                : context.AssemblyName;

            _loading = true;
            try
            {
                // Rows are cleared and added under _loading, so filling the checkbox cells does
                // not trigger the one-per-column clearing.
                gridTargets.Rows.Clear();

                KavsakTargetMapping workingMapping;
                // The mapping may be absent, and then every checkbox starts unchecked.
                _workingMappings.TryGetValue(context.RoleKey, out workingMapping);

                List<KavsakTargetCandidate> candidates = context.Candidates ?? new List<KavsakTargetCandidate>();
                foreach (KavsakTargetCandidate candidate in candidates)
                {
                    int rowIndex = gridTargets.Rows.Add();
                    DataGridViewRow row = gridTargets.Rows[rowIndex];

                    // The Tag holds the candidate, and GetIdentity, AutoSelectColumn and
                    // RefreshStatusColumn later read it back from here.
                    row.Tag = candidate;
                    row.Cells["Subassembly"].Value = candidate.SubassemblyName;
                    row.Cells["DisplayName"].Value = candidate.DisplayName;
                    row.Cells["LogicalName"].Value = candidate.LogicalName;
                    row.Cells["TargetType"].Value = candidate.TypeText;

                    // A box is checked only when all four identity fields match the stored target.
                    // If several rows match, more than one may be checked, and GetCheckedRow takes
                    // the first.
                    bool horizontalChecked = workingMapping != null &&
                        workingMapping.HorizontalTarget != null &&
                        CandidateMatchesIdentity(candidate, workingMapping.HorizontalTarget);

                    bool elevationChecked = workingMapping != null &&
                        workingMapping.ElevationTarget != null &&
                        CandidateMatchesIdentity(candidate, workingMapping.ElevationTarget);

                    row.Cells["Horizontal"].Value = horizontalChecked;
                    row.Cells["Elevation"].Value = elevationChecked;
                    // Read-only cells block user clicks, and the grey background marks the sides
                    // this candidate cannot serve.
                    row.Cells["Horizontal"].ReadOnly = !candidate.CanBeHorizontal;
                    row.Cells["Elevation"].ReadOnly = !candidate.CanBeElevation;
                    if (!candidate.CanBeHorizontal)
                        row.Cells["Horizontal"].Style.BackColor = SystemColors.Control;
                    if (!candidate.CanBeElevation)
                        row.Cells["Elevation"].Style.BackColor = SystemColors.Control;

                    row.Cells["Status"].Value = BuildStatusText(candidate, horizontalChecked, elevationChecked);
                }

                // With no candidates, a message about reading targets replaces the help text, and
                // no auto selection runs.
                if (gridTargets.Rows.Count == 0)
                {
                    labelInfo.Text = "Bu assembly için mevcut koridor regionlarından hedef bilgisi okunamadı. Assembly bir regionda kullanıldıktan sonra tekrar açın veya önce ilgili kavşak aşamasını çalıştırın.";
                }
                else
                {
                    labelInfo.Text = "Offset/Alignment türlerinden yol yatay hedefini; Elevation/Profile türlerinden kot hedefini seçin. Her rol için yalnız bir yatay ve bir kot hedefi seçilir.";
                    // Without force, only a side with no restored check gets a unique candidate
                    // chosen automatically.
                    AutoSelectUniqueCandidates(false);
                }
            }
            finally
            {
                _loading = false;
            }
        }

        private void buttonAuto_Click(object sender, EventArgs e)
        {
            AutoSelectUniqueCandidates(true);
        }

        /// <summary>
        /// With force false, only a column that has no checked row is filled. With force true (the
        /// button), a unique candidate replaces the user's check. The status column is refreshed
        /// afterwards because these cell writes bypass the change handler.
        /// </summary>
        private void AutoSelectUniqueCandidates(bool force)
        {
            if (gridTargets.Rows.Count == 0)
                return;

            bool hasHorizontalSelection = GetCheckedRow("Horizontal") != null;
            bool hasElevationSelection = GetCheckedRow("Elevation") != null;

            if (force || !hasHorizontalSelection)
                AutoSelectColumn("Horizontal", true);

            if (force || !hasElevationSelection)
                AutoSelectColumn("Elevation", false);

            RefreshStatusColumn();
        }

        /// <summary>
        /// Sorts rows into a primary and a fallback list by target type. For horizontal, Offset is
        /// primary and Alignment is the fallback; for elevation, Elevation is primary and Profile
        /// is the fallback. The list names come from the horizontal case.
        /// </summary>
        private void AutoSelectColumn(string columnName, bool horizontal)
        {
            List<DataGridViewRow> offsetRows = new List<DataGridViewRow>();
            List<DataGridViewRow> alignmentRows = new List<DataGridViewRow>();

            foreach (DataGridViewRow row in gridTargets.Rows)
            {
                KavsakTargetCandidate candidate = row.Tag as KavsakTargetCandidate;
                if (candidate == null)
                    continue;

                if (horizontal)
                {
                    if (candidate.TargetType == SubassemblyLogicalNameType.Offset)
                        offsetRows.Add(row);
                    else if (candidate.TargetType == SubassemblyLogicalNameType.Alignment)
                        alignmentRows.Add(row);
                }
                else
                {
                    if (candidate.TargetType == SubassemblyLogicalNameType.Elevation)
                        offsetRows.Add(row);
                    else if (candidate.TargetType == SubassemblyLogicalNameType.Profile)
                        alignmentRows.Add(row);
                }
            }

            // Chooses only a unique row. For example, 1 Offset plus 2 Alignment rows picks the
            // Offset row. 0 Offset plus 1 Alignment picks that Alignment row. 2 Offset rows, or 0
            // Offset plus 2 Alignment rows, choose nothing and leave the column unchanged.
            DataGridViewRow chosen = null;
            if (offsetRows.Count == 1)
                chosen = offsetRows[0];
            else if (offsetRows.Count == 0 && alignmentRows.Count == 1)
                chosen = alignmentRows[0];

            if (chosen == null)
                return;

            _loading = true;
            try
            {
                // Writing every row leaves exactly one checked row in the column.
                foreach (DataGridViewRow row in gridTargets.Rows)
                    row.Cells[columnName].Value = row == chosen;
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Commits a pending checkbox edit so its new value is raised through CellValueChanged
        /// right away.
        /// </summary>
        private void gridTargets_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (gridTargets.IsCurrentCellDirty)
                gridTargets.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        private void gridTargets_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Makes each checkbox column behave like a radio group: checking a row clears that column
        /// in all other rows. The two columns are independent, so one row may be both the
        /// horizontal and the elevation target.
        /// </summary>
        private void gridTargets_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_loading || e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            string columnName = gridTargets.Columns[e.ColumnIndex].Name;
            if (columnName != "Horizontal" && columnName != "Elevation")
                return;

            // A cell value can be null, and it then counts as unchecked.
            bool isChecked = Convert.ToBoolean(gridTargets.Rows[e.RowIndex].Cells[e.ColumnIndex].Value ?? false);
            if (!isChecked)
            {
                RefreshStatusColumn();
                return;
            }

            // The clearing writes run under _loading so they do not re-enter this handler for
            // every row.
            _loading = true;
            try
            {
                foreach (DataGridViewRow row in gridTargets.Rows)
                {
                    if (row.Index == e.RowIndex)
                        continue;

                    row.Cells[columnName].Value = false;
                }
            }
            finally
            {
                _loading = false;
            }

            RefreshStatusColumn();
        }

        /// <summary>
        /// Recomputes every row's status text from the current checkbox values. Callers use it
        /// after writes made under _loading.
        /// </summary>
        private void RefreshStatusColumn()
        {
            foreach (DataGridViewRow row in gridTargets.Rows)
            {
                KavsakTargetCandidate candidate = row.Tag as KavsakTargetCandidate;
                if (candidate == null)
                    continue;

                bool h = Convert.ToBoolean(row.Cells["Horizontal"].Value ?? false);
                bool e = Convert.ToBoolean(row.Cells["Elevation"].Value ?? false);
                row.Cells["Status"].Value = BuildStatusText(candidate, h, e);
            }
        }

        /// <summary>
        /// The checks run in order of priority. For example, h=false and e=true gives "Kot hedefi".
        /// With neither checked, a candidate able to serve either side shows "Seçilmedi", and one
        /// able to serve neither shows "Diğer hedef".
        /// </summary>
        private static string BuildStatusText(KavsakTargetCandidate candidate, bool h, bool e)
        {
            if (h && e)
                return "Yatay + Kot";

            if (h)
                return "Yatay hedef";

            if (e)
                return "Kot hedefi";

            if (candidate == null)
                return string.Empty;

            if (candidate.CanBeHorizontal || candidate.CanBeElevation)
                return "Seçilmedi";

            return "Diğer hedef";
        }

        /// <summary>
        /// Copies the shown role's targets to every other role by finding an equivalent candidate
        /// in each. A side with no equivalent keeps that role's earlier value. The grid is not
        /// rebuilt, because it still shows the source role.
        /// </summary>
        private void buttonCopyAll_Click(object sender, EventArgs e)
        {
            // Validates the shown role with warnings and stops if a side it can fill is empty, so
            // only a complete selection is copied.
            if (!SaveCurrentRoleSelection(true))
                return;

            RoleComboItem selected = comboRole.SelectedItem as RoleComboItem;
            if (selected == null)
                return;

            KavsakTargetMapping source;
            if (!_workingMappings.TryGetValue(selected.RoleKey, out source) || source == null)
                return;

            int appliedRoles = 0;
            int warningRoles = 0;

            foreach (KavsakTargetRoleContext context in _contexts)
            {
                if (context == null || string.IsNullOrWhiteSpace(context.RoleKey))
                    continue;

                if (string.Equals(context.RoleKey, selected.RoleKey, StringComparison.OrdinalIgnoreCase))
                    continue;

                KavsakTargetMapping target;
                if (!_workingMappings.TryGetValue(context.RoleKey, out target) || target == null)
                {
                    // A role without a working mapping gets a new one here, so the copy has
                    // somewhere to go.
                    target = new KavsakTargetMapping
                    {
                        RoleKey = context.RoleKey,
                        AssemblyName = context.AssemblyName,
                        AssemblyHandle = context.AssemblyHandle
                    };
                    _workingMappings[context.RoleKey] = target;
                }

                bool appliedToRole = false;
                bool missingHorizontal = false;
                bool missingElevation = false;

                if (source.HorizontalTarget != null)
                {
                    KavsakTargetCandidate horizontal = FindEquivalentCandidateForCopy(context.Candidates, source.HorizontalTarget, true);
                    if (horizontal != null)
                    {
                        target.HorizontalTarget = horizontal.ToIdentity();
                        appliedToRole = true;
                    }
                    else
                    {
                        missingHorizontal = true;
                    }
                }

                if (source.ElevationTarget != null)
                {
                    KavsakTargetCandidate elevation = FindEquivalentCandidateForCopy(context.Candidates, source.ElevationTarget, false);
                    if (elevation != null)
                    {
                        target.ElevationTarget = elevation.ToIdentity();
                        appliedToRole = true;
                    }
                    else
                    {
                        missingElevation = true;
                    }
                }

                // A role can count in both totals. For example, if the horizontal side is found
                // and the elevation side is missing, appliedRoles and warningRoles both go up by
                // 1.
                if (appliedToRole)
                    appliedRoles++;
                if (missingHorizontal || missingElevation)
                    warningRoles++;
            }

            MessageBox.Show(
                "Açık roldeki hedef seçimi diğer rollere uygulandı.\n" +
                "Eşleşen rol: " + appliedRoles + "\n" +
                "Tam eşleşmeyen rol: " + warningRoles +
                (warningRoles > 0
                    ? "\n\nTam eşleşmeyen rolleri sekmelerden kontrol edin."
                    : string.Empty),
                "Hedef Seçimini Tümüne Uygula",
                MessageBoxButtons.OK,
                warningRoles == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Searches in three tiers among the candidates able to serve the requested side. First an
        /// exact four-field match. Then the same target type with an equal logical name or display
        /// name, ignoring case and skipping blank source names. Then the only capable candidate, if
        /// there is exactly one. For example, an Offset source whose logical name matches under a
        /// different subassembly is found in the second tier. If nothing matches and there are two
        /// capable candidates, the result is null.
        /// </summary>
        private static KavsakTargetCandidate FindEquivalentCandidateForCopy(IEnumerable<KavsakTargetCandidate> candidates, KavsakTargetIdentity sourceIdentity, bool horizontal)
        {
            if (candidates == null || sourceIdentity == null)
                return null;

            List<KavsakTargetCandidate> roleCandidates = candidates
                .Where(c => c != null && (horizontal ? c.CanBeHorizontal : c.CanBeElevation))
                .ToList();

            KavsakTargetCandidate exact = roleCandidates
                .FirstOrDefault(c => CandidateMatchesIdentity(c, sourceIdentity));
            if (exact != null)
                return exact;

            KavsakTargetCandidate byType = roleCandidates
                .FirstOrDefault(c =>
                    c.TargetType == sourceIdentity.TargetType &&
                    ((!string.IsNullOrWhiteSpace(sourceIdentity.LogicalName) &&
                      string.Equals(c.LogicalName, sourceIdentity.LogicalName, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(sourceIdentity.DisplayName) &&
                      string.Equals(c.DisplayName, sourceIdentity.DisplayName, StringComparison.OrdinalIgnoreCase))));
            if (byType != null)
                return byType;

            return roleCandidates.Count == 1 ? roleCandidates[0] : null;
        }

        /// <summary>
        /// Confirms the shown role with warnings, then checks every role in the combo against its
        /// working mapping. It stops at the first role missing a side it can fill. Roles without
        /// candidates are skipped, so they may be returned with null targets.
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            if (!SaveCurrentRoleSelection(true))
                return;

            foreach (RoleComboItem item in comboRole.Items)
            {
                KavsakTargetRoleContext context = _contexts.FirstOrDefault(x =>
                    x != null && string.Equals(x.RoleKey, item.RoleKey, StringComparison.OrdinalIgnoreCase));

                if (context == null || context.Candidates == null || context.Candidates.Count == 0)
                    continue;

                KavsakTargetMapping mapping;
                if (!_workingMappings.TryGetValue(context.RoleKey, out mapping) || mapping == null)
                    continue;

                bool hasHorizontalCandidates = context.Candidates.Any(c => c.CanBeHorizontal);
                bool hasElevationCandidates = context.Candidates.Any(c => c.CanBeElevation);

                if (hasHorizontalCandidates && mapping.HorizontalTarget == null)
                {
                    MessageBox.Show(context.RoleDisplayName + " için bir yatay hedef seçilmedi.", "Hedef Seçimi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Changing SelectedIndex runs the combo handler, which saves the grid without
                    // warnings and loads the incomplete role so the user can fix it.
                    SelectRole(context.RoleKey);
                    return;
                }

                if (hasElevationCandidates && mapping.ElevationTarget == null)
                {
                    MessageBox.Show(context.RoleDisplayName + " için bir kot hedefi seçilmedi.", "Hedef Seçimi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SelectRole(context.RoleKey);
                    return;
                }
            }

            // Only this path sets OK. Callers then read SelectedMappings, which saves the grid
            // once more without warnings.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Writes the checked rows of the grid into the working mapping of the role shown in the grid,
        /// overwriting both targets even when unchecked (null). Returns false only when showWarning
        /// is set and an allowed side is empty; with no loaded role or context it returns true
        /// without writing.
        /// </summary>
        private bool SaveCurrentRoleSelection(bool showWarning)
        {
            if (_loadedRoleKey == null)
                return true;

            KavsakTargetRoleContext context = _contexts.FirstOrDefault(item => item != null && string.Equals(item.RoleKey, _loadedRoleKey, StringComparison.OrdinalIgnoreCase));
            if (context == null)
                return true;

            // Takes the first checked row in each column, or null when none is checked.
            DataGridViewRow hRow = GetCheckedRow("Horizontal");
            DataGridViewRow vRow = GetCheckedRow("Elevation");

            KavsakTargetMapping mapping;
            if (!_workingMappings.TryGetValue(context.RoleKey, out mapping) || mapping == null)
            {
                mapping = new KavsakTargetMapping();
                _workingMappings[context.RoleKey] = mapping;
            }

            mapping.RoleKey = context.RoleKey;
            mapping.AssemblyName = context.AssemblyName;
            mapping.AssemblyHandle = context.AssemblyHandle;
            // Because both sides are written even when null, unchecking a row clears a previously
            // stored target.
            mapping.HorizontalTarget = GetIdentity(hRow);
            mapping.ElevationTarget = GetIdentity(vRow);

            // The checks run after the mapping is written, so a false return still leaves the
            // grid's state stored.
            if (showWarning && context.Candidates != null && context.Candidates.Count > 0)
            {
                if (context.Candidates.Any(c => c.CanBeHorizontal) && mapping.HorizontalTarget == null)
                {
                    MessageBox.Show("Bu rol için yatay hedef seçiniz.", "Hedef Seçimi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                if (context.Candidates.Any(c => c.CanBeElevation) && mapping.ElevationTarget == null)
                {
                    MessageBox.Show("Bu rol için kot hedefi seçiniz.", "Hedef Seçimi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first row whose cell in the named column holds true. Null or false values
        /// are skipped, and an empty grid gives null.
        /// </summary>
        private DataGridViewRow GetCheckedRow(string columnName)
        {
            foreach (DataGridViewRow row in gridTargets.Rows)
            {
                object value = row.Cells[columnName].Value;
                if (value != null && Convert.ToBoolean(value))
                    return row;
            }

            return null;
        }

        /// <summary>
        /// Returns null for a missing row or for a row whose Tag is not a candidate.
        /// </summary>
        private static KavsakTargetIdentity GetIdentity(DataGridViewRow row)
        {
            KavsakTargetCandidate candidate = row == null ? null : row.Tag as KavsakTargetCandidate;
            return candidate == null ? null : candidate.ToIdentity();
        }

        /// <summary>
        /// Requires the same target type and equal subassembly, logical and display names, ignoring
        /// case. Two null names count as equal, and a null argument always gives false.
        /// </summary>
        private static bool CandidateMatchesIdentity(KavsakTargetCandidate candidate, KavsakTargetIdentity identity)
        {
            if (candidate == null || identity == null)
                return false;

            return candidate.TargetType == identity.TargetType &&
                   string.Equals(candidate.SubassemblyName, identity.SubassemblyName, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(candidate.LogicalName, identity.LogicalName, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(candidate.DisplayName, identity.DisplayName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Selects the combo item with this key. If its index is already the selected one, no
        /// change event is raised and the grid is not reloaded.
        /// </summary>
        private void SelectRole(string roleKey)
        {
            for (int i = 0; i < comboRole.Items.Count; i++)
            {
                RoleComboItem item = comboRole.Items[i] as RoleComboItem;
                if (item != null && string.Equals(item.RoleKey, roleKey, StringComparison.OrdinalIgnoreCase))
                {
                    comboRole.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Copies the mapping and both identities into new objects, so edits in the dialog never
        /// change the source instances.
        /// </summary>
        private static KavsakTargetMapping CloneMapping(KavsakTargetMapping source)
        {
            if (source == null)
                return null;

            return new KavsakTargetMapping
            {
                RoleKey = source.RoleKey,
                AssemblyName = source.AssemblyName,
                AssemblyHandle = source.AssemblyHandle,
                HorizontalTarget = CloneIdentity(source.HorizontalTarget),
                ElevationTarget = CloneIdentity(source.ElevationTarget)
            };
        }

        private static KavsakTargetIdentity CloneIdentity(KavsakTargetIdentity source)
        {
            if (source == null)
                return null;

            return new KavsakTargetIdentity
            {
                SubassemblyName = source.SubassemblyName,
                LogicalName = source.LogicalName,
                DisplayName = source.DisplayName,
                TargetType = source.TargetType
            };
        }

        /// <summary>
        /// Pairs a role key with its display text. ToString supplies what the combo shows, while
        /// RoleKey drives every lookup.
        /// </summary>
        private sealed class RoleComboItem
        {
            public string RoleKey { get; private set; }
            public string DisplayName { get; private set; }

            public RoleComboItem(string roleKey, string displayName)
            {
                RoleKey = roleKey;
                DisplayName = displayName;
            }

            public override string ToString()
            {
                return DisplayName;
            }
        }
    }
}
