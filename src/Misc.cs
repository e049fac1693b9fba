/*
 * Plain data holders with no logic of their own. They carry text values, text positions, line
 * segments and frame limits between other code, either as AutoCAD Point3d values or as bare X/Y
 * doubles. Every property is a public get/set with no checks, so keeping related fields consistent
 * is up to callers.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

namespace _valmeTia
{
    /// <summary>
    /// Both list properties start null, so callers must assign them before adding items.
    /// textDoubles is a single value kept apart from the textValues list.
    /// </summary>
    public class textValueLocations
    {
        public List<double> textValues { get; set; }
        public double textDoubles { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public List<Point3d> textLocations { get; set; }
    }

    public class OtherTexts
    {
        public Point3d Location { get; set; }
        public string Txt { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
    }

    public class ForLongestLine
    {
        public double LongestLine { get; set; }
        public Point3d LineStart { get; set; }
        public Point3d LineEnd { get; set; }
        public double Length { get; set; }
        public string Txt { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
    }


    /// <summary>
    /// Holds only X and Y, so any Z from a Point3d is lost when converting into it.
    /// </summary>
    public class SegmentPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// Start and End start null. Two segments given the same SegmentPoint instance will see each
    /// other's edits.
    /// </summary>
    public class LineSegment
    {
        public SegmentPoint Start { get; set; }
        public SegmentPoint End { get; set; }
    }



    public class PointWithText
    {
        public Point3d Location { get; set; }
        public double Text { get; set; }

        public PointWithText(Point3d location, double text)
        {
            Location = location;
            Text = text;
        }
    }

    /// <summary>
    /// Has the same shape as PointWithText but is a distinct type, so neither can be passed where
    /// the other is expected.
    /// </summary>
    public class PointWithTexT
    {
        public Point3d Location { get; set; }
        public double Text { get; set; }

        // Constructor to initialize the properties
        public PointWithTexT(Point3d location, double text)
        {
            Location = location;
            Text = text;
        }
    }


    /// <summary>
    /// The three lists start empty, so a new frame can be appended to at once. The other properties
    /// start at their defaults: null strings, zero doubles and a zero Origin.
    /// </summary>
    public class KesitFrame
    {
        // Properties for text and polylines
        public List<textValueLocations> Texts { get; set; } = new List<textValueLocations>();
        public List<List<Point3d>> PolyLines { get; set; } = new List<List<Point3d>>();
        public List<int> PolyLineIndexes { get; set; } = new List<int>();
        public string KmText { get; set; }
        public string ReferansText { get; set; }
        public Point3d Origin { get; set; }
        public double LeftLimit { get; set; }
        public double RightLimit { get; set; }
        public double DownLimit { get; set; }
        public double UpLimit { get; set; }
        public double dwSOL { get; set; }
        public double dwSAG { get; set; }
    }
}
