// Stand-in for Civil 3D's ProfileView: the graph of an alignment's profiles, placed at a point. Nothing is drawn.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class ProfileView : Entity
    {
        public ProfileView() { }
        public ProfileView(string name, ObjectId alignmentId, Point3d location) { Name = name; AlignmentId = alignmentId; Location = location; }
        public ObjectId AlignmentId { get; private set; }
        public Point3d Location { get; set; }
    }
}
