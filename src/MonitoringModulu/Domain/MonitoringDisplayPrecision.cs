/*
 * Formats coordinates for display with a process-wide number of decimals, always clamped to 3 or
 * 4. Callers either use the shared setting or pass their own count, which is clamped the same way.
 */
using System;
using System.Globalization;

namespace _valmeTia.MonitoringModulu.Domain
{
    internal static class MonitoringDisplayPrecision
    {
        private const int MinimumCoordinateDecimals = 3;
        private const int MaximumCoordinateDecimals = 4;
        /// <summary>
        /// This static value is shared by every caller and starts at the minimum of 3.
        /// </summary>
        private static int coordinateDecimals = MinimumCoordinateDecimals;

        internal static int CoordinateDecimals
        {
            get { return coordinateDecimals; }
            set { coordinateDecimals = NormalizeCoordinateDecimals(value); }
        }

        internal static string CoordinateFormat
        {
            get { return CoordinateFormatFor(coordinateDecimals); }
        }

        internal static string CoordinateFormatFor(int coordinateDecimals)
        {
            // For example, a request for 6 decimals is clamped to 4 and gives "0.0000", and a
            // request for 1 gives "0.000".
            return "0." + new string('0', NormalizeCoordinateDecimals(coordinateDecimals));
        }

        internal static string FormatCoordinate(double value)
        {
            return FormatCoordinate(value, coordinateDecimals);
        }

        internal static string FormatCoordinate(double value, int coordinateDecimals)
        {
            // The current culture chooses the decimal separator, so the same value can print
            // differently on differently configured machines.
            return value.ToString(
                CoordinateFormatFor(coordinateDecimals),
                CultureInfo.CurrentCulture);
        }

        private static int NormalizeCoordinateDecimals(int value)
        {
            return Math.Max(MinimumCoordinateDecimals, Math.Min(MaximumCoordinateDecimals, value));
        }
    }
}
