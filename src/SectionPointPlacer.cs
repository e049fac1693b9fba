using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal class SectionPointPlacer
    {
        /// <summary>
        /// Places AutoCAD points for section points given as (offset, -, elevation) at the chainage: each lands at
        /// the alignment's position for that offset, at its elevation.
        /// </summary>
        public void AddACADPoint(Point3dCollection sectionPoints, double km, Alignment alignment)
        {
            Database db = alignment.Database ?? HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (Point3d p in sectionPoints)
                {
                    double x = 0, y = 0;
                    alignment.PointLocation(km, p.X, ref x, ref y);
                    var point = new DBPoint(new Point3d(x, y, p.Z));
                    space.AppendEntity(point);
                    tr.AddNewlyCreatedDBObject(point, true);
                }
                tr.Commit();
            }
        }
    }
}
