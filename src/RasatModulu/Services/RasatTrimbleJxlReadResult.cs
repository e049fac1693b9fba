/*
 * Carries the outcome of reading one Trimble JXL file: one row per setup, set, station and target
 * holding both faces' angles and distances as formatted text, plus station, coordinate and
 * target-height details gathered in a shared HTML-style result object. The reader fills it and
 * callers show or import from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.RasatModulu.Services
{
    /// <summary>
    /// Angle and distance values are kept as already-formatted invariant-culture strings, and an
    /// empty string marks a missing face component.
    /// </summary>
    public class RasatTrimbleJxlRoundRow
    {
        public int OrderNo { get; set; }
        public int SetupNo { get; set; }
        public int SetNo { get; set; }
        public string Station { get; set; }
        public string Target { get; set; }
        public string HAFace1 { get; set; }
        public string HAFace2 { get; set; }
        public string VAFace1 { get; set; }
        public string VAFace2 { get; set; }
        public string DistanceFace1 { get; set; }
        public string DistanceFace2 { get; set; }

        public RasatTrimbleJxlRoundRow()
        {
            Station = "";
            Target = "";
            HAFace1 = "";
            HAFace2 = "";
            VAFace1 = "";
            VAFace2 = "";
            DistanceFace1 = "";
            DistanceFace2 = "";
        }
    }

    public class RasatTrimbleJxlReadResult
    {
        public List<RasatTrimbleJxlRoundRow> RoundRows { get; set; }
        /// <summary>
        /// Reuses the HTML reader's result type so JXL and HTML imports expose station setups,
        /// coordinates and target heights in the same shape.
        /// </summary>
        public RasatTrimbleHtmlReadResult CommonInfo { get; set; }
        public List<string> Warnings { get; set; }
        public List<string> Errors { get; set; }
        public string ActualSourceFilePath { get; set; }
        public string JobName { get; set; }
        public string JobXmlVersion { get; set; }
        public string Product { get; set; }
        public string ProductVersion { get; set; }

        public RasatTrimbleJxlReadResult()
        {
            RoundRows = new List<RasatTrimbleJxlRoundRow>();
            CommonInfo = new RasatTrimbleHtmlReadResult();
            Warnings = new List<string>();
            Errors = new List<string>();
            ActualSourceFilePath = "";
            JobName = "";
            JobXmlVersion = "";
            Product = "";
            ProductVersion = "";
        }

        /// <summary>
        /// Any error makes the read unusable; warnings alone do not count.
        /// </summary>
        public bool HasError { get { return Errors != null && Errors.Count > 0; } }

        /// <summary>
        /// Each count falls back to 0 and each blank text to "-", so the summary can be built even
        /// for a result that stopped at its first error.
        /// </summary>
        public string GetSummaryText()
        {
            return "Format: Trimble JXL" + Environment.NewLine +
                   "İş adı: " + (string.IsNullOrWhiteSpace(JobName) ? "-" : JobName) + Environment.NewLine +
                   "JobXML: " + (string.IsNullOrWhiteSpace(JobXmlVersion) ? "-" : JobXmlVersion) + Environment.NewLine +
                   "Ürün: " + (string.IsNullOrWhiteSpace(Product) ? "-" : Product) +
                   (string.IsNullOrWhiteSpace(ProductVersion) ? "" : " " + ProductVersion) + Environment.NewLine +
                   "Set/hedef satırı: " + (RoundRows == null ? 0 : RoundRows.Count) + Environment.NewLine +
                   "İstasyon kurulumu: " + (CommonInfo != null && CommonInfo.StationSetups != null ? CommonInfo.StationSetups.Count : 0) + Environment.NewLine +
                   "Hedef yüksekliği özeti: " + (CommonInfo != null && CommonInfo.TargetHeights != null ? CommonInfo.TargetHeights.Count : 0) + Environment.NewLine +
                   "Dosya koordinatı: " + (CommonInfo != null && CommonInfo.Coordinates != null ? CommonInfo.Coordinates.Count : 0) + Environment.NewLine +
                   "Hata: " + (Errors == null ? 0 : Errors.Count) + Environment.NewLine +
                   "Uyarı: " + (Warnings == null ? 0 : Warnings.Count);
        }
    }
}
