/*
 * Defines pipe and manhole excavation types with validation, a store that looks them up, and
 * immutable-by-convention snapshots of an infrastructure network. Each Validate throws
 * InvalidOperationException with a user-facing message on the first rule it breaks. The store
 * matches by pipe type or manhole block name, ignoring case, and the last match wins. The network
 * snapshot holds hats, each with vertices and nodes, and pipes that refer to a hat by handle and
 * to vertex indices, with pipe lengths computed from the physical endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.SubStructureModulu.Domain
{
    public sealed class PipeExcavationTypeDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string PipeType { get; set; } = string.Empty;
        public double BottomWidth { get; set; }
        public double InvertToLeanConcreteTop { get; set; }
        public double LeanConcreteThickness { get; set; }
        public double WorkingClearance { get; set; }
        /// <summary>
        /// Defaults to 1.0 so a freshly created definition passes the slope check.
        /// </summary>
        public double SlopeHorizontalPerVertical { get; set; } = 1.0;
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Name)) throw new InvalidOperationException("Kazı tipi adı boş olamaz.");
            if (string.IsNullOrWhiteSpace(PipeType)) throw new InvalidOperationException("Boru tipi seçilmelidir.");
            // Widths of 1e-6 or less count as zero, so 0.0000005 is rejected.
            if (BottomWidth <= 1e-6) throw new InvalidOperationException("Taban genişliği 0'dan büyük olmalıdır.");
            // Zero is allowed for each of these three values; only negatives are rejected.
            if (InvertToLeanConcreteTop < 0 || LeanConcreteThickness < 0 || WorkingClearance < 0)
                throw new InvalidOperationException("Kazı düşey/çalışma değerleri negatif olamaz.");
            if (SlopeHorizontalPerVertical <= 0) throw new InvalidOperationException("Şev H/V 0'dan büyük olmalıdır.");
        }
    }

    public sealed class ManholeExcavationTypeDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string ManholeBlockName { get; set; } = string.Empty;
        public double LeanConcreteThickness { get; set; }
        public double WorkingClearance { get; set; }
        public double SlopeHorizontalPerVertical { get; set; } = 1.0;
        /// <summary>
        /// Unlike the pipe type, there is no width rule, and zero lean concrete or clearance is
        /// accepted.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Name)) throw new InvalidOperationException("Kazı tipi adı boş olamaz.");
            if (string.IsNullOrWhiteSpace(ManholeBlockName)) throw new InvalidOperationException("Baca block tipi seçilmelidir.");
            if (LeanConcreteThickness < 0 || WorkingClearance < 0) throw new InvalidOperationException("Grobeton/çalışma değerleri negatif olamaz.");
            if (SlopeHorizontalPerVertical <= 0) throw new InvalidOperationException("Şev H/V 0'dan büyük olmalıdır.");
        }
    }

    public sealed class ExcavationFormationTypeStore
    {
        public int SchemaVersion { get; set; } = 1;
        public List<PipeExcavationTypeDefinition> PipeTypes { get; set; } = new List<PipeExcavationTypeDefinition>();
        public List<ManholeExcavationTypeDefinition> ManholeTypes { get; set; } = new List<ManholeExcavationTypeDefinition>();
        /// <summary>
        /// Returns null for a blank key or a null list, and skips null entries. A definition with a
        /// null PipeType is compared as empty, so it never matches a non-blank key. With two
        /// entries of the same pipe type, the later one is returned.
        /// </summary>
        public PipeExcavationTypeDefinition FindPipe(string pipeType)
        { return string.IsNullOrWhiteSpace(pipeType) || PipeTypes == null ? null : PipeTypes.LastOrDefault(x => x != null && string.Equals(x.PipeType ?? string.Empty, pipeType, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Uses the same rules as FindPipe, matched on ManholeBlockName.
        /// </summary>
        public ManholeExcavationTypeDefinition FindManhole(string blockName)
        { return string.IsNullOrWhiteSpace(blockName) || ManholeTypes == null ? null : ManholeTypes.LastOrDefault(x => x != null && string.Equals(x.ManholeBlockName ?? string.Empty, blockName, StringComparison.OrdinalIgnoreCase)); }
    }

    /// <summary>
    /// As a struct, a default InfraPoint3 is (0,0,0), and copies are independent.
    /// </summary>
    public struct InfraPoint3
    {
        public InfraPoint3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        /// <summary>
        /// Plan distance that ignores Z; (0,0,5) to (3,4,-2) gives 5.
        /// </summary>
        public double Distance2DTo(InfraPoint3 other) { double dx=other.X-X,dy=other.Y-Y; return Math.Sqrt(dx*dx+dy*dy); }
    }

    public sealed class InfrastructureNodeSnapshot
    {
        public string HatHandle { get; set; }
        public int VertexIndex { get; set; }
        public InfrastructureNodeType NodeType { get; set; }
        public NodeElevationMode ElevationMode { get; set; }
        public InfraPoint3 Point { get; set; }
        public string ManholeHandle { get; set; }
        public string ManholeBlockName { get; set; }
        /// <summary>
        /// The nullable elevations may be absent, so callers need to check HasValue.
        /// </summary>
        public double? CoverElevation { get; set; }
        public double? IncomingInvert { get; set; }
        public double? OutgoingInvert { get; set; }
        public double? InnerBottomElevation { get; set; }
    }

    public sealed class InfrastructureHatSnapshot
    {
        public string HatHandle { get; set; }
        public List<InfraPoint3> Vertices { get; set; } = new List<InfraPoint3>();
        public List<InfrastructureNodeSnapshot> Nodes { get; set; } = new List<InfrastructureNodeSnapshot>();
        /// <summary>
        /// Returns the first node with that vertex index, or null if none exists. It throws if
        /// Nodes has been set to null.
        /// </summary>
        public InfrastructureNodeSnapshot NodeAt(int vertexIndex) { return Nodes.FirstOrDefault(x=>x.VertexIndex==vertexIndex); }
    }

    public sealed class InfrastructurePipeSnapshot
    {
        public string PipeHandle { get; set; }
        public string HatHandle { get; set; }
        public int StartVertexIndex { get; set; }
        public int EndVertexIndex { get; set; }
        public InfraPoint3 PhysicalStart { get; set; }
        public InfraPoint3 PhysicalEnd { get; set; }
        public string PipeType { get; set; }
        public string BlockName { get; set; }
        public double Diameter { get; set; }
        /// <summary>
        /// For a start of (0,0,10) and an end of (3,4,10), Length2D is 5; raising the end to Z 22
        /// makes Length3D 13.
        /// </summary>
        public double Length2D { get { return PhysicalStart.Distance2DTo(PhysicalEnd); } }
        public double Length3D { get { double dx=PhysicalEnd.X-PhysicalStart.X,dy=PhysicalEnd.Y-PhysicalStart.Y,dz=PhysicalEnd.Z-PhysicalStart.Z; return Math.Sqrt(dx*dx+dy*dy+dz*dz); } }
    }

    public sealed class InfrastructureNetworkSnapshot
    {
        public string DrawingFingerprint { get; set; }
        /// <summary>
        /// Stamped with the UTC time at construction unless it is overwritten.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public List<InfrastructureHatSnapshot> Hats { get; set; } = new List<InfrastructureHatSnapshot>();
        public List<InfrastructurePipeSnapshot> Pipes { get; set; } = new List<InfrastructurePipeSnapshot>();
        /// <summary>
        /// Matches handles ordinally while ignoring case, returns the first match or null, and
        /// throws if Hats is null.
        /// </summary>
        public InfrastructureHatSnapshot FindHat(string handle) { return Hats.FirstOrDefault(x=>string.Equals(x.HatHandle,handle,StringComparison.OrdinalIgnoreCase)); }
    }
}
