/*
 * Converts a Civil station into a river station, rounded to the configured number of decimals.
 * Alignment and custom modes return the Civil station as it is. Any other mode adds a base value
 * to the distance from the downstream end, measured from the min or max station depending on the
 * direction flag.
 */
using System;
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;

namespace _valmeTia.Moduller._1E1Akarsu.Geometry
{
    internal static class _1E1AkarsuRiverStationService
    {
        public static double Hesapla(_1E1AkarsuRiverStationAyari ayar, bool akisEkseneGoreTers, double minCivil, double maxCivil, double civilStation)
        {
            if (ayar == null) ayar = new _1E1AkarsuRiverStationAyari();
            switch (ayar.Mod)
            {
                case _1E1AkarsuRiverStationModu.AlignmentStation:
                    return Yuvarla(civilStation, ayar.OndalikHane);
                case _1E1AkarsuRiverStationModu.Custom:
                    return Yuvarla(civilStation, ayar.OndalikHane);
                default:
                    // Example: base 0, max 1000, station 400, flag false gives 1000 − 400 = 600.
                    double mansaptanMesafe = akisEkseneGoreTers ? (civilStation - minCivil) : (maxCivil - civilStation);
                    return Yuvarla(ayar.MansapTabanDegeri + mansaptanMesafe, ayar.OndalikHane);
            }
        }

        private static double Yuvarla(double v, int digits)
        {
            // Digits are clamped to 0..6, and midpoints round away from zero, so 1.25 with 1 digit
            // gives 1.3.
            if (digits < 0) digits = 0; if (digits > 6) digits = 6;
            return Math.Round(v, digits, MidpointRounding.AwayFromZero);
        }
    }
}
