// Stand-in for Civil 3D's SectionPointCollection: the points of a section in offset order.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class SectionPointCollection : List<SectionPoint>
    {
    }
}
