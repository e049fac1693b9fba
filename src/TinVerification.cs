/*
 * Builds and compares fingerprints of TIN surfaces that do not depend on triangle order, so a
 * surface can be checked against a captured copy of itself. TinTriangleReader reads a surface's
 * triangles into a TinIsoSnapshot of shared vertex indices, faces and edges. It then hands the
 * snapshot to TinTopologyAnalyzer, which groups faces into edge-connected components, counts
 * boundary and non-manifold edges, estimates holes from the Euler characteristic and asks
 * TinTopologyFingerprint for the snapshot's signature. TinSurfaceTopologyValidator separately
 * captures a lighter signature from either a TinSurfaceTopologySnapshot or a live surface, and
 * compares two such signatures field by field. Both signature builders quantize coordinates, sort
 * each triangle's corners and fold the per-triangle hashes with a sum and a rotated xor, so
 * neither triangle order nor corner order affects the result.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Produces TinTopologySignature values, which hold counts, coordinate extents and four
    /// accumulated triangle hashes. It also decides whether two signatures describe the same
    /// triangulation within CoordinateTolerance.
    /// </summary>
    internal static class TinSurfaceTopologyValidator
    {
        /// <summary>
        /// Grid step for quantizing coordinates before hashing, and the largest allowed difference
        /// between extents. A coordinate of 1.234567891 becomes 123456789 units. Any coordinate
        /// whose magnitude is above about 9.22e10 (long.MaxValue times 1e-8) cannot be quantized
        /// and throws.
        /// </summary>
        private const double CoordinateTolerance = 1e-8;

        /// <summary>
        /// Counts come straight from the snapshot lists, so VertexCount includes every stored
        /// vertex whether or not a face uses it. Each face is hashed through its three vertex
        /// indices, which must be valid positions in Vertices.
        /// </summary>
        public static TinTopologySignature Capture(TinSurfaceTopologySnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

            TinTopologySignature signature = CreateEmptySignature();
            signature.TriangleCount = snapshot.Faces.Count;
            signature.VertexCount = snapshot.Vertices.Count;
            // Extents cover all snapshot vertices; with no vertices they are normalized to zeros.
            UpdateExtents(signature, snapshot.Vertices);

            foreach (TinFaceIndex face in snapshot.Faces)
            {
                AddTriangleHash(
                    signature,
                    snapshot.Vertices[face.A],
                    snapshot.Vertices[face.B],
                    snapshot.Vertices[face.C]);
            }

            return signature;
        }

        /// <summary>
        /// Builds the signature from the triangles that GetTriangles(false) returns. Unlike the
        /// snapshot overload, VertexCount counts the distinct TinVertexKey values among triangle
        /// corners, so only vertices used by a returned triangle are counted.
        /// </summary>
        public static TinTopologySignature Capture(TinSurface surface)
        {
            if (surface == null) throw new ArgumentNullException(nameof(surface));

            TinTopologySignature signature = CreateEmptySignature();
            TinSurfaceTriangleCollection triangles = surface.GetTriangles(false);
            if (triangles == null) return signature;

            HashSet<TinVertexKey> visibleVertices = new HashSet<TinVertexKey>();
            foreach (TinSurfaceTriangle triangle in triangles)
            {
                Point3d p1 = triangle.Vertex1.Location;
                Point3d p2 = triangle.Vertex2.Location;
                Point3d p3 = triangle.Vertex3.Location;

                ExpandExtents(signature, p1);
                ExpandExtents(signature, p2);
                ExpandExtents(signature, p3);

                visibleVertices.Add(new TinVertexKey(p1));
                visibleVertices.Add(new TinVertexKey(p2));
                visibleVertices.Add(new TinVertexKey(p3));
                AddTriangleHash(signature, p1, p2, p3);
                // Counted per triangle actually iterated, not taken from the collection.
                signature.TriangleCount++;
            }

            signature.VertexCount = visibleVertices.Count;
            // With zero triangles the extents stay at plus and minus infinity until this resets
            // them to zeros, matching the empty case of the snapshot overload.
            NormalizeEmptyExtents(signature);
            return signature;
        }

        /// <summary>
        /// Checks in a fixed order (triangle count, vertex count, extents, hashes) and stops at the
        /// first difference, putting a message in reason. reason stays null only when true is
        /// returned. Each extent may differ by up to CoordinateTolerance, but the hashes must match
        /// exactly.
        /// </summary>
        public static bool AreEquivalent(
            TinTopologySignature expected,
            TinTopologySignature actual,
            out string reason)
        {
            reason = null;
            if (expected == null || actual == null)
            {
                reason = "Topoloji imzası üretilemedi.";
                return false;
            }

            if (expected.TriangleCount != actual.TriangleCount)
            {
                reason = "Üçgen sayısı farklı: " + expected.TriangleCount + " / " + actual.TriangleCount;
                return false;
            }

            if (expected.VertexCount != actual.VertexCount)
            {
                reason = "Görünür vertex sayısı farklı: " + expected.VertexCount + " / " + actual.VertexCount;
                return false;
            }

            if (!Close(expected.MinX, actual.MinX) || !Close(expected.MinY, actual.MinY) || !Close(expected.MinZ, actual.MinZ) ||
                !Close(expected.MaxX, actual.MaxX) || !Close(expected.MaxY, actual.MaxY) || !Close(expected.MaxZ, actual.MaxZ))
            {
                reason = "TIN koordinat sınırları doğrulama toleransını aştı.";
                return false;
            }

            // The sums and xors are both required because, for example, a triangle present twice
            // cancels out of the xor accumulators but still adds to the sums.
            if (expected.SumHash1 != actual.SumHash1 || expected.XorHash1 != actual.XorHash1 ||
                expected.SumHash2 != actual.SumHash2 || expected.XorHash2 != actual.XorHash2)
            {
                reason = "Üçgen bağlantı/topoloji imzası farklı.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Extents start inverted, with min at +infinity and max at -infinity, so the first
        /// expanded point sets both bounds.
        /// </summary>
        private static TinTopologySignature CreateEmptySignature()
        {
            return new TinTopologySignature
            {
                MinX = double.PositiveInfinity,
                MinY = double.PositiveInfinity,
                MinZ = double.PositiveInfinity,
                MaxX = double.NegativeInfinity,
                MaxY = double.NegativeInfinity,
                MaxZ = double.NegativeInfinity
            };
        }

        private static void UpdateExtents(TinTopologySignature signature, List<Point3d> points)
        {
            for (int i = 0; i < points.Count; i++)
                ExpandExtents(signature, points[i]);
            NormalizeEmptyExtents(signature);
        }

        private static void ExpandExtents(TinTopologySignature signature, Point3d p)
        {
            if (p.X < signature.MinX) signature.MinX = p.X;
            if (p.Y < signature.MinY) signature.MinY = p.Y;
            if (p.Z < signature.MinZ) signature.MinZ = p.Z;
            if (p.X > signature.MaxX) signature.MaxX = p.X;
            if (p.Y > signature.MaxY) signature.MaxY = p.Y;
            if (p.Z > signature.MaxZ) signature.MaxZ = p.Z;
        }

        /// <summary>
        /// Only MinX is checked: for finite coordinates any expanded point makes it finite, so an
        /// infinite MinX means no point was seen.
        /// </summary>
        private static void NormalizeEmptyExtents(TinTopologySignature signature)
        {
            if (double.IsInfinity(signature.MinX))
            {
                signature.MinX = signature.MinY = signature.MinZ = 0.0;
                signature.MaxX = signature.MaxY = signature.MaxZ = 0.0;
            }
        }

        /// <summary>
        /// Quantizing and sorting the corners first means (p1,p2,p3), (p2,p3,p1) and (p3,p2,p1) all
        /// yield the same two hashes. Addition and xor are commutative, so the accumulators do not
        /// depend on triangle order. Each rotation amount comes from the other hash's low six bits
        /// (0 to 63), which ties each xor accumulator to both hashes.
        /// </summary>
        private static void AddTriangleHash(TinTopologySignature signature, Point3d p1, Point3d p2, Point3d p3)
        {
            QuantizedVertex q1 = new QuantizedVertex(p1);
            QuantizedVertex q2 = new QuantizedVertex(p2);
            QuantizedVertex q3 = new QuantizedVertex(p3);
            Sort3(ref q1, ref q2, ref q3);

            // Two different seeds give two separate hashes of the same nine quantized values.
            ulong hash1 = HashTriangle(q1, q2, q3, 1469598103934665603UL);
            ulong hash2 = HashTriangle(q1, q2, q3, 11400713719811571110UL);

            signature.SumHash1 += hash1;
            signature.SumHash2 += hash2;
            signature.XorHash1 ^= RotateLeft(hash1, (int)(hash2 & 63UL));
            signature.XorHash2 ^= RotateLeft(hash2, (int)(hash1 & 63UL));
        }

        /// <summary>
        /// Feeds the nine quantized coordinates in sorted-corner order, X then Y then Z, so the
        /// result depends on both the values and their positions.
        /// </summary>
        private static ulong HashTriangle(QuantizedVertex a, QuantizedVertex b, QuantizedVertex c, ulong seed)
        {
            ulong hash = seed;
            hash = Mix(hash, a.X);
            hash = Mix(hash, a.Y);
            hash = Mix(hash, a.Z);
            hash = Mix(hash, b.X);
            hash = Mix(hash, b.Y);
            hash = Mix(hash, b.Z);
            hash = Mix(hash, c.X);
            hash = Mix(hash, c.Y);
            hash = Mix(hash, c.Z);
            return hash;
        }

        /// <summary>
        /// Folds the eight bytes of value into hash, from least to most significant. Each byte is
        /// xored in and the hash is then multiplied by a fixed constant, wrapping in 64 bits. A
        /// negative value enters as its two's-complement bit pattern through the unchecked cast.
        /// </summary>
        private static ulong Mix(ulong hash, long value)
        {
            unchecked
            {
                ulong x = (ulong)value;
                for (int i = 0; i < 8; i++)
                {
                    hash ^= (byte)(x & 0xFF);
                    hash *= 1099511628211UL;
                    x >>= 8;
                }
            }
            return hash;
        }

        /// <summary>
        /// Three compare-and-swap steps sort any three values in ascending order: the first two
        /// move the largest into c, and the last orders a and b. For example, (3,1,2) becomes
        /// (1,3,2), then (1,2,3), and the last step leaves it as is.
        /// </summary>
        private static void Sort3(ref QuantizedVertex a, ref QuantizedVertex b, ref QuantizedVertex c)
        {
            QuantizedVertex tmp;

            if (a.CompareTo(b) > 0)
            {
                tmp = a; a = b; b = tmp;
            }

            if (b.CompareTo(c) > 0)
            {
                tmp = b; b = c; c = tmp;
            }

            if (a.CompareTo(b) > 0)
            {
                tmp = a; a = b; b = tmp;
            }
        }

        /// <summary>
        /// bits is 0 to 63 here because of the &amp; 63 mask. For 0 the value is returned
        /// unchanged; otherwise the bits shifted out on the left re-enter on the right.
        /// </summary>
        private static ulong RotateLeft(ulong value, int bits)
        {
            if (bits == 0) return value;
            return (value << bits) | (value >> (64 - bits));
        }

        /// <summary>
        /// Divides by the tolerance and rounds half away from zero, so a scaled 2.5 becomes 3 and
        /// -2.5 becomes -3. Values outside long's range throw InvalidOperationException. NaN passes
        /// both range comparisons, so the checked conversion throws OverflowException for it.
        /// </summary>
        private static long Quantize(double value)
        {
            double scaled = value / CoordinateTolerance;
            if (scaled > long.MaxValue || scaled < long.MinValue)
                throw new InvalidOperationException("TIN koordinatı doğrulama aralığının dışında.");
            return checked((long)Math.Round(scaled, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Inclusive absolute-difference test; with 1e-8, extents of 10.0 and 10.000000005 count as
        /// equal.
        /// </summary>
        private static bool Close(double a, double b)
        {
            return Math.Abs(a - b) <= CoordinateTolerance;
        }

        /// <summary>
        /// Coordinates snapped to integer multiples of CoordinateTolerance. Ordering is
        /// lexicographic on X, then Y, then Z, and that ordering is all Sort3 relies on.
        /// </summary>
        private struct QuantizedVertex : IEquatable<QuantizedVertex>, IComparable<QuantizedVertex>
        {
            public long X;
            public long Y;
            public long Z;

            public QuantizedVertex(Point3d point)
            {
                X = Quantize(point.X);
                Y = Quantize(point.Y);
                Z = Quantize(point.Z);
            }

            public int CompareTo(QuantizedVertex other)
            {
                int cmp = X.CompareTo(other.X);
                if (cmp != 0) return cmp;
                cmp = Y.CompareTo(other.Y);
                if (cmp != 0) return cmp;
                return Z.CompareTo(other.Z);
            }

            public bool Equals(QuantizedVertex other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object obj)
            {
                return obj is QuantizedVertex other && Equals(other);
            }

            /// <summary>
            /// Combines the three components with a 17/31 multiply-add. This is consistent with
            /// Equals because equal vertices have equal X, Y and Z.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = hash * 31 + X.GetHashCode();
                    hash = hash * 31 + Y.GetHashCode();
                    hash = hash * 31 + Z.GetHashCode();
                    return hash;
                }
            }
        }
    }

    /// <summary>
    /// Splits a TinIsoSnapshot's faces into components that share edges, and fills in each
    /// component's face list, edge counts and Euler hole estimate. It then stores the fingerprint
    /// on the snapshot.
    /// </summary>
    internal static class TinTopologyAnalyzer
    {
        /// <summary>
        /// Requires at least one face. Any previous components are cleared, so repeated calls
        /// rebuild them from scratch. Vertex indices in the faces are taken as given.
        /// </summary>
        public static void Analyze(TinIsoSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (snapshot.Faces.Count == 0)
                throw new InvalidOperationException("TIN topolojisi boş.");

            snapshot.Components.Clear();

            // This pass records, for every TinIsoEdge built from consecutive corners, the first
            // face that uses it and how many faces use it. Each later user is unioned with that
            // first face, so faces joined through any chain of shared edges end up under one root.
            // Which corner pairs count as the same edge follows TinIsoEdge's equality.
            DisjointSet dsu = new DisjointSet(snapshot.Faces.Count);
            Dictionary<TinIsoEdge, EdgeUse> uses =
                new Dictionary<TinIsoEdge, EdgeUse>(Math.Max(32, snapshot.Edges.Count));

            for (int i = 0; i < snapshot.Faces.Count; i++)
            {
                TinIsoFace f = snapshot.Faces[i];
                AddUseAndUnion(uses, dsu, new TinIsoEdge(f.A, f.B), i);
                AddUseAndUnion(uses, dsu, new TinIsoEdge(f.B, f.C), i);
                AddUseAndUnion(uses, dsu, new TinIsoEdge(f.C, f.A), i);
            }

            // Components are numbered in order of their lowest face index. If faces 0 and 1 share
            // an edge and face 2 shares none, face 0 opens component 0, face 1 joins it, and face
            // 2 opens component 1.
            Dictionary<int, int> rootToComponent = new Dictionary<int, int>();
            int[] faceComponent = new int[snapshot.Faces.Count];

            for (int i = 0; i < snapshot.Faces.Count; i++)
            {
                int root = dsu.Find(i);
                if (!rootToComponent.TryGetValue(root, out int componentIndex))
                {
                    componentIndex = snapshot.Components.Count;
                    rootToComponent.Add(root, componentIndex);
                    snapshot.Components.Add(new TinIsoComponent { Index = componentIndex });
                }

                faceComponent[i] = componentIndex;
                snapshot.Components[componentIndex].FaceIndices.Add(i);
            }

            // A vertex is counted once per component, however many of its faces reference it.
            HashSet<int>[] vertexSets = new HashSet<int>[snapshot.Components.Count];
            for (int i = 0; i < vertexSets.Length; i++) vertexSets[i] = new HashSet<int>();

            for (int i = 0; i < snapshot.Faces.Count; i++)
            {
                int componentIndex = faceComponent[i];
                TinIsoFace f = snapshot.Faces[i];
                vertexSets[componentIndex].Add(f.A);
                vertexSets[componentIndex].Add(f.B);
                vertexSets[componentIndex].Add(f.C);
            }

            // Each distinct edge is charged to the component of its first face; every face using
            // that edge was unioned with it, so all are in the same component. An edge used once
            // lies on a boundary, one used twice is interior and counts only toward EdgeCount, and
            // one used three or more times is non-manifold.
            foreach (KeyValuePair<TinIsoEdge, EdgeUse> pair in uses)
            {
                EdgeUse use = pair.Value;
                int componentIndex = faceComponent[use.FirstFace];
                TinIsoComponent component = snapshot.Components[componentIndex];
                component.EdgeCount++;

                if (use.Count == 1) component.BoundaryEdgeCount++;
                else if (use.Count > 2) component.NonManifoldEdgeCount++;
            }

            for (int i = 0; i < snapshot.Components.Count; i++)
            {
                TinIsoComponent c = snapshot.Components[i];
                c.VertexCount = vertexSets[i].Count;
                // This is the Euler characteristic V - E + F. For a lone triangle, V=3, E=3 and
                // TriangleCount=1 give 1, so 1 - 1 = 0 holes; a triangulated ring with one opening
                // gives 0, so one hole.
                int rawHoleCount = c.VertexCount - c.EdgeCount + c.TriangleCount;
                // The estimate counts as reliable only when there are no non-manifold edges and,
                // below, only when it is not negative. A negative value is clamped to 0 and marked
                // unreliable.
                c.EulerHoleCountReliable = c.NonManifoldEdgeCount == 0;
                if (c.EulerHoleCountReliable)
                {
                    int normalized = 1 - rawHoleCount;
                    c.EulerHoleCount = normalized >= 0 ? normalized : 0;
                    if (normalized < 0) c.EulerHoleCountReliable = false;
                }
                else
                {
                    c.EulerHoleCount = 0;
                }
            }

            // The fingerprint reads Components, so it must be created after every count above is
            // set.
            snapshot.Signature = TinTopologyFingerprint.Create(snapshot);
        }

        /// <summary>
        /// EdgeUse is a struct, so the incremented copy must be written back to the dictionary;
        /// without that store the count would stay at 1.
        /// </summary>
        private static void AddUseAndUnion(
            Dictionary<TinIsoEdge, EdgeUse> uses,
            DisjointSet dsu,
            TinIsoEdge edge,
            int faceIndex)
        {
            if (!uses.TryGetValue(edge, out EdgeUse existing))
            {
                uses.Add(edge, new EdgeUse(faceIndex));
            }
            else
            {
                dsu.Union(existing.FirstFace, faceIndex);
                existing.Count++;
                uses[edge] = existing;
            }
        }

        private struct EdgeUse
        {
            public int FirstFace;
            public int Count;
            public EdgeUse(int firstFace)
            {
                FirstFace = firstFace;
                Count = 1;
            }
        }

        /// <summary>
        /// Union-find over face indices, with path compression in Find and union by rank. Rank fits
        /// in a byte because it grows only when two trees of equal rank merge, which keeps it at
        /// most about log2 of the element count.
        /// </summary>
        private sealed class DisjointSet
        {
            private readonly int[] _parent;
            private readonly byte[] _rank;

            public DisjointSet(int count)
            {
                _parent = new int[count];
                _rank = new byte[count];
                for (int i = 0; i < count; i++) _parent[i] = i;
            }

            /// <summary>
            /// First walks up to the root, then points every node on the path directly at it, so
            /// later finds on those nodes take one step.
            /// </summary>
            public int Find(int x)
            {
                int root = x;
                while (_parent[root] != root) root = _parent[root];
                while (_parent[x] != x)
                {
                    int next = _parent[x];
                    _parent[x] = root;
                    x = next;
                }
                return root;
            }

            /// <summary>
            /// The lower-rank tree is hung under the higher-rank root. On a tie, ra becomes the
            /// root and its rank grows by one.
            /// </summary>
            public void Union(int a, int b)
            {
                int ra = Find(a), rb = Find(b);
                if (ra == rb) return;
                if (_rank[ra] < _rank[rb]) _parent[ra] = rb;
                else if (_rank[ra] > _rank[rb]) _parent[rb] = ra;
                else { _parent[rb] = ra; _rank[ra]++; }
            }
        }
    }

    /// <summary>
    /// Builds a TinIsoTopologySignature for a whole snapshot and for each of its components. It
    /// uses the same quantize, sort, hash and accumulate scheme as the validator, but on a finer
    /// grid.
    /// </summary>
    internal static class TinTopologyFingerprint
    {
        /// <summary>
        /// Finer than the validator's 1e-8; coordinates with magnitude above about 9.22e9 cannot be
        /// quantized and throw.
        /// </summary>
        private const double HashTolerance = 1e-9;

        /// <summary>
        /// Expects Components to already hold face lists covering every face, as
        /// TinTopologyAnalyzer fills them. A face in no list is attributed to component 0 by the
        /// zero-initialized array. Counts come from the snapshot lists as they stand.
        /// </summary>
        public static TinIsoTopologySignature Create(TinIsoSnapshot snapshot)
        {
            TinIsoTopologySignature s = new TinIsoTopologySignature();
            s.TriangleCount = snapshot.Faces.Count;
            s.VertexCount = snapshot.Vertices.Count;
            s.EdgeCount = snapshot.Edges.Count;
            s.ComponentCount = snapshot.Components.Count;
            s.MinX = s.MinY = s.MinZ = double.PositiveInfinity;
            s.MaxX = s.MaxY = s.MaxZ = double.NegativeInfinity;

            for (int i = 0; i < snapshot.Vertices.Count; i++) Expand(s, snapshot.Vertices[i]);

            if (snapshot.Vertices.Count == 0)
            {
                s.MinX = s.MinY = s.MinZ = s.MaxX = s.MaxY = s.MaxZ = 0.0;
            }

            // Each component's hash accumulators are reset here, so a second call does not add
            // onto old values.
            int[] faceComponent = new int[snapshot.Faces.Count];
            for (int i = 0; i < snapshot.Components.Count; i++)
            {
                TinIsoComponent c = snapshot.Components[i];
                c.SumHash1 = c.XorHash1 = c.SumHash2 = c.XorHash2 = 0;
                for (int j = 0; j < c.FaceIndices.Count; j++)
                    faceComponent[c.FaceIndices[j]] = i;
            }

            for (int i = 0; i < snapshot.Faces.Count; i++)
            {
                TinIsoFace face = snapshot.Faces[i];
                Point3d pa = snapshot.Vertices[face.A];
                Point3d pb = snapshot.Vertices[face.B];
                Point3d pc = snapshot.Vertices[face.C];
                ulong h1, h2;
                GetTriangleHashes(pa, pb, pc, out h1, out h2);

                // Each triangle's two hashes go into both the whole-surface accumulators and its
                // component's accumulators. The values are read into locals, updated together and
                // written back.
                ulong sum1 = s.SumHash1, xor1 = s.XorHash1, sum2 = s.SumHash2, xor2 = s.XorHash2;
                Accumulate(ref sum1, ref xor1, ref sum2, ref xor2, h1, h2);
                s.SumHash1 = sum1; s.XorHash1 = xor1; s.SumHash2 = sum2; s.XorHash2 = xor2;

                int ci = faceComponent[i];
                TinIsoComponent comp = snapshot.Components[ci];
                ulong csum1 = comp.SumHash1, cxor1 = comp.XorHash1, csum2 = comp.SumHash2, cxor2 = comp.XorHash2;
                Accumulate(ref csum1, ref cxor1, ref csum2, ref cxor2, h1, h2);
                comp.SumHash1 = csum1; comp.XorHash1 = cxor1; comp.SumHash2 = csum2; comp.XorHash2 = cxor2;
            }

            // Totals are summed over all components; holes are added only from components whose
            // Euler count is reliable.
            for (int i = 0; i < snapshot.Components.Count; i++)
            {
                TinIsoComponent c = snapshot.Components[i];
                s.BoundaryEdgeCount += c.BoundaryEdgeCount;
                s.NonManifoldEdgeCount += c.NonManifoldEdgeCount;
                if (c.EulerHoleCountReliable) s.ReliableHoleCount += c.EulerHoleCount;

                s.Components.Add(new TinIsoComponentSignature
                {
                    TriangleCount = c.TriangleCount,
                    VertexCount = c.VertexCount,
                    EdgeCount = c.EdgeCount,
                    BoundaryEdgeCount = c.BoundaryEdgeCount,
                    NonManifoldEdgeCount = c.NonManifoldEdgeCount,
                    EulerHoleCount = c.EulerHoleCount,
                    EulerHoleCountReliable = c.EulerHoleCountReliable,
                    SumHash1 = c.SumHash1,
                    XorHash1 = c.XorHash1,
                    SumHash2 = c.SumHash2,
                    XorHash2 = c.XorHash2
                });
            }

            // Sorting by the component signature's own ordering makes the list independent of the
            // order in which components were discovered.
            s.Components.Sort();
            return s;
        }

        private static void Expand(TinIsoTopologySignature s, Point3d p)
        {
            if (p.X < s.MinX) s.MinX = p.X;
            if (p.Y < s.MinY) s.MinY = p.Y;
            if (p.Z < s.MinZ) s.MinZ = p.Z;
            if (p.X > s.MaxX) s.MaxX = p.X;
            if (p.Y > s.MaxY) s.MaxY = p.Y;
            if (p.Z > s.MaxZ) s.MaxZ = p.Z;
        }

        private static void GetTriangleHashes(Point3d p1, Point3d p2, Point3d p3, out ulong h1, out ulong h2)
        {
            QVertex a = new QVertex(p1), b = new QVertex(p2), c = new QVertex(p3);
            Sort3(ref a, ref b, ref c);
            h1 = HashTriangle(a, b, c, 1469598103934665603UL);
            h2 = HashTriangle(a, b, c, 11400713719811571110UL);
        }

        private static void Accumulate(ref ulong sum1, ref ulong xor1, ref ulong sum2, ref ulong xor2, ulong h1, ulong h2)
        {
            unchecked
            {
                sum1 += h1;
                sum2 += h2;
                xor1 ^= RotateLeft(h1, (int)(h2 & 63UL));
                xor2 ^= RotateLeft(h2, (int)(h1 & 63UL));
            }
        }

        private static ulong HashTriangle(QVertex a, QVertex b, QVertex c, ulong seed)
        {
            unchecked
            {
                ulong hash = seed;
                hash = Mix(hash, a.X); hash = Mix(hash, a.Y); hash = Mix(hash, a.Z);
                hash = Mix(hash, b.X); hash = Mix(hash, b.Y); hash = Mix(hash, b.Z);
                hash = Mix(hash, c.X); hash = Mix(hash, c.Y); hash = Mix(hash, c.Z);
                return hash;
            }
        }

        private static ulong Mix(ulong hash, long value)
        {
            unchecked
            {
                ulong x = (ulong)value;
                for (int i = 0; i < 8; i++)
                {
                    hash ^= (byte)(x & 0xFF);
                    hash *= 1099511628211UL;
                    x >>= 8;
                }
                return hash;
            }
        }

        private static void Sort3(ref QVertex a, ref QVertex b, ref QVertex c)
        {
            QVertex tmp;
            if (a.CompareTo(b) > 0) { tmp = a; a = b; b = tmp; }
            if (b.CompareTo(c) > 0) { tmp = b; b = c; c = tmp; }
            if (a.CompareTo(b) > 0) { tmp = a; a = b; b = tmp; }
        }

        private static ulong RotateLeft(ulong value, int bits)
        {
            return bits == 0 ? value : (value << bits) | (value >> (64 - bits));
        }

        private static long Quantize(double value)
        {
            double scaled = value / HashTolerance;
            if (scaled > long.MaxValue || scaled < long.MinValue)
                throw new InvalidOperationException("TIN koordinatı topoloji hash aralığının dışında.");
            return checked((long)Math.Round(scaled, MidpointRounding.AwayFromZero));
        }

        private struct QVertex : IComparable<QVertex>
        {
            public long X, Y, Z;

            public QVertex(Point3d p)
            {
                X = Quantize(p.X);
                Y = Quantize(p.Y);
                Z = Quantize(p.Z);
            }

            public int CompareTo(QVertex other)
            {
                int c = X.CompareTo(other.X);
                if (c != 0) return c;
                c = Y.CompareTo(other.Y);
                if (c != 0) return c;
                return Z.CompareTo(other.Z);
            }
        }
    }

    /// <summary>
    /// Reads a live TIN surface into a TinIsoSnapshot: surface metadata, vertices merged by exact
    /// key, faces as vertex-index triples and the set of distinct edges. It then runs the topology
    /// analysis on the snapshot.
    /// </summary>
    internal static class TinTriangleReader
    {
        /// <summary>
        /// Throws if the surface yields no triangles, if any corner has a NaN or infinite
        /// coordinate, or if two corners of one triangle map to the same vertex index. On success,
        /// the returned snapshot already carries its components and signature.
        /// </summary>
        public static TinIsoSnapshot Capture(TinSurface surface, int cogoCountBefore)
        {
            if (surface == null) throw new ArgumentNullException(nameof(surface));

            TinIsoSnapshot snapshot = new TinIsoSnapshot
            {
                SourceSurfaceId = surface.ObjectId,
                SourceName = surface.Name,
                Description = surface.Description,
                StyleId = surface.StyleId,
                LayerId = surface.LayerId,
                SourceWasOutOfDate = surface.IsOutOfDate,
                SourceOperationCount = surface.Operations.Count,
                CogoCountBefore = cogoCountBefore
            };

            TinSurfaceTriangleCollection triangles = surface.GetTriangles(false);
            if (triangles == null || triangles.Count == 0)
            {
                throw new InvalidOperationException("Seçilen TIN Surface üzerinde okunabilir görünür üçgen bulunamadı.");
            }

            // The capacity is only an initial size hint.
            Dictionary<TinIsoExactVertexKey, int> map =
                new Dictionary<TinIsoExactVertexKey, int>(Math.Max(32, triangles.Count / 2));
            HashSet<TinIsoEdge> edges = new HashSet<TinIsoEdge>();

            foreach (TinSurfaceTriangle triangle in triangles)
            {
                Point3d p1 = triangle.Vertex1.Location;
                Point3d p2 = triangle.Vertex2.Location;
                Point3d p3 = triangle.Vertex3.Location;
                ValidatePoint(p1);
                ValidatePoint(p2);
                ValidatePoint(p3);

                int a = GetOrAddVertex(snapshot.Vertices, map, p1);
                int b = GetOrAddVertex(snapshot.Vertices, map, p2);
                int c = GetOrAddVertex(snapshot.Vertices, map, p3);

                // Two corners sharing an index would make a degenerate face with a zero-length
                // edge, so capture stops instead of storing it.
                if (a == b || b == c || c == a)
                {
                    throw new InvalidOperationException("Kaynak TIN içinde aynı vertexi birden fazla kullanan geçersiz bir üçgen bulundu.");
                }

                snapshot.Faces.Add(new TinIsoFace(a, b, c));
                edges.Add(new TinIsoEdge(a, b));
                edges.Add(new TinIsoEdge(b, c));
                edges.Add(new TinIsoEdge(c, a));
            }

            // Edges are copied only after all faces are read, so each distinct edge appears once
            // in snapshot.Edges, in HashSet enumeration order.
            foreach (TinIsoEdge edge in edges) snapshot.Edges.Add(edge);
            TinTopologyAnalyzer.Analyze(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Returns the existing index for a point whose TinIsoExactVertexKey is already mapped.
        /// Otherwise it appends the point, so indices are assigned in first-seen order starting at
        /// 0.
        /// </summary>
        private static int GetOrAddVertex(List<Point3d> vertices, Dictionary<TinIsoExactVertexKey, int> map, Point3d point)
        {
            TinIsoExactVertexKey key = new TinIsoExactVertexKey(point);
            if (map.TryGetValue(key, out int index)) return index;
            index = vertices.Count;
            vertices.Add(point);
            map.Add(key, index);
            return index;
        }

        /// <summary>
        /// Rejects non-finite coordinates before they reach quantization.
        /// </summary>
        private static void ValidatePoint(Point3d p)
        {
            if (double.IsNaN(p.X) || double.IsInfinity(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.Y) ||
                double.IsNaN(p.Z) || double.IsInfinity(p.Z))
            {
                throw new InvalidOperationException("TIN içinde NaN/Infinity koordinatlı bir vertex bulundu.");
            }
        }
    }
}
