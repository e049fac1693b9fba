// Stand-in for Civil 3D's SectionSourceCollection: the section sources of a sample line group.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class SectionSourceCollection : List<SectionSource>
    {
    }
}
