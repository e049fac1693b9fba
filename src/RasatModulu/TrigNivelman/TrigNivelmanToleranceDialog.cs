/*
 * Shows a modal form for editing the tolerance settings of trigonometric levelling, and hands back
 * the edited values through the Settings property. The constructor builds a two-column table of
 * labelled inputs, then fills them with LoadSettings. Lengths are stored in metres but edited in
 * millimetres, so LoadSettings multiplies by 1000 and the OK handler divides by 1000. Settings is
 * replaced with a new object only when OK is pressed; cancelling leaves the cloned starting copy
 * in place.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia.RasatModulu.TrigNivelman
{
    public sealed class TrigNivelmanToleranceDialog : Form
    {
        private readonly NumericUpDown nudAngleSpread;
        private readonly NumericUpDown nudDistanceSpread;
        private readonly NumericUpDown nudReciprocalConstantMm;
        private readonly NumericUpDown nudReciprocalPpm;
        private readonly NumericUpDown nudClosureConstantMm;
        private readonly NumericUpDown nudClosureSqrtKmMm;
        private readonly NumericUpDown nudMinimumReading;
        private readonly ComboBox cmbDistribution;

        /// <summary>
        /// Holds a private copy of the settings until OK is pressed, then holds the newly built
        /// object. The caller reads it after ShowDialog returns.
        /// </summary>
        public TrigNivelmanToleranceSettings Settings { get; private set; }

        public TrigNivelmanToleranceDialog(TrigNivelmanToleranceSettings currentSettings)
        {
            // Cloning means edits never reach the caller's object; a null argument falls back to
            // the defaults. After Cancel, the property still equals this copy.
            Settings = (currentSettings ?? TrigNivelmanToleranceSettings.CreateDefault()).Clone();

            Text = "Trigonometrik Nivelman Ayarları";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(470, 390);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(14);
            layout.ColumnCount = 2;
            // Rows 0–7 hold the input fields, row 8 the note and row 9 the buttons, so all ten
            // rows are used.
            layout.RowCount = 10;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));

            nudAngleSpread = CreateDecimalBox(6, 0.0001m, 1000m);
            nudDistanceSpread = CreateDecimalBox(4, 0.0001m, 1000m);
            // The millimetre boxes use two decimals, so a stored 0.005 m appears as 5.00 mm.
            nudReciprocalConstantMm = CreateDecimalBox(2, 0.10m, 10000m);
            nudReciprocalPpm = CreateDecimalBox(2, 0.10m, 100000m);
            nudClosureConstantMm = CreateDecimalBox(2, 0.10m, 10000m);
            nudClosureSqrtKmMm = CreateDecimalBox(2, 0.10m, 10000m);
            // The reading count is limited to whole numbers from 1 to 100.
            nudMinimumReading = CreateIntegerBox(1, 100);

            cmbDistribution = new ComboBox();
            cmbDistribution.Dock = DockStyle.Fill;
            cmbDistribution.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDistribution.Items.Add("Mesafeye orantılı");
            // Index 0 and index 1 must match the mapping in LoadSettings and btnOk_Click.
            cmbDistribution.Items.Add("Eşit");

            AddRow(layout, 0, "Maks. düşey açı yayılımı (gon)", nudAngleSpread);
            AddRow(layout, 1, "Maks. mesafe yayılımı (m)", nudDistanceSpread);
            AddRow(layout, 2, "İleri-geri sabit tolerans (mm)", nudReciprocalConstantMm);
            AddRow(layout, 3, "İleri-geri mesafe katsayısı (ppm)", nudReciprocalPpm);
            AddRow(layout, 4, "Kapanma sabit tolerans (mm)", nudClosureConstantMm);
            AddRow(layout, 5, "Kapanma sqrt(km) katsayısı (mm)", nudClosureSqrtKmMm);
            AddRow(layout, 6, "Minimum aktif okuma", nudMinimumReading);
            AddRow(layout, 7, "Düzeltme dağıtımı", cmbDistribution);

            Label lblNote = new Label();
            lblNote.AutoSize = false;
            lblNote.Dock = DockStyle.Fill;
            lblNote.Text = "Bu varsayılanlar proje teknik şartnamesi değildir. Kullanılacak toleransları proje standardına göre girin.";
            lblNote.ForeColor = Color.DarkRed;
            lblNote.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            layout.Controls.Add(lblNote, 0, 8);
            layout.SetColumnSpan(lblNote, 2);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Fill;
            // With right-to-left flow the first button added (OK) sits at the far right, with
            // Cancel and Default to its left.
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.WrapContents = false;

            Button btnOk = new Button();
            btnOk.Text = "Tamam";
            btnOk.Width = 90;
            btnOk.Click += btnOk_Click;

            Button btnCancel = new Button();
            btnCancel.Text = "İptal";
            btnCancel.Width = 90;
            // The button's DialogResult closes the modal form with Cancel, and no click handler is
            // needed; the Escape key does the same through CancelButton.
            btnCancel.DialogResult = DialogResult.Cancel;

            Button btnDefault = new Button();
            btnDefault.Text = "Varsayılan";
            btnDefault.Width = 95;
            btnDefault.Click += delegate
            {
                // Only refills the controls; Settings itself changes only if OK is pressed
                // afterwards.
                LoadSettings(TrigNivelmanToleranceSettings.CreateDefault());
            };

            buttonPanel.Controls.Add(btnOk);
            buttonPanel.Controls.Add(btnCancel);
            buttonPanel.Controls.Add(btnDefault);

            layout.Controls.Add(buttonPanel, 0, 9);
            layout.SetColumnSpan(buttonPanel, 2);

            Controls.Add(layout);

            // Enter triggers btnOk_Click, so pressing Enter also builds new Settings.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            LoadSettings(Settings);
        }

        /// <summary>
        /// Builds a new settings object from the current control values, instead of changing the
        /// existing one. Millimetre fields are divided by 1000; for example, 20.00 mm becomes 0.02
        /// m.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            // The ppm, angle and distance values are copied without unit conversion.
            Settings = new TrigNivelmanToleranceSettings
            {
                MaxVerticalAngleSpreadGon = (double)nudAngleSpread.Value,
                MaxDistanceSpreadMeters = (double)nudDistanceSpread.Value,
                ReciprocalConstantMeters = (double)nudReciprocalConstantMm.Value / 1000.0,
                ReciprocalPpm = (double)nudReciprocalPpm.Value,
                ClosureConstantMeters = (double)nudClosureConstantMm.Value / 1000.0,
                ClosureSqrtKmMeters = (double)nudClosureSqrtKmMm.Value / 1000.0,
                MinimumActiveReadingCount = decimal.ToInt32(nudMinimumReading.Value),
                DistributionMethod = cmbDistribution.SelectedIndex == 1
                    ? TrigNivelmanDistributionMethod.Esit
                    : TrigNivelmanDistributionMethod.MesafeyeOrantili
            };

            // Setting DialogResult before Close lets ShowDialog return OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Copies settings into the controls, turning metres into millimetres for the length
        /// fields. Every numeric value passes through SetValue, so out-of-range stored values show
        /// up clamped, not rejected.
        /// </summary>
        private void LoadSettings(TrigNivelmanToleranceSettings settings)
        {
            SetValue(nudAngleSpread, settings.MaxVerticalAngleSpreadGon);
            SetValue(nudDistanceSpread, settings.MaxDistanceSpreadMeters);
            SetValue(nudReciprocalConstantMm, settings.ReciprocalConstantMeters * 1000.0);
            SetValue(nudReciprocalPpm, settings.ReciprocalPpm);
            SetValue(nudClosureConstantMm, settings.ClosureConstantMeters * 1000.0);
            SetValue(nudClosureSqrtKmMm, settings.ClosureSqrtKmMeters * 1000.0);
            SetValue(nudMinimumReading, settings.MinimumActiveReadingCount);
            // Any method other than Esit selects index 0, the proportional option.
            cmbDistribution.SelectedIndex = settings.DistributionMethod == TrigNivelmanDistributionMethod.Esit ? 1 : 0;
        }

        /// <summary>
        /// Decimal boxes always start at a minimum of 0, so negative tolerances cannot be entered.
        /// </summary>
        private static NumericUpDown CreateDecimalBox(int decimalPlaces, decimal increment, decimal maximum)
        {
            NumericUpDown control = new NumericUpDown();
            control.Dock = DockStyle.Fill;
            control.DecimalPlaces = decimalPlaces;
            control.Increment = increment;
            control.Minimum = 0m;
            control.Maximum = maximum;
            control.ThousandsSeparator = true;
            return control;
        }

        /// <summary>
        /// Used only for the reading count; its range makes the later decimal.ToInt32 conversion
        /// exact.
        /// </summary>
        private static NumericUpDown CreateIntegerBox(int minimum, int maximum)
        {
            NumericUpDown control = new NumericUpDown();
            control.Dock = DockStyle.Fill;
            control.DecimalPlaces = 0;
            control.Increment = 1m;
            control.Minimum = minimum;
            control.Maximum = maximum;
            return control;
        }

        /// <summary>
        /// Places the label in column 0 and the control in column 1 of the given row, both filling
        /// their cells.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, int row, string labelText, Control control)
        {
            Label label = new Label();
            label.Text = labelText;
            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            label.AutoSize = false;
            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Turns a double into a value the control accepts. NumericUpDown throws if Value is set
        /// outside Minimum..Maximum, so the value is clamped first.
        /// </summary>
        private static void SetValue(NumericUpDown control, double value)
        {
            decimal decimalValue;
            try
            {
                // Convert.ToDecimal throws OverflowException for NaN, infinities and values beyond
                // the decimal range.
                decimalValue = Convert.ToDecimal(value);
            }
            catch
            {
                // Any value that cannot be converted falls back to the control's minimum, which is
                // 0 for the decimal boxes and 1 for the reading count.
                decimalValue = control.Minimum;
            }

            if (decimalValue < control.Minimum)
                decimalValue = control.Minimum;
            // For example, a stored constant of 15 m becomes 15000 mm and is cut down to the 10000
            // maximum.
            if (decimalValue > control.Maximum)
                decimalValue = control.Maximum;
            control.Value = decimalValue;
        }
    }
}
