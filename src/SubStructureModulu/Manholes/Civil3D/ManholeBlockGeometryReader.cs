/*
 * Reads the closed lightweight polylines of a manhole block definition and turns each one into a
 * candidate with a sampled local outline, a bounding box, an area and a role. Every entry point
 * resolves a definition, from a reference (preferring a dynamic block's base definition) or from a
 * name, and then hands it to ReadFromDefinition. The role comes from an Xrecord tag read through
 * ManholeBlockRoleTagger if one is present, and otherwise from the polyline's layer.
 * SamplePolylineLocalXY flattens arcs into points, so every outline is a plain point list.
 * ReadLargestWorldFootprint picks the candidate with the largest area and maps it into world XY
 * through the reference's BlockTransform. Objects are opened read-only in the caller's
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using CadColor = Autodesk.AutoCAD.Colors.Color;

namespace _valmeTia.SubStructureModulu.Manholes.Civil3D
{
    public static class ManholeBlockGeometryReader
    {
        /// <summary>
        /// For a dynamic block reference, DynamicBlockTableRecord points at the base definition
        /// rather than the anonymous record the reference draws from, so the user-facing name is
        /// returned. Returns null if the id is not a BlockReference or the definition can't be
        /// opened.
        /// </summary>
        public static string ReadEffectiveBlockName(Transaction tr, ObjectId blockReferenceId)
        {
            var br = tr.GetObject(blockReferenceId, OpenMode.ForRead, false) as BlockReference;
            if (br == null)
                return null;

            ObjectId defId = br.DynamicBlockTableRecord.IsNull
                ? br.BlockTableRecord
                : br.DynamicBlockTableRecord;

            var def = tr.GetObject(defId, OpenMode.ForRead, false) as BlockTableRecord;
            return def == null ? null : def.Name;
        }

        public static List<ManholeBlockGeometryCandidate> ReadFromReference(
            Transaction tr,
            ObjectId blockReferenceId)
        {
            var br = tr.GetObject(blockReferenceId, OpenMode.ForRead, false) as BlockReference;
            if (br == null)
                return new List<ManholeBlockGeometryCandidate>();

            // Uses the same resolution as ReadEffectiveBlockName, so a dynamic reference yields
            // the base definition's geometry. A non-reference id yields an empty list.
            ObjectId defId = br.DynamicBlockTableRecord.IsNull
                ? br.BlockTableRecord
                : br.DynamicBlockTableRecord;

            return ReadFromDefinition(tr, defId);
        }

        public static List<ManholeBlockGeometryCandidate> ReadFromBlockName(
            Database db,
            Transaction tr,
            string blockName)
        {
            var list = new List<ManholeBlockGeometryCandidate>();
            // A null database or transaction, a blank name, or a name missing from the block table
            // all give an empty list rather than an exception.
            if (db == null || tr == null || string.IsNullOrWhiteSpace(blockName))
                return list;

            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            if (bt == null || !bt.Has(blockName))
                return list;

            ObjectId defId = bt[blockName];
            return ReadFromDefinition(tr, defId);
        }

        public static List<ManholeBlockGeometryCandidate> ReadFromDefinition(
            Transaction tr,
            ObjectId blockDefinitionId)
        {
            var result = new List<ManholeBlockGeometryCandidate>();
            var def = tr.GetObject(blockDefinitionId, OpenMode.ForRead, false) as BlockTableRecord;
            if (def == null)
                return result;

            int idx = 0;
            // Only closed Polyline entities with at least 3 vertices become candidates; any other
            // entity is skipped. Index counts only the kept polylines, so indices run 0, 1, 2 with
            // no gaps.
            foreach (ObjectId entId in def)
            {
                var pl = tr.GetObject(entId, OpenMode.ForRead, false) as Polyline;
                if (pl == null || !pl.Closed || pl.NumberOfVertices < 3)
                    continue;

                var localPoints = SamplePolylineLocalXY(pl);
                if (localPoints.Count < 3)
                    continue;

                var candidate = new ManholeBlockGeometryCandidate
                {
                    Index = idx++,
                    EntityId = entId,
                    EntityHandle = SafeHandle(entId),
                    LayerName = pl.Layer,
                    TaggedRole = ManholeBlockRoleTagger.ReadRole(tr, pl),
                    MinX = double.PositiveInfinity,
                    MaxX = double.NegativeInfinity,
                    MinY = double.PositiveInfinity,
                    MaxY = double.NegativeInfinity,
                    LocalPoints = localPoints
                };

                // The box starts at opposite infinities so the first point overwrites every bound.
                // At least 3 points are present here, so the result is always finite.
                foreach (var p in localPoints)
                {
                    candidate.MinX = Math.Min(candidate.MinX, p.X);
                    candidate.MaxX = Math.Max(candidate.MaxX, p.X);
                    candidate.MinY = Math.Min(candidate.MinY, p.Y);
                    candidate.MaxY = Math.Max(candidate.MaxY, p.Y);
                }

                // Polyline.Area accounts for arcs exactly. If it throws, the shoelace area of the
                // sampled points is used, which slightly underestimates arc-bounded shapes.
                try
                {
                    candidate.Area = Math.Abs(pl.Area);
                }
                catch
                {
                    candidate.Area = Math.Abs(SignedAreaXY(localPoints));
                }

                // DetectedRole stays null when neither a tag nor a known layer name applies.
                candidate.DetectedRole = DetectRole(candidate, result.Count + 1);
                result.Add(candidate);
            }

            return result;
        }

        /// <summary>
        /// Precedence is the Xrecord tag first, then a case-insensitive match against three fixed
        /// layer names mapping to Foundation, Cover and Body. Null means the role is undetermined.
        /// A null candidate also gives null.
        /// </summary>
        public static ManholeComponentRole? DetectRole(
            ManholeBlockGeometryCandidate c,
            int totalPolylineCount)
        {
            if (c == null)
                return null;

            if (c.TaggedRole != null)
                return c.TaggedRole.Value;

            if (string.Equals(c.LayerName, "PELNEVIO_Manhole_BaseBoundary", StringComparison.OrdinalIgnoreCase))
                return ManholeComponentRole.Foundation;

            if (string.Equals(c.LayerName, "PELNEVIO_Manhole_CoverBoundary", StringComparison.OrdinalIgnoreCase))
                return ManholeComponentRole.Cover;

            if (string.Equals(c.LayerName, "PELNEVIO_SECTIONS", StringComparison.OrdinalIgnoreCase))
                return ManholeComponentRole.Body;

            return null;
        }
        /// <summary>The largest closed outline of the manhole's block, in world XY (empty if none).</summary>
        public static List<Point3d> ReadLargestWorldFootprint(Transaction tr, ObjectId blockReferenceId)
        {
            ManholeBlockGeometryCandidate largest = null;
            foreach (var c in ReadFromReference(tr, blockReferenceId))
                if (largest == null || c.Area > largest.Area) largest = c;
            return largest == null ? new List<Point3d>() : TransformLocalBoundaryToWorldXY(tr, blockReferenceId, largest.LocalPoints);
        }

        // Block Definition koordinatlarını BlockReference.BlockTransform ile World XY koordinatlarına çevirir.
        public static List<Point3d> TransformLocalBoundaryToWorldXY(
            Transaction tr,
            ObjectId blockReferenceId,
            IList<InfraPoint3> localBoundary)
        {
            var result = new List<Point3d>();
            // Fewer than 3 points cannot form an outline, so the result is empty.
            if (localBoundary == null || localBoundary.Count < 3)
                return result;

            var br = tr.GetObject(blockReferenceId, OpenMode.ForRead, false) as BlockReference;
            if (br == null)
                return result;

            Matrix3d transform = br.BlockTransform;

            foreach (var p in localBoundary)
            {
                // The input Z is ignored. After the transform, Z is forced to 0, so the
                // insertion's elevation and any tilt are projected away.
                var local = new Point3d(p.X, p.Y, 0.0);
                var world = local.TransformBy(transform);
                result.Add(new Point3d(world.X, world.Y, 0.0));
            }

            return result;
        }
        /// <summary>
        /// Returns the handle as text, or an empty string if reading the handle throws.
        /// </summary>
        private static string SafeHandle(ObjectId id)
        {
            try { return id.Handle.ToString(); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Walks every edge i to (i+1)%n, including the closing edge from the last vertex back to
        /// the first. Each edge emits its start point or arc samples but never its end point,
        /// because the next edge starts there, so points are not duplicated.
        /// </summary>
        private static List<InfraPoint3> SamplePolylineLocalXY(Polyline pl)
        {
            var pts = new List<InfraPoint3>();
            int n = pl.NumberOfVertices;
            if (n < 2)
                return pts;

            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Point2d a = pl.GetPoint2dAt(i);
                Point2d b = pl.GetPoint2dAt(j);

                double bulge;
                // A bulge that can't be read is treated as a straight edge.
                try { bulge = pl.GetBulgeAt(i); }
                catch { bulge = 0.0; }

                if (Math.Abs(bulge) <= 1e-10)
                {
                    pts.Add(new InfraPoint3(a.X, a.Y, 0.0));
                    continue;
                }

                // Bulge is the tangent of a quarter of the included angle, so theta is the signed
                // sweep, positive counterclockwise. For example, bulge 1 gives theta = π, a
                // semicircle.
                double theta = 4.0 * Math.Atan(bulge);
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double chord = Math.Sqrt(dx * dx + dy * dy);

                // A zero-length chord or a near-zero sweep falls back to emitting only the start
                // vertex.
                if (chord <= 1e-12 || Math.Abs(Math.Sin(theta * 0.5)) <= 1e-12)
                {
                    pts.Add(new InfraPoint3(a.X, a.Y, 0.0));
                    continue;
                }

                double mx = (a.X + b.X) * 0.5;
                double my = (a.Y + b.Y) * 0.5;
                // (nx, ny) is the chord's unit left normal, and h = chord / (2·tan(θ/2)) is the
                // distance from the chord midpoint to the centre. A positive tangent puts the
                // centre on the left for sweeps under 180°; larger sweeps flip it to the right.
                // For a semicircle, h ≈ 0 and the centre is the midpoint.
                double nx = -dy / chord;
                double ny = dx / chord;
                double h = chord / (2.0 * Math.Tan(theta * 0.5));

                double cx = mx + nx * h;
                double cy = my + ny * h;
                double r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
                double a0 = Math.Atan2(a.Y - cy, a.X - cx);

                // Takes one sample per 15° of sweep, with a minimum of 2. A semicircle gives 12
                // samples at a0, a0+15°, … a0+165°. Since k stops at seg−1, the arc's end point is
                // left for the next edge.
                int seg = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 12.0)));
                for (int k = 0; k < seg; k++)
                {
                    double t = k / (double)seg;
                    double ang = a0 + theta * t;
                    pts.Add(new InfraPoint3(
                        cx + r * Math.Cos(ang),
                        cy + r * Math.Sin(ang),
                        0.0));
                }
            }

            return pts;
        }

        /// <summary>
        /// Shoelace formula, positive for counterclockwise loops. The unit square
        /// (0,0),(1,0),(1,1),(0,1) sums to 2, giving 1.0. Fewer than 3 points gives 0.
        /// </summary>
        private static double SignedAreaXY(IList<InfraPoint3> pts)
        {
            double a = 0.0;
            if (pts == null || pts.Count < 3)
                return a;

            for (int i = 0; i < pts.Count; i++)
            {
                InfraPoint3 p1 = pts[i];
                InfraPoint3 p2 = pts[(i + 1) % pts.Count];
                a += p1.X * p2.Y - p2.X * p1.Y;
            }

            return 0.5 * a;
        }
    }
}
