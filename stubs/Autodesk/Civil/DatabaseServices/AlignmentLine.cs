// Stand-in for Civil 3D's AlignmentLine: a straight leg of an alignment.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class AlignmentLine : AlignmentEntity
    {
        public Point2d StartPoint { get; internal set; }
        public Point2d EndPoint { get; internal set; }
    }
}
