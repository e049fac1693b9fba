// Stand-in for Civil 3D's DisplayStyle: whether (and how) one component of an object is drawn.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class DisplayStyle
    {
        public bool Visible { get; set; } = true;
        public string Layer { get; set; } = "0";
        public Autodesk.AutoCAD.Colors.Color Color { get; set; } = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByBlock, 0);
        internal DisplayStyle Copy() => (DisplayStyle)MemberwiseClone();
    }
}
