/*
 * Turns a ring of plan points into one closed horizontal Region for an inline apron, and resolves
 * Civil 3D profiles used as vertical targets. ValidateInlineApronFootprint checks the ring's point
 * count, area and crossing edges using InlineSegmentsIntersect2d and InlineOrient.
 * CreateInlineApronRegion then builds a closed polyline at the given elevation and requires
 * exactly one Region from it. ResolveOptionalVerticalTargetProfile returns null unless the binding
 * names a Civil profile; otherwise it requires an alignment axis and opens the profile in a read
 * transaction, checking it belongs to that alignment.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Geometry;
using DBP = global::Autodesk.Civil.DatabaseServices.Profile;
using Point = Autodesk.AutoCAD.Geometry.Point3d;

namespace _valmeTia.MenfezModulu.Services
{
    public sealed partial class CulvertAssemblyBuildService
    {
        /// <summary>
        /// The polyline lives only in memory and is disposed by the using block. A clone goes to
        /// CreateFromCurves, and the caller owns the returned Region.
        /// </summary>
        private static Region CreateInlineApronRegion(Point[] pts, double elevation)
        {
            using (var pl = new Polyline(pts.Length))
            {
                for (int i = 0; i < pts.Length; i++)
                    pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);

                pl.Closed = true;
                pl.Elevation = elevation;
                // A Z-axis normal keeps the footprint flat and horizontal at the given elevation.
                pl.Normal = Vector3d.ZAxis;

                var collection = new DBObjectCollection();
                var curve = pl.Clone() as DBObject;
                if (curve == null) throw new System.InvalidOperationException("Radye/apron footprint'i klonlanamadı.");
                collection.Add(curve);

                DBObjectCollection regions = null;
                try
                {
                    regions = Region.CreateFromCurves(collection);
                }
                finally
                {
                    // The cloned curve is disposed in finally, whether CreateFromCurves succeeds
                    // or throws.
                    foreach (DBObject obj in collection) obj.Dispose();
                }

                // Zero or several regions mean the points did not close into one area. Any regions
                // produced are disposed before the throw so none are left undisposed.
                if (regions == null || regions.Count != 1)
                {
                    if (regions != null)
                    {
                        foreach (DBObject obj in regions) obj.Dispose();
                    }

                    throw new System.InvalidOperationException("Radye/apron footprint'inden tek bir Region üretilemedi.");
                }

                var region = regions[0] as Region;
                for (int i = 1; i < regions.Count; i++) regions[i].Dispose();

                if (region == null) throw new System.InvalidOperationException("Radye/apron Region'u oluşturulamadı.");
                return region;
            }
        }

        private static void ValidateInlineApronFootprint(Point[] pts)
        {
            // At least four points are required, because the crossing test below reads indices 0
            // to 3.
            if (pts == null || pts.Length < 4)
                throw new System.InvalidOperationException("Radye/apron footprint'i yetersiz.");

            // Shoelace sum giving twice the signed area. For the unit square
            // (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and 0, totalling 2. The sign depends
            // on winding, so only its magnitude is checked.
            double signedArea = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Length];
                signedArea += a.X * b.Y - b.X * a.Y;
            }

            if (System.Math.Abs(signedArea) <= 1e-8)
                throw new System.InvalidOperationException("Radye/apron footprint alanı sıfıra çok yakın.");

            // Tests the two pairs of opposite edges of the quadrilateral formed by the first four
            // points, 0–1 against 2–3 and 1–2 against 3–0. A bow-tie ordering fails here.
            bool selfIntersect = InlineSegmentsIntersect2d(pts[0], pts[1], pts[2], pts[3])
                                 || InlineSegmentsIntersect2d(pts[1], pts[2], pts[3], pts[0]);

            if (selfIntersect)
                throw new System.InvalidOperationException("Radye/apron footprint'i kendi üzerinde kesişiyor. Kanat açılarını kontrol edin.");
        }

        private static bool InlineSegmentsIntersect2d(Point a, Point b, Point c, Point d)
        {
            // Counts only proper crossings, where each segment's endpoints lie strictly on
            // opposite sides of the other's line beyond 1e-10. Touching or collinear segments
            // return false.
            double o1 = InlineOrient(a, b, c);
            double o2 = InlineOrient(a, b, d);
            double o3 = InlineOrient(c, d, a);
            double o4 = InlineOrient(c, d, b);
            return ((o1 > 1e-10 && o2 < -1e-10) || (o1 < -1e-10 && o2 > 1e-10))
                   && ((o3 > 1e-10 && o4 < -1e-10) || (o3 < -1e-10 && o4 > 1e-10));
        }

        /// <summary>
        /// Cross product of a→b and a→c: positive when c lies to the left (counterclockwise),
        /// negative to the right, near zero when collinear.
        /// </summary>
        private static double InlineOrient(Point a, Point b, Point c)
            => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        private static double InlineProfileStart(System.Collections.Generic.List<CulvertWingProfilePoint> points, double fallback)
            => points != null && points.Count > 0 ? points[0].Value : fallback;

        private static double InlineProfileEnd(System.Collections.Generic.List<CulvertWingProfilePoint> points, double fallback)
            => points != null && points.Count > 0 ? points[points.Count - 1].Value : fallback;

        private static void EnsureAlignmentForCivilTarget(CulvertAssemblyModel model, string targetName)
        {
            // A Civil profile target is allowed only when the culvert axis comes from an
            // Alignment.
            if (model.Placement.AxisSource != CulvertAxisSource.Alignment)
                throw new System.InvalidOperationException(targetName + " Civil Profile hedefi yalnız menfez ekseni Civil 3D Alignment olduğunda kullanılabilir.");
        }

        private static ICulvertProfileGeometry ResolveOptionalVerticalTargetProfile(Database db, CulvertAssemblyModel model,
            CulvertVerticalTargetBinding binding, double civilStartStation, double length, string targetName)
        {
            // A null binding or a non-Civil source yields null, meaning no profile target.
            if (binding == null || binding.Source != CulvertVerticalTargetSource.CivilProfile) return null;
            EnsureAlignmentForCivilTarget(model, targetName);
            return ResolveCivilProfileGeometry(db, binding.ProfileHandle, civilStartStation, length, model.Placement.AxisHandle);
        }

        private static ICulvertProfileGeometry ResolveCivilProfileGeometry(Database db, string profileHandle, double civilStartStation, double length, string expectedAlignmentHandle)
        {
            if (string.IsNullOrWhiteSpace(profileHandle)) throw new System.InvalidOperationException("Civil Profile seçimi boş.");

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var profileId = ResolveHandle(db, profileHandle);
                var profile = tr.GetObject(profileId, OpenMode.ForRead) as DBP;
                if (profile == null) throw new System.InvalidOperationException("Seçilen profil Civil 3D Profile değil.");

                // The alignment match is skipped when no expected alignment handle is given.
                if (!string.IsNullOrWhiteSpace(expectedAlignmentHandle))
                {
                    var alignmentId = ResolveHandle(db, expectedAlignmentHandle);
                    if (profile.AlignmentId != alignmentId)
                        throw new System.InvalidOperationException("Seçilen Civil Profile, menfez için seçilmiş Alignment'a ait değil.");
                }

                // The profile object is only usable while tr is open, so the geometry is
                // constructed inside the using block.
                return new CivilProfileGeometry(profile, civilStartStation, length, 0.1);
            }
        }
    }
}
