/*
 * Makes sure the project has a manhole type definition for every candidate block. Candidates are
 * the manhole node block names in the snapshot plus those of the four default block names that
 * exist in the drawing's block table. Definitions already present are only normalized. New ones
 * are built from the block's body geometry, flagged as auto-migrated and needing review, and have
 * foundation, cover and lean concrete disabled. The method returns true only if at least one
 * definition was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Application
{
    public static class ManholeTypeMigrationService
    {
        private static readonly string[] DefaultBlockNames =
        {
            "BACA_PELNEVIO_Standart_Daire_1m",
            "BACA_PELNEVIO_Standart_Daire_1.2m",
            "BACA_PELNEVIO_Standart_Kare_1m",
            "BACA_PELNEVIO_Standart_Dikdortgen_1.2x1.5m"
        };

        public static bool EnsureDefinitions(Database db, ExcavationProject project, InfrastructureNetworkSnapshot snapshot)
        {
            if (db == null || project == null)
                return false;

            if (project.ManholeTypes == null)
                project.ManholeTypes = new List<ManholeTypeDefinition>();

            // Case-insensitive, so block names differing only in case produce a single candidate.
            var candidateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (snapshot != null)
            {
                foreach (var blockName in snapshot.Hats
                    .SelectMany(h => h.Nodes)
                    .Where(x => x.NodeType == InfrastructureNodeType.Manhole && !string.IsNullOrWhiteSpace(x.ManholeBlockName))
                    .Select(x => x.ManholeBlockName))
                {
                    candidateNames.Add(blockName);
                }
            }

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt != null)
                {
                    foreach (var defaultName in DefaultBlockNames)
                        if (bt.Has(defaultName)) candidateNames.Add(defaultName);
                }

                bool changed = false;
                foreach (var blockName in candidateNames)
                {
                    // Matching is case-insensitive, and a null BlockName is treated as empty, so
                    // it never matches a real name.
                    var existing = project.ManholeTypes.FirstOrDefault(x => string.Equals(x.BlockName ?? string.Empty, blockName, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        existing.Normalize();
                        continue;
                    }

                    var candidates = ManholeBlockGeometryReader.ReadFromBlockName(db, tr, blockName);
                    var body = ManholeGeometryResolver.ResolveCandidate(candidates, ManholeComponentRole.Body);
                    // Blocks whose body geometry cannot be resolved get no definition now and are
                    // tried again on the next call.
                    if (body == null)
                        continue;

                    // Only the four built-in block names are marked as the default type.
                    bool isDefault = DefaultBlockNames.Any(x => string.Equals(x, blockName, StringComparison.OrdinalIgnoreCase));
                    var def = new ManholeTypeDefinition
                    {
                        BlockName = blockName,
                        IsDefault1E1Type = isDefault,
                        IsAutoMigratedLegacy = true,
                        NeedsReview = true
                    };
                    ManholeGeometryResolver.ApplyCandidate(tr, def, body, ManholeComponentRole.Body, updateBlockEntityRole: true);
                    def.Foundation.Enabled = false;
                    // Foundation and cover stay disabled but are set to reuse the body geometry if
                    // they are enabled later.
                    def.Foundation.GeometrySource = ManholeGeometrySource.SameAsBody;
                    def.Cover.Enabled = false;
                    def.Cover.GeometrySource = ManholeGeometrySource.SameAsBody;
                    def.LeanConcrete.Enabled = false;
                    def.Excavation.WorkingClearance = 0.30;
                    def.Excavation.BottomExtraDepth = 0;
                    def.Normalize();
                    project.ManholeTypes.Add(def);
                    changed = true;
                }

                tr.Commit();
                // Normalizing existing definitions does not set changed, so the result reports
                // additions only.
                return changed;
            }
        }
    }
}
