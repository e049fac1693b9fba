// Stand-in for Civil 3D's FeatureLineCollection: the corridor feature lines of one point code.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class FeatureLineCollection : List<CorridorFeatureLine>
    {
        public FeatureLineCodeInfo FeatureLineCodeInfo { get; internal set; }
    }

    /// <summary>Stand-in for Civil 3D's FeatureLineCodeInfo: the code a feature line collection is made from.</summary>
    public class FeatureLineCodeInfo
    {
        public string CodeName { get; internal set; } = "";
    }
}
