// Stand-in for Map 3D's coordinate-system library: the coordinate systems the host knows (name, category,
// description, WKT), kept in memory for the session. It starts with LL84 and the ITRF96 3-degree TM zones of
// Turkey; Add puts a user definition in, as Map's library editor would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Map.IM.CoordinateSystem.Factory
{
    public sealed class CoordinateSystemEntry
    {
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string Description { get; set; }
        public string WKT { get; set; }
        public override string ToString() => Name;
    }

    public class CoordinateSystemFactory
    {
        private static readonly List<CoordinateSystemEntry> Library = new List<CoordinateSystemEntry>();

        static CoordinateSystemFactory()
        {
            Add("LL84", "World/Continental", "WGS84 datum, Latitude-Longitude; Degrees",
                "GEOGCS[\"LL84\",DATUM[\"WGS84\",SPHEROID[\"WGS84\",6378137.000,298.25722293]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.01745329251994]]");
            for (int cm = 27; cm <= 45; cm += 3)
                Add("ITRF96.TM" + cm, "Turkey", "ITRF96 / 3-degree Gauss-Kruger zone, CM " + cm,
                    string.Format(CultureInfo.InvariantCulture,
                        "PROJCS[\"ITRF96.TM{0}\",GEOGCS[\"ITRF96\",DATUM[\"ITRF96\",SPHEROID[\"GRS1980\",6378137.000,298.25722210]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],PARAMETER[\"scale_factor\",1],PARAMETER[\"central_meridian\",{0}],PARAMETER[\"latitude_of_origin\",0],UNIT[\"Meter\",1]]", cm));
        }

        public IEnumerable<CoordinateSystemEntry> CoordinateSystems() => Library.ToList();

        public static CoordinateSystemEntry Find(string name)
            => Library.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds a definition, or replaces the one of the same name.</summary>
        public static CoordinateSystemEntry Add(string name, string category, string description, string wkt)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(wkt)) throw new ArgumentException("A coordinate system needs a name and a WKT.");
            Library.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            var entry = new CoordinateSystemEntry { Name = name, CategoryName = category, Description = description, WKT = wkt };
            Library.Add(entry);
            return entry;
        }
    }
}
