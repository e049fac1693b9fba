/*
 * Turns a set of source feature lines and settings into an excavation model by running a fixed
 * chain of engines. Analyze validates the input, splits the sources into interaction groups, and
 * gives each group its own model. That model passes through bottom zones, the working envelope,
 * transitions, internal seams and the internal mesh, in that order. BuildDaylightPreview is a
 * separate later call. It takes a result that Analyze produced and adds daylight data to each
 * group using a terrain elevation lookup.
 */
using System;
using System.Collections.Generic;
using _valmeTia.KaziModelleyici.Core;
using _valmeTia.KaziModelleyici.Geometry;

namespace _valmeTia.KaziModelleyici.Services
{
    /// <summary>Kazı modelleme motorunun üst akış servisidir.</summary>
    public sealed class ExcavationModelEngine
    {
        /// <summary>
        /// One instance of each engine is created with this service and reused for every group in
        /// every call.
        /// </summary>
        private readonly InteractionGroupingEngine _grouping = new InteractionGroupingEngine();
        private readonly PlanarArrangementEngine _arrangement = new PlanarArrangementEngine();
        private readonly WorkingEnvelopeEngine _working = new WorkingEnvelopeEngine();
        private readonly TransitionTopologyEngine _transitions = new TransitionTopologyEngine();
        private readonly InternalSeamEngine _internalSeams = new InternalSeamEngine();
        private readonly InternalTransitionMeshEngine _internalMesh = new InternalTransitionMeshEngine();
        private readonly DaylightPreviewEngine _daylight = new DaylightPreviewEngine();

        public ExcavationModelResult Analyze(IList<ExcavationSourceFeatureLine> sources, ExcavationSettings settings)
        {
            if (sources == null) throw new ArgumentNullException("sources");
            if (settings == null) throw new ArgumentNullException("settings");
            // An empty selection is rejected here, so there is always at least one source to
            // group.
            if (sources.Count == 0) throw new InvalidOperationException("Kazı için FeatureLine seçilmedi.");
            // Settings are checked before any engine runs, so a bad tolerance fails fast instead
            // of partway through the groups.
            ValidateSettings(settings);

            ExcavationModelResult result = new ExcavationModelResult();
            result.InteractionGroups = _grouping.BuildGroups(sources, settings);
            foreach (ExcavationInteractionGroup group in result.InteractionGroups)
            {
                ExcavationGroupModel model = new ExcavationGroupModel { GroupIndex = group.Index };
                model.BottomZones = _arrangement.BuildBottomZones(group, settings);
                foreach (ExcavationPlanZone zone in model.BottomZones)
                {
                    // The zone kind is compared case-insensitively. Each fallback zone yields one
                    // warning, recorded in both the group's diagnostics and the overall result.
                    if (string.Equals(zone.ElevationModelKind, "SEGMENT_FALLBACK", StringComparison.OrdinalIgnoreCase))
                    {
                        string warning = "Grup " + group.Index + " / Zone " + zone.Id + ": kaynak footprint lokal TIN'e üçgenlenemedi; sınır segment Z interpolasyonu fallback olarak kullanıldı.";
                        model.Diagnostics.Add(warning);
                        result.Warnings.Add(warning);
                    }
                }
                // The explicit-boundary variant also receives the group, while the default build
                // works only from the model. The remaining engines then run in sequence on the
                // same model object.
                if (settings.UseExplicitWorkingBoundaries) _working.BuildFromExplicitBoundaries(model, group, settings); else _working.Build(model, settings);
                _transitions.Build(model, settings);
                _internalSeams.Build(model, settings);
                _internalMesh.Build(model, settings);
                result.Groups.Add(model);
            }
            return result;
        }

        private readonly GroupDaylightCompositeEngine _daylightComposite = new GroupDaylightCompositeEngine();

        /// <summary>
        /// terrainElevation maps a plan position to a ground height, or null where none exists.
        /// Both daylight engines run on each group in turn.
        /// </summary>
        public void BuildDaylightPreview(ExcavationModelResult result, ExcavationSettings settings, Func<double, double, double?> terrainElevation)
        {
            if (result == null) throw new ArgumentNullException("result");
            if (settings == null) throw new ArgumentNullException("settings");
            if (terrainElevation == null) throw new ArgumentNullException("terrainElevation");
            foreach (ExcavationGroupModel group in result.Groups)
            {
                _daylight.Build(group, settings, terrainElevation);
                _daylightComposite.Build(group, settings, terrainElevation);
            }
        }

        private static void ValidateSettings(ExcavationSettings s)
        {
            if (s.WorkingSpace < 0.0) throw new InvalidOperationException("Çalışma payı negatif olamaz.");
            if (s.CutHorizontalPerVertical <= 0.0) throw new InvalidOperationException("Kazı şevi H/V sıfırdan büyük olmalıdır.");
            // For example, a minimum of 0.5 with a maximum of 0.4 is rejected, as is any minimum
            // of zero or less.
            if (s.MinimumStepPlanWidth <= 0.0 || s.MaximumStepPlanWidth < s.MinimumStepPlanWidth) throw new InvalidOperationException("Kademe kılcal geçiş toleransları geçersiz.");
            // With a minimum of 0.5 and a maximum of 2.0, a preferred width of 3.0 fails, while
            // 0.5 or 2.0 passes.
            if (s.PreferredStepPlanWidth < s.MinimumStepPlanWidth || s.PreferredStepPlanWidth > s.MaximumStepPlanWidth) throw new InvalidOperationException("Tercih edilen kademe geçiş genişliği min/max aralığında olmalıdır.");
        }
    }
}
