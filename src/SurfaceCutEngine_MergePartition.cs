/*
 * Merges two TIN surfaces, A and R, into a new named surface. A working copy of A hides every
 * overlap outline, and each region polyline gets a clipped copy of A or R, whichever is higher
 * (Max) or lower (Min) at the region's centroid. All copies are pasted into the output, which A's
 * outline can then bound, and the temporary surfaces are erased. All objects are opened through
 * the caller's transaction, and the helpers assume it is the active document's top transaction.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    public static class SurfaceCutEngine_MergePartition
    {
        /// <summary>
        /// Max keeps the higher surface for a region and Min the lower one; equal elevations pick A
        /// in both modes because the comparisons are &gt;= and &lt;=.
        /// </summary>
        public enum MergeMode { Max = 0, Min = 1 }

        // Boundary eklerken kullanılan orta ordinat mesafesi
        private const double MID_ORD = 0.01;

        // Backwards-compatible single overlap outer support.
        public static ObjectId BuildMerge(
            Transaction tr,
            Database db,
            Editor ed,
            TinSurface surfA,
            TinSurface surfR,
            ObjectId A_outerPolyId,
            ObjectId overlapOuterPolyId,
            List<ObjectId> regionPolyIds,
            MergeMode mode,
            string outName)
        {
            var list = new List<ObjectId>();
            // A null overlap id leaves the list empty, so BuildMergeMulti throws instead of
            // building a surface without hidden areas.
            if (!overlapOuterPolyId.IsNull) list.Add(overlapOuterPolyId);
            return BuildMergeMulti(tr, db, ed, surfA, surfR, A_outerPolyId, list, regionPolyIds, mode, outName);
        }

        // Multi-overlap outer support:
        // - Part1: A_OUTSIDE_ALL = paste(A) + HIDE(ALL outer polylines)
        // - Pieces: clone source + OUTER(region)
        // - Final: paste(Part1 + pieces) + OUTER(A_outerPolyId)
        public static ObjectId BuildMergeMulti(
            Transaction tr,
            Database db,
            Editor ed,
            TinSurface surfA,
            TinSurface surfR,
            ObjectId A_outerPolyId,
            List<ObjectId> overlapOuterPolyIds,
            List<ObjectId> regionPolyIds,
            MergeMode mode,
            string outName)
        {
            if (surfA == null || surfR == null) throw new Exception("Surface null.");
            if (overlapOuterPolyIds == null || overlapOuterPolyIds.Count == 0) throw new Exception("Overlap outer list empty.");
            if (regionPolyIds == null || regionPolyIds.Count == 0) throw new Exception("Region boundary list empty.");

            // ------------------------------
            // PART 1 : A_outside_ALL  (ONE SURFACE)
            //  - PasteSurface(A) first
            //  - Add ALL overlap outer polylines as HIDE
            //  - NO CLIP
            // ------------------------------
            ObjectId idPart1 = CreateClonePaste(tr, db, surfA.ObjectId, "TMP_A_OUTSIDE_ALL");
            var p1 = tr.GetObject(idPart1, OpenMode.ForWrite) as TinSurface;
            if (p1 == null) throw new Exception("Part1 surface oluşturulamadı.");

            // İlk oluştuğu ordino üstüne otursun
            p1.Rebuild();

            // Null ids are skipped, but any boundary that fails to attach throws, so the caller's
            // transaction decides what happens to the surfaces already created.
            for (int i = 0; i < overlapOuterPolyIds.Count; i++)
            {
                var oid = overlapOuterPolyIds[i];
                if (oid.IsNull) continue;
                if (!TryAddBoundary(p1, oid, SurfaceBoundaryType.Hide))
                    throw new Exception("Part1: HIDE boundary eklenemedi.");
            }
            p1.Rebuild();

            // ------------------------------
            // PARTS 2..N : inside pieces
            // ------------------------------
            var partIds = new List<ObjectId>(regionPolyIds.Count);

            // A region gives no piece if it is not closed, has fewer than three vertices, has zero
            // area, or either surface has no elevation at its centroid; nothing is reported for
            // it.
            foreach (var region in regionPolyIds)
            {
                if (region.IsNull) continue;

                // region poligonunun centroid'inde iki yüzeyi örnekle
                Point2d c;
                if (!TryGetPolylineCentroid(tr, region, out c)) continue;

                double zA, zR;
                if (!TrySample(surfA, c, out zA)) continue;
                if (!TrySample(surfR, c, out zR)) continue;

                // Example: zA = 12.3 and zR = 11.8 make Max pick A and Min pick R.
                bool isA = (mode == MergeMode.Max) ? (zA >= zR) : (zA <= zR);
                ObjectId srcId = isA ? surfA.ObjectId : surfR.ObjectId;
                string srcTag = isA ? "A" : "R";

                // The Outer boundary clips the copy to the region, so each piece carries only the
                // chosen surface's data inside that polyline.
                ObjectId pcId = CreateClippedClone(tr, db, srcId, "TMP_PIECE_" + srcTag, region, SurfaceBoundaryType.Outer);
                partIds.Add(pcId);
            }

            // ------------------------------
            // FINAL OUTPUT SURFACE: paste Part1 + pieces
            // ------------------------------
            var outId = TinSurface.Create(db, outName);
            var outS = tr.GetObject(outId, OpenMode.ForWrite) as TinSurface;
            if (outS == null) throw new Exception("Output surface oluşturulamadı.");

            // 1 kere Part1 paste
            outS.PasteSurface(idPart1);

            foreach (var pcId in partIds)
                outS.PasteSurface(pcId);

            outS.Rebuild();

            // FINAL: A outer'i outer boundary olarak ekle (data clip yalnız sonra eklenen veriyi sınırlar)
            if (!A_outerPolyId.IsNull)
            {
                // The result is ignored, so if the boundary cannot be added the output is kept
                // without an outer boundary.
                TryAddBoundary(outS, A_outerPolyId, SurfaceBoundaryType.Outer);
                outS.Rebuild();
            }

            // Temizlik
            SafeErase(tr, idPart1);
            // The temporaries are erased only after every paste and rebuild on the output has run.
            foreach (var pcId in partIds) SafeErase(tr, pcId);

            return outId;
        }

        private static ObjectId CreateClonePaste(Transaction tr, Database db, ObjectId srcSurfaceId, string namePrefix)
        {
            // The tick suffix gives each temporary surface its own name, since several are created
            // with the same prefix.
            ObjectId idTmp = TinSurface.Create(db, namePrefix + "_" + DateTime.Now.Ticks.ToString());
            var sTmp = tr.GetObject(idTmp, OpenMode.ForWrite) as TinSurface;
            if (sTmp == null) throw new Exception("TinSurface clone oluşturulamadı.");

            sTmp.PasteSurface(srcSurfaceId);
            sTmp.Rebuild();
            return idTmp;
        }

        private static ObjectId CreateClippedClone(
            Transaction tr,
            Database db,
            ObjectId srcSurfaceId,
            string namePrefix,
            ObjectId boundaryPolyId,
            SurfaceBoundaryType bndType)
        {
            ObjectId idTmp = TinSurface.Create(db, namePrefix + "_" + DateTime.Now.Ticks.ToString());
            var sTmp = tr.GetObject(idTmp, OpenMode.ForWrite) as TinSurface;
            if (sTmp == null) throw new Exception("TinSurface clone oluşturulamadı.");

            sTmp.PasteSurface(srcSurfaceId);
            sTmp.Rebuild();

            if (!TryAddBoundary(sTmp, boundaryPolyId, bndType))
                throw new Exception("Boundary eklenemedi: " + bndType.ToString());

            sTmp.Rebuild();
            return idTmp;
        }

        /// <summary>
        /// Changes the polyline itself before use: it is forced closed, set to elevation 0 and
        /// given a Z-axis normal, and the drawing keeps these edits.
        /// </summary>
        private static bool TryAddBoundary(TinSurface surf, ObjectId polyId, SurfaceBoundaryType type)
        {
            if (surf == null || polyId.IsNull) return false;

            try
            {
                // Undo için: rebuild / boundary işlemlerinin de aynı transaction içinde olması şart
                Transaction tr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.TopTransaction;

                Polyline pl = tr.GetObject(polyId, OpenMode.ForWrite, false) as Polyline;
                if (pl == null) return false;

                // Boundary polyline düzlemsel/kapalı/ elev 0 olsun
                pl.Closed = true;
                pl.Elevation = 0.0;
                pl.Normal = Vector3d.ZAxis;

                ObjectIdCollection ids = new ObjectIdCollection();
                ids.Add(polyId);

                // MID_ORD is the mid-ordinate distance for turning arc segments into chords, and
                // true asks for non-destructive breaklines.
                surf.BoundariesDefinition.AddBoundaries(ids, MID_ORD, type, true);
                return true;
            }
            catch
            {
                // Every exception is turned into false, so callers see only success or failure.
                return false;
            }
        }

        private static bool TrySample(TinSurface s, Point2d p, out double z)
        {
            z = double.NaN;
            try
            {
                // Any exception, such as for a point off the surface, and a NaN result both count
                // as no sample.
                z = s.FindElevationAtXY(p.X, p.Y);
                return !double.IsNaN(z);
            }
            catch { return false; }
        }

        /// <summary>
        /// Shoelace centroid over the vertices, treating bulged segments as straight chords.
        /// Example: square (0,0),(2,0),(2,2),(0,2) gives cross terms 0,4,4,0, so A is 8, then 4
        /// after halving; cx and cy sums are 24 each, and 24/(6·4) gives (1,1). Winding order does
        /// not matter because the sign of A cancels.
        /// </summary>
        private static bool TryGetPolylineCentroid(Transaction tr, ObjectId plId, out Point2d c)
        {
            c = new Point2d(0, 0);

            var pl = tr.GetObject(plId, OpenMode.ForRead, false) as Polyline;
            if (pl == null || !pl.Closed || pl.NumberOfVertices < 3) return false;

            double A = 0.0, cx = 0.0, cy = 0.0;
            int n = pl.NumberOfVertices;

            for (int i = 0; i < n; i++)
            {
                var p0 = pl.GetPoint2dAt(i);
                var p1 = pl.GetPoint2dAt((i + 1) % n);
                double cross = p0.X * p1.Y - p1.X * p0.Y;
                A += cross;
                cx += (p0.X + p1.X) * cross;
                cy += (p0.Y + p1.Y) * cross;
            }

            // A zero signed area would divide by zero below, so such a polygon yields no centroid.
            if (Math.Abs(A) < 1e-30) return false;

            A *= 0.5;
            cx /= (6.0 * A);
            cy /= (6.0 * A);
            c = new Point2d(cx, cy);
            return true;
        }

        private static void SafeErase(Transaction tr, ObjectId id)
        {
            // Null ids and objects already erased are skipped, so erasing twice does no harm.
            if (id.IsNull) return;
            var obj = tr.GetObject(id, OpenMode.ForWrite, false);
            if (obj != null && !obj.IsErased) obj.Erase();
        }
    }
}
