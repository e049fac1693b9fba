/*
 * Data carried between TinKesitXmlForm, the cross-section build and the LandXML writer. The
 * request holds the user's choices, and each section holds its station, points and connections.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>What the TIN→cross-section LandXML export is asked to do.</summary>
    internal sealed class TinKesitXmlRequest
    {
        /// <summary>
        /// The form fills every property from its controls. The numbers arrive just as parsed from
        /// the text, with no range checks on the way.
        /// </summary>
        public ObjectId AlignmentId { get; set; }
        public ObjectId SurfaceId { get; set; }
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        public double Interval { get; set; }
        public double MergeTolerance { get; set; }
        public double LongitudinalMatchTolerance { get; set; }
        public string LeftPrefix { get; set; }
        public string RightPrefix { get; set; }
        public string CenterCode { get; set; }
        public string CrossSectionSurfaceName { get; set; }
        public bool AddCenterPoint { get; set; }
        public bool WriteRoadRunnerConnections { get; set; }
    }

    internal sealed class TinKesitSectionData
    {
        public int Index { get; set; }
        public double Station { get; set; }
        public double LeftOffset { get; set; }
        public double RightOffset { get; set; }
        public int SpanCount { get; set; }
        /// <summary>
        /// Both lists are created with the section and exposed get-only, so they are never null and
        /// are filled by adding to them.
        /// </summary>
        public List<TinKesitPointData> Points { get; } = new List<TinKesitPointData>();
        public List<TinKesitConnectionData> Connections { get; } = new List<TinKesitConnectionData>();
    }

    internal sealed class TinKesitPointData
    {
        public double Offset { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Station { get; set; }
        public TinKesitPointSource Source { get; set; }
        public int SourceIntersectionCount { get; set; }
        public int SpanIndex { get; set; }
        public bool ConnectLongitudinal { get; set; }
        public string Code { get; set; }
        public string Uid { get; set; }
    }

    /// <summary>A RoadRunner connection from a point of the previous section to one of this section.</summary>
    internal sealed class TinKesitConnectionData
    {
        /// <summary>
        /// The two codes are set only here: the first names the point in the previous section, the
        /// second the point in this one.
        /// </summary>
        public TinKesitConnectionData(string previousCode, string currentCode) { PreviousCode = previousCode; CurrentCode = currentCode; }
        public string PreviousCode { get; }
        public string CurrentCode { get; }
    }
}
