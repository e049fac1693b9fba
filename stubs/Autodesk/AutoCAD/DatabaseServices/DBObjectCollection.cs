// Stand-in for AutoCAD's DBObjectCollection.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose() { }
        public new int Add(DBObject obj) { base.Add(obj); return Count - 1; }
    }
}
