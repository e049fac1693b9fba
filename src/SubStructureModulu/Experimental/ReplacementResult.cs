/*
 * Holds the outcome of a replacement: whether it happened, a message, and the ids of the objects
 * listed as its replacements.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace _valmeTia.SubStructureModulu.Experimental
{
    public sealed class ReplacementResult
    {
        public bool Replaced { get; set; }

        public string Message { get; set; }

        public List<Autodesk.AutoCAD.DatabaseServices.ObjectId> ReplacementIds { get; set; } = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
    }
}
