using System;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Application
{
    /// <summary>General backfill: the excavated volume less what the pipes and manholes occupy (never negative).</summary>
    public sealed class BackfillVolumeCalculator
    {
        public double CalculateGeneralBackfill(EarthworkResult result)
            => result == null ? 0.0 : Math.Max(0.0, result.CutVolumeM3 - result.PipeOccupiedVolumeM3 - result.ManholeOccupiedVolumeM3);
    }
}
