// Stand-in for AutoCAD's BlendOptions: the options of a blend surface (the stand-in blends with straight rulings).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlendOptions
    {
        public double StartBulge { get; set; } = 0.5;
        public double EndBulge { get; set; } = 0.5;
    }
}
