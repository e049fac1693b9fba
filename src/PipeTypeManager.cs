/*
 * Looks up a block name case-insensitively in the pipe types table and returns "SiraNo|BlockName"
 * from the first matching row, or an empty string when the name is blank or unmatched.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    public static class PipeTypeManager
    {
        public static string GetPipeTypeForBlockName(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            string blockName)
        {
            if (string.IsNullOrWhiteSpace(blockName)) return "";
            var tTypes = mgr.GetPipeTypesTable(tr);
            for (int row = 1; row < tTypes.Rows.Count; row++)
            {
                string bn = tTypes.Cells[row, 1].TextString;
                if (string.Equals(bn, blockName, System.StringComparison.OrdinalIgnoreCase))
                {
                    string sNo = tTypes.Cells[row, 0].TextString;
                    // The clash analyzer strips this form back to the text after the bar.
                    return sNo + "|" + bn;
                }
            }
            return "";
        }
    }
}
