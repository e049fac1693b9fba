/*
 * A dialog for checking the quality of a river model project and editing its quality thresholds.
 * It shows four read-only grids: model validation messages, quality messages from the active
 * reach's result sets, dependency status records and suggested intermediate cross-sections. A
 * fifth tab holds the threshold controls. The constructor copies the project's settings into the
 * controls and then fills the grids. Apply writes the control values back into the same settings
 * object on the project, then refills every grid from the project's current state.
 */
using _valmeTia.Moduller._1E1Akarsu.Checkpoints;
using _valmeTia.Moduller._1E1Akarsu.Domain.Quality;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Quality;
using _valmeTia.Moduller._1E1Akarsu.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia.Moduller._1E1Akarsu.UI.Quality
{
    public sealed class _1E1AkarsuKontrolForm : Form
    {
        /// <summary>
        /// Shared working state. Every grid and setting is read from or written to its Proje, so
        /// changes made elsewhere show up on the next refresh.
        /// </summary>
        private readonly _1E1AkarsuCalismaDurumu _d;
        private readonly TabControl _tabs = new TabControl();
        /// <summary>
        /// Four grids built by G, each filled only by RefreshAll through DataSource assignment.
        /// </summary>
        private readonly DataGridView _model = G(), _hyd = G(), _dirty = G(), _suggest = G();
        /// <summary>
        /// Each control's minimum and maximum also bound the stored values through Clamp when
        /// settings are loaded.
        /// </summary>
        private readonly NumericUpDown _maxV = N(0.1m, 100, 2, 0.1m), _frTol = N(0.001m, 1, 3, 0.01m);
        private readonly NumericUpDown _maxWse = N(0.01m, 100, 2, 0.1m), _maxIter = N(1, 1000, 0, 1);
        private readonly CheckBox _adaptive = new CheckBox { Text = "Hidrolik ara kesit önerilerini etkinleştir", AutoSize = true };

        public _1E1AkarsuKontrolForm(_1E1AkarsuCalismaDurumu d)
        {
            // Rejected before any UI is built, because LoadSettings and RefreshAll both
            // dereference the project.
            _d = d ?? throw new ArgumentNullException(nameof(d));
            Text = "PELNEVIO Akarsu - Model / Sonuç Kalite Kontrolü";
            Width = 1180; Height = 720; MinimumSize = new System.Drawing.Size(900, 560);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(Build());
            LoadSettings(); RefreshAll();
        }

        private Control Build()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), RowCount = 2 };
            // Row 0 takes all remaining height for the tabs, and row 1 is fixed at 50 pixels for
            // the buttons.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            _tabs.Dock = DockStyle.Fill;
            _tabs.TabPages.Add(P("", _model)); _tabs.TabPages.Add(P("", _hyd));
            _tabs.TabPages.Add(P("", _dirty)); _tabs.TabPages.Add(P("", _suggest));
            _tabs.TabPages.Add(P("Kalite Ayarları", BuildSettings()));
            root.Controls.Add(_tabs, 0, 0);
            var p = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var refresh = new Button { Text = "Yenile", Width = 100, Height = 34 };
            var apply = new Button { Text = "Kalite Ayarlarını Uygula", Width = 190, Height = 34 };
            refresh.Click += (s, e) => RefreshAll();
            // Saving before refreshing lets the suggestion grid be recomputed with the new
            // thresholds, since Oner receives the project's settings object.
            apply.Click += (s, e) => { SaveSettings(); RefreshAll(); };
            p.Controls.Add(refresh); p.Controls.Add(apply); root.Controls.Add(p, 0, 1);
            return root;
        }

        private Control BuildSettings()
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Top, Height = 300, Padding = new Padding(18), ColumnCount = 2, RowCount = 6 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            Add(t, 0, "Maksimum hız (m/s)", _maxV); Add(t, 1, "Kritik Froude toleransı", _frTol);
            Add(t, 2, "Maks. komşu kesit WSE değişimi (m)", _maxWse); Add(t, 3, "Maksimum iterasyon uyarısı", _maxIter);
            // The checkbox spans both columns because it has no separate label.
            t.Controls.Add(_adaptive, 0, 4); t.SetColumnSpan(_adaptive, 2);
            return t;
        }

        private void LoadSettings()
        {
            _1E1AkarsuKaliteAyarlari x = _d.Proje.KaliteAyarlari;
            // Setting NumericUpDown.Value outside Minimum..Maximum throws, so a stored value is
            // clamped first; a stored maximum speed of 250 loads as 100.
            _maxV.Value = Clamp(_maxV, x.MaksimumHiz);
            _frTol.Value = Clamp(_frTol, x.KritikFroudeToleransi);
            _maxWse.Value = Clamp(_maxWse, x.MaksimumKesitWseDegisimi);
            _maxIter.Value = Clamp(_maxIter, x.MaksimumIterasyon);
            _adaptive.Checked = x.HidrolikAraKesitOner;
        }

        private void SaveSettings()
        {
            _1E1AkarsuKaliteAyarlari x = _d.Proje.KaliteAyarlari;
            x.MaksimumHiz = (double)_maxV.Value;
            x.KritikFroudeToleransi = (double)_frTol.Value;
            x.MaksimumKesitWseDegisimi = (double)_maxWse.Value;
            // The cast truncates, but DecimalPlaces is 0 so the control only holds whole numbers.
            x.MaksimumIterasyon = (int)_maxIter.Value;
            x.HidrolikAraKesitOner = _adaptive.Checked;
        }

        private void RefreshAll()
        {
            var model = _1E1AkarsuModelDogrulamaService.Dogrula(_d);
            // A missing Km shows as blank, and a Km of 12.5 shows as "12.500".
            _model.DataSource = model.Select(x => new { Seviye = x.Seviye.ToString(), x.Kod, Km = x.Km?.ToString("0.000") ?? "", x.Mesaj }).ToList();
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(_d);
            // Only result sets whose ReachId matches the active reach are kept; both the quality
            // grid and the suggestions use this list.
            var results = _d.Proje.SonucSetleri.Where(x => x.ReachId == reach.Id).ToList();
            // Each result set's messages are flattened into one list, with every row tagged by
            // that set's scenario name.
            var rows = results.SelectMany(x => x.KaliteMesajlari.Select(m => new { Senaryo = x.SenaryoAdi, Seviye = m.Seviye.ToString(), m.Kod, Km = m.Km?.ToString("0.000") ?? "", m.Mesaj })).ToList();
            _hyd.DataSource = rows;
            // Records are sorted by component, then by change time. Records without a reach show
            // "Genel", and the UTC timestamp is converted to local time for display.
            _dirty.DataSource = _d.Proje.BagimlilikDurumu.Kayitlar.OrderBy(x => x.Bilesen).ThenBy(x => x.DegisimUtc)
                .Select(x => new { Bilesen = x.Bilesen.ToString(), Durum = x.Durum.ToString(), Reach = x.ReachId.HasValue ? ReachName(x.ReachId.Value) : "Genel", Senaryo = x.SenaryoId.HasValue ? ScenarioName(x.SenaryoId.Value) : "", Neden = x.Neden, Zaman = x.DegisimUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") }).ToList();
            var suggestions = new List<_1E1AkarsuAraKesitOnerisi>();
            // Suggestions are gathered only from successful result sets, using the current project
            // settings.
            foreach (var r in results.Where(x => x.Basarili)) suggestions.AddRange(_1E1AkarsuAdaptifKesitDanismani.Oner(r, _d.Proje.KaliteAyarlari));
            _suggest.DataSource = suggestions.Select(x => new { Senaryo = ScenarioName(x.SenaryoId), BaslangicKm = x.BaslangicKm.ToString("0.000"), BitisKm = x.BitisKm.ToString("0.000"), OnerilenKm = x.OnerilenKm.ToString("0.000"), x.Neden }).ToList();
        }

        /// <summary>
        /// When no reach matches, the first eight hex digits of the Guid are shown, so
        /// 3f2504e0-4f89-... becomes "3f2504e0".
        /// </summary>
        private string ReachName(Guid id) { var x = _d.Proje.Ag.Reachler.FirstOrDefault(r => r.Id == id); return x == null ? id.ToString("N").Substring(0, 8) : x.Ad; }
        private string ScenarioName(Guid id) { var x = _d.Proje.DebiSenaryolari.FirstOrDefault(r => r.Id == id); return x == null ? id.ToString("N").Substring(0, 8) : x.Ad; }
        private static DataGridView G() => new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        private static TabPage P(string title, Control c) { var p = new TabPage(title); c.Dock = DockStyle.Fill; p.Controls.Add(c); return p; }
        private static NumericUpDown N(decimal min, decimal max, int dec, decimal inc) => new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = dec, Increment = inc, Dock = DockStyle.Fill };
        private static void Add(TableLayoutPanel t, int row, string label, Control c) { t.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row); t.Controls.Add(c, 1, row); }
        /// <summary>
        /// Convert.ToDecimal throws for NaN, infinity or values beyond the decimal range, and such
        /// values fall back to the minimum; for _maxV, NaN loads as 0.1.
        /// </summary>
        private static decimal Clamp(NumericUpDown n, double v) { decimal d; try { d = Convert.ToDecimal(v); } catch { d = n.Minimum; } if (d < n.Minimum) return n.Minimum; if (d > n.Maximum) return n.Maximum; return d; }
    }
}
