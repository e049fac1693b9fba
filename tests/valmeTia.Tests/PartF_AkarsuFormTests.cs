using System.Globalization;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Structures;
using _valmeTia.Moduller._1E1Akarsu.Hydraulics;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>Part F: the Akarsu form's editors and tools, each opened from its button on the 1E1_AKARSU form.</summary>
    [Collection("host")]
    public class PartF_AkarsuFormTests
    {
        private static void Q20(double q) => HostSession.Type("click Q20 / Q50 / Q100", "cell DataGridView#1 0 Debi " + q.ToString(CultureInfo.InvariantCulture));

        [Fact]
        public void CalculatorShowsNormalAndCriticalLevelsOfTheFirstSection()
        {
            var d = PartF_AkarsuTests.Hazirla();
            Q20(40);
            string rows = HostSession.Type("click Hidrolik Hesap Makinesi", "rows DataGridView#0", "close", "close");
            var k = PartF_AkarsuTests.HidrolikGirdi(d)[0];
            Assert.Contains("| Normal su kotu | " + _1E1AkarsuNormalDerinlikCozucu.NormalSuKotu(k, 40, 0.001).ToString("0.000") + " | m", rows);
            Assert.Contains("| Kritik su kotu | " + _1E1AkarsuKritikDerinlikCozucu.KritikSuKotu(k, 40).ToString("0.000") + " | m", rows);
        }

        [Fact]
        public void ValidationListsScenariosWithoutDischarge()
        {
            PartF_AkarsuTests.Hazirla();
            Q20(40);
            string rows = HostSession.Type("click Modeli Doğrula", "rows DataGridView#0", "close", "close");
            Assert.Contains("| Uyari | DEBİ_YOK |  | Q50 için Reach-01 debisi girilmemiş.", rows);
            Assert.DoesNotContain("Q20 için", rows);
        }

        [Fact]
        public void RiverStationsAreRenumberedUpstreamFromTheDownstreamBase()
        {
            var d = PartF_AkarsuTests.Hazirla();
            HostSession.Type("click River Station / Renumber", "set NumericUpDown#0 1000", "click Yeniden Numaralandır / Uygula", "close", "close");
            var kayit = d.Proje.Kesitler.Where(x => x.Aktif).OrderBy(x => x.CivilStation).ToList();
            Assert.Equal(1200, kayit.First().RiverStation, 6);
            Assert.Equal(1000, kayit.Last().RiverStation, 6);
        }

        [Fact]
        public void KnownWaterLevelSetInTheBoundaryEditorDrivesTheRun()
        {
            var d = PartF_AkarsuTests.Hazirla();
            Q20(40);
            HostSession.Type("click Boundary / Q-H Editörü", "select ComboBox#3 2", "set NumericUpDown#0 103.5", "click Uygula", "close");
            HostSession.Type("1E1_AKARSU_HESAPLA", "close");
            var set = d.Proje.SonucSetleri.Single(s => s.SenaryoAdi == "Q20");
            Assert.True(set.Basarili, set.Mesaj);
            Assert.Equal(103.5, set.KesitSonuclari.Last().SuKotu, 9);
        }

        [Fact]
        public void StructuresAndReachesAreAddedToTheProject()
        {
            var d = PartF_AkarsuTests.Hazirla();
            int yapi = d.Proje.Yapilar.Count;
            HostSession.Type("click Yapıları Tanımla / Düzenle", "click + Yapı", "close");
            Assert.Equal(yapi + 1, d.Proje.Yapilar.Count);
            Assert.Equal(_1E1AkarsuYapiTipi.Culvert, d.Proje.Yapilar.Last().Tip);
            int reach = d.Proje.Ag.Reachler.Count;
            HostSession.Type("click Akarsu Ağı Editörü", "click + Reach", "close", "close");
            Assert.Equal(reach + 1, d.Proje.Ag.Reachler.Count);
            Assert.Equal(d.Proje.Ag.Reachler.Last().Id, d.Proje.AktifReachId);
        }
    }
}
