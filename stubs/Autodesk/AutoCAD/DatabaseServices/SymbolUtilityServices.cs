// Stand-in for AutoCAD's SymbolUtilityServices.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        public static ObjectId GetBlockPaperSpaceId(Database db) => ((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.PaperSpace];
    }
}
