/*
 * Splits the baseline regions of existing road corridors at the road stations where fillet
 * alignments attach, so that each fillet's core ends fall on region boundaries.
 * ReadFilletRoadEndpoints reads fillet alignments marked through XData, works out their core start
 * and end points, and pairs each point with a connected road alignment. CreateRegionBoundaries
 * then scans every corridor, projects those points onto each matching baseline's alignment,
 * deduplicates the stations into split requests and hands them to SplitBaselineAtStation. All work
 * runs inside one document lock and one transaction that is committed at the end, and outcomes are
 * tallied in a FilletRoadRegionBoundaryResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using CivilApplication = Autodesk.Civil.ApplicationServices.CivilApplication;
using Corridor = Autodesk.Civil.DatabaseServices.Corridor;
using Baseline = Autodesk.Civil.DatabaseServices.Baseline;
using BaselineRegion = Autodesk.Civil.DatabaseServices.BaselineRegion;
using Alignment = Autodesk.Civil.DatabaseServices.Alignment;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Autodesk.AutoCAD.ApplicationServices;

namespace _valmeTia
{
    internal sealed class FilletRoadRegionBoundaryService
    {
        /// <summary>
        /// XData application name under which fillet alignments store KEY=VALUE strings, followed
        /// by the ROLE value that marks an alignment as a fillet.
        /// </summary>
        private const string FilletRegAppName = "1E1_KAVSAK_FILLET";
        private const string FilletAlignmentRole = "FILLET_ALIGNMENT";
        /// <summary>
        /// Used as the minimum extension length that is treated as a real trim when core stations
        /// are derived from the source polyline.
        /// </summary>
        private const double GeometryTolerance = 0.000001d;
        private const double RegionTransitionFrequencyInset = 0.005d;
        /// <summary>
        /// Lower bound for the bucket width in BuildRequestKey, so a very small station tolerance
        /// still groups stations into buckets at least this wide.
        /// </summary>
        private const double RegionTransitionFrequencyTolerance = 0.0001d;

        // Civil 3D frequency-based corridor region sınırları BaselineRegion.Split ile
        // oluşturulur. Çok kısa parçalar Civil 3D tarafından sessizce birleştirilebilir.
        // Bu yüzden mevcut bir sınıra bu metreden kısa parça bırakan bölme istekleri uygulanmaz.
        private const double MinimumCivilSplitDistance = 0.0101d;

        private readonly Document _document;
        private readonly CivilDocument _civilDocument;
        private readonly Database _database;

        /// <summary>
        /// Both arguments are required. The database is taken from the document so that handle
        /// lookups and the transaction refer to the same drawing.
        /// </summary>
        public FilletRoadRegionBoundaryService(Document document, CivilDocument civilDocument)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _civilDocument = civilDocument ?? throw new ArgumentNullException(nameof(civilDocument));
            _database = document.Database;
        }

        /// <summary>
        /// Reads the fillet endpoints and groups them by road alignment. For each corridor it then
        /// collects and applies split requests before moving on to the next corridor, and roads
        /// that no baseline uses are reported at the end. A non-positive stationTolerance is
        /// rejected because it serves both as the matching window for existing boundaries and as
        /// the bucket width for deduplication.
        /// </summary>
        public FilletRoadRegionBoundaryResult CreateRegionBoundaries(ISet<string> selectedFilletAlignmentNames, double stationTolerance)
        {
            if (stationTolerance <= 0d) throw new ArgumentException("Kilometre toleransı sıfırdan büyük olmalıdır.");

            FilletRoadRegionBoundaryResult result = new FilletRoadRegionBoundaryResult();
            // The document lock is needed because corridors are opened for write and modified. If
            // an exception escapes, the transaction is disposed without Commit and its changes are
            // discarded.
            using (_document.LockDocument())
            using (Transaction tr = _database.TransactionManager.StartTransaction())
            {
                List<FilletRoadEndpointDefinition> endpoints = ReadFilletRoadEndpoints(tr, selectedFilletAlignmentNames, stationTolerance, result);
                // Several fillets can attach to the same road, so each road alignment maps to the
                // list of all endpoints that will be projected onto it.
                Dictionary<ObjectId, List<FilletRoadEndpointDefinition>> endpointsByRoad = endpoints
                    .GroupBy(item => item.RoadAlignmentId)
                    .ToDictionary(group => group.Key, group => group.ToList());

                // Keyed by corridor, alignment, baseline name and rounded station, so two
                // endpoints landing on the same station of the same baseline produce only one
                // split. The dictionary spans all corridors, and its final size becomes
                // UniqueSplitStationCount.
                Dictionary<string, FilletRoadSplitRequest> splitRequests = new Dictionary<string, FilletRoadSplitRequest>(StringComparer.OrdinalIgnoreCase);
                // Records every road alignment met as a baseline alignment, even when opening it
                // later fails, so the final loop reports only roads that no corridor baseline
                // references.
                HashSet<ObjectId> usedRoadAlignments = new HashSet<ObjectId>();

                foreach (ObjectId corridorId in _civilDocument.CorridorCollection)
                {
                    result.ScannedCorridorCount++;
                    // Opened for write because Split and Rebuild modify it. A null id or an object
                    // that is not a Corridor counts as an error, and that corridor is skipped.
                    Corridor corridor = corridorId.IsNull ? null : tr.GetObject(corridorId, OpenMode.ForWrite, false) as Corridor;
                    if (corridor == null)
                    {
                        result.ErrorCount++;
                        result.AddMessage("Çizimdeki koridorlardan biri okunamadı.");
                        continue;
                    }

                    bool corridorHasEligibleRoad = false;
                    bool corridorNeedsRebuild = false;

                    foreach (Baseline baseline in corridor.Baselines)
                    {
                        // Baselines without a valid alignment, or whose alignment carries no
                        // fillet endpoints, are skipped without a message.
                        if (baseline == null || baseline.AlignmentId.IsNull || !baseline.AlignmentId.IsValid) continue;
                        if (!endpointsByRoad.TryGetValue(baseline.AlignmentId, out List<FilletRoadEndpointDefinition> roadEndpoints) || roadEndpoints == null || roadEndpoints.Count == 0)
                        {
                            continue;
                        }

                        corridorHasEligibleRoad = true;
                        usedRoadAlignments.Add(baseline.AlignmentId);
                        result.MatchingCorridorBaselineCount++;

                        Alignment roadAlignment = tr.GetObject(baseline.AlignmentId, OpenMode.ForRead, false) as Alignment;
                        if (roadAlignment == null)
                        {
                            result.ErrorCount++;
                            result.AddMessage(corridor.Name + " / " + baseline.Name + ": Yol güzergahı okunamadı.");
                            continue;
                        }

                        foreach (FilletRoadEndpointDefinition endpoint in roadEndpoints)
                        {
                            // Each endpoint is projected onto the road itself rather than reusing
                            // the fillet station, because the split must be expressed in this
                            // baseline's alignment stations.
                            if (!TryProjectPointToRoadStation(roadAlignment, endpoint.CorePoint, out double projectedStation, out double projectedOffset))
                            {
                                result.ErrorCount++;
                                result.AddMessage(endpoint.FilletAlignmentName + ": Fillet " + endpoint.EndpointName + " noktası " + roadAlignment.Name + " güzergahına dik izdüşürülemedi.");
                                continue;
                            }

                            result.CalculatedProjectionCount++;
                            string key = BuildRequestKey(corridor.ObjectId, baseline.AlignmentId, baseline.Name, projectedStation, stationTolerance);
                            // The first endpoint to claim a bucket wins. Later endpoints with the
                            // same key only raise CalculatedProjectionCount.
                            if (!splitRequests.ContainsKey(key))
                            {
                                splitRequests.Add(key, new FilletRoadSplitRequest
                                {
                                    Corridor = corridor,
                                    Baseline = baseline,
                                    RoadAlignment = roadAlignment,
                                    Station = projectedStation,
                                    Offset = projectedOffset,
                                    FilletAlignmentName = endpoint.FilletAlignmentName,
                                    EndpointName = endpoint.EndpointName
                                });
                            }
                        }
                    }

                    if (corridorHasEligibleRoad) result.MatchingCorridorCount++;

                    // Only this corridor's requests are taken from the shared dictionary. They are
                    // sorted by ascending station so splits are applied from the start of the
                    // baseline onward.
                    List<FilletRoadSplitRequest> ordered = splitRequests.Values
                        .Where(item => item.Corridor.ObjectId == corridor.ObjectId)
                        .OrderBy(item => item.Station)
                        .ToList();

                    foreach (FilletRoadSplitRequest request in ordered)
                    {
                        // Regions are reread inside SplitBaselineAtStation on every call, so a
                        // region created by an earlier split in this loop is seen by the next
                        // request.
                        RegionSplitStatus status = SplitBaselineAtStation(request.Baseline, request.Station, stationTolerance);
                        switch (status)
                        {
                            case RegionSplitStatus.SplitCreated:
                                result.CreatedRegionBoundaryCount++;
                                corridorNeedsRebuild = true;
                                break;
                            case RegionSplitStatus.AlreadyBoundary:
                                result.AlreadyExistingBoundaryCount++;
                                break;
                            case RegionSplitStatus.TooCloseToBoundary:
                                result.TooCloseToBoundaryCount++;
                                break;
                            case RegionSplitStatus.NotInsideAnyRegion:
                                result.StationOutsideRegionCount++;
                                result.AddMessage(corridor.Name + " / " + request.RoadAlignment.Name + " / KM " + request.Station.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + ": İzdüşüm kilometresi herhangi bir region içinde değil.");
                                break;
                            case RegionSplitStatus.Error:
                                result.ErrorCount++;
                                result.AddMessage(corridor.Name + " / " + request.RoadAlignment.Name + " / KM " + request.Station.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + ": Region bölme işlemi başarısız.");
                                break;
                        }
                    }

                    // Rebuild runs once per corridor and only when at least one new boundary was
                    // created. A rebuild failure is counted, but the splits remain and are still
                    // committed.
                    if (corridorNeedsRebuild)
                    {
                        try
                        {
                            corridor.Rebuild();
                            result.RebuiltCorridorCount++;
                        }
                        catch (System.Exception ex)
                        {
                            result.ErrorCount++;
                            result.AddMessage(corridor.Name + ": Region sınırları oluşturuldu fakat koridor rebuild başarısız: " + ex.Message);
                        }
                    }
                }

                // Roads that carry fillet endpoints but were never matched to any baseline are
                // counted and named. The id text is used instead of the name when the alignment
                // cannot be opened.
                foreach (ObjectId roadId in endpointsByRoad.Keys)
                {
                    if (usedRoadAlignments.Contains(roadId)) continue;
                    result.MissingCorridorBaselineCount++;
                    Alignment road = tr.GetObject(roadId, OpenMode.ForRead, false) as Alignment;
                    result.AddMessage((road == null ? roadId.ToString() : road.Name) + ": Bu yol güzergahını kullanan hiçbir koridor baseline'ı bulunamadı.");
                }

                result.UniqueSplitStationCount = splitRequests.Count;
                tr.Commit();
            }
            return result;
        }

        /// <summary>
        /// Builds two endpoint definitions, start and end, for every alignment that passes the name
        /// filter, carries the fillet ROLE, has two valid connected road handles and has a usable
        /// core range. Each failing check increments a counter, adds a message and skips the
        /// alignment. A null name set means every fillet in the drawing is processed.
        /// </summary>
        private List<FilletRoadEndpointDefinition> ReadFilletRoadEndpoints(Transaction tr, ISet<string> selectedFilletAlignmentNames, double stationTolerance, FilletRoadRegionBoundaryResult result)
        {
            List<FilletRoadEndpointDefinition> targets = new List<FilletRoadEndpointDefinition>();
            foreach (ObjectId alignmentId in _civilDocument.GetAlignmentIds())
            {
                Alignment filletAlignment = tr.GetObject(alignmentId, OpenMode.ForRead, false) as Alignment;
                if (filletAlignment == null) continue;
                // Matching uses the set's own comparer, so case sensitivity depends on how the
                // caller built it.
                if (selectedFilletAlignmentNames != null && !selectedFilletAlignmentNames.Contains(filletAlignment.Name)) continue;

                Dictionary<string, string> data = ReadAlignmentXData(filletAlignment, FilletRegAppName);
                if (!data.TryGetValue("ROLE", out string role) || !string.Equals(role, FilletAlignmentRole, StringComparison.OrdinalIgnoreCase)) continue;

                result.FoundFilletAlignmentCount++;
                if (!data.TryGetValue("START_ROAD_ALIGNMENT_HANDLE", out string startRoadHandle) || string.IsNullOrWhiteSpace(startRoadHandle) ||
                    !data.TryGetValue("END_ROAD_ALIGNMENT_HANDLE", out string endRoadHandle) || string.IsNullOrWhiteSpace(endRoadHandle))
                {
                    result.MissingRoadConnectionCount++;
                    result.AddMessage(filletAlignment.Name + ": Başlangıç/bitiş yol güzergahı bilgisi yok. Önce Fillet Lineer Profilleri Oluştur işlemini çalıştırın.");
                    continue;
                }

                ObjectId startRoadId = GetObjectIdFromHandle(startRoadHandle);
                ObjectId endRoadId = GetObjectIdFromHandle(endRoadHandle);
                // Handles that fail to parse, are unknown to the database or point to erased
                // objects all end up here.
                if (startRoadId.IsNull || endRoadId.IsNull || !startRoadId.IsValid || !endRoadId.IsValid || startRoadId.IsErased || endRoadId.IsErased)
                {
                    result.MissingRoadConnectionCount++;
                    result.AddMessage(filletAlignment.Name + ": Bağlanan yol güzergahı Handle bilgisi geçersiz.");
                    continue;
                }

                // Taşma alanı/koridor kenarı değil; fillet çekirdeğinin yol tarafındaki uçları izdüşürülür.
                if (!TryReadCoreStations(tr, filletAlignment, data, stationTolerance, out double coreStart, out double coreEnd))
                {
                    result.MissingRoadConnectionCount++;
                    result.AddMessage(filletAlignment.Name + ": Taşmalar hariç fillet başlangıç/bitiş kilometreleri hesaplanamadı.");
                    continue;
                }

                // Points are taken on the fillet centreline at offset zero at the core stations,
                // not at the alignment's outer ends.
                Point3d startRoadPoint = GetAlignmentPoint(filletAlignment, coreStart);
                Point3d endRoadPoint = GetAlignmentPoint(filletAlignment, coreEnd);
                Alignment firstRoadAlignment = tr.GetObject(startRoadId, OpenMode.ForRead, false) as Alignment;
                Alignment secondRoadAlignment = tr.GetObject(endRoadId, OpenMode.ForRead, false) as Alignment;
                // The stored start/end road pairing is reversed when the geometry fits the
                // opposite pairing better, so each point is later projected onto the road it
                // actually touches.
                if (ShouldSwapBoundaryRoadEndpointPair(firstRoadAlignment, secondRoadAlignment, startRoadPoint, endRoadPoint))
                {
                    ObjectId swappedRoadId = startRoadId;
                    startRoadId = endRoadId;
                    endRoadId = swappedRoadId;
                    result.AddMessage(filletAlignment.Name + ": Başlangıç/bitiş yol eşleşmesi geometriye göre ters çevrildi.");
                }

                targets.Add(new FilletRoadEndpointDefinition
                {
                    FilletAlignmentId = filletAlignment.ObjectId,
                    FilletAlignmentName = filletAlignment.Name,
                    RoadAlignmentId = startRoadId,
                    CorePoint = startRoadPoint,
                    EndpointName = "başlangıç"
                });
                targets.Add(new FilletRoadEndpointDefinition
                {
                    FilletAlignmentId = filletAlignment.ObjectId,
                    FilletAlignmentName = filletAlignment.Name,
                    RoadAlignmentId = endRoadId,
                    CorePoint = endRoadPoint,
                    EndpointName = "bitiş"
                });
                result.UsableFilletAlignmentCount++;
            }
            return targets;
        }

        /// <summary>
        /// Decides whether the core start point belongs to the second road and the core end point
        /// to the first. It swaps when only the crossed pairing projects within both roads' station
        /// ranges, and keeps the pairing when the crossed one fails. Otherwise it compares the
        /// summed absolute offsets: straight offsets 3 and 4 give a cost of 7, crossed offsets 0.01
        /// and 0.02 give 0.03, and since 0.03 + 0.05 &lt; 7 the pair is swapped.
        /// </summary>
        private static bool ShouldSwapBoundaryRoadEndpointPair(
            Alignment firstRoad,
            Alignment secondRoad,
            Point3d coreStartPoint,
            Point3d coreEndPoint)
        {
            // With either road missing there is nothing to compare, so the stored order is kept.
            if (firstRoad == null || secondRoad == null) return false;

            // The non-short-circuit & makes both projections run, so every offset out value is
            // assigned before the costs are computed.
            bool straightOrientationResolved = TryProjectPointToRoadStation(firstRoad, coreStartPoint, out _, out double firstRoadStartOffset)
                & TryProjectPointToRoadStation(secondRoad, coreEndPoint, out _, out double secondRoadEndOffset);
            bool swappedOrientationResolved = TryProjectPointToRoadStation(secondRoad, coreStartPoint, out _, out double secondRoadStartOffset)
                & TryProjectPointToRoadStation(firstRoad, coreEndPoint, out _, out double firstRoadEndOffset);

            bool straightOrientationPlausible = straightOrientationResolved;
            bool swappedOrientationPlausible = swappedOrientationResolved;

            if (swappedOrientationPlausible && !straightOrientationPlausible) return true;
            if (!swappedOrientationPlausible) return false;

            double straightCost = Math.Abs(firstRoadStartOffset) + Math.Abs(secondRoadEndOffset);
            double swappedCost = Math.Abs(secondRoadStartOffset) + Math.Abs(firstRoadEndOffset);
            // The 0.05 margin keeps the stored order when both pairings fit almost equally well.
            return swappedCost + 0.05d < straightCost;
        }

        /// <summary>
        /// Finds the fillet stations where the core meets the roads, excluding extension parts.
        /// Stored surface stations win when both parse; otherwise the source polyline's
        /// EXTENSION_LENGTH is trimmed from both ends; otherwise the whole alignment is used. For
        /// example, an alignment from 0 to 50 with extension length 5 yields a core from 5 to 45.
        /// </summary>
        private bool TryReadCoreStations(
            Transaction tr,
            Alignment filletAlignment,
            IDictionary<string, string> alignmentData,
            double stationTolerance,
            out double coreStart,
            out double coreEnd)
        {
            coreStart = filletAlignment.StartingStation;
            coreEnd = filletAlignment.EndingStation;

            // The & evaluates both reads, and both must succeed for the stored stations to be
            // used.
            bool hasSurfaceStations = TryReadDouble(alignmentData, "START_SURFACE_END_STATION", out double surfaceEngagedStart)
                & TryReadDouble(alignmentData, "END_SURFACE_START_STATION", out double surfaceEngagedEnd);
            if (hasSurfaceStations)
            {
                coreStart = surfaceEngagedStart;
                coreEnd = surfaceEngagedEnd;
            }
            else if (alignmentData.TryGetValue("SOURCE_HANDLE", out string sourceHandle) && !string.IsNullOrWhiteSpace(sourceHandle))
            {
                ObjectId polylineId = GetObjectIdFromHandle(sourceHandle);
                Polyline targetPolyline = polylineId.IsNull ? null : tr.GetObject(polylineId, OpenMode.ForRead, false) as Polyline;
                if (targetPolyline != null)
                {
                    Dictionary<string, string> polylineData = AutomaticIntersectionFilletService.ReadTargetXData(targetPolyline);
                    if (TryReadDouble(polylineData, "EXTENSION_LENGTH", out double extensionLength) && extensionLength > GeometryTolerance)
                    {
                        coreStart = filletAlignment.StartingStation + extensionLength;
                        coreEnd = filletAlignment.EndingStation - extensionLength;
                    }
                }
            }

            // Clamping keeps the core inside the alignment's station range even when stored values
            // run past it.
            coreStart = Math.Max(filletAlignment.StartingStation, coreStart);
            coreEnd = Math.Min(filletAlignment.EndingStation, coreEnd);
            // The core must be longer than twice the station tolerance, with a 0.002 floor. With
            // tolerance 0.01, a core 0.015 long is rejected because it does not exceed 0.02.
            return coreEnd - coreStart > Math.Max(stationTolerance * 2d, 0.002d);
        }


        /// <summary>
        /// Returns the road station and signed offset from StationOffset, accepting stations up to
        /// 0.001 beyond either end of the road. Any exception is reported as a failed projection.
        /// </summary>
        private static bool TryProjectPointToRoadStation(Alignment roadAlignment, Point3d point, out double station, out double offset)
        {
            station = 0d; offset = 0d;
            if (roadAlignment == null) return false;
            try
            {
                roadAlignment.StationOffset(point.X, point.Y, ref station, ref offset);
                return station >= roadAlignment.StartingStation - 0.001d && station <= roadAlignment.EndingStation + 0.001d;
            }
            catch { return false; }
        }

        /// <summary>
        /// First scans every region for a start or end within stationTolerance of the station and
        /// reports AlreadyBoundary; only then does it look for the first region containing the
        /// station. For example, with tolerance 0.01 and a region from 100 to 200, station 150
        /// gives left and right distances of 50 and is split, while 200.005 counts as an existing
        /// boundary.
        /// </summary>
        private static RegionSplitStatus SplitBaselineAtStation(Baseline baseline, double splitStation, double stationTolerance)
        {
            if (baseline == null) return RegionSplitStatus.Error;

            // Regions are copied into a list first so that both passes work on the same set of
            // regions.
            List<BaselineRegion> regions = new List<BaselineRegion>();
            foreach (BaselineRegion region in baseline.BaselineRegions)
            {
                if (region != null) regions.Add(region);
            }

            foreach (BaselineRegion region in regions)
            {
                if (Math.Abs(region.StartStation - splitStation) <= stationTolerance ||
                    Math.Abs(region.EndStation - splitStation) <= stationTolerance)
                {
                    return RegionSplitStatus.AlreadyBoundary;
                }
            }

            foreach (BaselineRegion region in regions)
            {
                if (splitStation < region.StartStation - stationTolerance ||
                    splitStation > region.EndStation + stationTolerance)
                {
                    continue;
                }

                double leftDistance = splitStation - region.StartStation;
                double rightDistance = region.EndStation - splitStation;
                // A split leaving a piece no longer than MinimumCivilSplitDistance on either side
                // is refused. When the tolerance is at least that distance, such stations are
                // already caught as existing boundaries by the first pass.
                if (leftDistance <= MinimumCivilSplitDistance || rightDistance <= MinimumCivilSplitDistance)
                {
                    return RegionSplitStatus.TooCloseToBoundary;
                }

                // Any exception from Split maps to Error, and the remaining regions are not tried.
                try
                {
                    region.Split(splitStation);
                    return RegionSplitStatus.SplitCreated;
                }
                catch
                {
                    return RegionSplitStatus.Error;
                }
            }

            return RegionSplitStatus.NotInsideAnyRegion;
        }

        /// <summary>
        /// Returns the plan point at the given station on the alignment centreline, with zero
        /// elevation.
        /// </summary>
        private static Point3d GetAlignmentPoint(Alignment alignment, double station)
        {
            double easting = 0d;
            double northing = 0d;
            alignment.PointLocation(station, 0d, ref easting, ref northing);
            return new Point3d(easting, northing, 0d);
        }

        /// <summary>
        /// Parses the text as a hexadecimal handle and looks it up without creating a new id. Empty
        /// text or any failure during parsing or lookup returns ObjectId.Null.
        /// </summary>
        private ObjectId GetObjectIdFromHandle(string handleText)
        {
            if (string.IsNullOrWhiteSpace(handleText)) return ObjectId.Null;
            try
            {
                long handleValue = Convert.ToInt64(handleText, 16);
                return _database.GetObjectId(false, new Handle(handleValue), 0);
            }
            catch { return ObjectId.Null; }
        }

        /// <summary>
        /// Reads ASCII entries of the form KEY=VALUE from the alignment's XData for the given
        /// application, splitting at the first equals sign. Entries with nothing before the equals
        /// sign are skipped, keys match case-insensitively, and a repeated key keeps its last
        /// value.
        /// </summary>
        private static Dictionary<string, string> ReadAlignmentXData(Alignment alignment, string regAppName)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (alignment == null || string.IsNullOrWhiteSpace(regAppName)) return values;
            using (ResultBuffer buffer = alignment.GetXDataForApplication(regAppName))
            {
                if (buffer == null) return values;
                foreach (TypedValue item in buffer)
                {
                    if (item.TypeCode != (int)DxfCode.ExtendedDataAsciiString || item.Value == null) continue;
                    string text = item.Value.ToString();
                    int equalIndex = text.IndexOf('=');
                    if (equalIndex <= 0) continue;
                    values[text.Substring(0, equalIndex)] = text.Substring(equalIndex + 1);
                }
            }
            return values;
        }

        /// <summary>
        /// Tries invariant-culture parsing first and then falls back to the current culture.
        /// Missing or blank entries return false with value 0.
        /// </summary>
        private static bool TryReadDouble(IDictionary<string, string> values, string key, out double value)
        {
            value = 0d;
            if (values == null || !values.TryGetValue(key, out string text) || string.IsNullOrWhiteSpace(text)) return false;
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Rounds the station to a bucket index whose width is the larger of tolerance and 0.0001.
        /// With tolerance 0.01, stations 124.997 and 125.003 both give bucket 12500 and share a
        /// key, while 125.006 gives 12501.
        /// </summary>
        private static string BuildRequestKey(ObjectId corridorId, ObjectId alignmentId, string baselineName, double station, double tolerance)
        {
            double bucketSize = Math.Max(tolerance, RegionTransitionFrequencyTolerance);
            long bucket = Convert.ToInt64(Math.Round(station / bucketSize, MidpointRounding.AwayFromZero));
            return corridorId + "|" + alignmentId + "|" + (baselineName ?? string.Empty) + "|" + bucket.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One road-side point of a fillet core, tagged with the road it is to be projected onto and a
    /// label naming which end it is.
    /// </summary>
    internal sealed class FilletRoadEndpointDefinition
    {
        public ObjectId FilletAlignmentId { get; set; }
        public string FilletAlignmentName { get; set; }
        public ObjectId RoadAlignmentId { get; set; }
        public Point3d CorePoint { get; set; }
        public string EndpointName { get; set; }
    }

    /// <summary>
    /// One pending split on a corridor baseline at a projected road station, together with the
    /// names used in report messages.
    /// </summary>
    internal sealed class FilletRoadSplitRequest
    {
        public Autodesk.Civil.DatabaseServices.Corridor Corridor { get; set; }
        public Baseline Baseline { get; set; }
        public Alignment RoadAlignment { get; set; }
        public double Station { get; set; }
        public double Offset { get; set; }
        public string FilletAlignmentName { get; set; }
        public string EndpointName { get; set; }
    }
}
