// Stand-in for AutoCAD's Table entity: a grid of text cells with row heights, column widths and merged ranges.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Table : Entity
    {
        private readonly List<List<Cell>> _cells = new List<List<Cell>>();
        public Table() { Rows = new RowsCollection(this); Columns = new ColumnsCollection(this); Cells = new CellIndexer(this); }
        public RowsCollection Rows { get; }
        public ColumnsCollection Columns { get; }
        public CellIndexer Cells { get; }
        public ObjectId TableStyle { get; set; }
        public Point3d Position { get; set; }
        public List<CellRange> MergedRanges { get; } = new List<CellRange>();
        internal readonly List<double> RowHeights = new List<double>();
        internal readonly List<double> ColumnWidths = new List<double>();

        public void SetSize(int rows, int columns)
        {
            while (RowHeights.Count < rows) InsertRows(RowHeights.Count, 1, 1);
            while (RowHeights.Count > rows) DeleteRows(RowHeights.Count - 1, 1);
            while (ColumnWidths.Count < columns) { ColumnWidths.Add(10); foreach (var r in _cells) r.Add(new Cell()); }
            while (ColumnWidths.Count > columns) { ColumnWidths.RemoveAt(ColumnWidths.Count - 1); foreach (var r in _cells) r.RemoveAt(r.Count - 1); }
        }
        public void SetRowHeight(double height) { for (int i = 0; i < RowHeights.Count; i++) RowHeights[i] = height; }
        public void SetColumnWidth(double width) { for (int i = 0; i < ColumnWidths.Count; i++) ColumnWidths[i] = width; }
        public void MergeCells(CellRange range) { MergedRanges.Add(range); }
        public void InsertRows(int row, double height, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var cells = new List<Cell>();
                for (int c = 0; c < ColumnWidths.Count; c++) cells.Add(new Cell());
                _cells.Insert(row + i, cells);
                RowHeights.Insert(row + i, height);
            }
        }
        public void DeleteRows(int row, int count)
        {
            _cells.RemoveRange(row, count);
            RowHeights.RemoveRange(row, count);
        }
        /// <summary>
        /// Both have empty bodies, so no layout is computed, whereas AutoCAD recomputes the table's
        /// cell layout and graphics.
        /// </summary>
        public void SuppressRegenerateTable(bool suppress) { }
        public void GenerateLayout() { }
        internal Cell CellAt(int row, int column)
        {
            if (row < 0 || row >= _cells.Count || column < 0 || column >= ColumnWidths.Count)
                throw new System.ArgumentOutOfRangeException("row/column", row + "," + column);
            return _cells[row][column];
        }
        protected override IEnumerable<Point3d> ExtentPoints()
        {
            double width = 0, height = 0;
            foreach (double w in ColumnWidths) width += w;
            foreach (double h in RowHeights) height += h;
            yield return Position;
            yield return new Point3d(Position.X + width, Position.Y - height, Position.Z);
        }

        public class CellIndexer
        {
            private readonly Table _t;
            internal CellIndexer(Table t) { _t = t; }
            public Cell this[int row, int column] => _t.CellAt(row, column);
        }
        public class RowsCollection
        {
            private readonly Table _t;
            internal RowsCollection(Table t) { _t = t; }
            public int Count => _t.RowHeights.Count;
            public Row this[int i] => new Row(_t, i);
        }
        public class ColumnsCollection
        {
            private readonly Table _t;
            internal ColumnsCollection(Table t) { _t = t; }
            public int Count => _t.ColumnWidths.Count;
            public Column this[int i] => new Column(_t, i);
        }
        public class Row
        {
            private readonly Table _t; private readonly int _i;
            internal Row(Table t, int i) { _t = t; _i = i; }
            public double Height { get => _t.RowHeights[_i]; set => _t.RowHeights[_i] = value; }
        }
        public class Column
        {
            private readonly Table _t; private readonly int _i;
            internal Column(Table t, int i) { _t = t; _i = i; }
            public double Width { get => _t.ColumnWidths[_i]; set => _t.ColumnWidths[_i] = value; }
        }
        public class Cell
        {
            public string TextString { get; set; } = "";
            public double? TextHeight { get; set; }
            public CellAlignment? Alignment { get; set; }
            public Colors.Color ContentColor { get; set; }
            /// <summary>
            /// Value is kept as text, so reading it back gives a string even after a number was
            /// set, unlike AutoCAD, where a cell keeps the value's type.
            /// </summary>
            public object Value { get => TextString; set => TextString = value?.ToString() ?? ""; }
        }
    }
    public enum CellAlignment { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }
}
