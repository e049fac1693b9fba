/*
 * A WinForms panel that previews a section's geometry. It turns mouse input into zoom and pan
 * state and hands the real drawing to TunelKesitRenderEngine.Render on every paint, along with the
 * header settings and the screen DPI. The wheel zooms in steps of 1.25, and a left-button drag
 * pans. Zooming, panning and resetting raise ViewChanged. Two helper routines fit preview data
 * into the panel themselves: each finds the bounding box of all points, scales it uniformly into
 * the client area with a margin, and flips Y so values that grow upward are drawn upward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    internal sealed class TunelKesitPreviewCanvas : Panel
    {
        /// <summary>
        /// Passed to the render engine as is, so it may still be null when painting starts.
        /// </summary>
        private SectionPreviewData _previewData;
        internal event EventHandler ViewChanged;
        /// <summary>
        /// Zoom multiplier, kept between 0.2 and 12 by ZoomIn and ZoomOut.
        /// </summary>
        private double _zoomFactor = 1.0;
        /// <summary>
        /// Pan offset in client pixels, given to the render engine unscaled.
        /// </summary>
        private float _panX = 0f;
        private float _panY = 0f;
        private bool _dragging = false;
        /// <summary>
        /// Drag state is snapshotted on MouseDown, so the pan comes from the total pointer offset
        /// since the press rather than from summed per-move deltas.
        /// </summary>
        private Point _dragStart;
        private float _dragPanStartX;
        private float _dragPanStartY;
        private TunelAntetSettings _antetSettings = new TunelAntetSettings();

        public TunelKesitPreviewCanvas()
        {
            // Double buffering avoids flicker while dragging, since every mouse move repaints the
            // whole view.
            DoubleBuffered = true;
            BackColor = Color.FromArgb(31, 38, 45);
            // The layout depends on ClientSize, so the panel must repaint when it is resized.
            ResizeRedraw = true;
            Dock = DockStyle.Fill;
            TabStop = true;
            Cursor = Cursors.Hand;

            MouseWheel += delegate (object sender, MouseEventArgs e)
            {
                // Only the sign of Delta counts, so each wheel event makes exactly one zoom step
                // whatever its size.
                if (e.Delta > 0) ZoomIn();
                else if (e.Delta < 0) ZoomOut();
            };

            MouseDown += delegate (object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // Taking focus lets later mouse wheel messages, which WinForms routes to the
                // focused control, reach this panel.
                Focus();
                _dragging = true;
                _dragStart = e.Location;
                _dragPanStartX = _panX;
                _dragPanStartY = _panY;
                // Capturing the mouse keeps MouseMove and MouseUp arriving even after the pointer
                // leaves the panel.
                Capture = true;
            };

            MouseMove += delegate (object sender, MouseEventArgs e)
            {
                if (!_dragging) return;
                // Example: the pan was 10 at the press at x=100 and the pointer is now at x=130,
                // so the new pan is 10 + 30 = 40.
                _panX = _dragPanStartX + (e.X - _dragStart.X);
                _panY = _dragPanStartY + (e.Y - _dragStart.Y);
                Invalidate();
                RaiseViewChanged();
            };

            MouseUp += delegate (object sender, MouseEventArgs e)
            {
                // A release of any button ends the drag, not only the left one.
                if (!_dragging) return;
                _dragging = false;
                Capture = false;
            };
        }

        public SectionPreviewData PreviewData
        {
            get { return _previewData; }
            set
            {
                _previewData = value;
                Invalidate();
            }
        }

        internal TunelAntetSettings AntetSettings
        {
            get { return _antetSettings; }
            set
            {
                // Null is replaced with default settings, so painting never receives null
                // settings.
                _antetSettings = value ?? new TunelAntetSettings();
                Invalidate();
            }
        }

        internal int ZoomPercent
        {
            // Example: after two ZoomIn calls the factor is 1.5625, which rounds to 156.
            get { return (int)Math.Round(_zoomFactor * 100.0); }
        }

        internal void ZoomIn()
        {
            // Example: 10.24 × 1.25 = 12.8, which is clamped to 12. After a clamp the factor
            // leaves the 1.25 grid, so later steps do not return exactly to 1.0 until ResetView is
            // called.
            _zoomFactor = Math.Min(12.0, _zoomFactor * 1.25);
            Invalidate();
            RaiseViewChanged();
        }

        internal void ZoomOut()
        {
            // Steps from 1.0 go 0.8, 0.64, and so on, until 0.168 is raised to the 0.2 floor.
            _zoomFactor = Math.Max(0.2, _zoomFactor / 1.25);
            Invalidate();
            RaiseViewChanged();
        }

        internal void ResetView()
        {
            _zoomFactor = 1.0;
            _panX = 0f;
            _panY = 0f;
            Invalidate();
            RaiseViewChanged();
        }

        private void RaiseViewChanged()
        {
            var handler = ViewChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // DPI is floored at 72 so the render engine never gets a smaller value.
            double dpi = Math.Max(72.0, (double)DeviceDpi);
            // The target rectangle is at least 1×1 pixel, so a collapsed or minimized panel still
            // gives a non-empty area.
            TunelKesitRenderEngine.Render(e.Graphics, new RectangleF(0f, 0f, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height)), _previewData, _zoomFactor, _panX, _panY, _antetSettings, dpi, true, false);
        }

        private void DrawDrawingObjects(Graphics g)
        {
            // All path vertices and text positions are gathered first, so lines and labels share
            // one bounding box and one scale.
            List<SectionPreviewPoint> points = new List<SectionPreviewPoint>();
            foreach (SectionPreviewPath path in _previewData.DrawingPaths)
            {
                if (path == null || path.Points == null) continue;
                points.AddRange(path.Points);
            }
            foreach (SectionPreviewText text in _previewData.DrawingTexts)
            {
                if (text == null) continue;
                // Text with valid extents adds both corners of its box; otherwise only its anchor
                // point is added.
                if (text.HasExtents && text.MaxX > text.MinX && text.MaxY > text.MinY)
                {
                    points.Add(new SectionPreviewPoint(text.MinX, text.MinY));
                    points.Add(new SectionPreviewPoint(text.MaxX, text.MaxY));
                }
                else
                {
                    points.Add(new SectionPreviewPoint(text.X, text.Y));
                }
            }

            // A single text with extents already yields two points and passes this check.
            if (points.Count < 2)
            {
                DrawCenteredText(g, "Bu kesit için çizilebilir obje bulunamadı.");
                return;
            }

            double minX = points.Min(delegate (SectionPreviewPoint p) { return p.X; });
            double maxX = points.Max(delegate (SectionPreviewPoint p) { return p.X; });
            double minY = points.Min(delegate (SectionPreviewPoint p) { return p.Y; });
            double maxY = points.Max(delegate (SectionPreviewPoint p) { return p.Y; });
            // The 0.001 floor avoids dividing by zero when every point shares one X or one Y.
            double rangeX = Math.Max(maxX - minX, 0.001);
            double rangeY = Math.Max(maxY - minY, 0.001);
            // Subtracting 72 leaves a 36-pixel margin on each side.
            double availW = Math.Max(1.0, ClientSize.Width - 72.0);
            double availH = Math.Max(1.0, ClientSize.Height - 72.0);
            // The smaller ratio wins so both axes fit. Example: in an 800×500 client with a 100×50
            // range, availW=728 and availH=428, giving ratios 7.28 and 8.56. The scale is 7.28, so
            // usedH=364, left=36 and top=68.
            double scale = Math.Min(availW / rangeX, availH / rangeY);
            double usedW = rangeX * scale;
            double usedH = rangeY * scale;
            double left = (ClientSize.Width - usedW) * 0.5;
            double top = (ClientSize.Height - usedH) * 0.5;

            Func<SectionPreviewPoint, PointF> map = delegate (SectionPreviewPoint p)
            {
                float x = (float)(left + ((p.X - minX) * scale));
                // Y is measured down from the top of the used area, which turns upward-growing
                // data into downward screen coordinates.
                float y = (float)(top + usedH - ((p.Y - minY) * scale));
                return new PointF(x, y);
            };

            foreach (SectionPreviewPath path in _previewData.DrawingPaths)
            {
                if (path == null || path.Points == null || path.Points.Count < 2) continue;
                Color color = NormalizePreviewColor(Color.FromArgb(path.Argb));
                // Pen width is clamped to between 1 and 3.2 pixels, whatever the path's width.
                float penWidth = Math.Max(1f, Math.Min(3.2f, path.Width));
                using (Pen pen = new Pen(color, penWidth))
                {
                    PointF[] pts = path.Points.Select(map).ToArray();
                    if (pts.Length >= 2) g.DrawLines(pen, pts);
                    // A closing segment is added only for three or more points, since two points
                    // would just retrace the same line.
                    if (path.Closed && pts.Length >= 3) g.DrawLine(pen, pts[pts.Length - 1], pts[0]);
                }
            }

            foreach (SectionPreviewText drawingText in _previewData.DrawingTexts)
            {
                if (drawingText == null || string.IsNullOrWhiteSpace(drawingText.Text)) continue;
                PointF pt = map(new SectionPreviewPoint(drawingText.X, drawingText.Y));
                // The height floor keeps emSize from being computed from zero or a negative
                // height.
                double rawHeight = Math.Max(0.000001, drawingText.Height);
                if (string.Equals(drawingText.Role, "InfoTextRight", StringComparison.OrdinalIgnoreCase) &&
                    drawingText.HasExtents && drawingText.MaxY > drawingText.MinY)
                {
                    double localH = drawingText.MaxY - drawingText.MinY;
                    // The extent height replaces the nominal height only when it is larger and
                    // less than three times it. Example: height 2 with extents 2.5 gives 2.5, but
                    // extents of 7 leave 2.
                    if (localH > 0.000001 && localH < rawHeight * 3.0) rawHeight = Math.Max(rawHeight, localH);
                }
                // The font size in pixels is clamped to between 1 and 500.
                float emSize = (float)Math.Max(1.0, Math.Min(500.0, rawHeight * scale));
                Color color = NormalizePreviewColor(Color.FromArgb(drawingText.Argb));
                GraphicsState state = g.Save();
                try
                {
                    g.TranslateTransform(pt.X, pt.Y);
                    // Rotation is in radians. It is turned into degrees and negated because screen
                    // Y grows downward.
                    g.RotateTransform((float)(-drawingText.Rotation * 180.0 / Math.PI));
                    using (Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, emSize, FontStyle.Regular, GraphicsUnit.Pixel))
                    using (Brush brush = new SolidBrush(color))
                    {
                        // DrawString places the top of its layout box at y, so shifting up by 0.82
                        // em puts the anchor near the bottom of the glyphs.
                        g.DrawString(drawingText.Text, font, brush, 0f, -emSize * 0.82f);
                    }
                }
                finally
                {
                    // Restoring the state undoes the translate and rotate before the next text is
                    // drawn.
                    g.Restore(state);
                }
            }

            using (Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9f, FontStyle.Regular))
            using (Brush brush = new SolidBrush(Color.Gainsboro))
            {
                g.DrawString("DWG'deki çizilmiş AutoCAD objelerinden canlı önizleme", font, brush, 12f, 10f);
            }
        }

        private static Color NormalizePreviewColor(Color color)
        {
            // Fully transparent colours, and colours whose channel average is below 45, become
            // light grey so they show on the dark background. Example: (30,30,60) averages 40 and
            // is replaced. Other colours are made fully opaque.
            if (color.A == 0) return Color.Gainsboro;
            int luma = (color.R + color.G + color.B) / 3;
            if (luma < 45) return Color.Gainsboro;
            return Color.FromArgb(255, color.R, color.G, color.B);
        }

        /// <summary>
        /// Uses the same fit-to-bounds mapping with a 55-pixel margin, drawing design paths in blue
        /// and actual paths in magenta.
        /// </summary>
        private void DrawLegacyRegionPreview(Graphics g)
        {
            List<SectionPreviewPoint> points = new List<SectionPreviewPoint>();
            foreach (List<SectionPreviewPoint> path in _previewData.DesignPaths) if (path != null) points.AddRange(path);
            foreach (List<SectionPreviewPoint> path in _previewData.ActualPaths) if (path != null) points.AddRange(path);

            if (points.Count < 2)
            {
                DrawCenteredText(g, "Bu kesit için çizilebilir geometri bulunamadı.");
                return;
            }

            double minX = points.Min(delegate (SectionPreviewPoint p) { return p.X; });
            double maxX = points.Max(delegate (SectionPreviewPoint p) { return p.X; });
            double minY = points.Min(delegate (SectionPreviewPoint p) { return p.Y; });
            double maxY = points.Max(delegate (SectionPreviewPoint p) { return p.Y; });
            double rangeX = Math.Max(maxX - minX, 0.001);
            double rangeY = Math.Max(maxY - minY, 0.001);
            double availW = Math.Max(1.0, ClientSize.Width - 110.0);
            double availH = Math.Max(1.0, ClientSize.Height - 110.0);
            double scale = Math.Min(availW / rangeX, availH / rangeY);
            double usedW = rangeX * scale;
            double usedH = rangeY * scale;
            double left = (ClientSize.Width - usedW) * 0.5;
            double top = (ClientSize.Height - usedH) * 0.5;

            Func<SectionPreviewPoint, PointF> map = delegate (SectionPreviewPoint p)
            {
                float x = (float)(left + ((p.X - minX) * scale));
                float y = (float)(top + usedH - ((p.Y - minY) * scale));
                return new PointF(x, y);
            };

            using (Pen designPen = new Pen(Color.DodgerBlue, 2.4f))
            using (Pen actualPen = new Pen(Color.Magenta, 2.4f))
            {
                DrawLegacyPaths(g, _previewData.DesignPaths, designPen, map);
                DrawLegacyPaths(g, _previewData.ActualPaths, actualPen, map);
            }

            using (Font font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10f, FontStyle.Regular))
            using (Brush brush = new SolidBrush(Color.White))
            {
                g.DrawString("Mavi: Tasarım   •   Magenta: Ölçü", font, brush, 16f, 14f);
            }
        }

        private static void DrawLegacyPaths(Graphics g, List<List<SectionPreviewPoint>> paths, Pen pen, Func<SectionPreviewPoint, PointF> map)
        {
            // A null list is skipped, and so are entries with fewer than two points.
            if (paths == null) return;
            foreach (List<SectionPreviewPoint> path in paths)
            {
                if (path == null || path.Count < 2) continue;
                PointF[] pts = path.Select(map).ToArray();
                if (pts.Length >= 2) g.DrawLines(pen, pts);
            }
        }

        private void DrawCenteredText(Graphics g, string text)
        {
            using (Brush brush = new SolidBrush(Color.Gainsboro))
            {
                // Uses the control's Font. The position is floored at 4 pixels, so text wider than
                // the panel starts at the left edge instead of at a negative offset.
                SizeF size = g.MeasureString(text, Font);
                g.DrawString(text, Font, brush, Math.Max(4f, (ClientSize.Width - size.Width) * 0.5f), Math.Max(4f, (ClientSize.Height - size.Height) * 0.5f));
            }
        }
    }
}
