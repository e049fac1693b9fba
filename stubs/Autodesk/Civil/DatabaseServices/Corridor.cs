// Stand-in for Civil 3D's Corridor. Civil's corridor modeller is not rebuilt: a corridor keeps its baselines,
// regions and their targets, and Rebuild places each region's assembly links at the region's stations.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    public class Corridor : Entity
    {
        public BaselineCollection Baselines { get; } = new BaselineCollection();
        public CorridorSurfaceCollection CorridorSurfaces { get; } = new CorridorSurfaceCollection();

        public void Rebuild()
        {
            foreach (Baseline baseline in Baselines)
            {
                foreach (BaselineRegion region in baseline.BaselineRegions) region.Rebuild();
                baseline.NeedsProcessing = false;
            }
        }

        /// <summary>The point codes of all applied assemblies, sorted.</summary>
        public string[] GetPointCodes() => Baselines.SelectMany(b => b.BaselineRegions).SelectMany(r => r.AppliedAssemblies)
            .SelectMany(a => a.Points).SelectMany(p => p.CorridorCodes).Distinct().OrderBy(c => c).ToArray();
    }
}
