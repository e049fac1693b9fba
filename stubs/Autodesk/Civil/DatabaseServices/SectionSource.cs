// Stand-in for Civil 3D's SectionSource: a surface that a sample line group can sample; IsSampled switches it.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class SectionSource
    {
        private readonly SampleLineGroup _group;

        internal SectionSource(SampleLineGroup group, ObjectId sourceId) { _group = group; SourceId = sourceId; }

        public ObjectId SourceId { get; }

        /// <summary>What the source is: every source here is a surface of the drawing.</summary>
        public SectionSourceType SourceType
            => SourceId.GetObject(OpenMode.ForRead) is TinVolumeSurface ? SectionSourceType.TinVolumeSurface : SectionSourceType.TinSurface;

        /// <summary>The section style the source's sections are drawn with.</summary>
        public ObjectId StyleId { get; set; }

        public SectionDataUpdateType UpdateMode { get; set; } = SectionDataUpdateType.Dynamic;

        public bool IsSampled
        {
            get => _group.SectionSourceIds.Contains(SourceId);
            set
            {
                if (value && !IsSampled) _group.SectionSourceIds.Add(SourceId);
                if (!value) _group.SectionSourceIds.Remove(SourceId);
            }
        }
    }
}
