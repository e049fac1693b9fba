using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    /// <summary>
    /// Puts sources whose excavations can meet into one group: two sources interact when their plan extents,
    /// each widened by its reach (influence distance, at least the working space), overlap. Groups are
    /// numbered from 1 in the order of their first source.
    /// </summary>
    public sealed class InteractionGroupingEngine
    {
        public List<ExcavationInteractionGroup> BuildGroups(IList<ExcavationSourceFeatureLine> sources, ExcavationSettings settings)
        {
            int n = sources.Count;
            var parent = Enumerable.Range(0, n).ToArray();
            Func<int, int> find = null;
            find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
            var boxes = sources.Select(s => Box(s, settings)).ToList();
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (boxes[i] != null && boxes[j] != null
                        && boxes[i][0] <= boxes[j][2] && boxes[j][0] <= boxes[i][2]
                        && boxes[i][1] <= boxes[j][3] && boxes[j][1] <= boxes[i][3])
                        parent[find(i)] = find(j);

            var groups = new List<ExcavationInteractionGroup>();
            var byRoot = new Dictionary<int, ExcavationInteractionGroup>();
            for (int i = 0; i < n; i++)
            {
                if (boxes[i] == null) continue;
                int root = find(i);
                if (!byRoot.TryGetValue(root, out var group))
                {
                    group = new ExcavationInteractionGroup { Index = groups.Count + 1 };
                    byRoot[root] = group;
                    groups.Add(group);
                }
                group.Sources.Add(sources[i]);
            }
            return groups;
        }

        /// <summary>minX, minY, maxX, maxY widened by the reach; null for a source without vertices.</summary>
        private static double[] Box(ExcavationSourceFeatureLine s, ExcavationSettings settings)
        {
            if (s == null || s.Vertices == null || s.Vertices.Count == 0) return null;
            double reach = Math.Max(Math.Max(0.0, s.EstimatedInfluenceDistance), settings.WorkingSpace);
            return new[]
            {
                s.Vertices.Min(p => p.X) - reach, s.Vertices.Min(p => p.Y) - reach,
                s.Vertices.Max(p => p.X) + reach, s.Vertices.Max(p => p.Y) + reach
            };
        }
    }
}
