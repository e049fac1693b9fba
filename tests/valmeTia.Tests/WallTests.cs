using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Surface = Autodesk.Civil.DatabaseServices.Surface;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class WallTests
    {
        private static string Handle(string output, string kind)
        {
            int i = output.LastIndexOf(kind + " handle=");
            return output.Substring(i + kind.Length + 8).Split('\n', ' ')[0].Trim();
        }

        [Fact]
        public void WallToolsDesignPanelsOnTheSurfacesAndMeasureTheExcavation()
        {
            // Terrain at 100, project surface at 101; a 40 m route; a type section: stem, footing, heel, blinding.
            HostSession.Type("TINSURFACE", "W-EG", "-100,-200,100", "200,-200,100", "200,100,100", "-100,100,100", "",
                "TINSURFACE", "W-REF", "-100,-200,101", "200,-200,101", "200,100,101", "-100,100,101", "",
                "TINSURFACE", "W-SL", "-100,-200,105", "200,-200,90", "200,100,90", "-100,100,105", "");
            string route = Handle(HostSession.Type("PLINE", "0,-50", "40,-50", ""), "Polyline");
            string perde = Handle(HostSession.Type("PLINE", "-0.2,0", "0.2,0", "0.2,3", "-0.2,3", "C"), "Polyline");
            string temel = Handle(HostSession.Type("PLINE", "-1,-0.6", "1.5,-0.6", "1.5,0", "-1,0", "C"), "Polyline");
            string topuk = Handle(HostSession.Type("PLINE", "1.5,-0.6", "1.8,-0.6", "1.8,-0.2", "1.5,-0.2", "C"), "Polyline");
            string grobeton = Handle(HostSession.Type("PLINE", "-1.1,-0.7", "1.9,-0.7", "1.9,-0.6", "-1.1,-0.6", "C"), "Polyline");

            string output = HostSession.Behind(new _valmeTia.ProfilEditoru(), "click Duvar Araçları",
                "set TextBox#4 TIP-A", "click PERDE POLYLINE SEÇ", perde, "click TEMEL POLYLINE SEÇ", temel,
                "click TOPUK BETONU SEÇ", topuk, "click GROBETON POLYLINE SEÇ", grobeton, "click REFERANS NOKTASI SEÇ", "0,0",
                "click DUVAR TİPKESİTİ BLOCK OLARAK KAYDET",
                "click MEVCUT TİPLERDEN ÖRNEK ARALIKLAR",
                "click GÜZERGAH SEÇ", route, "click YÜZEY LİSTESİNİ YENİLE",
                "select ComboBox#0 " + Index("W-EG"), "select ComboBox#1 " + Index("W-REF"),
                "click OTOMATİK DUVAR TASARIMINI HESAPLA", "rows DataGridView#1",
                "click KAZI GRADING / YÜZEY / KÜBAJ OLUŞTUR", "click KÜBAJ TABLOSU ÇİZ", "100,100",
                "check Solid oluştur", "check 3D Polyline oluştur", "click 3D DUVAR OLUŞTUR", "click DUVAR PROFİLİNİ ÇİZ", "0,200", "controls",
                "select ComboBox#0 " + Index("W-SL"), "select ComboBox#1 " + Index("W-SL"), "click OTOMATİK DUVAR TASARIMINI HESAPLA",
                "click DUVAR PROFİLİNİ ÇİZ", "0,300", "rows DataGridView#1", "close", "close");
            // Four 10 m panels of TIP-A: top 0.30 above the higher surface (101.3), foundation 0.50 under the lower (99.5).
            Assert.Equal(4, output.Split('\n').Count(l => l.Contains("| TIP-A | 1.8 | 1.8 | 101.3 | 99.5 |")));
            // The pit: blinding 3.0 m wide plus 0.5 m margin each side at 98.8, 1:1 slopes to the terrain at 100:
            // (4.0 + 6.4) / 2 × 1.2 = 6.24 m² over 40 m plus 0.5 m past each end.
            Assert.Contains("Kazı=255.84 m³   Dolgu=0 m³", output);
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            Assert.True(((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead)).Has("TIP-A"));
            Assert.True(Index("DUVAR_KAZI") >= 0);
            // Each panel's four parts swept along it, the top and foundation lines in 3D, the volume table (rows + header + totals).
            var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            Assert.Equal(16, ms.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<Solid3d>().Count());
            var table = ms.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<Table>().Last();
            Assert.Equal("255.840", table.Cells[table.Rows.Count - 1, 3].TextString);
            Assert.Contains(ms.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<Polyline>(), p => p.Layer == "DUVAR_PROFIL_PERDE");
            // On a surface falling 0.05 per metre, the recompute before the profile keeps panel 2 at its own top (99.8), not panel 1's.
            Assert.Contains("| 2 | 10 | 20 | TIP-A | 2.3 | 2.3 | 99.8 | 97.5 |", output);
        }

        private static int Index(string surfaceName)
            => Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>()
                .Select(id => ((Surface)id.GetObject(OpenMode.ForRead)).Name).ToList().IndexOf(surfaceName);
    }
}
