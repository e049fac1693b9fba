/*
 * Turns a parsed slope definition into a rise per unit of horizontal distance, plus a flag for
 * vertical faces. Resolve switches on the definition's type, applies its sign and values, and
 * fills a KesitEgimCozumu. Any invalid input raises KesitKuralParseException.
 */
using System;

namespace _valmeTia.KesitDuzenleme.Rules
{
    public sealed class KesitEgimCozumu
    {
        public bool IsVertical { get; set; }
        public double DzPerHorizontal { get; set; }
        /// <summary>
        /// The constructor sets this to 1. Only vertical definitions set it to anything else.
        /// </summary>
        public int VerticalDirection { get; set; }
        public string SourceToken { get; set; }

        public KesitEgimCozumu()
        {
            SourceToken = string.Empty;
            VerticalDirection = 1;
        }
    }

    public sealed class KesitEgimCozucu
    {
        public KesitEgimCozumu Resolve(
            KesitEgimTanimi tanim,
            Func<string, double?> deverProvider,
            double verticalHorizontalEpsilon)
        {
            if (tanim == null) throw new ArgumentNullException("tanim");

            var result = new KesitEgimCozumu
            {
                SourceToken = tanim.Token
            };

            switch (tanim.Tip)
            {
                case KesitEgimTipi.Yuzde:
                    // Percent slope example: sign 1 and value 2 gives 0.02. A sign of -1 gives
                    // -0.02.
                    result.DzPerHorizontal = tanim.Sign * tanim.Value1 / 100.0;
                    return result;

                case KesitEgimTipi.YatayDusey:
                    if (tanim.Value1 <= 0.0)
                        throw new KesitKuralParseException("Yatay deger 0'dan buyuk olmalidir.");

                    // Value1 is the horizontal part and Value2 the vertical part. For example, 3
                    // and 2 with sign 1 give 2/3 ≈ 0.667. The positive-horizontal check above
                    // prevents both division by zero and a hidden sign flip.
                    result.DzPerHorizontal = tanim.Sign * tanim.Value2 / tanim.Value1;
                    return result;

                // The value comes from the caller's provider, keyed by the token. The definition's
                // sign is not applied in this case.
                case KesitEgimTipi.Dever:
                    if (deverProvider == null)
                        throw new KesitKuralParseException("Dever tanimi icin dever saglayici bulunamadi: " + tanim.Token);

                    double? dever = deverProvider(tanim.Token);
                    if (dever == null)
                        throw new KesitKuralParseException("Bu KM'de dever degeri bulunamadi: " + tanim.Token);

                    result.DzPerHorizontal = dever.Value;
                    return result;

                case KesitEgimTipi.Dikey:
                    if (verticalHorizontalEpsilon <= 0.0)
                        throw new KesitKuralParseException("Dikey epsilon 0'dan buyuk olmalidir.");

                    result.IsVertical = true;
                    result.VerticalDirection = tanim.Sign < 0.0 ? -1 : 1;
                    // A vertical face gets a steep finite slope instead of infinity. For example,
                    // epsilon 0.001 with direction -1 gives -1000. The epsilon check above keeps
                    // this from dividing by zero.
                    result.DzPerHorizontal = result.VerticalDirection / verticalHorizontalEpsilon;
                    return result;
            }

            // Only reached for enum values that none of the cases handle.
            throw new KesitKuralParseException("Taninmayan egim tipi.");
        }
    }
}
