// Stand-in for Civil 3D's CorridorFeatureLine: the points of one code joined from station to station.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class CorridorFeatureLine
    {
        public string CodeName { get; internal set; } = "";
        public List<FeatureLinePoint> FeatureLinePoints { get; } = new List<FeatureLinePoint>();
    }
}
