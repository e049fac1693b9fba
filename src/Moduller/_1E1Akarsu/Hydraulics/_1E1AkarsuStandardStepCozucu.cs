/*
 * Computes water surface elevations along an ordered list of sections for one discharge by the
 * standard-step method, with index 0 taken as upstream. A boundary elevation is set at the last
 * section for subcritical flow or at the first section for supercritical flow. Each neighbouring
 * section is then solved from the one already solved, by finding the elevation where the energy
 * balance between the two is zero. SolveUnknown brackets that root with a coarse scan and then
 * narrows it by bisection. Sonuc turns each elevation into a result with geometry, critical
 * elevation and regime warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
namespace _valmeTia.Moduller._1E1Akarsu.Hydraulics
{
    public static class _1E1AkarsuStandardStepCozucu
    {
        public static List<_1E1AkarsuKesitSonucu> Coz(IList<_1E1AkarsuKesitHidrolikGirdisi> upstreamToDownstream, double debi, _1E1AkarsuAkisRejimi rejim, _1E1AkarsuSinirKosulu boundary, Guid reachId)
            => Coz(upstreamToDownstream, debi, rejim, boundary, reachId, CancellationToken.None, null);

        public static List<_1E1AkarsuKesitSonucu> Coz(IList<_1E1AkarsuKesitHidrolikGirdisi> upstreamToDownstream, double debi, _1E1AkarsuAkisRejimi rejim, _1E1AkarsuSinirKosulu boundary, Guid reachId, CancellationToken cancellationToken, Action<int, int> progress)
        {
            if (upstreamToDownstream == null || upstreamToDownstream.Count < 2) throw new InvalidOperationException("Standard Step için en az iki geçerli kesit gerekir.");
            if (debi <= 0) throw new InvalidOperationException("Analiz debisi sıfırdan büyük olmalıdır.");
            if (rejim == _1E1AkarsuAkisRejimi.Mixed) throw new NotSupportedException("Mixed flow çözümü mimaride hazırdır; doğrulanmış transition solver henüz etkin değildir.");
            // Results are written by index into an array the size of the input, so result i always
            // belongs to input i.
            var list = upstreamToDownstream.ToList();
            var result = new _1E1AkarsuKesitSonucu[list.Count];
            int done=0;
            cancellationToken.ThrowIfCancellationRequested();
            if (rejim == _1E1AkarsuAkisRejimi.Subcritical)
            {
                int last = list.Count - 1;
                // Subcritical flow is controlled downstream, so the last section takes the
                // boundary elevation and the solve marches toward index 0.
                double ws = BoundaryWse(list[last], debi, boundary);
                result[last] = Sonuc(list[last], debi, ws, reachId, rejim, 0, true); done++; Report(progress, done, list.Count);
                for (int i = last - 1; i >= 0; i--)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Uses the channel length from section i to section i+1, floored at 0.01 so a
                    // zero length is not passed on.
                    double length = Math.Max(0.01, list[i].SonrakiKesiteUzunluklar.Kanal);
                    int iter;
                    // true makes section i the unknown, solved against the known water surface of
                    // section i+1.
                    double unknown = SolveUnknown(list[i], list[i + 1], debi, length, result[i + 1].SuKotu, true, cancellationToken, out iter);
                    result[i] = Sonuc(list[i], debi, unknown, reachId, rejim, iter, true);
                    done++; Report(progress, done, list.Count);
                }
            }
            else
            {
                int first = 0;
                // Supercritical flow is controlled upstream, so the first section takes the
                // boundary elevation and the solve marches forward.
                double ws = BoundaryWse(list[first], debi, boundary);
                result[first] = Sonuc(list[first], debi, ws, reachId, rejim, 0, true); done++; Report(progress, done, list.Count);
                for (int i = 1; i < list.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The length comes from the upstream section of each pair, which is index i−1.
                    double length = Math.Max(0.01, list[i - 1].SonrakiKesiteUzunluklar.Kanal);
                    int iter;
                    double unknown = SolveUnknown(list[i - 1], list[i], debi, length, result[i - 1].SuKotu, false, cancellationToken, out iter);
                    result[i] = Sonuc(list[i], debi, unknown, reachId, rejim, iter, true);
                    done++; Report(progress, done, list.Count);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            return result.ToList();
        }

        private static void Report(Action<int,int> progress, int done, int total)
        {
            // The callback gets the number of sections done and the total, for example 3 and 10.
            if (progress != null) progress(done, total);
        }


        private static double BoundaryWse(_1E1AkarsuKesitHidrolikGirdisi k, double q, _1E1AkarsuSinirKosulu bc)
        {
            // A null boundary is replaced by a new default instance.
            if (bc == null) bc = new _1E1AkarsuSinirKosulu();
            switch (bc.Tip)
            {
                case _1E1AkarsuSinirKosuluTipi.CriticalDepth:
                    return _1E1AkarsuKritikDerinlikCozucu.KritikSuKotu(k, q);
                case _1E1AkarsuSinirKosuluTipi.KnownWaterSurface:
                    return bc.Deger;
                case _1E1AkarsuSinirKosuluTipi.RatingCurve:
                    if (bc.RatingCurve == null || bc.RatingCurve.Count < 2)
                        throw new InvalidOperationException("Q-H sınır koşulu için en az iki rating-curve noktası gerekir.");
                    return RatingInterpolasyon(bc, q);
                default:
                    // Any other type uses normal depth with the boundary energy slope, floored at
                    // 1e-8 so a zero or negative slope is not passed on.
                    return _1E1AkarsuNormalDerinlikCozucu.NormalSuKotu(k, q, Math.Max(1e-8, bc.EnerjiEgimi));
            }
        }

        private static double RatingInterpolasyon(_1E1AkarsuSinirKosulu bc, double q)
        {
            // Points are sorted by discharge, and a discharge outside the curve takes the first or
            // last elevation.
            var pts = bc.RatingCurve.OrderBy(x => x.Debi).ToList();
            if (q <= pts[0].Debi) return pts[0].SuKotu;
            if (q >= pts[pts.Count - 1].Debi) return pts[pts.Count - 1].SuKotu;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                if (q < pts[i].Debi || q > pts[i + 1].Debi) continue;
                double denom = pts[i + 1].Debi - pts[i].Debi;
                if (Math.Abs(denom) < 1e-12) throw new InvalidOperationException("Q-H eğrisinde tekrarlı Q değeri bulundu.");
                // Example: points (10, 100) and (20, 102) with q = 15 give t = 0.5 and an
                // elevation of 101.
                double t = (q - pts[i].Debi) / denom;
                return pts[i].SuKotu + t * (pts[i + 1].SuKotu - pts[i].SuKotu);
            }
            return pts[0].SuKotu;
        }

        private static double SolveUnknown(_1E1AkarsuKesitHidrolikGirdisi up, _1E1AkarsuKesitHidrolikGirdisi down, double q, double length, double knownWse, bool unknownIsUpstream, CancellationToken cancellationToken, out int iterations)
        {
            iterations=0;
            // companion is the section with the unknown elevation. The range starts just above its
            // lowest point and ends 30 above the higher of its top point and the known surface.
            var companion = unknownIsUpstream ? up : down;
            double lo = companion.Noktalar.Min(p => p.Kot) + 1e-4;
            double hi = companion.Noktalar.Max(p => p.Kot);
            double extendedHi = Math.Max(hi + 30.0, knownWse + 30.0);
            // Both roots of the energy equation lie in this range; the subcritical one is above critical depth and
            // the supercritical one below it, so the scan is kept to the regime's side.
            double critical = _1E1AkarsuKritikDerinlikCozucu.KritikSuKotu(companion, q);
            if (unknownIsUpstream) lo = Math.Max(lo, critical); else extendedHi = Math.Min(extendedHi, critical);
            // f is the upstream total head minus the downstream total head minus the loss between
            // them, using the upstream section's contraction and expansion coefficients. It
            // returns NaN when either area or conveyance is effectively zero.
            Func<double,double> f = wse =>
            {
                double ak = unknownIsUpstream ? wse : knownWse;
                double bk = unknownIsUpstream ? knownWse : wse;
                var ga = _1E1AkarsuKesitGeometriHesaplayici.Hesapla(up, ak, q);
                var gb = _1E1AkarsuKesitGeometriHesaplayici.Hesapla(down, bk, q);
                if (ga.Alan <= 1e-9 || gb.Alan <= 1e-9 || ga.ToplamConveyance <= 1e-9 || gb.ToplamConveyance <= 1e-9) return double.NaN;
                double he = _1E1AkarsuEnerjiKaybiHesaplayici.Hesapla(q, length, ga, gb, up.ContractionCoefficient, up.ExpansionCoefficient);
                double ea = ak + ga.HizYuku;
                double eb = bk + gb.HizYuku;
                return (ea - eb - he);
            };
            double prev = lo; double fp = f(prev);
            double aa=lo, fa=fp, bb=extendedHi, fbv=double.NaN; bool found = false;
            // The coarse scan tests 500 equal steps for the first sign change and passes over NaN
            // values. A 40-unit range, for example, is tested every 0.08.
            for (int scan=1; scan<=500; scan++)
            {
                // Cancellation is checked on every 32nd scan step.
                if ((scan & 31)==0) cancellationToken.ThrowIfCancellationRequested();
                double x = lo + (extendedHi-lo)*scan/500.0; double y=f(x);
                if (double.IsNaN(fp)) { prev=x; fp=y; continue; }
                // A product of zero or less means either a sign change or an exact root at one
                // end.
                if (!double.IsNaN(y) && (fp == 0 || fp*y <= 0)) { aa=prev; fa=fp; bb=x; fbv=y; found=true; break; }
                prev=x; fp=y;
            }
            // If no sign change occurs anywhere in the range, the solve fails.
            if (!found) throw new InvalidOperationException("Standard Step çözümünde su kotu kökü bulunamadı. Kesit, debi veya sınır koşulunu kontrol edin.");
            // Bisection runs at most 90 times. It stops when f is within 1e-8 of zero or the
            // bracket is narrower than 1e-6.
            for (int it=0; it<90; it++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                iterations=it+1; double mid=0.5*(aa+bb); double fm=f(mid);
                // A NaN midpoint moves the lower end up to it.
                if (double.IsNaN(fm)) { aa=mid; continue; }
                if (Math.Abs(fm) < 1e-8 || Math.Abs(bb-aa) < 1e-6) return mid;
                if (fa*fm <= 0) { bb=mid; fbv=fm; } else { aa=mid; fa=fm; }
            }
            // After 90 halvings the midpoint of the bracket is returned.
            iterations=90; return 0.5*(aa+bb);
        }

        private static _1E1AkarsuKesitSonucu Sonuc(_1E1AkarsuKesitHidrolikGirdisi k, double q, double wse, Guid reachId, _1E1AkarsuAkisRejimi rejim, int iterations, bool converged)
        {
            // Geometry is recomputed at the final elevation, so every reported value matches the
            // solved surface.
            var g = _1E1AkarsuKesitGeometriHesaplayici.Hesapla(k, wse, q);
            double yc = double.NaN;
            // If the critical-depth solve fails, the critical elevation stays NaN and the result
            // is still built.
            try { yc = _1E1AkarsuKritikDerinlikCozucu.KritikSuKotu(k, q); } catch { }
            var s = new _1E1AkarsuKesitSonucu {
                KesitId=k.Id, ReachId=reachId, Km=k.Km, Debi=q, SuKotu=wse, Derinlik=wse-k.TalvegKotu,
                Alan=g.Alan, UstGenislik=g.UstGenislik, IslakCevre=g.IslakCevre, HidrolikYaricap=g.HidrolikYaricap,
                OrtalamaHiz=g.OrtalamaHiz, Froude=g.Froude, KritikSuKotu=yc, HizYuku=g.HizYuku, EnerjiKotu=wse+g.HizYuku,
                IterasyonSayisi=iterations, SolverYakinsadi=converged
            };
            // A Froude number on the wrong side of 1 only adds a warning. The elevation is still
            // kept.
            if (rejim==_1E1AkarsuAkisRejimi.Subcritical && g.Froude>1) s.Uyarilar.Add("Froude > 1: subcritical plan ile uyumsuz yerel rejim.");
            if (rejim==_1E1AkarsuAkisRejimi.Supercritical && g.Froude<1) s.Uyarilar.Add("Froude < 1: supercritical plan ile uyumsuz yerel rejim.");
            return s;
        }
    }
}
