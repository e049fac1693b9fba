// Stand-in for AutoCAD's CellRange: a rectangle of table cells (used to merge cells).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class CellRange
    {
        public int TopRow { get; private set; }
        public int LeftColumn { get; private set; }
        public int BottomRow { get; private set; }
        public int RightColumn { get; private set; }

        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            return new CellRange { TopRow = topRow, LeftColumn = leftColumn, BottomRow = bottomRow, RightColumn = rightColumn };
        }
    }
}
