/*
 * Domain enums for manhole component roles, connection types, automatic versus user-assigned
 * connections, and the source of the top elevation.
 */
namespace _valmeTia.SubStructureModulu.Manholes.Domain
{
    public enum ManholeComponentRole
    {
        Body = 0,
        Foundation = 1,
        Cover = 2
    }

    public enum ManholeConnectionType
    {
        Normal = 0,
        Drop = 1,
        Custom = 100
    }

    public enum ManholeConnectionAssignmentMode
    {
        Automatic = 0,
        UserOverride = 1
    }

    public enum ManholeTopElevationSource
    {
        StoredCoverElevation = 0,
        SurfaceExtendedElevation = 1,
        UserOverride = 2
    }
}
