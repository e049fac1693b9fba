using System;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Hydraulics;
using Xunit;
using Xunit.Abstractions;

namespace valmeTia.Tests
{
    public class PartF_AkarsuTests
    {
        private readonly ITestOutputHelper _o;
        public PartF_AkarsuTests(ITestOutputHelper o) { _o = o; }

        static _1E1AkarsuKesitHidrolikGirdisi Kesit(double km, double taban)
        {
            var k = new _1E1AkarsuKesitHidrolikGirdisi { Id = Guid.NewGuid(), Km = km, SolKiyiOffset = -5, TalvegOffset = 0, SagKiyiOffset = 5, TalvegKotu = taban };
            foreach (var (o, z) in new[] { (-60.0, 6.0), (-20, 3), (-5, 2), (0, 0), (5, 2), (20, 3), (60, 6) }) k.Noktalar.Add(new _1E1AkarsuHidrolikNokta { Offset = o, Kot = taban + z });
            return k;
        }

        [Fact]
        public void Debug()
        {
            var list = Enumerable.Range(0, 9).Select(i => Kesit(i * 25, 100 - 0.002 * i * 25)).ToList();
            foreach (var k in list) k.SonrakiKesiteUzunluklar.Kanal = 25;
            var bc = new _1E1AkarsuSinirKosulu { Tip = _1E1AkarsuSinirKosuluTipi.NormalDepth, EnerjiEgimi = 0.001 };
            var r = _1E1AkarsuStandardStepCozucu.Coz(list, 40, _1E1AkarsuAkisRejimi.Subcritical, bc, Guid.Empty);
            foreach (var x in r) _o.WriteLine(x.Km + " wse=" + x.SuKotu + " d=" + x.Derinlik + " v=" + x.OrtalamaHiz + " Fr=" + x.Froude + " it=" + x.IterasyonSayisi);
            _o.WriteLine("normal at 200: " + _1E1AkarsuNormalDerinlikCozucu.NormalSuKotu(list[8], 40, 0.001) + " crit " + _1E1AkarsuKritikDerinlikCozucu.KritikSuKotu(list[8], 40));
        }
    }
}
