/*
 * Bit-flag enum naming which aspects of the infrastructure changed; each value is a distinct bit,
 * so one change can combine several kinds with bitwise OR.
 */
using System;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using Civil = Autodesk.Civil;

namespace _valmeTia.SubStructureModulu.Manholes.Integration
{
    [Flags]
    internal enum InfrastructureMutationKind
    {
        None = 0,
        Topology = 1 << 0,
        Elevation = 1 << 1,
        Rotation = 1 << 2,
        Type = 1 << 3,
        PipeSize = 1 << 4,
        Presentation = 1 << 5
    }
}
