// Stand-in for AutoCAD's WorldGeometry: keeps the preview lines drawn into it.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class WorldGeometry
    {
        public List<Point3d[]> Lines { get; } = new List<Point3d[]>();
        public bool WorldLine(Point3d startPoint, Point3d endPoint) { Lines.Add(new[] { startPoint, endPoint }); return true; }
    }
}
