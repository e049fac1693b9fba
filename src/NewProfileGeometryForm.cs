#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
// Civil 3D
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.ApplicationServices;

namespace _valmeTia
{
    internal sealed class NewProfileGeometryForm : Form
    {
        private readonly TextBox txtName;
        private readonly ComboBox cmbProfileStyle;
        private readonly TextBox txtReferenceElevation;
        private readonly CheckBox chkExpand;
        private readonly CheckBox chkCurves;
        /// <summary>
        /// Written only by the OK handler after validation succeeds. Until then it keeps the
        /// default 0, not the constructor's defaultReferenceElevation.
        /// </summary>
        private double parsedReferenceElevation;

        /// <summary>
        /// Returned trimmed, so "  P1 " yields "P1". The OK handler rejects a name that is empty or
        /// only whitespace.
        /// </summary>
        public string ProfileName { get { return txtName.Text.Trim(); } }
        public ObjectId ProfileStyleId
        {
            get
            {
                // The as-cast gives null when nothing is selected, so callers see ObjectId.Null to
                // mean that no style was chosen.
                ProfilEditoru.ProfileChoiceItem item = cmbProfileStyle.SelectedItem as ProfilEditoru.ProfileChoiceItem;
                return item == null ? ObjectId.Null : item.Id;
            }
        }
        public double ReferenceElevation { get { return parsedReferenceElevation; } }
        /// <summary>
        /// When forceExpand is set, the box is checked and disabled and its label has no click
        /// handler, so this stays true.
        /// </summary>
        public bool ExpandProfileView { get { return chkExpand.Checked; } }
        public bool AutoCreateVerticalCurves { get { return chkCurves.Checked; } }

