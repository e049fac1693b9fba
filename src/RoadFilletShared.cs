/*
 * Holds the data for road-edge target assignments and fragment and candidate checks, and keeps one
 * saved subassembly-target mapping per role key in the drawing. Each mapping is written as an
 * Xrecord of 13 text values under its role key, inside one dictionary in the named objects
 * dictionary. Discovery first finds the named assembly in model space and collects its subassembly
 * names. It then reads the targets of every corridor baseline region, keeps those tied to that
 * assembly, and removes duplicates. It returns these candidates together with any saved mapping
 * for the role. The Document-level calls lock the document and run their own transaction, while
 * the Database overload of Load reads inside a transaction the caller owns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Gathers one baseline, its region name, the road-edge object ids and a target mapping, plus a
    /// flag telling whether existing offset targets are cleared. The id list starts empty, never
    /// null, so callers can add to it straight away.
    /// </summary>
    internal sealed class PendingRoadEdgeTargetAssignment
    {
        public Baseline Baseline { get; set; }
        public string RegionName { get; set; }
        public bool ClearExistingOffsetTargets { get; set; }
        public List<ObjectId> RoadEdgeTargetIds { get; set; } = new List<ObjectId>();
        public KavsakTargetMapping TargetMapping { get; set; }
        public string Context { get; set; }
    }

    /// <summary>
    /// Like the single-side assignment, but it keeps left and right road-edge ids in separate
    /// lists, and both start empty.
    /// </summary>
    internal sealed class PendingFullRoadTargetAssignment
    {
        public Baseline Baseline { get; set; }
        public string RegionName { get; set; }
        public List<ObjectId> LeftRoadEdgeTargetIds { get; set; } = new List<ObjectId>();
        public List<ObjectId> RightRoadEdgeTargetIds { get; set; } = new List<ObjectId>();
        public KavsakTargetMapping TargetMapping { get; set; }
        public string Context { get; set; }
    }

    /// <summary>
    /// Result of checking one road-edge object against a station range. RejectionReason goes with
    /// an IsValid value of false.
    /// </summary>
    internal sealed class RoadEdgeFragmentEvaluation
    {
        public ObjectId ObjectId { get; set; }
        public bool IsValid { get; set; }
        public double StationStart { get; set; }
        public double StationEnd { get; set; }
        public double OverlapLength { get; set; }
        public double AverageOffset { get; set; }
        public double AverageParallelScore { get; set; }
        public double ExpectedOffsetDifference { get; set; }
        public string LayerName { get; set; }
        public string RejectionReason { get; set; }
    }

    /// <summary>
    /// Result of checking a candidate road-edge object over sampled stations. Its width figures
    /// feed BuildSummary.
    /// </summary>
    internal sealed class RoadEdgeCandidateEvaluation
    {
        public ObjectId ObjectId { get; set; }
        public bool IsValid { get; set; }
        public int ValidSampleCount { get; set; }
        public double AverageOffset { get; set; }
        public double OffsetRange { get; set; }
        public double AverageStationGap { get; set; }
        public double AverageParallelScore { get; set; }
        public double Score { get; set; }
        public string RejectionReason { get; set; }

        /// <summary>
        /// Returns the rejection reason when the candidate is invalid, or an empty string if there
        /// is no reason. Otherwise it builds a Turkish sentence. For example, 12 samples, an
        /// average of 7.5 and a range of 0.3 give "12 örnekte doğrulandı; ortalama genişlik 7.50 m;
        /// genişlik değişimi 0.30 m.". The invariant culture keeps the decimal point as "."
        /// whatever the user's locale is.
        /// </summary>
        public string BuildSummary()
        {
            if (!IsValid)
                return RejectionReason ?? string.Empty;

            return
                ValidSampleCount.ToString(CultureInfo.InvariantCulture) +
                " örnekte doğrulandı; ortalama genişlik " +
                AverageOffset.ToString("F2", CultureInfo.InvariantCulture) +
                " m; genişlik değişimi " +
                OffsetRange.ToString("F2", CultureInfo.InvariantCulture) +
                " m.";
        }
    }

    /// <summary>
    /// Describes one baseline region by its station bounds, together with how many fillet road
    /// influences fall on it. SingleInfluence holds the influence when there is only one.
    /// </summary>
    internal sealed class RegionDecision
    {
        public BaselineRegion Region { get; set; }
        public string RegionName { get; set; }
        public double RegionStart { get; set; }
        public double RegionEnd { get; set; }
        public int InfluenceCount { get; set; }
        public FilletRoadInfluence SingleInfluence { get; set; }
    }

    /// <summary>
    /// Role keys used as the Xrecord keys in the mapping dictionary. Changing a value would stop
    /// mappings already saved under the old key from being found.
    /// </summary>
    internal static class KavsakTargetMappingRoles
    {
        public const string RightHalfRoad = "RIGHT_HALF_ROAD";
        public const string LeftHalfRoad = "LEFT_HALF_ROAD";
        public const string Road1 = "ROAD_1";
        public const string Road2 = "ROAD_2";
        public const string Fillet = "FILLET";

        /// <summary>
        /// Matches the key case-insensitively and returns a Turkish label. An unknown key is
        /// returned unchanged, and null gives an empty string.
        /// </summary>
        public static string GetDisplayName(string roleKey)
        {
            if (string.Equals(roleKey, Road1, StringComparison.OrdinalIgnoreCase))
                return "1. Yol (uzun/ana yol öncelikli)";

            if (string.Equals(roleKey, Road2, StringComparison.OrdinalIgnoreCase))
                return "2. Yol (diğer/bağlantı yolu)";

            if (string.Equals(roleKey, RightHalfRoad, StringComparison.OrdinalIgnoreCase))
                return "Sağ yarım yol (eski kayıt)";

            if (string.Equals(roleKey, LeftHalfRoad, StringComparison.OrdinalIgnoreCase))
                return "Sol yarım yol (eski kayıt)";

            if (string.Equals(roleKey, Fillet, StringComparison.OrdinalIgnoreCase))
                return "Fillet kavşak";

            return roleKey ?? string.Empty;
        }
    }

    /// <summary>
    /// Describes a subassembly target by its subassembly name, logical name, display name and
    /// target type. It is used to find the same target again later.
    /// </summary>
    internal sealed class KavsakTargetIdentity
    {
        public string SubassemblyName { get; set; }
        public string LogicalName { get; set; }
        public string DisplayName { get; set; }
        public SubassemblyLogicalNameType TargetType { get; set; }

        public KavsakTargetIdentity()
        {
            SubassemblyName = string.Empty;
            LogicalName = string.Empty;
            DisplayName = string.Empty;
        }

        /// <summary>
        /// Looks only at the three names and ignores TargetType, so an identity with blank names
        /// counts as empty whatever its type is.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return
                    string.IsNullOrWhiteSpace(SubassemblyName) &&
                    string.IsNullOrWhiteSpace(LogicalName) &&
                    string.IsNullOrWhiteSpace(DisplayName);
            }
        }

        /// <summary>
        /// Strict match. The types must be equal, and each name that is not blank must equal the
        /// target's name, ignoring case. Blank names act as wildcards. For example, an identity
        /// with only LogicalName "A" and type Offset matches any Offset target whose logical name
        /// is "a", from any subassembly.
        /// </summary>
        public bool Matches(SubassemblyTargetInfo target)
        {
            if (target == null)
                return false;

            if (target.TargetType != TargetType)
                return false;

            if (!string.IsNullOrWhiteSpace(SubassemblyName) &&
                !string.Equals(SubassemblyName, target.SubassemblyName, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.IsNullOrWhiteSpace(LogicalName) &&
                !string.Equals(LogicalName, target.LogicalName, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.IsNullOrWhiteSpace(DisplayName) &&
                !string.Equals(DisplayName, target.DisplayName, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Looser match that ignores the subassembly name. The types must still be equal, and then
        /// an equal logical name or an equal display name is enough. If both names are blank the
        /// result is false, unlike Matches, which would accept the target.
        /// </summary>
        public bool MatchesRelaxed(SubassemblyTargetInfo target)
        {
            if (target == null || target.TargetType != TargetType)
                return false;

            if (!string.IsNullOrWhiteSpace(LogicalName) &&
                string.Equals(LogicalName, target.LogicalName, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(DisplayName) &&
                string.Equals(DisplayName, target.DisplayName, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Copies the target's names and turns null names into empty strings. The result is null
        /// only when the target is null.
        /// </summary>
        public static KavsakTargetIdentity FromTarget(SubassemblyTargetInfo target)
        {
            if (target == null)
                return null;

            return new KavsakTargetIdentity
            {
                SubassemblyName = target.SubassemblyName ?? string.Empty,
                LogicalName = target.LogicalName ?? string.Empty,
                DisplayName = target.DisplayName ?? string.Empty,
                TargetType = target.TargetType
            };
        }
    }

    /// <summary>
    /// Saved link from one role to an assembly, given by name and handle text, with its horizontal
    /// and elevation target identities. Either identity may be null.
    /// </summary>
    internal sealed class KavsakTargetMapping
    {
        public string RoleKey { get; set; }
        public string AssemblyName { get; set; }
        public string AssemblyHandle { get; set; }
        public KavsakTargetIdentity HorizontalTarget { get; set; }
        public KavsakTargetIdentity ElevationTarget { get; set; }

        public KavsakTargetMapping()
        {
            RoleKey = string.Empty;
            AssemblyName = string.Empty;
            AssemblyHandle = string.Empty;
        }
    }

    internal sealed class KavsakTargetCandidate
    {
        public string SubassemblyName { get; set; }
        public string LogicalName { get; set; }
        public string DisplayName { get; set; }
        public SubassemblyLogicalNameType TargetType { get; set; }
        public string TypeText { get { return TargetType.ToString(); } }
        /// <summary>
        /// Offset and Width targets can serve as horizontal targets, and Elevation and Height
        /// targets as elevation ones. Any other type is neither.
        /// </summary>
        public bool CanBeHorizontal { get { return TargetType == SubassemblyLogicalNameType.Offset || TargetType == SubassemblyLogicalNameType.Width; } }
        public bool CanBeElevation { get { return TargetType == SubassemblyLogicalNameType.Elevation || TargetType == SubassemblyLogicalNameType.Height; } }

        public KavsakTargetIdentity ToIdentity()
        {
            return new KavsakTargetIdentity
            {
                SubassemblyName = SubassemblyName ?? string.Empty,
                LogicalName = LogicalName ?? string.Empty,
                DisplayName = DisplayName ?? string.Empty,
                TargetType = TargetType
            };
        }
    }

    /// <summary>
    /// Everything needed to pick targets for one role: the found assembly, its candidate targets
    /// sorted for display, and the mapping saved earlier, if there is one.
    /// </summary>
    internal sealed class KavsakTargetRoleContext
    {
        public string RoleKey { get; set; }
        public string RoleDisplayName { get; set; }
        public string AssemblyName { get; set; }
        public string AssemblyHandle { get; set; }
        public List<KavsakTargetCandidate> Candidates { get; set; }
        public KavsakTargetMapping SavedMapping { get; set; }

        public KavsakTargetRoleContext()
        {
            RoleKey = string.Empty;
            RoleDisplayName = string.Empty;
            AssemblyName = string.Empty;
            AssemblyHandle = string.Empty;
            Candidates = new List<KavsakTargetCandidate>();
        }
    }

    internal static class KavsakTargetMappingRepository
    {
        /// <summary>
        /// Entry name under the named objects dictionary. It holds a dictionary with one Xrecord
        /// per role key.
        /// </summary>
        private const string DictionaryName = "1E1_KAVSAK_TARGET_MAPPING";

        /// <summary>
        /// Returns null for a null document or a blank key. Otherwise it locks the document, reads
        /// through the Database overload, and commits the read-only transaction.
        /// </summary>
        public static KavsakTargetMapping Load(Document document, string roleKey)
        {
            if (document == null || string.IsNullOrWhiteSpace(roleKey))
                return null;

            using (document.LockDocument())
            using (Transaction tr = document.Database.TransactionManager.StartTransaction())
            {
                KavsakTargetMapping mapping = Load(document.Database, tr, roleKey);
                tr.Commit();
                return mapping;
            }
        }

        /// <summary>
        /// Needs an open transaction from the caller. It returns null at each step where the
        /// dictionary, the role entry or the Xrecord is missing.
        /// </summary>
        public static KavsakTargetMapping Load(Database database, Transaction tr, string roleKey)
        {
            if (database == null || tr == null || string.IsNullOrWhiteSpace(roleKey))
                return null;

            DBDictionary root = tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead, false) as DBDictionary;

            if (root == null || !root.Contains(DictionaryName))
                return null;

            ObjectId dictionaryId = root.GetAt(DictionaryName);
            DBDictionary roleDictionary = tr.GetObject(dictionaryId, OpenMode.ForRead, false) as DBDictionary;

            if (roleDictionary == null || !roleDictionary.Contains(roleKey))
                return null;

            Xrecord xrecord = tr.GetObject(roleDictionary.GetAt(roleKey), OpenMode.ForRead, false) as Xrecord;

            if (xrecord == null || xrecord.Data == null)
                return null;

            TypedValue[] values = xrecord.Data.AsArray();

            // Needs the full layout: 3 header texts, then two identities of 5 texts each, which
            // makes 13. Shorter records are treated as not saved.
            if (values == null || values.Length < 13)
                return null;

            // Any error while turning the values back into a mapping gives null instead of an
            // exception.
            try
            {
                KavsakTargetMapping mapping = new KavsakTargetMapping();
                mapping.RoleKey = Convert.ToString(values[0].Value) ?? string.Empty;
                mapping.AssemblyName = Convert.ToString(values[1].Value) ?? string.Empty;
                mapping.AssemblyHandle = Convert.ToString(values[2].Value) ?? string.Empty;
                // The horizontal identity is in slots 3 to 7 and the elevation identity in slots 8
                // to 12, in the order AddIdentity writes them.
                mapping.HorizontalTarget = ReadIdentity(values, 3);
                mapping.ElevationTarget = ReadIdentity(values, 8);
                return mapping;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the mapping dictionary if it is missing. Then, for each mapping with a role key
        /// that is not blank, it overwrites the existing Xrecord or creates a new one. Roles not in
        /// the list stay as they were. Null mappings and blank keys are skipped.
        /// </summary>
        public static void Save(Document document, IEnumerable<KavsakTargetMapping> mappings)
        {
            if (document == null || mappings == null)
                return;

            using (document.LockDocument())
            using (Transaction tr = document.Database.TransactionManager.StartTransaction())
            {
                DBDictionary root = tr.GetObject(document.Database.NamedObjectsDictionaryId, OpenMode.ForWrite, false) as DBDictionary;

                // Returning before Commit leaves the transaction to be disposed without
                // committing, so nothing is written.
                if (root == null)
                    return;

                DBDictionary dictionary;

                if (root.Contains(DictionaryName))
                {
                    dictionary = tr.GetObject(root.GetAt(DictionaryName), OpenMode.ForWrite, false) as DBDictionary;
                }
                else
                {
                    dictionary = new DBDictionary();
                    ObjectId newDictionaryId = root.SetAt(DictionaryName, dictionary);
                    // The new dictionary must be registered with the transaction after SetAt, so
                    // that it is saved when the transaction commits.
                    tr.AddNewlyCreatedDBObject(dictionary, true);
                }

                if (dictionary == null)
                    return;

                foreach (KavsakTargetMapping mapping in mappings)
                {
                    if (mapping == null || string.IsNullOrWhiteSpace(mapping.RoleKey))
                        continue;

                    Xrecord xrecord;

                    if (dictionary.Contains(mapping.RoleKey))
                    {
                        xrecord = tr.GetObject(dictionary.GetAt(mapping.RoleKey), OpenMode.ForWrite, false) as Xrecord;
                    }
                    else
                    {
                        xrecord = new Xrecord();
                        dictionary.SetAt(mapping.RoleKey, xrecord);
                        tr.AddNewlyCreatedDBObject(xrecord, true);
                    }

                    if (xrecord == null)
                        continue;

                    // Replaces the whole record, so no fields from an older layout remain.
                    xrecord.Data = BuildResultBuffer(mapping);
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Writes the 13 slots in the exact order Load and ReadIdentity read them. Reordering these
        /// calls would break every mapping already saved.
        /// </summary>
        private static ResultBuffer BuildResultBuffer(KavsakTargetMapping mapping)
        {
            List<TypedValue> values = new List<TypedValue>();
            AddText(values, mapping.RoleKey);
            AddText(values, mapping.AssemblyName);
            AddText(values, mapping.AssemblyHandle);
            AddIdentity(values, mapping.HorizontalTarget);
            AddIdentity(values, mapping.ElevationTarget);
            return new ResultBuffer(values.ToArray());
        }

        /// <summary>
        /// A null identity still takes up five empty slots, so the elevation identity stays at slot
        /// 8. On reading, the blank names make ReadIdentity return null again.
        /// </summary>
        private static void AddIdentity(List<TypedValue> values, KavsakTargetIdentity identity)
        {
            if (identity == null)
            {
                AddText(values, string.Empty);
                AddText(values, string.Empty);
                AddText(values, string.Empty);
                AddText(values, string.Empty);
                AddText(values, string.Empty);
                return;
            }

            AddText(values, identity.SubassemblyName);
            AddText(values, identity.LogicalName);
            AddText(values, identity.DisplayName);
            AddText(values, identity.TargetType.ToString());
            // The type is stored both as its enum name and as its integer code. The reader tries
            // the code first and uses the name only if the code is not a number.
            AddText(values, ((int)identity.TargetType).ToString());
        }

        /// <summary>
        /// Returns null unless all five slots from startIndex exist. For startIndex 8 this means at
        /// least 13 values. It also returns null when all three names are blank.
        /// </summary>
        private static KavsakTargetIdentity ReadIdentity(TypedValue[] values, int startIndex)
        {
            if (values == null || startIndex < 0 || startIndex + 4 >= values.Length)
                return null;

            string subassemblyName = Convert.ToString(values[startIndex].Value) ?? string.Empty;
            string logicalName = Convert.ToString(values[startIndex + 1].Value) ?? string.Empty;
            string displayName = Convert.ToString(values[startIndex + 2].Value) ?? string.Empty;
            string type = Convert.ToString(values[startIndex + 3].Value) ?? string.Empty;
            string typeCode = Convert.ToString(values[startIndex + 4].Value) ?? string.Empty;

            if (string.IsNullOrWhiteSpace(subassemblyName) &&
                string.IsNullOrWhiteSpace(logicalName) &&
                string.IsNullOrWhiteSpace(displayName))
                return null;

            // Offset is the fallback when neither the numeric code nor the enum name can be
            // parsed.
            SubassemblyLogicalNameType targetType = SubassemblyLogicalNameType.Offset;
            int numeric;

            if (int.TryParse(typeCode, out numeric))
            {
                // The cast accepts any integer without checking that it is a defined enum member.
                targetType = (SubassemblyLogicalNameType)numeric;
            }
            else
            {
                try
                {
                    targetType = (SubassemblyLogicalNameType)Enum.Parse(typeof(SubassemblyLogicalNameType), type, true);
                }
                catch
                {
                }
            }

            return new KavsakTargetIdentity
            {
                SubassemblyName = subassemblyName,
                LogicalName = logicalName,
                DisplayName = displayName,
                TargetType = targetType
            };
        }

        private static void AddText(List<TypedValue> values, string text)
        {
            // Every slot is stored as plain text under DxfCode.Text, and null is stored as an
            // empty string.
            values.Add(new TypedValue((int)DxfCode.Text, text ?? string.Empty));
        }
    }

    internal static class KavsakTargetMappingDiscovery
    {
        /// <summary>
        /// Always returns a context. If the document, the Civil document or the assembly name is
        /// missing, only the role fields are filled, Candidates stays empty and SavedMapping stays
        /// null.
        /// </summary>
        public static KavsakTargetRoleContext BuildRoleContext(Document document, CivilDocument civilDocument, string roleKey, string assemblyName)
        {
            KavsakTargetRoleContext context = new KavsakTargetRoleContext
            {
                RoleKey = roleKey ?? string.Empty,
                RoleDisplayName = KavsakTargetMappingRoles.GetDisplayName(roleKey),
                AssemblyName = assemblyName ?? string.Empty
            };

            if (document == null || civilDocument == null || string.IsNullOrWhiteSpace(assemblyName))
                return context;

            using (document.LockDocument())
            using (Transaction tr = document.Database.TransactionManager.StartTransaction())
            {
                ObjectId assemblyId = FindAssemblyId(document.Database, tr, assemblyName);

                // If no assembly with that name is found, the candidate list stays empty, but the
                // saved mapping is still loaded below.
                if (!assemblyId.IsNull && assemblyId.IsValid)
                {
                    Assembly assembly = tr.GetObject(assemblyId, OpenMode.ForRead, false) as Assembly;

                    if (assembly != null)
                    {
                        context.AssemblyHandle = assembly.Handle.ToString();
                    }

                    // The name set is empty when the cast to Assembly failed. Then only regions
                    // that reference assemblyId directly give candidates.
                    HashSet<string> subassemblyNames = ReadAssemblySubassemblyNames(tr, assembly);
                    context.Candidates = ReadCandidates(tr, civilDocument, assemblyId, subassemblyNames);
                }

                context.SavedMapping = KavsakTargetMappingRepository.Load(document.Database, tr, roleKey);
                tr.Commit();
            }

            return context;
        }

        /// <summary>
        /// Walks model space and checks the DXF class name before opening each entity, so only
        /// assembly objects are opened. The first assembly whose name matches, ignoring case, is
        /// returned. If none matches, it returns ObjectId.Null.
        /// </summary>
        private static ObjectId FindAssemblyId(Database database, Transaction tr, string assemblyName)
        {
            BlockTable bt = tr.GetObject(database.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            BlockTableRecord ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead, false) as BlockTableRecord;

            if (ms == null)
                return ObjectId.Null;

            foreach (ObjectId id in ms)
            {
                if (id.IsNull || !id.IsValid || id.ObjectClass == null)
                    continue;

                if (!string.Equals(id.ObjectClass.DxfName, "AECC_ASSEMBLY", StringComparison.OrdinalIgnoreCase))
                    continue;

                Assembly assembly = tr.GetObject(id, OpenMode.ForRead, false) as Assembly;

                if (assembly != null &&
                    string.Equals(assembly.Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                    return id;
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Collects the names of the subassemblies in every group of the assembly into a set that
        /// ignores case, skipping blank names. An error partway through is swallowed, and the names
        /// gathered so far are returned.
        /// </summary>
        private static HashSet<string> ReadAssemblySubassemblyNames(Transaction tr, Assembly assembly)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (tr == null || assembly == null)
                return names;

            try
            {
                foreach (AssemblyGroup group in assembly.Groups)
                {
                    if (group == null)
                        continue;

                    ObjectIdCollection subIds = group.GetSubassemblyIds();

                    if (subIds == null)
                        continue;

                    foreach (ObjectId subId in subIds)
                    {
                        if (subId.IsNull || !subId.IsValid)
                            continue;

                        Autodesk.Civil.DatabaseServices.Subassembly subassembly = tr.GetObject(subId, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Subassembly;

                        if (subassembly != null && !string.IsNullOrWhiteSpace(subassembly.Name))
                            names.Add(subassembly.Name);
                    }
                }
            }
            catch
            {
            }

            return names;
        }

        /// <summary>
        /// Looks at every region of every baseline in every corridor. A region that uses the
        /// assembly gives all of its targets. Any other region gives only the targets whose
        /// subassembly name is in the assembly's name set. If reading one region's targets fails,
        /// that region is skipped and the rest go on.
        /// </summary>
        private static List<KavsakTargetCandidate> ReadCandidates(Transaction tr, CivilDocument civilDocument, ObjectId assemblyId, HashSet<string> subassemblyNames)
        {
            Dictionary<string, KavsakTargetCandidate> unique = new Dictionary<string, KavsakTargetCandidate>(StringComparer.OrdinalIgnoreCase);

            foreach (ObjectId corridorId in civilDocument.CorridorCollection)
            {
                Corridor corridor = tr.GetObject(corridorId, OpenMode.ForRead, false) as Corridor;

                if (corridor == null)
                    continue;

                foreach (Baseline baseline in corridor.Baselines)
                {
                    if (baseline == null)
                        continue;

                    foreach (BaselineRegion region in baseline.BaselineRegions)
                    {
                        if (region == null)
                            continue;

                        bool regionUsesAssembly = region.AssemblyId == assemblyId;

                        try
                        {
                            // The target collection is disposed after each region is read.
                            using (SubassemblyTargetInfoCollection targets = region.GetTargets())
                            {
                                foreach (SubassemblyTargetInfo target in targets)
                                {
                                    if (target == null)
                                        continue;

                                    // A target with a null subassembly name is looked up as an
                                    // empty string, which never matches, because blank names are
                                    // never added to the set.
                                    bool targetFromAssemblySubassembly = subassemblyNames != null && subassemblyNames.Contains(target.SubassemblyName ?? string.Empty);

                                    if (!regionUsesAssembly && !targetFromAssemblySubassembly)
                                        continue;

                                    AddCandidate(unique, target);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Sorted for display by subassembly name, then type name, then display name, using the
            // current culture and ignoring case.
            List<KavsakTargetCandidate> candidates = unique.Values
                .OrderBy(item => item.SubassemblyName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.TargetType.ToString(), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return candidates;
        }

        /// <summary>
        /// Removes duplicates using a key made of the subassembly name, logical name, display name
        /// and integer type, joined with "|". The dictionary's comparer ignores case, so targets
        /// that differ only in letter case become one candidate. The first target seen is kept.
        /// </summary>
        private static void AddCandidate(Dictionary<string, KavsakTargetCandidate> unique, SubassemblyTargetInfo target)
        {
            if (unique == null || target == null)
                return;

            string key = string.Join("|", new string[]
            {
                target.SubassemblyName ?? string.Empty,
                target.LogicalName ?? string.Empty,
                target.DisplayName ?? string.Empty,
                ((int)target.TargetType).ToString()
            });

            if (unique.ContainsKey(key))
                return;

            unique[key] = new KavsakTargetCandidate
            {
                SubassemblyName = target.SubassemblyName ?? string.Empty,
                LogicalName = target.LogicalName ?? string.Empty,
                DisplayName = target.DisplayName ?? string.Empty,
                TargetType = target.TargetType
            };
        }
    }
}
