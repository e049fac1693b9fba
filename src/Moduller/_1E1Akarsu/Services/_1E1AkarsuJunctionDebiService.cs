/*
 * Checks flow continuity at each network junction for one flow scenario by summing the flows of
 * the incoming reaches and of the outgoing reaches. It can also push the incoming total onto
 * junctions that have exactly one outgoing reach. KontrolEt builds the per-junction report, and
 * TekGidenReachlereUygula reuses that report to write into the scenario's flow assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
using _valmeTia.Moduller._1E1Akarsu.Domain.Project;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    /// <summary>
    /// Result for one junction: the inflow and outflow totals and their difference, plus, only when
    /// there is a single outgoing reach, that reach's Id and a suggested flow for it.
    /// </summary>
    public class _1E1AkarsuJunctionDebiKontrolu
    {
        public Guid JunctionId { get; set; }
        public string JunctionAdi { get; set; } = "";
        public double GelenQ { get; set; }
        public double GidenQ { get; set; }
        public double Fark { get; set; }
        public bool Dengeli { get; set; }

        public Guid? TekGidenReachId { get; set; }
        public double OnerilenTekGidenQ { get; set; }
    }

    internal static class _1E1AkarsuJunctionDebiService
    {
        public static List<_1E1AkarsuJunctionDebiKontrolu> KontrolEt(_1E1AkarsuProjesi p, _1E1AkarsuDebiSenaryosu s)
        {
            var r = new List<_1E1AkarsuJunctionDebiKontrolu>();
            if (p == null || s == null) return r;

            foreach (var j in p.Ag.Junctionlar)
            {
                double gelen = j.GelenReachIdleri.Sum(id => s.ReachDebisi(id));
                double giden = j.GidenReachIdleri.Sum(id => s.ReachDebisi(id));
                // The balance tolerance is relative with an absolute floor. For inflow 10 the
                // limit is max(1e-6, 1e-5) = 1e-5, so an outflow of 9.99999 counts as balanced.
                // For inflow near zero the 1e-6 floor applies.
                var k = new _1E1AkarsuJunctionDebiKontrolu
                {
                    JunctionId = j.Id,
                    JunctionAdi = j.Ad,
                    GelenQ = gelen,
                    GidenQ = giden,
                    Fark = gelen - giden,
                    Dengeli = Math.Abs(gelen - giden) <= Math.Max(1e-6, Math.Abs(gelen) * 1e-6)
                };
                // With one outgoing reach, all inflow must leave through it, so the inflow sum
                // becomes the suggestion. With zero or several outgoing reaches nothing is
                // proposed.
                if (j.GidenReachIdleri.Count == 1)
                {
                    k.TekGidenReachId = j.GidenReachIdleri[0];
                    k.OnerilenTekGidenQ = gelen;
                }
                r.Add(k);
            }
            return r;
        }

        public static int TekGidenReachlereUygula(_1E1AkarsuProjesi p, _1E1AkarsuDebiSenaryosu s)
        {
            int uygulanan = 0;
            // KontrolEt returns a finished list, so every suggestion comes from the flows as they
            // were before this call. A write made here does not feed the next junction in the same
            // pass.
            foreach (var k in KontrolEt(p, s))
            {
                if (!k.TekGidenReachId.HasValue) continue;
                var id = k.TekGidenReachId.Value;
                // Only the assignment with the smallest start km is changed. If the reach has no
                // assignment, one starting at km 0 is added.
                var mevcut = s.Debiler.Where(x => x.ReachId == id).OrderBy(x => x.BaslangicKm).FirstOrDefault();
                if (mevcut == null)
                {
                    mevcut = new _1E1AkarsuDebiAtamasi { ReachId = id, BaslangicKm = 0.0 };
                    s.Debiler.Add(mevcut);
                }
                // A negative inflow total is stored as 0.
                mevcut.Debi = Math.Max(0.0, k.OnerilenTekGidenQ);
                uygulanan++;
            }
            // The timestamp is set even when no junction qualified. The returned count is the
            // number of reaches written.
            s.SonGuncellemeUtc = DateTime.UtcNow;
            return uygulanan;
        }
    }
}
