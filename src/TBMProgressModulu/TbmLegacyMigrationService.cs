/*
 * Turns drawings built from older TBM blocks into the newer definition-based model.
 * LegacyBlocksDetected checks whether either of two known block names resolves.
 * CreateSuggestedDefinition builds a machine definition from the cutter, bridge and numbered
 * gantry block definitions it finds. At placement time, AdoptLegacyPlanBlocks finds existing
 * legacy block references in model space and stamps them with instance and component identity, so
 * they are reused instead of recreated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    public static class TbmLegacyMigrationService
    {
        /// <summary>
        /// Opens and commits its own transaction. It only reads, and returns true if either the
        /// cutter header name or the bridge name resolves in the block table.
        /// </summary>
        public static bool LegacyBlocksDetected(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                bool found = bt != null && (TbmBlockCatalogService.ResolveBlockName(tr, bt, "TBM_CUTTER_HEADER_LEFT") != null || TbmBlockCatalogService.ResolveBlockName(tr, bt, "Bridge_SAG") != null);
                tr.Commit();
                return found;
            }
        }

        /// <summary>
        /// Runs in its own transaction. Components are added in the order cutter, bridge, then
        /// gantries, and each one's Order is the list count at the time it is added, so orders run
        /// 0, 1, 2 with no gaps.
        /// </summary>
        public static TbmMachineDefinition CreateSuggestedDefinition(Database db, string definitionName)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt == null) throw new InvalidOperationException("BlockTable okunamadı.");
                List<TbmComponentDefinition> components = new List<TbmComponentDefinition>();

                string cutter = TbmBlockCatalogService.ResolveBlockName(tr, bt, "TBM_CUTTER_HEADER_LEFT");
                if (cutter != null)
                {
                    components.Add(CreateComponent(tr, bt, components.Count, TbmComponentRole.Cutter, "Cutter", cutter));
                }
                string bridge = TbmBlockCatalogService.ResolveBlockName(tr, bt, "Bridge_SAG");
                if (bridge != null)
                {
                    components.Add(CreateComponent(tr, bt, components.Count, TbmComponentRole.Bridge, "Bridge", bridge));
                }
                // Each tuple holds a sort key, the block name and the parsed gantry number.
                List<Tuple<double, string, int>> gantries = new List<Tuple<double, string, int>>();
                foreach (ObjectId id in bt)
                {
                    BlockTableRecord rec = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (rec == null) continue;
                    string name = rec.Name ?? string.Empty;
                    // Only names of the form "Gantry<digits>_SAG" pass, compared without regard to
                    // case. For example, "Gantry7_SAG" yields "7", while "Gantry_SAG" yields an
                    // empty string, which fails int.TryParse and is skipped.
                    if (!name.StartsWith("Gantry", StringComparison.OrdinalIgnoreCase) || !name.EndsWith("_SAG", StringComparison.OrdinalIgnoreCase)) continue;
                    string num = name.Substring("Gantry".Length, name.Length - "Gantry".Length - "_SAG".Length);
                    int number;
                    if (!int.TryParse(num, out number)) continue;
                    // Gantry 11 is given the sort key 8.5, so it is ordered between gantries 8 and
                    // 9 instead of after 10.
                    double sortNo = number == 11 ? 8.5 : number;
                    gantries.Add(Tuple.Create(sortNo, name, number));
                }
                foreach (Tuple<double,string,int> g in gantries.OrderBy(x => x.Item1))
                {
                    components.Add(CreateComponent(tr, bt, components.Count, TbmComponentRole.Gantry, "Gantry " + g.Item3, g.Item2));
                }
                tr.Commit();
                // The check comes after the commit, so a drawing with none of these blocks still
                // ends its read-only transaction before the exception is thrown.
                if (components.Count == 0) throw new InvalidOperationException("Eski TBM blok yapısı bulunamadı.");
                return new TbmMachineDefinition
                {
                    Id = Guid.NewGuid(),
                    Name = string.IsNullOrWhiteSpace(definitionName) ? "Legacy TBM Tanımı" : definitionName,
                    Description = "TBM_Progress16 eski bloklarından oluşturuldu.",
                    Revision = 1,
                    UsePlanBlocksForProfile = true,
                    Components = components,
                    CreatedAt = DateTime.Now,
                    ModifiedAt = DateTime.Now
                };
            }
        }

        /// <summary>
        /// Returns the number of components adopted, or 0 when any required argument is null.
        /// Components are visited by Order. A component is skipped if it is hidden in plan, already
        /// has a stamped plan entity for this instance, or has no matching legacy reference. The
        /// messages list may be null.
        /// </summary>
        public static int AdoptLegacyPlanBlocks(Transaction tr, Database db, BlockTableRecord modelSpace, TbmMachineInstance instance, TbmMachineDefinition definition, IList<string> messages)
        {
            if (tr == null || db == null || modelSpace == null || instance == null || definition == null) return 0;
            TbmEntityIdentityService.EnsureRegApp(tr, db);
            int adopted = 0;
            foreach (TbmComponentDefinition component in definition.Components.OrderBy(x => x.Order))
            {
                if (!component.ShowInPlan) continue;
                // This check means a component that already has its own plan block never takes
                // over a second legacy reference.
                if (!TbmEntityIdentityService.FindComponent(tr, modelSpace, instance.Id, component.Id, TbmViewType.Plan).IsNull) continue;
                ObjectId candidate = FindLegacyCandidate(tr, modelSpace, instance.Name, component);
                if (candidate.IsNull) continue;
                // The candidate is reopened for write here because it was only read during the
                // search.
                BlockReference br = tr.GetObject(candidate, OpenMode.ForWrite, false) as BlockReference;
                if (br == null || br.IsErased) continue;
                TbmEntityIdentityService.StampComponent(br, instance.Id, component.Id, TbmViewType.Plan);
                adopted++;
                if (messages != null) messages.Add("Eski blok V2 zincirine alındı: " + component.DisplayName);
            }
            if (adopted > 0 && messages != null) messages.Add("Legacy → V2 dönüşümü: " + adopted + " mevcut plan bloğu korundu.");
            return adopted;
        }

        /// <summary>
        /// Returns the first reference in model space order whose legacy TBM name matches tbmName,
        /// ignoring case, and whose block name fits the component. It returns ObjectId.Null when
        /// there is no match.
        /// </summary>
        private static ObjectId FindLegacyCandidate(Transaction tr, BlockTableRecord modelSpace, string tbmName, TbmComponentDefinition component)
        {
            foreach (ObjectId id in modelSpace)
            {
                BlockReference br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                if (br == null || br.IsErased) continue;
                string foundTbm;
                if (!TbmEntityIdentityService.TryReadLegacyTbmName(br, out foundTbm) || !string.Equals(foundTbm, tbmName, StringComparison.OrdinalIgnoreCase)) continue;
                string name = br.Name ?? string.Empty;
                if (component.Role == TbmComponentRole.Cutter)
                {
                    // A cutter matches its plan block name, "<tbmName>_CUTTER", or the fixed
                    // header block name. Every other role matches only on its plan block name.
                    if (string.Equals(name, component.PlanBlockName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, tbmName + "_CUTTER", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "TBM_CUTTER_HEADER_LEFT", StringComparison.OrdinalIgnoreCase)) return id;
                }
                else if (string.Equals(name, component.PlanBlockName, StringComparison.OrdinalIgnoreCase)) return id;
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Builds a component that shows in both views and uses the plan block for the profile, so
        /// ProfileBlockName is left empty. Its length is read from the block through the catalog
        /// service.
        /// </summary>
        private static TbmComponentDefinition CreateComponent(Transaction tr, BlockTable bt, int order, TbmComponentRole role, string displayName, string blockName)
        {
            return new TbmComponentDefinition
            {
                Id = Guid.NewGuid(),
                Order = order,
                Role = role,
                DisplayName = displayName,
                PlanBlockName = blockName,
                ProfileBlockName = string.Empty,
                ShowInPlan = true,
                ShowInProfile = true,
                UsePlanBlockForProfile = true,
                AutoLength = true,
                Length = TbmBlockCatalogService.GetBlockLength(tr, bt, blockName)
            };
        }
    }
}
