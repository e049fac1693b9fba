using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>A surface in a list box: shown by name, keeps its id.</summary>
    internal sealed class SurfaceItem
    {
        public string Name { get; set; }
        public ObjectId Id { get; set; }
        public override string ToString() => Name;
    }
}
