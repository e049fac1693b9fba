/*
 * Carries KML text items from the parser into the drawing. The dialog parks a job in the one-slot
 * pending holder for a queued command to take. The importer builds a coordinate-system definition
 * from the active Map project's WKT and projects each item's longitude and latitude through it. It
 * then writes every overlay name and point label as a DBText in one transaction. ActiveDefinition
 * throws before the drawing is touched if the drawing has no coordinate system, or one that is
 * neither Transverse Mercator nor geographic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Gis.Map;
using Autodesk.Map.IM.CoordinateSystem.Factory;
using _valmeTia.DonusumModulu.CoordinateSystems;
using _valmeTia.DonusumModulu.Core;

namespace _valmeTia.KmzImportModulu.Quick
{
    /// <summary>What the parser found: overlay names and icon-less point labels, each to become a TEXT.</summary>
    internal sealed class KmzQuickDocument
    {
        public List<KmzQuickOverlayText> OverlayTexts { get; } = new List<KmzQuickOverlayText>();
        public List<KmzQuickOverlayText> PointLabelTexts { get; } = new List<KmzQuickOverlayText>();
        /// <summary>
        /// Counts items before any are skipped; the created and skipped counts come from
        /// ImportNativeTexts.
        /// </summary>
        public int NativeTextCount => OverlayTexts.Count + PointLabelTexts.Count;
    }

    internal sealed class KmzQuickOverlayText
    {
        public string Name { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public double RotationRadians { get; set; }
        /// <summary>
        /// Multiplied by the import's height scale and floored at 0.01 drawing units.
        /// </summary>
        public double SuggestedHeightMeters { get; set; }
        /// <summary>
        /// On import, GroundOverlay items count as overlays and every other kind counts as a point
        /// label.
        /// </summary>
        public KmzQuickTextKind Kind { get; set; }
    }

    internal sealed class KmzQuickImportJob
    {
        public string SourcePath { get; set; }
        public KmzQuickImportMode Mode { get; set; }
        /// <summary>
        /// ImportNativeTexts treats a non-positive scale as 1.
        /// </summary>
        public double TextHeightScale { get; set; } = 1.0;
    }

    /// <summary>The job the dialog hands to the queued PELNEVIO_KMZ_QUICK_EXEC command.</summary>
    internal static class KmzQuickPendingJob
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// At most one job waits; a later Set replaces a job not yet taken.
        /// </summary>
        private static KmzQuickImportJob _job;
        internal static void Set(KmzQuickImportJob job) { lock (Sync) _job = job; }
        /// <summary>
        /// The job is read and cleared under one lock, so each job is handed out once and a second
        /// Take returns null.
        /// </summary>
        internal static KmzQuickImportJob Take() { lock (Sync) { var j = _job; _job = null; return j; } }
    }

    /// <summary>The KMZ terrain tools belong to the Hesap Araçları (calculation tools) right.</summary>
    internal static class KmzQuickLicensePolicy
    {
        /// <summary>
        /// Evaluated on every read, not cached.
        /// </summary>
        internal static bool CanUse => Class6.Has(8);
    }

    /// <summary>
    /// Puts KML content into the drawing: longitude/latitude (LL84) go through the drawing's coordinate system
    /// (the Map project's code, its WKT from the Map library) to drawing coordinates.
    /// </summary>
    internal static class KmzQuickCadImporter
    {
        internal static string GetActiveCoordinateSystemCode()
        {
            var project = HostMapApplicationServices.Application.ActiveProject;
            // Empty when there is no active project or its projection is null; ActiveDefinition
            // turns that into an error.
            return project == null ? string.Empty : (project.Projection ?? string.Empty);
        }

        /// <summary>The drawing's coordinate system as a TM (or geographic) definition, read from its WKT.</summary>
        internal static CoordinateSystemDefinition ActiveDefinition()
        {
            string code = GetActiveCoordinateSystemCode();
            if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Aktif çizimde koordinat sistemi tanımlı değil.");
            var entry = CoordinateSystemFactory.Find(code);
            if (entry == null) throw new InvalidOperationException("Koordinat sistemi kütüphanede yok: " + code);
            string wkt = entry.WKT ?? "";
            // Takes the first SPHEROID's two numbers as semi-major axis and inverse flattening. If
            // none match, including numbers with a sign or exponent, the WGS84 ellipsoid is used.
            var sph = Regex.Match(wkt, "SPHEROID\\[\"[^\"]*\",\\s*([0-9.]+),\\s*([0-9.]+)\\]");
            var ellipsoid = sph.Success
                ? new EllipsoidDefinition { Name = "WKT", SemiMajorAxis = double.Parse(sph.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), InverseFlattening = double.Parse(sph.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) }
                : GeodeticCatalog.WGS84;
            // A WKT starting with PROJCS must be Transverse Mercator; anything else is treated as
            // geographic.
            bool projected = wkt.TrimStart().StartsWith("PROJCS", StringComparison.OrdinalIgnoreCase);
            if (projected && wkt.IndexOf("Transverse_Mercator", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Yalnız Transverse Mercator ve coğrafi sistemler desteklenir: " + code);
            // Missing parameters default to central meridian 0, latitude of origin 0, scale factor
            // 1, and zero false easting and northing.
            return new CoordinateSystemDefinition
            {
                Name = code,
                Ellipsoid = ellipsoid,
                Projection = projected ? ProjectionKind.TM3 : ProjectionKind.Geographic,
                CentralMeridianDegrees = FrmCoordinateSystem1E1.WktParameter(wkt, "central_meridian") ?? 0,
                LatitudeOfOriginDegrees = FrmCoordinateSystem1E1.WktParameter(wkt, "latitude_of_origin") ?? 0,
                ScaleFactor = FrmCoordinateSystem1E1.WktParameter(wkt, "scale_factor") ?? 1,
                FalseEasting = FrmCoordinateSystem1E1.WktParameter(wkt, "false_easting") ?? 0,
                FalseNorthing = FrmCoordinateSystem1E1.WktParameter(wkt, "false_northing") ?? 0
            };
        }

        internal static Point3d ToDrawing(CoordinateSystemDefinition cs, double longitude, double latitude, double z)
        {
            // Forward takes latitude before longitude; z passes through unchanged to the drawing
            // point.
            CoordinatePoint p = TransverseMercator.Forward(latitude, longitude, z, cs);
            return new Point3d(p.Easting, p.Northing, z);
        }

        /// <summary>One DBText per overlay name and point label, at its place, turned and sized as the parser suggests.</summary>
        internal static KmzQuickTextImportResult ImportNativeTexts(Document doc, KmzQuickDocument document, double heightScale)
        {
            // Resolved before locking, so an unusable coordinate system throws with nothing
            // written.
            var cs = ActiveDefinition();
            var result = new KmzQuickTextImportResult { CoordinateSystemCode = cs.Name };
            double scale = heightScale > 0 ? heightScale : 1.0;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The texts go into whichever space is current, model or a layout.
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var t in document.OverlayTexts.Concat(document.PointLabelTexts))
                {
                    // Items with a blank name or NaN coordinates are counted as skipped, not
                    // created.
                    if (string.IsNullOrWhiteSpace(t.Name) || double.IsNaN(t.Longitude) || double.IsNaN(t.Latitude)) { result.SkippedCount++; continue; }
                    // For example, a suggested height of 2.5 with scale 0.002 gives 0.005, which
                    // is raised to the 0.01 floor.
                    var text = new DBText
                    {
                        TextString = t.Name,
                        Position = ToDrawing(cs, t.Longitude, t.Latitude, 0),
                        Height = Math.Max(0.01, t.SuggestedHeightMeters * scale),
                        Rotation = t.RotationRadians
                    };
                    space.AppendEntity(text);
                    // Registers the new text with the transaction, so it is committed or discarded
                    // along with it.
                    tr.AddNewlyCreatedDBObject(text, true);
                    result.CreatedCount++;
                    if (t.Kind == KmzQuickTextKind.GroundOverlay) result.CreatedOverlayCount++; else result.CreatedPointLabelCount++;
                }
                // A single commit covers every text; an exception before it leaves the transaction
                // uncommitted, so none of the texts are kept.
                tr.Commit();
            }
            return result;
        }
    }
}
