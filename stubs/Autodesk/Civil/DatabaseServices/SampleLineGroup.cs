// Stand-in for Civil 3D's SampleLineGroup: the sample lines of an alignment (an erased line leaves it) and the surfaces they sample.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class SampleLineGroup : Entity
    {
        internal readonly ObjectIdCollection SampleLines = new ObjectIdCollection();
        public ObjectId ParentAlignmentId { get; private set; }
        /// <summary>The surfaces whose sections the group samples (its section sources).</summary>
        public List<ObjectId> SectionSourceIds { get; } = new List<ObjectId>();

        public static ObjectId Create(string groupName, ObjectId alignmentId)
        {
            var db = alignmentId.Database;
            var g = new SampleLineGroup { Name = groupName, ParentAlignmentId = alignmentId };
            var ms = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForWrite);
            return ms.AppendEntity(g);
        }

        public ObjectIdCollection GetSampleLineIds() => new ObjectIdCollection(SampleLines.ToArray().Where(id => !id.IsErased).ToArray());

        /// <summary>Every surface of the drawing as a section source; IsSampled tells whether the group samples it.</summary>
        public SectionSourceCollection GetSectionSources()
        {
            var sources = new SectionSourceCollection();
            foreach (var o in Database.Objects)
                if (o is Surface && !o.IsErased) sources.Add(new SectionSource(this, o.ObjectId));
            return sources;
        }
    }
}
