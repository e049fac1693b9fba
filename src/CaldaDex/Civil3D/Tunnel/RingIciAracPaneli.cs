/*
 * Adds two AutoCAD commands: one prints a build tag, the full name of a viewer type and the file
 * path of the assembly that type was loaded from, and the other shows a modal panel of buttons.
 * Each panel button records a command name and closes the dialog. Only after the dialog returns is
 * that name sent to the active drawing to run. The form never runs commands itself; it only hands
 * a string back through CommandToRun.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Drawing.Drawing2D;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CaldaDex.Civil3D.Tunnel
{
    public sealed class RingIciAracPaneli
    {
        /// <summary>
        /// Holding the type here ties this panel to the viewer's assembly, and the diagnose command
        /// reports that assembly's location.
        /// </summary>
        private static readonly Type RequiredSmartViewer = typeof(RingIciKesitGelismis);
        private const string BuildTag = "AKILLI-KESIT-20261107-SAMPLELINE3M";

        [CommandMethod("E1_RINGICI_SURUM")]
        public void RingIciDiagnose()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active drawing there is no editor to write to, so the command does
            // nothing.
            if (doc == null) return;
            // The location comes from the assembly that holds the viewer type, so it shows which
            // DLL file supplied that type at run time.
            Assembly loaded = RequiredSmartViewer.Assembly;
            doc.Editor.WriteMessage("\n[1E1] RING ICI SURUM: " + BuildTag);
            doc.Editor.WriteMessage("\n[1E1] Gelismis form: " + RequiredSmartViewer.FullName);
            doc.Editor.WriteMessage("\n[1E1] Yuklenen DLL: " + loaded.Location);
            doc.Editor.WriteMessage("\n[1E1] Yeni goruntuleyici komutu: E1_RINGICI_KESIT");
        }

        [CommandMethod("E1_RINGICI_PANEL", CommandFlags.Modal)]
        public void ShowRingTools()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            doc.Editor.WriteMessage("\n[1E1] " + BuildTag + " | " + RequiredSmartViewer.FullName);
            using (RingToolsForm form = new RingToolsForm())
            {
                Application.ShowModalDialog(form);
                // CommandToRun stays null when the dialog is closed without pressing a button, so
                // nothing is sent then. The trailing space added to the name acts as Enter to
                // finish the command.
                if (!string.IsNullOrEmpty(form.CommandToRun))
                    doc.SendStringToExecute(form.CommandToRun + " ", true, false, false);
            }
        }

        private sealed class RingToolsForm : Form
        {
            /// <summary>
            /// Only Start sets this, and the caller reads it after ShowModalDialog returns.
            /// </summary>
            public string CommandToRun { get; private set; }

            public RingToolsForm()
            {
                Text = "zennorel.NET | Akıllı Ring İçi Araçlar (Kesim +/- / Sample Line 3m)";
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ClientSize = new Size(545, 301);
                BackColor = Color.FromArgb(242, 244, 247);
                Font = new Font("Segoe UI", 9.5f);

                Label title = new Label { Text = "TÜNEL RİNG İÇİ ÖLÇÜM ARAÇLARI", AutoSize = false, Left = 22, Top = 18, Width = 500, Height = 26, ForeColor = Color.FromArgb(35, 50, 70), Font = new Font("Segoe UI", 12f, FontStyle.Bold) };
                Controls.Add(title);

                Button analysis = MakeButton("1  |  Ring İçi Alım / Jalon Analizi", 57, Color.FromArgb(50, 110, 169));
                analysis.Click += delegate { Start("E1_RINGICIANALIZ"); };
                Controls.Add(analysis);

                Button circles = MakeButton("2  |  Ortalama KM - En Uygun Çemberleri Çiz", 116, Color.FromArgb(36, 132, 108));
                circles.Click += delegate { Start("E1_RINGICI_CEMBER"); };
                Controls.Add(circles);

                Button integrated = MakeButton("3  |  Akıllı Kesit, Eleme, Kesim Hattı ve TIN", 175, Color.FromArgb(77, 93, 166));
                integrated.Click += delegate { Start("E1_RINGICI_KESIT"); };
                Controls.Add(integrated);

                Label footer = new Label { Text = "Önizleme kaynak COGO noktalarını değiştirmez. DWG yayınlama ayrıca onaylanır.", AutoSize = false, Left = 23, Top = 246, Width = 500, Height = 39, ForeColor = Color.FromArgb(90, 98, 110) };
                Controls.Add(footer);
            }

            /// <summary>
            /// All buttons share the same left edge, width, height and font. Only the text,
            /// vertical position and colour vary, with tops spaced 59 pixels apart (57, 116, 175).
            /// </summary>
            private Button MakeButton(string text, int top, Color backColor)
            {
                return new Button { Text = text, Left = 22, Top = top, Width = 500, Height = 49, BackColor = backColor, ForeColor = Color.White, Font = new Font("Segoe UI", 10f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Cursor = Cursors.Hand };
            }

            /// <summary>
            /// Setting DialogResult to OK and then closing ends the modal loop. The command runs in
            /// the caller, not here, so the dialog has already returned before the string is sent
            /// to AutoCAD.
            /// </summary>
            private void Start(string command)
            {
                CommandToRun = command;
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
        }
    }
}
