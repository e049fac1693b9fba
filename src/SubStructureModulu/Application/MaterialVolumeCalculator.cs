/*
 * Adds up material volume per material over all pipes. For each pipe, the area of each material
 * layer in its resolved trench section is multiplied by the pipe's 3D length, and the products are
 * summed by material id. One result per material is returned, sorted by name. Layers with an empty
 * id or a non-positive area are ignored, and pipes whose section or layer list is null contribute
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Application
{
    public sealed class MaterialVolumeCalculator
    {
        private readonly DefaultTrenchSectionResolver _resolver = new DefaultTrenchSectionResolver();

        public List<MaterialVolumeResult> Calculate(
            InfrastructureNetworkSnapshot network,
            ExcavationProject project)
        {
            var totals = new Dictionary<Guid, double>();
            // Null input returns an empty list.
            if (network == null || project == null) return new List<MaterialVolumeResult>();

            foreach (var pipe in network.Pipes)
            {
                var section = _resolver.Resolve(pipe, project);
                if (section?.MaterialLayers == null) continue;

                foreach (var layer in section.MaterialLayers)
                {
                    if (layer.MaterialId == Guid.Empty || layer.AreaM2 <= 0) continue;
                    // For example, a layer of 0.8 m² on a 25 m pipe adds 20 m³.
                    double volume = layer.AreaM2 * pipe.Length3D;
                    totals.TryGetValue(layer.MaterialId, out double current);
                    totals[layer.MaterialId] = current + volume;
                }
            }

            return totals.Select(kv =>
            {
                // An id with no matching project material is named "Malzeme".
                var material = project.Materials.FirstOrDefault(x => x.Id == kv.Key);
                return new MaterialVolumeResult
                {
                    MaterialId = kv.Key,
                    MaterialName = material == null ? "Malzeme" : material.Name,
                    VolumeM3 = kv.Value,
                };
            }).OrderBy(x => x.MaterialName).ToList();
        }
    }
}
