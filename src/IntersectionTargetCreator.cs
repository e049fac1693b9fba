/*
 * Holds the tunables for creating intersection targets and gathers the outcome of one run for
 * reporting. IntersectionTargetOptions fills in defaults in its constructor, while
 * IntersectionTargetCreationResult keeps counters, duplicate-free lists of target and
 * straight-edge object ids, and a capped list of failure messages that BuildMessage formats into a
 * multi-line summary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal sealed class IntersectionTargetOptions
    {
        public IntersectionTargetOptions()
        {
            ExtensionLength = 2.0;
            SearchTolerance = 0.20;
            MaxTangentAngleDegrees = 25.0;
            OutputLayerName = "1E1_KAVSAK_TARGET";
            OutputLayerColorIndex = 6; // Magenta
            MinimumSourceDeflectionDegrees = 3.0;
        }

        public double ExtensionLength { get; set; }

        public double SearchTolerance { get; set; }

        public double MaxTangentAngleDegrees { get; set; }

        public string OutputLayerName { get; set; }
        public short OutputLayerColorIndex { get; set; }

        public double MinimumSourceDeflectionDegrees { get; set; }
    }

    internal sealed class IntersectionTargetCreationResult
    {
        private readonly List<string> _failures = new List<string>();
        private readonly List<ObjectId> _targetIds = new List<ObjectId>();
        private readonly List<ObjectId> _straightEdgeIds = new List<ObjectId>();

        public bool Cancelled { get; set; }
        public int SelectedCount { get; set; }
        public int JunctionCurveCount { get; set; }
        public int StraightEdgeCount { get; set; }
        public int CreatedCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }

        /// <summary>
        /// Both lists are exposed as read-only wrappers, so ids can only enter through the Add
        /// methods with their null, validity and duplicate checks.
        /// </summary>
        public IList<ObjectId> TargetIds { get { return _targetIds.AsReadOnly(); } }
        public IList<ObjectId> StraightEdgeIds { get { return _straightEdgeIds.AsReadOnly(); } }

        public void AddTargetId(ObjectId id)
        {
            // Contains makes each add a linear scan, and adding the same id twice keeps one entry;
            // CreatedCount is not changed here and is set separately.
            if (!id.IsNull && id.IsValid && !_targetIds.Contains(id)) _targetIds.Add(id);
        }

        public void AddStraightEdgeId(ObjectId id)
        {
            if (!id.IsNull && id.IsValid && !_straightEdgeIds.Contains(id))
            {
                _straightEdgeIds.Add(id);
                // The counter rises only for a newly stored id, so a duplicate leaves
                // StraightEdgeCount unchanged, though the public setter can still overwrite it.
                StraightEdgeCount++;
            }
        }

        public void AddFailure(string message)
        {
            // FailedCount counts every call, but only the first 12 non-blank messages are kept, so
            // after 15 failures the count reads 15 while the list holds 12.
            FailedCount++;
            if (_failures.Count < 12 && !string.IsNullOrWhiteSpace(message)) _failures.Add(message);
        }

        public string BuildMessage()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Seçilen yol sınırı polyline: " + SelectedCount);
            sb.AppendLine("Algılanan mevcut kavşak dönüşü: " + JunctionCurveCount);
            sb.AppendLine("Otomatik fillet için yol sınırı adayı: " + StraightEdgeCount);
            sb.AppendLine("Mevcut dönüşlerden oluşturulan hedef: " + CreatedCount);
            sb.AppendLine("Uygun olmadığı için atlanan: " + SkippedCount);
            sb.AppendLine("Oluşturulamayan kavşak dönüşü: " + FailedCount);
            sb.AppendLine();
            sb.AppendLine("Çıktı katmanı: 1E1_KAVSAK_TARGET");

            // The failure section appears only when at least one message was stored; failures with
            // blank messages raise FailedCount without showing up here.
            if (_failures.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("İlk hata/uyarılar:");
                foreach (string failure in _failures) sb.AppendLine("• " + failure);
            }

            return sb.ToString();
        }
    }
}
