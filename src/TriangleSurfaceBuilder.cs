using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Builds a TIN surface from clipped triangles; callers supply an open transaction on the
    /// drawing that owns the surface.
    /// </summary>
    public static class TriangleSurfaceBuilder
    {
        public static ObjectId CreateSurfaceFromTriangles(Transaction tr, Database db, List<TriangleClipEngine.ClippedFace> faces, string surfaceName)
        {
            // 1. Get a surface style
            ObjectId surfaceStyleId = GetSurfaceStyle();

            // 2. Create the empty TIN surface
            ObjectId surfaceId = TinSurface.Create(surfaceName, surfaceStyleId);

            // 3. Open the surface inside the transaction
            TinSurface surface = (TinSurface)tr.GetObject(surfaceId, OpenMode.ForWrite);

            // 4. Collect triangle points into a Point3dCollection.
            // Because your ClippedFace is a triangle, we will repeat the last point (C twice)
            // so the "3D face" definition is valid.
            Point3dCollection pts = new Point3dCollection();

            // Each face contributes exactly four points, so the collection length is always four
            // times the face count; an empty list yields a surface with no faces.
            foreach (var f in faces)
            {
                pts.Add(f.A);
                pts.Add(f.B);
                pts.Add(f.C);
                // Repeating C turns the triangle into a degenerate four-corner face, matching the
                // four-points-per-face layout the import reads.
                pts.Add(f.C); // repeat C to satisfy 4-point face definition
            }

            // 5. Import those as a group of 3D faces
            surface.DrawingObjectsDefinition.AddFrom3DFaces(
                pts,
                null,        // no custom connectivity info
                "clip"       // description
            );

            // 6. Rebuild / finalize the surface
            surface.Rebuild();

            return surfaceId;
        }

        private static ObjectId GetSurfaceStyle()
        {
            // Throws when the drawing defines no surface styles, since index zero is read without
            // a count check.
            CivilDocument civilDoc = CivilApplication.ActiveDocument;

            // Just grab the first available surface style.
            return civilDoc.Styles.SurfaceStyles[0];
        }
    }
}
