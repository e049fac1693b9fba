/*
 * Decides whether a manhole type's custom lower and cover solid templates fit the height available
 * at a given site, or whether the standard heights must be kept. Resolve takes the type, the
 * lowest invert elevation and a top anchor elevation. It returns the effective heights, which
 * parts use templates, and a message whenever it falls back.
 */
using System;

namespace _valmeTia.SubStructureModulu.Experimental
{
    /// <summary>
    /// With no custom parts, or on fallback, the heights are the type's own lower height and its
    /// cover height (0 when the cover is off), and both Use flags are false.
    /// </summary>
    internal sealed class ExperimentalManholeCustomSolidFitDecision
    {
        public double EffectiveLowerHeight { get; set; }
        public double EffectiveCoverHeight { get; set; }
        public bool UseCustomLower { get; set; }
        public bool UseCustomCover { get; set; }
        public bool FallbackToStandard { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    internal static class ExperimentalManholeCustomSolidFitPolicy
    {
        private const double HeightTolerance = 0.000001;

        internal static ExperimentalManholeCustomSolidFitDecision Resolve(
            ExperimentalManholeAssemblyType type,
            double lowestInvertZ,
            double topAnchorZ)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            ExperimentalManholeCustomSolidFitDecision decision = new ExperimentalManholeCustomSolidFitDecision
            {
                EffectiveLowerHeight = type.LowerHeight,
                EffectiveCoverHeight = type.CoverEnabled ? type.CoverHeight : 0.0,
                UseCustomLower = false,
                UseCustomCover = false,
                FallbackToStandard = false,
                Message = string.Empty
            };

            // A part counts as custom only when its mode is CustomSolidTemplate and its key is
            // non-blank; the cover also needs CoverEnabled.
            bool lowerCustom = type.LowerSolidMode == ExperimentalSolidRepresentationMode.CustomSolidTemplate &&
                               !string.IsNullOrWhiteSpace(type.LowerSolidTemplateKey);
            bool coverCustom = type.CoverEnabled &&
                               type.CoverSolidMode == ExperimentalSolidRepresentationMode.CustomSolidTemplate &&
                               !string.IsNullOrWhiteSpace(type.CoverSolidTemplateKey);

            if (!lowerCustom && !coverCustom)
                return decision;

            double lowerTemplateHeight = type.LowerSolidTemplateHeight;
            double coverTemplateHeight = type.CoverSolidTemplateHeight;
            // A custom part with a template height of at most 1e-6 cannot be sized, so the
            // standard assembly is kept.
            if ((lowerCustom && lowerTemplateHeight <= HeightTolerance) ||
                (coverCustom && coverTemplateHeight <= HeightTolerance))
            {
                decision.FallbackToStandard = true;
                decision.Message = "Custom template yüksekliği V10 kaydında bulunamadı; standart assembly korundu. Baca tipini V10 ile bir kez yeniden kaydedin.";
                return decision;
            }

            // For example, with invert 100 and offset 0.3 the bottom is at 99.7, so a top anchor
            // at 101.5 gives a total of 1.8. A custom lower of 1.2 and a standard cover of 0.2
            // then leave a body of 0.4.
            double currentBottomZ = lowestInvertZ - type.InvertToBottomOffset;
            double availableTotalHeight = topAnchorZ - currentBottomZ;
            double effectiveLowerHeight = lowerCustom ? lowerTemplateHeight : type.LowerHeight;
            double effectiveCoverHeight = type.CoverEnabled
                ? (coverCustom ? coverTemplateHeight : type.CoverHeight)
                : 0.0;
            double availableBodyHeight = availableTotalHeight - effectiveLowerHeight - effectiveCoverHeight;

            // The body must stay strictly above the tolerance. In the example, a top at 101.0
            // leaves a body of -0.1 and forces the fallback.
            if (availableBodyHeight > HeightTolerance)
            {
                decision.EffectiveLowerHeight = effectiveLowerHeight;
                decision.EffectiveCoverHeight = effectiveCoverHeight;
                decision.UseCustomLower = lowerCustom;
                decision.UseCustomCover = coverCustom;
                return decision;
            }

            // The standard body height is only reported in the message and is not checked here; in
            // the 101.0 example it is 1.3 - 1.0 - 0.2 = 0.1.
            double standardBodyHeight = availableTotalHeight - type.LowerHeight - (type.CoverEnabled ? type.CoverHeight : 0.0);
            decision.FallbackToStandard = true;
            decision.Message = "Custom sabit parçalar bu baca yüksekliğine sığmadı; standart assembly korundu. | " +
                               "MevcutH=" + availableTotalHeight.ToString("0.###") +
                               " | CustomAlt=" + effectiveLowerHeight.ToString("0.###") +
                               " | CustomKapak=" + effectiveCoverHeight.ToString("0.###") +
                               " | CustomGövdeH=" + availableBodyHeight.ToString("0.###") +
                               " | StandardGövdeH=" + standardBodyHeight.ToString("0.###");
            return decision;
        }
    }
}
