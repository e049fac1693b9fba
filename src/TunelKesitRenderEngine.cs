using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace _valmeTia
{
    /// <summary>
    /// Draws one tunnel section sheet (SectionPreviewData) into a rectangle, for the preview canvas (interactive:
    /// dark background, zoom and pan) and for the PDF pages (white paper). The drawing's own objects are drawn
    /// when the registry captured them; otherwise the design (type section) and actual (survey) outlines. The
    /// title block (company name, logo) follows the antet settings, its sizes in millimetres at the given dpi.
    /// </summary>
    internal static class TunelKesitRenderEngine
    {
        public static void Render(Graphics g, RectangleF rect, SectionPreviewData data, double zoom, float panX, float panY,
            TunelAntetSettings antet, double dpi, bool interactive, bool forPdf)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color background = forPdf ? Color.White : Color.FromArgb(33, 40, 48);
            using (var bg = new SolidBrush(background)) g.FillRectangle(bg, rect);
            // The background is filled before the null check, so a missing sheet still clears the
            // canvas.
            if (data == null) { Caption(g, rect, "Önizleme verisi yok.", forPdf); return; }

            var paths = new List<SectionPreviewPath>();
            // Drawing paths with fewer than two points are skipped because DrawLines needs at
            // least two.
            if (data.HasDrawingObjectPreview) paths.AddRange(data.DrawingPaths.Where(p => p != null && p.Points != null && p.Points.Count >= 2));
            else
            {
                foreach (var p in data.DesignPaths) paths.Add(Path(p, Color.Cyan));
                foreach (var p in data.ActualPaths) paths.Add(Path(p, Color.Orange));
            }
            // Text insertion points join the extent, so a sheet holding only texts still gets
            // fitted.
            var texts = data.HasDrawingObjectPreview ? data.DrawingTexts.Where(t => t != null && !string.IsNullOrWhiteSpace(t.Text)).ToList() : new List<SectionPreviewText>();
            var extent = paths.SelectMany(p => p.Points).Concat(texts.Select(t => new SectionPreviewPoint(t.X, t.Y))).ToList();
            if (extent.Count < 2) { Caption(g, rect, "Bu kesit için çizilebilir obje bulunamadı.", forPdf); return; }

            double minX = extent.Min(p => p.X), maxX = extent.Max(p => p.X), minY = extent.Min(p => p.Y), maxY = extent.Max(p => p.Y);
            // The 0.001 floor keeps a zero width or height from dividing by zero in the scale.
            double rangeX = Math.Max(maxX - minX, 0.001), rangeY = Math.Max(maxY - minY, 0.001);
            // On paper the margin is 10 mm at the given dpi (300 dpi gives about 118 px); on
            // screen it is a fixed 36 px.
            double margin = forPdf ? dpi * 10 / 25.4 : 36;
            // Uniform scale that fits the extent inside the margins, then multiplied by zoom,
            // which is floored at 0.01. Example: an 800x600 rect, margin 36 and a 100x50 extent
            // give min(7.28, 10.56) = 7.28 px per unit. Math.Max(1, ...) keeps the scale positive
            // when the rect is smaller than the margins.
            double scale = Math.Min(Math.Max(1, rect.Width - 2 * margin) / rangeX, Math.Max(1, rect.Height - 2 * margin) / rangeY) * Math.Max(0.01, zoom);
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            Func<SectionPreviewPoint, PointF> map = p => new PointF(
                (float)(rect.X + rect.Width / 2 + (p.X - cx) * scale + panX),
                (float)(rect.Y + rect.Height / 2 - (p.Y - cy) * scale + panY));

            foreach (var path in paths)
            {
                using (var pen = new Pen(Visible(Color.FromArgb(path.Argb), forPdf), Math.Max(1f, Math.Min(3.2f, path.Width))))
                {
                    PointF[] pts = path.Points.Select(map).ToArray();
                    g.DrawLines(pen, pts);
                    if (path.Closed && pts.Length >= 3) g.DrawLine(pen, pts[pts.Length - 1], pts[0]);
                }
            }
            foreach (var t in texts)
            {
                PointF pt = map(new SectionPreviewPoint(t.X, t.Y));
                // Text height in pixels is height times scale, clamped to 1..500 px; the 1e-6
                // floor turns a zero or negative height into the 1 px minimum.
                float em = (float)Math.Max(1.0, Math.Min(500.0, Math.Max(0.000001, t.Height) * scale));
                GraphicsState state = g.Save();
                try
                {
                    g.TranslateTransform(pt.X, pt.Y);
                    // Rotation is in radians counterclockwise; with screen Y pointing down, GDI+
                    // needs degrees with the sign flipped.
                    g.RotateTransform((float)(-t.Rotation * 180.0 / Math.PI));
                    using (var font = new Font(FontFamily.GenericSansSerif, em, FontStyle.Regular, GraphicsUnit.Pixel))
                    using (var brush = new SolidBrush(Visible(Color.FromArgb(t.Argb), forPdf)))
                        g.DrawString(t.Text, font, brush, 0f, -em * 0.82f);
                }
                finally { g.Restore(state); }
            }

            string title = (string.IsNullOrWhiteSpace(data.DisplayName) ? "KM " + data.Station.ToString("0.000") : data.DisplayName) +
                (string.IsNullOrWhiteSpace(data.TypeName) ? "" : "  |  " + data.TypeName);
            using (var font = new Font(FontFamily.GenericSansSerif, 9f))
            using (var brush = new SolidBrush(forPdf ? Color.Black : Color.Gainsboro))
                g.DrawString(title, font, brush, rect.X + 12f, rect.Y + 10f);
            // A dpi of zero or below falls back to 96 for the millimetre conversions.
            if (antet != null && antet.Enabled) DrawAntet(g, rect, antet, dpi <= 0 ? 96 : dpi, forPdf);
        }

        private static SectionPreviewPath Path(List<SectionPreviewPoint> points, Color color)
        {
            var path = new SectionPreviewPath { Argb = color.ToArgb(), Closed = true };
            path.Points.AddRange(points ?? new List<SectionPreviewPoint>());
            return path;
        }

        /// <summary>Colours that would vanish on the background become a neutral one; all are drawn opaque.</summary>
        private static Color Visible(Color c, bool onWhite)
        {
            // Luma is the plain channel average: (30, 30, 30) gives 30, under 45, so it turns
            // Gainsboro on the dark canvas. Fully transparent colours are replaced even on white.
            int luma = (c.R + c.G + c.B) / 3;
            if (c.A == 0 || (!onWhite && luma < 45)) return Color.Gainsboro;
            if (onWhite && luma > 225) return Color.Black;
            return Color.FromArgb(255, c.R, c.G, c.B);
        }

        private static void DrawAntet(Graphics g, RectangleF rect, TunelAntetSettings antet, double dpi, bool forPdf)
        {
            Func<double, float> mm = v => (float)(v * dpi / 25.4);
            if (antet.ShowCompanyName && !string.IsNullOrWhiteSpace(antet.CompanyName))
                using (var font = new Font(FontFamily.GenericSansSerif, (float)Math.Max(4, antet.CompanyFontPt), FontStyle.Bold))
                using (var brush = new SolidBrush(forPdf ? Color.Black : Color.White))
                    g.DrawString(antet.CompanyName, font, brush, rect.X + mm(antet.CompanyOffsetXmm), rect.Bottom - mm(antet.CompanyOffsetYmm) - font.GetHeight(g));
            if (!antet.ShowLogo) return;
            using (Image logo = TunelAntetSettingsStore.CreateLogoImage(antet))
            {
                if (logo == null) return;
                float w = mm(antet.LogoWidthMm), h = w * logo.Height / Math.Max(1, logo.Width);
                bool right = (antet.LogoPosition ?? "").StartsWith("Right", StringComparison.OrdinalIgnoreCase);
                bool top = (antet.LogoPosition ?? "").EndsWith("Top", StringComparison.OrdinalIgnoreCase);
                float x = right ? rect.Right - w - mm(antet.LogoOffsetXmm) : rect.X + mm(antet.LogoOffsetXmm);
                float y = top ? rect.Y + mm(antet.LogoOffsetYmm) : rect.Bottom - h - mm(antet.LogoOffsetYmm);
                g.DrawImage(logo, x, y, w, h);
            }
        }

        private static void Caption(Graphics g, RectangleF rect, string text, bool forPdf)
        {
            using (var font = new Font(FontFamily.GenericSansSerif, 10f))
            using (var brush = new SolidBrush(forPdf ? Color.Black : Color.Gainsboro))
                g.DrawString(text, font, brush, rect.X + 12f, rect.Y + rect.Height / 2);
        }
    }
}
