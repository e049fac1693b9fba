/*
 * A WinForms dialog for editing the boundary conditions kept in the project's boundary sets, one
 * condition per reach and reach end. The constructor builds the layout and fills the lists.
 * Changing the set, reach or end loads the matching condition into the type, value and slope
 * controls, and creates that condition if it is missing. Apply writes the controls back, points
 * the first analysis plan at the chosen set and notifies the dependency manager. Two tools save
 * and then open a Q-H curve editor, or suggest an energy slope from the preview sections' thalweg
 * elevations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
using _valmeTia.Moduller._1E1Akarsu.Services;
using _valmeTia.Moduller._1E1Akarsu.Application;


namespace _valmeTia.Moduller._1E1Akarsu.UI.BoundaryEditor
{
    public sealed class _1E1AkarsuSinirKosuluEditoruForm : Form
    {
        /// <summary>
        /// Shared working state. Every lookup goes through its Proje (sets, reaches, analysis
        /// plans), and the slope tool reads its preview sections.
        /// </summary>
        private readonly _1E1AkarsuCalismaDurumu _d;
        /// <summary>
        /// Set while the code changes selections itself, so the set, reach and end handlers do not
        /// reload the condition again in the middle of a load.
        /// </summary>
        private bool _loading;
        private readonly ComboBox _set = new ComboBox();
        private readonly ComboBox _reach = new ComboBox();
        private readonly ComboBox _end = new ComboBox();
        private readonly ComboBox _type = new ComboBox();
        /// <summary>
        /// Value range is ±1,000,000 with 3 decimals. Clamp pulls any stored value outside this
        /// range to the nearest limit before display.
        /// </summary>
        private readonly NumericUpDown _value = N(-1000000, 1000000, 3, 0.1m);
        /// <summary>
        /// The minimum is 0.000001, not 0. A stored slope of 0 is shown as 0.000001 and is written
        /// back that way on Apply.
        /// </summary>
        private readonly NumericUpDown _slope = N(0.000001m, 1, 6, 0.0001m);
        private readonly Label _status = new Label();
        public _1E1AkarsuSinirKosuluEditoruForm(_1E1AkarsuCalismaDurumu d)
        {
            _d = d ?? throw new ArgumentNullException("d");
            Text = "PELNEVIO Akarsu - Sınır Koşulları";
            Width = 780;
            Height = 520;
            MinimumSize = new Size(680, 450);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(Build());
            // Runs after Build because Build fills the enum lists that Yukle and KosulYukle select
            // from.
            Yukle();
        }
        private Control Build()
        {
            TableLayoutPanel root = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                ColumnCount = 2,
                RowCount = 9
            };

            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Eight fixed 44-pixel rows hold the six fields, the tools and the buttons. The ninth
            // row is a percent row, so the status label takes the remaining height.
            for (int i = 0; i < 8; i++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            }

            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _set.DropDownStyle = ComboBoxStyle.DropDownList;
            _reach.DropDownStyle = ComboBoxStyle.DropDownList;
            _end.DropDownStyle = ComboBoxStyle.DropDownList;
            _type.DropDownStyle = ComboBoxStyle.DropDownList;

            // Enum values are stored boxed. Later code reads them back with is checks and casts.
            _end.Items.AddRange(Enum.GetValues(typeof(_1E1AkarsuReachUcu)).Cast<object>().ToArray());
            _type.Items.AddRange(Enum.GetValues(typeof(_1E1AkarsuSinirKosuluTipi)).Cast<object>().ToArray());

            Add(root, 0, "Boundary Set", _set);
            Add(root, 1, "Reach", _reach);
            Add(root, 2, "Reach ucu", _end);
            Add(root, 3, "Sınır koşulu", _type);
            Add(root, 4, "Bilinen WSE / değer", _value);
            Add(root, 5, "Enerji eğimi", _slope);

            Button qh = new Button()
            {
                Text = "Q-H Eğrisi Editörü",
                Width = 170,
                Height = 32
            };

            Button slope = new Button()
            {
                Text = "Talvegden Eğim Öner",
                Width = 170,
                Height = 32
            };

            FlowLayoutPanel tools = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill
            };

            tools.Controls.Add(qh);
            tools.Controls.Add(slope);

            root.Controls.Add(new Label()
            {
                Text = "Araçlar",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 6);

            root.Controls.Add(tools, 1, 6);

            Button newSet = new Button()
            {
                Text = "+ Boundary Set",
                Width = 130,
                Height = 32
            };

            Button apply = new Button()
            {
                Text = "Uygula",
                Width = 100,
                Height = 32
            };

            FlowLayoutPanel buttons = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill
            };

            buttons.Controls.Add(newSet);
            buttons.Controls.Add(apply);

            root.Controls.Add(buttons, 1, 7);

            _status.Dock = DockStyle.Fill;
            _status.ForeColor = Color.DimGray;
            root.Controls.Add(_status, 0, 8);
            root.SetColumnSpan(_status, 2);

            _set.SelectedIndexChanged += delegate
            {
                if (!_loading) KosulYukle();
            };

            _reach.SelectedIndexChanged += delegate
            {
                if (!_loading) KosulYukle();
            };

            _end.SelectedIndexChanged += delegate
            {
                if (!_loading) KosulYukle();
            };

            // Not guarded by _loading, so the enabled state of the inputs follows the type even
            // during a programmatic load.
            _type.SelectedIndexChanged += delegate
            {
                ArayuzDurumu();
            };

            qh.Click += delegate
            {
                QhAc();
            };

            slope.Click += delegate
            {
                TalvegEgimiOner();
            };

            newSet.Click += delegate
            {
                YeniSet();
            };

            apply.Click += delegate
            {
                Kaydet();
            };

            return root;
        }
        private void Yukle()

        {
            _1E1AkarsuProjeEslemeService.GarantiyeAl(_d);
            // Selecting index 0 in each combo would otherwise call KosulYukle once per combo.
            // Instead it is called once at the end.
            _loading = true;
            try
            {
                // Clearing the list drops the current selection, so after a reload the first set
                // is selected. YeniSet restores its own choice afterwards.
                _set.Items.Clear();
                foreach (_1E1AkarsuSinirKosuluSeti x in _d.Proje.SinirKosuluSetleri)
                {
                    _set.Items.Add(new Item(x.Id, x.Ad));
                }

                _reach.Items.Clear();
                foreach (_1E1AkarsuReach x in _d.Proje.Ag.Reachler)
                {
                    _reach.Items.Add(new Item(x.Id, x.Ad));
                }

                if (_set.Items.Count > 0)
                {
                    _set.SelectedIndex = 0;
                }

                if (_reach.Items.Count > 0)
                {
                    _reach.SelectedIndex = 0;
                }

                _end.SelectedItem = _1E1AkarsuReachUcu.Downstream;
                KosulYukle();
            }
            finally
            {
                _loading = false;
            }
        }
        /// <summary>
        /// Finds the condition by reach Id and end. If there is none, it adds a NormalDepth
        /// condition with slope 0.001 to the set, so merely browsing a reach and end adds an entry
        /// to the project.
        /// </summary>
        private void KosulYukle()
        {
            _1E1AkarsuSinirKosuluSeti set = Set();

            _1E1AkarsuReach reach = Reach();

            // With no set or reach selected it returns early, and the controls keep whatever they
            // showed before.
            if (set == null || reach == null) return;

            // Falls back to Downstream when the end combo has no enum selection.
            _1E1AkarsuReachUcu end = _end.SelectedItem is _1E1AkarsuReachUcu ?
                (_1E1AkarsuReachUcu)_end.SelectedItem :
                _1E1AkarsuReachUcu.Downstream;

            _1E1AkarsuSinirKosulu c = set.Kosullar.FirstOrDefault(x => x.ReachId == reach.Id && x.Uc == end);

            if (c == null)
            {
                c = new _1E1AkarsuSinirKosulu()
                {
                    ReachId = reach.Id,
                    Uc = end,
                    Tip = _1E1AkarsuSinirKosuluTipi.NormalDepth,
                    EnerjiEgimi = 0.001
                };

                set.Kosullar.Add(c);
            }

            _loading = true;
            try
            {
                _type.SelectedItem = c.Tip;
                // Example: a stored value of 2,000,000 is shown as 1,000,000. Applying then saves
                // the clamped figure.
                _value.Value = Clamp(_value, c.Deger);
                _slope.Value = Clamp(_slope, c.EnerjiEgimi);
                _status.Text = set.Ad + " | " + reach.Ad + " | " + end.ToString();
                ArayuzDurumu();
            }
            finally
            {
                _loading = false;
            }
        }
        /// <summary>
        /// Uses the same lookup as KosulYukle. All three control values are written whether or not
        /// their inputs are enabled, so a disabled value still overwrites Deger.
        /// </summary>
        private void Kaydet()

        {
            _1E1AkarsuSinirKosuluSeti set = Set();

            _1E1AkarsuReach reach = Reach();

            if (set == null || reach == null) return;

            _1E1AkarsuReachUcu end = _end.SelectedItem is _1E1AkarsuReachUcu ?
                (_1E1AkarsuReachUcu)_end.SelectedItem :
                _1E1AkarsuReachUcu.Downstream;

            _1E1AkarsuSinirKosulu c = set.Kosullar.FirstOrDefault(x => x.ReachId == reach.Id && x.Uc == end);

            if (c == null)
            {
                c = new _1E1AkarsuSinirKosulu()
                {
                    ReachId = reach.Id,
                    Uc = end
                };

                set.Kosullar.Add(c);
            }

            // The type is kept unchanged when the type combo holds no enum value.
            if (_type.SelectedItem is _1E1AkarsuSinirKosuluTipi)
            {
                c.Tip = (_1E1AkarsuSinirKosuluTipi)_type.SelectedItem;
            }

            c.Deger = (double)_value.Value;
            c.EnerjiEgimi = (double)_slope.Value;

            // Only the first analysis plan is repointed to this set. If the project has no plan,
            // nothing is changed here.
            _1E1AkarsuAnalizPlani p = _d.Proje.AnalizPlanlari.FirstOrDefault();

            if (p != null)
            {
                p.SinirKosuluSetiId = set.Id;
            }

            _1E1AkarsuBagimlilikYoneticisi.BoundaryDegisti(_d.Proje, reach.Id, null, "Boundary condition değişti.");
            _status.Text = "Sınır koşulu uygulandı.";

        }
        /// <summary>
        /// Saves first, so the condition exists and the edited values are stored before the curve
        /// editor opens. If the save returned early, the null checks below return as well.
        /// </summary>
        private void QhAc()
        {
            Kaydet();
            _1E1AkarsuSinirKosuluSeti set = Set();

            _1E1AkarsuReach reach = Reach();

            if (set == null || reach == null) return;

            _1E1AkarsuReachUcu end = _end.SelectedItem is _1E1AkarsuReachUcu ?
                (_1E1AkarsuReachUcu)_end.SelectedItem :
                _1E1AkarsuReachUcu.Downstream;

            _1E1AkarsuSinirKosulu c = set.Kosullar.FirstOrDefault(x => x.ReachId == reach.Id && x.Uc == end);

            if (c == null) return;

            // The editor gets the condition's RatingCurve object. It is shown modeless, with this
            // form as owner.
            _1E1AkarsuQHCurveEditoruForm f = new _1E1AkarsuQHCurveEditoruForm(c.RatingCurve);

            // FormClosed fires however the editor is closed, so the change notice is sent even if
            // nothing was edited.
            f.FormClosed += delegate
            {
                _1E1AkarsuBagimlilikYoneticisi.BoundaryDegisti(_d.Proje, reach.Id, null, "Q-H eğrisi değişti.");
            };

            f.Show(this);
        }
        /// <summary>
        /// Suggests slope = |last thalweg − first thalweg| / channel length between the valid
        /// sections, ordered by Km. Example: elevations 102.5 and 100.0 over 500 m give 0.005.
        /// </summary>
        private void TalvegEgimiOner()

        {
            // Needs at least two preview sections before filtering. After filtering for Gecerli,
            // fewer than two returns without a message.
            if (_d.OnizlemeKesitleri == null || _d.OnizlemeKesitleri.Count < 2)

            {

                MessageBox.Show("Enerji eğimi önermek için önce kesit analizi oluşturun.");

                return;

            }

            var sections = _d.OnizlemeKesitleri.Where(x => x.Gecerli).OrderBy(x => x.Km).ToList();

            if (sections.Count < 2) return;

            // The absolute difference makes the result independent of whether Km runs upstream or
            // downstream.
            double dz = Math.Abs(sections[sections.Count - 1].EtkinTalvegKotu - sections[0].EtkinTalvegKotu);

            double len = 0.0;
            // Lengths are summed over all sections between the first and last valid ones; the last
            // valid section's length to the next section is not added. A length of zero or less
            // (none is computed next to an invalid section) falls back to the station difference.
            var all = _d.OnizlemeKesitleri.OrderBy(x => x.Km).ToList();
            // Positions are found in the full Km-ordered list so that invalid sections in between
            // still add their length.
            int first = all.IndexOf(sections[0]);
            int last = all.IndexOf(sections[sections.Count - 1]);
            // Example: valid ends at indexes 1 and 3 sum the lengths of sections 1 and 2. If
            // section 2's Kanal is 0, Km(3) − Km(2) is used instead.
            for (int i = first; i < last; i++) len += all[i].SonrakiKesiteUzunluklar.Kanal > 0 ? all[i].SonrakiKesiteUzunluklar.Kanal : all[i + 1].Km - all[i].Km;

            if (len <= 1e-9)

            {

                MessageBox.Show("Talveg boyu hesaplanamadı.");

                return;

            }

            // The 1e-6 floor matches the slope control's minimum. A flat bed gives 0.000001.
            double slope = Math.Max(1e-6, dz / len);

            // This only fills the control. The slope is stored on the condition when Apply is
            // pressed.
            _slope.Value = Clamp(_slope, slope);

            _status.Text = "Talveg boykesitinden önerilen enerji eğimi: " + slope.ToString("0.000000");

        }
        /// <summary>
        /// The name comes from count + 1 with two digits. Example: 3 existing sets give BC-04, and
        /// 99 give BC-100. Yukle resets the reach to the first item and the end to Downstream.
        /// </summary>
        private void YeniSet()
        {
            _1E1AkarsuSinirKosuluSeti set = new _1E1AkarsuSinirKosuluSeti()
            {
                Ad = "BC-" + (_d.Proje.SinirKosuluSetleri.Count + 1).ToString("00")
            };

            _d.Proje.SinirKosuluSetleri.Add(set);
            Yukle();
            // Runs after Yukle has cleared _loading, so the index change fires the handler and
            // loads or creates the condition for the new set.
            Select(_set, set.Id);
        }
        /// <summary>
        /// KnownWaterSurface enables only the value and NormalDepth only the slope. Every other
        /// type disables both.
        /// </summary>
        private void ArayuzDurumu()
        {
            if (_type.SelectedItem == null) return;

            _1E1AkarsuSinirKosuluTipi t = (_1E1AkarsuSinirKosuluTipi)_type.SelectedItem;

            _value.Enabled = t == _1E1AkarsuSinirKosuluTipi.KnownWaterSurface;
            _slope.Enabled = t == _1E1AkarsuSinirKosuluTipi.NormalDepth;
        }
        /// <summary>
        /// Resolves the selected Item by Id on each call. It returns null if nothing is selected or
        /// no set with that Id remains.
        /// </summary>
        private _1E1AkarsuSinirKosuluSeti Set()

        {
            Item i = _set.SelectedItem as Item;

            return i == null ? null : _d.Proje.SinirKosuluSetleri.FirstOrDefault(x => x.Id == i.Id);

        }
        private _1E1AkarsuReach Reach()

        {
            Item i = _reach.SelectedItem as Item;

            return i == null ? null : _d.Proje.Ag.Reachler.FirstOrDefault(x => x.Id == i.Id);

        }
        private static void Add(TableLayoutPanel t, int row, string label, Control c)

        {
            t.Controls.Add(new Label() { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);

            c.Dock = DockStyle.Fill;
            t.Controls.Add(c, 1, row);
        }
        private static NumericUpDown N(decimal min, decimal max, int dec, decimal inc)
        {
            return new NumericUpDown()
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = dec,
                Increment = inc,
                Dock = DockStyle.Fill
            };
        }
        /// <summary>
        /// Convert.ToDecimal throws for NaN, infinities and magnitudes beyond decimal's range. Such
        /// input falls back to the control's minimum, and in-range decimals are then clipped to the
        /// control's limits.
        /// </summary>
        private static decimal Clamp(NumericUpDown n, double value)

        {
            decimal v;

            try { v = Convert.ToDecimal(value); }
            catch { v = n.Minimum; }

            if (v < n.Minimum) return n.Minimum;

            if (v > n.Maximum) return n.Maximum;

            return v;

        }
        /// <summary>
        /// Leaves the selection unchanged when no item has the given Id.
        /// </summary>
        private static void Select(ComboBox c, Guid id)

        {
            for (int i = 0; i < c.Items.Count; i++)

            {

                Item x = c.Items[i] as Item;

                if (x != null && x.Id == id)

                {

                    c.SelectedIndex = i;

                    return;

                }

            }

        }
        /// <summary>
        /// Pairs an Id with its name. ToString supplies the text the combo boxes display.
        /// </summary>
        private sealed class Item
        {
            public Guid Id { get; private set; }
            public string Ad { get; private set; }
            public Item(Guid id, string ad)
            {
                Id = id;
                Ad = ad;
            }
            public override string ToString() { return Ad; }
        }
    }
}
