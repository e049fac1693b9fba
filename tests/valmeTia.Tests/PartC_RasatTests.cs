using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using _valmeTia.RasatModulu.AgDengeleme.Core;
using _valmeTia.RasatModulu.AgDengeleme.UI;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.UI;
using Xunit;
using Xunit.Abstractions;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class PartC_RasatTests
    {
        private readonly ITestOutputHelper _out;
        public PartC_RasatTests(ITestOutputHelper output) { _out = output; }

        // A 4-point network (X north, Y east); A and B are known, C and D are found by the adjustment.
        private static readonly Dictionary<string, double[]> Truth = new Dictionary<string, double[]>
        {
            { "A", new[] { 1000.0, 1000.0 } }, { "B", new[] { 1000.0, 1500.0 } },
            { "C", new[] { 1400.0, 1300.0 } }, { "D", new[] { 1350.0, 900.0 } }
        };

        private static double Azimuth(string from, string to)
        {
            double a = Math.Atan2(Truth[to][1] - Truth[from][1], Truth[to][0] - Truth[from][0]) * 200.0 / Math.PI;
            return a < 0 ? a + 400 : a;
        }

        /// <summary>A Leica YDE file: each station line (0 0 0 instrument height), then Hz, zenith, slope distance, prism height per target.</summary>
        private static string WriteNetworkYde(string folder)
        {
            var text = new StringBuilder();
            int k = 0;
            foreach (string station in new[] { "A", "B", "C", "D" })
            {
                text.AppendLine(station + " 0 0 0 1.550");
                double orientation = 31.7 * (++k);
                foreach (string target in Truth.Keys.Where(x => x != station))
                {
                    double noise = ((k * 7 + target[0]) % 5 - 2) * 0.0002;
                    double hz = Azimuth(station, target) - orientation + noise;
                    hz = (hz % 400 + 400) % 400;
                    double dx = Truth[target][0] - Truth[station][0], dy = Truth[target][1] - Truth[station][1];
                    double distance = Math.Sqrt(dx * dx + dy * dy) + noise * 5;
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00000} 100.00000 {2:0.0000} 1.600", target, hz, distance));
                }
            }
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Ag 06.04.26.yde");
            File.WriteAllText(path, text.ToString());
            return path;
        }

        private static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "partC." + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void ImportedObservationsAdjustToTheTrueCoordinates()
        {
            var db = new RasatDatabase();
            var hub = new RasatYonetimForm(db, null);
            RasatImportResult import = hub.ImportFile(WriteNetworkYde(NewFolder()), "Test");
            _out.WriteLine(string.Join("\n", import.Errors.Concat(import.Warnings)));
            Assert.Empty(import.Errors);
            Assert.Equal(4, db.Sets.Count);
            Assert.Equal(12, db.Measurements.Count);
            db.ControlPoints.Add(new RasatControlPoint { Id = 1, Name = "A", X = 1000, Y = 1000, PointKind = RasatCoordinatePointKind.Control });
            db.ControlPoints.Add(new RasatControlPoint { Id = 2, Name = "B", X = 1000, Y = 1500, PointKind = RasatCoordinatePointKind.Control });

            var form = new AgDengelemeFormu(db, db.Sets[0].Id);
            StandIn.FormDriver.ShowModeless(form);
            string output = HostSession.Type("click Tümünü Seç", "click Rasattan Ağı Oluştur", "click Yaklaşık Koord. Tamamla", "OK", "click Dengele", "close");
            _out.WriteLine(output);
            var result = (AgDengelemeSonucu)typeof(AgDengelemeFormu).GetField("_result", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
            Assert.True(result.Basarili, result.HataMesaji);
            foreach (string name in new[] { "C", "D" })
            {
                AgNoktaSonucu p = result.Noktalar.Single(x => x.Ad == name);
                Assert.InRange(p.DengeliX, Truth[name][0] - 0.01, Truth[name][0] + 0.01);
                Assert.InRange(p.DengeliY, Truth[name][1] - 0.01, Truth[name][1] + 0.01);
            }
        }

        // Heights for the trigonometric levelling: A and B are benchmarks, P1 is found.
        private static readonly Dictionary<string, double[]> Levels = new Dictionary<string, double[]>
        {
            { "A", new[] { 4000.0, 500000.0, 100.000 } }, { "P1", new[] { 4100.0, 500000.0, 102.500 } }, { "B", new[] { 4200.0, 500050.0, 101.000 } }
        };

        /// <summary>Reciprocal zenith observations along A-P1-B (instrument 1.55 m, prism 1.60 m), no curvature.</summary>
        private static string WriteLevellingYde(string folder)
        {
            var text = new StringBuilder();
            var legs = new[] { new[] { "A", "P1" }, new[] { "P1", "A", "B" }, new[] { "B", "P1" } };
            foreach (string[] leg in legs)
            {
                string station = leg[0];
                text.AppendLine(station + " 0 0 0 1.550");
                foreach (string target in leg.Skip(1))
                {
                    double dx = Levels[target][0] - Levels[station][0], dy = Levels[target][1] - Levels[station][1];
                    double horizontal = Math.Sqrt(dx * dx + dy * dy);
                    double dh = Levels[target][2] - Levels[station][2] - 1.55 + 1.60;
                    double zenith = Math.Atan2(horizontal, dh) * 200.0 / Math.PI;
                    double slope = Math.Sqrt(horizontal * horizontal + dh * dh);
                    double hz = Math.Atan2(dy, dx) * 200.0 / Math.PI + 400.0;
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.000000} {2:0.0000000} {3:0.00000} 1.600", target, hz % 400.0, zenith, slope));
                }
            }
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Niv 07.04.26.yde");
            File.WriteAllText(path, text.ToString());
            return path;
        }

        [Fact]
        public void TrigonometricLevellingCarriesTheBenchmarkHeightAlongTheChain()
        {
            var db = new RasatDatabase();
            Assert.Empty(new RasatYonetimForm(db, null).ImportFile(WriteLevellingYde(NewFolder()), "Niv").Errors);
            db.ControlPoints.Add(new RasatControlPoint { Id = 1, Name = "A", X = 4000, Y = 500000, Z = 100.0, PointKind = RasatCoordinatePointKind.Control });
            db.ControlPoints.Add(new RasatControlPoint { Id = 2, Name = "B", X = 4200, Y = 500050, Z = 101.0, PointKind = RasatCoordinatePointKind.Control });
            RasatSet a = db.Sets.Single(x => x.Name == "A"), p1 = db.Sets.Single(x => x.Name == "P1");
            var chain = new RasatPoligonChainDefinition { Id = 1, SetId = a.Id, PoligonAktarTipi = 1, Name = "A-B", IsDefault = true };
            chain.Items.Add(new RasatPoligonChainItem { OrderNo = 1, SourceSetId = a.Id, PointId = a.Points.Single(x => x.BN == "P1").Id, DN = "A", BN = "P1" });
            chain.Items.Add(new RasatPoligonChainItem { OrderNo = 2, SourceSetId = p1.Id, PointId = p1.Points.Single(x => x.BN == "B").Id, DN = "P1", BN = "B" });
            db.PoligonChains.Add(chain);

            var repository = new _valmeTia.RasatModulu.Storage.HybridRasatRepository(new _valmeTia.RasatModulu.Storage.RasatStorageSettings { UseSqliteCache = false });
            var form = new _valmeTia.RasatModulu.TrigNivelman.TrigonometrikNivelmanForm(db, a.Id, repository);
            StandIn.FormDriver.ShowModeless(form);
            string output = HostSession.Type("controls", "click Data Import", "click Kotları Kaydet", "OK", "close");
            _out.WriteLine(output);
            RasatTrigNivelmanElevation saved = db.TrigNivelmanElevations.Single(x => x.PointName == "P1");
            Assert.InRange(saved.Elevation, 102.495, 102.505);
        }
    }
}
