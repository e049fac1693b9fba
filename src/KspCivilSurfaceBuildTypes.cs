using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>What KspCivil3dSurfaceBuilder.Create builds: the TIN's name and style, the codes and the edits it adds.</summary>
    internal sealed class KspCivilSurfaceBuildOptions
    {
        public string Name = "KSP_YUZEY";
        /// <summary>Null: the drawing's first surface style.</summary>
        public ObjectId StyleId = ObjectId.Null;
        /// <summary>Null or empty: all codes.</summary>
        public HashSet<string> IncludedCodes;
        public bool AddCrossSectionBreaklines = true;
        public bool AddLongitudinalBreaklines = true;
        public bool AddTopologicalBoundary = true;
        public bool UseBatchCrossSectionBreaklines = true;
        public int BatchCrossSectionThreshold = 50;
        public string BreaklineSourceLayerName = "1E1_KSP_BREAKLINE_SRC";
        public double MidOrdinateDistance = 0.5;
        public double MaximumDistance;
        public double WeedingDistance;
        public double WeedingAngle;
        /// <summary>0 or less: 3.5 times the median station spacing.</summary>
        public double LongitudinalMaxStationGap;
        public int ValidationSampleLimit = 2000;
        public KspSurfaceTopologyResult PrecomputedTopology;
        public Action<int, string> Progress;
    }

    internal sealed class KspCivilSurfaceBuildResult
    {
        public ObjectId SurfaceId;
        public string SurfaceName;
        public int VertexCount;
        public int SkippedStationCount;
        public int CrossSectionBreaklineCount;
        public int HiddenBreaklineSourceCount;
        public string BreaklineSourceLayerName;
        public int LongitudinalBreaklineCount;
        public int OuterBoundaryCount;
        public int HideBoundaryCount;
        public int BoundaryVertexCount;
        public int BoundaryIntersectionVertexCount;
        public double MaximumElevationDifference;
        public int ValidationPointCount;
        public KspSurfaceTopologyResult Topology;
        public readonly List<string> Warnings = new List<string>();
    }

    internal static class KtbCivil3dAlignmentBuilder
    {
        /// <summary>The base name, else "base (2)", "base (3)"... the first that is not taken.</summary>
        public static string MakeUniqueName(string baseName, ICollection<string> existing)
        {
            string name = baseName;
            for (int i = 2; existing != null && existing.Contains(name); i++) name = baseName + " (" + i + ")";
            return name;
        }
    }
}
