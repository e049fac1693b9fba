/*
 * Computes a wall's excavation section by section along its route and turns it into cut and fill
 * quantities and drawing objects. KaziGradingVeKubajOlustur thins the design samples with
 * OrnekleriSec, sizes each pit from the type block through TipGenisligi, finds both daylight
 * offsets with GunIsigi against terrain heights from Yukseklik, integrates the areas and chains
 * them into average-end-area volumes. Only after all sections are done does it open one locked
 * transaction to draw the daylight lines and build the TIN. KubajTablosuCiz and KubajiCsvAktar
 * read the returned DuvarKaziSonucu and need its rows to be filled first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using CivilSurface = Autodesk.Civil.DatabaseServices.Surface;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace _valmeTia
{
    /// <summary>
    /// The wall's excavation: at each Km the pit reaches from the type section's lowest point (at the panel's
    /// foundation top) across the foundation's width (or the side targets, if wider) plus the working margin,
    /// then rises at the cut slope (H:V) to the terrain. Cut is the terrain above the pit, fill the pit bottom
    /// above the terrain; volumes by average end areas. Optionally the daylight lines, a TIN of the pit and a
    /// volume table or CSV.
    /// </summary>
    internal static class DuvarKaziGradingService
    {
        /// <summary>
        /// Offset step shared by the daylight search and the area strips; it limits the accuracy of
        /// the strip sums, while each daylight point is then refined by bisection.
        /// </summary>
        private const double KesitAdimi = 0.1;

        internal static DuvarKaziSonucu KaziGradingVeKubajOlustur(Document doc, DuvarTasarimSonucu sonuc, DuvarKaziKriterleri kriter)
        {
            // A computed design with a route and at least two samples is required, otherwise there
            // is no Km range to build volumes over.
            if (sonuc == null || sonuc.Guzergah == null || sonuc.Ornekler.Count < 2) throw new InvalidOperationException("Önce duvar hesaplanmalıdır.");
            if (kriter == null) kriter = new DuvarKaziKriterleri();
            // Normalize also turns GradingOlustur on whenever a surface or volumes are requested.
            kriter.Normalize();
            var kazi = new DuvarKaziSonucu();
            Database db = doc.Database;
            var arazi = (CivilSurface)sonuc.AraziSurfaceId.GetObject(OpenMode.ForRead);
            var solCizgi = new List<Point3d>(); var sagCizgi = new List<Point3d>(); var yuzeyNoktalari = new Point3dCollection();
            // NaN marks that no section has been handled yet, so the first row keeps zero volume.
            double oncekiKm = double.NaN, oncekiKazi = 0, oncekiDolgu = 0;

            foreach (DuvarTasarimOrnegi o in OrnekleriSec(sonuc.Ornekler, kriter.OrneklemeAraligi))
            {
                // The panel whose Km range holds this sample, with a tiny tolerance at shared
                // ends; when none does, the sample's own type and foundation top are used below.
                DuvarAno ano = sonuc.Anolar.FirstOrDefault(a => o.Km >= a.BaslangicKm - 1e-9 && o.Km <= a.BitisKm + 1e-9);
                double minX, maxX, minY;
                TipGenisligi(db, ano == null ? o.TipAdi : ano.TipAdi, out minX, out maxX, out minY);
                // minY is zero or negative, so the pit bottom lies at or below the foundation top;
                // e.g. foundation top 102.40 and minY -0.60 give 101.80.
                double tabanKot = (ano == null ? o.TemelUstKotu : ano.TemelUstKotu) + minY;
                // Half-widths from the axis: e.g. block minX -1.2 and left target 2.0 give
                // max(1.2, 2.0) + 0.5 margin = 2.5 on the left.
                double sol = Math.Max(-minX, o.SolTemelHedefGenisligi) + kriter.CalismaPayi;
                double sag = Math.Max(maxX, o.SagTemelHedefGenisligi) + kriter.CalismaPayi;
                Vector2d yon;
                Point2d eksen = DuvarCivil3dService.GuzergahNoktasi(sonuc.Guzergah, o.Km, out yon);
                // Turning the route direction by +90° gives the left normal, so positive offsets
                // go left.
                var solYon = new Vector2d(-yon.Y, yon.X);
                // Rise per unit of run: 2H:1V gives 0.5, so 4 m beyond the bottom edge the slope
                // is 2 m higher. A zero horizontal part gives an infinite gradient, a vertical
                // wall whose daylight falls on the bottom edge.
                double egim = kriter.SevYatay <= 0 ? double.PositiveInfinity : kriter.SevDusey / kriter.SevYatay;

                // Cross-section offsets: left positive. The pit profile is the bottom between -sag and +sol, then the slopes.
                Func<double, double> cukur = s => s > sol ? tabanKot + (s - sol) * egim : s < -sag ? tabanKot + (-sag - s) * egim : tabanKot;
                // NaN where the terrain surface has no elevation at that point.
                Func<double, double> zemin = s => Yukseklik(arazi, eksen + solYon * s);
                double solGun = GunIsigi(cukur, zemin, sol, 1, kriter.MaksimumGradingMesafesi, kazi.Uyarilar, o.Km, "sol");
                // GunIsigi multiplies the found offset by the side sign, so the right result comes
                // back positive; the minus turns it back into a negative offset.
                double sagGun = -GunIsigi(cukur, zemin, -sag, -1, kriter.MaksimumGradingMesafesi, kazi.Uyarilar, o.Km, "sağ");
                double kaziAlan = 0, dolguAlan = 0;
                // Midpoint strips run from the right daylight to the left daylight; the last strip
                // is shortened so the sum ends exactly at solGun.
                for (double s = sagGun; s < solGun - 1e-9; s += KesitAdimi)
                {
                    double ds = Math.Min(KesitAdimi, solGun - s), m = s + ds / 2;
                    double fark = zemin(m) - cukur(m);
                    // Terrain above the pit counts as cut anywhere in the section; pit above
                    // terrain counts as fill only over the bottom width.
                    if (fark > 0) kaziAlan += fark * ds; else if (m >= -sag && m <= sol) dolguAlan += -fark * ds;
                }
                var satir = new DuvarKubajSatiri { Km = o.Km, KaziAlani = kaziAlan, DolguAlani = dolguAlan };
                // Average end areas: areas 10 and 14 at Km 100 and 120 give (10 + 14) / 2 × 20 =
                // 240 on the second row.
                if (!double.IsNaN(oncekiKm))
                {
                    double l = o.Km - oncekiKm;
                    satir.KaziHacmi = (oncekiKazi + kaziAlan) / 2 * l;
                    satir.DolguHacmi = (oncekiDolgu + dolguAlan) / 2 * l;
                }
                if (kriter.KubajHesapla) kazi.Kubaj.Add(satir);
                // Totals are summed even when KubajHesapla keeps no rows.
                kazi.ToplamKazi += satir.KaziHacmi;
                kazi.ToplamDolgu += satir.DolguHacmi;
                oncekiKm = o.Km; oncekiKazi = kaziAlan; oncekiDolgu = dolguAlan;

                // Daylight points take the pit elevation there, which at the crossing equals the
                // terrain.
                Point2d pSol = eksen + solYon * solGun, pSag = eksen + solYon * sagGun;
                solCizgi.Add(new Point3d(pSol.X, pSol.Y, cukur(solGun)));
                sagCizgi.Add(new Point3d(pSag.X, pSag.Y, cukur(sagGun)));
                // Four vertices per section, right to left: right daylight, right bottom edge,
                // left bottom edge, left daylight; the TIN joins them across sections.
                foreach (double s in new[] { sagGun, -sag, sol, solGun })
                {
                    Point2d q = eksen + solYon * s;
                    yuzeyNoktalari.Add(new Point3d(q.X, q.Y, cukur(s)));
                }
            }
            // The working margin also runs past both ends of the wall: the end sections are carried on by it.
            if (kazi.Kubaj.Count > 0 && kriter.CalismaPayi > 0)
            {
                // Runs only when rows were kept. With margin 0.5 and a first cut area of 12, the
                // first row gains 12 × 0.5 = 6; the new start row carries the areas but no volume,
                // the new end row the last areas times the margin.
                var ilk = kazi.Kubaj[0]; var son = kazi.Kubaj[kazi.Kubaj.Count - 1];
                var bas = new DuvarKubajSatiri { Km = ilk.Km - kriter.CalismaPayi, KaziAlani = ilk.KaziAlani, DolguAlani = ilk.DolguAlani };
                var bit = new DuvarKubajSatiri { Km = son.Km + kriter.CalismaPayi, KaziAlani = son.KaziAlani, DolguAlani = son.DolguAlani, KaziHacmi = son.KaziAlani * kriter.CalismaPayi, DolguHacmi = son.DolguAlani * kriter.CalismaPayi };
                ilk.KaziHacmi += ilk.KaziAlani * kriter.CalismaPayi;
                ilk.DolguHacmi += ilk.DolguAlani * kriter.CalismaPayi;
                kazi.Kubaj.Insert(0, bas);
                kazi.Kubaj.Add(bit);
                // The totals get the same two end prisms so they still equal the sum of the row
                // volumes.
                kazi.ToplamKazi += (ilk.KaziAlani + son.KaziAlani) * kriter.CalismaPayi;
                kazi.ToplamDolgu += (ilk.DolguAlani + son.DolguAlani) * kriter.CalismaPayi;
            }
            kazi.ToplamNet = kazi.ToplamKazi - kazi.ToplamDolgu;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                if (kriter.GradingOlustur)
                    foreach (var cizgi in new[] { solCizgi, sagCizgi })
                    {
                        // One open 3D polyline per side through the daylight points in Km order,
                        // on the layer KatmanHazirla returns.
                        var p3 = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(cizgi.ToArray()), false) { Layer = DuvarCivil3dService.KatmanHazirla(tr, db, "DUVAR_KAZI_GRADING") };
                        ms.AppendEntity(p3);
                        tr.AddNewlyCreatedDBObject(p3, true);
                    }
                if (kriter.KaziYuzeyiOlustur)
                {
                    // The new surface's id is kept in the result; the pit points are then added to
                    // it as vertices.
                    kazi.KaziSurfaceId = TinSurface.Create(db, kriter.KaziYuzeyAdi);
                    ((TinSurface)tr.GetObject(kazi.KaziSurfaceId, OpenMode.ForWrite)).AddVertices(yuzeyNoktalari);
                }
                tr.Commit();
            }
            return kazi;
        }

        /// <summary>Samples about the sampling interval apart, the first and last always kept.</summary>
        private static IEnumerable<DuvarTasarimOrnegi> OrnekleriSec(List<DuvarTasarimOrnegi> ornekler, double aralik)
        {
            // NegativeInfinity lets the first sample through; son then tracks the Km last kept.
            double son = double.NegativeInfinity;
            for (int i = 0; i < ornekler.Count; i++)
                if (i == 0 || i == ornekler.Count - 1 || ornekler[i].Km - son >= aralik - 1e-9) { son = ornekler[i].Km; yield return ornekler[i]; }
        }

        /// <summary>The type section's extent across (left negative) and its lowest point below the reference.</summary>
        private static void TipGenisligi(Database db, string tipAdi, out double minX, out double maxX, out double minY)
        {
            // An empty or unknown type name leaves all three at zero, so the pit is sized by the
            // side targets and the margin alone.
            minX = 0; maxX = 0; minY = 0;
            var bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
            if (string.IsNullOrEmpty(tipAdi) || !bt.Has(tipAdi)) return;
            bool ilk = true;
            foreach (ObjectId id in (BlockTableRecord)bt[tipAdi].GetObject(OpenMode.ForRead))
            {
                var e = (Entity)id.GetObject(OpenMode.ForRead);
                var ext = e.GeometricExtents;
                if (ilk) { minX = ext.MinPoint.X; maxX = ext.MaxPoint.X; minY = ext.MinPoint.Y; ilk = false; }
                else { minX = Math.Min(minX, ext.MinPoint.X); maxX = Math.Max(maxX, ext.MaxPoint.X); minY = Math.Min(minY, ext.MinPoint.Y); }
            }
            // Clamping keeps the block origin inside the extent, so minX ≤ 0 ≤ maxX and minY ≤ 0
            // even for a block drawn wholly on one side.
            minX = Math.Min(minX, 0); maxX = Math.Max(maxX, 0); minY = Math.Min(minY, 0);
        }

        private static double Yukseklik(CivilSurface yuzey, Point2d p)
        {
            // Points off the terrain make FindElevationAtXY throw; NaN carries that to the
            // callers.
            try { return yuzey.FindElevationAtXY(p.X, p.Y); }
            catch { return double.NaN; }
        }

        /// <summary>The offset where the pit slope, starting at the bottom edge and going outwards, meets the terrain.</summary>
        private static double GunIsigi(Func<double, double> cukur, Func<double, double> zemin, double kenar, int yonIsareti, double maxMesafe, List<string> uyarilar, double km, string taraf)
        {
            double onceki = kenar;
            // Walks outward from the bottom edge in steps of KesitAdimi up to the maximum
            // distance.
            for (double d = KesitAdimi; d <= maxMesafe + 1e-9; d += KesitAdimi)
            {
                double s = kenar + yonIsareti * d;
                double z = zemin(s);
                // Leaving the terrain stops the search and falls through to the warning.
                if (double.IsNaN(z)) break;
                if (cukur(s) >= z)
                {
                    double a = onceki, b = s;
                    // Forty halvings shrink a 0.1 bracket to about 1e-13, keeping b on the side
                    // where the pit meets or passes the terrain.
                    for (int k = 0; k < 40; k++) { double m = (a + b) / 2; if (cukur(m) >= zemin(m)) b = m; else a = m; }
                    return yonIsareti * (a + b) / 2;
                }
                onceki = s;
            }
            uyarilar.Add("Km " + km.ToString("0.###", CultureInfo.InvariantCulture) + " " + taraf + " tarafta şev araziyle maksimum mesafe içinde kesişmedi.");
            // With no crossing the daylight goes to the maximum distance beyond the edge, e.g.
            // edge 2.5 and 50 give 52.5, with the side sign applied.
            return yonIsareti * (kenar + yonIsareti * maxMesafe);
        }

        /// <summary>
        /// Shared by the table header row and the CSV header line.
        /// </summary>
        private static string[] Basliklar => new[] { "Km", "Kazı Alanı (m2)", "Dolgu Alanı (m2)", "Kazı Hacmi (m3)", "Dolgu Hacmi (m3)" };

        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark, so ';' columns read the same in any
        /// locale.
        /// </summary>
        private static string Sayi(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>A table at the point: one row a Km, then the totals.</summary>
        internal static void KubajTablosuCiz(Document doc, DuvarTasarimSonucu sonuc, DuvarKaziSonucu kazi, Point3d konum)
        {
            if (kazi == null || kazi.Kubaj.Count == 0) throw new InvalidOperationException("Önce kazı gradingi ve kübaj hesabı yapılmalıdır.");
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = new Table { Position = konum };
                // Title row, header row, one row per volume row and a totals row: 10 volume rows
                // give 13.
                table.SetSize(kazi.Kubaj.Count + 3, 5);
                table.Cells[0, 0].TextString = (sonuc?.DuvarAdi ?? "DUVAR") + " KAZI / DOLGU KÜBAJI";
                for (int c = 0; c < 5; c++) table.Cells[1, c].TextString = Basliklar[c];
                for (int r = 0; r < kazi.Kubaj.Count; r++)
                {
                    var k = kazi.Kubaj[r];
                    string[] v = { Sayi(k.Km), Sayi(k.KaziAlani), Sayi(k.DolguAlani), Sayi(k.KaziHacmi), Sayi(k.DolguHacmi) };
                    for (int c = 0; c < 5; c++) table.Cells[r + 2, c].TextString = v[c];
                }
                int son = kazi.Kubaj.Count + 2;
                // The totals row fills only the label and the two volume columns; the area cells
                // stay empty.
                table.Cells[son, 0].TextString = "TOPLAM";
                table.Cells[son, 3].TextString = Sayi(kazi.ToplamKazi);
                table.Cells[son, 4].TextString = Sayi(kazi.ToplamDolgu);
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                ms.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
                tr.Commit();
            }
        }

        /// <summary>The volume rows as CSV (';', UTF-8 with BOM), then the totals.</summary>
        internal static void KubajiCsvAktar(DuvarTasarimSonucu sonuc, DuvarKaziSonucu kazi, string yol)
        {
            if (kazi == null || kazi.Kubaj.Count == 0) throw new InvalidOperationException("Önce kazı gradingi ve kübaj hesabı yapılmalıdır.");
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", Basliklar));
            foreach (var k in kazi.Kubaj) sb.AppendLine(string.Join(";", Sayi(k.Km), Sayi(k.KaziAlani), Sayi(k.DolguAlani), Sayi(k.KaziHacmi), Sayi(k.DolguHacmi)));
            sb.AppendLine(string.Join(";", "TOPLAM", "", "", Sayi(kazi.ToplamKazi), Sayi(kazi.ToplamDolgu)));
            // UTF8Encoding(true) writes the BOM; any file at the path is replaced.
            File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        }
    }
}
