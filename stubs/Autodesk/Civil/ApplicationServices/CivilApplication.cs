// Stand-in for Civil 3D's CivilApplication: the Civil view of the active drawing.
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        private static readonly ConditionalWeakTable<Database, CivilDocument> Docs = new ConditionalWeakTable<Database, CivilDocument>();
        public static CivilDocument ActiveDocument
        {
            get
            {
                var db = HostApplicationServices.WorkingDatabase;
                return db == null ? null : GetCivilDocument(db);
            }
        }
        public static CivilDocument GetCivilDocument(Database db) => Docs.GetValue(db, d => new CivilDocument(d));
    }
}
