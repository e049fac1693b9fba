// Stand-in for Civil 3D's SampleLine: a line across its group's alignment, at the station where it crosses it.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SampleLine : Entity
    {
        public ObjectId GroupId { get; private set; }
        public Point2dCollection Vertices { get; private set; }
        public double Station { get; private set; }

        public static ObjectId Create(string name, ObjectId groupId, Point2dCollection points)
        {
            var group = (SampleLineGroup)groupId.GetObject(OpenMode.ForWrite);
            var alignment = (Alignment)group.ParentAlignmentId.GetObject(OpenMode.ForRead);
            var mid = new Point2d((points[0].X + points[points.Count - 1].X) / 2, (points[0].Y + points[points.Count - 1].Y) / 2);
            double station = 0, offset = 0;
            alignment.StationOffset(mid.X, mid.Y, ref station, ref offset);
            var line = new SampleLine { Name = name, GroupId = groupId, Vertices = new Point2dCollection(points.ToArray()), Station = station };
            var ms = (BlockTableRecord)groupId.Database.CurrentSpaceId.GetObject(OpenMode.ForWrite);
            var id = ms.AppendEntity(line);
            group.SampleLines.Add(id);
            return id;
        }
    }
}
