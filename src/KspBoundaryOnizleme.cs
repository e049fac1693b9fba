/*
 * Previews the boundary loops of a surface topology result in a dialog whose only content is a
 * canvas that fits every loop into the window with one shared scale. Holes are outlined in orange
 * and outer loops in green, and a text line at the top left gives the outer, hole and intersection
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// KSP yüzey sınırı halkalarını AutoCAD çizimine çizmeden önizler.
    /// </summary>
    internal sealed class KspBoundaryOnizlemeForm : Form
    {
        public KspBoundaryOnizlemeForm(KspSurfaceTopologyResult topology)
        {
            Text = "KSP Yüzey Sınırı Önizleme";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(800, 560);
            ClientSize = new Size(1000, 680);
            ShowInTaskbar = false;
            // The canvas fills the client area, so resizing the dialog resizes and repaints the
            // plot; the topology is passed on as given and may be null.
            Controls.Add(new BoundaryCanvas(topology) { Dock = DockStyle.Fill });
        }

        private sealed class BoundaryCanvas : Panel
        {
            private readonly KspSurfaceTopologyResult _topology;

            public BoundaryCanvas(KspSurfaceTopologyResult topology)
            {
                _topology = topology;
                BackColor = Color.White;
                DoubleBuffered = true;
                // ResizeRedraw makes every resize repaint the whole panel, which the fit-to-window
                // scale in OnPaint depends on.
                ResizeRedraw = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (_topology == null || _topology.Loops.Count == 0) return;

                // Bounds come from the points of all loops together, so every loop shares one
                // scale and origin; below three points in total nothing is drawn.
                List<KtbPoint2> all = _topology.Loops.SelectMany(x => x.Points).ToList();
                if (all.Count < 3) return;
                double minX = all.Min(x => x.X), maxX = all.Max(x => x.X);
                double minY = all.Min(x => x.Y), maxY = all.Max(x => x.Y);
                // The 1e-6 floor keeps the division finite when all points share one X or one Y.
                double width = Math.Max(1e-6, maxX - minX), height = Math.Max(1e-6, maxY - minY);
                float pad = 40f;
                float viewWidth = Math.Max(10f, ClientSize.Width - 2f * pad);
                float viewHeight = Math.Max(10f, ClientSize.Height - 2f * pad);
                // One scale for both axes keeps shapes undistorted: a 1000 x 680 client gives a
                // 920 x 600 view, and data 460 wide and 100 tall gives min(2, 6) = 2.
                double scale = Math.Min(viewWidth / width, viewHeight / height);
                // Screen Y grows downward, so Y is measured up from the bottom pad; the minimum
                // corner lands at (40, height - 40).
                Func<KtbPoint2, PointF> map = p => new PointF(pad + (float)((p.X - minX) * scale), ClientSize.Height - pad - (float)((p.Y - minY) * scale));

                foreach (KspBoundaryLoop loop in _topology.Loops)
                {
                    // Loops under three points are skipped here, though their points still count
                    // in the bounds above.
                    if (loop.Points.Count < 3) continue;
                    PointF[] poly = loop.Points.Select(map).ToArray();
                    using (Pen pen = new Pen(loop.IsHole ? Color.DarkOrange : Color.DarkGreen, 2f))
                        e.Graphics.DrawPolygon(pen, poly);
                }

                string summary = "Dış halka: " + _topology.OuterLoops.Count() + " | İç boşluk: " + _topology.HoleLoops.Count() + " | Kesişim: " + _topology.BoundaryIntersectionVertexCount;
                e.Graphics.DrawString(summary, Font, Brushes.Black, 12, 12);
            }
        }
    }

    internal sealed class KspBoundaryLoop
    {
        public readonly List<KtbPoint2> Points = new List<KtbPoint2>();
        public double SignedArea;
        /// <summary>
        /// Only the sign of SignedArea is used: a negative area marks the loop as a hole.
        /// </summary>
        public bool IsHole { get { return SignedArea < 0.0; } }
    }
}
