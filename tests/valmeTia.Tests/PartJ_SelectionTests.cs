using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class PartJ_SelectionTests
    {
        [Fact]
        public void AdvancedSelectionKeepsClosedPolylinesInsideTheWindowAndErasesThem()
        {
            string Handle(string o) => o.Substring(o.LastIndexOf("handle=") + 7).Trim();
            string closedIn = Handle(HostSession.Type("PLINE", "1000,1000", "1010,1000", "1010,1010", "C"));
            HostSession.Type("PLINE", "1000,1020", "1010,1020", "");
            HostSession.Type("PLINE", "5000,5000", "5010,5000", "5010,5010", "C");
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var alan = new GelismisTaramaAlani { Mod = GelismisTaramaAlanModu.PencereIci, MinX = 990, MinY = 990, MaxX = 1100, MaxY = 1100 };
            var kriter = new GelismisNesneFiltreKriterleri { KapaliFiltre = GelismisKapaliFiltre.Kapali };
            kriter.TurAnahtarlari.Add("LWPOLYLINE");
            var tarama = GelismisNesneSecimMotoru.TaramaOturumuOlustur(doc, alan, kriter);
            while (!tarama.Tamamlandi) GelismisNesneSecimMotoru.TaramaAdimi(doc, tarama, 2);
            Assert.Equal(new[] { closedIn }, tarama.Sonuclar.Select(s => s.Handle).ToArray());

            var silme = GelismisNesneSecimMotoru.SilmeOturumuOlustur(tarama.Sonuclar);
            while (!silme.Tamamlandi) GelismisNesneSecimMotoru.SilmeAdimi(doc, silme, 10);
            Assert.Equal(1, silme.Silinen);
            Assert.True(tarama.Sonuclar[0].ObjectId.IsErased);
        }
    }
}
