/*
 * Exports one corridor baseline to a LandXML 1.0 file. The file holds the alignment's horizontal
 * geometry as CoordGeom, the baseline profile as PVIs with vertical curves, and one CrossSect per
 * target station, built from the links of the applied assembly at that station. Export runs these
 * steps in order: validate the request; resolve the baseline, alignment and profile; flatten the
 * horizontal geometry and check it for gaps; build the sorted station set; extract and order each
 * section's points; then write the XML and, if requested, a separate code list file.
 * ExportAlignmentOnly reuses the same geometry path for an alignment on its own. Alignment and
 * profile sub-entities are read through reflection, with NaN standing for a missing value. Every
 * exported name passes through one ASCII sanitizer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System.Xml;
using System.Xml.Linq;

namespace _valmeTia
{
    /// <summary>
    /// Stateless helper; every method takes all of its inputs as arguments and shares only the two
    /// constants below.
    /// </summary>
    internal static class CorridorLeicaLandXmlExporter
    {
        /// <summary>
        /// Every number is formatted and parsed with the invariant culture, so decimals are always
        /// written with a dot whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Tolerance in station units, used by AddStation to accept values just outside the range
        /// and by TangentAzimuth to scale its sample step.
        /// </summary>
        private const double StationTolerance = 0.0001;

        /// <summary>
        /// Export reads everything through the caller's transaction, opening objects ForRead only,
        /// and writes files only after every section has been extracted. The returned counts let
        /// the caller report requested, written and skipped stations. Any validation or geometry
        /// problem throws before a file is created.
        /// </summary>
        public static CorridorLeicaLandXmlExportResult Export(Transaction tr, CorridorLeicaLandXmlExportRequest request)
        {
            ValidateRequest(request);

            Corridor corridor = tr.GetObject(request.CorridorId, OpenMode.ForRead) as Corridor;
            if (corridor == null) throw new InvalidOperationException("Seçili koridor okunamadı.");
            if (request.BaselineIndex < 0 || request.BaselineIndex >= corridor.Baselines.Count)
                throw new InvalidOperationException("Seçili baseline artık mevcut değil.");

            // BaselineIndex has already been range-checked against the current Baselines
            // collection, so this indexer cannot go out of range.
            Baseline baseline = corridor.Baselines[request.BaselineIndex];
            // A null alignment id on the baseline is treated as a feature-line baseline. Only
            // alignment-plus-profile baselines are exported.
            if (baseline.AlignmentId.IsNull || !baseline.AlignmentId.IsValid)
                throw new NotSupportedException("Feature line tabanlı baseline henüz desteklenmiyor. Alignment + profil tabanlı baseline seçin.");

            Alignment alignment = tr.GetObject(baseline.AlignmentId, OpenMode.ForRead) as Alignment;
            if (alignment == null) throw new InvalidOperationException("Baseline güzergâhı okunamadı.");

            Profile profile = null;
            if (!baseline.ProfileId.IsNull && baseline.ProfileId.IsValid)
                profile = tr.GetObject(baseline.ProfileId, OpenMode.ForRead) as Profile;
            // The profile is required because section elevations come from the applied assembly
            // relative to the baseline, and the profile supplies the absolute elevation that is
            // added back.
            if (profile == null)
                throw new NotSupportedException("Leica LandXML kesitleri için baseline profili gereklidir. Alignment + profil tabanlı bir baseline seçin.");

            // The requested range is intersected with the baseline range. For example, request
            // 0–500 on a baseline 120–400 gives 120–400. A request lying wholly outside the
            // baseline leaves end <= start and throws.
            double start = Math.Max(request.StartStation, baseline.StartStation);
            double end = Math.Min(request.EndStation, baseline.EndStation);
            if (end <= start) throw new InvalidOperationException("İstenen kilometre aralığı baseline sınırları dışında.");

            // The geometry is flattened and validated before any station work, so a broken
            // CoordGeom chain stops the export before the slower per-station extraction runs.
            List<object> horizontalSegments = FlattenAlignmentGeometry(alignment);
            ValidateHorizontalGeometryCoverage(alignment, horizontalSegments);

            SortedSet<double> stations = BuildTargetStations(baseline, alignment, profile, horizontalSegments, request, start, end);
            // The case-insensitive comparer makes link-code filtering ignore case everywhere it is
            // used through this set. An empty set means every link is accepted.
            HashSet<string> selectedCodes = new HashSet<string>(request.LinkCodes ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> pointCodeMap = NormalizePointCodeMap(request.PointCodeMap);

            // Tracks are built once per export and are then matched against the nodes of each
            // section. When the option is off, an empty list keeps later code paths uniform.
            List<FeatureLineTrack> featureLineTracks = request.UseFeatureLineVertexNames
                ? BuildFeatureLineTracks(baseline, pointCodeMap)
                : new List<FeatureLineTrack>();

            List<CrossSectionData> sections = new List<CrossSectionData>();
            int skipped = 0;
            // Stations come out of the SortedSet in ascending order, so sections are produced in
            // station order before the regrouping below.
            foreach (double station in stations)
            {
                AppliedAssembly applied = null;
                // A failure to get the applied assembly is treated the same as having none: the
                // station is counted as skipped instead of aborting the export.
                try { applied = baseline.GetAppliedAssemblyAtStation(station); }
                catch (Exception) { }
                if (applied == null) { skipped++; continue; }

                CrossSectionData section = ExtractCrossSection(applied, selectedCodes, pointCodeMap, featureLineTracks, request.UseFeatureLineVertexNames, station, profile);
                // A section needs at least two points to form a cross-section line. Otherwise it
                // is counted as skipped.
                if (section == null || section.Points.Count < 2) { skipped++; continue; }
                sections.Add(section);
            }

            // Two requested stations can resolve to the same actual station, which is taken from
            // the assembly's points. Sections are grouped by station rounded to 4 decimals, and
            // the first one in each group is kept. A section at 100.00004 and one at 100.00001
            // both round to 100.0000, so only one is written.
            sections = sections.GroupBy(x => Math.Round(x.Station, 4)).Select(g => g.First()).OrderBy(x => x.Station).ToList();
            if (sections.Count == 0)
            {
                throw new InvalidOperationException("Seçilen aralıkta ve link kodlarında aktarılabilir koridor kesiti bulunamadı. Koridorun güncel ve frekanslarının oluşturulmuş olduğunu kontrol edin.");
            }

            XDocument doc = BuildDocument(corridor, baseline, alignment, profile, horizontalSegments, sections, request);
            string dir = Path.GetDirectoryName(request.OutputPath);
            // A bare file name has no directory part, so creation is skipped and the file is
            // written relative to the current directory.
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

            // UTF-8 without a byte-order mark, tab indentation and CRLF line endings. These same
            // settings are reused for the code list file.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                IndentChars = "\t",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace,
                OmitXmlDeclaration = false
            };

            using (XmlWriter writer = XmlWriter.Create(request.OutputPath, settings))
            {
                doc.Save(writer);
            }

            string codelistPath = null;
            int codelistCodeCount = 0;
            if (request.WriteGlobalCodelistFile)
            {
                // The code list collects the distinct point names actually written, compared
                // without case and sorted alphabetically. Blank names are dropped, so an export
                // with no usable names writes no code list and CodelistPath stays null.
                List<string> codes = sections
                    .SelectMany(s => s.Points)
                    .Select(p => p.Code)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (codes.Count > 0)
                {
                    string codelistDir = Path.GetDirectoryName(request.OutputPath);
                    // If the output path has no directory, the code list goes into the process's
                    // current directory.
                    if (string.IsNullOrWhiteSpace(codelistDir)) codelistDir = Environment.CurrentDirectory;
                    string surfaceName = Path.GetFileNameWithoutExtension(request.OutputPath);
                    // The code list sits next to the main file and is named after it. An output
                    // named Road.xml yields Road_CODELIST.xml after sanitizing.
                    codelistPath = Path.Combine(codelistDir, MakeSafeFileName(surfaceName + "_CODELIST") + ".xml");
                    XDocument codelistDoc = BuildGlobalCodelistDocument(corridor, alignment, request, codes);
                    using (XmlWriter writer = XmlWriter.Create(codelistPath, settings))
                    {
                        codelistDoc.Save(writer);
                    }
                    codelistCodeCount = codes.Count;
                }
            }

            // RequestedStationCount counts the distinct target stations. SkippedStationCount
            // counts those with no usable section. Duplicates removed by the station regrouping
            // appear in neither SectionCount nor SkippedStationCount.
            return new CorridorLeicaLandXmlExportResult
            {
                RequestedStationCount = stations.Count,
                SectionCount = sections.Count,
                SkippedStationCount = skipped,
                FeatureLineTrackCount = featureLineTracks.Count,
                CodelistCodeCount = codelistCodeCount,
                CodelistPath = codelistPath
            };
        }

        /// <summary>
        /// Writes a LandXML 1.0 file holding only the alignment's CoordGeom, with no profile and no
        /// cross sections. It goes through the same flattening and gap validation as Export, so the
        /// same geometry errors stop it.
        /// </summary>
        public static void ExportAlignmentOnly(Transaction tr, ObjectId alignmentId, string outputPath)
        {
            if (tr == null) throw new ArgumentNullException(nameof(tr));
            if (alignmentId.IsNull || !alignmentId.IsValid) throw new ArgumentException("Geçerli bir güzergâh seçilmedi.", nameof(alignmentId));
            if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("XML çıktı yolu boş olamaz.", nameof(outputPath));

            // The third argument false means an erased alignment is not opened.
            Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead, false) as Alignment;
            if (alignment == null) throw new InvalidOperationException("Seçili güzergâh okunamadı.");

            List<object> horizontalSegments = FlattenAlignmentGeometry(alignment);
            ValidateHorizontalGeometryCoverage(alignment, horizontalSegments);
            // Same LandXML 1.0 namespace and header layout as BuildDocument, so both export paths
            // produce matching headers.
            XNamespace ns = "http://www.landxml.org/schema/LandXML-1.0";
            XNamespace xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
            string name = MakeXmlName(alignment.Name);

            XElement alignmentElement = new XElement(
                ns + "Alignment",
                new XAttribute("name", name),
                new XAttribute("length", F(alignment.Length, 8)),
                new XAttribute("staStart", F(alignment.StartingStation, 3)),
                BuildCoordGeom(ns, alignment, horizontalSegments)
            );

            XElement doc = new XElement(
                ns + "LandXML",
                new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                new XAttribute(xsi + "schemaLocation", "http://www.landxml.org/schema/LandXML-1.0 http://www.landxml.org/schema/LandXML-1.0/LandXML-1.0.xsd"),
                new XAttribute("date", DateTime.Now.ToString("yyyy-MM-dd", Inv)),
                new XAttribute("time", DateTime.Now.ToString("HH:mm:ss", Inv)),
                new XAttribute("version", "1.0"),
                new XElement(ns + "Units", new XElement(ns + "Metric",
                    new XAttribute("areaUnit", "hectare"), new XAttribute("linearUnit", "meter"), new XAttribute("volumeUnit", "cubicMeter"),
                    new XAttribute("pressureUnit", "mmHG"), new XAttribute("angularUnit", "decimal degrees"), new XAttribute("directionUnit", "decimal degrees"),
                    new XAttribute("temperatureUnit", "celsius"))),
                new XElement(ns + "Project", new XAttribute("name", name)),
                new XElement(ns + "Application", new XAttribute("name", "zennorel.NET"), new XAttribute("manufacturer", "zennorel.NET"), new XAttribute("version", "1.0")),
                new XElement(ns + "Alignments", new XAttribute("name", name), alignmentElement)
            );

            string dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            XDocument document = new XDocument(new XDeclaration("1.0", "utf-8", null), doc);
            // Saved with XDocument's default writer settings, not with the explicit settings used
            // by Export.
            document.Save(outputPath);
        }

        /// <summary>
        /// Checks only the request fields themselves. Range checks against the actual baseline
        /// happen later in Export, after the corridor is opened.
        /// </summary>
        private static void ValidateRequest(CorridorLeicaLandXmlExportRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.CorridorId.IsNull || !request.CorridorId.IsValid) throw new InvalidOperationException("Geçerli bir koridor seçin.");
            if (request.Interval <= 0.0) throw new InvalidOperationException("Kesit aralığı sıfırdan büyük olmalıdır.");
            if (request.EndStation <= request.StartStation) throw new InvalidOperationException("Bitiş kilometresi başlangıçtan büyük olmalıdır.");
            if (string.IsNullOrWhiteSpace(request.OutputPath)) throw new InvalidOperationException("XML dosya yolu belirtilmedi.");
        }

        /// <summary>
        /// Merges several station sources into one sorted set. The sources are the two range ends,
        /// a regular interval grid, optional critical stations (region bounds, horizontal segment
        /// bounds, profile entity bounds and PVIs), and optional stations already present on the
        /// baseline. AddStation filters and clamps every candidate, so values outside the range are
        /// dropped silently.
        /// </summary>
        private static SortedSet<double> BuildTargetStations(Baseline baseline, Alignment alignment, Profile profile, List<object> horizontalSegments, CorridorLeicaLandXmlExportRequest request, double start, double end)
        {
            SortedSet<double> stations = new SortedSet<double>();
            AddStation(stations, start, start, end);
            AddStation(stations, end, start, end);
            // The small epsilon keeps a range that divides exactly from losing its last grid step
            // to floating error. Example: start 100, end 250, interval 20 gives floor(7.5) = 7, so
            // the grid is 100, 120, …, 240. The end station 250 was already added separately.
            int count = (int)Math.Floor((end - start) / request.Interval + 1e-9);
            // Guards against a tiny interval producing an enormous station set before the loop
            // runs.
            if (count > 1000000) throw new InvalidOperationException("Kesit aralığı çok küçük; bir milyondan fazla kesit oluşuyor.");
            for (int i = 0; i <= count; i++) AddStation(stations, start + i * request.Interval, start, end);

            // Entity station bounds are read by property name through GetDouble. An entity lacking
            // a property yields NaN, which AddStation ignores.
            if (request.IncludeCriticalStations)
            {
                foreach (BaselineRegion region in baseline.BaselineRegions)
                {
                    AddStation(stations, region.StartStation, start, end);
                    AddStation(stations, region.EndStation, start, end);
                }

                foreach (object segment in horizontalSegments)
                {
                    AddStation(stations, GetDouble(segment, "StartStation"), start, end);
                    AddStation(stations, GetDouble(segment, "EndStation"), start, end);
                }

                if (profile != null)
                {
                    foreach (ProfileEntity entity in profile.Entities)
                    {
                        AddStation(stations, GetDouble(entity, "StartStation"), start, end);
                        AddStation(stations, GetDouble(entity, "EndStation"), start, end);
                        AddStation(stations, GetDouble(entity, "PVIStation"), start, end);
                    }
                }
            }

            // Prefers the baseline's own SortedStations list. If that call throws, falls back to
            // the station of the first point of each applied assembly in every region.
            if (request.IncludeAllExistingStations)
            {
                try
                {
                    double[] civilStations = baseline.SortedStations();
                    if (civilStations != null)
                    {
                        foreach (double station in civilStations) AddStation(stations, station, start, end);
                    }
                }
                catch (Exception)
                {
                    // If SortedStations is not available, fall back to the applied assembly stations.
                    foreach (BaselineRegion region in baseline.BaselineRegions)
                    {
                        foreach (AppliedAssembly applied in region.AppliedAssemblies)
                        {
                            if (applied.Points.Count == 0) continue;
                            // X of StationOffsetElevationToBaseline is the station, Y the offset
                            // and Z the elevation relative to the baseline. The rest of the file
                            // reads the three components with that meaning.
                            Point3d soe = applied.Points[0].StationOffsetElevationToBaseline;
                            AddStation(stations, soe.X, start, end);
                        }
                    }
                }
            }

            return stations;
        }

        /// <summary>
        /// Drops NaN or infinite values and values more than StationTolerance outside [start, end].
        /// Accepted values are clamped into the range and rounded to 6 decimals, so near-equal
        /// candidates collapse into one set entry. Example: start 100, value 99.99995 passes the
        /// tolerance test, is clamped to 100 and merges with the start station.
        /// </summary>
        private static void AddStation(SortedSet<double> stations, double value, double start, double end)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            if (value < start - StationTolerance || value > end + StationTolerance) return;
            value = Math.Max(start, Math.Min(end, value));
            stations.Add(Math.Round(value, 6));
        }

        /// <summary>
        /// Builds one section from an applied assembly. Link points become shared nodes, merged by
        /// offset and relative elevation. Consecutive link points become edges. The nodes are
        /// ordered along those edges, converted to absolute elevation using the profile,
        /// deduplicated and named. Each selected link is also kept as its own polyline per matching
        /// code for the optional link-layer output.
        /// </summary>
        private static CrossSectionData ExtractCrossSection(AppliedAssembly applied, HashSet<string> selectedLinkCodes, Dictionary<string, string> pointCodeMap, List<FeatureLineTrack> featureLineTracks, bool useFeatureLineVertexNames, double requestedStation, Profile profile)
        {
            List<SectionNode> nodes = new List<SectionNode>();
            List<SectionEdge> edges = new List<SectionEdge>();
            Dictionary<string, List<RawLinkSegmentData>> rawLinkLayers = new Dictionary<string, List<RawLinkSegmentData>>(StringComparer.OrdinalIgnoreCase);

            foreach (CalculatedLink link in applied.Links)
            {
                List<string> matchedCodes = GetMatchingLinkCodes(link.CorridorCodes, selectedLinkCodes);
                // With a filter active, a link with none of the selected codes contributes
                // nothing: no nodes, no edges and no layer. With no filter, GetMatchingLinkCodes
                // returns all of the link's codes and every link passes.
                if (selectedLinkCodes.Count > 0 && matchedCodes.Count == 0) continue;

                List<int> linkNodeIndexes = new List<int>();
                List<RawLinkPointData> rawLinkPoints = new List<RawLinkPointData>();

                foreach (CalculatedPoint point in link.CalculatedPoints)
                {
                    Point3d soe = point.StationOffsetElevationToBaseline;
                    // Points from different links that share an offset and elevation become one
                    // node, so edges from different links join up into one connected graph.
                    int idx = FindOrAddNode(nodes, soe, point.CorridorCodes);
                    linkNodeIndexes.Add(idx);

                    // 1E1 Link Layers v1: export the calculated link as its own breakline.
                    // The elevation is stored relative to the baseline profile and added back later.
                    if (rawLinkPoints.Count == 0 ||
                        Math.Abs(rawLinkPoints[rawLinkPoints.Count - 1].Offset - soe.Y) > 0.000000001 ||
                        Math.Abs(rawLinkPoints[rawLinkPoints.Count - 1].RelativeElevation - soe.Z) > 0.000000001)
                    {
                        // Raw link points skip consecutive repeats within 1e-9 in offset and
                        // elevation. Elevation stays relative here and is made absolute in
                        // BuildOneE1LinkLayers.
                        rawLinkPoints.Add(new RawLinkPointData(soe.Y, soe.Z));
                    }
                }

                // Preserve Civil 3D's own calculated-link order for node ordering/fallback.
                for (int i = 1; i < linkNodeIndexes.Count; i++)
                {
                    // A link whose consecutive points merge into the same node adds no self-loop
                    // edge.
                    if (linkNodeIndexes[i - 1] != linkNodeIndexes[i]) AddEdge(edges, linkNodeIndexes[i - 1], linkNodeIndexes[i]);
                }

                // Store every selected Civil 3D link as a separate 1E1 link layer, in the same cut.
                if (rawLinkPoints.Count >= 2)
                {
                    // A link carrying several selected codes is copied into each of those code
                    // layers.
                    foreach (string matchedCode in matchedCodes)
                    {
                        List<RawLinkSegmentData> segments;
                        if (!rawLinkLayers.TryGetValue(matchedCode, out segments))
                        {
                            segments = new List<RawLinkSegmentData>();
                            rawLinkLayers.Add(matchedCode, segments);
                        }
                        segments.Add(new RawLinkSegmentData(rawLinkPoints));
                    }
                }
            }

            // Point-only fallback: when no link produced nodes and no code filter is set, the
            // assembly's calculated points are used. There are no edges in that case, so they are
            // ordered by offset below.
            if (nodes.Count == 0 && selectedLinkCodes.Count == 0)
            {
                foreach (CalculatedPoint point in applied.Points)
                {
                    Point3d soe = point.StationOffsetElevationToBaseline;
                    FindOrAddNode(nodes, soe, point.CorridorCodes);
                }
            }

            // Fewer than two distinct nodes cannot form a section; Export counts the station as
            // skipped.
            if (nodes.Count < 2) return null;

            // Link connectivity decides the order when edges exist. Otherwise nodes are sorted
            // left to right by offset, then by elevation.
            List<SectionNode> ordered = edges.Count > 0
                ? OrderNodesByConnectivity(nodes, edges)
                : nodes.OrderBy(x => x.Offset).ThenBy(x => x.Elevation).ToList();

            double actualStation = requestedStation;
            // The actual station is taken from the first node, so the written station reflects the
            // assembly's own points rather than the requested value.
            if (nodes.Count > 0 && !double.IsNaN(nodes[0].Station)) actualStation = nodes[0].Station;
            // The node Z values are relative to the baseline. Adding the profile elevation at this
            // station gives absolute elevations. Example: profile 102.50 and node Z -0.30 give
            // 102.20.
            double baselineElevation = GetProfileElevation(profile, actualStation);

            List<SectionPointData> points = new List<SectionPointData>();
            int fallbackCode = 1;
            foreach (SectionNode node in ordered)
            {
                double absoluteElevation = baselineElevation + node.Elevation;

                if (points.Count > 0)
                {
                    SectionPointData previous = points[points.Count - 1];

                    // Drops a point that coincides with the one just written. This can happen when
                    // the connectivity walk returns to a node position already emitted by another
                    // component.
                    if (Math.Abs(previous.Offset - node.Offset) < 0.00000001 &&
                        Math.Abs(previous.Elevation - absoluteElevation) < 0.00000001)
                    {
                        continue;
                    }
                }

                string name = null;

                // Feature-line names take priority. A vertex with no matching track falls back to
                // a code-based name.
                if (useFeatureLineVertexNames && featureLineTracks != null && featureLineTracks.Count > 0)
                {
                    name = MatchFeatureLineVertexName(featureLineTracks, node, actualStation);
                }

                if (string.IsNullOrWhiteSpace(name))
                {
                    // fallbackCode increases only when this path is taken, so generated fallback
                    // names P1, P2, … are numbered among code-named points only.
                    name = ChoosePointCode(node.Codes, fallbackCode++, pointCodeMap);
                }

                points.Add(new SectionPointData(node.Offset, absoluteElevation, name));
            }

            // Link layers share the same baseline elevation as the points, so the breaklines and
            // the surface line sit at consistent heights.
            List<SectionLinkLayerData> linkLayers = BuildOneE1LinkLayers(rawLinkLayers, baselineElevation);

            return new CrossSectionData(actualStation, points, linkLayers);
        }

        /// <summary>
        /// Returns the link's trimmed, non-blank codes, without duplicates under case-insensitive
        /// comparison. With an empty selection it returns all of them; otherwise only those in the
        /// selection. The returned order follows the link's code collection.
        /// </summary>
        private static List<string> GetMatchingLinkCodes(CorridorCodeCollection codes, HashSet<string> selected)
        {
            List<string> matches = new List<string>();
            foreach (string code in codes)
            {
                if (string.IsNullOrWhiteSpace(code)) continue;
                string trimmed = code.Trim();
                if (selected.Count > 0 && !selected.Contains(trimmed)) continue;
                if (!matches.Contains(trimmed, StringComparer.OrdinalIgnoreCase)) matches.Add(trimmed);
            }
            return matches;
        }

        /// <summary>
        /// Converts the raw relative-elevation polylines into absolute ones and groups them by
        /// code, ordered alphabetically without case. Repeated consecutive points are removed,
        /// polylines left with fewer than two points are dropped, and codes with no remaining
        /// polyline produce no layer.
        /// </summary>
        private static List<SectionLinkLayerData> BuildOneE1LinkLayers(Dictionary<string, List<RawLinkSegmentData>> rawLayers, double baselineElevation)
        {
            List<SectionLinkLayerData> layers = new List<SectionLinkLayerData>();
            if (rawLayers == null || rawLayers.Count == 0) return layers;

            foreach (KeyValuePair<string, List<RawLinkSegmentData>> item in rawLayers.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                List<List<SectionGeometryPointData>> segments = new List<List<SectionGeometryPointData>>();
                foreach (RawLinkSegmentData raw in item.Value)
                {
                    List<SectionGeometryPointData> geom = new List<SectionGeometryPointData>();
                    foreach (RawLinkPointData p in raw.Points)
                    {
                        // The same baseline elevation is used for the whole section, so absolute
                        // heights here match the PntList2D points.
                        SectionGeometryPointData pt = new SectionGeometryPointData(p.Offset, baselineElevation + p.RelativeElevation);
                        if (geom.Count > 0)
                        {
                            SectionGeometryPointData previous = geom[geom.Count - 1];
                            if (Math.Abs(previous.Offset - pt.Offset) < 0.000000001 && Math.Abs(previous.Elevation - pt.Elevation) < 0.000000001) continue;
                        }
                        geom.Add(pt);
                    }
                    if (geom.Count >= 2) segments.Add(geom);
                }
                if (segments.Count > 0) layers.Add(new SectionLinkLayerData(item.Key, segments));
            }
            return layers;
        }

        /// <summary>
        /// Clamps the station into the profile's range before sampling. A section station slightly
        /// past the profile end, such as 1000.0004 on a profile ending at 1000, samples at 1000
        /// instead of outside the profile.
        /// </summary>
        private static double GetProfileElevation(Profile profile, double station)
        {
            if (profile == null) throw new InvalidOperationException("Baseline profili okunamadı.");
            double s = station;
            if (s < profile.StartingStation) s = profile.StartingStation;
            if (s > profile.EndingStation) s = profile.EndingStation;
            return profile.ElevationAt(s);
        }

        private static bool ContainsSelectedCode(CorridorCodeCollection codes, HashSet<string> selected)
        {
            foreach (string code in codes)
            {
                if (selected.Contains(code)) return true;
            }
            return false;
        }

        /// <summary>
        /// Linear search for a node with the same offset and relative elevation within 1e-7. On a
        /// match the codes are merged into the existing node and its index is returned; otherwise a
        /// new node is appended. Station is not compared, because all points belong to one section.
        /// </summary>
        private static int FindOrAddNode(List<SectionNode> nodes, Point3d soe, CorridorCodeCollection codes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                if (Math.Abs(nodes[i].Offset - soe.Y) < 0.0000001 && Math.Abs(nodes[i].Elevation - soe.Z) < 0.0000001)
                {
                    nodes[i].AddCodes(codes);
                    return i;
                }
            }
            SectionNode node = new SectionNode(soe.X, soe.Y, soe.Z);
            node.AddCodes(codes);
            nodes.Add(node);
            return nodes.Count - 1;
        }

        /// <summary>
        /// Stores undirected edges with A &lt;= B, so 3–1 and 1–3 count as the same edge and are
        /// added once.
        /// </summary>
        private static void AddEdge(List<SectionEdge> edges, int a, int b)
        {
            if (a > b) { int t = a; a = b; b = t; }
            if (!edges.Any(x => x.A == a && x.B == b)) edges.Add(new SectionEdge(a, b));
        }

        /// <summary>
        /// Produces a left-to-right walk through the link graph. Nodes are split into connected
        /// components with breadth-first search, and components are ordered by their smallest
        /// offset. Each component is walked from an end node, consuming each edge at most once, and
        /// any node the walk never reaches is appended afterwards sorted by offset and elevation.
        /// Every node therefore appears exactly once in the result.
        /// </summary>
        private static List<SectionNode> OrderNodesByConnectivity(List<SectionNode> nodes, List<SectionEdge> edges)
        {
            Dictionary<int, List<int>> adjacency = new Dictionary<int, List<int>>();
            for (int i = 0; i < nodes.Count; i++) adjacency[i] = new List<int>();
            foreach (SectionEdge edge in edges)
            {
                adjacency[edge.A].Add(edge.B);
                adjacency[edge.B].Add(edge.A);
            }

            List<List<int>> components = new List<List<int>>();
            HashSet<int> seen = new HashSet<int>();
            // Breadth-first search from each unseen node. seen.Add returns false for
            // already-visited nodes, so each node is enqueued once.
            for (int start = 0; start < nodes.Count; start++)
            {
                if (seen.Contains(start)) continue;
                List<int> component = new List<int>();
                Queue<int> q = new Queue<int>();
                q.Enqueue(start);
                seen.Add(start);
                while (q.Count > 0)
                {
                    int cur = q.Dequeue();
                    component.Add(cur);
                    foreach (int next in adjacency[cur])
                    {
                        if (seen.Add(next)) q.Enqueue(next);
                    }
                }
                components.Add(component);
            }

            // Components are placed by their leftmost offset, so a component from -12 to -3 comes
            // before one from 1 to 8.
            components = components.OrderBy(c => c.Min(i => nodes[i].Offset)).ToList();
            List<SectionNode> ordered = new List<SectionNode>();

            foreach (List<int> component in components)
            {
                // End nodes have at most one neighbour; an isolated node has none. A closed loop
                // has no end, so the walk then starts at the component's leftmost node.
                List<int> endpoints = component.Where(i => adjacency[i].Count <= 1).ToList();
                int start = (endpoints.Count > 0 ? endpoints : component)
                    .OrderBy(i => nodes[i].Offset)
                    .ThenBy(i => nodes[i].Elevation)
                    .First();

                HashSet<string> usedEdges = new HashSet<string>();
                HashSet<int> emitted = new HashSet<int>();
                int previous = -1;
                int current = start;

                // Each step consumes an unused edge, so the loop ends after at most the
                // component's edge count. A node can be revisited through another edge, but
                // emitted keeps it from being output twice.
                while (true)
                {
                    if (emitted.Add(current)) ordered.Add(nodes[current]);

                    List<int> candidates = adjacency[current]
                        .Where(n => !usedEdges.Contains(EdgeKey(current, n)))
                        .ToList();

                    if (candidates.Count == 0) break;

                    int next = ChooseNextNode(nodes, previous, current, candidates);
                    usedEdges.Add(EdgeKey(current, next));
                    previous = current;
                    current = next;
                }

                // If the graph contains cycles or disconnected vertices, append remaining vertices deterministically.
                foreach (int idx in component.Where(i => !emitted.Contains(i)).OrderBy(i => nodes[i].Offset).ThenBy(i => nodes[i].Elevation))
                {
                    ordered.Add(nodes[idx]);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Chooses the next node in the walk. On the first step, or when only one edge is left, the
        /// leftmost candidate wins. Otherwise each candidate is scored by the cosine between the
        /// incoming direction and the direction to it, and the highest score wins, with ties broken
        /// by offset. Example: arriving from (0,0) at (1,0), candidate (2,0) scores 1 and (1,1)
        /// scores 0, so (2,0) is taken.
        /// </summary>
        private static int ChooseNextNode(List<SectionNode> nodes, int previous, int current, List<int> candidates)
        {
            if (previous < 0 || candidates.Count == 1)
            {
                return candidates.OrderBy(i => nodes[i].Offset).ThenBy(i => nodes[i].Elevation).First();
            }

            double vx = nodes[current].Offset - nodes[previous].Offset;
            double vy = nodes[current].Elevation - nodes[previous].Elevation;
            double vLength = Math.Sqrt(vx * vx + vy * vy);
            // A zero-length incoming step has no direction to compare against, so the first
            // candidate is returned.
            if (vLength < 0.000000000001) return candidates[0];

            // Keep going in the same direction whenever possible. This preserves the cross-section shape
            // and prevents geometrically understandable but semantically wrong shortcuts.
            return candidates
                .OrderByDescending(i =>
                {
                    double wx = nodes[i].Offset - nodes[current].Offset;
                    double wy = nodes[i].Elevation - nodes[current].Elevation;
                    double wLength = Math.Sqrt(wx * wx + wy * wy);
                    // A candidate at the same position has no direction; -2 is below any cosine,
                    // so it is ranked last.
                    if (wLength < 0.000000000001) return -2.0;
                    return (vx * wx + vy * wy) / (vLength * wLength);
                })
                .ThenBy(i => nodes[i].Offset)
                .First();
        }

        /// <summary>
        /// Order-independent key for an undirected edge: 4,2 and 2,4 both give "2:4".
        /// </summary>
        private static string EdgeKey(int a, int b)
        {
            return a < b ? a + ":" + b : b + ":" + a;
        }

        /// <summary>
        /// Chooses one code for a node. Non-generic codes (anything other than Top, Datum, Link or
        /// Shape) are preferred, then alphabetical order without case. For {Top, ETW}, ETW is
        /// chosen. A mapped name in pointCodeMap replaces the chosen code. Either result is
        /// sanitized, and a node with no usable code becomes "P" plus fallbackIndex.
        /// </summary>
        private static string ChoosePointCode(SortedSet<string> codes, int fallbackIndex, Dictionary<string, string> pointCodeMap)
        {
            string sourceCode = codes
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .OrderBy(x => IsGenericCode(x) ? 1 : 0)
                .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            string mapped;
            if (!string.IsNullOrWhiteSpace(sourceCode) && pointCodeMap != null && pointCodeMap.TryGetValue(sourceCode.Trim(), out mapped) && !string.IsNullOrWhiteSpace(mapped))
            {
                return MakeLeicaPointCode(mapped, fallbackIndex);
            }

            return MakeLeicaPointCode(sourceCode, fallbackIndex);
        }

        /// <summary>
        /// Builds a case-insensitive lookup with trimmed keys and sanitized values. Entries with a
        /// blank key or value are skipped. A later key that differs only in case overwrites an
        /// earlier one. The fallback index only matters if a value sanitizes to nothing.
        /// </summary>
        private static Dictionary<string, string> NormalizePointCodeMap(IDictionary<string, string> source)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (source == null) return result;

            int fallback = 1;
            foreach (KeyValuePair<string, string> item in source)
            {
                if (string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Value)) continue;
                result[item.Key.Trim()] = MakeLeicaPointCode(item.Value, fallback++);
            }
            return result;
        }

        /// <summary>
        /// Collects the main baseline's feature lines as station/offset tracks keyed by code. A
        /// line's own code is used when present, otherwise its collection's code. Any exception
        /// while reading returns no tracks at all, which disables feature-line naming for this
        /// export instead of failing it.
        /// </summary>
        private static List<FeatureLineTrack> BuildFeatureLineTracks(Baseline baseline, Dictionary<string, string> pointCodeMap)
        {
            List<FeatureLineTrackSeed> seeds = new List<FeatureLineTrackSeed>();
            try
            {
                BaselineFeatureLines mainFeatureLines = baseline.MainBaselineFeatureLines;
                if (mainFeatureLines == null) return new List<FeatureLineTrack>();
                foreach (FeatureLineCollection collection in mainFeatureLines.FeatureLineCollectionMap)
                {
                    string collectionCode = null;
                    try { if (collection.FeatureLineCodeInfo != null) collectionCode = collection.FeatureLineCodeInfo.CodeName; }
                    catch { }

                    foreach (CorridorFeatureLine featureLine in collection)
                    {
                        // A feature line whose own code and collection code are both blank cannot
                        // be matched to node codes, so it is skipped.
                        string civilCode = string.IsNullOrWhiteSpace(featureLine.CodeName) ? (collectionCode ?? string.Empty).Trim() : featureLine.CodeName.Trim();
                        if (string.IsNullOrWhiteSpace(civilCode)) continue;

                        List<FeatureLineTrackPoint> pts = new List<FeatureLineTrackPoint>();
                        foreach (FeatureLinePoint fp in featureLine.FeatureLinePoints)
                        {
                            // Non-finite station or offset values are dropped, so the average
                            // offset below is always finite.
                            if (double.IsNaN(fp.Station) || double.IsInfinity(fp.Station) || double.IsNaN(fp.Offset) || double.IsInfinity(fp.Offset)) continue;
                            pts.Add(new FeatureLineTrackPoint(fp.Station, fp.Offset));
                        }
                        if (pts.Count == 0) continue;

                        // The mean offset decides which side of the baseline the line belongs to
                        // when several lines share a code.
                        double avgOffset = pts.Average(x => x.Offset);
                        seeds.Add(new FeatureLineTrackSeed(civilCode, avgOffset, pts));
                    }
                }
            }
            catch
            {
                return new List<FeatureLineTrack>();
            }

            List<FeatureLineTrack> tracks = new List<FeatureLineTrack>();
            // Tracks are grouped by code without case. The base name comes from pointCodeMap when
            // mapped, otherwise from the sanitized code itself.
            foreach (var group in seeds.GroupBy(x => x.CivilCode, StringComparer.OrdinalIgnoreCase))
            {
                List<FeatureLineTrackSeed> items = group.ToList();
                string baseName;
                if (pointCodeMap != null && pointCodeMap.TryGetValue(group.Key, out baseName) && !string.IsNullOrWhiteSpace(baseName))
                {
                    baseName = MakeLeicaPointCode(baseName, 1);
                }
                else
                {
                    baseName = MakeLeicaPointCode(group.Key, 1);
                }

                // A code used by a single line keeps its plain base name with no side suffix.
                if (items.Count == 1)
                {
                    FeatureLineTrackSeed one = items[0];
                    tracks.Add(new FeatureLineTrack(one.CivilCode, baseName, one.AverageOffset, one.Points));
                    continue;
                }

                // A Civil feature line code can appear on several parallel lines on the same side.
                // Give each line on each side its own numbered name.
                List<FeatureLineTrackSeed> left = items
                    .Where(x => x.AverageOffset < -0.001)
                    .OrderBy(x => Math.Abs(x.AverageOffset))
                    .ThenBy(x => x.Points.Min(p => p.Station))
                    .ToList();
                List<FeatureLineTrackSeed> center = items
                    .Where(x => Math.Abs(x.AverageOffset) <= 0.001)
                    .OrderBy(x => x.AverageOffset)
                    .ToList();
                List<FeatureLineTrackSeed> right = items
                    .Where(x => x.AverageOffset > 0.001)
                    .OrderBy(x => Math.Abs(x.AverageOffset))
                    .ThenBy(x => x.Points.Min(p => p.Station))
                    .ToList();

                // Lines are numbered outward from the baseline on each side; lines with equal
                // distance are ordered by their earliest station. With offsets -3.5, -7 and +3.5
                // for code EOP, the names are EOP_L01, EOP_L02 and EOP_R01. Lines within 0.001 of
                // the baseline become C01, C02, ordered by mean offset.
                for (int i = 0; i < left.Count; i++) tracks.Add(ToNamedTrack(left[i], ComposeFeatureLineName(baseName, "L", i + 1)));
                for (int i = 0; i < center.Count; i++) tracks.Add(ToNamedTrack(center[i], ComposeFeatureLineName(baseName, "C", i + 1)));
                for (int i = 0; i < right.Count; i++) tracks.Add(ToNamedTrack(right[i], ComposeFeatureLineName(baseName, "R", i + 1)));
            }
            return tracks;
        }

        private static FeatureLineTrack ToNamedTrack(FeatureLineTrackSeed seed, string leicaName)
        {
            return new FeatureLineTrack(seed.CivilCode, leicaName, seed.AverageOffset, seed.Points);
        }

        /// <summary>
        /// Appends a side letter and a two-digit index, shortening the base so the total stays
        /// within 48 characters. The suffix "_R02" leaves 44 characters for the base, and any
        /// trailing '_', '-' or '.' left by the cut is trimmed.
        /// </summary>
        private static string ComposeFeatureLineName(string baseName, string side, int index)
        {
            string suffix = "_" + side + index.ToString("00", Inv);
            string safeBase = MakeLeicaPointCode(baseName, index);
            int maxBaseLength = Math.Max(1, 48 - suffix.Length);
            if (safeBase.Length > maxBaseLength) safeBase = safeBase.Substring(0, maxBaseLength).TrimEnd('_', '-', '.');
            return safeBase + suffix;
        }

        /// <summary>
        /// Finds the track whose code is among the node's codes and which has a point within 0.05
        /// in both station and offset. The best match has the lowest score, offset difference plus
        /// a tenth of station difference, so offset dominates. Example: offset difference 0.01 and
        /// station difference 0.04 score 0.014. Returns null when nothing qualifies.
        /// </summary>
        private static string MatchFeatureLineVertexName(List<FeatureLineTrack> tracks, SectionNode node, double station)
        {
            FeatureLineTrack best = null;
            double bestScore = double.MaxValue;

            foreach (FeatureLineTrack track in tracks)
            {
                // node.Codes uses a case-insensitive comparer, so this code test ignores case.
                bool sameCode = node.Codes.Contains(track.CivilCode);
                if (!sameCode) continue;

                foreach (FeatureLineTrackPoint tp in track.Points)
                {
                    double stationDiff = Math.Abs(tp.Station - station);
                    if (stationDiff > 0.05) continue;

                    double offsetDiff = Math.Abs(tp.Offset - node.Offset);
                    if (offsetDiff > 0.05) continue;

                    double score = offsetDiff + stationDiff * 0.1;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = track;
                    }
                }
            }

            return best == null ? null : best.LeicaName;
        }

        /// <summary>
        /// Builds a LandXML 1.2 document that wraps a code list under a second namespace. It holds
        /// one code group named Road, listing each exported point name as a Point code with the
        /// name also used as its description. The list name comes from CodelistName if given,
        /// otherwise from the corridor name plus "_Road", sanitized.
        /// </summary>
        private static XDocument BuildGlobalCodelistDocument(Corridor corridor, Alignment alignment, CorridorLeicaLandXmlExportRequest request, IList<string> codes)
        {
            XNamespace lxmlns = "http://www.landxml.org/schema/LandXML-1.2";
            XNamespace hxmlns = "http://xml.hexagon.com/schema/HeXML-1.9";
            XNamespace xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
            string groupName = string.IsNullOrWhiteSpace(request.CodelistName)
                ? MakeLeicaPointCode(corridor.Name + "_Road", 1)
                : MakeLeicaPointCode(request.CodelistName, 1);

            XElement codeGroup = new XElement(hxmlns + "CodeGroup",
                new XAttribute("codeGroupName", "Road"),
                new XAttribute("activatedOnInstrument", "true"));

            foreach (string code in codes)
            {
                // Codes arriving here are already sanitized point names. Sanitizing again leaves
                // them unchanged and keeps the list consistent with the names in the main file.
                string safeCode = MakeLeicaPointCode(code, 1);
                codeGroup.Add(new XElement(hxmlns + "Code",
                    new XAttribute("codeName", safeCode),
                    new XAttribute("codeDesc", safeCode),
                    new XAttribute("codeType", "Point")));
            }

            XElement codelist = new XElement(hxmlns + "Codelist",
                new XAttribute("codelistName", groupName),
                new XAttribute("codelistDescription", "zennorel.NET corridor vertex codelist"),
                new XAttribute("codelistCreator", "zennorel.NET"),
                new XAttribute("dateCreated", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", Inv)),
                codeGroup);

            XElement hexml = new XElement(hxmlns + "HexagonLandXML",
                new XAttribute(XNamespace.Xmlns + "landxml", lxmlns),
                new XAttribute(xsi + "schemaLocation", "http://xml.hexagon.com/schema/HeXML-1.9 http://xml.hexagon.com/schema/HeXML-1.9.xsd"),
                codelist);

            XElement doc = new XElement(lxmlns + "LandXML",
                new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                new XAttribute(xsi + "schemaLocation", "http://www.landxml.org/schema/LandXML-1.2 http://www.landxml.org/schema/LandXML-1.2/LandXML-1.2.xsd http://xml.hexagon.com/schema/HeXML-1.9 http://xml.hexagon.com/schema/HeXML-1.9.xsd"),
                new XAttribute("date", DateTime.Now.ToString("yyyy-MM-dd", Inv)),
                new XAttribute("time", DateTime.Now.ToString("HH:mm:ss", Inv)),
                new XAttribute("version", "1.2"),
                new XAttribute("language", "English"),
                new XElement(lxmlns + "Units", new XElement(lxmlns + "Metric",
                    new XAttribute("areaUnit", "squareMeter"),
                    new XAttribute("linearUnit", "meter"),
                    new XAttribute("volumeUnit", "cubicMeter"),
                    new XAttribute("pressureUnit", "milliBars"),
                    new XAttribute("angularUnit", "decimal degrees"),
                    new XAttribute("directionUnit", "decimal degrees"),
                    new XAttribute("temperatureUnit", "celsius"))),
                new XElement(lxmlns + "Project", new XAttribute("name", MakeXmlName(corridor.Name))),
                new XElement(lxmlns + "Application", new XAttribute("name", "zennorel.NET"), new XAttribute("manufacturer", "zennorel.NET"), new XAttribute("version", "1.0")),
                hexml);

            return new XDocument(new XDeclaration("1.0", "utf-8", null), doc);
        }

        /// <summary>
        /// Codes named Top, Datum, Link or Shape, in any case, are ranked last by ChoosePointCode.
        /// </summary>
        private static bool IsGenericCode(string code)
        {
            return string.Equals(code, "Top", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(code, "Datum", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(code, "Link", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(code, "Shape", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Assembles the main LandXML 1.0 document: header, units, project and application
        /// elements, and one Alignment holding CoordGeom, Profile and CrossSects in that order.
        /// </summary>
        private static XDocument BuildDocument(Corridor corridor, Baseline baseline, Alignment alignment, Profile profile, List<object> horizontalSegments, List<CrossSectionData> sections, CorridorLeicaLandXmlExportRequest request)
        {
            XNamespace ns = "http://www.landxml.org/schema/LandXML-1.0";
            XNamespace xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
            // The alignment element name combines the corridor and alignment names; the spaces
            // around the hyphen survive because MakeXmlName allows spaces.
            string name = MakeXmlName(corridor.Name + " - " + alignment.Name);

            XElement alignmentElement = new XElement(
                ns + "Alignment",
                new XAttribute("name", name),
                new XAttribute("length", F(alignment.Length, 8)),
                new XAttribute("staStart", F(alignment.StartingStation, 3))
            );
            alignmentElement.Add(BuildCoordGeom(ns, alignment, horizontalSegments));
            // Export rejects a missing profile, so on this path the Profile element is always
            // written.
            if (profile != null) alignmentElement.Add(BuildProfile(ns, profile));
            alignmentElement.Add(BuildCrossSections(ns, sections, request));

            XElement doc = new XElement(
                ns + "LandXML",
                new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                new XAttribute(xsi + "schemaLocation", "http://www.landxml.org/schema/LandXML-1.0 http://www.landxml.org/schema/LandXML-1.0/LandXML-1.0.xsd"),
                new XAttribute("date", DateTime.Now.ToString("yyyy-MM-dd", Inv)),
                new XAttribute("time", DateTime.Now.ToString("HH:mm:ss", Inv)),
                new XAttribute("version", "1.0"),
                new XElement(ns + "Units", new XElement(ns + "Metric",
                    new XAttribute("areaUnit", "hectare"), new XAttribute("linearUnit", "meter"), new XAttribute("volumeUnit", "cubicMeter"),
                    new XAttribute("pressureUnit", "mmHG"), new XAttribute("angularUnit", "decimal degrees"), new XAttribute("directionUnit", "decimal degrees"),
                    new XAttribute("temperatureUnit", "celsius"))),
                new XElement(ns + "Project", new XAttribute("name", MakeXmlName(corridor.Name))),
                new XElement(ns + "Application", new XAttribute("name", "zennorel.NET"), new XAttribute("manufacturer", "zennorel.NET"), new XAttribute("version", "1.0")),
                new XElement(ns + "Alignments", new XAttribute("name", MakeXmlName(corridor.Name)), alignmentElement)
            );

            return new XDocument(new XDeclaration("1.0", "utf-8", null), doc);
        }

        /// <summary>
        /// Emits one LandXML geometry element per flattened segment, chosen by type name. Names
        /// containing Spiral are checked first, then Arc or Curve, and everything else is written
        /// as a Line. Start and end coordinates are sampled from the alignment at the segment's
        /// stations rather than read from the segment, so consecutive elements share identical end
        /// and start points.
        /// </summary>
        private static XElement BuildCoordGeom(XNamespace ns, Alignment alignment, List<object> segments)
        {
            XElement coordGeom = new XElement(ns + "CoordGeom");
            foreach (object segment in segments)
            {
                double startStation = GetDouble(segment, "StartStation");
                double endStation = GetDouble(segment, "EndStation");
                // Segments without readable stations or with zero or negative length are left out
                // of CoordGeom.
                if (double.IsNaN(startStation) || double.IsNaN(endStation) || endStation <= startStation) continue;

                Point2d start = PointAt(alignment, startStation);
                Point2d end = PointAt(alignment, endStation);
                double length = GetDouble(segment, "Length");
                // The station difference is the fallback length when the segment exposes no
                // positive Length.
                if (double.IsNaN(length) || length <= 0) length = endStation - startStation;

                string typeName = segment.GetType().Name;
                if (typeName.IndexOf("Spiral", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    coordGeom.Add(BuildSpiral(ns, alignment, segment, startStation, endStation, length, start, end));
                }
                else if (typeName.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("Curve", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    coordGeom.Add(BuildCurve(ns, alignment, segment, startStation, endStation, length, start, end));
                }
                else
                {
                    double dir = AzimuthDegrees(start, end);
                    coordGeom.Add(new XElement(
                        ns + "Line",
                        new XAttribute("dir", F(dir, 12)),
                        new XAttribute("length", F(length, 8)),
                        new XAttribute("staStart", F(startStation, 3)),
                        PointElement(ns, "Start", start),
                        PointElement(ns, "End", end)
                    ));
                }
            }
            return coordGeom;
        }

        /// <summary>
        /// Writes a circular Curve element. Start and end directions are sampled from the
        /// alignment. Radius and center come from segment properties when present and are otherwise
        /// derived from each other. Delta is the arc length divided by radius, in degrees: length
        /// 100 and radius 200 give 0.5 rad, about 28.6479°.
        /// </summary>
        private static XElement BuildCurve(XNamespace ns, Alignment alignment, object segment, double startStation, double endStation, double length, Point2d start, Point2d end)
        {
            double startDir = TangentAzimuth(alignment, startStation, endStation, true);
            double endDir = TangentAzimuth(alignment, startStation, endStation, false);
            bool clockwise = GetBool(segment, "Clockwise");
            // Without a Clockwise property the turn direction comes from the directions: azimuth
            // increasing from start to end means clockwise. Going from 350° to 10° is +20°, so the
            // arc is clockwise.
            if (!HasProperty(segment, "Clockwise")) clockwise = SignedDirectionDifference(startDir, endDir) > 0;
            double radius = GetDouble(segment, "Radius");
            Point2d center = GetPoint2d(segment, "CenterPoint");
            // If only the center is known, the radius is its distance to the start point.
            if ((double.IsNaN(radius) || radius <= 0) && !double.IsNaN(center.X)) radius = center.GetDistanceTo(start);
            // If only the radius is known, the center is computed from the chord and turn
            // direction; a chord longer than the diameter leaves the center as NaN and it is
            // omitted.
            if (double.IsNaN(center.X) && radius > 0) center = CalculateArcCenter(start, end, radius, clockwise);

            double chord = start.GetDistanceTo(end);
            // Without a radius, delta falls back to the absolute direction change.
            double delta = radius > 0 ? (length / radius) * 180.0 / Math.PI : Math.Abs(SignedDirectionDifference(startDir, endDir));
            Point2d pi = IntersectTangentLines(start, startDir, end, endDir);

            XElement curve = new XElement(
                ns + "Curve",
                new XAttribute("rot", clockwise ? "cw" : "ccw"),
                new XAttribute("chord", F(chord, 6)),
                new XAttribute("delta", F(Math.Abs(delta), 12)),
                new XAttribute("dirStart", F(startDir, 12)),
                new XAttribute("dirEnd", F(endDir, 12)),
                new XAttribute("length", F(length, 8)),
                new XAttribute("radius", F(radius, 8)),
                new XAttribute("staStart", F(startStation, 3)),
                new XAttribute("crvType", "arc")
            );
            // The tangent length R·tan(Δ/2) is skipped near 180°, where it grows without bound.
            // Radius 200 and Δ 28.6479° give 200·tan(0.25 rad), about 51.07.
            if (radius > 0 && Math.Abs(delta) < 179.999)
            {
                double tangent = radius * Math.Tan(Math.Abs(delta) * Math.PI / 360.0);
                curve.Add(new XAttribute("tangent", F(tangent, 8)));
            }
            curve.Add(PointElement(ns, "Start", start));
            if (!double.IsNaN(center.X)) curve.Add(PointElement(ns, "Center", center));
            curve.Add(PointElement(ns, "End", end));
            if (!double.IsNaN(pi.X)) curve.Add(PointElement(ns, "PI", pi));
            return curve;
        }

        /// <summary>
        /// Writes a clothoid Spiral element. The turn direction comes from the sampled tangent
        /// directions. Radii are read from the first present property among several candidate names
        /// and then normalized, so a missing tangent-side radius is written as INF.
        /// </summary>
        private static XElement BuildSpiral(XNamespace ns, Alignment alignment, object segment, double startStation, double endStation, double length, Point2d start, Point2d end)
        {
            double startDir = TangentAzimuth(alignment, startStation, endStation, true);
            double endDir = TangentAzimuth(alignment, startStation, endStation, false);
            double turn = SignedDirectionDifference(startDir, endDir);
            bool clockwise = turn > 0;

            double startRadius = GetFirstDouble(segment, "StartRadius", "RadiusStart", "RadiusIn", "IncomingRadius", "Radius1");
            double endRadius = GetFirstDouble(segment, "EndRadius", "RadiusEnd", "RadiusOut", "OutgoingRadius", "Radius2");
            NormalizeSpiralRadii(segment, ref startRadius, ref endRadius);

            bool startInf = IsInfiniteRadius(startRadius);
            bool endInf = IsInfiniteRadius(endRadius);
            double theta = Math.Abs(turn);
            // Theta is the absolute turn, made negative only for a spiral going from a finite
            // radius to an infinite one.
            if (!startInf && endInf) theta = -theta;

            Point2d pi = IntersectTangentLines(start, startDir, end, endDir);
            XElement spiral = new XElement(
                ns + "Spiral",
                new XAttribute("length", F(length, 8)),
                new XAttribute("radiusStart", FormatRadius(startRadius)),
                new XAttribute("radiusEnd", FormatRadius(endRadius)),
                new XAttribute("rot", clockwise ? "cw" : "ccw"),
                new XAttribute("spiType", "clothoid"),
                new XAttribute("chord", F(start.GetDistanceTo(end), 8)),
                new XAttribute("dirStart", F(startDir, 12)),
                new XAttribute("dirEnd", F(endDir, 12)),
                new XAttribute("theta", F(theta, 12)),
                new XAttribute("staStart", F(startStation, 3)),
                PointElement(ns, "Start", start)
            );
            if (!double.IsNaN(pi.X)) spiral.Add(PointElement(ns, "PI", pi));
            spiral.Add(PointElement(ns, "End", end));
            return spiral;
        }

        /// <summary>
        /// Fills radii the segment does not supply. The tangent end of an in-spiral (start) or
        /// out-spiral (end) becomes infinite when missing or non-positive. A NaN radius opposite a
        /// known one becomes infinite, and if both are NaN, both become infinite.
        /// </summary>
        private static void NormalizeSpiralRadii(object segment, ref double start, ref double end)
        {
            string typeName = segment.GetType().Name;
            bool isInSpiral = typeName.IndexOf("SpiralIn", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isOutSpiral = typeName.IndexOf("SpiralOut", StringComparison.OrdinalIgnoreCase) >= 0;

            if ((double.IsNaN(start) || start <= 0) && isInSpiral) start = double.PositiveInfinity;
            if ((double.IsNaN(end) || end <= 0) && isOutSpiral) end = double.PositiveInfinity;
            if (double.IsNaN(start) && !double.IsNaN(end)) start = double.PositiveInfinity;
            if (double.IsNaN(end) && !double.IsNaN(start)) end = double.PositiveInfinity;
            if (double.IsNaN(start) && double.IsNaN(end))
            {
                start = double.PositiveInfinity;
                end = double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Writes the profile as PVIs sorted by station. A PVI with a vertical curve nearby becomes
        /// ParaCurve (the type name contains Parabola) or CircCurve, otherwise a plain PVI. Each
        /// element's text is "station elevation".
        /// </summary>
        private static XElement BuildProfile(XNamespace ns, Profile profile)
        {
            List<ProfilePVI> pvis = profile.PVIs.Cast<ProfilePVI>().OrderBy(x => x.Station).ToList();
            List<object> verticalCurves = profile.Entities.Cast<ProfileEntity>().Where(IsVerticalCurve).Cast<object>().ToList();
            XElement profAlign = new XElement(ns + "ProfAlign", new XAttribute("name", MakeXmlName(profile.Name)));

            for (int i = 0; i < pvis.Count; i++)
            {
                ProfilePVI pvi = pvis[i];
                object curve = FindCurveAtPvi(verticalCurves, pvi.Station);
                string point = F(pvi.Station, 3) + " " + F(pvi.Elevation, 4);
                if (curve == null)
                {
                    profAlign.Add(new XElement(ns + "PVI", point));
                    continue;
                }

                double length = GetDouble(curve, "Length");
                if (double.IsNaN(length) || length <= 0)
                {
                    double vcStation = GetDouble(curve, "StartStation");
                    double edStation = GetDouble(curve, "EndStation");
                    length = edStation - vcStation;
                }

                string typeName = curve.GetType().Name;
                // A curve whose type name does not contain Parabola is written as CircCurve.
                string elementName = typeName.IndexOf("Parabola", StringComparison.OrdinalIgnoreCase) >= 0 ? "ParaCurve" : "CircCurve";
                XElement curveElement = new XElement(ns + elementName, new XAttribute("length", F(length, 3)));
                // The desc attribute holds length divided by grade change, and only interior PVIs
                // have both grades. Example: incoming grade 0.02, outgoing -0.01 and length 120
                // give 120 / -0.03 = -4000.
                if (i > 0 && i < pvis.Count - 1 && length > 0)
                {
                    double gIn = (pvi.Elevation - pvis[i - 1].Elevation) / (pvi.Station - pvis[i - 1].Station);
                    double gOut = (pvis[i + 1].Elevation - pvi.Elevation) / (pvis[i + 1].Station - pvi.Station);
                    double dg = gOut - gIn;
                    if (Math.Abs(dg) > 0.000000000001) curveElement.Add(new XAttribute("desc", F(length / dg, 3)));
                }
                curveElement.Add(point);
                profAlign.Add(curveElement);
            }

            return new XElement(ns + "Profile",
                new XAttribute("name", MakeXmlName(profile.Name)),
                profAlign);
        }

        /// <summary>
        /// Classifies profile entities as vertical curves purely by type name; Parabola, Circular
        /// or Curve anywhere in the name qualifies.
        /// </summary>
        private static bool IsVerticalCurve(ProfileEntity entity)
        {
            string type = entity.GetType().Name;
            return type.IndexOf("Parabola", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Circular", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Curve", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the curve whose PVI station is nearest to the given station, if it is within
        /// 0.05. A curve without a PVIStation property is placed at the midpoint of its start and
        /// end.
        /// </summary>
        private static object FindCurveAtPvi(List<object> curves, double station)
        {
            object best = null;
            double bestDiff = double.MaxValue;
            foreach (object curve in curves)
            {
                double pviStation = GetDouble(curve, "PVIStation");
                if (double.IsNaN(pviStation))
                {
                    // Use the curve midpoint as its PVI station when PVIStation is unavailable.
                    double start = GetDouble(curve, "StartStation");
                    double end = GetDouble(curve, "EndStation");
                    if (!double.IsNaN(start) && !double.IsNaN(end)) pviStation = (start + end) * 0.5;
                }
                if (double.IsNaN(pviStation)) continue;
                double diff = Math.Abs(pviStation - station);
                if (diff < bestDiff) { best = curve; bestDiff = diff; }
            }
            return bestDiff <= 0.05 ? best : null;
        }

        /// <summary>
        /// Writes one CrossSect per section. Each has a PntList2D of offset/elevation pairs,
        /// optional vertex names, optional interpolation connections to the previous section, and
        /// optional link-layer geometry. previousCodes carries the previous section's names between
        /// loop iterations.
        /// </summary>
        private static XElement BuildCrossSections(XNamespace ns, List<CrossSectionData> sections, CorridorLeicaLandXmlExportRequest request)
        {
            XElement crossSects = new XElement(ns + "CrossSects");
            List<string> previousCodes = null;

            for (int i = 0; i < sections.Count; i++)
            {
                CrossSectionData section = sections[i];
                // Pairs are written offset first, then elevation, with 6 decimals, separated by
                // single spaces.
                string points = string.Join(" ", section.Points.SelectMany(p => new[] { F(p.Offset, 6), F(p.Elevation, 6) }));

                XElement surf = new XElement(ns + "CrossSectSurf",
                    new XAttribute("name", MakeXmlName(request.SurfaceName)),
                    new XElement(ns + "PntList2D", points));

                if (request.WritePointCodes)
                {
                    List<string> currentCodes = section.Points.Select(p => p.Code).ToList();
                    string names = string.Join(",", currentCodes);
                    // Point names are comma-joined in the same order as the PntList2D pairs, so
                    // the n-th name belongs to the n-th pair.
                    surf.Add(new XElement(ns + "Feature", new XAttribute("code", "RR Vertex Name"), names));

                    if (request.WriteRoadRunnerInterpolation && previousCodes != null)
                    {
                        List<string> commonCurrentOrder = MultisetIntersectionInCurrentOrder(previousCodes, currentCodes);
                        if (commonCurrentOrder.Count > 0)
                        {
                            // Each shared name is written twice, as a from/to pair. Previous
                            // A,B,B,C and current B,C,D,B share B,C,B, which is written as
                            // B,B,C,C,B,B.
                            string connectionCodes = string.Join(",", commonCurrentOrder.SelectMany(code => new[] { code, code }));
                            surf.Add(new XElement(ns + "Feature", new XAttribute("code", "RR Vertex Connections"),
                                new XElement(ns + "Feature", new XAttribute("code", "RR Vertex Interpolate"), connectionCodes)));
                        }
                    }

                    previousCodes = currentCodes;
                }
                else
                {
                    // Without point codes no names exist to connect, so the interpolation chain is
                    // reset.
                    previousCodes = null;
                }

                if (request.WriteOneE1LinkLayerGeometry && section.LinkLayers != null && section.LinkLayers.Count > 0)
                {
                    surf.Add(BuildOneE1LinkLayersFeature(ns, section.LinkLayers));
                }

                crossSects.Add(new XElement(ns + "CrossSect",
                    new XAttribute("sta", F(section.Station, 3)),
                    surf));
            }

            return crossSects;
        }

        /// <summary>
        /// Wraps each link layer as a nested Feature holding its code and one Link Segment per
        /// polyline. A layer with a blank code or no polyline of at least two points is left out,
        /// so the root Feature can end up empty.
        /// </summary>
        private static XElement BuildOneE1LinkLayersFeature(XNamespace ns, List<SectionLinkLayerData> layers)
        {
            XElement root = new XElement(ns + "Feature", new XAttribute("code", "1E1 Link Layers V1"));
            foreach (SectionLinkLayerData layer in layers)
            {
                if (layer == null || string.IsNullOrWhiteSpace(layer.Code) || layer.Segments == null || layer.Segments.Count == 0) continue;
                XElement linkFeature = new XElement(ns + "Feature", new XAttribute("code", "1E1 Link Layer"),
                    new XElement(ns + "Feature", new XAttribute("code", "1E1 Link Code"), layer.Code));

                foreach (List<SectionGeometryPointData> seg in layer.Segments)
                {
                    if (seg == null || seg.Count < 2) continue;
                    string coords = string.Join(" ", seg.SelectMany(p => new[] { F(p.Offset, 6), F(p.Elevation, 6) }));
                    linkFeature.Add(new XElement(ns + "Feature", new XAttribute("code", "1E1 Link Segment"), coords));
                }

                if (linkFeature.Elements(ns + "Feature").Any(x => string.Equals((string)x.Attribute("code"), "1E1 Link Segment", StringComparison.OrdinalIgnoreCase)))
                {
                    root.Add(linkFeature);
                }
            }
            return root;
        }

        /// <summary>
        /// Keeps each current name that still has an unused match in the previous list, preserving
        /// the current order and respecting counts without case. A name appearing twice before and
        /// three times now is kept only twice.
        /// </summary>
        private static List<string> MultisetIntersectionInCurrentOrder(List<string> previous, List<string> current)
        {
            Dictionary<string, int> remaining = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string code in previous)
            {
                int n;
                remaining.TryGetValue(code, out n);
                remaining[code] = n + 1;
            }

            List<string> result = new List<string>();
            foreach (string code in current)
            {
                int n;
                if (!remaining.TryGetValue(code, out n) || n <= 0) continue;
                result.Add(code);
                remaining[code] = n - 1;
            }
            return result;
        }

        /// <summary>
        /// Expands compound alignment entities into their leaf segments. Duplicates with the same
        /// type key and the same stations rounded to 6 decimals are removed, and the result is
        /// sorted by start and end station. A fresh visited set is used per top-level entity, so
        /// only a cycle within one entity is cut off.
        /// </summary>
        private static List<object> FlattenAlignmentGeometry(Alignment alignment)
        {
            List<object> result = new List<object>();
            foreach (AlignmentEntity entity in alignment.Entities)
            {
                FlattenAlignmentEntity(entity, result, new HashSet<object>());
            }

            // Some Civil 3D compound alignment entities expose both a parent range and child subentities.
            // Priority is the child geometry list when available. The parent fallback is only used for entities
            // that do not expose subentities, so later PointLocation checks can catch any invalid gap.
            return result
                .Where(HasValidStationRange)
                .GroupBy(x => GeometryTypeKey(x) + ":" + Math.Round(GetDouble(x, "StartStation"), 6).ToString(Inv) + ":" + Math.Round(GetDouble(x, "EndStation"), 6).ToString(Inv))
                .Select(g => g.First())
                .OrderBy(x => GetDouble(x, "StartStation"))
                .ThenBy(x => GetDouble(x, "EndStation"))
                .ToList();
        }

        /// <summary>
        /// Recursive depth-first walk. An entity with children contributes only its children, and
        /// an entity without children contributes itself if it has a valid station range.
        /// </summary>
        private static void FlattenAlignmentEntity(object entity, List<object> result, HashSet<object> visited)
        {
            if (entity == null || !visited.Add(entity)) return;

            List<object> children = GetAlignmentSubEntities(entity);
            if (children.Count == 0)
            {
                if (HasValidStationRange(entity)) result.Add(entity);
                return;
            }

            foreach (object child in children.Where(HasValidStationRange).OrderBy(x => GetDouble(x, "StartStation")).ThenBy(x => GetDouble(x, "EndStation")))
            {
                FlattenAlignmentEntity(child, result, visited);
            }
        }

        /// <summary>
        /// Finds an entity's children through reflection in two ways. First, a SubEntityCount
        /// property together with a public int indexer named Item. Failing that, any public
        /// non-indexed property whose type name contains AlignmentSubEntity. A child that throws
        /// when read is skipped, and an empty list means the entity is treated as a leaf.
        /// </summary>
        private static List<object> GetAlignmentSubEntities(object entity)
        {
            List<object> result = new List<object>();
            if (entity == null) return result;

            Type type = entity.GetType();
            int count = GetInt(entity, "SubEntityCount", 0);
            if (count > 0)
            {
                PropertyInfo indexed = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(p =>
                    {
                        ParameterInfo[] ips = p.GetIndexParameters();
                        return string.Equals(p.Name, "Item", StringComparison.OrdinalIgnoreCase) && ips.Length == 1 && ips[0].ParameterType == typeof(int);
                    });

                if (indexed != null)
                {
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            object child = indexed.GetValue(entity, new object[] { i });
                            AddUniqueGeometryChild(result, child);
                        }
                        catch (Exception) { }
                    }
                }
            }

            if (result.Count > 0) return result;

            // This route runs only when the indexer route found nothing.
            foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (prop.GetIndexParameters().Length != 0) continue;
                Type pt = prop.PropertyType;
                string typeName = pt.Name ?? string.Empty;
                bool isNamedSubEntityCollection = typeName.IndexOf("AlignmentSubEntity", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isNamedSubEntityCollection) continue;

                try
                {
                    object collection = prop.GetValue(entity, null);
                    AddUniqueGeometryChild(result, collection);
                }
                catch (Exception) { }
            }

            return result;
        }

        /// <summary>
        /// Adds a child only if it has a valid range and no existing child has the same type key
        /// and the same stations rounded to 7 decimals.
        /// </summary>
        private static void AddUniqueGeometryChild(List<object> list, object value)
        {
            if (value == null || !HasValidStationRange(value)) return;

            double start = GetDouble(value, "StartStation");
            double end = GetDouble(value, "EndStation");
            string signature = GeometryTypeKey(value) + ":" + Math.Round(start, 7).ToString(Inv) + ":" + Math.Round(end, 7).ToString(Inv);

            foreach (object item in list)
            {
                string existing = GeometryTypeKey(item) + ":" + Math.Round(GetDouble(item, "StartStation"), 7).ToString(Inv) + ":" + Math.Round(GetDouble(item, "EndStation"), 7).ToString(Inv);
                if (string.Equals(existing, signature, StringComparison.Ordinal)) return;
            }

            list.Add(value);
        }

        /// <summary>
        /// A range is valid when both stations are finite and the end exceeds the start by more
        /// than 1e-9; an entity missing either property fails.
        /// </summary>
        private static bool HasValidStationRange(object entity)
        {
            double start = GetDouble(entity, "StartStation");
            double end = GetDouble(entity, "EndStation");
            return !double.IsNaN(start) && !double.IsInfinity(start) && !double.IsNaN(end) && !double.IsInfinity(end) && end > start + 0.000000001;
        }

        /// <summary>
        /// Maps type names to broad keys for deduplication and messages. Spiral is tested first, so
        /// a type named with both Spiral and Curve counts as SPIRAL. Unmatched names are returned
        /// upper-cased.
        /// </summary>
        private static string GeometryTypeKey(object entity)
        {
            if (entity == null) return "NULL";
            string typeName = entity.GetType().Name ?? string.Empty;
            if (typeName.IndexOf("Spiral", StringComparison.OrdinalIgnoreCase) >= 0) return "SPIRAL";
            if (typeName.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("Curve", StringComparison.OrdinalIgnoreCase) >= 0) return "ARC";
            if (typeName.IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("Tangent", StringComparison.OrdinalIgnoreCase) >= 0) return "LINE";
            return typeName.ToUpperInvariant();
        }

        /// <summary>
        /// Throws, listing up to six problems, when the flattened segments leave more than 0.02
        /// uncovered at the alignment start, at its end, or between consecutive segments. An
        /// interior gap is reported only if both the station gap and the planar distance between
        /// the two ends exceed 0.02.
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

            double alignmentStart = alignment.StartingStation;
            double alignmentEnd = alignment.EndingStation;
            double firstStart = GetDouble(ordered[0], "StartStation");
            double lastEnd = GetDouble(ordered[ordered.Count - 1], "EndStation");
            List<string> problems = new List<string>();

            if (firstStart > alignmentStart + 0.02)
            {
                problems.Add("başlangıçta " + F(firstStart - alignmentStart, 3) + " m eksik geometri");
            }

            for (int i = 1; i < ordered.Count; i++)
            {
                object previous = ordered[i - 1];
                object current = ordered[i];
                double prevEnd = GetDouble(previous, "EndStation");
                double currentStart = GetDouble(current, "StartStation");
                double stationGap = currentStart - prevEnd;
                // Overlapping or touching segments give a gap of zero or less and pass this check.
                if (stationGap <= 0.02) continue;

                Point2d p1 = PointAt(alignment, prevEnd);
                Point2d p2 = PointAt(alignment, currentStart);
                double geometricGap = p1.GetDistanceTo(p2);
                // A station gap whose two ends coincide in plan is not treated as missing
                // geometry.
                if (geometricGap <= 0.02) continue;

                problems.Add("KM " + F(prevEnd, 3) + " - " + F(currentStart, 3) + " arasında " + F(stationGap, 3) + " m geometri boşluğu (" + GeometryTypeKey(previous) + " -> " + GeometryTypeKey(current) + ")");
                if (problems.Count >= 6) break;
            }

            if (lastEnd < alignmentEnd - 0.02 && problems.Count < 6)
            {
                problems.Add("bitişte " + F(alignmentEnd - lastEnd, 3) + " m eksik geometri");
            }

            if (problems.Count > 0)
            {
                throw new InvalidOperationException("Leica LandXML üretimi durduruldu: güzergâh CoordGeom zincirinde eksik Line/Curve/Spiral parçaları tespit edildi.\n\n" +
                    string.Join("\n", problems.Select(x => "• " + x)) +
                    "\n\nBu sürüm SCS/SC/CS gibi Civil 3D bileşik geometrilerini alt elemanlarına açar. Bu uyarıyı hâlâ görürseniz oluşan mesajı gönderin; hatalı XML yazılmayacaktır.");
            }
        }

        /// <summary>
        /// Samples the alignment centreline (offset 0) at a station.
        /// </summary>
        private static Point2d PointAt(Alignment alignment, double station)
        {
            double x = 0, y = 0;
            alignment.PointLocation(station, 0, ref x, ref y);
            return new Point2d(x, y);
        }

        /// <summary>
        /// Approximates the tangent direction by a short chord at one end of the segment. The step
        /// is 0.0001 of the segment length, bounded to [0.00001, 0.01]: a 50 m segment uses 0.005,
        /// and a 500 m segment is capped at 0.01.
        /// </summary>
        private static double TangentAzimuth(Alignment alignment, double startStation, double endStation, bool atStart)
        {
            double sample = Math.Min(0.01, Math.Max(0.00001, (endStation - startStation) * StationTolerance));
            Point2d p1, p2;
            if (atStart)
            {
                p1 = PointAt(alignment, startStation);
                p2 = PointAt(alignment, Math.Min(endStation, startStation + sample));
            }
            else
            {
                p1 = PointAt(alignment, Math.Max(startStation, endStation - sample));
                p2 = PointAt(alignment, endStation);
            }
            return AzimuthDegrees(p1, p2);
        }

        /// <summary>
        /// Azimuth clockwise from north (+Y): atan2(dx, dy). From (0,0) to (1,0) gives 90°; to
        /// (0,-1) gives 180°.
        /// </summary>
        private static double AzimuthDegrees(Point2d from, Point2d to)
        {
            double az = Math.Atan2(to.X - from.X, to.Y - from.Y) * 180.0 / Math.PI;
            return NormalizeDegrees(az);
        }

        /// <summary>
        /// Wraps any angle into [0, 360): -90 becomes 270 and 370 becomes 10.
        /// </summary>
        private static double NormalizeDegrees(double value)
        {
            value %= 360.0;
            if (value < 0) value += 360.0;
            return value;
        }

        /// <summary>
        /// Shortest signed turn from one azimuth to another, in (-180, 180]. Positive means
        /// clockwise: from 350 to 10 the raw difference -340 becomes +20.
        /// </summary>
        private static double SignedDirectionDifference(double from, double to)
        {
            double diff = NormalizeDegrees(to) - NormalizeDegrees(from);
            while (diff > 180.0) diff -= 360.0;
            while (diff < -180.0) diff += 360.0;
            return diff;
        }

        /// <summary>
        /// Intersects the two tangent lines by solving start + t·v1 = end + s·v2 for t. Nearly
        /// parallel tangents return a NaN point, and callers then omit the PI element.
        /// </summary>
        private static Point2d IntersectTangentLines(Point2d start, double startAzimuth, Point2d end, double endAzimuth)
        {
            Vector2d v1 = VectorFromAzimuth(startAzimuth);
            Vector2d v2 = VectorFromAzimuth(endAzimuth);
            double det = Cross(v1, v2);
            if (Math.Abs(det) < 0.000000000001) return new Point2d(double.NaN, double.NaN);
            Vector2d delta = end - start;
            double t = Cross(delta, v2) / det;
            return start + v1.MultiplyBy(t);
        }

        /// <summary>
        /// Unit vector for an azimuth measured clockwise from north: X is the sine and Y the
        /// cosine.
        /// </summary>
        private static Vector2d VectorFromAzimuth(double azimuthDegrees)
        {
            double az = azimuthDegrees * Math.PI / 180.0;
            return new Vector2d(Math.Sin(az), Math.Cos(az));
        }

        /// <summary>
        /// 2D cross product; its sign tells which side b lies on relative to a, and zero means
        /// parallel.
        /// </summary>
        private static double Cross(Vector2d a, Vector2d b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        /// <summary>
        /// Center of a circle through both points with the given radius. The distance from the
        /// chord midpoint is sqrt(r² − c²/4), toward the right of the chord for clockwise arcs and
        /// the left otherwise. Example: chord 6 and radius 5 give an offset of 4. A zero chord or a
        /// chord longer than the diameter returns NaN.
        /// </summary>
        private static Point2d CalculateArcCenter(Point2d start, Point2d end, double radius, bool clockwise)
        {
            double chord = start.GetDistanceTo(end);
            if (chord <= 0.000000000001 || chord > 2.0 * radius) return new Point2d(double.NaN, double.NaN);
            Point2d mid = new Point2d((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5);
            double h = Math.Sqrt(Math.Max(0, radius * radius - chord * chord * 0.25));
            Vector2d chordVector = (end - start).GetNormal();
            Vector2d left = new Vector2d(-chordVector.Y, chordVector.X);
            return clockwise ? mid - left.MultiplyBy(h) : mid + left.MultiplyBy(h);
        }

        private static XElement PointElement(XNamespace ns, string name, Point2d point)
        {
            // LandXML points are written northing first, so Y precedes X, with 4 decimals.
            return new XElement(ns + name, F(point.Y, 4) + " " + F(point.X, 4));
        }

        /// <summary>
        /// Case-insensitive public property test, used to tell a missing Clockwise property from
        /// one that reads false.
        /// </summary>
        private static bool HasProperty(object instance, string name)
        {
            return instance != null && instance.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) != null;
        }

        /// <summary>
        /// Reads a public instance property by name, ignoring case, and converts it to double. A
        /// null instance, a missing property, a null value or any failure gives NaN, which callers
        /// treat as missing.
        /// </summary>
        private static double GetDouble(object instance, string propertyName)
        {
            if (instance == null) return double.NaN;
            try
            {
                PropertyInfo pi = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pi == null) return double.NaN;
                object value = pi.GetValue(instance, null);
                if (value == null) return double.NaN;
                return Convert.ToDouble(value, Inv);
            }
            catch (Exception) { return double.NaN; }
        }

        /// <summary>
        /// Tries the names in order and returns the first value that is not NaN.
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
        /// Like GetDouble but for ints with a caller-supplied fallback; indexed properties are
        /// rejected so an indexer is never read as a count.
        /// </summary>
        private static int GetInt(object instance, string propertyName, int fallback)
        {
            if (instance == null) return fallback;
            try
            {
                PropertyInfo pi = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pi == null || pi.GetIndexParameters().Length != 0) return fallback;
                object value = pi.GetValue(instance, null);
                return value == null ? fallback : Convert.ToInt32(value, Inv);
            }
            catch (Exception) { return fallback; }
        }

        /// <summary>
        /// Returns false when the property is missing, null or not convertible, so callers needing
        /// to tell those cases apart must also use HasProperty.
        /// </summary>
        private static bool GetBool(object instance, string propertyName)
        {
            if (instance == null) return false;
            try
            {
                PropertyInfo pi = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pi == null) return false;
                object value = pi.GetValue(instance, null);
                return value != null && Convert.ToBoolean(value, Inv);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Accepts either Point2d or Point3d, dropping Z. Any other type or failure returns a NaN
        /// point, which callers test through X.
        /// </summary>
        private static Point2d GetPoint2d(object instance, string propertyName)
        {
            if (instance == null) return new Point2d(double.NaN, double.NaN);
            try
            {
                PropertyInfo pi = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pi == null) return new Point2d(double.NaN, double.NaN);
                object value = pi.GetValue(instance, null);
                if (value is Point2d) return (Point2d)value;
                if (value is Point3d) { Point3d p = (Point3d)value; return new Point2d(p.X, p.Y); }
            }
            catch (Exception) { }
            return new Point2d(double.NaN, double.NaN);
        }

        /// <summary>
        /// NaN, infinite, non-positive and radii above 1e15 all count as infinite.
        /// </summary>
        private static bool IsInfiniteRadius(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > 1e15;
        }

        /// <summary>
        /// Finite radii are written as absolute values with 8 decimals; infinite ones are written
        /// as the INF token.
        /// </summary>
        private static string FormatRadius(double value)
        {
            return IsInfiniteRadius(value) ? "INF" : F(Math.Abs(value), 8);
        }

        /// <summary>
        /// Fixed-point invariant formatting; F(1.23456, 3) gives "1.235". NaN and infinity are
        /// written as "0" instead of failing the XML.
        /// </summary>
        private static string F(double value, int decimals)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "0";
            return value.ToString("F" + decimals.ToString(Inv), Inv);
        }

        // Keep surface-vertex names simple and deterministic: ASCII letters, digits, underscore,
        // hyphen and dot only. Turkish letters are transliterated and other Unicode punctuation
        // such as en-dash is replaced, which prevents silent truncation on import.
        private static string MakeXmlName(string value)
        {
            // Spaces are kept here, unlike point codes, and an input that sanitizes to nothing
            // becomes "1".
            return MakeLeicaAsciiToken(value, "1", true);
        }

        /// <summary>
        /// Point codes allow no spaces and are cut to 48 characters, with trailing separators
        /// trimmed. Empty results fall back to "P" plus the index, so index 3 gives P3.
        /// </summary>
        private static string MakeLeicaPointCode(string value, int fallbackIndex)
        {
            string fallback = "P" + fallbackIndex.ToString(Inv);
            string safe = MakeLeicaAsciiToken(value, fallback, false);

            // Keep within a conservative length for instrument code/libraries as well as XML consumers.
            if (safe.Length > 48) safe = safe.Substring(0, 48).TrimEnd('_', '-', '.');
            return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
        }

        /// <summary>
        /// Exposes the same naming rule to other classes so names previewed there match the names
        /// written here.
        /// </summary>
        internal static string MakeLeicaPointCodeForUi(string value, int fallbackIndex)
        {
            return MakeLeicaPointCode(value, fallbackIndex);
        }

        /// <summary>
        /// Keeps ASCII letters, digits, '-', '_' and '.'. Each run of other characters becomes one
        /// '_', or one space when spaces are allowed. Leading and trailing spaces and underscores
        /// are trimmed and the length is capped at 64. Example: "Şev Üst – Sol" gives Sev_Ust_Sol,
        /// or "Sev Ust Sol" with spaces allowed.
        /// </summary>
        private static string MakeLeicaAsciiToken(string value, string fallback, bool allowSpaces)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;

            // These Turkish letters are mapped explicitly, since dotless ı has no decomposition
            // that the FormD step below could strip.
            string trimmed = value.Trim()
                .Replace('Ç', 'C').Replace('ç', 'c')
                .Replace('Ğ', 'G').Replace('ğ', 'g')
                .Replace('İ', 'I').Replace('ı', 'i')
                .Replace('Ö', 'O').Replace('ö', 'o')
                .Replace('Ş', 'S').Replace('ş', 's')
                .Replace('Ü', 'U').Replace('ü', 'u');

            // FormD splits accented letters into a base letter plus combining marks; the marks are
            // skipped below, so é becomes e.
            string formD = trimmed.Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder sb = new System.Text.StringBuilder(formD.Length);
            bool lastSeparator = false;

            foreach (char ch in formD)
            {
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat == UnicodeCategory.NonSpacingMark) continue;

                bool isAlphaNum = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
                if (isAlphaNum || ch == '-' || ch == '_' || ch == '.')
                {
                    sb.Append(ch);
                    lastSeparator = false;
                }
                else if (allowSpaces && char.IsWhiteSpace(ch))
                {
                    if (!lastSeparator && sb.Length > 0)
                    {
                        sb.Append(' ');
                        lastSeparator = true;
                    }
                }
                else
                {
                    // Separators are never emitted at the very start, because sb.Length must be
                    // positive, and a separator after a separator is dropped.
                    if (!lastSeparator && sb.Length > 0)
                    {
                        sb.Append('_');
                        lastSeparator = true;
                    }
                }
            }

            // Output capped at 64 characters; MakeLeicaPointCode then cuts point codes further to
            // 48.
            string safe = sb.ToString().Trim(' ', '_');
            if (string.IsNullOrWhiteSpace(safe)) return fallback;
            if (safe.Length > 64) safe = safe.Substring(0, 64).TrimEnd(' ', '_');
            return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
        }

        /// <summary>
        /// Sanitizes to the ASCII token first, then replaces any invalid file-name characters; an
        /// empty input gets the fixed fallback name.
        /// </summary>
        public static string MakeSafeFileName(string value)
        {
            string safe = MakeLeicaAsciiToken(value, "Koridor_LEICA", false);
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return safe;
        }

        /// <summary>
        /// One sampled feature-line vertex, in baseline station and offset.
        /// </summary>
        private sealed class FeatureLineTrackPoint
        {
            public readonly double Station;
            public readonly double Offset;

            public FeatureLineTrackPoint(double station, double offset)
            {
                Station = station;
                Offset = offset;
            }
        }

        /// <summary>
        /// A feature line before naming: its code, mean offset and points.
        /// </summary>
        private sealed class FeatureLineTrackSeed
        {
            public readonly string CivilCode;
            public readonly double AverageOffset;
            public readonly List<FeatureLineTrackPoint> Points;

            public FeatureLineTrackSeed(string civilCode, double averageOffset, List<FeatureLineTrackPoint> points)
            {
                CivilCode = civilCode;
                AverageOffset = averageOffset;
                Points = points;
            }
        }

        /// <summary>
        /// A named feature line; LeicaName is the final vertex name used by
        /// MatchFeatureLineVertexName.
        /// </summary>
        private sealed class FeatureLineTrack
        {
            public readonly string CivilCode;
            public readonly string LeicaName;
            public readonly double AverageOffset;
            public readonly List<FeatureLineTrackPoint> Points;

            public FeatureLineTrack(string civilCode, string leicaName, double averageOffset, List<FeatureLineTrackPoint> points)
            {
                CivilCode = civilCode;
                LeicaName = leicaName;
                AverageOffset = averageOffset;
                Points = points;
            }
        }

        /// <summary>
        /// One finished section: actual station, ordered points with absolute elevations and names,
        /// and link layers, never null.
        /// </summary>
        private sealed class CrossSectionData
        {
            public readonly double Station;
            public readonly List<SectionPointData> Points;
            public readonly List<SectionLinkLayerData> LinkLayers;
            public CrossSectionData(double station, List<SectionPointData> points, List<SectionLinkLayerData> linkLayers)
            {
                Station = station;
                Points = points;
                LinkLayers = linkLayers ?? new List<SectionLinkLayerData>();
            }
        }

        /// <summary>
        /// A link vertex whose elevation is still relative to the baseline profile.
        /// </summary>
        private sealed class RawLinkPointData
        {
            public readonly double Offset;
            public readonly double RelativeElevation;
            public RawLinkPointData(double offset, double relativeElevation)
            {
                Offset = offset;
                RelativeElevation = relativeElevation;
            }
        }

        /// <summary>
        /// One link's vertex sequence for one code; a null list becomes empty.
        /// </summary>
        private sealed class RawLinkSegmentData
        {
            public readonly List<RawLinkPointData> Points;
            public RawLinkSegmentData(List<RawLinkPointData> points)
            {
                Points = points ?? new List<RawLinkPointData>();
            }
        }

        /// <summary>
        /// A link vertex with absolute elevation, ready for output.
        /// </summary>
        private sealed class SectionGeometryPointData
        {
            public readonly double Offset;
            public readonly double Elevation;
            public SectionGeometryPointData(double offset, double elevation)
            {
                Offset = offset;
                Elevation = elevation;
            }
        }

        /// <summary>
        /// All polylines of one link code within one section.
        /// </summary>
        private sealed class SectionLinkLayerData
        {
            public readonly string Code;
            public readonly List<List<SectionGeometryPointData>> Segments;
            public SectionLinkLayerData(string code, List<List<SectionGeometryPointData>> segments)
            {
                Code = code ?? string.Empty;
                Segments = segments ?? new List<List<SectionGeometryPointData>>();
            }
        }

        /// <summary>
        /// One output vertex; Code holds the chosen vertex name.
        /// </summary>
        private sealed class SectionPointData
        {
            public readonly double Offset;
            public readonly double Elevation;
            public readonly string Code;
            public SectionPointData(double offset, double elevation, string code) { Offset = offset; Elevation = elevation; Code = code; }
        }

        /// <summary>
        /// A merged section vertex. Station, offset and elevation come from the first point that
        /// created it, and Codes gathers the codes of every point merged into it.
        /// </summary>
        private sealed class SectionNode
        {
            public readonly double Station;
            public readonly double Offset;
            public readonly double Elevation;
            public readonly SortedSet<string> Codes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            public SectionNode(double station, double offset, double elevation) { Station = station; Offset = offset; Elevation = elevation; }
            /// <summary>
            /// Codes are trimmed and blanks are skipped; the case-insensitive set keeps one entry
            /// per code.
            /// </summary>
            public void AddCodes(CorridorCodeCollection codes) { foreach (string c in codes) { if (!string.IsNullOrWhiteSpace(c)) Codes.Add(c.Trim()); } }
        }

        /// <summary>
        /// Undirected edge between node indexes; AddEdge always stores the smaller index in A.
        /// </summary>
        private sealed class SectionEdge
        {
            public readonly int A;
            public readonly int B;
            public SectionEdge(int a, int b) { A = a; B = b; }
        }
    }
}
