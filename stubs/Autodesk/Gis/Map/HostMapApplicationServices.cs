// Stand-in for Map 3D's HostMapApplicationServices: hands out the one Map session.
namespace Autodesk.Gis.Map
{
    public static class HostMapApplicationServices
    {
        public static MapApplication Application { get; } = new MapApplication();
    }
}
