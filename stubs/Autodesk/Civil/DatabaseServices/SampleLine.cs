// Stand-in for Civil 3D's SampleLine: a line across its group's alignment, at the station where it crosses it.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SampleLine : Entity
    {
        public ObjectId GroupId { get; private set; }
        public SampleLineVertexCollection Vertices { get; private set; }
        public double Station { get; private set; }
        public string StyleName { get; set; } = "Standard";

        /// <summary>One section per surface that the group samples (made when first asked for, in the drawing's first section style).</summary>
        public ObjectIdCollection GetSectionIds()
        {
            var group = (SampleLineGroup)GroupId.GetObject(OpenMode.ForRead);
            var ids = new ObjectIdCollection();
            foreach (ObjectId sourceId in group.SectionSourceIds)
            {
                ObjectId id = ObjectId.Null;
                foreach (var o in Database.Objects)
                    if (o is Section s && !s.IsErased && s.SampleLineId == ObjectId && s.SourceId == sourceId) { id = o.ObjectId; break; }
                if (id.IsNull)
                {
                    var ms = (BlockTableRecord)Database.CurrentSpaceId.GetObject(OpenMode.ForWrite);
                    id = ms.AppendEntity(new Section { Name = Name + " - " + ((Entity)sourceId.GetObject(OpenMode.ForRead)).Name, SampleLineId = ObjectId, SourceId = sourceId, StyleId = new Styles.StylesRoot(Database).SectionStyles[0] });
                }
                ids.Add(id);
            }
            return ids;
        }

        public static ObjectId Create(string name, ObjectId groupId, Point2dCollection points)
        {
            var group = (SampleLineGroup)groupId.GetObject(OpenMode.ForWrite);
            var alignment = (Alignment)group.ParentAlignmentId.GetObject(OpenMode.ForRead);
            var mid = new Point2d((points[0].X + points[points.Count - 1].X) / 2, (points[0].Y + points[points.Count - 1].Y) / 2);
            double station = 0, offset = 0;
            alignment.StationOffset(mid.X, mid.Y, ref station, ref offset);
            var line = new SampleLine { Name = name, GroupId = groupId, Vertices = SampleLineVertexCollection.From(points, alignment), Station = station };
            var ms = (BlockTableRecord)groupId.Database.CurrentSpaceId.GetObject(OpenMode.ForWrite);
            var id = ms.AppendEntity(line);
            group.SampleLines.Add(id);
            return id;
        }
    }
}
