/*
 * Holds the data for one fillet alignment's effect on one road alignment: the ObjectIds and names
 * of both alignments, stations, an interval, side and pair role, two points, and the road-edge
 * targets chosen for it with their validation details.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal sealed class FilletRoadInfluence
    {
        public ObjectId FilletAlignmentId { get; set; }
        public string FilletAlignmentName { get; set; }

        public ObjectId RoadAlignmentId { get; set; }
        public string RoadAlignmentName { get; set; }

        public double TangentStation { get; set; }
        public double IntersectionStation { get; set; }
        /// <summary>
        /// The setters do not check IntervalStart against IntervalEnd, so their order is whatever
        /// the caller assigns.
        /// </summary>
        public double IntervalStart { get; set; }
        public double IntervalEnd { get; set; }

        public FilletRoadSide FilletSide { get; set; }
        public FilletRoadPairRole RoadPairRole { get; set; }

        public Point3d CorePoint { get; set; }
        public Point3d IntersectionPoint { get; set; }

        public ObjectId RemainingRoadEdgeTargetId { get; set; }
        public string RemainingRoadEdgeTargetHandle { get; set; }
        public ObjectId FilletSideRoadEdgeTargetId { get; set; }
        public string FilletSideRoadEdgeTargetHandle { get; set; }
        /// <summary>
        /// These four members describe how the road-edge targets were resolved; they hold defaults
        /// (false, null, 0, 0) until a caller sets them.
        /// </summary>
        public bool RoadEdgeTargetResolvedFromXData { get; set; }
        public string RoadEdgeTargetValidationMessage { get; set; }
        public double RoadEdgeTargetScore { get; set; }
        public int RoadEdgeTargetValidatedSampleCount { get; set; }
    }
}
