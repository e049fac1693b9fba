using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Geometric deviation of the drawn sections of the latest run in the section registry: per section the axis
    /// is the type-section block's insertion point; a TBM section gets the least-squares circle through the
    /// surveyed (actual) section polyline (centre, radius, RMS of the radial misfit), its largest and smallest
    /// diameter through that centre and the ovalization against the type section's diameter; a NATM section
    /// gets the area centroid of the surveyed outline. The results are stored back into the registry and can be
    /// written as CSV.
    /// </summary>
    internal static class TunelKesitGeometriAnalizi
    {
        /// <summary>
        /// Results are written onto the run's section records and saved with RewriteRun in the same
        /// transaction. Without a commit nothing is stored.
        /// </summary>
        public static TunelGeometriAnalizResult AnalyzeLatest(Document doc, Editor ed)
        {
            var result = new TunelGeometriAnalizResult();
            if (doc == null) { result.Error = "Aktif doküman yok."; return result; }
            Database db = doc.Database;
            TunelKesitCizimKaydi.StoredRun run = TunelKesitCizimKaydi.LoadLatest(db);
            if (run == null || run.Sections.Count == 0) { result.Error = "Çizilmiş tünel kesiti kaydı bulunamadı."; return result; }
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var section in run.Sections)
                {
                    result.TotalSections++;
                    Polyline actual = Find<Polyline>(tr, db, section, "ActualSectionPolyline");
                    BlockReference block = Find<BlockReference>(tr, db, section, "TypeSectionBlock");
                    // Fewer than three vertices give neither a circle nor an area.
                    if (actual == null || block == null || actual.NumberOfVertices < 3) { result.SkippedSections++; continue; }
                    List<Point2d> pts = Enumerable.Range(0, actual.NumberOfVertices).Select(i => actual.GetPoint2dAt(i)).ToList();
                    Point3d axis = block.Position;
                    // The axis is stored before the fit. A section skipped after this point still
                    // keeps these axis values when the run is rewritten.
                    section.AxisWorldX = axis.X; section.AxisWorldY = axis.Y; section.AxisWorldZ = axis.Z;
                    TunelTipKesitKind kind = TunelTipKesitMetaStore.GetKind(db, tr, section.TypeName ?? "");
                    Point2d center;
                    if (kind == TunelTipKesitKind.TBM)
                    {
                        double radius, rms;
                        if (!FitCircle(pts, out center, out radius, out rms)) { result.SkippedSections++; continue; }
                        section.AnalysisKind = "TBM";
                        section.FitRadius = radius; section.FitRms = rms;
                        var distances = pts.Select(p => p.GetDistanceTo(center)).ToList();
                        // Measured only at the vertices. Example: distances from 4.98 to 5.03 give
                        // DMax 10.06, DMin 9.96 and an ovalization of 0.10. With a type diameter
                        // of 10.00, that is 1.0 %.
                        section.DMax = 2 * distances.Max(); section.DMin = 2 * distances.Min();
                        section.ProjectDiameter = DesignDiameter(tr, block);
                        section.Ovalization = section.DMax - section.DMin;
                        // NaN when no type diameter was found. The CSV writes NaN as an empty
                        // field.
                        section.OvalizationPercent = section.ProjectDiameter > 0 ? 100.0 * section.Ovalization / section.ProjectDiameter : double.NaN;
                        result.TbmSections++;
                    }
                    else
                    {
                        if (!Centroid(pts, out center)) { result.SkippedSections++; continue; }
                        section.AnalysisKind = "NATM";
                        result.NatmSections++;
                    }
                    // The fit is 2D, so the centre takes the Z of the axis.
                    section.CenterWorldX = center.X; section.CenterWorldY = center.Y; section.CenterWorldZ = axis.Z;
                    section.CenterOffsetX = center.X - axis.X; section.CenterOffsetY = center.Y - axis.Y;
                }
                TunelKesitCizimKaydi.RewriteRun(tr, db, run);
                tr.Commit();
            }
            result.Success = result.TbmSections + result.NatmSections > 0;
            if (!result.Success) result.Error = "Analiz edilebilir kesit yok (ölçü kesiti veya tipkesit bloğu bulunamadı).";
            if (ed != null) ed.WriteMessage("\nGeometrik sapma analizi: TBM " + result.TbmSections + ", NATM " + result.NatmSections + ", atlanan " + result.SkippedSections);
            return result;
        }

        public static bool ExportLatestCsv(IWin32Window owner, Document doc, out string error)
        {
            error = null;
            TunelKesitCizimKaydi.StoredRun run = doc == null ? null : TunelKesitCizimKaydi.LoadLatest(doc.Database);
            if (run == null || run.Sections.Count == 0) { error = "Çizilmiş tünel kesiti kaydı bulunamadı."; return false; }
            using (var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "TunelGeometrikSapma.csv" })
            {
                // Cancel returns false with error "iptal".
                if (dialog.ShowDialog(owner) != DialogResult.OK) { error = "iptal"; return false; }
                // Invariant culture keeps '.' as the decimal mark, so it cannot clash with the ';'
                // separator. The file is written as UTF-8 with a BOM.
                var ci = CultureInfo.InvariantCulture;
                var sb = new StringBuilder("KM;TIP;ANALIZ;EKSEN_X;EKSEN_Y;MERKEZ_X;MERKEZ_Y;MERKEZ_DX;MERKEZ_DY;R_FIT;KOKH;D_PROJE;D_MAX;D_MIN;OVALLESME;OVALLESME_YUZDE\r\n");
                foreach (var s in run.Sections)
                    sb.Append(string.Join(";", new[] { s.Station.ToString("0.000", ci), s.TypeName ?? "", s.AnalysisKind ?? "" }
                        .Concat(new[] { s.AxisWorldX, s.AxisWorldY, s.CenterWorldX, s.CenterWorldY, s.CenterOffsetX, s.CenterOffsetY, s.FitRadius, s.FitRms, s.ProjectDiameter, s.DMax, s.DMin, s.Ovalization, s.OvalizationPercent }
                        .Select(v => double.IsNaN(v) ? "" : v.ToString("0.0000", ci))))).Append("\r\n");
                File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
            }
            return true;
        }

        private static T Find<T>(Transaction tr, Database db, TunelKesitCizimKaydi.StoredSection section, string role) where T : DBObject
        {
            // Roles are matched case-insensitively. The first entity that resolves, is not erased
            // and has type T is returned. Null is returned otherwise.
            foreach (var e in section.Entities.Where(x => string.Equals(x.Role, role, StringComparison.OrdinalIgnoreCase)))
            {
                ObjectId id = TunelKesitCizimKaydi.ResolveHandle(db, e.Handle);
                if (!id.IsNull && !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is T hit) return hit;
            }
            return null;
        }

        /// <summary>Diameter of the type section: twice the largest distance of its outline vertices from the block's origin.</summary>
        private static double DesignDiameter(Transaction tr, BlockReference block)
        {
            var definition = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
            double r = 0;
            foreach (ObjectId id in definition)
                if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl)
                    for (int i = 0; i < pl.NumberOfVertices; i++) r = Math.Max(r, pl.GetPoint2dAt(i).GetDistanceTo(Point2d.Origin));
            return r > 0 ? 2 * r * Math.Abs(block.ScaleFactors.X) : double.NaN;
        }

        /// <summary>Algebraic least-squares circle (x² + y² + Dx + Ey + F = 0); RMS of the radial misfit.</summary>
        private static bool FitCircle(List<Point2d> pts, out Point2d center, out double radius, out double rms)
        {
            center = Point2d.Origin; radius = rms = double.NaN;
            double mx = pts.Average(p => p.X), my = pts.Average(p => p.Y);
            double suu = 0, svv = 0, suv = 0, suuu = 0, svvv = 0, suvv = 0, svuu = 0;
            foreach (var p in pts)
            {
                double u = p.X - mx, v = p.Y - my;
                suu += u * u; svv += v * v; suv += u * v; suuu += u * u * u; svvv += v * v * v; suvv += u * v * v; svuu += v * u * u;
            }
            double det = suu * svv - suv * suv;
            // A near-zero determinant means the points are collinear or coincident. This limit is
            // absolute, in squared drawing units.
            if (Math.Abs(det) < 1e-12) return false;
            double bu = 0.5 * (suuu + suvv), bv = 0.5 * (svvv + svuu);
            double uc = (bu * svv - bv * suv) / det, vc = (bv * suu - bu * suv) / det;
            center = new Point2d(mx + uc, my + vc);
            radius = Math.Sqrt(uc * uc + vc * vc + (suu + svv) / pts.Count);
            var c = center; double r = radius;
            rms = Math.Sqrt(pts.Average(p => Math.Pow(p.GetDistanceTo(c) - r, 2)));
            return true;
        }

        /// <summary>
        /// Shoelace centroid. a is twice the signed area, so dividing by 3a equals dividing by 6 ×
        /// area. The sign cancels, so either winding works. Example: the square (0,0), (2,0),
        /// (2,2), (0,2) gives a = 8, cx = cy = 24 and centroid (1,1).
        /// </summary>
        private static bool Centroid(List<Point2d> pts, out Point2d center)
        {
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point2d p = pts[i], q = pts[(i + 1) % pts.Count];
                double cross = p.X * q.Y - q.X * p.Y;
                a += cross; cx += (p.X + q.X) * cross; cy += (p.Y + q.Y) * cross;
            }
            center = Point2d.Origin;
            // A zero-area outline has no centroid, so the section is skipped.
            if (Math.Abs(a) < 1e-12) return false;
            center = new Point2d(cx / (3 * a), cy / (3 * a));
            return true;
        }
    }
}
