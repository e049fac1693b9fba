/*
 * Collects a KMZ/KML path, an import mode and a text-height multiplier, then hands them to an
 * AutoCAD command instead of importing inside the dialog. Choosing a file parses it once, only to
 * show label counts. The coordinate-system and terrain buttons hide this form, open another
 * modeless dialog, and bring this form back when that dialog closes. Import requires an existing
 * file, an active coordinate system code and an open drawing. It then stores the job in
 * KmzQuickPendingJob, queues PELNEVIO_KMZ_QUICK_EXEC and closes. The coordinate status label and
 * the Import button's enabled state are refreshed together.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace _valmeTia.KmzImportModulu.Quick
{
    internal sealed class KmzQuickImportForm : Form
    {
        /// <summary>
        /// Read-only, so the path can only be set through the browse dialog.
        /// </summary>
        private readonly TextBox txtFile;
        private readonly Label lblCoordinate;
        private readonly Label lblInfo;
        /// <summary>
        /// The three mode buttons share one group box, so checking one clears the others; Hybrid
        /// starts checked.
        /// </summary>
        private readonly RadioButton rbHybrid;
        private readonly RadioButton rbTextOnly;
        private readonly RadioButton rbMapOnly;
        private readonly NumericUpDown numTextScale;
        private readonly Button btnImport;

        public KmzQuickImportForm()
        {
            Text = "PELNEVIO KMZ / KML Hızlı İçe Aktar";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(690, 444);
            Font = new Font("Segoe UI", 9f);

            Label title = new Label { Text = "KMZ / KML → Civil 3D (Hızlı Hibrit V0.2)", Font = new Font("Segoe UI", 13f, FontStyle.Bold), Location = new Point(18, 16), Size = new Size(650, 30) };
            Controls.Add(title);

            Label lbl = new Label { Text = "Dosya:", Location = new Point(18, 62), Size = new Size(70, 24) };
            Controls.Add(lbl);
            txtFile = new TextBox { Location = new Point(90, 58), Size = new Size(475, 27), ReadOnly = true };
            Controls.Add(txtFile);
            Button btnBrowse = new Button { Text = "Seç...", Location = new Point(575, 56), Size = new Size(92, 31) };
            btnBrowse.Click += BtnBrowse_Click;
            Controls.Add(btnBrowse);

            lblCoordinate = new Label { Location = new Point(18, 104), Size = new Size(455, 28), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            Controls.Add(lblCoordinate);
            Button btnCoordinate = new Button { Text = "Koordinat Sistemi Tanımla", Location = new Point(485, 99), Size = new Size(182, 34) };
            btnCoordinate.Click += BtnCoordinate_Click;
            Controls.Add(btnCoordinate);

            GroupBox mode = new GroupBox { Text = "Aktarım modu", Location = new Point(18, 148), Size = new Size(649, 112) };
            Controls.Add(mode);
            rbHybrid = new RadioButton { Text = "Hibrit (önerilen): MAPIMPORT vektörleri + Google Earth etiketleri gerçek TEXT", Location = new Point(16, 25), Size = new Size(610, 24), Checked = true };
            mode.Controls.Add(rbHybrid);
            rbTextOnly = new RadioButton { Text = "Yalnız TEXT: mevcut MAPIMPORT sonucuna sadece eksik yazıları ekle", Location = new Point(16, 52), Size = new Size(610, 24) };
            mode.Controls.Add(rbTextOnly);
            rbMapOnly = new RadioButton { Text = "Yalnız MAPIMPORT: standart vektör aktarımı", Location = new Point(16, 79), Size = new Size(610, 24) };
            mode.Controls.Add(rbMapOnly);

            Label lblScale = new Label { Text = "Yazı yükseklik çarpanı:", Location = new Point(18, 278), Size = new Size(175, 24) };
            Controls.Add(lblScale);
            // The decimal value is later cast to double for the job, for example 1.25m becomes
            // 1.25, and it stays within 0.10 to 10.00.
            numTextScale = new NumericUpDown { Location = new Point(200, 275), Size = new Size(85, 27), DecimalPlaces = 2, Minimum = 0.10m, Maximum = 10.00m, Increment = 0.10m, Value = 1.00m };
            Controls.Add(numTextScale);
            lblInfo = new Label { Text = "GroundOverlay adları ve ikonu olmayan Point Placemark etiketleri native AutoCAD TEXT olur. Raster görseller henüz attach edilmez.", Location = new Point(18, 314), Size = new Size(465, 52), ForeColor = Color.DimGray };
            Controls.Add(lblInfo);
            btnImport = new Button { Text = "İÇE AKTAR", Location = new Point(500, 377), Size = new Size(167, 58), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            btnImport.Click += BtnImport_Click;
            Controls.Add(btnImport);

            Button btnTerrain = new Button { Text = "YOL / ALAN\nKOTLU NOKTALAR", Location = new Point(500, 310), Size = new Size(167, 57), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // Passes the current path, which may still be empty, to the terrain dialog.
            btnTerrain.Click += (a, b) => {
                KmzTerrainForm terrainForm = new KmzTerrainForm(txtFile.Text);
                Hide();
                // The IsDisposed check stops a closed form from being shown again. If the terrain
                // dialog was submitted, this form closes too; otherwise it returns to the front.
                terrainForm.FormClosed += (c, d) => { if (IsDisposed) return; if (terrainForm.Submitted) { Close(); } else { Show(); BringToFront(); Activate(); } };
                // A null owner and false for persisting size and location, so the dialog opens at
                // its own default placement.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, terrainForm, false);
            };
            Controls.Add(btnTerrain);

            // The Import button stays enabled until the first Shown event sets it from the
            // drawing's coordinate system.
            Shown += (a, b) => RefreshCoordinateStatus();
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Google Earth KML/KMZ|*.kml;*.kmz;*.zip|KML|*.kml|KMZ|*.kmz|ZIP|*.zip|Tüm Dosyalar|*.*";
                dialog.Title = "KMZ / KML Dosyası Seç";
                // Cancelling leaves any previously chosen path untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                txtFile.Text = dialog.FileName;
                try
                {
                    // Parsing here only produces counts for the info label. If it throws, the path
                    // stays selected and import can still be run.
                    KmzQuickDocument document = KmzQuickParser.Parse(dialog.FileName);
                    lblInfo.Text = "GroundOverlay: " + document.OverlayTexts.Count + " | İkonsuz Point etiketi: " + document.PointLabelTexts.Count + " | Toplam native TEXT: " + document.NativeTextCount + ".";
                }
                catch (Exception ex) { lblInfo.Text = "Dosya analizi uyarısı: " + ex.Message; }
            }
        }

        private void BtnCoordinate_Click(object sender, EventArgs e)
        {
            Hide();
            FrmCoordinateSystem1E1 dialog = new FrmCoordinateSystem1E1();
            // The coordinate status is refreshed after the dialog closes, because a system may
            // have been assigned while it was open.
            dialog.FormClosed += (a, b) => { if (IsDisposed) return; RefreshCoordinateStatus(); Show(); BringToFront(); Activate(); };
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, dialog, false);
        }

        private void BtnImport_Click(object sender, EventArgs e)
        {
            // All checks run again here, independent of the button's enabled state, since the
            // drawing may have changed since the last refresh.
            string path = (txtFile.Text ?? string.Empty).Trim();
            if (path.Length == 0 || !File.Exists(path)) { MessageBox.Show("Önce geçerli bir KMZ/KML dosyası seçin.", "PELNEVIO KMZ", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string cs = KmzQuickCadImporter.GetActiveCoordinateSystemCode();
            if (string.IsNullOrWhiteSpace(cs)) { MessageBox.Show("Aktif çizimde koordinat sistemi tanımlı değil. Önce Koordinat Sistemi Tanımla butonunu kullanın.", "PELNEVIO KMZ", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show("Aktif çizim bulunamadı.", "PELNEVIO KMZ", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            KmzQuickImportMode mode = KmzQuickImportMode.Hybrid;
            // If neither of the other buttons is checked, the mode falls back to Hybrid.
            if (rbTextOnly.Checked) mode = KmzQuickImportMode.NativeTextOnly; else if (rbMapOnly.Checked) mode = KmzQuickImportMode.MapImportOnly;
            // The job is stored before the command is queued, because the command runs only after
            // this handler returns and receives no arguments.
            KmzQuickPendingJob.Set(new KmzQuickImportJob { SourcePath = path, Mode = mode, TextHeightScale = (double)numTextScale.Value });
            // The trailing space acts as Enter. The arguments activate the document, keep it from
            // being wrapped up if it is inactive, and echo the command.
            doc.SendStringToExecute("PELNEVIO_KMZ_QUICK_EXEC ", true, false, true);
            Close();
        }

        private void RefreshCoordinateStatus()
        {
            string cs = KmzQuickCadImporter.GetActiveCoordinateSystemCode();
            // An empty or whitespace code disables Import and shows the status in red; any other
            // code enables it and shows the code in green.
            if (string.IsNullOrWhiteSpace(cs)) { lblCoordinate.Text = "Hedef koordinat sistemi: TANIMLI DEĞİL"; lblCoordinate.ForeColor = Color.Firebrick; btnImport.Enabled = false; }
            else { lblCoordinate.Text = "Hedef koordinat sistemi: " + cs; lblCoordinate.ForeColor = Color.DarkGreen; btnImport.Enabled = true; }
        }
    }
}
