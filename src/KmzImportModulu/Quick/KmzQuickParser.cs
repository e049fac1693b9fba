/*
 * Loads a KML file, or the KML inside a KMZ zip archive, and extracts text items from it. Named
 * ground overlays become texts at the centre of their corner quad, with a rotation taken from the
 * quad's longest edge and a height taken from its shortest edge. Named point placemarks whose icon
 * is hidden become point labels, sized by their label scale. Two export methods write temporary
 * KML files: one holds the raw KML and the other has those overlays and label-only placemarks
 * removed. Parse and the vector-only export use the same predicate, so a placemark goes to one
 * output or the other, never both. The zip classes are reached through reflection on
 * System.IO.Compression.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace _valmeTia.KmzImportModulu.Quick
{
    internal static class KmzQuickParser
    {
        private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";
        private static readonly XNamespace Gx = "http://www.google.com/kml/ext/2.2";

        public static KmzQuickDocument Parse(String path)
        {
            if (String.IsNullOrWhiteSpace(path)) throw new ArgumentException("KMZ/KML dosya yolu boş.", "path");
            if (!File.Exists(path)) throw new FileNotFoundException("KMZ/KML dosyası bulunamadı.", path);

            XDocument doc = LoadKml(path);
            KmzQuickDocument result = new KmzQuickDocument();

            foreach (XElement overlay in doc.Descendants(Kml + "GroundOverlay"))
            {
                String name = ((String)overlay.Element(Kml + "name") ?? String.Empty).Trim();
                if (name.Length == 0) continue;

                List<GeoPoint> quad;
                if (!TryReadQuad(overlay, out quad)) continue;

                // The centre is the plain mean of the corner longitudes and latitudes, and it also
                // supplies the latitude used for the rotation scaling.
                GeoPoint center = new GeoPoint(quad.Average(p => p.Longitude), quad.Average(p => p.Latitude));
                Double rotation = EstimateRotation(quad, center.Latitude);
                Double shortEdgeMeters = EstimateShortEdgeMeters(quad);
                // The height is 68% of the shortest edge, with a floor of 0.10 m. For example, a
                // 10 m short edge gives 6.8 m, and a 0.1 m edge gives 0.10 m rather than 0.068 m.
                Double suggestedHeight = Math.Max(0.10, shortEdgeMeters * 0.68);

                result.OverlayTexts.Add(new KmzQuickOverlayText
                {
                    Name = NormalizeText(name),
                    Longitude = center.Longitude,
                    Latitude = center.Latitude,
                    RotationRadians = rotation,
                    SuggestedHeightMeters = suggestedHeight,
                    Kind = KmzQuickTextKind.GroundOverlay
                });
            }

            foreach (XElement placemark in doc.Descendants(Kml + "Placemark"))
            {
                if (!IsLabelOnlyPointPlacemark(placemark)) continue;

                String name = ((String)placemark.Element(Kml + "name") ?? String.Empty).Trim();
                if (name.Length == 0) continue;

                GeoPoint point;
                if (!TryReadPoint(placemark.Element(Kml + "Point"), out point)) continue;

                result.PointLabelTexts.Add(new KmzQuickOverlayText
                {
                    Name = NormalizeText(name),
                    Longitude = point.Longitude,
                    Latitude = point.Latitude,
                    RotationRadians = 0.0,
                    SuggestedHeightMeters = GetPointLabelHeightMeters(placemark),
                    Kind = KmzQuickTextKind.LabelOnlyPoint
                });
            }

            return result;
        }

        /// <summary>
        /// A .kml path is returned unchanged. Otherwise each call writes a new file with a GUID in
        /// its name, so calls never overwrite each other, and nothing here deletes those files.
        /// </summary>
        public static String ExtractKmlToTemporaryFile(String path)
        {
            if (String.Equals(Path.GetExtension(path), ".kml", StringComparison.OrdinalIgnoreCase)) return path;
            Byte[] data = ReadKmlBytesFromArchive(path);
            String dir = Path.Combine(Path.GetTempPath(), "PELNEVIO_KMZ");
            Directory.CreateDirectory(dir);
            String outPath = Path.Combine(dir, "pelnevio_kmz_" + Guid.NewGuid().ToString("N") + ".kml");
            File.WriteAllBytes(outPath, data);
            return outPath;
        }

        public static String ExtractVectorOnlyKmlToTemporaryFile(String path)
        {
            // LoadKml handles both .kml and .kmz input, so this export works for either.
            XDocument doc = LoadKml(path);
            // The matches are collected with ToList before any Remove, because removing nodes
            // while Descendants is still enumerating the tree would disturb the enumeration.
            List<XElement> removeOverlays = doc.Descendants(Kml + "GroundOverlay").ToList();
            foreach (XElement item in removeOverlays) item.Remove();

            List<XElement> removePlaceholders = doc.Descendants(Kml + "Placemark").Where(IsLabelOnlyPointPlacemark).ToList();
            foreach (XElement item in removePlaceholders) item.Remove();

            String dir = Path.Combine(Path.GetTempPath(), "PELNEVIO_KMZ");
            Directory.CreateDirectory(dir);
            String outPath = Path.Combine(dir, "pelnevio_kmz_vectors_" + Guid.NewGuid().ToString("N") + ".kml");
            // The document was loaded with PreserveWhitespace, so turning off formatting keeps the
            // remaining content's whitespace as it was read.
            doc.Save(outPath, SaveOptions.DisableFormatting);
            return outPath;
        }

        private static XDocument LoadKml(String path)
        {
            if (String.Equals(Path.GetExtension(path), ".kml", StringComparison.OrdinalIgnoreCase))
                return XDocument.Load(path, LoadOptions.PreserveWhitespace);

            // Any extension other than .kml is treated as a zip archive.
            Byte[] data = ReadKmlBytesFromArchive(path);
            using (MemoryStream ms = new MemoryStream(data, false))
            {
                return XDocument.Load(ms, LoadOptions.PreserveWhitespace);
            }
        }

        /// <summary>
        /// Returns the bytes of the KML entry inside a zip archive. An entry whose full name is
        /// exactly "doc.kml" wins. Failing that, the first entry ending in ".kml" in archive order
        /// is used. For example, with "files/a.kml" and then "doc.kml", doc.kml is chosen.
        /// "sub/doc.kml" is not an exact match, so it can only be picked as the fallback.
        /// </summary>
        private static Byte[] ReadKmlBytesFromArchive(String path)
        {
            FileStream fs = null;
            IDisposable archiveDisposable = null;
            try
            {
                fs = File.OpenRead(path);

                Assembly sioAssembly = Assembly.Load("System.IO.Compression, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                Type zipType = sioAssembly.GetType("System.IO.Compression.ZipArchive", true);
                Type archiveModeType = sioAssembly.GetType("System.IO.Compression.ZipArchiveMode", true);
                ConstructorInfo archiveCtor = zipType.GetConstructor(new Type[] { typeof(Stream), archiveModeType, typeof(Boolean) });
                if (archiveCtor == null) throw new InvalidDataException("ZIP okuyucu başlatılamadı.");

                Object readMode = Enum.Parse(archiveModeType, "Read");
                // The archive is opened in Read mode with leaveOpen false, so disposing the
                // archive also closes fs. The second Dispose of fs in finally is then harmless.
                Object archive = archiveCtor.Invoke(new Object[] { fs, readMode, false });
                archiveDisposable = archive as IDisposable;

                PropertyInfo entriesProp = zipType.GetProperty("Entries");
                IEnumerable entries = entriesProp == null ? null : entriesProp.GetValue(archive, null) as IEnumerable;
                if (entries == null) throw new InvalidDataException("Arşiv girdileri okunamadı.");

                Object selected = null;
                Object fallback = null;
                foreach (Object entry in entries)
                {
                    if (entry == null) continue;
                    PropertyInfo fullNameProp = entry.GetType().GetProperty("FullName");
                    String fullName = fullNameProp == null ? String.Empty : Convert.ToString(fullNameProp.GetValue(entry, null), CultureInfo.InvariantCulture);
                    if (String.Equals(fullName, "doc.kml", StringComparison.OrdinalIgnoreCase))
                    {
                        selected = entry;
                        break;
                    }
                    if (fallback == null && fullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase)) fallback = entry;
                }

                Object chosen = selected ?? fallback;
                if (chosen == null) throw new InvalidDataException("Arşiv içinde KML bulunamadı.");

                MethodInfo openMethod = chosen.GetType().GetMethod("Open", Type.EmptyTypes);
                if (openMethod == null) throw new InvalidDataException("KML arşiv girdisi açılamadı.");

                using (Stream partStream = (Stream)openMethod.Invoke(chosen, null))
                using (MemoryStream ms = new MemoryStream())
                {
                    partStream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (TargetInvocationException ex)
            {
                Exception root = ex.InnerException ?? ex;
                throw new InvalidDataException("KMZ/ZIP arşivi okunamadı: " + root.Message, root);
            }
            finally
            {
                if (archiveDisposable != null) archiveDisposable.Dispose();
                if (fs != null) fs.Dispose();
            }
        }

        /// <summary>
        /// Requires a Point, a non-blank name, and a Style with an IconStyle written directly
        /// inside the placemark. Styles referenced through styleUrl are not looked up. The
        /// placemark counts as label-only when the icon scale is at or below 1e-9 (negative values
        /// included), or when an Icon element exists with a missing or blank href. An IconStyle
        /// that has a positive scale and no Icon element returns false.
        /// </summary>
        private static Boolean IsLabelOnlyPointPlacemark(XElement placemark)
        {
            if (placemark == null || placemark.Element(Kml + "Point") == null) return false;
            String name = ((String)placemark.Element(Kml + "name") ?? String.Empty).Trim();
            if (name.Length == 0) return false;
            XElement style = placemark.Element(Kml + "Style");
            XElement iconStyle = style == null ? null : style.Element(Kml + "IconStyle");
            if (iconStyle == null) return false;

            // Metin-only KMZ formatı: <scale>0</scale> ya da <Icon/> içinde boş href.
            Double scale;
            if (TryDouble(iconStyle.Element(Kml + "scale"), out scale) && scale <= 0.000000001) return true;
            XElement icon = iconStyle.Element(Kml + "Icon");
            if (icon == null) return false;
            String href = ((String)icon.Element(Kml + "href") ?? String.Empty).Trim();
            return href.Length == 0;
        }

        private static Boolean TryReadPoint(XElement pointElement, out GeoPoint point)
        {
            point = default(GeoPoint);
            if (pointElement == null) return false;
            XElement coordinates = pointElement.Element(Kml + "coordinates");
            if (coordinates == null || String.IsNullOrWhiteSpace(coordinates.Value)) return false;
            // Only the first whitespace-separated tuple is read, and any altitude after the
            // latitude is ignored.
            String first = coordinates.Value.Split((Char[])null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (String.IsNullOrWhiteSpace(first)) return false;
            String[] p = first.Split(',');
            if (p.Length < 2) return false;
            Double lon;
            Double lat;
            if (!Double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lon)) return false;
            if (!Double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)) return false;
            point = new GeoPoint(lon, lat);
            return true;
        }

        /// <summary>
        /// The label scale is clamped to [0.1, 10] and then multiplied by 1.5 m. For example, a
        /// scale of 2 gives 3.0 m, 20 gives 15 m and 0.05 gives 0.15 m. A missing, zero, negative,
        /// NaN or infinite scale gives the base 1.5 m.
        /// </summary>
        private static Double GetPointLabelHeightMeters(XElement placemark)
        {
            XElement style = placemark == null ? null : placemark.Element(Kml + "Style");
            XElement labelStyle = style == null ? null : style.Element(Kml + "LabelStyle");
            Double labelScale;
            if (TryDouble(labelStyle == null ? null : labelStyle.Element(Kml + "scale"), out labelScale) &&
                labelScale > 0.0 && !Double.IsNaN(labelScale) && !Double.IsInfinity(labelScale))
            {
                labelScale = Math.Max(0.1, Math.Min(10.0, labelScale));
                return 1.5 * labelScale;
            }
            return 1.5;
        }

        /// <summary>
        /// Prefers the four corners of gx:LatLonQuad. Tokens that fail to parse are skipped, and
        /// any points beyond the fourth are dropped. With fewer than four valid points the list is
        /// cleared and the LatLonBox is used instead. Box corners are added in the order SW, SE,
        /// NE, NW, so consecutive points form the edges that EstimateRotation and
        /// EstimateShortEdgeMeters walk.
        /// </summary>
        private static Boolean TryReadQuad(XElement overlay, out List<GeoPoint> points)
        {
            points = new List<GeoPoint>();

            XElement latLonQuad = overlay.Element(Gx + "LatLonQuad");
            XElement quadCoordinates = latLonQuad == null ? null : latLonQuad.Element(Kml + "coordinates");
            if (quadCoordinates != null && !String.IsNullOrWhiteSpace(quadCoordinates.Value))
            {
                String[] tokens = quadCoordinates.Value.Split((Char[])null, StringSplitOptions.RemoveEmptyEntries);
                foreach (String token in tokens)
                {
                    String[] parts = token.Split(',');
                    if (parts.Length < 2) continue;
                    Double lon;
                    Double lat;
                    if (Double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lon) &&
                        Double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lat))
                    {
                        points.Add(new GeoPoint(lon, lat));
                    }
                }
                if (points.Count >= 4)
                {
                    if (points.Count > 4) points = points.Take(4).ToList();
                    return true;
                }
                points.Clear();
            }

            XElement box = overlay.Element(Kml + "LatLonBox");
            if (box == null) return false;
            Double north;
            Double south;
            Double east;
            Double west;
            if (!TryDouble(box.Element(Kml + "north"), out north) ||
                !TryDouble(box.Element(Kml + "south"), out south) ||
                !TryDouble(box.Element(Kml + "east"), out east) ||
                !TryDouble(box.Element(Kml + "west"), out west)) return false;

            points.Add(new GeoPoint(west, south));
            points.Add(new GeoPoint(east, south));
            points.Add(new GeoPoint(east, north));
            points.Add(new GeoPoint(west, north));

            Double rotationDeg;
            // The rotation is in degrees, and values within 1e-12 of zero skip the rotation step.
            // A positive angle turns the corners counterclockwise in the scaled plane.
            if (TryDouble(box.Element(Kml + "rotation"), out rotationDeg) && Math.Abs(rotationDeg) > 0.000000000001)
            {
                RotateAroundCenter(points, rotationDeg * Math.PI / 180.0);
            }
            return true;
        }

        private static Boolean TryDouble(XElement element, out Double value)
        {
            return Double.TryParse(element == null ? null : element.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Longitude offsets are multiplied by the cosine of the centre latitude so that both axes
        /// are roughly the same ground scale, then rotated, then divided back. At a latitude of
        /// 60°, cosLat is 0.5, so a 1° longitude offset counts as 0.5 units while it is rotated.
        /// </summary>
        private static void RotateAroundCenter(List<GeoPoint> points, Double angle)
        {
            Double cx = points.Average(p => p.Longitude);
            Double cy = points.Average(p => p.Latitude);
            Double cosLat = Math.Cos(cy * Math.PI / 180.0);
            Double cos = Math.Cos(angle);
            Double sin = Math.Sin(angle);

            for (Int32 i = 0; i < points.Count; i++)
            {
                Double dx = (points[i].Longitude - cx) * cosLat;
                Double dy = points[i].Latitude - cy;
                Double nx = dx * cos - dy * sin;
                Double ny = dx * sin + dy * cos;
                points[i] = new GeoPoint(cx + nx / cosLat, cy + ny);
            }
        }

        /// <summary>
        /// Uses the same cosine-scaled plane to find the longest edge, comparing squared lengths
        /// and wrapping from the last corner back to the first. On equal lengths the earlier edge
        /// is kept. The angle is folded into [-π/2, π/2] so the text never reads upside down. For
        /// example, an edge pointing due west has atan2(0, -1) = π, which becomes 0.
        /// </summary>
        private static Double EstimateRotation(List<GeoPoint> points, Double latitude)
        {
            if (points.Count < 2) return 0.0;
            Double cosLat = Math.Cos(latitude * Math.PI / 180.0);
            Double bestLength = -1.0;
            Double bestAngle = 0.0;
            for (Int32 i = 0; i < points.Count; i++)
            {
                GeoPoint a = points[i];
                GeoPoint b = points[(i + 1) % points.Count];
                Double dx = (b.Longitude - a.Longitude) * cosLat;
                Double dy = b.Latitude - a.Latitude;
                Double len = dx * dx + dy * dy;
                if (len > bestLength)
                {
                    bestLength = len;
                    bestAngle = Math.Atan2(dy, dx);
                }
            }
            if (bestAngle > Math.PI / 2.0) bestAngle -= Math.PI;
            else if (bestAngle < -Math.PI / 2.0) bestAngle += Math.PI;
            return bestAngle;
        }

        /// <summary>
        /// Edges of 1 mm or less are treated as repeated corners and ignored. If every edge is that
        /// short, 1.0 m is returned, which Parse turns into a 0.68 m height.
        /// </summary>
        private static Double EstimateShortEdgeMeters(List<GeoPoint> points)
        {
            if (points.Count < 2) return 1.0;
            Double min = Double.MaxValue;
            for (Int32 i = 0; i < points.Count; i++)
            {
                Double d = HaversineMeters(points[i], points[(i + 1) % points.Count]);
                if (d > 0.001 && d < min) min = d;
            }
            return min == Double.MaxValue ? 1.0 : min;
        }

        private static Double HaversineMeters(GeoPoint a, GeoPoint b)
        {
            Double latA = a.Latitude * Math.PI / 180.0;
            Double latB = b.Latitude * Math.PI / 180.0;
            Double dLat = latB - latA;
            Double dLon = (b.Longitude - a.Longitude) * Math.PI / 180.0;
            Double h = Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) + Math.Cos(latA) * Math.Cos(latB) * Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0);
            // The radius is the WGS84 equatorial radius in metres. Math.Min keeps rounding error
            // from pushing the Asin argument above 1.
            return 6378137.0 * 2.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
        }

        private static String NormalizeText(String value)
        {
            // "\r\n" is replaced first so that a Windows line break becomes one space rather than
            // two.
            return value.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
        }

        /// <summary>
        /// Longitude comes before latitude, matching the lon,lat order of KML coordinate tuples.
        /// </summary>
        private struct GeoPoint
        {
            public Double Longitude;
            public Double Latitude;
            public GeoPoint(Double longitude, Double latitude) { Longitude = longitude; Latitude = latitude; }
        }
    }
}
