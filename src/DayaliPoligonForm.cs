/*
 * A Windows form for a traverse tied to known points at both ends, with its grid bound directly to
 * the engine's point list. The user types the legs into the grid and the bearings and coordinates
 * into the top fields. Compute commits any open grid edit and, when back or fore points are given,
 * derives the start and end bearings from them. It then passes everything to
 * TraverseEngine.ComputeAll, makes the grid re-read the computed values, and writes the engine's
 * report and logs into the bottom box. Any read or compute error is shown in a warning box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// "Dayalı Poligon Hesabı" (Dil list L17): a traverse between two known points. The legs
    /// (station name, angle in grads, angle correction, distance) are typed into the grid; the
    /// start and end bearings and coordinates close it. "Kontrol Et ve Koordinatları Hesapla"
    /// runs TraverseEngine.ComputeAll and shows bearings, deltas, corrections and coordinates with
    /// the engine's closure report. Y is the easting (the engine's X), X the northing. Given the known
    /// points behind the start and beyond the end, the start and end bearings are their semts (SemtAngle).
    /// </summary>
    public sealed class DayaliPoligonForm : Form
    {
        private readonly TraverseEngine _engine = new TraverseEngine();
        /// <summary>
        /// Wraps _engine.Points itself, so the rows added or edited in the grid are the very points
        /// ComputeAll works on.
        /// </summary>
        private readonly BindingList<TraversePoint> _points;
        private DataGridView dgvPoints;
        private TextBox txtStartBearing, txtEndBearing, txtStartY, txtStartX, txtEndY, txtEndX, txtBackY, txtBackX, txtForeY, txtForeX, txtReport;

        public DayaliPoligonForm()
        {
            // Entry 16 of the language lists supplies the title at 0, the button caption at 1, the
            // Y and X labels at 3 and 4, and the column headers at 2 and 5 to 14.
            List<string> texts = new Dil().loadLanguage()[16];
            Text = texts[0];
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1150, 620);
            _points = new BindingList<TraversePoint>(_engine.Points) { AllowNew = true };

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(6) };
            txtBackY = AddField(top, "txtBackY", "Geri Nokta " + texts[3]);
            txtBackX = AddField(top, "txtBackX", "Geri Nokta " + texts[4]);
            txtStartBearing = AddField(top, "txtStartBearing", "Başlangıç Semti (grad)");
            txtStartY = AddField(top, "txtStartY", "Başlangıç " + texts[3]);
            txtStartX = AddField(top, "txtStartX", "Başlangıç " + texts[4]);
            txtEndBearing = AddField(top, "txtEndBearing", "Bitiş Semti (grad)");
            txtEndY = AddField(top, "txtEndY", "Bitiş " + texts[3]);
            txtEndX = AddField(top, "txtEndX", "Bitiş " + texts[4]);
            txtForeY = AddField(top, "txtForeY", "İleri Nokta " + texts[3]);
            txtForeX = AddField(top, "txtForeX", "İleri Nokta " + texts[4]);
            var btnCompute = new Button { Name = "btnCompute", Text = texts[1], AutoSize = true, Height = 28 };
            btnCompute.Click += delegate { Compute(); };
            top.Controls.Add(btnCompute);

            dgvPoints = new DataGridView { Name = "dgvPoints", Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = true };
            AddColumn("Name", texts[2], false);
            AddColumn("Angle", texts[5], false);
            AddColumn("AngleCorrection", texts[6], false);
            AddColumn("Distance", texts[7], false);
            AddColumn("CorrectedBearing", texts[8], true);
            AddColumn("DeltaX", texts[9], true);
            AddColumn("DeltaY", texts[10], true);
            AddColumn("CorrDX", texts[11], true);
            AddColumn("CorrDY", texts[12], true);
            AddColumn("X", texts[13], true);
            AddColumn("Y", texts[14], true);
            AddColumn("ErrorMsg", "Uyarı", true);
            dgvPoints.DataSource = _points;

            txtReport = new TextBox { Name = "txtReport", Dock = DockStyle.Bottom, Height = 130, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            // The Fill grid is added before the Top and Bottom parts, so docking gives it only the
            // space those parts leave.
            Controls.Add(dgvPoints);
            Controls.Add(txtReport);
            Controls.Add(top);
        }

        /// <summary>
        /// Gives other code the engine behind this form, including its points and results.
        /// </summary>
        internal TraverseEngine Engine { get { return _engine; } }

        private static TextBox AddField(Control parent, string name, string caption)
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(0, 0, 6, 0) };
            panel.Controls.Add(new Label { Text = caption, AutoSize = true });
            var box = new TextBox { Name = name, Width = 130 };
            panel.Controls.Add(box);
            parent.Controls.Add(panel);
            return box;
        }

        private void AddColumn(string property, string header, bool readOnly)
        {
            var column = new DataGridViewTextBoxColumn { Name = property, DataPropertyName = property, HeaderText = header, ReadOnly = readOnly, Width = 85 };
            // Editable columns are tinted light yellow. The read-only warning column keeps the
            // default colour and gets no number format. Every other read-only column shows four
            // decimals.
            if (!readOnly || property == "ErrorMsg") column.DefaultCellStyle.BackColor = readOnly ? Color.Empty : Color.LightYellow;
            else column.DefaultCellStyle.Format = "0.0000";
            dgvPoints.Columns.Add(column);
        }

        private static double Read(TextBox box)
        {
            double value;
            // A comma becomes a point before parsing with the invariant culture, so 12,5 and 12.5
            // both give 12.5. A failure names the box it came from.
            if (!double.TryParse((box.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException(box.Name + ": sayı bekleniyor.");
            return value;
        }

        private void Compute()
        {
            try
            {
                // Commits the cell still being edited, so its value reaches the bound point before
                // the engine reads it.
                dgvPoints.EndEdit();
                // With the known points behind the start and beyond the end, the bearings come from their coordinates.
                var semt = new SemtAngle();
                // Both back coordinates must be filled in. The semt from the back point to the
                // start point then overwrites the typed start bearing. SemtAngle takes each
                // point's northing before its easting.
                if (txtBackY.Text.Trim().Length > 0 && txtBackX.Text.Trim().Length > 0)
                    txtStartBearing.Text = semt.semtAngle(Read(txtBackX), Read(txtBackY), Read(txtStartX), Read(txtStartY)).ToString("0.######", CultureInfo.InvariantCulture);
                // In the same way, the end bearing runs from the end point to the fore point; if
                // either fore field is empty, the typed end bearing is kept.
                if (txtForeY.Text.Trim().Length > 0 && txtForeX.Text.Trim().Length > 0)
                    txtEndBearing.Text = semt.semtAngle(Read(txtEndX), Read(txtEndY), Read(txtForeX), Read(txtForeY)).ToString("0.######", CultureInfo.InvariantCulture);
                _engine.StartBearing = Read(txtStartBearing);
                _engine.EndBearing = Read(txtEndBearing);
                // Easting comes before northing here, in the engine's X, Y order.
                _engine.ComputeAll(Read(txtStartY), Read(txtStartX), Read(txtEndY), Read(txtEndX));
                // ComputeAll fills in computed values on the same point objects; resetting the
                // bindings makes the grid redraw every row with them.
                _points.ResetBindings();
                // The report's bare line feeds become Environment.NewLine, which the multiline
                // text box needs in order to break lines.
                txtReport.Text = _engine.GetReport().Replace("\n", Environment.NewLine) + Environment.NewLine +
                    string.Join(Environment.NewLine, _engine.Logs.ToArray());
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
