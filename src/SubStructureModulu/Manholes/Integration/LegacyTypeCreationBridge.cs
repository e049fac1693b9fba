/*
 * Registers a block as a new manhole type in the most recently updated stored project, creating a
 * project when none exists. It loads the stored model and stops if an existing type already uses
 * the block name. Otherwise it reads body geometry from the block inside a transaction. It then
 * builds a type flagged as auto-migrated and needing review, with foundation and cover disabled,
 * and saves the whole model back. It returns true only when a type was added and saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Manholes.Application;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using _valmeTia.SubStructureModulu.Persistence;

namespace _valmeTia.SubStructureModulu.Manholes.Integration
{
    /// <summary>
    /// Bloğu, gözden geçirilmesi gereken eski tip tanımı olarak projeye kaydeder; Foundation/Cover kapalı gelir.
    /// </summary>
    public static class LegacyTypeCreationBridge
    {
        public static bool RegisterManholeBlock(Database db, string blockName)
        {
            if (db == null || string.IsNullOrWhiteSpace(blockName)) return false;
            var repository = new SubStructureProjectRepository();
            var stored = repository.Load(db);
            var project = stored.Projects.OrderByDescending(x => x.UpdatedUtc).FirstOrDefault();
            if (project == null) { project = new _valmeTia.SubStructureModulu.Domain.ExcavationProject(); stored.Projects.Add(project); }
            if (project.ManholeTypes == null) project.ManholeTypes = new List<ManholeTypeDefinition>();
            // The name comparison ignores case, and null block names on existing types compare as
            // empty. A match such as "MH-A" against "mh-a" returns false before any geometry is
            // read.
            if (project.ManholeTypes.Any(x => string.Equals(x.BlockName ?? string.Empty, blockName, StringComparison.OrdinalIgnoreCase))) return false;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var candidates = ManholeBlockGeometryReader.ReadFromBlockName(db, tr, blockName);
                var body = ManholeGeometryResolver.ResolveCandidate(candidates, ManholeComponentRole.Body);
                // Returning here leaves the transaction uncommitted, so it is aborted when
                // disposed and nothing is saved.
                if (body == null) return false;
                var type = new ManholeTypeDefinition { BlockName = blockName, IsAutoMigratedLegacy = true, NeedsReview = true };
                ManholeGeometryResolver.ApplyCandidate(tr, type, body, ManholeComponentRole.Body, false);
                type.Foundation.Enabled = false;
                type.Foundation.GeometrySource = ManholeGeometrySource.SameAsBody;
                type.Cover.Enabled = false;
                type.Cover.GeometrySource = ManholeGeometrySource.SameAsBody;
                type.Normalize();
                project.ManholeTypes.Add(type);
                tr.Commit();
            }
            // UpdatedUtc is bumped so this project stays the one picked by the newest-first
            // selection on the next registration.
            project.UpdatedUtc = DateTime.UtcNow;
            int index = stored.Projects.FindIndex(x => x.Id == project.Id);
            if (index >= 0) stored.Projects[index] = project;
            // Save writes the entire stored model again, not just the new type.
            repository.Save(db, stored);
            return true;
        }
    }
}
