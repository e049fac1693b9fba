/*
 * Turns a manhole type definition and two levels into extruded concrete solids placed through a
 * block reference. Create has ManholeAssemblyBuilder compute local boundaries and Z ranges for
 * body, foundation, cover and lean concrete, and makes sure the solid layer exists. Each part that
 * qualifies then goes through CreatePrism. CreatePrism maps the local outline to world XY via the
 * block reference and extrudes a closed region from the part's bottom to top Z into model space.
 * The ObjectIds of the created solids come back in ManholeAssemblySolidResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Manholes.Application;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Civil3D
{
    /// <summary>
    /// Each id stays ObjectId.Null when its part was disabled, had too few points or no height, or
    /// could not be built.
    /// </summary>
    public sealed class ManholeAssemblySolidResult
    {
        public ObjectId BodyId { get; set; } = ObjectId.Null;
        public ObjectId FoundationId { get; set; } = ObjectId.Null;
        public ObjectId CoverId { get; set; } = ObjectId.Null;
        public ObjectId LeanConcreteId { get; set; } = ObjectId.Null;
    }

    public static class ManholeAssemblySolidWriter
    {
        public const string ManholeSolidLayer = "1E1_INFRA_SOLID_MANHOLE";

        /// <summary>
        /// Throws on a null db, tr or def, while blockReferenceId is not checked here. Body has no
        /// Enabled flag. Every part needs at least three boundary points and a top above its
        /// bottom.
        /// </summary>
        public static ManholeAssemblySolidResult Create(Database db, Transaction tr, ObjectId blockReferenceId, ManholeTypeDefinition def, double innerBottomZ, double coverTopZ)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (tr == null) throw new ArgumentNullException(nameof(tr));
            if (def == null) throw new ArgumentNullException(nameof(def));

            var geom = ManholeAssemblyBuilder.Build(def, innerBottomZ, coverTopZ);
            EnsureLayer(db, tr, ManholeSolidLayer);

            var result = new ManholeAssemblySolidResult();
            if (geom.BodyBoundaryLocal.Count >= 3 && geom.BodyTopZ > geom.BodyBottomZ)
                result.BodyId = CreatePrism(db, tr, blockReferenceId, geom.BodyBoundaryLocal, geom.BodyBottomZ, geom.BodyTopZ, ManholeSolidLayer);
            if (def.Foundation.Enabled && geom.FoundationBoundaryLocal.Count >= 3 && geom.FoundationTopZ > geom.FoundationBottomZ)
                result.FoundationId = CreatePrism(db, tr, blockReferenceId, geom.FoundationBoundaryLocal, geom.FoundationBottomZ, geom.FoundationTopZ, ManholeSolidLayer);
            if (def.Cover.Enabled && geom.CoverBoundaryLocal.Count >= 3 && geom.CoverTopZ > geom.CoverBottomZ)
                result.CoverId = CreatePrism(db, tr, blockReferenceId, geom.CoverBoundaryLocal, geom.CoverBottomZ, geom.CoverTopZ, ManholeSolidLayer);
            if (def.LeanConcrete.Enabled && geom.LeanConcreteBoundaryLocal.Count >= 3 && geom.LeanConcreteTopZ > geom.LeanConcreteBottomZ)
                result.LeanConcreteId = CreatePrism(db, tr, blockReferenceId, geom.LeanConcreteBoundaryLocal, geom.LeanConcreteBottomZ, geom.LeanConcreteTopZ, ManholeSolidLayer);
            return result;
        }

        /// <summary>
        /// Returns ObjectId.Null on any failure. The height is topZ − bottomZ with zero taper, so
        /// bottom 100.0 and top 102.5 give a 2.5 extrusion starting at 100.0.
        /// </summary>
        private static ObjectId CreatePrism(Database db, Transaction tr, ObjectId blockReferenceId, IList<InfraPoint3> localBoundary, double bottomZ, double topZ, string layer)
        {
            var worldPts = ManholeBlockGeometryReader.TransformLocalBoundaryToWorldXY(tr, blockReferenceId, localBoundary);
            // Checked again after transformation because the returned world list can differ in
            // size from the local boundary.
            if (worldPts.Count < 3 || topZ <= bottomZ)
                return ObjectId.Null;

            using (var poly = new Polyline())
            {
                for (int i = 0; i < worldPts.Count; i++)
                    poly.AddVertexAt(i, new Point2d(worldPts[i].X, worldPts[i].Y), 0, 0, 0);
                // The outline must be closed for Region.CreateFromCurves to produce a region.
                poly.Closed = true;
                // The elevation puts the region on the bottomZ plane, so the extrusion starts
                // there.
                poly.Elevation = bottomZ;

                var curves = new DBObjectCollection();
                curves.Add(poly);
                var regions = Region.CreateFromCurves(curves);
                if (regions == null || regions.Count == 0)
                    return ObjectId.Null;

                // Only the first region is extruded; all regions are disposed in the finally
                // block.
                var region = regions[0] as Region;
                if (region == null)
                    return ObjectId.Null;

                try
                {
                    var sol = new Solid3d();
                    sol.SetDatabaseDefaults(db);
                    sol.Layer = layer;
                    sol.Extrude(region, topZ - bottomZ, 0.0);

                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                    BlockTableRecord ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false) as BlockTableRecord;
                    if (ms == null)
                    {
                        sol.Dispose();
                        return ObjectId.Null;
                    }

                    ObjectId id = ms.AppendEntity(sol);
                    tr.AddNewlyCreatedDBObject(sol, true);
                    return id;
                }
                finally
                {
                    // The regions are temporary inputs to Extrude; the polyline is disposed by its
                    // using block.
                    foreach (DBObject dbo in regions)
                        if (dbo != null) dbo.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates the layer with default properties only if it is missing, upgrading the table
        /// only when it is not already open for write.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr, string name)
        {
            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead, false) as LayerTable;
            if (lt == null || lt.Has(name)) return;
            if (!lt.IsWriteEnabled) lt.UpgradeOpen();
            var ltr = new LayerTableRecord { Name = name };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }
    }
}
