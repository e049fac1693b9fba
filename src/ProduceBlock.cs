using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Turns each surveyed section outline into a block (base point = the matching type-section block's location)
    /// and inserts it there, so the survey outline can be used like a type section.
    /// </summary>
    internal class ProduceBlock
    {
        public List<ObjectId> InsertOutlinesAsBlocks(List<Polyline> outlines, List<Point3d> locations, List<ObjectId> typeBlocks)
        {
            var created = new List<ObjectId>();
            // Null or empty input returns an empty list without opening a transaction.
            if (outlines == null || outlines.Count == 0) return created;
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                for (int i = 0; i < outlines.Count; i++)
                {
                    // Locations are reused in turn: with two locations, the third outline (i = 2)
                    // takes locations[0]. With none, the origin is used.
                    Point3d basePoint = locations != null && locations.Count > 0 ? locations[i % locations.Count] : Point3d.Origin;
                    string name = "OLCUM_KESIT_" + (i + 1);
                    // A taken name gets a counter: if OLCUM_KESIT_1 exists, OLCUM_KESIT_1_2 is
                    // tried, then _3.
                    for (int n = 2; bt.Has(name); n++) name = "OLCUM_KESIT_" + (i + 1) + "_" + n;
                    var definition = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
                    bt.Add(definition);
                    tr.AddNewlyCreatedDBObject(definition, true);
                    var copy = (Polyline)outlines[i].Clone();
                    // Shifting by origin minus basePoint moves basePoint onto the block origin, so
                    // the reference inserted at basePoint shows the outline where it was drawn.
                    copy.TransformBy(Matrix3d.Displacement(Point3d.Origin - basePoint));
                    definition.AppendEntity(copy);
                    tr.AddNewlyCreatedDBObject(copy, true);
                    var reference = new BlockReference(basePoint, definition.ObjectId);
                    created.Add(space.AppendEntity(reference));
                    tr.AddNewlyCreatedDBObject(reference, true);
                }
                tr.Commit();
            }
            return created;
        }
    }
}
