/*
 * Holds the settings of one fillet-alignment run and collects its outcome. The options start with
 * fixed style, label-set, layer, name-prefix and source-layer names and keep the source polyline
 * by default; the result gathers counters, source-to-alignment mappings and warnings, and
 * BuildMessage folds them into one report.
 */
using System.Collections.Generic;
using System.Text;

namespace _valmeTia
{
    /// <summary>Settings of the target-polyline → fillet-alignment step (FilletAlignmentService).</summary>
    internal sealed class FilletAlignmentOptions
    {
        public FilletAlignmentOptions()
        {
            AlignmentStyleName = "Standard";
            AlignmentLabelSetName = "Standard";
            AlignmentLayerName = "1E1_KAVSAK_FILLET";
            AlignmentNamePrefix = "KVS_FILLET_";
            RequiredSourceLayerName = "1E1_KAVSAK_TARGET";
            PreserveSourcePolyline = true;
        }

        public string AlignmentStyleName { get; set; }
        public string AlignmentLabelSetName { get; set; }
        public string AlignmentLayerName { get; set; }
        public string AlignmentNamePrefix { get; set; }
        public string RequiredSourceLayerName { get; set; }
        public bool PreserveSourcePolyline { get; set; }
    }

    /// <summary>Counters, created source → alignment mappings and messages of one FilletAlignmentService run.</summary>
    internal sealed class FilletAlignmentCreationResult
    {
        /// <summary>
        /// Warnings and failure messages share this list, printed after the mappings.
        /// </summary>
        private readonly List<string> _messages = new List<string>();
        private readonly List<string> _mappings = new List<string>();

        public bool Cancelled { get; set; }
        public int SelectedCount { get; set; }
        public int CreatedCount { get; set; }
        public int ExistingCount { get; set; }
        public int SkippedCount { get; set; }
        /// <summary>
        /// Raised only through AddFailure, which also records its message.
        /// </summary>
        public int FailedCount { get; private set; }
        public int CounterClockwiseNormalizedCount { get; set; }
        public int LegacyAlignmentCount { get; set; }

        /// <summary>
        /// Blank messages are skipped, yet AddFailure still counts the failure.
        /// </summary>
        public void AddWarning(string message) { if (!string.IsNullOrWhiteSpace(message)) _messages.Add(message); }
        public void AddFailure(string message) { FailedCount++; AddWarning(message); }
        /// <summary>
        /// Stored as "handle → name" lines for the report.
        /// </summary>
        public void AddCreatedMapping(string sourceHandle, string alignmentName) { _mappings.Add(sourceHandle + " → " + alignmentName); }

        public string BuildMessage()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Seçilen hedef polyline: " + SelectedCount);
            sb.AppendLine("Oluşturulan fillet güzergahı: " + CreatedCount);
            sb.AppendLine("Zaten güzergahı olan: " + ExistingCount);
            sb.AppendLine("Atlanan: " + SkippedCount);
            sb.AppendLine("Oluşturulamayan: " + FailedCount);
            sb.AppendLine("Saat yönü tersine çevrilen: " + CounterClockwiseNormalizedCount);
            // This line appears only when such alignments were counted.
            if (LegacyAlignmentCount > 0) sb.AppendLine("Eski fillet güzergahı: " + LegacyAlignmentCount);
            foreach (string mapping in _mappings) sb.AppendLine("• " + mapping);
            foreach (string message in _messages) sb.AppendLine("• " + message);
            return sb.ToString();
        }
    }
}
