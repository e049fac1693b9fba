/*
 * Declares a class with only an empty parameterless constructor; it holds no state and performs no
 * work.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
namespace _valmeTia
{
    class CreateSurfaceFromHatch
    {
        public CreateSurfaceFromHatch()
        {
        }
    }
}
