/*
 * A small fixed-size window of four stacked buttons: three type a command name into the active
 * drawing's command line, and one opens the wall tools form as a modeless window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// The geometry tools window (GEOMETRYTOOL): starts the geometry commands that stand beside it.
    /// </summary>
    public class GeometriTools : Form
    {
        public GeometriTools()
        {
            Text = "Geometri Araçları";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(260, 164);
            AddButton("btnCornerPoint", "Temel Köşe COGO Noktaları", "CORNERPOINT", 10);
            AddButton("btnTextExplode", "Metinden Geometri", "1E1_TEXT_EXPLODE", 46);
            var duvar = new Button { Name = "btnWallTools", Text = "Duvar Araçları", Left = 10, Top = 82, Width = 240, Height = 30 };
            // Every click builds a new form, so repeated clicks open several wall tool windows.
            duvar.Click += (s, e) => new DuvarAraclariForm().Show(new WallModelessWindowOwner());
            Controls.Add(duvar);
            AddButton("btnAdvancedSelect", "Gelişmiş Nesne Seçimi", "ADVANCEDSELECT", 118);
        }

        private void AddButton(string name, string text, string command, int top)
        {
            var button = new Button { Name = name, Text = text, Left = 10, Top = top, Width = 240, Height = 30 };
            // The trailing space ends the command input as Enter would; with no active drawing the
            // null-conditional call does nothing.
            button.Click += (s, e) => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command + " ", true, false, true);
            Controls.Add(button);
        }
    }
}
