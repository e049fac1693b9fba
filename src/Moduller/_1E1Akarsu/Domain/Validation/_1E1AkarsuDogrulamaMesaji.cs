/*
 * Holds one validation message: a severity, a code, the message text and an optional reach id and
 * station, with a text form that joins severity, code and text with pipes.
 */
using System;

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Validation
{
    public sealed class _1E1AkarsuDogrulamaMesaji
    {
        public _1E1AkarsuDogrulamaSeviyesi Seviye { get; set; }
        public string Kod { get; set; } = string.Empty;
        public string Mesaj { get; set; } = string.Empty;
        public Guid? ReachId { get; set; }
        public double? Km { get; set; }

        public override string ToString()
        {
            return Seviye + " | " + Kod + " | " + Mesaj;
        }
    }
}
