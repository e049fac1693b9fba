/*
 * Runs the hydraulic calculation for each active scenario with a positive discharge on the active
 * reach, keeping the project's scenario order, and returns one result set per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    internal static class _1E1AkarsuTopluSenaryoService
    {
        public static List<_1E1AkarsuSonucSeti> AktifSenaryolariHesapla(_1E1AkarsuCalismaDurumu d)
        {
            _1E1AkarsuProjeEslemeService.GarantiyeAl(d);
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            var senaryolar = d.Proje.DebiSenaryolari.Where(x => x.Aktif && x.ReachDebisi(reach.Id) > 0).ToList();
            // When no such scenario exists, the code throws an error instead of returning an empty
            // list.
            if (senaryolar.Count == 0) throw new InvalidOperationException("Aktif Reach için debisi girilmiş aktif senaryo bulunamadı.");
            var sonuc = new List<_1E1AkarsuSonucSeti>();
            foreach (var s in senaryolar) sonuc.Add(_1E1AkarsuHidrolikCalistirmaService.Hesapla(d, s.Id));
            return sonuc;
        }
    }
}
