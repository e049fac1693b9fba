/*
 * Builds excavation TIN surfaces for a pipe network. For each connected work group it assembles a
 * formation model of pipe strips, bend joins, manhole pits and common-trench bridges, then unions
 * their plan footprints into one or more envelope loops. Each loop gets its breaklines, a
 * formation boundary, slope links out to the terrain and an outer daylight loop, and from these a
 * TIN is built. Build first erases the project's earlier objects, then draws everything in one
 * transaction, tagging each entity with the project id, a role and a shared generation number and
 * listing it in the output. Failures in one pipe or group become warnings instead of stopping the
 * run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.SubStructureModulu.Application;
using _valmeTia.SubStructureModulu.Contracts;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Geometry;
using _valmeTia.SubStructureModulu.Manholes.Application;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    /// <summary>
    /// Implements the formation-model + daylight TIN path.
    /// - Connected work groups are built separately; common excavation regions can bridge pipes of different lines.
    /// - Manhole pits are cut out of the pipe bottom breaklines and joined at the pipe formation elevation.
    /// </summary>
    public sealed class IntegratedExcavationSurfaceBackend : IExcavationSurfaceBackend
    {
        /// <summary>
        /// Supplies the trench section for each pipe. It must be non-null, which the constructor
        /// enforces.
        /// </summary>
        private readonly ITrenchSectionResolver _sectionResolver;
        /// <summary>
        /// The union service is used for envelope footprints and again in
        /// BuildRobustDaylightBoundary for daylight faces, which is why that method is an instance
        /// method.
        /// </summary>
        private readonly PipeFormationStripBuilder _pipeBuilder = new PipeFormationStripBuilder();
        private readonly AutoCadPlanRegionUnionService _unionService = new AutoCadPlanRegionUnionService();

        public IntegratedExcavationSurfaceBackend(ITrenchSectionResolver sectionResolver)
        {
            _sectionResolver = sectionResolver ?? throw new ArgumentNullException(nameof(sectionResolver));
        }

        /// <summary>
        /// Returns the output with surface handles, generated-object references and warnings. It
        /// throws on an invalid request, on a non-TIN terrain, when no work group exists, and,
        /// outside preview mode, when no envelope produced a surface.
        /// </summary>
        public ExcavationBuildOutput Build(ExcavationBuildRequest request)
        {
            Validate(request);
            // Normalize is called on the request's own settings object before any tolerance or
            // interval below is read.
            request.Project.Settings.Normalize();

            // The generation is the low 31 bits of the current UTC tick count, so it is never
            // negative. Every tag and output reference of this run carries the same value.
            int generation = unchecked((int)(DateTime.UtcNow.Ticks & 0x7fffffff));
            var output = new ExcavationBuildOutput { ProjectId = request.Project.Id };
            output.Generated.ProjectId = request.Project.Id;
            output.Generated.Generation = generation;
            // Earlier objects of this project are erased in a separate transaction that commits
            // before the drawing transaction opens. If the build later throws, those objects stay
            // erased.
            RemoveGenerated(request.Database, request.Project.Id);

            using (var tr = request.Database.TransactionManager.StartTransaction())
            {
                // Opened with openErased false. An object that is not a TIN becomes null through
                // the as-cast and is rejected.
                var terrain = tr.GetObject(request.TerrainSurfaceId, OpenMode.ForRead, false) as TinSurface;
                if (terrain == null) throw new InvalidOperationException("Seçilen nesne TIN Surface değil.");
                var bt = tr.GetObject(request.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                // The layers must exist before AddPolyline3d assigns them by name.
                EnsureLayers(tr, request.Database);

                var groups = ExcavationWorkGroupPlanner.Build(request.Network, request.Project);
                if (groups.Count == 0) throw new InvalidOperationException("Kazı üretilecek bağlı hat/boru grubu bulunamadı.");

                int groupSeq = 1;
                foreach (var group in groups)
                {
                    // An exception in one group only becomes a warning, so later groups still
                    // build. Objects already appended for that group stay in the transaction and
                    // are committed with the rest.
                    try
                    {
                        var model = BuildFormationModel(request, tr, group, output.Warnings);
                        // A group needs at least one footprint to union and at least one
                        // breakline; without breaklines, AssignBoundaryElevations would just keep
                        // each loop point's own Z.
                        if (model.Footprints.Count == 0 || model.Breaklines.Count == 0)
                        {
                            output.Warnings.Add((group.Name ?? "Kazı grubu") + ": formation geometrisi üretilemedi.");
                            continue;
                        }

                        // The union merges all footprints in plan. One group can yield several
                        // disjoint loops, and each becomes its own envelope surface.
                        var loops = _unionService.Union(model.Footprints, request.Project.Settings.Tolerance.Polygon, output.Warnings);
                        if (loops.Count == 0)
                        {
                            // When the union returns nothing, a convex hull of every footprint
                            // vertex stands in as a single envelope. It covers all footprints but
                            // also fills any concave gaps between them.
                            var vertices = new List<InfraPoint3>();
                            foreach (var fp in model.Footprints)
                                if (fp != null && fp.Boundary != null) vertices.AddRange(fp.Boundary);
                            var hull = FormationGeometryService.ConvexHull(vertices, request.Project.Settings.Tolerance.Polygon);
                            if (hull.Count >= 3)
                            {
                                loops.Add(hull);
                                output.Warnings.Add((group.Name ?? "Kazı grubu") + ": plan union yerine dış zarf fallback'i kullanıldı.");
                            }
                        }

                        int envelopeSeq = 1;
                        foreach (var loop in loops)
                        {
                            if (loop == null || loop.Count < 3) continue;
                            // Each plan vertex takes its Z from the nearest boundary-role
                            // breakline. The ring is then densified at no less than 0.25 spacing;
                            // for example, SamplingInterval 0.1 gives 0.25 and 2.0 gives 2.0. That
                            // spacing also sets how many daylight links are drawn.
                            var formationBoundary = AssignBoundaryElevations(loop, model);
                            formationBoundary = FormationGeometryService.DensifyClosed(formationBoundary, Math.Max(0.25, request.Project.Settings.SamplingInterval));
                            if (formationBoundary.Count < 3) continue;

                            // Produces keys such as HAT_003 for the first loop of the third
                            // numbered group and HAT_003_B02 for its second loop, or ORTAK_… for
                            // common groups. The key names the surface and prefixes its warnings.
                            string key = BuildSurfaceKey(group, groupSeq, envelopeSeq++);
                            BuildEnvelopeSurface(request, tr, ms, terrain, model, formationBoundary, key, generation, output);
                        }

                        // groupSeq only advances when a group reaches this point. A group skipped
                        // by the continue above, or one that ends in an exception, does not use up
                        // a number.
                        groupSeq++;
                    }
                    catch (Exception ex)
                    {
                        output.Warnings.Add((group.Name ?? "Kazı grubu") + ": " + ex.Message);
                    }
                }

                tr.Commit();
            }

            // In preview mode no surface is ever created, so an empty handle list is expected
            // there and is not an error.
            if (output.ExcavationSurfaceHandles.Count == 0 && !request.PreviewOnly)
                throw new InvalidOperationException("Nihai kazı TIN yüzeyi üretilemedi. Uyarıları kontrol edin.");

            return output;
        }

        /// <summary>
        /// Erases every model-space entity whose registry tag names this project and commits at
        /// once. It does nothing for a null database or an empty project id.
        /// </summary>
        public void RemoveGenerated(Database database, Guid projectId)
        {
            if (database == null || projectId == Guid.Empty) return;
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                if (ms != null)
                {
                    foreach (ObjectId id in ms)
                    {
                        Autodesk.AutoCAD.DatabaseServices.Entity ent = null;
                        // An id that cannot be opened is skipped. Likewise, an entity that cannot
                        // be upgraded or erased is left in place without any report.
                        try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.Entity; } catch { continue; }
                        if (ent == null || !GeneratedObjectRegistry.IsOwnedBy(ent, projectId)) continue;
                        try
                        {
                            ent.UpgradeOpen();
                            ent.Erase();
                        }
                        catch { }
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Builds the model in a fixed order. Pipe strips come first, then bend joins and manhole
        /// pits, both of which read those strips. Cutouts follow, which clip pipe breaklines
        /// against the pits and drop bend joins inside them, so they must run after both. Common
        /// bridges come last and add footprints only, no breaklines.
        /// </summary>
        private IntegratedFormationModel BuildFormationModel(ExcavationBuildRequest request, Transaction tr, ExcavationWorkGroup group, List<string> warnings)
        {
            var model = new IntegratedFormationModel { Name = group.Name, IsCommonExcavation = group.IsCommon, CommonRegion = group.Region };

            foreach (var pipe in group.Pipes)
            {
                try
                {
                    var section = _sectionResolver.Resolve(pipe, request.Project);
                    var strip = _pipeBuilder.Build(pipe, section, request.Project.Settings);
                    // A strip with fewer than two samples or no footprint is dropped without a
                    // warning.
                    if (strip.Samples.Count < 2 || strip.Footprint == null) continue;
                    model.PipeStrips.Add(strip);
                    model.Footprints.Add(strip.Footprint);
                    model.Breaklines.AddRange(strip.Breaklines);
                }
                catch (Exception ex)
                {
                    warnings.Add("Boru " + (pipe.PipeHandle ?? "?") + " formation: " + ex.Message);
                }
            }

            // Adjacent strips of the same line get an explicit join footprint at their shared vertex.
            AddBendJoinFootprints(model, request.Project.Settings);
            AddManholePits(request, tr, group, model, warnings);
            ApplyManholeCutouts(model, request.Project.Settings);
            AddCommonTrenchBridges(group, request.Project, model);
            return model;
        }

        /// <summary>
        /// Strips are grouped by line handle, case-insensitively, with null handles grouped
        /// together as empty. Within a line, every pair of strips sharing an end vertex gets a
        /// patch: the convex hull of both strips' left and right bottom points at that vertex. The
        /// patch is added as a footprint to fill the plan gap at the bend, and as a closed
        /// breakline carrying those bottom elevations. Each pair is checked once, so a vertex
        /// shared by three strips gets three patches.
        /// </summary>
        private static void AddBendJoinFootprints(IntegratedFormationModel model, ExcavationSettings settings)
        {
            if (model == null || model.PipeStrips.Count < 2) return;
            foreach (var group in model.PipeStrips.GroupBy(x => x.HatHandle ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                var strips = group.ToList();
                for (int i = 0; i < strips.Count; i++)
                {
                    for (int j = i + 1; j < strips.Count; j++)
                    {
                        int vertex;
                        if (!TrySharedVertex(strips[i], strips[j], out vertex)) continue;
                        var a = SampleAtVertex(strips[i], vertex);
                        var b = SampleAtVertex(strips[j], vertex);
                        if (a == null || b == null) continue;
                        var local = new List<InfraPoint3> { a.LeftBottom, a.RightBottom, b.LeftBottom, b.RightBottom };
                        // When the four points reduce to fewer than three hull points, as with
                        // collinear or coincident sections, no patch is added.
                        var hull = FormationGeometryService.ConvexHull(local, settings.Tolerance.Polygon);
                        if (hull.Count < 3) continue;
                        model.Footprints.Add(new FormationFootprint { Role = FormationPrimitiveRole.BendJoin, SourceHandle = strips[i].HatHandle, Boundary = new List<InfraPoint3>(hull) });
                        model.Breaklines.Add(new FormationPrimitive { Role = FormationPrimitiveRole.BendJoin, SourceHandle = strips[i].HatHandle, Closed = true, Points = new List<InfraPoint3>(hull) });
                    }
                }
            }
        }

        /// <summary>
        /// Adds a stepped pit for each manhole node sitting at a start or end vertex of a pipe in
        /// this group. The bottom ring lies at the assembly's excavation bottom. The top ring is
        /// that footprint offset by ManholeStepPlanEpsilon, at least 0.001, and raised to the step
        /// elevation. Step links join each bottom vertex to the matching top vertex.
        /// </summary>
        private static void AddManholePits(ExcavationBuildRequest request, Transaction tr, ExcavationWorkGroup group, IntegratedFormationModel model, List<string> warnings)
        {
            // Nodes from every line are scanned. The filter below keeps only those on the same
            // line as, and at an end vertex of, a pipe in this group.
            foreach (var hat in request.Network.Hats)
            {
                foreach (var node in hat.Nodes)
                {
                    if (node.NodeType != InfrastructureNodeType.Manhole || string.IsNullOrWhiteSpace(node.ManholeHandle)) continue;
                    if (!group.Pipes.Any(p => string.Equals(p.HatHandle, node.HatHandle, StringComparison.OrdinalIgnoreCase) && (p.StartVertexIndex == node.VertexIndex || p.EndVertexIndex == node.VertexIndex))) continue;
                    // The bottom falls back from the inner bottom to the lower of the two inverts,
                    // then to whichever invert exists. For example, incoming 101.20 and outgoing
                    // 101.05 give 101.05.
                    double? bottom = node.InnerBottomElevation;
                    if (!bottom.HasValue)
                    {
                        if (node.IncomingInvert.HasValue && node.OutgoingInvert.HasValue) bottom = Math.Min(node.IncomingInvert.Value, node.OutgoingInvert.Value);
                        else if (node.IncomingInvert.HasValue) bottom = node.IncomingInvert.Value;
                        else if (node.OutgoingInvert.HasValue) bottom = node.OutgoingInvert.Value;
                    }
                    if (!bottom.HasValue)
                    {
                        warnings.Add("Baca " + node.ManholeHandle + " için iç taban/akar kotu okunamadı; pit atlandı.");
                        continue;
                    }
                    // The manhole type is matched by block name, case-insensitively, with null
                    // names compared as empty strings. The first match wins.
                    var def = request.Project.ManholeTypes.FirstOrDefault(x => string.Equals(x.BlockName ?? string.Empty, node.ManholeBlockName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                    if (def == null || !def.HasBodyGeometry) { warnings.Add("Baca tipi " + (node.ManholeBlockName ?? node.ManholeHandle) + " için BODY/Gövde sınırı tanımlı değil; pit atlandı."); continue; }
                    ManholeAssemblyGeometry geom;
                    try
                    {
                        // Without a cover elevation, the assembly is built one unit above the
                        // bottom; for example, bottom 98.40 gives cover 99.40.
                        double cover = node.CoverElevation.HasValue ? node.CoverElevation.Value : bottom.Value + 1.0;
                        geom = ManholeAssemblyBuilder.Build(def, bottom.Value, cover);
                    }
                    catch (Exception ex) { warnings.Add("Baca tipi " + (node.ManholeBlockName ?? node.ManholeHandle) + " çözülemedi: " + ex.Message); continue; }

                    // A handle that does not resolve in the database skips the pit without a
                    // warning.
                    var id = DbHandleUtils.FromHandleString(request.Database, node.ManholeHandle);
                    if (id.IsNull) continue;
                    var worldFootprint = ManholeBlockGeometryReader.TransformLocalBoundaryToWorldXY(tr, id, geom.ExcavationBottomBoundaryLocal);
                    if (worldFootprint.Count < 3) { warnings.Add("Baca " + (node.ManholeBlockName ?? node.ManholeHandle) + " için yapıdan türetilen kazı footprint'i gerçek koordinata dönüştürülemedi; pit atlandı."); continue; }

                    double pitZ = geom.ExcavationBottomZ;
                    double pipeZ;
                    // The pipe formation Z is the lowest bottom-centre elevation among this line's
                    // strips that end at this vertex. Without any such strip, 0.05 above the pit
                    // bottom is used.
                    if (!TryPipeFormationElevation(model.PipeStrips, node.HatHandle, node.VertexIndex, out pipeZ)) pipeZ = pitZ + 0.05;
                    double stepEpsilon = Math.Max(0.0, request.Project.Settings.ManholeStepElevationEpsilon);
                    // The step ring sits the step epsilon below pipe formation but is always kept
                    // above the pit. For example, pit 98.00, pipe 99.20 and epsilon 0.05 give
                    // 99.15. With pipe 98.02 and elevation tolerance 0.01, 97.97 fails the check
                    // and the step becomes 98.00 + max(0.01, 0.02) = 98.02.
                    double stepZ = pipeZ - stepEpsilon;
                    if (stepZ <= pitZ + request.Project.Settings.Tolerance.Elevation) stepZ = pitZ + Math.Max(0.01, request.Project.Settings.Tolerance.Elevation * 2.0);
                    var bot = new List<InfraPoint3>();
                    foreach (var p in worldFootprint) bot.Add(new InfraPoint3(p.X, p.Y, pitZ));
                    var top = FormationGeometryService.OffsetPolygon(bot, Math.Max(0.001, request.Project.Settings.ManholeStepPlanEpsilon), stepZ);
                    // Step links pair top[i] with bot[i], so an offset ring whose vertex count
                    // differs from the bottom ring drops the pit.
                    if (bot.Count < 3 || top.Count != bot.Count) continue;
                    // PipeFormationElevation stores the step height, not the raw pipe value.
                    // SnapPartEndsToPitTop later gives this height to clipped pipe breakline ends.
                    var pit = new ManholeFormationPit { ManholeHandle = node.ManholeHandle, HatHandle = node.HatHandle, VertexIndex = node.VertexIndex, PipeFormationElevation = stepZ, PitBottomElevation = pitZ };
                    pit.TopFootprint = new FormationFootprint { Role = FormationPrimitiveRole.ManholeTopRing, SourceHandle = node.ManholeHandle, Boundary = new List<InfraPoint3>(top) };
                    pit.Breaklines.Add(new FormationPrimitive { Role = FormationPrimitiveRole.ManholeTopRing, SourceHandle = node.ManholeHandle, Closed = true, Points = new List<InfraPoint3>(top) });
                    pit.Breaklines.Add(new FormationPrimitive { Role = FormationPrimitiveRole.ManholeBottomRing, SourceHandle = node.ManholeHandle, Closed = true, Points = new List<InfraPoint3>(bot) });
                    for (int i = 0; i < bot.Count; i++) pit.Breaklines.Add(new FormationPrimitive { Role = FormationPrimitiveRole.ManholeStepLink, SourceHandle = node.ManholeHandle, Closed = false, Points = new List<InfraPoint3> { top[i], bot[i] } });
                    model.ManholePits.Add(pit);
                    // Only the top ring joins the plan union as a footprint. The bottom ring and
                    // the step links are carried as breaklines only.
                    model.Footprints.Add(pit.TopFootprint);
                    model.Breaklines.AddRange(pit.Breaklines);
                }
            }
        }

        /// <summary>
        /// Rebuilds the breakline list. Pipe left-bottom, right-bottom and cross-link lines are
        /// clipped to stay outside every pit's top ring, and fragment ends lying on a ring take the
        /// step elevation. Bend joins whose centroid falls inside a pit are removed whole. All
        /// other roles, including the pit rings and links, pass through unchanged. Primitives that
        /// are null or have fewer than two points are dropped.
        /// </summary>
        private static void ApplyManholeCutouts(IntegratedFormationModel model, ExcavationSettings settings)
        {
            if (model == null || model.ManholePits == null || model.ManholePits.Count == 0) return;
            double tol = Math.Max(1e-6, settings.Tolerance.Polygon);
            var outLines = new List<FormationPrimitive>();
            foreach (var prim in model.Breaklines)
            {
                if (prim == null || prim.Points == null || prim.Points.Count < 2) continue;
                bool openStructural = prim.Role == FormationPrimitiveRole.PipeLeftBottom || prim.Role == FormationPrimitiveRole.PipeRightBottom || prim.Role == FormationPrimitiveRole.PipeCrossLink;
                if (prim.Role == FormationPrimitiveRole.BendJoin)
                {
                    // A bend join is not clipped; it is dropped when its centroid lies inside a manhole pit footprint.
                    bool insidePit = false;
                    var c = FormationGeometryService.Centroid(prim.Points);
                    foreach (var pit in model.ManholePits)
                    {
                        if (pit == null || pit.TopFootprint == null) continue;
                        if (FormationGeometryService.PointInPolygon(c, pit.TopFootprint.Boundary)) { insidePit = true; break; }
                    }
                    if (!insidePit) outLines.Add(prim);
                    continue;
                }
                if (!openStructural) { outLines.Add(prim); continue; }

                // Clipping is cumulative: fragments left by one pit are clipped again by the next.
                // A line running straight through two separate pits therefore ends as three
                // pieces.
                var parts = new List<List<InfraPoint3>> { new List<InfraPoint3>(prim.Points) };
                foreach (var pit in model.ManholePits)
                {
                    if (pit == null || pit.TopFootprint == null || pit.TopFootprint.Boundary == null || pit.TopFootprint.Boundary.Count < 3) continue;
                    var next = new List<List<InfraPoint3>>();
                    foreach (var part in parts)
                    {
                        foreach (var frag in FormationGeometryService.ClipOpenPolylineOutsidePolygon(part, pit.TopFootprint.Boundary, tol))
                        {
                            // Snapping uses a band 20 times the clip tolerance; for example, a
                            // 0.001 tolerance gives 0.02. This catches clip-produced endpoints
                            // that sit slightly off the ring.
                            SnapPartEndsToPitTop(frag, pit, tol * 20.0);
                            if (frag.Count >= 2) next.Add(frag);
                        }
                    }
                    parts = next;
                    // A line lying entirely inside pits leaves no parts and contributes nothing to
                    // the output.
                    if (parts.Count == 0) break;
                }

                foreach (var part in parts)
                {
                    outLines.Add(new FormationPrimitive { Role = prim.Role, SourceHandle = prim.SourceHandle, Closed = false, Points = part });
                }
            }
            model.Breaklines = outLines;
        }

        /// <summary>
        /// Only the first and last points are checked, and only their Z is replaced. A single-point
        /// part checks its one point.
        /// </summary>
        private static void SnapPartEndsToPitTop(List<InfraPoint3> part, ManholeFormationPit pit, double tolerance)
        {
            if (part == null || part.Count == 0 || pit == null || pit.TopFootprint == null) return;
            var endpointIndexes = part.Count == 1 ? new[] { 0 } : new[] { 0, part.Count - 1 };
            foreach (var idx in endpointIndexes)
            {
                var p = part[idx];
                if (FormationGeometryService.IsPointOnPolygonBoundary(p, pit.TopFootprint.Boundary, tolerance))
                    part[idx] = new InfraPoint3(p.X, p.Y, pit.PipeFormationElevation);
            }
        }

        /// <summary>
        /// Only applies to common groups. Each pair of strips from different lines that a common
        /// region accepts is covered by the convex hull of both strip footprints. The hull is added
        /// as a footprint only, so the union merges the two trenches into one excavation. Strips on
        /// the same line are never bridged here.
        /// </summary>
        private static void AddCommonTrenchBridges(ExcavationWorkGroup group, ExcavationProject project, IntegratedFormationModel model)
        {
            if (group == null || !group.IsCommon || model.PipeStrips.Count < 2) return;
            double xyTol = project.Settings.Tolerance.Polygon;
            for (int i = 0; i < model.PipeStrips.Count; i++)
            {
                for (int j = i + 1; j < model.PipeStrips.Count; j++)
                {
                    var a = model.PipeStrips[i];
                    var b = model.PipeStrips[j];
                    if (string.Equals(a.HatHandle, b.HatHandle, StringComparison.OrdinalIgnoreCase)) continue;
                    if (a.Samples.Count < 2 || b.Samples.Count < 2) continue;
                    if (!ShouldBridgeCommonPair(group, a, b, xyTol)) continue;

                    var local = new List<InfraPoint3>();
                    if (a.Footprint != null) local.AddRange(a.Footprint.Boundary);
                    if (b.Footprint != null) local.AddRange(b.Footprint.Boundary);
                    var hull = FormationGeometryService.ConvexHull(local, xyTol);
                    if (hull.Count < 3) continue;
                    model.Footprints.Add(new FormationFootprint { Role = FormationPrimitiveRole.CommonTrenchBridge, SourceHandle = a.PipeHandle + "+" + b.PipeHandle, Boundary = new List<InfraPoint3>(hull) });
                }
            }
        }

        /// <summary>
        /// Returns true at the first region that accepts the pair, and false when there are no
        /// regions. AutomaticProximity compares the plan distance between the strips with the
        /// region tolerance plus both half-widths; tolerance 0.5 and half-widths 0.8 and 0.6 allow
        /// 1.9 plus the XY tolerance. Other modes, except None, need both pipe handles listed in
        /// the region, compared case-insensitively.
        /// </summary>
        private static bool ShouldBridgeCommonPair(ExcavationWorkGroup group, PipeFormationStrip a, PipeFormationStrip b, double xyTol)
        {
            if (group.CommonRegions == null || group.CommonRegions.Count == 0) return false;
            foreach (var region in group.CommonRegions)
            {
                if (region == null || region.Mode == CommonExcavationMode.None) continue;
                if (region.Mode == CommonExcavationMode.AutomaticProximity)
                {
                    // Only the first and last sample centres are used, so a bent or curved strip
                    // is measured by its straight chord.
                    var a0 = a.Samples[0].Center;
                    var a1 = a.Samples[a.Samples.Count - 1].Center;
                    var b0 = b.Samples[0].Center;
                    var b1 = b.Samples[b.Samples.Count - 1].Center;
                    double d = SegmentDistanceService.Distance2D(a0, a1, b0, b1);
                    double allow = Math.Max(0.0, region.ProximityTolerance) + a.EstimatedHalfWidth + b.EstimatedHalfWidth;
                    if (d <= allow + xyTol) return true;
                    continue;
                }
                if (region.PipeHandles == null || region.PipeHandles.Count == 0) continue;
                var aInside = region.PipeHandles.Any(x => string.Equals(x, a.PipeHandle, StringComparison.OrdinalIgnoreCase));
                var bInside = region.PipeHandles.Any(x => string.Equals(x, b.PipeHandle, StringComparison.OrdinalIgnoreCase));
                if (aInside && bInside) return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps each plan point's X and Y and replaces only Z. The loop's count and order are
        /// unchanged.
        /// </summary>
        private static List<InfraPoint3> AssignBoundaryElevations(IList<InfraPoint3> planLoop, IntegratedFormationModel model)
        {
            var result = new List<InfraPoint3>();
            foreach (var p in planLoop)
            {
                double z = ResolveNearestBoundaryZ(p, model.Breaklines);
                result.Add(new InfraPoint3(p.X, p.Y, z));
            }
            return result;
        }

        /// <summary>
        /// Scans every segment of every boundary-role primitive, including the closing segment of
        /// closed ones. Z is interpolated at the closest point using the segment parameter t; for
        /// example, t 0.25 on a segment from Z 100 to 102 gives 100.5. Ties keep the first segment
        /// found, and with no usable primitive the point's own Z is returned.
        /// </summary>
        private static double ResolveNearestBoundaryZ(InfraPoint3 p, IList<FormationPrimitive> primitives)
        {
            double best = double.MaxValue;
            double bestZ = p.Z;
            if (primitives == null) return bestZ;
            foreach (var prim in primitives)
            {
                if (prim == null || prim.Points == null || prim.Points.Count < 2) continue;
                if (!IsBoundarySourceRole(prim.Role)) continue;
                int n = prim.Closed ? prim.Points.Count : prim.Points.Count - 1;
                for (int i = 0; i < n; i++)
                {
                    var a = prim.Points[i];
                    var b = prim.Points[(i + 1) % prim.Points.Count];
                    double t;
                    double d = FormationGeometryService.DistancePointToSegment2D(p, a, b, out t);
                    if (d < best)
                    {
                        best = d;
                        bestZ = a.Z + (b.Z - a.Z) * t;
                    }
                }
            }
            return bestZ;
        }

        /// <summary>
        /// Pit bottom rings, step links and cross links are excluded. Boundary elevations therefore
        /// come from trench bottom edges, bend patches and pit top rings.
        /// </summary>
        private static bool IsBoundarySourceRole(FormationPrimitiveRole role)
        {
            return role == FormationPrimitiveRole.PipeLeftBottom
                || role == FormationPrimitiveRole.PipeRightBottom
                || role == FormationPrimitiveRole.BendJoin
                || role == FormationPrimitiveRole.ManholeTopRing
                || role == FormationPrimitiveRole.CommonTrenchBridge;
        }

        /// <summary>
        /// Draws one envelope and, unless previewing, builds its TIN. Order matters: the breaklines
        /// belonging to this loop, the formation boundary, one daylight link per boundary vertex,
        /// then the outer daylight loop built from the links' terrain ends. All these polylines
        /// become standard breaklines, and the daylight loop becomes the outer boundary. The first
        /// surface built also fills ExcavationSurfaceHandle.
        /// </summary>
        private void BuildEnvelopeSurface(ExcavationBuildRequest request, Transaction tr, BlockTableRecord ms, TinSurface terrain, IntegratedFormationModel model, List<InfraPoint3> formationBoundary, string key, int generation, ExcavationBuildOutput output)
        {
            var breaklines = new ObjectIdCollection();
            double xyTol = request.Project.Settings.Tolerance.XY;

            // Each envelope only receives formation geometry that belongs to that envelope.
            foreach (var prim in model.Breaklines)
            {
                if (prim == null || prim.Points == null || prim.Points.Count < 2) continue;
                if (!PrimitiveBelongsToLoop(prim, formationBoundary, xyTol)) continue;
                var role = GeneratedRoleFor(prim.Role);
                var layer = LayerFor(prim.Role);
                var id = AddPolyline3d(request.Database, tr, ms, ToPoint3d(prim.Points), prim.Closed, layer, request.Project.Id, role, generation, output);
                if (!id.IsNull) breaklines.Add(id);
            }

            var bottomLoop = AddPolyline3d(request.Database, tr, ms, ToPoint3d(formationBoundary), true, "1E1_INFRA_EXC_FORMATION_BOUNDARY", request.Project.Id, GeneratedObjectRole.FormationBoundary, generation, output);
            if (!bottomLoop.IsNull) breaklines.Add(bottomLoop);

            // Daylight links come from this envelope boundary only.
            var daylightSeedPoints = new List<Point3d>();
            for (int i = 0; i < formationBoundary.Count; i++)
            {
                var p = formationBoundary[i];
                // The link direction is the normalized sum of the two adjacent edge normals, so at
                // a corner it runs along the bisector.
                var outward = OutwardDirection(formationBoundary, i);
                var path = BuildDaylightPath(terrain, new Point3d(p.X, p.Y, p.Z), outward, request.Project.Settings, output.Warnings);
                if (path.Count == 0) path = new List<Point3d> { new Point3d(p.X, p.Y, p.Z) };
                // Exactly one seed is added per boundary vertex. BuildRobustDaylightBoundary
                // relies on the two lists having equal counts and falls back to the raw seeds
                // otherwise.
                daylightSeedPoints.Add(path[path.Count - 1]);
                // A path holding only the bottom point draws no link, since AddPolyline3d needs
                // two points. This happens when the terrain is missed there or the depth is within
                // tolerance.
                var link = AddPolyline3d(request.Database, tr, ms, path, false, "1E1_INFRA_EXC_LINK", request.Project.Id, GeneratedObjectRole.Link, generation, output);
                if (!link.IsNull) breaklines.Add(link);
            }

            var daylightLoop = BuildRobustDaylightBoundary(formationBoundary, daylightSeedPoints, terrain, request.Project.Settings, output.Warnings);
            // Without a daylight loop this envelope stops here. Its polylines already drawn
            // remain, but no surface is built.
            if (daylightLoop.Count < 3) { output.Warnings.Add(key + ": dış daylight sınırı üretilemedi."); return; }
            var daylight = AddPolyline3d(request.Database, tr, ms, daylightLoop, true, "1E1_INFRA_EXC_DAYLIGHT", request.Project.Id, GeneratedObjectRole.Daylight, generation, output);
            if (!daylight.IsNull) breaklines.Add(daylight);

            if (request.PreviewOnly) return;
            // The name is the settings prefix plus the key, made unique against existing surface
            // names.
            string surfaceName = UniqueSurfaceName(tr, request.Database, request.Project.Settings.SurfaceNamePrefix + "_" + key);
            var surfId = TinSurface.Create(request.Database, surfaceName);
            var surf = tr.GetObject(surfId, OpenMode.ForWrite, false) as TinSurface;
            if (surf == null) throw new InvalidOperationException("Nihai kazı TIN yüzeyi oluşturulamadı.");
            if (breaklines.Count > 0) surf.BreaklinesDefinition.AddStandardBreaklines(breaklines, 0.1, 0, 0, 0);
            if (!daylight.IsNull)
            {
                var boundaryIds = new ObjectIdCollection();
                boundaryIds.Add(daylight);
                surf.BoundariesDefinition.AddBoundaries(boundaryIds, 0.1, Autodesk.Civil.SurfaceBoundaryType.Outer, true);
            }
            // The rebuild runs after the breakline and boundary definitions are added, so the TIN
            // reflects both.
            surf.Rebuild();
            GeneratedObjectRegistry.Tag(request.Database, tr, surf, request.Project.Id, GeneratedObjectRole.ExcavationSurface, generation);
            AddGenerated(output, surf.ObjectId, GeneratedObjectRole.ExcavationSurface, generation);
            var handle = DbHandleUtils.ToHandleString(surf.ObjectId);
            output.ExcavationSurfaceHandles.Add(handle);
            if (string.IsNullOrWhiteSpace(output.ExcavationSurfaceHandle)) output.ExcavationSurfaceHandle = handle;
        }

        /// <summary>
        /// Unions the formation polygon with one quad per boundary edge, each spanning the
        /// formation edge to its daylight edge. It keeps the largest resulting loop, densifies it
        /// and re-reads Z from the terrain. Missing or mismatched inputs, an empty union or a
        /// too-short result return the raw seed points in boundary order instead.
        /// </summary>
        private List<Point3d> BuildRobustDaylightBoundary(IList<InfraPoint3> formationBoundary, IList<Point3d> daylightSeedPoints, TinSurface terrain, ExcavationSettings settings, List<string> warnings)
        {
            var fallback = new List<Point3d>();
            if (daylightSeedPoints != null) fallback.AddRange(daylightSeedPoints);
            if (formationBoundary == null || daylightSeedPoints == null || formationBoundary.Count < 3 || daylightSeedPoints.Count != formationBoundary.Count) return fallback;

            // Do not trace the outer loop as formation→daylight→next formation edges.
            // Consecutive daylight samples can make the outward normals cross or create self-touching loops.
            // Instead, convert each sampled formation edge + sampled daylight edge into a small quadrilateral
            // and let the 2D union service calculate the external contour of all those faces.
            var faces = new List<FormationFootprint>();
            faces.Add(new FormationFootprint { Role = FormationPrimitiveRole.FormationBoundary, Boundary = new List<InfraPoint3>(formationBoundary) });
            for (int i = 0; i < formationBoundary.Count; i++)
            {
                int j = (i + 1) % formationBoundary.Count;
                var fa = formationBoundary[i];
                var fb = formationBoundary[j];
                var da = daylightSeedPoints[i];
                var db = daylightSeedPoints[j];
                var quad = new List<InfraPoint3>
                {
                    fa,
                    fb,
                    new InfraPoint3(db.X, db.Y, db.Z),
                    new InfraPoint3(da.X, da.Y, da.Z)
                };
                // Quads with an area at or below the squared polygon tolerance are skipped as
                // degenerate; for example, a 0.001 tolerance gives 1e-6.
                if (Math.Abs(FormationGeometryService.SignedArea(quad)) <= settings.Tolerance.Polygon * settings.Tolerance.Polygon) continue;
                faces.Add(new FormationFootprint { Role = FormationPrimitiveRole.DaylightBoundary, Boundary = quad });
            }

            var loops = _unionService.Union(faces, settings.Tolerance.Polygon, warnings);
            if (loops == null || loops.Count == 0) return fallback;

            // Keep the largest absolute-area loop to avoid choosing a tiny face-overlap island as final boundary.
            List<InfraPoint3> best = null;
            double bestArea = 0.0;
            foreach (var loop in loops)
            {
                double a = Math.Abs(FormationGeometryService.SignedArea(loop));
                if (best == null || a > bestArea)
                {
                    best = loop;
                    bestArea = a;
                }
            }
            if (best == null || best.Count < 3) return fallback;

            var dense = FormationGeometryService.DensifyClosed(best, Math.Max(0.25, settings.SamplingInterval));
            var result = new List<Point3d>();
            foreach (var p in dense)
            {
                double z;
                try
                {
                    // Union does not preserve the intermediate sampled daylight Z values. Recover terrain elevation
                    // for the already-unioned outer boundary, so the nihai kazı yüzeyi yine arazi kotuna bağlanır.
                    z = terrain.FindElevationAtXY(p.X, p.Y);
                }
                catch
                {
                    // A point off the terrain takes the Z of the nearest seed in plan.
                    z = NearestSeedZ(p, daylightSeedPoints);
                }
                result.Add(new Point3d(p.X, p.Y, z));
            }
            return result.Count >= 3 ? result : fallback;
        }

        /// <summary>
        /// Compares squared plan distances, which keeps the same order without square roots. Ties
        /// keep the first seed, and with null or no seeds the point's own Z is returned.
        /// </summary>
        private static double NearestSeedZ(InfraPoint3 p, IList<Point3d> seeds)
        {
            double best = double.MaxValue;
            double z = p.Z;
            if (seeds == null) return z;
            foreach (var s in seeds)
            {
                double dx = s.X - p.X, dy = s.Y - p.Y;
                double d = dx * dx + dy * dy;
                if (d < best)
                {
                    best = d;
                    z = s.Z;
                }
            }
            return z;
        }
        private static bool PrimitiveBelongsToLoop(FormationPrimitive prim, IList<InfraPoint3> loop, double tol)
        {
            // A primitive belongs to this envelope when its centroid or first point lies inside the loop,
            // or its first point lies on the loop boundary within tolerance.
            var c = FormationGeometryService.Centroid(prim.Points);
            if (FormationGeometryService.PointInPolygon(c, loop)) return true;
            if (prim.Points.Count > 0)
            {
                var p0 = prim.Points[0];
                if (FormationGeometryService.PointInPolygon(p0, loop)) return true;
                for (int j = 0; j < loop.Count; j++)
                {
                    double t;
                    double d = FormationGeometryService.DistancePointToSegment2D(p0, loop[j], loop[(j + 1) % loop.Count], out t);
                    // The boundary band is at least 0.010, or five times the XY tolerance when
                    // that is larger; tolerance 0.005 gives 0.025.
                    if (d <= Math.Max(0.010, tol * 5.0)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Top rings and step links share ManholeStep. Pipe bottoms, cross links and bend joins all
        /// fall to TrenchBottom.
        /// </summary>
        private static GeneratedObjectRole GeneratedRoleFor(FormationPrimitiveRole role)
        {
            switch (role)
            {
                case FormationPrimitiveRole.ManholeBottomRing: return GeneratedObjectRole.ManholeBottom;
                case FormationPrimitiveRole.ManholeTopRing:
                case FormationPrimitiveRole.ManholeStepLink: return GeneratedObjectRole.ManholeStep;
                case FormationPrimitiveRole.CommonTrenchBridge: return GeneratedObjectRole.CommonTrenchBridge;
                case FormationPrimitiveRole.FormationBoundary: return GeneratedObjectRole.FormationBoundary;
                default: return GeneratedObjectRole.TrenchBottom;
            }
        }

        /// <summary>
        /// Manhole primitives go to the manhole layer, bridges to the common layer, and everything
        /// else to the bottom layer. These names must match those created in EnsureLayers.
        /// </summary>
        private static string LayerFor(FormationPrimitiveRole role)
        {
            switch (role)
            {
                case FormationPrimitiveRole.ManholeTopRing:
                case FormationPrimitiveRole.ManholeBottomRing:
                case FormationPrimitiveRole.ManholeStepLink: return "1E1_INFRA_EXC_MANHOLE";
                case FormationPrimitiveRole.CommonTrenchBridge: return "1E1_INFRA_EXC_COMMON";
                case FormationPrimitiveRole.BendJoin: return "1E1_INFRA_EXC_BOTTOM";
                default: return "1E1_INFRA_EXC_BOTTOM";
            }
        }

        /// <summary>
        /// Orientation comes from the sign of the whole ring's area, positive meaning
        /// counter-clockwise, and is computed again on each call. If the two edge normals cancel,
        /// as at a spike that doubles back, the next edge's normal is used, then the previous
        /// one's. A fully degenerate spot defaults to +X.
        /// </summary>
        private static Vector3d OutwardDirection(IList<InfraPoint3> ring, int i)
        {
            int n = ring.Count;
            var prev = ring[(i - 1 + n) % n];
            var cur = ring[i];
            var next = ring[(i + 1) % n];
            bool wasCcw = FormationGeometryService.SignedArea(ring) > 0.0;
            var e1 = EdgeOutward(prev, cur, wasCcw);
            var e2 = EdgeOutward(cur, next, wasCcw);
            var v = e1 + e2;
            if (v.Length <= 1e-9) v = e2.Length > 1e-9 ? e2 : e1;
            if (v.Length <= 1e-9) return Vector3d.XAxis;
            return v.GetNormal();
        }

        /// <summary>
        /// For a counter-clockwise ring the right-hand normal (dy, -dx) points outward. For
        /// example, the bottom edge (0,0)-&gt;(1,0) gives (0,-1), away from the interior. Clockwise
        /// rings use the left-hand normal, and zero-length edges return a zero vector.
        /// </summary>
        private static Vector3d EdgeOutward(InfraPoint3 a, InfraPoint3 b, bool ccw)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            var n = ccw ? new Vector3d(dy, -dx, 0.0) : new Vector3d(-dy, dx, 0.0);
            if (n.Length <= 1e-9) return new Vector3d(0, 0, 0);
            return n.GetNormal();
        }

        /// <summary>
        /// Walks outward from a formation point along the cut or fill grade, looking for the sign
        /// change of terrain minus grade up to MaximumDaylightDistance. The bracketing step is then
        /// refined by bisection. The path is the bottom point, then any bench corners before the
        /// hit (cut only), then the hit point at terrain elevation. Without a crossing, the hit is
        /// placed at the maximum distance and a warning is added.
        /// </summary>
        private static List<Point3d> BuildDaylightPath(TinSurface terrain, Point3d bottom, Vector3d outward, ExcavationSettings settings, List<string> warnings)
        {
            var path = new List<Point3d> { bottom };
            outward = new Vector3d(outward.X, outward.Y, 0.0);
            if (outward.Length <= 1e-9) return path;
            outward = outward.GetNormal();
            double terrainZ;
            try { terrainZ = terrain.FindElevationAtXY(bottom.X, bottom.Y); }
            catch { warnings.Add("Formation dış sınırının bir noktası arazi yüzeyi dışında kaldı."); return path; }
            // Positive depth means the terrain is above the formation, so this is cut and the
            // grade rises outward. Negative depth is fill, where the grade falls. Within elevation
            // tolerance of the terrain, no slope is drawn.
            double depth = terrainZ - bottom.Z;
            if (Math.Abs(depth) <= settings.Tolerance.Elevation) return path;
            bool cut = depth > 0.0;
            double hPerV = cut ? settings.CutSlope.HorizontalPerVertical : settings.FillSlope.HorizontalPerVertical;
            // hPerV is horizontal run per unit of rise; 1.5 means 1.5 units outward per unit up.
            // It is clamped to at least 0.01.
            hPerV = Math.Max(0.01, hPerV);
            // The step is clamped between 0.2 and 1.0; SamplingInterval 2.0 gives 1.0 and 0.1
            // gives 0.2.
            double step = Math.Max(0.2, Math.Min(1.0, settings.SamplingInterval));
            double prev = 0.0;
            double prevF = depth;
            double hitD = double.NaN;
            for (double d = step; d <= settings.MaximumDaylightDistance + 1e-9; d += step)
            {
                double grade = GradeZ(bottom.Z, d, cut, hPerV, settings.Bench);
                double terr;
                try { terr = terrain.FindElevationAtXY(bottom.X + outward.X * d, bottom.Y + outward.Y * d); }
                catch { continue; }
                double f = terr - grade;
                if ((prevF > 0 && f <= 0) || (prevF < 0 && f >= 0))
                {
                    double a = prev, b = d;
                    // 28 halvings shrink a bracket of 1.0 to about 4e-9.
                    for (int iter = 0; iter < 28; iter++)
                    {
                        double m = 0.5 * (a + b);
                        double gm = GradeZ(bottom.Z, m, cut, hPerV, settings.Bench);
                        double terrm;
                        try { terrm = terrain.FindElevationAtXY(bottom.X + outward.X * m, bottom.Y + outward.Y * m); }
                        catch { terrm = gm; }
                        double fm = terrm - gm;
                        if ((prevF > 0 && fm > 0) || (prevF < 0 && fm < 0)) a = m; else b = m;
                    }
                    hitD = 0.5 * (a + b);
                    break;
                }
                prev = d;
                prevF = f;
            }
            if (double.IsNaN(hitD))
            {
                hitD = settings.MaximumDaylightDistance;
                warnings.Add("Bir nihai kazı şevi " + settings.MaximumDaylightDistance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m içinde araziyle kesişmedi.");
            }

            // Bench corners are only added in cut, and only those strictly between the bottom and
            // the hit distance.
            if (cut && settings.Bench != null && settings.Bench.Enabled)
            {
                foreach (var dBench in BenchCornerDistances(hitD, hPerV, settings.Bench))
                {
                    if (dBench <= 1e-8 || dBench >= hitD - 1e-8) continue;
                    path.Add(new Point3d(bottom.X + outward.X * dBench, bottom.Y + outward.Y * dBench, GradeZ(bottom.Z, dBench, true, hPerV, settings.Bench)));
                }
            }

            double x = bottom.X + outward.X * hitD;
            double y = bottom.Y + outward.Y * hitD;
            double z;
            try { z = terrain.FindElevationAtXY(x, y); }
            catch { z = GradeZ(bottom.Z, hitD, cut, hPerV, settings.Bench); }
            path.Add(new Point3d(x, y, z));
            return path;
        }

        /// <summary>
        /// Returns the slope elevation at a horizontal distance from the formation. Without
        /// benches, or in fill, it is linear: 3.0 at hPerV 1.5 gives +2.0 in cut and -2.0 in fill.
        /// With cut benches (start 2.0, interval 3.0, width 1.0, hPerV 1.0), the slope climbs to
        /// +2.0 at distance 2 and runs flat to 3. It then climbs to +5.0 at 6, so distance 2.5
        /// gives +2.0 and 4.0 gives +3.0.
        /// </summary>
        private static double GradeZ(double bottomZ, double horizontalDistance, bool cut, double hPerV, BenchDefinition bench)
        {
            if (!cut || bench == null || !bench.Enabled || bench.Width <= 1e-9 || bench.VerticalInterval <= 1e-9)
            {
                double v = horizontalDistance / hPerV;
                return bottomZ + (cut ? v : -v);
            }
            double remaining = horizontalDistance;
            double dropped = 0.0;
            double currentBench = Math.Max(0.0, bench.StartDepth);
            if (currentBench <= 1e-9) currentBench = bench.VerticalInterval;
            // The loop is capped at 1000 benches. Beyond that, the remaining distance continues on
            // plain slope.
            for (int guard = 0; guard < 1000; guard++)
            {
                double slopeToNextBench = Math.Max(0.0, currentBench - dropped) * hPerV;
                if (remaining <= slopeToNextBench) return bottomZ + dropped + remaining / hPerV;
                remaining -= slopeToNextBench;
                dropped = currentBench;
                if (remaining <= bench.Width) return bottomZ + dropped;
                remaining -= bench.Width;
                currentBench += bench.VerticalInterval;
            }
            return bottomZ + dropped + remaining / hPerV;
        }

        /// <summary>
        /// Lists the horizontal distance of each bench's near (outer) and far (inner) edge that
        /// lies below the hit distance. Bench k sits at depth start + k·interval, reached after
        /// depth·hPerV of slope plus k earlier bench widths. With start 2.0, interval 3.0, width
        /// 1.0 and hPerV 1.0, this gives 2 and 3, then 6 and 7, matching GradeZ. At most 100
        /// benches are listed.
        /// </summary>
        private static IEnumerable<double> BenchCornerDistances(double hit, double hPerV, BenchDefinition bench)
        {
            var list = new List<double>();
            if (bench == null || !bench.Enabled || bench.Width <= 1e-9 || bench.VerticalInterval <= 1e-9) return list;
            // As in GradeZ, a zero or negative StartDepth puts the first bench at one
            // VerticalInterval; keep them consistent when changing either.
            double start = bench.StartDepth > 1e-9 ? bench.StartDepth : bench.VerticalInterval;
            for (int k = 0; k < 100; k++)
            {
                double depth = start + k * bench.VerticalInterval;
                double outer = depth * hPerV + k * bench.Width;
                double inner = outer + bench.Width;
                if (outer >= hit) break;
                list.Add(outer);
                if (inner < hit) list.Add(inner);
            }
            return list;
        }

        /// <summary>
        /// Returns the first end index the strips have in common. Vertex indices are only compared
        /// between strips of the same line, which both callers ensure.
        /// </summary>
        private static bool TrySharedVertex(PipeFormationStrip a, PipeFormationStrip b, out int vertex)
        {
            vertex = -1;
            int[] av = { a.StartVertexIndex, a.EndVertexIndex };
            int[] bv = { b.StartVertexIndex, b.EndVertexIndex };
            for (int i = 0; i < av.Length; i++)
                for (int j = 0; j < bv.Length; j++)
                    if (av[i] == bv[j]) { vertex = av[i]; return true; }
            return false;
        }

        /// <summary>
        /// When a strip starts and ends at the same index, the start sample is returned.
        /// </summary>
        private static FormationSectionSample SampleAtVertex(PipeFormationStrip strip, int vertex)
        {
            if (strip == null || strip.Samples.Count == 0) return null;
            if (strip.StartVertexIndex == vertex) return strip.Samples[0];
            if (strip.EndVertexIndex == vertex) return strip.Samples[strip.Samples.Count - 1];
            return null;
        }

        /// <summary>
        /// Averages left and right bottom Z at the vertex for each strip on the line and keeps the
        /// lowest. For example, strips at 100.10/100.20 and 99.90/100.00 give 99.95.
        /// </summary>
        private static bool TryPipeFormationElevation(IList<PipeFormationStrip> strips, string hatHandle, int vertexIndex, out double z)
        {
            z = 0.0;
            bool has = false;
            double best = double.MaxValue;
            foreach (var strip in strips)
            {
                if (!string.Equals(strip.HatHandle, hatHandle, StringComparison.OrdinalIgnoreCase)) continue;
                var sample = SampleAtVertex(strip, vertexIndex);
                if (sample == null) continue;
                double local = (sample.LeftBottom.Z + sample.RightBottom.Z) * 0.5;
                if (!has || local < best)
                {
                    best = local;
                    has = true;
                }
            }
            if (has) z = best;
            return has;
        }

        /// <summary>
        /// Numbers are zero-padded. The envelope suffix appears only from the second loop on, so a
        /// single-loop group keeps the short key.
        /// </summary>
        private static string BuildSurfaceKey(ExcavationWorkGroup group, int groupSeq, int envelopeSeq)
        {
            string k = group.IsCommon ? "ORTAK" : "HAT";
            k += "_" + groupSeq.ToString("000", System.Globalization.CultureInfo.InvariantCulture);
            if (envelopeSeq > 1) k += "_B" + envelopeSeq.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            return k;
        }

        private static List<Point3d> ToPoint3d(IList<InfraPoint3> pts)
        {
            var list = new List<Point3d>();
            if (pts == null) return list;
            foreach (var p in pts) list.Add(new Point3d(p.X, p.Y, p.Z));
            return list;
        }

        /// <summary>
        /// Every drawn polyline passes through here. Fewer than two points returns a null id and
        /// draws nothing. Otherwise the polyline is appended to model space and registered with the
        /// transaction, then tagged with project, role and generation so RemoveGenerated can find
        /// it, and finally listed in the output.
        /// </summary>
        private static ObjectId AddPolyline3d(Database db, Transaction tr, BlockTableRecord ms, IList<Point3d> pts, bool closed, string layer, Guid projectId, GeneratedObjectRole role, int generation, ExcavationBuildOutput output)
        {
            if (pts == null || pts.Count < 2) return ObjectId.Null;
            var col = new Point3dCollection();
            foreach (var p in pts) col.Add(p);
            var pl = new Polyline3d(Poly3dType.SimplePoly, col, closed);
            pl.SetDatabaseDefaults();
            pl.Layer = layer;
            ms.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            GeneratedObjectRegistry.Tag(db, tr, pl, projectId, role, generation);
            AddGenerated(output, pl.ObjectId, role, generation);
            return pl.ObjectId;
        }

        private static void AddGenerated(ExcavationBuildOutput output, ObjectId id, GeneratedObjectRole role, int generation)
        {
            if (id.IsNull) return;
            output.Generated.Objects.Add(new GeneratedObjectRef { ProjectId = output.ProjectId, Handle = DbHandleUtils.ToHandleString(id), Role = role, Generation = generation });
        }

        private static void EnsureLayers(Transaction tr, Database db)
        {
            EnsureLayer(tr, db, "1E1_INFRA_EXC_BOTTOM", 2);
            EnsureLayer(tr, db, "1E1_INFRA_EXC_MANHOLE", 2);
            EnsureLayer(tr, db, "1E1_INFRA_EXC_COMMON", 6);
            EnsureLayer(tr, db, "1E1_INFRA_EXC_FORMATION_BOUNDARY", 3);
            EnsureLayer(tr, db, "1E1_INFRA_EXC_BENCH", 3);
            EnsureLayer(tr, db, "1E1_INFRA_EXC_DAYLIGHT", 1);
            EnsureLayer(tr, db, "1E1_INFRA_EXC_LINK", 8);
        }

        /// <summary>
        /// An existing layer is only turned on and thawed, keeping its colour. A new layer gets the
        /// given ACI colour.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null) return;
            if (lt.Has(name))
            {
                var rec = tr.GetObject(lt[name], OpenMode.ForWrite, false) as LayerTableRecord;
                if (rec != null)
                {
                    rec.IsOff = false;
                    rec.IsFrozen = false;
                }
                return;
            }
            lt.UpgradeOpen();
            var layer = new LayerTableRecord { Name = name };
            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            lt.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }

        /// <summary>
        /// Collects the names of all surfaces in the active document, compared case-insensitively
        /// under the current culture. It then tries the base name, then _2, _3 and so on up to
        /// _9999, and finally a time-of-day suffix. A blank request uses a fixed default base name.
        /// </summary>
        private static string UniqueSurfaceName(Transaction tr, Database db, string requested)
        {
            string baseName = string.IsNullOrWhiteSpace(requested) ? "1E1_ALTYAPI_KAZI" : requested.Trim();
            var used = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            var doc = CivilApplication.ActiveDocument;
            if (doc != null)
            {
                foreach (ObjectId sid in doc.GetSurfaceIds())
                {
                    var s = tr.GetObject(sid, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Surface;
                    if (s != null) used.Add(s.Name);
                }
            }
            if (!used.Contains(baseName)) return baseName;
            for (int i = 2; i < 10000; i++)
            {
                var candidate = baseName + "_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!used.Contains(candidate)) return candidate;
            }
            return baseName + "_" + DateTime.Now.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks the request and its database, project and network for null, and requires a
        /// terrain id. It runs before anything else in Build.
        /// </summary>
        private static void Validate(ExcavationBuildRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.Database == null) throw new ArgumentNullException(nameof(request.Database));
            if (request.Project == null) throw new ArgumentNullException(nameof(request.Project));
            if (request.Network == null) throw new ArgumentNullException(nameof(request.Network));
            if (request.TerrainSurfaceId.IsNull) throw new InvalidOperationException("Hedef arazi yüzeyi seçilmedi.");
        }
    }
}
