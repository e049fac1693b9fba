// Stand-in for Civil 3D's TIN line edits (add line, delete line, swap edge): applied to the triangles by location.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationTinLine : SurfaceOperation
    {
        internal enum Kind { Add, Delete, Swap }
        private readonly Kind _kind;
        private readonly Point3d _a, _b;
        internal SurfaceOperationTinLine(Kind kind, Point3d a, Point3d b) { _kind = kind; _a = a; _b = b; }

        internal override void Apply(SurfaceRebuild r) => r.Edits.Add(m =>
        {
            int a = m.IndexOf(_a, 1e-6), b = m.IndexOf(_b, 1e-6);
            if (a < 0 || b < 0) return;
            if (_kind == Kind.Add) m.AddLine(a, b);
            else if (_kind == Kind.Swap) m.Swap(a, b);
            else foreach (int t in m.TrianglesOfEdge(a, b, true)) m.States[t] = TinModel.Removed;
        });
    }
}
