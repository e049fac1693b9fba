/*
 * Plain data holders: an epoch groups blocks, each block groups rows that carry three coordinate
 * values, and a selection pairs an import preview with counts and notes.
 */
using System;
using System.Collections.Generic;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Application
{
    internal sealed class MonitoringExcelEpoch
    {
        internal DateTime Date;
        internal string Display;
        internal List<MonitoringExcelBlock> Blocks = new List<MonitoringExcelBlock>();
        /// <summary>
        /// Anything that formats an epoch as text shows Display, and a null Display gives a null
        /// string.
        /// </summary>
        public override string ToString() => Display;
    }

    internal sealed class MonitoringExcelBlock
    {
        internal int HeaderRow;
        internal string SetLabel;
        /// <summary>
        /// Readonly fixes the list reference only, so rows can be added but the list cannot be
        /// swapped.
        /// </summary>
        internal readonly List<MonitoringExcelRow> Rows = new List<MonitoringExcelRow>();
    }

    internal sealed class MonitoringExcelRow
    {
        internal int RowNumber;
        internal string Name;
        internal Coordinates First;
        internal Coordinates Second;
        internal Coordinates Ready;
    }

    internal sealed class MonitoringExcelSelection
    {
        internal MeasurementImportPreview Preview;
        internal int ReadyCount;
        internal int DiscrepancyCount;
        internal int IncompleteFaceCount;
        internal string Notes;
    }
}
