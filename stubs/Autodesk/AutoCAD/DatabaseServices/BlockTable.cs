// Stand-in for AutoCAD's BlockTable.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockTable : SymbolTable { }
}
