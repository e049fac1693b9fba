// Stand-in for Civil 3D's band kinds and places.
namespace Autodesk.Civil
{
    public enum BandType { ProfileData = 0, VertGeometry = 1, HorzGeometry = 2, VerticalGeometry = VertGeometry, HorizontalGeometry = HorzGeometry, Superelevation = 3, SectionalData = 4, PipeNetwork = 5, SectionData = 6, SectionSegment = 7 }
    public enum BandLocationType { Top = 0, Bottom = 1 }
}
