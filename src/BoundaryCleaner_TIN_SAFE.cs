/*
 * Turns a polyline into a new closed polyline with straight segments, with near-coincident and
 * degenerate vertices removed and the points in counter-clockwise order. The input is cloned with
 * its arcs flattened, its points are collected, and they pass three filters in turn. The point
 * order is reversed when the signed area is negative, and then a new polyline is built. Returns
 * null when the input has fewer than three vertices or fewer than three points survive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.EditorInput;

namespace _valmeTia
{
    public static class BoundaryCleaner_TIN_SAFE
    {
        /// <summary>
        /// Distance, in drawing units, below which two points count as the same.
        /// </summary>
        const double TOL = 1e-6;

        public static Polyline Clean(Polyline input, Editor ed)
        {
            if (input == null || input.NumberOfVertices < 3)
                return null;

            // Work on a clone; the input polyline is never modified.
            Polyline work = input.Clone() as Polyline;

            // 1) Normalize vertices (copy coords only, no rebuild)
            for (int i = 0; i < work.NumberOfVertices; i++)
            {
                Point3d p = work.GetPoint3dAt(i);
                // Only X and Y are kept, and a bulge of zero turns every arc segment into its
                // chord.
                work.SetPointAt(i, new Point2d(p.X, p.Y));
                work.SetBulgeAt(i, 0.0);
            }

            work.Closed = true;

            // 2) Extract nodes
            List<Point2d> nodes = new List<Point2d>();
            for (int i = 0; i < work.NumberOfVertices; i++)
            {
                Point2d p = work.GetPoint2dAt(i);
                // Points with a NaN coordinate are dropped before filtering.
                if (double.IsNaN(p.X) || double.IsNaN(p.Y)) continue;
                nodes.Add(p);
            }

            // 3) Remove duplicates
            nodes = RemoveNearDuplicates(nodes);

            // 4) Remove zero length segments
            nodes = RemoveZeroLengthSegments(nodes);

            // 5) Remove back-tracking
            nodes = RemoveBackTracking(nodes);

            // 6) Ensure CCW
            if (nodes.Count < 3) return null;
            // A negative shoelace area means clockwise order. For example, (0,0),(0,1),(1,1),(1,0)
            // gives -1 and is reversed.
            if (PolygonArea(nodes) < 0)
                nodes.Reverse();

            // 7) Create output polyline
            Polyline output = new Polyline();
            for (int i = 0; i < nodes.Count; i++)
                output.AddVertexAt(i, nodes[i], 0, 0, 0);

            output.Closed = true;

            // The editor is used only for this vertex-count message.
            ed.WriteMessage("\n[TIN_SAFE] Vertex: {0} → {1}",
                input.NumberOfVertices, nodes.Count);

            return output;
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        static List<Point2d> RemoveNearDuplicates(List<Point2d> pts)
        {
            // Compares each point with every point kept so far, not only its neighbour, so a point
            // that comes back near any earlier position is dropped; cost grows with the square of
            // the point count.
            List<Point2d> res = new List<Point2d>();
            foreach (var p in pts)
            {
                bool dup = false;
                foreach (var q in res)
                    if (p.GetDistanceTo(q) < TOL) { dup = true; break; }

                if (!dup) res.Add(p);
            }
            return res;
        }

        /// <summary>
        /// Treats the list as closed: a point is kept only if the next point, wrapping to the
        /// first, lies more than TOL away.
        /// </summary>
        static List<Point2d> RemoveZeroLengthSegments(List<Point2d> pts)
        {
            List<Point2d> res = new List<Point2d>();
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                Point2d p0 = pts[i];
                Point2d p1 = pts[(i + 1) % n];
                if (p0.GetDistanceTo(p1) > TOL) res.Add(p0);
            }
            return res;
        }

        /// <summary>
        /// Drops a point only when both of its wrapped neighbours lie within TOL of it.
        /// </summary>
        static List<Point2d> RemoveBackTracking(List<Point2d> pts)
        {
            List<Point2d> res = new List<Point2d>();
            int n = pts.Count;

            for (int i = 0; i < n; i++)
            {
                Point2d prev = pts[(i - 1 + n) % n];
                Point2d cur = pts[i];
                Point2d next = pts[(i + 1) % n];

                if (cur.GetDistanceTo(prev) < TOL &&
                    cur.GetDistanceTo(next) < TOL)
                    continue;

                res.Add(cur);
            }
            return res;
        }

        /// <summary>
        /// Shoelace formula; the result is positive for counter-clockwise order. For example,
        /// (0,0),(1,0),(1,1),(0,1) gives +1.
        /// </summary>
        static double PolygonArea(List<Point2d> pts)
        {
            double A = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point2d p1 = pts[i];
                Point2d p2 = pts[(i + 1) % pts.Count];
                A += (p1.X * p2.Y - p2.X * p1.Y);
            }
            return A / 2;
        }
    }
}
