using System;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    /// <summary>
    /// Üretilen nesnenin XData etiketinden okunan proje, rol ve kaynak bilgileri.
    /// </summary>
    public sealed class GeneratedObjectTagData
    {
        public Guid ProjectId { get; set; }
        public GeneratedObjectRole Role { get; set; }
        public int Generation { get; set; }
        public Guid? ExcavationTypeId { get; set; }
        /// <summary>
        /// Defaults to empty, not null, so tags with only four fields still compare as empty
        /// strings.
        /// </summary>
        public string SourceKind { get; set; } = string.Empty;
        public string SourceHandle { get; set; } = string.Empty;
    }
}
