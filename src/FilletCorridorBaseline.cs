/*
 * Holds the data for fillet alignment and linear profile work, with no geometry or database work
 * of its own. A definition ties one fillet alignment and its profile to the alignments and
 * profiles of two roads, and also keeps a core station range and intersection data. A group
 * collects the definitions that share one intersection and can reset its point to the average of
 * theirs. An options object carries the defaults for profile generation. A result object counts
 * outcomes, keeps a capped list of notes and formats them into a report.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Tek fillet güzergahının RoadA ve RoadB güzergahlarına bağlı referans tanımıdır.
    /// </summary>
    internal sealed class FilletCorridorBaselineDefinition
    {
        /// <summary>
        /// Each referenced object is kept as an ObjectId, a handle string and a name, all set on
        /// their own; nothing here checks that the three agree.
        /// </summary>
        public ObjectId AlignmentId { get; set; }
        public string AlignmentHandle { get; set; }
        public string AlignmentName { get; set; }
        public ObjectId FilletProfileId { get; set; }
        public string FilletProfileHandle { get; set; }
        public string FilletProfileName { get; set; }
        public ObjectId RoadAAlignmentId { get; set; }
        public string RoadAAlignmentHandle { get; set; }
        public string RoadAAlignmentName { get; set; }
        public ObjectId RoadAProfileId { get; set; }
        public ObjectId RoadBAlignmentId { get; set; }
        public string RoadBAlignmentHandle { get; set; }
        public string RoadBAlignmentName { get; set; }
        public ObjectId RoadBProfileId { get; set; }
        /// <summary>
        /// The class does not check that start comes before end or that these stations lie on the
        /// alignment.
        /// </summary>
        public double CoreStartStation { get; set; }
        public double CoreEndStation { get; set; }
        public Point3d RoadIntersectionPoint { get; set; }
        public Point3d CoreMidPoint { get; set; }
        public double IntersectionStationOnFillet { get; set; }
        /// <summary>
        /// This flag and the next are only recorded here; whoever fills the definition decides when
        /// they are true.
        /// </summary>
        public bool IntersectionFrequencyWasClamped { get; set; }
        public bool UsedExtendedRoadIntersection { get; set; }
    }

    /// <summary>
    /// Aynı kavşak noktasına bakan tüm filletleri tutan gruptur.
    /// </summary>
    internal sealed class FilletIntersectionGroup
    {
        /// <summary>
        /// The class sets no format or uniqueness for either key string.
        /// </summary>
        public string Key { get; set; }
        public string RoadPairKey { get; set; }
        public string RoadAHandle { get; set; }
        public string RoadAName { get; set; }
        public string RoadBHandle { get; set; }
        public string RoadBName { get; set; }
        public Point3d IntersectionPoint { get; set; }
        /// <summary>
        /// The private setter stops the list from being replaced, but callers can still add and
        /// remove items; the constructor makes sure it is never null.
        /// </summary>
        public List<FilletCorridorBaselineDefinition> Fillets { get; private set; }

        public FilletIntersectionGroup()
        {
            Fillets = new List<FilletCorridorBaselineDefinition>();
        }

        /// <summary>
        /// With names "A" and "B" and a point at (10.456, 3), this gives "A + B @ 10.46, 3.00".
        /// ToString("F2") follows the current culture, so the decimal separator can be a comma.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return RoadAName + " + " + RoadBName + " @ " +
                    IntersectionPoint.X.ToString("F2") + ", " +
                    IntersectionPoint.Y.ToString("F2");
            }
        }

        /// <summary>
        /// The point is not updated by itself when Fillets changes, so call this after editing the
        /// list.
        /// </summary>
        public void RecalculateIntersectionPoint()
        {
            // When the list is empty this returns early, which avoids a division by zero and keeps
            // the old IntersectionPoint.
            if (Fillets.Count == 0) return;
            double x = 0.0;
            double y = 0.0;
            foreach (FilletCorridorBaselineDefinition definition in Fillets)
            {
                x += definition.RoadIntersectionPoint.X;
                y += definition.RoadIntersectionPoint.Y;
            }
            // X and Y are averaged and Z is set to zero. For example, fillet points (0,0) and
            // (10,4) give (5,2,0).
            IntersectionPoint = new Point3d(x / Fillets.Count, y / Fillets.Count, 0.0);
        }
    }

    /// <summary>
    /// Ana fillet profil üretim parametreleri.
    /// </summary>
    internal sealed class FilletLinearProfileOptions
    {
        public ObjectId ProfileStyleId { get; set; }
        public ObjectId ProfileLabelSetId { get; set; }
        public string ProfileNamePrefix { get; set; }
        public double MaximumBaselineOffset { get; set; }
        public double MaximumDirectionDifferenceDegrees { get; set; }
        public double SurfaceBoundaryProbeDistance { get; set; }
        public bool PreferDifferentRoadAlignments { get; set; }
        public double SourceEdgeCoincidenceTolerance { get; set; }
        public double MinimumProfileSegmentLength { get; set; }

        /// <summary>
        /// ProfileStyleId and ProfileLabelSetId are not set here, so they keep the default ObjectId
        /// value.
        /// </summary>
        public FilletLinearProfileOptions()
        {
            ProfileNamePrefix = "KVS_FILLET_PROFIL_";
            MaximumBaselineOffset = 100.0;
            // Given in degrees, as the property name says.
            MaximumDirectionDifferenceDegrees = 40.0;
            SurfaceBoundaryProbeDistance = 0.25;
            PreferDifferentRoadAlignments = true;
            SourceEdgeCoincidenceTolerance = 0.02;
            MinimumProfileSegmentLength = 0.001;
        }
    }

    internal sealed class FilletLinearProfileResult
    {
        /// <summary>
        /// Both lists are capped so the report stays short: 18 messages and 12 mappings.
        /// </summary>
        private readonly List<string> _messages = new List<string>();
        private readonly List<string> _mappings = new List<string>();
        /// <summary>
        /// The counters are plain public properties; callers increment them, and nothing checks
        /// that they add up.
        /// </summary>
        public int CorridorCount { get; set; }
        public int UsableFirstSurfaceCount { get; set; }
        public int FilletAlignmentCount { get; set; }
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int ExistingUnchangedCount { get; set; }
        public int NoSourceTargetCount { get; set; }
        public int NoStartSurfaceCount { get; set; }
        public int NoEndSurfaceCount { get; set; }
        public int SameRoadFallbackCount { get; set; }
        public int StartSurfaceBreakPointCount { get; set; }
        public int EndSurfaceBreakPointCount { get; set; }
        public int CompositeProfilePointCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }

        public void AddMessage(string message)
        {
            // Only the first 18 messages that are not blank are kept; later ones are dropped
            // without any signal.
            if (_messages.Count < 18 && !string.IsNullOrWhiteSpace(message)) _messages.Add(message);
        }

        public void AddMapping(string alignmentName, string profileName, EndpointSurfaceMatch start, EndpointSurfaceMatch end)
        {
            // Once 12 mappings are stored, further calls do nothing.
            if (_mappings.Count >= 12) return;
            // Each line reads alignment → profile, then the start corridor/surface with its
            // elevation to three decimals, then the same for the end.
            _mappings.Add(alignmentName + " → " + profileName +
                " | " + start.CorridorName + "/" + start.SurfaceName +
                " (" + start.Elevation.ToString("F3") + ") → " +
                end.CorridorName + "/" + end.SurfaceName + " (" + end.Elevation.ToString("F3") + ")");
        }

        /// <summary>
        /// The flag only picks the first line, which states the scope. The counters follow in a
        /// fixed order, and then the lists.
        /// </summary>
        public string BuildMessage(bool onlySelectedAlignments)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.AppendLine(onlySelectedAlignments ? "İşlem kapsamı: listeden seçili fillet güzergahları" : "İşlem kapsamı: çizimdeki tüm fillet güzergahları");
            builder.AppendLine();
            builder.AppendLine("Bulunan koridor: " + CorridorCount);
            builder.AppendLine("İlk yüzeyi kullanılabilen koridor: " + UsableFirstSurfaceCount);
            builder.AppendLine("İşlenen fillet güzergahı: " + FilletAlignmentCount);
            builder.AppendLine("Oluşturulan lineer profil: " + CreatedCount);
            builder.AppendLine("Güncellenen lineer profil: " + UpdatedCount);
            builder.AppendLine("Değişiklik gerektirmeyen: " + ExistingUnchangedCount);
            builder.AppendLine("Kaynak hedef polyline bulunamayan: " + NoSourceTargetCount);
            builder.AppendLine("Başlangıç yüzeyi bulunamayan: " + NoStartSurfaceCount);
            builder.AppendLine("Bitiş yüzeyi bulunamayan: " + NoEndSurfaceCount);
            builder.AppendLine("Aynı yol eşleşmesiyle devam edilen: " + SameRoadFallbackCount);
            builder.AppendLine("Başlangıç yüzeyinden alınan kırık noktası: " + StartSurfaceBreakPointCount);
            builder.AppendLine("Bitiş yüzeyinden alınan kırık noktası: " + EndSurfaceBreakPointCount);
            builder.AppendLine("Profillerde kullanılan toplam nokta: " + CompositeProfilePointCount);
            builder.AppendLine("Atlanan: " + SkippedCount);
            builder.AppendLine("Hatalı: " + FailedCount);
            builder.AppendLine();
            // These rule lines are fixed text and are not built from any option value.
            builder.AppendLine("Yüzey seçim kuralı: Her koridorda tanımlı ilk yüzey.");
            builder.AppendLine("Yüzey adı dikkate alınmaz; KIRMIZI adına bağlı değildir.");
            builder.AppendLine("Profil: Başlangıç ve bitişte yol yüzeyinin TIN kırıklarını aynen takip eder; iki yol yüzeyi arasını lineer bağlar.");
            // The mapping and message sections are printed only when they have entries, so an
            // empty run shows just the counters and the rules.
            if (_mappings.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("İlk profil eşleşmeleri:");
                foreach (string item in _mappings) builder.AppendLine("• " + item);
            }
            if (_messages.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("İlk uyarı/hatalar:");
                foreach (string item in _messages) builder.AppendLine("• " + item);
            }
            return builder.ToString();
        }
    }
}
