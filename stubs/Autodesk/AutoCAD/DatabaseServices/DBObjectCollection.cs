// Stand-in for AutoCAD's DBObjectCollection: a disposable list of database objects.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose() { }
    }
}
