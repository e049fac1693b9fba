// Stand-in for AutoCAD's DBObject: an object kept in memory by a Database, with handle, owner, erase state,
// XData and an extension dictionary.
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class DBObject : RXObject, IDisposable
    {
        private ResultBuffer _xdata;
        internal Database OwningDatabase;
        internal long HandleValue;

        public ObjectId ObjectId => OwningDatabase == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public Handle Handle => new Handle(HandleValue);
        public Database Database => OwningDatabase;
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; private set; }
        public bool IsNewObject => OwningDatabase == null;
        /// <summary>
        /// Objects are always open for read and write here, and UpgradeOpen and DowngradeOpen do
        /// nothing; AutoCAD tracks the open mode and rejects writes to objects opened for read.
        /// </summary>
        public bool IsWriteEnabled => true;
        public bool IsReadEnabled => true;
        public bool IsDisposed { get; private set; }
        public ObjectId ExtensionDictionary { get; private set; }

        public void UpgradeOpen() { }
        public void DowngradeOpen() { }

        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing)
        {
            if (OwningDatabase == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            IsErased = erasing;
        }

        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            if (OwningDatabase == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            var dict = new DBDictionary();
            OwningDatabase.AddObject(dict, ObjectId);
            ExtensionDictionary = dict.ObjectId;
        }

        public ResultBuffer XData
        {
            get => _xdata == null ? null : new ResultBuffer(_xdata.AsArray());
            set
            {
                // Like AutoCAD: XData is set per registered application; a new buffer replaces only the applications it names.
                if (value == null) return;
                var merged = new System.Collections.Generic.List<TypedValue>();
                var incoming = XDataGroups(System.Array.ConvertAll(value.AsArray(), v => v.Stored()));
                if (_xdata != null)
                    foreach (var g in XDataGroups(_xdata.AsArray()))
                        if (!incoming.Exists(x => string.Equals((string)x[0].Value, (string)g[0].Value, StringComparison.OrdinalIgnoreCase))) merged.AddRange(g);
                foreach (var g in incoming) if (g.Count > 1) merged.AddRange(g);
                _xdata = merged.Count == 0 ? null : new ResultBuffer(merged.ToArray());
            }
        }

        private static System.Collections.Generic.List<System.Collections.Generic.List<TypedValue>> XDataGroups(TypedValue[] values)
        {
            var groups = new System.Collections.Generic.List<System.Collections.Generic.List<TypedValue>>();
            foreach (var tv in values)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) groups.Add(new System.Collections.Generic.List<TypedValue> { tv });
                else if (groups.Count > 0) groups[groups.Count - 1].Add(tv);
            }
            return groups;
        }

        public ResultBuffer GetXDataForApplication(string appName)
        {
            if (_xdata == null) return null;
            foreach (var g in XDataGroups(_xdata.AsArray()))
                if (string.Equals((string)g[0].Value, appName, StringComparison.OrdinalIgnoreCase)) return new ResultBuffer(g.ToArray());
            return null;
        }

        /// <summary>
        /// The copy keeps the source's database, handle and erase state, so it reports the same
        /// ObjectId; AutoCAD's clone is not in any database.
        /// </summary>
        public override object Clone() => MemberwiseClone();

        /// <summary>Called when a transaction opens the object for write: what puts it back if the transaction is aborted (null: nothing).</summary>
        internal virtual Action SaveState() => null;

        public void Dispose() { IsDisposed = true; }
        public void Close() { }
    }
}
