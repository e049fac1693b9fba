// Stand-in for Civil 3D's PointStyle: its marker settings.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class PointStyle : StyleBase
    {
        public CustomMarkerType CustomMarkerStyle { get; set; } = CustomMarkerType.CustomMarkerX;
        public double MarkerSize { get; set; } = 0.1;
    }

    public enum CustomMarkerType { CustomMarkerDot = 0, CustomMarkerNone = 1, CustomMarkerPlus = 2, CustomMarkerX = 3, CustomMarkerVertical = 4 }
}
