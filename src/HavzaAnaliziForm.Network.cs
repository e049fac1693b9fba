using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm
    {
        /// <summary>A manhole of the network with its pipes in and out and the areas it collects.</summary>
        private sealed class NetworkNode
        {
            public ObjectId Id { get; set; }
            public string Handle { get; set; }
            public string Name { get; set; }
            public Point2d Position { get; set; }
            public List<NetworkEdge> Incoming { get; } = new List<NetworkEdge>();
            public List<NetworkEdge> Outgoing { get; } = new List<NetworkEdge>();
            public double AdditionalArea { get; set; }
            public double PolygonArea { get; set; }
            /// <summary>The area this manhole collects itself: its catchment polygons plus the area typed in.</summary>
            public double LocalArea => PolygonArea + AdditionalArea;
            public double CumulativeArea { get; set; }
            public double CumulativePipeLength { get; set; }
            public bool InCycle { get; set; }
        }

        /// <summary>A pipe between two manholes, directed downstream.</summary>
        private sealed class NetworkEdge
        {
            public ObjectId PipeId { get; set; }
            public string PipeHandle { get; set; }
            public string FromHandle { get; set; }
            public string ToHandle { get; set; }
            public double Length2D { get; set; }
            public bool DirectionFromElevation { get; set; }
        }

        /// <summary>A catchment boundary and the manhole it drains to.</summary>
        private sealed class CatchmentInfo
        {
            public ObjectId BoundaryId { get; set; }
            public string Handle { get; set; }
            public string Name { get; set; }
            public List<Point2d> Vertices { get; set; } = new List<Point2d>();
            public Point2d Centroid { get; set; }
            public double Area { get; set; }
            public string AssignedNodeHandle { get; set; }
            public string Note { get; set; }
        }

        private sealed class BacaChoice
        {
            public string Handle { get; set; }
            public string Display { get; set; }
            public override string ToString() => Display;
        }
    }
}
