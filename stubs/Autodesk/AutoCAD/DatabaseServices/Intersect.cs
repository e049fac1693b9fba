// Stand-in for AutoCAD's Intersect: which operands IntersectWith may extend.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }
}
