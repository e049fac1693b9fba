/*
 * Builds a trial manhole in model space from picked outlines. Create passes the request's
 * elevations to ManholeAssemblyResolver and copies the resolved part levels into a Result. It then
 * chooses an outline for each part: the body falls back to the lower outline, and the cover falls
 * back to the body's. In one transaction it ensures the preview layer and extrudes each part
 * through Prism. DeleteAll finds the solids only by that layer, so any other entity on the layer
 * is erased too.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Manholes.Application;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia.SubStructureModulu.Experimental
{
    /// <summary>
    /// Draws a trial manhole assembly at a picked point: lower section, body and (optional) cover, each an extruded copy of
    /// its source outline between the levels the assembly resolver gives. The preview solids sit on their own layer.
    /// </summary>
    public static class ManholeAssemblyPreviewService
    {
        /// <summary>
        /// DeleteAll matches on this exact name, so renaming it strands solids drawn earlier.
        /// </summary>
        public const string PreviewLayer = "1E1_EXP_MANHOLE_PREVIEW";

        public sealed class Request
        {
            public ObjectId LowerSourceId { get; set; }
            public ObjectId BodySourceId { get; set; }
            public ObjectId CoverSourceId { get; set; }
            public bool BodySameAsLower { get; set; }
            public bool CoverEnabled { get; set; }
            public bool CoverSameAsBody { get; set; }
            public double LowerHeight { get; set; }
            public double CoverHeight { get; set; }
            public double LowestInvertZ { get; set; }
            public double InvertToBottomOffset { get; set; }
            public double CoverTopZ { get; set; }
            public Point3d PreviewInsertionPoint { get; set; }
        }

        public sealed class Result
        {
            public double LowerBottomZ { get; set; }
            public double LowerTopZ { get; set; }
            public double BodyBottomZ { get; set; }
            public double BodyTopZ { get; set; }
            public double BodyHeight => BodyTopZ - BodyBottomZ;
            public double CoverBottomZ { get; set; }
            public double CoverTopZ { get; set; }
        }

        public static Result Create(Request request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Only the lower outline is required, because the body and cover outlines fall back on
            // it.
            if (request.LowerSourceId.IsNull) throw new InvalidOperationException("Alt parça kesiti seçilmedi.");
            // The cover top is sent as both the current and the original top anchor, marked as a
            // user override. No connections are added, and both tolerances are fixed at 0.005.
            var resolved = ManholeAssemblyResolver.Resolve(new ManholeAssemblyResolveRequest
            {
                LowestInvertZ = request.LowestInvertZ,
                InvertToLowerBottomOffset = request.InvertToBottomOffset,
                LowerSectionHeight = request.LowerHeight,
                TopAnchorZ = request.CoverTopZ,
                OriginalTopAnchorZ = request.CoverTopZ,
                TopElevationSource = ManholeTopElevationSource.UserOverride,
                CoverEnabled = request.CoverEnabled,
                CoverHeight = request.CoverHeight,
                ConnectionTolerance = 0.005,
                DropElevationTolerance = 0.005,
            });
            // When the resolver gives no cover component, both cover levels take the body top.
            // That makes a zero-height cover, which Prism skips.
            var result = new Result
            {
                LowerBottomZ = resolved.LowerSection.BottomZ,
                LowerTopZ = resolved.LowerSection.TopZ,
                BodyBottomZ = resolved.Body.BottomZ,
                BodyTopZ = resolved.Body.TopZ,
                CoverBottomZ = resolved.Cover?.BottomZ ?? resolved.Body.TopZ,
                CoverTopZ = resolved.Cover?.TopZ ?? resolved.Body.TopZ,
            };
            // Example: with BodySameAsLower false but no body outline picked, the lower outline is
            // used. The cover then chains to that same outline when it also has none.
            ObjectId bodySource = request.BodySameAsLower || request.BodySourceId.IsNull ? request.LowerSourceId : request.BodySourceId;
            ObjectId coverSource = request.CoverSameAsBody || request.CoverSourceId.IsNull ? bodySource : request.CoverSourceId;

            Database db = AcAp.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The layer is ensured first, since each Prism call assigns this layer by name.
                InfraLayerManager.EnsureLayer(db, tr, PreviewLayer);
                Prism(db, tr, request.LowerSourceId, request.PreviewInsertionPoint, result.LowerBottomZ, result.LowerTopZ);
                Prism(db, tr, bodySource, request.PreviewInsertionPoint, result.BodyBottomZ, result.BodyTopZ);
                if (request.CoverEnabled) Prism(db, tr, coverSource, request.PreviewInsertionPoint, result.CoverBottomZ, result.CoverTopZ);
                // Commit comes after all parts. An exception in any Prism call leaves the using
                // block without it, and none of the parts are kept.
                tr.Commit();
            }
            return result;
        }

        /// <summary>The outline moved so its centre is at the insertion point and lifted to bottomZ, extruded up to topZ.</summary>
        private static void Prism(Database db, Transaction tr, ObjectId sourceId, Point3d at, double bottomZ, double topZ)
        {
            // Parts with zero or negative height are skipped; 1e-9 absorbs round-off.
            if (topZ - bottomZ <= 1e-9) return;
            var source = (Entity)tr.GetObject(sourceId, OpenMode.ForRead);
            var ext = source.GeometricExtents;
            // Example: extents (0,0,5)-(2,4,5), insertion (10,10) and bottomZ 100 give centre
            // (1,2,5) and a move of (9,8,95). The extents' centre lands on the point, and the
            // outline's lowest Z lands at the part bottom.
            var center = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, ext.MinPoint.Z);
            var curve = (Entity)source.GetTransformedCopy(Matrix3d.Displacement(new Point3d(at.X, at.Y, bottomZ) - center));
            // If the moved copy encloses no region, the part is silently left out; only the first
            // region is extruded.
            var regions = Region.CreateFromCurves(new DBObjectCollection { curve });
            if (regions.Count == 0) return;
            var solid = new Solid3d();
            solid.Extrude((Region)regions[0], topZ - bottomZ, 0.0);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            ms.AppendEntity(solid);
            tr.AddNewlyCreatedDBObject(solid, true);
            solid.Layer = PreviewLayer;
        }

        /// <summary>Erases every preview object; gives how many there were.</summary>
        public static int DeleteAll()
        {
            Database db = AcAp.DocumentManager.MdiActiveDocument.Database;
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Every model-space entity is opened for read. Only those on the preview layer are
                // upgraded to write, erased and counted.
                foreach (ObjectId id in ms)
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity e && e.Layer == PreviewLayer) { e.UpgradeOpen(); e.Erase(); n++; }
                tr.Commit();
            }
            return n;
        }
    }
}
