// Stand-in for Civil 3D's SectionDataUpdateType: whether sampled sections follow their source.
namespace Autodesk.Civil.DatabaseServices
{
    public enum SectionDataUpdateType
    {
        Dynamic,
        Static
    }
}
