/*
 * Moves a TBM machine to a cutter station and redraws its plan and profile components.
 * TryUpdateInsideTransaction loads the stored snapshot, checks the definition, and computes the
 * component chain once, which both plan and profile placement use. It then adopts legacy blocks,
 * removes stale components, places plan and profile views, and saves the new machine state.
 * UpdateCurrentPosition is the command-level entry: it locks the active document, replays the last
 * saved station in its own transaction, commits, and regenerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    public static class TbmMachinePlacementCoordinator
    {
        /// <summary>
        /// The caller owns tr and must commit it. modelSpace must be open for write. If the
        /// instance is unknown or disabled, the method returns an empty result with
        /// UsedV2Definition false instead of throwing.
        /// </summary>
        public static TbmPlacementResult TryUpdateInsideTransaction(Transaction tr, Database db, BlockTable bt, BlockTableRecord modelSpace, string tbmName, Alignment alignment, double cutterStation, double directionSign, int lastRingNumber = 0)
        {
            TbmPlacementResult result = new TbmPlacementResult();
            TbmModuleSnapshot snapshot = TbmModuleRepository.Load(tr, db);
            TbmMachineInstance instance = TbmModuleRepository.FindInstanceByName(snapshot, tbmName);
            if (instance == null || !instance.Enabled) return result;
            TbmMachineDefinition definition = TbmModuleRepository.FindDefinition(snapshot, instance.DefinitionId);
            if (definition == null) throw new InvalidOperationException("TBM tanımı bulunamadı: " + tbmName);
            result.UsedV2Definition = true;
            result.MachineInstanceId = instance.Id;
            result.DefinitionId = definition.Id;
            result.DefinitionRevision = definition.Revision;
            TbmMachineState previous = TbmModuleRepository.FindState(snapshot, instance.Id);
            result.HadPreviousState = previous != null;
            // When there is no previous state, the new station is reported as the previous one, so
            // the two are equal.
            result.PreviousCutterStation = previous == null ? cutterStation : previous.CutterStation;
            TbmValidationService.ValidateDefinition(tr, bt, definition);
            // The chain is computed once and passed to both placement services, so plan and
            // profile use the same component stations.
            List<TbmChainItem> chain = TbmChainCalculator.Calculate(tr, bt, definition, cutterStation, directionSign);
            string currentAlignmentHandle = ((DBObject)alignment).Handle.ToString();
            // The profile binding is looked up by instance and the current alignment's handle. If
            // there is no binding for this alignment, profile placement is skipped.
            TbmRouteBinding profileBinding = TbmModuleRepository.FindBinding(snapshot, instance.Id, currentAlignmentHandle);

            // Adoption runs before normalization, so legacy blocks are already stamped with
            // component identity when stale components are counted and removed.
            result.AdoptedLegacyComponentCount = TbmLegacyMigrationService.AdoptLegacyPlanBlocks(tr, db, modelSpace, instance, definition, result.Messages);
            IEnumerable<Guid> expectedPlanIds = definition.Components.Where(x => x.ShowInPlan).Select(x => x.Id);
            // With no enabled profile binding, no profile components are expected for this
            // instance.
            IEnumerable<Guid> expectedProfileIds = profileBinding != null && profileBinding.ProfileEnabled
                ? definition.Components.Where(x => x.ShowInProfile).Select(x => x.Id)
                : Enumerable.Empty<Guid>();
            result.RemovedStaleComponentCount = TbmEntityIdentityService.NormalizeInstanceComponents(tr, modelSpace, instance.Id, expectedPlanIds, expectedProfileIds);
            if (result.RemovedStaleComponentCount > 0)
            {
                result.Messages.Add("Eski/fazla V2 component temizlendi: " + result.RemovedStaleComponentCount);
            }

            List<TbmPlacedComponentState> planStates = TbmPlanPlacementService.Update(tr, db, bt, modelSpace, alignment, instance, definition, cutterStation, directionSign, result.Messages, chain);
            result.PlanUpdated = true;

            List<TbmPlacedComponentState> profileStates = TbmProfilePlacementService.Update(tr, db, bt, modelSpace, alignment, instance, definition, profileBinding, cutterStation, directionSign, result.Messages, chain);
            result.ProfileUpdated = profileBinding != null && profileBinding.ProfileEnabled;
            if (result.ProfileUpdated)
            {
                result.Messages.Add("Profil zinciri planda kullanılan aynı component KM'leriyle güncellendi.");
            }

            // The stored state object is reused when it exists, so fields not set here, such as an
            // earlier ring number, keep their values.
            TbmMachineState state = previous ?? new TbmMachineState { MachineInstanceId = instance.Id };
            state.CutterStation = cutterStation;
            // A direction sign of 0 is stored as 1, and UpdateCurrentPosition maps 0 to 1 again
            // when replaying.
            state.LastDirectionSign = directionSign == 0 ? 1.0 : directionSign;
            state.LastAlignmentHandle = currentAlignmentHandle;
            // Only a positive ring number replaces the stored one. The default 0 leaves it
            // unchanged.
            if (lastRingNumber > 0) state.LastRingNumber = lastRingNumber;
            // The component list holds plan states first, then profile states.
            state.Components = planStates.Concat(profileStates).ToList();
            TbmModuleRepository.SaveState(tr, db, state);
            return result;
        }

        /// <summary>
        /// Throws if there is no active document, the TBM is unknown, or it has no saved state with
        /// an alignment handle. This means at least one earlier placement must have stored a
        /// position.
        /// </summary>
        public static TbmPlacementResult UpdateCurrentPosition(string tbmName)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("Aktif çizim bulunamadı.");
            Database db = doc.Database;
            // The snapshot is read before the document lock and transaction are taken, only to
            // find the saved station and alignment. TryUpdateInsideTransaction reloads it inside
            // the transaction.
            TbmModuleSnapshot snapshot = TbmModuleRepository.Load(db);
            TbmMachineInstance instance = TbmModuleRepository.FindInstanceByName(snapshot, tbmName);
            if (instance == null) throw new InvalidOperationException("TBM bulunamadı: " + tbmName);
            TbmMachineState state = TbmModuleRepository.FindState(snapshot, instance.Id);
            if (state == null || string.IsNullOrWhiteSpace(state.LastAlignmentHandle))
            {
                throw new InvalidOperationException("Bu TBM için kayıtlı bir cutter konumu bulunmuyor. Önce en az bir ilerletme işlemi yapılmalıdır.");
            }
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId alignmentId = TbmProfilePlacementService.ResolveHandle(db, state.LastAlignmentHandle);
                Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                if (alignment == null) throw new InvalidOperationException("TBM state içindeki güzergah bulunamadı.");
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Model space is opened for write because placement adds, stamps and removes block
                // references in it.
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                TbmPlacementResult result = TryUpdateInsideTransaction(tr, db, bt, ms, tbmName, alignment, state.CutterStation, state.LastDirectionSign == 0 ? 1 : state.LastDirectionSign, state.LastRingNumber);
                tr.Commit();
                // Regen runs after the commit so the screen shows the committed block positions.
                doc.Editor.Regen();
                return result;
            }
        }
    }
}
