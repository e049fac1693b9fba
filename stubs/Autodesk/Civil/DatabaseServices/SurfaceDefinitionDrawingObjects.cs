// Stand-in for Civil 3D's SurfaceDefinitionDrawingObjects: surface data from 3D faces and poly face meshes.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceDefinitionDrawingObjects
    {
        private readonly TinSurface _surface;
        internal SurfaceDefinitionDrawingObjects(TinSurface surface) { _surface = surface; }

        public SurfaceOperationAddDrawingObject AddFrom3DFaces(ObjectIdCollection faces, bool maintainEdges, string description) => Add(faces, description);
        public SurfaceOperationAddDrawingObject AddFromPolyFaces(ObjectIdCollection meshes, bool maintainEdges, string description) => Add(meshes, description);

        private SurfaceOperationAddDrawingObject Add(ObjectIdCollection ids, string description)
        {
            var pts = new List<Point3d>();
            foreach (ObjectId id in ids) pts.AddRange(((Autodesk.AutoCAD.DatabaseServices.Entity)id.GetObject(OpenMode.ForRead)).StandInPoints());
            return _surface.Append(new SurfaceOperationAddDrawingObject(pts, description));
        }
    }
}
