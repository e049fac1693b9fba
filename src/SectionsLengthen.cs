/*
 * Builds a formula-rule editor inside panel44 of the form and previews parsed rules in two grids,
 * one for the left rule text (textBox13 → dataGridView1) and one for the right (textBox14 →
 * dataGridView2). InitializeRulePanelV2 must run first: it creates the parser and every runtime
 * control, and the other methods null-check those before use. Each text edit clears the status
 * label and re-parses both sides, and each parsed node is flattened recursively into rows with
 * dotted step paths. LayoutRulePanelV2 positions everything from measured label widths on every
 * panel resize, and a parse failure becomes a single diagnostic row instead of an exception.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using _valmeTia.KesitDuzenleme.Rules;

namespace _valmeTia
{
    public partial class SectionsLengthen : System.Windows.Forms.Form
    {
        /// <summary>
        /// Order matters: the parser is created before handlers are attached, controls are created
        /// before the first layout, and the preview is refreshed last so it reads whatever text the
        /// boxes already hold.
        /// </summary>
        private void InitializeRulePanelV2()
        {
            // RefreshRulePanelV2 returns early while this is null, so no preview can be drawn
            // before this assignment.
            _kesitKuralParserV2 = new _valmeTia.KesitDuzenleme.Rules.KesitKuralParser();

            // Columns are rebuilt before any row is added, because AppendRuleNodeV2 and
            // RefreshRuleGridV2 add rows positionally in this five-column order.
            ConfigureRuleGridV2(dataGridView1);
            ConfigureRuleGridV2(dataGridView2);

            // SOL ve SAĞ kural metni değiştikçe kolon önizlemesi yenilenir.
            textBox13.TextChanged += ruleTextBoxV2_TextChanged;
            textBox14.TextChanged += ruleTextBoxV2_TextChanged;

            // Runtime controls are only parented here; their locations and sizes are set later in
            // LayoutRulePanelV2.
            _ruleTemplateLabelV2 = new Label();
            _ruleTemplateLabelV2.AutoSize = true;
            _ruleTemplateLabelV2.Text = "Şablon:";
            panel44.Controls.Add(_ruleTemplateLabelV2);

            _ruleTemplateComboV2 = new ComboBox();
            _ruleTemplateComboV2.DropDownStyle = ComboBoxStyle.DropDownList;
            panel44.Controls.Add(_ruleTemplateComboV2);

            _applyRuleTemplateButtonV2 = new Button();
            _applyRuleTemplateButtonV2.Text = "Şablonu Yükle";
            _applyRuleTemplateButtonV2.Click += applyRuleTemplateButtonV2_Click;
            panel44.Controls.Add(_applyRuleTemplateButtonV2);

            _ruleSyntaxLabelV2 = new Label();
            // AutoSize stays off so the layout can give this label a fixed width, and AutoEllipsis
            // trims the syntax hint when it does not fit.
            _ruleSyntaxLabelV2.AutoSize = false;
            _ruleSyntaxLabelV2.Text = "EĞİM@HEDEF   |   FOR(Koşul, True, False)   |   ondalık ayırıcı: .";
            panel44.Controls.Add(_ruleSyntaxLabelV2);

            _applyRuleToExistingButtonV2 = new Button();
            _applyRuleToExistingButtonV2.Text = "İşlem Kesitine Uygula";
            _applyRuleToExistingButtonV2.Click += applyRuleToExistingButtonV2_Click;
            panel44.Controls.Add(_applyRuleToExistingButtonV2);

            _createRuleSectionButtonV2 = new Button();
            _createRuleSectionButtonV2.Text = "Kesit Oluştur";
            _createRuleSectionButtonV2.Click += createRuleSectionButtonV2_Click;
            panel44.Controls.Add(_createRuleSectionButtonV2);

            _ruleCreateNameLabelV2 = new Label();
            _ruleCreateNameLabelV2.AutoSize = true;
            _ruleCreateNameLabelV2.Text = "Yeni kesit:";
            panel44.Controls.Add(_ruleCreateNameLabelV2);

            _ruleCreateNameTextBoxV2 = new TextBox();
            _ruleCreateNameTextBoxV2.Text = "FORMUL_KESIT";
            panel44.Controls.Add(_ruleCreateNameTextBoxV2);

            _ruleStartLabelV2 = new Label();
            _ruleStartLabelV2.AutoSize = true;
            _ruleStartLabelV2.Text = "Başlangıç:";
            panel44.Controls.Add(_ruleStartLabelV2);

            // Item order is significant: ruleStartModeComboV2_SelectedIndexChanged treats index 3
            // ("Sabit kot") as the only mode that needs the elevation box.
            _ruleStartModeComboV2 = new ComboBox();
            _ruleStartModeComboV2.DropDownStyle = ComboBoxStyle.DropDownList;
            _ruleStartModeComboV2.Items.Add("Otomatik (@0 mevcut kesit)");
            _ruleStartModeComboV2.Items.Add("İşlem yüzeyi @0");
            _ruleStartModeComboV2.Items.Add("Referans yüzeyi @0");
            _ruleStartModeComboV2.Items.Add("Sabit kot");
            // The selection is set before the handler is attached, so the handler does not run
            // here; the elevation box is disabled separately below to match mode 0.
            _ruleStartModeComboV2.SelectedIndex = 0;
            _ruleStartModeComboV2.SelectedIndexChanged += ruleStartModeComboV2_SelectedIndexChanged;
            panel44.Controls.Add(_ruleStartModeComboV2);

            _ruleStartElevationLabelV2 = new Label();
            _ruleStartElevationLabelV2.AutoSize = true;
            _ruleStartElevationLabelV2.Text = "Kot:";
            panel44.Controls.Add(_ruleStartElevationLabelV2);

            _ruleStartElevationTextBoxV2 = new TextBox();
            _ruleStartElevationTextBoxV2.TextAlign = HorizontalAlignment.Right;
            _ruleStartElevationTextBoxV2.Enabled = false;
            panel44.Controls.Add(_ruleStartElevationTextBoxV2);

            _ruleActionStatusLabelV2 = new Label();
            _ruleActionStatusLabelV2.AutoSize = false;
            _ruleActionStatusLabelV2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _ruleActionStatusLabelV2.Text = string.Empty;
            panel44.Controls.Add(_ruleActionStatusLabelV2);

            // The Resize handler is attached only after all controls exist. The direct call below
            // provides the initial positions, because no resize may occur before the panel is
            // shown.
            panel44.Resize += rulePanelV2_Resize;
            LayoutRulePanelV2();

            // Kural alanları için hover açıklaması sağlanır.
            _ruleToolTipV2 = new ToolTip();
            string ruleTooltip = "Örnek: -3/2@UT*   veya   FOR(HAS(UT3),(-D@DZ1;-3/2@UT3),(-3/2@UT*))";
            _ruleToolTipV2.SetToolTip(textBox13, ruleTooltip);
            _ruleToolTipV2.SetToolTip(textBox14, ruleTooltip);
            _ruleToolTipV2.SetToolTip(_ruleSyntaxLabelV2, ruleTooltip);
            _ruleToolTipV2.SetToolTip(_applyRuleTemplateButtonV2, "Seçili şablonu yalnız SOL/SAĞ textboxlarına yükler; geometriyi değiştirmez.");
            _ruleToolTipV2.SetToolTip(_applyRuleToExistingButtonV2, "Sağdaki KM listesinde seçili kesitlerin mevcut işlem yüzeyine SOL/SAĞ kurallarını uygular.");
            _ruleToolTipV2.SetToolTip(_createRuleSectionButtonV2, "Sağdaki seçili KM'lerde yeni FORMUL_KESIT profili oluşturur. Mevcut yüzey olması zorunlu değildir; Sabit kot kullanılabilir.");
            _ruleToolTipV2.SetToolTip(_ruleStartModeComboV2, "Yeni kesitin 0 ofset başlangıç kotunun kaynağı.");

            // Templates are loaded after the combo exists. The final refresh fills the grids from
            // any text already in the two boxes.
            LoadRuleTemplatesV2();
            RefreshRulePanelV2();
        }

        private void rulePanelV2_Resize(object sender, EventArgs e)
        {
            LayoutRulePanelV2();
        }

        /// <summary>
        /// Lays out fixed rows at y = 6, 36, 64, 96 and 122, with the grids from y = 144. Two equal
        /// columns are computed from the content width. For example, at the minimum width of 620:
        /// gridWidth = (620 − 8 − 8 − 14) / 2 = 295 and rightColumnLeft = 8 + 295 + 14 = 317.
        /// </summary>
        private void LayoutRulePanelV2()
        {
            // Guards calls made before InitializeRulePanelV2 has created the controls.
            if (panel44 == null || _ruleTemplateComboV2 == null) return;

            // A panel narrower than 620 px is laid out as if it were 620 wide, so the controls
            // keep their minimum sizes instead of shrinking.
            int contentWidth = Math.Max(620, panel44.ClientSize.Width);
            int gridLeft = 8;
            int rightColumnGap = 14;
            int gridWidth = (contentWidth - gridLeft - 8 - rightColumnGap) / 2;
            int rightColumnLeft = gridLeft + gridWidth + rightColumnGap;
            // TextBox'ların solunda kalan çizim etiketleri metinlerine göre
            // daraltılır.
            int templateLabelWidth = MeasureLabelWidthV2(_ruleTemplateLabelV2);
            int ruleSideLabelWidth = MeasureLabelWidthV2(label15);
            int valueSideLabelWidth = MeasureLabelWidthV2(label2);
            int createNameLabelWidth = MeasureLabelWidthV2(_ruleCreateNameLabelV2);
            int startLabelWidth = MeasureLabelWidthV2(_ruleStartLabelV2);
            int startElevationLabelWidth = MeasureLabelWidthV2(_ruleStartElevationLabelV2);

            int firstY = 6;
            SetFixedLabelBoundsV2(_ruleTemplateLabelV2, gridLeft, firstY + 3, templateLabelWidth);
            _ruleTemplateComboV2.Location = new System.Drawing.Point(gridLeft + templateLabelWidth + 6, firstY);
            _ruleTemplateComboV2.Size = new System.Drawing.Size(210, 21);
            _applyRuleTemplateButtonV2.Location = new System.Drawing.Point(_ruleTemplateComboV2.Right + 8, firstY - 1);
            _applyRuleTemplateButtonV2.Size = new System.Drawing.Size(126, 25);
            _ruleSyntaxLabelV2.Location = new System.Drawing.Point(_applyRuleTemplateButtonV2.Right + 10, firstY + 3);
            // The syntax hint stretches to the right content edge but never narrower than 140 px.
            // Past the edge, AutoEllipsis shortens it.
            _ruleSyntaxLabelV2.Size = new System.Drawing.Size(Math.Max(140, contentWidth - gridLeft - _ruleSyntaxLabelV2.Left), 18);
            _ruleSyntaxLabelV2.AutoEllipsis = true;

            int secondY = 36;
            SetFixedLabelBoundsV2(label15, gridLeft, secondY + 3, ruleSideLabelWidth);
            textBox13.Location = new System.Drawing.Point(gridLeft + ruleSideLabelWidth + 6, secondY);
            // The left rule box fills its column after its label, with a floor of 150 px.
            textBox13.Size = new System.Drawing.Size(Math.Max(150, gridWidth - ruleSideLabelWidth - 6), 20);
            SetFixedLabelBoundsV2(label2, rightColumnLeft, secondY + 3, valueSideLabelWidth);
            textBox14.Location = new System.Drawing.Point(rightColumnLeft + valueSideLabelWidth + 6, secondY);
            // The right rule box runs to 8 px short of the content width, so it mirrors the left
            // box but absorbs any odd pixel from the halving above.
            textBox14.Size = new System.Drawing.Size(Math.Max(150, contentWidth - gridLeft - textBox14.Left), 20);

            int actionY = 64;
            _applyRuleToExistingButtonV2.Location = new System.Drawing.Point(gridLeft, actionY);
            _applyRuleToExistingButtonV2.Size = new System.Drawing.Size(164, 26);
            _createRuleSectionButtonV2.Location = new System.Drawing.Point(_applyRuleToExistingButtonV2.Right + 8, actionY);
            _createRuleSectionButtonV2.Size = new System.Drawing.Size(114, 26);

            int createY = 96;
            SetFixedLabelBoundsV2(_ruleCreateNameLabelV2, gridLeft, createY + 3, createNameLabelWidth);
            _ruleCreateNameTextBoxV2.Location = new System.Drawing.Point(gridLeft + createNameLabelWidth + 6, createY);
            _ruleCreateNameTextBoxV2.Size = new System.Drawing.Size(150, 20);
            int startLabelX = _ruleCreateNameTextBoxV2.Right + 16;
            SetFixedLabelBoundsV2(_ruleStartLabelV2, startLabelX, createY + 3, startLabelWidth);
            _ruleStartModeComboV2.Location = new System.Drawing.Point(startLabelX + startLabelWidth + 6, createY);
            _ruleStartModeComboV2.Size = new System.Drawing.Size(230, 21);
            int startElevationLabelX = _ruleStartModeComboV2.Right + 16;
            SetFixedLabelBoundsV2(_ruleStartElevationLabelV2, startElevationLabelX, createY + 3, startElevationLabelWidth);
            _ruleStartElevationTextBoxV2.Location = new System.Drawing.Point(startElevationLabelX + startElevationLabelWidth + 6, createY);
            // The elevation box takes whatever width is left on the row, at least 70 px.
            _ruleStartElevationTextBoxV2.Size = new System.Drawing.Size(Math.Max(70, contentWidth - gridLeft - _ruleStartElevationTextBoxV2.Left), 20);

            _ruleActionStatusLabelV2.Location = new System.Drawing.Point(gridLeft, 122);
            _ruleActionStatusLabelV2.Size = new System.Drawing.Size(contentWidth - gridLeft - 8, 18);

            int gridTop = 144;
            // The grids fill the remaining height down to an 8 px bottom margin, at least 92 px.
            // For example, a 300 px tall panel gives 300 − 144 − 8 = 148.
            int gridHeight = Math.Max(92, panel44.ClientSize.Height - gridTop - 8);
            dataGridView1.Location = new System.Drawing.Point(gridLeft, gridTop);
            dataGridView1.Size = new System.Drawing.Size(gridWidth, gridHeight);
            dataGridView2.Location = new System.Drawing.Point(rightColumnLeft, gridTop);
            dataGridView2.Size = new System.Drawing.Size(gridWidth, gridHeight);
        }

        /// <summary>
        /// Returns the single-line, unpadded text width plus 2 px, so a label is just wide enough
        /// for its text. A null label or empty text still yields at least 1.
        /// </summary>
        private int MeasureLabelWidthV2(Label label)
        {
            if (label == null) return 1;

            // The width bound is int.MaxValue, so the text is never wrapped and the measured width
            // is its full single-line length.
            System.Drawing.Size measured = TextRenderer.MeasureText(
                label.Text ?? string.Empty,
                label.Font,
                new System.Drawing.Size(int.MaxValue, 24),
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);

            return Math.Max(1, measured.Width + 2);
        }

        /// <summary>
        /// Switching AutoSize off is what makes the measured width stick, including for the
        /// designer labels label15 and label2. Height is fixed at 18 with text centred vertically
        /// against 20–21 px inputs.
        /// </summary>
        private void SetFixedLabelBoundsV2(Label label, int x, int y, int width)
        {
            if (label == null) return;
            label.AutoSize = false;
            label.Location = new System.Drawing.Point(x, y);
            label.Size = new System.Drawing.Size(width, 18);
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        }

        /// <summary>
        /// Makes the grid a read-only, single-row-select display. Only the Detail column fills the
        /// leftover width; the other columns have fixed widths.
        /// </summary>
        private void ConfigureRuleGridV2(DataGridView grid)
        {
            grid.Columns.Clear();
            grid.Rows.Clear();
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.Columns.Add("Path", "Adım");
            grid.Columns.Add("Type", "Tip");
            grid.Columns.Add("Definition", "Tanım");
            grid.Columns.Add("Detail", "Çözüm");
            grid.Columns.Add("Status", "Durum");
            grid.Columns[0].Width = 48;
            grid.Columns[1].Width = 58;
            grid.Columns[2].Width = 118;
            grid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns[4].Width = 58;
        }

        /// <summary>
        /// Each item pairs a left and a right rule string. The first item is preselected, but
        /// nothing reaches the text boxes until the load button is pressed.
        /// </summary>
        private void LoadRuleTemplatesV2()
        {
            _ruleTemplateComboV2.Items.Clear();
            _ruleTemplateComboV2.Items.Add(new RuleTemplateItemV2 { Name = "Doğal şev 3/2", Sol = "-3/2@UT*", Sag = "-3/2@UT*" });
            _ruleTemplateComboV2.Items.Add(new RuleTemplateItemV2 { Name = "Deverle hedefe", Sol = "LLO@UT*", Sag = "RLO@UT*" });
            _ruleTemplateComboV2.Items.Add(new RuleTemplateItemV2 { Name = "8 m platform %2", Sol = "-2%@O8", Sag = "-2%@O8" });
            _ruleTemplateComboV2.Items.Add(new RuleTemplateItemV2 { Name = "Boş kesit 8 m %2", Sol = "-2%@O8", Sag = "-2%@O8" });
            _ruleTemplateComboV2.Items.Add(new RuleTemplateItemV2 { Name = "1 m kademe + 3/2", Sol = "-D@DZ1;-3/2@UT*", Sag = "-D@DZ1;-3/2@UT*" });
            _ruleTemplateComboV2.Items.Add(new RuleTemplateItemV2 { Name = "Koşullu UT3", Sol = "FOR(HAS(UT3),(-D@DZ1;-3/2@UT3),(-3/2@UT*))", Sag = "FOR(HAS(UT3),(-D@DZ1;-3/2@UT3),(-3/2@UT*))" });
            if (_ruleTemplateComboV2.Items.Count > 0) _ruleTemplateComboV2.SelectedIndex = 0;
        }

        /// <summary>
        /// Assigning Text raises TextChanged when the value differs, and that handler blanks the
        /// status label. The status is therefore set after both assignments so "Şablon yüklendi"
        /// stays visible.
        /// </summary>
        private void applyRuleTemplateButtonV2_Click(object sender, EventArgs e)
        {
            RuleTemplateItemV2 item = _ruleTemplateComboV2.SelectedItem as RuleTemplateItemV2;
            // With no selection, or an item of another type, nothing is loaded and the status is
            // left unchanged.
            if (item == null) return;
            textBox13.Text = item.Sol;
            textBox14.Text = item.Sag;
            SetRuleActionStatusV2("Şablon yüklendi");
        }

        /// <summary>
        /// The elevation box is enabled only for index 3. Switching back to any other mode disables
        /// it but keeps its text.
        /// </summary>
        private void ruleStartModeComboV2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_ruleStartElevationTextBoxV2 != null)
                _ruleStartElevationTextBoxV2.Enabled = _ruleStartModeComboV2 != null && _ruleStartModeComboV2.SelectedIndex == 3;
        }

        /// <summary>
        /// Shared by both rule boxes. Any edit clears the previous action message and re-parses
        /// both sides, not just the one that changed.
        /// </summary>
        private void ruleTextBoxV2_TextChanged(object sender, EventArgs e)
        {
            SetRuleActionStatusV2(string.Empty);
            RefreshRulePanelV2();
        }

        private void SetRuleActionStatusV2(string text)
        {
            if (_ruleActionStatusLabelV2 != null) _ruleActionStatusLabelV2.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Both grids are rebuilt together, so the left and right previews always reflect the
        /// current text of both boxes.
        /// </summary>
        private void RefreshRulePanelV2()
        {
            if (_kesitKuralParserV2 == null) return;
            RefreshRuleGridV2(textBox13.Text, dataGridView1);
            RefreshRuleGridV2(textBox14.Text, dataGridView2);
        }

        /// <summary>
        /// Old rows are cleared first. Blank or whitespace-only text leaves an empty grid, and any
        /// exception from Parse becomes one row with path "!", the raw text as the definition and
        /// the exception message as the detail.
        /// </summary>
        private void RefreshRuleGridV2(string text, DataGridView grid)
        {
            grid.Rows.Clear();
            if (string.IsNullOrWhiteSpace(text)) return;

            try
            {
                KesitKuralNode root = _kesitKuralParserV2.Parse(text);
                // The root step path starts at "1" with no branch label. AppendRuleNodeV2 extends
                // the path as it descends.
                AppendRuleNodeV2(grid, root, "1", string.Empty);
            }
            catch (System.Exception ex)
            {
                // Çözümleme hatasında yalnız tanılama satırı görünür.
                grid.Rows.Add("!", "HATA", text, ex.Message, "HATA");
            }
        }

        /// <summary>
        /// Flattens the rule tree depth-first into rows. Groups add no row of their own, and each
        /// child is numbered under the parent path. A conditional adds a FOR row, then recurses
        /// into the true side with suffix ".T" and the false side with ".F". For example, a true
        /// side that is a two-step group yields "1.T.1" and "1.T.2". The branch label passes
        /// through groups, but a nested conditional replaces it with its own TRUE/FALSE.
        /// </summary>
        private void AppendRuleNodeV2(DataGridView grid, KesitKuralNode node, string path, string branch)
        {
            KesitKuralGrubuNode group = node as KesitKuralGrubuNode;
            if (group != null)
            {
                for (int i = 0; i < group.Adimlar.Count; i++)
                {
                    // A group with a single step keeps the parent path, so a lone rule shows as
                    // "1" rather than "1.1".
                    string childPath = group.Adimlar.Count == 1 ? path : path + "." + (i + 1);
                    AppendRuleNodeV2(grid, group.Adimlar[i], childPath, branch);
                }
                return;
            }

            KesitKosulluNode conditional = node as KesitKosulluNode;
            if (conditional != null)
            {
                string comparison = conditional.Kosul != null ? conditional.Kosul.RawText : string.Empty;
                // The FOR row shows the condition's raw text. A null condition gives an empty
                // definition but the row is still marked OK.
                grid.Rows.Add(path, "FOR", comparison, "Koşula göre yalnız TRUE veya FALSE dalı çalışır", "OK");
                AppendRuleNodeV2(grid, conditional.TrueCase, path + ".T", "TRUE");
                AppendRuleNodeV2(grid, conditional.FalseCase, path + ".F", "FALSE");
                return;
            }

            KesitIslemNode process = node as KesitIslemNode;
            if (process != null)
            {
                string definition = DescribeSlopeV2(process.Egim) + "  →  " + DescribeTargetV2(process.Hedef);
                // Process rows inside a conditional are prefixed with their branch, such as "TRUE:
                // …", so both alternatives can be told apart in one flat list.
                if (!string.IsNullOrEmpty(branch)) definition = branch + ": " + definition;
                grid.Rows.Add(path, "İŞLEM", process.RawText, definition, "OK");
                return;
            }

            // Reached for a null child or a node type not handled above. The row gets "?" and
            // HATA, but recursion over its siblings continues.
            grid.Rows.Add(path, "?", node != null ? node.RawText : string.Empty, "Tanınmayan kural düğümü", "HATA");
        }

        /// <summary>
        /// Turns a parsed slope into readable text. Numbers use default ToString, so the decimal
        /// separator follows the current culture rather than the "." used in the rule syntax.
        /// </summary>
        private string DescribeSlopeV2(KesitEgimTanimi slope)
        {
            if (slope == null) return "Eğim yok";
            switch (slope.Tip)
            {
                case KesitEgimTipi.Yuzde:
                    return (slope.Sign < 0 ? "-" : "+") + slope.Value1 + "%";
                case KesitEgimTipi.YatayDusey:
                    // The ratio is Sign × Value2 / Value1, with Value1 = 0 shown as 0 instead of
                    // dividing by zero. For example, Value1 3, Value2 2 and Sign −1 display "3Y/2D
                    // (dZ/dX=-0.666667)".
                    double run = slope.Value1 == 0 ? 0 : slope.Sign * slope.Value2 / slope.Value1;
                    return slope.Value1 + "Y/" + slope.Value2 + "D (dZ/dX=" + run.ToString("0.######") + ")";
                case KesitEgimTipi.Dever:
                    // Dever slopes are shown only by token here. Their value depends on the active
                    // chainage and is not resolved in this preview.
                    return "Dever " + slope.Token + " (aktif KM'de çözülecek)";
                case KesitEgimTipi.Dikey:
                    return (slope.Sign < 0 ? "-" : "+") + "D (epsilon ile)";
                default:
                    return slope.Token;
            }
        }

        /// <summary>
        /// Turns a parsed target into readable text. Any unlisted kind falls back to its raw token.
        /// </summary>
        private string DescribeTargetV2(KesitHedefTanimi target)
        {
            if (target == null) return "Hedef yok";
            switch (target.Tip)
            {
                case KesitHedefTipi.Ofset:
                    return "Ofset " + target.Value;
                case KesitHedefTipi.Mesafe:
                    return "Uçtan " + target.Value + " m";
                case KesitHedefTipi.Referans:
                    return "Referans yüzey";
                case KesitHedefTipi.YuzeySirasi:
                    return "UT" + target.SourceOrder;
                case KesitHedefTipi.IlkUygunYuzey:
                    return "İlk uygun yüzey (UT*)";
                case KesitHedefTipi.YuzeyListesi:
                    // Surface orders are joined with commas. For example, orders 1 and 3 give
                    // "UT[1,3]", and an empty list gives "UT[]".
                    System.Text.StringBuilder orders = new System.Text.StringBuilder();
                    for (int i = 0; i < target.SourceOrders.Count; i++)
                    {
                        if (i > 0) orders.Append(",");
                        orders.Append(target.SourceOrders[i]);
                    }
                    return "UT[" + orders + "]";
                case KesitHedefTipi.KotFarki:
                    return "ΔZ " + target.Value + " m";
                default:
                    return target.Token;
            }
        }

        #region >>>Some properties

        private System.Collections.Generic.List<string> F1 { get; set; }

        public string traveller7 { get; set; }
        public string travelleR1 { get; set; }
        public string travelleR2 { get; set; }
        public string travelleR3 { get; set; }
        public string travelleR4 { get; set; }

        #endregion>>>Some properties
    }
}
