// Stand-in for AutoCAD's BlockReference: an insert of a block definition at a position, rotation and scale.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockReference : Entity
    {
        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; set; }
        private AttributeCollection _attributes;
        public AttributeCollection AttributeCollection => _attributes ?? (_attributes = new AttributeCollection(this));
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public bool IsDynamicBlock => false;
        public string Name => BlockTableRecord.IsNull ? "" : ((BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead)).Name;
        /// <summary>
        /// Only the X scale is used, evenly on all axes, and Normal is ignored; AutoCAD applies the
        /// X, Y and Z scales and the normal.
        /// </summary>
        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(Position - Point3d.Origin)
            * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
            * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin);
        protected override IEnumerable<Point3d> ExtentPoints()
        {
            bool any = false;
            if (!BlockTableRecord.IsNull && Database != null)
            {
                var btr = (BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    var e = id.GetObject(OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    var ext = e.GeometricExtents;
                    foreach (var p in new[] { ext.MinPoint, ext.MaxPoint, new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, 0), new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, 0) })
                    { any = true; yield return BlockTransform.Transform(p); }
                }
            }
            if (!any) yield return Position;
        }
        /// <summary>Copies of the block's entities placed by the reference's transform.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var definition = (BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead);
            foreach (ObjectId id in definition)
            {
                var copy = (Entity)((Entity)id.GetObject(OpenMode.ForRead)).Clone();
                copy.TransformBy(BlockTransform);
                entitySet.Add(copy);
            }
        }

        /// <summary>
        /// ScaleFactors stay unchanged in this stub, while AutoCAD also scales the reference by the
        /// matrix.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            var x = m.Transform(Position + Vector3d.XAxis) - m.Transform(Position);
            Position = m.Transform(Position);
            Rotation += System.Math.Atan2(x.Y, x.X);
        }
    }
}
