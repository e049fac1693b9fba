/*
 * Turns every seam in model.InternalSeams into triangles, so the seams must be built first, and
 * any triangles from an earlier run are cleared. Build walks each seam's neighbouring ribs, and
 * Add gives each triangle its seam's index, kind, zones and source mode, plus its plan area.
 */
using System;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    /// <summary>Triangulates each seam between its high and low edges: two triangles for each pair of neighbouring ribs.</summary>
    public sealed class InternalTransitionMeshEngine
    {
        public void Build(ExcavationGroupModel model, ExcavationSettings settings)
        {
            model.InternalMeshTriangles.Clear();
            for (int s = 0; s < model.InternalSeams.Count; s++)
            {
                ExcavationInternalSeam seam = model.InternalSeams[s];
                // Ribs i and i+1 form a quad, split along the diagonal HighEdge[i]–LowEdge[i+1]. A
                // seam with a RibCount under 2 adds nothing.
                for (int i = 0; i + 1 < seam.RibCount; i++)
                {
                    Add(model, s, seam, seam.HighEdge[i], seam.LowEdge[i], seam.LowEdge[i + 1]);
                    Add(model, s, seam, seam.HighEdge[i], seam.LowEdge[i + 1], seam.HighEdge[i + 1]);
                }
            }
        }

        private static void Add(ExcavationGroupModel model, int patchId, ExcavationInternalSeam seam, Point3d a, Point3d b, Point3d c)
        {
            // Half the absolute 2D cross product, ignoring Z, so winding doesn't matter: a=(0,0),
            // b=(2,0), c=(0,3) gives |2·3−0·0|/2 = 3.
            double area = Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2.0;
            model.InternalMeshTriangles.Add(new ExcavationInternalMeshTriangle
            {
                PatchId = patchId,
                Kind = seam.Kind,
                FromZoneId = seam.FromZoneId,
                ToZoneId = seam.ToZoneId,
                A = a, B = b, C = c,
                PlanArea = area,
                SourceResolutionMode = seam.SourceResolutionMode
            });
        }
    }
}
