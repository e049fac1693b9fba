// Stand-in for Civil 3D's COGO point: a numbered, named point with a description, kept in model space.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class CogoPoint : Entity
    {
        public uint PointNumber { get; set; }
        public string PointName { get; set; } = "";
        public string RawDescription { get; set; } = "";
        public string DescriptionFormat { get; set; } = "$*";
        /// <summary>
        /// Gives the raw description unchanged and ignores DescriptionFormat, whereas Civil 3D
        /// builds the full description by applying that format to the raw description.
        /// </summary>
        public string FullDescription => RawDescription;
        public double Easting { get; set; }
        public double Northing { get; set; }
        public double Elevation { get; set; }
        public Point3d Location => new Point3d(Easting, Northing, Elevation);
        /// <summary>Geographic coordinates need a drawing coordinate system; the stand-in drawing has none.</summary>
        public double Latitude => double.NaN;
        public double Longitude => double.NaN;
        public ObjectId LabelStyleId { get; set; }
        public ObjectId PrimaryPointGroupId { get; internal set; }
        public string PrimaryPointGroupName => PrimaryPointGroupId.IsNull ? "" : ((PointGroup)PrimaryPointGroupId.GetObject(OpenMode.ForRead)).Name;

        private readonly System.Collections.Generic.Dictionary<UDP, object> _udpValues = new System.Collections.Generic.Dictionary<UDP, object>();
        public void SetUDPValue(UDPString udp, string value) => _udpValues[udp] = value;
        public void SetUDPValue(UDPEnumeration udp, string value)
        {
            if (!udp.Values.Contains(value)) throw new System.ArgumentException("Not an acceptable value of " + udp.Name + ": " + value);
            _udpValues[udp] = value;
        }
        public string GetUDPValue(UDPString udp) => _udpValues.TryGetValue(udp, out var v) ? (string)v : udp.DefaultValue;
        public string GetUDPValue(UDPEnumeration udp) => _udpValues.TryGetValue(udp, out var v) ? (string)v : "";

        public void SetLocation(Point3d p) { Easting = p.X; Northing = p.Y; Elevation = p.Z; }
        public void TransformBy(Matrix3d m, bool unused) => TransformBy(m);
        public override void TransformBy(Matrix3d m) => SetLocation(m.Transform(Location));
        protected override System.Collections.Generic.IEnumerable<Point3d> ExtentPoints() { yield return Location; }
    }
}
