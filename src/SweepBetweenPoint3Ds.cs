using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>Draws a thin round solid from each projected start point to its end point.</summary>
    public class SweepBetweenPoint3Ds
    {
        public List<Point3d> ProjectedStartPoint { get; set; } = new List<Point3d>();
        public List<Point3d> ProjectedEndPoint { get; set; } = new List<Point3d>();

        /// <summary>
        /// Returns the new solids' ids in pair order, skipping any zero-length pair.
        /// </summary>
        public List<ObjectId> GenerateSolidObjects(List<Point3d> startPoints, List<Point3d> endPoints, double radius)
        {
            var ids = new List<ObjectId>();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Pairs by index and stops at the shorter list, so extra points are ignored.
                for (int i = 0; i < startPoints.Count && i < endPoints.Count; i++)
                {
                    Point3d a = startPoints[i], b = endPoints[i];
                    // A zero-length pair gives no direction for the profile's normal.
                    if (a.DistanceTo(b) < 1e-9) continue;
                    // Path and profile are only sweep inputs; they are disposed, and only the
                    // solid is added to the drawing.
                    using (Line path = new Line(a, b))
                    using (Circle profile = new Circle(a, (b - a).GetNormal(), radius))
                    {
                        SweepOptionsBuilder builder = new SweepOptionsBuilder { Align = SweepOptionsAlignOption.AlignSweepEntityToPath, BasePoint = a };
                        Solid3d solid = new Solid3d();
                        solid.CreateSweptSolid(profile, path, builder.ToSweepOptions());
                        ids.Add(space.AppendEntity(solid));
                        tr.AddNewlyCreatedDBObject(solid, true);
                    }
                }
                // Without this commit the transaction aborts, and no solid is kept.
                tr.Commit();
            }
            return ids;
        }
    }

    /// <summary>Splits two overlapping TIN surfaces along their zero contours and hides the overlap (the mutual clip engine).</summary>
    internal sealed class SurfaceSplitterService
    {
        private readonly SurfaceSplitOptions _options;

        public SurfaceSplitterService(SurfaceSplitOptions options, Autodesk.AutoCAD.EditorInput.Editor editor)
        {
            // A null options object falls back to defaults.
            _options = options ?? new SurfaceSplitOptions();
        }

        public bool SplitAndHideByZeroContoursSafeInteractive()
        {
            return SurfaceInterferenceClipEngine.RunInteractive(_options.DebugDraw);
        }
    }
}
