// Stand-in for Civil 3D's Profile: a layout profile of an alignment, held as its PVIs (station, elevation and an
// optional symmetric parabola). Elevations and grades at any station, and the tangent/parabola entities, are
// computed from the PVIs.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Civil.DatabaseServices
{
    public class Profile : Entity
    {
        public Profile()
        {
            PVIs = new ProfilePVICollection(this);
            Entities = new ProfileEntityCollection(this);
        }

        public Profile(string name, ObjectId alignmentId, IEnumerable<KeyValuePair<double, double>> stationElevations) : this()
        {
            Name = name; AlignmentId = alignmentId;
            foreach (var p in stationElevations.OrderBy(p => p.Key)) PVIs.AddPVI(p.Key, p.Value);
        }

        public override string Name { get; set; }
        public string Description { get; set; } = "";
        public ObjectId AlignmentId { get; private set; }
        public ObjectId StyleId { get; set; }
        public ObjectId LabelSetId { get; set; }
        /// <summary>
        /// This stub always reports FG, whatever the profile holds, whereas Civil 3D reports each
        /// profile's actual type, such as EG for a surface profile or File for an imported one.
        /// </summary>
        public ProfileType ProfileType => ProfileType.FG;
        public ProfilePVICollection PVIs { get; }
        public ProfileEntityCollection Entities { get; }
        public double StartingStation => PVIs.Count == 0 ? 0 : PVIs[0].Station;
        public double EndingStation => PVIs.Count == 0 ? 0 : PVIs[PVIs.Count - 1].Station;
        public double Length => EndingStation - StartingStation;

        /// <summary>Creates an empty layout profile of the alignment in the alignment's drawing.</summary>
        public static ObjectId CreateByLayout(string profileName, ObjectId alignmentId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            var db = alignmentId.Database;
            var profile = new Profile { Name = profileName, AlignmentId = alignmentId, StyleId = styleId, LabelSetId = labelSetId };
            if (!layerId.IsNull) profile.LayerId = layerId;
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite);
            var id = ms.AppendEntity(profile);
            db.TransactionManager.AddNewlyCreatedDBObject(profile, true);
            return id;
        }

        private void CheckRange(double station)
        {
            if (PVIs.Count < 2 || station < StartingStation - 1e-6 || station > EndingStation + 1e-6)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: station out of profile range");
        }

        public double ElevationAt(double station)
        {
            CheckRange(station);
            foreach (var e in Entities) if (station >= e.StartStation - 1e-9 && station <= e.EndStation + 1e-9) return e.ElevationAt(station);
            return PVIs[PVIs.Count - 1].Elevation;
        }

        public double GradeAt(double station)
        {
            CheckRange(station);
            foreach (var e in Entities) if (station >= e.StartStation - 1e-9 && station <= e.EndStation + 1e-9) return e.GradeAt(station);
            return 0;
        }

        protected override IEnumerable<Point3d> ExtentPoints() { foreach (var p in PVIs) yield return new Point3d(p.Station, p.Elevation, 0); }
    }

    public enum ProfileType { EG = 0, FG = 1, File = 2, CorridorFeature = 3, QuickProfile = 4 }
    public enum ProfilePVIType { Point = 0, Straight = 1, TangentAndParabolaPVI = 2 }
    public enum ProfileEntityType { None = 0, Tangent = 1, Circular = 2, ParabolaSymmetric = 3, ParabolaAsymmetric = 4 }

    /// <summary>A point of vertical intersection; Point at the ends, Straight where no curve is set, TangentAndParabolaPVI with a curve.</summary>
    public class ProfilePVI
    {
        private readonly Profile _owner;
        internal ProfilePVI(Profile owner, double station, double elevation, double curveLength) { _owner = owner; Station = station; Elevation = elevation; CurveLength = curveLength; }
        public double Station { get; set; }
        public double Elevation { get; set; }
        internal double CurveLength { get; set; }
        public Point2d Location => new Point2d(Station, Elevation);
        public ProfilePVIType PVIType
        {
            get
            {
                int i = _owner.PVIs.IndexOf(this);
                if (i == 0 || i == _owner.PVIs.Count - 1) return ProfilePVIType.Point;
                return CurveLength > 0 ? ProfilePVIType.TangentAndParabolaPVI : ProfilePVIType.Straight;
            }
        }
        public double GradeIn { get { int i = _owner.PVIs.IndexOf(this); return i <= 0 ? double.NaN : ProfileEntity.Grade(_owner.PVIs[i - 1], this); } }
        public double GradeOut { get { int i = _owner.PVIs.IndexOf(this); return i >= _owner.PVIs.Count - 1 ? double.NaN : ProfileEntity.Grade(this, _owner.PVIs[i + 1]); } }
        /// <summary>The vertical curve at this PVI, or null.</summary>
        public ProfileEntity VerticalCurve => CurveLength > 0 && PVIType == ProfilePVIType.TangentAndParabolaPVI ? _owner.Entities.FirstOrDefault(e => e is ProfileParabolaSymmetric p && p.Pvi == this) : null;
    }

    public class ProfilePVICollection : IEnumerable<ProfilePVI>
    {
        private readonly Profile _owner;
        private readonly List<ProfilePVI> _items = new List<ProfilePVI>();
        internal ProfilePVICollection(Profile owner) { _owner = owner; }

        public int Count => _items.Count;
        public ProfilePVI this[int index] => Sorted()[index];
        internal int IndexOf(ProfilePVI pvi) => Sorted().IndexOf(pvi);
        private List<ProfilePVI> Sorted() { _items.Sort((a, b) => a.Station.CompareTo(b.Station)); return _items; }

        public ProfilePVI AddPVI(double station, double elevation) => Add(station, elevation, 0);
        public ProfilePVI AddPVISymParabola(double station, double elevation, double curveLength) => Add(station, elevation, Math.Abs(curveLength));
        private ProfilePVI Add(double station, double elevation, double length)
        {
            if (_items.Any(p => Math.Abs(p.Station - station) < 1e-6)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: a PVI stands at this station");
            var pvi = new ProfilePVI(_owner, station, elevation, length);
            _items.Add(pvi);
            return pvi;
        }

        /// <summary>The PVI nearest to the given station and elevation.</summary>
        public ProfilePVI GetPVIAt(double station, double elevation)
        {
            if (_items.Count == 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
            return _items.OrderBy(p => Math.Abs(p.Station - station) + Math.Abs(p.Elevation - elevation)).First();
        }

        public void Remove(ProfilePVI pvi) => _items.Remove(pvi);
        public void RemoveAt(int index) => _items.Remove(this[index]);
        public void RemoveAt(double station, double elevation) => _items.Remove(GetPVIAt(station, elevation));
        public void Clear() => _items.Clear();
        public IEnumerator<ProfilePVI> GetEnumerator() => Sorted().ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One piece of a profile: a tangent or a symmetric parabola.</summary>
    public abstract class ProfileEntity
    {
        public double StartStation { get; internal set; }
        public double EndStation { get; internal set; }
        /// <summary>The entity's number in the profile's entity list, from 1.</summary>
        public uint EntityId { get; internal set; }
        public double StartElevation => ElevationAt(StartStation);
        public double EndElevation => ElevationAt(EndStation);
        public double Length => EndStation - StartStation;
        public abstract ProfileEntityType EntityType { get; }
        public abstract double ElevationAt(double station);
        public abstract double GradeAt(double station);
        public double GradeIn => GradeAt(StartStation);
        public double GradeOut => GradeAt(EndStation);
        internal static double Grade(ProfilePVI a, ProfilePVI b) => (b.Elevation - a.Elevation) / (b.Station - a.Station);
    }

    public class ProfileTangent : ProfileEntity
    {
        internal double Elevation0, GradeValue;
        public override ProfileEntityType EntityType => ProfileEntityType.Tangent;
        public double Grade => GradeValue;
        public override double ElevationAt(double station) => Elevation0 + GradeValue * (station - StartStation);
        public override double GradeAt(double station) => GradeValue;
    }

    public class ProfileParabolaSymmetric : ProfileEntity
    {
        internal ProfilePVI Pvi;
        internal double G1, G2;
        public override ProfileEntityType EntityType => ProfileEntityType.ParabolaSymmetric;
        public double PVIStation => Pvi.Station;
        public double PVIElevation => Pvi.Elevation;
        public double K => Math.Abs(G2 - G1) < 1e-12 ? double.PositiveInfinity : Length / Math.Abs((G2 - G1) * 100);
        public override double ElevationAt(double station)
        {
            double x = station - StartStation;
            double zBvc = Pvi.Elevation - G1 * Length / 2;
            return zBvc + G1 * x + (G2 - G1) / (2 * Length) * x * x;
        }
        public override double GradeAt(double station) => G1 + (G2 - G1) * (station - StartStation) / Length;
    }

    /// <summary>The profile's tangents and parabolas, computed from its PVIs.</summary>
    public class ProfileEntityCollection : IEnumerable<ProfileEntity>
    {
        private readonly Profile _owner;
        internal ProfileEntityCollection(Profile owner) { _owner = owner; }

        private List<ProfileEntity> Build()
        {
            var pvis = _owner.PVIs.ToList();
            var list = new List<ProfileEntity>();
            double cursor = pvis.Count > 0 ? pvis[0].Station : 0;
            for (int i = 1; i < pvis.Count; i++)
            {
                var a = pvis[i - 1]; var b = pvis[i];
                double g = ProfileEntity.Grade(a, b);
                bool curveAtB = i < pvis.Count - 1 && b.CurveLength > 0;
                double tangentEnd = curveAtB ? b.Station - b.CurveLength / 2 : b.Station;
                if (tangentEnd > cursor + 1e-9)
                    list.Add(new ProfileTangent { StartStation = cursor, EndStation = tangentEnd, Elevation0 = a.Elevation + g * (cursor - a.Station), GradeValue = g });
                cursor = tangentEnd;
                if (curveAtB)
                {
                    double g2 = ProfileEntity.Grade(b, pvis[i + 1]);
                    list.Add(new ProfileParabolaSymmetric { Pvi = b, StartStation = cursor, EndStation = b.Station + b.CurveLength / 2, G1 = g, G2 = g2 });
                    cursor = b.Station + b.CurveLength / 2;
                }
            }
            for (int i = 0; i < list.Count; i++) list[i].EntityId = (uint)(i + 1);
            return list;
        }

        public int Count => Build().Count;
        public ProfileEntity this[int index] => Build()[index];
        public ProfileEntity EntityAtId(uint id) => Build().First(e => e.EntityId == id);

        /// <summary>Adds a tangent between two (station, elevation) points: its ends become PVIs.</summary>
        public ProfileTangent AddFixedTangent(Point2d startPoint, Point2d endPoint)
        {
            foreach (var p in new[] { startPoint, endPoint })
                if (!_owner.PVIs.Any(v => Math.Abs(v.Station - p.X) < 1e-6)) _owner.PVIs.AddPVI(p.X, p.Y);
            return Build().OfType<ProfileTangent>().First(t => t.StartStation <= startPoint.X + 1e-6 && t.EndStation >= Math.Min(endPoint.X, t.StartStation) - 1e-6 && Math.Abs(t.ElevationAt(startPoint.X) - startPoint.Y) < 1e-6);
        }

        /// <summary>Puts a symmetric parabola of the given length at the PVI shared by two tangents.</summary>
        public ProfileParabolaSymmetric AddFreeSymmetricParabolaByLength(uint previousEntityId, uint nextEntityId, VerticalCurveType curveType, double length, bool isClockwise)
        {
            double station = EntityAtId(previousEntityId).EndStation;
            var pvi = _owner.PVIs.First(v => Math.Abs(v.Station - station) < 1e-6);
            pvi.CurveLength = Math.Abs(length);
            return Build().OfType<ProfileParabolaSymmetric>().First(p => p.Pvi == pvi);
        }

        public void Clear() => _owner.PVIs.Clear();
        /// <summary>Removes an end entity (its outer PVI goes); the last one left clears the profile.</summary>
        public void RemoveAt(int index)
        {
            int count = Count;
            if (index < 0 || index >= count) throw new ArgumentOutOfRangeException(nameof(index));
            if (count == 1) { Clear(); return; }
            if (index == count - 1) _owner.PVIs.RemoveAt(_owner.PVIs.Count - 1);
            else if (index == 0) _owner.PVIs.RemoveAt(0);
            else throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable, "eNotApplicable: only an end entity is removed");
        }
        public IEnumerator<ProfileEntity> GetEnumerator() => Build().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [Flags]
    public enum VerticalCurveType { Crest = 1, Sag = 2, Parabola = 4, Circular = 8, AsymmetricParabola = 16 }
}
