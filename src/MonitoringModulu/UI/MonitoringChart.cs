/*
 * Turns monitoring report samples into stacked deformation panels, one for each selected X, Y or Z
 * component and optionally one for 3D, and draws them in a Windows Forms control. SetDataAsync
 * stores the display options and the alarm profile, rebuilds the alarm pens, and then calls
 * RebuildAsync. RebuildAsync copies every setting into locals and runs the static Prepare on the
 * thread pool, which computes every coordinate and label into a ChartRenderModel. OnPaint only
 * reads the latest model and never recomputes layout. A 200 ms resize timer, ClearData and Dispose
 * share the buildVersion counter, so a build that finishes after a newer request or after teardown
 * is discarded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Reporting;

namespace _valmeTia.MonitoringModulu.UI
{
    internal sealed class MonitoringChart : Control
    {
        /// <summary>
        /// Twelve series colours. A series' position in its sorted group list is its index into
        /// this array and into seriesPens and seriesBrushes, and Prepare refuses more groups than
        /// there are colours, so every ColorIndex stays in range.
        /// </summary>
        private static readonly Color[] Colors =
        {
            Color.RoyalBlue, Color.DarkOrange, Color.ForestGreen, Color.MediumVioletRed,
            Color.Teal, Color.Sienna, Color.SlateBlue, Color.Olive,
            Color.Crimson, Color.SteelBlue, Color.DarkGoldenrod, Color.DarkSlateGray
        };
        /// <summary>
        /// Current input. It is replaced as a whole and never mutated here, and RebuildAsync
        /// captures the reference before handing it to the background build.
        /// </summary>
        private IReadOnlyList<ReportSample> samples = new ReportSample[0];
        private Components components = Components.All;
        private bool include3DPanel = true;
        /// <summary>
        /// Placeholder profile used before any data arrives, so the constructor's
        /// ReplaceAlarmResources call has values and the alarm pens and brushes are never null when
        /// painting or disposing.
        /// </summary>
        private RegionAlarmProfile alarmProfile = RegionAlarmProfile.CreateDefault("chart-preview");
        private TimeZoneInfo projectTimeZone = TimeZoneInfo.Utc;
        private bool columns;
        private bool includeBaselineSourcePoints;
        private bool includeDatedBaselinePoint;
        /// <summary>
        /// Model that OnPaint draws. It is only swapped as a whole object, by ClearData or at the
        /// end of RebuildAsync.
        /// </summary>
        private ChartRenderModel render = ChartRenderModel.Message("Nokta ve tarih seçip Raporu hazırla'ya basın.");
        private readonly Pen gridPen, alarmRingPen;
        private readonly Pen[] seriesPens;
        private readonly SolidBrush[] seriesBrushes;
        /// <summary>
        /// Not readonly because ReplaceAlarmResources swaps these six pens and brushes whenever a
        /// new alarm profile is set.
        /// </summary>
        private Pen minimumAlarmPen;
        private Pen maximumAlarmPen;
        private Pen zeroLinePen;
        private SolidBrush minimumAlarmBrush;
        private SolidBrush maximumAlarmBrush;
        private SolidBrush zeroLineBrush;
        /// <summary>
        /// Windows Forms timer, so Tick runs on the UI thread. OnResize restarts it on every
        /// resize, so one rebuild runs 200 ms after the last size change instead of once per resize
        /// step.
        /// </summary>
        private readonly Timer resizeDebounce = new Timer { Interval = 200 };
        /// <summary>
        /// Build generation. Each rebuild takes the next number and publishes its result only if no
        /// later rebuild, ClearData or Dispose has incremented it since.
        /// </summary>
        private int buildVersion;

        internal MonitoringChart()
        {
            // Double buffering avoids flicker, because a paint can draw many lines and marks.
            DoubleBuffered = true;
            // Resizing does not repaint directly. The old model keeps its old layout until the
            // debounced rebuild produces a model for the new client size.
            ResizeRedraw = false;
            BackColor = Color.White;
            Dock = DockStyle.Fill;
            MinimumSize = new Size(480, 260);
            gridPen = new Pen(Color.LightGray);
            alarmRingPen = new Pen(Color.Red, 2f);
            seriesPens = Colors.Select(color => new Pen(color, 1.4f)).ToArray();
            seriesBrushes = Colors.Select(color => new SolidBrush(color)).ToArray();
            ReplaceAlarmResources(alarmProfile);
            // The handler stops the timer before awaiting, so a rebuild that takes longer than the
            // interval is not started again by the same timer.
            resizeDebounce.Tick += async (sender, args) =>
            {
                resizeDebounce.Stop();
                await RebuildAsync();
            };
        }

        /// <summary>
        /// Validates the profile before touching any field, so a null or invalid profile throws and
        /// leaves the previous data, options and render model unchanged. A null data list becomes
        /// an empty array, which Prepare turns into the prompt message.
        /// </summary>
        internal async Task SetDataAsync(
            IList<ReportSample> data,
            Components axes,
            bool include3D,
            bool bars,
            bool includeBaselineSources,
            bool includeDatedBaseline,
            TimeZoneInfo timeZone,
            RegionAlarmProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            profile.Validate();
            // An input that already implements IReadOnlyList is kept by reference rather than
            // copied, so later changes to that list are seen by later rebuilds, such as the one
            // after a resize.
            samples = data == null ? new ReportSample[0] : data as IReadOnlyList<ReportSample> ?? data.ToArray();
            components = axes;
            include3DPanel = include3D;
            columns = bars;
            includeBaselineSourcePoints = includeBaselineSources;
            includeDatedBaselinePoint = includeDatedBaseline;
            // A null time zone falls back to UTC for the start and end axis labels.
            projectTimeZone = timeZone ?? TimeZoneInfo.Utc;
            alarmProfile = profile.Snapshot();
            // Pens must match the new profile before the rebuild, because the next paint uses
            // these pens with alarm-line positions computed from the same profile.
            ReplaceAlarmResources(alarmProfile);
            await RebuildAsync();
        }

        /// <summary>
        /// Incrementing the version first makes any build still running discard its result, so a
        /// late build cannot overwrite the prompt message shown here.
        /// </summary>
        internal void ClearData()
        {
            buildVersion++;
            samples = new ReportSample[0];
            render = ChartRenderModel.Message("Nokta ve tarih seçip Raporu hazırla'ya basın.");
            Invalidate();
        }

        /// <summary>
        /// Resize events can arrive during teardown, and restarting a disposed timer is avoided by
        /// the early return.
        /// </summary>
        protected override void OnResize(EventArgs eventArgs)
        {
            base.OnResize(eventArgs);
            if (IsDisposed || Disposing) return;
            resizeDebounce.Stop();
            resizeDebounce.Start();
        }

        /// <summary>
        /// Copies render into a local once, so the whole paint uses a single model even if a
        /// rebuild publishes a new one. Layer order from bottom to top: legends, frame and axis
        /// labels, the zero line when set below, series lines, marks with alarm rings and labels,
        /// the zero line when set above, and alarm lines last.
        /// </summary>
        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            Graphics graphics = eventArgs.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            ChartRenderModel model = render;
            // A message model has empty legend and panel lists, so only the text is drawn.
            if (!string.IsNullOrWhiteSpace(model.StatusMessage))
            {
                graphics.DrawString(model.StatusMessage, Font, Brushes.DimGray, 20, 25);
                return;
            }
            foreach (LegendItem legend in model.Legends)
                graphics.DrawString(legend.Text, Font, seriesBrushes[legend.ColorIndex], legend.Location);

            foreach (ChartPanel panel in model.Panels)
            {
                graphics.DrawString(panel.Title, Font, Brushes.Black, panel.TitleLocation);
                graphics.DrawRectangle(gridPen, panel.Plot.X, panel.Plot.Y, panel.Plot.Width, panel.Plot.Height);
                graphics.DrawString(panel.HighLabel, Font, Brushes.DimGray, panel.HighLocation);
                graphics.DrawString(panel.LowLabel, Font, Brushes.DimGray, panel.LowLocation);
                graphics.DrawString(panel.StartLabel, Font, Brushes.DimGray, panel.StartLocation);
                graphics.DrawString(panel.EndLabel, Font, Brushes.DimGray, panel.EndLocation);
                if (panel.ZeroLineOrder == ChartLayerOrder.BelowMeasurements)
                    DrawZeroReference(graphics, panel);

                foreach (ChartLine line in panel.Lines)
                {
                    graphics.DrawLine(seriesPens[line.ColorIndex], line.StartX, line.StartY, line.EndX, line.EndY);
                }

                foreach (ChartMark mark in panel.Marks)
                {
                    // In column mode a monitoring mark becomes a vertical bar from the panel's
                    // zero line to its value. Baseline and baseline-source marks keep their marker
                    // shapes even in column mode.
                    if (mark.Column && mark.Kind == MonitoringChartPointKind.Monitoring)
                    {
                        graphics.DrawLine(seriesPens[mark.ColorIndex], mark.X, panel.ZeroY, mark.X, mark.Y);
                    }
                    else if (mark.Kind == MonitoringChartPointKind.BaselineSource)
                    {
                        graphics.DrawEllipse(
                            seriesPens[mark.ColorIndex],
                            mark.X - mark.Radius,
                            mark.Y - mark.Radius,
                            mark.Radius * 2f,
                            mark.Radius * 2f);
                    }
                    else if (mark.Kind == MonitoringChartPointKind.Baseline)
                    {
                        // Diamond with its corners one pixel beyond the radius. For example,
                        // radius 5 gives corners 6 px from the centre.
                        PointF[] diamond =
                        {
                            new PointF(mark.X, mark.Y - mark.Radius - 1f),
                            new PointF(mark.X + mark.Radius + 1f, mark.Y),
                            new PointF(mark.X, mark.Y + mark.Radius + 1f),
                            new PointF(mark.X - mark.Radius - 1f, mark.Y)
                        };
                        graphics.FillPolygon(seriesBrushes[mark.ColorIndex], diamond);
                        graphics.DrawPolygon(seriesPens[mark.ColorIndex], diamond);
                    }
                    else
                    {
                        // Remaining kinds, such as monitoring points in line mode, are drawn as
                        // filled circles.
                        graphics.FillEllipse(
                            seriesBrushes[mark.ColorIndex],
                            mark.X - mark.Radius,
                            mark.Y - mark.Radius,
                            mark.Radius * 2f,
                            mark.Radius * 2f);
                    }
                    // The alarm ring sits 3 px outside the marker. A radius-4 mark gets a ring 14
                    // px wide.
                    if (mark.AlarmState == AlarmState.Alarm)
                    {
                        graphics.DrawEllipse(
                            alarmRingPen,
                            mark.X - mark.Radius - 3f,
                            mark.Y - mark.Radius - 3f,
                            (mark.Radius + 3f) * 2f,
                            (mark.Radius + 3f) * 2f);
                    }
                    if (!string.IsNullOrWhiteSpace(mark.Label))
                        graphics.DrawString(mark.Label, Font, seriesBrushes[mark.ColorIndex], mark.LabelLocation);
                }
                if (panel.ZeroLineOrder == ChartLayerOrder.AboveMeasurements)
                    DrawZeroReference(graphics, panel);
                // Minimum and maximum alarm lines span the full plot width and are drawn after all
                // measurements, so they stay visible over dense data.
                foreach (ChartAlarmLine alarmLine in panel.AlarmLines)
                {
                    Pen pen = alarmLine.IsMinimum ? minimumAlarmPen : maximumAlarmPen;
                    SolidBrush brush = alarmLine.IsMinimum ? minimumAlarmBrush : maximumAlarmBrush;
                    graphics.DrawLine(pen, panel.Plot.Left, alarmLine.Y, panel.Plot.Right, alarmLine.Y);
                    graphics.DrawString(alarmLine.Label, Font, brush, alarmLine.LabelLocation);
                }
            }
        }

        /// <summary>
        /// All six alarm resources exist here because the constructor already called
        /// ReplaceAlarmResources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                resizeDebounce.Stop();
                resizeDebounce.Dispose();
                gridPen.Dispose();
                alarmRingPen.Dispose();
                foreach (Pen pen in seriesPens) pen.Dispose();
                foreach (SolidBrush brush in seriesBrushes) brush.Dispose();
                minimumAlarmPen.Dispose();
                maximumAlarmPen.Dispose();
                zeroLinePen.Dispose();
                minimumAlarmBrush.Dispose();
                maximumAlarmBrush.Dispose();
                zeroLineBrush.Dispose();

                // Invalidates any pending background render.
                buildVersion++;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Every field is copied into a local before Task.Run, so the background Prepare never
        /// reads control state that a later SetDataAsync may change while it runs. Prepare is
        /// static and only receives these values, so it does not touch the control from the worker
        /// thread.
        /// </summary>
        private async Task RebuildAsync()
        {
            if (IsDisposed || Disposing) return;
            // This build's number. Any later increment marks this result as stale.
            int version = ++buildVersion;
            IReadOnlyList<ReportSample> snapshot = samples;
            Components axes = components;
            bool show3D = include3DPanel;
            bool bars = columns;
            bool showBaselineSources = includeBaselineSourcePoints;
            bool showDatedBaseline = includeDatedBaselinePoint;
            TimeZoneInfo zone = projectTimeZone;
            RegionAlarmProfile profile = alarmProfile.Snapshot();
            // Layout is computed for the client size at the moment the build starts. A later
            // resize starts its own rebuild through the timer.
            Size size = ClientSize;
            ChartRenderModel prepared = await Task.Run(() => Prepare(
                snapshot,
                axes,
                show3D,
                bars,
                showBaselineSources,
                showDatedBaseline,
                size,
                zone,
                profile));
            // After the await, the control may have been disposed, or a newer build, ClearData or
            // SetDataAsync may have run. In those cases this result is dropped and the newer state
            // is kept.
            if (IsDisposed || Disposing || version != buildVersion) return;
            render = prepared;
            Invalidate();
        }

        /// <summary>
        /// Creates all six new resources before disposing any old ones, then assigns them. On the
        /// first call from the constructor the old fields are null and are skipped.
        /// </summary>
        private void ReplaceAlarmResources(RegionAlarmProfile profile)
        {
            Pen newMinimumPen = new Pen(Color.FromArgb(profile.MinimumColorArgb), (float)profile.AlarmLineWidth);
            Pen newMaximumPen = new Pen(Color.FromArgb(profile.MaximumColorArgb), (float)profile.AlarmLineWidth);
            Pen newZeroPen = new Pen(Color.FromArgb(profile.ZeroLineColorArgb), (float)profile.ZeroLineWidth);
            SolidBrush newMinimumBrush = new SolidBrush(Color.FromArgb(profile.MinimumColorArgb));
            SolidBrush newMaximumBrush = new SolidBrush(Color.FromArgb(profile.MaximumColorArgb));
            SolidBrush newZeroBrush = new SolidBrush(Color.FromArgb(profile.ZeroLineColorArgb));
            if (minimumAlarmPen != null) minimumAlarmPen.Dispose();
            if (maximumAlarmPen != null) maximumAlarmPen.Dispose();
            if (minimumAlarmBrush != null) minimumAlarmBrush.Dispose();
            if (maximumAlarmBrush != null) maximumAlarmBrush.Dispose();
            if (zeroLinePen != null) zeroLinePen.Dispose();
            if (zeroLineBrush != null) zeroLineBrush.Dispose();
            minimumAlarmPen = newMinimumPen;
            maximumAlarmPen = newMaximumPen;
            zeroLinePen = newZeroPen;
            minimumAlarmBrush = newMinimumBrush;
            maximumAlarmBrush = newMaximumBrush;
            zeroLineBrush = newZeroBrush;
        }

        /// <summary>
        /// Horizontal line at the panel's zero value across the plot, with its label 4 px in from
        /// the left and 17 px above the line.
        /// </summary>
        private void DrawZeroReference(Graphics graphics, ChartPanel panel)
        {
            graphics.DrawLine(zeroLinePen, panel.Plot.Left, panel.ZeroY, panel.Plot.Right, panel.ZeroY);
            graphics.DrawString("Sıfır Δ=0", Font, zeroLineBrush, new PointF(panel.Plot.Left + 4f, panel.ZeroY - 17f));
        }

        /// <summary>
        /// Builds the complete render model from plain inputs. It returns a message model when
        /// there is no data, more than twelve series, no selected component, or no time range with
        /// computable deformation, checked in that order.
        /// </summary>
        private static ChartRenderModel Prepare(
            IReadOnlyList<ReportSample> data,
            Components components,
            bool include3D,
            bool columns,
            bool includeBaselineSources,
            bool includeDatedBaseline,
            Size size,
            TimeZoneInfo projectTimeZone,
            RegionAlarmProfile profile)
        {
            if (data.Count == 0) return ChartRenderModel.Message("Nokta ve tarih seçip Raporu hazırla'ya basın.");
            var metrics = new List<MonitoringChartMetric>();
            // One panel per selected flag, always in the order X, Y, Z, then 3D.
            if ((components & Components.X) != 0) metrics.Add(MonitoringChartMetric.X);
            if ((components & Components.Y) != 0) metrics.Add(MonitoringChartMetric.Y);
            if ((components & Components.Z) != 0) metrics.Add(MonitoringChartMetric.Z);
            if (include3D) metrics.Add(MonitoringChartMetric.D3);
            // Series ids are grouped and sorted case-insensitively, with a null id treated as an
            // empty one. Colour indexes therefore depend only on the set of ids and not on the
            // sample order.
            var groups = data
                .GroupBy(sample => sample.SeriesId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (groups.Length > Colors.Length) return ChartRenderModel.Message("Grafik için en fazla 12 seri seçin. Daha geniş seçimler tabloda raporlanabilir.");
            if (metrics.Count == 0) return ChartRenderModel.Message("En az bir X, Y, Z veya 3D bileşeni seçin.");
            Dictionary<MonitoringChartMetric, IReadOnlyList<MonitoringChartSegment>> chartSegments =
                metrics.ToDictionary(
                    metric => metric,
                    metric => MonitoringChartSeriesBuilder.Build(
                        data,
                        metric,
                        includeBaselineSources,
                        includeDatedBaseline,
                        profile));
            // A single time range taken across all metrics, so every panel shares the same
            // horizontal axis. A null range means no segment produced a point.
            MonitoringChartTimeRange timeRange = MonitoringChartSeriesBuilder.TimeRange(
                chartSegments.Values.SelectMany(segments => segments));
            if (timeRange == null) return ChartRenderModel.Message("Seçilen kapsamda aktif sıfıra göre hesaplanabilir deformasyon yok. Sıfır durumunu ve ölçüm tarihlerini kontrol edin.");

            var legends = new List<LegendItem>();
            // Legend entries go four to a row, 180 px apart from x = 65, with 19 px rows starting
            // at y = 10.
            int y = 10;
            for (int i = 0; i < groups.Length; i++)
            {
                ReportSample sample = groups[i].First();
                legends.Add(new LegendItem
                {
                    Text = sample.Name + " / " + sample.StationName + " / H" + sample.TargetVersion,
                    ColorIndex = i,
                    Location = new PointF(65 + (i % 4) * 180, y + (i / 4) * 19)
                });
            }
            // Moves y below the legend rows plus a 15 px gap. For example, 6 series give (6 + 3) /
            // 4 = 2 rows, so y = 10 + 38 + 15 = 63.
            y += ((groups.Length + 3) / 4) * 19 + 15;
            // Divides the remaining height evenly between panels, with at least 50 px each. For
            // example, a height of 600 with y = 63 and three panels gives (600 − 63 − 15) / 3 =
            // 174.
            int height = Math.Max(50, (size.Height - y - 15) / metrics.Count);
            long minimumTime = timeRange.First.UtcDateTime.Ticks;
            long maximumTime = timeRange.Last.UtcDateTime.Ticks;
            // A range with a single instant is widened by one hour so the xPos division below
            // never divides by zero.
            if (maximumTime == minimumTime) maximumTime += TimeSpan.TicksPerHour;
            // Maps each series id to its colour index with the same case-insensitive comparer used
            // for grouping, so segment ids resolve to the legend's colour.
            Dictionary<string, int> seriesColors = groups
                .Select((group, index) => new { group.Key, Index = index })
                .ToDictionary(item => item.Key, item => item.Index, StringComparer.OrdinalIgnoreCase);
            var panels = new List<ChartPanel>();
            for (int panelIndex = 0; panelIndex < metrics.Count; panelIndex++)
            {
                MonitoringChartMetric metric = metrics[panelIndex];
                // Plot starts at x = 65 and 16 px below the panel top to leave room for the title.
                // Its width is the client width minus 90 (at least 100) and its height is the
                // panel height minus 47 (at least 35).
                RectangleF plot = new RectangleF(65, y + panelIndex * height + 16, Math.Max(100, size.Width - 90), Math.Max(35, height - 47));
                IReadOnlyList<MonitoringChartSegment> segments = chartSegments[metric];
                double profileMinimum = ProfileMinimum(profile, metric);
                double profileMaximum = ProfileMaximum(profile, metric);
                List<double> finiteValues = segments
                    .SelectMany(segment => segment.Points)
                    .Select(point => point.Value)
                    .ToList();
                // Zero and both alarm limits are always part of the value range, so the zero line
                // and the alarm lines always fall inside the plot.
                finiteValues.Add(0d);
                finiteValues.Add(profileMinimum);
                finiteValues.Add(profileMaximum);
                double low = finiteValues.Min();
                double high = finiteValues.Max();
                // A flat range is widened by 1 on each side, then padded by 10 % of its span (at
                // least 0.1). For example, values from −2 to 3 get a padding of 0.5, which gives
                // −2.5 to 3.5.
                if (Math.Abs(high - low) < 0.000001) { low -= 1.0; high += 1.0; }
                double padding = Math.Max(0.1, (high - low) * 0.1);
                low -= padding;
                high += padding;
                // Maps low to the plot's bottom edge and high to its top. xPos maps time linearly
                // between the shared first and last ticks and clamps the result to the plot's left
                // and right edges.
                Func<double, float> yPos = value => plot.Bottom - (float)((value - low) / (high - low) * plot.Height);
                Func<DateTimeOffset, float> xPos = time => Math.Max(
                    plot.Left,
                    Math.Min(plot.Right, plot.Left + (float)((time.UtcDateTime.Ticks - minimumTime) / (double)(maximumTime - minimumTime) * plot.Width)));
                var marks = new List<ChartMark>();
                var lines = new List<ChartLine>();
                foreach (MonitoringChartSegment segment in segments)
                {
                    int color = seriesColors[segment.SeriesId ?? string.Empty];
                    // Thins each segment to at most a few points per pixel column before marks are
                    // created.
                    IReadOnlyList<MonitoringChartPoint> segmentPoints = Downsample(segment.Points, xPos);
                    bool singlePointSegment = segmentPoints.Count == 1;
                    ChartMark previousMeasuredMark = null;
                    foreach (MonitoringChartPoint point in segmentPoints)
                    {
                        // In column mode each series is shifted right by 1.5 px per colour index,
                        // so bars of different series at the same time sit side by side. Colour 3
                        // is shifted 4.5 px.
                        float chartX = xPos(point.Time) + (columns ? color * 1.5f : 0);
                        // Baseline marks get the zero label. Otherwise only a lone monitoring
                        // point in line mode is labelled, with its value to three decimals in mm.
                        string zeroLabel = point.Kind == MonitoringChartPointKind.Baseline ? "Sıfır" : null;
                        ChartMark mark = new ChartMark
                        {
                            ColorIndex = color,
                            X = chartX,
                            Y = yPos(point.Value),
                            Column = columns,
                            Radius = singlePointSegment ? 5 : 4,
                            Kind = point.Kind,
                            AlarmState = point.AlarmState,
                            Label = zeroLabel
                                ?? (!columns && singlePointSegment && point.Kind == MonitoringChartPointKind.Monitoring
                                    ? point.Value.ToString("0.000") + " mm"
                                    : null),
                            LabelLocation = new PointF(chartX + 7, yPos(point.Value) - 16)
                        };
                        // Baseline marks are always radius 5, even in segments with several
                        // points.
                        if (point.Kind == MonitoringChartPointKind.Baseline) mark.Radius = 5;
                        marks.Add(mark);
                        // Source markers are auxiliary visual references only.
                        // Exclude them from measured lines/columns so the
                        // overlay neither changes those series nor visually
                        // bridges across a temporal measurement gap.
                        if (point.Kind == MonitoringChartPointKind.BaselineSource) continue;
                        // Lines connect consecutive measured marks of the same segment only.
                        // previousMeasuredMark starts at null for each segment, so separate
                        // segments of a series are never joined, and column mode draws no lines.
                        if (!columns && previousMeasuredMark != null)
                        {
                            lines.Add(new ChartLine
                            {
                                ColorIndex = color,
                                StartX = previousMeasuredMark.X,
                                StartY = previousMeasuredMark.Y,
                                EndX = mark.X,
                                EndY = mark.Y
                            });
                        }
                        previousMeasuredMark = mark;
                    }
                }

                // The minimum label sits 17 px above its line and the maximum label 2 px below its
                // line, both placed 135 px in from the right edge but never left of the plot.
                var panelAlarmLines = new List<ChartAlarmLine>
                {
                    new ChartAlarmLine
                    {
                        IsMinimum = true,
                        Y = yPos(profileMinimum),
                        Label = "Min " + profileMinimum.ToString("0.000") + " mm",
                        LabelLocation = new PointF(
                            Math.Max(plot.Left, plot.Right - 135f),
                            yPos(profileMinimum) - 17),
                        ColorArgb = profile.MinimumColorArgb
                    },
                    new ChartAlarmLine
                    {
                        IsMinimum = false,
                        Y = yPos(profileMaximum),
                        Label = "Maks " + profileMaximum.ToString("0.000") + " mm",
                        LabelLocation = new PointF(
                            Math.Max(plot.Left, plot.Right - 135f),
                            yPos(profileMaximum) + 2),
                        ColorArgb = profile.MaximumColorArgb
                    }
                };
                panels.Add(new ChartPanel
                {
                    Title = metric == MonitoringChartMetric.D3 ? "3D deformasyon (mm)" : "Δ" + metric + " (mm)",
                    TitleLocation = new PointF(plot.Left, plot.Top - 16),
                    Plot = plot,
                    ZeroY = yPos(0),
                    ZeroLineOrder = profile.ZeroLineOrder,
                    HighLabel = high.ToString("0.##"),
                    LowLabel = low.ToString("0.##"),
                    HighLocation = new PointF(3, plot.Top),
                    LowLocation = new PointF(3, plot.Bottom - 14),
                    StartLabel = MonitoringChartSeriesBuilder.TimeLabel(timeRange.First, projectTimeZone),
                    EndLabel = MonitoringChartSeriesBuilder.TimeLabel(timeRange.Last, projectTimeZone),
                    StartLocation = new PointF(plot.Left, plot.Bottom + 3),
                    EndLocation = new PointF(Math.Max(plot.Left, plot.Right - 125), plot.Bottom + 3),
                    AlarmLines = panelAlarmLines,
                    Lines = lines,
                    Marks = marks
                });
            }
            return new ChartRenderModel { Legends = legends, Panels = panels };
        }

        /// <summary>
        /// Any metric other than X, Y or Z, which here means 3D, falls through to the 3D limit.
        /// ProfileMaximum follows the same mapping.
        /// </summary>
        private static double ProfileMinimum(RegionAlarmProfile profile, MonitoringChartMetric metric)
        {
            if (metric == MonitoringChartMetric.X) return profile.XMin;
            if (metric == MonitoringChartMetric.Y) return profile.YMin;
            if (metric == MonitoringChartMetric.Z) return profile.ZMin;
            return profile.D3Min;
        }

        private static double ProfileMaximum(RegionAlarmProfile profile, MonitoringChartMetric metric)
        {
            if (metric == MonitoringChartMetric.X) return profile.XMax;
            if (metric == MonitoringChartMetric.Y) return profile.YMax;
            if (metric == MonitoringChartMetric.Z) return profile.ZMax;
            return profile.D3Max;
        }

        /// <summary>
        /// Walks the points in order and groups consecutive points whose x falls in the same whole
        /// pixel. From each group it keeps the first, last, lowest and highest point plus every
        /// non-monitoring point, in their original order. For example, values 1, 4, 0, 2, 3 in one
        /// pixel keep indexes 0, 1, 2 and 4. On ties the earliest point wins, because the
        /// comparisons are strict.
        /// </summary>
        private static IReadOnlyList<MonitoringChartPoint> Downsample(
            IReadOnlyList<MonitoringChartPoint> points,
            Func<DateTimeOffset, float> x)
        {
            // With two or fewer points nothing can be thinned, so the input list is returned as
            // is.
            if (points.Count <= 2) return points;
            List<MonitoringChartPoint> result = new List<MonitoringChartPoint>();
            for (int index = 0; index < points.Count;)
            {
                int bucket = (int)Math.Floor(x(points[index].Time));
                int next = index + 1;
                int min = index;
                int max = index;
                while (next < points.Count && (int)Math.Floor(x(points[next].Time)) == bucket)
                {
                    if (points[next].Value < points[min].Value) min = next;
                    if (points[next].Value > points[max].Value) max = next;
                    next++;
                }
                foreach (int pointIndex in Enumerable.Range(index, next - index)
                    .Where(value => points[value].Kind != MonitoringChartPointKind.Monitoring)
                    .Concat(new[] { index, min, max, next - 1 }).Distinct().OrderBy(value => value))
                {
                    result.Add(points[pointIndex]);
                }
                index = next;
            }
            return result;
        }

        /// <summary>
        /// A non-empty StatusMessage means OnPaint draws only that text. Message() pairs it with
        /// empty lists, so the foreach loops never see null.
        /// </summary>
        private sealed class ChartRenderModel
        {
            internal string StatusMessage { get; set; }
            internal IReadOnlyList<LegendItem> Legends { get; set; }
            internal IReadOnlyList<ChartPanel> Panels { get; set; }

            internal static ChartRenderModel Message(string text)
            {
                return new ChartRenderModel
                {
                    StatusMessage = text,
                    Legends = new LegendItem[0],
                    Panels = new ChartPanel[0]
                };
            }
        }

        private sealed class LegendItem
        {
            internal string Text { get; set; }
            internal int ColorIndex { get; set; }
            internal PointF Location { get; set; }
        }

        /// <summary>
        /// One component panel. Every position is in client pixels and already computed, and ZeroY
        /// is the zero value mapped through the panel's own scale.
        /// </summary>
        private sealed class ChartPanel
        {
            internal string Title { get; set; }
            internal PointF TitleLocation { get; set; }
            internal RectangleF Plot { get; set; }
            internal float ZeroY { get; set; }
            internal ChartLayerOrder ZeroLineOrder { get; set; }
            internal string HighLabel { get; set; }
            internal string LowLabel { get; set; }
            internal PointF HighLocation { get; set; }
            internal PointF LowLocation { get; set; }
            internal string StartLabel { get; set; }
            internal string EndLabel { get; set; }
            internal PointF StartLocation { get; set; }
            internal PointF EndLocation { get; set; }
            internal IReadOnlyList<ChartAlarmLine> AlarmLines { get; set; }
            internal IReadOnlyList<ChartLine> Lines { get; set; }
            internal IReadOnlyList<ChartMark> Marks { get; set; }
        }

        private sealed class ChartAlarmLine
        {
            internal bool IsMinimum { get; set; }
            internal float Y { get; set; }
            internal string Label { get; set; }
            internal PointF LabelLocation { get; set; }
            internal int ColorArgb { get; set; }
        }

        private sealed class ChartLine
        {
            internal int ColorIndex { get; set; }
            internal float StartX { get; set; }
            internal float StartY { get; set; }
            internal float EndX { get; set; }
            internal float EndY { get; set; }
        }

        /// <summary>
        /// One drawn point. Column selects a bar instead of a marker for monitoring points, Radius
        /// sets the marker size, and the alarm ring is drawn only when AlarmState is Alarm.
        /// </summary>
        private sealed class ChartMark
        {
            internal int ColorIndex { get; set; }
            internal float X { get; set; }
            internal float Y { get; set; }
            internal bool Column { get; set; }
            internal float Radius { get; set; }
            internal MonitoringChartPointKind Kind { get; set; }
            internal AlarmState AlarmState { get; set; }
            internal string Label { get; set; }
            internal PointF LabelLocation { get; set; }
        }
    }
}
