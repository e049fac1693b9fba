using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Integration
{
    /// <summary>What a manhole rotation asks of the assembly sync: is the manhole an assembly, and where does a pipe end meet it now.</summary>
    internal static class ManholeAssemblyRotationEditBridge
    {
        internal static bool IsAssemblyDefined(Database db, Transaction tr, BlockReference br)
            => ManholeAssemblyEditSynchronizer.IsAssemblyDefined(db, tr, br);

        /// <summary>
        /// The pipe end on the rotated manhole's component wall at the invert level. A connection on the lower section keeps
        /// the legacy (block outline) placement.
        /// </summary>
        internal static AssemblyRotationEndpointStatus TryResolvePipeEndpointAfterRotation(Database db, Transaction tr, RelationalTableManager mgr,
            ObjectId bacaId, BlockReference br, string invertHandle, Point3d approachPoint, double invertZ, out Point3d endpoint, out string message)
        {
            endpoint = approachPoint;
            message = null;
            if (!IsAssemblyDefined(db, tr, br)) return AssemblyRotationEndpointStatus.NotAssembly;
            var status = ManholeAssemblyEditSynchronizer.TryResolvePipeEndpoint(db, tr, mgr, bacaId, br, invertHandle, approachPoint, invertZ,
                out Point3d resolved, out ResolvedManholeConnection connection, out message);
            switch (status)
            {
                case AssemblyEndpointResolutionStatus.Resolved:
                    if (connection != null && connection.Role == ManholeConnectionResolutionRole.LowerSection)
                        return AssemblyRotationEndpointStatus.UseLegacyLowerSection;
                    endpoint = resolved;
                    return AssemblyRotationEndpointStatus.ResolvedAssemblyComponent;
                case AssemblyEndpointResolutionStatus.Deferred: return AssemblyRotationEndpointStatus.Deferred;
                case AssemblyEndpointResolutionStatus.Invalid: return AssemblyRotationEndpointStatus.Invalid;
                default: return AssemblyRotationEndpointStatus.NotAssembly;
            }
        }
    }
}
