/*
 * Plain mutable record of flags and counts for a sync outcome, such as connected pipes and
 * resolved, changed, deferred and invalid endpoints; it has no behavior.
 */
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Experimental;

namespace _valmeTia.SubStructureModulu.Manholes.Integration
{
    internal sealed class ManholeAssemblySyncResult
    {
        internal bool IsAssembly;
        internal bool RequiresSolidRebuild;
        internal int ConnectedPipeCount;
        internal int ResolvedEndpointCount;
        internal int ChangedEndpointCount;
        internal int DeferredCount;
        internal int InvalidCount;
    }
}
