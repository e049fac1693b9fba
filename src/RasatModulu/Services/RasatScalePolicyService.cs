/*
 * Works out which scale factor multiplies each distance (YM) reading of one point in one set, and
 * the average of the scaled readings. CalculateForPoint gathers the point's measurements and YM
 * overrides from the database. It drops ignored periods, swaps in manual values and counts the
 * readings by their source scale state. It then applies the factor chosen by ResolveUsedFactor and
 * averages the results. The static helpers turn the same policy and counts into display strings,
 * and every factor passes through NormalizeFactor first, so a non-finite or non-positive factor is
 * read as 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Services
{
    public sealed class RasatScalePolicyService
    {
        /// <summary>
        /// When database, set or point is null, the decision comes back with zero counts, no
        /// average, the "YM yok" status and DetailText left unset. Otherwise both texts are built
        /// from the finished counts.
        /// </summary>
        public RasatYmScaleDecision CalculateForPoint(RasatDatabase database, RasatSet set, RasatPointDefinition point, double calculatedScaleFactor)
        {
            var decision = new RasatYmScaleDecision();
            decision.CalculatedScaleFactor = NormalizeFactor(calculatedScaleFactor);
            // With no set, the policy falls back to SourceState and the manual factor falls back
            // to 1.
            decision.Policy = set == null ? RasatYmScalePolicy.SourceState : set.YmScalePolicy;
            decision.ManualScaleFactor = NormalizeFactor(set == null ? 1.0 : set.ManualYmScaleFactor);

            if (database == null || set == null || point == null)
            {
                decision.StatusText = "YM yok";
                return decision;
            }

            var measurements = (database.Measurements ?? new List<RasatMeasurement>()).Where(x => x != null && x.SetId == set.Id && x.PointId == point.Id).ToList();
            // Only YM-kind overrides for this set and point count. They are matched to a
            // measurement by PeriodId, and if several share a period the first in list order wins.
            var overrides = (database.Overrides ?? new List<RasatOverride>()).Where(x => x != null && x.SetId == set.Id && x.PointId == point.Id && x.ValueKind == RasatValueKind.YM).ToList();
            var finalYms = new List<double>();

            foreach (var measurement in measurements)
            {
                var edit = overrides.FirstOrDefault(x => x.PeriodId == measurement.PeriodId);
                if (edit != null && edit.Ignore)
                    continue;

                double? ym = measurement.YM;
                // A manual edit replaces the reading only when it carries a value. A reading that
                // still has no value after this is skipped and is left out of every count.
                if (edit != null && edit.ManualEdit && edit.ManualValue.HasValue)
                    ym = edit.ManualValue.Value;
                if (!ym.HasValue)
                    continue;

                decision.ActiveCount++;
                if (measurement.DistanceScaleState == RasatDistanceScaleState.AlreadyScaled) decision.AlreadyScaledCount++;
                else if (measurement.DistanceScaleState == RasatDistanceScaleState.Unscaled) decision.UnscaledCount++;
                else decision.UnknownCount++;

                // Example: under SourceState with a calculated k of 1.0002, an unscaled reading of
                // 100.0 becomes 100.02, while an already-scaled reading stays 100.0.
                var factor = ResolveUsedFactor(decision.Policy, measurement.DistanceScaleState, decision.CalculatedScaleFactor, decision.ManualScaleFactor);
                finalYms.Add(ym.Value * factor);
            }

            // FinalAverageYm stays null when no reading survived the filtering.
            if (finalYms.Count > 0)
                decision.FinalAverageYm = finalYms.Average();

            decision.StatusText = BuildStatusText(decision);
            decision.DetailText = BuildDetailText(decision);
            return decision;
        }

        /// <summary>
        /// Passes a manual factor of 1, so ForceManual yields 1 through this overload.
        /// </summary>
        public static double ResolveUsedFactor(RasatYmScalePolicy policy, RasatDistanceScaleState state, double calculatedScaleFactor)
        {
            return ResolveUsedFactor(policy, state, calculatedScaleFactor, 1.0);
        }

        /// <summary>
        /// Forced policies win whatever the reading's state. Under the source-state policy only
        /// AlreadyScaled readings get 1, and both Unscaled and Unknown readings get the calculated
        /// factor.
        /// </summary>
        public static double ResolveUsedFactor(RasatYmScalePolicy policy, RasatDistanceScaleState state, double calculatedScaleFactor, double manualScaleFactor)
        {
            var calculated = NormalizeFactor(calculatedScaleFactor);
            var manual = NormalizeFactor(manualScaleFactor);
            if (policy == RasatYmScalePolicy.ForceUnity)
                return 1.0;
            if (policy == RasatYmScalePolicy.ForceCalculated)
                return calculated;
            if (policy == RasatYmScalePolicy.ForceManual)
                return manual;

            return state == RasatDistanceScaleState.AlreadyScaled ? 1.0 : calculated;
        }

        public static string GetPolicyText(RasatYmScalePolicy policy)
        {
            return GetPolicyText(policy, 1.0);
        }

        public static string GetPolicyText(RasatYmScalePolicy policy, double manualScaleFactor)
        {
            if (policy == RasatYmScalePolicy.ForceCalculated)
                return "Tüm YM'lere hesaplanan ölçeği uygula";
            if (policy == RasatYmScalePolicy.ForceUnity)
                return "Hiçbir YM'ye ölçek uygulama (k=1)";
            if (policy == RasatYmScalePolicy.ForceManual)
                return "Manuel katsayıyı tüm YM'lere uygula (k=" + NormalizeFactor(manualScaleFactor).ToString("0.00000000", CultureInfo.InvariantCulture) + ")";
            return "Kaynak durumuna göre (Önerilen)";
        }

        public static string GetStateText(RasatDistanceScaleState state)
        {
            if (state == RasatDistanceScaleState.Unscaled) return "Ölçek uygulanmamış";
            if (state == RasatDistanceScaleState.AlreadyScaled) return "Ölçek zaten uygulanmış";
            return "Bilinmiyor";
        }

        /// <summary>
        /// Shows one factor only when a single factor applies to every active reading. Under the
        /// source-state policy that is 1 when all readings are already scaled and the calculated
        /// factor when none are; when both kinds occur it shows "Karışık".
        /// </summary>
        public static string GetUsedFactorDisplay(RasatYmScaleDecision decision)
        {
            if (decision == null || decision.ActiveCount == 0)
                return "";
            if (decision.Policy == RasatYmScalePolicy.ForceUnity)
                return "1.00000000";
            if (decision.Policy == RasatYmScalePolicy.ForceCalculated)
                return NormalizeFactor(decision.CalculatedScaleFactor).ToString("0.00000000", CultureInfo.InvariantCulture);
            if (decision.Policy == RasatYmScalePolicy.ForceManual)
                return NormalizeFactor(decision.ManualScaleFactor).ToString("0.00000000", CultureInfo.InvariantCulture);
            if (decision.AlreadyScaledCount == decision.ActiveCount)
                return "1.00000000";
            if (decision.AlreadyScaledCount == 0)
                return NormalizeFactor(decision.CalculatedScaleFactor).ToString("0.00000000", CultureInfo.InvariantCulture);
            return "Karışık";
        }

        /// <summary>
        /// NaN, infinities, zero and negative values become 1.0, so -2 gives 1.0 and 0.9998 stays
        /// 0.9998.
        /// </summary>
        private static double NormalizeFactor(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0 ? 1.0 : value;
        }

        private static string BuildStatusText(RasatYmScaleDecision decision)
        {
            if (decision == null || decision.ActiveCount == 0)
                return "YM yok";
            if (decision.Policy == RasatYmScalePolicy.ForceCalculated)
                return "Zorla: Hesap K";
            if (decision.Policy == RasatYmScalePolicy.ForceUnity)
                return "Zorla: k=1";
            if (decision.Policy == RasatYmScalePolicy.ForceManual)
                return "Manuel k=" + NormalizeFactor(decision.ManualScaleFactor).ToString("0.00000000", CultureInfo.InvariantCulture);

            // Counts how many of the three state groups occur, and more than one gives "Karışık".
            // GetUsedFactorDisplay, by contrast, only separates already-scaled readings from the
            // rest, because unscaled and unknown readings get the same factor.
            var present = 0;
            if (decision.UnscaledCount > 0) present++;
            if (decision.AlreadyScaledCount > 0) present++;
            if (decision.UnknownCount > 0) present++;
            if (present > 1) return "Karışık";
            if (decision.AlreadyScaledCount > 0) return "Kaynakta ölçekli";
            if (decision.UnscaledCount > 0) return "Ham → Hesap K";
            return "Bilinmiyor → Hesap K";
        }

        private static string BuildDetailText(RasatYmScaleDecision decision)
        {
            if (decision == null)
                return "";
            // Builds four lines. Factors use eight decimals and the average uses four, with
            // invariant culture so the decimal separator is always '.'.
            return "Politika: " + GetPolicyText(decision.Policy, decision.ManualScaleFactor) + Environment.NewLine +
                   "Hesaplanan k: " + decision.CalculatedScaleFactor.ToString("0.00000000", CultureInfo.InvariantCulture) + Environment.NewLine +
                   "Aktif YM: " + decision.ActiveCount + "   Ham: " + decision.UnscaledCount + "   Ölçekli: " + decision.AlreadyScaledCount + "   Bilinmiyor: " + decision.UnknownCount + Environment.NewLine +
                   "Nihai YM: " + (decision.FinalAverageYm.HasValue ? decision.FinalAverageYm.Value.ToString("0.0000", CultureInfo.InvariantCulture) : "-");
        }
    }
}
