/*
 * Declares the class GetObjectsGeometricPointStations in namespace _valmeTia with no members, so
 * it carries no behavior.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using System;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace _valmeTia
{
    class GetObjectsGeometricPointStations
    {
    }
}
