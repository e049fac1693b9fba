// Stand-in for Civil 3D's BaselineCollection: the baselines of a corridor.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class BaselineCollection : List<Baseline>
    {
        public Baseline Add(string baselineName, ObjectId alignmentId, ObjectId profileId)
        {
            var baseline = new Baseline(baselineName, alignmentId, profileId);
            Add(baseline);
            return baseline;
        }
    }
}
