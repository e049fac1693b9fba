// Stand-in for AutoCAD's DwgVersion.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion { Current, AC1800, AC1015, Newest = Current }
}
