/*
 * Compares the components a placed TBM should show against the model-space entities stamped with
 * its instance id, and reports counts without changing anything. Repair instead re-runs placement
 * through the placement coordinator. Check loads the saved snapshot and resolves the instance, its
 * definition, its state and the route binding for the state's last alignment. It then builds the
 * sets of component ids expected in plan and in profile. Each stamped entity is counted by
 * component and view as found, as an extra copy, or as stale when its component is no longer
 * expected in that view.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    /// <summary>
    /// Non-destructive diagnostics of a placed TBM chain.
    /// </summary>
    public sealed class TbmChainCheckResult
    {
        public string TbmName { get; set; } = string.Empty;
        public bool HasSavedState { get; set; }
        public int ExpectedPlanCount { get; set; }
        public int FoundPlanCount { get; set; }
        public int ExpectedProfileCount { get; set; }
        public int FoundProfileCount { get; set; }
        /// <summary>
        /// Extra copies beyond one per expected component and view, summed over plan and profile.
        /// </summary>
        public int DuplicateCount { get; set; }
        /// <summary>
        /// Stamped entities whose component is not expected in the view they belong to.
        /// </summary>
        public int StaleCount { get; set; }
        /// <summary>
        /// Healthy needs a saved state, exact found counts, no duplicates and no stale entities.
        /// Without a saved state the result is unhealthy even when both expected and found counts
        /// are zero.
        /// </summary>
        public bool IsHealthy
        {
            get
            {
                return HasSavedState &&
                    ExpectedPlanCount == FoundPlanCount &&
                    ExpectedProfileCount == FoundProfileCount &&
                    DuplicateCount == 0 &&
                    StaleCount == 0;
            }
        }
    }

    public static class TbmChainRepairService
    {
        public static TbmChainCheckResult Check(string tbmName)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Check throws instead of returning a result when there is no active document, unknown
            // TBM or missing definition.
            if (doc == null) throw new InvalidOperationException("Aktif çizim bulunamadı.");
            Database db = doc.Database;
            TbmModuleSnapshot snapshot = TbmModuleRepository.Load(db);
            TbmMachineInstance instance = TbmModuleRepository.FindInstanceByName(
                snapshot, tbmName);
            if (instance == null)
                throw new InvalidOperationException("TBM bulunamadı: " + tbmName);
            TbmMachineDefinition definition = TbmModuleRepository.FindDefinition(
                snapshot, instance.DefinitionId);
            if (definition == null)
                throw new InvalidOperationException("TBM makine tanımı bulunamadı.");
            TbmMachineState state = TbmModuleRepository.FindState(snapshot, instance.Id);
            // Without a saved state there is no alignment handle, so no binding is looked up and
            // no profile components are expected.
            TbmRouteBinding binding = state == null ? null :
                TbmModuleRepository.FindBinding(
                    snapshot, instance.Id, state.LastAlignmentHandle);
            HashSet<Guid> expectedPlan = new HashSet<Guid>(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(
                        definition.Components, x => x.ShowInPlan),
                    x => x.Id));
            // Profile entities are expected only when the binding has profile enabled. Otherwise
            // every stamped profile entity counts as stale.
            HashSet<Guid> expectedProfile = binding != null && binding.ProfileEnabled
                ? new HashSet<Guid>(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(
                        definition.Components, x => x.ShowInProfile),
                    x => x.Id))
                : new HashSet<Guid>();
            var result = new TbmChainCheckResult
            {
                TbmName = instance.Name,
                HasSavedState = state != null,
                ExpectedPlanCount = expectedPlan.Count,
                ExpectedProfileCount = expectedProfile.Count
            };

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(
                    db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(
                    bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead) as BlockTableRecord;
                List<TbmStampedComponentInfo> stamped =
                    TbmEntityIdentityService.GetStampedComponents(tr, ms, instance.Id);

                // Each expected component counts as found once, however many copies exist. For
                // example, three plan copies add 1 to FoundPlanCount and 2 to DuplicateCount.
                foreach (Guid componentId in expectedPlan)
                {
                    int count = System.Linq.Enumerable.Count(
                        stamped,
                        x => x.ComponentId == componentId &&
                             x.ViewType == TbmViewType.Plan);
                    if (count > 0) result.FoundPlanCount++;
                    if (count > 1) result.DuplicateCount += count - 1;
                }
                foreach (Guid componentId in expectedProfile)
                {
                    int count = System.Linq.Enumerable.Count(
                        stamped,
                        x => x.ComponentId == componentId &&
                             x.ViewType == TbmViewType.Profile);
                    if (count > 0) result.FoundProfileCount++;
                    if (count > 1) result.DuplicateCount += count - 1;
                }
                // Only Plan and Profile entities can be stale; stamped entities of any other view
                // type are neither found nor stale.
                result.StaleCount = System.Linq.Enumerable.Count(
                    stamped,
                    x => (x.ViewType == TbmViewType.Plan &&
                            !expectedPlan.Contains(x.ComponentId)) ||
                         (x.ViewType == TbmViewType.Profile &&
                            !expectedProfile.Contains(x.ComponentId)));
                tr.Commit();
            }
            return result;
        }

        public static TbmPlacementResult Repair(string tbmName)
        {
            // Repair does not consult Check; it simply runs placement again at the current
            // position.
            return TbmMachinePlacementCoordinator.UpdateCurrentPosition(tbmName);
        }
    }
}
