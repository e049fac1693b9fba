/*
 * Draws a scaled, outline-only preview of a culvert cross-section in the control's client area, or
 * a grey placeholder message when no usable section is set. Painting first builds the loops to
 * show: one outer and one inner circle per circular element for steel pipe sections, or the
 * section's own outer and void loops otherwise. Every loop is turned into a polyline by
 * SampleLoop, which expands bulged edges into short arc steps. The combined extents of those
 * points set one uniform scale, and the loops, a dashed axis line and an invert marker are then
 * drawn with it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.MenfezModulu.Core;

namespace _valmeTia.MenfezModulu.UI.Controls
{
    public sealed class CulvertSectionPreviewControl : Control
    {
        /// <summary>
        /// Setting this property does not trigger a repaint by itself; the control shows whatever
        /// Section holds at its next paint.
        /// </summary>
        public CulvertSectionDefinition Section { get; set; }
        public CulvertSectionPreviewControl()
        {
            DoubleBuffered = true;
            MinimumSize = new Size(360, 220);
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Window;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A section needs an outer loop with at least two vertices to be drawn; anything less
            // shows only the centred placeholder text.
            if (Section == null || Section.OuterLoop == null || Section.OuterLoop.Vertices.Count < 2)
            {
                TextRenderer.DrawText(e.Graphics, "Kesit seçilmedi", Font, ClientRectangle, SystemColors.GrayText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            var displayLoops = BuildDisplayLoops(Section);
            var sampled = displayLoops.SelectMany(SampleLoop).ToList();
            if (sampled.Count == 0) return;
            // The extents come from the sampled points, not the raw vertices, so arcs that bulge
            // past their end vertices still fit inside the view.
            double minX = sampled.Min(v => v.X), maxX = sampled.Max(v => v.X), minY = sampled.Min(v => v.Y), maxY = sampled.Max(v => v.Y);
            // Twenty pixels of margin on each side leave 40 pixels less to fill, and the 1e-9
            // floor keeps a zero-width or zero-height section from dividing by zero.
            double sx = (ClientSize.Width - 40.0) / Math.Max(1e-9, maxX - minX);
            double sy = (ClientSize.Height - 40.0) / Math.Max(1e-9, maxY - minY);
            // The smaller of the two factors is used on both axes so the shape keeps its
            // proportions. For example, a section 4 m wide and 2 m high in a 400 by 240 client
            // gives sx = 360 / 4 = 90 and sy = 200 / 2 = 100, so the scale is 90 pixels per metre.
            double scale = Math.Min(sx, sy);
            // Screen Y grows downward, so Z is measured up from the bottom margin to keep higher
            // elevations higher on screen.
            Func<double, double, PointF> map = (x, y) => new PointF((float)(20 + (x - minX) * scale), (float)(ClientSize.Height - 20 - (y - minY) * scale));
            using (var outline = new Pen(SystemColors.ControlText, 2f))
            using (var voidPen = new Pen(SystemColors.ControlText, 1.4f))
            using (var circlePen = new Pen(SystemColors.ControlText, 2f))
            using (var axis = new Pen(SystemColors.GrayText, 1f) { DashStyle = DashStyle.Dash })
            {
                // Pipe sections draw the generated circles, using the thinner pen for bores (void
                // role). Other kinds draw the stored outer loop with the outline pen and each void
                // loop with the thinner pen.
                if (Section.SectionKind == CulvertSectionKind.SteelCircularPipes)
                {
                    foreach (var loop in displayLoops)
                        DrawLoop(e.Graphics, loop, loop.Role == CulvertLoopRole.Void ? voidPen : circlePen, map);
                }
                else
                {
                    DrawLoop(e.Graphics, Section.OuterLoop, outline, map);
                    foreach (var loop in Section.VoidLoops) DrawLoop(e.Graphics, loop, voidPen, map);
                }
                // The axis is a vertical dashed line at station AxisL, running the full height of
                // the sampled extents.
                var axisStart = map(Section.AxisL, minY);
                var axisEnd = map(Section.AxisL, maxY);
                e.Graphics.DrawLine(axis, axisStart, axisEnd);
                // The invert point is marked with an 8-pixel circle centred on its mapped
                // position.
                var invert = map(Section.InvertL, Section.InvertZ);
                e.Graphics.DrawEllipse(outline, invert.X - 4, invert.Y - 4, 8, 8);
            }
        }

        /// <summary>
        /// Pipe sections become circle loops only when circular elements exist. Without them, and
        /// for every other kind, the stored outer loop and void loops are returned as they are,
        /// with null entries left out.
        /// </summary>
        private static List<CulvertSectionLoop> BuildDisplayLoops(CulvertSectionDefinition section)
        {
            if (section.SectionKind == CulvertSectionKind.SteelCircularPipes && section.CircularElements != null && section.CircularElements.Count > 0)
            {
                var loops = new List<CulvertSectionLoop>();
                foreach (var element in section.CircularElements)
                {
                    // Null elements are skipped, so each remaining element adds exactly two loops:
                    // its outer circle and then its bore.
                    if (element == null) continue;
                    loops.Add(CreateCircleLoop(element.CenterL, element.CenterZ, element.OuterDiameter * 0.5, CulvertLoopRole.Outer));
                    loops.Add(CreateCircleLoop(element.CenterL, element.CenterZ, element.InnerDiameter * 0.5, CulvertLoopRole.Void));
                }
                return loops;
            }
            var fallback = new List<CulvertSectionLoop>();
            if (section.OuterLoop != null) fallback.Add(section.OuterLoop);
            if (section.VoidLoops != null) fallback.AddRange(section.VoidLoops);
            return fallback;
        }

        private static CulvertSectionLoop CreateCircleLoop(double centerL, double centerZ, double radius, CulvertLoopRole role)
        {
            // A bulge is the tangent of a quarter of an arc's included angle. tan(pi/8) therefore
            // makes each edge a 90° arc, and the four vertices at 0°, 90°, 180° and 270° close a
            // full circle going counterclockwise.
            double bulge = Math.Tan(Math.PI * 0.25 * 0.5);
            return new CulvertSectionLoop
            {
                Role = role,
                Vertices =
                {
                    new CulvertSectionVertex { L = centerL + radius, Z = centerZ, Bulge = bulge },
                    new CulvertSectionVertex { L = centerL, Z = centerZ + radius, Bulge = bulge },
                    new CulvertSectionVertex { L = centerL - radius, Z = centerZ, Bulge = bulge },
                    new CulvertSectionVertex { L = centerL, Z = centerZ - radius, Bulge = bulge }
                }
            };
        }

        private static void DrawLoop(Graphics g, CulvertSectionLoop loop, Pen pen, Func<double, double, PointF> map)
        {
            // Points go through SampleLoop first, so bulged edges arrive here already broken into
            // straight pieces before being mapped to pixels.
            var pts = SampleLoop(loop).Select(v => new PointF((float)v.X, (float)v.Y)).ToList();
            if (pts.Count < 2) return;
            var mapped = pts.Select(v => map(v.X, v.Y)).ToArray();
            // Three or more points form a closed polygon. Exactly two can only be drawn as a
            // single line.
            if (mapped.Length >= 3) g.DrawPolygon(pen, mapped);
            else g.DrawLines(pen, mapped);
        }

        private sealed class PreviewPoint { public double X; public double Y; }
        /// <summary>
        /// Walks each edge from vertex i to the next, wrapping the last vertex back to the first,
        /// so the loop is always treated as closed and the first point appears again at the end.
        /// Loops that are null or have fewer than two vertices give an empty list.
        /// </summary>
        private static List<PreviewPoint> SampleLoop(CulvertSectionLoop loop)
        {
            var points = new List<PreviewPoint>();
            if (loop == null || loop.Vertices == null || loop.Vertices.Count < 2) return points;
            int n = loop.Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                var a = loop.Vertices[i];
                var b = loop.Vertices[(i + 1) % n];
                // Only the very first start point is added; after that, each edge adds its own end
                // point, so shared vertices are not repeated.
                if (points.Count == 0) points.Add(new PreviewPoint { X = a.L, Y = a.Z });
                double bulge = a.Bulge;
                if (Math.Abs(bulge) < 1e-10)
                {
                    points.Add(new PreviewPoint { X = b.L, Y = b.Z });
                    continue;
                }
                double dx = b.L - a.L, dy = b.Z - a.Z;
                double chord = Math.Sqrt(dx * dx + dy * dy);
                // An edge whose ends coincide has no usable chord, so it is kept as a straight
                // step whatever its bulge.
                if (chord < 1e-12) { points.Add(new PreviewPoint { X = b.L, Y = b.Z }); continue; }
                // Inverting the bulge definition gives the signed included angle; a positive value
                // sweeps counterclockwise.
                double includedAngle = 4.0 * Math.Atan(bulge);
                double mx = (a.L + b.L) * 0.5, my = (a.Z + b.Z) * 0.5;
                // The unit normal points to the left of the edge direction, so a positive bulge
                // places the centre on that side.
                double nx = -dy / chord, ny = dx / chord;
                double tanHalf = Math.Tan(includedAngle * 0.5);
                if (Math.Abs(tanHalf) < 1e-12) { points.Add(new PreviewPoint { X = b.L, Y = b.Z }); continue; }
                // This is the distance from the chord midpoint to the arc centre, chord / (2
                // tan(angle/2)). For the quarter circles built above with radius r, it is r√2 / 2,
                // which lands the centre exactly on the circle's centre point.
                double signedSag = chord / (2.0 * tanHalf);
                double cx = mx + nx * signedSag, cy = my + ny * signedSag;
                double radius = Math.Sqrt((a.L - cx) * (a.L - cx) + (a.Z - cy) * (a.Z - cy));
                double startAngle = Math.Atan2(a.Z - cy, a.L - cx);
                // Arcs are split into steps of at most 10° (pi/18), with at least four steps per
                // arc. A 90° arc comes out at about nine steps.
                int segments = Math.Max(4, (int)Math.Ceiling(Math.Abs(includedAngle) / (Math.PI / 18.0)));
                for (int seg = 1; seg <= segments; seg++)
                {
                    double theta = startAngle + includedAngle * seg / segments;
                    points.Add(new PreviewPoint { X = cx + radius * Math.Cos(theta), Y = cy + radius * Math.Sin(theta) });
                }
            }
            return points;
        }
    }
}
