/*
 * The data of a 1E1SOLID package: one vertex list, triangles tagged with a component and a face
 * group, and names for components and face groups. Options default to a 0.01 m chord deviation and
 * a normal angle of π/12 (15°), with component names taken from layers. The result reports the
 * written path, warnings and counts, including components whose winding was flipped.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.MobileSolidExport
{
    /// <summary>The triangle mesh of the exported solids, in metres, as OneE1SolidPackageWriter writes it.</summary>
    internal sealed class OneE1SolidModel
    {
        public string Name { get; set; }
        public string Units { get; set; } = "meter";
        public string Source { get; set; } = string.Empty;
        /// <summary>
        /// The default winding is "OUTWARD".
        /// </summary>
        public string Winding { get; set; } = "OUTWARD";
        /// <summary>
        /// The coordinate system fields stay empty unless set.
        /// </summary>
        public string Epsg { get; set; } = string.Empty;
        public string Wkt { get; set; } = string.Empty;
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public List<OneE1SolidTriangle> Triangles { get; } = new List<OneE1SolidTriangle>();
        public List<OneE1SolidComponent> Components { get; } = new List<OneE1SolidComponent>();
        public List<OneE1SolidFaceGroup> FaceGroups { get; } = new List<OneE1SolidFaceGroup>();
    }

    /// <summary>A class, not a struct: the exporter flips and regroups triangles through the list indexer.</summary>
    internal sealed class OneE1SolidTriangle
    {
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int ComponentId { get; set; }
        public int FaceGroupId { get; set; }
    }

    internal sealed class OneE1SolidComponent
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    internal sealed class OneE1SolidFaceGroup
    {
        public int Id { get; set; }
        public int ComponentId { get; set; }
        public string Name { get; set; }
    }

    internal sealed class OneE1SolidExportOptions
    {
        public double DeviationMeters { get; set; } = 0.01;
        /// <summary>
        /// Equals π/12, i.e. 15 degrees.
        /// </summary>
        public double NormalAngleRadians { get; set; } = 0.26179938779914941;
        public bool ComponentNameFromLayer { get; set; } = true;
    }

    internal sealed class OneE1SolidExportResult
    {
        public string Path { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        public int SolidCount { get; set; }
        /// <summary>
        /// The number of components whose triangles were flipped.
        /// </summary>
        public int FlippedComponents { get; set; }
        public int VertexCount { get; set; }
        public int TriangleCount { get; set; }
        public int FaceGroupCount { get; set; }
    }
}
