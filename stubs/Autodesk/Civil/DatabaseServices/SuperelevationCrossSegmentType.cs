// Stand-in for Civil 3D's SuperelevationCrossSegmentType: the cross segments whose slopes superelevation gives.
namespace Autodesk.Civil.DatabaseServices
{
    public enum SuperelevationCrossSegmentType
    {
        LeftOutShoulderCrossSlope,
        LeftOutLaneCrossSlope,
        LeftInLaneCrossSlope,
        LeftInShoulderCrossSlope,
        RightInShoulderCrossSlope,
        RightInLaneCrossSlope,
        RightOutLaneCrossSlope,
        RightOutShoulderCrossSlope
    }
}
