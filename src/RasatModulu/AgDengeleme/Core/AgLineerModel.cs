/*
 * Bundles a two-dimensional array, three arrays and a list of AgOlcusu items in settable
 * properties.
 */
using System.Collections.Generic;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    internal sealed class AgLineerModel
    {
        public double[,] A { get; set; }
        public double[]  W { get; set; }
        public double[]  P { get; set; }
        public double[]  Hesaplanan { get; set; }
        public List<AgOlcusu> AktifOlculer { get; set; }

        public AgLineerModel()
        {
            // Only the list starts non-null; the arrays stay null until a caller assigns them.
            AktifOlculer = new List<AgOlcusu>();
        }
    }
}
