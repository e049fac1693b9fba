/*
 * Builds a fixed-size dialog with a single column of labelled buttons whose texts come from the
 * language lists. Each button opens a tool window that this form owns and that runs modelessly.
 * The three Rasat-based tools each build a new repository from the current storage settings and
 * load a database when opened, so each window works on the copy it loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using _valmeTia.RasatModulu.AgDengeleme.UI;
using _valmeTia.RasatModulu.Storage;
using _valmeTia.RasatModulu.TrigNivelman;
using _valmeTia.RasatModulu.UI;

namespace _valmeTia
{
    /// <summary>
    /// The calculation-tools menu ("Hesaplar", Dil list 16): traverse, levelling, network
    /// adjustment and the Rasat hub. The buttons keep the names the usage analytics expect
    /// (button7 is the Rasat module's button).
    /// </summary>
    public sealed class Hesaplar : Form
    {
        public Hesaplar()
        {
            // Entries 0–3 and 6–8 are used and 4–5 are skipped, so the list needs at least nine
            // entries or the indexer throws.
            List<string> texts = new Dil().loadLanguage()[15];
            Text = texts[0];
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(300, 330);

            // Top-down without wrapping, so the controls stack in one column inside the padding.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12), WrapContents = false };
            panel.Controls.Add(new Label { Text = texts[1], AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            panel.Controls.Add(CreateButton("button7", texts[2], OpenRasat));
            panel.Controls.Add(CreateButton("button1", texts[3], () => Open(new DayaliPoligonForm())));
            // This button's text is fixed rather than taken from the language list.
            panel.Controls.Add(CreateButton("button4", "Ağ Dengeleme", OpenNetworkAdjustment));
            panel.Controls.Add(new Label { Text = texts[6], AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(3, 12, 3, 3) });
            panel.Controls.Add(CreateButton("button2", texts[7], () => Open(new NivelmanGsiForm())));
            panel.Controls.Add(CreateButton("button3", texts[8], OpenTrigLevelling));
            Controls.Add(panel);
        }

        /// <summary>
        /// The button keeps the given Name, and every click runs the action.
        /// </summary>
        private static Button CreateButton(string name, string text, Action action)
        {
            var button = new Button { Name = name, Text = text, Width = 260, Height = 30 };
            button.Click += delegate { action(); };
            return button;
        }

        private void Open(Form form)
        {
            // Opens modelessly with this form as owner, so the tool stays above the menu and
            // closes with it.
            form.Show(this);
        }

        private void OpenRasat()
        {
            // A new repository is created and loaded each time the button is clicked.
            IRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
            Open(new RasatYonetimForm(repository.Load(), repository));
        }

        private void OpenTrigLevelling()
        {
            IRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
            Open(new TrigonometrikNivelmanForm(repository.Load(), 0, repository));
        }

        private void OpenNetworkAdjustment()
        {
            IRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
            RasatModulu.Models.RasatDatabase database = repository.Load();
            // Summaries are recalculated on the loaded database before the adjustment form
            // receives it.
            RasatYonetimForm.RecalculateSummaries(database);
            Open(new AgDengelemeFormu(database, 0));
        }
    }
}
