/*
 * Turns import rows and a keep-or-drop decision history into graded rows plus one aggregate per
 * series. Calculate checks the inputs, keeps only the last decision for each source line and
 * builds one quality row per import row. It then groups the rows that have a position and a series
 * id, and hands each group to AggregateGroup. AggregateGroup changes the shared row objects in
 * place: residuals, issue flags and quality can only move upward through ApplyWarning and
 * ApplyBlocking. ValidateDecisions must run before LatestDecisions, because LatestDecisions reads
 * every item without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Analysis
{
    /// <summary>
    /// Groups import rows into series, applies the latest keep-or-drop decision per source line,
    /// and grades rows and series. Rows can end Good, Warning or Blocking, while series
    /// aggregates are only ever Good or Warning.
    /// </summary>
    internal static class MonitoringSessionAggregator
    {
        /// <summary>
        /// The result keeps the full decision history, not just the winning decisions. A null
        /// decision list counts as empty, and a null entry or a decision for a line absent from the
        /// preview throws ArgumentException.
        /// </summary>
        internal static SessionAggregationPreview Calculate(MeasurementImportPreview preview, ObservationToleranceProfile tolerances, IReadOnlyList<ObservationDecisionDraft> decisions)
        {
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            if (tolerances == null) throw new ArgumentNullException(nameof(tolerances));
            tolerances.Validate();

            // ToList makes a new list, so later changes to the caller's list do not change the
            // history in the result.
            var decisionHistory = decisions == null ? new List<ObservationDecisionDraft>() : decisions.ToList();
            ValidateDecisions(preview.Rows, decisionHistory);
            var effectiveDecisions = LatestDecisions(decisionHistory);
            // Rows with no position or no series id stay in the output as Blocking, but the filter
            // below keeps them out of any series.
            var qualityRows = preview.Rows.OrderBy(row => row.SourceLineNumber).Select(row => CreateQualityRow(row, effectiveDecisions)).ToList();
            // Both this dictionary and the grouping ignore case, so "A1" and "a1" form one series
            // and each key is added only once.
            var aggregates = new Dictionary<string, SessionAggregateDraft>(StringComparer.OrdinalIgnoreCase);
            // A group's key takes the spelling from its lowest source line, because the rows are
            // already sorted by line.
            var groups = qualityRows.Where(row => IsValidAndMatched(row.Observation)).GroupBy(row => row.Observation.SeriesId, StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups) AggregateGroup(group, tolerances, aggregates);
            var result = new SessionAggregationPreview(qualityRows.AsReadOnly(), new Dictionary<string, SessionAggregateDraft>(aggregates, StringComparer.OrdinalIgnoreCase), decisionHistory.AsReadOnly());
            return result;
        }

        private static ObservationQualityRow CreateQualityRow(MeasurementImportRow observation, IDictionary<int, ObservationDecisionDraft> effectiveDecisions)
        {
            // A line with no decision counts as used, and any decision other than Use drops it.
            effectiveDecisions.TryGetValue(observation.SourceLineNumber, out ObservationDecisionDraft decision);
            ObservationQualityIssue issue = ObservationQualityIssue.None;
            // Both issues can be set together, and either one makes the row Blocking.
            if (observation.Position == null) issue |= ObservationQualityIssue.InvalidCoordinate;
            if (string.IsNullOrWhiteSpace(observation.SeriesId)) issue |= ObservationQualityIssue.UnmatchedTarget;
            return new ObservationQualityRow
            {
                Observation = observation,
                IsUsed = decision == null || decision.Decision == ObservationDecisionKind.Use,
                EffectiveDecision = decision,
                Issues = issue,
                Quality = issue == ObservationQualityIssue.None ? QualityState.Good : QualityState.Blocking
            };
        }

        private static void AggregateGroup(IGrouping<string, ObservationQualityRow> group, ObservationToleranceProfile tolerances, IDictionary<string, SessionAggregateDraft> aggregates)
        {
            // source[0] is the lowest source line in the series and supplies the aggregate's
            // TargetKey.
            var source = group.OrderBy(row => row.Observation.SourceLineNumber).ToList();
            var used = source.Where(row => row.IsUsed).ToList();
            // If every row is dropped, each row is marked Blocking and no aggregate is added, so
            // the series is missing from the result dictionary.
            if (used.Count == 0)
            {
                foreach (var row in source) ApplyBlocking(row, ObservationQualityIssue.NoUsedObservation);
                return;
            }

            // The mean uses only the used rows, but residuals and tolerance flags are set on
            // dropped rows as well.
            var balancedMean = BalancedMean(used);
            foreach (var row in source)
            {
                row.Residual = Residual(row.Observation.Position, balancedMean);
                ApplyResidualQuality(row, tolerances);
            }

            var warnings = ObservationQualityIssue.None;
            if (used.Count < tolerances.MinimumObservationCount) warnings |= ObservationQualityIssue.MinimumObservationCount;
            var usedFace1 = used.Any(row => row.Observation.Face == 1);
            var usedFace2 = used.Any(row => row.Observation.Face == 2);
            var usedFace1Count = used.Count(row => row.Observation.Face == 1);
            var usedFace2Count = used.Count(row => row.Observation.Face == 2);
            var facesExist = usedFace1 || usedFace2;
            double? facePair = null;
            // Unequal face counts give MissingFacePair. That includes a series with only one face,
            // for example two face-1 rows and no face-2 rows. Rows with face 0 do not affect this
            // check.
            if (facesExist && usedFace1Count != usedFace2Count) warnings |= ObservationQualityIssue.MissingFacePair;
            else if (usedFace1 && usedFace2)
            {
                // Pairs are matched by rank after sorting on RepeatIndex, not by equal RepeatIndex
                // values.
                var face1 = used.Where(row => row.Observation.Face == 1).OrderBy(row => row.Observation.RepeatIndex).ToArray();
                var face2 = used.Where(row => row.Observation.Face == 2).OrderBy(row => row.Observation.RepeatIndex).ToArray();
                // Residual is used here as a face-1 minus face-2 difference in millimeters, and
                // facePair is the largest spatial difference over all pairs.
                facePair = Enumerable.Range(0, face1.Length).Max(i => Residual(face1[i].Observation.Position, face2[i].Observation.Position).Spatial);
                if (facePair.Value > tolerances.FacePairDifferenceMillimeters) warnings |= ObservationQualityIssue.FacePairTolerance;
            }

            // Series-level warnings are copied onto every row of the series, dropped rows
            // included.
            if (warnings != ObservationQualityIssue.None) foreach (var row in source) ApplyWarning(row, warnings);
            var issues = warnings;
            // Series issues combine the series warnings with the tolerance flags of used rows
            // only, so a dropped row over tolerance does not make the aggregate a Warning.
            foreach (var row in used) issues |= row.Issues & (ObservationQualityIssue.HorizontalTolerance | ObservationQualityIssue.VerticalTolerance | ObservationQualityIssue.SpatialTolerance);
            aggregates.Add(group.Key, new SessionAggregateDraft
            {
                SeriesId = group.Key,
                TargetKey = source[0].Observation.Key,
                Position = balancedMean,
                UsedCount = used.Count,
                TotalCount = source.Count,
                StandardDeviation = SampleDeviation(used, balancedMean),
                MaximumAbsoluteResidualMillimeters = used.Max(row => row.Residual.MaximumAbsoluteComponent),
                MaximumSpatialResidualMillimeters = used.Max(row => row.Residual.Spatial),
                FacePairDifferenceMillimeters = facePair,
                Quality = issues == ObservationQualityIssue.None ? QualityState.Good : QualityState.Warning,
                Issues = issues
            });
        }

        /// <summary>
        /// When face-1 and face-2 counts are equal and non-zero, each ranked pair is reduced to its
        /// midpoint, so a pair weighs as much as one face-0 reading. Example: face 1 X=10.000 and
        /// face 2 X=10.004 give 10.002; adding a face-0 X=10.010 gives a mean X of 10.006.
        /// </summary>
        private static Coordinates BalancedMean(IReadOnlyList<ObservationQualityRow> used)
        {
            var face1 = used.Where(row => row.Observation.Face == 1).OrderBy(row => row.Observation.RepeatIndex).ToArray();
            var face2 = used.Where(row => row.Observation.Face == 2).OrderBy(row => row.Observation.RepeatIndex).ToArray();
            var points = new List<Coordinates>();
            if (face1.Length == face2.Length && face1.Length != 0)
            {
                for (int i = 0; i < face1.Length; ++i)
                {
                    var a = face1[i].Observation.Position;
                    var b = face2[i].Observation.Position;
                    points.Add(new Coordinates((a.X + b.X) / 2d, (a.Y + b.Y) / 2d, (a.Z + b.Z) / 2d));
                }
            }
            else
            {
                points.AddRange(face1.Select(row => row.Observation.Position));
                points.AddRange(face2.Select(row => row.Observation.Position));
            }
            points.AddRange(used.Where(row => row.Observation.Face == 0).Select(row => row.Observation.Position));
            return new Coordinates(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
        }

        /// <summary>
        /// Coordinates are taken as meters and the result as millimeters: a 0.002 m difference on X
        /// gives 2 mm.
        /// </summary>
        private static ObservationResidual Residual(Coordinates value, Coordinates mean)
        {
            return new ObservationResidual((value.X - mean.X) * 1000d, (value.Y - mean.Y) * 1000d, (value.Z - mean.Z) * 1000d);
        }

        /// <summary>
        /// Sample standard deviation per axis in millimeters, dividing by n-1 and measured about
        /// the balanced mean, not the plain mean. Fewer than two rows gives null. Example: X
        /// offsets of +1 mm and -1 mm give sqrt(2/1), about 1.414 mm.
        /// </summary>
        private static ObservationResidual SampleDeviation(IReadOnlyList<ObservationQualityRow> rows, Coordinates mean)
        {
            if (rows.Count < 2) return null;
            var degrees = rows.Count - 1d;
            var x = Math.Sqrt(rows.Sum(row => SquareMillimeters(row.Observation.Position.X - mean.X)) / degrees);
            var y = Math.Sqrt(rows.Sum(row => SquareMillimeters(row.Observation.Position.Y - mean.Y)) / degrees);
            var z = Math.Sqrt(rows.Sum(row => SquareMillimeters(row.Observation.Position.Z - mean.Z)) / degrees);
            return new ObservationResidual(x, y, z);
        }

        private static double SquareMillimeters(double meters)
        {
            // Converting before squaring keeps the result in square millimeters.
            var mm = meters * 1000d;
            return mm * mm;
        }

        private static Coordinates MeanPosition(IEnumerable<ObservationQualityRow> source)
        {
            var rows = source.ToList();
            return new Coordinates(rows.Average(row => row.Observation.Position.X), rows.Average(row => row.Observation.Position.Y), rows.Average(row => row.Observation.Position.Z));
        }

        /// <summary>
        /// The vertical check uses the absolute Z residual. All three checks use a strict
        /// greater-than, so a residual exactly at the tolerance passes.
        /// </summary>
        private static void ApplyResidualQuality(ObservationQualityRow row, ObservationToleranceProfile tolerances)
        {
            ObservationQualityIssue issue = ObservationQualityIssue.None;
            if (row.Residual.Horizontal > tolerances.HorizontalResidualMillimeters) issue |= ObservationQualityIssue.HorizontalTolerance;
            if (Math.Abs(row.Residual.Z) > tolerances.VerticalResidualMillimeters) issue |= ObservationQualityIssue.VerticalTolerance;
            if (row.Residual.Spatial > tolerances.SpatialResidualMillimeters) issue |= ObservationQualityIssue.SpatialTolerance;
            ApplyWarning(row, issue);
        }

        private static void ApplyWarning(ObservationQualityRow row, ObservationQualityIssue issues)
        {
            // With no issues the row keeps its current quality.
            if (issues == ObservationQualityIssue.None) return;
            row.Issues |= issues;
            // A warning never lowers a Blocking row.
            if (row.Quality != QualityState.Blocking) row.Quality = QualityState.Warning;
        }

        private static void ApplyBlocking(ObservationQualityRow row, ObservationQualityIssue issue)
        {
            // Blocking overrides any earlier quality, Warning included.
            row.Issues |= issue;
            row.Quality = QualityState.Blocking;
        }

        private static bool IsValidAndMatched(MeasurementImportRow row) { return row != null && row.Position != null && !string.IsNullOrWhiteSpace(row.SeriesId); }

        private static void ValidateDecisions(IReadOnlyList<MeasurementImportRow> observations, IReadOnlyList<ObservationDecisionDraft> decisions)
        {
            // The decision check is against the lines present in the preview; duplicate lines in
            // the preview collapse to one entry.
            var lines = new HashSet<int>(observations.Select(row => row.SourceLineNumber));
            foreach (var decision in decisions)
            {
                if (decision == null) throw new ArgumentException("Gözlem karar geçmişinde boş kayıt olamaz.");
                // Each decision is validated on its own before its line is checked.
                decision.Validate();
                if (!lines.Contains(decision.SourceLineNumber)) throw new ArgumentException("Gözlem kararı dosyada bulunmayan satıra ait: " + decision.SourceLineNumber);
            }
        }

        private static Dictionary<int, ObservationDecisionDraft> LatestDecisions(IEnumerable<ObservationDecisionDraft> history)
        {
            var result = new Dictionary<int, ObservationDecisionDraft>();
            // Indexer assignment replaces an earlier entry, which is how the last decision per
            // line wins.
            foreach (var item in history) result[item.SourceLineNumber] = item;
            return result;
        }
    }
}
