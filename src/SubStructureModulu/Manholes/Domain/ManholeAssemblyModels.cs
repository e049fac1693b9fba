/*
 * Enums for manhole assemblies: component roles, the roles a connection can resolve to, fixed or
 * flexible height, and where component geometry comes from.
 */
namespace _valmeTia.SubStructureModulu.Manholes.Domain
{
    public enum ManholeAssemblyComponentRole
    {
        LowerSection = 0,
        Body = 1,
        Transition = 2,
        Reducer = 3,
        Neck = 4,
        Cover = 5,
        /// <summary>
        /// Custom is 100, set apart from the built-in roles.
        /// </summary>
        Custom = 100
    }

    public enum ManholeConnectionResolutionRole
    {
        LowerSection = 0,
        Body = 1,
        Cover = 2,
        Unresolved = 100
    }

    public enum ManholeAssemblyHeightMode
    {
        Fixed = 0,
        Flexible = 1
    }

    public enum ManholeGeometrySource
    {
        None = 0,
        ExplicitPolyline = 1,
        SameAsBody = 2
    }
}
