// Stand-in for AutoCAD's SweepOptionsAlignOption.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum SweepOptionsAlignOption { NoAlignment = 0, AlignSweepEntityToPath = 1, TranslateSweepEntityToPath = 2, TranslatePathToSweepEntity = 3 }
}
