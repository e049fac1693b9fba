/*
 * Plain data classes for formation geometry and for tracking the objects generated for a project.
 * Pipe strips and manhole pits each carry a footprint and breaklines, and IntegratedFormationModel
 * gathers strips, pits, footprints and breaklines into one model. GeneratedObjectRef records one
 * handle with its role, project and generation, and GeneratedObjectSet groups these references per
 * project and generation. Id properties receive a new Guid on construction, and lists start empty.
 */
using System;
using System.Collections.Generic;

namespace _valmeTia.SubStructureModulu.Domain
{
    public sealed class FormationPrimitive
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public List<InfraPoint3> Points { get; set; } = new List<InfraPoint3>();
        public FormationPrimitiveRole Role { get; set; }
        public string SourceHandle { get; set; }
        public bool Closed { get; set; }
    }

    public sealed class FormationFootprint
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string SourceHandle { get; set; }
        public FormationPrimitiveRole Role { get; set; }
        /// <summary>
        /// AutoCadPlanRegionUnionService skips footprints whose Boundary is null or has fewer than
        /// three points.
        /// </summary>
        public List<InfraPoint3> Boundary { get; set; } = new List<InfraPoint3>();
    }

    public sealed class FormationSectionSample
    {
        public double Station { get; set; }
        public InfraPoint3 Center { get; set; }
        public InfraPoint3 LeftBottom { get; set; }
        public InfraPoint3 RightBottom { get; set; }
    }

    public sealed class PipeFormationStrip
    {
        public string PipeHandle { get; set; }
        public string HatHandle { get; set; }
        public int StartVertexIndex { get; set; }
        public int EndVertexIndex { get; set; }
        public double EstimatedHalfWidth { get; set; }
        public List<FormationSectionSample> Samples { get; set; } = new List<FormationSectionSample>();
        /// <summary>
        /// The footprint has no initial value, so it is null until assigned, unlike the list
        /// properties.
        /// </summary>
        public FormationFootprint Footprint { get; set; }
        public List<FormationPrimitive> Breaklines { get; set; } = new List<FormationPrimitive>();
    }

    public sealed class ManholeFormationPit
    {
        public string ManholeHandle { get; set; }
        public string HatHandle { get; set; }
        public int VertexIndex { get; set; }
        public double PipeFormationElevation { get; set; }
        public double PitBottomElevation { get; set; }
        /// <summary>
        /// The top footprint is null until assigned.
        /// </summary>
        public FormationFootprint TopFootprint { get; set; }
        public List<FormationPrimitive> Breaklines { get; set; } = new List<FormationPrimitive>();
    }

    public sealed class IntegratedFormationModel
    {
        public string Name { get; set; }
        public bool IsCommonExcavation { get; set; }
        public CommonExcavationRegion CommonRegion { get; set; }
        public List<PipeFormationStrip> PipeStrips { get; set; } = new List<PipeFormationStrip>();
        public List<ManholeFormationPit> ManholePits { get; set; } = new List<ManholeFormationPit>();
        public List<FormationFootprint> Footprints { get; set; } = new List<FormationFootprint>();
        public List<FormationPrimitive> Breaklines { get; set; } = new List<FormationPrimitive>();
    }

    public sealed class GeneratedObjectRef
    {
        public Guid ProjectId { get; set; }
        public string Handle { get; set; }
        public GeneratedObjectRole Role { get; set; }
        public int Generation { get; set; }
    }

    public sealed class GeneratedObjectSet
    {
        public Guid ProjectId { get; set; }
        public int Generation { get; set; }
        /// <summary>
        /// The references' own ProjectId and Generation are not checked against the set's values.
        /// </summary>
        public List<GeneratedObjectRef> Objects { get; set; } = new List<GeneratedObjectRef>();
    }
}
