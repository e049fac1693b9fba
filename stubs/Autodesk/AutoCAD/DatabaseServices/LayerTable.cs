// Stand-in for AutoCAD's LayerTable.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LayerTable : SymbolTable { }
}
