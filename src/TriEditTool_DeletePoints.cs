/*
 * Removes the vertices of each chosen TIN surface whose XY position lies strictly inside a
 * polyline, all in one transaction, and returns the total removed. Execute prompts and hands over
 * to ExecuteWithPolygon, which tests each vertex with Inside.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>TriEdit: deletes the TIN points that lie inside a closed polyline.</summary>
    internal static class TriEditTool_DeletePoints
    {
        public static void Execute()
        {
            List<ObjectId> tins = TriEditSelectionUtils.PromptTinSurfaces("Noktaları silinecek TIN yüzeylerini seçin:");
            if (tins.Count == 0) return;
            ObjectId poly = TriEditSelectionUtils.PromptClosedPolyline("Silme alanı için kapalı polyline seçin:");
            if (poly.IsNull) return;
            ExecuteWithPolygon(poly, tins);
        }

        public static int ExecuteWithPolygon(ObjectId polylineId, List<ObjectId> tinIds)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            int total = 0;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Polyline poly = tr.GetObject(polylineId, OpenMode.ForRead) as Polyline;
                // A non-polyline id returns 0 before anything changes; the transaction is disposed
                // without Commit.
                if (poly == null) return 0;
                var polygon = new List<Point2d>();
                // Only vertex points are read, so arc segments count as straight chords.
                for (int i = 0; i < poly.NumberOfVertices; i++) polygon.Add(poly.GetPoint2dAt(i));
                foreach (ObjectId id in tinIds)
                {
                    TinSurface tin = tr.GetObject(id, OpenMode.ForWrite) as TinSurface;
                    if (tin == null) continue;
                    // Vertices are gathered first and removed in one DeleteVertices call, not
                    // while tin.Vertices is being enumerated.
                    var inside = new List<TinSurfaceVertex>();
                    foreach (TinSurfaceVertex v in tin.Vertices)
                        if (Inside(polygon, v.Location.X, v.Location.Y)) inside.Add(v);
                    if (inside.Count > 0) tin.DeleteVertices(inside);
                    ed.WriteMessage("\n[TriEdit] " + tin.Name + ": silinen nokta " + inside.Count);
                    total += inside.Count;
                }
                tr.Commit();
            }
            return total;
        }

        private static bool Inside(List<Point2d> poly, double x, double y)
        {
            bool inside = false;
            var p = new Point2d(x, y);
            // j trails i, starting at the last point, so the closing edge is always tested.
            // Example: square (0,0),(4,0),(4,4),(0,4) and point (1,1): two edges straddle y = 1,
            // crossing at x = 0 and x = 4; only 1 < 4 flips the flag, so the point is inside.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if (poly[j].GetDistanceTo(p) + p.GetDistanceTo(poly[i]) - poly[j].GetDistanceTo(poly[i]) < 1e-9) return false;   // on the outline: not inside
                else if ((poly[i].Y > y) != (poly[j].Y > y) && x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }
    }
}
