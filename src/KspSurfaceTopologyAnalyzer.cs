using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

namespace _valmeTia
{
    internal sealed class KspSurfaceTopologyResult
    {
        public int PrimitiveTriangleCount;
        public int RawIntersectionCount;
        public int BoundaryIntersectionVertexCount;
        public int SelfIntersectionCount;
        public int UsedSectionCount;
        public string ErrorMessage;

        public readonly List<KspBoundaryLoop> Loops = new List<KspBoundaryLoop>();
        public readonly List<string> Warnings = new List<string>();
        internal List<KspPlanSection> PlanSections;

        public bool IsValid
        {
            // Valid only with no error text, zero self-intersections and at least one non-hole
            // loop whose absolute area exceeds 1e-6, so a result holding only holes or degenerate
            // outer loops fails.
            get { return string.IsNullOrWhiteSpace(ErrorMessage) && SelfIntersectionCount == 0 && Loops.Any(x => !x.IsHole && Math.Abs(x.SignedArea) > 1e-6); }
        }

        public IEnumerable<KspBoundaryLoop> OuterLoops
        {
            // Largest outer loop first, ranked by absolute area so winding direction does not
            // affect order.
            get { return Loops.Where(x => !x.IsHole).OrderByDescending(x => Math.Abs(x.SignedArea)); }
        }

        public IEnumerable<KspBoundaryLoop> HoleLoops
        {
            get { return Loops.Where(x => x.IsHole).OrderByDescending(x => Math.Abs(x.SignedArea)); }
        }
    }

    internal sealed class KspSurfaceTopologyOptions
    {
        /// <summary>
        /// Defaults: coordinates within 1e-5 count as equal, probes step 0.002, loops under 0.01
        /// area are set apart.
        /// </summary>
        public double CoordinateTolerance = 1e-5;
        public double ProbeDistance = 0.002;
        public double MinimumLoopArea = 0.01;
    }
}
