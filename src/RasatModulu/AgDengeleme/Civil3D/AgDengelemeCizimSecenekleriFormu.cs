/*
 * Shows a modal dialog that collects the drawing options for a network adjustment and returns them
 * as an AgDengelemeCizimSecenekleri object, or null when the dialog is not confirmed. Goster
 * builds the checkboxes, labels and numeric fields through the three Create helpers. It links two
 * checkboxes so each one enables or disables its dependent option, and it reads the control values
 * only after ShowDialog returns OK. The form is disposed when Goster returns, so the returned
 * options object is the only thing that outlives the call.
 */
#nullable disable
using Form = System.Windows.Forms.Form;
using Control = System.Windows.Forms.Control;
using CheckBox = System.Windows.Forms.CheckBox;
using Label = System.Windows.Forms.Label;
using NumericUpDown = System.Windows.Forms.NumericUpDown;
using Button = System.Windows.Forms.Button;

namespace _valmeTia.RasatModulu.AgDengeleme.Civil3D
{
    public static class AgDengelemeCizimSecenekleriFormu
    {
        /// <summary>
        /// Returns null on Cancel, on Escape, or when the window is closed, because any result
        /// other than OK ends the method before the controls are read; callers must treat null as a
        /// request to draw nothing.
        /// </summary>
        public static AgDengelemeCizimSecenekleri Goster(System.Windows.Forms.IWin32Window owner)
        {
            using (Form form = new Form())
            {
                form.Text = "Ağ Dengeleme - Çizim Seçenekleri";
                form.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ClientSize = new System.Drawing.Size(540, 485);
                form.Font = new System.Drawing.Font("Segoe UI", 9F);

                CheckBox chkPoints = CreateCheckBox("Dengeli noktaları işaretle", 20, 20, true);
                CheckBox chkNames = CreateCheckBox("Nokta adlarını yaz", 20, 50, true);
                CheckBox chkVectors = CreateCheckBox("Koordinat düzeltme oklarını çiz (uç dengeli noktada)", 20, 80, true);
                // Indented to 40 so it reads as a sub-option of the vector checkbox above it; the
                // suspicious-only option is placed under the network checkbox in the same way.
                CheckBox chkArrow = CreateCheckBox("Düzeltme vektörlerine sarı ok başı ekle", 40, 110, true);
                CheckBox chkEllipses = CreateCheckBox("Hata elipslerini çiz", 20, 140, true);
                CheckBox chkNetwork = CreateCheckBox("Ağ bağlantılarını çiz", 20, 170, true);
                CheckBox chkSuspicious = CreateCheckBox("Yalnız şüpheli ölçü bağlantılarını çiz", 40, 200, false);
                CheckBox chkErase = CreateCheckBox("Önce eski ağ dengeleme kanavasını temizle", 20, 235, true);

                // The two scale fields take whole numbers from 1 to 1,000,000. Text height and
                // marker radius allow three decimals with a minimum of 0.001, which keeps both
                // values strictly positive.
                NumericUpDown nudEllipse = CreateNumeric(1000M, 1M, 1000000M, 1, 280, 280);
                NumericUpDown nudVector = CreateNumeric(100M, 1M, 1000000M, 1, 280, 315);
                NumericUpDown nudText = CreateNumeric(0.20M, 0.001M, 1000M, 3, 280, 350);
                NumericUpDown nudRadius = CreateNumeric(0.05M, 0.001M, 1000M, 3, 280, 385);

                form.Controls.Add(CreateLabel("Hata elipsi ölçeği:", 20, 283));
                form.Controls.Add(CreateLabel("Düzeltme vektörü ölçeği:", 20, 318));
                form.Controls.Add(CreateLabel("Yazı yüksekliği:", 20, 353));
                form.Controls.Add(CreateLabel("Nokta işaret yarıçapı:", 20, 388));

                Button ok = new Button();
                ok.Text = "Temizle ve Çiz";
                ok.DialogResult = System.Windows.Forms.DialogResult.OK;
                ok.SetBounds(305, 435, 120, 32);

                Button cancel = new Button();
                cancel.Text = "Vazgeç";
                cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                cancel.SetBounds(435, 435, 85, 32);

                // These handlers only fire when the parent box changes, so both dependent boxes
                // start enabled because their parents start checked. Unchecking a parent disables
                // the child but leaves the child's Checked value as it was.
                chkVectors.CheckedChanged += (sender, e) => chkArrow.Enabled = chkVectors.Checked;
                chkNetwork.CheckedChanged += (sender, e) => chkSuspicious.Enabled = chkNetwork.Checked;

                form.Controls.Add(chkPoints);
                form.Controls.Add(chkNames);
                form.Controls.Add(chkVectors);
                form.Controls.Add(chkArrow);
                form.Controls.Add(chkEllipses);
                form.Controls.Add(chkNetwork);
                form.Controls.Add(chkSuspicious);
                form.Controls.Add(chkErase);
                form.Controls.Add(nudEllipse);
                form.Controls.Add(nudVector);
                form.Controls.Add(nudText);
                form.Controls.Add(nudRadius);
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                // AcceptButton lets Enter confirm with OK, and CancelButton lets Escape return
                // Cancel.
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                    return null;

                // A child option counts only when its parent is checked. For example, if the
                // vector box is cleared while the arrow box is still ticked, DuzeltmeOkBasiCiz is
                // false. The decimal field values are converted to double for the drawing code.
                return new AgDengelemeCizimSecenekleri
                {
                    DengeliNoktalariCiz = chkPoints.Checked,
                    NoktaAdlariniYaz = chkNames.Checked,
                    DuzeltmeVektorleriniCiz = chkVectors.Checked,
                    DuzeltmeOkBasiCiz = chkVectors.Checked && chkArrow.Checked,
                    HataElipsleriniCiz = chkEllipses.Checked,
                    AgBaglantilariniCiz = chkNetwork.Checked,
                    YalnizSupheliBaglantilar = chkNetwork.Checked && chkSuspicious.Checked,
                    EskiKanavayiTemizle = chkErase.Checked,
                    ElipsOlcegi = (double)nudEllipse.Value,
                    VektorOlcegi = (double)nudVector.Value,
                    YaziYuksekligi = (double)nudText.Value,
                    NoktaIsaretYaricapi = (double)nudRadius.Value
                };
            }
        }

        private static CheckBox CreateCheckBox(string text, int left, int top, bool isChecked)
        {
            CheckBox box = new CheckBox();
            box.Text = text;
            box.Checked = isChecked;
            box.AutoSize = true;
            box.Left = left;
            box.Top = top;
            return box;
        }

        private static Label CreateLabel(string text, int left, int top)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Left = left;
            label.Top = top;
            return label;
        }

        /// <summary>
        /// NumericUpDown.Value throws when it is set outside Minimum and Maximum, so the limits are
        /// applied first and the start value is clamped to them; a requested start of 0.0005 with a
        /// minimum of 0.001 would start at 0.001.
        /// </summary>
        private static NumericUpDown CreateNumeric(decimal value, decimal minimum, decimal maximum, int decimals, int left, int top)
        {
            NumericUpDown numeric = new NumericUpDown();
            numeric.Minimum = minimum;
            numeric.Maximum = maximum;
            numeric.DecimalPlaces = decimals;
            if (value < minimum) value = minimum;
            else if (value > maximum) value = maximum;
            numeric.Value = value;
            numeric.Width = 145;
            numeric.Left = left;
            numeric.Top = top;
            return numeric;
        }
    }
}
