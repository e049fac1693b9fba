/*
 * Marks block references with XData under RegAppName, records their instance, component and view,
 * and finds and prunes them later by reading that XData back. StampComponent writes "KEY=value"
 * text entries, and ReadTags and TryReadComponentIdentity parse them back. GetStampedComponents
 * scans model space with that parser, and FindComponents, FindComponent and
 * NormalizeInstanceComponents filter or erase based on its result. EnsureRegApp must run in the
 * write transaction before stamping, because AutoCAD rejects XData whose application name is not
 * registered. TryReadLegacyTbmName reads a separate older format under LegacyRegAppName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    public sealed class TbmStampedComponentInfo
    {
        public Guid InstanceId { get; set; }
        public Guid ComponentId { get; set; }
        public TbmViewType ViewType { get; set; }
        public ObjectId ObjectId { get; set; } = ObjectId.Null;
    }

    public static class TbmEntityIdentityService
    {
        public const string RegAppName = "1E1_TBM";
        public const string LegacyRegAppName = "1E1";

        /// <summary>
        /// Adds the RegAppName record only when it is missing, so repeated calls are harmless; the
        /// table is upgraded to write only in that case.
        /// </summary>
        public static void EnsureRegApp(Transaction tr, Database db)
        {
            if (!(tr.GetObject(db.RegAppTableId, OpenMode.ForRead) is RegAppTable regAppTable))
                return;

            if (regAppTable.Has(RegAppName))
                return;

            regAppTable.UpgradeOpen();
            RegAppTableRecord regAppRecord = new RegAppTableRecord
            {
                Name = RegAppName
            };
            regAppTable.Add(regAppRecord);
            tr.AddNewlyCreatedDBObject(regAppRecord, true);
        }

        /// <summary>
        /// The XData written here looks like VERSION=2, TYPE=COMPONENT, INSTANCE and COMPONENT as
        /// 32-digit "N" Guids, and VIEW=PLAN for TbmViewType.Plan. VERSION and TYPE are stored but
        /// are not checked when the data is read back.
        /// </summary>
        public static void StampComponent(BlockReference blockReference, Guid instanceId, Guid componentId, TbmViewType viewType)
        {
            blockReference.XData = new ResultBuffer(
                new TypedValue(1001, RegAppName),
                new TypedValue(1000, "VERSION=2"),
                new TypedValue(1000, "TYPE=COMPONENT"),
                new TypedValue(1000, $"INSTANCE={instanceId:N}"),
                new TypedValue(1000, $"COMPONENT={componentId:N}"),
                new TypedValue(1000, $"VIEW={viewType.ToString().ToUpperInvariant()}"));
        }

        /// <summary>
        /// Returns the first match in model space order, or ObjectId.Null. Duplicates can exist
        /// until NormalizeInstanceComponents removes them.
        /// </summary>
        public static ObjectId FindComponent(
            Transaction tr,
            BlockTableRecord modelSpace,
            Guid instanceId,
            Guid componentId,
            TbmViewType viewType)
        {
            List<ObjectId> ids = FindComponents(tr, modelSpace, instanceId, componentId, viewType);
            return ids.Count == 0 ? ObjectId.Null : ids[0];
        }

        public static List<ObjectId> FindComponents(
            Transaction tr,
            BlockTableRecord modelSpace,
            Guid instanceId,
            Guid componentId,
            TbmViewType viewType)
        {
            return GetStampedComponents(tr, modelSpace)
                .Where(x => x.InstanceId == instanceId && x.ComponentId == componentId && x.ViewType == viewType)
                .Select(x => x.ObjectId)
                .ToList();
        }

        /// <summary>
        /// Walks every entity in model space and keeps only live block references whose XData
        /// parses into a full identity. When instanceId is given, other instances are dropped. A
        /// null transaction or space gives an empty list.
        /// </summary>
        public static List<TbmStampedComponentInfo> GetStampedComponents(
            Transaction tr,
            BlockTableRecord modelSpace,
            Guid? instanceId = null)
        {
            List<TbmStampedComponentInfo> result = new List<TbmStampedComponentInfo>();
            if (tr == null || modelSpace == null)
                return result;

            foreach (ObjectId id in modelSpace)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead, false) is BlockReference br))
                    continue;

                if (br.IsErased)
                    continue;

                if (!TryReadComponentIdentity(br, out Guid foundInstanceId, out Guid foundComponentId, out TbmViewType foundViewType))
                    continue;

                if (instanceId.HasValue && foundInstanceId != instanceId.Value)
                    continue;

                result.Add(new TbmStampedComponentInfo
                {
                    ObjectId = id,
                    InstanceId = foundInstanceId,
                    ComponentId = foundComponentId,
                    ViewType = foundViewType
                });
            }

            return result;
        }

        /// <summary>
        /// Erases every stamped reference of the instance that is not expected for its view, and
        /// every later copy of an expected one. Views other than Plan are checked against the
        /// profile set, and a null set counts as empty. Example: plan ids {A} and profile ids {}
        /// with model space holding plan A twice and profile B gives the first plan A kept, the
        /// second erased, B erased, and a return value of 2.
        /// </summary>
        public static int NormalizeInstanceComponents(
            Transaction tr,
            BlockTableRecord modelSpace,
            Guid instanceId,
            IEnumerable<Guid> expectedPlanComponentIds,
            IEnumerable<Guid> expectedProfileComponentIds)
        {
            HashSet<Guid> expectedPlanIds = new HashSet<Guid>(expectedPlanComponentIds ?? Enumerable.Empty<Guid>());
            HashSet<Guid> expectedProfileIds = new HashSet<Guid>(expectedProfileComponentIds ?? Enumerable.Empty<Guid>());
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int erasedCount = 0;

            foreach (TbmStampedComponentInfo info in GetStampedComponents(tr, modelSpace, instanceId))
            {
                bool shouldKeep = info.ViewType == TbmViewType.Plan
                    ? expectedPlanIds.Contains(info.ComponentId)
                    : expectedProfileIds.Contains(info.ComponentId);
                string key = $"{info.ViewType}:{info.ComponentId:N}";
                // Add fails for a key that has already been seen, so only the first copy reached
                // in model space order is kept.
                bool duplicateExpected = shouldKeep && !keep.Add(key);
                if (shouldKeep && !duplicateExpected)
                    continue;

                // The object is reopened for write because the scan only opened it for read, and
                // references that are already erased are not counted.
                if (!(tr.GetObject(info.ObjectId, OpenMode.ForWrite, false) is BlockReference br) || br.IsErased)
                    continue;

                br.Erase();
                erasedCount++;
            }

            return erasedCount;
        }

        /// <summary>
        /// Needs at least the app name plus one value, with the first value equal to
        /// LegacyRegAppName (case-insensitive). It returns the first non-blank 1000 string,
        /// trimmed. For example, an entry of "  TBM-2 " yields "TBM-2".
        /// </summary>
        public static bool TryReadLegacyTbmName(BlockReference br, out string tbmName)
        {
            tbmName = string.Empty;
            if (br == null || br.XData == null)
                return false;

            TypedValue[] values = br.XData.AsArray();
            if (values.Length < 2 ||
                !string.Equals(Convert.ToString(values[0].Value), LegacyRegAppName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            for (int i = 1; i < values.Length; i++)
            {
                if (values[i].TypeCode != 1000)
                    continue;

                string s = Convert.ToString(values[i].Value) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(s))
                {
                    tbmName = s.Trim();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// All three tags must be present and parse. On failure the out values are not reliable,
        /// and callers use them only when this returns true.
        /// </summary>
        private static bool TryReadComponentIdentity(BlockReference br, out Guid instanceId, out Guid componentId, out TbmViewType viewType)
        {
            instanceId = Guid.Empty;
            componentId = Guid.Empty;
            viewType = TbmViewType.Plan;

            Dictionary<string, string> tags = ReadTags(br.XData);
            if (!tags.TryGetValue("INSTANCE", out string instanceText) ||
                !tags.TryGetValue("COMPONENT", out string componentText) ||
                !tags.TryGetValue("VIEW", out string viewText))
            {
                return false;
            }

            if (!Guid.TryParse(instanceText, out instanceId) || !Guid.TryParse(componentText, out componentId))
                return false;
            // The comparison ignores case, so the upper-cased VIEW written by StampComponent maps
            // back to the enum member.
            return Enum.TryParse(viewText, true, out viewType);
        }

        /// <summary>
        /// Returns an empty map unless the first XData value equals RegAppName. Keys are
        /// case-insensitive.
        /// </summary>
        private static Dictionary<string, string> ReadTags(ResultBuffer xdata)
        {
            Dictionary<string, string> tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (xdata == null)
                return tags;

            TypedValue[] values = xdata.AsArray();
            if (values.Length == 0 ||
                !string.Equals(Convert.ToString(values[0].Value), RegAppName, StringComparison.OrdinalIgnoreCase))
            {
                return tags;
            }

            for (int i = 1; i < values.Length; i++)
            {
                if (values[i].TypeCode != 1000)
                    continue;

                string item = Convert.ToString(values[i].Value) ?? string.Empty;
                int separatorIndex = item.IndexOf('=');
                // Entries with no '=' or with '=' as the first character have no key and are
                // skipped.
                if (separatorIndex <= 0)
                    continue;

                // The entry is split at the first '=', so "COMPONENT=a=b" stores "a=b". A repeated
                // key keeps its last value.
                tags[item.Substring(0, separatorIndex)] = item.Substring(separatorIndex + 1);
            }

            return tags;
        }
    }
}
