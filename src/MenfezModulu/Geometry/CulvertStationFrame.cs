/*
 * Builds a local frame at a distance along a culvert: the plan position comes from the axis and
 * the elevation from the profile at the same distance. Along is the unit axis tangent flattened to
 * plan, Lateral is that tangent rotated 90° counterclockwise, and Vertical is always world Z.
 */
namespace _valmeTia.MenfezModulu.Geometry
{
    public struct CulvertStationFrame
    {
        /// <summary>
        /// Plan point of the axis, with Z taken from the profile elevation.
        /// </summary>
        public Autodesk.AutoCAD.Geometry.Point3d Origin;
        // Menfezin taşıma ekseni boyunca ilerleyen yön.
        public Autodesk.AutoCAD.Geometry.Vector3d Along;
        // Menfezin plan genişliği boyunca yan yön.
        public Autodesk.AutoCAD.Geometry.Vector3d Lateral;
        // Kot yönü.
        public Autodesk.AutoCAD.Geometry.Vector3d Vertical;

        public static CulvertStationFrame Create(ICulvertAxisGeometry axis, ICulvertProfileGeometry profile, double distanceFromStart)
        {
            Autodesk.AutoCAD.Geometry.Point2d xy = axis.GetPoint(distanceFromStart);
            Autodesk.AutoCAD.Geometry.Vector2d tangent = axis.GetTangent(distanceFromStart).GetNormal();
            Autodesk.AutoCAD.Geometry.Vector3d along = new Autodesk.AutoCAD.Geometry.Vector3d(tangent.X, tangent.Y, 0).GetNormal();
            // Rotating the tangent by +90° makes Lateral point to the left of the travel
            // direction; for example, a tangent of (1,0) gives (0,1).
            Autodesk.AutoCAD.Geometry.Vector3d lateral = new Autodesk.AutoCAD.Geometry.Vector3d(-tangent.Y, tangent.X, 0).GetNormal();

            return new CulvertStationFrame
            {
                Origin = new Autodesk.AutoCAD.Geometry.Point3d(xy.X, xy.Y, profile.GetElevation(distanceFromStart)),
                Along = along,
                Lateral = lateral,
                Vertical = Autodesk.AutoCAD.Geometry.Vector3d.ZAxis,
            };
        }
    }
}
