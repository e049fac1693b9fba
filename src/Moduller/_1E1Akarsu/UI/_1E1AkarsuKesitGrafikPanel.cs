/*
 * Draws a cross-section profile and lets the user drag three vertical markers: left bank (Sol),
 * thalweg (Talveg) and right bank (Sag). Setting Kesit copies the section's effective offsets into
 * SolOffset, TalvegOffset and SagOffset and repaints, and after that the panel works only on those
 * three properties. OnPaint and OffsetFromPixel map offsets to pixels across the same padded plot
 * rectangle, so a click lands on the value drawn under it. A drag starts in OnMouseDown, changes
 * one offset on each OnMouseMove while raising DegerDegisti, and ends in OnMouseUp.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.UI
{
    /// <summary>
    /// Hidraulik kesit çizim ve sol kıyı / talveg / sağ kıyı offset düzenleme paneli.
    /// </summary>
    internal sealed class _1E1AkarsuKesitGrafikPanel : Control
    {
        private _1E1AkarsuKesiti _kesit;
        /// <summary>
        /// OnMouseMove does nothing while this is 0, and OnMouseDown sets it to a non-zero marker
        /// only when the pointer is close enough to grab one.
        /// </summary>
        private int _drag = 0; // 1 sol, 2 talveg, 3 sağ
        /// <summary>
        /// Margins around the plot rectangle: the left margin holds the elevation labels drawn at x
        /// = 3 and the bottom margin holds the offset labels drawn below the frame. OffsetFromPixel
        /// uses the same left and right margins.
        /// </summary>
        private readonly Padding _pad = new Padding(48, 18, 22, 34);

        public event EventHandler DegerDegisti;

        public double SolOffset { get; set; }
        public double TalvegOffset { get; set; }
        public double SagOffset { get; set; }

        public _1E1AkarsuKesiti Kesit
        {
            get { return _kesit; }
            set
            {
                // A null section is accepted: the three offsets keep their previous values and
                // OnPaint draws nothing.
                _kesit = value;
                if (_kesit != null)
                {
                    SolOffset = _kesit.EtkinSolKiyiOffset;
                    TalvegOffset = _kesit.EtkinTalvegOffset;
                    SagOffset = _kesit.EtkinSagKiyiOffset;
                }
                Invalidate();
            }
        }

        public _1E1AkarsuKesitGrafikPanel()
        {
            // Double buffering prevents flicker, since every mouse move during a drag calls
            // Invalidate.
            DoubleBuffered = true;
            BackColor = SystemColors.Window;
            MinimumSize = new Size(320, 180);
            Cursor = Cursors.Cross;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_kesit == null) return;

            // Only surface points with a real elevation are drawn, sorted by offset so the
            // polyline runs from left to right.
            var pts = _kesit.Noktalar.Where(x => x.Yuzeyde && !double.IsNaN(x.Kot)).OrderBy(x => x.Offset).ToList();
            if (pts.Count < 2) return;

            double minX = pts.Min(x => x.Offset), maxX = pts.Max(x => x.Offset);
            double minZ = pts.Min(x => x.Kot), maxZ = pts.Max(x => x.Kot);
            // A zero-width or perfectly flat profile would divide by zero in sx or sy, so nothing
            // is drawn.
            if (maxX - minX < 1e-9 || maxZ - minZ < 1e-9) return;
            // The vertical margin is 8% of the elevation range but at least 0.5: a 10 m range gets
            // 0.8 above and below, a 2 m range gets 0.5.
            double pad = Math.Max(0.5, (maxZ - minZ) * 0.08);
            minZ -= pad; maxZ += pad;

            var r = new Rectangle(_pad.Left, _pad.Top, Math.Max(10, Width - _pad.Left - _pad.Right), Math.Max(10, Height - _pad.Top - _pad.Bottom));
            Func<double, float> sx = off => (float)(r.Left + (off - minX) / (maxX - minX) * r.Width);
            // Screen y grows downward, so the scaled elevation is subtracted from r.Bottom: minZ
            // maps to the bottom edge and maxZ to the top edge.
            Func<double, float> sy = z => (float)(r.Bottom - (z - minZ) / (maxZ - minZ) * r.Height);

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var border = new Pen(SystemColors.ControlDark, 1)) e.Graphics.DrawRectangle(border, r);
            var poly = pts.Select(p => new PointF(sx(p.Offset), sy(p.Kot))).ToArray();
            using (var line = new Pen(Color.FromArgb(55, 85, 55), 2)) e.Graphics.DrawLines(line, poly);

            // The markers use the same sx as the profile, so an offset outside minX..maxX is drawn
            // outside the frame.
            DrawMarker(e.Graphics, sx(SolOffset), r, "Sol kıyı", Color.Firebrick);
            DrawMarker(e.Graphics, sx(TalvegOffset), r, "Talveg", Color.RoyalBlue);
            DrawMarker(e.Graphics, sx(SagOffset), r, "Sağ kıyı", Color.Firebrick);

            using (var font = new Font("Segoe UI", 8))
            using (var brush = new SolidBrush(SystemColors.ControlText))
            {
                e.Graphics.DrawString(minX.ToString("0.0"), font, brush, r.Left - 6, r.Bottom + 7);
                SizeF s = e.Graphics.MeasureString(maxX.ToString("0.0"), font);
                e.Graphics.DrawString(maxX.ToString("0.0"), font, brush, r.Right - s.Width + 5, r.Bottom + 7);
                e.Graphics.DrawString(maxZ.ToString("0.00"), font, brush, 3, r.Top - 4);
                e.Graphics.DrawString(minZ.ToString("0.00"), font, brush, 3, r.Bottom - 8);
            }
        }

        private static void DrawMarker(Graphics g, float x, Rectangle r, string text, Color color)
        {
            using (var pen = new Pen(color, 2))
            using (var brush = new SolidBrush(color))
            using (var font = new Font("Segoe UI", 8, FontStyle.Bold))
            {
                g.DrawLine(pen, x, r.Top, x, r.Bottom);
                SizeF s = g.MeasureString(text, font);
                // Centres the label on the line but keeps it inside the frame. With r.Left at 48
                // and a label 40 px wide, a marker at x = 50 gets its label at 48, not 30.
                float tx = Math.Max(r.Left, Math.Min(r.Right - s.Width, x - s.Width / 2));
                g.DrawString(text, font, brush, tx, r.Top + 3);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (_kesit == null || e.Button != MouseButtons.Left) return;
            double off = OffsetFromPixel(e.X);
            double dSol = Math.Abs(off - SolOffset), dTal = Math.Abs(off - TalvegOffset), dSag = Math.Abs(off - SagOffset);
            // A marker can be grabbed only within 3% of the offset span from the pointer: for a 50
            // m span that is 1.5 m.
            double span = VisibleOffsetSpan(); double tol = span * 0.03;
            _drag = 0;
            double min = Math.Min(dSol, Math.Min(dTal, dSag));
            if (min <= tol)
            {
                // When distances are equal, the left bank wins over the thalweg and the thalweg
                // wins over the right bank.
                if (min == dSol) _drag = 1; else if (min == dTal) _drag = 2; else _drag = 3;
                // Capturing the mouse keeps move and up events arriving when the pointer leaves
                // the control during a drag.
                Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_drag == 0) return;
            double off = OffsetFromPixel(e.X);
            // Each marker stays at least 0.001 from its neighbour, so left bank < thalweg < right
            // bank holds. Only the thalweg is bounded on both sides; each bank is bounded only
            // toward the thalweg.
            if (_drag == 1) SolOffset = Math.Min(off, TalvegOffset - 0.001);
            else if (_drag == 2) TalvegOffset = Math.Max(SolOffset + 0.001, Math.Min(off, SagOffset - 0.001));
            else if (_drag == 3) SagOffset = Math.Max(off, TalvegOffset + 0.001);
            Invalidate();
            // Listeners are notified on every move of a drag, not only on release.
            DegerDegisti?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _drag = 0; Capture = false;
        }

        private double OffsetFromPixel(int px)
        {
            if (_kesit == null) return 0;
            // As in OnPaint, points with a NaN elevation are excluded here.
            var pts = _kesit.Noktalar.Where(x => x.Yuzeyde && !double.IsNaN(x.Kot)).ToList();
            if (pts.Count == 0) return 0;
            double minX = pts.Min(x => x.Offset), maxX = pts.Max(x => x.Offset);
            int left = _pad.Left;
            int width = Math.Max(10, Width - _pad.Left - _pad.Right);
            // This is the inverse of sx in OnPaint. A pixel at the left margin gives minX, and t
            // is clamped so a pixel outside the plot still yields a value within minX..maxX. With
            // a width of 250, px = 173 gives t = 0.5.
            double t = (px - left) / (double)width;
            if (t < 0) t = 0; if (t > 1) t = 1;
            return minX + t * (maxX - minX);
        }

        private double VisibleOffsetSpan()
        {
            // Returns 1 when there is no section or no points, so the grab tolerance stays
            // positive. Otherwise the result is never below 0.001.
            if (_kesit == null || _kesit.Noktalar.Count == 0) return 1;
            double minX = _kesit.Noktalar.Min(x => x.Offset);
            double maxX = _kesit.Noktalar.Max(x => x.Offset);
            return Math.Max(0.001, maxX - minX);
        }
    }
}
