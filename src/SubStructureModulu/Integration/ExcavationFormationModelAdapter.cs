/*
 * Collects excavation boundaries that were generated earlier as tagged Civil 3D feature lines and
 * turns them into ExcavationSourceFeatureLine records. ReadSources first gathers feature lines
 * whose tag has the phase-1 project id, a bottom or working role and a source handle. It then
 * groups them by normalized kind and handle and takes the working boundary of each group, falling
 * back to its bottom boundary. Slope comes from the formation type store, either by type id or
 * through pipe and manhole maps built from an infrastructure snapshot. Influence distance comes
 * from the height difference to an optional target TIN surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.KaziModelleyici.Core;
using _valmeTia.KaziModelleyici.Geometry;
using _valmeTia.SubStructureModulu.Civil3D;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Persistence;

namespace _valmeTia.SubStructureModulu.Integration
{
    internal sealed class ExcavationFormationModelAdapter
    {
        public List<ExcavationSourceFeatureLine> ReadSources(Database db, ObjectId targetSurfaceId, double maxDaylightDistance)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            // A zero or negative limit falls back to 100 drawing units.
            if (maxDaylightDistance <= 0) maxDaylightDistance = 100;

            var store = ExcavationFormationTypeRepository.Load(db);
            Domain.InfrastructureNetworkSnapshot snapshot = null;
            // If the snapshot cannot be built it stays null, the three maps come back empty, and
            // slopes can then only be found by type id or default to 1.0.
            try { snapshot = new Application.InfrastructureSnapshotBuilder().Build(db); } catch { }
            var pipeTypeByHandle = BuildPipeTypeMap(snapshot);
            var manholeBlockByHandle = BuildManholeBlockMap(snapshot);
            var corridorSlopeByHat = BuildCorridorSlopeMap(snapshot, store);

            var tagged = new List<TaggedFeature>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                if (ms == null) return new List<ExcavationSourceFeatureLine>();
                foreach (ObjectId id in ms)
                {
                    var fl = tr.GetObject(id, OpenMode.ForRead) as FeatureLine;
                    if (fl == null) continue;
                    GeneratedObjectTagData tag;
                    if (!GeneratedObjectRegistry.TryReadTag(fl, out tag)) continue;
                    if (tag.ProjectId != ExcavationFormationGenerationIdentity.Phase1ProjectId) continue;
                    if (!IsFormationRole(tag.Role)) continue;
                    if (string.IsNullOrWhiteSpace(tag.SourceHandle)) continue;
                    tagged.Add(new TaggedFeature { Id = id, Tag = tag });
                }
                tr.Commit();
            }

            // The key joins the normalized kind and the trimmed, upper-cased handle, for example
            // "PIPE|1A2B". Tags reading " 1a2b" and "1A2B" therefore land in one group.
            var grouped = tagged.GroupBy(x => NormalizeKind(x.Tag.SourceKind) + "|" + (x.Tag.SourceHandle ?? string.Empty).Trim().ToUpperInvariant());
            var result = new List<ExcavationSourceFeatureLine>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // With a null surface id, or an id that is not a TinSurface, no elevation lookup
                // is possible and every influence uses the fallback distance.
                var target = targetSurfaceId.IsNull ? null : tr.GetObject(targetSurfaceId, OpenMode.ForRead) as TinSurface;
                // Resolved once here and invoked for each vertex in EstimateInfluence; it stays
                // null if no public FindElevationAtXY(double, double) exists, which also forces
                // the fallback.
                var findElevation = target == null ? null : target.GetType().GetMethod("FindElevationAtXY", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(double), typeof(double) }, null);
                var snapshotter = new FeatureLineSnapshotService();

                foreach (var g in grouped)
                {
                    // A working role wins over a bottom role; corridor boundaries count as working
                    // and have no bottom role, so a corridor group never falls back.
                    var selected = g.FirstOrDefault(x => IsWorkingRole(x.Tag.Role)) ?? g.FirstOrDefault(x => IsBottomRole(x.Tag.Role));
                    if (selected == null) continue;

                    // Çalışma sınırı okunamazsa aynı gruptaki taban sınırı kullanılır.
                    var preferWorkingBoundary = IsWorkingRole(selected.Tag.Role);
                    ExcavationSourceFeatureLine src = null;
                    try { src = snapshotter.Read(tr, selected.Id); }
                    catch { src = null; }

                    // The fallback applies only when a working boundary was chosen and could not
                    // be read as at least three vertices.
                    if ((src == null || src.Vertices == null || src.Vertices.Count < 3) && preferWorkingBoundary)
                    {
                        var companionBottom = g.FirstOrDefault(x => IsBottomRole(x.Tag.Role));
                        if (companionBottom != null)
                        {
                            try
                            {
                                src = snapshotter.Read(tr, companionBottom.Id);
                                preferWorkingBoundary = false;
                                selected = companionBottom;
                            }
                            catch { src = null; }
                        }
                    }

                    if (src == null || src.Vertices == null || src.Vertices.Count < 3) continue;

                    // The role reflects the line that was finally read, so a group that fell back
                    // is reported as Bottom.
                    src.Role = preferWorkingBoundary ? ExcavationInputRole.WorkingBoundary : ExcavationInputRole.Bottom;
                    src.Closed = true;
                    src.SourceKind = NormalizeKind(selected.Tag.SourceKind);
                    src.SourceHandle = (selected.Tag.SourceHandle ?? string.Empty).Trim();
                    src.ExcavationTypeId = selected.Tag.ExcavationTypeId;
                    // Priority ranks corridors 300, manholes 200 and everything else, which
                    // NormalizeKind has turned into PIPE, 100.
                    src.SourcePriority = string.Equals(src.SourceKind, "CORRIDOR", StringComparison.OrdinalIgnoreCase) ? 300 : string.Equals(src.SourceKind, "MANHOLE", StringComparison.OrdinalIgnoreCase) ? 200 : 100;
                    src.IsExplicitWorkingBoundary = true;
                    src.SlopeHorizontalPerVertical = ResolveSlope(store, src.SourceKind, selected.Tag.ExcavationTypeId, src.SourceHandle, pipeTypeByHandle, manholeBlockByHandle, corridorSlopeByHat);
                    src.EstimatedInfluenceDistance = EstimateInfluence(src, target, findElevation, src.SlopeHorizontalPerVertical, maxDaylightDistance);
                    result.Add(src);
                }

                tr.Commit();
            }

            // Sorting by kind and then by handle, both case-insensitive, gives a stable output
            // order independent of model-space order.
            result.Sort(delegate(ExcavationSourceFeatureLine a, ExcavationSourceFeatureLine b)
            {
                var c = string.Compare(a.SourceKind, b.SourceKind, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                return string.Compare(a.SourceHandle, b.SourceHandle, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        private sealed class TaggedFeature
        {
            public ObjectId Id;
            public GeneratedObjectTagData Tag;
        }

        /// <summary>
        /// Only these roles pass the model-space filter; other generated feature lines are ignored.
        /// </summary>
        private static bool IsFormationRole(GeneratedObjectRole r) { return IsBottomRole(r) || IsWorkingRole(r); }
        private static bool IsBottomRole(GeneratedObjectRole r){return r == GeneratedObjectRole.PipeExcavationBottom || r == GeneratedObjectRole.ManholeExcavationBottom;}
        private static bool IsWorkingRole(GeneratedObjectRole r){return r == GeneratedObjectRole.PipeExcavationWorking || r == GeneratedObjectRole.ManholeExcavationWorking || r == GeneratedObjectRole.CorridorExcavationBoundary;}
        /// <summary>
        /// Any kind other than CORRIDOR or MANHOLE, including null or empty, is treated as PIPE.
        /// </summary>
        private static string NormalizeKind(string kind)
        {
            if (string.Equals(kind, "CORRIDOR", StringComparison.OrdinalIgnoreCase)) return "CORRIDOR";
            return string.Equals(kind, "MANHOLE", StringComparison.OrdinalIgnoreCase) ? "MANHOLE" : "PIPE";
        }

        /// <summary>
        /// Corridor slopes come only from the per-hat map and ignore the type id. Manholes and
        /// pipes first take the last store entry whose Id equals the tag's type id, so a later
        /// duplicate id wins. Otherwise they look up the handle's block name or pipe type in the
        /// snapshot maps. A missing type or a slope that is not positive yields 1.0.
        /// </summary>
        private static double ResolveSlope(ExcavationFormationTypeStore store, string kind, Guid? typeId, string sourceHandle, IDictionary<string, string> pipeTypeByHandle, IDictionary<string, string> manholeBlockByHandle, IDictionary<string, double> corridorSlopeByHat)
        {
            if (string.Equals(kind, "CORRIDOR", StringComparison.OrdinalIgnoreCase))
            {
                var hatHandle = BaseCorridorHatHandle(sourceHandle);
                double slope;
                if (corridorSlopeByHat != null && !string.IsNullOrWhiteSpace(hatHandle) && corridorSlopeByHat.TryGetValue(hatHandle, out slope) && slope > 0)
                    return slope;
                return 1.0;
            }

            if (store == null) return 1.0;
            if (string.Equals(kind, "MANHOLE", StringComparison.OrdinalIgnoreCase))
            {
                var t = typeId.HasValue && store.ManholeTypes != null
                    ? store.ManholeTypes.LastOrDefault(x => x != null && x.Id == typeId.Value)
                    : null;
                if (t == null && manholeBlockByHandle != null && !string.IsNullOrWhiteSpace(sourceHandle))
                {
                    string blockName;
                    if (manholeBlockByHandle.TryGetValue(sourceHandle, out blockName))
                        t = store.FindManhole(blockName);
                }
                return t != null && t.SlopeHorizontalPerVertical > 0 ? t.SlopeHorizontalPerVertical : 1.0;
            }

            var p = typeId.HasValue && store.PipeTypes != null
                ? store.PipeTypes.LastOrDefault(x => x != null && x.Id == typeId.Value)
                : null;
            if (p == null && pipeTypeByHandle != null && !string.IsNullOrWhiteSpace(sourceHandle))
            {
                string pipeType;
                if (pipeTypeByHandle.TryGetValue(sourceHandle, out pipeType))
                    p = store.FindPipe(pipeType);
            }
            return p != null && p.SlopeHorizontalPerVertical > 0 ? p.SlopeHorizontalPerVertical : 1.0;
        }

        /// <summary>
        /// Maps pipe handle to pipe type case-insensitively; a later pipe with the same handle
        /// overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> BuildPipeTypeMap(InfrastructureNetworkSnapshot snapshot)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (snapshot == null || snapshot.Pipes == null) return map;
            foreach (var pipe in snapshot.Pipes)
            {
                if (pipe == null || string.IsNullOrWhiteSpace(pipe.PipeHandle) || string.IsNullOrWhiteSpace(pipe.PipeType))
                    continue;
                map[pipe.PipeHandle] = pipe.PipeType;
            }
            return map;
        }

        /// <summary>
        /// Maps manhole handle to block name across all hats; nodes lacking either value are
        /// skipped.
        /// </summary>
        private static Dictionary<string, string> BuildManholeBlockMap(InfrastructureNetworkSnapshot snapshot)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (snapshot == null || snapshot.Hats == null) return map;
            foreach (var hat in snapshot.Hats)
            {
                if (hat == null || hat.Nodes == null) continue;
                foreach (var node in hat.Nodes)
                {
                    if (node == null || string.IsNullOrWhiteSpace(node.ManholeHandle)) continue;
                    if (string.IsNullOrWhiteSpace(node.ManholeBlockName)) continue;
                    map[node.ManholeHandle] = node.ManholeBlockName;
                }
            }
            return map;
        }

        /// <summary>
        /// Each hat gets the steepest slope among its pipe types and manhole blocks. For example,
        /// pipes at 0.5 and 1.0 and a manhole at 1.5 give 1.5. A hat with no matching types gets
        /// 1.0.
        /// </summary>
        private static Dictionary<string, double> BuildCorridorSlopeMap(InfrastructureNetworkSnapshot snapshot, ExcavationFormationTypeStore store)
        {
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (snapshot == null || store == null || snapshot.Hats == null) return map;
            foreach (var hat in snapshot.Hats)
            {
                if (hat == null || string.IsNullOrWhiteSpace(hat.HatHandle)) continue;
                double localMax = 0;
                if (snapshot.Pipes != null)
                {
                    foreach (var pipe in snapshot.Pipes)
                    {
                        if (pipe == null || !string.Equals(pipe.HatHandle, hat.HatHandle, StringComparison.OrdinalIgnoreCase)) continue;
                        var t = store.FindPipe(pipe.PipeType);
                        if (t != null && t.SlopeHorizontalPerVertical > localMax) localMax = t.SlopeHorizontalPerVertical;
                    }
                }
                if (hat.Nodes != null)
                {
                    foreach (var node in hat.Nodes)
                    {
                        if (node == null || string.IsNullOrWhiteSpace(node.ManholeBlockName)) continue;
                        var t = store.FindManhole(node.ManholeBlockName);
                        if (t != null && t.SlopeHorizontalPerVertical > localMax) localMax = t.SlopeHorizontalPerVertical;
                    }
                }
                map[hat.HatHandle.Trim()] = localMax > 0 ? localMax : 1.0;
            }
            return map;
        }

        /// <summary>
        /// A corridor handle such as "H1|P2" is cut to its hat part "H1". A separator at index 0,
        /// as in "|X", leaves the handle whole.
        /// </summary>
        private static string BaseCorridorHatHandle(string sourceHandle)
        {
            if (string.IsNullOrWhiteSpace(sourceHandle)) return string.Empty;
            var handle = sourceHandle.Trim();
            var pipeSeparator = handle.IndexOf('|');
            return pipeSeparator > 0 ? handle.Substring(0, pipeSeparator) : handle;
        }

        /// <summary>
        /// For each vertex the horizontal reach is |surface Z − vertex Z| × hv, with hv floored at
        /// 0.000001, and the largest reach is kept. Vertices whose lookup fails or gives NaN or
        /// infinity are skipped.
        /// </summary>
        private static double EstimateInfluence(ExcavationSourceFeatureLine src, TinSurface surface, MethodInfo findElevation, double hv, double maxDistance)
        {
            double d = 0;
            if (surface != null && findElevation != null && src.Vertices != null)
            {
                foreach (var p in src.Vertices)
                {
                    try
                    {
                        var result = findElevation.Invoke(surface, new object[] { p.X, p.Y });
                        if (result == null) continue;
                        var z = Convert.ToDouble(result);
                        if (double.IsNaN(z) || double.IsInfinity(z)) continue;
                        d = Math.Max(d, Math.Abs(z - p.Z) * Math.Max(0.000001, hv));
                    }
                    catch { }
                }
            }
            // With no usable reach the estimate starts from maxDistance clamped to 1–5, for
            // example 5 when maxDistance is 100.
            if (d <= 0) d = Math.Min(5.0, Math.Max(1.0, maxDistance));
            // A depth of 3 with hv 1.5 gives 4.5, then 4.5 × 1.15 + 0.5 = 5.675; the result is
            // finally clamped between 0.5 and max(1, maxDistance).
            d = d * 1.15 + 0.5;
            return Math.Min(Math.Max(0.5, d), Math.Max(1.0, maxDistance));
        }
    }
}
