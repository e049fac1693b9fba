// Stand-in for Civil 3D's Subassembly: a named piece of an assembly. Civil's subassembly programs are not
// rebuilt: a subassembly keeps the links it draws (offset and elevation relative to the baseline, with their
// link and point codes) and its target slots.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class Subassembly : Entity
    {
        internal sealed class TemplateLink
        {
            public string Code;
            public List<Point2d> Points = new List<Point2d>();
            public List<string> PointCodes = new List<string>();
        }

        internal readonly List<TemplateLink> Links = new List<TemplateLink>();
        internal readonly List<SubassemblyTargetInfo> Targets = new List<SubassemblyTargetInfo>();
    }
}
