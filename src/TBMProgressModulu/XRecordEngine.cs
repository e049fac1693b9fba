/*
 * Stores tunnel-boring ring records, per-ring alignment links and progress steps as Xrecords under
 * one dictionary in the drawing's named objects dictionary, and reads them back. Rings for each
 * tbm are packed seven values per ring into chunk Xrecords keyed by tbm and chunk index, while
 * route links and progress steps live in two child dictionaries of the same root. The write
 * methods create the root and child dictionaries on first use. The read methods return empty
 * results when they are absent. The transaction-taking overloads leave committing to the caller,
 * whereas the other public methods open and commit their own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    public class XRecordEngine
    {
        /// <summary>
        /// Key of the root dictionary in the named objects dictionary; every other entry of this
        /// class hangs below it.
        /// </summary>
        const string ROOT = "1E1_DB";
        const string PROGRESS_ROOT = "TBM_PROGRESS";
        const string RING_ROUTE_ROOT = "TBM_RING_ROUTE";
        /// <summary>
        /// Number of rings per chunk Xrecord, so one Xrecord never holds more than 500 seven-value
        /// groups when ring numbers run from 1.
        /// </summary>
        const int CHUNK = 500;
        /// <summary>
        /// Resolved on every access, so each call works on whichever drawing is current at that
        /// moment rather than one captured earlier.
        /// </summary>
        Database db => HostApplicationServices.WorkingDatabase;

        /// <summary>
        /// Opens the root read-only and returns null when it has never been created; writers
        /// upgrade it themselves.
        /// </summary>
        DBDictionary GetRoot(Transaction tr)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

            if (!nod.Contains(ROOT))
                return null;

            return (DBDictionary)tr.GetObject(nod.GetAt(ROOT), OpenMode.ForRead);
        }

        /// <summary>
        /// Convenience overload that wraps the transaction-taking overload in its own transaction
        /// and commits only if that call returns without throwing.
        /// </summary>
        public void AddRing(string tbm, double km, int ringNo, int color, string type, double width, double length, string desc, string alignmentHandle, string alignmentName)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                AddRing(tr, tbm, km, ringNo, color, type, width, length, desc, alignmentHandle, alignmentName);
                tr.Commit();
            }
        }

        /// <summary>
        /// Appends one ring to its chunk and records its alignment link; the caller's transaction
        /// must be committed for either write to persist.
        /// </summary>
        public void AddRing(Transaction tr, string tbm, double km, int ringNo, int color, string type, double width, double length, string desc, string alignmentHandle, string alignmentName)
        {
            if (tr == null) throw new ArgumentNullException(nameof(tr));

            var root = GetRoot(tr);
            if (root == null)
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // The named objects dictionary is opened for read first and upgraded only when the
                // root has to be added.
                nod.UpgradeOpen();
                root = new DBDictionary();
                nod.SetAt(ROOT, root);
                tr.AddNewlyCreatedDBObject(root, true);
            }
            if (!root.IsWriteEnabled)
                root.UpgradeOpen();

            // Maps rings 1 to 500 to chunk 0 and 501 to 1000 to chunk 1, e.g. ring 742 gives
            // (741)/500 = 1 and key "tbm_1".
            int chunkIndex = (ringNo - 1) / CHUNK;
            string key = $"{tbm}_{chunkIndex}";

            Xrecord xrec;

            if (!root.Contains(key))
            {
                xrec = new Xrecord();
                root.SetAt(key, xrec);
                tr.AddNewlyCreatedDBObject(xrec, true);
            }
            else
            {
                xrec = (Xrecord)tr.GetObject(root.GetAt(key), OpenMode.ForWrite);
            }

            // The existing buffer is copied and rebuilt with the new group at the end, because
            // Xrecord data is replaced as a whole rather than extended in place.
            var list = new List<TypedValue>();
            if (xrec.Data != null)
                list.AddRange(xrec.Data.AsArray());

            // The order and type codes of these seven values form the record layout that the
            // readers index by offsets 0 to 6; changing one means changing every reader.
            list.Add(new TypedValue(90, ringNo));
            list.Add(new TypedValue(40, km));
            list.Add(new TypedValue(90, color));
            list.Add(new TypedValue(1, type));
            list.Add(new TypedValue(40, width));
            list.Add(new TypedValue(40, length));
            list.Add(new TypedValue(1, desc));

            xrec.Data = new ResultBuffer(list.ToArray());

            SetRingRouteInfo(tr, root, tbm, ringNo, alignmentHandle, alignmentName);
        }

        /// <summary>
        /// Returns the named child of root for write, creating it when missing; root is upgraded
        /// because SetAt needs write access.
        /// </summary>
        DBDictionary GetOrCreateChildDictionary(Transaction tr, DBDictionary root, string childName)
        {
            if (!root.IsWriteEnabled)
            {
                root.UpgradeOpen();
            }

            if (!root.Contains(childName))
            {
                var d = new DBDictionary();
                root.SetAt(childName, d);
                tr.AddNewlyCreatedDBObject(d, true);
                return d;
            }

            return (DBDictionary)tr.GetObject(root.GetAt(childName), OpenMode.ForWrite);
        }

        /// <summary>
        /// Builds a route key that does not depend on spacing or letter case of the tbm name, so
        /// "tbm1 " and "TBM1" share keys, e.g. ring 42 gives "R_" plus 16 hex characters plus
        /// "_42".
        /// </summary>
        string GetRingRouteKey(string tbm, int ringNo)
        {
            string normalizedTbm = (tbm ?? "").Trim().ToUpperInvariant();
            byte[] bytes = Encoding.UTF8.GetBytes(normalizedTbm);
            byte[] hashBytes;
            using (SHA256 sha = SHA256.Create())
            {
                hashBytes = sha.ComputeHash(bytes);
            }
            // Only the first 8 of the 32 hash bytes are kept, giving 16 hex digits after the
            // dashes are removed.
            string shortHash = BitConverter.ToString(hashBytes, 0, 8).Replace("-", "");
            return $"R_{shortHash}_{ringNo}";
        }

        /// <summary>
        /// Creates or overwrites the route record of one ring, so a later call for the same tbm and
        /// ring replaces the earlier alignment.
        /// </summary>
        void SetRingRouteInfo(Transaction tr, DBDictionary root, string tbm, int ringNo, string alignmentHandle, string alignmentName)
        {
            var routeRoot = GetOrCreateChildDictionary(tr, root, RING_ROUTE_ROOT);
            string key = GetRingRouteKey(tbm, ringNo);

            Xrecord xrec;
            if (routeRoot.Contains(key))
            {
                xrec = (Xrecord)tr.GetObject(routeRoot.GetAt(key), OpenMode.ForWrite);
            }
            else
            {
                xrec = new Xrecord();
                routeRoot.SetAt(key, xrec);
                tr.AddNewlyCreatedDBObject(xrec, true);
            }

            // Null strings are stored as empty text, so readers see "" rather than null for
            // missing handles or names.
            xrec.Data = new ResultBuffer(
                new TypedValue(1, tbm ?? ""),
                new TypedValue(90, ringNo),
                new TypedValue(1, alignmentHandle ?? ""),
                new TypedValue(1, alignmentName ?? "")
            );
        }

        /// <summary>
        /// Writes all twelve fields in the fixed order that ParseProgressStep reads by index.
        /// </summary>
        ResultBuffer BuildProgressResultBuffer(TbmProgressStep step)
        {
            return new ResultBuffer(
                new TypedValue(1, step.Id ?? ""),
                new TypedValue(1, step.Name ?? ""),
                new TypedValue(1, step.Tbm ?? ""),
                new TypedValue(90, step.FirstRingNo),
                new TypedValue(90, step.LastRingNo),
                new TypedValue(40, step.StartKm),
                new TypedValue(40, step.EndKm),
                new TypedValue(90, step.RingCount),
                new TypedValue(1, step.CreatedAt.ToString("O")),
                new TypedValue(1, step.AlignmentHandle ?? ""),
                new TypedValue(1, step.AlignmentName ?? ""),
                new TypedValue(70, step.ConflictOverride ? (short?)1 : (short?)0)
            );
        }

        /// <summary>
        /// Reads a progress record by position and returns null when fewer than nine values exist;
        /// conversion failures throw to the caller.
        /// </summary>
        TbmProgressStep ParseProgressStep(TypedValue[] values)
        {
            if (values == null || values.Length < 9)
                return null;

            DateTime created;
            // An unparseable date becomes DateTime.MinValue, which sorts such steps first in
            // GetProgressSteps.
            if (!DateTime.TryParse(Convert.ToString(values[8].Value), out created))
                created = DateTime.MinValue;

            var step = new TbmProgressStep
            {
                Id = Convert.ToString(values[0].Value),
                Name = Convert.ToString(values[1].Value),
                Tbm = Convert.ToString(values[2].Value),
                FirstRingNo = Convert.ToInt32(values[3].Value),
                LastRingNo = Convert.ToInt32(values[4].Value),
                StartKm = Convert.ToDouble(values[5].Value),
                EndKm = Convert.ToDouble(values[6].Value),
                RingCount = Convert.ToInt32(values[7].Value),
                CreatedAt = created
            };

            // Fields 10 to 12 are read only when present, so nine-to-eleven-value records still
            // parse with the remaining properties left at their defaults.
            if (values.Length >= 10)
            {
                step.AlignmentHandle = Convert.ToString(values[9].Value);
            }

            if (values.Length >= 11)
            {
                step.AlignmentName = Convert.ToString(values[10].Value);
            }

            if (values.Length >= 12)
            {
                step.ConflictOverride = Convert.ToInt16(values[11].Value) != 0;
            }

            return step;
        }

        /// <summary>
        /// Adds one progress step under "P_" plus its Id inside the caller's transaction; nothing
        /// is saved until that transaction commits.
        /// </summary>
        public void AddProgressStep(Transaction tr, TbmProgressStep step)
        {
            if (tr == null)
            {
                throw new ArgumentNullException(nameof(tr));
            }

            if (step == null)
            {
                throw new ArgumentNullException(nameof(step));
            }

            var root = GetRoot(tr);
            if (root == null)
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                nod.UpgradeOpen();
                root = new DBDictionary();
                nod.SetAt(ROOT, root);
                tr.AddNewlyCreatedDBObject(root, true);
            }
            if (!root.IsWriteEnabled)
            {
                root.UpgradeOpen();
            }

            DBDictionary progressRoot;
            if (!root.Contains(PROGRESS_ROOT))
            {
                progressRoot = new DBDictionary();
                root.SetAt(PROGRESS_ROOT, progressRoot);
                tr.AddNewlyCreatedDBObject(progressRoot, true);
            }
            else
            {
                progressRoot = (DBDictionary)tr.GetObject(root.GetAt(PROGRESS_ROOT), OpenMode.ForWrite);
            }

            string key = "P_" + step.Id;
            // An existing key makes the call throw, so a step Id can be stored only once and is
            // never overwritten here.
            if (progressRoot.Contains(key))
            {
                throw new InvalidOperationException("İlerleme kaydı zaten mevcut: " + step.Id);
            }

            var xrec = new Xrecord();
            xrec.Data = BuildProgressResultBuffer(step);
            progressRoot.SetAt(key, xrec);
            tr.AddNewlyCreatedDBObject(xrec, true);
        }

        /// <summary>
        /// Scans every chunk of the tbm and returns the highest ring number found, or 0 when there
        /// are no rings or no root.
        /// </summary>
        public int GetLastRingNo(string tbm)
        {
            int last = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var root = GetRoot(tr);

                if (root == null)
                    return 0;

                string prefix = tbm + "_";

                foreach (DBDictionaryEntry e in root)
                {
                    // Keys are matched on the tbm prefix ignoring case, and the Xrecord cast below
                    // skips child dictionaries stored in the same root.
                    if (!e.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var xrec = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;

                    if (xrec == null || xrec.Data == null)
                        continue;

                    var arr = xrec.Data.AsArray();

                    // Stepping by seven lands on the ring number at offset 0 of each group written
                    // by AddRing.
                    for (int i = 0; i < arr.Length; i += 7)
                    {
                        int ring = (int)arr[i].Value;
                        if (ring > last) last = ring;
                    }
                }

                tr.Commit();
            }
            return last;
        }

        /// <summary>
        /// Returns every ring of the tbm as a tuple by decoding each seven-value group at its fixed
        /// offsets.
        /// </summary>
        public List<(int ringNo, double km, int color, string type, double width, double length, string desc)> GetRings(string tbm)
        {
            var list = new List<(int ringNo, double km, int color, string type, double width, double length, string desc)>();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var root = GetRoot(tr);

                if (root == null)
                    return list;

                string prefix = tbm + "_";

                foreach (DBDictionaryEntry e in root)
                {
                    if (!e.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var xrec = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;

                    if (xrec == null || xrec.Data == null)
                        continue;

                    var arr = xrec.Data.AsArray();

                    for (int i = 0; i < arr.Length; i += 7)
                    {
                        int ringNo = (int)arr[i].Value;
                        double km = (double)arr[i + 1].Value;
                        int color = Convert.ToInt32(arr[i + 2].Value);
                        string type = arr[i + 3].Value.ToString();
                        double width = (double)arr[i + 4].Value;
                        double length = (double)arr[i + 5].Value;
                        string desc = arr[i + 6].Value.ToString();

                        list.Add((ringNo, km, color, type, width, length, desc));
                    }
                }

                tr.Commit();
            }

            // Chunks are visited in dictionary key order, not ring order, so the result is sorted
            // by ring number before it is returned.
            list.Sort((a, b) => a.ringNo.CompareTo(b.ringNo));

            return list;
        }

        /// <summary>
        /// Maps ring number to its alignment link for one tbm; an empty map means no root, no route
        /// dictionary or no matching records.
        /// </summary>
        public Dictionary<int, TbmRingRouteInfo> GetRingRoutes(string tbm)
        {
            var result = new Dictionary<int, TbmRingRouteInfo>();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var root = GetRoot(tr);
                if (root == null || !root.Contains(RING_ROUTE_ROOT))
                {
                    return result;
                }

                var routeRoot = (DBDictionary)tr.GetObject(root.GetAt(RING_ROUTE_ROOT), OpenMode.ForRead);

                foreach (DBDictionaryEntry entry in routeRoot)
                {
                    var xrec = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                    if (xrec == null || xrec.Data == null)
                        continue;

                    var arr = xrec.Data.AsArray();
                    // Records with fewer than four values are skipped rather than read by index.
                    if (arr == null || arr.Length < 4)
                        continue;

                    string recTbm = Convert.ToString(arr[0].Value);
                    // Only the stored tbm text is compared, ignoring case, so a name differing by
                    // surrounding spaces does not match here even though it shares a route key.
                    if (!string.Equals(recTbm, tbm, StringComparison.OrdinalIgnoreCase))
                        continue;

                    int ringNo = Convert.ToInt32(arr[1].Value);
                    // A later record with the same ring number replaces an earlier one in the map.
                    result[ringNo] = new TbmRingRouteInfo
                    {
                        Tbm = recTbm,
                        RingNo = ringNo,
                        AlignmentHandle = Convert.ToString(arr[2].Value),
                        AlignmentName = Convert.ToString(arr[3].Value)
                    };
                }

                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// Links every ring of the tbm that has no route record, and every progress step of the tbm
        /// without an alignment handle, to the given alignment, counting both in the result, all
        /// within one committed transaction.
        /// </summary>
        public TbmRouteAssignmentResult AssignUnassignedRecordsToAlignment(string tbm, string alignmentHandle, string alignmentName)
        {
            var result = new TbmRouteAssignmentResult();
            // A blank tbm returns zero counts without opening a transaction.
            if (string.IsNullOrWhiteSpace(tbm))
                return result;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var root = GetRoot(tr);
                if (root == null)
                    return result;

                var existingRingNos = new List<int>();
                string prefix = tbm + "_";

                foreach (DBDictionaryEntry entry in root)
                {
                    if (!entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var xrec = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                    if (xrec == null || xrec.Data == null)
                        continue;

                    var arr = xrec.Data.AsArray();
                    // Only complete seven-value groups are read, so a trailing partial group is
                    // ignored.
                    for (int i = 0; i + 6 < arr.Length; i += 7)
                    {
                        existingRingNos.Add(Convert.ToInt32(arr[i].Value));
                    }
                }

                var routeRoot = GetOrCreateChildDictionary(tr, root, RING_ROUTE_ROOT);

                // Distinct ring numbers avoid creating or counting the same route key twice when
                // one ring appears in several groups.
                foreach (int ringNo in existingRingNos.Distinct())
                {
                    string key = GetRingRouteKey(tbm, ringNo);
                    // Rings that already have a route record keep their existing alignment and are
                    // not counted.
                    if (routeRoot.Contains(key))
                        continue;

                    SetRingRouteInfo(tr, root, tbm, ringNo, alignmentHandle, alignmentName);
                    result.AssignedRingCount++;
                }

                if (root.Contains(PROGRESS_ROOT))
                {
                    var progressRoot = (DBDictionary)tr.GetObject(root.GetAt(PROGRESS_ROOT), OpenMode.ForWrite);
                    foreach (DBDictionaryEntry entry in progressRoot)
                    {
                        var xrec = tr.GetObject(entry.Value, OpenMode.ForWrite) as Xrecord;
                        if (xrec == null || xrec.Data == null)
                            continue;

                        TbmProgressStep step;
                        try
                        {
                            step = ParseProgressStep(xrec.Data.AsArray());
                        }
                        catch
                        {
                            continue;
                        }

                        if (step == null || !string.Equals(step.Tbm, tbm, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Steps that already carry a handle are left as they are, so this never
                        // reassigns an alignment.
                        if (!string.IsNullOrWhiteSpace(step.AlignmentHandle))
                            continue;

                        step.AlignmentHandle = alignmentHandle;
                        step.AlignmentName = alignmentName;
                        // Rebuilding the buffer rewrites all twelve fields, so a shorter record
                        // comes out in the full layout.
                        xrec.Data = BuildProgressResultBuffer(step);
                        result.AssignedProgressCount++;
                    }
                }

                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// Returns every progress step that parses, ordered by creation time and then by last ring
        /// number; records that throw while parsing are dropped.
        /// </summary>
        public List<TbmProgressStep> GetProgressSteps()
        {
            var steps = new List<TbmProgressStep>();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var root = GetRoot(tr);
                if (root == null)
                    return steps;

                if (!root.Contains(PROGRESS_ROOT))
                    return steps;

                var progressRoot = (DBDictionary)tr.GetObject(root.GetAt(PROGRESS_ROOT), OpenMode.ForRead);

                foreach (DBDictionaryEntry entry in progressRoot)
                {
                    var xrec = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                    if (xrec == null || xrec.Data == null)
                        continue;

                    var arr = xrec.Data.AsArray();
                    if (arr == null || arr.Length < 9)
                        continue;

                    try
                    {
                        var step = ParseProgressStep(arr);
                        if (step != null)
                            steps.Add(step);
                    }
                    catch
                    {
                        // Bozuk kayıt varsa atlanır
                    }
                }

                tr.Commit();
            }

            // Steps with the same creation time are ordered by their last ring number.
            return steps
                .OrderBy(x => x.CreatedAt)
                .ThenBy(x => x.LastRingNo)
                .ToList();
        }
    }
}
