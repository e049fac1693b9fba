/*
 * Registers three AutoCAD commands. Two of them open modeless windows and keep each one in a
 * static field for the whole session. A repeat call brings the existing window forward instead of
 * building another, and a FormClosed handler clears the field so the next call creates a fresh
 * window. The third command collects filter criteria at the command line into a criteria object.
 * It steps a scan session in batches of 500 until the scan completes, then either passes the
 * matches to the AutoCAD selection or runs a deletion session in the same stepped way.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;

namespace _valmeTia
{
    public sealed class GeometriToolKomutlari
    {
        /// <summary>
        /// Shared by all calls of the command, and set back to null by the close handler so a
        /// closed window is never reused.
        /// </summary>
        private static GeometriTools _geometriFormu;
        private static TemelKoseCogoForm _cornerPointFormu;

        [CommandMethod("GEOMETRYTOOL", CommandFlags.Session)]
        public void GeometryToolAc()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // The IsDisposed test also rejects a form that was disposed while the field still
            // points to it.
            if (_geometriFormu != null && !_geometriFormu.IsDisposed)
            {
                _geometriFormu.BringToFront();
                _geometriFormu.Activate();
            }
            else
            {
                _geometriFormu = new GeometriTools();
                _geometriFormu.FormClosed += (s, args) => { _geometriFormu = null; };
                Application.ShowModelessDialog(null, _geometriFormu, false);
            }
        }

        [CommandMethod("CORNERPOINT", CommandFlags.Session)]
        public void CornerPointAc()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            CivilDocument civilDoc = CivilApplication.ActiveDocument;

            // The window needs both the drawing and the Civil document, so without either one the
            // command does nothing.
            if (doc == null || civilDoc == null) return;

            if (_cornerPointFormu != null && !_cornerPointFormu.IsDisposed)
            {
                _cornerPointFormu.BringToFront();
                _cornerPointFormu.Activate();
            }
            else
            {
                // A reused window is not given the currently active documents again; it keeps the
                // ones passed here.
                _cornerPointFormu = new TemelKoseCogoForm(doc, civilDoc);
                _cornerPointFormu.FormClosed += (s, args) => { _cornerPointFormu = null; };
                Application.ShowModelessDialog(null, _cornerPointFormu, false);
            }
        }

        /// <summary>
        /// Advanced object selection (a button of the geometry tools window): the filters are asked at the
        /// command line (Enter leaves one unset), the whole drawing or a window is scanned, the match count is
        /// reported, then the matches are selected or erased.
        /// </summary>
        [CommandMethod("ADVANCEDSELECT", CommandFlags.Redraw)]
        public void GelismisNesneSecimi()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // Gives the trimmed text, or null on cancel or any status other than OK, and callers
            // use that null to end the command.
            string Metin(string mesaj)
            {
                PromptResult r = ed.GetString(new PromptStringOptions(mesaj) { AllowSpaces = true });
                return r.Status == PromptStatus.OK ? r.StringResult.Trim() : null;
            }
            string Secenek(string mesaj, string kelimeler)
            {
                var o = new PromptKeywordOptions(mesaj, kelimeler);
                // The first keyword is the default, so Enter picks Hepsi, Tumu or Sec.
                o.Keywords.Default = o.Keywords[0].GlobalName;
                PromptResult r = ed.GetKeywords(o);
                return r.Status == PromptStatus.OK ? r.StringResult : null;
            }

            ed.WriteMessage("\nTürler: " + string.Join(", ", GelismisNesneSecimMotoru.MevcutTurleriGetir(doc).Select(t => t.Anahtar)));
            string turler = Metin("\nTürler (virgülle) <hepsi>: ");
            if (turler == null) return;
            ed.WriteMessage("\nKatmanlar: " + string.Join(", ", GelismisNesneSecimMotoru.KatmanlariGetir(doc)));
            string katman = Metin("\nKatman <hepsi>: ");
            // If the layer prompt was cancelled, this prompt is skipped and stays null, so the
            // single check on the next line covers both prompts; the same chaining is used for the
            // text, block name and area prompts.
            string kapali = katman == null ? null : Secenek("\nKapalı/açık [Hepsi/Kapali/Acik] <Hepsi>: ", "Hepsi Kapali Acik");
            if (kapali == null) return;
            // Enum.Parse needs each keyword name to match a GelismisKapaliFiltre member name
            // exactly.
            var kriter = new GelismisNesneFiltreKriterleri { KatmanTamAdi = katman, KapaliFiltre = (GelismisKapaliFiltre)Enum.Parse(typeof(GelismisKapaliFiltre), kapali) };
            // For example "Line,,Circle " gives the keys Line and Circle, and an empty answer adds
            // no keys.
            kriter.TurAnahtarlari.UnionWith(turler.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()));

            string[] sinirAdlari = { "En az kırık noktası", "En çok kırık noktası", "En az uzunluk", "En çok uzunluk", "En az alan", "En çok alan" };
            // Slot order follows sinirAdlari, and a null slot means that bound was not given.
            var s = new double?[6];
            for (int i = 0; i < 6; i++)
            {
                PromptDoubleResult r = ed.GetDouble(new PromptDoubleOptions("\n" + sinirAdlari[i] + " <yok>: ") { AllowNone = true });
                // Cancel ends the command, while Enter returns None and leaves the slot null.
                if (r.Status == PromptStatus.Cancel) return;
                if (r.Status == PromptStatus.OK) s[i] = r.Value;
            }
            // The break-point bounds are truncated toward zero, so 3.9 becomes 3. An unset bound
            // stores 0 with its active flag false.
            kriter.MinKirikAktif = s[0].HasValue; kriter.MinKirik = (int)(s[0] ?? 0);
            kriter.MaxKirikAktif = s[1].HasValue; kriter.MaxKirik = (int)(s[1] ?? 0);
            kriter.MinUzunlukAktif = s[2].HasValue; kriter.MinUzunluk = s[2] ?? 0;
            kriter.MaxUzunlukAktif = s[3].HasValue; kriter.MaxUzunluk = s[3] ?? 0;
            kriter.MinAlanAktif = s[4].HasValue; kriter.MinAlan = s[4] ?? 0;
            kriter.MaxAlanAktif = s[5].HasValue; kriter.MaxAlan = s[5] ?? 0;
            kriter.MetinIcerir = Metin("\nMetin içerir <hepsi>: ");
            kriter.BlokAdiIcerir = kriter.MetinIcerir == null ? null : Metin("\nBlok adı içerir <hepsi>: ");
            string alanSecimi = kriter.BlokAdiIcerir == null ? null : Secenek("\nAlan [Tumu/Pencere] <Tumu>: ", "Tumu Pencere");
            if (alanSecimi == null) return;

            var alan = new GelismisTaramaAlani();
            if (alanSecimi == "Pencere")
            {
                PromptPointResult p1 = ed.GetPoint("\nPencerenin ilk köşesi: ");
                if (p1.Status != PromptStatus.OK) return;
                PromptPointResult p2 = ed.GetCorner("\nKarşı köşe: ", p1.Value);
                if (p2.Status != PromptStatus.OK) return;
                // The corners are ordered so that Min is never greater than Max, whatever the drag
                // direction. For example, (10,5) and (2,8) give X from 2 to 10 and Y from 5 to 8.
                alan = new GelismisTaramaAlani { Mod = GelismisTaramaAlanModu.PencereIci, MinX = Math.Min(p1.Value.X, p2.Value.X), MinY = Math.Min(p1.Value.Y, p2.Value.Y), MaxX = Math.Max(p1.Value.X, p2.Value.X), MaxY = Math.Max(p1.Value.Y, p2.Value.Y) };
            }
            GelismisTaramaOturumu tarama = GelismisNesneSecimMotoru.TaramaOturumuOlustur(doc, alan, kriter);
            while (!tarama.Tamamlandi) GelismisNesneSecimMotoru.TaramaAdimi(doc, tarama, 500);
            ed.WriteMessage("\n{0} nesne kriterlere uydu.", tarama.Sonuclar.Count);

            // If this prompt is cancelled it gives null, which matches neither branch, so the
            // command ends without selecting or erasing.
            string islem = Secenek("\nİşlem [Sec/Sil] <Sec>: ", "Sec Sil");
            if (islem == "Sec") GelismisNesneSecimMotoru.AutoCadSecimineAktar(doc, tarama.Sonuclar);
            if (islem != "Sil") return;
            GelismisSilmeOturumu silme = GelismisNesneSecimMotoru.SilmeOturumuOlustur(tarama.Sonuclar);
            while (!silme.Tamamlandi) GelismisNesneSecimMotoru.SilmeAdimi(doc, silme, 500);
            // Reports how many objects were erased and how many could not be.
            ed.WriteMessage("\n{0} nesne silindi, {1} silinemedi.", silme.Silinen, silme.Basarisiz);
        }
    }
}
