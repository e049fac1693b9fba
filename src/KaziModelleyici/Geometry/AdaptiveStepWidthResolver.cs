using System;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    /// <summary>
    /// Plan width of the step between two bottom levels: the preferred width for a step of up to one unit of
    /// height, growing with the height, always within the minimum and maximum widths.
    /// </summary>
    public sealed class AdaptiveStepWidthResolver
    {
        public double Resolve(double elevationDifference, ExcavationSettings settings)
        {
            double dz = Math.Abs(elevationDifference);
            if (dz <= settings.ElevationTolerance) return settings.MinimumStepPlanWidth;
            double width = settings.PreferredStepPlanWidth * Math.Max(1.0, dz);
            return Math.Max(settings.MinimumStepPlanWidth, Math.Min(settings.MaximumStepPlanWidth, width));
        }
    }
}
