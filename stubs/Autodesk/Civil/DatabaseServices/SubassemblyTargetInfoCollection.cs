// Stand-in for Civil 3D's SubassemblyTargetInfoCollection: a copy of a region's target slots; changes take
// effect when it is handed back through BaselineRegion.SetTargets.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class SubassemblyTargetInfoCollection : IEnumerable<SubassemblyTargetInfo>, IDisposable
    {
        internal readonly List<SubassemblyTargetInfo> Items = new List<SubassemblyTargetInfo>();
        public int Count => Items.Count;
        public SubassemblyTargetInfo this[int index] => Items[index];
        public IEnumerator<SubassemblyTargetInfo> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
