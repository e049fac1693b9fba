/*
 * Draws a tunnel ring cross-section on a WinForms control and lets the user pan and zoom it with
 * the mouse. OnPaint maps world offset and Z to pixels through the shared centerX, centerZ, scale,
 * panX and panY fields. It then draws the grid, tunnel axis, fitted circle, cut line, colour-coded
 * points and legend. When pendingFit is set, OnPaint first recomputes the centre and scale to
 * frame the section. The mouse handlers only change pan and scale and call Invalidate, so the next
 * paint picks up the new view; double-click calls Fit.
 */
#nullable disable
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Color = System.Drawing.Color;
using Drawing2D = System.Drawing.Drawing2D;
namespace CaldaDex.Civil3D.Tunnel {
    public sealed partial class RingIciKesitGelismis {
        private sealed partial class SectionCanvas : Control {
            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias; g.Clear(Color.White);
                // Nothing but the white background is drawn until both a section and settings
                // exist and the control is at least 150 px in each direction.
                if (Section == null || Settings == null || Width < 150 || Height < 150) return; RingSection s = Section;
                if (pendingFit) {
                    // The fit box starts as a square of one radius around the fitted centre, or
                    // around offset 0 and profile Z when there is no fit. Every point then widens
                    // it; for example, radius 3 at offset 0.5 and Z 100 gives x from -2.5 to 3.5
                    // and z from 97 to 103.
                    double xm = s.FitValid ? s.FitOffset - Settings.Radius : -Settings.Radius, xa = s.FitValid ? s.FitOffset + Settings.Radius : Settings.Radius;
                    double zm = s.FitValid ? s.FitZ - Settings.Radius : s.ProfileZ - Settings.Radius, za = s.FitValid ? s.FitZ + Settings.Radius : s.ProfileZ + Settings.Radius;
                    foreach (RingPoint p in s.Points) { xm = Math.Min(xm, p.Offset); xa = Math.Max(xa, p.Offset); zm = Math.Min(zm, p.Z); za = Math.Max(za, p.Z); }
                    // The 135 and 130 px margins stay free, and the 0.1 floor avoids dividing by
                    // zero for a flat extent. On a 735x630 canvas the 6 by 6 box gives min(600/6,
                    // 500/6), so the scale is about 83.3 px per unit.
                    centerX = (xm + xa) * .5; centerZ = (zm + za) * .5; scale = Math.Min((Width - 135) / Math.Max(.1, xa - xm), (Height - 130) / Math.Max(.1, za - zm)); scale = Math.Max(.001, scale); pendingFit = false;
                }
                // Screen Y grows downward, so Z is subtracted; pan is added in pixels after
                // scaling.
                Func<double, double, PointF> W = (x, z) => new PointF((float)(Width * .5 + (x - centerX) * scale + panX), (float)(Height * .5 - (z - centerZ) * scale + panY));
                using (Pen gp = new Pen(Color.FromArgb(233, 237, 242)))
                using (Brush lb = new SolidBrush(Color.FromArgb(110, 122, 140))) {
                    // The grid aims for about 70 px between lines, rounded by Nice; at 83.3 px per
                    // unit, 0.84 rounds to 1. x1 and x2 invert W at the left and right edges.
                    double step = Nice(70 / Math.Max(scale, .001)); double x1 = centerX + (-Width * .5 - panX) / scale, x2 = centerX + (Width * .5 - panX) / scale;
                    // z1 is the world Z at the top edge and z2 at the bottom; guard caps each
                    // direction at 300 lines.
                    double z2 = centerZ + (-Height * .5 + panY) / scale, z1 = centerZ + (Height * .5 + panY) / scale; int guard = 0;
                    // Labels get two decimals once the grid step falls below 1.
                    for (double x = Math.Ceiling(x1 / step) * step; x <= x2 && guard++ < 300; x += step) { var p = W(x, centerZ); g.DrawLine(gp, p.X, 0, p.X, Height); g.DrawString(N(x, step < 1 ? 2 : 1), small, lb, p.X + 2, Height - 42); }
                    guard = 0; for (double z = Math.Ceiling(z2 / step) * step; z <= z1 && guard++ < 300; z += step) { var p = W(centerX, z); g.DrawLine(gp, 0, p.Y, Width, p.Y); g.DrawString(N(z, step < 1 ? 2 : 1), small, lb, 3, p.Y + 2); }
                }
                // The dashed crosshair marks the tunnel axis at offset 0, CenterAboveProfile above
                // the profile Z.
                var arg = W(0, s.ProfileZ + Settings.CenterAboveProfile);
                using (Pen ap = new Pen(Color.FromArgb(207, 144, 42), 1.5f) { DashStyle = Drawing2D.DashStyle.Dash }) { g.DrawLine(ap, arg.X, 0, arg.X, Height); g.DrawLine(ap, 0, arg.Y, Width, arg.Y); }
                g.DrawString("Tünel ekseni  Z=" + N(s.ProfileZ + Settings.CenterAboveProfile, 3), font, Brushes.DarkGoldenrod, 12, 10);
                if (s.FitValid) {
                    var c = W(s.FitOffset, s.FitZ); float r = (float)(Settings.Radius * scale);
                    // The circle is skipped when its pixel radius reaches 150000 at deep zoom, but
                    // the centre cross below is still drawn.
                    if (r < 150000) using (Pen p = new Pen(Color.FromArgb(24, 134, 101), 2.8f)) g.DrawEllipse(p, c.X - r, c.Y - r, 2 * r, 2 * r);
                    using (Pen p = new Pen(Color.FromArgb(42, 83, 167), 2.4f)) { g.DrawLine(p, c.X - 9, c.Y, c.X + 9, c.Y); g.DrawLine(p, c.X, c.Y - 9, c.X, c.Y + 9); }
                    g.DrawString("EKK merkez  ofset=" + N(s.FitOffset, 3) + "  Z=" + N(s.FitZ, 3), font, Brushes.DarkSlateBlue, 12, 33);
                }
                // When CutOffsets reports no intersection with the circle, a message replaces the
                // cut line.
                if (s.CutOffsets(Settings, out double oa, out double ob)) {
                    double zc = s.CutZ(Settings); var a = W(oa, zc); var b = W(ob, zc);
                    using (Pen p = new Pen(Color.FromArgb(207, 55, 77), 2.5f) { DashStyle = Drawing2D.DashStyle.Dash }) g.DrawLine(p, a, b);
                    using (Brush bw = new SolidBrush(Color.FromArgb(211, 49, 71))) { g.FillEllipse(bw, a.X - 4, a.Y - 4, 8, 8); g.FillEllipse(bw, b.X - 4, b.Y - 4, 8, 8); }
                    g.DrawString("Kesim Hattı  Z=" + N(zc, 3), font, Brushes.Firebrick, 12, 55);
                } else g.DrawString("Kesim Hattı bu çemberle kesişmiyor.", font, Brushes.Firebrick, 12, 56);
                foreach (RingPoint p in s.Points) {
                    // Points more than 15 px outside the control are culled.
                    var c = W(p.Offset, p.Z); if (c.X < -15 || c.Y < -15 || c.X > Width + 15 || c.Y > Height + 15) continue;
                    // The first matching case wins: excluded, jalon staged, ambiguous, candidate,
                    // radial staged, then average. Only after those is the radial distance tested
                    // against the tolerance. With tolerance 0.02, radial -0.05 is orange (inside),
                    // 0.05 pink (outside), and 0.01 the default blue.
                    Color col = !p.Included ? Color.FromArgb(214, 75, 73) : p.JalonStaged ? Color.FromArgb(25, 163, 74) : p.JalonAmbiguous ? Color.FromArgb(143, 77, 172) : p.JalonCandidate ? Color.FromArgb(219, 142, 17) : p.RadialStaged ? Color.FromArgb(33, 147, 181) : p.IsAverage ? Color.FromArgb(144, 76, 183) : Finite(p.Radial) && p.Radial < -Settings.RadialTolerance ? Color.FromArgb(230, 133, 33) : Finite(p.Radial) && p.Radial > Settings.RadialTolerance ? Color.FromArgb(215, 53, 88) : Color.FromArgb(38, 106, 187);
                    using (Brush b = new SolidBrush(col)) using (Pen w = new Pen(Color.White, 1)) { g.FillEllipse(b, c.X - 5, c.Y - 5, 10, 10); g.DrawEllipse(w, c.X - 5, c.Y - 5, 10, 10); }
                    // For a radially projected point, a dashed line joins its pre-projection
                    // position to the current one, and a square frames the current one.
                    if (p.RadialStaged && Finite(p.RadialBeforeOffset) && Finite(p.RadialBeforeZ)) { var o = W(p.RadialBeforeOffset, p.RadialBeforeZ);
                        using (Pen p1 = new Pen(Color.FromArgb(22, 127, 176), 1.65f) { DashStyle = Drawing2D.DashStyle.Dash }) g.DrawLine(p1, o, c);
                        using (Brush b1 = new SolidBrush(Color.FromArgb(215, 53, 88))) g.FillEllipse(b1, o.X - 3, o.Y - 3, 6, 6);
                        using (Pen p1 = new Pen(Color.FromArgb(14, 95, 159), 2f)) g.DrawRectangle(p1, c.X - 7, c.Y - 7, 14, 14);
                    }
                    // A staged jalon point shows a dashed line down or up from its original Z at
                    // the same offset.
                    if (p.JalonStaged && Finite(p.OriginalZ)) { var o = W(p.Offset, p.OriginalZ); using (Pen p1 = new Pen(Color.FromArgb(22, 137, 75), 1.2f) { DashStyle = Drawing2D.DashStyle.Dash }) g.DrawLine(p1, o, c); using (Brush b1 = new SolidBrush(Color.FromArgb(195, 137, 50))) g.FillEllipse(b1, o.X - 3, o.Y - 3, 6, 6); }
                    // A candidate that is not yet staged gets a ring, purple when ambiguous.
                    if (p.JalonCandidate && !p.JalonStaged) using (Pen p1 = new Pen(p.JalonAmbiguous ? Color.Purple : Color.DarkOrange, 1.7f)) g.DrawEllipse(p1, c.X - 8, c.Y - 8, 16, 16);
                    // Excluded points are crossed out; with ShowDerived on, a dashed line leads to
                    // their projection, marked by a green square.
                    if (!p.Included) { using (Pen x = new Pen(Color.DarkRed, 1.8f)) { g.DrawLine(x, c.X - 6, c.Y - 6, c.X + 6, c.Y + 6); g.DrawLine(x, c.X + 6, c.Y - 6, c.X - 6, c.Y + 6); } if (ShowDerived && Finite(p.ProjectionOffset) && Finite(p.ProjectionZ)) { var z = W(p.ProjectionOffset, p.ProjectionZ); using (Pen y = new Pen(Color.FromArgb(154, 81, 71), 1.1f) { DashStyle = Drawing2D.DashStyle.Dash }) g.DrawLine(y, c, z); using (Brush br = new SolidBrush(Color.FromArgb(45, 156, 80))) g.FillRectangle(br, z.X - 4, z.Y - 4, 8, 8); } }
                    if (ShowLabels) g.DrawString(p.PointLabel, small, p.IsAverage ? Brushes.DarkViolet : Brushes.SlateGray, c.X + 5, c.Y - 14);
                }
                using (Brush lb = new SolidBrush(Color.FromArgb(249, 250, 251))) using (Pen lp = new Pen(Color.FromArgb(216, 225, 233))) {
                    // The legend is anchored 311 px from the right edge but never closer than 8 px
                    // to the left.
                    var r = new Rectangle(Math.Max(8, Width - 311), 10, 300, 222); g.FillRectangle(lb, r); g.DrawRectangle(lp, r);
                    g.DrawString("●  Mavi: aktif kaynak COGO", small, Brushes.SteelBlue, r.X + 9, r.Y + 6);
                    g.DrawString("●  Turuncu: ring yuzeyinin ic tarafinda", small, Brushes.DarkOrange, r.X + 9, r.Y + 28);
                    g.DrawString("●  Pembe: ring yuzeyinin dis tarafinda", small, Brushes.Crimson, r.X + 9, r.Y + 50);
                    g.DrawString("□  Camgöbeği: radyal izdüşüm", small, Brushes.DarkCyan, r.X + 9, r.Y + 72);
                    g.DrawString("✖  Koyu kırmızı: analizden elenen", small, Brushes.Firebrick, r.X + 9, r.Y + 94);
                    g.DrawString("●  Mor: çift ortalama / belirsiz", small, Brushes.DarkViolet, r.X + 9, r.Y + 116);
                    g.DrawString("■  Yeşil: elenenin izdüşümü", small, Brushes.ForestGreen, r.X + 9, r.Y + 138);
                    g.DrawString("●  Turuncu halka: jalon adayı", small, Brushes.DarkOrange, r.X + 9, r.Y + 158);
                    g.DrawString("●  Yeşil nokta: jalon kotu önizleme", small, Brushes.ForestGreen, r.X + 9, r.Y + 179);
                    g.DrawString("X=Ofset  |  Y=Mutlak kot", small, Brushes.Gray, r.X + 9, r.Y + 200);
                }
                g.DrawString("Fare tekeri: zoom   |   Sol tuş: kaydır   |   Çift tıklama: ekrana sığdır", small, Brushes.DimGray, 15, Height - 21);
            }
            /// <summary>
            /// Rounds x up to 1, 2, 5 or 10 times a power of ten; for 0.84, p is 0.1 and n is 8.4,
            /// giving 1. Non-positive or non-finite input gives 1.
            /// </summary>
            static double Nice(double x) {
                if (x <= 0 || !Finite(x)) return 1; double p = Math.Pow(10, Math.Floor(Math.Log10(x))); double n = x / p;
                return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10) * p;
            }
            /// <summary>
            /// Taking focus on hover lets wheel events reach this control without a click first.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Focus(); }
            protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { dragging = true; mouse = e.Location; Cursor = Cursors.SizeAll; } }
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Cursor = Cursors.Default; }
            /// <summary>
            /// Pans by the pixel movement since the last event, then stores the new location so
            /// deltas do not accumulate.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (!dragging) return; panX += e.X - mouse.X; panY += e.Y - mouse.Y; mouse = e.Location; Invalidate(); }
            protected override void OnMouseWheel(MouseEventArgs e) {
                // Zooming is skipped until a fit has set the scale. ox and oz are the world point
                // under the cursor.
                base.OnMouseWheel(e); if (Section == null || pendingFit) return; double ox = centerX + (e.X - Width * .5 - panX) / scale; double oz = centerZ - (e.Y - Height * .5 - panY) / scale;
                // Each wheel notch scales by 1.2, clamped to between 0.001 and 10000000. Pan is
                // then solved so that ox and oz stay under the cursor.
                scale = Math.Max(.001, Math.Min(10000000, scale * (e.Delta > 0 ? 1.2 : 1 / 1.2))); panX = e.X - Width * .5 - (ox - centerX) * scale; panY = e.Y - Height * .5 + (oz - centerZ) * scale; Invalidate();
            }
            protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); Fit(); }
        }
    }
}
