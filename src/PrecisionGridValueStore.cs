/*
 * Tracks numeric values for DataGridView cells, keyed by row and column index, and keeps values
 * set by code apart from values typed by the user. TryGetEffectiveValue combines them: a cell
 * marked as holding invalid manual input gives no value, a manual value beats an automatic one,
 * and the cell's own text is parsed only when neither is stored. Because keys are indices, the
 * owner must call RemoveRowsAndShift whenever grid rows are deleted, or stored values end up on
 * the wrong rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace _valmeTia
{
    internal sealed class PrecisionGridValueStore
    {
        /// <summary>
        /// Key compared by value for one cell. Example hash: row 2, column 1 gives 2*397 = 794,
        /// then 794 ^ 1 = 795, because * binds tighter than ^.
        /// </summary>
        private sealed class CellKey : IEquatable<CellKey>
        {
            public readonly int Row;
            public readonly int Column;

            public CellKey(int row, int column)
            {
                Row = row;
                Column = column;
            }

            public bool Equals(CellKey other)
            {
                return other != null && Row == other.Row && Column == other.Column;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as CellKey);
            }

            public override int GetHashCode()
            {
                return Row * 397 ^ Column;
            }
        }

        private readonly Dictionary<CellKey, double> _automatic = new Dictionary<CellKey, double>();
        private readonly Dictionary<CellKey, double> _manual = new Dictionary<CellKey, double>();
        /// <summary>
        /// Cells whose last captured manual text failed to parse. Being in this set blocks any
        /// fallback to the automatic or displayed value.
        /// </summary>
        private readonly HashSet<CellKey> _manualInvalid = new HashSet<CellKey>();

        public void ClearAll()
        {
            _automatic.Clear();
            _manual.Clear();
            _manualInvalid.Clear();
        }

        /// <summary>
        /// Example: firstRow 2 and rowCount 3 give lastRow 4. Entries on rows 2 to 4 are dropped,
        /// row 5 becomes row 2, and rows 0 and 1 stay put. A negative start or a count of zero or
        /// less does nothing.
        /// </summary>
        public void RemoveRowsAndShift(int firstRow, int rowCount)
        {
            if (firstRow < 0 || rowCount <= 0) return;

            int lastRow = firstRow + rowCount - 1;
            ShiftDictionaryAfterRowRemoval(_automatic, firstRow, lastRow, rowCount);
            ShiftDictionaryAfterRowRemoval(_manual, firstRow, lastRow, rowCount);
            ShiftSetAfterRowRemoval(_manualInvalid, firstRow, lastRow, rowCount);
        }

        public void ClearCell(DataGridView grid, int row, int column)
        {
            CellKey key = new CellKey(row, column);
            _automatic.Remove(key);
            _manual.Remove(key);
            _manualInvalid.Remove(key);
            // Stored values are removed even when the cell is outside the grid; only the write to
            // the display is guarded.
            if (IsValidCell(grid, row, column)) grid[column, row].Value = "";
        }

        public void SetAutomaticValue(
            DataGridView grid,
            int row,
            int column,
            double value,
            string displayText,
            bool clearManual)
        {
            CellKey key = new CellKey(row, column);
            _automatic[key] = value;
            // With clearManual false, an existing manual value or invalid mark stays and still
            // takes precedence over the new automatic value.
            if (clearManual)
            {
                _manual.Remove(key);
                _manualInvalid.Remove(key);
            }

            if (IsValidCell(grid, row, column)) grid[column, row].Value = displayText;
        }

        /// <summary>
        /// Called after the user edits a cell. A value that parses replaces any manual entry and
        /// clears the invalid mark, while empty or unparsable text removes the manual value and
        /// marks the cell invalid.
        /// </summary>
        public bool CaptureManualValue(DataGridView grid, int row, int column)
        {
            if (!IsValidCell(grid, row, column)) return false;

            CellKey key = new CellKey(row, column);
            double value;
            if (!TryParse(grid[column, row].Value, out value))
            {
                _manual.Remove(key);
                _manualInvalid.Add(key);
                return false;
            }

            _manual[key] = value;
            _manualInvalid.Remove(key);
            return true;
        }

        public bool TryGetEffectiveValue(DataGridView grid, int row, int column, out double value)
        {
            value = 0.0;
            if (!IsValidCell(grid, row, column)) return false;

            CellKey key = new CellKey(row, column);
            if (_manualInvalid.Contains(key)) return false;
            if (_manual.TryGetValue(key, out value)) return true;
            if (_automatic.TryGetValue(key, out value)) return true;

            return TryParse(grid[column, row].Value, out value);
        }

        private static bool IsValidCell(DataGridView grid, int row, int column)
        {
            return grid != null &&
                   row >= 0 && row < grid.Rows.Count &&
                   column >= 0 && column < grid.Columns.Count;
        }

        private static bool TryParse(object rawValue, out double value)
        {
            value = 0.0;
            if (rawValue == null) return false;

            string text = Convert.ToString(rawValue);
            if (string.IsNullOrWhiteSpace(text)) return false;

            // The current culture is tried first; if that fails, commas become dots and the
            // invariant culture is tried. Example: in a culture that uses a dot as the decimal
            // separator, "3,5" fails the first parse because Float allows no group separators, and
            // then reads as 3.5.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            string normalizedText = text.Trim().Replace(',', '.');
            return double.TryParse(normalizedText, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static void ShiftDictionaryAfterRowRemoval(
            Dictionary<CellKey, double> source,
            int firstRow,
            int lastRow,
            int rowCount)
        {
            // Entries are rebuilt into a new dictionary first, because keys cannot change while
            // source is being enumerated. The source instance is then refilled, so the field keeps
            // the same reference.
            Dictionary<CellKey, double> shifted = new Dictionary<CellKey, double>();
            foreach (KeyValuePair<CellKey, double> item in source)
            {
                if (item.Key.Row >= firstRow && item.Key.Row <= lastRow) continue;
                int newRow = item.Key.Row > lastRow ? item.Key.Row - rowCount : item.Key.Row;
                shifted[new CellKey(newRow, item.Key.Column)] = item.Value;
            }

            source.Clear();
            foreach (KeyValuePair<CellKey, double> item in shifted) source[item.Key] = item.Value;
        }

        private static void ShiftSetAfterRowRemoval(
            HashSet<CellKey> source,
            int firstRow,
            int lastRow,
            int rowCount)
        {
            HashSet<CellKey> shifted = new HashSet<CellKey>();
            foreach (CellKey item in source)
            {
                if (item.Row >= firstRow && item.Row <= lastRow) continue;
                int newRow = item.Row > lastRow ? item.Row - rowCount : item.Row;
                shifted.Add(new CellKey(newRow, item.Column));
            }

            source.Clear();
            foreach (CellKey item in shifted) source.Add(item);
        }
    }
}
