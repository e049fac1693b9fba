// Stand-in for Civil 3D's Assembly: a named typical section made of groups of subassemblies.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class Assembly : Entity
    {
        public List<AssemblyGroup> Groups { get; } = new List<AssemblyGroup>();
    }
}
