// Stand-in for AutoCAD's DrawOrderTable: the drawing order of a block's entities (first drawn first).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DrawOrderTable : DBObject
    {
        private readonly ObjectId _block;
        private readonly List<ObjectId> _order = new List<ObjectId>();

        internal DrawOrderTable(ObjectId block) { _block = block; }
        public ObjectId BlockId => _block;

        /// <summary>
        /// honorSortentsMask is ignored here; in AutoCAD it decides which SORTENTS settings the
        /// returned order honours.
        /// </summary>
        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask)
        {
            var all = ((BlockTableRecord)_block.GetObject(OpenMode.ForRead)).Cast<ObjectId>().ToList();
            var ordered = _order.Where(all.Contains).ToList();
            int pos = 0;
            foreach (var id in all) if (!ordered.Contains(id)) ordered.Insert(pos++, id);
            return new ObjectIdCollection(ordered.ToArray());
        }

        public void MoveToBottom(ObjectIdCollection ids) => Move(ids, true);
        public void MoveToTop(ObjectIdCollection ids) => Move(ids, false);

        private void Move(ObjectIdCollection ids, bool bottom)
        {
            var order = GetFullDrawOrder(0).Cast<ObjectId>().ToList();
            var moving = ids.Cast<ObjectId>().Where(order.Contains).ToList();
            order.RemoveAll(moving.Contains);
            if (bottom) order.InsertRange(0, moving); else order.AddRange(moving);
            _order.Clear(); _order.AddRange(order);
        }
    }
}
