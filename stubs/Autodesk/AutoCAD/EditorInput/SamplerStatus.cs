// Stand-in for AutoCAD's SamplerStatus: what a jig's sample reports.
namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }
}
