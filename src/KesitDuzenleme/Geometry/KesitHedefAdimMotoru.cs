using System;
using System.Collections.Generic;
using _valmeTia.KesitDuzenleme.Domain;

namespace _valmeTia.KesitDuzenleme.Geometry
{
    public sealed class KesitDurumCozucu
    {
        private readonly KesitKesisimServisi _intersection = new KesitKesisimServisi();

        /// <summary>
        /// Classifies the operation profile's outer end against the reference: the right side uses
        /// the last point and the left side the first.
        /// </summary>
        public KesitDurumu ResolveAtEndpoint(
            KesitProfilModeli operation,
            KesitProfilModeli reference,
            KesitTaraf side,
            double tolerance)
        {
            // Missing profiles, an empty point list or a reference that gives no elevation at that
            // offset all yield Bilinmiyor.
            if (operation == null || reference == null || operation.Noktalar.Count == 0)
                return KesitDurumu.Bilinmiyor;

            KesitNoktasi endpoint = side == KesitTaraf.Sag
                ? operation.Noktalar[operation.Noktalar.Count - 1]
                : operation.Noktalar[0];
            double referenceElevation;
            if (!_intersection.TryInterpolateElevation(
                    reference,
                    endpoint.Offset,
                    tolerance,
                    out referenceElevation))
            {
                return KesitDurumu.Bilinmiyor;
            }

            // Within tolerance is Esit; below the reference is Dolgu and above is Kazi, e.g. 0.3
            // above gives Kazi.
            double delta = endpoint.Elevation - referenceElevation;
            if (Math.Abs(delta) <= tolerance)
                return KesitDurumu.Esit;

            return delta < 0.0 ? KesitDurumu.Dolgu : KesitDurumu.Yarma;
        }
    }

    public sealed class KesitHedefBaglami
    {
        public KesitHedefBaglami()
        {
            // -1 means no source index has been set.
            IslemSourceIndex = -1;
            ProfilesByDisplayOrder = new Dictionary<int, KesitProfilModeli>();
            Tolerance = 1e-5;
        }

        public KesitTaraf Taraf { get; set; }
        public int IslemSourceIndex { get; set; }
        public KesitProfilModeli ReferansProfil { get; set; }
        public Dictionary<int, KesitProfilModeli> ProfilesByDisplayOrder { get; private set; }
        public double Tolerance { get; set; }
    }

    public sealed class KesitHedefCozumu
    {
        public KesitHedefCozumu()
        {
            HitSourceOrder = -1;
            HitSourceName = string.Empty;
            Aciklama = string.Empty;
        }

        public KesitNoktasi HedefNokta { get; set; }
        public int HitSourceOrder { get; set; }
        public string HitSourceName { get; set; }
        public double HorizontalDistance { get; set; }
        public string Aciklama { get; set; }
    }
}
