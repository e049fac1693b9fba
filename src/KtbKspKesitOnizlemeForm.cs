/*
 * Shows a dialog that lists a data set's cross sections by station and draws the selected one,
 * with OK and Cancel buttons that set DialogResult. The constructor builds the layout, adds one
 * list item per section and selects the first. The list's SelectedIndexChanged handler is the one
 * place that hands the section to the canvas and refreshes the info label, counter and navigation
 * buttons. Buttons and keys only change SelectedIndex, so they all go through that same refresh.
 * The canvas repaints whenever its Section is set or it is resized, and fits the points into its
 * area at one uniform scale.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    internal sealed class KtbKspKesitOnizlemeForm : Form
    {
        private readonly KtbKspPreviewData _data;
        private readonly ListBox _stationList;
        private readonly KtbKspSectionCanvas _canvas;
        private readonly Label _sectionInfo;
        private readonly Label _counterLabel;
        private readonly Button _previousButton;
        private readonly Button _nextButton;

        /// <summary>
        /// Throws when data is null. alignmentName and sectionName may be null and are then shown
        /// as "-" in the bottom hint.
        /// </summary>
        public KtbKspKesitOnizlemeForm(KtbKspPreviewData data, string alignmentName, string sectionName)
            : base()
        {
            if (data == null)
                throw new ArgumentNullException("data");

            _data = data;

            Text = "KTB + KSP/KSE Kesit Önizleme";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(900, 600);
            ClientSize = new Size(1120, 720);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // KeyPreview lets the form's KeyDown handler see arrow and paging keys before the
            // focused list does, so it can take over navigation.
            KeyPreview = true;

            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(10);
            root.ColumnCount = 1;
            root.RowCount = 3;
            // Three rows: an auto-sized instruction label, a stretching row for the split view,
            // and a fixed 48-pixel button bar.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            Controls.Add(root);

            var info = new Label();
            info.AutoSize = true;
            info.Font = new Font(Font, FontStyle.Bold);
            info.Margin = new Padding(3, 2, 3, 8);
            info.Text = "Kesitleri kontrol edin. Kilometre listesinden seçim yapabilir veya ↑ / ↓ yön tuşlarını kullanabilirsiniz.";
            root.Controls.Add(info, 0, 0);

            var split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            // With Panel1 fixed, resizing the form widens or narrows only the canvas side and
            // leaves the station list's width unchanged.
            split.FixedPanel = FixedPanel.Panel1;
            split.IsSplitterFixed = false;
            root.Controls.Add(split, 0, 1);

            var leftPanel = new TableLayoutPanel();
            leftPanel.Dock = DockStyle.Fill;
            leftPanel.ColumnCount = 1;
            leftPanel.RowCount = 3;
            leftPanel.Padding = new Padding(4);
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            split.Panel1.Controls.Add(leftPanel);

            var stationLabel = new Label();
            stationLabel.Text = "Kesit Kilometreleri";
            stationLabel.AutoSize = true;
            stationLabel.Font = new Font(Font, FontStyle.Bold);
            stationLabel.Margin = new Padding(2, 2, 2, 6);
            leftPanel.Controls.Add(stationLabel, 0, 0);

            _stationList = new ListBox();
            _stationList.Dock = DockStyle.Fill;
            // IntegralHeight is off so the docked list fills its cell exactly instead of snapping
            // to a whole number of rows.
            _stationList.IntegralHeight = false;
            _stationList.HorizontalScrollbar = true;
            _stationList.SelectedIndexChanged += StationList_SelectedIndexChanged;
            leftPanel.Controls.Add(_stationList, 0, 1);

            _counterLabel = new Label();
            _counterLabel.Dock = DockStyle.Fill;
            _counterLabel.TextAlign = ContentAlignment.MiddleCenter;
            leftPanel.Controls.Add(_counterLabel, 0, 2);

            var rightPanel = new TableLayoutPanel();
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.ColumnCount = 1;
            rightPanel.RowCount = 2;
            rightPanel.Padding = new Padding(6, 0, 0, 0);
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            split.Panel2.Controls.Add(rightPanel);

            _sectionInfo = new Label();
            _sectionInfo.Dock = DockStyle.Fill;
            _sectionInfo.TextAlign = ContentAlignment.MiddleLeft;
            _sectionInfo.Font = new Font(Font, FontStyle.Bold);
            _sectionInfo.Padding = new Padding(8, 0, 0, 0);
            rightPanel.Controls.Add(_sectionInfo, 0, 0);

            _canvas = new KtbKspSectionCanvas();
            _canvas.Dock = DockStyle.Fill;
            _canvas.Margin = new Padding(0);
            rightPanel.Controls.Add(_canvas, 0, 1);

            var buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // In a right-to-left flow the first control added sits at the right edge. From the
            // right, the order is therefore OK, Cancel, Next, Previous, then the hint label.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = false;
            buttons.Padding = new Padding(0, 7, 0, 0);
            root.Controls.Add(buttons, 0, 2);

            var okButton = new Button();
            okButton.Text = "XML VERİSİNİ ÜRET";
            okButton.AutoSize = false;
            okButton.Size = new Size(180, 32);
            okButton.DialogResult = DialogResult.OK;
            buttons.Controls.Add(okButton);

            var cancelButton = new Button();
            cancelButton.Text = "İptal";
            cancelButton.AutoSize = false;
            cancelButton.Size = new Size(90, 32);
            cancelButton.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(cancelButton);

            _nextButton = new Button();
            _nextButton.Text = "Sonraki ↓";
            _nextButton.AutoSize = false;
            _nextButton.Size = new Size(105, 32);
            _nextButton.Click += (a, b) => MoveSelection(1);
            buttons.Controls.Add(_nextButton);

            _previousButton = new Button();
            _previousButton.Text = "↑ Önceki";
            _previousButton.AutoSize = false;
            _previousButton.Size = new Size(105, 32);
            _previousButton.Click += (a, b) => MoveSelection(-1);
            buttons.Controls.Add(_previousButton);

            var hint = new Label();
            hint.AutoSize = true;
            hint.Margin = new Padding(3, 9, 20, 0);
            // Example: alignment "A1", section "S", 3 sections and a range of 0 to 1500 m give
            // "Güzergâh: A1 | Kesit: S | 3 kesit | KTB 0+000.000 - 1+500.000" (decimal separators
            // follow the current culture).
            hint.Text = "Güzergâh: " + (alignmentName ?? "-") +
                        "   |   Kesit: " + (sectionName ?? "-") +
                        "   |   " + data.Sections.Count.ToString() + " kesit" +
                        "   |   KTB " + FormatStation(data.AlignmentStartStation) +
                        " - " + FormatStation(data.AlignmentEndStation);
            buttons.Controls.Add(hint);

            AcceptButton = okButton;
            CancelButton = cancelButton;

            // Items follow the order of data.Sections, and that order is the navigation order.
            foreach (KtbKspPreviewSection section in data.Sections)
                _stationList.Items.Add(new SectionListItem(section));

            // Setting index 0 raises SelectedIndexChanged, so the canvas and labels are filled
            // before the form is shown. With no sections nothing is selected, the canvas keeps a
            // null section and shows its empty message, and the labels stay blank.
            if (_stationList.Items.Count > 0)
                _stationList.SelectedIndex = 0;

            KeyDown += PreviewForm_KeyDown;
            // The splitter work is posted with BeginInvoke from Shown so that it runs after layout
            // has given the split container its final width. The disposed check covers a form
            // closed before the posted call runs.
            Shown += delegate
            {
                BeginInvoke((MethodInvoker)(() =>
                {
                    if (IsDisposed || split.IsDisposed)
                        return;

                    try
                    {
                        // Example: a split width of 1100 and a splitter width of 4 give available
                        // 1096. The preferred width round(1096 × 0.23) = 252 is capped at 245,
                        // then kept between panel1Min (at least 25) and 1096 − panel2Min, so the
                        // splitter lands at 245.
                        int available = split.ClientSize.Width - split.SplitterWidth;
                        if (available > 80)
                        {
                            int panel1Min = Math.Max(25, split.Panel1MinSize);
                            int panel2Min = Math.Max(25, split.Panel2MinSize);
                            int maximum = available - panel2Min;

                            // If the panel minimums do not fit in the available width, the
                            // splitter is left where it is, because setting SplitterDistance
                            // outside its range throws.
                            if (maximum >= panel1Min)
                            {
                                int preferred = (int)Math.Round(available * 0.23);
                                preferred = Math.Max(panel1Min, Math.Min(245, preferred));
                                preferred = Math.Min(preferred, maximum);
                                split.SplitterDistance = preferred;
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Exceptions from the splitter sizing and from activation are ignored here, so
                    // focusing the list below still happens.
                    try
                    {
                        BringToFront();
                        Activate();
                    }
                    catch
                    {
                    }

                    // Focus goes to the list, and the selected row is scrolled to the top so the
                    // current station is visible.
                    _stationList.Focus();
                    if (_stationList.SelectedIndex >= 0)
                        _stationList.TopIndex = _stationList.SelectedIndex;
                }));
            };
        }

        /// <summary>
        /// Up and Down move one row, PageUp and PageDown move ten, and Home and End jump to the
        /// ends. Setting Handled and SuppressKeyPress stops the focused list from also acting on
        /// the key, which would move the selection twice.
        /// </summary>
        private void PreviewForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up)
            {
                MoveSelection(-1);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Down)
            {
                MoveSelection(1);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.PageUp)
            {
                MoveSelection(-10);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.PageDown)
            {
                MoveSelection(10);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Home && _stationList.Items.Count > 0)
            {
                _stationList.SelectedIndex = 0;
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.End && _stationList.Items.Count > 0)
            {
                _stationList.SelectedIndex = _stationList.Items.Count - 1;
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Clamps the target index into the list. Example: with 12 items, current 8 and delta 10,
        /// 18 is clamped to 11. With no selection the current index counts as 0, so Down selects
        /// index 1. With an empty list nothing happens.
        /// </summary>
        private void MoveSelection(int delta)
        {
            if (_stationList.Items.Count == 0)
                return;

            int current = _stationList.SelectedIndex;
            if (current < 0)
                current = 0;

            int next = current + delta;
            if (next < 0)
                next = 0;
            if (next >= _stationList.Items.Count)
                next = _stationList.Items.Count - 1;

            _stationList.SelectedIndex = next;
            // Scrolling so the list's first visible row is four rows before the selection keeps
            // some earlier stations in view. Example: next 2 gives TopIndex 0, and next 9 gives 5.
            if (next >= 0)
                _stationList.TopIndex = Math.Max(0, next - 4);
        }

        /// <summary>
        /// Ignores a change that leaves nothing selected, and otherwise pushes the section to the
        /// canvas and rebuilds the header, the counter and the button states from the new index.
        /// </summary>
        private void StationList_SelectedIndexChanged(object sender, EventArgs e)
        {
            var item = _stationList.SelectedItem as SectionListItem;
            if (item == null)
                return;

            KtbKspPreviewSection section = item.Section;
            _canvas.Section = section;

            // An empty point list shows zeros for all four ranges, because Min and Max would throw
            // on an empty sequence.
            double minOffset = section.Points.Count == 0 ? 0.0 : section.Points.Min(x => x.Offset);
            double maxOffset = section.Points.Count == 0 ? 0.0 : section.Points.Max(x => x.Offset);
            double minElevation = section.Points.Count == 0 ? 0.0 : section.Points.Min(x => x.Elevation);
            double maxElevation = section.Points.Count == 0 ? 0.0 : section.Points.Max(x => x.Elevation);

            // The right offset is shown with a "+" and floored at zero. Example: offsets −7.5 to
            // −1 show "−7.5 / +0 m".
            _sectionInfo.Text = "KM " + FormatStation(section.Station) +
                                "   |   Nokta: " + section.Points.Count.ToString() +
                                "   |   Ofset: " + minOffset.ToString("0.###", CultureInfo.CurrentCulture) +
                                " / +" + Math.Max(0.0, maxOffset).ToString("0.###", CultureInfo.CurrentCulture) + " m" +
                                "   |   Kot: " + minElevation.ToString("0.###", CultureInfo.CurrentCulture) +
                                " - " + maxElevation.ToString("0.###", CultureInfo.CurrentCulture);

            _counterLabel.Text = (_stationList.SelectedIndex + 1).ToString(CultureInfo.CurrentCulture) +
                " / " + _stationList.Items.Count.ToString(CultureInfo.CurrentCulture);

            // Previous is disabled on the first row and Next on the last. With one section both
            // are disabled.
            _previousButton.Enabled = _stationList.SelectedIndex > 0;
            _nextButton.Enabled = _stationList.SelectedIndex < _stationList.Items.Count - 1;
        }

        /// <summary>
        /// Formats a station as kilometres+metres. Example: 12345.678 gives km 12 and meter
        /// 345.678, shown as "12+345.678", and −1250.5 gives "-1+250.500". The sign is taken off
        /// first so that flooring works on the absolute value, and the decimal separator follows
        /// the current culture.
        /// </summary>
        private static string FormatStation(double station)
        {
            string sign = station < 0.0 ? "-" : "";
            double absolute = Math.Abs(station);
            int km = (int)Math.Floor(absolute / 1000.0);
            double meter = absolute - km * 1000.0;
            return sign + km.ToString(CultureInfo.CurrentCulture) + "+" + meter.ToString("000.000", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Wraps a section for the ListBox, which shows each item's ToString text as the row label.
        /// </summary>
        private sealed class SectionListItem
        {
            public readonly KtbKspPreviewSection Section;

            public SectionListItem(KtbKspPreviewSection section)
            {
                Section = section;
            }

            public override string ToString()
            {
                return "KM " + FormatStation(Section.Station) + "   (" + Section.Points.Count.ToString(CultureInfo.CurrentCulture) + " nokta)";
            }
        }

        /// <summary>
        /// Draws one section as a polyline of offset against elevation, with a grid, point markers,
        /// codes and range labels.
        /// </summary>
        private sealed class KtbKspSectionCanvas : Panel
        {
            private KtbKspPreviewSection _section;

            public KtbKspPreviewSection Section
            {
                get { return _section; }
                set
                {
                    // Assigning Section invalidates the canvas, so selecting a list row triggers a
                    // repaint with no further call.
                    _section = value;
                    Invalidate();
                }
            }

            public KtbKspSectionCanvas()
            {
                BackColor = Color.White;
                BorderStyle = BorderStyle.FixedSingle;
                // Double buffering and ResizeRedraw stop flicker and repaint the whole plot
                // whenever the canvas size changes.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                e.Graphics.Clear(BackColor);

                // At least two points are needed, because DrawLines cannot draw a polyline from
                // fewer.
                if (_section == null || _section.Points == null || _section.Points.Count < 2)
                {
                    DrawCenteredText(e.Graphics, "Görüntülenecek kesit yok.");
                    return;
                }

                Rectangle client = ClientRectangle;
                // Below 140×120 pixels the plot and its margins do not fit, so the canvas is left
                // blank.
                if (client.Width < 140 || client.Height < 120)
                    return;

                // Margins reserve room for labels: 64 px on the left for elevation values, 36 px
                // on the right, 42 px at the top for the elevation caption and 58 px at the bottom
                // for grid values and the offset caption.
                float left = 64f;
                float right = 36f;
                float bottom = 58f;
                float usableWidth = client.Width - left - right;
                float usableHeight = client.Height - 42f - bottom;
                if (usableWidth <= 20 || usableHeight <= 20)
                    return;

                double minX = _section.Points.Min(x => x.Offset);
                double maxX = _section.Points.Max(x => x.Offset);
                double minY = _section.Points.Min(x => x.Elevation);
                double maxY = _section.Points.Max(x => x.Elevation);

                double spanX = maxX - minX;
                double spanY = maxY - minY;
                // A zero span, such as all points at the same elevation, is replaced by 1 so the
                // scale below never divides by zero.
                if (spanX < 0.001)
                    spanX = 1.0;
                if (spanY < 0.001)
                    spanY = 1.0;

                // Example: offsets −10 to 10 (span 20) get padding 1.6, giving −11.6 to 11.6.
                // Elevations 100 to 102 (span 2) get max(0.25, 0.24) = 0.25, giving 99.75 to
                // 102.25.
                double paddingX = Math.Max(0.5, spanX * 0.08);
                double paddingY = Math.Max(0.25, spanY * 0.12);
                minX -= paddingX;
                maxX += paddingX;
                minY -= paddingY;
                maxY += paddingY;
                spanX = maxX - minX;
                spanY = maxY - minY;

                // One scale is used for both axes, so slopes are drawn at their true ratio.
                // Continuing the example with a 900×500 area: 900/23.2 ≈ 38.8 is less than 500/2.5
                // = 200, so the scale is 38.8 and the 97-pixel-high plot is centred vertically.
                double scale = Math.Min(usableWidth / spanX, usableHeight / spanY);
                float drawWidth = (float)(spanX * scale);
                float drawHeight = (float)(spanY * scale);
                float originX = left + (usableWidth - drawWidth) / 2f;
                float originY = 42f + (usableHeight - drawHeight) / 2f;

                Func<double, float> mapX = x => originX + (float)((x - minX) * scale);
                // Screen Y grows downwards, so elevation is measured up from the frame's bottom
                // edge and higher points are drawn higher.
                Func<double, float> mapY = y => originY + drawHeight - (float)((y - minY) * scale);

                RectangleF frame = new RectangleF(originX, originY, drawWidth, drawHeight);
                e.Graphics.DrawRectangle(SystemPens.ControlDark, frame.X, frame.Y, frame.Width, frame.Height);

                DrawGrid(e.Graphics, frame, minX, maxX, minY, maxY, mapX, mapY);

                // The dashed centre line is drawn only when offset zero falls inside the padded
                // range.
                if (minX <= 0.0 && maxX >= 0.0)
                {
                    using (Pen centerPen = new Pen(Color.Gray, 1f))
                    {
                        centerPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                        float x = mapX(0.0);
                        e.Graphics.DrawLine(centerPen, x, frame.Top, x, frame.Bottom);
                        e.Graphics.DrawString("EKSEN", Font, Brushes.DimGray, x + 3f, frame.Top + 3f);
                    }
                }

                // Points are joined in list order, not sorted by offset, so the polyline follows
                // the sequence stored in the section.
                PointF[] points = _section.Points.Select(p => new PointF(mapX(p.Offset), mapY(p.Elevation))).ToArray();
                using (Pen linePen = new Pen(Color.Navy, 2f))
                {
                    e.Graphics.DrawLines(linePen, points);
                }

                // With more than 45 points only every other code is labelled to reduce overlap.
                // Every point still gets a marker.
                int labelStep = _section.Points.Count > 45 ? 2 : 1;
                for (int i = 0; i < _section.Points.Count; i++)
                {
                    KtbKspPreviewPoint point = _section.Points[i];
                    float x = mapX(point.Offset);
                    float y = mapY(point.Elevation);
                    e.Graphics.FillEllipse(Brushes.Firebrick, x - 3f, y - 3f, 6f, 6f);
                    if (i % labelStep == 0 && !string.IsNullOrWhiteSpace(point.Code))
                    {
                        e.Graphics.DrawString(point.Code, Font, Brushes.Black, x + 4f, y - Font.Height - 2f);
                    }
                }

                // The captions use the unpadded data ranges, while the grid and frame use the
                // padded ones.
                string xLabel = "Ofset: " + _section.Points.Min(x => x.Offset).ToString("0.###", CultureInfo.CurrentCulture) + " … " + _section.Points.Max(x => x.Offset).ToString("0.###", CultureInfo.CurrentCulture) + " m";
                e.Graphics.DrawString(xLabel, Font, Brushes.Black, frame.Left, frame.Bottom + 10f);

                string yLabel = "Kot " + _section.Points.Min(x => x.Elevation).ToString("0.###", CultureInfo.CurrentCulture) + " … " + _section.Points.Max(x => x.Elevation).ToString("0.###", CultureInfo.CurrentCulture);
                e.Graphics.DrawString(yLabel, Font, Brushes.Black, 8f, frame.Top - 28f);
            }

            /// <summary>
            /// Aims for about eight vertical and six horizontal grid lines, rounded to a nice step.
            /// Example: the range −11.6 to 11.6 divided by 8 is 2.9, and NiceStep gives 5. The
            /// start is ceil(−2.32) × 5 = −10, giving lines at −10, −5, 0, 5 and 10. The
            /// quarter-step tolerance in each loop keeps a last line that floating-point addition
            /// pushes just past the maximum.
            /// </summary>
            private void DrawGrid(Graphics graphics, RectangleF frame, double minX, double maxX, double minY, double maxY, Func<double, float> mapX, Func<double, float> mapY)
            {
                double stepX = NiceStep((maxX - minX) / 8.0);
                double stepY = NiceStep((maxY - minY) / 6.0);

                using (Pen gridPen = new Pen(Color.Gainsboro, 1f))
                {
                    double startX = Math.Ceiling(minX / stepX) * stepX;
                    for (double x = startX; x <= maxX + stepX * 0.25; x += stepX)
                    {
                        float screenX = mapX(x);
                        graphics.DrawLine(gridPen, screenX, frame.Top, screenX, frame.Bottom);
                        graphics.DrawString(x.ToString("0.##", CultureInfo.CurrentCulture), Font, Brushes.DimGray, screenX + 2f, frame.Bottom + 28f);
                    }

                    double startY = Math.Ceiling(minY / stepY) * stepY;
                    for (double y = startY; y <= maxY + stepY * 0.25; y += stepY)
                    {
                        float screenY = mapY(y);
                        graphics.DrawLine(gridPen, frame.Left, screenY, frame.Right, screenY);
                        graphics.DrawString(y.ToString("0.##", CultureInfo.CurrentCulture), Font, Brushes.DimGray, 8f, screenY - Font.Height / 2f);
                    }
                }
            }

            /// <summary>
            /// Rounds a raw step up to 1, 2 or 5 times a power of ten. Example: 0.417 has exponent
            /// −1 and fraction 4.17, which becomes 5, giving 0.5. Zero, negative or non-finite
            /// input returns 1 so the grid loops always advance.
            /// </summary>
            private static double NiceStep(double raw)
            {
                if (raw <= 0.0 || double.IsNaN(raw) || double.IsInfinity(raw))
                    return 1.0;

                double exponent = Math.Floor(Math.Log10(raw));
                double basePower = Math.Pow(10.0, exponent);
                double fraction = raw / basePower;
                double niceFraction;

                if (fraction <= 1.0)
                    niceFraction = 1.0;
                else if (fraction <= 2.0)
                    niceFraction = 2.0;
                else if (fraction <= 5.0)
                    niceFraction = 5.0;
                else
                    niceFraction = 10.0;

                return niceFraction * basePower;
            }

            /// <summary>
            /// Centres the text in the canvas but keeps it at least 4 px from the top and left when
            /// the canvas is smaller than the text.
            /// </summary>
            private void DrawCenteredText(Graphics graphics, string text)
            {
                SizeF size = graphics.MeasureString(text, Font);
                graphics.DrawString(text, Font, SystemBrushes.ControlText, Math.Max(4f, (ClientSize.Width - size.Width) / 2f), Math.Max(4f, (ClientSize.Height - size.Height) / 2f));
            }
        }
    }
}
