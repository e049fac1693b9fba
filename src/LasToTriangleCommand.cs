/*
 * Registers the AutoCAD command 1E1_LAS_UCGEN, which directly calls LasModuleLauncher.OpenLicensed
 * with no arguments.
 */
using Autodesk.AutoCAD.Runtime;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    public sealed class LasToTriangleCommand
    {
        [CommandMethod("1E1_LAS_UCGEN")]
        public static void OpenLasTriangleModelForm()
        {
            LasModuleLauncher.OpenLicensed();
        }
    }
}
