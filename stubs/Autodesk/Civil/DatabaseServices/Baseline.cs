// Stand-in for Civil 3D's Baseline: an alignment and its profile in a corridor, with its regions.
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class Baseline
    {
        internal Baseline(string name, ObjectId alignmentId, ObjectId profileId)
        {
            Name = name; AlignmentId = alignmentId; ProfileId = profileId;
            BaselineRegions = new BaselineRegionCollection(this);
        }

        public string Name { get; set; }
        public ObjectId AlignmentId { get; set; }
        public ObjectId ProfileId { get; set; }
        public bool NeedsProcessing { get; set; } = true;
        public BaselineRegionCollection BaselineRegions { get; }

        private Alignment Alignment => (Alignment)AlignmentId.GetObject(OpenMode.ForRead);
        public double StartStation => Alignment.StartingStation;
        public double EndStation => Alignment.EndingStation;

        public double[] SortedStations() => BaselineRegions.SelectMany(r => r.SortedStations()).Distinct().OrderBy(s => s).ToArray();

        /// <summary>The alignment's direction at a station (a unit vector in the XY plane).</summary>
        public Vector3d GetDirectionAtStation(double station)
        {
            double x = 0, y = 0, bearing = 0;
            Alignment.PointLocation(station, 0, 0, ref x, ref y, ref bearing);
            return new Vector3d(Math.Cos(bearing), Math.Sin(bearing), 0);
        }

        /// <summary>The applied assembly at the last corridor station at or before the station.</summary>
        public AppliedAssembly GetAppliedAssemblyAtStation(double station)
        {
            foreach (BaselineRegion region in BaselineRegions)
            {
                if (station < region.StartStation - 1e-6 || station > region.EndStation + 1e-6) continue;
                var applied = region.AppliedAssemblies.LastOrDefault(a => a.Station <= station + 1e-6);
                if (applied != null) return applied;
            }
            throw new ArgumentException("eInvalidInput: no applied assembly at station " + station);
        }

        public BaselineFeatureLines MainBaselineFeatureLines => new BaselineFeatureLines(this);
    }
}
