/*
 * Builds a three-row command strip docked at the bottom of the profile editor form, resizes the
 * upper pane around it, and implements two commands that work on the active drawing. Profile to
 * polyline: the form hides, the user picks a profile view and a profile on its alignment (chosen
 * automatically when there is only one) and gives a sample interval. The profile is then sampled
 * at regular stations and at its PVIs and drawn as a model-space polyline. Geometry to profile:
 * the user picks a profile view and lines, arcs or polylines, confirms defaults read from the view
 * in a dialog, and the selection is converted through the view's coordinate mapping into
 * primitives that are sorted, validated and passed to profile creation. Each database step shown
 * here runs in its own locked transaction, and both commands restore the form's visibility and
 * TopMost state in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;


namespace _valmeTia
{
    public partial class ProfilEditoru : Form
    {
        /// <summary>
        /// Runs only once. The flag is set before any work, so a second call, including one from
        /// ProfilEditoruAltButonYerlesiminiUyarla, returns at once even if construction threw
        /// partway. The existing designer buttons are moved into the new rows rather than created
        /// here.
        /// </summary>
        private void ProfilEditoruAltKomutPaneliniHazirla()
        {
            if (_profilAltPanelHazirlandi || IsDisposed) return;
            _profilAltPanelHazirlandi = true;

            try
            {
                // Layout is suspended while many properties change. The finally block always
                // resumes with a forced layout pass, so the form is not left suspended when
                // construction fails and the exception is swallowed.
                SuspendLayout();
                AutoScroll = false;

                _profilAltKomutPaneli = new Panel();
                _profilAltKomutPaneli.Name = "pnlProfilAltKomutlar";
                _profilAltKomutPaneli.Dock = DockStyle.Bottom;
                // After padding, the 144-pixel height leaves about 133 pixels for the three equal
                // rows, roughly 44 each. That holds the 34-pixel minimum button height plus its
                // 3-pixel top and bottom margins.
                _profilAltKomutPaneli.Height = 144;
                _profilAltKomutPaneli.Padding = new Padding(6, 5, 6, 6);

                _profilAltAnaTablo = new TableLayoutPanel();
                _profilAltAnaTablo.Name = "tlpProfilAltKomutlar";
                _profilAltAnaTablo.Dock = DockStyle.Fill;
                _profilAltAnaTablo.ColumnCount = 1;
                _profilAltAnaTablo.RowCount = 3;
                _profilAltAnaTablo.Margin = new Padding(0);
                _profilAltAnaTablo.Padding = new Padding(0);
                // FixedSize makes the table reject controls beyond its declared 1×3 grid instead
                // of growing. The three row tables below fill exactly rows 0 to 2.
                _profilAltAnaTablo.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
                // The percentages 33.333 + 33.333 + 33.334 sum to exactly 100, so the rows share
                // the height evenly.
                _profilAltAnaTablo.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
                _profilAltAnaTablo.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
                _profilAltAnaTablo.RowStyles.Add(new RowStyle(SizeType.Percent, 33.334f));

                // Five columns whose widths, 11, 29, 31, 22 and 7 percent, sum to 100, so the row
                // spans the full panel width.
                TableLayoutPanel tutanakRow = YeniAltKomutSatiri(5);
                tutanakRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 11f));
                tutanakRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29f));
                tutanakRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31f));
                tutanakRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
                tutanakRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 7f));
                AltKomutEkle(tutanakRow, button7, 0);
                AltKomutEkle(tutanakRow, btnBandTopluAyar, 1);
                AltKomutEkle(tutanakRow, btnSectionBandTopluAyar, 2);
                AltKomutEkle(tutanakRow, button1, 3);
                AltKomutEkle(tutanakRow, button3, 4);

                // Three columns at 22, 32 and 46 percent, again summing to 100.
                TableLayoutPanel profileToolRow = YeniAltKomutSatiri(3);
                profileToolRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
                profileToolRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
                profileToolRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
                AltKomutEkle(profileToolRow, btnProfileToPolyline, 0);
                AltKomutEkle(profileToolRow, btnGeometryToProfile, 1);
                AltKomutEkle(profileToolRow, btnProfileTableExport, 2);

                // Two columns at 70 and 30 percent.
                TableLayoutPanel tableToolRow = YeniAltKomutSatiri(2);
                tableToolRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70f));
                tableToolRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
                AltKomutEkle(tableToolRow, btnMergeSelectedProfiles, 0);
                AltKomutEkle(tableToolRow, btnDuvarAraclari, 1);

                // Each row table goes into column 0 of its own outer row. The order here sets the
                // top-to-bottom order of the strip.
                _profilAltAnaTablo.Controls.Add(tutanakRow, 0, 0);
                _profilAltAnaTablo.Controls.Add(profileToolRow, 0, 1);
                _profilAltAnaTablo.Controls.Add(tableToolRow, 0, 2);

                _profilAltKomutPaneli.Controls.Add(_profilAltAnaTablo);
                Controls.Add(_profilAltKomutPaneli);
                // Raises the strip to the top of the z-order so it paints over anything
                // overlapping its area.
                _profilAltKomutPaneli.BringToFront();

                // Only ever raises the minimum height, to 700, and keeps the current minimum
                // width.
                if (MinimumSize.Height < 700)
                    MinimumSize = new Size(MinimumSize.Width, 700);
            }
            catch
            {
            }
            finally
            {
                try { ResumeLayout(true); } catch { }
            }
        }

        /// <summary>
        /// Returns a one-row table whose single row takes the full height. The caller must add
        /// exactly columnCount column styles and place controls by column index, because FixedSize
        /// rejects any extra cell.
        /// </summary>
        private TableLayoutPanel YeniAltKomutSatiri(int columnCount)
        {
            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = columnCount;
            row.RowCount = 1;
            row.Margin = new Padding(0);
            row.Padding = new Padding(0);
            row.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            return row;
        }

        /// <summary>
        /// A null control is skipped, so a missing button leaves its cell empty instead of
        /// throwing. Filling the cell with a 34-pixel minimum height keeps every button at least
        /// that tall however small the row becomes.
        /// </summary>
        private void AltKomutEkle(TableLayoutPanel row, Control control, int column)
        {
            if (control == null) return;
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(3, 3, 3, 3);
            control.MinimumSize = new Size(0, 34);
            row.Controls.Add(control, column, 0);
        }

        /// <summary>
        /// Sizes the upper pane to the client height the bottom strip leaves. The flag blocks
        /// nested calls while sizes are changing, and it is cleared in finally so a failure does
        /// not block later calls.
        /// </summary>
        private void ProfilEditoruAltButonYerlesiminiUyarla()
        {
            if (_profilAltYerlesimYapiliyor || IsDisposed) return;
            _profilAltYerlesimYapiliyor = true;

            try
            {
                // Builds the strip lazily on first layout, so the height subtraction below has a
                // panel to measure.
                if (!_profilAltPanelHazirlandi)
                    ProfilEditoruAltKomutPaneliniHazirla();

                if (_profilAltKomutPaneli == null) return;

                // Pane height is the client height minus the strip height, with a floor of 360.
                // For example, a client height of 700 gives 556, while a client height of 450
                // gives 306, which is raised to 360 and so extends under the strip. The 760 width
                // floor likewise lets the group box extend past a narrow client area.
                int paneH = Math.Max(360, ClientSize.Height - _profilAltKomutPaneli.Height);
                int formW = Math.Max(760, ClientSize.Width);

                // The group box is shifted to (-4, -6) and enlarged by the same amounts, so its
                // top and left frame edges sit just outside the visible client area.
                groupBox1.Location = new Point(-4, -6);
                groupBox1.Size = new Size(formW + 4, paneH + 6);

                // The bottom line for the list boxes, grid and label is 14 pixels above the pane
                // bottom, with a floor of 330. Each control keeps its designer Top and is
                // stretched down to that line, subject to its own minimum height. For example,
                // paneH 556 gives gridH 542, so a list whose Top is 40 gets a height of 502.
                int gridH = Math.Max(330, paneH - 14);
                int listTop = listBox1.Top;
                int gridTop = profilGridView1.Top;
                int infoTop = label7.Top;

                listBox1.Height = Math.Max(180, gridH - listTop);
                listBox2.Height = Math.Max(180, gridH - listTop);
                profilGridView1.Height = Math.Max(205, gridH - gridTop);
                label7.Height = Math.Max(180, gridH - infoTop);

                // When the 360 or 760 floors push the group box under the strip, raising the strip
                // again keeps the buttons visible on top.
                _profilAltKomutPaneli.BringToFront();
            }
            catch
            {
            }
            finally
            {
                _profilAltYerlesimYapiliyor = false;
            }
        }

        /// <summary>
        /// The form drops TopMost and hides so the drawing window gets focus for the picks. Every
        /// early return (cancelled pick, no profile, cancelled dialog) still runs the finally
        /// block, which re-shows the form with its earlier TopMost value.
        /// </summary>
        private void btnProfileToPolyline_Click(object sender, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            // Saved before TopMost is changed so the finally block can restore it.
            bool oldTopMost = this.TopMost;

            try
            {
                TopMost = false;
                this.Hide();
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();

                Autodesk.AutoCAD.DatabaseServices.ObjectId profileViewId = SelectProfileView(doc, "\nPolyline üretilecek Profile View'i seçin: ");
                if (profileViewId.IsNull)
                    return;

                // Returns null when the user cancels or the alignment has no profiles; in the
                // no-profile case the user has already been told.
                Autodesk.AutoCAD.DatabaseServices.ObjectId profileId = SelectProfileForView(doc, profileViewId);
                if (profileId.IsNull)
                    return;

                // -1 is the cancel value from AskPolylineSampleInterval. Rejecting zero as well
                // matters, because a zero step would never advance the sampling loop.
                double sampleInterval = AskPolylineSampleInterval();
                if (sampleInterval <= 0)
                    return;

                Autodesk.AutoCAD.DatabaseServices.ObjectId polylineId = CreatePolylineFromProfile(doc, profileViewId, profileId, sampleInterval);
                // Any exception from picking, reading or creating ends up in the error box below.
                // The editor message is written only when a non-null id came back.
                if (!polylineId.IsNull)
                {
                    doc.Editor.WriteMessage("\nProfil polyline olarak üretildi. ObjectId: " + polylineId.ToString() + "\n");
                }
            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Profil polyline'a dönüştürülürken hata oluştu." + Environment.NewLine + Environment.NewLine + exc.Message,
                    "Profil -> Polyline",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                try
                {
                    // Errors while re-showing are swallowed so they cannot replace the outcome
                    // already reported. Activate returns focus to the form.
                    this.Show();
                    this.TopMost = oldTopMost;
                    this.Activate();
                }
                catch { }
            }
        }


        /// <summary>
        /// Prompts for one entity of the ProfileView class; the true flag asks for an exact class
        /// match. SetRejectMessage is called before AddAllowedClass, which the editor API requires.
        /// A cancelled or failed pick returns ObjectId.Null, which every caller treats as cancel.
        /// </summary>
        private ObjectId SelectProfileView(Autodesk.AutoCAD.ApplicationServices.Document doc, string prompt)
        {
            PromptEntityOptions peo = new PromptEntityOptions(prompt);
            peo.SetRejectMessage("\nSeçilen nesne bir Civil 3D Profile View değil.");
            peo.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.ProfileView), true);

            PromptEntityResult per = doc.Editor.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
                return ObjectId.Null;

            return per.ObjectId;
        }

        /// <summary>
        /// Collects the profiles of the view's alignment in a read transaction and releases both
        /// the lock and the transaction before showing anything. With no profiles it shows an
        /// information box and returns Null, with exactly one it returns that profile without
        /// asking, and with more it opens ProfileChoiceForm, where cancel returns Null.
        /// </summary>
        private ObjectId SelectProfileForView(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId profileViewId)
        {
            List<ProfileChoiceItem> profiles = new List<ProfileChoiceItem>();

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Autodesk.Civil.DatabaseServices.ProfileView profileView = tr.GetObject(profileViewId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.ProfileView;
                if (profileView == null)
                    return ObjectId.Null;

                Autodesk.Civil.DatabaseServices.Alignment alignment = tr.GetObject(profileView.AlignmentId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Alignment;
                if (alignment == null)
                    return ObjectId.Null;

                // Ids that do not open as a Profile are skipped, so the choice list can be shorter
                // than the id collection.
                ObjectIdCollection profileIds = alignment.GetProfileIds();
                foreach (ObjectId profileId in profileIds)
                {
                    Autodesk.Civil.DatabaseServices.Profile profile = tr.GetObject(profileId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Profile;
                    if (profile == null)
                        continue;

                    ProfileChoiceItem item = new ProfileChoiceItem();
                    item.Id = profileId;
                    item.Name = profile.Name;
                    profiles.Add(item);
                }

                // Nothing was modified, so committing changes nothing. The early returns above
                // dispose the transaction without committing.
                tr.Commit();
            }

            if (profiles.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Seçilen Profile View'in güzergahında profil bulunamadı.",
                    "Profil Seç",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return ObjectId.Null;
            }

            if (profiles.Count == 1)
                return profiles[0].Id;

            using (ProfileChoiceForm form = new ProfileChoiceForm(profiles))
            {
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return ObjectId.Null;

                return form.SelectedProfileId;
            }
        }

        /// <summary>
        /// Returns the dialog's interval on OK and -1 on cancel, so any non-positive result means
        /// "stop" to the caller.
        /// </summary>
        private double AskPolylineSampleInterval()
        {
            using (ProfilePolylineOptionsForm f = new ProfilePolylineOptionsForm())
            {
                if (f.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return -1.0;

                return f.SampleInterval;
            }
        }

        /// <summary>
        /// Samples the profile over the station range shared by the profile and the view, maps each
        /// station and elevation to drawing XY through the view, and appends a lightweight polyline
        /// to model space on the profile's layer. It throws when either object cannot be opened,
        /// the ranges do not overlap, or fewer than two points could be placed. In those cases the
        /// transaction is disposed uncommitted, so nothing is added.
        /// </summary>
        private ObjectId CreatePolylineFromProfile(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId profileViewId, ObjectId profileId, double sampleInterval)
        {
            ObjectId newPolylineId = ObjectId.Null;

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Autodesk.Civil.DatabaseServices.ProfileView profileView = tr.GetObject(profileViewId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.ProfileView;
                Autodesk.Civil.DatabaseServices.Profile profile = tr.GetObject(profileId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Profile;

                if (profileView == null || profile == null)
                    throw new System.InvalidOperationException("Profile View veya profil açılamadı.");

                // Takes the intersection of the two ranges: a profile covering 0 to 1200 and a
                // view covering 100 to 1500 give 100 to 1200.
                double stationMin = Math.Max(profile.StartingStation, profileView.StationStart);
                double stationMax = Math.Min(profile.EndingStation, profileView.StationEnd);

                if (stationMax <= stationMin)
                    throw new System.InvalidOperationException("Profil ile Profile View arasında ortak kilometre aralığı yok.");

                // The SortedSet keeps stations ascending and drops exact duplicates, so the end
                // points, regular samples and PVI stations can be added in any order. For example,
                // range 100 to 1200 with interval 25 gives 100, 125, … 1175, plus 1200.
                SortedSet<double> stations = new SortedSet<double>();
                stations.Add(stationMin);
                stations.Add(stationMax);

                // The loop stops below stationMax. The end point was already added separately, so
                // it is present even when the interval does not divide the range evenly.
                for (double s = stationMin; s < stationMax; s += sampleInterval)
                    stations.Add(s);

                try
                {
                    // PVI stations put grade breaks on vertices instead of between samples. The
                    // 1e-6 tolerance admits PVIs at the range ends that differ only by rounding.
                    // If the PVIs cannot be read, the regularly sampled stations are still used.
                    foreach (ProfilePVI pvi in profile.PVIs)
                    {
                        if (pvi.Station >= stationMin - 0.000001 && pvi.Station <= stationMax + 0.000001)
                            stations.Add(pvi.Station);
                    }
                }
                catch
                {
                }

                Autodesk.AutoCAD.DatabaseServices.Polyline polyline = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                int vertexIndex = 0;

                foreach (double station in stations)
                {
                    double elevation;

                    // A station where the profile yields no elevation throws here and is skipped
                    // instead of ending the whole conversion.
                    try
                    {
                        elevation = profile.ElevationAt(station);
                    }
                    catch
                    {
                        continue;
                    }

                    double x = 0.0;
                    double y = 0.0;

                    // Stations the view cannot map to drawing coordinates are skipped too.
                    // vertexIndex advances only on success, so vertex indices stay contiguous.
                    bool ok = profileView.FindXYAtStationAndElevation(station, elevation, ref x, ref y);
                    if (!ok)
                        continue;

                    // Zero bulge and zero widths make every segment straight, so vertical curves
                    // are approximated only as finely as the sample spacing allows.
                    polyline.AddVertexAt(vertexIndex, new Autodesk.AutoCAD.Geometry.Point2d(x, y), 0.0, 0.0, 0.0);

                    vertexIndex++;
                }

                // The polyline is not in the database yet, so it must be disposed explicitly
                // before throwing.
                if (polyline.NumberOfVertices < 2)
                {
                    polyline.Dispose();
                    throw new System.InvalidOperationException("Polyline oluşturmak için yeterli profil noktası üretilemedi.");
                }

                polyline.LayerId = profile.LayerId;

                BlockTable bt = tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                // Only model space is opened for write; the block table is only read to find it.
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false) as BlockTableRecord;

                newPolylineId = btr.AppendEntity(polyline);
                // Must follow AppendEntity so the transaction takes ownership of the new object
                // and commits it.
                tr.AddNewlyCreatedDBObject(polyline, true);

                tr.Commit();
            }

            // Runs after the transaction has committed and the document lock has been released.
            doc.Editor.Regen();
            return newPolylineId;
        }

        /// <summary>
        /// Turns drawn lines, arcs and polylines into a profile on a picked view. The steps run in
        /// order: pick the view, select the entities, read the view defaults, build a unique name
        /// and a style list, show the dialog, read the geometry with the confirmed reference
        /// elevation, sort and validate it, then create the profile.
        /// </summary>
        private void btnGeometryToProfile_Click(object sender, EventArgs e)

        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            // Captured while the form is still visible and passed to the dialog. It is null when
            // the combo box has nothing selected.
            string permanentProfileName = comboBox1 != null && comboBox1.SelectedItem != null
                ? comboBox1.SelectedItem.ToString()
                : null;

            bool oldTopMost = this.TopMost;

            try
            {
                TopMost = false;
                this.Hide();
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();

                Autodesk.AutoCAD.DatabaseServices.ObjectId profileViewId = SelectProfileView(doc, "\nProfil oluşturulacak Profile View'i seçin: ");
                if (profileViewId.IsNull)
                    return;

                // The selection has no type filter. ReadSelectedProfileGeometry ignores entities
                // that are not lines, arcs or polylines, and throws on a closed polyline.
                PromptSelectionOptions optsSel = new PromptSelectionOptions();
                optsSel.MessageForAdding = "\nProfil geometrisi olacak LINE / POLYLINE / ARC nesnelerini seçin: ";

                Autodesk.AutoCAD.EditorInput.PromptSelectionResult selRes = doc.Editor.GetSelection(optsSel);
                if (selRes.Status != PromptStatus.OK)
                    return;

                double defaultReferenceElevation;
                bool needsInitialization;
                // Read before the dialog so that the view's minimum elevation, and whether its
                // ranges are unusable, can be offered as defaults.
                ReadProfileViewDefaults(doc, profileViewId, out defaultReferenceElevation, out needsInitialization);

                string defaultName = BuildUniqueProfileName(doc, profileViewId, "1E1_Profil");
                List<ProfileChoiceItem> profileStyles = ReadProfileStylesForNewGeometry(doc);

                using (NewProfileGeometryForm form = new NewProfileGeometryForm(
                    defaultName,
                    defaultReferenceElevation,
                    needsInitialization,
                    profileStyles,
                    permanentProfileName))
                {
                    if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;

                    ProfileGeometryViewFrame frame;
                    // Geometry is read only after OK, using the elevation the user confirmed.
                    // frame carries the view's station range and mapping basis on to profile
                    // creation.
                    List<ProfilePrimitive> primitives = ReadSelectedProfileGeometry(
                         doc,
                         profileViewId,
                         selRes.Value,
                         form.ReferenceElevation,
                         out frame);

                    // This happens, for example, when the selection holds no line, arc or
                    // polyline.
                    if (primitives.Count == 0)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "Secimde kullanilabilir LINE / POLYLINE / ARC geometrisi bulunamadi.",
                            "Geometriden Profil",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information);
                        return;
                    }

                    // Works on the list in place before it is passed to profile creation.
                    SortAndValidateProfilePrimitives(primitives);

                    string detail;
                    ObjectId createdProfileId = CreateCivilProfileFromPrimitives(
                        doc,
                        profileViewId,
                        primitives,
                        form.ProfileName,
                        form.ProfileStyleId,
                        form.AutoCreateVerticalCurves,
                        form.ExpandProfileView,
                        frame,
                        out detail);

                    // Shown only when an id came back; detail is filled by the creation call.
                    if (!createdProfileId.IsNull)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "Civil 3D Layout Profile oluşturuldu." + Environment.NewLine + Environment.NewLine +
                            detail + Environment.NewLine + Environment.NewLine +
                            "Profil adı: " + form.ProfileName,
                            "Geometriden Profil",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Line/Polyline geometrisinden profil oluşturulurken hata oluştu." + Environment.NewLine + Environment.NewLine +
                    exc.Message,
                    "Geometriden Profil",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                try
                {
                    this.Show();
                    this.TopMost = oldTopMost;
                    this.Activate();
                }
                catch { }
            }
        }

        /// <summary>
        /// The transaction is disposed without commit. needsInitialization is true when either
        /// range is non-finite or no wider than 1e-8. The reference elevation becomes the view's
        /// minimum only when the elevation range is valid and otherwise stays 0. For example, a
        /// view with elevations 95 to 135 and stations 0 to 800 gives 95 and false.
        /// </summary>
        private void ReadProfileViewDefaults(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            Autodesk.AutoCAD.DatabaseServices.ObjectId profileViewId,
            out double referenceElevation,
            out bool needsInitialization)
        {
            referenceElevation = 0.0;
            needsInitialization = false;

            using (doc.LockDocument())
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Autodesk.Civil.DatabaseServices.ProfileView pv = tr.GetObject(profileViewId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.ProfileView;
                if (pv == null) throw new System.InvalidOperationException("Profile View acilamadi.");

                double elevationMin = pv.ElevationMin;
                double elevationMax = pv.ElevationMax;
                needsInitialization =
                    !IsFiniteProfileValue(elevationMin) || !IsFiniteProfileValue(elevationMax) || (elevationMax - elevationMin) <= 1e-08 ||
                    !IsFiniteProfileValue(pv.StationStart) || !IsFiniteProfileValue(pv.StationEnd) || (pv.StationEnd - pv.StationStart) <= 1e-08;

                // The selected Profile View is only a reference. Do not let an existing bad
                // view range become the default elevation of a new geometry-derived profile.
                if (IsFiniteProfileValue(elevationMin) && IsFiniteProfileValue(elevationMax) && (elevationMax - elevationMin) > 1e-08)
                    referenceElevation = elevationMin;
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities, so only real numbers are accepted as range values.
        /// </summary>
        private static bool IsFiniteProfileValue(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Validation comes first, so an invalid pair throws before the range mode is touched. The
        /// mode is then set to user-specified before the limits are assigned.
        /// </summary>
        private static void SetProfileViewElevations(Autodesk.Civil.DatabaseServices.ProfileView view, double min, double max)
        {
            if (!(max > min) || !IsFiniteProfileValue(min) || !IsFiniteProfileValue(max))
                throw new System.InvalidOperationException("Gecersiz Profile View kot araligi.");

            view.ElevationRangeMode = Autodesk.Civil.DatabaseServices.ElevationRangeType.UserSpecified;

            // Civil 3D validates each assignment individually. If the new maximum would
            // temporarily cross the existing minimum, first raise the maximum to its
            // final value and then move the minimum into place.
            if (min > view.ElevationMax)
            {
                // For example, with a current range of 0 to 10 and a new range of 50 to 150, the
                // maximum becomes 150 first and then the minimum becomes 50. Setting the minimum
                // first would put 50 above the existing maximum of 10.
                view.ElevationMax = max;
                view.ElevationMin = min;
            }
            else
            {
                // Setting the minimum first is valid here: from 0 to 10 toward -20 to 5, the
                // minimum becomes -20 (still below 10) and then the maximum becomes 5.
                view.ElevationMin = min;
                view.ElevationMax = max;
            }
        }

        /// <summary>
        /// Applies the same validation and assignment order as SetProfileViewElevations to the
        /// station range.
        /// </summary>
        private static void SetProfileViewStations(Autodesk.Civil.DatabaseServices.ProfileView view, double min, double max)
        {
            if (!(max > min) || !IsFiniteProfileValue(min) || !IsFiniteProfileValue(max))
                throw new System.InvalidOperationException("Gecersiz Profile View KM araligi.");

            view.StationRangeMode = Autodesk.Civil.DatabaseServices.StationRangeType.UserSpecified;

            if (min > view.StationEnd)
            {
                // For example, with current stations 0 to 100 and new stations 500 to 900, the end
                // is raised to 900 before the start moves to 500.
                view.StationEnd = max;
                view.StationStart = min;
            }
            else
            {
                view.StationStart = min;
                view.StationEnd = max;
            }
        }

        /// <summary>
        /// Rejects split views, then repairs a degenerate elevation range (to the reference
        /// elevation plus 100) or station range (to the full alignment) on the opened view. It
        /// builds the converter and the frame from the possibly repaired view and turns each line,
        /// arc and polyline segment into primitives. The transaction ends with Abort, so the
        /// repairs only serve this calculation and are rolled back.
        /// </summary>
        private List<ProfilePrimitive> ReadSelectedProfileGeometry(Autodesk.AutoCAD.ApplicationServices.Document doc, Autodesk.AutoCAD.DatabaseServices.ObjectId profileViewId, Autodesk.AutoCAD.EditorInput.SelectionSet selection, double referenceElevation, out ProfileGeometryViewFrame frame)
        {
            frame = null;
            List<ProfilePrimitive> primitives = new List<ProfilePrimitive>();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Autodesk.Civil.DatabaseServices.ProfileView pv = tr.GetObject(profileViewId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.ProfileView;
                if (pv == null)
                {
                    throw new System.InvalidOperationException("Profile View açılamadı.");
                }

                Autodesk.Civil.DatabaseServices.Alignment axis = tr.GetObject(pv.AlignmentId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Alignment;
                if (axis == null) throw new System.InvalidOperationException("Profile View guzergahi bulunamadi.");

                if (pv.SplitProfileView) throw new System.InvalidOperationException("Bolunmus (Split) Profile View ile geometriden profil donusumu desteklenmiyor. Bolunmemis bir gorunum secin.");

                double originalElevationMin = pv.ElevationMin;
                double originalElevationMax = pv.ElevationMax;
                double originalStationStart = pv.StationStart;
                double originalStationEnd = pv.StationEnd;

                bool repairElevation =
                    !IsFiniteProfileValue(originalElevationMin) ||
                    !IsFiniteProfileValue(originalElevationMax) ||
                    (originalElevationMax - originalElevationMin) <= 1e-08;

                bool repairStation =
                    !IsFiniteProfileValue(originalStationStart) ||
                    !IsFiniteProfileValue(originalStationEnd) ||
                    (originalStationEnd - originalStationStart) <= 1e-08;

                if (repairElevation || repairStation)
                {
                    // The view is opened for write only when a repair is needed.
                    pv.UpgradeOpen();
                }

                if (repairElevation)
                {
                    // For example, a reference elevation of 95 gives a temporary range of 95 to
                    // 195.
                    SetProfileViewElevations(pv, referenceElevation, referenceElevation + 100.0);
                }

                if (repairStation)
                {
                    // A zero-length alignment would make the station range invalid, so this throws
                    // with a specific message first.
                    if ((axis.EndingStation - axis.StartingStation) <= 1e-08) throw new System.InvalidOperationException("Guzergahin baslangic ve bitis KM'si ayni. Civil 3D Alignment geometrisini kontrol edin.");
                    SetProfileViewStations(pv, axis.StartingStation, axis.EndingStation);
                }

                // Both values are 0 when the elevation range was repaired. Otherwise, an original
                // range of 80 to 130 with reference 95 gives a span of 50 and an offset of 15.
                double previousElevationSpan =
                    repairElevation ? 0.0 : (originalElevationMax - originalElevationMin);

                double originalElevationOffset =
                    repairElevation ? 0.0 : (referenceElevation - originalElevationMin);

                ProfileViewExtrapolator converter =
                    new ProfileViewExtrapolator(pv, originalElevationOffset);

                // Calibration happens before the basis is copied into the frame and before any
                // point is converted.
                converter.EnsureCalibrated();

                frame = new ProfileGeometryViewFrame();
                // The station range recorded here is the one after any repair, not the original.
                frame.StationStart = pv.StationStart;
                frame.StationEnd = pv.StationEnd;
                frame.BaseElevation = referenceElevation;
                frame.PreviousElevationSpan = previousElevationSpan;
                frame.OriginalElevationMin = originalElevationMin;

                // Records whether either range was repaired, together with the view's insertion
                // point.
                frame.WasDegenerate = repairElevation || repairStation;
                frame.ViewLocation = pv.Location;

                converter.CopyBasis(frame);

                foreach (Autodesk.AutoCAD.EditorInput.SelectedObject so in selection)
                {
                    if (so == null || so.ObjectId.IsNull) continue;
                    Autodesk.AutoCAD.DatabaseServices.DBObject obj = tr.GetObject(so.ObjectId, OpenMode.ForRead, false);
                    // Each entity type is tried in turn, and anything else is ignored. Only X and
                    // Y are passed on; Z is dropped.
                    Autodesk.AutoCAD.DatabaseServices.Line line = obj as Autodesk.AutoCAD.DatabaseServices.Line;
                    if (line != null)
                    {
                        AddPrimitiveFromScreenPoints(converter, new Autodesk.AutoCAD.Geometry.Point2d(line.StartPoint.X, line.StartPoint.Y), new Autodesk.AutoCAD.Geometry.Point2d(line.EndPoint.X, line.EndPoint.Y), false, primitives);
                        continue;
                    }

                    Autodesk.AutoCAD.DatabaseServices.Arc arc = obj as Autodesk.AutoCAD.DatabaseServices.Arc;
                    if (arc != null)
                    {
                        // Only the arc's end points are passed, together with an arc flag.
                        AddPrimitiveFromScreenPoints(converter, new Autodesk.AutoCAD.Geometry.Point2d(arc.StartPoint.X, arc.StartPoint.Y), new Autodesk.AutoCAD.Geometry.Point2d(arc.EndPoint.X, arc.EndPoint.Y), true, primitives);
                        continue;
                    }

                    Autodesk.AutoCAD.DatabaseServices.Polyline pline = obj as Autodesk.AutoCAD.DatabaseServices.Polyline;
                    if (pline != null)
                    {
                        // A closed polyline stops the whole read instead of being skipped.
                        if (pline.Closed)
                            throw new System.InvalidOperationException("Kapalı polyline profil geometrisi olarak kullanılamaz.");

                        // A polyline with n vertices gives n-1 segments, and one with zero or one
                        // vertex gives none. A segment is flagged as an arc when its bulge
                        // magnitude exceeds 1e-9.
                        int n = Math.Max(0, pline.NumberOfVertices - 1);
                        for (int i = 0; i < n; i++)
                        {
                            Autodesk.AutoCAD.Geometry.Point3d a = pline.GetPoint3dAt(i);
                            Autodesk.AutoCAD.Geometry.Point3d b = pline.GetPoint3dAt(i + 1);
                            bool isArc = Math.Abs(pline.GetBulgeAt(i)) > 1e-9;
                            AddPrimitiveFromScreenPoints(converter, new Autodesk.AutoCAD.Geometry.Point2d(a.X, a.Y), new Autodesk.AutoCAD.Geometry.Point2d(b.X, b.Y), isArc, primitives);
                        }
                    }
                }

                // Discards the view repairs made above. The primitives and frame were already
                // computed from the repaired view and are still returned.
                tr.Abort();
            }

            return primitives;
        }


    }
}
