/*
 * Checks the window-based selection engine two ways: directly, by stepping a scan session and then
 * an erase session until each reports Tamamlandi, and through the geometry tool dialog driven by a
 * typed answer script. Both tests draw polylines at fixed coordinates and read back handles, so
 * only the closed polylines inside the window and, in the second test, on one layer are expected
 * to survive the filters.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class SelectionTests
    {
        [Fact]
        public void AdvancedSelectionKeepsClosedPolylinesInsideTheWindowAndErasesThem()
        {
            StandIn.Host.OpenDrawing();
            // Takes the text after the last "handle=" (7 characters) and trims it, so an echo
            // ending in "handle=1A" yields "1A".
            string Handle(string o) => o.Substring(o.LastIndexOf("handle=") + 7).Trim();
            // Closed triangle inside the window: the only shape that passes both filters.
            string closedIn = Handle(HostSession.Type("PLINE", "1000,1000", "1010,1000", "1010,1010", "C"));
            // Open polyline inside the window (the empty answer ends it without closing), dropped
            // by the closed-only filter.
            HostSession.Type("PLINE", "1000,1020", "1010,1020", "");
            // Closed polyline far outside the 990..1100 window, dropped by the area.
            HostSession.Type("PLINE", "5000,5000", "5010,5000", "5010,5010", "C");
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var alan = new GelismisTaramaAlani { Mod = GelismisTaramaAlanModu.PencereIci, MinX = 990, MinY = 990, MaxX = 1100, MaxY = 1100 };
            var kriter = new GelismisNesneFiltreKriterleri { KapaliFiltre = GelismisKapaliFiltre.Kapali };
            kriter.TurAnahtarlari.Add("LWPOLYLINE");
            // The session only holds the setup; results fill in as TaramaAdimi is called until
            // Tamamlandi is set.
            var tarama = GelismisNesneSecimMotoru.TaramaOturumuOlustur(doc, alan, kriter);
            while (!tarama.Tamamlandi) GelismisNesneSecimMotoru.TaramaAdimi(doc, tarama, 2);
            Assert.Equal(new[] { closedIn }, tarama.Sonuclar.Select(s => s.Handle).ToArray());

            // The erase session is built from the scan's results, so only what the scan kept can
            // be erased.
            var silme = GelismisNesneSecimMotoru.SilmeOturumuOlustur(tarama.Sonuclar);
            while (!silme.Tamamlandi) GelismisNesneSecimMotoru.SilmeAdimi(doc, silme, 10);
            Assert.Equal(1, silme.Silinen);
            Assert.True(tarama.Sonuclar[0].ObjectId.IsErased);
        }

        [Fact]
        public void GeometryToolButtonSelectsThenErasesTheClosedPolylinesOfOneLayerInsideAWindow()
        {
            string Handle(string o) => o.Substring(o.LastIndexOf("handle=") + 7).Trim();
            // Creates layers Parsel and Yol and makes Parsel current for the next shapes.
            HostSession.Type("LAYER", "Parsel", "LAYER", "Yol", "CLAYER", "Parsel");
            string a = Handle(HostSession.Type("PLINE", "20000,20000", "20010,20000", "20010,20010", "C"));
            string b = Handle(HostSession.Type("PLINE", "20020,20000", "20030,20000", "20030,20010", "C"));
            // Open polyline on Parsel, after which Yol becomes current, so the closed polyline on
            // the next line lands on Yol.
            HostSession.Type("PLINE", "20040,20000", "20050,20000", "20050,20010", "", "CLAYER", "Yol");
            HostSession.Type("PLINE", "20060,20000", "20070,20000", "20070,20010", "C", "CLAYER", "0");
            // Dialog answers in order: type key, layer, closed filter, a run of empty answers,
            // then window mode and its two corners around the four shapes.
            string[] soru = { "GEOMETRYTOOL", "click btnAdvancedSelect", "LWPOLYLINE", "Parsel", "Kapali", "", "", "", "", "", "", "", "", "Pencere", "19990,19990", "20100,20100" };

            // The same answers followed by "Sec" select; only a and b are on Parsel and closed.
            Assert.Contains("2 nesne kriterlere uydu.", HostSession.Type(soru.Concat(new[] { "Sec" }).ToArray()));
            var ids = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.SelectImplied().Value.GetObjectIds();
            Assert.Equal(new[] { a, b }, ids.Select(id => id.Handle.ToString()).ToArray());
            // Replaying the script with "Sil" erases the selection held from the previous run.
            Assert.Contains("2 nesne silindi, 0 silinemedi.", HostSession.Type(soru.Concat(new[] { "Sil", "close" }).ToArray()));
            Assert.True(ids.All(id => id.IsErased));
        }
    }
}
