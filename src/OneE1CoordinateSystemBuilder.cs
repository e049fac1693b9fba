/*
 * Turns a code, an optional description and a central meridian into a Transverse Mercator
 * projected coordinate system on the WGS84 ellipsoid. The result carries the system both as WKT
 * text and as an XML coordinate system dictionary. Build cleans the code and fills the fixed
 * projection parameters first, and only then derives the two text forms from the same definition
 * object, so both read the finished fields. Numeric field values pass through F on the way out, so
 * the output does not depend on the machine's culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace _valmeTia
{
    /// <summary>
    /// Result of Build. Wkt and LibraryXml are text snapshots made from the other fields at build
    /// time, so setting a field later leaves them unchanged.
    /// </summary>
    public class OneE1CoordinateSystemDef
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public double CentralMeridian { get; set; }
        public double FalseEasting { get; set; }
        public double FalseNorthing { get; set; }
        public double ScaleFactor { get; set; }
        public double LatitudeOfOrigin { get; set; }
        public double MinLongitude { get; set; }
        public double MaxLongitude { get; set; }
        public string Wkt { get; set; }
        public string LibraryXml { get; set; }
    }

    public static class OneE1CoordinateSystemBuilder
    {
        /// <summary>
        /// Throws on a null, empty or whitespace code, and NormalizeCode throws again if no usable
        /// characters remain. Example: Build("ankara", null, 33) gives Code "1E1_ankara",
        /// Description "1E1_ankara" and a longitude range of 31.25 to 34.75.
        /// </summary>
        public static OneE1CoordinateSystemDef Build(string code, string description, double centralMeridian)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new Exception("Koordinat sistemi Code değeri boş olamaz.");
            }

            code = NormalizeCode(code);

            OneE1CoordinateSystemDef def = new OneE1CoordinateSystemDef();
            def.Code = code;
            def.Description = string.IsNullOrWhiteSpace(description) ? code : description.Trim();
            def.CentralMeridian = centralMeridian;
            // Only the central meridian varies between results; the 500000 m easting offset, scale
            // 1 and origin latitude 0 are the same in every definition.
            def.FalseEasting = 500000.0;
            def.FalseNorthing = 0.0;
            def.ScaleFactor = 1.0;
            def.LatitudeOfOrigin = 0.0;
            // The range spans 1.75 degrees either side of the meridian, a 3.5 degree band, and
            // neither bound is written to the WKT or the XML.
            def.MinLongitude = centralMeridian - 1.75;
            def.MaxLongitude = centralMeridian + 1.75;
            // These calls must stay after the assignments above, since both read the fields of
            // def.
            def.Wkt = BuildWkt(def);
            def.LibraryXml = BuildLibraryXml(def);

            return def;
        }

        /// <summary>
        /// Builds a Dictionary document in the declared coordinate system namespace and serialises
        /// it to a string. The document holds the projected system, which refers to its ellipsoid
        /// by the id WGS84, then that ellipsoid's own definition and an alias entry. The code is
        /// used unchanged as id, name and authority.
        /// </summary>
        private static string BuildLibraryXml(OneE1CoordinateSystemDef def)
        {
            XNamespace ns = "http://www.osgeo.org/mapguide/coordinatesystem";

            XDocument doc = new XDocument(
                new XDeclaration("1.0", "UTF-8", "no"),
                new XElement(ns + "Dictionary",
                    new XAttribute("version", "1.0"),
                    new XElement(ns + "ProjectedCoordinateSystem",
                        new XAttribute("id", def.Code),
                        new XElement(ns + "Name", def.Code),
                        new XElement(ns + "Description", def.Description),
                        new XElement(ns + "Authority", def.Code),
                        new XElement(ns + "AdditionalInformation",
                            new XElement(ns + "ParameterItem",
                                new XAttribute("type", "CsMap"),
                                new XElement(ns + "Key", "CSQuadrantSimplified"),
                                new XElement(ns + "IntegerValue", "1")
                            )
                        ),
                        new XElement(ns + "EllipsoidId", "WGS84"),
                        new XElement(ns + "Axis",
                            new XAttribute("uom", "Meter"),
                            new XElement(ns + "CoordinateSystemAxis",
                                new XElement(ns + "AxisOrder", "1"),
                                new XElement(ns + "AxisName", "Easting"),
                                new XElement(ns + "AxisAbbreviation", "E"),
                                new XElement(ns + "AxisDirection", "east")
                            ),
                            new XElement(ns + "CoordinateSystemAxis",
                                new XElement(ns + "AxisOrder", "2"),
                                new XElement(ns + "AxisName", "Northing"),
                                new XElement(ns + "AxisAbbreviation", "N"),
                                new XElement(ns + "AxisDirection", "north")
                            )
                        ),
                        new XElement(ns + "Conversion",
                            new XElement(ns + "Projection",
                                new XElement(ns + "OperationMethodId", "Transverse Mercator"),
                                CreateParameter(ns, "Longitude of natural origin", "degree", def.CentralMeridian),
                                CreateParameter(ns, "Latitude of false origin", "degree", def.LatitudeOfOrigin),
                                CreateParameter(ns, "Scaling factor for coord differences", "unity", def.ScaleFactor),
                                CreateParameter(ns, "False easting", "Meter", def.FalseEasting),
                                CreateParameter(ns, "False northing", "Meter", def.FalseNorthing)
                            )
                        )
                    ),
                    new XElement(ns + "Ellipsoid",
                        new XAttribute("id", "WGS84"),
                        new XElement(ns + "Name", "WGS84"),
                        new XElement(ns + "Description", "World Geodetic System of 1984, GEM 10C"),
                        new XElement(ns + "Authority", "US Defense Mapping Agency, TR-8350.2-B, December 1987"),
                        new XElement(ns + "SemiMajorAxis",
                            new XAttribute("uom", "meter"),
                            "6378137"
                        ),
                        new XElement(ns + "SecondDefiningParameter",
                            new XElement(ns + "SemiMinorAxis",
                                new XAttribute("uom", "meter"),
                                "6356752.31424518"
                            )
                        )
                    ),
                    new XElement(ns + "Alias",
                        new XAttribute("id", "7030"),
                        new XAttribute("type", "Ellipsoid"),
                        new XElement(ns + "ObjectId", "WGS84"),
                        new XElement(ns + "Namespace", "EPSG Code")
                    )
                )
            );

            // A plain StringWriter reports UTF-16, and Save would write that into the XML
            // declaration. This writer makes the declaration say UTF-8 while the result is still
            // returned as a string.
            using (StringWriter writer = new Utf8StringWriter())
            {
                doc.Save(writer);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Example: ("False easting", "Meter", 500000) yields a ParameterValue whose Value element
        /// has uom="Meter" and the text 500000.
        /// </summary>
        private static XElement CreateParameter(XNamespace ns, string parameterName, string uom, double value)
        {
            return new XElement(ns + "ParameterValue",
                new XElement(ns + "OperationParameterId", parameterName),
                new XElement(ns + "Value",
                    new XAttribute("uom", uom),
                    F(value)
                )
            );
        }

        /// <summary>
        /// The geographic part has empty datum and system names and fixed ellipsoid constants; only
        /// the code and the five projection parameters vary. The code is inserted without escaping,
        /// and NormalizeCode's character filter keeps it free of quotes and brackets.
        /// </summary>
        private static string BuildWkt(OneE1CoordinateSystemDef def)
        {
            return
                "PROJCS[\"" + def.Code + "\"," +
                "GEOGCS[\"\",DATUM[\"\",SPHEROID[\"WGS84\",6378137.000,298.25722356]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]]," +
                "PROJECTION[\"Transverse_Mercator\"]," +
                "PARAMETER[\"false_easting\"," + F(def.FalseEasting) + "]," +
                "PARAMETER[\"false_northing\"," + F(def.FalseNorthing) + "]," +
                "PARAMETER[\"scale_factor\"," + F(def.ScaleFactor) + "]," +
                "PARAMETER[\"central_meridian\"," + F(def.CentralMeridian) + "]," +
                "PARAMETER[\"latitude_of_origin\"," + F(def.LatitudeOfOrigin) + "]," +
                "UNIT[\"Meter\",1]]";
        }

        /// <summary>
        /// Example: " Şanlı urfa " trims to "Şanlı urfa", transliterates to "Sanli urfa", becomes
        /// "Sanli_urfa", then gains the prefix to give "1E1_Sanli_urfa".
        /// </summary>
        private static string NormalizeCode(string code)
        {
            code = code.Trim();

            // Transliteration must run before the character filter, which would otherwise drop
            // these letters: "Ağrı" would shrink to "Ar" instead of "Agri".
            code = code.Replace("ı", "i")
                       .Replace("İ", "I")
                       .Replace("ğ", "g")
                       .Replace("Ğ", "G")
                       .Replace("ü", "u")
                       .Replace("Ü", "U")
                       .Replace("ş", "s")
                       .Replace("Ş", "S")
                       .Replace("ö", "o")
                       .Replace("Ö", "O")
                       .Replace("ç", "c")
                       .Replace("Ç", "C");

            code = code.Replace(" ", "_");
            code = Regex.Replace(code, @"[^A-Za-z0-9_\-]", "");

            // Input made only of filtered-out characters, such as "!!!", is empty at this point
            // and is rejected.
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new Exception("Koordinat sistemi Code değeri geçerli karakter içermiyor.");
            }

            // The check ignores case, so "1e1_abc" is kept as it is and a code that already has
            // the prefix does not get it twice.
            if (!code.StartsWith("1E1_", StringComparison.OrdinalIgnoreCase))
            {
                code = "1E1_" + code;
            }

            return code;
        }

        /// <summary>
        /// Writes up to 15 decimals with no trailing zeros and a dot separator: 500000.0 gives
        /// "500000", 1.0 gives "1" and 28.25 gives "28.25".
        /// </summary>
        private static string F(double value)
        {
            return value.ToString("0.###############", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the reported encoding differs from StringWriter; BuildLibraryXml relies on it for
        /// the XML declaration.
        /// </summary>
        public class Utf8StringWriter : StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }
        }
    }
}
