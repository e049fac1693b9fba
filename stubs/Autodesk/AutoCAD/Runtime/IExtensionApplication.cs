// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime.IExtensionApplication: the host calls Initialize on load, Terminate on exit.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
