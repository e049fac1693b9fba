/*
 * Carries what a section rule condition is evaluated against: station, side, surface count and
 * cut/fill state. It also holds callbacks for source intersection and superelevation lookup.
 */
using System;
using System.Collections.Generic;

namespace _valmeTia.KesitDuzenleme.Rules
{
    public sealed class KesitKosulBaglami
    {
        public double Station { get; set; }
        public string Side { get; set; }
        public int SurfaceCount { get; set; }
        /// <summary>
        /// Nullable, so the cut or fill state can be left unset.
        /// </summary>
        public bool? IsCut { get; set; }
        public bool? IsFill { get; set; }
        public HashSet<int> AvailableSurfaceOrders { get; private set; }
        public Func<int, bool> IntersectsSource { get; set; }
        public Func<string, double?> SuperelevationValue { get; set; }

        public KesitKosulBaglami()
        {
            Side = string.Empty;
            AvailableSurfaceOrders = new HashSet<int>();
        }
    }
}
