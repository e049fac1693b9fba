/*
 * Plots deformation samples (ReportSample) in a WinForms control, as time series, reversed time
 * plots, raw coordinate plots, planar trajectories or an oblique XYZ projection. SetData and
 * SetMode group the samples into PlotSeries runs through BuildSeries and cache them. OnPaint takes
 * its data range from those runs, the alarm guides and the zero references, then applies zoom,
 * scroll, pan and vertical exaggeration. It draws grid, references and series and records hit
 * points and hit segments as it goes. The mouse handlers hit-test against that recorded geometry
 * and the visible ranges stored by the last paint, update the hover and navigation fields, and
 * call Invalidate to redraw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    /// <summary>
    /// Owner-drawn control: every public setter only changes fields and calls Invalidate, and all
    /// drawing happens in OnPaint on a double-buffered surface.
    /// </summary>
    internal sealed class MonitoringTargetChart : Control
    {
        /// <summary>
        /// Five palettes of 24 packed RGB integers each. appearance.PaletteStyle picks the row and
        /// a series' ColorIndex picks the entry, wrapping around after the last one.
        /// </summary>
        private static readonly Color[][] Palettes = new[]
        {
            new[] { Rgb(2515897), Rgb(12930360), Rgb(1608821), Rgb(8538784), Rgb(12420638), Rgb(2064813), Rgb(10829670), Rgb(5138745), Rgb(7362359), Rgb(5796277), Rgb(11363354), Rgb(4744040), Rgb(3898843), Rgb(11618411), Rgb(1539474), Rgb(7952040), Rgb(11233816), Rgb(3901539), Rgb(10571584), Rgb(5331623), Rgb(9074240), Rgb(4620706), Rgb(8212853), Rgb(6784590)
        },
            new[] { Rgb(5078189), Rgb(13599328), Rgb(5479302), Rgb(10123191), Rgb(12032597), Rgb(6987697), Rgb(12613786), Rgb(8362593), Rgb(10190951), Rgb(8360134), Rgb(11897449), Rgb(7051156), Rgb(6520245), Rgb(12085880), Rgb(6592185), Rgb(9598371), Rgb(11376761), Rgb(7445622), Rgb(12548974), Rgb(8226227), Rgb(10198117), Rgb(7313325), Rgb(11172765), Rgb(7840154)
        },
            new[] { Rgb(1269681), Rgb(13847344), Rgb(556913), Rgb(7421089), Rgb(11102980), Rgb(556973), Rgb(11479893), Rgb(3307822), Rgb(8409895), Rgb(4345009), Rgb(10770949), Rgb(3238768), Rgb(2851527), Rgb(11680382), Rgb(1609628), Rgb(6704817), Rgb(10908699), Rgb(4228692), Rgb(11751232), Rgb(3695773), Rgb(9011997), Rgb(2784149), Rgb(9129609), Rgb(6325039)
        },
            new[] { Rgb(1926121), Rgb(15686452), Rgb(369294), Rgb(9977072), Rgb(14063360), Rgb(497108), Rgb(14820969), Rgb(2398018), Rgb(11954976), Rgb(5268708), Rgb(15760416), Rgb(1149065), Rgb(4354031), Rgb(13713047), Rgb(43705), Rgb(11225030), Rgb(12221711), Rgb(2597727), Rgb(15485512), Rgb(3308747), Rgb(8885544), Rgb(1668782), Rgb(12399260), Rgb(5605941)
        },
            new[] { Rgb(18104), Rgb(10693394), Rgb(28256), Rgb(7349175), Rgb(9527296), Rgb(27544), Rgb(11862082), Rgb(1926685), Rgb(8471320), Rgb(2831268), Rgb(9917696), Rgb(1334362), Rgb(1797049), Rgb(9314156), Rgb(30600), Rgb(6763425), Rgb(8542464), Rgb(2389835), Rgb(10693683), Rgb(3037077), Rgb(6385664), Rgb(2123404), Rgb(8201578), Rgb(4613913)
        }
        };

        /// <summary>
        /// Supplies palette, graph style, grid, legend, zero-reference and alarm flags to every
        /// draw method; it is replaced only through ConfigureAppearance.
        /// </summary>
        private TargetChartVisualSettings appearance = new TargetChartVisualSettings();

        /// <summary>
        /// Splits a packed integer into three bytes: bits 16–23 are red, 8–15 green and 0–7 blue,
        /// with alpha left opaque. For example, 0x102030 becomes (16, 32, 48).
        /// </summary>
        private static Color Rgb(int rgb)
        {
            return Color.FromArgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);
        }

        private Color SeriesColor(int index)
        {
            // Clamps PaletteStyle into 0..Palettes.Length-1, so a setting that is out of range
            // selects the first or last palette instead of throwing.
            int paletteIndex = Math.Max(0, Math.Min(Palettes.Length - 1, appearance.PaletteStyle));
            Color[] selectedPalette = Palettes[paletteIndex];
            // The double modulo keeps any index in range, negative ones included. With 24 colours,
            // index 25 maps to 1 and index -1 maps to (-1 % 24 + 24) % 24 = 23.
            return selectedPalette[(index % selectedPalette.Length + selectedPalette.Length) % selectedPalette.Length];
        }

        /// <summary>
        /// Short delays make the tooltip follow the pointer closely; the ToolTip is disposed in
        /// Dispose.
        /// </summary>
        private readonly ToolTip info = new ToolTip { InitialDelay = 80, ReshowDelay = 50 };
        /// <summary>
        /// Marker positions recorded by DrawSeries during the last paint. OnPaint clears the list
        /// first, and DrawSeries caps it at 8000 entries.
        /// </summary>
        private readonly List<HitPoint> hitPoints = new List<HitPoint>();
        /// <summary>
        /// Line segments recorded by DrawSeries during the last paint, capped at 50000 entries, so
        /// the pointer can hit a line between two markers.
        /// </summary>
        private readonly List<HitSegment> hitSegments = new List<HitSegment>();
        /// <summary>
        /// Starts as an empty array and SetData turns null back into one, so BuildSeries and
        /// AlarmGuides never enumerate null.
        /// </summary>
        private IReadOnlyList<ReportSample> data = new ReportSample[0];
        private IReadOnlyDictionary<string, RegionAlarmProfile> alarmProfiles = new Dictionary<string, RegionAlarmProfile>();
        private IReadOnlyDictionary<string, string> alarmRegionNames = new Dictionary<string, string>();
        /// <summary>
        /// Rebuilt only by SetData and SetMode. ConfigureAppearance and the focus, alarm and
        /// navigation setters redraw from the existing runs.
        /// </summary>
        private List<PlotSeries> cachedLines = new List<PlotSeries>();
        private TargetChartMode mode;
        private TimeZoneInfo timeZone = TimeZoneInfo.Utc;
        private string scale = "Gün";
        /// <summary>
        /// Horizontal magnification of non-reversed time plots, kept between 1 and 40 by
        /// OnMouseWheel. At 1 the whole padded range is visible.
        /// </summary>
        private float zoom = 1f;
        /// <summary>
        /// Position of the zoomed window, from 0 (left end) to 1 (right end) of the span that can
        /// be scrolled, in time plots only.
        /// </summary>
        private double scroll;
        private bool dragging;
        private int startX;
        private double startScroll;
        /// <summary>
        /// Pan offsets as fractions of the full padded range. OnMouseMove clamps them to ±4 while
        /// dragging; horizontal values move the x range and vertical values the y range.
        /// </summary>
        private double horizontalPanFraction;
        private double verticalPanFraction;
        private bool panMode;
        private bool freeDragging;
        private int startY;
        private double startHorizontalPan;
        private double startVerticalPan;
        /// <summary>
        /// Plot area computed at the start of each OnPaint; the mouse handlers and
        /// ToPixelX/ToPixelY use the value from the latest paint.
        /// </summary>
        private Rectangle plot;
        /// <summary>
        /// Ranges actually drawn by the last paint, after padding, zoom, pan and exaggeration.
        /// FindAlarmGuidesNear and InterpolatedHoverValue map pixels back through them.
        /// </summary>
        private double visibleYMinimum;
        private double visibleYMaximum;
        private double visibleXMinimum;
        private double visibleXMaximum;
        /// <summary>
        /// Key of the series under the pointer. OnPaint draws it last and thickest, and ZeroSources
        /// uses it in ActiveSeries zero mode.
        /// </summary>
        private string hoveredSeriesKey;
        private string hoveredSeriesLabel;
        private string hoverValueText;
        private PointF? hoverValueLocation;
        /// <summary>
        /// Last text handed to the ToolTip, so the ToolTip is set only when the text changes;
        /// ClearHover also checks it.
        /// </summary>
        private string previousTip = string.Empty;
        /// <summary>
        /// Vertical magnification about the chart's vertical centre, kept within 0.5..20 by
        /// SetVerticalExaggeration.
        /// </summary>
        private double verticalExaggeration = 1.0;
        private List<AlarmGuide> currentAlarmGuides = new List<AlarmGuide>();
        /// <summary>
        /// Case-insensitive set of SeriesId values to emphasise; blank ids are never added.
        /// </summary>
        private readonly HashSet<string> focusedSeriesIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string focusedTargetsLabel = string.Empty;
        /// <summary>
        /// int.MinValue means nothing is hovered, because -1 is a real component value
        /// (single-component series) and 0..2 are the XYZ components.
        /// </summary>
        private int hoveredComponent = int.MinValue;

        internal MonitoringTargetChart()
        {
            DoubleBuffered = true;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            MinimumSize = new Size(450, 270);
            TabStop = true;
            // Leaving the control clears the highlighted series, the value tag and the tooltip;
            // otherwise they would stay until the next mouse move over the chart.
            MouseLeave += (sender, args) => ClearHover();
        }

        internal double VerticalExaggeration { get { return verticalExaggeration; } }
        internal bool PanMode { get { return panMode; } }

        /// <summary>
        /// Replaces the whole focus set and skips null and blank ids. The badge label keeps
        /// non-blank names, drops case-insensitive duplicates and joins the first five in input
        /// order. Null targetNames empties the label, so no badge is drawn.
        /// </summary>
        internal void SetFocusedSeriesIds(IEnumerable<string> seriesIds, IEnumerable<string> targetNames)
        {
            focusedSeriesIds.Clear();
            if (seriesIds != null)
            {
                foreach (string sid in seriesIds)
                {
                    if (!string.IsNullOrWhiteSpace(sid))
                    {
                        focusedSeriesIds.Add(sid);
                    }
                }
            }

            focusedTargetsLabel = targetNames == null
                ? string.Empty
                : string.Join(", ", targetNames.Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .Take(5));

            Invalidate();
        }

        /// <summary>
        /// A run is focused by the SeriesId of its first point. BuildSeries groups samples by
        /// SeriesId, so all points of a run share it. A null id becomes the empty string, which
        /// never matches because blank ids are not stored.
        /// </summary>
        private bool IsFocusedSeries(PlotSeries line)
        {
            return line != null && line.Points != null && line.Points.Count > 0 &&
                   focusedSeriesIds.Contains(line.Points[0].SeriesId ?? string.Empty);
        }

        /// <summary>
        /// Focus changes the drawing only when at least one focused id belongs to a plotted run. If
        /// the ids all refer to series that are not plotted, everything is drawn normally.
        /// </summary>
        private bool HasPlottedFocus(IReadOnlyList<PlotSeries> lines)
        {
            return focusedSeriesIds.Count > 0 && lines.Any(IsFocusedSeries);
        }

        /// <summary>
        /// NaN and infinite factors are ignored and the previous value is kept. Other values are
        /// clamped, so 50 becomes 20 and 0.1 becomes 0.5.
        /// </summary>
        internal void SetVerticalExaggeration(double factor)
        {
            if (double.IsNaN(factor) || double.IsInfinity(factor)) return;
            verticalExaggeration = Math.Max(0.5, Math.Min(20.0, factor)); Invalidate();
        }

        /// <summary>
        /// While dragging, the SizeAll cursor is left in place; OnMouseUp and OnMouseCaptureChanged
        /// later restore the Hand or Default cursor that matches panMode.
        /// </summary>
        internal void SetPanMode(bool enabled) { panMode = enabled; if (!dragging) Cursor = enabled ? Cursors.Hand : Cursors.Default; }
        /// <summary>
        /// Restores the full data extent but keeps verticalExaggeration, unlike ResetNavigation.
        /// Double-clicking inside the plot calls it as well.
        /// </summary>
        internal void ZoomExtents() { zoom = 1f; scroll = 0; horizontalPanFraction = 0; verticalPanFraction = 0; dragging = false; ClearHover(); Invalidate(); }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && plot.Contains(e.Location)) ZoomExtents();
        }

        /// <summary>
        /// Resets everything ZoomExtents does and also sets the exaggeration back to 1; the cursor
        /// follows panMode because any drag is cancelled.
        /// </summary>
        internal void ResetNavigation()
        {
            zoom = 1f; scroll = 0; horizontalPanFraction = 0; verticalPanFraction = 0; verticalExaggeration = 1.0;
            dragging = false;
            Cursor = panMode ? Cursors.Hand : Cursors.Default;
            ClearHover(); Invalidate();
        }

        /// <summary>
        /// Loads a new data set and returns the view to its default state. Null samples become
        /// empty, a null scale becomes the default label and a null zone becomes UTC. Hover and
        /// alarm state are cleared until the next paint fills them again; verticalExaggeration is
        /// kept.
        /// </summary>
        internal void SetData(IReadOnlyList<ReportSample> samples, TargetChartMode chartMode,
            string timeScale, TimeZoneInfo zone)
        {
            data = samples ?? new ReportSample[0];
            mode = chartMode;
            scale = timeScale ?? "Gün";
            timeZone = zone ?? TimeZoneInfo.Utc;
            // BuildSeries reads mode, so mode must be assigned before this call, as it is above.
            cachedLines = BuildSeries();
            zoom = 1f;
            scroll = 0;
            horizontalPanFraction = 0;
            verticalPanFraction = 0;
            dragging = false;
            hoveredSeriesKey = null;
            hoveredSeriesLabel = null;
            hoveredComponent = int.MinValue;
            hoverValueText = null;
            hoverValueLocation = null;
            currentAlarmGuides.Clear();
            previousTip = string.Empty;
            Invalidate();
        }

        /// <summary>
        /// Like SetData but keeps the samples and time zone; the runs are rebuilt because the
        /// TimeXYZ mode produces three series per run and every other mode produces one.
        /// </summary>
        internal void SetMode(TargetChartMode chartMode, string timeScale)
        {
            mode = chartMode;
            scale = timeScale ?? "Gün";
            cachedLines = BuildSeries();
            zoom = 1f;
            scroll = 0;
            horizontalPanFraction = 0;
            verticalPanFraction = 0;
            dragging = false;
            hoveredSeriesKey = null;
            hoveredSeriesLabel = null;
            hoveredComponent = int.MinValue;
            hoverValueText = null;
            hoverValueLocation = null;
            currentAlarmGuides.Clear();
            previousTip = string.Empty;
            Invalidate();
        }

        /// <summary>
        /// Null falls back to default settings. Runs are not rebuilt, so style, palette and
        /// zero-mode changes only affect how the cached series are drawn.
        /// </summary>
        internal void ConfigureAppearance(TargetChartVisualSettings settings)
        {
            appearance = (settings ?? new TargetChartVisualSettings()).Copy();
            Invalidate();
        }

        internal void ConfigureFrom(IReadOnlyList<ReportSample> samples, TargetChartMode chartMode,
            string timeScale, TimeZoneInfo zone)
        {
            SetData(samples, chartMode, timeScale, zone);
        }

        /// <summary>
        /// Both dictionaries are keyed by RegionId; null arguments become empty dictionaries, which
        /// hides every alarm guide.
        /// </summary>
        internal void SetAlarmProfiles(IReadOnlyDictionary<string, RegionAlarmProfile> profiles,
            IReadOnlyDictionary<string, string> names)
        {
            alarmProfiles = profiles ?? new Dictionary<string, RegionAlarmProfile>();
            alarmRegionNames = names ?? new Dictionary<string, string>();
            Invalidate();
        }

        /// <summary>
        /// Builds the lower/upper limit lines for every region that has at least one sample with a
        /// Difference. includeHidden lets AlarmLimitDescriptions list limits while ShowAlarms is
        /// off. Non-time charts and coordinate charts return no guides in either case.
        /// </summary>
        private List<AlarmGuide> AlarmGuides(bool includeHidden = false)
        {
            var output = new List<AlarmGuide>();
            if ((!appearance.ShowAlarms && !includeHidden) || !TimeGraph || CoordinateGraph) return output;
            // Region ids are de-duplicated case-insensitively and null becomes the empty string.
            // The TryGetValue below uses whatever comparer the supplied dictionary has.
            var regionIds = data.Where(point => point != null && point.Difference != null)
                .Select(point => point.RegionId ?? string.Empty)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string regionId in regionIds)
            {
                RegionAlarmProfile profile;
                if (!alarmProfiles.TryGetValue(regionId, out profile) || profile == null) continue;
                string name;
                if (!alarmRegionNames.TryGetValue(regionId, out name)) name = "Bölge";
                // Component codes 0, 1 and 2 are X, Y and Z, and 3 is the 3D length. TimeXYZ takes
                // all three axes, Time3D the length, Y and Z modes their own axis, and every other
                // mode X.
                int[] components = mode == TargetChartMode.TimeXYZ ? new[] { 0, 1, 2 }
                    : mode == TargetChartMode.Time3D ? new[] { 3 }
                    : mode == TargetChartMode.TimeY || mode == TargetChartMode.ReverseYTime ? new[] { 1 }
                    : mode == TargetChartMode.TimeZ || mode == TargetChartMode.ReverseZTime ? new[] { 2 }
                    : new[] { 0 };
                foreach (int component in components)
                {
                    double minimum = component == 0 ? profile.XMin : component == 1 ? profile.YMin : component == 2 ? profile.ZMin : profile.D3Min;
                    double maximum = component == 0 ? profile.XMax : component == 1 ? profile.YMax : component == 2 ? profile.ZMax : profile.D3Max;
                    // "XYZ"[component] turns 0, 1 or 2 into the axis letter; the 3D case gets its
                    // own label.
                    string label = component == 3 ? "3B" : "XYZ"[component].ToString();
                    // The lower 3D guide is added only when its minimum is above zero; the upper
                    // guide is always added.
                    if (component != 3 || minimum > 0)
                        output.Add(new AlarmGuide { Value = minimum, Name = name + " / " + label + " alt", Color = Color.FromArgb(profile.MinimumColorArgb), Width = (float)profile.AlarmLineWidth, IsDefault = !profile.IsPersisted });
                    output.Add(new AlarmGuide { Value = maximum, Name = name + " / " + label + " üst", Color = Color.FromArgb(profile.MaximumColorArgb), Width = (float)profile.AlarmLineWidth, IsDefault = !profile.IsPersisted });
                }
            }
            // Drops guides with the same name and the same exact value (round-trip "R" format),
            // keeping the first, and returns at most 500. Two regions that share a display name
            // and a limit therefore produce one line.
            return output.GroupBy(guide => guide.Name + "|" + guide.Value.ToString("R", CultureInfo.InvariantCulture)).Select(group => group.First()).Take(500).ToList();
        }

        internal IReadOnlyList<string> AlarmLimitDescriptions()
        {
            // The "+0.0;-0.0;0.0" format always shows the sign and one decimal: 12.34 becomes
            // "+12.3", -5 becomes "-5.0" and 0 stays "0.0".
            return AlarmGuides(true).Select(guide => guide.Name + "  " + guide.Value.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + " mm" + (guide.IsDefault ? "  (varsayılan profil)" : "  (kayıtlı profil)")).ToArray();
        }

        /// <summary>
        /// Deformation lies on the x axis of reversed charts, so their guides are vertical lines;
        /// elsewhere they are horizontal. Drawing is clipped to the plot, and Save/Restore puts
        /// back the caller's clip.
        /// </summary>
        private void DrawAlarmGuides(Graphics g, IEnumerable<AlarmGuide> guides,
            double xmin, double xmax, double ymin, double ymax)
        {
            GraphicsState state = g.Save();
            g.SetClip(plot);
            try
            {
                foreach (AlarmGuide guide in guides)
                {
                    float position = IsReversed ? ToPixelX(guide.Value, xmin, xmax) : ToPixelY(guide.Value, ymin, ymax);
                    // Alpha 165 lets series show through, and the pen width is clamped to 1..3 px
                    // whatever the profile asks for.
                    using (var pen = new Pen(Color.FromArgb(165, guide.Color), Math.Max(1f, Math.Min(3f, guide.Width))))
                    {
                        pen.DashStyle = DashStyle.DashDot;
                        if (IsReversed) g.DrawLine(pen, position, plot.Top, position, plot.Bottom);
                        else g.DrawLine(pen, plot.Left, position, plot.Right, position);
                    }
                }
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// Lists up to six guides to the right of the plot, with a count line for the rest.
        /// </summary>
        private void DrawAlarmLegend(Graphics g, IList<AlarmGuide> guides)
        {
            if (guides.Count == 0 || !appearance.Legend) return;
            float x = plot.Right + 12f;
            // Places the block low enough to fit a header and up to six rows above the bottom, but
            // never above plot.Top + 120. For example, three guides start at plot.Bottom - 88.
            float y = Math.Max(plot.Top + 120f, plot.Bottom - 22f * (Math.Min(6, guides.Count) + 1));
            using (var bold = new Font(Font.FontFamily, 7.5f))
            {
                g.DrawString("Alarm sınırları (mm)", bold, Brushes.DarkRed, x, y);
                y += 15f;
                foreach (AlarmGuide guide in guides.Take(6))
                {
                    string label = guide.Name + " " + guide.Value.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + (guide.IsDefault ? " (vars.)" : string.Empty);
                    // Labels longer than 34 characters are cut to 32 characters plus an ellipsis.
                    if (label.Length > 34) label = label.Substring(0, 32) + "…";
                    using (var brush = new SolidBrush(guide.Color))
                        g.DrawString(label, bold, brush, x, y);
                    y += 16f;
                }
                if (guides.Count > 6)
                    g.DrawString("+" + (guides.Count - 6) + " sınır", bold, Brushes.DarkRed, x, y);
            }
        }

        /// <summary>
        /// Paints in a fixed order: layout and title, range computation, navigation transform, grid
        /// and ticks, references and guides, then series and overlays. The ranges and guides it
        /// stores are what the mouse handlers read until the next paint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Cleared here and refilled by DrawSeries, so hit-testing always uses the geometry of
            // this paint; the early returns below leave both lists empty.
            hitPoints.Clear();
            hitSegments.Clear();
            bool timePlot = TimeGraph;
            bool reversed = IsReversed;
            // The right margin holds the legend and reference keys, wider on wide controls.
            int plotWidth = Width >= 900 ? 190 : 175;
            int left = 116, top = 58, bottom = 82, right = 26;
            // The plot keeps at least 120×100 px even on a smaller control. For example, Width
            // 1000 and Height 600 give the rectangle (116, 58, 668, 460).
            plot = new Rectangle(left, top, Math.Max(120, Width - left - plotWidth - right), Math.Max(100, Height - top - bottom));

            using (Brush title = new SolidBrush(Color.FromArgb(33, 47, 66)))
            using (Font bold = new Font(Font, FontStyle.Bold))
                g.DrawString(Title(), bold, title, 14f, 12f);

            var lines = cachedLines;
            // With no runs, only the message is drawn. The stored visible ranges keep their
            // previous values.
            if (lines.Count == 0)
            {
                g.DrawString("Seçilen hedef ve dönemde hesaplanmış deformasyon yok.\nÖnce sıfır okumalarını ve izleme oturumlarını kontrol edin.", Font, Brushes.DimGray, left, top + 18);
                return;
            }
            // Counts distinct UTC instants across all runs; a single one gets an explanatory note
            // above the plot.
            if (timePlot && !CoordinateGraph)
            {
                int times = lines.SelectMany(line => line.Points).Select(point => point.Time.UtcDateTime.Ticks).Distinct().Count();
                if (times == 1)
                {
                    using (Font note = new Font(Font.FontFamily, 8f))
                    using (Brush noteBrush = new SolidBrush(Color.FromArgb(95, 106, 120)))
                        g.DrawString("Tek izleme zamanı: yalnız gerçek deformasyon noktaları gösterilir; sıfır kaynakları izleme değildir.", note, noteBrush, left, 35);
                }
            }
            var xValues = new List<double>();
            var yValues = new List<double>();
            foreach (PlotSeries line in lines)
            {
                // In coordinate charts, each run's zero coordinate joins the y values so its zero
                // line stays in view.
                if (CoordinateGraph && appearance.ZeroMode != TargetZeroMode.Hidden && line.Points.Count > 0 && line.Points[0].Zero != null)
                    yValues.Add(ZeroCoordinate(line.Points[0].Zero));
                foreach (ReportSample point in line.Points)
                {
                    double x, y;
                    Project(point, line.Component, out x, out y);
                    xValues.Add(x); yValues.Add(y);
                }
            }
            // Trajectories include the origin so the dotted links from (0,0) to each first point
            // stay on screen.
            if (PlanarTrajectory && appearance.ZeroMode != TargetZeroMode.Hidden) { xValues.Add(0); yValues.Add(0); }
            if (xValues.Count == 0) return;
            // Time is measured in seconds, that is DateTime ticks divided by 10^7, the same unit
            // Project uses. Baseline dates widen the x range so their markers are visible.
            if (timePlot && !reversed && appearance.ZeroMode == TargetZeroMode.BaselineDates)
            {
                foreach (PlotSeries line in ZeroSources(lines))
                {
                    DateTimeOffset? baselineTime = line.Points[0].BaselineEffectiveTime;
                    if (baselineTime.HasValue) xValues.Add(baselineTime.Value.UtcDateTime.Ticks / 1e7);
                }
            }

            // Guides extend the deformation axis, x when reversed and y otherwise, so every alarm
            // limit is inside the initial view.
            List<AlarmGuide> guides = AlarmGuides();
            foreach (AlarmGuide guide in guides)
            {
                if (IsReversed) xValues.Add(guide.Value);
                else yValues.Add(guide.Value);
            }
            double xmin = xValues.Min(), xmax = xValues.Max(), ymin = yValues.Min(), ymax = yValues.Max();
            // Unless zero references are hidden, the deformation axis is stretched to include 0;
            // coordinate charts skip this because their values are absolute coordinates.
            if (appearance.ZeroMode != TargetZeroMode.Hidden && !CoordinateGraph)
            {
                if (timePlot && IsReversed) { xmin = Math.Min(xmin, 0); xmax = Math.Max(xmax, 0); }
                else { ymin = Math.Min(ymin, 0); ymax = Math.Max(ymax, 0); }
            }
            // A span of zero width would divide by zero in ToPixelX/ToPixelY. A single instant is
            // widened by 12 hours (43200 s) on each side, any other single value by 1.
            if (timePlot && !reversed && Math.Abs(xmax - xmin) < 1e-8)
            {
                xmin -= TimeSpan.FromHours(12).TotalSeconds;
                xmax += TimeSpan.FromHours(12).TotalSeconds;
            }
            else if (Math.Abs(xmax - xmin) < 1e-8) { xmin -= 1; xmax += 1; }
            if (timePlot && reversed && Math.Abs(ymax - ymin) < 1e-8)
            {
                ymin -= TimeSpan.FromHours(12).TotalSeconds;
                ymax += TimeSpan.FromHours(12).TotalSeconds;
            }
            else if (Math.Abs(ymax - ymin) < 1e-8) { ymin -= 1; ymax += 1; }
            // Adds 12% of the span above and below. Non-time and reversed charts also get 6% on
            // each side horizontally; normal time charts use the inset below instead.
            double verticalPad = (ymax - ymin) * 0.12;
            ymin -= verticalPad; ymax += verticalPad;
            if (!timePlot || reversed)
            {
                double range = xmax - xmin, pad = range * 0.06;
                xmin -= pad; xmax += pad;
            }

            if (timePlot && !reversed)
            {
                double range = xmax - xmin;
                // Keep every reading inside the interior of the plot area.  Without
                // this inset the extreme timestamp is the left/right border of the
                // clipping path, so the outer half of a square marker (or endpoint of
                // a line width) is clipped and the final measurement looks missing.
                double horizontalInset = Math.Max(0.02, Math.Min(0.08, 12.0 / Math.Max(120, plot.Width)));
                // Solves for a margin that leaves exactly the horizontalInset fraction empty on
                // each side. With a plot width of 668 the inset is 0.02: a 960 s range gains 20 s
                // per side, so the data occupy 2%..98% of the 1000 s result.
                double inset = range * horizontalInset / (1.0 - 2.0 * horizontalInset);
                xmin -= inset; xmax += inset;
                range = xmax - xmin;
                // Zooming shows range/zoom seconds; scroll places that window within the
                // scrollable part, and the pan adds a fraction of the full range. Range 1000, zoom
                // 4 and scroll 0.5 give a 250 s window starting 375 s in.
                double visibleRange = range / zoom;
                double maxStart = Math.Max(0, range - visibleRange);
                double startOffset = scroll * maxStart + horizontalPanFraction * range;
                xmin += startOffset; xmax = xmin + visibleRange;
            }
            else
            {
                // Charts that cannot zoom are only panned, by the same fraction of their padded
                // range on both ends.
                double range = xmax - xmin;
                xmin += horizontalPanFraction * range; xmax += horizontalPanFraction * range;
            }

            // The span before exaggeration, kept above zero so pan offsets stay finite.
            double ymid = Math.Max(1e-12, ymax - ymin);
            double exaggeration = timePlot && reversed ? 1.0 : verticalExaggeration;
            // Normal deformation time plots scale around 0 so the zero line stays fixed; other
            // charts scale around the middle of their range. Reversed time plots carry time on y
            // and are not exaggerated.
            double verticalCenter = !timePlot || reversed || CoordinateGraph ? (ymin + ymax) / 2.0 : 0.0;
            // Example: range -10..30, exaggeration 2 and centre 0 give -5..15. A vertical pan of
            // 0.1 then adds 0.1 × 40 = 4, giving -1..19.
            ymin = verticalCenter + (ymin - verticalCenter) / exaggeration + verticalPanFraction * ymid;
            ymax = verticalCenter + (ymax - verticalCenter) / exaggeration + verticalPanFraction * ymid;
            // Saved for the mouse handlers, which map pixels back to values using this paint's
            // ranges.
            visibleXMinimum = xmin; visibleXMaximum = xmax; visibleYMinimum = ymin; visibleYMaximum = ymax;
            currentAlarmGuides = guides;

            using (Brush fill = new SolidBrush(Color.FromArgb(250, 252, 255)))
                g.FillRectangle(fill, plot);
            // When the grid is off, the pen is transparent, so the loops still run for the tick
            // labels but no lines show.
            using (Pen grid = new Pen(appearance.Grid ? Color.FromArgb(225, 232, 241) : Color.Transparent))
            using (Font tick = new Font(Font.FontFamily, 8))
            {
                // Time labels are wider and get one tick per 140 px, numeric axes one per 85 px,
                // with 1..5 intervals. A 668 px plot gets 4 time intervals or 5 numeric ones.
                int xticks = timePlot && !reversed ? Math.Max(1, Math.Min(5, plot.Width / 140)) : Math.Max(1, Math.Min(5, plot.Width / 85));
                for (int i = 0; i <= 5; i++)
                {
                    float y = plot.Top + i * plot.Height / 5f;
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    // Six y labels run from the top (ymax) down to ymin; reversed time plots label
                    // y with dates, other charts with one decimal.
                    string label = timePlot && reversed ? TimeAxisTick(ymax - (ymax - ymin) * i / 5, ymax - ymin) : AxisTick(ymax - (ymax - ymin) * i / 5, false);
                    SizeF s = g.MeasureString(label, tick);
                    g.DrawString(label, tick, Brushes.DimGray, plot.Left - s.Width - 10, y - s.Height / 2);
                }
                for (int i = 0; i <= xticks; i++)
                {
                    float x = plot.Left + (float)(i * plot.Width) / xticks;
                    g.DrawLine(grid, x, plot.Top, x, plot.Bottom);
                    string label = timePlot && !reversed ? TimeAxisTick(xmin + (xmax - xmin) * i / xticks, xmax - xmin) : AxisTick(xmin + (xmax - xmin) * i / xticks, false);
                    SizeF size = g.MeasureString(label, tick);
                    // Labels are shifted so they stay within the plot's horizontal extent.
                    float tickX = Math.Max(plot.Left, Math.Min(plot.Right - size.Width, x - size.Width / 2));
                    g.DrawString(label, tick, Brushes.DimGray, tickX, plot.Bottom + 8);
                }
            }
            using (Pen border = new Pen(Color.FromArgb(132, 148, 169))) g.DrawRectangle(border, plot);
            DrawAxisTitles(g);
            // References and guides are drawn before any series so the data lines stay on top of
            // them.
            DrawZeroReferences(g, lines, xmin, xmax, ymin, ymax);
            DrawAlarmGuides(g, guides, xmin, xmax, ymin, ymax);

            // The hovered series is looked up by exact Key; if it is no longer plotted, nothing is
            // highlighted.
            PlotSeries hoveredSeries = !string.IsNullOrWhiteSpace(hoveredSeriesKey)
                ? lines.FirstOrDefault(item => string.Equals(item.Key, hoveredSeriesKey, StringComparison.Ordinal))
                : null;
            DrawDatedBaselineConnectors(g, lines, xmin, xmax, ymin, ymax);
            DrawPlanarZeroOrigins(g, lines, xmin, xmax, ymin, ymax);
            bool hasFocus = HasPlottedFocus(lines);
            // First pass: every series that is neither hovered nor focused, faded whenever
            // something is highlighted. Drawing order also sets hit-list order, and the series
            // drawn last end up on top.
            foreach (var line in lines.Where(item => (hoveredSeries == null || !string.Equals(item.Key, hoveredSeries.Key, StringComparison.Ordinal)) && (!hasFocus || !IsFocusedSeries(item))))
                DrawSeries(g, line, xmin, xmax, ymin, ymax, hasFocus || hoveredSeries != null, false);
            // Focused series are drawn at full strength over the faded ones, and the hovered
            // series is drawn after them so it is always topmost.
            if (hasFocus)
            {
                foreach (var line in lines.Where(item => IsFocusedSeries(item) && (hoveredSeries == null || !string.Equals(item.Key, hoveredSeries.Key, StringComparison.Ordinal))))
                    DrawSeries(g, line, xmin, xmax, ymin, ymax, true, true);
            }
            if (hoveredSeries != null) DrawSeries(g, hoveredSeries, xmin, xmax, ymin, ymax, true, true);
            if (appearance.Legend) DrawLegend(g, lines, hoveredSeries);
            DrawZeroReferenceKeys(g, lines);
            if (hasFocus) DrawFocusedTargetBadge(g);
            DrawHoverBadge(g, hoveredSeries);
            DrawHoverValueTag(g);
            // The help line is drawn only on controls at least 360 px tall, where it fits below
            // the axis title.
            if (Height >= 360)
            {
                using (Font note = new Font(Font.FontFamily, 8))
                    g.DrawString("Fare: seri seç • Tekerlek: yakınlaştır • Sürükle: zaman kaydır", note, Brushes.Gray, plot.Left, Height - 17);
            }
        }

        /// <summary>
        /// Picks the runs whose zero references are drawn and listed. Only runs with a Zero are
        /// considered, their order is kept, and at most 80 are returned.
        /// </summary>
        private IEnumerable<PlotSeries> ZeroSources(IReadOnlyList<PlotSeries> series)
        {
            var candidates = series.Where(line => line.Points.Count > 0 && line.Points[0].Zero != null);
            // In ActiveSeries mode only the hovered run qualifies, so no reference is shown while
            // nothing is hovered.
            if (appearance.ZeroMode == TargetZeroMode.ActiveSeries)
                candidates = candidates.Where(line => !string.IsNullOrWhiteSpace(hoveredSeriesKey) && string.Equals(line.Key, hoveredSeriesKey, StringComparison.Ordinal));
            // PerTarget keeps one run per target key and baseline id; every other mode keeps one
            // per BaselineKey.
            if (appearance.ZeroMode == TargetZeroMode.PerTarget)
                candidates = candidates.GroupBy(line => line.TargetKey + "|" + line.Points[0].BaselineId).Select(group => group.First());
            else
                // Grouping by the baseline key (without the component) keeps one
                // reference per zero source, so TimeXYZ does not draw the same
                // reference three times.
                candidates = candidates.GroupBy(line => line.BaselineKey).Select(group => group.First());
            return candidates.Take(80);
        }

        /// <summary>
        /// Draws the common zero line, per-source coordinate zero lines and baseline-date markers,
        /// depending on the zero mode.
        /// </summary>
        private void DrawZeroReferences(Graphics g, IReadOnlyList<PlotSeries> series,
            double xmin, double xmax, double ymin, double ymax)
        {
            if (appearance.ZeroMode == TargetZeroMode.Hidden) return;
            // The zero line is horizontal except in reversed time plots, where deformation runs
            // along x.
            bool horizontal = !TimeGraph || !IsReversed;
            bool zeroVisible = horizontal ? ymin <= 0 && ymax >= 0 : xmin <= 0 && xmax >= 0;
            // Deformation charts with 0 off screen draw nothing; coordinate charts go on, because
            // each source has its own zero value.
            if (!CoordinateGraph && !zeroVisible) return;
            float zeroPixel = horizontal ? ToPixelY(0, ymin, ymax) : ToPixelX(0, xmin, xmax);
            GraphicsState state = g.Save();
            g.SetClip(plot);
            try
            {
                if (!CoordinateGraph)
                {
                    using (var pen = new Pen(appearance.ZeroColor, appearance.ZeroWidth))
                    {
                        pen.DashStyle = appearance.ZeroDash;
                        if (horizontal) g.DrawLine(pen, plot.Left, zeroPixel, plot.Right, zeroPixel);
                        else g.DrawLine(pen, zeroPixel, plot.Top, zeroPixel, plot.Bottom);
                    }
                    // Deformation charts stop after the common line unless baseline dates are
                    // requested.
                    if (appearance.ZeroMode != TargetZeroMode.BaselineDates) return;
                }
                foreach (PlotSeries line in ZeroSources(series))
                {
                    Color color = SeriesColor(line.ColorIndex);
                    // Coordinate charts place each source's line at its own zero coordinate;
                    // deformation charts reuse the common zero pixel.
                    float y = CoordinateGraph ? ToPixelY(ZeroCoordinate(line.Points[0].Zero), ymin, ymax) : zeroPixel;
                    using (var pen = new Pen(Color.FromArgb(210, color), Math.Max(1.5f, appearance.ZeroWidth)))
                    {
                        pen.DashStyle = appearance.ZeroDash;
                        if (CoordinateGraph) g.DrawLine(pen, plot.Left, y, plot.Right, y);
                        DateTimeOffset? baselineTime = line.Points[0].BaselineEffectiveTime;
                        // Baseline dates add a dotted line at the baseline instant, but only when
                        // that instant is inside the visible time range. Normal plots also get a
                        // dot where it crosses zero.
                        if (appearance.ZeroMode == TargetZeroMode.BaselineDates && baselineTime.HasValue && TimeGraph)
                        {
                            double tick = baselineTime.Value.UtcDateTime.Ticks / 1e7;
                            if (!IsReversed && tick >= xmin && tick <= xmax)
                            {
                                float x = ToPixelX(tick, xmin, xmax);
                                using (var light = new Pen(Color.FromArgb(125, color), 1f)) { light.DashStyle = DashStyle.Dot; g.DrawLine(light, x, plot.Top, x, plot.Bottom); }
                                using (var brush = new SolidBrush(color)) g.FillEllipse(brush, x - 3, y - 3, 6, 6);
                            }
                            else if (IsReversed && tick >= ymin && tick <= ymax)
                            {
                                float dated = ToPixelY(tick, ymin, ymax);
                                using (var light = new Pen(Color.FromArgb(125, color), 1f)) { light.DashStyle = DashStyle.Dot; g.DrawLine(light, plot.Left, dated, plot.Right, dated); }
                            }
                        }
                    }
                }
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// Picks Y for TimeCoordY, Z for TimeCoordZ and X for every other mode. Project uses it for
        /// coordinate-chart values as well.
        /// </summary>
        private double ZeroCoordinate(Coordinates zero)
        {
            return mode == TargetChartMode.TimeCoordY ? zero.Y :
                mode == TargetChartMode.TimeCoordZ ? zero.Z : zero.X;
        }

        /// <summary>
        /// Draws the key panel at the top of the right margin. ZeroKeyRowCount must be kept in step
        /// with it, because the legend is pushed down by that count.
        /// </summary>
        private void DrawZeroReferenceKeys(Graphics g, IReadOnlyList<PlotSeries> series)
        {
            if (appearance.ZeroMode == TargetZeroMode.Hidden ||
                (!CoordinateGraph && appearance.ZeroMode == TargetZeroMode.Common)) return;
            // ActiveSeries and PerTarget modes on deformation charts show one sample of the common
            // zero line instead of a per-source list.
            if (!CoordinateGraph && appearance.ZeroMode != TargetZeroMode.BaselineDates)
            {
                float x = plot.Right + 11f;
                float y = plot.Top + 6f;
                using (var markerFont = new Font(Font.FontFamily, 8f))
                using (var samplePen = new Pen(appearance.ZeroColor, appearance.ZeroWidth))
                {
                    samplePen.DashStyle = appearance.ZeroDash;
                    g.DrawString("Sıfır referansı (Δ=0 mm)", markerFont, Brushes.DimGray, x, y);
                    g.DrawLine(samplePen, x + 2, y + 22, x + 37, y + 22);
                }
                return;
            }
            float yBase = plot.Top + 5f;
            float x2 = plot.Right + 10f;
            using (var markerFont = new Font(Font.FontFamily, 7.8f))
            {
                g.DrawString(CoordinateGraph ? "Sıfır referansları (m)" : "Sıfır referansları (Δ=0 mm)", markerFont, Brushes.DimGray, x2, yBase);
                yBase += 18f;
                int drawn = 0;
                foreach (PlotSeries line in ZeroSources(series))
                {
                    // Stops after seven entries or 50 px above the plot bottom, whichever comes
                    // first.
                    if (yBase > plot.Bottom - 50 || drawn >= 7) break;
                    Color color = SeriesColor(line.ColorIndex);
                    using (var pen = new Pen(color, Math.Max(1.5f, appearance.ZeroWidth)))
                    {
                        pen.DashStyle = appearance.ZeroDash;
                        g.DrawLine(pen, x2, yBase + 5, x2 + 18, yBase + 5);
                    }
                    string label = line.Points[0].Name + " / " + line.Points[0].StationName;
                    if (CoordinateGraph) label += "  " + ZeroCoordinate(line.Points[0].Zero).ToString("0.0000", CultureInfo.CurrentCulture);
                    // Labels longer than 28 characters are cut to 26 characters plus an ellipsis.
                    if (label.Length > 28) label = label.Substring(0, 26) + "…";
                    g.DrawString(label, markerFont, Brushes.DimGray, x2 + 22, yBase);
                    yBase += 16f; drawn++;
                }
            }
        }

        /// <summary>
        /// The x title is centred under the plot. The y title is drawn rotated -90° about a point
        /// 22 px from the left edge, so it reads bottom to top; Restore undoes the transform.
        /// </summary>
        private void DrawAxisTitles(Graphics g)
        {
            using (Brush text = new SolidBrush(Color.DimGray))
            {
                string x = XAxis();
                SizeF size = g.MeasureString(x, Font);
                g.DrawString(x, Font, text, plot.Left + (plot.Width - size.Width) / 2, Height - 42);
                GraphicsState state = g.Save();
                try
                {
                    g.TranslateTransform(22, plot.Top + plot.Height / 2f);
                    g.RotateTransform(-90);
                    string y = YAxis(); SizeF ys = g.MeasureString(y, Font);
                    g.DrawString(y, Font, text, -ys.Width / 2, -ys.Height / 2);
                }
                finally { g.Restore(state); }
            }
        }

        /// <summary>
        /// True for the three planar trajectory modes, which plot one difference component against
        /// another with no time axis.
        /// </summary>
        private bool PlanarTrajectory
        {
            get
            {
                return mode == TargetChartMode.XYTrajectory || mode == TargetChartMode.XZTrajectory || mode == TargetChartMode.YZTrajectory;
            }
        }

        /// <summary>
        /// Marks the origin and draws a dotted link from it to each run's first projected point, so
        /// the start of each path can be traced back to zero.
        /// </summary>
        private void DrawPlanarZeroOrigins(Graphics g, IReadOnlyList<PlotSeries> series,
            double xmin, double xmax, double ymin, double ymax)
        {
            if (!PlanarTrajectory || appearance.ZeroMode == TargetZeroMode.Hidden) return;
            float zeroX = ToPixelX(0, xmin, xmax);
            float zeroY = ToPixelY(0, ymin, ymax);
            GraphicsState state = g.Save();
            g.SetClip(plot);
            try
            {
                bool focused = HasPlottedFocus(series);
                foreach (PlotSeries line in series)
                {
                    if (line.Points == null || line.Points.Count == 0) continue;
                    double firstX, firstY;
                    Project(line.Points[0], line.Component, out firstX, out firstY);
                    Color color = SeriesColor(line.ColorIndex);
                    // When focus is active, unfocused links drop to alpha 32 so focused paths
                    // stand out.
                    int alpha = focused && !IsFocusedSeries(line) ? 32 : 115;
                    using (var pen = new Pen(Color.FromArgb(alpha, color), 1.3f))
                    {
                        pen.DashStyle = DashStyle.Dot;
                        g.DrawLine(pen, zeroX, zeroY, ToPixelX(firstX, xmin, xmax), ToPixelY(firstY, ymin, ymax));
                    }
                }
                using (var marker = new Pen(Color.FromArgb(90, 102, 118), 1.6f))
                using (Brush fill = new SolidBrush(Color.White))
                using (Font font = new Font(Font.FontFamily, 8f))
                {
                    g.FillEllipse(fill, zeroX - 4, zeroY - 4, 8, 8);
                    g.DrawEllipse(marker, zeroX - 4, zeroY - 4, 8, 8);
                    // The origin label sits below the marker unless that would reach the bottom
                    // margin, in which case it moves above; x is clamped to keep it inside the
                    // plot.
                    float label = zeroY + 8 < plot.Bottom - 20 ? zeroY + 8 : zeroY - 22;
                    g.DrawString("Sıfır (0,0)", font, Brushes.DimGray, Math.Max(plot.Left, Math.Min(plot.Right - 78, zeroX + 7)), label);
                }
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// In baseline-dates mode on normal deformation time plots, links (baseline time, 0) to the
        /// first measurement of each run whose baseline took effect before it.
        /// </summary>
        private void DrawDatedBaselineConnectors(Graphics g, IReadOnlyList<PlotSeries> series,
            double xmin, double xmax, double ymin, double ymax)
        {
            if (!TimeGraph || IsReversed || CoordinateGraph || appearance.ZeroMode != TargetZeroMode.BaselineDates) return;
            GraphicsState state = g.Save();
            g.SetClip(plot);
            try
            {
                foreach (PlotSeries line in series)
                {
                    if (line.Points.Count == 0) continue;
                    ReportSample start = line.Points[0];
                    // Runs without a baseline time, or whose baseline time is not earlier than the
                    // first sample, get no connector.
                    if (!start.BaselineEffectiveTime.HasValue || start.BaselineEffectiveTime.Value >= start.Time) continue;
                    double x1, y1;
                    Project(start, line.Component, out x1, out y1);
                    double x0 = start.BaselineEffectiveTime.Value.UtcDateTime.Ticks / 1e7;
                    float px0 = ToPixelX(x0, xmin, xmax); float py0 = ToPixelY(0, ymin, ymax);
                    Color color = SeriesColor(line.ColorIndex);
                    int alpha = HasPlottedFocus(series) && !IsFocusedSeries(line) ? 34 : 125;
                    using (var pen = new Pen(Color.FromArgb(alpha, color), 1.3f))
                    {
                        pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                        g.DrawLine(pen, px0, py0, ToPixelX(x1, xmin, xmax), ToPixelY(y1, ymin, ymax));
                    }
                }
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// Draws one run and records its hit geometry. dimOthers fades the run unless isHovered,
        /// and isHovered means drawn in front (both focused and hovered runs pass true), with a
        /// thicker line, larger markers and a ring around each marker.
        /// </summary>
        private void DrawSeries(Graphics g, PlotSeries line, double xmin, double xmax, double ymin, double ymax, bool dimOthers, bool isHovered)
        {
            Color color = SeriesColor(line.ColorIndex);
            Color lineColor = dimOthers && !isHovered ? Color.FromArgb(62, color) : color;
            float lineWidth = isHovered ? Math.Max(3.5f, appearance.LineWidth + 1.2f) : appearance.LineWidth;
            float radius = isHovered ? 4.9f : 3.5f;
            bool scatter = appearance.Style == TargetGraphStyle.Scatter;
            // Step, column and area styles apply only to normal time plots, and columns and area
            // also not to coordinate charts. Otherwise the run falls back to plain lines.
            bool step = appearance.Style == TargetGraphStyle.Step && TimeGraph && !IsReversed;
            bool columns = appearance.Style == TargetGraphStyle.Columns && TimeGraph && !IsReversed && !CoordinateGraph;
            bool area = appearance.Style == TargetGraphStyle.Area && TimeGraph && !IsReversed && !CoordinateGraph;
            bool markers = (appearance.PointMarkers || scatter || appearance.Style == TargetGraphStyle.LineWithPoints || appearance.Style == TargetGraphStyle.LabeledPoints);
            // Columns and areas rest on the zero line when it is visible, otherwise on the plot
            // edge nearest the data: the bottom if all values are positive, the top if all are
            // negative.
            float zeroPixelY = ymin <= 0 && ymax >= 0 ? ToPixelY(0, ymin, ymax) : (ymin > 0 ? plot.Bottom : plot.Top);
            GraphicsState state = g.Save();
            g.SetClip(plot);
            try
            {
                PointF? previous = null;
                ReportSample previousSample = null;
                using (var pen = new Pen(lineColor, lineWidth))
                using (Brush dot = new SolidBrush(lineColor))
                using (Brush fill = new SolidBrush(Color.FromArgb(isHovered ? 45 : 18, color)))
                using (Font value = new Font(Font.FontFamily, 7.5f))
                {
                    // Component dash styles match the legend: X solid, Y dashed, Z dotted.
                    // Single-component runs (-1) keep a solid pen.
                    if (line.Component >= 0) pen.DashStyle = ComponentDashStyle(line.Component);
                    int index = 0;
                    foreach (ReportSample sample in line.Points)
                    {
                        double x, y; Project(sample, line.Component, out x, out y);
                        float px = ToPixelX(x, xmin, xmax), py = ToPixelY(y, ymin, ymax);
                        PointF point = new PointF(px, py);
                        if (columns) g.DrawLine(pen, px, zeroPixelY, px, py);
                        // On time charts, a sample with exactly the same timestamp as the previous
                        // one is not joined to it. On other charts every point after the first is
                        // joined to its predecessor.
                        bool samePlottedTime = previous.HasValue && (!TimeGraph || previousSample == null || previousSample.Time.UtcDateTime.Ticks != sample.Time.UtcDateTime.Ticks);
                        if (samePlottedTime)
                        {
                            // Fills the trapezoid between the segment and the zero baseline.
                            if (area && InBounds(previous.Value, point)) { PointF[] polygon = { previous.Value, point, new PointF(point.X, zeroPixelY), new PointF(previous.Value.X, zeroPixelY) }; g.FillPolygon(fill, polygon); }
                            // Segments whose bounding box misses the plot are skipped; partly
                            // visible ones are drawn and trimmed by the clip.
                            if (!scatter && !columns && InBounds(previous.Value, point))
                            {
                                // A step holds the previous value until the new time, then jumps
                                // vertically; both legs are recorded so either can be hovered.
                                if (step)
                                {
                                    PointF elbow = new PointF(point.X, previous.Value.Y);
                                    g.DrawLine(pen, previous.Value, elbow);
                                    g.DrawLine(pen, elbow, point);
                                    RecordHitSegment(previous.Value, elbow, previousSample, sample, line);
                                    RecordHitSegment(elbow, point, previousSample, sample, line);
                                }
                                else
                                {
                                    g.DrawLine(pen, previous.Value, point);
                                    RecordHitSegment(previous.Value, point, previousSample, sample, line);
                                }
                            }
                        }
                        previous = point; previousSample = sample;
                        // Markers and hit points exist only for points inside the plot, so points
                        // scrolled off screen cannot be hovered.
                        if (plot.Contains((int)px, (int)py))
                        {
                            if (markers || isHovered)
                            {
                                DrawComponentMarker(g, dot, px, py, radius, line.Component);
                                if (isHovered)
                                    using (var underline = new Pen(Color.FromArgb(90, 90, 90), 1))
                                        g.DrawEllipse(underline, px - radius - 1, py - radius - 1, radius * 2 + 2, radius * 2 + 2);
                            }
                            // Labels every n-th point with n = count / 14 (at least 1): 100 points
                            // give n = 7, about 15 labels. The label shows the projected y value.
                            if (appearance.Style == TargetGraphStyle.LabeledPoints && index % Math.Max(1, line.Points.Count / 14) == 0)
                                g.DrawString(y.ToString("0.0", CultureInfo.CurrentCulture), value, dot, px + 5, py - 16);
                            if (hitPoints.Count < 8000)
                                hitPoints.Add(new HitPoint { Point = point, Sample = sample, Component = line.Component, SeriesKey = line.Key, SeriesLabel = line.Label });
                        }
                        index++;
                    }
                }
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// Beyond 50000 segments nothing more is recorded. Both end samples are stored so the hover
        /// can report the nearer one.
        /// </summary>
        private void RecordHitSegment(PointF first, PointF last, ReportSample firstSample, ReportSample lastSample, PlotSeries line)
        {
            if (hitSegments.Count >= 50000) return;
            hitSegments.Add(new HitSegment { Start = first, End = last, StartSample = firstSample, Sample = lastSample, Component = line.Component, SeriesKey = line.Key, SeriesLabel = line.Label });
        }

        /// <summary>
        /// Maps component codes to dash styles; -1 and 0 both get solid lines.
        /// </summary>
        private static DashStyle ComponentDashStyle(int component)
        {
            return component == 1 ? DashStyle.Dash : component == 2 ? DashStyle.Dot : DashStyle.Solid;
        }

        /// <summary>
        /// Marker shapes by component: Y a square, Z a triangle, and X or a single-component run a
        /// circle.
        /// </summary>
        private static void DrawComponentMarker(Graphics g, Brush brush, float x, float y, float radius, int component)
        {
            if (component == 1) g.FillRectangle(brush, x - radius, y - radius, 2 * radius, 2 * radius);
            else if (component == 2)
            {
                PointF[] polygon = { new PointF(x, y - radius - 0.5f), new PointF(x + radius + 0.5f, y + radius), new PointF(x - radius - 0.5f, y + radius) };
                g.FillPolygon(brush, polygon);
            }
            else g.FillEllipse(brush, x - radius, y - radius, 2 * radius, 2 * radius);
        }

        /// <summary>
        /// Number of legend rows the zero-reference key occupies, following the branches of
        /// DrawZeroReferenceKeys. For example, three listed sources give 3 + 2 = 5 rows, which
        /// moves the legend down 95 px.
        /// </summary>
        private int ZeroKeyRowCount(IReadOnlyList<PlotSeries> series)
        {
            if (appearance.ZeroMode == TargetZeroMode.Hidden ||
                (!CoordinateGraph && appearance.ZeroMode == TargetZeroMode.Common)) return 0;
            if (!CoordinateGraph && appearance.ZeroMode != TargetZeroMode.BaselineDates) return 2;
            return Math.Min(7, ZeroSources(series).Count()) + (CoordinateGraph ? 2 : 2);
        }

        private void DrawLegend(Graphics g, IReadOnlyList<PlotSeries> series, PlotSeries hoveredSeries)
        {
            float x = plot.Right + 12;
            // The legend starts below the zero-reference key so the two don't overlap.
            float y = plot.Top + ZeroKeyRowCount(series) * 19;
            using (Font font = new Font(Font.FontFamily, 8))
            {
                const int maximumLegendRows = 25;
                // TimeXYZ shows one row per BaselineKey, each with X/Y/Z line samples under column
                // headers, because its three component series share one target.
                if (mode == TargetChartMode.TimeXYZ)
                {
                    for (int k = 0; k < 3; k++) g.DrawString("XYZ"[k].ToString(), font, Brushes.DimGray, x + 27 * k + 5, y);
                    g.DrawString("HEDEF", font, Brushes.DimGray, x + 88, y);
                    float rowTop = y + 22;
                    // Collapses the three component series of a run to one row, and counts how
                    // many rows share a name so those rows can be told apart.
                    var targets = series.GroupBy(item => item.BaselineKey, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
                    var targetCounts = targets.GroupBy(item => item.Points[0].Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                        .ToDictionary(item => item.Key, item => item.Count(), StringComparer.CurrentCultureIgnoreCase);
                    int rows = 0;
                    foreach (PlotSeries line in targets)
                    {
                        if (rows >= maximumLegendRows) break;
                        float rowY = rowTop + rows * 20f;
                        if (rowY > plot.Bottom - 18) break;
                        bool isActive = (hoveredSeries != null && string.Equals(line.BaselineKey, hoveredSeries.BaselineKey, StringComparison.OrdinalIgnoreCase)) ||
                            IsFocusedSeries(line);
                        if (isActive)
                        {
                            using (Brush activeBrush = new SolidBrush(Color.FromArgb(244, 247, 252)))
                                g.FillRectangle(activeBrush, x - 3, rowY - 2, Math.Max(130, Width - x - 10), 18);
                        }
                        Color color = SeriesColor(line.ColorIndex);
                        for (int k = 0; k < 3; k++)
                        {
                            float sampleX = x + 27 * k + 1;
                            using (var pen = new Pen(color, isActive ? 2.5f : 2f))
                            using (Brush markerBrush = new SolidBrush(color))
                            {
                                pen.DashStyle = ComponentDashStyle(k);
                                g.DrawLine(pen, sampleX, rowY + 6, sampleX + 22, rowY + 6);
                                DrawComponentMarker(g, markerBrush, sampleX + 11, rowY + 6, 2.8f, k);
                            }
                        }
                        ReportSample label = line.Points[0];
                        string name = label.Name;
                        if (label.TargetVersion > 1) name += " v" + label.TargetVersion.ToString(CultureInfo.CurrentCulture);
                        // Rows sharing a name get the station name, or if there is none, up to
                        // four characters of the baseline id.
                        if (targetCounts.TryGetValue(label.Name ?? string.Empty, out int sameNameCount) && sameNameCount > 1)
                        {
                            string stationName = label.StationName;
                            // A station name starting with the placeholder prefix counts as
                            // missing.
                            if (!string.IsNullOrWhiteSpace(stationName) && !stationName.StartsWith("Kurulum belirtilmedi", StringComparison.CurrentCultureIgnoreCase))
                                name += " / " + stationName;
                            else
                                name += " / sıfır " + (label.BaselineId ?? "").Substring(0, Math.Min(4, (label.BaselineId ?? "").Length));
                        }
                        // Names longer than 18 characters are cut to 16 plus an ellipsis.
                        if (name.Length > 18) name = name.Substring(0, 16) + "…";
                        using (Brush sampleBrush = new SolidBrush(isActive ? Color.Black : Color.DimGray))
                            g.DrawString(name, font, sampleBrush, x + 88, rowY - 2);
                        rows++;
                    }
                    // Rows cut off by the 25-row limit or by plot height are summarised in a count
                    // line at the bottom.
                    if (targets.Count > rows)
                        g.DrawString("+" + (targets.Count - rows) + " hedef/seri", font, Brushes.Gray, x, plot.Bottom - 15);
                    return;
                }
                // Other modes get one row per series, in BuildSeries order, stopping at 25 rows or
                // near the plot bottom.
                int rowsPlotted = 0;
                foreach (PlotSeries line in series)
                {
                    if (rowsPlotted >= maximumLegendRows) break;
                    float rowY = y + rowsPlotted * 19;
                    if (rowY >= plot.Bottom - 12) break;
                    bool isActive = (hoveredSeries != null && string.Equals(line.Key, hoveredSeries.Key, StringComparison.Ordinal)) ||
                        IsFocusedSeries(line);
                    if (isActive)
                    {
                        using (Brush activeBrush = new SolidBrush(Color.FromArgb(244, 247, 252)))
                            g.FillRectangle(activeBrush, x - 3, rowY - 2, Math.Max(130, Width - x - 10), 16);
                    }
                    Color color = SeriesColor(line.ColorIndex);
                    using (var pen = new Pen(color, isActive ? 3 : 2))
                        g.DrawLine(pen, x, rowY + 5, x + 16, rowY + 5);
                    string label = line.Label;
                    if (label.Length > 22) label = label.Substring(0, 20) + "…";
                    using (Brush sampleBrush = new SolidBrush(isActive ? Color.Black : Color.DimGray))
                        g.DrawString(label, font, sampleBrush, x + 20, rowY - 2);
                    rowsPlotted++;
                }
                if (series.Count > rowsPlotted) g.DrawString("+" + (series.Count - rowsPlotted) + " seri", font, Brushes.Gray, x, plot.Bottom - 15);
            }
        }

        /// <summary>
        /// Names the emphasised targets in a box at the plot's top-left corner; nothing is drawn on
        /// plots 150 px wide or less.
        /// </summary>
        private void DrawFocusedTargetBadge(Graphics g)
        {
            if (string.IsNullOrWhiteSpace(focusedTargetsLabel) || plot.Width <= 150) return;
            string text = "Vurgu: " + focusedTargetsLabel;
            // Text over 72 characters is cut to 69 plus an ellipsis. The box is at most plot.Width
            // - 14 wide and clips its text.
            if (text.Length > 72) text = text.Substring(0, 69) + "…";
            using (var bold = new Font(Font.FontFamily, 8.5f, FontStyle.Bold))
            {
                var size = g.MeasureString(text, bold);
                float width = Math.Min(plot.Width - 14f, size.Width + 16f);
                var rect = new RectangleF(plot.Left + 7f, plot.Top + 7f, width, size.Height + 8f);
                using (Brush fill = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                using (Pen border = new Pen(Color.FromArgb(150, 163, 183)))
                using (Brush textBrush = new SolidBrush(Color.FromArgb(31, 58, 88)))
                {
                    g.FillRectangle(fill, rect); g.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);
                    // Save/Restore limits the text clip to this call.
                    var state = g.Save(); g.SetClip(rect); g.DrawString(text, bold, textBrush, rect.X + 6, rect.Y + 4); g.Restore(state);
                }
            }
        }

        /// <summary>
        /// Drawn after the focus badge, at almost the same corner, so while a series is hovered its
        /// label covers the focus badge.
        /// </summary>
        private void DrawHoverBadge(Graphics g, PlotSeries hoveredSeries)
        {
            if (hoveredSeries == null || string.IsNullOrWhiteSpace(hoveredSeriesLabel)) return;
            using (Font bold = new Font(Font, FontStyle.Bold))
            {
                string title = "Aktif çizgi: " + hoveredSeriesLabel;
                SizeF size = g.MeasureString(title, bold);
                var rect = new RectangleF(plot.Left + 8, plot.Top + 8, size.Width + 14, size.Height + 8);
                using (Brush fill = new SolidBrush(Color.FromArgb(244, 247, 252)))
                using (Pen border = new Pen(Color.FromArgb(185, 196, 210)))
                {
                    g.FillRectangle(fill, rect);
                    g.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);
                }
                g.DrawString(title, bold, Brushes.Black, rect.X + 7, rect.Y + 4);
            }
        }

        /// <summary>
        /// Shows the hover value in a small box next to the pointer or the point.
        /// </summary>
        private void DrawHoverValueTag(Graphics g)
        {
            if (string.IsNullOrWhiteSpace(hoverValueText) || !hoverValueLocation.HasValue) return;
            PointF location = hoverValueLocation.Value;
            using (Font font = new Font(Font.FontFamily, 8.2f, FontStyle.Bold))
            {
                SizeF size = g.MeasureString(hoverValueText, font);
                float width = size.Width + 14, height = size.Height + 8;
                // The box prefers the upper right of the point, flips left if it would cross the
                // right edge, moves below if it would cross the top, and is then clamped into the
                // plot.
                float x = location.X + 12, y = location.Y - height - 10;
                if (x + width > plot.Right - 2) x = location.X - width - 12;
                if (x < plot.Left + 2) x = plot.Left + 2;
                if (y < plot.Top + 2) y = location.Y + 10;
                if (y + height > plot.Bottom - 2) y = plot.Bottom - height - 2;
                var rect = new RectangleF(x, y, width, height);
                using (Brush fill = new SolidBrush(Color.FromArgb(252, 253, 255)))
                using (Pen border = new Pen(Color.FromArgb(155, 168, 186)))
                {
                    g.FillRectangle(fill, rect); g.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);
                }
                g.DrawString(hoverValueText, font, Brushes.Black, rect.X + 7, rect.Y + 4);
            }
        }

        /// <summary>
        /// Splits the samples into continuous runs. Groups are keyed by SeriesId, with null as
        /// empty, and ordered by the first sample's Name and then StationName. Each group takes the
        /// next colour index, so all runs of one series share a colour.
        /// </summary>
        private List<PlotSeries> BuildSeries()
        {
            var output = new List<PlotSeries>();
            int colorIndex = 0;
            // Order inside a group is Time, then SessionRevision, so revisions at one instant are
            // adjacent; DrawSeries does not join them.
            foreach (var seriesGroup in data.Where(s => s != null).GroupBy(s => s.SeriesId ?? "").OrderBy(g => g.First().Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(g => g.First().StationName, StringComparer.CurrentCultureIgnoreCase))
            {
                // Measurements must not be drawn over a dashed baseline interval. Break the
                // pre-baseline points and any baseline that was later changed into separate
                // line segments.
                var run = new List<ReportSample>();
                // Samples without a Difference or not post-baseline close the current run and are
                // dropped. A post-baseline sample with a different BaselineId also starts a new
                // run. Example: pre, b1, b1, b2 gives runs [b1, b1] and [b2].
                string currentBaselineId = null;
                foreach (ReportSample sample in seriesGroup.OrderBy(s => s.Time).ThenBy(s => s.SessionRevision))
                {
                    bool postBaseline = sample.Difference != null && sample.BaselineRelation == BaselineRelation.PostBaseline;
                    if (!postBaseline || (run.Count > 0 && !string.Equals(currentBaselineId, sample.BaselineId, StringComparison.OrdinalIgnoreCase)))
                    {
                        AddRun(output, run, colorIndex);
                        run = new List<ReportSample>();
                    }
                    if (postBaseline) { currentBaselineId = sample.BaselineId; run.Add(sample); }
                }
                // Flushes the last run; AddRun ignores an empty one.
                AddRun(output, run, colorIndex);
                colorIndex++;
            }
            return output;
        }

        /// <summary>
        /// Turns a run into PlotSeries entries. Every sample in it has a Difference, which Project
        /// relies on.
        /// </summary>
        private void AddRun(List<PlotSeries> output, List<ReportSample> run, int colorIndex)
        {
            if (run.Count == 0) return;
            ReportSample first = run[0];
            string baseLabel = first.Name;
            if (first.TargetVersion > 1) baseLabel += " v" + first.TargetVersion.ToString(CultureInfo.CurrentCulture);
            if (!string.IsNullOrWhiteSpace(first.StationName) && !first.StationName.StartsWith("Kurulum belirtilmedi", StringComparison.CurrentCultureIgnoreCase)) baseLabel += " / " + first.StationName;
            // The first sample's time in the key keeps runs apart when they share a series and a
            // baseline but were split by a non-post-baseline sample.
            string baseKey = first.SeriesId + "|" + first.BaselineId + "|" + first.Time.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture);
            // TimeXYZ adds three entries sharing the same Points list, one per component; other
            // modes add one entry with component -1 and the mode name in its key.
            if (mode == TargetChartMode.TimeXYZ)
            {
                for (int k = 0; k < 3; k++)
                {
                    string axisLabel = baseLabel + " / Δ" + "XYZ"[k];
                    output.Add(new PlotSeries { Points = run, ColorIndex = colorIndex, Component = k, Label = axisLabel, Key = baseKey + "|" + k, BaselineKey = first.SeriesId + "|" + first.BaselineId, TargetKey = first.RegionId + "|" + first.Name + "|" + first.TargetVersion.ToString(CultureInfo.InvariantCulture) });
                }
            }
            else
                output.Add(new PlotSeries { Points = run, ColorIndex = colorIndex, Component = -1, Label = baseLabel, Key = baseKey + "|" + mode.ToString(), BaselineKey = first.SeriesId + "|" + first.BaselineId, TargetKey = first.RegionId + "|" + first.Name + "|" + first.TargetVersion });
        }

        /// <summary>
        /// Maps a sample to chart coordinates: time in seconds (ticks / 10^7), deformation or
        /// coordinate values, or difference pairs for trajectories. The default oblique projection
        /// shifts X and Z by 0.42·ΔY, so ΔX=10, ΔY=5, ΔZ=2 plots at (12.1, -0.1).
        /// </summary>
        private void Project(ReportSample sample, int component, out double x, out double y)
        {
            Coordinates d = sample.Difference;
            double time = sample.Time.UtcDateTime.Ticks / 1e7;
            if (TimeGraph)
            {
                // Coordinate charts take the raw reading. Otherwise Time3D uses the 3D length, an
                // explicit component picks its axis, and a single-component run follows the mode's
                // axis.
                double value = CoordinateGraph
                    ? ZeroCoordinate(sample.Reading)
                    : mode == TargetChartMode.Time3D ? d.Length3D : component == 0 ? d.X : component == 1 ? d.Y : component == 2 ? d.Z : mode == TargetChartMode.TimeY || mode == TargetChartMode.ReverseYTime ? d.Y : mode == TargetChartMode.TimeZ || mode == TargetChartMode.ReverseZTime ? d.Z : d.X;
                // Reversed modes swap the axes: the value goes on x and time on y.
                x = IsReversed ? value : time; y = IsReversed ? time : value;
            }
            else if (mode == TargetChartMode.XYTrajectory) { x = d.X; y = d.Y; }
            else if (mode == TargetChartMode.XZTrajectory) { x = d.X; y = d.Z; }
            else if (mode == TargetChartMode.YZTrajectory) { x = d.Y; y = d.Z; }
            else { x = d.X + 0.42 * d.Y; y = d.Z - 0.42 * d.Y; }
        }

        /// <summary>
        /// These three checks depend on the declared numeric order of TargetChartMode: time modes
        /// up to TimeXYZ, then the Reverse range, then the TimeCoord range. Reordering the enum
        /// changes them.
        /// </summary>
        private bool TimeGraph { get { return mode <= TargetChartMode.TimeXYZ || IsReversed || CoordinateGraph; } }
        private bool IsReversed { get { return mode >= TargetChartMode.ReverseXTime && mode <= TargetChartMode.ReverseZTime; } }
        private bool CoordinateGraph { get { return mode >= TargetChartMode.TimeCoordX && mode <= TargetChartMode.TimeCoordZ; } }
        private string XAxis()
        {
            if (TimeGraph) return IsReversed ? "Deformasyon (mm)" : "Zaman (" + scale + ")";
            return mode == TargetChartMode.YZTrajectory ? "ΔY (mm)" : mode == TargetChartMode.XYZProjected ? "İzometrik X' (mm)" : "ΔX (mm)";
        }
        private string YAxis()
        {
            if (CoordinateGraph) return (mode == TargetChartMode.TimeCoordX ? "X" : mode == TargetChartMode.TimeCoordY ? "Y" : "Z") + " koordinatı (m)";
            if (TimeGraph) return IsReversed ? "Zaman (" + scale + ")" : "Deformasyon (mm)";
            return mode == TargetChartMode.XYTrajectory ? "ΔY (mm)" : mode == TargetChartMode.XYZProjected ? "İzometrik Z' (mm)" : "ΔZ (mm)";
        }
        private string Title()
        {
            switch (mode)
            {
                case TargetChartMode.TimeX: return "X deformasyonu — zaman";
                case TargetChartMode.TimeY: return "Y deformasyonu — zaman";
                case TargetChartMode.TimeZ: return "Z deformasyonu — zaman";
                case TargetChartMode.Time3D: return "3B toplam deplasman — zaman";
                case TargetChartMode.TimeXYZ: return "X / Y / Z deformasyonları — zaman";
                case TargetChartMode.XYTrajectory: return "XY yatay deplasman izi";
                case TargetChartMode.XZTrajectory: return "XZ düşey düzlem deplasman izi";
                case TargetChartMode.YZTrajectory: return "YZ düşey düzlem deplasman izi";
                case TargetChartMode.XYZProjected: return "XYZ izometrik izdüşüm (ölçekli 3B görünüm değil)";
                case TargetChartMode.ReverseXTime: return "Zaman — X deformasyonu (ters eksenler)";
                case TargetChartMode.ReverseYTime: return "Zaman — Y deformasyonu (ters eksenler)";
                case TargetChartMode.ReverseZTime: return "Zaman — Z deformasyonu (ters eksenler)";
                case TargetChartMode.TimeCoordX: return "X koordinatı / X0 sıfır hatları — zaman";
                case TargetChartMode.TimeCoordY: return "Y koordinatı / Y0 sıfır hatları — zaman";
                default: return "Z koordinatı / Z0 sıfır hatları — zaman";
            }
        }

        /// <summary>
        /// Formats a tick given in seconds in the chosen time zone, with detail set by the visible
        /// span: seconds under 2 minutes, minutes under 8 days, dates under 120 days, months under
        /// 730 days, and years beyond that.
        /// </summary>
        private string TimeAxisTick(double value, double visibleSeconds)
        {
            try
            {
                // Panning can push values outside the DateTime range; the resulting
                // ArgumentOutOfRangeException is caught and the tick shows a dash.
                DateTime utc = new DateTime((long)(value * 1e7), DateTimeKind.Utc);
                DateTime d = TimeZoneInfo.ConvertTime(new DateTimeOffset(utc), timeZone).DateTime;
                if (visibleSeconds < 120) return d.ToString("dd.MM HH:mm:ss", CultureInfo.CurrentCulture);
                if (visibleSeconds < TimeSpan.FromDays(8).TotalSeconds) return d.ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
                if (visibleSeconds < TimeSpan.FromDays(120).TotalSeconds) return d.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
                if (visibleSeconds < TimeSpan.FromDays(730).TotalSeconds) return d.ToString("MM.yyyy", CultureInfo.CurrentCulture);
                return d.ToString("yyyy", CultureInfo.CurrentCulture);
            }
            catch (ArgumentOutOfRangeException) { return "—"; }
        }

        /// <summary>
        /// Numeric ticks get one decimal. The time branch picks its format from the scale string
        /// and falls back to day, month and time.
        /// </summary>
        private string AxisTick(double value, bool isTime)
        {
            if (!isTime) return value.ToString("0.0", CultureInfo.CurrentCulture);
            try
            {
                DateTimeOffset utc = new DateTimeOffset(new DateTime((long)(value * 1e7), DateTimeKind.Utc));
                DateTime d = TimeZoneInfo.ConvertTime(utc, timeZone).DateTime;
                return scale == "Yıl" ? d.ToString("yyyy", CultureInfo.CurrentCulture)
                    : scale == "Ay" ? d.ToString("MM.yy", CultureInfo.CurrentCulture)
                    : scale == "Hafta" ? d.ToString("dd.MM", CultureInfo.CurrentCulture)
                    : d.ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
            }
            catch (ArgumentOutOfRangeException) { return "—"; }
        }

        /// <summary>
        /// Linear mapping from the value range to pixels. With Left 116, Width 668 and range
        /// 0..100, a value of 25 maps to 116 + 167 = 283.
        /// </summary>
        private float ToPixelX(double x, double min, double max)
        {
            return plot.Left + (float)((x - min) / (max - min) * plot.Width);
        }

        /// <summary>
        /// Screen y grows downwards, so the value is measured up from plot.Bottom: min maps to the
        /// bottom edge and max to the top.
        /// </summary>
        private float ToPixelY(double y, double min, double max)
        {
            return plot.Bottom - (float)((y - min) / (max - min) * plot.Height);
        }

        /// <summary>
        /// True when the segment's bounding box overlaps the plot rectangle.
        /// </summary>
        private bool InBounds(PointF a, PointF b)
        {
            return Math.Max(a.X, b.X) >= plot.Left && Math.Min(a.X, b.X) <= plot.Right &&
                   Math.Max(a.Y, b.Y) >= plot.Top && Math.Min(a.Y, b.Y) <= plot.Bottom;
        }

        /// <summary>
        /// Handles dragging, which updates the navigation fields, or otherwise hover: it finds the
        /// nearest hit within 14 px and updates highlight, value tag and tooltip. Each change
        /// invalidates so the next paint shows it.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
            {
                if (freeDragging)
                {
                    // Dragging right lowers the fraction, so the content follows the pointer.
                    // Dividing by zoom makes one plot width of drag move one visible width.
                    horizontalPanFraction = Math.Max(-4.0, Math.Min(4.0, startHorizontalPan + (double)(startX - e.X) / Math.Max(1, plot.Width) / Math.Max(1.0, TimeGraph && !IsReversed ? zoom : 1.0)));
                    double exaggeration = TimeGraph && IsReversed ? 1.0 : verticalExaggeration;
                    // Dragging down raises the y range, which moves the content down. Dividing by
                    // the exaggeration keeps the movement matched to the shrunken visible span.
                    verticalPanFraction = Math.Max(-4.0, Math.Min(4.0, startVerticalPan + (double)(e.Y - startY) / Math.Max(1, plot.Height) / exaggeration));
                }
                else if (TimeGraph && !IsReversed && zoom > 1f)
                {
                    // The scroll span covers range·(1 - 1/zoom) while the plot shows range/zoom,
                    // so one plot width of drag equals 1/(zoom - 1) of scroll. At zoom 2 a
                    // full-width drag moves scroll by 1.
                    double deltaScroll = (double)(startX - e.X) / Math.Max(1, plot.Width) / Math.Max(1e-5, (double)(zoom - 1f));
                    scroll = Math.Max(0, Math.Min(1, startScroll + deltaScroll));
                }
                Invalidate(); return;
            }
            // The search radius is 14 px, compared as squared distances to avoid square roots.
            HitPoint closest = null;
            float best = 14.0f * 14.0f;
            if (plot.Contains(e.Location))
            {
                foreach (HitPoint hit in hitPoints)
                {
                    float dx = hit.Point.X - e.X, dy = hit.Point.Y - e.Y;
                    float d2 = dx * dx + dy * dy;
                    if (d2 < best) { best = d2; closest = hit; }
                }
                // A segment replaces a marker hit only when strictly closer. The tag is then
                // anchored at the pointer and reports the nearer end sample.
                foreach (HitSegment hit in hitSegments)
                {
                    double d2 = DistanceSquaredToSegment(e.X, e.Y, hit.Start, hit.End);
                    if (d2 < best) { best = (float)d2; closest = new HitPoint { Point = new PointF(e.X, e.Y), Sample = Math.Pow(e.X - hit.Start.X, 2) + Math.Pow(e.Y - hit.Start.Y, 2) < Math.Pow(e.X - hit.End.X, 2) + Math.Pow(e.Y - hit.End.Y, 2) ? hit.StartSample : hit.Sample, Component = hit.Component, SeriesKey = hit.SeriesKey, SeriesLabel = hit.SeriesLabel, OnLine = true }; }
                }
            }
            string nextSeriesKey = closest == null ? null : closest.SeriesKey;
            string nextSeriesLabel = closest == null ? null : closest.SeriesLabel;
            int nextComponent = closest == null ? int.MinValue : closest.Component;
            // Invalidate is called only when the hovered series or component changes, not on every
            // small movement.
            if (!string.Equals(nextSeriesKey, hoveredSeriesKey, StringComparison.Ordinal) || nextComponent != hoveredComponent)
            {
                hoveredSeriesKey = nextSeriesKey;
                hoveredSeriesLabel = nextSeriesLabel;
                hoveredComponent = nextComponent;
                Invalidate();
            }
            // Alarm guides are searched only when no series is under the pointer inside the plot.
            List<AlarmGuide> nearbyGuides = closest == null && plot.Contains(e.Location) ? FindAlarmGuidesNear(e.Location, 6f) : new List<AlarmGuide>();
            string previousHover = hoverValueText; PointF? previousLocation = hoverValueLocation;
            if (closest != null)
            {
                // On a line in a normal time plot the value is read back from the pointer's y;
                // otherwise it comes from the matched sample.
                hoverValueText = closest.OnLine && TimeGraph && !IsReversed ? InterpolatedHoverValue(closest.Component, closest.Point.Y) : HoverValue(closest.Sample, closest.Component);
                hoverValueLocation = closest.Point;
            }
            else if (nearbyGuides.Count > 0)
            {
                AlarmGuide guide = nearbyGuides[0];
                hoverValueText = "Alarm " + guide.Value.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + " mm";
                hoverValueLocation = e.Location;
            }
            else { hoverValueText = null; hoverValueLocation = null; }
            if (!string.Equals(previousHover, hoverValueText, StringComparison.Ordinal) || previousLocation != hoverValueLocation) Invalidate();
            // The full sample tooltip wins over the alarm one; an empty string clears the tooltip,
            // and SetToolTip is called only when the text changes.
            string tip = closest != null ? Tooltip(closest.Sample, closest.SeriesLabel) : nearbyGuides.Count > 0 ? AlarmTooltip(nearbyGuides) : string.Empty;
            if (!string.Equals(tip, previousTip, StringComparison.Ordinal))
            {
                info.SetToolTip(this, tip);
                previousTip = tip;
            }
        }

        /// <summary>
        /// Finds the guides nearest the pointer along the deformation axis, using the ranges and
        /// guides from the last paint. It returns none when alarms are hidden or the span is
        /// degenerate.
        /// </summary>
        private List<AlarmGuide> FindAlarmGuidesNear(Point pointer, float tolerancePixels)
        {
            var matches = new List<AlarmGuide>();
            if (!appearance.ShowAlarms || currentAlarmGuides.Count == 0) return matches;
            double axisSpan = IsReversed ? visibleXMaximum - visibleXMinimum : visibleYMaximum - visibleYMinimum;
            if (Math.Abs(axisSpan) < 1e-12) return matches;
            double bestDistance = double.MaxValue;
            foreach (AlarmGuide guide in currentAlarmGuides)
            {
                float guidePixel = IsReversed ? ToPixelX(guide.Value, visibleXMinimum, visibleXMaximum) : ToPixelY(guide.Value, visibleYMinimum, visibleYMaximum);
                double distance = Math.Abs((IsReversed ? pointer.X : pointer.Y) - guidePixel);
                if (distance > tolerancePixels) continue;
                // Guides within 0.5 px of the best distance are all kept. With tolerance 6 and
                // distances 3, 3.3 and 5, the result is the first two.
                if (distance < bestDistance - 0.5) { matches.Clear(); bestDistance = distance; }
                if (Math.Abs(distance - bestDistance) <= 0.5) matches.Add(guide);
            }
            return matches;
        }

        /// <summary>
        /// Lists at most eight guides, one per line, and summarises the rest as a count.
        /// </summary>
        private static string AlarmTooltip(IReadOnlyList<AlarmGuide> guides)
        {
            if (guides == null || guides.Count == 0) return string.Empty;
            var lines = new List<string> { "Alarm sınırı" };
            foreach (AlarmGuide guide in guides.Take(8)) lines.Add(guide.Name + ": " + guide.Value.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + " mm" + (guide.IsDefault ? " (varsayılan)" : ""));
            if (guides.Count > 8) lines.Add("+" + (guides.Count - 8).ToString(CultureInfo.CurrentCulture) + " sınır");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Squared distance from a point to a segment. The projection ratio is clamped to 0..1, so
        /// beyond an end the distance is measured to that end; a segment of near-zero length uses
        /// its start point.
        /// </summary>
        private static double DistanceSquaredToSegment(float px, float py, PointF a, PointF b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double length = vx * vx + vy * vy;
            double ratio = length < 0.000001 ? 0 : ((px - a.X) * vx + (py - a.Y) * vy) / length;
            ratio = Math.Max(0, Math.Min(1, ratio));
            double x = a.X + ratio * vx, y = a.Y + ratio * vy;
            return (px - x) * (px - x) + (py - y) * (py - y);
        }
        /// <summary>
        /// Reverses ToPixelY with the last visible range. Range -5..15, plot.Top 58, Height 460 and
        /// screenY 173 give ratio 0.25 and value 10.
        /// </summary>
        private string InterpolatedHoverValue(int component, float screenY)
        {
            double ratio = (screenY - plot.Top) / Math.Max(1.0, plot.Height);
            double value = visibleYMaximum - ratio * (visibleYMaximum - visibleYMinimum);
            string axis = CoordinateGraph ? (mode == TargetChartMode.TimeCoordY ? "Y" : mode == TargetChartMode.TimeCoordZ ? "Z" : "X") :
                mode == TargetChartMode.Time3D ? "3B" : component == 1 || mode == TargetChartMode.TimeY ? "ΔY" : component == 2 || mode == TargetChartMode.TimeZ ? "ΔZ" : "ΔX";
            return "≈ " + axis + " " + value.ToString(CoordinateGraph ? "0.0000" : "0.0", CultureInfo.CurrentCulture) + (CoordinateGraph ? " m" : " mm");
        }
        /// <summary>
        /// Coordinate charts and Time3D take precedence. After them the explicit component, then
        /// the mode, decides which difference is shown; trajectories report their x component.
        /// </summary>
        private string HoverValue(ReportSample sample, int component)
        {
            if (sample == null) return string.Empty;
            Coordinates d = sample.Difference;
            if (CoordinateGraph)
            {
                double value = ZeroCoordinate(sample.Reading);
                string axis = mode == TargetChartMode.TimeCoordY ? "Y" : mode == TargetChartMode.TimeCoordZ ? "Z" : "X";
                return axis + " " + value.ToString("0.0000", CultureInfo.CurrentCulture) + " m";
            }
            if (mode == TargetChartMode.Time3D) return "3B " + d.Length3D.ToString("0.0", CultureInfo.CurrentCulture) + " mm";
            if (component == 0 || mode == TargetChartMode.TimeX || mode == TargetChartMode.ReverseXTime || mode == TargetChartMode.XYTrajectory || mode == TargetChartMode.XZTrajectory) return "ΔX " + d.X.ToString("0.0", CultureInfo.CurrentCulture) + " mm";
            if (component == 1 || mode == TargetChartMode.TimeY || mode == TargetChartMode.ReverseYTime || mode == TargetChartMode.YZTrajectory) return "ΔY " + d.Y.ToString("0.0", CultureInfo.CurrentCulture) + " mm";
            if (component == 2 || mode == TargetChartMode.TimeZ || mode == TargetChartMode.ReverseZTime) return "ΔZ " + d.Z.ToString("0.0", CultureInfo.CurrentCulture) + " mm";
            return "3B " + d.Length3D.ToString("0.0", CultureInfo.CurrentCulture) + " mm";
        }

        /// <summary>
        /// Builds a multi-line tooltip: series label (or a name, station and version fallback),
        /// local time, all three differences, 3D length, quality code and the zero coordinates.
        /// </summary>
        private string Tooltip(ReportSample s, string seriesLabel)
        {
            Coordinates d = s.Difference;
            string zero = "X0=" + s.Zero.X.ToString("0.0000", CultureInfo.CurrentCulture) + "  Y0=" + s.Zero.Y.ToString("0.0000", CultureInfo.CurrentCulture) +
                        "  Z0=" + s.Zero.Z.ToString("0.0000", CultureInfo.CurrentCulture);
            return (seriesLabel ?? s.Name + " / " + s.StationName + " / Hedef v" + s.TargetVersion) + "\n" + TimeZoneInfo.ConvertTime(s.Time, timeZone).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture) +
                   "\nΔX " + d.X.ToString("0.0", CultureInfo.CurrentCulture) + " mm   ΔY " + d.Y.ToString("0.0", CultureInfo.CurrentCulture) + " mm   ΔZ " + d.Z.ToString("0.0", CultureInfo.CurrentCulture) + " mm\n" +
                   "3B " + d.Length3D.ToString("0.0", CultureInfo.CurrentCulture) + " mm   Kalite: " + s.QualityCode + "\n" + zero;
        }

        /// <summary>
        /// Zooms only normal time plots: each notch scales by 1.25 in or 0.8 out, within 1..40.
        /// Reversed and non-time charts ignore the wheel.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!TimeGraph || IsReversed) return;
            float oldZoom = zoom;
            // At the 1× or 40× limit the new zoom equals the old one, and the method returns
            // without repainting.
            float newZoom = Math.Max(1f, Math.Min(40f, zoom * (e.Delta > 0 ? 1.25f : 0.8f)));
            if (Math.Abs(newZoom - oldZoom) < 0.00001f) return;
            // Pointer position as a fraction of plot width, clamped to 0..1 so a wheel event
            // outside the plot anchors at an edge.
            double fraction = Math.Max(0, Math.Min(1, (e.X - plot.Left) / (double)Math.Max(1, plot.Width)));
            // Mouse XValue = scroll * (1 - 1 / oldZoom) + fraction / oldZoom.
            // Solve for `scroll` at the new zoom so the time under the cursor
            // stays in place.
            double anchoredTimeFraction = scroll * (1.0 - 1.0 / oldZoom) + fraction / oldZoom;
            // Example: zoom 1, scroll 0, pointer at 0.5 gives an anchor of 0.5. At zoom 1.25,
            // scroll = (0.5 - 0.4) / 0.2 = 0.5, so the window starts at 0.1 and its midpoint stays
            // at 0.5.
            zoom = newZoom;
            // At exactly 1× the whole dataset is visible, so any leftover
            // `scroll` offset is discarded.
            scroll = newZoom <= 1f ? 0 : Math.Max(0, Math.Min(1, (anchoredTimeFraction - fraction / newZoom) / (1.0 - 1.0 / newZoom)));
            Invalidate();
        }

        /// <summary>
        /// One dashed limit line: its value on the deformation axis, legend text, colour and width
        /// from the profile, and whether the profile was not persisted.
        /// </summary>
        private sealed class AlarmGuide
        {
            internal double Value;
            internal string Name;
            internal Color Color;
            internal float Width;
            internal bool IsDefault;
        }
        /// <summary>
        /// One drawable line. TimeXYZ entries for the same run share Points and BaselineKey and
        /// differ in Component (0..2) and Key. Other modes use Component -1. TargetKey groups runs
        /// for PerTarget zero mode.
        /// </summary>
        private sealed class PlotSeries
        {
            internal IReadOnlyList<ReportSample> Points;
            internal string Label;
            internal string Key;
            internal string BaselineKey;
            internal string TargetKey;
            internal int ColorIndex;
            internal int Component;
        }
        /// <summary>
        /// A marker position recorded during paint. OnLine is set for hits built from a segment,
        /// which switches the value tag to the interpolated reading.
        /// </summary>
        private sealed class HitPoint
        {
            internal PointF Point;
            internal ReportSample Sample;
            internal int Component;
            internal string SeriesKey;
            internal string SeriesLabel;
            internal bool OnLine;
        }
        /// <summary>
        /// A drawn segment with its start and end samples; Sample is the end sample.
        /// </summary>
        private sealed class HitSegment
        {
            internal PointF Start;
            internal PointF End;
            internal ReportSample StartSample;
            internal ReportSample Sample;
            internal int Component;
            internal string SeriesKey;
            internal string SeriesLabel;
        }

        /// <summary>
        /// Starts a drag only inside the plot. The starting pointer, scroll and pan values are
        /// saved so OnMouseMove can compute offsets from them.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Middle button always pans; in pan mode the left button pans as
            // well. Otherwise a left drag scrolls a zoomed time chart.
            bool freePan = e.Button == MouseButtons.Middle || (panMode && e.Button == MouseButtons.Left);
            // A left-button scroll needs the chart to be zoomed, because at 1× the whole range is
            // already visible.
            bool timeScroll = !panMode && e.Button == MouseButtons.Left && TimeGraph && !IsReversed && zoom > 1f;
            if (plot.Contains(e.Location) && (freePan || timeScroll))
            {
                dragging = true;
                freeDragging = freePan;
                // Mouse capture keeps move events arriving when the pointer leaves the control
                // mid-drag; the tooltip is cleared while dragging.
                startX = e.X; startY = e.Y; startScroll = scroll;
                startHorizontalPan = horizontalPanFraction; startVerticalPan = verticalPanFraction;
                Cursor = Cursors.SizeAll; Capture = true;
                info.SetToolTip(this, string.Empty); Focus();
            }
        }

        /// <summary>
        /// Any button release ends a drag and releases capture, and the cursor goes back to the one
        /// matching panMode.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            dragging = false;
            freeDragging = false;
            Cursor = panMode ? Cursors.Hand : Cursors.Default;
            if (Capture) Capture = false;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Losing capture some other way also ends the drag, so a later plain mouse move is not
        /// treated as a drag.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (!Capture && dragging)
            {
                dragging = false;
                freeDragging = false;
                Cursor = panMode ? Cursors.Hand : Cursors.Default;
            }
        }

        /// <summary>
        /// Disposes the ToolTip this control created, then the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) info.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns early when nothing is hovered and no tooltip is shown, so repeated MouseLeave
        /// events do not repaint. Otherwise it clears all hover state, empties the tooltip and
        /// repaints.
        /// </summary>
        private void ClearHover()
        {
            if (string.IsNullOrWhiteSpace(hoveredSeriesKey) && previousTip.Length == 0) return;
            hoveredSeriesKey = null;
            hoveredSeriesLabel = null;
            hoveredComponent = int.MinValue;
            hoverValueText = null;
            hoverValueLocation = null;
            previousTip = string.Empty;
            info.SetToolTip(this, string.Empty);
            Invalidate();
        }
    }
}
