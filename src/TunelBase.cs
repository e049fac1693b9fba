/*
 * Projects Civil 3D COGO points onto an alignment and draws 3D polyline cross-sections from them.
 * Run is the entry point: CalculateKM turns each point into station, offset, elevation and a
 * grouping key, and BuildGroups chains the points into groups along that key. For each group with
 * at least three points, GetProfileElevation and CreateSectionPolylineFromPoints build a polyline
 * at the group's mean station, and it is appended to the current space inside one transaction.
 * ProcessSections buckets points by a fixed station interval and only logs through DrawSection.
 * CreateVerticalSectionFromLoft blends two polylines into a surface and slices it with a plane
 * across the alignment. All progress goes through the optional Log delegate.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia
{
    public class TunelBase
    {
        /// <summary>
        /// Every call goes through ?.Invoke, so leaving this null silences all messages without
        /// error.
        /// </summary>
        public System.Action<string> Log;

        public class TunnelParams
        {
            /// <summary>
            /// Largest allowed gap in GroupKey between two neighbouring sorted points that still
            /// puts them in the same group.
            /// </summary>
            public double GroupingTolerance = 0.5;
            /// <summary>
            /// Bucket width in station units, used only by ProcessSections.
            /// </summary>
            public double SectionInterval = 20;
            /// <summary>
            /// Largest distance from a bucket's mean station that a point may have and still be
            /// kept, used only by ProcessSections.
            /// </summary>
            public double SearchWidth = 10;
            /// <summary>
            /// When true, CalculateKM uses CalculateProfileKM as the grouping key instead of the
            /// raw station.
            /// </summary>
            public bool UseProfileBased = false;
        }

        /// <summary>
        /// AvgKM is the mean of the members' KM (raw station), not of GroupKey, so with
        /// profile-based keys a group is formed on scaled values but placed at the plain mean
        /// station.
        /// </summary>
        public class KMGroup
        {
            public double AvgKM;
            public List<CogoKM> Points = new List<CogoKM>();
        }

        /// <summary>
        /// KM and Offset come from Alignment.StationOffset, Z is the point's own elevation, and
        /// GroupKey is either KM or the scaled value from CalculateProfileKM.
        /// </summary>
        public class CogoKM
        {
            public CogoPoint Point;
            public double KM;
            public double Offset;
            public double Z;
            public double GroupKey;
        }

        // ================= GROUPING =================
        private List<KMGroup> BuildGroups(List<CogoKM> list, double tolerance)
        {
            List<KMGroup> groups = new List<KMGroup>();

            // Returning early for an empty input also keeps the sorted[0] access below from
            // failing.
            if (list == null || list.Count == 0)
                return groups;

            // Sorting by key and comparing each point only with the last member makes a chain, so
            // a group can span more than the tolerance: keys 10.0, 10.4, 10.8, 11.5 with tolerance
            // 0.5 give {10.0, 10.4, 10.8} and {11.5}.
            var sorted = list.OrderBy(x => x.GroupKey).ToList();

            KMGroup current = new KMGroup();
            current.Points.Add(sorted[0]);

            for (int i = 1; i < sorted.Count; i++)
            {
                double km = sorted[i].GroupKey;
                double prev = current.Points.Last().GroupKey;

                if (Math.Abs(km - prev) <= tolerance)
                {
                    current.Points.Add(sorted[i]);
                }
                else
                {
                    // A group's mean is computed only at the moment it is closed by a gap larger
                    // than the tolerance.
                    current.AvgKM = current.Points.Average(x => x.KM);
                    groups.Add(current);

                    current = new KMGroup();
                    current.Points.Add(sorted[i]);
                }
            }

            // After the loop the open group always holds at least one point, so this adds the
            // final group.
            if (current.Points.Count > 0)
            {
                current.AvgKM = current.Points.Average(x => x.KM);
                groups.Add(current);
            }

            return groups;
        }

        // ================= SECTION =================
        private Polyline3d CreateSectionPolylineFromPoints(
    List<CogoKM> pts,
    double km,
    double kot,
    Alignment align)
        {
            // Sorting by offset makes the polyline run across the alignment from the most negative
            // offset to the most positive one, without doubling back.
            var ordered = pts.OrderBy(p => p.Offset).ToList();

            double x = 0, y = 0;
            // Offset 0 gives the centreline XY at the group's mean station, and the origin sits at
            // the profile elevation there.
            align.PointLocation(km, 0, ref x, ref y);

            Point3d origin = new Point3d(x, y, kot);

            // 📍 Alignment tangent
            Vector3d tangent = GetAlignmentDirection(align, km);

            // 📍 TAM DİK VEKTÖR
            Vector3d normal = tangent.CrossProduct(Vector3d.ZAxis).GetNormal();

            // 📍 POINT ÜRET
            List<Point3d> pts3d = new List<Point3d>();

            foreach (var p in ordered)
            {
                // The tangent crossed with +Z gives a horizontal normal: for a tangent pointing
                // east (1,0,0) it is (0,-1,0), to the right of the direction of travel. Adding (Z
                // - kot) vertically puts each vertex at the point's own elevation. Station
                // differences inside the group are flattened into the one plane at the mean
                // station.
                Point3d pt =
                    origin
                    + (normal * p.Offset)
                    + (Vector3d.ZAxis * (p.Z - kot));

                pts3d.Add(pt);
            }

            // 📍 POLYLINE OLUŞTUR
            Point3dCollection pc = new Point3dCollection();

            foreach (var pt in pts3d)
                pc.Add(pt);

            // An open polyline with straight segments between the ordered vertices.
            Polyline3d pl = new Polyline3d(
                Poly3dType.SimplePoly,
                pc,
                false);

            // The entity is not yet in a database; the caller has to append it and register it
            // with its transaction.
            return pl;
        }
        /// <summary>
        /// Stops with a log message when there are no points or no point could be stationed.
        /// Otherwise it groups the points and draws one section per group of three or more points.
        /// </summary>
        public void Run(
    ObjectId alignId,
    ObjectId profId,
    List<CogoPoint> points,
    TunnelParams prm)
        {
            if (points == null || points.Count == 0)
            {
                Log?.Invoke("Nokta listesi boş");
                return;
            }

            Log?.Invoke("Toplam nokta: " + points.Count);

            var list = CalculateKM(alignId, profId, points, prm);

            // An empty list means the alignment or profile could not be opened, or StationOffset
            // threw for every point.
            if (list.Count == 0)
            {
                Log?.Invoke("KM hesaplanamadı");
                return;
            }

            double tolerance = prm.GroupingTolerance;
            var groups = BuildGroups(list, tolerance);

            Log?.Invoke("Toplam grup sayısı: " + groups.Count);

            int drawn = 0;

            // All sections share this transaction and are committed together at the end, so an
            // exception before Commit discards every section drawn in this run.
            using (Transaction tr = HostApplicationServices.WorkingDatabase
                .TransactionManager.StartTransaction())
            {
                Alignment align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;

                foreach (var g in groups)
                {
                    // Fewer than three points do not make a section, so such groups are only
                    // logged as skipped.
                    if (g.Points.Count < 3)
                    {
                        Log?.Invoke("(ATLANDI) KM: " + g.AvgKM.ToString("F2") +
                            " | Nokta: " + g.Points.Count);
                        continue;
                    }

                    // GetProfileElevation starts its own transaction, which here is nested inside
                    // the open one.
                    double kot = GetProfileElevation(profId, g.AvgKM);

                    Log?.Invoke("KM: " + g.AvgKM.ToString("F2") +
                        " | Nokta: " + g.Points.Count);

                    // 🔥 KESİT ÇİZ
                    var pl = CreateSectionPolylineFromPoints(
                        g.Points, g.AvgKM, kot, align);

                    Database db = HostApplicationServices.WorkingDatabase;
                    BlockTableRecord btr = tr.GetObject(
                        db.CurrentSpaceId,
                        OpenMode.ForWrite) as BlockTableRecord;

                    // The entity is appended first, then handed to the transaction so that it is
                    // committed along with it.
                    btr.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);

                    Log?.Invoke("KM: " + g.AvgKM.ToString("F2") +
                        " | Kesit oluşturuldu");

                    drawn++;
                }

                tr.Commit();
            }

            Log?.Invoke("Kesit üretilen grup sayısı: " + drawn);
        }

        private List<CogoKM> CalculateKM(
      ObjectId alignId,
      ObjectId profId,
      List<CogoPoint> points,
      TunnelParams prm)
        {
            // The list stays empty when either object cannot be opened as the expected type.
            List<CogoKM> result = new List<CogoKM>();

            using (Transaction tr = HostApplicationServices.WorkingDatabase
                .TransactionManager.StartTransaction())
            {
                Alignment align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
                Profile prof = tr.GetObject(profId, OpenMode.ForRead) as Profile;

                if (align == null || prof == null)
                    return result;

                foreach (CogoPoint pt in points)
                {
                    double sta = 0, off = 0;

                    try
                    {
                        // Points for which StationOffset throws are skipped without any log entry,
                        // so the logged count can be lower than the input count.
                        align.StationOffset(pt.Location.X, pt.Location.Y, ref sta, ref off);
                    }
                    catch
                    {
                        continue;
                    }

                    double z = pt.Elevation;

                    double groupKey;

                    if (prm.UseProfileBased)
                    {
                        // 📍 Profile-based KM hesabı
                        groupKey = CalculateProfileKM(pt, align);
                    }
                    else
                    {
                        // 📍 Station bazlı
                        groupKey = sta;
                    }

                    // KM always holds the raw station, even when GroupKey is the scaled value.
                    result.Add(new CogoKM
                    {
                        Point = pt,
                        KM = sta,
                        Offset = off,
                        Z = z,
                        GroupKey = groupKey
                    });
                }

                tr.Commit();
            }

            Log?.Invoke("KM hesaplanan nokta: " + result.Count);
            return result;
        }

        /// <summary>
        /// Builds a blend surface between copies of two polylines placed around a target station,
        /// slices it with a plane across the alignment, and returns the edge curves of the negative
        /// half. Those curves are also added to the current space.
        /// </summary>
        private List<Curve> CreateVerticalSectionFromLoft(
    Polyline plStart,
    Polyline plEnd,
    double kmStart,
    double kmEnd,
    double kmTarget,
    double profileZ,
    Alignment align,
    Transaction tr)
        {
            Database db = HostApplicationServices.WorkingDatabase;

            List<Curve> result = new List<Curve>();

            // 📍 1) XY konum
            double x = 0, y = 0;
            // The origin is the centreline point at the target station, raised to the given
            // profile elevation.
            align.PointLocation(kmTarget, 0, ref x, ref y);

            Point3d origin = new Point3d(x, y, profileZ);

            // 📍 2) TAM DİK VEKTÖR
            Vector3d tangent = GetAlignmentDirection(align, kmTarget);
            Vector3d normal = tangent
                .CrossProduct(Vector3d.ZAxis)
                .GetNormal();

            // 📍 3) Profilleri kopyala (senin mevcut polylerini bozmamak için)
            Polyline plA = (Polyline)plStart.Clone();
            // Clones are transformed and added instead of the passed polylines, so the caller's
            // objects are left unchanged.
            Polyline plB = (Polyline)plEnd.Clone();

            // 📍 4) Transform

            plA.TransformBy(Matrix3d.Displacement(origin.GetAsVector()));
            // Each copy is shifted by the origin's coordinates, so a polyline drawn about (0,0)
            // ends up at the station point.
            plB.TransformBy(Matrix3d.Displacement(origin.GetAsVector()));

            // 📍 KM farkına göre mesafe
            plA.Elevation = kmStart - kmTarget;
            // Elevation is set to the station difference: with kmStart 100, kmEnd 120 and kmTarget
            // 110, the copies get -10 and +10.
            plB.Elevation = kmEnd - kmTarget;

            // 📍 5) Database'e ekle

            BlockTableRecord btr =
                (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

            // The copies must be database-resident before the blend surface is created from them.
            btr.AppendEntity(plA);
            btr.AppendEntity(plB);
            tr.AddNewlyCreatedDBObject(plA, true);
            tr.AddNewlyCreatedDBObject(plB, true);

            // 📍 6) Loft

            LoftProfile lp1 = new LoftProfile(plA);
            LoftProfile lp2 = new LoftProfile(plB);

            // The new surface is created in the database, and its ObjectId is opened below for
            // slicing.
            ObjectId surfId = Autodesk.AutoCAD.DatabaseServices.Surface.CreateBlendSurface(
                lp1,
                lp2,
                new BlendOptions(),
                true);

            LoftedSurface loft =
                tr.GetObject(surfId, OpenMode.ForWrite) as LoftedSurface;

            // 📍 7) DÜZLEM (kritik)
            // ⚠️ ARTIK TAM DİK

            Plane cutPlane = new Plane(origin, tangent);

            SurfaceSliceResults res;

            try
            {
                // The plane's normal is the alignment tangent, so the cut lies across the
                // alignment at kmTarget.
                res = loft.SliceByPlane(cutPlane);

                // Each B-rep edge of the negative half is converted into a database curve, added
                // to the current space and collected for the return value.
                using (Brep brep = new Brep(res.NegativeHalfSurface))
                {
                    var edges = brep.Edges
                        .Select(e => Curve.CreateFromGeCurve(
                            ((ExternalCurve3d)e.Curve).NativeCurve));

                    foreach (var c in edges)
                    {
                        result.Add(c);
                        btr.AppendEntity(c);
                        tr.AddNewlyCreatedDBObject(c, true);
                    }
                }

                // 🔴 Surface

                loft.Erase();

                // 🔴 PROFİLLER
                plA.Erase();
                // The surface and the two copies are erased only when slicing succeeds; after an
                // exception they stay in the drawing.
                plB.Erase();
            }
            catch (System.Exception ex)
            {
                // Only the message is logged, and whatever curves were already collected are
                // returned.
                Log?.Invoke("Slice hatası: " + ex.Message);
            }

            return result;
        }
        private void ProcessSections(
     List<CogoKM> list,
     ObjectId profId,
     TunnelParams prm)
        {
            // Buckets use integer truncation: with interval 20, KM 39.9 goes to bucket 1 and KM 40
            // to bucket 2, and KM -5 goes to bucket 0 together with 0 to 19.99.
            double interval = prm.SectionInterval; // örn: 20 m

            // 1) KM'leri interval'a göre groupla
            var grouped = list
                .GroupBy(x => (int)(x.KM / interval))
                .OrderBy(g => g.Key)
                .ToList();

            int drawn = 0;

            foreach (var g in grouped)
            {
                var pts = g.ToList();

                // 2) ortalama KM
                double avgKM = pts.Average(x => x.KM);

                // 3) profile üzerinden otoriter Z
                double profileZ = GetProfileElevation(profId, avgKM);

                // Points further than SearchWidth from the bucket mean are dropped; with width 10,
                // a bucket spanning 0 to 19.9 can lose its outer points.
                var filtered = pts
     .Where(p => Math.Abs(p.KM - avgKM) <= prm.SearchWidth)
     .ToList();

                if (filtered.Count == 0)
                {
                    continue;
                }

                // DrawSection only writes a log line, so nothing is added to the drawing on this
                // path.
                DrawSection(avgKM, profileZ, filtered);
                drawn++;
            }

            Log?.Invoke("Toplam kesit: " + drawn);
        }

        // ================= PROFILE =================
        private double GetProfileElevation(ObjectId profId, double km)
        {
            // Returns 0 when the id does not open as a Profile; otherwise it returns the profile
            // elevation at the given station.
            double z = 0;

            using (Transaction tr = HostApplicationServices.WorkingDatabase
                .TransactionManager.StartTransaction())
            {
                Profile prof = tr.GetObject(profId, OpenMode.ForRead) as Profile;

                if (prof != null)
                    z = prof.ElevationAt(km);

                tr.Commit();
            }

            return z;
        }

        // ================= HELPERS =================
        private Vector3d GetAlignmentDirection(Alignment align, double km)
        {
            double x1 = 0, y1 = 0;
            double x2 = 0, y2 = 0;

            // The direction is a forward difference over 0.01 station units along the centreline.
            align.PointLocation(km, 0, ref x1, ref y1);
            align.PointLocation(km + 0.01, 0, ref x2, ref y2);

            // Z is forced to zero, so the returned unit vector is always horizontal.
            Vector3d dir = new Vector3d(x2 - x1, y2 - y1, 0);

            return dir.GetNormal();
        }
        /// <summary>
        /// Returns -1 when StationOffset throws, which then groups like any other key.
        /// </summary>
        private double CalculateProfileKM(CogoPoint pt, Alignment align)
        {
            double sta = 0, off = 0;

            try
            {
                align.StationOffset(pt.Location.X, pt.Location.Y, ref sta, ref off);
            }
            catch
            {
                return -1;
            }

            double z = pt.Elevation;

            // The station is scaled by sqrt(1 + (offset/1000)^2): offset 100 gives about 1.004988,
            // so station 500 becomes about 502.49, and offset 0 leaves the station unchanged.
            double scale = Math.Sqrt(1 + Math.Pow(off / 1000.0, 2));

            // 🔥 aynı mantık: sta * scale
            return sta * scale;
        }

        /// <summary>
        /// Only logs the station and point count; kot is not used here.
        /// </summary>
        private void DrawSection(double km, double kot, List<CogoKM> pts)
        {
            Log?.Invoke(
                "KM: " + km.ToString("F2") +
                " | Nokta: " + pts.Count);
        }
    }
}
