/*
 * Builds Civil 3D corridors around road-to-road intersections from fillet alignments tagged with
 * XData, and can later re-target corridors it built earlier. Reading starts from each alignment
 * whose fillet XData role matches. Each one is resolved to its two road alignments, a linked
 * fillet profile, each road's corridor baseline profile, a core station range, and the point where
 * the two road centrelines cross. These definitions are clustered by road pair and crossing point.
 * Each cluster then gets a corridor built in its own nested transaction, with one baseline and
 * region per fillet, region-level targets and extra frequency stations. Each corridor is stamped
 * with XData holding a group key, which later runs read to skip or refresh it, and all work runs
 * under a document lock and one outer transaction.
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

namespace _valmeTia
{
    /// <summary>
    /// Creates one Civil 3D corridor per road-road intersection group and adds every fillet
    /// generated for that intersection as a separate baseline/region.
    /// Horizontal and linear targets are assigned to region level, not assembly level.
    /// </summary>
    internal sealed class FilletIntersectionCorridorService
    {
        /// <summary>
        /// XData application names under which fillet alignments, fillet profiles and generated
        /// corridors are read or written. Every entry under them is a KEY=VALUE text string, which
        /// is the form that ParseXData and BuildXDataBuffer use.
        /// </summary>
        private const string FilletRegAppName = "1E1_KAVSAK_FILLET";
        private const string FilletProfileRegAppName = "1E1_KAVSAK_FILLET_PROFILE";
        private const string GeneratedCorridorRegAppName = "PELNEVIO_KAVSAK_KORIDOR";
        /// <summary>
        /// ROLE values are compared case-insensitively to decide which tagged objects this service
        /// acts on. The generated-corridor role is also written by WriteGeneratedCorridorXData, and
        /// that is how RefreshExistingCorridorTargets and ReadExistingGeneratedCorridors recognise
        /// corridors made here.
        /// </summary>
        private const string FilletAlignmentRole = "FILLET_ALIGNMENT";
        private const string FilletProfileRole = "FILLET_LINEAR_PROFILE";
        private const string GeneratedCorridorRole = "FILLET_INTERSECTION_CORRIDOR";
        /// <summary>
        /// Length at or below which a station span, a sampled direction vector or an extension
        /// length is treated as zero by the geometry helpers.
        /// </summary>
        private const double GeometryTolerance = 0.00000001;

        /// <summary>
        /// Target-type values compared with each region target's TargetType. The multiple forms
        /// receive ids for both roads and the single forms receive road A only. NearestTargetOption
        /// is written onto multiple targets when the options ask for it.
        /// </summary>
        private const SubassemblyLogicalNameType HorizontalTargetType = (SubassemblyLogicalNameType)2;
        private const SubassemblyLogicalNameType ElevationTargetType = (SubassemblyLogicalNameType)3;
        private const SubassemblyLogicalNameType MultipleHorizontalTargetType = (SubassemblyLogicalNameType)4;
        private const SubassemblyLogicalNameType MultipleElevationTargetType = (SubassemblyLogicalNameType)5;
        private const SubassemblyTargetToOption NearestTargetOption = (SubassemblyTargetToOption)1;

        /// <summary>
        /// The document is kept for locking, for the editor regen and for its Database. The Civil
        /// document supplies the corridor collection and the alignment ids that every scan walks.
        /// </summary>
        private readonly Document _document;
        private readonly Database _database;
        private readonly CivilDocument _civilDocument;

        public FilletIntersectionCorridorService(Document document, CivilDocument civilDocument)
        {
            // Both arguments are required because the public methods lock this document and walk
            // the Civil document's collections.
            if (document == null) throw new ArgumentNullException("document");
            if (civilDocument == null) throw new ArgumentNullException("civilDocument");

            _document = document;
            _database = document.Database;
            _civilDocument = civilDocument;
        }

        /// <summary>
        /// Re-applies horizontal and elevation targets and region boundary stations to corridors
        /// previously stamped with the generated-corridor role, using the given target mapping.
        /// Only corridors where something was assigned or added are rebuilt. A null mapping returns
        /// an empty result without locking or opening the drawing.
        /// </summary>
        public FilletExistingTargetRefreshResult RefreshExistingCorridorTargets(KavsakTargetMapping targetMapping)
        {
            FilletExistingTargetRefreshResult result = new FilletExistingTargetRefreshResult();
            if (targetMapping == null) return result;

            // Options are built here rather than passed in. The multiple-target option is forced
            // to nearest. Station tolerance and other values keep the defaults of
            // FilletIntersectionCorridorOptions, because ValidateOptions is not called on this
            // path.
            FilletIntersectionCorridorOptions options = new FilletIntersectionCorridorOptions();
            options.TargetMapping = targetMapping;
            options.SetMultipleTargetOptionToNearest = true;
            options.SkipPreviouslyGeneratedIntersections = false;

            using (_document.LockDocument())
            using (Transaction tr = _database.TransactionManager.StartTransaction())
            {
                // Reading counters and rejection messages go to a throwaway result, so only the
                // per-region counts below reach the caller. Passing null as the name set reads
                // every tagged fillet alignment in the drawing.
                FilletIntersectionCorridorResult scratch = new FilletIntersectionCorridorResult();
                List<FilletCorridorBaselineDefinition> definitions = ReadFilletDefinitions(tr, null, options, scratch);
                // Keyed by fillet alignment id so each corridor baseline can look up its
                // definition. If two definitions shared an alignment id, the one read later would
                // replace the earlier one.
                Dictionary<ObjectId, FilletCorridorBaselineDefinition> definitionsByAlignment = new Dictionary<ObjectId, FilletCorridorBaselineDefinition>();

                foreach (FilletCorridorBaselineDefinition definition in definitions)
                {
                    if (definition != null && !definition.AlignmentId.IsNull && definition.AlignmentId.IsValid)
                        definitionsByAlignment[definition.AlignmentId] = definition;
                }

                foreach (ObjectId corridorId in _civilDocument.CorridorCollection)
                {
                    // Every corridor is opened for read. Only corridors whose role matches are
                    // then upgraded to write.
                    Corridor corridor = tr.GetObject(corridorId, OpenMode.ForRead, false) as Corridor;
                    if (corridor == null) continue;

                    Dictionary<string, string> corridorData = ReadXData(corridor, GeneratedCorridorRegAppName);
                    string roleValue = string.Empty;
                    if (!corridorData.TryGetValue("ROLE", out roleValue)
                        || !string.Equals(roleValue, GeneratedCorridorRole, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The corridor must be open for write before SetTargets, AddStation and
                    // Rebuild change it. Corridors rejected by the role check above stay
                    // read-only.
                    corridor.UpgradeOpen();
                    result.CorridorCount++;
                    bool changed = false;

                    foreach (Baseline baseline in corridor.Baselines)
                    {
                        if (baseline == null) continue;

                        FilletCorridorBaselineDefinition definition;
                        // A baseline whose alignment has no usable fillet definition is counted
                        // and left untouched. Such an alignment is either untagged or was rejected
                        // by TryBuildFilletDefinition.
                        if (!definitionsByAlignment.TryGetValue(baseline.AlignmentId, out definition))
                        {
                            result.MissingFilletDefinitionCount++;
                            continue;
                        }

                        foreach (BaselineRegion region in baseline.BaselineRegions)
                        {
                            if (region == null) continue;
                            result.RegionCount++;

                            // A fresh result for each region isolates its counts, so the change
                            // test below reflects this region alone before the counts are summed
                            // into the refresh result.
                            FilletIntersectionCorridorResult regionTargetResult = new FilletIntersectionCorridorResult();
                            ApplyRoadTargets(region, definition, options, regionTargetResult);
                            // A refresh re-adds only the region boundary stations.
                            // Regular-interval and road-crossing stations added at creation time
                            // are not revisited.
                            AddRegionBoundaryTransitionFrequencies(region, definition, options, regionTargetResult);

                            result.HorizontalAssignedCount += regionTargetResult.HorizontalTargetSlotCount;
                            result.ElevationAssignedCount += regionTargetResult.ElevationTargetSlotCount;
                            result.WarningCount += regionTargetResult.TargetWarningCount;

                            // A matched slot counts as a change even when the ids written equal
                            // the old ones. Any mapped slot found therefore leads to a rebuild.
                            if (regionTargetResult.HorizontalTargetSlotCount > 0
                                || regionTargetResult.ElevationTargetSlotCount > 0
                                || regionTargetResult.AddedRegularFrequencyCount > 0)
                            {
                                changed = true;
                            }
                        }
                    }

                    if (changed)
                    {
                        // Rebuild recomputes the corridor from the new targets and stations.
                        // Corridors with no assignments or added stations skip this step.
                        corridor.Rebuild();
                        result.RebuiltCorridorCount++;
                    }
                }

                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// Creates one corridor per intersection group from the fillet alignments named in the set,
        /// or from every tagged fillet when the set is null. A failure inside a group is caught,
        /// counted and reported without stopping the other groups. The outer transaction is
        /// committed whether or not some groups failed.
        /// </summary>
        public FilletIntersectionCorridorResult CreateIntersectionCorridors(
            ISet<string> selectedFilletAlignmentNames,
            FilletIntersectionCorridorOptions options)
        {
            // Throws before any drawing access when the options are null, when the assembly id is
            // null or invalid, or when the grouping tolerance, station tolerance or frequency
            // interval is zero or negative.
            ValidateOptions(options);

            FilletIntersectionCorridorResult result = new FilletIntersectionCorridorResult();
            result.RegularFrequencyIntervalForMessage = options == null ? 0 : options.RegularFrequencyInterval;
            using (_document.LockDocument())
            using (Transaction tr = _database.TransactionManager.StartTransaction())
            {
                // The application name is registered in the outer transaction so that every nested
                // corridor transaction below can attach XData under it.
                EnsureRegApp(tr, GeneratedCorridorRegAppName);

                // The assembly is opened only to check it and to record its handle and name in the
                // corridor XData. Regions receive options.AssemblyId directly. A failed open
                // throws out of the whole run, and nothing is committed.
                Autodesk.Civil.DatabaseServices.Assembly assembly = tr.GetObject(options.AssemblyId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Assembly;
                if (assembly == null) throw new InvalidOperationException("Seçilen assembly okunamadı.");

                string assemblyHandle = assembly.Handle.ToString();
                string assemblyName = assembly.Name;

                List<FilletCorridorBaselineDefinition> fillets = ReadFilletDefinitions(tr, selectedFilletAlignmentNames, options, result);
                // Grouping uses the plan crossing point computed for each fillet, so fillets of
                // the same road pair that meet far apart form separate corridors.
                List<FilletIntersectionGroup> groups = GroupFilletsByIntersection(fillets, options.IntersectionGroupingTolerance);
                result.IntersectionGroupCount = groups.Count;

                // Both lookups are updated inside the loop after each success. A later group in
                // the same run therefore sees the names and keys just created.
                Dictionary<string, ObjectId> existingGeneratedCorridors = ReadExistingGeneratedCorridors(tr);
                HashSet<string> existingCorridorNames = ReadCorridorNames(tr);
                // Numbers the corridor names and advances only after a successful creation, so
                // skipped or failed groups leave no gaps in the numbering.
                int sequence = 1;

                foreach (FilletIntersectionGroup group in groups)
                {
                    try
                    {
                        // A group whose key matches a stamped corridor is skipped. The key rounds
                        // the crossing point to a grid of the grouping tolerance, so a crossing
                        // that has moved into another grid cell is treated as a new intersection.
                        if (options.SkipPreviouslyGeneratedIntersections
                            && existingGeneratedCorridors.ContainsKey(group.Key))
                        {
                            result.ExistingIntersectionSkippedCount++;
                            result.AddMessage(group.DisplayName
                                + ": Bu kavşak için daha önce programla koridor oluşturulmuş; tekrar oluşturulmadı.");
                            continue;
                        }

                        string requestedCorridorName = BuildCorridorName(
                            options.CorridorNamePrefix,
                            sequence,
                            group.RoadAName,
                            group.RoadBName);

                        // Uniqueness is case-insensitive against every corridor name in the
                        // drawing. For example, an existing "A_001_X_Y" makes the new name
                        // "A_001_X_Y_2".
                        string corridorName = GetUniqueName(requestedCorridorName, existingCorridorNames);
                        ObjectId corridorId = ObjectId.Null;
                        int baselineSequence = 0;

                        // A nested transaction scopes this group's corridor. If any step below
                        // throws, it is disposed without Commit, the transaction manager discards
                        // the changes made under it, and corridors from earlier groups in the
                        // outer transaction remain.
                        using (Transaction creationTr = _database.TransactionManager.StartTransaction())
                        {
                            // CorridorCollection.Add returns only an id, so the new corridor is
                            // opened for write in the nested transaction before it is configured.
                            corridorId = _civilDocument.CorridorCollection.Add(corridorName);
                            Corridor corridor = creationTr.GetObject(corridorId, OpenMode.ForWrite, false) as Corridor;
                            if (corridor == null) throw new InvalidOperationException("Oluşturulan kavşak koridoru okunamadı.");

                            // A null or invalid style id leaves whatever style the corridor
                            // received on creation.
                            if (!options.CorridorStyleId.IsNull && options.CorridorStyleId.IsValid)
                            {
                                corridor.StyleId = options.CorridorStyleId;
                            }

                            // Fallback number for baseline names, advanced once for each fillet
                            // placed in this corridor.
                            int localFrequencySequence = 1;
                            // Fillets are added in alignment-name order, so baseline order within
                            // a corridor is repeatable between runs.
                            foreach (FilletCorridorBaselineDefinition fillet in group.Fillets.OrderBy(item => item.AlignmentName))
                            {
                                string baselineName = GetUniqueBaselineName(
                                    corridor,
                                    options.BaselineNamePrefix + SanitizeName(fillet.AlignmentName),
                                    localFrequencySequence);

                                // Each baseline follows the fillet alignment, with the fillet's
                                // linked profile as its vertical geometry.
                                Baseline baseline = corridor.Baselines.Add(
                                    baselineName,
                                    fillet.AlignmentId,
                                    fillet.FilletProfileId);

                                if (baseline == null) throw new InvalidOperationException(fillet.AlignmentName + ": Baseline oluşturulamadı.");

                                string regionName = options.RegionNamePrefix + SanitizeName(fillet.AlignmentName);
                                // The region covers only the core range from TryReadCoreStations,
                                // not the full fillet alignment. The trimmed ends therefore carry
                                // no assembly.
                                BaselineRegion region = baseline.BaselineRegions.Add(
                                    regionName,
                                    options.AssemblyId,
                                    fillet.CoreStartStation,
                                    fillet.CoreEndStation);

                                if (region == null) throw new InvalidOperationException(fillet.AlignmentName + ": Region oluşturulamadı.");

                                result.CreatedBaselineCount++;
                                result.CreatedRegionCount++;
                                baselineSequence++;

                                // Order matters. Targets are set first, then boundary,
                                // regular-interval and crossing stations are added. Each station
                                // helper reads SortedStations, so it skips stations already placed
                                // by the helpers before it.
                                ApplyRoadTargets(region, fillet, options, result);
                                AddRegionBoundaryTransitionFrequencies(region, fillet, options, result);
                                AddRegularIntervalFrequencies(region, fillet, options, result);
                                AddMandatoryIntersectionFrequency(region, fillet, options, result);

                                localFrequencySequence++;
                            }

                            // BaselineSequence counts the baselines actually added and is stored
                            // as BASELINE_COUNT. GROUP_KEY written here is what future runs
                            // compare to skip this intersection.
                            WriteGeneratedCorridorXData(
                                corridor,
                                group,
                                assemblyHandle,
                                assemblyName,
                                baselineSequence);

                            // Rebuilding before the nested commit means a rebuild exception also
                            // rolls back this group's corridor.
                            corridor.Rebuild();
                            creationTr.Commit();
                        }

                        // The lookups and counters are updated only after the nested commit, so a
                        // failed group leaves its name and key free for reuse.
                        existingCorridorNames.Add(corridorName);
                        existingGeneratedCorridors[group.Key] = corridorId;
                        result.CreatedCorridorCount++;
                        result.AddCreated(corridorName, group.RoadAName, group.RoadBName, baselineSequence);
                        sequence++;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from this group, including the InvalidOperationExceptions
                        // thrown above, becomes one failure count plus a message prefixed with the
                        // group's display name.
                        result.FailedCount++;
                        result.AddMessage(group.DisplayName + ": " + ex.Message);
                    }
                }

                tr.Commit();
            }

            // The regen runs after the outer commit and outside the document lock, so the new
            // corridors are drawn.
            _document.Editor.Regen();
            return result;
        }

        #region Fillet reading

        /// <summary>
        /// Scans every alignment id from the Civil document and keeps those that pass the optional
        /// name filter and carry the fillet ROLE in XData. Each one is turned into a definition.
        /// Found and usable counts are kept, and every rejection is reported with the alignment
        /// name.
        /// </summary>
        private List<FilletCorridorBaselineDefinition> ReadFilletDefinitions(
            Transaction tr,
            ISet<string> selectedFilletAlignmentNames,
            FilletIntersectionCorridorOptions options,
            FilletIntersectionCorridorResult result)
        {
            List<FilletCorridorBaselineDefinition> definitions = new List<FilletCorridorBaselineDefinition>();

            foreach (ObjectId alignmentId in _civilDocument.GetAlignmentIds())
            {
                Autodesk.Civil.DatabaseServices.Alignment filletAlignment = tr.GetObject(alignmentId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Alignment;
                if (filletAlignment == null) continue;

                // Names are matched with the set's own comparer. A null set applies no name
                // filter.
                if (selectedFilletAlignmentNames != null && !selectedFilletAlignmentNames.Contains(filletAlignment.Name))
                {
                    continue;
                }

                Dictionary<string, string> alignmentData = ReadXData(filletAlignment, FilletRegAppName);
                string roleValue;
                if (!alignmentData.TryGetValue("ROLE", out roleValue)
                    || !string.Equals(roleValue, FilletAlignmentRole, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                result.FoundFilletAlignmentCount++;

                FilletCorridorBaselineDefinition definition;
                string reason;
                // Every failure path in TryBuildFilletDefinition sets a reason, so a rejected
                // fillet is normally reported here.
                if (!TryBuildFilletDefinition(tr, filletAlignment, alignmentData, options, out definition, out reason, result))
                {
                    if (!string.IsNullOrWhiteSpace(reason))
                    {
                        result.AddMessage(filletAlignment.Name + ": " + reason);
                    }
                    continue;
                }

                definitions.Add(definition);
                result.UsableFilletAlignmentCount++;
            }

            return definitions;
        }

        /// <summary>
        /// Validates a fillet step by step and stops at the first problem, bumping a matching
        /// counter and returning its message. A failed projection is the one case with no counter.
        /// Checks run in dependency order: road handles, the two roads, the linked profile, the
        /// road baseline profiles, the core range, the road crossing, and finally the crossing's
        /// station on the fillet.
        /// </summary>
        private bool TryBuildFilletDefinition(
            Transaction tr,
            Autodesk.Civil.DatabaseServices.Alignment filletAlignment,
            Dictionary<string, string> alignmentData,
            FilletIntersectionCorridorOptions options,
            out FilletCorridorBaselineDefinition definition,
            out string errorMessage,
            FilletIntersectionCorridorResult result)
        {
            definition = null;
            errorMessage = string.Empty;

            string startRoadHandle;
            string endRoadHandle;
            if (!alignmentData.TryGetValue("START_ROAD_ALIGNMENT_HANDLE", out startRoadHandle)
                || string.IsNullOrWhiteSpace(startRoadHandle)
                || !alignmentData.TryGetValue("END_ROAD_ALIGNMENT_HANDLE", out endRoadHandle)
                || string.IsNullOrWhiteSpace(endRoadHandle))
            {
                result.MissingRoadConnectionCount++;
                errorMessage = "Bağlandığı iki yol güzergahı bilgisi bulunamadı. Önce Fillet Lineer Profilleri Oluştur işlemini çalıştırın.";
                return false;
            }

            // Handles are hexadecimal strings read from XData. A malformed or unknown handle
            // yields a null id and is rejected below like a missing road.
            ObjectId roadAId = GetObjectIdFromHandle(startRoadHandle);
            ObjectId roadBId = GetObjectIdFromHandle(endRoadHandle);
            Autodesk.Civil.DatabaseServices.Alignment roadA = roadAId.IsNull || roadAId.IsErased ? null : tr.GetObject(roadAId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Alignment;
            Autodesk.Civil.DatabaseServices.Alignment roadB = roadBId.IsNull || roadBId.IsErased ? null : tr.GetObject(roadBId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Alignment;

            // Both ends pointing at the same road cannot form an intersection, so such a fillet is
            // rejected as unconnected.
            if (roadA == null || roadB == null || roadAId == roadBId)
            {
                result.MissingRoadConnectionCount++;
                errorMessage = "Fillet iki farklı yol güzergahına bağlanmıyor.";
                return false;
            }

            Profile filletProfile = FindGeneratedFilletProfile(tr, filletAlignment, alignmentData);
            if (filletProfile == null)
            {
                result.MissingFilletProfileCount++;
                errorMessage = "Fillet birleşik profili bulunamadı. Önce Fillet Lineer Profilleri Oluştur işlemini çalıştırın.";
                return false;
            }

            Dictionary<string, string> profileData = ReadXData(filletProfile, FilletProfileRegAppName);
            // The flag picks the START_ or END_ XData keys. Road A is always resolved from the
            // start side and road B from the end side.
            ObjectId roadAProfileId = ResolveRoadCorridorProfileId(tr, alignmentData, profileData, true, roadAId);
            ObjectId roadBProfileId = ResolveRoadCorridorProfileId(tr, alignmentData, profileData, false, roadBId);
            if (roadAProfileId.IsNull || roadBProfileId.IsNull)
            {
                result.MissingRoadProfileCount++;
                errorMessage = "Bağlanan yol koridorlarından birinin baseline profili bulunamadı.";
                return false;
            }

            double coreStart;
            double coreEnd;
            if (!TryReadCoreStations(tr, filletAlignment, alignmentData, options.StationTolerance, out coreStart, out coreEnd))
            {
                result.InvalidCoreRangeCount++;
                errorMessage = "Taşma kısımları hariç tutulmuş geçerli region aralığı hesaplanamadı.";
                return false;
            }

            double roadAStation;
            // Missing or unparsable stations stay 0.0. They feed only the extended-line fallback
            // in TryFindRoadIntersection, where 0.0 is clamped to each road's first station.
            TryReadDouble(profileData, "START_ROAD_STATION", out roadAStation);
            double roadBStation;
            TryReadDouble(profileData, "END_ROAD_STATION", out roadBStation);

            // The mid-core point selects the nearest crossing when the two roads meet more than
            // once. For example, a core range of 5 to 35 samples the fillet at station 20.
            Point3d referencePoint = GetAlignmentPoint(filletAlignment, (coreStart + coreEnd) * 0.5);

            Point3d roadIntersection;
            bool usedExtendedRoadIntersection;
            if (!TryFindRoadIntersection(roadA, roadB, roadAStation, roadBStation, referencePoint, out roadIntersection, out usedExtendedRoadIntersection))
            {
                result.MissingRoadConnectionCount++;
                errorMessage = "İki yol ekseninin kesişimi veya uzantı kesişimi hesaplanamadı.";
                return false;
            }

            double intersectionStation;
            bool wasClamped;
            // The crossing may lie well off the fillet, so it is projected and held inside the
            // core range. A large move is recorded as IntersectionFrequencyWasClamped.
            if (!TryProjectPointToFilletStation(filletAlignment, roadIntersection, coreStart, coreEnd, options.StationTolerance, out intersectionStation, out wasClamped))
            {
                errorMessage = "Yol eksenleri kesişim noktası fillet güzergahına izdüşürülemedi.";
                return false;
            }

            string roadAHandle = roadA.Handle.ToString();
            string roadBHandle = roadB.Handle.ToString();

            // The definition gathers the ids, handles and names needed later for baselines, target
            // assignment, grouping and corridor XData. Handles are kept as strings because
            // grouping compares them as text.
            definition = new FilletCorridorBaselineDefinition
            {
                AlignmentId = filletAlignment.ObjectId,
                AlignmentHandle = filletAlignment.Handle.ToString(),
                AlignmentName = filletAlignment.Name,
                FilletProfileId = filletProfile.ObjectId,
                FilletProfileHandle = filletProfile.Handle.ToString(),
                FilletProfileName = filletProfile.Name,
                RoadAAlignmentId = roadAId,
                RoadAAlignmentHandle = roadAHandle,
                RoadAAlignmentName = roadA.Name,
                RoadAProfileId = roadAProfileId,
                RoadBAlignmentId = roadBId,
                RoadBAlignmentHandle = roadBHandle,
                RoadBAlignmentName = roadB.Name,
                RoadBProfileId = roadBProfileId,
                CoreStartStation = coreStart,
                CoreEndStation = coreEnd,
                RoadIntersectionPoint = roadIntersection,
                IntersectionStationOnFillet = intersectionStation,
                IntersectionFrequencyWasClamped = wasClamped,
                UsedExtendedRoadIntersection = usedExtendedRoadIntersection,
                CoreMidPoint = referencePoint
            };

            return true;
        }

        /// <summary>
        /// Prefers the profile whose handle is stored as LINEAR_PROFILE_HANDLE. If that is missing
        /// or does not open as a profile, it falls back to the first profile on the fillet
        /// alignment whose XData role matches. Returns null when neither is found.
        /// </summary>
        private Profile FindGeneratedFilletProfile(Transaction tr, Autodesk.Civil.DatabaseServices.Alignment filletAlignment, Dictionary<string, string> alignmentData)
        {
            string profileHandle;
            if (alignmentData.TryGetValue("LINEAR_PROFILE_HANDLE", out profileHandle) && !string.IsNullOrWhiteSpace(profileHandle))
            {
                ObjectId profileId = GetObjectIdFromHandle(profileHandle);
                Profile directProfile = profileId.IsNull ? null : tr.GetObject(profileId, OpenMode.ForRead, false) as Profile;
                if (directProfile != null) return directProfile;
            }

            foreach (ObjectId profileId in filletAlignment.GetProfileIds())
            {
                Profile profile = tr.GetObject(profileId, OpenMode.ForRead, false) as Profile;
                if (profile == null) continue;

                Dictionary<string, string> profileData = ReadXData(profile, FilletProfileRegAppName);
                string roleValue;
                if (profileData.TryGetValue("ROLE", out roleValue)
                    && string.Equals(roleValue, FilletProfileRole, StringComparison.OrdinalIgnoreCase))
                {
                    return profile;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the profile used by a road's corridor baseline. It looks first in the corridor
        /// named by the START_ or END_ CORRIDOR_HANDLE entry, then in every corridor of the
        /// drawing. The result is the first baseline on that road alignment with a valid profile,
        /// or Null.
        /// </summary>
        private ObjectId ResolveRoadCorridorProfileId(
            Transaction tr,
            Dictionary<string, string> alignmentData,
            Dictionary<string, string> profileData,
            bool isStart,
            ObjectId roadAlignmentId)
        {
            string prefix = isStart ? "START_" : "END_";
            string corridorHandle;
            if (!alignmentData.TryGetValue(prefix + "CORRIDOR_HANDLE", out corridorHandle) || string.IsNullOrWhiteSpace(corridorHandle))
            {
                // The profile's XData is consulted only when the alignment has no usable corridor
                // handle for that side.
                profileData.TryGetValue(prefix + "CORRIDOR_HANDLE", out corridorHandle);
            }

            if (!string.IsNullOrWhiteSpace(corridorHandle))
            {
                ObjectId corridorId = GetObjectIdFromHandle(corridorHandle);
                Corridor targetCorridor = corridorId.IsNull ? null : tr.GetObject(corridorId, OpenMode.ForRead, false) as Corridor;
                ObjectId profileId = FindProfileInCorridor(targetCorridor, roadAlignmentId);
                if (!profileId.IsNull) return profileId;
            }

            // The fallback follows the corridor collection order, so when several corridors use
            // the same road, the first one found supplies the profile.
            foreach (ObjectId corridorId in _civilDocument.CorridorCollection)
            {
                Corridor candidateCorridor = tr.GetObject(corridorId, OpenMode.ForRead, false) as Corridor;
                ObjectId profileId = FindProfileInCorridor(candidateCorridor, roadAlignmentId);
                if (!profileId.IsNull) return profileId;
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// A null corridor yields Null. A handle that does not open as a corridor therefore falls
        /// through to the full scan in the caller.
        /// </summary>
        private static ObjectId FindProfileInCorridor(Corridor corridor, ObjectId roadAlignmentId)
        {
            if (corridor == null) return ObjectId.Null;

            foreach (Baseline baseline in corridor.Baselines)
            {
                if (baseline != null
                    && baseline.AlignmentId == roadAlignmentId
                    && !baseline.ProfileId.IsNull
                    && baseline.ProfileId.IsValid)
                {
                    return baseline.ProfileId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Works out the station range of the fillet without its end extensions. Stored surface
        /// stations are used when both are present. Otherwise EXTENSION_LENGTH from the source
        /// polyline's XData is trimmed off both ends, and otherwise the whole alignment is used.
        /// Example: stations 0 to 40 with an extension of 5 give 5 to 35.
        /// </summary>
        private bool TryReadCoreStations(
            Transaction tr,
            Autodesk.Civil.DatabaseServices.Alignment filletAlignment,
            Dictionary<string, string> alignmentData,
            double stationTolerance,
            out double coreStart,
            out double coreEnd)
        {
            coreStart = filletAlignment.StartingStation;
            coreEnd = filletAlignment.EndingStation;

            double knownStart;
            double knownEnd;
            // Both keys must parse for the stored pair to be used. One value alone is ignored and
            // the extension route is tried instead.
            bool hasKnownStart = TryReadDouble(alignmentData, "START_SURFACE_END_STATION", out knownStart);
            bool hasKnownEnd = TryReadDouble(alignmentData, "END_SURFACE_START_STATION", out knownEnd);

            if (hasKnownStart && hasKnownEnd)
            {
                coreStart = knownStart;
                coreEnd = knownEnd;
            }
            else
            {
                string sourceHandle;
                if (alignmentData.TryGetValue("SOURCE_HANDLE", out sourceHandle) && !string.IsNullOrWhiteSpace(sourceHandle))
                {
                    ObjectId sourceId = GetObjectIdFromHandle(sourceHandle);
                    Polyline sourcePolyline = sourceId.IsNull ? null : tr.GetObject(sourceId, OpenMode.ForRead, false) as Polyline;
                    if (sourcePolyline != null)
                    {
                        // The source polyline's data is read through
                        // AutomaticIntersectionFilletService.ReadTargetXData rather than this
                        // class's ReadXData overloads.
                        Dictionary<string, string> targetData = AutomaticIntersectionFilletService.ReadTargetXData(sourcePolyline);
                        double extensionLength;
                        // An extension at or below GeometryTolerance, or one that is missing,
                        // leaves the full alignment range.
                        if (TryReadDouble(targetData, "EXTENSION_LENGTH", out extensionLength) && extensionLength > GeometryTolerance)
                        {
                            coreStart = filletAlignment.StartingStation + extensionLength;
                            coreEnd = filletAlignment.EndingStation - extensionLength;
                        }
                    }
                }
            }

            // Both ends are clamped into the alignment's own stations, so stored values outside it
            // cannot push a region off the alignment.
            coreStart = Math.Max(filletAlignment.StartingStation, coreStart);
            coreEnd = Math.Min(filletAlignment.EndingStation, coreEnd);

            // The range must be longer than twice the station tolerance and longer than 0.002.
            // With a tolerance of 0.01 it must exceed 0.02. An extension long enough to make the
            // ends cross gives a negative length and fails.
            double minimumUsableLength = Math.Max(stationTolerance * 2.0, 0.002);
            return coreEnd - coreStart > minimumUsableLength;
        }

        /// <summary>
        /// First tries the real crossings of the two road alignments and keeps the one nearest the
        /// reference point. If there are none, or IntersectWith throws, it takes straight tangent
        /// lines at the stored road stations, intersects them, and flags the result as extended.
        /// </summary>
        private static bool TryFindRoadIntersection(
            Autodesk.Civil.DatabaseServices.Alignment roadA,
            Autodesk.Civil.DatabaseServices.Alignment roadB,
            double stationA,
            double stationB,
            Point3d referencePoint,
            out Point3d intersection,
            out bool usedExtendedIntersection)
        {
            intersection = Point3d.Origin;
            usedExtendedIntersection = false;

            try
            {
                Point3dCollection points = new Point3dCollection();
                // OnBothOperands returns only points that lie on both alignments as drawn, not on
                // their extensions.
                roadA.IntersectWith(roadB, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
                if (points.Count > 0)
                {
                    double bestDistance = double.MaxValue;
                    Point3d best = points[0];
                    foreach (Point3d p in points)
                    {
                        double d = Distance2d(p, referencePoint);
                        if (d < bestDistance)
                        {
                            bestDistance = d;
                            best = p;
                        }
                    }

                    // Z is dropped because grouping, projection and XData all work in plan.
                    intersection = new Point3d(best.X, best.Y, 0.0);
                    return true;
                }
            }
            catch
            {
            }

            Point3d pointA;
            Vector3d directionA;
            Point3d pointB;
            Vector3d directionB;

            // A failed tangent sample on either road means no extended crossing can be formed, so
            // the method reports failure.
            if (!TryGetAlignmentPointAndDirection(roadA, stationA, out pointA, out directionA)
                || !TryGetAlignmentPointAndDirection(roadB, stationB, out pointB, out directionB))
            {
                return false;
            }

            Point3d extendedIntersection;
            if (!TryIntersectInfiniteLines2d(pointA, directionA, pointB, directionB, out extendedIntersection))
            {
                return false;
            }

            intersection = extendedIntersection;
            usedExtendedIntersection = true;
            return true;
        }

        /// <summary>
        /// Estimates the plan tangent at a station by sampling points a small step on each side,
        /// clamped to the alignment's ends. The step is 0.1% of the length, held between 0.001 and
        /// 0.1. A 50-long alignment gives 0.05, a 500-long one gives 0.1 and a 0.5-long one gives
        /// 0.001.
        /// </summary>
        private static bool TryGetAlignmentPointAndDirection(
            Autodesk.Civil.DatabaseServices.Alignment alignment,
            double requestedStation,
            out Point3d point,
            out Vector3d direction)
        {
            point = Point3d.Origin;
            direction = Vector3d.XAxis;

            if (alignment == null) return false;

            double station = Clamp(requestedStation, alignment.StartingStation, alignment.EndingStation);
            double length = alignment.EndingStation - alignment.StartingStation;
            double step = Math.Min(0.1, Math.Max(0.001, length * 0.001));
            double s1 = Math.Max(alignment.StartingStation, station - step);
            double s2 = Math.Min(alignment.EndingStation, station + step);

            // At an end only one side is sampled, but the span between the two samples must still
            // be positive.
            if (s2 - s1 <= GeometryTolerance) return false;

            Point3d p1 = GetAlignmentPoint(alignment, s1);
            Point3d p2 = GetAlignmentPoint(alignment, s2);
            Vector3d rawDirection = p2 - p1;
            rawDirection = new Vector3d(rawDirection.X, rawDirection.Y, 0.0);

            if (rawDirection.Length <= GeometryTolerance) return false;

            // The point is taken at the clamped station, not the requested one, so the tangent
            // line passes through a real point of the alignment.
            point = GetAlignmentPoint(alignment, station);
            direction = rawDirection.GetNormal();
            return true;
        }

        /// <summary>
        /// Solves pointA + t·directionA = pointB + s·directionB with 2D cross products, where t =
        /// cross(B−A, dirB) / cross(dirA, dirB). Example: A (0,0) with direction (1,0), and B (5,3)
        /// with direction (0,1). The denominator is 1 and the numerator is 5, so t = 5 and the
        /// crossing is (5,0).
        /// </summary>
        private static bool TryIntersectInfiniteLines2d(
            Point3d pointA,
            Vector3d directionA,
            Point3d pointB,
            Vector3d directionB,
            out Point3d intersection)
        {
            intersection = Point3d.Origin;
            double cross = Cross2d(directionA, directionB);
            // A near-zero cross product means the lines are parallel or coincident, which gives no
            // single crossing point.
            if (Math.Abs(cross) <= 0.0000000001) return false;

            Vector3d fromAToB = pointB - pointA;
            double t = Cross2d(fromAToB, directionB) / cross;

            intersection = new Point3d(
                pointA.X + directionA.X * t,
                pointA.Y + directionA.Y * t,
                0.0);

            return true;
        }

        /// <summary>
        /// Z component of the 3D cross product of two plan vectors. It is zero when the vectors are
        /// parallel.
        /// </summary>
        private static double Cross2d(Vector3d first, Vector3d second)
        {
            return first.X * second.Y - first.Y * second.X;
        }

        /// <summary>
        /// Converts the road crossing to a station on the fillet and keeps it inside the core range
        /// pulled in by one station tolerance at each end. Reports whether the station moved by
        /// more than the tolerance.
        /// </summary>
        private static bool TryProjectPointToFilletStation(
            Autodesk.Civil.DatabaseServices.Alignment filletAlignment,
            Point3d point,
            double coreStart,
            double coreEnd,
            double stationTolerance,
            out double station,
            out bool wasClamped)
        {
            station = 0.0;
            wasClamped = false;

            if (filletAlignment == null) return false;

            double rawStation = 0.0;
            double offset = 0.0;

            try
            {
                // If StationOffset throws, the fallback takes whichever end of the alignment is
                // nearer the point and marks the result as clamped.
                filletAlignment.StationOffset(point.X, point.Y, ref rawStation, ref offset);
            }
            catch
            {
                try
                {
                    double s1 = filletAlignment.StartingStation;
                    double s2 = filletAlignment.EndingStation;
                    Point3d p1 = GetAlignmentPoint(filletAlignment, s1);
                    Point3d p2 = GetAlignmentPoint(filletAlignment, s2);
                    double d1 = Distance2d(point, p1);
                    double d2 = Distance2d(point, p2);
                    rawStation = d1 <= d2 ? s1 : s2;
                    wasClamped = true;
                }
                catch
                {
                    return false;
                }
            }

            // Example: a core of 5 to 35 with tolerance 0.01 gives a safe range of 5.01 to 34.99,
            // so a raw station of 40 becomes 34.99 with wasClamped true. When the core is shorter
            // than two tolerances, the core itself is used.
            double safeStart = coreStart + stationTolerance;
            double safeEnd = coreEnd - stationTolerance;
            if (safeEnd <= safeStart)
            {
                safeStart = coreStart;
                safeEnd = coreEnd;
            }

            double clampedStation = Clamp(rawStation, safeStart, safeEnd);
            wasClamped = wasClamped || Math.Abs(clampedStation - rawStation) > stationTolerance;
            station = clampedStation;

            // The final check allows one tolerance beyond each core end.
            return station >= coreStart - stationTolerance && station <= coreEnd + stationTolerance;
        }

        /// <summary>
        /// Returns the plan point on the centreline at zero offset, with Z set to 0.
        /// </summary>
        private static Point3d GetAlignmentPoint(Autodesk.Civil.DatabaseServices.Alignment alignment, double station)
        {
            double x = 0.0;
            double y = 0.0;
            alignment.PointLocation(station, 0.0, ref x, ref y);
            return new Point3d(x, y, 0.0);
        }

        #endregion

        #region Grouping

        /// <summary>
        /// Clusters fillets that connect the same road pair and whose crossing lies within the
        /// grouping tolerance of a group's current point. The first matching group wins. Groups are
        /// searched in creation order, so input order can change the clustering when crossings lie
        /// near the tolerance.
        /// </summary>
        private List<FilletIntersectionGroup> GroupFilletsByIntersection(
            IList<FilletCorridorBaselineDefinition> fillets,
            double groupingTolerance)
        {
            List<FilletIntersectionGroup> groups = new List<FilletIntersectionGroup>();

            foreach (FilletCorridorBaselineDefinition fillet in fillets)
            {
                string roadPairKey = BuildRoadPairKey(fillet.RoadAAlignmentHandle, fillet.RoadBAlignmentHandle);
                FilletIntersectionGroup matchingGroup = null;

                foreach (FilletIntersectionGroup group in groups)
                {
                    if (!string.Equals(group.RoadPairKey, roadPairKey, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The group point is recalculated after each addition, so later fillets are
                    // measured against the updated point rather than the first fillet's crossing.
                    if (Distance2d(group.IntersectionPoint, fillet.RoadIntersectionPoint) <= groupingTolerance)
                    {
                        matchingGroup = group;
                        break;
                    }
                }

                if (matchingGroup == null)
                {
                    string roadAHandle = fillet.RoadAAlignmentHandle;
                    string roadBHandle = fillet.RoadBAlignmentHandle;
                    string roadAName = fillet.RoadAAlignmentName;
                    string roadBName = fillet.RoadBAlignmentName;

                    // Road A and road B are stored in handle order, matching BuildRoadPairKey.
                    // Names in the corridor name and XData therefore do not depend on which end of
                    // the first fillet was its start.
                    if (string.Compare(roadAHandle, roadBHandle, StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        Swap(ref roadAHandle, ref roadBHandle);
                        Swap(ref roadAName, ref roadBName);
                    }

                    matchingGroup = new FilletIntersectionGroup
                    {
                        RoadPairKey = roadPairKey,
                        RoadAHandle = roadAHandle,
                        RoadBHandle = roadBHandle,
                        RoadAName = roadAName,
                        RoadBName = roadBName,
                        IntersectionPoint = fillet.RoadIntersectionPoint
                    };

                    groups.Add(matchingGroup);
                }

                matchingGroup.Fillets.Add(fillet);
                matchingGroup.RecalculateIntersectionPoint();
            }

            // Keys are built only after all fillets are placed, so each key uses its group's final
            // point.
            foreach (FilletIntersectionGroup group in groups)
            {
                group.Key = BuildGroupKey(group.RoadPairKey, group.IntersectionPoint, groupingTolerance);
            }

            // Groups are sorted by crossing X, then Y. This order sets the sequence numbers in
            // corridor names.
            List<FilletIntersectionGroup> orderedGroups = groups
                .OrderBy(group => group.IntersectionPoint.X)
                .ThenBy(group => group.IntersectionPoint.Y)
                .ToList();

            return orderedGroups;
        }

        #endregion

        #region Target assignment

        /// <summary>
        /// Writes road targets onto one region's target slots. The mapping resolves which slot is
        /// the horizontal target and which is the elevation target. Matched slots receive road
        /// alignments or road profiles. When no slot of a kind is matched, a warning is added for
        /// that kind.
        /// </summary>
        private static void ApplyRoadTargets(
            BaselineRegion region,
            FilletCorridorBaselineDefinition fillet,
            FilletIntersectionCorridorOptions options,
            FilletIntersectionCorridorResult result)
        {
            bool anyChanged = false;
            bool assignedHorizontal = false;
            bool assignedLinear = false;
            bool horizontalWasAmbiguous;
            bool linearWasAmbiguous;

            // Targets are edited on this collection and written back with SetTargets below. The
            // using block disposes the collection afterwards.
            using (SubassemblyTargetInfoCollection targets = region.GetTargets())
            {
                // The out flags are used only to choose between the two warning texts shown when
                // no slot of that kind was assigned.
                KavsakTargetIdentity horizontalIdentity = KavsakTargetMappingResolver.ResolveHorizontal(targets, options.TargetMapping, out horizontalWasAmbiguous);
                KavsakTargetIdentity linearIdentity = KavsakTargetMappingResolver.ResolveElevation(targets, options.TargetMapping, out linearWasAmbiguous);

                foreach (SubassemblyTargetInfo target in targets)
                {
                    try
                    {
                        if (horizontalIdentity != null && horizontalIdentity.Matches(target))
                        {
                            // The flag is set before ids are written. A slot whose assignment
                            // throws gets a per-slot warning, but not the "no slot" warning.
                            assignedHorizontal = true;
                            if (target.TargetType == MultipleHorizontalTargetType)
                            {
                                // A multiple target receives both roads. CreateObjectIdCollection
                                // drops null, invalid and repeated ids, so the list can hold fewer
                                // than two.
                                target.TargetIds = CreateObjectIdCollection(
                                    fillet.RoadAAlignmentId,
                                    fillet.RoadBAlignmentId);

                                if (options.SetMultipleTargetOptionToNearest)
                                {
                                    target.TargetToOption = NearestTargetOption;
                                }
                            }
                            else if (target.TargetType == HorizontalTargetType)
                            {
                                // A single horizontal target receives road A's alignment only.
                                target.TargetIds = CreateObjectIdCollection(fillet.RoadAAlignmentId);
                            }

                            // Counted even when TargetType matches neither form and no ids were
                            // written.
                            result.HorizontalTargetSlotCount++;
                            anyChanged = true;
                        }

                        if (linearIdentity != null && linearIdentity.Matches(target))
                        {
                            assignedLinear = true;
                            if (target.TargetType == MultipleElevationTargetType)
                            {
                                target.TargetIds = CreateObjectIdCollection(
                                    fillet.RoadAProfileId,
                                    fillet.RoadBProfileId);

                                if (options.SetMultipleTargetOptionToNearest)
                                {
                                    target.TargetToOption = NearestTargetOption;
                                }
                            }
                            else if (target.TargetType == ElevationTargetType)
                            {
                                // A single elevation target receives road A's baseline profile
                                // only.
                                target.TargetIds = CreateObjectIdCollection(fillet.RoadAProfileId);
                            }

                            result.ElevationTargetSlotCount++;
                            anyChanged = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.TargetWarningCount++;
                        result.AddMessage(fillet.AlignmentName + " / " + target.DisplayName + ": Hedef atanamadı: " + ex.Message);
                    }
                }

                // Nothing is written back when no slot matched, which leaves the region's targets
                // as they were.
                if (anyChanged) region.SetTargets(targets);
            }

            if (!assignedHorizontal)
            {
                result.TargetWarningCount++;
                result.AddMessage(fillet.AlignmentName + (horizontalWasAmbiguous
                    ? ": Birden fazla yatay hedef alanı bulundu. Tipkesit Hedefleri formundan Fillet kavşak yatay hedefini seçin."
                    : ": Fillet tipkesitinde seçilmiş/kullanılabilir yatay hedef alanı bulunamadı."));
            }

            if (!assignedLinear)
            {
                result.TargetWarningCount++;
                result.AddMessage(fillet.AlignmentName + (linearWasAmbiguous
                    ? ": Birden fazla kot hedef alanı bulundu. Tipkesit Hedefleri formundan Fillet kavşak kot hedefini seçin."
                    : ": Fillet tipkesitinde seçilmiş/kullanılabilir kot hedef alanı bulunamadı."));
            }
        }


        /// <summary>
        /// Adds stations 0.005 inside each end of the region, unless a station already lies within
        /// 0.0001 of that spot. For example, a region from 5 to 35 gets 5.005 and 34.995. Results
        /// go into the regular-frequency counters.
        /// </summary>
        private static void AddRegionBoundaryTransitionFrequencies(
            BaselineRegion region,
            FilletCorridorBaselineDefinition fillet,
            FilletIntersectionCorridorOptions options,
            FilletIntersectionCorridorResult result)
        {
            const double regionInset = 0.005;
            const double regionInsetTolerance = 0.0001;

            if (region == null || fillet == null || options == null || result == null) return;

            double regionStart = region.StartStation;
            double regionEnd = region.EndStation;
            // Regions of 0.0101 or shorter are skipped, because the two inset stations would meet
            // or cross.
            if (regionEnd - regionStart <= 0.0101) return;

            List<double> existing = new List<double>();
            // If SortedStations throws, the duplicate check sees no existing stations and both
            // inserts are attempted.
            try
            {
                double[] stations = region.SortedStations();
                if (stations != null) existing.AddRange(stations);
            }
            catch
            {
            }

            double[] requestedStations =
            {
                regionStart + regionInset,
                regionEnd - regionInset
            };

            string[] comments =
            {
                "Fillet region başlangıç geçişi +0.005 m",
                "Fillet region bitiş geçişi -0.005 m"
            };

            for (int i = 0; i < requestedStations.Length; i++)
            {
                double station = requestedStations[i];
                bool exists = existing.Any(value => Math.Abs(value - station) <= regionInsetTolerance);
                if (exists)
                {
                    result.SkippedExistingRegularFrequencyCount++;
                    continue;
                }

                try
                {
                    region.AddStation(station, comments[i]);
                    // Added stations join the local list, so the second request is also checked
                    // against the first.
                    existing.Add(station);
                    result.AddedRegularFrequencyCount++;
                }
                catch (Exception ex)
                {
                    result.FailedRegularFrequencyCount++;
                    result.AddMessage(fillet.AlignmentName + ": Region geçiş frekansı eklenemedi ("
                        + station.ToString("F3", CultureInfo.InvariantCulture) + "): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Adds stations at every interval from the region start, stopping one tolerance short of
        /// the end. Example: a region from 5 to 35 with interval 10 and tolerance 0.01 gets 15 and
        /// 25. Station 35 is not added because it is not below 34.99.
        /// </summary>
        private static void AddRegularIntervalFrequencies(
            BaselineRegion region,
            FilletCorridorBaselineDefinition fillet,
            FilletIntersectionCorridorOptions options,
            FilletIntersectionCorridorResult result)
        {
            double interval = options.RegularFrequencyInterval;
            // An interval no larger than the station tolerance adds nothing.
            if (interval <= options.StationTolerance) return;

            double regionStart = region.StartStation;
            double regionEnd = region.EndStation;
            double regionLength = regionEnd - regionStart;
            // A region no longer than one interval plus the tolerance gets no regular stations.
            if (regionLength <= interval + options.StationTolerance) return;

            List<double> existing = new List<double>();
            try
            {
                double[] stations = region.SortedStations();
                if (stations != null) existing.AddRange(stations);
            }
            catch
            {
            }

            int localSequence = 1;
            for (double station = regionStart + interval;
                station < regionEnd - options.StationTolerance;
                station += interval)
            {
                // Rounding to six decimals removes drift from the repeated floating additions
                // before the duplicate check and the insert.
                double candidate = Math.Round(station, 6);
                bool exists = existing.Any(value => Math.Abs(value - candidate) <= options.StationTolerance);
                if (exists)
                {
                    result.SkippedExistingRegularFrequencyCount++;
                    // The sequence advances for skipped stations too, so comment numbers follow
                    // position along the region.
                    localSequence++;
                    continue;
                }

                try
                {
                    region.AddStation(candidate, "Fillet düzenli frekans " + localSequence.ToString());
                    existing.Add(candidate);
                    result.AddedRegularFrequencyCount++;
                }
                catch (Exception ex)
                {
                    result.FailedRegularFrequencyCount++;
                    result.AddMessage(fillet.AlignmentName + ": Düzenli frekans eklenemedi ("
                        + candidate.ToString("F3", CultureInfo.InvariantCulture) + "): " + ex.Message);
                }

                localSequence++;
            }
        }

        /// <summary>
        /// Adds a station at the road crossing taken from the fillet definition. A station outside
        /// the region by more than the tolerance is clamped to one tolerance inside it. Either that
        /// clamp or the earlier projection clamp is counted.
        /// </summary>
        private static void AddMandatoryIntersectionFrequency(
            BaselineRegion region,
            FilletCorridorBaselineDefinition fillet,
            FilletIntersectionCorridorOptions options,
            FilletIntersectionCorridorResult result)
        {
            double station = fillet.IntersectionStationOnFillet;
            if (station < region.StartStation - options.StationTolerance || station > region.EndStation + options.StationTolerance)
            {
                station = Clamp(station, region.StartStation + options.StationTolerance, region.EndStation - options.StationTolerance);
                result.ClampedIntersectionFrequencyCount++;
            }
            else if (fillet.IntersectionFrequencyWasClamped)
            {
                result.ClampedIntersectionFrequencyCount++;
            }

            try
            {
                double[] stations = region.SortedStations();
                if (stations != null)
                {
                    foreach (double existing in stations)
                    {
                        // A station already within 0.0001 counts as added and returns. The counter
                        // therefore reflects coverage rather than inserts.
                        if (Math.Abs(existing - station) <= 0.0001)
                        {
                            result.AddedIntersectionFrequencyCount++;
                            return;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                region.AddStation(station, "İki yol ekseni kesişimi");
                result.AddedIntersectionFrequencyCount++;
            }
            catch (Exception ex)
            {
                // A failure here is counted as a target warning, while the other station helpers
                // count failures as regular-frequency failures.
                result.TargetWarningCount++;
                result.AddMessage(fillet.AlignmentName + ": Eksen kesişim frekansı eklenemedi ("
                    + station.ToString("F3", CultureInfo.InvariantCulture) + "): " + ex.Message);
            }
        }

        #endregion

        #region XData/database helpers

        /// <summary>
        /// Maps GROUP_KEY to corridor id for every corridor stamped with the generated role. Keys
        /// compare case-insensitively, and a repeated key keeps the last corridor seen.
        /// </summary>
        private Dictionary<string, ObjectId> ReadExistingGeneratedCorridors(Transaction tr)
        {
            Dictionary<string, ObjectId> result = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

            foreach (ObjectId corridorId in _civilDocument.CorridorCollection)
            {
                Corridor corridor = tr.GetObject(corridorId, OpenMode.ForRead, false) as Corridor;
                if (corridor == null) continue;

                Dictionary<string, string> data = ReadXData(corridor, GeneratedCorridorRegAppName);
                string role;
                if (!data.TryGetValue("ROLE", out role) || !string.Equals(role, GeneratedCorridorRole, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string groupKey;
                if (data.TryGetValue("GROUP_KEY", out groupKey) && !string.IsNullOrWhiteSpace(groupKey))
                {
                    result[groupKey] = corridorId;
                }
            }

            return result;
        }

        /// <summary>
        /// Case-insensitive set of all corridor names in the drawing, so new names differing only
        /// by case are made unique.
        /// </summary>
        private HashSet<string> ReadCorridorNames(Transaction tr)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (ObjectId corridorId in _civilDocument.CorridorCollection)
            {
                Corridor corridor = tr.GetObject(corridorId, OpenMode.ForRead, false) as Corridor;
                if (corridor != null) result.Add(corridor.Name);
            }

            return result;
        }

        /// <summary>
        /// Stamps the corridor with its group key, road pair, road handles and names, and crossing
        /// coordinates. It also records the assembly handle and name, the baseline count and the
        /// UTC creation time in "o" format. ROLE and GROUP_KEY are what later runs read back.
        /// </summary>
        private static void WriteGeneratedCorridorXData(
            Corridor corridor,
            FilletIntersectionGroup group,
            string assemblyHandle,
            string assemblyName,
            int baselineCount)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            values["ROLE"] = GeneratedCorridorRole;
            values["GROUP_KEY"] = group.Key;
            values["ROAD_PAIR_KEY"] = group.RoadPairKey;
            values["ROAD_A_HANDLE"] = group.RoadAHandle;
            values["ROAD_A_NAME"] = group.RoadAName;
            values["ROAD_B_HANDLE"] = group.RoadBHandle;
            values["ROAD_B_NAME"] = group.RoadBName;
            // The round-trip format keeps the coordinate exactly and independent of the current
            // culture.
            values["INTERSECTION_X"] = FormatDouble(group.IntersectionPoint.X);
            values["INTERSECTION_Y"] = FormatDouble(group.IntersectionPoint.Y);
            values["ASSEMBLY_HANDLE"] = assemblyHandle;
            values["ASSEMBLY_NAME"] = assemblyName;
            values["BASELINE_COUNT"] = baselineCount.ToString(CultureInfo.InvariantCulture);
            values["CREATED_UTC"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            WriteXData(corridor, GeneratedCorridorRegAppName, values);
        }

        /// <summary>
        /// Builds an id list in first-seen order, skipping null, invalid and repeated ids.
        /// </summary>
        private static ObjectIdCollection CreateObjectIdCollection(params ObjectId[] objectIds)
        {
            ObjectIdCollection result = new ObjectIdCollection();

            foreach (ObjectId objectId in objectIds)
            {
                if (objectId.IsNull || !objectId.IsValid) continue;
                if (ContainsObjectId(result, objectId)) continue;

                result.Add(objectId);
            }

            return result;
        }

        /// <summary>
        /// Linear search, used on lists that CreateObjectIdCollection builds from at most two ids.
        /// </summary>
        private static bool ContainsObjectId(ObjectIdCollection collection, ObjectId objectId)
        {
            foreach (ObjectId existing in collection)
            {
                if (existing == objectId) return true;
            }

            return false;
        }

        /// <summary>
        /// Checks names only against the baselines already in this corridor. The requested name is
        /// capped at 120 characters before de-duplication.
        /// </summary>
        private static string GetUniqueBaselineName(Corridor corridor, string requestedName, int sequence)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Baseline baseline in corridor.Baselines)
            {
                if (baseline != null) names.Add(baseline.Name);
            }

            string name = Truncate(string.IsNullOrWhiteSpace(requestedName)
                ? "BL_FILLET_" + sequence.ToString()
                : requestedName, 120);

            return GetUniqueName(name, names);
        }

        /// <summary>
        /// Joins the prefix, a three-digit sequence and the sanitized road names, capped at 120
        /// characters. Example: prefix "P_", sequence 7 and roads "R1" and "R 2" give
        /// "P_007_R1_R_2". A blank prefix falls back to KVS_KAVSAK_.
        /// </summary>
        private static string BuildCorridorName(string prefix, int sequence, string roadAName, string roadBName)
        {
            string safePrefix = string.IsNullOrWhiteSpace(prefix) ? "KVS_KAVSAK_" : prefix;
            string raw = safePrefix + sequence.ToString("000") + "_" + SanitizeName(roadAName) + "_" + SanitizeName(roadBName);
            return Truncate(raw, 120);
        }

        /// <summary>
        /// Returns the requested name unchanged if it is free. Otherwise it tries _2, _3 and so on,
        /// shortening the base so the total stays within 120 characters. With "C" and "C_2" taken,
        /// "C_3" is returned.
        /// </summary>
        private static string GetUniqueName(string requestedName, ISet<string> existingNames)
        {
            if (!existingNames.Contains(requestedName)) return requestedName;

            int index = 2;
            string candidate;
            do
            {
                string suffix = "_" + index.ToString();
                candidate = Truncate(requestedName, 120 - suffix.Length) + suffix;
                index++;
            }
            while (existingNames.Contains(candidate));

            return candidate;
        }

        /// <summary>
        /// Trims the text, replaces each listed character with an underscore, collapses repeated
        /// spaces, then turns spaces into underscores. Blank input gives YOL. Example: " Yol  A:1 "
        /// becomes "Yol_A_1".
        /// </summary>
        private static string SanitizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "YOL";

            char[] invalid = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', '=', ',' };
            string result = value.Trim();
            foreach (char c in invalid) result = result.Replace(c, '_');
            while (result.Contains("  ")) result = result.Replace("  ", " ");
            return result.Replace(' ', '_');
        }

        /// <summary>
        /// Null, empty or short strings pass through unchanged.
        /// </summary>
        private static string Truncate(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maximumLength) return value;
            return value.Substring(0, maximumLength);
        }

        /// <summary>
        /// Orders the two handles ordinally, ignoring case, so either argument order gives the same
        /// key. For example, "2F" and "1A" give "1A|2F".
        /// </summary>
        private static string BuildRoadPairKey(string firstHandle, string secondHandle)
        {
            if (string.Compare(firstHandle, secondHandle, StringComparison.OrdinalIgnoreCase) <= 0)
            {
                return firstHandle + "|" + secondHandle;
            }

            return secondHandle + "|" + firstHandle;
        }

        /// <summary>
        /// Rounds the crossing onto a grid whose cell is the grouping tolerance, with a minimum of
        /// 0.01. Example: tolerance 2 and point (101.3, 48.9) give cells 51 and 24, so the key is
        /// "pair|51|24". Crossings near a cell edge can round to different cells even when they lie
        /// within the tolerance of each other.
        /// </summary>
        private static string BuildGroupKey(string roadPairKey, Point3d intersectionPoint, double groupingTolerance)
        {
            double bucketSize = Math.Max(0.01, groupingTolerance);
            long x = (long)Math.Round(intersectionPoint.X / bucketSize);
            long y = (long)Math.Round(intersectionPoint.Y / bucketSize);
            return roadPairKey + "|" + x.ToString(CultureInfo.InvariantCulture) + "|" + y.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Plan distance; Z is ignored.
        /// </summary>
        private static double Distance2d(Point3d first, Point3d second)
        {
            double dx = first.X - second.X;
            double dy = first.Y - second.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Bounds the value to the range, testing the minimum before the maximum.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }

        private static void Swap(ref string first, ref string second)
        {
            string temp = first;
            first = second;
            second = temp;
        }

        /// <summary>
        /// Parses hexadecimal text into a handle and looks it up without creating an id. Any parse
        /// or lookup exception gives ObjectId.Null. For example, "2A3" parses to 675.
        /// </summary>
        private ObjectId GetObjectIdFromHandle(string handleText)
        {
            if (string.IsNullOrWhiteSpace(handleText)) return ObjectId.Null;

            try
            {
                long handleValue = Convert.ToInt64(handleText, 16);
                return _database.GetObjectId(false, new Handle(handleValue), 0);
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Parses with the invariant culture and without thousands separators. "12.5" reads as
        /// 12.5, while "12,5" fails and leaves 0.0.
        /// </summary>
        private static bool TryReadDouble(IDictionary<string, string> values, string key, out double value)
        {
            value = 0.0;
            string raw;
            if (values == null || !values.TryGetValue(key, out raw) || string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// "R" gives text that parses back to the same double, using the invariant culture.
        /// </summary>
        private static string FormatDouble(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One overload for each concrete type whose GetXDataForApplication is called. A null
        /// object gives an empty case-insensitive dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadXData(Autodesk.Civil.DatabaseServices.Alignment obj, string regAppName)
        {
            if (obj == null) return NewValueDictionary();
            return ParseXData(obj.GetXDataForApplication(regAppName));
        }

        private static Dictionary<string, string> ReadXData(Profile obj, string regAppName)
        {
            if (obj == null) return NewValueDictionary();
            return ParseXData(obj.GetXDataForApplication(regAppName));
        }

        private static Dictionary<string, string> ReadXData(Corridor obj, string regAppName)
        {
            if (obj == null) return NewValueDictionary();
            return ParseXData(obj.GetXDataForApplication(regAppName));
        }

        /// <summary>
        /// Turns an XData buffer into a case-insensitive key/value map, reading only ASCII-string
        /// entries. The buffer is disposed after reading.
        /// </summary>
        private static Dictionary<string, string> ParseXData(ResultBuffer buffer)
        {
            Dictionary<string, string> values = NewValueDictionary();
            if (buffer == null) return values;

            using (buffer)
            {
                ResultBufferEnumerator enumerator = buffer.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    TypedValue tv = enumerator.Current;
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString || tv.Value == null) continue;

                    string raw = tv.Value.ToString();
                    int index = raw.IndexOf('=');
                    // Entries without '=' or beginning with it are skipped. The split is at the
                    // first '=', so values may contain '='. A repeated key keeps the later value.
                    if (index <= 0) continue;

                    string key = raw.Substring(0, index);
                    string value = raw.Substring(index + 1);
                    values[key] = value;
                }
            }

            return values;
        }

        /// <summary>
        /// Keys compare case-insensitively, so lookups such as "ROLE" match however the key was
        /// written.
        /// </summary>
        private static Dictionary<string, string> NewValueDictionary()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Assigning XData replaces the existing entries for the application named in the buffer.
        /// The buffer is disposed once it has been assigned.
        /// </summary>
        private static void WriteXData(Corridor obj, string regAppName, IDictionary<string, string> values)
        {
            if (obj == null) return;
            using (ResultBuffer buffer = BuildXDataBuffer(regAppName, values))
            {
                obj.XData = buffer;
            }
        }

        /// <summary>
        /// The buffer begins with the application name, followed by one "KEY=VALUE" string for each
        /// pair. A null value is written as an empty value.
        /// </summary>
        private static ResultBuffer BuildXDataBuffer(string regAppName, IDictionary<string, string> values)
        {
            List<TypedValue> typedValues = new List<TypedValue>();
            typedValues.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, regAppName));

            foreach (KeyValuePair<string, string> pair in values)
            {
                typedValues.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                    pair.Key + "=" + (pair.Value ?? string.Empty)));
            }

            return new ResultBuffer(typedValues.ToArray());
        }

        /// <summary>
        /// Adds the application name to the RegApp table when it is not already there, upgrading
        /// the table to write only in that case. The new record is registered with the transaction.
        /// </summary>
        private void EnsureRegApp(Transaction tr, string regAppName)
        {
            RegAppTable regAppTable = tr.GetObject(_database.RegAppTableId, OpenMode.ForRead, false) as RegAppTable;
            if (regAppTable == null || regAppTable.Has(regAppName)) return;

            regAppTable.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord();
            record.Name = regAppName;
            regAppTable.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        #endregion

        #region Validation

        /// <summary>
        /// Guards CreateIntersectionCorridors. Each rule throws with its own message: a null
        /// options object, an unusable assembly id, or a zero or negative grouping tolerance,
        /// station tolerance or frequency interval.
        /// </summary>
        private static void ValidateOptions(FilletIntersectionCorridorOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            if (options.AssemblyId.IsNull || !options.AssemblyId.IsValid) throw new ArgumentException("Assembly seçimi geçersiz.");
            if (options.IntersectionGroupingTolerance <= 0) throw new ArgumentException("Kavşak gruplama toleransı sıfırdan büyük olmalıdır.");
            if (options.StationTolerance <= 0) throw new ArgumentException("Kilometre toleransı sıfırdan büyük olmalıdır.");
            if (options.RegularFrequencyInterval <= 0) throw new ArgumentException("Düzenli frekans aralığı sıfırdan büyük olmalıdır.");
        }

        #endregion
    }
}
