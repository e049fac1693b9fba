// Stand-in for Civil 3D's SampleLineVertexCollection: a sample line's vertices in order.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SampleLineVertexCollection : List<SampleLineVertex>
    {
        internal static SampleLineVertexCollection From(Point2dCollection points)
        {
            var c = new SampleLineVertexCollection();
            for (int i = 0; i < points.Count; i++) c.Add(new SampleLineVertex(i, points[i]));
            return c;
        }
    }
}
