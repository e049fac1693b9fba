/*
 * Exports an extruded box with 1E1SOLIDEXPORT and opens the resulting zip to check both the
 * reported counts and the geometry. The volume computed from vertices.bin and triangles.bin is 150
 * only if every triangle winds outward.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>1E1SOLIDEXPORT writes the selected 3D solids as a "1E1SOLID" package (manifest, vertices, triangles).</summary>
    [Collection("host")]
    public class SolidExportTests
    {
        [Fact]
        public void ExtrudedBoxBecomesAClosedOutwardMeshWithOneFaceGroupPerSide()
        {
            // A 10 by 5 rectangle; extruded by 3 below it encloses 10 × 5 × 3 = 150.
            string pl = HostSession.Type("PLINE", "1000,1000", "1010,1000", "1010,1005", "1000,1005", "C");
            string solid = HostSession.Type("EXTRUDE", AkarsuTests.Handle(pl, "Polyline"), "3");
            // A fresh GUID name keeps runs from reusing an old package.
            string path = Path.Combine(Path.GetTempPath(), "partF_" + Guid.NewGuid().ToString("N") + ".1e1solid");
            string output = HostSession.Type("1E1SOLIDEXPORT", AkarsuTests.Handle(solid, "Solid3d"), path);
            // A box has 8 corners, 6 sides of 2 triangles each (12), and one face group per side.
            Assert.Contains("1 solid | 8 köşe | 12 üçgen | 6 yüz grubu", output);
            using (var zip = ZipFile.OpenRead(path))
            {
                // Vertices are stored as consecutive doubles, x, y, z per corner, so 8 corners
                // take 24 reads.
                var v = new BinaryReader(zip.GetEntry("vertices.bin").Open());
                var p = new double[8, 3];
                for (int i = 0; i < 8; i++) for (int k = 0; k < 3; k++) p[i, k] = v.ReadDouble();
                var t = new BinaryReader(zip.GetEntry("triangles.bin").Open());
                double volume = 0;
                for (int i = 0; i < 12; i++)
                {
                    // Each triangle record is five Int32 values; the first three index the
                    // vertices and the last two are skipped here.
                    int a = t.ReadInt32(), b = t.ReadInt32(), c = t.ReadInt32(); t.ReadInt32(); t.ReadInt32();
                    // Signed tetrahedron volumes about the origin add up to the enclosed volume when every face points out.
                    volume += (p[a, 0] * (p[b, 1] * p[c, 2] - p[b, 2] * p[c, 1]) - p[a, 1] * (p[b, 0] * p[c, 2] - p[b, 2] * p[c, 0]) + p[a, 2] * (p[b, 0] * p[c, 1] - p[b, 1] * p[c, 0])) / 6;
                }
                // A result of -150 would mean the faces point inward.
                Assert.Equal(150, volume, 6);
                Assert.Contains("\"Winding\": \"OUTWARD\"", new StreamReader(zip.GetEntry("manifest.json").Open()).ReadToEnd());
            }
        }
    }
}
