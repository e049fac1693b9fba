/*
 * Splits a pipe network snapshot into work groups, each a connected set of pipes, and tags the
 * groups that take part in shared excavation regions. Build treats the pipes as graph nodes and
 * adds edges in three passes: pipes on the same hat that share a vertex index, pipes on different
 * hats inside the same stored region, and pipes on different hats that lie close together under an
 * automatic proximity region. It then walks the connected components breadth first, sorts each
 * component, and attaches the regions that match it. Stored regions have their PipeHandles and
 * HatHandles overwritten during the call, so the project object is changed as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Geometry;

namespace _valmeTia.SubStructureModulu.Application
{
    /// <summary>UI için okunabilir çalışma grubu: ortak kazı alanı + hatta bağlı boru dizisi.</summary>
    public sealed class ExcavationWorkGroup
    {
        public string Name { get; set; }
        public bool IsCommon { get; set; }
        /// <summary>
        /// Holds the first entry of CommonRegions, or null when no region matched.
        /// </summary>
        public CommonExcavationRegion Region { get; set; }
        public List<CommonExcavationRegion> CommonRegions { get; set; } = new List<CommonExcavationRegion>();
        public List<InfrastructurePipeSnapshot> Pipes { get; set; } = new List<InfrastructurePipeSnapshot>();
    }

    /// <summary>
    /// Raw snapshot'ları aynı topoloji/ortak alan üyeliğine göre gruplar.
    /// </summary>
    public static class ExcavationWorkGroupPlanner
    {
        /// <summary>
        /// Returns groups numbered in the order of each component's lowest pipe index. An empty or
        /// null pipe list gives an empty list, but a null project.CommonRegions would throw once
        /// pipes exist.
        /// </summary>
        public static List<ExcavationWorkGroup> Build(InfrastructureNetworkSnapshot network, ExcavationProject project)
        {
            if (network == null) throw new ArgumentNullException(nameof(network));
            if (project == null) throw new ArgumentNullException(nameof(project));
            // Graph nodes are positions in this list, so adjacency, visited and component all
            // refer to pipes by index.
            var pipes = network.Pipes == null ? new List<InfrastructurePipeSnapshot>() : network.Pipes.ToList();
            int pipeCount = pipes.Count;
            var result = new List<ExcavationWorkGroup>();
            if (pipeCount == 0) return result;
            var adjacency = new List<int>[pipeCount];
            for (int i = 0; i < pipeCount; i++) adjacency[i] = new List<int>();
            // Every pair is checked, so the cost is quadratic in the number of pipes.
            for (int i = 0; i < pipeCount; i++)
            for (int j = i + 1; j < pipeCount; j++)
            {
                if (!string.Equals(pipes[i].HatHandle, pipes[j].HatHandle, StringComparison.OrdinalIgnoreCase)) continue;
                if (SharesTopologyVertex(pipes[i], pipes[j])) Connect(adjacency, i, j);
            }
            var storedMembership = new Dictionary<CommonExcavationRegion, HashSet<string>>();
            // AutomaticProximity regions are skipped here because the proximity pass below handles
            // them.
            foreach (var region in project.CommonRegions.Where(x => x != null && x.Mode != CommonExcavationMode.None && x.Mode != CommonExcavationMode.AutomaticProximity))
            {
                var selected = SelectForStoredRegion(pipes, region).ToList();
                // Membership is written back into the region. Once PipeHandles is non-empty, later
                // calls select by handle and ignore the boundary or start/end geometry.
                region.PipeHandles = selected.Select(x => x.PipeHandle).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                region.HatHandles = selected.Select(x => x.HatHandle).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var handleSet = new HashSet<string>(region.PipeHandles, StringComparer.OrdinalIgnoreCase);
                storedMembership[region] = handleSet;
                for (int i = 0; i < pipeCount; i++)
                {
                    if (!handleSet.Contains(pipes[i].PipeHandle ?? string.Empty)) continue;
                    for (int j = i + 1; j < pipeCount; j++)
                    {
                        // Only pairs on different hats are linked here. Pipes on the same hat join
                        // only through shared vertices or through a path via other pipes.
                        if (!handleSet.Contains(pipes[j].PipeHandle ?? string.Empty) || string.Equals(pipes[i].HatHandle, pipes[j].HatHandle, StringComparison.OrdinalIgnoreCase)) continue;
                        Connect(adjacency, i, j);
                    }
                }
            }
            // Only the first AutomaticProximity region sets the tolerance, and its pass compares
            // every pipe against every other.
            var proximity = project.CommonRegions.FirstOrDefault(x => x != null && x.Mode == CommonExcavationMode.AutomaticProximity);
            if (proximity != null)
            {
                double tolerance = Math.Max(0, proximity.ProximityTolerance);
                for (int i = 0; i < pipeCount; i++)
                for (int j = i + 1; j < pipeCount; j++)
                {
                    if (string.Equals(pipes[i].HatHandle, pipes[j].HatHandle, StringComparison.OrdinalIgnoreCase)) continue;
                    // Example: tolerance 0.5 and two pipes with diameter 200 and clearance 0.3.
                    // Each half width is max(0.45, 0.1 + 0.3) = 0.45, so pipes link when their 2D
                    // distance is at most 1.4.
                    double maxDistance = tolerance + EstimatedHalfWidth(pipes[i], project) + EstimatedHalfWidth(pipes[j], project);
                    if (SegmentDistanceService.Distance2D(pipes[i].PhysicalStart, pipes[i].PhysicalEnd, pipes[j].PhysicalStart, pipes[j].PhysicalEnd) <= maxDistance)
                        Connect(adjacency, i, j);
                }
            }
            // The counter is shared by both name prefixes, so numbers run on across HAT_AG_ and
            // ORTAK_AG_ groups.
            var visited = new bool[pipeCount]; int next = 1;
            for (int start = 0; start < pipeCount; start++)
            {
                if (visited[start]) continue;
                var queue = new Queue<int>(); var component = new List<int>();
                visited[start] = true; queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int node = queue.Dequeue(); component.Add(node);
                    foreach (int neighbor in adjacency[node])
                        if (!visited[neighbor]) { visited[neighbor] = true; queue.Enqueue(neighbor); }
                }
                var groupPipes = component.Select(x => pipes[x]).ToList();
                groupPipes.Sort(ComparePipeTopology);
                var groupHandles = new HashSet<string>(groupPipes.Select(x => x.PipeHandle ?? string.Empty), StringComparer.OrdinalIgnoreCase);
                var matchingRegions = new List<CommonExcavationRegion>();
                foreach (var region in project.CommonRegions.Where(x => x != null && x.Mode != CommonExcavationMode.None))
                {
                    if (region.Mode == CommonExcavationMode.AutomaticProximity)
                    {
                        // An automatic region matches any group spanning more than one hat, even
                        // if the group was joined by a stored region rather than by proximity.
                        if (groupPipes.Select(x => x.HatHandle).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1) matchingRegions.Add(region);
                    }
                    else if (storedMembership.TryGetValue(region, out var handles) && handles.Any(groupHandles.Contains)) matchingRegions.Add(region);
                }
                // A group with one hat that touches a stored region keeps that region in
                // CommonRegions but is still named HAT_AG_ and has IsCommon false.
                bool common = matchingRegions.Count > 0 && groupPipes.Select(x => x.HatHandle).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
                // The "000" format gives names such as ORTAK_AG_001 or HAT_AG_012.
                result.Add(new ExcavationWorkGroup { Name = (common ? "ORTAK_AG_" : "HAT_AG_") + (next++).ToString("000"), IsCommon = common, Region = matchingRegions.FirstOrDefault(), CommonRegions = matchingRegions, Pipes = groupPipes });
            }
            return result;
        }

        /// <summary>
        /// Orders pipes by hat handle, then by the lower of each pipe's two vertex indices. Ties
        /// return 0, and List.Sort is not stable, so tied pipes can come out in any order.
        /// </summary>
        private static int ComparePipeTopology(InfrastructurePipeSnapshot a, InfrastructurePipeSnapshot b)
        {
            int hat = string.Compare(a.HatHandle ?? string.Empty, b.HatHandle ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            if (hat != 0) return hat;
            int first = Math.Min(a.StartVertexIndex, a.EndVertexIndex);
            int second = Math.Min(b.StartVertexIndex, b.EndVertexIndex);
            return first.CompareTo(second);
        }
        /// <summary>
        /// Contains keeps each edge out of duplicates when several passes link the same pair.
        /// </summary>
        private static void Connect(List<int>[] adj, int a, int b)
        { if (!adj[a].Contains(b)) adj[a].Add(b); if (!adj[b].Contains(a)) adj[b].Add(a); }
        /// <summary>
        /// Compares only vertex indices, not hats. Build calls it only for pairs on the same hat.
        /// </summary>
        private static bool SharesTopologyVertex(InfrastructurePipeSnapshot a, InfrastructurePipeSnapshot b)
        {
            if (a == null || b == null) return false;
            return a.StartVertexIndex == b.StartVertexIndex || a.StartVertexIndex == b.EndVertexIndex || a.EndVertexIndex == b.StartVertexIndex || a.EndVertexIndex == b.EndVertexIndex;
        }
        /// <summary>
        /// Picks the selection rule by priority: explicit pipe handles first, then hat handles when
        /// the region has no usable boundary and no start point, then boundary polygon, then
        /// start/end line. If none applies, no pipe is selected.
        /// </summary>
        private static IEnumerable<InfrastructurePipeSnapshot> SelectForStoredRegion(IEnumerable<InfrastructurePipeSnapshot> pipes, CommonExcavationRegion region)
        {
            if (region.PipeHandles != null && region.PipeHandles.Count > 0)
            {
                var wanted = new HashSet<string>(region.PipeHandles, StringComparer.OrdinalIgnoreCase);
                return pipes.Where(x => wanted.Contains(x.PipeHandle ?? string.Empty)).ToList();
            }
            if (region.HatHandles != null && region.HatHandles.Count > 0 && (region.Boundary == null || region.Boundary.Count < 3) && !region.StartPoint.HasValue)
            {
                var wanted = new HashSet<string>(region.HatHandles, StringComparer.OrdinalIgnoreCase);
                return pipes.Where(x => wanted.Contains(x.HatHandle ?? string.Empty)).ToList();
            }
            if (region.Mode == CommonExcavationMode.BoundaryPolyline && region.Boundary != null && region.Boundary.Count >= 3)
                return pipes.Where(x => SegmentTouchesPolygon(x.PhysicalStart, x.PhysicalEnd, region.Boundary)).ToList();
            if (region.Mode == CommonExcavationMode.StartEnd && region.StartPoint.HasValue && region.EndPoint.HasValue)
            {
                // The line tolerance is never below 0.25. Passing a null project makes the half
                // width use the default clearance of 0.3.
                double tol = Math.Max(0.25, region.ProximityTolerance);
                var a = region.StartPoint.Value; var b = region.EndPoint.Value;
                return pipes.Where(x => SegmentDistanceService.Distance2D(x.PhysicalStart, x.PhysicalEnd, a, b) <= tol + EstimatedHalfWidth(x, null)).ToList();
            }
            return Enumerable.Empty<InfrastructurePipeSnapshot>();
        }
        private static double EstimatedHalfWidth(InfrastructurePipeSnapshot pipe, ExcavationProject project)
        {
            double diameter = pipe == null ? 0 : pipe.Diameter;
            // A diameter above 10 is divided by 1000, so 300 becomes 0.3, while a diameter of 10
            // or less is used as given.
            if (diameter > 10) diameter /= 1000.0;
            double clearance = project != null && project.Settings != null ? Math.Max(0, project.Settings.WorkingClearance) : 0.3;
            // The half width is never below 0.45, however small the pipe or the clearance.
            return Math.Max(0.45, Math.Max(0, diameter) * 0.5 + clearance);
        }
        private static bool SegmentTouchesPolygon(InfraPoint3 a, InfraPoint3 b, IList<InfraPoint3> polygon)
        {
            // A segment counts as touching when either endpoint is inside the polygon, or when it
            // crosses or meets an edge, including the closing edge from the last vertex back to
            // the first.
            if (FormationGeometryService.PointInPolygon(a, polygon) || FormationGeometryService.PointInPolygon(b, polygon)) return true;
            for (int k = 0; k < polygon.Count; k++)
            {
                var p = polygon[k]; var q = polygon[(k + 1) % polygon.Count];
                if (SegmentDistanceService.Distance2D(a, b, p, q) <= 1e-7) return true;
            }
            return false;
        }
    }
}
