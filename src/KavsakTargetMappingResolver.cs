/*
 * Picks the subassembly target to use for horizontal or elevation targeting from a collection of
 * available targets. It tries a saved identity from the mapping first, then falls back to the
 * targets' types. The two public methods differ only in which saved identity and which target
 * types they pass to Resolve. A null result with requiresUserSelection true means several targets
 * fit and the caller must choose; a null result with the flag false means nothing fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal static class KavsakTargetMappingResolver
    {
        public static KavsakTargetIdentity ResolveHorizontal(
            SubassemblyTargetInfoCollection targets,
            KavsakTargetMapping mapping,
            out bool requiresUserSelection)
        {
            // A null mapping passes a null saved identity, so Resolve skips straight to choosing
            // by target type.
            return Resolve(
                targets,
                mapping == null ? null : mapping.HorizontalTarget,
                horizontal: true,
                requiresUserSelection: out requiresUserSelection);
        }

        public static KavsakTargetIdentity ResolveElevation(
            SubassemblyTargetInfoCollection targets,
            KavsakTargetMapping mapping,
            out bool requiresUserSelection)
        {
            return Resolve(
                targets,
                mapping == null ? null : mapping.ElevationTarget,
                horizontal: false,
                requiresUserSelection: out requiresUserSelection);
        }

        private static KavsakTargetIdentity Resolve(
            SubassemblyTargetInfoCollection targets,
            KavsakTargetIdentity saved,
            bool horizontal,
            out bool requiresUserSelection)
        {
            // The flag is set before any return, so it is defined on every path; only the
            // ambiguous cases below set it true.
            requiresUserSelection = false;
            if (targets == null)
                return null;

            // Null entries are dropped so the predicates below never receive null.
            var available = new List<SubassemblyTargetInfo>();
            foreach (SubassemblyTargetInfo target in targets)
            {
                if (target != null)
                    available.Add(target);
            }

            if (saved != null && !saved.IsEmpty)
            {
                // An exact match with the saved identity wins outright.
                SubassemblyTargetInfo restored = available.FirstOrDefault(saved.Matches);
                if (restored != null)
                    return KavsakTargetIdentity.FromTarget(restored);

                // With two relaxed matches, one whose LogicalName equals the saved name ignoring
                // case is chosen; otherwise the search stops here and asks the user rather than
                // falling back to type matching.
                var relaxed = available.Where(saved.MatchesRelaxed).ToList();
                if (relaxed.Count == 1)
                    return KavsakTargetIdentity.FromTarget(relaxed[0]);
                if (relaxed.Count > 1)
                {
                    if (!string.IsNullOrWhiteSpace(saved.LogicalName))
                    {
                        var namedCandidates = relaxed.Where(item =>
                            string.Equals(saved.LogicalName, item.LogicalName, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (namedCandidates.Count == 1)
                            return KavsakTargetIdentity.FromTarget(namedCandidates[0]);
                    }

                    requiresUserSelection = true;
                    return null;
                }

            }

            // Only reached when nothing was saved, or when neither exact nor relaxed matching
            // found a target.
            var primaryType = horizontal
                ? SubassemblyLogicalNameType.OffsetTarget
                : SubassemblyLogicalNameType.ElevationTarget;
            var primaryCandidates = available.Where(item => item.TargetType == primaryType).ToList();
            if (primaryCandidates.Count == 1)
                return KavsakTargetIdentity.FromTarget(primaryCandidates[0]);
            if (primaryCandidates.Count > 1)
            {
                requiresUserSelection = true;
                return null;
            }

            // The Alignment or Profile types are tried only when no target has the primary type.
            var legacyType = horizontal
                ? SubassemblyLogicalNameType.Alignment
                : SubassemblyLogicalNameType.Profile;
            var legacyCandidates = available.Where(item => item.TargetType == legacyType).ToList();
            if (legacyCandidates.Count == 1)
                return KavsakTargetIdentity.FromTarget(legacyCandidates[0]);
            if (legacyCandidates.Count > 1)
                requiresUserSelection = true;

            // Reached with no legacy candidates (flag false) or with several of them (flag true).
            return null;
        }
    }
}
