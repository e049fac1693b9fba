/*
 * Holds the outcome of an analysis as a plain mutable record: a success flag, section counts for
 * Tbm, Natm and skipped sections, and an error message.
 */
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using Acad = Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;

namespace _valmeTia
{
    internal sealed class TunelGeometriAnalizResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Nothing here enforces that the Tbm, Natm and skipped counts add up to TotalSections.
        /// </summary>
        public int TotalSections { get; set; }
        public int TbmSections { get; set; }
        public int NatmSections { get; set; }
        public int SkippedSections { get; set; }
        public string Error { get; set; }
    }
}
