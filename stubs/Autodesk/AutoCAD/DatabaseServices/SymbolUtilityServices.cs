// Stand-in for AutoCAD's SymbolUtilityServices: the block table's model-space record.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db)
        {
            var bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
            return bt[BlockTableRecord.ModelSpace];
        }
    }
}
