// Stand-in for AutoCAD's LinetypeTableRecord.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; }
    }
}
