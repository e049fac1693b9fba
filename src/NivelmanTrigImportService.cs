/*
 * Turns one polygon chain of a selected set into leveling output rows, one per leg, with mean
 * forward and return height differences and distances. Import finds the set and the chain, and
 * calls BuildLegs to order, optionally reverse and extend the legs with control points.
 * ValidateContinuity then checks that the legs join. Next it builds vertical session summaries and
 * per-leg scale factors, and runs the trigonometric leveling calculation. Finally it averages the
 * included session rows of each leg by direction. TryGetChainEndpoints reuses BuildLegs to report
 * the first and last point of a chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.TrigNivelman;

namespace _valmeTia
{
    internal static class NivelmanTrigImportService
    {
        /// <summary>
        /// Every early exit returns a result with only Message set and Success left at its default,
        /// so callers should read Message when Success is false.
        /// </summary>
        internal static NivelmanTrigImportResult Import(RasatDatabase database, NivelmanTrigImportOptions options)
        {
            var result = new NivelmanTrigImportResult();
            if (database == null)
            {
                result.Message = "Rasat veritabanı bulunamadı.";
                return result;
            }
            if (options == null)
            {
                result.Message = "Trigonometrik nivelman aktarım ayarları bulunamadı.";
                return result;
            }

            var selectedSet = database.Sets == null ? null : database.Sets.FirstOrDefault(x => x != null && x.Id == options.SetId);
            if (selectedSet == null)
            {
                result.Message = "Seçili Rasat Seti bulunamadı.";
                return result;
            }

            // The chain must match both the requested chain id and the selected set's id, so a
            // chain id that belongs to another set counts as not found.
            var chain = database.PoligonChains == null
                ? null
                : database.PoligonChains.FirstOrDefault(x => x != null && x.Id == options.ChainId && x.SetId == selectedSet.Id);
            if (chain == null)
            {
                result.Message = "Seçili poligon zinciri bulunamadı.";
                return result;
            }

            // Reversal and the added control legs are applied before the continuity check, so
            // those extra legs must also join the chain.
            List<TrigNivelmanLegDefinition> legs = BuildLegs(chain, options.ReverseChain, options.StartControlPointName, options.EndControlPointName);
            string continuityMessage;
            if (!ValidateContinuity(legs, out continuityMessage))
            {
                result.Message = continuityMessage;
                return result;
            }

            // Session summaries are built only for the distinct positive source set ids that the
            // legs reference.
            List<int> sourceSetIds = legs
                .Where(x => x != null && x.SourceSetId > 0)
                .Select(x => x.SourceSetId)
                .Distinct()
                .ToList();
            TrigNivelmanToleranceSettings tolerance = TrigNivelmanToleranceSettings.CreateDefault();
            var summaryService = new RasatVerticalSessionSummaryService();
            List<RasatVerticalSessionSummary> sessionSummaries = summaryService.BuildSessionSummaries(database, sourceSetIds, tolerance);
            var scaleService = new TrigNivelmanScaleFactorService();
            Dictionary<string, double> originalScaleFactors = scaleService.BuildOriginalScaleFactors(database, legs, sessionSummaries);

            foreach (TrigNivelmanLegDefinition leg in legs)
            {
                // A missing entry or a non-positive factor falls back to 1.0. OriginalScaleFactor
                // always records the found value, while ScaleFactor uses it only when
                // UseScaleFactor is set. For example, a stored factor of 0.9996 with the option
                // off gives OriginalScaleFactor 0.9996 and ScaleFactor 1.0.
                double original = 1.0;
                string key = TrigNivelmanScaleFactorService.MakeLegKey(leg.SourceSetId, leg.DN, leg.BN);
                double foundFactor;
                if (originalScaleFactors.TryGetValue(key, out foundFactor) && foundFactor > 0.0)
                    original = foundFactor;
                leg.OriginalScaleFactor = original;
                leg.ScaleFactor = options.UseScaleFactor ? original : 1.0;
            }

            var calculationService = new TrigNivelmanCalculationService();
            // Only the legs, the session summaries and the tolerance vary between calls. The
            // remaining arguments are fixed literals and an empty case-insensitive string set.
            TrigNivelmanCalculationResult calculation = calculationService.Calculate(
                legs,
                sessionSummaries,
                0.0,
                false,
                0.0,
                tolerance,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase));

            for (int i = 0; i < legs.Count; i++)
            {
                TrigNivelmanLegDefinition leg = legs[i];
                // Calculation rows are matched to this leg by LegNo equal to its zero-based index
                // plus one, so legs[0] pairs with rows whose LegNo is 1.
                int legNo = i + 1;
                // Only session rows that are marked for inclusion and carry a raw height
                // difference count toward the averages.
                List<TrigNivelmanGridRow> sessions = calculation.Rows
                    .Where(x => x != null && x.RowType == TrigNivelmanRowType.Oturum && x.LegNo == legNo && x.IncludeInCalculation && x.RawDeltaHeight.HasValue)
                    .ToList();
                List<TrigNivelmanGridRow> forwardSessions = sessions.Where(x => x.IsForwardDirection).ToList();
                List<TrigNivelmanGridRow> returnSessions = sessions.Where(x => !x.IsForwardDirection).ToList();

                var row = new NivelmanOutputRow();
                row.FirstPoint = leg.DN;
                row.SecondPoint = leg.BN;
                // Each value is a plain mean over that direction's sessions. For example, forward
                // deltas of 1.20 and 1.24 give 1.22. Distances skip missing and non-positive
                // values, so a direction can have a height difference but a null distance.
                row.ForwardDeltaHeight = AverageNullable(forwardSessions.Where(x => x.RawDeltaHeight.HasValue).Select(x => x.RawDeltaHeight.Value));
                row.ForwardDistance = AverageNullable(forwardSessions.Where(x => x.CalculationHorizontalDistance.HasValue && x.CalculationHorizontalDistance.Value > 0.0).Select(x => x.CalculationHorizontalDistance.Value));
                row.ReturnDeltaHeight = AverageNullable(returnSessions.Where(x => x.RawDeltaHeight.HasValue).Select(x => x.RawDeltaHeight.Value));
                row.ReturnDistance = AverageNullable(returnSessions.Where(x => x.CalculationHorizontalDistance.HasValue && x.CalculationHorizontalDistance.Value > 0.0).Select(x => x.CalculationHorizontalDistance.Value));

                // These counters count legs that have at least one session in that direction, not
                // the sessions themselves.
                if (row.ForwardDeltaHeight.HasValue) result.ForwardLegCount++;
                if (row.ReturnDeltaHeight.HasValue) result.ReturnLegCount++;
                // A leg with no usable session is still added as an empty row, with a warning. A
                // leg measured in only one direction gets a different warning.
                if (!row.ForwardDeltaHeight.HasValue && !row.ReturnDeltaHeight.HasValue)
                    result.Warnings.Add(leg.DN + " → " + leg.BN + " bağı için kullanılabilir düşey gözlem bulunamadı. Satır boş aktarıldı; kullanıcı elle tamamlayabilir.");
                else if (!row.ForwardDeltaHeight.HasValue || !row.ReturnDeltaHeight.HasValue)
                    result.Warnings.Add(leg.DN + " → " + leg.BN + " bağı yalnız tek yönlü ölçüyle aktarıldı.");

                result.Rows.Add(row);
            }

            // Every leg adds exactly one row, so LegCount equals the leg count, including any
            // added control legs.
            result.Success = result.Rows.Count > 0;
            result.SetName = selectedSet.DisplayName;
            // A blank chain name is replaced by a fixed default label, and other names are
            // trimmed.
            result.ChainName = string.IsNullOrWhiteSpace(chain.Name) ? "Poligon Zinciri" : chain.Name.Trim();
            result.LegCount = result.Rows.Count;
            if (!result.Success)
                result.Message = "Seçili zincirden nivelman satırı üretilemedi.";
            else
                result.Message = result.SetName + " / " + result.ChainName + " zincirinden " + result.LegCount.ToString(CultureInfo.InvariantCulture) + " bağ aktarıldı."
                    + Environment.NewLine + "İleri ölçülü bağ: " + result.ForwardLegCount.ToString(CultureInfo.InvariantCulture)
                    + Environment.NewLine + "Dönüş ölçülü bağ: " + result.ReturnLegCount.ToString(CultureInfo.InvariantCulture)
                    + Environment.NewLine + "Ölçek faktörü: " + (options.UseScaleFactor ? "uygulandı" : "1.000000 kabul edildi") + ".";
            return result;
        }

        /// <summary>
        /// Items are taken in OrderNo order, and items whose trimmed DN or BN is blank are skipped.
        /// Each kept leg gets a sequential number, and it takes the chain's set id when its own
        /// source set id is not positive.
        /// </summary>
        internal static List<TrigNivelmanLegDefinition> BuildLegs(RasatPoligonChainDefinition chain, bool reverseChain, string startControlPointName, string endControlPointName)
        {
            var legs = new List<TrigNivelmanLegDefinition>();
            if (chain == null || chain.Items == null) return legs;
            foreach (var item in chain.Items.Where(x => x != null).OrderBy(x => x.OrderNo))
            {
                string dn = Normalize(item.DN);
                string bn = Normalize(item.BN);
                if (string.IsNullOrWhiteSpace(dn) || string.IsNullOrWhiteSpace(bn)) continue;
                legs.Add(new TrigNivelmanLegDefinition
                {
                    OrderNo = legs.Count + 1,
                    SourceSetId = item.SourceSetId > 0 ? item.SourceSetId : chain.SetId,
                    PointId = item.PointId,
                    DN = dn,
                    BN = bn
                });
            }
            // Reversing flips both the list order and each leg's direction, so A→B, B→C becomes
            // C→B, B→A and still joins.
            if (reverseChain)
            {
                legs.Reverse();
                foreach (var leg in legs)
                {
                    string swap = leg.DN;
                    leg.DN = leg.BN;
                    leg.BN = swap;
                }
            }
            if (legs.Count == 0) return legs;

            // A start control leg is prepended only when the start name differs from the first DN,
            // and an end control leg is appended only when the end name differs from the last BN.
            // For example, a chain B→C with start A and end C becomes A→B, B→C. The added legs
            // copy their neighbour's source set and use PointId 0.
            var withControls = new List<TrigNivelmanLegDefinition>();
            string firstDn = legs[0].DN;
            string lastBn = legs[legs.Count - 1].BN;
            string startToAdd = Normalize(startControlPointName);
            string endToAdd = Normalize(endControlPointName);
            if (!string.IsNullOrWhiteSpace(startToAdd) && !SamePoint(startToAdd, firstDn))
            {
                withControls.Add(new TrigNivelmanLegDefinition { SourceSetId = legs[0].SourceSetId, PointId = 0, DN = startToAdd, BN = firstDn });
            }
            withControls.AddRange(legs);
            if (!string.IsNullOrWhiteSpace(endToAdd) && !SamePoint(lastBn, endToAdd))
            {
                withControls.Add(new TrigNivelmanLegDefinition { SourceSetId = legs[legs.Count - 1].SourceSetId, PointId = 0, DN = lastBn, BN = endToAdd });
            }
            // Numbering is redone after the control legs are inserted, so OrderNo is the 1-based
            // position in the returned list.
            for (int i = 0; i < withControls.Count; i++) withControls[i].OrderNo = i + 1;
            return withControls;
        }

        /// <summary>
        /// No control points are passed, so the endpoints reflect only the chain itself. When no
        /// usable leg exists, the method returns false and both outputs are left empty.
        /// </summary>
        internal static bool TryGetChainEndpoints(RasatPoligonChainDefinition chain, bool reverseChain, out string firstPoint, out string lastPoint)
        {
            firstPoint = string.Empty;
            lastPoint = string.Empty;
            var legs = BuildLegs(chain, reverseChain, string.Empty, string.Empty);
            if (legs.Count == 0) return false;
            firstPoint = legs[0].DN;
            lastPoint = legs[legs.Count - 1].BN;
            return true;
        }

        /// <summary>
        /// Each leg's DN must equal the previous leg's BN. The message gives the 1-based position
        /// of the first leg that breaks the chain, so index 2 is reported as the third leg.
        /// </summary>
        private static bool ValidateContinuity(IList<TrigNivelmanLegDefinition> legs, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (legs == null || legs.Count == 0)
            {
                errorMessage = "Seçili zincirde kullanılabilir DN-BN satırı bulunamadı.";
                return false;
            }
            for (int i = 1; i < legs.Count; i++)
            {
                if (!SamePoint(legs[i - 1].BN, legs[i].DN))
                {
                    errorMessage = "Trigonometrik nivelman zinciri " + (i + 1).ToString(CultureInfo.InvariantCulture) + ". bağda kesiliyor. Beklenen nokta '" + legs[i - 1].BN + "', bulunan '" + legs[i].DN + "'.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null for an empty sequence, because Enumerable.Average throws on empty input.
        /// This way a direction with no values stays null instead of becoming 0.
        /// </summary>
        private static double? AverageNullable(IEnumerable<double> values)
        {
            if (values == null) return null;
            var list = values.ToList();
            return list.Count > 0 ? (double?)list.Average() : null;
        }

        /// <summary>
        /// Both names are trimmed and compared case-insensitively, and null compares equal to an
        /// empty or whitespace-only string.
        /// </summary>
        private static bool SamePoint(string first, string second)
        {
            return string.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string value) { return value == null ? string.Empty : value.Trim(); }
    }
}
