using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Project;
using _valmeTia.Moduller._1E1Akarsu.Domain.State;
using _valmeTia.Moduller._1E1Akarsu.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Services;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace valmeTia.Tests
{
    /// <summary>
    /// River hydraulics (1E1_AKARSU). A V-shaped valley along X (bed 100 → 99.6 m over 200 m) is drawn
    /// as a TIN, the river axis as an alignment; the commands and the form's buttons run on them.
    /// </summary>
    [Collection("host")]
    public class AkarsuTests
    {
        /// <summary>
        /// Cross-section as (offset, height above bed) pairs. The V channel has sides of 1:2.5: 2 m
        /// up over 5 m either side of the axis, then a flatter rise to 6 m at ±60 m.
        /// </summary>
        private static readonly (double y, double dz)[] Profil = { (-60, 6), (-20, 3), (-5, 2), (0, 0), (5, 2), (20, 3), (60, 6) };

        /// <summary>
        /// Returns the hex handle printed after "&lt;kind&gt; handle=" in the host's output, or an
        /// empty string when the output has no such text.
        /// </summary>
        internal static string Handle(string output, string kind) => Regex.Match(output, kind + " handle=([0-9A-F]+)").Groups[1].Value;

        /// <summary>Draws the valley and the axis, picks them for Akarsu and previews the sections; returns the working state.</summary>
        internal static _1E1AkarsuCalismaDurumu Hazirla()
        {
            // Surface points go in three rows at x = 0, 100 and 200, with the bed at 100 - 0.002x
            // (100, 99.8 and 99.6 m) plus each profile height. The empty answer ends point input
            // before ALIGNMENT starts; the axis runs from 0,0 to 200,0.
            var lines = new List<string> { "TINSURFACE", "VADI" };
            foreach (double x in new[] { 0.0, 100, 200 })
                foreach (var (y, dz) in Profil) lines.Add(FormattableString.Invariant($"{x},{y},{100 - 0.002 * x + dz}"));
            lines.AddRange(new[] { "", "ALIGNMENT", "DERE", "0", "0,0", "200,0", "" });
            // The combined output holds the handles of both new objects, which are read back for
            // the pick commands below.
            string o = HostSession.Type(lines.ToArray());
            // Each test starts from a new project in the drawing's Akarsu session.
            var d = _valmeTia.Moduller._1E1Akarsu.Runtime._1E1AkarsuOturum.Getir(Application.DocumentManager.MdiActiveDocument.Database);
            d.Proje = new _1E1AkarsuProjesi();
            d.ReachKesitCache.Clear();
            // The pick commands take the handles as their answers, so the preview runs on this
            // valley and axis.
            HostSession.Type("1E1_AKARSU", "1E1_AKARSU_YUZEYSEC", Handle(o, "TinSurface"), "1E1_AKARSU_EKSENSEC", Handle(o, "Alignment"), "1E1_AKARSU_ONIZLE");
            return d;
        }

        /// <summary>
        /// Opens every object in model space for reading and keeps only those of type T.
        /// </summary>
        private static T[] InModelSpace<T>() where T : DBObject
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).GetObject(OpenMode.ForRead);
            return ms.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>().ToArray();
        }

        [Fact]
        public void PreviewThenScenarioThenHesaplaGivesAGraduallyVariedSubcriticalProfile()
        {
            var d = Hazirla();
            // The 200 m axis gives nine valid preview sections.
            Assert.Equal(9, d.OnizlemeKesitleri.Count(k => k.Gecerli));
            Assert.False(d.AkisEkseneGoreTers);
            // Opens the scenario set, sets the discharge cell of the first row to 40 and computes.
            HostSession.Type("click Q20 / Q50 / Q100", "cell DataGridView#1 0 Debi 40", "1E1_AKARSU_HESAPLA");
            var set = d.Proje.SonucSetleri.Single(s => s.SenaryoAdi == "Q20");
            Assert.True(set.Basarili, set.Mesaj);
            var r = set.KesitSonuclari;
            // Downstream: normal depth for S = 0.001; upstream the level falls towards it (M1 backwater), all subcritical.
            Assert.Equal(200, r.Last().Km, 3);
            // The last input section is the km 200 end, where the downstream boundary applies.
            var girdi = HidrolikGirdi(d).Last();
            Assert.Equal(_1E1AkarsuNormalDerinlikCozucu.NormalSuKotu(girdi, 40, 0.001), r.Last().SuKotu, 6);
            Assert.All(r, x => Assert.True(x.Froude < 1 && x.SuKotu > x.KritikSuKotu));
            // Along the result list the level falls while the depth grows, so each 25 m step drops
            // the level by less than the bed does.
            for (int i = 1; i < r.Count; i++) Assert.True(r[i].SuKotu < r[i - 1].SuKotu && r[i].Derinlik > r[i - 1].Derinlik);
            // The form's run (off the UI thread, with progress) uses the same engine and gives the same levels.
            HostSession.Type("click Sonuçları Temizle");
            Assert.Empty(d.Proje.SonucSetleri);
            HostSession.Type("click Seçili Senaryoyu Hesapla", "wait 1500");
            // The comparison is exact, so the form's run must give bit-identical levels.
            Assert.Equal(r.Select(x => x.SuKotu), d.Proje.SonucSetleri.Single().KesitSonuclari.Select(x => x.SuKotu));
            // A new GUID in the file name keeps repeated runs from reading an older export.
            string csv = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "partF_" + Guid.NewGuid().ToString("N") + ".csv");
            // The path is typed into the save dialog's file-name box before Save is clicked.
            HostSession.Type("click CSV Dışa Aktar", "set ComboBox#1 " + csv, "click Save");
            var bytes = System.IO.File.ReadAllBytes(csv);
            // The export starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            var rows = System.IO.File.ReadAllLines(csv);
            // One header row plus one row per section: 1 + 9 = 10.
            Assert.Equal(10, rows.Length);
            // The last row is the km 200 section: reach, scenario, km and discharge, then the
            // level written with the invariant culture and up to six decimals, all separated by
            // semicolons.
            Assert.StartsWith("Reach-01;Q20;200;40;" + r.Last().SuKotu.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + ";", rows[9]);
            // Reversing the flow changes the geometry: no result of the scenario stays reported as current.
            HostSession.Type("click Akış yönünü ters çevir");
            Assert.DoesNotContain(d.Proje.BagimlilikDurumu.Kayitlar, k => k.Bilesen == _1E1AkarsuBagimlilikBileseni.HydraulicResults && k.Durum == _1E1AkarsuDurumSeviyesi.Clean);
            HostSession.Type("close");
        }

        internal static List<_1E1AkarsuKesitHidrolikGirdisi> HidrolikGirdi(_1E1AkarsuCalismaDurumu d)
        {
            // GarantiyeAl runs first so that the project's roughness sets and analysis plans can
            // be read; the conversion uses the first of each.
            _1E1AkarsuProjeEslemeService.GarantiyeAl(d);
            return _1E1AkarsuHidrolikModelDonusturucu.Donustur(d, d.Proje.PuruzlulukSetleri[0], d.Proje.AnalizPlanlari[0]);
        }

        [Fact]
        public void PreviewSamplesTheRightEdgeWhenTheWidthIsNoMultipleOfTheSpacing()
        {
            var d = Hazirla();
            d.Ayarlar.YuzeyOrnekAraligi = 3; // -50, -47, … 49, then 52 clamped to 50
            HostSession.Type("1E1_AKARSU_ONIZLE");
            // Every preview section's last point sits at offset 50.
            Assert.All(d.OnizlemeKesitleri, k => Assert.Equal(50, k.Noktalar.Last().Offset, 6));
            HostSession.Type("close");
        }

        [Fact]
        public void AgainstTheAxisAnIntervalTakesTheManualLengthOfItsLowerStationSection()
        {
            var d = Hazirla();
            // Takes the project record of the lowest-km preview section, the km 0 section.
            var kayit = d.Proje.Kesitler.Single(x => x.Id == d.OnizlemeKesitleri.OrderBy(k => k.Km).First().KesitId);
            // The manual flag makes the conversion use the typed 30 m channel length.
            kayit.KanalUzunlukManuel = true; kayit.KanalUzunluk = 30;
            d.AkisEkseneGoreTers = true;
            // With the flow reversed, the inputs run from km 200 down to km 0, so the next-to-last
            // one is km 25.
            var girdi = HidrolikGirdi(d);
            // Km 25 → 0 is the last interval; its lengths live on the km 0 section.
            Assert.Equal(25, girdi[girdi.Count - 2].Km, 6);
            Assert.Equal(30, girdi[girdi.Count - 2].SonrakiKesiteUzunluklar.Kanal, 6);
            HostSession.Type("close");
        }

        [Fact]
        public void SwitchingToSupercriticalLeavesTheDownstreamBoundaryValuesOffTheUpstreamEnd()
        {
            var d = Hazirla();
            // Downstream: known water level 101.5; then the regime combo goes to Supercritical.
            HostSession.Type("click Q20 / Q50 / Q100", "select ComboBox#5 2", "set NumericUpDown#8 101.5", "select ComboBox#4 1");
            var kosullar = d.Proje.SinirKosuluSetleri.SelectMany(x => x.Kosullar).ToList();
            // The downstream value survives the switch of regime.
            Assert.Equal(101.5, kosullar.Single(k => k.Uc == _1E1AkarsuReachUcu.Downstream).Deger, 6);
            // The upstream end, which a supercritical run starts from, gets a normal-depth
            // condition.
            Assert.Equal(_1E1AkarsuSinirKosuluTipi.NormalDepth, kosullar.Single(k => k.Uc == _1E1AkarsuReachUcu.Upstream).Tip);
            HostSession.Type("close");
        }

        [Fact]
        public void ProjectIsSavedInTheDrawingAndTheEarlierSaveComesBackFromTheBackup()
        {
            // Two saves under different names. The second save is the one YUKLE brings back, and
            // the first is the one the backup holds.
            var d = Hazirla();
            d.ProjeAdi = "Birinci";
            HostSession.Type("1E1_AKARSU_KAYDET");
            d.ProjeAdi = "Ikinci";
            HostSession.Type("1E1_AKARSU_KAYDET");
            d.ProjeAdi = "Kaydedilmedi";
            HostSession.Type("1E1_AKARSU_YUKLE");
            Assert.Equal("Ikinci", d.Proje.Ad);
            // Loading clears the preview sections but keeps the picked axis.
            Assert.Empty(d.OnizlemeKesitleri);
            Assert.False(d.EksenId.IsNull);
            HostSession.Type("1E1_AKARSU_YEDEKTEN_YUKLE");
            Assert.Equal("Birinci", d.ProjeAdi);
            HostSession.Type("close");
        }

        [Fact]
        public void OlusturDrawsOneSampleLinePerSectionAndThalwegAndBankPolylines()
        {
            var d = Hazirla();
            // Counts the 3D polylines before the command so that earlier ones do not affect the
            // check.
            int polylines = InModelSpace<Polyline3d>().Length;
            HostSession.Type("1E1_AKARSU_OLUSTUR");
            var group = InModelSpace<SampleLineGroup>().Last();
            Assert.Equal(9, group.GetSampleLineIds().Count);
            Assert.Contains(d.YuzeyId, group.SectionSourceIds);
            // Three new polylines, which the test name gives as the thalweg and the two banks.
            Assert.Equal(polylines + 3, InModelSpace<Polyline3d>().Length);
            Assert.True(d.ModelGuncel);
            HostSession.Type("close");
        }

        [Fact]
        public void ProfileAndFloodOutputsFollowTheComputedWaterLevels()
        {
            // The lookups below read the active drawing, so this test works on a newly opened one.
            StandIn.Host.OpenDrawing();
            var d = Hazirla();
            HostSession.Type("click Q20 / Q50 / Q100", "cell DataGridView#1 0 Debi 40", "1E1_AKARSU_HESAPLA");
            var set = d.Proje.SonucSetleri.Single(s => s.SenaryoAdi == "Q20");
            // "0,-100" answers the command's point prompt.
            HostSession.Type("1E1_AKARSU_PROFILE_OLUSTUR", "0,-100");
            var wse = InModelSpace<Profile>().Last();
            // Results run from km 0 in 25 m steps, so index 4 is km 100, which is station 100 on
            // the axis.
            Assert.Equal(set.KesitSonuclari[4].SuKotu, wse.ElevationAt(100), 6);
            Assert.Single(InModelSpace<ProfileView>(), v => v.AlignmentId == d.EksenId);
            HostSession.Type("1E1_AKARSU_FLOOD_OLUSTUR");
            var surfaces = InModelSpace<TinSurface>();
            var water = surfaces.Single(s => s.Name == "1E1_AKARSU_Q20_WSE");
            var depth = surfaces.Single(s => s.Name == "1E1_AKARSU_Q20_DERINLIK");
            // Point (100, 0) lies on the axis at km 100, so the water and depth surfaces there
            // must match that section's level and depth.
            Assert.Equal(set.KesitSonuclari[4].SuKotu, water.FindElevationAtXY(100, 0), 3);
            Assert.Equal(set.KesitSonuclari[4].Derinlik, depth.FindElevationAtXY(100, 0), 3);
            var boundary = InModelSpace<Polyline>().Last();
            Assert.Equal("1E1_AKARSU_TASKIN_SINIRI", boundary.Layer);
            Assert.Equal(18, boundary.NumberOfVertices);
            HostSession.Type("close");
        }

        private static _1E1AkarsuKesitHidrolikGirdisi Kesit(double taban)
        {
            // Builds a standalone section with its bed at taban and banks at ±5, using the same
            // profile as the drawn valley.
            var k = new _1E1AkarsuKesitHidrolikGirdisi { SolKiyiOffset = -5, SagKiyiOffset = 5, TalvegKotu = taban };
            foreach (var (y, dz) in Profil) k.Noktalar.Add(new _1E1AkarsuHidrolikNokta { Offset = y, Kot = taban + dz });
            return k;
        }

        [Fact]
        public void SectionAreaHonoursBlockedAndIneffectiveZones()
        {
            var k = Kesit(100);
            // A V channel (1:2.5 sides) at 1 m depth: area 2.5 m², top width 5 m.
            var g = _1E1AkarsuKesitGeometriHesaplayici.Hesapla(k, 101, 10);
            Assert.Equal(2.5, g.Alan, 9);
            Assert.Equal(5.0, g.UstGenislik, 9);
            // Blocking offsets 0 to 5 removes the right half of the V: 2.5 / 2 = 1.25.
            k.OzelBolgeler.Add(new _1E1AkarsuKesitOzelBolge { Tip = _1E1AkarsuKesitOzelBolgeTipi.BlockedObstruction, BaslangicOffset = 0, BitisOffset = 5 });
            Assert.Equal(1.25, _1E1AkarsuKesitGeometriHesaplayici.Hesapla(k, 101, 10).Alan, 9);
            // The same zone, now ineffective with its threshold at 100.5. A level of 101 is above
            // the threshold, so the full 2.5 counts again.
            k.OzelBolgeler[0].Tip = _1E1AkarsuKesitOzelBolgeTipi.IneffectiveFlowArea;
            k.OzelBolgeler[0].EsikKotu = 100.5;
            Assert.Equal(2.5, _1E1AkarsuKesitGeometriHesaplayici.Hesapla(k, 101, 10).Alan, 9);
            // Below its threshold the zone carries nothing: only the left half of the V is wet (0.4 m deep, 1 m wide).
            Assert.Equal(0.2, _1E1AkarsuKesitGeometriHesaplayici.Hesapla(k, 100.4, 10).Alan, 9);
        }

        [Fact]
        public void SupercriticalRunOnASteepBedStaysBelowCriticalDepth()
        {
            // Five sections 25 m apart from km 0 to 100, with the bed falling 1.25 m per interval
            // (slope 0.05), and each channel length set to 25.
            var list = Enumerable.Range(0, 5).Select(i => { var k = Kesit(100 - 0.05 * i * 25); k.Id = Guid.NewGuid(); k.Km = i * 25; k.SonrakiKesiteUzunluklar.Kanal = 25; return k; }).ToList();
            var bc = new _1E1AkarsuSinirKosulu { Tip = _1E1AkarsuSinirKosuluTipi.NormalDepth, EnerjiEgimi = 0.05 };
            // Discharge 20 on this slope with a normal-depth boundary at the same 0.05 slope.
            var sup = _1E1AkarsuStandardStepCozucu.Coz(list, 20, _1E1AkarsuAkisRejimi.Supercritical, bc, Guid.Empty);
            Assert.All(sup, x => Assert.True(x.Froude > 1 && x.SuKotu < x.KritikSuKotu));
            // A zero discharge makes the solver throw instead of returning results.
            Assert.Throws<InvalidOperationException>(() => _1E1AkarsuStandardStepCozucu.Coz(list, 0, _1E1AkarsuAkisRejimi.Subcritical, bc, Guid.Empty));
        }

        [Fact]
        public void BoundaryComesFromTheScenarioBeforeThePlanAndFromTheRegimesEnd()
        {
            var reach = Guid.NewGuid();
            var p = new _1E1AkarsuProjesi();
            var set = new _1E1AkarsuSinirKosuluSeti();
            set.Kosullar.Add(new _1E1AkarsuSinirKosulu { ReachId = reach, Uc = _1E1AkarsuReachUcu.Downstream, Tip = _1E1AkarsuSinirKosuluTipi.CriticalDepth });
            set.Kosullar.Add(new _1E1AkarsuSinirKosulu { ReachId = reach, Uc = _1E1AkarsuReachUcu.Upstream, Tip = _1E1AkarsuSinirKosuluTipi.NormalDepth });
            p.SinirKosuluSetleri.Add(set);
            var plan = new _1E1AkarsuAnalizPlani { SinirKosuluSetiId = set.Id };
            var s = _1E1AkarsuDebiSenaryosu.Tekerrur("Q100", 100, reach);
            // The scenario has no conditions of its own, so the plan's set supplies the downstream
            // critical-depth condition.
            Assert.Equal(_1E1AkarsuSinirKosuluTipi.CriticalDepth, _1E1AkarsuSinirKosuluResolver.Coz(p, plan, s, reach).Tip);
            s.SinirKosullari.Add(new _1E1AkarsuSinirKosulu { ReachId = reach, Uc = _1E1AkarsuReachUcu.Downstream, Tip = _1E1AkarsuSinirKosuluTipi.KnownWaterSurface });
            // A downstream condition on the scenario takes precedence over the plan's set.
            Assert.Equal(_1E1AkarsuSinirKosuluTipi.KnownWaterSurface, _1E1AkarsuSinirKosuluResolver.Coz(p, plan, s, reach).Tip);
            plan.AkisRejimi = _1E1AkarsuAkisRejimi.Supercritical;
            // For a supercritical plan the resolver returns the upstream end's condition.
            Assert.Equal(_1E1AkarsuReachUcu.Upstream, _1E1AkarsuSinirKosuluResolver.Coz(p, plan, s, reach).Uc);
            // A reach with no conditions anywhere gives null.
            Assert.Null(_1E1AkarsuSinirKosuluResolver.Coz(p, plan, s, Guid.NewGuid()));
        }
    }
}
