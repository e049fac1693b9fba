/*
 * Holds the counts of created and skipped items and a coordinate system code from a text import.
 */
namespace _valmeTia.KmzImportModulu.Quick
{
    internal sealed class KmzQuickTextImportResult
    {
        public int CreatedCount { get; set; }

        public int CreatedOverlayCount { get; set; }

        public int CreatedPointLabelCount { get; set; }

        public int SkippedCount { get; set; }

        public string CoordinateSystemCode { get; set; }
    }
}
