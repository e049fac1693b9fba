/*
 * Distributes the closure error of a levelling line between two points of known elevation, and
 * provides the dialog that sets up that run. The dialog lets the user choose all rows or the
 * selected rows, the direction of travel, the start and end known points and the distribution
 * method. It previews the chain through NivelmanAdjustmentService.TryGetRouteEndpoints and, once
 * the user confirms, exposes the choices through its properties with DialogResult.OK. The service
 * turns the rows into RouteLeg entries, checks that each row starts where the previous one ended,
 * and Apply spreads the correction over the legs. The dialog never writes to rows; only Apply and
 * ClearCorrections change them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    internal sealed class NivelmanAdjustmentDialog : Form
    {
        /// <summary>
        /// The dialog keeps the caller's lists by reference rather than copying them, and the
        /// constructor replaces a null list with an empty one, so later code never has to check
        /// these fields for null.
        /// </summary>
        private readonly IList<NivelmanOutputRow> _allRows;
        private readonly IList<NivelmanOutputRow> _selectedRows;
        private readonly IList<NivelmanKnownPoint> _knownPoints;
        private readonly RadioButton rbAllRows;
        private readonly RadioButton rbSelectedRows;
        private readonly CheckBox chkReverse;
        private readonly ComboBox cmbStartPoint;
        private readonly ComboBox cmbEndPoint;
        private readonly ComboBox cmbMethod;
        private readonly Label lblRoute;
        private readonly Label lblInfo;
        private readonly Button btnApply;
        private readonly Button btnClear;
        private readonly Button btnCancel;

        /// <summary>
        /// These result properties are set only by the button handlers, so they keep their default
        /// values until Apply or Clear is pressed.
        /// </summary>
        internal bool ClearCorrectionsRequested { get; private set; }
        internal bool ReverseRoute { get; private set; }
        internal NivelmanKnownPoint StartPoint { get; private set; }
        internal NivelmanKnownPoint EndPoint { get; private set; }
        internal NivelmanAdjustmentDistributionMethod DistributionMethod { get; private set; }
        /// <summary>
        /// The selected rows win only when their radio button is checked and the list is non-empty,
        /// so an empty selection always falls back to the whole table.
        /// </summary>
        internal IList<NivelmanOutputRow> RouteRows
        {
            get
            {
                if (rbSelectedRows.Checked && _selectedRows != null && _selectedRows.Count > 0)
                    return _selectedRows;

                return _allRows;
            }
        }

        internal NivelmanAdjustmentDialog(
            IList<NivelmanOutputRow> allRows,
            IList<NivelmanOutputRow> selectedRows,
            IList<NivelmanKnownPoint> knownPoints)
        {
            _allRows = allRows ?? new List<NivelmanOutputRow>();
            _selectedRows = selectedRows ?? new List<NivelmanOutputRow>();
            _knownPoints = knownPoints ?? new List<NivelmanKnownPoint>();

            Text = "Nivelman Kot Hatası Dağıtımı";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(650, 430);

            TableLayoutPanel main = new TableLayoutPanel();
            main.Dock = DockStyle.Fill;
            main.Padding = new Padding(14);
            main.ColumnCount = 2;
            main.RowCount = 9;
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            FlowLayoutPanel scopePanel = new FlowLayoutPanel();
            scopePanel.Dock = DockStyle.Fill;
            scopePanel.FlowDirection = FlowDirection.LeftToRight;
            scopePanel.WrapContents = false;

            rbAllRows = new RadioButton();
            rbAllRows.Text = "Tüm tablo";
            rbAllRows.AutoSize = true;
            // A single selected row cannot form a useful chain on its own, so the selection scope
            // is preselected only when more than one row is selected. With exactly one row, the
            // option is enabled but stays unchecked.
            rbAllRows.Checked = _selectedRows.Count <= 1;

            rbSelectedRows = new RadioButton();
            rbSelectedRows.Text = "Seçili satırlar (" + _selectedRows.Count.ToString() + ")";
            rbSelectedRows.AutoSize = true;
            rbSelectedRows.Enabled = _selectedRows.Count > 0;
            // The two conditions exclude each other, so exactly one radio button starts checked
            // before both are placed in the same panel.
            rbSelectedRows.Checked = _selectedRows.Count > 1;

            scopePanel.Controls.Add(rbAllRows);
            scopePanel.Controls.Add(rbSelectedRows);

            chkReverse = new CheckBox();
            chkReverse.Text = "Zinciri ters yönde kullan";
            chkReverse.AutoSize = true;

            lblRoute = new Label();
            lblRoute.Dock = DockStyle.Fill;
            lblRoute.AutoSize = false;
            lblRoute.TextAlign = ContentAlignment.MiddleLeft;
            lblRoute.Font = new Font(Font, FontStyle.Bold);

            cmbStartPoint = CreatePointCombo();
            cmbEndPoint = CreatePointCombo();

            cmbMethod = new ComboBox();
            cmbMethod.Dock = DockStyle.Fill;
            cmbMethod.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMethod.Items.Add("Mesafeye orantılı");
            cmbMethod.Items.Add("Bağlara eşit");
            cmbMethod.SelectedIndex = 0;

            lblInfo = new Label();
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.AutoSize = false;
            lblInfo.TextAlign = ContentAlignment.MiddleLeft;
            lblInfo.ForeColor = Color.DarkSlateGray;
            lblInfo.Text =
                "Gidiş ve dönüş birlikte varsa, hat yönündeki dH değeri " +
                "(dH gidiş - dH dönüş) / 2 olarak alınır. Başlangıç ve bitiş aynı sabit nokta olabilir.";

            FlowLayoutPanel actionPanel = new FlowLayoutPanel();
            actionPanel.Dock = DockStyle.Fill;
            // With right-to-left flow the first control added sits at the far right, so Apply
            // appears rightmost and Cancel leftmost.
            actionPanel.FlowDirection = FlowDirection.RightToLeft;
            actionPanel.WrapContents = false;

            btnApply = new Button();
            btnApply.Text = "Hata Dağıt";
            btnApply.Width = 105;
            btnApply.Height = 30;

            btnClear = new Button();
            btnClear.Text = "Düzeltmeleri Temizle";
            btnClear.Width = 145;
            btnClear.Height = 30;

            btnCancel = new Button();
            btnCancel.Text = "Vazgeç";
            btnCancel.Width = 90;
            btnCancel.Height = 30;
            btnCancel.DialogResult = DialogResult.Cancel;

            actionPanel.Controls.Add(btnApply);
            actionPanel.Controls.Add(btnClear);
            actionPanel.Controls.Add(btnCancel);

            // Each AddRow call puts the caption in column 0 and the editor in column 1 of the
            // given row. Rows 6 and 8 instead span both columns, holding the info text and the
            // buttons.
            AddRow(main, 0, "Kapsam", scopePanel);
            AddRow(main, 1, "Yön", chkReverse);
            AddRow(main, 2, "Nivelman hattı", lblRoute);
            AddRow(main, 3, "Başlangıç sabit noktası", cmbStartPoint);
            AddRow(main, 4, "Bitiş sabit noktası", cmbEndPoint);
            AddRow(main, 5, "Hata dağıtım yöntemi", cmbMethod);

            main.Controls.Add(lblInfo, 0, 6);
            main.SetColumnSpan(lblInfo, 2);

            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            // Row 7 is the only percentage row, so it absorbs the leftover height and keeps the
            // button row pinned to the bottom.
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            main.Controls.Add(actionPanel, 0, 8);
            main.SetColumnSpan(actionPanel, 2);

            Controls.Add(main);

            AcceptButton = btnApply;
            CancelButton = btnCancel;

            // Handlers are attached only after the initial Checked values are set, so construction
            // does not trigger previews before the combos are filled.
            rbAllRows.CheckedChanged += ScopeChanged;
            rbSelectedRows.CheckedChanged += ScopeChanged;
            chkReverse.CheckedChanged += ScopeChanged;
            btnApply.Click += BtnApply_Click;
            btnClear.Click += BtnClear_Click;

            // The combos must be filled before the preview runs, because the preview's
            // auto-selection searches the combo items by name.
            BindKnownPoints();
            UpdateRoutePreview(true);
        }

        private ComboBox CreatePointCombo()
        {
            ComboBox combo = new ComboBox();
            combo.Dock = DockStyle.Fill;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            return combo;
        }

        /// <summary>
        /// The same NivelmanKnownPoint instances go into both combos, so either combo's
        /// SelectedItem can be compared with the route endpoints by its Name.
        /// </summary>
        private void BindKnownPoints()
        {
            cmbStartPoint.Items.Clear();
            cmbEndPoint.Items.Clear();

            foreach (NivelmanKnownPoint point in _knownPoints)
            {
                cmbStartPoint.Items.Add(point);
                cmbEndPoint.Items.Add(point);
            }
        }

        /// <summary>
        /// Switching radio buttons raises CheckedChanged on both of them, so the preview runs
        /// twice. Each run recomputes from scratch and replaces any manual choice in the combos
        /// with the route's own endpoints.
        /// </summary>
        private void ScopeChanged(object sender, EventArgs e)
        {
            UpdateRoutePreview(true);
        }

        /// <summary>
        /// The whole chain is revalidated on every call. A broken chain shows the service's message
        /// in red and disables Apply, and the combos keep their previous selection.
        /// </summary>
        private void UpdateRoutePreview(bool autoSelectPoints)
        {
            string start;
            string end;
            string message;
            bool ok = NivelmanAdjustmentService.TryGetRouteEndpoints(
                RouteRows,
                chkReverse.Checked,
                out start,
                out end,
                out message);

            if (!ok)
            {
                lblRoute.Text = message;
                lblRoute.ForeColor = Color.DarkRed;
                btnApply.Enabled = false;
                return;
            }

            // Shows the route as, for example, "A → D  (3 bağ)", where the number is the count of
            // rows in the current scope.
            lblRoute.Text = start + " → " + end + "  (" + RouteRows.Count.ToString() + " bağ)";
            lblRoute.ForeColor = Color.DarkGreen;
            btnApply.Enabled = true;

            if (autoSelectPoints)
            {
                SelectPointByName(cmbStartPoint, start);
                SelectPointByName(cmbEndPoint, end);
            }
        }

        /// <summary>
        /// The selection is cleared first, so when no known point matches, nothing stays selected
        /// and BtnApply_Click later reports a missing point. Names are trimmed and compared
        /// ordinally without case, and the first matching item wins when names repeat.
        /// </summary>
        private static void SelectPointByName(ComboBox combo, string pointName)
        {
            combo.SelectedIndex = -1;

            for (int i = 0; i < combo.Items.Count; i++)
            {
                NivelmanKnownPoint item = combo.Items[i] as NivelmanKnownPoint;
                if (item == null)
                    continue;

                if (string.Equals(Normalize(item.Name), Normalize(pointName), StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Validation runs again here rather than trusting the preview, and every failure returns
        /// early, leaving DialogResult unset so the dialog stays open.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            string routeStart;
            string routeEnd;
            string message;
            if (!NivelmanAdjustmentService.TryGetRouteEndpoints(
                RouteRows,
                chkReverse.Checked,
                out routeStart,
                out routeEnd,
                out message))
            {
                MessageBox.Show(this, message, "Nivelman zinciri", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            NivelmanKnownPoint selectedStart = cmbStartPoint.SelectedItem as NivelmanKnownPoint;
            NivelmanKnownPoint selectedEnd = cmbEndPoint.SelectedItem as NivelmanKnownPoint;

            if (selectedStart == null)
            {
                MessageBox.Show(this, "Başlangıç sabit noktası seçilmedi. Rasat Yönetimi içindeki Sabit-Yaklaşık Koordinatlar listesini kontrol edin.", "Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (selectedEnd == null)
            {
                MessageBox.Show(this, "Bitiş sabit noktası seçilmedi. Rasat Yönetimi içindeki Sabit-Yaklaşık Koordinatlar listesini kontrol edin.", "Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // A selected point must be the actual first or last point of the chain. The combos
            // only confirm which known points carry the elevations, and cannot redefine where the
            // route begins or ends.
            if (!string.Equals(Normalize(selectedStart.Name), Normalize(routeStart), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Seçilen başlangıç sabit noktası nivelman hattının ilk noktasıyla aynı değil.\r\nHat başlangıcı: " + routeStart, "Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (!string.Equals(Normalize(selectedEnd.Name), Normalize(routeEnd), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Seçilen bitiş sabit noktası nivelman hattının son noktasıyla aynı değil.\r\nHat bitişi: " + routeEnd, "Nivelman", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            ClearCorrectionsRequested = false;
            ReverseRoute = chkReverse.Checked;
            StartPoint = selectedStart;
            EndPoint = selectedEnd;
            // Index 1 maps to EqualPerLeg, and any other index, including the default 0, maps to
            // DistanceProportional. This mapping must follow the order of the items added to
            // cmbMethod.
            DistributionMethod = cmbMethod.SelectedIndex == 1
                ? NivelmanAdjustmentDistributionMethod.EqualPerLeg
                : NivelmanAdjustmentDistributionMethod.DistanceProportional;

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// This path also closes with OK but sets only the flag and the direction, leaving
        /// StartPoint, EndPoint and DistributionMethod untouched. A caller must therefore check
        /// ClearCorrectionsRequested before using those properties.
        /// </summary>
        private void BtnClear_Click(object sender, EventArgs e)
        {
            ClearCorrectionsRequested = true;
            ReverseRoute = chkReverse.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static string Normalize(string value)
        {
            return value == null ? string.Empty : value.Trim();
        }

        /// <summary>
        /// The top margin of 6 pushes each editor down so it lines up with its vertically centred
        /// caption.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, int rowIndex, string labelText, Control control)
        {
            Label label = new Label();
            label.Text = labelText;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;

            control.Margin = new Padding(3, 6, 3, 3);

            layout.Controls.Add(label, 0, rowIndex);
            layout.Controls.Add(control, 1, rowIndex);
        }
    }

    internal sealed class NivelmanKnownPoint
    {
        internal string Name { get; set; }
        internal double Elevation { get; set; }

        internal NivelmanKnownPoint()
        {
            Name = string.Empty;
        }

        /// <summary>
        /// The combo boxes display this text. A point named A with elevation 100.5 shows as "A
        /// [100.5000]", using the current culture's decimal separator.
        /// </summary>
        public override string ToString()
        {
            return Name + "  [" + Elevation.ToString("F4") + "]";
        }
    }

    /// <summary>
    /// The default Success value is false, so every early return in Apply reports failure, and only
    /// Message carries the reason.
    /// </summary>
    internal sealed class NivelmanAdjustmentResult
    {
        internal bool Success { get; set; }
        internal string Message { get; set; }
        internal string StartPoint { get; set; }
        internal string EndPoint { get; set; }
        internal int LegCount { get; set; }
        internal double StartElevation { get; set; }
        internal double KnownEndElevation { get; set; }
        internal double ObservedEndElevation { get; set; }
        internal double ClosureError { get; set; }
        internal double TotalCorrection { get; set; }
        internal double TotalDistance { get; set; }

        internal NivelmanAdjustmentResult()
        {
            Message = string.Empty;
            StartPoint = string.Empty;
            EndPoint = string.Empty;
        }
    }

    internal static class NivelmanAdjustmentService
    {
        /// <summary>
        /// Apply changes no row until the route is built and the distance check passes, so a failed
        /// call leaves earlier corrections in place. After that, the correction is closure error
        /// with its sign reversed. Each leg except the last gets its share by distance or equally,
        /// and the last leg takes whatever is left, so the shares always sum to the full
        /// correction.
        /// </summary>
        internal static NivelmanAdjustmentResult Apply(
            IList<NivelmanOutputRow> sourceRows,
            bool reverseRoute,
            double startElevation,
            double knownEndElevation,
            NivelmanAdjustmentDistributionMethod method)
        {
            NivelmanAdjustmentResult result = new NivelmanAdjustmentResult();

            if (sourceRows == null || sourceRows.Count == 0)
            {
                result.Message = "Dengelenecek nivelman satırı bulunamadı.";
                return result;
            }

            List<RouteLeg> route;
            string routeError;
            if (!TryBuildRoute(sourceRows, reverseRoute, out route, out routeError))
            {
                result.Message = routeError;
                return result;
            }

            // These are the same endpoints that TryGetRouteEndpoints reports. They can be read
            // straight from the first and last rows because TryBuildRoute has already checked that
            // the rows connect.
            string routeStart = reverseRoute
                ? sourceRows[sourceRows.Count - 1].SecondPoint
                : sourceRows[0].FirstPoint;

            string routeEnd = reverseRoute
                ? sourceRows[0].FirstPoint
                : sourceRows[sourceRows.Count - 1].SecondPoint;

            // Worked example: start 100.000, legs of +1.200 over 300 m and -0.500 over 100 m,
            // known end 100.680. The observed end is 100.700, the closure error +0.020, and the
            // total correction -0.020.
            double routeDeltaTotal = route.Sum(x => x.RouteDeltaHeight);
            double totalDistance = route.Sum(x => x.Distance);
            double observedEndElevation = startElevation + routeDeltaTotal;
            double closureError = observedEndElevation - knownEndElevation;
            double totalCorrection = -closureError;

            // Proportional shares divide by totalDistance, so a non-positive total must stop the
            // run before any row is cleared.
            if (method == NivelmanAdjustmentDistributionMethod.DistanceProportional && totalDistance <= 0.0)
            {
                result.Message = "Mesafeye orantılı hata dağıtımı için geçerli toplam mesafe bulunamadı.";
                return result;
            }

            ClearCorrections(sourceRows);

            double currentElevation = startElevation;
            double distributed = 0.0;

            for (int i = 0; i < route.Count; i++)
            {
                RouteLeg leg = route[i];
                double correction;

                // In the example above, the proportional method gives leg 1 -0.020*300/400 =
                // -0.015, and the last leg gets -0.020-(-0.015) = -0.005. Taking the remainder
                // also absorbs floating-point rounding from the equal split.
                if (i == route.Count - 1)
                {
                    correction = totalCorrection - distributed;
                }
                else if (method == NivelmanAdjustmentDistributionMethod.EqualPerLeg)
                {
                    correction = totalCorrection / route.Count;
                }
                else
                {
                    correction = totalCorrection * leg.Distance / totalDistance;
                }

                distributed += correction;

                // The balanced legs give 1.185 and -0.505 in the example, carrying the elevation
                // 100.000 → 101.185 → 100.680, which equals the known end.
                double balancedRouteDelta = leg.RouteDeltaHeight + correction;
                double startBefore;
                // In both branches startBefore ends up as the elevation of the row's own
                // SecondPoint. Going forward, that point is reached after the leg; going in
                // reverse, the leg starts there. So BalancedEndElevation always refers to the
                // SecondPoint of the stored row.
                if (leg.IsReversed)
                {
                    startBefore = currentElevation;
                    currentElevation += balancedRouteDelta;
                }
                else
                {
                    currentElevation += balancedRouteDelta;
                    startBefore = currentElevation;
                }

                // The correction and the dH are turned back into the row's stored direction. For a
                // reversed leg with route dH -1.200 and correction -0.010, the row gets a
                // correction of +0.010 and a balanced dH of 1.200+0.010 = 1.210.
                double originalDirectionDelta = leg.IsReversed ? -correction : correction;
                double originalDeltaBefore = leg.IsReversed ? -leg.RouteDeltaHeight : leg.RouteDeltaHeight;

                // The legs hold the caller's row objects, so these writes land directly in the
                // source rows.
                leg.Row.DistributedCorrection = originalDirectionDelta;
                leg.Row.BalancedDeltaHeight = originalDeltaBefore + originalDirectionDelta;
                leg.Row.BalancedEndElevation = startBefore;
            }

            result.Success = true;
            result.StartPoint = routeStart == null ? string.Empty : routeStart.Trim();
            result.EndPoint = routeEnd == null ? string.Empty : routeEnd.Trim();
            result.LegCount = route.Count;
            result.StartElevation = startElevation;
            result.KnownEndElevation = knownEndElevation;
            result.ObservedEndElevation = observedEndElevation;
            result.ClosureError = closureError;
            result.TotalCorrection = totalCorrection;
            result.TotalDistance = totalDistance;
            result.Message = BuildSuccessMessage(result, method);
            return result;
        }

        /// <summary>
        /// Null entries are skipped instead of failing, so this can clear a partly filled list. All
        /// three nullable fields are reset together, which keeps a row from showing a correction
        /// without its balanced values.
        /// </summary>
        internal static void ClearCorrections(IEnumerable<NivelmanOutputRow> sourceRows)
        {
            if (sourceRows == null)
                return;

            foreach (NivelmanOutputRow row in sourceRows)
            {
                if (row == null)
                    continue;

                row.DistributedCorrection = null;
                row.BalancedDeltaHeight = null;
                row.BalancedEndElevation = null;
            }
        }

        /// <summary>
        /// Builds the full route only to validate it and then discards it, so an endpoint is
        /// returned only when the whole chain is connected and every row has a usable dH and
        /// distance. The out names are trimmed but otherwise kept as written.
        /// </summary>
        internal static bool TryGetRouteEndpoints(
            IList<NivelmanOutputRow> sourceRows,
            bool reverseRoute,
            out string startPoint,
            out string endPoint,
            out string errorMessage)
        {
            startPoint = string.Empty;
            endPoint = string.Empty;
            errorMessage = string.Empty;

            List<RouteLeg> route;
            if (!TryBuildRoute(sourceRows, reverseRoute, out route, out errorMessage))
                return false;

            if (reverseRoute)
            {
                startPoint = NormalizePointName(sourceRows[sourceRows.Count - 1].SecondPoint);
                endPoint = NormalizePointName(sourceRows[0].FirstPoint);
            }
            else
            {
                startPoint = NormalizePointName(sourceRows[0].FirstPoint);
                endPoint = NormalizePointName(sourceRows[sourceRows.Count - 1].SecondPoint);
            }

            return true;
        }

        private static bool TryBuildRoute(
            IList<NivelmanOutputRow> sourceRows,
            bool reverseRoute,
            out List<RouteLeg> route,
            out string errorMessage)
        {
            route = new List<RouteLeg>();
            errorMessage = string.Empty;

            if (sourceRows == null || sourceRows.Count == 0)
            {
                errorMessage = "Dengelenecek nivelman satırı bulunamadı.";
                return false;
            }

            // The declared type is IList, so Reverse here is the LINQ extension. It yields the
            // rows backwards without changing the caller's list.
            IEnumerable<NivelmanOutputRow> orderedRows = reverseRoute
                ? sourceRows.Reverse()
                : sourceRows;

            string expectedStart = null;
            int index = 0;

            // The index counts rows in travel order, so in reverse mode the row reported as the
            // first is the last row of the list.
            foreach (NivelmanOutputRow row in orderedRows)
            {
                index++;

                if (row == null)
                {
                    errorMessage = index.ToString() + ". nivelman satırı boş.";
                    return false;
                }

                // Reversing swaps the roles of the two point names. Rows A→B and B→C travel as C→B
                // and then B→A.
                string routeStart = NormalizePointName(reverseRoute ? row.SecondPoint : row.FirstPoint);
                string routeEnd = NormalizePointName(reverseRoute ? row.FirstPoint : row.SecondPoint);

                if (string.IsNullOrWhiteSpace(routeStart) || string.IsNullOrWhiteSpace(routeEnd))
                {
                    errorMessage = index.ToString() + ". satırda ilk veya ikinci nokta adı boş.";
                    return false;
                }

                // The first row has no expected start. Each later row must begin, after trimming
                // and ignoring case, at the point where the previous row ended.
                if (expectedStart != null && !string.Equals(expectedStart, routeStart, StringComparison.OrdinalIgnoreCase))
                {
                    errorMessage =
                        "Nivelman zinciri " + index.ToString() + ". satırda kesiliyor. " +
                        "Beklenen başlangıç noktası '" + expectedStart + "', bulunan '" + routeStart + "'.";
                    return false;
                }

                double deltaHeight;
                if (!TryGetStoredDirectionMeanDeltaHeight(row, out deltaHeight))
                {
                    errorMessage = routeStart + " → " + routeEnd + " satırında kullanılabilir gidiş veya dönüş dH değeri yok.";
                    return false;
                }

                double distance;
                if (!TryGetMeanDistance(row, out distance))
                {
                    errorMessage = routeStart + " → " + routeEnd + " satırında kullanılabilir mesafe değeri yok.";
                    return false;
                }

                RouteLeg leg = new RouteLeg();
                leg.Row = row;
                leg.IsReversed = reverseRoute;
                // RouteDeltaHeight is always measured in the direction of travel, so summing it
                // over the legs gives the height change from the route start to the route end.
                leg.RouteDeltaHeight = reverseRoute ? -deltaHeight : deltaHeight;
                // The distance helper only accepts positive values, so the Abs call keeps Distance
                // non-negative whatever the source.
                leg.Distance = Math.Abs(distance);
                route.Add(leg);

                expectedStart = routeEnd;
            }

            return true;
        }

        /// <summary>
        /// The return run is measured in the opposite direction, so its sign is flipped. With
        /// forward +1.204 and return -1.198 the mean is (1.204+1.198)/2 = 1.201, and with only a
        /// return of -1.198 the result is +1.198. The row must be non-null, which TryBuildRoute
        /// checks before calling this.
        /// </summary>
        private static bool TryGetStoredDirectionMeanDeltaHeight(NivelmanOutputRow row, out double deltaHeight)
        {
            deltaHeight = 0.0;
            bool hasForward = row.ForwardDeltaHeight.HasValue;
            bool hasReturn = row.ReturnDeltaHeight.HasValue;

            if (hasForward && hasReturn)
            {
                deltaHeight = (row.ForwardDeltaHeight.Value - row.ReturnDeltaHeight.Value) / 2.0;
                return true;
            }

            if (hasForward)
            {
                deltaHeight = row.ForwardDeltaHeight.Value;
                return true;
            }

            if (hasReturn)
            {
                deltaHeight = -row.ReturnDeltaHeight.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Zero or negative distances count as missing. With forward 120 and return 0 the result is
        /// 120, and with 120 and 124 it is 122. If both are missing, the row is rejected.
        /// </summary>
        private static bool TryGetMeanDistance(NivelmanOutputRow row, out double distance)
        {
            distance = 0.0;
            bool hasForward = row.ForwardDistance.HasValue && row.ForwardDistance.Value > 0.0;
            bool hasReturn = row.ReturnDistance.HasValue && row.ReturnDistance.Value > 0.0;

            if (hasForward && hasReturn)
            {
                distance = (row.ForwardDistance.Value + row.ReturnDistance.Value) / 2.0;
                return true;
            }

            if (hasForward)
            {
                distance = row.ForwardDistance.Value;
                return true;
            }

            if (hasReturn)
            {
                distance = row.ReturnDistance.Value;
                return true;
            }

            return false;
        }

        private static string NormalizePointName(string pointName)
        {
            return pointName == null ? string.Empty : pointName.Trim();
        }

        /// <summary>
        /// The signed format always shows the sign, so a closure of +0.02 prints as "+0.0200" and a
        /// correction of -0.02 as "-0.0200". The third section prints zero without a sign.
        /// </summary>
        private static string BuildSuccessMessage(NivelmanAdjustmentResult result, NivelmanAdjustmentDistributionMethod method)
        {
            string methodText = method == NivelmanAdjustmentDistributionMethod.EqualPerLeg
                ? "bağlara eşit"
                : "mesafeye orantılı";

            return
                result.StartPoint + " → " + result.EndPoint + " nivelman hattı dengelendi.\r\n" +
                "Bağ sayısı: " + result.LegCount.ToString() + "\r\n" +
                "Toplam mesafe: " + result.TotalDistance.ToString("F3") + " m\r\n" +
                "Başlangıç kotu: " + result.StartElevation.ToString("F4") + " m\r\n" +
                "Hesaplanan bitiş kotu: " + result.ObservedEndElevation.ToString("F4") + " m\r\n" +
                "Bilinen bitiş kotu: " + result.KnownEndElevation.ToString("F4") + " m\r\n" +
                "Kapanma hatası: " + result.ClosureError.ToString("+0.0000;-0.0000;0.0000") + " m\r\n" +
                "Dağıtılan toplam düzeltme: " + result.TotalCorrection.ToString("+0.0000;-0.0000;0.0000") + " m\r\n" +
                "Dağıtım yöntemi: " + methodText + ".";
        }

        /// <summary>
        /// Every leg of one route shares the same IsReversed value, because TryBuildRoute sets it
        /// from the single reverseRoute flag. Row points to the caller's object, which Apply writes
        /// its results into.
        /// </summary>
        private sealed class RouteLeg
        {
            internal NivelmanOutputRow Row;
            internal bool IsReversed;
            internal double RouteDeltaHeight;
            internal double Distance;
        }
    }
}
