/*
 * Holds the settings and the reporting state for a corridor-building step.
 * FilletIntersectionCorridorOptions carries an assembly id, a target mapping, a style id, name
 * prefixes, tolerances and switches, with defaults set in its constructor.
 * FilletIntersectionCorridorResult collects counters plus capped lists of created corridors and
 * warnings, and BuildMessage turns them into a multi-line summary for the user.
 * FilletExistingTargetRefreshResult holds only counters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using AcadPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using CivilAlignment = Autodesk.Civil.DatabaseServices.Alignment;
using CivilCorridor = Autodesk.Civil.DatabaseServices.Corridor;
using CivilDocument = Autodesk.Civil.ApplicationServices.CivilDocument;
using CivilPolylineOptions = Autodesk.Civil.DatabaseServices.PolylineOptions;
using CivilSubassembly = Autodesk.Civil.DatabaseServices.Subassembly;

namespace _valmeTia
{
    /// <summary>
    /// AssemblyId, TargetMapping and CorridorStyleId have no default: the ids stay ObjectId.Null
    /// and the mapping stays null until the caller sets them.
    /// </summary>
    internal sealed class FilletIntersectionCorridorOptions
    {
        public ObjectId AssemblyId { get; set; }
        public KavsakTargetMapping TargetMapping { get; set; }

        public ObjectId CorridorStyleId { get; set; }

        public string CorridorNamePrefix { get; set; }
        public string BaselineNamePrefix { get; set; }
        public string RegionNamePrefix { get; set; }

        public double IntersectionGroupingTolerance { get; set; }

        public double StationTolerance { get; set; }

        public double RegularFrequencyInterval { get; set; }

        public bool SetMultipleTargetOptionToNearest { get; set; }

        /// <summary>
        /// Aynı kavşak daha önce bu özelliklerle üretilmişse mükerrer baseline/region eklenmez.
        /// </summary>
        public bool SkipPreviouslyGeneratedIntersections { get; set; }

        /// <summary>
        /// Both switches start as true, so a caller must turn them off explicitly. The three
        /// prefixes give names such as BL_ and RG_ followed by whatever the consumer appends.
        /// </summary>
        public FilletIntersectionCorridorOptions()
        {
            CorridorNamePrefix = "KVS_KAVSAK_";
            BaselineNamePrefix = "BL_";
            RegionNamePrefix = "RG_";
            IntersectionGroupingTolerance = 5.0;
            StationTolerance = 0.001;
            RegularFrequencyInterval = 1.0;
            SetMultipleTargetOptionToNearest = true;
            SkipPreviouslyGeneratedIntersections = true;
        }
    }

    /// <summary>
    /// Every counter starts at zero and is increased by the caller. Only the two lists have logic
    /// of their own.
    /// </summary>
    internal sealed class FilletIntersectionCorridorResult
    {
        public int FoundFilletAlignmentCount { get; set; }
        public int UsableFilletAlignmentCount { get; set; }
        public int IntersectionGroupCount { get; set; }
        public int CreatedCorridorCount { get; set; }
        public int CreatedBaselineCount { get; set; }
        public int CreatedRegionCount { get; set; }
        public int HorizontalTargetSlotCount { get; set; }
        public int ElevationTargetSlotCount { get; set; }
        public int LegacyAlignmentTargetSlotCount { get; set; }
        public int LegacyProfileTargetSlotCount { get; set; }
        public int AddedRegularFrequencyCount { get; set; }
        public int SkippedExistingRegularFrequencyCount { get; set; }
        public int FailedRegularFrequencyCount { get; set; }
        public int AddedIntersectionFrequencyCount { get; set; }
        public int ClampedIntersectionFrequencyCount { get; set; }
        public int ExistingIntersectionSkippedCount { get; set; }
        public int MissingFilletProfileCount { get; set; }
        public int MissingRoadProfileCount { get; set; }
        public int MissingRoadConnectionCount { get; set; }
        public int InvalidCoreRangeCount { get; set; }
        public int TargetWarningCount { get; set; }
        public int FailedCount { get; set; }
        public double RegularFrequencyIntervalForMessage { get; set; }

        /// <summary>
        /// At most 24 messages and 14 created entries are kept. Further entries are dropped
        /// silently while the counters keep counting.
        /// </summary>
        private readonly List<string> _messages = new List<string>();
        private readonly List<string> _created = new List<string>();

        /// <summary>
        /// A blank message is ignored and does not use up one of the 24 slots.
        /// </summary>
        public void AddMessage(string message)
        {
            if (_messages.Count < 24 && !string.IsNullOrWhiteSpace(message))
                _messages.Add(message);
        }

        /// <summary>
        /// For example, corridor K1 on roads A and B with 3 baselines gives "K1 | A + B | Baseline:
        /// 3".
        /// </summary>
        public void AddCreated(string corridorName, string roadAName, string roadBName, int baselineCount)
        {
            if (_created.Count >= 14)
                return;
            _created.Add(corridorName + " | " + roadAName + " + " + roadBName + " | Baseline: " + baselineCount.ToString());
        }

        /// <summary>
        /// The lines are appended in a fixed order, and every counter line is printed even when it
        /// is zero. The interval uses two decimals in the current culture, so 1.0 shows as 1.00 or
        /// 1,00 depending on the culture.
        /// </summary>
        public string BuildMessage(bool onlySelectedFillets, string assemblyName)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(onlySelectedFillets
                ? "İşlem kapsamı: listeden seçili fillet güzergahları"
                : "İşlem kapsamı: çizimdeki tüm fillet güzergahları");
            sb.AppendLine("Seçilen yarım tipkesit: " + assemblyName);
            sb.AppendLine("Düzenli frekans aralığı: " + RegularFrequencyIntervalForMessage.ToString("F2", CultureInfo.CurrentCulture) + " m");
            sb.AppendLine();
            sb.AppendLine("Bulunan fillet güzergahı: " + FoundFilletAlignmentCount.ToString());
            sb.AppendLine("Koridor için kullanılabilir fillet: " + UsableFilletAlignmentCount.ToString());
            sb.AppendLine("Belirlenen bağımsız kavşak: " + IntersectionGroupCount.ToString());
            sb.AppendLine("Oluşturulan kavşak koridoru: " + CreatedCorridorCount.ToString());
            sb.AppendLine("Oluşturulan baseline: " + CreatedBaselineCount.ToString());
            sb.AppendLine("Oluşturulan region: " + CreatedRegionCount.ToString());
            sb.AppendLine("Atanan çoklu yatay hedef alanı: " + HorizontalTargetSlotCount.ToString());
            sb.AppendLine("Atanan çoklu kot hedef alanı: " + ElevationTargetSlotCount.ToString());
            sb.AppendLine("Atanan eski tip alignment hedef alanı: " + LegacyAlignmentTargetSlotCount.ToString());
            sb.AppendLine("Atanan eski tip profil hedef alanı: " + LegacyProfileTargetSlotCount.ToString());
            sb.AppendLine("Eklenen düzenli ara frekans: " + AddedRegularFrequencyCount.ToString());
            sb.AppendLine("Zaten bulunduğu için atlanan ara frekans: " + SkippedExistingRegularFrequencyCount.ToString());
            sb.AppendLine("Eklenemeyen düzenli ara frekans: " + FailedRegularFrequencyCount.ToString());
            sb.AppendLine("Eklenen eksen kesişim frekansı: " + AddedIntersectionFrequencyCount.ToString());
            sb.AppendLine("Region içine sınırlandırılan frekans: " + ClampedIntersectionFrequencyCount.ToString());
            sb.AppendLine("Önceden üretilmiş olduğu için atlanan kavşak: " + ExistingIntersectionSkippedCount.ToString());
            sb.AppendLine("Fillet profili eksik: " + MissingFilletProfileCount.ToString());
            sb.AppendLine("Bağlanan yol profili eksik: " + MissingRoadProfileCount.ToString());
            sb.AppendLine("Yol bağlantısı eksik: " + MissingRoadConnectionCount.ToString());
            sb.AppendLine("Geçersiz fillet region aralığı: " + InvalidCoreRangeCount.ToString());
            sb.AppendLine("Hedef tanımı uyarısı: " + TargetWarningCount.ToString());
            sb.AppendLine("Hatalı: " + FailedCount.ToString());
            sb.AppendLine();
            // These four closing lines are always appended, whatever the counters show, so they do
            // not reflect this run's outcome.
            sb.AppendLine("Her kavşak ayrı koridor olarak oluşturuldu. Her fillet güzergahı kendi baseline ve region'ına sahiptir.");
            sb.AppendLine("Region başlangıç-bitişleri, fillet hedef polyline'ının yol kenarlarındaki taşma bölümleri hariç tutularak ayarlandı.");
            sb.AppendLine("Offset hedeflerine iki yol ekseni, elevation hedeflerine iki yol koridorunda kullanılan profil atandı.");
            sb.AppendLine("İki yol ekseninin kesişim/uzantı kesişim noktasının fillet güzergahındaki izdüşümüne zorunlu frekans eklendi.");

            // The created and warning sections appear only when their lists are non-empty.
            if (_created.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("İlk oluşturulan kavşak koridorları:");
                foreach (string s in _created)
                    sb.AppendLine("• " + s);
            }

            if (_messages.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("İlk uyarı/hatalar:");
                foreach (string s in _messages)
                    sb.AppendLine("• " + s);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Counters only, with no behavior. Each starts at zero until a caller sets it.
    /// </summary>
    internal sealed class FilletExistingTargetRefreshResult
    {
        public int CorridorCount { get; set; }
        public int RegionCount { get; set; }
        public int HorizontalAssignedCount { get; set; }
        public int ElevationAssignedCount { get; set; }

        public int RebuiltCorridorCount { get; set; }
        public int WarningCount { get; set; }
        public int MissingFilletDefinitionCount { get; set; }
    }
}
