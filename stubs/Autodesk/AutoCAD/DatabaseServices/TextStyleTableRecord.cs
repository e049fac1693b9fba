// Stand-in for AutoCAD's TextStyleTableRecord.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
        public GraphicsInterface.FontDescriptor Font { get; set; }
    }
}
