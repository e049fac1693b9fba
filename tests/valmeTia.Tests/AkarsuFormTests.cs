/*
 * Drives the 1E1_AKARSU form's tool windows through HostSession.Type scripts of click, set, check,
 * select, cell, rows and close steps. It then checks either the grid text that a rows step returns
 * or the project state held by the object that AkarsuTests.Hazirla returns. Each test starts from
 * Hazirla. Where a run, a level or a comparison needs a discharge, the test first enters one,
 * mostly 40 through the Q20 helper. The "host" collection makes xUnit run these tests one after
 * another in one shared host session, so the form and the project state are not touched by two
 * tests at once.
 */
using System.Globalization;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Structures;
using _valmeTia.Moduller._1E1Akarsu.Hydraulics;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>The Akarsu form's editors and tools, each opened from its button on the 1E1_AKARSU form.</summary>
    [Collection("host")]
    public class AkarsuFormTests
    {
        /// <summary>
        /// Opens the Q20 / Q50 / Q100 window and types q into the Debi cell of row 0 of
        /// DataGridView#1, in invariant culture so that a decimal point is typed. The validation
        /// test below shows that row 0 is the Q20 scenario: after this call only Q50 lacks a
        /// discharge. No close step is typed here.
        /// </summary>
        private static void Q20(double q) => HostSession.Type("click Q20 / Q50 / Q100", "cell DataGridView#1 0 Debi " + q.ToString(CultureInfo.InvariantCulture));

        [Fact]
        public void CalculatorShowsNormalAndCriticalLevelsOfTheFirstSection()
        {
            var d = AkarsuTests.Hazirla();
            Q20(40);
            string rows = HostSession.Type("click Hidrolik Hesap Makinesi", "rows DataGridView#0", "close", "close");
            var k = AkarsuTests.HidrolikGirdi(d)[0];
            // The expected texts come from the solvers themselves, run on the first section's
            // input with Q 40 and 0.001 as the third argument, and formatted to three decimals.
            // The calculator's grid must therefore match the solvers' own levels to the
            // millimetre.
            Assert.Contains("| Normal su kotu | " + _1E1AkarsuNormalDerinlikCozucu.NormalSuKotu(k, 40, 0.001).ToString("0.000") + " | m", rows);
            Assert.Contains("| Kritik su kotu | " + _1E1AkarsuKritikDerinlikCozucu.KritikSuKotu(k, 40).ToString("0.000") + " | m", rows);
        }

        [Fact]
        public void SectionEditorKeepsTheLengthEditsWhenTheBanksAreOutOfOrder()
        {
            var d = AkarsuTests.Hazirla();
            HostSession.Type("click Gelişmiş Kesit Editörü", "set NumericUpDown#0 10", "check LOB manuel", "set NumericUpDown#7 40", "close", "close");
            // After the editor closes, the record saved for the first preview section must keep
            // LOB marked manual with the typed 40, and the left bank must not be flagged manual
            // along with it.
            var r = _valmeTia.Moduller._1E1Akarsu.Services._1E1AkarsuKesitKayitService.Kayit(d, d.OnizlemeKesitleri[0]);
            Assert.True(r.LobManuel);
            Assert.Equal(40, r.Lob, 9);
            Assert.False(r.SolKiyiManuel);
        }

        [Fact]
        public void AutoRecutLeavesTheBanksAutomaticWhenTheSectionEditorCloses()
        {
            var d = AkarsuTests.Hazirla();
            HostSession.Type("click Gelişmiş Kesit Editörü", "set NumericUpDown#0 -3", "click Uygula");
            // The queued re-cut runs after the editor has closed (and saved).
            bool manuel = true;
            // Hooks the last open form, which is the editor opened by the script above, so that
            // manuel is read at the moment it closes, after the queued re-cut. Because manuel
            // starts true, the assertion also fails if this handler never runs.
            System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Last().FormClosed += (s, e) => manuel = d.OnizlemeKesitleri[0].ManuelSolKiyi;
            HostSession.Type("click Yeniden kes (auto)", "close");
            Assert.False(manuel);
        }

        [Fact]
        public void ValidationListsScenariosWithoutDischarge()
        {
            AkarsuTests.Hazirla();
            Q20(40);
            string rows = HostSession.Type("click Modeli Doğrula", "rows DataGridView#0", "close", "close");
            // Only Q20 was given a discharge, so the validation must list Q50 as missing its
            // Reach-01 discharge and must not mention Q20 at all.
            Assert.Contains("| Uyari | DEBİ_YOK |  | Q50 için Reach-01 debisi girilmemiş.", rows);
            Assert.DoesNotContain("Q20 için", rows);
        }

        [Fact]
        public void RiverStationsAreRenumberedUpstreamFromTheDownstreamBase()
        {
            var d = AkarsuTests.Hazirla();
            HostSession.Type("click River Station / Renumber", "set NumericUpDown#0 1000", "click Yeniden Numaralandır / Uygula", "close", "close");
            // Sorted by civil station, the last active section takes the 1000 base and the first
            // gets 1200, so the river station rises as the civil station falls.
            var kayit = d.Proje.Kesitler.Where(x => x.Aktif).OrderBy(x => x.CivilStation).ToList();
            Assert.Equal(1200, kayit.First().RiverStation, 6);
            Assert.Equal(1000, kayit.Last().RiverStation, 6);
        }

        [Fact]
        public void KnownWaterLevelSetInTheBoundaryEditorDrivesTheRun()
        {
            var d = AkarsuTests.Hazirla();
            Q20(40);
            HostSession.Type("click Boundary / Q-H Editörü", "select ComboBox#3 2", "set NumericUpDown#0 103.5", "click Uygula", "close");
            HostSession.Type("1E1_AKARSU_HESAPLA", "close");
            var set = d.Proje.SonucSetleri.Single(s => s.SenaryoAdi == "Q20");
            Assert.True(set.Basarili, set.Mesaj);
            // The 103.5 typed in the boundary editor must come back exactly as the water level of
            // the last section in the Q20 results.
            Assert.Equal(103.5, set.KesitSonuclari.Last().SuKotu, 9);
        }

        [Fact]
        public void StructuresAndReachesAreAddedToTheProject()
        {
            var d = AkarsuTests.Hazirla();
            int yapi = d.Proje.Yapilar.Count;
            HostSession.Type("click Yapıları Tanımla / Düzenle", "click + Yapı", "close");
            Assert.Equal(yapi + 1, d.Proje.Yapilar.Count);
            Assert.Equal(_1E1AkarsuYapiTipi.Culvert, d.Proje.Yapilar.Last().Tip);
            int reach = d.Proje.Ag.Reachler.Count;
            HostSession.Type("click Akarsu Ağı Editörü", "click + Reach", "close");
            Assert.Equal(reach + 1, d.Proje.Ag.Reachler.Count);
            // The new reach becomes the active one and, having no sections yet, leaves the preview
            // list empty.
            Assert.Equal(d.Proje.Ag.Reachler.Last().Id, d.Proje.AktifReachId);
            Assert.Empty(d.OnizlemeKesitleri);
            // Back on Reach-01 (the form's reach list): its 9 sections come back and HESAPLA runs on them.
            HostSession.Type("select ComboBox#1 0");
            Q20(40);
            HostSession.Type("1E1_AKARSU_HESAPLA", "close");
            Assert.Equal(9, d.Proje.SonucSetleri.Single(s => s.SenaryoAdi == "Q20").KesitSonuclari.Count);
        }
            [Fact]
        public void RatingCurveFromTheQhEditorSetsTheDownstreamLevel()
        {
            var d = AkarsuTests.Hazirla();
            Q20(40);
            HostSession.Type("click Boundary / Q-H Editörü", "select ComboBox#3 3", "click Uygula", "click Q-H Eğrisi Editörü",
                "cell DataGridView#0 0 Q 0", "cell DataGridView#0 0 WSE 99.6", "cell DataGridView#0 1 Q 100", "cell DataGridView#0 1 WSE 104.6",
                "click Uygula ve Kapat", "close");
            HostSession.Type("1E1_AKARSU_HESAPLA", "close");
            // The expected 101.6 is what linear interpolation on the Q-H curve gives between (0,
            // 99.6) and (100, 104.6) at Q 40: 99.6 + 0.4 × 5 = 101.6.
            Assert.Equal(101.6, d.Proje.SonucSetleri.Single(s => s.SenaryoAdi == "Q20").KesitSonuclari.Last().SuKotu, 9);
        }

        [Fact]
        public void ComputedScenariosAreComparedSectionBySection()
        {
            var d = AkarsuTests.Hazirla();
            // Rows 0 and 1 get 40 and 80, so two result sets must come out successful. The wait
            // step pauses before the result sets are read.
            HostSession.Type("click Q20 / Q50 / Q100", "cell DataGridView#1 0 Debi 40", "cell DataGridView#1 1 Debi 80", "click Aktif Senaryoları Hesapla", "wait 2000");
            Assert.Equal(2, d.Proje.SonucSetleri.Count(s => s.Basarili));
            string rows = HostSession.Type("click Q Senaryolarını Karşılaştır", "rows DataGridView#0", "close", "close");
            // Q50's result at Km 100 supplies the water level that the comparison grid must show
            // to three decimals, next to a Q20 WSE column.
            var q50 = d.Proje.SonucSetleri.Single(s => s.SenaryoAdi == "Q50").KesitSonuclari.Single(x => x.Km == 100);
            Assert.Contains("Q20 WSE", rows);
            Assert.Contains(q50.SuKotu.ToString("0.000"), rows);
        }

        [Fact]
        public void QualityCentreSettingsFlagFastSectionsOnTheNextRun()
        {
            var d = AkarsuTests.Hazirla();
            Q20(40);
            HostSession.Type("click Kontrol / Kalite Merkezi", "set NumericUpDown#0 0.5", "click Kalite Ayarlarını Uygula", "close");
            // The 0.5 typed into the quality centre must reach the project's maximum velocity
            // before the next run is started.
            Assert.Equal(0.5, d.Proje.KaliteAyarlari.MaksimumHiz, 9);
            HostSession.Type("click Seçili Senaryoyu Hesapla", "wait 1500", "close");
            var set = d.Proje.SonucSetleri.Single(s => s.SenaryoAdi == "Q20");
            // Every section must get exactly one HIZ message, and the warning count must equal the
            // number of all quality messages.
            Assert.Equal(set.KesitSonuclari.Count, set.KaliteMesajlari.Count(m => m.Kod == "HIZ"));
            Assert.Equal(set.UyariSayisi, set.KaliteMesajlari.Count);
        }
            [Fact]
        public void ScenarioEditorCopiesAScenarioAndCarriesJunctionInflowsDownstream()
        {
            var d = AkarsuTests.Hazirla();
            Q20(40);
            // Two reaches and a junction are added straight to the model, not through the form:
            // the first reach (40 from Q20) and Kol flow into J1, and Mansap flows out of it.
            var ana = d.Proje.Ag.Reachler[0];
            var kol = new _valmeTia.Moduller._1E1Akarsu.Domain.Network._1E1AkarsuReach { Ad = "Kol" };
            var mansap = new _valmeTia.Moduller._1E1Akarsu.Domain.Network._1E1AkarsuReach { Ad = "Mansap" };
            d.Proje.Ag.Reachler.AddRange(new[] { kol, mansap });
            var j = new _valmeTia.Moduller._1E1Akarsu.Domain.Network._1E1AkarsuJunction { Ad = "J1" };
            j.GelenReachIdleri.AddRange(new[] { ana.Id, kol.Id });
            j.GidenReachIdleri.Add(mansap.Id);
            d.Proje.Ag.Junctionlar.Add(j);
            var q20 = d.Proje.DebiSenaryolari.Single(x => x.Ad == "Q20");
            // Kol gets 15 in Q20, so the junction's inflow is 40 + 15 = 55.
            q20.Debiler.Add(new _1E1AkarsuDebiAtamasi { ReachId = kol.Id, Debi = 15 });
            string output = HostSession.Type("click Gelişmiş Senaryo Editörü", "select DataGridView#0 0", "click Junction Debilerini Dengele", "Yes", "click Kopyala", "close", "close");
            // Before balancing Mansap has no discharge, so the report reads 55 in, 0 out and a
            // difference of 55. Answering Yes gives Mansap the 55.
            Assert.Contains("J1: Gelen=55  Giden=0  Fark=55", output);
            Assert.Equal(55, q20.ReachDebisi(mansap.Id), 9);
            var kopya = d.Proje.DebiSenaryolari.Single(x => x.Ad == "Q20 - Kopya");
            // The copy is named after Q20 with " - Kopya" appended and carries all three
            // discharges, including the balanced 55.
            Assert.Equal(new[] { 40.0, 15, 55 }, new[] { ana.Id, kol.Id, mansap.Id }.Select(kopya.ReachDebisi));
        }
    }
}
