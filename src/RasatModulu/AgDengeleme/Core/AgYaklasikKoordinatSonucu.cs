/*
 * Holds counts, unresolved point names and messages from approximate coordinate computation for
 * points without coordinates.
 */
using System.Collections.Generic;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    /// <summary>
    /// Eksik nokta yaklaşık koordinat hesabının sonucu.
    /// </summary>
    public sealed class AgYaklasikKoordinatSonucu
    {
        public int BaslangictaKoordinatsizNoktaSayisi { get; set; }
        public int HesaplananNoktaSayisi { get; set; }
        /// <summary>
        /// Both lists are created empty in the constructor and cannot be replaced from outside,
        /// only filled.
        /// </summary>
        public List<string> CozulemeyenNoktalar { get; private set; }
        public List<string> Mesajlar { get; private set; }

        public AgYaklasikKoordinatSonucu()
        {
            CozulemeyenNoktalar = new List<string>();
            Mesajlar = new List<string>();
        }
    }
}
