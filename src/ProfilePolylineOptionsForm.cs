/*
 * Shows a fixed-size dialog that asks for a curve sampling interval in metres and returns it as a
 * double. The NumericUpDown limits input to 0.01–1000 with two decimals and starts at 1.00. The
 * caller shows the form, checks for DialogResult.OK, and then reads SampleInterval.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia
{
    internal sealed class ProfilePolylineOptionsForm : Form
    {
        private readonly NumericUpDown interval;

        public double SampleInterval
        {
            // The control keeps Value between Minimum and Maximum, so the result is always at
            // least 0.01 and never zero. The conversion rounds the decimal to the nearest double,
            // so 0.10 may come back as a value very close to 0.1.
            get { return Convert.ToDouble(interval.Value); }
        }

        public ProfilePolylineOptionsForm()
        {
            Text = "Profil -> Polyline Ayarları";
            StartPosition = FormStartPosition.CenterScreen;
            // A fixed border fits this layout because none of the controls are anchored to resize
            // with the form.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(410, 145);

            Label lbl = new Label();
            lbl.Text = "Curve örnekleme aralığı (m):";
            lbl.Location = new Point(18, 24);
            lbl.Size = new Size(220, 24);

            interval = new NumericUpDown();
            interval.Location = new Point(245, 21);
            interval.Size = new Size(140, 26);
            interval.DecimalPlaces = 2;
            // The control clamps typed values outside the range to the nearest limit. For example,
            // entering 0 becomes 0.01.
            interval.Minimum = 0.01m;
            interval.Maximum = 1000.0m;
            // Each arrow click moves the value by 0.25, so from the default 1.00 the next values
            // are 1.25 or 0.75.
            interval.Increment = 0.25m;
            interval.Value = 1.00m;

            Label lbl2 = new Label();
            lbl2.Text = "Küçük değer = vertical curve üzerinde daha hassas polyline.";
            lbl2.Location = new Point(18, 57);
            lbl2.Size = new Size(365, 24);

            Button ok = new Button();
            ok.Text = "TAMAM";
            ok.Location = new Point(193, 98);
            ok.Size = new Size(92, 32);
            // When the form is shown with ShowDialog, clicking this button closes it and reports
            // OK.
            ok.DialogResult = DialogResult.OK;

            Button cancel = new Button();
            cancel.Text = "İPTAL";
            cancel.Location = new Point(293, 98);
            cancel.Size = new Size(92, 32);
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(lbl);
            Controls.Add(interval);
            Controls.Add(lbl2);
            Controls.Add(ok);
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
