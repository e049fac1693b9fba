/*
 * Declares an internal class with only an empty public constructor; it holds no state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    internal class SurfaceMaskEngine
    {
        public SurfaceMaskEngine()
        {

        }
    }
}
