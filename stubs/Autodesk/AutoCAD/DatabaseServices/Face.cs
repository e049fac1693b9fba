// Stand-in for AutoCAD's Face (3DFACE): four corners (a triangle repeats the third) and edge visibility.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Face : Entity
    {
        private readonly Point3d[] _v = new Point3d[4];
        private readonly bool[] _visible = { true, true, true, true };

        public Face() { }
        public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3, bool e0, bool e1, bool e2, bool e3)
        {
            _v[0] = p0; _v[1] = p1; _v[2] = p2; _v[3] = p3;
            _visible[0] = e0; _visible[1] = e1; _visible[2] = e2; _visible[3] = e3;
        }

        /// <summary>A triangle: the fourth corner is the third.</summary>
        public Face(Point3d p0, Point3d p1, Point3d p2, bool e0, bool e1, bool e2, bool e3) : this(p0, p1, p2, p2, e0, e1, e2, e3) { }

        public Point3d GetVertexAt(short index) { Check(index); return _v[index]; }
        public void SetVertexAt(short index, Point3d p) { Check(index); _v[index] = p; }
        public bool IsEdgeVisibleAt(short index) { Check(index); return _visible[index]; }
        public void MakeEdgeVisibleAt(short index) { Check(index); _visible[index] = true; }
        public void MakeEdgeInvisibleAt(short index) { Check(index); _visible[index] = false; }
        private static void Check(short index) { if (index < 0 || index > 3) throw new Runtime.Exception(ErrorStatus.InvalidIndex); }

        protected override IEnumerable<Point3d> ExtentPoints()
        {
            for (int i = 0; i < 4; i++) if (i < 3 || !_v[3].Equals(_v[2])) yield return _v[i];
        }
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < 4; i++) _v[i] = m.Transform(_v[i]); }
        public override object Clone()
        {
            // The copy keeps only the corners, edge visibility, colour and layer; AutoCAD's Clone
            // also copies the other entity properties, such as linetype and visibility.
            var c = new Face(_v[0], _v[1], _v[2], _v[3], _visible[0], _visible[1], _visible[2], _visible[3]) { Color = Color };
            c.CopyLayerFrom(this);
            return c;
        }
    }
}
