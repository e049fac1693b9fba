using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Colors;

namespace _valmeTia
{
    /// <summary>
    /// Holds one run's settings, its count statistics and the ordered list of sections together;
    /// Sections can be set only inside this class, so callers fill the existing list instead of
    /// replacing it.
    /// </summary>
    internal sealed class TinKesitDataset
    {
        public string Version { get; set; }
        public string AlignmentName { get; set; }
        public string SurfaceName { get; set; }
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        public double Interval { get; set; }
        public double MergeTolerance { get; set; }
        public string LeftPrefix { get; set; }
        public string RightPrefix { get; set; }
        public string CenterCode { get; set; }
        public bool AddCenterPoint { get; set; }
        public string CrossSectionSurfaceName { get; set; }
        public bool WriteRoadRunnerConnections { get; set; }
        public double LongitudinalMatchTolerance { get; set; }

        /// <summary>
        /// These counters are plain settable values, and nothing here keeps them in step with
        /// Sections.
        /// </summary>
        public int SurfaceTriangleCount { get; set; }
        public int UniqueEdgeCount { get; set; }
        public int RawIntersectionCount { get; set; }
        public int DuplicateIntersectionReductionCount { get; set; }
        public int CenterPointCount { get; set; }
        public int LongitudinalConnectionCount { get; set; }
        public int EmptySectionCount { get; set; }

        public List<TinKesitSectionData> Sections { get; private set; }

        public TinKesitDataset()
        {
            // Every new dataset starts as version "3.0" with an empty Sections list, so
            // TotalPointCount reads 0 until sections are added.
            Version = "3.0";
            Sections = new List<TinKesitSectionData>();
        }

        /// <summary>
        /// Recomputed on every read by summing Points.Count over all sections; for example,
        /// sections with 4 and 7 points give 11. Each section's Points must be non-null.
        /// </summary>
        public int TotalPointCount
        {
            get
            {
                int total = 0;
                for (int i = 0; i < Sections.Count; i++) total += Sections[i].Points.Count;
                return total;
            }
        }
    }

    internal sealed class TinKesitProgressInfo
    {
        public string Stage { get; set; }
        public int Current { get; set; }
        public int Total { get; set; }
        public int Percent
        {
            get
            {
                // A Total of zero or less returns 0 instead of dividing by zero.
                if (Total <= 0) return 0;
                // Multiplying by 100.0 first makes the division floating point, so Current*100
                // cannot overflow an int; Current 37 of Total 120 gives 30.83, truncated to 30.
                int p = (int)((Current * 100.0) / Total);
                if (p < 0) return 0;
                if (p > 100) return 100;
                return p;
            }
        }
    }
}
