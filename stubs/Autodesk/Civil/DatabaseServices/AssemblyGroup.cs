// Stand-in for Civil 3D's AssemblyGroup: the subassemblies of an assembly, in the order they were attached.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class AssemblyGroup
    {
        internal readonly ObjectIdCollection SubassemblyIds = new ObjectIdCollection();
        public string Name { get; set; } = "";
        public ObjectIdCollection GetSubassemblyIds()
        {
            var ids = new ObjectIdCollection();
            foreach (ObjectId id in SubassemblyIds) ids.Add(id);
            return ids;
        }
    }
}
