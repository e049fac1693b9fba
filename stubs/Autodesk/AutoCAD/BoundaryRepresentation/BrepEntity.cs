// Stand-in for AutoCAD's BrepEntity: the topology element a containment test hit (the stand-in keeps none).
namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class BrepEntity : System.IDisposable
    {
        public void Dispose() { }
    }
}
