/*
 * Computes a signed plan area for lightweight polylines and turns its sign into a winding
 * direction. The polyline area is a fan of triangles from the first vertex, plus a
 * circular-segment term for every bulged segment. WindingSign reduces that sum to +1 or -1. A
 * positive triangle term means the three points run counterclockwise.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    public static class AlgebraicArea
    {
        /// <summary>
        /// Half the 2D cross product of (pt2-pt1) and (pt3-pt1). For (0,0), (1,0), (0,1) it gives
        /// 0.5*(1*1 - 0*0) = 0.5, and swapping the last two points gives -0.5.
        /// </summary>
        public static double GetArea(Point2d pt1, Point2d pt2, Point2d pt3)
        {
            return 0.5 * ((pt2.X - pt1.X) * (pt3.Y - pt1.Y) - (pt3.X - pt1.X) * (pt2.Y - pt1.Y));
        }
        public static double GetArea(this CircularArc2d arc)
        {
            var radius = arc.Radius;

            var dAngle = arc.IsClockWise
                ? arc.StartAngle - arc.EndAngle
                : arc.EndAngle - arc.StartAngle;

            // Area between arc and chord, r²(θ - sin θ)/2; radius 2 with θ = π/2 gives 4*(1.5708 -
            // 1)/2 ≈ 1.1416.
            return radius * radius * (dAngle - System.Math.Sin(dAngle)) / 2;
        }
        public static double GetArea(this Polyline pline)
        {
            var arc = new CircularArc2d();
            var area = 0.0;
            // This is the index of the last vertex, not the count. A four-vertex square gives 3,
            // so the loop adds triangles (v0,v1,v2) and (v0,v2,v3).
            var numVertices = pline.NumberOfVertices - 1;
            var pt1 = pline.GetPoint2dAt(0);

            // Segment 0's bulge is handled here because the loop starts at index 1.
            if (pline.GetBulgeAt(0) != 0.0)
            {
                area += pline.GetArcSegment2dAt(0).GetArea();
            }

            for (var index = 1; index < numVertices; ++index)
            {
                area += GetArea(pt1, pline.GetPoint2dAt(index), pline.GetPoint2dAt(index + 1));

                if (pline.GetBulgeAt(index) != 0.0)
                {
                    area += pline.GetArcSegment2dAt(index).GetArea();
                }
            }

            // The closing segment adds only its arc term, and only on closed polylines. Its
            // straight part needs no triangle because every triangle already shares the first
            // vertex.
            if (pline.GetBulgeAt(numVertices) != 0.0 && pline.Closed)
            {
                area += pline.GetArcSegment2dAt(numVertices).GetArea();
            }

            return area;
        }
    }
    class PolylineWinding
    {
        public int WindingSign(Polyline per)
        {
            Autodesk.Civil.ApplicationServices.CivilDocument CivDoc =
            Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
            Editor ed =
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument.Editor;
            Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            var counterClockwise = 0;
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord currentSpace =
                    db.CurrentSpaceId.GetObject(OpenMode.ForWrite) as BlockTableRecord;


                {
                    var area = AlgebraicArea.GetArea(per);
                    // Zero area, as for collinear vertices, falls into the -1 branch.
                    if (area > 0)
                    {
                        counterClockwise = 1;
                    }

                    else
                    {
                        counterClockwise = -1;
                    }
                }

                transaction.Commit();
            }
            return counterClockwise;
        }
    }
}
