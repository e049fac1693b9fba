// Stand-in for AutoCAD's DxfCode: the group codes the plug-in names.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode
    {
        Invalid = -9999, Start = 0, Text = 1, XRefPath = 1, ShapeName = 2, BlockName = 2, AttributeTag = 2, SymbolTableName = 2,
        Handle = 5, LinetypeName = 6, TextStyleName = 7, LayerName = 8, XCoordinate = 10, YCoordinate = 20, ZCoordinate = 30,
        Elevation = 38, Thickness = 39, Real = 40, TxtSize = 40, Angle = 50, ColorName = 430, Visibility = 60, Color = 62,
        Int16 = 70, Int32 = 90, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002,
        ExtendedDataLayerName = 1003, ExtendedDataBinaryChunk = 1004, ExtendedDataHandle = 1005, ExtendedDataXCoordinate = 1010,
        ExtendedDataReal = 1040, ExtendedDataDist = 1041, ExtendedDataScale = 1042, ExtendedDataInteger16 = 1070,
        ExtendedDataInteger32 = 1071, Subclass = 100, SoftPointerId = 330, HardPointerId = 340, HardOwnershipId = 360,
        Int64 = 160, Int8 = 280, Bool = 290, BinaryChunk = 310, Operator = -4
    }
}
