/*
 * Writes a LandXML 1.0 file that combines a horizontal alignment, its vertical PVIs and
 * station-ordered cross-section point lists. Export checks the inputs and saves the result to
 * disk. BuildDocument assembles the tree from BuildCoordGeom, BuildProfile and BuildCrossSections,
 * and Export returns summary counts. When the sections reach past either end of the alignment, the
 * alignment is padded with a straight Line element on that side. Each cross section can carry a
 * RoadRunner vertex-name feature, plus interpolation links for the codes it shares with the
 * previous section. All numbers are written in invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace _valmeTia
{
    /// <summary>
    /// KSP/KSE XYZ kesit listesı + aynı KTB güzergâhı → Leica Infinity modül içi LandXML.
    /// Üretilen ana parçalar: Alignment/CoordGeom,
    /// ProfAlign/PVI ve CrossSects/CrossSectSurf/PntList2D. KSP satır kodlarından
    /// RoadRunner "RR Vertex Name" özellik listesi oluşturur.
    /// </summary>
    internal sealed class KtbKspModuleXmlExportRequest
    {
        public string OutputPath;
        public string AlignmentName;
        /// <summary>
        /// A blank value falls back to "KSP" again in BuildCrossSections, so the surface always
        /// gets a name.
        /// </summary>
        public string SurfaceName = "KSP";
        /// <summary>
        /// When false, no code features are written, and RoadRunner interpolation is skipped too,
        /// because it is only written inside this option's branch.
        /// </summary>
        public bool WritePointCodes = true;
        public bool WriteRoadRunnerInterpolation = true;
    }

    internal sealed class KtbKspModuleXmlExportResult
    {
        public int SectionCount;
        public int PointCount;
        public int HorizontalElementCount;
        public int SpiralCount;
        public int OvoidCount;
        public int ProfilePviCount;
        public double StartStation;
        public double EndStation;
        /// <summary>
        /// Length of the lead-in line added before the alignment start, e.g. alignment starting at
        /// 100 and sections from 95 gives 5; zero when sections start inside the alignment.
        /// </summary>
        public double AlignmentStartExtension;
        public double AlignmentEndExtension;
        public string OutputPath;
    }

    internal static class KtbKspLeicaLandXmlExporter
    {
        /// <summary>
        /// Shared tolerance for station comparisons, zero-radius tests and zero curve lengths.
        /// </summary>
        private const double Eps = 1e-9;

        /// <summary>
        /// Inputs are checked in order: null or empty models, missing request, blank output path,
        /// KTB validation, then the station-range compatibility test. Only after all of these pass
        /// is anything written to disk.
        /// </summary>
        public static KtbKspModuleXmlExportResult Export(KtbCivilModel ktb, KspCivilModel ksp, KtbKspModuleXmlExportRequest request)
        {
            if (ktb == null || ktb.Elements.Count == 0) throw new InvalidOperationException("KTB güzergâh modeli boş.");
            if (ksp == null || ksp.Sections.Count == 0) throw new InvalidOperationException("KSP/KSE kesit modeli boş.");
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrWhiteSpace(request.OutputPath)) throw new InvalidOperationException("Çıktı XML dosya yolu belirtilmedi.");

            KtbValidationReport validation = KtbKspCivilParser.Validate(ktb);
            if (validation != null && !validation.IsValid)
                throw new InvalidOperationException("KTB geometrisi doğrulamadan geçmedi; XML oluşturulmadı.");
            if (!KtbKspEngineeringTolerance.IsKspRangeCompatible(ktb, ksp))
            {
                // The 0.5 m figure is only message text; the actual limit is decided by
                // IsKspRangeCompatible.
                throw new InvalidOperationException(
                    "KSP/KSE kilometreleri KTB yatay güzergâh sınırlarını izin verilen " +
                    0.5.ToString("0.000", Inv) +
                    " m uç toleransından fazla aşıyor.");
            }

            // The name comes from the trimmed request name, else the source file name without
            // extension, else "KTB_ALIGNMENT" if both are blank.
            string alignmentName = string.IsNullOrWhiteSpace(request.AlignmentName)
                ? Path.GetFileNameWithoutExtension(ktb.SourcePath)
                : request.AlignmentName.Trim();
            if (string.IsNullOrWhiteSpace(alignmentName)) alignmentName = "KTB_ALIGNMENT";

            XDocument document = BuildDocument(ktb, ksp, alignmentName, request);
            string dir = Path.GetDirectoryName(request.OutputPath);
            // A bare file name has no directory part, so nothing is created and the file goes to
            // the current directory.
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // UTF-8 without a byte-order mark, tab indentation and CRLF line breaks.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false), Indent = true, IndentChars = "\t", NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace, OmitXmlDeclaration = false,
            };
            using (XmlWriter w = XmlWriter.Create(request.OutputPath, settings))
                document.Save(w);
            // StartStation and EndStation report the section range, not the padded alignment range
            // written to the file.
            return new KtbKspModuleXmlExportResult
            {
                SectionCount = ksp.Sections.Count,
                PointCount = ksp.Sections.Sum(x => x.Points.Count),
                HorizontalElementCount = ktb.Elements.Count,
                SpiralCount = ktb.Elements.Count(x => x.Kind == KtbCivilElementKind.Spiral),
                OvoidCount = ktb.Elements.Count(x => x.IsOvoid),
                ProfilePviCount = ktb.VerticalPvis.Count,
                StartStation = ksp.MinStation, EndStation = ksp.MaxStation,
                AlignmentStartExtension = Math.Max(0, ktb.StartStation - ksp.MinStation),
                AlignmentEndExtension = Math.Max(0, ksp.MaxStation - ktb.EndStation),
                OutputPath = request.OutputPath,
            };
        }

        private static XDocument BuildDocument(KtbCivilModel ktb, KspCivilModel ksp, string alignmentName, KtbKspModuleXmlExportRequest request)
        {
            XNamespace ns = "http://www.landxml.org/schema/LandXML-1.0";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            string xmlName = MakeXmlName(alignmentName);
            // The exported range is the union of both ranges, e.g. alignment 100–900 with sections
            // 95–905 gives 95–905 and length 810.
            double startStation = Math.Min(ktb.StartStation, ksp.MinStation);
            double endStation = Math.Max(ktb.EndStation, ksp.MaxStation);
            double alignmentLength = endStation - startStation;
            XElement alignment = new XElement(ns + "Alignment",
                new XAttribute("name", xmlName), new XAttribute("length", F(alignmentLength, 8)),
                new XAttribute("staStart", F(startStation, 3)), BuildCoordGeom(ns, ktb, startStation, endStation));
            // Returns null for fewer than two PVIs, in which case the alignment gets no Profile
            // child.
            XElement profile = BuildProfile(ns, ktb.VerticalPvis, alignmentName + "_PROFILE");
            if (profile != null) alignment.Add(profile);
            alignment.Add(BuildCrossSections(ns, ksp.Sections, request));

            // The date and time attributes are taken from the local clock at export time.
            XElement landXml = new XElement(ns + "LandXML",
                new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                new XAttribute(xsi + "schemaLocation", "http://www.landxml.org/schema/LandXML-1.0 http://www.landxml.org/schema/LandXML-1.0/LandXML-1.0.xsd"),
                new XAttribute("date", DateTime.Now.ToString("yyyy-MM-dd", Inv)),
                new XAttribute("time", DateTime.Now.ToString("HH:mm:ss", Inv)),
                new XAttribute("version", "1.0"),
                new XElement(ns + "Units", new XElement(ns + "Metric",
                    new XAttribute("areaUnit", "hectare"), new XAttribute("linearUnit", "meter"),
                    new XAttribute("volumeUnit", "cubicMeter"), new XAttribute("pressureUnit", "mmHG"),
                    new XAttribute("angularUnit", "decimal degrees"), new XAttribute("directionUnit", "decimal degrees"),
                    new XAttribute("temperatureUnit", "celsius"))),
                new XElement(ns + "Project", new XAttribute("name", xmlName)),
                new XElement(ns + "Application", new XAttribute("name", "zennorel.NET"), new XAttribute("manufacturer", "zennorel.NET"), new XAttribute("version", "1.0")),
                new XElement(ns + "Alignments", new XAttribute("name", xmlName), alignment));
            return new XDocument(new XDeclaration("1.0", "utf-8", null), landXml);
        }

        /// <summary>
        /// Emits one child per alignment element, in list order, as Line, Curve or Spiral, framed
        /// by optional lead-in and lead-out lines when the export range exceeds the model range.
        /// </summary>
        private static XElement BuildCoordGeom(XNamespace ns, KtbCivilModel model, double exportStart, double exportEnd)
        {
            List<KtbCivilElement> elements = model.Elements;
            XElement coordGeom = new XElement(ns + "CoordGeom");

            // The lead-in runs from the point and direction PointAtStation gives for exportStart
            // to the first element's start point, with length equal to the station gap.
            if (exportStart < model.StartStation - Eps)
            {
                double startDir;
                KtbPoint2 p = KtbGeometryEngine.PointAtStation(model, exportStart, out startDir);
                KtbPoint2 hts = elements[0].StartPoint;
                coordGeom.Add(new XElement(ns + "Line",
                    new XAttribute("dir", F(ToAzimuthDegrees(startDir), 12)),
                    new XAttribute("length", F(model.StartStation - exportStart, 8)),
                    new XAttribute("staStart", F(exportStart, 3)),
                    PointElement(ns, "Start", p), PointElement(ns, "End", hts)));
            }

            foreach (KtbCivilElement item in elements)
            {
                // Directions are stored as math angles and converted to azimuth degrees before
                // writing.
                if (item.Kind == KtbCivilElementKind.Line)
                {
                    coordGeom.Add(new XElement(ns + "Line",
                        new XAttribute("dir", F(ToAzimuthDegrees(item.StartDirection), 12)),
                        new XAttribute("length", F(item.Length, 8)),
                        new XAttribute("staStart", F(item.StartStation, 3)),
                        PointElement(ns, "Start", item.StartPoint), PointElement(ns, "End", item.EndPoint)));
                    continue;
                }

                if (item.Kind == KtbCivilElementKind.Arc)
                {
                    // Central angle in degrees is length over radius, e.g. L=50, R=100 gives 0.5
                    // rad ≈ 28.647889757°. A radius at or below Eps yields 0 to avoid dividing by
                    // zero.
                    double delta = item.Radius <= Eps ? 0.0 : item.Length / item.Radius * 180.0 / Math.PI;
                    XElement curve = new XElement(ns + "Curve",
                        new XAttribute("rot", item.IsClockwise ? "cw" : "ccw"),
                        new XAttribute("chord", F(item.StartPoint.DistanceTo(item.EndPoint), 6)),
                        new XAttribute("delta", F(Math.Abs(delta), 12)),
                        new XAttribute("dirStart", F(ToAzimuthDegrees(item.StartDirection), 12)),
                        new XAttribute("dirEnd", F(ToAzimuthDegrees(item.EndDirection), 12)),
                        new XAttribute("length", F(item.Length, 8)), new XAttribute("radius", F(item.Radius, 8)),
                        new XAttribute("staStart", F(item.StartStation, 3)), new XAttribute("crvType", "arc"),
                        PointElement(ns, "Start", item.StartPoint), PointElement(ns, "Center", item.CenterPoint),
                        PointElement(ns, "End", item.EndPoint));
                    bool hasPi;
                    // The PI child is written only when the start and end tangents intersect.
                    KtbPoint2 pi = KtbKspCivilParser.IntersectTangents(item.StartPoint, item.StartDirection, item.EndPoint, item.EndDirection, out hasPi);
                    if (hasPi) curve.Add(PointElement(ns, "PI", pi));
                    coordGeom.Add(curve);
                    continue;
                }

                // Any kind that is neither Line nor Arc is written as a clothoid Spiral. Theta is
                // the absolute turn, wrapped to [-π, π] and converted to degrees. It becomes
                // negative when the radius goes from finite to infinite, e.g. a turn of 0.2 rad
                // with radii 300 → INF gives -11.459155903°.
                double spiralDelta = Math.Abs(SignedRadians(item.EndDirection - item.StartDirection)) * 180.0 / Math.PI;
                if (IsFiniteRadius(item.StartRadius) && !IsFiniteRadius(item.EndRadius)) spiralDelta = -spiralDelta;
                XElement spiral = new XElement(ns + "Spiral",
                    new XAttribute("length", F(item.Length, 8)),
                    new XAttribute("radiusStart", FormatRadius(item.StartRadius)),
                    new XAttribute("radiusEnd", FormatRadius(item.EndRadius)),
                    new XAttribute("rot", item.IsClockwise ? "cw" : "ccw"),
                    new XAttribute("spiType", "clothoid"),
                    new XAttribute("chord", F(item.StartPoint.DistanceTo(item.EndPoint), 8)),
                    new XAttribute("dirStart", F(ToAzimuthDegrees(item.StartDirection), 12)),
                    new XAttribute("dirEnd", F(ToAzimuthDegrees(item.EndDirection), 12)),
                    new XAttribute("theta", F(spiralDelta, 12)),
                    new XAttribute("staStart", F(item.StartStation, 3)), PointElement(ns, "Start", item.StartPoint));
                bool hasSpiralPi;
                KtbPoint2 spiralPi = KtbKspCivilParser.IntersectTangents(item.StartPoint, item.StartDirection, item.EndPoint, item.EndDirection, out hasSpiralPi);
                if (hasSpiralPi) spiral.Add(PointElement(ns, "PI", spiralPi));
                // End is added after the optional PI, so the child order is Start, PI, End.
                spiral.Add(PointElement(ns, "End", item.EndPoint));
                coordGeom.Add(spiral);
            }

            // The lead-out starts at the last element's end point and ends at the PointAtStation
            // point for exportEnd.
            if (exportEnd > model.EndStation + Eps)
            {
                double endDir;
                KtbPoint2 p = KtbGeometryEngine.PointAtStation(model, exportEnd, out endDir);
                KtbCivilElement last = elements[elements.Count - 1];
                coordGeom.Add(new XElement(ns + "Line",
                    new XAttribute("dir", F(ToAzimuthDegrees(endDir), 12)),
                    new XAttribute("length", F(exportEnd - model.EndStation, 8)),
                    new XAttribute("staStart", F(model.EndStation, 3)),
                    PointElement(ns, "Start", last.EndPoint), PointElement(ns, "End", p)));
            }
            return coordGeom;
        }

        /// <summary>
        /// Lists PVIs by ascending station as "station elevation" text, keeping the input list
        /// unsorted.
        /// </summary>
        private static XElement BuildProfile(XNamespace ns, List<KtbVerticalPviCivil> pvis, string profileName)
        {
            if (pvis == null || pvis.Count < 2) return null;
            XElement profAlign = new XElement(ns + "ProfAlign", new XAttribute("name", MakeXmlName(profileName)));
            List<KtbVerticalPviCivil> ordered = pvis.OrderBy(x => x.Station).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                KtbVerticalPviCivil p = ordered[i];
                string value = F(p.Station, 3) + " " + F(p.Elevation, 4);
                // The first and last PVIs are always plain PVI, even if they carry a curve length.
                // Only interior points with a curve length become ParaCurve elements.
                if (p.CurveLength > Eps && i > 0 && i < ordered.Count - 1)
                {
                    profAlign.Add(new XElement(ns + "ParaCurve",
                        new XAttribute("length", F(p.CurveLength, 3)), value));
                }
                else
                {
                    profAlign.Add(new XElement(ns + "PVI", value));
                }
            }
            return new XElement(ns + "Profile", new XAttribute("name", MakeXmlName(profileName)), profAlign);
        }

        /// <summary>
        /// Sections are written by ascending station, and points within a section by offset, with
        /// ties kept in source order.
        /// </summary>
        private static XElement BuildCrossSections(XNamespace ns, List<KspCivilSection> sections, KtbKspModuleXmlExportRequest request)
        {
            XElement crossSects = new XElement(ns + "CrossSects");
            List<string> previousCodes = null;
            string surfaceName = MakeXmlName(string.IsNullOrWhiteSpace(request.SurfaceName) ? "KSP" : request.SurfaceName);

            foreach (KspCivilSection section in sections.OrderBy(x => x.Station))
            {
                List<KspCivilPoint> ordered = section.Points.OrderBy(x => x.Offset).ThenBy(x => x.SourceOrder).ToList();
                // Produces flat "offset elevation offset elevation ..." text at up to six
                // decimals.
                string pntList = string.Join(" ", ordered.SelectMany(x => new[] { F(x.Offset, 6), F(x.Elevation, 6) }));
                XElement surface = new XElement(ns + "CrossSectSurf", new XAttribute("name", surfaceName),
                    new XElement(ns + "PntList2D", pntList));

                if (request.WritePointCodes)
                {
                    // Codes follow the same sorted point order as the coordinates, so the nth code
                    // names the nth vertex.
                    List<string> codes = MakeUniqueCodes(ordered.Select(x => x.Code).ToList());
                    surface.Add(new XElement(ns + "Feature",
                        new XAttribute("code", "RR Vertex Name"), string.Join(",", codes)));
                    if (request.WriteRoadRunnerInterpolation && previousCodes != null)
                    {
                        // Each shared code is written twice ("A,A,B,B"), pairing the vertex of
                        // that name in the previous section with the one in the current section.
                        List<string> shared = MultisetIntersectionInCurrentOrder(previousCodes, codes);
                        if (shared.Count > 0)
                        {
                            string pairs = string.Join(",", shared.SelectMany(x => new[] { x, x }));
                            surface.Add(new XElement(ns + "Feature",
                                new XAttribute("code", "RR Vertex Connections"),
                                    new XElement(ns + "Feature",
                                        new XAttribute("code", "RR Vertex Interpolate"), pairs)));
                        }
                    }
                    // Only the immediately preceding section is compared, so a code missing from
                    // one section breaks its link chain.
                    previousCodes = codes;
                }
                else previousCodes = null;

                crossSects.Add(new XElement(ns + "CrossSect", new XAttribute("sta", F(section.Station, 3)), surface));
            }
            return crossSects;
        }

        /// <summary>
        /// Cleans each code and makes the names unique within one list, ignoring case. A blank code
        /// becomes P plus its 1-based position. Repeats get _2, _3 and so on, e.g. ["CL","cl","EP"]
        /// gives ["CL","cl_2","EP"].
        /// </summary>
        private static List<string> MakeUniqueCodes(List<string> source)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> result = new List<string>();
            for (int i = 0; i < source.Count; i++)
            {
                string clean = MakeAsciiToken(source[i], "P" + (i + 1).ToString(Inv));
                int c;
                counts.TryGetValue(clean, out c);
                c++; counts[clean] = c;
                result.Add(c == 1 ? clean : clean + "_" + c.ToString(Inv));
            }
            return result;
        }

        /// <summary>
        /// Each occurrence in previous can match at most one code in current, ignoring case.
        /// Results keep current's order and spelling, e.g. previous [A,A,B] and current [A,C,A,A]
        /// give [A,A].
        /// </summary>
        private static List<string> MultisetIntersectionInCurrentOrder(List<string> previous, List<string> current)
        {
            Dictionary<string, int> previousCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string code in previous)
            {
                int c;
                previousCounts.TryGetValue(code, out c);
                previousCounts[code] = c + 1;
            }
            List<string> shared = new List<string>();
            foreach (string code in current)
            {
                int left;
                if (previousCounts.TryGetValue(code, out left) && left > 0)
                {
                    shared.Add(code);
                    previousCounts[code] = left - 1;
                }
            }
            return shared;
        }

        /// <summary>
        /// Replaces every character invalid in a file name with '_', and maps blank input to
        /// "KTB_KSP".
        /// </summary>
        internal static string MakeSafeFileName(string value)
        {
            string text = string.IsNullOrWhiteSpace(value) ? "KTB_KSP" : value.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
            return text;
        }

        /// <summary>
        /// Goes through MakeAsciiToken and then swaps the spaces it keeps for underscores, falling
        /// back to "KTB_ALIGNMENT" when nothing usable is left.
        /// </summary>
        private static string MakeXmlName(string value)
        {
            // Güvenli mod: ASCII ad.
            string ascii = MakeAsciiToken(value, "KTB_ALIGNMENT");
            // XML name içinde boşluk istenmez; Leica için de daha dayanıklı.
            return ascii.Replace(' ', '_');
        }

        /// <summary>
        /// Turkish letters are mapped to ASCII equivalents first. Printable ASCII is then kept,
        /// except ',', '&lt;', '&gt;' and '&amp;'. Commas would break the comma-joined code lists.
        /// Other whitespace such as tabs becomes '_', and anything else is dropped. The fallback is
        /// returned unchanged if the result is empty.
        /// </summary>
        private static string MakeAsciiToken(string value, string fallback)
        {
            string text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            text = text.Replace('Ü', 'U').Replace('ü', 'u').Replace('İ', 'I').Replace('ı', 'i')
                       .Replace('Ş', 'S').Replace('ş', 's').Replace('Ğ', 'G').Replace('ğ', 'g')
                       .Replace('Ö', 'O').Replace('ö', 'o').Replace('Ç', 'C').Replace('ç', 'c');
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (c >= 32 && c <= 126 && c != ',' && c != '<' && c != '>' && c != '&') sb.Append(c);
                else if (char.IsWhiteSpace(c)) sb.Append('_');
            }
            string clean = sb.ToString().Trim();
            return clean.Length == 0 ? fallback : clean;
        }

        private static double ToAzimuthDegrees(double mathAngle)
        {
            // Swapping the atan2 arguments turns a counterclockwise angle from +X into a clockwise
            // bearing from +Y: east (0 rad) gives 90°, north (π/2) gives 0°.
            double a = Math.Atan2(Math.Cos(mathAngle), Math.Sin(mathAngle)) * 180.0 / Math.PI;
            // Folds the atan2 result from (-180, 180] into [0, 360), e.g. -90 becomes 270.
            a %= 360.0;
            if (a < 0.0) a += 360.0;
            return a;
        }

        private static XElement PointElement(XNamespace ns, string name, KtbPoint2 point)
        {
            // Writes Y before X, i.e. northing then easting, each to four decimals.
            return new XElement(ns + name, F(point.Y, 4) + " " + F(point.X, 4));
        }

        private static string FormatRadius(double radius)
        {
            // Zero, negative, NaN or infinite radii are all written as "INF", meaning a straight
            // end of the spiral.
            return IsFiniteRadius(radius) ? F(radius, 8) : "INF";
        }

        private static bool IsFiniteRadius(double radius)
        {
            return !double.IsNaN(radius) && !double.IsInfinity(radius) && radius > Eps;
        }

        /// <summary>
        /// Wraps an angle difference into [-π, π], e.g. 3π/2 becomes -π/2, so a turn across the
        /// 0/2π seam is measured the short way.
        /// </summary>
        private static double SignedRadians(double value)
        {
            while (value > Math.PI) value -= 2.0 * Math.PI;
            while (value < -Math.PI) value += 2.0 * Math.PI;
            return value;
        }

        private static string F(double value, int decimals)
        {
            // Writes at most the given number of decimals and drops trailing zeros, e.g. F(12.50,
            // 3) gives "12.5" and F(100, 3) gives "100". Invariant culture guarantees a '.'
            // separator.
            return value.ToString("0." + new string('#', Math.Max(0, decimals)), Inv);
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
