/*
 * Classifies a depth change between two points as a slope or a step, and gets a step width from
 * the depth difference through an adaptive resolver.
 */
using System;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    public sealed class TransitionResolver
    {
        private readonly AdaptiveStepWidthResolver _stepWidth = new AdaptiveStepWidthResolver();

        public ExcavationTransitionKind Classify(double horizontalDistance, double zA, double zB, double horizontalPerVertical)
        {
            double hv = Math.Max(0.000001, horizontalPerVertical);
            double requiredHorizontal = Math.Abs(zA - zB) * hv;
            // A tiny tolerance keeps exact fits as slopes: distance 3, depths 2 and 0.5, ratio 2
            // needs 3, giving Slope.
            return horizontalDistance + 0.000000000001 >=
                requiredHorizontal
                    ? ExcavationTransitionKind.Slope
                    : ExcavationTransitionKind.Step;
        }

        public double ResolveStepWidth(double zA, double zB, ExcavationSettings settings)
        {
            return _stepWidth.Resolve(Math.Abs(zA - zB), settings);
        }
    }
}
