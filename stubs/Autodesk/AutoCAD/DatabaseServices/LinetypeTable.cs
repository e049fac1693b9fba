// Stand-in for AutoCAD's LinetypeTable.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LinetypeTable : SymbolTable { }
}
