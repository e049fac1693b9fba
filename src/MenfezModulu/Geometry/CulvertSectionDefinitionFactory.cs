/*
 * Converts a validated topology analysis into a section definition, with all coordinates measured
 * from the lower-left corner of the outer polyline's extents. Create captures the outer loop and
 * the void loops through the snapshot service and sorts the voids by their L midpoint. It then
 * stamps the definition with a SHA-256 fingerprint. ComputeFingerprint hashes the reference
 * offsets, any kind and circular data, and every loop vertex, but not the name.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using _valmeTia.MenfezModulu.Core;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.MenfezModulu.Geometry
{
    public sealed class CulvertSectionDefinitionFactory
    {
        private readonly CulvertPolylineSnapshotService _snapshot = new CulvertPolylineSnapshotService();

        public CulvertSectionDefinition Create(string name, CulvertSectionAnalysisResult analysis, Point2d invertWorld, double axisWorldX)
        {
            // IsValid requires an outer polyline and no error issues, so any topology error stops
            // creation here.
            if (analysis == null || !analysis.IsValid) throw new InvalidOperationException("Geçerli kesit analizi gerekli.");

            Extents3d extents = analysis.OuterPolyline.GeometricExtents;
            // Geometric extents include arc bulges, so every outer vertex gets L and Z values of
            // zero or more.
            Point2d origin = new Point2d(extents.MinPoint.X, extents.MinPoint.Y);

            CulvertSectionDefinition def = new CulvertSectionDefinition
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Yeni Menfez Tipi" : name.Trim(),
                Source = CulvertSectionSource.CustomPolyline,
                AxisL = axisWorldX - origin.X,
                InvertL = invertWorld.X - origin.X,
                InvertZ = invertWorld.Y - origin.Y
            };

            def.OuterLoop = _snapshot.Capture(analysis.OuterPolyline, origin, CulvertLoopRole.Outer);
            foreach (Polyline void_ in analysis.VoidPolylines)
                def.VoidLoops.Add(_snapshot.Capture(void_, origin, CulvertLoopRole.Void));

            // Voids are ordered left to right by the midpoint of their L range. The fingerprint
            // reads loops in this order, so it does not depend on selection order.
            def.VoidLoops = def.VoidLoops.OrderBy(GetLoopCenterL).ToList();
            def.GeometryFingerprint = ComputeFingerprint(def);
            return def;
        }

        /// <summary>
        /// Takes the midpoint of the loop's L range rather than an area centroid. For example, L
        /// values 1, 3 and 2 give 2. An empty loop gives 0.
        /// </summary>
        private static double GetLoopCenterL(CulvertSectionLoop loop)
        {
            if (loop.Vertices.Count == 0) return 0.0;
            return (loop.Vertices.Min(v => v.L) + loop.Vertices.Max(v => v.L)) * 0.5;
        }

        /// <summary>
        /// Numbers are written with the "R" format under InvariantCulture so they round-trip
        /// exactly and use '.' as the decimal separator regardless of the user's culture. The
        /// joined string is hashed with SHA-256, and the bytes become 64 uppercase hex characters
        /// once BitConverter's dashes are removed. Renaming a definition leaves the fingerprint
        /// unchanged, but reordering vertices or loops changes it.
        /// </summary>
        public static string ComputeFingerprint(CulvertSectionDefinition def)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(def.AxisL.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(def.InvertL.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(def.InvertZ.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            // CustomConcrete definitions skip the kind and circular fields, so only their loops
            // and reference offsets count.
            if (def.SectionKind != CulvertSectionKind.CustomConcrete)
            {
                sb.Append("K=").Append(((int)def.SectionKind).ToString(CultureInfo.InvariantCulture)).Append('|');
                if (def.CircularParameters != null)
                {
                    sb.Append(def.CircularParameters.Count.ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(def.CircularParameters.InnerDiameter.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                      .Append(def.CircularParameters.ClearSpacing.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                      .Append(def.CircularParameters.JacketSideThickness.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                      .Append(def.CircularParameters.JacketTopThickness.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                      .Append(def.CircularParameters.JacketBottomThickness.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                      .Append(def.CircularParameters.SteelWallThickness.ToString("R", CultureInfo.InvariantCulture)).Append('|');
                }
                if (def.CircularElements != null)
                {
                    foreach (CulvertCircularElementDefinition ce in def.CircularElements)
                    {
                        sb.Append(ce.CenterL.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                          .Append(ce.CenterZ.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                          .Append(ce.InnerDiameter.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                          .Append(ce.WallThickness.ToString("R", CultureInfo.InvariantCulture)).Append(';');
                    }
                    // The trailing '|' is appended even when the element list is empty, which
                    // marks an empty list differently from a null one.
                    sb.Append('|');
                }
            }
            AppendLoop(sb, def.OuterLoop);
            if (def.VoidLoops != null)
            {
                foreach (CulvertSectionLoop loop in def.VoidLoops)
                    AppendLoop(sb, loop);
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Writes each vertex as L,Z,Bulge followed by ';' and ends the loop with '|'. A null loop
        /// writes "&lt;null&gt;|" so it hashes differently from an empty loop, which writes only
        /// "|".
        /// </summary>
        private static void AppendLoop(StringBuilder sb, CulvertSectionLoop loop)
        {
            if (loop == null || loop.Vertices == null)
            {
                sb.Append("<null>|");
                return;
            }

            foreach (CulvertSectionVertex v in loop.Vertices)
            {
                sb.Append(v.L.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                  .Append(v.Z.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                  .Append(v.Bulge.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            }
            sb.Append('|');
        }
    }
}
