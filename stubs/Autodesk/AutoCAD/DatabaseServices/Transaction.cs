// Stand-in for AutoCAD's Transaction. Objects are changed in place; an aborted (or not committed) transaction
// erases the objects that were added in it and puts back what it opened for write (a surface's definition).
// Committing raises Database.ObjectModified for the objects it opened for write (the added ones aside).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Transaction : IDisposable
    {
        private readonly List<DBObject> _added = new List<DBObject>();
        private readonly List<DBObject> _written = new List<DBObject>();
        private readonly List<Action> _undo = new List<Action>();
        private bool _done;
        internal Transaction(TransactionManager manager) { TransactionManager = manager; }

        public TransactionManager TransactionManager { get; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var obj = id.GetObject(mode, openErased);
            if (mode == OpenMode.ForWrite && obj != null && !_written.Contains(obj))
            {
                _written.Add(obj);
                var undo = obj.SaveState();
                if (undo != null) _undo.Add(undo);
            }
            return obj;
        }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayers) => GetObject(id, mode, openErased);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) _added.Add(obj); }

        public void Commit()
        {
            _done = true; TransactionManager.Stack.Remove(this);
            foreach (var o in _written) if (!_added.Contains(o) && o.Database != null) o.Database.RaiseObjectModified(o);
        }
        public void Abort()
        {
            if (_done) return;
            _done = true;
            foreach (var o in _added) if (o.Database != null && !o.IsErased) o.Erase();
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            TransactionManager.Stack.Remove(this);
        }
        public void Dispose() { if (!_done) Abort(); }
    }
}
