// Stand-in for AutoCAD's Transparency: an alpha value (0 clear .. 255 opaque).
namespace Autodesk.AutoCAD.Colors
{
    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}
