/*
 * Reads the grading step records stored on Civil 3D feature lines and builds the ordering, naming
 * and total-surface data that depend on them. LoadStepAssociations turns one feature line's
 * extension-dictionary records into associations. LoadAllStepAssociations scans model space and
 * joins these into one sorted list, which the next-step-order, preferred-source and group-rebuild
 * methods then read. RebuildGroupTotalGradingSurface filters that list to one group and erases the
 * group's old total surface. It then builds a new TIN from pasted step surfaces, or from
 * breaklines when nothing pastes, and records the result on the group. Most readers open their own
 * short read transaction and swallow exceptions, so callers get partial or empty results rather
 * than errors.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia
{
    internal static partial class KoseliGradingEngine
    {
        /// <summary>
        /// Returns one association per step record on the feature line, or a single legacy
        /// association. The list is empty when the database is null, the id is null or invalid, the
        /// object is not a feature line, it has no extension dictionary, or neither key is present.
        /// </summary>
        public static List<KoseliGradingAssociation> LoadStepAssociations(
            Database db,
            ObjectId sourceFeatureLineId)
        {
            var result = new List<KoseliGradingAssociation>();
            // A null or invalid id returns the empty list before any transaction is opened.
            if (db == null || sourceFeatureLineId.IsNull || !sourceFeatureLineId.IsValid)
                return result;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Opening with openErased set lets an erased feature line still yield its stored
                // records. The as-cast turns any other object type into an empty result.
                FeatureLine ownerFeatureLine =
                    tr.GetObject(sourceFeatureLineId, OpenMode.ForRead, true) as FeatureLine;
                if (ownerFeatureLine == null ||
                    ownerFeatureLine.ExtensionDictionary.IsNull)
                {
                    return result;
                }

                DBDictionary extensionDictionary =
                    tr.GetObject(ownerFeatureLine.ExtensionDictionary, OpenMode.ForRead)
                        as DBDictionary;
                if (extensionDictionary == null)
                    return result;

                // The steps dictionary takes precedence. The single legacy record under
                // AssociationDictionaryKey is read only when no steps dictionary exists, so the
                // two formats are never merged.
                if (extensionDictionary.Contains(StepsDictionaryKey))
                {
                    DBDictionary stepDictionary =
                        tr.GetObject(extensionDictionary.GetAt(StepsDictionaryKey), OpenMode.ForRead)
                            as DBDictionary;
                    if (stepDictionary != null)
                    {
                        // Each entry is one step. Entries that are not Xrecords, or that have no
                        // data, are skipped without affecting the others. Dictionary order does
                        // not matter because the list is sorted at the end.
                        foreach (DBDictionaryEntry entry in stepDictionary)
                        {
                            Xrecord stepRecord =
                                tr.GetObject(entry.Value, OpenMode.ForRead, true)
                                    as Xrecord;
                            if (stepRecord == null || stepRecord.Data == null)
                                continue;

                            KoseliGradingAssociation association = new KoseliGradingAssociation();
                            association.Options.SourceFeatureLineId = sourceFeatureLineId;
                            // The "STEP_" prefix is removed case-insensitively, so key "STEP_7"
                            // gives "7" and "step_a" gives "a". Any other key is kept whole as the
                            // step id.
                            association.Options.StepId =
                                entry.Key.StartsWith("STEP_", StringComparison.OrdinalIgnoreCase)
                                    ? entry.Key.Substring(5)
                                    : entry.Key;

                            // Every typed value whose Value is a non-blank string goes to
                            // ApplyAssociationRecord in buffer order. Values that are not strings
                            // become null through the as-cast and are skipped.
                            ResultBufferEnumerator rbEnumerator = stepRecord.Data.GetEnumerator();
                            while (rbEnumerator.MoveNext())
                            {
                                TypedValue typedValue = rbEnumerator.Current;
                                string serializedValue = typedValue.Value as string;
                                if (string.IsNullOrWhiteSpace(serializedValue))
                                    continue;

                                ApplyAssociationRecord(db, association, serializedValue);
                            }

                            // Both counts are set from the id lists after all records have been
                            // applied. They reflect whatever the records filled in, not any count
                            // stored in the drawing.
                            association.Result.CornerFeatureLineCount =
                                association.Result.CornerFeatureLineIds.Count;
                            association.Result.HatchLineCount =
                                association.Result.HatchLineIds.Count;
                            result.Add(association);
                        }
                    }
                }
                else if (extensionDictionary.Contains(AssociationDictionaryKey))
                {
                    Xrecord xrecord =
                        tr.GetObject(extensionDictionary.GetAt(AssociationDictionaryKey), OpenMode.ForRead, true)
                            as Xrecord;
                    if (xrecord != null && xrecord.Data != null)
                    {
                        KoseliGradingAssociation association = new KoseliGradingAssociation();
                        association.Options.SourceFeatureLineId = sourceFeatureLineId;
                        // The legacy record gets a step id built from the owner's handle, for
                        // example handle 2A3 gives "LEGACY_2A3". This keeps it distinct from ids
                        // taken from step keys.
                        association.Options.StepId = "LEGACY_" + ownerFeatureLine.Handle.ToString();

                        ResultBufferEnumerator rbEnumerator = xrecord.Data.GetEnumerator();
                        while (rbEnumerator.MoveNext())
                        {
                            TypedValue typedValue = rbEnumerator.Current;
                            string serializedValue = typedValue.Value as string;
                            if (string.IsNullOrWhiteSpace(serializedValue))
                                continue;

                            ApplyAssociationRecord(db, association, serializedValue);
                        }

                        association.Result.CornerFeatureLineCount =
                            association.Result.CornerFeatureLineIds.Count;
                        association.Result.HatchLineCount =
                            association.Result.HatchLineIds.Count;
                        result.Add(association);
                    }
                }

                // Everything here was opened for read. Committing only ends the transaction, and
                // the early returns above simply dispose it.
                tr.Commit();
            }

            // Steps with a positive StepOrder come first in ascending order. Zero or negative
            // orders count as int.MaxValue and go last, and ties fall back to StepId ignoring
            // case. Example: orders 2, 0 and 1 sort as 1, 2, 0.
            result.Sort(delegate (KoseliGradingAssociation left, KoseliGradingAssociation right)
            {
                int leftOrder = left.Options.StepOrder <= 0 ? int.MaxValue : left.Options.StepOrder;
                int rightOrder = right.Options.StepOrder <= 0 ? int.MaxValue : right.Options.StepOrder;
                int orderComparison = leftOrder.CompareTo(rightOrder);
                if (orderComparison != 0)
                    return orderComparison;

                return string.Compare(left.Options.StepId, right.Options.StepId, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Collects the ids of non-erased feature lines in model space only, then loads each line's
        /// associations after that scan has ended. A null database gives an empty list.
        /// </summary>
        public static List<KoseliGradingAssociation> LoadAllStepAssociations(Database db)
        {
            List<KoseliGradingAssociation> aggregate = new List<KoseliGradingAssociation>();
            if (db == null)
                return aggregate;

            List<ObjectId> featureLineIds = new List<ObjectId>();
            // An exception during the scan is swallowed. Ids gathered before it are still loaded,
            // so the result can be partial rather than failing.
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // A missing block table leaves ms null, so nothing is collected and the result
                    // is empty.
                    BlockTable blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = blockTable == null
                        ? null
                        : tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead)
                            as BlockTableRecord;
                    if (ms != null)
                    {
                        foreach (ObjectId id in ms)
                        {
                            if (id.IsNull || !id.IsValid)
                                continue;

                            FeatureLine flEntity =
                                tr.GetObject(id, OpenMode.ForRead, true) as FeatureLine;
                            if (flEntity != null && !flEntity.IsErased)
                                featureLineIds.Add(id);
                        }
                    }

                    tr.Commit();
                }
            }
            catch
            {
            }

            // Each feature line is loaded in its own transaction. A failure on one line drops only
            // that line's associations.
            foreach (ObjectId featureLineId in featureLineIds)
            {
                try
                {
                    aggregate.AddRange(LoadStepAssociations(db, featureLineId));
                }
                catch
                {
                }
            }

            // Sorts by step order as in LoadStepAssociations, then by the display name of the
            // source feature line, then by StepId. GetObjectDisplayName runs for both sides of
            // every comparison that reaches the second key.
            aggregate.Sort(delegate (KoseliGradingAssociation left, KoseliGradingAssociation right)
            {
                int leftOrder = left.Options.StepOrder <= 0 ? int.MaxValue : left.Options.StepOrder;
                int rightOrder = right.Options.StepOrder <= 0 ? int.MaxValue : right.Options.StepOrder;
                int comparison = leftOrder.CompareTo(rightOrder);
                if (comparison != 0)
                    return comparison;

                comparison = string.Compare(
                    GetObjectDisplayName(db, left.Options.SourceFeatureLineId),
                    GetObjectDisplayName(db, right.Options.SourceFeatureLineId),
                    StringComparison.OrdinalIgnoreCase);
                if (comparison != 0)
                    return comparison;

                return string.Compare(left.Options.StepId, right.Options.StepId, StringComparison.OrdinalIgnoreCase);
            });
            return aggregate;
        }

        /// <summary>
        /// Returns one more than the largest positive StepOrder in the drawing. Example: orders 3,
        /// 0 and 5 give 6, and no associations or a null database give 1. Each call rescans all of
        /// model space.
        /// </summary>
        public static int GetNextGlobalStepOrder(Database db)
        {
            int maxOrder = 0;
            foreach (KoseliGradingAssociation association in LoadAllStepAssociations(db))
            {
                if (association.Options.StepOrder > maxOrder)
                    maxOrder = association.Options.StepOrder;
            }

            return maxOrder + 1;
        }

        /// <summary>
        /// Finds feature-line names that are "Grading" (any case, after trimming) followed by an
        /// integer, and returns the next one after the highest. Example: "Grading2", "grading10"
        /// and "GradingA" give "Grading11". A null database or no matches give "Grading1".
        /// </summary>
        public static string GetNextGradingFeatureLineName(Database db)
        {
            int maxIndex = 0;
            if (db == null)
                return "Grading1";

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = blockTable == null
                        ? null
                        : tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead)
                            as BlockTableRecord;
                    if (ms != null)
                    {
                        foreach (ObjectId id in ms)
                        {
                            FeatureLine featureLine =
                                tr.GetObject(id, OpenMode.ForRead, true) as FeatureLine;
                            if (featureLine == null || featureLine.IsErased ||
                                string.IsNullOrWhiteSpace(featureLine.Name))
                            {
                                continue;
                            }

                            string name = featureLine.Name.Trim();
                            if (!name.StartsWith("Grading", StringComparison.OrdinalIgnoreCase))
                                continue;

                            int value;
                            // Names whose remainder does not parse are ignored. The value >
                            // maxIndex test means zero or negative suffixes never raise the
                            // maximum.
                            if (int.TryParse(name.Substring("Grading".Length), out value) && value > maxIndex)
                                maxIndex = value;
                        }
                    }

                    tr.Commit();
                }
            }
            catch
            {
            }

            // Invariant culture keeps the suffix as plain digits whatever the current culture is.
            return "Grading" + (maxIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks the sorted aggregate from its end, so steps with no positive order are checked
        /// before the highest ordered step. Returns the first candidate that still opens as a
        /// non-erased feature line, or ObjectId.Null.
        /// </summary>
        public static ObjectId GetPreferredSourceFeatureLine(Database db)
        {
            if (db == null)
                return ObjectId.Null;

            List<KoseliGradingAssociation> aggregate = LoadAllStepAssociations(db);
            for (int i = aggregate.Count - 1; i >= 0; i--)
            {
                KoseliGradingAssociation association = aggregate[i];
                // Candidates are tried in this order: the daylight line, then the target line
                // (only for the BetweenFeatureLines criterion), then the source line. Null entries
                // are skipped by the loop below.
                ObjectId[] candidates = new[]
                {
                    association.Result.DaylightFeatureLineId,
                    association.Options.Criterion == GradingCriterion.BetweenFeatureLines
                        ? association.Options.TargetFeatureLineId
                        : ObjectId.Null,
                    association.Options.SourceFeatureLineId
                };

                foreach (ObjectId candidate in candidates)
                {
                    if (candidate.IsNull || !candidate.IsValid)
                        continue;

                    try
                    {
                        // Each candidate gets its own read transaction. Returning inside it
                        // disposes the transaction without a commit, which changes nothing for
                        // read-only access.
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            FeatureLine candidateFeatureLine =
                                tr.GetObject(candidate, OpenMode.ForRead, true) as FeatureLine;
                            if (candidateFeatureLine != null && !candidateFeatureLine.IsErased)
                                return candidate;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Surface ids come from the active Civil document, and db is used only for the null check
        /// and the transaction. Returns the name of the first non-erased TIN surface that
        /// IsMarkedTotalSurface accepts. Returns an empty string when none is found or an error
        /// occurs.
        /// </summary>
        public static string GetExistingTotalGradingSurfaceName(Database db)
        {
            if (db == null)
                return string.Empty;

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CivilDocument civilDoc = CivilApplication.ActiveDocument;
                    ObjectIdCollection surfaceIds = civilDoc.GetSurfaceIds();
                    foreach (ObjectId id in surfaceIds)
                    {
                        TinSurface ts =
                            tr.GetObject(id, OpenMode.ForRead, true) as TinSurface;
                        if (ts == null || ts.IsErased)
                            continue;

                        if (IsMarkedTotalSurface(tr, ts))
                            return ts.Name;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the name of the group's recorded total surface only if it still opens as a
        /// non-erased TIN surface. A blank id, an unknown group, a null or erased surface, or an
        /// exception all give an empty string.
        /// </summary>
        public static string GetExistingGroupTotalSurfaceName(Database db, string groupId)
        {
            if (db == null || string.IsNullOrWhiteSpace(groupId))
                return string.Empty;

            KoseliGradingGroupRecord group = GetGradingGroup(db, groupId);
            if (group == null)
                return string.Empty;

            if (!group.TotalSurfaceId.IsNull && group.TotalSurfaceId.IsValid)
            {
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        TinSurface ts =
                            tr.GetObject(group.TotalSurfaceId, OpenMode.ForRead, true) as TinSurface;
                        if (ts != null && !ts.IsErased)
                            return ts.Name;
                    }
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null document and InvalidOperationException for a
        /// blank group id or an unknown group. Otherwise it erases the old total surface and builds
        /// a new one in a second locked transaction. Returns the new id, or ObjectId.Null when
        /// there was nothing to build.
        /// </summary>
        public static ObjectId RebuildGroupTotalGradingSurface(
            Document doc,
            string groupId,
            string requestedName)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));
            if (string.IsNullOrWhiteSpace(groupId))
                throw new InvalidOperationException("Aktif Grading Grubu bulunamadı.");

            Database db = doc.Database;
            KoseliGradingGroupRecord group = GetGradingGroup(db, groupId);
            if (group == null)
                throw new InvalidOperationException("Grading Grubu bulunamadı.");

            List<KoseliGradingAssociation> aggregate = LoadAllStepAssociations(db);
            List<KoseliGradingAssociation> allStepsGlobalTemp = new List<KoseliGradingAssociation>();
            foreach (var assoc in aggregate)
            {
                // Group membership is decided by GetEffectiveGroupId for each association,
                // compared ignoring case.
                if (string.Equals(GetEffectiveGroupId(db, assoc), groupId, StringComparison.OrdinalIgnoreCase))
                    allStepsGlobalTemp.Add(assoc);
            }

            // 1. Remove old total surface from drawing
            if (!group.TotalSurfaceId.IsNull && group.TotalSurfaceId.IsValid)
            {
                // Errors while opening or erasing the old surface are swallowed and the
                // transaction still commits. The rebuild therefore goes ahead even if the old
                // surface could not be removed.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        TinSurface oldTs = tr.GetObject(group.TotalSurfaceId, OpenMode.ForWrite, true) as TinSurface;
                        if (oldTs != null && !oldTs.IsErased)
                            oldTs.Erase();
                    }
                    catch
                    {
                    }
                    tr.Commit();
                }
            }

            ObjectId totalId = ObjectId.Null;
            string newName = string.Empty;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // A non-blank requested name is trimmed and used as the base name. Otherwise the
                // base is the fixed prefix plus the group name, made unique by
                // GetUniqueSurfaceName.
                string baseName = string.IsNullOrWhiteSpace(requestedName)
                    ? "1E1_GRADING_TOPLAM_" + group.Name
                    : requestedName.Trim();
                string surfaceName = GetUniqueSurfaceName(tr, baseName);

                // TinSurface.Create adds an empty surface to the database. It is opened for write
                // so the paste and breakline calls below can fill it.
                ObjectId tempId = TinSurface.Create(db, surfaceName);
                TinSurface total = tr.GetObject(tempId, OpenMode.ForWrite) as TinSurface;
                if (total == null)
                    throw new InvalidOperationException("Grup Toplam Grading Yüzeyi oluşturulamadı.");

                var pastedSurfaceIds = new HashSet<ObjectId>();
                int pastedCount = 0;

                // Pastes only valid, non-erased TIN surfaces. It skips the new surface itself and
                // anything already pasted, so duplicates across steps and members are pasted once.
                // Members that are not TIN surfaces fail the cast and are ignored. pastedCount
                // counts only successful pastes.
                Action<ObjectId> tryPastePart = delegate (ObjectId id)
                {
                    if (id.IsNull || !id.IsValid || id == tempId || pastedSurfaceIds.Contains(id))
                        return;

                    try
                    {
                        TinSurface ts = tr.GetObject(id, OpenMode.ForRead, true) as TinSurface;
                        if (ts == null || ts.IsErased)
                            return;

                        total.PasteSurface(id);
                        pastedSurfaceIds.Add(id);
                        pastedCount++;
                    }
                    catch
                    {
                    }
                };

                // Step grading surfaces are pasted before the group's own member surfaces.
                foreach (KoseliGradingAssociation association in allStepsGlobalTemp)
                {
                    tryPastePart(association.Result.GradingSurfaceId);
                }

                foreach (ObjectId id in group.MemberIds)
                {
                    tryPastePart(id);
                }

                // generatedIds gathers every id that a step uses or produced. Group members found
                // here are kept out of the breakline set below, so step geometry is not added
                // again.
                var generatedIds = new HashSet<ObjectId>();
                Action<ObjectId> addIfValid = delegate (ObjectId id)
                {
                    if (!id.IsNull && id.IsValid)
                        generatedIds.Add(id);
                };

                foreach (KoseliGradingAssociation association in allStepsGlobalTemp)
                {
                    addIfValid(association.Options.SourceFeatureLineId);
                    addIfValid(association.Options.TargetFeatureLineId);
                    addIfValid(association.Result.DaylightFeatureLineId);
                    addIfValid(association.Result.GradingSurfaceId);

                    foreach (ObjectId id in association.Result.CornerFeatureLineIds)
                        addIfValid(id);
                    foreach (ObjectId id in association.Result.HatchLineIds)
                        addIfValid(id);
                    foreach (ObjectId id in association.Result.SurfaceTieLineIds)
                        addIfValid(id);
                    foreach (ObjectId id in association.Result.SurfaceEdgeLineIds)
                        addIfValid(id);
                    foreach (ObjectId id in association.Result.IntersectionLineIds)
                        addIfValid(id);
                }

                // groupMemberVectors keeps the remaining group members that are feature lines,
                // lines, polylines of any of the three kinds, or arcs.
                HashSet<ObjectId> groupMemberVectors = new HashSet<ObjectId>();
                foreach (ObjectId id in group.MemberIds)
                {
                    if (id.IsNull || !id.IsValid || generatedIds.Contains(id) || groupMemberVectors.Contains(id))
                        continue;

                    try
                    {
                        DBObject memberObj = tr.GetObject(id, OpenMode.ForRead, true);
                        bool isVector = memberObj is FeatureLine ||
                                        memberObj is Autodesk.AutoCAD.DatabaseServices.Line ||
                                        memberObj is Autodesk.AutoCAD.DatabaseServices.Polyline ||
                                        memberObj is Autodesk.AutoCAD.DatabaseServices.Polyline2d ||
                                        memberObj is Autodesk.AutoCAD.DatabaseServices.Polyline3d ||
                                        memberObj is Autodesk.AutoCAD.DatabaseServices.Arc;
                        if (isVector)
                            groupMemberVectors.Add(id);
                    }
                    catch
                    {
                    }
                }

                // When at least one surface was pasted, the member vectors are added as breaklines
                // on top. Otherwise the fallback below tries to build the surface from breaklines
                // alone.
                if (pastedCount > 0)
                {
                    if (groupMemberVectors.Count > 0)
                    {
                        ObjectIdCollection gHatches = new ObjectIdCollection();
                        foreach (ObjectId gh in groupMemberVectors)
                            gHatches.Add(gh);
                        // The four numbers are the mid-ordinate distance, maximum distance,
                        // weeding distance and weeding angle arguments of AddStandardBreaklines.
                        total.BreaklinesDefinition.AddStandardBreaklines(gHatches, 0.1, 0.0, 0.0, 0.0);
                    }
                    // MarkTotalSurface ties the surface to groupId before Rebuild triangulates the
                    // pasted data and breaklines.
                    MarkTotalSurface(tr, total, groupId);
                    total.Rebuild();
                    totalId = tempId;
                    newName = surfaceName;
                }
                else
                {
                    // The fallback gathers unique, non-erased vector objects from three sources.
                    // From each step it takes the source feature line (unless UseSourceRange is
                    // set) and its tie, edge and intersection lines. It also takes the group's
                    // member vectors.
                    HashSet<ObjectId> uniqueIds = new HashSet<ObjectId>();
                    Action<ObjectId> addUnique = delegate (ObjectId id)
                    {
                        if (!id.IsNull && id.IsValid && !uniqueIds.Contains(id))
                        {
                            try
                            {
                                DBObject d = tr.GetObject(id, OpenMode.ForRead, true);
                                if (d == null || d.IsErased)
                                    return;
                                bool isVector = d is FeatureLine ||
                                                d is Autodesk.AutoCAD.DatabaseServices.Line ||
                                                d is Autodesk.AutoCAD.DatabaseServices.Polyline ||
                                                d is Autodesk.AutoCAD.DatabaseServices.Polyline2d ||
                                                d is Autodesk.AutoCAD.DatabaseServices.Polyline3d ||
                                                d is Autodesk.AutoCAD.DatabaseServices.Arc;
                                if (isVector)
                                    uniqueIds.Add(id);
                            }
                            catch
                            {
                            }
                        }
                    };

                    foreach (KoseliGradingAssociation association in allStepsGlobalTemp)
                    {
                        if (!association.Options.UseSourceRange)
                            addUnique(association.Options.SourceFeatureLineId);

                        foreach (ObjectId id in association.Result.SurfaceTieLineIds)
                            addUnique(id);
                        foreach (ObjectId id in association.Result.SurfaceEdgeLineIds)
                            addUnique(id);
                        foreach (ObjectId id in association.Result.IntersectionLineIds)
                            addUnique(id);
                    }

                    foreach (ObjectId id in groupMemberVectors)
                        addUnique(id);

                    // At least two breakline objects are needed. Example: one source feature line
                    // plus one tie line gives 2 and the surface is built, while a single line
                    // leaves totalId as ObjectId.Null.
                    if (uniqueIds.Count >= 2)
                    {
                        ObjectIdCollection boundaryIds = new ObjectIdCollection();
                        foreach (ObjectId id in uniqueIds)
                            boundaryIds.Add(id);

                        total.BreaklinesDefinition.AddStandardBreaklines(boundaryIds, 0.1, 0.0, 0.0, 0.0);
                        MarkTotalSurface(tr, total, groupId);
                        total.Rebuild();

                        totalId = tempId;
                        newName = surfaceName;
                    }
                    else
                    {
                        // Group is empty, no pasted parts, no boundaries: erase temporary empty surface
                        total.Erase();
                    }
                }

                // Both paths commit, including the one that erased the empty temporary surface.
                tr.Commit();
            }

            // Runs after the commit and in every successful case. When nothing was built, the
            // group record receives ObjectId.Null and an empty name.
            SetGroupTotalSurface(db, groupId, totalId, newName);
            return totalId;
        }
    }
}
