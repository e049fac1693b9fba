/*
 * Holds the fixed set of annotation layer names and makes sure each one exists in a drawing.
 * EnsureAll runs inside a transaction that the caller owns, so the new layers are kept only once
 * that transaction commits.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    internal static class InfraLayers
    {
        // layer ve geometri isimlendirme sabitleri
        public const string InfoSetCircle = "1E1_InfoSet_Circle";
        public const string InfoSetLine = "1E1_InfoSet_Line";
        public const string InfoSetName = "1E1_InfoSet_Name";
        public const string TopElevation = "1E1_TopElevation";
        public const string InfoSetSummary = "1E1_InfoSet_Summary";
        public const string InfoSetInverts = "1E1_InfoSet_Inverts";

        public const string PipeInfoSetDimensions = "1E1_PipeInfoset_Dimensions";
        public const string PipeInfoSetLength2D = "1E1_PipeInfoset_Length2D";
        public const string PipeInfoSetLength3D = "1E1_PipeInfoset_Length3D";
        public const string PipeInfoSetSlopes = "1E1_PipeInfoset_Slopes";

        /// <summary>
        /// EnsureAll walks only this list, so a name constant left out of it is never created.
        /// </summary>
        public static readonly string[] All = new[]
        {
            InfoSetCircle, InfoSetLine, InfoSetName, TopElevation,
            InfoSetSummary, InfoSetInverts,
            PipeInfoSetDimensions, PipeInfoSetLength2D, PipeInfoSetLength3D, PipeInfoSetSlopes
        };

        public static void EnsureAll(Database db, Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (var name in All)
            {
                // The table is opened for write only when a name is missing, and it goes back to
                // read after each add. A drawing that already has all ten layers is not modified.
                if (lt.Has(name)) continue;
                lt.UpgradeOpen();
                LayerTableRecord rec = new LayerTableRecord { Name = name };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                lt.DowngradeOpen();
            }
        }
    }
}
