// Stand-in for Civil 3D's band styles: the band's size and the label styles it uses.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class BandStyle : LabelStyle
    {
        public BandType BandType { get; protected set; }
        public double BandHeight { get; set; } = 0.02;
        public double TextBoxWidth { get; set; } = 0.04;
        public double OffsetFromBand { get; set; }
        public double TextHeight { get; set; } = 0.0025;
        public ObjectId TitleTextLabelStyleId { get; set; }
    }

    public class ProfileDataBandStyle : BandStyle
    {
        public ProfileDataBandStyle() { BandType = BandType.ProfileData; }
        public ObjectId MajorIncrementLabelStyleId { get; set; }
        public ObjectId MinorIncrementLabelStyleId { get; set; }
        public ObjectId HGPLabelStyleId { get; set; }
        public ObjectId VGPLabelStyleId { get; set; }
        public ObjectId StationEquationLabelStyleId { get; set; }
        public ObjectId IncrementalDistanceLabelStyleId { get; set; }
    }

    public class HorizontalGeometryBandStyle : BandStyle
    {
        public HorizontalGeometryBandStyle() { BandType = BandType.HorzGeometry; }
        public ObjectId TangentLabelStyleId { get; set; }
        public ObjectId CurveLabelStyleId { get; set; }
        public ObjectId SpiralLabelStyleId { get; set; }
        public ObjectId PointOfIntersectionLabelStyleId { get; set; }
    }

    public class VerticalGeometryBandStyle : BandStyle
    {
        public VerticalGeometryBandStyle() { BandType = BandType.VertGeometry; }
        public ObjectId UphillTangentLabelStyleId { get; set; }
        public ObjectId DownhillTangentLabelStyleId { get; set; }
        public ObjectId CrestCurveLabelStyleId { get; set; }
        public ObjectId SagCurveLabelStyleId { get; set; }
    }

    public class SectionDataBandStyle : BandStyle
    {
        public SectionDataBandStyle() { BandType = BandType.SectionData; }
        public ObjectId MajorIncrementLabelStyleId { get; set; }
        public ObjectId MinorIncrementLabelStyleId { get; set; }
        public ObjectId GradeBreaksLabelStyleId { get; set; }
        public ObjectId SampleLineVerticesLabelStyleId { get; set; }
        public ObjectId IncrementalDistanceLabelStyleId { get; set; }
        public ObjectId CenterlineLabelStyleId { get; set; }
    }

    public class SectionSegmentBandStyle : BandStyle
    {
        public SectionSegmentBandStyle() { BandType = BandType.SectionSegment; }
        public ObjectId SegmentsLabelStyleId { get; set; }
    }
}
