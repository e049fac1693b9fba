// Stand-in for Civil 3D's SubassemblyTargetToOption: which of several targets a subassembly follows.
namespace Autodesk.Civil.DatabaseServices
{
    public enum SubassemblyTargetToOption { FirstTarget = 0, Nearest = 1 }
}
