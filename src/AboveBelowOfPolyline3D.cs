/*
 * Decides on which side of a 3D polyline a point lies in plan view, returns 1, -1 or 0, and writes
 * a message to the editor. The polyline and its vertices are read again inside a local
 * transaction. The sign of a cross product against the segments, taken in order, chooses the
 * result. The database and editor come from fields that read the active document when the instance
 * is created.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.Internal;

namespace _valmeTia
{
    internal class AboveBelowOfPolyline3D
    {
        public Transaction str;
        public int CheckPointAboveOrBelow(Point3d testPoint, Polyline3d polyline)
        {
            int isAbove = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Polyline3d poly = tr.GetObject(polyline.ObjectId, OpenMode.ForRead) as Polyline3d;
                if (poly != null)
                {
                    Point3dCollection polyPoints = new Point3dCollection();

                    // Enumerating a Polyline3d yields vertex ObjectIds; any entry that does not
                    // open as a PolylineVertex3d is skipped.
                    foreach (ObjectId id in poly)
                    {
                        PolylineVertex3d vertex = tr.GetObject(id, OpenMode.ForRead) as PolylineVertex3d;
                        if (vertex != null)
                        {
                            polyPoints.Add(vertex.Position);
                        }
                    }

                    // Example: segment (0,0) to (10,0) and point (5,3) give v1 = (10,0,0), v2 =
                    // (5,3,0), cross.Z = 10*3 - 0*5 = 30, so 1; point (5,-3) gives -30, so -1. The
                    // result stays 0 if the point is on the line of every segment or fewer than
                    // two vertices are read.
                    for (int i = 0; i < polyPoints.Count - 1; i++)
                    {
                        Point3d p1 = polyPoints[i];
                        Point3d p2 = polyPoints[i + 1];
                        Vector3d v1 = p2 - p1;
                        Vector3d v2 = testPoint - p1;

                        Vector3d cross = v1.CrossProduct(v2);

                        // The first segment with a nonzero Z decides, and later segments are not
                        // examined; only X and Y enter cross.Z, so elevations do not change the
                        // answer.
                        if (cross.Z > 0)
                        {
                            isAbove = 1;
                            ed.WriteMessage("\nÜstünde\n");
                            break;
                        }
                        else if (cross.Z < 0)
                        {
                            isAbove = -1;
                            ed.WriteMessage("\nAltında\n");
                            break;
                        }
                    }
                }
                else
                {
                    ed.WriteMessage("\nHata: Geçerli bir Polyline3d bulunamadı.\n");
                }

                tr.Commit();
            }


            return isAbove;
        }

        private CivilDocument CivDoc = CivilApplication.ActiveDocument;
        private Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        private Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        private Database db = HostApplicationServices.WorkingDatabase;

    }

}
