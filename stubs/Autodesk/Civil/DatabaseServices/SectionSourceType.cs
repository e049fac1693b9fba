// Stand-in for Civil 3D's SectionSourceType: the kinds of objects a sample line group can sample.
namespace Autodesk.Civil.DatabaseServices
{
    public enum SectionSourceType
    {
        TinSurface,
        TinVolumeSurface,
        GridSurface,
        Corridor,
        CorridorSurface,
        Material,
        Pipe,
        Structure
    }
}
