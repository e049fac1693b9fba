/*
 * A dialog that edits the River Station numbering settings of the active reach and recomputes
 * River Station for that reach's active sections. The constructor builds the controls first and
 * then Yukle fills them from the reach, so the controls exist before values are assigned. Uygula
 * writes the control values back into the reach settings, renumbers sections through
 * _1E1AkarsuRiverStationService.Hesapla, copies the results to the preview sections and refreshes
 * the grid. All project data is read from and written to the shared _1E1AkarsuCalismaDurumu object
 * passed in.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Services;

namespace _valmeTia.Moduller._1E1Akarsu.UI
{
    public sealed class _1E1AkarsuRiverStationForm : Form
    {
        /// <summary>
        /// Shared working state: the project, the preview sections and the flow-direction flag are
        /// all read from and changed through this object.
        /// </summary>
        private readonly _1E1AkarsuCalismaDurumu _d;
        private readonly ComboBox _mode = new ComboBox();
        private readonly NumericUpDown _base = new NumericUpDown();
        private readonly NumericUpDown _digits = new NumericUpDown();
        private readonly DataGridView _grid = new DataGridView();

        public _1E1AkarsuRiverStationForm(_1E1AkarsuCalismaDurumu d)
        {
            _d = d ?? throw new ArgumentNullException(nameof(d));
            Text = "1E1 Akarsu - River Station / Kesit Numaralandırma";
            Width = 850;
            Height = 620;
            MinimumSize = new Size(700, 500);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(Build());
            Yukle();
        }

        private Control Build()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 115));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6 };
            for (int i = 0; i < 6; i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66f));
            _mode.DropDownStyle = ComboBoxStyle.DropDownList;
            _mode.Items.AddRange(Enum.GetValues(typeof(_1E1AkarsuRiverStationModu)).Cast<object>().ToArray());
            // The base value allows ±10,000,000 with three decimals. NumericUpDown.Value throws
            // outside Minimum..Maximum, so Clamp fits stored values into this range before they
            // are assigned.
            _base.Minimum = -10000000; _base.Maximum = 10000000; _base.DecimalPlaces = 3;
            _digits.Minimum = 0; _digits.Maximum = 6;
            top.Controls.Add(L("Mod"), 0, 0); top.Controls.Add(_mode, 1, 0);
            top.Controls.Add(L("Mansap taban değeri"), 2, 0); top.Controls.Add(_base, 3, 0);
            top.Controls.Add(L("Ondalık hane"), 4, 0); top.Controls.Add(_digits, 5, 0);
            top.Controls.Add(new Label { Text = "ReverseDistance modunda River Station membaya doğru büyür. Custom modunda kesit bazında manuel değerler korunur.", Dock = DockStyle.Fill, ForeColor = Color.DimGray }, 0, 1);
            // The hint label is the control just added at column 0, row 1. Spanning it over all
            // six columns gives it the full width.
            top.SetColumnSpan(top.GetControlFromPosition(0, 1), 6);
            root.Controls.Add(top, 0, 0);

            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            root.Controls.Add(_grid, 0, 1);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var apply = new Button { Text = "Yeniden Numaralandır / Uygula", Width = 210, Height = 34 };
            apply.Click += (s, e) => Uygula();
            actions.Controls.Add(apply);
            root.Controls.Add(actions, 0, 2);
            return root;
        }

        private void Yukle()
        {
            // GarantiyeAl runs before AktifReach so the active reach lookup has project data to
            // work from.
            _1E1AkarsuProjeEslemeService.GarantiyeAl(_d);
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(_d);
            _mode.SelectedItem = reach.RiverStationAyari.Mod;
            _base.Value = Clamp(_base, reach.RiverStationAyari.MansapTabanDegeri);
            _digits.Value = Clamp(_digits, reach.RiverStationAyari.OndalikHane);
            Grid();
        }

        private void Uygula()
        {
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(_d);
            // If nothing is selected, the stored mode is left unchanged.
            if (_mode.SelectedItem is _1E1AkarsuRiverStationModu m) reach.RiverStationAyari.Mod = m;
            reach.RiverStationAyari.MansapTabanDegeri = (double)_base.Value;
            reach.RiverStationAyari.OndalikHane = (int)_digits.Value;
            var qkesit = _d.Proje.Kesitler.Where(x => x.ReachId == reach.Id && x.Aktif).ToList();
            if (qkesit.Count > 0)
            {
                // The minimum and maximum CivilStation over the reach's active sections are the
                // range Hesapla works against, together with AkisEkseneGoreTers.
                double min = qkesit.Min(x => x.CivilStation), max = qkesit.Max(x => x.CivilStation);
                foreach (var k in qkesit)
                {
                    // In Custom mode, sections marked as manual keep their River Station. Any
                    // other mode overwrites every section and clears its manual flag.
                    if (reach.RiverStationAyari.Mod == _1E1AkarsuRiverStationModu.Custom && k.RiverStationManuel) continue;
                    k.RiverStation = _1E1AkarsuRiverStationService.Hesapla(reach.RiverStationAyari, _d.AkisEkseneGoreTers, min, max, k.CivilStation);
                    if (reach.RiverStationAyari.Mod != _1E1AkarsuRiverStationModu.Custom) k.RiverStationManuel = false;
                }
            }
            // Preview sections are matched to project sections by KesitId and take the new River
            // Station. A preview section with no match keeps its old value.
            foreach (var k in _d.OnizlemeKesitleri)
            {
                var gm = _d.Proje.Kesitler.FirstOrDefault(x => x.Id == k.KesitId);
                if (gm != null) k.RiverStation = gm.RiverStation;
            }
            Grid();
        }

        private void Grid()
        {
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(_d);
            // Rows are sorted by River Station in descending order. The anonymous type's property
            // names become the column headers, and Id shows only the first eight characters of the
            // N-formatted Id.
            _grid.DataSource = _d.Proje.Kesitler.Where(x => x.ReachId == reach.Id && x.Aktif)
                .OrderByDescending(x => x.RiverStation)
                .Select(x => new { RS = x.RiverStation.ToString("0.###"), Medya = x.CivilStation.ToString("0.000"), Ad = x.Aciklama, HaricenMi = x.RiverStationManuel ? "Evet" : "Hayır", Id = x.Id.ToString("N").Substring(0, 8) })
                .ToList();
        }
        private static Label L(string text) { return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; }
        /// <summary>
        /// Convert.ToDecimal throws for NaN, infinity or values beyond decimal's range, and those
        /// fall back to the control's Minimum. Finite values are clipped to the range, so 2e7
        /// becomes 10000000 for _base.
        /// </summary>
        private static decimal Clamp(NumericUpDown n, double v) { decimal x; try { x = Convert.ToDecimal(v); } catch { x = n.Minimum; } if (x < n.Minimum) return n.Minimum; if (x > n.Maximum) return n.Maximum; return x; }
    }
}
