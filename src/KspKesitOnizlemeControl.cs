/*
 * Lists the model's cross sections in station order and plots the one that is selected. A
 * selection made by click, by the buttons or by keys caught in ProcessCmdKey and MoveSelection
 * raises SelectedIndexChanged. UpdateSelection then hands the section to the canvas and rebuilds
 * the summary, counter and button states. The canvas builds a fresh PlotLayout on every paint and
 * every mouse hit test, sorting points by offset, so drawing, picking and the stored selected
 * index agree on order. A left click near a point marks it and raises PointPicked, which appends
 * that point's code, offset and elevation to the summary label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace _valmeTia
{
    /// <summary>
    /// KSP modelindeki enine kesitleri kilometre sırasıyla listeler ve gösterir.
    /// </summary>
    internal sealed class KspKesitOnizlemeControl : UserControl
    {
        private readonly ListBox _stations;
        private readonly KspSectionCanvas _canvas;
        private readonly Label _info;
        private readonly Label _counter;
        private readonly Button _previous;
        private readonly Button _next;
        private KspCivilModel _model;
        /// <summary>
        /// Holds the summary of the current section so Canvas_PointPicked can append a picked point
        /// to it or restore it without recomputing.
        /// </summary>
        private string _sectionSummary = string.Empty;

        public KspKesitOnizlemeControl()
        {
            Dock = DockStyle.Fill;
            // The helper only makes the control a tab stop so it can take focus; the navigation
            // keys themselves are handled in ProcessCmdKey.
            KeyPreviewHelper.Install(this);

            TableLayoutPanel shell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(6)
            };
            // Row 0 takes all remaining height for the list and plot; row 1 is a fixed 42-pixel
            // strip for the navigation buttons.
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            Controls.Add(shell);

            // FixedPanel.Panel1 keeps the station list width fixed on resize, so any extra width
            // goes to the plot.
            SplitContainer split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.Panel1
            };
            shell.Controls.Add(split, 0, 0);

            TableLayoutPanel leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(2)
            };
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            split.Panel1.Controls.Add(leftLayout);
            leftLayout.Controls.Add(new Label
            {
                Text = "Kesit kilometreleri",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font, FontStyle.Bold)
            }, 0, 0);

            _stations = new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                HorizontalScrollbar = true
            };
            // Clicks, the buttons, keys and LoadModel all change the selection through
            // SelectedIndex, so this handler is the one place the view is refreshed.
            _stations.SelectedIndexChanged += delegate { UpdateSelection(); };
            leftLayout.Controls.Add(_stations, 0, 1);

            TableLayoutPanel rightLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            split.Panel2.Controls.Add(rightLayout);

            _info = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font, FontStyle.Bold),
                Padding = new Padding(8, 0, 0, 0)
            };
            rightLayout.Controls.Add(_info, 0, 0);

            _canvas = new KspSectionCanvas { Dock = DockStyle.Fill };
            _canvas.PointPicked += Canvas_PointPicked;
            rightLayout.Controls.Add(_canvas, 0, 1);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(3, 4, 3, 0)
            };
            shell.Controls.Add(buttons, 0, 1);
            _previous = new Button { Text = "↑ Önceki", Width = 100, Height = 30 };
            _next = new Button { Text = "Sonraki ↓", Width = 100, Height = 30 };
            _counter = new Label { AutoSize = false, Width = 110, Height = 30, TextAlign = ContentAlignment.MiddleCenter };
            _previous.Click += delegate { MoveSelection(-1); };
            _next.Click += delegate { MoveSelection(1); };
            buttons.Controls.Add(_previous);
            buttons.Controls.Add(_next);
            buttons.Controls.Add(_counter);

            // The splitter position depends on the real width, so sizing is deferred until the
            // split container has a handle.
            SizeListPaneAfterLayout(split);
        }

        public void LoadModel(KspCivilModel model)
        {
            // Every view field is cleared first, so a null model leaves an empty list, a blank
            // canvas and empty labels.
            _model = model;
            _stations.Items.Clear();
            _canvas.Section = null;
            _info.Text = string.Empty;
            _sectionSummary = string.Empty;
            _counter.Text = string.Empty;
            if (model == null) return;

            // Sorting by station makes list order station order, so the previous and next buttons
            // step to neighbouring stations.
            foreach (KspCivilSection section in model.Sections.OrderBy(x => x.Station))
                _stations.Items.Add(new SectionItem(section));
            // Setting SelectedIndex raises SelectedIndexChanged, which runs UpdateSelection for
            // the first station.
            if (_stations.Items.Count > 0)
                _stations.SelectedIndex = 0;
        }

        public KspCivilSection CurrentSection
        {
            get
            {
                SectionItem item = _stations.SelectedItem as SectionItem;
                // Returns null while nothing is selected, which UpdateSelection and the canvas
                // both treat as no section.
                return item == null ? null : item.Section;
            }
        }

        public void MoveSelection(int delta)
        {
            if (_stations.Items.Count == 0) return;
            // With no selection the move starts from index 0, and the result is clamped to the
            // list: with 10 items, index 8 plus 10 gives 9.
            int current = _stations.SelectedIndex < 0 ? 0 : _stations.SelectedIndex;
            int next = Math.Max(0, Math.Min(_stations.Items.Count - 1, current + delta));
            _stations.SelectedIndex = next;
            // Keeps up to four earlier entries visible above the new one, e.g. index 9 scrolls the
            // top to 5.
            _stations.TopIndex = Math.Max(0, next - 4);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled keys return true, so the focused list does not act on the same key a second
            // time; keyData includes modifiers, so Shift+Up and the like fall through.
            if (keyData == Keys.Up) { MoveSelection(-1); return true; }
            if (keyData == Keys.Down) { MoveSelection(1); return true; }
            // Prior and Next are Page Up and Page Down and jump ten stations, clamped by
            // MoveSelection.
            if (keyData == Keys.Prior) { MoveSelection(-10); return true; }
            if (keyData == Keys.Next) { MoveSelection(10); return true; }
            // Home and End on an empty list are not consumed and go to the base handling.
            if (keyData == Keys.Home && _stations.Items.Count > 0) { _stations.SelectedIndex = 0; return true; }
            if (keyData == Keys.End && _stations.Items.Count > 0) { _stations.SelectedIndex = _stations.Items.Count - 1; return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void UpdateSelection()
        {
            KspCivilSection section = CurrentSection;
            // The Section setter also clears the canvas's picked point, so the label below shows
            // the summary without a point.
            _canvas.Section = section;
            if (section == null)
            {
                _info.Text = string.Empty;
                return;
            }

            // The canvas ignores sections with fewer than two points, but these aggregates run on
            // any non-null section and read 0 if Points is empty.
            double minOffset = section.Points.Select(x => x.Offset).DefaultIfEmpty().Min();
            double maxOffset = section.Points.Select(x => x.Offset).DefaultIfEmpty().Max();
            double minElevation = section.Points.Select(x => x.Elevation).DefaultIfEmpty().Min();
            double maxElevation = section.Points.Select(x => x.Elevation).DefaultIfEmpty().Max();
            // Offsets and elevations are shown with up to three decimals in the current culture.
            _sectionSummary = "KM " + KtbKspCivilParser.FormatStation(section.Station) +
                "   |   Nokta: " + section.Points.Count +
                "   |   Ofset: " + minOffset.ToString("0.###", CultureInfo.CurrentCulture) + " … " + maxOffset.ToString("0.###", CultureInfo.CurrentCulture) + " m" +
                "   |   Kot: " + minElevation.ToString("0.###", CultureInfo.CurrentCulture) + " … " + maxElevation.ToString("0.###", CultureInfo.CurrentCulture);
            _info.Text = _sectionSummary;
            // The counter is 1-based: the third of 12 stations shows "3 / 12"; each button is
            // disabled at its end of the list.
            _counter.Text = (_stations.SelectedIndex + 1) + " / " + _stations.Items.Count;
            _previous.Enabled = _stations.SelectedIndex > 0;
            _next.Enabled = _stations.SelectedIndex < _stations.Items.Count - 1;
        }

        private void Canvas_PointPicked(KspCivilPoint point)
        {
            // A null point restores the bare section summary.
            if (point == null)
            {
                _info.Text = _sectionSummary;
                return;
            }

            // A blank or whitespace code is shown as "-", otherwise the trimmed code.
            string code = string.IsNullOrWhiteSpace(point.Code) ? "-" : point.Code.Trim();
            _info.Text = _sectionSummary +
                "   |   SEÇİLİ: " + code +
                "   Ofset=" + point.Offset.ToString("0.###", CultureInfo.CurrentCulture) + " m" +
                "   Kot=" + point.Elevation.ToString("0.###", CultureInfo.CurrentCulture);
        }

        private static void SizeListPaneAfterLayout(SplitContainer split)
        {
            split.HandleCreated += delegate
            {
                try
                {
                    // BeginInvoke queues the sizing to run later on the UI thread instead of
                    // inside HandleCreated itself.
                    split.BeginInvoke(new MethodInvoker(() =>
                    {
                        // The control may be disposed before the queued call runs, so a disposed
                        // splitter is left alone.
                        if (split.IsDisposed) return;
                        int available = split.ClientSize.Width - split.SplitterWidth;
                        // The list pane gets 24 percent of the width, kept between 180 and 260:
                        // 1000 pixels gives 240, 400 gives 96 and so 180; at 300 or less the
                        // default stays.
                        if (available > 300)
                            split.SplitterDistance = Math.Min(260, Math.Max(180, (int)(available * 0.24)));
                    }));
                }
                catch
                {
                    // Bölme oranı yalnızca görünüm düzenidir; hesaba etkisi yoktur.
                }
            };
        }

        private sealed class SectionItem
        {
            public readonly KspCivilSection Section;
            public SectionItem(KspCivilSection section) { Section = section; }
            public override string ToString()
            {
                // The list text is the formatted station and the point count.
                return KtbKspCivilParser.FormatStation(Section.Station) + "  (" + Section.Points.Count + " nokta)";
            }
        }

        private sealed class KspSectionCanvas : Panel
        {
            private KspCivilSection _section;
            public event Action<KspCivilPoint> PointPicked;
            public KspCivilSection Section
            {
                get { return _section; }
                // A new section clears the picked index and repaints, so an index picked in the
                // previous section is not carried over.
                set { _section = value; _selectedIndex = -1; Cursor = Cursors.Default; Invalidate(); }
            }
            /// <summary>
            /// Indexes the offset-sorted list built by TryBuildLayout, not the section's own Points
            /// order; -1 means no point is picked.
            /// </summary>
            private int _selectedIndex = -1;

            public KspSectionCanvas()
            {
                BackColor = Color.White;
                BorderStyle = BorderStyle.FixedSingle;
                // Double buffering with full painting in WM_PAINT avoids flicker while the plot is
                // repainted on every resize.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                int ignored;
                KspCivilPoint ignoredPoint;
                // Hovering uses a 16-pixel radius and clicking 18, so a click slightly outside the
                // hand-cursor zone can still pick a point.
                Cursor = TryPickPoint(e.Location, 16f, out ignored, out ignoredPoint) ? Cursors.Hand : Cursors.Default;
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                Cursor = Cursors.Default;
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                // Only the left button picks, and a click away from every point leaves the current
                // pick and the label unchanged.
                if (e.Button != MouseButtons.Left) return;
                int index;
                KspCivilPoint point;
                if (!TryPickPoint(e.Location, 18f, out index, out point)) return;
                _selectedIndex = index;
                Invalidate();
                if (PointPicked != null) PointPicked(point);
            }

            private bool TryPickPoint(Point mouse, float tolerance, out int index, out KspCivilPoint point)
            {
                index = -1;
                point = null;
                PlotLayout layout;
                if (!TryBuildLayout(out layout)) return false;
                // Squared distances are compared, so no square root is needed; starting at
                // tolerance squared admits only points within the radius, and <= lets a later
                // point at equal distance win.
                double best = tolerance * tolerance;
                for (int i = 0; i < layout.Points.Count; i++)
                {
                    float x = layout.MapX(layout.Points[i].Offset);
                    float y = layout.MapY(layout.Points[i].Elevation);
                    double dx = x - mouse.X;
                    double dy = y - mouse.Y;
                    double distance = dx * dx + dy * dy;
                    if (distance <= best)
                    {
                        best = distance;
                        index = i;
                        point = layout.Points[i];
                    }
                }
                // The layout is rebuilt for each test, so hits follow the current client size;
                // with no layout there is no hit.
                return index >= 0;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.Clear(BackColor);

                PlotLayout layout;
                // No layout means no section, fewer than two points or a client area too small,
                // and all of these show the placeholder text.
                if (!TryBuildLayout(out layout))
                {
                    DrawCenteredText(g, "Görüntülenecek kesit yok.");
                    return;
                }

                RectangleF frame = layout.Frame;
                g.DrawRectangle(SystemPens.ControlDark, frame.X, frame.Y, frame.Width, frame.Height);
                DrawGrid(g, layout);

                // The dashed zero-offset line is drawn only when the padded offset range spans
                // zero.
                if (layout.MinX <= 0 && layout.MaxX >= 0)
                {
                    using (Pen axisPen = new Pen(Color.Gray, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    {
                        float x0 = layout.MapX(0);
                        g.DrawLine(axisPen, x0, frame.Top, x0, frame.Bottom);
                        g.DrawString("EKSEN", Font, Brushes.DimGray, x0 + 3f, frame.Top + 3f);
                    }
                }

                // Points are joined in offset order, so the line runs left to right across the
                // section.
                PointF[] drawn = layout.Points.Select(p => new PointF(layout.MapX(p.Offset), layout.MapY(p.Elevation))).ToArray();
                using (Pen curve = new Pen(Color.Navy, 2f)) g.DrawLines(curve, drawn);

                // Above 45 points only every second code is labelled to limit overlap; dots are
                // still drawn for every point.
                int labelStep = layout.Points.Count > 45 ? 2 : 1;
                for (int i = 0; i < layout.Points.Count; i++)
                {
                    KspCivilPoint p = layout.Points[i];
                    float x = layout.MapX(p.Offset);
                    float y = layout.MapY(p.Elevation);
                    if (i == _selectedIndex)
                    {
                        using (Pen highlight = new Pen(Color.DarkOrange, 2f)) g.DrawEllipse(highlight, x - 7f, y - 7f, 14f, 14f);
                        g.FillEllipse(Brushes.Gold, x - 4f, y - 4f, 8f, 8f);
                        g.DrawEllipse(Pens.SaddleBrown, x - 4f, y - 4f, 8f, 8f);
                    }
                    else
                    {
                        g.FillEllipse(Brushes.Firebrick, x - 3f, y - 3f, 6f, 6f);
                    }
                    if (i % labelStep == 0 && !string.IsNullOrWhiteSpace(p.Code))
                        g.DrawString(p.Code, Font, Brushes.Black, x + 4f, y - Font.Height - 2f);
                }

                // These ranges come from the points themselves, without the margins that
                // TryBuildLayout adds.
                string xRange = "Ofset: " + layout.Points.Min(x => x.Offset).ToString("0.###", CultureInfo.CurrentCulture) + " … " + layout.Points.Max(x => x.Offset).ToString("0.###", CultureInfo.CurrentCulture) + " m";
                g.DrawString(xRange, Font, Brushes.Black, frame.Left, frame.Bottom + 10f);
                string yRange = "Kot " + layout.Points.Min(x => x.Elevation).ToString("0.###", CultureInfo.CurrentCulture) + " … " + layout.Points.Max(x => x.Elevation).ToString("0.###", CultureInfo.CurrentCulture);
                g.DrawString(yRange, Font, Brushes.Black, 8f, frame.Top - 28f);
                // The info box is drawn last so it sits on top of the dots and labels.
                if (_selectedIndex >= 0 && _selectedIndex < layout.Points.Count)
                    DrawSelectedPointBox(g, layout, _selectedIndex);
            }

            private bool TryBuildLayout(out PlotLayout layout)
            {
                layout = null;
                if (_section == null || _section.Points == null || _section.Points.Count < 2) return false;
                Rectangle area = ClientRectangle;
                // Below 140 x 120 pixels the margins below would leave too little room to plot.
                if (area.Width < 140 || area.Height < 120) return false;

                // Fixed margins leave space for the elevation labels on the left and the two rows
                // of offset text underneath.
                float left = 64f, right = 36f, top = 42f, bottom = 58f;
                float plotW = area.Width - left - right;
                float plotH = area.Height - top - bottom;
                if (plotW <= 20f || plotH <= 20f) return false;

                // Offset order, with SourceOrder breaking ties, gives paint and pick the same
                // stable order for _selectedIndex.
                List<KspCivilPoint> points = _section.Points.OrderBy(x => x.Offset).ThenBy(x => x.SourceOrder).ToList();
                double minX = points.Min(x => x.Offset);
                double maxX = points.Max(x => x.Offset);
                double minY = points.Min(x => x.Elevation);
                double maxY = points.Max(x => x.Elevation);
                double dx = maxX - minX;
                double dy = maxY - minY;
                // A near-zero span is replaced by 1 so the margins and scale stay finite for a
                // flat or vertical section.
                if (dx < 0.001) dx = 1;
                if (dy < 0.001) dy = 1;
                const double horizontalMargin = 0.08;
                const double verticalMargin = 0.12;
                // Margins are 8 percent horizontally and 12 percent vertically, with floors: a 20
                // m by 3 m section gets 1.6 and 0.36, while a 2 m by 1 m one gets 0.5 and 0.25.
                double mx = Math.Max(0.5, dx * horizontalMargin);
                double my = Math.Max(0.25, dy * verticalMargin);
                minX -= mx; maxX += mx; minY -= my; maxY += my;
                dx = maxX - minX; dy = maxY - minY;
                // One scale keeps the shape undistorted: with a 900 x 500 plot and padded spans of
                // 23.2 and 3.72 it is min(38.8, 134.4) = 38.8.
                double scale = Math.Min(plotW / dx, plotH / dy);
                float usedW = (float)(dx * scale);
                float usedH = (float)(dy * scale);
                // Unused space is split evenly on both sides, so the frame is centred inside the
                // margins.
                float originX = left + (plotW - usedW) / 2f;
                float originY = top + (plotH - usedH) / 2f;

                layout = new PlotLayout
                {
                    Points = points,
                    MinX = minX,
                    MaxX = maxX,
                    MinY = minY,
                    MaxY = maxY,
                    Scale = scale,
                    OriginX = originX,
                    OriginY = originY,
                    UsedHeight = usedH,
                    Frame = new RectangleF(originX, originY, usedW, usedH)
                };
                return true;
            }

            private void DrawGrid(Graphics graphics, PlotLayout layout)
            {
                // Düzenli referans çizgileri; kesit noktalarının belirlediği KSP geometrisi değiştirilmez.
                double xStep = NiceStep((layout.MaxX - layout.MinX) / 8.0);
                double yStep = NiceStep((layout.MaxY - layout.MinY) / 6.0);
                using (Pen grid = new Pen(Color.Gainsboro, 1f))
                {
                    // The first line falls on the first step multiple at or above MinX: MinX of
                    // -11.6 with step 5 starts at -10.
                    double startX = Math.Ceiling(layout.MinX / xStep) * xStep;
                    // The quarter-step slack keeps the last line from being lost to floating-point
                    // drift in the repeated additions.
                    for (double x = startX; x <= layout.MaxX + xStep * 0.25; x += xStep)
                    {
                        float fx = layout.MapX(x);
                        graphics.DrawLine(grid, fx, layout.Frame.Top, fx, layout.Frame.Bottom);
                        graphics.DrawString(x.ToString("0.##", CultureInfo.CurrentCulture), Font, Brushes.DimGray, fx + 2f, layout.Frame.Bottom + 28f);
                    }
                    double startY = Math.Ceiling(layout.MinY / yStep) * yStep;
                    for (double y = startY; y <= layout.MaxY + yStep * 0.25; y += yStep)
                    {
                        float fy = layout.MapY(y);
                        graphics.DrawLine(grid, layout.Frame.Left, fy, layout.Frame.Right, fy);
                        // Elevation labels sit at the left edge, vertically centred on their line.
                        graphics.DrawString(y.ToString("0.##", CultureInfo.CurrentCulture), Font, Brushes.DimGray, 8f, fy - Font.Height / 2f);
                    }
                }
            }

            private void DrawSelectedPointBox(Graphics graphics, PlotLayout layout, int index)
            {
                KspCivilPoint point = layout.Points[index];
                float x = layout.MapX(point.Offset);
                float y = layout.MapY(point.Elevation);
                string code = string.IsNullOrWhiteSpace(point.Code) ? "-" : point.Code.Trim();
                string text = "Kod: " + code + Environment.NewLine +
                    "Ofset: " + point.Offset.ToString("0.###", CultureInfo.CurrentCulture) + " m" + Environment.NewLine +
                    "Kot: " + point.Elevation.ToString("0.###", CultureInfo.CurrentCulture);
                // The box sits above and right of the point, then moves only as far as needed to
                // stay inside the client area.
                SizeF size = graphics.MeasureString(text, Font);
                float boxW = size.Width + 14f;
                float boxH = size.Height + 10f;
                float boxX = x + 12f;
                float boxY = y - boxH - 10f;
                // If it would pass the right edge it flips to the left of the point, and is then
                // held at least 6 pixels from the left edge.
                if (boxX + boxW > ClientSize.Width - 6f) boxX = x - boxW - 12f;
                if (boxX < 6f) boxX = 6f;
                // If it would pass the top it moves below the point; the next check holds it 6
                // pixels above the bottom edge.
                if (boxY < 6f) boxY = y + 10f;
                if (boxY + boxH > ClientSize.Height - 6f) boxY = ClientSize.Height - boxH - 6f;
                RectangleF box = new RectangleF(boxX, boxY, boxW, boxH);
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(245, 255, 255, 225)))
                    graphics.FillRectangle(fill, box);
                using (Pen border = new Pen(Color.DarkGoldenrod, 1f))
                    graphics.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
                graphics.DrawString(text, Font, Brushes.Black, box.X + 7f, box.Y + 5f);
            }

            private static double NiceStep(double raw)
            {
                // Zero, negative, NaN or infinite spans get a step of 1, which keeps the grid
                // loops finite.
                if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw)) return 1.0;
                // The span is split into a power of ten and a mantissa rounded up to 1, 2, 5 or
                // 10: 3.7 gives power 0 and a step of 5, and 37 gives 50.
                double power = Math.Floor(Math.Log10(raw));
                double scale = Math.Pow(10, power);
                double normalized = raw / scale;
                double step;
                if (normalized <= 1.0) step = 1.0;
                else if (normalized <= 2.0) step = 2.0;
                else if (normalized <= 5.0) step = 5.0;
                else step = 10.0;
                return step * scale;
            }

            private void DrawCenteredText(Graphics graphics, string text)
            {
                SizeF size = graphics.MeasureString(text, Font);
                // Text is centred but kept at least 4 pixels from the top-left edge when the panel
                // is smaller than the text.
                graphics.DrawString(text, Font, SystemBrushes.ControlText,
                    Math.Max(4f, (ClientSize.Width - size.Width) / 2f),
                    Math.Max(4f, (ClientSize.Height - size.Height) / 2f));
            }

            private sealed class PlotLayout
            {
                public List<KspCivilPoint> Points;
                public RectangleF Frame;
                public double MinX, MaxX, MinY, MaxY, Scale;
                public float OriginX, OriginY, UsedHeight;
                /// <summary>
                /// Offsets grow rightwards from the frame's left edge.
                /// </summary>
                public float MapX(double x) { return OriginX + (float)((x - MinX) * Scale); }
                /// <summary>
                /// Elevations are measured up from the frame's bottom, since screen Y grows
                /// downward.
                /// </summary>
                public float MapY(double y) { return OriginY + UsedHeight - (float)((y - MinY) * Scale); }
            }
        }

        private static class KeyPreviewHelper
        {
            public static void Install(Control control)
            {
                if (control == null) return;
                // Making the control a tab stop lets it receive focus; the shown code does nothing
                // else here.
                control.TabStop = true;
            }
        }
    }
}
