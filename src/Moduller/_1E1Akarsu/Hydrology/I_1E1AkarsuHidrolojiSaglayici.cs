/*
 * Defines a contract that maps one input object to a read-only list of results, alongside a name.
 */
using System.Collections.Generic;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydrology;

namespace _valmeTia.Moduller._1E1Akarsu.Hydrology
{
    public interface I_1E1AkarsuHidrolojiSaglayici
    {
        string Ad { get; }
        IReadOnlyList<_1E1AkarsuHidrolojiDebisi> Hesapla(_1E1AkarsuHidrolojiGirdisi girdi);
    }
}
