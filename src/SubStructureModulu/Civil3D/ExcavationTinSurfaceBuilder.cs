/*
 * For each excavation group with a daylight ring of at least three points, collects deduplicated
 * 3D points from the daylight rings, working rings, internal mesh triangles and bottom zone
 * outlines. It then creates a TIN surface from them, adds the rings as breaklines, rebuilds the
 * surface and records its counts. All surfaces are created in one transaction that is committed at
 * the end. Groups with too few points only add a diagnostic and do not stop the other groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    /// <summary>
    /// Turns the excavation model into TIN surfaces, one per excavation group: the working/bottom rings at their depth,
    /// the internal mesh between bottom zones and the daylight ring where the slopes meet the target ground.
    /// </summary>
    public sealed class ExcavationTinSurfaceBuilder
    {
        /// <summary>
        /// The name, object id and vertex, breakline and triangle counts of one created surface.
        /// </summary>
        public sealed class BuildItem
        {
            public ObjectId SurfaceId { get; set; }
            public string SurfaceName { get; set; }
            public int TriangleCount { get; set; }
            public int VertexCount { get; set; }
            public int BreaklineCount { get; set; }
        }

        public sealed class BuildResult
        {
            public List<BuildItem> Items { get; } = new List<BuildItem>();
            public List<string> Diagnostics { get; } = new List<string>();
        }

        public BuildResult Build(Database db, ObjectId targetSurfaceId, ExcavationModelResult model, ExcavationSettings settings, string surfaceName)
        {
            var result = new BuildResult();
            if (db == null || model == null) { result.Diagnostics.Add("Model yok."); return result; }
            // Groups without any ring of three or more points are dropped here. If none remain,
            // the loop does nothing and only the closing diagnostic is added.
            var groups = model.Groups.Where(g => g.CompositeDaylightBoundaries != null && g.CompositeDaylightBoundaries.Any(b => b.Count >= 3)).ToList();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ExcavationGroupModel g in groups)
                {
                    var pts = new Point3dCollection();
                    // A point closer than 1e-4 in 3D to any point already collected is skipped.
                    // Each new point is compared with all collected points, so the cost grows with
                    // the square of the point count.
                    void AddAll(IEnumerable<Point3d> source) { foreach (Point3d p in source) if (!pts.Cast<Point3d>().Any(q => q.DistanceTo(p) < 1e-4)) pts.Add(p); }
                    foreach (var ring in g.CompositeDaylightBoundaries) AddAll(ring);
                    foreach (var ring in g.CleanWorkingBoundaries ?? new List<List<Point3d>>()) AddAll(ring);
                    AddAll((g.InternalMeshTriangles ?? new List<ExcavationInternalMeshTriangle>()).SelectMany(t => new[] { t.A, t.B, t.C }));
                    // A bottom zone gives points only when it has an elevation resolver. Each
                    // boundary point takes its Z from that resolver.
                    foreach (ExcavationPlanZone zone in g.BottomZones ?? new List<ExcavationPlanZone>())
                        if (zone.BottomElevationResolver != null)
                            AddAll(zone.Boundary.Select(p => new Point3d(p.X, p.Y, zone.BottomElevationResolver(p))));
                    // A group with fewer than three distinct points gets no surface.
                    if (pts.Count < 3) { result.Diagnostics.Add("Grup " + g.GroupIndex + ": yetersiz nokta (" + pts.Count + ")."); continue; }

                    // A single group uses the given name unchanged. Otherwise GroupIndex + 1 is
                    // appended, so group index 0 of "KAZI" becomes "KAZI_1".
                    string name = groups.Count == 1 ? surfaceName : surfaceName + "_" + (g.GroupIndex + 1);
                    ObjectId id = TinSurface.Create(db, name);
                    var surface = (TinSurface)tr.GetObject(id, OpenMode.ForWrite);
                    surface.AddVertices(pts);
                    // The daylight and working rings go in as breaklines, so the slopes break along them.
                    int breaklines = 0;
                    foreach (var ring in g.CompositeDaylightBoundaries.Concat(g.CleanWorkingBoundaries ?? new List<List<Point3d>>()).Where(r => r.Count >= 3))
                    {
                        // Each ring is closed by repeating its first point at the end.
                        surface.BreaklinesDefinition.AddStandardBreaklines(new Point3dCollection(ring.Concat(new[] { ring[0] }).ToArray()), 0, 0, 0, 0);
                        breaklines++;
                    }
                    // The surface is rebuilt before GetTriangles, so the triangle count reflects
                    // the added vertices and breaklines.
                    surface.Rebuild();
                    result.Items.Add(new BuildItem { SurfaceId = id, SurfaceName = name, VertexCount = pts.Count, BreaklineCount = breaklines, TriangleCount = surface.GetTriangles(false).Count });
                }
                tr.Commit();
            }
            if (groups.Count == 0) result.Diagnostics.Add("Birleşik daylight sınırı olan kazı grubu yok.");
            return result;
        }
    }
}
