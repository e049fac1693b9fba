/*
 * Reworks corridor baseline regions around intersection fillets. Fillet alignments tagged in XData
 * first yield, per connected road, a station interval from the fillet tangent point to the road
 * axes' crossing. ApplyRules then classifies every region of each matching baseline by how many
 * fillets overlap it: single-fillet regions get the half-road assembly away from the fillet,
 * multi-fillet regions are removed, and road-edge polylines are queued as width targets.
 * Transition stations go just inside region ends, the corridor is rebuilt, and queued targets are
 * then written and followed by a second rebuild.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace _valmeTia
{
    /// <summary>
    /// Holds only the document, its Civil document and its database. Every ApplyRules call
    /// recomputes influences and road-edge candidates from the drawing, and nothing carries over
    /// from one call to the next.
    /// </summary>
    internal sealed class FilletRoadRegionRuleService
    {
        /// <summary>
        /// Application name under which fillet alignments store KEY=VALUE text entries;
        /// ReadInfluences reads alignment XData only under this name.
        /// </summary>
        private const string FilletRegAppName = "1E1_KAVSAK_FILLET";
        /// <summary>
        /// Value that the ROLE entry must hold, compared case-insensitively, for an alignment to
        /// count as a fillet. Other alignments are skipped before FoundFilletCount is incremented.
        /// </summary>
        private const string FilletAlignmentRole = "FILLET_ALIGNMENT";
        /// <summary>
        /// Threshold in drawing units. Vectors shorter than this count as zero length, influence
        /// intervals this short or shorter are dropped, and cross products within plus or minus
        /// this value give an Unknown side.
        /// </summary>
        private const double GeometryTolerance = 0.000001;
        /// <summary>
        /// Gap kept between a region boundary and the transition station added inside it. For a
        /// region 100.000 to 120.000 the stations go at 100.005 and 119.995. It is also the lower
        /// clamp of the sample insets used when validating road edges.
        /// </summary>
        private const double RegionTransitionFrequencyInset = 0.005;
        /// <summary>
        /// Stations closer than this are treated as one, both when checking a region for an
        /// existing frequency station and when de-duplicating sample stations.
        /// </summary>
        private const double RegionTransitionFrequencyTolerance = 0.0001;

        /// <summary>
        /// Side of a horizontal target slot, read from its assembly group name. The full-road
        /// writer and its verifier use it to send the left and right edge lists to the matching
        /// slots.
        /// </summary>
        private enum FullRoadTargetSide
        {
            Unknown,
            Left,
            Right
        }

        /// <summary>
        /// The document is kept for locking, and the Civil document is kept for enumerating
        /// corridors and alignments.
        /// </summary>
        private readonly Document _document;
        private readonly CivilDocument _civilDocument;
        private readonly Database _database;

        /// <summary>
        /// Both arguments are required. The database is taken from the document, so handle lookups
        /// and model-space scans run against the same drawing as the corridors.
        /// </summary>
        public FilletRoadRegionRuleService(Document document, CivilDocument civilDocument)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _civilDocument = civilDocument ?? throw new ArgumentNullException(nameof(civilDocument));
            _database = document.Database;
        }

        /// <summary>
        /// Entry point. The right-half assembly is assigned where the fillet lies left of the road,
        /// and the left-half assembly where it lies right. The two mappings choose which horizontal
        /// target slot receives road edges for road 1 and road 2 of a fillet pair. stationTolerance
        /// is both the allowed gap when matching tangent stations to region boundaries and the
        /// minimum overlap for a fillet to count against a region.
        /// </summary>
        public FilletRoadRegionRuleResult ApplyRules(
            ISet<string> selectedFilletAlignmentNames,
            ObjectId rightHalfAssemblyId,
            string rightHalfAssemblyName,
            KavsakTargetMapping road1TargetMapping,
            ObjectId leftHalfAssemblyId,
            string leftHalfAssemblyName,
            KavsakTargetMapping road2TargetMapping,
            double stationTolerance)
        {
            // Arguments are checked before the document is locked, so bad input throws without
            // opening a transaction. Assembly names appear only in messages and in the result, so
            // they are not checked.
            if (rightHalfAssemblyId.IsNull || !rightHalfAssemblyId.IsValid)
                throw new ArgumentException("Sağ yarım yol tipkesiti geçersiz.");
            if (leftHalfAssemblyId.IsNull || !leftHalfAssemblyId.IsValid)
                throw new ArgumentException("Sol yarım yol tipkesiti geçersiz.");
            if (stationTolerance <= 0.0)
                throw new ArgumentException("Kilometre toleransı sıfırdan büyük olmalıdır.");

            // Per-item failures are recorded in this object as counters and messages instead of
            // being thrown, and it is returned after the commit.
            FilletRoadRegionRuleResult result = new FilletRoadRegionRuleResult
            {
                RightHalfAssemblyName = rightHalfAssemblyName,
                LeftHalfAssemblyName = leftHalfAssemblyName
            };

            // The document lock and one transaction cover every corridor. If an exception escapes
            // the per-item catches, Commit is never reached, and disposing the transaction
            // discards every change made in this call, including corridors already rebuilt.
            using (_document.LockDocument())
            using (Transaction tr = _database.TransactionManager.StartTransaction())
            {
                // Influences are computed once for the whole drawing and grouped by road
                // alignment. The later nearest-station searches use OrderBy, which is stable, so
                // when two influences are equally near, the one with the earlier interval is
                // chosen.
                List<FilletRoadInfluence> influences = ReadInfluences(tr, selectedFilletAlignmentNames, stationTolerance, result);
                Dictionary<ObjectId, List<FilletRoadInfluence>> influencesByRoad = influences
                    .GroupBy(item => item.RoadAlignmentId)
                    .ToDictionary(group => group.Key, group => group.OrderBy(item => item.IntervalStart).ThenBy(item => item.IntervalEnd).ToList());
                // Model-space polyline ids are gathered once and reused for every region of every
                // corridor, so polylines created during this call are never candidates.
                List<ObjectId> roadEdgeCandidateIds = CollectRoadEdgePolylineCandidateIds(tr);

                foreach (ObjectId corridorId in _civilDocument.CorridorCollection)
                {
                    result.ScannedCorridorCount++;
                    // Corridors are opened for write up front because their baselines' regions,
                    // assemblies, stations and targets are changed through them.
                    Corridor corridor = corridorId.IsNull ? null : tr.GetObject(corridorId, OpenMode.ForWrite, false) as Corridor;
                    if (corridor == null)
                    {
                        result.ErrorCount++;
                        result.AddMessage("Çizimdeki koridorlardan biri okunamadı.");
                        continue;
                    }

                    // These flags decide which of the two rebuilds run. The pending lists hold
                    // target writes back until after the first rebuild.
                    bool corridorMatched = false;
                    bool changedAnyRegion = false;
                    bool changedAnyTangentStation = false;
                    bool changedAnyRoadEdgeTarget = false;
                    List<PendingRoadEdgeTargetAssignment> pendingRoadEdgeTargets = new List<PendingRoadEdgeTargetAssignment>();
                    List<PendingFullRoadTargetAssignment> pendingFullRoadTargets = new List<PendingFullRoadTargetAssignment>();
                    foreach (Baseline baseline in corridor.Baselines)
                    {
                        // Baselines without a valid alignment, or whose alignment carries no
                        // fillet influence, are skipped without being counted.
                        if (baseline == null || baseline.AlignmentId.IsNull || !baseline.AlignmentId.IsValid)
                            continue;

                        if (!influencesByRoad.TryGetValue(baseline.AlignmentId, out List<FilletRoadInfluence> roadInfluences) || roadInfluences == null || roadInfluences.Count == 0)
                            continue;

                        // corridorMatched turns true as soon as one baseline's alignment has
                        // influences, even if that baseline is then skipped because of a read
                        // failure or missing boundaries.
                        corridorMatched = true;
                        result.MatchingBaselineCount++;
                        Alignment roadAlignment = tr.GetObject(baseline.AlignmentId, OpenMode.ForRead, false) as Alignment;
                        if (roadAlignment == null)
                        {
                            result.ErrorCount++;
                            result.AddMessage(corridor.Name + " / " + baseline.Name + ": Yol güzergahı okunamadı.");
                            continue;
                        }

                        // Every distinct tangent station of this road must already be a region
                        // start or end within stationTolerance. Otherwise a region could straddle
                        // a tangent point and be only partly inside a fillet. In that case the
                        // whole baseline is left untouched and only reported.
                        if (!HasAllTangentBoundaries(baseline, roadInfluences, stationTolerance))
                        {
                            result.MissingBoundaryBaselineCount++;
                            result.AddMessage(corridor.Name + " / " + roadAlignment.Name + ": Bazı fillet teğet kilometreleri region sınırı değil. Önce 1. Adım region sınırlarını yeniden çalıştırın.");
                            continue;
                        }

                        // One decision is made per region. It records how many distinct fillets
                        // overlap the region and, when exactly one does, which influence that is.
                        List<RegionDecision> decisions = BuildRegionDecisions(baseline, roadInfluences, stationTolerance, result);
                        foreach (RegionDecision decision in decisions)
                        {
                            // Zero-fillet regions keep full width. Edges are searched for on each
                            // side separately, and a target assignment is queued so the left and
                            // right slots follow the found polylines.
                            if (decision.InfluenceCount == 0)
                            {
                                result.ZeroFilletRegionCount++;
                                // A full-road region has no influence of its own, so the mapping
                                // comes from the fillet whose tangent station is nearest the
                                // region's midpoint.
                                KavsakTargetMapping fullRoadWidthTargetMapping = ResolveRoadTargetMappingForRegion(roadInfluences, decision, road1TargetMapping, road2TargetMapping);
                                List<ObjectId> leftFullRoadEdgeTargetIds = ResolveRoadEdgeFragmentsForRegionSide(tr, roadAlignment, roadInfluences, decision, FilletRoadSide.Left, roadEdgeCandidateIds);
                                List<ObjectId> rightFullRoadEdgeTargetIds = ResolveRoadEdgeFragmentsForRegionSide(tr, roadAlignment, roadInfluences, decision, FilletRoadSide.Right, roadEdgeCandidateIds);
                                // A region with an edge found on only one side is counted as
                                // missing a side but is still queued. The writer then targets the
                                // found side and empties the other side's slot.
                                if (leftFullRoadEdgeTargetIds.Count == 0 || rightFullRoadEdgeTargetIds.Count == 0)
                                    result.OutsideRoadMissingSideEdgeCount++;

                                if (leftFullRoadEdgeTargetIds.Count > 0 || rightFullRoadEdgeTargetIds.Count > 0)
                                {
                                    // More than one polyline on a side means the edge is drawn in
                                    // pieces along this region. All the pieces go into the same
                                    // slot together.
                                    if (leftFullRoadEdgeTargetIds.Count > 1 || rightFullRoadEdgeTargetIds.Count > 1)
                                    {
                                        result.FragmentedRoadEdgeRegionCount++;
                                        result.FragmentedRoadEdgeTargetObjectCount += leftFullRoadEdgeTargetIds.Count + rightFullRoadEdgeTargetIds.Count;
                                    }

                                    pendingFullRoadTargets.Add(
                                        new PendingFullRoadTargetAssignment
                                        {
                                            Baseline = baseline,
                                            RegionName = decision.RegionName,
                                            LeftRoadEdgeTargetIds = leftFullRoadEdgeTargetIds,
                                            RightRoadEdgeTargetIds = rightFullRoadEdgeTargetIds,
                                            TargetMapping = fullRoadWidthTargetMapping,
                                            Context = corridor.Name + " / " + roadAlignment.Name + " / " + decision.RegionName
                                        });
                                }
                                else
                                {
                                    // With no edge on either side nothing is queued, so the
                                    // region's current targets and assembly width stay as they
                                    // are.
                                    result.MissingRoadEdgeTargetCount++;
                                    result.AddMessage(corridor.Name + " / " + roadAlignment.Name + " / " + decision.RegionName + ": Kavşak dışı tam yol region'ı için sağ/sol yol kenarı bulunamadı; mevcut tipkesit genişliği korunuyor.");
                                }
                            }
                            else if (decision.InfluenceCount >= 2)
                            {
                                result.MultiFilletRegionCount++;
                            }
                            else
                            {
                                result.SingleFilletRegionCount++;
                                ObjectId assemblyId;
                                string assemblyName;
                                // The assembly is chosen for the half that survives the fillet. A
                                // fillet on the left leaves the right half, so the right-half
                                // assembly is used, and the reverse holds for a fillet on the
                                // right. An Unknown side leaves the region unchanged.
                                if (decision.SingleInfluence.FilletSide == FilletRoadSide.Left)
                                {
                                    assemblyId = rightHalfAssemblyId;
                                    assemblyName = rightHalfAssemblyName;
                                }
                                else if (decision.SingleInfluence.FilletSide == FilletRoadSide.Right)
                                {
                                    assemblyId = leftHalfAssemblyId;
                                    assemblyName = leftHalfAssemblyName;
                                }
                                else
                                {
                                    result.UnknownSideRegionCount++;
                                    result.AddMessage(corridor.Name + " / " + roadAlignment.Name + " / " + decision.RegionName + ": Filletin yolun sağında mı solunda mı olduğu belirlenemedi.");
                                    continue;
                                }

                                KavsakTargetMapping roadWidthTargetMapping;
                                // An influence whose road pair role is Unknown falls back to the
                                // road 1 mapping.
                                if (decision.SingleInfluence.RoadPairRole == FilletRoadPairRole.Road1)
                                {
                                    roadWidthTargetMapping = road1TargetMapping;
                                }
                                else if (decision.SingleInfluence.RoadPairRole == FilletRoadPairRole.Road2)
                                {
                                    roadWidthTargetMapping = road2TargetMapping;
                                }
                                else
                                {
                                    roadWidthTargetMapping = road1TargetMapping;
                                }

                                // The assembly is set only when it differs, so a rerun on an
                                // already processed drawing counts the region as correct and
                                // raises no change flag. If the assignment throws, the region's
                                // edge targeting is skipped as well.
                                if (decision.Region.AssemblyId == assemblyId)
                                {
                                    result.AlreadyCorrectAssemblyCount++;
                                }
                                else
                                {
                                    try
                                    {
                                        decision.Region.AssemblyId = assemblyId;
                                        changedAnyRegion = true;
                                        if (decision.SingleInfluence.FilletSide == FilletRoadSide.Left)
                                            result.AssignedRightHalfAssemblyCount++;
                                        else
                                            result.AssignedLeftHalfAssemblyCount++;
                                    }
                                    catch (Exception ex)
                                    {
                                        result.ErrorCount++;
                                        result.AddMessage(corridor.Name + " / " + roadAlignment.Name + " / " + decision.RegionName + ": " + assemblyName + " tipkesiti atanamadı: " + ex.Message);
                                        continue;
                                    }
                                }

                                // Reprocessing flags are set even when the assembly was already
                                // correct, so that target changes queued below are picked up.
                                // Failures here are ignored.
                                try
                                {
                                    decision.Region.NeedsProcessing = true;
                                    baseline.NeedsProcessing = true;
                                }
                                catch
                                {
                                }

                                // The edge searched for is the one on the surviving half, opposite
                                // the fillet.
                                FilletRoadSide remainingRoadSide = GetRemainingRoadSide(decision.SingleInfluence.FilletSide);
                                List<ObjectId> roadEdgeTargetIds = ResolveRoadEdgeFragmentsForRegionSide(tr, roadAlignment, roadInfluences, decision, remainingRoadSide, roadEdgeCandidateIds);
                                string roadEdgeContext = corridor.Name + " / " + roadAlignment.Name + " / " + decision.RegionName;
                                // Without a trustworthy edge the region is still queued, but in
                                // clear mode. The selected horizontal slot is emptied after the
                                // rebuild, so the half assembly keeps its own nominal width
                                // instead of following an old target. The influence's validation
                                // message is appended when it has one.
                                if (roadEdgeTargetIds.Count == 0)
                                {
                                    result.MissingRoadEdgeTargetCount++;
                                    result.NominalWidthPreservedRegionCount++;
                                    result.AddMessage(roadEdgeContext + ": Kalan yarım yol genişliği için güvenilir yol kenarı bulunamadı. Mevcut Offset/Width hedefi temizlenip tipkesitin nominal genişliği korunacak."
                                        + (string.IsNullOrWhiteSpace(decision.SingleInfluence.RoadEdgeTargetValidationMessage) ? string.Empty : " Kontrol: " + decision.SingleInfluence.RoadEdgeTargetValidationMessage));
                                    pendingRoadEdgeTargets.Add(
                                        new PendingRoadEdgeTargetAssignment
                                        {
                                            Baseline = baseline,
                                            RegionName = decision.RegionName,
                                            RoadEdgeTargetIds = new List<ObjectId>(),
                                            ClearExistingOffsetTargets = true,
                                            TargetMapping = roadWidthTargetMapping,
                                            Context = roadEdgeContext
                                        });
                                }
                                else
                                {
                                    if (roadEdgeTargetIds.Count > 1)
                                    {
                                        result.FragmentedRoadEdgeRegionCount++;
                                        result.FragmentedRoadEdgeTargetObjectCount += roadEdgeTargetIds.Count;
                                    }

                                    pendingRoadEdgeTargets.Add(
                                        new PendingRoadEdgeTargetAssignment
                                        {
                                            Baseline = baseline,
                                            RegionName = decision.RegionName,
                                            RoadEdgeTargetIds = roadEdgeTargetIds,
                                            ClearExistingOffsetTargets = false,
                                            TargetMapping = roadWidthTargetMapping,
                                            Context = roadEdgeContext
                                        });
                                }
                            }
                        }

                        // Names are taken case-insensitively and blank names are dropped, so each
                        // region name is removed at most once.
                        List<string> multiFilletRegionNames = decisions
                            .Where(item => item.InfluenceCount >= 2)
                            .Select(item => item.RegionName)
                            .Where(name => !string.IsNullOrWhiteSpace(name))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        foreach (string regionName in multiFilletRegionNames)
                        {
                            try
                            {
                                // Regions are removed by name. A failed removal is counted as an
                                // error and reported, and the remaining names are still processed.
                                baseline.BaselineRegions.Remove(regionName);
                                result.RemovedRegionCount++;
                                changedAnyRegion = true;
                            }
                            catch (Exception ex)
                            {
                                result.ErrorCount++;
                                result.AddMessage(corridor.Name + " / " + roadAlignment.Name + " / " + regionName + ": Çoklu fillet region'ı silinemedi: " + ex.Message);
                            }
                        }

                        // Transition stations are added to every region that remains on the
                        // baseline, not only to changed ones. The return value only decides
                        // whether the corridor needs its first rebuild.
                        if (AddRegionTransitionFrequencies(baseline, result, corridor.Name + " / " + roadAlignment.Name))
                            changedAnyTangentStation = true;
                    }

                    if (corridorMatched)
                        result.MatchingCorridorCount++;

                    // Starts as true so target writing still runs for corridors that needed no
                    // first rebuild. It turns false only when that rebuild throws, and then the
                    // queued targets for this corridor are dropped.
                    bool corridorModelRebuilt = true;
                    if ((changedAnyRegion || changedAnyTangentStation))
                    {
                        try
                        {
                            // The first rebuild applies assembly changes, removed regions and new
                            // frequency stations before any targets are written.
                            corridor.Rebuild();
                        }
                        catch (Exception ex)
                        {
                            corridorModelRebuilt = false;
                            result.ErrorCount++;
                            result.AddMessage(corridor.Name + ": Tipkesit/region değişikliklerinden sonra koridor yeniden oluşturulamadı: " + ex.Message);
                        }
                    }

                    if (corridorModelRebuilt)
                    {
                        foreach (PendingRoadEdgeTargetAssignment pending in pendingRoadEdgeTargets)
                        {
                            // The region is looked up again by name on the baseline after the
                            // rebuild instead of reusing decision.Region. A name that can no
                            // longer be found is reported as a warning.
                            BaselineRegion region = FindRegionByName(pending.Baseline, pending.RegionName);
                            if (region == null)
                            {
                                result.RoadEdgeTargetWarningCount++;
                                result.AddMessage(pending.Context + ": Hedef atanacak region yeniden okunamadı.");
                                continue;
                            }

                            // Clear mode empties the mapped slot. Normal mode writes the fragment
                            // list and then reads it back to verify it.
                            if (pending.ClearExistingOffsetTargets)
                            {
                                if (ClearRoadEdgeWidthTargets(pending.Baseline, region, pending.TargetMapping, result, pending.Context))
                                    changedAnyRoadEdgeTarget = true;
                            }
                            else
                            {
                                if (ApplyRoadEdgeWidthTarget(pending.Baseline, region, pending.RoadEdgeTargetIds, pending.TargetMapping, result, pending.Context))
                                    changedAnyRoadEdgeTarget = true;
                            }
                        }

                        // Full-road assignments run after the half-road ones. Each one writes the
                        // left and right slots of one region in a single SetTargets call.
                        foreach (PendingFullRoadTargetAssignment pending in pendingFullRoadTargets)
                        {
                            BaselineRegion region = FindRegionByName(pending.Baseline, pending.RegionName);
                            if (region == null)
                            {
                                result.RoadEdgeTargetWarningCount++;
                                result.AddMessage(pending.Context + ": Kavşak dışı hedeflenecek region yeniden okunamadı.");
                                continue;
                            }

                            if (ApplyFullRoadWidthTargets(pending.Baseline, region, pending.LeftRoadEdgeTargetIds, pending.RightRoadEdgeTargetIds, pending.TargetMapping, result, pending.Context))
                                changedAnyRoadEdgeTarget = true;
                        }

                        // The second rebuild runs only when at least one target actually changed.
                        // Its failure is reported but does not stop the remaining corridors.
                        if (changedAnyRoadEdgeTarget)
                        {
                            try
                            {
                                corridor.Rebuild();
                            }
                            catch (Exception ex)
                            {
                                result.ErrorCount++;
                                result.AddMessage(corridor.Name + ": Yol kenarı hedeflerinden sonra koridor yeniden oluşturulamadı: " + ex.Message);
                            }
                        }
                    }

                    // Because && binds tighter than ||, this reads as: (region or station changes
                    // AND the first rebuild succeeded) OR any target changed.
                    if ((changedAnyRegion || changedAnyTangentStation) && corridorModelRebuilt || changedAnyRoadEdgeTarget)
                        result.RebuiltCorridorCount++;
                }

                // Commit happens once, after all corridors, so every change made in this call
                // becomes permanent together.
                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// Chooses the caller's mapping for a full-road region. Among influences with a known road
        /// pair role, the one whose tangent station is nearest the region midpoint decides.
        /// Example: region 40 to 60 has midpoint 50; tangent stations 45 (Road1) and 58 (Road2) are
        /// 5 and 8 away, so the road 1 mapping is used. A null mapping falls back to the other one,
        /// and no influence with a known role means road 1.
        /// </summary>
        private static KavsakTargetMapping ResolveRoadTargetMappingForRegion(
            IList<FilletRoadInfluence> roadInfluences,
            RegionDecision decision,
            KavsakTargetMapping road1TargetMapping,
            KavsakTargetMapping road2TargetMapping)
        {
            if (roadInfluences == null || roadInfluences.Count == 0)
                return road1TargetMapping ?? road2TargetMapping;

            double midpoint = decision == null
                ? roadInfluences.Average(item => item.TangentStation)
                : (decision.RegionStart + decision.RegionEnd) * 0.5;

            FilletRoadInfluence chosen = roadInfluences
                .Where(item => item != null && item.RoadPairRole != FilletRoadPairRole.Unknown)
                .OrderBy(item => Math.Abs(item.TangentStation - midpoint))
                .FirstOrDefault();

            if (chosen != null && chosen.RoadPairRole == FilletRoadPairRole.Road2)
                return road2TargetMapping ?? road1TargetMapping;

            return road1TargetMapping ?? road2TargetMapping;
        }

        private static ObjectId ResolveRoadEdgeForRegionSide(IList<FilletRoadInfluence> roadInfluences, RegionDecision decision, FilletRoadSide desiredSide)
        {
            if (roadInfluences == null || roadInfluences.Count == 0 || desiredSide == FilletRoadSide.Unknown)
                return ObjectId.Null;

            double midpoint = decision == null
                ? roadInfluences.Average(item => item.TangentStation)
                : (decision.RegionStart + decision.RegionEnd) * 0.5;

            List<Tuple<double, ObjectId>> ordered = new List<Tuple<double, ObjectId>>();
            foreach (FilletRoadInfluence influence in roadInfluences)
            {
                if (influence == null)
                    continue;

                ObjectId candidate = ObjectId.Null;
                if (influence.FilletSide == desiredSide)
                {
                    candidate = influence.FilletSideRoadEdgeTargetId;
                }
                else if (GetRemainingRoadSide(influence.FilletSide) == desiredSide)
                {
                    candidate = influence.RemainingRoadEdgeTargetId;
                }

                if (candidate.IsNull || !candidate.IsValid)
                    continue;

                ordered.Add(Tuple.Create(Math.Abs(influence.TangentStation - midpoint), candidate));
            }

            return ordered.Count == 0
                ? ObjectId.Null
                : ordered.OrderBy(item => item.Item1).Select(item => item.Item2).First();
        }

        /// <summary>
        /// Model-space entities are picked by the DXF class name on their ObjectId (LWPOLYLINE or
        /// POLYLINE), without opening them. Other entity types, such as lines and splines, never
        /// become road-edge candidates.
        /// </summary>
        private List<ObjectId> CollectRoadEdgePolylineCandidateIds(Transaction tr)
        {
            List<ObjectId> results = new List<ObjectId>();
            if (tr == null)
                return results;

            BlockTable bt = tr.GetObject(_database.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            BlockTableRecord ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead, false) as BlockTableRecord;
            if (ms == null)
                return results;

            foreach (ObjectId id in ms)
            {
                if (id.IsNull || !id.IsValid || id.ObjectClass == null)
                    continue;

                string dxfName = id.ObjectClass.DxfName ?? string.Empty;
                if (!string.Equals(dxfName, "LWPOLYLINE", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(dxfName, "POLYLINE", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                results.Add(id);
            }

            return results;
        }

        /// <summary>
        /// Finds the road-edge polyline pieces that run along one side of a region. A seed edge
        /// comes from the nearest influence that recorded an edge for that side, and its layer and
        /// distance from the road become preferences. Candidates must first be on the seed layer;
        /// if none pass and a layer is known, that requirement is dropped. Passing pieces are
        /// returned in road direction. If none pass, the seed alone is returned, and with no seed
        /// either the list is empty.
        /// </summary>
        private List<ObjectId> ResolveRoadEdgeFragmentsForRegionSide(
            Transaction tr,
            Alignment roadAlignment,
            IList<FilletRoadInfluence> roadInfluences,
            RegionDecision decision,
            FilletRoadSide desiredSide,
            IList<ObjectId> candidateIds)
        {
            List<ObjectId> results = new List<ObjectId>();
            // An Unknown side or a missing input gives an empty list, which callers treat as no
            // edge found.
            if (tr == null || roadAlignment == null || decision == null || desiredSide == FilletRoadSide.Unknown)
                return results;

            // Start and end are ordered here, so reversed region stations still give a valid
            // interval and midpoint.
            double regionStart = Math.Min(decision.RegionStart, decision.RegionEnd);
            double regionEnd = Math.Max(decision.RegionStart, decision.RegionEnd);
            double regionMid = (regionStart + regionEnd) * 0.5;

            FilletRoadInfluence seedInfluence = null;
            ObjectId seedRoadEdgeId = ObjectId.Null;
            if (roadInfluences != null)
            {
                // Influences are tried nearest-first to the region midpoint. The first one whose
                // stored edge for the requested side is a valid id becomes the seed.
                foreach (FilletRoadInfluence influence in roadInfluences
                    .Where(item => item != null)
                    .OrderBy(item => Math.Abs(item.TangentStation - regionMid)))
                {
                    ObjectId candidate = GetRoadEdgeIdForRequestedSide(influence, desiredSide);
                    if (candidate.IsNull || !candidate.IsValid)
                        continue;

                    seedInfluence = influence;
                    seedRoadEdgeId = candidate;
                    break;
                }
            }

            string preferredLayer = string.Empty;
            double expectedOffset = double.NaN;
            // TryGetRoadEdgeSeedInfo fills in the layer before its geometric checks. A seed that
            // then fails projection or the side test still supplies its layer, but expectedOffset
            // stays NaN and the offset filters are skipped.
            if (!seedRoadEdgeId.IsNull && seedRoadEdgeId.IsValid)
            {
                TryGetRoadEdgeSeedInfo(tr, roadAlignment, seedRoadEdgeId, seedInfluence == null ? regionMid : seedInfluence.TangentStation, desiredSide, out preferredLayer, out expectedOffset);
            }

            List<RoadEdgeFragmentEvaluation> evaluations = EvaluateRoadEdgeFragmentsForRegion(tr, roadAlignment, decision, desiredSide, candidateIds, preferredLayer, expectedOffset, true);
            // The second pass drops the layer requirement, so it is only run when the first pass
            // actually had a layer to require.
            if (evaluations.Count == 0 && !string.IsNullOrWhiteSpace(preferredLayer))
            {
                evaluations = EvaluateRoadEdgeFragmentsForRegion(tr, roadAlignment, decision, desiredSide, candidateIds, preferredLayer, expectedOffset, false);
            }

            if (evaluations.Count > 0)
            {
                // Ordering by projected start station, then end station, returns pieces in road
                // direction, and duplicate ids are skipped.
                foreach (RoadEdgeFragmentEvaluation evaluation in evaluations
                    .OrderBy(item => item.StationStart)
                    .ThenBy(item => item.StationEnd))
                {
                    if (evaluation.ObjectId.IsNull || !evaluation.ObjectId.IsValid || results.Contains(evaluation.ObjectId))
                        continue;

                    results.Add(evaluation.ObjectId);
                }

                return results;
            }

            // Fallback: the seed is returned even though it did not pass the fragment checks in
            // this method.
            if (!seedRoadEdgeId.IsNull && seedRoadEdgeId.IsValid)
                results.Add(seedRoadEdgeId);

            return results;
        }

        /// <summary>
        /// Maps a requested side to an edge stored on an influence. The fillet-side edge is used
        /// when the fillet lies on that side, and the remaining-side edge when it lies opposite. An
        /// Unknown fillet side gives Null.
        /// </summary>
        private static ObjectId GetRoadEdgeIdForRequestedSide(FilletRoadInfluence influence, FilletRoadSide desiredSide)
        {
            if (influence == null || desiredSide == FilletRoadSide.Unknown)
                return ObjectId.Null;

            if (influence.FilletSide == desiredSide)
                return influence.FilletSideRoadEdgeTargetId;

            if (GetRemainingRoadSide(influence.FilletSide) == desiredSide)
                return influence.RemainingRoadEdgeTargetId;

            return ObjectId.Null;
        }

        /// <summary>
        /// Reads the seed edge's layer and its distance from the road at the reference station. The
        /// seed's closest point to the road point is projected back onto the road; it must land
        /// within the alignment's station range and on the requested side. The offset is the
        /// absolute projected offset, so a signed offset of -3.6 gives 3.6.
        /// </summary>
        private bool TryGetRoadEdgeSeedInfo(Transaction tr, Alignment roadAlignment, ObjectId seedId, double referenceStation, FilletRoadSide desiredSide, out string layerName, out double expectedOffset)
        {
            layerName = string.Empty;
            expectedOffset = double.NaN;
            if (tr == null || roadAlignment == null || seedId.IsNull || !seedId.IsValid)
                return false;

            // The seed is opened even if erased and then rejected, so an erased seed gives false
            // instead of an exception.
            Curve seedCurve = tr.GetObject(seedId, OpenMode.ForRead, true) as Curve;
            if (seedCurve == null || seedCurve.IsErased)
                return false;

            Entity seedEntity = seedCurve;
            if (seedEntity != null)
                layerName = seedEntity.Layer ?? string.Empty;

            Point3d roadPoint = GetRuleAlignmentPoint(roadAlignment, referenceStation);
            Point3d closestPoint;
            try
            {
                closestPoint = seedCurve.GetClosestPointTo(roadPoint, false);
            }
            catch
            {
                return false;
            }

            if (!TryProjectRulePointToAlignment(roadAlignment, closestPoint, out double seedStation, out double seedSignedOffset))
                return false;

            FilletRoadSide seedSide = DetermineRuleFilletSide(roadAlignment, seedStation, closestPoint);
            if (desiredSide != FilletRoadSide.Unknown && seedSide != desiredSide)
                return false;

            expectedOffset = Math.Abs(seedSignedOffset);
            return true;
        }

        /// <summary>
        /// Evaluates every candidate for the region and keeps those that pass, narrowing the set
        /// when more than one survives. With a known expected offset, fragments within max(1.5, 45%
        /// of it) are kept: expected 7.0 allows 3.15, expected 2.0 allows 1.5. If that filter would
        /// empty the set, the set is left unfiltered. Without an expected offset, the
        /// longest-overlapping fragment sets the reference offset instead.
        /// </summary>
        private List<RoadEdgeFragmentEvaluation> EvaluateRoadEdgeFragmentsForRegion(
            Transaction tr,
            Alignment roadAlignment,
            RegionDecision decision,
            FilletRoadSide desiredSide,
            IList<ObjectId> candidateIds,
            string preferredLayer,
            double expectedOffset,
            bool requirePreferredLayer)
        {
            List<RoadEdgeFragmentEvaluation> evaluations = new List<RoadEdgeFragmentEvaluation>();
            if (candidateIds == null)
                return evaluations;

            foreach (ObjectId candidateId in candidateIds)
            {
                if (!TryEvaluateRoadEdgeFragmentForRegion(tr, candidateId, roadAlignment, decision, desiredSide, preferredLayer, expectedOffset, requirePreferredLayer, out RoadEdgeFragmentEvaluation evaluation) || evaluation == null)
                    continue;

                evaluations.Add(evaluation);
            }

            // A single surviving fragment, or none, needs no narrowing.
            if (evaluations.Count <= 1)
                return evaluations;

            if (!double.IsNaN(expectedOffset) && expectedOffset > GeometryTolerance)
            {
                double allowedDifference = Math.Max(1.5, expectedOffset * 0.45);
                List<RoadEdgeFragmentEvaluation> filtered = evaluations
                    .Where(item => item.ExpectedOffsetDifference <= allowedDifference)
                    .ToList();
                if (filtered.Count > 0)
                    evaluations = filtered;
            }
            else
            {
                // The reference starts at the smallest average offset but is replaced by the
                // offset of the fragment with the longest overlap, ties broken by parallel score.
                // That fragment always exists here because at least two evaluations remain.
                // Example: reference 3.6 gives a tolerance of 1.62, so a parallel line at 7.2 is
                // dropped.
                double bestOffset = evaluations
                    .OrderBy(item => item.AverageOffset)
                    .Select(item => item.AverageOffset)
                    .FirstOrDefault();
                RoadEdgeFragmentEvaluation mostOverlappedFragment = evaluations
                    .OrderByDescending(item => item.OverlapLength)
                    .ThenByDescending(item => item.AverageParallelScore)
                    .FirstOrDefault();
                if (mostOverlappedFragment != null)
                    bestOffset = mostOverlappedFragment.AverageOffset;

                double tolerance = Math.Max(1.5, Math.Abs(bestOffset) * 0.45);
                evaluations = evaluations
                    .Where(item => Math.Abs(item.AverageOffset - bestOffset) <= tolerance)
                    .ToList();
            }

            return evaluations;
        }

        /// <summary>
        /// Tests one candidate polyline against one region and one side. The curve is sampled at
        /// nine evenly spaced parameters and at its closest points to three stations inside the
        /// region, and each sample is projected onto the road. Samples must fall in the region
        /// (within a tolerance), lie on the requested side and run roughly parallel to the road.
        /// The candidate fails if it never projects, misses the region, crosses to the wrong side
        /// inside it, has no accepted sample, averages outside 0.05 to 100 units, or strays too far
        /// from the seed offset.
        /// </summary>
        private bool TryEvaluateRoadEdgeFragmentForRegion(
            Transaction tr,
            ObjectId candidateId,
            Alignment roadAlignment,
            RegionDecision decision,
            FilletRoadSide desiredSide,
            string preferredLayer,
            double expectedOffset,
            bool requirePreferredLayer,
            out RoadEdgeFragmentEvaluation evaluation)
        {
            // The defaults describe a rejection. The max and min sentinels let the first projected
            // sample set both ends of the station extent, and the check after sampling detects a
            // candidate that never projected.
            evaluation = new RoadEdgeFragmentEvaluation
            {
                ObjectId = candidateId,
                IsValid = false,
                StationStart = double.MaxValue,
                StationEnd = double.MinValue,
                ExpectedOffsetDifference = double.MaxValue
            };

            if (tr == null || roadAlignment == null || decision == null || candidateId.IsNull || !candidateId.IsValid)
            {
                evaluation.RejectionReason = "Aday yol kenarı ObjectId geçersiz.";
                return false;
            }

            Curve curve = tr.GetObject(candidateId, OpenMode.ForRead, false) as Curve;
            if (curve == null || curve.IsErased)
            {
                evaluation.RejectionReason = "Aday yol kenarı okunabilir bir polyline değil.";
                return false;
            }

            Entity candidateEntity = curve;
            string layerName = candidateEntity == null ? string.Empty : candidateEntity.Layer ?? string.Empty;
            evaluation.LayerName = layerName;
            // Polylines on the 1E1_KAVSAK_TARGET layer are never used as road edges.
            if (string.Equals(layerName, "1E1_KAVSAK_TARGET", StringComparison.OrdinalIgnoreCase))
            {
                evaluation.RejectionReason = "Kavşak target polyline'ı yol kenarı olarak kullanılmadı.";
                return false;
            }

            // The layer requirement applies only in the first pass and only when a seed layer is
            // known; the comparison ignores case.
            if (requirePreferredLayer && !string.IsNullOrWhiteSpace(preferredLayer) && !string.Equals(layerName, preferredLayer, StringComparison.OrdinalIgnoreCase))
            {
                evaluation.RejectionReason = "Aday polyline yol kenarı seed layer'ında değil.";
                return false;
            }

            double regionStart = Math.Min(decision.RegionStart, decision.RegionEnd);
            double regionEnd = Math.Max(decision.RegionStart, decision.RegionEnd);
            // Region length is floored at GeometryTolerance so the derived tolerances stay
            // positive. boundaryTolerance is 5% of the length clamped to 0.1 to 1.0: a 10 m region
            // gives 0.5, 40 m gives 1.0 and 1 m gives 0.1.
            double regionLength = Math.Max(GeometryTolerance, regionEnd - regionStart);
            double boundaryTolerance = Math.Min(1.0, Math.Max(0.1, regionLength * 0.05));

            List<double> exactStations = new List<double>();
            List<double> offsets = new List<double>();
            List<double> parallelScores = new List<double>();
            int missingSideCount = 0;
            double curveStart;
            double curveEnd;
            try
            {
                curveStart = curve.StartParam;
                curveEnd = curve.EndParam;
            }
            catch
            {
                evaluation.RejectionReason = "Aday polyline parametre aralığı okunamadı.";
                return false;
            }

            // Nine samples at eighths of the parameter range. For AutoCAD polylines the parameter
            // counts vertices, so the spacing follows the vertices rather than distance along the
            // curve.
            double[] parameters = new[] { 0.0, 0.125, 0.25, 0.375, 0.5, 0.625, 0.75, 0.875, 1.0 };
            foreach (double parameter in parameters)
            {
                Point3d curvePointOnParameter;
                try
                {
                    double candidateParameter = curveStart + (curveEnd - curveStart) * parameter;
                    curvePointOnParameter = curve.GetPointAtParameter(candidateParameter);
                }
                catch
                {
                    continue;
                }

                if (!TryProjectRulePointToAlignment(roadAlignment, curvePointOnParameter, out double station, out double signedOffset))
                    continue;

                // Every projected sample widens the station extent, even one outside the region,
                // so the extent later shows how far the candidate reaches along the road.
                evaluation.StationStart = Math.Min(evaluation.StationStart, station);
                evaluation.StationEnd = Math.Max(evaluation.StationEnd, station);

                bool withinRegion = station >= regionStart - boundaryTolerance && station <= regionEnd + boundaryTolerance;
                if (!withinRegion)
                    continue;

                FilletRoadSide sideAtStation = DetermineRuleFilletSide(roadAlignment, station, curvePointOnParameter);
                // A sample on the other side, or exactly on the axis (Unknown), that lies strictly
                // inside the region marks the candidate as crossing, and the candidate is rejected
                // later. Such samples that fall only within the boundary tolerance are just
                // skipped.
                if (sideAtStation != desiredSide)
                {
                    if (station >= regionStart && station <= regionEnd)
                        missingSideCount++;
                    continue;
                }

                if (!TryGetRuleAlignmentPointAndDirection(roadAlignment, station, out Point3d roadPointAtStation, out Vector3d roadDirectionAtStation))
                    continue;

                double parallelScore = GetCurveParallelScore(curve, curvePointOnParameter, roadDirectionAtStation);
                // 0.7 is the minimum absolute cosine between the curve and road directions, which
                // is about 45.6 degrees of deviation.
                if (parallelScore < 0.7)
                    continue;

                exactStations.Add(station);
                offsets.Add(Math.Abs(signedOffset));
                parallelScores.Add(parallelScore);
            }

            // Three extra stations probe the region's start, middle and end. Their inset is 1% of
            // the length clamped to 0.005 to 0.05, so 2 m gives 0.02 and 10 m gives 0.05. They
            // yield samples inside the region even when the polyline runs far beyond it and all
            // its parameter samples fall outside.
            double interiorInset = Math.Min(0.05, Math.Max(RegionTransitionFrequencyInset, regionLength * 0.01));
            double[] sentinelStations =
            {
                Math.Min(regionEnd, regionStart + interiorInset),
                (regionStart + regionEnd) * 0.5,
                Math.Max(regionStart, regionEnd - interiorInset)
            };
            // Unlike a parameter sample, a probe point on the wrong side is skipped without
            // counting as a crossing.
            foreach (double sentinelStation in sentinelStations)
            {
                Point3d sentinelCandidatePoint = GetRuleAlignmentPoint(roadAlignment, sentinelStation);
                Point3d sentinelCurvePoint;
                try
                {
                    sentinelCurvePoint = curve.GetClosestPointTo(sentinelCandidatePoint, false);
                }
                catch
                {
                    continue;
                }

                if (!TryProjectRulePointToAlignment(roadAlignment, sentinelCurvePoint, out double station, out double signedOffset))
                    continue;

                evaluation.StationStart = Math.Min(evaluation.StationStart, station);
                evaluation.StationEnd = Math.Max(evaluation.StationEnd, station);

                if (station < regionStart - boundaryTolerance || station > regionEnd + boundaryTolerance)
                    continue;

                FilletRoadSide sideAtStation = DetermineRuleFilletSide(roadAlignment, station, sentinelCurvePoint);
                if (sideAtStation != desiredSide)
                    continue;

                if (!TryGetRuleAlignmentPointAndDirection(roadAlignment, station, out Point3d roadPointAtStation, out Vector3d roadDirectionAtStation))
                    continue;

                double parallelScore = GetCurveParallelScore(curve, sentinelCurvePoint, roadDirectionAtStation);
                if (parallelScore < 0.7)
                    continue;

                // A probe point landing within 0.0001 of an already accepted station is not added
                // again, so the same spot does not weight the averages twice.
                if (exactStations.Any(value => Math.Abs(value - station) <= RegionTransitionFrequencyTolerance))
                    continue;

                exactStations.Add(station);
                offsets.Add(Math.Abs(signedOffset));
                parallelScores.Add(parallelScore);
            }

            if (evaluation.StationStart == double.MaxValue || evaluation.StationEnd == double.MinValue)
            {
                evaluation.RejectionReason = "Aday polyline yol güzergahına izdüşürülemedi.";
                return false;
            }

            // Overlap is measured between the candidate's projected station extent and the region.
            // A candidate with almost no overlap (0.001 or less) still passes this check if it has
            // at least one accepted sample.
            double overlapStart = Math.Max(regionStart, Math.Min(evaluation.StationStart, evaluation.StationEnd));
            double overlapEnd = Math.Min(regionEnd, Math.Max(evaluation.StationStart, evaluation.StationEnd));
            evaluation.OverlapLength = Math.Max(0.0, overlapEnd - overlapStart);
            if (evaluation.OverlapLength <= 0.001 && exactStations.Count == 0)
            {
                evaluation.RejectionReason = "Aday polyline bu region kilometre aralığıyla örtüşmüyor.";
                return false;
            }

            // A single wrong-side sample strictly inside the region is enough to reject the
            // candidate, regardless of how many samples were accepted.
            if (missingSideCount > 0)
            {
                evaluation.RejectionReason = "Aday polyline region içinde yolun karşı tarafına geçiyor.";
                return false;
            }

            if (exactStations.Count == 0 || offsets.Count == 0)
            {
                evaluation.RejectionReason = "Aday polyline region içinde doğru tarafta doğrulanamadı.";
                return false;
            }

            evaluation.AverageOffset = offsets.Average();
            evaluation.AverageParallelScore = parallelScores.Count == 0 ? 0.0 : parallelScores.Average();
            // Average offsets outside 0.05 to 100 units are rejected as implausible edge
            // distances.
            if (evaluation.AverageOffset < 0.05 || evaluation.AverageOffset > 100.0)
            {
                evaluation.RejectionReason = "Aday polyline geçerli yol genişliği aralığında değil.";
                return false;
            }

            if (!double.IsNaN(expectedOffset) && expectedOffset > GeometryTolerance)
            {
                evaluation.ExpectedOffsetDifference = Math.Abs(evaluation.AverageOffset - expectedOffset);
                // The seed check allows max(5, 150% of the seed offset). With seed 3.5 the
                // allowance is 5.25, so a candidate averaging 9.0 (difference 5.5) is rejected.
                // Without a seed offset the difference is set to 0.
                double allowedOffsetDifference = Math.Max(5.0, expectedOffset * 1.5);
                if (evaluation.ExpectedOffsetDifference > allowedOffsetDifference)
                {
                    evaluation.RejectionReason = "Aday polyline seed yol kenarından çok farklı offsette.";
                    return false;
                }
            }
            else
            {
                evaluation.ExpectedOffsetDifference = 0.0;
            }

            evaluation.IsValid = true;
            evaluation.RejectionReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Adds two frequency stations inside every region of the baseline, at start + 0.005 and
        /// end - 0.005. Regions of length 0.0101 or less are skipped and counted. Returns true when
        /// at least one station was added, which tells the caller a rebuild is needed.
        /// </summary>
        private static bool AddRegionTransitionFrequencies(Baseline baseline, FilletRoadRegionRuleResult result, string context)
        {
            if (baseline == null || result == null)
                return false;

            bool changedAny = false;
            foreach (BaselineRegion region in baseline.BaselineRegions)
            {
                if (region == null)
                    continue;

                double regionStart = region.StartStation;
                double regionEnd = region.EndStation;
                double regionLength = regionEnd - regionStart;
                if (regionLength <= RegionTransitionFrequencyInset * 2.0 + RegionTransitionFrequencyTolerance)
                {
                    result.RegionTransitionFrequencySkippedShortRegionCount++;
                    continue;
                }

                double startStation = regionStart + RegionTransitionFrequencyInset;
                double endStation = regionEnd - RegionTransitionFrequencyInset;
                if (EnsureRegionTransitionFrequency(baseline, region, startStation, "Region başlangıç geçişi +0.005 m", result, context))
                    changedAny = true;

                if (Math.Abs(endStation - startStation) > RegionTransitionFrequencyTolerance)
                {
                    if (EnsureRegionTransitionFrequency(baseline, region, endStation, "Region bitiş geçişi -0.005 m", result, context))
                        changedAny = true;
                }
            }

            return changedAny;
        }

        /// <summary>
        /// Adds one station unless the region already has one within 0.0001 of it, so reruns do not
        /// pile up duplicate stations. If reading the existing stations throws, the add is still
        /// attempted. Returns true only when a station was actually added.
        /// </summary>
        private static bool EnsureRegionTransitionFrequency(Baseline baseline, BaselineRegion region, double station, string description, FilletRoadRegionRuleResult result, string context)
        {
            try
            {
                double[] existingStations = region.SortedStations();
                if (existingStations != null && existingStations.Any(existing => Math.Abs(existing - station) <= RegionTransitionFrequencyTolerance))
                {
                    result.RegionTransitionFrequencyAlreadyExistsCount++;
                    return false;
                }
            }
            catch
            {
            }

            try
            {
                region.AddStation(station, description);
                region.NeedsProcessing = true;
                baseline.NeedsProcessing = true;
                result.RegionTransitionFrequencyAddedCount++;
                return true;
            }
            catch (Exception ex)
            {
                result.RegionTransitionFrequencyFailedCount++;
                // The station is printed with three decimals in the invariant culture, for example
                // 100.005.
                result.AddMessage(context + " / " + region.Name + ": Region geçiş frekansı eklenemedi (" + station.ToString("F3", CultureInfo.InvariantCulture) + "): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the slot's side from its assembly group name. The name is trimmed and lower-cased,
        /// the Turkish letters ğ ı ş ö ü ç are folded to ASCII, and it is then searched for "right"
        /// or "sag" before "left" or "sol". A name with both markers reads as Right; a name with
        /// neither, or one that cannot be read, is Unknown.
        /// </summary>
        private static FullRoadTargetSide GetFullRoadTargetSide(SubassemblyTargetInfo target)
        {
            if (target == null)
                return FullRoadTargetSide.Unknown;

            string assemblyGroupName = string.Empty;
            try
            {
                assemblyGroupName = target.AssemblyGroupName ?? string.Empty;
            }
            catch
            {
                assemblyGroupName = string.Empty;
            }

            string normalized = assemblyGroupName
                .Trim()
                .ToLowerInvariant()
                .Replace("ğ", "g")
                .Replace("ı", "i")
                .Replace("ş", "s")
                .Replace("ö", "o")
                .Replace("ü", "u")
                .Replace("ç", "c");

            if (normalized.Contains("right") || normalized.Contains("sag"))
                return FullRoadTargetSide.Right;
            if (normalized.Contains("left") || normalized.Contains("sol"))
                return FullRoadTargetSide.Left;

            return FullRoadTargetSide.Unknown;
        }

        /// <summary>
        /// Writes both road edges of a full-width region into the horizontal slots picked by the
        /// mapping. Every slot matching the selected identity, strictly or relaxed, is visited.
        /// Left and Right slots get their own side's list, or are emptied when that side has none.
        /// An unknown-side slot gets whichever single side exists, and is emptied with a warning
        /// when both exist. All slots are written back in one SetTargets call and then verified by
        /// reading back.
        /// </summary>
        private static bool ApplyFullRoadWidthTargets(
            Baseline baseline,
            BaselineRegion region,
            IList<ObjectId> leftRoadEdgeTargetIds,
            IList<ObjectId> rightRoadEdgeTargetIds,
            KavsakTargetMapping targetMapping,
            FilletRoadRegionRuleResult result,
            string context)
        {
            if (baseline == null || region == null || result == null)
                return false;

            // Invalid ids and duplicates are dropped, keeping the order of first occurrence.
            List<ObjectId> leftTargetIds = (leftRoadEdgeTargetIds ?? new List<ObjectId>())
                .Where(id => !id.IsNull && id.IsValid)
                .Distinct()
                .ToList();
            List<ObjectId> rightTargetIds = (rightRoadEdgeTargetIds ?? new List<ObjectId>())
                .Where(id => !id.IsNull && id.IsValid)
                .Distinct()
                .ToList();

            bool hasLeftTargets = leftTargetIds.Count > 0;
            bool hasRightTargets = rightTargetIds.Count > 0;
            if (!hasLeftTargets && !hasRightTargets)
                return false;

            KavsakTargetIdentity selectedTarget = null;
            int assignedSlotCount = 0;
            int assignedSideKnownCount = 0;
            try
            {
                using (SubassemblyTargetInfoCollection targets = region.GetTargets())
                {
                    // The resolver returns null when it cannot settle on a slot; ambiguousMatch
                    // selects which of the two messages is reported.
                    selectedTarget = KavsakTargetMappingResolver.ResolveHorizontal(targets, targetMapping, out bool ambiguousMatch);
                    if (selectedTarget == null)
                    {
                        result.MissingOffsetTargetSlotCount++;
                        result.AddMessage(context + (ambiguousMatch
                            ? ": Kavşak dışı tam yol için birden fazla yatay hedef alanı bulundu; Tipkesit Hedefleri formundan seçim yapın."
                            : ": Kavşak dışı tam yol tipkesitinde seçili yatay hedef alanı bulunamadı."));
                        return false;
                    }

                    List<SubassemblyTargetInfo> selectedTargetInfos = new List<SubassemblyTargetInfo>();
                    foreach (SubassemblyTargetInfo target in targets)
                    {
                        if (!selectedTarget.Matches(target) && !selectedTarget.MatchesRelaxed(target))
                            continue;

                        selectedTargetInfos.Add(target);
                    }

                    if (selectedTargetInfos.Count == 0)
                    {
                        result.MissingOffsetTargetSlotCount++;
                        result.AddMessage(context + ": Kavşak dışı tam yol region.GetTargets() içinde kullanıcının seçtiği yatay hedef bulunamadı.");
                        return false;
                    }

                    foreach (SubassemblyTargetInfo foundTarget in selectedTargetInfos)
                    {
                        // assignedSlotCount counts every matching slot, including those that end
                        // up emptied.
                        assignedSlotCount++;
                        FullRoadTargetSide targetSide = GetFullRoadTargetSide(foundTarget);
                        IList<ObjectId> idsForSlot = null;
                        if (targetSide == FullRoadTargetSide.Left && hasLeftTargets)
                        {
                            idsForSlot = leftTargetIds;
                            assignedSideKnownCount++;
                        }
                        else if (targetSide == FullRoadTargetSide.Right && hasRightTargets)
                        {
                            idsForSlot = rightTargetIds;
                            assignedSideKnownCount++;
                        }
                        else
                        {
                            // A left or right slot whose side has no edge is emptied, so it no
                            // longer follows an earlier target.
                            if (targetSide == FullRoadTargetSide.Left || targetSide == FullRoadTargetSide.Right)
                            {
                                foundTarget.TargetIds = new ObjectIdCollection();
                                continue;
                            }

                            // An unknown-side slot takes the one side that exists. When both sides
                            // exist they are never merged into one slot.
                            if (hasLeftTargets && !hasRightTargets)
                            {
                                idsForSlot = leftTargetIds;
                            }
                            else if (hasRightTargets && !hasLeftTargets)
                            {
                                idsForSlot = rightTargetIds;
                            }
                            else
                            {
                                result.RoadEdgeTargetWarningCount++;
                                result.AddMessage(context + ": Yatay hedef slotunun Assembly Group tarafı belirlenemedi ("
                                    + (foundTarget.AssemblyGroupName ?? string.Empty)
                                    + "). Sağ ve sol yol kenarları aynı slota birlikte atanmadı.");
                                foundTarget.TargetIds = new ObjectIdCollection();
                                continue;
                            }
                        }

                        // CreateTargetIdCollection drops invalid ids and duplicates once more
                        // while building the collection.
                        foundTarget.TargetIds = CreateTargetIdCollection(idsForSlot);
                    }

                    // The edited collection is handed back to the region in one call, and both the
                    // region and the baseline are flagged for reprocessing.
                    region.SetTargets(targets);
                    region.NeedsProcessing = true;
                    baseline.NeedsProcessing = true;
                }

                // For the read-back check, an empty side is passed as null, so the verifier
                // expects that side's slots to be empty.
                if (!VerifyFullRoadWidthTargetsBySide(region, selectedTarget, hasLeftTargets ? leftTargetIds : null, hasRightTargets ? rightTargetIds : null))
                {
                    result.RoadEdgeTargetWarningCount++;
                    result.AddMessage(context + ": Sağ/sol parçalı yol kenarları SetTargets ile yazıldı ancak geri okumada doğrulanamadı.");
                    return false;
                }

                result.OutsideRoadTargetAssignedRegionCount++;
                result.OutsideRoadTargetSlotCount += assignedSlotCount;
                result.RoadEdgeTargetSlotCount += assignedSlotCount;
                if (assignedSideKnownCount == 0 && hasLeftTargets && hasRightTargets)
                {
                    result.RoadEdgeTargetWarningCount++;
                    result.AddMessage(context + ": Hedef alanları bulundu ancak Assembly Group bilgisinden LEFT/RIGHT ayrımı yapılamadı.");
                }

                return true;
            }
            catch (Exception ex)
            {
                result.RoadEdgeTargetWarningCount++;
                result.AddMessage(context + ": Kavşak dışı sağ/sol yol kenarı hedefleri atanamadı: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Re-reads the region's targets and checks each slot matching the identity. A Left or
        /// Right slot must hold exactly its side's ids, or be empty when that side has none. An
        /// unknown-side slot is checked only when exactly one side was expected. Returns true only
        /// if no check failed and at least one slot was checked; any exception counts as a failure.
        /// </summary>
        private static bool VerifyFullRoadWidthTargetsBySide(
            BaselineRegion region,
            KavsakTargetIdentity selectedTarget,
            IList<ObjectId> leftExpectedIds,
            IList<ObjectId> rightExpectedIds)
        {
            if (region == null || selectedTarget == null)
                return false;

            ObjectIdCollection leftExpectedTargetIds = CreateTargetIdCollection(leftExpectedIds);
            ObjectIdCollection rightExpectedTargetIds = CreateTargetIdCollection(rightExpectedIds);
            bool hasLeftExpected = leftExpectedTargetIds.Count > 0;
            bool hasRightExpected = rightExpectedTargetIds.Count > 0;

            bool verifiedAny = false;
            try
            {
                using (SubassemblyTargetInfoCollection targets = region.GetTargets())
                {
                    foreach (SubassemblyTargetInfo target in targets)
                    {
                        if (!selectedTarget.Matches(target) && !selectedTarget.MatchesRelaxed(target))
                            continue;

                        FullRoadTargetSide targetSide = GetFullRoadTargetSide(target);
                        if (targetSide == FullRoadTargetSide.Left)
                        {
                            if (!hasLeftExpected)
                            {
                                if (target.TargetIds != null && target.TargetIds.Count > 0)
                                    return false;
                                verifiedAny = true;
                            }
                            else
                            {
                                if (!TargetIdsContainExactly(target.TargetIds, leftExpectedTargetIds))
                                    return false;
                                verifiedAny = true;
                            }
                        }
                        else if (targetSide == FullRoadTargetSide.Right)
                        {
                            if (!hasRightExpected)
                            {
                                if (target.TargetIds != null && target.TargetIds.Count > 0)
                                    return false;
                                verifiedAny = true;
                            }
                            else
                            {
                                if (!TargetIdsContainExactly(target.TargetIds, rightExpectedTargetIds))
                                    return false;
                                verifiedAny = true;
                            }
                        }
                        else
                        {
                            // With both sides expected, an unknown-side slot was emptied by the
                            // writer and is not checked here.
                            if (hasLeftExpected && !hasRightExpected)
                            {
                                if (!TargetIdsContainExactly(target.TargetIds, leftExpectedTargetIds))
                                    return false;
                                verifiedAny = true;
                            }
                            else if (hasRightExpected && !hasLeftExpected)
                            {
                                if (!TargetIdsContainExactly(target.TargetIds, rightExpectedTargetIds))
                                    return false;
                                verifiedAny = true;
                            }
                        }
                    }
                }

                return verifiedAny;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds an ObjectIdCollection from the valid ids, keeping the first occurrence of each id
        /// in its original order. A null input gives an empty collection.
        /// </summary>
        private static ObjectIdCollection CreateTargetIdCollection(IEnumerable<ObjectId> ids)
        {
            ObjectIdCollection collection = new ObjectIdCollection();
            if (ids == null)
                return collection;

            foreach (ObjectId id in ids)
            {
                if (id.IsNull || !id.IsValid)
                    continue;

                bool alreadyExists = false;
                foreach (ObjectId existing in collection)
                {
                    if (existing == id)
                    {
                        alreadyExists = true;
                        break;
                    }
                }

                if (!alreadyExists)
                    collection.Add(id);
            }

            return collection;
        }

        /// <summary>
        /// Case-insensitive name lookup over the baseline's current regions. The first match wins,
        /// and a blank name returns null.
        /// </summary>
        private static BaselineRegion FindRegionByName(Baseline baseline, string regionName)
        {
            if (baseline == null || string.IsNullOrWhiteSpace(regionName))
                return null;

            foreach (BaselineRegion region in baseline.BaselineRegions)
            {
                if (region == null)
                    continue;

                if (string.Equals(region.Name, regionName, StringComparison.OrdinalIgnoreCase))
                    return region;
            }

            return null;
        }

        /// <summary>
        /// Writes the fragment list into the single slot picked by the mapping for a half-road
        /// region; only the first slot that matches strictly or relaxed is used. The region is
        /// rewritten only when the slot's ids differ as a set, but it is flagged for reprocessing
        /// either way. If the read-back does not match, the collection is fetched again, written
        /// once more and verified a second time before a warning is reported.
        /// </summary>
        private static bool ApplyRoadEdgeWidthTarget(
            Baseline baseline,
            BaselineRegion region,
            IList<ObjectId> roadEdgeTargetIds,
            KavsakTargetMapping targetMapping,
            FilletRoadRegionRuleResult result,
            string context)
        {
            if (baseline == null || region == null || result == null)
                return false;

            // Valid, distinct ids in the order received, which
            // ResolveRoadEdgeFragmentsForRegionSide has already sorted by station.
            List<ObjectId> orderedTargetIds = (roadEdgeTargetIds ?? new List<ObjectId>())
                .Where(id => !id.IsNull && id.IsValid)
                .Distinct()
                .ToList();
            if (orderedTargetIds.Count == 0)
                return false;

            KavsakTargetIdentity selectedTarget = null;
            try
            {
                using (SubassemblyTargetInfoCollection targets = region.GetTargets())
                {
                    selectedTarget = KavsakTargetMappingResolver.ResolveHorizontal(targets, targetMapping, out bool ambiguousMatch);
                    if (selectedTarget == null)
                    {
                        result.MissingOffsetTargetSlotCount++;
                        result.AddMessage(context + (ambiguousMatch
                            ? ": Birden fazla yatay hedef alanı bulundu; Tipkesit Hedefleri formundan seçim yapın."
                            : ": Seçilen yarım yol tipkesitinde yatay Offset/Alignment hedef alanı bulunamadı."));
                        return false;
                    }

                    SubassemblyTargetInfo selectedTargetInfo = null;
                    foreach (SubassemblyTargetInfo target in targets)
                    {
                        if (selectedTarget.Matches(target) || selectedTarget.MatchesRelaxed(target))
                        {
                            selectedTargetInfo = target;
                            break;
                        }
                    }

                    if (selectedTargetInfo == null)
                    {
                        result.MissingOffsetTargetSlotCount++;
                        result.AddMessage(context + ": Kullanıcının seçtiği yatay hedef region.GetTargets() koleksiyonunda bulunamadı.");
                        return false;
                    }

                    ObjectIdCollection desiredTargetIds = CreateTargetIdCollection(orderedTargetIds);
                    // The comparison is by set, so the same pieces in a different order count as
                    // already assigned.
                    if (!TargetIdsContainExactly(selectedTargetInfo.TargetIds, desiredTargetIds))
                    {
                        selectedTargetInfo.TargetIds = desiredTargetIds;
                        region.SetTargets(targets);
                        region.NeedsProcessing = true;
                        baseline.NeedsProcessing = true;
                    }
                    else
                    {
                        // Aynı parçalı yol kenarı seçimi zaten atanmışsa yalnızca yeniden işlemeyi tetikle.
                        region.NeedsProcessing = true;
                        baseline.NeedsProcessing = true;
                    }
                }

                // The region counts as assigned when the read-back matches, even if nothing was
                // written because the ids were already in place.
                if (VerifyRoadEdgeWidthTargets(region, selectedTarget, orderedTargetIds))
                {
                    result.RoadEdgeTargetAssignedRegionCount++;
                    result.RoadEdgeTargetSlotCount++;
                    return true;
                }

                // Geri okumada doğrulanamazsa koleksiyonu yeniden alıp atamayı
                // bir kez daha yap ve tekrar doğrula.
                using (SubassemblyTargetInfoCollection targets = region.GetTargets())
                {
                    SubassemblyTargetInfo selectedTargetInfo = null;
                    foreach (SubassemblyTargetInfo target in targets)
                    {
                        if (selectedTarget.Matches(target) || selectedTarget.MatchesRelaxed(target))
                        {
                            selectedTargetInfo = target;
                            break;
                        }
                    }

                    if (selectedTargetInfo != null)
                    {
                        selectedTargetInfo.TargetIds = CreateTargetIdCollection(orderedTargetIds);
                        region.SetTargets(targets);
                        region.NeedsProcessing = true;
                        baseline.NeedsProcessing = true;
                    }
                }

                if (VerifyRoadEdgeWidthTargets(region, selectedTarget, orderedTargetIds))
                {
                    result.RoadEdgeTargetAssignedRegionCount++;
                    result.RoadEdgeTargetSlotCount++;
                    return true;
                }

                result.RoadEdgeTargetWarningCount++;
                // The message names the target by its display name, falling back to its logical
                // name, and gives how many polylines were meant to be assigned.
                result.AddMessage(context + ": SetTargets çağrıldı fakat parçalı yol kenarı hedefleri geri okumada doğrulanamadı. Hedef adı="
                    + (selectedTarget.DisplayName ?? selectedTarget.LogicalName ?? string.Empty)
                    + ", Polyline adedi=" + orderedTargetIds.Count.ToString(CultureInfo.InvariantCulture));
                return false;
            }
            catch (Exception ex)
            {
                result.RoadEdgeTargetWarningCount++;
                result.AddMessage(context + ": Seçilen yol yatay hedefi atanamadı: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the targets back and compares the first slot that matches the identity with the
        /// expected ids, as a set. No matching slot, an empty expected list or an exception all
        /// give false.
        /// </summary>
        private static bool VerifyRoadEdgeWidthTargets(
            BaselineRegion region,
            KavsakTargetIdentity selectedTarget,
            IList<ObjectId> expectedTargetIds)
        {
            if (region == null || selectedTarget == null)
                return false;

            ObjectIdCollection desiredTargetIds = CreateTargetIdCollection(expectedTargetIds);
            if (desiredTargetIds.Count == 0)
                return false;

            try
            {
                using (SubassemblyTargetInfoCollection targets = region.GetTargets())
                {
                    foreach (SubassemblyTargetInfo target in targets)
                    {
                        if (!selectedTarget.Matches(target) && !selectedTarget.MatchesRelaxed(target))
                            continue;

                        return TargetIdsContainExactly(target.TargetIds, desiredTargetIds);
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Empties the mapped slot for a region whose surviving half has no trustworthy edge, so
        /// the assembly's own width applies. SetTargets is called only if some slot actually held
        /// ids. An unresolved mapping is reported only when it was ambiguous. Returns true only
        /// when something was cleared.
        /// </summary>
        private static bool ClearRoadEdgeWidthTargets(
            Baseline baseline,
            BaselineRegion region,
            KavsakTargetMapping targetMapping,
            FilletRoadRegionRuleResult result,
            string context)
        {
            if (baseline == null || region == null)
                return false;

            bool changedAny = false;
            bool foundTargetSlot = false;
            bool ambiguousMatch = false;

            try
            {
                using (SubassemblyTargetInfoCollection targets = region.GetTargets())
                {
                    KavsakTargetIdentity selectedTarget = KavsakTargetMappingResolver.ResolveHorizontal(targets, targetMapping, out ambiguousMatch);
                    if (selectedTarget == null)
                    {
                        if (ambiguousMatch)
                        {
                            result.MissingOffsetTargetSlotCount++;
                            result.AddMessage(context + ": Birden fazla yatay hedef alanı bulundu. Tipkesit Hedefleri formundan yol yatay hedefini seçmeden otomatik temizlik yapılmadı.");
                        }

                        return false;
                    }

                    foreach (SubassemblyTargetInfo target in targets)
                    {
                        // Clearing uses strict Matches only, whereas the writers also accept
                        // MatchesRelaxed.
                        if (!selectedTarget.Matches(target))
                            continue;

                        foundTargetSlot = true;
                        if (target.TargetIds != null && target.TargetIds.Count > 0)
                        {
                            target.TargetIds = new ObjectIdCollection();
                            changedAny = true;
                        }
                    }

                    if (changedAny)
                    {
                        region.SetTargets(targets);
                        region.NeedsProcessing = true;
                        baseline.NeedsProcessing = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.RoadEdgeTargetWarningCount++;
                result.AddMessage(context + ": Seçilen yol yatay hedefi temizlenemedi: " + ex.Message);
                return false;
            }

            // A resolved identity that matched no slot strictly is counted as a missing slot,
            // without a message.
            if (!foundTargetSlot)
                result.MissingOffsetTargetSlotCount++;

            if (changedAny)
                result.ClearedInvalidRoadEdgeTargetRegionCount++;

            return changedAny;
        }

        private static bool TargetIdsContainOnly(ObjectIdCollection ids, ObjectId expectedId)
        {
            return ids != null && ids.Count == 1 && ids[0] == expectedId;
        }

        /// <summary>
        /// Requires equal raw counts first, then compares the valid ids of both collections as
        /// sets. Example: {A,B} against {B,A} gives true; {A,B} against {A} gives false on count;
        /// two empty or null collections give true.
        /// </summary>
        private static bool TargetIdsContainExactly(ObjectIdCollection actual, ObjectIdCollection expected)
        {
            int actualCount = actual == null ? 0 : actual.Count;
            int expectedCount = expected == null ? 0 : expected.Count;
            if (actualCount != expectedCount)
                return false;
            if (expectedCount == 0)
                return true;

            HashSet<ObjectId> actualIds = new HashSet<ObjectId>();
            foreach (ObjectId id in actual)
            {
                if (!id.IsNull && id.IsValid)
                    actualIds.Add(id);
            }

            HashSet<ObjectId> expectedIds = new HashSet<ObjectId>();
            foreach (ObjectId id in expected)
            {
                if (!id.IsNull && id.IsValid)
                    expectedIds.Add(id);
            }

            return actualIds.SetEquals(expectedIds);
        }

        private static ObjectIdCollection CreateSingleTargetIdCollection(ObjectId id)
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            if (!id.IsNull && id.IsValid)
                ids.Add(id);
            return ids;
        }
        /// <summary>
        /// Builds the influence list. For each alignment tagged ROLE=FILLET_ALIGNMENT, it reads the
        /// two road handles, orders them against the fillet's geometry, projects the fillet's core
        /// ends onto the roads, and finds where the road axes meet. It then creates one influence
        /// per road, spanning the tangent station to the crossing station, with a road pair role
        /// and the road-edge ids stored on the fillet's source target polyline. A problem with one
        /// fillet is reported and skips only that fillet.
        /// </summary>
        private List<FilletRoadInfluence> ReadInfluences(Transaction tr, ISet<string> selectedFilletAlignmentNames, double stationTolerance, FilletRoadRegionRuleResult result)
        {
            List<FilletRoadInfluence> influences = new List<FilletRoadInfluence>();

            foreach (ObjectId alignmentId in _civilDocument.GetAlignmentIds())
            {
                Alignment filletAlignment = tr.GetObject(alignmentId, OpenMode.ForRead, false) as Alignment;
                if (filletAlignment == null)
                    continue;

                Dictionary<string, string> alignmentData = ReadRuleAlignmentXData(filletAlignment, FilletRegAppName);
                string role;
                if (!alignmentData.TryGetValue("ROLE", out role) || !string.Equals(role, FilletAlignmentRole, StringComparison.OrdinalIgnoreCase))
                    continue;

                // FoundFilletCount includes tagged fillets outside the selection. A null selection
                // means every fillet is used, and name matching follows the set's own comparer.
                result.FoundFilletCount++;

                if (selectedFilletAlignmentNames != null && !selectedFilletAlignmentNames.Contains(filletAlignment.Name))
                    continue;

                string roadHandleA;
                string roadHandleB;
                if (!alignmentData.TryGetValue("START_ROAD_ALIGNMENT_HANDLE", out roadHandleA) || string.IsNullOrWhiteSpace(roadHandleA) ||
                    !alignmentData.TryGetValue("END_ROAD_ALIGNMENT_HANDLE", out roadHandleB) || string.IsNullOrWhiteSpace(roadHandleB))
                {
                    result.AddMessage(filletAlignment.Name + ": Bağlandığı iki yol güzergahı bilgisi yok.");
                    continue;
                }

                ObjectId roadIdA = GetRuleObjectIdFromHandle(roadHandleA);
                ObjectId roadIdB = GetRuleObjectIdFromHandle(roadHandleB);
                Alignment roadAlignmentA = roadIdA.IsNull || roadIdA.IsErased ? null : tr.GetObject(roadIdA, OpenMode.ForRead, false) as Alignment;
                Alignment roadAlignmentB = roadIdB.IsNull || roadIdB.IsErased ? null : tr.GetObject(roadIdB, OpenMode.ForRead, false) as Alignment;

                // Both roads must resolve to alignments and must differ, so each fillet adds at
                // most one influence per road.
                if (roadAlignmentA == null || roadAlignmentB == null || roadIdA == roadIdB)
                {
                    result.AddMessage(filletAlignment.Name + ": İki farklı bağlı yol güzergahı okunamadı.");
                    continue;
                }

                // Road-edge handles are stored in the source target polyline's XData. When the
                // SOURCE_HANDLE entry or that polyline is missing, targetData stays empty and
                // every edge handle below comes out empty.
                ObjectId sourceTargetId = ObjectId.Null;
                Dictionary<string, string> targetData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string sourceHandle;
                if (alignmentData.TryGetValue("SOURCE_HANDLE", out sourceHandle) && !string.IsNullOrWhiteSpace(sourceHandle))
                {
                    sourceTargetId = GetRuleObjectIdFromHandle(sourceHandle);
                    Polyline targetPolyline = sourceTargetId.IsNull ? null : tr.GetObject(sourceTargetId, OpenMode.ForRead, false) as Polyline;
                    if (targetPolyline != null)
                    {
                        targetData = AutomaticIntersectionFilletService.ReadTargetXData(targetPolyline);
                    }
                }

                // The core range excludes the fillet's extensions; see TryReadRuleCoreStations.
                if (!TryReadRuleCoreStations(tr, filletAlignment, alignmentData, stationTolerance, out double coreStart, out double coreEnd))
                {
                    result.AddMessage(filletAlignment.Name + ": Taşmalar hariç fillet aralığı okunamadı.");
                    continue;
                }

                Point3d coreStartPoint = GetRuleAlignmentPoint(filletAlignment, coreStart);
                Point3d coreEndPoint = GetRuleAlignmentPoint(filletAlignment, coreEnd);
                Point3d filletCoreMidpoint = GetRuleAlignmentPoint(filletAlignment, (coreStart + coreEnd) * 0.5);

                // The stored START/END road order may not match the fillet's direction. The pair
                // is swapped when the geometry fits better the other way, and the edge handles are
                // swapped further down so they stay with their roads.
                bool swappedRoadPair = ShouldSwapRuleRoadEndpointPair(roadAlignmentA, roadAlignmentB, coreStartPoint, coreEndPoint);
                if (swappedRoadPair)
                {
                    Alignment oldRoadAlignmentA = roadAlignmentA;
                    roadAlignmentA = roadAlignmentB;
                    roadAlignmentB = oldRoadAlignmentA;

                    ObjectId oldRoadIdA = roadIdA;
                    roadIdA = roadIdB;
                    roadIdB = oldRoadIdA;

                    result.AddMessage(filletAlignment.Name + ": START/END yol eşleşmesi geometriye göre düzeltildi.");
                }

                // The core start is projected onto road A and the core end onto road B, and both
                // must fall within the roads' station ranges. The projected stations become the
                // tangent stations.
                if (!TryProjectRulePointToAlignment(roadAlignmentA, coreStartPoint, out double tangentStationA, out double startOffset) ||
                    !TryProjectRulePointToAlignment(roadAlignmentB, coreEndPoint, out double tangentStationB, out double endSignedOffset))
                {
                    result.AddMessage(filletAlignment.Name + ": Fillet uçları bağlı yollara izdüşürülemedi.");
                    continue;
                }

                // The fillet's core midpoint chooses among several real crossings, and the tangent
                // stations define the fallback crossing of the tangent lines.
                if (!TryFindRuleRoadIntersection(roadAlignmentA, roadAlignmentB, tangentStationA, tangentStationB, filletCoreMidpoint, out Point3d roadIntersection))
                {
                    result.AddMessage(filletAlignment.Name + ": Yol eksenlerinin gerçek/uzantı kesişimi hesaplanamadı.");
                    continue;
                }

                // A crossing built from tangent lines may lie beyond a road's end. Clamped
                // projection then uses the nearer alignment end as the station.
                if (!TryProjectRulePointToAlignmentClamped(roadAlignmentA, roadIntersection, out double intersectionStationA, out double intersectionOffsetA) ||
                    !TryProjectRulePointToAlignmentClamped(roadAlignmentB, roadIntersection, out double intersectionStationB, out double intersectionOffsetB))
                {
                    result.AddMessage(filletAlignment.Name + ": Yol kesişimi bağlı yollara izdüşürülemedi.");
                    continue;
                }

                // An influence is null when the tangent and crossing stations coincide within
                // GeometryTolerance. That road then contributes nothing, and the fillet is not
                // counted as usable.
                FilletRoadInfluence influenceA = BuildRuleInfluence(filletAlignment, roadAlignmentA, coreStartPoint, tangentStationA, intersectionStationA, roadIntersection);
                FilletRoadInfluence influenceB = BuildRuleInfluence(filletAlignment, roadAlignmentB, coreEndPoint, tangentStationB, intersectionStationB, roadIntersection);
                // The road 1 role comes from IsRoad1ForTargetMapping, independent of START/END
                // order, so a given road gets the same role on every fillet between the same two
                // roads.
                bool road1IsA = IsRoad1ForTargetMapping(roadAlignmentA, roadAlignmentB);
                if (influenceA != null)
                    influenceA.RoadPairRole = road1IsA ? FilletRoadPairRole.Road1 : FilletRoadPairRole.Road2;
                if (influenceB != null)
                    influenceB.RoadPairRole = road1IsA ? FilletRoadPairRole.Road2 : FilletRoadPairRole.Road1;
                string edgeHandleA = GetRuleText(targetData, "START_EDGE_HANDLE");
                string edgeHandleB = GetRuleText(targetData, "END_EDGE_HANDLE");
                string oppositeEdgeHandleA = GetRuleText(targetData, "START_OPPOSITE_EDGE_HANDLE");
                string oppositeEdgeHandleB = GetRuleText(targetData, "END_OPPOSITE_EDGE_HANDLE");

                // The handles are swapped together with the roads, so each influence keeps the
                // edge recorded for its own road.
                if (swappedRoadPair)
                {
                    string oldEdgeHandleA = edgeHandleA;
                    edgeHandleA = edgeHandleB;
                    edgeHandleB = oldEdgeHandleA;

                    string oldOppositeEdgeHandleA = oppositeEdgeHandleA;
                    oppositeEdgeHandleA = oppositeEdgeHandleB;
                    oppositeEdgeHandleB = oldOppositeEdgeHandleA;
                }

                if (influenceA != null)
                {
                    // The fillet-side edge id is taken from its handle without geometric checks;
                    // only the remaining-side edge is validated, in
                    // ResolveRemainingRoadEdgeTarget.
                    influenceA.FilletSideRoadEdgeTargetHandle = edgeHandleA ?? string.Empty;
                    influenceA.FilletSideRoadEdgeTargetId = GetRuleObjectIdFromHandle(edgeHandleA);
                    ResolveRemainingRoadEdgeTarget(tr, roadAlignmentA, influenceA, oppositeEdgeHandleA, edgeHandleA, sourceTargetId, result);
                    influences.Add(influenceA);
                }

                if (influenceB != null)
                {
                    influenceB.FilletSideRoadEdgeTargetHandle = edgeHandleB ?? string.Empty;
                    influenceB.FilletSideRoadEdgeTargetId = GetRuleObjectIdFromHandle(edgeHandleB);
                    ResolveRemainingRoadEdgeTarget(tr, roadAlignmentB, influenceB, oppositeEdgeHandleB, edgeHandleB, sourceTargetId, result);
                    influences.Add(influenceB);
                }

                if (influenceA != null && influenceB != null)
                    result.UsableFilletCount++;
            }

            // The total counts one or two influences for every fillet that reached this point.
            result.InfluenceCount = influences.Count;
            return influences;
        }

        /// <summary>
        /// Finds the road edge on the half opposite the fillet, in this order: the XData
        /// opposite-edge handle under full multi-sample validation, then the same handle under a
        /// single-sample check, then a search of all model-space polylines. The search runs only
        /// when XData gave no valid id; a valid XData id that fails both checks keeps its rejection
        /// reason instead. A search that finds two near-equal best candidates assigns nothing.
        /// </summary>
        private void ResolveRemainingRoadEdgeTarget(
            Transaction tr,
            Alignment roadAlignment,
            FilletRoadInfluence influence,
            string preferredOppositeEdgeHandle,
            string filletSideEdgeHandle,
            ObjectId sourceTargetId,
            FilletRoadRegionRuleResult result)
        {
            if (tr == null || roadAlignment == null || influence == null)
                return;

            // The result fields are reset first, so a value from an earlier resolution cannot
            // survive a failed one.
            influence.RemainingRoadEdgeTargetId = ObjectId.Null;
            influence.RemainingRoadEdgeTargetHandle = string.Empty;
            influence.RoadEdgeTargetResolvedFromXData = false;
            influence.RoadEdgeTargetValidationMessage = string.Empty;
            influence.RoadEdgeTargetScore = double.MaxValue;
            influence.RoadEdgeTargetValidatedSampleCount = 0;

            ObjectId preferredOppositeEdgeId = GetRuleObjectIdFromHandle(preferredOppositeEdgeHandle);
            if (TryEvaluateRoadEdgeCandidate(tr, preferredOppositeEdgeId, roadAlignment, influence, sourceTargetId, ObjectId.Null, out RoadEdgeCandidateEvaluation preferredEvaluation))
            {
                ApplyCandidateEvaluationToInfluence(influence, preferredEvaluation, preferredOppositeEdgeHandle, true);
                return;
            }

            if (TryAcceptExplicitOppositeEdgeTarget(tr, preferredOppositeEdgeId, roadAlignment, influence, sourceTargetId, out RoadEdgeCandidateEvaluation explicitOppositeEvaluation))
            {
                ApplyCandidateEvaluationToInfluence(influence, explicitOppositeEvaluation, preferredOppositeEdgeHandle, true);
                influence.RoadEdgeTargetValidationMessage = "XData karşı yol kenarı doğrudan kullanıldı. " + explicitOppositeEvaluation.BuildSummary();
                return;
            }

            if (!preferredOppositeEdgeId.IsNull && preferredOppositeEdgeId.IsValid)
            {
                result.RejectedXDataRoadEdgeTargetCount++;
                // The single-sample rejection reason is preferred, and the full-validation reason
                // is the fallback.
                influence.RoadEdgeTargetValidationMessage = string.IsNullOrWhiteSpace(explicitOppositeEvaluation == null ? null : explicitOppositeEvaluation.RejectionReason)
                    ? (preferredEvaluation == null ? "XData yol kenarı geometri kontrolünden geçmedi." : preferredEvaluation.RejectionReason)
                    : explicitOppositeEvaluation.RejectionReason;
                return;
            }

            ObjectId filletSideEdgeId = GetRuleObjectIdFromHandle(filletSideEdgeHandle);
            // The fillet-side edge is excluded from the search, so the edge under the fillet
            // cannot be chosen as the opposite edge.
            RoadEdgeCandidateEvaluation bestEvaluation = FindBestRemainingRoadEdgePolyline(tr, roadAlignment, influence, sourceTargetId, filletSideEdgeId, out bool ambiguous);
            if (ambiguous)
            {
                result.AmbiguousRoadEdgeTargetCount++;
                influence.RoadEdgeTargetValidationMessage = "Aynı region boyunca geometri kontrolünden geçen birden fazla benzer yol kenarı bulundu; yanlış genişlik oluşmaması için otomatik hedef atanmadı.";
                return;
            }

            // When the search finds no valid edge, it returns the first rejected candidate, whose
            // reason becomes the message; a generic message is used when no candidate was even
            // rejected.
            if (bestEvaluation != null && bestEvaluation.IsValid)
                ApplyCandidateEvaluationToInfluence(influence, bestEvaluation, GetRuleHandleText(tr, bestEvaluation.ObjectId), false);
            else if (string.IsNullOrWhiteSpace(influence.RoadEdgeTargetValidationMessage))
                influence.RoadEdgeTargetValidationMessage = bestEvaluation == null ? "Region başlangıç-orta-bitişinde aynı tarafta ve yaklaşık paralel devam eden yol kenarı bulunamadı." : bestEvaluation.RejectionReason;
        }

        /// <summary>
        /// Relaxed check for the XData opposite edge. One sample near the tangent point, moved into
        /// the interval, must project onto the road, lie on the surviving half and be 0.05 to 100
        /// units away. The inset is 10% of the interval clamped to 0.01 to 0.2: an interval of
        /// length 10 gives 0.2, so a tangent station of 50 at the interval start is sampled at
        /// 50.2.
        /// </summary>
        private bool TryAcceptExplicitOppositeEdgeTarget(
            Transaction tr,
            ObjectId objectId,
            Alignment roadAlignment,
            FilletRoadInfluence influence,
            ObjectId sourceTargetId,
            out RoadEdgeCandidateEvaluation evaluation)
        {
            evaluation = new RoadEdgeCandidateEvaluation
            {
                ObjectId = objectId,
                IsValid = false,
                Score = double.MaxValue
            };

            if (tr == null || roadAlignment == null || influence == null || objectId.IsNull || !objectId.IsValid || objectId == sourceTargetId)
            {
                evaluation.RejectionReason = "XData karşı yol kenarı ObjectId geçersiz.";
                return false;
            }

            Curve curve = tr.GetObject(objectId, OpenMode.ForRead, true) as Curve;
            if (curve == null || curve.IsErased)
            {
                evaluation.RejectionReason = "XData karşı yol kenarı okunabilir bir eğri değil.";
                return false;
            }

            Entity entity = curve;
            if (entity != null && string.Equals(entity.Layer, "1E1_KAVSAK_TARGET", StringComparison.OrdinalIgnoreCase))
            {
                evaluation.RejectionReason = "XData karşı kenarı kavşak hedef katmanında; yol kenarı değil.";
                return false;
            }

            FilletRoadSide desiredSide = GetRemainingRoadSide(influence.FilletSide);
            if (desiredSide == FilletRoadSide.Unknown)
            {
                evaluation.RejectionReason = "XData karşı kenarı için kalan yol tarafı belirlenemedi.";
                return false;
            }

            double intervalLength = Math.Max(0.0, influence.IntervalEnd - influence.IntervalStart);
            double sampleInset = Math.Min(0.2, Math.Max(0.01, intervalLength * 0.1));
            double sampleStation = influence.TangentStation;
            if (Math.Abs(influence.TangentStation - influence.IntervalStart) <= Math.Abs(influence.TangentStation - influence.IntervalEnd))
                sampleStation = Math.Min(influence.IntervalEnd, influence.TangentStation + sampleInset);
            else
                sampleStation = Math.Max(influence.IntervalStart, influence.TangentStation - sampleInset);

            Point3d roadPoint = GetRuleAlignmentPoint(roadAlignment, sampleStation);
            Point3d closestPoint;
            try
            {
                closestPoint = curve.GetClosestPointTo(roadPoint, false);
            }
            catch
            {
                evaluation.RejectionReason = "XData karşı yol kenarında en yakın nokta hesaplanamadı.";
                return false;
            }

            if (!TryProjectRulePointToAlignment(roadAlignment, closestPoint, out double sampledRoadStation, out double sampledSignedOffset))
            {
                evaluation.RejectionReason = "XData karşı yol kenarı güzergaha izdüşürülemedi.";
                return false;
            }

            FilletRoadSide actualSide = DetermineRuleFilletSide(roadAlignment, sampledRoadStation, closestPoint);
            if (actualSide != desiredSide)
            {
                evaluation.RejectionReason = "XData karşı yol kenarı kalan yarım yol tarafında değil.";
                return false;
            }

            // The offset here is the straight plan distance from the road point to the edge's
            // closest point, not the projected offset.
            double offset = RuleDistance2d(roadPoint, closestPoint);
            if (offset < 0.05 || offset > 100.0)
            {
                evaluation.RejectionReason = "XData karşı yol kenarı yol genişliği aralığında değil.";
                return false;
            }

            // A pass is recorded as one sample with a parallel score of 1 and a score equal to the
            // offset, because parallelism is not tested in this check.
            evaluation.IsValid = true;
            evaluation.ValidSampleCount = 1;
            evaluation.AverageOffset = offset;
            evaluation.OffsetRange = 0.0;
            evaluation.AverageStationGap = Math.Abs(sampledRoadStation - sampleStation);
            evaluation.AverageParallelScore = 1.0;
            evaluation.Score = offset;
            evaluation.RejectionReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Copies a passing evaluation onto the influence. A null or failed evaluation leaves the
        /// influence unchanged.
        /// </summary>
        private static void ApplyCandidateEvaluationToInfluence(FilletRoadInfluence influence, RoadEdgeCandidateEvaluation evaluation, string handleText, bool resolvedFromXData)
        {
            if (influence == null || evaluation == null || !evaluation.IsValid)
                return;

            influence.RemainingRoadEdgeTargetId = evaluation.ObjectId;
            influence.RemainingRoadEdgeTargetHandle = handleText ?? string.Empty;
            influence.RoadEdgeTargetResolvedFromXData = resolvedFromXData;
            influence.RoadEdgeTargetScore = evaluation.Score;
            influence.RoadEdgeTargetValidatedSampleCount = evaluation.ValidSampleCount;
            influence.RoadEdgeTargetValidationMessage = evaluation.BuildSummary();
        }

        /// <summary>
        /// Full validation of a candidate edge along an influence interval. At each validation
        /// station, the candidate's closest point to the road must project back near that station,
        /// lie on the surviving half, sit 0.05 to 100 units away and have a parallel score of at
        /// least 0.78 (about 38.7 degrees). The offsets must then stay steady, and the curve must
        /// not cross the road axis inside the interval. The score favours a small offset and
        /// penalises station drift, width change and skew.
        /// </summary>
        private bool TryEvaluateRoadEdgeCandidate(
            Transaction tr,
            ObjectId objectId,
            Alignment roadAlignment,
            FilletRoadInfluence influence,
            ObjectId sourceTargetId,
            ObjectId excludedEdgeId,
            out RoadEdgeCandidateEvaluation evaluation)
        {
            evaluation = new RoadEdgeCandidateEvaluation
            {
                ObjectId = objectId,
                IsValid = false,
                Score = double.MaxValue
            };

            if (objectId.IsNull || !objectId.IsValid || objectId == sourceTargetId || objectId == excludedEdgeId)
            {
                evaluation.RejectionReason = "Aday nesne geçersiz veya fillet hedefinin kendisi.";
                return false;
            }

            Curve curve = tr.GetObject(objectId, OpenMode.ForRead, true) as Curve;
            if (curve == null || curve.IsErased)
            {
                evaluation.RejectionReason = "Aday nesne okunabilir bir polyline/eğri değil.";
                return false;
            }

            Entity entity = curve;
            if (entity != null && string.Equals(entity.Layer, "1E1_KAVSAK_TARGET", StringComparison.OrdinalIgnoreCase))
            {
                evaluation.RejectionReason = "Kavşak hedef polylinesi yol kenarı olarak kullanılamaz.";
                return false;
            }

            FilletRoadSide requiredSide = GetRemainingRoadSide(influence.FilletSide);
            if (requiredSide == FilletRoadSide.Unknown)
            {
                evaluation.RejectionReason = "Kalan yol tarafı belirlenemedi.";
                return false;
            }

            // Fewer than three distinct stations means the interval is too short to test.
            List<double> stations = BuildRoadEdgeValidationStations(influence);
            if (stations.Count < 3)
            {
                evaluation.RejectionReason = "Region aralığı yol kenarı doğrulaması için çok kısa.";
                return false;
            }

            double intervalLength = Math.Max(GeometryTolerance, influence.IntervalEnd - influence.IntervalStart);
            // Allowed station drift is 8% of the interval clamped to 0.35 to 1.5: length 10 gives
            // 0.8, 30 gives 1.5 and 2 gives 0.35. Larger drift means the candidate's nearest point
            // lies elsewhere along the road, as happens when it stops short of the sampled
            // station.
            double maximumStationMismatch = Math.Max(0.35, Math.Min(1.5, intervalLength * 0.08));
            List<double> offsets = new List<double>();
            List<double> stationGaps = new List<double>();
            List<double> parallelScores = new List<double>();
            foreach (double station in stations)
            {
                if (!TryGetRuleAlignmentPointAndDirection(roadAlignment, station, out Point3d roadPoint, out Vector3d roadDirection))
                {
                    evaluation.RejectionReason = "Yol güzergahının örnek kilometrede doğrultusu hesaplanamadı.";
                    return false;
                }

                Point3d candidatePoint;
                try
                {
                    candidatePoint = curve.GetClosestPointTo(roadPoint, false);
                }
                catch
                {
                    evaluation.RejectionReason = "Aday yol kenarında en yakın nokta hesaplanamadı.";
                    return false;
                }

                if (!TryProjectRulePointToAlignment(roadAlignment, candidatePoint, out double candidateStation, out double candidateSignedOffset))
                {
                    evaluation.RejectionReason = "Aday yol kenarı yol güzergahına dik izdüşürülemedi.";
                    return false;
                }

                double stationGap = Math.Abs(candidateStation - station);
                if (stationGap > maximumStationMismatch)
                {
                    evaluation.RejectionReason = "Aday polyline region boyunca devam etmiyor (kilometre farkı " + stationGap.ToString("F2", CultureInfo.InvariantCulture) + " m).";
                    return false;
                }

                FilletRoadSide candidateSide = DetermineRuleFilletSide(roadAlignment, candidateStation, candidatePoint);
                if (candidateSide != requiredSide)
                {
                    evaluation.RejectionReason = "Aday yol kenarı region boyunca kalan yarım yolun tarafında değil.";
                    return false;
                }

                double candidateOffset = RuleDistance2d(roadPoint, candidatePoint);
                if (candidateOffset < 0.05 || candidateOffset > 100.0)
                {
                    evaluation.RejectionReason = "Aday yol kenarı uzaklığı geçerli yol genişliği aralığında değil.";
                    return false;
                }

                double parallelScore = GetCurveParallelScore(curve, candidatePoint, roadDirection);
                if (parallelScore < 0.78)
                {
                    evaluation.RejectionReason = "Aday polyline yol doğrultusuna yeterince paralel değil.";
                    return false;
                }

                offsets.Add(candidateOffset);
                stationGaps.Add(stationGap);
                parallelScores.Add(parallelScore);
            }

            double minOffset = offsets.Min();
            double maxOffset = offsets.Max();
            double averageOffset = offsets.Average();
            double offsetRange = maxOffset - minOffset;
            // Width may vary by max(0.75, 30% of the average offset), so an average of 3.5 allows
            // a change of 1.05.
            double allowedWidthChange = Math.Max(0.75, averageOffset * 0.30);
            if (offsetRange > allowedWidthChange)
            {
                evaluation.RejectionReason = "Aday polyline boyunca yol genişliği kararsız (değişim " + offsetRange.ToString("F2", CultureInfo.InvariantCulture) + " m).";
                return false;
            }

            // Even a candidate with steady width is rejected if it meets the road axis inside the
            // interval.
            if (CurveCrossesRoadAlignmentInsideInfluence(curve, roadAlignment, influence))
            {
                evaluation.RejectionReason = "Aday polyline kavşak region'ı içinde yol eksenini kesiyor.";
                return false;
            }

            double averageStationGap = stationGaps.Average();
            double averageParallelScore = parallelScores.Average();
            evaluation.IsValid = true;
            evaluation.ValidSampleCount = stations.Count;
            evaluation.AverageOffset = averageOffset;
            evaluation.OffsetRange = offsetRange;
            evaluation.AverageStationGap = averageStationGap;
            evaluation.AverageParallelScore = averageParallelScore;
            // Lower is better. Example: average 3.5, drift 0.1, range 0.2 and parallel score 0.98
            // give 3.5 + 0.8 + 1.2 + 0.8 = 6.3. Because the offset itself is added, the edge
            // nearest the axis is favoured.
            evaluation.Score = averageOffset + averageStationGap * 8.0 + offsetRange * 6.0 + (1.0 - averageParallelScore) * 40.0;
            evaluation.RejectionReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Returns up to five stations spread over the interval after an inset of 1% of its length,
        /// clamped to 0.005 to 0.1. For an interval of 100 to 120 the inset is 0.1, giving 100.1,
        /// 105.05, 110.0, 114.95 and 119.9. A length of GeometryTolerance or less gives none. If
        /// the insets overlap, the bare interval is used, and stations closer than 0.0001 collapse
        /// into one.
        /// </summary>
        private static List<double> BuildRoadEdgeValidationStations(FilletRoadInfluence influence)
        {
            List<double> result = new List<double>();
            if (influence == null)
                return result;

            double intervalStart = influence.IntervalStart;
            double intervalEnd = influence.IntervalEnd;
            double length = intervalEnd - intervalStart;
            if (length <= GeometryTolerance)
                return result;

            double inset = Math.Min(0.1, Math.Max(RegionTransitionFrequencyInset, length * 0.01));
            double sampleStart = intervalStart + inset;
            double sampleEnd = intervalEnd - inset;
            if (sampleEnd <= sampleStart)
            {
                sampleStart = intervalStart;
                sampleEnd = intervalEnd;
            }

            double sampleLength = sampleEnd - sampleStart;
            double[] factors = { 0.0, 0.25, 0.5, 0.75, 1.0 };
            foreach (double factor in factors)
            {
                double station = sampleStart + sampleLength * factor;
                if (!result.Any(value => Math.Abs(value - station) <= RegionTransitionFrequencyTolerance))
                    result.Add(station);
            }

            return result;
        }

        /// <summary>
        /// True when the curve meets the road alignment strictly inside the interval, past the same
        /// inset used for validation stations. Crossings near the interval ends, points that cannot
        /// be projected and exceptions are all ignored.
        /// </summary>
        private static bool CurveCrossesRoadAlignmentInsideInfluence(Curve curve, Alignment roadAlignment, FilletRoadInfluence influence)
        {
            if (curve == null || roadAlignment == null || influence == null)
                return false;

            try
            {
                Point3dCollection intersections = new Point3dCollection();
                curve.IntersectWith(roadAlignment, Intersect.OnBothOperands, intersections, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d point in intersections)
                {
                    if (!TryProjectRulePointToAlignment(roadAlignment, point, out double station, out double offset))
                        continue;

                    double inset = Math.Min(0.1, Math.Max(RegionTransitionFrequencyInset, (influence.IntervalEnd - influence.IntervalStart) * 0.01));
                    if (station > influence.IntervalStart + inset && station < influence.IntervalEnd - inset)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Scans model space for polylines, other than the source target and the fillet-side edge,
        /// that pass full validation, and picks the lowest score. If the runner-up is within
        /// max(0.75, 12% of the best score), the result is ambiguous and null is returned. For
        /// example, a best score of 6.3 needs a gap above 0.756, so a second candidate at 6.9 makes
        /// it ambiguous. With no pass, the first rejected candidate that has a reason is returned.
        /// </summary>
        private RoadEdgeCandidateEvaluation FindBestRemainingRoadEdgePolyline(
            Transaction tr,
            Alignment roadAlignment,
            FilletRoadInfluence influence,
            ObjectId sourceTargetId,
            ObjectId filletSideEdgeId,
            out bool ambiguous)
        {
            ambiguous = false;
            BlockTable bt = tr.GetObject(_database.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            BlockTableRecord ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead, false) as BlockTableRecord;
            if (ms == null)
                return null;

            List<RoadEdgeCandidateEvaluation> validCandidates = new List<RoadEdgeCandidateEvaluation>();
            RoadEdgeCandidateEvaluation bestRejected = null;
            foreach (ObjectId id in ms)
            {
                if (id.IsNull || !id.IsValid || id == sourceTargetId || id == filletSideEdgeId)
                    continue;

                string dxfName = id.ObjectClass == null ? string.Empty : id.ObjectClass.DxfName;
                if (!string.Equals(dxfName, "LWPOLYLINE", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(dxfName, "POLYLINE", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (TryEvaluateRoadEdgeCandidate(tr, id, roadAlignment, influence, sourceTargetId, filletSideEdgeId, out RoadEdgeCandidateEvaluation evaluation))
                {
                    validCandidates.Add(evaluation);
                    continue;
                }

                if (bestRejected == null && evaluation != null && !string.IsNullOrWhiteSpace(evaluation.RejectionReason))
                    bestRejected = evaluation;
            }

            if (validCandidates.Count == 0)
                return bestRejected;

            validCandidates = validCandidates.OrderBy(item => item.Score).ToList();
            RoadEdgeCandidateEvaluation best = validCandidates[0];
            if (validCandidates.Count > 1)
            {
                RoadEdgeCandidateEvaluation second = validCandidates[1];
                double minScoreGap = Math.Max(0.75, Math.Abs(best.Score) * 0.12);
                if (second.Score - best.Score <= minScoreGap)
                {
                    ambiguous = true;
                    return null;
                }
            }

            return best;
        }

        private static FilletRoadSide DetermineCurveSideAtRoadStation(Alignment roadAlignment, double station, Curve curve)
        {
            if (roadAlignment == null || curve == null)
                return FilletRoadSide.Unknown;

            Point3d roadPoint = GetRuleAlignmentPoint(roadAlignment, station);
            Point3d closestPoint;
            try
            {
                closestPoint = curve.GetClosestPointTo(roadPoint, false);
            }
            catch
            {
                return FilletRoadSide.Unknown;
            }

            if (!TryProjectRulePointToAlignmentClamped(roadAlignment, closestPoint, out double actualStation, out double signedOffset))
                return FilletRoadSide.Unknown;

            return DetermineRuleFilletSide(roadAlignment, actualStation, closestPoint);
        }

        /// <summary>
        /// Returns the opposite side; Unknown stays Unknown.
        /// </summary>
        private static FilletRoadSide GetRemainingRoadSide(FilletRoadSide filletSide)
        {
            if (filletSide == FilletRoadSide.Left)
                return FilletRoadSide.Right;
            if (filletSide == FilletRoadSide.Right)
                return FilletRoadSide.Left;
            return FilletRoadSide.Unknown;
        }

        /// <summary>
        /// Absolute cosine between the curve's tangent at the point and the road direction, both
        /// flattened to XY. It is 1 for parallel lines running either way and 0 for perpendicular
        /// ones. Zero-length directions and exceptions give 0, which every threshold rejects.
        /// </summary>
        private static double GetCurveParallelScore(Curve curve, Point3d pointOnCurve, Vector3d roadDirection)
        {
            try
            {
                Vector3d curveDirection = curve.GetFirstDerivative(pointOnCurve);
                curveDirection = new Vector3d(curveDirection.X, curveDirection.Y, 0.0);
                roadDirection = new Vector3d(roadDirection.X, roadDirection.Y, 0.0);
                if (curveDirection.Length <= GeometryTolerance || roadDirection.Length <= GeometryTolerance)
                    return 0.0;

                curveDirection = curveDirection.GetNormal();
                roadDirection = roadDirection.GetNormal();
                return Math.Abs(curveDirection.DotProduct(roadDirection));
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// A missing key, a null dictionary or a null value all give an empty string.
        /// </summary>
        private static string GetRuleText(IDictionary<string, string> values, string key)
        {
            string value;
            return values != null && values.TryGetValue(key, out value) ? (value ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Returns the handle text of an object, or an empty string for a null or invalid id.
        /// </summary>
        private static string GetRuleHandleText(Transaction tr, ObjectId objectId)
        {
            if (tr == null || objectId.IsNull || !objectId.IsValid)
                return string.Empty;

            DBObject obj = tr.GetObject(objectId, OpenMode.ForRead, false);
            return obj == null ? string.Empty : obj.Handle.ToString();
        }
        /// <summary>
        /// Decides whether roads A and B should trade places so that A goes with the fillet's core
        /// start and B with its core end. The swapped pairing is chosen if only it projects both
        /// points, or if both pairings project and the swapped one's summed absolute offsets are
        /// lower by more than 0.05. Example: the current pairing sums 0.02 + 12.0 = 12.02 and the
        /// swapped one 0.01 + 0.03 = 0.04, so the roads are swapped.
        /// </summary>
        private static bool ShouldSwapRuleRoadEndpointPair(
            Alignment firstRoad,
            Alignment secondRoad,
            Point3d coreStartPoint,
            Point3d coreEndPoint)
        {
            if (firstRoad == null || secondRoad == null)
                return false;

            bool firstStartProjected = TryProjectRulePointToAlignment(firstRoad, coreStartPoint, out _, out double firstStartOffset);
            bool secondEndProjected = TryProjectRulePointToAlignment(secondRoad, coreEndPoint, out _, out double secondEndOffset);
            bool swappedStartProjected = TryProjectRulePointToAlignment(secondRoad, coreStartPoint, out _, out double secondStartOffset);
            bool swappedEndProjected = TryProjectRulePointToAlignment(firstRoad, coreEndPoint, out _, out double firstEndOffset);

            bool firstPairProjected = firstStartProjected && secondEndProjected;
            bool swappedPairProjected = swappedStartProjected && swappedEndProjected;

            if (swappedPairProjected && !firstPairProjected)
                return true;

            if (!swappedPairProjected)
                return false;

            double firstPairOffset = Math.Abs(firstStartOffset) + Math.Abs(secondEndOffset);
            double swappedPairOffset = Math.Abs(secondStartOffset) + Math.Abs(firstEndOffset);
            return swappedPairOffset + 0.05 < firstPairOffset;
        }

        /// <summary>
        /// Orders two roads for the road 1 / road 2 mapping. The longer road, by more than 0.001,
        /// is road 1. Otherwise the name that comes first in case-insensitive current-culture order
        /// wins, and after that the smaller handle text.
        /// </summary>
        private static bool IsRoad1ForTargetMapping(Alignment first, Alignment second)
        {
            if (first == null)
                return false;
            if (second == null)
                return true;

            try
            {
                double firstLength = first.Length;
                double secondLength = second.Length;
                if (Math.Abs(firstLength - secondLength) > 0.001)
                    return firstLength > secondLength;
            }
            catch
            {
            }

            int nameCompare = string.Compare(first.Name ?? string.Empty, second.Name ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
            if (nameCompare != 0)
                return nameCompare < 0;

            try
            {
                return string.Compare(first.Handle.ToString(), second.Handle.ToString(), StringComparison.OrdinalIgnoreCase) <= 0;
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Builds one influence for one road. Its interval spans the tangent and crossing stations
        /// in either order, so tangent 120 and crossing 108 give 108 to 120. The fillet side is
        /// read at the tangent station from the fillet's core point. An interval of
        /// GeometryTolerance or less gives null.
        /// </summary>
        private static FilletRoadInfluence BuildRuleInfluence(Alignment filletAlignment, Alignment roadAlignment, Point3d corePoint, double tangentStation, double intersectionStation, Point3d intersectionPoint)
        {
            double intervalStart = Math.Min(tangentStation, intersectionStation);
            double intervalEnd = Math.Max(tangentStation, intersectionStation);
            if (intervalEnd - intervalStart <= GeometryTolerance)
                return null;

            FilletRoadSide filletSide = DetermineRuleFilletSide(roadAlignment, tangentStation, corePoint);
            return new FilletRoadInfluence
            {
                FilletAlignmentId = filletAlignment.ObjectId,
                FilletAlignmentName = filletAlignment.Name,
                RoadAlignmentId = roadAlignment.ObjectId,
                RoadAlignmentName = roadAlignment.Name,
                TangentStation = tangentStation,
                IntersectionStation = intersectionStation,
                IntervalStart = intervalStart,
                IntervalEnd = intervalEnd,
                FilletSide = filletSide,
                CorePoint = corePoint,
                IntersectionPoint = intersectionPoint
            };
        }

        /// <summary>
        /// A fillet counts against a region when their overlap exceeds stationTolerance. With a
        /// tolerance of 0.01, region 0 to 50 and interval 45 to 60 overlap by 5, so that fillet
        /// counts. Region 50 to 70 and interval 30 to 50 only touch at 50 (overlap 0), so it does
        /// not. Influences from the same fillet count once.
        /// </summary>
        private static List<RegionDecision> BuildRegionDecisions(Baseline baseline, IList<FilletRoadInfluence> influences, double stationTolerance, FilletRoadRegionRuleResult result)
        {
            List<RegionDecision> decisions = new List<RegionDecision>();
            foreach (BaselineRegion region in baseline.BaselineRegions)
            {
                if (region == null)
                    continue;

                result.ScannedRegionCount++;
                List<FilletRoadInfluence> covering = influences
                    .Where(item => Math.Min(region.EndStation, item.IntervalEnd) - Math.Max(region.StartStation, item.IntervalStart) > stationTolerance)
                    .GroupBy(item => item.FilletAlignmentId)
                    .Select(group => group.First())
                    .ToList();

                decisions.Add(new RegionDecision
                {
                    Region = region,
                    RegionName = region.Name,
                    RegionStart = region.StartStation,
                    RegionEnd = region.EndStation,
                    InfluenceCount = covering.Count,
                    SingleInfluence = covering.Count == 1 ? covering[0] : null
                });
            }

            return decisions;
        }

        /// <summary>
        /// Collects every region start and end and checks that each distinct tangent station lies
        /// within stationTolerance of one of them. No influences gives true.
        /// </summary>
        private static bool HasAllTangentBoundaries(Baseline baseline, IEnumerable<FilletRoadInfluence> influences, double stationTolerance)
        {
            List<double> boundaries = new List<double>();
            foreach (BaselineRegion region in baseline.BaselineRegions)
            {
                if (region == null)
                    continue;
                boundaries.Add(region.StartStation);
                boundaries.Add(region.EndStation);
            }

            foreach (double station in influences.Select(item => item.TangentStation).Distinct())
            {
                bool matches = boundaries.Any(boundary => Math.Abs(boundary - station) <= stationTolerance);
                if (!matches)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Finds which side of the road a point lies on, from the sign of the 2D cross product with
        /// the road direction at the station. Direction (1,0) and a point 2 units along +Y give a
        /// cross product of 2, which means Left. A result within plus or minus GeometryTolerance,
        /// or a point on the road point itself, gives Unknown.
        /// </summary>
        private static FilletRoadSide DetermineRuleFilletSide(Alignment roadAlignment, double station, Point3d filletPoint)
        {
            if (!TryGetRuleAlignmentPointAndDirection(roadAlignment, station, out Point3d roadPoint, out Vector3d roadDirection))
                return FilletRoadSide.Unknown;

            Vector3d toFillet = filletPoint - roadPoint;
            toFillet = new Vector3d(toFillet.X, toFillet.Y, 0.0);
            if (toFillet.Length <= GeometryTolerance)
                return FilletRoadSide.Unknown;

            double cross = roadDirection.X * toFillet.Y - roadDirection.Y * toFillet.X;
            if (cross > GeometryTolerance)
                return FilletRoadSide.Left;
            if (cross < -GeometryTolerance)
                return FilletRoadSide.Right;
            return FilletRoadSide.Unknown;
        }

        /// <summary>
        /// Returns the real crossing of the two road alignments nearest the reference point, with z
        /// set to 0. When they do not cross, or IntersectWith throws, the tangent lines at the two
        /// stations are intersected instead, so the result can lie past a road's end. Parallel
        /// tangents give false.
        /// </summary>
        private static bool TryFindRuleRoadIntersection(Alignment roadA, Alignment roadB, double stationA, double stationB, Point3d referencePoint, out Point3d intersection)
        {
            intersection = Point3d.Origin;

            try
            {
                Point3dCollection realIntersections = new Point3dCollection();
                roadA.IntersectWith(roadB, Intersect.OnBothOperands, realIntersections, IntPtr.Zero, IntPtr.Zero);
                if (realIntersections.Count > 0)
                {
                    Point3d bestPoint = realIntersections[0];
                    double bestDistance = RuleDistance2d(bestPoint, referencePoint);
                    foreach (Point3d point in realIntersections)
                    {
                        double distance = RuleDistance2d(point, referencePoint);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            bestPoint = point;
                        }
                    }

                    intersection = new Point3d(bestPoint.X, bestPoint.Y, 0.0);
                    return true;
                }
            }
            catch
            {
            }

            if (!TryGetRuleAlignmentPointAndDirection(roadA, stationA, out Point3d pointA, out Vector3d directionA) ||
                !TryGetRuleAlignmentPointAndDirection(roadB, stationB, out Point3d pointB, out Vector3d directionB))
            {
                return false;
            }

            return TryIntersectRuleInfiniteLines2d(pointA, directionA, pointB, directionB, out intersection);
        }

        /// <summary>
        /// Point and unit direction at a station clamped to the alignment. The direction comes from
        /// a chord over plus or minus delta, where delta is 0.1% of the length clamped to 0.001 to
        /// 0.1: length 500 gives 0.1 and length 20 gives 0.02. At an alignment end the chord is
        /// one-sided. A zero-length chord gives false.
        /// </summary>
        private static bool TryGetRuleAlignmentPointAndDirection(Alignment alignment, double requestedStation, out Point3d point, out Vector3d direction)
        {
            point = Point3d.Origin;
            direction = Vector3d.XAxis;
            if (alignment == null)
                return false;

            double station = Math.Max(alignment.StartingStation, Math.Min(alignment.EndingStation, requestedStation));
            double alignmentLength = alignment.EndingStation - alignment.StartingStation;
            double delta = Math.Min(0.1, Math.Max(0.001, alignmentLength * 0.001));

            double sampleStart = Math.Max(alignment.StartingStation, station - delta);
            double sampleEnd = Math.Min(alignment.EndingStation, station + delta);
            if (sampleEnd - sampleStart <= GeometryTolerance)
                return false;

            Point3d p1 = GetRuleAlignmentPoint(alignment, sampleStart);
            Point3d p2 = GetRuleAlignmentPoint(alignment, sampleEnd);
            Vector3d raw = p2 - p1;
            raw = new Vector3d(raw.X, raw.Y, 0.0);
            if (raw.Length <= GeometryTolerance)
                return false;

            point = GetRuleAlignmentPoint(alignment, station);
            direction = raw.GetNormal();
            return true;
        }

        /// <summary>
        /// Intersects two infinite 2D lines using determinants. Example: A (0,0) with direction
        /// (1,0) and B (5,3) with direction (0,1) give a denominator of 1 and t = 5, so the result
        /// is (5,0). Near-parallel lines, with an absolute denominator of 1e-10 or less, give
        /// false.
        /// </summary>
        private static bool TryIntersectRuleInfiniteLines2d(Point3d pointA, Vector3d directionA, Point3d pointB, Vector3d directionB, out Point3d intersection)
        {
            intersection = Point3d.Origin;
            double denominator = directionA.X * directionB.Y - directionA.Y * directionB.X;
            if (Math.Abs(denominator) <= 1e-10)
                return false;

            Vector3d deltaAB = pointB - pointA;
            double t = (deltaAB.X * directionB.Y - deltaAB.Y * directionB.X) / denominator;
            intersection = new Point3d(pointA.X + directionA.X * t, pointA.Y + directionA.Y * t, 0.0);
            return true;
        }

        /// <summary>
        /// Computes a point's station and signed offset from the alignment. It succeeds only when
        /// the station falls within the alignment's range widened by 0.001; any exception gives
        /// false.
        /// </summary>
        private static bool TryProjectRulePointToAlignment(Alignment alignment, Point3d point, out double station, out double offset)
        {
            station = 0.0;
            offset = 0.0;
            if (alignment == null)
                return false;

            try
            {
                alignment.StationOffset(point.X, point.Y, ref station, ref offset);
                return station >= alignment.StartingStation - 0.001 && station <= alignment.EndingStation + 0.001;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When normal projection fails, falls back to the nearer alignment end: the station
        /// becomes that end's station and the offset is the unsigned distance to it.
        /// </summary>
        private static bool TryProjectRulePointToAlignmentClamped(Alignment alignment, Point3d point, out double station, out double offset)
        {
            if (TryProjectRulePointToAlignment(alignment, point, out station, out offset))
                return true;

            station = 0.0;
            offset = 0.0;
            try
            {
                Point3d startPoint = GetRuleAlignmentPoint(alignment, alignment.StartingStation);
                Point3d endPoint = GetRuleAlignmentPoint(alignment, alignment.EndingStation);
                double startDistance = RuleDistance2d(point, startPoint);
                double endDistance = RuleDistance2d(point, endPoint);
                station = startDistance <= endDistance ? alignment.StartingStation : alignment.EndingStation;
                offset = Math.Min(startDistance, endDistance);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the fillet's core station range, excluding its extensions. When both surface
        /// station entries exist in XData they are used. Otherwise EXTENSION_LENGTH from the source
        /// target polyline trims each end, so an alignment of 0 to 40 with an extension of 5 gives
        /// 5 to 35. Without either, the full alignment is used. The range is clamped to the
        /// alignment and must be longer than max(2 × stationTolerance, 0.002).
        /// </summary>
        private bool TryReadRuleCoreStations(Transaction tr, Alignment filletAlignment, IDictionary<string, string> alignmentData, double stationTolerance, out double coreStart, out double coreEnd)
        {
            coreStart = filletAlignment.StartingStation;
            coreEnd = filletAlignment.EndingStation;

            double startCorridorEnd;
            double endCorridorStart;
            bool hasStartCorridorEnd = TryReadRuleDouble(alignmentData, "START_SURFACE_END_STATION", out startCorridorEnd);
            bool hasEndCorridorStart = TryReadRuleDouble(alignmentData, "END_SURFACE_START_STATION", out endCorridorStart);

            if (hasStartCorridorEnd && hasEndCorridorStart)
            {
                coreStart = startCorridorEnd;
                coreEnd = endCorridorStart;
            }
            else
            {
                string sourceHandle;
                if (alignmentData.TryGetValue("SOURCE_HANDLE", out sourceHandle) && !string.IsNullOrWhiteSpace(sourceHandle))
                {
                    ObjectId sourceId = GetRuleObjectIdFromHandleStatic(_database, sourceHandle);
                    Polyline target = sourceId.IsNull ? null : tr.GetObject(sourceId, OpenMode.ForRead, false) as Polyline;
                    if (target != null)
                    {
                        Dictionary<string, string> targetData = AutomaticIntersectionFilletService.ReadTargetXData(target);
                        double extensionLength;
                        if (TryReadRuleDouble(targetData, "EXTENSION_LENGTH", out extensionLength) && extensionLength > GeometryTolerance)
                        {
                            coreStart = filletAlignment.StartingStation + extensionLength;
                            coreEnd = filletAlignment.EndingStation - extensionLength;
                        }
                    }
                }
            }

            coreStart = Math.Max(filletAlignment.StartingStation, coreStart);
            coreEnd = Math.Min(filletAlignment.EndingStation, coreEnd);
            return coreEnd - coreStart > Math.Max(stationTolerance * 2.0, 0.002);
        }

        private ObjectId GetRuleObjectIdFromHandle(string handleText)
        {
            return GetRuleObjectIdFromHandleStatic(_database, handleText);
        }

        /// <summary>
        /// Handle text is parsed as hexadecimal, for example "1A3" gives 419, and looked up without
        /// creating a new id. Bad text or a failed lookup gives Null.
        /// </summary>
        private static ObjectId GetRuleObjectIdFromHandleStatic(Database database, string handleText)
        {
            if (database == null || string.IsNullOrWhiteSpace(handleText))
                return ObjectId.Null;

            try
            {
                long value = Convert.ToInt64(handleText, 16);
                return database.GetObjectId(false, new Handle(value), 0);
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Parses this application's XData text entries into a case-insensitive dictionary. Each
        /// ASCII string is split at its first '=', so "ROLE=FILLET_ALIGNMENT" gives the key ROLE.
        /// Entries without '=', or starting with it, are skipped, and a repeated key keeps its last
        /// value.
        /// </summary>
        private static Dictionary<string, string> ReadRuleAlignmentXData(Alignment alignment, string regAppName)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (alignment == null || string.IsNullOrWhiteSpace(regAppName))
                return values;

            using (ResultBuffer buffer = alignment.GetXDataForApplication(regAppName))
            {
                if (buffer == null)
                    return values;

                foreach (TypedValue item in buffer)
                {
                    if (item.TypeCode != (int)DxfCode.ExtendedDataAsciiString || item.Value == null)
                        continue;

                    string text = item.Value.ToString();
                    int idx = text.IndexOf('=');
                    if (idx <= 0)
                        continue;

                    values[text.Substring(0, idx)] = text.Substring(idx + 1);
                }
            }

            return values;
        }

        /// <summary>
        /// Parses with the invariant culture first and then with the current one, so "12.5" works
        /// everywhere and "12,5" also works under a comma-decimal culture.
        /// </summary>
        private static bool TryReadRuleDouble(IDictionary<string, string> values, string key, out double number)
        {
            number = 0.0;
            string text;
            if (values == null || !values.TryGetValue(key, out text) || string.IsNullOrWhiteSpace(text))
                return false;

            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                   double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number);
        }

        /// <summary>
        /// Point on the alignment at zero offset, with z set to 0 so every later distance and cross
        /// product is planar.
        /// </summary>
        private static Point3d GetRuleAlignmentPoint(Alignment alignment, double station)
        {
            double x = 0.0;
            double y = 0.0;
            alignment.PointLocation(station, 0.0, ref x, ref y);
            return new Point3d(x, y, 0.0);
        }

        /// <summary>
        /// Distance in plan, ignoring z.
        /// </summary>
        private static double RuleDistance2d(Point3d first, Point3d second)
        {
            double dx = first.X - second.X;
            double dy = first.Y - second.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
