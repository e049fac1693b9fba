/*
 * Reads session means for a report, one query per chunk of series ids. Each row passes through
 * ToSample, which builds the zero's BaselineReference and asks MonitoringBaselineResolver for the
 * relation and the difference in millimetres. Time bounds are bound as round-trip UTC text and
 * compared in SQL as text against the stored session times. Results are appended chunk by chunk,
 * so the SQL ordering holds within each chunk, not across chunks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Storage
{
    /// <summary>
    /// Session means of the requested series in [From, Until), each with the zero chosen for it
    /// the same way as in the session matrix: a zero it is a member of, else the latest zero in
    /// force at the session time, else the earliest later one.
    /// </summary>
    internal sealed class MonitoringReportRepository
    {
        /// <summary>
        /// With the two time parameters, each query binds at most 402 parameters.
        /// </summary>
        private const int QueryChunkSize = 400;
        /// <summary>
        /// A format template whose {0} is a table alias. A BaselineTimeCorrection row for that set
        /// overrides its EffectiveUtc. For example, the alias "baseline" yields ...WHERE
        /// tc.BaselineSetId=baseline.Id),baseline.EffectiveUtc).
        /// </summary>
        private const string Effective = "COALESCE((SELECT tc.CorrectedEffectiveUtc FROM BaselineTimeCorrection tc WHERE tc.BaselineSetId={0}.Id),{0}.EffectiveUtc)";
        private readonly MonitoringDatabase database;

        internal MonitoringReportRepository(MonitoringDatabase database)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
        }

        internal IEnumerable<ReportSample> GetReportSamples(ReportRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // A null SeriesIds behaves like an empty list and returns an empty result without
            // querying. Blank ids are dropped, and ids that differ only in case collapse to their
            // first spelling.
            string[] ids = (request.SeriesIds ?? new string[0]).Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var result = new List<ReportSample>();
            for (int start = 0; start < ids.Length; start += QueryChunkSize)
            {
                string[] chunk = ids.Skip(start).Take(QueryChunkSize).ToArray();
                // Parameter layout: @p0 is From, @p1 is Until, and the chunk's ids follow from
                // @p2. A chunk of three ids binds @p2, @p3 and @p4, matching the IN list built
                // below.
                object[] values = new object[] { Utc(request.From), Utc(request.Until) }.Concat(chunk).ToArray();
                // Only committed baseline sets of the session's own station and the mean's series
                // qualify. Ties are broken by newest CreatedUtc for membership and by effective
                // time, then CreatedUtc, then Id for the other two cases. The sourceMember join
                // finds a row only when this mean belongs to the chosen zero. A session measured
                // exactly at Until is excluded.
                DataTable table = database.Query(@"SELECT a.Id AS AggregateId,a.SeriesId,a.SessionId,session.MeasuredUtc,session.Revision,
                         a.MeanX,a.MeanY,a.MeanZ,a.QualityCode,t.Name,i.Number,st.Name AS StationName,st.RegionId,
                         v.BaselineSetId,v.X0,v.Y0,v.Z0,v.Coverage," + string.Format(Effective, "selectedBaseline") + @" AS BaselineEffectiveUtc,
                         sourceMember.AggregateId AS BaselineSourceAggregateId
                  FROM SessionTargetAggregate a
                  JOIN MeasurementSession session ON session.Id=a.SessionId
                  JOIN Station st ON st.Id=session.StationId
                  JOIN MonitoringSeries s ON s.Id=a.SeriesId
                  JOIN TargetIncarnation i ON i.Id=s.IncarnationId
                  JOIN Target t ON t.Id=i.TargetId
                  LEFT JOIN BaselineTargetValue v ON v.Id=COALESCE(
                      (SELECT exactCandidate.Id FROM BaselineAggregateMember exactSource
                       JOIN BaselineTargetValue exactCandidate ON exactCandidate.Id=exactSource.BaselineTargetValueId
                       JOIN BaselineSet exactBaseline ON exactBaseline.Id=exactCandidate.BaselineSetId
                       WHERE exactSource.AggregateId=a.Id AND exactCandidate.SeriesId=a.SeriesId
                         AND exactBaseline.StationId=session.StationId AND exactBaseline.Status='Committed'
                       ORDER BY exactBaseline.CreatedUtc DESC," + string.Format(Effective, "exactBaseline") + @" DESC,exactBaseline.Id DESC LIMIT 1),
                      (SELECT candidate.Id FROM BaselineTargetValue candidate
                       JOIN BaselineSet baseline ON baseline.Id=candidate.BaselineSetId
                       WHERE candidate.SeriesId=a.SeriesId AND baseline.StationId=session.StationId AND baseline.Status='Committed'
                         AND " + string.Format(Effective, "baseline") + @"<=session.MeasuredUtc
                       ORDER BY " + string.Format(Effective, "baseline") + @" DESC,baseline.CreatedUtc DESC,baseline.Id DESC LIMIT 1),
                      (SELECT candidate.Id FROM BaselineTargetValue candidate
                       JOIN BaselineSet baseline ON baseline.Id=candidate.BaselineSetId
                       WHERE candidate.SeriesId=a.SeriesId AND baseline.StationId=session.StationId AND baseline.Status='Committed'
                         AND " + string.Format(Effective, "baseline") + @">session.MeasuredUtc
                       ORDER BY " + string.Format(Effective, "baseline") + @" ASC,baseline.CreatedUtc DESC,baseline.Id DESC LIMIT 1))
                  LEFT JOIN BaselineSet selectedBaseline ON selectedBaseline.Id=v.BaselineSetId
                  LEFT JOIN BaselineAggregateMember sourceMember ON sourceMember.BaselineTargetValueId=v.Id AND sourceMember.AggregateId=a.Id
                  WHERE session.Status IN('Accepted','Committed') AND session.MeasuredUtc>=@p0 AND session.MeasuredUtc<@p1
                    AND a.SeriesId IN(" + string.Join(",", chunk.Select((_, index) => "@p" + (index + 2))) + @")
                  ORDER BY t.NameKey,i.Number,a.SeriesId,session.MeasuredUtc,session.Revision,a.SessionId", values);
                // Within a chunk, rows arrive ordered by target name key, incarnation number,
                // series, time, revision and session.
                result.AddRange(table.Rows.Cast<DataRow>().Select(ToSample));
            }
            // With more than 400 ids, the samples are ordered only within each chunk's block.
            return result;
        }

        private static ReportSample ToSample(DataRow row)
        {
            var mean = new Coordinates(Convert.ToDouble(row["MeanX"]), Convert.ToDouble(row["MeanY"]), Convert.ToDouble(row["MeanZ"]));
            DateTimeOffset measured = Parse(row["MeasuredUtc"]);
            BaselineReference zero = null;
            // A zero is built only when a baseline value matched and its Coverage text parses,
            // case-insensitively, as a CoverageCode. Unrecognised text leaves zero null, so the
            // sample is reported as NoBaseline with no Zero, id or effective time.
            if (row["BaselineSetId"] != DBNull.Value && Enum.TryParse(Convert.ToString(row["Coverage"]), true, out CoverageCode coverage))
                zero = new BaselineReference
                {
                    BaselineSetId = Convert.ToString(row["BaselineSetId"]),
                    EffectiveTime = Parse(row["BaselineEffectiveUtc"]),
                    Zero = new Coordinates(Convert.ToDouble(row["X0"]), Convert.ToDouble(row["Y0"]), Convert.ToDouble(row["Z0"])),
                    Coverage = coverage
                };
            // A mean X of 100.012 against a zero X of 100.000 gives 12 mm. A session earlier than
            // the zero's effective time that is not one of its members becomes PreBaseline, with a
            // null Difference.
            BaselineResolution resolution = MonitoringBaselineResolver.Resolve(measured, mean, zero, row["BaselineSourceAggregateId"] != DBNull.Value);
            return new ReportSample
            {
                SeriesId = Convert.ToString(row["SeriesId"]),
                Name = Convert.ToString(row["Name"]),
                StationName = Convert.ToString(row["StationName"]),
                RegionId = Convert.ToString(row["RegionId"]),
                SessionId = Convert.ToString(row["SessionId"]),
                SessionRevision = Convert.ToInt32(row["Revision"]),
                AggregateId = Convert.ToString(row["AggregateId"]),
                TargetVersion = Convert.ToInt32(row["Number"]),
                Time = measured,
                Reading = mean,
                Zero = zero?.Zero,
                Difference = resolution.Difference,
                BaselineId = zero?.BaselineSetId,
                BaselineEffectiveTime = zero?.EffectiveTime,
                BaselineRelation = resolution.Relation,
                QualityCode = Convert.ToString(row["QualityCode"])
            };
        }

        /// <summary>
        /// RoundtripKind keeps the offset written in the stored text instead of converting to local
        /// time.
        /// </summary>
        private static DateTimeOffset Parse(object value)
            => DateTimeOffset.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        /// <summary>
        /// Converts to UTC before formatting, so 10:00+03:00 is written as 07:00 with a +00:00
        /// offset, the form the text comparisons in the query rely on.
        /// </summary>
        private static string Utc(DateTimeOffset value)
            => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }
}
