using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>Puts a default trench-section block in the drawing (once), so the section tools have a block to start from.</summary>
    public static class DefaultSectionBlockBuilder
    {
        public const string StandardTrenchBlock = "1E1_KESIT_STANDART";

        public static void EnsureDefaultSectionBlocksExist(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(StandardTrenchBlock)) return;
            bt.UpgradeOpen();
            var btr = new BlockTableRecord { Name = StandardTrenchBlock, Origin = Point3d.Origin };
            bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            // Trench outline around the pipe axis at the origin: 1.0 m bottom, 0.5 m working room each side, 2.0 m deep.
            var outline = new Polyline();
            Point2d[] pts = { new Point2d(-0.5, -0.5), new Point2d(0.5, -0.5), new Point2d(1.0, 1.5), new Point2d(-1.0, 1.5) };
            for (int i = 0; i < pts.Length; i++) outline.AddVertexAt(i, pts[i], 0, 0, 0);
            outline.Closed = true;
            btr.AppendEntity(outline);
            tr.AddNewlyCreatedDBObject(outline, true);
        }
    }
}
