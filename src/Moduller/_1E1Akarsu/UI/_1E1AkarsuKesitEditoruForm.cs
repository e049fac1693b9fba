/*
 * Edits a list of river cross-sections in a WinForms window. A combo box picks the section, and
 * four tabs hold the bank and thalweg offsets with a plot panel, the Manning n values, a grid of
 * special flow areas, and the reach lengths and coefficients. Yukle copies the current section,
 * and its stored record when a working state is given, into the controls. Kaydet writes them back,
 * marks manual overrides and reports geometry or Manning changes for the active reach. The
 * _loading flag is raised while controls are filled so that change handlers and Kaydet do nothing.
 * Switching sections, applying, recutting and closing all run Kaydet first, so edits are written
 * before another section is loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Application;
using _valmeTia.Moduller._1E1Akarsu.Domain.Boundaries;
using _valmeTia.Moduller._1E1Akarsu.Domain.Entity;
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Plot;
using _valmeTia.Moduller._1E1Akarsu.Reports;
using _valmeTia.Moduller._1E1Akarsu.Services;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia.Moduller._1E1Akarsu.UI
{
    public sealed class _1E1AkarsuKesitEditoruForm : Form
    {
        /// <summary>
        /// Raised only by Recut, just before the form closes; handlers receive the section's
        /// KesitId, Km and whether manual bank values are to be kept.
        /// </summary>
        public event EventHandler<_1E1AkarsuKesitYenidenKesEventArgs> YenidenKesIstendi;
        /// <summary>
        /// Null when the form is built from a bare list; then Record returns null, only the section
        /// objects are edited and no dependency notifications are sent.
        /// </summary>
        private readonly _1E1AkarsuCalismaDurumu _d;
        /// <summary>
        /// Never null after construction; a null list passed in becomes an empty one, which makes
        /// Current return null.
        /// </summary>
        private readonly IList<_1E1AkarsuKesiti> _kesitler;
        /// <summary>
        /// Position of the shown section in _kesitler; the combo box items follow the same order,
        /// so its SelectedIndex equals this value.
        /// </summary>
        private int _index;
        /// <summary>
        /// While true, change handlers and Kaydet return early, so values set by code are not taken
        /// as user edits.
        /// </summary>
        private bool _loading;

        public _1E1AkarsuKesitEditoruForm(IList<_1E1AkarsuKesiti> kesitler, int index)
            : this(null, kesitler, index)
        {
        }

        /// <summary>
        /// A null state gives an empty section list instead of failing on OnizlemeKesitleri.
        /// </summary>
        public _1E1AkarsuKesitEditoruForm(_1E1AkarsuCalismaDurumu d, int index)
            : this(d, d == null ? null : d.OnizlemeKesitleri, index)
        {
        }

        private _1E1AkarsuKesitEditoruForm(_1E1AkarsuCalismaDurumu d, IList<_1E1AkarsuKesiti> kesitler, int index)
        {
            _d = d;
            _kesitler = kesitler ?? new List<_1E1AkarsuKesiti>();
            // Pins index into 0..Count-1: with 5 sections an index of 9 gives 4 and -2 gives 0; an
            // empty list gives 0.
            _index = Math.Max(0, Math.Min(index, Math.Max(0, _kesitler.Count - 1)));
            Text = "1E1 Akarsu - Gelişmiş Kesit Editörü";
            Width = 1220;
            Height = 820;
            MinimumSize = new System.Drawing.Size(980, 680);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            // The controls must exist before YukleListe and Yukle fill them.
            Controls.Add(Build());
            // Edits to the shown section are written when the window closes, including a close
            // started by Recut.
            FormClosing += delegate { Kaydet(); };
            // YukleListe sets the combo selection under _loading so no save-and-load runs; Yukle
            // then fills the controls once.
            YukleListe();
            Yukle();
        }

        private readonly ComboBox _cmb = new ComboBox();
        private readonly _1E1AkarsuKesitGrafikPanel _grafik = new _1E1AkarsuKesitGrafikPanel();
        /// <summary>
        /// The offset spinners accept -10000 to 10000 with two decimals; values outside that range
        /// are pinned by Clamp when loaded.
        /// </summary>
        private readonly NumericUpDown _sol = Num(-10000, 10000, 2, 0.1M);
        private readonly NumericUpDown _talveg = Num(-10000, 10000, 2, 0.1M);
        private readonly NumericUpDown _sag = Num(-10000, 10000, 2, 0.1M);
        private readonly CheckBox _solNMan = C("Sol n manuel");
        private readonly CheckBox _kanalNMan = C("Kanal n manuel");
        private readonly CheckBox _sagNMan = C("Sağ n manuel");
        /// <summary>
        /// n spinners are limited to 0.005–0.3, so a stored 0.5 is shown, and later saved, as 0.3.
        /// </summary>
        private readonly NumericUpDown _solN = Num(0.005M, 0.3M, 3, 0.001M);
        private readonly NumericUpDown _kanalN = Num(0.005M, 0.3M, 3, 0.001M);
        private readonly NumericUpDown _sagN = Num(0.005M, 0.3M, 3, 0.001M);
        /// <summary>
        /// Columns are created in BuildSpecialAreas and read back by name in OzelBolgeleriOku, so
        /// the names Tip, Bas, Bit, Esik and Aciklama must stay in step.
        /// </summary>
        private readonly DataGridView _ozel = new DataGridView();
        private readonly TextBox _aciklama = new TextBox();
        private readonly CheckBox _rsMan = C("River Station manuel");
        private readonly NumericUpDown _rs = Num(-10000000, 10000000, 3, 1M);
        private readonly CheckBox _lobMan = C("LOB manuel");
        private readonly CheckBox _chMan = C("Channel manuel");
        private readonly CheckBox _robMan = C("ROB manuel");
        private readonly NumericUpDown _lob = Num(0, 1000000, 3, 1M);
        private readonly NumericUpDown _ch = Num(0, 1000000, 3, 1M);
        private readonly NumericUpDown _rob = Num(0, 1000000, 3, 1M);
        private readonly CheckBox _conMan = C("Contraction manuel");
        private readonly CheckBox _expMan = C("Expansion manuel");
        /// <summary>
        /// Contraction and expansion coefficients are limited to 0–5 with three decimals.
        /// </summary>
        private readonly NumericUpDown _con = Num(0, 5, 3, 0.01M);
        private readonly NumericUpDown _exp = Num(0, 5, 3, 0.01M);
        private readonly Label _status = new Label();

        private Control Build()
        {
            // Four rows: selector (48 px), tabs (filling the rest), action buttons (48 px) and
            // status line (32 px).
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new System.Windows.Forms.Padding(12), ColumnCount = 1, RowCount = 4 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            _cmb.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmb.Dock = DockStyle.Fill;
            // Saves the section being left before _index changes; without this order the edits
            // would be written to the newly selected section.
            _cmb.SelectedIndexChanged += delegate
            {
                if (_loading) return;
                Kaydet();
                _index = _cmb.SelectedIndex;
                Yukle();
            };
            root.Controls.Add(_cmb, 0, 0);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(Tab("Geometri", BuildGeometry()));
            tabs.TabPages.Add(Tab("Manning", BuildManning()));
            tabs.TabPages.Add(Tab("Akış Alanları", BuildSpecialAreas()));
            tabs.TabPages.Add(Tab("Özellikler", BuildProperties()));
            root.Controls.Add(tabs, 0, 1);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
            var prev = B("Önceki", 110); var next = B("Sonraki", 110); var apply = B("Uygula", 150); var reset = B("Bank/talveg otomatiğe dön", 170);
            var cut = B("Yeniden kes (manuel koru)", 260); var cutAuto = B("Yeniden kes (auto)", 160);
            prev.Click += delegate { Git(-1); }; next.Click += delegate { Git(1); }; apply.Click += delegate { Kaydet(); Yukle(); };
            // Clears the manual bank and thalweg flags on both the section and its record so the
            // automatic values return, then reports a geometry change and reloads.
            reset.Click += delegate
            {
                var k = Current(); if (k == null) return;
                k.ManuelSolKiyi = k.ManuelTalveg = k.ManuelSagKiyi = false;
                var r = Record(); if (r != null) r.SolKiyiManuel = r.TalvegManuel = r.SagKiyiManuel = false;
                Degisti("Bank/talveg otomatik tespiti geri yüklendi."); Yukle();
            };
            // The argument is the flag passed on to the recut handler: true keeps manual bank
            // values, false clears them first.
            cut.Click += delegate { Recut(true); }; cutAuto.Click += delegate { Recut(false); };
            actions.Controls.Add(prev); actions.Controls.Add(next); actions.Controls.Add(apply); actions.Controls.Add(reset); actions.Controls.Add(cut); actions.Controls.Add(cutAuto);
            root.Controls.Add(actions, 0, 2);
            _status.Dock = DockStyle.Fill; _status.ForeColor = System.Drawing.Color.DimGray; _status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; root.Controls.Add(_status, 0, 3);
            return root;
        }

        private Control BuildGeometry()
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            _grafik.Dock = DockStyle.Fill;
            // Copies the plot's three offsets into the spinners; they reach the section only on
            // the next Kaydet. It skips while Yukle is running, where setting the plot's section
            // may raise this event.
            _grafik.DegerDegisti += delegate
            {
                if (_loading) return;
                _loading = true;
                try { _sol.Value = Clamp(_sol, _grafik.SolOffset); _talveg.Value = Clamp(_talveg, _grafik.TalvegOffset); _sag.Value = Clamp(_sag, _grafik.SagOffset); }
                finally { _loading = false; }
            };
            t.Controls.Add(_grafik, 0, 0);
            var g = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, Padding = new System.Windows.Forms.Padding(8) };
            // Six equal columns hold three label/value pairs side by side.
            for (int i = 0; i < 6; i++) g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66F));
            g.Controls.Add(L("Sol kıyı offset"), 0, 0); g.Controls.Add(_sol, 1, 0);
            g.Controls.Add(L("Talveg offset"), 2, 0); g.Controls.Add(_talveg, 3, 0);
            g.Controls.Add(L("Sağ kıyı offset"), 4, 0); g.Controls.Add(_sag, 5, 0);
            t.Controls.Add(g, 0, 1);
            return t;
        }

        private Control BuildManning()
        {
            var p = new TableLayoutPanel { Dock = DockStyle.Top, Height = 230, ColumnCount = 3, RowCount = 4, Padding = new System.Windows.Forms.Padding(18) };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            p.Controls.Add(L("Bölge"), 0, 0); p.Controls.Add(L("Manuel kullan"), 1, 0); p.Controls.Add(L("n"), 2, 0);
            p.Controls.Add(L("Sol taşkın alanı"), 0, 1); p.Controls.Add(_solNMan, 1, 1); p.Controls.Add(_solN, 2, 1);
            p.Controls.Add(L("Ana kanal"), 0, 2); p.Controls.Add(_kanalNMan, 1, 2); p.Controls.Add(_kanalN, 2, 2);
            p.Controls.Add(L("Sağ taşkın alanı"), 0, 3); p.Controls.Add(_sagNMan, 1, 3); p.Controls.Add(_sagN, 2, 3);
            return p;
        }

        private Control BuildSpecialAreas()
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            _ozel.Dock = DockStyle.Fill;
            _ozel.AllowUserToAddRows = false;
            _ozel.AllowUserToDeleteRows = false;
            _ozel.RowHeadersVisible = false;
            _ozel.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // The Tip column lists the enum values, so its cells hold enum values rather than
            // text.
            _ozel.Columns.Add(new DataGridViewComboBoxColumn { Name = "Tip", HeaderText = "Tip", DataSource = Enum.GetValues(typeof(_1E1AkarsuKesitOzelBolgeTipi)) });
            _ozel.Columns.Add("Bas", "Başlangıç Offset"); _ozel.Columns.Add("Bit", "Bitiş Offset"); _ozel.Columns.Add("Esik", "Eşik Kotu"); _ozel.Columns.Add("Aciklama", "Açıklama");
            panel.Controls.Add(_ozel, 0, 0);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var add = B("Satır ekle", 100); var del = B("Seçileni sil", 120);
            // A new row is an ineffective flow area from offset 0 to 0 with no threshold
            // elevation.
            add.Click += delegate { _ozel.Rows.Add(_1E1AkarsuKesitOzelBolgeTipi.IneffectiveFlowArea, 0d, 0d, "", ""); };
            del.Click += delegate { if (_ozel.CurrentRow != null && !_ozel.CurrentRow.IsNewRow) _ozel.Rows.Remove(_ozel.CurrentRow); };
            buttons.Controls.Add(add); buttons.Controls.Add(del);
            buttons.Controls.Add(new Label { AutoSize = true, Padding = new System.Windows.Forms.Padding(12, 9, 0, 0), Text = "Ineffective Flow Area / Blocked Obstruction / Levee tanımları kesitle birlikte DWG'ye kaydedilir." });
            panel.Controls.Add(buttons, 0, 1); return panel;
        }

        private Control BuildProperties()
        {
            // Rows 0–6 hold the fields and row 8 holds the help text across all three columns.
            var p = new TableLayoutPanel { Dock = DockStyle.Top, Height = 420, ColumnCount = 3, RowCount = 10, Padding = new System.Windows.Forms.Padding(18) };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Add(p, 0, "Açıklama", null, _aciklama);
            Add(p, 1, "River Station", _rsMan, _rs);
            Add(p, 2, "LOB uzunluğu", _lobMan, _lob);
            Add(p, 3, "Channel uzunluğu", _chMan, _ch);
            Add(p, 4, "ROB uzunluğu", _robMan, _rob);
            Add(p, 5, "Contraction coefficient", _conMan, _con);
            Add(p, 6, "Expansion coefficient", _expMan, _exp);
            var help = new Label { Text = "Auto değerler yeniden kesimde güncellenebilir. Manuel işaretli değerler korunur. Kesit kimliği GUID ile sabittir; station değeri değişse bile section identity korunur.", Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.DimGray };
            p.Controls.Add(help, 0, 8); p.SetColumnSpan(help, 3); return p;
        }

        private void Add(TableLayoutPanel t, int row, string label, CheckBox check, Control value)
        {
            // A null check box leaves column 1 empty, as for the description row.
            t.Controls.Add(L(label), 0, row); if (check != null) t.Controls.Add(check, 1, row); value.Dock = DockStyle.Fill; t.Controls.Add(value, 2, row);
        }

        private void YukleListe()
        {
            _loading = true;
            // Each item shows the river station with up to three decimals and the civil km with
            // three; the selection is pinned into range as in the constructor.
            try { _cmb.Items.Clear(); foreach (var k in _kesitler) _cmb.Items.Add("RS " + k.RiverStation.ToString("0.###") + "  |  Civil " + k.Km.ToString("0.000")); if (_cmb.Items.Count > 0) _cmb.SelectedIndex = Math.Max(0, Math.Min(_index, _cmb.Items.Count - 1)); }
            finally { _loading = false; }
        }
        private void Yukle()
        {
            // With no current section the controls keep their last values.
            var k = Current(); if (k == null) return; var r = Record();
            _loading = true;
            try
            {
                _grafik.Kesit = k;
                // Shows the section's Etkin* offsets; Kaydet compares the spinners against the
                // same properties to decide whether the banks were edited.
                _sol.Value = Clamp(_sol, k.EtkinSolKiyiOffset); _talveg.Value = Clamp(_talveg, k.EtkinTalvegOffset); _sag.Value = Clamp(_sag, k.EtkinSagKiyiOffset);
                _aciklama.Text = r == null ? k.Aciklama : r.Aciklama;
                // When a record exists its description and river station take precedence over the
                // section's.
                _rsMan.Checked = r != null && r.RiverStationManuel; _rs.Value = Clamp(_rs, r == null ? k.RiverStation : r.RiverStation);
                _lobMan.Checked = r != null && r.LobManuel; _chMan.Checked = r != null && r.KanalUzunlukManuel; _robMan.Checked = r != null && r.RobManuel;
                // Reach lengths come from the record only when flagged manual; otherwise they come
                // from the section's SonrakiKesiteUzunluklar.
                _lob.Value = Clamp(_lob, r != null && r.LobManuel ? r.Lob : k.SonrakiKesiteUzunluklar.SolOverbank);
                _ch.Value = Clamp(_ch, r != null && r.KanalUzunlukManuel ? r.KanalUzunluk : k.SonrakiKesiteUzunluklar.Kanal);
                _rob.Value = Clamp(_rob, r != null && r.RobManuel ? r.Rob : k.SonrakiKesiteUzunluklar.SagOverbank);
                _conMan.Checked = r != null && r.ContractionManuel; _expMan.Checked = r != null && r.ExpansionManuel;
                // Non-manual coefficients show the fixed values 0.1 and 0.3.
                _con.Value = Clamp(_con, r != null && r.ContractionManuel ? r.ContractionCoefficient : 0.1); _exp.Value = Clamp(_exp, r != null && r.ExpansionManuel ? r.ExpansionCoefficient : 0.3);
                _1E1AkarsuPuruzlulukSeti pset = null;
                // Default n values come from the active reach's roughness set. If its id is empty
                // or matches no set, the project's first set is used. With no set at all, the
                // fixed 0.05 / 0.035 / 0.05 below apply.
                if (_d != null && _d.Proje != null) { var reach = _1E1AkarsuProjeEslemeService.AktifReach(_d); if (reach.VarsayilanPuruzlulukSetiId != Guid.Empty) pset = _d.Proje.PuruzlulukSetleri.FirstOrDefault(x => x.Id == reach.VarsayilanPuruzlulukSetiId); if (pset == null) pset = _d.Proje.PuruzlulukSetleri.FirstOrDefault(); }
                _solNMan.Checked = r != null && r.SolNManuel; _kanalNMan.Checked = r != null && r.KanalNManuel; _sagNMan.Checked = r != null && r.SagNManuel;
                _solN.Value = Clamp(_solN, r != null && r.SolNManuel ? r.SolN : (pset == null ? 0.05 : pset.SolN)); _kanalN.Value = Clamp(_kanalN, r != null && r.KanalNManuel ? r.KanalN : (pset == null ? 0.035 : pset.KanalN)); _sagN.Value = Clamp(_sagN, r != null && r.SagNManuel ? r.SagN : (pset == null ? 0.05 : pset.SagN));
                // The grid is rebuilt from the record; an empty threshold cell means no threshold
                // elevation.
                _ozel.Rows.Clear(); if (r != null && r.OzelBolgeler != null) foreach (var b in r.OzelBolgeler) _ozel.Rows.Add(b.Tip, b.BaslangicOffset, b.BitisOffset, b.EsikKotu.HasValue ? b.EsikKotu.Value.ToString("0.###") : "", b.Aciklama);
                _status.Text = "Kesit ID: " + k.KesitId.ToString("D") + "  |  Civil Station: " + k.Km.ToString("0.000") + "  |  River Station: " + k.RiverStation.ToString("0.###");
            }
            finally { _loading = false; }
        }
        private void Kaydet()
        {
            // Does nothing during programmatic loading, including the selection changes made by
            // YukleListe and Git.
            if (_loading) return;
            var k = Current(); if (k == null) return;
            double sol = (double)_sol.Value, talveg = (double)_talveg.Value, sag = (double)_sag.Value;
            // Banks must be strictly ordered: offsets 2, 5, 8 pass, while 5, 5, 8 fail and the
            // spinner offsets are not written.
            bool bankSirali = sol < talveg && talveg < sag;
            var r = Record();
            // Only a change larger than 1e-9 in any of the three offsets turns them into manual
            // values; untouched spinners leave automatic detection in force.
            bool hidroBank = bankSirali && (Math.Abs(sol - k.EtkinSolKiyiOffset) > 1e-9 || Math.Abs(talveg - k.EtkinTalvegOffset) > 1e-9 || Math.Abs(sag - k.EtkinSagKiyiOffset) > 1e-9);
            bool hidrolik = hidroBank;
            bool manning = false;
            if (hidroBank) { k.ManuelSolKiyi = k.ManuelTalveg = k.ManuelSagKiyi = true; k.ManuelSolKiyiOffset = sol; k.ManuelTalvegOffset = talveg; k.ManuelSagKiyiOffset = sag; }
            // The description and river station are written to the section even when the bank
            // values are rejected.
            k.Aciklama = _aciklama.Text ?? string.Empty; k.RiverStation = (double)_rs.Value;
            if (r != null)
            {
                // Old record values are captured before overwriting so that changes can be
                // detected afterwards.
                bool oldSolN = r.SolNManuel, oldKN = r.KanalNManuel, oldSagN = r.SagNManuel;
                double oldSolNV = r.SolN, oldKNV = r.KanalN, oldSagNV = r.SagN;
                bool oldLMan = r.LobManuel, oldChM = r.KanalUzunlukManuel, oldRMan = r.RobManuel;
                double oldL = r.Lob, oldCh = r.KanalUzunluk, oldRv = r.Rob;
                bool oldConMan = r.ContractionManuel, oldExpMan = r.ExpansionManuel;
                double oldCon = r.ContractionCoefficient, oldExp = r.ExpansionCoefficient;
                // The signature compares special-area lists regardless of row order.
                string oldOzelImzasi = OzelBolgeImzasi(r.OzelBolgeler);
                r.Aciklama = k.Aciklama; r.RiverStationManuel = _rsMan.Checked; r.RiverStation = (double)_rs.Value;
                if (hidroBank)
                {
                    r.SolKiyiManuel = r.TalvegManuel = r.SagKiyiManuel = true; r.SolKiyiOffset = sol; r.TalvegOffset = talveg; r.SagKiyiOffset = sag;
                }
                r.SolNManuel = _solNMan.Checked; r.SolN = (double)_solN.Value; r.KanalNManuel = _kanalNMan.Checked; r.KanalN = (double)_kanalN.Value; r.SagNManuel = _sagNMan.Checked; r.SagN = (double)_sagN.Value;
                // Counts as a Manning change when a manual flag is toggled, or when a value
                // changes by more than 1e-9 while its flag is set; editing an n whose flag is off
                // does not count.
                manning = oldSolN != r.SolNManuel || oldKN != r.KanalNManuel || oldSagN != r.SagNManuel || (r.SolNManuel && Math.Abs(oldSolNV - r.SolN) > 1e-9) || (r.KanalNManuel && Math.Abs(oldKNV - r.KanalN) > 1e-9) || (r.SagNManuel && Math.Abs(oldSagNV - r.SagN) > 1e-9);
                r.LobManuel = _lobMan.Checked; r.Lob = (double)_lob.Value; r.KanalUzunlukManuel = _chMan.Checked; r.KanalUzunluk = (double)_ch.Value; r.RobManuel = _robMan.Checked; r.Rob = (double)_rob.Value;
                r.ContractionManuel = _conMan.Checked; r.ContractionCoefficient = (double)_con.Value; r.ExpansionManuel = _expMan.Checked; r.ExpansionCoefficient = (double)_exp.Value;
                // The grid rows replace the stored special areas as a whole on every save.
                r.OzelBolgeler = OzelBolgeleriOku(); r.SonGuncellemeUtc = DateTime.UtcNow;
                // Changes to reach lengths, coefficients or special areas count as hydraulic
                // alongside bank changes, using the same flag-or-value rule as Manning.
                hidrolik = hidrolik || oldLMan != r.LobManuel || oldChM != r.KanalUzunlukManuel || oldRMan != r.RobManuel || (r.LobManuel && Math.Abs(oldL - r.Lob) > 1e-9) || (r.KanalUzunlukManuel && Math.Abs(oldCh - r.KanalUzunluk) > 1e-9) || (r.RobManuel && Math.Abs(oldRv - r.Rob) > 1e-9) || oldConMan != r.ContractionManuel || oldExpMan != r.ExpansionManuel || (r.ContractionManuel && Math.Abs(oldCon - r.ContractionCoefficient) > 1e-9) || (r.ExpansionManuel && Math.Abs(oldExp - r.ExpansionCoefficient) > 1e-9) || oldOzelImzasi != OzelBolgeImzasi(r.OzelBolgeler);
                // Manual reach lengths are copied into the section so that its
                // SonrakiKesiteUzunluklar agrees with the record.
                if (r.LobManuel) k.SonrakiKesiteUzunluklar.SolOverbank = r.Lob; if (r.KanalUzunlukManuel) k.SonrakiKesiteUzunluklar.Kanal = r.KanalUzunluk; if (r.RobManuel) k.SonrakiKesiteUzunluklar.SagOverbank = r.Rob;
            }
            if (_d != null)
            {
                // Stores the section's values through the state, then notifies the active reach
                // separately for geometry and for Manning changes.
                _1E1AkarsuKesitKayitService.RuntimeDegerleriniKaydet(_d, k);
                var reach = _1E1AkarsuProjeEslemeService.AktifReach(_d);
                if (hidrolik) _1E1AkarsuBagimlilikYoneticisi.GeometriDegisti(_d.Proje, reach.Id, "Kesit geometrisi / reach length / akış alanı override değişti.");
                if (manning) _1E1AkarsuBagimlilikYoneticisi.ManningDegisti(_d.Proje, reach.Id, "Kesit Manning override değişti.");
            }
            // The status shows, by priority, rejected bank order, hydraulic or Manning changes
            // that need recomputation, or a plain save.
            _grafik.Kesit = k; _status.Text = !bankSirali ? "Sol kıyı < Talveg < Sağ kıyı olmalıdır; bank değerleri uygulanmadı." : (hidrolik || manning) ? "Kesit hidrolik değişiklikleri uygulandı; sonuçların yeniden hesaplanması gerekir." : "Kesit metadata/değerleri kaydedildi.";
        }
        /// <summary>
        /// Builds one key from each area's type, offsets, threshold, description and active flag,
        /// sorted by start, end and type. The "R" format keeps doubles round-trippable. A null list
        /// and an empty list both give an empty string, so they compare equal.
        /// </summary>
        private static string OzelBolgeImzasi(IEnumerable<_1E1AkarsuKesitOzelBolge> bolgeler)
        {
            if (bolgeler == null) return string.Empty;
            return string.Join("|", bolgeler.OrderBy(x => x.BaslangicOffset).ThenBy(x => x.BitisOffset).ThenBy(x => x.Tip)
                .Select(x => x.Tip + ":" + x.BaslangicOffset.ToString("R") + ":" + x.BitisOffset.ToString("R") + ":" + (x.EsikKotu == null ? "" : x.EsikKotu.Value.ToString("R")) + ":" + (x.Aciklama ?? string.Empty) + ":" + x.Aktif));
        }
        private List<_1E1AkarsuKesitOzelBolge> OzelBolgeleriOku()
        {
            var list = new List<_1E1AkarsuKesitOzelBolge>();
            foreach (DataGridViewRow row in _ozel.Rows)
            {
                if (row.IsNewRow) continue;
                // The type defaults to IneffectiveFlowArea; a cell holding the enum is used
                // directly, and any other value is parsed by name.
                _1E1AkarsuKesitOzelBolgeTipi tip = _1E1AkarsuKesitOzelBolgeTipi.IneffectiveFlowArea; var rawTip = row.Cells["Tip"].Value; if (rawTip != null) { if (rawTip is _1E1AkarsuKesitOzelBolgeTipi) tip = (_1E1AkarsuKesitOzelBolgeTipi)rawTip; else Enum.TryParse(rawTip.ToString(), out tip); }
                // Empty or unparseable offsets become 0, because TryParse sets its output to 0 on
                // failure; parsing uses the current culture.
                double a, b, esik; double.TryParse(Convert.ToString(row.Cells["Bas"].Value), out a); double.TryParse(Convert.ToString(row.Cells["Bit"].Value), out b);
                bool hasEsik = double.TryParse(Convert.ToString(row.Cells["Esik"].Value), out esik);
                // Reversed offsets are swapped: start 12 and end 4 become 4 to 12. A threshold
                // that does not parse is stored as null, and every row read is marked active.
                list.Add(new _1E1AkarsuKesitOzelBolge { Tip = tip, BaslangicOffset = Math.Min(a, b), BitisOffset = Math.Max(a, b), EsikKotu = hasEsik ? esik : (double?)null, Aciklama = Convert.ToString(row.Cells["Aciklama"].Value) ?? string.Empty, Aktif = true });
            }
            return list;
        }
        private void Recut(bool preserve)
        {
            // Saves first so the recut works from the latest edits.
            Kaydet(); var k = Current(); if (k == null) return; var r = Record();
            // An automatic recut clears the manual bank flags on the section and its record, but
            // only when a record exists, then reloads the controls.
            if (!preserve && r != null)
            {
                r.SolKiyiManuel = r.TalvegManuel = r.SagKiyiManuel = false;
                k.ManuelSolKiyi = k.ManuelTalveg = k.ManuelSagKiyi = false; Yukle();
            }
            // The event carries the section's identity and the preserve choice; closing afterwards
            // runs the FormClosing handler.
            if (YenidenKesIstendi != null) YenidenKesIstendi(this, new _1E1AkarsuKesitYenidenKesEventArgs { KesitId = k.KesitId, Km = k.Km, ManuelleriKoru = preserve });
            Close();
        }
        /// <summary>
        /// Saves, moves by delta and stops at the ends (moving forward on the last section stays
        /// there). The combo is set under _loading so its handler does not save again, then the
        /// section is loaded.
        /// </summary>
        private void Git(int delta) { if (_kesitler.Count == 0) return; Kaydet(); _index += delta; if (_index < 0) _index = 0; if (_index >= _kesitler.Count) _index = _kesitler.Count - 1; _loading = true; try { _cmb.SelectedIndex = _index; } finally { _loading = false; } Yukle(); }
        /// <summary>
        /// Returns null for an empty list or an index out of range.
        /// </summary>
        private _1E1AkarsuKesiti Current() { return _index >= 0 && _index < _kesitler.Count ? _kesitler[_index] : null; }
        /// <summary>
        /// There is no record without a working state; otherwise the record for the current section
        /// is looked up on each call.
        /// </summary>
        private _1E1AkarsuKesitKaydi Record() { return _d == null ? null : _1E1AkarsuKesitKayitService.Kayit(_d, Current()); }
        /// <summary>
        /// Reports a geometry change for the active reach when a state exists, and shows the text
        /// in the status line in any case.
        /// </summary>
        private void Degisti(string text) { if (_d != null) { var r = _1E1AkarsuProjeEslemeService.AktifReach(_d); _1E1AkarsuBagimlilikYoneticisi.GeometriDegisti(_d.Proje, r.Id, text); } _status.Text = text; }
        private static TabPage Tab(string text, Control c) { var p = new TabPage(text); c.Dock = DockStyle.Fill; p.Controls.Add(c); return p; }
        private static Label L(string s) { return new Label { Text = s, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }; }
        private static CheckBox C(string s) { return new CheckBox { Text = s, AutoSize = true, Anchor = AnchorStyles.Left }; }
        private static Button B(string s, int w) { return new Button { Text = s, Width = w, Height = 34 }; }
        /// <summary>
        /// Builds a fill-docked spinner with the given range, decimal places and step.
        /// </summary>
        private static NumericUpDown Num(decimal min, decimal max, int dec, decimal inc) { return new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = dec, Increment = inc, Dock = DockStyle.Fill }; }
        /// <summary>
        /// Converts to decimal and pins the result into the spinner's range, e.g. 7.2 on the 0–5
        /// coefficient spinner gives 5; values that cannot convert, such as NaN or infinity, become
        /// Minimum.
        /// </summary>
        private static decimal Clamp(NumericUpDown n, double v) { decimal d; try { d = Convert.ToDecimal(v); } catch { d = n.Minimum; } if (d < n.Minimum) return n.Minimum; if (d > n.Maximum) return n.Maximum; return d; }
    }
}
