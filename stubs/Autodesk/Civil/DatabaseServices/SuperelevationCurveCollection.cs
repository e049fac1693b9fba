// Stand-in for Civil 3D's SuperelevationCurveCollection: the alignment's superelevation curves, each the stretch
// between two sub-entities (user-defined curves only).
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class SuperelevationCurveCollection : List<KeyValuePair<AlignmentSubEntity, AlignmentSubEntity>>
    {
        public void AddUserDefinedCurve(AlignmentSubEntity startEntity, AlignmentSubEntity endEntity)
            => Add(new KeyValuePair<AlignmentSubEntity, AlignmentSubEntity>(startEntity, endEntity));
    }
}
