// Stand-in for AutoCAD's SubEntityTraits: the colour and line weight of what is drawn next.
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class SubEntityTraits
    {
        public short Color { get; set; }
        public DatabaseServices.LineWeight LineWeight { get; set; }
    }
}
