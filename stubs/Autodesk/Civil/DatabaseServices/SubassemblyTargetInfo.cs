// Stand-in for Civil 3D's SubassemblyTargetInfo: one target slot of a subassembly in a baseline region and
// the objects (alignments, profiles, polylines) it is set to.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class SubassemblyTargetInfo
    {
        public string SubassemblyName { get; set; } = "";
        public string LogicalName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string AssemblyGroupName { get; set; } = "";
        public SubassemblyLogicalNameType TargetType { get; set; }
        public SubassemblyTargetToOption TargetToOption { get; set; }
        public ObjectIdCollection TargetIds { get; set; } = new ObjectIdCollection();

        internal SubassemblyTargetInfo Copy()
        {
            var copy = (SubassemblyTargetInfo)MemberwiseClone();
            copy.TargetIds = new ObjectIdCollection();
            foreach (ObjectId id in TargetIds) copy.TargetIds.Add(id);
            return copy;
        }
    }
}
