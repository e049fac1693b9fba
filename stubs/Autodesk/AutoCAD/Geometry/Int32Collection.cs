// Stand-in for AutoCAD's Int32Collection.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public class Int32Collection : List<int>
    {
        public Int32Collection() { }
    }
}
