/*
 * Supplies named default rule templates, each holding left and right side rule text in the syntax
 * KesitKuralParser reads. VarsayilanlariGetir builds new objects on every call, so changes to one
 * returned list do not reach later calls.
 */
using System.Collections.Generic;

namespace _valmeTia.KesitDuzenleme.Rules
{
    public sealed class KesitKuralSablonu
    {
        public KesitKuralSablonu()
        {
            Ad = string.Empty;
            Sol = string.Empty;
            Sag = string.Empty;
        }

        public string Ad { get; set; }
        public string Sol { get; set; }
        public string Sag { get; set; }
    }

    public static class KesitKuralSablonlari
    {
        public static List<KesitKuralSablonu> VarsayilanlariGetir()
        {
            return new List<KesitKuralSablonu>
            {
                new KesitKuralSablonu
                {
                    // Left and right texts differ only in the superelevation template, LLO against
                    // RLO. '-3/2@UT*' is one ratio step to the nearest crossed surface other than
                    // the one being edited. The FOR template, when UT3 exists, runs a -D step for
                    // an elevation change of 1 before sloping to UT3, and otherwise slopes to any
                    // surface.
                    Ad = "Doğal şev 3/2",
                    Sol = "-3/2@UT*",
                    Sag = "-3/2@UT*"
                },
                new KesitKuralSablonu
                {
                    Ad = "Deverle hedefe",
                    Sol = "LLO@UT*",
                    Sag = "RLO@UT*"
                },
                new KesitKuralSablonu
                {
                    Ad = "8 m platform %2",
                    Sol = "-2%@O8",
                    Sag = "-2%@O8"
                },
                new KesitKuralSablonu
                {
                    Ad = "1 m kademe + 3/2",
                    Sol = "-D@DZ1;-3/2@UT*",
                    Sag = "-D@DZ1;-3/2@UT*"
                },
                new KesitKuralSablonu
                {
                    Ad = "Koşullu UT3",
                    Sol = "FOR(HAS(UT3),(-D@DZ1;-3/2@UT3),(-3/2@UT*))",
                    Sag = "FOR(HAS(UT3),(-D@DZ1;-3/2@UT3),(-3/2@UT*))"
                }
            };
        }
    }
}
