using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia.KesitDuzenleme.Civil3D
{
    /// <summary>
    /// The alignment's superelevation cross slope at a station for a rule token (LLO, LLI, LSO, LSI, RLO, RLI, RSO,
    /// RSI: left/right, lane/shoulder, outside/inside), as rise per outward unit (-0.02 is 2 % falling outward);
    /// null for any other token.
    /// </summary>
    public sealed class KesitDeverSaglayici
    {
        private static readonly Dictionary<string, SuperelevationCrossSegmentType> Segments = new Dictionary<string, SuperelevationCrossSegmentType>
        {
            { "LLO", SuperelevationCrossSegmentType.LeftOutLane }, { "LLI", SuperelevationCrossSegmentType.LeftInLane },
            { "LSO", SuperelevationCrossSegmentType.LeftOutShoulder }, { "LSI", SuperelevationCrossSegmentType.LeftInShoulder },
            { "RLO", SuperelevationCrossSegmentType.RightOutLane }, { "RLI", SuperelevationCrossSegmentType.RightInLane },
            { "RSO", SuperelevationCrossSegmentType.RightOutShoulder }, { "RSI", SuperelevationCrossSegmentType.RightInShoulder }
        };

        public double? Resolve(ObjectId alignmentId, double station, string token, bool addCriticalStation)
        {
            if (token == null || !Segments.TryGetValue(token.Trim().ToUpperInvariant(), out SuperelevationCrossSegmentType segment))
                return null;
            using (Transaction tr = alignmentId.Database.TransactionManager.StartTransaction())
            {
                var alignment = (Alignment)tr.GetObject(alignmentId, OpenMode.ForRead);
                double slope = alignment.GetCrossSlopeAtStation(station, segment, addCriticalStation);
                tr.Commit();
                return slope;
            }
        }
    }
}
