/*
 * A WinForms panel that draws a map image scaled to fit its client area and lets the user hover
 * over and click one of seven central-meridian bands. Each meridian is a straight line between a
 * calibrated top point and bottom point in source-image pixels, so its X can be found at any image
 * row. Each band's edges are the midpoints between neighbouring meridians. Mouse positions are
 * mapped from display pixels to source pixels through GetImageRect, matched to the horizontally
 * nearest meridian, and stored as hover or selection state. OnPaint then draws the orange hover
 * band, the blue selected band with its dashed red meridian, and a caption.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    internal sealed class TurkiyeMeridianMapPanel : Panel
    {
        /// <summary>
        /// Index i here pairs with index i of MeridianTopPoints and MeridianBottomPoints, so all
        /// three arrays must keep the same length and order; the setter check accepts exactly these
        /// seven values.
        /// </summary>
        private static readonly int[] CentralMeridians = { 27, 30, 33, 36, 39, 42, 45 };

        /// <summary>
        /// Source-image pixel coordinates (.jpg pixel coordinates, top-left = 0,0)
        /// for each central meridian. Edit these values until the node lines pass
        /// exactly through the Turkey border meridian tips.
        /// </summary>
        private static readonly PointF[] MeridianTopPoints =
        {
            new PointF(152f, 1f),
            new PointF(464f, 1f),
            new PointF(765f, 2f),
            new PointF(1080f, 0f),
            new PointF(1397f, 1f),
            new PointF(1703f, 2f),
            new PointF(2031f, 0f)
        };

        /// <summary>
        /// Lower ends of the meridian lines, in the same source-pixel space as the top points;
        /// where an entry ends above the last image row, GetMeridianXAtY extends the line past it.
        /// </summary>
        private static readonly PointF[] MeridianBottomPoints =
        {
            new PointF(60f, 974f),
            new PointF(412f, 974f),
            new PointF(753f, 974f),
            new PointF(1090f, 972f),
            new PointF(1423f, 974f),
            new PointF(1767f, 975f),
            new PointF(2092f, 777f)
        };

        /// <summary>
        /// Disposed together with the panel in Dispose(bool), so the image passed to the
        /// constructor becomes unusable once the panel is disposed.
        /// </summary>
        private readonly Image baseMap;

        private int selectedCentralMeridian = 27;
        private bool hasSelection = true;

        /// <summary>
        /// Only meaningful while hasHover is true; OnPaint ignores it otherwise.
        /// </summary>
        private int hoverCentralMeridian = 27;
        private bool hasHover = false;

        /// <summary>
        /// Raised on every click inside the map, even if the value is unchanged, and only after the
        /// selection has been updated.
        /// </summary>
        public event Action<int> CentralMeridianSelected;
        /// <summary>
        /// Raised only when the hovered band changes, not on every mouse move.
        /// </summary>
        public event Action<int> CentralMeridianHovered;

        public int SelectedCentralMeridian
        {
            // Still returns the last valid value after ClearSelection, even though nothing is
            // drawn for it.
            get => selectedCentralMeridian;
            set
            {
                // An invalid value clears the selection instead of throwing; for example, 31 gives
                // 31 % 3 = 1, so nothing is highlighted and the getter still returns the previous
                // value.
                if (value < 27 || value > 45 || value % 3 != 0)
                {
                    ClearSelection();
                    return;
                }

                selectedCentralMeridian = value;
                hasSelection = true;
                Invalidate();
            }
        }

        public void ClearSelection()
        {
            hasSelection = false;
            Invalidate();
        }

        public TurkiyeMeridianMapPanel(Image mapImage)
        {
            if (mapImage == null)
                throw new Exception("Türkiye haritası görseli alınamadı.");

            baseMap = mapImage;
            // Runs at construction, so an image too small for the calibration points fails here
            // rather than during painting.
            ValidateCalibrationAgainstImage();

            // Hover causes frequent Invalidate calls, and the image rectangle depends on the
            // client size, so the whole panel is repainted on every resize.
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = SystemColors.Window;
            Cursor = Cursors.Hand;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                baseMap?.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            RectangleF imageRect = GetImageRect();

            // Leaving the map margins without leaving the panel also clears the hover; a repaint
            // is requested only if a hover band was visible.
            if (!imageRect.Contains(e.Location))
            {
                if (hasHover)
                {
                    hasHover = false;
                    Invalidate();
                }

                return;
            }

            PointF sourcePoint = DisplayPointToSourcePoint(e.Location, imageRect);

            // Distance is measured horizontally at the cursor's own row, so slanted meridians are
            // matched correctly.
            int nearestIndex = GetNearestMeridianIndex(
                sourcePoint.X,
                sourcePoint.Y
            );

            int centralMeridian = CentralMeridians[nearestIndex];

            // Computed before the fields are overwritten; otherwise a change could never be
            // detected.
            bool changed = !hasHover || hoverCentralMeridian != centralMeridian;

            hoverCentralMeridian = centralMeridian;
            hasHover = true;

            if (changed)
            {
                Invalidate();
                CentralMeridianHovered?.Invoke(centralMeridian);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            if (!hasHover) return;

            hasHover = false;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);

            RectangleF imageRect = GetImageRect();

            // Clicks in the margins around the image are ignored.
            if (!imageRect.Contains(e.Location)) return;

            PointF sourcePoint = DisplayPointToSourcePoint(e.Location, imageRect);

            int nearestIndex = GetNearestMeridianIndex(
                sourcePoint.X,
                sourcePoint.Y
            );

            int clickedCentralMeridian = CentralMeridians[nearestIndex];

            // Goes through the setter, which always accepts this value because it comes from
            // CentralMeridians.
            SelectedCentralMeridian = clickedCentralMeridian;
            CentralMeridianSelected?.Invoke(clickedCentralMeridian);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

            RectangleF imageRect = GetImageRect();

            // Guards against the empty rectangle that GetImageRect returns when there is no image.
            if (imageRect.Width <= 0 || imageRect.Height <= 0) return;

            e.Graphics.DrawImage(baseMap, imageRect);

            // The hover band is drawn first, so the selected band is painted over it when both are
            // the same band.
            if (hasHover)
            {
                DrawHoverBand(e.Graphics, imageRect, hoverCentralMeridian);
            }

            if (!hasSelection)
            {
                return;
            }

            int selectedIndex = GetCentralMeridianIndex(selectedCentralMeridian);

            // Corners are taken at the first and last image rows. Band edges are straight lines
            // because meridians are linear in Y, so four corners describe the band exactly.
            float surfaceY = 0f;
            float baseY = baseMap.Height - 1f;

            float selectedTopLeftX = GetBandLeftX(selectedIndex, surfaceY);
            float selectedTopRightX = GetBandRightX(selectedIndex, surfaceY);
            float selectedBottomLeftX = GetBandLeftX(selectedIndex, baseY);
            float selectedBottomRightX = GetBandRightX(selectedIndex, baseY);

            PointF topLeft = SourcePointToDisplayPoint(
                new PointF(selectedTopLeftX, surfaceY),
                imageRect);

            PointF topRight = SourcePointToDisplayPoint(
                new PointF(selectedTopRightX, surfaceY),
                imageRect);

            PointF bottomLeft = SourcePointToDisplayPoint(
                new PointF(selectedBottomLeftX, baseY),
                imageRect);

            PointF bottomRight = SourcePointToDisplayPoint(
                new PointF(selectedBottomRightX, baseY),
                imageRect);

            // The corners are ordered around the band so the polygon does not cross itself.
            PointF[] bandPolygon =
            {
                topLeft,
                topRight,
                bottomRight,
                bottomLeft
            };

            // The first and last bands can extend past the image, for example to X = -4 at the
            // top. The clip keeps them out of the margins, and Restore lifts the clip before the
            // caption is drawn.
            GraphicsState oldState = e.Graphics.Save();
            e.Graphics.SetClip(imageRect);

            using (SolidBrush selectedBrush = new SolidBrush(Color.FromArgb(55, 0, 120, 215)))
            {
                e.Graphics.FillPolygon(selectedBrush, bandPolygon);
            }

            using (Pen selectedLinePen = new Pen(Color.FromArgb(170, 0, 90, 190), 2f))
            {
                // Only the two side edges are outlined here, whereas the hover band outlines all
                // four sides.
                e.Graphics.DrawLine(selectedLinePen, topLeft, bottomLeft);
                e.Graphics.DrawLine(selectedLinePen, topRight, bottomRight);
            }

            float selectedTopMeridianX = GetMeridianXAtY(selectedIndex, surfaceY);
            float selectedBottomMeridianX = GetMeridianXAtY(selectedIndex, baseY);

            PointF selectedTopPoint = SourcePointToDisplayPoint(
                new PointF(selectedTopMeridianX, surfaceY),
                imageRect);

            PointF selectedBottomPoint = SourcePointToDisplayPoint(
                new PointF(selectedBottomMeridianX, baseY),
                imageRect);

            using (Pen selectedMeridianPen = new Pen(Color.FromArgb(220, 220, 30, 30), 2f))
            {
                selectedMeridianPen.DashStyle = DashStyle.Dash;

                e.Graphics.DrawLine(
                    selectedMeridianPen,
                    selectedTopPoint,
                    selectedBottomPoint);
            }

            e.Graphics.Restore(oldState);

            string text = "Seçili dilim orta meridyeni: " +
                          selectedCentralMeridian + "°";

            // Lies in the bottom strip that GetImageRect leaves free. The image ends at least 36
            // px above the bottom edge, and this 22 px box starts 27 px above it.
            RectangleF textRect = new RectangleF(
                8,
                ClientSize.Height - 27,
                Math.Max(1, ClientSize.Width - 16),
                22);

            using (SolidBrush textBackgroundBrush =
                   new SolidBrush(Color.FromArgb(170, Color.White)))
            {
                e.Graphics.FillRectangle(textBackgroundBrush, textRect);
            }

            using (StringFormat stringFormat = new StringFormat())
            {
                stringFormat.Alignment = StringAlignment.Center;
                stringFormat.LineAlignment = StringAlignment.Center;

                e.Graphics.DrawString(
                    text,
                    Font,
                    SystemBrushes.ControlText,
                    textRect,
                    stringFormat);
            }
        }

        /// <summary>
        /// Draws the same four-corner band as the selection, clipped to the image, with a
        /// translucent orange fill and a full outline.
        /// </summary>
        private void DrawHoverBand(
            Graphics graphics,
            RectangleF imageRect,
            int centralMeridian)
        {
            int bandIndex = GetCentralMeridianIndex(centralMeridian);

            float surfaceY = 0f;
            float baseY = baseMap.Height - 1f;

            PointF topLeft = SourcePointToDisplayPoint(
                new PointF(GetBandLeftX(bandIndex, surfaceY), surfaceY),
                imageRect);

            PointF topRight = SourcePointToDisplayPoint(
                new PointF(GetBandRightX(bandIndex, surfaceY), surfaceY),
                imageRect);

            PointF bottomLeft = SourcePointToDisplayPoint(
                new PointF(GetBandLeftX(bandIndex, baseY), baseY),
                imageRect);

            PointF bottomRight = SourcePointToDisplayPoint(
                new PointF(GetBandRightX(bandIndex, baseY), baseY),
                imageRect);

            PointF[] bandPolygon =
            {
                topLeft,
                topRight,
                bottomRight,
                bottomLeft
            };

            GraphicsState oldState = graphics.Save();
            graphics.SetClip(imageRect);

            using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(42, 255, 165, 0)))
            {
                graphics.FillPolygon(fillBrush, bandPolygon);
            }

            using (Pen outlinePen = new Pen(Color.FromArgb(210, 230, 125, 0), 1.5f))
            {
                graphics.DrawPolygon(outlinePen, bandPolygon);
            }

            graphics.Restore(oldState);
        }

        /// <summary>
        /// Fits the image inside 8 px margins plus a 28 px caption strip, keeping its aspect ratio,
        /// and centres it. For example, a 2100×1000 image in an 816×544 client has 800×500
        /// available; the scale is min(0.381, 0.5) = 0.381, giving 800×381 at x = 8, y ≈ 67.5.
        /// </summary>
        private RectangleF GetImageRect()
        {
            if (baseMap == null) return RectangleF.Empty;

            float availableWidth = Math.Max(1, ClientSize.Width - 16);
            float availableHeight = Math.Max(1, ClientSize.Height - 28 - 16);

            float scale = Math.Min(
                availableWidth / baseMap.Width,
                availableHeight / baseMap.Height
            );

            float drawWidth = baseMap.Width * scale;
            float drawHeight = baseMap.Height * scale;

            float x = 8 + (availableWidth - drawWidth) / 2f;
            float y = 8 + (availableHeight - drawHeight) / 2f;

            return new RectangleF(x, y, drawWidth, drawHeight);
        }

        /// <summary>
        /// Checks only the largest X and Y over both calibration arrays; any point lying outside
        /// the image throws a message with both sizes.
        /// </summary>
        private void ValidateCalibrationAgainstImage()
        {
            float maxX = MeridianTopPoints
                .Concat(MeridianBottomPoints)
                .Max(p => p.X);

            float maxY = MeridianTopPoints
                .Concat(MeridianBottomPoints)
                .Max(p => p.Y);

            if (maxX >= baseMap.Width || maxY >= baseMap.Height)
            {
                throw new Exception(
                    "Meridyen kalibrasyon koordinatları mevcut harita görselinin boyutlarıyla uyumlu değil.\n\n" +
                    "Harita boyutu: " + baseMap.Width + " × " + baseMap.Height + "\n\n" +
                    "Kalibrasyon maksimum pikseli: X=" + maxX + " Y=" + maxY
                );
            }
        }

        /// <summary>
        /// Linearly interpolates, or extrapolates beyond the two points, along the calibrated line.
        /// For index 6 at Y = 388.5, t = 388.5 / 777 = 0.5, so X = 2031 + 61 × 0.5 = 2061.5. A
        /// near-zero height returns the top X, so there is no division by zero.
        /// </summary>
        private static float GetMeridianXAtY(int meridianIndex, float sourceY)
        {
            PointF topPoint = MeridianTopPoints[meridianIndex];
            PointF bottomPoint = MeridianBottomPoints[meridianIndex];

            float deltaY = bottomPoint.Y - topPoint.Y;

            if (Math.Abs(deltaY) < 0.0001f)
            {
                return topPoint.X;
            }

            float t = (sourceY - topPoint.Y) / deltaY;

            return topPoint.X + (bottomPoint.X - topPoint.X) * t;
        }

        /// <summary>
        /// Because the comparison is strict, a tie goes to the lower index.
        /// </summary>
        private static int GetNearestMeridianIndex(float sourceX, float sourceY)
        {
            int nearestIndex = 0;
            float nearestDistance = float.MaxValue;

            for (int i = 0; i < CentralMeridians.Length; i++)
            {
                float meridianX = GetMeridianXAtY(i, sourceY);
                float distance = Math.Abs(sourceX - meridianX);

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = i;
                }
            }

            return nearestIndex;
        }

        /// <summary>
        /// An unknown value falls back to index 0, so the 27° band would be drawn.
        /// </summary>
        private static int GetCentralMeridianIndex(int centralMeridian)
        {
            for (int i = 0; i < CentralMeridians.Length; i++)
            {
                if (CentralMeridians[i] == centralMeridian)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// A band's left edge is halfway to the previous meridian, and the first band mirrors half
        /// the spacing outward. At Y = 0, index 1 gives (152 + 464) / 2 = 308, and index 0 gives
        /// 152 - 312 / 2 = -4.
        /// </summary>
        private static float GetBandLeftX(int meridianIndex, float sourceY)
        {
            float currentX = GetMeridianXAtY(meridianIndex, sourceY);

            if (meridianIndex == 0)
            {
                float nextX = GetMeridianXAtY(meridianIndex + 1, sourceY);
                return currentX - (nextX - currentX) / 2f;
            }

            float previousX = GetMeridianXAtY(meridianIndex - 1, sourceY);
            return (previousX + currentX) / 2f;
        }

        /// <summary>
        /// Mirror of GetBandLeftX: the last band extends half the previous spacing to the right, so
        /// at Y = 0 it gives 2031 + (2031 - 1397) / 2 = 2348.
        /// </summary>
        private static float GetBandRightX(int meridianIndex, float sourceY)
        {
            float currentX = GetMeridianXAtY(meridianIndex, sourceY);

            if (meridianIndex == CentralMeridians.Length - 1)
            {
                float previousX = GetMeridianXAtY(meridianIndex - 1, sourceY);
                return currentX + (currentX - previousX) / 2f;
            }

            float nextX = GetMeridianXAtY(meridianIndex + 1, sourceY);
            return (currentX + nextX) / 2f;
        }

        /// <summary>
        /// Inverse of SourcePointToDisplayPoint; both callers check imageRect.Contains first, so
        /// the width and height divided by here are positive.
        /// </summary>
        private PointF DisplayPointToSourcePoint(Point displayPoint, RectangleF imageRect)
        {
            // Display point to source image point
            float sourceX = (displayPoint.X - imageRect.Left) / imageRect.Width * baseMap.Width;
            float sourceY = (displayPoint.Y - imageRect.Top) / imageRect.Height * baseMap.Height;

            return new PointF(sourceX, sourceY);
        }

        /// <summary>
        /// Scales a source pixel by the ratio between imageRect and the image size, then offsets it
        /// by the rectangle's top-left corner.
        /// </summary>
        private PointF SourcePointToDisplayPoint(PointF sourcePoint, RectangleF imageRect)
        {
            // Source image point to display point
            float displayX = imageRect.Left + (sourcePoint.X / baseMap.Width) * imageRect.Width;
            float displayY = imageRect.Top + (sourcePoint.Y / baseMap.Height) * imageRect.Height;

            return new PointF(displayX, displayY);
        }
    }
}
