// Stand-in for AutoCAD's SymbolTableRecord: a named record in a symbol table.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
        public bool IsDependent => false;
    }
}
