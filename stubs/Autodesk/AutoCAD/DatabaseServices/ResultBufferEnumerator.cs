// Stand-in for AutoCAD's ResultBufferEnumerator: walks the TypedValues of a ResultBuffer.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ResultBufferEnumerator : IEnumerator<TypedValue>
    {
        private readonly List<TypedValue> _values;
        private int _index = -1;
        internal ResultBufferEnumerator(List<TypedValue> values) { _values = values; }
        public TypedValue Current => _values[_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_index < _values.Count;
        public void Reset() => _index = -1;
        public void Dispose() { }
    }
}
