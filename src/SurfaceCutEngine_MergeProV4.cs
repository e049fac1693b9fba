/*
 * Declares an internal class with no members or methods, so it carries no state and performs
 * nothing.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil;

namespace _valmeTia
{
    internal class SurfaceCutEngine_MergeProV4
    {
    }
}
