/*
 * Plain data types for two snapshot formats of a TIN's visible triangles: both keep one vertex
 * list with faces and edges as integer positions in it, plus a signature of counts, extents and
 * four 64-bit hash fields, and the second adds per-part records and per-part signatures. The
 * vertex keys come in a rounded and an exact flavour, and both edge types compare regardless of
 * direction, so equal corners or edges collapse to one key in a dictionary or set.
 * TinSurfaceIsolationResult carries the before/after counters that the TriEdit window prints.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>An indexed copy of a TIN's visible triangles (topology version 1).</summary>
    internal sealed class TinSurfaceTopologySnapshot
    {
        public ObjectId SourceSurfaceId { get; set; }
        public string SurfaceName { get; set; }
        public ObjectId StyleId { get; set; }
        public ObjectId LayerId { get; set; }
        public string Description { get; set; }
        public bool WasOutOfDate { get; set; }
        public int OriginalOperationCount { get; set; }
        public int CogoCountBefore { get; set; }
        /// <summary>
        /// The lists are get-only and start empty, so they are never null and are filled in place
        /// rather than replaced.
        /// </summary>
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        /// <summary>
        /// Each face stores three positions in Vertices, not coordinates, so a corner shared by
        /// several triangles is stored once.
        /// </summary>
        public List<TinFaceIndex> Faces { get; } = new List<TinFaceIndex>();
        public List<TinEdgeIndex> Edges { get; } = new List<TinEdgeIndex>();
        public TinTopologySignature Signature { get; set; }
    }

    /// <summary>
    /// Whole-surface fingerprint of the first format: triangle and vertex counts, the extent on
    /// each axis and four 64-bit hash fields.
    /// </summary>
    internal sealed class TinTopologySignature
    {
        public int TriangleCount { get; set; }
        public int VertexCount { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
        public ulong SumHash1 { get; set; }
        public ulong XorHash1 { get; set; }
        public ulong SumHash2 { get; set; }
        public ulong XorHash2 { get; set; }
    }

    /// <summary>A vertex position rounded to 1e-8, so the same corner read twice maps to one key.</summary>
    internal struct TinVertexKey : IEquatable<TinVertexKey>
    {
        /// <summary>
        /// Coordinates are scaled by 1e8 and rounded to whole units, so reads that differ by well
        /// under 1e-8 give the same key.
        /// </summary>
        private readonly long _x, _y, _z;
        public TinVertexKey(Point3d p)
        {
            // Example: 1.23456789 and 1.2345678904 both scale to about 123456789.0 and round to
            // 123456789, so the two points compare equal.
            _x = (long)Math.Round(p.X * 1e8); _y = (long)Math.Round(p.Y * 1e8); _z = (long)Math.Round(p.Z * 1e8);
        }
        public bool Equals(TinVertexKey o) => _x == o._x && _y == o._y && _z == o._z;
        public override bool Equals(object obj) => obj is TinVertexKey k && Equals(k);
        /// <summary>
        /// unchecked lets the multiplications wrap instead of throwing; the different multipliers
        /// weight each axis, so swapped coordinates do not cancel out as they would under a plain
        /// XOR of the three hashes.
        /// </summary>
        public override int GetHashCode() => unchecked((_x.GetHashCode() * 397) ^ (_y.GetHashCode() * 31) ^ _z.GetHashCode());
    }

    /// <summary>
    /// Three vertex positions in the order given; there is no equality override, so the default
    /// field-by-field comparison treats (1,2,3) and (2,3,1) as different faces.
    /// </summary>
    internal struct TinFaceIndex
    {
        public TinFaceIndex(int a, int b, int c) { A = a; B = b; C = c; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
    }

    /// <summary>An edge between two vertex indices; a-b equals b-a.</summary>
    internal struct TinEdgeIndex : IEquatable<TinEdgeIndex>
    {
        public TinEdgeIndex(int a, int b) { A = a; B = b; }
        public int A { get; }
        public int B { get; }
        /// <summary>
        /// Equality ignores direction, but A and B stay as given, so code reading them cannot
        /// assume A is the smaller index.
        /// </summary>
        public bool Equals(TinEdgeIndex o) => (A == o.A && B == o.B) || (A == o.B && B == o.A);
        public override bool Equals(object obj) => obj is TinEdgeIndex e && Equals(e);
        /// <summary>
        /// The hash orders the pair with Min/Max so it agrees with Equals; multiplication binds
        /// tighter than ^, so both (5,2) and (2,5) give (2*397)^5 = 794^5 = 799.
        /// </summary>
        public override int GetHashCode() => Math.Min(A, B) * 397 ^ Math.Max(A, B);
    }

    /// <summary>
    /// TriEditForm prints the success flag, engine, message and the triangle and operation
    /// before/after pairs from this result.
    /// </summary>
    internal sealed class TinSurfaceIsolationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string EngineName { get; set; }
        public string SurfaceName { get; set; }
        public int TriangleCountBefore { get; set; }
        public int TriangleCountAfter { get; set; }
        public int VertexCountBefore { get; set; }
        public int VertexCountAfter { get; set; }
        public int OperationCountBefore { get; set; }
        public int OperationCountAfter { get; set; }
        public int CogoCountBefore { get; set; }
        public int CogoCountAfter { get; set; }
        public TimeSpan Duration { get; set; }
    }

    /// <summary>An indexed copy of a TIN's visible triangles with its parts (isolation version 2).</summary>
    internal sealed class TinIsoSnapshot
    {
        public ObjectId SourceSurfaceId { get; set; }
        public string SourceName { get; set; }
        public string Description { get; set; }
        public ObjectId StyleId { get; set; }
        public ObjectId LayerId { get; set; }
        public bool SourceWasOutOfDate { get; set; }
        public int SourceOperationCount { get; set; }
        public int CogoCountBefore { get; set; }
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public List<TinIsoFace> Faces { get; } = new List<TinIsoFace>();
        public List<TinIsoEdge> Edges { get; } = new List<TinIsoEdge>();
        public List<TinIsoComponent> Components { get; } = new List<TinIsoComponent>();
        public TinIsoTopologySignature Signature { get; set; }
    }

    internal struct TinIsoFace
    {
        public TinIsoFace(int a, int b, int c) { A = a; B = b; C = c; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
    }

    internal struct TinIsoEdge : IEquatable<TinIsoEdge>
    {
        /// <summary>
        /// The constructor stores the smaller index in A, so Equals and the hash only compare
        /// fields: new TinIsoEdge(7, 3) and new TinIsoEdge(3, 7) both hold A = 3, B = 7.
        /// </summary>
        public TinIsoEdge(int a, int b) { A = Math.Min(a, b); B = Math.Max(a, b); }
        public int A { get; }
        public int B { get; }
        public bool Equals(TinIsoEdge o) => A == o.A && B == o.B;
        public override bool Equals(object obj) => obj is TinIsoEdge e && Equals(e);
        public override int GetHashCode() => A * 397 ^ B;
    }

    /// <summary>A vertex position compared exactly.</summary>
    internal struct TinIsoExactVertexKey : IEquatable<TinIsoExactVertexKey>
    {
        /// <summary>
        /// Raw doubles with no tolerance: corners that differ in the last bit are different keys,
        /// unlike TinVertexKey. double.Equals treats NaN as equal to NaN, so such a corner still
        /// finds its own key.
        /// </summary>
        private readonly double _x, _y, _z;
        public TinIsoExactVertexKey(Point3d p) { _x = p.X; _y = p.Y; _z = p.Z; }
        public bool Equals(TinIsoExactVertexKey o) => _x.Equals(o._x) && _y.Equals(o._y) && _z.Equals(o._z);
        public override bool Equals(object obj) => obj is TinIsoExactVertexKey k && Equals(k);
        public override int GetHashCode() => unchecked((_x.GetHashCode() * 397) ^ (_y.GetHashCode() * 31) ^ _z.GetHashCode());
    }

    /// <summary>One edge-connected part of a TIN.</summary>
    internal sealed class TinIsoComponent
    {
        public int Index { get; set; }
        public List<int> FaceIndices { get; } = new List<int>();
        /// <summary>
        /// Derived from FaceIndices, so it cannot drift from the face list.
        /// </summary>
        public int TriangleCount => FaceIndices.Count;
        public int VertexCount { get; set; }
        public int EdgeCount { get; set; }
        public int BoundaryEdgeCount { get; set; }
        public int NonManifoldEdgeCount { get; set; }
        public int EulerHoleCount { get; set; }
        public bool EulerHoleCountReliable { get; set; }
        public ulong SumHash1 { get; set; }
        public ulong XorHash1 { get; set; }
        public ulong SumHash2 { get; set; }
        public ulong XorHash2 { get; set; }
    }

    /// <summary>The counters and hashes of one part; ordered so that two snapshots list their parts alike.</summary>
    internal sealed class TinIsoComponentSignature : IComparable<TinIsoComponentSignature>
    {
        public int TriangleCount { get; set; }
        public int VertexCount { get; set; }
        public int EdgeCount { get; set; }
        public int BoundaryEdgeCount { get; set; }
        public int NonManifoldEdgeCount { get; set; }
        public int EulerHoleCount { get; set; }
        public bool EulerHoleCountReliable { get; set; }
        public ulong SumHash1 { get; set; }
        public ulong XorHash1 { get; set; }
        public ulong SumHash2 { get; set; }
        public ulong XorHash2 { get; set; }

        /// <summary>
        /// Sorts by TriangleCount descending (the operands are swapped on this first comparison),
        /// then by the four hashes ascending: a 120-triangle part comes before an 80-triangle part,
        /// and two 80-triangle parts fall back to SumHash1. Vertex, edge, boundary and hole counts
        /// take no part, and o must not be null.
        /// </summary>
        public int CompareTo(TinIsoComponentSignature o)
        {
            int c = o.TriangleCount.CompareTo(TriangleCount);
            if (c == 0) c = SumHash1.CompareTo(o.SumHash1);
            if (c == 0) c = XorHash1.CompareTo(o.XorHash1);
            if (c == 0) c = SumHash2.CompareTo(o.SumHash2);
            // When all five keys match, the result is 0 and the two parts count as equal for
            // sorting.
            return c == 0 ? XorHash2.CompareTo(o.XorHash2) : c;
        }
    }

    /// <summary>
    /// The second format's whole-surface figures plus one signature per part in Components, a
    /// get-only list filled in place.
    /// </summary>
    internal sealed class TinIsoTopologySignature
    {
        public int TriangleCount { get; set; }
        public int VertexCount { get; set; }
        public int EdgeCount { get; set; }
        public int ComponentCount { get; set; }
        public int BoundaryEdgeCount { get; set; }
        public int NonManifoldEdgeCount { get; set; }
        public int ReliableHoleCount { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
        public ulong SumHash1 { get; set; }
        public ulong XorHash1 { get; set; }
        public ulong SumHash2 { get; set; }
        public ulong XorHash2 { get; set; }
        public List<TinIsoComponentSignature> Components { get; } = new List<TinIsoComponentSignature>();
    }
}
