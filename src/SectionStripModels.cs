/*
 * Plain data passed through the strip computation: section points as offset and elevation, strip
 * regions as offset spans with a reason, per-offset samples of the two surfaces with a strip
 * decision, immutable tagged polyline points, and an analysis result that gathers cleaned point
 * lists, regions, samples and the reference's offset span.
 */
using System.Collections.Generic;

namespace _valmeTia
{
    // The strip (sıyırma) engine's data: section points, sampled decisions, strip regions and results.
    internal sealed class Section2DPoint
    {
        public double Offset { get; set; }
        public double Z { get; set; }
        /// <summary>
        /// Returns a new point with the same two values, so later edits to the copy leave this
        /// point unchanged.
        /// </summary>
        public Section2DPoint Clone() => new Section2DPoint { Offset = Offset, Z = Z };
    }

    internal sealed class StripRegion
    {
        public double StartOffset { get; set; }
        public double EndOffset { get; set; }
        public string Reason { get; set; }
    }

    internal sealed class StripSample
    {
        public double Offset { get; set; }
        /// <summary>
        /// Nullable elevations of the two surfaces at this offset; Strip holds the decision made
        /// for the offset and Reason its text.
        /// </summary>
        public double? ZA { get; set; }
        public double? ZR { get; set; }
        public bool HasA { get; set; }
        public bool HasR { get; set; }
        public bool Strip { get; set; }
        public string Reason { get; set; }
    }

    internal sealed class StripPolylinePoint
    {
        /// <summary>
        /// Values are set once here; the properties have no setters, so a point cannot change after
        /// it is created.
        /// </summary>
        public StripPolylinePoint(double offset, double z, string tag)
        {
            Offset = offset;
            Z = z;
            Tag = tag;
        }

        public double Offset { get; }
        public double Z { get; }
        public string Tag { get; }
    }

    internal sealed class SectionAnalysisResult
    {
        public List<Section2DPoint> CleanA { get; } = new List<Section2DPoint>();
        public List<Section2DPoint> CleanR { get; } = new List<Section2DPoint>();
        public List<StripRegion> Regions { get; } = new List<StripRegion>();
        public List<StripSample> Samples { get; } = new List<StripSample>();
        public double RStartOffset { get; set; }
        public double REndOffset { get; set; }
    }
}
