// Stand-in for AutoCAD's SelectionSet and SelectionFilter. The filter matches entity type (code 0, with
// wildcards and comma lists) and layer (code 8), combined by -4 operator groups; other codes are ignored.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(List<ObjectId> ids) { _ids = ids; }
        public int Count => _ids.Count;
        public SelectedObject this[int i] => new SelectedObject(_ids[i]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(new List<ObjectId>(ids));
        public IEnumerator<SelectedObject> GetEnumerator() { foreach (var id in _ids) yield return new SelectedObject(id); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SelectionFilter
    {
        private readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] values) { _values = values ?? new TypedValue[0]; }
        public TypedValue[] GetFilter() => _values;

        /// <summary>Codes 0 (type) and 8 (layer) are tested; -4 groups (&lt;AND, &lt;OR, &lt;NOT ... AND&gt;, OR&gt;, NOT&gt;) combine them.</summary>
        internal bool Matches(Entity e)
        {
            int i = 0;
            return Group(e, ref i, "AND");
        }

        private bool Group(Entity e, ref int i, string op)
        {
            var results = new List<bool>();
            while (i < _values.Length)
            {
                var tv = _values[i++];
                if (tv.TypeCode == (int)DxfCode.Operator)
                {
                    string s = ((tv.Value as string) ?? "").Trim().ToUpperInvariant();
                    if (s.StartsWith("<")) { results.Add(Group(e, ref i, s.Substring(1))); continue; }
                    break;
                }
                if (tv.TypeCode == (int)DxfCode.Start) results.Add(Wild(RXClass.GetClass(e.GetType()).DxfName, tv.Value as string));
                else if (tv.TypeCode == (int)DxfCode.LayerName) results.Add(Wild(e.Layer, tv.Value as string));
            }
            if (op == "OR") return results.Count == 0 || results.Contains(true);
            // AutoCAD's NOT group takes one operand and its XOR group exactly two; here any count
            // is accepted, NOT meaning not all true and XOR exactly one true.
            if (op == "NOT") return !results.TrueForAll(r => r);
            if (op == "XOR") return results.FindAll(r => r).Count == 1;
            return results.TrueForAll(r => r);
        }

        private static bool Wild(string value, string pattern)
        {
            if (pattern == null) return true;
            foreach (var p in pattern.Split(','))
            {
                // Only * and ? are wildcards here and a comma always splits; AutoCAD's wildcard
                // matching also knows #, @, ~, [...] and the backquote escape.
                var rx = "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(value ?? "", rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }
}
