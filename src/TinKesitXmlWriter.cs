/*
 * Exports a Civil alignment's horizontal geometry and a set of sampled cross-section point rows to
 * a LandXML 1.0 file. Write locks the drawing and reads the alignment inside a transaction. It
 * flattens the alignment's entities into a station-sorted, de-duplicated segment list, opening
 * composite entities through reflection, and stops if that list leaves gaps along the alignment.
 * BuildDocument then writes a CoordGeom chain of Line, Curve and Spiral elements, whose points and
 * directions are sampled from the alignment itself, plus a CrossSects block built from the
 * dataset. Segment properties are read by name through helpers that return NaN, false or a
 * fallback instead of throwing, and names and codes are reduced to ASCII tokens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal static class TinKesitXmlWriter
    {
        /// <summary>
        /// Invariant culture is used for all number and date text, so the decimal separator is
        /// always '.' whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Validates the arguments, makes sure the target folder exists, builds the whole XDocument
        /// while the drawing is locked and the transaction is open, and only then writes the file.
        /// If reading or gap validation throws, no file is written, although the folder may already
        /// have been created.
        /// </summary>
        public static void Write(
            Autodesk.AutoCAD.ApplicationServices.Document document,
            string filePath,
            TinKesitXmlRequest request,
            TinKesitDataset data)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("XML dosya yolu boş.", nameof(filePath));
            if (data == null) throw new ArgumentNullException(nameof(data));

            // GetDirectoryName gives an empty string for a bare file name, in which case no folder
            // is created and the relative path is used as is.
            string folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            XDocument xml;
            // The lock and transaction cover every database read, including the PointLocation
            // samples taken later by the geometry builders, so the XDocument must be fully built
            // before this block ends.
            using (document.LockDocument())
            using (Transaction tr = document.Database.TransactionManager.StartTransaction())
            {
                // If the opened object is not an Alignment, the as-cast gives null and this throws
                // instead of failing later with a cast error.
                Alignment alignment = tr.GetObject(request.AlignmentId, OpenMode.ForRead) as Alignment;
                if (alignment == null) throw new InvalidOperationException("Güzergah okunamadı.");

                var segments = FlattenAlignmentGeometry(alignment);
                // Validation runs before building, so no document is produced when the flattened
                // chain has gaps.
                ValidateHorizontalGeometryCoverage(alignment, segments);
                xml = BuildDocument(alignment, segments, request, data);
                tr.Commit();
            }

            // UTF-8 without a byte-order mark, tab indentation and CRLF line ends, with the XML
            // declaration kept at the top.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                IndentChars = "\t",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace,
                OmitXmlDeclaration = false
            };

            using (XmlWriter writer = XmlWriter.Create(filePath, settings))
            {
                // Saving through this configured writer, rather than through XDocument.Save with a
                // path, is what applies the settings above.
                xml.Save(writer);
            }
        }

        /// <summary>
        /// Assembles the LandXML root: a Units block declaring meters and decimal degrees, a
        /// Project named after the sanitized surface name, an Application stamp, and one
        /// Alignments/Alignment element that carries the CoordGeom and CrossSects children. The
        /// date and time attributes come from the local clock at export time.
        /// </summary>
        private static XDocument BuildDocument(
            Alignment alignment,
            List<object> horizontalSegments,
            TinKesitXmlRequest request,
            TinKesitDataset data)
        {
            XNamespace ns = "http://www.landxml.org/schema/LandXML-1.0";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            // MakeXmlName keeps single spaces and falls back to "1" when the name is empty or has
            // no usable characters.
            string alignmentName = MakeXmlName(data.AlignmentName);
            string surfaceName = MakeXmlName(data.SurfaceName);

            // length uses 8 decimals and staStart 3, the same station precision used for segments
            // and cross sections below.
            XElement alignmentElement = new XElement(ns + "Alignment",
                new XAttribute("name", alignmentName),
                new XAttribute("length", F(alignment.Length, 8)),
                new XAttribute("staStart", F(alignment.StartingStation, 3)));

            alignmentElement.Add(BuildCoordGeom(ns, alignment, horizontalSegments));
            alignmentElement.Add(BuildCrossSections(ns, data, request));

            XElement root = new XElement(ns + "LandXML",
                new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                new XAttribute(xsi + "schemaLocation", "http://www.landxml.org/schema/LandXML-1.0 http://www.landxml.org/schema/LandXML-1.0/LandXML-1.0.xsd"),
                new XAttribute("date", DateTime.Now.ToString("yyyy-MM-dd", Inv)),
                new XAttribute("time", DateTime.Now.ToString("HH:mm:ss", Inv)),
                new XAttribute("version", "1.0"),
                new XElement(ns + "Units",
                    new XElement(ns + "Metric",
                        new XAttribute("areaUnit", "hectare"),
                        new XAttribute("linearUnit", "meter"),
                        new XAttribute("volumeUnit", "cubicMeter"),
                        new XAttribute("pressureUnit", "mmHG"),
                        new XAttribute("angularUnit", "decimal degrees"),
                        new XAttribute("directionUnit", "decimal degrees"),
                        new XAttribute("temperatureUnit", "celsius"))),
                new XElement(ns + "Project", new XAttribute("name", surfaceName)),
                new XElement(ns + "Application",
                    new XAttribute("name", "zennorel.NET"),
                    new XAttribute("manufacturer", "zennorel.NET"),
                    new XAttribute("version", "3.0")),
                new XElement(ns + "Alignments",
                    new XAttribute("name", alignmentName),
                    alignmentElement));

            // The encoding that actually reaches the file is decided by the XmlWriter settings in
            // Write.
            return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        }

        /// <summary>
        /// Emits one CrossSect per dataset row with at least two points. Null or shorter rows are
        /// skipped without notice, so the output can hold fewer sections than data.Sections. Each
        /// section has one CrossSectSurf holding offset/elevation pairs and an "RR Vertex Name"
        /// feature that lists one code per point in the same order.
        /// </summary>
        private static XElement BuildCrossSections(XNamespace ns, TinKesitDataset data, TinKesitXmlRequest request)
        {
            XElement section = new XElement(ns + "CrossSects");

            for (int i = 0; i < data.Sections.Count; i++)
            {
                TinKesitSectionData row = data.Sections[i];
                if (row == null || row.Points == null || row.Points.Count < 2) continue;

                // Points are sorted by offset so the file runs from left to right whatever the
                // input order; OrderBy is stable, so points with equal offsets keep their input
                // order.
                List<TinKesitPointData> ordered = row.Points.OrderBy(p => p.Offset).ToList();
                // PntList2D is a flat space-separated list of offset then elevation for each
                // point; e.g. points (-3.5, 102.1) and (4, 101.8) become "-3.500000 102.100000
                // 4.000000 101.800000".
                string pointsText = string.Join(" ", ordered.SelectMany(p => new[] { F(p.Offset, 6), F(p.Z, 6) }));
                // A blank request name falls back to "Cst"; the value is the same for every row.
                string csSurfaceName = string.IsNullOrWhiteSpace(request.CrossSectionSurfaceName) ? "Cst" : MakeXmlName(request.CrossSectionSurfaceName);
                XElement crossSectSurf = new XElement(ns + "CrossSectSurf",
                    new XAttribute("name", csSurfaceName),
                    new XElement(ns + "PntList2D", pointsText));

                List<string> vertexCodes = new List<string>();
                // Fallback codes are 1-based positions after sorting, so an unusable code on the
                // third point becomes "P3".
                for (int k = 0; k < ordered.Count; k++)
                    vertexCodes.Add(MakeLeicaPointCode(ordered[k].Code, k + 1));

                crossSectSurf.Add(new XElement(ns + "Feature",
                    new XAttribute("code", "RR Vertex Name"),
                    string.Join(",", vertexCodes)));

                // Connections are written only when the request asks for them and the row has
                // some.
                if (request.WriteRoadRunnerConnections &&
                    row.Connections != null &&
                    row.Connections.Count > 0)
                {
                    List<string> connectionCodes = new List<string>();
                    for (int c = 0; c < row.Connections.Count; c++)
                    {
                        TinKesitConnectionData connection = row.Connections[c];
                        // Pairs missing either code are dropped, but fallback indices still use
                        // the original position c, so numbering can skip values; e.g. c = 2 gives
                        // P5 and P6.
                        if (connection == null || string.IsNullOrWhiteSpace(connection.PreviousCode) || string.IsNullOrWhiteSpace(connection.CurrentCode)) continue;
                        // Each pair adds its previous code and then its current code, giving a
                        // flat list like "A,B,C,D" for two connections; fallback indices are 2c+1
                        // and 2c+2.
                        connectionCodes.Add(MakeLeicaPointCode(connection.PreviousCode, c * 2 + 1));
                        connectionCodes.Add(MakeLeicaPointCode(connection.CurrentCode, c * 2 + 2));
                    }
                    // Each kept pair adds two codes, so this means at least one complete pair
                    // before the nested Vertex Connections / Vertex Interpolate feature is added.
                    if (connectionCodes.Count >= 2)
                    {
                        crossSectSurf.Add(new XElement(ns + "Feature",
                            new XAttribute("code", "RR Vertex Connections"),
                            new XElement(ns + "Feature",
                                new XAttribute("code", "RR Vertex Interpolate"),
                                string.Join(",", connectionCodes))));
                    }
                }

                // Sections are written in dataset order, not sorted by station.
                section.Add(new XElement(ns + "CrossSect",
                    new XAttribute("sta", F(row.Station, 3)),
                    crossSectSurf));
            }

            return section;
        }

        /// <summary>
        /// Turns each flattened segment into a LandXML geometry element, classified by substrings
        /// of its runtime type name: "Spiral" gives a Spiral, then "Arc" or "Curve" gives a Curve,
        /// and anything else gives a Line. Start and end coordinates are not read from the segment
        /// but sampled from the alignment at the segment's stations.
        /// </summary>
        private static XElement BuildCoordGeom(XNamespace ns, Alignment alignment, List<object> segments)
        {
            XElement coordGeom = new XElement(ns + "CoordGeom");

            foreach (object segment in segments)
            {
                double startStation = GetDouble(segment, "StartStation");
                double endStation = GetDouble(segment, "EndStation");
                // This repeats the flattening filter; a segment skipped here would leave a hole in
                // the written chain.
                if (double.IsNaN(startStation) || double.IsNaN(endStation) || endStation <= startStation) continue;

                Point2d pStart = PointAt(alignment, startStation);
                Point2d pEnd = PointAt(alignment, endStation);
                double length = GetDouble(segment, "Length");
                // When the segment reports no positive length, the station difference is used
                // instead.
                if (double.IsNaN(length) || length <= 0) length = endStation - startStation;

                string typeName = segment.GetType().Name;
                // Order matters: a type name containing both "Spiral" and "Curve" is written as a
                // spiral.
                if (typeName.IndexOf("Spiral", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    coordGeom.Add(BuildSpiral(ns, alignment, segment, startStation, endStation, length, pStart, pEnd));
                }
                else if (typeName.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         typeName.IndexOf("Curve", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    coordGeom.Add(BuildCurve(ns, alignment, segment, startStation, endStation, length, pStart, pEnd));
                }
                else
                {
                    // A line's direction is the azimuth of its chord from start to end, in degrees
                    // clockwise from north.
                    double dirLine = AzimuthDegrees(pStart, pEnd);
                    coordGeom.Add(new XElement(ns + "Line",
                        new XAttribute("dir", F(dirLine, 12)),
                        new XAttribute("length", F(length, 8)),
                        new XAttribute("staStart", F(startStation, 3)),
                        PointElement(ns, "Start", pStart),
                        PointElement(ns, "End", pEnd)));
                }
            }

            return coordGeom;
        }

        /// <summary>
        /// Builds a circular Curve element from sampled tangent directions plus whatever radius,
        /// center and rotation the segment exposes, deriving the missing ones. Rotation comes from
        /// a Clockwise property when one exists, otherwise from the sign of the turn between start
        /// and end tangents. The PI is where the two tangent lines cross and is left out when they
        /// are parallel.
        /// </summary>
        private static XElement BuildCurve(
            XNamespace ns,
            Alignment alignment,
            object segment,
            double startStation,
            double endStation,
            double length,
            Point2d start,
            Point2d end)
        {
            double dirStart = TangentAzimuth(alignment, startStation, endStation, true);
            double dirEnd = TangentAzimuth(alignment, startStation, endStation, false);
            // GetBool returns false for a missing property, which looks the same as a real
            // counterclockwise value, so HasProperty decides whether to trust it.
            bool clockwise = GetBool(segment, "Clockwise");
            if (!HasProperty(segment, "Clockwise"))
                clockwise = SignedDirectionDifference(dirStart, dirEnd) > 0;

            double radius = GetDouble(segment, "Radius");
            Point2d center = GetPoint2d(segment, "CenterPoint");
            // With no usable Radius but a known center, the radius is the distance from the center
            // to the start point.
            if ((double.IsNaN(radius) || radius <= 0) && !double.IsNaN(center.X))
                radius = center.GetDistanceTo(start);

            // With a radius but no center, the center is computed from the chord; if the chord is
            // longer than the diameter it stays NaN and is left out of the element.
            if (double.IsNaN(center.X) && radius > 0)
                center = CalculateArcCenter(start, end, radius, clockwise);

            double chord = start.GetDistanceTo(end);
            // Delta in degrees is arc length over radius; e.g. length 50 and radius 200 give 0.25
            // rad ≈ 14.3239°. Without a radius, the turn between sampled tangents is used, which
            // can never exceed 180°.
            double delta = radius > 0
                ? (length / radius) * 180.0 / Math.PI
                : Math.Abs(SignedDirectionDifference(dirStart, dirEnd));

            Point2d pi = IntersectTangentLines(start, dirStart, end, dirEnd);
            XElement curve = new XElement(ns + "Curve",
                new XAttribute("rot", clockwise ? "cw" : "ccw"),
                new XAttribute("chord", F(chord, 6)),
                new XAttribute("delta", F(Math.Abs(delta), 12)),
                new XAttribute("dirStart", F(dirStart, 12)),
                new XAttribute("dirEnd", F(dirEnd, 12)),
                new XAttribute("length", F(length, 8)),
                new XAttribute("radius", F(radius, 8)),
                new XAttribute("staStart", F(startStation, 3)),
                new XAttribute("crvType", "arc"));

            // The tangent length is R·tan(Δ/2), written as /360 after converting degrees to
            // radians; it is skipped near 180°, where tan grows without bound. For R 200 and Δ
            // 14.3239° it is about 25.13.
            if (radius > 0 && Math.Abs(delta) < 179.999)
            {
                double tangent = radius * Math.Tan(Math.Abs(delta) * Math.PI / 360.0);
                curve.Add(new XAttribute("tangent", F(tangent, 8)));
            }

            // Child order is Start, Center, End, PI; Center and PI appear only when they could be
            // found.
            curve.Add(PointElement(ns, "Start", start));
            if (!double.IsNaN(center.X)) curve.Add(PointElement(ns, "Center", center));
            curve.Add(PointElement(ns, "End", end));
            if (!double.IsNaN(pi.X)) curve.Add(PointElement(ns, "PI", pi));
            return curve;
        }

        /// <summary>
        /// Writes a clothoid Spiral element whose rotation and total angle theta both come from the
        /// sampled tangent directions rather than from segment properties. Each radius is read from
        /// the first matching property name in its list and then normalized, so an unreadable end
        /// becomes infinite; infinite radii are written as INF.
        /// </summary>
        private static XElement BuildSpiral(
            XNamespace ns,
            Alignment alignment,
            object segment,
            double startStation,
            double endStation,
            double length,
            Point2d start,
            Point2d end)
        {
            double dirStart = TangentAzimuth(alignment, startStation, endStation, true);
            double dirEnd = TangentAzimuth(alignment, startStation, endStation, false);
            // Unlike BuildCurve, rotation here always comes from the tangent change and never from
            // a Clockwise property.
            double signedDelta = SignedDirectionDifference(dirStart, dirEnd);
            bool clockwise = signedDelta > 0;

            // GetFirstDouble tries the names in order and stops at the first one that exists and
            // converts, so a property that returns 0 still counts as found.
            double radiusStart = GetFirstDouble(segment, "StartRadius", "RadiusStart", "RadiusIn", "IncomingRadius", "Radius1");
            double radiusEnd = GetFirstDouble(segment, "EndRadius", "RadiusEnd", "RadiusOut", "OutgoingRadius", "Radius2");
            NormalizeSpiralRadii(segment, ref radiusStart, ref radiusEnd);

            bool radiusStartInfinite = IsInfiniteRadius(radiusStart);
            bool radiusEndInfinite = IsInfiniteRadius(radiusEnd);

            // Sonsuz radyus INF olarak yazılır; sonlu radyustan sonsuza giden spiralde theta negatiftir.
            double theta = Math.Abs(signedDelta);
            if (!radiusStartInfinite && radiusEndInfinite)
                theta = -theta;

            // The PI is where the entry and exit tangents meet; it is written between Start and
            // End and dropped when the tangents are parallel, as with a zero turn.
            Point2d pi = IntersectTangentLines(start, dirStart, end, dirEnd);

            XElement spiral = new XElement(ns + "Spiral",
                new XAttribute("length", F(length, 8)),
                new XAttribute("radiusStart", FormatRadius(radiusStart)),
                new XAttribute("radiusEnd", FormatRadius(radiusEnd)),
                new XAttribute("rot", clockwise ? "cw" : "ccw"),
                new XAttribute("spiType", "clothoid"),
                new XAttribute("chord", F(start.GetDistanceTo(end), 8)),
                new XAttribute("dirStart", F(dirStart, 12)),
                new XAttribute("dirEnd", F(dirEnd, 12)),
                new XAttribute("theta", F(theta, 12)),
                new XAttribute("staStart", F(startStation, 3)),
                PointElement(ns, "Start", start));

            if (!double.IsNaN(pi.X)) spiral.Add(PointElement(ns, "PI", pi));
            spiral.Add(PointElement(ns, "End", end));

            return spiral;
        }

        /// <summary>
        /// Fills in radii the segment did not provide. A type name containing SpiralIn makes a
        /// missing or non-positive start radius infinite, and SpiralOut does the same for the end.
        /// After that, a NaN end becomes infinite when the other end is known. A non-positive value
        /// that is not NaN is left alone for other type names, but IsInfiniteRadius later treats it
        /// as infinite anyway.
        /// </summary>
        private static void NormalizeSpiralRadii(object segment, ref double start, ref double end)
        {
            string typeName = segment.GetType().Name;
            bool spiralIn = typeName.IndexOf("SpiralIn", StringComparison.OrdinalIgnoreCase) >= 0;
            bool spiralOut = typeName.IndexOf("SpiralOut", StringComparison.OrdinalIgnoreCase) >= 0;

            if ((double.IsNaN(start) || start <= 0) && spiralIn) start = double.PositiveInfinity;
            if ((double.IsNaN(end) || end <= 0) && spiralOut) end = double.PositiveInfinity;

            if (double.IsNaN(start) && !double.IsNaN(end)) start = double.PositiveInfinity;
            if (double.IsNaN(end) && !double.IsNaN(start)) end = double.PositiveInfinity;
            if (double.IsNaN(start) && double.IsNaN(end))
            {
                // Radyus okunamadıysa her iki uç sonsuz kabul edilir.
                start = double.PositiveInfinity;
                end = double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Collects leaf geometry from each alignment entity, each with its own visited set, so a
        /// sub-entity reached from two entities is gathered twice. The final GroupBy removes such
        /// duplicates by geometry kind plus start and end stations rounded to 6 decimals, keeping
        /// the first one seen. The result is sorted by start and then end station, which is the
        /// order BuildCoordGeom writes.
        /// </summary>
        private static List<object> FlattenAlignmentGeometry(Alignment alignment)
        {
            List<object> list = new List<object>();
            foreach (AlignmentEntity entity in alignment.Entities)
                FlattenAlignmentEntity(entity, list, new HashSet<object>());

            return list
                .Where(HasValidStationRange)
                .GroupBy(x => GeometryTypeKey(x) + ":" + Math.Round(GetDouble(x, "StartStation"), 6).ToString(Inv) + ":" + Math.Round(GetDouble(x, "EndStation"), 6).ToString(Inv))
                .Select(g => g.First())
                .OrderBy(x => GetDouble(x, "StartStation"))
                .ThenBy(x => GetDouble(x, "EndStation"))
                .ToList();
        }

        /// <summary>
        /// Civil 3D Alignment bazen SCS/SC/CS gibi bileşik sınıflar döndürür.
        /// Bu metot bileşik nesneyi alt nesnelerine açar ve Line/Curve/Spiral parçalarını toplar.
        /// </summary>
        private static void FlattenAlignmentEntity(object entity, List<object> result, HashSet<object> visited)
        {
            // The visited set, which uses the objects' own equality, stops endless recursion when
            // a child property leads back to an entity already seen.
            if (entity == null) return;
            if (!visited.Add(entity)) return;

            var children = GetAlignmentSubEntities(entity);
            // An entity with no children found is treated as a leaf and kept only if its station
            // range is valid; a composite entity is never added itself, only its leaves.
            if (children.Count == 0)
            {
                if (HasValidStationRange(entity)) result.Add(entity);
                return;
            }

            // Children are walked in station order, so leaves are appended roughly along the
            // alignment.
            foreach (object child in children
                .Where(HasValidStationRange)
                .OrderBy(x => GetDouble(x, "StartStation"))
                .ThenBy(x => GetDouble(x, "EndStation")))
            {
                FlattenAlignmentEntity(child, result, visited);
            }
        }

        /// <summary>
        /// Finds an entity's children by reflection in two ways. First, if SubEntityCount is
        /// positive and the type has a public int indexer named Item, each index is read, and
        /// failures on single indexes are ignored. Only if that finds nothing are public
        /// non-indexed properties read whose declared type name contains "AlignmentSubEntity".
        /// Every candidate goes through AddUniqueGeometryChild, so null, invalid-range and
        /// duplicate children never reach the caller.
        /// </summary>
        private static List<object> GetAlignmentSubEntities(object entity)
        {
            List<object> output = new List<object>();
            if (entity == null) return output;

            Type type = entity.GetType();
            int count = GetInt(entity, "SubEntityCount", 0);
            if (count > 0)
            {
                // A C# indexer this[int] appears to reflection by default as a property named Item
                // with one int index parameter.
                var itemProperty = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(p =>
                    {
                        var pars = p.GetIndexParameters();
                        return string.Equals(p.Name, "Item", StringComparison.OrdinalIgnoreCase) &&
                               pars.Length == 1 && pars[0].ParameterType == typeof(int);
                    });
                if (itemProperty != null)
                {
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            object child = itemProperty.GetValue(entity, new object[] { i });
                            AddUniqueGeometryChild(output, child);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            if (output.Count > 0) return output;

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.GetIndexParameters().Length != 0) continue;

                Type pt = property.PropertyType;
                string typeName = pt.Name ?? string.Empty;
                bool looksLikeAlignmentGeometry =
                    typeName.IndexOf("AlignmentSubEntity", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!looksLikeAlignmentGeometry) continue;

                try
                {
                    object child = property.GetValue(entity, null);
                    AddUniqueGeometryChild(output, child);
                }
                catch
                {
                }
            }

            return output;
        }

        /// <summary>
        /// Rejects null values, invalid station ranges and any value whose kind and start/end
        /// stations, rounded to 7 decimals, match one already in the list. It uses a linear scan
        /// that recomputes each existing key. Segments that differ only in the 7th decimal survive
        /// here but merge in the 6-decimal grouping of FlattenAlignmentGeometry.
        /// </summary>
        private static void AddUniqueGeometryChild(List<object> list, object value)
        {
            if (value == null || !HasValidStationRange(value)) return;

            double start = GetDouble(value, "StartStation");
            double end = GetDouble(value, "EndStation");
            string key = GeometryTypeKey(value) + ":" + Math.Round(start, 7).ToString(Inv) + ":" + Math.Round(end, 7).ToString(Inv);

            foreach (object existing in list)
            {
                string existingKey = GeometryTypeKey(existing) + ":" +
                    Math.Round(GetDouble(existing, "StartStation"), 7).ToString(Inv) + ":" +
                    Math.Round(GetDouble(existing, "EndStation"), 7).ToString(Inv);
                if (string.Equals(existingKey, key, StringComparison.Ordinal)) return;
            }

            list.Add(value);
        }

        /// <summary>
        /// A range is valid only when both stations are finite and end exceeds start by more than
        /// 1e-9; a missing property reads as NaN and so fails.
        /// </summary>
        private static bool HasValidStationRange(object entity)
        {
            double start = GetDouble(entity, "StartStation");
            double end = GetDouble(entity, "EndStation");
            return !double.IsNaN(start) && !double.IsInfinity(start) &&
                   !double.IsNaN(end) && !double.IsInfinity(end) &&
                   end > start + 1e-9;
        }

        /// <summary>
        /// Reduces a runtime type name to SPIRAL, ARC or LINE by substring, checked in that order,
        /// and otherwise returns the upper-cased name; null gives "NULL". Spiral is tested before
        /// Arc/Curve, as in BuildCoordGeom, so keys agree with the written element for spirals and
        /// curves.
        /// </summary>
        private static string GeometryTypeKey(object entity)
        {
            if (entity == null) return "NULL";
            string name = entity.GetType().Name ?? string.Empty;
            if (name.IndexOf("Spiral", StringComparison.OrdinalIgnoreCase) >= 0) return "SPIRAL";
            if (name.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Curve", StringComparison.OrdinalIgnoreCase) >= 0) return "ARC";
            if (name.IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Tangent", StringComparison.OrdinalIgnoreCase) >= 0) return "LINE";
            return name.ToUpperInvariant();
        }

        /// <summary>
        /// Throws when the sorted chain fails to cover the alignment: a gap before the first
        /// segment, between consecutive segments, or after the last, each beyond 0.02 m. An
        /// interior gap counts only if both the station jump and the plan distance between the two
        /// sampled points exceed 0.02, so a station jump without a real positional break passes. At
        /// most six messages are gathered into one exception.
        /// </summary>
        private static void ValidateHorizontalGeometryCoverage(Alignment alignment, List<object> segments)
        {
            if (alignment == null) throw new InvalidOperationException("Güzergâh okunamadı.");
            if (segments == null || segments.Count == 0)
                throw new InvalidOperationException("Güzergâh yatay geometrisi okunamadı. Line/Curve/Spiral elemanı bulunamadı.");

            List<object> ordered = segments
                .Where(HasValidStationRange)
                .OrderBy(x => GetDouble(x, "StartStation"))
                .ThenBy(x => GetDouble(x, "EndStation"))
                .ToList();

            if (ordered.Count == 0)
                throw new InvalidOperationException("Güzergâh yatay geometrisi boş.");

            double stationTolerance = 0.020;
            double metricTolerance = 0.020;
            double alignmentStart = alignment.StartingStation;
            double alignmentEnd = alignment.EndingStation;
            double firstStation = GetDouble(ordered[0], "StartStation");
            double lastStation = GetDouble(ordered[ordered.Count - 1], "EndStation");

            List<string> gaps = new List<string>();

            if (firstStation > alignmentStart + stationTolerance)
            {
                gaps.Add("başlangıçta " + F(firstStation - alignmentStart, 3) + " m eksik geometri");
            }

            for (int i = 1; i < ordered.Count; i++)
            {
                object prev = ordered[i - 1];
                object next = ordered[i];
                double prevEnd = GetDouble(prev, "EndStation");
                double nextStart = GetDouble(next, "StartStation");
                double stationGap = nextStart - prevEnd;
                // Overlaps, which give negative values, and jumps up to 0.02 are accepted; e.g. a
                // previous end of 1250.000 and a next start of 1250.015 pass.
                if (stationGap <= stationTolerance) continue;

                Point2d p1 = PointAt(alignment, prevEnd);
                Point2d p2 = PointAt(alignment, nextStart);
                double metricGap = p1.GetDistanceTo(p2);
                // e.g. a 0.5 station jump whose two sampled points lie within 2 cm of each other
                // is treated as continuous.
                if (metricGap <= metricTolerance) continue;

                gaps.Add("KM " + F(prevEnd, 3) + " - " + F(nextStart, 3) +
                    " arasında " + F(stationGap, 3) + " m geometri boşluğu (" +
                    GeometryTypeKey(prev) + " -> " + GeometryTypeKey(next) + ")");

                if (gaps.Count >= 6) break;
            }

            if (lastStation < alignmentEnd - stationTolerance && gaps.Count < 6)
            {
                gaps.Add("bitişte " + F(alignmentEnd - lastStation, 3) + " m eksik geometri");
            }

            if (gaps.Count > 0)
            {
                throw new InvalidOperationException(
                    "Leica LandXML üretimi durduruldu: güzergâh CoordGeom zincirinde eksik Line/Curve/Spiral parçaları tespit edildi.\n\n" +
                    string.Join("\n", gaps.Select(x => "• " + x)) +
                    "\n\nBu sürüm SCS/SC/CS gibi Civil 3D bileşik geometrilerini alt elemanlarına açar. " +
                    "Bu uyarıyı hâlâ görürseniz oluşan mesajı gönderin; hatalı XML yazılmayacaktır.");
            }
        }

        /// <summary>
        /// Samples the alignment centerline at a station with zero offset; PointLocation returns
        /// easting and northing through its ref arguments.
        /// </summary>
        private static Point2d PointAt(Alignment alignment, double station)
        {
            double easting = 0, northing = 0;
            alignment.PointLocation(station, 0.0, ref easting, ref northing);
            return new Point2d(easting, northing);
        }

        /// <summary>
        /// Approximates the tangent direction at one end of a segment by the chord to a point a
        /// short way inside it. The step is 0.0001 of the segment's station span, clamped between
        /// 0.00001 and 0.01; e.g. a 50 m segment gives 0.005 and a 500 m segment is capped at 0.01.
        /// The inner point is clamped so it never passes the segment's other end.
        /// </summary>
        private static double TangentAzimuth(Alignment alignment, double startStation, double endStation, bool atStart)
        {
            double delta = Math.Min(0.01, Math.Max(0.00001, (endStation - startStation) * 0.0001));
            Point2d a, b;
            if (atStart)
            {
                a = PointAt(alignment, startStation);
                b = PointAt(alignment, Math.Min(endStation, startStation + delta));
            }
            else
            {
                a = PointAt(alignment, Math.Max(startStation, endStation - delta));
                b = PointAt(alignment, endStation);
            }
            return AzimuthDegrees(a, b);
        }

        /// <summary>
        /// Azimuth in degrees clockwise from north: Atan2 takes the easting difference first, so
        /// due east is 90 and due south 180.
        /// </summary>
        private static double AzimuthDegrees(Point2d from, Point2d to)
        {
            double az = Math.Atan2(to.X - from.X, to.Y - from.Y) * 180.0 / Math.PI;
            return NormalizeDegrees(az);
        }

        /// <summary>
        /// Maps any angle into [0, 360); e.g. -30 becomes 330 and 725 becomes 5.
        /// </summary>
        private static double NormalizeDegrees(double value)
        {
            value %= 360.0;
            if (value < 0) value += 360.0;
            return value;
        }

        /// <summary>
        /// Shortest signed turn from one azimuth to another, between -180 and 180; e.g. from 350 to
        /// 10 gives +20 (clockwise) and from 10 to 350 gives -20.
        /// </summary>
        private static double SignedDirectionDifference(double from, double to)
        {
            double diff = NormalizeDegrees(to) - NormalizeDegrees(from);
            while (diff > 180.0) diff -= 360.0;
            while (diff < -180.0) diff += 360.0;
            return diff;
        }

        /// <summary>
        /// Intersects the line through start along startAzimuth with the line through end along
        /// endAzimuth by solving start + t·u = end + s·v with 2D cross products, t = (d × v)/(u ×
        /// v). Nearly parallel directions (|u × v| &lt; 1e-12) give a NaN point, which callers use
        /// to leave the PI out.
        /// </summary>
        private static Point2d IntersectTangentLines(Point2d start, double startAzimuth, Point2d end, double endAzimuth)
        {
            Vector2d u = VectorFromAzimuth(startAzimuth);
            Vector2d v = VectorFromAzimuth(endAzimuth);
            double denominator = Cross(u, v);
            if (Math.Abs(denominator) < 1e-12) return new Point2d(double.NaN, double.NaN);
            Vector2d d = end - start;
            double t = Cross(d, v) / denominator;
            return start + u.MultiplyBy(t);
        }

        /// <summary>
        /// Unit vector for an azimuth measured clockwise from north: the sine is the easting part
        /// and the cosine the northing part.
        /// </summary>
        private static Vector2d VectorFromAzimuth(double azimuthDegrees)
        {
            double radians = azimuthDegrees * Math.PI / 180.0;
            return new Vector2d(Math.Sin(radians), Math.Cos(radians));
        }

        private static double Cross(Vector2d a, Vector2d b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        /// <summary>
        /// Places the center on the perpendicular bisector of the chord, h = sqrt(R² − c²/4) from
        /// its midpoint: on the right of the start-to-end direction for clockwise arcs, on the left
        /// otherwise. This always describes the arc shorter than a semicircle. It returns NaN when
        /// the points coincide or the chord is longer than the diameter; e.g. R 10 with chord 12
        /// gives h 8.
        /// </summary>
        private static Point2d CalculateArcCenter(Point2d start, Point2d end, double radius, bool clockwise)
        {
            double c = start.GetDistanceTo(end);
            if (c <= 1e-12 || c > 2.0 * radius) return new Point2d(double.NaN, double.NaN);
            Point2d mid = new Point2d((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5);
            double h = Math.Sqrt(Math.Max(0.0, radius * radius - c * c * 0.25));
            Vector2d tangent = (end - start).GetNormal();
            Vector2d normal = new Vector2d(-tangent.Y, tangent.X);
            return clockwise ? mid - normal.MultiplyBy(h) : mid + normal.MultiplyBy(h);
        }

        /// <summary>
        /// Coordinates are written with 4 decimals, and a NaN coordinate would come out as 0
        /// through F.
        /// </summary>
        private static XElement PointElement(XNamespace ns, string name, Point2d point)
        {
            // LandXML Point içerik sırası northing easting olmalıdır.
            return new XElement(ns + name, F(point.Y, 4) + " " + F(point.X, 4));
        }

        /// <summary>
        /// Uses the same case-insensitive public instance lookup as the getters below, so a caller
        /// can tell a missing property from a default value.
        /// </summary>
        private static bool HasProperty(object instance, string name)
        {
            return instance != null && instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase) != null;
        }

        /// <summary>
        /// Reads a public instance property by case-insensitive name and converts it with invariant
        /// culture. A missing property, a null value, or any exception from the lookup, getter or
        /// conversion, including an ambiguous match between names that differ only by case, gives
        /// NaN, which later code treats as "not available".
        /// </summary>
        private static double GetDouble(object instance, string propertyName)
        {
            if (instance == null) return double.NaN;
            try
            {
                PropertyInfo prop = instance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (prop == null) return double.NaN;
                object value = prop.GetValue(instance, null);
                return value == null ? double.NaN : Convert.ToDouble(value, Inv);
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Returns NaN only when none of the names gives a number.
        /// </summary>
        private static double GetFirstDouble(object instance, params string[] propertyNames)
        {
            foreach (string name in propertyNames)
            {
                double value = GetDouble(instance, name);
                if (!double.IsNaN(value)) return value;
            }
            return double.NaN;
        }

        /// <summary>
        /// Same lookup as GetDouble, but it returns the fallback instead of NaN and also rejects
        /// indexed properties. Convert.ToInt32 rounds a fractional value and throws on overflow,
        /// which also ends in the fallback.
        /// </summary>
        private static int GetInt(object instance, string propertyName, int fallback)
        {
            if (instance == null) return fallback;
            try
            {
                PropertyInfo prop = instance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (prop == null || prop.GetIndexParameters().Length != 0) return fallback;
                object value = prop.GetValue(instance, null);
                return value == null ? fallback : Convert.ToInt32(value, Inv);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Missing, null or unconvertible values all read as false, which is why BuildCurve checks
        /// HasProperty separately.
        /// </summary>
        private static bool GetBool(object instance, string propertyName)
        {
            if (instance == null) return false;
            try
            {
                PropertyInfo prop = instance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (prop == null) return false;
                object value = prop.GetValue(instance, null);
                return value != null && Convert.ToBoolean(value, Inv);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes a Point2d directly or drops Z from a Point3d; any other type, a missing property
        /// or a getter failure gives a NaN point, which callers test through X.
        /// </summary>
        private static Point2d GetPoint2d(object instance, string propertyName)
        {
            if (instance == null) return new Point2d(double.NaN, double.NaN);
            try
            {
                PropertyInfo prop = instance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (prop == null) return new Point2d(double.NaN, double.NaN);
                object value = prop.GetValue(instance, null);
                if (value is Point2d) return (Point2d)value;
                if (value is Point3d) { Point3d p3 = (Point3d)value; return new Point2d(p3.X, p3.Y); }
            }
            catch
            {
            }
            return new Point2d(double.NaN, double.NaN);
        }

        /// <summary>
        /// NaN, infinity, zero, negative values and anything above 1e15 all count as an infinite
        /// radius; e.g. a straight end reported as 0 becomes INF.
        /// </summary>
        private static bool IsInfiniteRadius(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > 1.0e15;
        }

        private static string FormatRadius(double value)
        {
            // Finite radii are written with 8 decimals; anything IsInfiniteRadius accepts becomes
            // the literal INF.
            return IsInfiniteRadius(value) ? "INF" : F(Math.Abs(value), 8);
        }

        /// <summary>
        /// Fixed-point text with the given number of decimals in invariant culture; NaN and
        /// infinities become "0", so values formatted here never read NaN or Infinity. e.g.
        /// F(12.3456, 3) gives "12.346".
        /// </summary>
        private static string F(double value, int decimals)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "0";
            return value.ToString("F" + decimals.ToString(Inv), Inv);
        }

        /// <summary>
        /// Names keep single spaces between words, unlike point codes.
        /// </summary>
        private static string MakeXmlName(string value)
        {
            return MakeLeicaAsciiToken(value, "1", true);
        }

        /// <summary>
        /// Sanitizes a point code without spaces, so any run of other characters becomes one
        /// underscore, then caps it at 48 characters and trims trailing separators. An empty result
        /// falls back to P plus the index, e.g. "P3". MakeLeicaAsciiToken already caps at 64, so a
        /// long code is cut twice.
        /// </summary>
        private static string MakeLeicaPointCode(string value, int fallbackIndex)
        {
            string fallback = "P" + fallbackIndex.ToString(Inv);
            string result = MakeLeicaAsciiToken(value, fallback, false);
            if (result.Length > 48) result = result.Substring(0, 48).TrimEnd('_', '-', '.');
            return string.IsNullOrWhiteSpace(result) ? fallback : result;
        }

        /// <summary>
        /// Internal wrapper so other classes can produce the same code text that is written to the
        /// file.
        /// </summary>
        internal static string MakeLeicaPointCodeForUi(string value, int fallbackIndex)
        {
            return MakeLeicaPointCode(value, fallbackIndex);
        }

        /// <summary>
        /// Reduces any text to an ASCII token of letters, digits, '-', '_' and '.' with at most 64
        /// characters. Turkish letters are mapped first, notably dotless ı, which has no
        /// decomposition; other accented letters are split with FormD and their combining marks
        /// dropped. Any other character becomes a single separator, an underscore or, with
        /// allowSpaces, a space for whitespace, never doubled or placed first. e.g. "Şev Üst (sol)"
        /// gives "Sev_Ust_sol", or "Sev Ust sol" with spaces.
        /// </summary>
        private static string MakeLeicaAsciiToken(string value, string fallback, bool allowSpaces)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;

            string withoutTurkish = value.Trim()
                .Replace('Ç', 'C').Replace('ç', 'c')
                .Replace('Ğ', 'G').Replace('ğ', 'g')
                .Replace('İ', 'I').Replace('ı', 'i')
                .Replace('Ö', 'O').Replace('ö', 'o')
                .Replace('Ş', 'S').Replace('ş', 's')
                .Replace('Ü', 'U').Replace('ü', 'u');

            string normalized = withoutTurkish.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(normalized.Length);
            bool lastSeparator = false;

            foreach (char ch in normalized)
            {
                var cat = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat == UnicodeCategory.NonSpacingMark) continue;

                bool keep = (ch >= 'A' && ch <= 'Z') ||
                            (ch >= 'a' && ch <= 'z') ||
                            (ch >= '0' && ch <= '9') ||
                            ch == '-' || ch == '_' || ch == '.';

                if (keep)
                {
                    sb.Append(ch);
                    lastSeparator = false;
                    continue;
                }

                if (allowSpaces && char.IsWhiteSpace(ch))
                {
                    if (!lastSeparator && sb.Length > 0)
                    {
                        sb.Append(' ');
                        lastSeparator = true;
                    }
                    continue;
                }

                if (!lastSeparator && sb.Length > 0)
                {
                    sb.Append('_');
                    lastSeparator = true;
                }
            }

            // Only spaces and underscores are trimmed, so a trailing '-' or '.' stays.
            string result = sb.ToString().Trim(' ', '_');
            if (string.IsNullOrWhiteSpace(result)) return fallback;
            // Truncation can end on a separator, hence the second trim and the check again for an
            // empty result.
            if (result.Length > 64) result = result.Substring(0, 64).TrimEnd(' ', '_');
            return string.IsNullOrWhiteSpace(result) ? fallback : result;
        }
    }
}
