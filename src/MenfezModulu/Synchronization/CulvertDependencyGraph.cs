/*
 * Expands a set of changed culvert parts into every flag that must be recomputed as a result, and
 * returns the input flags plus their dependents. Every test reads the original input rather than
 * the growing result, so added flags do not trigger further rules. One pass is still enough
 * because each rule already lists its whole downstream set; for example, Barrel alone yields
 * Barrel, LeanConcrete, Excavation, Quantities and Report.
 */
namespace _valmeTia.MenfezModulu.Synchronization
{
    public static class CulvertDependencyGraph
    {
        public static CulvertDirtyFlags Expand(CulvertDirtyFlags input)
        {
            CulvertDirtyFlags expanded = input;

            // A placement change marks the barrel, lean concrete, all four wings, both aprons,
            // excavation, quantities and report, but not MainFoundation.
            if ((input & CulvertDirtyFlags.Placement) != 0)
                expanded |=
                    CulvertDirtyFlags.Barrel |
                    CulvertDirtyFlags.LeanConcrete |
                    CulvertDirtyFlags.InletLeftWing |
                    CulvertDirtyFlags.InletRightWing |
                    CulvertDirtyFlags.InletApron |
                    CulvertDirtyFlags.OutletLeftWing |
                    CulvertDirtyFlags.OutletRightWing |
                    CulvertDirtyFlags.OutletApron |
                    CulvertDirtyFlags.Excavation |
                    CulvertDirtyFlags.Quantities |
                    CulvertDirtyFlags.Report;

            if ((input & CulvertDirtyFlags.Barrel) != 0)
                expanded |=
                    CulvertDirtyFlags.LeanConcrete |
                    CulvertDirtyFlags.Excavation |
                    CulvertDirtyFlags.Quantities |
                    CulvertDirtyFlags.Report;

            // Any one of these six parts is enough to mark excavation, quantities and report; no
            // rule reads the apron flags, so an apron-only change passes through unchanged.
            if ((input & (
                    CulvertDirtyFlags.LeanConcrete |
                    CulvertDirtyFlags.MainFoundation |
                    CulvertDirtyFlags.InletLeftWing |
                    CulvertDirtyFlags.InletRightWing |
                    CulvertDirtyFlags.OutletLeftWing |
                    CulvertDirtyFlags.OutletRightWing)) != 0)
                expanded |=
                    CulvertDirtyFlags.Excavation |
                    CulvertDirtyFlags.Quantities |
                    CulvertDirtyFlags.Report;

            // Excavation and Quantities form the tail of the chain, each marking only what is
            // derived from it, ending at Report.
            if ((input & CulvertDirtyFlags.Excavation) != 0)
                expanded |= CulvertDirtyFlags.Quantities | CulvertDirtyFlags.Report;

            if ((input & CulvertDirtyFlags.Quantities) != 0)
                expanded |= CulvertDirtyFlags.Report;

            return expanded;
        }
    }
}
