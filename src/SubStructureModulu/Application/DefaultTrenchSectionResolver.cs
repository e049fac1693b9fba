using System;
using System.Linq;
using _valmeTia.SubStructureModulu.Contracts;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Application
{
    /// <summary>
    /// The trench section whose pipe type is the pipe's type (case-insensitive); otherwise the section defined without a
    /// pipe type (the default section); null when neither exists.
    /// </summary>
    public sealed class DefaultTrenchSectionResolver : ITrenchSectionResolver
    {
        public TrenchSectionDefinition Resolve(InfrastructurePipeSnapshot pipe, ExcavationProject project)
        {
            if (pipe == null || project?.TrenchSections == null) return null;
            return project.TrenchSections.FirstOrDefault(s => s != null &&
                       string.Equals((s.PipeType ?? "").Trim(), (pipe.PipeType ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                ?? project.TrenchSections.FirstOrDefault(s => s != null && string.IsNullOrWhiteSpace(s.PipeType));
        }
    }
}
