/*
 * Builds a fixed-size menu form of ten module buttons, labelled from the first list returned by
 * Dil.loadLanguage and kept disabled until Load. On Load the buttons are handed, with a
 * comma-separated rights string, to CokCokEmekVerildi. A click closes the form and sends the
 * module's command to the active document; AnaFormCommands opens the form modeless.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    /// <summary>
    /// The main menu (ribbon "Ana Menü", command DERSNET): one button a module, in the order of the rights
    /// string, each enabled by its right (CokCokEmekVerildi.emekHak) and starting the same command as the
    /// module's ribbon button.
    /// </summary>
    public class AnaForm : Form
    {
        public string traveller0 { get; set; }
        public string travelleR1 { get; set; }
        public string travelleR2 { get; set; }
        public string travelleR3 { get; set; }
        public string travelleR4 { get; set; }

        // Rights order: 0 Surface, 1 Route, 2 Superelevation, 3 Profile, 4 Point, 5 Infrastructure,
        // 6 Section, 7 Tunnel, 8 Calculation, 9 Corridor (Dil L1 items 1..10 in the same order).
        private static readonly string[,] Modules =
        {
            { "YuzeyAnalizi", "1E1_YUZEY_ANALIZI" },
            { "button2", "1E1_GUZERGAH_EDITORU" },
            { "button1", "1E1_DEVER_EDITORU" },
            { "button3", "1E1_PROFIL_EDITORU" },
            { "button6", "1E1_NOKTA_EDITORU" },
            { "button4", "1E1_ALTYAPI_ARACLARI" },
            { "button5", "1E1_KESIT_EDITORU" },
            { "button7", "1E1_TUNEL_KONTROLU" },
            { "button8", "1E1_HESAP_ARACLARI" },
            { "button9", "1E1_KORIDOR_ARACLARI" }
        };

        private readonly List<Button> _buttons = new List<Button>();

        public AnaForm()
        {
            // texts[0] is the window title and texts[1] to texts[10] label the ten buttons, so the
            // list needs at least eleven items.
            Dil dil = new Dil();
            dil.getSettings();
            List<string> texts = dil.loadLanguage()[0];
            Text = texts[0];
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Leaves room for ten 36-unit rows plus a 20-unit margin: 20 + 360 = 380.
            ClientSize = new Size(260, 20 + 36 * 10);
            for (int i = 0; i < 10; i++)
            {
                // The command is copied into a loop-local variable, so each click handler keeps
                // its own module's command.
                string command = Modules[i, 1];
                var button = new Button { Name = Modules[i, 0], Text = texts[i + 1], Left = 10, Top = 10 + 36 * i, Width = 240, Height = 30, Enabled = false };
                button.Click += (s, e) => OpenModule(command);
                _buttons.Add(button);
                Controls.Add(button);
            }
            Load += AnaForm_Load;
        }

        private void AnaForm_Load(object sender, EventArgs e)
        {
            string[] rights = new string[10];
            // Builds one flag per module in rights order; for example, rights 0 and 3 alone give
            // "1,0,0,1,0,0,0,0,0,0".
            for (int i = 0; i < 10; i++) rights[i] = Class6.Has(i) ? "1" : "0";
            var gate = new CokCokEmekVerildi
            {
                emek = string.Join(",", rights),
                Button1 = _buttons[0], Button2 = _buttons[1], Button3 = _buttons[2], Button4 = _buttons[3], Button5 = _buttons[4],
                Button6 = _buttons[5], Button7 = _buttons[6], Button8 = _buttons[7], Button9 = _buttons[8], Button10 = _buttons[9]
            };
            gate.emekHak();
        }

        private void OpenModule(string command)
        {
            // The menu closes before the command is queued. The trailing space ends the command
            // like Enter, and nothing is sent when no document is active.
            Close();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command + " ", true, false, true);
        }
    }

    public class AnaFormCommands
    {
        [CommandMethod("DERSNET")]
        public void OpenMainMenu()
        {
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, new AnaForm(), false);
        }
    }
}
