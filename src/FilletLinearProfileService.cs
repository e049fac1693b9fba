/*
 * Builds or refreshes a linear Civil 3D profile for each alignment whose XData marks it as a
 * fillet, using the polyline named in that XData as the path along which elevations are taken. For
 * each such alignment it finds, among corridor baselines, the best-scoring road and corridor
 * surface at each end of the polyline, then samples the start surface along the opening stretch
 * and the end surface along the closing stretch. The two point sets are merged by station into a
 * chain of fixed tangents, so the stretch between them becomes one straight bridge. A hash of the
 * points is stored in the profile's XData, and a later run skips rewriting the tangents when that
 * hash and both surface handles match. All alignments share one document lock and one transaction;
 * a failure on one alignment is counted and the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace _valmeTia
{
    /// <summary>
    /// Yüzey-kırık-yüzey lineer profil köprüleri üreten DLL servisi.
    ///
    /// Önemli davranış:
    /// - Fillet güzergahları 1E1_KAVSAK_FILLET XData'sındaki ROLE=FILLET_ALIGNMENT ile yakalanır.
    /// - Kaynak hedef polyline, güzergah XData'sındaki SOURCE_HANDLE üzerinden bulunur.
    /// - Hedefin baş ve son uzatma/çakışık bölgelerinde profil ilgili yüzeyi izler; arada lineer köprü kurulur.
    /// - Hedef geçiş vertex/parametrelerinden yüzeyin SampleElevations kırıkları alınır.
    /// - Kırık eşlemesi 2D yol mesafesine göre yapılır; Z sadece elevasyon kotu olarak kullanılır.
    /// - Kırık noktalarına regen/rebuild/surface-event tetikleyen nesne güncellemeleri uygulanmaz.
    /// </summary>
    internal sealed class FilletLinearProfileService
    {
        /// <summary>
        /// The two application names and role values tie the data together: a fillet alignment is
        /// recognised by ROLE under the first name, and each generated profile is tagged with the
        /// second pair so FindGeneratedProfile can find it again on later runs.
        /// </summary>
        private const string FilletAlignmentRegAppName = "1E1_KAVSAK_FILLET";
        private const string FilletAlignmentRole = "FILLET_ALIGNMENT";
        private const string FilletProfileRegAppName = "1E1_KAVSAK_FILLET_PROFILE";
        private const string FilletProfileRole = "FILLET_LINEAR_PROFILE";

        /// <summary>
        /// Serves as the zero test for lengths, vectors and distance comparisons throughout;
        /// anything at or below it is treated as nothing.
        /// </summary>
        private const double GeometryTolerance = 0.00000001;
        private const double ElevationEqualityTolerance = 0.0005;

        private readonly Document _document;
        private readonly Database _database;
        private readonly CivilDocument _civilDocument;

        public FilletLinearProfileService(Document document, CivilDocument civilDocument)
        {
            if (document == null)
                throw new ArgumentNullException("document");

            if (civilDocument == null)
                throw new ArgumentNullException("civilDocument");

            _document = document;
            // The database is taken once here; handle lookups, the registered application table
            // and every transaction use it.
            _database = document.Database;
            _civilDocument = civilDocument;
        }

        /// <summary>
        /// A null name set means every alignment is considered; otherwise names are tested with the
        /// set's own comparer. The returned result carries the counters and messages gathered for
        /// every alignment, including the ones that were skipped or failed.
        /// </summary>
        public FilletLinearProfileResult CreateOrUpdateProfiles(
            ISet<string> selectedAlignmentNames,
            FilletLinearProfileOptions options)
        {
            // Options are checked before the document is locked, so invalid settings throw without
            // opening a transaction.
            ValidateOptions(options);

            FilletLinearProfileResult result = new FilletLinearProfileResult();

            // Every alignment is handled inside this single transaction, which is committed once
            // at the end. An exception thrown outside the per-alignment catch, for example while
            // building the candidates, disposes the transaction without a commit, so nothing from
            // the run is kept.
            using (_document.LockDocument())
            using (Transaction tr = _database.TransactionManager.StartTransaction())
            {
                // Both application names are registered first because XData can only be written
                // under a registered application name; the profile name is needed for new profiles
                // and the fillet name for rewriting the alignment XData.
                EnsureRegApp(tr, FilletProfileRegAppName);
                EnsureRegApp(tr, FilletAlignmentRegAppName);

                // Candidates are built once and shared by every fillet. The name set is also
                // shared, and it grows as profiles are created, so names stay unique across the
                // whole run and not only against what existed beforehand.
                List<RoadSurfaceCandidate> roadCandidates = BuildRoadSurfaceCandidates(tr, result);
                HashSet<string> existingProfileNames = ReadAllProfileNames(tr);

                ObjectIdCollection alignmentIds = _civilDocument.GetAlignmentIds();
                // Alignments are opened ForRead, so one on a locked layer does not stop the run;
                // the matched fillet is upgraded to write below because its XData is rewritten.
                foreach (ObjectId alignmentId in alignmentIds)
                {
                    Alignment filletAlignment = tr.GetObject(alignmentId, OpenMode.ForRead, false) as Alignment;
                    if (filletAlignment == null)
                        continue;

                    if (selectedAlignmentNames != null && !selectedAlignmentNames.Contains(filletAlignment.Name))
                        continue;

                    // Only alignments whose fillet XData has ROLE equal to FILLET_ALIGNMENT,
                    // compared without regard to case, go on; all others are passed over silently
                    // and are not counted.
                    Dictionary<string, string> alignmentData = ReadXData(filletAlignment, FilletAlignmentRegAppName);
                    string role;
                    if (!alignmentData.TryGetValue("ROLE", out role) ||
                        !string.Equals(role, FilletAlignmentRole, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The counter is raised before processing, so it includes fillets that are
                    // later skipped or that fail.
                    result.FilletAlignmentCount++;

                    // Anything thrown while one fillet is processed is turned into a FailedCount
                    // entry and a message. Changes made to the shared transaction before the throw
                    // are not undone here and are committed with the rest.
                    try
                    {
                        filletAlignment.UpgradeOpen();
                        ProcessFilletAlignment(
                            tr,
                            filletAlignment,
                            alignmentData,
                            roadCandidates,
                            existingProfileNames,
                            options,
                            result);
                    }
                    catch (Exception ex)
                    {
                        result.FailedCount++;
                        result.AddMessage(filletAlignment.Name + ": " + ex.Message);
                    }
                }

                tr.Commit();
            }

            // Bilerek Surface.Rebuild(), surface-event tetikleyen nesne güncellemesi veya AssemblyRebuild çağrılmaz.
            // Bu işlemler Civil 3D'de "Surface use has not been designated..." eventleri üretebiliyor.
            _document.Editor.Regen();

            return result;
        }

        /// <summary>
        /// Each check that stops early raises exactly one counter and adds a message naming the
        /// alignment. A fillet that gets through all of them creates or updates one profile and
        /// rewrites the XData on both the profile and the alignment.
        /// </summary>
        private void ProcessFilletAlignment(
            Transaction tr,
            Alignment filletAlignment,
            Dictionary<string, string> alignmentData,
            IList<RoadSurfaceCandidate> roadCandidates,
            ISet<string> existingProfileNames,
            FilletLinearProfileOptions options,
            FilletLinearProfileResult result)
        {
            string sourceTargetHandle;
            if (!alignmentData.TryGetValue("SOURCE_HANDLE", out sourceTargetHandle) || string.IsNullOrWhiteSpace(sourceTargetHandle))
            {
                result.NoSourceTargetCount++;
                result.AddMessage(filletAlignment.Name + ": Kaynak hedef polyline Handle bilgisi yok.");
                return;
            }

            // The stored handle is hexadecimal text; GetObjectIdFromHandle returns ObjectId.Null
            // for text that cannot be parsed or resolved, and that case falls into the not-found
            // branch below.
            ObjectId sourcePolyId = GetObjectIdFromHandle(sourceTargetHandle);
            Polyline sourceTarget = sourcePolyId.IsNull
                ? null
                : tr.GetObject(sourcePolyId, OpenMode.ForRead, false) as Polyline;

            // At least two vertices are needed so the polyline has a length and a direction at
            // each end.
            if (sourceTarget == null || sourceTarget.NumberOfVertices < 2)
            {
                result.NoSourceTargetCount++;
                result.AddMessage(filletAlignment.Name + ": Kaynak 1E1_KAVSAK_TARGET polyline bulunamadı (" + sourceTargetHandle + ").");
                return;
            }

            // The keys used from this data are START_EDGE_HANDLE and END_EDGE_HANDLE here, and
            // EXTENSION_LENGTH later in DetermineSurfaceFollowDistances; a missing key only turns
            // off the step that needs it.
            Dictionary<string, string> targetData = AutomaticIntersectionFilletService.ReadTargetXData(sourceTarget);
            Point3d targetStart = sourceTarget.StartPoint;
            Point3d targetEnd = sourceTarget.EndPoint;

            Vector3d targetStartDirection;
            Vector3d targetEndDirection;
            // These polyline end tangents are the fallback directions. They are needed even when
            // edge directions exist, because a failure here stops the fillet before the edges are
            // looked at.
            if (!TryGetEndpointDirection(sourceTarget, true, out targetStartDirection) ||
                !TryGetEndpointDirection(sourceTarget, false, out targetEndDirection))
            {
                result.SkippedCount++;
                result.AddMessage(filletAlignment.Name + ": Hedef polyline uç doğrultuları hesaplanamadı.");
                return;
            }

            string startEdgeHandle;
            targetData.TryGetValue("START_EDGE_HANDLE", out startEdgeHandle);
            string endEdgeHandle;
            targetData.TryGetValue("END_EDGE_HANDLE", out endEdgeHandle);

            Vector3d sourceEdgeDirection;
            // When the edge named in the target data can be opened, its tangent at the point
            // nearest the polyline end replaces the polyline's own end direction. Which way the
            // tangent points does not matter, because the angle test later ignores direction.
            if (TryGetSourceEdgeDirection(tr, startEdgeHandle, targetStart, out sourceEdgeDirection))
            {
                targetStartDirection = sourceEdgeDirection;
            }

            if (TryGetSourceEdgeDirection(tr, endEdgeHandle, targetEnd, out sourceEdgeDirection))
            {
                targetEndDirection = sourceEdgeDirection;
            }

            // The returned list is sorted by ascending score, so the first entry is the best
            // surface for this end on its own.
            List<EndpointSurfaceMatch> startMatches = FindEndpointMatches(
                tr,
                targetStart,
                targetStartDirection,
                roadCandidates,
                options);

            // The end search runs only after the start has at least one match, so a fillet that
            // fails at both ends is counted only under NoStartSurfaceCount.
            if (startMatches.Count == 0)
            {
                result.NoStartSurfaceCount++;
                result.AddMessage(filletAlignment.Name + ": Başlangıç noktasını kapsayan uygun koridor ilk yüzeyi bulunamadı.");
                return;
            }

            List<EndpointSurfaceMatch> endMatches = FindEndpointMatches(
                tr,
                targetEnd,
                targetEndDirection,
                roadCandidates,
                options);

            if (endMatches.Count == 0)
            {
                result.NoEndSurfaceCount++;
                result.AddMessage(filletAlignment.Name + ": Bitiş noktasını kapsayan uygun koridor ilk yüzeyi bulunamadı.");
                return;
            }

            EndpointSurfaceMatch startMatch;
            EndpointSurfaceMatch endMatch;
            bool sameRoadFallback;
            // Picks one start match and one end match by the lowest combined score, favouring two
            // different road alignments when the options ask for it.
            SelectBestMatchPair(
                startMatches,
                endMatches,
                options.PreferDifferentRoadAlignments,
                out startMatch,
                out endMatch,
                out sameRoadFallback);

            if (startMatch == null || endMatch == null)
            {
                result.SkippedCount++;
                result.AddMessage(filletAlignment.Name + ": Başlangıç-bitiş yüzey çifti seçilemedi.");
                return;
            }

            // A same-road pair is only reported; the profile is still built from it.
            if (sameRoadFallback)
            {
                result.SameRoadFallbackCount++;
                result.AddMessage(filletAlignment.Name + ": İki uç için farklı yol bulunamadı; aynı yol eşleşmesi kullanıldı.");
            }

            double startStation = filletAlignment.StartingStation;
            double endStation = filletAlignment.EndingStation;
            // An alignment whose station span is zero or negative cannot hold a profile, and
            // DistanceToAlignmentStation would map every point to the same station.
            if (endStation - startStation <= GeometryTolerance)
            {
                result.SkippedCount++;
                result.AddMessage(filletAlignment.Name + ": Güzergah uzunluğu geçersiz.");
                return;
            }

            // Returns null when a surface cannot be reopened, the polyline has no length, or
            // either end yields no sampled point; each of these lands in the skip branch below.
            FilletCompositeProfileDefinition profileDefinition = BuildCompositeProfileDefinition(
                tr,
                filletAlignment,
                sourceTarget,
                targetData,
                startMatch,
                endMatch,
                options);

            if (profileDefinition == null || profileDefinition.Points.Count < 2)
            {
                result.SkippedCount++;
                result.AddMessage(filletAlignment.Name + ": Yüzey kırıklarını kullanan birleşik profil üretilemedi.");
                return;
            }

            // The match elevations first came from the endpoint probe. Here they are replaced by
            // the elevations of the first and last composite points, so the XData written below
            // records the ends of the profile actually built.
            startMatch.Elevation = profileDefinition.Points[0].Elevation;
            endMatch.Elevation = profileDefinition.Points[profileDefinition.Points.Count - 1].Elevation;
            // These counters add up over all fillets in the run. The start and end counts come
            // before the merge, so together they can exceed the composite count when stations
            // coincide.
            result.StartSurfaceBreakPointCount += profileDefinition.StartSurfacePointCount;
            result.EndSurfaceBreakPointCount += profileDefinition.EndSurfacePointCount;
            result.CompositeProfilePointCount += profileDefinition.Points.Count;

            // Only a profile tagged with the fillet profile role counts as generated; other
            // profiles on the same alignment are left alone.
            Profile existingProfile = FindGeneratedProfile(tr, filletAlignment);
            bool profileChanged = true;
            string profileName;

            if (existingProfile != null)
            {
                Profile existingProfileForWrite = existingProfile;
                profileName = existingProfileForWrite.Name;
                Dictionary<string, string> oldValues = ReadXData(existingProfileForWrite, FilletProfileRegAppName);

                bool sameSignature;
                string oldSignature;
                sameSignature = oldValues.TryGetValue("PROFILE_SIGNATURE", out oldSignature)
                                && string.Equals(oldSignature, profileDefinition.Signature, StringComparison.OrdinalIgnoreCase);
                // The tangents are rebuilt unless the stored signature and both stored surface
                // handles all match. A missing key fails its comparison, so a profile with
                // incomplete XData is always rebuilt.
                profileChanged = !(sameSignature
                                    && SameObjectIdText(oldValues, "START_SURFACE_HANDLE", startMatch.SurfaceHandle)
                                    && SameObjectIdText(oldValues, "END_SURFACE_HANDLE", endMatch.SurfaceHandle));

                if (profileChanged)
                {
                    ReplaceProfileWithTangents(existingProfileForWrite, profileDefinition.Points, options.MinimumProfileSegmentLength);
                    result.UpdatedCount++;
                }
                else
                {
                    result.ExistingUnchangedCount++;
                }
            }
            else
            {
                string sourceHandle = string.IsNullOrWhiteSpace(sourceTargetHandle)
                    ? filletAlignment.Handle.ToString()
                    : sourceTargetHandle;

                // For example, a prefix of FP_ and a source handle of 2A3F ask for FP_2A3F; if
                // that name is taken, GetUniqueName gives FP_2A3F_2, then FP_2A3F_3, and so on.
                string requestedName = options.ProfileNamePrefix + sourceHandle;
                profileName = GetUniqueName(requestedName, existingProfileNames);

                // The new profile goes on the fillet alignment's layer, with the style and label
                // set taken from the options, which ValidateOptions has already checked are not
                // null.
                ObjectId profileId = Profile.CreateByLayout(
                    profileName,
                    filletAlignment.ObjectId,
                    filletAlignment.LayerId,
                    options.ProfileStyleId,
                    options.ProfileLabelSetId);

                existingProfile = tr.GetObject(profileId, OpenMode.ForWrite, false) as Profile;
                if (existingProfile == null)
                    throw new InvalidOperationException("Oluşturulan profil okunamadı.");

                ReplaceProfileWithTangents(existingProfile, profileDefinition.Points, options.MinimumProfileSegmentLength);
                // The name is added to the shared set so a later fillet in the same run cannot be
                // given it.
                existingProfileNames.Add(profileName);
                result.CreatedCount++;
            }

            // Both XData blocks are rewritten even when the profile itself was left unchanged, so
            // names, handles and stations stored on the two objects follow the current matches.
            WriteProfileXData(existingProfile, filletAlignment, sourceTarget, startMatch, endMatch, startStation, endStation, profileDefinition);
            UpdateFilletAlignmentXData(filletAlignment, alignmentData, existingProfile, startMatch, endMatch, profileDefinition);
            filletAlignment.Update();

            result.AddMapping(filletAlignment.Name, profileName, startMatch, endMatch);
        }

        /// <summary>
        /// Produces one candidate for each baseline of each corridor that has a surface that opens.
        /// Every baseline in a corridor is paired with that corridor's first openable surface, so
        /// baselines of one corridor share a surface. Corridors with no such surface add a message
        /// and no candidates.
        /// </summary>
        private List<RoadSurfaceCandidate> BuildRoadSurfaceCandidates(Transaction tr, FilletLinearProfileResult result)
        {
            List<RoadSurfaceCandidate> candidates = new List<RoadSurfaceCandidate>();

            foreach (ObjectId corridorId in _civilDocument.CorridorCollection)
            {
                Corridor corridor = tr.GetObject(corridorId, OpenMode.ForRead, false) as Corridor;
                if (corridor == null)
                    continue;

                result.CorridorCount++;

                Surface firstSurface;
                string corridorSurfaceName;
                if (!TryGetFirstUsableCorridorSurface(tr, corridor, out firstSurface, out corridorSurfaceName))
                {
                    result.AddMessage(corridor.Name + ": Koridorda kullanılabilir canlı bir yüzey bulunamadı. Silinmiş/eski CorridorSurface kayıtları otomatik atlandı.");
                    continue;
                }

                result.UsableFirstSurfaceCount++;

                // A baseline whose alignment carries the fillet role is left out, so a fillet
                // alignment used as a corridor baseline can never be matched as a road at its own
                // ends.
                foreach (Baseline baseline in corridor.Baselines)
                {
                    if (baseline == null || baseline.AlignmentId.IsNull)
                        continue;

                    Alignment roadAlignment = tr.GetObject(baseline.AlignmentId, OpenMode.ForRead, false) as Alignment;
                    if (roadAlignment == null)
                        continue;

                    Dictionary<string, string> alignmentData = ReadXData(roadAlignment, FilletAlignmentRegAppName);
                    string role;
                    if (alignmentData.TryGetValue("ROLE", out role) &&
                        string.Equals(role, FilletAlignmentRole, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The Baseline object is kept so FindEndpointMatches can read its station
                    // range and direction without looking it up again.
                    candidates.Add(new RoadSurfaceCandidate
                    {
                        CorridorId = corridorId,
                        CorridorHandle = corridor.Handle.ToString(),
                        CorridorName = corridor.Name,
                        Baseline = baseline,
                        BaselineName = baseline.Name,
                        RoadAlignmentId = roadAlignment.ObjectId,
                        RoadAlignmentHandle = roadAlignment.Handle.ToString(),
                        RoadAlignmentName = roadAlignment.Name,
                        SurfaceId = firstSurface.ObjectId,
                        SurfaceHandle = firstSurface.Handle.ToString(),
                        SurfaceName = firstSurface.Name,
                        CorridorSurfaceName = corridorSurfaceName,
                        Surface = firstSurface
                    });
                }
            }

            return candidates;
        }

        /// <summary>
        /// A candidate becomes a match only when the endpoint projects onto its road alignment
        /// inside the baseline station range, the road direction there is within the allowed angle
        /// of the endpoint direction, and its surface can be read at the endpoint or at a short
        /// sideways offset from it. Any exception on the way drops that candidate and does not stop
        /// the search.
        /// </summary>
        private List<EndpointSurfaceMatch> FindEndpointMatches(
            Transaction tr,
            Point3d endpoint,
            Vector3d endpointDirection,
            IList<RoadSurfaceCandidate> roadCandidates,
            FilletLinearProfileOptions options)
        {
            List<EndpointSurfaceMatch> matches = new List<EndpointSurfaceMatch>();
            // A direction with no horizontal part cannot be compared with a road direction, so no
            // candidate can match.
            Vector3d normalizedDirection = FlattenAndNormalize(endpointDirection);

            if (normalizedDirection.Length <= GeometryTolerance)
                return matches;

            foreach (RoadSurfaceCandidate candidate in roadCandidates)
            {
                Alignment roadAlignment = null;
                try
                {
                    roadAlignment = tr.GetObject(candidate.RoadAlignmentId, OpenMode.ForRead, false) as Alignment;
                }
                catch
                {
                    continue;
                }

                if (roadAlignment == null)
                    continue;

                double station = 0.0;
                double offset = 0.0;
                try
                {
                    // MaximumBaselineOffset is passed as the tolerance argument of StationOffset;
                    // a call that throws for this point drops the candidate.
                    roadAlignment.StationOffset(endpoint.X, endpoint.Y, options.MaximumBaselineOffset, ref station, ref offset);
                }
                catch
                {
                    continue;
                }

                // The baseline can cover only part of its alignment, so the projected station has
                // to fall within the baseline's own range, give or take 0.01.
                if (station < candidate.Baseline.StartStation - 0.01 ||
                    station > candidate.Baseline.EndStation + 0.01)
                {
                    continue;
                }

                Vector3d roadDirection;
                try
                {
                    roadDirection = FlattenAndNormalize(candidate.Baseline.GetDirectionAtStation(station));
                }
                catch
                {
                    continue;
                }

                if (roadDirection.Length <= GeometryTolerance)
                    continue;

                // The angle ignores direction: a fillet end heading east and a road heading west
                // give 0 degrees, which is why the limit must be below 90.
                double directionDifference = AcuteAngleDegrees(normalizedDirection, roadDirection);
                if (directionDifference > options.MaximumDirectionDifferenceDegrees)
                    continue;

                Surface surface;
                // The surface is opened again for each candidate, since the stored id can refer to
                // an object that no longer opens; such a road is passed over.
                if (!TryOpenLiveSurface(tr, candidate.SurfaceId, out surface))
                {
                    // CorridorSurface kaydı duruyor olsa bile surface nesnesi açılamıyorsa bu yolu atla.
                    continue;
                }

                double elevation;
                Point3d sampledPoint;
                double usedProbeDistance;
                if (!TryFindSurfaceElevation(
                        surface,
                        endpoint,
                        normalizedDirection,
                        options.SurfaceBoundaryProbeDistance,
                        out elevation,
                        out sampledPoint,
                        out usedProbeDistance))
                {
                    continue;
                }

                // Lower is better. For example, a 2 degree angle, a 5 unit offset and a 0.05 probe
                // give 2×10 + 5×0.02 + 0.05×20 = 21.1, so angle and probe distance outweigh the
                // offset from the road centreline.
                double score = directionDifference * 10.0
                             + Math.Abs(offset) * 0.02
                             + usedProbeDistance * 20.0;

                matches.Add(new EndpointSurfaceMatch
                {
                    CorridorId = candidate.CorridorId,
                    CorridorHandle = candidate.CorridorHandle,
                    CorridorName = candidate.CorridorName,
                    BaselineName = candidate.BaselineName,
                    RoadAlignmentId = candidate.RoadAlignmentId,
                    RoadAlignmentHandle = candidate.RoadAlignmentHandle,
                    RoadAlignmentName = candidate.RoadAlignmentName,
                    SurfaceId = candidate.SurfaceId,
                    SurfaceHandle = candidate.SurfaceHandle,
                    SurfaceName = candidate.SurfaceName,
                    CorridorSurfaceName = candidate.CorridorSurfaceName,
                    StationOnRoadAlignment = station,
                    OffsetFromRoadAlignment = offset,
                    DirectionDifferenceDegrees = directionDifference,
                    Elevation = elevation,
                    SampledPoint = sampledPoint,
                    ProbeDistance = usedProbeDistance,
                    Score = score
                });
            }

            // OrderBy is a stable sort, so candidates with equal scores keep the order in which
            // they were built.
            return matches.OrderBy(delegate(EndpointSurfaceMatch match) { return match.Score; }).ToList();
        }

        /// <summary>
        /// Tries every pairing of a start match with an end match and scores each pair as the sum
        /// of the two scores. Because only a strictly lower score replaces the current best, the
        /// first pair met with a given score is kept, and the inputs are sorted by score.
        /// </summary>
        private static void SelectBestMatchPair(
            IList<EndpointSurfaceMatch> startMatches,
            IList<EndpointSurfaceMatch> endMatches,
            bool preferDifferentRoadAlignments,
            out EndpointSurfaceMatch startMatch,
            out EndpointSurfaceMatch endMatch,
            out bool sameRoadFallback)
        {
            startMatch = null;
            endMatch = null;
            sameRoadFallback = false;

            double bestDifferentScore = double.MaxValue;
            double bestAnyScore = double.MaxValue;
            EndpointSurfaceMatch bestDifferentStart = null;
            EndpointSurfaceMatch bestDifferentEnd = null;
            EndpointSurfaceMatch bestAnyStart = null;
            EndpointSurfaceMatch bestAnyEnd = null;

            foreach (EndpointSurfaceMatch start in startMatches)
            {
                foreach (EndpointSurfaceMatch end in endMatches)
                {
                    double pairScore = start.Score + end.Score;

                    if (pairScore < bestAnyScore)
                    {
                        bestAnyScore = pairScore;
                        bestAnyStart = start;
                        bestAnyEnd = end;
                    }

                    if (start.RoadAlignmentId != end.RoadAlignmentId && pairScore < bestDifferentScore)
                    {
                        bestDifferentScore = pairScore;
                        bestDifferentStart = start;
                        bestDifferentEnd = end;
                    }
                }
            }

            // The different-road pair is used only when the option asks for it and such a pair
            // exists. Otherwise the best pair of any kind is used, and the flag is set whenever
            // that pair shares a road alignment, including when the option is off.
            if (preferDifferentRoadAlignments && bestDifferentStart != null && bestDifferentEnd != null)
            {
                startMatch = bestDifferentStart;
                endMatch = bestDifferentEnd;
            }
            else
            {
                startMatch = bestAnyStart;
                endMatch = bestAnyEnd;
                sameRoadFallback = startMatch != null && endMatch != null && startMatch.RoadAlignmentId == endMatch.RoadAlignmentId;
            }
        }

        /// <summary>
        /// Tries the endpoint first, then points on either side of it along the horizontal
        /// perpendicular, nearest offsets first, and stops at the first readable elevation. With a
        /// maximum of 0.12 the order is 0, +0.01, −0.01, +0.03, −0.03, +0.05, −0.05, +0.10, −0.10,
        /// +0.12, −0.12.
        /// </summary>
        private static bool TryFindSurfaceElevation(
            Surface surface,
            Point3d endpoint,
            Vector3d tangent,
            double maximumProbeDistance,
            out double elevation,
            out Point3d sampledPoint,
            out double usedProbeDistance)
        {
            elevation = 0.0;
            sampledPoint = endpoint;
            usedProbeDistance = 0.0;

            Vector3d normalizedTangent = FlattenAndNormalize(tangent);
            if (normalizedTangent.Length <= GeometryTolerance)
                return false;

            // The tangent turned 90 degrees counter-clockwise in the XY plane, so the probes step
            // sideways across the road edge and never along the fillet.
            Vector3d normal = new Vector3d(-normalizedTangent.Y, normalizedTangent.X, 0.0);
            List<double> distances = BuildProbeDistances(maximumProbeDistance);

            foreach (double distance in distances)
            {
                // The zero distance is read once at the endpoint itself, because stepping plus and
                // minus by zero would read the same point again.
                if (distance <= GeometryTolerance)
                {
                    if (TryReadSurfaceElevation(surface, endpoint, out elevation))
                    {
                        sampledPoint = endpoint;
                        usedProbeDistance = 0.0;
                        return true;
                    }

                    continue;
                }

                Point3d plus = endpoint + normal * distance;
                if (TryReadSurfaceElevation(surface, plus, out elevation))
                {
                    sampledPoint = plus;
                    usedProbeDistance = distance;
                    return true;
                }

                Point3d minus = endpoint - normal * distance;
                if (TryReadSurfaceElevation(surface, minus, out elevation))
                {
                    sampledPoint = minus;
                    usedProbeDistance = distance;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Always starts with 0, then adds each preset step that does not exceed the maximum, and
        /// finally the maximum itself if it is positive and not already present. A maximum of 0.12
        /// gives 0, 0.01, 0.03, 0.05, 0.10, 0.12; a maximum of 0 gives only 0; a maximum of 0.5
        /// gives all seven presets and then 0.5.
        /// </summary>
        private static List<double> BuildProbeDistances(double maximumDistance)
        {
            List<double> distances = new List<double> { 0.0 };
            double[] preferred = { 0.01, 0.03, 0.05, 0.10, 0.15, 0.20, 0.25 };

            foreach (double item in preferred)
            {
                if (item <= maximumDistance + GeometryTolerance && !ContainsNear(distances, item))
                    distances.Add(item);
            }

            if (maximumDistance > GeometryTolerance && !ContainsNear(distances, maximumDistance))
                distances.Add(maximumDistance);

            // Ascending order makes the search try the nearest offsets first.
            distances.Sort();
            return distances;
        }

        /// <summary>
        /// Compares within GeometryTolerance, so a maximum equal to a preset step within rounding
        /// is not added a second time.
        /// </summary>
        private static bool ContainsNear(IList<double> values, double value)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (Math.Abs(values[i] - value) <= GeometryTolerance)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reports failure when the call throws or when it returns NaN or an infinite value; the
        /// elevation out value is then not meant to be used.
        /// </summary>
        private static bool TryReadSurfaceElevation(Surface surface, Point3d point, out double elevation)
        {
            elevation = 0.0;

            try
            {
                // Lineer profil bağlantı çizgisi için burada seçilen yüzeyi read-only noktada okumak yeterlidir.
                elevation = surface.FindElevationAtXY(point.X, point.Y);
                return !double.IsNaN(elevation) && !double.IsInfinity(elevation);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The derivative is taken at the polyline's start or end point and flattened to XY. The
        /// out value is set to the X axis first, so it holds that even when the method returns
        /// false.
        /// </summary>
        private static bool TryGetEndpointDirection(Polyline polyline, bool atStart, out Vector3d direction)
        {
            direction = Vector3d.XAxis;

            try
            {
                Point3d endpoint = atStart ? polyline.StartPoint : polyline.EndPoint;

                Vector3d raw = polyline.GetFirstDerivative(endpoint);
                raw = FlattenAndNormalize(raw);
                if (raw.Length <= GeometryTolerance)
                    return false;

                direction = raw;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without throwing for a blank handle, a handle that does not resolve, an
        /// object that fails to open or is not a curve, or a tangent with no horizontal part.
        /// </summary>
        private bool TryGetSourceEdgeDirection(
            Transaction tr,
            string edgeHandle,
            Point3d endpoint,
            out Vector3d direction)
        {
            direction = Vector3d.XAxis;
            if (string.IsNullOrWhiteSpace(edgeHandle))
                return false;

            ObjectId edgeId = GetObjectIdFromHandle(edgeHandle);
            if (edgeId.IsNull)
                return false;

            Curve edge = null;
            try
            {
                edge = tr.GetObject(edgeId, OpenMode.ForRead, false) as Curve;
            }
            catch
            {
                return false;
            }

            if (edge == null)
                return false;

            try
            {
                // The curve is not extended, so an endpoint lying beyond the edge uses the tangent
                // at the edge's nearest end.
                Point3d closest = edge.GetClosestPointTo(endpoint, false);
                Vector3d raw = edge.GetFirstDerivative(closest);
                raw = FlattenAndNormalize(raw);
                if (raw.Length <= GeometryTolerance)
                    return false;

                direction = raw;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each profile of the alignment is opened for write, and the first one whose profile XData
        /// has the fillet linear profile role is returned. A profile that fails to open is skipped
        /// and the search continues.
        /// </summary>
        private Profile FindGeneratedProfile(Transaction tr, Alignment filletAlignment)
        {
            ObjectIdCollection profileIds = filletAlignment.GetProfileIds();

            foreach (ObjectId profileId in profileIds)
            {
                Profile profile = null;
                try
                {
                    profile = tr.GetObject(profileId, OpenMode.ForWrite, false) as Profile;
                }
                catch
                {
                    continue;
                }

                if (profile == null)
                    continue;

                Dictionary<string, string> data = ReadXData(profile, FilletProfileRegAppName);
                string role;
                if (data.TryGetValue("ROLE", out role) &&
                    string.Equals(role, FilletProfileRole, StringComparison.OrdinalIgnoreCase))
                {
                    return profile;
                }
            }

            return null;
        }

        /// <summary>
        /// Works on distances along the source polyline. The start surface is sampled from 0 to
        /// where following it ends, and the end surface from where following it starts to the full
        /// length. Both sets are merged by station, converted to alignment stations and hashed into
        /// a signature. Returns null when either surface cannot be reopened, the polyline has no
        /// length, either range yields no point, or fewer than two points remain.
        /// </summary>
        private FilletCompositeProfileDefinition BuildCompositeProfileDefinition(
            Transaction tr,
            Alignment filletAlignment,
            Polyline sourceTarget,
            IDictionary<string, string> targetData,
            EndpointSurfaceMatch startMatch,
            EndpointSurfaceMatch endMatch,
            FilletLinearProfileOptions options)
        {
            Surface startSurface;
            Surface endSurface;
            if (!TryOpenLiveSurface(tr, startMatch.SurfaceId, out startSurface) ||
                !TryOpenLiveSurface(tr, endMatch.SurfaceId, out endSurface))
            {
                return null;
            }

            double sourceLength = sourceTarget.Length;
            if (sourceLength <= GeometryTolerance)
                return null;

            double startFollowEnd;
            double endFollowStart;
            DetermineSurfaceFollowDistances(
                tr,
                sourceTarget,
                targetData,
                options.SourceEdgeCoincidenceTolerance,
                out startFollowEnd,
                out endFollowStart);

            // Both distances are clamped to the polyline. When they are closer than the minimum
            // segment length, they are spread evenly around their midpoint. For example, with
            // length 30, start end 14.9, end start 15.0 and a minimum of 0.5, the test 14.9 > 14.5
            // holds, the centre is 14.95, and the new bounds are 14.7 and 15.2.
            startFollowEnd = Clamp(startFollowEnd, 0.0, sourceLength);
            endFollowStart = Clamp(endFollowStart, 0.0, sourceLength);

            if (startFollowEnd > endFollowStart - options.MinimumProfileSegmentLength)
            {
                double center = (startFollowEnd + endFollowStart) * 0.5;
                startFollowEnd = Math.Max(0.0, center - options.MinimumProfileSegmentLength * 0.5);
                endFollowStart = Math.Min(sourceLength, center + options.MinimumProfileSegmentLength * 0.5);
            }

            // The start range may fall back to the probe elevation at its first point (distance
            // 0), and the end range may do so at its last point (full length), so the two profile
            // ends exist even where the surfaces do not reach the polyline ends.
            List<FilletProfilePoint> startPoints = SampleSurfaceProfileRange(
                startSurface,
                sourceTarget,
                filletAlignment,
                0.0,
                startFollowEnd,
                true,
                startMatch.Elevation);

            List<FilletProfilePoint> endPoints = SampleSurfaceProfileRange(
                endSurface,
                sourceTarget,
                filletAlignment,
                endFollowStart,
                sourceLength,
                false,
                endMatch.Elevation);

            if (startPoints.Count == 0 || endPoints.Count == 0)
                return null;

            // End points are added after start points, so where both give a point within 0.00001
            // station of each other, the end surface's elevation wins.
            List<FilletProfilePoint> combined = new List<FilletProfilePoint>();
            foreach (FilletProfilePoint point in startPoints)
                AddOrReplaceProfilePoint(combined, point);

            foreach (FilletProfilePoint point in endPoints)
                AddOrReplaceProfilePoint(combined, point);

            combined = combined.OrderBy(delegate(FilletProfilePoint point) { return point.Station; }).ToList();
            if (combined.Count < 2)
                return null;

            FilletCompositeProfileDefinition definition = new FilletCompositeProfileDefinition();
            definition.Points = combined;
            definition.StartSurfacePointCount = startPoints.Count;
            definition.EndSurfacePointCount = endPoints.Count;
            // These two stations record where each surface stops being followed; between them the
            // profile is the straight bridge.
            definition.StartSurfaceEndStation = DistanceToAlignmentStation(sourceTarget, filletAlignment, startFollowEnd);
            definition.EndSurfaceStartStation = DistanceToAlignmentStation(sourceTarget, filletAlignment, endFollowStart);
            definition.Signature = BuildProfileSignature(definition.Points);
            return definition;
        }

        /// <summary>
        /// Decides how far from each end the profile follows a surface, trying in turn: a stored
        /// EXTENSION_LENGTH, the stretch of polyline lying on the recorded edge, the second and
        /// second-to-last vertices, and finally 20 and 80 percent of the length. For example, with
        /// length 40, an EXTENSION_LENGTH of 8 gives 8 and 32, while 25 is refused because 50 is
        /// not below 40.
        /// </summary>
        private void DetermineSurfaceFollowDistances(
            Transaction tr,
            Polyline sourceTarget,
            IDictionary<string, string> targetData,
            double coincidenceTolerance,
            out double startFollowEndDistance,
            out double endFollowStartDistance)
        {
            double sourceLength = sourceTarget.Length;
            startFollowEndDistance = 0.0;
            endFollowStartDistance = sourceLength;

            double storedExtensionLength;
            // The stored length is used only if it is positive and both ends together still leave
            // a middle part; in that case no edge or vertex logic runs.
            if (TryReadDouble(targetData, "EXTENSION_LENGTH", out storedExtensionLength) &&
                storedExtensionLength > GeometryTolerance &&
                storedExtensionLength * 2.0 < sourceLength - GeometryTolerance)
            {
                startFollowEndDistance = storedExtensionLength;
                endFollowStartDistance = sourceLength - storedExtensionLength;
                return;
            }

            string startEdgeHandle;
            targetData.TryGetValue("START_EDGE_HANDLE", out startEdgeHandle);
            string endEdgeHandle;
            targetData.TryGetValue("END_EDGE_HANDLE", out endEdgeHandle);

            // Both calls run and set their out values even on failure, but the fallbacks below
            // overwrite any end that was not found.
            bool startFound = TryFindCoincidentTransitionDistance(tr, sourceTarget, startEdgeHandle, true, coincidenceTolerance, out startFollowEndDistance);
            bool endFound = TryFindCoincidentTransitionDistance(tr, sourceTarget, endEdgeHandle, false, coincidenceTolerance, out endFollowStartDistance);

            // Vertex parameter 1 is the second vertex, so following the start surface stops at the
            // first bend after the start. At least three vertices are needed so this vertex is not
            // also the last one.
            if (!startFound && sourceTarget.NumberOfVertices >= 3)
            {
                try
                {
                    startFollowEndDistance = sourceTarget.GetDistanceAtParameter(1.0);
                    startFound = true;
                }
                catch
                {
                }
            }

            if (!endFound && sourceTarget.NumberOfVertices >= 3)
            {
                try
                {
                    // For an open polyline with 5 vertices this is parameter 3, the second-to-last
                    // vertex, matching the start-side rule from the other end.
                    double lastButOne = sourceTarget.NumberOfVertices - 2.0;
                    endFollowStartDistance = sourceTarget.GetDistanceAtParameter(lastButOne);
                    endFound = true;
                }
                catch
                {
                }
            }

            // Last fallback: with length 50 the start surface is followed up to 10 and the end
            // surface from 40.
            if (!startFound)
            {
                startFollowEndDistance = Math.Min(sourceLength * 0.20, sourceLength * 0.5);
            }

            if (!endFound)
            {
                endFollowStartDistance = Math.Max(sourceLength * 0.80, sourceLength * 0.5);
            }
        }

        /// <summary>
        /// Walks segments from the chosen end for as long as each one lies on the edge curve within
        /// the tolerance, and returns the distance at the first vertex beyond that run. For
        /// example, if segments 0 and 1 lie on the edge and segment 2 does not, the start-side
        /// result is the distance at vertex 2. Returns false when the first segment checked is not
        /// on the edge.
        /// </summary>
        private bool TryFindCoincidentTransitionDistance(
            Transaction tr,
            Polyline target,
            string edgeHandle,
            bool fromStart,
            double tolerance,
            out double transitionDistance)
        {
            transitionDistance = fromStart ? 0.0 : target.Length;

            if (string.IsNullOrWhiteSpace(edgeHandle))
                return false;

            ObjectId edgeId = GetObjectIdFromHandle(edgeHandle);
            if (edgeId.IsNull)
                return false;

            // Unlike the handle checks above, opening the edge is not wrapped in a try, so an
            // exception here reaches the per-alignment catch in CreateOrUpdateProfiles and is
            // counted as a failure.
            Curve edge = tr.GetObject(edgeId, OpenMode.ForRead, false) as Curve;
            if (edge == null)
                return false;

            // A closed polyline has one more segment, the one from the last vertex back to the
            // first.
            int segmentCount = target.Closed ? target.NumberOfVertices : target.NumberOfVertices - 1;
            if (segmentCount <= 0)
                return false;

            bool found = false;

            if (fromStart)
            {
                int firstUsefulVertex = 0;
                for (int segment = 0; segment < segmentCount; segment++)
                {
                    if (!IsPolylineSegmentOnCurve(target, segment, edge, tolerance))
                        break;

                    found = true;
                    firstUsefulVertex = segment + 1;
                }

                if (found)
                    transitionDistance = target.GetDistanceAtParameter(firstUsefulVertex);
            }
            else
            {
                // From the end, a polyline with 6 vertices has segments 4 down to 0. If segment 4
                // lies on the edge and segment 3 does not, the result is vertex 4, the start of
                // the last segment.
                int lastUsefulVertex = target.NumberOfVertices - 1;
                for (int segment = segmentCount - 1; segment >= 0; segment--)
                {
                    if (!IsPolylineSegmentOnCurve(target, segment, edge, tolerance))
                        break;

                    found = true;
                    lastUsefulVertex = segment;
                }

                if (found)
                    transitionDistance = target.GetDistanceAtParameter(lastUsefulVertex);
            }

            return found;
        }

        /// <summary>
        /// A segment counts as lying on the curve only if all five points, at 0, ¼, ½, ¾ and 1 of
        /// its parameter span, are within the tolerance of the curve. Any exception counts as not
        /// lying on it.
        /// </summary>
        private static bool IsPolylineSegmentOnCurve(Polyline target, int segmentIndex, Curve edge, double tolerance)
        {
            double[] shares = { 0.0, 0.25, 0.50, 0.75, 1.0 };
            foreach (double share in shares)
            {
                double parameter = segmentIndex + share;
                Point3d point;
                try
                {
                    point = target.GetPointAtParameter(parameter);
                }
                catch
                {
                    return false;
                }

                Point3d closest;
                try
                {
                    closest = edge.GetClosestPointTo(point, false);
                }
                catch
                {
                    return false;
                }

                if (point.DistanceTo(closest) > tolerance)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Collects station and elevation points for one distance range. It adds the range start,
        /// the surface's SampleElevations points that project inside the range (only for TIN
        /// surfaces), every polyline vertex inside the range, and the range end, then sorts them by
        /// station. The fallback elevation applies to the range start when useStartFallback is true
        /// and to the range end otherwise; vertices never use it.
        /// </summary>
        private static List<FilletProfilePoint> SampleSurfaceProfileRange(
            Surface surface,
            Polyline sourceTarget,
            Alignment filletAlignment,
            double startDistance,
            double endDistance,
            bool useStartFallback,
            double fallbackElevation)
        {
            List<FilletProfilePoint> points = new List<FilletProfilePoint>();
            double sourceLength = sourceTarget.Length;
            startDistance = Clamp(startDistance, 0.0, sourceLength);
            endDistance = Clamp(endDistance, 0.0, sourceLength);

            // Swapping keeps the range valid if a caller passes the bounds in reverse order.
            if (endDistance < startDistance)
            {
                double swap = startDistance;
                startDistance = endDistance;
                endDistance = swap;
            }

            AddSurfacePointAtDistance(points, surface, sourceTarget, filletAlignment, startDistance, useStartFallback, fallbackElevation);

            Point3dCollection elevations = null;
            // Surfaces that are not TIN surfaces get no sampled points, so their ranges rely on
            // the two bounds and the vertices.
            TinSurface tinSurface = surface as TinSurface;
            if (tinSurface != null)
            {
                try
                {
                    elevations = tinSurface.SampleElevations(sourceTarget.ObjectId);
                }
                catch
                {
                    elevations = null;
                }
            }

            if (elevations != null)
            {
                foreach (Point3d sample in elevations)
                {
                    double distance;
                    // Each sampled point is placed by projecting it onto the polyline in plan; its
                    // Z is used only as the elevation and plays no part in the placement.
                    if (!TryGetDistanceAlongPolyline(sourceTarget, sample, out distance))
                        continue;

                    if (distance < startDistance - GeometryTolerance || distance > endDistance + GeometryTolerance)
                        continue;

                    AddOrReplaceProfilePoint(points, new FilletProfilePoint
                    {
                        Station = DistanceToAlignmentStation(sourceTarget, filletAlignment, distance),
                        Elevation = sample.Z
                    });
                }
            }

            for (int i = 0; i < sourceTarget.NumberOfVertices; i++)
            {
                double distance;
                try
                {
                    distance = sourceTarget.GetDistanceAtParameter(i);
                }
                catch
                {
                    continue;
                }

                if (distance < startDistance - GeometryTolerance || distance > endDistance + GeometryTolerance)
                    continue;

                // A vertex the surface cannot be read at is dropped, not given the fallback
                // elevation.
                AddSurfacePointAtDistance(points, surface, sourceTarget, filletAlignment, distance, false, 0.0);
            }

            AddSurfacePointAtDistance(points, surface, sourceTarget, filletAlignment, endDistance, !useStartFallback, fallbackElevation);
            points = points.OrderBy(delegate(FilletProfilePoint point) { return point.Station; }).ToList();
            return points;
        }

        /// <summary>
        /// Reads the surface at a point along the polyline and adds it by station. When the surface
        /// cannot be read there, the point is dropped unless a fallback is allowed, in which case
        /// the fallback elevation is used; a distance the polyline cannot resolve adds nothing.
        /// </summary>
        private static void AddSurfacePointAtDistance(
            IList<FilletProfilePoint> points,
            Surface surface,
            Polyline sourceTarget,
            Alignment filletAlignment,
            double distance,
            bool allowFallback,
            double fallbackElevation)
        {
            Point3d sampled;
            try
            {
                sampled = sourceTarget.GetPointAtDist(distance);
            }
            catch
            {
                return;
            }

            double elevation;
            if (!TryReadSurfaceElevation(surface, sampled, out elevation))
            {
                if (!allowFallback)
                    return;

                elevation = fallbackElevation;
            }

            AddOrReplaceProfilePoint(points, new FilletProfilePoint
            {
                Station = DistanceToAlignmentStation(sourceTarget, filletAlignment, distance),
                Elevation = elevation
            });
        }

        /// <summary>
        /// Snaps the point onto the polyline without extending it and returns the path distance to
        /// that spot; any exception or a non-finite distance gives false.
        /// </summary>
        private static bool TryGetDistanceAlongPolyline(Polyline polyline, Point3d point, out double distance)
        {
            distance = 0.0;

            try
            {
                Point3d closest = polyline.GetClosestPointTo(point, false);
                distance = polyline.GetDistAtPoint(closest);
                return !double.IsNaN(distance) && !double.IsInfinity(distance);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a distance along the polyline to an alignment station by proportion, not by
        /// geometry. With polyline length 50 and alignment stations 100 to 140, a distance of 25
        /// gives share 0.5 and station 120. The share is clamped to 0 to 1, so distances beyond the
        /// polyline map to the alignment's ends.
        /// </summary>
        private static double DistanceToAlignmentStation(
            Polyline sourceTarget,
            Alignment filletAlignment,
            double sourceDistance)
        {
            double sourceLength = sourceTarget.Length;
            double stationLength = filletAlignment.EndingStation - filletAlignment.StartingStation;

            if (sourceLength <= GeometryTolerance)
                return filletAlignment.StartingStation;

            double share = Clamp(sourceDistance / sourceLength, 0.0, 1.0);
            return filletAlignment.StartingStation + stationLength * share;
        }

        /// <summary>
        /// Scans the list in order and replaces the first point whose station is within 0.00001 of
        /// the new one, so a later point overrides an earlier one at the same station; otherwise it
        /// appends.
        /// </summary>
        private static void AddOrReplaceProfilePoint(IList<FilletProfilePoint> points, FilletProfilePoint candidate)
        {
            for (int i = 0; i < points.Count; i++)
            {
                if (Math.Abs(points[i].Station - candidate.Station) <= 0.00001)
                {
                    points[i] = candidate;
                    return;
                }
            }

            points.Add(candidate);
        }

        private static void ReplaceProfileWithTangents(
            Profile profile,
            IList<FilletProfilePoint> sourcePoints,
            double minimumSegmentLength)
        {
            // Stations are sorted here as well, so the method does not depend on its caller's
            // ordering. With a minimum of 0.5 and stations 0, 0.3, 5, 9.8 and 10, the tangents
            // made are 0 to 5 and 5 to 10; 0.3 is too close to 0, and 9.8 is too close to the last
            // point.
            List<FilletProfilePoint> sorted = sourcePoints
                .OrderBy(delegate(FilletProfilePoint point) { return point.Station; })
                .ToList();

            int addedSegments = 0;
            // An empty list gives null here, the loop does not run and the method throws below; a
            // single point also gives no tangent.
            FilletProfilePoint start = sorted.FirstOrDefault();
            for (int i = 1; i < sorted.Count; i++)
            {
                FilletProfilePoint end = sorted[i];

                // A point closer than the minimum to the last tangent's end, or an inner one as close
                // to the last point, is merged into the tangent that spans it, so the tangents stay
                // joined from the first point to the last.
                if (end.Station - start.Station < minimumSegmentLength ||
                    (i < sorted.Count - 1 && sorted[sorted.Count - 1].Station - end.Station < minimumSegmentLength))
                    continue;

                // The old entities are removed only before the first new tangent, so a profile
                // that gets no tangent keeps them.
                while (addedSegments == 0 && profile.Entities.Count > 0)
                {
                    profile.Entities.RemoveAt(profile.Entities.Count - 1);
                }

                // Civil 3D profil X ekseni station, Y ekseni elevation.
                profile.Entities.AddFixedTangent(
                    new Point2d(start.Station, start.Elevation),
                    new Point2d(end.Station, end.Elevation));

                addedSegments++;
                start = end;
            }

            // Throwing here is caught per alignment in CreateOrUpdateProfiles and counted as a
            // failure; the profile still has its old entities.
            if (addedSegments == 0)
            {
                throw new InvalidOperationException("Profil için geçerli yüzey kırığı veya lineer geçiş bulunamadı.");
            }
        }

        /// <summary>
        /// Hashes every point in list order. Station and elevation are rounded to 5 decimals, and
        /// the 8 bytes of each rounded value's bit pattern are folded in from the low byte up with
        /// an XOR followed by a multiply. The result is 16 hex digits, so two point lists that
        /// agree after rounding, in the same order, give the same text.
        /// </summary>
        private static string BuildProfileSignature(IList<FilletProfilePoint> points)
        {
            // The multiply is meant to wrap modulo 2^64; unchecked keeps it from throwing if the
            // project builds with overflow checking.
            unchecked
            {
                ulong hash = 1469598103934665603UL;
                foreach (FilletProfilePoint point in points)
                {
                    long station = BitConverter.DoubleToInt64Bits(Math.Round(point.Station, 5));
                    long elevation = BitConverter.DoubleToInt64Bits(Math.Round(point.Elevation, 5));

                    for (int i = 0; i < 8; i++)
                    {
                        hash ^= (byte)((station >> (i * 8)) & 0xFF);
                        hash *= 1099511628211UL;
                    }

                    for (int i = 0; i < 8; i++)
                    {
                        hash ^= (byte)((elevation >> (i * 8)) & 0xFF);
                        hash *= 1099511628211UL;
                    }
                }

                return hash.ToString("X16", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Replaces the profile's XData under the profile application name with a full record of
        /// the run. ROLE lets FindGeneratedProfile find the profile again, and PROFILE_SIGNATURE
        /// with START_SURFACE_HANDLE and END_SURFACE_HANDLE are what the next run compares to
        /// decide whether to rebuild.
        /// </summary>
        private static void WriteProfileXData(
            Profile profile,
            Alignment filletAlignment,
            Polyline sourceTarget,
            EndpointSurfaceMatch start,
            EndpointSurfaceMatch end,
            double startStation,
            double endStation,
            FilletCompositeProfileDefinition profileDefinition)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            values["ROLE"] = FilletProfileRole;
            values["PROFILE_MODE"] = "SURFACE_BREAKS_LINEAR_BRIDGE";
            values["FILLET_ALIGNMENT_HANDLE"] = filletAlignment.Handle.ToString();
            values["FILLET_ALIGNMENT_NAME"] = filletAlignment.Name;
            values["SOURCE_TARGET_HANDLE"] = sourceTarget.Handle.ToString();
            values["START_STATION"] = FormatDouble(startStation);
            values["END_STATION"] = FormatDouble(endStation);
            values["START_ELEVATION"] = FormatDouble(start.Elevation);
            values["END_ELEVATION"] = FormatDouble(end.Elevation);
            values["START_CORRIDOR_HANDLE"] = start.CorridorHandle;
            values["START_CORRIDOR_NAME"] = start.CorridorName;
            values["END_CORRIDOR_HANDLE"] = end.CorridorHandle;
            values["END_CORRIDOR_NAME"] = end.CorridorName;
            values["START_ROAD_ALIGNMENT_HANDLE"] = start.RoadAlignmentHandle;
            values["START_ROAD_ALIGNMENT_NAME"] = start.RoadAlignmentName;
            values["END_ROAD_ALIGNMENT_HANDLE"] = end.RoadAlignmentHandle;
            values["END_ROAD_ALIGNMENT_NAME"] = end.RoadAlignmentName;
            values["START_SURFACE_HANDLE"] = start.SurfaceHandle;
            values["START_SURFACE_NAME"] = start.SurfaceName;
            values["START_CORRIDOR_SURFACE_NAME"] = start.CorridorSurfaceName;
            values["END_SURFACE_HANDLE"] = end.SurfaceHandle;
            values["END_SURFACE_NAME"] = end.SurfaceName;
            values["END_CORRIDOR_SURFACE_NAME"] = end.CorridorSurfaceName;
            values["START_SAMPLE_X"] = FormatDouble(start.SampledPoint.X);
            values["START_SAMPLE_Y"] = FormatDouble(start.SampledPoint.Y);
            values["END_SAMPLE_X"] = FormatDouble(end.SampledPoint.X);
            values["END_SAMPLE_Y"] = FormatDouble(end.SampledPoint.Y);
            values["START_ROAD_STATION"] = FormatDouble(start.StationOnRoadAlignment);
            values["END_ROAD_STATION"] = FormatDouble(end.StationOnRoadAlignment);
            values["START_ROAD_OFFSET"] = FormatDouble(start.OffsetFromRoadAlignment);
            values["END_ROAD_OFFSET"] = FormatDouble(end.OffsetFromRoadAlignment);
            values["START_SURFACE_END_STATION"] = FormatDouble(profileDefinition.StartSurfaceEndStation);
            values["END_SURFACE_START_STATION"] = FormatDouble(profileDefinition.EndSurfaceStartStation);
            values["START_SURFACE_POINT_COUNT"] = profileDefinition.StartSurfacePointCount.ToString(CultureInfo.InvariantCulture);
            values["END_SURFACE_POINT_COUNT"] = profileDefinition.EndSurfacePointCount.ToString(CultureInfo.InvariantCulture);
            values["PROFILE_POINT_COUNT"] = profileDefinition.Points.Count.ToString(CultureInfo.InvariantCulture);
            values["PROFILE_SIGNATURE"] = profileDefinition.Signature;

            WriteXData(profile, FilletProfileRegAppName, values);
        }

        private static void UpdateFilletAlignmentXData(
            Alignment filletAlignment,
            Dictionary<string, string> existingValues,
            Profile profile,
            EndpointSurfaceMatch start,
            EndpointSurfaceMatch end,
            FilletCompositeProfileDefinition profileDefinition)
        {
            // Starts from the values read at the beginning of the run, so keys this method does
            // not set, such as ROLE and SOURCE_HANDLE, are written back unchanged and the
            // alignment is still recognised next time.
            Dictionary<string, string> values = new Dictionary<string, string>(existingValues, StringComparer.OrdinalIgnoreCase);
            values["PROFILE_MODE"] = "SURFACE_BREAKS_LINEAR_BRIDGE";
            values["LINEAR_PROFILE_HANDLE"] = profile.Handle.ToString();
            values["LINEAR_PROFILE_NAME"] = profile.Name;
            values["START_ROAD_ALIGNMENT_HANDLE"] = start.RoadAlignmentHandle;
            values["END_ROAD_ALIGNMENT_HANDLE"] = end.RoadAlignmentHandle;
            values["START_CORRIDOR_HANDLE"] = start.CorridorHandle;
            values["END_CORRIDOR_HANDLE"] = end.CorridorHandle;
            values["START_SURFACE_HANDLE"] = start.SurfaceHandle;
            values["END_SURFACE_HANDLE"] = end.SurfaceHandle;
            values["START_ELEVATION"] = FormatDouble(start.Elevation);
            values["END_ELEVATION"] = FormatDouble(end.Elevation);
            values["START_SURFACE_END_STATION"] = FormatDouble(profileDefinition.StartSurfaceEndStation);
            values["END_SURFACE_START_STATION"] = FormatDouble(profileDefinition.EndSurfaceStartStation);
            values["PROFILE_POINT_COUNT"] = profileDefinition.Points.Count.ToString(CultureInfo.InvariantCulture);
            values["PROFILE_SIGNATURE"] = profileDefinition.Signature;

            WriteXData(filletAlignment, FilletAlignmentRegAppName, values);
        }

        /// <summary>
        /// Returns false for a null or invalid id, for an object that is not a surface, and for any
        /// exception thrown while opening, as when the surface has been erased; the out value is
        /// then null.
        /// </summary>
        private static bool TryOpenLiveSurface(Transaction tr, ObjectId surfaceId, out Surface surface)
        {
            surface = null;

            if (surfaceId.IsNull || !surfaceId.IsValid)
                return false;

            try
            {
                surface = tr.GetObject(surfaceId, OpenMode.ForRead, false) as Surface;
                return surface != null;
            }
            catch
            {
                surface = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the first corridor surface, in collection order, whose surface opens. Entries
        /// whose properties throw or whose surface does not open are passed over, and a corridor
        /// whose surface collection cannot be read gives false.
        /// </summary>
        private static bool TryGetFirstUsableCorridorSurface(
            Transaction tr,
            Corridor corridor,
            out Surface surface,
            out string corridorSurfaceName)
        {
            surface = null;
            corridorSurfaceName = string.Empty;

            if (corridor == null)
                return false;

            CorridorSurfaceCollection corridorSurfaces;
            try
            {
                corridorSurfaces = corridor.CorridorSurfaces;
            }
            catch
            {
                return false;
            }

            foreach (CorridorSurface corridorSurface in corridorSurfaces)
            {
                if (corridorSurface == null)
                    continue;

                ObjectId surfaceId;
                string name = string.Empty;
                try
                {
                    surfaceId = corridorSurface.SurfaceId;
                    name = corridorSurface.Name;
                }
                catch
                {
                    continue;
                }

                Surface candidate;
                if (!TryOpenLiveSurface(tr, surfaceId, out candidate))
                    continue;

                surface = candidate;
                corridorSurfaceName = name;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gathers the names of every profile under every alignment in a case-insensitive set, so
        /// GetUniqueName treats names differing only in case as taken. Alignments or profiles that
        /// fail to open are skipped.
        /// </summary>
        private HashSet<string> ReadAllProfileNames(Transaction tr)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ObjectIdCollection alignmentIds = _civilDocument.GetAlignmentIds();

            foreach (ObjectId alignmentId in alignmentIds)
            {
                Alignment alignment = null;
                try
                {
                    alignment = tr.GetObject(alignmentId, OpenMode.ForRead, false) as Alignment;
                }
                catch
                {
                    continue;
                }
                if (alignment == null)
                    continue;

                ObjectIdCollection profileIds;
                try
                {
                    profileIds = alignment.GetProfileIds();
                }
                catch
                {
                    continue;
                }

                foreach (ObjectId profileId in profileIds)
                {
                    try
                    {
                        Profile profile = tr.GetObject(profileId, OpenMode.ForRead, false) as Profile;
                        if (profile != null)
                            names.Add(profile.Name);
                    }
                    catch
                    {
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// The table is opened for write only when the name is missing, and the new record is added
        /// to the transaction, so it is committed or discarded together with the rest of the run.
        /// </summary>
        private void EnsureRegApp(Transaction tr, string regAppName)
        {
            RegAppTable regAppTable = tr.GetObject(_database.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            if (regAppTable == null || regAppTable.Has(regAppName))
                return;

            regAppTable.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord { Name = regAppName };
            regAppTable.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Parses the text as a hexadecimal handle after trimming; for example 2A3F gives 10815.
        /// The lookup does not create a missing handle, and a parse failure or a throwing lookup
        /// gives ObjectId.Null.
        /// </summary>
        private ObjectId GetObjectIdFromHandle(string handleText)
        {
            if (string.IsNullOrWhiteSpace(handleText))
                return ObjectId.Null;

            long handleValue;
            if (!long.TryParse(handleText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out handleValue))
            {
                return ObjectId.Null;
            }

            try
            {
                return _database.GetObjectId(false, new Handle(handleValue), 0);
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Alignment and Profile each have their own overload that reads one application's XData; a
        /// null object gives an empty dictionary with keys compared without regard to case.
        /// </summary>
        private static Dictionary<string, string> ReadXData(Alignment obj, string regAppName)
        {
            if (obj == null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return ParseXData(obj.GetXDataForApplication(regAppName));
        }

        private static Dictionary<string, string> ReadXData(Profile obj, string regAppName)
        {
            if (obj == null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return ParseXData(obj.GetXDataForApplication(regAppName));
        }

        /// <summary>
        /// Keeps only ASCII string entries of the form KEY=VALUE and splits each at its first
        /// equals sign, so A=B=C gives key A and value B=C. Entries that are blank, have no equals
        /// sign or start with one are skipped; a repeated key keeps its last value. The buffer is
        /// disposed here.
        /// </summary>
        private static Dictionary<string, string> ParseXData(ResultBuffer buffer)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (buffer == null)
                return result;

            using (buffer)
            {
                ResultBufferEnumerator enumerator = buffer.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    TypedValue value = enumerator.Current;
                    if (value.TypeCode != (short)DxfCode.ExtendedDataAsciiString)
                        continue;

                    string text = value.Value as string;
                    if (string.IsNullOrWhiteSpace(text))
                        continue;

                    int index = text.IndexOf('=');
                    if (index <= 0)
                        continue;

                    result[text.Substring(0, index)] = text.Substring(index + 1);
                }
            }

            return result;
        }

        /// <summary>
        /// The application name goes first, followed by one KEY=VALUE string per pair in key order,
        /// so the written XData has a fixed layout; a null value is written as an empty string.
        /// </summary>
        private static ResultBuffer BuildXDataBuffer(string regAppName, IDictionary<string, string> values)
        {
            List<TypedValue> list = new List<TypedValue>();
            list.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, regAppName));

            foreach (KeyValuePair<string, string> item in values.OrderBy(delegate(KeyValuePair<string, string> pair) { return pair.Key; }))
            {
                list.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, item.Key + "=" + (item.Value ?? string.Empty)));
            }

            return new ResultBuffer(list.ToArray());
        }

        private static void WriteXData(Alignment obj, string regAppName, IDictionary<string, string> values)
        {
            // Assigning the buffer replaces all of this object's XData for that application; the
            // buffer is disposed once it has been assigned.
            using (ResultBuffer buffer = BuildXDataBuffer(regAppName, values))
            {
                obj.XData = buffer;
            }
        }

        private static void WriteXData(Profile obj, string regAppName, IDictionary<string, string> values)
        {
            using (ResultBuffer buffer = BuildXDataBuffer(regAppName, values))
            {
                obj.XData = buffer;
            }
        }

        /// <summary>
        /// Returns the requested name when it is free; otherwise it appends _2, _3 and so on until
        /// the set no longer contains the name.
        /// </summary>
        private static string GetUniqueName(string requestedName, ISet<string> existingNames)
        {
            if (!existingNames.Contains(requestedName))
                return requestedName;

            int index = 2;
            string candidate;
            do
            {
                candidate = requestedName + "_" + index.ToString(CultureInfo.InvariantCulture);
                index++;
            }
            while (existingNames.Contains(candidate));

            return candidate;
        }

        private static bool TryReadDouble(IDictionary<string, string> values, string key, out double value)
        {
            value = 0.0;
            string text;
            // Uses the invariant culture to match FormatDouble, so 12.5 parses while 12,5 does
            // not; a missing key or unparseable text gives false and 0.
            return values.TryGetValue(key, out text) &&
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A missing key counts as a mismatch, and handles are compared without regard to case.
        /// </summary>
        private static bool SameObjectIdText(IDictionary<string, string> values, string key, string expectedHandle)
        {
            string value;
            return values.TryGetValue(key, out value) && string.Equals(value, expectedHandle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops Z and returns a unit vector, or the zero vector when nothing horizontal is left;
        /// callers test for that by its length.
        /// </summary>
        private static Vector3d FlattenAndNormalize(Vector3d vector)
        {
            Vector3d flattened = new Vector3d(vector.X, vector.Y, 0.0);
            if (flattened.Length <= GeometryTolerance)
                return new Vector3d(0.0, 0.0, 0.0);

            return flattened.GetNormal();
        }

        /// <summary>
        /// Expects unit vectors. Taking the absolute cosine ignores direction, so vectors 170
        /// degrees apart give 10: a dot product of −0.985 becomes 0.985 and about 9.9 degrees. The
        /// clamp keeps rounding just past ±1 from making Acos return NaN.
        /// </summary>
        private static double AcuteAngleDegrees(Vector3d first, Vector3d second)
        {
            double cosine = Math.Abs(Math.Max(-1.0, Math.Min(1.0, first.DotProduct(second))));
            return Math.Acos(cosine) * 180.0 / Math.PI;
        }

        private static string FormatDouble(double value)
        {
            // Round-trip text in the invariant culture, so values stored in XData parse back the
            // same way through TryReadDouble.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        /// <summary>
        /// Throws on the first setting that is out of range. The angle limit must lie strictly
        /// between 0 and 90, because AcuteAngleDegrees never returns more than 90. A probe distance
        /// of 0 is allowed and means only the endpoint itself is read.
        /// </summary>
        private static void ValidateOptions(FilletLinearProfileOptions options)
        {
            if (options == null)
                throw new ArgumentNullException("options");

            if (options.ProfileStyleId.IsNull)
                throw new ArgumentException("Profil stili seçilmedi.");

            if (options.ProfileLabelSetId.IsNull)
                throw new ArgumentException("Profil label seti seçilmedi.");

            if (string.IsNullOrWhiteSpace(options.ProfileNamePrefix))
                throw new ArgumentException("Profil ad öneki boş olamaz.");

            if (options.MaximumBaselineOffset <= 0)
                throw new ArgumentOutOfRangeException("MaximumBaselineOffset");

            if (options.MaximumDirectionDifferenceDegrees <= 0 || options.MaximumDirectionDifferenceDegrees >= 90)
                throw new ArgumentOutOfRangeException("MaximumDirectionDifferenceDegrees");

            if (options.SurfaceBoundaryProbeDistance < 0)
                throw new ArgumentOutOfRangeException("SurfaceBoundaryProbeDistance");

            if (options.SourceEdgeCoincidenceTolerance <= 0)
                throw new ArgumentOutOfRangeException("SourceEdgeCoincidenceTolerance");

            if (options.MinimumProfileSegmentLength <= 0)
                throw new ArgumentOutOfRangeException("MinimumProfileSegmentLength");
        }
    }
}
