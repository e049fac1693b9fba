// Stand-in for Civil 3D's SectionViewBandSetStyle: the band styles a new section view carries above and below.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SectionViewBandSetStyle : StyleBase
    {
        internal List<ObjectId> Top { get; } = new List<ObjectId>();
        internal List<ObjectId> Bottom { get; } = new List<ObjectId>();
    }
}
