/*
 * Collects the numeric settings for the automatic fillet command in a fixed-size modal dialog and
 * turns them into an AutomaticFilletOptions object. The constructor builds bounded spin boxes and
 * a checkbox, lays them out with AddRow, and seeds Options with only the caller's extension
 * length. The OK and Cancel buttons close the form through their DialogResult, and OnFormClosing
 * rebuilds Options from the controls only when the result is OK, so callers read Options after the
 * dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// Otomatik eksik kavşak 3D fillet komutunun tüm sayısal ayarlarını tek ekranda toplar.
    /// </summary>
    internal sealed class AutomaticFilletSettingsDialog : Form
    {
        /// <summary>
        /// Each spin box gets its default and range in the constructor, and every minimum is above
        /// zero, so the values read in OnFormClosing are always positive.
        /// </summary>
        private readonly NumericUpDown _narrowRadius;
        private readonly NumericUpDown _wideRadius;
        private readonly NumericUpDown _angleSplit;
        private readonly NumericUpDown _maximumRoadWidth;
        private readonly NumericUpDown _directionTolerance;
        private readonly CheckBox _reduceRadius;

        public AutomaticFilletOptions Options { get; private set; }

        /// <summary>
        /// The extension length has no control here; it is stored in the initial Options so
        /// OnFormClosing can carry it into the rebuilt object.
        /// </summary>
        public AutomaticFilletSettingsDialog(double extensionLength)
        {
            Text = "Eksik Kavşak Fillet Ayarları";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 250);

            _narrowRadius = CreateNumeric(8.00m, 0.50m, 200.00m, 2);
            _wideRadius = CreateNumeric(15.00m, 0.50m, 200.00m, 2);
            _angleSplit = CreateNumeric(90.00m, 10.00m, 170.00m, 1);
            _maximumRoadWidth = CreateNumeric(40.00m, 1.00m, 500.00m, 2);
            _directionTolerance = CreateNumeric(5.00m, 0.50m, 20.00m, 1);
            _reduceRadius = new CheckBox { Text = "Yarıçap sığmazsa küçült", AutoSize = true, Checked = true };

            // Rows sit 34 pixels apart starting at 18, which leaves room for the checkbox at 190
            // and the buttons at 215 inside the 250-pixel client height.
            AddRow("Dar açı yarıçapı (m)", _narrowRadius, 18);
            AddRow("Geniş açı yarıçapı (m)", _wideRadius, 52);
            AddRow("Açı ayrım değeri (°)", _angleSplit, 86);
            AddRow("Maksimum yol genişliği (m)", _maximumRoadWidth, 120);
            AddRow("Paralel yön toleransı (°)", _directionTolerance, 154);
            _reduceRadius.Location = new Point(18, 190);
            Controls.Add(_reduceRadius);

            Button ok = new Button { Text = "Tamam", DialogResult = DialogResult.OK, Location = new Point(192, 215), Size = new Size(75, 27) };
            Button cancel = new Button { Text = "İptal", DialogResult = DialogResult.Cancel, Location = new Point(273, 215), Size = new Size(75, 27) };
            Controls.Add(ok);
            Controls.Add(cancel);
            // AcceptButton and CancelButton let Enter and Escape close the dialog with the
            // matching result.
            AcceptButton = ok;
            CancelButton = cancel;

            Options = new AutomaticFilletOptions { ExtensionLength = extensionLength };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any result other than OK leaves Options as the constructor's object, which holds
            // only the extension length set there.
            if (DialogResult == DialogResult.OK)
            {
                // NumericUpDown values are decimal, so each is converted to double; the output
                // layer name and color are fixed here rather than taken from a control.
                Options = new AutomaticFilletOptions
                {
                    NarrowAngleRadius = Convert.ToDouble(_narrowRadius.Value),
                    WideAngleRadius = Convert.ToDouble(_wideRadius.Value),
                    AngleSplitDegrees = Convert.ToDouble(_angleSplit.Value),
                    MaximumRoadWidth = Convert.ToDouble(_maximumRoadWidth.Value),
                    ParallelDirectionToleranceDegrees = Convert.ToDouble(_directionTolerance.Value),
                    ExtensionLength = Options.ExtensionLength,
                    ReduceRadiusToFit = _reduceRadius.Checked,
                    OutputLayerName = "1E1_KAVSAK_TARGET",
                    OutputLayerColorIndex = 6
                };
            }
            base.OnFormClosing(e);
        }

        private void AddRow(string labelText, Control control, int y)
        {
            // The label is shifted 4 pixels down so its text lines up with the 22-pixel-high
            // control beside it.
            Label label = new Label { Text = labelText, AutoSize = true, Location = new Point(18, y + 4) };
            control.Location = new Point(225, y);
            control.Size = new Size(120, 22);
            Controls.Add(label);
            Controls.Add(control);
        }

        private static NumericUpDown CreateNumeric(decimal value, decimal minimum, decimal maximum, int decimalPlaces)
        {
            // Value is assigned after Minimum and Maximum because NumericUpDown rejects a value
            // outside its current range, and the default range tops out at 100.
            return new NumericUpDown
            {
                DecimalPlaces = decimalPlaces,
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                TextAlign = HorizontalAlignment.Right
            };
        }
    }
}
