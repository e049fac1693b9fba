/*
 * Backs the profile editor form's list, table and button handlers with Civil 3D objects. Picking
 * an alignment fills ActiveAlignment, ProfileList and listBox2 in one transaction. Double-clicking
 * a profile copies its PVIs into the grid and into _okunanPviler, which the move handler later
 * uses to find the original PVI of an edited row. TablodanPviOku validates the grid rows before a
 * profile is created or updated. After profiles are created or erased, the alignment selection
 * handler runs again to refresh the lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// The profile editor's own handlers: alignment and profile lists, the Km/Kot/Kurp Boyu table, a new profile
    /// from the table, updating, moving one PVI and deleting a profile.
    /// </summary>
    public partial class ProfilEditoru
    {
        /// <summary>
        /// Each handler's using block reassigns this shared field, and the block disposes the
        /// transaction when it ends, so the field holds a usable transaction only inside one block.
        /// </summary>
        private Transaction str;
        /// <summary>
        /// Set by listBox2_DoubleClick and cleared after a deletion; the update and move handlers
        /// return at once while it is null.
        /// </summary>
        private Profile ActiveProfile;
        private Panel _profilAltKomutPaneli;
        private TableLayoutPanel _profilAltAnaTablo;
        private bool _profilAltPanelHazirlandi;
        private bool _profilAltYerlesimYapiliyor;
        /// <summary>The PVIs as read into the table (station, elevation), so a moved row can find its PVI.</summary>
        private readonly List<double[]> _okunanPviler = new List<double[]>();

        /// <summary>
        /// Hands station formatting to a new DeverEditoru instance on every call, so this editor
        /// formats Km text through the same method as that editor.
        /// </summary>
        public string kmName(string km, int prezisyon)
        {
            return new DeverEditoru().kmName(km, prezisyon);
        }

        /// <summary>
        /// Removes a single '+' so that a Km such as "1+250.5" becomes "1250.5" for parsing; a
        /// string with no '+' or with more than one is returned unchanged.
        /// </summary>
        private static string KMformatRemover(string km)
        {
            return km.Split('+').Length == 2 ? km.Split('+')[0] + km.Split('+')[1] : km;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The groupBox1 check skips the button layout while that control field is still
            // unassigned, since layout passes can run before the form's controls exist.
            if (groupBox1 != null) ProfilEditoruAltButonYerlesiminiUyarla();
        }

        /// <summary>The selected alignment's profiles go to listBox2, in the alignment's GetProfileIds order.</summary>
        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // All three lists are emptied before the range check, so an invalid selection leaves
            // no profiles from the previous alignment behind.
            listBox2.Items.Clear();
            ProfileList.Clear();
            ActiveAlignment.Clear();
            if (listBox1.SelectedIndex < 0 || listBox1.SelectedIndex >= Tum_AlignmentID_list.Count) { button2.Enabled = false; return; }
            // The alignment and profile objects stored in the lists are kept after this
            // transaction commits; later handlers read their PVIs and ObjectIds through those
            // references.
            using (AcadDoc.LockDocument())
            using (str = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                Alignment alignment = (Alignment)str.GetObject(Tum_AlignmentID_list[listBox1.SelectedIndex], OpenMode.ForRead);
                ActiveAlignment.Add(alignment);
                // ProfileList and listBox2 are filled in the same loop, so list index i in one is
                // the same profile as row i in the other; the delete and double-click handlers
                // rely on this.
                foreach (ObjectId id in alignment.GetProfileIds())
                {
                    Profile profile = (Profile)str.GetObject(id, OpenMode.ForRead);
                    ProfileList.Add(profile);
                    listBox2.Items.Add(profile.Name);
                }
                str.Commit();
            }
            button2.Enabled = true;
        }

        /// <summary>A double-clicked profile's PVIs fill the table (Km, Kot and, for a curved profile, Kurp Boyu).</summary>
        private void listBox2_DoubleClick(object sender, EventArgs e)
        {
            // With no selection nothing is loaded, and the grid and the stored PVIs stay as they
            // were.
            if (listBox2.SelectedIndex < 0) return;
            ActiveProfile = ProfileList[listBox2.SelectedIndex];
            _okunanPviler.Clear();
            profilGridView1.Rows.Clear();
            // _okunanPviler gets one entry per PVI in grid row order, so grid row i starts out
            // matching PVI i.
            foreach (ProfilePVI pvi in ActiveProfile.PVIs)
            {
                // A PVI without a vertical curve gets length 0, and that value produces an empty
                // Kurp Boyu cell rather than "0".
                double kurp = pvi.VerticalCurve == null ? 0 : pvi.VerticalCurve.Length;
                _okunanPviler.Add(new[] { pvi.Station, pvi.Elevation });
                // The column count stands for the mode: three columns mean Kurplu, with a curve
                // length column.
                if (profilGridView1.Columns.Count == 3)
                    profilGridView1.Rows.Add(kmName(pvi.Station.ToString(), prz), pvi.Elevation.ToString(CultureInfo.InvariantCulture), kurp > 0 ? kurp.ToString(CultureInfo.InvariantCulture) : null);
                else
                    profilGridView1.Rows.Add(kmName(pvi.Station.ToString(), prz), pvi.Elevation.ToString(CultureInfo.InvariantCulture));
            }
            button1.Enabled = true;
            button4.Enabled = true;
        }

        /// <summary>Kurplu gives the table a Kurp Boyu column; Kurpsuz takes it away.</summary>
        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Both radio buttons share this handler, which fires for the button being unchecked as
            // well as the one being checked; only the checked one rebuilds, so each switch
            // rebuilds the grid once.
            if (!(sender as RadioButton).Checked) return;
            profilGridView1.Columns.Clear();
            // Three columns when radioButton1 (Kurplu) is checked, otherwise two; blank rows are
            // then added.
            profilTabloSutunAyar(profilGridView1, radioButton1.Checked ? 3 : 2);
            tabloyaRowEkle(profilGridView1, 20);
        }

        /// <summary>
        /// Reads the table's filled rows: Km and Kot are required, Km must grow row by row, the first and last
        /// rows carry no curve, and neighbouring curves (or a curve and the next PVI) must not overlap.
        /// </summary>
        private bool TablodanPviOku(List<double[]> pviler, out string hata)
        {
            hata = "";
            // Rows are read from the top down, and each accepted row appends {Km, Kot, curve
            // length} to pviler.
            for (int i = 0; i < profilGridView1.Rows.Count; i++)
            {
                DataGridViewRow row = profilGridView1.Rows[i];
                if (row.IsNewRow) continue;
                string km = Convert.ToString(row.Cells[0].Value)?.Trim() ?? "";
                string kot = Convert.ToString(row.Cells[1].Value)?.Trim() ?? "";
                // In two-column mode the curve text is always empty, so every PVI gets length 0.
                string kurp = profilGridView1.Columns.Count == 3 ? (Convert.ToString(row.Cells[2].Value)?.Trim() ?? "") : "";
                // The first row with both Km and Kot empty ends the list, and rows below it are
                // ignored even if they are filled.
                if (km.Length == 0 && kot.Length == 0) break;
                // Row numbers in these messages are 1-based.
                if (km.Length == 0) { hata = (i + 1) + txt24; return false; }
                if (kot.Length == 0) { hata = (i + 1) + txt25; return false; }
                double k, z, l = 0;
                // Numbers are parsed with the invariant culture, so "12,5" fails and "12.5"
                // passes; Km has its '+' removed first.
                if (!double.TryParse(KMformatRemover(km), NumberStyles.Float, CultureInfo.InvariantCulture, out k) ||
                    !double.TryParse(kot, NumberStyles.Float, CultureInfo.InvariantCulture, out z) ||
                    (kurp.Length > 0 && !double.TryParse(kurp, NumberStyles.Float, CultureInfo.InvariantCulture, out l)))
                { hata = txt21; return false; }
                // The curve length's sign is dropped, so -80 is stored as 80.
                pviler.Add(new[] { k, z, Math.Abs(l) });
            }
            if (pviler.Count < 2) { hata = txt21; return false; }
            // A curve needs a PVI on each side, so the first and last PVIs must have length 0.
            if (pviler[0][2] > 0) { hata = txt22; return false; }
            if (pviler[pviler.Count - 1][2] > 0) { hata = txt23; return false; }
            for (int i = 1; i < pviler.Count; i++)
            {
                double[] a = pviler[i - 1], b = pviler[i];
                // Equal stations also fail, so Km must rise strictly from row to row.
                if (a[0] >= b[0]) { hata = txt27 + " " + kmName(a[0].ToString(), prz) + " " + kmName(b[0].ToString(), prz) + " " + txt28; return false; }
                // Curve a ends at a[0]+a[2]/2 and curve b starts at b[0]-b[2]/2. For a at 100 with
                // 80 and b at 170 with 80, a ends at 140 and b starts at 130, so they overlap and
                // fail. The 1e-9 tolerance lets curves that exactly touch pass.
                if (a[0] + a[2] / 2 > b[0] - b[2] / 2 + 1e-9)
                {
                    // When both PVIs have curves, the two-curve message is used; otherwise the PVI
                    // without a curve is named first and the curved one second.
                    if (a[2] > 0 && b[2] > 0) hata = kmName(a[0].ToString(), prz) + " " + txt29 + " " + kmName(b[0].ToString(), prz) + " " + txt30;
                    else hata = kmName((a[2] > 0 ? b : a)[0].ToString(), prz) + " " + kmName((a[2] > 0 ? a : b)[0].ToString(), prz) + txt31;
                    return false;
                }
            }
            return true;
        }

        /// <summary>TABLODAN YENİ PROFİL OLUŞTUR: a new layout profile of the selected alignment from the table.</summary>
        private void button2_Click(object sender, EventArgs e)
        {
            // Runs only when exactly one alignment is loaded from listBox1.
            if (ActiveAlignment.Count != 1) return;
            string ad = textBox1.Text.Trim();
            // The new name is compared exactly against the names listed for the alignment.
            if (listBox2.Items.Contains(ad)) { MessageBox.Show(txt18); return; }
            var pviler = new List<double[]>();
            string hata;
            // The table is validated before the style combo boxes are checked; without a style or
            // label set selection, the handler returns without a message.
            if (!TablodanPviOku(pviler, out hata)) { MessageBox.Show(hata); return; }
            if (comboBox1.SelectedIndex < 0 || comboBox2.SelectedIndex < 0) return;
            using (AcadDoc.LockDocument())
            using (str = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                Alignment alignment = ActiveAlignment[0];
                // The profile goes on the alignment's layer, with the style and label set taken
                // from the combo box indexes into ProfileStyleList and ProfileLabelSetList. It is
                // then opened for write so PVIs can be added.
                ObjectId id = Profile.CreateByLayout(ad, alignment.ObjectId, alignment.LayerId, ProfileStyleList[comboBox1.SelectedIndex].ObjectId, ProfileLabelSetList[comboBox2.SelectedIndex].ObjectId);
                Profile profile = (Profile)str.GetObject(id, OpenMode.ForWrite);
                foreach (double[] p in pviler)
                {
                    // A row with a curve length becomes a symmetric parabola centred on its PVI;
                    // any other row becomes a plain PVI. The rows already come in strictly
                    // increasing Km order.
                    if (p[2] > 0) profile.PVIs.AddPVISymParabola(p[0], p[1], p[2]);
                    else profile.PVIs.AddPVI(p[0], p[1]);
                }
                str.Commit();
            }
            // The lists are reloaded so the new profile appears in listBox2.
            listBox1_SelectedIndexChanged(listBox1, EventArgs.Empty);
        }

        /// <summary>GÜNCELLE: the double-clicked profile is rebuilt from the table.</summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (ActiveProfile == null || listBox2.SelectedIndex < 0) return;
            var pviler = new List<double[]>();
            string hata;
            // If the table fails validation, its message is shown and updatePVIs is not called.
            if (!TablodanPviOku(pviler, out hata)) { MessageBox.Show(hata); return; }
            updatePVIs(ActiveProfile);
        }

        /// <summary>Moves the PVI of the selected table row to the row's new Km, Kot and curve length.</summary>
        private void button4_Click(object sender, EventArgs e)
        {
            if (profilGridView1.CurrentCell == null || ActiveProfile == null) return;
            int row = profilGridView1.CurrentCell.RowIndex;
            // Only rows loaded from the profile have a stored original PVI; rows below them are
            // ignored.
            if (row < 0 || row >= _okunanPviler.Count) return;
            DataGridViewRow r = profilGridView1.Rows[row];
            // Km and Kot are parsed with the invariant culture, and Km has its '+' removed first.
            double km = Convert.ToDouble(KMformatRemover(Convert.ToString(r.Cells[0].Value)), CultureInfo.InvariantCulture);
            double kot = Convert.ToDouble(Convert.ToString(r.Cells[1].Value), CultureInfo.InvariantCulture);
            string kurp = profilGridView1.Columns.Count == 3 ? Convert.ToString(r.Cells[2].Value) : "";
            // An empty Kurp Boyu cell, or two-column mode, means no curve (0).
            double l = string.IsNullOrWhiteSpace(kurp) ? 0 : Convert.ToDouble(kurp, CultureInfo.InvariantCulture);
            // EditPVI gets the stored old station and elevation to locate the PVI, and the row's
            // new values to apply.
            EditPVI(_okunanPviler[row][0], _okunanPviler[row][1], km, kot, l, row);
            // The stored original is updated, so moving the same row again finds the PVI at its
            // new place.
            _okunanPviler[row] = new[] { km, kot };
        }

        /// <summary>The wall tools, modeless with AutoCAD's main window as owner.</summary>
        private void btnDuvarAraclari_Click(object sender, EventArgs e)
        {
            new DuvarAraclariForm().Show(new WallModelessWindowOwner());
        }

        /// <summary>SİL: the selected profiles are erased.</summary>
        private void button5_Click(object sender, EventArgs e)
        {
            if (listBox2.SelectedIndices.Count == 0) return;
            using (AcadDoc.LockDocument())
            using (str = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                // The selected listBox2 indexes address ProfileList directly; this works because
                // both were filled in the same loop.
                foreach (int i in listBox2.SelectedIndices)
                    str.GetObject(ProfileList[i].ObjectId, OpenMode.ForWrite).Erase();
                str.Commit();
            }
            // ActiveProfile may have been one of the erased profiles, so it is cleared, and update
            // and move stay idle until another double-click.
            ActiveProfile = null;
            listBox1_SelectedIndexChanged(listBox1, EventArgs.Empty);
        }
    }

    public class ProfilEditoruKomut
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("1E1_PROFIL_EDITORU")]
        public void ProfilEditoruAc()
        {
            // The command 1E1_PROFIL_EDITORU builds the form only through the factory it passes to
            // Class6.OpenIfLicensed, with the argument 3.
            Class6.OpenIfLicensed(3, () => new ProfilEditoru());
        }
    }
}
