// Stand-in for AutoCAD's BulgeVertexCollection.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BulgeVertexCollection : List<BulgeVertex> { }
}
