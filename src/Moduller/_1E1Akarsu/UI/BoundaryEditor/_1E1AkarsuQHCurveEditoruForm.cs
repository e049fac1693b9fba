/*
 * Lets a user edit a list of discharge (Q) and water-surface-elevation (WSE) points in a
 * two-column grid while a side panel plots them. Rows are loaded sorted by Debi from the caller's
 * list, and each finished cell edit or row removal reparses the grid through Oku and redraws.
 * Validation sorts by Q and then requires at least two parsable rows, strictly increasing Q and
 * WSE that does not fall. Only the apply button writes the result back, by refilling the same list
 * object the caller passed in. The constructor must call Build before LoadRows, because rows can
 * only be added once the grid columns exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;

namespace _valmeTia.Moduller._1E1Akarsu.UI.BoundaryEditor
{
    public sealed class _1E1AkarsuQHCurveEditoruForm : Form
    {
        /// <summary>
        /// The caller's list, which is changed only when validation passes in apply mode.
        /// </summary>
        private readonly List<_1E1AkarsuRatingCurveNoktasi> _target;
        private readonly DataGridView _grid = new DataGridView();
        private readonly QhPanel _graph = new QhPanel();
        private readonly Label _status = new Label();

        public _1E1AkarsuQHCurveEditoruForm(List<_1E1AkarsuRatingCurveNoktasi> target)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
            Text = "PELNEVIO Akarsu - Q-H Eğrisi Editörü";
            Width = 900; Height = 620; MinimumSize = new Size(720, 500);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(Build());
            LoadRows();
        }

        private Control Build()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 3 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = true;
            _grid.AllowUserToDeleteRows = true;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns.Add("Q", "Q (m³/s)");
            _grid.Columns.Add("WSE", "WSE (m)");
            // The new-row line does not count until its edit ends, so a row that is still
            // half-typed leaves the plot unchanged.
            _grid.CellEndEdit += (s, e) => Preview();
            _grid.RowsRemoved += (s, e) => Preview();
            root.Controls.Add(_grid, 0, 0);
            _graph.Dock = DockStyle.Fill;
            root.Controls.Add(_graph, 1, 0);

            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var validate = new Button { Text = "Doğrula", Width = 100, Height = 32 };
            var apply = new Button { Text = "Uygula ve Kapat", Width = 140, Height = 32 };
            validate.Click += (s, e) => ValidateAndShow(false);
            // The form stays open if validation fails, so the user can correct the table.
            apply.Click += (s, e) => { if (ValidateAndShow(true)) Close(); };
            footer.Controls.Add(validate); footer.Controls.Add(apply);
            root.Controls.Add(footer, 0, 1); root.SetColumnSpan(footer, 2);
            _status.Dock = DockStyle.Fill; _status.ForeColor = Color.DimGray;
            root.Controls.Add(_status, 0, 2); root.SetColumnSpan(_status, 2);
            return root;
        }

        private void LoadRows()
        {
            _grid.Rows.Clear();
            // Display order starts sorted by Q, but later edits can unsort the grid, which is why
            // validation sorts again.
            foreach (var p in _target.OrderBy(x => x.Debi)) _grid.Rows.Add(p.Debi, p.SuKotu);
            Preview();
        }

        private void Preview()
        {
            Oku(out var list, out var error);
            _graph.Points = list;
            // On a parse failure the error text replaces the count, and the plot shows the rows
            // read before the bad one.
            _status.Text = string.IsNullOrEmpty(error) ? list.Count + " Q-H noktası." : error;
        }

        private bool ValidateAndShow(bool apply)
        {
            if (!Oku(out var list, out var error)) { MessageBox.Show(error, "PELNEVIO Akarsu - Q-H Eğrisi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            if (list.Count < 2) { MessageBox.Show("Q-H eğrisi için en az iki geçerli nokta gerekir."); return false; }
            // Sorting first means that after this step, duplicate Q values sit side by side and
            // fail the strict "<=" check.
            list = list.OrderBy(x => x.Debi).ToList();
            for (var i = 1; i < list.Count; i++)
            {
                if (list[i].Debi <= list[i - 1].Debi) { MessageBox.Show("Q değerleri tekrarsız ve artan olmalıdır."); return false; }
                // A tolerance of 1e-8 lets tiny drops pass: WSE 10.0 followed by 9.999999995 is
                // accepted, but 9.9999 is rejected.
                if (list[i].SuKotu < list[i - 1].SuKotu - 1e-8) { MessageBox.Show("WSE değerleri Q arttıkça azalmamalıdır."); return false; }
            }
            // Clear plus AddRange keeps the caller's reference and leaves it holding the sorted
            // points.
            if (apply) { _target.Clear(); _target.AddRange(list); }
            _status.Text = "Q-H eğrisi geçerli."; return true;
        }

        private bool Oku(out List<_1E1AkarsuRatingCurveNoktasi> list, out string error)
        {
            list = new List<_1E1AkarsuRatingCurveNoktasi>();
            error = string.Empty;
            foreach (DataGridViewRow r in _grid.Rows)
            {
                if (r.IsNewRow) continue;
                // A blank cell converts to an empty string and fails to parse, so any partly
                // filled row blocks the whole table. Parsing follows the current culture's decimal
                // separator.
                if (!double.TryParse(Convert.ToString(r.Cells["Q"].Value), out var q) || !double.TryParse(Convert.ToString(r.Cells["WSE"].Value), out var h))
                { error = "Q-H tablosunda sayıya çevrilemeyen hücre var."; return false; }
                list.Add(new _1E1AkarsuRatingCurveNoktasi { Debi = q, SuKotu = h });
            }
            _graph.Points = list; return true;
        }

        private sealed class QhPanel : Panel
        {
            private List<_1E1AkarsuRatingCurveNoktasi> _points = new List<_1E1AkarsuRatingCurveNoktasi>();
            /// <summary>
            /// Assigning null yields an empty list, and Invalidate queues a repaint with the new
            /// points.
            /// </summary>
            public List<_1E1AkarsuRatingCurveNoktasi> Points { get { return _points; } set { _points = value ?? new List<_1E1AkarsuRatingCurveNoktasi>(); Invalidate(); } }
            public QhPanel() { DoubleBuffered = true; BackColor = SystemColors.Window; }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Sorting by Q makes the polyline run left to right even when the grid rows are
                // out of order.
                var list = _points.OrderBy(x => x.Debi).ToList();
                if (list.Count == 0) return;
                // Plot area uses a 52 px left and 18 px top margin. On a 400×300 panel it is
                // 325×245 wide and high, with a floor of 20 px on each side.
                var outZone = new Rectangle(52, 18, Math.Max(20, Width - 75), Math.Max(20, Height - 55));
                using (var border = new Pen(SystemColors.ControlDark)) e.Graphics.DrawRectangle(border, outZone);
                var minQ = list.Min(x => x.Debi); var maxQ = list.Max(x => x.Debi);
                var minH = list.Min(x => x.SuKotu); var maxH = list.Max(x => x.SuKotu);
                // A flat range would divide by zero. For example, if every Q is 5, then maxQ
                // becomes 6 and all points land on the left edge.
                if (maxQ - minQ < 1e-9) maxQ = minQ + 1; if (maxH - minH < 1e-9) maxH = minH + 1;
                Func<double, float> sx = q => (float)(outZone.Left + (q - minQ) / (maxQ - minQ) * outZone.Width);
                // Screen Y grows downward, so the height is subtracted from Bottom. With minH 10
                // and maxH 20, a WSE of 15 maps to the vertical middle.
                Func<double, float> sy = h => (float)(outZone.Bottom - (h - minH) / (maxH - minH) * outZone.Height);
                var pts = list.Select(x => new PointF(sx(x.Debi), sy(x.SuKotu))).ToArray();
                // DrawLines needs at least two points, so a single point is drawn only as a dot.
                using (var pen = new Pen(Color.RoyalBlue, 2f)) if (pts.Length >= 2) e.Graphics.DrawLines(pen, pts);
                foreach (var p in pts) e.Graphics.FillEllipse(Brushes.RoyalBlue, p.X - 3, p.Y - 3, 6, 6);
                using (var f = new Font("Segoe UI", 8))
                using (var b = new SolidBrush(SystemColors.ControlText))
                { e.Graphics.DrawString("Q", f, b, outZone.Right - 8, outZone.Bottom + 7); e.Graphics.DrawString("WSE", f, b, 5, outZone.Top); }
            }
        }
    }
}
