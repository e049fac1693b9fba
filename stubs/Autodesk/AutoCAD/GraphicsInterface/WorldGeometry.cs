// Stand-in for AutoCAD's WorldGeometry: keeps the preview lines drawn into it.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class WorldGeometry
    {
        public List<Point3d[]> Lines { get; } = new List<Point3d[]>();
        public List<Point3d[]> Circles { get; } = new List<Point3d[]>();
        /// <summary>Keeps the circle as its centre and a point on it.</summary>
        public bool Circle(Point3d center, double radius, Vector3d normal)
        {
            Circles.Add(new[] { center, center + normal.GetPerpendicularVector().GetNormal() * radius });
            return true;
        }
        public bool WorldLine(Point3d startPoint, Point3d endPoint) { Lines.Add(new[] { startPoint, endPoint }); return true; }
    }
}
