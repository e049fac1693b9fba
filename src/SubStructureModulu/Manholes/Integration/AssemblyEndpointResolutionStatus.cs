/*
 * Outcome of resolving an assembly endpoint; the zero default means not an assembly.
 */
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Integration
{
    internal enum AssemblyEndpointResolutionStatus
    {
        NotAssembly = 0,
        Resolved = 1,
        Deferred = 2,
        Invalid = 3
    }
}
