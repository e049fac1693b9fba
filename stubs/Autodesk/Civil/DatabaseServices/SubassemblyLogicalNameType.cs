// Stand-in for Civil 3D's SubassemblyLogicalNameType: the kind of object a subassembly target takes
// (single alignment/profile, multiple offset/elevation targets, width/height).
namespace Autodesk.Civil.DatabaseServices
{
    public enum SubassemblyLogicalNameType
    {
        None = 0, Surface = 1, Alignment = 2, Profile = 3,
        OffsetTarget = 4, ElevationTarget = 5, Offset = 4, Elevation = 5, Width = 6, Height = 7
    }
}
