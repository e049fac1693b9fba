/*
 * Draws a square icon showing a page with a shadow and a folded corner, a globe with grid lines, a
 * green route ending at a red map marker, and a blue label reading KMZ. Every shape is placed on a
 * 100-unit design grid and multiplied by one scale factor, so the same layout fits any size from
 * 48 pixels up. Layers are painted back to front, so later shapes cover earlier ones.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace _valmeTia.KmzImportModulu.Quick
{
    internal static class KmzQuickButtonIcon
    {
        /// <summary>
        /// Returns a new size-by-size bitmap that the caller owns and must dispose, or null if any
        /// drawing step throws.
        /// </summary>
        internal static Image Create(int size)
        {
            // Sizes below 48 are raised to 48, so a request of 16 yields a 48 by 48 image.
            if (size < 48)
                size = 48;

            // The alpha channel of this format is needed by the transparent clear and by the
            // translucent shadow and meridian colours.
            Bitmap icon = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            try
            {
                using (Graphics graphics = Graphics.FromImage(icon))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                    // For size 64 the scale is 0.64, so the page rectangle below becomes 9.6, 3.2,
                    // 44.8 by 56.32 pixels.
                    float scale = size / 100.0f;

                    RectangleF pageRect = new RectangleF(15 * scale, 5 * scale, 70 * scale, 88 * scale);

                    // The shadow is the page shifted 3 units right and 4 down and is painted
                    // first, so the page hides all of it except a strip along its right and bottom
                    // edges.
                    using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(42, 0, 0, 0)))
                    {
                        graphics.FillRectangle(
                            shadowBrush,
                            pageRect.X + 3 * scale,
                            pageRect.Y + 4 * scale,
                            pageRect.Width,
                            pageRect.Height);
                    }

                    using (SolidBrush pageFillBrush = new SolidBrush(Color.FromArgb(250, 252, 255)))
                    using (Pen pagePen = new Pen(Color.FromArgb(44, 77, 112), 2.2f * scale))
                    {
                        graphics.FillRectangle(pageFillBrush, pageRect);
                        graphics.DrawRectangle(
                            pagePen,
                            pageRect.X,
                            pageRect.Y,
                            pageRect.Width,
                            pageRect.Height);
                    }

                    // The page's top-right corner is at 85, 5, so this triangle fills the 18-unit
                    // square just inside that corner.
                    PointF[] foldedCorner = new PointF[]
                    {
                        new PointF(67 * scale, 5 * scale),
                        new PointF(85 * scale, 23 * scale),
                        new PointF(67 * scale, 23 * scale)
                    };

                    using (SolidBrush foldBrush = new SolidBrush(Color.FromArgb(220, 233, 245)))
                    using (Pen foldPen = new Pen(Color.FromArgb(44, 77, 112), 1.7f * scale))
                    {
                        graphics.FillPolygon(foldBrush, foldedCorner);
                        // DrawLines does not close the shape, so only the diagonal and the bottom
                        // edge are outlined.
                        graphics.DrawLines(foldPen, foldedCorner);
                    }

                    RectangleF globeRect = new RectangleF(27 * scale, 20 * scale, 46 * scale, 38 * scale);

                    using (SolidBrush globeFillBrush = new SolidBrush(Color.FromArgb(225, 241, 252)))
                    using (Pen globePen = new Pen(Color.FromArgb(31, 111, 178), 2.1f * scale))
                    using (Pen meridianPen = new Pen(Color.FromArgb(80, 31, 111, 178), 1.1f * scale))
                    {
                        graphics.FillEllipse(globeFillBrush, globeRect);
                        graphics.DrawEllipse(globePen, globeRect);

                        // Both arcs use an ellipse inset 10 units on each side; starting at 90 and
                        // at 270 degrees with 180-degree sweeps, they trace its left and right
                        // halves.
                        graphics.DrawArc(
                            meridianPen,
                            globeRect.X + 10 * scale,
                            globeRect.Y,
                            globeRect.Width - 20 * scale,
                            globeRect.Height,
                            90,
                            180);

                        graphics.DrawArc(
                            meridianPen,
                            globeRect.X + 10 * scale,
                            globeRect.Y,
                            globeRect.Width - 20 * scale,
                            globeRect.Height,
                            270,
                            180);

                        // A full ellipse inset 8 units top and bottom, spanning y 28 to 50, forms
                        // the latitude band.
                        graphics.DrawArc(
                            meridianPen,
                            globeRect.X,
                            globeRect.Y + 8 * scale,
                            globeRect.Width,
                            globeRect.Height - 16 * scale,
                            0,
                            360);
                    }

                    using (Pen movementPen = new Pen(Color.FromArgb(39, 147, 94), 3.0f * scale))
                    {
                        movementPen.StartCap = LineCap.Round;
                        movementPen.EndCap = LineCap.Round;

                        // The route ends at 65, 30, beside the marker centre at 64.5, 28.5, so the
                        // marker drawn next covers its end.
                        PointF[] route = new PointF[]
                        {
                            new PointF(32 * scale, 48 * scale),
                            new PointF(42 * scale, 39 * scale),
                            new PointF(51 * scale, 44 * scale),
                            new PointF(65 * scale, 30 * scale)
                        };

                        graphics.DrawLines(movementPen, route);
                    }

                    using (SolidBrush markerFillBrush = new SolidBrush(Color.FromArgb(224, 72, 65)))
                    using (Pen markerPen = new Pen(Color.FromArgb(166, 48, 43), 1.3f * scale))
                    {
                        graphics.FillEllipse(
                            markerFillBrush,
                            59 * scale,
                            23 * scale,
                            11 * scale,
                            11 * scale);

                        graphics.DrawEllipse(
                            markerPen,
                            59 * scale,
                            23 * scale,
                            11 * scale,
                            11 * scale);

                        // The tail's top edge at y 31 lies inside the circle and its tip points
                        // down to y 39; it is filled after the outline, so it hides the lower part
                        // of the circle's border and has no outline itself.
                        PointF[] markerTail = new PointF[]
                        {
                            new PointF(61 * scale, 31 * scale),
                            new PointF(68 * scale, 31 * scale),
                            new PointF(64.5f * scale, 39 * scale)
                        };

                        graphics.FillPolygon(markerFillBrush, markerTail);
                    }

                    RectangleF labelRect = new RectangleF(23 * scale, 66 * scale, 54 * scale, 19 * scale);

                    using (SolidBrush labelBrush = new SolidBrush(Color.FromArgb(42, 91, 142)))
                    using (Pen labelPen = new Pen(Color.FromArgb(27, 65, 102), 1.2f * scale))
                    {
                        graphics.FillRectangle(labelBrush, labelRect);
                        graphics.DrawRectangle(
                            labelPen,
                            labelRect.X,
                            labelRect.Y,
                            labelRect.Width,
                            labelRect.Height);
                    }

                    // Pixel units size the font to the bitmap, not to screen DPI; at size 48 it is
                    // 13.5 × 0.48 = 6.48 pixels.
                    using (Font labelFont = new Font(
                        SystemFonts.MessageBoxFont.FontFamily,
                        13.5f * scale,
                        FontStyle.Bold,
                        GraphicsUnit.Pixel))
                    using (SolidBrush textBrush = new SolidBrush(Color.White))
                    using (StringFormat format = new StringFormat())
                    {
                        format.Alignment = StringAlignment.Center;
                        format.LineAlignment = StringAlignment.Center;

                        graphics.DrawString(
                            "KMZ",
                            labelFont,
                            textBrush,
                            labelRect,
                            format);
                    }
                }

                return icon;
            }
            catch
            {
                // The partly drawn bitmap is released here, so callers get null rather than a
                // half-drawn image.
                icon.Dispose();
                return null;
            }
        }
    }
}
