/*
 * A modal WinForms dialog lets the user map the columns of pasted text rows to point fields. The
 * constructor builds one mapping ComboBox per column and a read-only preview grid of the rows. On
 * confirm, the choices are checked and copied into Sonuc, together with the two checkbox flags.
 * The caller reads Sonuc after the dialog closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// Eslemeler is keyed by the zero-based column index and holds only the columns given a target;
    /// columns set to "Yok say" have no entry.
    /// </summary>
    internal sealed class YapistirmaEslemeSonucu
    {
        public Dictionary<int, string> Eslemeler { get; private set; }
        public bool IlkSatirBaslik { get; set; }
        public bool AyniNumarayiGuncelle { get; set; }

        public YapistirmaEslemeSonucu()
        {
            Eslemeler = new Dictionary<int, string>();
        }
    }

    internal sealed class YapistirmaEslemeForm : Form
    {
        /// <summary>
        /// Rows may have different lengths; the column count is taken from the longest row.
        /// </summary>
        private readonly List<string[]> _satirlar;
        private readonly List<ComboBox> _eslemeKutulari = new List<ComboBox>();
        private readonly CheckBox _chkBaslik = new CheckBox();
        private readonly CheckBox _chkGuncelle = new CheckBox();
        private readonly DataGridView _onizleme = new DataGridView();
        public YapistirmaEslemeSonucu Sonuc { get; private set; }

        public YapistirmaEslemeForm(List<string[]> satirlar)
        {
            // A null list is treated as empty, which gives no combos, so confirming always fails
            // the X/Y check.
            _satirlar = satirlar ?? new List<string[]>();
            Sonuc = new YapistirmaEslemeSonucu();
            ArayuzuKur();
            OnizlemeyiDoldur();
        }

        private void ArayuzuKur()
        {
            Text = "Yapıştırma - Kolon Eşleştirme";
            StartPosition = FormStartPosition.CenterParent;
            Width = 900; Height = 560; MinimizeBox = false; MaximizeBox = false;

            _onizleme.Dock = DockStyle.Fill;
            _onizleme.AllowUserToAddRows = false;
            _onizleme.AllowUserToDeleteRows = false;
            _onizleme.ReadOnly = true;
            _onizleme.RowHeadersVisible = false;
            _onizleme.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;

            Panel alt = new Panel { Dock = DockStyle.Bottom, Height = 165, Padding = new Padding(8) };
            FlowLayoutPanel eslemeAlani = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 82, AutoScroll = true, WrapContents = false };
            // For rows of lengths 3 and 5, five combo boxes are created.
            int kolonSayisi = _satirlar.Count == 0 ? 0 : _satirlar.Max(x => x.Length);
            // Defaults are assigned by position: the first column gets "Nokta No", the second "X",
            // and so on; columns past the sixth default to "Yok say". Each default also appears in
            // the options list, so SelectedItem finds a matching item.
            string[] varsayilanlar = new[] { "Nokta No", "X", "Y", "Z", "Raw Description", "Nokta Adı" };
            string[] seceneekler = new[] { "Yok say", "Nokta No", "X", "Y", "Z", "Nokta Adı", "Raw Description" };

            for (int i = 0; i < kolonSayisi; i++)
            {
                Panel kart = new Panel { Width = 145, Height = 70, Margin = new Padding(3) };
                Label etiket = new Label { Text = "Gelen kolon " + (i + 1), AutoSize = true, Location = new System.Drawing.Point(3, 4) };
                ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 135, Location = new System.Drawing.Point(3, 26) };
                combo.Items.AddRange(seceneekler);
                combo.SelectedItem = i < varsayilanlar.Length ? varsayilanlar[i] : "Yok say";
                kart.Controls.Add(etiket); kart.Controls.Add(combo); eslemeAlani.Controls.Add(kart);
                _eslemeKutulari.Add(combo);
            }

            _chkBaslik.Text = "İlk satır kolon başlığıdır"; _chkBaslik.AutoSize = true; _chkBaslik.Location = new System.Drawing.Point(12, 94);
            _chkGuncelle.Text = "Aynı nokta numarası varsa mevcut noktayı güncelle"; _chkGuncelle.AutoSize = true; _chkGuncelle.Checked = true; _chkGuncelle.Location = new System.Drawing.Point(210, 94);
            // The starting positions use the panel width before layout; the Resize handler below
            // moves both buttons relative to the panel's client size.
            Button tamam = new Button { Text = "İçe Aktar", Width = 110, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new System.Drawing.Point(alt.Width - 240, 122) };
            Button iptal = new Button { Text = "İptal", Width = 100, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new System.Drawing.Point(alt.Width - 122, 122) };
            tamam.Click += Tamam_Click;
            // Cancelling leaves Sonuc as the empty instance created in the constructor.
            iptal.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            alt.Resize += delegate { tamam.Location = new System.Drawing.Point(alt.ClientSize.Width - 228, alt.ClientSize.Height - 38); iptal.Location = new System.Drawing.Point(alt.ClientSize.Width - 110, alt.ClientSize.Height - 38); };
            alt.Controls.Add(eslemeAlani); alt.Controls.Add(_chkBaslik); alt.Controls.Add(_chkGuncelle); alt.Controls.Add(tamam); alt.Controls.Add(iptal);
            Controls.Add(_onizleme); Controls.Add(alt);
        }

        private void OnizlemeyiDoldur()
        {
            int kolonSayisi = _satirlar.Count == 0 ? 0 : _satirlar.Max(x => x.Length);
            for (int i = 0; i < kolonSayisi; i++) _onizleme.Columns.Add("C" + i, "Kolon " + (i + 1));
            // The preview shows at most 20 rows, and shorter rows are padded with empty cells.
            int gosterilecek = Math.Min(_satirlar.Count, 20);
            for (int s = 0; s < gosterilecek; s++)
            {
                object[] degerler = new object[kolonSayisi];
                for (int k = 0; k < kolonSayisi; k++) degerler[k] = k < _satirlar[s].Length ? _satirlar[s][k] : string.Empty;
                _onizleme.Rows.Add(degerler);
            }
        }

        private void Tamam_Click(object sender, EventArgs e)
        {
            Dictionary<int, string> eslemeler = new Dictionary<int, string>();
            // The comparison ignores case, so each target can be used by only one column; if
            // columns 1 and 3 are both "X", a warning is shown and the dialog stays open.
            HashSet<string> kullanilanlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _eslemeKutulari.Count; i++)
            {
                string hedef = Convert.ToString(_eslemeKutulari[i].SelectedItem);
                if (string.IsNullOrEmpty(hedef) || hedef == "Yok say") continue;
                if (kullanilanlar.Contains(hedef)) { MessageBox.Show(hedef + " hedefi birden fazla gelen kolona atanamaz.", "Kolon eşleştirme", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                kullanilanlar.Add(hedef); eslemeler[i] = hedef;
            }
            // X and Y are the only required targets; the other targets may be left unmapped.
            if (!kullanilanlar.Contains("X") || !kullanilanlar.Contains("Y")) { MessageBox.Show("En az X ve Y kolonlarını eşleştirmelisiniz.", "Kolon eşleştirme", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // A fresh result is built here, so a Sonuc read after OK holds only this
            // confirmation's mapping.
            Sonuc = new YapistirmaEslemeSonucu();
            foreach (var ikili in eslemeler) Sonuc.Eslemeler[ikili.Key] = ikili.Value;
            Sonuc.IlkSatirBaslik = _chkBaslik.Checked;
            Sonuc.AyniNumarayiGuncelle = _chkGuncelle.Checked;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
