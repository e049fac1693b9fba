using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Quality;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
using _valmeTia.Moduller._1E1Akarsu.Services;

namespace _valmeTia.Moduller._1E1Akarsu.Quality
{
    internal static class _1E1AkarsuFloodKaliteMotoru
    {
        /// <summary>
        /// Fewer than two sections or a self-crossing boundary is invalid. Any section warning
        /// lowers the result to Warning, otherwise it is Good.
        /// </summary>
        public static _1E1AkarsuFloodKalitesi Degerlendir(IList<_1E1AkarsuTaskinKesitGeometrisi> sections, List<string> warnings)
        {
            if (sections == null || sections.Count < 2) { if (warnings != null) warnings.Add("Taşkın zarfı için yeterli kesit yok."); return _1E1AkarsuFloodKalitesi.Invalid; }
            if (_1E1AkarsuSonucGeometriService.SinirKendiniKesiyor(sections)) { if (warnings != null) warnings.Add("Taşkın dış sınırı kendini kesiyor."); return _1E1AkarsuFloodKalitesi.Invalid; }
            return sections.Any(x => x.Uyarilar != null && x.Uyarilar.Count > 0) ? _1E1AkarsuFloodKalitesi.Warning : _1E1AkarsuFloodKalitesi.Good;
        }
    }
}
