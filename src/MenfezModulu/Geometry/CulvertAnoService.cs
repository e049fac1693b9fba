/*
 * Splits a culvert's total length into consecutive ano pieces, numbered from 1, that never cross a
 * forced break station and are no longer than the maximum ano length. Stations are gathered,
 * sorted and merged within a 1e-6 tolerance. Each span between neighbouring stations is then cut
 * greedily from its start, so only a span's last piece can be short: length 25, maximum 10 and a
 * break at 12 give 0-10, 10-12, 12-22 and 22-25.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.MenfezModulu.Core;

namespace _valmeTia.MenfezModulu.Geometry
{
    /// <summary>
    /// Toplam menfez boyunu zorunlu kırılma istasyonlarına ve maksimum ano boyuna göre ano parçalarına böler.
    /// </summary>
    public sealed class CulvertAnoService
    {
        public List<CulvertAnoDefinition> BuildAutomatic(double totalLength, double maxAnoLength)
        {
            return BuildAutomatic(totalLength, maxAnoLength, null);
        }

        public List<CulvertAnoDefinition> BuildAutomatic(double totalLength, double maxAnoLength, IEnumerable<double> forcedBreakStations)
        {
            if (totalLength <= 0) throw new ArgumentOutOfRangeException(nameof(totalLength));
            if (maxAnoLength <= 0) throw new ArgumentOutOfRangeException(nameof(maxAnoLength));

            var breaks = new List<double> { 0, totalLength };
            if (forcedBreakStations != null)
            {
                foreach (double value in forcedBreakStations)
                {
                    if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                    // Stations within 1e-6 of either end are dropped because 0 and totalLength are
                    // already present.
                    if (value > 1e-6 && value < totalLength - 1e-6) breaks.Add(value);
                }
            }

            breaks.Sort();
            var uniqueBreaks = new List<double>();
            foreach (var station in breaks)
            {
                // A station is dropped only when it lies within 1e-6 of the last kept one.
                if (uniqueBreaks.Count == 0 || Math.Abs(station - uniqueBreaks[uniqueBreaks.Count - 1]) > 1e-6)
                    uniqueBreaks.Add(station);
            }

            var result = new List<CulvertAnoDefinition>();
            int index = 1;
            for (int seg = 0; seg < uniqueBreaks.Count - 1; seg++)
            {
                double segStart = uniqueBreaks[seg];
                double segEnd = uniqueBreaks[seg + 1];
                double cursor = segStart;

                while (cursor < segEnd - 1e-6)
                {
                    double next = Math.Min(segEnd, cursor + maxAnoLength);
                    // Stops once the cursor no longer advances past the tolerance, which keeps the
                    // loop finite for tiny maximum lengths.
                    if (next - cursor <= 1e-6) break;
                    result.Add(new CulvertAnoDefinition
                    {
                        Index = index++,
                        StartStation = cursor,
                        EndStation = next
                    });
                    cursor = next;
                }
            }

            // Reached when totalLength is 1e-6 or less, or every span stopped before adding a
            // piece.
            if (result.Count == 0)
            {
                result.Add(new CulvertAnoDefinition { Index = 1, StartStation = 0, EndStation = totalLength });
            }

            return result;
        }
    }
}
