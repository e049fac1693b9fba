/*
 * Gathers the outcome of one fillet-and-road region run: the caller adds to the integer counters
 * and records warnings through AddMessage while it works, then calls BuildMessage once to turn
 * everything into a Turkish report. The counters and the two assembly names are plain
 * auto-properties with no checks, so their values are only as correct as the caller makes them.
 * Messages go into a private list capped at 25 entries. ChangedRegionCount is derived and is not
 * itself printed; the report prints every stored counter, the two assembly names, fixed
 * explanatory notes, and then any stored messages.
 */
using System.Collections.Generic;
using System.Text;

namespace _valmeTia
{
    internal sealed class FilletRoadRegionRuleResult
    {
        /// <summary>
        /// Each counter starts at 0 and is only raised by the caller; nothing here bounds it or
        /// blocks negative values.
        /// </summary>
        public int ScannedCorridorCount { get; set; }
        public int MatchingCorridorCount { get; set; }
        public int MatchingBaselineCount { get; set; }
        public int FoundFilletCount { get; set; }
        public int UsableFilletCount { get; set; }
        public int InfluenceCount { get; set; }

        public int ScannedRegionCount { get; set; }
        public int ZeroFilletRegionCount { get; set; }
        public int SingleFilletRegionCount { get; set; }
        public int MultiFilletRegionCount { get; set; }
        public int AssignedRightHalfAssemblyCount { get; set; }
        public int AssignedLeftHalfAssemblyCount { get; set; }
        public int AlreadyCorrectAssemblyCount { get; set; }
        public int RoadEdgeTargetAssignedRegionCount { get; set; }
        public int RoadEdgeTargetSlotCount { get; set; }
        public int RoadEdgeTargetAlreadyCorrectCount { get; set; }
        public int MissingRoadEdgeTargetCount { get; set; }
        public int MissingOffsetTargetSlotCount { get; set; }
        public int RoadEdgeTargetWarningCount { get; set; }
        public int RejectedXDataRoadEdgeTargetCount { get; set; }
        public int AmbiguousRoadEdgeTargetCount { get; set; }
        public int ClearedInvalidRoadEdgeTargetRegionCount { get; set; }
        public int NominalWidthPreservedRegionCount { get; set; }
        public int OutsideRoadTargetAssignedRegionCount { get; set; }
        public int OutsideRoadTargetSlotCount { get; set; }
        public int OutsideRoadMissingSideEdgeCount { get; set; }
        public int FragmentedRoadEdgeRegionCount { get; set; }
        public int FragmentedRoadEdgeTargetObjectCount { get; set; }
        public int RegionTransitionFrequencyAddedCount { get; set; }
        public int RegionTransitionFrequencyAlreadyExistsCount { get; set; }
        public int RegionTransitionFrequencySkippedShortRegionCount { get; set; }
        public int RegionTransitionFrequencyFailedCount { get; set; }
        public int RemovedRegionCount { get; set; }
        public int MissingBoundaryBaselineCount { get; set; }
        public int UnknownSideRegionCount { get; set; }
        public int RebuiltCorridorCount { get; set; }
        public int ErrorCount { get; set; }

        /// <summary>
        /// A null name does not break the report, because BuildMessage prints an empty string after
        /// the label.
        /// </summary>
        public string RightHalfAssemblyName { get; set; }
        public string LeftHalfAssemblyName { get; set; }

        /// <summary>
        /// This is a plain sum of five counters, so for 3 right, 2 left, 4 edge-targeted, 0
        /// outside-targeted and 5 frequency additions it gives 14. It equals a count of distinct
        /// regions only if no region is counted under more than one of these terms. It leaves out
        /// AlreadyCorrect, Removed and the other counters.
        /// </summary>
        public int ChangedRegionCount
        {
            get { return AssignedRightHalfAssemblyCount + AssignedLeftHalfAssemblyCount + RoadEdgeTargetAssignedRegionCount + OutsideRoadTargetAssignedRegionCount + RegionTransitionFrequencyAddedCount; }
        }

