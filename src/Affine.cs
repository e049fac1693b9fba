/*
 * Declares an empty internal class, Affine, with no members.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.Internal;
using System.Windows.Forms;


namespace _valmeTia
{
    internal class Affine
    {
    }
}
