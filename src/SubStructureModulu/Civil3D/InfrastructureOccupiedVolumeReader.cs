/*
 * Works out how much volume a network's pipes and manholes take up, using drawn 3D solids when
 * possible and geometric estimates otherwise. Read scans model space for Solid3d entities whose
 * extension-dictionary record names one of the network's hats, and sums their volumes into pipe or
 * manhole totals by layer. For each category with no contributing solid, the sum is replaced by an
 * estimate: cylinders from pipe diameter and 3D length, and for manholes either prisms from the
 * matched type's assembly geometry or the block's largest footprint raised from invert to cover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Manholes.Application;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    public static class InfrastructureOccupiedVolumeReader
    {
        /// <summary>
        /// Key of the Xrecord, in a solid's extension dictionary, whose second text value holds the
        /// handle of the hat the solid was made for.
        /// </summary>
        private const string SourceRecordKey = "1E1_INFRA_SOLID_SOURCE";

        public static InfrastructureOccupiedVolumeResult Read(Database db, Transaction tr, InfrastructureNetworkSnapshot? network, ExcavationProject? project)
        {
            var result = new InfrastructureOccupiedVolumeResult();
            // Without a database, transaction or network, nothing is read or estimated and the
            // freshly constructed result is returned.
            if (db == null || tr == null || network == null) return result;

            // Case-insensitive set of the non-blank hat handles, so solids linked to hats outside
            // this network are ignored.
            var validHatHandles = new HashSet<string>(network.Hats.Select(x => x.HatHandle).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
            // A missing project or missing settings enables both solid sources.
            bool usePipeSolids = project == null || project.Settings == null || project.Settings.UsePipeSolidsWhenAvailable;
            bool useManholeSolids = project == null || project.Settings == null || project.Settings.UseManholeSolidsWhenAvailable;

            if (usePipeSolids || useManholeSolids)
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                if (ms != null)
                {
                    foreach (ObjectId id in ms)
                    {
                        Solid3d? solid = null;
                        // Objects that fail to open, or are not solids, are skipped rather than
                        // aborting the scan.
                        try { solid = tr.GetObject(id, OpenMode.ForRead, false) as Solid3d; }
                        catch { }
                        if (solid == null) continue;
                        if (!TryReadSourceHat(tr, solid, out string hatHandle) || !validHatHandles.Contains(hatHandle)) continue;
                        double volume;
                        // A solid whose mass properties can't be computed is skipped, and the
                        // absolute value guards against a negative volume.
                        try { volume = Math.Abs(solid.MassProperties.Volume); }
                        catch { continue; }
                        if (volume <= 0.0) continue;
                        // The layer decides the category; solids on any other layer, or in a
                        // disabled category, are counted in neither total.
                        if (usePipeSolids && string.Equals(solid.Layer, "1E1_INFRA_SOLID_PIPE", StringComparison.OrdinalIgnoreCase))
                        {
                            result.PipeVolumeM3 += volume;
                            result.PipeSolidUsed = true;
                        }
                        else if (useManholeSolids && string.Equals(solid.Layer, "1E1_INFRA_SOLID_MANHOLE", StringComparison.OrdinalIgnoreCase))
                        {
                            result.ManholeVolumeM3 += volume;
                            result.ManholeSolidUsed = true;
                        }
                    }
                }
            }

            // The estimate replaces the total only when no solid of that kind contributed, so a
            // single pipe solid suppresses estimation for every pipe in the network.
            if (!result.PipeSolidUsed) result.PipeVolumeM3 = EstimatePipeVolume(network);
            if (!result.ManholeSolidUsed) result.ManholeVolumeM3 = EstimateManholeVolume(db, tr, network, project);
            return result;
        }

        private static double EstimatePipeVolume(InfrastructureNetworkSnapshot network)
        {
            double total = 0.0;
            foreach (var pipe in network.Pipes)
            {
                // Diameters above 10 are read as millimetres: 300 becomes 0.3, giving radius 0.15
                // and about 0.0707 per unit of length; 0.3 is kept as is.
                double diameter = pipe.Diameter > 10.0 ? pipe.Diameter / 1000.0 : pipe.Diameter;
                if (diameter <= 0.0) continue;
                double radius = diameter * 0.5;
                total += Math.PI * radius * radius * pipe.Length3D;
            }
            return total;
        }

        private static double EstimateManholeVolume(Database db, Transaction tr, InfrastructureNetworkSnapshot network, ExcavationProject? project)
        {
            double total = 0.0;
            foreach (var hat in network.Hats)
            {
            // Only manhole nodes with a handle, both elevations, cover above invert and a handle
            // that resolves to an object are counted.
            foreach (var node in hat.Nodes.Where(x => x.NodeType == InfrastructureNodeType.Manhole))
            {
                if (string.IsNullOrWhiteSpace(node.ManholeHandle)) continue;
                var invert = node.InnerBottomElevation;
                var cover = node.CoverElevation;
                if (!invert.HasValue || !cover.HasValue || cover.Value <= invert.Value) continue;
                var manholeId = DbHandleUtils.FromHandleString(db, node.ManholeHandle);
                if (manholeId.IsNull) continue;
                // The type is matched by block name ignoring case, with null names compared as
                // empty strings.
                var typeDef = project == null || project.ManholeTypes == null
                    ? null
                    : project.ManholeTypes.FirstOrDefault(x => string.Equals(x.BlockName ?? string.Empty, node.ManholeBlockName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                if (typeDef != null && typeDef.HasBodyGeometry)
                {
                    try
                    {
                        // The body prism is always added, and the foundation, cover and
                        // lean-concrete prisms only when enabled; any exception falls through to
                        // the footprint estimate below.
                        var geometry = ManholeAssemblyBuilder.Build(typeDef, invert.Value, cover.Value);
                        total += PrismVolume(tr, manholeId, geometry.BodyBoundaryLocal, geometry.BodyBottomZ, geometry.BodyTopZ);
                        if (typeDef.Foundation.Enabled) total += PrismVolume(tr, manholeId, geometry.FoundationBoundaryLocal, geometry.FoundationBottomZ, geometry.FoundationTopZ);
                        if (typeDef.Cover.Enabled) total += PrismVolume(tr, manholeId, geometry.CoverBoundaryLocal, geometry.CoverBottomZ, geometry.CoverTopZ);
                        if (typeDef.LeanConcrete.Enabled) total += PrismVolume(tr, manholeId, geometry.LeanConcreteBoundaryLocal, geometry.LeanConcreteBottomZ, geometry.LeanConcreteTopZ);
                        continue;
                    }
                    catch { }
                }

                // Fallback: largest footprint area times depth, so a 1.2 by 1.2 footprint with
                // cover 3 above invert adds 1.44 × 3 = 4.32.
                var footprint = ManholeBlockGeometryReader.ReadLargestWorldFootprint(tr, manholeId);
                double area = Math.Abs(SignedAreaXY(footprint));
                if (area <= 1e-9) continue;
                total += area * (cover.Value - invert.Value);
            }
            }
            return total;
        }

        private static double PrismVolume(Transaction tr, ObjectId blockReferenceId, IList<InfraPoint3>? local, double bottomZ, double topZ)
        {
            // A boundary with fewer than three points, or a zero or negative height, contributes
            // nothing.
            if (local == null || local.Count < 3 || topZ <= bottomZ) return 0.0;
            // The block-local boundary is mapped to world XY through the block reference before
            // its area is measured.
            var footprint = ManholeBlockGeometryReader.TransformLocalBoundaryToWorldXY(tr, blockReferenceId, local);
            double area = Math.Abs(SignedAreaXY(footprint));
            return area <= 1e-9 ? 0.0 : area * (topZ - bottomZ);
        }

        /// <summary>
        /// Shoelace formula: for the square (0,0),(1,0),(1,1),(0,1) the cross terms are 0, 1, 1, 0,
        /// so the result is 0.5 × 2 = 1; the sign follows the winding, which is why callers take
        /// the absolute value.
        /// </summary>
        private static double SignedAreaXY(IList<Point3d>? pts)
        {
            if (pts == null || pts.Count < 3) return 0.0;
            double a = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                // The modulo wraps the last point back to the first to close the polygon.
                var q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return 0.5 * a;
        }

        private static bool TryReadSourceHat(Transaction tr, Entity? entity, out string hatHandle)
        {
            hatHandle = string.Empty;
            if (entity == null || entity.ExtensionDictionary.IsNull) return false;
            var dict = tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead, false) as DBDictionary;
            if (dict == null || !dict.Contains(SourceRecordKey)) return false;
            var xrec = tr.GetObject(dict.GetAt(SourceRecordKey), OpenMode.ForRead, false) as Xrecord;
            if (xrec == null || xrec.Data == null) return false;
            // Only DxfCode.Text values are counted; the second one is taken as the hat handle, and
            // false is returned if it is blank or there are fewer than two.
            int strings = 0;
            foreach (TypedValue tv in xrec.Data)
            {
                if (tv.TypeCode != (int)DxfCode.Text) continue;
                strings++;
                if (strings == 2)
                {
                    hatHandle = Convert.ToString(tv.Value) ?? string.Empty;
                    return !string.IsNullOrWhiteSpace(hatHandle);
                }
            }
            return false;
        }
    }
}
