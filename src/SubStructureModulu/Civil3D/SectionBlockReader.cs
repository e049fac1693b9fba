/*
 * Reads the definition behind a picked block reference and turns each lightweight polyline with at
 * least two vertices into a SectionBlockPolyline. Each one holds its points with the drawing y
 * moved to Z, its closed flag, an unsigned area and its extents. The caller supplies the
 * transaction, and a picked object that is not a block reference throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    /// <summary>The polylines of a trench-section block in block coordinates (X across the trench, the drawing's y as the height Z, where the section's readers take it).</summary>
    public sealed class SectionBlockData
    {
        public string BlockName { get; set; } = "";
        public List<SectionBlockPolyline> Polylines { get; set; } = new List<SectionBlockPolyline>();
    }

    public sealed class SectionBlockPolyline
    {
        public int Index { get; set; }
        public bool Closed { get; set; }
        public double Area { get; set; }
        public double MinX { get; set; }
        public double MaxX { get; set; }
        /// <summary>
        /// MinY and MaxY hold the range of the points' Z values, which come from the polyline's y.
        /// </summary>
        public double MinY { get; set; }
        public double MaxY { get; set; }
        public List<InfraPoint3> LocalPoints { get; set; } = new List<InfraPoint3>();
    }

    public static class SectionBlockReader
    {
        /// <summary>Reads the polylines of the picked block reference's definition, numbered in drawing order.</summary>
        public static SectionBlockData Read(Database db, Transaction tr, ObjectId blockReferenceId)
        {
            // "as" yields null for any other object type, which the next line turns into an
            // exception with a readable message.
            var br = tr.GetObject(blockReferenceId, OpenMode.ForRead) as BlockReference;
            if (br == null) throw new InvalidOperationException("Seçilen nesne bir blok değil.");
            var data = new SectionBlockData { BlockName = br.Name };
            var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            // Walks the entities of the block definition in its stored order. Only Polyline
            // entities are read, so other curve types and nested blocks add nothing.
            foreach (ObjectId id in btr)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Polyline pl) || pl.NumberOfVertices < 2) continue;
                // Each 2D vertex (x, y) becomes InfraPoint3(x, 0, y).
                var pts = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint2dAt(i)).Select(p => new InfraPoint3(p.X, 0, p.Y)).ToList();
                // Index is the count before adding, so numbering is 0-based over the kept
                // polylines only; skipped entities use no number.
                data.Polylines.Add(new SectionBlockPolyline
                {
                    Index = data.Polylines.Count,
                    Closed = pl.Closed,
                    Area = pl.Closed ? Math.Abs(pl.Area) : 0.0,
                    MinX = pts.Min(p => p.X), MaxX = pts.Max(p => p.X),
                    MinY = pts.Min(p => p.Z), MaxY = pts.Max(p => p.Z),
                    LocalPoints = pts
                });
            }
            // A block with no usable polylines returns an empty list.
            return data;
        }
    }
}
