/*
 * Holds the data carriers and the result accumulator for a fillet command working against Civil 3D
 * corridors, surfaces and profiles. Profile points, composite profile definitions, road/surface
 * candidates and endpoint matches are plain property bags with no behavior. AutomaticFilletOptions
 * supplies default settings from its constructor. AutomaticFilletCreationResult collects counters,
 * de-duplicated target ids and a capped list of warnings, then formats them into one multi-line
 * Turkish report.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using ColorApp = Autodesk.AutoCAD.Colors.Color;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace _valmeTia
{
    internal sealed class FilletProfilePoint
    {
        public double Station { get; set; }
        public double Elevation { get; set; }
    }

    /// <summary>
    /// The constructor seeds Points with an empty list and Signature with a non-null string, so
    /// callers can append points and read Signature without null checks.
    /// </summary>
    internal sealed class FilletCompositeProfileDefinition
    {
        public FilletCompositeProfileDefinition()
        {
            Points = new List<FilletProfilePoint>();
            Signature = string.Empty;
        }

        public List<FilletProfilePoint> Points { get; set; }
        /// <summary>
        /// These four values sit beside Points and are not checked against it; anything that sets
        /// them must keep them consistent with the list.
        /// </summary>
        public int StartSurfacePointCount { get; set; }
        public int EndSurfacePointCount { get; set; }
        public double StartSurfaceEndStation { get; set; }
        public double EndSurfaceStartStation { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>
    /// Unlike EndpointSurfaceMatch, this candidate also carries the live Baseline and Surface
    /// objects alongside their ids, handles and names.
    /// </summary>
    internal sealed class RoadSurfaceCandidate
    {
        public ObjectId CorridorId { get; set; }
        public string CorridorHandle { get; set; }
        public string CorridorName { get; set; }
        public Baseline Baseline { get; set; }
        public string BaselineName { get; set; }
        public ObjectId RoadAlignmentId { get; set; }
        public string RoadAlignmentHandle { get; set; }
        public string RoadAlignmentName { get; set; }
        public ObjectId SurfaceId { get; set; }
        public string SurfaceHandle { get; set; }
        public string SurfaceName { get; set; }
        public string CorridorSurfaceName { get; set; }
        public Surface Surface { get; set; }
    }

    /// <summary>
    /// Holds identifiers and names only, with no live Civil objects. It adds station, offset,
    /// direction difference, elevation, sample point, probe distance and a Score for comparing
    /// matches.
    /// </summary>
    internal sealed class EndpointSurfaceMatch
    {
        public ObjectId CorridorId { get; set; }
        public string CorridorHandle { get; set; }
        public string CorridorName { get; set; }
        public string BaselineName { get; set; }
        public ObjectId RoadAlignmentId { get; set; }
        public string RoadAlignmentHandle { get; set; }
        public string RoadAlignmentName { get; set; }
        public ObjectId SurfaceId { get; set; }
        public string SurfaceHandle { get; set; }
        public string SurfaceName { get; set; }
        public string CorridorSurfaceName { get; set; }
        public double StationOnRoadAlignment { get; set; }
        public double OffsetFromRoadAlignment { get; set; }
        public double DirectionDifferenceDegrees { get; set; }
        public double Elevation { get; set; }
        public Point3d SampledPoint { get; set; }
        public double ProbeDistance { get; set; }
        public double Score { get; set; }
    }

    internal sealed class AutomaticFilletOptions
    {
        public double NarrowAngleRadius { get; set; }
        public double WideAngleRadius { get; set; }
        public double AngleSplitDegrees { get; set; }
        public double ParallelDirectionToleranceDegrees { get; set; }
        public double MaximumRoadWidth { get; set; }
        public double ExtensionLength { get; set; }
        public string OutputLayerName { get; set; }
        public short OutputLayerColorIndex { get; set; }
        public bool ReduceRadiusToFit { get; set; }

        /// <summary>
        /// A bare instance is usable as is: 8 and 15 for the two radii, a 90-degree split, 5-degree
        /// parallel tolerance, 40 maximum road width, 2 extension length, and radius reduction
        /// enabled.
        /// </summary>
        public AutomaticFilletOptions()
        {
            NarrowAngleRadius = 8.0;
            WideAngleRadius = 15.0;
            AngleSplitDegrees = 90.0;
            ParallelDirectionToleranceDegrees = 5.0;
            MaximumRoadWidth = 40.0;
            ExtensionLength = 2.0;
            OutputLayerName = "1E1_KAVSAK_TARGET";
            OutputLayerColorIndex = 6;
            ReduceRadiusToFit = true;
        }
    }

    internal sealed class AutomaticFilletCreationResult
    {
        /// <summary>
        /// Stays free of duplicates because AddTarget is the only code here that adds to it.
        /// </summary>
        private readonly List<ObjectId> _targetIds = new List<ObjectId>();
        private readonly List<string> _messages = new List<string>();

        public int StraightEdgeCount { get; set; }
        public int RoadPairCount { get; set; }
        public int CreatedCount { get; set; }
        public int ExistingCount { get; set; }
        public int ReducedRadiusCount { get; set; }
        public int CounterClockwiseNormalizedCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }
        /// <summary>
        /// AsReadOnly wraps the list without copying it, so callers see targets added later but
        /// cannot modify the list themselves.
        /// </summary>
        public IList<ObjectId> TargetIds => _targetIds.AsReadOnly();

        public void AddTarget(ObjectId id)
        {
            // Null ids, invalid ids and ids already present are dropped silently. Contains is a
            // linear scan, so each add costs time proportional to the number of targets already
            // stored.
            if (!id.IsNull && id.IsValid && !_targetIds.Contains(id))
                _targetIds.Add(id);
        }

        public void AddMessage(string message)
        {
            // At most 15 warnings are kept, and later ones are discarded without notice. Null or
            // whitespace messages are rejected before the cap check, so they never use up a slot.
            if (_messages.Count < 15 && !string.IsNullOrWhiteSpace(message))
                _messages.Add(message);
        }

        /// <summary>
        /// Always emits the eight counter lines in a fixed order, with each count appended by
        /// string concatenation.
        /// </summary>
        public string BuildMessage()
        {
            var message = new System.Text.StringBuilder();
            message.AppendLine("Kullanılabilir lokal yol kenarı parçası: " + StraightEdgeCount);
            message.AppendLine("Eşleştirilen lokal karşı-kenar çifti: " + RoadPairCount);
            message.AppendLine("Oluşturulan eksik fillet hedefi: " + CreatedCount);
            message.AppendLine("Önceden bulunan hedef: " + ExistingCount);
            message.AppendLine("Sığması için yarıçapı küçültülen: " + ReducedRadiusCount);
            message.AppendLine("Saat yönünün tersine normalize edilen: " + CounterClockwiseNormalizedCount);
            message.AppendLine("Atlanan köşe: " + SkippedCount);
            message.AppendLine("Oluşturulamayan: " + FailedCount);

            // The warnings heading and its bullet lines are left out entirely when no message was
            // accepted.
            if (_messages.Count > 0)
            {
                message.AppendLine();
                message.AppendLine("İlk uyarılar:");
                foreach (var item in _messages)
                    message.AppendLine("• " + item);
            }

            return message.ToString();
        }
    }
}
