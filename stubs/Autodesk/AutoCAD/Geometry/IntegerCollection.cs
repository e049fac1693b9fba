// Stand-in for AutoCAD's IntegerCollection.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public class IntegerCollection : List<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) : base(values) { }
    }
}
