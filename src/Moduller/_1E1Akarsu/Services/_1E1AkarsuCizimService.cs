/*
 * Draws the previewed sections into the current space inside one transaction. Only valid sections
 * are used, in station order. The service creates a sample-line group on the axis and one sample
 * line per section. It then draws three open 3D polylines through the effective thalweg and bank
 * points. Bank elevations, and any missing thalweg level, are read from the surface. ModelGuncel
 * is set only after the transaction commits.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    /// <summary>
    /// Puts the previewed sections into the drawing as Civil 3D objects: a sample-line group on the river axis
    /// with one sample line per valid section (the terrain surface as its section source when enabled), and 3D
    /// polylines along the thalweg and both banks.
    /// </summary>
    internal static class _1E1AkarsuCizimService
    {
        public static string Olustur(Database db, _1E1AkarsuCalismaDurumu d)
        {
            // Both the surface and the axis must be chosen first. No transaction has been started
            // yet when this throws.
            if (d.EksenId.IsNull || d.YuzeyId.IsNull) throw new InvalidOperationException("Önce arazi yüzeyini ve akarsu eksenini seçin.");
            // Invalid sections are dropped and the rest sorted by Km. This keeps the polyline
            // vertices and sample lines in station order, whatever the preview's order is.
            var kesitler = (d.OnizlemeKesitleri ?? new System.Collections.Generic.List<_1E1AkarsuKesiti>()).Where(x => x.Gecerli).OrderBy(x => x.Km).ToList();
            if (kesitler.Count < 2) throw new InvalidOperationException("Önce en az iki geçerli kesit önizlemesi oluşturun.");
            // Looking up the active reach also fills in missing project parts. Its name goes into
            // the sample-line group name.
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            int hat = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var eksen = (Alignment)tr.GetObject(d.EksenId, OpenMode.ForRead);
                var yuzey = (Autodesk.Civil.DatabaseServices.Surface)tr.GetObject(d.YuzeyId, OpenMode.ForRead);
                var grupId = SampleLineGroup.Create("1E1_AKARSU_" + reach.Ad, d.EksenId);
                var grup = (SampleLineGroup)tr.GetObject(grupId, OpenMode.ForWrite);
                if (d.Ayarlar.CivilKesitKaynaklariniEtkinlestir) grup.SectionSourceIds.Add(d.YuzeyId);
                foreach (var k in kesitler)
                {
                    // Each line runs straight across the axis at the section's station, from
                    // SolGenislik on the left (negative offset) to SagGenislik on the right. With
                    // the defaults of 50 and 50, each line is 100 units long.
                    var pts = new Point2dCollection { Plan(eksen, k.Km, -d.Ayarlar.SolGenislik), Plan(eksen, k.Km, d.Ayarlar.SagGenislik) };
                    // The name comes from the river station, with up to three decimals. For
                    // example, 1234.5 gives "RS 1234.5".
                    SampleLine.Create("RS " + k.RiverStation.ToString("0.###"), grupId, pts);
                    hat++;
                }
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // The thalweg uses the effective level, which may be interpolated for a hand-moved
                // thalweg. The banks pass NaN so that their level is read from the surface.
                Cizgi(tr, ms, kesitler.Select(k => Uc(eksen, yuzey, k.Km, k.EtkinTalvegOffset, k.EtkinTalvegKotu)));
                Cizgi(tr, ms, kesitler.Select(k => Uc(eksen, yuzey, k.Km, k.EtkinSolKiyiOffset, double.NaN)));
                Cizgi(tr, ms, kesitler.Select(k => Uc(eksen, yuzey, k.Km, k.EtkinSagKiyiOffset, double.NaN)));
                tr.Commit();
            }
            // Reached only after Commit. If anything above throws, the transaction is disposed
            // uncommitted and the flag keeps its earlier value.
            d.ModelGuncel = true;
            return hat + " sample line, 3 adet 3D polyline";
        }

        private static Point2d Plan(Alignment a, double km, double offset)
        {
            double x = 0, y = 0;
            // PointLocation turns the station plus the signed offset into plan X and Y.
            a.PointLocation(km, offset, ref x, ref y);
            return new Point2d(x, y);
        }

        private static Point3d Uc(Alignment a, Autodesk.Civil.DatabaseServices.Surface s, double km, double offset, double kot)
        {
            var p = Plan(a, km, offset);
            // A point where the surface gives no elevation gets level 0 instead of aborting the
            // whole drawing.
            if (double.IsNaN(kot)) { try { kot = s.FindElevationAtXY(p.X, p.Y); } catch { kot = 0; } }
            return new Point3d(p.X, p.Y, kot);
        }

        private static void Cizgi(Transaction tr, BlockTableRecord ms, System.Collections.Generic.IEnumerable<Point3d> noktalar)
        {
            // A simple, open polyline through the points in the order given, which is the Km order
            // set above.
            var pl = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(noktalar.ToArray()), false);
            ms.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }
    }
}
