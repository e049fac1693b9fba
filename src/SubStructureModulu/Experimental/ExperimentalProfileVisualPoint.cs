/*
 * Plain mutable pair of an Offset value and a Z value, with no behaviour.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.SubStructureModulu.Experimental
{
    internal sealed class ExperimentalProfileVisualPoint
    {
        public double Offset { get; set; }
        public double Z { get; set; }
    }
}
