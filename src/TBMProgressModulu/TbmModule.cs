/*
 * Keeps the TBM module's model in the drawing, checks machine definitions and places a machine's
 * plan-view blocks along a Civil alignment. TbmModuleRepository reads the four stored lists
 * (definitions, instances, bindings and states) into one TbmModuleSnapshot. It saves single items
 * back by key, in either the caller's transaction or its own. TbmValidationService checks a
 * definition before use. TbmPlanPlacementService turns a chain of stations into block references,
 * reusing the blocks it stamped on earlier runs. It returns the placed handles in the same form as
 * TbmMachineState.Components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Civil = Autodesk.Civil.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    // TBM module core, written from its callers: XML-serializable model types (public, parameterless),
    // the repository over TbmJsonNodStore (NOD "1E1_DB"), plan placement and definition validation.
    public class TbmMachineDefinition { public Guid Id { get; set; } public string Name { get; set; } public string Description { get; set; } public int Revision { get; set; } public DateTime CreatedAt { get; set; } public DateTime ModifiedAt { get; set; } public bool UsePlanBlocksForProfile { get; set; } public List<TbmComponentDefinition> Components { get; set; } = new List<TbmComponentDefinition>(); }
    /// <summary>
    /// A component of a machine chain, stored inside the Components list of its
    /// TbmMachineDefinition; a component made with new gets a fresh Id on construction.
    /// </summary>
    public class TbmComponentDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid(); public int Order { get; set; } public TbmComponentRole Role { get; set; } public string DisplayName { get; set; } public string PlanBlockName { get; set; } public string ProfileBlockName { get; set; }
        /// <summary>
        /// Plan placement uses PlanLateralOffset as the sideways offset from the alignment, at both
        /// the station point and the tail point.
        /// </summary>
        public double Length { get; set; } public bool AutoLength { get; set; } public double GapAfter { get; set; } public double ChainOffset { get; set; } public double PlanLateralOffset { get; set; } public double ProfileVerticalOffset { get; set; }
        /// <summary>
        /// PlanRotationCorrection is added straight to the computed rotation, so it is in radians.
        /// ShowInPlan selects the components that validation checks and that plan placement draws.
        /// </summary>
        public double PlanRotationCorrection { get; set; } public double ProfileRotationCorrection { get; set; } public bool ShowInPlan { get; set; } public bool ShowInProfile { get; set; } public bool UsePlanBlockForProfile { get; set; }
    }
    public class TbmMachineInstance { public Guid Id { get; set; } public string Name { get; set; } public string Description { get; set; } public Guid DefinitionId { get; set; } public double CutterOffset { get; set; } public bool Enabled { get; set; } public DateTime CreatedAt { get; set; } public DateTime ModifiedAt { get; set; } }
    /// <summary>
    /// Saved under its MachineInstanceId, so a save keeps one state per instance.
    /// </summary>
    public class TbmMachineState { public Guid MachineInstanceId { get; set; } public double CutterStation { get; set; } public double LastDirectionSign { get; set; } public string LastAlignmentHandle { get; set; } public int LastRingNumber { get; set; } public List<TbmPlacedComponentState> Components { get; set; } = new List<TbmPlacedComponentState>(); }
    public class TbmPlacedComponentState { public Guid ComponentId { get; set; } public string EntityHandle { get; set; } public TbmViewType ViewType { get; set; } }
    public class TbmRouteBinding { public Guid Id { get; set; } public Guid MachineInstanceId { get; set; } public string AlignmentHandle { get; set; } public string AlignmentName { get; set; } public string ProfileHandle { get; set; } public string ProfileName { get; set; } public string ProfileViewHandle { get; set; } public string ProfileViewName { get; set; } public bool ProfileEnabled { get; set; } }
    public class TbmPlacementResult { public List<string> Messages { get; } = new List<string>(); public bool UsedV2Definition, HadPreviousState, PlanUpdated, ProfileUpdated; public Guid MachineInstanceId, DefinitionId; public int DefinitionRevision, AdoptedLegacyComponentCount, RemovedStaleComponentCount; public double PreviousCutterStation; }
    public class TbmChainItem { public TbmComponentDefinition Component; public double Station, EffectiveLength; }
    public class TbmBlockInfo { public string Name; public double LengthX, WidthY; }
    public class TbmCivilObjectItem { public string Handle, Name; public override string ToString() { return Name; } }
    public class TbmModuleSnapshot { public List<TbmMachineDefinition> Definitions; public List<TbmMachineInstance> Instances; public List<TbmRouteBinding> Bindings; public List<TbmMachineState> States; }

    public static class TbmModuleRepository
    {
        /// <summary>
        /// Opens and commits its own transaction. Use the overload below when a transaction is
        /// already running, so that all four reads share it.
        /// </summary>
        public static TbmModuleSnapshot Load(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction()) { TbmModuleSnapshot s = Load(tr, db); tr.Commit(); return s; }
        }
        public static TbmModuleSnapshot Load(Transaction tr, Database db)
        {
            // Each list is read through its own key, so a snapshot is four separate reads made in
            // one transaction.
            return new TbmModuleSnapshot { Definitions = Read<TbmMachineDefinition>(tr, db), Instances = Read<TbmMachineInstance>(tr, db), Bindings = Read<TbmRouteBinding>(tr, db), States = Read<TbmMachineState>(tr, db) };
        }
        /// <summary>
        /// The name match ignores case. With several instances of one name, the first stored one
        /// wins; no match gives null.
        /// </summary>
        public static TbmMachineInstance FindInstanceByName(TbmModuleSnapshot s, string name) { return s.Instances.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)); }
        public static TbmMachineDefinition FindDefinition(TbmModuleSnapshot s, Guid id) { return s.Definitions.FirstOrDefault(x => x.Id == id); }
        public static TbmMachineState FindState(TbmModuleSnapshot s, Guid instanceId) { return s.States.FirstOrDefault(x => x.MachineInstanceId == instanceId); }
        /// <summary>
        /// A binding pairs one instance with one alignment; the handle compare ignores case.
        /// </summary>
        public static TbmRouteBinding FindBinding(TbmModuleSnapshot s, Guid instanceId, string alignmentHandle) { return s.Bindings.FirstOrDefault(x => x.MachineInstanceId == instanceId && string.Equals(x.AlignmentHandle, alignmentHandle, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// These three saves go through the caller's transaction, so nothing is stored until that
        /// transaction commits. Definitions and instances are keyed by Id, states by
        /// MachineInstanceId.
        /// </summary>
        public static void SaveDefinition(Transaction tr, Database db, TbmMachineDefinition d) { Save(tr, db, d, x => x.Id == d.Id); }
        public static void SaveInstance(Transaction tr, Database db, TbmMachineInstance i) { Save(tr, db, i, x => x.Id == i.Id); }
        public static void SaveState(Transaction tr, Database db, TbmMachineState s) { Save(tr, db, s, x => x.MachineInstanceId == s.MachineInstanceId); }
        /// <summary>
        /// Unlike the other saves, this one runs in a transaction of its own and commits at once.
        /// </summary>
        public static void SaveBinding(Database db, TbmRouteBinding b)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction()) { Save(tr, db, b, x => x.Id == b.Id); tr.Commit(); }
        }
        // One Xrecord a type ("TBM_V2_" + type name) holds the whole list; a save replaces the item with the same key.
        private static List<T> Read<T>(Transaction tr, Database db) { return TbmJsonNodStore.Read(tr, db, "TBM_V2_" + typeof(T).Name, new List<T>()); }
        /// <summary>
        /// Works as read, remove, then add. Every stored entry with the same key is dropped, so
        /// duplicates collapse to one, and the new item goes to the end. Example: stored [A, B(id
        /// 7)] and saving B'(id 7) writes [A, B'].
        /// </summary>
        private static void Save<T>(Transaction tr, Database db, T item, Predicate<T> same)
        {
            List<T> list = Read<T>(tr, db);
            list.RemoveAll(same);
            list.Add(item);
            TbmJsonNodStore.Write(tr, db, "TBM_V2_" + typeof(T).Name, list);
        }
    }

    public static class TbmValidationService
    {
        /// <summary>
        /// Throws on the first rule that is broken and returns quietly when the definition is
        /// usable.
        /// </summary>
        public static void ValidateDefinition(Transaction tr, BlockTable bt, TbmMachineDefinition d)
        {
            // Zero cutters and two or more cutters both fail this check.
            if (d.Components.Count(x => x.Role == TbmComponentRole.Cutter) != 1) throw new InvalidOperationException("Zincirde tam olarak bir adet Cutter bulunmalıdır.");
            // Only components drawn in plan must have a plan block that resolves; profile blocks
            // are not checked here.
            foreach (TbmComponentDefinition c in d.Components.Where(x => x.ShowInPlan))
                if (TbmBlockCatalogService.ResolveBlockName(tr, bt, c.PlanBlockName) == null) throw new InvalidOperationException("TBM plan bloğu bulunamadı: " + c.DisplayName + " → " + c.PlanBlockName);
        }
    }

    /// <summary>Plan-side twin of TbmProfilePlacementService: one stamped block a plan component, at its chain station on the alignment, pointing to the cutter.</summary>
    public static class TbmPlanPlacementService
    {
        /// <summary>
        /// Places or moves one block reference per plan-visible chain item and returns one record
        /// per block placed. Inside this method, a directionSign of 0 is treated as +1.
        /// </summary>
        public static List<TbmPlacedComponentState> Update(Transaction tr, Database db, BlockTable bt, BlockTableRecord modelSpace, Civil.Alignment alignment, TbmMachineInstance instance, TbmMachineDefinition definition, double cutterStation, double directionSign, IList<string> messages, IList<TbmChainItem> chain)
        {
            var states = new List<TbmPlacedComponentState>();
            // Done once before the loop, ahead of any StampComponent call on the blocks.
            TbmEntityIdentityService.EnsureRegApp(tr, db);
            // Example: instance "TBM 1/A" gives the layer "TBM_1_A_TBM_PLAN", and a null name
            // gives "TBM_TBM_PLAN". The layer is created on first use with default properties.
            string layer = (instance.Name ?? "TBM").Replace(" ", "_").Replace("/", "_").Replace("\\", "_") + "_TBM_PLAN";
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layer)) { lt.UpgradeOpen(); var ltr = new LayerTableRecord { Name = layer }; lt.Add(ltr); tr.AddNewlyCreatedDBObject(ltr, true); }
            // A chain passed in by the caller is used as is; the chain is calculated from the
            // definition only when that argument is null.
            foreach (TbmChainItem item in chain ?? TbmChainCalculator.Calculate(tr, bt, definition, cutterStation, directionSign))
            {
                TbmComponentDefinition c = item.Component;
                if (!c.ShowInPlan) continue;
                string block = TbmBlockCatalogService.ResolveBlockName(tr, bt, c.PlanBlockName);
                // A missing block ends the update with an exception, even after earlier blocks
                // were placed in this transaction.
                if (block == null) throw new InvalidOperationException("TBM plan bloğu bulunamadı: " + c.DisplayName + " → " + c.PlanBlockName);
                // Stations outside the alignment are held at its start or end station.
                double station = Math.Max(alignment.StartingStation, Math.Min(alignment.EndingStation, item.Station));
                // A second point 0.05 along the drive direction gives the local heading.
                double tail = Math.Max(alignment.StartingStation, Math.Min(alignment.EndingStation, station + (directionSign == 0 ? 1 : directionSign) * 0.05));
                // At an end of the alignment the clamp can put the tail on top of the station; the
                // tail is then taken 0.05 the other way.
                if (Math.Abs(tail - station) < 1e-9) tail = Math.Max(alignment.StartingStation, Math.Min(alignment.EndingStation, station - (directionSign == 0 ? 1 : directionSign) * 0.05));
                double x = 0, y = 0, tx = 0, ty = 0;
                alignment.PointLocation(station, c.PlanLateralOffset, ref x, ref y);
                alignment.PointLocation(tail, c.PlanLateralOffset, ref tx, ref ty);
                // Both branches give the heading against the drive direction. With sign +1 at
                // station 100, the tail is 100.05, the product is positive and π is added. At end
                // station 500 the tail is retried at 499.95, the product is negative and no π is
                // added. Either way the block faces lower stations.
                double rotation = Math.Atan2(ty - y, tx - x) + ((tail - station) * (directionSign == 0 ? 1 : directionSign) < 0 ? 0.0 : Math.PI) + c.PlanRotationCorrection;
                // Looks for a block already stamped with this instance, this component and the
                // plan view, so repeat runs move blocks instead of adding new ones.
                ObjectId id = TbmEntityIdentityService.FindComponent(tr, modelSpace, instance.Id, c.Id, TbmViewType.Plan);
                BlockReference br = id.IsNull ? new BlockReference(new Point3d(x, y, 0), bt[block]) : tr.GetObject(id, OpenMode.ForWrite) as BlockReference;
                // A stamped entity that is not a block reference is skipped and gets no state
                // record.
                if (br == null) continue;
                if (id.IsNull) { modelSpace.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true); }
                else { if (br.BlockTableRecord != bt[block]) br.BlockTableRecord = bt[block]; br.Position = new Point3d(x, y, 0); }
                br.Rotation = rotation;
                br.Layer = layer;
                // Stamped on every run, new or reused, so the next FindComponent call finds it.
                TbmEntityIdentityService.StampComponent(br, instance.Id, c.Id, TbmViewType.Plan);
                states.Add(new TbmPlacedComponentState { ComponentId = c.Id, ViewType = TbmViewType.Plan, EntityHandle = br.Handle.ToString() });
            }
            // The count covers placed blocks only, not items that were skipped.
            messages?.Add("Plan TBM zinciri güncellendi: " + states.Count + " component.");
            return states;
        }
    }
}
