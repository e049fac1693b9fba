/*
 * Plain data holders that carry settings into an export, totals and station ranges back out of it,
 * and a preview made of sections ordered by the list they are added to, each holding offset and
 * elevation points. None of the types has logic beyond null defaults in constructors.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal sealed class KtbKspLeicaExportRequest
    {
        public string KtbPath;
        public string KspPath;
        public string OutputPath;
        public string AlignmentName;
        public string SurfaceName = "KSP";
        /// <summary>
        /// Both flags start true, so a request that only sets paths writes point codes and
        /// interpolation unless a caller clears them.
        /// </summary>
        public bool WritePointCodes = true;
        public bool WriteRoadRunnerInterpolation = true;
    }

    internal sealed class KtbKspLeicaExportResult
    {
        public int SectionCount;
        public int PointCount;
        public int HorizontalCurveCount;
        public int ProfilePviCount;
        public double StartStation;
        public double EndStation;
        public double AlignmentEndStation;
        public string OutputPath;
    }

    internal sealed class KtbKspPreviewPoint
    {
        public readonly double Offset;
        public readonly double Elevation;
        public readonly string Code;

        public KtbKspPreviewPoint(double offset, double elevation, string code)
        {
            Offset = offset;
            Elevation = elevation;
            // A null code becomes an empty string, so readers can use Code without null checks.
            Code = code ?? string.Empty;
        }
    }

    internal sealed class KtbKspPreviewSection
    {
        public readonly double Station;
        public readonly List<KtbKspPreviewPoint> Points;

        public KtbKspPreviewSection(double station, List<KtbKspPreviewPoint> points)
        {
            Station = station;
            // A null list becomes a new empty list, so Points is never null after construction.
            Points = points ?? new List<KtbKspPreviewPoint>();
        }
    }

    internal sealed class KtbKspPreviewData
    {
        public double AlignmentStartStation;
        public double AlignmentEndStation;
        public int HorizontalCurveCount;
        public int ProfilePviCount;
        /// <summary>
        /// The list is created here and the field is readonly, so callers add sections to it rather
        /// than replace it.
        /// </summary>
        public readonly List<KtbKspPreviewSection> Sections = new List<KtbKspPreviewSection>();
    }
}
