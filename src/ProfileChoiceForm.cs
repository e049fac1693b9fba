/*
 * Shows a resizable dialog listing profile choice items so the user can pick one, then exposes the
 * picked item's Id. The constructor fills a ListBox with the given items, which the list displays
 * by their ToString text, and selects the first item. It sets up OK and Cancel buttons that close
 * the form with their DialogResult. After the dialog closes, the caller checks the result and
 * reads SelectedProfileId.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    internal sealed class ProfileChoiceForm : Form
    {
        private readonly ListBox list;
        private readonly List<ProfilEditoru.ProfileChoiceItem> items;

        public ObjectId SelectedProfileId
        {
            get
            {
                ProfilEditoru.ProfileChoiceItem item = list.SelectedItem as ProfilEditoru.ProfileChoiceItem;
                // An empty list leaves no selection, so this returns ObjectId.Null even if the
                // user pressed OK.
                return item == null ? ObjectId.Null : item.Id;
            }
        }

        public ProfileChoiceForm(List<ProfilEditoru.ProfileChoiceItem> items)
        {
            // A null argument becomes an empty list, so the loop below adds nothing and the dialog
            // opens empty instead of throwing.
            this.items = items ?? new List<ProfilEditoru.ProfileChoiceItem>();

            Text = "Profil Seç";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(470, 340);

            Label lbl = new Label();
            lbl.Text = "Profile View içinde kullanılacak profili seçin:";
            lbl.Location = new Point(12, 12);
            lbl.Size = new Size(430, 24);

            list = new ListBox();
            list.Location = new Point(12, 42);
            list.Size = new Size(446, 238);
            // Anchoring all four sides lets the list grow and shrink with the sizable form while
            // the buttons stay at the bottom right.
            list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            foreach (ProfilEditoru.ProfileChoiceItem item in this.items)
            {
                list.Items.Add(item);
            }
            // Selecting index 0 means pressing OK without clicking returns the first item.
            if (list.Items.Count > 0) list.SelectedIndex = 0;

            Button ok = new Button();
            ok.Text = "TAMAM";
            ok.Location = new Point(266, 294);
            ok.Size = new Size(92, 32);
            ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ok.DialogResult = DialogResult.OK;

            Button cancel = new Button();
            cancel.Text = "İPTAL";
            cancel.Location = new Point(366, 294);
            cancel.Size = new Size(92, 32);
            cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(lbl);
            Controls.Add(list);
            Controls.Add(ok);
            Controls.Add(cancel);

            // Enter triggers OK and Escape triggers Cancel, each closing the form through its
            // button's DialogResult.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
