/*
 * Three pieces support building cross sections in Civil 3D: a modal options dialog, a progress
 * window and a result holder. The options dialog reads section view styles, section styles and
 * surfaces from the drawing once, in its constructor, inside a document lock and a transaction. It
 * then exposes the margins, the chosen style ids and names, and the checked surface ids through
 * properties that read the controls live. The progress window is redrawn by hand through Report.
 * The result class is a mutable bag of names, counts and warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Nothing is cached; every public property reads its control when called, so values reflect
    /// whatever the user left in the controls.
    /// </summary>
    internal sealed class KspCivilSectionCreateOptionsForm : Form
    {
        private readonly NumericUpDown _left;
        private readonly NumericUpDown _right;
        private readonly ComboBox _sectionViewStyle;
        private readonly ComboBox _sectionStyle;
        private readonly CheckedListBox _surfaceList;

        /// <summary>
        /// The decimal control values are converted to double. NewWidthNumeric limits them to 0
        /// through 10000 with two decimals and 0.5 steps, and the constructor defaults both to
        /// 5.00.
        /// </summary>
        public double ExtraLeft => (double)_left.Value;
        public double ExtraRight => (double)_right.Value;
        /// <summary>
        /// When a combo has no selection, these give ObjectId.Null; the name properties give "-"
        /// instead.
        /// </summary>
        public ObjectId SectionViewStyleId => SelectedId(_sectionViewStyle);
        public ObjectId SectionStyleId => SelectedId(_sectionStyle);
        public string SectionViewStyleName => SelectedName(_sectionViewStyle);
        public string SectionStyleName => SelectedName(_sectionStyle);

        /// <summary>
        /// A new list is built on every get. Checked entries with a null or invalid id are dropped,
        /// so the list can be empty even when items are checked. Its order follows the list box,
        /// where the marked KSP surface sorts first.
        /// </summary>
        public List<ObjectId> SelectedSurfaceIds
        {
            get
            {
                var ids = new List<ObjectId>();
                foreach (object item in _surfaceList.CheckedItems)
                {
                    var surface = item as KspCivilSurfaceItem;
                    if (surface != null && !surface.Id.IsNull && surface.Id.IsValid)
                        ids.Add(surface.Id);
                }
                return ids;
            }
        }

        /// <summary>
        /// existingKspSurfaceId may be ObjectId.Null, in which case no surface is marked or
        /// pre-checked.
        /// </summary>
        public KspCivilSectionCreateOptionsForm(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            Autodesk.Civil.ApplicationServices.CivilDocument civilDoc,
            ObjectId existingKspSurfaceId)
        {
            // Both documents are checked before any control is built, because
            // LoadStylesAndSurfaces uses both.
            if (doc == null) throw new ArgumentNullException("doc");
            if (civilDoc == null) throw new ArgumentNullException("civilDoc");
            Text = "KSP Sample Line / Kesit Ayarları";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(650, 515);

            var information = new Label();
            information.Location = new System.Drawing.Point(16, 14);
            information.Size = new System.Drawing.Size(618, 48);
            information.Text = "Sample Line genişliği KSP kesitinin gerçek sol/sağ genişliğine ek pay verilerek hesaplanır. Band stili seçilmez. KSP'den üretilen yüzey kesitlere her zaman dahil edilir.";
            Controls.Add(information);

            Controls.Add(NewLabel("Sol tarafa eklenecek pay (m):", 18, 78, 260));
            _left = NewWidthNumeric(315, 75);
            _left.Value = 5.00M;
            Controls.Add(_left);

            Controls.Add(NewLabel("Sağ tarafa eklenecek pay (m):", 18, 113, 260));
            _right = NewWidthNumeric(315, 110);
            _right.Value = 5.00M;
            Controls.Add(_right);

            Controls.Add(NewLabel("Kesit görünümü stili (Section View):", 18, 158, 285));
            _sectionViewStyle = NewStyleCombo(315, 154, 315);
            Controls.Add(_sectionViewStyle);

            Controls.Add(NewLabel("Yüzey kesit stili (Section):", 18, 198, 285));
            _sectionStyle = NewStyleCombo(315, 194, 315);
            Controls.Add(_sectionStyle);

            Controls.Add(NewLabel("Kesitlerde ayrıca gösterilecek yüzeyler:", 18, 242, 300));
            _surfaceList = new CheckedListBox();
            _surfaceList.Location = new System.Drawing.Point(18, 268);
            _surfaceList.Size = new System.Drawing.Size(612, 145);
            _surfaceList.CheckOnClick = true;
            _surfaceList.IntegralHeight = false;
            _surfaceList.HorizontalScrollbar = true;
            Controls.Add(_surfaceList);

            var surfaceNote = new Label();
            surfaceNote.Location = new System.Drawing.Point(18, 417);
            surfaceNote.Size = new System.Drawing.Size(612, 36);
            surfaceNote.ForeColor = System.Drawing.Color.DimGray;
            surfaceNote.Text = "Çizimdeki yüzeyler pencere her açıldığında anlık okunur. Son üretilen KSP yüzeyi listede [KSP] olarak işaretli ve seçili gelir; diğer yüzeyleri de işaretleyebilirsiniz.";
            Controls.Add(surfaceNote);

            // This call must follow creation of the combos and the list box, since it fills them.
            LoadStylesAndSurfaces(doc, civilDoc, existingKspSurfaceId);

            var ok = new Button();
            ok.Location = new System.Drawing.Point(438, 467);
            ok.Size = new System.Drawing.Size(92, 32);
            ok.Text = "DEVAM";
            ok.DialogResult = DialogResult.OK;
            // ok.DialogResult is OK, so a click would close the form. Resetting DialogResult to
            // None here keeps the dialog open while either style is missing, including when the
            // combos were empty.
            ok.Click += delegate
            {
                if (SectionViewStyleId.IsNull || SectionStyleId.IsNull)
                {
                    MessageBox.Show(this, "Kesit görünümü ve yüzey kesit stilini seçin.", "KSP Kesit Ayarları",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.None;
                }
            };
            Controls.Add(ok);

            var cancel = new Button();
            cancel.Location = new System.Drawing.Point(538, 467);
            cancel.Size = new System.Drawing.Size(92, 32);
            cancel.Text = "İPTAL";
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            // Enter runs the same OK check, and Escape closes the dialog with Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Each id is opened for read. Objects of another type, or with a blank name, are skipped.
        /// Each style list is sorted by name, case-insensitively, in the current culture before it
        /// is added.
        /// </summary>
        private void LoadStylesAndSurfaces(Autodesk.AutoCAD.ApplicationServices.Document doc,
            Autodesk.Civil.ApplicationServices.CivilDocument civilDoc, ObjectId existingKspSurfaceId)
        {
            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var sectionViewStyles = new List<KspCivilStyleItem>();
                    foreach (ObjectId styleId in civilDoc.Styles.SectionViewStyles.Cast<ObjectId>())
                    {
                        var style = tr.GetObject(styleId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Styles.SectionViewStyle;
                        if (style != null && !string.IsNullOrWhiteSpace(style.Name))
                            sectionViewStyles.Add(new KspCivilStyleItem(style.Name, styleId));
                    }
                    foreach (var item in sectionViewStyles.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                        _sectionViewStyle.Items.Add(item);

                    var sectionStyles = new List<KspCivilStyleItem>();
                    foreach (ObjectId styleId in civilDoc.Styles.SectionStyles.Cast<ObjectId>())
                    {
                        var style = tr.GetObject(styleId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Styles.SectionStyle;
                        if (style != null && !string.IsNullOrWhiteSpace(style.Name))
                            sectionStyles.Add(new KspCivilStyleItem(style.Name, styleId));
                    }
                    foreach (var item in sectionStyles.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                        _sectionStyle.Items.Add(item);

                    var surfaces = new List<KspCivilSurfaceItem>();
                    var ids = civilDoc.GetSurfaceIds();
                    foreach (ObjectId id in ids)
                    {
                        var surface = tr.GetObject(id, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Surface;
                        if (surface == null || string.IsNullOrWhiteSpace(surface.Name)) continue;
                        // The marker is set only when a non-null, valid existing id equals this
                        // surface's id, so at most one surface in the drawing matches.
                        bool isKsp = !existingKspSurfaceId.IsNull && existingKspSurfaceId.IsValid && id == existingKspSurfaceId;
                        surfaces.Add(new KspCivilSurfaceItem(surface.Name, id, isKsp));
                    }
                    // Sorting a bool descending puts true first. For example, surfaces "b", "A"
                    // and a marked "K" are listed as K, A, b.
                    foreach (var item in surfaces.OrderByDescending(x => x.IsKspSurface)
                                                 .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        // Passing IsKspSurface as the check state pre-checks the marked surface,
                        // and SetSelected also highlights it. Add returns the new index, which the
                        // guard requires to be at least 0.
                        int index = _surfaceList.Items.Add(item, item.IsKspSurface);
                        if (item.IsKspSurface && index >= 0) _surfaceList.SetSelected(index, true);
                    }
                    // Everything was opened for read, so committing only ends the transaction;
                    // nothing is changed.
                    tr.Commit();
                }
            }
            // The first item is chosen by default. An empty combo stays unselected, so its
            // SelectedId is Null and OK is refused.
            if (_sectionViewStyle.Items.Count > 0) _sectionViewStyle.SelectedIndex = 0;
            if (_sectionStyle.Items.Count > 0) _sectionStyle.SelectedIndex = 0;
        }

        private static ObjectId SelectedId(ComboBox combo)
        {
            var item = combo == null ? null : combo.SelectedItem as KspCivilStyleItem;
            return item == null ? ObjectId.Null : item.Id;
        }

        private static string SelectedName(ComboBox combo)
        {
            var item = combo == null ? null : combo.SelectedItem as KspCivilStyleItem;
            return item == null ? "-" : item.Name;
        }

        private static Label NewLabel(string text, int x, int y, int width)
        {
            var label = new Label();
            label.Location = new System.Drawing.Point(x, y);
            label.Size = new System.Drawing.Size(width, 24);
            label.Text = text;
            return label;
        }

        private static NumericUpDown NewWidthNumeric(int x, int y)
        {
            var numeric = new NumericUpDown();
            numeric.Location = new System.Drawing.Point(x, y);
            numeric.Size = new System.Drawing.Size(150, 24);
            numeric.DecimalPlaces = 2;
            numeric.Minimum = 0.00M;
            numeric.Maximum = 10000.00M;
            numeric.Increment = 0.50M;
            numeric.TextAlign = HorizontalAlignment.Right;
            return numeric;
        }

        private static ComboBox NewStyleCombo(int x, int y, int width)
        {
            var combo = new ComboBox();
            combo.Location = new System.Drawing.Point(x, y);
            combo.Size = new System.Drawing.Size(width, 26);
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            return combo;
        }

        /// <summary>
        /// ToString supplies the text the combo displays. Id is what SelectionId hands back.
        /// </summary>
        private sealed class KspCivilStyleItem
        {
            public readonly string Name;
            public readonly ObjectId Id;
            public KspCivilStyleItem(string name, ObjectId id) { Name = name; Id = id; }
            public override string ToString() { return Name; }
        }

        private sealed class KspCivilSurfaceItem
        {
            public readonly string Name;
            public readonly ObjectId Id;
            public readonly bool IsKspSurface;
            public KspCivilSurfaceItem(string name, ObjectId id, bool isKspSurface)
            {
                Name = name;
                Id = id;
                IsKspSurface = isKspSurface;
            }
            /// <summary>
            /// Only the displayed text gets the marker; Name stays the plain surface name.
            /// </summary>
            public override string ToString()
            {
                return IsKspSurface ? Name + "   [KSP - son üretilen]" : Name;
            }
        }
    }

    /// <summary>
    /// With no control box and TopMost set, the window has no title-bar close and stays above other
    /// windows. It changes only through Report.
    /// </summary>
    internal sealed class KspCivilSectionProgressForm : Form
    {
        private readonly ProgressBar _progress;
        private readonly Label _message;

        public KspCivilSectionProgressForm()
        {
            Text = "KSP Kesitleri Oluşturuluyor";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ControlBox = false;
            TopMost = true;
            ClientSize = new System.Drawing.Size(520, 105);

            _message = new Label();
            _message.Location = new System.Drawing.Point(14, 14);
            _message.Size = new System.Drawing.Size(492, 34);
            _message.Text = "Hazırlanıyor...";
            Controls.Add(_message);

            _progress = new ProgressBar();
            _progress.Location = new System.Drawing.Point(14, 58);
            _progress.Size = new System.Drawing.Size(492, 24);
            _progress.Minimum = 0;
            _progress.Maximum = 100;
            Controls.Add(_progress);
        }

        /// <summary>
        /// Returns quietly once the form is disposed.
        /// </summary>
        public void Report(int percent, string message)
        {
            if (IsDisposed) return;
            // The value is clamped because ProgressBar.Value throws outside Minimum..Maximum; for
            // example, 130 becomes 100 and -5 becomes 0.
            int value = Math.Max(0, Math.Min(100, percent));
            _progress.Value = value;
            // A blank message falls back to the percent, such as "40%".
            _message.Text = string.IsNullOrWhiteSpace(message) ? value.ToString() + "%" : message;
            _progress.Refresh();
            _message.Refresh();
            // The explicit refreshes and DoEvents let the window repaint while the caller keeps
            // the UI thread busy. DoEvents also processes any other pending window messages.
            Refresh();
            System.Windows.Forms.Application.DoEvents();
        }
    }

    /// <summary>
    /// The counters start at zero and the names and id start empty or null. Warnings is a readonly
    /// reference, but the list itself can still be added to.
    /// </summary>
    internal sealed class KspCivilSectionBuildResult
    {
        public string SampleLineGroupName;
        public string SurfaceName;
        public ObjectId SurfaceId;
        public bool SurfaceSampled;
        public bool ReusedKspSurface;
        public int AdditionalSurfaceSampledCount;
        public int SampleLineCount;
        public int SectionViewCount;
        public int SkippedSectionCount;
        public int OuterBoundaryCount;
        public int HideBoundaryCount;
        public int BoundaryVertexCount;
        public readonly List<string> Warnings = new List<string>();
    }
}
