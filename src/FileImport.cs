/*
 * A modal form that picks a text file and splits every line into cells by the separator the radio
 * buttons choose (tab, space or comma), flattening all lines into filEC and closing with OK. The
 * form keeps no line boundaries, so the caller rebuilds rows from filEC with the column count in
 * numericUpDown1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// "Dosya Yükle" (Dil list 14): reads a text table (tab, space or comma separated) into filEC, the cells in
    /// reading order; numericUpDown1 holds the table's column count.
    /// </summary>
    public class FileImport : Form
    {
        public NumericUpDown numericUpDown1;
        public RadioButton radioButton1, radioButton2, radioButton3;
        public TextBox textBox1;
        public string[] filEC;
        public bool radyo1 { get => radioButton1.Checked; set => radioButton1.Checked = value; }

        public FileImport()
        {
            var dil = new Dil();
            dil.getSettings();
            // List index 13 holds this form's texts: t[0] is the title, t[1] to t[6] the button,
            // radio and label captions.
            List<string> t = dil.loadLanguage()[13];
            Text = t[0];
            ClientSize = new Size(420, 170);
            StartPosition = FormStartPosition.CenterScreen;
            textBox1 = new TextBox { Name = "textBox1", Left = 10, Top = 12, Width = 290 };
            var pick = new Button { Name = "button1", Text = t[1], Left = 310, Top = 10, Width = 100 };
            pick.Click += (s, e) =>
            {
                using (var dialog = new OpenFileDialog { Filter = "Metin (*.txt;*.csv)|*.txt;*.csv|Tüm dosyalar|*.*" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) textBox1.Text = dialog.FileName;
            };
            radioButton1 = new RadioButton { Name = "radioButton1", Text = t[2], Left = 10, Top = 45, Width = 130, Checked = true };
            radioButton2 = new RadioButton { Name = "radioButton2", Text = t[3], Left = 145, Top = 45, Width = 130 };
            radioButton3 = new RadioButton { Name = "radioButton3", Text = t[4], Left = 280, Top = 45, Width = 130 };
            Controls.Add(new Label { Text = t[5], Left = 10, Top = 82, Width = 130 });
            // The column count ranges from 1 to 100 and starts at 3.
            numericUpDown1 = new NumericUpDown { Name = "numericUpDown1", Left = 145, Top = 80, Width = 80, Minimum = 1, Maximum = 100, Value = 3 };
            var load = new Button { Name = "button2", Text = t[6], Left = 310, Top = 120, Width = 100, Height = 34 };
            load.Click += (s, e) => Load_File();
            Controls.AddRange(new Control[] { textBox1, pick, radioButton1, radioButton2, radioButton3, numericUpDown1, load });
        }

        private void Load_File()
        {
            // A missing path leaves the form open so another file can be chosen.
            if (!File.Exists(textBox1.Text)) { MessageBox.Show(this, "Dosya bulunamadı.", Text); return; }
            char[] separators = radioButton1.Checked ? new[] { '\t' } : radioButton2.Checked ? new[] { ' ' } : new[] { ',' };
            // Blank lines are dropped and RemoveEmptyEntries drops empty cells, so two separators
            // in a row give one cell fewer and the following cells shift left.
            filEC = File.ReadAllLines(textBox1.Text)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .SelectMany(line => line.Split(separators, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()))
                .ToArray();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
