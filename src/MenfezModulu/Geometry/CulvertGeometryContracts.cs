using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.MenfezModulu.Geometry
{
    public interface ICulvertAxisBreakProvider
    {
        /// <summary>
        /// Returns stations between the start and end stations where the axis must be split.
        /// </summary>
        IEnumerable<double> GetBreakStations(double startStation, double endStation);
    }

    /// <summary>
    /// Distances are measured along the axis from its start, and Length is the largest valid
    /// distance.
    /// </summary>
    public interface ICulvertAxisGeometry
    {
        double Length { get; }
        Point2d GetPoint(double distanceFromStart);
        Vector2d GetTangent(double distanceFromStart);
    }

    public interface ICulvertProfileGeometry
    {
        /// <summary>
        /// Uses the same along-axis distance as ICulvertAxisGeometry.
        /// </summary>
        double GetElevation(double distanceFromStart);
    }

    /// <summary>Marks an axis whose frame changes along its length (a curved axis).</summary>
    public interface ICulvertStationVaryingAxis { }

    /// <summary>Marks a profile that is not a single grade line.</summary>
    public interface ICulvertStationVaryingProfile { }
}
