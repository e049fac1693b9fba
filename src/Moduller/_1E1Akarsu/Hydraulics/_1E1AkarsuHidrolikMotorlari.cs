/*
 * Steady one-dimensional open-channel hydraulics for a reach. _1E1AkarsuKesitGeometriHesaplayici
 * gives area, conveyance, velocity head and Froude number for one section at one water level, and
 * the critical and normal depth solvers search over water levels by calling it repeatedly. The
 * energy-loss calculator combines two such section results. _1E1AkarsuHidrolikAnalizMotoru picks
 * the reach discharge and boundary condition, delegates to the standard-step solver, and turns any
 * non-cancellation exception into an unsuccessful result set. Every class is static and holds no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;

namespace _valmeTia.Moduller._1E1Akarsu.Hydraulics
{
    /// <summary>Flow properties of one section at one water level.</summary>
    public sealed class _1E1AkarsuKesitGeometrisi
    {
        public double Alan { get; set; }
        public double ToplamConveyance { get; set; }
        public double HizYuku { get; set; }
        public double UstGenislik { get; set; }
        public double IslakCevre { get; set; }
        public double HidrolikYaricap { get; set; }
        public double OrtalamaHiz { get; set; }
        public double Froude { get; set; }
    }

    /// <summary>
    /// Section hydraulics at a water level: the wetted ground is split at the banks into left overbank, channel and
    /// right overbank, each with its Manning n (K = A·R^(2/3)/n); the energy coefficient α = Σ(K³/A²)·A²/K³ weights
    /// the velocity head. Blocked obstructions never carry flow; ineffective areas and levees carry none until the
    /// water rises above their threshold level.
    /// </summary>
    public static class _1E1AkarsuKesitGeometriHesaplayici
    {
        public const double G = 9.81;

        public static _1E1AkarsuKesitGeometrisi Hesapla(_1E1AkarsuKesitHidrolikGirdisi k, double wse, double q)
        {
            // Points are sorted here, so callers may pass them in any order.
            var pts = k.Noktalar.OrderBy(p => p.Offset).ToList();
            // Rows: 0 left overbank, 1 channel, 2 right overbank. Columns: area, wetted perimeter,
            // top width.
            var bolum = new double[3, 3]; // [subsection, A/P/T]
            for (int i = 0; i < pts.Count - 1; i++)
            {
                // Cut each ground segment at the bank offsets and the special-zone limits so that every piece lies
                // in one subsection and one zone state.
                var cuts = new List<double> { pts[i].Offset, pts[i + 1].Offset };
                // Only cut points strictly inside the segment are added, so a bank exactly on a
                // ground point adds nothing.
                foreach (double c in new[] { k.SolKiyiOffset, k.SagKiyiOffset }.Concat(k.OzelBolgeler.SelectMany(b => new[] { b.BaslangicOffset, b.BitisOffset })))
                    if (c > pts[i].Offset && c < pts[i + 1].Offset) cuts.Add(c);
                cuts.Sort();
                for (int j = 0; j < cuts.Count - 1; j++)
                {
                    double x1 = cuts[j], x2 = cuts[j + 1];
                    // Skips the zero-width pieces that appear when two cut points coincide.
                    if (x2 - x1 < 1e-12) continue;
                    double z1 = Kot(pts[i], pts[i + 1], x1), z2 = Kot(pts[i], pts[i + 1], x2);
                    double mid = 0.5 * (x1 + x2);
                    // Each piece lies wholly inside or outside every zone because of the cuts, so
                    // testing its midpoint decides it.
                    if (Etkisiz(k.OzelBolgeler, mid, wse)) continue;
                    double a, p, t;
                    Islak(x1, z1, x2, z2, wse, out a, out p, out t);
                    // Dry pieces add nothing.
                    if (t <= 0) continue;
                    // The midpoint never equals a bank offset, because the piece was cut there.
                    int s = mid < k.SolKiyiOffset ? 0 : mid > k.SagKiyiOffset ? 2 : 1;
                    bolum[s, 0] += a; bolum[s, 1] += p; bolum[s, 2] += t;
                }
            }
            double[] n = { k.SolN, k.KanalN, k.SagN };
            double alan = 0, cevre = 0, genislik = 0, kt = 0, k3a2 = 0;
            for (int s = 0; s < 3; s++)
            {
                double a = bolum[s, 0], p = bolum[s, 1];
                alan += a; cevre += p; genislik += bolum[s, 2];
                // An empty subsection or one with n ≤ 0 still counts in the totals above but adds
                // no conveyance.
                if (a <= 1e-12 || p <= 1e-12 || n[s] <= 0) continue;
                // Manning conveyance K = A·R^(2/3)/n. For a = 10, p = 5, n = 0.03: R = 2, 2^(2/3)
                // ≈ 1.587, so K ≈ 529.1.
                double ks = a * Math.Pow(a / p, 2.0 / 3.0) / n[s];
                kt += ks;
                k3a2 += ks * ks * ks / (a * a);
            }
            var g = new _1E1AkarsuKesitGeometrisi { Alan = alan, IslakCevre = cevre, UstGenislik = genislik, ToplamConveyance = kt };
            // A dry section returns zeros for velocity, velocity head and Froude.
            if (alan <= 1e-12) return g;
            g.HidrolikYaricap = cevre > 0 ? alan / cevre : 0;
            g.OrtalamaHiz = q / alan;
            // With a single flowing subsection, α = (K³/A²)·A²/K³ = 1. Splitting flow between
            // subsections raises it, and the Max keeps rounding from pushing it below 1.
            double alfa = kt > 1e-12 ? Math.Max(1.0, k3a2 * alan * alan / (kt * kt * kt)) : 1.0;
            g.HizYuku = alfa * g.OrtalamaHiz * g.OrtalamaHiz / (2 * G);
            // Froude uses hydraulic depth A/T: V = 2, A = 20, T = 10 gives 2/√(9.81·2) ≈ 0.45.
            g.Froude = genislik > 0 ? g.OrtalamaHiz / Math.Sqrt(G * alan / genislik) : 0;
            return g;
        }

        private static double Kot(_1E1AkarsuHidrolikNokta a, _1E1AkarsuHidrolikNokta b, double x)
        {
            double d = b.Offset - a.Offset;
            // Linear interpolation of ground elevation at x. A vertical segment (zero width)
            // returns the left point's elevation.
            return d < 1e-12 ? a.Kot : a.Kot + (b.Kot - a.Kot) * (x - a.Offset) / d;
        }

        /// <summary>Wet area, wetted length and top width of a straight ground piece under the water level.</summary>
        private static void Islak(double x1, double z1, double x2, double z2, double wse, out double a, out double p, out double t)
        {
            double d1 = wse - z1, d2 = wse - z2;
            a = p = t = 0;
            // A piece wholly at or above the water line is dry.
            if (d1 <= 0 && d2 <= 0) return;
            double w = x2 - x1, dz = z2 - z1;
            if (d1 > 0 && d2 > 0) { t = w; a = 0.5 * (d1 + d2) * w; p = Math.Sqrt(w * w + dz * dz); return; }
            // Where the water line crosses the piece, only the wet share counts. For z1 = 100, z2
            // = 102, wse = 101 and w = 4: d1 = 1, d2 = −1, f = 0.5, t = 2, a = 0.5·1·2 = 1, p =
            // √(4 + 1) ≈ 2.24.
            double f = d1 > 0 ? d1 / (d1 - d2) : d2 / (d2 - d1); // wet share of the piece
            double dw = Math.Max(d1, d2);
            t = w * f; a = 0.5 * dw * t; p = Math.Sqrt(t * t + dw * dw);
        }

        /// <summary>
        /// Returns true when any active zone covering the offset blocks flow. An obstruction always
        /// blocks; other types block while the level is at or below their threshold, or always when
        /// no threshold is set.
        /// </summary>
        private static bool Etkisiz(List<_1E1AkarsuKesitOzelBolge> bolgeler, double offset, double wse)
        {
            foreach (var b in bolgeler)
            {
                if (b == null || !b.Aktif) continue;
                double lo = Math.Min(b.BaslangicOffset, b.BitisOffset), hi = Math.Max(b.BaslangicOffset, b.BitisOffset);
                if (offset < lo || offset > hi) continue;
                if (b.Tip == _1E1AkarsuKesitOzelBolgeTipi.BlockedObstruction) return true;
                if (!b.EsikKotu.HasValue || wse <= b.EsikKotu.Value) return true;
            }
            return false;
        }

        internal static double MinKot(_1E1AkarsuKesitHidrolikGirdisi k)
        {
            // Every solver calls this first, so a section with fewer than two points fails there
            // with a message naming its Km.
            if (k.Noktalar == null || k.Noktalar.Count < 2) throw new InvalidOperationException("Kesit " + k.Km.ToString("0.000") + " için yeterli nokta yok.");
            return k.Noktalar.Min(p => p.Kot);
        }
    }

    /// <summary>Critical flow: the water level of least specific energy for a discharge, and the discharge that is critical at a level.</summary>
    public static class _1E1AkarsuKritikDerinlikCozucu
    {
        public static double KritikSuKotu(_1E1AkarsuKesitHidrolikGirdisi k, double q)
        {
            if (q <= 0) throw new InvalidOperationException("Kritik derinlik için debi sıfırdan büyük olmalıdır.");
            // Search range runs from just above the lowest ground point to 30 above the highest.
            // With ground 100–110 that is 100.0001–140, and the 400-step grid has steps of about
            // 0.1.
            double lo = _1E1AkarsuKesitGeometriHesaplayici.MinKot(k) + 1e-4, hi = k.Noktalar.Max(p => p.Kot) + 30.0;
            // Specific energy at a level; a dry level scores double.MaxValue so it never wins.
            Func<double, double> e = w => { var g = _1E1AkarsuKesitGeometriHesaplayici.Hesapla(k, w, q); return g.Alan <= 1e-9 ? double.MaxValue : w + g.HizYuku; };
            int n = 400; double best = lo, bestE = double.MaxValue;
            for (int i = 0; i <= n; i++) { double w = lo + (hi - lo) * i / n, v = e(w); if (v < bestE) { bestE = v; best = w; } }
            // The coarse grid finds the best of 401 levels, and a golden-section search then
            // refines within one grid step on either side, for up to 80 iterations or until the
            // bracket is narrower than 1e-6.
            double step = (hi - lo) / n, a = Math.Max(lo, best - step), b = Math.Min(hi, best + step);
            double r = (Math.Sqrt(5) - 1) / 2;
            for (int it = 0; it < 80 && b - a > 1e-6; it++)
            {
                double c = b - r * (b - a), d = a + r * (b - a);
                if (e(c) < e(d)) b = d; else a = c;
            }
            return 0.5 * (a + b);
        }

        public static double KritikDebi(_1E1AkarsuKesitHidrolikGirdisi k, double wse)
        {
            // Discharge 0 is enough here, because area and top width do not depend on it. Critical
            // flow has Q = √(g·A³/T).
            var g = _1E1AkarsuKesitGeometriHesaplayici.Hesapla(k, wse, 0);
            return g.UstGenislik <= 0 ? 0 : Math.Sqrt(_1E1AkarsuKesitGeometriHesaplayici.G * g.Alan * g.Alan * g.Alan / g.UstGenislik);
        }
    }

    /// <summary>Uniform flow (Manning): the level where K·√S carries the discharge, and the bank-full discharge.</summary>
    public static class _1E1AkarsuNormalDerinlikCozucu
    {
        public static double NormalSuKotu(_1E1AkarsuKesitHidrolikGirdisi k, double q, double egim)
        {
            if (q <= 0) throw new InvalidOperationException("Normal derinlik için debi sıfırdan büyük olmalıdır.");
            if (egim <= 0) throw new InvalidOperationException("Normal derinlik için enerji eğimi sıfırdan büyük olmalıdır.");
            // At the lowest ground point conveyance is 0, so f(lo) = −q < 0. If even 30 above the
            // highest point cannot carry q, no root exists and the method throws.
            double lo = _1E1AkarsuKesitGeometriHesaplayici.MinKot(k), hi = k.Noktalar.Max(p => p.Kot) + 30.0;
            Func<double, double> f = w => _1E1AkarsuKesitGeometriHesaplayici.Hesapla(k, w, q).ToplamConveyance * Math.Sqrt(egim) - q;
            if (f(hi) < 0) throw new InvalidOperationException("Kesit " + k.Km.ToString("0.000") + " bu debiyi taşımıyor (normal derinlik bulunamadı).");
            // Bisection keeps f(lo) < 0 ≤ f(hi), stopping after 100 halvings or when the bracket
            // is under 1e-7. It relies on conveyance growing as the level rises.
            for (int i = 0; i < 100 && hi - lo > 1e-7; i++) { double m = 0.5 * (lo + hi); if (f(m) < 0) lo = m; else hi = m; }
            return 0.5 * (lo + hi);
        }

        /// <summary>Discharge at the lower of the two bank levels.</summary>
        public static double BankfullDebi(_1E1AkarsuKesitHidrolikGirdisi k, double egim)
        {
            var pts = k.Noktalar.OrderBy(p => p.Offset).ToList();
            // Ground elevation at an offset by linear interpolation, clamped to the end points
            // outside the surveyed range.
            Func<double, double> kot = o =>
            {
                if (o <= pts[0].Offset) return pts[0].Kot;
                for (int i = 1; i < pts.Count; i++)
                    if (o <= pts[i].Offset) { double d = pts[i].Offset - pts[i - 1].Offset; return d < 1e-12 ? pts[i].Kot : pts[i - 1].Kot + (pts[i].Kot - pts[i - 1].Kot) * (o - pts[i - 1].Offset) / d; }
                return pts[pts.Count - 1].Kot;
            };
            // Water stands at the lower bank. A negative slope is clamped to 0 below, which gives
            // a discharge of 0.
            double wse = Math.Min(kot(k.SolKiyiOffset), kot(k.SagKiyiOffset));
            return _1E1AkarsuKesitGeometriHesaplayici.Hesapla(k, wse, 0).ToplamConveyance * Math.Sqrt(Math.Max(0, egim));
        }
    }

    /// <summary>Energy loss between two sections: friction L·(2Q/(Ka+Kb))² plus contraction (velocity head rising downstream) or expansion loss.</summary>
    public static class _1E1AkarsuEnerjiKaybiHesaplayici
    {
        public static double Hesapla(double q, double uzunluk, _1E1AkarsuKesitGeometrisi a, _1E1AkarsuKesitGeometrisi b, double cc, double ce)
        {
            double kk = a.ToplamConveyance + b.ToplamConveyance;
            // Friction loss L·(2Q/(Ka+Kb))². For L = 100, Q = 50, Ka = Kb = 1000: (100/2000)² =
            // 0.0025, so hf = 0.25. With no conveyance at either section, friction is 0.
            double hf = kk <= 1e-12 ? 0 : uzunluk * Math.Pow(2 * q / kk, 2);
            // The contraction coefficient applies when section b's velocity head exceeds a's;
            // otherwise the expansion coefficient applies.
            double c = b.HizYuku > a.HizYuku ? cc : ce;
            return hf + c * Math.Abs(a.HizYuku - b.HizYuku);
        }
    }

    /// <summary>One steady 1D run of a reach for one scenario (standard step); failures come back as an unsuccessful result set.</summary>
    public static class _1E1AkarsuHidrolikAnalizMotoru
    {
        public static _1E1AkarsuSonucSeti Hesapla(IList<_1E1AkarsuKesitHidrolikGirdisi> kesitler, Guid reachId, _1E1AkarsuDebiSenaryosu senaryo, _1E1AkarsuAnalizPlani plan, Action<int, int> ilerleme, CancellationToken iptal)
        {
            var set = new _1E1AkarsuSonucSeti { ReachId = reachId, SenaryoId = senaryo == null ? Guid.Empty : senaryo.Id, SenaryoAdi = senaryo == null ? string.Empty : senaryo.Ad };
            try
            {
                if (senaryo == null) throw new InvalidOperationException("Debi senaryosu yok.");
                if (plan == null) throw new InvalidOperationException("Analiz planı yok.");
                double q = senaryo.ReachDebisi(reachId);
                var uc = plan.AkisRejimi == _1E1AkarsuAkisRejimi.Supercritical ? _1E1AkarsuReachUcu.Upstream : _1E1AkarsuReachUcu.Downstream;
                // Prefers the condition at the end matching the regime, falls back to any
                // condition for the reach, and passes null when the scenario has none.
                var bc = senaryo.SinirKosullari.FirstOrDefault(x => x.ReachId == reachId && x.Uc == uc) ?? senaryo.SinirKosullari.FirstOrDefault(x => x.ReachId == reachId);
                set.KesitSonuclari = _1E1AkarsuStandardStepCozucu.Coz(kesitler, q, plan.AkisRejimi, bc, reachId, iptal, ilerleme);
                set.Basarili = true;
                // Enumerable.Min on an empty result list throws InvalidOperationException, so a
                // run with no section results ends in the catch below as unsuccessful.
                set.Mesaj = string.Format("{0}: Q={1:0.###} m³/s, {2} kesit, WSE {3:0.000}–{4:0.000} m", set.SenaryoAdi, q, set.KesitSonuclari.Count,
                    set.KesitSonuclari.Min(x => x.SuKotu), set.KesitSonuclari.Max(x => x.SuKotu));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                set.Basarili = false;
                set.Mesaj = ex.Message;
                // Partial results are discarded, so an unsuccessful set always has an empty
                // section list.
                set.KesitSonuclari.Clear();
            }
            return set;
        }
    }
}
