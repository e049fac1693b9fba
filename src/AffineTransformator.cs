/*
 * Registers the AffineTransform command, which asks the user for one entity and transforms it in
 * place. A fixed composite is applied first: a 45 degree rotation about the Z axis through the
 * origin, then scaling by 0.5 about the origin, then a move by (2,3,0). The entity is then moved
 * again by the displacement that this composite gave its bounding box minimum point. Both changes
 * become permanent when the transaction commits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;

namespace _valmeTia
{
    internal class AffineTransformator
    {
        [CommandMethod("AffineTransform")]
        public void AffineTransform()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            // Assume we have an entity to apply the transformation to
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Select an object to transform (for example purposes)
                Editor ed = doc.Editor;
                PromptEntityOptions peo = new PromptEntityOptions("\nSelect an object to transform: ");
                peo.SetRejectMessage("\nInvalid object type selected.");
                peo.AddAllowedClass(typeof(Entity), true);
                PromptEntityResult per = ed.GetEntity(peo);

                // If the prompt is cancelled, nothing is changed, but the transaction is still
                // committed.
                if (per.Status == PromptStatus.OK)
                {
                    Entity entity = tr.GetObject(per.ObjectId, OpenMode.ForWrite) as Entity;

                    // Get the minimum and maximum points of the entity's bounding box
                    Point3d minPoint = entity.Bounds.Value.MinPoint;
                    Point3d maxPoint = entity.Bounds.Value.MaxPoint;

                    // Source and target systems are both the world axes at the origin, so this is
                    // the identity and sumMatrix equals matrix.
                    Matrix3d cordsA = Matrix3d.AlignCoordinateSystem(Point3d.Origin,
                        Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                        Point3d.Origin,
                        Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis
                        );


                    //example transformations
                    var matrix = Matrix3d.Displacement(new Vector3d(2, 3, 0)) * Matrix3d.Scaling(0.5, Point3d.Origin) * Matrix3d.Rotation(Math.PI / 4, Vector3d.ZAxis, Point3d.Origin);
                        // For points, the rightmost factor acts first, so the order is rotation,
                        // then scaling, then displacement.
                        Matrix3d sumMatrix = cordsA * matrix;

                    entity.TransformBy(sumMatrix);

                    // Example: a minimum point (10,0,0) is rotated to (7.071,7.071,0), scaled to
                    // (3.536,3.536,0) and moved to (5.536,6.536,0), giving v1 = (-4.464,6.536,0).
                    // The second TransformBy then moves the whole entity by that vector.
                    Point3d pointTrans = minPoint.TransformBy(sumMatrix);
                    Vector3d v1 = minPoint.GetVectorTo(pointTrans);


                    // Translate the entity once more by the displacement of its minimum point
                    entity.TransformBy(Matrix3d.Displacement(v1));

                }

                // Commit keeps both transforms; disposing the transaction without it would roll
                // them back.
                tr.Commit();
            }
        }
    }
}
