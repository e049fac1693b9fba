/*
 * Declares an internal class with no members, so it holds no state and does no work.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal class SurfaceCutEngine_MergeProV3_HATCH
    {
    }
}
