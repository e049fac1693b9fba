// Stand-in for Civil 3D's station/elevation label in a profile view.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class StationElevationLabel : Entity
    {
        public ObjectId ProfileViewId { get; private set; }
        public ObjectId StyleId { get; set; }
        public ObjectId MarkerStyleId { get; set; }
        public ObjectId Profile1Id { get; set; }
        public double Station { get; set; }
        public double Elevation { get; set; }

        public static ObjectId Create(ObjectId profileViewId, ObjectId labelStyleId, ObjectId markerStyleId, double station, double elevation)
        {
            var view = (ProfileView)profileViewId.GetObject(OpenMode.ForRead);
            var label = new StationElevationLabel { ProfileViewId = profileViewId, StyleId = labelStyleId, MarkerStyleId = markerStyleId, Station = station, Elevation = elevation };
            var owner = (BlockTableRecord)view.OwnerId.GetObject(OpenMode.ForWrite);
            var id = owner.AppendEntity(label);
            view.Database.TransactionManager.AddNewlyCreatedDBObject(label, true);
            return id;
        }

        /// <summary>
        /// The extents here are only the labelled point; a Civil 3D label's extents also take in
        /// its drawn text and marker.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<Point3d> ExtentPoints()
        {
            var view = (ProfileView)ProfileViewId.GetObject(OpenMode.ForRead);
            double x = 0, y = 0;
            view.FindXYAtStationAndElevation(Station, Elevation, ref x, ref y);
            yield return new Point3d(x, y, 0);
        }
    }
}
