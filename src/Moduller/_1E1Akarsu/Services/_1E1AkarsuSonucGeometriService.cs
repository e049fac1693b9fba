/*
 * Builds the plan-view flood extent from hydraulic results and checks that extent for
 * self-crossing. For each result section, the code searches outward from the ground point nearest
 * the thalweg until the terrain rises above the water surface, and it interpolates one edge point
 * on each side. SinirKendiniKesiyor joins the left edges downstream and the right edges back
 * upstream into a closed ring, then tests the ring's edges pairwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    internal static class _1E1AkarsuSonucGeometriService
    {
        public static List<_1E1AkarsuTaskinKesitGeometrisi> TaskinKesitleriniOlustur(_1E1AkarsuCalismaDurumu d, _1E1AkarsuSonucSeti set)
        {
            if (d == null || set == null) throw new ArgumentNullException();
            var list = new List<_1E1AkarsuTaskinKesitGeometrisi>();
            foreach (var k in set.KesitSonuclari.OrderBy(x => x.Km))
            {
                var sec = d.OnizlemeKesitleri.FirstOrDefault(x => x.KesitId == k.KesitId);
                if (sec == null || !sec.Gecerli) continue;
                // Surface points with a known elevation are sorted by offset, so neighbouring
                // indices are adjacent across the section.
                var pts = sec.Noktalar.Where(x => x.Yuzeyde && !double.IsNaN(x.Kot)).OrderBy(x => x.Offset).ToList();
                if (pts.Count < 3) continue;
                int ti = 0; double bd = double.MaxValue;
                // On a tie in distance to the thalweg offset, the first point, which has the lower
                // offset, is kept.
                for (int i = 0; i < pts.Count; i++) { double ad = Math.Abs(pts[i].Offset - sec.EtkinTalvegOffset); if (ad < bd) { bd = ad; ti = i; } }
                var g = new _1E1AkarsuTaskinKesitGeometrisi { KesitId = sec.KesitId, Km = sec.Km, SuKotu = k.SuKotu };
                var sol = SolKesisim(pts, ti, k.SuKotu, g.Uyarilar);
                var sag = SagKesisim(pts, ti, k.SuKotu, g.Uyarilar);
                // A section is dropped when either edge is missing or when the left edge does not
                // lie strictly left of the right edge.
                if (sol == null || sag == null || sol.Offset >= sag.Offset) continue;
                g.SolSinir = new _1E1AkarsuPlanNoktasi { X = sol.X, Y = sol.Y, Z = k.SuKotu };
                g.SagSinir = new _1E1AkarsuPlanNoktasi { X = sag.X, Y = sag.Y, Z = k.SuKotu };
                g.SuYuzeyiNoktalari.Add(g.SolSinir);
                foreach (var p in pts)
                {
                    // Points within 1e-8 of an edge offset are skipped, so the edge points are not
                    // duplicated.
                    if (p.Offset <= sol.Offset + 1e-8 || p.Offset >= sag.Offset - 1e-8) continue;
                    g.SuYuzeyiNoktalari.Add(new _1E1AkarsuPlanNoktasi { X = p.X, Y = p.Y, Z = k.SuKotu });
                }
                g.SuYuzeyiNoktalari.Add(g.SagSinir);
                list.Add(g);
            }
            if (list.Count < 2) throw new InvalidOperationException("Taşkın yüzeyi için en az iki geçerli hidrolik kesit sınırı üretilemedi.");
            return list;
        }

        public static bool SinirKendiniKesiyor(IList<_1E1AkarsuTaskinKesitGeometrisi> sections)
        {
            var pts = new List<_1E1AkarsuPlanNoktasi>();
            pts.AddRange(sections.OrderBy(x => x.Km).Select(x => x.SolSinir));
            pts.AddRange(sections.OrderByDescending(x => x.Km).Select(x => x.SagSinir));
            // The ring holds two points per section, so fewer than four points means fewer than
            // two sections.
            if (pts.Count < 4) return false;
            for (int i = 0; i < pts.Count; i++)
            {
                int i2 = (i + 1) % pts.Count;
                for (int j = i + 1; j < pts.Count; j++)
                {
                    int j2 = (j + 1) % pts.Count;
                    // Edges that share an endpoint always touch, so these pairs are skipped.
                    if (i == j || i2 == j || j2 == i) continue;
                    // The first edge and the closing edge meet at point 0.
                    if (i == 0 && j2 == 0) continue;
                    if (SegmentsIntersect(pts[i], pts[i2], pts[j], pts[j2])) return true;
                }
            }
            return false;
        }

        private sealed class P { public double Offset, X, Y; }
        private static P SolKesisim(List<_1E1AkarsuKesitNoktasi> pts, int ti, double wse, List<string> warnings)
        {
            // The search walks left from the thalweg and stops at the first segment whose outer
            // point is above the water and whose inner point is at or below it.
            for (int i = ti; i > 0; i--)
            {
                var a = pts[i - 1]; var b = pts[i];
                if ((a.Kot > wse && b.Kot <= wse) || (a.Kot >= wse && b.Kot < wse)) return Interp(a, b, wse);
            }
            // If no rise is found but the outermost point is still under water, the section end
            // becomes the edge and a warning is added. Otherwise null drops the section.
            if (pts[0].Kot <= wse) { warnings.Add("Sol taşkın sınırı kesit örnekleme genişliğine ulaştı; sol genişliği artırın."); return new P { Offset = pts[0].Offset, X = pts[0].X, Y = pts[0].Y }; }
            return null;
        }
        private static P SagKesisim(List<_1E1AkarsuKesitNoktasi> pts, int ti, double wse, List<string> warnings)
        {
            for (int i = ti; i < pts.Count - 1; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                if ((a.Kot <= wse && b.Kot > wse) || (a.Kot < wse && b.Kot >= wse)) return Interp(a, b, wse);
            }
            if (pts[pts.Count - 1].Kot <= wse) { warnings.Add("Sağ taşkın sınırı kesit örnekleme genişliğine ulaştı; sağ genişliği artırın."); var p = pts[pts.Count - 1]; return new P { Offset = p.Offset, X = p.X, Y = p.Y }; }
            return null;
        }
        private static P Interp(_1E1AkarsuKesitNoktasi a, _1E1AkarsuKesitNoktasi b, double z)
        {
            // t is the fraction along a to b where the elevation equals z, clamped to the range
            // 0..1; a flat segment takes its midpoint. Example: a at 9 m, b at 11 m and z at 10 m
            // give t = 0.5.
            double den = b.Kot - a.Kot; double t = Math.Abs(den) < 1e-12 ? .5 : (z - a.Kot) / den; if (t < 0) t = 0; if (t > 1) t = 1;
            return new P { Offset = a.Offset + t * (b.Offset - a.Offset), X = a.X + t * (b.X - a.X), Y = a.Y + t * (b.Y - a.Y) };
        }
        private static bool SegmentsIntersect(_1E1AkarsuPlanNoktasi a, _1E1AkarsuPlanNoktasi b, _1E1AkarsuPlanNoktasi c, _1E1AkarsuPlanNoktasi d)
        {
            double o1 = Orient(a, b, c), o2 = Orient(a, b, d), o3 = Orient(c, d, a), o4 = Orient(c, d, b);
            const double e = 1e-9;
            // Only proper crossings count, with the endpoints of each segment strictly on opposite
            // sides of the other segment's line. Touching or collinear cases return false.
            return ((o1 > e && o2 < -e) || (o1 < -e && o2 > e)) && ((o3 > e && o4 < -e) || (o3 < -e && o4 > e));
        }
        private static double Orient(_1E1AkarsuPlanNoktasi a, _1E1AkarsuPlanNoktasi b, _1E1AkarsuPlanNoktasi c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }
    }
}
