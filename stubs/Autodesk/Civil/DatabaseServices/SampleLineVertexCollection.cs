// Stand-in for Civil 3D's SampleLineVertexCollection: a sample line's vertices in order, with a vertex where the
// line crosses its alignment (OffsetIndex 0); the others count away from it, right of the alignment positive,
// left negative.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SampleLineVertexCollection : List<SampleLineVertex>
    {
        internal static SampleLineVertexCollection From(Point2dCollection points, Alignment alignment)
        {
            var at = new List<Point2d>();
            var off = new List<double>();
            double station = 0, offset = 0;
            foreach (Point2d p in points) { alignment.StationOffset(p.X, p.Y, ref station, ref offset); at.Add(p); off.Add(offset); }
            int centre = off.FindIndex(o => Math.Abs(o) < 1e-9);
            for (int i = 1; centre < 0 && i < at.Count; i++)
            {
                if (Math.Sign(off[i - 1]) * Math.Sign(off[i]) >= 0) continue;
                // The crossing is found by halving the segment until its offset is zero.
                Point2d a = at[i - 1], b = at[i];
                for (int k = 0; k < 60; k++)
                {
                    Point2d m = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                    alignment.StationOffset(m.X, m.Y, ref station, ref offset);
                    if (Math.Sign(offset) == Math.Sign(off[i - 1])) a = m; else b = m;
                }
                at.Insert(i, new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2));
                off.Insert(i, 0);
                centre = i;
            }
            var c = new SampleLineVertexCollection();
            for (int i = 0; i < at.Count; i++) c.Add(new SampleLineVertex(centre < 0 ? i : Math.Sign(off[i]) * Math.Abs(i - centre), at[i]));
            return c;
        }
    }
}
