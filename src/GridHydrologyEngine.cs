/*
 * Builds a grid hydrology model from an elevation callback over a rectangular extent. Analyze
 * samples each cell centre, runs a priority flood to get filled elevations and a flood tree, picks
 * D8 receivers, and orders cells so outlets come first. From that order it sums drainage area,
 * splits stream cells into reaches, derives Strahler orders and sub-basins with outlines, and
 * optionally finds ponds from the fill depth. Cells are indexed y * Columns + x throughout, and
 * the receiver array (−1 meaning sink) links every later stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Full-surface grid hydrology: the surface sampled at cell centres, routed by priority flood (every cell drains to the
    /// neighbour it was reached from, so pits fill to their spill level), flow accumulation, stream reaches above the stream
    /// threshold split at confluences, Strahler orders, a sub-basin per reach with its outline, and ponding areas where the
    /// fill is deep enough.
    /// </summary>
    internal static class GridHydrologyEngine
    {
        /// <summary>
        /// The eight neighbour offsets: even k are orthogonal steps and odd k diagonal ones, which
        /// the D8 slope weighting and the four-way pond grouping rely on.
        /// </summary>
        private static readonly int[] DX = { 1, 1, 0, -1, -1, -1, 0, 1 };
        private static readonly int[] DY = { 0, 1, 1, 1, 0, -1, -1, -1 };

        public static GridHydrologyModel Analyze(GridHydrologyOptions o, Func<double, double, double?> elevationAt, Action<int, string> progress)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));
            // A zero or negative cell size would break the column and row counts below.
            if (o.CellSize <= 0) throw new ArgumentException("Karelaj boyu sıfırdan büyük olmalıdır.");
            double cs = o.CellSize, cellArea = cs * cs;
            // The extent is divided by the cell size and rounded up, at least 1: an extent 105 by
            // 40 with cell size 10 gives 11 columns, 4 rows and 44 cells.
            int cols = Math.Max(1, (int)Math.Ceiling((o.MaxX - o.MinX) / cs)), rows = Math.Max(1, (int)Math.Ceiling((o.MaxY - o.MinY) / cs));
            int n = rows * cols;
            var m = new GridHydrologyModel { Rows = rows, Columns = cols, MinX = o.MinX, MinY = o.MinY, CellSize = cs, Valid = new bool[n], Elevation = new double[n], BasinByCell = new int[n], ReachByCell = new int[n] };

            progress?.Invoke(5, "Yüzey örnekleniyor");
            for (int c = 0; c < n; c++)
            {
                Point2d p = m.CellCenter(c);
                // A null or NaN elevation leaves the cell invalid, and invalid cells take no part
                // in routing, streams, basins or ponds.
                double? z = elevationAt(p.X, p.Y);
                if (z.HasValue && !double.IsNaN(z.Value)) { m.Valid[c] = true; m.Elevation[c] = z.Value; m.ValidCellCount++; }
            }
            // Without a single valid cell the model is returned with its lists empty and every
            // cell unassigned.
            if (m.ValidCellCount == 0) return m;

            // Priority flood from the surface edge inwards: each cell's receiver is the cell it was reached from.
            progress?.Invoke(25, "Akış yönleri");
            var filled = (double[])m.Elevation.Clone();
            var receiver = Enumerable.Repeat(-1, n).ToArray();
            var seen = new bool[n];
            var order = new List<int>(m.ValidCellCount);
            var heap = new GridHydrologyMinHeap();
            // Seeds are valid cells on the grid border or next to an invalid cell; they keep
            // receiver −1 and act as outlets.
            for (int c = 0; c < n; c++)
                if (m.Valid[c] && IsEdge(m, c)) { heap.Push(c, filled[c]); seen[c] = true; }
            // The heap always yields the lowest filled cell, and the seen flags ensure each cell
            // is pushed and visited only once.
            while (heap.TryPop(out GridHydrologyHeapNode node))
            {
                int c = node.Index;
                order.Add(c);
                foreach (int nb in Neighbours(m, c))
                {
                    if (seen[nb] || !m.Valid[nb]) continue;
                    seen[nb] = true;
                    // A neighbour is raised at least 1e-6 above the cell it was reached from, so
                    // pits and flats get a slight slope toward their spill: a pit at 10.0 reached
                    // from a rim at 12.0 is filled to 12.000001.
                    filled[nb] = Math.Max(m.Elevation[nb], filled[c] + 1e-6);
                    receiver[nb] = c;
                    heap.Push(nb, filled[nb]);
                }
            }
            // Each cell drains down the steepest slope (D8): over the filled surface when depressions are filled (flats keep
            // the flood route; a fill deeper than the allowed maximum stays a sink), over the real surface otherwise (pits are sinks).
            double[] routed = o.FillDepressions ? filled : m.Elevation;
            var d8 = new int[n];
            for (int c = 0; c < n; c++)
            {
                d8[c] = -1;
                if (!m.Valid[c]) continue;
                double drop = 0;
                for (int k = 0; k < 8; k++)
                {
                    int nb = Index(m, c, k);
                    if (nb < 0 || !m.Valid[nb]) continue;
                    // Drop is height difference per step in cell units, diagonals divided by √2;
                    // the steepest strictly positive drop wins, and ties keep the first k. From
                    // 10.0, an east cell at 9.0 gives 1.0 but a diagonal at 8.5 gives about 1.06,
                    // so the diagonal is chosen.
                    double d = (routed[c] - routed[nb]) / (k % 2 == 0 ? 1.0 : Math.Sqrt(2));
                    if (d > drop + 1e-12) { drop = d; d8[c] = nb; }
                }
                // With filling, a cell with no downhill neighbour keeps its flood-tree receiver;
                // without filling it stays a sink with −1.
                if (d8[c] < 0 && o.FillDepressions) d8[c] = receiver[c];
                // A cell filled deeper than the maximum becomes a sink even if the filled surface
                // gave it a downhill neighbour.
                if (o.FillDepressions && o.MaximumFillDepth > 0 && filled[c] - m.Elevation[c] > o.MaximumFillDepth) d8[c] = -1;
            }
            receiver = d8;
            // The order is rebuilt because D8 receivers differ from the flood tree that produced
            // the first order.
            order = TopologicalOrder(m, receiver);

            progress?.Invoke(45, "Akış birikimi");
            var acc = new double[n];
            // Walking the order backwards visits donors before receivers; each cell adds its own
            // area and passes its total on. In a chain A → B → C with 10 × 10 cells, C ends with
            // 300.
            for (int i = order.Count - 1; i >= 0; i--)
            {
                int c = order[i];
                acc[c] += cellArea;
                if (receiver[c] >= 0) acc[receiver[c]] += acc[c];
            }

            progress?.Invoke(60, "Akış kolları");
            var stream = new bool[n];
            var streamDonors = new int[n];
            // Every valid cell holds at least one cell area, so a threshold at or below one cell
            // area makes every valid cell a stream cell.
            for (int c = 0; c < n; c++) stream[c] = m.Valid[c] && acc[c] >= Math.Max(o.StreamThresholdArea, cellArea);
            // Counts, for each stream cell, how many stream cells drain into it.
            for (int c = 0; c < n; c++) if (stream[c] && receiver[c] >= 0 && stream[receiver[c]]) streamDonors[receiver[c]]++;
            var reaches = new List<GridHydrologyReach>();
            // Reaches start at stream heads (no stream donor) and at confluences (two or more),
            // taken upstream first; each walk runs downstream until the next cell is a sink, not a
            // stream cell, or another start, so each stream cell lands on exactly one reach.
            foreach (int start in order.Where(c => stream[c] && streamDonors[c] != 1).Reverse())
            {
                // Ids run 1, 2, 3 in creation order; 0 in ReachByCell means the cell is on no
                // reach.
                var reach = new GridHydrologyReach { Id = reaches.Count + 1 };
                int c = start;
                while (true)
                {
                    reach.PathCells.Add(c);
                    m.ReachByCell[c] = reach.Id;
                    int next = receiver[c];
                    if (next < 0 || !stream[next] || streamDonors[next] != 1) break;
                    c = next;
                }
                reaches.Add(reach);
            }
            var byId = reaches.ToDictionary(r => r.Id);
            foreach (var r in reaches)
            {
                int last = r.PathCells[r.PathCells.Count - 1], next = receiver[last];
                // The next cell below a reach's last cell is a confluence start, already tagged
                // with its reach, or there is none and the id is 0.
                r.NextReachId = next >= 0 ? m.ReachByCell[next] : 0;
                r.DrainageArea = acc[last];
                r.Length = PathLength(m, r.PathCells);
                r.Level = LevelOf(r.DrainageArea, o);
                r.DisplayPath = r.PathCells.Select(m.CellCenter).ToList();
                // The drawn path is extended to the next cell's centre so drawn reaches meet at
                // confluences.
                if (next >= 0) r.DisplayPath.Add(m.CellCenter(next));
            }
            // Strahler order, upstream first (reaches were made from upstream to downstream).
            foreach (var r in reaches)
            {
                // A head reach gets order 1; two or more upstream reaches sharing the highest
                // order give that order + 1, otherwise it stays: upstream orders 2, 2, 1 give 3,
                // and 2, 1 give 2. This relies on upstream reaches coming earlier in the list.
                var ups = reaches.Where(u => u.NextReachId == r.Id).Select(u => u.StrahlerOrder).ToList();
                int max = ups.Count == 0 ? 0 : ups.Max();
                r.StrahlerOrder = ups.Count == 0 ? 1 : (ups.Count(v => v == max) >= 2 ? max + 1 : max);
            }
            // Reaches shorter than the minimum length are hidden unless another reach drains into
            // them; hidden reaches still get their own basins below.
            m.VisibleReaches.AddRange(reaches.Where(r => r.Length + 1e-9 >= o.MinimumStreamLength || reaches.Any(u => u.NextReachId == r.Id)));

            progress?.Invoke(75, "Alt havzalar");
            // The order puts receivers first, so each cell can take its own reach id or inherit
            // its receiver's basin; cells draining to a sink without meeting a stream keep 0.
            foreach (int c in order)
            {
                if (m.ReachByCell[c] > 0) m.BasinByCell[c] = m.ReachByCell[c];
                else if (receiver[c] >= 0) m.BasinByCell[c] = m.BasinByCell[receiver[c]];
            }
            var cellsByBasin = new Dictionary<int, List<int>>();
            for (int c = 0; c < n; c++)
            {
                if (!m.Valid[c]) continue;
                // Valid cells with no basin are counted rather than assigned to one.
                if (m.BasinByCell[c] == 0) { m.UnassignedCellCountAfterRepair++; continue; }
                m.CoveredCellCount++;
                if (!cellsByBasin.TryGetValue(m.BasinByCell[c], out var list)) cellsByBasin[m.BasinByCell[c]] = list = new List<int>();
                list.Add(c);
            }
            foreach (var r in reaches)
            {
                if (!cellsByBasin.TryGetValue(r.Id, out var cells)) continue;
                int outlet = r.PathCells[r.PathCells.Count - 1];
                Point2d op = m.CellCenter(outlet);
                var loops = Outline(m, new HashSet<int>(cells));
                // The outlet is the reach's last cell; the perimeter sums each loop's segments
                // including the closing one, and the display loops are separate list copies of the
                // outline.
                m.Basins.Add(new GridHydrologyBasin
                {
                    Id = r.Id, ReachId = r.Id, NextReachId = r.NextReachId, Level = r.Level, StrahlerOrder = r.StrahlerOrder,
                    LocalArea = cells.Count * cellArea, DrainageArea = r.DrainageArea, StreamLength = r.Length,
                    Outlet = new Point3d(op.X, op.Y, m.Elevation[outlet]),
                    MinimumElevation = cells.Min(c => m.Elevation[c]), MaximumElevation = cells.Max(c => m.Elevation[c]),
                    BoundaryLoops = loops, DisplayBoundaryLoops = loops.Select(l => l.ToList()).ToList(),
                    Perimeter = loops.Sum(l => l.Select((p, i) => p.GetDistanceTo(l[(i + 1) % l.Count])).Sum()),
                });
            }
            // The basin count is recorded before any later step can change the basin list.
            m.RawBasinCount = m.Basins.Count;

            if (o.DetectPonding)
            {
                progress?.Invoke(90, "Göllenme alanları");
                FindDepressions(m, o, filled, receiver, cellArea);
            }
            progress?.Invoke(100, "Tamamlandı");
            return m;
        }

        /// <summary>
        /// Main needs a positive main threshold that the area reaches; otherwise Normal when the
        /// basin threshold is reached, else Sub.
        /// </summary>
        private static HydrologyHierarchyLevel LevelOf(double area, GridHydrologyOptions o)
            => o.MainBasinThresholdArea > 0 && area >= o.MainBasinThresholdArea ? HydrologyHierarchyLevel.Main
             : area >= o.BasinThresholdArea ? HydrologyHierarchyLevel.Normal : HydrologyHierarchyLevel.Sub;

        private static int Index(GridHydrologyModel m, int c, int k)
        {
            // Column and row are checked separately, so a step past the last column gives −1
            // instead of wrapping into the next row.
            int x = c % m.Columns + DX[k], y = c / m.Columns + DY[k];
            return x < 0 || y < 0 || x >= m.Columns || y >= m.Rows ? -1 : y * m.Columns + x;
        }

        private static IEnumerable<int> Neighbours(GridHydrologyModel m, int c)
        {
            for (int k = 0; k < 8; k++) { int nb = Index(m, c, k); if (nb >= 0) yield return nb; }
        }

        private static bool IsEdge(GridHydrologyModel m, int c)
        {
            // A cell counts as edge if any of its eight neighbours is outside the grid or invalid.
            for (int k = 0; k < 8; k++) { int nb = Index(m, c, k); if (nb < 0 || !m.Valid[nb]) return true; }
            return false;
        }

        /// <summary>Cells ordered so that each comes after its receiver (outlets first).</summary>
        private static List<int> TopologicalOrder(GridHydrologyModel m, int[] receiver)
        {
            // Donor lists are built from the receivers, then a breadth-first walk starts from
            // every valid sink and adds donors after their receiver.
            var donors = new List<int>[receiver.Length];
            var result = new List<int>();
            for (int c = 0; c < receiver.Length; c++)
                if (m.Valid[c] && receiver[c] >= 0) (donors[receiver[c]] ?? (donors[receiver[c]] = new List<int>())).Add(c);
            var queue = new Queue<int>(Enumerable.Range(0, receiver.Length).Where(c => m.Valid[c] && receiver[c] < 0));
            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                result.Add(c);
                if (donors[c] != null) foreach (int d in donors[c]) queue.Enqueue(d);
            }
            return result;
        }

        private static double PathLength(GridHydrologyModel m, List<int> cells)
        {
            double len = 0;
            // Centre-to-centre distances: an orthogonal step adds the cell size and a diagonal one
            // √2 times it; a one-cell reach has length 0.
            for (int i = 1; i < cells.Count; i++) len += m.CellCenter(cells[i - 1]).GetDistanceTo(m.CellCenter(cells[i]));
            return len;
        }

        /// <summary>The outline loops of a set of cells, counter-clockwise around the cells (holes clockwise).</summary>
        private static List<List<Point2d>> Outline(GridHydrologyModel m, HashSet<int> cells)
        {
            // Each cell side facing outside the set becomes a directed edge in grid-corner
            // coordinates, stored by start corner; loops are then traced by following edges from
            // corner to corner, removing each edge as it is used.
            var edges = new Dictionary<GridHydrologyCorner, List<GridHydrologyBoundaryEdge>>();
            void Add(int x1, int y1, int x2, int y2, int owner)
            {
                var e = new GridHydrologyBoundaryEdge(x1, y1, x2, y2, owner);
                if (!edges.TryGetValue(e.Start, out var l)) edges[e.Start] = l = new List<GridHydrologyBoundaryEdge>();
                l.Add(e);
            }
            bool In(int x, int y) => x >= 0 && y >= 0 && x < m.Columns && y < m.Rows && cells.Contains(y * m.Columns + x);
            foreach (int c in cells)
            {
                int x = c % m.Columns, y = c / m.Columns;
                if (!In(x, y - 1)) Add(x, y, x + 1, y, c);
                if (!In(x + 1, y)) Add(x + 1, y, x + 1, y + 1, c);
                if (!In(x, y + 1)) Add(x + 1, y + 1, x, y + 1, c);
                if (!In(x - 1, y)) Add(x, y + 1, x, y, c);
            }
            var loops = new List<List<Point2d>>();
            while (edges.Count > 0)
            {
                var first = edges.First();
                var loop = new List<Point2d>();
                GridHydrologyCorner at = first.Key;
                while (edges.TryGetValue(at, out var outs) && outs.Count > 0)
                {
                    // A corner where two cells of the set touch only diagonally has two outgoing
                    // edges; the last stored one is taken and the other is left for a later step.
                    var e = outs[outs.Count - 1];
                    outs.RemoveAt(outs.Count - 1);
                    if (outs.Count == 0) edges.Remove(at);
                    // Corners are turned into coordinates as MinX plus x times the cell size, and
                    // the same for Y.
                    loop.Add(new Point2d(m.MinX + e.Start.X * m.CellSize, m.MinY + e.Start.Y * m.CellSize));
                    at = e.End;
                }
                // Collinear corners are dropped so straight runs are one segment.
                var clean = loop.Where((p, i) =>
                {
                    Point2d a = loop[(i + loop.Count - 1) % loop.Count], b = loop[(i + 1) % loop.Count];
                    // A zero cross product marks a collinear corner: of (0,0), (1,0), (2,0) the
                    // middle point is dropped.
                    return Math.Abs((p.X - a.X) * (b.Y - p.Y) - (p.Y - a.Y) * (b.X - p.X)) > 1e-9;
                }).ToList();
                // Loops left with fewer than three points are discarded.
                if (clean.Count >= 3) loops.Add(clean);
            }
            return loops;
        }

        private static void FindDepressions(GridHydrologyModel m, GridHydrologyOptions o, double[] filled, int[] receiver, double cellArea)
        {
            int n = m.Valid.Length;
            var depth = new double[n];
            // Depth is measured from the flood-filled surface, so it is filled minus real
            // elevation even when FillDepressions is off.
            for (int c = 0; c < n; c++) depth[c] = m.Valid[c] ? filled[c] - m.Elevation[c] : 0;
            var done = new bool[n];
            for (int s = 0; s < n; s++)
            {
                // A floor of 1e-4 keeps cells lifted only by the 1e-6 flood steps on flats from
                // counting as ponds.
                if (done[s] || depth[s] < Math.Max(o.MinimumPondingDepth, 1e-4)) continue;
                var cells = new List<int>();
                var stack = new Stack<int>();
                stack.Push(s); done[s] = true;
                while (stack.Count > 0)
                {
                    int c = stack.Pop();
                    cells.Add(c);
                    // Only even k, the four orthogonal neighbours, join a pond, so cells touching
                    // only at a corner form separate ponds.
                    for (int k = 0; k < 8; k += 2)
                    {
                        int nb = Index(m, c, k);
                        if (nb >= 0 && !done[nb] && depth[nb] >= Math.Max(o.MinimumPondingDepth, 1e-4)) { done[nb] = true; stack.Push(nb); }
                    }
                }
                double area = cells.Count * cellArea;
                // Groups under the minimum area are skipped, but their cells stay marked done and
                // are not grouped again.
                if (area < o.MinimumPondingArea) continue;
                var set = new HashSet<int>(cells);
                int low = cells.OrderBy(c => m.Elevation[c]).First();
                // The spill starts from a cell whose receiver lies outside the group, and the
                // spill point is that receiver, or the cell itself when it has none.
                int spillFrom = cells.FirstOrDefault(c => receiver[c] >= 0 && !set.Contains(receiver[c]));
                int spill = receiver[spillFrom] >= 0 ? receiver[spillFrom] : spillFrom;
                // The water level is the highest filled elevation in the group.
                double water = cells.Max(c => filled[c]);
                Point2d lp = m.CellCenter(low), sp = m.CellCenter(spill);
                var dep = new GridHydrologyDepression
                {
                    Id = m.Depressions.Count + 1, BasinId = m.BasinByCell[low], Area = area,
                    Volume = cells.Sum(c => depth[c]) * cellArea, MaximumDepth = cells.Max(c => depth[c]), AverageDepth = cells.Average(c => depth[c]),
                    MinimumElevation = m.Elevation[low], SpillElevation = water,
                    LowPoint = new Point3d(lp.X, lp.Y, m.Elevation[low]), SpillPoint = new Point3d(sp.X, sp.Y, water),
                };
                // The overflow path follows receivers from the spill point until it meets a reach
                // cell or a sink; the guard caps the walk at the number of cells.
                for (int c = spill, guard = 0; c >= 0 && guard < n; c = receiver[c], guard++)
                {
                    dep.OverflowPathCells.Add(c);
                    if (m.ReachByCell[c] > 0) break;
                }
                // Display uses all cells for the full extent or a non-positive display depth,
                // otherwise only the deeper cells, falling back to all when none qualify; the
                // display area and volume follow this set while Area and Volume keep the whole
                // group.
                var shown = o.UseFullPondingExtent || o.PondingDisplayDepth <= 0 ? cells : cells.Where(c => depth[c] >= o.PondingDisplayDepth).ToList();
                if (shown.Count == 0) shown = cells;
                dep.DisplayBoundaryLoops = Outline(m, new HashSet<int>(shown));
                dep.DisplayArea = shown.Count * cellArea;
                dep.DisplayVolume = shown.Sum(c => depth[c]) * cellArea;
                dep.DisplayWaterElevation = water;
                m.Depressions.Add(dep);
            }
        }
    }
}
