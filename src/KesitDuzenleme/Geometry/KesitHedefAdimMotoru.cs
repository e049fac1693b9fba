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

            // Within tolerance is Esit; below the reference is Dolgu and above is Yarma, e.g. 0.3
            // above gives Yarma.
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
    /// <summary>Tolerances of the section rule geometry: crossing/equality tolerance and the run that models a vertical (D) slope.</summary>
    public sealed class KesitGeometriAyarlari
    {
        public double IntersectionTolerance { get; set; } = 1e-4;
        public double VerticalEpsilon { get; set; } = 0.001;
    }

    /// <summary>
    /// One rule step: from the profile's end on the side, along the resolved slope, to the target. Ofset (O) ends at
    /// that offset on the side, Mesafe (M) that far out, KotFarki (DZ) where the elevation has changed by the value;
    /// surface targets end at the ray's nearest crossing with the reference (REF), the surface of that display order
    /// (UTn), any surface but the one being edited (UT*), or the first listed surface that is crossed (UT[..]).
    /// Null when no surface is crossed.
    /// </summary>
    public sealed class KesitHedefAdimMotoru
    {
        private readonly KesitKesisimServisi _intersection = new KesitKesisimServisi();

        public KesitHedefCozumu Resolve(KesitNoktasi start, Rules.KesitEgimCozumu slope, Rules.KesitHedefTanimi target, KesitHedefBaglami context)
        {
            int direction = (int)context.Taraf;
            double dz = slope.DzPerHorizontal;
            double distance;
            switch (target.Tip)
            {
                case Rules.KesitHedefTipi.Ofset:
                    distance = target.Value - start.Offset * direction;
                    break;
                case Rules.KesitHedefTipi.Mesafe:
                    distance = target.Value;
                    break;
                case Rules.KesitHedefTipi.KotFarki:
                    if (Math.Abs(dz) < 1e-12) throw new Rules.KesitKuralParseException("Yatay eğimle kot farkı hedefine ulaşılamaz: " + target.Token);
                    distance = target.Value / Math.Abs(dz);
                    break;
                default:
                    return ResolveSurface(start, direction, dz, target, context);
            }
            if (distance < -context.Tolerance)
                throw new Rules.KesitKuralParseException("Hedef, kesit ucunun iç tarafında kalıyor: " + target.Token);
            return new KesitHedefCozumu
            {
                HedefNokta = new KesitNoktasi(start.Offset + direction * distance, start.Elevation + dz * distance),
                HorizontalDistance = distance,
                Aciklama = target.Token
            };
        }

        private KesitHedefCozumu ResolveSurface(KesitNoktasi start, int direction, double dz, Rules.KesitHedefTanimi target, KesitHedefBaglami context)
        {
            var candidates = new List<KeyValuePair<int, KesitProfilModeli>>();
            if (target.Tip == Rules.KesitHedefTipi.Referans)
                candidates.Add(new KeyValuePair<int, KesitProfilModeli>(-1, context.ReferansProfil));
            else if (target.Tip == Rules.KesitHedefTipi.YuzeySirasi)
                candidates.Add(new KeyValuePair<int, KesitProfilModeli>(target.SourceOrder, Find(context, target.SourceOrder)));
            else if (target.Tip == Rules.KesitHedefTipi.YuzeyListesi)
                foreach (int order in target.SourceOrders) candidates.Add(new KeyValuePair<int, KesitProfilModeli>(order, Find(context, order)));
            else
                foreach (var pair in context.ProfilesByDisplayOrder) candidates.Add(new KeyValuePair<int, KesitProfilModeli>(pair.Key, Find(context, pair.Key)));

            KesitHedefCozumu best = null;
            foreach (var candidate in candidates)
            {
                if (candidate.Value == null ||
                    !_intersection.TryRayPolylineIntersection(start, direction, dz, candidate.Value, context.Tolerance, out KesitNoktasi hit, out double distance))
                    continue;
                if (best == null || distance < best.HorizontalDistance)
                    best = new KesitHedefCozumu { HedefNokta = hit, HorizontalDistance = distance, HitSourceOrder = candidate.Key, HitSourceName = candidate.Value.SourceName, Aciklama = target.Token + " → " + candidate.Value.SourceName };
                if (target.Tip == Rules.KesitHedefTipi.YuzeyListesi) break;
            }
            return best;
        }

        /// <summary>The profile of that display order, unless it is the one being edited.</summary>
        private static KesitProfilModeli Find(KesitHedefBaglami context, int order)
            => context.ProfilesByDisplayOrder.TryGetValue(order, out KesitProfilModeli profile) && profile.SourceIndex != context.IslemSourceIndex ? profile : null;
    }
}