        public void AddMessage(string message)
        {
            // Null, empty and whitespace-only messages are dropped without a trace.
            if (string.IsNullOrWhiteSpace(message)) return;
            // Once 25 messages are stored, later ones are discarded and nothing counts them, so
            // the report does not show that any were cut. Duplicate messages are kept.
            if (_messages.Count < 25) _messages.Add(message);
        }

        /// <summary>
        /// The flag only chooses the opening scope line, either the selected fillets or all fillets
        /// in the drawing. Every other line is written in a fixed order that does not follow the
        /// order of the properties.
        /// </summary>
        public string BuildMessage(bool onlySelectedFillets)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(onlySelectedFillets ? "İşlem kapsamı: seçilen fillet güzergahları" : "İşlem kapsamı: çizimdeki tüm fillet güzergahları");
            builder.AppendLine();
            builder.AppendLine("Kalan sağ taraf için tipkesit: " + (RightHalfAssemblyName ?? string.Empty));
            builder.AppendLine("Kalan sol taraf için tipkesit: " + (LeftHalfAssemblyName ?? string.Empty));
            builder.AppendLine("Taranan koridor: " + ScannedCorridorCount);
            builder.AppendLine("Eşleşen yol koridoru: " + MatchingCorridorCount);
            builder.AppendLine("Eşleşen yol baseline'ı: " + MatchingBaselineCount);
            builder.AppendLine("Bulunan fillet güzergahı: " + FoundFilletCount);
            builder.AppendLine("Kullanılabilir fillet güzergahı: " + UsableFilletCount);
            builder.AppendLine("Hesaplanan yol-filleti etki aralığı: " + InfluenceCount);
            builder.AppendLine();
            builder.AppendLine("İncelenen region: " + ScannedRegionCount);
            builder.AppendLine("Fillet etkisi olmayan, tam yol olarak korunan/hedeflenen: " + ZeroFilletRegionCount);
            builder.AppendLine("Tek fillet etkisindeki region: " + SingleFilletRegionCount);
            builder.AppendLine("İki veya daha fazla fillet etkisindeki region: " + MultiFilletRegionCount);
            builder.AppendLine("Sağ yarım yol tipkesiti atanan: " + AssignedRightHalfAssemblyCount);
            builder.AppendLine("Sol yarım yol tipkesiti atanan: " + AssignedLeftHalfAssemblyCount);
            builder.AppendLine("Tipkesiti zaten doğru olduğu için değişmeyen: " + AlreadyCorrectAssemblyCount);
            builder.AppendLine("Kavşak yarım yol region'larında yol kenarına hedeflenen: " + RoadEdgeTargetAssignedRegionCount);
            builder.AppendLine("Kavşak dışı tam yol region'larında iki yana hedeflenen: " + OutsideRoadTargetAssignedRegionCount);
            builder.AppendLine("Kavşak dışı tam yol için atanan yatay hedef alanı: " + OutsideRoadTargetSlotCount);
            builder.AppendLine("Kavşak dışı tam yolda eksik sağ/sol kenar: " + OutsideRoadMissingSideEdgeCount);
            builder.AppendLine("Parçalı yol kenarı hedeflenen region: " + FragmentedRoadEdgeRegionCount);
            builder.AppendLine("Regionlara atanan toplam yol kenarı polyline parçası: " + FragmentedRoadEdgeTargetObjectCount);
            builder.AppendLine("Region başı/sonu +0.005/-0.005 eklenen frekans: " + RegionTransitionFrequencyAddedCount);
            builder.AppendLine("Geçiş frekansı zaten bulunan: " + RegionTransitionFrequencyAlreadyExistsCount);
            builder.AppendLine("Geçiş frekansı için çok kısa region: " + RegionTransitionFrequencySkippedShortRegionCount);
            builder.AppendLine("Eklenemeyen geçiş frekansı: " + RegionTransitionFrequencyFailedCount);
            // This note and the rule paragraphs below are fixed text, printed whatever the
            // counters hold.
            builder.AppendLine("Not: Hedeflenen region'larda Baseline ve Region NeedsProcessing=true yapılarak corridor rebuild'i zorlanır.");
            builder.AppendLine("Atanan yatay genişlik hedef alanı: " + RoadEdgeTargetSlotCount);
            builder.AppendLine("Yol kenarı hedefi zaten doğru olan: " + RoadEdgeTargetAlreadyCorrectCount);
            builder.AppendLine("Yol kenarı hedefi bulunamayan region: " + MissingRoadEdgeTargetCount);
            builder.AppendLine("Offset/Width hedef alanı bulunmayan region: " + MissingOffsetTargetSlotCount);
            builder.AppendLine("Yol kenarı hedef uyarısı: " + RoadEdgeTargetWarningCount);
            builder.AppendLine("Geometri kontrolünden geçmeyen XData hedefi: " + RejectedXDataRoadEdgeTargetCount);
            builder.AppendLine("Birden fazla benzer aday bulunduğu için hedeflenmeyen: " + AmbiguousRoadEdgeTargetCount);
            builder.AppendLine("Yanlış/eski yatay hedefi temizlenen region: " + ClearedInvalidRoadEdgeTargetRegionCount);
            builder.AppendLine("Güvenilir yol kenarı bulunamadığı için nominal genişliği korunan: " + NominalWidthPreservedRegionCount);
            builder.AppendLine("Kavşak merkezini boş bırakmak için silinen region: " + RemovedRegionCount);
            builder.AppendLine("1. adım sınırları eksik olduğu için atlanan baseline: " + MissingBoundaryBaselineCount);
            builder.AppendLine("Fillet tarafı belirlenemediği için atlanan region: " + UnknownSideRegionCount);
            builder.AppendLine("Yeniden oluşturulan koridor: " + RebuiltCorridorCount);
            builder.AppendLine("Hatalı: " + ErrorCount);
            builder.AppendLine();
            // The stated rule (keep regions with zero fillets, use the opposite half assembly for
            // one fillet, remove regions with two or more) and the 0.005 m offsets in the next
            // line are only text. Nothing in this class ties them to the values the processing
            // actually uses.
            builder.AppendLine("Kural: 0 fillet etkili region korunur; sağ ve sol yatay hedef slotlarına yalnız kendi tarafındaki, o region kilometre aralığıyla örtüşen yol kenarı polyline parçası/parçaları atanır. 1 fillet etkili region'da filletin kapladığı tarafın karşısındaki yarım yol tipkesiti kullanılır ve region içindeki kalan yol kenarı parçası/parçaları hedeflenir. 2 veya daha fazla fillet etkili region silinerek kavşak merkezi yalnız fillet koridoruna bırakılır.");
            builder.AppendLine("Ayrıca kalan tüm yol region'larında başlangıçtan 0.005 m sonra ve bitişten 0.005 m önce zorunlu frekans eklenir; böylece region geçişlerinde 25 m gibi seyrek varsayılan interval nedeniyle oluşan velevli görüntü azaltılır.");

            // The warning section and its heading appear only when at least one message was
            // stored. Messages are listed in the order they were added.
            if (_messages.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("İlk uyarı/hatalar:");
                foreach (string message in _messages) builder.AppendLine("• " + message);
            }

            // The result ends with a line break because every line is added with AppendLine.
            return builder.ToString();
        }

        /// <summary>
        /// The list is never cleared, so calling BuildMessage again repeats the same messages.
        /// Adding more messages to the same instance keeps filling toward the shared limit of 25.
        /// </summary>
        private readonly List<string> _messages = new List<string>();
    }
}
