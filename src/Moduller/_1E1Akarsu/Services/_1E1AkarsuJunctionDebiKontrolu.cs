/*
 * Holds one junction's flow balance: incoming and outgoing discharge, their difference, a balanced
 * flag, and optionally a single outgoing reach with a suggested discharge.
 */
using _valmeTia.Moduller._1E1Akarsu.Application;
using System;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    public sealed class _1E1AkarsuJunctionDebiKontrolu
    {
        public Guid JunctionId { get; set; }
        public string JunctionAdi { get; set; } = string.Empty;
        public double GelenQ { get; set; }
        public double GidenQ { get; set; }
        public double Fark { get; set; }
        public bool Dengeli { get; set; }
        public Guid? TekGidenReachId { get; set; }
        public double OnerilenTekGidenQ { get; set; }
    }
}
