/*
 * Turns a placemark from a KMZ or KML file into Civil 3D or AutoCAD points with heights.
 * KmzTerrainParser reads LineString and Polygon geometry into KmzTerrainShape lists. A form stores
 * a KmzTerrainJob through KmzTerrainPending and runs 1E1_KMZ_TERRAIN_EXEC, which takes the job and
 * checks that it belongs to the active drawing. It then parses the source again, converts the
 * points to drawing coordinates and builds grid or road points. A height for each point comes from
 * the KML altitude, a Civil 3D surface or local HGT tiles, and the points are written in one
 * transaction.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace _valmeTia.KmzImportModulu.Quick
{
    /// <summary>
    /// Altitude stays 0 when the coordinate has no third value or it does not parse; HasAltitude
    /// tells these cases apart.
    /// </summary>
    internal sealed class KmzTerrainGeoPoint { public double Longitude, Latitude, Altitude; public bool HasAltitude; }

    internal sealed class KmzTerrainShape
    {
        public string Name;
        public bool IsPolygon, IsAbsoluteAltitude;
        /// <summary>
        /// For a polygon, the first ring is the outer boundary and any further rings are holes,
        /// each with at least 3 points and without the repeated closing point. For a line there is
        /// one ring of at least 2 points.
        /// </summary>
        public readonly List<List<KmzTerrainGeoPoint>> Rings = new List<List<KmzTerrainGeoPoint>>();
        public override string ToString() { return Name + (IsPolygon ? "  [Alan]" : "  [Yol]"); }
    }

    /// <summary>
    /// ShapeIndex indexes the list that KmzTerrainParser.Read returns for SourcePath, so the file
    /// must still parse in the same order when the job runs. SurfaceId is read only in CivilSurface
    /// mode and HgtPath only in SrtmHgt mode.
    /// </summary>
    internal sealed class KmzTerrainJob
    {
        public string SourcePath, DocumentName;
        public int ShapeIndex;
        public bool AtVertices, RoadAsCogo, PolygonBoundaryAsRoad;
        public double RoadInterval, GridX, GridY, GridRotationDegrees;
        public KmzTerrainElevationMode ElevationMode;
        public ObjectId SurfaceId;
        public string HgtPath;
    }

    /// <summary>
    /// Holds a single job: Set replaces any job not yet taken, and Take hands the job back and
    /// clears it, so a job runs at most once.
    /// </summary>
    internal static class KmzTerrainPending
    {
        private static readonly object Sync = new object();
        private static KmzTerrainJob _job;
        internal static void Set(KmzTerrainJob job) { lock (Sync) _job = job; }
        internal static KmzTerrainJob Take()
        {
            lock (Sync) { KmzTerrainJob result = _job; _job = null; return result; }
        }
    }

    internal static class KmzTerrainParser
    {
        /// <summary>
        /// Only elements in the KML 2.2 namespace are matched; placemarks in any other namespace
        /// are not read.
        /// </summary>
        private static readonly System.Xml.Linq.XNamespace K = "http://www.opengis.net/kml/2.2";

        internal static System.Collections.Generic.List<KmzTerrainShape> Read(string path)
        {
            string kml = KmzQuickParser.ExtractKmlToTemporaryFile(path);
            try
            {
                // DTDs are refused and no resolver is set, so the KML cannot pull in external
                // entities or files.
                System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                System.Xml.Linq.XDocument document;
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(kml, settings))
                    document = System.Xml.Linq.XDocument.Load(reader);
                System.Collections.Generic.List<KmzTerrainShape> result =
                    new System.Collections.Generic.List<KmzTerrainShape>();
                foreach (System.Xml.Linq.XElement placemark in document.Descendants(K + "Placemark"))
                {
                    string name = ((string)placemark.Element(K + "name") ?? "Adsız geometri").Trim();
                    // Counts kept geometries within one placemark, so the second and later ones
                    // get suffixes: "Road", "Road #2". Skipped geometries do not advance the
                    // counter.
                    int duplicateIndex = 0;
                    // Descendants also reaches geometries nested in containers such as
                    // MultiGeometry.
                    foreach (System.Xml.Linq.XElement geometry in placemark.Descendants()
                        .Where(x => x.Name == K + "LineString" || x.Name == K + "Polygon"))
                    {
                        bool isPolygon = geometry.Name == K + "Polygon";
                        KmzTerrainShape shape = new KmzTerrainShape
                        {
                            Name = name, IsPolygon = isPolygon,
                            IsAbsoluteAltitude = string.Equals(((string)geometry.Element(K + "altitudeMode") ?? "").Trim(),
                                                              "absolute", StringComparison.OrdinalIgnoreCase)
                        };
                        if (isPolygon)
                        {
                            var boundary = geometry.Element(K + "outerBoundaryIs");
                            var outer = ReadRing(boundary);
                            // The whole polygon is dropped if its outer ring has fewer than 3
                            // distinct points, while a short hole is simply left out.
                            if (outer.Count < 3) continue;
                            shape.Rings.Add(outer);
                            foreach (var hole in geometry.Elements(K + "innerBoundaryIs"))
                            {
                                var ring = ReadRing(hole);
                                if (ring.Count >= 3) shape.Rings.Add(ring);
                            }
                        }
                        else
                        {
                            var points = ParseCoordinates(geometry.Element(K + "coordinates"));
                            if (points.Count < 2) continue;
                            shape.Rings.Add(points);
                        }
                        duplicateIndex++;
                        if (duplicateIndex > 1) shape.Name = shape.Name + " #" + duplicateIndex.ToString(CultureInfo.InvariantCulture);
                        result.Add(shape);
                    }
                }
                return result;
            }
            finally
            {
                // Deletes the extracted KML unless the input path itself was used; a failed delete
                // is ignored so that it cannot hide the parse result or error.
                if (!string.Equals(kml, path, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(kml); }
                    catch { }
                }
            }
        }

        private static List<KmzTerrainGeoPoint> ReadRing(System.Xml.Linq.XElement boundary)
        {
            List<KmzTerrainGeoPoint> points = boundary == null ? new List<KmzTerrainGeoPoint>() :
                ParseCoordinates(boundary.Element(K + "LinearRing") == null ? null :
                                 boundary.Element(K + "LinearRing").Element(K + "coordinates"));
            // KML rings repeat their first point at the end; it is removed so that each ring is
            // stored open, and the road branch of ExecutePendingTerrain closes it again.
            if (points.Count > 1 && NearlySame(points[0], points[points.Count - 1])) points.RemoveAt(points.Count - 1);
            return points;
        }

        private static bool NearlySame(KmzTerrainGeoPoint a, KmzTerrainGeoPoint b)
        {
            return Math.Abs(a.Longitude - b.Longitude) < 1e-12 && Math.Abs(a.Latitude - b.Latitude) < 1e-12;
        }

        private static List<KmzTerrainGeoPoint> ParseCoordinates(System.Xml.Linq.XElement coordinates)
        {
            List<KmzTerrainGeoPoint> result = new List<KmzTerrainGeoPoint>();
            if (coordinates == null) return result;
            // A null separator splits on any whitespace, so each fragment is one "lon,lat[,alt]"
            // tuple.
            foreach (string fragment in coordinates.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = fragment.Split(',');
                if (parts.Length < 2) continue;
                double lon, lat, alt = 0;
                if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lon) ||
                    !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)) continue;
                // NaN passes these range tests because its comparisons are false; the next check
                // catches it.
                if (lon < -180 || lon > 180 || lat < -90 || lat > 90) continue;
                bool hasAlt = parts.Length >= 3 && double.TryParse(parts[2], NumberStyles.Float,
                                                                  CultureInfo.InvariantCulture, out alt);
                if (double.IsNaN(lon) || double.IsNaN(lat) || double.IsInfinity(lon) || double.IsInfinity(lat) || double.IsNaN(alt) || double.IsInfinity(alt)) continue;
                result.Add(new KmzTerrainGeoPoint { Longitude = lon, Latitude = lat, Altitude = alt, HasAltitude = hasAlt });
            }
            return result;
        }
    }

    /// <summary>
    /// The commands KmzTerrainForm queues: 1E1_KMZ_TERRAIN_EXEC makes the elevated points of the pending job,
    /// 1E1_KMZ_GRID_ANGLE picks the grid rotation from two points and hands it back to the hidden form.
    /// </summary>
    public sealed class KmzTerrainCommands
    {
        /// <summary>
        /// Upper limit on the generated points, passed to both the grid and the road generators.
        /// </summary>
        private const int MaxPoints = 200000;

        [Autodesk.AutoCAD.Runtime.CommandMethod("1E1_KMZ_GRID_ANGLE")]
        public void PickGridAngle()
        {
            // The form is read before prompting, and ReceiveAngle is called even with null, so the
            // waiting form always gets an answer.
            KmzTerrainForm target = KmzTerrainForm.AngleTarget;
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            double? angle = null;
            if (ed != null)
            {
                var a = ed.GetPoint("\nAçının ilk noktası: ");
                if (a.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                {
                    var b = ed.GetPoint("\nAçının ikinci noktası: ");
                    // The angle is in degrees, counterclockwise from the drawing X axis: points
                    // (0,0) and (1,1) give 45. Two points that are almost the same, or a cancelled
                    // prompt, give null.
                    if (b.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && a.Value.DistanceTo(b.Value) > 1e-9)
                        angle = Math.Atan2(b.Value.Y - a.Value.Y, b.Value.X - a.Value.X) * 180.0 / Math.PI;
                }
            }
            if (target != null) target.ReceiveAngle(angle);
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("1E1_KMZ_TERRAIN_EXEC")]
        public void ExecutePendingTerrain()
        {
            // The job is taken before the document checks, so a rejected job is used up and not
            // retried.
            KmzTerrainJob job = KmzTerrainPending.Take();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            if (job == null) { ed.WriteMessage("\n[1E1 KMZ] Bekleyen kotlu nokta işi yok."); return; }
            // A job prepared in another drawing is refused, because its SurfaceId and coordinate
            // system belong to that drawing.
            if (!string.Equals(job.DocumentName, doc.Name, StringComparison.OrdinalIgnoreCase)) { ed.WriteMessage("\n[1E1 KMZ] Bekleyen iş başka bir çizim için hazırlanmış: " + job.DocumentName); return; }
            try
            {
                List<KmzTerrainShape> shapes = KmzTerrainParser.Read(job.SourcePath);
                if (job.ShapeIndex < 0 || job.ShapeIndex >= shapes.Count) throw new InvalidOperationException("Seçilen geometri dosyada yok.");
                KmzTerrainShape shape = shapes[job.ShapeIndex];
                var cs = KmzQuickCadImporter.ActiveDefinition();
                // Each vertex becomes a drawing point with the KML altitude as Z; KmlAbsolute mode
                // later uses that Z as the height.
                var rings = shape.Rings.Select(r => r.Select(g => KmzQuickCadImporter.ToDrawing(cs, g.Longitude, g.Latitude, g.Altitude)).ToList()).ToList();
                List<Point3d> points;
                // Polygons are filled with a grid over all their rings, holes included, unless the
                // boundary is to be treated as a road.
                if (shape.IsPolygon && !job.PolygonBoundaryAsRoad)
                    points = KmzTerrainGeometry.Grid(rings, job.GridX, job.GridY, job.GridRotationDegrees, MaxPoints);
                else
                {
                    // Only the first ring is followed as a road; for a polygon the first point is
                    // appended again so that the closing edge is also covered.
                    var line = new List<Point3d>(rings[0]);
                    if (shape.IsPolygon) line.Add(line[0]);
                    points = KmzTerrainGeometry.Road(line, job.AtVertices, job.RoadInterval, MaxPoints);
                }
                int made = 0, noHeight = 0;
                KmzTerrainHgtSampler hgt = job.ElevationMode == KmzTerrainElevationMode.SrtmHgt ? new KmzTerrainHgtSampler(job.HgtPath) : null;
                if (job.ElevationMode == KmzTerrainElevationMode.OnlineSrtm30m)
                    throw new InvalidOperationException("Çevrimiçi SRTM30m kaynağı bu kurulumda tanımlı değil. Yerel .HGT ya da Civil 3D yüzeyi seçin.");
                // The document lock and a single transaction cover every point, so any DBPoint is
                // kept only if the loop reaches Commit.
                using (hgt)
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var surface = job.ElevationMode == KmzTerrainElevationMode.CivilSurface ? (Autodesk.Civil.DatabaseServices.Surface)tr.GetObject(job.SurfaceId, OpenMode.ForRead) : null;
                    var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                    foreach (Point3d p in points)
                    {
                        double? z = Elevation(job.ElevationMode, p, surface, hgt, cs);
                        // Points without a height are counted and skipped and do not stop the run.
                        if (!z.HasValue) { noHeight++; continue; }
                        var at = new Point3d(p.X, p.Y, z.Value);
                        // The choice of COGO points applies to every generated point, grid points
                        // included, and not only to roads.
                        if (job.RoadAsCogo)
                            Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.CogoPoints.Add(at, true);
                        else
                        {
                            var dbp = new DBPoint(at);
                            space.AppendEntity(dbp);
                            tr.AddNewlyCreatedDBObject(dbp, true);
                        }
                        made++;
                    }
                    tr.Commit();
                }
                ed.WriteMessage("\n[1E1 KMZ] " + shape.Name + ": " + made + " kotlu nokta oluşturuldu" + (noHeight > 0 ? ", kotu bulunamayan " + noHeight + " nokta atlandı." : "."));
            }
            catch (Exception ex) { ed.WriteMessage("\n[1E1 KMZ] Kotlu nokta üretilemedi: " + ex.Message); }
        }

        /// <summary>
        /// Returns the height for a drawing point in the chosen mode. KmlAbsolute uses the Z from
        /// the KML conversion, CivilSurface asks the surface and turns any exception, such as a
        /// point outside the surface, into null, and the remaining mode converts back to latitude
        /// and longitude and samples the HGT tiles.
        /// </summary>
        private static double? Elevation(KmzTerrainElevationMode mode, Point3d p, Autodesk.Civil.DatabaseServices.Surface surface, KmzTerrainHgtSampler hgt, _valmeTia.DonusumModulu.CoordinateSystems.CoordinateSystemDefinition cs)
        {
            if (mode == KmzTerrainElevationMode.KmlAbsolute) return p.Z;
            if (mode == KmzTerrainElevationMode.CivilSurface)
            {
                try { return surface.FindElevationAtXY(p.X, p.Y); }
                catch { return null; }
            }
            double lat, lon, h;
            // Height 0 is passed in and the returned h is not used; only latitude and longitude
            // are needed to pick the HGT post.
            _valmeTia.DonusumModulu.CoordinateSystems.TransverseMercator.Inverse(new _valmeTia.DonusumModulu.Core.CoordinatePoint(p.X, p.Y, 0), cs, out lat, out lon, out h);
            return hgt.Elevation(lat, lon);
        }
    }
}
