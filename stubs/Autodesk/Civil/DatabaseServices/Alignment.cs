// Stand-in for Civil 3D's Alignment: a horizontal path of lines and circular arcs, stations counted
// from StartingStation. PointLocation and StationOffset are computed from that geometry (offset positive to the
// right). Its profiles are the Profile objects whose AlignmentId is this alignment.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Civil.DatabaseServices
{
    public class Alignment : Entity
    {
        /// <summary>The horizontal geometry: lines and circular arcs end to end.</summary>
        internal readonly List<AlignmentLeg> Legs = new List<AlignmentLeg>();

        public Alignment() { }
        public Alignment(string name, IEnumerable<Point2d> vertices, double startingStation)
        {
            Name = name; StartingStation = startingStation;
            var v = new List<Point2d>(vertices);
            for (int i = 1; i < v.Count; i++) Legs.Add(AlignmentLeg.Line(v[i - 1], v[i]));
        }

        public override string Name { get; set; }
        public double StartingStation { get; private set; }
        public double Length { get { double l = 0; foreach (var g in Legs) l += g.Length; return l; } }
        public double EndingStation => StartingStation + Length;
        public ObjectId LabelSetId { get; set; }
        public ObjectId SiteId { get; set; }
        public double DesignSpeed { get; set; }
        public AlignmentType AlignmentType { get; set; } = AlignmentType.Centerline;

        /// <summary>Creates an alignment from a polyline's segments (bulges become arcs) in the drawing's model space.</summary>
        public static ObjectId Create(Autodesk.Civil.ApplicationServices.CivilDocument document, PolylineOptions plineOptions, string alignmentName, ObjectId siteId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            var pl = (Polyline)plineOptions.PlineId.GetObject(OpenMode.ForRead);
            var db = pl.Database;
            var alignment = new Alignment { Name = alignmentName, StyleId = styleId, LabelSetId = labelSetId, SiteId = siteId };
            int n = pl.NumberOfVertices, segs = pl.Closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                var a = pl.GetPoint2dAt(i); var b = pl.GetPoint2dAt((i + 1) % n);
                double bulge = pl.GetBulgeAt(i);
                alignment.Legs.Add(bulge == 0 ? AlignmentLeg.Line(a, b) : AlignmentLeg.ArcByBulge(a, b, bulge));
            }
            if (!layerId.IsNull) alignment.LayerId = layerId;
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite);
            var id = ms.AppendEntity(alignment);
            db.TransactionManager.AddNewlyCreatedDBObject(alignment, true);
            if (plineOptions.EraseExistingEntities) pl.Erase();
            return id;
        }

        /// <summary>The same, with the layer, style and label set given by name (the stand-in has no sites: the site name is kept out).</summary>
        public static ObjectId Create(Autodesk.Civil.ApplicationServices.CivilDocument document, PolylineOptions plineOptions, string alignmentName, string siteName, string layerName, string styleName, string labelSetName)
        {
            var db = plineOptions.PlineId.Database;
            var layers = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead);
            if (!layers.Has(layerName)) throw new ArgumentException("eKeyNotFound: layer " + layerName);
            var styles = document.Styles;
            if (!styles.AlignmentStyles.Contains(styleName)) throw new ArgumentException("eKeyNotFound: alignment style " + styleName);
            if (!styles.LabelSetStyles.AlignmentLabelSetStyles.Contains(labelSetName)) throw new ArgumentException("eKeyNotFound: alignment label set " + labelSetName);
            return Create(document, plineOptions, alignmentName, ObjectId.Null, layers[layerName], styles.AlignmentStyles[styleName], styles.LabelSetStyles.AlignmentLabelSetStyles[labelSetName]);
        }

        /// <summary>Geometry is kept up to date as it changes: nothing is left to update.</summary>
        public void Update() { }

        /// <summary>
        /// The extend flag is ignored here, and the point found always lies on the legs themselves,
        /// with Z = 0. In AutoCAD, Curve.GetClosestPointTo with extend set to true may return a
        /// point on the curve's extension.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d point, bool extend)
        {
            double station = 0, offset = 0, x = 0, y = 0;
            StationOffset(point.X, point.Y, ref station, ref offset);
            PointLocation(station, 0, ref x, ref y);
            return new Point3d(x, y, 0);
        }

        /// <summary>The distance along the alignment from its start to a point on it.</summary>
        public double GetDistAtPoint(Point3d point)
        {
            // Here any point is projected onto its nearest leg, so a point off the alignment still
            // gets a distance. AutoCAD's Curve.GetDistAtPoint throws for a point that is not on
            // the curve.
            double station = 0, offset = 0;
            StationOffset(point.X, point.Y, ref station, ref offset);
            return station - StartingStation;
        }

        /// <summary>Station and offset of a point; a point beyond the tolerance or off the ends has none.</summary>
        public void StationOffset(double easting, double northing, double tolerance, ref double station, ref double offset)
        {
            double s = 0, o = 0;
            StationOffset(easting, northing, ref s, ref o);
            double x = 0, y = 0;
            PointLocation(s, o, ref x, ref y);
            if (Math.Abs(o) > tolerance || new Point2d(x, y).GetDistanceTo(new Point2d(easting, northing)) > 1e-6)
                throw new PointNotOnEntityException("The point is not within the tolerance of the alignment " + Name + ".");
            station = s; offset = o;
        }

        protected override IEnumerable<Point3d> ExtentPoints()
        {
            foreach (var g in Legs) for (int k = 0; k <= 8; k++) { var p = g.PointAt(g.Length * k / 8); yield return new Point3d(p.X, p.Y, 0); }
        }

        /// <summary>The point at a station and offset, with the alignment's direction there (radians from the X axis).</summary>
        public void PointLocation(double station, double offset, double tolerance, ref double easting, ref double northing, ref double bearing)
        {
            PointLocation(station, offset, ref easting, ref northing);
            double d = station - StartingStation;
            for (int i = 0; i < Legs.Count; i++)
            {
                if (d <= Legs[i].Length + 1e-9 || i == Legs.Count - 1) { var v = Legs[i].DirectionAt(Math.Max(0, Math.Min(d, Legs[i].Length))); bearing = Math.Atan2(v.Y, v.X); return; }
                d -= Legs[i].Length;
            }
        }

        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            if (station < StartingStation - 1e-6 || station > EndingStation + 1e-6) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: station out of range");
            double d = station - StartingStation;
            for (int i = 0; i < Legs.Count; i++)
            {
                var g = Legs[i];
                if (d <= g.Length + 1e-9 || i == Legs.Count - 1)
                {
                    double t = Math.Max(0, Math.Min(d, g.Length));
                    var p = g.PointAt(t); var dir = g.DirectionAt(t);
                    easting = p.X + dir.Y * offset;
                    northing = p.Y - dir.X * offset;
                    return;
                }
                d -= g.Length;
            }
        }

        /// <summary>
        /// Civil 3D throws PointNotOnEntityException when the point lies before the start or past
        /// the end of the alignment. This stub instead takes the nearest point on any leg, clamped
        /// to that leg's ends, so a point past either end gets that end's station. With no legs,
        /// station and offset are left as they were passed in.
        /// </summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            double best = double.MaxValue, run = 0;
            var q = new Point2d(easting, northing);
            foreach (var g in Legs)
            {
                double t = g.Project(q);
                var foot = g.PointAt(t); var dir = g.DirectionAt(t);
                double dist = foot.DistanceTo(q);
                if (dist < best)
                {
                    best = dist; station = StartingStation + run + t;
                    offset = (q - foot).DotProduct(new Vector2d(dir.Y, -dir.X));
                }
                run += g.Length;
            }
        }

        /// <summary>The plan point at a distance from the alignment's start (Z = 0).</summary>
        public Point3d GetPointAtDist(double distance)
        {
            double x = 0, y = 0;
            PointLocation(StartingStation + distance, 0, ref x, ref y);
            return new Point3d(x, y, 0);
        }

        public ObjectIdCollection GetSampleLineGroupIds()
        {
            var ids = new ObjectIdCollection();
            if (Database == null) return ids;
            foreach (var o in Database.Objects)
                if (o is SampleLineGroup g && !g.IsErased && g.ParentAlignmentId == ObjectId) ids.Add(o.ObjectId);
            return ids;
        }

        public SuperelevationCriticalStationCollection SuperelevationCriticalStations { get; } = new SuperelevationCriticalStationCollection();
        public SuperelevationCurveCollection SuperelevationCurves { get; } = new SuperelevationCurveCollection();

        public double GetCrossSlopeAtStation(double station, SuperelevationCrossSegmentType segment, bool addCriticalStation)
            => SuperelevationCriticalStations.SlopeAt(station, segment);

        /// <summary>The alignment's entities: one line or arc a leg.</summary>
        public AlignmentEntityCollection Entities => new AlignmentEntityCollection(this);

        public ObjectIdCollection GetProfileIds() => OwnedIds<Profile>(p => p.AlignmentId);
        public ObjectIdCollection GetProfileViewIds() => OwnedIds<ProfileView>(v => v.AlignmentId);

        private ObjectIdCollection OwnedIds<T>(System.Func<T, ObjectId> alignmentOf) where T : DBObject
        {
            var ids = new ObjectIdCollection();
            if (Database == null) return ids;
            foreach (var o in Database.Objects)
                if (o is T t && alignmentOf(t) == ObjectId) ids.Add(o.ObjectId);
            return ids;
        }
    }

    public enum AlignmentType { Centerline = 1, Offset = 2, CurbReturn = 3, Rail = 4, Miscellaneous = 5 }
}
