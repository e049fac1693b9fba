// Stand-in for AutoCAD's MeshFaceterData: the faceter's settings (kept; the stand-in faceter is exact for what it meshes).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class MeshFaceterData
    {
        public int FaceterMeshType { get; set; }
        public double FaceterDevSurface { get; set; }
        public double FaceterDevNormal { get; set; }
        public double FaceterMaxEdgeLength { get; set; }
    }
}
