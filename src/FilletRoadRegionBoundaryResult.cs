/*
 * Collects the counters and a capped list of warning texts gathered while fillet-connected road
 * corridors are split into regions, and turns them into a multi-line report. The service fills the
 * counters and calls AddMessage as it works. BuildMessage is called afterwards to format
 * everything, with the stored messages appended last.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace _valmeTia
{
    /// <summary>
    /// Fillet güzergahlarının bağlandığı mevcut yol güzergahlarını koridor baseline'larında bölme sonucu.
    /// </summary>
    internal sealed class FilletRoadRegionBoundaryResult
    {
        /// <summary>
        /// Only the first 20 non-blank messages are kept. Any later ones are dropped without
        /// notice, while the counters keep counting.
        /// </summary>
        private const int MaximumReportMessageCount = 20;

        /// <summary>
        /// Holds the kept messages in arrival order, which is also the order BuildMessage prints
        /// them in.
        /// </summary>
        private readonly List<string> _messages = new List<string>();

        /// <summary>
        /// The counters are plain settable integers that start at zero. Nothing here checks them
        /// against each other, so each one's meaning comes only from where the service increments
        /// it.
        /// </summary>
        public int ScannedCorridorCount { get; set; }
        public int MatchingCorridorCount { get; set; }
        public int FoundFilletAlignmentCount { get; set; }
        public int UsableFilletAlignmentCount { get; set; }
        public int CalculatedProjectionCount { get; set; }
        public int MatchingCorridorBaselineCount { get; set; }
        public int UniqueSplitStationCount { get; set; }
        public int CreatedRegionBoundaryCount { get; set; }
        public int AlreadyExistingBoundaryCount { get; set; }
        public int StationOutsideRegionCount { get; set; }
        public int TooCloseToBoundaryCount { get; set; }
        public int MissingRoadConnectionCount { get; set; }
        public int MissingCorridorBaselineCount { get; set; }
        public int RebuiltCorridorCount { get; set; }
        public int ErrorCount { get; set; }

        /// <summary>
        /// Null, blank and whitespace-only messages are ignored and do not use up any of the capped
        /// slots.
        /// </summary>
        public void AddMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            if (_messages.Count < MaximumReportMessageCount) _messages.Add(message);
        }

        /// <summary>
        /// Writes the scope line chosen by onlySelectedFillets, then one labelled line per counter,
        /// then two fixed closing sentences. Only when messages exist does it add a heading
        /// followed by each message prefixed with a bullet.
        /// </summary>
        public string BuildMessage(bool onlySelectedFillets)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(onlySelectedFillets ? "İşlem kapsamı: seçilen fillet güzergahları" : "İşlem kapsamı: çizimdeki tüm fillet güzergahları");
            builder.AppendLine("Taranan koridor: " + ScannedCorridorCount.ToString());
            builder.AppendLine("Bağlanan yol güzergahı bulunan koridor: " + MatchingCorridorCount.ToString());
            builder.AppendLine();
            builder.AppendLine("Bulunan fillet güzergahı: " + FoundFilletAlignmentCount.ToString());
            builder.AppendLine("Kullanılabilir fillet güzergahı: " + UsableFilletAlignmentCount.ToString());
            builder.AppendLine("Hesaplanan dik izdüşüm kilometresi: " + CalculatedProjectionCount.ToString());
            builder.AppendLine("Eşleşen koridor baseline'ı: " + MatchingCorridorBaselineCount.ToString());
            builder.AppendLine("Tekil region sınır kilometresi: " + UniqueSplitStationCount.ToString());
            builder.AppendLine("Oluşturulan yeni region sınırı: " + CreatedRegionBoundaryCount.ToString());
            builder.AppendLine("Zaten region sınırı olduğu için atlanan: " + AlreadyExistingBoundaryCount.ToString());
            builder.AppendLine("Herhangi bir region içinde bulunmayan kilometre: " + StationOutsideRegionCount.ToString());
            builder.AppendLine("Civil 3D sınırına çok yakın olduğu için atlanan: " + TooCloseToBoundaryCount.ToString());
            builder.AppendLine("Bağlantı yolu bilgisi eksik fillet: " + MissingRoadConnectionCount.ToString());
            builder.AppendLine("Hiçbir koridorda eşleşen baseline bulunamayan yol: " + MissingCorridorBaselineCount.ToString());
            builder.AppendLine("Yeniden oluşturulan koridor: " + RebuiltCorridorCount.ToString());
            builder.AppendLine("Hatalı: " + ErrorCount.ToString());
            builder.AppendLine();
            builder.AppendLine("Bu aşamada filletlerin bağlandığı bütün mevcut yol koridorlarının region'ları, fillet çekirdeğinin yol tarafındaki başlangıç/son noktalarının yol güzergahına dik izdüşüm kilometrelerinde bölünmüştür.");
            builder.AppendLine("Hiçbir region silinmemiş, kapatılmamış, pasif edilmemiş; assembly, hedef, profil, frekans ve yol genişliği değiştirilmemiştir.");
            // The warnings block is skipped entirely when nothing was recorded, so a run without
            // messages ends with the fixed closing sentences.
            if (_messages.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("İlk uyarı/hatalar:");
                foreach (string message in _messages) builder.AppendLine("• " + message);
            }
            return builder.ToString();
        }
    }
}
