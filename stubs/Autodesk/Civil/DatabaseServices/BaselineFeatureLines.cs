// Stand-in for Civil 3D's BaselineFeatureLines: a baseline's feature lines, one collection a point code, each
// line joining that code's points on one side of the applied assemblies of one region, station by station.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    public class BaselineFeatureLines
    {
        internal BaselineFeatureLines(Baseline baseline)
        {
            var byCode = new SortedDictionary<string, FeatureLineCollection>(System.StringComparer.OrdinalIgnoreCase);
            foreach (BaselineRegion region in baseline.BaselineRegions)
            {
                var lines = new Dictionary<string, CorridorFeatureLine>(System.StringComparer.OrdinalIgnoreCase);
                foreach (AppliedAssembly applied in region.AppliedAssemblies)
                    foreach (CalculatedPoint point in applied.Points)
                        foreach (string code in point.CorridorCodes)
                        {
                            string key = code + "|" + System.Math.Sign(System.Math.Round(point.StationOffsetElevationToBaseline.Y, 6));
                            if (!lines.TryGetValue(key, out CorridorFeatureLine line))
                            {
                                lines[key] = line = new CorridorFeatureLine { CodeName = code };
                                if (!byCode.TryGetValue(code, out FeatureLineCollection collection))
                                    byCode[code] = collection = new FeatureLineCollection { FeatureLineCodeInfo = new FeatureLineCodeInfo { CodeName = code } };
                                collection.Add(line);
                            }
                            var p = point.StationOffsetElevationToBaseline;
                            line.FeatureLinePoints.Add(new FeatureLinePoint(p.X, p.Y, p.Z));
                        }
            }
            FeatureLineCollectionMap = byCode.Values.ToList();
        }

        /// <summary>
        /// This is a plain list here, ordered by code without regard to case. In Civil 3D this
        /// property has its own type, FeatureLineCollectionMap.
        /// </summary>
        public List<FeatureLineCollection> FeatureLineCollectionMap { get; }
    }
}
