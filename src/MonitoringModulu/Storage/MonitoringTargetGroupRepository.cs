/*
 * Reads and changes target groups, their memberships and a target catalog, always scoped to the
 * project row through the subquery on Project. Every method goes through the shared
 * MonitoringDatabase, which passes values as positional @p0, @p1 parameters. Create and Delete
 * handle a group's own row. AssignTargets and Delete run their checks and writes inside one
 * db.Atomic call. Targets merges three separate queries in memory by target id, and SeriesIds
 * splits large id lists into fixed-size pages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Storage {
    internal sealed class MonitoringTargetGroupRepository {
        private readonly MonitoringDatabase db;
        internal MonitoringTargetGroupRepository(MonitoringDatabase database) { db = database ?? throw new ArgumentNullException(nameof(database)); }
        /// <summary>
        /// The LEFT JOIN keeps groups with no members, which get N = 0, and rows are ordered by the
        /// normalized NameKey, with Id as a tiebreaker.
        /// </summary>
        internal IReadOnlyList<MonitoringTargetGroup> Groups() { return db.Query(@"SELECT g.Id,g.Name,COUNT(m.TargetId) AS N
                FROM TargetGroup g LEFT JOIN TargetGroupMember m ON m.GroupId=g.Id
                WHERE g.ProjectId=(SELECT Id FROM Project)
                GROUP BY g.Id,g.Name ORDER BY g.NameKey,g.Id").Rows.Cast<DataRow>().Select(row => new MonitoringTargetGroup { Id = Convert.ToString(row["Id"]), Name = Convert.ToString(row["Name"]), TargetCount = Convert.ToInt32(row["N"]) }).ToArray(); }
        internal MonitoringTargetGroup Create(string name) {
            // A null name becomes empty, so it fails the length check the same way blank input
            // does.
            name = (name ?? "").Trim(); if (name.Length == 0 || name.Length > 120) throw new ArgumentException("Grup adı 1-120 karakter arasında olmalı.");
            string id = Guid.NewGuid().ToString("D");
            // NameKey stores the NFC-normalized, upper-cased name, so sorting ignores case and
            // composed-versus-decomposed spellings; CreatedUtc is a round-trip "O" string.
            db.Execute(@"INSERT INTO TargetGroup(Id,ProjectId,Name,NameKey,CreatedUtc)
                SELECT @p0,Id,@p1,@p2,@p3 FROM Project", id, name, name.Normalize(NormalizationForm.FormC).ToUpperInvariant(), DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            return new MonitoringTargetGroup { Id = id, Name = name, TargetCount = 0 };
        }
        internal void AssignTargets(string groupId, IReadOnlyList<string> targetIds, bool add) {
            if (string.IsNullOrWhiteSpace(groupId) || targetIds == null) throw new ArgumentException("Grup ve hedefler gerekli.");
            // Blank ids are dropped and duplicates that differ only by case are merged, so an id
            // listed twice is handled once.
            string[] distinct = targetIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            db.Atomic(() => {
                // The group's existence and project check runs in the same Atomic call as the
                // membership writes that follow.
                if (Convert.ToInt32(db.Scalar(@"SELECT COUNT(*) FROM TargetGroup
                    WHERE Id=@p0 AND ProjectId=(SELECT Id FROM Project)", groupId)) != 1) throw new InvalidOperationException("Hedef grubu bulunamadı.");
                foreach (string t in distinct) {
                    // An unknown target or one from another project throws and stops the loop, so
                    // only the targets before it have been written.
                    if (Convert.ToInt32(db.Scalar(@"SELECT COUNT(*) FROM Target
                        WHERE Id=@p0 AND ProjectId=(SELECT Id FROM Project)", t)) != 1) throw new InvalidOperationException("Hedef proje içinde bulunamadı.");
                    // INSERT OR IGNORE makes adding an existing member a no-op, and the DELETE in
                    // the remove branch is a no-op for a target that is not a member.
                    if (add) db.Execute(@"INSERT OR IGNORE INTO TargetGroupMember(GroupId,TargetId)
                            VALUES(@p0,@p1)", groupId, t);
                    else db.Execute(@"DELETE FROM TargetGroupMember
                            WHERE GroupId=@p0 AND TargetId=@p1", groupId, t);
                }
            }); }
        internal void Delete(string groupId) {
            if (string.IsNullOrWhiteSpace(groupId)) throw new ArgumentException("Silinecek grup gerekli.");
            db.Atomic(() => {
                // Member rows go first, so no membership is left pointing at a deleted group.
                db.Execute("DELETE FROM TargetGroupMember WHERE GroupId=@p0", groupId);
                int n = db.Execute(@"DELETE FROM TargetGroup WHERE Id=@p0
                    AND ProjectId=(SELECT Id FROM Project)", groupId);
                // Zero deleted rows means the id is unknown or belongs to another project, and
                // that case throws.
                if (n != 1) throw new InvalidOperationException("Grup bulunamadı.");
            }); }
        internal IReadOnlyList<MonitoringTargetCatalogItem> Targets(bool includeHistory) {
            // Version is the highest incarnation number, or 0 when there is none. ActiveCount
            // counts distinct series with no EndedUtc, so two open series give 2.
            DataTable targets = db.Query(@"SELECT t.Id,t.Name,t.Description,r.Name AS RegionName,
                COALESCE(MAX(i.Number),0) AS Version,
                COUNT(DISTINCT CASE WHEN s.EndedUtc IS NULL THEN s.Id END) AS ActiveCount
                FROM Target t JOIN Region r ON r.Id=t.RegionId
                LEFT JOIN TargetIncarnation i ON i.TargetId=t.Id
                LEFT JOIN MonitoringSeries s ON s.IncarnationId=i.Id
                WHERE t.ProjectId=(SELECT Id FROM Project)
                GROUP BY t.Id,t.Name,t.Description,r.Name
                ORDER BY t.NameKey,t.Id");
            // When includeHistory is false, only stations of series that are still open are
            // listed. Rows come back in station-name order.
            DataTable stations = db.Query(@"SELECT DISTINCT i.TargetId,st.Name
                FROM TargetIncarnation i JOIN MonitoringSeries s ON s.IncarnationId=i.Id
                JOIN Station st ON st.Id=s.StationId
                WHERE (@p0=1 OR s.EndedUtc IS NULL) ORDER BY st.Name", includeHistory ? 1 : 0);
            DataTable membership = db.Query(@"SELECT m.TargetId,g.Id,g.Name
                FROM TargetGroupMember m JOIN TargetGroup g ON g.Id=m.GroupId
                WHERE g.ProjectId=(SELECT Id FROM Project) ORDER BY g.NameKey");
            // Each target's station names are joined in query order. For example, stations Alpha
            // and Beta give "Alpha, Beta".
            Dictionary<string, string> stationNames = stations.Rows.Cast<DataRow>().GroupBy(row => Convert.ToString(row["TargetId"]))
                .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(row => Convert.ToString(row["Name"]))), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, DataRow[]> memberships = membership.Rows.Cast<DataRow>().GroupBy(row => Convert.ToString(row["TargetId"]))
                .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
            return targets.Rows.Cast<DataRow>().Select(row => { string id = Convert.ToString(row["Id"]);
                // A target in no group gets an empty array, so GroupNames becomes "" and GroupIds
                // is empty.
                DataRow[] groups; if (!memberships.TryGetValue(id, out groups)) groups = new DataRow[0];
                string stationName; stationNames.TryGetValue(id, out stationName);
                return new MonitoringTargetCatalogItem {
                    TargetId = id, Name = Convert.ToString(row["Name"]), Description = Convert.ToString(row["Description"]),
                    RegionName = Convert.ToString(row["RegionName"]), CurrentVersion = Convert.ToInt32(row["Version"]),
                    ActiveSeriesCount = Convert.ToInt32(row["ActiveCount"]), Stations = stationName ?? "",
                    GroupNames = string.Join(", ", groups.Select(a => Convert.ToString(a["Name"]))), GroupIds = groups.Select(a => Convert.ToString(a["Id"])).ToArray() };
            }).ToArray();
        }
        internal IReadOnlyList<string> SeriesIds(IReadOnlyList<string> targetIds, bool includeHistory) {
            if (targetIds == null) throw new ArgumentNullException(nameof(targetIds));
            string[] distinct = targetIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var result = new List<string>();
            // Ids are sent in pages of 400. For example, 950 ids run as three queries of 400, 400
            // and 150.
            for (int offset = 0; offset < distinct.Length; offset += 400) {
                string[] page = distinct.Skip(offset).Take(400).ToArray();
                // For a page of 3 ids, the SQL reads IN(@p0,@p1,@p2) and the history flag is @p3.
                // Without history, the incarnation and the series must both be open.
                string sql = @"SELECT s.Id FROM MonitoringSeries s
                    JOIN TargetIncarnation i ON i.Id=s.IncarnationId
                    JOIN Target t ON t.Id=i.TargetId
                    WHERE t.Id IN(" + string.Join(",", Enumerable.Range(0, page.Length).Select(n => "@p" + n)) + @")
                    AND t.ProjectId=(SELECT Id FROM Project)
                    AND (@p" + page.Length + @"=1 OR (i.EndedUtc IS NULL AND s.EndedUtc IS NULL))
                    ORDER BY t.NameKey,i.Number,s.Id";
                // The flag is added after the page ids so that its position matches the last
                // placeholder. Sorting applies within each page, and the pages are joined in
                // order.
                result.AddRange(db.Query(sql, page.Cast<object>().Concat(new object[] { includeHistory ? 1 : 0 }).ToArray())
                    .Rows.Cast<DataRow>().Select(row => Convert.ToString(row[0]))); }
            return result; }
    }
}
