// Stand-in for Civil 3D's profile view: a grid placed in the drawing that shows an alignment's profiles by station
// and elevation, with data bands above and below.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class ProfileView : Entity
    {
        public override string Name { get; set; }
        public ObjectId AlignmentId { get; set; }
        public Point3d Location { get; set; }
        public double StationStart { get; set; }
        public double StationEnd { get; set; }
        public double ElevationMin { get; set; }
        public double ElevationMax { get; set; }
        public double VerticalScale { get; set; } = 10;
        public ProfileViewBandSet Bands { get; } = new ProfileViewBandSet();
        public bool SplitProfileView { get; set; }
        public StationRangeType StationRangeMode { get; set; } = StationRangeType.Automatic;
        public ElevationRangeType ElevationRangeMode { get; set; } = ElevationRangeType.Automatic;

        /// <summary>The station/elevation labels placed in this view.</summary>
        public ObjectIdCollection GetProfileViewLabelIds()
        {
            var ids = new ObjectIdCollection();
            if (Database == null) return ids;
            foreach (var o in Database.Objects) if (o is StationElevationLabel l && l.ProfileViewId == ObjectId) ids.Add(o.ObjectId);
            return ids;
        }

        public ObjectId StyleId { get; set; }
        public ObjectId BandSetStyleId { get; set; }

        /// <summary>
        /// Places a view of the alignment's whole station range at the point; its elevation range covers the
        /// alignment's profiles (rounded out to whole metres); its bands are the band set's.
        /// </summary>
        public static ObjectId Create(ObjectId alignmentId, Point3d insertionPoint, string profileViewName, ObjectId bandSetId, ObjectId profileViewStyleId)
        {
            var alignment = (Alignment)alignmentId.GetObject(OpenMode.ForRead);
            var db = alignment.Database;
            double min = double.MaxValue, max = double.MinValue;
            foreach (ObjectId pid in alignment.GetProfileIds())
                foreach (var pvi in ((Profile)pid.GetObject(OpenMode.ForRead)).PVIs) { min = System.Math.Min(min, pvi.Elevation); max = System.Math.Max(max, pvi.Elevation); }
            if (min > max) { min = 0; max = 10; }
            var view = new ProfileView
            {
                Name = profileViewName, AlignmentId = alignmentId, Location = insertionPoint, StyleId = profileViewStyleId, BandSetStyleId = bandSetId,
                StationStart = alignment.StartingStation, StationEnd = alignment.EndingStation,
                ElevationMin = System.Math.Floor(min), ElevationMax = System.Math.Ceiling(max)
            };
            // The view carries its band set's bands.
            if (!bandSetId.IsNull && bandSetId.GetObject(OpenMode.ForRead) is Styles.ProfileViewBandSetStyle set)
            {
                foreach (var band in set.Top) view.Bands.GetTopBandItems().Add(band);
                foreach (var band in set.Bottom) view.Bands.GetBottomBandItems().Add(band);
            }
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite);
            var id = ms.AppendEntity(view);
            db.TransactionManager.AddNewlyCreatedDBObject(view, true);
            return id;
        }

        /// <summary>The drawing point of a station and elevation (one unit a metre along, VerticalScale up).</summary>
        public bool FindXYAtStationAndElevation(double station, double elevation, ref double x, ref double y)
        {
            if (station < StationStart - 1e-9 || station > StationEnd + 1e-9) return false;
            x = Location.X + (station - StationStart);
            y = Location.Y + (elevation - ElevationMin) * VerticalScale;
            return true;
        }

        public bool FindStationAndElevationAtXY(double x, double y, ref double station, ref double elevation)
        {
            station = StationStart + (x - Location.X);
            elevation = ElevationMin + (y - Location.Y) / VerticalScale;
            return station >= StationStart - 1e-9 && station <= StationEnd + 1e-9;
        }

        protected override System.Collections.Generic.IEnumerable<Point3d> ExtentPoints()
        {
            yield return Location;
            yield return new Point3d(Location.X + StationEnd - StationStart, Location.Y + (ElevationMax - ElevationMin) * VerticalScale, 0);
        }
    }

    public enum StationRangeType { Automatic = 0, UserSpecified = 1 }
    public enum ElevationRangeType { Automatic = 0, UserSpecified = 1 }
}
