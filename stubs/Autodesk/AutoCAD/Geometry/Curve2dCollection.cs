// Stand-in for AutoCAD's Curve2dCollection.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public class Curve2dCollection : List<Curve2d> { }
}
