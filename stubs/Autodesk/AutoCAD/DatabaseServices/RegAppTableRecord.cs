// Stand-in for AutoCAD's RegAppTableRecord.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class RegAppTableRecord : SymbolTableRecord { }
}
