// Stand-in for AutoCAD's TextStyleTable.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class TextStyleTable : SymbolTable { }
}
