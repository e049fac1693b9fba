/*
 * Collects the Civil 3D profiles to merge and asks the user how to merge them.
 * ProfileMergeTumProfilleriOku reads every profile of every alignment in the active drawing into
 * sorted SelectedProfileMergeItem records. Two pickers build on those records:
 * ProfileMergeListedenSec shows them in a multi-select dialog, preselected from this form's
 * listBox1/listBox2, and ProfileMergeEkrandanSec maps objects picked in the drawing back onto
 * them. SelectedProfileMergeOptionsSor then takes two or more chosen records and turns a second
 * dialog into a SelectedProfileMergeOptions. The pickers return null when the user cancels; the
 * on-screen picker returns an empty list when nothing usable was picked.
 */
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using System;
using System.Collections.Generic;
 using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.Linq;
using Label = System.Windows.Forms.Label;

namespace _valmeTia
{
    public partial class ProfilEditoru : System.Windows.Forms.Form
	{
		
	    /// <summary>
	    /// Builds one record per profile by walking each alignment id of the Civil document and
	    /// each profile id under that alignment, all inside one read transaction. It returns an
	    /// empty list when no drawing or Civil document is active. Each record keeps its ids,
	    /// names, station range and both reference flags.
	    /// </summary>
	    private List<SelectedProfileMergeItem> ProfileMergeTumProfilleriOku()
        {
            List<SelectedProfileMergeItem> list = new List<SelectedProfileMergeItem>();
            Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            CivilDocument activeDocument = CivilApplication.ActiveDocument;
            // Both documents are needed: the AutoCAD one for locking and transactions, the Civil
            // one for the alignment ids.
            if (mdiActiveDocument == null || activeDocument == null)
            {
                return list;
            }
            // The lock and transaction cover only the reading. The returned records hold plain
            // values and ObjectIds, so they stay usable after the transaction ends.
            using (mdiActiveDocument.LockDocument())
            {
                using (Transaction transaction = mdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId alignmentId in activeDocument.GetAlignmentIds())
                    {
                        Autodesk.Civil.DatabaseServices.Alignment alignment = transaction.GetObject(alignmentId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                        // Ids that do not open as an Alignment are skipped rather than ending the
                        // scan.
                        if (alignment == null)
                        {
                            continue;
                        }
                        foreach (ObjectId profileId in alignment.GetProfileIds())
                        {
                            Autodesk.Civil.DatabaseServices.Profile profile = transaction.GetObject(profileId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Profile;
                            if (profile == null)
                            {
                                continue;
                            }
                            SelectedProfileMergeItem item = new SelectedProfileMergeItem();
                            item.Id = profileId;
                            item.AlignmentId = alignmentId;
                            item.Name = profile.Name;
                            item.AlignmentName = alignment.Name;
                            item.StartStation = profile.StartingStation;
                            item.EndStation = profile.EndingStation;
                            // These two flags are what SelectedProfileMergeOptionsSor checks later
                            // to refuse a read-only target profile or alignment.
                            item.IsReference = profile.IsReferenceObject;
                            item.AlignmentIsReference = alignment.IsReferenceObject;
                            list.Add(item);
                        }
                    }
                    // The transaction only read objects, so committing it changes nothing in the
                    // drawing; it just ends the transaction normally.
                    transaction.Commit();
                }
            }
            // Orders records by alignment name ignoring case, then by starting station, then by
            // profile name. For example, "yol1" at station 100 sorts after "Yol1" at station 0,
            // and both sort before "Yol2" at station 0.
            list.Sort(delegate(SelectedProfileMergeItem a, SelectedProfileMergeItem b)
            {
                int num = string.Compare(a.AlignmentName, b.AlignmentName, StringComparison.CurrentCultureIgnoreCase);
                if (num != 0)
                {
                    return num;
                }
                num = a.StartStation.CompareTo(b.StartStation);
                return (num != 0) ? num : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }
		    /// <summary>
		    /// Shows every record in a resizable multi-select list and returns the rows the user
		    /// accepts, which is always at least two. It returns null after a message when the
		    /// input is null or empty, and it also returns null when the dialog is closed without
		    /// OK.
		    /// </summary>
		    private List<SelectedProfileMergeItem> ProfileMergeListedenSec(List<SelectedProfileMergeItem> allItems)
        {
            if (allItems == null || allItems.Count == 0)
            {
                MessageBox.Show("DWG içinde profil bulunamadı.", "Profilleri Birleştir", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return null;
            }
            // Set only inside the DEVAM click handler, which captures it, so it stays null on
            // cancel.
            List<SelectedProfileMergeItem> accepted = null;
            using (Form form = new Form())
            {
                form.Text = "Profilleri Listeden Seç";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MinimizeBox = false;
                form.ClientSize = new Size(780, 520);
                form.MinimumSize = new Size(640, 430);
                form.Font = SystemFonts.MessageBoxFont;
                Label label = new Label();
                label.Location = new Point(14, 12);
                label.Size = new Size(742, 48);
                label.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
                label.Text = "Ctrl / Shift ile en az iki profil seçin. Liste tüm güzergâhlardaki profilleri gösterir." + Environment.NewLine + "Hedef profil bir sonraki pencerede seçilecektir.";
                // The ListBox shows each record through its ToString. MultiExtended lets the user
                // pick ranges with Shift and single rows with Ctrl.
                ListBox list = new ListBox();
                list.Location = new Point(14, 66);
                list.Size = new Size(742, 382);
                list.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
                list.SelectionMode = SelectionMode.MultiExtended;
                foreach (SelectedProfileMergeItem allItem in allItems)
                {
                    list.Items.Add(allItem);
                }
                // Preselects the rows matching the main form's current choice. A row is selected
                // when its alignment name equals listBox1's selected text and its profile name is
                // among listBox2's selected texts, both compared ignoring case. For example,
                // "Yol1" with "EG" and "FG" selected preselects those two profiles of Yol1.
                string selectedAlignmentName = ((listBox1.SelectedItem == null) ? "" : Convert.ToString(listBox1.SelectedItem));
                HashSet<string> hashSet = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                foreach (object item in listBox2.SelectedItems)
                {
                    string profileName = Convert.ToString(item);
                    if (!string.IsNullOrWhiteSpace(profileName))
                    {
                        // Names are trimmed before they go into the set, but record names are not,
                        // so a record name with surrounding spaces will not match here.
                        hashSet.Add(profileName.Trim());
                    }
                }
                // Index i of allItems is also the row index in the list box, because the rows were
                // added in this same order.
                for (int i = 0; i < allItems.Count; i++)
                {
                    SelectedProfileMergeItem selectedProfileMergeItem = allItems[i];
                    if (string.Equals(selectedProfileMergeItem.AlignmentName, selectedAlignmentName, StringComparison.CurrentCultureIgnoreCase) && hashSet.Contains(selectedProfileMergeItem.Name))
                    {
                        list.SetSelected(i, true);
                    }
                }
                Button button = new Button();
                button.Location = new Point(514, 466);
                button.Size = new Size(116, 38);
                button.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
                button.Text = "DEVAM";
                Button button2 = new Button();
                button2.Location = new Point(640, 466);
                button2.Size = new Size(116, 38);
                button2.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
                button2.Text = "İptal";
                button2.DialogResult = DialogResult.Cancel;
                button.Click += delegate
                {
                    // With fewer than two rows the handler only shows a message, and the dialog
                    // stays open for another try.
                    if (list.SelectedItems.Count < 2)
                    {
                        MessageBox.Show("En az iki profil seçin.", "Profilleri Birleştir", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        accepted = new List<SelectedProfileMergeItem>();
                        foreach (object selectedItem in list.SelectedItems)
                        {
                            SelectedProfileMergeItem mergeItem = selectedItem as SelectedProfileMergeItem;
                            if (mergeItem != null)
                            {
                                accepted.Add(mergeItem);
                            }
                        }
                        // Setting DialogResult is what makes ShowModalDialog return OK. Cancel
                        // reaches the caller through button2's own DialogResult.
                        form.DialogResult = DialogResult.OK;
                        form.Close();
                    }
                };
                form.Controls.Add(label);
                form.Controls.Add(list);
                form.Controls.Add(button);
                form.Controls.Add(button2);
                // Escape maps to the cancel button, so it gives the same null result.
                form.CancelButton = button2;
                // Shown through AutoCAD's own modal-dialog call rather than Form.ShowDialog.
                DialogResult dialogResult = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
                if (dialogResult != DialogResult.OK)
                {
                    return null;
                }
            }
            // Here accepted is non-null, since the dialog can only return OK after the click
            // handler filled it.
            return accepted;
        }
		    /// <summary>
		    /// Lets the user pick objects in the drawing and returns the records of the Civil
		    /// profiles among them. It returns null when the selection prompt is cancelled. It
		    /// returns an empty list when there is no active document or when no picked object is a
		    /// Profile, the latter after a message.
		    /// </summary>
		    private List<SelectedProfileMergeItem> ProfileMergeEkrandanSec()
        {
            List<SelectedProfileMergeItem> list = new List<SelectedProfileMergeItem>();
            Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (mdiActiveDocument == null)
            {
                return list;
            }
            // Moves keyboard focus from the form to the drawing view so the selection prompt
            // receives input.
            Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
            PromptSelectionOptions promptSelectionOptions = new PromptSelectionOptions();
            promptSelectionOptions.MessageForAdding = "\nBirleştirilecek profil eğrilerini ekrandan seçin ve Enter'a basın: ";
            promptSelectionOptions.MessageForRemoval = "\nSeçimden çıkarılacak profil eğrilerini seçin: ";
            PromptSelectionResult promptSelectionResult = mdiActiveDocument.Editor.GetSelection(promptSelectionOptions);
            // A cancelled or failed prompt returns null, kept apart from the empty list meaning
            // that nothing valid was picked.
            if (promptSelectionResult.Status != PromptStatus.OK)
            {
                return null;
            }
            // A set, so an object picked more than once is counted once.
            HashSet<ObjectId> hashSet = new HashSet<ObjectId>();
            using (mdiActiveDocument.LockDocument())
            {
                using (Transaction transaction = mdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject item in promptSelectionResult.Value)
                    {
                        // Null entries and null or invalid ids are skipped before GetObject is
                        // called on them.
                        if (item != null && !item.ObjectId.IsNull && item.ObjectId.IsValid)
                        {
                            Autodesk.Civil.DatabaseServices.Profile profile = transaction.GetObject(item.ObjectId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Profile;
                            if (profile != null)
                            {
                                hashSet.Add(item.ObjectId);
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
            // Anything picked that was not a Profile, such as profile view grid lines or labels,
            // is ignored. If nothing remains, the user is told to pick the profile curve itself.
            if (hashSet.Count == 0)
            {
                MessageBox.Show("Seçimde Civil 3D Profile nesnesi bulunamadı." + Environment.NewLine + "Profile View içindeki gerçek profil eğrisini seçin.", "Profilleri Birleştir", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return list;
            }
            // All profiles are re-read to reuse the same record building. As a result, the
            // returned order follows the alignment, station and name sort, not the pick order. A
            // picked profile missing from every alignment's profile list is dropped.
            List<SelectedProfileMergeItem> allItems = ProfileMergeTumProfilleriOku();
            foreach (SelectedProfileMergeItem profileItem in allItems)
            {
                if (hashSet.Contains(profileItem.Id))
                {
                    list.Add(profileItem);
                }
            }
            // The count reported on the command line is the number of records returned after that
            // filtering.
            mdiActiveDocument.Editor.WriteMessage("\n[Profil Birleştir] Ekrandan seçilen geçerli profil: " + list.Count.ToString(CultureInfo.InvariantCulture) + "\n");
            return list;
        }
		
		
		
	    /// <summary>
	    /// Shows the merge-settings dialog for the chosen profiles and, on confirmation, fills
	    /// options and returns true. It returns false with options null when fewer than two items
	    /// are given or when the dialog is not confirmed.
	    /// </summary>
	    private bool SelectedProfileMergeOptionsSor(List<SelectedProfileMergeItem> selectedItems, out SelectedProfileMergeOptions options)
        {
            options = null;
            if (selectedItems == null || selectedItems.Count < 2)
            {
                return false;
            }
            SelectedProfileMergeOptions accepted = null;
            // Counts the distinct alignments among the chosen profiles. For example, three
            // profiles on two alignments give "3 profil / 2 güzergâh", and a count above one is
            // what enables the auto-shift option.
            HashSet<ObjectId> hashSet = new HashSet<ObjectId>();
            foreach (SelectedProfileMergeItem selectedItem in selectedItems)
            {
                hashSet.Add(selectedItem.AlignmentId);
            }
            using (Form form = new Form())
            {
                form.Text = "Profilleri Birleştir / Hedef Profile Ekle";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new Size(780, 650);
                form.Font = SystemFonts.MessageBoxFont;
                Label label = new Label();
                label.Location = new Point(14, 12);
                label.Size = new Size(748, 52);
                label.Text = selectedItems.Count.ToString(CultureInfo.InvariantCulture) + " profil / " + hashSet.Count.ToString(CultureInfo.InvariantCulture) + " güzergâh seçildi." + Environment.NewLine + "Farklı güzergâhtaki profil, seçilen hedef profilin geometrisine eklenebilir.";
                // Read-only summary of the chosen profiles; its selection is not used.
                ListBox listBox = new ListBox();
                listBox.Location = new Point(14, 68);
                listBox.Size = new Size(748, 116);
                foreach (SelectedProfileMergeItem item in selectedItems)
                {
                    listBox.Items.Add(item);
                }
                Label label2 = new Label();
                label2.Location = new Point(14, 200);
                label2.Size = new Size(170, 26);
                label2.Text = "Hedef profil:";
                ComboBox cmbTarget = new ComboBox();
                cmbTarget.Location = new Point(184, 197);
                cmbTarget.Size = new Size(578, 28);
                cmbTarget.DropDownStyle = ComboBoxStyle.DropDownList;
                foreach (SelectedProfileMergeItem item in selectedItems)
                {
                    cmbTarget.Items.Add(item);
                }
                // Index 0 always exists because at least two items were checked above. The
                // SelectedIndexChanged handler is attached later, so this line does not set the
                // name; updateControls does that before the dialog is shown.
                cmbTarget.SelectedIndex = 0;

                RadioButton rbExisting = new RadioButton();
                rbExisting.Location = new Point(14, 242);
                rbExisting.Size = new Size(748, 28);
                rbExisting.Text = "Seçilen hedef profilin kendisine ekle (önerilen - hedef Profile ObjectId korunur)";
                rbExisting.Checked = true;
                RadioButton rbNew = new RadioButton();
                rbNew.Location = new Point(14, 274);
                rbNew.Size = new Size(748, 28);
                rbNew.Text = "Hedef profilin güzergâhında yeni birleşik profil oluştur";
                Label lblName = new Label();
                lblName.Location = new Point(34, 310);
                lblName.Size = new Size(150, 26);
                lblName.Text = "Yeni profil adı:";
                TextBox txtName = new TextBox();
                txtName.Location = new Point(184, 307);
                txtName.Size = new Size(578, 28);
                CheckBox chkAutoShift = new CheckBox();
                chkAutoShift.Location = new Point(14, 350);
                chkAutoShift.Size = new Size(748, 42);
                chkAutoShift.Text = "Farklı güzergâhtaki kaynak profil km'leri çakışırsa, profil uzunluğunu koruyarak hedef profilin uygun ucuna öteler";
                chkAutoShift.Checked = true;
                // The box stays checked even when it is disabled for a single alignment, so
                // AutoShiftDifferentAlignment comes out true in that case too.
                chkAutoShift.Enabled = hashSet.Count > 1;
                CheckBox chkConnect = new CheckBox();
                chkConnect.Location = new Point(14, 398);
                chkConnect.Size = new Size(748, 28);
                chkConnect.Text = "Profil parçaları arasında kilometre boşluğu varsa doğru ile bağla";
                chkConnect.Checked = true;
                CheckBox chkKeep = new CheckBox();
                chkKeep.Location = new Point(14, 432);
                chkKeep.Size = new Size(748, 28);
                chkKeep.Text = "Kaynak profilleri işlem sonunda koru";
                chkKeep.Checked = true;
                Label label3 = new Label();
                label3.Location = new Point(14, 472);
                label3.Size = new Size(330, 26);
                label3.Text = "Özel/dinamik geometri sample aralığı (m):";
                // Sample interval in metres, limited to 0.05–1000 with two decimals, stepping by
                // 0.25 and starting at 1.
                NumericUpDown numSample = new NumericUpDown();
                numSample.Location = new Point(348, 469);
                numSample.Size = new Size(120, 28);
                numSample.DecimalPlaces = 2;
                numSample.Minimum = new decimal(0.05);
                numSample.Maximum = new decimal(1000.0);
                numSample.Increment = new decimal(0.25);
                numSample.Value = new decimal(1.0);
                Label label4 = new Label();
                label4.Location = new Point(14, 512);
                label4.Size = new Size(748, 58);
                label4.BorderStyle = BorderStyle.FixedSingle;
                label4.Text = "Not: Farklı güzergâhtaki profil hedefe eklenecekse hedef güzergâhın kilometre aralığı bu profil için yeterli olmalıdır. Aynı kilometrede 2 cm'den fazla kot farkı varsa işlem güvenlik için durdurulur.";
                Button button = new Button();
                button.Location = new Point(516, 592);
                button.Size = new Size(116, 42);
                button.Text = "BİRLEŞTİR";
                Button button2 = new Button();
                button2.Location = new Point(646, 592);
                button2.Size = new Size(116, 42);
                button2.Text = "İptal";
                button2.DialogResult = DialogResult.Cancel;
                // Enables the name field only for the new-profile mode. It refreshes the suggested
                // name only while the field is blank or still ends with "_BIRLESIK", so a name the
                // user typed survives a mode change. For example, target "FG" suggests
                // "FG_BIRLESIK".
                Action updateControls = delegate
                {
                    SelectedProfileMergeItem target = cmbTarget.SelectedItem as SelectedProfileMergeItem;
                    txtName.Enabled = rbNew.Checked;
                    lblName.Enabled = rbNew.Checked;
                    if (target != null && (string.IsNullOrWhiteSpace(txtName.Text) || txtName.Text.EndsWith("_BIRLESIK", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        txtName.Text = target.Name + "_BIRLESIK";
                    }
                };
                rbExisting.CheckedChanged += delegate
                {
                    updateControls();
                };
                rbNew.CheckedChanged += delegate
                {
                    updateControls();
                };
                // Unlike updateControls, changing the target always replaces the name, including
                // one the user typed.
                cmbTarget.SelectedIndexChanged += delegate
                {
                    SelectedProfileMergeItem target = cmbTarget.SelectedItem as SelectedProfileMergeItem;
                    if (target != null)
                    {
                        txtName.Text = target.Name + "_BIRLESIK";
                    }
                };
                // Checks run in order and stop at the first failure, leaving the dialog open: a
                // target must be chosen, its alignment must not be a reference, and, when
                // appending, the target profile itself must not be a reference. A reference target
                // profile is still accepted for the new-profile mode, because then only its
                // alignment receives the new profile.
                button.Click += delegate
                {
                    SelectedProfileMergeItem target = cmbTarget.SelectedItem as SelectedProfileMergeItem;
                    if (target == null)
                    {
                        MessageBox.Show("Hedef profil seçilmelidir.", "Profilleri Birleştir", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else if (target.AlignmentIsReference)
                    {
                        MessageBox.Show("Hedef profilin güzergâhı Data Shortcut / referans güzergâhtır ve değiştirilemez.", "Profilleri Birleştir", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    else if (rbExisting.Checked && target.IsReference)
                    {
                        MessageBox.Show("Seçilen hedef profil referans/read-only profildir. Hedef olarak düzenlenemez.", "Profilleri Birleştir", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    else
                    {
                        // The name is trimmed, so a name of only spaces counts as empty in the
                        // new-profile mode.
                        string text = ((txtName.Text == null) ? "" : txtName.Text.Trim());
                        if (rbNew.Checked && text.Length == 0)
                        {
                            MessageBox.Show("Yeni profil adını girin.", "Profilleri Birleştir", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                        else
                        {
                            SelectedProfileMergeOptions selectedProfileMergeOptions = new SelectedProfileMergeOptions();
                            selectedProfileMergeOptions.AppendToExistingProfile = rbExisting.Checked;
                            selectedProfileMergeOptions.TargetProfileId = target.Id;
                            // The name is copied even in append mode, where the earlier check does
                            // not require it to be non-empty.
                            selectedProfileMergeOptions.NewProfileName = text;
                            selectedProfileMergeOptions.KeepSourceProfiles = chkKeep.Checked;
                            selectedProfileMergeOptions.ConnectGapsWithTangents = chkConnect.Checked;
                            selectedProfileMergeOptions.AutoShiftDifferentAlignment = chkAutoShift.Checked;
                            // NumericUpDown gives a decimal, converted here to the double the
                            // options carry.
                            selectedProfileMergeOptions.SampleInterval = Convert.ToDouble(numSample.Value);
                            accepted = selectedProfileMergeOptions;
                            form.DialogResult = DialogResult.OK;
                            form.Close();
                        }
                    }
                };
                form.Controls.Add(label);
                form.Controls.Add(listBox);
                form.Controls.Add(label2);
                form.Controls.Add(cmbTarget);
                form.Controls.Add(rbExisting);
                form.Controls.Add(rbNew);
                form.Controls.Add(lblName);
                form.Controls.Add(txtName);
                form.Controls.Add(chkAutoShift);
                form.Controls.Add(chkConnect);
                form.Controls.Add(chkKeep);
                form.Controls.Add(label3);
                form.Controls.Add(numSample);
                form.Controls.Add(label4);
                form.Controls.Add(button);
                form.Controls.Add(button2);
                form.CancelButton = button2;
                // Run once before showing, so the name field starts disabled for the default
                // append mode and starts with the suggested name.
                updateControls();
                DialogResult dialogResult = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
                // The null check on accepted also turns a stray OK result without a filled options
                // object into false.
                if (dialogResult != DialogResult.OK || accepted == null)
                {
                    return false;
                }
                options = accepted;
            }
            return true;
        }
	}
}
