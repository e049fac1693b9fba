/*
 * Data carriers for pipe solids built against manhole assemblies. A target holds what one pipe end
 * meets, and a build result collects the handles of the pipes built plus adjustment records.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Civil3D
{
    /// <summary>Where one pipe end meets a manhole assembly component.</summary>
    internal sealed class AssemblyPipeEndpointTarget
    {
        public ObjectId ManholeId { get; set; }
        public ManholeBoundaryGeometry Boundary { get; set; }
        public ResolvedManholeConnection Connection { get; set; }
        public ManholePipeConnectionGeometryMode GeometryMode { get; set; }
        public double PenetrationLength { get; set; }
    }

    internal sealed class AssemblyPipeSolidBuildResult
    {
        /// <summary>
        /// Both lists are get-only and start empty, so callers add to them rather than replace
        /// them.
        /// </summary>
        public List<string> SuccessfulPipeHandles { get; } = new List<string>();
        public List<AssemblyPipeSolidAdjustmentInfo> Adjustments { get; } = new List<AssemblyPipeSolidAdjustmentInfo>();
    }

    /// <summary>Message is a field: the writer passes it as an out argument.</summary>
    internal sealed class AssemblyPipeSolidAdjustmentInfo
    {
        public string PipeHandle { get; set; }
        public int AdjustedEndpointCount { get; set; }
        public double StartMoveDistance { get; set; }
        public double EndMoveDistance { get; set; }
        public string Message;
    }
}
