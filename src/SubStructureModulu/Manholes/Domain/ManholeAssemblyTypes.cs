/*
 * Domain model of manhole assemblies. A type definition describes a block's body, foundation,
 * cover, lean concrete and excavation settings, and Normalize makes its parts non-null and its
 * sizes non-negative. A resolve request carries invert, anchor and cover inputs plus connections;
 * the resolved assembly lists components, connections and validation errors, and picks out the
 * lower section, body and cover by role. ManholeAssemblyGeometry holds plan outlines in block
 * coordinates alongside their elevations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Domain
{
    /// <summary>One manhole type: the block it belongs to and its parts (XML-serialised in the project).</summary>
    public sealed class ManholeTypeDefinition
    {
        /// <summary>
        /// A fresh id is made per construction and is replaced by any id assigned after it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string BlockName { get; set; } = "";
        /// <summary>
        /// Parts start as fresh components, so a new definition has none null even before
        /// Normalize.
        /// </summary>
        public ManholeComponentDefinition Body { get; set; } = new ManholeComponentDefinition();
        public ManholeComponentDefinition Foundation { get; set; } = new ManholeComponentDefinition();
        public ManholeComponentDefinition Cover { get; set; } = new ManholeComponentDefinition();
        public LeanConcreteDefinition LeanConcrete { get; set; } = new LeanConcreteDefinition();
        public ManholeTypeExcavationDefinition Excavation { get; set; } = new ManholeTypeExcavationDefinition();
        public bool NeedsReview { get; set; }
        public bool IsAutoMigratedLegacy { get; set; }
        public bool IsDefault1E1Type { get; set; }
        /// <summary>
        /// Unlike HasExplicitGeometry, only the point count is checked here, not the geometry
        /// source.
        /// </summary>
        public bool HasBodyGeometry => Body != null && Body.LocalBoundary != null && Body.LocalBoundary.Count >= 3;

        /// <summary>Fills missing parts and clamps negative sizes, so readers never see null or negative values.</summary>
        public void Normalize()
        {
            if (Body == null) Body = new ManholeComponentDefinition();
            if (Foundation == null) Foundation = new ManholeComponentDefinition();
            if (Cover == null) Cover = new ManholeComponentDefinition();
            if (LeanConcrete == null) LeanConcrete = new LeanConcreteDefinition();
            if (Excavation == null) Excavation = new ManholeTypeExcavationDefinition();
            if (BlockName == null) BlockName = "";
            // Only the three components get boundary and height repair; lean concrete and
            // excavation sizes are clamped below.
            foreach (var c in new[] { Body, Foundation, Cover })
            {
                if (c.LocalBoundary == null) c.LocalBoundary = new List<InfraPoint3>();
                // Negative heights become 0; a NaN height is not negative and stays.
                if (c.Height < 0) c.Height = 0;
            }
            // The body is always forced on and explicit, whatever was stored, so its
            // HasExplicitGeometry then depends only on the point count.
            Body.Enabled = true;
            Body.GeometrySource = ManholeGeometrySource.ExplicitPolyline;
            // Lean concrete's Enabled flag is left as stored; only its sizes are clamped.
            if (LeanConcrete.Height < 0) LeanConcrete.Height = 0;
            if (LeanConcrete.Overhang < 0) LeanConcrete.Overhang = 0;
            if (Excavation.WorkingClearance < 0) Excavation.WorkingClearance = 0;
            if (Excavation.BottomExtraDepth < 0) Excavation.BottomExtraDepth = 0;
        }
    }

    public sealed class ManholeComponentDefinition
    {
        /// <summary>
        /// Enabled defaults to false, so a new foundation or cover is off until set; the geometry
        /// source defaults to SameAsBody.
        /// </summary>
        public bool Enabled { get; set; }
        public ManholeGeometrySource GeometrySource { get; set; } = ManholeGeometrySource.SameAsBody;
        public List<InfraPoint3> LocalBoundary { get; set; } = new List<InfraPoint3>();
        public double Height { get; set; }
        public string SourceEntityHandle { get; set; } = "";
        public string SourceLayerName { get; set; } = "";
        /// <summary>
        /// True only for an explicit source with three or more points; a SameAsBody component never
        /// qualifies, even with points stored.
        /// </summary>
        public bool HasExplicitGeometry => GeometrySource == ManholeGeometrySource.ExplicitPolyline && LocalBoundary != null && LocalBoundary.Count >= 3;
    }

    public sealed class LeanConcreteDefinition
    {
        /// <summary>
        /// Off by default, with height and overhang both 0.10.
        /// </summary>
        public bool Enabled { get; set; }
        public double Height { get; set; } = 0.10;
        public double Overhang { get; set; } = 0.10;
    }

    public sealed class ManholeTypeExcavationDefinition
    {
        public double WorkingClearance { get; set; } = 0.50;
        public double BottomExtraDepth { get; set; }
    }

    /// <summary>Plan outlines (in block coordinates) and elevations of a manhole's parts.</summary>
    public sealed class ManholeAssemblyGeometry
    {
        public List<InfraPoint3> BodyBoundaryLocal { get; set; } = new List<InfraPoint3>();
        public List<InfraPoint3> FoundationBoundaryLocal { get; set; } = new List<InfraPoint3>();
        public List<InfraPoint3> CoverBoundaryLocal { get; set; } = new List<InfraPoint3>();
        public List<InfraPoint3> LeanConcreteBoundaryLocal { get; set; } = new List<InfraPoint3>();
        public List<InfraPoint3> ExcavationBottomBoundaryLocal { get; set; } = new List<InfraPoint3>();
        public double BodyBottomZ { get; set; }
        public double BodyTopZ { get; set; }
        public double FoundationBottomZ { get; set; }
        public double FoundationTopZ { get; set; }
        public double CoverBottomZ { get; set; }
        public double CoverTopZ { get; set; }
        public double LeanConcreteBottomZ { get; set; }
        public double LeanConcreteTopZ { get; set; }
        public double ExcavationBottomZ { get; set; }
    }

    public sealed class ManholeAssemblyConnectionInput
    {
        public ManholeAssemblyConnectionInput() { }
        /// <summary>
        /// This constructor sets both properties; the parameterless one leaves ConnectionKey null.
        /// </summary>
        public ManholeAssemblyConnectionInput(string connectionKey, double invertZ) { ConnectionKey = connectionKey; InvertZ = invertZ; }
        public string ConnectionKey { get; set; }
        public double InvertZ { get; set; }
    }

    public sealed class ManholeAssemblyResolveRequest
    {
        /// <summary>
        /// BlockName defaults to empty; ManholeAssemblyPreviewService never sets it.
        /// </summary>
        public string BlockName { get; set; } = "";
        public double LowestInvertZ { get; set; }
        public double InvertToLowerBottomOffset { get; set; }
        public double LowerSectionHeight { get; set; }
        public double TopAnchorZ { get; set; }
        public double OriginalTopAnchorZ { get; set; }
        public ManholeTopElevationSource TopElevationSource { get; set; }
        public bool CoverEnabled { get; set; }
        public double CoverHeight { get; set; }
        public double ConnectionTolerance { get; set; }
        public double DropElevationTolerance { get; set; }
        /// <summary>
        /// Starts empty; ManholeAssemblyPreviewService adds no connections.
        /// </summary>
        public List<ManholeAssemblyConnectionInput> Connections { get; set; } = new List<ManholeAssemblyConnectionInput>();
    }

    public sealed class ManholeAssemblyValidationResult
    {
        public List<string> Errors { get; set; } = new List<string>();
        /// <summary>
        /// Valid exactly when no error was recorded.
        /// </summary>
        public bool IsValid => Errors.Count == 0;
    }

    public sealed class ResolvedManholeComponent
    {
        public string ComponentId { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public ManholeAssemblyComponentRole Role { get; set; }
        public ManholeAssemblyHeightMode HeightMode { get; set; }
        public double BottomZ { get; set; }
        public double TopZ { get; set; }
        /// <summary>
        /// Derived from the two levels, so it goes negative if TopZ is set below BottomZ.
        /// </summary>
        public double Height => TopZ - BottomZ;
    }

    public sealed class ResolvedManholeConnection
    {
        public string ConnectionKey { get; set; }
        public double InvertZ { get; set; }
        public ManholeConnectionResolutionRole Role { get; set; }
        public ManholeConnectionType ConnectionType { get; set; }
        public ManholeConnectionAssignmentMode AssignmentMode { get; set; }
        public double DeltaToLowestInvert { get; set; }
        public bool IsAtComponentLowerBoundary { get; set; }
        public bool IsAtComponentUpperBoundary { get; set; }
        public bool RequiresCheck { get; set; }
        public string Message { get; set; }
        public string HydraulicMessage { get; set; }
        public string ComponentMessage { get; set; }
    }

    public sealed class ResolvedManholeAssembly
    {
        public string BlockName { get; set; }
        public double LowestInvertZ { get; set; }
        public double InvertToLowerBottomOffset { get; set; }
        public double TopAnchorZ { get; set; }
        public double OriginalTopAnchorZ { get; set; }
        public ManholeTopElevationSource TopElevationSource { get; set; }
        /// <summary>
        /// These lists are get-only and created empty, so they are filled in place rather than
        /// assigned.
        /// </summary>
        public List<ResolvedManholeComponent> Components { get; } = new List<ResolvedManholeComponent>();
        public List<ResolvedManholeConnection> Connections { get; } = new List<ResolvedManholeConnection>();
        public ManholeAssemblyValidationResult Validation { get; } = new ManholeAssemblyValidationResult();
        /// <summary>
        /// Returns the first component with the role, or null when none has it. For a missing
        /// cover, the preview then falls back to the body top.
        /// </summary>
        public ResolvedManholeComponent LowerSection => Components.FirstOrDefault(c => c.Role == ManholeAssemblyComponentRole.LowerSection);
        public ResolvedManholeComponent Body => Components.FirstOrDefault(c => c.Role == ManholeAssemblyComponentRole.Body);
        public ResolvedManholeComponent Cover => Components.FirstOrDefault(c => c.Role == ManholeAssemblyComponentRole.Cover);
    }
}
