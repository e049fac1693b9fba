/*
 * Rebuilds a Civil 3D profile's geometry from the PVI grid and keeps the form's buttons and
 * windows in step. updatePVIs clears the profile inside a transaction, adds a fixed tangent
 * between each pair of consecutive grid rows, then adds a symmetric parabola at every PVI whose
 * third column holds a length. The other handlers tie the editing buttons to button2 and the
 * profile list, write the alignment's end station into the grid, and swap this form with a
 * MultipleProfil window. The str and Tangents members are overwritten on every call to updatePVIs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    public partial class ProfilEditoru : Form
    {
        public void updatePVIs(Profile prof) //update PVIs and recreate profile
        {
            // The document lock has to be held while the profile is opened for write and changed.
            using (AcadDoc.LockDocument())
            {
                str = AcadDoc.Database.TransactionManager.StartTransaction();
                using (str)
                {
                    Profile prof1 = str.GetObject(prof.ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as Profile;
                    // All old tangents and curves are removed so that only the grid defines the
                    // new geometry, and Tangents is emptied so its indexes match the tangents
                    // added below.
                    prof1.Entities.Clear();
                    Tangents.Clear();
                    // The last grid row is never read: with 5 rows, i runs 1 to 3 and pairs rows
                    // 0-1, 1-2 and 2-3 into three tangents.
                    for (int i = 1; i < profilGridView1.Rows.Count - 1; i++)
                    {
                        // Column 0 holds the station and column 1 the elevation, both passed
                        // through KMformatRemover before parsing.
                        Point2d pt1 = new Point2d(Convert.ToDouble(KMformatRemover(profilGridView1[0, i - 1].Value.ToString())), Convert.ToDouble(KMformatRemover(profilGridView1[1, i - 1].Value.ToString()))); //take points from grid
                        Point2d pt2 = new Point2d(Convert.ToDouble(KMformatRemover(profilGridView1[0, i].Value.ToString())), Convert.ToDouble(KMformatRemover(profilGridView1[1, i].Value.ToString())));

                        ProfileTangent pftan = prof1.Entities.AddFixedTangent(pt1, pt2); //create tangents from pts
                        Tangents.Add(pftan);
                    }
                    // The curve between tangents i and i+1 sits at the PVI they share, which is
                    // grid row i+1, so its length is read from that row.
                    for (int i = 0; i < Tangents.Count - 1; i++)
                    {
                        if (profilGridView1.Columns.Count == 3 && profilGridView1[2, i + 1].Value != null && profilGridView1[2, i + 1].Value != DBNull.Value)
                        {
                            VerticalCurveType curveType = default(VerticalCurveType);
                            // Both branches choose the same way: Crest when the grade drops,
                            // otherwise Sag. For example, 0.02 then -0.01 gives Crest, -0.03 then
                            // 0.01 gives Sag, and equal grades give Sag.
                            if (Tangents[i].Grade >= 0)
                            {
                                if (Tangents[i].Grade > Tangents[i + 1].Grade)
                                {
                                    curveType = VerticalCurveType.Crest; //convex curve
                                }
                                else
                                {
                                    curveType = VerticalCurveType.Sag; //concave curve
                                }
                            }
                            else if (Tangents[i].Grade < 0)
                            {
                                if (Tangents[i].Grade > Tangents[i + 1].Grade)
                                {
                                    curveType = VerticalCurveType.Crest;
                                }
                                else
                                {
                                    curveType = VerticalCurveType.Sag;
                                }
                            }
                            prof1.Entities.AddFreeSymmetricParabolaByLength(Tangents[i].EntityId, Tangents[i + 1].EntityId, curveType, Convert.ToDouble(profilGridView1[2, i + 1].Value), true); //create curve
                        }
                    }
                    ActiveProfile = ProfileList[listBox2.SelectedIndex];  //profile from list selected index 
                    // Committing is what keeps the rebuilt geometry, because disposing an
                    // uncommitted transaction discards it.
                    str.Commit();
                }
            }
        }
        private void button2_EnabledChanged(object sender, EventArgs e)
        {
            // button1 and button4 follow button2's enabled state, but button1 is then turned off
            // again unless exactly one profile is selected.
            if (button2.Enabled == false) //when button2 is disabled, buttons for editing PVIs are not clickable
            {
                button1.Enabled = false;
                button4.Enabled = false;
            }
            else
            {
                button1.Enabled = true;
                button4.Enabled = true;
            }
            if (listBox2.SelectedItems.Count != 1)//when multiple profiles are selected, button for viewing list of PVIs is not clickable
            {
                button1.Enabled = false;
            }
        }
        private void listBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Any non-empty selection enables button1 here, so a multiple selection is only
            // blocked when button2's state changes.
            if (listBox2.SelectedItems.Count > 0)
            {
                button1.Enabled = true; //button for viewing list of PVIs is clickable
            }
            else
            {
                button1.Enabled = false;
            }
        }
        private void button6_Click(object sender, EventArgs e)
        {
            if (ActiveAlignment.Count == 1)
            {
                // The end Km goes into the last row whose Km cell is filled: the blank rows the
                // grid is padded with stay blank.
                int satir = profilGridView1.Rows.Count - 1;
                while (satir > 0 && string.IsNullOrWhiteSpace(Convert.ToString(profilGridView1[0, satir].Value))) satir--;
                // If every Km cell is blank, the loop stops at row 0, so the station is written
                // into the first row.
                profilGridView1[0, satir].Value = kmName(ActiveAlignment[0].EndingStation.ToString(), 10);//take alignment ending point
            }
        }

        private void button7_Click(object sender, EventArgs e) //open MultipleProfil form and show this form again when it closes
        {
            var f = new MultipleProfil();
            f.traveller4 = traveller4;
            f.FormClosed += (s, args) =>
            {
                // The form can be closed or disposed while MultipleProfil is open, and showing a
                // disposed form would throw.
                if (IsDisposed || Disposing) return;
                Show();
                BringToFront();
                Activate();
            };
            try
            {
                Hide();
                f.Show(); 
                f.TopMost = true;
            }
            catch
            {
                // If opening the child fails, it is disposed and this form is shown again before
                // the exception is rethrown, so the user is not left with a hidden form.
                if (!f.IsDisposed) f.Dispose();
                if (!IsDisposed && !Disposing) Show();
                throw;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
