/*
 * Holds what one Trimble HTML read produced: reduced observation rows, station names and setups,
 * target heights, file coordinates, and warnings and errors. The constructor gives every list an
 * empty instance and sets Date to DateTime.MinValue, which the summary shows as "-". ToImportRows
 * turns the rows into import rows tagged with the given site and set names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Services
{
    public class RasatTrimbleHtmlReadResult
    {
        public List<RasatReducedObservationRow> Rows { get; set; }
        public List<string> StationNames { get; set; }
        public List<RasatTrimbleStationSetup> StationSetups { get; set; }
        public List<RasatTrimbleTargetHeight> TargetHeights { get; set; }
        public List<RasatTrimbleCoordinateSnapshot> Coordinates { get; set; }
        public List<string> Warnings { get; set; }
        public List<string> Errors { get; set; }
        public DateTime Date { get; set; }

        public RasatTrimbleHtmlReadResult()
        {
            Rows = new List<RasatReducedObservationRow>();
            StationNames = new List<string>();
            StationSetups = new List<RasatTrimbleStationSetup>();
            TargetHeights = new List<RasatTrimbleTargetHeight>();
            Coordinates = new List<RasatTrimbleCoordinateSnapshot>();
            Warnings = new List<string>();
            Errors = new List<string>();
            Date = DateTime.MinValue;
        }

        /// <summary>
        /// True only when at least one error was recorded. Warnings alone do not make the result
        /// fail.
        /// </summary>
        public bool HasError { get { return Errors != null && Errors.Count > 0; } }

        /// <summary>
        /// A list that has been set to null counts as 0 here rather than throwing.
        /// </summary>
        public string GetSummaryText()
        {
            return "Format: Trimble HTML" + Environment.NewLine +
                   "Tarih: " + (Date == DateTime.MinValue ? "-" : Date.ToString("dd.MM.yyyy")) + Environment.NewLine +
                   "Durulan istasyon sayısı: " + (StationNames == null ? 0 : StationNames.Count) + Environment.NewLine +
                   "Okunan indirgenmiş satır: " + (Rows == null ? 0 : Rows.Count) + Environment.NewLine +
                   "İstasyon kurulumu: " + (StationSetups == null ? 0 : StationSetups.Count) + Environment.NewLine +
                   "Hedef yüksekliği özeti: " + (TargetHeights == null ? 0 : TargetHeights.Count) + Environment.NewLine +
                   "Dosya koordinatı: " + (Coordinates == null ? 0 : Coordinates.Count) + Environment.NewLine +
                   "Hata: " + (Errors == null ? 0 : Errors.Count) + Environment.NewLine +
                   "Uyarı: " + (Warnings == null ? 0 : Warnings.Count);
        }

        /// <summary>
        /// Null entries are skipped, so the result can be shorter than Rows, and a null Rows list
        /// gives an empty result. The site and set names are passed unchanged to each row's own
        /// conversion.
        /// </summary>
        public List<RasatImportRow> ToImportRows(string siteName, string setName)
        {
            List<RasatImportRow> result = new List<RasatImportRow>();
            if (Rows == null) return result;
            foreach (RasatReducedObservationRow r in Rows)
            {
                if (r == null) continue;
                result.Add(r.ToImportRow(siteName, setName));
            }
            return result;
        }
    }
}
