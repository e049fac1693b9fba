/*
 * Reads a picked circle or closed polyline, taken as metres, and copies it into a new block
 * definition whose origin is the outline's centre. TryReadSourceInfo gives the caller the
 * outline's kind, layer and an approximate size in millimetres. CreatePipeType checks its inputs
 * and builds the pipe name. Both public creators end in CreateBlock, which refuses a name that
 * already exists and writes the block in one transaction.
 */
using System;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// Turns a picked section outline (a circle or a closed polyline, drawn in metres) into a block: a pipe type named
    /// "Boru-{mm}-{material}-{type}" (the name PipeTypeBuilder registers) or a manhole type with the given name. The block
    /// holds a copy of the outline with its centre at the block origin.
    /// </summary>
    public static class CircleToPipeBlock
    {
        public sealed class SourceGeometryInfo
        {
            public string EntityType { get; set; }
            public string LayerName { get; set; }
            public double ApproximateDiameterMm { get; set; }
        }

        /// <summary>
        /// Returns false with a message for any other entity; a polyline also has to be closed and
        /// have at least three vertices.
        /// </summary>
        public static bool TryReadSourceInfo(ObjectId id, out SourceGeometryInfo info, out string error)
        {
            info = null;
            error = null;
            using (var tr = id.Database.TransactionManager.StartTransaction())
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                // Metres to millimetres: a radius of 0.15 gives 0.15 × 2000 = 300 mm.
                if (ent is Circle c)
                    info = new SourceGeometryInfo { EntityType = "Circle", LayerName = c.Layer, ApproximateDiameterMm = c.Radius * 2000.0 };
                else if (ent is Polyline pl && pl.Closed && pl.NumberOfVertices >= 3)
                {
                    var ext = pl.GeometricExtents;
                    // The longer side of the bounding box is taken as the diameter, so a 0.4 by
                    // 0.3 outline gives 400 mm.
                    double size = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y);
                    info = new SourceGeometryInfo { EntityType = "Polyline", LayerName = pl.Layer, ApproximateDiameterMm = size * 1000.0 };
                }
                else
                    error = "Seçilen nesne bir daire veya kapalı polyline değil.";
                tr.Commit();
            }
            return info != null;
        }

        public static string CreatePipeType(ObjectId sourceId, int diameterMm, string material, string type)
        {
            if (diameterMm <= 0) throw new ArgumentException("Çap sıfırdan büyük olmalıdır.");
            // A null material is tested as empty and fails. With 300, PVC and A the block name is
            // Boru-300-PVC-A.
            if (!Regex.IsMatch(material ?? "", "^[A-Za-z0-9]+$")) throw new ArgumentException("Materyal yalnızca harf ve rakam içerebilir.");
            return CreateBlock(sourceId, "Boru-" + diameterMm + "-" + material + "-" + type);
        }

        public static string CreateManholeType(ObjectId sourceId, string name) => CreateBlock(sourceId, name);

        private static string CreateBlock(ObjectId sourceId, string blockName)
        {
            if (string.IsNullOrWhiteSpace(blockName)) throw new ArgumentException("Tip adı boş olamaz.");
            // Falls back to the active drawing when the id carries no database.
            Database db = sourceId.Database ?? AcAp.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // This check runs before anything is written, so a duplicate name leaves the
                // drawing unchanged.
                if (bt.Has(blockName)) throw new InvalidOperationException("Bu adla bir blok zaten var: " + blockName);
                var source = (Entity)tr.GetObject(sourceId, OpenMode.ForRead);
                var ext = source.GeometricExtents;
                var center = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, 0);
                // For a circle, its own centre replaces the box midpoint. Z is left out of the
                // shift, so the copy keeps the source's elevation.
                if (source is Circle c) center = new Point3d(c.Center.X, c.Center.Y, 0);
                bt.UpgradeOpen();
                var btr = new BlockTableRecord { Name = blockName, Origin = Point3d.Origin };
                bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                // The source stays in the drawing. Only the copy goes into the block, moved so
                // that its centre lands on the block origin.
                Entity copy = source.GetTransformedCopy(Matrix3d.Displacement(Point3d.Origin - center));
                btr.AppendEntity(copy);
                tr.AddNewlyCreatedDBObject(copy, true);
                tr.Commit();
            }
            return blockName;
        }
    }
}
