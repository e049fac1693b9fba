// Stand-in for AutoCAD's RegAppTable.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class RegAppTable : SymbolTable { }
}
