// Stand-in for Civil 3D's CorridorCodeCollection: the codes of a calculated point or link.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class CorridorCodeCollection : IEnumerable<string>
    {
        private readonly List<string> _codes;
        internal CorridorCodeCollection(IEnumerable<string> codes) { _codes = new List<string>(codes); }
        public int Count => _codes.Count;
        public IEnumerator<string> GetEnumerator() => _codes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
