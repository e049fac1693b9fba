/*
 * Holds one coordinate system entry: its name, category, description, WKT text and optional origin
 * and unit values. ToString returns the name, so lists display entries by name.
 */
namespace _valmeTia
{
    internal sealed class CoordinateSystemLibraryItem
    {
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string Description { get; set; }
        public string Wkt { get; set; }

        public double? OriginLongitude { get; set; }
        public double? OriginLatitude { get; set; }
        public string UnitName { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
