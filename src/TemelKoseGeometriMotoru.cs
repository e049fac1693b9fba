/*
 * Finds closed loops among 2D line segments and builds offset polygons from closed outlines.
 * AnalizEt uses a spatial grid and a union-find to merge line endpoints that lie within the
 * tolerance, either directly or through the lines' extended intersection. Each merged group
 * becomes a corner node, and each line becomes an edge between two nodes. Connected groups in
 * which every node has exactly two edges, and which form a ring that has area and does not cross
 * itself, are returned as closed loops; every other group adds report rows. All distance and shape
 * tests use X and Y only, and Z is only carried along.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace _valmeTia
{
    internal static class TemelKoseGeometriMotoru
    {
        /// <summary>
        /// One end of an input line. Endpoint 2*i is the start of line i and 2*i+1 is its end, and
        /// AnalizEt relies on this mapping.
        /// </summary>
        private sealed class Endpoint
        {
            public int LineIndex;
            public bool IsStart;
            public Point3d Point;
        }

        /// <summary>
        /// A corner made from all endpoints that the union-find merged into one set.
        /// </summary>
        private sealed class Node
        {
            /// <summary>
            /// Position of this node in the nodes list; edges refer to nodes by this value, not by
            /// Root.
            /// </summary>
            public int Index;
            /// <summary>
            /// Union-find root shared by every endpoint in this node.
            /// </summary>
            public int Root;
            public Point3d Point;
            /// <summary>
            /// Largest XY distance from any member endpoint to Point, so 0 means the ends already
            /// met exactly.
            /// </summary>
            public double Adjustment;
            public List<int> EndpointIndices = new List<int>();
            /// <summary>
            /// Holds an edge index once per line end at this node, so a line whose two ends merged
            /// into one node is listed twice here.
            /// </summary>
            public List<int> EdgeIndices = new List<int>();
        }

        /// <summary>
        /// A non-excluded input line joining node A to node B, where A and B are node indices.
        /// </summary>
        private sealed class Edge
        {
            public int LineIndex;
            public int A;
            public int B;
        }

        /// <summary>
        /// Disjoint sets over endpoint indices, using path compression and union by rank.
        /// </summary>
        private sealed class UnionFind
        {
            private readonly int[] _parent;
            private readonly byte[] _rank;

            public UnionFind(int count)
            {
                _parent = new int[count];
                _rank = new byte[count];
                for (int i = 0; i < count; i++) _parent[i] = i;
            }

            /// <summary>
            /// Recursive; each call repoints every visited entry straight to the root, which keeps
            /// later lookups short.
            /// </summary>
            public int Find(int x)
            {
                if (_parent[x] != x) _parent[x] = Find(_parent[x]);
                return _parent[x];
            }

            /// <summary>
            /// Joins the two sets. The root of the lower rank goes under the other root, so the
            /// trees stay shallow.
            /// </summary>
            public void Union(int a, int b)
            {
                a = Find(a);
                b = Find(b);
                if (a == b) return;
                if (_rank[a] < _rank[b]) _parent[a] = b;
                else if (_rank[a] > _rank[b]) _parent[b] = a;
                else
                {
                    _parent[b] = a;
                    _rank[a]++;
                }
            }
        }

        /// <summary>
        /// Returns an empty result for null or empty input. The steps must run in this order: merge
        /// endpoints, build nodes, build edges, then walk the components. Every closed loop and
        /// every report row is added to the returned result.
        /// </summary>
        public static TemelKoseAnalizSonucu AnalizEt(List<TemelLineSnapshot> lines, double tolerance)
        {
            var result = new TemelKoseAnalizSonucu();
            if (lines == null || lines.Count == 0) return result;

            const double eps = 1e-09;
            var endpoints = new List<Endpoint>(lines.Count * 2);
            var excluded = new HashSet<int>();
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines with no XY length are reported and left out of the analysis. Their two
                // endpoints are still added below, so that the 2*i and 2*i+1 index mapping stays
                // valid for every line.
                if (XYDistance(lines[i].Start, lines[i].End) <= eps)
                {
                    excluded.Add(i);
                    result.Rapor.Add(new TemelKapanmaRaporu
                    {
                        Bilesen = "Kenar",
                        Durum = "Geçersiz kenar",
                        Kenarlar = lines[i].Handle,
                        Detay = "Kenar uzunluğu sıfıra çok yakın olduğu için analiz dışında bırakıldı.",
                        Mesafe = XYDistance(lines[i].Start, lines[i].End)
                    });
                }

                endpoints.Add(new Endpoint { LineIndex = i, IsStart = true, Point = lines[i].Start });
                endpoints.Add(new Endpoint { LineIndex = i, IsStart = false, Point = lines[i].End });
            }

            // The union-find is sized to all endpoints, excluded ones included. Endpoints of
            // excluded lines are never merged, because the merge step skips them.
            var uf = new UnionFind(endpoints.Count);
            UclariToleranslaBirlestir(lines, endpoints, uf, tolerance);

            var nodesByRoot = new Dictionary<int, Node>();
            for (int i = 0; i < endpoints.Count; i++)
            {
                // Endpoints of excluded lines form no nodes, so no node is made only from
                // degenerate lines.
                if (excluded.Contains(endpoints[i].LineIndex)) continue;
                int root = uf.Find(i);
                Node node;
                if (!nodesByRoot.TryGetValue(root, out node))
                {
                    node = new Node { Root = root };
                    nodesByRoot.Add(root, node);
                }
                node.EndpointIndices.Add(i);
            }

            var nodes = nodesByRoot.Values.ToList();
            for (int i = 0; i < nodes.Count; i++)
            {
                nodes[i].Index = i;
                // The node position may be the extended-line intersection rather than an average
                // of the ends; see DugumNoktasi.
                nodes[i].Point = DugumNoktasi(lines, endpoints, nodes[i].EndpointIndices, tolerance);
                double adj = 0.0;
                foreach (int endpointIndex in nodes[i].EndpointIndices)
                    adj = Math.Max(adj, XYDistance(endpoints[endpointIndex].Point, nodes[i].Point));
                nodes[i].Adjustment = adj;
            }

            // Maps each union-find root to its node index, so both ends of a line can be turned
            // into node indices.
            var rootToNode = nodes.ToDictionary(n => n.Root, n => n.Index);
            var edges = new List<Edge>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (excluded.Contains(i)) continue;
                // Finds the node of the line's start (2*i) and of its end (2*i+1) through their
                // union-find roots.
                int a = rootToNode[uf.Find(i * 2)];
                int b = rootToNode[uf.Find(i * 2 + 1)];
                var edge = new Edge { LineIndex = i, A = a, B = b };
                int edgeIndex = edges.Count;
                edges.Add(edge);
                nodes[a].EdgeIndices.Add(edgeIndex);
                nodes[b].EdgeIndices.Add(edgeIndex);
            }

            var visited = new HashSet<int>();
            int componentNo = 0;
            int closedCount = 0;

            // A breadth-first search from each node not yet visited collects one connected
            // component with its nodes and edges. Because every node has at least one edge, each
            // component contains at least one edge.
            for (int start = 0; start < nodes.Count; start++)
            {
                if (visited.Contains(start)) continue;
                componentNo++;

                var compNodes = new List<int>();
                var compEdgeSet = new HashSet<int>();
                var queue = new Queue<int>();
                queue.Enqueue(start);
                visited.Add(start);

                while (queue.Count > 0)
                {
                    int n = queue.Dequeue();
                    compNodes.Add(n);
                    foreach (int e in nodes[n].EdgeIndices)
                    {
                        compEdgeSet.Add(e);
                        int neighbor = edges[e].A == n ? edges[e].B : edges[e].A;
                        if (!visited.Contains(neighbor))
                        {
                            visited.Add(neighbor);
                            queue.Enqueue(neighbor);
                        }
                    }
                }

                var compEdges = compEdgeSet.ToList();
                // A simple ring needs at least 3 nodes, as many edges as nodes, and exactly two
                // edge entries at every node. For example, two lines joining the same two nodes
                // give 2 nodes and 2 edges, so they fail this test and are reported instead.
                bool allDegreeTwo = compNodes.Count >= 3 && compEdges.Count == compNodes.Count && compNodes.All(n => nodes[n].EdgeIndices.Count == 2);
                if (!allDegreeTwo)
                {
                    RaporlaAcikVeyaDallanmis(result, componentNo, lines, nodes, compNodes, compEdges, edges, tolerance);
                    continue;
                }

                List<int> orderedNodes;
                List<int> orderedEdges;
                // Even when every node has degree two, the walk must use every edge before
                // returning to the start node. Otherwise no ring is recorded.
                if (!CevrimiSirala(nodes, edges, compNodes[0], compEdges.Count, out orderedNodes, out orderedEdges))
                {
                    result.Rapor.Add(new TemelKapanmaRaporu
                    {
                        Bilesen = "Bileşen " + componentNo,
                        Durum = "Kapanmadı",
                        Kenarlar = HandleMetni(lines, compEdges, edges),
                        Detay = "Kenarlar derece-2 çevrim oluştursa da güvenli bir sıra kurulamadı.",
                        Mesafe = null
                    });
                    continue;
                }

                // Loop corners are the node positions in walk order, so the polygon's direction
                // follows whichever edge the walk took first.
                var polygon = orderedNodes.Select(n => nodes[n].Point).ToList();
                double area = SignedArea(polygon);
                // Near-zero area or a crossing of non-adjacent sides means the ring has no usable
                // interior, so it is reported rather than returned.
                if (Math.Abs(area) <= eps || PolygonSelfIntersects(polygon))
                {
                    result.Rapor.Add(new TemelKapanmaRaporu
                    {
                        Bilesen = "Bileşen " + componentNo,
                        Durum = "Geçersiz kapalı alan",
                        Kenarlar = HandleMetni(lines, compEdges, edges),
                        Detay = Math.Abs(area) <= eps ? "Kapalı çevrimin alanı sıfıra çok yakın." : "Kapalı çevrim kendi kendini kesiyor.",
                        Mesafe = null
                    });
                    continue;
                }

                closedCount++;
                var closed = new TemelKapaliCevrim();
                closed.No = closedCount;
                // The source label is the combined one when at least one edge came from a line
                // whose KaynakTuru matches "Açık Polyline" ignoring case; otherwise it is "LINE".
                closed.KaynakTuru = orderedEdges.Any(ei => string.Equals(lines[edges[ei].LineIndex].KaynakTuru, "Açık Polyline", StringComparison.OrdinalIgnoreCase)) ? "LINE + Açık Polyline" : "LINE";
                closed.Koseler.AddRange(polygon);
                foreach (int ei in orderedEdges) closed.LineHandlelari.Add(lines[edges[ei].LineIndex].Handle);
                result.KapaliCevrimler.Add(closed);

                // Adds one report row for each corner of this loop that was moved to close it,
                // giving the distance it moved and the handles that meet there.
                foreach (int nIndex in orderedNodes)
                {
                    if (nodes[nIndex].Adjustment > eps)
                    {
                        result.Rapor.Add(new TemelKapanmaRaporu
                        {
                            Bilesen = "Alan " + closedCount,
                            Durum = "Toleransla kapandı",
                            Kenarlar = DugumHandlelari(lines, endpoints, nodes[nIndex].EndpointIndices),
                            Detay = "Köşe, seçilen kapanma toleransı içinde gerçek/kesişim köşesine taşındı.",
                            Mesafe = nodes[nIndex].Adjustment
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Merges endpoints of different lines that either lie within tolerance + 1e-9 of each
        /// other, or lie within twice the tolerance and both sit within tolerance of the point
        /// where the two extended lines cross. Each endpoint is checked only against endpoints
        /// already placed in the grid and is then inserted, so every pair is tested once.
        /// </summary>
        private static void UclariToleranslaBirlestir(List<TemelLineSnapshot> lines, List<Endpoint> endpoints, UnionFind uf, double tolerance)
        {
            const double eps = 1e-09;
            // Twice the tolerance is the widest gap that can still merge through an intersection.
            // The cell size is at least this wide, so any candidate pair lies in the same cell or
            // in one of the eight around it.
            double searchDistance = Math.Max(eps, tolerance * 2.0);
            // The lower limit avoids a zero cell size when the tolerance is 0; that would make the
            // division below produce infinities.
            double cellSize = Math.Max(1e-06, searchDistance);
            var grid = new Dictionary<string, List<int>>();

            for (int i = 0; i < endpoints.Count; i++)
            {
                Endpoint p = endpoints[i];
                long cx = (long)Math.Floor(p.Point.X / cellSize);
                long cy = (long)Math.Floor(p.Point.Y / cellSize);

                for (long dx = -1; dx <= 1; dx++)
                {
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        string key = CellKey(cx + dx, cy + dy);
                        List<int> neighbors;
                        if (!grid.TryGetValue(key, out neighbors)) continue;
                        foreach (int j in neighbors)
                        {
                            Endpoint q = endpoints[j];
                            // The two ends of one line are never merged directly. They can still
                            // join one set through other endpoints.
                            if (p.LineIndex == q.LineIndex) continue;
                            // Degenerate lines are skipped here as well, so their endpoints stay
                            // in sets of their own.
                            if (XYDistance(lines[p.LineIndex].Start, lines[p.LineIndex].End) <= eps || XYDistance(lines[q.LineIndex].Start, lines[q.LineIndex].End) <= eps) continue;
                            double dist = XYDistance(p.Point, q.Point);
                            if (dist <= tolerance + eps)
                            {
                                uf.Union(i, j);
                                continue;
                            }
                            // A zero tolerance allows exact merges only. Gaps larger than twice
                            // the tolerance cannot have an intersection within tolerance of both
                            // ends.
                            if (tolerance <= eps || dist > tolerance * 2.0 + eps) continue;

                            Point2d ip;
                            // Example: with tolerance 0.05 and ends 0.08 apart, they merge only if
                            // the extended lines cross within 0.05 of each end. Parallel lines
                            // have no crossing and are never merged this way.
                            if (!InfiniteIntersection2D(lines[p.LineIndex].Start, lines[p.LineIndex].End, lines[q.LineIndex].Start, lines[q.LineIndex].End, out ip))
                                continue;

                            Point3d ipt = new Point3d(ip.X, ip.Y, 0.0);
                            if (XYDistance(p.Point, ipt) <= tolerance + eps && XYDistance(q.Point, ipt) <= tolerance + eps)
                                uf.Union(i, j);
                        }
                    }
                }

                string bucket = CellKey(cx, cy);
                List<int> list;
                if (!grid.TryGetValue(bucket, out list))
                {
                    list = new List<int>();
                    grid.Add(bucket, list);
                }
                list.Add(i);
            }
        }

        /// <summary>
        /// Builds a grid dictionary key from the cell coordinates. InvariantCulture keeps the text
        /// the same under any locale.
        /// </summary>
        private static string CellKey(long x, long y)
        {
            return x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Chooses where a node sits. If its endpoints come from exactly two lines that both allow
        /// extension, and the crossing of their extended lines is within tolerance of every
        /// endpoint, the crossing is used. Otherwise the node sits at the XY average of the
        /// endpoints. Z is always the average Z.
        /// </summary>
        private static Point3d DugumNoktasi(List<TemelLineSnapshot> lines, List<Endpoint> endpoints, List<int> endpointIndices, double tolerance)
        {
            var lineIndices = endpointIndices.Select(i => endpoints[i].LineIndex).Distinct().ToList();
            double z = endpointIndices.Count == 0 ? 0.0 : endpointIndices.Average(i => endpoints[i].Point.Z);

            if (lineIndices.Count == 2)
            {
                var a = lines[lineIndices[0]];
                var b = lines[lineIndices[1]];
                if (a.CanExtend && b.CanExtend)
                {
                    Point2d ip;
                    if (InfiniteIntersection2D(a.Start, a.End, b.Start, b.End, out ip))
                    {
                        Point3d c = new Point3d(ip.X, ip.Y, z);
                        double adjustment = endpointIndices.Max(i => XYDistance(endpoints[i].Point, c));
                        if (adjustment <= tolerance + 1e-09) return c;
                    }
                }
            }

            // Example: endpoints (0,0) and (0.02,0) that cannot be extended give the node (0.01,0)
            // and an Adjustment of 0.01.
            double x = endpointIndices.Average(i => endpoints[i].Point.X);
            double y = endpointIndices.Average(i => endpoints[i].Point.Y);
            return new Point3d(x, y, z);
        }

        /// <summary>
        /// Writes report rows for a component that is not a simple ring: one row for each open end
        /// (degree 1), one for each branch node (degree above 2), or a single general row when
        /// neither is present.
        /// </summary>
        private static void RaporlaAcikVeyaDallanmis(TemelKoseAnalizSonucu result, int componentNo, List<TemelLineSnapshot> lines, List<Node> nodes, List<int> compNodes, List<int> compEdges, List<Edge> edges, double tolerance)
        {
            string handles = HandleMetni(lines, compEdges, edges);
            var openEnds = compNodes.Where(n => nodes[n].EdgeIndices.Count == 1).ToList();
            var branch = compNodes.Where(n => nodes[n].EdgeIndices.Count > 2).ToList();

            // Reached when all nodes have degree two but the counts still fail, such as two nodes
            // joined by two lines, or a single line whose two ends merged.
            if (openEnds.Count == 0 && branch.Count == 0)
            {
                result.Rapor.Add(new TemelKapanmaRaporu { Bilesen = "Bileşen " + componentNo, Durum = "Kapanmadı", Kenarlar = handles, Detay = "Kenar ve köşe sayıları basit kapalı çevrim oluşturmuyor.", Mesafe = null });
            }

            // Each open end is measured against the closest other open end in the same component.
            // When it has no partner, the distance stays null and the plain open-end status is
            // used.
            foreach (int n in openEnds)
            {
                double? nearest = null;
                foreach (int other in openEnds)
                {
                    if (other == n) continue;
                    double d = XYDistance(nodes[n].Point, nodes[other].Point);
                    if (!nearest.HasValue || d < nearest.Value) nearest = d;
                }
                // The out-of-tolerance status is used only when a partner exists and is farther
                // away than the tolerance. Distances are written with up to four decimals.
                result.Rapor.Add(new TemelKapanmaRaporu
                {
                    Bilesen = "Bileşen " + componentNo,
                    Durum = nearest.HasValue && nearest.Value > tolerance ? "Tolerans dışında açık uç" : "Açık uç",
                    Kenarlar = handles,
                    Detay = nearest.HasValue ? "En yakın diğer açık uca uzaklık " + nearest.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " m. Kullanılan tolerans " + tolerance.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " m." : "Bu bileşende eşleştirilebilecek başka açık uç bulunamadı.",
                    Mesafe = nearest
                });
            }

            foreach (int n in branch)
            {
                result.Rapor.Add(new TemelKapanmaRaporu { Bilesen = "Bileşen " + componentNo, Durum = "Dallanma", Kenarlar = handles, Detay = "Aynı köşede " + nodes[n].EdgeIndices.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " kenar birleşiyor. Basit kapalı alan için köşe derecesi 2 olmalıdır.", Mesafe = null });
            }
        }

        /// <summary>
        /// Walks the ring from startNode. At each node it takes the first edge that is neither the
        /// one just used nor used before, and it stops on returning to the start. The start node is
        /// added only once, so a complete ring gives as many nodes as edges.
        /// </summary>
        private static bool CevrimiSirala(List<Node> nodes, List<Edge> edges, int startNode, int expectedEdgeCount, out List<int> orderedNodes, out List<int> orderedEdges)
        {
            orderedNodes = new List<int>();
            orderedEdges = new List<int>();
            var usedEdges = new HashSet<int>();
            int current = startNode;
            int previousEdge = -1;

            // The guard caps the walk at expectedEdgeCount + 3 steps, so a ring that never returns
            // to the start still ends.
            for (int guard = 0; guard <= expectedEdgeCount + 2; guard++)
            {
                orderedNodes.Add(current);
                var next = nodes[current].EdgeIndices.Where(e => e != previousEdge && !usedEdges.Contains(e)).ToList();
                if (next.Count == 0) break;
                int edgeIndex = next[0];
                usedEdges.Add(edgeIndex);
                orderedEdges.Add(edgeIndex);
                int neighbor = edges[edgeIndex].A == current ? edges[edgeIndex].B : edges[edgeIndex].A;
                previousEdge = edgeIndex;
                current = neighbor;
                if (current == startNode) break;
            }

            // Succeeds only if the walk came back to the start after using each component edge
            // exactly once.
            return current == startNode && usedEdges.Count == expectedEdgeCount && orderedNodes.Count == expectedEdgeCount;
        }

        /// <summary>
        /// Comma-separated handles of the given edges' lines, each handle listed once.
        /// </summary>
        private static string HandleMetni(List<TemelLineSnapshot> lines, List<int> compEdges, List<Edge> edges)
        {
            return string.Join(",", compEdges.Select(ei => lines[edges[ei].LineIndex].Handle).Distinct().ToArray());
        }

        /// <summary>
        /// Comma-separated handles of the lines whose ends meet at one node, each handle listed
        /// once.
        /// </summary>
        private static string DugumHandlelari(List<TemelLineSnapshot> lines, List<Endpoint> endpoints, List<int> endpointIndices)
        {
            return string.Join(",", endpointIndices.Select(i => lines[endpoints[i].LineIndex].Handle).Distinct().ToArray());
        }

        /// <summary>
        /// Checks a ready polygon with the same tests used for detected loops: at least 3 corners,
        /// area above 1e-9, and no crossing of non-adjacent sides. The first test that fails sets
        /// error.
        /// </summary>
        public static bool KapaliPoligonDogrula(List<Point3d> polygon, out string error)
        {
            error = string.Empty;
            if (polygon == null || polygon.Count < 3)
            {
                error = "Kapalı polyline için en az 3 köşe gerekir.";
                return false;
            }

            if (Math.Abs(SignedArea(polygon)) <= 1e-09)
            {
                error = "Kapalı polyline alanı sıfıra çok yakın.";
                return false;
            }

            if (PolygonSelfIntersects(polygon))
            {
                error = "Kapalı polyline kendi kendini kesiyor.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves each side of the polygon parallel to itself by distance, then rebuilds the corners
        /// as the crossings of consecutive moved sides. On failure it clears result and sets error.
        /// </summary>
        public static bool OfsetPoligonUret(List<Point3d> polygon, double distance, bool outside, out List<Point3d> result, out string error)
        {
            result = new List<Point3d>();
            error = string.Empty;

            if (polygon == null || polygon.Count < 3)
            {
                error = "Ofset için en az 3 köşe gerekir.";
                return false;
            }

            // A zero distance, or any distance of 1e-9 or less including negative ones, returns
            // the input corners unchanged.
            if (distance <= 1e-09)
            {
                result.AddRange(polygon);
                return true;
            }

            double area = SignedArea(polygon);
            if (Math.Abs(area) <= 1e-09)
            {
                error = "Kapalı alan sıfıra çok yakın olduğu için ofset yönü belirlenemedi.";
                return false;
            }

            var n = polygon.Count;
            var p1 = new Point2d[n];
            var p2 = new Point2d[n];
            // A positive shoelace area means counterclockwise order, and the normal side depends
            // on this direction.
            bool ccw = area > 0.0;

            for (int i = 0; i < n; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % n];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 1e-09)
                {
                    error = "Sıfır uzunluklu poligon kenarı bulundu.";
                    return false;
                }

                // (-dy, dx)/len is the unit left normal of the side. For a counterclockwise
                // polygon it points into the interior.
                double nx = -dy / len;
                double ny = dx / len;

                double outX = ccw ? nx : -nx;
                double outY = ccw ? ny : -ny;
                // With outside false the sides move inward. With outside true the sign flips and
                // they move outward. Example: the counterclockwise unit square side (0,0)-(1,0)
                // with distance 0.1 outward moves to y = -0.1.
                double sign = outside ? -1.0 : 1.0;
                double ox = outX * distance * sign;
                double oy = outY * distance * sign;

                p1[i] = new Point2d(a.X + ox, a.Y + oy);
                p2[i] = new Point2d(b.X + ox, b.Y + oy);
            }

            // Each new corner is where the previous moved side meets the current one. For the
            // square example, the moved sides x = -0.1 and y = -0.1 give the corner (-0.1,-0.1).
            for (int curr = 0; curr < n; curr++)
            {
                int prev = (curr - 1 + n) % n;
                Point2d ip;
                // Parallel consecutive sides, as at a straight-through corner, do not cross, so
                // the midpoint between their two moved ends is used instead.
                if (!InfiniteIntersection2D(p1[prev], p2[prev], p1[curr], p2[curr], out ip))
                {
                    double mx = (p2[prev].X + p1[curr].X) * 0.5;
                    double my = (p2[prev].Y + p1[curr].Y) * 0.5;
                    ip = new Point2d(mx, my);
                }

                // The new corner keeps the Z of the original corner.
                result.Add(new Point3d(ip.X, ip.Y, polygon[curr].Z));
            }

            // A large inward offset can shrink the shape to nothing or turn it inside out, and
            // these checks reject such results.
            if (Math.Abs(SignedArea(result)) <= 1e-09)
            {
                error = "Ofset poligonu çöktü; daha küçük ofset deneyin.";
                result.Clear();
                return false;
            }

            if (PolygonSelfIntersects(result))
            {
                error = "Ofset poligonu kendi kendini kesiyor; özellikle içe ofsette miktarı küçültün.";
                result.Clear();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shoelace formula in XY: positive for counterclockwise order and 0 for fewer than 3
        /// points. Example: (0,0),(1,0),(1,1),(0,1) gives 1.
        /// </summary>
        private static double SignedArea(List<Point3d> polygon)
        {
            if (polygon == null || polygon.Count < 3) return 0.0;
            double sum = 0.0;
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Tests each pair of non-adjacent sides for a proper crossing. A triangle has no such
        /// pairs, so any polygon with fewer than 4 corners counts as not crossing itself.
        /// </summary>
        private static bool PolygonSelfIntersects(List<Point3d> polygon)
        {
            int n = polygon == null ? 0 : polygon.Count;
            if (n < 4) return false;

            for (int i = 0; i < n; i++)
            {
                int i2 = (i + 1) % n;
                for (int j = i + 1; j < n; j++)
                {
                    int j2 = (j + 1) % n;
                    // Skips a side paired with itself or with a side it shares a corner with.
                    if (i == j || i2 == j || j2 == i) continue;
                    // The first and last sides share corner 0, so this pair is skipped as
                    // adjacent.
                    if (i == 0 && j2 == 0) continue;
                    if (SegmentsProperlyIntersect2D(polygon[i], polygon[i2], polygon[j], polygon[j2])) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when each segment has the ends of the other strictly on opposite sides, beyond
        /// a 1e-9 margin. Touching ends and collinear overlaps do not count.
        /// </summary>
        private static bool SegmentsProperlyIntersect2D(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            double o1 = Orient(a.X, a.Y, b.X, b.Y, c.X, c.Y);
            double o2 = Orient(a.X, a.Y, b.X, b.Y, d.X, d.Y);
            double o3 = Orient(c.X, c.Y, d.X, d.Y, a.X, a.Y);
            double o4 = Orient(c.X, c.Y, d.X, d.Y, b.X, b.Y);
            const double zero = 1e-09;
            return ((o1 > zero && o2 < -zero) || (o1 < -zero && o2 > zero)) && ((o3 > zero && o4 < -zero) || (o3 < -zero && o4 > zero));
        }

        /// <summary>
        /// Twice the signed area of triangle a,b,c: positive when c lies left of the direction from
        /// a to b.
        /// </summary>
        private static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
        {
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }

        private static bool InfiniteIntersection2D(Point3d a1, Point3d a2, Point3d b1, Point3d b2, out Point2d intersection)
        {
            return InfiniteIntersection2D(new Point2d(a1.X, a1.Y), new Point2d(a2.X, a2.Y), new Point2d(b1.X, b1.Y), new Point2d(b2.X, b2.Y), out intersection);
        }

        /// <summary>
        /// Intersects the two lines through the point pairs, not the segments, so the result may
        /// lie outside both segments.
        /// </summary>
        private static bool InfiniteIntersection2D(Point2d a1, Point2d a2, Point2d b1, Point2d b2, out Point2d intersection)
        {
            double x1 = a2.X - a1.X;
            double y1 = a2.Y - a1.Y;
            double x2 = b2.X - b1.X;
            double y2 = b2.Y - b1.Y;
            double d = x1 * y2 - y1 * x2;
            // A cross product near zero means the directions are parallel or a segment has no
            // length, so no single crossing exists.
            if (Math.Abs(d) <= 1e-12)
            {
                intersection = new Point2d();
                return false;
            }

            double x3 = b1.X - a1.X;
            double y3 = b1.Y - a1.Y;
            // t is the position along line a, with 0 at a1 and 1 at a2. Example: a (0,0)-(1,0) and
            // b (2,-1)-(2,1) give d = 2, t = 2, and the point (2,0).
            double t = (x3 * y2 - y3 * x2) / d;
            intersection = new Point2d(a1.X + t * x1, a1.Y + t * y1);
            // Rejects NaN or infinite coordinates that can come from very small divisors or
            // extreme input values.
            return !double.IsNaN(intersection.X) && !double.IsInfinity(intersection.X) && !double.IsNaN(intersection.Y) && !double.IsInfinity(intersection.Y);
        }

        /// <summary>
        /// Planar distance that ignores Z, so points at different elevations can still merge.
        /// </summary>
        private static double XYDistance(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
