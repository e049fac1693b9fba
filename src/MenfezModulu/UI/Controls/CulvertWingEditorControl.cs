/*
 * Provides a grouped editor for one culvert wing, with fields for an on/off switch, geometry
 * source, angle, length, and start and end thickness and height. Bind copies a wing definition
 * into the fields and Apply writes the fields back, so the caller must Bind before it can Apply
 * meaningful values. A pair of flags tracks whether the start height is still the section-supplied
 * default, so RefreshSectionDefaultStartHeight can update it until the user types their own value.
 */
using System;
using System.Windows.Forms;
using _valmeTia.MenfezModulu.Core;

namespace _valmeTia.MenfezModulu.UI.Controls
{
    public sealed class CulvertWingEditorControl : UserControl
    {
        /// <summary>
        /// _binding is true while code is filling the fields. _startHeightUsesSectionDefault is
        /// true while the start height shown came from a section default rather than from the wing
        /// or the user.
        /// </summary>
        private bool _binding, _startHeightUsesSectionDefault;
        private readonly CheckBox _enabled = new CheckBox { Text = "Kanat oluştur", AutoSize = true };
        private readonly ComboBox _source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly NumericUpDown _angle = NumberBox(35, -180, 180, 2);
        private readonly NumericUpDown _length = NumberBox(8.5m, 0, 1000, 2);
        private readonly NumericUpDown _startThickness = NumberBox(0.5m, 0, 10, 2);
        private readonly NumericUpDown _endThickness = NumberBox(0.3m, 0, 10, 2);
        private readonly NumericUpDown _startHeight = NumberBox(4.8m, 0, 100, 2);
        private readonly NumericUpDown _endHeight = NumberBox(1.2m, 0, 100, 2);
        public CulvertWingEditorControl(string title)
        {
            Dock = DockStyle.Top; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _source.Items.AddRange(new object[] { "Parametrik", "Plan Polyline (yakında)", "Yol Şevinden Otomatik (yakında)" });
            _source.SelectedIndex = 0;
            // Any change made outside a bind counts as a user edit and stops later section
            // refreshes from overwriting the start height.
            _startHeight.ValueChanged += (a, b) =>
            {
                if (!_binding) _startHeightUsesSectionDefault = false;
            };
            var group = CulvertFormBase.CreateGroup(title);
            var grid = CulvertFormBase.CreateFieldGrid(165);
            CulvertFormBase.AddField(grid, "Durum", _enabled);
            CulvertFormBase.AddField(grid, "Geometri", _source);
            CulvertFormBase.AddField(grid, "Açı (eksenden, °)", _angle);
            CulvertFormBase.AddField(grid, "Uzunluk (m)", _length);
            CulvertFormBase.AddField(grid, "Baş et (m)", _startThickness);
            CulvertFormBase.AddField(grid, "Uç et (m)", _endThickness);
            CulvertFormBase.AddField(grid, "Baş yükseklik (m)", _startHeight);
            CulvertFormBase.AddField(grid, "Uç yükseklik (m)", _endHeight);
            group.Controls.Add(grid); Controls.Add(group);
        }
        /// <summary>
        /// Binding without a section height uses 4.8 m as the default start height.
        /// </summary>
        public void Bind(CulvertWingDefinition wing) { Bind(wing, 4.8); }
        public void Bind(CulvertWingDefinition wing, double defaultStartHeight)
        {
            // A null wing leaves every field exactly as it was.
            if (wing == null) return; _binding = true;
            try
            {
                _enabled.Checked = wing.Enabled;
                // List index 0 stands for Parametric and 1 for CustomPlanFootprint; every other
                // source value is shown at index 2. Apply maps these indexes back the same way.
                _source.SelectedIndex = wing.GeometrySource == CulvertWingGeometrySource.Parametric ? 0 : (wing.GeometrySource == CulvertWingGeometrySource.CustomPlanFootprint ? 1 : 2);
                Set(_angle, wing.AngleDeg.Value, 35);
                Set(_length, wing.Length.Value, 8.5);
                // A thickness profile with fewer than two points leaves the thickness boxes
                // holding their previous values.
                if (wing.ThicknessProfile != null && wing.ThicknessProfile.Count >= 2)
                {
                    Set(_startThickness, wing.ThicknessProfile[0].Value, 0.5);
                    Set(_endThickness, wing.ThicknessProfile[wing.ThicknessProfile.Count - 1].Value, 0.3);
                }
                if (wing.HeightProfile != null && wing.HeightProfile.Count >= 2)
                {
                    Set(_startHeight, wing.HeightProfile[0].Value, SanitizeDefaultHeight(defaultStartHeight));
                    Set(_endHeight, wing.HeightProfile[wing.HeightProfile.Count - 1].Value, 1.2);
                    // A stored height profile wins, so later section refreshes leave the start
                    // height alone.
                    _startHeightUsesSectionDefault = false;
                }
                else
                {
                    // With no usable height profile, the start height comes from the sanitized
                    // section default and the end height is fixed at 1.2 m.
                    double startHeight = SanitizeDefaultHeight(defaultStartHeight);
                    Set(_startHeight, startHeight, 4.8);
                    Set(_endHeight, 1.2, 1.2);
                    _startHeightUsesSectionDefault = true;
                }
            }
            finally { _binding = false; }
        }
        /// <summary>
        /// Has no effect once the start height came from a stored profile or was edited by the
        /// user.
        /// </summary>
        public void RefreshSectionDefaultStartHeight(double defaultStartHeight)
        {
            if (!_startHeightUsesSectionDefault) return;
            _binding = true;
            try { Set(_startHeight, SanitizeDefaultHeight(defaultStartHeight), 4.8); }
            finally { _binding = false; }
        }
        /// <summary>
        /// Each profile is rebuilt as exactly two points, at station 0 and at station equal to the
        /// wing length. The wing and both of its profile lists are used without null checks.
        /// </summary>
        public void Apply(CulvertWingDefinition wing)
        {
            wing.Enabled = _enabled.Checked;
            wing.GeometrySource = _source.SelectedIndex == 1 ? CulvertWingGeometrySource.CustomPlanFootprint : (_source.SelectedIndex == 2 ? CulvertWingGeometrySource.CivilAuto : CulvertWingGeometrySource.Parametric);
            wing.AngleDeg.SetManual((double)_angle.Value); wing.Length.SetManual((double)_length.Value);
            wing.ThicknessProfile.Clear(); wing.ThicknessProfile.Add(new CulvertWingProfilePoint { Station = 0, Value = (double)_startThickness.Value }); wing.ThicknessProfile.Add(new CulvertWingProfilePoint { Station = (double)_length.Value, Value = (double)_endThickness.Value });
            wing.HeightProfile.Clear(); wing.HeightProfile.Add(new CulvertWingProfilePoint { Station = 0, Value = (double)_startHeight.Value }); wing.HeightProfile.Add(new CulvertWingProfilePoint { Station = (double)_length.Value, Value = (double)_endHeight.Value });
        }
        /// <summary>
        /// Every box here has two decimals, so the arrow keys step by 0.05.
        /// </summary>
        private static NumericUpDown NumberBox(decimal value, decimal min, decimal max, int decimals) { return new NumericUpDown { DecimalPlaces = decimals, Minimum = min, Maximum = max, Value = value, Increment = decimals == 0 ? 1 : 0.05m, ThousandsSeparator = true }; }
        /// <summary>
        /// NaN, infinite, zero or negative heights fall back to 4.8 m.
        /// </summary>
        private static double SanitizeDefaultHeight(double value) { return double.IsNaN(value) || double.IsInfinity(value) || value <= 1e-6 ? 4.8 : value; }
        /// <summary>
        /// A value within 1e-12 of zero is shown as the fallback, and the result is clamped to the
        /// box range. For example, a stored thickness of 0 shows as 0.5, and an angle of 200 is
        /// clamped to 180.
        /// </summary>
        private static void Set(NumericUpDown box, double value, double fallback) { decimal converted = Math.Abs(value) < 1e-12 ? (decimal)fallback : (decimal)value; box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, converted)); }
    }
}
