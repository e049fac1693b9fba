/*
 * Loads the excavation type definitions and a snapshot of the network, then writes closed feature
 * lines for pipes and then for manholes, all under one document lock. A pipe's type selects its
 * pipe definition and a manhole's block name selects its manhole definition. Items with no
 * definition, an outline that cannot be read, or an exception are counted as skipped with a
 * warning, and the run goes on. Each line gets a name built from a prefix and the source handle,
 * and is passed the phase 1 project id, a role, the source kind, the handle and the definition id.
 * The returned result holds the counts and warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Civil3D;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Geometry;
using _valmeTia.SubStructureModulu.Integration;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Persistence;

namespace _valmeTia.SubStructureModulu.Application
{
    /// <summary>
    /// Faz 1: for every pipe and manhole of the network that has an excavation type, its excavation bottom and working
    /// boundaries as closed feature lines (tagged with the source), replacing the ones made before.
    /// </summary>
    public sealed class ExcavationFormationCoordinator
    {
        public ExcavationFormationGenerationResult GenerateAll(Document doc)
        {
            var result = new ExcavationFormationGenerationResult();
            Database db = doc.Database;
            ExcavationFormationTypeStore store = ExcavationFormationTypeRepository.Load(db);
            InfrastructureNetworkSnapshot snapshot = new InfrastructureSnapshotBuilder().Build(db);
            var writer = new ExcavationFormationFeatureLineWriter();
            // Every line written in this run is tagged with the same fixed phase 1 project id.
            Guid project = ExcavationFormationGenerationIdentity.Phase1ProjectId;
            using (doc.LockDocument())
            {
                // The four target layers are committed in a transaction of their own before any
                // writing; the writer is only given the database, not this transaction.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (string layer in new[] { ExcavationFormationFeatureLineWriter.PipeBottomLayer, ExcavationFormationFeatureLineWriter.PipeWorkingLayer,
                        ExcavationFormationFeatureLineWriter.ManholeBottomLayer, ExcavationFormationFeatureLineWriter.ManholeWorkingLayer })
                        InfraLayerManager.EnsureLayer(db, tr, layer);
                    tr.Commit();
                }

                foreach (InfrastructurePipeSnapshot pipe in snapshot.Pipes)
                {
                    PipeExcavationTypeDefinition def = store.FindPipe(pipe.PipeType);
                    // A pipe whose type has no definition is recorded as skipped and produces no
                    // lines.
                    if (def == null) { Skip(result, "Boru " + pipe.PipeHandle + ": '" + pipe.PipeType + "' için kazı tipi tanımlı değil."); continue; }
                    try
                    {
                        // The bottom line is written for every pipe that has a definition; the
                        // working line follows only when its polygon has at least three points.
                        writer.ReplaceClosedFeatureLine(db, ExcavationFormationGeometryService.BuildPipeBottom(pipe.PhysicalStart, pipe.PhysicalEnd, def),
                            "KAZI_BORU_TABAN_" + pipe.PipeHandle, ExcavationFormationFeatureLineWriter.PipeBottomLayer, project, GeneratedObjectRole.PipeExcavationBottom, 1, "PIPE", pipe.PipeHandle, def.Id);
                        result.PipeBottomCount++;
                        List<InfraPoint3> working = ExcavationFormationGeometryService.BuildPipeWorking(pipe.PhysicalStart, pipe.PhysicalEnd, def);
                        if (working.Count >= 3)
                        {
                            writer.ReplaceClosedFeatureLine(db, working, "KAZI_BORU_CALISMA_" + pipe.PipeHandle, ExcavationFormationFeatureLineWriter.PipeWorkingLayer, project, GeneratedObjectRole.PipeExcavationWorking, 1, "PIPE", pipe.PipeHandle, def.Id);
                            result.PipeWorkingCount++;
                        }
                    }
                    catch (Exception ex) { Skip(result, "Boru " + pipe.PipeHandle + ": " + ex.Message); }
                }

                // Manholes are reached through the nodes of every hat. Several nodes can carry the
                // same manhole handle, and grouping keeps the first one so that each manhole is
                // handled once. Nodes without a handle are ignored.
                foreach (InfrastructureNodeSnapshot node in snapshot.Hats.SelectMany(h => h.Nodes).Where(n => !string.IsNullOrWhiteSpace(n.ManholeHandle)).GroupBy(n => n.ManholeHandle).Select(g => g.First()))
                {
                    ManholeExcavationTypeDefinition def = store.FindManhole(node.ManholeBlockName);
                    if (def == null) { Skip(result, "Baca " + node.ManholeHandle + ": '" + node.ManholeBlockName + "' için kazı tipi tanımlı değil."); continue; }
                    try
                    {
                        // The first available of inner bottom, outgoing invert, incoming invert or
                        // node Z, minus the lean concrete thickness; with inner bottom null,
                        // outgoing invert 98.40 and thickness 0.10, the floor is 98.30.
                        double floor = (node.InnerBottomElevation ?? node.OutgoingInvert ?? node.IncomingInvert ?? node.Point.Z) - def.LeanConcreteThickness;
                        List<InfraPoint3> outline;
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // The block's largest footprint is read in a short transaction of its
                            // own, and every point is moved to the floor elevation.
                            outline = ManholeBlockGeometryReader.ReadLargestWorldFootprint(tr, DbHandleUtils.FromHandleString(db, node.ManholeHandle))
                                .Select(p => new InfraPoint3(p.X, p.Y, floor)).ToList();
                            tr.Commit();
                        }
                        // Fewer than three points cannot form a closed outline, so the manhole is
                        // skipped after no lines are written.
                        if (outline.Count < 3) { Skip(result, "Baca " + node.ManholeHandle + ": blok sınırı okunamadı."); continue; }
                        writer.ReplaceClosedFeatureLine(db, outline, "KAZI_BACA_TABAN_" + node.ManholeHandle, ExcavationFormationFeatureLineWriter.ManholeBottomLayer, project, GeneratedObjectRole.ManholeExcavationBottom, 1, "MANHOLE", node.ManholeHandle, def.Id);
                        result.ManholeBottomCount++;
                        // The working line is written only when the clearance exceeds the geometry
                        // tolerance. It is the bottom outline offset by that clearance and kept at
                        // the same floor elevation.
                        if (def.WorkingClearance > ExcavationFormationGeometryService.Tolerance)
                        {
                            var working = ExcavationFormationGeometryService.OffsetClosedPolygon(outline, def.WorkingClearance).Select(p => new InfraPoint3(p.X, p.Y, floor)).ToList();
                            writer.ReplaceClosedFeatureLine(db, working, "KAZI_BACA_CALISMA_" + node.ManholeHandle, ExcavationFormationFeatureLineWriter.ManholeWorkingLayer, project, GeneratedObjectRole.ManholeExcavationWorking, 1, "MANHOLE", node.ManholeHandle, def.Id);
                            result.ManholeWorkingCount++;
                        }
                    }
                    catch (Exception ex) { Skip(result, "Baca " + node.ManholeHandle + ": " + ex.Message); }
                }
            }
            return result;
        }

        /// <summary>
        /// Each skip raises the count by one and adds one warning, so the two stay in step.
        /// </summary>
        private static void Skip(ExcavationFormationGenerationResult result, string warning)
        {
            result.SkippedCount++;
            result.Warnings.Add(warning);
        }
    }
}
