// Stand-in for AutoCAD's SelectionSet and SelectionFilter. The filter matches entity type (code 0, with
// wildcards and comma lists) and layer (code 8); other codes are ignored.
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

    public class SelectionSet : IEnumerable
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(List<ObjectId> ids) { _ids = ids; }
        public int Count => _ids.Count;
        public SelectedObject this[int i] => new SelectedObject(_ids[i]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(new List<ObjectId>(ids));
        public IEnumerator GetEnumerator() { foreach (var id in _ids) yield return new SelectedObject(id); }
    }

    public class SelectionFilter
    {
        private readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] values) { _values = values ?? new TypedValue[0]; }
        public TypedValue[] GetFilter() => _values;

        internal bool Matches(Entity e)
        {
            foreach (var tv in _values)
            {
                if (tv.TypeCode == (int)DxfCode.Start && !Wild(RXClass.GetClass(e.GetType()).DxfName, tv.Value as string)) return false;
                if (tv.TypeCode == (int)DxfCode.LayerName && !Wild(e.Layer, tv.Value as string)) return false;
            }
            return true;
        }

        private static bool Wild(string value, string pattern)
        {
            if (pattern == null) return true;
            foreach (var p in pattern.Split(','))
            {
                var rx = "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(value ?? "", rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }
}
