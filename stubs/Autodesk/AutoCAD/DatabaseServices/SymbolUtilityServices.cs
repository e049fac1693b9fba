// Stand-in for AutoCAD's SymbolUtilityServices: the block table's model-space record.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class SymbolUtilityServices
    {
        /// <summary>Throws eInvalidInput for a name AutoCAD refuses: empty, too long, or holding &lt;&gt;/\":;?*|,=`.</summary>
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            string bad = allowVerticalBar ? "<>/\\\":;?*,=`" : "<>/\\\":;?*|,=`";
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny(bad.ToCharArray()) >= 0 || name != name.Trim())
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: symbol name " + name);
        }

        public static ObjectId GetBlockModelSpaceId(Database db)
        {
            var bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
            return bt[BlockTableRecord.ModelSpace];
        }
    }
}
