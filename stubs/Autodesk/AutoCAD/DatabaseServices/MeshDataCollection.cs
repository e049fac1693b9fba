// Stand-in for AutoCAD's MeshDataCollection: a mesh as vertices and a face list (count, then that many vertex indices).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class MeshDataCollection
    {
        public Point3dCollection VertexArray { get; } = new Point3dCollection();
        public Int32Collection FaceArray { get; } = new Int32Collection();
    }
}
