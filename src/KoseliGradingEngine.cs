/*
 * Keeps named grading groups, each a set of drawing objects built up by grading steps, in a
 * dictionary of Xrecords under the drawing's named objects dictionary. Every group is one Xrecord
 * of "KEY=value" text lines that LoadGradingGroups parses into records and SaveGradingGroup
 * rewrites in full. Each change follows the same pattern: load all groups, change one record in
 * memory, then save it back. Step associations from LoadAllStepAssociations are matched to groups
 * by their explicit group id or by their source feature line. Lookups that read objects open them
 * in short read-only transactions and turn failures into empty or default results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    internal static partial class KoseliGradingEngine
    {
        private const string AssociationDictionaryKey = "1E1_KOSELI_GRADING";
        private const string StepsDictionaryKey = "1E1_GRADING_STEPS";
        private const string GroupsDictionaryKey = "1E1_GRADING_GROUPS";
        private const string TotalSurfaceMarkerKey = "1E1_GRADING_TOTAL_SURFACE";

        /// <summary>
        /// Each Xrecord entry becomes one group record, and the list is sorted before it is
        /// returned. Any exception while reading ends the scan, but the groups gathered up to that
        /// point are still sorted and returned. An Xrecord with no data is skipped.
        /// </summary>
        public static List<KoseliGradingGroupRecord> LoadGradingGroups(Database db)
        {
            List<KoseliGradingGroupRecord> result = new List<KoseliGradingGroupRecord>();
            if (db == null) return result;

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (named == null || !named.Contains(GroupsDictionaryKey)) return result;

                    DBDictionary groups = tr.GetObject(named.GetAt(GroupsDictionaryKey), OpenMode.ForRead) as DBDictionary;
                    if (groups == null) return result;

                    foreach (DBDictionaryEntry entry in groups)
                    {
                        // The true argument also opens erased Xrecords, so entries are read
                        // regardless of their erased state.
                        Xrecord xrec = tr.GetObject(entry.Value, OpenMode.ForRead, true) as Xrecord;
                        if (xrec == null || xrec.Data == null) continue;

                        KoseliGradingGroupRecord group = new KoseliGradingGroupRecord();
                        // The id starts as the dictionary key with the six-character "GROUP_"
                        // prefix removed, matching the key SaveGradingGroup writes. An ID line in
                        // the data replaces it.
                        group.GroupId = entry.Key.StartsWith("GROUP_", StringComparison.OrdinalIgnoreCase) ? entry.Key.Substring(6) : entry.Key;

                        foreach (TypedValue tv in xrec.Data)
                        {
                            string line = tv.Value as string;
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            // Only the first '=' splits a line, so a value may itself contain '='.
                            // Lines with no key before the '=' are skipped, and keys that are not
                            // handled below, such as VERSION, are ignored.
                            int idx = line.IndexOf('=');
                            if (idx <= 0) continue;
                            string key = line.Substring(0, idx);
                            string value = line.Substring(idx + 1);

                            switch (key)
                            {
                                case "ID": group.GroupId = value; break;
                                case "NAME": group.Name = value; break;
                                case "ORDER":
                                    int parsedOrder;
                                    // A value that is not an integer leaves Order at its default.
                                    if (int.TryParse(value, out parsedOrder)) group.Order = parsedOrder;
                                    break;
                                case "ROOT":
                                    group.RootFeatureLineId = ObjectIdFromHandle(db, value);
                                    break;
                                case "MEMBER":
                                    ObjectId memberId = ObjectIdFromHandle(db, value);
                                    // Handles that resolve to a null or invalid id are dropped,
                                    // and a repeated handle is listed only once.
                                    if (!memberId.IsNull && memberId.IsValid && !group.MemberIds.Contains(memberId))
                                        group.MemberIds.Add(memberId);
                                    break;
                                case "TOTAL":
                                    group.TotalSurfaceId = ObjectIdFromHandle(db, value);
                                    break;
                                case "TOTALNAME":
                                    group.TotalSurfaceName = value;
                                    break;
                            }
                        }

                        // A missing name is filled from the order: order 3 gives "GradingGrup3",
                        // and order 0 or less gives just "GradingGrup".
                        if (string.IsNullOrWhiteSpace(group.Name))
                            group.Name = "GradingGrup" + (group.Order > 0 ? group.Order.ToString(CultureInfo.InvariantCulture) : string.Empty);
                        // The root is always put at the front of the member list, even when the
                        // saved MEMBER lines leave it out.
                        if (!group.RootFeatureLineId.IsNull && !group.MemberIds.Contains(group.RootFeatureLineId))
                            group.MemberIds.Insert(0, group.RootFeatureLineId);

                        result.Add(group);
                    }

                    tr.Commit();
                }
            }
            catch { }

            // Groups with an order of 0 or less sort after every ordered group, and equal orders
            // fall back to a case-insensitive name comparison. For example, orders 2, 0 and 1 come
            // out as 1, 2, 0.
            result.Sort(delegate(KoseliGradingGroupRecord a, KoseliGradingGroupRecord b)
            {
                int ao = a.Order <= 0 ? int.MaxValue : a.Order;
                int bo = b.Order <= 0 ? int.MaxValue : b.Order;
                int cmp = ao.CompareTo(bo);
                if (cmp != 0) return cmp;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Reloads every group on each call, so the result always reflects the saved data rather
        /// than any cached copy. The id comparison ignores case.
        /// </summary>
        public static KoseliGradingGroupRecord GetGradingGroup(Database db, string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId)) return null;
            foreach (KoseliGradingGroupRecord group in LoadGradingGroups(db))
                if (string.Equals(group.GroupId, groupId, StringComparison.OrdinalIgnoreCase))
                    return group;
            return null;
        }

        /// <summary>
        /// Returns the first group in sorted order whose root or member list holds the id. When the
        /// id sits in several groups, the group with the lowest positive order wins.
        /// </summary>
        public static KoseliGradingGroupRecord FindGroupContainingObject(Database db, ObjectId objectId)
        {
            if (db == null || objectId.IsNull || !objectId.IsValid) return null;
            foreach (KoseliGradingGroupRecord group in LoadGradingGroups(db))
            {
                if (group.RootFeatureLineId == objectId) return group;
                foreach (ObjectId id in group.MemberIds)
                    if (id == objectId) return group;
            }
            return null;
        }

        public static bool IsObjectInGroup(Database db, string groupId, ObjectId objectId)
        {
            KoseliGradingGroupRecord group = GetGradingGroup(db, groupId);
            if (group == null || objectId.IsNull || !objectId.IsValid) return false;
            if (group.RootFeatureLineId == objectId) return true;
            return group.MemberIds.Contains(objectId);
        }

        /// <summary>
        /// The new order is one more than the highest existing order, or 1 when there are no
        /// groups. For example, orders 1 and 3 give 4. The root is also stored as the first member,
        /// and the record is saved before it is returned.
        /// </summary>
        public static KoseliGradingGroupRecord CreateGradingGroup(Database db, ObjectId rootFeatureLineId)
        {
            if (db == null || rootFeatureLineId.IsNull || !rootFeatureLineId.IsValid) return null;

            int nextOrder = 1;
            foreach (KoseliGradingGroupRecord group in LoadGradingGroups(db))
                if (group.Order >= nextOrder)
                    nextOrder = group.Order + 1;

            KoseliGradingGroupRecord newGroup = new KoseliGradingGroupRecord();
            // The "N" format gives 32 hex digits with no hyphens, so the saved key is "GROUP_"
            // followed by those digits.
            newGroup.GroupId = Guid.NewGuid().ToString("N");
            newGroup.Order = nextOrder;
            newGroup.Name = "GradingGrup" + nextOrder.ToString(CultureInfo.InvariantCulture);
            newGroup.RootFeatureLineId = rootFeatureLineId;
            newGroup.MemberIds.Add(rootFeatureLineId);
            SaveGradingGroup(db, newGroup);
            return newGroup;
        }

        /// <summary>
        /// Null and invalid ids and ids already present are skipped. The group is saved even when
        /// nothing was added.
        /// </summary>
        public static void AddMembersToGroup(Database db, string groupId, IEnumerable<ObjectId> ids)
        {
            if (db == null || string.IsNullOrWhiteSpace(groupId) || ids == null) return;
            KoseliGradingGroupRecord group = GetGradingGroup(db, groupId);
            if (group == null) return;
            foreach (ObjectId id in ids)
            {
                if (id.IsNull || !id.IsValid) continue;
                if (!group.MemberIds.Contains(id)) group.MemberIds.Add(id);
            }
            SaveGradingGroup(db, group);
        }

        /// <summary>
        /// Collects every object a grading step produced, plus its source line and, for
        /// between-feature-line grading only, its target line. Null ids from an empty result slot
        /// are passed on and then filtered out by AddMembersToGroup.
        /// </summary>
        public static void AddGradingResultToGroup(Database db, string groupId, KoseliGradingOptions options, KoseliGradingResult result)
        {
            if (db == null || string.IsNullOrWhiteSpace(groupId) || options == null || result == null) return;
            List<ObjectId> ids = new List<ObjectId>();
            ids.Add(options.SourceFeatureLineId);
            if (options.Criterion == GradingCriterion.BetweenFeatureLines) ids.Add(options.TargetFeatureLineId);
            ids.Add(result.DaylightFeatureLineId);
            ids.Add(result.GradingSurfaceId);
            ids.AddRange(result.CornerFeatureLineIds);
            ids.AddRange(result.HatchLineIds);
            ids.AddRange(result.SurfaceTieLineIds);
            ids.AddRange(result.SurfaceEdgeLineIds);
            ids.AddRange(result.IntersectionLineIds);
            AddMembersToGroup(db, groupId, ids);
        }

        /// <summary>
        /// Keeps only members that can still be opened and are not erased, then saves the trimmed
        /// list.
        /// </summary>
        public static void PruneGroupMembers(Database db, string groupId)
        {
            KoseliGradingGroupRecord group = GetGradingGroup(db, groupId);
            if (group == null) return;
            List<ObjectId> valid = new List<ObjectId>();
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in group.MemberIds)
                    {
                        // A failure on one member only drops that member. A failure of the whole
                        // transaction leaves only the members confirmed up to that point.
                        if (id.IsNull || !id.IsValid) continue;
                        try
                        {
                            DBObject obj = tr.GetObject(id, OpenMode.ForRead, true);
                            if (obj != null && !obj.IsErased) valid.Add(id);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { }
            group.MemberIds = valid;
            // The root and the total surface are added back without checking whether they were
            // erased. The root goes to the front of the list and the total surface to the end.
            if (!group.RootFeatureLineId.IsNull && !group.MemberIds.Contains(group.RootFeatureLineId))
                group.MemberIds.Insert(0, group.RootFeatureLineId);
            if (!group.TotalSurfaceId.IsNull && !group.MemberIds.Contains(group.TotalSurfaceId))
                group.MemberIds.Add(group.TotalSurfaceId);
            SaveGradingGroup(db, group);
        }

        /// <summary>
        /// Each distinct valid member is opened in its own read-only transaction, which is never
        /// committed. Erased or unreadable members add to no count.
        /// </summary>
        public static void CountGroupMembers(Database db, KoseliGradingGroupRecord group, out int featureLineCount, out int surfaceCount, out int otherCount)
        {
            featureLineCount = 0; surfaceCount = 0; otherCount = 0;
            if (db == null || group == null) return;
            HashSet<ObjectId> unique = new HashSet<ObjectId>();
            foreach (ObjectId id in group.MemberIds)
            {
                if (id.IsNull || !id.IsValid) continue;
                // Duplicate ids are counted once.
                if (!unique.Add(id)) continue;
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        DBObject obj = tr.GetObject(id, OpenMode.ForRead, true);
                        if (obj == null || obj.IsErased) { continue; }
                        if (obj is FeatureLine) featureLineCount++;
                        else if (obj is TinSurface || obj is TinVolumeSurface) surfaceCount++;
                        else otherCount++;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// An explicit group id on the step's options wins. Otherwise the group is found through
        /// the step's source feature line, and the result is empty when no group holds it.
        /// </summary>
        public static string GetEffectiveGroupId(Database db, KoseliGradingAssociation step)
        {
            if (step == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(step.Options.GroupId)) return step.Options.GroupId;
            KoseliGradingGroupRecord group = FindGroupContainingObject(db, step.Options.SourceFeatureLineId);
            return group == null ? string.Empty : group.GroupId;
        }

        /// <summary>
        /// Attaches each stored step to a group, in this order: by its explicit group id, then by
        /// the group holding its source feature line, then by creating a new group rooted at that
        /// line. The step's produced objects are then added as members. Each step reloads and
        /// rewrites group data, so steps handled later see groups created for earlier ones.
        /// </summary>
        public static void EnsureGroupsForExistingSteps(Database db)
        {
            if (db == null) return;
            List<KoseliGradingAssociation> steps = LoadAllStepAssociations(db);
            foreach (KoseliGradingAssociation step in steps)
            {
                KoseliGradingGroupRecord group = null;
                if (!string.IsNullOrWhiteSpace(step.Options.GroupId)) group = GetGradingGroup(db, step.Options.GroupId);
                if (group == null) group = FindGroupContainingObject(db, step.Options.SourceFeatureLineId);
                if (group == null) group = CreateGradingGroup(db, step.Options.SourceFeatureLineId);
                if (group != null) AddGradingResultToGroup(db, group.GroupId, step.Options, step.Result);
            }
        }

        /// <summary>
        /// Picks the feature line to continue grading from in a group.
        /// </summary>
        public static ObjectId GetPreferredSourceFeatureLineForGroup(Database db, string groupId)
        {
            if (db == null || string.IsNullOrWhiteSpace(groupId)) return ObjectId.Null;
            List<KoseliGradingAssociation> steps = LoadAllStepAssociations(db);
            // Steps are walked from the last to the first, so the most recently stored step of the
            // group is tried first.
            for (int i = steps.Count - 1; i >= 0; i--)
            {
                KoseliGradingAssociation step = steps[i];
                if (!string.Equals(GetEffectiveGroupId(db, step), groupId, StringComparison.OrdinalIgnoreCase)) continue;
                // Within a step, the daylight line is preferred, then the target line when the
                // criterion is between feature lines, then the source line. The first one that is
                // still a non-erased feature line is returned.
                foreach (ObjectId id in new ObjectId[] { step.Result.DaylightFeatureLineId, step.Options.Criterion == GradingCriterion.BetweenFeatureLines ? step.Options.TargetFeatureLineId : ObjectId.Null, step.Options.SourceFeatureLineId })
                {
                    if (id.IsNull || !id.IsValid) continue;
                    try
                    {
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            FeatureLine fl = tr.GetObject(id, OpenMode.ForRead, true) as FeatureLine;
                            if (fl != null && !fl.IsErased) return id;
                        }
                    }
                    catch { }
                }
            }
            // When no step gives a usable line, the group's root is returned, even if it has been
            // erased. A missing group gives ObjectId.Null.
            KoseliGradingGroupRecord group = GetGradingGroup(db, groupId);
            return group == null ? ObjectId.Null : group.RootFeatureLineId;
        }

        /// <summary>
        /// Rewrites the group's whole Xrecord from the record, creating the groups dictionary and
        /// the Xrecord when they are missing. A record without a group id is not saved.
        /// </summary>
        private static void SaveGradingGroup(Database db, KoseliGradingGroupRecord group)
        {
            if (db == null || group == null || string.IsNullOrWhiteSpace(group.GroupId)) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            DocumentLock docLock = null;
            try
            {
                // The document is locked only when the database belongs to the active document.
                // The lock is released in the finally block, even when the save throws.
                if (doc != null && doc.Database == db)
                    docLock = doc.LockDocument();

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                    // Returning here, or at the later null checks, disposes the transaction
                    // without committing it, so nothing is written.
                    if (named == null) return;

                    DBDictionary groups;
                    if (named.Contains(GroupsDictionaryKey))
                        groups = tr.GetObject(named.GetAt(GroupsDictionaryKey), OpenMode.ForWrite) as DBDictionary;
                    else
                    {
                        groups = new DBDictionary();
                        named.SetAt(GroupsDictionaryKey, groups);
                        tr.AddNewlyCreatedDBObject(groups, true);
                    }
                    if (groups == null) return;

                    string key = "GROUP_" + group.GroupId;
                    Xrecord xrec;
                    if (groups.Contains(key))
                        xrec = tr.GetObject(groups.GetAt(key), OpenMode.ForWrite) as Xrecord;
                    else
                    {
                        xrec = new Xrecord();
                        groups.SetAt(key, xrec);
                        tr.AddNewlyCreatedDBObject(xrec, true);
                    }
                    if (xrec == null) return;

                    List<TypedValue> values = new List<TypedValue>();
                    values.Add(new TypedValue((int)DxfCode.Text, "VERSION=1"));
                    values.Add(new TypedValue((int)DxfCode.Text, "ID=" + group.GroupId));
                    values.Add(new TypedValue((int)DxfCode.Text, "NAME=" + (group.Name ?? string.Empty)));
                    values.Add(new TypedValue((int)DxfCode.Text, "ORDER=" + group.Order.ToString(CultureInfo.InvariantCulture)));
                    values.Add(new TypedValue((int)DxfCode.Text, "ROOT=" + HandleText(group.RootFeatureLineId)));
                    // Members are written once per handle text, compared without case, and ids
                    // whose handle text is blank are left out. This keeps repeated saves from
                    // growing duplicate MEMBER lines.
                    HashSet<string> writtenMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ObjectId id in group.MemberIds)
                    {
                        string handle = HandleText(id);
                        if (!string.IsNullOrWhiteSpace(handle) && writtenMembers.Add(handle))
                            values.Add(new TypedValue((int)DxfCode.Text, "MEMBER=" + handle));
                    }
                    values.Add(new TypedValue((int)DxfCode.Text, "TOTAL=" + HandleText(group.TotalSurfaceId)));
                    values.Add(new TypedValue((int)DxfCode.Text, "TOTALNAME=" + (group.TotalSurfaceName ?? string.Empty)));
                    xrec.Data = new ResultBuffer(values.ToArray());
                    tr.Commit();
                }
            }
            finally
            {
                if (docLock != null) docLock.Dispose();
            }
        }

        /// <summary>
        /// Replaces the group's total surface and keeps the member list in step with it, so the old
        /// surface is no longer a member and the new one is. A null surfaceId clears the total and
        /// adds nothing.
        /// </summary>
        private static void SetGroupTotalSurface(Database db, string groupId, ObjectId surfaceId, string surfaceName)
        {
            KoseliGradingGroupRecord group = GetGradingGroup(db, groupId);
            if (group == null) return;

            ObjectId oldTotal = group.TotalSurfaceId;
            // List.Remove drops only the first matching entry. Members are unique by handle once
            // saved.
            if (!oldTotal.IsNull) group.MemberIds.Remove(oldTotal);

            group.TotalSurfaceId = surfaceId;
            group.TotalSurfaceName = surfaceName ?? string.Empty;
            if (!surfaceId.IsNull && surfaceId.IsValid && !group.MemberIds.Contains(surfaceId))
                group.MemberIds.Add(surfaceId);

            SaveGradingGroup(db, group);
        }

        /// <summary>
        /// Returns a readable label for dialogs: the name of a feature line, TIN surface or volume
        /// surface when it is set. Otherwise any other entity gives its type name and handle, for
        /// example "Line [2A]". Non-entities, null ids and failures give "-".
        /// </summary>
        public static string GetObjectDisplayName(Database db, ObjectId id)
        {
            if (db == null || id.IsNull || !id.IsValid) return "-";
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Erased objects are opened too and are not filtered here, so an erased object
                    // can still return a name.
                    DBObject obj = tr.GetObject(id, OpenMode.ForRead, true);
                    FeatureLine fl = obj as FeatureLine;
                    if (fl != null && !string.IsNullOrWhiteSpace(fl.Name)) return fl.Name;
                    TinSurface ts = obj as TinSurface;
                    if (ts != null && !string.IsNullOrWhiteSpace(ts.Name)) return ts.Name;
                    TinVolumeSurface tvs = obj as TinVolumeSurface;
                    if (tvs != null && !string.IsNullOrWhiteSpace(tvs.Name)) return tvs.Name;
                    Autodesk.AutoCAD.DatabaseServices.Entity ent = obj as Autodesk.AutoCAD.DatabaseServices.Entity;
                    if (ent != null) return ent.GetType().Name + " [" + ent.Handle.ToString() + "]";
                }
            }
            catch { }
            return "-";
        }

        /// <summary>
        /// Returns an empty string for anything that is not a non-erased feature line, and for any
        /// failure while opening it.
        /// </summary>
        public static string GetFeatureLineName(Database db, ObjectId id)
        {
            if (db == null || id.IsNull || !id.IsValid) return string.Empty;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    FeatureLine fl = tr.GetObject(id, OpenMode.ForRead, true) as FeatureLine;
                    if (fl != null && !fl.IsErased) return fl.Name ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// True only when the result lists at least one object and every listed object opens and is
        /// not erased. For example, a result whose surface exists but has one erased hatch line
        /// gives false, and a result with no objects at all also gives false.
        /// </summary>
        public static bool ResultObjectsExist(Database db, KoseliGradingResult result)
        {
            if (db == null || result == null) return false;
            List<ObjectId> ids = new List<ObjectId>();
            // Only the grading surface and daylight line are skipped when null. A null id inside
            // any of the id lists makes the whole check return false.
            if (!result.GradingSurfaceId.IsNull) ids.Add(result.GradingSurfaceId);
            if (!result.DaylightFeatureLineId.IsNull) ids.Add(result.DaylightFeatureLineId);
            ids.AddRange(result.CornerFeatureLineIds);
            ids.AddRange(result.HatchLineIds);
            ids.AddRange(result.SurfaceTieLineIds);
            ids.AddRange(result.SurfaceEdgeLineIds);
            ids.AddRange(result.IntersectionLineIds);
            if (ids.Count == 0) return false;

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        if (id.IsNull || !id.IsValid) return false;
                        DBObject obj = tr.GetObject(id, OpenMode.ForRead, true);
                        if (obj == null || obj.IsErased) return false;
                    }
                }
                return true;
            }
            catch { return false; }
        }

    }
}
