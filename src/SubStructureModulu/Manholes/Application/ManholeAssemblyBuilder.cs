/*
 * Turns a manhole type definition, an inner-bottom elevation and a cover-top elevation into
 * stacked elevations and local plan outlines for the foundation, body, cover, lean concrete and
 * excavation. Build fills one new ManholeAssemblyGeometry. It takes component outlines from
 * ManholeGeometryResolver, hangs the foundation below innerBottomZ and the cover below coverTopZ,
 * and gives the body the span between them. It then grows lean concrete and excavation outward and
 * downward from the lowest exterior outline, each offset building on the previous one.
 */
using System;
using System.Collections.Generic;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Geometry;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Application
{
    public static class ManholeAssemblyBuilder
    {
        public static ManholeAssemblyGeometry Build(ManholeTypeDefinition def, double innerBottomZ, double coverTopZ)
        {
            if (def == null) throw new ArgumentNullException(nameof(def));
            // Normalize runs before HasBodyGeometry and the component Enabled flags are read.
            def.Normalize();

            if (!def.HasBodyGeometry)
                throw new InvalidOperationException("Baca gövde sınırı tanımlı değil: " + (def.BlockName ?? "?"));

            ManholeAssemblyGeometry g = new ManholeAssemblyGeometry();
            g.BodyBoundaryLocal = ManholeGeometryResolver.ResolveLocalBoundary(def, ManholeComponentRole.Body);
            g.FoundationBoundaryLocal = def.Foundation.Enabled
                ? ManholeGeometryResolver.ResolveLocalBoundary(def, ManholeComponentRole.Foundation)
                : new List<InfraPoint3>();
            g.CoverBoundaryLocal = def.Cover.Enabled
                ? ManholeGeometryResolver.ResolveLocalBoundary(def, ManholeComponentRole.Cover)
                : new List<InfraPoint3>();

            // Example: innerBottomZ 100.00 with an enabled 0.30 m foundation gives
            // FoundationBottomZ 99.70. A negative height is clamped to 0, so the bottom then
            // equals the top.
            g.FoundationTopZ = innerBottomZ;
            g.FoundationBottomZ = innerBottomZ - (def.Foundation.Enabled ? Math.Max(0.0, def.Foundation.Height) : 0.0);
            g.BodyBottomZ = def.Foundation.Enabled ? g.FoundationTopZ : innerBottomZ;
            g.CoverTopZ = coverTopZ;
            // Example: coverTopZ 103.00 with an enabled 0.20 m cover gives CoverBottomZ 102.80,
            // which also becomes BodyTopZ.
            g.CoverBottomZ = coverTopZ - (def.Cover.Enabled ? Math.Max(0.0, def.Cover.Height) : 0.0);
            g.BodyTopZ = def.Cover.Enabled ? g.CoverBottomZ : coverTopZ;
            // If the cover reaches below the body bottom, the body collapses to zero height at
            // BodyBottomZ instead of turning upside down.
            if (g.BodyTopZ < g.BodyBottomZ) g.BodyTopZ = g.BodyBottomZ;

            // Lean concrete and excavation are external soil/formation volumes.
            // They start from the lower exterior boundary.
            List<InfraPoint3> externalLowerBoundary = def.Foundation.Enabled && g.FoundationBoundaryLocal.Count >= 3
                ? Copy(g.FoundationBoundaryLocal)
                : Copy(g.BodyBoundaryLocal);

            // Lean concrete exists only under an enabled foundation and with a positive height.
            // Its outline, offset by Overhang, replaces the base outline for the excavation
            // offset.
            if (def.LeanConcrete.Enabled && def.Foundation.Enabled && def.LeanConcrete.Height > 0.0)
            {
                g.LeanConcreteTopZ = g.FoundationBottomZ;
                g.LeanConcreteBottomZ = g.FoundationBottomZ - def.LeanConcrete.Height;
                g.LeanConcreteBoundaryLocal = FormationGeometryService.OffsetPolygon(externalLowerBoundary, def.LeanConcrete.Overhang, 0.0);
                externalLowerBoundary = Copy(g.LeanConcreteBoundaryLocal);
            }
            else
            {
                // Without lean concrete, both its elevations sit at FoundationBottomZ, giving a
                // zero-thickness layer with no outline.
                g.LeanConcreteTopZ = g.FoundationBottomZ;
                g.LeanConcreteBottomZ = g.FoundationBottomZ;
            }

            double excBaseZ = def.LeanConcrete.Enabled && def.Foundation.Enabled && def.LeanConcrete.Height > 0.0
                ? g.LeanConcreteBottomZ
                : (def.Foundation.Enabled ? g.FoundationBottomZ : innerBottomZ);
            // Example: lean concrete bottom 99.60 and BottomExtraDepth 0.10 give ExcavationBottomZ
            // 99.50. The outline is the outermost lower outline widened by WorkingClearance.
            g.ExcavationBottomZ = excBaseZ - def.Excavation.BottomExtraDepth;
            g.ExcavationBottomBoundaryLocal = FormationGeometryService.OffsetPolygon(externalLowerBoundary, def.Excavation.WorkingClearance, 0.0);

            return g;
        }

        /// <summary>
        /// Builds a new point list from the source. A null source gives an empty list.
        /// </summary>
        private static List<InfraPoint3> Copy(IList<InfraPoint3> source)
        {
            List<InfraPoint3> result = new List<InfraPoint3>();
            if (source == null) return result;
            foreach (InfraPoint3 p in source) result.Add(new InfraPoint3(p.X, p.Y, p.Z));
            return result;
        }
    }
}
