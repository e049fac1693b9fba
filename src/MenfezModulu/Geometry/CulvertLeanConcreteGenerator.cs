/*
 * Builds a lean-concrete slab solid under a culvert barrel by turning the barrel's outer loop into
 * a flat rectangular section and handing it to CulvertBarrelGenerator. BuildAno and
 * BuildContinuous run the same input checks and derive the section the same way. Each can lower a
 * separate target top profile by the slab's height offset. Each then delegates to a different
 * barrel-generator method and prefixes the returned BuildMethod with "LEAN_".
 * BuildContinuousByAnos forwards to BuildContinuous and ignores its anos list.
 */
using System;
using System.Linq;

using _valmeTia.MenfezModulu.Core;

using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.MenfezModulu.Geometry
{
    public sealed class CulvertLeanConcreteGenerator
    {
        /// <summary>
        /// Builds one segment of the slab through CulvertBarrelGenerator.BuildAno, reusing the
        /// barrel's axis and the given ano definition.
        /// </summary>
        public CulvertBarrelBuildResult BuildAno(
            CulvertSectionDefinition barrelSection,
            CulvertLeanConcreteDefinition lean,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertAnoDefinition ano,
            ICulvertProfileGeometry leanTopTargetProfile = null)
        {
            if (barrelSection == null || barrelSection.OuterLoop == null)
                throw new ArgumentNullException(nameof(barrelSection));
            if (lean == null)
                throw new ArgumentNullException(nameof(lean));
            if (!lean.Enabled)
                throw new InvalidOperationException("Grobeton kapalı.");
            // A custom footprint is rejected outright, so only sections derived from the barrel's
            // outer loop reach the generator.
            if (lean.GeometrySource == CulvertGeometrySource.CustomFootprint)
                throw new NotSupportedException("Özel footprint grobeton 3D üretimi henüz etkin değil. 'Gövdeden otomatik' kaynağını kullanın.");
            // Thicknesses at or below 1e-9, including negative values, are rejected because they
            // would give a zero-height or inverted rectangle.
            if (lean.Thickness <= 1e-9)
                throw new InvalidOperationException("Grobeton kalınlığı sıfırdan büyük olmalıdır.");

            CulvertSectionDefinition leanSection = CreateDerivedSection(barrelSection, lean);
            ICulvertProfileGeometry topProfile = profile;
            if (leanTopTargetProfile != null)
            {
                // The derived section's top sits at the barrel's lowest Z, so offset is the height
                // of that top above the invert. For example, a barrel bottom at Z=0 with
                // InvertZ=0.3 gives offset -0.3, and the wrapper receives +0.3.
                double maxZ = leanSection.OuterLoop.Vertices.Max(v => v.Z);
                double offset = maxZ - leanSection.InvertZ;
                topProfile = new OffsetProfileGeometry(leanTopTargetProfile, -offset);
            }

            CulvertBarrelGenerator generator = new CulvertBarrelGenerator();
            // The last argument is passed as null, so the slab build gets no extra input in that
            // slot.
            CulvertBarrelBuildResult result = generator.BuildAno(leanSection, axis, topProfile, ano, null);
            // If the generator leaves BuildMethod null, the tag becomes "LEAN_SOLID".
            result.BuildMethod = "LEAN_" + (result.BuildMethod ?? "SOLID");
            return result;
        }

        /// <summary>
        /// Builds the slab as one continuous solid through
        /// CulvertBarrelGenerator.BuildContinuousFixedSectionLockedToAxis, with the same checks and
        /// top-profile handling as BuildAno.
        /// </summary>
        public CulvertBarrelBuildResult BuildContinuous(
            CulvertSectionDefinition barrelSection,
            CulvertLeanConcreteDefinition lean,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            ICulvertProfileGeometry leanTopTargetProfile = null)
        {
            if (barrelSection == null || barrelSection.OuterLoop == null)
                throw new ArgumentNullException(nameof(barrelSection));
            if (lean == null)
                throw new ArgumentNullException(nameof(lean));
            if (!lean.Enabled)
                throw new InvalidOperationException("Grobeton kapalı.");
            if (lean.GeometrySource == CulvertGeometrySource.CustomFootprint)
                throw new NotSupportedException("Özel footprint grobeton 3D üretimi henüz etkin değil. 'Gövdeden otomatik' kaynağını kullanın.");
            if (lean.Thickness <= 1e-9)
                throw new InvalidOperationException("Grobeton kalınlığı sıfırdan büyük olmalıdır.");

            CulvertSectionDefinition leanSection = CreateDerivedSection(barrelSection, lean);
            ICulvertProfileGeometry topProfile = profile;
            if (leanTopTargetProfile != null)
            {
                double maxZ = leanSection.OuterLoop.Vertices.Max(v => v.Z);
                double offset = maxZ - leanSection.InvertZ;
                topProfile = new OffsetProfileGeometry(leanTopTargetProfile, -offset);
            }

            CulvertBarrelGenerator generator = new CulvertBarrelGenerator();
            CulvertBarrelBuildResult result = generator.BuildContinuousFixedSectionLockedToAxis(leanSection, axis, topProfile);
            // If the generator leaves BuildMethod null, the tag falls back to
            // "LEAN_MASTER_SWEEP_AXIS_LOCKED".
            result.BuildMethod = "LEAN_" + (result.BuildMethod ?? "MASTER_SWEEP_AXIS_LOCKED");
            return result;
        }

        public CulvertBarrelBuildResult BuildContinuousByAnos(
            CulvertSectionDefinition barrelSection,
            CulvertLeanConcreteDefinition lean,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            System.Collections.Generic.IList<CulvertAnoDefinition> anos,
            ICulvertProfileGeometry leanTopTargetProfile = null)
        {
            // Grobeton sürekli durduğundan anos parametresi footprint'e yansımaz; yalnız API uyumu için kabul edilir.
            return BuildContinuous(barrelSection, lean, axis, profile, leanTopTargetProfile);
        }

        /// <summary>
        /// Builds the rectangle from the barrel's L range widened by the overhangs; its top is the
        /// barrel's lowest Z and its bottom lies Thickness below that. Negative overhangs are
        /// clamped to zero. For example, barrel L 0..4, minZ 0, overhangs 0.1 and thickness 0.1
        /// give L -0.1..4.1 and Z -0.1..0.
        /// </summary>
        private static CulvertSectionDefinition CreateDerivedSection(CulvertSectionDefinition barrel, CulvertLeanConcreteDefinition lean)
        {
            double minL = barrel.OuterLoop.Vertices.Min(v => v.L);
            double maxL = barrel.OuterLoop.Vertices.Max(v => v.L);
            double minZ = barrel.OuterLoop.Vertices.Min(v => v.Z);
            double leftL = minL - Math.Max(0.0, lean.LeftOverhang);
            double rightL = maxL + Math.Max(0.0, lean.RightOverhang);
            double topZ = minZ;
            double bottomZ = minZ - lean.Thickness;

            CulvertSectionLoop loop = new CulvertSectionLoop
            {
                Role = CulvertLoopRole.Outer
            };
            // Vertices run bottom-left, bottom-right, top-right, top-left, which is
            // counter-clockwise and matches the positive SignedArea below (4.2 × 0.1 = 0.42 in the
            // example).
            loop.Vertices.Add(new CulvertSectionVertex { L = leftL, Z = bottomZ, Bulge = 0.0 });
            loop.Vertices.Add(new CulvertSectionVertex { L = rightL, Z = bottomZ, Bulge = 0.0 });
            loop.Vertices.Add(new CulvertSectionVertex { L = rightL, Z = topZ, Bulge = 0.0 });
            loop.Vertices.Add(new CulvertSectionVertex { L = leftL, Z = topZ, Bulge = 0.0 });
            loop.SignedArea = (rightL - leftL) * (topZ - bottomZ);

            // AxisL, InvertL and InvertZ are copied from the barrel, so the slab is positioned
            // against the same reference points as the barrel it sits under.
            return new CulvertSectionDefinition
            {
                Id = lean.Id,
                Name = "GROBETON",
                Source = CulvertSectionSource.Parametric,
                OuterLoop = loop,
                AxisL = barrel.AxisL,
                InvertL = barrel.InvertL,
                InvertZ = barrel.InvertZ
            };
        }
    }
}
