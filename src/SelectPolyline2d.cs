/*
 * Declares an empty class with no fields or methods, so it holds no selection logic.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using System.Runtime.CompilerServices;

namespace _valmeTia
{
    class SelectPolyline2d
    {
    }
}
