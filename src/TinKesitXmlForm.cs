/*
 * A dialog that gathers the inputs for a TIN cross-section export, runs the build and writes the
 * file. On opening, it lists the current space's alignments and every TIN surface, then selects
 * the first of each, which fills in the station range and a default output path. The write button
 * turns the controls into a TinKesitXmlRequest and passes it to TinKesitXmlEngine.Build with a
 * progress callback. The result then goes to TinKesitXmlWriter.Write. Errors along that path
 * appear in the status label and a message box instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// TIN → cross-section LandXML 1.0 for the Leica RoadRunner (a sibling of the corridor Leica export): the
    /// surface is cut across the alignment at each interval, and the sections are written with L/R/CL codes.
    /// </summary>
    public sealed class TinKesitXmlForm : Form
    {
        /// <summary>
        /// Kept in step with the combo items: item i of a combo box is entry i of its list, so a
        /// selected index maps straight to an id.
        /// </summary>
        private readonly List<ObjectId> _alignmentIds = new List<ObjectId>();
        private readonly List<ObjectId> _surfaceIds = new List<ObjectId>();
        private ComboBox cmbAlignment, cmbSurface;
        private TextBox txtStart, txtEnd, txtInterval, txtMerge, txtLongitudinal, txtLeft, txtRight, txtCenter, txtSectionSurface, txtOutput;
        private CheckBox chkCenter, chkConnections;
        private Label lblStatus;

        public TinKesitXmlForm()
        {
            Text = "TIN'den Kesit XML - Leica / LandXML 1.0";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 470);
            // The running row position; each Row call advances it by 28 pixels.
            int y = 10;
            cmbAlignment = Row<ComboBox>("cmbAlignment", "Güzergah:", ref y);
            cmbAlignment.DropDownStyle = ComboBoxStyle.DropDownList;
            // Hooked up before LoadObjects runs, so selecting the first alignment there already
            // fills in the stations.
            cmbAlignment.SelectedIndexChanged += (s, e) => FillStations();
            cmbSurface = Row<ComboBox>("cmbSurface", "TIN Yüzey:", ref y);
            cmbSurface.DropDownStyle = ComboBoxStyle.DropDownList;
            txtStart = Row<TextBox>("txtStart", "KM Başlangıç:", ref y);
            txtEnd = Row<TextBox>("txtEnd", "KM Bitiş:", ref y);
            txtInterval = Row<TextBox>("txtInterval", "Kesit Aralığı (m):", ref y, "20");
            txtMerge = Row<TextBox>("txtMerge", "Birleştirme Toleransı (m):", ref y, "0.01");
            txtLongitudinal = Row<TextBox>("txtLongitudinal", "Boyuna Eşleme Toleransı (m):", ref y, "0.5");
            txtLeft = Row<TextBox>("txtLeft", "Sol Kod Öneki:", ref y, "L");
            txtRight = Row<TextBox>("txtRight", "Sağ Kod Öneki:", ref y, "R");
            txtCenter = Row<TextBox>("txtCenter", "Eksen Kodu:", ref y, "CL");
            txtSectionSurface = Row<TextBox>("txtSectionSurface", "Kesit Yüzey Adı:", ref y, "Cst");
            chkCenter = new CheckBox { Name = "chkCenter", Text = "Eksen noktası ekle", Checked = true, Location = new System.Drawing.Point(10, y), AutoSize = true };
            chkConnections = new CheckBox { Name = "chkConnections", Text = "RoadRunner bağlantılarını yaz", Checked = true, Location = new System.Drawing.Point(220, y), AutoSize = true };
            Controls.Add(chkCenter); Controls.Add(chkConnections);
            y += 28;
            txtOutput = Row<TextBox>("txtOutput", "XML Dosyası:", ref y);
            // Row has already moved y to the next line, so y - 28 puts the button beside the
            // output box.
            var btnBrowse = new Button { Name = "btnBrowse", Text = "...", Location = new System.Drawing.Point(420, y - 28), Size = new Size(30, 22) };
            btnBrowse.Click += (s, e) => Browse();
            Controls.Add(btnBrowse);
            var btnWrite = new Button { Name = "btnWrite", Text = "XML Üret", Location = new System.Drawing.Point(10, y), Size = new Size(200, 30) };
            btnWrite.Click += (s, e) => WriteXml();
            var btnClose = new Button { Name = "btnClose", Text = "Kapat", Location = new System.Drawing.Point(250, y), Size = new Size(200, 30) };
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnWrite); Controls.Add(btnClose);
            lblStatus = new Label { Name = "lblStatus", Location = new System.Drawing.Point(10, y + 36), Size = new Size(440, 40) };
            Controls.Add(lblStatus);
            // Called last because it selects items, which fires FillStations, and FillStations
            // needs the text boxes created above.
            LoadObjects();
        }

        /// <summary>
        /// Adds a caption label at x 10 and the control at x 210 on the current row; text sets the
        /// control's initial value.
        /// </summary>
        private T Row<T>(string name, string caption, ref int y, string text = "") where T : Control, new()
        {
            Controls.Add(new Label { Text = caption, Location = new System.Drawing.Point(10, y + 3), Size = new Size(200, 20) });
            var c = new T { Name = name, Text = text, Location = new System.Drawing.Point(210, y), Size = new Size(205, 22) };
            Controls.Add(c);
            y += 28;
            return c;
        }

        private static Document Doc => AcadApp.DocumentManager.MdiActiveDocument;

        private void LoadObjects()
        {
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                // Only alignments in the current space are listed, while surfaces come from the
                // whole Civil document.
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(Doc.Database.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    Alignment a = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (a != null) { _alignmentIds.Add(id); cmbAlignment.Items.Add(a.Name); }
                }
                foreach (ObjectId id in CivilApplication.ActiveDocument.GetSurfaceIds())
                {
                    TinSurface s = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                    if (s != null) { _surfaceIds.Add(id); cmbSurface.Items.Add(s.Name); }
                }
                tr.Commit();
            }
            if (cmbAlignment.Items.Count > 0) cmbAlignment.SelectedIndex = 0;
            if (cmbSurface.Items.Count > 0) cmbSurface.SelectedIndex = 0;
        }

        private void FillStations()
        {
            // With nothing selected there is nothing to fill.
            if (cmbAlignment.SelectedIndex < 0) return;
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                Alignment a = (Alignment)tr.GetObject(_alignmentIds[cmbAlignment.SelectedIndex], OpenMode.ForRead);
                // Example: 1234.56789 is shown as "1234.568". Invariant culture lets Number read
                // it back.
                txtStart.Text = a.StartingStation.ToString("0.###", CultureInfo.InvariantCulture);
                txtEnd.Text = a.EndingStation.ToString("0.###", CultureInfo.InvariantCulture);
                // A path already in the box, typed or browsed, is kept when the alignment changes.
                if (string.IsNullOrWhiteSpace(txtOutput.Text))
                    txtOutput.Text = Path.Combine(Path.GetTempPath(), a.Name + "_TIN_KESIT.xml");
                tr.Commit();
            }
        }

        private void Browse()
        {
            // The dialog starts from the current file name, and the path changes only on OK.
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "LandXML (*.xml)|*.xml", FileName = Path.GetFileName(txtOutput.Text) })
                if (dlg.ShowDialog(this) == DialogResult.OK) txtOutput.Text = dlg.FileName;
        }

        private static double Number(TextBox box, string caption)
        {
            double v;
            // A comma is read as the decimal point: "12,5" gives 12.5, while "1,234.5" becomes
            // "1.234.5" and fails.
            if (!double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                throw new FormatException(caption + " sayı olmalıdır.");
            return v;
        }

        private void WriteXml()
        {
            try
            {
                // Guards the list lookups below against an empty selection.
                if (cmbAlignment.SelectedIndex < 0 || cmbSurface.SelectedIndex < 0)
                    throw new InvalidOperationException("Güzergah ve TIN yüzey seçin.");
                // Fields are parsed in order, so the first bad field stops the run with its
                // caption in the message.
                var request = new TinKesitXmlRequest
                {
                    AlignmentId = _alignmentIds[cmbAlignment.SelectedIndex],
                    SurfaceId = _surfaceIds[cmbSurface.SelectedIndex],
                    StartStation = Number(txtStart, "KM Başlangıç"),
                    EndStation = Number(txtEnd, "KM Bitiş"),
                    Interval = Number(txtInterval, "Kesit aralığı"),
                    MergeTolerance = Number(txtMerge, "Birleştirme toleransı"),
                    LongitudinalMatchTolerance = Number(txtLongitudinal, "Boyuna eşleme toleransı"),
                    LeftPrefix = txtLeft.Text,
                    RightPrefix = txtRight.Text,
                    CenterCode = txtCenter.Text,
                    CrossSectionSurfaceName = txtSectionSurface.Text,
                    AddCenterPoint = chkCenter.Checked,
                    WriteRoadRunnerConnections = chkConnections.Checked
                };
                // DoEvents lets the status label repaint while the build runs on the UI thread.
                TinKesitDataset data = TinKesitXmlEngine.Build(Doc, request, p => { lblStatus.Text = p.Stage + " " + p.Percent + "%"; System.Windows.Forms.Application.DoEvents(); });
                // The path is trimmed here and in the messages, so the writer and the reports use
                // the same file name.
                TinKesitXmlWriter.Write(Doc, txtOutput.Text.Trim(), request, data);
                lblStatus.Text = data.Sections.Count + " kesit, " + data.TotalPointCount + " nokta yazıldı: " + txtOutput.Text.Trim();
                Doc.Editor.WriteMessage("\n[TIN Kesit XML] " + lblStatus.Text);
            }
            catch (Exception ex)
            {
                // Build, write and parse errors all end here and are not rethrown.
                lblStatus.Text = "Hata: " + ex.Message;
                MessageBox.Show(this, ex.Message, "TIN'den Kesit XML", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