        public NewProfileGeometryForm(string defaultName, double defaultReferenceElevation, bool forceExpand, List<ProfilEditoru.ProfileChoiceItem> availableStyles, string mainEditorProfileStyleName)
        {
            Text = "Geometriden Civil 3D Profil Oluştur";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(700, 453);

            Label lblName = new Label();
            lblName.Text = "Yeni profil adı:";
            lblName.Location = new Point(18, 22);
            lblName.Size = new Size(158, 24);

            txtName = new TextBox();
            txtName.Location = new Point(188, 19);
            txtName.Size = new Size(480, 26);
            // A null defaultName falls back to a fixed default name.
            txtName.Text = defaultName ?? "1E1_Profil";

            Label lblStyle = new Label();
            lblStyle.Text = "Profil Stili:";
            lblStyle.Location = new Point(18, 61);
            lblStyle.Size = new Size(158, 24);

            cmbProfileStyle = new ComboBox();
            cmbProfileStyle.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbProfileStyle.Location = new Point(188, 58);
            cmbProfileStyle.Size = new Size(480, 26);
            cmbProfileStyle.DropDownWidth = 480;
            // A null list leaves the combo empty. SelectedIndex then ends at -1 and the OK handler
            // blocks creation.
            if (availableStyles != null)
            {
                foreach (ProfilEditoru.ProfileChoiceItem styleItem in availableStyles)
                    cmbProfileStyle.Items.Add(styleItem);
            }
            // Picks the style whose Name matches mainEditorProfileStyleName, ignoring case. For
            // example, items "A" and "Basic" with the name "basic" give index 1. With no match it
            // falls back to the first item, and an empty list leaves -1.
            int selectedStyleIndex = -1;
            for (int i = 0; i < cmbProfileStyle.Items.Count; i++)
            {
                ProfilEditoru.ProfileChoiceItem styleItem = cmbProfileStyle.Items[i] as ProfilEditoru.ProfileChoiceItem;
                if (styleItem != null && string.Equals(styleItem.Name, mainEditorProfileStyleName, StringComparison.OrdinalIgnoreCase))
                {
                    selectedStyleIndex = i;
                    break;
                }
            }
            if (selectedStyleIndex < 0 && cmbProfileStyle.Items.Count > 0) selectedStyleIndex = 0;
            cmbProfileStyle.SelectedIndex = selectedStyleIndex;

            Label lblRefEl = new Label();
            lblRefEl.Text = "Referans kotu (m):";
            lblRefEl.Location = new Point(18, 101);
            lblRefEl.Size = new Size(158, 24);

            txtReferenceElevation = new TextBox();
            txtReferenceElevation.Location = new Point(188, 98);
            txtReferenceElevation.Size = new Size(180, 26);
            // Shown in the current culture with up to three decimals, so 12.34567 appears as
            // "12,346" under a comma-decimal culture. The OK handler tries the current culture
            // first, so this text parses back.
            txtReferenceElevation.Text = defaultReferenceElevation.ToString("0.###", CultureInfo.CurrentCulture);

            Label lblRefHelp = new Label();
            lblRefHelp.Text = "Bu kot, seçilen Profile View grafiğinin alt (sol) eksen kotudur. Boş profil görünümünde varsayılan 0'dır.";
            lblRefHelp.Location = new Point(18, 138);
            lblRefHelp.Size = new Size(660, 46);

            // The checkbox has no text of its own; the wrapping label beside it carries the
            // caption. AccessibleName gives screen readers the same meaning.
            chkExpand = new CheckBox();
            chkExpand.Text = "";
            chkExpand.AccessibleName = "Profil görünümünü yeni profili kapsayacak şekilde genişlet";
            chkExpand.Location = new Point(18, 197);
            chkExpand.Size = new Size(25, 28);
            chkExpand.Checked = true;
            if (forceExpand)
            {
                chkExpand.Enabled = false;
            }

            Label lblExpand = new Label();
            lblExpand.Text = "Profile View KM/kot aralıklarını yeni profili kapsayacak şekilde genişlet" + (forceExpand ? " (bu görünüm için zorunlu)" : "");
            lblExpand.Location = new Point(49, 192);
            lblExpand.Size = new Size(625, 46);
            lblExpand.ForeColor = SystemColors.ControlText;
            // The label toggles the checkbox only when expansion is optional. When it is forced,
            // the box stays checked.
            if (!forceExpand)
            {
                lblExpand.Cursor = Cursors.Hand;
                lblExpand.Click += delegate { chkExpand.Checked = !chkExpand.Checked; };
            }

            chkCurves = new CheckBox();
            chkCurves.Text = "LINE - CURVE - LINE zincirlerini gerçek symmetric parabola vertical curve olarak oluştur";
            chkCurves.Location = new Point(18, 253);
            chkCurves.Size = new Size(657, 54);
            chkCurves.Checked = true;

            Label lblInfo = new Label();
            lblInfo.Text = "Not: Profil grafiği sınırları veriyi kırpmaz; geçerli güzergâh KM sınırları Civil 3D tarafından korunur.";
            lblInfo.Location = new Point(18, 326);
            lblInfo.Size = new Size(657, 42);

            Button btnOk = new Button();
            btnOk.Text = "OLUŞTUR";
            btnOk.Location = new Point(446, 397);
            btnOk.Size = new Size(106, 35);
            // btnOk has no DialogResult of its own, so the form stays open when validation fails.
            // The handler sets OK itself only after every check passes.
            btnOk.Click += delegate
            {
                if (string.IsNullOrWhiteSpace(txtName.Text))
                {
                    MessageBox.Show("Profil adı boş olamaz.", "Geometriden Profil", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Also rejects a selected item whose Id is Null, not only an empty selection.
                if (cmbProfileStyle.SelectedIndex < 0 || ProfileStyleId.IsNull)
                {
                    MessageBox.Show("Oluşturulacak profil için bir stil seçin.", "Geometriden Profil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    cmbProfileStyle.Focus();
                    return;
                }
                // Guards against null Text before trimming.
                string rawRefEl = (txtReferenceElevation.Text ?? "").Trim();
                double parsedRefEl;
                // NumberStyles.Float allows a sign, a decimal point and an exponent but no group
                // separators. Under a comma-decimal culture, "125,50" parses on the first try as
                // 125.5. "125.50" fails there and then parses as 125.5 under InvariantCulture.
                if (!double.TryParse(rawRefEl, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedRefEl)
                    && !double.TryParse(rawRefEl, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedRefEl))
                {
                    MessageBox.Show("Referans kotunu geçerli bir sayı olarak girin (ör. 0 veya 125,50).", "Geometriden Profil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtReferenceElevation.Focus();
                    return;
                }
                // Parsing can produce NaN or infinity, so these are rejected along with magnitudes
                // beyond ±1e8. The bounds themselves are accepted.
                if (double.IsNaN(parsedRefEl) || double.IsInfinity(parsedRefEl) || parsedRefEl > 1e8 || parsedRefEl < -1e8)
                {
                    MessageBox.Show("Referans kotu geçerli sayısal aralıkta değil.", "Geometriden Profil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Stored only here, after all checks pass, so a cancelled dialog never changes it.
                parsedReferenceElevation = parsedRefEl;
                DialogResult = DialogResult.OK;
                Close();
            };

            Button btnCancel = new Button();
            btnCancel.Text = "İPTAL";
            btnCancel.Location = new Point(563, 397);
            btnCancel.Size = new Size(107, 35);
            // Setting DialogResult on the button makes the modal form close with Cancel without a
            // handler.
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(lblName);
            Controls.Add(txtName);
            Controls.Add(lblStyle);
            Controls.Add(cmbProfileStyle);
            Controls.Add(lblRefEl);
            Controls.Add(txtReferenceElevation);
            Controls.Add(lblRefHelp);
            Controls.Add(chkExpand);
            Controls.Add(lblExpand);
            Controls.Add(chkCurves);
            Controls.Add(lblInfo);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            // Enter runs the OK handler and its validation; Esc acts like İPTAL.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }
}
