/*
 * Reads and writes one alarm profile per region in the RegionAlarmProfile table, using the
 * MonitoringDatabase given to the constructor. Load confirms the region exists, returns a default
 * profile when no row is stored, maps the single row into a RegionAlarmProfile and can validate
 * it. Save validates the input, stamps the result of Snapshot with the actor and UTC time, then
 * inside database.Atomic updates or inserts the row and appends an Audit row comparing old and new
 * values. Both paths go through RequireRegion, so a blank or unknown region id fails with
 * ArgumentException before any profile query runs.
 */
using System;
using System.Data;
using System.Globalization;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Storage
    {
    internal sealed class MonitoringAlarmRepository
        {
        /// <summary>
        /// The only state; every method reaches storage through it, so the repository keeps no
        /// cached profiles between calls.
        /// </summary>
        private readonly MonitoringDatabase database;

        internal MonitoringAlarmRepository(MonitoringDatabase database)
            {
            this.database = database ?? throw new ArgumentNullException(
                nameof(database));
            }

        /// <summary>
        /// Callers always get a validated profile, so a stored row that breaks Validate's rules
        /// surfaces as whatever Validate throws rather than being returned.
        /// </summary>
        internal RegionAlarmProfile Load(string regionId)
            {
            return Load(regionId, true);
            }

        /// <summary>
        /// Only Save passes validate as false, for its before snapshot.
        /// </summary>
        private RegionAlarmProfile Load(string regionId, bool validate)
            {
            RequireRegion(regionId);
            DataTable rows = database.Query(
                @"SELECT RegionId,XMin,XMax,YMin,YMax,ZMin,ZMax,D3Min,D3Max,
                         MinimumColorArgb,MaximumColorArgb,AlarmLineWidth,
                         ZeroLineColorArgb,ZeroLineWidth,ZeroLineOrder,
                         UpdatedUtc,UpdatedBy
                  FROM RegionAlarmProfile WHERE RegionId=@p0",
                regionId);
            // A region with no stored row is not an error; it yields CreateDefault's profile.
            if (rows.Rows.Count == 0)
                return RegionAlarmProfile.CreateDefault(regionId);
            // Several rows for one region id are refused rather than picking one of them.
            if (rows.Rows.Count != 1)
                throw new InvalidOperationException(
                    "Bölgesel alarm profili tekil değil.");
            DataRow row = rows.Rows[0];
            // Numbers convert with InvariantCulture so stored values read the same under any
            // thread culture. ZeroLineOrder is stored as the enum name and parsed ignoring case; a
            // name Enum.Parse does not recognise throws. UpdatedUtc is round-trip text parsed with
            // RoundtripKind, and IsPersisted marks the profile as read from the table.
            RegionAlarmProfile profile = new RegionAlarmProfile
                {
                RegionId = Convert.ToString(row["RegionId"]),
                XMin = Convert.ToDouble(row["XMin"],
                    CultureInfo.InvariantCulture),
                XMax = Convert.ToDouble(row["XMax"],
                    CultureInfo.InvariantCulture),
                YMin = Convert.ToDouble(row["YMin"],
                    CultureInfo.InvariantCulture),
                YMax = Convert.ToDouble(row["YMax"],
                    CultureInfo.InvariantCulture),
                ZMin = Convert.ToDouble(row["ZMin"],
                    CultureInfo.InvariantCulture),
                ZMax = Convert.ToDouble(row["ZMax"],
                    CultureInfo.InvariantCulture),
                D3Min = Convert.ToDouble(row["D3Min"],
                    CultureInfo.InvariantCulture),
                D3Max = Convert.ToDouble(row["D3Max"],
                    CultureInfo.InvariantCulture),
                MinimumColorArgb = Convert.ToInt32(
                    row["MinimumColorArgb"], CultureInfo.InvariantCulture),
                MaximumColorArgb = Convert.ToInt32(
                    row["MaximumColorArgb"], CultureInfo.InvariantCulture),
                AlarmLineWidth = Convert.ToDouble(row["AlarmLineWidth"],
                    CultureInfo.InvariantCulture),
                ZeroLineColorArgb = Convert.ToInt32(
                    row["ZeroLineColorArgb"], CultureInfo.InvariantCulture),
                ZeroLineWidth = Convert.ToDouble(row["ZeroLineWidth"],
                    CultureInfo.InvariantCulture),
                ZeroLineOrder = (ChartLayerOrder)Enum.Parse(
                    typeof(ChartLayerOrder),
                    Convert.ToString(row["ZeroLineOrder"]), true),
                UpdatedUtc = DateTimeOffset.Parse(
                    Convert.ToString(row["UpdatedUtc"]),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                UpdatedBy = Convert.ToString(row["UpdatedBy"]),
                IsPersisted = true
                };
            if (validate)
                profile.Validate();
            return profile;
            }

        internal RegionAlarmProfile Save(RegionAlarmProfile profile,
            string actor, DateTimeOffset updatedUtc)
            {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));
            // Validation runs before the region and actor checks, so an invalid profile fails
            // first even for an unknown region.
            profile.Validate();
            RequireRegion(profile.RegionId);
            // A null actor becomes empty and is rejected with a blank one; " ops " is stored as
            // "ops".
            string normalizedActor = (actor ?? string.Empty).Trim();
            if (normalizedActor.Length == 0)
                throw new ArgumentException(
                    "Alarm profilini kaydeden kullanıcı gerekli.",
                    nameof(actor));
            // One round-trip string is built once and used for both the profile row and the Audit
            // row, so the two timestamps match exactly.
            string utc = updatedUtc.ToUniversalTime().ToString("O",
                CultureInfo.InvariantCulture);
            // Load runs before the transaction and checks the region again; its result only feeds
            // the audit text, so it is read without validation. With no stored row it is the
            // default profile, so the audit shows Persisted=False on the before side.
            RegionAlarmProfile before = Load(profile.RegionId, false);
            // The actor, time and IsPersisted stamps go onto the object Snapshot returns, not onto
            // profile itself within this method.
            RegionAlarmProfile saved = profile.Snapshot();
            saved.UpdatedUtc = updatedUtc.ToUniversalTime();
            saved.UpdatedBy = normalizedActor;
            saved.IsPersisted = true;
            // The row write and the audit insert run in this one database.Atomic delegate, write
            // first.
            database.Atomic(delegate
                {
                int updated = database.Execute(
                    @"UPDATE RegionAlarmProfile SET
                              XMin=@p0,XMax=@p1,YMin=@p2,YMax=@p3,
                              ZMin=@p4,ZMax=@p5,D3Min=@p6,D3Max=@p7,
                              MinimumColorArgb=@p8,MaximumColorArgb=@p9,
                              AlarmLineWidth=@p10,ZeroLineColorArgb=@p11,
                              ZeroLineWidth=@p12,ZeroLineOrder=@p13,
                              UpdatedUtc=@p14,UpdatedBy=@p15
                          WHERE RegionId=@p16",
                    saved.XMin, saved.XMax, saved.YMin, saved.YMax,
                    saved.ZMin, saved.ZMax, saved.D3Min, saved.D3Max,
                    saved.MinimumColorArgb, saved.MaximumColorArgb,
                    saved.AlarmLineWidth, saved.ZeroLineColorArgb,
                    saved.ZeroLineWidth, saved.ZeroLineOrder.ToString(),
                    utc, saved.UpdatedBy, saved.RegionId);
                // Update-then-insert: zero rows updated means the region has no row yet. The
                // INSERT lists RegionId as @p0 while the UPDATE binds it as @p16, so any added
                // column must be placed correctly in both argument lists.
                if (updated == 0)
                    database.Execute(
                        @"INSERT INTO RegionAlarmProfile(
                                  RegionId,XMin,XMax,YMin,YMax,ZMin,ZMax,
                                  D3Min,D3Max,MinimumColorArgb,MaximumColorArgb,
                                  AlarmLineWidth,ZeroLineColorArgb,ZeroLineWidth,
                                  ZeroLineOrder,UpdatedUtc,UpdatedBy)
                              VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,
                                     @p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16)",
                        saved.RegionId, saved.XMin, saved.XMax, saved.YMin,
                        saved.YMax, saved.ZMin, saved.ZMax, saved.D3Min,
                        saved.D3Max, saved.MinimumColorArgb,
                        saved.MaximumColorArgb, saved.AlarmLineWidth,
                        saved.ZeroLineColorArgb, saved.ZeroLineWidth,
                        saved.ZeroLineOrder.ToString(), utc, saved.UpdatedBy);
                else if (updated != 1)
                    throw new InvalidOperationException(
                        "Bölgesel alarm profili tekil güncellenemedi.");
                // Positional insert with six values: a new GUID in "D" form, the shared UTC
                // string, actor, the event name, region id, and Detail of before and after joined
                // by " -> ".
                database.Execute("INSERT INTO Audit VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",
                    Guid.NewGuid().ToString("D"), utc, saved.UpdatedBy,
                    "RegionAlarmProfileSaved", saved.RegionId,
                    Detail(before) + " -> " + Detail(saved));
                });
            // Returns the result of Snapshot on the stamped profile rather than saved itself.
            return saved.Snapshot();
            }

        /// <summary>
        /// The blank check runs before any query; the region table must then hold exactly one row
        /// with that Id, so zero or duplicate matches both throw.
        /// </summary>
        private void RequireRegion(string regionId)
            {
            if (string.IsNullOrWhiteSpace(regionId))
                throw new ArgumentException(
                    "Alarm profili için bölge gerekli.", nameof(regionId));
            long exists = Convert.ToInt64(database.Scalar(
                "SELECT count(*) FROM Region WHERE Id=@p0", regionId),
                CultureInfo.InvariantCulture);
            if (exists != 1)
                throw new ArgumentException(
                    "Alarm profili bölgesi bulunamadı.", nameof(regionId));
            }

        /// <summary>
        /// Invariant formatting keeps decimal points as dots in audit text; colours print as signed
        /// Int32 values and ZeroLineOrder by its enum name.
        /// </summary>
        private static string Detail(RegionAlarmProfile profile)
            {
            return string.Format(CultureInfo.InvariantCulture,
                "X=[{0},{1}];Y=[{2},{3}];Z=[{4},{5}];3D=[{6},{7}];Colors=[{8},{9}];AlarmWidth={10};Zero=[{11},{12},{13}];Persisted={14}",
                profile.XMin, profile.XMax, profile.YMin, profile.YMax,
                profile.ZMin, profile.ZMax, profile.D3Min, profile.D3Max,
                profile.MinimumColorArgb, profile.MaximumColorArgb,
                profile.AlarmLineWidth, profile.ZeroLineColorArgb,
                profile.ZeroLineWidth, profile.ZeroLineOrder,
                profile.IsPersisted);
            }
        }
    }
