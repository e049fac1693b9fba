/*
 * Writes analysis results into the Civil 3D drawing. _1E1AkarsuProfilCiktiService adds one
 * water-surface profile per result set along the stored axis alignment, then a profile view.
 * _1E1AkarsuFloodMapService turns one result set into flood section geometry and checks it. In a
 * single transaction it then creates a water-surface TIN, a depth TIN and a closed boundary
 * polyline on a dedicated layer, and afterwards notifies the dependency manager. Both services
 * take the alignment or surface id from the _1E1AkarsuCalismaDurumu they are given and append
 * entities to the current space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Quality;
using _valmeTia.Moduller._1E1Akarsu.Services;

namespace _valmeTia.Moduller._1E1Akarsu.Civil3D
{
    /// <summary>Water-surface (WSE) profiles of the computed scenarios on the river axis, and a profile view showing them.</summary>
    internal static class _1E1AkarsuProfilCiktiService
    {
        public static ObjectIdCollection Olustur(Database db, _1E1AkarsuCalismaDurumu d, List<_1E1AkarsuSonucSeti> sonuclar, Point3d konum)
        {
            if (d.EksenId.IsNull) throw new InvalidOperationException("Önce akarsu eksenini seçin.");
            var ids = new ObjectIdCollection();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var eksen = (Alignment)tr.GetObject(d.EksenId, OpenMode.ForRead);
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Sets with fewer than two section results are skipped without a message. The
                // remaining sets feed the profile (Km, SuKotu) pairs in ascending Km.
                foreach (var s in sonuclar.Where(x => x.KesitSonuclari.Count >= 2))
                {
                    var p = new Profile("WSE " + s.SenaryoAdi, d.EksenId, s.KesitSonuclari.OrderBy(x => x.Km).Select(x => new KeyValuePair<double, double>(x.Km, x.SuKotu)));
                    ids.Add(ms.AppendEntity(p));
                    tr.AddNewlyCreatedDBObject(p, true);
                }
                // This throws before Commit when every set was skipped, and leaving the using
                // block without Commit aborts the transaction.
                if (ids.Count == 0) throw new InvalidOperationException("Profil için en az iki kesit sonucu gerekir.");
                tr.Commit();
                // The view is created after the commit. Its id is not added to the returned
                // collection, which holds only the profiles.
                ProfileView.Create(d.EksenId, konum, eksen.Name + " - 1E1 Akarsu WSE", ObjectId.Null, ObjectId.Null);
            }
            return ids;
        }
    }

    internal sealed class _1E1AkarsuFloodMapSonucu
    {
        public List<string> Uyarilar { get; } = new List<string>();
        public string WseSurfaceAdi { get; set; }
        public string DepthSurfaceAdi { get; set; }
        public string FloodBoundaryLayer { get; set; }
    }

    /// <summary>
    /// Flood map of one result set: a TIN of the water surface between the flooded edges of each section, a TIN of
    /// the water depth over the terrain, and the flood boundary as a closed polyline on its own layer.
    /// </summary>
    internal static class _1E1AkarsuFloodMapService
    {
        public const string SinirKatmani = "1E1_AKARSU_TASKIN_SINIRI";

        public static _1E1AkarsuFloodMapSonucu Olustur(Database db, _1E1AkarsuCalismaDurumu d, _1E1AkarsuSonucSeti sonuc)
        {
            if (d.YuzeyId.IsNull) throw new InvalidOperationException("Önce arazi yüzeyini seçin.");
            var r = new _1E1AkarsuFloodMapSonucu();
            var kesitler = _1E1AkarsuSonucGeometriService.TaskinKesitleriniOlustur(d, sonuc);
            // Each section warning is prefixed with its Km to three decimals, e.g. "1.250: ...".
            foreach (var k in kesitler) r.Uyarilar.AddRange(k.Uyarilar.Select(u => k.Km.ToString("0.000") + ": " + u));
            // Only the geometry warnings gathered so far reach the quality check. Depth warnings
            // added later in the transaction cannot change the Invalid verdict.
            var kalite = _1E1AkarsuFloodKaliteMotoru.Degerlendir(kesitler, r.Uyarilar);
            // An Invalid verdict stops the method before anything is created in the drawing, and
            // the message joins every warning.
            if (kalite == Domain.Quality._1E1AkarsuFloodKalitesi.Invalid) throw new InvalidOperationException("Taşkın sınırı geçersiz: " + string.Join("; ", r.Uyarilar));
            // Surface names come from the scenario name: scenario "Q100" gives 1E1_AKARSU_Q100_WSE
            // and 1E1_AKARSU_Q100_DERINLIK.
            string ad = "1E1_AKARSU_" + sonuc.SenaryoAdi;
            r.WseSurfaceAdi = ad + "_WSE";
            r.DepthSurfaceAdi = ad + "_DERINLIK";
            r.FloodBoundaryLayer = SinirKatmani;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var arazi = (Autodesk.Civil.DatabaseServices.Surface)tr.GetObject(d.YuzeyId, OpenMode.ForRead);
                // All sections' water-surface points, flattened in section order. This one list
                // feeds both TINs.
                var su = kesitler.SelectMany(k => k.SuYuzeyiNoktalari).ToList();
                var wse = (TinSurface)tr.GetObject(TinSurface.Create(db, r.WseSurfaceAdi), OpenMode.ForWrite);
                wse.AddVertices(new Point3dCollection(su.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()));
                var derinlik = (TinSurface)tr.GetObject(TinSurface.Create(db, r.DepthSurfaceAdi), OpenMode.ForWrite);
                var dn = new Point3dCollection();
                foreach (var p in su)
                {
                    // Depth is water level minus terrain at the same XY, clamped at 0: Z 101.2
                    // over ground 100.5 gives 0.7, and Z below ground gives 0. When the terrain
                    // lookup throws, the point is dropped and its XY goes into the warnings, so
                    // the depth TIN can have fewer vertices than the WSE TIN.
                    try { dn.Add(new Point3d(p.X, p.Y, Math.Max(0, p.Z - arazi.FindElevationAtXY(p.X, p.Y)))); }
                    catch { r.Uyarilar.Add("Derinlik noktası arazi dışında: " + p.X.ToString("0.00") + "," + p.Y.ToString("0.00")); }
                }
                derinlik.AddVertices(dn);
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // The layer is created only when missing; later runs reuse it.
                if (!lt.Has(SinirKatmani))
                {
                    lt.UpgradeOpen();
                    var ltr = new LayerTableRecord { Name = SinirKatmani };
                    lt.Add(ltr);
                    tr.AddNewlyCreatedDBObject(ltr, true);
                }
                // Left edges in section order, then right edges in reverse, form one ring. For
                // sections 1, 2, 3 the vertices are L1 L2 L3 R3 R2 R1, and Closed joins R1 back to
                // L1.
                var sinir = kesitler.Select(k => k.SolSinir).Concat(kesitler.Select(k => k.SagSinir).Reverse()).ToList();
                var pl = new Polyline { Closed = true, Layer = SinirKatmani };
                for (int i = 0; i < sinir.Count; i++) pl.AddVertexAt(i, new Point2d(sinir[i].X, sinir[i].Y), 0, 0, 0);
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
            }
            // Called after the commit, on the success path only; any exception above skips it.
            Application._1E1AkarsuBagimlilikYoneticisi.FloodTamamlandi(d.Proje, sonuc.ReachId, sonuc.SenaryoId);
            return r;
        }
    }
}
