/*
 * Shows a modal dialog where the user picks an active observation set, one of its polygon chains,
 * the chain direction and optional outside fixed points to attach at the start and end. The dialog
 * then stores those choices in the Options object. The constructor builds the layout, fills the
 * control-point lists and then the sets. Selecting a set fills the chains, and selecting a chain
 * refreshes the route preview, which also picks control points whose names match the chain's
 * endpoints. The preview turns the import button on or off. A separate result class carries the
 * imported rows, leg counts and warnings.
 */
using _valmeTia.RasatModulu.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    internal sealed class NivelmanTrigImportDialog : Form
    {
        /// <summary>
        /// Never null: a missing database is replaced with an empty one in the constructor, so
        /// later queries only guard its collections.
        /// </summary>
        private readonly RasatDatabase _database;
        private readonly ComboBox cmbSet;
        private readonly ComboBox cmbChain;
        private readonly ComboBox cmbStartControl;
        private readonly ComboBox cmbEndControl;
        private readonly CheckBox chkReverse;
        private readonly CheckBox chkUseScaleFactor;
        private readonly CheckBox chkReplaceRows;
        private readonly Label lblRoute;
        private readonly Label lblInfo;
        private readonly Button btnImport;
        private readonly Button btnCancel;

        /// <summary>
        /// Filled only by BtnImport_Click; after a cancel it keeps the constructor defaults,
        /// including SetId and ChainId of 0.
        /// </summary>
        internal NivelmanTrigImportOptions Options { get; private set; }

        internal NivelmanTrigImportDialog(RasatDatabase database)
        {
            _database = database ?? new RasatDatabase();
            Options = new NivelmanTrigImportOptions();

            Text = "Trigonometrik Nivelman Zincirini Aktar";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(700, 450);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14),
                ColumnCount = 2,
                RowCount = 9
            };
            // The label column is fixed at 205 px and the input column takes all the remaining
            // width.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            cmbSet = CreateCombo();
            cmbChain = CreateCombo();
            cmbStartControl = CreateCombo();
            cmbEndControl = CreateCombo();
            chkReverse = new CheckBox { Text = "Zinciri ters yönde aktar", AutoSize = true };
            chkUseScaleFactor = new CheckBox
            {
                Text = "Trigonometrik kot farkında orijinal ölçek faktörünü kullan",
                AutoSize = true,
                Checked = true
            };
            chkReplaceRows = new CheckBox
            {
                Text = "Mevcut nivelman satırlarını temizleyip aktar",
                AutoSize = true,
                Checked = true
            };
            lblRoute = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font, FontStyle.Bold)
            };
            lblInfo = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.DarkSlateGray,
                Text = "Poligon zincirindeki her DN-BN bağı için aktif Trimble, YDE veya YMK düşey gözlemleri okunur. İleri ve dönüş değerleri ayrı kolonlara aktarılır. Zincirin ilk veya son noktasına dışarıdaki bir sabit noktadan bağlantı gerekiyorsa başlangıç/bitiş sabit noktasını seçin. Aktarımdan sonra Kot Hatasını Dağıt düğmesiyle aynı ekranda dengeleme yapılır."
            };

            var buttonFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            btnImport = new Button { Text = "Zinciri Aktar", Width = 120, Height = 31 };
            btnCancel = new Button
            {
                Text = "Vazgeç",
                Width = 90,
                Height = 31,
                DialogResult = DialogResult.Cancel
            };
            buttonFlow.Controls.Add(btnImport);
            buttonFlow.Controls.Add(btnCancel);

            AddRow(root, 0, "Rasat Seti", cmbSet);
            AddRow(root, 1, "Poligon Zinciri", cmbChain);
            AddRow(root, 2, "Zincir yönü", chkReverse);
            AddRow(root, 3, "Aktarılacak hat", lblRoute);
            AddRow(root, 4, "Başlangıç sabit bağlantısı", cmbStartControl);
            AddRow(root, 5, "Bitiş sabit bağlantısı", cmbEndControl);
            AddRow(root, 6, "Hesap seçenekleri", chkUseScaleFactor);
            AddRow(root, 7, "Tabloya aktarım", chkReplaceRows);
            root.Controls.Add(lblInfo, 0, 8);
            root.SetColumnSpan(lblInfo, 2);
            // The eight input rows are 42 px each; the ninth row, holding the info text, takes the
            // remaining height.
            for (int i = 0; i < 8; i++) root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                Padding = new Padding(14, 7, 14, 7)
            };
            footer.Controls.Add(buttonFlow);

            // The Fill table is added before the bottom-docked footer, so the footer is docked
            // first and the table fills only the space above it.
            Controls.Add(root);
            Controls.Add(footer);
            // Enter runs the import and Escape cancels; the cancel button's DialogResult closes
            // the form with Cancel without any handler.
            AcceptButton = btnImport;
            CancelButton = btnCancel;

            // Changing the chain or direction passes true because the endpoints may have changed
            // and should be rematched. Changing a control combo passes false so the user's manual
            // choice is not overwritten.
            cmbSet.SelectedIndexChanged += (s, e) => PopulateChains();
            cmbChain.SelectedIndexChanged += (s, e) => RefreshRoutePreview(true);
            chkReverse.CheckedChanged += (s, e) => RefreshRoutePreview(true);
            cmbStartControl.SelectedIndexChanged += (s, e) => RefreshRoutePreview(false);
            cmbEndControl.SelectedIndexChanged += (s, e) => RefreshRoutePreview(false);
            btnImport.Click += BtnImport_Click;

            // Control points must be loaded before the sets. Selecting the first set cascades
            // through PopulateChains into RefreshRoutePreview(true), which can only auto-match
            // endpoints if the control combos are already filled.
            PopulateControlPoints();
            PopulateSets();
        }

        /// <summary>
        /// DropDownList restricts the user to existing items, so SelectedItem is always one of the
        /// choice wrappers or null.
        /// </summary>
        private static ComboBox CreateCombo()
        {
            return new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
        }

        private static void AddRow(TableLayoutPanel layout, int row, string labelText, Control control)
        {
            var label = new Label
            {
                Text = labelText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            // The top and bottom margins roughly centre the control vertically inside its 42 px
            // row.
            control.Margin = new Padding(3, 6, 3, 5);
            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Only active sets with at least one chain carrying their Id are listed, ordered by
        /// DisplayName. Selecting index 0 fires SelectedIndexChanged, which fills the chains. With
        /// no such set, the import button stays disabled and a red message is shown.
        /// </summary>
        private void PopulateSets()
        {
            cmbSet.Items.Clear();
            var sets = _database.Sets == null
                ? new List<RasatSet>()
                : _database.Sets
                    .Where(x => x != null && x.IsActive && _database.PoligonChains != null &&
                                _database.PoligonChains.Any(c => c != null && c.SetId == x.Id))
                    .OrderBy(x => x.DisplayName)
                    .ToList();

            foreach (var set in sets)
            {
                cmbSet.Items.Add(new SetChoice { Set = set });
            }

            if (cmbSet.Items.Count > 0) cmbSet.SelectedIndex = 0;
            else
            {
                lblRoute.Text = "Kayıtlı poligon zinciri bulunan aktif Rasat Seti yok.";
                lblRoute.ForeColor = Color.DarkRed;
                btnImport.Enabled = false;
            }
        }

        /// <summary>
        /// Reloads the chains for the selected set and clears the previous set's chains first.
        /// </summary>
        private void PopulateChains()
        {
            cmbChain.Items.Clear();
            SetChoice choice = cmbSet.SelectedItem as SetChoice;
            if (choice == null || choice.Set == null)
            {
                RefreshRoutePreview(false);
                return;
            }

            // Sorting by IsDefault descending puts the default chain first, then the rest by name.
            // For example, B (default), A and C are listed as B, A, C.
            var chains = _database.PoligonChains == null
                ? new List<RasatPoligonChainDefinition>()
                : _database.PoligonChains
                    .Where(x => x != null && x.SetId == choice.Set.Id)
                    .OrderByDescending(x => x.IsDefault)
                    .ThenBy(x => x.Name)
                    .ToList();

            foreach (var chain in chains)
            {
                cmbChain.Items.Add(new ChainChoice { Chain = chain });
            }

            // Selecting a chain triggers the preview through the chain combo's event. An empty
            // list fires nothing, so the preview is called directly to show the "no chain" state.
            if (cmbChain.Items.Count > 0) cmbChain.SelectedIndex = 0;
            else RefreshRoutePreview(false);
        }

        /// <summary>
        /// Index 0 of both combos is always an empty ControlChoice, meaning no outside connection.
        /// Only active, non-approximate points with a non-blank name are listed. Names that differ
        /// only in case or surrounding spaces collapse to the most recently updated point, with
        /// CreatedAt breaking ties. For example, "K1" updated earlier and "k1 " updated later leave
        /// only the later one.
        /// </summary>
        private void PopulateControlPoints()
        {
            cmbStartControl.Items.Clear();
            cmbEndControl.Items.Clear();
            cmbStartControl.Items.Add(new ControlChoice());
            cmbEndControl.Items.Add(new ControlChoice());

            var controls = _database.ControlPoints == null
                ? new List<RasatControlPoint>()
                : _database.ControlPoints
                    .Where(x => x != null && x.IsActive &&
                                x.PointKind != RasatCoordinatePointKind.Approximate &&
                                !string.IsNullOrWhiteSpace(x.Name))
                    .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(x => x.UpdatedAt).ThenByDescending(x => x.CreatedAt).First())
                    .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

            foreach (RasatControlPoint point in controls)
            {
                cmbStartControl.Items.Add(new ControlChoice { Point = point });
                cmbEndControl.Items.Add(new ControlChoice { Point = point });
            }

            // Setting index 0 fires the combos' events while no chain is selected yet. This
            // briefly shows "no chain" and disables import until PopulateSets runs.
            cmbStartControl.SelectedIndex = 0;
            cmbEndControl.SelectedIndex = 0;
        }

        /// <summary>
        /// Gets the chain's first and last point, in the chosen direction, from the import service.
        /// It shows the selected control names in their place when set. A suffix is added for each
        /// end whose displayed name differs from the chain endpoint. For example, chain A→D with
        /// start control K1 and no end control gives "K1 → D (n zincir bağı + başlangıç
        /// bağlantısı)".
        /// </summary>
        private void RefreshRoutePreview(bool autoSelectExactEndpoints)
        {
            ChainChoice choice = cmbChain.SelectedItem as ChainChoice;
            if (choice == null || choice.Chain == null)
            {
                lblRoute.Text = "Poligon zinciri seçilmedi.";
                lblRoute.ForeColor = Color.DarkRed;
                btnImport.Enabled = false;
                return;
            }

            string start;
            string end;
            if (!NivelmanTrigImportService.TryGetChainEndpoints(choice.Chain, chkReverse.Checked, out start, out end))
            {
                lblRoute.Text = "Seçili zincirde kullanılabilir DN-BN satırı bulunamadı.";
                lblRoute.ForeColor = Color.DarkRed;
                btnImport.Enabled = false;
                return;
            }

            // Only chain or direction changes reach here with true; otherwise the current control
            // selections are kept as they are.
            if (autoSelectExactEndpoints)
            {
                SelectControlPointIfExact(cmbStartControl, start);
                SelectControlPointIfExact(cmbEndControl, end);
            }

            string displayStart = GetSelectedControlName(cmbStartControl);
            string displayEnd = GetSelectedControlName(cmbEndControl);
            if (string.IsNullOrWhiteSpace(displayStart)) displayStart = start;
            if (string.IsNullOrWhiteSpace(displayEnd)) displayEnd = end;

            // The count covers every non-null chain item, not only the usable DN-BN legs checked
            // by the service.
            int count = choice.Chain.Items == null ? 0 : choice.Chain.Items.Count(x => x != null);
            lblRoute.Text = displayStart + " → " + displayEnd +
                            "  (" + count.ToString(CultureInfo.InvariantCulture) + " zincir bağı" +
                            (!SamePoint(displayStart, start) ? " + başlangıç bağlantısı" : string.Empty) +
                            (!SamePoint(displayEnd, end) ? " + bitiş bağlantısı" : string.Empty) +
                            ")";
            lblRoute.ForeColor = Color.DarkGreen;
            btnImport.Enabled = true;
        }

        /// <summary>
        /// Resetting to index 0 first means an endpoint with no matching control point clears any
        /// earlier selection. The loop starts at 1 to skip the empty choice. Each SelectedIndex
        /// change fires the combo's event, which re-enters RefreshRoutePreview with false.
        /// </summary>
        private static void SelectControlPointIfExact(ComboBox combo, string pointName)
        {
            combo.SelectedIndex = 0;
            for (int i = 1; i < combo.Items.Count; i++)
            {
                ControlChoice choice = combo.Items[i] as ControlChoice;
                if (choice == null || choice.Point == null) continue;
                if (SamePoint(choice.Point.Name, pointName))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns an empty string both for the "no connection" item and for no selection; callers
        /// treat empty as no outside connection.
        /// </summary>
        private static string GetSelectedControlName(ComboBox combo)
        {
            ControlChoice choice = combo.SelectedItem as ControlChoice;
            return choice == null || choice.Point == null ? string.Empty : choice.Point.Name.Trim();
        }

        /// <summary>
        /// Both selections are checked again even though the button is enabled only with a valid
        /// chain, then copied into Options. DialogResult is set to OK before Close, so ShowDialog
        /// returns OK.
        /// </summary>
        private void BtnImport_Click(object sender, EventArgs e)
        {
            SetChoice setChoice = cmbSet.SelectedItem as SetChoice;
            ChainChoice chainChoice = cmbChain.SelectedItem as ChainChoice;
            if (setChoice == null || setChoice.Set == null)
            {
                MessageBox.Show(this, "Rasat Seti seçilmedi.", "Trigonometrik Nivelman",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (chainChoice == null || chainChoice.Chain == null)
            {
                MessageBox.Show(this, "Poligon zinciri seçilmedi.", "Trigonometrik Nivelman",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Options.SetId = setChoice.Set.Id;
            Options.ChainId = chainChoice.Chain.Id;
            Options.ReverseChain = chkReverse.Checked;
            Options.StartControlPointName = GetSelectedControlName(cmbStartControl);
            Options.EndControlPointName = GetSelectedControlName(cmbEndControl);
            Options.UseScaleFactor = chkUseScaleFactor.Checked;
            Options.ReplaceExistingRows = chkReplaceRows.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Compares trimmed names ignoring case ordinally, with null treated as empty, so null, ""
        /// and "  " are all equal.
        /// </summary>
        private static bool SamePoint(string first, string second)
        {
            return string.Equals(first == null ? string.Empty : first.Trim(),
                                 second == null ? string.Empty : second.Trim(),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The combos display ToString, so these wrappers set each item's visible text while
        /// keeping the model object.
        /// </summary>
        private sealed class SetChoice
        {
            internal RasatSet Set { get; set; }
            public override string ToString()
            {
                return Set == null ? string.Empty : Set.DisplayName;
            }
        }

        private sealed class ChainChoice
        {
            internal RasatPoligonChainDefinition Chain { get; set; }
            public override string ToString()
            {
                if (Chain == null) return string.Empty;
                // The default chain is prefixed with a star, and a blank name falls back to a
                // generic chain label.
                return (Chain.IsDefault ? "★ " : string.Empty) +
                       (string.IsNullOrWhiteSpace(Chain.Name) ? "Poligon Zinciri" : Chain.Name);
            }
        }

        private sealed class ControlChoice
        {
            internal RasatControlPoint Point { get; set; }
            public override string ToString()
            {
                if (Point == null) return "— Bağlantı ekleme —";
                // Shows the point name with its Z height to four decimals in the user's culture,
                // for example "K1  [123.4567]" with a dot as the decimal separator.
                return Point.Name + "  [" + Point.Z.ToString("F4", CultureInfo.CurrentCulture) + "]";
            }
        }
    }

    /// <summary>
    /// The defaults match the dialog's initial state: no outside connections, scale factor used and
    /// existing rows replaced.
    /// </summary>
    internal sealed class NivelmanTrigImportOptions
    {
        internal int SetId { get; set; }
        internal int ChainId { get; set; }
        internal bool ReverseChain { get; set; }
        internal string StartControlPointName { get; set; }
        internal string EndControlPointName { get; set; }
        internal bool UseScaleFactor { get; set; }
        internal bool ReplaceExistingRows { get; set; }

        internal NivelmanTrigImportOptions()
        {
            StartControlPointName = string.Empty;
            EndControlPointName = string.Empty;
            UseScaleFactor = true;
            ReplaceExistingRows = true;
        }
    }

    /// <summary>
    /// Rows and Warnings start empty and have private setters, so callers add to them but never
    /// replace the lists.
    /// </summary>
    internal sealed class NivelmanTrigImportResult
    {
        internal bool Success { get; set; }
        internal string Message { get; set; }
        internal string SetName { get; set; }
        internal string ChainName { get; set; }
        internal int LegCount { get; set; }
        internal int ForwardLegCount { get; set; }
        internal int ReturnLegCount { get; set; }
        internal List<NivelmanOutputRow> Rows { get; private set; }
        internal List<string> Warnings { get; private set; }

        internal NivelmanTrigImportResult()
        {
            Message = string.Empty;
            SetName = string.Empty;
            ChainName = string.Empty;
            Rows = new List<NivelmanOutputRow>();
            Warnings = new List<string>();
        }
    }
}
