/*
 * Outcome of resolving a rotation endpoint: not an assembly, legacy lower-section fallback,
 * resolved component, deferred, or invalid.
 */
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using Civil = Autodesk.Civil;

namespace _valmeTia.SubStructureModulu.Manholes.Integration
{
    internal enum AssemblyRotationEndpointStatus
    {
        NotAssembly = 0,
        UseLegacyLowerSection = 1,
        ResolvedAssemblyComponent = 2,
        Deferred = 3,
        Invalid = 4
    }
}
