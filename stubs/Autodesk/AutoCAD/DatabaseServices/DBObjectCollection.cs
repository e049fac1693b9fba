// Stand-in for AutoCAD's DBObjectCollection.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBObjectCollection : List<DBObject>
    {
        public new int Add(DBObject obj) { base.Add(obj); return Count - 1; }
    }
}
