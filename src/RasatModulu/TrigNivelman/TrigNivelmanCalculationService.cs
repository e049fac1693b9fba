/*
 * Computes a trigonometric levelling line: for each leg it picks the matching vertical session
 * summaries, turns each into a height difference, and merges forward and reverse sessions into one
 * accepted delta per leg. Calculate drives the pipeline. BuildLegCalculation, which uses
 * BuildSessionRow and TryCalculateSessionDeltaHeight, fills a LegCalculation per leg;
 * PropagateUnadjustedElevations chains the deltas from the start elevation; and when an end
 * elevation is known, the closure is checked and ApplyClosureAdjustment may spread it over the
 * legs. Every step appends or updates TrigNivelmanGridRow objects in result.Rows, so the output is
 * one ordered grid of start, session, leg-summary and end-control rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace _valmeTia.RasatModulu.TrigNivelman
{
    /// <summary>
    /// Holds no fields, so a single instance carries no state between Calculate calls; all per-run
    /// state lives in local LegCalculation objects.
    /// </summary>
    public sealed class TrigNivelmanCalculationService
    {
        /// <summary>
        /// Rows are numbered in one running sequence: the start row is 1, then each leg's session
        /// rows followed by its summary row, and the end-control row last when an end elevation is
        /// supplied.
        /// </summary>
        public TrigNivelmanCalculationResult Calculate(
            IList<TrigNivelmanLegDefinition> legs,
            IList<RasatVerticalSessionSummary> sessionSummaries,
            double startElevation,
            bool endElevationKnown,
            double knownEndElevation,
            TrigNivelmanToleranceSettings settings,
            ISet<string> excludedSessionKeys)
        {
            TrigNivelmanCalculationResult result = new TrigNivelmanCalculationResult();
            // A null settings object falls back to defaults rather than failing, so tolerance
            // maths below always has values to read.
            if (settings == null)
                settings = TrigNivelmanToleranceSettings.CreateDefault();

            // With no legs the result carries only a message: no start row and no elevations.
            if (legs == null || legs.Count == 0)
            {
                result.SummaryMessage = "Hesaplanacak poligon zinciri bulunamadı.";
                return result;
            }

            if (sessionSummaries == null)
                sessionSummaries = new List<RasatVerticalSessionSummary>();

            // The start row takes its point name from the first leg's DN, so legs are expected to
            // be given in chain order.
            TrigNivelmanGridRow startRow = CreateStartRow(legs[0].DN, startElevation);
            result.Rows.Add(startRow);

            List<LegCalculation> calculations = new List<LegCalculation>();
            // Starts at 2 because CreateStartRow hard-codes sequence number 1; the counter is
            // passed by ref so session and summary rows share one numbering.
            int sequenceNo = 2;
            for (int i = 0; i < legs.Count; i++)
            {
                TrigNivelmanLegDefinition leg = legs[i];
                LegCalculation calc = BuildLegCalculation(
                    leg,
                    i + 1,
                    sessionSummaries,
                    settings,
                    excludedSessionKeys,
                    ref sequenceNo);

                calculations.Add(calc);
                result.Rows.AddRange(calc.SessionRows);
                result.Rows.Add(calc.SummaryRow);
            }

            // Must run after every leg is built, because each leg's start elevation is the
            // previous leg's calculated elevation.
            PropagateUnadjustedElevations(calculations, startElevation);
            // Sums the scale-corrected mean distances of usable legs only; a leg with no positive
            // distance adds 0.
            result.TotalHorizontalDistance = calculations
                .Where(x => x.IsUsable)
                .Sum(x => x.MeanDistance);

            // This is simply the final leg. Its CalculatedElevation is non-null only if every leg
            // produced an accepted delta, because propagation stays null after the first gap, so
            // closure is computed only for an unbroken chain.
            LegCalculation lastUsable = calculations.LastOrDefault();
            result.CalculatedEndElevation = lastUsable == null ? (double?)null : lastUsable.SummaryRow.CalculatedElevation;

            if (endElevationKnown)
            {
                result.KnownEndElevation = knownEndElevation;
                if (result.CalculatedEndElevation.HasValue)
                {
                    // Positive when the computed end is higher than the known one; the correction
                    // later applies the opposite sign.
                    result.ClosureError = result.CalculatedEndElevation.Value - knownEndElevation;
                    double kmDistance = Math.Max(0.0, result.TotalHorizontalDistance / 1000.0);
                    // Tolerance grows with the square root of kilometres, e.g. 2500 m gives
                    // sqrt(2.5) ≈ 1.581, so tolerance = constant + 1.581 × the per-root-km term.
                    result.ClosureTolerance = settings.ClosureConstantMeters + settings.ClosureSqrtKmMeters * Math.Sqrt(kmDistance);
                    result.ClosureWithinTolerance = Math.Abs(result.ClosureError.Value) <= result.ClosureTolerance.Value;

                    // Correction is distributed only inside tolerance; outside it,
                    // AdjustedElevation stays unset on the leg rows.
                    if (result.ClosureWithinTolerance)
                    {
                        ApplyClosureAdjustment(
                            calculations,
                            startElevation,
                            result.ClosureError.Value,
                            settings.DistributionMethod);
                        result.AdjustmentApplied = true;
                    }
                }

                // Reads result after the adjustment step, because the end row shows the known
                // elevation as adjusted only when AdjustmentApplied is true.
                TrigNivelmanGridRow endRow = CreateEndControlRow(legs[legs.Count - 1].BN, result, sequenceNo++);
                result.Rows.Add(endRow);
            }

            result.SummaryMessage = BuildSummaryMessage(result, calculations, endElevationKnown);
            return result;
        }

        /// <summary>
        /// Builds the identity used both to test exclusions and stored on each session row as
        /// SessionKey. Point names are trimmed and upper-cased first, so " a1" and "A1" give the
        /// same key; a null summary yields an empty key.
        /// </summary>
        public static string MakeSessionKey(RasatVerticalSessionSummary summary)
        {
            if (summary == null)
                return "";

            return summary.AuditId.ToString(CultureInfo.InvariantCulture)
                + "|" + summary.PeriodId.ToString(CultureInfo.InvariantCulture)
                + "|" + summary.SetupNo.ToString(CultureInfo.InvariantCulture)
                + "|" + NormalizePoint(summary.FromPoint)
                + "|" + NormalizePoint(summary.ToPoint)
                + "|" + summary.SourceKind;
        }

        /// <summary>
        /// Per-leg working state shared by BuildLegCalculation, PropagateUnadjustedElevations,
        /// ApplyClosureAdjustment and BuildSummaryMessage. IsUsable is set equal to
        /// AcceptedDeltaHeight.HasValue.
        /// </summary>
        private sealed class LegCalculation
        {
            public TrigNivelmanLegDefinition Leg;
            public List<TrigNivelmanGridRow> SessionRows = new List<TrigNivelmanGridRow>();
            public TrigNivelmanGridRow SummaryRow;
            public double? AcceptedDeltaHeight;
            /// <summary>
            /// Mean of the scale-corrected session distances; 0 when no usable session has a
            /// positive distance.
            /// </summary>
            public double MeanDistance = 0.0;
            public bool IsUsable;
        }

        /// <summary>
        /// Result depends on three filters in order: set id, point pair, then per-session inclusion
        /// and computability. Consumes one sequence number per matched session plus one for the
        /// summary row.
        /// </summary>
        private static LegCalculation BuildLegCalculation(
            TrigNivelmanLegDefinition leg,
            int legNo,
            IList<RasatVerticalSessionSummary> allSummaries,
            TrigNivelmanToleranceSettings settings,
            ISet<string> excludedSessionKeys,
            ref int sequenceNo)
        {
            LegCalculation calc = new LegCalculation();
            calc.Leg = leg;

            // A SourceSetId of 0 or less on the leg means sessions from any set are accepted.
            // Sessions observed in either direction between the two points match, sorted by date,
            // period and setup so row order is stable.
            List<RasatVerticalSessionSummary> selectedSessions = allSummaries
                .Where(x => x != null)
                .Where(x => leg.SourceSetId <= 0 || x.SetId == leg.SourceSetId)
                .Where(x =>
                    IsSameDirectedPair(x.FromPoint, x.ToPoint, leg.DN, leg.BN)
                    || IsSameDirectedPair(x.FromPoint, x.ToPoint, leg.BN, leg.DN))
                .OrderBy(x => x.Date)
                .ThenBy(x => x.PeriodId)
                .ThenBy(x => x.SetupNo)
                .ToList();

            foreach (RasatVerticalSessionSummary session in selectedSessions)
            {
                // Forward means the session's FromPoint/ToPoint equal the leg's DN/BN; otherwise
                // it was observed in reverse.
                bool sessionForward = IsSameDirectedPair(session.FromPoint, session.ToPoint, leg.DN, leg.BN);
                string key = MakeSessionKey(session);
                // Excluded sessions still get a row, marked out of calculation, so they remain
                // visible in the grid.
                bool include = excludedSessionKeys == null || !excludedSessionKeys.Contains(key);
                TrigNivelmanGridRow sessionRow = BuildSessionRow(
                    session,
                    leg,
                    legNo,
                    sessionForward,
                    include,
                    sequenceNo++);
                calc.SessionRows.Add(sessionRow);
            }

            // IncludeInCalculation is forced false by BuildSessionRow when no delta could be
            // computed, so this keeps only included sessions with a height difference.
            List<TrigNivelmanGridRow> usable = calc.SessionRows
                .Where(x => x.IncludeInCalculation && x.RawDeltaHeight.HasValue)
                .ToList();

            List<TrigNivelmanGridRow> forward = usable.Where(x => x.IsForwardDirection).ToList();
            List<TrigNivelmanGridRow> backward = usable.Where(x => !x.IsForwardDirection).ToList();

            double? forwardMean = AverageNullable(forward.Select(x => x.RawDeltaHeight.Value).ToList());
            // Reverse deltas are negated into chain direction before averaging, e.g. a reverse
            // session of -2.000 counts as +2.000.
            double? chainBackward = AverageNullable(backward.Select(x => -x.RawDeltaHeight.Value).ToList());

            double? acceptedDelta = null;
            double? reciprocalDifference = null;
            if (forwardMean.HasValue && chainBackward.HasValue)
            {
                // Both directions present: accepted delta is their mean, e.g. forward 2.010 and
                // chain-backward 2.000 give 2.005, with a reciprocal difference of 0.010.
                acceptedDelta = (forwardMean.Value + chainBackward.Value) / 2.0;
                reciprocalDifference = Math.Abs(forwardMean.Value - chainBackward.Value);
            }
            else if (forwardMean.HasValue)
            {
                acceptedDelta = forwardMean.Value;
            }
            else if (chainBackward.HasValue)
            {
                acceptedDelta = chainBackward.Value;
            }

            List<double> calcDistances = usable
                .Where(x => x.CalculationHorizontalDistance.HasValue)
                .Select(x => x.CalculationHorizontalDistance.Value)
                .Where(x => x > 0)
                .ToList();

            List<double> meanDistances = usable
                .Where(x => x.MeanHorizontalDistance.HasValue)
                .Select(x => x.MeanHorizontalDistance.Value)
                .Where(x => x > 0)
                .ToList();

            // Uses scaled distances, so the reciprocal tolerance and later distance weighting
            // follow the scale factor.
            double meanDistance = calcDistances.Count == 0
                ? 0.0
                : calcDistances.Average();

            // Tolerance is a constant plus a parts-per-million term, e.g. 500 m at 20 ppm adds
            // 0.010 m to the constant. With no distances it reduces to the constant.
            double allowedTolerance = settings.ReciprocalConstantMeters
                + meanDistance * settings.ReciprocalPpm * 0.000001;

            string status;
            string description = "";
            // Status priority: no delta at all, then the reciprocal check when both directions
            // exist, otherwise one-directional. Exceeding tolerance only sets status; the leg
            // remains usable with its averaged delta.
            if (!acceptedDelta.HasValue)
            {
                status = "Eksik Veri";
                description = "Bu bağ için hesaplanabilir düşey oturum bulunamadı.";
            }
            else if (forwardMean.HasValue && chainBackward.HasValue)
            {
                if (reciprocalDifference.Value > allowedTolerance)
                {
                    status = "Tolerans Aşıldı";
                    description = "İleri-geri kot farkı uyuşmazlığı toleransı aşıyor.";
                }
                else
                {
                    status = "Uygun";
                }
            }
            else
            {
                status = "Tek Yönlü";
                description = "Karşılıklı ölçü bulunmadığından ileri-geri kontrolü yapılamadı.";
            }

            TrigNivelmanGridRow summaryRow = new TrigNivelmanGridRow();
            summaryRow.SequenceNo = sequenceNo++;
            summaryRow.LegNo = legNo;
            summaryRow.RowType = TrigNivelmanRowType.BagOzeti;
            summaryRow.SourceSetId = leg.SourceSetId;
            summaryRow.DN = leg.DN;
            summaryRow.BN = leg.BN;
            summaryRow.DirectionText = "Zincir yönü";
            summaryRow.CalculationMethod = "YM × Ölçek Faktörü × cot(Z) + AY - HY";
            // Reverse zenith angles are converted to chain direction inside the helper before
            // averaging, so this is comparable to a forward reading.
            summaryRow.MeanVerticalAngleGon = AverageChainDirectionZenith(usable);
            // Averages the unscaled session distances, while CalculationHorizontalDistance below
            // holds the scaled mean.
            summaryRow.MeanHorizontalDistance = meanDistances.Count > 0 ? meanDistances.Average() : (double?)null;
            summaryRow.OriginalScaleFactor = leg.OriginalScaleFactor;
            summaryRow.ScaleFactor = leg.ScaleFactor;
            summaryRow.CalculationHorizontalDistance = meanDistance > 0 ? meanDistance : (double?)null;
            summaryRow.InstrumentHeight = AverageChainDirectionInstrumentHeight(usable);
            summaryRow.TargetHeight = AverageChainDirectionTargetHeight(usable);
            summaryRow.AcceptedLegDeltaHeight = acceptedDelta;
            summaryRow.ReciprocalDifference = reciprocalDifference;
            // A tolerance is shown only when a reciprocal comparison actually happened.
            summaryRow.AllowedTolerance = forwardMean.HasValue && chainBackward.HasValue ? allowedTolerance : (double?)null;
            summaryRow.IncludeInCalculation = acceptedDelta.HasValue;
            summaryRow.Status = status;
            summaryRow.Description = description;
            calc.SummaryRow = summaryRow;
            calc.AcceptedDeltaHeight = acceptedDelta;
            calc.MeanDistance = meanDistance;
            calc.IsUsable = acceptedDelta.HasValue;

            return calc;
        }

        /// <summary>
        /// Produces one session row. Direction, inclusion and sequence number are decided by the
        /// caller; this method adds the computed delta and a status, and can turn inclusion off
        /// when the delta cannot be computed.
        /// </summary>
        private static TrigNivelmanGridRow BuildSessionRow(
            RasatVerticalSessionSummary summary,
            TrigNivelmanLegDefinition leg,
            int legNo,
            bool isForward,
            bool include,
            int sequenceNo)
        {
            TrigNivelmanGridRow row = new TrigNivelmanGridRow();
            row.SequenceNo = sequenceNo;
            row.LegNo = legNo;
            row.RowType = TrigNivelmanRowType.Oturum;
            row.SourceSetId = summary.SetId;
            row.PeriodId = summary.PeriodId;
            row.SetupNo = summary.SetupNo;
            // DateTime.MinValue is treated as an unset date and shown empty.
            row.SessionDate = summary.Date == DateTime.MinValue ? (DateTime?)null : summary.Date;
            row.DN = summary.FromPoint;
            row.BN = summary.ToPoint;
            row.DirectionText = isForward ? "İleri" : "Geri";
            row.SourceKind = summary.SourceKind;
            row.MeanVerticalAngleGon = summary.MeanZenithAngleGon;
            row.VerticalAngleSpreadGon = summary.VerticalAngleSpreadGon;
            row.MeanHorizontalDistance = summary.MeanHorizontalDistance;
            row.OriginalScaleFactor = leg == null ? 1.0 : leg.OriginalScaleFactor;
            row.ScaleFactor = leg == null ? 1.0 : leg.ScaleFactor;
            // Scaled distance used for averaging and tolerance, e.g. 500 m × 0.9996 = 499.8 m.
            row.CalculationHorizontalDistance = summary.MeanHorizontalDistance.HasValue
                ? summary.MeanHorizontalDistance.Value * row.ScaleFactor.Value
                : (double?)null;
            row.DistanceSpreadMeters = summary.DistanceSpreadMeters;
            row.InstrumentHeight = summary.MeanInstrumentHeight;
            row.TargetHeight = summary.MeanTargetHeight;
            row.DirectHeightDifference = summary.MeanDirectHeightDifference;
            row.ActiveReadingCount = summary.ActiveReadingCount;
            row.IncludeInCalculation = include;
            row.SessionKey = MakeSessionKey(summary);
            row.IsForwardDirection = isForward;

            double rawDelta;
            string reason;
            if (TryCalculateSessionDeltaHeight(summary, row.ScaleFactor ?? 1.0, out rawDelta, out reason))
            {
                row.RawDeltaHeight = rawDelta;
                // RawDeltaHeight keeps the sign as observed; ChainDirectionDeltaHeight flips
                // reverse sessions so all rows read in chain direction.
                row.ChainDirectionDeltaHeight = isForward ? rawDelta : -rawDelta;
                if (summary.ObservationType == VerticalObservationType.DirectHeightDifference)
                {
                    row.CalculationMethod = "Doğrudan kot farkı";
                }
                else
                {
                    row.CalculationMethod = "YM × Ölçek Faktörü × cot(Z) + AY - HY";
                }

                // A session whose validation message contains the tolerance phrase only changes
                // status; it is still used in the calculation if included.
                bool sessionWarning = !string.IsNullOrWhiteSpace(summary.ValidationMessage)
                    && summary.ValidationMessage.IndexOf("toleransı aşıyor", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!include)
                    row.Status = "Hesap Dışı";
                else if (sessionWarning)
                    row.Status = "Oturum Toleransı Aşıldı";
                else
                    row.Status = "Uygun";

                row.Description = summary.ValidationMessage;
            }
            else
            {
                // A failed computation removes the row from the calculation even if it was not
                // excluded by key.
                row.IncludeInCalculation = false;
                row.Status = "Hesaplanamadı";
                row.Description = reason;
            }

            return row;
        }

        /// <summary>
        /// Returns false with a reason instead of throwing. Direct height differences are taken as
        /// stored, with no scale factor; zenith observations use distance × scale × cot(Z) +
        /// instrument height − target height.
        /// </summary>
        private static bool TryCalculateSessionDeltaHeight(
            RasatVerticalSessionSummary summary,
            double scaleFactor,
            out double deltaHeight,
            out string error)
        {
            deltaHeight = 0.0;
            error = "";
            if (summary == null)
            {
                error = "Oturum özeti yok.";
                return false;
            }

            // Invalid summaries surface their own validation message when one exists.
            if (!summary.IsValid)
            {
                error = String.IsNullOrWhiteSpace(summary.ValidationMessage)
                    ? "Oturum bilgileri eksik."
                    : summary.ValidationMessage;
                return false;
            }

            if (summary.ObservationType == VerticalObservationType.DirectHeightDifference)
            {
                if (!summary.MeanDirectHeightDifference.HasValue)
                {
                    error = "Ortalama kot farkı yok.";
                    return false;
                }

                deltaHeight = summary.MeanDirectHeightDifference.Value;
                return true;
            }

            if (summary.ObservationType != VerticalObservationType.ZenithAngle)
            {
                error = "Düşey gözlem türü belirlenemedi.";
                return false;
            }

            if (!summary.MeanZenithAngleGon.HasValue
                || !summary.MeanHorizontalDistance.HasValue
                || !summary.MeanInstrumentHeight.HasValue
                || !summary.MeanTargetHeight.HasValue)
            {
                error = "Açı, mesafe, alet veya hedef yüksekliği eksik.";
                return false;
            }

            // Gon to radians: 400 gon is a full circle, so multiply by π/200.
            double zenithRad = summary.MeanZenithAngleGon.Value * Math.PI / 200.0;
            double tan = Math.Tan(zenithRad);
            // Rejects zenith angles near 0 or 200 gon, where tan is near zero and dividing by it
            // would explode.
            if (Math.Abs(tan) < 0.000000000001)
            {
                error = "Zenit açısı kot farkı hesabı için geçersiz.";
                return false;
            }

            double scaledHorizontalDistance = summary.MeanHorizontalDistance.Value * scaleFactor;
            // Worked case: Z = 95 gon, distance 500 m, scale 1, instrument 1.5 m, target 1.7 m
            // gives 500 × cot(95 gon) ≈ 500 × 0.0787 = 39.35, then +1.5 − 1.7 = 39.15 m.
            deltaHeight = (scaledHorizontalDistance / tan)
                + summary.MeanInstrumentHeight.Value
                - summary.MeanTargetHeight.Value;
            return true;
        }

        private static double? AverageChainDirectionZenith(IList<TrigNivelmanGridRow> rows)
        {
            List<double> values = new List<double>();
            if (rows != null)
            {
                foreach (TrigNivelmanGridRow row in rows)
                {
                    if (row == null || !row.MeanVerticalAngleGon.HasValue)
                        continue;

                    double value = row.MeanVerticalAngleGon.Value;
                    // A reverse zenith is mirrored to the forward view, e.g. 102.5 gon becomes
                    // 97.5 gon.
                    if (!row.IsForwardDirection)
                        value = 200.0 - value;

                    // Wraps into [0, 400) so values outside the circle still average sensibly.
                    while (value < 0.0)
                        value += 400.0;
                    while (value >= 400.0)
                        value -= 400.0;

                    values.Add(value);
                }
            }

            return values.Count == 0 ? (double?)null : values.Average();
        }

        private static double? AverageChainDirectionInstrumentHeight(IList<TrigNivelmanGridRow> rows)
        {
            List<double> values = new List<double>();
            if (rows != null)
            {
                foreach (TrigNivelmanGridRow row in rows)
                {
                    if (row == null)
                        continue;

                    // For reverse sessions the target height stands in the instrument's place in
                    // chain direction, so the two heights are swapped.
                    double? value = row.IsForwardDirection ? row.InstrumentHeight : row.TargetHeight;
                    if (value.HasValue)
                        values.Add(value.Value);
                }
            }

            return values.Count == 0 ? (double?)null : values.Average();
        }

        private static double? AverageChainDirectionTargetHeight(IList<TrigNivelmanGridRow> rows)
        {
            List<double> values = new List<double>();
            if (rows != null)
            {
                foreach (TrigNivelmanGridRow row in rows)
                {
                    if (row == null)
                        continue;

                    // Mirror of the instrument-height helper: reverse rows contribute their
                    // instrument height as the chain-direction target height.
                    double? value = row.IsForwardDirection ? row.TargetHeight : row.InstrumentHeight;
                    if (value.HasValue)
                        values.Add(value.Value);
                }
            }

            return values.Count == 0 ? (double?)null : values.Average();
        }

        /// <summary>
        /// Once a leg lacks an accepted delta, every later leg gets a null start and calculated
        /// elevation, since the chain cannot be continued across the gap.
        /// </summary>
        private static void PropagateUnadjustedElevations(IList<LegCalculation> legs, double startElevation)
        {
            double? current = startElevation;
            foreach (LegCalculation leg in legs)
            {
                leg.SummaryRow.StartElevation = current;
                if (current.HasValue && leg.AcceptedDeltaHeight.HasValue)
                {
                    current = current.Value + leg.AcceptedDeltaHeight.Value;
                    leg.SummaryRow.CalculatedElevation = current;
                }
                else
                {
                    current = null;
                    leg.SummaryRow.CalculatedElevation = null;
                }
            }
        }

        /// <summary>
        /// Spreads the negated closure error over usable legs, either by distance or equally. Since
        /// the sum of weights over the usable legs equals the denominator, the last adjusted
        /// elevation reproduces the known end when every leg is usable.
        /// </summary>
        private static void ApplyClosureAdjustment(
            IList<LegCalculation> legs,
            double startElevation,
            double closureError,
            TrigNivelmanDistributionMethod method)
        {
            List<LegCalculation> usable = legs.Where(x => x.IsUsable).ToList();
            if (usable.Count == 0)
                return;

            double denominator;
            // Distance weighting falls back to equal weighting when the usable legs' distances sum
            // to zero, avoiding division by zero.
            if (method == TrigNivelmanDistributionMethod.MesafeyeOrantili
                && usable.Sum(x => x.MeanDistance) > 0.0)
            {
                denominator = usable.Sum(x => x.MeanDistance);
            }
            else
            {
                denominator = usable.Count;
            }

            double current = startElevation;
            foreach (LegCalculation leg in legs)
            {
                if (!leg.IsUsable || !leg.AcceptedDeltaHeight.HasValue)
                {
                    leg.SummaryRow.AdjustedElevation = null;
                    continue;
                }

                double weight;
                if (method == TrigNivelmanDistributionMethod.MesafeyeOrantili
                    && usable.Sum(x => x.MeanDistance) > 0.0)
                {
                    weight = leg.MeanDistance;
                }
                else
                {
                    weight = 1.0;
                }

                // Example: closure +0.030 m with legs of 1000 m and 2000 m gives corrections of
                // -0.010 m and -0.020 m.
                double correction = -closureError * weight / denominator;
                // Running adjusted elevation accumulates delta plus correction; skipped legs do
                // not advance it.
                current += leg.AcceptedDeltaHeight.Value + correction;
                leg.SummaryRow.Correction = correction;
                leg.SummaryRow.AdjustedElevation = current;
            }
        }

        private static TrigNivelmanGridRow CreateStartRow(string pointName, double elevation)
        {
            TrigNivelmanGridRow row = new TrigNivelmanGridRow();
            row.SequenceNo = 1;
            row.RowType = TrigNivelmanRowType.BaslangicNoktasi;
            row.DN = pointName;
            row.DirectionText = "Sabit nokta";
            // The start point is fixed, so calculated and adjusted elevations are identical.
            row.CalculatedElevation = elevation;
            row.AdjustedElevation = elevation;
            row.Status = "Sabit";
            row.Description = "Başlangıç kotu";
            row.IncludeInCalculation = true;
            return row;
        }

        private static TrigNivelmanGridRow CreateEndControlRow(
            string pointName,
            TrigNivelmanCalculationResult result,
            int sequenceNo)
        {
            TrigNivelmanGridRow row = new TrigNivelmanGridRow();
            row.SequenceNo = sequenceNo;
            row.RowType = TrigNivelmanRowType.BitisKontrolu;
            row.DN = pointName;
            row.DirectionText = "Bitiş kontrolü";
            row.CalculatedElevation = result.CalculatedEndElevation;
            // The known elevation appears as adjusted only when a correction was distributed.
            row.AdjustedElevation = result.AdjustmentApplied ? result.KnownEndElevation : (double?)null;
            // Reuses the reciprocal-difference and tolerance columns to show the closure error and
            // closure tolerance on this row.
            row.ReciprocalDifference = result.ClosureError;
            row.AllowedTolerance = result.ClosureTolerance;
            row.Status = result.ClosureError == null
                ? "Kontrol Edilemedi"
                : (result.ClosureWithinTolerance ? "Kapanma Uygun" : "Kapanma Toleransı Aşıldı");
            row.Description = result.ClosureError == null
                ? "Hesaplanan bitiş kotu üretilemedi."
                : "Bilinen bitiş kotu: " + result.KnownEndElevation.Value.ToString("0.0000", CultureInfo.CurrentCulture);
            return row;
        }

        private static string BuildSummaryMessage(
            TrigNivelmanCalculationResult result,
            IList<LegCalculation> legs,
            bool endElevationKnown)
        {
            // Counts legs with an accepted delta against all legs, e.g. "3/4".
            int usable = legs.Count(x => x.IsUsable);
            string message = "Bağ: " + usable.ToString(CultureInfo.CurrentCulture) + "/" + legs.Count.ToString(CultureInfo.CurrentCulture)
                + " | Toplam yatay mesafe: " + result.TotalHorizontalDistance.ToString("0.000", CultureInfo.CurrentCulture) + " m";

            if (!endElevationKnown)
                return message + " | Açık hat: kapanma kontrolü yapılmadı.";

            if (!result.ClosureError.HasValue)
                return message + " | Kapanma hesabı yapılamadı.";

            // The custom format forces an explicit sign, e.g. +0.0123 or -0.0045.
            message += " | Kapanma: " + result.ClosureError.Value.ToString("+0.0000;-0.0000;0.0000", CultureInfo.CurrentCulture)
                + " m | Tolerans: ±" + result.ClosureTolerance.Value.ToString("0.0000", CultureInfo.CurrentCulture) + " m";

            // Within tolerance the adjustment is always applied, so the second branch is reached
            // only when the tolerance is exceeded.
            if (result.AdjustmentApplied)
                message += " | Düzeltme dağıtıldı.";
            else if (!result.ClosureWithinTolerance)
                message += " | Tolerans aşıldığı için düzeltme dağıtılmadı.";

            return message;
        }

        /// <summary>
        /// Order matters: (A, B) does not match (B, A); callers test both orders to accept reverse
        /// observations.
        /// </summary>
        private static bool IsSameDirectedPair(string dn1, string bn1, string dn2, string bn2)
        {
            return string.Equals(NormalizePoint(dn1), NormalizePoint(dn2), StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizePoint(bn1), NormalizePoint(bn2), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null becomes empty so comparisons and keys never fail on missing names.
        /// </summary>
        private static string NormalizePoint(string value)
        {
            return value == null ? "" : value.Trim().ToUpperInvariant();
        }

        private static double? AverageNullable(List<double> values)
        {
            return values == null || values.Count == 0 ? (double?)null : values.Average();
        }
    }
}
