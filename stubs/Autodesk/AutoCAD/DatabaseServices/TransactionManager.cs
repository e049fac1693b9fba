// Stand-in for AutoCAD's transaction manager: a stack of transactions on one database.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class TransactionManager
    {
        private readonly Database _db;
        internal readonly List<Transaction> Stack = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }

        public Transaction StartTransaction() { var t = new Transaction(this); Stack.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); Stack.Add(t); return t; }
        public Transaction TopTransaction => Stack.Count == 0 ? null : Stack[Stack.Count - 1];
        public int NumberOfActiveTransactions => Stack.Count;
        /// <summary>
        /// Bypasses the top transaction, so aborting it undoes nothing opened here; AutoCAD opens
        /// through the top transaction.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode, openErased);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);
        public void QueueForGraphicsFlush() { }
        public void FlushGraphics() { }
    }
}
